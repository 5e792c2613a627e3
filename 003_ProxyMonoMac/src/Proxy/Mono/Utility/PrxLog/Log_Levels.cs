namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// Channel masks of the app delegate's log lines.
	/// </summary>
	public static class Log_Levels
	{
		public const ulong ll_AppGeneral = 0x200000;
	}
}
