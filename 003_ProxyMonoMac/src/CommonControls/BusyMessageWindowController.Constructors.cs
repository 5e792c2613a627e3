using System;
using AppKit;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("BusyMessageWindowController")]
    public partial class BusyMessageWindowController : NSWindowController
    {
        public BusyMessageWindowController(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public BusyMessageWindowController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public BusyMessageWindowController() : base("BusyMessageWindow")
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }

        //strongly typed window accessor
        public new BusyMessageWindow Window
        {
            // The cast throws if the nib's window is not a BusyMessageWindow, and gives null if no
            // window has loaded.
            get { return (BusyMessageWindow)base.Window; }
        }
        #endregion
    }
}
