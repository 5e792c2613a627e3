// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.IO;
using System.Linq;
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
    /// server mode, the sign-on through the project's own negotiator and cryptography, then the
    /// host the viewer names: its screen out, its input in.
    /// </summary>
    public class HostServer : IDisposable
    {
        /// <summary>
        /// SYS_FYI_ERRORCODE for a viewer that asks for a host not listed in the settings.
        /// </summary>
        public const int HostNotServed = unchecked((int)0xC004C021);

        readonly HostSettings settings;
        HostListener listener;
        volatile bool stopped;

        public HostServer(HostSettings settings)
        {
            this.settings = settings;
        }

        public int Port { get { return listener.Port; } }

        /// <summary>
        /// The web sign-on pages, when the settings ask for web sign-on.
        /// </summary>
        internal HostSignOn SignOn { get; private set; }

        /// <summary>
        /// A copy of a viewer's frame buffer each time all of it has been sent.
        /// </summary>
        public event Action<uint[]> ScreenSent;

        /// <summary>
        /// Each key and mouse event a viewer sends; Ignored when it holds no input control.
        /// </summary>
        public event Action<HostInput> InputReceived;

        /// <summary>
        /// What the host has switched for a viewer, at its start and after each change.
        /// </summary>
        public event Action<HostState> StateChanged;

        /// <summary>
        /// A viewer's connection ended.
        /// </summary>
        public event Action ViewerDisconnected;

        /// <summary>
        /// The host's clipboard each time a viewer has put its own.
        /// </summary>
        public event Action<HostDataObject> ClipboardPut;

        public void Start()
        {
            listener = new HostListener(settings.Protocol, "localhost", settings.Port);
            if (settings.WebSignOn)
                SignOn = new HostSignOn();
            Print("listening on 127.0.0.1:{0} ({1}), serving {2}", listener.Port, settings.Protocol, string.Join(", ", settings.Hosts.Concat(settings.Recordings.Select(r => "recording " + r.Name))));
            Task.Run(AcceptLoop);
        }

        public void Dispose()
        {
            stopped = true;
            listener.Dispose();
            SignOn?.Dispose();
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
                new HostConnection(this, settings, stream).Run();
            }
        }

        public static void Print(string format, params object[] args)
        {
            Console.WriteLine("RemoteHost: " + string.Format(format, args));
        }

        internal void OnViewerDisconnected()
        {
            ViewerDisconnected?.Invoke();
        }

        internal void OnClipboardPut(HostDataObject put)
        {
            ClipboardPut?.Invoke(put);
        }

        internal void OnScreenSent(uint[] frame)
        {
            ScreenSent?.Invoke(frame);
        }

        internal void OnInputReceived(HostInput input)
        {
            InputReceived?.Invoke(input);
        }

        internal void OnStateChanged(HostState state)
        {
            HostServer.Print("host state: {0}", state);
            StateChanged?.Invoke(state);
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
        readonly HostApplication application;
        readonly HostScreen screen;
        readonly HostControls controls;
        bool signedOn;

        readonly Action disconnected;
        readonly Action<HostDataObject> clipboardPut;

        public HostConnection(HostServer server, HostSettings settings, Stream stream)
        {
            disconnected = server.OnViewerDisconnected;
            clipboardPut = server.OnClipboardPut;
            this.settings = settings;
            this.stream = stream;
            // With web sign-on the only user is the token user, whose password is the pages' token.
            crypto = new CryptoV6(null, user => server.SignOn == null ? (user == settings.User ? settings.Password : null)
                : user == ConnectionNegotiatorMediumHandler.TokenUser ? server.SignOn.Token : null);
            negotiator = new ConnectionNegotiatorMediumHandler(true, false, null, crypto, ItemNameType.Host, "");
            server.SignOn?.AddRecords(negotiator.InitialMessage);
            application = new HostApplication(input =>
            {
                input.Ignored = !controls.ViewerHasInputControl;
                if (input.Ignored)
                    HostServer.Print("viewer input ignored, it has no input control: {0}", input);
                else
                    HostServer.Print("viewer input: {0}{1}", input, input.IsKey ? "" : "; sending POINTER_POSITION");
                if (!input.IsKey && !input.Ignored)
                    screen.MovePointer(input.X, input.Y);
                server.OnInputReceived(input);
            });
            screen = new HostScreen(server.OnScreenSent) { Started = () => { application.RequestInput(); SendHostMessage(); } };
            controls = new HostControls(() => application.Writer, server.OnStateChanged);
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
            wire.RegisterOutgoingMediumHandler(screen);
            HostClipboard.Register(wire, settings, clipboardPut);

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
            wire.ReqConnect += (s, e) => OnReqConnect(e.itemType, e.ItemName);
            wire.SetPlayTime += (s, e) => screen.SetPlayTime(e);
            wire.SysReqAppOptions += (s, e) => controls.RequestOptions(e.GetAppOptions());
            wire.ReqGrantControl += (s, e) => controls.Grant(e.flags);
            wire.ReqReleaseControl += (s, e) => controls.Release();
            wire.RequestCommand += (s, e) => controls.Command(e.Request, e.Data);
            wire.Error += (s, e) => HostServer.Print("error: {0}", e.Exception.Message);
            wire.Disconnected += (s, e) =>
            {
                HostServer.Print("viewer disconnected");
                screen.Stop(true);
                disconnected();
            };
            wire.Connect(new AcceptedTransport(stream, ProtocolUtilities.ParseProtocolString(settings.Protocol)), ProtocolUtilities.ParseProtocolString(settings.Protocol), "viewer", 1);
        }

        /// <summary>
        /// The settings' host message, once the host's screen runs. Its info as 001's
        /// HostDef.MessageId: allow OK, allow Disconnect, message 1 waiting for permission.
        /// </summary>
        void SendHostMessage()
        {
            HostMessageSettings message = settings.HostMessage;
            if (message == null)
                return;
            uint info = (message.Ok ? 0x10000000u : 0) | (message.Disconnect ? 0x20000000u : 0) | (message.WaitingForPermission ? 1u : 0);
            HostServer.Print("sending the host message \"{0}\" (info 0x{1:x8})", message.Text, info);
            application.Writer.SendSysFyiShowMessage(MediumType.MEDIUM_INPUTCONTROL, info, 1, message.Text);
        }

        /// <summary>
        /// A host in the settings gets its screen and is asked for input, a recording in the
        /// settings (item type Session or SessionFile) is played; anything else gets
        /// HostNotServed and the connection closes.
        /// </summary>
        void OnReqConnect(ItemNameType itemType, string name)
        {
            if (itemType == ItemNameType.Host && settings.Hosts.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                HostServer.Print("viewer asks for host {0}: served here", name);
                screen.HostName = name;
                screen.TextMode = settings.DosHosts.Contains(name, StringComparer.OrdinalIgnoreCase);
                controls.Start(settings.MacHosts.Contains(name, StringComparer.OrdinalIgnoreCase));
                return;
            }
            var recording = settings.Recordings.FirstOrDefault(r => itemType != ItemNameType.Host && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (recording != null)
            {
                HostServer.Print("viewer asks for recording {0} ({1} s): served here", name, recording.Length);
                screen.HostName = name;
                screen.Recording = recording;
                return;
            }
            HostServer.Print("viewer asks for {0} {1}: not served here, sending error 0x{2:X8} and closing", itemType, name, HostServer.HostNotServed);
            wire.SendSysFyiErrorCode(HostServer.HostNotServed);
            // A moment later, once the requests the viewer sent on are read: a socket closed with
            // unread data is reset, and the reset can overtake the error code.
            Task.Delay(2000).ContinueWith(t => wire.Close());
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

        public void Close(bool terminate = false)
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
