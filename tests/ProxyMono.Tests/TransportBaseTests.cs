/*
 * Unit tests that run without the app. They cover RingBufferStream's blocking, wrapping, timeouts
 * and cancellation, and the address checks and parsing of IPv6Utils and CValidateIPAddress. They
 * also cover how Logger and InstanceLogger filter by level and debug flags, seen through a
 * capturing IPrxLog swapped into LogManager.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace ProxyMono.Tests
{
	public class RingBufferStreamTests
	{
		[Fact]
		public async Task ReadsAndWritesAcrossTheWrapInOrder()
		{
			// Capacity 8 with 6-byte chunks, drained every round, forces the wrap: round 1 writes
			// offsets 6 and 7, then 0 to 3. Sync and async calls alternate by round, and each read
			// is expected to return the whole chunk.
			var ring = new RingBufferStream(8);
			var got = new List<byte>();
			byte next = 0;
			for (int round = 0; round < 5; round++) {
				var chunk = new byte[6];
				for (int i = 0; i < chunk.Length; i++) chunk[i] = next++;
				if (round % 2 == 0) ring.Write(chunk, 0, chunk.Length); else await ring.WriteAsync(chunk, 0, chunk.Length);
				var buf = new byte[16];
				int n = round % 2 == 0 ? ring.Read(buf, 0, buf.Length) : await ring.ReadAsync(buf, 0, buf.Length);
				for (int i = 0; i < n; i++) got.Add(buf[i]);
			}
			Assert.Equal(30, got.Count);
			for (int i = 0; i < got.Count; i++) Assert.Equal((byte)i, got[i]);
			// Position counts every byte passed through (5 × 6 = 30), not the offset inside the
			// ring.
			Assert.Equal(30, ring.Position);
		}

		[Fact]
		public async Task AWriterBlockedOnAFullRingGoesOnWhenTheReaderDrainsIt()
		{
			var ring = new RingBufferStream(4);
			var data = new byte[10];
			for (int i = 0; i < data.Length; i++) data[i] = (byte)(i + 1);
			// Ten bytes cannot fit a ring of 4, so the write blocks on its own task until reads of
			// up to 3 bytes free room. Writing inline on the test thread would never return.
			Task writer = Task.Run(() => ring.Write(data, 0, data.Length));
			var got = new List<byte>();
			var buf = new byte[3];
			while (got.Count < data.Length) {
				int n = ring.Read(buf, 0, buf.Length);
				for (int i = 0; i < n; i++) got.Add(buf[i]);
			}
			// WaitAsync fails the test after 5 s instead of hanging if the writer never finishes.
			await writer.WaitAsync(TimeSpan.FromSeconds(5));
			Assert.Equal(data, got.ToArray());
		}

		[Fact]
		public async Task AnEmptyRingTimesOutOrEndsWhenCancelled()
		{
			var ring = new RingBufferStream(4) { ReadTimeout = 50 };
			// With ReadTimeout at 50 ms, an empty ring throws TimeoutException from both the sync
			// and the async read.
			Assert.Throws<TimeoutException>(() => ring.Read(new byte[1], 0, 1));
			await Assert.ThrowsAsync<TimeoutException>(() => ring.ReadAsync(new byte[1], 0, 1));
			ring.ReadTimeout = -1;
			// With the timeout off, CancelCurrentOperations makes reads on the empty ring return
			// 0, as at end of stream, instead of blocking.
			ring.CancelCurrentOperations();
			Assert.Equal(0, ring.Read(new byte[1], 0, 1));
			Assert.Equal(0, await ring.ReadAsync(new byte[1], 0, 1));
		}

		[Fact]
		public async Task AWriteWaitingOnAFullRingEndsWhenItsTokenIsCancelled()
		{
			var ring = new RingBufferStream(4);
			ring.Write(new byte[4], 0, 4);
			var cancel = new CancellationTokenSource();
			// The ring is full, so this write waits. Cancelling its token must end it with
			// OperationCanceledException or a subtype, and Length staying at 4 shows neither of
			// the two bytes went in.
			Task write = ring.WriteAsync(new byte[2], 0, 2, cancel.Token);
			cancel.CancelAfter(50);
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => write.WaitAsync(TimeSpan.FromSeconds(5)));
			Assert.Equal(4, ring.Length);
		}
	}

	public class AddressTests
	{
		[Theory]
		[InlineData("10.0.0.1", true)]
		[InlineData("10.0.0", false)]
		[InlineData("10.0.0.1a", false)]
		[InlineData("1000.0.0.1", false)]
		public void IPv4ShapeIsChecked(string s, bool ok)
		{
			// Exactly four dotted decimal parts are accepted: three parts, trailing letters and a
			// part of 1000 are all rejected.
			Assert.Equal(ok, IPv6Utils.StringIsIPv4Address(s));
		}

		[Theory]
		[InlineData("fe80::1", true, true)]
		[InlineData("fe80::1%12", true, true)]
		[InlineData("fe80::1%12", false, false)]
		[InlineData("12345::1", true, false)]
		public void IPv6IsValidatedWithItsZone(string s, bool allowZone, bool ok)
		{
			// A zone such as %12 passes only when allowZone is true. A five-digit group such as
			// 12345 fails either way.
			Assert.Equal(ok, IPv6Utils.StringIsIPv6Address(s, allowZone));
		}

		[Fact]
		public void FindIPv6InStringKeepsAValidPrefixSuffixOnly()
		{
			// A /64 suffix is kept with the address, /200 is dropped leaving the bare address, and
			// text after the space is ignored. With the second argument true, an address with no
			// suffix gives (false, ""), and so does a string with two ::.
			Assert.Equal((true, "fe80::1/64"), CValidateIPAddress.FindIPv6InString("fe80::1/64 rest"));
			Assert.Equal((true, "fe80::1"), CValidateIPAddress.FindIPv6InString("fe80::1/200 rest"));
			Assert.Equal((false, ""), CValidateIPAddress.FindIPv6InString("fe80::1 rest", true));
			Assert.Equal((false, ""), CValidateIPAddress.FindIPv6InString("1::2::3"));
		}

		[Theory]
		[InlineData("192.168.1.2:2303", "192.168.1.2", "2303", false)]
		[InlineData("[fe80::1]:443", "[fe80::1]", "443", false)]
		[InlineData("fe80::1", "[fe80::1]", "", false)]
		[InlineData("@@", "127.0.0.1", "", false)]
		[InlineData("gateway.example", "gateway.example", "", true)]
		public void SpecifierSplitsIntoAddressAndPort(string spec, string addr, string port, bool dns)
		{
			// The port goes to the out parameter ("" when absent), and isDns is set only for the
			// name. IPv6 comes back bracketed whether or not it was given so, and "@@" yields
			// 127.0.0.1.
			Assert.Equal(addr, IPv6Utils.GetAddressFromSpecifier(spec, out bool isDns, out string p));
			Assert.Equal(port, p);
			Assert.Equal(dns, isDns);
		}
	}

	public class LoggerTests
	{
		class Capture : IPrxLog
		{
			public readonly List<string> Lines = new List<string>();
			/// <summary>
			/// Keeps only lines whose path is LoggerTests, under a lock, so lines logged from
			/// elsewhere meanwhile are left out. string.Format would throw FormatException on a
			/// message with unmatched braces, which the braces case below relies on.
			/// </summary>
			void Add(string kind, string path, string format, object[] args) { if (path == "LoggerTests") lock (Lines) Lines.Add(kind + " " + string.Format(format, args)); }
			public void WriteError(string path, int line, string format, params object[] args) { Add("E", path, format, args); }
			public void WriteDebug(string path, int line, string format, params object[] args) { Add("D", path, format, args); }
			public void WriteInfo(string path, int line, string format, params object[] args) { Add("I", path, format, args); }
			public void WriteWarning(string path, int line, string format, params object[] args) { Add("W", path, format, args); }
			public void WriteException(string path, int line, Exception e_) { Add("X", path, "{0}", new object[] { e_.Message }); }
		}

		[Fact]
		public void LinesAreFilteredByLevelAndDebugFlags()
		{
			var capture = new Capture();
			// LogManager's sink, level and flags are static and shared, so they are saved here and
			// restored in finally even when an assertion fails.
			IPrxLog saved = LogManager.PrxLog;
			LogLevel savedLevel = LogManager.LogLevel;
			ulong savedFlags = LogManager.DebugFlags;
			try {
				LogManager.PrxLog = capture;
				var log = new Logger("LoggerTests");
				var owned = new InstanceLogger(log, this);

				LogManager.LogLevel = LogLevel.Warning;
				LogManager.DebugFlags = 0;
				// At Warning with no flags set, the info line is dropped, and the warning passes
				// although its flag 0x4 is off. The error passes, and the exception at Debug level
				// is hidden.
				log.WriteInfo("info {0}", 1);
				log.WriteWarning(0x4ul, "warn {0}", 2);
				log.WriteError("error {0}", 3);
				owned.WriteException(LogLevel.Debug, new Exception("hidden"));
				Assert.Equal(new[] { "W warn 2", "E error 3" }, capture.Lines);

				capture.Lines.Clear();
				LogManager.LogLevel = LogLevel.Debug;
				LogManager.DebugFlags = 0x4;
				// At Debug with flag 0x4 on, debug on 0x4 passes, while debug and info on 0x8 are
				// dropped and the Verbose line is dropped.
				log.WriteDebug(0x4ul, "on {0}", "channel");
				log.WriteDebug(0x8ul, "off channel");
				log.WriteInfo(0x8ul, "off channel");
				owned.WriteInfo(LogLevel.Verbose, "too verbose");
				// The instance logger prefixes its path, # and the owner's hash code in eight hex
				// digits, and this Debug-level info comes out through WriteDebug. The braces
				// survive, so the message is not used as a format string.
				owned.WriteInfo(LogLevel.Debug, "braces {kept}");
				log.WriteException(new Exception("boom"));
				Assert.Equal(new[] { "D on channel", "D LoggerTests#" + GetHashCode().ToString("x8") + ": braces {kept}", "X boom" }, capture.Lines);
			} finally {
				LogManager.PrxLog = saved;
				LogManager.LogLevel = savedLevel;
				LogManager.DebugFlags = savedFlags;
			}
		}
	}
}
