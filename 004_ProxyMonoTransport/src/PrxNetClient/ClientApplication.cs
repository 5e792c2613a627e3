/*
 * Acts as the application and the incoming and outgoing medium handler for a single ClientSession,
 * turning session callbacks into public events and managing the byte streams of one readable and
 * one writable medium. Connect fills a ConnectionInfo, builds the outgoing ring buffer with a zlib
 * compressor in front of it, and starts the session. Success is reported only once the local and
 * the peer sink attach have both happened; that step moves the state to Connected. After that, the
 * first incoming data lazily creates a ring buffer, wrapped in a zlib decompressor when the last
 * SetCompression packet asked for ZLIB. incomingStreamLock keeps stream creation in ProcessData
 * apart from cancellation, and Close or a session disconnect cancels both directions.
 */
using System;
using System.Runtime.InteropServices;

using Proxy.Mono;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;
using System.Threading.Tasks;
using System.IO;
using Nito.AsyncEx.Synchronous;

namespace Proxy.Mono.Transport.PrxNetClient
{
	//############################################################
	public class ClientApplication : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing, IAsfApplication
	{
		//######################################
		// Private members

		EventHandler<EventArgs> AcceptApplication;
		/// <summary>
		/// Private delegates invoked by the matching session handlers below; each handler checks
		/// for null first, so with no subscriber the notification is simply dropped.
		/// </summary>
		EventHandler<HostMessageEventArgs> HostMessage;
		EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
		EventHandler<WireProtocolRestrictRightsExtended> RestrictRightsExtended;
		EventHandler<WireProtocolRequestCommand> RequestCommand;
		EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
		EventHandler<WireProtocolPauseTime> RequestPauseTime;
		EventHandler<WireProtocolResumeTime> RequestResumeTime;
		EventHandler<WireProtocolScreenParameters> RequestScreenParameters;

		/// <summary>
		/// Invoked by NotifyReqAppOptions and NotifyFyiAppOptions when application option packets
		/// arrive from the peer.
		/// </summary>
		AsfEventHandler<Asf.ASF_SYS_REQ_APPOPTIONS> ReqAppOptions;
		AsfEventHandler<Asf.ASF_FYI_APPOPTIONS> FyiAppOptions;

		/// <summary>
		/// The incoming callback is invoked on every OnStopIncoming; the outgoing one is invoked
		/// from OnRequestStopOutgoing only when AutoStop is set.
		/// </summary>
		MediumHandlerIncomingEventHandler MediumHandlerIncomingStopped;
		MediumHandlerOutgoingEventHandler MediumHandlerOutgoingStopped;

		/// <summary>
		/// Created by Connect and replaced by each later Connect. Most medium and application
		/// callbacks dereference it without a check, so Connect must run before the session can
		/// call into this object; only the medium id and version getters fall back when it is null.
		/// </summary>
		ConnectionInfo connectionInfo;
		/// <summary>
		/// Snapshot of incomingCompressionType taken when the incoming stream is created; a later
		/// SetCompression does not change an existing stream.
		/// </summary>
		bool incomingStreamCompressionEnabled;
		/// <summary>
		/// Guards incomingStream and streamForReading so that ProcessData's check-create-read
		/// sequence and CancelIncomingStream's swap to null never interleave.
		/// </summary>
		object incomingStreamLock;
		/// <summary>
		/// Raw ring buffer that ProcessData writes received bytes into; streamForReading is either
		/// this buffer or a zlib decompressor on top of it, and readers get it through
		/// IncomingStream.
		/// </summary>
		RingBufferStream incomingStream;
		Stream streamForReading;

		/// <summary>
		/// False until the first SetCompression packet; from the second packet on, each one cancels
		/// the incoming stream so the next data builds a stream with the new compression type.
		/// </summary>
		bool resetIncomingOnNextSetCompression;

		/// <summary>
		/// Set unconditionally by InitIncoming and by OnStartOutgoing only while still null; send
		/// methods log and return false, or return, when it is missing.
		/// </summary>
		IAsfDataWriter asfDataWriter;
		/// <summary>
		/// Transport side of the outgoing path: writers use OutgoingStream (the compressor), which
		/// writes compressed bytes into the ring buffer handed out by GetOutgoingStream.
		/// </summary>
		RingBufferStream outgoingStreamExternal;
		Stream outgoingStreamInternal;

		ClientSession session;
		/// <summary>
		/// Algorithm from the last accepted SetCompression packet, either ZLIB or None; starts as
		/// None.
		/// </summary>
		Asf.CompressionType incomingCompressionType;
		/// <summary>
		/// Moves Idle to Connecting in Connect, to CNCompleted when the session connects, to
		/// Connected once both sinks are attached, to Disconnecting on Close or connect failure,
		/// and back to Idle on disconnect. ProcessData creates an incoming stream only in
		/// Connected.
		/// </summary>
		ClientApplicationState applicationState;
		/// <summary>
		/// Makes LocalSinkAttached one-shot and is required by RequestStartIncoming and
		/// RequestStopIncoming.
		/// </summary>
		bool localSinkAttached;

		/// <summary>
		/// When true, a viewer entering the joint makes OnViewerEnteredJoint send a
		/// CONNECTION_ACCEPTED show-message to the peer.
		/// </summary>
		bool waitingForPermissionToConnect;
		/// <summary>
		/// DoAfterSinksAttached proceeds only when both flags are true, regardless of which side's
		/// attach happened first.
		/// </summary>
		bool sinkAttachSent;
		bool sinkAttachReceived;

		/// <summary>
		/// Written under thisLock by OnRequestScreenParameters through the OverridenScreenParams
		/// setter.
		/// </summary>
		WireProtocolScreenParameters overridenScreenParams;
		object thisLock = new object();
		//######################################
		// Public methods

		public static ushort[] InteroperabilityIds { get; set; }

		public string ProgramName { get; set;	}

		public string EnduserClientAddr { get; set;	}

		/// <summary>
		/// Copied into the session by Connect, so changing it afterwards affects only the next
		/// Connect.
		/// </summary>
		public bool AllowUntrustedCertificate { get; set; }

		/// <summary>
		/// Used by the constructor only when no cryptography argument is passed; with neither
		/// available the constructor throws.
		/// </summary>
		public static ICryptoV6Factory CryptoV6Factory { get; set; }

