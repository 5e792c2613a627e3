using System;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Mono.Mac
{
	/// <summary>
	/// The user, machine and system version, as the BCL reports them.
	/// </summary>
	public class PrxPlatformInfoMac : IPrxPlatformInfo
	{
		public string CurrentUsername { get { return Environment.UserName; } }
		public string MachineName { get { return Environment.MachineName; } }
		public Version PlatformVersion { get { return Environment.OSVersion.Version; } }
	}
}
