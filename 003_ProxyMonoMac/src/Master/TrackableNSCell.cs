/*
 * Cell subclass that only adds a log line when it wakes from a nib, then lets NSCell finish its
 * own wake-up.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using System;
using ProxyPortLog;

namespace Proxy.Mono.Mac.Master
{
    [Register("TrackableNSCell")]
    public class TrackableNSCell : NSCell
    {
        public TrackableNSCell(IntPtr handle) : base(handle)
        {
        }

        public TrackableNSCell():base()
        {
        }

        public override void AwakeFromNib()
        {
            Logging.WriteLogLine("MasterControlsMacOSX TrackableNSCell AwakeFromNib");

            base.AwakeFromNib();
		}
    }
}
