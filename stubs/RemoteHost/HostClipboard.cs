// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Ionic.Zlib;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace RemoteHost
{
    /// <summary>
    /// The host's side of the clipboard applications on one connection: it writes
    /// MEDIUM_CLIPBOARDTRANSFER_SERVER (uncompressed) and reads MEDIUM_CLIPBOARDTRANSFER_CLIENT
    /// (zlib, as a ClientApplication writes it), with a MessageServer over the two. It serves the
    /// host's clipboard; when the viewer says its clipboard changed, it fetches it and makes it
    /// the host's.
    /// </summary>
    class HostClipboard : IAsfMediumHandlerIncoming, IAsfMediumHandlerOutgoing
    {
        // The host's clipboard: one per settings, that is per stand-in host.
        static readonly ConditionalWeakTable<HostSettings, StrongBox<HostDataObject>> boards = new ConditionalWeakTable<HostSettings, StrongBox<HostDataObject>>();

        readonly StrongBox<HostDataObject> board;
        readonly RingBufferStream incoming = new RingBufferStream();
        readonly RingBufferStream outgoing = new RingBufferStream();
        readonly MessageServer server;
        readonly Action<HostDataObject> taken;

        public static void Register(WireProtocolAsf wire, HostSettings settings, Action<HostDataObject> taken)
        {
            var clipboard = new HostClipboard(boards.GetValue(settings, s => new StrongBox<HostDataObject>(new HostDataObject(s.Clipboard))), taken);
            wire.RegisterIncomingMediumHandler(clipboard);
            wire.RegisterOutgoingMediumHandler(clipboard);
            wire.Disconnected += (s, e) => { clipboard.incoming.CancelCurrentOperations(); clipboard.outgoing.CancelCurrentOperations(); };
        }

        HostClipboard(StrongBox<HostDataObject> board, Action<HostDataObject> taken)
        {
            this.board = board;
            this.taken = taken;
            server = new MessageServer(new ZlibStream(incoming, CompressionMode.Decompress), outgoing);
            server.Provider = (dataset, request, send) =>
            {
                HostServer.Print("clipboard: the viewer asks for {0} {1}", dataset, request);
                return board.Value.ServeDataset(dataset, request, send);
            };
            server.Changed += () => _ = TakeViewersClipboard();
        }

        async Task TakeViewersClipboard()
        {
            var put = new HostDataObject(null);
            await put.Fetch(server);
            board.Value = put;
            HostServer.Print("clipboard: the viewer put {0}", put);
            taken(put);
        }

        public MediumType IncomingMediumId { get { return MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT; } }

        public MediumType OutgoingMediumId { get { return MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER; } }

        public void InitIncoming(IAsfDataWriter writer)
        {
        }

        public void OnStartIncoming()
        {
        }

        public void OnStopIncoming()
        {
            incoming.CancelCurrentOperations();
        }

        public Task ProcessData(byte[] data, int offset, int count)
        {
            return incoming.WriteAsync(data, offset, count);
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
        {
        }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
        {
        }

        public Stream GetOutgoingStream()
        {
            return outgoing;
        }

        /// <summary>
        /// The viewer asked for the host's clipboard medium: start it, and ask for the viewer's.
        /// </summary>
        public void OnStartOutgoing(IAsfDataWriter writer, int requestedProtocolVersion)
        {
            HostServer.Print("clipboard: the viewer opened the clipboard channel");
            writer.SendMediumStart(OutgoingMediumId);
            writer.SendMediumControlReqStart(IncomingMediumId, (ushort)requestedProtocolVersion);
        }

        public void OnRequestStopOutgoing()
        {
            outgoing.CancelCurrentOperations();
        }
    }

    /// <summary>
    /// A clipboard in memory: CF_UNICODETEXT, and files as FILEGROUPDESCRIPTORW plus a
    /// FILECONTENTS entry per file whose data is the file's name, its contents in Files.
    /// </summary>
    public class HostDataObject : ProxyDataObject
    {
        public readonly Dictionary<string, MemoryStream> Files = new Dictionary<string, MemoryStream>();
        MemoryStream reading;

        public HostDataObject(string text)
        {
            Log = new InstanceLogger(new Logger("RemoteHost"), this);
            if (text != null)
            {
                byte[] data = Encoding.Unicode.GetBytes(text + "\0");
                DelayRenderData(CF_UNICODETEXT, "", FormatEtc.DVASPECT_CONTENT, (uint)Tymed.File, (uint)data.Length, -1, true);
                CacheData(new FormatEtc(CF_UNICODETEXT), data);
            }
        }

        /// <summary>
        /// Takes the peer's clipboard: its formats, then each payload, files into Files under
        /// their descriptors' names.
        /// </summary>
        public async Task Fetch(MessageServer peer)
        {
            await DelayRenderDataset(peer);
            foreach (var etc in formats_.Where(f => f.format_ != CF_FILECONTENTS).ToList())
                await RenderDataViaDataset(etc);
            byte[] group = RetrieveData(new FormatEtc(CF_FILEGROUPDESCRIPTORW));
            foreach (var etc in formats_.Where(f => f.format_ == CF_FILECONTENTS && group != null).ToList())
            {
                etc.data_ = Encoding.Unicode.GetBytes(FileDescriptor.FromData(group.Skip(4 + etc.index_ * (int)FileDescriptor.SizeBytes()).ToArray()).cFileName);
                await RenderDataViaDataset(etc);
            }
        }

        public override string ToString()
        {
            byte[] text = RetrieveData(new FormatEtc(CF_UNICODETEXT));
            return (text == null ? "no text" : "text \"" + Encoding.Unicode.GetString(text).TrimEnd('\0') + "\"")
                + string.Concat(Files.Select(f => string.Format(", file {0} ({1} bytes)", f.Key, f.Value.ToArray().Length)));
        }

        public override InstanceLogger Log { get; }

        public override uint FormatFromName(string format) { return 0; }

        public override string FormatName(uint format) { return ""; }

        public override uint RegisterFormat(string formatName)
        {
            return formatName == ClipboardFormatNames.CFSTR_FILEDESCRIPTORW ? CF_FILEGROUPDESCRIPTORW : formatName == ClipboardFormatNames.CFSTR_FILECONTENTS ? CF_FILECONTENTS : 0xFFFFFFFF;
        }

        public override int BeginEnumData(FormatEtc fmtetc)
        {
            reading = new MemoryStream(Files[Encoding.Unicode.GetString(RetrieveData(fmtetc))].ToArray());
            fmtetc.size_ = (uint)reading.Length;
            return 0;
        }

        public override byte[] EnumNextData(int n)
        {
            var chunk = new byte[n];
            reading.ReadExactly(chunk);
            return chunk;
        }

        public override int EndEnumData() { reading = null; return 0; }

        public override int BeginEnumErrors() { return 0; }

        public override int EnumNextError(out Record record) { record = null; return 1; }

        public override int EndEnumErrors() { return 0; }

        protected override Stream GetWriteStreamForFile(string filename)
        {
            return Files[filename] = new MemoryStream();
        }
    }
}
