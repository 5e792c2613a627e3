/*
 * Shows a progress sheet with a message, informative text and an optional cancel button over a
 * parent window. Property setters store values in fields and call UpdateUI, which copies them to
 * the outlets only when the window is available; WindowDidLoad calls UpdateUI again so values set
 * earlier appear. ShowModalDialog starts the sheet, and EndModalDialog or the cancel button ends
 * it. The registered callback then hides the sheet and raises DialogDismissed with the response
 * code.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using ObjCRuntime;
using CoreGraphics;
using Proxy.Mono.Mac.CommonControls;

namespace Proxy.Mono.Mac.CommonControls
{
	[Register("BusyMessageWindowController")]
	public class BusyMessageWindowController : NSWindowController 
	{
		#region Constructors
        /// <summary>
        /// The window the sheet is attached to in ShowModalDialog.
        /// </summary>
        private NSWindow parentWindow;
        private String captionText;
        private String messageText;
        private String informativeText;
        private Boolean allowCancel;

        // Call to load from the XIB/NIB file
        public BusyMessageWindowController (NSWindow ParentWindow) : base ("BusyMessageWindow")
        {
            parentWindow = ParentWindow;
            Initialize();
        }

		// Shared initialization code
		void Initialize ()
		{
            // Empty strings make the text fields start blank rather than receive null on the first
            // UpdateUI.
            messageText = "";
            informativeText = "";
            captionText = "";
		}
		#endregion

        #region - NSWindow overrides ------------------
        public override void WindowDidLoad()
        {
            base.WindowDidLoad();
            // Starts the spinner once the outlets are connected, then pushes any values stored
            // before loading.
            ProgressDisplay.StartAnimation(this);
            UpdateUI();
        }
        #endregion

        //strongly typed window accessor
		public new BusyMessageWindow Window {
			get {return (BusyMessageWindow)base.Window;}
		}

        public String MessageText
        {
            get { return messageText;}
            set { messageText = value; UpdateUI(); }
        }

        public String InformativeText
        {
            get { return informativeText;}
            set { informativeText = value; UpdateUI();}
        }

        public Boolean AllowCancel
        {
            get { return allowCancel;}
            set { allowCancel = value; UpdateUI();}
        }

        private void UpdateUI()
        {
            // Without a window the setters only store values, and WindowDidLoad applies them
            // later.
            if (Window != null)
            {
                Window.Title = captionText;
                InformativeTextDisplay.StringValue = informativeText;
                MessageDisplay.StringValue = messageText;
                // The cancel button is visible only when AllowCancel is true.
                CancelButton.Hidden = !allowCancel;
            }
        }

        public void ShowModalDialog()
        {
            // The selector string must match the Export name on OnDialogDismissed, or AppKit
            // cannot call back when the sheet ends.
            NSApplication.SharedApplication.BeginSheet(Window, parentWindow,
                                            this,
                                            new Selector("OnDialogDismissed:returnCode:contextInfo:"), 
                                            IntPtr.Zero);
        }

        public void EndModalDialog()
        {
            // Ends with the Abort code (-1001), so listeners can tell a closing from code apart
            // from the cancel button's code 0.
            NSApplication.SharedApplication.EndSheet(Window, (int)NSModalResponse.NSModalResponseAbort);
        }

        /// <summary>
        /// These values mirror AppKit's modal response codes, so the int passed to the callback
        /// casts straight back to a member.
        /// </summary>
        public enum NSModalResponse
        {
            NSModalResponseStop = -1000,
            NSModalResponseAbort = -1001,
            NSModalResponseContinue = -1002,
            NSModalResponseOK = 1,
            NSModalResponseCancel = 0
        }

        [Export("OnDialogDismissed:returnCode:contextInfo:")]
        private void OnDialogDismissed(NSWindow Sheet, int ReturnCode, IntPtr ContextInfo)
        {
            // Ending a sheet does not take it off screen, so it is ordered out here before
            // listeners are told.
            this.Window.OrderOut(this);
            NotifyDialogDismissed((NSModalResponse)ReturnCode);
        }

        public event EventHandler<NSModalResponse> DialogDismissed;

        private void NotifyDialogDismissed(NSModalResponse ReturnCode)
        {
            // Skips raising the event when there are no subscribers.
            if (DialogDismissed != null)
            {
                DialogDismissed(this, ReturnCode);
            }
        }

        #region Action Handlers
        [Action("CancelAction:")]
		void CancelAction (NSObject sender)
		{
            // Cancel ends the sheet with code 0, which arrives in DialogDismissed as
            // NSModalResponseCancel.
            NSApplication.SharedApplication.EndSheet(Window, (int)NSModalResponse.NSModalResponseCancel);
        }
        #endregion

        #region Outlet Properties
		[Outlet]
		NSButton CancelButton
		{
			get;
			set;
		}

        [Outlet]
        NSTextField InformativeTextDisplay
        {
            get;
            set;
        }

        [Outlet]
        NSTextField MessageDisplay
        {
            get;
            set;
        }

        [Outlet]
        NSProgressIndicator ProgressDisplay
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Disposes each connected outlet wrapper and nulls the property so it is not released
        /// twice.
        /// </summary>
        private void ReleaseDesignerOutlets()
		{
		    if ( InformativeTextDisplay != null )
		    {
		        InformativeTextDisplay.Dispose();
		        InformativeTextDisplay = null;
		    }

		    if ( MessageDisplay != null )
		    {
		        MessageDisplay.Dispose();
		        MessageDisplay = null;
		    }

		    if ( ProgressDisplay != null )
		    {
		        ProgressDisplay.Dispose();
		        ProgressDisplay = null;
		    }

		    if ( CancelButton != null )
		    {
		        CancelButton.Dispose();
		        CancelButton = null;
		    }
		}
	}
}
