/*
 * Main window subclass that writes a log line through Initialize when decoded from a nib, and logs
 * nothing when wrapped by handle.
 */
using CoreGraphics;
using Foundation;
using AppKit;
using ProxyPortLog;

namespace Proxy.Mono.Mac.Master
{
	[Register("MainWindow")]
	public partial class MainWindow : NSWindow
	{
		public MainWindow (System.IntPtr handle) : base (handle)
		{
		}

		#region Constructors

		// Called when created from unmanaged code
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
            Logging.WriteLogLine("Proxy Master Application MainWindow");
        }

		#endregion
	}
}
