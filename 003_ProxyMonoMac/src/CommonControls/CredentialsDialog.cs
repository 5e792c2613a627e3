using AppKit;
using Foundation;
using ObjCRuntime;

namespace Proxy.Mono.Mac.CommonControls
{
	public partial class CredentialsDialog : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public CredentialsDialog (NativeHandle handle) : base (handle)
		{
			// Both constructors run the same setup, whether the window is created from a native
			// handle or loaded from a XIB.
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public CredentialsDialog (NSCoder coder) : base (coder)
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
