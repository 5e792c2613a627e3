using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.TransportTCP
{
    /// <summary>
    /// Plain TCP connection. No encryption of its own; the wire protocol may upgrade it to TLS.
    /// </summary>
    public class TransportTCP : ITransport
    {
        private TcpClient client;
        private NetworkStream stream;

        private TransportTCP()
        {
        }

        public static void Initialize()
        {
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.TCP, new Factory());
        }

        public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port, ProxyCertError proxyCertError, IProgress<ProgressState> progress = null, CancellationToken cancel = default)
        {
            if (protocol != TransportProtocols.TCP)
            {
                throw new UnknownProtocolException();
            }
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_CONNECTING);
            }
            client = new TcpClient();
            client.NoDelay = true;
            try
            {
                await client.ConnectAsync(host, port, cancel).ConfigureAwait(false);
            }
            catch
            {
                Close();
                throw;
            }
            stream = client.GetStream();
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_COMPLETE);
            }
            return new TransportConnectionAttributes(new PeerConnection { Protocol = protocol, Address = new PeerAddress { Name = host, Port = port } }, proxyCertError);
        }

        public void Close(bool terminate = false)
        {
            if (client != null)
            {
                client.Close();
            }
        }

        public Stream GetStream()
        {
            return stream;
        }

        public TransportProtocols TransportProtocol
        {
            get { return TransportProtocols.TCP; }
        }

        /// <summary>
        /// No certificate on a plain connection; the value is ignored.
        /// </summary>
        public bool AllowUntrustedCertificate
        {
            set { }
        }

        public bool NeedFlush
        {
            get { return false; }
        }

        /// <summary>
        /// A NetworkStream sends every write at once; the value is ignored.
        /// </summary>
        public bool FlushAfterEveryWrite
        {
            set { }
        }

        /// <summary>
        /// Set by the wire protocol after it has upgraded the connection to TLS.
        /// </summary>
        public bool TrustedSSLCertificate { get; set; }

        /// <summary>
        /// Null: the description comes from the upgraded TLS stream, if any.
        /// </summary>
        public string SecurityLevelString
        {
            get { return null; }
        }

        private class Factory : ITransportFactory
        {
            public ITransport Create(TransportProtocols protocol)
            {
                return new TransportTCP();
            }
        }
    }
}
