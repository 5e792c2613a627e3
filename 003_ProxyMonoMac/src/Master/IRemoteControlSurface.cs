/*
 * Contract for a surface that is given an offscreen bitmap context and pointer images, redraws the
 * dirty rectangles it is passed, and reports its view origin.
 */
using System.Collections.Generic;
using CoreGraphics;

namespace Proxy.Mono.Mac.Master
{
    public interface IRemoteControlSurface
    {
        void SetOffscreenContext(CGBitmapContext context);

        void SetPointer(CGPoint position, bool sameAsMaster, CGImage cursorMask, CGImage cursorImage, int hotSpotX, int hotSpotY);

        void RenderDisplay(List<CGRect> dirtyRects);

        CGPoint ViewOrigin { get; }
    }
}
