using AppKit;
using System;
using Foundation;
using ProxyPortLog;

namespace Proxy.Mono.Mac.Master
{
    [Register("ScrollViewWithLegacyScrollers")]
    public class ScrollViewWithLegacyScrollers : NSScrollView
    {
        public ScrollViewWithLegacyScrollers(IntPtr handle) : base(handle)
        {
        }

        public ScrollViewWithLegacyScrollers():base()
        {
		}

        /// <summary>
        /// The scrollers are set after base.AwakeFromNib so these settings override whatever the
        /// nib set.
        /// </summary>
        public override void AwakeFromNib()
        {
            Logging.WriteLogLine("MasterControlsMacOSX ScrollViewWithLegacyScrollers AwakeFromNib");

            base.AwakeFromNib();
            this.HasVerticalScroller = true;
            this.HasHorizontalScroller = true;
            this.AutohidesScrollers = true;
        }

        public override void Tile()
        {
            // The flags are set again after base.Tile on every retile so that later changes cannot
            // drop the scrollers.
            base.Tile();
            this.HasHorizontalScroller = true;   // without this you will have no horizontal scrollbar
            this.HasVerticalScroller = true;     // without this you will have no vertical scrollbar
            this.AutohidesScrollers = true;      // This setting will prevent scrollbars from existing when the content doesn't scroll

            // The scrollers can still be null before they are created, so each is checked before
            // resizing.
            if (this.VerticalScroller != null)
            {
                this.VerticalScroller.ControlSize = NSControlSize.Small;// a larger size will reduce the usable space
            }

            if (this.HorizontalScroller != null)
            {
                this.HorizontalScroller.ControlSize = NSControlSize.Small;
            }

	    }
    }
}
