/*
 * Adds to the partial window controller a private enum of four alert message kinds, numbered
 * explicitly from 0 to 3.
 */
using AppKit;
using Foundation;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	public partial class RemoteControlConnectionWindowController : NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
	{
		private enum AlertMessageType
		{
			Error = 0,
			ErrorWithReconnect = 1,
			CertificateWarning = 2,
			HostMessage = 3
		}
	}
}
