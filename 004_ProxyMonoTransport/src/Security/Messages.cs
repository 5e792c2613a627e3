/*
 * Declares three message classes made only of public byte-array fields, with no validation,
 * defaults or serialization logic.
 */
namespace Proxy.Mono.Transport.Security
{
	public class dhInitiate_V6
	{
		public byte[] p;
		public byte[] g;
		public byte[] public_key;
		public byte[] random;
	}

	public class dhRespond_V6
	{
		public byte[] public_key;
		public byte[] random;
	}

	public class dhCredentials_V6
	{
		public byte[] random;
		public byte[] hmac;
	}

}
