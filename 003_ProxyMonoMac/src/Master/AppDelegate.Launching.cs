/*
 * Traces the two launch callbacks AppKit sends the application delegate, writing each to the debug
 * output and to the application log.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using PrxConfigMac;
using ProxyPortPlatformInfo;
using System;
using System.Diagnostics;
using Proxy.Mac.PrxConfig;
using Proxy.Share.Mac.Logging;
using Proxy.Mono.Mac.CommonControlClasses;
using MacInterop.CGImageDecoder;


namespace Proxy.Mono.Mac.Master
{
    [Register("AppDelegate")]
    public partial class AppDelegate : NSApplicationDelegate
    {
        public override void DidFinishLaunching(NSNotification notification)
        {
            Debug.WriteLine("DidFinishLaunching");
            ApplicationLogging.WriteLogEntry("Master Application Delegate - Finished Launching", 100);
        }
        
        public override void WillFinishLaunching(NSNotification notification)
        {
            Debug.WriteLine("WillFinishLaunching");
            ApplicationLogging.WriteLogEntry("Master Application Delegate - Will Finish Launching", 100);

            // Runs inside WillFinishLaunching, which AppKit calls before DidFinishLaunching, so
            // this setup is done before the launch-finished entry is logged.
            MacLinkerSymbols.Init();
        }
    }
}
