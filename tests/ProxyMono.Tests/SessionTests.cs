using System;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// A ClientApplication, through its ClientSession, against the stand-in host.
    /// </summary>
    public class SessionTests
    {
        static SessionTests()
        {
            Transports.Register();
            ClientApplication.InteroperabilityIds = new ushort[] { 99 };
            ClientApplication.CryptoV6Factory = new CryptoV6Factory();
        }

        static HostServer StartHost(string protocol)
        {
            var host = new HostServer(new HostSettings { Protocol = protocol, Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "HOST-A" } });
            host.Start();
            return host;
        }

        /// <summary>
        /// Connects and returns the exception of ConnectFailed, or null when it connected.
        /// </summary>
        static async Task<Exception> Connect(HostServer host, string protocol, string password, bool allowUntrusted = true)
        {
            var outcome = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            var application = new ClientApplication(false) { NetworkName = "tester", AllowUntrustedCertificate = allowUntrusted };
            application.ConnectSucceeded += (s, e) => outcome.TrySetResult(null);
            application.ConnectFailed += (s, e) => outcome.TrySetResult(e.Exception);
            application.Connect(protocol, host.Port, "cRC2", "localhost", "", ItemNameType.Host, "HOST-A", "viewer", password,
                MediumType.MEDIUM_SCREENDISPLAY, MediumType.MEDIUM_INPUTCONTROL, 162);
            try
            {
                return await outcome.Task.WaitAsync(TimeSpan.FromSeconds(20));
            }
            finally
            {
                application.Close();
            }
        }

        [Theory]
        [InlineData("TCP")]
        [InlineData("SSL")]
        [InlineData("WS")]
        [InlineData("WSS")]
        public async Task TheRightPasswordConnects(string protocol)
        {
            using (var host = StartHost(protocol))
            {
                Assert.Null(await Connect(host, protocol, "secret"));
            }
        }

        [Fact]
        public async Task AWrongPasswordEndsInCredentialsDenied()
        {
            using (var host = StartHost("TCP"))
            {
                Assert.IsType<CredentialsDeniedException>(await Connect(host, "TCP", "guess"));
            }
        }

        [Fact]
        public async Task AnUntrustedCertificateIsRefusedUnlessAllowed()
        {
            using (var host = StartHost("SSL"))
            {
                Assert.IsType<UntrustedCertificateException>(await Connect(host, "SSL", "secret", false));
                Assert.Null(await Connect(host, "SSL", "secret", true));
            }
        }
    }
}
