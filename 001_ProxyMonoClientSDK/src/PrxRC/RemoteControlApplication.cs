/*
 * Connects a remote-control viewer to a host or a recorded session through a gateway, and turns
 * the session's protocol traffic into public events for the caller. The transport session calls
 * back into the incoming and outgoing medium handlers. Incoming graphics bytes are inflated if
 * needed and written to a ring-buffer stream, which the inbound manager reads and draws on the
 * display. User input goes the other way: it is zlib-compressed into a ring buffer that the
 * transport reads. For recordings, a playback time keeper drives position, play-limit requests,
 * seeking and state changes, and the connection-state field decides which requests may be sent.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using NetSessionMgrDef = Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using System.IO;
using Ionic.Zlib;
using System.Threading.Tasks;
using System.Linq;

namespace Proxy.Mono.ClientSDK.PrxRC
{
	public class RemoteControlApplication: IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing, IAsfApplication, IAsfApplicationViewer
	{
		/// <summary>
		/// Raised only by the session's progress callback, with the progress state passed through
		/// unchanged.
		/// </summary>
		public event EventHandler<ConnectionProgressEventArgs> ConnectionProgress;
		/// <summary>
		/// Raised from OnStartIncoming when the first incoming graphics medium starts, not when the
		/// transport itself connects, and only while the state is not already Connected.
		/// </summary>
		public event EventHandler<ConnectedEventArgs> ConnectSucceeded;
		// Connection was not established, see exception for failure reason
		public event EventHandler<ErrorEventArgs> ConnectFailed;
		// General failure.  You will receive one of these events if:
		// 1) We could not connect to any gateways, or
		// 2) We successfully connected, but the session is aborted by the host,
		//    due to vertical or horizontal version mismatch, or some other
		//    connection error
		public event EventHandler<ErrorEventArgs> GeneralFailureError;
		public event EventHandler<DisconnectedEventArgs> Disconnected;  // Error code indicates reason of disconnect
		/// <summary>
		/// Carries the time keeper's virtualized position in seconds; after a seek completes it
		/// repeats the last position received during the seek.
		/// </summary>
		public event EventHandler<PlaybackProgressEventArgs> PlaybackProgress;
		/// <summary>
		/// Besides the time keeper's own states, this also reports NoConnection on disconnect or a
		/// failed connect, and End when the session ends.
		/// </summary>
		public event EventHandler<PlaybackStateChangeEventArgs> PlaybackStateChanged;
		/// <summary>
		/// Raised with a fresh ErrorEventArgs as its argument; read HasInputControl for the new
		/// value.
		/// </summary>
		public event EventHandler InputControlChanged;
		public event EventHandler<HostMessageEventArgs> HostMessage;
		public event EventHandler<TrialLicenseInformationEventArgs> TrialLicenseInformation;
		/// <summary>
		/// Raised with null event arguments.
		/// </summary>
		public event EventHandler SeekComplete;
		public event EventHandler<ManagedVisualEffectsChangedEventArgs> ManagedVisualEffectsChanged;
		public event EventHandler<BlankHostScreenChangedEventArgs> BlankHostScreenChanged;
		public event EventHandler<HostServiceFeaturesChangedEventArgs> HostServiceFeaturesChanged;
		public event EventHandler<SuppressHostConsoleInputChangedEventArgs> SuppressHostConsoleInputChanged;
		public event EventHandler<HostVersionAvailableEventArgs> HostVersionAvailable;
		public event EventHandler<PeerInfoEventArgs> PeerInfoAvailable;
		

		/// <summary>
		/// Output buffers handed to the decompressor; the list is kept and reused across
		/// ProcessData calls rather than built per call.
		/// </summary>
		private List<byte[]> DecompressionOutputBuffers = new List<byte[]>();

		/// <summary>
		/// States move Idle to Connecting in the connect methods, to Connected on the first
		/// incoming medium start, to Disconnecting on Close or a failed connect, and back to Idle
		/// when Disconnected is raised.
		/// </summary>
		enum ConnectionState
		{
			Idle = 0,
			Connecting = 1,
			Connected = 2,
			Disconnecting = 3
		}

		public class ConnectionProgressEventArgs: System.EventArgs
		{
			public ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState progressState)
			{
				progress = progressState;
			}

			public NetSessionMgrDef.ProgressState Progress
			{
				get
				{
					return progress;
				}
			}
			
			private NetSessionMgrDef.ProgressState progress;
		}

		public class PlaybackStateChangeEventArgs : System.EventArgs
		{
			public PlaybackStateChangeEventArgs(PlaybackStateEnum playbackState)
			{
				PlaybackState = playbackState;
			}

			public PlaybackStateEnum PlaybackState
			{
				get;
				protected set;
			}
		}

		public class ConnectedEventArgs : System.EventArgs
		{
			public ConnectedEventArgs()
			{
			}
		}

		public class ErrorEventArgs : System.EventArgs
		{
			public ErrorEventArgs()
			{
				Exception = null;
			}

			public ErrorEventArgs(System.Exception exception)
			{
				Exception = exception;
			}
			
			/// <summary>
			/// The caller's sign-on dictionary is kept by reference and changed in place by the
			/// next line; Dictionary.Add throws ArgumentException if it already holds that key.
			/// </summary>
			public ErrorEventArgs(System.Exception exception, string supportedAuthMethods, Dictionary<string,string> pimSignonInfo)
			{
				Exception = exception;
				SupportedAuthMethods = supportedAuthMethods;
				PimSignonInfo = pimSignonInfo;	
				PimSignonInfo?.Add("_supportedAuthMethods", supportedAuthMethods);	
			}

			public System.Exception Exception
			{
				get;
				private set;
			}
			public string SupportedAuthMethods
			{
				get;
				private set;
			}
			public Dictionary<string,string> PimSignonInfo
			{
				get;
				private set;
			}
			/// <summary>
			/// True when the method list contains ACCESSTOKEN anywhere, in any case:
			/// "password,AccessToken" gives true, while null or an empty string gives false.
			/// </summary>
			public bool SupportsTokenauth
			{
				get
				{
					return !string.IsNullOrEmpty(SupportedAuthMethods) && 
									SupportedAuthMethods.IndexOf("ACCESSTOKEN", StringComparison.InvariantCultureIgnoreCase) != -1;
				}
			}
		}


		public class DisconnectedEventArgs : System.EventArgs
		{
			public DisconnectedEventArgs(int errorCode)
			{
				ErrorCode = errorCode;
			}
			public int ErrorCode
			{
				get;
				protected set;
			}

		}

		public class PlaybackProgressEventArgs : System.EventArgs
		{
			public PlaybackProgressEventArgs(double playbackPosition)
			{
				position = playbackPosition;
			}

			public double Position
			{
				get
				{
					return position;
				}
			}
			
			private double position;
		}


		/// <summary>
		/// Derives from ErrorEventArgs, so it also has an Exception property, which stays null
		/// because the parameterless base constructor runs.
		/// </summary>
		public class HostMessageEventArgs : ErrorEventArgs
		{
			public HostMessageEventArgs(string message, bool allowOk, bool allowDisconnect, bool waitForConnection, bool waitForPermission)
			{
				AllowOk = allowOk;
				AllowDisconnect = allowDisconnect;
				WaitForConnection = waitForConnection;
				Message = message;
				WaitForPermission = waitForPermission;
			}

			public bool AllowOk
			{
				get;
				protected set;
			}

			public bool AllowDisconnect
			{
				get;
				protected set;
			}

			public bool WaitForConnection
			{
				get;
				protected set;
			}

			public string Message
			{
				get;
				protected set;
			}

			/// <summary>
			/// Set-only: the value goes into a private field and has no public getter.
			/// </summary>
			protected bool WaitForPermission
			{
				set
				{
					waitForPermission = value;
				}
			}
			
			private bool waitForPermission;

		}

		/// <summary>
		/// Both values are kept only in private fields behind protected setters.
		/// </summary>
		public class TrialLicenseInformationEventArgs : System.EventArgs
		{
			public TrialLicenseInformationEventArgs(DateTime e, ProductTypeEnum s)
			{
				TrialExpirationDate = e;
				ProductType = s;
			}

			protected DateTime TrialExpirationDate
			{
				set
				{
					trialExpirationDate = value;
				}
			}
			
			private DateTime trialExpirationDate;

			protected ProductTypeEnum ProductType
			{
				set
				{
					productType = value;
				}
			}
			private ProductTypeEnum productType;

		}

		public class ManagedVisualEffectsChangedEventArgs : System.EventArgs
		{
			public ManagedVisualEffectsChangedEventArgs(VisualEffectsFlags flags)
			{
				Flags = flags;
			}

			public VisualEffectsFlags Flags
			{
				get;
				set;
			}
		}

		public class BlankHostScreenChangedEventArgs : System.EventArgs
		{
			public BlankHostScreenChangedEventArgs(bool blank)
			{
				Blank = blank;
			}

			public bool Blank
			{
				get;
				set;
			}
		}

		public class HostServiceFeaturesChangedEventArgs : System.EventArgs
		{
			public HostServiceFeaturesChangedEventArgs(uint serviceFeatures)
			{
				ServiceFeatures = serviceFeatures;
			}

			public uint ServiceFeatures
			{
				get;
				set;
			}
		}

		public class SuppressHostConsoleInputChangedEventArgs : System.EventArgs
		{
			public SuppressHostConsoleInputChangedEventArgs(bool suppress)
			{
				Suppress = suppress;
			}

			public bool Suppress
			{
				get;
				set;
			}
		}

		public class HostVersionAvailableEventArgs : System.EventArgs
		{
			public HostVersionAvailableEventArgs(HostVersionInfo version)
			{
				Version = version;
			}

			public HostVersionInfo Version
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Both arguments are passed through to the client session. The read-ahead window starts at
		/// 2000 ms, and the time keeper handlers attached here are removed again on each
		/// disconnect.
		/// </summary>
		public RemoteControlApplication(ICryptoV6 cryptography = null, Guid? appSpecificProcessId = null)
		{
			session = null;
			incomingStreamCompressionEnabled = false;
			targetItem = "";
			targetItemType = ItemNameType.SERVICE_NAME;
			asfDataWriter = null;
			display = null;
			currentSessionLength = 0;
			incomingCompressionType = CompressionType.NOCOMPRESSION;
			incomingCompressionOptions = 0;
			outboundManager = new OutboundManager();
			timeKeeper = new PlaybackTimeKeeper();
			timeKeeper.PositionChanged += OnTimeKeeperPositionChanged;
			timeKeeper.StateChanged += OnTimeKeeperStateChanged;
			timeKeeper.SeekComplete += OnTimeKeeperSeekComplete;
			timeKeeper.EndOfSession += OnTimeKeeperEndOfSession;
			inboundManager = new InboundManager(outboundManager, timeKeeper);
			connectionState = ConnectionState.Idle;
			playbackReadAhead = TimeSpan.FromMilliseconds(2000);
			lastPlaybackLimitSendPosition = TimeSpan.Zero;
			incomingStreamDecompression = null;
			initialVisualEffects = VisualEffectsFlags.None;
			viewOnlyMode = false;

			PlaybackPosition = 0.0f;

			// The session is created once and reused for every later connect; all of its callbacks
			// come back to the handlers below.
			session = new ClientSession(appSpecificProcessId);
			session.ConnectFailed += OnClientSessionConnectFailed;
			session.ConnectSucceeded += OnClientSessionConnectSucceeded;
			session.Disconnected += OnClientSessionDisconnected;
			session.ConnectionProgress += OnClientSessionConnectionProgress;
			session.GeneralFailureError += OnClientSessionGeneralFailureError;
			session.FyiNonFatalError += OnClientSessionFyiNonFatalError;
			session.FyiVersionDetail += OnClientSessionFyiVersionDetail;
			session.PeerInfoAvailable += OnClientSessionPeerInfoAvailable;
			session.SetApplication(this);
			session.SetCryptography(cryptography);
			session.InteroperabilityIds = new ushort[] {0x0063};
		}

		private void OnClientSessionPeerInfoAvailable(object sender, PeerInfoEventArgs e)
		{
			if(PeerInfoAvailable != null)
			{
				PeerInfoAvailable(sender, e);
			}
		}

		/// <summary>
		/// A display must be set first, or this throws before any state changes. The session
		/// reports the outcome through its own events, which end up in ConnectFailed, or in
		/// ConnectSucceeded once graphics start.
		/// </summary>
		public void ConnectToHostViaGateway(string protocol, string gatewayAddress, int gatewayPort, string hostname, string username, string password)
		{
			if (display == null)
			{
				throw new System.ArgumentNullException();
			}
			hasInputControl = false;
			targetItem = hostname;
			targetItemType = ItemNameType.SERVICE_NAME;
			// Only a recording enables the time keeper, in OnClientSessionConnectSucceeded; for a
			// live host it stays off.
			timeKeeper.Enabled = false;
			// A disconnect drops this application from the session.
			session.SetApplication(this);
			connectionState = ConnectionState.Connecting;
			session.ProgramName = ProgramName;
			// An empty display name is sent as null rather than as an empty string.
			session.NetworkName = string.IsNullOrEmpty(DisplayName) ? null : DisplayName;
			session.EnduserClientAddr = EnduserClientAddr;
			// The application name given here is also announced again in
			// OnClientSessionConnectSucceeded.
			session.Connect(protocol, gatewayAddress, gatewayPort, username, password, "cRC2", "");
		}

		/// <summary>
		/// Same flow as ConnectToHostViaGateway, except that the target is a recording name, so the
		/// time keeper is enabled and resumed once the session connects.
		/// </summary>
		public void ConnectToRecordingSessionViaGateway(string protocol, string gatewayAddress, int gatewayPort, string recordingName, string username, string password)
		{
			if (display == null)
			{
				throw new System.ArgumentNullException();
			}
			// A disconnect detaches the time keeper's handlers and drops this application from the
			// session; both are attached again here, once.
			timeKeeper.PositionChanged -= OnTimeKeeperPositionChanged;
			timeKeeper.PositionChanged += OnTimeKeeperPositionChanged;
			timeKeeper.StateChanged -= OnTimeKeeperStateChanged;
			timeKeeper.StateChanged += OnTimeKeeperStateChanged;
			timeKeeper.SeekComplete -= OnTimeKeeperSeekComplete;
			timeKeeper.SeekComplete += OnTimeKeeperSeekComplete;
			timeKeeper.EndOfSession -= OnTimeKeeperEndOfSession;
			timeKeeper.EndOfSession += OnTimeKeeperEndOfSession;
			session.SetApplication(this);
			targetItem = recordingName;
			targetItemType = ItemNameType.RECORDING_NAME;
			connectionState = ConnectionState.Connecting;
			session.ProgramName = ProgramName;
			session.NetworkName = string.IsNullOrEmpty(DisplayName) ? null : DisplayName;
			session.EnduserClientAddr = EnduserClientAddr;
			session.Connect(protocol, gatewayAddress, gatewayPort, username, password, "cRC2", "");
		}
		
		public PrxGraphicsDisplay Display
		{
			set
			{
				display = value;
			}
		}

		public string ProgramName
		{
			get
			{
				return programName;
			}
		}

		public string DisplayName
		{
			get
			{
				return displayName;
			}
		}

		public string EnduserClientAddr
		{
			get
			{
				return endUserClientAddr;
			}
		}


		/// <summary>
		/// Incoming is stopped without waiting for the inbound manager to finish, then outgoing
		/// streams are dropped, and only then is the session closed. The state stays Disconnecting
		/// until the session reports the disconnect.
		/// </summary>
		public void Close(bool terminate = false)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "Close(Terminate={0})", terminate);
			if (session != null)
			{
				connectionState = ConnectionState.Disconnecting;
				InternalStopIncoming(false);
				InternalStopOutgoing();
				session.Close(terminate);
			}
		}

		public OutboundManager Outbound
		{
			get
			{
				return outboundManager;
			}
		}

		public uint RecordingSessionLength
		{
			get
			{
				// Guards the read with this instance's lock; the same lock also serialises the
				// outgoing-stream teardown.
				lock (this)
				{
					return currentSessionLength;
				}
			}
		}

		public bool HasInputControl
		{
			get
			{
				return hasInputControl;
			}
		}
		
		public bool ViewOnly
		{
			set
			{
				viewOnlyMode = value;
			}
		}

		/// <summary>
		/// Does nothing before a data writer exists. The grant shows up later through
		/// ProcessControlId, which updates HasInputControl.
		/// </summary>
		public void TakeInputControl(bool unconditional)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "TakeInputControl(Unconditional={0})", unconditional);
			if (asfDataWriter != null)
			{
				asfDataWriter.SendMediumControlReqGrantControl(MediumType.MEDIUM_USER_INPUT, unconditional);
			}
		}

		public void ReleaseInputControl()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "ReleaseInputControl");
			if (asfDataWriter != null)
			{
				asfDataWriter.SendMediumControlReqReleaseControl(MediumType.MEDIUM_USER_INPUT);
			}
		}

		public bool AllowUntrustedCertificate
		{
			set
			{
				session.AllowUntrustedCertificate = value;
			}
		}

		public void Pause()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "Pause requested");
			timeKeeper.Pause();
		}

		/// <summary>
		/// From Stopped, playback restarts at the beginning: the play limit is reset to the
		/// read-ahead window (2000 ms by default) and the position to 0 before the time keeper
		/// resumes. From Paused it just resumes.
		/// </summary>
		public void Resume()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "Resume requested");
			if (timeKeeper.State == PlaybackTimeKeeperStateEnum.Stopped)
			{
				lastPlaybackLimitSendPosition = TimeSpan.Zero;
				asfDataWriter.SendSysSetPlayLimit((uint)playbackReadAhead.TotalMilliseconds);
				asfDataWriter.SendSysSetPlayPosition(0);
				timeKeeper.StartingBytePosition = 0;
			}
			timeKeeper.Resume();
		}

		public void ChangePlaybackSpeed(double newSpeed)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "ChangePlaybackSpeed(NewSpeed={0})", newSpeed);
			timeKeeper.Multiplier = newSpeed;
		}

		/// <summary>
		/// The position is in seconds. Rendering stays off until OnTimeKeeperSeekComplete turns it
		/// back on. A request is sent only when the target differs from the current position:
		/// seeking to 30.5 s sends position 30500 ms and play limit 32500 ms.
		/// </summary>
		public void Seek(double newPosition)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "Seek(NewPosition={0}) PlaybackPosition: {1}", newPosition, PlaybackPosition);
			pendingSeekPosition = newPosition;

			display.DisableRender();
			timeKeeper.Seek(newPosition);

			if (pendingSeekPosition != PlaybackPosition)
			{
				// Recording the seek target as the last limit point stops
				// OnTimeKeeperPositionChanged from resending a limit right after the seek.
				lastPlaybackLimitSendPosition = TimeSpan.FromSeconds(pendingSeekPosition);
				asfDataWriter.SendSysSetPlayPosition((uint)(pendingSeekPosition * 1000));
				asfDataWriter.SendSysSetPlayLimit((uint)(playbackReadAhead.TotalMilliseconds + pendingSeekPosition * 1000));
			}
		}

		public VisualEffectsFlags InitialVisualEffects
		{
			get
			{
				return initialVisualEffects;
			}
			set
			{
				initialVisualEffects = value;
			}
		}
		/// <summary>
		/// Sends only while connecting or connected, and only if forced or while this client holds
		/// input control. The flags travel as four bytes in the machine's byte order.
		/// </summary>
		public void RequestDisableVisualEffects(VisualEffectsFlags flags, bool force)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RequestDisableVisualEffects");
			if ((connectionState == ConnectionState.Connected || connectionState == ConnectionState.Connecting) && (force || hasInputControl))
			{
				APPOPTION i = new APPOPTION();
				i.AppOptionId = (uint)NetSessionMgrDef.ApplicationOption.MuteVisualEffect;						
				i.AppOptionData = BitConverter.GetBytes((uint)flags);					
				asfDataWriter.SendSysReqAppOptions(new APPOPTION[] {i});
			}
		}

		/// <summary>
		/// Ignored when idle or disconnecting; the host's answer comes back as a
		/// DisableInputSuppression application option.
		/// </summary>
		public void RequestSuppressHostConsoleInput(bool suppress)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RequestSuppressHostConsoleInput(Suppress={0})", suppress);
			if (connectionState == ConnectionState.Connected || connectionState == ConnectionState.Connecting)
			{
				asfDataWriter.SendMediumControlReqCommandSuppress(suppress);
			}
		}

		/// <summary>
		/// Ignored when idle or disconnecting; the result comes back as a SuppressScreen
		/// application option.
		/// </summary>
		public void RequestBlankHostScreen(bool blank)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RequestBlankHostScreen(Blank={0})", blank);
			if (connectionState == ConnectionState.Connected || connectionState == ConnectionState.Connecting)
			{
				asfDataWriter.SendMediumControlReqCommandBlank(blank);
			}
		}

		public double PlaybackPosition
		{
			get;
			protected set;
		}

		/// <summary>
		/// Waits for the inbound manager to stop and halts the time keeper before clearing the
		/// session length. NoConnection is raised before Disconnected, and Disconnected sets the
		/// state back to Idle.
		/// </summary>
		private void OnClientSessionDisconnected(object sender, Proxy.Mono.Transport.PrxNetClient.DisconnectedEventArgs e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnClientSessionDisconnected: 0x{0:X8}", e.HResult);
			InternalStopIncoming();
			timeKeeper.Stop();
			// Time keeper handlers are attached in the constructor and on connecting to a recording.
			// After this point no further playback position, state or seek events reach the caller
			// until this instance connects to a recording again.
			timeKeeper.PositionChanged -= OnTimeKeeperPositionChanged;
			timeKeeper.StateChanged -= OnTimeKeeperStateChanged;
			timeKeeper.SeekComplete -= OnTimeKeeperSeekComplete;
			timeKeeper.EndOfSession -= OnTimeKeeperEndOfSession;
			timeKeeper.Enabled = false;
			currentSessionLength = 0;
			NotifyPlaybackStateChanged(PlaybackStateEnum.NoConnection);
			NotifyDisconnected(e.HResult);
		}

		/// <summary>
		/// For a recording, playback starts here. The application-sink notice is what the peer
		/// answers with PeerSinkAttached, which in turn requests the graphics medium.
		/// </summary>
		private void OnClientSessionConnectSucceeded(object sender, Proxy.Mono.Transport.PrxNetClient.ConnectedEventArgs e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnClientSessionConnectSucceeded");
			if (targetItemType == ItemNameType.RECORDING_NAME)
			{
				timeKeeper.Enabled = true;
				timeKeeper.Resume();
			}
			asfDataWriter.SendSysFyiAppSinkAttached("cRC2");
		}

		/// <summary>
		/// NoConnection is reported first; NotifyConnectFailed then moves the state to
		/// Disconnecting before raising ConnectFailed.
		/// </summary>
		private void OnClientSessionConnectFailed(object sender, Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs e)
		{
			Debug.Log.WriteError(Debug.Log.LogItems.BaseLogs, "OnClientSessionConnectFailed: {0}", e.Exception);
			NotifyPlaybackStateChanged(PlaybackStateEnum.NoConnection);
			NotifyConnectFailed(e.Exception, e.SupportedAuthMethods, e.PimSignonInfo);
		}

		private void OnClientSessionConnectionProgress(object sender, Proxy.Mono.Transport.PrxNetClient.ConnectionProgressEventArgs e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnClientSessionConnectionProgress: {0}", e.Progress);
			NotifyConnectionProgress(e.Progress);
		}

		private void OnClientSessionGeneralFailureError(object sender, Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs e)
		{
			Debug.Log.WriteError(Debug.Log.LogItems.BaseLogs, "OnClientSessionGeneralFailureError: {0}", e.Exception);
			NotifyGeneralFailureError(e.Exception);
		}

		private void OnClientSessionFyiNonFatalError(object sender, Proxy.Mono.Transport.PrxNetClient.ErrorEventArgs e)
		{
			Debug.Log.WriteError(Debug.Log.LogItems.BaseLogs, "OnClientSessionFyiNonFatalError: {0}", e.Exception);
			NotifyNonFatalError(e.Exception);
		}
		
		private void OnClientSessionFyiVersionDetail(object sender, WireProtocolFyiVersionDetailEventArgs e)
		{
			Debug.Log.WriteError(Debug.Log.LogItems.BaseLogs, "PlatformId: {0}, ProductId: {1}, SoftwareVersion: {2}", 
				e.PlatformId, e.ProductId, e.SoftwareVersion);
			NotifyHostVersionAvailable(
				new HostVersionInfo(e.PlatformId, e.ProductId, e.SoftwareVersion));
		}

		/// <summary>
		/// While seeking, positions are only logged and remembered. Otherwise the play limit moves
		/// forward once the position is more than half the read-ahead past the last limit point.
		/// With 2000 ms: last point 0, position 1.2 s gives 1200 &gt; 1000, so limit 3200 is sent
		/// and 1.2 s is stored; at 2.0 s the gap is 800, so nothing is sent.
		/// </summary>
		private void OnTimeKeeperPositionChanged(object sender, PlaybackTimeKeeperPositionChangedEventArgs e)
		{
			if (timeKeeper.State != PlaybackTimeKeeperStateEnum.Seeking)
			{
				if (e.VirtualizedPosition - lastPlaybackLimitSendPosition > TimeSpan.FromMilliseconds(playbackReadAhead.TotalMilliseconds / 2))
				{
					Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "SET PLAY LIMIT: {0}", (uint)(e.VirtualizedPosition.TotalMilliseconds + playbackReadAhead.TotalMilliseconds));
					asfDataWriter.SendSysSetPlayLimit((uint)(e.VirtualizedPosition.TotalMilliseconds + playbackReadAhead.TotalMilliseconds));
					lastPlaybackLimitSendPosition = e.VirtualizedPosition;
				}

				PlaybackPosition = e.VirtualizedPosition.TotalSeconds;

				NotifyPlaybackProgress(e.VirtualizedPosition.TotalSeconds);
			}
			else
			{
				Debug.Log.WriteError(Debug.Log.LogItems.BaseLogs, "Seek position: {0}", e.VirtualizedPosition);
			}
			// Kept even during a seek, so that OnTimeKeeperSeekComplete can report where the seek
			// landed.
			lastRecievedTimekeeperPosition = e.VirtualizedPosition.TotalSeconds;
		}

		private void OnTimeKeeperStateChanged(object sender, PlaybackTimeKeeperStateChangeEventArgs e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnTimeKeeperStateChanged(State={0})", e.State);
			// Any time keeper state not matched below is reported as Stopped.
			PlaybackStateEnum state = PlaybackStateEnum.Stopped;

			switch (e.State)
			{
				case PlaybackTimeKeeperStateEnum.Playing:
					state = PlaybackStateEnum.Playing;
					break;
				case PlaybackTimeKeeperStateEnum.Paused:
					state = PlaybackStateEnum.Paused;
					break;
				case PlaybackTimeKeeperStateEnum.Stopped:
					state = PlaybackStateEnum.Stopped;
					break;
				case PlaybackTimeKeeperStateEnum.Seeking:
					state = PlaybackStateEnum.Seeking;
					break;
			}

			NotifyPlaybackStateChanged(state);
		}

		/// <summary>
		/// Rendering, which Seek turned off, is turned back on and the display redrawn before
		/// callers hear of the new position.
		/// </summary>
		private void OnTimeKeeperSeekComplete(object sender, EventArgs e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnTimeKeeperSeekComplete");
			display.EnableRender();
			display.Render();
			NotifySeekComplete();
			NotifyPlaybackProgress(lastRecievedTimekeeperPosition);
		}

		/// <summary>
		/// The time keeper has stopped at the end of the recording: End follows its Stopped.
		/// </summary>
		private void OnTimeKeeperEndOfSession(object sender, EventArgs e)
		{
			NotifyPlaybackStateChanged(PlaybackStateEnum.End);
		}

		public MediumType IncomingMediumId
		{
			get
			{
				return MediumType.MEDIUM_GRAPHICS;
			}
		}


		/// <summary>
		/// The incoming side supplies the writer; OnStartOutgoing only uses its own writer if this
		/// one was never set.
		/// </summary>
		public void InitIncoming(IAsfDataWriter writer)
		{
			asfDataWriter = writer;
		}
		

		/// <summary>
		/// Clears the discard flag so ProcessData accepts data again. It stops any earlier inbound
		/// run and waits for it. The new incoming stream is not built here but on the first
		/// ProcessData after the state becomes Connected, which NotifyConnectSucceeded sets just
		/// before.
		/// </summary>
		public void OnStartIncoming()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnStartIncoming");
			dumpIncoming = false;
			inboundManager.RequestStop();
			if (incomingStarted)
			{
				incomingStream.CancelCurrentOperations();
				inboundManager.WaitForStop();
				inboundManager.InboundError -= InboundManagerInboundError;
				incomingStarted = false;
			}
			if (connectionState != ConnectionState.Connected)
			{
				NotifyConnectSucceeded();
			}
			timeKeeper.ReceivedMediumStart();
		}

		public void OnStopIncoming()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnStopIncoming");
			InternalStopIncoming();
		}

		/// <summary>
		/// Data is thrown away while dumpIncoming is set, meaning after a stop and before the next
		/// medium start. The stream is created lazily here, and only once connected; until then,
		/// data that arrives is dropped because incomingStream is still null.
		/// </summary>
		public async Task ProcessData(byte[] data, int offset, int count)
		{
			try
			{
				Debug.Log.WriteDebug(Debug.Log.LogItems.BaseLogs, "ProcessData {0}", count);
				if (dumpIncoming)
				{
					Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "PROCESS DATA DUMPING");
				}
				else
				{
					if (!incomingStarted)
					{
						if(connectionState == ConnectionState.Connected)
						{
							CreateIncomingStream();
						}
					}

					if (incomingStream != null)
					{
						if (incomingStreamCompressionEnabled)
						{
							// The return value is used as the total byte count inflated into the
							// buffer list; zero or less writes nothing and queues nothing.
							int inflateResults = incomingStreamDecompression.InflateToBufferList(data, offset, count, DecompressionOutputBuffers);
							if (inflateResults > 0)
							{
								timeKeeper.QueuedBytes(inflateResults);
								// The output buffers are written in order, each up to its length,
								// until the inflated total is used up. With 4096-byte buffers,
								// 10000 inflated bytes are written as 4096, 4096 and 1808.
								for (var i = 0; inflateResults > 0; ++i)
								{
									var writeAmount  = Math.Min(inflateResults, DecompressionOutputBuffers[i].Length);
									await incomingStream.WriteAsync(DecompressionOutputBuffers[i], 0, writeAmount);
									inflateResults -= writeAmount;
								}
							}
						}
						else
						{
							// Without compression the time keeper is charged for the raw byte
							// count before the write.
							timeKeeper.QueuedBytes(count);
							await incomingStream.WriteAsync(data, offset, count);
						}
					}
				}
			}
			catch( Exception ) 
			{ 
				throw; 
			}
		}
		
		/// <summary>
		/// Only zlib or no compression are accepted; any other algorithm is a protocol error. The
		/// choice takes effect when CreateIncomingStream next runs, at the first data after a
		/// medium start.
		/// </summary>
		public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "ProcessMediumControlSetCompression(Alg={0}, Options={1})", setCompression.idAlgorithm, setCompression.dwOptions);
			if (setCompression.idAlgorithm != CompressionType.ZLIB && setCompression.idAlgorithm != CompressionType.NOCOMPRESSION)
			{
				throw new AsfProtocolError();
			}
			incomingCompressionType = setCompression.idAlgorithm;
			incomingCompressionOptions = setCompression.dwOptions;
		}
		
		public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "ProcessMediumControlFyiActualProtocol(ProtocolNumber={0})", actualProtocol.protocolNumber);
			// A protocol is accepted when it lies in 32..171 and has bit 1 set; masking with 31
			// first does not change that bit. For example, 162, the value requested in
			// PeerSinkAttached, passes, while 160 fails because bit 1 is clear.
			if (actualProtocol.protocolNumber >= 32 && ((actualProtocol.protocolNumber & 31) & 2) != 0 && 
				actualProtocol.protocolNumber <= 171)
			{
				return;
			}
			
			// Not supported
			if (targetItemType == ItemNameType.RECORDING_NAME || targetItemType == ItemNameType.RECORDING_UNIFIER)
			{
				throw new UnsupportedRecordingFormatError();
			}
			throw new UnsupportedScreenModeError();
		}
		
		public MediumType OutgoingMediumId
		{
			get
			{
				return MediumType.MEDIUM_USER_INPUT;
			}
		}
		
		private int OutgoingMediumRequestedVersion
		{
			set
			{
				outboundRequestedVersion = value;
			}
		}

		/// <summary>
		/// Returns the ring buffer holding compressed input, from which the transport reads; it is
		/// null until outgoing starts and after it stops.
		/// </summary>
		public System.IO.Stream GetOutgoingStream()
		{
			return outgoingStreamExternal;
		}

		/// <summary>
		/// The outbound manager is detached first, so no input reaches a half-built stream. Medium
		/// start and zlib compression (options 9) are then announced before the manager is pointed
		/// at the new compressor, so the host knows the format before any compressed byte.
		/// </summary>
		public void OnStartOutgoing(IAsfDataWriter writer, int requestedProtocolVersion)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnStartOutgoing(ProtocolVersion={0})", requestedProtocolVersion);
			OutgoingMediumRequestedVersion = requestedProtocolVersion;
			if (asfDataWriter == null)
			{
				asfDataWriter = writer;
			}
			StopAcceptingDataOnOutgoingStream();
			CreateOutgoingStream();
			asfDataWriter.SendMediumStart(MediumType.MEDIUM_USER_INPUT);
			asfDataWriter.SendMediumControlSetCompression(MediumType.MEDIUM_USER_INPUT, CompressionType.ZLIB, 9);
			StartAcceptingDataOnOutgoingStream();
		}

		public void OnRequestStopOutgoing()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "OnRequestStopOutgoing");
			// Locked so this teardown does not interleave with InternalStopOutgoing or
			// RecordingSessionLength.
			lock (this)
			{
				if (outgoingStreamExternal != null)
				{
					outgoingStreamExternal.CancelCurrentOperations();
				}
				outgoingStreamExternal = null;
				outgoingStreamInternal = null;
				if (asfDataWriter != null)
				{
					asfDataWriter.SendMediumStop(MediumType.MEDIUM_USER_INPUT);
				}
				if (MediumHandlerOutgoingStopped != null)
				{
					MediumHandlerOutgoingStopped(this);
				}
			}
		}
		
		public void ProcessApplicationOptionsRequest(ASF_SYS_REQ_APPOPTIONS options)
		{
		}	
		
		public void ProcessApplicationOptions(ASF_FYI_APPOPTIONS options)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "ProcessApplicationOptions");
			// Each option carries raw bytes that are read in the machine's byte order; unknown
			// option ids are skipped.
			foreach (var item in options.GetAppOptions())
			{
				var option = (NetSessionMgrDef.ApplicationOption)item.AppOptionId;
				Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "APPOPTION: {0}", option.ToString());
				switch (option)
				{
					case NetSessionMgrDef.ApplicationOption.MuteVisualEffect:
					{
						uint flags = BitConverter.ToUInt32(item.AppOptionData, 0);
						NotifyManagedVisualEffectsChanged((VisualEffectsFlags)flags);
						break;
					}
					case NetSessionMgrDef.ApplicationOption.DisableInputSuppression:
					{
						NetSessionMgrDef.InputSuppression suppress = (NetSessionMgrDef.InputSuppression)BitConverter.ToUInt32(item.AppOptionData, 0);
						// Suppression is reported as on only when both the active flag and the
						// active-with-input flag are set.
						NotifySuppressHostConsoleInputChanged((suppress & NetSessionMgrDef.InputSuppression.SuppressionActive) > 0 && (suppress & NetSessionMgrDef.InputSuppression.SuppressionActiveWithInput) > 0);
						break;
					}
					case NetSessionMgrDef.ApplicationOption.SuppressScreen:
					{
						// Only the first two bytes are read; any non-zero value means the host
						// screen is blanked.
						bool blank = BitConverter.ToUInt16(item.AppOptionData, 0) != 0;
						NotifyBlankHostScreenChanged(blank);
						break;
					}
					case NetSessionMgrDef.ApplicationOption.ServiceFeatures:
					{
						// Reads the second 32-bit word, bytes 4 to 7, of the option data; data
						// shorter than eight bytes makes ToUInt32 throw.
						uint service2Features = BitConverter.ToUInt32(item.AppOptionData.ToArray().Skip(4).Take(4).ToArray(), 0);
						NotifyHostServiceFeaturesChanged(service2Features);
						break;
					}
					default:
						break;
				}
			}
		}	
		
		public void ProcessTrialInformation(DateTime e, ProductTypeEnum s)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RemoteControlApplication.ProcessTrialInformation {0} {1}", e.ToString(), s.ToString());
			NotifyTrialLicenseInformation(e, s);
		}
		
		public IAsfMediumHandlerIncoming MediumHandlerIncoming
		{
			get
			{
				return this;
			}
		}
		
		public IAsfMediumHandlerOutgoing MediumHandlerOutgoing
		{
			get
			{
				return this;
			}
		}
		
		public bool SupportsViewer()
		{
			return true;
		}

		
		public ItemNameType TargetItemType
		{
			get
			{
				return targetItemType;
			}
		}
		
		public string TargetItem
		{
			get
			{
				return targetItem;
			}
		}

		/// <summary>
		/// Flags in info pick the buttons. The masked id checks for the waiting-for-permission
		/// message, which also forces disconnect on. For that message with empty host text, the
		/// result begins with "Waiting for permission to connect..." followed by the disconnect
		/// hint. The wait-for-connect flag is passed on as WaitForConnection.
		/// </summary>
		public void ShowHostMessage(uint info, ushort count, string text)
		{
			string message = text;
			bool allowOk = false;
			bool allowDisconnect = false;
			bool waitForTimeout = false;
			bool waitForPermission = false;
			HostDef.MessageId messageId = (HostDef.MessageId)info;

			if (messageId.HasFlag(HostDef.MessageId.MSGBOX_ALLOW_OK))
			{
				allowOk = true;
			}

			if (messageId.HasFlag(HostDef.MessageId.MSGBOX_ALLOW_DISCONNECT))
			{
				allowDisconnect = true;
			}

			if (messageId.HasFlag(HostDef.MessageId.MSGBOX_WAIT_FOR_CONNECT))
			{
				waitForTimeout = true;
			}

			// Waiting for permission always allows disconnect, so the disconnect hint is appended
			// after the waiting text, which follows the host's.
			if((messageId & HostDef.MessageId.MSGBOX_MESSAGEID_MASK) == HostDef.MessageId.MSGID_WAITINGFORPERMISSION)
			{
				// TrimStart removes the leading line breaks when the host text is empty or only
				// whitespace.
				message = (message + "\r\n\r\nWaiting for permission to connect...").TrimStart();
				waitForPermission = true;
				allowDisconnect = true;
			}

			if (allowDisconnect)
			{
				message += "\r\n\r\nClick the Disconnect button to terminate the connection, or wait for the connection to complete.";
			}
			NotifyHostMessage(message, allowOk, allowDisconnect, waitForTimeout, waitForPermission);
		}
		
		public void PeerRequestedApplication(string application)
		{
		}

		/// <summary>
		/// Runs once the peer has attached: it requests the target, asks for input control unless
		/// the viewer is view-only, and starts graphics at protocol 162. It also resets the play
		/// limit to the read-ahead window from position 0 and forces the initial visual effects,
		/// regardless of input control.
		/// </summary>
		public void PeerSinkAttached(string application)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "PeerSinkAttached(PeerApplication={0})", application);
			asfDataWriter.SendSysReqConnect(targetItemType, targetItem);
			if (!viewOnlyMode)
			{
				asfDataWriter.SendMediumControlReqGrantControl(MediumType.MEDIUM_USER_INPUT, false);
			}
			asfDataWriter.SendMediumControlReqStart(MediumType.MEDIUM_GRAPHICS, 162);
			lastPlaybackLimitSendPosition = TimeSpan.Zero;
			asfDataWriter.SendSysSetPlayLimit((uint)playbackReadAhead.TotalMilliseconds);
			asfDataWriter.SendSysSetPlayPosition(0);
			RequestDisableVisualEffects(initialVisualEffects, true);
		}

		public void ProcessTick(uint hundredths)
		{
			timeKeeper.ReceivedTick(hundredths);
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "TICK: {0} (0x{1:x})", hundredths, hundredths);
		}

		public void ProcessTime(uint milliseconds)
		{
			timeKeeper.ReceivedTime(milliseconds);
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "TIME: {0} ( 0x{1:x})", milliseconds, milliseconds);
		}

		public void ProcessEndOfSession()
		{
			timeKeeper.ReceiveEndOfSession();
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "End of Sesssion");
		}

		/// <summary>
		/// The length is stored for RecordingSessionLength and also passed to the time keeper.
		/// </summary>
		public void ProcessSessionLength(uint sessionLength)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "Session Length: {0}", sessionLength);
			currentSessionLength = sessionLength;
			timeKeeper.ReceivedSessionLength(sessionLength);
		}

		/// <summary>
		/// Input control belongs to this client only when the id matches the session's own active
		/// id; any other id clears it.
		/// </summary>
		public void ProcessControlId(long controlId)
		{
			hasInputControl = (controlId == session.ActiveId);
			NotifyInputControlChanged();
		}

		/// <summary>
		/// Guid form of the same check, compared with the session's Guid id.
		/// </summary>
		public void ProcessControlId(Guid controlId)
		{
			hasInputControl = (controlId == session.ActiveIdGuid);
			NotifyInputControlChanged();
		}

		/// <summary>
		/// A failure in the inbound manager tears down the whole connection, not just the incoming
		/// side.
		/// </summary>
		private void InboundManagerInboundError(object sender, InboundManager.InboundErrorEventArgs e)
		{
			EndConnection(e.Exception);
		}

		/// <summary>
		/// This is the only place the state becomes Connected.
		/// </summary>
		protected void NotifyConnectSucceeded()
		{
			connectionState = ConnectionState.Connected;
			if (ConnectSucceeded != null)
			{
				ConnectSucceeded(this, new ConnectedEventArgs());
			}
		}

		protected void NotifyConnectFailed(System.Exception exception, string supportedAuthMethods, Dictionary<string,string> pimSignonInfo)
		{
			connectionState = ConnectionState.Disconnecting;
			if (ConnectFailed != null)
			{
				ConnectFailed(this, new ErrorEventArgs(exception, supportedAuthMethods, pimSignonInfo));
			}
		}

		protected void NotifyGeneralFailureError(System.Exception e)
		{
			if (GeneralFailureError != null)
			{
				GeneralFailureError(this, new ErrorEventArgs(e));
			}
		}

		protected void NotifyNonFatalError(System.Exception e)
		{
			if (NonFatalError != null)
			{
				NonFatalError(this, new ErrorEventArgs(e));
			}
		}

		protected void NotifyDisconnected(int errorCode)
		{
			connectionState = ConnectionState.Idle;
			if (Disconnected != null)
			{
				Disconnected(this, new DisconnectedEventArgs(errorCode));
			}
		}

		protected void NotifyConnectionProgress(NetSessionMgrDef.ProgressState progress)
		{
			if (ConnectionProgress != null)
			{
				ConnectionProgress(this, new ConnectionProgressEventArgs(progress));
			}
		}

		protected void NotifyPlaybackProgress(double position)
		{
			if (PlaybackProgress != null)
			{
				PlaybackProgress(this, new PlaybackProgressEventArgs(position));
			}
		}

		protected void NotifyInputControlChanged()
		{
			if (InputControlChanged != null)
			{
				InputControlChanged(this, new ErrorEventArgs());
			}
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "INPUT CONTROL CHANGED: {0}", hasInputControl.ToString());
		}

		protected void NotifyHostMessage(string message, bool allowOk, bool allowDisconnect, bool waitForConnection, bool waitForPermission)
		{
			if (HostMessage != null)
			{
				HostMessage(this, new HostMessageEventArgs(message, allowOk, allowDisconnect, waitForConnection, waitForPermission));
			}
		}

		private void NotifyPlaybackStateChanged(PlaybackStateEnum playbackState)
		{
			if (PlaybackStateChanged != null)
			{
				PlaybackStateChanged(this, new PlaybackStateChangeEventArgs(playbackState));
			}
		}

		private void NotifyTrialLicenseInformation(DateTime e, ProductTypeEnum s)
		{
			if (TrialLicenseInformation != null)
			{
				TrialLicenseInformation(this, new TrialLicenseInformationEventArgs(e, s));
			}
		}

		private void NotifySeekComplete()
		{
			if (SeekComplete != null)
			{
				SeekComplete(this, null);
			}
		}

		private void NotifyManagedVisualEffectsChanged(VisualEffectsFlags flags)
		{
			if (ManagedVisualEffectsChanged != null)
			{
				ManagedVisualEffectsChanged(this, new ManagedVisualEffectsChangedEventArgs(flags));
			}
		}

		private void NotifyBlankHostScreenChanged(bool blank)
		{
			if (BlankHostScreenChanged != null)
			{
				BlankHostScreenChanged(this, new BlankHostScreenChangedEventArgs(blank));
			}
		}

		private void NotifyHostServiceFeaturesChanged(uint serviceFeatures)
		{
			if (HostServiceFeaturesChanged != null)
			{
				HostServiceFeaturesChanged(this, new HostServiceFeaturesChangedEventArgs(serviceFeatures));
			}
		}

		private void NotifySuppressHostConsoleInputChanged(bool suppress)
		{
			if (SuppressHostConsoleInputChanged != null)
			{
				SuppressHostConsoleInputChanged(this, new SuppressHostConsoleInputChangedEventArgs(suppress));
			}
		}

		private void NotifyHostVersionAvailable(HostVersionInfo version)
		{
			if (HostVersionAvailable != null)
			{
				HostVersionAvailable(this, new HostVersionAvailableEventArgs(version));
			}
		}
		
		/// <summary>
		/// Stops incoming without waiting, and stops the time keeper only if it was enabled (that
		/// is, for recordings). GeneralFailureError is raised before the session is closed without
		/// terminating.
		/// </summary>
		private void EndConnection(Exception e)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "EndConnection(Error={0})", e);
			Debug.Log.WriteException(e);
			InternalStopIncoming(false);
			if (timeKeeper.Enabled)
			{
				timeKeeper.Stop();
			}
			NotifyGeneralFailureError(e);
			session.Close(false);
		}

		private void StopAcceptingDataOnOutgoingStream()
		{
			outboundManager.Stream = null;
		}

		private void StartAcceptingDataOnOutgoingStream()
		{
			outboundManager.Stream = outgoingStreamInternal;
		}

		/// <summary>
		/// The outer ring buffer (4096 bytes) is kept and flushed across restarts so
		/// GetOutgoingStream keeps returning the same object; the zlib wrapper is always new. Full
		/// flush mode makes each flush emit all pending compressed data and reset the compressor
		/// state, so the receiver can inflate each flushed chunk.
		/// </summary>
		private void CreateOutgoingStream()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "CreateOutgoingStream");
			if (outgoingStreamInternal != null)
			{
				outgoingStreamInternal.Flush();
				outgoingStreamInternal = null;
			}
			if (outgoingStreamExternal == null)
			{
				outgoingStreamExternal = new RingBufferStream(4096);
			}
			else
			{
				outgoingStreamExternal.Flush();
			}
			outgoingStreamInternal = new ZlibStream(outgoingStreamExternal, CompressionMode.Compress)
			{
				FlushMode = FlushType.Full
			};
		}

		/// <summary>
		/// A new ring buffer is made unless one already exists and incoming is started. Compression
		/// follows the most recent SetCompression, and the inbound manager is started once, reading
		/// this stream and drawing to the display.
		/// </summary>
		private void CreateIncomingStream()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "CreateIncomingStream");
			if (incomingStream == null || !incomingStarted)
			{
				incomingStream = new RingBufferStreamWithReadTracking();
			}
			incomingStreamCompressionEnabled = (incomingCompressionType == CompressionType.ZLIB);
			if (incomingStreamCompressionEnabled)
			{
				incomingStreamDecompression = new DataStreamDecompression((int)incomingCompressionOptions);
			}
			if (!incomingStarted)
			{
				// Clears any cancellation left on a reused stream before the inbound manager
				// starts reading it.
				incomingStream.ResetCancel();
				inboundManager.InboundError += InboundManagerInboundError;
				inboundManager.Start(incomingStream, display);
				incomingStarted = true;
			}
		}

		/// <summary>
		/// Sets the discard flag first so ProcessData drops data that arrives during shutdown.
		/// Cancelling the stream and the time keeper's wait releases a reader that is blocked on
		/// either. Callers on the close and failure paths pass false so they do not block on the
		/// inbound manager. The stopped notice is raised even when incoming was never started.
		/// </summary>
		public void InternalStopIncoming(bool waitForInboundManager = true)
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "StopIncoming(WaitForInboundManager={0})", waitForInboundManager);
			dumpIncoming = true;
			inboundManager.RequestStop();
			if (incomingStarted)
			{
				Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RemoteControlApplication.StopIncoming - Waiting for inbound manager to stop");
				incomingStream.CancelCurrentOperations();
				timeKeeper.CancelWait();
				if (waitForInboundManager)
				{
					inboundManager.WaitForStop();
				}
				inboundManager.InboundError -= InboundManagerInboundError;
				Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "RemoteControlApplication.StopIncoming - Inbound manager stopped");
				incomingStarted = false;
			}
			if (MediumHandlerIncomingStopped != null)
			{
				MediumHandlerIncomingStopped(this);
			}
		}

		/// <summary>
		/// Runs under the same lock as OnRequestStopOutgoing but, unlike it, sends no medium stop.
		/// </summary>
		private void InternalStopOutgoing()
		{
			Debug.Log.WriteInfo(Debug.Log.LogItems.BaseLogs, "InternalStopOutgoing");
			lock (this)
			{
				if (outgoingStreamExternal != null)
				{
					outgoingStreamExternal.CancelCurrentOperations();
				}
				outgoingStreamExternal = null;
				outgoingStreamInternal = null;
			}
		}

		private EventHandler<ErrorEventArgs> NonFatalError;
		private string programName;
		private string displayName;
		private string endUserClientAddr;
		/// <summary>
		/// True between a stop and the next medium start; ProcessData discards all data while it is
		/// set.
		/// </summary>
		private bool dumpIncoming;
		private MediumHandlerIncomingEventHandler MediumHandlerIncomingStopped;
		private MediumHandlerOutgoingEventHandler MediumHandlerOutgoingStopped;
		private int outboundRequestedVersion;

		private bool incomingStreamCompressionEnabled;
		private RingBufferStreamWithReadTracking incomingStream;
		/// <summary>
		/// True while the inbound manager is reading incomingStream; it controls both lazy creation
		/// and the stop-and-wait steps.
		/// </summary>
		private bool incomingStarted;

		private string targetItem = "";
		private ItemNameType targetItemType = ItemNameType.SERVICE_NAME;
		private IAsfDataWriter asfDataWriter = null;
		private RingBufferStream outgoingStreamExternal;
		private System.IO.Stream outgoingStreamInternal;
		private InboundManager inboundManager;
		private OutboundManager outboundManager;
		private PrxGraphicsDisplay display = null;
		private PlaybackTimeKeeper timeKeeper;
		/// <summary>
		/// Virtualized position at which the play limit was last sent; the next limit is sent once
		/// playback is more than half the read-ahead past it.
		/// </summary>
		private TimeSpan lastPlaybackLimitSendPosition = TimeSpan.Zero;
		private uint currentSessionLength = 0;
		private bool hasInputControl;
		private bool viewOnlyMode = false;
				
		private ClientSession session = null;

		private CompressionType incomingCompressionType = CompressionType.NOCOMPRESSION;
		private uint incomingCompressionOptions = 0;
		
		/// <summary>
		/// Seek target in seconds, compared with PlaybackPosition to decide whether a new position
		/// and limit are sent.
		/// </summary>
		private double pendingSeekPosition;
		private ConnectionState connectionState;
		/// <summary>
		/// How far past the current position the play limit is set; it is fixed at 2000 ms in the
		/// constructor.
		/// </summary>
		private TimeSpan playbackReadAhead;
		private DataStreamDecompression incomingStreamDecompression = null;
		private double lastRecievedTimekeeperPosition = 0;
		private VisualEffectsFlags initialVisualEffects = VisualEffectsFlags.None;
	}
}
