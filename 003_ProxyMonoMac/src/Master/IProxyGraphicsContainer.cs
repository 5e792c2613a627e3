/*
 * Contract for a container that is told its content size and its monitor rectangles.
 */
using System.Collections.Generic;
using CoreGraphics;

namespace Proxy.Mono.Mac.Master
{
    public interface IProxyGraphicsContainer
    {
        void SetContentSize(int width, int height);

        void SetMonitorRects(List<CGRect> monitorRects);
    }
}