		/// <summary>
		/// Raised by the Notify methods below, each of which checks for subscribers before raising.
		/// </summary>
		public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
		public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
		public event EventHandler<ErrorEventArgs> ConnectFailed;
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler<DisconnectedEventArgs> Disconnected;
		public event EventHandler<EventArgs> MediumStart;
		public event EventHandler<EventArgs> RequestStart;
		public event EventHandler<EventArgs> RequestStop;
		public event EventHandler<EventArgs> BeginReading;

		public event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
		public event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;

		public event EventHandler<WireProtocolRestrictRights> RestrictRights;

		/// <summary>
		/// Null until Connect; each Connect replaces it with a new instance rather than updating
		/// the old one.
		/// </summary>
		public ConnectionInfo CurrentConnection {
			get {
				return connectionInfo;
			}
		}

		/// <summary>
		/// Write-only; the value is stored under thisLock so concurrent callbacks do not race on
		/// the field.
		/// </summary>
		WireProtocolScreenParameters OverridenScreenParams
		{
			set
			{
				lock (thisLock)
				{
				overridenScreenParams = value;
				}
			}
		}
		//******************************************
		public class HostMessageEventArgs : EventArgs {
			uint info;
			ushort count;
			string message;
			/// <summary>
			/// Stores the host message values passed by ShowHostMessage through the private
			/// setters.
			/// </summary>
			public HostMessageEventArgs(uint info, ushort count, string message) {
				this.Info = info;
				this.Count = count;
				this.Message = message;
			}
			uint Info {
				set {
					this.info = value;
				}
			}
			ushort Count {
				set {
					this.count = value;
				}
			}
			string Message {
				set {
					this.message = value;
				}
			}
		}

		//******************************************
		public ClientApplication(bool isServer, ICryptoV6 cryptography = null, bool isAutoStart = true, bool isAutoStop = true, Guid? sessionGuid = null) {
			// Requires the static InteroperabilityIds to be set before construction. Cryptography
			// comes from the argument first, then from CryptoV6Factory; if both are missing the
			// constructor throws before any session is created.
			Log.WriteInfo(LogContexts.ClientApplication, "ClientApplication constructed: isServer: {0}, cryptography: {1}, auto start: {2}, auto stop: {3}", isServer, cryptography != null ? "Yes" : "No", isAutoStart, isAutoStop);

			IsServer = isServer;
			IsReverseConnection = false;
			AutoStart = isAutoStart;
			AutoStop = isAutoStop;
			DidAutoStart = false;
			if (cryptography != null) {
				Cryptography = cryptography;
			}
			else if (CryptoV6Factory != null) {
				Cryptography = CryptoV6Factory.Create();
			}
			else {
				Log.WriteError(LogContexts.ClientApplication, "ClientApplication Cryptography methods are not defined.");
				throw new PrxNetClientException("ClientApplication Cryptography methods are not defined.", true);
			}
			if (InteroperabilityIds == null) {
				Log.WriteError(LogContexts.ClientApplication, "ClientApplication Interoperability Ids are not set.");
				throw new PrxNetClientException("ClientApplication Interoperability Ids are not set.", true);
			}

			// Initialize members.
			session = null;
			// Explicit start values, so the state is Idle, compression None and no streams or
			// writer exist until Connect and the medium callbacks run.
			connectionInfo = null;
			incomingStreamCompressionEnabled = false;
			resetIncomingOnNextSetCompression = false;
			asfDataWriter = null;
			incomingCompressionType = Asf.CompressionType.None;
			applicationState = ClientApplicationState.Idle;
			incomingStreamLock = new object();

			// Init client session
			session = new ClientSession(sessionGuid);
			// Every session event is wired to a handler here, before Connect, so no callback from
			// the session can be missed.
			session.ConnectFailed += OnClientSessionConnectFailed;
			session.ConnectSucceeded += OnClientSessionConnectSucceeded;
			session.Disconnected += OnClientSessionDisconnected;
			session.ConnectionProgress += OnClientSessionConnectionProgress;
			session.GeneralFailureError += OnClientSessionGeneralFailureError;
			session.PeerInfoAvailable += OnPeerInfoAvailable;

			session.ViewerEnteredJoint += OnViewerEnteredJoint;
			session.ViewerLeftJoint += OnViewerLeftJoint;

			// Init application callbacks
			session.FyiMedControlId += OnFyiMedControlId;
			session.RestrictRights += OnRestrictRights;
			session.RestrictRightsExtended += OnRestrictRightsExtended;
			session.RequestCommand += OnRequestCommand;
			session.RequestAutocheckpoint += OnRequestAutocheckpoint;
			session.RequestPauseTime += OnRequestPauseTime;
			session.RequestResumeTime += OnRequestResumeTime;
			session.RequestScreenParameters += OnRequestScreenParameters;
			// A clone is given to the session so that later changes to the shared static array do
			// not alter this session's ids.
			session.InteroperabilityIds = (ushort[])InteroperabilityIds.Clone();
		}

		/// <summary>
		/// Replaces the ids copied from the static list with a clone of the given array; a null
		/// value throws NullReferenceException at Clone.
		/// </summary>
		public ushort[] OverriddenInteroperabilityIds {
			set {
				// Init client session
				session.InteroperabilityIds = (ushort[])value.Clone();
			}
		}

		/// <summary>
		/// Set once in the constructor and handed to the session by Connect.
		/// </summary>
		public ICryptoV6 Cryptography { get; private set; }

		/// <summary>
		/// Write-only pass-through to the session, with nothing kept here.
		/// </summary>
		public string NetworkName {
			set {
				session.NetworkName = value;
			}
		}

