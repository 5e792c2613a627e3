/*
 * Reassembles ASF messages from a byte stream that arrives in buffers of any size, optionally
 * decrypting it, and passes each complete message to an IAsfMessagesAndDataHandler. ProcessData
 * drives a four-state parser (opcode, size, message bytes, data bytes) whose fields persist
 * between calls, so a message split across buffers is finished by a later call. Blocks whose
 * opcode lies in the data range go to the handler's OnDataMessage; other messages are routed by
 * opcode and, for medium and system control, by a subcode at byte 2, into structs passed to
 * matching handler methods. Decryption starts once a set-encryption message with nonzero flags has
 * been parsed and a Cryptography instance has been set, and it covers the rest of the buffer where
 * that message ended. Calls must come one at a time and in stream order, since they share the
 * parser fields without locking.
 */
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using System;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Holds the parser position between calls, so one instance serves one stream.
    /// </summary>
    internal class AsfDataReader
    {
        /// <summary>
        /// Receives every completed data block and decoded control message; assigned only in the
        /// constructor.
        /// </summary>
        private IAsfMessagesAndDataHandler asfHandler;

        // State that tracks where the current ASF message is (offset) and the bytes for
        // the current ASF message (currentMessage, messageSize, messageBytesLeft).
        private AsfState parsingState;
        /// <summary>
        /// Opcode byte of the message being assembled, held as an int; -1 until the first opcode is
        /// read. Comparisons cast it back to byte.
        /// </summary>
        private int currentOpcode = -1;
        /// <summary>
        /// Total length of currentMessage. For ordinary messages it counts the opcode and size
        /// bytes; for data blocks it equals the opcode value and covers payload only.
        /// </summary>
        private int messageSize;
        /// <summary>
        /// Bytes still to copy into currentMessage. The next copy lands at offset messageSize -
        /// messageBytesLeft, and zero marks the message complete.
        /// </summary>
        private int messageBytesLeft;
        /// <summary>
        /// Buffer for the message in progress, allocated once its length is known and set back to
        /// null after dispatch.
        /// </summary>
        private byte[] currentMessage;

        // Instruct the reader to decrypt message data with the Cryptography instance.
        private bool decryptStream;

        /// <summary>
        /// Backing field for the lazily created Log property.
        /// </summary>
        private InstanceLogger instanceLogger;

        /// <summary>
        /// Starts in NeedAsfOpcode, so the first byte of the stream is read as an opcode. The log
        /// call here is the first use of Log and creates the instance logger.
        /// </summary>
        public AsfDataReader(IAsfMessagesAndDataHandler handler)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "AsfDataReader Called");

            asfHandler = handler;
            this.parsingState = AsfState.NeedAsfOpcode;
        }

        /// <summary>
        /// Decrypter used while decryptStream is on. Only SetCryptography assigns it, and until it
        /// is set the up-front decryption in ProcessData is skipped.
        /// </summary>
        public ICryptoV6 Cryptography { get; private set; }

        /// <summary>
        /// Installs the decrypter. A null argument throws from GetHashCode in the log call, before
        /// the property changes.
        /// </summary>
        public void SetCryptography(ICryptoV6 cryptography)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "SetCryptography Cryptography: 0x{0:x8}", cryptography.GetHashCode());
            this.Cryptography = cryptography;
        }


        /// <summary>
        /// Consumes one buffer, advancing datumStart by whatever each state handler returns until
        /// the buffer is used up. A message cut off at the end stays in the fields and is finished
        /// by the next call. Handler tasks are awaited one by one, so messages reach the handler in
        /// stream order. With an empty buffer the loop body never runs. Exceptions from handlers or
        /// from an unknown state propagate to the caller.
        /// </summary>
        public async Task ProcessData(byte[] data)
        {
            // Keeps the same bytes from being decrypted twice within one call.
            bool ciphertextDecrypted = false;

            // Decrypt if needed.
            if (decryptStream && this.Cryptography != null)
            {
                this.Cryptography.Decrypt(data, data);
                ciphertextDecrypted = true;
            }

            // Offset of the next unconsumed byte in data.
            int datumStart = 0;
            
            while (datumStart < data.Length)
            {
                // Covers encryption switched on partway through this buffer. Dispatching a
                // set-encryption message inside this loop sets decryptStream, so on the next pass
                // only the bytes from datumStart on are decrypted, and the bytes already parsed
                // stay as they were.
                if (!ciphertextDecrypted && decryptStream)
                {
                    this.Cryptography.Decrypt(data, datumStart, (data.Length - datumStart), data, datumStart);
                    ciphertextDecrypted = true;
                }

                // Chunk down into ASF datum.
                if (parsingState == AsfState.NeedAsfOpcode &&
                    data[datumStart] >= (int)Opcode.ASFMSG_DATA_MIN && data[datumStart] <= (int)Opcode.ASFMSG_DATA_MAX)
                {
                    // Fast path: when a data opcode starts a new datum, the whole block is taken
                    // from this buffer in one call instead of byte by byte through the state
                    // machine.
                    byte[] actualBlob = null;
                    int blobLength = AsfProtocolUtils.ParseDataBlockFromAsfStream(data, datumStart, out actualBlob, false);

                    // A positive length means a full block was parsed and dispatched here.
                    // Otherwise nothing is consumed, and the switch below reads the same opcode
                    // byte and enters NeedAsfDataBytes.
                    if (blobLength > 0)
                    {
                        await OnDataMessage(actualBlob);
                        datumStart += blobLength;
                        // Without this break, the switch below would read one byte past the end of
                        // data. If bytes remain, the switch treats the next byte as an opcode in
                        // this same pass.
                        if (datumStart >= data.Length)
                        {
                            break;
                        }
                    }
                }

                // Each handler returns the next offset to read. Ordinary messages go from opcode
                // to size to message bytes, data blocks from opcode to data bytes, and tick and
                // time from opcode straight to message bytes because their lengths are fixed.
                switch (parsingState)
                {
                    // Reached only if parsingState holds a value outside the four cases below;
                    // parsing then stops with an exception.
                    default:
                        throw new Exception(strings.Error_InvalidAsfState);
                    case AsfState.NeedAsfOpcode:
                        datumStart = ProcessAsfOpcode(data, datumStart);
                        break;
                    case AsfState.NeedAsfSize:
                        datumStart = ProcessAsfMessageSize(data, datumStart);
                        break;
                    case AsfState.NeedAsfMessageBytes:
                        datumStart = await ProcessAsfMessageBytes(data, datumStart);
                        break;
                    case AsfState.NeedAsfDataBytes:
                        datumStart = await ProcessAsfDataBytes(data, datumStart);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads one opcode byte, prepares the buffer and state for what follows, and always
        /// consumes exactly that byte. For data opcodes the opcode value itself is the payload
        /// length and the opcode is not stored: a byte of 40, if it lies in the data range, expects
        /// 40 payload bytes in a 40-byte buffer. Tick and time keep the opcode at byte 0 of their
        /// buffer.
        /// </summary>
        private int ProcessAsfOpcode(byte[] chunk, int index)
        {
            currentOpcode = chunk[index];

            // Opcode Special Cases
            if (currentOpcode >= (int)Opcode.ASFMSG_DATA_MIN && currentOpcode <= (int)Opcode.ASFMSG_DATA_MAX)
            {
                parsingState = AsfState.NeedAsfDataBytes;
                messageSize = currentOpcode;
                messageBytesLeft = messageSize;
                currentMessage = new byte[messageSize];
            }
            else if ((byte)currentOpcode == (byte)Opcode.ASFMSG_TIME)
            {
                Log.WriteDebug(16384UL, "ProcessAsfOpcode OPCODE: {0}", currentOpcode);
                parsingState = AsfState.NeedAsfMessageBytes;
                // Time: 4 payload bytes after the opcode, 5 bytes stored in all.
                messageBytesLeft = 4;
                messageSize = 5;
                currentMessage = new byte[messageSize];
                currentMessage[0] = (byte)currentOpcode;
            }
            else if ((byte)currentOpcode == (byte)Opcode.ASFMSG_TICK)
            {
                parsingState = AsfState.NeedAsfMessageBytes;
                // Tick: 1 payload byte after the opcode, 2 bytes stored in all.
                messageBytesLeft = 1;
                messageSize = 2;
                currentMessage = new byte[messageSize];
                currentMessage[0] = (byte)currentOpcode;
            }
            else
            {
                Log.WriteDebug(16384UL, "ProcessAsfOpcode OPCODE: {0}", currentOpcode);
                // Every other opcode is followed by a size byte, read in the next state.
                parsingState = AsfState.NeedAsfSize;
            }

            return index + 1;
        }

        /// <summary>
        /// Reads the byte after the opcode. For medium stop, start and change this byte is the
        /// medium itself, not a length, so these messages are always two bytes long.
        /// </summary>
        private int ProcessAsfMessageSize(byte[] chunk, int index)
        {
            if ((byte)currentOpcode == (byte)Opcode.ASFMSG_MEDIUMSTOP
                || (byte)currentOpcode == (byte)Opcode.ASFMSG_MEDIUMSTART
                || (byte)currentOpcode == (byte)Opcode.ASFMSG_MEDIUMCHANGE
            )
            {
                // With messageBytesLeft at 0 and index returned unchanged, ProcessAsfMessageBytes
                // takes its zero-byte branch, which consumes this byte and dispatches the two-byte
                // message.
                messageBytesLeft = 0;
                messageSize = 2;
                currentMessage = new byte[messageSize];
                currentMessage[0] = (byte)currentOpcode;
                currentMessage[1] = chunk[index];
                parsingState = AsfState.NeedAsfMessageBytes;
                return index;
            }

            // For all other opcodes the byte is a payload length, and the stored message also
            // keeps the opcode and size bytes. For example, a size byte of 6 gives an 8-byte
            // buffer: byte 0 is the opcode, byte 1 is the size (6), and 6 payload bytes are still
            // to read, starting at offset 2. A size of 0 leaves the size byte to the zero-byte
            // branch of ProcessAsfMessageBytes, as the medium byte above is.
            messageSize = chunk[index] + 2;
            messageBytesLeft = messageSize - 2;
            currentMessage = new byte[messageSize];
            currentMessage[0] = (byte)currentOpcode;
            currentMessage[1] = chunk[index];
            parsingState = AsfState.NeedAsfMessageBytes;

            // The size byte is consumed exactly once: here when payload follows, or by the
            // zero-byte branch of ProcessAsfMessageBytes when none does.
            return messageBytesLeft > 0 ? index + 1 : index;
        }

        /// <summary>
        /// Copies as many pending bytes as this buffer holds and dispatches once the message is
        /// complete. When the message is still partial, the returned index equals chunk.Length,
        /// which ends the ProcessData loop while the state and partial buffer wait for the next
        /// call. Example: with 6 bytes left and 4 in the buffer, 4 are copied, 2 remain and the
        /// state stays NeedAsfMessageBytes.
        /// </summary>
        private async Task<int> ProcessAsfMessageBytes(byte[] chunk, int index)
        {
            if (messageBytesLeft > 0)
            {
                // Clamped to what this buffer still holds; the destination offset skips bytes
                // already written, including the opcode and size bytes at 0 and 1.
                int actualCount = Math.Min(messageBytesLeft, chunk.Length - index);
                Buffer.BlockCopy(chunk, index, currentMessage, messageSize - messageBytesLeft, actualCount);
                messageBytesLeft -= actualCount;
                index += actualCount;
            }
            else // 0 byte messages
            {
                // Consumes the byte a size handler left unread, either a medium byte or a zero
                // size byte, when there is nothing else to copy.
                index += 1;
            }

            // The finally resets the parser even if the handler throws, so the next call starts at
            // an opcode instead of appending to a message already dispatched.
            try
            {
                if (messageBytesLeft == 0)
                {
                    await OnAsfMessage(currentMessage);
                }
            }
            finally
            {
                if (messageBytesLeft == 0)
                {
                    currentMessage = null;
                    messageBytesLeft = 0;
                    messageSize = 0;
                    parsingState = AsfState.NeedAsfOpcode;
                }
            }

            return index;
        }

        /// <summary>
        /// Same flow as ProcessAsfMessageBytes, but for data blocks set up by ProcessAsfOpcode,
        /// dispatched through OnDataMessage. With 100 bytes left and 30 in the buffer, 30 are
        /// copied, 70 remain and the returned offset is the buffer end. A block length of 0, if the
        /// data range allows one, copies nothing and dispatches an empty array without consuming a
        /// byte.
        /// </summary>
        private async Task<int> ProcessAsfDataBytes(byte[] chunk, int index)
        {
            int actualCount = Math.Min(messageBytesLeft, chunk.Length - index);

            Buffer.BlockCopy(chunk, index, currentMessage, messageSize - messageBytesLeft, actualCount);
            messageBytesLeft -= actualCount;

            // As in ProcessAsfMessageBytes, the reset below runs even when the handler throws.
            try
            {
                if (messageBytesLeft == 0)
                {
                    await OnDataMessage(currentMessage);
                }
            }
            finally
            {
                if (messageBytesLeft == 0)
                {
                    currentMessage = null;
                    messageBytesLeft = 0;
                    messageSize = 0;
                    parsingState = AsfState.NeedAsfOpcode;
                }
            }

            return index + actualCount; // jump to the next datum.
        }

        /// <summary>
        /// Routes a complete ordinary message by the opcode at byte 0. Only system control awaits
        /// its handler; the other cases run synchronously within this call. Index and unknown
        /// opcodes are logged and dropped, and the parser is already positioned at the next
        /// message.
        /// </summary>
        private async Task OnAsfMessage(byte[] message)
        {
            var opcode = (Opcode)message[0];
            Log.WriteDebug(16384UL, "OnAsfMessage OPCODE: {0}", opcode);

            switch (opcode)
            {
                case Opcode.ASFMSG_MEDIUM_CONTROL:
                    OnMediumControl(message);
                    break;
                case Opcode.ASFMSG_MEDIUMSTOP:
                    OnMediumStop(message);
                    break;
                case Opcode.ASFMSG_MEDIUMSTART:
                    OnMediumStart(message);
                    break;
                case Opcode.ASFMSG_MEDIUMCHANGE:
                    OnMediumChange(message);
                    break;
                case Opcode.ASFMSG_TICK:  // Heartbeat
                    OnAsfTick(message);
                    break;
                case Opcode.ASFMSG_TIME: //Current host time
                    OnAsfTime(message);
                    break;
                case Opcode.ASFMSG_SYSTEM_CONTROL:
                    await OnSystemControl(message);
                    break;

                case Opcode.ASFMSG_INDEX:
                default:
                    Log.WriteWarning(LogContexts.PRX_TRC_ASF, "OnAsfMessage Ignoring ASF OPCODE: {0}", opcode);
                    break;
            }
        }

        /// <summary>
        /// System control messages carry their subcode at byte 2, after the opcode and size bytes.
        /// Only the two TLS subcodes await the handler, so ProcessData reads no further bytes until
        /// those tasks finish. Play position and play limit share one handler. Unknown subcodes are
        /// logged and dropped.
        /// </summary>
        private async Task OnSystemControl(byte[] message)
        {
            var subCode = (SYSTEM_CONTROL_SUBCODE)message[2];
            Log.WriteDebug(LogContexts.PRX_TRC_ASF, "OnSystemControl SUBCODE: {0}", subCode);

            switch (subCode)
            {
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACP:
                    OnSysFyiAcp(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_VERSIONCHECK:
                    OnSysVersionCheck(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ERRORCODE:
                    OnSysFyiErrorCode(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID:
                    OnSysFyiUserId(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_USERID_EX:
                    OnSysFyiUserIdEx(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSION:
                    OnSysFyiVersion(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_KEEPALIVE:
                    OnSysFyiKeepAlive(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_ENCRYPTION:
                    OnSysReqEncryption(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_ENCRYPTION:
                    OnSysSetEncryption(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPLICATION:
                    OnSysReqApplication(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPLICATIONS:
                    OnSysFyiApplications(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_CONNECTPROGRESS:
                    OnSysFyiConnectProgress(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPSINKATTACHED:
                    OnSysFyiAppSinkAttached(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64:
                    OnSysFyiViewerEnteredJointI64(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_I64:
                    OnSysFyiViewerLeftJointI64(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID:
                    OnSysFyiViewerEnteredJointGuid(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_GUID:
                    OnSysFyiViewerLeftJointGuid(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_GUID:
                    OnSysFyiActiveIdGuid(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_I64:
                    OnSysFyiActiveIdI64(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSIONDETAIL:
                    OnSysFyiVersionDetail(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPOPTIONS:
                    OnSysFyiAppOptions(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDOFSESSION:
                    OnSysFyiEndOfSession(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_SESSIONLENGTH:
                    OnSysFyiSessionLength(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TRIALINFORMATION:
                    OnSysFyiTrialInformation(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_NONFATALERROR:
                    OnSysFyiNonFatalError(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_PAUSETIME:
                    OnSysReqPauseTime(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_RESUMETIME:
                    OnSysReqResumeTime(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_TLS:
                    await OnSysReqTls(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TLS:
                    await OnSysFyiTls(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_APPOPTIONS:
                    OnSysReqAppOptions(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_CONNECT:
                    OnSysReqConnect(message);
                    break;

                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_PLAYPOSITION:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_PLAYLIMIT:
                    OnSysSetPlayTime(message);
                    break;

                // Ignored messages
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_PLAINTEXTMESSAGE:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPREFERENCEVALUE:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_REVCONNID:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_TIMEPAUSED:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_NAK_APPLICATION_REQ:
                case SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_REQ_PASSTHROUGHAUTH:
                default:
                    Log.WriteWarning(LogContexts.PRX_TRC_ASF, "OnSystemControl Ignoring SUBCODE: {0}", subCode);
                    break;
            }
        }


        /// <summary>
        /// Forwards a data block unchanged. It is awaited so blocks and control messages reach the
        /// handler in the order they arrived.
        /// </summary>
        private async Task OnDataMessage(byte[] message)
        {
            await asfHandler.OnDataMessage(message);
        }

        /// <summary>
        /// Medium stop, start and change are the two-byte messages built in ProcessAsfMessageSize,
        /// so the medium comes from byte 1.
        /// </summary>
        private void OnMediumStop(byte[] message)
        {
            var mediumType = (MediumType)message[1];

            ASF_MEDIUM_STOP data = new ASF_MEDIUM_STOP(mediumType);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: MEDIUM_STOP(med: {0})", data.med.medium);
            asfHandler.OnMediumStop(data);
        }

        /// <summary>
        /// Same two-byte layout as OnMediumStop, with the medium at byte 1.
        /// </summary>
        private void OnMediumStart(byte[] message)
        {
            var mediumType = (MediumType)message[1];

            ASF_MEDIUM_START data = new ASF_MEDIUM_START(mediumType);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: MEDIUM_START(med: {0})", data.med.medium);
            asfHandler.OnMediumStart(data);
        }

        /// <summary>
        /// Same two-byte layout as OnMediumStop, with the medium at byte 1.
        /// </summary>
        private void OnMediumChange(byte[] message)
        {
            var mediumType = (MediumType)message[1];

            ASF_MEDIUM_CHANGE data = new ASF_MEDIUM_CHANGE(mediumType);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: MEDIUM_CHANGE(med: {0})", data.med.medium);
            asfHandler.OnMediumChange(data);
        }

        /// <summary>
        /// Medium control messages hold the subcode at byte 2 and the medium at byte 3; the medium
        /// is read here only for logging. Each case passes the whole message to Util.NewMedControl
        /// to build its struct. Unknown subcodes are logged and dropped.
        /// </summary>
        private void OnMediumControl(byte[] message)
        {
            var subcode = (MEDIUM_CONTROL_SUBCODE)message[2];
            Log.WriteDebug(LogContexts.PRX_TRC_ASF, "OnMediumControl subcode: {0}, medium: {1}", subcode, message[3]);

            switch (subcode)
            {
                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_START:
                    OnMediumReqStart(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_STOP:
                    OnMediumReqStop(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_SET_COMPRESSION:
                    OnMediumSetCompression(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUAL_PROTOCOL:
                    OnMediumFyiActualProtocol(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_RESTRICT_RIGHTS:
                    OnMediumRestrictRights(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_METADATA:
                    OnMediumFyiMetadata(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS:
                    OnMediumFyiActualScreenParameters(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENRESOLUTION:
                    OnMediumFyiScreenResolution(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SCREENCOMPLETE:
                    OnMediumFyiScreenComplete(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_GUID:
                    OnMediumFyiControlIdGuid(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_I64:
                    OnMediumFyiControlIdI64(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_SHOWMESSAGE:
                    OnMediumFyiShowMessage(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_AUTOCHECKPOINT:
                    OnMediumRequestAutocheckpoint(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_SCREENPARAMETERS:
                    OnMediumRequestScreenparameters(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_COMMAND:
                    OnMediumRequestCommand(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_GRANTCONTROL:
                    OnMediumRequestGrantControl(message);
                    break;

                case MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_RELEASECONTROL:
                    OnMediumRequestReleaseControl(message);
                    break;

                default:
                    Log.WriteWarning(LogContexts.PRX_TRC_ASF, "OnMediumControl Ignoring subcode: {0}, medium: {1}", subcode, message[3]);
                    break;
            }
        }

        private void OnMediumReqStart(byte[] message)
        {
            ASF_MEDIUM_REQ_START data = Util.NewMedControl<ASF_MEDIUM_REQ_START>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_REQ_START(med: {0})", data.medctl.medium);
            asfHandler.OnMediumControlReqStart(data);
        }

        private void OnMediumReqStop(byte[] message)
        {
            ASF_MEDIUM_REQ_STOP data = Util.NewMedControl<ASF_MEDIUM_REQ_STOP>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_REQ_STOP(med: {0})", data.medctl.medium);
            asfHandler.OnMediumControlReqStop(data);
        }

        private void OnMediumSetCompression(byte[] message)
        {
            ASF_PAYLOAD_SET_COMPRESSION data = Util.NewMedControl<ASF_PAYLOAD_SET_COMPRESSION>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_MED_SET_COMPRESSION(med: {0}, alg: {1}, options: {2})",
                data.medctl.medium,
                data.idAlgorithm,
                data.dwOptions);
            asfHandler.OnMediumControlSetCompression(data);
        }

        private void OnMediumFyiActualProtocol(byte[] message)
        {
            ASF_MED_FYI_ACTUAL_PROTOCOL data = Util.NewMedControl<ASF_MED_FYI_ACTUAL_PROTOCOL>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_MED_FYI_ACTUAL_PROTOCOL(med: {0}, protocol: {1})",
                data.medctl.medium,
                data.protocolNumber);
            asfHandler.OnMediumControlFyiActualProtocol(data);
        }

        /// <summary>
        /// message.Length counts the opcode and size bytes, so lengths 8 and 12 mean size bytes of
        /// 6 and 10. Any other length throws; ProcessAsfMessageBytes still resets the parser in its
        /// finally, and the exception leaves ProcessData.
        /// </summary>
        private void OnMediumRestrictRights(byte[] message)
        {
            // Support the basic and the extended 'restrict rights' message sizes.
            if (message.Length == 8)
            {
                ASF_MED_RESTRICT_RIGHTS data = Util.NewMedControl<ASF_MED_RESTRICT_RIGHTS>(message);
                Log.WriteInfo(
                    LogContexts.PRX_TRC_ASF,
                    "RECEIVED: SUBCODE_MED_RESTRICT_RIGHTS(med: {0}, rightsMask: 0x{1:X4})",
                    data.medctl.medium,
                    data.rightsMask);
                asfHandler.OnMediumControlRestrictRights(data);
            }
            else if (message.Length == 12)
            {
                ASF_MED_RESTRICT_RIGHTS_EXTENDED data = Util.NewMedControl<ASF_MED_RESTRICT_RIGHTS_EXTENDED>(message);
                Log.WriteInfo(
                    LogContexts.PRX_TRC_ASF,
                    "RECEIVED: SUBCODE_MED_RESTRICT_RIGHTS_EXTENDED(med: {0}, serviceRightsMask: 0x{1:X4}, adminRightsMask: 0x{2:X4})",
                    data.medctl.medium,
                    data.serviceRightsMask,
                    data.adminRightsMask);
                asfHandler.OnMediumControlRestrictRightsExtended(data);
            }
            else
            {
                Log.WriteError(LogContexts.PRX_TRC_ASF, "OnMediumRestrictRights Message of unexpected size: {0}", message.Length);
                throw new Exception(strings.Error_AsfProtocolError);
            }
            
        }

        private void OnMediumFyiMetadata(byte[] message)
        {
            ASF_MED_FYI_METADATA data = Util.NewMedControl<ASF_MED_FYI_METADATA>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_FYI_METADATA(med: {0}, message: {1})", data.medctl.medium, data.message);
            asfHandler.OnMediumControlFyiMetadata(data);
        }

        private void OnMediumFyiActualScreenParameters(byte[] message)
        {
            ASF_MED_FYI_ACTUALSCREENPARAMETERS data = Util.NewMedControl<ASF_MED_FYI_ACTUALSCREENPARAMETERS>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS(med: {0}, imageType: {1}, imageQuality: {2}, captureFreq: {3}, fgFreq: {4}, bgFreq: {5}, bandwidthLimit: {6}, preferUserMode: {7})",
                data.medctl.medium,
                data.imageType,
                data.imageQuality,
                data.captureFreq,
                data.fgFreq,
                data.bgFreq,
                data.bandwidthLimit,
                data.preferUserMode);
            asfHandler.OnMediumControlFyiActualScreenParameters(data);
        }

        private void OnMediumFyiScreenResolution(byte[] message)
        {
            ASF_MED_FYI_SCREENRESOLUTION data = Util.NewMedControl<ASF_MED_FYI_SCREENRESOLUTION>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_MED_FYI_SCREENRESOLUTION(med: {0}, mode: {1}, width: {2}, height: {3})",
                data.medctl.medium,
                data.displayMode,
                data.displayWidth,
                data.displayHeight);
            asfHandler.OnMediumControlFyiScreenResolution(data);
        }

        private void OnMediumFyiScreenComplete(byte[] message)
        {
            ASF_MED_FYI_SCREENCOMPLETE data = Util.NewMedControl<ASF_MED_FYI_SCREENCOMPLETE>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_FYI_SCREENCOMPLETE(med: {0})", data.medctl.medium);
            asfHandler.OnMediumControlFyiScreenComplete(data);
        }

        private void OnMediumFyiControlIdGuid(byte[] message)
        {
            ASF_MED_FYI_CONTROLID_GUID data = Util.NewMedControl<ASF_MED_FYI_CONTROLID_GUID>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_FYI_CONTROLID_GUID(med: {0}, GUID: {1})", data.medctl.medium, data.ControlIdGuid);
            asfHandler.OnMediumControlFyiControlIdGuid(data);
        }

        private void OnMediumFyiControlIdI64(byte[] message)
        {
            ASF_MED_FYI_CONTROLID_I64 data = Util.NewMedControl<ASF_MED_FYI_CONTROLID_I64>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_FYI_CONTROLID_I64(med: {0}, Id: {1})", data.medctl.medium, data.controlId);
            asfHandler.OnMediumControlFyiControlIdI64(data);
        }

        private void OnMediumFyiShowMessage(byte[] message)
        {
            ASF_MED_FYI_SHOWMESSAGE data = Util.NewMedControl<ASF_MED_FYI_SHOWMESSAGE>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_FYI_SHOWMESSAGE(med: {0}, message: {1})", data.medctl.medium, data.Message);
            asfHandler.OnMediumControlFyiShowMessage(data);
        }

        private void OnMediumRequestAutocheckpoint(byte[] message)
        {
            ASF_MED_REQ_AUTOCHECKPOINT data = Util.NewMedControl<ASF_MED_REQ_AUTOCHECKPOINT>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_MED_REQ_AUTOCHECKPOINT(alg: {0}, min bytes: {1}, max bytes: {2}, checkpoint seconds: {3})",
                data.idAlgorithm,
                data.minCheckpointBytes,
                data.maxCheckpointBytes,
                data.checkpointSeconds);
            asfHandler.OnMediumRequestAutocheckpoint(data);
        }

        private void OnMediumRequestScreenparameters(byte[] message)
        {
            ASF_MED_REQ_SCREENPARAMETERS data = Util.NewMedControl<ASF_MED_REQ_SCREENPARAMETERS>(message);
            // overrideHostSettings only changes what is logged; the handler receives the struct
            // either way.
            if (data.overrideHostSettings != 0)
            {
                Log.WriteInfo(
                    LogContexts.PRX_TRC_ASF,
                    "RECEIVED: SUBCODE_MED_REQ_SCREENPARAMETERS(override: true, prefer user mode: {0}, image type: {1}, image quality: {2}, capture frequency: {3}, bandwidth limit: {4})",
                    data.preferUserMode != 0,
                    data.imageType,
                    data.imageQuality,
                    data.captureFreq,
                    (int)data.bandwidthLimit);
            }
            else
            {
                Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_REQ_SCREENPARAMETERS(override: false)");
            }
            asfHandler.OnMediumRequestScreenparameters(data);
        }

        private void OnMediumRequestCommand(byte[] message)
        {
            ASF_MED_REQ_COMMAND data = Util.NewMedControl<ASF_MED_REQ_COMMAND>(message);
            // Only the first byte of data is logged, as the command.
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: ASF_MED_REQ_COMMAND(med: {0}, command: {1})", data.medctl.medium, data.data[0]);
            asfHandler.OnMediumRequestCommand(data);
        }

        private void OnMediumRequestGrantControl(byte[] message)
        {
            ASF_MED_REQ_GRANTCONTROL data = Util.NewMedControl<ASF_MED_REQ_GRANTCONTROL>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_REQ_GRANTCONTROL(med: {0}, flags: {1})", data.medctl.medium, data.flags);
            asfHandler.OnMediumRequestGrantControl(data);
        }

        private void OnMediumRequestReleaseControl(byte[] message)
        {
            ASF_MEDIUM_CONTROL data = Util.NewMedControl<ASF_MEDIUM_CONTROL>(message);
            // The plain medium control struct is used here, so the medium is read from it directly
            // rather than through medctl.
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_MED_REQ_RELEASECONTROL(med: {0})", data.medium);
            asfHandler.OnMediumRequestReleaseControl(data);
        }
        /// <summary>
        /// Tick and time have no size or subcode bytes, so the whole message, opcode included, is
        /// converted with Util.BufferToStruct instead of the control helpers.
        /// </summary>
        private void OnAsfTick(byte[] message)
        {
            ASF_TICK tick = Util.BufferToStruct<ASF_TICK>(message);
            asfHandler.OnAsfTick(tick);
        }
        /// <summary>
        /// Converts the 5-byte time message, opcode included, into its struct.
        /// </summary>
        private void OnAsfTime(byte[] message)
        {
            ASF_TIME time = Util.BufferToStruct<ASF_TIME>(message);
            asfHandler.OnAsfTime(time);
        }

        /// <summary>
        /// The system control handlers from here on pass the whole message to Util.NewSysControl to
        /// build the struct for their subcode, then hand it to the matching handler method.
        /// </summary>
        private void OnSysFyiAcp(byte[] message)
        {
            ASF_FYI_ACP acp = Util.NewSysControl<ASF_FYI_ACP>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_ACP(acp: {0})", acp.acp);
            asfHandler.OnSysFyiAcp(acp);
        }

        private void OnSysFyiErrorCode(byte[] message)
        {
            ASF_FYI_ERRORCODE data = Util.NewSysControl<ASF_FYI_ERRORCODE>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_ERRORCODE(error: 0x{0:x8})", data.ecode);
            asfHandler.OnSysFyiErrorCode(data);
        }

        private void OnSysFyiUserId(byte[] message)
        {
            ASF_FYI_USER_ID data = Util.NewSysControl<ASF_FYI_USER_ID>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_USERID(disp name: {0}, workstation id: {1})", data.DisplayName, data.workstationId);
            asfHandler.OnSysFyiUserId(data);
        }

        private void OnSysFyiUserIdEx(byte[] message)
        {
            ASF_FYI_USER_ID_EX data = Util.NewSysControl<ASF_FYI_USER_ID_EX>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_USERID(disp name: {0}, workstation id: {1}, process id: {2}, program name: {3})", data.DisplayName, data.workstationId, data.processId, data.ProgramName);
            asfHandler.OnSysFyiUserIdEx(data);
        }

        /// <summary>
        /// The log call reads the first two entries of interoperabilityIDs.
        /// </summary>
        private void OnSysVersionCheck(byte[] message)
        {
            ASF_REQ_VERSION_CHECK_WITH_STORAGE data = Util.NewSysControl<ASF_REQ_VERSION_CHECK_WITH_STORAGE>(message);
            Log.WriteInfo(
                LogContexts.PRX_TRC_ASF,
                "RECEIVED: SUBCODE_SYS_REQ_VERSIONCHECK(client ver: {0}, min version: {1}, interop key: {2}, interop ids: {3},{4})",
                data.clientVersion,
                data.minVersion,
                data.productClassID,
                data.interoperabilityIDs[0],
                data.interoperabilityIDs[1]);
            asfHandler.OnSysReqVersionCheck(data);
        }

        private void OnSysFyiVersion(byte[] message)
        {
            ASF_FYI_VERSION data = Util.NewSysControl<ASF_FYI_VERSION>(message);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VERSION(ver: {0})", data.version);
            asfHandler.OnSysFyiVersion(data);
        }

        /// <summary>
        /// Neither this method nor OnSysFyiEndOfSession reads the message; the handler is called
        /// with no arguments.
        /// </summary>
        private void OnSysFyiKeepAlive(byte[] message)
        {
            // No data
            asfHandler.OnSysFyiKeepAlive();
        }

        private void OnSysReqEncryption(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_ENCRYPTION");
            asfHandler.OnSysReqEncryption(Util.NewSysControl<ASF_SET_OR_REQ_ENCRYPTION>(message));
        }

        /// <summary>
        /// The only place decryptStream changes: nonzero flags turn decryption on and zero turns it
        /// off. The flag is set before the handler runs. If decryption was off when the current
        /// buffer arrived, the next pass of the ProcessData loop decrypts the rest of that buffer.
        /// </summary>
        private void OnSysSetEncryption(byte[] message)
        {
            ASF_SET_OR_REQ_ENCRYPTION data = Util.NewSysControl<ASF_SET_OR_REQ_ENCRYPTION>(message);
            this.decryptStream = (data.flags != 0);
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_SET_ENCRYPTION(flag: {0})", decryptStream);
            asfHandler.OnSysSetEncryption(data);
        }

        private void OnSysReqApplication(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_APPLICATION");
            asfHandler.OnSysReqApplication(Util.NewSysControl<ASF_REQ_APPLICATION>(message));
        }

        private void OnSysFyiApplications(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_APPLICATIONS");
            asfHandler.OnSysFyiApplications(Util.NewSysControl<ASF_FYI_APPLICATIONS>(message));
        }

        private void OnSysFyiConnectProgress(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_CONNECTPROGRESS");
            asfHandler.OnSysFyiConnectProgress(Util.NewSysControl<ASF_FYI_CONNECTPROGRESS>(message));
        }

        private void OnSysFyiAppSinkAttached(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_APPSINKATTACHED");
            asfHandler.OnSysFyiAppSinkAttached(Util.NewSysControl<ASF_FYI_APPSINKATTACHED>(message));
        }

        private void OnSysFyiViewerEnteredJointI64(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64");
            asfHandler.OnSysFyiViewerEnteredJointI64(Util.NewSysControl<ASF_FYI_VIEWER_ENTERED_JOINT_I64>(message));
        }

        private void OnSysFyiViewerLeftJointI64(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_I64");
            asfHandler.OnSysFyiViewerLeftJointI64(Util.NewSysControl<ASF_FYI_VIEWER_ENTERED_JOINT_I64>(message));
        }

        private void OnSysFyiViewerEnteredJointGuid(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID");
            asfHandler.OnSysFyiViewerEnteredJointGuid(Util.NewSysControl<ASF_FYI_VIEWER_ENTERED_JOINT_GUID>(message));
        }

        private void OnSysFyiViewerLeftJointGuid(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_GUID");
            asfHandler.OnSysFyiViewerLeftJointGuid(Util.NewSysControl<ASF_FYI_VIEWER_ENTERED_JOINT_GUID>(message));
        }

        private void OnSysFyiActiveIdGuid(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_ACTIVEID_GUID");
            asfHandler.OnSysFyiActiveIdGuid(Util.NewSysControl<ASF_FYI_ACTIVEID_GUID>(message));
        }

        private void OnSysFyiActiveIdI64(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_ACTIVEID_I64D");
            asfHandler.OnSysFyiActiveIdI64(Util.NewSysControl<ASF_FYI_ACTIVEID_I64>(message));
        }

        private void OnSysFyiVersionDetail(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_VERSIONDETAIL");
            asfHandler.OnSysFyiVersionDetail(Util.NewSysControl<ASF_FYI_VERSIONDETAIL>(message));
        }

        private void OnSysFyiAppOptions(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_APPOPTIONS");
            asfHandler.OnSysFyiAppOptions(Util.NewSysControl<ASF_FYI_APPOPTIONS>(message));
        }

        private void OnSysFyiEndOfSession(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_ENDOFSESSION");
            asfHandler.OnSysFyiEndOfSession();
        }

        private void OnSysFyiSessionLength(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_SESSIONLENGTH");
            asfHandler.OnSysFyiSessionLength(Util.NewSysControl<ASF_FYI_SESSIONLENGTH>(message));
        }

        private void OnSysFyiTrialInformation(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_TRIALINFORMATION");
            asfHandler.OnSysFyiTrialInformation(Util.NewSysControl<ASF_FYI_TRIALINFORMATION>(message));
        }

        private void OnSysFyiNonFatalError(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_NONFATALERROR");
            asfHandler.OnSysFyiNonFatalError(Util.NewSysControl<ASF_FYI_NONFATALERROR>(message));
        }

        private void OnSysReqPauseTime(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_PAUSETIME");
            asfHandler.OnSysReqPauseTime(Util.NewSysControl<ASF_REQ_PAUSETIME>(message));
        }

        private void OnSysReqResumeTime(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_RESUMETIME");
            asfHandler.OnSysReqResumeTime(Util.NewSysControl<ASF_REQ_RESUMETIME>(message));
        }

        /// <summary>
        /// The message body is not read. Awaiting the handler's task holds back further parsing
        /// until it completes.
        /// </summary>
        private async Task OnSysReqTls(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_TLS");
            await asfHandler.OnSysReqTls();
        }

        /// <summary>
        /// Like OnSysReqTls, this reads no body and awaits the handler before parsing continues.
        /// </summary>
        private async Task OnSysFyiTls(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_FYI_TLS");

            await asfHandler.OnSysFyiTls();
        }

        private void OnSysReqAppOptions(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_APPOPTIONS");
            asfHandler.OnSysReqAppOptions(Util.NewSysControl<ASF_SYS_REQ_APPOPTIONS>(message));
        }

        private void OnSysReqConnect(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_REQ_CONNECT");
            asfHandler.OnSysReqConnect(Util.NewSysControl<ASF_REQ_CONNECT>(message));
        }

        /// <summary>
        /// Serves both the play position and play limit subcodes, which share ASF_SET_PLAYTIME.
        /// </summary>
        private void OnSysSetPlayTime(byte[] message)
        {
            Log.WriteInfo(LogContexts.PRX_TRC_ASF, "RECEIVED: SUBCODE_SYS_SET_PLAYPOSITION or SUBCODE_SYS_SET_PLAYLIMIT");
            asfHandler.OnSysSetPlayTime(Util.NewSysControl<ASF_SET_PLAYTIME>(message));
        }


        /// <summary>
        /// Created on first use, which is the constructor's log call, and reused afterwards.
        /// </summary>
        private InstanceLogger Log
        {
            get
            {
                if (this.instanceLogger == null) this.instanceLogger = new InstanceLogger(Debug.Log, this);
                return this.instanceLogger;
            }
        }

        /// <summary>
        /// Parser states. The value kept between ProcessData calls tells how the next byte of the
        /// stream is read.
        /// </summary>
        private enum AsfState
        {
            NeedAsfOpcode = 0,
            NeedAsfSize,
            NeedAsfMessageBytes,
            NeedAsfDataBytes,
        }
    }
}
