/*
 * Scroll view fixed to legacy scrollers: the style is set once through base, and the overridden
 * setter ignores later assignments.
 */
using AppKit;
using CoreGraphics;

namespace Proxy.Mono.Mac.Master;

public class ScrollViewWithLegacyScrollers : NSScrollView
{
    public ScrollViewWithLegacyScrollers(CGRect FrameRect) : base(FrameRect)
    {
        base.ScrollerStyle = NSScrollerStyle.Legacy;
    }

    public override NSScrollerStyle ScrollerStyle
    {
        get { return base.ScrollerStyle; }
        set { }
    }
}
