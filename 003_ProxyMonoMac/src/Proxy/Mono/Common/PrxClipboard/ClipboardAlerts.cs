using System;
using AppKit;

namespace Proxy.Mono.Common.PrxClipboard
{
	/// <summary>
	/// Collects the files that could not be received from the host and shows them in one alert.
	/// </summary>
	public class ClipboardAlerts : NSAlert
	{
		public int nAlerts_ = 0;

		public ClipboardAlerts ()
		{
			AlertStyle = NSAlertStyle.Warning;
			MessageText = "These files could not be copied from the remote clipboard:";
		}

		public void AddFileAlert (string name, int hresult)
		{
			++nAlerts_;
			MessageText += String.Format("\n{0} (error 0x{1:X8})", name, hresult);
		}
	}
}
