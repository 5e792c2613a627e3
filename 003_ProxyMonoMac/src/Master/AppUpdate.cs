using AppKit;
using Foundation;
using ObjCRuntime;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// Window class registered for the nib. The handle constructor wraps an existing native object;
	/// the coder constructor is used when the nib is loaded.
	/// </summary>
	[Register ("AppUpdate")]
	public class AppUpdate : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public AppUpdate (NativeHandle handle) : base (handle)
		{
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AppUpdate (NSCoder coder) : base (coder)
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();		
		}

		#endregion
	}
}
