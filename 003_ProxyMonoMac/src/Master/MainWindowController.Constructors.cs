/*
 * Main window controller that records its creation in the application log, but only on the decoder
 * path; the handle constructor used to wrap native objects logs nothing.
 */
using AppKit;
using Foundation;
using Proxy.Share.Mac.Logging;

namespace Proxy.Mono.Mac.Master
{
	[Register("MainWindowController")]
	public partial class MainWindowController : NSWindowController
	{
		public MainWindowController (System.IntPtr handle) : base (handle)
		{
		}

		#region Constructors

		// Called when created from unmanaged code
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
            ApplicationLogging.WriteLogEntry("Proxy Master Application MainWindowController ");
        }

		#endregion
	}
}
