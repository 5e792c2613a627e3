/*
 * The application's main menu, which holds back its key equivalents while an RC window has focus
 * and input so that shortcuts reach that window instead. A static flag is set through
 * NotifyOneOfRCWindowsHasFocusAndInput and read in PerformKeyEquivalent. Methods exported to
 * Objective-C swap the send-keystroke submenu between two outlet menus and set the check state of
 * the recent-items item. Actions show the standard about panel and ask the app delegate to toggle
 * its main window.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Proxy.Mono.Mac.Master
{
	[Register ("MainMenu")]
	public class MainMenu : NSMenu
	{
		/// <summary>
		/// Static, so one value is shared by every MainMenu instance; it stays false until the
		/// first notification.
		/// </summary>
		private static bool oneOfRCWindowsHasFocusAndInput;

		public MainMenu (NativeHandle Handle) : base(Handle)
		{
		}

		public static void NotifyOneOfRCWindowsHasFocusAndInput(bool RCWindowHasFocusAndInput)
		{
			oneOfRCWindowsHasFocusAndInput = RCWindowHasFocusAndInput;
		}

		/// <summary>
		/// This is done so that Cocoa menu item keyboard shortcuts get passed
		/// to our RC Windows (i.e. they aren't eaten by Cocoa's main monu if
		/// they share the same keyboard shortcuts)
		/// </summary>
		/// <remarks>
		/// see https://forums.xamarin.com/discussion/5254/nsresponder-performkeyequivalent-equivalent-for-xamarin-mac#latest
		/// </remarks>
		/// <param name="theEvent"></param>
		/// <returns></returns>
		public override bool PerformKeyEquivalent (NSEvent theEvent)
		{
			// While the flag is set, the menu handles only a few keys itself and returns false for
			// the rest, so the event goes on to the focused window.
			if (oneOfRCWindowsHasFocusAndInput)
			{
				// Control plus the bracket keys is still left to the menu
				if (theEvent.KeyCode==(ushort)KeyMapper.AppleVirtualKey.kVK_ANSI_LeftBracket || theEvent.KeyCode==(ushort)KeyMapper.AppleVirtualKey.kVK_ANSI_RightBracket)
				{
					// Masking with DeviceIndependentModifierFlagsMask drops device-specific bits,
					// so this matches only when Control is the sole modifier; Control+Shift+[
					// falls through and is not given to the menu.
					if ((theEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == NSEventModifierMask.ControlKeyMask)
						return base.PerformKeyEquivalent(theEvent);
				}

				// 103 is 'tilde key'/'back quote key' (at least in VMware Fusion - US kb scan code 02)
				if (theEvent.KeyCode==103)
					return base.PerformKeyEquivalent(theEvent);

				// Short-circuit evaluation means the menu is consulted only for key code 111;
				// every other key returns false.
				return theEvent.KeyCode==111 && base.PerformKeyEquivalent(theEvent);
			}

			return base.PerformKeyEquivalent(theEvent);
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
		}

		[Export ("ShowRecentItemsMenuState:")]
		public NSObject ShowRecentItemsMenuState (NSNumber On)
		{
			// Maps the NSNumber to a check mark: true gives On, false gives Off.
			ShowRecentItemsMenu.State = (On.BoolValue ? NSCellStateValue.On : NSCellStateValue.Off);
			return null;
		}

		[Export ("SetShortcutMenuWindows")]
		public NSObject SetShortcutMenuWindows ()
		{
			// Assigning Submenu replaces whichever shortcut menu was attached before; the other
			// menu stays referenced by its outlet, so the two setters can be called in any order.
			SendKeystrokeMenuItem.Submenu = ShortcutMenuWindows;
			return null;
		}

		[Export ("SetShortcutMenuMac")]
		public NSObject SetShortcutMenuMac ()
		{
			SendKeystrokeMenuItem.Submenu = ShortcutMenuMac;
			return null;
		}

		[Outlet]
		private NSMenuItem SendKeystrokeMenuItem { get; set; }

		[Outlet]
		private NSMenu ShortcutMenuMac { get; set; }

		[Outlet]
		private NSMenu ShortcutMenuWindows { get; set; }

		[Outlet]
		private NSMenuItem ShowRecentItemsMenu { get; set; }

		[Outlet]
		public NSMenuItem SelectHostMonitorMenuItem { get; set; }


		[Action ("DisplayCustomAboutBox:")]
		private void DisplayCustomAboutBox (NSObject sender)
		{

			// Objects and keys pair by index, so reordering either array mislabels the about
			// panel.
			NSDictionary options = NSDictionary.FromObjectsAndKeys (new object[] {
				new NSString (strings.BrandName + " " + strings.ProgramName),
				new NSString ("Version " + AppDelegate.GetAppVersion_Mac ()),
				new NSString ("")
			}, new object[] {
				new NSString ("ApplicationName"),
				new NSString ("ApplicationVersion"),
				new NSString ("Version")
			});

			Selector orderFrontAboutPanel = new Selector ("orderFrontStandardAboutPanelWithOptions:");
			// The 0.1 second delay schedules the call on the run loop rather than running it
			// inside this action.
			NSApplication.SharedApplication.PerformSelector (orderFrontAboutPanel, options, 0.1);
		}

		[Action ("ToggleRecentItemsViewAction:")]
		private void ToggleRecentItemsViewAction (NSObject sender)
		{
			Selector toggleMainWindow = new Selector ("toggleMainWindow");
			var appDelegate = (NSObject)NSApplication.SharedApplication.Delegate;
			// Checking RespondsToSelector first avoids sending toggleMainWindow to a delegate that
			// does not implement it.
			if (appDelegate.RespondsToSelector (toggleMainWindow)) {
				var returnedObject = (NSNumber)appDelegate.PerformSelector (toggleMainWindow);
			}
		}

		/// <summary>
		/// Disposes each non-null outlet and sets it to null, so a second call does nothing.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (SendKeystrokeMenuItem != null) {
				SendKeystrokeMenuItem.Dispose ();
				SendKeystrokeMenuItem = null;
			}

			if (ShortcutMenuMac != null) {
				ShortcutMenuMac.Dispose ();
				ShortcutMenuMac = null;
			}

			if (ShortcutMenuWindows != null) {
				ShortcutMenuWindows.Dispose ();
				ShortcutMenuWindows = null;
			}

			if (ShowRecentItemsMenu != null) {
				ShowRecentItemsMenu.Dispose ();
				ShowRecentItemsMenu = null;
			}
		}
	}
}
