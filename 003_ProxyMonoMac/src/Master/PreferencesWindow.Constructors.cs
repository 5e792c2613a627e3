/*
 * Registers the preferences window with the runtime; both constructors defer to NSWindow, and only
 * the decoder path calls the empty Initialize, so neither adds setup of its own.
 */
using System;
using System.Linq;
using CoreGraphics;
using Foundation;
using AppKit;


namespace Proxy.Mono.Mac.Master
{
    [Register("PreferencesWindow")]
    public partial class PreferencesWindow : NSWindow
    {
        public PreferencesWindow(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public PreferencesWindow(NSCoder coder) : base(coder)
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
