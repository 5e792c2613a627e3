/*
 * Overrides the base factory so each container request returns a new
 * RemoteControlConnectionWindowController built from the given session info.
 */
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	public class RemoteControlScreenContainerFactory_Mac : RemoteControlScreenContainerFactory
	{
		public override IRemoteControlScreenContainer CreateRemoteControlScreenContainer(RemoteControlSessionInfo sessionInfo)
		{
			return new RemoteControlConnectionWindowController(sessionInfo);
		}
	}
}
