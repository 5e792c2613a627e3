/*
 * Describes a peer endpoint as a protocol plus a name and port. ToString formats it as
 * "Protocol|Name:Port", for example "TCP|host:2303".
 */
using System;

namespace Proxy.Mono.Transport.PrxNetClient {

	public class PeerAddress {
		public String Name { get; set; }
		public int    Port { get; set; }

		public override String ToString () {
			return String.Format ("{0}:{1}", Name, Port) ;
		}
	}

	public class PeerConnection {
		public PeerAddress Address { get; set; }
		public TransportProtocols Protocol { get; set; }

		public override String ToString () {
			return String.Format ("{0}|{1}", Protocol.ToString (), Address.ToString ()) ;
		}
	}
}
