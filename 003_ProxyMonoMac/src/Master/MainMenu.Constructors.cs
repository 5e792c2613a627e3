/*
 * Main menu subclass that logs a line when decoded from a nib; wrapping an existing native menu by
 * handle skips Initialize and writes no log line.
 */
using AppKit;
using Foundation;
using MacInterop.CGImageDecoder;
using ProxyPortLog;
using System;

namespace Proxy.Mono.Mac.Master
{
    [Register("MainMenu")]
    public partial class MainMenu : NSMenu
    {
        public MainMenu(IntPtr handle) : base(handle)
        {
        }

        #region Constructors

        // Called when created from unmanaged code
        [Export("initWithCoder:")]
        public MainMenu(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            Logging.WriteLogLine("Proxy Master Application MainMenu Initialize");
        }

		#endregion
	}
}
