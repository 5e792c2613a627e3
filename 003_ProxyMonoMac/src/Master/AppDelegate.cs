using AppKit;
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Utility.PrxLog; 

namespace Proxy.Mono.Mac.Master
{
	/// <summary>
	/// The Register name exposes this class to the Objective-C runtime, so the application's main
	/// nib or startup code can instantiate it by that name.
	/// </summary>
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Set by HandleGetURLEvent and read in DidFinishLaunching to decide whether the main
		/// window starts hidden.
		/// </summary>
		private bool launchedViaUrl = false;
		private MainWindowController mainWindowController;
		private InstanceLogger instanceLogger = null;
		/// <summary>
		/// Creates the logger on first use, so the constructor can already log through it.
		/// </summary>
		private InstanceLogger Log
		{
				get { 
					if (instanceLogger == null)
						instanceLogger = new InstanceLogger (Debug.Log, this);
					return instanceLogger;
				}
		}

		public AppDelegate ()
		{
			Log.WriteError ("AppDelegate Created. App Version: {0}, App Path: {1}. OSX Version: {2}", GetAppVersion().ToString(), GetAppPath() ?? "?", NSProcessInfo.ProcessInfo.OperatingSystemVersionString);
		}

		public override void DidFinishLaunching (Foundation.NSNotification notification)
		{
			Debug.Log.WriteInfo(Log_Levels.ll_AppGeneral, "DidFinishLaunching Called");			

			mainWindowController = new MainWindowController();

			// A URL launch delivers the GetURL Apple event before DidFinishLaunching, so the flag
			// is already set here and the window stays hidden.
			if (launchedViaUrl)
				mainWindowController.Window.OrderOut(this);
			else
				mainWindowController.Window.MakeKeyAndOrderFront(this);

			// The selector strings must match the Export names of the handler methods below; these
			// notifications are posted on the workspace notification center, not the default
			// center.
			NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver (this, new ObjCRuntime.Selector("receiveSleepNote:"), new NSString("NSWorkspaceWillSleepNotification"), null);
			NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver (this, new ObjCRuntime.Selector("receiveScreenSleepNote:"), new NSString("NSWorkspaceScreensDidSleepNotification"), null);
			NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver (this, new ObjCRuntime.Selector("receiveWakeNote:"), new NSString("NSWorkspaceDidWakeNotification"), null);


			// Handles a start with "from_instance" and "url" arguments, which bypasses the Apple
			// event path.
			LaunchSessionFromCommandLine(Environment.GetCommandLineArgs());
		}

		public override void WillTerminate(Foundation.NSNotification notification)
		{
			Log.WriteInfo(Log_Levels.ll_AppGeneral, "WillTerminate Called");			
			Log.WriteInfo("Logging shutting down.");
			// Logging is shut down last, after the two shutdown messages have been written.
			MainClass.ShutdownLogging();
		}

		/// <summary>
		/// Exported so Objective-C callers can query the window; it relies on mainWindowController,
		/// which is only assigned in DidFinishLaunching.
		/// </summary>
		[Export("isMainWindowPresent")]
		public NSNumber IsMainWindowPresent()
		{
			return NSNumber.FromBoolean(mainWindowController.Window.IsVisible);
		}

		[Export("toggleMainWindow")]
		public NSNumber ToggleMainWindow()
		{
			bool presentAfterToggle;
			if (mainWindowController.Window.IsVisible)
			{
				mainWindowController.Window.OrderOut(this);
				presentAfterToggle = false;
			}
			else
			{
				mainWindowController.Window.OrderFront(this);
				presentAfterToggle = true;
			}
			
			return NSNumber.FromBoolean(presentAfterToggle);
		}

		[Export("receiveSleepNote:")]
		public void receiveSleepNote (NSNotification note)
		{
			Log.WriteInfo(Log_Levels.ll_AppGeneral, "receiveSleepNote System is going to Sleep mode");
			// A system sleep suspends sessions; a screen-only sleep is just logged.
			RemoteControlSessionManager.Instance.SystemSuspend();
		}

		[Export("receiveScreenSleepNote:")]
		public void receiveScreenSleepNote (NSNotification note)
		{
			Log.WriteInfo(Log_Levels.ll_AppGeneral, "receiveScreenSleepNote Screen is going to Sleep mode");
		}

		[Export("receiveWakeNote:")]
		public void receiveWakeNote (NSNotification note)
		{
			Log.WriteInfo(Log_Levels.ll_AppGeneral, "receiveWakeNote System wakes up");
			RemoteControlSessionManager.Instance.SystemAwake();
		}

		public override void WillFinishLaunching(Foundation.NSNotification notification)
		{
			Debug.Log.WriteInfo(Log_Levels.ll_AppGeneral, "WillFinishLaunching Called");

			//Subscribing to events from out side of application using apple core events
			ObjCRuntime.Selector handleGetUrlSelector = new ObjCRuntime.Selector ("handleGetURLEvent:withReplyEvent:");
			// The handler is installed here rather than in DidFinishLaunching so that it also
			// receives the URL that launched the app.
			NSAppleEventManager.SharedAppleEventManager.SetEventHandler (this, handleGetUrlSelector, AEEventClass.Internet, AEEventID.GetUrl);

		}

