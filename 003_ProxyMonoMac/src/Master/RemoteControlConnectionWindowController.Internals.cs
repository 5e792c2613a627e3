/*
 * Implements the Cocoa side of a remote-control or playback viewer window. It builds a scroll view
 * around a view that draws the remote desktop, sizes and places the window to fit the host
 * desktop, and lets the user pick one host monitor or the entire desktop. It shows busy, alert and
 * credential dialogs, and it raises events back to its container when the user asks for playback,
 * seeking, speed, input control, clipboard or reconnect actions. The state it shares (rcSize,
 * monitorRects, currentMonitor, fitToWindowMode, busyWindow, alertMessage) is changed on the main
 * thread through InvokeOnMainThread or BeginInvokeOnMainThread. UpdateUI re-validates the toolbar
 * that is in use after each state change.
 */
using CoreGraphics;
using System;
using AppKit;
using Foundation;
using ObjCRuntime;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Mac.CommonControls;
using Proxy.Mono.Transport.PrxNetClient;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Proxy.Mono.Mac.Master
{
    public partial class RemoteControlConnectionWindowController : AppKit.NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
    {

        /// <summary>
        /// Write-only; callers can set it from any thread, because the work is queued to the main
        /// thread and the setter returns at once. The last value is kept in lastPlaybackState, and
        /// the toolbar is re-validated after the buttons change.
        /// </summary>
        public PlaybackStateEnum PlaybackState
        {
            set
            {
                this.BeginInvokeOnMainThread(() =>
                {
                    lastPlaybackState = value;
                    switch (value)
                    {
                        case PlaybackStateEnum.Ready:
                        case PlaybackStateEnum.End:
                            this.PlayButton.State = NSCellStateValue.Off;
                            PauseButton.State = NSCellStateValue.Off;
                            HideBusyIndicator();
                            break;
                        case PlaybackStateEnum.Paused:
                            this.PlayButton.State = NSCellStateValue.Off;
                            PauseButton.State = NSCellStateValue.On;
                            HideBusyIndicator();
                            break;
                        case PlaybackStateEnum.Playing:
                            this.PlayButton.State = NSCellStateValue.On;
                            PauseButton.State = NSCellStateValue.Off;
                            HideBusyIndicator();
                            break;
                        // Seeking leaves the Play and Pause buttons as they were and shows a busy
                        // sheet instead. The sheet is hidden by the next Ready, End, Paused,
                        // Playing or Opening state.
                        case PlaybackStateEnum.Seeking:
                            BusyMessage("Seeking");
                            break;
                        case PlaybackStateEnum.Opening:
                            // Don't toggle between Play/Pause when seeking or reacquiring a new remote control channel
                            this.PlayButton.State = NSCellStateValue.Off;
                            PauseButton.State = NSCellStateValue.On;
                            HideBusyIndicator();
                            break;
                    }
                    UpdateUI();
                });
            }
        }

        /// <summary>
        /// Returns early when the size is unchanged, so repeated frames at the same resolution do
        /// not reset the monitor selection or move the window.
        /// </summary>
        public void SetContentSize(int Width, int Height)
        {
            if (rcSize.Width == Width && rcSize.Height == Height)
            {
                return;
            }

            InvokeOnMainThread(() =>
            {
                // Desired size
                rcSize = new CGSize(Width, Height);
                Window.ContentMaxSize = this.rcSize;
                // viewSz starts as the full desktop size and is then clamped to the screen. For
                // example, a 3840x2160 desktop on a 1920x1080 screen gives a 1920x1080 content
                // size.
                CGSize viewSz = this.rcSize;
                rcView.SetDesktopSize(rcSize);

                // Reset current monitor selection to Entire Desktop so the display frames get re-calculated
                rcView.SetViewOrigin(new CGPoint(0, 0));
                // Clearing monitorRects makes UpdateContentSize use the whole rcSize until
                // SetMonitorRects supplies new rects, and it makes the next SetMonitorRects call
                // rebuild the monitor lists.
                monitorRects = null;
                currentMonitor = 0;

                viewSz.Width = (nfloat)Math.Min((double)rcSize.Width, Window.Screen.Frame.Width);
                viewSz.Height = (nfloat)Math.Min((double)rcSize.Height, Window.Screen.Frame.Height);

                Window.SetContentSize(viewSz);
                // Currently Cocoa window positions are relative to the bottom left corner
                CGPoint origin = Window.Frame.Location;
                // Moves the window left by the amount its right edge overshoots the screen. For
                // example, a screen at X 0 and width 1920 with a frame right edge at 2100 moves
                // origin.X by 180.
                if (Window.Frame.Right > Window.Screen.Frame.X + Window.Screen.Frame.Width)
                {
                    origin.X -= (Window.Frame.Right - (Window.Screen.Frame.X + Window.Screen.Frame.Width));
                }
                // The same correction along Y, using the frame's Bottom edge (Y plus height)
                // against the screen's Y plus height.
                if (Window.Frame.Bottom > Window.Screen.Frame.Y + Window.Screen.Frame.Height)
                {
                    origin.Y -= (Window.Frame.Bottom - (Window.Screen.Frame.Y + Window.Screen.Frame.Height));
                }
                if (Window.Frame.X < 0)
                {
                    // The gap between the full and visible screen widths is added, so the window
                    // clears whatever takes up that gap.
                    var menuBarThickness = Window.Screen.Frame.Width - Window.Screen.VisibleFrame.Width;
                    // The shift is capped by the room left on the right. For example, with X at
                    // -50, no gap, a screen width of 1920 and a frame right edge of 1870, the
                    // result is min(50, 50) = 50, and the window lands at X 0.
                    origin.X += (nfloat)Math.Min(-Window.Frame.X + menuBarThickness, Math.Max(0, Window.Screen.Frame.Width - Window.Frame.Right));
                }
                if (Window.Frame.Y < 0)
                {
                    var menuBarThickness = Window.Screen.Frame.Height - Window.Screen.VisibleFrame.Height;
                    origin.Y += (nfloat)Math.Min(-Window.Frame.Y + menuBarThickness, Math.Max(0, Window.Screen.Frame.Height - Window.Frame.Bottom));
                }
                Window.SetFrameOrigin(origin);
                // Runs after the window is resized so the fit-to-window scale uses the new scroll
                // view frame.
                this.UpdateContentSize();
                // Scrolls the clip view to y equal to the desktop height, the far end of the
                // content along y.
                ScrollView.ContentView.ScrollPoint(new CGPoint(0, Height));
            });
        }

        /// <summary>
        /// Index 0 of Rects is the entire desktop and each later index is one monitor. That same
        /// index is used for the popup control items, the menu items (through
        /// MonitorMenuItem.Index) and currentMonitor.
        /// </summary>
        public void SetMonitorRects(List<CGRect> Rects)
        {
            this.InvokeOnMainThread(() =>
            {
                // Skips the rebuild when the count and every rect match, so an unchanged layout
                // does not reset the user's monitor choice back to 0.
                if (monitorRects != null && Rects.Count == monitorRects.Count)
                {
                    bool isDifferent = false;
                    for (int i = 0; i < Rects.Count; ++i)
                    {
                        if (monitorRects[i] != Rects[i])
                        {
                            isDifferent = true;
                            break;
                        }
                    }
                    if (!isDifferent)
                    {
                        return;
                    }
                }
                // Rects is stored as given, so monitorRects and the caller share the same list
                // object.
                monitorRects = Rects;
                Desktop = new List<CGRect>();
                currentMonitor = 0;

                // Fills only the popup for the current mode: the playback popup in playback mode,
                // otherwise the live one.
                var monitorCtrl = playbackMode ? SelectHostMonitorPlaybackControl : SelectHostMonitorControl;
                monitorCtrl.RemoveAllItems();
                var monitorMenuItem = ((MainMenu)NSApplication.SharedApplication.MainMenu).SelectHostMonitorMenuItem;
                monitorMenuItem.Submenu.RemoveAllItems();
                int monitorNumber = 0;
                foreach (var r in Rects)
                {
                    string strMonitorName = "";
                    if (monitorNumber == 0)
                    {
                        strMonitorName = string.Format("Entire Desktop ({0} x {1})", r.Width, r.Height);
                    }
                    else
                    {
                        strMonitorName = string.Format("Monitor {0} ({1}, {2}), ({3} x {4})", monitorNumber, r.X, r.Y, r.Width, r.Height);
                        // Desktop holds only the per-monitor rects, so Desktop[i - 1] matches menu
                        // entry i. For example, three rects give the menu entries "Entire
                        // Desktop", "Monitor 1" and "Monitor 2", and Desktop ends up with two
                        // entries.
                        Desktop.Add(new CGRect(r.Location, r.Size));
                    }
                    monitorCtrl.AddItem(strMonitorName);
                    monitorMenuItem.Submenu.AddItem(new MonitorMenuItem(strMonitorName, SelectHostMonitorViaMenu, ValidateMonitorMenuItem, monitorNumber));
                    monitorNumber++;
                }
                UpdateContentSize();
                // The monitor controls apply from now on.
                UpdateUI();
            });
        }

        /// <summary>
        /// Enables the monitor menu items only when there are more than two rects, meaning the
        /// entire desktop plus at least two monitors. With one monitor, the only choice would
        /// duplicate the whole desktop.
        /// </summary>
        bool ValidateMonitorMenuItem(NSMenuItem Item)
        {
            return monitorRects != null && monitorRects.Count > 2;
        }

        /// <summary>
        /// Menu handler for a MonitorMenuItem. It applies the same more-than-two rule as
        /// ValidateMonitorMenuItem and keeps the popup control in sync with the menu choice.
        /// </summary>
        void SelectHostMonitorViaMenu(object sender, EventArgs e)
        {
            try
            {
                this.InvokeOnMainThread(() =>
                {
                    if (monitorRects != null && monitorRects.Count > 2)
                    {
                        // A null sender or an index outside the current rect list falls back to 0,
                        // the entire desktop. This can happen if the list shrank after the menu
                        // was built.
                        int monitorIndex = ((MonitorMenuItem)sender)?.Index ?? 0;
                        if (monitorIndex >= monitorRects.Count || monitorIndex < 0)
                        {
                            monitorIndex = 0;
                        }

                        currentMonitor = monitorIndex;

                        var monitorCtrl = playbackMode ? SelectHostMonitorPlaybackControl : SelectHostMonitorControl;
                        monitorCtrl.SelectItem(monitorIndex);
                        UpdateContentSize();
                    }
                });
            }
            catch (Exception exc)
            {
                ShowError(exc, false);
            }
        }

        /// <summary>
        /// Called when an alert ends, and by CloseExistingAlert with -1. The alert is disposed and
        /// the field is cleared before the handlers run, so a second call for the same alert does
        /// nothing.
        /// </summary>
        void OnAlertMessageEnded(nint Response)
        {
            if (alertMessage != null)
            {
                alertMessage.Dispose();
                alertMessage = null;
                if (alertMessageType == AlertMessageType.Error)
                {
                    NotifyErrorMessageDismissed();
                }
                else if (alertMessageType == AlertMessageType.CertificateWarning)
                {
                    // For a certificate warning, only a response of 1001 counts as trusting the
                    // server. Any other value, including the -1 from CloseExistingAlert, reports
                    // that the server is not trusted.
                    bool serverIsTrustworthy = 1001 == (int)Response;
                    NotifyCertificateWarningAcknowledged(serverIsTrustworthy);
                }
                else if (alertMessageType == AlertMessageType.HostMessage)
                {
                    /// Deactivate
                    if ((int)Response == hostMessageDisconnectResponse)
                    {
                        RequestDeactivation();
                    }
                }
                else if (alertMessageType == AlertMessageType.ErrorWithReconnect)
                {
                    // For an error with reconnect, 1000 asks to quit reconnecting and 1001 asks to
                    // reconnect now. Any other response, such as -1, raises neither event.
                    if ((int)Response == 1000)
                    {
                        NotifyRequestQuitReconnect();
                    }
                    else if ((int)Response == 1001)
                    {
                        NotifyRequestImmediateReconnect();
                    }
                }
                // The close request is carried out once, and the flag is cleared so a later alert
                // does not close the window.
                if (closeWindowAfterAlertMessageDismissed)
                {
                    Close();
                }
                closeWindowAfterAlertMessageDismissed = false;
            }
        }


        /// <summary>
        /// Builds the view tree once the nib outlets are connected. The window's content is
        /// ScrollView; ScrollView uses a centered clip view, and its document is rcView, whose
        /// Display is displayMac. The fit mode and toolbar states are then set from the saved
        /// settings and fields.
        /// </summary>
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            this.Window.WillClose += this.OnWindowWillClose;
            this.Window.DidResize += this.OnWindowDidResize;

            rcView = new RemoteControlConnectionView(new CoreGraphics.CGRect(0, 0, 0, 0));
            displayMac = new PrxGraphicsDisplayMac(this);
            rcView.Display = displayMac;
            rcView.LayerContentsPlacement = NSViewLayerContentsPlacement.Center;

            ScrollView = new ScrollViewWithLegacyScrollers(new CoreGraphics.CGRect(0, 0, 0, 0));
            // Magnification is checked at run time; when the scroll view lacks setMagnification:,
            // fit mode only resizes rcView and never scales it.
            scrollViewSupportsMagnification = this.ScrollView.RespondsToSelector(new Selector("setMagnification:"));
            scrollViewCenteredClipView = new CenteredClipView();
            scrollViewCenteredClipView.CenterContents = true;
            ScrollView.ContentView = scrollViewCenteredClipView;
            Window.ContentView = ScrollView;
            Window.Toolbar = this.RCToolbar;

            ScrollView.HasVerticalScroller = true;
            ScrollView.AutoresizingMask = NSViewResizingMask.HeightSizable | NSViewResizingMask.WidthSizable;
            ScrollView.HasHorizontalScroller = true;
            ScrollView.DocumentView = rcView;
            ScrollView.AutohidesScrollers = true;
            ScrollView.WantsLayer = true;
            ScrollView.BackgroundColor = NSColor.Gray;
            if (scrollViewSupportsMagnification)
            {
                ScrollView.AllowsMagnification = true;
                // A minimum magnification of 0 lets fit-to-window shrink a large desktop by any
                // factor, with no lower limit.
                ScrollView.MinMagnification = 0.0F;
            }

            PlaybackPositionSlider.StartedTracking += this.OnPlaybackPositionSliderStartedTracking;
            PlaybackPositionSlider.StoppedTracking += this.OnPlaybackPositionSliderStoppedTracking;

            // Keys go to the remote view from the start, not only after a first click; and the
            // view sends nothing until the host says this viewer holds input control.
            this.Window.MakeFirstResponder(rcView);
            rcView.ViewOnly = true;

            // These last-state fields start in the "off" state; lastVisualEffectsState comes from
            // GeneralSettings instead, so the toggle shows the saved preference.
            lastInputControlState = false;
            lastVisualEffectsState = GeneralSettings.Instance.ManageVisualEffects;
            ManageVisualEffectsToggleButton.State = lastVisualEffectsState ? NSCellStateValue.On : NSCellStateValue.Off;
            lastSuppressHostInputControlState = false;
            lastBlankHostScreenState = false;
            lastHostServiceFeatures = (uint)HostServiceFeatureEnum.None;
            receivedHostServiceFeatures = false;

            // Applies the current fitToWindowMode and sets both fit controls to match: segment 1
            // is fit-to-window, segment 0 is 1-to-1.
            SwitchFitMode(fitToWindowMode);
            FitModeControl.SelectedSegment = fitToWindowMode ? 1 : 0;
            FitModePlaybackControl.SelectedSegment = fitToWindowMode ? 1 : 0;

            // Disable by default, renable once the host confirms it supports input suppression
            this.InputControlToggleButton.Enabled = false;
            this.ManageVisualEffectsToggleButton.Enabled = false;
            this.SuppressHostConsoleInputToggleButton.Enabled = false;
            this.BlankHostScreenToggleButton.Enabled = false;
            this.DisplayNextMonitorButton.Enabled = true;

            this.SendKeystrokeButton.Target = this;
            this.SelectHostMonitorControl.Target = this;
            this.SelectHostMonitorControl.SynchronizeTitleAndSelectedItem();
            this.SelectHostMonitorPlaybackControl.Target = this;
            this.SelectHostMonitorPlaybackControl.SynchronizeTitleAndSelectedItem();
            // The window is released by Cocoa on close; OnWindowWillClose detaches handlers and
            // disposes the managed objects first.
            this.Window.ReleasedWhenClosed = true;
            autoShareClipboardEnabled = GeneralSettings.Instance.EnableAutoShareClipboard;
            // Shows as on only when a clipboard channel is connected and auto-share is enabled in
            // the settings.
            AutoShareClipboardButton.State = isClipboardConnected && autoShareClipboardEnabled ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        /// <summary>
        /// Gives each toolbar item that has a custom view a menu form, used when the toolbar shows
        /// text only or the item overflows. Items without a view are left alone.
        /// </summary>
        private void SetupToolbarMenuFormRepresentation(NSToolbar tb)
        {
            foreach (var item in tb.Items)
            {
                if (item.View != null)
                {
                    // Menu item with option menu
                    if (item.Action?.Name == "FitModeChangeAction:")
                    {
                        var menu = new NSMenu();
                        // The array holds pairs of title and selector, so the loop steps by 2. The
                        // Length - 1 bound keeps i + 1 inside the array.
                        var menuitemList = new string[] { "Fit 1-to-1", "Fit1To1Action:", "Fit To Window", "FitToWindowAction:" };
                        for (int i = 0; i < menuitemList.Length - 1; i += 2)
                        {
                            var mi = new NSMenuItem(menuitemList[i]);
                            mi.Target = this;
                            mi.Action = new Selector(menuitemList[i + 1]);
                            // RepresentedObject points each menu entry back at its toolbar item.
                            mi.RepresentedObject = item;
                            menu.AddItem(mi);
                        }

                        var miFit = new NSMenuItem(item.Label);
                        miFit.Submenu = menu;
                        item.MenuFormRepresentation = miFit;
                    }
                    else if (item.Action?.Name == "PlaybackSpeedSelectorAction:")
                    {
                        var menu = new NSMenu();
                        // Each selector in these pairs matches an [Action] method further down,
                        // which also moves the segmented speed control.
                        var menuitemList = new string[] { "Slow Speed", "NotifyRequestSlowSpeed:", "Normal Speed", "NotifyRequest1xSpeed:", "2x Speed", "NotifyRequest2xSpeed:", "4x Speed", "NotifyRequest4xSpeed:" };
                        for (int i = 0; i < menuitemList.Length - 1; i += 2)
                        {
                            var mi = new NSMenuItem(menuitemList[i]);
                            mi.Target = this;
                            mi.Action = new Selector(menuitemList[i + 1]);
                            mi.RepresentedObject = item;
                            menu.AddItem(mi);
                        }

                        var miPlaybackSpeedSelector = new NSMenuItem(item.Label);
                        miPlaybackSpeedSelector.Submenu = menu;
                        item.MenuFormRepresentation = miPlaybackSpeedSelector;
                    }
                    // Menu item with a button that shows a submenu
                    else if (item.View == this.SendKeystrokeButton)
                    {
                        var menu = new NSMenu();
                        foreach (var mi in this.SendKeystrokeButton.Menu.Items)
                        {
                            var mi2 = new NSMenuItem(mi.Title);
                            mi2.Target = this;
                            mi2.Action = mi.Action;
                            menu.AddItem(mi2);
                        }
                        // When more than one entry was copied, the first copied entry is dropped
                        // and the rest become the submenu.
                        if (menu.Count > 1)
                        {
                            menu.RemoveItem(menu.ItemAt(0));
                        }

                        var miSendKeys = new NSMenuItem(item.Label);
                        miSendKeys.Submenu = menu;
                        miSendKeys.RepresentedObject = item;
                        item.MenuFormRepresentation = miSendKeys;
                    }
                    // Simple menu item with Action != NIL
                    else
                    {
                        // A view item with no special case becomes a single menu entry with the
                        // same action. If item.Action is null, the entry has no action.
                        var mi = new NSMenuItem(item.Label);
                        mi.Target = this;
                        mi.Action = item.Action;
                        mi.RepresentedObject = item;
                        item.MenuFormRepresentation = mi;
                    }
                }
            }
        }


        /// <summary>
        /// Only asks the container to deactivate by raising RequestContainerDeactivate; the window
        /// is not closed here.
        /// </summary>
        void RequestDeactivation()
        {
            NotifyRequestContainerDeactivate();
        }

        public override void Close()
        {
            Debug.Log.WriteInfo("RemoteControlConnectionWindowController Close()");
            base.Close();
        }

        /// <summary>
        /// While the user drags the slider, playbackPositionSliderTracking is true.
        /// </summary>
        private void OnPlaybackPositionSliderStartedTracking(object sender, EventArgs e)
        {
            playbackPositionSliderTracking = true;
        }

        private void OnPlaybackPositionSliderStoppedTracking(object sender, EventArgs e)
        {
            // A seek is requested only when the drag ends, using the slider value as a whole
            // number, not on every move during the drag.
            playbackPositionSliderTracking = false;
            NotifyRequestSeek((uint)PlaybackPositionSlider.IntValue);
        }

        /// <summary>
        /// Detaches every handler this controller added, then tears down rcView, displayMac, the
        /// toolbar items and the outlets. The finally block makes sure the container is told it is
        /// deactivated even if part of the cleanup throws.
        /// </summary>
        private void OnWindowWillClose(object sender, EventArgs e)
        {
            try
            {
                if (this.Window != null)
                {
                    this.Window.WillClose -= this.OnWindowWillClose;
                    this.Window.DidResize -= this.OnWindowDidResize;
                    this.Window.WindowShouldClose = null;
                }

                if (PlaybackPositionSlider != null)
                {
                    PlaybackPositionSlider.StartedTracking -= this.OnPlaybackPositionSliderStartedTracking;
                    PlaybackPositionSlider.StoppedTracking -= this.OnPlaybackPositionSliderStoppedTracking;
                }

                // Display is cleared before Cleanup, so rcView no longer refers to displayMac when
                // displayMac is disposed a few lines later.
                rcView.Display = null;
                rcView.Cleanup();
                rcView.RemoveFromSuperview();
                rcView = null;
                displayMac.Dispose();
                displayMac = null;

                foreach (var item in RCToolbar.Items)
                {
                    item.Dispose();
                }
                foreach (var item in PlaybackToolbar.Items)
                {
                    item.Dispose();
                }

                this.ReleaseDesignerOutlets();
                Window?.Dispose();

            }
            catch (Exception ex)
            {
                Debug.Log.WriteException(ex);
            }
            finally
            {
                this.NotifyContainerIsDeactivated();
            }
        }

        private void OnWindowDidResize(object sender, EventArgs e)
        {
            UpdateContentSize();
        }


        /// <summary>
        /// Hides the base Window property and casts it to RemoteControlConnectionWindow. Code that
        /// calls through a plain NSWindowController reference still gets the base property.
        /// </summary>
        new public RemoteControlConnectionWindow Window
        {
            get { return (RemoteControlConnectionWindow)base.Window; }
        }

        /// <summary>
        /// On Continue, passes on the entered user name, password and save choice; any other
        /// response reports a cancel with nulls. The handler is then detached and the dialog
        /// disposed, so each dialog reports only once.
        /// </summary>
        private void OnCredentialsDialogDismissed(object sender, CredentialsDialogController.NSModalResponse e)
        {
            if (e == CredentialsDialogController.NSModalResponse.NSModalResponseContinue)
            {
                this.NotifyCredentialsAcknowledged(true, credentialsDlg.Username, credentialsDlg.Password, credentialsDlg.SavePermanently);
            }
            else
            {
                this.NotifyCredentialsAcknowledged(false, null, null, false);
            }
            credentialsDlg.DialogDismissed -= OnCredentialsDialogDismissed;
            credentialsDlg.Dispose();
            credentialsDlg = null;
        }
        private void OnWebCredentialsDialogDismissed(object sender, CredentialsDialogController.NSModalResponse e)
        {
            // Continues only when the dialog returned Continue and the sign-on result exists and
            // succeeded. The user name is the fixed literal shown, and the sign-on cookie value is
            // sent in the password slot.
            if (e == CredentialsDialogController.NSModalResponse.NSModalResponseContinue && webCredentialsDialog.AuthResult != null && webCredentialsDialog.AuthResult.Success)
            {
                this.NotifyCredentialsAcknowledged(true, "[<Token>]", webCredentialsDialog.AuthResult.PIMSignonCookieValue, false);
            }
            else
            {
                this.NotifyCredentialsAcknowledged(false, null, null, false);
            }
            webCredentialsDialog.DialogDismissed -= OnWebCredentialsDialogDismissed;
            webCredentialsDialog.Dispose();
            webCredentialsDialog = null;
        }

        /// <summary>
        /// Only ends the modal dialog; busyWindow and its cancel handler are cleared in
        /// OnBusyDialogDismissed.
        /// </summary>
        void HideBusyIndicator()
        {
            if (busyWindow != null)
            {
                busyWindow.EndModalDialog();
            }
        }

        /// <summary>
        /// Ends the sheet and then runs the shared dismissal path with -1, so the alert type's
        /// handler and any pending window close still run.
        /// </summary>
        void CloseExistingAlert()
        {
            if (alertMessage != null)
            {
                NSApplication.SharedApplication.EndSheet(alertMessage.Window);
                OnAlertMessageEnded(-1);
            }
        }

        /// <summary>
        /// Each Notify helper below raises its event only when it has subscribers; with none, the
        /// request is dropped without error.
        /// </summary>
        private void NotifyRequestContainerDeactivate()
        {
            if (this.RequestContainerDeactivate != null)
            {
                this.RequestContainerDeactivate(this, new EventArgs());
            }
        }

        private void NotifyContainerIsDeactivated()
        {
            if (this.ContainerIsDeactivated != null)
            {
                this.ContainerIsDeactivated(this, new EventArgs());
            }
        }

        private void NotifyCredentialsAcknowledged(bool Continue, string Username, string Password, bool SavePermanently)
        {
            if (this.CredentialsAcknowledged != null)
            {
                this.CredentialsAcknowledged(Continue, Username, Password, SavePermanently);
            }
        }

        private void NotifyCertificateWarningAcknowledged(bool ContinueAsTrusted)
        {
            if (this.CertificateWarningAcknowledged != null)
            {
                this.CertificateWarningAcknowledged(ContinueAsTrusted);
            }
        }

        private void NotifyErrorMessageDismissed()
        {
            if (this.ErrorMessageDismissed != null)
            {
                this.ErrorMessageDismissed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Builds the message shown in error alerts. A PrxNetClientExceptionHRESULT adds its code
        /// on a new line as 8 hex digits, so 0x80004005 shows as "80004005". Other exceptions add
        /// the inner message in brackets; if there is no inner exception, only the top message is
        /// shown.
        /// </summary>
        private string GenerateErrorMessageFromException(Exception Exc)
        {
            var ret = string.Format("{0}", Exc.Message);
            if (Exc is PrxNetClientExceptionHRESULT)
            {
                var exc2 = (PrxNetClientExceptionHRESULT)Exc;
                ret += string.Format("\r\n{0} {1:x8}", strings.Message_ErrorCode, exc2.ErrorCode);
            }
            else if (Exc.InnerException != null)
            {
                ret = string.Format("{0} [ {1} ]", ret, Exc.InnerException.Message);
            }
            return ret;
        }

        /// <summary>
        /// Creates the busy sheet only once; later calls while it is up only update the text and
        /// the cancel setting. The CancelHandler is taken only from the call that created the
        /// sheet. Nothing happens when the controller is not active.
        /// </summary>
        void BusyMessage(string Caption, string SubCaption = "", string ExtraDetail = "", bool AllowCancel = false, Action CancelHandler = null)
        {
            this.BeginInvokeOnMainThread(() =>
            {
                if (!active) { return; }
                bool dialogueShown = false;
                if (busyWindow == null)
                {
                    busyWindow = new BusyMessageWindowController(Window);
                    busyWindow.DialogDismissed += OnBusyDialogDismissed;
                    busyWindowCancelHandler = CancelHandler;
                    dialogueShown = true;
                }
                // With no extra detail the text is SubCaption alone; otherwise "SubCaption:
                // ExtraDetail", for example "Connecting: host1".
                busyWindow.InformativeText = ExtraDetail == "" ? SubCaption : string.Format("{0}: {1}", SubCaption, ExtraDetail);
                busyWindow.MessageText = Caption;
                busyWindow.AllowCancel = AllowCancel;
                if (dialogueShown)
                {
                    busyWindow.ShowModalDialog();
                }
            });
        }

        /// <summary>
        /// The cancel handler runs only for a Cancel response, not when HideBusyIndicator ends the
        /// dialog. Both fields are cleared afterwards, so the next BusyMessage creates a new sheet.
        /// </summary>
        private void OnBusyDialogDismissed(object sender, BusyMessageWindowController.NSModalResponse e)
        {
            if (e == BusyMessageWindowController.NSModalResponse.NSModalResponseCancel)
            {
                if (busyWindowCancelHandler != null)
                {
                    busyWindowCancelHandler();
                }
            }
            busyWindow.Close();
            busyWindow.DialogDismissed -= OnBusyDialogDismissed;
            busyWindow.Dispose();
            busyWindow = null;
            busyWindowCancelHandler = null;
        }

        /// <summary>
        /// Sizes rcView to the selected monitor, or to the whole desktop when no monitor rects are
        /// known. In fit mode it also scales to the scroll view.
        /// </summary>
        private void UpdateContentSize()
        {
            CGSize viewSz = this.rcSize;
            // currentMonitor 0 selects the entire-desktop rect, so after SetMonitorRects the size
            // comes from rect 0 rather than from rcSize.
            if (monitorRects != null && currentMonitor >= 0 && currentMonitor < monitorRects.Count)
            {
                // Tighten content size to selected monitor rect. This way, the size and scroll bar relate to the selected monitor rect, rather than to the entire desktop.
                viewSz.Width = monitorRects[currentMonitor].Width;
                viewSz.Height = monitorRects[currentMonitor].Height;

                // Moves the view's origin and desktop size to the chosen monitor, so only that
                // part of the remote desktop is shown and scrolled.
                rcView.SetViewOrigin(monitorRects[currentMonitor].Location);
                rcView.SetDesktopSize(monitorRects[currentMonitor].Size);
            }

            CGRect f = new CGRect(rcView.Frame.X, rcView.Frame.Y, viewSz.Width, viewSz.Height);
            if (fitToWindowMode)
            {
                // A zero size is skipped, which avoids dividing by zero in the scale.
                if (viewSz.Width > 0 && viewSz.Height > 0)
                {
                    rcView.Frame = f;
                    // The smaller of the two ratios keeps the aspect ratio and fits both sides.
                    // For example, a 960x540 scroll view and a 1920x1080 monitor give min(0.5,
                    // 0.5) = 0.5.
                    float fScale = (float)Math.Min(ScrollView.Frame.Width / viewSz.Width, ScrollView.Frame.Height / viewSz.Height);
                    if (scrollViewSupportsMagnification)
                    {
                        ScrollView.Magnification = fScale;
                    }
                    // Only render changed part on frame resize
                    var rcTemp = new List<CGRect>(1);
                    rcTemp.Add(f);
                    rcView?.Display?.RCSurface?.RenderDisplay(rcTemp);
                }
            }
            else
            {
                // Only render changed part on frame resize
                if (viewSz.Width > 0 && viewSz.Height > 0)
                {
                    rcView.Frame = f;
                    var rcTemp = new List<CGRect>(1);
                    rcTemp.Add(f);
                    rcView?.Display?.RCSurface?.RenderDisplay(rcTemp);
                }
                if (scrollViewSupportsMagnification)
                {
                    // In 1-to-1 mode, magnification is reset to 1 so a scale left from fit mode
                    // does not remain.
                    ScrollView.Magnification = 1.0F;
                }
            }
        }

        /// <summary>
        /// In fit mode scrollers are hidden because the whole view is scaled to fit; in 1-to-1 mode
        /// they return so a desktop larger than the window can be scrolled. Errors are shown in an
        /// alert without closing the window.
        /// </summary>
        private void SwitchFitMode(bool FitToWindowMode)
        {
            try
            {
                fitToWindowMode = FitToWindowMode;
                if (fitToWindowMode)
                {
                    ScrollView.HasVerticalScroller = false;
                    ScrollView.HasHorizontalScroller = false;
                    UpdateContentSize();
                    ScrollView.NeedsDisplay = true;
                }
                else
                {
                    ScrollView.HasVerticalScroller = true;
                    ScrollView.HasHorizontalScroller = true;
                    UpdateContentSize();
                    ScrollView.NeedsDisplay = true;
                }
                // The fit-mode controls follow a switch made from the menu.
                UpdateUI();
            }
            catch (Exception exc)
            {
                ShowError(exc, false);
            }
        }


        /// <summary>
        /// Position and playbackSessionLength are both in seconds. For example, 3725 out of 7200
        /// gives "01:02:05 / 02:00:00".
        /// </summary>
        private string FormatPosition(uint Position)
        {
            TimeSpan pos = TimeSpan.FromSeconds(Position);
            TimeSpan len = TimeSpan.FromSeconds(playbackSessionLength);

            return string.Format("{0} / {1}", FormatTimeSpan(pos), FormatTimeSpan(len));
        }

        private string FormatTimeSpan(TimeSpan Span)
        {
            // Days are folded into the hours, so spans of a day or more still read correctly. For
            // example, 90000 seconds gives "25:00:00".
            return string.Format("{0:d2}:{1:d2}:{2:d2}", Span.Days * 24 + Span.Hours, Span.Minutes, Span.Seconds);
        }

        private void NotifyRequestPause()
        {
            if (this.RequestPause != null)
            {
                this.RequestPause(this, new EventArgs());
            }
        }

        private void NotifyRequestPlay()
        {
            if (this.RequestPlay != null)
            {
                this.RequestPlay(this, new EventArgs());
            }
        }

        /// <summary>
        /// The four speed actions below set the segmented control to match the menu choice (0 slow,
        /// 1 normal, 2 double, 3 quadruple) and then raise the matching speed event.
        /// </summary>
        [Action("NotifyRequestSlowSpeed:")]
        void NotifyRequestSlowSpeed(NSObject sender)
        {
            this.PlaybackSpeedSelectorControl.SelectedSegment = 0;
            if (RequestSlowSpeed != null)
            {
                RequestSlowSpeed(this, new EventArgs());
            }
        }
        [Action("NotifyRequest1xSpeed:")]
        void NotifyRequest1xSpeed(NSObject sender)
        {
            this.PlaybackSpeedSelectorControl.SelectedSegment = 1;
            if (Request1xSpeed != null)
            {
                Request1xSpeed(this, new EventArgs());
            }
        }
        [Action("NotifyRequest2xSpeed:")]
        void NotifyRequest2xSpeed(NSObject sender)
        {
            this.PlaybackSpeedSelectorControl.SelectedSegment = 2;
            if (Request2xSpeed != null)
            {
                Request2xSpeed(this, new EventArgs());
            }
        }
        [Action("NotifyRequest4xSpeed:")]
        void NotifyRequest4xSpeed(NSObject sender)
        {
            this.PlaybackSpeedSelectorControl.SelectedSegment = 3;
            if (Request4xSpeed != null)
            {
                Request4xSpeed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Position is the slider's whole-number value, passed on unchanged.
        /// </summary>
        private void NotifyRequestSeek(uint Position)
        {
            if (this.RequestSeek != null)
            {
                this.RequestSeek(this, Position);
            }
        }

        private void NotifyRequestInputControl(bool Take)
        {
            if (this.RequestInputControl != null)
            {
                this.RequestInputControl(this, Take);
            }
        }

        private void NotifyRequestVisualEffects(bool Enabled)
        {
            if (this.RequestVisualEffects != null)
            {
                this.RequestVisualEffects(this, Enabled);
            }
        }

        private void NotifyRequestSuppressHostControlInputs(bool Suppress)
        {
            if (this.RequestSuppressHostConsoleInput != null)
            {
                this.RequestSuppressHostConsoleInput(this, Suppress);
            }
        }

        private void NotifyRequestBlankHostScreen(bool Blank)
        {
            if (this.RequestBlankHostScreen != null)
            {
                this.RequestBlankHostScreen(this, Blank);
            }
        }

        private void NotifyRequestQuitReconnect()
        {
            if (this.RequestQuitReconnect != null)
            {
                this.RequestQuitReconnect(this, new EventArgs());
            }
        }

        private void NotifyRequestImmediateReconnect()
        {
            if (this.RequestImmediateReconnect != null)
            {
                this.RequestImmediateReconnect(this, new EventArgs());
            }
        }

        private void NotifyRequestGetClipboard()
        {
            if (this.RequestGetClipboard != null)
            {
                this.RequestGetClipboard(this, new EventArgs());
            }
        }

        private void NotifyRequestPutClipboard()
        {
            if (this.RequestPutClipboard != null)
            {
                this.RequestPutClipboard(this, new EventArgs());
            }
        }

        private void NotifyRequestAutoShareClipboard(bool Enable)
        {
            if (this.RequestAutoShareClipboard != null)
            {
                this.RequestAutoShareClipboard(this, Enable);
            }
        }

        /// <summary>
        /// Makes the visible toolbar items of the active toolbar re-check their enabled state. The
        /// playback toolbar is used in playback mode, otherwise the remote-control toolbar. It does
        /// nothing once the controller is not active.
        /// </summary>
        private void UpdateUI()
        {
            if (!active) return;
            (playbackMode ? PlaybackToolbar : RCToolbar).ValidateVisibleItems();
        }
    }
}
