using AppKit;
using CoreGraphics;
using Foundation;

using Proxy.Share.Mac.Logging;

namespace Proxy.Mono.Mac.Master
{
	public partial class PreferencesWindow : NSWindow
	{
		#region - Window Initiators -
		#endregion

	}
}
