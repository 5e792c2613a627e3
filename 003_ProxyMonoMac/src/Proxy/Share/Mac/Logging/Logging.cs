namespace Proxy.Share.Mac.Logging
{
	/// <summary>
	/// The older logging call that ClipboardAlerts makes; its lines go to the app's log.
	/// </summary>
	public static class Logging
	{
		public static void WriteLogLine(string line)
		{
			Proxy.Debug.Log.WriteInfo(line);
		}
	}
}
