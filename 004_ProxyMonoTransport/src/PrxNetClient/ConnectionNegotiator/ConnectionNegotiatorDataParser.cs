/*
 * Reads one framed negotiation message at a time from a stream, checks its header sizes, wraps the
 * payload in a CNMessage and sends it by message type to a handler that deserializes the payload
 * and raises the matching event. ProcessData reads the stream and translates errors,
 * ProcessMessage picks the handler, and each On... method turns the message's reader into a typed
 * message object. Handlers and their subscribers run synchronously inside ProcessData, so they
 * finish, or throw, before ProcessData returns. The only state kept across calls is the stream and
 * the lazily created logger.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// Holds one received frame: the type from the header, the raw payload bytes, the optional
    /// signature and a reader over the payload.
    /// </summary>
    public class CNMessage
    {
        public AUTHMESSAGETYPE  Type            { get; private set; }
        public byte[]           Message         { get; private set; }
        public byte[]           Signature       { get; private set; }
        public BinaryReader     MessageReader   { get; private set; }
 
        public CNMessage(Int32 a_size, AUTHMESSAGETYPE a_type, byte[] a_message, byte[] a_signature)
        {
            Size            = a_size;
            Type            = a_type;
            Message         = a_message;
            // A new reader is built for each message, so a handler always starts deserializing at
            // offset zero; Encoding.Unicode makes any string or char reads done through this
            // reader use UTF-16 little-endian.
            MessageReader   = new BinaryReader(new MemoryStream(Message), System.Text.Encoding.Unicode);
            Signature       = a_signature;
        }

        private Int32           m_Size;
        /// <summary>
        /// Write-only property: the constructor stores the frame's total size in m_Size, and no
        /// getter exposes it.
        /// </summary>
        private Int32 Size
        {
            set { m_Size = value; }
        }
    }
    /// <summary>
    /// Each successful ProcessData call consumes one frame from the stream, so calls on the same
    /// instance must not overlap or their reads would interleave.
    /// </summary>
    public class ConnectionNegotiatorDataParser
    {
        /// <summary>
        /// Invoked for FYI client-identification frames; as a private field rather than a public
        /// event, it can only be set from inside this class.
        /// </summary>
        private      RequestTlsCertificateCompletion_EventHandler ClientIdentification;
        private      System.IO.Stream                     stream;
        private      InstanceLogger                       instanceLogger;


        #region Proxy Message Handler Delegates
        public delegate void ResponseInitialMessage_EventHandler(Object sender, AuthMsgInitialMessage Message);
        public delegate void ResponseInitialMessage_v9_EventHandler(Object sender, AuthMsgInitialMessage_v9 Message);
        public delegate void ResponseInitialMessage_v10_EventHandler(Object sender, AuthMsgInitialMessage_v10 Message);
        public delegate void ResponseSSPICredentialChallenge_EventHandler(Object sender, AuthResponseSSPICredentialChallenge Message);
        public delegate void ResponseSSPICredentialAccepted_V6_EventHandler(Object sender, AuthResponseSSPICredentialAccepted_V6 Message);
        public delegate void ResponseTokenAccepted_EventHandler(Object sender);
        public delegate void NoPayloadEventHandler(Object sender);
        public delegate void SessionIDEventHandler(Object sender, UInt32 id);
        public delegate void ResponseServerFailure_EventHandler(Object sender, AuthMsgServerFailure Message);
        public delegate void SimplePasswordNegotiationV6_EventHandler(Object sender, AuthMsgSimplePasswordNegotiation_V6 Message);
        public delegate void InitiateSimplePasswordNegotiation_V6_EventHandler(Object sender, AuthMsgInitiateSimplePassword_V6 Message);
        public delegate void SimplePasswordAccepted_V6_EventHandler(Object sender, AuthMsgSimplePasswordAccepted_V6 Message);
        public delegate void RequestTlsCertificateCompletion_EventHandler(Object sender, AuthMsgClientIdentification Message);
        #endregion


        #region Events
        public event ResponseInitialMessage_EventHandler                ResponseInitialMessage;
        public event ResponseInitialMessage_v9_EventHandler             ResponseInitialMessage_v9;
        public event ResponseInitialMessage_v10_EventHandler            ResponseInitialMessage_v10;
        public event ResponseSSPICredentialChallenge_EventHandler       ResponseSSPICredentialChallenge;
        public event ResponseSSPICredentialAccepted_V6_EventHandler     ResponseSSPICredentialAccepted_V6;
        public event ResponseTokenAccepted_EventHandler                 ResponseTokenAccepted;
        public event NoPayloadEventHandler                              ResponseSSPICredentialsDenied;
        public event NoPayloadEventHandler                              ResponseTokenDenied;
        public event NoPayloadEventHandler                              SimplePasswordRejected;
        public event SessionIDEventHandler                              ResponseKeysAccepted_V6;
        public event ResponseServerFailure_EventHandler                 ResponseServerFailure;
        public event SimplePasswordNegotiationV6_EventHandler           SimplePasswordNegotiation_V6;
        /// <summary>
        /// RequestValidateToken reuses the simple-password negotiation delegate and payload type
        /// instead of having its own.
        /// </summary>
        public event SimplePasswordNegotiationV6_EventHandler           RequestValidateToken;
        public event InitiateSimplePasswordNegotiation_V6_EventHandler  InitiateSimplePasswordNegotiation_V6;
        public event SimplePasswordAccepted_V6_EventHandler             SimplePasswordAccepted_V6;
        public event RequestTlsCertificateCompletion_EventHandler       RequestTlsCertificateCompletion;
        #endregion

        /// <summary>
        /// The constructor's log entry is written before the null check, so it appears even when
        /// the stream is rejected.
        /// </summary>
        public ConnectionNegotiatorDataParser(System.IO.Stream a_stream)
        {
            Log.WriteInfo(1024ul, "ConnectionNegotiatorDataParser Called");
            if (a_stream == null)
            {
                throw new ArgumentNullException();
            }
            stream = a_stream;
        }
       
        public async Task<bool> ProcessData()
        {

            // The header is four 4-byte fields read in this order: total size, message type,
            // message size, signature size, each decoded by BitConverter in the platform's byte
            // order.
            byte[] t_buffer = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, 4);

            // Casting UInt32 to Int32 turns any value above Int32.MaxValue negative, which the
            // size check below rejects; for example 0x80000000 becomes -2147483648.
            Int32 t_totalSize = (Int32)BitConverter.ToUInt32(t_buffer, 0);
            Log.WriteDebug(1024ul, "ProcessData Got message of size {0}", t_totalSize);

            t_buffer = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, 4);
            // The enum cast accepts any number, so unrecognised types get through here and are
            // stopped by the default case in ProcessMessage.
            AUTHMESSAGETYPE t_messageType = (AUTHMESSAGETYPE)BitConverter.ToUInt32(t_buffer, 0);

            t_buffer = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, 4);
            Int32 t_messageSize = (Int32)BitConverter.ToUInt32(t_buffer, 0);

            t_buffer = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, 4);
            Int32 t_signatureSize = (Int32)BitConverter.ToUInt32(t_buffer, 0);

            // The sum is done in Int64 so two large sizes cannot wrap. Example: total 100, message
            // 80, signature 30 gives 110 > 100 and is rejected, while message 80 with signature 20
            // passes.
            if (t_totalSize < 0 || t_messageSize < 0 || t_signatureSize < 0 ||
                (Int64)t_messageSize + (Int64)t_signatureSize > (Int64)t_totalSize)
            {
                Log.WriteError(1024ul, "ProcessData Got invalid message sizes: total {0}, message {1}, signature {2}", t_totalSize, t_messageSize, t_signatureSize);
                throw new NetSessionMgrException(unchecked((int)0xC004C01A));
            }

            // The payload is read before the signature, matching the order of their sizes in the
            // header.
            t_buffer = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, t_messageSize);
            byte[] t_message = t_buffer;

            // A zero signature size leaves Signature null rather than an empty array, so consumers
            // of CNMessage.Signature must check for null.
            byte[] t_signature = null;
            if (t_signatureSize != 0)
            {
                t_signature = await AsyncStreamHelper.ReadSizeInBytesAsync(stream, t_signatureSize);
            }

            Boolean t_result = false;
            try
            {
                // CNMessage is built inside the try, so a failure there is translated the same way
                // as a handler failure.
                t_result = ProcessMessage(new CNMessage(t_totalSize, t_messageType, t_message, t_signature));
                return t_result;
            }
            catch (NetSessionMgrException)
            {
                // Don't chatch any NetSessionMgrExceptions
                throw;
            }
            catch (Proxy.Mono.Utility.PrxException.ProxySecurityException)
            {
                // Security exceptions pass through unchanged, like NetSessionMgrException, so
                // callers see their original type.
                throw;
            }
            catch (Exception e)
            {
                // Anything else, catch it, log it and post a generic error
                Log.WriteError(1024ul, "ProcessData ProcessMessage() throws an exception: {0}", e.Message);
                Log.WriteException(1024ul, e);
                // Any other exception, including one from a Deserialize call or an event
                // subscriber, is replaced with the same error code used for invalid sizes; the
                // original survives only in the log.
                throw new NetSessionMgrException(unchecked((int)0xC004C01A));
            }
        }
        /// <summary>
        /// Returns true for keys accepted, SSPI denied, server failure, simple-password
        /// negotiation, accepted and rejected, token validation, token accepted or denied and TLS
        /// certificate completion; returns false for the three initial-message versions, SSPI
        /// challenge and acceptance, simple-password initiation and client identification.
        /// </summary>
        private Boolean ProcessMessage(CNMessage a_message)
        {
            Boolean retValue = false;

            Log.WriteDebug(1024ul, "ProcessMessage Got message: {0}", a_message.Type.ToString());
            switch (a_message.Type)
            {
                case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE:
                    OnResponseInitialMessage(a_message);
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE_V9:
                    OnResponseInitialMessage_v9(a_message);
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE_V10:
                    OnResponseInitialMessage_v10(a_message);
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_CHALLENGE:
                    OnResponseSSPICredentialChallenge(a_message);
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_ACCEPTED_V6:
                    OnResponseSSPICredentialAccepted_V6(a_message);
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_KEYS_ACCEPTED_V6:
                    OnResponseKeysAccepted_V6(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SSPI_CREDENTIAL_DENIED:
                    OnResponseSSPICredentialsDenied(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SERVER_FAILURE:
                    OnResponseServerFailure(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6:
                    OnInitiateSimplePasswordNegotiation_V6(a_message);
                    break;

                case AUTHMESSAGETYPE.eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6:
                    OnSimplePasswordNegotiation_V6(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6:
                    OnSimplePasswordAccepted_V6(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_REJECTED:
                    OnSimplePasswordRejected(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eREQUEST_VALIDATE_TOKEN:
                    OnRequestValidateToken(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_TOKEN_ACCEPTED:
                    OnResponseTokenAccepted(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eRESPONSE_TOKEN_DENIED:
                    OnResponseTokenDenied(a_message);
                    retValue = true;
                    break;

                case AUTHMESSAGETYPE.eREQUEST_TLS_CERTIFICATE_COMPLETION:
                    OnRequestTlsCertificateCompletion(a_message);
                    retValue = true;
                    break;

                // Signed and unsigned client identification share one handler, which reads only
                // the payload and never the signature.
                case AUTHMESSAGETYPE.eREQUEST_FYI_CLIENTIDENTIFICATION:
                case AUTHMESSAGETYPE.eREQUEST_FYI_CLIENTIDENTIFICATION_SIGNED:
                    OnClientIdentification(a_message);
                    break;
                
                // A type with no case ends processing with an exception instead of being ignored.
                default:
                    String t_message = "ProcessMessage Got unknown message: " + a_message.Type.ToString();
                    Log.WriteError(1024ul, t_message);
                    throw new NetSessionMgrException(unchecked((int)0xC004C01A));
            }
            return retValue;
        }
        /// <summary>
        /// Each typed handler creates the message object, deserializes it from the CNMessage
        /// reader, then raises the event; the payload is parsed even with no subscribers, so a
        /// malformed payload still throws.
        /// </summary>
        private void OnResponseInitialMessage(CNMessage a_message)
        {
            AuthMsgInitialMessage t_message = new AuthMsgInitialMessage();

            t_message.Deserialize(a_message.MessageReader);

            ResponseInitialMessage?.Invoke(this, t_message);
        }

        private void OnResponseInitialMessage_v9(CNMessage a_message)
        {
            AuthMsgInitialMessage_v9 t_message = new AuthMsgInitialMessage_v9();

            t_message.Deserialize(a_message.MessageReader);

            ResponseInitialMessage_v9?.Invoke(this, t_message);
        }

        private void OnResponseInitialMessage_v10(CNMessage a_message)
        {
            AuthMsgInitialMessage_v10 t_message = new AuthMsgInitialMessage_v10();

            t_message.Deserialize(a_message.MessageReader);

            ResponseInitialMessage_v10?.Invoke(this, t_message);
        }

        private void OnResponseSSPICredentialChallenge(CNMessage a_message)
        {
            AuthResponseSSPICredentialChallenge t_message = new AuthResponseSSPICredentialChallenge();

            t_message.Deserialize(a_message.MessageReader);

            ResponseSSPICredentialChallenge?.Invoke(this, t_message);
        }

        private void OnResponseSSPICredentialAccepted_V6(CNMessage a_message)
        {
            AuthResponseSSPICredentialAccepted_V6 t_message = new AuthResponseSSPICredentialAccepted_V6();

            // cn_message is set before Deserialize runs, so the raw frame, including its
            // signature, is already attached to the object while its payload is read.
            t_message.cn_message = a_message;
            t_message.Deserialize(a_message.MessageReader);

            ResponseSSPICredentialAccepted_V6?.Invoke(this, t_message);
        }

        private void OnResponseKeysAccepted_V6(CNMessage a_message)
        {
            AuthMsgResponseKeysAccepted_V6 t_message = new AuthMsgResponseKeysAccepted_V6();

            t_message.Deserialize(a_message.MessageReader);

            // Only the session ID is passed to subscribers; the rest of the deserialized message
            // is not forwarded.
            ResponseKeysAccepted_V6?.Invoke(this, t_message.sessionID);
        }

        /// <summary>
        /// Denied, rejected and token-result handlers never read the payload; the event carries
        /// only the sender.
        /// </summary>
        private void OnResponseSSPICredentialsDenied(CNMessage a_message)
        {
            ResponseSSPICredentialsDenied?.Invoke(this);
        }

        private void OnInitiateSimplePasswordNegotiation_V6(CNMessage a_message)
        {
            AuthMsgInitiateSimplePassword_V6 t_message = new AuthMsgInitiateSimplePassword_V6();

            t_message.Deserialize(a_message.MessageReader);

            InitiateSimplePasswordNegotiation_V6?.Invoke(this, t_message);
        }

        private void OnSimplePasswordNegotiation_V6(CNMessage a_message)
        {
            AuthMsgSimplePasswordNegotiation_V6 t_message = new AuthMsgSimplePasswordNegotiation_V6();
            
            t_message.Deserialize(a_message.MessageReader);

            SimplePasswordNegotiation_V6?.Invoke(this, t_message);
        }

        private void OnRequestValidateToken(CNMessage a_message)
        {
            // Validate-token frames are parsed with the simple-password negotiation type.
            AuthMsgSimplePasswordNegotiation_V6 t_message = new AuthMsgSimplePasswordNegotiation_V6();

            t_message.Deserialize(a_message.MessageReader);

            RequestValidateToken?.Invoke(this, t_message);
        }

        private void OnSimplePasswordAccepted_V6(CNMessage a_message)
        {
            AuthMsgSimplePasswordAccepted_V6 t_message = new AuthMsgSimplePasswordAccepted_V6();

            t_message.Deserialize(a_message.MessageReader);

            SimplePasswordAccepted_V6?.Invoke(this, t_message);
        }

        private void OnSimplePasswordRejected(CNMessage a_message)
        {
            SimplePasswordRejected?.Invoke(this);
        }

        private void OnResponseServerFailure(CNMessage a_message)
        {
            AuthMsgServerFailure t_message = new AuthMsgServerFailure();

            t_message.Deserialize(a_message.MessageReader);

            ResponseServerFailure?.Invoke(this, t_message);
        }

        private void OnResponseTokenAccepted(CNMessage a_message) { 

            ResponseTokenAccepted?.Invoke(this);
        }

        private void OnResponseTokenDenied(CNMessage a_message) {

            ResponseTokenDenied?.Invoke(this);
        }

        private void OnRequestTlsCertificateCompletion(CNMessage a_message)
        {
            // TLS completion parses the same client-identification type as OnClientIdentification
            // but raises the public RequestTlsCertificateCompletion event.
            AuthMsgClientIdentification t_message = new AuthMsgClientIdentification();

            t_message.Deserialize(a_message.MessageReader);

            RequestTlsCertificateCompletion?.Invoke(this, t_message);
        }

        private void OnClientIdentification(CNMessage a_message)
        {
            AuthMsgClientIdentification t_message = new AuthMsgClientIdentification();

            t_message.Deserialize(a_message.MessageReader);

            // Goes through the private ClientIdentification field and does nothing if it is unset.
            ClientIdentification?.Invoke(this, t_message);
        }


        /// <summary>
        /// Created on first use and bound to Debug.Log and this instance; the constructor's first
        /// log call is what creates it.
        /// </summary>
        private InstanceLogger Log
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
    }
}
