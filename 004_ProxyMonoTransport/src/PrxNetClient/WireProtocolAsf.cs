/*
 * Runs one side of a message protocol over an ITransport, acting as client or server. Connect
 * stores the destination and starts ConnectTransportAsync in the background. That method opens the
 * transport, creates the writer, sends the init sequence and then stays in ReadDataFromTransport,
 * which feeds every chunk of bytes to an AsfDataReader built with this instance as its handler.
 * The On* handlers record handshake flags and raise events. CheckForHandshakeComplete raises
 * PeerInfoAvailable and HandshakeComplete once the required messages are in, then starts an
 * outgoing medium that the peer asked for earlier. The first error raises Error and cancels the
 * read loop, and the end of that loop always raises Disconnected.
 */
using System;
using System.Security;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Authentication;
using System.Collections.Generic;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Holds all state for one connection at a time, shared by the caller's thread, the background
    /// connect and read task, and the outgoing pump task. Only the handshake flags are guarded, by
    /// handshakeSync, and the closing flag, by closingSync. Other fields are written from the read
    /// loop and read elsewhere without a lock. The same class serves both roles: IsServer only
    /// changes which init messages are sent, which messages complete the handshake, and whether a
    /// TLS upgrade is allowed.
    /// </summary>
    public class WireProtocolAsf : IWireProtocol, IAsfMessagesAndDataHandler
    {
        /// <summary>
        /// Init sets the defaults and creates the reader. The app-specific process id is only
        /// stored here; PrepareForNewConnection decides, on each Connect, whether it or the
        /// process-wide id is used.
        /// </summary>
        public WireProtocolAsf(bool isServer, Guid? appSpecificProcessId = null)
        {
            Log.WriteInfo(LogLevel.Info, $"WireProtocolAsf(isServer: {isServer}) Created.");
            IsServer = isServer;
            AppSpecificProcessId = appSpecificProcessId;
            Init();
        }

        #region Public members
        public bool IsServer { get; private set; }
        public Guid? AppSpecificProcessId { get; private set; }
        /// <summary>
        /// When this is set and the negotiated version is below 10, a client sends
        /// SysReqEncryption(true) after OnSysFyiVersion, and a server sends it in its init
        /// sequence.
        /// </summary>
        public ICryptoV6 Cryptography { get; private set; }

        /// <summary>
        /// Passes the same object to the reader and to the writer. The writer exists only after
        /// ConnectTransportAsync has opened the transport, so this needs an opened connection. Each
        /// later Connect creates a new writer.
        /// </summary>
        public void SetCryptography(ICryptoV6 cryptoV6)
        {
            Log.WriteInfo(LogLevel.Info, $"SetCryptography(ICryptoV6: 0x{cryptoV6.GetHashCode():x8}) Called.");
            Cryptography = cryptoV6;
            dataReader.SetCryptography(cryptoV6);
            asfDataWriter.SetCryptography(cryptoV6);
        }

        /// <summary>
        /// Works through the current writer, so it has the same precondition as SetCryptography: it
        /// needs a transport that has already opened.
        /// </summary>
        public void EnableOutgoingEncryption()
        {
            Log.WriteInfo(LogLevel.Info, $"EnableOutgoingEncryption Called.");
            asfDataWriter.EnableEncryption();
        }

        /// <summary>
        /// Returns as soon as the background connect has been started, not when the connection is
        /// up. Progress, handshake, errors and disconnection are reported only through the events.
        /// The certificate error passed here goes to OpenAsync. The one the transport accepted
        /// comes back through PeerInfoAvailable.
        /// </summary>
        public void Connect(ITransport transport,
                            TransportProtocols transportProtocol,
                            string transportDestination,
                            int transportPort,
                            ProxyCertError transportCertError = null)
        {
            // Checks the inputs the init sequence needs: an all-zero workstation id counts as
            // unset. The exception carries no message, so callers only learn that some input was
            // missing.
            if (transport == null || transportDestination == null || WorkstationId == Guid.Empty || Username == "" || ApplicationName == "")
            {
                throw new ArgumentException();
            }

            // A port of 0 means "use the product default for this protocol". For example,
            // Connect(t, p, "host", 0) opens on whatever GetDefaultGatewayPort(p) returns, and the
            // log line below shows that port.
            if (transportPort == 0)
            {
                transportPort = ProductKnowledge.GetDefaultGatewayPort(transportProtocol);
            }
            Log.WriteInfo(LogLevel.Info, $"Connect(ITransport: 0x{transport.GetHashCode():x8}, Protocol: {transportProtocol}, Destination: {transportDestination}, Port: {transportPort}) Called.");

            // These fields must be set before Task.Run, because ConnectTransportAsync reads them
            // on another thread and does not take them as arguments.
            this.transport = transport;
            this.transportDestination = transportDestination;
            this.transportPort = transportPort;
            this.transportProtocol = transportProtocol;
            this.transportCertError = transportCertError;           
            // Runs before the task starts, so the read loop uses a fresh cancellation source and
            // NotifyError can fire again for this connection.
            PrepareForNewConnection();
            // The caller does not wait on this task. ConnectTransportAsync already turns its own
            // failures into Error and Disconnected, so this catch only logs what escapes those
            // handlers, such as an exception thrown by an event subscriber.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ConnectTransportAsync();
                }
                catch (Exception ex)
                {
                    Log.WriteError(LogLevel.Debug, "Connect ConnectTransportAsync() got error: {0}", ex.Message);
                }
            }).ConfigureAwait(false);
           
        }

        /// <summary>
        /// Resets the per-connection handshake flags and the read loop's cancellation, which an
        /// earlier error may have used. The process id is the app-specific one when given,
        /// otherwise one id shared by every instance in this process.
        /// </summary>
        private void PrepareForNewConnection()
        {
            errorState = false;
            transportCancellationToken = new CancellationTokenSource();
            // ProcessWideProcessId is a static Guid created once, so every instance in the process
            // that has no app-specific id reports the same ProcessId to its peer.
            processId = AppSpecificProcessId.HasValue ? AppSpecificProcessId.Value : ProcessWideProcessId;
            gotSysFyiAcp = gotSysFyiVersion = gotSysReqVersionCheck = gotSysReqApplication = gotSysFyiUserId =
            gotSysFyiUserIdEx = sentInitSequence = handshakeCompleted = handshakeCompleteEventFired =
            gotMediumControlReqStart = false;
        }

        /// <summary>
        /// Goes straight to the current writer, with no handshake check.
        /// </summary>
        public void SendRevConnectId(string revConnectId)
        {
            asfDataWriter.SendSysReqRevConnectId(revConnectId);
        }

        /// <summary>
        /// Only an active incoming medium can be stopped. Without one, nothing is sent and only the
        /// first log line appears. The medium id in the message comes from the handler, not from
        /// the caller.
        /// </summary>
        public void SendMediumControlReqStop()
        {
            Log.WriteInfo(LogLevel.Debug, $"SendMediumControlReqStop Called");
            if (incomingMediumInfo.Handler != null)
            {
                Log.WriteInfo(LogLevel.Debug, $"SendMediumControlReqStop Sending MEDIUM_REQ_STOP for {incomingMediumInfo.Handler.IncomingMediumId}");
                asfDataWriter.SendMediumControlReqStop(incomingMediumInfo.Handler.IncomingMediumId);
            }
        }

        public void SendSysFyiErrorCode(int errorCode)
        {
            Log.WriteInfo(LogLevel.Debug, $"SendSysFyiErrorCode Called with error: 0x{errorCode:x8}");
            asfDataWriter.SendSysFyiErrorCode(errorCode);
        }

        /// <summary>
        /// Only the first call does any work: later or concurrent calls return at once, because
        /// IsClosing is tested and set inside closingSync. Closing the transport ends the read
        /// loop, which then raises Disconnected. Because IsClosing is now true, that event carries
        /// fyiErrorCode rather than CONNECTION_CLOSED; with no peer error recorded, that code is 0.
        /// </summary>
        public void Close(bool terminate = false)
        {
            Log.WriteInfo(LogLevel.Debug, $"Close(Terminate: {terminate}) Called");

            lock (closingSync)
            {
                if (IsClosing)
                {
                    return;
                }
                IsClosing = true;
            }
            // The TLS provider is closed before the transport it wraps. Both are optional: before
            // Connect there is no transport, and without a TLS upgrade there is no provider.
            tlsUpgradeProvider?.Close();
            transport?.Close(terminate);
            Log.WriteInfo(LogLevel.Debug, $"Close Exiting");

        }
        #endregion

        #region Inputs
        /// <summary>
        /// Defaults to "PrxNetClient" in Init. It is sent in SysReqApplication by the client init
        /// sequence, and Connect rejects an empty value.
        /// </summary>
        public string ApplicationName
        {
            get { return applicationName; }
            set { applicationName = value; }
        }

        /// <summary>
        /// Sent as SysFyiAppReferenceValue at the end of the client init sequence, and only when it
        /// is neither null nor empty.
        /// </summary>
        public string AppReference
        {
            get;
            set;
        }

        /// <summary>
        /// Connect refuses Guid.Empty here. Both init sequences send the value in SysFyiUserIdEx.
        /// </summary>
        public Guid WorkstationId
        {
            get;
            set;
        }

        public String Username
        {
            get;
            set;
        }

        /// <summary>
        /// Only the client init sequence sends this. The server sequence sends null in its place.
        /// </summary>
        public String ProgramName
        {
            get;
            set;
        }

        /// <summary>
        /// Set by PrepareForNewConnection, so before the first Connect it is the default Guid.
        /// </summary>
        public Guid ProcessId
        {
            get
            {
                return processId;
            }
        }

        /// <summary>
        /// Holds the last ActiveIdI64 message. ActiveIdGuid holds the last Guid form. Each of the
        /// two messages updates only its own value and the private flag that records which form
        /// came last.
        /// </summary>
        public long ActiveId
        {
            get
            {
                return activeId;
            }
        }

        public Guid ActiveIdGuid
        {
            get
            {
                return activeIdGuid;
            }
        }

        /// <summary>
        /// Assigning null is ignored, so once set the ids cannot be cleared. They must be set
        /// before Connect: otherwise the client init sequence throws AsfProtocolError, which
        /// ConnectTransportAsync turns into Error and Disconnected.
        /// </summary>
        public ushort[] InteroperabilityIds
        {
            get
            {
                return interoperabilityIds;
            }
            set
            {
                if (value != null)
                {
                    interoperabilityIds = value;
                }
            }
        }

        /// <summary>
        /// Sent in the client init sequence only when it is neither null nor empty.
        /// </summary>
        public String EnduserClientAddr
        {
            get;
            set;
        }

        /// <summary>
        /// A handler registered for a medium id that already has one replaces it. InitIncoming gets
        /// the current writer, which is null before the first connection opens.
        /// ConnectTransportAsync calls InitIncoming again on every registered handler with the new
        /// writer.
        /// </summary>
        public void RegisterIncomingMediumHandler(IAsfMediumHandlerIncoming mediumHandlerIncoming)
        {
            Log.WriteInfo(LogLevel.Debug, $"RegisterIncomingMediumHandler(medium id: {mediumHandlerIncoming.IncomingMediumId}, IAsfMediumHandlerIncoming({mediumHandlerIncoming.GetType().Name}): 0x{mediumHandlerIncoming.GetHashCode():x8}) Called");
            IncomingMediumHandlers[mediumHandlerIncoming.IncomingMediumId] = mediumHandlerIncoming;
            mediumHandlerIncoming.InitIncoming(asfDataWriter);
        }

        /// <summary>
        /// Only stored here. StartOutgoingStream picks the handler by medium id when the peer sends
        /// MEDIUM_REQ_START, and the handshake has completed.
        /// </summary>
        public void RegisterOutgoingMediumHandler(IAsfMediumHandlerOutgoing mediumHandlerOutgoing)
        {
            Log.WriteInfo(LogLevel.Debug, $"RegisterOutgoingMediumHandler(medium id: {mediumHandlerOutgoing.OutgoingMediumId}, IAsfMediumHandlerOutgoing({mediumHandlerOutgoing.GetType().Name}): 0x{mediumHandlerOutgoing.GetHashCode():x8}) Called");
            OutgoingMediumHandlers[mediumHandlerOutgoing.OutgoingMediumId] = mediumHandlerOutgoing;
        }
        #endregion

        #region Initialization
        /// <summary>
        /// Called only from the constructor, so registered handlers and the reader survive later
        /// Connect calls. PrepareForNewConnection resets only the per-connection flags.
        /// </summary>
        void Init()
        {
            Log.WriteInfo(LogLevel.Debug, "Init Called");
            IsClosing = false;
            transport = null;
            applicationName = "PrxNetClient";
            peerRequestsEncryption = false;
            asfDataWriter = null;
            errorState = false;
            interoperabilityIds = null;
            IncomingMediumHandlers = new Dictionary<MediumType, IAsfMediumHandlerIncoming>();
            OutgoingMediumHandlers = new Dictionary<MediumType, IAsfMediumHandlerOutgoing>();
            // The reader gets this instance as the handler for the messages it parses, and it
            // keeps that handler for the object's lifetime.
            dataReader = new AsfDataReader(this);
        }
        #endregion

        #region Message handlers
        public void OnSysReqAppOptions(ASF_SYS_REQ_APPOPTIONS appOptions)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqAppOptions Options: {appOptions.rawData}");
            NotifySysReqAppOptions(appOptions);
        }

        public void OnSysFyiAppOptions(ASF_FYI_APPOPTIONS appOptions)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiAppOptions Options: {appOptions.rawData}");
            NotifySysFyiAppOptions(appOptions);
        }

        public void OnMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlFyiActualProtocol Medium actual protocol: {actualProtocol.protocolNumber}");
            // CurrentIncomingMediumHandler binds the first medium named in a medium control
            // message to its registered handler. It throws AsfProtocolError if no handler is
            // registered or if a different medium is already active.
            CurrentIncomingMediumHandler(actualProtocol.medctl.medium).ProcessMediumControlFyiActualProtocol(actualProtocol);
        }

        public void OnMediumControlRestrictRights(ASF_MED_RESTRICT_RIGHTS restrictRights)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlRestrictRights Medium rights mask: {restrictRights.rightsMask}");
            // Rights masks are passed on unchanged, without being interpreted here.
            NotifyRestrictRights(restrictRights.rightsMask);
        }

        public void OnMediumControlRestrictRightsExtended(ASF_MED_RESTRICT_RIGHTS_EXTENDED restrictRights)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlRestrictRightsExtended serviceRightsMask: {restrictRights.serviceRightsMask}, adminRightsMask: {restrictRights.adminRightsMask}");
            NotifyRestrictRightsExtended(restrictRights.serviceRightsMask, restrictRights.adminRightsMask);
        }

        public void OnSysFyiConnectProgress(ASF_FYI_CONNECTPROGRESS connectProgress)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiConnectProgress Connect progress: {connectProgress.progress}");
            NotifyConnectProgress(connectProgress.progress);
        }

        /// <summary>
        /// The medium named in the message is only logged and is not checked against the active
        /// outgoing handler. Without an outgoing handler, the AsfProtocolError ends up in the read
        /// loop's catch, which raises Error and stops further parsing.
        /// </summary>
        public void OnMediumControlReqStop(ASF_MEDIUM_REQ_STOP reqStop)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlReqStop Got MEDIUM_REQ_STOP: {reqStop.medctl.medium}");
            if (outgoingMediumInfo.Handler != null)
            {
                outgoingMediumInfo.Handler.OnRequestStopOutgoing();
                return;
            }
            Log.WriteError(LogLevel.Debug, "OnMediumControlReqStop Received medium req stop but no outgoing medium handler defined");
            throw new AsfProtocolError("Received medium req stop but no outgoing medium handler defined");
        }

        public void OnMediumStop(ASF_MEDIUM_STOP mediumStop)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumStop Got MEDIUM_STOP: {mediumStop.med.medium}");
            // The handler is looked up before it is cleared, so a stop for a medium that does not
            // match the active one throws and leaves that medium active. Clearing lets the next
            // medium message bind a new handler.
            CurrentIncomingMediumHandler(mediumStop.med.medium).OnStopIncoming();
            incomingMediumInfo.Handler = null;
        }

        /// <summary>
        /// Required for the handshake in both roles. It supplies the peer identity that is later
        /// sent in PeerInfoAvailable.
        /// </summary>
        public void OnSysFyiUserIdEx(ASF_FYI_USER_ID_EX userIdEx)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiUserIdEx Got ASF_FYI_USER_ID_EX: disp name: {userIdEx.DisplayName}, workstation id: {userIdEx.workstationId}, process id: {userIdEx.processId}, program name: {userIdEx.ProgramName}");
            peerWorkstationId = userIdEx.workstationId;
            peerProcessId = userIdEx.processId;
            peerUserDisplayName = userIdEx.DisplayName;
            peerProgramName = userIdEx.ProgramName;
            gotSysFyiUserIdEx = true;
            CheckForHandshakeComplete();
        }

        /// <summary>
        /// Does not count toward the handshake. Together with ACP, it only makes
        /// ProtocolStateValidASF true, which decides which exception OnDataMessage throws for
        /// unexpected data.
        /// </summary>
        public void OnSysFyiUserId(ASF_FYI_USER_ID userId)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiUserId Got ASF_FYI_USER_ID: disp name: {userId.DisplayName}, workstation id: {userId.workstationId}");
            peerWorkstationId = userId.workstationId;
            peerUserDisplayName = userId.DisplayName;
            gotSysFyiUserId = true;
        }

        public void OnSysFyiErrorCode(ASF_FYI_ERRORCODE errorCode)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiErrorCode Got ASF_FYI_ERRORCODE: errorCode=0x{errorCode.ecode:x8}");
            // Kept so that OnTransportDisconnected reports the peer's code rather than
            // CONNECTION_CLOSED. It is never cleared, so it also applies to later connections.
            fyiErrorCode = errorCode.ecode;
            NotifySysFyiErrorCode(errorCode.ecode);
        }

        /// <summary>
        /// The server learns the client's version here. Below 8 is rejected; otherwise the version
        /// is capped at 9. For example, clientVersion 12 gives 9, 8 stays 8, and 7 throws
        /// AsfProtocolError, which the read loop reports as Error.
        /// </summary>
        public void OnSysReqVersionCheck(ASF_REQ_VERSION_CHECK_WITH_STORAGE versionCheck)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqVersionCheck Got SUBCODE_SYS_REQ_VERSIONCHECK: clientVersion={versionCheck.clientVersion}, minVersion={versionCheck.minVersion}, productClassID={versionCheck.productClassID}");
            gotSysReqVersionCheck = true;
            if (versionCheck.clientVersion < 8)
            {
                Log.WriteError(LogLevel.Debug, "OnSysReqVersionCheck Unsuported version.");
                throw new AsfProtocolError();
            }
            asfProtocolVersionInUse = Math.Min(versionCheck.clientVersion, (ushort)9);
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqVersionCheck Decided ASF protocol version: {asfProtocolVersionInUse}");
            if (asfProtocolVersionInUse >= 10 && TransportNeedEncryption())
            {
                needUpgradeToTLS = true;
            }
            // The server sends its init sequence only now, because that sequence includes
            // SysFyiVersion with the version chosen above.
            if (IsServer)
            {
                SendAsfInitServerSequence();
            }
            // When a TLS upgrade is pending, the handshake check waits for ReadDataFromTransport
            // to switch streams, and that switch calls CheckForHandshakeComplete itself.
            if (!needUpgradeToTLS)
            {
                CheckForHandshakeComplete();
            }
        }

        public void OnSysFyiAcp(ASF_FYI_ACP acp)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiAcp Got ASF_FYI_ACP: {acp.acp}");
            peerANSICodePage = acp.acp;
            gotSysFyiAcp = true;
            CheckForHandshakeComplete();
        }

        /// <summary>
        /// The client accepts the server's version without a cap, but below 8 is rejected. If the
        /// version is 10 or more and the transport is not already WSS, SSL or DISK_READER, the
        /// client asks for TLS and defers the handshake. For example, version 10 over WS sends
        /// SysReqTLS, while version 9 over WS with Cryptography set sends SysReqEncryption(true)
        /// after the handshake check.
        /// </summary>
        public void OnSysFyiVersion(ASF_FYI_VERSION version)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiVersion Got ASF_FYI_VERSION: {version.version}");
            if (version.version < 8)
            {
                Log.WriteError(LogLevel.Debug, "OnSysFyiVersion Unsuported version.");
                throw new AsfProtocolError();
            }
            asfProtocolVersionInUse = version.version;
            gotSysFyiVersion = true;
            if (asfProtocolVersionInUse >= 10 && TransportNeedEncryption())
            {
                needUpgradeToTLS = true;
                asfDataWriter.SendSysReqTLS();
            }
            if (!needUpgradeToTLS)
            {
                CheckForHandshakeComplete();
                // SysReqEncryption is sent only on the non-TLS path, only by a client, and only
                // when cryptography has been supplied.
                if (asfProtocolVersionInUse < 10 && !IsServer && Cryptography != null)
                {
                    asfDataWriter.SendSysReqEncryption(true);
                }
            }
        }

        public void OnSysFyiAppSinkAttached(ASF_FYI_APPSINKATTACHED appSinkAttached)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiAppSinkAttached Got ASF_FYI_APPSINKATTACHED: {appSinkAttached.Application}");
            PeerAppSinkAttached?.Invoke(this, new WireProtocolPeerAppSinkAttachedEventArgs(appSinkAttached.Application));
        }

        public void OnSysReqEncryption(ASF_SET_OR_REQ_ENCRYPTION encryption)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqEncryption Got SYS_REQ_ENCRYPTION: {encryption.flags}");
            // Any non-zero flags value counts as a request. The raw flags are still passed to
            // ReqEncryption subscribers.
            peerRequestsEncryption = encryption.flags != 0;
            ReqEncryption?.Invoke(this, new WireProtocolEncryptionEventArgs(encryption.flags));
        }

        public void OnSysSetEncryption(ASF_SET_OR_REQ_ENCRYPTION encryption)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysSetEncryption Got SYS_SET_ENCRYPTION: {encryption.flags}");
            SetEncryption?.Invoke(this, new WireProtocolEncryptionEventArgs(encryption.flags));
        }

        public void OnSysReqApplication(ASF_REQ_APPLICATION reqApplication)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqApplication Got ASF_REQ_APPLICATION: {reqApplication.AppName}");
            // The event is raised before the flag is set, so subscribers run before this message
            // can complete a server's handshake.
            ReqApplication?.Invoke(this, new WireProtocolReqApplicationEventArgs(reqApplication.AppName));
            gotSysReqApplication = true;
            CheckForHandshakeComplete();
        }

        public void OnSysReqConnect(ASF_REQ_CONNECT reqConnect)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqConnect Got ASF_REQ_CONNECT: {reqConnect.itemType} {reqConnect.ItemName}");
            ReqConnect?.Invoke(this, reqConnect);
        }

        public void OnSysSetPlayTime(ASF_SET_PLAYTIME playTime)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysSetPlayTime Got {playTime.sysctl.subcode}: {playTime.dwMilliseconds} ms");
            SetPlayTime?.Invoke(this, playTime);
        }

        /// <summary>
        /// Only logged. A keepalive changes no state and raises no event.
        /// </summary>
        public void OnSysFyiKeepAlive()
        {
            Log.WriteInfo(LogLevel.Verbose, "OnSysFyiKeepAlive Got KEEPALIVE");
        }

        public void OnSysFyiActiveIdI64(ASF_FYI_ACTIVEID_I64 activeIdI64)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiActiveIdI64 Got ASF_FYI_ACTIVEID_I64: {activeIdI64.controlId}");
            activeId = activeIdI64.controlId;
            // Records that the last active id arrived in the 64-bit form. The Guid handler sets it
            // the other way.
            activeIdIsGuid = false;
        }

        public void OnSysFyiActiveIdGuid(ASF_FYI_ACTIVEID_GUID activeIdGuidMessage)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiActiveIdGuid Got ASF_FYI_ACTIVEID_GUID: {activeIdGuidMessage.controlId}");
            activeIdGuid = activeIdGuidMessage.controlId;
            activeIdIsGuid = true;
        }

        public void OnSysFyiTrialInformation(ASF_FYI_TRIALINFORMATION trialInformation)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiTrialInformation Got ASF_FYI_TRIALINFORMATION: expiration date: {trialInformation.ExpirationDate}, product type: {trialInformation.ProductType}");
            NotifyFyiTrialInformation(trialInformation.ExpirationDate, trialInformation.ProductType);
        }

        /// <summary>
        /// An active incoming handler gets the whole array. With none, the exception depends on
        /// state: if ACP and UserId have not both been seen, it throws an HRESULT exception with a
        /// fixed code; otherwise it throws AsfProtocolError. Both reach the read loop's catch,
        /// which raises Error.
        /// </summary>
        public async Task OnDataMessage(byte[] dataMessage)
        {
            if (incomingMediumInfo.Handler != null)
            {
                await incomingMediumInfo.Handler.ProcessData(dataMessage, 0, dataMessage.Length);
                return;
            }
            if (!ProtocolStateValidASF)
            {
                Log.WriteError(LogLevel.Debug, "OnDataMessage Received ASF data, but ASF protocol wasn't properly established yet.");
                throw new PrxNetClientExceptionHRESULT(unchecked((int)0xC004C05C), "");
            }
            Log.WriteError(LogLevel.Debug, "OnDataMessage Received data, but no incoming media handler is defined");
            throw new AsfProtocolError("Received data, but no incoming media handler is defined");
        }

        public void OnMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlSetCompression Got ASF_PAYLOAD_SET_COMPRESSION alg: {setCompression.idAlgorithm}, options: {setCompression.dwOptions}");
            CurrentIncomingMediumHandler(setCompression.medctl.medium).ProcessMediumControlSetCompression(setCompression);
        }

        public void OnMediumStart(ASF_MEDIUM_START mediumStart)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumStart Got MEDIUM_START: {mediumStart.med.medium}");
            CurrentIncomingMediumHandler(mediumStart.med.medium).OnStartIncoming();
        }

        /// <summary>
        /// The request is recorded under handshakeSync, and CheckForHandshakeComplete sets
        /// handshakeCompleteEventFired under the same lock. So whichever of the two runs second
        /// sees the other's flag, and only that one calls StartOutgoingStream for the request.
        /// </summary>
        public void OnMediumControlReqStart(ASF_MEDIUM_REQ_START reqStart)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlReqStart Got MEDIUM_REQ_START: {reqStart.medctl.medium}");
            bool handshakeDone = false;
            lock (handshakeSync)
            {
                gotMediumControlReqStart = true;
                mediumForControlReqStart = reqStart.medctl.medium;
                protocolVersionForControlReqStart = reqStart.wProtocolVersion;
                if (handshakeCompleteEventFired)
                {
                    handshakeDone = true;
                }
            }
            if (handshakeDone)
            {
                StartOutgoingStream(mediumForControlReqStart, protocolVersionForControlReqStart);
                return;
            }
            Log.WriteInfo(LogLevel.Debug, "OnMediumControlReqStart Handshake is not completed, postponing StartOutgoingStream() till then.");
        }

        public void OnMediumControlFyiControlIdI64(ASF_MED_FYI_CONTROLID_I64 controlIdI64)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlFyiControlIdI64 Got ASF_MED_FYI_CONTROLID_I64 Id: {controlIdI64.controlId}");
            // The 64-bit and Guid control ids go to the same FyiMedControlId event, through two
            // NotifyFyiMedControlId overloads.
            NotifyFyiMedControlId(controlIdI64.controlId);
        }

        public void OnMediumControlFyiControlIdGuid(ASF_MED_FYI_CONTROLID_GUID controlIdGuid)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlFyiControlIdGuid Got ASF_MED_FYI_CONTROLID_GUID Id: {controlIdGuid.controlId}");
            NotifyFyiMedControlId(controlIdGuid.ControlIdGuid);
        }

        public void OnAsfTick(ASF_TICK tick)
        {
            Log.WriteInfo(LogLevel.Verbose, $"OnAsfTick Got ASF_TICK delta: {tick.deltaHundreths}");
            NotifyAsfTick(tick.deltaHundreths);
        }

        public void OnAsfTime(ASF_TIME time)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnAsfTime Got ASF_TIME ms: {time.dwMilliseconds}");
            NotifyAsfTime(time.dwMilliseconds);
        }

        public void OnSysFyiEndOfSession()
        {
            Log.WriteInfo(LogLevel.Debug, "OnSysFyiEndOfSession Called");
            NotifyFyiEndOfSession();
        }

        public void OnSysFyiNonFatalError(ASF_FYI_NONFATALERROR nonFatalError)
        {
            Log.WriteInfo(LogLevel.Debug, "OnSysFyiNonFatalError Called");
            NotifySysFyiNonFatalError(nonFatalError.requestType, nonFatalError.errorCode);
        }

        public void OnSysReqPauseTime(ASF_REQ_PAUSETIME pauseTime)
        {
            // Bit 0 of lFlags is logged as the pause state. The whole flags value and the
            // attribute bytes go to subscribers unchanged.
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqPauseTime PauseID: {pauseTime.i64PauseID}, Pause: {(pauseTime.lFlags & 1) != 0}, Message: {pauseTime.Message}");
            RequestPauseTime?.Invoke(this, new WireProtocolPauseTime(pauseTime.lFlags, pauseTime.bTextAttributes, pauseTime.bWhitespaceAttributes, pauseTime.i64PauseID, pauseTime.Message));
        }

        public void OnSysReqResumeTime(ASF_REQ_RESUMETIME resumeTime)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysReqResumeTime PauseID: {resumeTime.i64PauseID}");
            RequestResumeTime?.Invoke(this, new WireProtocolResumeTime(resumeTime.i64PauseID));
        }

        public void OnSysFyiSessionLength(ASF_FYI_SESSIONLENGTH sessionLength)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiSessionLength Got ASF_FYI_SESSIONLENGTH length: {sessionLength.sessionLength}");
            NotifySysFyiSessionLength(sessionLength.sessionLength);
        }

        public void OnSysFyiVersionDetail(ASF_FYI_VERSIONDETAIL versionDetail)
        {
            Log.WriteInfo(LogLevel.Debug, "OnSysFyiVersionDetail Called");
            NotifySysFyiVersionDetail(versionDetail.platformId, versionDetail.productId, versionDetail.softwareVersion);
        }

        public void OnMediumControlFyiShowMessage(ASF_MED_FYI_SHOWMESSAGE showMessage)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumControlFyiShowMessage Got ASF_MED_FYI_SHOWMESSAGE info: {showMessage.info}, count: {showMessage.count}, message: {showMessage.Message}");
            NotifyFyiShowMessage(showMessage.info, showMessage.count, showMessage.Message);
        }

        public void OnMediumRequestAutocheckpoint(ASF_MED_REQ_AUTOCHECKPOINT autocheckpoint)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumRequestAutocheckpoint Got ASF_MED_REQ_AUTOCHECKPOINT alg: {autocheckpoint.idAlgorithm}, min bytes: {autocheckpoint.minCheckpointBytes}, max bytes: {autocheckpoint.maxCheckpointBytes}, checkpoint seconds: {autocheckpoint.checkpointSeconds})");
            NotifyRequestAutocheckpoint(autocheckpoint.idAlgorithm, autocheckpoint.minCheckpointBytes, autocheckpoint.maxCheckpointBytes, autocheckpoint.checkpointSeconds);
        }

        public void OnMediumRequestScreenparameters(ASF_MED_REQ_SCREENPARAMETERS screenParameters)
        {
            // When the override field is non-zero, all parameters are narrowed to int and sent.
            // When it is zero, the event carries only false, and the parameters in the message are
            // ignored.
            if (screenParameters.overrideHostSettings != 0u)
            {
                Log.WriteInfo(LogLevel.Debug, $"OnMediumRequestScreenparameters Got SUBCODE_MED_REQ_SCREENPARAMETERS(override: true, prefer user mode: {screenParameters.preferUserMode != 0u}, image type: {screenParameters.imageType}, image quality: {screenParameters.imageQuality}, capture frequency: {screenParameters.captureFreq}, bandwidth limit: {(int)screenParameters.bandwidthLimit})");
                NotifyRequestScreenparameters(true, screenParameters.preferUserMode != 0u, (int)screenParameters.imageType, (int)screenParameters.imageQuality, (int)screenParameters.captureFreq, (int)screenParameters.fgFreq, (int)screenParameters.bgFreq, (int)screenParameters.bandwidthLimit);
                return;
            }
            Log.WriteInfo(LogLevel.Debug, "OnMediumRequestScreenparameters Got SUBCODE_MED_REQ_SCREENPARAMETERS(override: false)");
            NotifyRequestScreenparameters(false);
        }

        public void OnMediumRequestCommand(ASF_MED_REQ_COMMAND medReqCommand)
        {
            // Reads the first byte of data for the log, so it needs a message with a non-empty
            // payload.
            Log.WriteInfo(LogLevel.Debug, $"OnMediumRequestCommand Got ASF_MED_REQ_COMMAND (med: {medReqCommand.medctl.medium}, message: {medReqCommand.data[0]})");
            NotifyRequestCommand(medReqCommand);
        }

        public void OnMediumRequestGrantControl(ASF_MED_REQ_GRANTCONTROL grantControl)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumRequestGrantControl Got ASF_MED_REQ_GRANTCONTROL (med: {grantControl.medctl.medium}, flags: {grantControl.flags})");
            ReqGrantControl?.Invoke(this, grantControl);
        }

        public void OnMediumRequestReleaseControl(ASF_MEDIUM_CONTROL releaseControl)
        {
            Log.WriteInfo(LogLevel.Debug, $"OnMediumRequestReleaseControl Got REQ_RELEASECONTROL (med: {releaseControl.medium})");
            ReqReleaseControl?.Invoke(this, releaseControl);
        }

        public void OnSysFyiViewerEnteredJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 viewerJoint)
        {
            // Both joint handlers parse the payload before logging, and both entered and left
            // messages use the same parsed structure.
            ViewerEnteredJoint_I64 viewer = viewerJoint.ParseData();
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiViewerEnteredJointI64 Got ASF_FYI_VIEWER_ENTERED_JOINT_I64 AppId: {viewer.appId}, TypeFlags: 0x{viewer.typeFlags:x8}, WksId: {viewer.wksId}, ProcessId: {viewer.processId}, DisplayName: {viewer.displayName}, AuthenticatedName: {viewer.authenticatedName}, Protocol: {viewer.protocol}, Address: {viewer.address}");
            NotifyViewerEnteredJoint(viewer.appId, viewer.typeFlags, viewer.wksId, viewer.processId, viewer.displayName, viewer.authenticatedName, viewer.protocol, viewer.address);
        }

        public void OnSysFyiViewerLeftJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 viewerJoint)
        {
            // A left message uses the entered message type and the same ParseData; only the event
            // raised differs.
            ViewerEnteredJoint_I64 viewer = viewerJoint.ParseData();
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiViewerLeftJointI64 Got ASF_FYI_VIEWER_LEFT_JOINT_I64 AppId: {viewer.appId}, TypeFlags: 0x{viewer.typeFlags:x8}, WksId: {viewer.wksId}, ProcessId: {viewer.processId}, DisplayName: {viewer.displayName}, AuthenticatedName: {viewer.authenticatedName}, Protocol: {viewer.protocol}, Address: {viewer.address}");
            NotifyViewerLeftJoint(viewer.appId, viewer.typeFlags, viewer.wksId, viewer.processId, viewer.displayName, viewer.authenticatedName, viewer.protocol, viewer.address);
        }

        public void OnSysFyiViewerEnteredJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID viewerJoint)
        {
            ViewerEnteredJoint_Guid viewer = viewerJoint.ParseData();
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiViewerEnteredJointGuid Got ASF_FYI_VIEWER_ENTERED_JOINT_GUID AppId: {viewer.appId}, WksId: {viewer.wksId}, ProcessId: {viewer.processId}, TypeFlags: 0x{viewer.typeFlags:x8}, DisplayName: {viewer.displayName}, AuthenticatedName: {viewer.authenticatedName}, Protocol: {viewer.protocol}, Address: {viewer.address}");
            NotifyViewerEnteredJointGuid(viewer.appId, viewer.wksId, viewer.processId, viewer.typeFlags, viewer.displayName, viewer.authenticatedName, viewer.protocol, viewer.address);
        }

        public void OnSysFyiViewerLeftJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID viewerJoint)
        {
            ViewerEnteredJoint_Guid viewer = viewerJoint.ParseData();
            Log.WriteInfo(LogLevel.Debug, $"OnSysFyiViewerLeftJointGuid Got ASF_FYI_VIEWER_ENTERED_JOINT_GUID AppId: {viewer.appId}, WksId: {viewer.wksId}, ProcessId: {viewer.processId}, TypeFlags: 0x{viewer.typeFlags:x8}, DisplayName: {viewer.displayName}, AuthenticatedName: {viewer.authenticatedName}, Protocol: {viewer.protocol}, Address: {viewer.address}");
            NotifyViewerLeftJointGuid(viewer.appId, viewer.wksId, viewer.processId, viewer.typeFlags, viewer.displayName, viewer.authenticatedName, viewer.protocol, viewer.address);
        }

        /// <summary>
        /// The peer asked for TLS. This is valid only while an upgrade is pending and not yet done.
        /// The FYI TLS answer goes out on the plain stream before the upgrade starts, because after
        /// the upgrade the peer expects TLS records.
        /// </summary>
        public async Task OnSysReqTls()
        {
            if (!needUpgradeToTLS || upgradeToTLSCompleted)
            {
                Log.WriteError(LogLevel.Debug, "OnSysReqTls SUBCODE_SYS_REQ_TLS is not expected.");
                throw new AsfProtocolError();
            }
            await asfDataWriter.SendSysFyiTLS();
            await UpgradeToTLS();
        }

        /// <summary>
        /// The peer answered the client's SysReqTLS, so the upgrade starts without sending anything
        /// first. The same state check applies: an unexpected or repeated TLS message is a protocol
        /// error.
        /// </summary>
        public async Task OnSysFyiTls()
        {
            if (!needUpgradeToTLS || upgradeToTLSCompleted)
            {
                Log.WriteError(LogLevel.Debug, "OnSysFyiTls SUBCODE_SYS_FYI_TLS is not expected.");
                throw new AsfProtocolError();
            }
            await UpgradeToTLS();
        }
        #endregion

        #region Events
        /// <summary>
        /// Raised at most once per connection, right after PeerInfoAvailable, from
        /// CheckForHandshakeComplete.
        /// </summary>
        public event EventHandler<WireProtocolHandshakeCompleteEventArgs> HandshakeComplete;
        public event EventHandler<WireProtocolReqApplicationEventArgs> ReqApplication;
        public event EventHandler<WireProtocolPeerAppSinkAttachedEventArgs> PeerAppSinkAttached;
        public event EventHandler<WireProtocolConnectProgressEventArgs> ConnectProgress;
        /// <summary>
        /// Raised at most once until the next Connect, because NotifyError checks and sets
        /// errorState.
        /// </summary>
        public event EventHandler<WireProtocolErrorEventArgs> Error;
        public event EventHandler<WireProtocolFyiErrorCodeEventArgs> SysFyiErrorCode;
        public event EventHandler<WireProtocolFyiNonFatalErrorEventArgs> SysFyiNonFatalError;
        /// <summary>
        /// Raised when the read loop ends, or when the connect fails. The code is chosen by
        /// OnTransportDisconnected.
        /// </summary>
        public event EventHandler<WireProtocolDisconnectedEventArgs> Disconnected;
        public event AsfEventHandler<ASF_SYS_REQ_APPOPTIONS> SysReqAppOptions;
        public event AsfEventHandler<ASF_REQ_CONNECT> ReqConnect;
        public event AsfEventHandler<ASF_MED_REQ_GRANTCONTROL> ReqGrantControl;
        public event AsfEventHandler<ASF_MEDIUM_CONTROL> ReqReleaseControl;
        public event AsfEventHandler<ASF_SET_PLAYTIME> SetPlayTime;
        public event AsfEventHandler<ASF_FYI_APPOPTIONS> SysFyiAppOptions;
        public event EventHandler<WireProtocolFyiSessionLengthEventArgs> FyiSessionLength;
        public event EventHandler<WireProtocolFyiVersionDetailEventArgs> FyiVersionDetail;
        public event EventHandler<EventArgs> FyiEndOfSession;
        public event EventHandler<WireProtocolFyiTrialInformationEventArgs> FyiTrialInformation;
        public event EventHandler<WireProtocolTimeEventArgs> AsfTime;
        public event EventHandler<WireProtocolTickEventArgs> AsfTick;
        public event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
        public event EventHandler<WireProtocolFyiShowMessageEventArgs> FyiShowMessage;
        public event EventHandler<WireProtocolEncryptionEventArgs> ReqEncryption;
        public event EventHandler<WireProtocolEncryptionEventArgs> SetEncryption;
        public event EventHandler<WireProtocolPeerInfoEventArgs> PeerInfoAvailable;
        public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
        public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
        public event EventHandler<WireProtocolPauseTime> RequestPauseTime;
        public event EventHandler<WireProtocolResumeTime> RequestResumeTime;
        public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;
        public event EventHandler<WireProtocolRestrictRights> RestrictRights;
        public event EventHandler<WireProtocolRestrictRightsExtended> RestrictRightsExtended;
        public event EventHandler<WireProtocolRequestCommand> RequestCommand;
        #endregion

        #region Helper Methods

        /// <summary>
        /// Copies bytes from the outgoing handler's stream to the writer until a read returns 0. A
        /// read that times out after 30 seconds does not end the loop: it only sends a keepalive,
        /// and only once the handshake has completed. Any other exception raises Error and ends the
        /// pump; the connection itself is left open.
        /// </summary>
        private async Task SendDataFromOutgoingStream()
        {
            Log.WriteInfo(LogLevel.Debug, "SendDataFromOutgoingStream Started");

            outgoingMediumInfo.DataStream.ReadTimeout = 30000;
            // For transports that need explicit flushing, data is flushed only when some was sent
            // and the source stream reports no queued bytes. Writes made while data is still
            // queued are sent together in one flush.
            bool streamNeedFlush = transport.NeedFlush;
            bool sentSomeDataAfterTheLastFlush = false;

            try
            {
                bool keepReading = true;
                while (keepReading)
                {
                    bool timeOut = false;
                    int numberOfBytes;

                    try
                    {
                        if (streamNeedFlush && sentSomeDataAfterTheLastFlush && outgoingMediumInfo.DataStream.Length == 0)
                        {
                            await asfDataWriter.FlushAsync();
                            sentSomeDataAfterTheLastFlush = false;
                        }

                        // Reads at most the buffer size, 240 bytes as allocated by
                        // StartOutgoingStream, so larger amounts go out as several data messages.
                        numberOfBytes = await outgoingMediumInfo.DataStream.ReadAsync(outgoingMediumInfo.Buffer, 0, outgoingMediumInfo.Buffer.Length);

                        if (numberOfBytes == 0)
                        {
                            keepReading = false;
                        }
                        else
                        {
                            await asfDataWriter.SendDataAsync(outgoingMediumInfo.Buffer, 0, numberOfBytes);
                            sentSomeDataAfterTheLastFlush = true;
                        }
                    }
                    catch (TimeoutException)
                    {
                        timeOut = true;
                    }

                    if (timeOut)
                    {
                        if (handshakeCompleted)
                            await asfDataWriter.SendKeepAliveAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(LogLevel.Debug, ex);
                NotifyError(ex);
            }

            Log.WriteInfo(LogLevel.Debug, "SendDataFromOutgoingStream Finished");
        }

        /// <summary>
        /// Runs on the background task that Connect starts, and does not return until the read loop
        /// ends. Connect progress from the transport is raised as ConnectProgress. The opened
        /// connection and the accepted certificate error are stored for PeerInfoAvailable.
        /// </summary>
        private async Task ConnectTransportAsync()
        {
            try
            {
                var status = await transport.OpenAsync(
                        transportProtocol,
                        transportDestination,
                        transportPort,
                        transportCertError,
                        new Progress<NetSessionMgrDef.ProgressState>((p) => { NotifyConnectProgress(p);
                        }));

                Log.WriteInfo(LogLevel.Debug, $"ConnectTransportAsync Connected successfully to {status.Connection.Address}:{status.Connection.Protocol}");

                this.peerConnectionInfo = status.Connection;
                this.acceptedCertError = status.CertError;

                // A new writer per connection. Its encryption argument is true unless the
                // transport is WSS, SSL or DISK_READER, and the flush setting comes from the
                // transport.
                asfDataWriter = new AsfDataWriter(transport.GetStream(), TransportNeedEncryption(), transport.NeedFlush);

                foreach (var handler in IncomingMediumHandlers.Values)
                {
                    handler.InitIncoming(asfDataWriter);
                }
                // A Close that came while the transport opened closes it here; the read then ends
                // at once with the Disconnected of a local close.
                if (IsClosing)
                    transport.Close();
                else
                    SendAsfInitClientSequence();
                // Both roles send the client init sequence above; a server sends its own sequence
                // later, from OnSysReqVersionCheck.
                await ReadDataFromTransport();
            }
            catch (Exception ex)
            {
                Log.WriteError(LogLevel.Debug, $"ConnectTransportAsync Error in opening transport connection, error: {ex.Message},  type: {ex.GetType()})");
                NotifyError(ex);
                // As the read loop's exits, a connect that failed ends in Disconnected, which
                // closes the transport.
                OnTransportDisconnected((int)ErrorCodes.Types.HRESULT.CONNECTION_CLOSED);
            }
        }

        /// <summary>
        /// The only reader of the transport stream. Each chunk is copied into an array of the exact
        /// length, because the 16384-byte read buffer is reused for the next read while the reader
        /// keeps what it was given. After the first parse error, bytes are still read but dropped,
        /// until NotifyError's cancellation or the end of the stream stops the loop.
        /// </summary>
        private async Task ReadDataFromTransport()
        {
            try
            {
                Stream stream = transport.GetStream();
                int numberOfBytes = 0;

                byte[] data = new byte[4096 * 4];
                bool gotError = false;
                while ((numberOfBytes = await stream.ReadAsync(data, 0, data.Length, transportCancellationToken.Token)) > 0)
                {
                    if (!gotError)
                    {
                        var buffer = new byte[numberOfBytes];
                        Buffer.BlockCopy(data, 0, buffer, 0, numberOfBytes);
                        try
                        {
                            await dataReader.ProcessData(buffer);

                            // UpgradeToTLS only sets this flag; the switch happens here, between
                            // reads. The read loop's stream and the writer change together before
                            // the next read, and the handshake is checked again because the
                            // pending upgrade was blocking it.
                            if (exchangeOrginalTransportStreamForSslStream && sslStream != null)
                            {
                                exchangeOrginalTransportStreamForSslStream = false;
                                stream = sslStream;
                                asfDataWriter.UpgradeStream(sslStream, isClient: false, transport.NeedFlush);
                                upgradeToTLSCompleted = true;
                                CheckForHandshakeComplete();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError(LogLevel.Debug, "ReadDataFromTransport Error parsing ASF protocol: {0}", ex.Message);
                            gotError = true;
                            NotifyError(ex);
                        }
                    }
                }
                Log.WriteInfo(LogLevel.Info, $"ReadDataFromTransport Transport stream is closed.");
            }
            catch (TaskCanceledException)
            {
                Log.WriteInfo(LogLevel.Info, $"ReadDataFromTransport is cancelled.");
            }
            catch (IOException ioe)
            {
                Log.WriteError(LogLevel.Info, "ReadDataFromTransport Got IO exception: {0}", ioe.Message);
            }
            catch (ObjectDisposedException ode)
            {
                // Disposal is expected after Close, so it is logged only when no close is in
                // progress.
                bool notifyError = true;
                lock (closingSync)
                {
                    notifyError = !IsClosing;
                }
                if (notifyError)
                {
                    Log.WriteError(LogLevel.Info, "ReadDataFromTransport Got Object Disposed exception: {0}", ode.Message);
                }
            }
            catch (Exception exc)
            {
                Log.WriteError(LogLevel.Info, "ReadDataFromTransport Got exception: {0}", exc.Message);
            }
            finally
            {
                // Every way out of the loop, including a normal end of stream, cancellation and
                // errors, raises Disconnected.
                OnTransportDisconnected((int)ErrorCodes.Types.HRESULT.CONNECTION_CLOSED);
            }
        }

        /// <summary>
        /// The code is chosen as follows: with no peer error and no local close, the given code is
        /// used; otherwise fyiErrorCode is used. So a dropped link gives CONNECTION_CLOSED, a peer
        /// error code E gives E, and a plain Close gives 0. An exception from a Disconnected
        /// subscriber is passed to NotifyError, which ignores it if Error has already fired.
        /// </summary>
        void OnTransportDisconnected(int errorCode)
        {
            try
            {
                NotifyDisconnected(((fyiErrorCode == 0) && !IsClosing) ? errorCode : fyiErrorCode);
            }
            catch (Exception ex)
            {
                Log.WriteError(LogLevel.Debug, "OnTransportDisconnected Error while disconnecting: {0}", ex.Message);
                NotifyError(ex);
            }
        }

        /// <summary>
        /// May be called from many handlers and threads. handshakeCompleted is tested and set under
        /// the lock, so the events are raised only once per connection. A server needs
        /// VersionCheck, ACP, ReqApplication, UserIdEx and its own init sequence; a client needs
        /// FyiVersion instead of VersionCheck and ReqApplication. A DISK_READER transport needs
        /// only FyiVersion. A pending TLS upgrade blocks all three cases.
        /// </summary>
        void CheckForHandshakeComplete()
        {
            bool doHandshakeCompletion = false;

            lock (handshakeSync)
            {
                if (handshakeCompleted)
                    return;

                if (needUpgradeToTLS && !upgradeToTLSCompleted)
                    return;

                if ((IsServer && gotSysReqVersionCheck && gotSysFyiAcp && gotSysReqApplication && gotSysFyiUserIdEx && sentInitSequence)
                    || (!IsServer && gotSysFyiVersion && gotSysFyiAcp && gotSysFyiUserIdEx && sentInitSequence)
                    || (transportProtocol == TransportProtocols.DISK_READER && gotSysFyiVersion))
                {
                    handshakeCompleted = true;
                    doHandshakeCompletion = true;
                }
            }
            // The events are raised outside the lock, so other threads entering the handshake
            // checks are not held up while subscribers run.
            if (doHandshakeCompletion)
            {
                Log.WriteInfo(LogLevel.Debug, $"CheckForHandshakeComplete(server: {IsServer}) Firing `NotifyHandshakeComplete`");
                // The transport's own description is preferred. Failing that, the description
                // comes from the upgraded SslStream; otherwise it is "Unknown".
                string securityLevel = transport.SecurityLevelString;
                if (securityLevel == null)
                {
                    if (sslStream != null && sslStream is System.Net.Security.SslStream)
                        securityLevel = SSLSecurityProperties.GetSecurityLevelString(sslStream as System.Net.Security.SslStream);
                    else
                        securityLevel = "Unknown";
                }
                NotifyPeerInfoAvailable(peerWorkstationId, peerProcessId, peerUserDisplayName, peerProgramName, asfProtocolVersionInUse, peerConnectionInfo, acceptedCertError, securityLevel);
                NotifyHandshakeComplete();
                bool fyiReceived = false;
                // Marks that the events have fired, and picks up any MEDIUM_REQ_START that
                // OnMediumControlReqStart recorded before this point.
                lock (handshakeSync)
                {
                    handshakeCompleteEventFired = true;
                    if (gotMediumControlReqStart)
                    {
                        fyiReceived = true;
                    }
                }
                if (fyiReceived)
                {
                    StartOutgoingStream(mediumForControlReqStart, protocolVersionForControlReqStart);
                }
            }
        }

        /// <summary>
        /// Only the client side is supported; a server throws. The TLS handshake runs over the raw
        /// transport stream. For WS the transport flushes after every write during that handshake,
        /// and goes back to normal afterwards. The resulting stream is not used here: the read loop
        /// switches to it after the current chunk has been processed.
        /// </summary>
        async Task UpgradeToTLS()
        {
            if(IsServer)
            {
                throw new PrxNetClientException("We don't implement server side TLS upgrade right now.", true);
            }
            tlsUpgradeProvider = TransportManager.Instance.GetTlsUpgradeProvider();
            if (tlsUpgradeProvider == null)
            {
                Log.WriteError("UpgradeToTLS Tls Upgrade Provider not found.");
                throw new PrxNetClientException("Tls Upgrade Provider not found.", true);
            }

            if (transport.TransportProtocol == TransportProtocols.WS)
                transport.FlushAfterEveryWrite = true;

            sslStream = await tlsUpgradeProvider.TlsUpgradeAsClient(transport.GetStream(), new TLSUpgradeParams(transportDestination));

            if (transport.TransportProtocol == TransportProtocols.WS)
                transport.FlushAfterEveryWrite = false;

            if (sslStream == null)
                throw new PrxNetClientException("Failed: TLS upgrade.", true);
            exchangeOrginalTransportStreamForSslStream = true;
            // The certificate trusted by the provider is copied to the transport after a
            // successful upgrade.
            transport.TrustedSSLCertificate = tlsUpgradeProvider.TrustedSSLCertificate;
        }

        /// <summary>
        /// An unregistered medium throws GenericException. If the same medium is already active,
        /// the handler only gets OnStartOutgoing again, and the existing stream and pump are
        /// reused. Otherwise the handler is adopted, a 240-byte buffer is created, and a new
        /// background pump starts on the handler's outgoing stream. The stream is obtained after
        /// OnStartOutgoing.
        /// </summary>
        void StartOutgoingStream(MediumType mediumType, int protocolVersion)
        {
            if (!OutgoingMediumHandlers.ContainsKey(mediumType))
            {
                Log.WriteError("StartOutgoingStream No medium handler registered for medium");
                throw new GenericException(String.Format("No medium handler registered for medium {0}", mediumType));
            }
            if (outgoingMediumInfo.Handler != null && outgoingMediumInfo.Handler.OutgoingMediumId == mediumType)
            {
                Log.WriteInfo(LogLevel.Debug,
                    $"StartOutgoingStream starting outgoing medium: {outgoingMediumInfo.Handler.OutgoingMediumId} on " +
                    $"handler: IAsfMediumHandlerOutgoing({outgoingMediumInfo.Handler.GetType().Name}): 0x{outgoingMediumInfo.Handler.GetHashCode():x8}) Called");
                outgoingMediumInfo.Handler.OnStartOutgoing(asfDataWriter, protocolVersion);
            }
            else
            {
                outgoingMediumInfo.Handler = OutgoingMediumHandlers[mediumType];
                outgoingMediumInfo.Buffer = new byte[240];
                Log.WriteInfo(LogLevel.Debug,
                    $"StartOutgoingStream starting outgoing medium: {outgoingMediumInfo.Handler.OutgoingMediumId} on " +
                    $"handler: IAsfMediumHandlerOutgoing({outgoingMediumInfo.Handler.GetType().Name}): 0x{outgoingMediumInfo.Handler.GetHashCode():x8}) Called");
                outgoingMediumInfo.Handler.OnStartOutgoing(asfDataWriter, protocolVersion);
                outgoingMediumInfo.DataStream = outgoingMediumInfo.Handler.GetOutgoingStream();
                _ = Task.Run(async () =>
                {
                    await SendDataFromOutgoingStream();
                }).ConfigureAwait(false);
            }
        }
        #endregion

        #region Notifications

        void NotifyHandshakeComplete()
        {
            Log.WriteInfo(LogLevel.Debug, $"NotifyHandshakeComplete Fire HandshakeComplete event");
            HandshakeComplete?.Invoke(this, new WireProtocolHandshakeCompleteEventArgs());
        }

        void NotifyConnectProgress(NetSessionMgrDef.ProgressState progressState)
        {
            Log.WriteInfo(LogLevel.Debug, $"NotifyConnectProgress Fire ConnectProgress event: {progressState}");
            ConnectProgress?.Invoke(this, new WireProtocolConnectProgressEventArgs(progressState));
        }

        void NotifyDisconnected(int disconnectCode)
        {
            Log.WriteInfo(LogLevel.Debug, $"NotifyDisconnected({disconnectCode:X8}) Fire Disconnected event");
            Disconnected?.Invoke(this, new WireProtocolDisconnectedEventArgs(disconnectCode));
        }

        /// <summary>
        /// errorState is cleared only by PrepareForNewConnection, so each connection reports one
        /// error. Cancelling the token stops the read loop, which then raises Disconnected.
        /// </summary>
        void NotifyError(Exception ex)
        {
            Log.WriteError(LogLevel.Debug, $"NotifyError(Exception: {ex.Message}) Called");
            if (!errorState)
            {
                Log.WriteError(LogLevel.Debug, "NotifyError Firing error event");
                errorState = true;
                Error?.Invoke(this, new WireProtocolErrorEventArgs(ex));
                try
                {
                    transportCancellationToken.Cancel();
                }
                catch (ObjectDisposedException) // outstanding read finished.
                {

                }
            }
            else
            {
                Log.WriteError(LogLevel.Debug, "NotifyError ignoring error because we've already fired one.");
            }
        }

        void NotifySysFyiErrorCode(int errorCode)
        {
            Log.WriteError(LogLevel.Debug, $"NotifySysFyiErrorCode(error code: 0x{errorCode:x8}) Called");
            SysFyiErrorCode?.Invoke(this, new WireProtocolFyiErrorCodeEventArgs(errorCode));
        }

        void NotifySysFyiNonFatalError(UInt32 requestType, UInt32 errorCode)
        {
            Log.WriteError(LogLevel.Debug, $"NotifySysFyiNonFatalError(0x{requestType:x8}, 0x{errorCode:x8}) Called");
            SysFyiNonFatalError?.Invoke(this, new WireProtocolFyiNonFatalErrorEventArgs(requestType, errorCode));
        }

        private void NotifySysReqAppOptions(ASF_SYS_REQ_APPOPTIONS sys_req_appoptions)
        {
            SysReqAppOptions?.Invoke(this, sys_req_appoptions);
        }

        private void NotifySysFyiAppOptions(ASF_FYI_APPOPTIONS sys_fyi_appoptions)
        {
            SysFyiAppOptions?.Invoke(this, sys_fyi_appoptions);
        }

        private void NotifySysFyiSessionLength(UInt32 sessionLength)
        {
            FyiSessionLength?.Invoke(this, new WireProtocolFyiSessionLengthEventArgs(sessionLength));
        }

        private void NotifyAsfTick(UInt32 delta)
        {
            AsfTick?.Invoke(this,new WireProtocolTickEventArgs(delta));
        }

        private void NotifyAsfTime(UInt32 ms)
        {
            AsfTime?.Invoke(this, new WireProtocolTimeEventArgs(ms));
        }

        private void NotifyFyiEndOfSession()
        {           
            FyiEndOfSession?.Invoke(this, new EventArgs());
        }

        private void NotifyFyiTrialInformation(DateTime converted, int type)
        {
            FyiTrialInformation?.Invoke(this, new WireProtocolFyiTrialInformationEventArgs(converted, type));
        }

        private void NotifyFyiMedControlId(long controlId)
        {
            FyiMedControlId?.Invoke(this, new WireProtocolFyiControlIdEventArgs(controlId));
        }

        private void NotifyFyiMedControlId(Guid controlIdGuid)
        {
            FyiMedControlId?.Invoke(this, new WireProtocolFyiControlIdEventArgs(controlIdGuid));
        }

        private void NotifyFyiShowMessage(uint info, ushort count, string message)
        {
            FyiShowMessage?.Invoke(this, new WireProtocolFyiShowMessageEventArgs(info, count, message));
        }

        private void NotifySysFyiVersionDetail(ushort platformId, ushort productId, ushort[] softwareVersion)
        {
            FyiVersionDetail?.Invoke(this, new WireProtocolFyiVersionDetailEventArgs(platformId, productId, softwareVersion));
        }

        private void NotifyPeerInfoAvailable(Guid workstationId, Guid processId, String displayName, String programName, ushort protocolVersion, PeerConnection address, ProxyCertError certError, string securityLevel)
        {
            PeerInfoAvailable?.Invoke(this, new WireProtocolPeerInfoEventArgs(workstationId, processId, displayName, programName, protocolVersion, address, certError, securityLevel));
        }
      
        private void NotifyViewerEnteredJoint(Int64 controlId, int typeFlags, Guid workstationId, Guid processId, String displayName, String authenticatedName, String protocol, String address)
        {
            ViewerEnteredJoint?.Invoke(this, new WireProtocolViewerEnteredJointArgs(controlId, typeFlags, workstationId, processId, displayName, authenticatedName, protocol, address));
        }

        private void NotifyViewerLeftJoint(Int64 controlId, int typeFlags, Guid workstationId, Guid processId, String displayName, String authenticatedName, String protocol, String address)
        {
            ViewerLeftJoint?.Invoke(this, new WireProtocolViewerLeftJointArgs(controlId, typeFlags, workstationId, processId, displayName, authenticatedName, protocol, address));
        }

        private void NotifyViewerEnteredJointGuid(Guid controlIdGuid, Guid workstationId, Guid processId, int typeFlags, String displayName, String authenticatedName, String protocol, String address)
        {
            ViewerEnteredJoint?.Invoke(this, new WireProtocolViewerEnteredJointArgs(controlIdGuid, workstationId, processId, typeFlags, displayName, authenticatedName, protocol, address));
        }

        private void NotifyViewerLeftJointGuid(Guid controlIdGuid, Guid workstationId, Guid processId, int typeFlags, String displayName, String authenticatedName, String protocol, String address)
        {
            ViewerLeftJoint?.Invoke(this, new WireProtocolViewerLeftJointArgs(controlIdGuid, workstationId, processId, typeFlags, displayName, authenticatedName, protocol, address));
        }

        void NotifyRequestAutocheckpoint(ushort idAlgorithm, uint minCheckpointBytes, uint maxCheckpointBytes, uint checkpointSeconds)
        {
            RequestAutocheckpoint?.Invoke(this, new WireProtocolRequestAutocheckpoint(idAlgorithm, minCheckpointBytes, maxCheckpointBytes, checkpointSeconds));
        }

        /// <summary>
        /// The event arguments are built only when there is a subscriber. When override is false,
        /// the single-argument constructor is used, and the other parameters are ignored.
        /// </summary>
        void NotifyRequestScreenparameters(bool overrideHostSettings, bool preferUserMode = false, int imageType = 0, int imageQuality = 0, int captureFreq = 0, int fgFreq=0, int bgFreq=0, int bandwidthLimit = 0)
        {
            if (RequestScreenParameters != null)
            {
                if (overrideHostSettings == true)
                    RequestScreenParameters(this, new WireProtocolScreenParameters(true, preferUserMode, imageType, imageQuality, captureFreq, fgFreq, bgFreq, bandwidthLimit));
                else
                    RequestScreenParameters(this, new WireProtocolScreenParameters(false));
            }
        }

        void NotifyRequestCommand(ASF_MED_REQ_COMMAND medReqCommand)
        {
            RequestCommand?.Invoke(this, new WireProtocolRequestCommand(medReqCommand));
        }

        void NotifyRestrictRights(uint rightsMask)
        {
            RestrictRights?.Invoke(this, new WireProtocolRestrictRights(rightsMask));
        }

        void NotifyRestrictRightsExtended(uint serviceRightsMask, uint adminRightsMask)
        {
            RestrictRightsExtended?.Invoke(this, new WireProtocolRestrictRightsExtended(serviceRightsMask, adminRightsMask));
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Sends, in order: VersionCheck with the interoperability ids, ACP 1252, the optional
        /// end-user address, ReqApplication, UserIdEx and the optional app reference. Then it marks
        /// the sequence as sent. Missing interoperability ids stop the sequence before anything is
        /// written. The rethrow lets ConnectTransportAsync raise Error and Disconnected.
        /// </summary>
        void SendAsfInitClientSequence()
        {
            try
            {
                if (InteroperabilityIds == null)
                {
                    Log.WriteError(LogLevel.Debug, "SendAsfInitClientSequence Interoperability Ids are not set.");
                    throw new AsfProtocolError("SendAsfInitClientSequence Interoperability Ids are not set.");
                }

                asfDataWriter.SendSysReqVersionCheck(InteroperabilityIds);
                asfDataWriter.SendSysFyiAcp((uint)ACP.Types.CODEPAGE.Acp1252);
                if (EnduserClientAddr != null & EnduserClientAddr != "")
                {
                    asfDataWriter.SendSysFyiEnduserClientAddr(EnduserClientAddr);
                }
                asfDataWriter.SendSysReqApplication(ApplicationName);
                asfDataWriter.SendSysFyiUserIdEx(Username, WorkstationId, ProcessId, ProgramName);
                if (!string.IsNullOrEmpty(AppReference))
                {
                    asfDataWriter.SendSysFyiAppReferenceValue(AppReference);
                }
                sentInitSequence = true;
                CheckForHandshakeComplete();
            }
            catch (Exception ex)
            {
                Log.WriteError(LogLevel.Debug, "OnTransportConnected Error sending init sequence: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends ACP 1252, UserIdEx without a program name, and the chosen version. For versions
        /// below 10, it also requests encryption when cryptography is set. It must run after
        /// asfProtocolVersionInUse is set, which is why it is called only from
        /// OnSysReqVersionCheck.
        /// </summary>
        void SendAsfInitServerSequence()
        {
            Log.WriteInfo(LogLevel.Debug, $"SendAsfInitServerSequence called");
            asfDataWriter.SendSysFyiAcp((uint)ACP.Types.CODEPAGE.Acp1252);
            asfDataWriter.SendSysFyiUserIdEx(Username, WorkstationId, ProcessId, null);
            asfDataWriter.SendSysFyiVersion(asfProtocolVersionInUse);
            if (asfProtocolVersionInUse < 10)
            {
                if (Cryptography != null)
                {
                    asfDataWriter.SendSysReqEncryption(true);
                }
            }
            sentInitSequence = true;
            CheckForHandshakeComplete();
        }

        /// <summary>
        /// A medium, once bound, stays bound until OnMediumStop clears it. For example, with a
        /// handler for medium A active, a SetCompression for medium B throws rather than switching
        /// handlers.
        /// </summary>
        IAsfMediumHandlerIncoming CurrentIncomingMediumHandler(MediumType medium)
        {
            // If there is no active medium, setup a handler for the specificed one.
            if (incomingMediumInfo.Handler == null)
            {
                if(IncomingMediumHandlers.ContainsKey(medium))
                {
                    incomingMediumInfo.Handler = IncomingMediumHandlers[medium];
                }
                else
                {
                    throw new AsfProtocolError($"No handler registered for medium type {medium}");
                }
            }
            // Otherwise, check the medium type specified matches the ongoing medium - if not then we cannot handle it.
            else if (incomingMediumInfo.Handler.IncomingMediumId != medium)
            {
                throw new AsfProtocolError($"Current incoming medium handler does not match expected {incomingMediumInfo.Handler.IncomingMediumId} <> {medium}");
            }

            return incomingMediumInfo.Handler;
        }
        #endregion

        #region Unused interfaces

        public void OnSysFyiApplications(ASF_FYI_APPLICATIONS applications)
        {
            Log.WriteInfo(LogLevel.Debug, "OnSysFyiApplications called");
        }

        public void OnMediumChange(ASF_MEDIUM_CHANGE medChange)
        {
            Log.WriteInfo(LogLevel.Debug, "OnMediumChange called");
        }

        public void OnMediumControlFyiMetadata(ASF_MED_FYI_METADATA metadata)
        {
            Log.WriteInfo(LogLevel.Debug, "OnMediumControlFyiMetadata called");
        }

        public void OnMediumControlFyiActualScreenParameters(ASF_MED_FYI_ACTUALSCREENPARAMETERS payload)
        {
            Log.WriteInfo(LogLevel.Debug, "OnMediumControlFyiActualScreenParameters called");
        }

        public void OnMediumControlFyiScreenResolution(ASF_MED_FYI_SCREENRESOLUTION screenRes)
        {
            Log.WriteInfo(LogLevel.Debug, "OnMediumControlFyiScreenResolution called");
        }

        public void OnMediumControlFyiScreenComplete(ASF_MED_FYI_SCREENCOMPLETE screenComplete)
        {
            Log.WriteInfo(LogLevel.Debug, "OnMediumControlFyiScreenComplete called");
        }

        /// <summary>
        /// True for every transport except WSS, SSL and DISK_READER. It reads the stored transport,
        /// so it needs Connect to have run.
        /// </summary>
        bool TransportNeedEncryption()
        {
            return (transport.TransportProtocol != TransportProtocols.WSS && transport.TransportProtocol != TransportProtocols.SSL && transport.TransportProtocol != TransportProtocols.DISK_READER);
        }
        #endregion

        #region Privite Properties
        /// <summary>
        /// Set only by Close, under closingSync. Init starts it as false, and it is read when
        /// choosing the disconnect code.
        /// </summary>
        bool IsClosing { get; set; }

        /// <summary>
        /// Used only by OnDataMessage to choose which exception to throw when data arrives with no
        /// incoming handler.
        /// </summary>
        bool ProtocolStateValidASF
        {
            get { return (gotSysFyiAcp && gotSysFyiUserId); }
        }

        /// <summary>
        /// Created on first use and wraps the shared Debug.Log with this instance. The bare Log
        /// calls in this class go through this property.
        /// </summary>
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

        #region Private Fields
        object closingSync = new object();
        /// <summary>
        /// Replaced on each Connect, so a cancellation from an earlier connection's error does not
        /// stop the new read loop.
        /// </summary>
        CancellationTokenSource transportCancellationToken = new CancellationTokenSource();
        //transport into
        ITransport transport;
        TransportProtocols transportProtocol;
        string transportDestination;
        int transportPort;
        ProxyCertError transportCertError = null;

        String applicationName = default;
        bool peerRequestsEncryption = false;

        AsfDataReader dataReader;
        /// <summary>
        /// Both info fields are structs held in fields, so assignments such as
        /// incomingMediumInfo.Handler = ... change the stored value in place. Copying one into a
        /// local and changing the copy would not update the field.
        /// </summary>
        IncomingMediumInfo incomingMediumInfo;
        OutgoingMediumInfo outgoingMediumInfo;
        Dictionary<MediumType, IAsfMediumHandlerIncoming> IncomingMediumHandlers;
        Dictionary<MediumType, IAsfMediumHandlerOutgoing> OutgoingMediumHandlers;
        /// <summary>
        /// Null until ConnectTransportAsync creates it, and replaced on every connection.
        /// </summary>
        IAsfDataWriter asfDataWriter;

        Guid processId = default;
        Guid peerWorkstationId = default;
        Guid peerProcessId = default;
        String peerProgramName = default;
        String peerUserDisplayName = default;
        uint peerANSICodePage = default;
        long activeId = default;
        Guid activeIdGuid = default;
        bool activeIdIsGuid = false;
        /// <summary>
        /// Set by OnSysReqVersionCheck on a server and by OnSysFyiVersion on a client. It is
        /// reported in PeerInfoAvailable and decides between the TLS path and the encryption
        /// request.
        /// </summary>
        UInt16 asfProtocolVersionInUse = default;
        PeerConnection peerConnectionInfo;
        ProxyCertError acceptedCertError;

        ushort[] interoperabilityIds;

        bool errorState = false;
        /// <summary>
        /// Zero means no error code has been received from the peer; any other value replaces
        /// CONNECTION_CLOSED in Disconnected.
        /// </summary>
        int fyiErrorCode = 0;
        bool gotSysFyiAcp = false;
        bool gotSysFyiVersion = false;
        bool gotSysReqVersionCheck = false;
        bool gotSysReqApplication = false;
        bool gotSysFyiUserId = false;
        bool gotSysFyiUserIdEx = false;
        bool sentInitSequence = false;
        /// <summary>
        /// Set when the negotiated version and the transport call for TLS. While this is true and
        /// upgradeToTLSCompleted is false, CheckForHandshakeComplete does nothing, and any other
        /// TLS message is a protocol error.
        /// </summary>
        bool needUpgradeToTLS = false;
        bool upgradeToTLSCompleted = false;
        object handshakeSync = new object();
        bool handshakeCompleted = false;
        /// <summary>
        /// handshakeCompleted is set when the decision is made, and this one only after the events
        /// have been raised. A MEDIUM_REQ_START that arrives between the two is left for
        /// CheckForHandshakeComplete to start.
        /// </summary>
        bool handshakeCompleteEventFired = false;

        /// <summary>
        /// The last MEDIUM_REQ_START that has not been started yet. Only its medium and protocol
        /// version are kept, so a later request overwrites an earlier pending one.
        /// </summary>
        bool gotMediumControlReqStart = false;
        MediumType mediumForControlReqStart;
        int protocolVersionForControlReqStart;

        /// <summary>
        /// Set by UpgradeToTLS, then read by the read loop when it switches streams and by the
        /// security-level lookup.
        /// </summary>
        Stream sslStream;
        ITlsUpgradeProvider tlsUpgradeProvider = null;
        /// <summary>
        /// Set when UpgradeToTLS produces a stream, and cleared by the read loop once it has
        /// switched to that stream.
        /// </summary>
        bool exchangeOrginalTransportStreamForSslStream = false;

        InstanceLogger instanceLogger;
        #endregion

        #region Static
        /// <summary>
        /// Created once for the class, so it is the same across all instances and connections in
        /// the process.
        /// </summary>
        static Guid ProcessWideProcessId = Guid.NewGuid();
        #endregion

        #region Structures
        struct IncomingMediumInfo
        {
            public IAsfMediumHandlerIncoming Handler;
        }

        /// <summary>
        /// Holds the active outgoing handler, the stream the pump reads from, and the pump's
        /// buffer; StartOutgoingStream replaces all three together.
        /// </summary>
        struct OutgoingMediumInfo
        {
            public IAsfMediumHandlerOutgoing Handler;
            public Stream DataStream;
            public byte[] Buffer;
        }
        #endregion
    }
}
