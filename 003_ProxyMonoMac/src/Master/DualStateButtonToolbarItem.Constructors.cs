/*
 * Toolbar item subclass whose only constructor wraps an existing native toolbar item by handle.
 */
using CoreGraphics;
using AppKit;
using Foundation;


namespace Proxy.Mono.Mac.Master
{
    [Register("DualStateButtonToolbarItem")]
    public partial class DualStateButtonToolbarItem : NSToolbarItem
    {
        public DualStateButtonToolbarItem(System.IntPtr handle) : base(handle)
        {
        }
    }
}
