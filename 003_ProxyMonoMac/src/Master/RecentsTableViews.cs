/*
 * Table data sources for the recent-hosts and recent-recordings lists; each is built from the
 * configuration object whose list it counts, and AppKit asks it for the number of rows to show.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using PrxConfigMac;
using ProxyPortConfig;
using ProxyPortRC;
using System.Diagnostics;
using Proxy.Share.Mac.Reced;
using Proxy.Share.Mac.Logging;

namespace Proxy.Mono.Mac.Master
{
    [Register("RecentHostsViewDataSource")]
    public class RecentHostsViewDataSource : NSTableViewDataSource
    {
        private PrxConfigData itsConfigData;

        public RecentHostsViewDataSource(IntPtr handle) : base(handle)
        {
        }

        public RecentHostsViewDataSource(PrxConfigData configData)
        {
            this.itsConfigData = configData;
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            // A source made through the handle constructor has no config data, so these null
            // checks let it report 0 rows instead of failing.
            if (this.itsConfigData != null && this.itsConfigData.recentHosts != null)
            {
                return this.itsConfigData.recentHosts.Count;
            }
            else
            {
                Debug.Write("No Recent Hosts in Config Data");

                return 0;
            }
        }
    }

    [Register("RecentRecordingsViewDataSource")]
    public class RecentRecordingsViewDataSource : NSTableViewDataSource
    {
        private RecedDefaults itsRecedDefaults;

        public RecentRecordingsViewDataSource(IntPtr handle) : base(handle)
        {
        }

        public RecentRecordingsViewDataSource(RecedDefaults recedDefaults)
        {
            this.itsRecedDefaults = recedDefaults;
        }

        public override nint GetRowCount(NSTableView tableView)
        {
            // Returns the size of the recent recordings list held by the defaults object passed in
            // at construction.
            return this.itsRecedDefaults.itsRecentRecordings.Count;
        }
    }
}
