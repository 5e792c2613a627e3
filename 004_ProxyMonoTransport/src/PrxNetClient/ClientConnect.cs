/*
 * Holds small records used when setting up a connection. TLSUpgradeParams carries the target host
 * name for a TLS upgrade. TransportConnectionAttributes pairs a PeerConnection with the
 * ProxyCertError tied to it. Both are set only in their constructors.
 */
using System.IO.MemoryMappedFiles ;
using System.Security.Cryptography.X509Certificates ;

using Proxy.Mono;
using Proxy.Mono.Utility.PrxCom;


namespace Proxy.Mono.Transport.PrxNetClient {
    public class TLSUpgradeParams {

        public TLSUpgradeParams (string th) {
            TargetHost = th ;
        }
        
        public string TargetHost { get; private set; }
    }

    public class TransportConnectionAttributes {

        public TransportConnectionAttributes (PeerConnection pc, ProxyCertError certerr) {
            Connection = pc;
            CertError = certerr;
        }
        public PeerConnection Connection { get; private set; }
        public ProxyCertError CertError { get; private set; }
    }
}
