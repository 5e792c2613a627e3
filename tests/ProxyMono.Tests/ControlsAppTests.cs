/*
 * Tests drive a session window of the Mac viewer against a HostServer and check what the host
 * receives. HostInputs collects the host's InputReceived inputs under a lock and waits for them by
 * position. The AppTests helpers start a host, open a session through manual entry and
 * credentials, close it, and post key and mouse events, clicks and menu choices. AppKit work runs
 * on the main thread through AppHost.OnMain while the test thread waits with AppHost.WaitFor. The
 * tests set the host's printed inputs and state against the window's scaling, monitor choice,
 * input-control and blanking switches, host messages and Mac keystroke menus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppKit;
using CoreGraphics;
using Proxy.Mono.Mac.Master;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// What a stand-in host receives from its viewer, as it prints it.
    /// </summary>
    class HostInputs
    {
        /// <summary>
        /// Guarded by its own lock, because InputReceived fires from the host's side while the test
        /// thread reads.
        /// </summary>
        readonly List<HostInput> inputs = new List<HostInput>();

        public HostInputs(HostServer host)
        {
            host.InputReceived += input => { lock (inputs) inputs.Add(input); };
        }

        public HostInput[] All
        {
            // Returns a copy, so callers can enumerate it while more inputs arrive.
            get { lock (inputs) return inputs.ToArray(); }
        }

        /// <summary>
        /// Waits for count inputs more than skip and returns them.
        /// </summary>
        public string[] Next(int skip, int count)
        {
            // Next(4, 4) waits for at least 8 inputs and returns the 5th to the 8th. An input the
            // host ignored gets " ignored" added to its printed form.
            AppHost.WaitFor(() => All.Length >= skip + count);
            return All.Skip(skip).Take(count).Select(i => i.ToString() + (i.Ignored ? " ignored" : "")).ToArray();
        }
    }

    /// <summary>
    /// The session window's controls, driven through its controller, its view and the main menu,
    /// against the stand-in host.
    /// </summary>
    public partial class AppTests
    {
        static HostServer StartHost(string hostName, bool mac = false, string clipboard = null, bool dos = false, HostMessageSettings message = null)
        {
            // Port 0 lets the system choose a port. The host name goes into MacHosts or DosHosts
            // only when asked, and every host also offers the REC-A recording.
            var host = new HostServer(new HostSettings { Protocol = "TCP", Port = 0, User = "viewer", Password = "secret", Hosts = new[] { hostName }, MacHosts = mac ? new[] { hostName } : new string[0], DosHosts = dos ? new[] { hostName } : new string[0], Clipboard = clipboard, Recordings = new[] { new RecordingSettings { Name = "REC-A", Length = 8 } }, HostMessage = message });
            host.Start();
            return host;
        }

        /// <summary>
        /// Opens the session from the manual-entry tab and waits until the host's screen is shown
        /// (its monitors known) and the viewer holds input control, as it asks for at the start.
        /// </summary>
        static RemoteControlConnectionWindowController OpenSession(HostServer host, string hostName)
        {
            ManualEntry(host.Port, hostName);
            AnswerCredentials(hostName, "viewer", "secret");
            RemoteControlConnectionWindowController window = null;
            // The window is captured inside the condition. The wait ends only once the window
            // exists, its monitor rectangles are set and it holds input control.
            AppHost.WaitFor(() => (window = SessionWindow(hostName)) != null && Field<List<CGRect>>(window, "monitorRects") != null && Field<bool>(window, "hasInputControl"));
            return window;
        }

        static void CloseSession(RemoteControlConnectionWindowController window, HostServer host, string hostName)
        {
            var ended = new ManualResetEventSlim();
            // Subscribed before the click, so a quick disconnect is not missed.
            host.ViewerDisconnected += ended.Set;
            // The click must run on the main thread; OnMain takes a function, so the action
            // returns 0.
            AppHost.OnMain(() =>
            {
                AppHost.Outlet<NSButton>(window, "CloseButton").PerformClick(null);
                return 0;
            });
            // First the host must see the viewer leave, then the window must close.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(20)));
            AppHost.WaitFor(() => SessionWindow(hostName) == null);
        }

        static void Send(RemoteControlConnectionWindowController window, params NSEvent[] events)
        {
            AppHost.OnMain(() =>
            {
                // All events go to the window in one main-thread call, in the order given.
                foreach (var e in events)
                    window.Window.SendEvent(e);
                return 0;
            });
        }

        static NSEvent Mouse(NSEventType type, double x, double y)
        {
            // The location is in window coordinates, with AppKit's origin at the bottom left.
            return NSEvent.MouseEvent(type, new CGPoint(x, y), 0, 0, 0, null, 0, 1, 1);
        }

        static NSEvent[] Click(double x, double y)
        {
            return new[] { Mouse(NSEventType.LeftMouseDown, x, y), Mouse(NSEventType.LeftMouseUp, x, y) };
        }

        static NSEvent Key(NSEventType type, ushort code, NSEventModifierMask flags = 0, string characters = "")
        {
            // Passes the same string as the characters and as the characters ignoring modifiers;
            // code is the hardware key code.
            return NSEvent.KeyEvent(type, new CGPoint(0, 0), flags, 0, 0, null, characters, characters, false, code);
        }

        static NSEvent[] TypeA()
        {
            // Key code 0 with the character "a", down then up; the host prints these as KeyADown
            // and KeyAUp.
            return new[] { Key(NSEventType.KeyDown, 0, 0, "a"), Key(NSEventType.KeyUp, 0, 0, "a") };
        }

        /// <summary>
        /// Clicks a control, a segmented control at the segment, a slider at the value.
        /// </summary>
        static void Press(object owner, string control, nint segment = -1, double value = 0)
        {
            AppHost.OnMain(() =>
            {
                var pressed = AppHost.Outlet<NSControl>(owner, control);
                // A segmented control's segment and a slider's value are set before the click, so
                // the action reads the new value. Other controls ignore both arguments.
                if (pressed is NSSegmentedControl segmented)
                    segmented.SelectedSegment = segment;
                if (pressed is NSSlider slider)
                    slider.DoubleValue = value;
                pressed.PerformClick(null);
                return 0;
            });
        }

        /// <summary>
        /// Chooses a menu's item as a person would: validated, then sent along the responder chain.
        /// Returns once it is done or has opened a modal window or menu.
        /// </summary>
        static void Choose(NSMenu menu, string title)
        {
            // BeginInvokeOnMainThread queues the choice without waiting. The empty OnMain call
            // after it comes back once the main thread has got past that queued item, or is
            // running a modal loop the item opened.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => menu.PerformActionForItem(menu.IndexOf(title)));
            AppHost.OnMain(() => 0);
        }

        static NSScrollView ScrollView(RemoteControlConnectionWindowController window)
        {
            return (NSScrollView)window.Window.ContentView;
        }

        /// <summary>
        /// The host's printed form of the A key, shared by several tests.
        /// </summary>
        const string KeyADown = "key vk 0x41 scan 0x1e down", KeyAUp = "key vk 0x41 scan 0x1e up";

        [Fact]
        public void ATypedKeyAndAClickReachTheHostAsTheSameKeyAndPointScaledWhenTheWindowIsFitted()
        {
            using (var host = StartHost("KEYS-HOST"))
            {
                var received = new HostInputs(host);
                RemoteControlConnectionWindowController window = OpenSession(host, "KEYS-HOST");
                // Key and holding the input: the system's hot keys are captured.
                AppHost.WaitFor(() => window.Window.IsKeyWindow && Field<IntPtr>(window.Window, "symbolicHotKeyToken") != IntPtr.Zero);

                // A key with Shift held, then a click on the window that shows the desktop 1:1.
                Send(window, Key(NSEventType.FlagsChanged, 56, NSEventModifierMask.ShiftKeyMask));
                // Shift (key code 56) is held around the A key, so the host must see Shift down, A
                // down, A up, Shift up.
                Send(window, TypeA());
                Send(window, Key(NSEventType.FlagsChanged, 56));
                // Key code 56 reaches the host as vk 0x10.
                Assert.Equal(new[] { "key vk 0x10 scan 0x2a down", KeyADown, KeyAUp, "key vk 0x10 scan 0x2a up" }, received.Next(0, 4));
                // Command-W is the remote's, not the main menu's Close Connection.
                Send(window, Key(NSEventType.FlagsChanged, 55, NSEventModifierMask.CommandKeyMask),
                    Key(NSEventType.KeyDown, 13, NSEventModifierMask.CommandKeyMask, "w"), Key(NSEventType.KeyUp, 13, NSEventModifierMask.CommandKeyMask, "w"),
                    Key(NSEventType.FlagsChanged, 55));
                // Command (key code 55) arrives as vk 0x5b, and W is passed on to the host instead
                // of closing the window.
                Assert.Equal(new[] { "key vk 0x5b scan 0x15b down", "key vk 0x57 scan 0x11 down", "key vk 0x57 scan 0x11 up", "key vk 0x5b scan 0x15b up" }, received.Next(4, 4));
                Assert.Equal(1.0, AppHost.OnMain(() => (double)ScrollView(window).Magnification));
                Send(window, Click(100, 50));
                // At 1:1, window point (100, 50) becomes (100, 150): x stays, and y is flipped
                // against the 200-high desktop, 200 - 50 = 150.
                Assert.Equal(new[] { "mouse control 0x0003 at (100, 150) wheel 0", "mouse control 0x0005 at (100, 150) wheel 0" }, received.Next(8, 2));

                // The window at half the desktop's size fits it at half scale: the same window
                // point is twice as far into the desktop; so are a move, a drag, a right click and
                // the wheel.
                AppHost.OnMain(() =>
                {
                    // A 320 x 100 frame is half of the 640 x 200 desktop, so the view fits it at
                    // 0.5.
                    window.Window.SetFrame(new CGRect(100, 100, 320, 100), true);
                    return 0;
                });
                Assert.Equal(0.5, AppHost.OnMain(() => (double)ScrollView(window).Magnification));
                Send(window, Click(100, 50));
                Send(window, Mouse(NSEventType.MouseMoved, 60, 40));
                Send(window, Mouse(NSEventType.LeftMouseDown, 10, 10), Mouse(NSEventType.LeftMouseDragged, 20, 30), Mouse(NSEventType.LeftMouseUp, 20, 30));
                Send(window, Mouse(NSEventType.RightMouseDown, 150, 90), Mouse(NSEventType.RightMouseUp, 150, 90));
                Send(window, Mouse(NSEventType.OtherMouseDown, 150, 90), Mouse(NSEventType.OtherMouseUp, 150, 90));
                Send(window, NSEvent.ScrollWheelEvent(new CGPoint(150, 90), 0, -2, false));
                // At 0.5, a window point (x, y) reaches the host as (2x, 2(100 - y)): (100, 50)
                // gives (200, 100), (60, 40) gives (120, 120) and (150, 90) gives (300, 20). The
                // wheel delta of -2 arrives as -2400.
                Assert.Equal(new[] {
                    "mouse control 0x0003 at (200, 100) wheel 0", "mouse control 0x0005 at (200, 100) wheel 0",
                    "mouse control 0x0001 at (120, 120) wheel 0",
                    "mouse control 0x0003 at (20, 180) wheel 0", "mouse control 0x0001 at (40, 140) wheel 0", "mouse control 0x0005 at (40, 140) wheel 0",
                    "mouse control 0x0009 at (300, 20) wheel 0", "mouse control 0x0011 at (300, 20) wheel 0",
                    "mouse control 0x0021 at (300, 20) wheel 0", "mouse control 0x0041 at (300, 20) wheel 0",
                    "mouse control 0x0800 at (300, 20) wheel -2400" }, received.Next(10, 11));
                // The host's pointer follows, and the viewer draws it with the host's shape.
                AppHost.WaitFor(() => Field<CGPoint>(Field<PrxGraphicsDisplayMac>(window, "displayMac"), "currentCursorPosition") == new CGPoint(300, 20));
                // A cursor image shows that the host's cursor shape reached the viewer.
                Assert.NotNull(AppHost.OnMain(() => Field<CGImage>(Field<PrxGraphicsDisplayMac>(window, "displayMac").RCSurface, "cursorImageNoMask")));
                // The host marked none of these inputs as ignored.
                Assert.DoesNotContain(received.All, input => input.Ignored);
                CloseSession(window, host, "KEYS-HOST");
            }
        }

        [Fact]
        public void CtrlAltDelAndTheClipboardReachTheHostAsKeySequences()
        {
            using (var host = StartHost("CAD-HOST"))
            {
                var received = new HostInputs(host);
                RemoteControlConnectionWindowController window = OpenSession(host, "CAD-HOST");
                Press(window, "SendCtrlAltDelButton");
                // The button sends Ctrl, Alt and Delete down, then all three up in the same order.
                Assert.Equal(new[] {
                    "key vk 0x11 scan 0x1d down", "key vk 0x12 scan 0x38 down", "key vk 0x2e scan 0x153 down",
                    "key vk 0x11 scan 0x1d up", "key vk 0x12 scan 0x38 up", "key vk 0x2e scan 0x153 up" }, received.Next(0, 6));

                // The same from the Send Keystroke menu of a Windows host, then the clipboard typed.
                AppHost.OnMain(() =>
                {
                    NSMenu menu = AppHost.Outlet<NSButton>(window, "SendKeystrokeButton").Menu;
                    Assert.Same(AppHost.Outlet<NSMenu>(window, "ShortcutMenuWindows"), menu);
                    menu.PerformActionForItem(menu.IndexOf("Ctrl-Alt-Del"));
                    NSPasteboard.GeneralPasteboard.ClearContents();
                    NSPasteboard.GeneralPasteboard.SetStringForType("Hi!", "public.utf8-plain-text");
                    return 0;
                });
                // The menu item's six inputs must match the button's six.
                Assert.Equal(received.Next(0, 6), received.Next(6, 6));
                // Types the clipboard's "Hi!": H and ! are sent with Shift around them and i
                // without, ten inputs in all.
                Choose(Submenu("Connection"), "Send Clipboard As Keystrokes");
                Assert.Equal(new[] {
                    "key vk 0x10 scan 0x2a down", "key vk 0x48 scan 0x23 down", "key vk 0x48 scan 0x23 up",
                    "key vk 0x10 scan 0x2a up", "key vk 0x49 scan 0x17 down", "key vk 0x49 scan 0x17 up",
                    "key vk 0x10 scan 0x2a down", "key vk 0x31 scan 0x02 down", "key vk 0x31 scan 0x02 up", "key vk 0x10 scan 0x2a up" }, received.Next(12, 10));
                CloseSession(window, host, "CAD-HOST");
            }
        }

        /// <summary>
        /// After releasing input control, the typed key, the click and the wheel must stay in the
        /// viewer. Only a key fed straight to the OutboundManager reaches the host, which marks it
        /// ignored.
        /// </summary>
        [Fact]
        public void NoInputGoesOutWithoutInputControl()
        {
            using (var host = StartHost("VIEW-HOST"))
            {
                var received = new HostInputs(host);
                HostState state = null;
                // StateChanged fires on another thread; Volatile reads and writes let the test see
                // the latest state.
                host.StateChanged += s => Volatile.Write(ref state, s);
                RemoteControlConnectionWindowController window = OpenSession(host, "VIEW-HOST");
                var toggle = AppHost.Outlet<NSButton>(window, "InputControlToggleButton");
                // Input control is held from the start, as OpenSession waited for.
                Assert.Equal(NSCellStateValue.On, AppHost.OnMain(() => toggle.State));

                // Released: the host has the console's input again, the window is view-only and
                // gives the system its hot keys back.
                Press(window, "InputControlToggleButton");
                AppHost.WaitFor(() => !Volatile.Read(ref state).InputControl && toggle.State == NSCellStateValue.Off);
                Assert.True(AppHost.OnMain(() => Field<RemoteControlConnectionView>(window, "rcView").ViewOnly));
                // A zero token means the system's hot keys were handed back.
                Assert.Equal(IntPtr.Zero, AppHost.OnMain(() => Field<IntPtr>(window.Window, "symbolicHotKeyToken")));
                Assert.False(AppHost.OnMain(() => AppHost.Outlet<NSButton>(window, "SendCtrlAltDelButton").Enabled));
                // A key, a click and a wheel turn sent while view-only; the host's count below
                // shows none of them went out.
                Send(window, TypeA());
                Send(window, Click(100, 50));
                Send(window, NSEvent.ScrollWheelEvent(new CGPoint(100, 50), 0, 1, false));
                // Sent past the view anyway, the host ignores it.
                AppHost.OnMain(() =>
                {
                    // Goes straight to the OutboundManager, past the view, so the host does
                    // receive it and marks it ignored.
                    Field<RemoteControlConnectionView>(window, "rcView").OutboundManager.OnKeyDown(0x5a, 1, 0x2c);
                    return 0;
                });
                // This lone ignored key is the first input the host saw, so the key, click and
                // wheel above never left the viewer.
                Assert.Equal(new[] { "key vk 0x5a scan 0x2c down ignored" }, received.Next(0, 1));

                // Taken again from the main menu: the next input is the next key typed.
                Choose(Submenu("Connection"), "Input Control");
                AppHost.WaitFor(() => Volatile.Read(ref state).InputControl && toggle.State == NSCellStateValue.On && !Field<RemoteControlConnectionView>(window, "rcView").ViewOnly);
                Send(window, TypeA());
                // Next(1, 2) skips the ignored key.
                Assert.Equal(new[] { KeyADown, KeyAUp }, received.Next(1, 2));
                // Exactly three inputs in all, so nothing else was sent.
                Assert.Equal(3, received.All.Length);
                CloseSession(window, host, "VIEW-HOST");
            }
        }

        [Fact]
        public void TogglingBlankingChangesTheHostsStateAndTheButtons()
        {
            using (var host = StartHost("BLANK-HOST"))
            {
                HostState state = null;
                host.StateChanged += s => Volatile.Write(ref state, s);
                RemoteControlConnectionWindowController window = OpenSession(host, "BLANK-HOST");
                var blank = AppHost.Outlet<NSButton>(window, "BlankHostScreenToggleButton");
                var suppress = AppHost.Outlet<NSButton>(window, "SuppressHostConsoleInputToggleButton");
                var effects = AppHost.Outlet<NSButton>(window, "ManageVisualEffectsToggleButton");
                NSMenuItem blankItem = Submenu("Connection").ItemWithTitle("Blank Host Screen");
                // The host offers all three switches to the viewer with input control.
                AppHost.WaitFor(() => blank.Enabled && suppress.Enabled && effects.Enabled && blank.State == NSCellStateValue.Off);
                Assert.False(AppHost.OnMain(() => Volatile.Read(ref state).ScreenBlanked));

                // Blanked: the host's screen and console input, the button and the menu's check mark;
                // suppression shows on and can't be switched off while the screen is blank.
                Press(window, "BlankHostScreenToggleButton");
                AppHost.WaitFor(() => Volatile.Read(ref state).ScreenBlanked && blank.State == NSCellStateValue.On);
                // Blanking the screen also suppresses the host's console input.
                Assert.True(Volatile.Read(ref state).ConsoleInputSuppressed);
                Assert.True(AppHost.OnMain(() => window.ValidateMenuItem(blankItem) && blankItem.State == NSCellStateValue.On));
                // The suppress button shows on and is disabled while the screen is blank.
                AppHost.WaitFor(() => suppress.State == NSCellStateValue.On && !suppress.Enabled);

                // Shown again from the main menu.
                Choose(Submenu("Connection"), "Blank Host Screen");
                AppHost.WaitFor(() => !Volatile.Read(ref state).ScreenBlanked && blank.State == NSCellStateValue.Off && suppress.State == NSCellStateValue.Off);
                // Showing the screen again also ends the suppression.
                Assert.False(Volatile.Read(ref state).ConsoleInputSuppressed);
                Assert.True(AppHost.OnMain(() => window.ValidateMenuItem(blankItem) && blankItem.State == NSCellStateValue.Off));

                // The other two switches go the same way.
                Press(window, "SuppressHostConsoleInputToggleButton");
                AppHost.WaitFor(() => Volatile.Read(ref state).ConsoleInputSuppressed && suppress.State == NSCellStateValue.On);
                Press(window, "ManageVisualEffectsToggleButton");
                // The host reports visual effects as uint.MaxValue when on and 0 when off.
                AppHost.WaitFor(() => Volatile.Read(ref state).VisualEffects == uint.MaxValue && effects.State == NSCellStateValue.On);
                Choose(Submenu("Connection"), "Manage Visual Effects");
                AppHost.WaitFor(() => Volatile.Read(ref state).VisualEffects == 0 && effects.State == NSCellStateValue.Off);

                // Without input control the switches are off limits, and the host would not listen.
                Press(window, "InputControlToggleButton");
                // Releasing input control disables all three buttons, and the menu item fails
                // validation below.
                AppHost.WaitFor(() => !Volatile.Read(ref state).InputControl && !blank.Enabled && !suppress.Enabled && !effects.Enabled);
                Assert.False(AppHost.OnMain(() => window.ValidateMenuItem(blankItem)));
                CloseSession(window, host, "BLANK-HOST");
            }
        }

        [Fact]
        public void AHostMessageShowsTheHostsTextItsOkKeepsTheSessionAndItsDisconnectEndsIt()
        {
            // Each button gets its own host and session, since Disconnect ends the session.
            foreach (string button in new[] { "OK", "Disconnect" })
                using (var host = StartHost("MESSAGE-HOST", message: new HostMessageSettings { Text = "Backup at noon", Ok = true, Disconnect = true }))
                {
                    var received = new HostInputs(host);
                    RemoteControlConnectionWindowController window = OpenSession(host, "MESSAGE-HOST");
                    var ended = new ManualResetEventSlim();
                    host.ViewerDisconnected += ended.Set;
                    // The sheet shows the host's text, two line breaks, and then the hint about
                    // the Disconnect button.
                    AppHost.WaitFor(() => SheetText("MESSAGE-HOST").Contains("Backup at noon\r\n\r\nClick the Disconnect button"));
                    PressOnSheet("MESSAGE-HOST", button);
                    if (button == "OK")
                    {
                        // After OK, the session still takes input.
                        Send(window, TypeA());
                        Assert.Equal(new[] { KeyADown, KeyAUp }, received.Next(0, 2));
                        CloseSession(window, host, "MESSAGE-HOST");
                    }
                    else
                    {
                        // After Disconnect, the host sees the viewer leave and the window closes.
                        Assert.True(ended.Wait(TimeSpan.FromSeconds(20)));
                        AppHost.WaitFor(() => SessionWindow("MESSAGE-HOST") == null);
                    }
                }
        }

        [Fact]
        public void MonitorsFitModesAndFullScreenPickWhatTheViewShows()
        {
            using (var host = StartHost("MONITOR-HOST"))
            {
                var received = new HostInputs(host);
                RemoteControlConnectionWindowController window = OpenSession(host, "MONITOR-HOST");
                var popUp = AppHost.Outlet<NSPopUpButton>(window, "SelectHostMonitorControl");
                NSMenu monitors = AppHost.OnMain(() => ((MainMenu)NSApplication.SharedApplication.MainMenu).SelectHostMonitorMenuItem.Submenu);
                // The whole desktop and two 320 x 200 monitors side by side, the second starting
                // at x 320.
                string[] names = { "Entire Desktop (640 x 200)", "Monitor 1 (0, 0), (320 x 200)", "Monitor 2 (320, 0), (320 x 200)" };
                Assert.Equal(names, AppHost.OnMain(() => popUp.ItemTitles));
                Assert.Equal(names, AppHost.OnMain(() => monitors.Items.Select(i => i.Title).ToArray()));
                AppHost.OnMain(() =>
                {
                    // A 160 x 100 frame is half of one monitor's 320 x 200.
                    window.Window.SetFrame(new CGRect(100, 100, 160, 100), true);
                    return 0;
                });

                // The second monitor from the pop-up: the view shows it alone, fitted at half scale.
                AppHost.OnMain(() =>
                {
                    popUp.SelectItem(2);
                    popUp.PerformClick(null);
                    return 0;
                });
                // Only the second monitor is shown: the document is 320 x 200 at scale 0.5.
                Assert.Equal((0.5, new CGSize(320, 200)), AppHost.OnMain(() => ((double)ScrollView(window).Magnification, ScrollView(window).DocumentView.Frame.Size)));
                // (50, 25) on monitor 2 reaches the host at (320 + 2 * 50, 2 * (100 - 25)) = (420,
                // 150).
                Send(window, Click(50, 25));
                // Next monitor wraps to the first; the menu picks the second again.
                Press(window, "DisplayNextMonitorButton");
                // Next monitor from index 2 wraps to index 1, the first monitor.
                Assert.Equal(1, AppHost.OnMain(() => (int)popUp.IndexOfSelectedItem));
                // The same point on the first monitor gives (100, 150).
                Send(window, Click(50, 25));
                AppHost.OnMain(() =>
                {
                    monitors.PerformActionForItem(2);
                    return 0;
                });
                Assert.Equal(2, AppHost.OnMain(() => (int)popUp.IndexOfSelectedItem));
                Assert.Equal(new[] { "mouse control 0x0003 at (420, 150) wheel 0", "mouse control 0x0005 at (420, 150) wheel 0",
                    "mouse control 0x0003 at (100, 150) wheel 0", "mouse control 0x0005 at (100, 150) wheel 0" }, received.Next(0, 4));

                // 1:1 from the menu (the fit-mode control follows), fit again from the control.
                var fit = AppHost.Outlet<NSSegmentedControl>(window, "FitModeControl");
                NSMenuItem oneToOne = Submenu("Connection").ItemWithTitle("Fit 1-to-1");
                Choose(Submenu("Connection"), "Fit 1-to-1");
                // Chosen a second time, the item leaves the view at 1:1 instead of toggling back.
                Choose(Submenu("Connection"), "Fit 1-to-1");
                Assert.Equal((1.0, 0L), AppHost.OnMain(() => ((double)ScrollView(window).Magnification, (long)fit.SelectedSegment)));
                Assert.True(AppHost.OnMain(() => window.ValidateMenuItem(oneToOne) && oneToOne.State == NSCellStateValue.On));
                AppHost.OnMain(() =>
                {
                    fit.SelectedSegment = 1;
                    fit.PerformClick(null);
                    return 0;
                });
                Choose(Submenu("Connection"), "Fit To Window");
                Assert.Equal(0.5, AppHost.OnMain(() => (double)ScrollView(window).Magnification));

                // Full screen fills the screen with the whole desktop, fitted.
                AppHost.OnMain(() =>
                {
                    popUp.SelectItem(0);
                    popUp.PerformClick(null);
                    return 0;
                });
                NSMenuItem fullScreen = Submenu("Connection").ItemWithTitle("Enter Full Screen");
                Choose(Submenu("Connection"), "Enter Full Screen");
                // Full screen takes the main screen's frame; the fitted scale, 3.0 here, follows
                // from that screen's size against the 640 x 200 desktop.
                Assert.Equal(NSScreen.MainScreen.Frame, AppHost.OnMain(() => window.Window.Frame));
                Assert.Equal(3.0, AppHost.OnMain(() => (double)ScrollView(window).Magnification));
                Assert.True(AppHost.OnMain(() => window.ValidateMenuItem(fullScreen)));
                // While in full screen, the item's title reads Exit Full Screen.
                Assert.Equal("Exit Full Screen", AppHost.OnMain(() => fullScreen.Title));
                CloseSession(window, host, "MONITOR-HOST");
            }
        }

        [Fact]
        public void AMacHostGetsTheMacKeystrokesAndNoWindowsSwitches()
        {
            // true puts the host name in MacHosts.
            using (var host = StartHost("MAC-HOST", true))
            {
                var received = new HostInputs(host);
                RemoteControlConnectionWindowController window = OpenSession(host, "MAC-HOST");
                var macMenu = AppHost.Outlet<NSMenu>(window, "ShortcutMenuMac");
                // The Send Keystroke button switches to the Mac menu once the host is known to be
                // a Mac.
                AppHost.WaitFor(() => AppHost.Outlet<NSButton>(window, "SendKeystrokeButton").Menu == macMenu);
                var mainMenu = (MainMenu)NSApplication.SharedApplication.MainMenu;
                // The main menu's Send Keystroke item shows the same Mac menu.
                Assert.Same(AppHost.Outlet<NSMenu>(mainMenu, "ShortcutMenuMac"), AppHost.OnMain(() => AppHost.Outlet<NSMenuItem>(mainMenu, "SendKeystrokeMenuItem").Submenu));
                // The Windows-only switches stay disabled for a Mac host.
                Assert.False(AppHost.OnMain(() => AppHost.Outlet<NSButton>(window, "SendCtrlAltDelButton").Enabled || AppHost.Outlet<NSButton>(window, "BlankHostScreenToggleButton").Enabled));
                Assert.False(AppHost.OnMain(() => window.ValidateMenuItem(Submenu("Connection").ItemWithTitle("Blank Host Screen"))));

                AppHost.OnMain(() =>
                {
                    macMenu.PerformActionForItem(macMenu.IndexOf("Command-Tab"));
                    return 0;
                });
                // Command-Tab arrives as Command down, Tab down, Command up, Tab up.
                Assert.Equal(new[] { "key vk 0x5b scan 0x15b down", "key vk 0x09 scan 0x0f down", "key vk 0x5b scan 0x15b up", "key vk 0x09 scan 0x0f up" }, received.Next(0, 4));
                CloseSession(window, host, "MAC-HOST");
                // The next Windows host puts the Windows keystrokes back in the main menu.
                using (var windows = StartHost("WINDOWS-HOST"))
                {
                    RemoteControlConnectionWindowController next = OpenSession(windows, "WINDOWS-HOST");
                    // Waits on the main menu's own outlets rather than the window's, since the
                    // main menu is the application's, not the session's.
                    AppHost.WaitFor(() => AppHost.Outlet<NSMenuItem>(mainMenu, "SendKeystrokeMenuItem").Submenu == AppHost.Outlet<NSMenu>(mainMenu, "ShortcutMenuWindows"));
                    CloseSession(next, windows, "WINDOWS-HOST");
                }
            }
        }
    }
}
