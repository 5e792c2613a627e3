using System.CodeDom.Compiler;
using Foundation;
using AppKit;
using ObjCRuntime;

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// The registered name must match the class name used in the XIB.
	/// </summary>
	[Register ("PreferencesWindow")]
	public class PreferencesWindow : NSWindow
    {
        #region Constructors

        // Called when created from unmanaged code
        public PreferencesWindow (NativeHandle handle) : base (handle)
		{
			// Both constructors route through Initialize so window setup is shared whether it is
			// built from a handle or decoded.
			Initialize ();
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public PreferencesWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}
		
		void ReleaseDesignerOutlets ()
		{

        }
        #endregion
    }
}
