/*
 * Drives the window for one remote-control session, either live or playback, and turns user
 * actions into request events for the code that owns the session. Session code calls the public
 * interface methods from any thread; each one posts its work to the main thread and drops it while
 * `active` is false. The handlers wired from the nib wrap their work in try/catch and pass
 * failures to ShowError. The toggles send the opposite of a cached last-known state rather than
 * changing that state. Alert, busy-window and monitor-selection state is shared between these
 * paths, and ReleaseDesignerOutlets must run only after the controls are no longer used.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using MobileCoreServices;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Mac.CommonControls;
using Proxy.Mono.Master;
using Proxy.Mono.Utility.PrxLog;
using System.Collections.Generic;
using ObjCRuntime;
using System.Linq;


namespace Proxy.Mono.Mac.Master
{
	[Register("RemoteControlConnectionWindowController")]
	public partial class RemoteControlConnectionWindowController : NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
	{
		/// <summary>
		/// Requests raised to the session owner. This controller reports what the user asked for,
		/// and the owner decides what actually happens.
		/// </summary>
		public event EventHandler RequestContainerDeactivate;
		public event EventHandler ContainerIsDeactivated;
		public event CredentialsAcknowledgedHandler CredentialsAcknowledged;
		public event CertificateWarningAcknowledgedHandler CertificateWarningAcknowledged;
		public event EventHandler ErrorMessageDismissed;
		public event EventHandler RequestPause;
		public event EventHandler RequestPlay;
		public event EventHandler RequestSlowSpeed;
		public event EventHandler Request1xSpeed;
		public event EventHandler Request2xSpeed;
		public event EventHandler Request4xSpeed;
		public event EventHandler<UInt32> RequestSeek;
		/// <summary>
		/// For the four Boolean toggle requests, the payload is the wanted new state. Each toggle
		/// action computes it by negating its matching last* cache field.
		/// </summary>
		public event EventHandler<Boolean> RequestInputControl;
		public event EventHandler<Boolean> RequestVisualEffects;
		public event EventHandler<Boolean> RequestSuppressHostConsoleInput;
		public event EventHandler<Boolean> RequestBlankHostScreen;
		public event EventHandler RequestQuitReconnect;
		public event EventHandler RequestImmediateReconnect;
		public event EventHandler RequestGetClipboard;
		public event EventHandler RequestPutClipboard;
		/// <summary>
		/// The payload is autoShareClipboardEnabled after AutoShareClipboardAction has already
		/// flipped it locally.
		/// </summary>
		public event EventHandler<Boolean> RequestAutoShareClipboard;

		public List<CGRect> Desktop;

		/// <summary>
		/// Entry 0 is handled apart from the others. Both monitor actions need more than two
		/// entries. Next-monitor cycling skips index 0, but the popup may select it.
		/// </summary>
		List<CGRect> monitorRects;
		/// <summary>
		/// Index into monitorRects and into the monitor popup of the current mode. It is kept equal
		/// to the popup selection before UpdateContentSize is called.
		/// </summary>
		int currentMonitor;
		private BusyMessageWindowController busyWindow;
		Action busyWindowCancelHandler;
		private RemoteControlConnectionView rcView;
		/// <summary>
		/// Non-null while an alert sheet is in use. ShowHostMessage builds a new alert only when
		/// this is null.
		/// </summary>
		private NSAlert alertMessage;
		AlertMessageType alertMessageType;
		bool closeWindowAfterAlertMessageDismissed;
		/// <summary>
		/// Copied from ShowHostMessage's WaitForConnection. While true, the next Connected state
		/// closes the open alert.
		/// </summary>
		bool dismissAlertWhenConnected;
		/// <summary>
		/// Sheet response that means Disconnect for the current host message. It is 0 when no
		/// Disconnect button was added.
		/// </summary>
		int hostMessageDisconnectResponse;
		ConnectState currentState;
		PrxGraphicsDisplayMac displayMac;
		/// <summary>
		/// Chooses between the live and the playback copies of controls such as the monitor popup.
		/// </summary>
		bool playbackMode;
		bool hostIsMac;
		/// <summary>
		/// While true, slider movement updates the position text before any seek is requested.
		/// </summary>
		bool playbackPositionSliderTracking;
		// Cache control flags
		bool lastInputControlState;
		bool lastVisualEffectsState;
		bool lastSuppressHostInputControlState;
		bool lastBlankHostScreenState;
		UInt32 lastHostServiceFeatures;
		bool receivedHostServiceFeatures;
		RemoteControlSessionInfo sessionInfo;
		InstanceLogger log;
		CGSize rcSize;
		/// <summary>
		/// Starts from GeneralSettings.FitMode and is changed through SwitchFitMode.
		/// </summary>
		bool fitToWindowMode;
		// Used to disable allow content view to scroll in fit to window mode
		CenteredClipView scrollViewCenteredClipView;
		// Recording seconds
		UInt32 playbackSessionLength;
		bool hasInputControl;
		PlaybackStateEnum lastPlaybackState;
		CredentialsDialogController credentialsDlg;
		WebDialogController webCredentialsDialog;
		bool isClipboardConnected;
		bool autoShareClipboardEnabled;
		bool scrollViewSupportsMagnification;
		/// <summary>
		/// Gates every main-thread callback in the public interface. Initialize leaves it false, so
		/// those calls do nothing until it is set elsewhere.
		/// </summary>
		bool active;
		PasswordStorageAppleKeyChain passwordStorage;
		NSObject processActivityToken;
		HostVersionInfo hostVersion;

		/// <summary>
		/// The base constructor names the nib "RemoteControlConnectionWindow". Initialize then
		/// reads Window, which makes AppKit load that nib, so the window exists before the close
		/// hook is attached.
		/// </summary>
		public RemoteControlConnectionWindowController(RemoteControlSessionInfo SessionInfoParam)
			: base("RemoteControlConnectionWindow")
		{
			Initialize(SessionInfoParam);
		}

		// Shared initialization code
		void Initialize(RemoteControlSessionInfo SessionInfo)
		{
			// Starting inactive means that any UpdateConnectState, ShowHostMessage or
			// AskForCredentials call made before activation is ignored.
			active = false;
			log = new InstanceLogger(Debug.Log, this);
			alertMessage = null;
			closeWindowAfterAlertMessageDismissed = false;
			playbackPositionSliderTracking = false;
			dismissAlertWhenConnected = false;
			sessionInfo = SessionInfo;
			busyWindowCancelHandler = null;
			// Only the FitToWindow setting turns the mode on. Any other FitMode value starts in
			// 1:1 mode.
			fitToWindowMode = GeneralSettings.Instance.FitMode == GeneralSettings.FitModeType.FitToWindow;
			// Scroll view only supports magnification on 10.8+ so we can't support fit to window mode on older versions.
			scrollViewSupportsMagnification = true;
			// Sends the window's close request through this controller's WindowShouldClose method
			// instead of closing at once.
			Window.WindowShouldClose = WindowShouldClose;
			passwordStorage = new PasswordStorageAppleKeyChain();
			processActivityToken = null;
			hostVersion = null;
			hostIsMac = false;
		}

		#region Public Interface Methods

		/// <summary>
		///   Updates the UI depending the current connection state.
		/// </summary>
		public void UpdateConnectState(ConnectState NewState)
		{
			// The work runs later on the main thread, so calls from session threads never touch
			// controls directly. Calls arrive in posting order.
			this.BeginInvokeOnMainThread(() =>
			{
				if (!active) return;

				currentState = NewState;

				switch (currentState)
				{
					// With no connection, both close buttons are disabled, so the user cannot
					// start a second deactivation.
					case ConnectState.None:
						HideBusyIndicator();
						CloseButton.Enabled = false;
						ClosePlaybackButton.Enabled = false;
						break;

					case ConnectState.Connected:
						log.WriteInfo(0x200000UL, "UpdateConnectState: SUPPRESS {0}", SuppressHostConsoleInputToggleButton.Enabled);
						HideBusyIndicator();
						// Only an alert marked as transient by ShowHostMessage is removed here.
						// Other alerts stay up after the connection succeeds.
						if (alertMessage != null)
						{
							if (dismissAlertWhenConnected)
							{
								// If dismissAlertWhenConnected, no HostAllow messages need to be seen and an Alert must be removed.
								alertMessage.Window.Close();
								// The sheet window is closed and then the sheet is ended, so the
								// parent window leaves its sheet state.
								NSApplication.SharedApplication.EndSheet(alertMessage.Window);
							}
						}
						log.WriteInfo(0x200000UL, "UpdateConnectState: SUPPRESS {0}", SuppressHostConsoleInputToggleButton.Enabled);
						break;

					// Login changes no controls itself and only falls through to UpdateUI.
					case ConnectState.Login:
						break;
				}

				// UpdateUI runs for every state, including states with no case above, after
				// currentState has been stored.
				UpdateUI();
			});
		}

		/// <summary>
		///   Show a busy indicator.
		/// </summary>
		public void ShowProgress(String Caption, String SubCaption, String ExtraDetail, bool AllowCancel)
		{
			// Cancelling the busy window ends the session the same way CloseAction does, through
			// RequestDeactivation.
			BusyMessage(Caption, SubCaption, ExtraDetail, AllowCancel,
				delegate()
			{
				RequestDeactivation();
			});
		}

		/// <summary>
		///   Show a message sent by the host.
		/// </summary>
		public void ShowHostMessage(String Caption, bool AllowOk, bool AllowDisconnect, bool WaitForConnection, String MessageFromHost)
		{
			this.BeginInvokeOnMainThread(() =>
			{
				// While inactive, and while an alert is already showing, a host message is
				// dropped, not queued.
				if (!active) return;

				// If one is being displayed already, don't bother showing another.
				if (alertMessage == null)
				{
					// The busy indicator and any older alert are cleared first, so the new sheet
					// is the only one attached to the window.
					HideBusyIndicator();
					CloseExistingAlert();
					alertMessage = new NSAlert();
					alertMessage.AlertStyle = NSAlertStyle.Informational;
					alertMessage.InformativeText = MessageFromHost;
					alertMessage.MessageText = Caption;
					// If neither flag is set, NSAlert adds its own single OK button and
					// hostMessageDisconnectResponse stays 0.
					if (AllowOk)
						alertMessage.AddButton("OK");
					if (AllowDisconnect)
						alertMessage.AddButton("Disconnect");
					// Disconnect answers 1001 when OK comes first, 1000 when it is alone.
					hostMessageDisconnectResponse = !AllowDisconnect ? 0 : AllowOk ? 1001 : 1000;
					// A message sent while waiting for the connection is transient: the next
					// transition to Connected dismisses it, whichever button was offered.
					dismissAlertWhenConnected = WaitForConnection;
					alertMessageType = AlertMessageType.HostMessage;
					// The sheet is attached to this window, and OnAlertMessageEnded receives the
					// response of the pressed button.
					alertMessage.BeginSheetForResponse(this.Window, OnAlertMessageEnded);
				}
			});
		}

		/// <summary>
		///   Asks the end-user to supply login credentials when connecting to a new host.
		/// </summary>
		public void AskForCredentials(RemoteControlSessionInfo SessionInfo)
		{
			this.BeginInvokeOnMainThread(() =>
			{
				// A fresh dialog is created on every call and replaces the one held in
				// credentialsDlg.
				if (!active) return;

				// Ask the user for new login credentials.
				credentialsDlg = new CredentialsDialogController(this.Window);
				// The fields are pre-filled with the session's current values, so a retry shows
				// what was entered last time.
				credentialsDlg.Username = SessionInfo.Username;
				credentialsDlg.Password = SessionInfo.Password;
				credentialsDlg.Message = String.Format("Enter login credentials for '{0}'.", SessionInfo.GatewayAddress);
				// The dismissal handler is attached to each new dialog.
				// OnCredentialsDialogDismissed receives the modal result.
				credentialsDlg.DialogDismissed += new EventHandler<CredentialsDialogController.NSModalResponse>(OnCredentialsDialogDismissed);
				credentialsDlg.ShowModalDialog();
			});
		}
		#endregion

		#region Outlets

		/// <summary>
		/// The outlets are connected when the nib loads. They are null before that and after
		/// ReleaseDesignerOutlets.
		/// </summary>
		[Outlet]
		NSButton AutoShareClipboardButton { get; set; }

		[Outlet]
		NSButton BlankHostScreenToggleButton { get; set; }

		[Outlet]
		NSButton CloseButton { get; set; }

		[Outlet]
		NSButton ClosePlaybackButton { get; set; }

		/// <summary>
		/// Several controls come in pairs: one for the live toolbar and one for the playback
		/// toolbar. The code picks one of each pair using playbackMode.
		/// </summary>
		[Outlet]
		NSButton DisplayNextMonitorButton { get; set; }

		[Outlet]
		NSButton DisplayNextMonitorPlaybackButton { get; set; }

		[Outlet]
		NSSegmentedControl FitModeControl { get; set; }

		[Outlet]
		NSSegmentedControl FitModePlaybackControl { get; set; }

		[Outlet]
		NSButton GetClipboardButton { get; set; }

		[Outlet]
		NSButton InputControlToggleButton { get; set; }

		[Outlet]
		NSButton ManageVisualEffectsToggleButton { get; set; }

		[Outlet]
		NSButton PauseButton { get; set; }

		[Outlet]
		NSView PlaybackControls { get; set; }

		[Outlet]
		NSWindow PlaybackControlsPanel { get; set; }

		[Outlet]
		NSTextField PlaybackPositionDisplay { get; set; }

		[Outlet]
		TrackableNSSlider PlaybackPositionSlider { get; set; }

		[Outlet]
		NSSegmentedControl PlaybackSpeedSelectorControl { get; set; }

		[Outlet]
		RCToolBarClass PlaybackToolbar { get; set; }

		[Outlet]
		NSButton PlayButton { get; set; }

		[Outlet]
		NSButton PutClipboardButton { get; set; }

		[Outlet]
		RCToolBarClass RCToolbar { get; set; }

		[Outlet]
		NSScrollView ScrollView { get; set; }

		[Outlet]
		NSPopUpButton SelectHostMonitorControl { get; set; }

		[Outlet]
		NSPopUpButton SelectHostMonitorPlaybackControl { get; set; }

		[Outlet]
		NSButton SendCtrlAltDelButton { get; set; }

		[Outlet]
		NSButton SendKeystrokeButton { get; set; }

		[Outlet]
		NSMenu ShortcutMenuMac { get; set; }

		[Outlet]
		NSMenu ShortcutMenuWindows { get; set; }

		[Outlet]
		NSButton SuppressHostConsoleInputToggleButton { get; set; }

		#endregion

		#region Actions

		/// <summary>
		/// Does nothing until the clipboard channel is connected. When connected, it flips the
		/// local flag and the button state right away, before the request is raised.
		/// </summary>
		[Action("AutoShareClipboardAction:")]
		void AutoShareClipboardAction(NSObject sender)
		{
			if (isClipboardConnected)
			{
				autoShareClipboardEnabled = !autoShareClipboardEnabled;
				AutoShareClipboardButton.Cell.State = autoShareClipboardEnabled ? NSCellStateValue.On : NSCellStateValue.Off;
				NotifyRequestAutoShareClipboard(autoShareClipboardEnabled);
			}
		}

		/// <summary>
		/// lastBlankHostScreenState is not changed here, so clicking again before it is updated
		/// sends the same request again. The other cached toggles behave the same way.
		/// </summary>
		[Action("BlankHostScreenToggleAction:")]
		void BlankHostScreenToggleAction(NSObject sender)
		{
			try
			{
				NotifyRequestBlankHostScreen(!lastBlankHostScreenState);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		/// <summary>
		/// Unlike the other handlers, this one passes true as the second argument to ShowError.
		/// </summary>
		[Action("CloseAction:")]
		void CloseAction(NSObject sender)
		{
			try
			{
				RequestDeactivation();
			}
			catch (Exception e)
			{
				ShowError(e, true);
			}
		}

		[Action("DisplayNextMonitorAction:")]
		void DisplayNextMonitorAction(NSObject sender)
		{
			try
			{
				// The action already runs on the main thread, so this synchronous invoke runs the
				// block immediately.
				this.InvokeOnMainThread(() =>
				{
					if (monitorRects != null && monitorRects.Count > 2)
					{
						// Cycling wraps back to 1, not 0. With four entries and currentMonitor at
						// 3, the next index is 4, which is out of range, so 1 is used.
						int nextMonitor = currentMonitor + 1;
						if (nextMonitor >= monitorRects.Count)
							nextMonitor = 1;
						currentMonitor = nextMonitor;
						(playbackMode ? SelectHostMonitorPlaybackControl : SelectHostMonitorControl).SelectItem(nextMonitor);
						UpdateContentSize();
					}
				});
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("Fit1To1Action:")]
		void Fit1To1Action(NSObject sender)
		{
			try
			{
				SwitchFitMode(false);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("FitModeChangeAction:")]
		void FitModeChangeAction(NSObject sender)
		{
			try
			{
				// Segment 1 selects fit-to-window and any other segment selects 1:1. A sender that
				// is not an NSSegmentedControl throws here, and the catch shows that error.
				if (((NSSegmentedControl)sender).SelectedSegment == 1)
					SwitchFitMode(true);
				else
					SwitchFitMode(false);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("FitToWindowAction:")]
		void FitToWindowAction(NSObject sender)
		{
			try
			{
				SwitchFitMode(true);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("FullScreenAction:")]
		void FullScreenAction(NSObject sender)
		{
			// This is the only window-level action without its own exception handler.
			Window.ToggleFullScreen(sender);
		}

		[Action("GetClipboardAction:")]
		void GetClipboardAction(NSObject sender)
		{
			// Unlike auto-share, the get and put clipboard requests are raised without checking
			// isClipboardConnected.
			NotifyRequestGetClipboard();
		}

		[Action("InputControlToggleAction:")]
		void InputControlToggleAction(NSObject sender)
		{
			try
			{
				// When the session does not support input control, the click is ignored and no
				// request is raised.
				if (sessionInfo.SupportsInputControl)
					NotifyRequestInputControl(!lastInputControlState);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("ManageVisualEffectsToggleAction:")]
		void ManageVisualEffectsToggleAction(NSObject sender)
		{
			try
			{
				NotifyRequestVisualEffects(!lastVisualEffectsState);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("PauseAction:")]
		void PauseAction(NSObject sender)
		{
			try
			{
				NotifyRequestPause();
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("PlayAction:")]
		void PlayAction(NSObject sender)
		{
			try
			{
				NotifyRequestPlay();
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("PlaybackPositionSliderChanged:")]
		void PlaybackPositionSliderChanged(NSObject sender)
		{
			try
			{
				// Only the text is updated while dragging. For example, a slider value of 125 is
				// shown as "00:02:05" in the TimeSpan "c" format.
				if (playbackPositionSliderTracking)
					PlaybackPositionDisplay.StringValue = TimeSpan.FromSeconds(PlaybackPositionSlider.IntValue).ToString("c");
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("PlaybackSpeedSelectorAction:")]
		void PlaybackSpeedSelectorAction(NSObject sender)
		{
			try
			{
				// Segments 0 to 3 map to slow, 1x, 2x and 4x. Any other index, including -1 for no
				// selection, raises nothing.
				nint selectedSpeed = PlaybackSpeedSelectorControl.SelectedSegment;
				if (selectedSpeed == 0)
					NotifyRequestSlowSpeed(sender);
				else if (selectedSpeed == 1)
					NotifyRequest1xSpeed(sender);
				else if (selectedSpeed == 2)
					NotifyRequest2xSpeed(sender);
				else if (selectedSpeed == 3)
					NotifyRequest4xSpeed(sender);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("PutClipboardAction:")]
		void PutClipboardAction(NSObject sender)
		{
			NotifyRequestPutClipboard();
		}

		[Action("SelectHostMonitorAction:")]
		void SelectHostMonitorAction(NSObject sender)
		{
			try
			{
				this.InvokeOnMainThread(() =>
				{
					// The guard is the same as the one in next-monitor cycling, but here index 0
					// can be chosen.
					if (monitorRects != null && monitorRects.Count > 2)
					{
						NSPopUpButton monitorSelector = playbackMode ? SelectHostMonitorPlaybackControl : SelectHostMonitorControl;
						currentMonitor = (int)monitorSelector.IndexOfSelectedItem;
						int selectedMonitor = (int)monitorSelector.IndexOfSelectedItem;
						// IndexOfSelectedItem is -1 when nothing is selected. Such a value, or any
						// index beyond monitorRects, falls back to entry 0.
						if (selectedMonitor >= monitorRects.Count || selectedMonitor < 0)
							selectedMonitor = 0;
						currentMonitor = selectedMonitor;
						UpdateContentSize();
					}
				});
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		/// <summary>
		/// Each Send action forwards one named keystroke to rcView, and any failure goes to
		/// ShowError without ending the session.
		/// </summary>
		[Action("SendAltPrintScreenAction:")]
		void SendAltPrintScreenAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.AltPrintScreen);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendClipboardAsKeystrokesAction:")]
		void SendClipboardAsKeystrokesAction(NSObject sender)
		{
			try
			{
				// The first pasteboard type that conforms to plain text wins, and later text types
				// are not checked.
				string[] pasteboardTypes = NSPasteboard.GeneralPasteboard.Types;
				bool foundText = false;
				string textType = "";
				foreach (string pasteboardType in pasteboardTypes)
				{
					if (UTType.ConformsTo(pasteboardType, UTType.PlainText))
					{
						textType = pasteboardType;
						foundText = true;
						break;
					}
				}
				if (foundText)
				{
					string text = NSPasteboard.GeneralPasteboard.GetStringForType(textType);
					// Null text is dropped without a message. So is text longer than
					// MAX_CLIPBOARDTEXTASKEYSTROKES.
					if (text != null && text.Length <= RemoteControlConnectionView.MAX_CLIPBOARDTEXTASKEYSTROKES)
						rcView.sendTextAsKeystrokes(text);
				}
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCommandOptionMAction:")]
		void SendCommandOptionMAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CommandOptionM);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCommandShift3Action:")]
		void SendCommandShift3Action(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CommandShift3);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCommandShift4Action:")]
		void SendCommandShift4Action(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CommandShift4);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCommandSpaceAction:")]
		void SendCommandSpaceAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CommandSpace);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCommandTabAction:")]
		void SendCommandTabAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CommandTab);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCtrlAltDelAction:")]
		void SendCtrlAltDelAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CtrlAltDel);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCtrlCloseBracketAction:")]
		void SendCtrlCloseBracketAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CtrlCloseBracket);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCtrlOpenBracketAction:")]
		void SendCtrlOpenBracketAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CtrlOpenBracket);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendF11Action:")]
		void SendF11Action(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.F11);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendF12Action:")]
		void SendF12Action(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.F12);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendKeystrokeAction:")]
		void SendKeystrokeAction(NSObject sender)
		{
		}

		[Action("SendLaunchPadAction:")]
		void SendLaunchpadAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.Launchpad);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendMissionControlAction:")]
		void SendMissionControlAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.MissionControl);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendCapsLockAction:")]
		void SendCapsLockAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.CapsLock);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendNumLockAction:")]
		void SendNumLockAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.NumLock);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendPauseBreakAction:")]
		void SendPauseBreakAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.PauseBreak);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendPrintScreenAction:")]
		void SendPrintScreenAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.PrintScreen);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendScrollLockAction:")]
		void SendScrollLockAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.ScrollLock);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SendWindowsLAction:")]
		void SendWindowsLAction(NSObject sender)
		{
			try
			{
				rcView.SendKeystroke(RemoteControlConnectionView.Keystroke.WindowsL);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		[Action("SuppressHostConsoleInputToggleAction:")]
		void SuppressHostConsoleInputToggleAction(NSObject sender)
		{
			try
			{
				// The same rule as the other toggles applies: the request carries the negated
				// cached state, and the cache is left unchanged.
				NotifyRequestSuppressHostControlInputs(!lastSuppressHostInputControlState);
			}
			catch (Exception e)
			{
				ShowError(e, false);
			}
		}

		#endregion

		/// <summary>
		/// Disposes the managed wrapper of each connected outlet and sets it to null. After this,
		/// code that reads controls without a null check, such as the None branch of
		/// UpdateConnectState, would throw.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (AutoShareClipboardButton != null)
			{
				AutoShareClipboardButton.Dispose();
				AutoShareClipboardButton = null;
			}

			if (BlankHostScreenToggleButton != null)
			{
				BlankHostScreenToggleButton.Dispose();
				BlankHostScreenToggleButton = null;
			}

			if (CloseButton != null)
			{
				CloseButton.Dispose();
				CloseButton = null;
			}

			if (ClosePlaybackButton != null)
			{
				ClosePlaybackButton.Dispose();
				ClosePlaybackButton = null;
			}

			if (DisplayNextMonitorButton != null)
			{
				DisplayNextMonitorButton.Dispose();
				DisplayNextMonitorButton = null;
			}

			if (DisplayNextMonitorPlaybackButton != null)
			{
				DisplayNextMonitorPlaybackButton.Dispose();
				DisplayNextMonitorPlaybackButton = null;
			}

			if (FitModeControl != null)
			{
				FitModeControl.Dispose();
				FitModeControl = null;
			}

			if (FitModePlaybackControl != null)
			{
				FitModePlaybackControl.Dispose();
				FitModePlaybackControl = null;
			}

			if (GetClipboardButton != null)
			{
				GetClipboardButton.Dispose();
				GetClipboardButton = null;
			}

			if (InputControlToggleButton != null)
			{
				InputControlToggleButton.Dispose();
				InputControlToggleButton = null;
			}

			if (ManageVisualEffectsToggleButton != null)
			{
				ManageVisualEffectsToggleButton.Dispose();
				ManageVisualEffectsToggleButton = null;
			}

			if (PauseButton != null)
			{
				PauseButton.Dispose();
				PauseButton = null;
			}

			if (PlaybackControls != null)
			{
				PlaybackControls.Dispose();
				PlaybackControls = null;
			}

			if (PlaybackControlsPanel != null)
			{
				PlaybackControlsPanel.Dispose();
				PlaybackControlsPanel = null;
			}

			if (PlaybackPositionDisplay != null)
			{
				PlaybackPositionDisplay.Dispose();
				PlaybackPositionDisplay = null;
			}

			if (PlaybackPositionSlider != null)
			{
				PlaybackPositionSlider.Dispose();
				PlaybackPositionSlider = null;
			}

			if (PlaybackSpeedSelectorControl != null)
			{
				PlaybackSpeedSelectorControl.Dispose();
				PlaybackSpeedSelectorControl = null;
			}

			if (PlaybackToolbar != null)
			{
				PlaybackToolbar.Dispose();
				PlaybackToolbar = null;
			}

			if (PlayButton != null)
			{
				PlayButton.Dispose();
				PlayButton = null;
			}

			if (PutClipboardButton != null)
			{
				PutClipboardButton.Dispose();
				PutClipboardButton = null;
			}

			if (RCToolbar != null)
			{
				RCToolbar.Dispose();
				RCToolbar = null;
			}

			if (ScrollView != null)
			{
				ScrollView.Dispose();
				ScrollView = null;
			}

			if (SelectHostMonitorControl != null)
			{
				SelectHostMonitorControl.Dispose();
				SelectHostMonitorControl = null;
			}

			if (SelectHostMonitorPlaybackControl != null)
			{
				SelectHostMonitorPlaybackControl.Dispose();
				SelectHostMonitorPlaybackControl = null;
			}

			if (SendCtrlAltDelButton != null)
			{
				SendCtrlAltDelButton.Dispose();
				SendCtrlAltDelButton = null;
			}

			if (SendKeystrokeButton != null)
			{
				SendKeystrokeButton.Dispose();
				SendKeystrokeButton = null;
			}

			if (ShortcutMenuMac != null)
			{
				ShortcutMenuMac.Dispose();
				ShortcutMenuMac = null;
			}

			if (ShortcutMenuWindows != null)
			{
				ShortcutMenuWindows.Dispose();
				ShortcutMenuWindows = null;
			}

			if (SuppressHostConsoleInputToggleButton != null)
			{
				SuppressHostConsoleInputToggleButton.Dispose();
				SuppressHostConsoleInputToggleButton = null;
			}
		}
	}
}
