/*
 * Starts the app once per test process by calling its non-public MainClass.Main through reflection
 * on a background thread, after making a fresh HOME under the temp folder whose config file holds
 * three recent sessions and a list size of 100. The other helpers need Start to have run first,
 * since they share mainThread and reach the app through NSApplication. OnMain runs a call on the
 * AppKit main thread. WaitFor polls a condition there until a deadline, and Quit terminates the
 * app and hands back whatever Main threw. QuitLastOrderer sorts the test cases so the two that end
 * the app come last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using AppKit;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxLog;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace ProxyMono.Tests
{
    /// <summary>
    /// The app, started once per test process through MainClass.Main on the stand-in, with its
    /// own HOME (settings, keychain, logs) holding three kept sessions.
    /// </summary>
    static class AppHost
    {
        /// <summary>
        /// Set once by Start. Non-null means the app is already starting or running, so later Start
        /// calls return at once. QuitsWithin and Quit join it.
        /// </summary>
        static Thread mainThread;
        /// <summary>
        /// What Main's Invoke threw. Reflection wraps the app's own exception in a
        /// TargetInvocationException. It stays null if Main returned normally.
        /// </summary>
        static Exception mainException;

        /// <summary>
        /// A new directory named with a Guid, so each test process has its own settings and log.
        /// </summary>
        public static string Home { get; private set; }

        public static string ConfigPath
        {
            get { return Path.Combine(Home, "Library/Application Support/proxymacmaster.brisarix.com/proxymacmaster.config"); }
        }

        public static string LogPath
        {
            get { return Path.Combine(Home, "Library/Logs/com.brisarix/Master-MacMaster.log"); }
        }

        public static void Start()
        {
            // Serializes the Start calls made by every test's constructor. Since WaitFor runs
            // inside the lock, a second caller blocks until the first has the main window visible.
            lock (typeof(AppHost))
            {
                if (mainThread != null)
                    return;
                Home = Path.Combine(Path.GetTempPath(), "ProxyMonoTests-" + Guid.NewGuid().ToString("N"));
                // Creates the config folder and every parent, because File.WriteAllText below
                // creates no directories.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                // The three kept sessions differ in LastConnectTime (now, one day back, two days
                // back). The list is serialized and then stored as a string value inside the outer
                // dictionary, so the file holds it JSON-encoded twice.
                var kept = new List<RemoteControlSessionInfo>
                {
                    new RemoteControlSessionInfo { Protocol = "TCP", GatewayAddress = "127.0.0.1", GatewayPort = 2303, Hostname = "KEPT-ONE", Username = "ann", LastConnectTime = DateTime.Now },
                    new RemoteControlSessionInfo { Protocol = "WS", GatewayAddress = "127.0.0.1", GatewayPort = 2304, Hostname = "KEPT-TWO", Username = "bob", LastConnectTime = DateTime.Now.AddDays(-1) },
                    new RemoteControlSessionInfo { Protocol = "TCP", GatewayAddress = "127.0.0.1", GatewayPort = 2305, Hostname = "KEPT-THREE", Username = "cy", LastConnectTime = DateTime.Now.AddDays(-2) },
                };
                // The many sessions the tests open must not push the kept ones off the list.
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new Dictionary<string, string> { { "RecentSessions", JsonSerializer.Serialize(kept) }, { "GeneralSettings.MaximumListSize", "100" } }));
                // Set before Main is invoked, so ConfigPath and LogPath resolve beneath the new
                // Home.
                Environment.SetEnvironmentVariable("HOME", Home);
                MethodInfo main = typeof(AppDelegate).Assembly.GetType("Proxy.Mono.Mac.Master.MainClass").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // A background thread, so a Main that never returns does not keep the test process
                // alive.
                mainThread = new Thread(() =>
                {
                    try
                    {
                        main.Invoke(null, new object[] { new string[0] });
                    }
                    catch (Exception e)
                    {
                        mainException = e;
                    }
                }) { IsBackground = true };
                mainThread.Start();
                // Blocks until the app's main window exists and is shown; the other tests take
                // this as the app being ready.
                WaitFor(() => MainWindowController != null && MainWindowController.Window.IsVisible);
            }
        }

        public static MainWindowController MainWindowController
        {
            get { return NSApplication.SharedApplication.Windows.OfType<MainWindow>().FirstOrDefault()?.WindowController as MainWindowController; }
        }

        /// <summary>
        /// InvokeOnMainThread waits for func to finish, so result is set before it is returned.
        /// Callers with nothing to return pass a lambda that returns 0.
        /// </summary>
        public static T OnMain<T>(Func<T> func)
        {
            T result = default(T);
            NSApplication.SharedApplication.InvokeOnMainThread(() => result = func());
            return result;
        }

        /// <summary>
        /// Reads a property by name, public or not, from the owner. It does not switch threads, so
        /// callers that touch AppKit state wrap it in OnMain.
        /// </summary>
        public static T Outlet<T>(object owner, string name)
        {
            return (T)owner.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Checks first, then fails the test once the deadline has passed, then sleeps 50 ms. With
        /// the default 20 seconds that is about 400 checks.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!OnMainOrFalse(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        static bool OnMainOrFalse(Func<bool> condition)
        {
            // Returns false until the app has a delegate, so no condition is sent to the main
            // thread before the app is up.
            return NSApplication.SharedApplication.Delegate != null && OnMain(condition);
        }

        public static void WaitForQuit()
        {
            Assert.True(QuitsWithin(20));
        }

        public static bool QuitsWithin(int seconds)
        {
            // Join returns false on timeout and leaves the thread running. The update test uses
            // this to show the app stays open for 2 seconds.
            return mainThread.Join(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// Quits as the app's Quit would and reports how its main thread ended.
        /// </summary>
        public static Exception Quit()
        {
            // Posted without waiting, so this thread is free to join while the main thread runs
            // Terminate.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => NSApplication.SharedApplication.Terminate(null));
            Assert.True(mainThread.Join(TimeSpan.FromSeconds(20)));
            return mainException;
        }
    }

    /// <summary>
    /// Runs the app's tests in any order but the update, which quits the app, and quitting last.
    /// </summary>
    public class QuitLastOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Array.IndexOf gives -1 for every other test, 0 for the update test and 1 for the
            // quitting test. The ascending OrderBy therefore runs all others first, then the
            // update, then quitting.
            return testCases.OrderBy(c => Array.IndexOf(new[] { nameof(AppTests.AnUpdateFromALinkIsCancelledOrDownloadedOpenedAndTheAppQuits), nameof(AppTests.QuittingShutsTheLoggingDownWithoutAnError) }, c.TestMethod.Method.Name));
        }
    }
}
