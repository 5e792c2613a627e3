/*
 * Turns the negotiation medium's byte stream into frames and back, and routes each parsed message
 * to the step for its role. ProcessData cuts whole frames out of a pending buffer and hands each
 * one to a fresh ConnectionNegotiatorDataParser, whose events call back into this class; on the
 * server, a recorded password check then leads to FinishServerSide. The server writes its frames
 * straight through the IAsfDataWriter. The client writes its answer into the outgoing ring buffer
 * for the pump to read. The cryptography object holds the key-agreement state from Start, or from
 * the client's answer, until the finishing step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// Signs a connection on over the connection-negotiation medium with the simple-password V6
    /// exchange. The server drives it: it starts the medium both ways, announces its methods and
    /// its half of the key agreement, checks the client's answer, replies accepted or rejected and
    /// stops the medium. A client whose user is TokenUser answers in a token request instead, with
    /// its web sign-on token as that user's password, and the server answers token accepted or
    /// denied. Each frame is parsed as soon as it is whole, on the reader's own thread, so its
    /// outcome is known before the next ASF message is read.
    /// </summary>
    public class ConnectionNegotiatorMediumHandler : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
    {
        /// <summary>
        /// On the client the code is 0, and the other two values come from the last initial
        /// message, or are null if none arrived. On the server the code is a fixed value and both
        /// others are null.
        /// </summary>
        public class CredentialsDeniedEventArgs : EventArgs
        {
            public CredentialsDeniedEventArgs(int errorCode, string supportedAuthMethods, Dictionary<string, string> pimSignonInfo)
            {
                ErrorCode = errorCode;
                SupportedAuthMethods = supportedAuthMethods;
                PIMSignonInfo = pimSignonInfo;
            }
            public int ErrorCode { get; private set; }
            public string SupportedAuthMethods { get; private set; }
            public Dictionary<string, string> PIMSignonInfo { get; private set; }
        }

        /// <summary>
        /// Carries a NetSessionMgrException built from the error code of a server-failure frame.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(Exception exception)
            {
                Exception = exception;
            }
            public Exception Exception { get; private set; }
        }

        public delegate void CredentialsAcceptedEventHandler(object sender);

        /// <summary>
        /// On the client this fires after FinalizeClientSession(true) has installed the keys. On
        /// the server it fires before the accepted frame is sent.
        /// </summary>
        public event CredentialsAcceptedEventHandler CredentialsAccepted;
        public event EventHandler<CredentialsDeniedEventArgs> CredentialsDenied;
        public event EventHandler<ErrorEventArgs> ServerFailure;
        public event MediumHandlerIncomingEventHandler MediumHandlerIncomingStopped;
        public event MediumHandlerOutgoingEventHandler MediumHandlerOutgoingStopped;

        /// <summary>
        /// The user name under which the password is a web sign-on token.
        /// </summary>
        public const string TokenUser = "[<Token>]";

        /// <summary>
        /// writer stays null until InitIncoming or OnStartOutgoing supplies it, so Start and any
        /// reply need one of those calls first.
        /// </summary>
        public ConnectionNegotiatorMediumHandler(bool isServer, bool isReverse, IAuthenticationProxy authProxy, ICryptoV6 cryptography, ItemNameType targetItemType, string targetItem)
        {
            Log.WriteInfo(1024ul, "ConnectionNegotiatorMediumHandler(isServer: {0}) Created", isServer);
            this.isServer = isServer;
            this.cryptography = cryptography;
        }

        /// <summary>
        /// The client signs on as this user; on the server it is the user who signed on.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Read only on the client, as the password or, with TokenUser, the token. A null value
        /// goes out as an empty string.
        /// </summary>
        public string Password { get; set; }
        public ITransport Transport { get; set; }

        /// <summary>
        /// The server's first message; a server that takes web sign-on names its pages here.
        /// </summary>
        public AuthMsgInitialMessage InitialMessage { get; } = new AuthMsgInitialMessage { Records = { [authMessageRecordField.CN_FIELD_AUTHMETHODS] = "PASSWORD" } };

        /// <summary>
        /// Both directions use the same medium, so one instance serves as both the incoming and the
        /// outgoing handler.
        /// </summary>
        public MediumType IncomingMediumId { get { return MediumType.MEDIUM_CONNECTION_NEGOTIATION; } }
        public MediumType OutgoingMediumId { get { return MediumType.MEDIUM_CONNECTION_NEGOTIATION; } }

        /// <summary>
        /// The server opens the exchange; the client answers what the server sends.
        /// </summary>
        public void Start()
        {
            Log.WriteInfo(1024ul, "Start Called");
            // A client only reacts to frames that arrive through ProcessData.
            if (!isServer)
                return;
            // Medium start and the control REQ_START go out before any negotiation frame.
            writer.SendMediumStart(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
            // The version offered comes from the cryptography object; CryptoV6 gives 6.
            writer.SendMediumControlReqStart(MediumType.MEDIUM_CONNECTION_NEGOTIATION, (ushort)cryptography.MaxCnVersion);
            var initiate = new AuthMsgInitiateSimplePassword_V6();
            // Fills the DH offer, while the server's private DH state and random stay in
            // cryptography for FinalizeServerSession.
            cryptography.InitializeServerSession(out initiate.dhInitiate, out initiate.signatures);
            // Each send is waited on synchronously, so the initial message with its records is on
            // the wire before the DH offer.
            SendFrame(AUTHMESSAGETYPE.eRESPONSE_INITIAL_MESSAGE, InitialMessage).GetAwaiter().GetResult();
            SendFrame(AUTHMESSAGETYPE.eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6, initiate).GetAwaiter().GetResult();
        }

        #region IAsfMediumHandlerIncoming
        public void InitIncoming(IAsfDataWriter writer)
        {
            // Either this or OnStartOutgoing sets the writer, and the later call wins.
            this.writer = writer;
        }

        public void OnStartIncoming()
        {
            Log.WriteInfo(1024ul, "OnStartIncoming Called");
        }

        public void OnStopIncoming()
        {
            Log.WriteInfo(1024ul, "OnStopIncoming Called");
            MediumHandlerIncomingStopped?.Invoke(this);
        }

        /// <summary>
        /// Frames are [total size][type][message size][signature size][message][signature], the
        /// sizes little-endian Int32s and the total counting the whole frame.
        /// </summary>
        public async Task ProcessData(byte[] data, int offset, int count)
        {
            // Bytes from every call collect here, since one data block may hold part of a frame or
            // several frames.
            pending.Write(data, offset, count);
            // 16 bytes is the fixed header; fewer bytes cannot tell how long the frame is.
            while (pending.Length >= 16)
            {
                // GetBuffer returns the backing array, which can be longer than Length; only the
                // first Length bytes are data.
                byte[] buffer = pending.GetBuffer();
                // The length is rebuilt from the message and signature sizes at offsets 8 and 12,
                // not read from the total at offset 0. Example: sizes 10 and 0 give 26. With 20
                // bytes pending the loop waits; with 40 it takes 26 and keeps 14.
                long frameLength = 16L + BitConverter.ToUInt32(buffer, 8) + BitConverter.ToUInt32(buffer, 12);
                if (pending.Length < frameLength)
                    break;
                // The frame wraps the old array without copying. That holds because pending is
                // replaced by a new stream below rather than written to again.
                var frame = new MemoryStream(buffer, 0, (int)frameLength);
                var rest = new MemoryStream();
                rest.Write(buffer, (int)frameLength, (int)(pending.Length - frameLength));
                pending = rest;

                // Awaiting each parse keeps frames in order, and every handler has run before the
                // server looks at the outcome.
                await NewParser(frame).ProcessData();
                // passwordChecked is only set by OnSimplePasswordNegotiation, so the server
                // finishes right after the frame that carried the client's answer.
                if (isServer && passwordChecked.HasValue)
                {
                    await FinishServerSide(passwordChecked.Value);
                }
            }
        }

        /// <summary>
        /// This medium ignores compression settings and protocol notices.
        /// </summary>
        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
        {
        }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
        {
        }
        #endregion

        #region IAsfMediumHandlerOutgoing
        public Stream GetOutgoingStream()
        {
            // OnInitiateSimplePassword writes client answers here, and the pump reads them from
            // here.
            return outgoing;
        }

        public void OnStartOutgoing(IAsfDataWriter writer, int requestedProtocolVersion)
        {
            Log.WriteInfo(1024ul, "OnStartOutgoing Version: {0}", requestedProtocolVersion);
            this.writer = writer;
            // On the client this is where the writer arrives, together with the medium start for
            // the outgoing direction.
            writer.SendMediumStart(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
        }

        /// <summary>
        /// Ends the medium; the pump's reads of the outgoing stream then return 0.
        /// </summary>
        public void OnRequestStopOutgoing()
        {
            Log.WriteInfo(1024ul, "OnRequestStopOutgoing Called");
            // The medium stop goes out before the stream is cancelled and before listeners are
            // told.
            writer.SendMediumStop(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
            outgoing.CancelCurrentOperations();
            MediumHandlerOutgoingStopped?.Invoke(this);
        }
        #endregion

        #region Messages
        ConnectionNegotiatorDataParser NewParser(Stream frame)
        {
            // A fresh parser serves each frame, so no parse state carries from one frame to the
            // next; every outcome comes back through these subscriptions.
            var parser = new ConnectionNegotiatorDataParser(frame);
            // All three initial-message versions are handled alike.
            parser.ResponseInitialMessage += (s, m) => OnInitialMessage(m);
            parser.ResponseInitialMessage_v9 += (s, m) => OnInitialMessage(m);
            parser.ResponseInitialMessage_v10 += (s, m) => OnInitialMessage(m);
            parser.InitiateSimplePasswordNegotiation_V6 += OnInitiateSimplePassword;
            parser.SimplePasswordAccepted_V6 += OnSimplePasswordAccepted;
            // A rejected password and a denied token end the same way on the client: code 0, with
            // the methods and sign-on pages from the last initial message.
            ConnectionNegotiatorDataParser.NoPayloadEventHandler denied = (s) => CredentialsDenied?.Invoke(this, new CredentialsDeniedEventArgs(0, supportedAuthMethods, pimSignonInfo));
            parser.SimplePasswordRejected += denied;
            parser.ResponseTokenDenied += denied;
            // A token acceptance has no payload. OnSimplePasswordAccepted does not read its
            // message, so null is passed.
            parser.ResponseTokenAccepted += (s) => OnSimplePasswordAccepted(s, null);
            parser.ResponseServerFailure += (s, m) => ServerFailure?.Invoke(this, new ErrorEventArgs(new NetSessionMgrDef.NetSessionMgrException(m.errorCode)));
            // A token request carries the same message as a password request and goes through the
            // same check. Only the reply type in FinishServerSide differs, and Username picks it.
            parser.SimplePasswordNegotiation_V6 += OnSimplePasswordNegotiation;
            parser.RequestValidateToken += OnSimplePasswordNegotiation;
            return parser;
        }

        /// <summary>
        /// Keeps the methods and web sign-on pages the server named, for a denial to report.
        /// </summary>
        void OnInitialMessage(AuthMsgInitialMessage message)
        {
            // supportedAuthMethods becomes null when the server named no methods.
            message.Records.TryGetValue(authMessageRecordField.CN_FIELD_AUTHMETHODS, out supportedAuthMethods);
            // The dictionary is rebuilt on each initial message with only the fields present. For
            // example, a message with just CN_FIELD_SIGNON_COOKIENAME gives one entry, under
            // PIMSignonCookie.
            pimSignonInfo = new Dictionary<string, string>();
            foreach (var name in SignonRecordNames)
            {
                string value;
                if (message.Records.TryGetValue(name.Key, out value))
                    pimSignonInfo[name.Value] = value;
            }
        }

        void OnInitiateSimplePassword(object sender, AuthMsgInitiateSimplePassword_V6 message)
        {
            // A null Username is sent as an empty name, but the message type below still compares
            // the property itself with TokenUser.
            var answer = new AuthMsgSimplePasswordNegotiation_V6 { username = Username ?? "" };
            // Computes the DH answer and the password HMAC, and keeps the session keys pending in
            // cryptography until the server accepts.
            cryptography.InitializeClientSessionWithCredentials(message.dhInitiate, null, Password ?? "", out answer.dhRespond, out answer.dhCredentials, out answer.signature);
            byte[] frame = Frame(Username == TokenUser ? AUTHMESSAGETYPE.eREQUEST_VALIDATE_TOKEN : AUTHMESSAGETYPE.eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6, answer);
            // The answer goes into the outgoing ring buffer, not through the writer, so it travels
            // as data of the outgoing medium.
            outgoing.Write(frame, 0, frame.Length);
        }

        void OnSimplePasswordAccepted(object sender, AuthMsgSimplePasswordAccepted_V6 message)
        {
            // Keys are installed before listeners hear of the acceptance, so they can start
            // encrypting at once.
            cryptography.FinalizeClientSession(true);
            CredentialsAccepted?.Invoke(this);
        }

        void OnSimplePasswordNegotiation(object sender, AuthMsgSimplePasswordNegotiation_V6 message)
        {
            bool valid;
            // Username takes the claimed name before the check, so after a rejection it holds the
            // rejected name. FinishServerSide reads it to pick token or password replies.
            Username = message.username;
            cryptography.FinalizeServerSession(message.dhRespond, message.dhCredentials, message.signature, message.username, out valid);
            Log.WriteInfo(1024ul, "OnSimplePasswordNegotiation User: {0}, valid: {1}", message.username, valid);
            // The result is only recorded here; ProcessData acts on it once the parse returns.
            passwordChecked = valid;
        }

        /// <summary>
        /// Tells the client the outcome and stops the medium both ways.
        /// </summary>
        async Task FinishServerSide(bool valid)
        {
            // Cleared first, so a later frame in the same ProcessData loop does not finish again.
            passwordChecked = null;
            if (valid)
            {
                // Listeners hear of the acceptance before the client receives the accepted frame.
                CredentialsAccepted?.Invoke(this);
                await SendFrame(Username == TokenUser ? AUTHMESSAGETYPE.eRESPONSE_TOKEN_ACCEPTED : AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6, new AuthMsgSimplePasswordAccepted_V6());
            }
            else
            {
                // On the server, a denial carries a fixed error code and no methods or sign-on
                // pages.
                CredentialsDenied?.Invoke(this, new CredentialsDeniedEventArgs(unchecked((int)0xC004C00A), null, null));
                // A null message makes a 16-byte frame with both sizes 0.
                await SendFrame(Username == TokenUser ? AUTHMESSAGETYPE.eRESPONSE_TOKEN_DENIED : AUTHMESSAGETYPE.eRESPONSE_SIMPLE_PASSWORD_REJECTED, null);
            }
            // The outcome frame is sent before the medium stops, so the client reads it while the
            // medium is still open.
            writer.SendMediumControlReqStop(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
            writer.SendMediumStop(MediumType.MEDIUM_CONNECTION_NEGOTIATION);
            MediumHandlerOutgoingStopped?.Invoke(this);
        }

        Task SendFrame(AUTHMESSAGETYPE type, CNSerializable message)
        {
            byte[] frame = Frame(type, message);
            // The writer's task is returned unawaited: Start blocks on it, and FinishServerSide
            // awaits it.
            return writer.SendDataAsync(frame, 0, frame.Length);
        }

        static byte[] Frame(AUTHMESSAGETYPE type, CNSerializable message)
        {
            var body = new MemoryStream();
            if (message != null)
            {
                // Strings in the body are written as UTF-16 through Encoding.Unicode.
                message.Serialize(new BinaryWriter(body, System.Text.Encoding.Unicode));
            }
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            // BinaryWriter writes little-endian. A 10-byte body gives 26, the type, 10 and 0,
            // followed by the body.
            writer.Write((uint)(16 + body.Length));
            writer.Write((uint)type);
            writer.Write((uint)body.Length);
            // Frames built here never carry a signature.
            writer.Write(0u);
            writer.Write(body.ToArray());
            return frame.ToArray();
        }
        #endregion

        InstanceLogger Log
        {
            get
            {
                // The logger is created on first use.
                if (instanceLogger == null)
                {
                    instanceLogger = new InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }

        /// <summary>
        /// The keys under which the web sign-on pages reach the application.
        /// </summary>
        static readonly Dictionary<authMessageRecordField, string> SignonRecordNames = new Dictionary<authMessageRecordField, string>
        {
            { authMessageRecordField.CN_FIELD_SIGNON_START_URL, "PIMSignonURL" },
            { authMessageRecordField.CN_FIELD_SIGNON_COMPLETE_URL, "PIMSignonCompleteURL" },
            { authMessageRecordField.CN_FIELD_SIGNON_COOKIENAME, "PIMSignonCookie" },
            { authMessageRecordField.CN_FIELD_SIGNON_WINDOWSIZE, "PIMSignonWindowSize" },
        };

        readonly bool isServer;
        readonly ICryptoV6 cryptography;
        IAsfDataWriter writer;
        /// <summary>
        /// Bytes received but not yet parsed into whole frames.
        /// </summary>
        MemoryStream pending = new MemoryStream();
        /// <summary>
        /// Client answers waiting for the pump.
        /// </summary>
        readonly RingBufferStream outgoing = new RingBufferStream();
        string supportedAuthMethods;
        Dictionary<string, string> pimSignonInfo;
        /// <summary>
        /// Null until the server has checked an answer; FinishServerSide sets it back to null.
        /// </summary>
        bool? passwordChecked;
        InstanceLogger instanceLogger;
    }
}
