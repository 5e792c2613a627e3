/*
 * Update window that, when decoded from a nib, logs its creation and loads its localized version
 * text.
 */
using AppKit;
using Foundation;
using Proxy.Share.Mac.Logging;
using Proxy.Share.Mac.Localization;

namespace Proxy.Mono.Mac.Master
{
	[Register ("AppUpdate")]
	public partial class AppUpdate : NSWindow
	{
        /// <summary>
        /// Localized format string with a {0} slot for a version value; it is set only on the
        /// decoder path.
        /// </summary>
        string textLocalized;

		public AppUpdate (System.IntPtr handle) : base (handle)
		{
		}



		#region Constructors

		// Called when created from unmanaged code
		[Export ("initWithCoder:")]
		public AppUpdate (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
            ApplicationLogging.WriteLogEntry("Proxy Master Application AppUpdate");

            textLocalized = LocalizationHelper.Localize("Version {0}");
		}

		#endregion
	}
}
