using System;
using Foundation;
using AppKit;
using CoreGraphics;
using System.Timers;

using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	#region RemoteControlConnectionWindowController
	
	public partial class RemoteControlConnectionWindowController : NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
	{
		
		void SetWindowCaption()
		{
			var w = Window;
			// The title reads, for example, "host via gateway - Brand Program Playback", with the
			// last word "Connection" for a live session.
			w.Title = string.Format (
				"{0} via {1} - {2} {3} {4}", 
				sessionInfo.Hostname, 
				sessionInfo.GatewayDisplayString, 
				strings.BrandName, 
				strings.ProgramName, 
				playbackMode ? "Playback" : "Connection");
		}
		
		[Export ("windowShouldClose:")]
		public new bool WindowShouldClose (NSObject Sender)
		{
			// By default, Cocoa will close the window without notifying us.
			// We want the window to be closed only if the client requested that.
			
			NotifyRequestContainerDeactivate ();
			
			// Returning false always cancels the Cocoa close; the window goes away only after the
			// session logic reacts to the deactivate request raised above.
			return false;
		}
		
		class MonitorMenuItem : NSMenuItem
		{
			/// <summary>
			/// Index of the remote monitor this item selects.
			/// </summary>
			public int Index;
			
			public MonitorMenuItem (string title, EventHandler handler, Func<NSMenuItem,bool> validator, int index)
				: base (title, handler)
			{
				Index = index;
				ValidateMenuItem = validator;
			}
		}
	}
	
	#endregion
}
