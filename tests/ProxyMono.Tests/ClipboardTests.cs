/*
 * Tests a viewer-side MessageServer on a ClientApplication connected to a HostServer over the
 * clipboard media pair. Connect starts the host, connects, and waits for ConnectSucceeded or
 * ConnectFailed. Dispose then closes the application and the host. One test puts a file to the
 * host and fetches it back through HostDataObject; the other checks that RemoteTable reports a
 * failing request's error in Result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// A viewer's MessageServer on a ClientApplication's clipboard media against the stand-in
    /// host's clipboard; 002's ProxyDataObject fetches through RemoteTable.
    /// </summary>
    public class ClipboardTests : IDisposable
    {
        /// <summary>
        /// Runs once, before the first test, setting the process-wide transports, interoperability
        /// IDs and crypto factory ahead of any connection.
        /// </summary>
        static ClipboardTests()
        {
            Transports.Register();
            ClientApplication.InteroperabilityIds = new ushort[] { 99 };
            ClientApplication.CryptoV6Factory = new CryptoV6Factory();
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own host and
        /// application.
        /// </summary>
        readonly HostServer host = new HostServer(new HostSettings { Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "HOST-A" }, Clipboard = "text on the host" });
        readonly ClientApplication application = new ClientApplication(false) { NetworkName = "tester" };

        async Task<MessageServer> Connect()
        {
            host.Start();
            // Created on the same application, before Connect starts it.
            var server = new MessageServer(application);
            var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            application.ConnectSucceeded += (s, e) => connected.TrySetResult(true);
            // A failed connect faults the task, so the await below rethrows its exception.
            // WaitAsync turns a missing answer into a TimeoutException after 20 seconds.
            application.ConnectFailed += (s, e) => connected.TrySetException(e.Exception);
            application.Connect("TCP", host.Port, "cCLP", "localhost", "", ItemNameType.Host, "HOST-A", "viewer", "secret",
                MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER, MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT, 1);
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(20));
            return server;
        }

        public void Dispose()
        {
            application.Close();
            host.Dispose();
        }

        /// <summary>
        /// Declares the format as delay-rendered with its size, then caches the bytes under a
        /// FormatEtc with the same format, name and index.
        /// </summary>
        static void Add(ProxyDataObject data, ushort format, string name, int index, byte[] bytes, int size)
        {
            data.DelayRenderData(format, name, FormatEtc.DVASPECT_CONTENT, (uint)Tymed.File, (uint)size, index, true);
            data.CacheData(new FormatEtc(format, name, index, true, Tymed.File), bytes);
        }

        [Fact]
        public async Task AFilePutToTheHostComesBackWholeThroughFileContents()
        {
            MessageServer server = await Connect();
            var contents = new byte[100000];
            new Random(1).NextBytes(contents);
            var put = new HostDataObject(null);
            var descriptor = new FileDescriptor { dwFlags = ProxyDataObject.FD.FILESIZE, nFileSizeLow = (uint)contents.Length, cFileName = "a.bin" };
            // A file group is a count, here 1, followed by that many descriptors.
            byte[] group = BitConverter.GetBytes(1).Concat(descriptor.GetBytes()).ToArray();
            Add(put, ProxyDataObject.CF_FILEGROUPDESCRIPTORW, ClipboardFormatNames.CFSTR_FILEDESCRIPTORW, -1, group, group.Length);
            // The file contents entry sits at index 0. Its data is the file's name in UTF-16, and
            // its declared size is the file's length, 100000.
            Add(put, ProxyDataObject.CF_FILECONTENTS, ClipboardFormatNames.CFSTR_FILECONTENTS, 0, Encoding.Unicode.GetBytes("a.bin"), contents.Length);
            put.Files["a.bin"] = new MemoryStream(contents);
            server.Provider = put.ServeDataset;
            server.SendChanged();

            // The host fetches the put; once its clipboard offers the file, take it back.
            var viewer = new HostDataObject(null);
            // data_ names the file to store, so the fetched contents land in viewer.Files["copy"].
            var file = new FormatEtc(ProxyDataObject.CF_FILECONTENTS, ClipboardFormatNames.CFSTR_FILECONTENTS, 0, false, Tymed.File) { data_ = Encoding.Unicode.GetBytes("copy") };
            // Polls up to 100 times, 50 ms apart (about five seconds), until the host's clipboard
            // offers the file contents.
            for (int tries = 0; viewer.GetCacheEntry(file) == null && tries < 100; tries++)
            {
                await Task.Delay(50);
                await viewer.DelayRenderDataset(server);
            }
            Assert.Equal(0, await viewer.RenderDataViaDataset(file));
            Assert.Equal(contents, viewer.Files["copy"].ToArray());
        }

        [Fact]
        public async Task AFailingRequestSetsResultToItsError()
        {
            var table = new RemoteTable(await Connect());
            // Asks for CF_DIB, passing the format number as a string, while the host's clipboard
            // holds only text.
            table.SetDataset("data", ProxyDataObject.CF_DIB.ToString());
            await table.EnumerateAsync();
            Assert.Equal(unchecked((int)0x80040064), table.Result); // DV_E_FORMATETC: not on the host's clipboard
        }
    }
}
