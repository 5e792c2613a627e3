namespace Proxy.Mono.Utility.PrxCom
{
	/// <summary>
	/// A server certificate that did not validate: which certificate, the HRESULT of the failure
	/// and what was done about it.
	/// </summary>
	public class ProxyCertError
	{
		public ProxyCertificate Cert { get; set; }
		public int Error { get; set; }
		public ProxyCertAction Action { get; set; }
	}

	public class ProxyCertificate
	{
		public string Name { get; set; }
	}

	public enum ProxyCertAction
	{
		None,
		Accepted,
		Refused
	}
}
