using System;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
	/// <summary>
	/// Facts about the machine the program runs on.
	/// </summary>
	public interface IPrxPlatformInfo
	{
		string CurrentUsername { get; }
		string MachineName { get; }
		Version PlatformVersion { get; }
	}

	public static class Global
	{
		public static IPrxPlatformInfo Handler { get; set; }
	}
}
