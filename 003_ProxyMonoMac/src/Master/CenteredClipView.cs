/*
 * A clip view that can center its document view when the document is smaller than the visible
 * area, and that ignores magnify gestures. When CenterContents is set, both constraint overrides
 * shift the origin through AdjustRectOrigin. On 10.8 or lower, ConstrainScrollPoint also centers
 * and scrolls to the result; on later versions it returns the base result unchanged.
 */
using System;
using System.Runtime;
using Foundation;
using AppKit;
using CoreGraphics;

using Proxy.Mono.Utility;

namespace Proxy.Mono.Mac.Master
{
    public class CenteredClipView : NSClipView
    {
        const ulong FlagLogMacMaster = 0x200000;

        bool supportsConstrainBoundsRect;

        public CenteredClipView ()
        {
            Version v = Utility.PrxPlatformInfo.Global.Handler.PlatformVersion;

            this.supportsConstrainBoundsRect = true;
            // Any major version other than 10, or 10.9 and later, keeps the flag true.
            if (v.Major == 10 && v.Minor <= 8)                  // 10_4, 10_5, 10_6, 10_7, 10_8_5
                this.supportsConstrainBoundsRect = false;

            Debug.Log.WriteInfo (FlagLogMacMaster, "CenteredClipView: supportsConstrainBoundsRect={0}", this.supportsConstrainBoundsRect);
        }

        public bool CenterContents { get; set; }

        public override CGPoint ConstrainScrollPoint (CGPoint newOrigin)
        {
            if (this.supportsConstrainBoundsRect)
                return base.ConstrainScrollPoint (newOrigin);

            CGRect r = this.Bounds;
            r.Location = base.ConstrainScrollPoint (newOrigin);

            if (this.DocumentView != null) {
                if (CenterContents) {
                    this.AdjustRectOrigin(ref r);
                    // Scrolls to the centered origin as well as returning it.
                    this.ScrollToPoint (r.Location);
                }
                Debug.Log.WriteInfo (FlagLogMacMaster, "ConstrainScrollPoint: proposed={0}, document={1}, returned={2}", newOrigin, DocumentView.Frame, r.Location);
            }
            return r.Location;
        }

        public override CGRect ConstrainBoundsRect(CGRect proposedBounds)
        {
            CGRect r = base.ConstrainBoundsRect (proposedBounds);

            // Check if we have need to center result and do
            if (this.DocumentView != null) {
                if (CenterContents) {
                    this.AdjustRectOrigin(ref r);
                }
                Debug.Log.WriteInfo (FlagLogMacMaster, "ConstrainBoundsRect: proposed={0}, document={1}, returned={2}", proposedBounds, DocumentView.Frame, r);
            }
            return r;
        }

        private void AdjustRectOrigin(ref CGRect Rect)
        {
            if (Rect.Width > DocumentView.Frame.Width) {
                // A negative origin places the document in the middle: an 800-wide view over a
                // 600-wide document gives X = (800 - 600) / -2 = -100, leaving 100 on each side.
                // An axis where the document is at least as large keeps the base origin.
                Rect.X = (Rect.Width - DocumentView.Frame.Width) / -2;
            }
            if (Rect.Height > DocumentView.Frame.Height) {
                Rect.Y = (Rect.Height - DocumentView.Frame.Height) / -2;
            }
        }

        public override void MagnifyWithEvent (NSEvent theEvent)
        {
            // Disable the zooming
        }
    }
}
