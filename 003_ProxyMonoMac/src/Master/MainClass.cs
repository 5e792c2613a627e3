/*
 * Starts the macOS application: initializes AppKit, sets up logging, installs a handler that logs
 * fatal exceptions, registers platform-specific implementations and global handlers, prepares the
 * network transports with TLS 1.2 and 1.3 only, and then hands control to the AppKit event loop.
 * Logging is set up right after AppKit init, so later steps and the exception handler write to the
 * configured logger. ShutdownLogging closes the file logger.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Authentication;
using AppKit;
using Foundation;
using Proxy.Mono.Master.CommonMaster;
using Proxy.Mono.Mac;
using Proxy.Mono.Mac.DebugLogSettings;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.TransportWebSockets;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Utility.PrxPlatformInfo;
using Proxy.Mono.Common.PrxClipboard;

namespace Proxy.Mono.Mac.Master
{
	class MainClass
	{
		static void Main (string[] args)
		{

			NSApplication.Init ();
			SetupDiagnosticsLogging();

			// Switches .NET TLS to Apple's Network framework, before any transport is initialized.
			AppContext.SetSwitch("System.Net.Security.UseNetworkFramework", true);

			AppDomain.CurrentDomain.UnhandledException += AppDomainUnhandledException;

			Proxy.Mono.Utility.PrxConfig.Global.Handler = new PrxConfigMacOnDisk("proxymacmaster.config", "proxymacmaster.brisarix.com");
			RemoteControlSessionManager.Instance = new RemoteControlSessionManager();
			Proxy.Mono.Utility.PrxPlatformInfo.Global.Handler = new PrxPlatformInfoMac();
			RemoteControlScreenContainerFactory.Instance = new RemoteControlScreenContainerFactory_Mac();

			// The same protocol set goes to all three TLS-capable initializers, so older TLS
			// versions are refused throughout.
			SslProtocols sslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
			TransportWebSockets.Initialize(sslProtocols);
			TransportSSL.Initialize(sslProtocols);
			TlsUpgradeProvider.Initialize(sslProtocols);
			TransportTCP.Initialize();

			ClipboardServer.Instance.Init(new ClipboardServicesForMac());
			ClientApplication.InteroperabilityIds = new ushort[] { 99 };
			ClientApplication.CryptoV6Factory = new CryptoV6Factory();

			// Runs the Cocoa event loop and blocks for the life of the application.
			NSApplication.Main(args);
		}

		private static void AppDomainUnhandledException (object sender, UnhandledExceptionEventArgs e)
		{
			Debug.Log.WriteError("-----------------------------------------------");
			Debug.Log.WriteError("Fatal unhandled exception encountered:");

			// ExceptionObject need not derive from Exception, so in that case only its type name
			// is logged.
			if (typeof(Exception).IsInstanceOfType (e.ExceptionObject)) {
				Debug.Log.WriteException ((Exception)e.ExceptionObject);
			}
			else {
				Debug.Log.WriteError("Unknown exception {0}", e.ExceptionObject.GetType ().Name);
			}

			Debug.Log.WriteError("-----------------------------------------------");
		}
		
		static void SetupDiagnosticsLogging()
		{
			// Set some defaults in case the debug log settings throws an exception on load
			LogManager.LogLevel = LogLevel.Info;
			// These defaults stay in effect if loading the settings throws.
			LogManager.DebugFlags = 0;
			
			try {
				// If this doesn't work an exception will bubble up and the catch block will setup the system diagnostics logger
				var debugSettingsProvider = new DebugLogSettings.DebugLogSettings("com.brisarix/com.brisarix.macmaster.plist");
				debugSettingsProvider.LoadLogSettings();
				// If HOME is unset, the log path becomes relative. The level passed is the one
				// loaded from the settings, or Info.
				MacFileLogger.Setup(Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library/Logs/com.brisarix/"), "Master", LogManager.LogLevel);
				LogManager.PrxLog = new MacFileLogger("MacMaster");
			} catch (Exception ex) {
				// Goes to syslog first, because no logger may have been assigned yet.
				MacFileLogger.WriteErrorToSyslog("MacMaster SetupLogging Failed setup logging: {0} - {1}", ex, ex.Message);
				LogManager.PrxLog = new SystemDiagnosticsLogger();
				Debug.Log.WriteError("MacMaster SetupLogging Failed setup logging: {0} - {1}", ex, ex.Message);
			}

			// Runs after either branch, so it reaches whichever logger is active.
			Debug.Log.WriteInfo("{0} {1}", strings.BrandName, strings.ProgramName);
		}

		public static void ShutdownLogging()
		{
			MacFileLogger.Shutdown();
		}
	}
}