		/// <summary>
		/// Builds the connection description, creates the outgoing stream and starts the session.
		/// OutgoingMediumRequestedVersion stays 0 until OnStartOutgoing, and ActualProtocolVersion
		/// starts equal to protocolVersion until the peer confirms it. certError may be null; it is
		/// only logged and passed on.
		/// </summary>
		public void Connect(string protocol, int port, string appName, string stationName, string reference, Asf.ItemNameType targetItemType, string targetItemName, string username, string password, Asf.MediumType readableStream, Asf.MediumType writableStream, int protocolVersion, ProxyCertError certError = null) {
			Log.WriteInfo(LogContexts.ClientApplication, "Connect Protocol: {0}, Port: {1}, Application: {2}, Station: {3}, AppReference: {4}, ItemType: {5}, Item: {6}, Username: {7}, ReadableStream: {8}, WritableStream: {9}, ReadableStreamProtocolVersion: {10}", protocol, port, appName, stationName, reference, targetItemType, targetItemName, username, readableStream, writableStream, protocolVersion);
			if (certError != null) {
				Log.WriteInfo(LogContexts.ClientApplicationCert, "Connect Certificate Name: {0}, Error: 0x{1:x8}, Action: {2}", certError.Cert != null ? certError.Cert.Name : "<none>", certError.Error, certError.Action);
			}
			// Create connectionInfo
			connectionInfo = new ConnectionInfo();
			connectionInfo.Protocol = protocol;
			connectionInfo.Port = port;
			connectionInfo.Station = stationName;
			connectionInfo.Application = appName;
			connectionInfo.Reference = reference;
			connectionInfo.TargetItem = targetItemName;
			connectionInfo.TargetItemType = targetItemType;
			connectionInfo.ReadableStream = readableStream;
			connectionInfo.WritableStream = writableStream;
			connectionInfo.OutgoingMediumRequestedVersion = 0;
			connectionInfo.ProtocolVersion = protocolVersion;
			connectionInfo.ActualProtocolVersion = protocolVersion;
			connectionInfo.CertErrorWithAction = certError;

			// Set before the session starts, so any callback arriving during session.Connect
			// already sees Connecting.
			applicationState = ClientApplicationState.Connecting;

			// The outgoing ring buffer and compressor must exist before the session starts. If an
			// earlier Connect already created them, this call keeps the existing ones.
			CreateOutgoingStream();

			// Begin connecting
			session.SetApplication(this);
			session.SetCryptography(Cryptography);
			session.AllowUntrustedCertificate = AllowUntrustedCertificate;
			session.ProgramName = ProgramName;
			session.EnduserClientAddr = EnduserClientAddr;
			session.Connect(protocol, stationName, port, username, password, appName, reference, certError);
		}

		/// <summary>
		/// Sets Disconnecting, cancels pending operations on both streams, then closes the session;
		/// terminate is passed on to the session unchanged.
		/// </summary>
		public void Close(bool terminate = false) {
			Log.WriteInfo(LogContexts.ClientApplication, "Close(Terminate: {0}) Called", terminate);

			if (session == null) {
				// Nothing to do.
				return;
			}
			applicationState = ClientApplicationState.Disconnecting;
			CancelIncomingStream();
			CancelOutgoingStream();
			session.Close(terminate, true);
		}

		//######################################
		// IAsfMediumHandlerIncoming
		public Stream IncomingStream {
			// Read under the lock; it returns null before the first data arrives or after a
			// cancellation. Callers should fetch it again after BeginReading, because each new
			// incoming stream replaces it.
			get {
				lock (incomingStreamLock) {
					return streamForReading;
				}
			}
		}

		public Stream OutgoingStream {
			// The compressor that writers use; ResetOutgoingStream replaces it, so a reference
			// held across a reset points to the old compressor.
			get {
				return outgoingStreamInternal;
			}
		}

		public Asf.MediumType IncomingMediumId {
			// MEDIUM_NONE before Connect, so logging in CancelIncomingStream works even without a
			// connection.
			get {
				if (connectionInfo == null) {
					return Asf.MediumType.MEDIUM_NONE;
				}
				return connectionInfo.ReadableStream;
			}
		}

		/// <summary>
		/// Overwrites any writer set earlier, whereas OnStartOutgoing keeps an existing one.
		/// </summary>
		public void InitIncoming(IAsfDataWriter asfDataWriter) {
			Log.WriteInfo(LogContexts.ClientApplication, "InitIncoming medium: {0}", connectionInfo.ReadableStream);
			this.asfDataWriter = asfDataWriter;
		}

		public void OnStartIncoming() {
			// Only raises MediumStart; the incoming stream itself is created lazily by
			// ProcessData.
			Log.WriteInfo(LogContexts.ClientApplication, "OnStartIncoming medium: {0}", connectionInfo.ReadableStream);
			NotifyStart();
		}

		public void OnStopIncoming() {
			// With AutoStop the incoming stream is cancelled, so data after a restart builds a
			// fresh stream with the current compression; the stopped callback fires either way.
			Log.WriteInfo(LogContexts.ClientApplication, "OnStopIncoming medium: {0}", connectionInfo.ReadableStream);
			if (AutoStop) {
				Log.WriteInfo(LogContexts.ClientApplication, "OnStopIncoming AutoStop detected.");
				CancelIncomingStream();
			}
			if (MediumHandlerIncomingStopped != null) {
				MediumHandlerIncomingStopped(this);
			}
		}

		/// <summary>
		/// Detaches both incoming fields under the lock and cancels the old buffer outside it, so
		/// new data arriving afterwards creates a fresh stream instead of writing into the
		/// cancelled one.
		/// </summary>
		void CancelIncomingStream() {
			Log.WriteInfo(LogContexts.ClientApplication, "CancelIncomingStream medium: {0}", IncomingMediumId);

			// Let existing thread read to 0 before cancelling the stream
			RingBufferStream streamForCancellation = null;
			lock (incomingStreamLock) {
				streamForCancellation = incomingStream;
				incomingStream = null;
				streamForReading = null;
			}

			if (streamForCancellation != null) {
				Log.WriteInfo(LogContexts.ClientApplication, "CancelIncomingStream {0}[0x{1:x8}] medium: {2}", streamForCancellation.GetType().Name, streamForCancellation.GetHashCode(), connectionInfo.ReadableStream);
				streamForCancellation.CancelCurrentOperations();
			}
		}

