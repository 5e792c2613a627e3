/*
 * Maps a transport protocol to its default gateway port: 443 for WSS and SSL, and 2303 for WS, TCP
 * and any other value.
 */
namespace Proxy.Mono.Transport.PrxNetClient {
	public class ProductKnowledge {
		public static int GetDefaultGatewayPort (TransportProtocols proto) {
			switch (proto)
			{
				case TransportProtocols.WS:
				case TransportProtocols.TCP:
					return 2303 ;
				case TransportProtocols.WSS:
				case TransportProtocols.SSL:
					return 443 ;
				default:
					return 2303 ;
			}
		}
	}
}
