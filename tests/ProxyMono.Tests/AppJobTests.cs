/*
 * Drives Preferences, the View and About menus, an update started from a GetURL link and web
 * sign-on through the running app's menus, windows and outlets. AcceptUpdate serves the update
 * file from an HttpListener on a free loopback port and answers the app's prompt. Settings a test
 * changes are put back in finally blocks so that later tests see the defaults. The update test
 * ends the app, which is why the orderer runs it last but one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Proxy.Mono.Mac;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// Preferences, About, the recent-items menu, the update from a link and web sign-on, through
    /// the app's own menus and controllers.
    /// </summary>
    public partial class AppTests
    {
        /// <summary>
        /// Looks the menu up by its title in the main menu bar.
        /// </summary>
        static NSMenu Submenu(string title)
        {
            return NSApplication.SharedApplication.MainMenu.ItemWithTitle(title).Submenu;
        }

        /// <summary>
        /// Chooses the item titled with the ellipsis character, then polls until the modal window's
        /// controller is a PreferencesWindowController. The lambda assigns prefs as it checks.
        /// </summary>
        static PreferencesWindowController OpenPreferences()
        {
            Choose(Submenu("Master"), "Preferences…");
            PreferencesWindowController prefs = null;
            AppHost.WaitFor(() => (prefs = NSApplication.SharedApplication.ModalWindow?.WindowController as PreferencesWindowController) != null);
            return prefs;
        }

        [Fact]
        public void AChangedPreferenceIsKeptAfterARestartAndUsedByTheNextSessionAndItsHost()
        {
            NSApplication app = NSApplication.SharedApplication;
            PreferencesWindowController prefs = OpenPreferences();
            // The field starts out showing the live MaximumListSize setting.
            Assert.Equal(GeneralSettings.Instance.MaximumListSize.ToString(), AppHost.OnMain(() => AppHost.Outlet<NSTextField>(prefs, "MaxItemsEntry").StringValue));
            AppHost.OnMain(() =>
            {
                // Setting SelectedSegment alone sends no action, so the click follows to make the
                // app store the new fit mode.
                AppHost.Outlet<NSSegmentedControl>(prefs, "WindowFitModeEntry").SelectedSegment = 0;
                AppHost.Outlet<NSSegmentedControl>(prefs, "WindowFitModeEntry").PerformClick(null);
                // One click flips the request to manage visual effects. The session check below
                // expects it on.
                AppHost.Outlet<NSButton>(prefs, "RequestManageEffectsEntry").PerformClick(null);
                // Blanking forces suppression on; unblanking leaves the user's own choice.
                foreach (string box in new[] { "SuppressHostInputEntry", "BlankHostScreenEntry", "BlankHostScreenEntry" })
                    AppHost.Outlet<NSButton>(prefs, box).PerformClick(null);
                Assert.Equal(NSCellStateValue.On, AppHost.Outlet<NSButton>(prefs, "SuppressHostInputEntry").State);
                Assert.True(GeneralSettings.Instance.SuppressHostConsoleInput);
                // This turns blanking on again, so the saved state is both blank and suppress on.
                AppHost.Outlet<NSButton>(prefs, "BlankHostScreenEntry").PerformClick(null);
                // The lambda returns 0 only because OnMain needs a value.
                prefs.Window.StandardWindowButton(NSWindowButton.CloseButton).PerformClick(null);
                return 0;
            });
            // Closing the window ends the modal session; the test waits for that before it
            // connects.
            AppHost.WaitFor(() => app.ModalWindow == null);
            try
            {
                // The settings as a restarted app reads them from its file.
                Proxy.Mono.Utility.PrxConfig.Global.Handler = new PrxConfigMacOnDisk("proxymacmaster.config", "proxymacmaster.brisarix.com");
                using (var host = StartHost("PREFS-HOST"))
                {
                    HostState state = null;
                    // StateChanged can fire off the test thread. Volatile write and read let the
                    // polling below see the latest state.
                    host.StateChanged += s => Volatile.Write(ref state, s);
                    RemoteControlConnectionWindowController window = OpenSession(host, "PREFS-HOST");
                    Assert.Equal(0, AppHost.Outlet<NSSegmentedControl>(window, "FitModeControl").SelectedSegment);
                    // Passes only when both ends agree: the host reports blanking, suppression and
                    // nonzero effects, and both of the session window's toggles are on.
                    AppHost.WaitFor(() => Volatile.Read(ref state)?.ScreenBlanked == true && state.ConsoleInputSuppressed && state.VisualEffects != 0
                        && AppHost.Outlet<NSButton>(window, "BlankHostScreenToggleButton").State == NSCellStateValue.On
                        && AppHost.Outlet<NSButton>(window, "ManageVisualEffectsToggleButton").State == NSCellStateValue.On);
                    CloseSession(window, host, "PREFS-HOST");
                }
            }
            finally
            {
                // Restores the defaults even when the test fails, so later sessions do not start
                // blanked, suppressed or with another fit mode.
                GeneralSettings.Instance.FitMode = GeneralSettings.FitModeType.FitToWindow;
                GeneralSettings.Instance.ManageVisualEffects = false;
                GeneralSettings.Instance.BlankHostScreen = false;
                GeneralSettings.Instance.SuppressHostConsoleInput = false;
            }
        }

        [Fact]
        public void ShowRecentItemsHidesAndShowsTheRecentItemsWindowWithItsCheckMark()
        {
            // The item is fetched once and its check mark is read after each choice. The first
            // pass hides the window and the second shows it, leaving it as Start left it.
            NSMenuItem item = Submenu("View").ItemWithTitle("Show Recent Items");
            foreach (bool shown in new[] { false, true })
            {
                Choose(Submenu("View"), item.Title);
                AppHost.WaitFor(() => AppHost.MainWindowController.Window.IsVisible == shown);
                Assert.Equal(shown ? NSCellStateValue.On : NSCellStateValue.Off, item.State);
            }
        }

        [Fact]
        public void AboutShowsTheProgramAndItsVersion()
        {
            Choose(Submenu("Master"), "About Master");
            NSWindow about = null;
            // Polls every app window for a visible one titled About.
            AppHost.WaitFor(() => (about = NSApplication.SharedApplication.Windows.FirstOrDefault(w => w.Title == "About" && w.IsVisible)) != null);
            string[] texts = AppHost.OnMain(() => about.ContentView.Subviews.OfType<NSTextField>().Select(t => t.StringValue).ToArray());
            Assert.Contains("ProxyMono Remote Control", texts);
            Assert.Contains("Version 1.0.0", texts);
            AppHost.OnMain(() => { about.Close(); return 0; });
        }

        /// <summary>
        /// Sends a link naming a newer version and the update's file as a GetURL event, answers Yes
        /// and returns the update window and the download's request.
        /// </summary>
        static (AppUpdateController, HttpListenerContext) AcceptUpdate(HttpListener web, string file)
        {
            // Binding port 0 lets the OS choose a free loopback port. The probe is stopped before
            // HttpListener takes that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            web.Prefixes.Add(address);
            web.Start();
            // This task completes when the app requests the update file. It is checked after Yes
            // is pressed.
            Task<HttpListenerContext> asked = web.GetContextAsync();
            // ver 2.0.0 is newer than the 1.0.0 shown in About. EscapeDataString keeps the file's
            // whole URL as a single wcapps value.
            NSAppleEventManager.SharedAppleEventManager.DeliverGetUrl("proxyremotecontrol://?Hostname=HOST-A&ver=2.0.0&wcapps=" + Uri.EscapeDataString(address + file));
            NSWindow prompt = null;
            // The prompt is whichever window is modal once the link arrives.
            AppHost.WaitFor(() => (prompt = NSApplication.SharedApplication.ModalWindow) != null);
            Assert.Contains(AppHost.OnMain(() => prompt.ContentView.Subviews.OfType<NSTextField>().ToArray()), t => t.StringValue.Contains("newer version of Master available: 2.0.0"));
            AppHost.OnMain(() => { prompt.ContentView.Subviews.OfType<NSButton>().Single(b => b.Title == "Yes").PerformClick(null); return 0; });
            AppUpdateController update = null;
            AppHost.WaitFor(() => (update = NSApplication.SharedApplication.ModalWindow?.WindowController as AppUpdateController) != null);
            // Waits up to 20 seconds for the download's request to reach the listener.
            Assert.True(asked.Wait(TimeSpan.FromSeconds(20)));
            return (update, asked.Result);
        }

        /// <summary>
        /// Cancel stops a download and leaves its window up, whose Close keeps the app; a second
        /// link's update downloads beside a file of the same name, opens it and quits the app, so
        /// this runs last but one.
        /// </summary>
        [Fact]
        public void AnUpdateFromALinkIsCancelledOrDownloadedOpenedAndTheAppQuits()
        {
            string downloads = Path.Combine(AppHost.Home, "Downloads");
            using (var slow = new HttpListener())
            {
                (AppUpdateController cancelled, HttpListenerContext asked) = AcceptUpdate(slow, "Slow.dmg");
                // Announces 10,000,000 bytes but sends only 100,000, so the download is still
                // running when Cancel is pressed.
                asked.Response.ContentLength64 = 10000000;
                asked.Response.OutputStream.Write(new byte[100000]);
                var cancel = AppHost.Outlet<NSButton>(cancelled, "btnCancel");
                AppHost.OnMain(() => { cancel.PerformClick(null); return 0; });
                // After Cancel the window stays up, its text reads Cancelled. and the same button
                // is retitled Close.
                AppHost.WaitFor(() => AppHost.Outlet<NSTextField>(cancelled, "txtUpdate").StringValue == "Cancelled." && cancel.Title == "Close");
                // What the host sends after that is no longer written to the file.
                asked.Response.OutputStream.WriteAsync(new byte[1000000], 0, 1000000).ContinueWith(write => { }).Wait(TimeSpan.FromSeconds(2));
                string partial = Path.Combine(downloads, "Slow.dmg");
                // The file either never appeared or holds at most the 100,000 bytes sent before
                // Cancel.
                Assert.True(!File.Exists(partial) || new FileInfo(partial).Length <= 100000);
                // Nothing was updated: Close keeps the app, which opens the link's session.
                AppHost.OnMain(() => { cancel.PerformClick(null); return 0; });
                // Passes only if the main thread is still alive 2 seconds after Close.
                Assert.False(AppHost.QuitsWithin(2));
                // The link named HOST-A, so its session comes up next and is closed before the
                // second update.
                AppHost.WaitFor(() => SheetText("HOST-A") != "");
                PressOnSheet("HOST-A");
                AppHost.WaitFor(() => SessionWindow("HOST-A") == null);
            }
            // A Guid keeps the name unique, and the taken file with that name makes the download
            // land as name-2.dmg, which is asserted below.
            string name = "Update-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(downloads);
            File.WriteAllText(Path.Combine(downloads, name + ".dmg"), "taken");
            // 300,000 bytes cycling 0 to 255, so a short or reordered download fails the byte
            // comparison.
            byte[] image = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            using (var web = new HttpListener())
            {
                (AppUpdateController update, HttpListenerContext asked) = AcceptUpdate(web, name + ".dmg");
                asked.Response.Close(image, false);
                // The finished download makes the app quit, so nothing can run after this test but
                // the quitting one.
                AppHost.WaitForQuit();
                Assert.Equal("Running update. Application will now exit.", AppHost.Outlet<NSTextField>(update, "txtUpdate").StringValue);
                Assert.Equal(image, File.ReadAllBytes(Path.Combine(downloads, name + "-2.dmg")));
            }
        }

        [Fact]
        public void WebSignOnReconnectsWithTheCookiesValueAndShowsTheHost()
        {
            // Port 0 is read back through host.Port. WebSignOn makes the host offer its sign-on
            // pages, which set the SignOnToken cookie.
            using (var host = new HostServer(new HostSettings { Protocol = "TCP", Port = 0, WebSignOn = true, Hosts = new[] { "HOST-W" } }))
            {
                host.Start();
                uint[] frame = null;
                host.ScreenSent += f => frame = f;
                ManualEntry(host.Port, "HOST-W");
                // The first frame from the host shows that the session reconnected with the token.
                AppHost.WaitFor(() => frame != null);

                RemoteControlConnectionWindowController window = SessionWindow("HOST-W");
                RemoteControlSessionInfo info = Field<RemoteControlSessionInfo>(window, "sessionInfo");
                // The session keeps a literal token marker as its user, and the cookie the page
                // set as its password.
                Assert.Equal("[<Token>]", info.Username);
                Assert.Equal(NSHttpCookieStorage.SharedStorage.Cookies.Single(c => c.Name == "SignOnToken").Value, info.Password);
                CloseSession(window, host, "HOST-W");
            }
        }
    }
}
