// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zlib;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace RemoteHost
{
    /// <summary>
    /// The screen medium. On the viewer's REQ_START it announces the medium, zlib and protocol 162,
    /// then writes its desktop as SSP2007, as 001's InboundHandlerSSP2007 reads it, through a zlib
    /// stream into the ring that WireProtocolAsf sends from; then, once a second, what changed.
    /// Each SSP2007 message is [u8 opcode][u32 length of what follows] and its fields.
    /// </summary>
    partial class HostScreen : IAsfMediumHandlerOutgoing
    {
        public const ushort Protocol = 162;
        const byte Enable = 0x20, ClipRegion = 0x21, ScreenComplete = 0x22, StartPartial = 0x31, ContinuePartial = 0x32,
            PointerPosition = 0x40, PointerShape = 0x41;
        const int Hextile = 5, PartSize = 4096;

        readonly object sync = new object();
        readonly RingBufferStream ring = new RingBufferStream(65536);
        readonly Action<uint[]> sent;
        IAsfDataWriter writer;
        ZlibStream zlib;
        HostDesktop desktop;
        uint[] shown;
        CancellationTokenSource running;

        /// <summary>
        /// sent gets a copy of the frame buffer each time the viewer has been sent all of it.
        /// </summary>
        public HostScreen(Action<uint[]> sent)
        {
            this.sent = sent;
        }

        /// <summary>
        /// The host the viewer asked for and is served; until then the screen is not started.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Called once the screen runs, so the host asks for the viewer's input.
        /// </summary>
        public Action Started { get; set; }

        public MediumType OutgoingMediumId { get { return MediumType.MEDIUM_SCREENDISPLAY; } }

        public Stream GetOutgoingStream()
        {
            return ring;
        }

        public void OnStartOutgoing(IAsfDataWriter writer, int requestedProtocolVersion)
        {
            Stop(false);
            if (HostName == null)
            {
                HostServer.Print("viewer asks for the screen without a host served here: not started");
                return;
            }
            this.writer = writer;
            if (Recording != null)
            {
                HostServer.Print("viewer asks for the screen of recording {0}, protocol {1}: it starts at the play position the viewer sets", Recording.Name, requestedProtocolVersion);
                return;
            }
            HostServer.Print("viewer asks for the screen, protocol {0}: sending MEDIUM_START, SET_COMPRESSION zlib 9, FYI_ACTUAL_PROTOCOL {1}", requestedProtocolVersion, Protocol);
            Announce();
            lock (sync)
            {
                zlib = new ZlibStream(ring, CompressionMode.Compress, CompressionLevel.BestCompression, true) { FlushMode = FlushType.Sync };
                desktop = new HostDesktop(HostName);
                shown = null;
                textShown = null;
                running = new CancellationTokenSource();
            }
            CancellationToken cancel = running.Token;
            Task.Run(async () =>
            {
                try
                {
                    while (!cancel.IsCancellationRequested)
                    {
                        if (TextMode)
                            SendText(DateTime.Now);
                        else
                            SendChanges(DateTime.Now);
                        await Task.Delay(1000, cancel);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
            Started?.Invoke();
        }

        public void OnRequestStopOutgoing()
        {
            HostServer.Print("viewer asks to stop the screen: sending MEDIUM_STOP");
            Stop(true);
            writer?.SendMediumStop(MediumType.MEDIUM_SCREENDISPLAY);
        }

        /// <summary>
        /// Ends the updates; with endStream also the ring, so that WireProtocolAsf's pump ends.
        /// </summary>
        public void Stop(bool endStream)
        {
            lock (sync)
            {
                running?.Cancel();
                zlib = null;
            }
            if (endStream)
            {
                ring.CancelCurrentOperations();
            }
        }

        /// <summary>
        /// MEDIUM_START, SET_COMPRESSION zlib 9 and FYI_ACTUAL_PROTOCOL: what the viewer reads
        /// before the medium's data.
        /// </summary>
        void Announce()
        {
            writer.SendMediumStart(MediumType.MEDIUM_SCREENDISPLAY);
            writer.SendMediumControlSetCompression(MediumType.MEDIUM_SCREENDISPLAY, CompressionType.ZLIB, 9);
            var header = new ASF_MEDIUM_CONTROL { opcode = Opcode.ASFMSG_MEDIUM_CONTROL, subcode = MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_ACTUAL_PROTOCOL, medium = MediumType.MEDIUM_SCREENDISPLAY };
            ((AsfDataWriter)writer).SendMessage(new ASF_MED_FYI_ACTUAL_PROTOCOL { medctl = header, protocolNumber = Protocol });
        }

        /// <summary>
        /// The host's pointer follows the viewer's mouse.
        /// </summary>
        public void MovePointer(int x, int y)
        {
            Send(w =>
            {
                Message(w, PointerPosition, null, x, y, 0);
                return true;
            });
        }

        /// <summary>
        /// The first time everything, from the console switch to SSP2007 on; later the bounding
        /// box of the pixels that changed, if any.
        /// </summary>
        void SendChanges(DateTime time)
        {
            bool complete = Send(w =>
            {
                desktop.Draw(time);
                if (shown == null)
                {
                    const int W = HostDesktop.Width, H = HostDesktop.Height, M = HostDesktop.MonitorWidth;
                    HostServer.Print("sending console OS mode SSP2007, ENABLE {0}x{1}x32, the clip region of two monitors, the pointer shape at ({2},{3})", W, H, M / 2, H / 2);
                    w.Write(new byte[] { 0xff, 3 });
                    Message(w, Enable, null, 1, W, H, 32, 0, 0, 0, 0);
                    // The bounding box, then each monitor as left, top, width, height.
                    Message(w, ClipRegion, null, 3, 0, 0, W, H, 0, 0, M, H, M, 0, M, H);
                    WritePointerShape(w, M / 2, H / 2);
                    WriteRect(w, 0, 0, M, H, false);
                    WriteSecondMonitor(w);
                }
                else
                {
                    var changed = Enumerable.Range(0, shown.Length).Where(i => shown[i] != desktop.Pixels[i]).ToList();
                    if (changed.Count == 0)
                    {
                        return false;
                    }
                    int left = changed.Min(i => i % HostDesktop.Width), right = changed.Max(i => i % HostDesktop.Width) + 1;
                    int top = changed.First() / HostDesktop.Width, bottom = changed.Last() / HostDesktop.Width + 1;
                    WriteRect(w, left, top, right - left, bottom - top, true);
                }
                shown = (uint[])desktop.Pixels.Clone();
                return true;
            });
            if (complete)
            {
                sent?.Invoke(shown);
            }
        }

        /// <summary>
        /// One zlib write, so one sync flush, per update; false when there was nothing to send.
        /// </summary>
        bool Send(Func<BinaryWriter, bool> write)
        {
            lock (sync)
            {
                var message = new MemoryStream();
                if (zlib == null || !write(new BinaryWriter(message)))
                {
                    return false;
                }
                zlib.Write(message.GetBuffer(), 0, (int)message.Length);
                return true;
            }
        }

        static void Message(BinaryWriter w, byte opcode, byte[] data, params int[] fields)
        {
            w.Write(opcode);
            w.Write(4 * fields.Length + (data == null ? 0 : data.Length));
            foreach (int field in fields)
            {
                w.Write(field);
            }
            if (data != null)
            {
                w.Write(data);
            }
        }

        /// <summary>
        /// A 16x16 monochrome arrow: the AND mask rows, then the XOR rows, two bytes each.
        /// </summary>
        static void WritePointerShape(BinaryWriter w, int x, int y)
        {
            var shape = new byte[64];
            for (int row = 0; row < 12; row++)
            {
                int opaque = 0xFFFF << (15 - row) & 0xFFFF, white = row < 11 ? opaque & ~0x8000 & ~(0x8000 >> row) : 0;
                shape[2 * row] = (byte)(~opaque >> 8);
                shape[2 * row + 1] = (byte)~opaque;
                shape[32 + 2 * row] = (byte)(white >> 8);
                shape[33 + 2 * row] = (byte)white;
            }
            for (int row = 12; row < 16; row++)
            {
                shape[2 * row] = shape[2 * row + 1] = 0xFF;
            }
            w.Write(PointerShape);
            w.Write(36 + shape.Length);
            w.Write(x);
            w.Write(y);
            w.Write(0);
            w.Write(1);                                              // shape id
            foreach (ushort field in new ushort[] { 0, 0, 0, 16, 16, 2 })  // monochrome, hot spot, size, mask bytes per row
            {
                w.Write(field);
            }
            w.Write(new byte[] { 1, 1, 0, 0, 0, 0 });                // mask planes and bits, no colour bitmap
            w.Write((ushort)shape.Length);
            w.Write(shape);
        }

        /// <summary>
        /// A rectangle as hextile; the last one of an update is followed by SCREENCOMPLETE.
        /// </summary>
        void WriteRect(BinaryWriter w, int x, int y, int width, int height, bool last)
        {
            var kinds = new int[4];
            byte[] data = HextileEncoder.Encode(desktop.Pixels, HostDesktop.Width, x, y, width, height, kinds);
            WriteParts(w, data, Hextile, x, y, width, height);
            if (last)
            {
                Message(w, ScreenComplete, null);
            }
            HostServer.Print("sending ({0},{1})-({2},{3}) as {4} hextile bytes in {5} part(s), tiles raw {6}, background only {7}, foreground subrects {8}, coloured subrects {9}{10}",
                x, y, x + width, y + height, data.Length, (data.Length + PartSize - 1) / PartSize, kinds[0], kinds[1], kinds[2], kinds[3], last ? "; SCREENCOMPLETE" : "");
        }

        /// <summary>
        /// A rectangle's picture data: START_PARTIAL with its first part, CONTINUE_PARTIAL with the rest.
        /// </summary>
        static void WriteParts(BinaryWriter w, byte[] data, int pictureType, int x, int y, int width, int height)
        {
            int first = Math.Min(PartSize, data.Length);
            Message(w, StartPartial, data[..first], data.Length, pictureType, x, y, x + width, y + height, 0, first);
            for (int at = first; at < data.Length; at += PartSize)
            {
                int part = Math.Min(PartSize, data.Length - at);
                Message(w, ContinuePartial, data[at..(at + part)], part);
            }
        }
    }

    /// <summary>
    /// Hextile as 001's HextileDecoder reads it: 16x16 tiles row by row, the last ones smaller,
    /// each led by its subencoding: raw 1, background 2, foreground 4, subrects 8, coloured 16.
    /// Background and foreground carry over from tile to tile, so they are sent when they change.
    /// </summary>
    static class HextileEncoder
    {
        /// <summary>
        /// kinds counts the tiles sent raw, background only, with foreground subrects and with
        /// coloured subrects.
        /// </summary>
        public static byte[] Encode(uint[] pixels, int stride, int left, int top, int width, int height, int[] kinds)
        {
            var output = new MemoryStream();
            long background = -1, foreground = -1;
            for (int y = top; y < top + height; y += 16)
            {
                for (int x = left; x < left + width; x += 16)
                {
                    int w = Math.Min(16, left + width - x), h = Math.Min(16, top + height - y);
                    var tile = new uint[w * h];
                    for (int row = 0; row < h; row++)
                    {
                        Array.Copy(pixels, (y + row) * stride + x, tile, row * w, w);
                    }
                    EncodeTile(output, tile, w, h, ref background, ref foreground, kinds);
                }
            }
            return output.ToArray();
        }

        static void EncodeTile(MemoryStream output, uint[] tile, int w, int h, ref long background, ref long foreground, int[] kinds)
        {
            uint bg = tile.GroupBy(p => p).OrderByDescending(g => g.Count()).First().Key;
            var rects = Subrects(tile, w, h, bg);
            bool coloured = rects.Exists(r => r.Colour != rects[0].Colour);
            byte subencoding = 0;
            var body = new MemoryStream();
            if (bg != background)
            {
                subencoding |= 2;
                body.Write(BitConverter.GetBytes(bg));
            }
            if (rects.Count > 0 && rects.Count < 256)
            {
                subencoding |= (byte)(coloured ? 8 | 16 : 8);
                if (!coloured && rects[0].Colour != foreground)
                {
                    subencoding |= 4;
                    body.Write(BitConverter.GetBytes(rects[0].Colour));
                }
                body.WriteByte((byte)rects.Count);
                foreach (var r in rects)
                {
                    if (coloured)
                    {
                        body.Write(BitConverter.GetBytes(r.Colour));
                    }
                    body.WriteByte((byte)(r.X << 4 | r.Y));
                    body.WriteByte((byte)((r.W - 1) << 4 | (r.H - 1)));
                }
            }
            if (rects.Count >= 256 || body.Length >= 4 * tile.Length)
            {
                output.WriteByte(1);
                foreach (uint p in tile)
                {
                    output.Write(BitConverter.GetBytes(p));
                }
                background = foreground = -1;
                kinds[0]++;
                return;
            }
            output.WriteByte(subencoding);
            body.WriteTo(output);
            background = bg;
            foreground = coloured ? -1 : rects.Count > 0 ? rects[0].Colour : foreground;
            kinds[rects.Count == 0 ? 1 : coloured ? 3 : 2]++;
        }

        /// <summary>
        /// Covers the pixels that are not background with one-coloured rectangles: each grows
        /// right, then down, from the first pixel not yet covered.
        /// </summary>
        static List<(uint Colour, int X, int Y, int W, int H)> Subrects(uint[] tile, int w, int h, uint bg)
        {
            var done = new bool[tile.Length];
            var rects = new List<(uint Colour, int X, int Y, int W, int H)>();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    uint c = tile[y * w + x];
                    if (done[y * w + x] || c == bg)
                    {
                        continue;
                    }
                    int rw = 1, rh = 1;
                    while (x + rw < w && !done[y * w + x + rw] && tile[y * w + x + rw] == c)
                    {
                        rw++;
                    }
                    while (y + rh < h && Enumerable.Range(x, rw).All(i => !done[(y + rh) * w + i] && tile[(y + rh) * w + i] == c))
                    {
                        rh++;
                    }
                    for (int j = y; j < y + rh; j++)
                    {
                        for (int i = x; i < x + rw; i++)
                        {
                            done[j * w + i] = true;
                        }
                    }
                    rects.Add((c, x, y, rw, rh));
                }
            }
            return rects;
        }
    }
}
