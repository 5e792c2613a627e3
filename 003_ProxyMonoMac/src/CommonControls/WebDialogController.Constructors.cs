/*
 * Registers WebDialogController with the runtime and supplies only the handle and decoder
 * constructors, neither taking a nib name; only the decoder path runs Initialize.
 */
using System;
using AppKit;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("WebDialogController")]
    public partial class WebDialogController : NSWindowController
    {
        public WebDialogController(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public WebDialogController(NSCoder coder) : base(coder)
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
