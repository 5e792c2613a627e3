namespace Proxy
{
	/// <summary>
	/// The app's shared logger, tagged "MacMaster"; each caller passes its own channel mask.
	/// </summary>
	internal static class Debug
	{
		internal static Mono.Utility.PrxLog.Logger Log = new Mono.Utility.PrxLog.Logger("MacMaster");
	}
}