		/// <summary>
		/// Creates the incoming stream on first data, but only in the Connected state; in any other
		/// state with no stream the bytes are dropped. Example: Connected with a null stream means
		/// create, raise BeginReading, then write. BeginReading is raised outside the lock and
		/// before the bytes are written.
		/// </summary>
		public async Task ProcessData(byte[] buffer, int offset, int count) {
			bool beginReading = false;
			RingBufferStream incomingStreamLocal;
			lock (incomingStreamLock) {         // Avoid problem with CancelIncomingStream occurring between creation and assignment to streamForReading
				if (incomingStream == null && applicationState == ClientApplicationState.Connected) {
					Log.WriteInfo(LogContexts.ClientApplication, "ProcessData Got data for unexisting stream. Creating new stream for medium: {0}", connectionInfo.ReadableStream);
					CreateIncomingStream();
					beginReading = true;
				}
				incomingStreamLocal = incomingStream;
			}

			if (beginReading) {
				NotifyBeginReading();
			}

			// The local copy lets the write proceed outside the lock even if CancelIncomingStream
			// clears the field at the same time.
			if (incomingStreamLocal != null)
			{
				await incomingStreamLocal.WriteAsync(buffer, offset, count);
			}
		}

		/// <summary>
		/// Accepts only ZLIB or None and throws AsfProtocolError otherwise, leaving the stored type
		/// unchanged. Example: a first packet with None only arms the reset flag; a second packet
		/// with ZLIB cancels the current plain stream, so the next ProcessData builds a
		/// decompressing one.
		/// </summary>
		public void ProcessMediumControlSetCompression(Asf.ASF_PAYLOAD_SET_COMPRESSION setCompressionPacket) {
			Log.WriteInfo(LogContexts.ClientApplication, "ProcessMediumControlSetCompression medium: {0}, algorithm: {1}, options: {2}", setCompressionPacket.medctl.medium, setCompressionPacket.idAlgorithm, setCompressionPacket.dwOptions);
			if (setCompressionPacket.idAlgorithm != Asf.CompressionType.ZLIB && setCompressionPacket.idAlgorithm != Asf.CompressionType.None) {
				throw new AsfProtocolError();
			}

			incomingCompressionType = setCompressionPacket.idAlgorithm;

			// Reset incoming stream on next SetCompression packet, because the packet might have been delayed by some outgoing buffers (e.g. kernel)
			if (resetIncomingOnNextSetCompression) {
				Log.WriteInfo(LogContexts.ClientApplication, "ProcessMediumControlSetCompression Resetting incoming stream");
				CancelIncomingStream();
			}
			resetIncomingOnNextSetCompression = true;
		}

		/// <summary>
		/// The peer may only confirm the version requested in Connect; any other number throws, so
		/// ActualProtocolVersion never differs from ProtocolVersion.
		/// </summary>
		public void ProcessMediumControlFyiActualProtocol(Asf.ASF_MED_FYI_ACTUAL_PROTOCOL newProtocol) {
			Log.WriteInfo(LogContexts.ClientApplication, "ProcessMediumControlFyiActualProtocol medium: {0}, protocol number: {1}", newProtocol.medctl.medium, newProtocol.protocolNumber);

			if (newProtocol.protocolNumber != connectionInfo.ProtocolVersion) {
				throw new AsfProtocolError(String.Format("Unsupported protocol {0}", newProtocol.protocolNumber));
			}
			connectionInfo.ActualProtocolVersion = newProtocol.protocolNumber;
		}


		//######################################
		// IAsfMediumHandlerOutgoing
		public Asf.MediumType OutgoingMediumId {
			// MEDIUM_NONE before Connect, matching IncomingMediumId.
			get {
				if (connectionInfo == null) {
					return Asf.MediumType.MEDIUM_NONE;
				}
				return connectionInfo.WritableStream;
			}
		}
		public int OutgoingMediumRequestedVersion {
			// 0 before Connect and until OnStartOutgoing records the peer's requested version.
			get {
				if (connectionInfo == null) {
					return 0;
				}
				return connectionInfo.OutgoingMediumRequestedVersion;
			}
		}
		/// <summary>
		/// Returns the ring buffer that holds compressed output, not the compressor that writers
		/// use through OutgoingStream.
		/// </summary>
		public Stream GetOutgoingStream() {
			return outgoingStreamExternal;
		}

		/// <summary>
		/// Records the requested version, keeps any writer that InitIncoming already set, and
		/// raises RequestStart so the host can begin writing.
		/// </summary>
		public void OnStartOutgoing(IAsfDataWriter asfDataWriter, int requestedProtocolVersion) {
			Log.WriteInfo(LogContexts.ClientApplication, "OnStartOutgoing medium: {0}", connectionInfo.WritableStream);
			connectionInfo.OutgoingMediumRequestedVersion = requestedProtocolVersion;
			if (this.asfDataWriter == null) {
				this.asfDataWriter = asfDataWriter;
			}
			NotifyRequestStart();
		}

		/// <summary>
		/// Announces the writable medium and then ZLIB compression with option value 9, matching
		/// the zlib compressor that always sits in front of the outgoing buffer. Returns false
		/// without a writer.
		/// </summary>
		public bool SendMediumStartSequence() {
			Log.WriteInfo(LogContexts.ClientApplication, "SendMediumStartSequence medium: {0}", connectionInfo.WritableStream);
			if (asfDataWriter == null) {
				Log.WriteError(LogContexts.ClientApplication, "SendMediumStartSequence No ASF Writer");
				return false;
			}
			asfDataWriter.SendMediumStart(connectionInfo.WritableStream);
			asfDataWriter.SendMediumControlSetCompression(connectionInfo.WritableStream, Asf.CompressionType.ZLIB, 9);
			return true;
		}

		/// <summary>
		/// Both the writer and the local sink attach are required; ProtocolVersion is cast to
		/// ushort for the request, so only its low 16 bits are sent.
		/// </summary>
		public bool RequestStartIncoming() {
			Log.WriteInfo(LogContexts.ClientApplication, "RequestStartIncoming medium: {0}", connectionInfo.ReadableStream);
			if (asfDataWriter == null) {
				Log.WriteError(LogContexts.ClientApplication, "RequestStartIncoming No ASF Writer");
				return false;
			}
			if (!localSinkAttached) {
				Log.WriteError(LogContexts.ClientApplication, "RequestStartIncoming Local sink is not attached");
				return false;
			}
			asfDataWriter.SendMediumControlReqStart(connectionInfo.ReadableStream, (ushort)connectionInfo.ProtocolVersion);
			return true;
		}

