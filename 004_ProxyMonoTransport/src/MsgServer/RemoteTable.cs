using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// Asks the peer of a MessageServer for a dataset and hands back its records.
    /// </summary>
    public class RemoteTable
    {
        readonly MessageServer server;
        string dataset;
        string request;

        public RemoteTable(MessageServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// 0, or the HRESULT that ended the last enumeration.
        /// </summary>
        public int Result { get; private set; }

        public void SetDataset(string name, string request)
        {
            dataset = name;
            this.request = request;
        }

        public async Task<IEnumerable<Record>> EnumerateAsync()
        {
            var records = new RecordList();
            await EnumerateWithCallbackAsync(records).ConfigureAwait(false);
            return records.Records;
        }

        public async Task EnumerateWithCallbackAsync(TableCB callback)
        {
            Result = await server.Request(dataset, request, callback).ConfigureAwait(false);
        }

        class RecordList : TableCB
        {
            public readonly List<Record> Records = new List<Record>();

            public override void OnRecord(Record record)
            {
                Records.Add(record);
            }
        }
    }

    /// <summary>
    /// Takes the records of an answer in order, on the MessageServer's reading thread. An
    /// exception ends the request with its HRESULT.
    /// </summary>
    public abstract class TableCB
    {
        public abstract void OnRecord(Record record);
    }

    /// <summary>
    /// Copies the 'p' chunks into a pre-sized array at a running offset.
    /// </summary>
    public class GlobalDataHandler : TableCB
    {
        readonly byte[] buffer;
        int offset;

        public GlobalDataHandler(ref byte[] buffer)
        {
            this.buffer = buffer;
        }

        public override void OnRecord(Record record)
        {
            foreach (var field in record.Fields)
            {
                if (field.Value is byte[] chunk)
                {
                    Buffer.BlockCopy(chunk, 0, buffer, offset, chunk.Length);
                    offset += chunk.Length;
                }
            }
        }
    }

    /// <summary>
    /// Writes the 'p' chunks to a stream.
    /// </summary>
    public class StreamDataHandler : TableCB
    {
        readonly Stream stream;

        public StreamDataHandler(Stream stream)
        {
            this.stream = stream;
        }

        public override void OnRecord(Record record)
        {
            foreach (var field in record.Fields)
            {
                if (field.Value is byte[] chunk)
                    stream.Write(chunk, 0, chunk.Length);
            }
        }
    }
}
