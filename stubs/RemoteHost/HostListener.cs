// Part of the stand-in for the gateway and the remote host that the viewer connects to (README, "Stand-ins").
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.TransportWebSockets;

namespace RemoteHost
{
    /// <summary>
    /// Listens on 127.0.0.1 for one transport protocol, "TCP", "SSL", "WS" or "WSS", and hands
    /// out each accepted connection as a Stream once its TLS and WebSocket handshakes are done.
    /// SSL and WSS use a self-signed certificate for CN=hostName made at start.
    /// </summary>
    public class HostListener : IDisposable
    {
        private readonly string protocol;
        private readonly TcpListener listener;

        /// <summary>
        /// Port 0 picks a free port; Port tells which.
        /// </summary>
        public HostListener(string protocol, string hostName, int port)
        {
            if (protocol != "TCP" && protocol != "SSL" && protocol != "WS" && protocol != "WSS")
            {
                throw new ArgumentException("unknown protocol " + protocol, "protocol");
            }
            this.protocol = protocol;
            if (protocol == "SSL" || protocol == "WSS")
            {
                Certificate = CreateCertificate(hostName);
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Null for TCP and WS.
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }

        public async Task<Stream> AcceptAsync()
        {
            TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            client.NoDelay = true;
            Stream stream = client.GetStream();
            try
            {
                if (Certificate != null)
                {
                    var ssl = new SslStream(stream, false);
                    stream = ssl;
                    await ssl.AuthenticateAsServerAsync(Certificate).ConfigureAwait(false);
                }
                if (protocol == "WS" || protocol == "WSS")
                {
                    await AnswerUpgradeAsync(stream).ConfigureAwait(false);
                    WebSocket socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                    stream = new WebSocketBinaryStream(socket) { FlushAfterEveryWrite = true };
                }
                return stream;
            }
            catch
            {
                stream.Dispose();
                client.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            listener.Stop();
            if (Certificate != null)
            {
                Certificate.Dispose();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request byte by byte, so nothing after it is consumed, and
        /// answers 101 with the key's Sec-WebSocket-Accept.
        /// </summary>
        private static async Task AnswerUpgradeAsync(Stream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n")
            {
                if (request.Length > 8192 || await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    throw new InvalidDataException("no WebSocket upgrade request");
                }
                request.Append((char)one[0]);
            }
            string key = null;
            foreach (string line in request.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring("Sec-WebSocket-Key:".Length).Trim();
                }
            }
            if (key == null)
            {
                throw new InvalidDataException("no Sec-WebSocket-Key");
            }
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        private static X509Certificate2 CreateCertificate(string hostName)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + hostName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Reloaded from PFX so that SslStream on Linux can use the private key.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
