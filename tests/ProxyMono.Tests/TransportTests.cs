/*
 * Integration tests of the transports against local listeners and the HostServer. Each of TCP,
 * SSL, WS and WSS, and a plain connection upgraded to TLS, must carry large writes both ways.
 * WireProtocolAsf and ClientApplication must handshake, connect after a failed connect, connect
 * with an accepted certificate error and close without ever connecting. The static constructor
 * starts the app before any test so TransportManager can hand out a transport per protocol.
 * Exchange is the shared check that bytes arrive whole in one direction.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Transport.TransportTCP;
using Proxy.Mono.Transport.TransportWebSockets;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    static class Transports
    {
        /// <summary>
        /// The app's own start registers the transports (TransportManager refuses a second
        /// registration), so every test that needs them starts the app once per process.
        /// </summary>
        public static void Register()
        {
            AppHost.Start();
        }
    }

    public class TransportTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// A static constructor runs once, before the class is first used, so the transports exist
        /// before any test asks TransportManager for one.
        /// </summary>
        static TransportTests()
        {
            Transports.Register();
        }

        [Theory]
        [InlineData(TransportProtocols.TCP)]
        [InlineData(TransportProtocols.SSL)]
        [InlineData(TransportProtocols.WS)]
        [InlineData(TransportProtocols.WSS)]
        public async Task BytesPassBothWaysAndClosingEndsThePeersReads(TransportProtocols protocol)
        {
            // Port 0 lets the system choose a free port, which is read back through host.Port.
            using (var host = new HostListener(protocol.ToString(), "localhost", 0))
            {
                ITransport transport = TransportManager.Instance.GetTransportForProtocol(protocol);
                // Lets the TLS protocols connect despite the listener's untrusted certificate.
                // CertError must be set exactly when the listener has a certificate.
                transport.AllowUntrustedCertificate = true;
                // Accepting starts before the open, so the incoming connection has an acceptor
                // waiting.
                Task<Stream> accept = host.AcceptAsync();
                TransportConnectionAttributes attributes = await transport.OpenAsync(protocol, "localhost", host.Port, null).WaitAsync(Timeout);
                Assert.Equal(host.Certificate != null, attributes.CertError != null);
                using (Stream server = await accept.WaitAsync(Timeout))
                {
                    await Exchange(transport.GetStream(), server);
                    await Exchange(server, transport.GetStream());
                    // Closing the client must end the server's read with 0 bytes, meaning end of
                    // stream, within the timeout.
                    transport.Close();
                    Assert.Equal(0, await server.ReadAsync(new byte[16], 0, 16).WaitAsync(Timeout));
                }
            }
        }

        [Fact]
        public async Task TheUpgradeProviderTurnsAPlainConnectionIntoTls()
        {
            using (var host = new HostListener("SSL", "localhost", 0))
            {
                ITransport transport = TransportManager.Instance.GetTransportForProtocol(TransportProtocols.TCP);
                Task<Stream> accept = host.AcceptAsync();
                // A plain TCP connection to a TLS listener; TLS starts only with the upgrade
                // below.
                await transport.OpenAsync(TransportProtocols.TCP, "localhost", host.Port, null).WaitAsync(Timeout);
                using (ITlsUpgradeProvider provider = TransportManager.Instance.GetTlsUpgradeProvider())
                {
                    Stream tls = await provider.TlsUpgradeAsClient(transport.GetStream(), new TLSUpgradeParams("localhost")).WaitAsync(Timeout);
                    // The upgrade completes even though the listener's certificate is reported as
                    // not trusted.
                    Assert.False(provider.TrustedSSLCertificate);
                    using (Stream server = await accept.WaitAsync(Timeout))
                    {
                        await Exchange(tls, server);
                        await Exchange(server, tls);
                    }
                }
                transport.Close();
            }
        }

        static HostServer StartHost()
        {
            var host = new HostServer(new HostSettings { Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "HOST-A" } });
            host.Start();
            return host;
        }

        /// <summary>
        /// Connects a bare client wire protocol over TCP: true once its handshake completes,
        /// false when the connection ends first.
        /// </summary>
        static async Task<bool> Handshake(WireProtocolAsf wire, int port)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
            // thread that raises the event. TrySetResult lets the first of the two events decide
            // and ignores the other.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<WireProtocolHandshakeCompleteEventArgs> complete = (s, e) => done.TrySetResult(true);
            EventHandler<WireProtocolDisconnectedEventArgs> ended = (s, e) => done.TrySetResult(false);
            wire.HandshakeComplete += complete;
            wire.Disconnected += ended;
            wire.Connect(TransportManager.Instance.GetTransportForProtocol(TransportProtocols.TCP), TransportProtocols.TCP, "127.0.0.1", port);
            // WaitAsync throws TimeoutException after 20 s if neither event comes.
            bool result = await done.Task.WaitAsync(Timeout);
            // The handlers are removed so that a later Handshake on the same wire cannot touch
            // this call's source.
            wire.HandshakeComplete -= complete;
            wire.Disconnected -= ended;
            return result;
        }

        [Fact]
        public async Task AWireProtocolWithoutAnAppReferenceHandshakes()
        {
            using (HostServer host = StartHost())
            {
                var wire = new WireProtocolAsf(false) { WorkstationId = Guid.NewGuid(), Username = "tester", InteroperabilityIds = new ushort[] { 99 } };
                Assert.True(await Handshake(wire, host.Port));
                wire.Close();
            }
        }

        [Fact]
        public async Task AWireProtocolHandshakesOnAConnectAfterAFailedOne()
        {
            // Binding port 0 and then stopping leaves a port with nothing listening, so the first
            // connect fails.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int closedPort = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            using (HostServer host = StartHost())
            {
                var wire = new WireProtocolAsf(false) { WorkstationId = Guid.NewGuid(), Username = "tester", AppReference = "", InteroperabilityIds = new ushort[] { 99 } };
                Assert.False(await Handshake(wire, closedPort));
                // The same wire object must handshake after the failed connect.
                Assert.True(await Handshake(wire, host.Port));
                wire.Close();
            }
        }

        [Fact]
        public void ClosingAClientThatNeverConnectedEndsQuietly()
        {
            new ClientApplication(false).Close();
        }

        [Fact]
        public async Task AnAcceptedCertificateErrorWithoutACertificateStillConnects()
        {
            using (HostServer host = StartHost())
            {
                var application = new ClientApplication(false);
                var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                application.ConnectSucceeded += (s, e) => connected.TrySetResult(true);
                application.ConnectFailed += (s, e) => connected.TrySetException(e.Exception);
                // unchecked is needed because the literal is above int.MaxValue, so its bits
                // become a negative int. The error comes with Action Accepted, and
                // ConnectSucceeded must follow; a ConnectFailed faults the task with its
                // exception.
                var certError = new ProxyCertError { Error = unchecked((int)0xC004C031), Action = ProxyCertAction.Accepted };
                application.Connect("TCP", host.Port, "cCLP", "127.0.0.1", "", ItemNameType.Host, "HOST-A", "viewer", "secret",
                    MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER, MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT, 1, certError);
                Assert.True(await connected.Task.WaitAsync(Timeout));
                application.Close();
            }
        }

        /// <summary>
        /// A write over 64 KiB then a small one, flushed; the reader must get exactly those bytes.
        /// </summary>
        static async Task Exchange(Stream from, Stream to)
        {
            // 200 KiB plus 100 bytes, with Random seeded by the length so each run sends the same
            // bytes. The first write alone is over 64 KiB.
            var data = new byte[200 * 1024 + 100];
            new Random(data.Length).NextBytes(data);
            // The writes run on their own task so the reader drains at the same time, and a write
            // that waits for the reader cannot stall the test.
            Task write = Task.Run(async () =>
            {
                await from.WriteAsync(data, 0, 200 * 1024);
                await from.WriteAsync(data, 200 * 1024, 100);
                await from.FlushAsync();
            });
            var got = new byte[data.Length];
            // ReadExactlyAsync keeps reading until every byte is in and throws
            // EndOfStreamException if the stream ends first.
            await to.ReadExactlyAsync(got).AsTask().WaitAsync(Timeout);
            // The write task is awaited after the read, so a write fault still fails the test.
            await write.WaitAsync(Timeout);
            Assert.Equal(data, got);
        }
    }
}
