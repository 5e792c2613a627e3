/*
 * Registers WebDialog as an NSWindow subclass; only the decoder constructor runs Initialize, which
 * is empty, so both paths build the same window.
 */
using System;
using AppKit;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("WebDialog")]
    public partial class WebDialog : NSWindow
    {
        public WebDialog(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public WebDialog(NSCoder coder) : base(coder)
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