		[Export("handleGetURLEvent:withReplyEvent:")] 
		public void HandleGetURLEvent(NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvt)
		{
			Debug.Log.WriteInfo(Log_Levels.ll_AppGeneral, "HandleGetURLEvent Called");

			// Apple event descriptor items are indexed from 1, so the loop runs from 1 through
			// NumberOfItems inclusive.
			for (int i=1; i<=evt.NumberOfItems; i++)
			{				
				NSAppleEventDescriptor item = evt.DescriptorAtIndex(i);
				if (item != null &&
					item.StringValue != null &&
					item.StringValue.StartsWith("proxyremotecontrol://", StringComparison.OrdinalIgnoreCase))
				{
					NSUrl url = new NSUrl(item.StringValue);
					Debug.Log.WriteInfo(Log_Levels.ll_AppGeneral, "HandleGetURLEvent Got URL: {0}", url.AbsoluteUrl);

					try
					{
						string urlStr = url.AbsoluteString;
						
						Uri connectionUrl = new Uri(urlStr);

						// A true result means the user accepted an upgrade and the updater asked
						// to close the app, so no session is created.
						if (CheckForUpdate(connectionUrl, urlStr))
						{
							NSApplication.SharedApplication.Terminate(this);
							return;
						}

						RemoteControlSessionManager.Instance.CreateOrFind(connectionUrl);
					}
					catch(UriFormatException ex)
					{
						// A malformed URI is only logged; the user sees no alert.
						Log.WriteError(Log_Levels.ll_AppGeneral, "HandleGetURLEvent Exception: {0}, URL: {1}.", ex.Message, url.AbsoluteString);
					}
					//something went wrong with URL
					catch (Exception ex)
					{
						// Other failures, such as an unparsable "ver" value from CheckForUpdate,
						// are logged and also shown to the user in a modal alert.
						Log.WriteError(Log_Levels.ll_AppGeneral, "HandleGetURLEvent Exception: {0}, URL: {1}.", ex.Message, url.AbsoluteString);
						NSAlert alert = new NSAlert {
							MessageText = ex.Message
						};
						alert.RunModal ();
					}
				}
			}
			
			// Set even when no item matched the scheme.
			launchedViaUrl = true;
		}

		private bool CheckForUpdate(Uri connectionUrl, string originalURLString)
		{
			Tuple<string, string> versionAndUpdateURL = GetVersionAndUpdateURL(connectionUrl);

			// If either the version or the update URL is absent, the update check is skipped and
			// the session proceeds.
			if (String.IsNullOrWhiteSpace(versionAndUpdateURL.Item1)    ||
				String.IsNullOrWhiteSpace(versionAndUpdateURL.Item2))
			{
				Log.WriteInfo(Log_Levels.ll_AppGeneral, "CheckForUpdate No Version or Update URL in Connection URL.");
				return false;
			}

			string updateURL = versionAndUpdateURL.Item2;
			// The Version constructor throws on text such as "abc"; the exception reaches the
			// general catch in HandleGetURLEvent.
			Version versionInURL = new Version(versionAndUpdateURL.Item1);
			Version currentVersion = GetAppVersion_Mac();

			Log.WriteInfo(Log_Levels.ll_AppGeneral, "CheckForUpdate Current Master version: {0}, Version in URL: {1}", 
				                     currentVersion, versionInURL);
			// Only an older running version prompts. For example, 2.0.0 against 2.1 gives -1,
			// while an equal or newer version falls through to false.
			if (currentVersion.CompareTo(versionInURL) == -1)
			{
				NSAlert alert = new NSAlert {
					MessageText = String.Format("You are running Master version: {0}. There is a newer version of Master available: {1}. Do you want to upgrade?", currentVersion, versionInURL),
					AlertStyle = NSAlertStyle.Informational
				};
				alert.AddButton("Yes");
				alert.AddButton("No");

				// RunModal returns 1000 (NSAlertFirstButtonReturn) for the first added button,
				// "Yes"; "No" returns 1001 and leads to false.
				int result = (int)alert.RunModal();
				//Yes
				if (result == 1000)
				{					 
					Log.WriteInfo(Log_Levels.ll_AppGeneral, "CheckForUpdate User choose to upgrade Master version.");
					return UpdateFromURL(updateURL, originalURLString);
				}
			}

			return false;
		}

		private bool UpdateFromURL(string updateURL, string originalURLString)
		{
			AppUpdateController updateController = new AppUpdateController(updateURL, originalURLString);
			updateController.Window.MakeKeyAndOrderFront(this);
			updateController.Window.WillClose += (sender, e) => {
				NSApplication.SharedApplication.StopModal();
			};
			// Blocks until the updater window closes, because its WillClose handler stops the
			// modal loop; CloseApp is read only after that.
			NSApplication.SharedApplication.RunModalForWindow(updateController.Window);
			return updateController.CloseApp;
		}

