/*
 * Provides one static, shared logger, tagged "PrxNetClient", for the Proxy namespace.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
	internal static class Debug
	{
		internal static Logger Log = new Logger("PrxNetClient");
	}
}