		/// <summary>
		/// Same preconditions as RequestStartIncoming; only the readable medium id is sent.
		/// </summary>
		public bool RequestStopIncoming() {
			Log.WriteInfo(LogContexts.ClientApplication, "RequestStopIncoming medium: {0}", connectionInfo.ReadableStream);
			if (asfDataWriter == null) {
				Log.WriteError(LogContexts.ClientApplication, "RequestStopIncoming No ASF Writer");
				return false;
			}
			if (!localSinkAttached) {
				Log.WriteError(LogContexts.ClientApplication, "RequestStopIncoming Local sink is not attached");
				return false;
			}
			asfDataWriter.SendMediumControlReqStop(connectionInfo.ReadableStream);
			return true;
		}
		/// <summary>
		/// Returns false without a writer; otherwise sends MediumStop for the writable medium.
		/// </summary>
		public bool SendMediumStopSequence() {
			Log.WriteInfo(LogContexts.ClientApplication, "SendMediumStopSequence medium: {0}", connectionInfo.WritableStream);
			if (asfDataWriter == null) {
				Log.WriteError(LogContexts.ClientApplication, "SendMediumStopSequence No ASF Writer");
				return false;
			}
			asfDataWriter.SendMediumStop(connectionInfo.WritableStream);
			return true;
		}

		/// <summary>
		/// RequestStop is always raised. Only with AutoStop does this method cancel the outgoing
		/// stream, send MediumStop and invoke the stopped callback; without it the host must do
		/// those steps itself.
		/// </summary>
		public void OnRequestStopOutgoing() {
			Log.WriteInfo(LogContexts.ClientApplication, "OnRequestStopOutgoing medium: {0}", connectionInfo.WritableStream);
			NotifyRequestStop();
			if (AutoStop) {
				Log.WriteInfo(LogContexts.ClientApplication, "OnRequestStopOutgoing AutoStop detected.");
				CancelOutgoingStream();
				SendMediumStopSequence();
				if (MediumHandlerOutgoingStopped != null) {
					MediumHandlerOutgoingStopped(this);
				}
			}
		}

		/// <summary>
		/// Only cancels pending operations; both outgoing fields stay set, so a later
		/// CreateOutgoingStream keeps using the same buffer.
		/// </summary>
		void CancelOutgoingStream() {
			Log.WriteInfo(LogContexts.ClientApplication, "CancelOutgoingStream medium: {0}", OutgoingMediumId);
			if (outgoingStreamExternal != null) {
				outgoingStreamExternal.CancelCurrentOperations();
			}
		}

		//######################################
		// IAsfApplication
		public void SendSysFyiShowMessage(uint uInfo, ushort uCount, string utf16Message) {
			// Without a writer the message is logged and dropped. The message is sent on the
			// writable medium.
			Log.WriteInfo(LogContexts.ClientApplication, "SendSysFyiShowMessage SUBCODE_MED_FYI_SHOWMESSAGE(MediumId: {0}, Info: 0x{1:x8}, Count: {2}, Message: {3})", connectionInfo.ReadableStream, uInfo, uCount, utf16Message);
			if (asfDataWriter == null) {
				Log.WriteError(LogContexts.ClientApplication, "SendSysFyiShowMessage No ASF Writer");
				return;
			}
			asfDataWriter.SendSysFyiShowMessage(connectionInfo.WritableStream, uInfo, uCount, utf16Message);
		}

		/// <summary>
		/// Maps the peer's application name to the local one. On a server with no such local
		/// application a general failure is raised and connectionInfo is left unchanged, so
		/// PeerApplication stays null and a server SendSinkAttach then returns early.
		/// </summary>
		public void PeerRequestedApplication(string remoteApplication) {
			Log.WriteInfo(LogContexts.ClientApplication, "PeerRequestedApplication Application: {0}", remoteApplication);
			string localApplication = Asf.Const.PeerAppFromLocalApp(remoteApplication);
			if (IsServer && !ServerMgr.Instance.ApplicationExists(localApplication)) {
				NotifyGeneralFailureError(new PrxNetClientException(String.Format(strings.Error_ApplicationNotSupported_Formatted, remoteApplication), true));
				return;
			}
			connectionInfo.Application = localApplication;
			connectionInfo.PeerApplication = remoteApplication;
		}

		/// <summary>
		/// Records the peer side of the two-sided attach; completion happens only if the local
		/// attach was already sent.
		/// </summary>
		public void PeerSinkAttached(string remoteApplication) {
			Log.WriteInfo(LogContexts.ClientApplication, "PeerSinkAttached Application: {0}", remoteApplication);
			sinkAttachReceived = true;
			DoAfterSinksAttached();
		}

		/// <summary>
		/// Forwards the options request to the private subscriber without handling it here.
		/// </summary>
		public void ProcessApplicationOptionsRequest(Asf.ASF_SYS_REQ_APPOPTIONS appOptReq) {
			Log.WriteInfo(LogContexts.ClientApplication, "ProcessApplicationOptionsRequest Options: {0}", appOptReq.rawData);
			NotifyReqAppOptions(appOptReq);
		}

		/// <summary>
		/// Logs the options and forwards the packet to the private FyiAppOptions subscriber.
		/// </summary>
		public void ProcessApplicationOptions(Asf.ASF_FYI_APPOPTIONS appOpt) {
			Log.WriteInfo(LogContexts.ClientApplication, "ProcessApplicationOptions Options: {0}", appOpt.GetAppOptions());
			appOpt.GetAppOptions();
			NotifyFyiAppOptions(appOpt);
		}

		/// <summary>
		/// Trial information is only logged.
		/// </summary>
		public void ProcessTrialInformation(DateTime trialExpirationDate, ProductTypeEnum type) {
			Log.WriteInfo(LogContexts.ClientApplication, "ProcessTrialInformation TrialExpirationDate: {0}, ProductType: {1}", trialExpirationDate, type);
		}

		//######################################
		// IAsfApplication Properties
		public IAsfMediumHandlerIncoming MediumHandlerIncoming {
			// The same object serves as both medium handlers, so the session reaches every stream
			// callback through this instance.
			get {
				return this;
			}
		}
		public IAsfMediumHandlerOutgoing MediumHandlerOutgoing {
			get {
				return this;
			}
		}
		/// <summary>
		/// Viewer mode is not supported by this application.
		/// </summary>
		public bool SupportsViewer() {
			return false;
		}

