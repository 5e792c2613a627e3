/*
 * A toolbar subclass enables each item by asking its target through validateToolbarItem:, and two
 * table data sources show remote control sessions from the RemoteControlSessionManager singleton,
 * one for recent hosts and one for recordings. Each data source fills its id list only in
 * numberOfRowsInTableView:, and cell views, double-click and DeleteItem all index that list by
 * row. Before any reload the list is null. A double-click starts the session for the clicked row.
 * RecentListChanged from the manager triggers ReloadData, which rebuilds the list, so the rows
 * stay in step with the manager.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master {
    [Register ("RCToolBarClass")]
    public class RCToolBarClass : NSToolbar {
        InstanceLogger log;

        public RCToolBarClass (NativeHandle Handle): base(Handle) {
            log = new InstanceLogger(Debug.Log, this);
        }
        /// <summary>
        /// Each item's target is asked with validateToolbarItem:, and only targets that respond to
        /// that selector are touched. Items without a target, or whose target doesn't respond, keep
        /// their current enabled state.
        /// </summary>
        public override void ValidateVisibleItems() {
            Selector selector = new Selector("validateToolbarItem:");
            foreach (NSToolbarItem item in Items) {
                if (item.Target != null && item.Target.RespondsToSelector(selector)) {
                    // The target's reply comes back as an NSObject and is read as an NSNumber
                    // holding a bool.
                    NSNumber resposneValue = (NSNumber)item.Target.PerformSelector(selector, item);
                    item.Enabled = resposneValue.BoolValue;
                    // The menu form is shown when the toolbar overflows, so it gets the same
                    // enabled state as the button; an item may have none.
                    if (item.MenuFormRepresentation != null)
                        item.MenuFormRepresentation.Enabled = resposneValue.BoolValue;
                }
            }
        }
    }
    
    /// <summary>
    /// Shows the manager's recent sessions as rows, with one cell per known column identifier.
    /// </summary>
    public class RecentHostsViewDataSource : NSObject {
        private List<string> recentSessionIdList;
        private NSTableView tableView;

        /// <summary>
        /// The runtime uses this constructor to wrap an existing native instance. It leaves
        /// tableView unset and doesn't subscribe to either event.
        /// </summary>
        public RecentHostsViewDataSource(NativeHandle Handle) : base(Handle) { }

        public RecentHostsViewDataSource(NSTableView TableView) {
            tableView = TableView;
            tableView.DoubleClick += OnTableViewDoubleClick;
            // The handler is attached to the singleton's event, so the manager holds a reference
            // to this data source for as long as the subscription lasts.
            RemoteControlSessionManager.Instance.RecentListChanged += OnRecentSessionsListChanged;
        }

        private void OnTableViewDoubleClick(object sender, System.EventArgs e) {
            // ClickedRow is -1 when the double-click lands outside any row, for example on the
            // empty area below the last row. The bounds check below skips that case.
            nint selectedRow = tableView.ClickedRow;
            if ((selectedRow >= 0) && (selectedRow < recentSessionIdList.Count)) {
                RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[(int)selectedRow]];
                RemoteControlSessionManager.Instance.StartSession(item);
            }
        }

        [Export("numberOfRowsInTableView:")]
        public int NumberOfRowsInTable(NSTableView TableView) {
            // The manager's result is copied into a new list, so the row indices the table shows
            // stay fixed until the next reload, even if the manager's collection changes in
            // between.
            recentSessionIdList = new List<string>(RemoteControlSessionManager.Instance.GetRecentRemoteControlSessions());

            // get a list of all the reocrd
            return recentSessionIdList.Count;
        }

        [Export("tableView:viewForTableColumn:row:")]
        public NSView ViewForTableColumn(NSTableView TableView, NSTableColumn TableColumn, int Row) {
            // Row is an index into the list captured by the last NumberOfRowsInTable call, and the
            // item is looked up by its session id.
            RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];

            if (TableColumn.Identifier == "hostName") {
                // The identifier passed to MakeView must match a cell view defined for the table.
                // The cast assumes that view is an NSTableCellView with a TextField.
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("hostNameCell", this);
                cellView.TextField.StringValue = item.Hostname;
                return cellView;
            } else if (TableColumn.Identifier == "gateway") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("gatewayCell", this);
                cellView.TextField.StringValue = item.GatewayAddress;
                return cellView;
            } else if (TableColumn.Identifier == "gatewayPort") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("gatewayPortCell", this);
                cellView.TextField.StringValue = item.GatewayPort.ToString();
                return cellView;
            } else if (TableColumn.Identifier == "lastConnectTime") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("lastConnectTimeCell", this);
                // The formatter runs twice on the same NSDate: first with a short date and no
                // time, then with no date and a short time. The two results are joined with a
                // space, and their exact form follows the user's locale.
                NSDateFormatter nSDateFormatter = new NSDateFormatter() {
                    DateStyle = NSDateFormatterStyle.Short, TimeStyle = NSDateFormatterStyle.None
                };
                NSDate nSDate = item.LastConnectTime.DateTimeToNSDate();

                var shortDateTimeString = nSDateFormatter.StringFor(nSDate);

                nSDateFormatter.DateStyle = NSDateFormatterStyle.None;
                nSDateFormatter.TimeStyle = NSDateFormatterStyle.Short;
                var shortTimeString = nSDateFormatter.StringFor(nSDate);
                cellView.TextField.StringValue = string.Format("{0} {1}", shortDateTimeString, shortTimeString);
                return cellView;
            } else if (TableColumn.Identifier == "username") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("usernameCell", this);
                cellView.TextField.StringValue = item.Username;
                return cellView;
            }

            // A column identifier not matched above gets no view, so that cell shows nothing.
            return null;
        }

        public void DeleteItem(int Row) {
            // -1 is AppKit's value for no row, and the method returns without changing anything.
            if (Row == -1) return;

            RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];
            // The table is not reloaded here. OnRecentSessionsListChanged reloads it whenever the
            // manager raises RecentListChanged.
            RemoteControlSessionManager.Instance.RemoveRecentSession(item.SessionKey);
        }

        private void OnRecentSessionsListChanged(object sender, EventArgs e) {
            tableView.ReloadData();
        }
    }

    /// <summary>
    /// Works the same way as RecentHostsViewDataSource, but its rows come from
    /// GetRecordingSessions.
    /// </summary>
    public class RecentRecordingsViewDataSource : NSObject {
        private List<string> recentSessionIdList;
        private NSTableView tableView;

        public RecentRecordingsViewDataSource(NativeHandle Handle) : base(Handle) { }

        public RecentRecordingsViewDataSource(NSTableView TableView) {
            tableView = TableView;
            tableView.DoubleClick += OnTableViewDoubleClick;
            // It subscribes to the same RecentListChanged event as the hosts view, so any change
            // to that list also reloads this table.
            RemoteControlSessionManager.Instance.RecentListChanged += OnRecentSessionsListChanged;
        }

        private void OnTableViewDoubleClick(object sender, EventArgs e) {
            nint selectedRow = tableView.ClickedRow;
            // It uses the same bounds test as the hosts view: -1 from a click outside the rows, or
            // an index past the captured list, starts nothing.
            if ((selectedRow < recentSessionIdList.Count) && (selectedRow >= 0)) {
                RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[(int)selectedRow]];
                RemoteControlSessionManager.Instance.StartSession(item);
            }
        }

        [Export("numberOfRowsInTableView:")]
        public int NumberOfRowsInTable(NSTableView TableView) {
            // The recording ids are copied as a snapshot in the same way, and the other members
            // index this list until the next reload.
            recentSessionIdList = new List<string>(RemoteControlSessionManager.Instance.GetRecordingSessions());

            // get a list of all the reocrd
            return recentSessionIdList.Count;
        }

        [Export("tableView:viewForTableColumn:row:")]
        public NSView ViewForTableColumn(NSTableView TableView, NSTableColumn TableColumn, int Row) {
            RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];

            if (TableColumn.Identifier == "recordingSessionId") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("recordingSessionIdCell", this);
                // The recordingSessionId column is filled from item.Hostname.
                cellView.TextField.StringValue = item.Hostname;
                return cellView;
            } else if (TableColumn.Identifier == "gateway") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("gatewayCell", this);
                cellView.TextField.StringValue = item.GatewayAddress;
                return cellView;
            } else if (TableColumn.Identifier == "gatewayPort") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("gatewayPortCell", this);
                cellView.TextField.StringValue = item.GatewayPort.ToString();
                return cellView;
            } else if (TableColumn.Identifier == "lastConnectTime") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("lastConnectTimeCell", this);
                NSDateFormatter nSDateFormatter = new NSDateFormatter() {
                    DateStyle = NSDateFormatterStyle.Short, TimeStyle = NSDateFormatterStyle.None
                };
                // The date and time are formatted in two passes here as well, and the short date
                // and short time are joined with a space.
                NSDate nSDate = item.LastConnectTime.DateTimeToNSDate();

                var shortDateTimeString = nSDateFormatter.StringFor(nSDate);

                nSDateFormatter.DateStyle = NSDateFormatterStyle.None;
                nSDateFormatter.TimeStyle = NSDateFormatterStyle.Short;
                var shortTimeString = nSDateFormatter.StringFor(nSDate);
                cellView.TextField.StringValue = string.Format("{0} {1}", shortDateTimeString, shortTimeString);
                return cellView;
            } else if (TableColumn.Identifier == "username") {
                NSTableCellView cellView = (NSTableCellView)TableView.MakeView("usernameCell", this);
                cellView.TextField.StringValue = item.Username;
                return cellView;
            }

            return null;
        }

        public void DeleteItem(int Row) {
            if (Row == -1) return;

            RemoteControlSessionInfo item = RemoteControlSessionManager.Instance[recentSessionIdList[Row]];
            // The chosen item is removed through RemoveRecentSession using its SessionKey, the
            // same call the hosts view uses.
            RemoteControlSessionManager.Instance.RemoveRecentSession(item.SessionKey);
        }

        private void OnRecentSessionsListChanged(object sender, EventArgs e) {
            // Reloading calls NumberOfRowsInTable again, which rebuilds the recording id list
            // before any cells are asked for.
            tableView.ReloadData();
        }
    }
}
