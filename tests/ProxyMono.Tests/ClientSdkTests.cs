/*
 * Tests for client SDK parts. HextileDecoder is driven one 16x16 tile at a time: Decode
 * concatenates the tile's bytes, decodes them into a fresh buffer and checks that every byte was
 * read, and Expected builds the pixel bytes a tile should produce. Other tests feed a crafted
 * SSP2007 stream to InboundManager and InboundHandlerSSP2007, with RecordingDisplay logging what
 * they draw. The rest check that OutboundManager holds input while it has no stream, round-trip
 * data through the zlib classes, and connect a RemoteControlApplication to a HostServer for a
 * recording twice and then for a host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;
using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;
using Proxy.Mono.Gui.ProxyGui;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
	/// <summary>
	/// A display that draws nothing and records the calls it gets; it asks for the formats 003's display asks for.
	/// </summary>
	class RecordingDisplay : PrxGraphicsDisplay
	{
		/// <summary>
		/// Written under a lock in Got, so the test can read it while the inbound side may still be
		/// calling the display from another thread.
		/// </summary>
		public readonly List<string> Calls = new List<string>();
		void Got(string call) { lock (Calls) Calls.Add(call); }
		public void SetDisplayJPEG(byte[] p, RECT r) { Got("JPEG"); }
		public void SetDisplayBitmap(byte[] p, RECT r, BitmapFormatEnum fmt) { Got("Bitmap"); }
		public void SetDesktopClipRegion(RECT boundingBox, List<RECT> rects) { Got("ClipRegion"); }
		public void DefineCursor(int shapeId, CURSORSHAPE16 shape, bool isColor, int cursorDataSize) { Got("DefineCursor"); }
		public void SetCurrentCursor(int shapeId) { Got("SetCurrentCursor"); }
		public void MoveCursor(int posX, int posY, bool isControlMouse) { Got("MoveCursor"); }
		public void SetCaretPosition(RECT r) { Got("Caret"); }
		public void MoveRect(POINT from, RECT to) { Got("MoveRect"); }
		/// <summary>
		/// Records the size exactly as passed in, so a test can see the pixel depth the inbound
		/// handler handed over.
		/// </summary>
		public void SetGraphicsMode(int width, int height, int bpp) { Got(string.Format("GraphicsMode {0}x{1}x{2}", width, height, bpp)); }
		/// <summary>
		/// Answers the same flags whatever bpp is asked for.
		/// </summary>
		public BitmapFormatEnum GetBitmapFormat(int bpp) { return BitmapFormatEnum.PIXBMP_BPP32_ALPHA | BitmapFormatEnum.PIXBMP_RLE4_E; }
		public void SetTextMode(int rows, int cols) { Got("TextMode"); }
		public void SetTextScreenData(CHARATTR[] screenData) { Got("TextData"); }
		public void Render() { Got("Render"); }
		public void DisableRender() { Got("DisableRender"); }
		public void EnableRender() { Got("EnableRender"); }
		public void ScreenComplete() { Got("ScreenComplete"); }
	}

	public class ClientSdkTests
	{
		/// <summary>
		/// Colours as 0xRRGGBB, each byte different, so a swapped channel shows in the result.
		/// </summary>
		const uint Bg = 0x112233, Fg = 0x445566, C1 = 0x778899, C2 = 0xAABBCC;

		/// <summary>
		/// BitConverter uses the machine's byte order; on a little-endian machine Px(0x112233)
		/// gives 33 22 11 00.
		/// </summary>
		static byte[] Px(uint c) { return BitConverter.GetBytes(c); }

		/// <summary>
		/// One 16x16 tile of 4-byte pixels through the big-endian skip-first writer: [0, R, G, B] per pixel.
		/// </summary>
		static byte[] Decode(params byte[][] tile)
		{
			return Decode(false, tile);
		}

		/// <summary>
		/// One format is passed as all three of the decoder's formats. The destination is 16 x 16 x
		/// 4 = 1024 bytes. The position check after decoding fails if the decoder read fewer or
		/// more bytes than the tile holds.
		/// </summary>
		static byte[] Decode(bool bigEndian, params byte[][] tile)
		{
			var fmt = BitmapFormatEnum.PIXBMP_BPP32_ALPHA | BitmapFormatEnum.PIXBMP_RLE4_E;
			var decoder = new HextileDecoder(fmt, fmt, fmt);
			byte[] dest = decoder.GenerateDestinationBuffer(16, 16, 4);
			var reader = new BinaryReader(new MemoryStream(tile.SelectMany(b => b).ToArray()));
			decoder.DecodeHextiles(4, reader, dest, dest.Length, 0, new RECT(0, 0, 16, 16), bigEndian);
			Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
			return dest;
		}

		/// <summary>
		/// Fills 256 colours row by row at index y * 16 + x, later rectangles overwriting earlier
		/// ones, then writes each as 0, R, G, B. For example, (Fg, 1, 2, 4, 1) sets indices 33 to
		/// 36.
		/// </summary>
		static byte[] Expected(uint bg, params (uint c, int x, int y, int w, int h)[] rects)
		{
			var colour = Enumerable.Repeat(bg, 256).ToArray();
			foreach (var r in rects)
				for (int y = r.y; y < r.y + r.h; y++)
					for (int x = r.x; x < r.x + r.w; x++)
						colour[y * 16 + x] = r.c;
			return colour.SelectMany(c => new byte[] { 0, (byte)(c >> 16), (byte)(c >> 8), (byte)c }).ToArray();
		}

		/// <summary>
		/// Covers the RFB hextile subencoding flags: 0x01 raw, 0x02 background, 0x04 foreground,
		/// 0x08 any subrects, 0x10 coloured subrects. In the two-subrect case, 0x12 gives x 1 and y
		/// 2, and 0x30 gives width 3 + 1 = 4 and height 0 + 1 = 1. The pair 0xF0, 0x0F gives a 1 x
		/// 16 column at x 15. In the coloured case, 0x88, 0x77 give an 8 x 8 block at (8, 8).
		/// </summary>
		[Fact]
		public void HextileSubencodingsDecodeToTheExpectedPixels()
		{
			// i * 0x010305 gives each of the 256 pixels its own colour, so any misplaced pixel
			// changes the result.
			var raw = Enumerable.Range(0, 256).Select(i => (uint)i * 0x010305).ToArray();
			var expectedRaw = raw.SelectMany(c => new byte[] { 0, (byte)(c >> 16), (byte)(c >> 8), (byte)c }).ToArray();
			Assert.Equal(expectedRaw, Decode(new byte[] { 0x01 }, raw.SelectMany(Px).ToArray()));

			// A background alone fills the whole tile with that colour.
			Assert.Equal(Expected(Bg), Decode(new byte[] { 0x02 }, Px(Bg)));

			// Background, foreground and two subrects: x/y and w-1/h-1 nibbles.
			Assert.Equal(Expected(Bg, (Fg, 1, 2, 4, 1), (Fg, 15, 0, 1, 16)),
				Decode(new byte[] { 0x02 | 0x04 | 0x08 }, Px(Bg), Px(Fg), new byte[] { 2, 0x12, 0x30, 0xF0, 0x0F }));

			// Any-subrects without a foreground: the subrects take the foreground still current, here 0.
			Assert.Equal(Expected(Bg, (0, 0, 0, 16, 16)), Decode(new byte[] { 0x02 | 0x08 }, Px(Bg), new byte[] { 1, 0x00, 0xFF }));

			// Coloured subrects: pixel, then x/y, then w/h.
			Assert.Equal(Expected(Bg, (C1, 0, 0, 2, 2), (C2, 8, 8, 8, 8)),
				Decode(new byte[] { 0x02 | 0x08 | 0x10 }, Px(Bg), new byte[] { 2 }, Px(C1), new byte[] { 0x00, 0x11 }, Px(C2), new byte[] { 0x88, 0x77 }));
		}

		[Fact]
		public void HextileBigEndianRawTileGivesTheColoursOfABigEndianSolidTile()
		{
			// Reversing Px's bytes gives C1 in the opposite byte order. With bigEndian true, a
			// solid tile and a raw tile of it must both decode to the colours Expected gives.
			byte[] c1 = Px(C1).Reverse().ToArray();
			Assert.Equal(Expected(C1), Decode(true, new byte[] { 0x02 }, c1));
			Assert.Equal(Expected(C1), Decode(true, new byte[] { 0x01 }, Enumerable.Repeat(c1, 256).SelectMany(b => b).ToArray()));
		}

		[Fact]
		public void Hextile16BitRawTileFillsTheBufferWithTwoBytesPerPixel()
		{
			// A 16-bit format at 2 bytes per pixel: 512 bytes are 256 pixels, and the raw tile
			// must land in the buffer byte for byte. This overload leaves out the bigEndian
			// argument.
			var decoder = new HextileDecoder(BitmapFormatEnum.RGB16Bit, BitmapFormatEnum.RGB24Bit, BitmapFormatEnum.RGB32Bit);
			byte[] pixels = Enumerable.Range(0, 512).Select(i => (byte)(i * 7)).ToArray();
			byte[] dest = decoder.GenerateDestinationBuffer(16, 16, 2);
			decoder.DecodeHextiles(2, new BinaryReader(new MemoryStream(new byte[] { 0x01 }.Concat(pixels).ToArray())), dest, dest.Length, 0, new RECT(0, 0, 16, 16));
			Assert.Equal(pixels, dest);
		}

		[Fact]
		public void CorruptScreenStreamEndsInStreamCorruptExceptionThroughInboundError()
		{
			var display = new RecordingDisplay();
			var inbound = new InboundManager(new OutboundManager(), new PlaybackTimeKeeper());
			// RunContinuationsAsynchronously keeps continuations off the thread that raises
			// InboundError.
			var error = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
			inbound.InboundError += (s, e) => error.TrySetResult(e.Exception);
			var stream = new RingBufferStreamWithReadTracking();
			// Started before the bytes below are written, so the inbound side reads them from the
			// ring buffer as they arrive.
			inbound.Start(stream, display);

			var data = new MemoryStream();
			var w = new BinaryWriter(data);
			w.Write(new byte[] { 0xff, 3 });                      // console CMD_OSMODE OS_SSP2007: switch to SSP2007
			w.Write((byte)0x20); w.Write(32u);                    // ENABLE, 640x480 at 32 bits per pixel
			foreach (uint v in new uint[] { 1, 640, 480, 32, 0, 0, 0, 0 }) w.Write(v);
			w.Write((byte)0x31); w.Write(64u);                    // START_PARTIAL_SCREENDATA whose part is larger than its rect
			foreach (uint v in new uint[] { 16, 5, 0, 0, 4, 4, 0, 32 }) w.Write(v);
			stream.Write(data.ToArray(), 0, (int)data.Length);

			// Bounds the wait to ten seconds, so a stream that never fails ends the test instead
			// of hanging it.
			Assert.True(error.Task.Wait(TimeSpan.FromSeconds(10)), "no InboundError");
			Assert.IsType<StreamCorruptException>(error.Task.Result);
			// Stops the inbound side and waits for it before Calls is read, so nothing is still
			// being added.
			inbound.RequestStop();
			inbound.WaitForStop();
			// The mode enabled at 32 bits per pixel reaches the display as 4, that is 32 / 8 bytes
			// per pixel.
			Assert.Contains("GraphicsMode 640x480x4", display.Calls);
			// No bitmap is drawn from the partial screen data whose part is larger than its rect.
			Assert.DoesNotContain("Bitmap", display.Calls);
		}

		[Fact]
		public void MetadataOtherThanTheCaretIsSkippedWithItsPayload()
		{
			var display = new RecordingDisplay();
			var data = new MemoryStream();
			var w = new BinaryWriter(data);
			w.Write((byte)0x43); w.Write(10u); w.Write((ushort)2); w.Write(10u); w.Write(0xAAAAAAAAu); // METADATA, not the caret, 4 bytes of payload
			w.Write((byte)0x22); w.Write(0u);                                                         // SCREENCOMPLETE
			// The handler is built straight on a MemoryStream, without InboundManager, so each
			// command is interpreted on the test's own thread.
			var handler = new InboundHandlerSSP2007(new MemoryStream(data.ToArray()), display);
			// The first call must consume the metadata together with its four payload bytes.
			// Otherwise the second call would read those bytes as a command and never reach
			// SCREENCOMPLETE.
			handler.InterpretNextCommand();
			handler.InterpretNextCommand();
			Assert.Contains("ScreenComplete", display.Calls);
		}

		[Fact]
		public void InputAfterTheStreamIsDetachedWaitsForTheNextStreamThoughTheModeChanges()
		{
			var outbound = new OutboundManager();
			var first = new MemoryStream();
			// Attaches a stream and then detaches it, so the mode switch and the key below happen
			// with no stream attached.
			outbound.Stream = first;
			outbound.Stream = null;
			outbound.SwitchMode(ScreenProtocol.UMSC);
			outbound.OnKeyDown(0x41, 0, 0);
			// Nothing reaches the detached stream.
			Assert.Equal(0, first.Length);
			var second = new MemoryStream();
			outbound.Stream = second;
			// The held key is written to the next stream attached, as its first byte, 0x61.
			Assert.Equal(0x61, second.ToArray()[0]);
		}

		[Fact]
		public void ZlibCompressionWorksOnEachCallAndDecompressionTakesAChunkEndingInsideTheCheckValue()
		{
			// 4096 bytes of i * 7 % 251, a repeating pattern that compresses.
			byte[] data = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7 % 251)).ToArray();
			var compression = new DataStreamCompression(9);
			// Two rounds on one compression object show that a second call still produces a
			// complete stream.
			for (int i = 0; i < 2; i++)
			{
				var deflated = new MemoryStream();
				compression.DeflateToStream(data, 0, data.Length, deflated);
				// The first chunk ends inside the check value, its output filling the 4 KB buffer exactly.
				byte[] whole = deflated.ToArray();
				var decompression = new DataStreamDecompression(9);
				var buffers = new List<byte[]>();
				// zlib output ends in a four-byte Adler-32 check value, so holding back the last
				// two bytes cuts it in half. The first call must still return all 4096 bytes.
				Assert.Equal(data.Length, decompression.InflateToBufferList(whole, 0, whole.Length - 2, buffers));
				// The remaining two bytes complete the check value and add no output.
				Assert.Equal(0, decompression.InflateToBufferList(whole, whole.Length - 2, 2, buffers));
				Assert.Equal(data, buffers[0]);
			}
		}

		[Fact]
		public void AfterADisconnectTheSameApplicationPlaysARecordingToItsEndAgainThenConnectsToAHost()
		{
			// Port 0 lets the system pick a free port, read back as host.Port; the using disposes
			// the host when the test ends.
			using (var host = new HostServer(new HostSettings { Protocol = "TCP", Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "HOST-A" }, Recordings = new[] { new RecordingSettings { Name = "REC-A", Length = 8 } } }))
			{
				host.Start();
				Transports.Register();
				var rca = new RemoteControlApplication(new Proxy.Mono.Transport.Security.CryptoV6(null, null)) { Display = new RecordingDisplay() };
				var end = new AutoResetEvent(false);
				var disconnected = new AutoResetEvent(false);
				// Signals once playback reaches its end.
				rca.PlaybackStateChanged += (s, e) => { if (e.PlaybackState == PlaybackStateEnum.End) end.Set(); };
				rca.Disconnected += (s, e) => disconnected.Set();
				// Speeds playback up so the recording of length 8 ends sooner.
				rca.ChangePlaybackSpeed(4);
				// Two rounds on the same application. AutoResetEvent clears after each successful
				// wait, so the second round needs a fresh End and a fresh Disconnected.
				for (int i = 0; i < 2; i++)
				{
					rca.ConnectToRecordingSessionViaGateway("TCP", "127.0.0.1", host.Port, "REC-A", "viewer", "secret");
					Assert.True(end.WaitOne(TimeSpan.FromSeconds(20)), "connect " + i + " stalls");
					rca.Close();
					Assert.True(disconnected.WaitOne(TimeSpan.FromSeconds(10)));
				}
				rca.ConnectToHostViaGateway("TCP", "127.0.0.1", host.Port, "HOST-A", "viewer", "secret");
				// SpinUntil polls HasInputControl for up to 20 seconds.
				Assert.True(SpinWait.SpinUntil(() => rca.HasInputControl, TimeSpan.FromSeconds(20)), "the host's connect fails");
				rca.Close();
			}
		}
	}
}
