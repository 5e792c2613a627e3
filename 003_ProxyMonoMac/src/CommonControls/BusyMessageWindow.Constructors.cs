/*
 * Registers BusyMessageWindow with the Objective-C runtime and gives it the constructors that
 * runtime wrapping and nib decoding call.
 */
using System;
using AppKit;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("BusyMessageWindow")]
    public partial class BusyMessageWindow : NSWindow
    {
        /// <summary>
        /// Wrapping an existing native window by handle skips Initialize.
        /// </summary>
        public BusyMessageWindow(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public BusyMessageWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
        }
        #endregion
    }
}
