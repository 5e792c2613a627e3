using System.IO;
using System.Threading.Tasks;
using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Implementations return an ITransport bound to the requested protocol.
    /// </summary>
    public interface ITransportFactory
    {
        ITransport Create(TransportProtocols protocol);
    }
    /// <summary>
    /// Disposable, so callers own the provider and must dispose it once the upgraded stream is no
    /// longer used.
    /// </summary>
    public interface ITlsUpgradeProvider : IDisposable
    {
        /// <summary>
        /// The returned stream replaces the one passed in; later reads and writes go through it.
        /// </summary>
        Task<Stream> TlsUpgradeAsClient(Stream stream, TLSUpgradeParams tlsUpgradeParams);
        void Close();
        bool TrustedSSLCertificate { get; }
    }
    public interface ITlsUpgradeProviderFactory
    {
        ITlsUpgradeProvider Create();
    }
    /// <summary>
    /// Listening transports of the server side; none is registered in this program.
    /// </summary>
    public interface ITransportListenerFactory
    {
    }
}
