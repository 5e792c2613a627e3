using Foundation;
using AppKit;
using ObjCRuntime;

namespace Proxy.Mono.Mac.CommonControls
{
	/// <summary>
	/// The registered name has to match the class name used in the XIB, or the runtime cannot
	/// create this window from it.
	/// </summary>
	[Register("BusyMessageWindow")]
	public class BusyMessageWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public BusyMessageWindow (NativeHandle handle) : base (handle)
		{
			// Both constructors run Initialize, so setup put there applies whether the window
			// comes from native code or from a XIB.
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public BusyMessageWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion

		#region Private methods

		void ReleaseDesignerOutlets ()
		{
		}

		#endregion
	}
}
