using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// One end of a dataset channel over a pair of streams. Each side both asks (RemoteTable) and
    /// answers (Provider). Frames, little-endian, strings as BinaryWriter writes them:
    ///   'Q' id:i32 dataset:str request:str          a request
    ///   'R' id:i32 n:i32 n x (key:u32 type:u8 value) a record of the answer; value is i32 ('i'),
    ///                                               str ('s') or i32 length + bytes ('p')
    ///   'E' id:i32 hresult:i32                      the end of the answer
    ///   'C'                                         the sender's clipboard changed
    /// Frames are read and written on threads of their own (they block on the streams), so no
    /// caller's thread is needed and the thread pool is left to the media that pump the streams.
    /// A write is not flushed: a ClientApplication's outgoing zlib stream flushes every write,
    /// and flushing its ring buffer would only wait for the medium to drain it.
    /// </summary>
    public class MessageServer
    {
        /// <summary>
        /// The most bytes a provider puts in one 'p' field; longer data goes in several records.
        /// </summary>
        public const int ChunkBytes = 16384;

        const byte RequestFrame = (byte)'Q', RecordFrame = (byte)'R', EndFrame = (byte)'E', ChangedFrame = (byte)'C';

        readonly Func<Stream> outgoing;
        readonly object sendLock = new object();
        readonly ConcurrentDictionary<int, Tuple<TableCB, TaskCompletionSource<int>>> pending = new ConcurrentDictionary<int, Tuple<TableCB, TaskCompletionSource<int>>>();
        int lastId;

        public MessageServer(Stream incoming, Stream outgoing)
        {
            this.outgoing = () => outgoing;
            Listen(incoming);
        }

        /// <summary>
        /// Over a ClientApplication's media: starts its outgoing medium when the peer asks, and
        /// reads its incoming stream from the moment data arrives.
        /// </summary>
        public MessageServer(ClientApplication application)
        {
            outgoing = () => application.OutgoingStream;
            application.RequestStart += (s, e) => application.SendMediumStartSequence();
            application.BeginReading += (s, e) => Listen(application.IncomingStream);
        }

        /// <summary>
        /// Answers the peer's requests: (dataset, request, send a record) gives the HRESULT.
        /// </summary>
        public Func<string, string, Action<Record>, int> Provider { get; set; }

        /// <summary>
        /// The peer's clipboard changed.
        /// </summary>
        public event Action Changed;

        public void SendChanged()
        {
            OnThread(() => Send(w => w.Write(ChangedFrame)));
        }

        internal Task<int> Request(string dataset, string request, TableCB callback)
        {
            int id = Interlocked.Increment(ref lastId);
            var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = Tuple.Create(callback, done);
            OnThread(() =>
            {
                try
                {
                    Send(w => { w.Write(RequestFrame); w.Write(id); w.Write(dataset); w.Write(request); });
                }
                catch (Exception e)
                {
                    Finish(id, e.HResult);
                }
            });
            return done.Task;
        }

        void Listen(Stream incoming)
        {
            OnThread(() => Run(new BinaryReader(incoming)));
        }

        void Run(BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    byte type = reader.ReadByte();
                    if (type == ChangedFrame)
                    {
                        Task.Run(() => Changed?.Invoke());
                        continue;
                    }
                    int id = reader.ReadInt32();
                    Tuple<TableCB, TaskCompletionSource<int>> call;
                    if (type == RequestFrame)
                    {
                        string dataset = reader.ReadString(), request = reader.ReadString();
                        OnThread(() => Answer(id, dataset, request));
                    }
                    else if (type == RecordFrame)
                    {
                        Record record = ReadRecord(reader);
                        try
                        {
                            if (pending.TryGetValue(id, out call))
                                call.Item1.OnRecord(record);
                        }
                        catch (Exception e)
                        {
                            Finish(id, e.HResult);
                        }
                    }
                    else if (type == EndFrame)
                        Finish(id, reader.ReadInt32());
                    else
                        throw new InvalidDataException("unknown frame " + type);
                }
            }
            catch (Exception e)
            {
                Debug.Log.WriteInfo("MessageServer: incoming stream ended: {0}", e.Message);
            }
            foreach (int id in pending.Keys)
                Finish(id, (int)ErrorCodes.Types.HRESULT.CONNECTION_CLOSED);
        }

        static void OnThread(Action action)
        {
            Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);
        }

        void Answer(int id, string dataset, string request)
        {
            int result;
            try
            {
                result = Provider == null ? unchecked((int)0x80004001) : Provider(dataset, request, record => Send(w => { w.Write(RecordFrame); w.Write(id); WriteRecord(w, record); }));
            }
            catch (Exception e)
            {
                result = e.HResult;
            }
            Send(w => { w.Write(EndFrame); w.Write(id); w.Write(result); });
        }

        void Finish(int id, int result)
        {
            Tuple<TableCB, TaskCompletionSource<int>> call;
            if (pending.TryRemove(id, out call))
                call.Item2.TrySetResult(result);
        }

        void Send(Action<BinaryWriter> write)
        {
            var frame = new MemoryStream();
            write(new BinaryWriter(frame));
            lock (sendLock)
            {
                outgoing().Write(frame.GetBuffer(), 0, (int)frame.Length);
            }
        }

        static void WriteRecord(BinaryWriter w, Record record)
        {
            w.Write(record.Fields.Count);
            foreach (var field in record.Fields)
            {
                w.Write(field.Key);
                if (field.Value is int number)
                {
                    w.Write((byte)'i');
                    w.Write(number);
                }
                else if (field.Value is string text)
                {
                    w.Write((byte)'s');
                    w.Write(text);
                }
                else
                {
                    var bytes = (byte[])field.Value;
                    w.Write((byte)'p');
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
            }
        }

        static Record ReadRecord(BinaryReader r)
        {
            var record = new Record();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                uint key = r.ReadUInt32();
                switch ((char)r.ReadByte())
                {
                    case 'i': record.AddField(key, r.ReadInt32()); break;
                    case 's': record.AddField(key, r.ReadString()); break;
                    case 'p': record.AddField(key, r.ReadBytes(r.ReadInt32())); break;
                    default: throw new InvalidDataException("unknown field type");
                }
            }
            return record;
        }
    }
}
