/*
 * Registers the preferences window controller through handle and decoder constructors; there is no
 * nib-name constructor, and the empty Initialize runs only on decoding.
 */
using System;
using CoreGraphics;
using Foundation;
using AppKit;


namespace Proxy.Mono.Mac.Master
{
    [Register("PreferencesWindowController")]
    public partial class PreferencesWindowController : NSWindowController
    {
        public PreferencesWindowController(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public PreferencesWindowController(NSCoder coder) : base(coder)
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
