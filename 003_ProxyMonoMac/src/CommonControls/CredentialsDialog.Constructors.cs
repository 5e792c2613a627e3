/*
 * Window controller for the credentials dialog that, when built from a window or from the nib
 * name, watches a notification view and asks the password button to lay itself out again whenever
 * that view posts its frame-size notification.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
    [Register("CredentialsDialog")]
    public partial class CredentialsDialog : NSWindowController
    {
        public CredentialsDialog(IntPtr handle)
            : base(handle)
        {
        }

        /// <summary>
        /// Token returned by AddObserver, which NSNotificationCenter.RemoveObserver needs to
        /// unregister the block.
        /// </summary>
        private NSObject widthObserver;


        /// <summary>
        /// Unlike the window and nib-name paths, decoding does not call Initialize, so no observer
        /// is registered.
        /// </summary>
        [Export("initWithCoder:")]
        public CredentialsDialog(NSCoder coder)
            : base(coder)
        {
        }

        #region Constructors

        #region - Init -
        public CredentialsDialog(NSWindow window) : base(window)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public CredentialsDialog() : base("CredentialsDialog")
        {
            Initialize();
        }

        /// Shared initialization code
        void Initialize()
        {
            this.widthObserver = NSNotificationCenter.DefaultCenter.AddObserver((NSString)"NSLayedOutTableViewFrameSizeChanged", (NSNotification n) =>
            {
                this.PassUserButton.NeedsLayout = true;
            }, this.tNotificationView);
        }
        #endregion

        #endregion
    }
}