		public Asf.ItemNameType TargetItemType {
			get {
				// Throws NullReferenceException before Connect, because connectionInfo is still
				// null.
				return connectionInfo.TargetItemType;
			}
		}
		public string TargetItem {
			get {
				return connectionInfo.TargetItem;
			}
		}

		//######################################
		// From SessionL15CryptoAESEventListener
		public void ShowHostMessage(uint uInfo, ushort uCount, string utf16Message) {
			// Raises the private HostMessage delegate with the values wrapped in
			// HostMessageEventArgs.
			Log.WriteInfo(LogContexts.ClientApplication, "ShowHostMessage Info: 0x{0:x8}, Count: {1}, Message: {2}", uInfo, uCount, utf16Message);

			if (HostMessage != null) {
				HostMessage(this, new HostMessageEventArgs(uInfo, uCount, utf16Message));
			}
		}

		//######################################
		// Public methods

		public void LocalSinkAttached() {
			// One-shot: only the first call sets the flag and triggers SendSinkAttach.
			Log.WriteInfo(LogContexts.ClientApplication, "LocalSinkAttached Called");
			if (!localSinkAttached) {
				localSinkAttached = true;
				Log.WriteInfo(LogContexts.ClientApplication, "LocalSinkAttached Called");
				SendSinkAttach();
			}
		}

		/// <summary>
		/// The sent flag is set before anything else, so a server call with no PeerApplication yet
		/// returns early and no later call retries. A server first derives both mediums from the
		/// application names, creates the outgoing stream (or keeps an existing one) and finalizes
		/// the wire protocol. asfDataWriter must already be set here.
		/// </summary>
		public void SendSinkAttach() {
			if (sinkAttachSent == false) {
				sinkAttachSent = true;
				Log.WriteInfo(LogContexts.ClientApplication, "SendSinkAttach Sending SUBCODE_SYS_FYI_APPSINKATTACHED({0})", connectionInfo.Application);
				if (IsServer) {
					if (connectionInfo.PeerApplication == null) {
						return;
					}
					connectionInfo.ReadableStream = Asf.Const.AppToMedium(connectionInfo.PeerApplication);
					connectionInfo.WritableStream = Asf.Const.AppToMedium(connectionInfo.Application);
					CreateOutgoingStream();
					session.FinalizeServerWireProtocol();
				}
				asfDataWriter.SendSysFyiAppSinkAttached(connectionInfo.Application);
				DoAfterSinksAttached();
			}
		}

		/// <summary>
		/// Runs only after both attaches, and only once, because the Connected state blocks
		/// repeats. Client trace: the session connects, LocalSinkAttached runs, sending returns
		/// early because nothing was received yet; the peer's attach then arrives, and
		/// PeerSinkAttached completes the step, sending ReqConnect and, with AutoStart, ReqStart.
		/// </summary>
		public void DoAfterSinksAttached() {
			if (!sinkAttachSent || !sinkAttachReceived) {
				return;
			}
			// Check if this was already called
			if (applicationState == ClientApplicationState.Connected) {
				return;
			}
			applicationState = ClientApplicationState.Connected;

			Log.WriteInfo(LogContexts.ClientApplication, "DoAfterSinksAttached Both sinks are attached");

			if (!IsServer) {
				if (!IsReverseConnection) {
					Log.WriteInfo(LogContexts.ClientApplication, "DoAfterSinksAttached Sending ReqConnect({0}:{1})", connectionInfo.TargetItemType, connectionInfo.TargetItem);
					asfDataWriter.SendSysReqConnect(connectionInfo.TargetItemType, connectionInfo.TargetItem);
				}
				if (AutoStart) {
					Log.WriteInfo(LogContexts.ClientApplication, "DoAfterSinksAttached AutoStart detected. Sending ReqStart for medium: {0}", connectionInfo.ReadableStream);
					asfDataWriter.SendMediumControlReqStart(connectionInfo.ReadableStream, (ushort)connectionInfo.ProtocolVersion);
					DidAutoStart = true;
				}
			}
			NotifyConnectSucceeded();
		}

		/// <summary>
		/// A second call is a no-op with a warning, so both the ring buffer and its compressor
		/// survive repeated Connect or server sink attach calls.
		/// </summary>
		void CreateOutgoingStream() {
			Log.WriteInfo(LogContexts.ClientApplication, "CreateOutgoingStream media: {0}", connectionInfo.WritableStream);

			if (outgoingStreamExternal != null)
			{
				Log.WriteWarning(LogContexts.ClientApplication, "CreateOutgoingStream media: {0}. Already exists.", connectionInfo.WritableStream);
				return;
			}

			// Create stream with big enough size to accomodate outgoing stream.
			outgoingStreamExternal = new RingBufferStream(4096);
			CreateNewOutgoingStreamInternal();
		}

		/// <summary>
		/// Flushes the old compressor so its pending output reaches the ring buffer, then starts a
		/// new zlib stream over the same buffer; the peer then receives a new zlib stream header.
		/// </summary>
		public void ResetOutgoingStream() {
			Log.WriteInfo(LogContexts.ClientApplication, "ResetOutgoingStream media: {0}", connectionInfo.WritableStream);
			if (outgoingStreamInternal != null) {
				// flush stream, in case some state was waiting on flush to send data into the main buffer
				outgoingStreamInternal.Flush();
				outgoingStreamInternal = null;
			}
			CreateNewOutgoingStreamInternal();
		}

		/// <summary>
		/// The compressor is created with leaveOpen set, so disposing it does not close the ring
		/// buffer. Screen display and mobile host media use Sync flushes, which keep the zlib
		/// dictionary; other media use Full flushes, which reset it at each flush.
		/// </summary>
		void CreateNewOutgoingStreamInternal() {
			Log.WriteInfo(LogContexts.ClientApplication, "CreateNewOutgoingStreamInternal media: {0}", connectionInfo.WritableStream);
			if (connectionInfo.WritableStream == Asf.MediumType.MEDIUM_SCREENDISPLAY || connectionInfo.WritableStream == Asf.MediumType.MEDIUM_MOBILEHOSTMEDIA_SERVER) {
				// always compress
				Ionic.Zlib.ZlibStream zlibStream = new Ionic.Zlib.ZlibStream(outgoingStreamExternal, Ionic.Zlib.CompressionMode.Compress, true);
				zlibStream.FlushMode = Ionic.Zlib.FlushType.Sync;
				outgoingStreamInternal = zlibStream;
			}
			else {
				// synchronize compression with server
				Ionic.Zlib.ZlibStream zlibStream = new Ionic.Zlib.ZlibStream(outgoingStreamExternal, Ionic.Zlib.CompressionMode.Compress, true);
				zlibStream.FlushMode = Ionic.Zlib.FlushType.Full;
				outgoingStreamInternal = zlibStream;
			}
		}

