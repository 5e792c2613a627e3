/*
 * Slider subclass that logs its nib wake-up and each key-value change notification before passing
 * them on to NSSlider.
 */
using AppKit;
using System;
using Foundation;
using ProxyPortLog;

namespace Proxy.Mono.Mac.Master
{
    [Register("TrackableNSSlider")]
    public class TrackableNSSlider : NSSlider
    {
        public TrackableNSSlider(IntPtr handle) : base(handle)
        {
        }

        public TrackableNSSlider():base()
        {
            Console.WriteLine("ProxyMaster TrackableNSSlider");
        }

        public override void AwakeFromNib()
        {
            Logging.WriteLogLine("MasterControlsMacOSX TrackableNSSlider AwakeFromNib");

            base.AwakeFromNib();
		}

		public override void DidChangeValue(string key)
		{
			Logging.WriteLogLine("MasterControlsMacOSX TrackableNSSlider DidChangeValue KeyValue " + key);

			// Calling base lets the key-value observing notification reach the observers of this
			// key.
			base.DidChangeValue(key);
		}
    }
}
