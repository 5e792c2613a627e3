/*
 * Mutable records that describe a connection. ConnectionInfo holds the protocol, station,
 * application names, target item, readable and writable media, and protocol versions. Through Peer
 * it links to a PeerConnectionInfo that holds the remote side's address and identity. Both are
 * plain property holders with no validation.
 */
using System.Security.Cryptography.X509Certificates;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient.Asf;

using Nito.AsyncEx;


namespace Proxy.Mono.Transport.PrxNetClient {

	public class PeerConnectionInfo {

		ProxyCertError acceptedCertError;

		public string Address { get; set; }
		public int ProtocolVersion { get; set; }
		/// <summary>
		/// WorkstationID and ProcessID are kept as strings here, while the peer-info event args
		/// carry them as Guids.
		/// </summary>
		public string WorkstationID { get; set; }
		public string ProcessID { get; set; }
		public string DisplayName { get; set; }
		public string ProgramName { get; set; }
		public ProxyCertError AcceptedCertError {
			set {
				acceptedCertError = value;
			}
		}
		public string SecurityLevelString { get; set; }
	}

	public class ConnectionInfo {

		int port;
		string reference;
		int actualProtocolVersion;
		ProxyCertError certErrorWithAction;

		public string Protocol { get; set; }
		public int Port {
			set {
				port = value;
			}
		}
		public string Station { get; set; }
		public string Application { get; set; }
		public string PeerApplication { get; set; }
		public string Reference {
			set {
				reference = value;
			}
		}
		public string TargetItem { get; set; }
		public ItemNameType TargetItemType { get; set; }
		public MediumType ReadableStream { get; set; }
		public MediumType WritableStream { get; set; }
		public int OutgoingMediumRequestedVersion { get; set; }
		public int ProtocolVersion { get; set; }
		public int ActualProtocolVersion {
			set {
				actualProtocolVersion = value;
			}
		}
		public ProxyCertError CertErrorWithAction {
			set {
				certErrorWithAction = value;
			}
		}
		public PeerConnectionInfo Peer { get; set; }
	}
}
