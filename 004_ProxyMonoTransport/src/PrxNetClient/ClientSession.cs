/*
 * Manages one client connection through a sequence of session states. Connect stores the
 * connection parameters, and InternalConnect creates a transport and a WireProtocolAsf, subscribes
 * this class's handlers to the wire protocol's events, and registers a connection negotiator and
 * the application's medium handlers. When the handshake completes, negotiation starts. The
 * negotiator's credential results and stop callbacks then decide whether ConnectSucceeded fires or
 * a failure exception is stored until the disconnect arrives. Wire errors, FYI error codes and
 * disconnects become ConnectFailed, GeneralFailureError or Disconnected, depending on isConnected,
 * closeRequested and the current state; other wire events go to the application or are raised
 * again as this class's events. SetApplication must be called before Connect, because creating the
 * negotiator reads application.TargetItemType.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.PrxNetClient {
	public class ClientSession {

		/// <summary>
		/// Last state written by UpdateSessionState. NotifyDisconnected reads it to choose between
		/// raising Disconnected and reporting a connection failure.
		/// </summary>
		private SessionState currentState;
		/// <summary>
		/// Set by the negotiator's credential callbacks and checked once the negotiator's incoming
		/// handler stops, which is when the connection outcome is decided.
		/// </summary>
		private bool credentialsAccepted;
		/// <summary>
		/// Error code from the last credential denial. A value of zero is replaced by a fixed
		/// default code when the denial exception is built.
		/// </summary>
		private int credentialsError;
		/// <summary>
		/// Taken from a credential denial and passed to subscribers inside the ConnectFailed event
		/// arguments, together with pimSignonInfo.
		/// </summary>
		private string supportedAuthMethods;
		private Dictionary<string, string> pimSignonInfo;

		public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
		public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
		/// <summary>
		/// Raised at most once per ClientSession instance, because NotifyConnectFailed sets
		/// firedConnectFailed and nothing in this class clears it afterwards.
		/// </summary>
		public event EventHandler<ErrorEventArgs> ConnectFailed;
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler<DisconnectedEventArgs> Disconnected;
		public event EventHandler<PeerInfoEventArgs> PeerInfoAvailable;
		public event EventHandler<WireProtocolFyiVersionDetailEventArgs> FyiVersionDetail;
		public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
		public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
		public event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
		public event EventHandler<WireProtocolRestrictRights> RestrictRights;
		public event EventHandler<WireProtocolRestrictRightsExtended> RestrictRightsExtended;
		public event EventHandler<WireProtocolRequestCommand> RequestCommand;
		public event EventHandler<ErrorEventArgs> FyiNonFatalError;
		public event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
		public event EventHandler<WireProtocolPauseTime> RequestPauseTime;
		public event EventHandler<WireProtocolResumeTime> RequestResumeTime;
		public event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;

		/// <summary>
		/// value and both of its medium handlers must be non-null, since their ids are read in the
		/// log call before anything is stored. The cached ids are used in log messages, and
		/// applicationIsViewer controls whether viewer-only wire events are passed on through a
		/// cast to IAsfApplicationViewer.
		/// </summary>
		public void SetApplication(IAsfApplication value) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "SetApplication(Application: Incoming media: {0}, Outgoing media: {1}", value.MediumHandlerIncoming.IncomingMediumId, value.MediumHandlerOutgoing.OutgoingMediumId);
			this.application = value;
			this.incomingMedium = value.MediumHandlerIncoming;
			this.incomingMediumId = this.incomingMedium.IncomingMediumId;
			this.outgoingMedium = value.MediumHandlerOutgoing;
			this.outgoingMediumId = this.outgoingMedium.OutgoingMediumId;
			
			this.applicationIsViewer = (this.application.SupportsViewer());
		}

		/// <summary>
		/// Must be called before Connect for the value to reach the negotiator, which receives
		/// Cryptography in its constructor. The wire protocol receives it after credentials are
		/// accepted, and outgoing encryption is enabled once the negotiator's outgoing handler
		/// stops.
		/// </summary>
		public void SetCryptography(ICryptoV6 value) {
			this.Cryptography = value;
		}

		/// <summary>
		/// Guards the wireProtocol field so that Close takes a consistent snapshot while
		/// OnWireDisconnected clears it.
		/// </summary>
		protected object protocolLock = new object();
		protected ITransport transport;
		protected IWireProtocol wireProtocol;
		protected ConnectionNegotiatorMediumHandler connectionNegotiator;
		protected IAsfMediumHandlerIncoming incomingMedium;
		protected Asf.MediumType incomingMediumId;
		protected IAsfMediumHandlerOutgoing outgoingMedium;
		protected Asf.MediumType outgoingMediumId;

		private IAsfApplication application;
		private bool applicationIsViewer;
		/// <summary>
		/// A failure recorded before the link drops. NotifyDisconnected reports it through
		/// ConnectFailed, and InternalConnect clears it at the start of each attempt.
		/// </summary>
		private Exception exceptionOnDisconnect = null;
		/// <summary>
		/// Guard used by NotifyConnectFailed so that a failure reported early, for example by
		/// OnWireError or the test-connection path, is not reported a second time at disconnect.
		/// </summary>
		private bool firedConnectFailed = false;
		private bool isConnected;
		private string destinationAddress;
		private int port;
		private string username = "";
		private string password = "";
		private string applicationName;
		private string protocolName;
		private string appReference;
		/// <summary>
		/// Nothing in this class assigns a value other than null, so the wire protocol always gets
		/// WorkstationConfig's workstation id.
		/// </summary>
		private Guid? workstationID = null;
		private ProxyCertError certError;

		public Guid? AppSpecificProcessId { get; private set; }

		public IAuthenticationProxy AuthProxy { get; private set; }

		public ICryptoV6 Cryptography { get; private set; }

		public bool IsReverseConnection { get; private set; }

		public string ReverseConnId { get; private set; }

		/// <summary>
		/// Set when a wire error before connection has already fired ConnectFailed, so that
		/// OnWireDisconnected does not report the following disconnect as well. Connect resets it.
		/// </summary>
		private bool suppressDisconnect;
		/// <summary>
		/// Set by Close. In NotifyDisconnected it makes the disconnect raise Disconnected rather
		/// than ConnectFailed, whatever the current state.
		/// </summary>
		private bool closeRequested;
		/// <summary>
		/// False only for the DISK_READER protocol. In that case no negotiator is registered, and
		/// handshake completion alone marks the session as connected.
		/// </summary>
		private bool useConnectionNegotiator;
		private InstanceLogger instanceLogger;

		public ClientSession(Guid? optionalAppSpecificProcessId = null) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "ClientSession Called");
			this.AppSpecificProcessId = optionalAppSpecificProcessId;
			this.transport = null;
			this.wireProtocol = null;
			this.incomingMedium = null;
			this.outgoingMedium = null;
			this.incomingMediumId = Asf.MediumType.MEDIUM_NONE;
			this.outgoingMediumId = Asf.MediumType.MEDIUM_NONE;
			this.credentialsAccepted = false;
			this.credentialsError = 0;
			this.supportedAuthMethods = null;
			this.pimSignonInfo = null;
			this.application = null;
			this.isConnected = false;
			this.AuthProxy = null;
			this.Cryptography = null;
			this.IsReverseConnection = false;
			this.ReverseConnId = "";
			this.suppressDisconnect = false;
			this.closeRequested = false;
			this.firedConnectFailed = false;
			this.useConnectionNegotiator = true;
			this.UpdateSessionState(SessionState.Idle);
		}

		/// <summary>
		/// Copied onto the transport in CreateTransport, so it must be set before Connect to take
		/// effect.
		/// </summary>
		public bool AllowUntrustedCertificate { get; set; }

		/// <summary>
		/// Reads through the wire protocol, which is null before the first Connect and again after
		/// OnWireDisconnected runs.
		/// </summary>
		public long ActiveId
		{
			get
			{
				return this.wireProtocol.ActiveId;
			}
		}

		public Guid ActiveIdGuid
		{
			get
			{
				return this.wireProtocol.ActiveIdGuid;
			}
		}

		/// <summary>
		/// This property and ProgramName, EnduserClientAddr and NetworkName are copied onto a new
		/// wire protocol when it is created, so changes take effect only on the next Connect.
		/// </summary>
		public UInt16[] InteroperabilityIds { get; set; }

		public string ProgramName { get; set; }

		public string EnduserClientAddr { get; set; }
		public string NetworkName { get; set; }

		/// <summary>
		/// Runs the setup synchronously. Errors while creating the transport or wire protocol, or
		/// an unusable address, are thrown to the caller, while the result of the connection itself
		/// arrives later through the events. The username and password go to the negotiator, not to
		/// the wire protocol's Username.
		/// </summary>
		public void Connect(string protocolName, string destAddress, Int32 port, string username, string password, string applicationName, string appReference, ProxyCertError certError=null) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "Connect ProtocolName: {0}, Destination: {1}, Port: {2}, Username: {3}, ApplicationName: {4}, AppReference: {5}", protocolName, destAddress, port, username, applicationName, appReference);
			if (certError != null) {
				Log.WriteInfo(LogContexts.SessionCert, "Connect Certificate Name: {0}, Error: 0x{1:x8}, Action: {2}", (certError.Cert != null) ? certError.Cert.Name : "<none>", certError.Error, certError.Action);
			}

			this.isConnected = false;
			this.protocolName = protocolName;
			this.destinationAddress = destAddress;
			this.port = port;
			this.username = username;
			this.password = password;
			this.applicationName = applicationName;
			this.appReference = appReference;
			this.certError = certError;
			this.suppressDisconnect = false;
			this.InternalConnect();
		}

		/// <summary>
		/// The wire protocol is snapshotted under the lock and used outside it. A graceful close
		/// first asks the peer to stop the medium, while terminate, or sendStopCommand set to
		/// false, skips that request. The resulting disconnect is reported through
		/// OnWireDisconnected. If no wire protocol exists, only closeRequested changes.
		/// </summary>
		public virtual void Close(bool terminate = false, bool sendStopCommand = true) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "Close(Terminate: {0}) called", terminate);
			this.closeRequested = true; // Suppress expected Disconnect event
			IWireProtocol wireProtocol = null;
			lock (this.protocolLock) {
				wireProtocol = this.wireProtocol;
			}
			if (wireProtocol != null) {
				if (!terminate && sendStopCommand) {
					wireProtocol.SendMediumControlReqStop();
				}
				wireProtocol.Close(terminate);
			}
		}

		/// <summary>
		/// Case-insensitive, ordinal comparison of appReference against the marker string. A null
		/// appReference never matches.
		/// </summary>
		private bool ThisIsTestConnection {
			get {
				return string.Compare(this.appReference, "[<TestConnection>]", StringComparison.OrdinalIgnoreCase) == 0;
			}
		}

		/// <summary>
		/// The transport is obtained from the TransportManager singleton for the parsed protocol,
		/// and the certificate setting is copied onto it.
		/// </summary>
		protected void CreateTransport(TransportProtocols protocolType) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "CreateTransport Protocol: {0}", protocolType);
			this.transport = TransportManager.Instance.GetTransportForProtocol(protocolType);
			this.transport.AllowUntrustedCertificate = this.AllowUntrustedCertificate;
		}

		/// <summary>
		/// Creates the wire protocol and negotiator first, because the properties and registrations
		/// that follow need both objects to exist. On the wire, Username is NetworkName when set
		/// and otherwise the current platform user name. When the negotiator is in use, it is
		/// registered before the application's handlers.
		/// </summary>
		protected void CreateClientWireProtocol() {
			this.CreateWireProtocolAndConnectionNeg(isReverseConnection: false, isServer: false);

			this.wireProtocol.ApplicationName = this.applicationName;
			this.wireProtocol.AppReference = this.appReference;
			this.wireProtocol.WorkstationId = this.workstationID ?? WorkstationConfig.Instance.WorkstationId;
			this.wireProtocol.Username = this.NetworkName ?? Mono.Utility.PrxPlatformInfo.Global.Handler.CurrentUsername;
			this.wireProtocol.ProgramName = this.ProgramName;
			this.wireProtocol.InteroperabilityIds = this.InteroperabilityIds;
			this.wireProtocol.EnduserClientAddr = this.EnduserClientAddr;

			Log.WriteInfo(LogContexts.PrxNetProtocol, "CreateClientWireProtocol WorkstationId: {0}, ProgramName: {1}, Username: {2}", this.wireProtocol.WorkstationId, this.wireProtocol.ProgramName, this.wireProtocol.Username);

			if (useConnectionNegotiator) {
				this.wireProtocol.RegisterIncomingMediumHandler(this.connectionNegotiator);
				this.wireProtocol.RegisterOutgoingMediumHandler(this.connectionNegotiator);
				// The credentials passed to Connect go only to the negotiator, which checks them
				// during negotiation.
				this.connectionNegotiator.Username = this.username;
				this.connectionNegotiator.Password = this.password;
			}

			if (this.incomingMedium != null) {
				this.wireProtocol.RegisterIncomingMediumHandler(this.incomingMedium);
			}

			if (this.outgoingMedium != null) {
				this.wireProtocol.RegisterOutgoingMediumHandler(this.outgoingMedium);
			}
		}

		/// <summary>
		/// Unlike the forward path, this always registers the negotiator, whatever
		/// useConnectionNegotiator says. Username falls back to the machine name rather than the
		/// user name, and ProgramName and EnduserClientAddr are not set.
		/// </summary>
		protected void CreateReverseConnectionWireProtocol() {
			CreateWireProtocolAndConnectionNeg(isReverseConnection: true, isServer: false);

			this.wireProtocol.ApplicationName = this.applicationName;
			this.wireProtocol.AppReference = this.appReference;
			this.wireProtocol.WorkstationId = this.workstationID ?? WorkstationConfig.Instance.WorkstationId;
			this.wireProtocol.Username = this.NetworkName ?? Mono.Utility.PrxPlatformInfo.Global.Handler.MachineName;
			this.wireProtocol.InteroperabilityIds = this.InteroperabilityIds;

			Log.WriteInfo(LogContexts.PrxNetProtocol, "CreateReverseConnectionWireProtocol WorkstationId: {0}, Username: {1}", this.wireProtocol.WorkstationId, this.wireProtocol.Username);

			this.wireProtocol.RegisterIncomingMediumHandler(this.connectionNegotiator);
			this.wireProtocol.RegisterOutgoingMediumHandler(this.connectionNegotiator);

			if (this.incomingMedium != null) {
				this.wireProtocol.RegisterIncomingMediumHandler(this.incomingMedium);
			}

			if (this.outgoingMedium != null) {
				this.wireProtocol.RegisterOutgoingMediumHandler(this.outgoingMedium);
			}
		}

		/// <summary>
		/// Reads the medium handlers again from the application and registers them on the existing
		/// wire protocol, so both application and wireProtocol must already be set. The log line
		/// shows the ids from before the refresh.
		/// </summary>
		public void FinalizeServerWireProtocol() {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "FinalizeServerWireProtocol incomingMediumId: {0}, outgoingMediumId: {1}", this.incomingMediumId, this.outgoingMediumId);
			this.incomingMedium = this.application.MediumHandlerIncoming;
			this.incomingMediumId = this.incomingMedium.IncomingMediumId;
			this.outgoingMedium = this.application.MediumHandlerOutgoing;
			this.outgoingMediumId = this.outgoingMedium.OutgoingMediumId;

			if (this.incomingMedium != null) {
				this.wireProtocol.RegisterIncomingMediumHandler(this.incomingMedium);
			}

			if (this.outgoingMedium != null) {
				this.wireProtocol.RegisterOutgoingMediumHandler(this.outgoingMedium);
			}
		}

		/// <summary>
		/// Each call builds a fresh wire protocol and negotiator and subscribes every handler in
		/// this class. The negotiator is given AuthProxy, Cryptography and the application's target
		/// item, so SetApplication must have been called first.
		/// </summary>
		protected void CreateWireProtocolAndConnectionNeg(bool isReverseConnection, bool isServer) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "CreateWireProtocolAndConnectionNeg isReverseConnection: {0}, isServer: {1}", isReverseConnection, isServer);

			this.wireProtocol = new WireProtocolAsf(isServer, this.AppSpecificProcessId);
			this.wireProtocol.HandshakeComplete += this.OnWireHandshakeComplete;
			this.wireProtocol.ConnectProgress += this.OnWireConnectProgress;
			this.wireProtocol.Error += this.OnWireError;
			this.wireProtocol.SysFyiErrorCode += this.OnWireProtocolSysFyiErrorCode;
			this.wireProtocol.Disconnected += this.OnWireDisconnected;
			this.wireProtocol.ReqApplication += this.OnReqApplication;
			this.wireProtocol.PeerAppSinkAttached += this.OnWirePeerAppSinkAttached;
			this.wireProtocol.SysFyiAppOptions += this.OnWireProtocolSysFyiAppOptions;
			this.wireProtocol.SysReqAppOptions += this.OnWireProtocolSysReqAppOptions;
			this.wireProtocol.AsfTick += this.OnWireProtocolAsfTick;
			this.wireProtocol.AsfTime += this.OnWireProtocolAsfTime;
			this.wireProtocol.FyiEndOfSession += this.OnWireProtocolFyiEndOfSession;
			this.wireProtocol.FyiSessionLength += this.OnWireProtocolFyiSessionLength;
			this.wireProtocol.FyiMedControlId += this.OnWireProtocolFyiMedControlId;
			this.wireProtocol.FyiShowMessage += this.OnWireProtocolFyiShowMessage;
			this.wireProtocol.SysFyiNonFatalError += this.OnWireProtocolFyiNonFatalError;
			this.wireProtocol.FyiTrialInformation += OnWireProtocolFyiTrialInformation;
			this.wireProtocol.SetEncryption += this.OnSetEncryption;
			this.wireProtocol.ReqEncryption += this.OnReqEncryption;
			this.wireProtocol.PeerInfoAvailable += this.OnPeerInfoAvailable;
			this.wireProtocol.ViewerEnteredJoint += this.OnViewerEnteredJoint;
			this.wireProtocol.ViewerLeftJoint += this.OnViewerLeftJoint;
			this.wireProtocol.RequestAutocheckpoint += this.OnRequestAutocheckpoint;
			this.wireProtocol.RequestPauseTime += this.OnRequestPauseTime;
			this.wireProtocol.RequestResumeTime += this.OnRequestResumeTime;
			this.wireProtocol.RequestScreenParameters += this.OnRequestScreenParameters;
			this.wireProtocol.FyiVersionDetail += this.OnWireProtocolFyiVersionDetail;
			this.wireProtocol.RestrictRights += this.OnWireProtocolRestrictRights;
			this.wireProtocol.RestrictRightsExtended += this.OnWireProtocolRestrictRightsExtended;
			this.wireProtocol.RequestCommand += this.OnWireProtocolRequestCommand;

			connectionNegotiator = new ConnectionNegotiatorMediumHandler(isServer, isReverseConnection, AuthProxy, Cryptography, application.TargetItemType, application.TargetItem);
			connectionNegotiator.CredentialsAccepted += this.OnConnectionNegotiatorCredentialsAccepted;
			connectionNegotiator.CredentialsDenied += this.OnConnectionNegotiatorCredentialsDenied;
			connectionNegotiator.MediumHandlerOutgoingStopped += this.OnConnectionNegotiatorMediumHandlerOutgoingStopped;
			connectionNegotiator.MediumHandlerIncomingStopped += this.OnConnectionNegotiatorMediumHandlerIncomingStopped;
			connectionNegotiator.ServerFailure += this.OnConnectionNegotiatorServerFailure;
		}

		/// <summary>
		/// Stores the denial details for the ConnectFailed arguments but does not report yet. The
		/// outcome is decided when the negotiator's incoming handler stops.
		/// </summary>
		private void OnConnectionNegotiatorCredentialsDenied(object sender, ConnectionNegotiatorMediumHandler.CredentialsDeniedEventArgs e)
		{
			Log.WriteError(LogContexts.PrxNetProtocol, "OnConnectionNegotiatorCredentialsDenied Called");
			this.credentialsAccepted = false;
			this.credentialsError = e.ErrorCode;
			this.supportedAuthMethods = e.SupportedAuthMethods;
			this.pimSignonInfo = e.PIMSignonInfo;
			this.UpdateSessionState(SessionState.ExpectConnectionNegotiatorCompletion);
		}

		/// <summary>
		/// Hands the cryptography to the wire protocol as soon as credentials pass. Outgoing
		/// encryption is switched on separately in
		/// OnConnectionNegotiatorMediumHandlerOutgoingStopped.
		/// </summary>
		private void OnConnectionNegotiatorCredentialsAccepted(object sender) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnConnectionNegotiatorCredentialsAccepted Called");
			this.credentialsAccepted = true;
			this.UpdateSessionState(SessionState.ExpectConnectionNegotiatorCompletion);

			if (this.Cryptography != null) {
				this.wireProtocol.SetCryptography(this.Cryptography);
			}
		}

		/// <summary>
		/// Marks the end of negotiation and drops the negotiator reference. If credentials were
		/// accepted, the session becomes Connected and ConnectSucceeded fires. Otherwise a
		/// CredentialsDeniedException is recorded, unless an earlier failure is already stored, and
		/// it is reported when the link drops. For example, a denial carrying ErrorCode 0 produces
		/// the exception with the fixed default code.
		/// </summary>
		private void OnConnectionNegotiatorMediumHandlerIncomingStopped(IAsfMediumHandlerIncoming sender)
		{
			Log.WriteInfo(LogContexts.PrxNetProtocol|LogContexts.PrxOptionsProc, "OnConnectionNegotiatorMediumHandlerIncomingStopped Called");
			this.connectionNegotiator = null;

			if (this.credentialsAccepted) {
				this.isConnected = true;
				this.UpdateSessionState(SessionState.Connected);
				this.NotifyConnectSucceeded();
			} else {
				if (this.exceptionOnDisconnect == null) {
					this.exceptionOnDisconnect = new CredentialsDeniedException(this.credentialsError == 0 ? unchecked((int)0xC004C00A) : this.credentialsError);
					this.UpdateSessionState(SessionState.ExpectDisconnectAsConnectionFailure);
				}
			}
		}

		/// <summary>
		/// Outgoing encryption is enabled only after the negotiator stops sending, and only when
		/// cryptography was supplied.
		/// </summary>
		private void OnConnectionNegotiatorMediumHandlerOutgoingStopped(IAsfMediumHandlerOutgoing sender)
		{
			Log.WriteInfo(LogContexts.PrxNetProtocol|LogContexts.PrxOptionsProc, "OnConnectionNegotiatorMediumHandlerOutgoingStopped Called");
			if (this.Cryptography != null) {
				this.wireProtocol.EnableOutgoingEncryption();
			}
		}

		/// <summary>
		/// Overwrites any failure recorded earlier, so the server's exception is the one reported
		/// at disconnect.
		/// </summary>
		private void OnConnectionNegotiatorServerFailure(object sender, ConnectionNegotiatorMediumHandler.ErrorEventArgs e) {
			this.exceptionOnDisconnect = e.Exception;
			this.UpdateSessionState(SessionState.ExpectDisconnectAsConnectionFailure);
		}

		/// <summary>
		/// Passed to the application only when one has been set; otherwise the event is logged and
		/// dropped. The three handlers that follow work the same way.
		/// </summary>
		protected void OnWirePeerAppSinkAttached(object sender, WireProtocolPeerAppSinkAttachedEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWirePeerAppSinkAttached Peer application: {0}", e.PeerApplication);
			if (this.application != null) {
				Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWirePeerAppSinkAttached Notifying application");
				this.application.PeerSinkAttached(e.PeerApplication);
			}
		}

		protected void OnReqApplication(object sender, WireProtocolReqApplicationEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnReqApplication Application: {0}", e.Application);
			if (this.application != null) {
				this.application.PeerRequestedApplication(e.Application);
			}
		}

		protected void OnWireProtocolSysReqAppOptions(object sender, Asf.ASF_SYS_REQ_APPOPTIONS e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolSysReqAppOptions Options: {0}", e.rawData);
			if (this.application != null) {
				this.application.ProcessApplicationOptionsRequest(e);
			}
		}

		protected void OnWireProtocolSysFyiAppOptions(object sender, Asf.ASF_FYI_APPOPTIONS e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolSysFyiAppOptions Options: {0}", e.rawData);
			if (this.application != null) {
				this.application.ProcessApplicationOptions(e);

			}
		}

		/// <summary>
		/// Moves to waiting for credentials and then takes one of three branches. A test connection
		/// refuses to proceed, the normal case starts the negotiator, and DISK_READER sessions are
		/// marked connected at once.
		/// </summary>
		protected void OnWireHandshakeComplete(object sender, WireProtocolHandshakeCompleteEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireHandshakeComplete Called");
			this.UpdateSessionState(SessionState.ExpectConnectionNegotiatorCredentialsNotification);
			this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_AUTHENTICATING);

			// The reverse connection id is sent only when reverse mode is on and the id is
			// non-empty.
			if (this.IsReverseConnection && this.ReverseConnId.Length > 0) {
				this.wireProtocol.SendRevConnectId(this.ReverseConnId);
			}

			// ConnectFailed fires here right away. When the peer then disconnects, the state
			// ExpectDisconnectAsConnectionFailure routes the disconnect to NotifyConnectFailed,
			// where firedConnectFailed prevents a second report.
			if (this.ThisIsTestConnection) {
				// The test connection will send cred info but we do not want to supply creds 
				// to the peer so shut down gracefully.
				this.wireProtocol.SendSysFyiErrorCode(unchecked((int)0xC004C06E));
				this.exceptionOnDisconnect = new FyiErrorException(unchecked((int)0xC004C06E));
				this.UpdateSessionState(SessionState.ExpectDisconnectAsConnectionFailure);
				this.NotifyConnectFailed(this.exceptionOnDisconnect);
			} else if (this.useConnectionNegotiator) {
				this.connectionNegotiator.Start();
			} else {
				// no connection negotiator in use - claim success and go forward
				this.isConnected = true;
				this.UpdateSessionState(SessionState.Connected);
				this.NotifyConnectSucceeded();
			}
		}

		protected void OnWireConnectProgress(object sender, WireProtocolConnectProgressEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireConnectProgress Progress: {0}", e.Progress);
			this.NotifyConnectionProgress(e.Progress);
		}

		/// <summary>
		/// After connection the error is reported as GeneralFailureError. Before connection it is
		/// reported as ConnectFailed, and suppressDisconnect stops the disconnect that follows from
		/// producing another report.
		/// </summary>
		protected void OnWireError(object sender, WireProtocolErrorEventArgs e) {
			Log.WriteError(LogContexts.PrxNetProtocol, "OnWireError Error: {0}", e.Exception.Message);
			if (this.isConnected) {
				this.NotifyGeneralFailureError(e.Exception);
			} else {
				this.suppressDisconnect = true;
				this.NotifyConnectFailed(e.Exception);
			}
			this.UpdateSessionState(SessionState.ExpectDisconnect);
		}

		/// <summary>
		/// Two codes map to AccessDeniedException and every other code to FyiErrorException. When
		/// connected, the error is reported immediately; otherwise it is stored and reported as
		/// ConnectFailed once the disconnect arrives.
		/// </summary>
		protected void OnWireProtocolSysFyiErrorCode(object sender, WireProtocolFyiErrorCodeEventArgs e) {
			Log.WriteError(LogContexts.PrxNetProtocol, "OnWireProtocolSysFyiErrorCode Error code: 0x{0:x8}", e.ErrorCode);
			if (this.isConnected) {
				if (e.ErrorCode == unchecked((int)0xC004C01C) || e.ErrorCode == unchecked((int)HResult.E_ACCESSDENIED)) {
					this.NotifyGeneralFailureError(new AccessDeniedException(e.ErrorCode));
				} else {
					this.NotifyGeneralFailureError(new FyiErrorException(e.ErrorCode));
				}
			} else {
				if (e.ErrorCode == unchecked((int)0xC004C01C) || e.ErrorCode == unchecked((int)HResult.E_ACCESSDENIED)) {
					this.exceptionOnDisconnect = new AccessDeniedException(e.ErrorCode);
				} else {
					this.exceptionOnDisconnect = new FyiErrorException(e.ErrorCode);
				}
				this.UpdateSessionState(SessionState.ExpectDisconnectAsConnectionFailure);
			}
		}

		/// <summary>
		/// Clears the wire protocol under the lock first, so a concurrent Close cannot use it. It
		/// then closes the transport, treating an already-closed transport as fine, and releases
		/// the handlers. NotifyDisconnected runs before the state returns to Idle because it reads
		/// currentState to choose its event.
		/// </summary>
		protected void OnWireDisconnected(object sender, WireProtocolDisconnectedEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireDisconnected Called");
			lock (this.protocolLock) {
				this.wireProtocol = null;
			}

			try {
				this.transport.Close(false);
			} catch (TransportClosedException) {
				// Ignore, might have already been closed
			}
			this.transport = null;
			this.incomingMedium = null;
			this.outgoingMedium = null;

			if (!this.suppressDisconnect) {
				this.NotifyDisconnected(e.HResult);
			}
			this.UpdateSessionState(SessionState.Idle);
		}

		/// <summary>
		/// Session length, end of session, time and tick are passed on only when the application
		/// reported viewer support in SetApplication; otherwise they are dropped.
		/// </summary>
		protected void OnWireProtocolFyiSessionLength(object sender, WireProtocolFyiSessionLengthEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiSessionLength Session length: {0}", e.SessionLength);
			if (this.application != null && this.applicationIsViewer) {
				((IAsfApplicationViewer)this.application).ProcessSessionLength(e.SessionLength);
			}
		}

		protected void OnWireProtocolFyiEndOfSession(object sender, EventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiEndOfSession Called");
			if (this.application != null && this.applicationIsViewer) {
				((IAsfApplicationViewer)this.application).ProcessEndOfSession();
			}
		}

		protected void OnWireProtocolAsfTime(object sender, WireProtocolTimeEventArgs e) {
			Log.WriteDebug(LogContexts.PrxNetProtocol, "OnWireProtocolAsfTime Time: {0}ms", e.Milliseconds);
			if (this.application != null && this.applicationIsViewer) {
				((IAsfApplicationViewer)this.application).ProcessTime(e.Milliseconds);
			}
		}

		protected void OnWireProtocolAsfTick(object sender, WireProtocolTickEventArgs e) {
			if (this.application != null && this.applicationIsViewer) {
				((IAsfApplicationViewer)this.application).ProcessTick(e.DeltaHundreths);
			}
		}

		/// <summary>
		/// The control id goes to a viewer application as either a GUID or a numeric id, and it is
		/// then raised as FyiMedControlId whether or not an application is set.
		/// </summary>
		protected void OnWireProtocolFyiMedControlId(object sender, WireProtocolFyiControlIdEventArgs e) {
			if (e.IsGuid) {
				Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiMedControlId GUID: {0}", e.ControlIdGuid);
			} else {
				Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiMedControlId Id: {0}", e.ControlId);
			}
			if (this.application != null && this.applicationIsViewer) {
				var v = ((IAsfApplicationViewer)this.application);
				if (e.IsGuid) {
					v.ProcessControlId(e.ControlIdGuid);
				} else {
					v.ProcessControlId(e.ControlId);
				}
			}
			this.FyiMedControlId?.Invoke(this, e);
		}

		protected void OnWireProtocolFyiShowMessage(object sender, WireProtocolFyiShowMessageEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiShowMessage Message: {0}", e.Message);
			if (this.application != null) {
				this.application.ShowHostMessage(e.Info, e.Count, e.Message);
			}
		}

		/// <summary>
		/// Product type 1 maps to Host and 2 to Gateway. Any other value is logged as an error, and
		/// the application is not called.
		/// </summary>
		protected void OnWireProtocolFyiTrialInformation(object sender, WireProtocolFyiTrialInformationEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolFyiTrialInformation ProductType: {0}, TrialExpirationDate: {1}", e.ProductType, e.TrialExpirationDate);
			if (this.application != null) {
				ProductTypeEnum product;
				if (e.ProductType == 0x01) {
					product = ProductTypeEnum.Host;
				} else if (e.ProductType == 0x02) {
					product = ProductTypeEnum.Gateway;
				} else {
					Log.WriteError(LogContexts.PrxNetProtocol, "OnWireProtocolFyiTrialInformation Received trial information for unknown product type");
					return;
				}
				this.application.ProcessTrialInformation(e.TrialExpirationDate, product);
			}
		}

		private void OnWireProtocolFyiVersionDetail(object sender, WireProtocolFyiVersionDetailEventArgs e) {
			this.NotifySysFyiVersionDetail(e.PlatformId, e.ProductId, e.SoftwareVersion);
		}

		private void OnWireProtocolRestrictRights(object sender, WireProtocolRestrictRights e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolRestrictRights medium: {0}, rights mask: {1}", this.incomingMediumId, e.RightsMask);
			this.NotifyRestrictRights(e.RightsMask);
		}

		private void OnWireProtocolRestrictRightsExtended(object sender, WireProtocolRestrictRightsExtended e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolRestrictRightsExtended medium: {0}, rights mask: {1}, extended rights mask: {2}", this.incomingMediumId, e.ServiceRightsMask, e.AdminRightsMask);
			this.NotifyRestrictRightsExtended(e.ServiceRightsMask, e.AdminRightsMask);
		}

		private void OnWireProtocolRequestCommand(object sender, WireProtocolRequestCommand e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnWireProtocolRequestCommand medium: {0}, command: {1}", this.incomingMediumId, e.Request);
			this.NotifyRequestCommand(e);
		}

		/// <summary>
		/// Wraps the request type and error code in an exception, so subscribers get it in the same
		/// ErrorEventArgs form used for other errors.
		/// </summary>
		private void OnWireProtocolFyiNonFatalError(object sender, WireProtocolFyiNonFatalErrorEventArgs e)
		{
			this.FyiNonFatalError?.Invoke(this, new ErrorEventArgs(new FyiNonFatalErrorException(e.RequestType, e.ErrorCode)));
		}

		/// <summary>
		/// Only logs; the encryption state is managed by the negotiator callbacks instead.
		/// </summary>
		protected void OnSetEncryption(object sender, WireProtocolEncryptionEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnSetEncryption Called");
		}

		protected void OnReqEncryption(object sender, WireProtocolEncryptionEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnReqEncryption Called");
		}

		/// <summary>
		/// The certificate name is logged only when both the accepted certificate error and its
		/// certificate exist. Every field is passed on to PeerInfoAvailable.
		/// </summary>
		protected void OnPeerInfoAvailable(object sender, WireProtocolPeerInfoEventArgs e) {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "OnPeerInfoAvailable WorkstationId: {0}, ProcessId: {1}, DisplayName: {2}, ProgramName: {3}, AsfProtocolVersion: {4}, Certificate: {5}", e.WorkstationId, e.ProcessId, e.DisplayName, e.ProgramName, e.AsfProtocolVersion, (e.AcceptedCertError != null && e.AcceptedCertError.Cert != null) ? e.AcceptedCertError.Cert.Name : "null");
			this.NotifyPeerInfoAvailable(e.WorkstationId, e.ProcessId, e.DisplayName, e.ProgramName, e.AsfProtocolVersion, e.ConnectionInfo, e.AcceptedCertError, e.SecurityLevelString);
		}

		private void OnViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs e) {
			this.ViewerEnteredJoint?.Invoke(this, e);
		}

		private void OnViewerLeftJoint(object sender, WireProtocolViewerLeftJointArgs e) {
			this.ViewerLeftJoint?.Invoke(this, e);
		}

		private void OnRequestAutocheckpoint(object sender, WireProtocolRequestAutocheckpoint e) {
			this.RequestAutocheckpoint?.Invoke(this, e);
		}

		private void OnRequestPauseTime(object sender, WireProtocolPauseTime e) {
			this.RequestPauseTime?.Invoke(this, e);
		}

		private void OnRequestResumeTime(object sender, WireProtocolResumeTime e) {
			this.RequestResumeTime?.Invoke(this, e);
		}

		private void OnRequestScreenParameters(object sender, WireProtocolScreenParameters e) {
			this.RequestScreenParameters?.Invoke(this, e);
		}

		protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState state) {
			ConnectionProgress?.Invoke(this, new ConnectionProgressEventArgs(state));
		}

		protected void NotifyConnectSucceeded() {
			ConnectSucceeded?.Invoke(this, new ConnectedEventArgs());
		}

		/// <summary>
		/// The flag is set only when a subscriber exists, so a failure raised with no subscriber
		/// does not use up the one allowed report. The arguments carry the auth methods and sign-on
		/// info from the last credential denial, if there was one.
		/// </summary>
		protected void NotifyConnectFailed(Exception ex) {
			if (!firedConnectFailed && ConnectFailed != null) {
				firedConnectFailed = true;
				ConnectFailed(this, new ErrorEventArgs(ex, supportedAuthMethods, pimSignonInfo));
			}
		}

		protected void NotifyGeneralFailureError(Exception ex) {
			GeneralFailureError?.Invoke(this, new ErrorEventArgs(ex));
		}

		/// <summary>
		/// Raises Disconnected when a close was requested, or when the state is neither
		/// ExpectDisconnectAsConnectionFailure nor ExpectHandshakeComplete on a test connection.
		/// Otherwise it reports ConnectFailed, using the stored exception or, when none exists, a
		/// FyiErrorException built from reason. For example, after a credential denial the state is
		/// ExpectDisconnectAsConnectionFailure, so with no Close the disconnect becomes
		/// ConnectFailed carrying the CredentialsDeniedException.
		/// </summary>
		protected void NotifyDisconnected(int reason) {
			if (closeRequested || (currentState != SessionState.ExpectDisconnectAsConnectionFailure && (currentState != SessionState.ExpectHandshakeComplete || !ThisIsTestConnection))) {
				Disconnected?.Invoke(this, new DisconnectedEventArgs(reason));
			} else {
				if (this.exceptionOnDisconnect == null) {
					this.exceptionOnDisconnect = new FyiErrorException(reason);
				}
				this.NotifyConnectFailed(this.exceptionOnDisconnect);
			}
		}

		private void NotifyPeerInfoAvailable(Guid workstationId, Guid processId, string displayName, string programName, UInt16 asfProtocolVersion, PeerConnection connectionInfo, ProxyCertError acceptedCert, string securityLevelLabel) {
			PeerInfoAvailable?.Invoke(this, new PeerInfoEventArgs(workstationId, processId, displayName, programName, asfProtocolVersion, connectionInfo, acceptedCert, securityLevelLabel));
		}

		private void NotifySysFyiVersionDetail(UInt16 platformId, UInt16 productId, UInt16[] softwareVersion) {
			FyiVersionDetail?.Invoke(this, new WireProtocolFyiVersionDetailEventArgs(platformId, productId, softwareVersion));
		}

		private void NotifyRestrictRights(uint rightsMask) {
			this.RestrictRights?.Invoke(this, new WireProtocolRestrictRights(rightsMask));
		}

		private void NotifyRestrictRightsExtended(uint serviceRightsMask, uint adminRightsMask) {
			this.RestrictRightsExtended?.Invoke(this, new WireProtocolRestrictRightsExtended(serviceRightsMask, adminRightsMask));
		}

		private void NotifyRequestCommand(WireProtocolRequestCommand e) {
			this.RequestCommand?.Invoke(this, e);
		}

		/// <summary>
		/// Locks on the instance itself and logs only real changes, so setting the same state twice
		/// produces no log line.
		/// </summary>
		void UpdateSessionState(SessionState newState) {
			lock (this) {
				if (this.currentState != newState) {
					this.currentState = newState;
					Log.WriteInfo(LogContexts.PrxNetProtocol, "UpdateSessionState New state: {0}", this.currentState);
				}
			}
		}

		/// <summary>
		/// Sequence: parse the protocol, choose whether to use the negotiator, report ITEM_BASE
		/// progress, clear any old failure, then expect the handshake. Any exception while building
		/// or connecting resets the state to Idle before it is thrown again, so a failed attempt
		/// leaves no half-started state behind.
		/// </summary>
		protected virtual void InternalConnect() {
			Log.WriteInfo(LogContexts.PrxNetProtocol, "InternalConnect Called");

			TransportProtocols protocolType = ProtocolUtilities.ParseProtocolString(this.protocolName);

			this.useConnectionNegotiator = (protocolType != TransportProtocols.DISK_READER);

			this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_ITEM_BASE);
			this.exceptionOnDisconnect = null;

			this.UpdateSessionState(SessionState.ExpectHandshakeComplete);

			try {
				this.CreateTransport(protocolType);

				// An application name starting with "rev-c", in any letter case, selects the
				// reverse-connection setup, and that negotiator also gets the transport.
				if (this.applicationName.ToLower().StartsWith("rev-c")) {
					this.CreateReverseConnectionWireProtocol();
					this.connectionNegotiator.Transport = this.transport;
				} else {
					this.CreateClientWireProtocol();
				}

				this.NotifyConnectionProgress(NetSessionMgrDef.ProgressState.NSMPROGRESSSTATE_CONNECTING);

				bool _addrIsV6;
				string _addrScopeId;
				// The host part is extracted from the address specifier, and a null or empty
				// result is rejected before any connection attempt.
				string destAdd = IPv6Utils.GetAddressFromSpecifier(this.destinationAddress, out _addrIsV6, out _addrScopeId, ":");
				if (destAdd == null || destAdd.Length < 1) {
					throw new PrxNetClientException("Invalid destination address.", true);
				}
				this.wireProtocol.Connect(this.transport, protocolType, destAdd, this.port, this.certError);
			} catch (Exception e) {
				this.UpdateSessionState(SessionState.Idle);
				throw e;
			}
		}

		/// <summary>
		/// Because this property is named Log, every Log.Write call in the class goes through this
		/// per-instance logger, which is created on first use, even when called from the
		/// constructor.
		/// </summary>
		private InstanceLogger Log {
			get {
				if (this.instanceLogger == null) {
					this.instanceLogger = new InstanceLogger(Debug.Log, this);
				}
				return this.instanceLogger;
			}
		}
	}
}
