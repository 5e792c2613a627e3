/*
 * Shows a credentials prompt as a sheet over a parent window and reports how it was closed.
 * Callers set Username, Password, Message and SavePermanently, then call ShowModalDialog; loading
 * the window runs WindowDidLoad, which copies those fields into the controls. Continue copies the
 * controls back into the fields before ending the sheet, while Cancel copies nothing. In both
 * cases AppKit then calls OnDialogDismissed, which hides the sheet and raises DialogDismissed with
 * the return code.
 */
using System;

using Foundation;
using AppKit;
using ObjCRuntime;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Mac.CommonControls
{
	[Register ("CredentialsDialogController")]
	public partial class CredentialsDialogController : NSWindowController 
	{
		private NSWindow parentWindow;
		private string username;
		private string password;
		private string message;
		private bool savePermanently;
		private InstanceLogger Log;
		
		/// <summary>
		/// The button actions pass these codes to EndSheet, and OnDialogDismissed casts the int
		/// return code back to this type; only Continue and Cancel are sent here.
		/// </summary>
		public enum NSModalResponse : int
		{
			NSModalResponseStop = -1000,
			NSModalResponseAbort = -1001,
			NSModalResponseContinue = -1002,
			NSModalResponseOK = 1,
			NSModalResponseCancel = 0,
		}
		
		public event EventHandler<NSModalResponse> DialogDismissed;
		
		#region Constructors
		
		// Called when created from unmanaged code
		public CredentialsDialogController (NativeHandle handle) : base (handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public CredentialsDialogController (NSCoder coder) : base (coder)
		{
			Initialize();
		}
		
		// Call to load from the XIB/NIB file
		public CredentialsDialogController (NSWindow ParentWindow) : base ("CredentialsDialog")
		{
			Initialize();
			// This is assigned after Initialize, which resets parentWindow to null; swapping the
			// two lines would lose the parent.
			parentWindow = ParentWindow;
		}
		
		// Shared initialization code
		void Initialize ()
		{
			Log = new InstanceLogger (Debug.Log, this);
			parentWindow = null;
		}
		
		#endregion
		
		//strongly typed window accessor
		public new CredentialsDialog Window {
			get {
				return (CredentialsDialog)base.Window;
			}
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			// Use: Set the button bezel style
			ContinueButton.BezelStyle = NSBezelStyle.Rounded;
			CancelButton.BezelStyle = NSBezelStyle.Rounded;
		}

		public void ShowModalDialog()
		{
			Log.WriteInfo ("ShowModalDialog");
			
			// Reading Window loads the NIB and runs WindowDidLoad, so the properties must be set
			// before this call. The selector names the exported OnDialogDismissed, which AppKit
			// calls after EndSheet.
			NSApplication.SharedApplication.BeginSheet(Window, parentWindow, this, new Selector("OnDialogDismissed:returnCode:contextInfo:"), IntPtr.Zero);

			this.Window.DefaultButtonCell = this.ContinueButton.Cell;
		}


		#pragma warning disable CS9107 // Parameter is captured into the state of the enclosing type and its value is also passed to the base constructor. The value might be captured by the base class as well.
		[Export("OnDialogDismissed:returnCode:contextInfo:")]
		private void OnDialogDismissed(NSWindow Sheet, Int32 ReturnCode, IntPtr ContextInfo)
		{
			Log.WriteInfo ("OnDialogDismissed");
			// Ending a sheet does not take it off screen, so it is ordered out before listeners
			// run.
			Window.OrderOut(this);
			NotifyDialogDismissed((NSModalResponse)ReturnCode);
		}
		#pragma warning restore CS9107 // Parameter is captured into the state of the enclosing type and its value is also passed to the base constructor. The value might be captured by the base class as well.


		[Action("CancelAction:")]
		void CancelAction(NSObject sender)
		{
			// The fields are left unchanged, so after a cancel the properties still hold what the
			// caller set.
			NSApplication.SharedApplication.EndSheet(this.Window, (IntPtr)NSModalResponse.NSModalResponseCancel);
		}
		
		[Action("ContinueAction:")]
		void ContinueAction(NSObject sender)
		{
			Log.WriteInfo ("ContinueAction");
			// The fields are filled before EndSheet because EndSheet leads to DialogDismissed,
			// whose handlers read these values.
			username = UsernameEntry.StringValue;
			password = PasswordEntry.StringValue;
			savePermanently = SavePermanentlyEntry.State == NSCellStateValue.On;

			Log.WriteInfo ("ContinueAction - EndSheet");
			NSApplication.SharedApplication.EndSheet(this.Window, (IntPtr)NSModalResponse.NSModalResponseContinue);
			Log.WriteInfo ("ContinueAction - EndSheet done");
		}
		
		public override void WindowDidLoad()
		{
			base.WindowDidLoad();
			
			UsernameEntry.StringValue = username ?? "";
			PasswordEntry.StringValue = password ?? "";
			MessageDisplay.StringValue = Message ?? "";
			
			// A null username also passes this check, so focus moves to the password field unless
			// the username is exactly empty.
			if (username != "")
				PasswordEntry.BecomeFirstResponder();

			SavePermanentlyEntry.State = savePermanently ? NSCellStateValue.On : NSCellStateValue.Off;
		}

		
		#region Properties
		
		public string Username
		{
			get { return username; }
			set { username = value; }
		}
		
		public string Password
		{
			get { return password; }
			set { password = value; }
		}
		
		public string Message
		{
			get { return message; }
			set { message = value; }
		}
		
		public bool SavePermanently
		{
			get { return savePermanently; }
			set { savePermanently = value; }
		}
		
		#endregion
		
		#region Custom Event Handlers

		private void NotifyDialogDismissed (NSModalResponse ReturnCode)
		{
			DialogDismissed?.Invoke(this, ReturnCode);
		}
		
		#endregion
	}
}
