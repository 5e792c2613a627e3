// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;

namespace RemoteHost
{
    /// <summary>
    /// Accepts viewers and runs each one's connection: the ASF handshake through WireProtocolAsf in
    /// server mode, then the sign-on through the project's own negotiator and cryptography.
    /// </summary>
    public class HostServer : IDisposable
    {
        readonly HostSettings settings;
        HostListener listener;
        volatile bool stopped;

        public HostServer(HostSettings settings)
        {
            this.settings = settings;
        }

        public int Port { get { return listener.Port; } }

        public void Start()
        {
            listener = new HostListener(settings.Protocol, "localhost", settings.Port);
            Print("listening on 127.0.0.1:{0} ({1}), serving {2}", listener.Port, settings.Protocol, string.Join(", ", settings.Hosts));
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Dispose();
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                Stream stream;
                try
                {
                    stream = await listener.AcceptAsync();
                }
                catch (Exception e)
                {
                    if (stopped)
                        return;
                    Print("connection refused: {0}", e.Message);
                    continue;
                }
                Print("viewer connected");
                new HostConnection(settings, stream).Run();
            }
        }

        public static void Print(string format, params object[] args)
        {
            Console.WriteLine("RemoteHost: " + string.Format(format, args));
        }
    }

    /// <summary>
    /// One viewer's connection.
    /// </summary>
    class HostConnection
    {
        readonly HostSettings settings;
        readonly Stream stream;
        readonly WireProtocolAsf wire = new WireProtocolAsf(true);
        readonly ICryptoV6 crypto;
        readonly ConnectionNegotiatorMediumHandler negotiator;
        readonly HostApplication application = new HostApplication();
        bool signedOn;

        public HostConnection(HostSettings settings, Stream stream)
        {
            this.settings = settings;
            this.stream = stream;
            crypto = new CryptoV6(null, user => user == settings.User ? settings.Password : null);
            negotiator = new ConnectionNegotiatorMediumHandler(true, false, null, crypto, ItemNameType.Host, "");
        }

        public void Run()
        {
            wire.ApplicationName = "sRC2";
            wire.AppReference = "";
            wire.WorkstationId = Guid.NewGuid();
            wire.Username = settings.Hosts.Length > 0 ? settings.Hosts[0] : "RemoteHost";
            wire.InteroperabilityIds = new ushort[] { 99 };
            wire.RegisterIncomingMediumHandler(negotiator);
            wire.RegisterOutgoingMediumHandler(negotiator);
            wire.RegisterIncomingMediumHandler(application);
            HostClipboard.Register(wire, settings);

            wire.HandshakeComplete += (s, e) => { HostServer.Print("handshake complete, asking for the password"); negotiator.Start(); };
            negotiator.CredentialsAccepted += s => { signedOn = true; HostServer.Print("user {0} signed on", negotiator.Username); wire.SetCryptography(crypto); };
            negotiator.CredentialsDenied += (s, e) => HostServer.Print("refused user {0}: wrong password", negotiator.Username);
            negotiator.MediumHandlerOutgoingStopped += s =>
            {
                if (signedOn)
                    wire.EnableOutgoingEncryption();
                else
                    wire.Close();
            };
            wire.PeerAppSinkAttached += (s, e) => application.SinkAttached(e.PeerApplication);
            wire.Error += (s, e) => HostServer.Print("error: {0}", e.Exception.Message);
            wire.Disconnected += (s, e) => HostServer.Print("viewer disconnected");
            wire.Connect(new AcceptedTransport(stream, ProtocolUtilities.ParseProtocolString(settings.Protocol)), ProtocolUtilities.ParseProtocolString(settings.Protocol), "viewer", 1);
        }
    }

    /// <summary>
    /// The host's side of the remote-control application.
    /// </summary>
    class HostApplication : IAsfMediumHandlerIncoming
    {
        IAsfDataWriter writer;

        public MediumType IncomingMediumId { get { return MediumType.MEDIUM_INPUTCONTROL; } }

        public void InitIncoming(IAsfDataWriter writer)
        {
            this.writer = writer;
        }

        public void SinkAttached(string peerApplication)
        {
            string application = Const.PeerAppFromLocalApp(peerApplication);
            HostServer.Print("viewer application {0} attached, answering {1}", peerApplication, application);
            writer.SendSysFyiAppSinkAttached(application);
        }

        public void OnStartIncoming()
        {
        }

        public void OnStopIncoming()
        {
        }

        public Task ProcessData(byte[] data, int offset, int count)
        {
            return Task.CompletedTask;
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
        {
        }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
        {
        }
    }

    /// <summary>
    /// An accepted connection as the transport WireProtocolAsf drives: it is open already.
    /// </summary>
    class AcceptedTransport : ITransport
    {
        readonly Stream stream;

        public AcceptedTransport(Stream stream, TransportProtocols protocol)
        {
            this.stream = stream;
            TransportProtocol = protocol;
        }

        public Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port, ProxyCertError proxyCertError, IProgress<Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef.ProgressState> progress = null, CancellationToken cancel = default)
        {
            var peer = new PeerConnection { Protocol = protocol, Address = new PeerAddress { Name = host, Port = port } };
            return Task.FromResult(new TransportConnectionAttributes(peer, null));
        }

        public void Close(bool disposing = false)
        {
            stream.Dispose();
        }

        public Stream GetStream()
        {
            return stream;
        }

        public TransportProtocols TransportProtocol { get; private set; }
        public bool AllowUntrustedCertificate { set { } }
        public bool NeedFlush { get { return false; } }
        public bool FlushAfterEveryWrite { set { } }
        public bool TrustedSSLCertificate { get; set; }
        public string SecurityLevelString { get { return null; } }
    }
}
