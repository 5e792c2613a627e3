/*
 * Start creates the window and wires each of its requests to the session's current
 * RemoteControlApplication. Connect builds a fresh application for every attempt, and that
 * application's events reach the window only while it is current and the session is not stopping.
 * Connect failures lead to a credentials prompt, a certificate warning or an error; acknowledging
 * a prompt updates the session info and reconnects. A successful connect is reported to the
 * manager and opens a separate clipboard channel, which Stop and disconnection end.
 */
using System;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.Host;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// One open session: its window (the container) and the SDK's RemoteControlApplication, each
	/// told what the other reports.
	/// </summary>
	class RemoteControlSession
	{
		readonly RemoteControlSessionManager manager;
		readonly InstanceLogger log;
		IRemoteControlScreenContainer container;
		RemoteControlApplication application;
		ClipboardMessageServer clipboard;
		/// <summary>
		/// Read from the preferences once per session. The window's toggle then overrides it for
		/// later clipboard connects.
		/// </summary>
		bool autoShareClipboard = GeneralSettings.Instance.EnableAutoShareClipboard;
		/// <summary>
		/// Set only by accepting the certificate warning. It then applies to every later connect,
		/// the clipboard channel included.
		/// </summary>
		bool allowUntrustedCertificate;
		/// <summary>
		/// True from Stop until the next Connect. Current reads it to silence events, and Stop
		/// reads it to close the application only once.
		/// </summary>
		bool closing;

		public RemoteControlSession(RemoteControlSessionManager manager, RemoteControlSessionInfo info)
		{
			this.manager = manager;
			Info = info;
			log = new InstanceLogger(Debug.Log, this);
		}

		public RemoteControlSessionInfo Info { get; private set; }

		public void Start()
		{
			log.WriteInfo("Start {0} via {1} ({2})", Info.Hostname, Info.GatewayDisplayString, Info.Protocol);
			container = RemoteControlScreenContainerFactory.Instance.CreateRemoteControlScreenContainer(Info);
			container.RequestContainerDeactivate += (s, e) => Close();
			container.ContainerIsDeactivated += (s, e) => { Stop(); manager.SessionEnded(this); };
			container.CredentialsAcknowledged += OnCredentialsAcknowledged;
			container.CertificateWarningAcknowledged += OnCertificateWarningAcknowledged;
			container.RequestQuitReconnect += (s, e) => Close();
			container.RequestImmediateReconnect += (s, e) => Reconnect();
			// These handlers read the application field when they run, so they act on the newest
			// connection.
			container.RequestInputControl += (s, take) => { if (take) application.TakeInputControl(true); else application.ReleaseInputControl(); };
			container.RequestVisualEffects += (s, manage) => application.RequestDisableVisualEffects(manage ? VisualEffectsFlags.All : VisualEffectsFlags.None, false);
			container.RequestSuppressHostConsoleInput += (s, suppress) => application.RequestSuppressHostConsoleInput(suppress);
			container.RequestBlankHostScreen += (s, blank) => application.RequestBlankHostScreen(blank);
			container.RequestPause += (s, e) => application.Pause();
			container.RequestPlay += (s, e) => application.Resume();
			container.RequestSlowSpeed += (s, e) => application.ChangePlaybackSpeed(0.5);
			container.Request1xSpeed += (s, e) => application.ChangePlaybackSpeed(1);
			container.Request2xSpeed += (s, e) => application.ChangePlaybackSpeed(2);
			container.Request4xSpeed += (s, e) => application.ChangePlaybackSpeed(4);
			container.RequestSeek += (s, seconds) => application.Seek(seconds);
			container.RequestGetClipboard += (s, e) => { if (clipboard != null) _ = ClipboardServer.Instance.Get(clipboard); };
			container.RequestPutClipboard += (s, e) => { if (clipboard != null) _ = ClipboardServer.Instance.Put(clipboard); };
			// The choice is also kept in autoShareClipboard, so the clipboard channel's next
			// connect applies it again.
			container.RequestAutoShareClipboard += (s, enable) => ClipboardServer.Instance.AutoShare(clipboard, autoShareClipboard = enable);
			container.PlaybackMode = Info.IsRecording;
			container.Activate();

			// A stored password is looked up by gateway address and user, only when the info has a
			// user but no password.
			if (string.IsNullOrEmpty(Info.Password) && !string.IsNullOrEmpty(Info.Username))
			{
				string password;
				container.PasswordStorage.LoadPassword(Info.GatewayAddress, Info.Username, out password);
				Info.Password = password;
			}
			Connect();
		}

		public void BringToFront()
		{
			container.Activate();
		}

		/// <summary>
		/// Used when the system sleeps: the window stays open and shows not-connected until
		/// Reconnect.
		/// </summary>
		public void Suspend()
		{
			Stop();
			container.UpdateConnectState(ConnectState.None);
		}

		/// <summary>
		/// Connect clears closing, so a session stopped by Suspend or a failure can start again.
		/// </summary>
		public void Reconnect()
		{
			Stop();
			Connect();
		}

		/// <summary>
		/// If the window then raises ContainerIsDeactivated, that handler's second Stop skips the
		/// application close, and the manager drops the session.
		/// </summary>
		void Close()
		{
			Stop();
			container.Deactivate();
		}

		/// <summary>
		/// Ends the connection, once, and the clipboard's quietly: the window hears nothing more of them.
		/// </summary>
		void Stop()
		{
			// Reads the flag before setting it. For example, Close followed by the deactivation
			// handler closes the application once.
			bool stopped = closing;
			closing = true;
			if (!stopped)
				application?.Close();
			// Runs on every call; StopClipboard nulls the field, so a repeat call does nothing.
			StopClipboard();
		}

		/// <summary>
		/// An event counts only if it comes from the newest application and Stop hasn't run since
		/// that application connected.
		/// </summary>
		bool Current(RemoteControlApplication rca)
		{
			return rca == application && !closing;
		}

		/// <summary>
		/// Each connect gets a new application, so events of an earlier or a stopped one can't reach
		/// the window.
		/// </summary>
		void Connect()
		{
			// Cleared before the new application exists, so that application's events pass
			// Current.
			closing = false;
			var rca = new RemoteControlApplication(container.GenerateCryptography());
			application = rca;
			rca.Display = container.Display;
			container.OutboundMgr = rca.Outbound;
			rca.AllowUntrustedCertificate = allowUntrustedCertificate;
			// The preference sets the effects at connect time; later toggles go through
			// RequestDisableVisualEffects.
			rca.InitialVisualEffects = GeneralSettings.Instance.ManageVisualEffects ? VisualEffectsFlags.All : VisualEffectsFlags.None;
			rca.ConnectionProgress += (s, e) => { if (Current(rca)) container.ShowProgress(string.Format("Connecting to {0}", Info.Hostname), ProgressStateStrings.ToString(e.Progress), "", true); };
			rca.ConnectSucceeded += (s, e) => { if (Current(rca)) OnConnected(); };
			rca.ConnectFailed += (s, e) => { if (Current(rca)) OnConnectFailed(e); };
			rca.GeneralFailureError += (s, e) => { if (Current(rca)) container.ShowError(e.Exception, true); };
			rca.Disconnected += (s, e) => { if (Current(rca)) OnDisconnected(e.ErrorCode); };
			rca.HostMessage += (s, e) => { if (Current(rca)) container.ShowHostMessage(Info.Hostname, e.AllowOk, e.AllowDisconnect, e.WaitForConnection, e.Message); };
			// Local to this connect, so each new application applies the suppression and blanking
			// preferences at its first grant of input control.
			bool preferencesAsked = false;
			rca.InputControlChanged += (s, e) =>
			{
				if (!Current(rca))
					return;
				container.HasInputControl = rca.HasInputControl;
				// The preferences' suppression and blanking, as for visual effects, once it holds input control.
				if (rca.HasInputControl && !preferencesAsked)
				{
					preferencesAsked = true;
					if (GeneralSettings.Instance.SuppressHostConsoleInput)
						rca.RequestSuppressHostConsoleInput(true);
					if (GeneralSettings.Instance.BlankHostScreen)
						rca.RequestBlankHostScreen(true);
				}
			};
			// Any nonzero flags count as managed, matching the All-or-None request.
			rca.ManagedVisualEffectsChanged += (s, e) => { if (Current(rca)) container.VisualEffectsManaged = e.Flags != VisualEffectsFlags.None; };
			rca.BlankHostScreenChanged += (s, e) => { if (Current(rca)) container.BlankHostScreen = e.Blank; };
			rca.SuppressHostConsoleInputChanged += (s, e) => { if (Current(rca)) container.SuppressHostConsoleInput = e.Suppress; };
			rca.HostServiceFeaturesChanged += (s, e) => { if (Current(rca)) container.HostServiceFeatures = e.ServiceFeatures; };
			rca.HostVersionAvailable += (s, e) => { if (Current(rca)) container.HostVersion = e.Version; };
			rca.PlaybackStateChanged += (s, e) => { if (Current(rca)) container.PlaybackState = e.PlaybackState; };
			// The length comes with the recording's stream, after the connect.
			rca.PlaybackProgress += (s, e) => { if (!Current(rca)) return; container.PlaybackSessionLength = rca.RecordingSessionLength / 1000; container.PlaybackPosition = (uint)e.Position; };
			// The gateway is shown as the detail until ConnectionProgress replaces it with the
			// current step.
			container.ShowProgress(string.Format("Connecting to {0}", Info.Hostname), Info.GatewayDisplayString, "", true);
			container.UpdateConnectState(ConnectState.Connecting);
			// A throw while starting the connect shows the error and closes the window on dismiss;
			// failures after that arrive through ConnectFailed.
			try
			{
				if (Info.IsRecording)
					rca.ConnectToRecordingSessionViaGateway(Info.Protocol, Info.GatewayAddress, Info.GatewayPort, Info.Hostname, Info.Username, Info.Password);
				else
					rca.ConnectToHostViaGateway(Info.Protocol, Info.GatewayAddress, Info.GatewayPort, Info.Hostname, Info.Username, Info.Password);
			}
			catch (Exception e)
			{
				log.WriteError("Connect failed: {0}", e.Message);
				container.ShowError(e, true);
			}
		}

		/// <summary>
		/// The window learns the state before the manager records the target in its recent list.
		/// Only live hosts get a clipboard channel; recordings don't.
		/// </summary>
		void OnConnected()
		{
			log.WriteInfo("Connected to {0}", Info.Hostname);
			container.UpdateConnectState(ConnectState.Connected);
			container.HasInputControl = application.HasInputControl;
			if (Info.IsRecording)
				container.PlaybackSessionLength = application.RecordingSessionLength / 1000;
			manager.SessionConnected(Info);
			if (Info.SupportsInputControl)
				StartClipboard();
		}

		/// <summary>
		/// The clipboard has a connection of its own to the host; auto-share, as the window shows
		/// it, is turned on each time that connects.
		/// </summary>
		void StartClipboard()
		{
			// Declared before the call so the callback captures this connection's server, even
			// after the field is replaced or nulled.
			ClipboardMessageServer channel = null;
			channel = clipboard = ClipboardServer.Instance.Start(Info.Protocol, Info.GatewayPort, Info.GatewayAddress, ItemNameType.SERVICE_NAME, Info.Hostname, Info.Username, Info.Password, allowUntrustedCertificate, connected =>
			{
				// Also told false when the channel fails or ends, so the window's indicator
				// follows it.
				container.IsClipboardConnected = connected;
				// Reads autoShareClipboard when the channel connects, so a toggle made while it
				// was down applies here.
				if (connected && autoShareClipboard)
					ClipboardServer.Instance.AutoShare(channel, true);
			});
		}

		void StopClipboard()
		{
			if (clipboard != null)
				ClipboardServer.Instance.Stop(clipboard);
			clipboard = null;
		}

		/// <summary>
		/// Wrong credentials ask for them again (on the web sign-on pages when the gateway names
		/// them), an untrusted certificate asks whether to go on, anything else is shown and ends
		/// the session.
		/// </summary>
		void OnConnectFailed(RemoteControlApplication.ErrorEventArgs e)
		{
			log.WriteError("Connect failed: {0}", e.Exception?.Message);
			// Ends the busy sheet, as the credentials sheets don't, so theirs is not queued behind it.
			container.UpdateConnectState(ConnectState.None);
			if (e.Exception is CredentialsDeniedException)
			{
				string signon;
				// A PIMSignonURL entry selects the web sign-on sheet; without one, the plain
				// credentials sheet is used.
				if (e.PimSignonInfo != null && e.PimSignonInfo.TryGetValue("PIMSignonURL", out signon))
					container.AskForPIMCredentials(e.PimSignonInfo);
				else
					container.AskForCredentials(Info);
			}
			else if (e.Exception is UntrustedCertificateException)
			{
				container.CertificateWarning();
			}
			else
			{
				container.ShowError(e.Exception, true);
			}
		}

		void OnDisconnected(int errorCode)
		{
			// The code is logged as eight lowercase hex digits.
			log.WriteInfo("Disconnected from {0}: 0x{1:x8}", Info.Hostname, errorCode);
			// Only the clipboard channel is stopped here; closing stays false until Stop runs.
			StopClipboard();
			container.UpdateConnectState(ConnectState.None);
			// The window then offers a reconnect, which calls Reconnect, or a quit, which calls
			// Close.
			container.ShowErrorWithReconnect(new PrxNetClientExceptionHRESULT(errorCode, "The connection to the host was closed."));
		}

		void OnCredentialsAcknowledged(bool Continue, string Username, string Password, bool SavePermanently)
		{
			if (!Continue)
			{
				Close();
				return;
			}
			// The new user and password replace the info's, so the next connect uses them.
			Info.Username = Username;
			Info.Password = Password;
			if (SavePermanently)
			{
				// Saved by gateway address, where Start looks passwords up.
				container.PasswordStorage.SavePassword(Info.GatewayAddress, Username, Password);
			}
			Reconnect();
		}

		void OnCertificateWarningAcknowledged(bool ContinueAsTrusted)
		{
			if (!ContinueAsTrusted)
			{
				Close();
				return;
			}
			// Kept for every later connect of this session, the clipboard channel included.
			allowUntrustedCertificate = true;
			Reconnect();
		}
	}
}
