/*
 * Compresses a byte range from an array into a destination stream with one reusable zlib deflate
 * codec, so calls on the same instance share its state. Output passes through a 4096-byte buffer.
 * A no-flush pass consumes all the input, a Finish pass then drains the pending data and the
 * stream trailer, and a reset prepares the next call.
 */
using System;
using System.IO;

using Ionic.Zlib;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Holds one zlib compressor for its whole life; every call finishes a complete zlib stream
    /// and resets the codec for the next one.
    /// </summary>
    class DataStreamCompression
    {
        private ZlibCodec zlib;
        public DataStreamCompression(int CompressionLevel)
        {
            zlib = new ZlibCodec (CompressionMode.Compress);
            zlib.CompressLevel = (CompressionLevel)CompressionLevel;
        }

        public void DeflateToStream(byte[] UncompressedSrc, int Offset, int Count, Stream StreamDest)
        {
            byte[] output = new byte[4096];
            zlib.InputBuffer = UncompressedSrc;
            zlib.NextIn = Offset;
            zlib.AvailableBytesIn = Count;
            zlib.OutputBuffer = output;

            int rc;
            do
            {
                zlib.NextOut = 0;
                zlib.AvailableBytesOut = output.Length;

                // This pass repeats while input remains or the last pass filled the whole buffer,
                // because a full buffer means more output may be pending.
                rc = zlib.Deflate(FlushType.None);
                if (rc != ZlibConstants.Z_OK && rc != ZlibConstants.Z_STREAM_END)
                    throw new Exception("deflating: " + zlib.Message);
                // Writes only the bytes produced; for example, if 1000 bytes of space remain, 4096
                // - 1000 = 3096 bytes are written.
                StreamDest.Write(output, 0, output.Length-zlib.AvailableBytesOut);
            }
            while (zlib.AvailableBytesIn > 0 || zlib.AvailableBytesOut == 0);

            do
            {
                zlib.NextOut = 0;
                zlib.AvailableBytesOut = output.Length;

                rc = zlib.Deflate(FlushType.Finish);
                if (rc != ZlibConstants.Z_OK && rc != ZlibConstants.Z_STREAM_END)
                    throw new Exception("deflating: " + zlib.Message);

                // A Finish pass can produce no output, so empty writes are skipped.
                if (output.Length - zlib.AvailableBytesOut > 0)
                    StreamDest.Write(output, 0, output.Length-zlib.AvailableBytesOut);
            }
            while (zlib.AvailableBytesIn > 0 || zlib.AvailableBytesOut == 0);
            zlib.ResetDeflate();
        }
    }
}
