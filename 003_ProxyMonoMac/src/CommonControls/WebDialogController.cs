/*
 * Runs a web sign-in page inside a sheet and captures a sign-on cookie from it. The three-argument
 * constructor stores the parent window, the sign-on URLs and cookie name, and a desired web view
 * size. WindowDidLoad lays out the views, loads the sign-on URL and subscribes to two
 * load-completion events. When either event reports the completion URL, the matching cookie is
 * read from shared storage into AuthResult and the sheet is ended. ShowModalDialog starts the
 * sheet, and the dismissal callback unhooks the handlers, hides the window and raises
 * DialogDismissed.
 */
using Foundation;
using System;

using AppKit;
using CoreGraphics;
using ObjCRuntime;
using WebKit;

namespace Proxy.Mono.Mac.CommonControls
{
    /// <summary>
    /// The cookie is only accepted when its domain equals the host of PIMSignonURL, so both URLs
    /// and the name must be set before the window loads.
    /// </summary>
    public class PIMAuthDialogProperties
    {
        public PIMAuthDialogProperties(NSUrl signonUrl, NSUrl signonCompletedUrl, string PIMCookieName)
        {
            PIMSignonURL = signonUrl;
            PIMSignonCompleteURL = signonCompletedUrl;
            PIMSignonCookieName = PIMCookieName;
        }

        public NSUrl PIMSignonURL { get; set; }

        public NSUrl PIMSignonCompleteURL { get; set; }

        public string PIMSignonCookieName { get; set; }
    }

    public class PIMAuthDialogResult
    {
        public PIMAuthDialogResult()
        {
            // Failure is the default, and only a found, non-empty cookie sets Success to true.
            Success = false;
        }

        public bool Success { get; set; }

        public string PIMSignonCookieValue { get; set; }
    }


    [Register("WebDialogController")]
    public class WebDialogController : NSWindowController
    {
        NSWindow parentWindow;
        PIMAuthDialogProperties authProperties;
        PIMAuthDialogResult authResult;
        /// <summary>
        /// The response reported through DialogDismissed: it starts as Cancel and becomes Continue
        /// once the completion URL is reached.
        /// </summary>
        CredentialsDialogController.NSModalResponse returnCode;
        CGSize desiredSize;
        public event EventHandler<CredentialsDialogController.NSModalResponse> DialogDismissed;

