using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Proxy.Mono.Mac.CommonControls;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// Sessions opened through the app's own controllers against the stand-in host.
    /// </summary>
    public partial class AppTests
    {
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        static RemoteControlConnectionWindowController SessionWindow(string hostName)
        {
            return NSApplication.SharedApplication.Windows.OfType<RemoteControlConnectionWindow>().Select(w => w.WindowController as RemoteControlConnectionWindowController)
                .FirstOrDefault(c => c != null && Field<RemoteControlSessionInfo>(c, "sessionInfo").Hostname == hostName && c.Window.IsVisible);
        }

        /// <summary>
        /// Fills the manual-entry tab and presses Connect.
        /// </summary>
        static void ManualEntry(int port, string hostName)
        {
            AppHost.OnMain(() =>
            {
                MainWindowController main = AppHost.MainWindowController;
                AppHost.Outlet<NSSegmentedControl>(main, "GatewayProtocolEntry").SelectedSegment = 2;
                AppHost.Outlet<NSTextField>(main, "GatewayAddressEntry").StringValue = "127.0.0.1";
                AppHost.Outlet<NSTextField>(main, "GatewayPortEntry").StringValue = port.ToString();
                AppHost.Outlet<NSTextField>(main, "HostNameEntry").StringValue = hostName;
                main.PerformSelector(new Selector("SaveAction:"), null);
                return 0;
            });
        }

        /// <summary>
        /// Waits for the credentials sheet of the session window and answers it.
        /// </summary>
        static void AnswerCredentials(string hostName, string user, string password, bool savePermanently = false)
        {
            CredentialsDialogController dialog = null;
            AppHost.WaitFor(() => (dialog = SessionWindow(hostName)?.Window.AttachedSheet?.WindowController as CredentialsDialogController) != null);
            AppHost.OnMain(() =>
            {
                AppHost.Outlet<NSTextField>(dialog, "UsernameEntry").StringValue = user;
                AppHost.Outlet<NSSecureTextField>(dialog, "PasswordEntry").StringValue = password;
                AppHost.Outlet<NSButtonCell>(dialog, "SavePermanentlyEntry").State = savePermanently ? NSCellStateValue.On : NSCellStateValue.Off;
                AppHost.Outlet<NSButton>(dialog, "ContinueButton").PerformClick(null);
                return 0;
            });
        }

        [Fact]
        public void ManualEntryAsksForCredentialsUntilTheyAreRightThenShowsTheHostsScreen()
        {
            using (var host = StartHost("HOST-A"))
            {
                uint[] frame = null;
                host.ScreenSent += f => frame = f;
                ManualEntry(host.Port, "HOST-A");
                AnswerCredentials("HOST-A", "viewer", "guess");
                AnswerCredentials("HOST-A", "viewer", "secret", true);

                RemoteControlConnectionWindowController window = SessionWindow("HOST-A");
                PrxGraphicsDisplayMac display = Field<PrxGraphicsDisplayMac>(window, "displayMac");
                AppHost.WaitFor(() =>
                {
                    uint[] sent = frame;
                    var context = Field<CGBitmapContext>(display, "context");
                    if (sent == null || context == null)
                        return false;
                    byte[] shown = context.ToImage().DataProvider.CopyData().ToArray();
                    return shown.Length == sent.Length * 4 && Enumerable.Range(0, sent.Length).All(i => (uint)(shown[4 * i] << 16 | shown[4 * i + 1] << 8 | shown[4 * i + 2]) == sent[i]);
                });
                Assert.Equal(Security.SecStatusCode.Success, Security.SecKeyChain.FindGenericPassword("127.0.0.1", "viewer", out byte[] saved));
                Assert.Equal("secret", System.Text.Encoding.UTF8.GetString(saved));
                Assert.Contains(RemoteControlSessionManager.Instance.GetRecentRemoteControlSessions(), key => RemoteControlSessionManager.Instance[key].Hostname == "HOST-A" && RemoteControlSessionManager.Instance[key].Username == "viewer");

                AppHost.OnMain(() =>
                {
                    RemoteControlSessionManager.Instance.CreateOrFind(new Uri("proxyremotecontrol://?Protocol=TCP&GatewayAddress=127.0.0.1&GatewayPort=" + host.Port + "&Hostname=HOST-A"));
                    return 0;
                });
                Assert.Single(AppHost.OnMain(() => NSApplication.SharedApplication.Windows.OfType<RemoteControlConnectionWindow>().Where(w => w.IsVisible).ToArray()));

                var ended = new ManualResetEventSlim();
                host.ViewerDisconnected += ended.Set;
                AppHost.OnMain(() =>
                {
                    AppHost.Outlet<NSButton>(window, "CloseButton").PerformClick(null);
                    return 0;
                });
                Assert.True(ended.Wait(TimeSpan.FromSeconds(20)));
                AppHost.WaitFor(() => SessionWindow("HOST-A") == null);
            }
        }

        /// <summary>
        /// The texts of the sheet on the session window; "" without one.
        /// </summary>
        static string SheetText(string hostName)
        {
            NSView[] views = SessionWindow(hostName)?.Window.AttachedSheet?.ContentView?.Subviews ?? new NSView[0];
            return string.Join("\n", views.OfType<NSTextField>().Select(text => text.StringValue));
        }

        /// <summary>
        /// Presses the button of that title (else the first) on the session window's sheet.
        /// </summary>
        static void PressOnSheet(string hostName, string title = null)
        {
            AppHost.OnMain(() =>
            {
                NSButton[] buttons = SessionWindow(hostName).Window.AttachedSheet.ContentView.Subviews.OfType<NSButton>().ToArray();
                (buttons.FirstOrDefault(b => b.Title == title) ?? buttons[0]).PerformClick(null);
                return 0;
            });
        }

        [Fact]
        public void AHostTheGatewayRefusesShowsTheErrorAndItsOkEndsTheSessionOnTheHost()
        {
            using (var host = StartHost("HOST-A"))
            {
                int ended = 0;
                host.ViewerDisconnected += () => Interlocked.Increment(ref ended);
                ManualEntry(host.Port, "HOST-B");
                AnswerCredentials("HOST-B", "viewer", "secret");
                AppHost.WaitFor(() => SheetText("HOST-B").Contains("C004C021", StringComparison.OrdinalIgnoreCase));
                // Its first button (OK, or Quit of the reconnect alert) closes the window and the
                // connection, before the host would close it 2 s after its error.
                PressOnSheet("HOST-B");
                AppHost.WaitFor(() => SessionWindow("HOST-B") == null && Volatile.Read(ref ended) == 2, 1);
            }
        }

        [Fact]
        public void SleepEndsTheSessionsQuietlyAndWakeBringsThemBack()
        {
            using (var host = StartHost("SLEEP-HOST"))
            {
                RemoteControlConnectionWindowController window = OpenSession(host, "SLEEP-HOST");
                var ended = new ManualResetEventSlim();
                host.ViewerDisconnected += ended.Set;
                NSNotificationCenter notices = NSWorkspace.SharedWorkspace.NotificationCenter;
                AppHost.OnMain(() =>
                {
                    notices.PostNotificationName("NSWorkspaceWillSleepNotification", null);
                    return 0;
                });
                Assert.True(ended.Wait(TimeSpan.FromSeconds(20)));
                uint[] frame = null;
                host.ScreenSent += f => frame = f;
                AppHost.OnMain(() =>
                {
                    notices.PostNotificationName("NSWorkspaceDidWakeNotification", null);
                    return 0;
                });
                AppHost.WaitFor(() => frame != null && Field<ConnectState>(window, "currentState") == ConnectState.Connected);
                Assert.Null(AppHost.OnMain(() => Field<NSAlert>(window, "alertMessage")));
                CloseSession(window, host, "SLEEP-HOST");
            }
        }

        [Fact]
        public void CancelWhileConnectingEndsTheSessionOnTheHost()
        {
            using (var host = StartHost("CANCEL-HOST"))
            {
                int ended = 0;
                host.ViewerDisconnected += () => Interlocked.Increment(ref ended);
                ManualEntry(host.Port, "CANCEL-HOST");
                AnswerCredentials("CANCEL-HOST", "viewer", "secret");
                BusyMessageWindowController busy = null;
                AppHost.WaitFor(() => (busy = Field<BusyMessageWindowController>(SessionWindow("CANCEL-HOST"), "busyWindow")) != null);
                Press(busy, "CancelButton");
                AppHost.WaitFor(() => SessionWindow("CANCEL-HOST") == null && Volatile.Read(ref ended) == 2);
            }
        }
    }
}
