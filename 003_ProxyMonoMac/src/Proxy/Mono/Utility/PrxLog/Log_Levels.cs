namespace Proxy.Mono.Utility.PrxLog
{
	/// <summary>
	/// The app delegate's log lines: ll_AppGeneral names no debug channel, so its lines are
	/// written at their level like unmasked ones.
	/// </summary>
	public static class Log_Levels
	{
		public const ulong ll_AppGeneral = 0;
	}
}