		/// <summary>
		/// Called only from ProcessData while it holds incomingStreamLock. The decompressor is
		/// created without leaveOpen, so disposing it also closes the ring buffer below it.
		/// </summary>
		void CreateIncomingStream() {
			Log.WriteInfo(LogContexts.ClientApplication, "CreateIncomingStream media: {0}", connectionInfo.ReadableStream);
			// Create stream with big enough size to accomodate incoming stream of ~32k (which can be expanded up to 70k with Zlib)
			incomingStream = new RingBufferStream(4096);
			incomingStreamCompressionEnabled = incomingCompressionType == Asf.CompressionType.ZLIB;
			streamForReading = incomingStream;
			if (incomingStreamCompressionEnabled) {
				Ionic.Zlib.ZlibStream zlibStream = new Ionic.Zlib.ZlibStream(incomingStream, Ionic.Zlib.CompressionMode.Decompress);
				streamForReading = zlibStream;
			}
		}

		//######################################
		// From ClientSession
		void OnClientSessionConnectSucceeded(object sender, ConnectedEventArgs e) {
			// Runs its body only when the state is not already CNCompleted. A client that is not a
			// reverse connection attaches its local sink here, which starts the sink handshake.
			Log.WriteInfo(LogContexts.ClientApplication, "OnClientSessionConnectSucceeded Called");
			if (applicationState != ClientApplicationState.CNCompleted) { // do not notify on reconnect
				applicationState = ClientApplicationState.CNCompleted;
				// On client WorkPlace - sessionAttach not called, call it when connection on medium 1 completed
				if (!IsServer && !IsReverseConnection) {
					LocalSinkAttached();
				}
				NotifyAcceptApplication();
			}
		}
		void OnClientSessionConnectFailed(object sender, ErrorEventArgs e) {
            // Forwards the session's failure; NotifyConnectFailed also moves the state to
            // Disconnecting.
            Log.WriteError(LogContexts.ClientApplication, "OnClientSessionConnectFailed Error: {0}", e.Exception.Message);
            NotifyConnectFailed(e);
        }
		void OnClientSessionConnectionProgress(object sender, ConnectionProgressEventArgs e) {
			// Passes the session's progress value to ConnectionProgress subscribers unchanged.
			Log.WriteInfo(LogContexts.ClientApplication, "OnClientSessionConnectionProgress Progress: {0}", e.Progress);
			NotifyConnectionProgress(e.Progress);
		}
		void OnClientSessionGeneralFailureError(object sender, ErrorEventArgs e) {
            // Wraps the session's exception in a new ErrorEventArgs for GeneralFailureError
            // subscribers.
            Log.WriteError(LogContexts.ClientApplication, "OnClientSessionGeneralFailureError Error: {0}", e.Exception.Message);
			NotifyGeneralFailureError(e.Exception);
		}
		void OnClientSessionDisconnected(object sender, DisconnectedEventArgs e) {
			// Streams are cancelled before subscribers hear of the disconnect, so a handler cannot
			// keep reading or writing the old streams.
			Log.WriteInfo(LogContexts.ClientApplication, "OnClientSessionDisconnected Called");
			CancelIncomingStream();
			CancelOutgoingStream();
			NotifyDisconnected(e.HResult);
		}
		void OnPeerInfoAvailable(object sender, PeerInfoEventArgs e) {
			// Peer details are created lazily and then overwritten on each notification. A missing
			// connection info or address is stored as an empty string, and ids are kept as text.
			if (connectionInfo.Peer == null) {
				connectionInfo.Peer = new PeerConnectionInfo();
			}
			connectionInfo.Peer.ProcessID = e.ProcessId.ToString();
			connectionInfo.Peer.WorkstationID = e.WorkstationId.ToString();
			connectionInfo.Peer.DisplayName = e.DisplayName;
			connectionInfo.Peer.ProgramName = e.ProgramName;
			connectionInfo.Peer.ProtocolVersion = e.AsfProtocolVersion;
			connectionInfo.Peer.Address = e.ConnectionInfo != null && e.ConnectionInfo.Address != null ? e.ConnectionInfo.Address.Name : "";
			connectionInfo.Peer.AcceptedCertError = e.AcceptedCertError;
			connectionInfo.Peer.SecurityLevelString = e.SecurityLevelString;
			Log.WriteInfo(LogContexts.ClientApplication, "OnPeerInfoAvailable ProcessID: {0}, WorkstationID: {1}, DisplayName: {2}, ProgramName: {3}, ProtocolVersion: {4}, Address: {5} Security Level: {6}", connectionInfo.Peer.ProcessID, connectionInfo.Peer.WorkstationID, connectionInfo.Peer.DisplayName, connectionInfo.Peer.ProgramName, connectionInfo.Peer.ProtocolVersion, connectionInfo.Peer.Address, connectionInfo.Peer.SecurityLevelString); ;

		}
		void OnViewerEnteredJoint(object sender, WireProtocolViewerEnteredJointArgs e)
		{
			// Accepts the pending connection with an empty show-message before the joint event is
			// passed on.
			if (waitingForPermissionToConnect)
			{
				SendSysFyiShowMessage(WireProtocol.MessageMsgInfo.CONNECTION_ACCEPTED, 0, "");
			}
			if (ViewerEnteredJoint != null)
			{
				ViewerEnteredJoint(this, e);
			}
		}
		void OnViewerLeftJoint(object sender, WireProtocolViewerLeftJointArgs e)
		{
			// Forwards a viewer leaving the joint to public subscribers with this object as
			// sender.
			if (ViewerLeftJoint != null)
			{
				ViewerLeftJoint(this, e);
			}
		}
		void OnFyiMedControlId(object sender, WireProtocolFyiControlIdEventArgs e) {
			// Relays the medium control id notification to the private delegate.
			if (FyiMedControlId != null) {
				FyiMedControlId(this, e);
			}
		}

