/*
 * Checks the app as AppHost starts it. The recent-hosts table must match the seeded sessions and
 * the session manager. Deleting through delete: or the context menu must remove rows and rewrite
 * the config file. Double-clicking a recent host must reconnect. Quitting must shut logging down
 * cleanly. The orderer named on the class runs the quitting test last, because after it the app is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppKit;
using CoreGraphics;
using CoreGraphics;
using ObjCRuntime;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// The app as MainClass.Main starts it on the stand-in.
    /// </summary>
    [TestCaseOrderer("ProxyMono.Tests.QuitLastOrderer", "ProxyMono.Tests")]
    public partial class AppTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so every test calls Start. Only the first
        /// call starts the app.
        /// </summary>
        public AppTests()
        {
            AppHost.Start();
        }

        static string[] HostRows(NSTableView table)
        {
            // Reads the column 0 cell text of each row, in table order. It touches AppKit views,
            // so callers run it on the main thread.
            return Enumerable.Range(0, (int)table.RowCount).Select(row => ((NSTableCellView)table.GetView(0, row, false)).TextField.StringValue).ToArray();
        }

        [Fact]
        public void TheStartShowsTheMainWindowWithTheKeptSessionsAndADeleteOrTheContextMenuRemovesOne()
        {
            Assert.IsType<AppDelegate>(NSApplication.SharedApplication.Delegate);
            MainWindowController controller = AppHost.MainWindowController;
            var table = AppHost.Outlet<NSTableView>(controller, "RecentHostsTableView");
            string[] rows = AppHost.OnMain(() => HostRows(table));
            Assert.Contains("KEPT-ONE", rows);
            Assert.Contains("KEPT-TWO", rows);
            // The table shows the hosts in the session manager's recent order.
            Assert.Equal(RemoteControlSessionManager.Instance.GetRecentRemoteControlSessions().Select(key => RemoteControlSessionManager.Instance[key].Hostname), rows);

            AppHost.OnMain(() =>
            {
                table.SelectRow(Array.IndexOf(HostRows(table), "KEPT-TWO"), false);
                // Sends the delete: action to the controller, as the Delete key or menu would,
                // with KEPT-TWO selected.
                controller.PerformSelector(new Selector("delete:"), null);
                return 0;
            });
            AppHost.WaitFor(() => !HostRows(table).Contains("KEPT-TWO"));
            Assert.Contains("KEPT-ONE", AppHost.OnMain(() => HostRows(table)));

            // With KEPT-ONE selected, the context menu's Delete on KEPT-THREE removes that row.
            AppHost.OnMain(() =>
            {
                table.SelectRow(Array.IndexOf(HostRows(table), "KEPT-ONE"), false);
                return 0;
            });
            // Posted without waiting, so this thread is free to choose from the context menu while
            // it is open. For row index 1, a row height of 17 and a bounds height of 170, y = 170
            // - 1.5 × 17 = 144.5.
            NSApplication.SharedApplication.BeginInvokeOnMainThread(() => controller.Window.SendEvent(NSEvent.MouseEvent(NSEventType.RightMouseDown,
                table.ConvertPointToView(new CGPoint(20, table.Bounds.Height - (Array.IndexOf(HostRows(table), "KEPT-THREE") + 0.5) * table.RowHeight), null), 0, 0, 0, null, 0, 1, 1)));
            Choose(table.Menu, "Delete");
            // Deleting the right-clicked row must leave the selection on KEPT-ONE and reset
            // ClickedRow to -1.
            AppHost.WaitFor(() => !HostRows(table).Contains("KEPT-THREE") && HostRows(table)[table.SelectedRow] == "KEPT-ONE" && table.ClickedRow == -1);
            // The rewritten config file must drop both deleted hosts and keep KEPT-ONE.
            string settings = File.ReadAllText(AppHost.ConfigPath);
            Assert.DoesNotContain("KEPT-TWO", settings);
            Assert.DoesNotContain("KEPT-THREE", settings);
            Assert.Contains("KEPT-ONE", settings);
        }

        static void DoubleClickFirstRow(NSTableView table)
        {
            CGPoint at = table.ConvertPointToView(new CGPoint(20, table.Bounds.Height - table.RowHeight / 2), null);
            // A click count of 2 makes this single mouse-down a double-click at x 20.
            table.Window.SendEvent(NSEvent.MouseEvent(NSEventType.LeftMouseDown, at, 0, 0, 0, null, 0, 2, 1));
        }

        [Fact]
        public void ADoubleClickedRecentHostConnectsAgain()
        {
            using (var host = StartHost("RECENT-HOST"))
            {
                ManualEntry(host.Port, "RECENT-HOST");
                AnswerCredentials("RECENT-HOST", "viewer", "secret", true);
                // Waits until the session window exists and has its monitorRects, before closing
                // it so the host lands in the recent list.
                AppHost.WaitFor(() => SessionWindow("RECENT-HOST") != null && Field<List<CGRect>>(SessionWindow("RECENT-HOST"), "monitorRects") != null);
                CloseSession(SessionWindow("RECENT-HOST"), host, "RECENT-HOST");

                var shown = new ManualResetEventSlim();
                host.ScreenSent += frame => shown.Set();
                var table = AppHost.Outlet<NSTableView>(AppHost.MainWindowController, "RecentHostsTableView");
                // The newest session is row 0, which is the row the double-click hits.
                Assert.Equal("RECENT-HOST", AppHost.OnMain(() => HostRows(table)[0]));
                AppHost.OnMain(() =>
                {
                    DoubleClickFirstRow(table);
                    return 0;
                });
                // No credentials are answered this time. A frame sent by the host shows the
                // reconnect worked without them.
                Assert.True(shown.Wait(TimeSpan.FromSeconds(20)));
                CloseSession(SessionWindow("RECENT-HOST"), host, "RECENT-HOST");
            }
        }

        [Fact]
        public void QuittingShutsTheLoggingDownWithoutAnError()
        {
            // Null means Main ended without throwing.
            Assert.Null(AppHost.Quit());
            // Written after the quit, so it must not reach the log once logging has shut down.
            LogManager.PrxLog.WriteInfo("AppTests", 0, "after quitting");
            string log = File.ReadAllText(AppHost.LogPath);
            Assert.Contains("WillTerminate Called", log);
            Assert.Contains("Logging shutting down.", log);
            Assert.DoesNotContain("after quitting", log);
        }
    }
}