        // Called when created from unmanaged code
        public WebDialogController(NativeHandle handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public WebDialogController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        /// <summary>
        /// Initialize runs before the arguments are stored because it resets parentWindow and
        /// desiredSize, which would otherwise wipe them.
        /// </summary>
        public WebDialogController(NSWindow ParentWindow, PIMAuthDialogProperties AuthProperties, CGSize DesiredSize) : base("WebDialog")
        {
            Initialize();

            parentWindow = ParentWindow;
            authProperties = AuthProperties;
            desiredSize = DesiredSize;
        }

        // Shared initialization code
        public override void AwakeFromNib()
        {
            base.AwakeFromNib();
        }

        //strongly typed window accessor
        public new WebDialog Window
        {
            get { return (WebDialog)base.Window; }
        }

        void Initialize()
        {
            returnCode = CredentialsDialogController.NSModalResponse.NSModalResponseCancel;
            parentWindow = null;
            desiredSize = new CGSize();
        }

        public override void WindowDidLoad()
        {
            base.WindowDidLoad();

            // resize the window per our desired size
            if (desiredSize.Width > 0)
            {
                var win = Window;
                win.SetFrame(
                    new CGRect(win.Frame.X, win.Frame.Y,
                        desiredSize.Width, desiredSize.Height + 52),
                    true
                    );

                // size the web view and place it above the cancel button
                webView.SetFrameSize(
                    new CGSize(
                        desiredSize.Width,
                        desiredSize.Height
                        )
                    );
                webView.SetFrameOrigin(
                    new CGPoint(0, 34)
                    );


                // center the cancel button horizontally
                cancelBtn.SetFrameOrigin(
                    new CGPoint(
                        desiredSize.Width / 2 - cancelBtn.Frame.Width / 2,
                        2
                        )
                    );
            }

            cancelBtn.Activated += CancelBtn_Activated;

            // Both load events below test for the completion URL, so whichever fires first ends
            // the dialog.
            webView.MainFrame.LoadRequest(
                new NSUrlRequest(authProperties.PIMSignonURL)
                );

            webView.OnFinishedLoading += WebView_OnFinishedLoading;
            webView.FinishedLoad += WebView_FinishedLoad;
        }

        private void WebView_OnFinishedLoading(object sender, WebResourceCompletedEventArgs e)
        {
            // Null-conditional checks skip loads that carry no request URL.
            if (e?.DataSource?.Request?.Url != null &&
                SameUrl(e.DataSource.Request.Url, authProperties.PIMSignonCompleteURL))
            {
                ExtractPIMCookieAndFinish();
            }
        }

        private void WebView_FinishedLoad(object sender, WebFrameEventArgs e)
        {
            if (e?.ForFrame?.DataSource?.Request?.Url != null &&
                SameUrl(e.ForFrame.DataSource.Request.Url, authProperties.PIMSignonCompleteURL))
            {
                ExtractPIMCookieAndFinish();
            }
        }

        private void ExtractPIMCookieAndFinish()
        {
            string cookieValue = null;

            // search in the shared cookie storage
            NSHttpCookieStorage cookieStorage = NSHttpCookieStorage.SharedStorage;

            // Takes the first cookie whose name matches and whose domain string equals the sign-on
            // host exactly.
            foreach (var cookie in cookieStorage.Cookies)
            {
                if (cookie.Name == authProperties.PIMSignonCookieName &&
                    cookie.Domain == authProperties.PIMSignonURL.Host)
                {
                    cookieValue = cookie.Value;
                    break;
                }
            }

            // if found, unescape the value and keep it as the dialog result
            if (!String.IsNullOrEmpty(cookieValue))
            {
                // unescape the value
                if (cookieValue.Contains("%3D", StringComparison.OrdinalIgnoreCase))
                {
                    cookieValue = Uri.UnescapeDataString(cookieValue);
                }

                // set the result value of the dialog
                authResult = new PIMAuthDialogResult()
                {
                    Success = true,
                    PIMSignonCookieValue = cookieValue
                };
            }

            // set the return code and close the dialog
            returnCode = CredentialsDialogController.NSModalResponse.NSModalResponseContinue;
            NSApplication.SharedApplication.EndSheet(Window, (int)CredentialsDialogController.NSModalResponse.NSModalResponseOK);
        }

        private bool SameUrl(NSUrl url1, NSUrl url2)
        {
            // use System.Uri to figure out if these are the same
            Uri u1, u2;

            // Trimming a trailing slash lets ".../done/" match ".../done". The compare covers
            // host, port, path and query without case; scheme and fragment are ignored.
            u1 = new Uri(url1.AbsoluteUrl.ToString().TrimEnd('/'));
            u2 = new Uri(url2.AbsoluteUrl.ToString().TrimEnd('/'));

            return Uri.Compare(u1, u2, UriComponents.HostAndPort | UriComponents.PathAndQuery, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public void ShowModalDialog()
        {
            // sheets run asynchronously, so need to get a callback when done
            NSApplication.SharedApplication.BeginSheet(Window, parentWindow, this, new ObjCRuntime.Selector("OnDialogDismissed:returnCode:contextInfo:"), IntPtr.Zero);
        }

        /// <summary>
        /// The ReturnCode argument is not used; the event carries the returnCode field set by
        /// whichever path ended the sheet.
        /// </summary>
        [Export("OnDialogDismissed:returnCode:contextInfo:")]
        private void OnDialogDismissed(NSWindow Sheet, int ReturnCode, IntPtr ContextInfo)
        {
            // cleanup to make sure this closes
            webView.OnFinishedLoading -= WebView_OnFinishedLoading;
            webView.FinishedLoad -= WebView_FinishedLoad;
            // Unhooking before hiding stops a late load event from ending a sheet that has already
            // closed.
            Window.OrderOut(this);

            // handle some state cleanup for our caller
            DialogDismissed?.Invoke(this, returnCode);
        }

        /// <summary>
        /// Sets Cancel before ending the sheet so that OnDialogDismissed reports it.
        /// </summary>
        private void CancelBtn_Activated(object sender, EventArgs e)
        {
            returnCode = CredentialsDialogController.NSModalResponse.NSModalResponseCancel;
            NSApplication.SharedApplication.EndSheet(Window, (int)CredentialsDialogController.NSModalResponse.NSModalResponseCancel);
        }

        /// <summary>
        /// Stays null unless a non-empty cookie was found.
        /// </summary>
        public PIMAuthDialogResult AuthResult
        {
            get { return authResult; }
        }

        [Outlet]
        NSButton cancelBtn { get; set; }

        [Outlet]
        WebView webView { get; set; }

        /// <summary>
        /// Each outlet that is set is disposed and cleared, so a second call does nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (webView != null)
            {
                webView.Dispose();
                webView = null;
            }

            if (cancelBtn != null)
            {
                cancelBtn.Dispose();
                cancelBtn = null;
            }
        }
    }
}
