// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator;

namespace RemoteHost
{
    /// <summary>
    /// The web sign-on pages, served on 127.0.0.1: the start page sets the cookie that holds the
    /// access token and sends the browser on to the completion page.
    /// </summary>
    class HostSignOn : IDisposable
    {
        const string CookieName = "SignOnToken";
        readonly HttpListener listener = new HttpListener();
        readonly string address;

        public HostSignOn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(address);
            listener.Start();
            HostServer.Print("web sign-on pages at {0}signon", address);
            Task.Run(Serve);
        }

        /// <summary>
        /// The access token the start page hands out.
        /// </summary>
        public string Token { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Names the pages in the negotiator's first message.
        /// </summary>
        public void AddRecords(AuthMsgInitialMessage message)
        {
            message.Records[authMessageRecordField.CN_FIELD_AUTHMETHODS] = "ACCESSTOKEN";
            message.Records[authMessageRecordField.CN_FIELD_SIGNON_START_URL] = address + "signon";
            message.Records[authMessageRecordField.CN_FIELD_SIGNON_COMPLETE_URL] = address + "signon/complete";
            message.Records[authMessageRecordField.CN_FIELD_SIGNON_COOKIENAME] = CookieName;
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                HostServer.Print("web sign-on: page {0} asked for", path);
                if (path == "/signon")
                {
                    context.Response.Headers.Add("Set-Cookie", CookieName + "=" + Token + "; Path=/");
                    context.Response.Redirect(address + "signon/complete");
                }
                else if (path != "/signon/complete")
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close(Encoding.UTF8.GetBytes("<html><body>" + path + "</body></html>"), false);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
