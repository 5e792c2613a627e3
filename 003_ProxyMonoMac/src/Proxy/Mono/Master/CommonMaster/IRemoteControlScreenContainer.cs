/*
 * Defines the contract between a session and the window showing it. The window raises events for
 * the user's requests and for answers to prompts, and the session drives the window through
 * methods and mostly write-only properties. It also holds the connection-state enum, the host
 * feature bits, the delegates for acknowledging prompts and a password store. A factory instance,
 * set by the platform, makes one window per session.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// RemoteControlSession sets None on failure, suspend or disconnect, Connecting at each
	/// connect, and Connected once a connect succeeds.
	/// </summary>
	public enum ConnectState
	{
		None,
		Connecting,
		Login,
		Success,
		Connected
	}

	/// <summary>
	/// Bits of the host's service features: what the host can do for a viewer with input control.
	/// </summary>
	[Flags]
	public enum HostServiceFeatureEnum : uint
	{
		None = 0,
		/// <summary>
		/// These are single bits, so 0x5 means effects can be disabled and the screen blanked.
		/// </summary>
		DisableEffects = 0x1,
		ConsoleInputSuppression = 0x2,
		ScreenBlanking = 0x4
	}

	/// <summary>
	/// When Continue is false the session closes. Otherwise the names replace the session's own,
	/// SavePermanently stores the password, and a fresh connect follows.
	/// </summary>
	public delegate void CredentialsAcknowledgedHandler(bool Continue, string Username, string Password, bool SavePermanently);
	/// <summary>
	/// True makes every later connect of the session accept the untrusted certificate, including
	/// its clipboard channel.
	/// </summary>
	public delegate void CertificateWarningAcknowledgedHandler(bool ContinueAsTrusted);

	/// <summary>
	/// The session passes its gateway address as endpointName, so one password is kept per gateway
	/// and user.
	/// </summary>
	public interface IPasswordStorage
	{
		void LoadPassword(string endpointName, string username, out string password);
		void SavePassword(string endpointName, string username, string password);
		void RemovePassword(string endpointName, string username);
	}

	/// <summary>
	/// The window a remote-control session shows itself in: what the session layer tells it, and
	/// the requests of the person using it.
	/// </summary>
	public interface IRemoteControlScreenContainer
	{
		event EventHandler RequestContainerDeactivate;
		event EventHandler ContainerIsDeactivated;
		event CredentialsAcknowledgedHandler CredentialsAcknowledged;
		event CertificateWarningAcknowledgedHandler CertificateWarningAcknowledged;
		event EventHandler ErrorMessageDismissed;
		event EventHandler RequestPause;
		event EventHandler RequestPlay;
		event EventHandler RequestSlowSpeed;
		event EventHandler Request1xSpeed;
		event EventHandler Request2xSpeed;
		event EventHandler Request4xSpeed;
		event EventHandler<UInt32> RequestSeek;
		event EventHandler<Boolean> RequestInputControl;
		/// <summary>
		/// True asks the host to mute all effects; false asks it to mute none.
		/// </summary>
		event EventHandler<Boolean> RequestVisualEffects;
		event EventHandler<Boolean> RequestSuppressHostConsoleInput;
		event EventHandler<Boolean> RequestBlankHostScreen;
		event EventHandler RequestQuitReconnect;
		event EventHandler RequestImmediateReconnect;
		event EventHandler RequestGetClipboard;
		event EventHandler RequestPutClipboard;
		event EventHandler<Boolean> RequestAutoShareClipboard;

		void UpdateConnectState(ConnectState NewState);
		void ShowProgress(String Caption, String SubCaption, String ExtraDetail, bool AllowCancel);
		void ShowHostMessage(String Caption, bool AllowOk, bool AllowDisconnect, bool WaitForConnection, String MessageFromHost);
		void AskForCredentials(RemoteControlSessionInfo SessionInfo);
		/// <summary>
		/// Receives the gateway's sign-on values; the session calls this only when they include
		/// PIMSignonURL.
		/// </summary>
		void AskForPIMCredentials(Dictionary<string, string> PimSignonInfo);
		void CertificateWarning();
		void ShowError(string ErrorMessageFmt, bool CloseOnDismiss, params object[] Args);
		void ShowError(Exception Exc, bool CloseOnDismiss);
		void ShowErrorWithReconnect(Exception Exc);
		void UpdateReconnectProgress(string ReconnectProgressFmt, params object[] Args);
		void DismissErrorWithReconnect();
		void Activate();
		void Deactivate();
		ICryptoV6 GenerateCryptography();

		PrxGraphicsDisplay Display { get; }
		/// <summary>
		/// Set on each connect to the new application's outbound manager, so input goes to the
		/// newest connection.
		/// </summary>
		OutboundManager OutboundMgr { set; }
		IPasswordStorage PasswordStorage { get; }
		bool PlaybackMode { set; }
		uint PlaybackSessionLength { set; }
		uint PlaybackPosition { set; }
		PlaybackStateEnum PlaybackState { set; }
		bool HasInputControl { set; }
		bool IsClipboardConnected { set; }
		bool VisualEffectsManaged { set; }
		bool SuppressHostConsoleInput { set; }
		bool BlankHostScreen { set; }
		/// <summary>
		/// Raw bits, read against HostServiceFeatureEnum; for example, 0x6 means console input
		/// suppression and screen blanking.
		/// </summary>
		uint HostServiceFeatures { get; set; }
		bool ViewOnlyMode { set; }
		HostVersionInfo HostVersion { set; }
	}

	/// <summary>
	/// Makes the window of each new session; the platform sets Instance at start.
	/// </summary>
	public abstract class RemoteControlScreenContainerFactory
	{
		/// <summary>
		/// Must be set before any session starts, because Start dereferences it.
		/// </summary>
		public static RemoteControlScreenContainerFactory Instance { get; set; }

		/// <summary>
		/// Called once per new session, from RemoteControlSession.Start.
		/// </summary>
		public abstract IRemoteControlScreenContainer CreateRemoteControlScreenContainer(RemoteControlSessionInfo sessionInfo);
	}
}
