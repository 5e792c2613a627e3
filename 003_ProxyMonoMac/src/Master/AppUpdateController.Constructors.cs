/*
 * Registers the update window controller with the runtime; its empty Initialize runs only when the
 * controller is decoded, not when it is wrapped from a handle.
 */
using AppKit;
using Foundation;

namespace Proxy.Mono.Mac.Master
{
	[Register ("AppUpdateController")]
	public partial class AppUpdateController : NSWindowController
	{
		public AppUpdateController (System.IntPtr handle) : base (handle)
		{
		}

		#region Constructors

		// Called when created from unmanaged code
		[Export ("initWithCoder:")]
		public AppUpdateController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		#endregion
	}
}
