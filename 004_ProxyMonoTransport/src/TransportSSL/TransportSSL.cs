using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Transport.TransportSSL
{
    /// <summary>
    /// TCP connection secured with TLS from the start.
    /// </summary>
    public class TransportSSL : ITransport
    {
        private readonly SslProtocols sslProtocols;
        private TcpClient client;
        private SslStream stream;
        private bool allowUntrusted;
        private string securityLevel;

        private TransportSSL(SslProtocols sslProtocols)
        {
            this.sslProtocols = sslProtocols;
        }

        public static void Initialize(SslProtocols sslProtocols)
        {
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.SSL, new Factory(sslProtocols));
        }

        /// <summary>
        /// Throws UntrustedCertificateException when the server certificate does not validate and
        /// is neither allowed nor named by proxyCertError, FailedSSLAuthentication when the TLS
        /// handshake fails otherwise.
        /// </summary>
        public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port, ProxyCertError proxyCertError, IProgress<ProgressState> progress = null, CancellationToken cancel = default)
        {
            if (protocol != TransportProtocols.SSL)
            {
                throw new UnknownProtocolException();
            }
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_CONNECTING);
            }
            var check = new CertificateCheck(allowUntrusted, proxyCertError);
            client = new TcpClient();
            client.NoDelay = true;
            try
            {
                await client.ConnectAsync(host, port, cancel).ConfigureAwait(false);
                stream = new SslStream(client.GetStream(), false);
                var options = new SslClientAuthenticationOptions { TargetHost = host, EnabledSslProtocols = sslProtocols, RemoteCertificateValidationCallback = check.Validate };
                try
                {
                    await stream.AuthenticateAsClientAsync(options, cancel).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is AuthenticationException || ex is IOException)
                {
                    throw check.HandshakeFailure(ex);
                }
            }
            catch
            {
                Close();
                throw;
            }
            TrustedSSLCertificate = check.CertError == null;
            securityLevel = SSLSecurityProperties.GetSecurityLevelString(stream);
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_COMPLETE);
            }
            return new TransportConnectionAttributes(new PeerConnection { Protocol = protocol, Address = new PeerAddress { Name = host, Port = port } }, check.CertError);
        }

        public void Close(bool terminate = false)
        {
            if (stream != null)
            {
                stream.Dispose();
            }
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
            get { return TransportProtocols.SSL; }
        }

        public bool AllowUntrustedCertificate
        {
            set { allowUntrusted = value; }
        }

        public bool NeedFlush
        {
            get { return false; }
        }

        /// <summary>
        /// An SslStream sends every write at once; the value is ignored.
        /// </summary>
        public bool FlushAfterEveryWrite
        {
            set { }
        }

        public bool TrustedSSLCertificate { get; set; }

        public string SecurityLevelString
        {
            get { return securityLevel; }
        }

        private class Factory : ITransportFactory
        {
            private readonly SslProtocols sslProtocols;

            public Factory(SslProtocols sslProtocols)
            {
                this.sslProtocols = sslProtocols;
            }

            public ITransport Create(TransportProtocols protocol)
            {
                return new TransportSSL(sslProtocols);
            }
        }
    }

    /// <summary>
    /// Upgrades an open connection to TLS as the client. An untrusted server certificate is
    /// accepted; TrustedSSLCertificate then reads false.
    /// </summary>
    public class TlsUpgradeProvider : ITlsUpgradeProvider
    {
        private readonly SslProtocols sslProtocols;
        private SslStream sslStream;

        private TlsUpgradeProvider(SslProtocols sslProtocols)
        {
            this.sslProtocols = sslProtocols;
        }

        public static void Initialize(SslProtocols sslProtocols)
        {
            TransportManager.Instance.RegisterTlsUpgradeProviderFactory(new Factory(sslProtocols));
        }

        /// <summary>
        /// The given stream stays open when the returned one is closed. A failed handshake throws
        /// FailedSSLAuthentication.
        /// </summary>
        public async Task<Stream> TlsUpgradeAsClient(Stream stream, TLSUpgradeParams tlsUpgradeParams)
        {
            var check = new CertificateCheck(true, null);
            sslStream = new SslStream(stream, true);
            var options = new SslClientAuthenticationOptions { TargetHost = tlsUpgradeParams.TargetHost, EnabledSslProtocols = sslProtocols, RemoteCertificateValidationCallback = check.Validate };
            try
            {
                await sslStream.AuthenticateAsClientAsync(options).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is AuthenticationException || ex is IOException)
            {
                throw check.HandshakeFailure(ex);
            }
            TrustedSSLCertificate = check.CertError == null;
            return sslStream;
        }

        public void Close()
        {
            if (sslStream != null)
            {
                sslStream.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public bool TrustedSSLCertificate { get; private set; }

        private class Factory : ITlsUpgradeProviderFactory
        {
            private readonly SslProtocols sslProtocols;

            public Factory(SslProtocols sslProtocols)
            {
                this.sslProtocols = sslProtocols;
            }

            public ITlsUpgradeProvider Create()
            {
                return new TlsUpgradeProvider(sslProtocols);
            }
        }
    }

    /// <summary>
    /// Certificate rule of one TLS handshake: a certificate with policy errors is reported as a
    /// ProxyCertError and accepted only when untrusted certificates are allowed or when the
    /// caller passed back an earlier error naming the same certificate.
    /// </summary>
    internal class CertificateCheck
    {
        /// <summary>
        /// HRESULT of a server certificate that did not validate.
        /// </summary>
        internal const int UntrustedCertificateError = unchecked((int)0xC004C031);

        private readonly bool allowUntrusted;
        private readonly ProxyCertError accepted;

        internal CertificateCheck(bool allowUntrusted, ProxyCertError accepted)
        {
            this.allowUntrusted = allowUntrusted;
            this.accepted = accepted;
        }

        /// <summary>
        /// Null while the certificate validated.
        /// </summary>
        internal ProxyCertError CertError { get; private set; }

        /// <summary>
        /// The stream whose handshake was checked, when the caller does not hold it itself.
        /// </summary>
        internal SslStream Stream { get; private set; }

        internal bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            Stream = sender as SslStream;
            if (errors == SslPolicyErrors.None)
            {
                CertError = null;
                return true;
            }
            string name = certificate == null ? null : certificate.Subject;
            bool accept = allowUntrusted || (name != null && accepted != null && accepted.Cert != null && accepted.Cert.Name == name);
            CertError = new ProxyCertError { Cert = new ProxyCertificate { Name = name }, Error = UntrustedCertificateError, Action = accept ? ProxyCertAction.Accepted : ProxyCertAction.Refused };
            return accept;
        }

        /// <summary>
        /// The exception for a failed handshake: the refused certificate, or else the TLS failure.
        /// </summary>
        internal Exception HandshakeFailure(Exception ex)
        {
            Debug.Log.WriteException(LogLevel.Debug, ex);
            if (CertError != null && CertError.Action == ProxyCertAction.Refused)
            {
                return new UntrustedCertificateException(CertError);
            }
            return new FailedSSLAuthentication();
        }
    }
}
