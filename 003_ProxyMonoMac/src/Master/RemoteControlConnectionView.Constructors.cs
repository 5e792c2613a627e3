/*
 * Window subclass for the remote control connection view, whose one constructor wraps a native
 * window handle.
 */
using System;


using ProxyPortRC;

using ProxyPortConfig;

using AppKit;
using CoreGraphics;
using Foundation;

using Proxy.Share.Mac.Logging;

using Proxy.Mono.Mac.Master;

namespace Proxy.Mono.Mac.Master
{
	[Register("RemoteControlConnectionView")]
	public partial class RemoteControlConnectionView : NSWindow
	{
		public RemoteControlConnectionView (System.IntPtr handle) : base(handle)
		{
		}
    }
}
