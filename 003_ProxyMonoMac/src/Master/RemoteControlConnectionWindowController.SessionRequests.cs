/*
 * Carries requests from the session side into the connection window: sign-on and certificate
 * prompts, error sheets, activation and teardown, menu and toolbar validation, and write-only
 * properties that push session state into the UI. Every request hops onto the main thread. Most
 * use BeginInvokeOnMainThread and return at once, while a few use InvokeOnMainThread and block the
 * caller until done. Setters record state in fields such as hasInputControl, the last… flags and
 * lastHostServiceFeatures, then call UpdateUI, and the two validate methods read those same
 * fields. The alert methods share alertMessage, alertMessageType and
 * closeWindowAfterAlertMessageDismissed with OnAlertMessageEnded, and the active flag, cleared by
 * Deactivate, makes later prompts and updates return without effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Foundation;
using CoreAnimation;
using CoreGraphics;
using CoreText;
using MobileCoreServices;
using AppKit;
using ObjCRuntime;
using Security;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Mac.CommonControls;

namespace Proxy.Mono.Mac.Master
{
	public partial class RemoteControlConnectionWindowController : NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
	{
		#region Pull requests

		/// <summary>
		/// Opens the web sign-on dialog over the window. The three URL and cookie keys are
		/// required: if any is missing, an error is logged and no dialog is shown. The optional
		/// window size is read as "WxH", so "800x600" splits into width 800 and height 600.
		/// Anything else, such as "800", "800x600x1" or a non-numeric part, leaves the size at
		/// zero.
		/// </summary>
		public void AskForPIMCredentials (Dictionary< string, string > PimSignonInfo)
		{
			BeginInvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				string pimSignonURLString;

				if (!PimSignonInfo.TryGetValue ("PIMSignonURL", out pimSignonURLString)) {
					log.WriteError (0x200000UL, "AskForPIMCredentials Error: PimSignonInfo is missing PIMSignonURL.");
					return;
				}

				string pimSignonCompleteURLString;

				if (!PimSignonInfo.TryGetValue ("PIMSignonCompleteURL", out pimSignonCompleteURLString)) {
					log.WriteError (0x200000UL, "AskForPIMCredentials Error: PimSignonInfo is missing PIMSignonCompleteURL.");
					return;
				}

				string pimSignonCookie;

				if (!PimSignonInfo.TryGetValue ("PIMSignonCookie", out pimSignonCookie)) {
					log.WriteError (0x200000UL, "AskForPIMCredentials Error: PimSignonInfo is missing PIMSignonCookie.");
					return;
				}

				string sizeStr;
				// Stays at zero width and height unless a well-formed size string is found below.
				CGSize defaultSize = new CGSize ();

				if (PimSignonInfo.TryGetValue ("PIMSignonWindowSize", out sizeStr)) {
					string [] sizes = sizeStr.Split ('x');
					nfloat width;
					nfloat height;

					if (sizes.Length == 2 && nfloat.TryParse (sizes [0], out width) && nfloat.TryParse (sizes [1], out height)) {
						defaultSize.Width = width;
						defaultSize.Height = height;
					}
				}

				// The controller is kept in a field, and its dismissal is routed to
				// OnWebCredentialsDialogDismissed.
				webCredentialsDialog = new WebDialogController (Window, new PIMAuthDialogProperties (new NSUrl (pimSignonURLString), new NSUrl (pimSignonCompleteURLString), pimSignonCookie), defaultSize);
				webCredentialsDialog.DialogDismissed += OnWebCredentialsDialogDismissed;
				webCredentialsDialog.ShowModalDialog ();
			}
			);
		}

		/// <summary>
		/// Shows a Cancel/Ignore sheet for an untrusted gateway certificate. Unlike ShowError, it
		/// is dropped when any alert is already up rather than replacing it. The button chosen is
		/// handled by OnAlertMessageEnded, which is told the kind of alert through
		/// alertMessageType.
		/// </summary>
		public void CertificateWarning ()
		{
			BeginInvokeOnMainThread (() => {
				// Only show one message box
				if (alertMessage == null) {
					// The work is posted a second time, so the sheet is built on a later main-loop
					// pass, after the null check above.
					BeginInvokeOnMainThread (() => {
						if (!active) {
							return;
						}

						HideBusyIndicator ();
						CloseExistingAlert ();

						alertMessage = new NSAlert ();

						alertMessage.AlertStyle = NSAlertStyle.Warning;
						alertMessage.MessageText = "The certificate presented by the gateway is not trusted.";
						alertMessage.AddButton ("Cancel");
						alertMessage.AddButton ("Ignore");

						alertMessageType = AlertMessageType.CertificateWarning;

						alertMessage.BeginSheetForResponse (Window, OnAlertMessageEnded);
					}
					);
				}
			}
			);
		}

		/// <summary>
		/// Replaces any current alert with a one-button sheet whose text is built with
		/// String.Format. For example, "Failed: {0}" with "timeout" becomes "Failed: timeout".
		/// CloseOnDismiss is stored so the dismissal handler can close the window afterwards.
		/// </summary>
		public void ShowError (string ErrorMessageFmt, bool CloseOnDismiss, params object [] Args)
		{
			BeginInvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				HideBusyIndicator ();
				CloseExistingAlert ();

				alertMessage = new NSAlert ();

				alertMessage.AlertStyle = NSAlertStyle.Warning;
				alertMessage.MessageText = String.Format (ErrorMessageFmt, Args);
				alertMessage.AddButton ("OK");

				closeWindowAfterAlertMessageDismissed = CloseOnDismiss;

				alertMessageType = AlertMessageType.Error;

				alertMessage.BeginSheetForResponse (Window, OnAlertMessageEnded);
			}
			);
		}

		/// <summary>
		/// Same as the format overload, but the text comes from GenerateErrorMessageFromException.
		/// </summary>
		public void ShowError (Exception Exc, bool CloseOnDismiss)
		{
			BeginInvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				HideBusyIndicator ();
				CloseExistingAlert ();

				alertMessage = new NSAlert ();

				alertMessage.AlertStyle = NSAlertStyle.Warning;
				alertMessage.MessageText = GenerateErrorMessageFromException (Exc);
				alertMessage.AddButton ("OK");

				alertMessageType = AlertMessageType.Error;
				closeWindowAfterAlertMessageDismissed = CloseOnDismiss;

				alertMessage.BeginSheetForResponse (Window, OnAlertMessageEnded);
			}
			);
		}

		/// <summary>
		/// Shows a Quit/Reconnect sheet. Its informative text starts blank so
		/// UpdateReconnectProgress can fill it in while the sheet is up. The window is not closed
		/// on dismissal unless Deactivate later sets the flag.
		/// </summary>
		public void ShowErrorWithReconnect (Exception Exc)
		{
			BeginInvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				HideBusyIndicator ();
				CloseExistingAlert ();

				alertMessage = new NSAlert ();

				alertMessage.AlertStyle = NSAlertStyle.Warning;
				alertMessage.MessageText = GenerateErrorMessageFromException (Exc);
				alertMessage.InformativeText = "";
				alertMessage.AddButton ("Quit");
				alertMessage.AddButton ("Reconnect");

				closeWindowAfterAlertMessageDismissed = false;

				alertMessageType = AlertMessageType.ErrorWithReconnect;

				alertMessage.BeginSheetForResponse (Window, OnAlertMessageEnded);
			}
			);
		}

		/// <summary>
		/// Runs synchronously, so the caller waits for the update. The text is changed only while
		/// the current alert is the reconnect kind; otherwise the progress message is discarded.
		/// </summary>
		public void UpdateReconnectProgress (string ReconnectProgressFmt, params object [] Args)
		{
			InvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				if (alertMessage != null && alertMessageType == AlertMessageType.ErrorWithReconnect) {
					alertMessage.InformativeText = String.Format (ReconnectProgressFmt, Args);
				}
			}
			);
		}

		/// <summary>
		/// Ends the reconnect sheet only if it is the alert currently showing, so a later error
		/// sheet is not closed by mistake.
		/// </summary>
		public void DismissErrorWithReconnect ()
		{
			InvokeOnMainThread (() => {
				if (!active) {
					return;
				}

				if (alertMessage != null && alertMessageType == AlertMessageType.ErrorWithReconnect) {
					NSApplication.SharedApplication.EndSheet (alertMessage.Window);
				}
			}
			);
		}

		/// <summary>
		/// Blocks the caller until the window is ready. Where NSProcessInfo supports activities, a
		/// user-initiated activity is started that still allows idle system sleep, and the token is
		/// kept for Deactivate. playbackMode is read only here to pick the toolbar, so PlaybackMode
		/// must be set before Activate.
		/// </summary>
		public void Activate ()
		{
			InvokeOnMainThread (() => {
				if (NSProcessInfo.ProcessInfo.RespondsToSelector (new ObjCRuntime.Selector ("beginActivityWithOptions:reason:"))) {
					processActivityToken = NSProcessInfo.ProcessInfo.BeginActivity (NSActivityOptions.UserInitiatedAllowingIdleSystemSleep, "Connection window");
				}

				// Set before loading the window so requests posted after this point are no longer
				// ignored.
				active = true;

				LoadWindow ();

				if (playbackMode) {
					Window.Toolbar = PlaybackToolbar;
				}

				SetWindowCaption ();
			});
		}

		/// <summary>
		/// Ends the process activity once and clears active, so later prompts and updates return
		/// early. If an alert is on screen, closing is deferred: the flag makes the dismissal
		/// handler close the window. This overrides the false that ShowErrorWithReconnect stored.
		/// </summary>
		public void Deactivate ()
		{
			InvokeOnMainThread (() => {
				if (processActivityToken != null) {
					NSProcessInfo.ProcessInfo.EndActivity (processActivityToken);
					processActivityToken = null;
				}

				active = false;
				HideBusyIndicator ();

				if (alertMessage != null) {
					closeWindowAfterAlertMessageDismissed = true;
				} else {
					Close ();
				}
			}
			);
		}

		/// <summary>
		/// Called by AppKit for each menu item. A first chain decides whether the item is enabled,
		/// and a second sets its check mark or title, since an item can need both. Menu items
		/// standing in for toolbar items defer to ValidateToolbarItem. Actions not listed stay
		/// enabled.
		/// </summary>
		[Export ("validateMenuItem:")]
		public bool ValidateMenuItem (NSMenuItem Item)
		{
			bool enabled = true;

			if (Item.RepresentedObject != null && Item.RepresentedObject is NSToolbarItem) {
				enabled = ValidateToolbarItem ((NSToolbarItem) Item.RepresentedObject).BoolValue;
			} else if (Item.Action?.Name == "Fit1To1Action:" || Item.Action?.Name == "FitToWindowAction:") {
				enabled = currentState == ConnectState.Connected && scrollViewSupportsMagnification;
			} else if (Item.Action?.Name == "InputControlToggleAction:") {
				enabled = currentState == ConnectState.Connected && !playbackMode && sessionInfo.SupportsInputControl;
			} else if (Item.Action?.Name == "DisplayNextMonitorAction:" || Item.Action?.Name == "SelectHostMonitorAction:") {
				// Monitor actions need more than two entries in monitorRects; with none, or two or
				// fewer, they are disabled.
				enabled = currentState == ConnectState.Connected && monitorRects != null && monitorRects.Count > 2;
			} else if (Item.Action?.Name == "ManageVisualEffectsToggleAction:") {
				// A null hostVersion counts as Windows here, as it does in HostServiceFeatures.
				// Each host toggle also needs its feature bit, a live connected session that
				// supports input control, and input control held.
				enabled = (hostVersion == null || hostVersion.IsWindows ()) &&
							((HostServiceFeatures & (uint)HostServiceFeatureEnum.DisableEffects) != 0 &&
							currentState == ConnectState.Connected && !playbackMode && sessionInfo.SupportsInputControl) && hasInputControl;
			} else if (Item.Action?.Name == "SuppressHostConsoleInputToggleAction:") {
				enabled = (hostVersion == null || hostVersion.IsWindows ()) &&
							((HostServiceFeatures & (uint)HostServiceFeatureEnum.ConsoleInputSuppression) != 0 &&
							currentState == ConnectState.Connected && !playbackMode && sessionInfo.SupportsInputControl) && hasInputControl;
			} else if (Item.Action?.Name == "BlankHostScreenToggleAction:") {
				enabled = (hostVersion == null || hostVersion.IsWindows ()) &&
							((HostServiceFeatures & (uint)HostServiceFeatureEnum.ScreenBlanking) != 0 &&
							currentState == ConnectState.Connected && !playbackMode && sessionInfo.SupportsInputControl) && hasInputControl;
			} else if (Item.Action?.Name == "SendF11Action:" || Item.Action?.Name == "SendF12Action:" ||
                Item.Action?.Name == "SendCtrlAltDelAction:" || Item.Action?.Name == "SendCommandTabAction:" ||
                Item.Action?.Name == "SendCommandSpaceAction:" || Item.Action?.Name == "SendCapsLockAction:" ||
                Item.Action?.Name == "SendNumLockAction:" || Item.Action?.Name == "SendPauseBreakAction:" ||
                Item.Action?.Name == "SendPrintScreenAction:" || Item.Action?.Name == "SendScrollLockAction:" ||
                Item.Action?.Name == "SendCommandShift3Action:" || Item.Action?.Name == "SendCommandShift4Action:" ||
                Item.Action?.Name == "SendCommandOptionMAction:" || Item.Action?.Name == "SendMissionControlAction:" ||
                Item.Action?.Name == "SendLaunchPadAction:" || Item.Action?.Name == "SendWindowsLAction:" ||
                Item.Action?.Name == "SendAltPrintScreenAction:" || Item.Action?.Name == "SendCtrlCloseBracketAction:" ||
                Item.Action?.Name == "SendCtrlOpenBracketAction:") {
				enabled = currentState == ConnectState.Connected && !playbackMode && hasInputControl;
			} else if (Item.Action?.Name == "SendClipboardAsKeystrokesAction:") {
				if (currentState == ConnectState.Connected && !playbackMode && hasInputControl) {
					// Enabled only when the general pasteboard holds at least one type conforming
					// to plain text.
					enabled = NSPasteboard.GeneralPasteboard.Types.Where (typ => UTType.ConformsTo (typ, UTType.PlainText)).Count () > 0;
				} else {
					enabled = false;
				}
			} else if (Item.Action?.Name == "CloseAction:") {
				enabled = currentState == ConnectState.Connected || currentState == ConnectState.Connecting;
			}

			// Check marks change only in the states tested. Outside them, an item keeps whatever
			// state it last had.
			if (Item.Action?.Name == "Fit1To1Action:") {
				if (currentState == ConnectState.Connected && scrollViewSupportsMagnification) {
					// The two fit actions are exclusive: fitToWindowMode true checks FitToWindow
					// and unchecks 1:1.
					Item.State = fitToWindowMode ? NSCellStateValue.Off : NSCellStateValue.On;
				}
			} else if (Item.Action?.Name == "FitToWindowAction:") {
				if (currentState == ConnectState.Connected && scrollViewSupportsMagnification) {
					Item.State = fitToWindowMode ? NSCellStateValue.On : NSCellStateValue.Off;
				}
			} else if (Item.Action?.Name == "FullScreenAction:") {
				if (currentState == ConnectState.Connected) {
					if ((NSApplication.SharedApplication.CurrentSystemPresentationOptions & NSApplicationPresentationOptions.FullScreen) != 0) {
						Item.Title = "Exit Full Screen";
					} else {
						Item.Title = "Enter Full Screen";
					}
				}
			} else if (Item.Action?.Name == "InputControlToggleAction:") {
				if (currentState == ConnectState.Connected && !playbackMode && sessionInfo.SupportsInputControl) {
					Item.State = InputControlToggleButton.State;
				}
			} else if (Item.Action?.Name == "ManageVisualEffectsToggleAction:") {
				if (currentState == ConnectState.Connected && !playbackMode) {
					Item.State = lastVisualEffectsState ? NSCellStateValue.On : NSCellStateValue.Off;
				}
			} else if (Item.Action?.Name == "BlankHostScreenToggleAction:") {
				if (currentState == ConnectState.Connected && !playbackMode) {
					Item.State = lastBlankHostScreenState ? NSCellStateValue.On : NSCellStateValue.Off;
				}
			} else if (Item.Action?.Name == "SuppressHostConsoleInputToggleAction:") {
				if (currentState == ConnectState.Connected && !playbackMode) {
					Item.State = lastSuppressHostInputControlState ? NSCellStateValue.On : NSCellStateValue.Off;
				}
			} else if (Item.Action?.Name == "NotifyRequestSlowSpeed:") {
				// Segments 0 to 3 of the speed control map to slow, 1x, 2x and 4x, and only the
				// matching item is checked.
				Item.State = PlaybackSpeedSelectorControl.SelectedSegment == 0 ? NSCellStateValue.On : NSCellStateValue.Off;
			} else if (Item.Action?.Name == "NotifyRequest1xSpeed:") {
				Item.State = PlaybackSpeedSelectorControl.SelectedSegment == 1 ? NSCellStateValue.On : NSCellStateValue.Off;
			} else if (Item.Action?.Name == "NotifyRequest2xSpeed:") {
				Item.State = PlaybackSpeedSelectorControl.SelectedSegment == 2 ? NSCellStateValue.On : NSCellStateValue.Off;
			} else if (Item.Action?.Name == "NotifyRequest4xSpeed:") {
				Item.State = PlaybackSpeedSelectorControl.SelectedSegment == 3 ? NSCellStateValue.On : NSCellStateValue.Off;
			}

			return enabled;
		}

		/// <summary>
		/// Returns enablement as an NSNumber and starts from disabled. Besides deciding enablement,
		/// it also sets the on/off state of several toggle buttons, and it always re-syncs the
		/// fit-mode segments at the end. In the Success and default states every listed view is
		/// disabled, so only Connecting and Connected enable anything.
		/// </summary>
		[Export ("validateToolbarItem:")]
		public NSNumber ValidateToolbarItem (NSToolbarItem Item)
		{
			bool enabled = false;

			switch (currentState) {
				case ConnectState.Success:
					if (Item.View == CloseButton || Item.View == ClosePlaybackButton || Item.View == InputControlToggleButton ||
						Item.View == ManageVisualEffectsToggleButton || Item.View == SuppressHostConsoleInputToggleButton ||
						Item.View == BlankHostScreenToggleButton || Item.View == FitModeControl || Item.View == SelectHostMonitorControl ||
						Item.View == SelectHostMonitorPlaybackControl || Item.View == DisplayNextMonitorButton ||
						Item.View == DisplayNextMonitorPlaybackButton || Item.View == FitModePlaybackControl ||
						Item.View == SendCtrlAltDelButton || Item.View == SendKeystrokeButton ||
						Item.View == PlayButton || Item.View == PauseButton ||
						Item.View == PlaybackSpeedSelectorControl || Item.View == PlaybackPositionSlider) {
						enabled = false;
					}

					break;
				case ConnectState.Connected:
					if (Item.View == CloseButton || Item.View == ClosePlaybackButton) {
						enabled = true;
					}

					// Close buttons are enabled when connected, and the fit controls only when the
					// scroll view can magnify.
					if (Item.View == FitModeControl || Item.View == FitModePlaybackControl) {
						enabled = scrollViewSupportsMagnification;
					}

					if (playbackMode) {
						if (Item.View == InputControlToggleButton || Item.View == ManageVisualEffectsToggleButton ||
							Item.View == SuppressHostConsoleInputToggleButton || Item.View == BlankHostScreenToggleButton ||
							Item.View == SendCtrlAltDelButton || Item.View == SendKeystrokeButton) {
							enabled = false;
						} else if (Item.View == DisplayNextMonitorPlaybackButton || Item.View == SelectHostMonitorPlaybackControl) {
							enabled = monitorRects != null && monitorRects.Count > 2;
						} else if (Item.View == PlayButton) {
							// Play is allowed from stopped, ended or paused, and Pause only while
							// playing.
							enabled = lastPlaybackState == PlaybackStateEnum.Stopped || lastPlaybackState == PlaybackStateEnum.End || lastPlaybackState == PlaybackStateEnum.Paused;
						} else if (Item.View == PauseButton) {
							enabled = lastPlaybackState == PlaybackStateEnum.Playing;
						} else if (Item.View == PlaybackSpeedSelectorControl) {
							enabled = lastPlaybackState == PlaybackStateEnum.Stopped ||
									  lastPlaybackState == PlaybackStateEnum.End || lastPlaybackState == PlaybackStateEnum.Paused ||
									  lastPlaybackState == PlaybackStateEnum.Playing;
						} else if (Item.View == PlaybackPositionSlider) {
							enabled = lastPlaybackState == PlaybackStateEnum.Stopped || lastPlaybackState == PlaybackStateEnum.Paused ||
									  lastPlaybackState == PlaybackStateEnum.Playing ||
									  lastPlaybackState == PlaybackStateEnum.End;
						} else if (Item.View != FitModePlaybackControl) {
							// In playback any toolbar item not listed above, but the fit mode
							// decided above, stays enabled, unlike the live branch where unlisted
							// items default to disabled.
							enabled = true;
						}
					} else {
						// In a live session, input-related buttons need host support for input
						// control and, except for the toggle itself, input control held. A toggle
						// shows Off whenever it is disabled.
						if (Item.View == InputControlToggleButton) {
							enabled = sessionInfo.SupportsInputControl;
							InputControlToggleButton.State = enabled ? (hasInputControl ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
						} else if (Item.View == SendKeystrokeButton) {
							enabled = sessionInfo.SupportsInputControl && hasInputControl;
						} else if (Item.View == SendCtrlAltDelButton) {
							// Ctrl-Alt-Del is offered only to Windows hosts or hosts of unknown
							// version.
							enabled = (hostVersion == null || hostVersion.IsWindows ()) && sessionInfo.SupportsInputControl && hasInputControl;
						} else if (Item.View == ManageVisualEffectsToggleButton) {
							enabled = sessionInfo.SupportsInputControl && hasInputControl && (HostServiceFeatures & (uint)HostServiceFeatureEnum.DisableEffects) != 0;
							ManageVisualEffectsToggleButton.State = enabled ? (lastVisualEffectsState ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
						} else if (Item.View == SuppressHostConsoleInputToggleButton) {
							// Suppressing console input is disabled while the host screen is
							// blanked, but its state is still shown. For example, with blanking on
							// and suppression on, the button is disabled yet displays On.
							enabled = sessionInfo.SupportsInputControl && hasInputControl && !lastBlankHostScreenState && (HostServiceFeatures & (uint)HostServiceFeatureEnum.ConsoleInputSuppression) != 0;
							SuppressHostConsoleInputToggleButton.State = (enabled || lastBlankHostScreenState) ? (lastSuppressHostInputControlState ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
						} else if (Item.View == BlankHostScreenToggleButton) {
							enabled = sessionInfo.SupportsInputControl && hasInputControl && (HostServiceFeatures & (uint)HostServiceFeatureEnum.ScreenBlanking) != 0;
							BlankHostScreenToggleButton.State = enabled ? (lastBlankHostScreenState ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
						} else if (Item.View == AutoShareClipboardButton) {
							// Auto-share and manual get/put are exclusive. With auto-share on,
							// get/put show Off and are disabled; with it off, get/put show On. Put
							// always mirrors Get.
							enabled = isClipboardConnected && sessionInfo.SupportsInputControl && hasInputControl;
							AutoShareClipboardButton.State = enabled ? (autoShareClipboardEnabled ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
							GetClipboardButton.State = enabled ? (autoShareClipboardEnabled ? NSCellStateValue.Off : NSCellStateValue.On) : NSCellStateValue.Off;
							PutClipboardButton.State = GetClipboardButton.State;
						} else if (Item.View == GetClipboardButton || Item.View == PutClipboardButton) {
							enabled = isClipboardConnected && hasInputControl && sessionInfo.SupportsInputControl && !autoShareClipboardEnabled;
						} else if (Item.View == PlayButton || Item.View == PauseButton ||
								   Item.View == PlaybackSpeedSelectorControl || Item.View == PlaybackPositionSlider) {
							enabled = false;
						} else if (Item.View == DisplayNextMonitorButton || Item.View == SelectHostMonitorControl) {
							enabled = monitorRects != null && monitorRects.Count > 2;
						}
					}
					break;
				case ConnectState.Connecting:
					// While connecting, only closing and the console-suppress and screen-blank
					// toggles are enabled.
					if (Item.View == CloseButton || Item.View == ClosePlaybackButton || Item.View == SuppressHostConsoleInputToggleButton ||
						Item.View == BlankHostScreenToggleButton) {
						enabled = true;
					} else if (Item.View == InputControlToggleButton || Item.View == ManageVisualEffectsToggleButton ||
							   Item.View == FitModeControl || Item.View == FitModePlaybackControl ||
							   Item.View == SendCtrlAltDelButton || Item.View == SendKeystrokeButton ||
							   Item.View == PlayButton || Item.View == PauseButton ||
							   Item.View == PlaybackSpeedSelectorControl || Item.View == PlaybackPositionSlider ||
							   Item.View == DisplayNextMonitorButton || Item.View == SelectHostMonitorControl ||
							   Item.View == DisplayNextMonitorPlaybackButton || Item.View == SelectHostMonitorPlaybackControl) {
						enabled = false;
					}

					break;
				default:
					if (Item.View == CloseButton || Item.View == ClosePlaybackButton || Item.View == InputControlToggleButton ||
						Item.View == ManageVisualEffectsToggleButton || Item.View == SuppressHostConsoleInputToggleButton ||
						Item.View == BlankHostScreenToggleButton || Item.View == FitModeControl || Item.View == FitModePlaybackControl ||
						Item.View == SelectHostMonitorControl || Item.View == SelectHostMonitorPlaybackControl ||
						Item.View == DisplayNextMonitorButton || Item.View == DisplayNextMonitorPlaybackButton ||
						Item.View == SendCtrlAltDelButton || Item.View == SendKeystrokeButton ||
						Item.View == PlayButton || Item.View == PauseButton ||
						Item.View == PlaybackSpeedSelectorControl || Item.View == PlaybackPositionSlider) {
						enabled = false;
					}

					break;
			}

			if (FitModeControl != null) {
				// Segment 1 stands for fit-to-window and segment 0 for 1:1. Both controls are
				// synced on every validation, in every state.
				FitModeControl.SelectedSegment = fitToWindowMode ? 1 : 0;
			}

			if (FitModePlaybackControl != null) {
				FitModePlaybackControl.SelectedSegment = fitToWindowMode ? 1 : 0;
			}

			return NSNumber.FromBoolean (enabled);
		}

		/// <summary>
		/// Returns a new CryptoV6 built with two null arguments on each call; nothing is cached.
		/// </summary>
		public ICryptoV6 GenerateCryptography ()
		{
			return new Proxy.Mono.Transport.Security.CryptoV6 (null, null);
		}

		public PrxGraphicsDisplay Display { get { return displayMac; } }

		/// <summary>
		/// Write-only and forwarded to rcView. If rcView does not exist yet, the value is not
		/// stored anywhere and is lost.
		/// </summary>
		public OutboundManager OutboundMgr {
			set {
				if (rcView != null) {
					rcView.OutboundManager = value;
				}
			}
		}

		public IPasswordStorage PasswordStorage { get { return passwordStorage; } }

		/// <summary>
		/// Synchronous, so playbackMode is set before the caller continues, which lets a following
		/// Activate pick the playback toolbar.
		/// </summary>
		public bool PlaybackMode {
			set {
				InvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "PlaybackMode={0}", value);
					playbackMode = value;
				}
				);
			}
		}

		/// <summary>
		/// Sets the slider range, running from the slider's minimum up to the session length.
		/// Unlike PlaybackPosition, it is applied even when the window is inactive.
		/// </summary>
		public uint PlaybackSessionLength {
			set {
				BeginInvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "PlaybackSessionLength={0}", value);
					PlaybackPositionSlider.MaxValue = value;
					playbackSessionLength = value;
				}
				);
			}
		}

		/// <summary>
		/// Position updates are skipped while the user drags the slider, so incoming positions do
		/// not pull the knob away from the drag. Both the text and the slider are left unchanged
		/// until tracking ends.
		/// </summary>
		public uint PlaybackPosition {
			set {
				BeginInvokeOnMainThread (() => {
					if (!active) {
						return;
					}

					log.WriteInfo (0x200000UL, "PlaybackPosition={0}", value);

					if (!playbackPositionSliderTracking) {
						PlaybackPositionDisplay.StringValue = FormatPosition (value);
						PlaybackPositionSlider.DoubleValue = value;
					}
				}
				);
			}
		}

		/// <summary>
		/// Input control sets rcView's view-only flag to its inverse and informs the window. The
		/// toolbar toggle is left alone in playback, but the field is still recorded for
		/// validation.
		/// </summary>
		public bool HasInputControl {
			set {
				BeginInvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "HasInputControl={0}", value);
					hasInputControl = value;

					if (!playbackMode) {
						InputControlToggleButton.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
					}

					lastInputControlState = value;

					rcView.ViewOnly = !value;

					Window.HasInputControl (value);
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Updates the clipboard buttons only in a live session, when the buttons exist and the
		/// view is not view-only. The On/Off pairing is the same as in ValidateToolbarItem.
		/// </summary>
		public bool IsClipboardConnected {
			set {
				BeginInvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "IsClipboardConnected={0}", value);
					isClipboardConnected = value;

					if (!playbackMode && AutoShareClipboardButton != null && !rcView.ViewOnly) {
						AutoShareClipboardButton.State = value ? (autoShareClipboardEnabled ? NSCellStateValue.On : NSCellStateValue.Off) : NSCellStateValue.Off;
						GetClipboardButton.State = value ? (autoShareClipboardEnabled ? NSCellStateValue.Off : NSCellStateValue.On) : NSCellStateValue.Off;
						PutClipboardButton.State = GetClipboardButton.State;
					}

					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// The toggle is left alone in playback, while the stored state is always kept for menu
		/// check marks.
		/// </summary>
		public bool VisualEffectsManaged {
			set {
				BeginInvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "VisualEffectsManaged={0}", value);
					if (!playbackMode) {
						ManageVisualEffectsToggleButton.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
					}

					lastVisualEffectsState = value;
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Unlike VisualEffectsManaged, this updates the button even in playback.
		/// </summary>
		public bool SuppressHostConsoleInput {
			set {
				BeginInvokeOnMainThread (() => {
					lastSuppressHostInputControlState = value;
					SuppressHostConsoleInputToggleButton.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Stored state also gates the console-suppress toggle in ValidateToolbarItem.
		/// </summary>
		public bool BlankHostScreen {
			set {
				BeginInvokeOnMainThread (() => {
					lastBlankHostScreenState = value;
					BlankHostScreenToggleButton.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Until a value has been received, the getter adds the DisableEffects bit for Windows
		/// hosts or hosts of unknown version. For example, with nothing received and hostVersion
		/// null, it returns DisableEffects. Once a value of 0 has been set, it returns 0. The
		/// setter is posted asynchronously, so reads made before it runs still see the old value.
		/// </summary>
		public uint HostServiceFeatures {
			get {
				uint features = lastHostServiceFeatures;

				if (!receivedHostServiceFeatures) {
					if (hostVersion == null || hostVersion.IsWindows ()) {
						features |= (uint)HostServiceFeatureEnum.DisableEffects;
					}
				}

				return features;
			}

			set {
				BeginInvokeOnMainThread (() => {
					lastHostServiceFeatures = value;
					receivedHostServiceFeatures = true;
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Writes the same rcView flag as HasInputControl, so whichever runs last decides whether
		/// the view is view-only.
		/// </summary>
		public bool ViewOnlyMode {
			set {
				BeginInvokeOnMainThread (() => {
					log.WriteInfo (0x200000UL, "ViewOnlyMode={0}", value);
					rcView.ViewOnly = value;
					UpdateUI ();
				}
				);
			}
		}

		/// <summary>
		/// Chooses the Mac or Windows shortcut menu for the keystroke button and records hostIsMac.
		/// The main menu is asked to switch its shortcuts only if it responds to the matching
		/// selector.
		/// </summary>
		public HostVersionInfo HostVersion {
			set {
				BeginInvokeOnMainThread (() => {
					hostVersion = value;

					Selector shortcutSelector;

					if (hostVersion.IsMac ()) {
						shortcutSelector = new Selector ("SetShortcutMenuMac");
						SendKeystrokeButton.Menu = ShortcutMenuMac;
						hostIsMac = true;
					} else {
						shortcutSelector = new Selector ("SetShortcutMenuWindows");
						SendKeystrokeButton.Menu = ShortcutMenuWindows;
						hostIsMac = false;
					}

					if (NSApplication.SharedApplication.MainMenu.RespondsToSelector (shortcutSelector)) {
						NSApplication.SharedApplication.MainMenu.PerformSelector (shortcutSelector);
					}

					// Both the live and the playback toolbars are processed, whichever one is
					// showing.
					SetupToolbarMenuFormRepresentation (RCToolbar);
					SetupToolbarMenuFormRepresentation (PlaybackToolbar);
					// What the toolbar offers depends on the host's platform.
					UpdateUI ();
				} 
				);
			}
		}

		#endregion
	}
}
