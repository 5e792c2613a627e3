using Foundation;

namespace Proxy.Mono.Mac.CommonControls
{
	partial class CredentialsDialogController
	{
		[Outlet]
		AppKit.NSButton CancelButton { get; set; }

		[Outlet]
		AppKit.NSButton ContinueButton { get; set; }

		[Outlet]
		AppKit.NSTextField MessageDisplay { get; set; }

		[Outlet]
		AppKit.NSSecureTextField PasswordEntry { get; set; }

		[Outlet]
		AppKit.NSButtonCell SavePermanentlyEntry { get; set; }

		[Outlet]
		AppKit.NSTextField UsernameEntry { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (CancelButton != null) {
				CancelButton.Dispose ();
				CancelButton = null;
			}

			if (ContinueButton != null) {
				ContinueButton.Dispose ();
				ContinueButton = null;
			}

			if (MessageDisplay != null) {
				MessageDisplay.Dispose ();
				MessageDisplay = null;
			}

			if (PasswordEntry != null) {
				PasswordEntry.Dispose ();
				PasswordEntry = null;
			}

			if (UsernameEntry != null) {
				UsernameEntry.Dispose ();
				UsernameEntry = null;
			}

			if (SavePermanentlyEntry != null) {
				SavePermanentlyEntry.Dispose ();
				SavePermanentlyEntry = null;
			}
		}
	}
}
