using System;
using System.IO;

using Proxy.Mono.ClientSDK.PrxRC;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Deconstructs SendMouseMessage and SendKeyMessage into messages
    /// and sends them to the host.
    /// </summary>
    class OutboundHandlerDOS : IOutboundHandler
    {
        /// <summary>
        /// In DOS mode all input is discarded: the writer is not kept and nothing is sent.
        /// </summary>
        public void Init(BinaryWriter w)
        {

        }

        public void SendMouseMessage(MouseControl control, MouseKeyState buttons, int x, int y, int wheelDelta)
        {

        }

        public void SendKeyboardMessage(byte virtualKey, UInt32 repetitionCount, bool keyUp, UInt16 scanCode)
        {

        }
    }
}
