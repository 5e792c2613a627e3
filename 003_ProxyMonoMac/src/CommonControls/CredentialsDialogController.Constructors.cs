using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("CredentialsDialogController")]
    public partial class CredentialsDialogController : NSWindowController
    {
        /// <summary>
        /// Runtime wrapper constructor; it skips Initialize, unlike the coder and parameterless
        /// paths.
        /// </summary>
        public CredentialsDialogController(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public CredentialsDialogController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public CredentialsDialogController() : base("CredentialsDialog")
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