		void OnRestrictRights(object sender, WireProtocolRestrictRights e)
		{
			// RestrictRights is public; RestrictRightsExtended below is private, but both are
			// relayed the same way.
			if (RestrictRights != null)
			{
				RestrictRights(this, e);
			}
		}

		void OnRestrictRightsExtended(object sender, WireProtocolRestrictRightsExtended e)
		{
			if (RestrictRightsExtended != null)
			{
				RestrictRightsExtended(this, e);
			}
		}

		void OnRequestCommand(object sender, WireProtocolRequestCommand e)
		{
			// Relays the command request from the session without acting on it here.
			if (RequestCommand != null)
			{
				RequestCommand(this, e);
			}
		}

		void OnRequestAutocheckpoint(object sender, WireProtocolRequestAutocheckpoint e)
		{
		 // Relays the autocheckpoint request from the session.
		 if (RequestAutocheckpoint != null)
		 {
			 RequestAutocheckpoint(this, e);
		 }
		}

		void OnRequestPauseTime(object sender, WireProtocolPauseTime e)
		{
		 // Relays the pause request from the session.
		 if (RequestPauseTime != null)
		 {
			 RequestPauseTime(this, e);
		 }
		}

		void OnRequestResumeTime(object sender, WireProtocolResumeTime e)
		{
		 // Relays the resume request from the session.
		 if (RequestResumeTime != null)
		 {
			 RequestResumeTime(this, e);
		 }
		}

		void OnRequestScreenParameters(object sender, WireProtocolScreenParameters e)
		{
			// The parameters are stored before subscribers run, so the stored value is already
			// updated when they see the request.
			OverridenScreenParams = e;
		 if (RequestScreenParameters != null)
		 {
			 RequestScreenParameters(this, e);
		 }
		}

		//######################################
		// Protected methods
		protected void NotifyAcceptApplication() {
			// Raised only on the first successful session connect, once the state reaches
			// CNCompleted.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyAcceptApplication called");
			if (AcceptApplication != null) {
				AcceptApplication(this, new EventArgs());
			}
		}
		protected void NotifyConnectSucceeded() {
			// Raised from DoAfterSinksAttached once both sinks are attached, not when the session
			// itself connects.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyConnectSucceeded called");
			if (ConnectSucceeded != null) {
				ConnectSucceeded(this, new ConnectedEventArgs());
			}
		}
		protected void NotifyConnectFailed(ErrorEventArgs e) {
			Log.WriteError(LogContexts.ClientApplication, "NotifyConnectFailed Error: {0}", e.Exception.Message);
			// The state changes before subscribers run, so handlers already observe Disconnecting.
			applicationState = ClientApplicationState.Disconnecting;
			if (ConnectFailed != null) {
				ConnectFailed(this, e);
			}
		}
		protected void NotifyGeneralFailureError(Exception exception) {
			// Also used by PeerRequestedApplication for an unsupported application name.
			Log.WriteError(LogContexts.ClientApplication, "NotifyGeneralFailureError Error: {0}", exception.Message);
			if (GeneralFailureError != null) {
				GeneralFailureError(this, new ErrorEventArgs(exception));
			}
		}
		protected void NotifyDisconnected(int HResult) {
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyDisconnected called");			
			// Resets the state to Idle so a new Connect can start from a known state.
			applicationState = ClientApplicationState.Idle;
			if (Disconnected != null) {
				Disconnected(this, new DisconnectedEventArgs(HResult));
			}
		}
		protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState progress) {
			// Wraps the session progress state in new event arguments.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyConnectionProgress Progress: {0}", progress);
			if (ConnectionProgress != null) {
				ConnectionProgress(this, new ConnectionProgressEventArgs(progress));
			}
		}
		protected void NotifyRequestStart() {
			// Raised from OnStartOutgoing after the requested version has been recorded.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyRequestStart called");
			if (RequestStart != null) {
				RequestStart(this, EventArgs.Empty);
			}
		}
		protected void NotifyStart() {
			// Raised from OnStartIncoming before any incoming stream exists.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyStart called");
			if (MediumStart != null) {
				MediumStart(this, EventArgs.Empty);
			}
		}
		protected void NotifyRequestStop() {
			// Raised from OnRequestStopOutgoing before any AutoStop cleanup.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyRequestStop called");
			if (RequestStop != null) {
				RequestStop(this, EventArgs.Empty);
			}
		}
		protected void NotifyBeginReading() {
			// Raised from ProcessData after a new incoming stream is created, so subscribers can
			// fetch IncomingStream.
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyBeginReading called");
			if (BeginReading != null) {
				BeginReading(this, new EventArgs());
			}
		}
		protected void NotifyReqAppOptions(Asf.ASF_SYS_REQ_APPOPTIONS appOpt)
		{
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyReqAppOptions Options: {0}", appOpt);
			if (ReqAppOptions != null)
			{
				ReqAppOptions(this, appOpt);
			}
		}
		protected void NotifyFyiAppOptions(Asf.ASF_FYI_APPOPTIONS appOpt)
		{
			Log.WriteInfo(LogContexts.ClientApplication, "NotifyFyiAppOptions Options: {0}", appOpt);
			if (FyiAppOptions != null)
			{
				FyiAppOptions(this, appOpt);
			}
		}
		//######################################
		// Private members

		InstanceLogger instanceLogger;
		/// <summary>
		/// These flags are set only in the constructor.
		/// </summary>
		public bool IsServer { get; private set; }
		public bool IsReverseConnection { get; private set; }
		public bool AutoStart { get; private set; }
		public bool AutoStop { get; private set; }
		public bool DidAutoStart { get; private set; }

		/// <summary>
		/// Every Log call in this class resolves to this property, which creates the per-instance
		/// logger on first use.
		/// </summary>
		InstanceLogger Log {
			get {
				if (instanceLogger == null) {
					instanceLogger = new InstanceLogger(Debug.Log, this);
				}
				return instanceLogger;
			}
		}
	}
}
