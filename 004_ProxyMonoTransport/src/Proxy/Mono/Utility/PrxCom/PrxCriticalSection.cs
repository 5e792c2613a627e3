using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
	public class PrxCriticalSection
	{
	}

	/// <summary>
	/// Holds a critical section for the scope of a using block.
	/// </summary>
	public struct SimpleLock : IDisposable
	{
		readonly PrxCriticalSection section;

		public SimpleLock(ref PrxCriticalSection section, bool wait = true)
		{
			this.section = section;
			Monitor.Enter(section);
		}

		public void Dispose()
		{
			Monitor.Exit(section);
		}
	}
}
