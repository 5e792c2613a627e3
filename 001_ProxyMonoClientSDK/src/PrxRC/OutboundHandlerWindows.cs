using System;
using System.IO;

using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Deconstructs SendMouseMessage and SendKeyMessage into messages
    /// and sends them to the host.
    /// </summary>
    public  class OutboundHandlerWindows : IOutboundHandler
    {
        /// <summary>
        /// Set by Init, which must be called before any Send method.
        /// </summary>
        private BinaryWriter writer;

        public void Init(BinaryWriter w)
        {
            this.writer = w;
        }

        public void SendMouseMessage(MouseControl control, MouseKeyState buttons, int x, int y, int wheelDelta)
        {
            // The frame is built in memory and written as one array: 1 opcode byte, a 2-byte
            // length of 8, and 8 payload bytes, 11 bytes in all.
            using (MemoryStream mem = new MemoryStream(16))
            {
                using (BinaryWriter w = new BinaryWriter(mem))
                {
                    w.Write((Byte)Opcode.OPC_SSP2007_MOUSE);
                    w.Write((UInt16)8);
                    w.Write((UInt16)control);
                    // Values are cut to 16 bits, so a wheel delta of -120 goes out as 0xFF88.
                    w.Write((UInt16)x);
                    w.Write((UInt16)y);
                    w.Write((UInt16)wheelDelta);
                    w.Flush();
                    writer.Write(mem.ToArray());
                    writer.Flush();
                }
            }

        }

        public void SendKeyboardMessage(byte virtualKey, UInt32 repetitionCount, bool keyUp, UInt16 scanCode)
        {
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "KEYBOARD: {0} {1} {2} {3:x}", virtualKey, repetitionCount, (keyUp ? "UP" : "DOWN"), scanCode);
            // Bit 0x80 marks a key release.
            byte flags = (byte)(keyUp ? 0x80 : 0);
            using (MemoryStream mem = new MemoryStream(16))
            {
                using (BinaryWriter w = new BinaryWriter(mem))
                {
                    w.Write((Byte)Opcode.OPC_SSP2007_KEYEVENT);
                    w.Write((UInt16)8);
                    ////
                    ////   Really the OPC_SSP2007_KEYEVENT message is a KBDLLHOOKSTRUCT from -
                    ////   LowLevelKeyboardProc - https://msdn.microsoft.com/en-us/library/windows/desktop/ms644985%28v=vs.85%29.aspx
                    ////   For the purposes of this message, windows only uses these 5 fields :
                    ////   DWORD     vkCode;
                    ////   DWORD     scanCode;
                    ////   DWORD     flags;
                    ////   DWORD     time;
                    ////   ULONG_PTR dwExtraInfo;
                    ////   Windows doesn't use RepetitionCount, so we'll discard it here.
                    ////   Also, these fields are DWORD, but really should be the size of the above structure 
                    ////   but fortunately exceeding 0xFF in the vkCode and exceeding 0xFFFF in the scanCode
                    ////   are edge cases which probably don't need to survive for now.
                    w.Write(virtualKey);
                    // Payload: key code (1), flags (1), scan code (2) and two zero words, 8 bytes
                    // to match the length field.
                    w.Write(flags);
                    w.Write(scanCode);
                    w.Write((UInt16)0);
                    w.Write((UInt16)0);  
                    w.Flush();
                    writer.Write(mem.ToArray());
                    writer.Flush();
                }
            }
        }
    }
}
