/*
 * Window that resets the cursor to an arrow on every mouse move and tells its menu to switch the
 * recent-items state on or off as the window is brought front or ordered out.
 */
using System.Linq;
using Foundation;
using AppKit;
using ObjCRuntime;

namespace Proxy.Mono.Mac.Master
{
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
			// Without this, AppKit does not deliver MouseMoved events, so the cursor reset below
			// never runs.
			this.AcceptsMouseMovedEvents = true;
		}

		#endregion

		public override void MouseMoved (NSEvent theEvent)
		{
			NSCursor.ArrowCursor.Set ();
			base.MouseMoved (theEvent);
		}

		public override void OrderOut (NSObject sender)
		{
			base.OrderOut (sender);
			SetRecentItemsMenuState (false);
		}
		
		public override void OrderFront (NSObject sender)
		{
			base.OrderFront (sender);
			SetRecentItemsMenuState (true);
		}
		
		public override void MakeKeyAndOrderFront (NSObject sender)
		{
			base.MakeKeyAndOrderFront (sender);
			SetRecentItemsMenuState (true);
		}

		private void SetRecentItemsMenuState (bool OnOrOff)
		{
			// The menu is messaged by selector name, so a menu lacking ShowRecentItemsMenuState:
			// is left untouched instead of raising an unrecognized-selector error.
			if (this.Menu != null && this.Menu.RespondsToSelector (new Selector ("ShowRecentItemsMenuState:"))) {
				var boolOnOrOff = NSNumber.FromBoolean (OnOrOff);
				this.Menu.PerformSelector (new Selector ("ShowRecentItemsMenuState:"), boolOnOrOff);
			}
		}

		public override bool RespondsToSelector( Selector sel )
		{
			// Answering false makes Objective-C callers treat validateMenuItem: as unimplemented
			// here; a null selector falls through to the base check.
			if (sel?.Name == "validateMenuItem:")
				return false;
			else
				return base.RespondsToSelector(sel);
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
