using System;

namespace Proxy.Mono.Utility.PrxException
{
	/// <summary>
	/// A security check of a message failed (a signature or key that does not verify).
	/// </summary>
	public class ProxySecurityException : Exception
	{
		public ProxySecurityException(string message) : base(message)
		{
		}
	}
}
