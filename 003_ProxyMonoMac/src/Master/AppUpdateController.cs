/*
 * Shows an update window that downloads an update file from a URL into the user's Downloads
 * folder, opens it with the system, and then marks the app to close. AwakeFromNib attaches the web
 * client's events and starts DoDownload. Progress and completion events arrive off the main thread
 * and are passed back with BeginInvokeOnMainThread before they touch the progress bar and label.
 * The state field, set as each step runs, decides what the Cancel button does: cancel a download,
 * close the window, or ignore repeat presses. CloseUpdateUI detaches the client, ends the modal
 * session and closes the window.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;

using Foundation;
using AppKit;
using ObjCRuntime;

using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Mac.Master
{
    [Register("AppUpdateController")]
    public class AppUpdateController : NSWindowController
    {
        const ulong FlagLogMacMaster = 0x200000;

        /// <summary>
        /// The progress bar runs from 0 to 100: downloading fills it up to 80, and opening the
        /// downloaded file is shown at 90.
        /// </summary>
        const double DOWNLOAD_PART = 80.0;
        const double MOUNT_PART = 90.0;
        const double UPDATE_PART = 95.0;

        /// <summary>
        /// NONE holds until DoDownload starts; in ERROR and FINISHED the Cancel button closes the
        /// window.
        /// </summary>
        enum State { NONE, DOWNLOADING, UPDATING, FINISHED, ERROR };

        UpdateWebClient client = new UpdateWebClient();
        State state;
        /// <summary>
        /// Set on the first user cancel; later presses return early, and the completion handler
        /// reports Cancelled whenever it is set, whatever else the download ended with.
        /// </summary>
        bool doCancel;

        /// <summary>
        /// Full local path chosen by GetDownloadFilePath; DoUpdate opens this same path.
        /// </summary>
        string downloadFile;
        string volumePath;

        InstanceLogger instanceLogger;

        /// <summary>
        /// .NET's WebClient.CancelAsync leaves a response that is being read running to its end;
        /// closing the response as well ends the download at once.
        /// </summary>
        class UpdateWebClient : WebClient
        {
            WebResponse response;

            /// <summary>
            /// Keeps the response of the async request so CancelAsync can close it.
            /// </summary>
            protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
            {
                return response = base.GetWebResponse(request, result);
            }

            /// <summary>
            /// This hides the base method rather than overriding it, so the response is closed only
            /// when the call goes through an UpdateWebClient reference, as the client field is.
            /// </summary>
            public new void CancelAsync()
            {
                base.CancelAsync();
                // Null before any response has arrived, in which case only the base cancel runs.
                response?.Close();
            }
        }

        #region Constructors

        // Called when created from unmanaged code
        public AppUpdateController(NativeHandle handle) : base(handle) { }
        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public AppUpdateController(NSCoder coder) : base(coder) { }
        /// <summary>
        /// Loads the window from the AppUpdate nib; the download itself starts in AwakeFromNib.
        /// </summary>
        public AppUpdateController(string appBlobURL, string originalURLString) : base("AppUpdate") 
        {
            Log.WriteInfo(FlagLogMacMaster, "AppUpdateController Called: {0}", appBlobURL);

            this.AppBlobURL = appBlobURL;
            this.OriginalURLString = originalURLString;

            this.CloseApp = false;
        }

        #endregion
        
        new public AppUpdate Window
        {
            get { return (AppUpdate)base.Window; }
        }

        private string AppBlobURL {get; set;}
        private string OriginalURLString {get; set;}
        public bool CloseApp { get; private set; }

        InstanceLogger Log
        {
            get {
                // Created on first use, so the logger exists whichever constructor built the
                // controller.
                if (instanceLogger == null) instanceLogger = new InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }

        [Outlet]
        AppKit.NSButton btnCancel { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator progressUpdate { get; set; }

        [Outlet]
        AppKit.NSTextField txtUpdate { get; set; }

        /// <summary>
        /// Disposes each connected outlet and sets it to null, so a repeated call skips it.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (btnCancel != null)
            {
                btnCancel.Dispose();
                btnCancel = null;
            }

            if (progressUpdate != null)
            {
                progressUpdate.Dispose();
                progressUpdate = null;
            }

            if (txtUpdate != null)
            {
                txtUpdate.Dispose();
                txtUpdate = null;
            }
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            doCancel = false;

            // Handlers are attached before DoDownload, so no progress or completion event can be
            // missed.
            btnCancel.Activated += OnCancel;

            progressUpdate.MinValue = 0.0;
            progressUpdate.MaxValue = 100.0;
            progressUpdate.Indeterminate = false;

            client.DownloadProgressChanged += Client_DownloadProgressChanged;
            client.DownloadFileCompleted += Client_DownloadFileCompleted;

            DoDownload();
        }

        private void DoDownload()
        {
            Log.WriteInfo(FlagLogMacMaster, "DoDownload Got URL: {0}", AppBlobURL);

            // With no URL the window shows the error and the state becomes ERROR, so the button,
            // now labelled Close, closes the window.
            if (AppBlobURL == null)
            {
                ReportError("Wrong update URL.");
                return;
            }

            state = State.DOWNLOADING;
            ReportProgress(0, "Preparing download.");

            var path = new NSUrl(AppBlobURL);
            // The last path segment of the URL becomes the local file name; for example, a URL
            // ending in /Update.dmg is saved as Update.dmg.
            string fileName = path.LastPathComponent;

            if (fileName == null)
            {
                ReportError("Download failed. Error: malformed URL");
                return;
            }
            
            string downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Creates ~/Downloads if it is missing; an existing directory is left as it is.
            Directory.CreateDirectory(downloadDir);

            downloadFile = GetDownloadFilePath(downloadDir, fileName);
            if (downloadFile == null)
            {
                ReportError("Download failed. Error: Can't create download file");
                return;
            }

            // Uri parsing errors and errors raised while starting the download land here; errors
            // during the transfer arrive in Client_DownloadFileCompleted instead.
            try
            {
                client.DownloadFileAsync(new Uri(AppBlobURL), downloadFile, null);
                ReportProgress(0, "Download started.");
            }
            catch (Exception ex)
            {
                ReportError(String.Format("Download failed: {0}", ex.Message));
            }
        }

        private void DoUpdate()
        {
            Log.WriteInfo(FlagLogMacMaster, "DoUpdate Got file: {0}", downloadFile);

            state = State.UPDATING;
            ReportProgress(MOUNT_PART, String.Format("Opening downloaded update image: {0}.", downloadFile));

            bool openSuccess = NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("file://" + downloadFile));

            if (openSuccess)
            {
                ReportSuccess("Running update. Application will now exit.");
                return;
            }
            
            ReportError(String.Format("Error launching {0}", downloadFile));
        }

        private void ReportProgress(double value, string message)
        {
            progressUpdate.DoubleValue = value;
            txtUpdate.StringValue = message;
        }

        private void ReportSuccess(string message)
        {
            Log.WriteInfo(FlagLogMacMaster, "ReportSuccess Success: {0}", message);

            state = State.FINISHED;
            progressUpdate.DoubleValue = 100.0;
            txtUpdate.StringValue = message;
            // CloseApp becomes true only here, after the downloaded file was opened.
            CloseApp = true;

            // Pauses one second with the final message shown before the window closes.
            System.Threading.Thread.Sleep(1000);
            CloseUpdateUI();
        }

        private void ReportError(string error)
        {
            Log.WriteError(FlagLogMacMaster, "ReportError Error: {0}", error);

            state = State.ERROR;
            txtUpdate.StringValue = error;
            // The new title matches OnCancel, which closes the window when the state is ERROR.
            btnCancel.Title = "Close";
        }

        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            BeginInvokeOnMainThread(() =>
            {
                // doCancel is checked along with Cancelled because closing the response may end
                // the download with an error instead; either way a user cancel reports Cancelled
                // and leaves the state at ERROR.
                if (e.Cancelled || doCancel)
                {
                    ReportError("Cancelled.");
                    return;
                }
                else if (e.Error != null)
                {
                    ReportError(string.Format("Download failed: {0}", e.Error.Message));
                    return;
                }
                else
                {
                    DoUpdate();
                }
            });
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            BeginInvokeOnMainThread(() =>
            {
                // The result is a percentage scaled by 0.80 into the 0 to 80 download band: for
                // 2,000,000 bytes in total and 500,000 received, numberTickets is 20,000, 500,000
                // / 20,000 = 25, and 25 * 0.80 gives 20, with the label showing 488.3KB of
                // 1953.1KB.
                double numberTickets = ((double)e.TotalBytesToReceive / 100);
                double ticket = (double)(e.BytesReceived / numberTickets) * 0.80;
                ReportProgress(ticket, String.Format("Downloading: {0:F1}KB of {1:F1}KB.", (float)(e.BytesReceived) / 1024, (float)(e.TotalBytesToReceive) / 1024));
            });
        }

        private void OnCancel(object sender, EventArgs e)
        {
            Log.WriteInfo(FlagLogMacMaster, "Cancel Called by User");

            // In these states the later checks start no further work.
            if (state == State.ERROR || state == State.FINISHED || state == State.NONE)
            {
                CloseUpdateUI();
            }

            if (doCancel == true)
            {
                return;
            }

            doCancel = true;

            // Cancelling a download only asks the client to stop; the window stays open until the
            // completion handler reports Cancelled, and a later press closes it.
            if (state == State.DOWNLOADING)
            {
                client.CancelAsync();
                return;
            }
            
            if (state == State.UPDATING)
            {
                CloseUpdateUI();
            }
        }

        private void CloseUpdateUI()
        {
            // Handlers are detached before the client is disposed, so it raises no further events
            // into this controller.
            client.DownloadProgressChanged -= Client_DownloadProgressChanged;
            client.DownloadFileCompleted -= Client_DownloadFileCompleted;
            client.Dispose();

            NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(this, "NSWorkspaceDidMountNotification", null);
            
            // Ends the application's current modal session before the window closes.
            NSApplication.SharedApplication.StopModal();

            this.Window.Close();
        }

        /// <summary>
        /// Returns the plain name if no such file exists, otherwise tries name-2 through name-99
        /// with the extension kept, for example Update.dmg, then Update-2.dmg; if all are taken it
        /// returns null and DoDownload reports an error.
        /// </summary>
        private string GetDownloadFilePath(string downloadDir, string appFileName)
        {

            string downloadFile = Path.Combine(downloadDir, appFileName);

            if (!File.Exists(downloadFile))
            {
                return downloadFile;
            }
            
            string appFileNameBase = Path.GetFileNameWithoutExtension(appFileName);
            string appFileNameExt  = Path.GetExtension(appFileName);
            
            for (int i = 2; i < 100; ++i)
            {
                downloadFile = Path.Combine(downloadDir, String.Format("{0}-{1}{2}", appFileNameBase, i, appFileNameExt));
                if (!File.Exists(downloadFile))
                {
                    return downloadFile;
                }
            }
            
            return null;
        }
    }
}
