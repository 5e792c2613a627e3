/*
 * Opens WebSocket connections for both WS and WSS from one registered factory. OpenAsync builds a
 * SocketsHttpHandler whose TLS certificate callback is a CertificateCheck, connects a
 * ClientWebSocket through an HttpMessageInvoker over that handler, and then wraps the socket in a
 * WebSocketBinaryStream. The CertificateCheck is filled in during the handshake, and its CertError
 * and Stream are read after connecting to set TrustedSSLCertificate and the security level. The
 * stream buffers writes and sends each flush as one binary message. Reads hand back message bytes
 * until the peer closes. Close disposes the stream, then the socket, then the invoker.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;
using Proxy.Mono.Transport.TransportSSL;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.TransportWebSockets
{
    /// <summary>
    /// WebSocket connection to ws://host:port/ (WS) or wss://host:port/ (WSS), carrying the data
    /// in binary messages.
    /// </summary>
    public class TransportWebSockets : ITransport
    {
        private readonly SslProtocols sslProtocols;
        /// <summary>
        /// Set by the factory's Create and overwritten by OpenAsync; TransportProtocol returns it.
        /// </summary>
        private TransportProtocols protocol;
        private HttpMessageInvoker invoker;
        private ClientWebSocket socket;
        private WebSocketBinaryStream stream;
        private bool allowUntrusted;
        /// <summary>
        /// Kept so that a value set before OpenAsync still reaches the stream, which is created
        /// only after connecting.
        /// </summary>
        private bool flushAfterEveryWrite;
        private string securityLevel;

        private TransportWebSockets(SslProtocols sslProtocols, TransportProtocols protocol)
        {
            this.sslProtocols = sslProtocols;
            this.protocol = protocol;
        }

        public static void Initialize(SslProtocols sslProtocols)
        {
            // A single factory serves both schemes; Create passes the requested protocol into the
            // new transport.
            var factory = new Factory(sslProtocols);
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.WS, factory);
            TransportManager.Instance.RegisterTransportFactory(TransportProtocols.WSS, factory);
        }

        /// <summary>
        /// For WSS the certificate rule and exceptions are those of the SSL transport.
        /// </summary>
        public async Task<TransportConnectionAttributes> OpenAsync(TransportProtocols protocol, string host, int port, ProxyCertError proxyCertError, IProgress<ProgressState> progress = null, CancellationToken cancel = default)
        {
            if (protocol != TransportProtocols.WS && protocol != TransportProtocols.WSS)
            {
                throw new UnknownProtocolException();
            }
            // Records the protocol actually opened, so TransportProtocol matches it even if the
            // instance was created for the other scheme.
            this.protocol = protocol;
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_CONNECTING);
            }
            // The SSL options of the handler, unlike ClientWebSocketOptions, take the protocols.
            var check = new CertificateCheck(allowUntrusted, proxyCertError);
            var handler = new SocketsHttpHandler();
            handler.SslOptions.EnabledSslProtocols = sslProtocols;
            handler.SslOptions.RemoteCertificateValidationCallback = check.Validate;
            // Passing this invoker to ConnectAsync is what makes the handler's SSL options and
            // callback apply to the WebSocket handshake.
            invoker = new HttpMessageInvoker(handler);
            socket = new ClientWebSocket();
            var uri = new UriBuilder(protocol == TransportProtocols.WSS ? "wss" : "ws", host, port, "/").Uri;
            try
            {
                await socket.ConnectAsync(uri, invoker, cancel).ConfigureAwait(false);
            }
            // The handler reports every TLS failure, the refused certificate included, this way.
            catch (Exception ex) when (ex.InnerException is HttpRequestException && ((HttpRequestException)ex.InnerException).HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                // Close disposes the partly built socket and invoker first. HandshakeFailure then
                // logs ex and returns UntrustedCertificateException when the callback refused the
                // certificate, otherwise FailedSSLAuthentication.
                Close();
                throw check.HandshakeFailure(ex);
            }
            catch
            {
                // Any other failure, cancellation included, is rethrown unchanged after the same
                // cleanup.
                Close();
                throw;
            }
            // The stream exists only once the connection is up, and it takes the flush mode stored
            // so far.
            stream = new WebSocketBinaryStream(socket) { FlushAfterEveryWrite = flushAfterEveryWrite };
            // Always false for WS. For WSS it is true only when the callback saw no policy errors.
            // A certificate accepted because untrusted ones are allowed still leaves CertError
            // set, so this reads false.
            TrustedSSLCertificate = protocol == TransportProtocols.WSS && check.CertError == null;
            // check.Stream is null when the callback never ran or its sender was not an SslStream,
            // and the level then stays null.
            securityLevel = check.Stream == null ? null : SSLSecurityProperties.GetSecurityLevelString(check.Stream);
            if (progress != null)
            {
                progress.Report(ProgressState.NSMPROGRESSSTATE_COMPLETE);
            }
            // The returned CertError can be passed back as proxyCertError on a later OpenAsync, so
            // a certificate with the same subject is accepted then.
            return new TransportConnectionAttributes(new PeerConnection { Protocol = protocol, Address = new PeerAddress { Name = host, Port = port } }, check.CertError);
        }

        public void Close(bool terminate = false)
        {
            // The stream goes first because disposing it sends pending bytes and the close message
            // over the socket, which must not be disposed yet.
            if (stream != null)
            {
                stream.Dispose();
            }
            if (socket != null)
            {
                socket.Dispose();
            }
            if (invoker != null)
            {
                invoker.Dispose();
            }
        }

        public Stream GetStream()
        {
            // Null until OpenAsync has connected.
            return stream;
        }

        public TransportProtocols TransportProtocol
        {
            get { return protocol; }
        }

        public bool AllowUntrustedCertificate
        {
            set { allowUntrusted = value; }
        }

        /// <summary>
        /// Writes may wait in the stream until it is flushed.
        /// </summary>
        public bool NeedFlush
        {
            get { return true; }
        }

        public bool FlushAfterEveryWrite
        {
            // Forwarded to a live stream as well, so a change takes effect in the middle of a
            // connection.
            set
            {
                flushAfterEveryWrite = value;
                if (stream != null)
                {
                    stream.FlushAfterEveryWrite = value;
                }
            }
        }

        public bool TrustedSSLCertificate { get; set; }

        /// <summary>
        /// Null for WS: the description comes from the upgraded TLS stream, if any.
        /// </summary>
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
                return new TransportWebSockets(sslProtocols, protocol);
            }
        }
    }

    /// <summary>
    /// Stream over a WebSocket that carries binary messages, for either end. Reads return the
    /// bytes of received messages, a message spread over as many reads as needed, and 0 once the
    /// peer has closed. Writes wait until Flush (or 64 KiB), unless FlushAfterEveryWrite sends
    /// each at once. Disposing flushes, closes the WebSocket and disposes it.
    /// </summary>
    public class WebSocketBinaryStream : Stream
    {
        /// <summary>
        /// Buffered bytes that force a send even without Flush.
        /// </summary>
        private const int MaxPending = 64 * 1024;
        private readonly WebSocket socket;
        /// <summary>
        /// Collects written bytes between sends; it is emptied with SetLength(0) and reused.
        /// </summary>
        private readonly MemoryStream pending = new MemoryStream();
        /// <summary>
        /// Serializes writes, flushes and the close so that sends never overlap and a message is
        /// never interleaved with another.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Once set, reads return 0 without calling ReceiveAsync again.
        /// </summary>
        private bool closed;
        private bool disposed;

        public WebSocketBinaryStream(WebSocket socket)
        {
            this.socket = socket;
        }

        public bool FlushAfterEveryWrite { get; set; }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        {
            // An empty buffer returns 0 at once. A message larger than the buffer arrives over
            // several receives, and each one is returned separately.
            while (!closed && buffer.Length > 0)
            {
                ValueWebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(buffer, cancel).ConfigureAwait(false);
                }
                catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
                {
                    // A peer that drops the connection without a close message is treated as end
                    // of stream, not as an error.
                    closed = true;
                    break;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    closed = true;
                    // Answers the peer's close by sending what is pending and our own close
                    // message.
                    await CloseOutputAsync().ConfigureAwait(false);
                    break;
                }
                // Zero-byte receives, such as an empty message, are skipped by looping. Non-close
                // messages of any type are returned as bytes.
                if (result.Count > 0)
                {
                    return result.Count;
                }
            }
            return 0;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancel = default)
        {
            await sendLock.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // With FlushAfterEveryWrite off, writes of 40 KiB and then 30 KiB leave 70 KiB
                // pending, which reaches MaxPending, so both go out as one 70 KiB message.
                pending.Write(buffer.Span);
                if (FlushAfterEveryWrite || pending.Length >= MaxPending)
                {
                    await SendPendingAsync(cancel).ConfigureAwait(false);
                }
            }
            finally
            {
                sendLock.Release();
            }
        }

        public override async Task FlushAsync(CancellationToken cancel)
        {
            await sendLock.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                await SendPendingAsync(cancel).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task SendPendingAsync(CancellationToken cancel)
        {
            if (pending.Length > 0)
            {
                // GetBuffer avoids a copy, and the length limits the send to the bytes written.
                // Each send is one complete binary message.
                await socket.SendAsync(new ReadOnlyMemory<byte>(pending.GetBuffer(), 0, (int)pending.Length), WebSocketMessageType.Binary, true, cancel).ConfigureAwait(false);
                // Cleared only after the send succeeds, so a failed send leaves the bytes pending.
                pending.SetLength(0);
            }
        }

        /// <summary>
        /// Sends what is pending and the close message, giving up after 5 seconds.
        /// </summary>
        private async Task CloseOutputAsync()
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                try
                {
                    await sendLock.WaitAsync(timeout.Token).ConfigureAwait(false);
                    try
                    {
                        // Sending is allowed only while our side has not closed yet. After
                        // CloseSent, Closed or Aborted, both sends are skipped.
                        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                        {
                            await SendPendingAsync(timeout.Token).ConfigureAwait(false);
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        sendLock.Release();
                    }
                }
                catch (Exception)
                {
                    // The peer may be gone already; the connection ends either way.
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                // The flag makes a second Dispose do nothing, so the close message is sent at most
                // once.
                disposed = true;
                // Blocks the caller for up to the 5-second timeout of CloseOutputAsync.
                CloseOutputAsync().GetAwaiter().GetResult();
                socket.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The array overloads wrap the buffer in Memory and share the logic of the Memory-based
        /// methods.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel)
        {
            return ReadAsync(new Memory<byte>(buffer, offset, count), cancel).AsTask();
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancel)
        {
            return WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancel).AsTask();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The synchronous members block on the asynchronous ones.
            return ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        }

        public override void Flush()
        {
            FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            // The stream is not seekable, so length, position and seeking all throw.
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
