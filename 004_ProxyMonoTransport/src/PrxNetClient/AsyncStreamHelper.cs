/*
 * Reads exactly a requested number of bytes from a stream asynchronously, looping over partial
 * reads and failing with an IOException if the stream ends early.
 */
using Proxy.Mono.Utility.PrxLog;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class AsyncStreamHelper
    {
        public static async Task<byte[]> ReadSizeInBytesAsync(Stream stream, int sizeInBytes,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var buffer = new byte[sizeInBytes];
            var num_bytes_read = 0;
            while (num_bytes_read < sizeInBytes)
            {
                // Each read fills only the unfilled tail: for 10 bytes, a first read of 4 makes
                // the next request 6 bytes at offset 4.
                int result = await stream.ReadAsync(buffer, num_bytes_read, (sizeInBytes - num_bytes_read), cancellationToken);
                // A zero-byte read means the stream ended before the requested size arrived.
                if (result == 0)
                {
                    Logger log = new Logger("PrxNetClient");
                    log.WriteError(0x200UL, string.Format("AsyncStreamHelper.ReadSizeInBytesAsync Got EOS, throwing IOException()."), new object[0]);
                    throw new IOException("End of the reading stream.");
                }

                num_bytes_read += result;
            }

            return buffer;
        }
    }
}
