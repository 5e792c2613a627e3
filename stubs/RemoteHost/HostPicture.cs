// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using JpegLibrary;

namespace RemoteHost
{
    /// <summary>
    /// The second monitor: hextile around the desktop's picture, and the picture itself as a JPEG
    /// picture (SSP2007 picture type 3), encoded with JpegLibrary as JFIF's YCbCr at quality 90.
    /// </summary>
    partial class HostScreen
    {
        const int Jpeg = 3;

        void WriteSecondMonitor(BinaryWriter w)
        {
            const int M = HostDesktop.MonitorWidth, H = HostDesktop.Height;
            const int L = HostDesktop.PictureLeft, T = HostDesktop.PictureTop, R = L + HostDesktop.PictureWidth, B = T + HostDesktop.PictureHeight;
            WriteRect(w, M, 0, M, T, false);
            WriteRect(w, M, T, L - M, B - T, false);
            WriteRect(w, R, T, 2 * M - R, B - T, false);
            WriteRect(w, M, B, M, H - B, false);
            byte[] jpeg = EncodeJpeg(desktop.Pixels, L, T);
            WriteParts(w, jpeg, Jpeg, L, T, R - L, B - T);
            Message(w, ScreenComplete, null);
            HostServer.Print("sending ({0},{1})-({2},{3}) as a JPEG picture of {4} bytes; SCREENCOMPLETE", L, T, R, B, jpeg.Length);
        }

        static byte[] EncodeJpeg(uint[] pixels, int left, int top)
        {
            var encoder = new JpegEncoder();
            encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetLuminanceTable(JpegElementPrecision.Precision8Bit, 0), 90));
            encoder.SetQuantizationTable(JpegStandardQuantizationTable.ScaleByQuality(JpegStandardQuantizationTable.GetChrominanceTable(JpegElementPrecision.Precision8Bit, 1), 90));
            encoder.SetHuffmanTable(true, 0, JpegStandardHuffmanEncodingTable.GetLuminanceDCTable());
            encoder.SetHuffmanTable(false, 0, JpegStandardHuffmanEncodingTable.GetLuminanceACTable());
            encoder.SetHuffmanTable(true, 1, JpegStandardHuffmanEncodingTable.GetChrominanceDCTable());
            encoder.SetHuffmanTable(false, 1, JpegStandardHuffmanEncodingTable.GetChrominanceACTable());
            encoder.AddComponent(1, 0, 0, 0, 1, 1);
            encoder.AddComponent(2, 1, 1, 1, 1, 1);
            encoder.AddComponent(3, 1, 1, 1, 1, 1);
            encoder.SetInputReader(new YCbCrReader(pixels, left, top));
            var output = new ArrayBufferWriter<byte>();
            encoder.SetOutput(output);
            encoder.Encode();
            return output.WrittenSpan.ToArray();
        }

        /// <summary>
        /// The picture's pixels as Y, Cb and Cr samples, an 8x8 block at a time.
        /// </summary>
        class YCbCrReader : JpegBlockInputReader
        {
            readonly uint[] pixels;
            readonly int left, top;

            public YCbCrReader(uint[] pixels, int left, int top)
            {
                this.pixels = pixels;
                this.left = left;
                this.top = top;
            }

            public override int Width { get { return HostDesktop.PictureWidth; } }
            public override int Height { get { return HostDesktop.PictureHeight; } }

            public override void ReadBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                for (int j = 0; j < 64; j++)
                {
                    uint p = pixels[(top + Math.Min(Height - 1, y + j / 8)) * HostDesktop.Width + left + Math.Min(Width - 1, x + j % 8)];
                    double r = p >> 16 & 0xFF, g = p >> 8 & 0xFF, b = p & 0xFF;
                    double sample = componentIndex == 0 ? 0.299 * r + 0.587 * g + 0.114 * b
                        : componentIndex == 1 ? 128 - 0.168736 * r - 0.331264 * g + 0.5 * b
                        : 128 + 0.5 * r - 0.418688 * g - 0.081312 * b;
                    Unsafe.Add(ref blockRef, j) = (short)Math.Round(sample);
                }
            }
        }
    }
}
