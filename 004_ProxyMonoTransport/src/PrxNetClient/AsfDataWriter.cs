/*
 * Turns ASF messages into wire frames and writes them to a stream. Control structs pass through
 * Frame, which marshals them with Util.StructToBuffer, trims their trailing zeros and patches the
 * size byte. Payload goes through SendDataAsync as length-led blocks. Every write, flush and
 * stream swap takes the same writeLock, so frames never interleave and the cipher sees them in
 * send order. SetCryptography has to come before EnableEncryption, which sends SET_ENCRYPTION in
 * the clear and then sets encrypting; from then on WriteLocked and WriteAsync encrypt each frame
 * in place before writing it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Writes the frames AsfDataReader reads. Control messages are the packed structs without
    /// their trailing zeros, the size byte counting what follows it. Once encryption is enabled
    /// every later byte goes through the cryptography's stream cipher.
    /// </summary>
    public class AsfDataWriter : IAsfDataWriter
    {
        /// <summary>
        /// needEncryption is false on transports that are encrypted already; EnableEncryption then
        /// does nothing. With needFlush each control message is flushed at once.
        /// </summary>
        public AsfDataWriter(Stream stream, bool needEncryption, bool needFlush)
        {
            this.stream = stream;
            this.needEncryption = needEncryption;
            this.needFlush = needFlush;
        }

        /// <summary>
        /// Only stored here. Frames stay plain until EnableEncryption runs with this set; without
        /// it, EnableEncryption logs and returns.
        /// </summary>
        public void SetCryptography(ICryptoV6 cryptography)
        {
            this.cryptography = cryptography;
        }

        /// <summary>
        /// Sends SET_ENCRYPTION in the clear; everything after it is encrypted.
        /// </summary>
        public void EnableEncryption()
        {
            // In either case encrypting stays false and frames keep going out in the clear.
            if (!needEncryption || cryptography == null)
            {
                Log.WriteInfo(LogContexts.PRX_TRC_ASF, "EnableEncryption not needed on this transport");
                return;
            }
            // flags 1 switches encryption on; SendSysReqEncryption uses the same struct with the
            // REQ subcode instead.
            var message = new ASF_SET_OR_REQ_ENCRYPTION { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_ENCRYPTION), flags = 1 };
            writeLock.Wait();
            try
            {
                // encrypting is still false here, so this one frame is written plain. Setting it
                // only after the write and flush, inside the same lock, puts the switch exactly on
                // this frame boundary, and no other frame can slip in between.
                WriteLocked(Frame(message));
                // Pushed out at once, whatever needFlush says.
                stream.Flush();
                encrypting = true;
            }
            finally
            {
                writeLock.Release();
            }
        }

        public void UpgradeStream(Stream stream, bool isClient, bool needFlush)
        {
            // Swapped under the lock so a frame is never split across the old and the new stream;
            // cryptography and encrypting carry over unchanged.
            writeLock.Wait();
            this.stream = stream;
            this.needFlush = needFlush;
            writeLock.Release();
        }

        public async Task FlushAsync()
        {
            // Taken so the flush cannot run in the middle of another frame's write.
            await writeLock.WaitAsync();
            try
            {
                await stream.FlushAsync();
            }
            finally
            {
                writeLock.Release();
            }
        }

        /// <summary>
        /// Splits the data into blocks of at most 240 bytes, each led by its length.
        /// </summary>
        public async Task SendDataAsync(byte[] buffer, int offset, int count)
        {
            // Rounds up. 500 bytes give (500 + 239) / 240 = 3 blocks and a 503-byte frame holding
            // 240, 240 and 20 payload bytes, each after its length byte. Lengths stay in 1 to 240,
            // the data-opcode range the reader accepts, and a count of 0 gives an empty frame.
            int blocks = (count + (int)Opcode.ASFMSG_DATA_MAX - 1) / (int)Opcode.ASFMSG_DATA_MAX;
            byte[] frame = new byte[count + blocks];
            int written = 0;
            while (count > 0)
            {
                int length = Math.Min(count, (int)Opcode.ASFMSG_DATA_MAX);
                frame[written++] = (byte)length;
                Buffer.BlockCopy(buffer, offset, frame, written, length);
                written += length;
                offset += length;
                count -= length;
            }
            // All blocks go out in one locked write, so no control frame lands between them; data
            // is not flushed here.
            await WriteAsync(frame, false);
        }

        public Task SendKeepAliveAsync()
        {
            // Flushed only when the transport asked for it.
            return WriteAsync(Frame(Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_KEEPALIVE)), needFlush);
        }

        public Task SendSysFyiTLS()
        {
            // Always flushed, unlike frames sent through SendMessage.
            return WriteAsync(Frame(Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TLS)), true);
        }

        /// <summary>
        /// Sends any ASF message struct, framed as its opcode requires.
        /// </summary>
        public void SendMessage<T>(T message) where T : struct
        {
            Log.WriteDebug(LogContexts.PRX_TRC_ASF, "SENDING: {0}", typeof(T).Name);
            // Framed before the lock is taken. The synchronous Wait blocks the calling thread
            // while an async write holds the lock.
            byte[] frame = Frame(message);
            writeLock.Wait();
            try
            {
                WriteLocked(frame);
                if (needFlush)
                {
                    stream.Flush();
                }
            }
            finally
            {
                writeLock.Release();
            }
        }

        #region System control
        public void SendSysReqVersionCheck(ushort[] interoperabilityIds)
        {
            // The struct holds exactly 16 ids: extra ones are dropped and missing ones stay zero.
            var ids = new ushort[16];
            Array.Copy(interoperabilityIds, ids, Math.Min(ids.Length, interoperabilityIds.Length));
            SendMessage(new ASF_REQ_VERSION_CHECK_WITH_STORAGE { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_VERSIONCHECK), clientVersion = ClientVersion, minVersion = MinVersion, interoperabilityIDs = ids });
        }

        public void SendSysFyiVersion(ushort version)
        {
            SendMessage(new ASF_FYI_VERSION { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSION), version = version });
        }

        public void SendSysFyiAcp(uint acp)
        {
            SendMessage(new ASF_FYI_ACP { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACP), acp = acp });
        }

        public void SendSysFyiEnduserClientAddr(string address)
        {
            SendString(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR, address);
        }

        public void SendSysReqApplication(string application)
        {
            SendString(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPLICATION, application);
        }

        public void SendSysFyiUserIdEx(string displayName, Guid workstationId, Guid processId, string programName)
        {
            // Each name gets 110 bytes, which is at most 55 UTF-16 characters.
            SendMessage(new ASF_FYI_USER_ID_EX
            {
                sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID_EX),
                workstationId = workstationId,
                processId = processId,
                displayName = Util.ToUtf16(displayName, 110),
                programName = Util.ToUtf16(programName, 110)
            });
        }

        public void SendSysFyiAppReferenceValue(string reference)
        {
            SendString(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPREFERENCEVALUE, reference);
        }

        public void SendSysReqEncryption(bool encrypt)
        {
            SendMessage(new ASF_SET_OR_REQ_ENCRYPTION { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_ENCRYPTION), flags = (ushort)(encrypt ? 1 : 0) });
        }

        public void SendSysReqTLS()
        {
            SendMessage(Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_TLS));
        }

        public void SendSysFyiErrorCode(int errorCode)
        {
            SendMessage(new ASF_FYI_ERRORCODE { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ERRORCODE), ecode = errorCode });
        }

        public void SendSysReqRevConnectId(string revConnectId)
        {
            SendString(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_REVCONNID, revConnectId);
        }

        public void SendSysFyiAppSinkAttached(string application)
        {
            SendString(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPSINKATTACHED, application);
        }

        public void SendSysReqConnect(ItemNameType itemType, string itemName)
        {
            // The item name gets 250 bytes, which is at most 125 characters.
            SendMessage(new ASF_REQ_CONNECT { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_CONNECT), itemType = itemType, itemName = Util.ToUtf16(itemName, 250) });
        }

        public void SendSysSetPlayLimit(uint milliseconds)
        {
            SendMessage(new ASF_SET_PLAYTIME { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_PLAYLIMIT), dwMilliseconds = milliseconds });
        }

        public void SendSysSetPlayPosition(uint milliseconds)
        {
            SendMessage(new ASF_SET_PLAYTIME { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_PLAYPOSITION), dwMilliseconds = milliseconds });
        }

        public void SendSysReqAppOptions(APPOPTION[] options)
        {
            // Each option is its 4-byte id (BitConverter, host byte order, as Util.ParseAppOptions
            // reads it), one length byte and its data. The encoded options must fit in 252 bytes.
            var raw = new MemoryStream();
            foreach (var option in options)
            {
                raw.Write(BitConverter.GetBytes(option.AppOptionId), 0, 4);
                raw.WriteByte((byte)option.AppOptionData.Length);
                raw.Write(option.AppOptionData, 0, option.AppOptionData.Length);
            }
            var rawData = new byte[252];
            // GetBuffer can be longer than what was written, so only raw.Length bytes are copied.
            // The zero tail is read by Util.ParseAppOptions as the end, since it stops at id 0.
            Buffer.BlockCopy(raw.GetBuffer(), 0, rawData, 0, (int)raw.Length);
            SendMessage(new ASF_SYS_REQ_APPOPTIONS { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPOPTIONS), rawData = rawData });
        }

        public void SendSysFyiShowMessage(MediumType medium, uint info, ushort count, string message)
        {
            // 230 bytes, which is at most 115 characters.
            SendMessage(new ASF_MED_FYI_SHOWMESSAGE { medctl = Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SHOWMESSAGE, medium), info = info, count = count, utf16Message = Util.ToUtf16(message, 230) });
        }
        #endregion

        #region Medium
        public void SendMediumStart(MediumType medium)
        {
            // MEDIUMSTART and MEDIUMSTOP keep their full fixed size, because Frame does not trim
            // them.
            SendMessage(new ASF_MEDIUM_START(medium));
        }

        public void SendMediumStop(MediumType medium)
        {
            SendMessage(new ASF_MEDIUM_STOP(medium));
        }

        public void SendMediumControlReqStart(MediumType medium, ushort protocolVersion)
        {
            SendMessage(new ASF_MEDIUM_REQ_START { medctl = Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_START, medium), wProtocolVersion = protocolVersion });
        }

        public void SendMediumControlReqStop(MediumType medium)
        {
            // Only the medium-control header is sent; Frame never trims below its first 4 bytes.
            SendMessage(Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_STOP, medium));
        }

        public void SendMediumControlSetCompression(MediumType medium, CompressionType compression, uint options)
        {
            SendMessage(new ASF_PAYLOAD_SET_COMPRESSION { medctl = Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_SET_COMPRESSION, medium), idAlgorithm = compression, dwOptions = options });
        }

        public void SendMediumControlReqGrantControl(MediumType medium, bool unconditional)
        {
            SendMessage(new ASF_MED_REQ_GRANTCONTROL { medctl = Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_GRANTCONTROL, medium), flags = (uint)(unconditional ? 1 : 0) });
        }

        public void SendMediumControlReqReleaseControl(MediumType medium)
        {
            SendMessage(Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_RELEASECONTROL, medium));
        }

        public void SendMediumControlReqCommandSuppress(bool suppress)
        {
            SendCommand(MediumType.MEDIUM_INPUTCONTROL, MediumRequestCommand.REQ_SUPPRESS, suppress);
        }

        public void SendMediumControlReqCommandBlank(bool blank)
        {
            SendCommand(MediumType.MEDIUM_SCREENDISPLAY, MediumRequestCommand.REQ_BLANKING, blank);
        }
        #endregion

        #region Helpers
        static ASF_SYSTEM_CONTROL Sys(SYSTEM_CONTROL_SUBCODE subcode)
        {
            // Frame reads the opcode from the struct's first byte and overwrites the second byte
            // with the size.
            return new ASF_SYSTEM_CONTROL { opcode = Opcode.ASFMSG_SYSTEM_CONTROL, subcode = subcode };
        }

        static ASF_MEDIUM_CONTROL Med(MEDIUM_CONTROL_SUBCODE subcode, MediumType medium)
        {
            return new ASF_MEDIUM_CONTROL { opcode = Opcode.ASFMSG_MEDIUM_CONTROL, subcode = subcode, medium = medium };
        }

        void SendString(SYSTEM_CONTROL_SUBCODE subcode, string text)
        {
            // 252 bytes, which is at most 126 characters. ASCII text ends in a zero high byte that
            // Frame trims: "cRC2" is 8 bytes and 7 are sent, and the reader's zero padding
            // restores the eighth.
            SendMessage(new ASF_SYS_STRING { sysctl = Sys(subcode), text = Util.ToUtf16(text, 252) });
        }

        /// <summary>
        /// The command byte, then 1 to switch it on or 0 to switch it off.
        /// </summary>
        void SendCommand(MediumType medium, MediumRequestCommand command, bool on)
        {
            // Only two bytes are set and the zero rest is trimmed. With on false the second byte
            // is trimmed too, and the reader's zero padding gives it back as 0.
            var data = new byte[240];
            data[0] = (byte)command;
            data[1] = (byte)(on ? 1 : 0);
            SendMessage(new ASF_MED_REQ_COMMAND { medctl = Med(MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_COMMAND, medium), data = data });
        }

        /// <summary>
        /// MEDIUMSTART/STOP/CHANGE, TIME and TICK have a fixed size and no size byte; other
        /// control messages lose their trailing zeros, but never their header.
        /// </summary>
        static byte[] Frame<T>(T message) where T : struct
        {
            byte[] bytes = Util.StructToBuffer(message);
            var opcode = (Opcode)bytes[0];
            // These opcodes are sent whole, with no size byte patched.
            if (opcode == Opcode.ASFMSG_MEDIUMSTART || opcode == Opcode.ASFMSG_MEDIUMSTOP || opcode == Opcode.ASFMSG_MEDIUMCHANGE
                || opcode == Opcode.ASFMSG_TIME || opcode == Opcode.ASFMSG_TICK)
            {
                return bytes;
            }
            int length = bytes.Length;
            // Trimming stops at the first 3 bytes (4 for medium control), so an all-zero body
            // still leaves a header the reader can decode.
            int header = opcode == Opcode.ASFMSG_MEDIUM_CONTROL ? 4 : 3;
            while (length > header && bytes[length - 1] == 0)
            {
                length--;
            }
            // The size byte counts the bytes after it, so a frame trimmed to 9 bytes carries 7. It
            // overwrites whatever the struct held in byte 1.
            bytes[1] = (byte)(length - 2);
            Array.Resize(ref bytes, length);
            return bytes;
        }

        void WriteLocked(byte[] frame)
        {
            // Encrypts in place; the frame is a fresh array from Frame, owned by this call. The
            // caller holds writeLock, which keeps the stream cipher's state in step with the order
            // of bytes on the wire.
            if (encrypting)
            {
                cryptography.Encrypt(frame, 0, frame.Length, frame, 0);
            }
            stream.Write(frame, 0, frame.Length);
        }

        async Task WriteAsync(byte[] frame, bool flush)
        {
            // Same rule as WriteLocked: encrypting and writing under one lock makes the cipher
            // order match the wire order.
            await writeLock.WaitAsync();
            try
            {
                if (encrypting)
                {
                    cryptography.Encrypt(frame, 0, frame.Length, frame, 0);
                }
                await stream.WriteAsync(frame, 0, frame.Length);
                if (flush)
                {
                    await stream.FlushAsync();
                }
            }
            finally
            {
                writeLock.Release();
            }
        }

        InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
        #endregion

        /// <summary>
        /// The ASF versions this side speaks: 10 brings the in-band TLS upgrade on plain
        /// transports, and a peer below 8 is refused.
        /// </summary>
        const ushort ClientVersion = 10;
        const ushort MinVersion = 8;

        Stream stream;
        bool needEncryption;
        bool needFlush;
        ICryptoV6 cryptography;
        /// <summary>
        /// Only ever set, by EnableEncryption; nothing here turns it off again.
        /// </summary>
        bool encrypting;
        /// <summary>
        /// A SemaphoreSlim rather than lock, because WriteAsync and FlushAsync await while holding
        /// it; SendMessage, EnableEncryption and UpgradeStream take it synchronously.
        /// </summary>
        readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        InstanceLogger instanceLogger;
    }
}
