using Foundation;

using AppKit;
using CoreGraphics;
using ObjCRuntime;
using WebKit;

namespace Proxy.Mono.Mac.CommonControls
{
	/// <summary>
	/// The registered name ties this class to the window object the WebDialog nib instantiates.
	/// </summary>
	[Register ("WebDialog")]
	public class WebDialog : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public WebDialog (NativeHandle handle) : base (handle)
		{
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public WebDialog (NSCoder coder) : base (coder)
		{
		}

		// Shared initialization code
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}
		#endregion
	}
}
