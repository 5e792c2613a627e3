/*
 * Drives the macOS app end to end against a local HostServer. Each test opens a session by manual
 * entry, by a GetURL Apple event or from a restarted process, then answers the sheets the session
 * window raises. It checks what the host saw, such as frames sent and viewer disconnects, and what
 * the app shows. Work on the app's controls is wrapped in AppHost.OnMain, and waits poll through
 * AppHost.WaitFor. Private controller and display state is read by reflection through Field.
 * SessionWindow is the lookup every helper shares, so a session whose window is gone or hidden
 * reads as null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AppKit;
using Foundation;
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
        /// <summary>
        /// Looks up a non-public instance field by name on the owner's runtime type. With these
        /// flags, private fields declared on a base class are not found. A wrong name makes
        /// GetField return null, so GetValue throws NullReferenceException; a wrong T throws
        /// InvalidCastException at the cast.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        static RemoteControlConnectionWindowController SessionWindow(string hostName)
        {
            // Matches a window by the host name in its controller's private sessionInfo and
            // returns null when none matches. The IsVisible check lets tests poll for null to see
            // a session's window go away.
            return NSApplication.SharedApplication.Windows.OfType<RemoteControlConnectionWindow>().Select(w => w.WindowController as RemoteControlConnectionWindowController)
                .FirstOrDefault(c => c != null && Field<RemoteControlSessionInfo>(c, "sessionInfo").Hostname == hostName && c.Window.IsVisible);
        }

        /// <summary>
        /// Whether the display's surface shows the host's frame: the same pixels, and near them in
        /// the desktop's picture, which the host sends as JPEG.
        /// </summary>
        static bool Shows(PrxGraphicsDisplayMac display, uint[] sent)
        {
            // Copies the surface's offscreen pixels, four bytes per pixel. A null anywhere in the
            // chain leaves shown null, which makes Shows return false, so WaitFor keeps polling
            // instead of throwing.
            byte[] shown = ((RCLayer)display.RCSurface)?.GetOffscreenContext()?.ToImage().DataProvider.CopyData().ToArray();
            // The sizes must match exactly: 1000 host pixels need a 4000-byte surface. A null
            // frame means the host has sent nothing yet.
            return sent != null && shown?.Length == 4 * sent.Length && Enumerable.Range(0, sent.Length).All(i =>
            {
                // Index i walks the frame row by row, so x and y are the pixel's offset from the
                // picture's top-left corner. Both are negative to the left of or above the
                // picture.
                int x = i % HostDesktop.Width - HostDesktop.PictureLeft, y = i / HostDesktop.Width - HostDesktop.PictureTop;
                // Pixels inside the picture rectangle may differ by up to 8 per channel to allow
                // for JPEG loss. Every other pixel must match exactly.
                int near = x >= 0 && x < HostDesktop.PictureWidth && y >= 0 && y < HostDesktop.PictureHeight ? 8 : 0;
                // Channel c of the surface is compared with bits 16, 8 and 0 of the 0xRRGGBB
                // value, so the surface's first three bytes are read as red, green and blue, and
                // the fourth byte is ignored. For example, sent 0x00FF8000 inside the picture
                // accepts a shown red of 250 (a difference of 5) but not 240.
                return Enumerable.Range(0, 3).All(c => Math.Abs(shown[4 * i + c] - (int)(sent[i] >> (16 - 8 * c) & 0xFF)) <= near);
            });
        }

        /// <summary>
        /// Fills the manual-entry tab and presses Connect.
        /// </summary>
        static void ManualEntry(int port, string hostName)
        {
            // The controls are set inside AppHost.OnMain. Its delegate must return a value, so 0
            // is returned and ignored.
            AppHost.OnMain(() =>
            {
                MainWindowController main = AppHost.MainWindowController;
                // Selects protocol segment index 2. The gateway address is the loopback because
                // the host runs on this machine.
                AppHost.Outlet<NSSegmentedControl>(main, "GatewayProtocolEntry").SelectedSegment = 2;
                AppHost.Outlet<NSTextField>(main, "GatewayAddressEntry").StringValue = "127.0.0.1";
                AppHost.Outlet<NSTextField>(main, "GatewayPortEntry").StringValue = port.ToString();
                AppHost.Outlet<NSTextField>(main, "HostNameEntry").StringValue = hostName;
                // Sends SaveAction: to the controller, as pressing Connect would, so the fields
                // must be filled before this line.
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
            // Polls until the visible session window for this host carries a sheet owned by a
            // CredentialsDialogController, then keeps it in dialog for the block below. A second
            // call waits for the sheet that is raised again after a rejected answer.
            AppHost.WaitFor(() => (dialog = SessionWindow(hostName)?.Window.AttachedSheet?.WindowController as CredentialsDialogController) != null);
            AppHost.OnMain(() =>
            {
                AppHost.Outlet<NSTextField>(dialog, "UsernameEntry").StringValue = user;
                AppHost.Outlet<NSSecureTextField>(dialog, "PasswordEntry").StringValue = password;
                // The checkbox is set explicitly both ways, so each answer's saving choice does
                // not depend on the sheet's prior state.
                AppHost.Outlet<NSButtonCell>(dialog, "SavePermanentlyEntry").State = savePermanently ? NSCellStateValue.On : NSCellStateValue.Off;
                AppHost.Outlet<NSButton>(dialog, "ContinueButton").PerformClick(null);
                return 0;
            });
        }

        [Fact]
        public void ManualEntryAsksForCredentialsUntilTheyAreRightThenShowsTheHostsScreenAndARestartedAppUsesTheSavedOnes()
        {
            using (var host = StartHost("HOST-A"))
            {
                uint[] frame = null;
                // Keeps the most recent frame the host sends, which is what Shows compares the
                // display against.
                host.ScreenSent += f => frame = f;
                ManualEntry(host.Port, "HOST-A");
                // The wrong password must be refused and the sheet raised again. The second answer
                // is saved permanently, and the restarted app later signs on with it.
                AnswerCredentials("HOST-A", "viewer", "guess");
                AnswerCredentials("HOST-A", "viewer", "secret", true);

                RemoteControlConnectionWindowController window = SessionWindow("HOST-A");
                PrxGraphicsDisplayMac display = Field<PrxGraphicsDisplayMac>(window, "displayMac");
                // The frame variable is reassigned on every send, so the display only has to catch
                // up with the latest frame.
                AppHost.WaitFor(() => Shows(display, frame));
                // The recent sessions must hold HOST-A with the user that finally signed on.
                Assert.Contains(RemoteControlSessionManager.Instance.GetRecentRemoteControlSessions(), key => RemoteControlSessionManager.Instance[key].Hostname == "HOST-A" && RemoteControlSessionManager.Instance[key].Username == "viewer");

                AppHost.OnMain(() =>
                {
                    // A link naming the same gateway, port and host must find the open session
                    // rather than make a new one. The next assertion checks this by requiring
                    // exactly one visible session window.
                    RemoteControlSessionManager.Instance.CreateOrFind(new Uri("proxyremotecontrol://?Protocol=TCP&GatewayAddress=127.0.0.1&GatewayPort=" + host.Port + "&Hostname=HOST-A"));
                    return 0;
                });
                Assert.Single(AppHost.OnMain(() => NSApplication.SharedApplication.Windows.OfType<RemoteControlConnectionWindow>().Where(w => w.IsVisible).ToArray()));

                CloseSession(window, host, "HOST-A");

                // The app started again on the same home folder signs on with the saved password
                // when a link names the user: the host's screen goes out without a question.
                var signedOn = new ManualResetEventSlim();
                host.ScreenSent += f => signedOn.Set();
                // HOME points at the home folder the in-process app used, so the new process sees
                // what that app saved.
                var start = new ProcessStartInfo("dotnet") { Environment = { ["HOME"] = AppHost.Home } };
                // The link adds Username=viewer. The restarted app must sign on without a
                // credentials sheet, which shows as the host sending a screen.
                foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "ProxyMonoMac.dll"), "from_instance", "url",
                    "proxyremotecontrol://?Protocol=TCP&GatewayAddress=127.0.0.1&GatewayPort=" + host.Port + "&Hostname=HOST-A&Username=viewer" })
                    start.ArgumentList.Add(argument);
                using (Process restarted = Process.Start(start))
                {
                    try
                    {
                        // The wait allows up to 60 s for the second process to start up and sign
                        // on.
                        Assert.True(signedOn.Wait(TimeSpan.FromSeconds(60)));
                    }
                    finally
                    {
                        // Kill and WaitForExit run whether or not the screen arrived, so the
                        // second app never outlives the test.
                        restarted.Kill();
                        restarted.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void ADosHostsTextScreenSizesTheWindowAndShowsTheHostsNameInItsForegroundColour()
        {
            using (var host = StartHost("DOS-HOST", dos: true))
            {
                ManualEntry(host.Port, "DOS-HOST");
                AnswerCredentials("DOS-HOST", "viewer", "secret");
                RemoteControlConnectionWindowController window = null;
                PrxGraphicsDisplayMac display = null;
                // The middle of a cell's upper part, read from the text screen's pixels as [x, R, G, B].
                byte[] Cell(int column, int row)
                {
                    // x is the middle of the column for an 80-column screen, and y lies 0.6 of a
                    // line down the row. For example, textWidth 640 and line height 16 give column
                    // 2 → x 20, and row 1 → y 25 (25.6 truncated).
                    int width = Field<int>(display, "textWidth"), x = (int)((column + 0.5) * width / 80), y = (int)((row + 0.6) * (double)Field<NFloat>(display, "textLineHeight"));
                    // Slices the four bytes of pixel (x, y) in a buffer textWidth pixels wide,
                    // starting at byte 4 * (y * width + x). For example, x 20, y 25 and width 640
                    // give bytes 64080 to 64083.
                    return Field<CGBitmapContext>(display, "context").ToImage().DataProvider.CopyData().ToArray()[(4 * (y * width + x))..(4 * (y * width + x + 1))];
                }
                // Row 1: blank light grey on blue in column 1, the name white on blue from column 2.
                AppHost.WaitFor(() => (display = (window = SessionWindow("DOS-HOST")) == null ? null : Field<PrxGraphicsDisplayMac>(window, "displayMac")) != null
                    && Field<int>(display, "textRows") == 25 && Cell(2, 1)[1..].SequenceEqual(new byte[] { 255, 255, 255 }) && Cell(1, 1)[1..].SequenceEqual(new byte[] { 0, 0, 170 }));
                // Columns and size are checked only after painting. The window's frame must be
                // exactly the text screen's pixel size.
                Assert.Equal(80, Field<int>(display, "textColumns"));
                Assert.Equal(new CGSize(Field<int>(display, "textWidth"), Field<int>(display, "textHeight")), AppHost.OnMain(() => window.Window.Frame.Size));
                CloseSession(window, host, "DOS-HOST");
            }
        }

        /// <summary>
        /// The texts of the sheet on the session window; "" without one.
        /// </summary>
        static string SheetText(string hostName)
        {
            // With no window, sheet or content view, the chain gives an empty array and the result
            // is "". Contains checks inside WaitFor then just stay false.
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
                // Unlike SheetText, this assumes the sheet exists, so callers first wait for its
                // text.
                NSButton[] buttons = SessionWindow(hostName).Window.AttachedSheet.ContentView.Subviews.OfType<NSButton>().ToArray();
                (buttons.FirstOrDefault(b => b.Title == title) ?? buttons[0]).PerformClick(null);
                return 0;
            });
        }

        [Fact]
        public void AHostTheGatewayRefusesShowsTheErrorAndItsOkEndsTheSessionOnTheHost()
        {
            // The host serves only HOST-A while the entry asks for HOST-B, so the session is
            // refused and the sheet shows the error code waited for below.
            using (var host = StartHost("HOST-A"))
            {
                int ended = 0;
                // Counted with Interlocked and read with Volatile because the host raises the
                // event apart from the polling test. The wait below expects exactly two
                // disconnects.
                host.ViewerDisconnected += () => Interlocked.Increment(ref ended);
                ManualEntry(host.Port, "HOST-B");
                AnswerCredentials("HOST-B", "viewer", "secret");
                // The comparison ignores case, so the code matches whichever case the sheet uses
                // for its hex letters.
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
                    // The will-sleep notice is posted on the shared workspace's own notification
                    // centre. The host must then see the viewer leave within 20 s.
                    notices.PostNotificationName("NSWorkspaceWillSleepNotification", null);
                    return 0;
                });
                Assert.True(ended.Wait(TimeSpan.FromSeconds(20)));
                uint[] frame = null;
                // The frame handler is added only after the disconnect, so a frame received here
                // proves the session came back after wake.
                host.ScreenSent += f => frame = f;
                AppHost.OnMain(() =>
                {
                    notices.PostNotificationName("NSWorkspaceDidWakeNotification", null);
                    return 0;
                });
                // Besides the new frame, the controller's private currentState must have reached
                // Connected.
                AppHost.WaitFor(() => frame != null && Field<ConnectState>(window, "currentState") == ConnectState.Connected);
                // A quiet end means no alert is left on the window from the sleep disconnect or
                // the reconnect.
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
                // The busy window is open while the session connects, and that is when Cancel is
                // pressed.
                AppHost.WaitFor(() => (busy = Field<BusyMessageWindowController>(SessionWindow("CANCEL-HOST"), "busyWindow")) != null);
                Press(busy, "CancelButton");
                // Cancelling must close the session window and be seen by the host as two
                // disconnects, as in the refused-host test.
                AppHost.WaitFor(() => SessionWindow("CANCEL-HOST") == null && Volatile.Read(ref ended) == 2);
            }
        }

        [Fact]
        public void ALinkFromAGetUrlEventOpensItsSessionAndTheUntrustedCertificateWarningCancelsOrIgnores()
        {
            // An SSL host whose certificate the app reports as not trusted, so each link raises
            // that sheet.
            using (var host = new HostServer(new HostSettings { Protocol = "SSL", Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "CERT-HOST" } }))
            {
                host.Start();
                foreach (string answer in new[] { "Cancel", "Ignore" })
                {
                    // Delivers the link as a GetURL Apple event, as a link opened from another app
                    // arrives. The first round answers Cancel and the second answers Ignore.
                    NSAppleEventManager.SharedAppleEventManager.DeliverGetUrl("proxyremotecontrol://?Protocol=SSL&GatewayAddress=localhost&GatewayPort=" + host.Port + "&Hostname=CERT-HOST&Username=viewer");
                    AppHost.WaitFor(() => SheetText("CERT-HOST").Contains("not trusted"));
                    PressOnSheet("CERT-HOST", answer);
                    // Cancel must close the window before the next round, so SessionWindow cannot
                    // pick up the old one.
                    if (answer == "Cancel")
                        AppHost.WaitFor(() => SessionWindow("CERT-HOST") == null);
                }
                // After Ignore the session goes on to the credentials sheet, and a frame from the
                // host shows that sign-on worked.
                var shown = new ManualResetEventSlim();
                host.ScreenSent += frame => shown.Set();
                AnswerCredentials("CERT-HOST", "viewer", "secret");
                Assert.True(shown.Wait(TimeSpan.FromSeconds(20)));
                CloseSession(SessionWindow("CERT-HOST"), host, "CERT-HOST");
            }
        }
    }
}
