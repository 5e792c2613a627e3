/*
 * A window that turns off all of the system's symbolic hot keys only while it is the key window
 * and has input control. Gaining or losing key status and calls to HasInputControl each set a flag
 * and then call UpdateKeyCapturingState. That method pushes or pops the Carbon hot-key mode and
 * reports the combined state to MainMenu. Closing the window also pops the mode.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using ObjCRuntime;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace Proxy.Mono.Mac.Master
{
	[Register ("RemoteControlConnectionWindow")]
	public class RemoteControlConnectionWindow : NSWindow
	{
		Proxy.Mono.Utility.PrxLog.InstanceLogger log;
		/// <summary>
		/// Holds the token returned by the push; Zero means no mode is pushed. This keeps each push
		/// matched by exactly one pop.
		/// </summary>
		IntPtr symbolicHotKeyToken = IntPtr.Zero;
		bool hasInputControl = false;
		bool hasFocus = false;

		#region Constructors

		// Called when created from unmanaged code
		public RemoteControlConnectionWindow (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public RemoteControlConnectionWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		void Initialize ()
		{
			log = new Proxy.Mono.Utility.PrxLog.InstanceLogger (Debug.Log, this);
			symbolicHotKeyToken = IntPtr.Zero;
			hasInputControl = false;
			hasFocus = false;
			this.AcceptsMouseMovedEvents = true;
			this.WillClose += RemoteControlConnectionWindow_WillClose;
		}
		#endregion

		public override void BecomeKeyWindow ()
		{
			log.WriteInfo (2097152ul, nameof(BecomeKeyWindow));
			base.BecomeKeyWindow ();
			// The flag is set before the state is worked out again, so the check sees the new
			// focus.
			this.hasFocus = true;
			UpdateKeyCapturingState ();
		}

		public override void ResignKeyWindow ()
		{
			log.WriteInfo (2097152ul, nameof(ResignKeyWindow));
			base.ResignKeyWindow ();
			this.hasFocus = false;
			UpdateKeyCapturingState ();
		}

		public void HasInputControl (bool HasControl)
		{
			this.hasInputControl = HasControl;
			UpdateKeyCapturingState ();
		}

		void RemoteControlConnectionWindow_WillClose (object sender, EventArgs e)
		{
			// Restores the hot keys if the window closes while it still holds the pushed mode.
			PopSymbolicHotKeyMode ();
		}
		
		void UpdateKeyCapturingState ()
		{
			// Both flags are needed; for example, focus without input control pops the mode and
			// reports false.
			if (this.hasFocus && this.hasInputControl) {
				PushSymbolicHotKeyMode ();
				NotifyRCHasFocusAndInput (true);
			} else {
				PopSymbolicHotKeyMode ();
				NotifyRCHasFocusAndInput (false);
			}
		}

		void PushSymbolicHotKeyMode ()
		{
			// Stops a second push when the state is worked out again, which would leave the
			// earlier token never popped.
			if (this.symbolicHotKeyToken == IntPtr.Zero) {
				this.symbolicHotKeyToken = Carbon.PushSymbolicHotKeyMode (Carbon.HIHotKeyMode.HIHotKeyModeAllDisabled);
			}
		}
		void PopSymbolicHotKeyMode ()
		{
			if (this.symbolicHotKeyToken != IntPtr.Zero) {
				Carbon.PopSymbolicHotKeyMode (symbolicHotKeyToken);
				this.symbolicHotKeyToken = IntPtr.Zero;
			}
		}

		void NotifyRCHasFocusAndInput (bool hasFocusAndInput)
		{
			MainMenu.NotifyOneOfRCWindowsHasFocusAndInput (hasFocusAndInput);
		}
	
		void ReleaseDesignerOutlets ()
		{
		}
	}
}
