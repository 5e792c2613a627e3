/*
 * Inflates a zlib stream into a caller-owned list of fixed-size byte arrays, so output of unknown
 * length can be collected without one large growing buffer. One codec is kept for the object's
 * lifetime and is never reset between calls, so successive calls to InflateToBufferList continue
 * the same compressed stream. Output fills the list from the first array onward, and the returned
 * count tells the caller how many of those bytes are valid.
 */
using System;
using System.Collections.Generic;
using Ionic.Zlib;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    class DataStreamDecompression
    {
        private ZlibCodec zlib;

        /// <summary>
        /// The codec is created in decompress mode; the level passed in is only stored on it.
        /// </summary>
        public DataStreamDecompression(int compressionLevel)
        {
            zlib = new ZlibCodec(CompressionMode.Decompress);
            zlib.CompressLevel = (CompressionLevel)compressionLevel;
        }
       
        /// <summary>
        /// Consumes bytesInBuffer bytes of inBuffer from offsetInBuffer and returns the number of
        /// decompressed bytes written. Arrays already in outBufferList are reused and written from
        /// index 0, and new 4 KiB arrays are appended only when output overflows the ones present.
        /// Bytes past the returned count are left as they were. Example: 10000 bytes of output into
        /// an empty list gives three arrays, the first two full (8192 bytes) and 1808 bytes in the
        /// third.
        /// </summary>
        public int InflateToBufferList(byte[] inBuffer, int offsetInBuffer, int bytesInBuffer, List<byte[]> outBufferList)
        {
            int totalDecompressedBytes = 0;
            zlib.InputBuffer = inBuffer;
            zlib.NextIn = offsetInBuffer;
            zlib.AvailableBytesIn = bytesInBuffer;

            // An empty list gets one 4 KiB array so there is always a current output array.
            if (outBufferList.Count == 0)
                outBufferList.Add(new byte[4 * 1024]);
            int outBufferListIndex = 0, offsetInCurrentOutputBuffer = 0;
            // The loop runs while input remains, and once more after any pass that filled the
            // current array exactly, since the codec may still hold output that did not fit.
            do
            {
                // A full array moves writing to the next one, reusing it if the list already has
                // it or appending a new one.
                if (offsetInCurrentOutputBuffer == outBufferList[outBufferListIndex].Length)
                {
                    outBufferListIndex++;
                    if (outBufferListIndex >= outBufferList.Count)
                        outBufferList.Add(new byte[4 * 1024]);
                    offsetInCurrentOutputBuffer = 0;
                }

                zlib.OutputBuffer = outBufferList[outBufferListIndex];
                zlib.NextOut = offsetInCurrentOutputBuffer;
                zlib.AvailableBytesOut = outBufferList[outBufferListIndex].Length - offsetInCurrentOutputBuffer;

                int z_result = zlib.Inflate(FlushType.None);

                // A buffer error with all input used means only that the full buffer held the last
                // output. Any other result, including a data error, ends decoding with an exception
                // rather than returning partial output.
                if ((z_result != ZlibConstants.Z_OK) && (z_result != ZlibConstants.Z_STREAM_END) && (z_result != ZlibConstants.Z_BUF_ERROR || zlib.AvailableBytesIn > 0))
                {
                    throw new Exception(String.Format("InflateToBufferList Inflate() returns an error {0} {1}", z_result, zlib.Message));
                }

                // Bytes written this pass are the space offered minus the space the codec left
                // unused; e.g. offering 4096 bytes and having 1000 left means 3096 were written.
                int numBytesWritten = outBufferList[outBufferListIndex].Length - offsetInCurrentOutputBuffer - zlib.AvailableBytesOut;
                if (numBytesWritten > 0)
                {
                    totalDecompressedBytes += numBytesWritten;
                    offsetInCurrentOutputBuffer += numBytesWritten;
                }
            } while (zlib.AvailableBytesIn > 0 || zlib.AvailableBytesOut == 0);

            return totalDecompressedBytes;
        }
    }


}
