/*
 * Defines a client transport contract: open a connection asynchronously over a chosen protocol
 * with progress reports, expose its stream, and close it.
 */
using Proxy.Mono.Utility.PrxCom;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public interface ITransport
    {
        /// <summary>
        /// progress and cancel are optional, and the default CancellationToken never cancels.
        /// </summary>
        Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port, ProxyCertError proxyCertError, IProgress<NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancel = default);

        void Close(bool terminate = false);

        Stream GetStream();
        TransportProtocols TransportProtocol { get; }
        bool AllowUntrustedCertificate { set; }
        bool NeedFlush { get; }
        bool FlushAfterEveryWrite { set; }
        bool TrustedSSLCertificate { get; set; }
        string SecurityLevelString { get; }
    }
    public enum TransportProtocols
    {
        /// <summary>
        /// NONE is 0, the value of an unset TransportProtocols field.
        /// </summary>
        NONE = 0,
        WS,
        WSS,
        TCP,
        SSL,
        DISK_READER
    }
}
