/*
 * Registers a toolbar delegate type with the runtime; its only constructor wraps an existing
 * native delegate object by handle and adds no setup of its own.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;

using System.Xml.Serialization;

using ProxyPortLog;

using ProxyPortMsgServer;
using ProxyPortNetClient;

using Proxy.Mac.PrxConfig;

using CoreGraphics;
using AppKit;

using Foundation;

using ProxyPortRC;

using Proxy.Share.Mac.Logging;
using Proxy.Share.Mac.Localization;
using Proxy.Mono.Mac.CommonControlClasses;

#pragma warning disable 1591

namespace Proxy.Mono.Mac.Master
{
    [Register("RCToolBarClass")]
    public partial class RCToolBarClass : NSToolbarDelegate
    {
		#region Constructors

		public RCToolBarClass (IntPtr handle) : base (handle)
		{
		}

		#endregion
    }
}