		private void LaunchSessionFromCommandLine(string[] cmdArgs)
		{
			try
			{
				//just one instance is spawned per user session, make sure that the url param is latest.
				if (FindArg(cmdArgs, "from_instance") != -1) 
				{
					// The URL is taken from the argument right after the first one containing
					// "url"; the length check prevents reading past the end.
					int urlIndex = FindArg(cmdArgs, "url");
					if (urlIndex != -1 && cmdArgs.Length > (urlIndex+1))
					{
						Uri connectionUrl = new Uri(cmdArgs[urlIndex+1]);
						RemoteControlSessionManager.Instance.CreateOrFind(connectionUrl);
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(Log_Levels.ll_AppGeneral, "LaunchSessionFromCommandLine Exception: {0}, Command Line: {1}.", ex.Message, 
								string.Join(" ",cmdArgs));
			}
		}

		private int FindArg(string[] cmdArgs, string arg)
		{
			// Returns the index of the first argument containing the text anywhere, ignoring case,
			// so "--FROM_INSTANCE=1" matches "from_instance"; -1 if none.
			return cmdArgs.ToList().FindIndex(s => s.ToLower().IndexOf(arg.ToLower()) != -1);
		}

		private Tuple<string, string> GetVersionAndUpdateURL(Uri connectionUrl)
		{
			string query = connectionUrl.Query;

			//remove the starting ?, for compatibility
			if (query.Length > 0 && query[0] == '?')
			{
				query = query.Substring(1);
			}

			// For "ver=2.1&wcapps=x", the tuple is ("2.1", "x"); a missing key yields an empty
			// string, which CheckForUpdate treats as no update data.
			Dictionary<string, string> dict = Utils.ConvertQueryToDictionary(query);
			
			//returning version and url tuple
			return new Tuple<string, string>(Utils.ExtractFromDictionary(dict, "ver", ""), Utils.ExtractFromDictionary(dict, "wcapps", ""));
		}

		private string GetAppPath()
		{
			string appPath = Environment.GetCommandLineArgs()[0];
			// Cuts the executable path after the bundle name, for example
			// "/Applications/X.app/Contents/MacOS/X" becomes "/Applications/X.app"; without ".app"
			// it returns null.
			int idx = appPath.LastIndexOf(".app", StringComparison.CurrentCultureIgnoreCase);
			if (idx == -1)
				return null;
			else
				return appPath.Substring(0, idx + ".app".Length);
		}

		public static Version GetAppVersion()
		{
			string productVersion = (NSString)NSBundle.MainBundle.InfoDictionary ["ProxyVersion"];

			// A custom "ProxyVersion" value takes precedence; an empty one falls back to the
			// standard short version string.
			if (productVersion.Length == 0)
				productVersion = (NSString)NSBundle.MainBundle.InfoDictionary ["CFBundleShortVersionString"];

			string[] versionParts = productVersion.Split ('.');
			switch (versionParts.Length)
			{
			case 2:
				return new Version (Int32.Parse (versionParts [0].Trim ()),
				                   Int32.Parse (versionParts [1].Trim ()),
				                   0);
			case 3:
				return new Version (Int32.Parse (versionParts [0].Trim ()),
				                   Int32.Parse (versionParts [1].Trim ()),
				                   Int32.Parse (versionParts [2].Trim ()));
			case 4:
				return new Version (Int32.Parse (versionParts [0].Trim ()),
				                   Int32.Parse (versionParts [1].Trim ()),
				                   Int32.Parse (versionParts [2].Trim ()), 
				                   Int32.Parse (versionParts[3].Trim ()));
			// Any other count of dot-separated parts, such as 1 or 5, gives a fixed fallback
			// version instead of throwing.
			default:
				return new Version (10, 0, 0, 1000);
			}
		}

		/// <summary>
		/// Reads only CFBundleShortVersionString and accepts 2 or 3 parts, so "2.1" becomes 2.1.0;
		/// this is the version CheckForUpdate compares against.
		/// </summary>
		public static Version GetAppVersion_Mac()
		{
			string productVersion = (NSString)NSBundle.MainBundle.InfoDictionary ["CFBundleShortVersionString"];

			string[] versionParts = productVersion.Split ('.');
			switch (versionParts.Length)
			{
			case 2:
				return new Version (Int32.Parse (versionParts [0].Trim ()),
				                   Int32.Parse (versionParts [1].Trim ()),
				                   0);
			case 3:
				return new Version (Int32.Parse (versionParts [0].Trim ()),
				                   Int32.Parse (versionParts [1].Trim ()),
				                   Int32.Parse (versionParts [2].Trim ()));
			default:
				return new Version (10, 0, 0);
			}
		}

		[Action("PreferencesAction:")]
		private void PreferencesAction(NSObject sender)
		{
			// Opens a fresh preferences controller modally on each menu action.
			PreferencesWindowController controller = new PreferencesWindowController();
			controller.RunModal(); 
		}
	}
}
