using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.Security;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// Keeps the pixels it is given, [0, R, G, B] each, as 003's display does; the other calls are
    /// recorded as RecordingDisplay records them.
    /// </summary>
    class BufferDisplay : RecordingDisplay, PrxGraphicsDisplay
    {
        public readonly SemaphoreSlim Completed = new SemaphoreSlim(0);
        int width;
        byte[] pixels = new byte[0];

        public new void SetGraphicsMode(int width, int height, int bpp)
        {
            lock (this)
            {
                this.width = width;
                pixels = new byte[width * height * 4];
            }
        }

        public new void SetDisplayBitmap(byte[] p, RECT r, BitmapFormatEnum fmt)
        {
            lock (this)
            {
                for (int y = 0; y < r.Height; y++)
                    Buffer.BlockCopy(p, y * r.Width * 4, pixels, ((r.Top + y) * width + r.Left) * 4, r.Width * 4);
            }
        }

        public new void ScreenComplete()
        {
            Completed.Release();
        }

        public uint[] Colours()
        {
            lock (this)
                return Enumerable.Range(0, pixels.Length / 4).Select(i => (uint)(pixels[4 * i + 1] << 16 | pixels[4 * i + 2] << 8 | pixels[4 * i + 3])).ToArray();
        }
    }

    /// <summary>
    /// A RemoteControlApplication, as the app calls it, against the stand-in host.
    /// </summary>
    public class ScreenTests
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        static ScreenTests()
        {
            Transports.Register();
        }

        static HostServer StartHost()
        {
            var host = new HostServer(new HostSettings { Protocol = "TCP", Port = 0, User = "viewer", Password = "secret", Hosts = new[] { "HOST-A" } });
            host.Start();
            return host;
        }

        static RemoteControlApplication Connect(HostServer host, string hostName, BufferDisplay display, Action<RemoteControlApplication> before = null)
        {
            var rca = new RemoteControlApplication(new CryptoV6(null, null)) { Display = display, DisplayName = "tester" };
            before?.Invoke(rca);
            rca.ConnectToHostViaGateway("TCP", "127.0.0.1", host.Port, hostName, "viewer", "secret");
            return rca;
        }

        [Fact]
        public async Task TheViewerShowsTheHostsFrameBufferAndItsChanges()
        {
            using (var host = StartHost())
            {
                uint[] sent = null;
                host.ScreenSent += frame => Volatile.Write(ref sent, frame);
                var display = new BufferDisplay();
                var rca = Connect(host, "HOST-A", display);
                try
                {
                    // The whole desktop, then the clock's change a second later; a screen the
                    // clock overtook on its way is followed by one that matches. The picture
                    // comes as JPEG, which this display leaves alone.
                    uint[] shown = null;
                    for (int screens = 0; screens < 2; )
                    {
                        Assert.True(await display.Completed.WaitAsync(Timeout), "no screen");
                        uint[] frame = Volatile.Read(ref sent);
                        uint[] colours = display.Colours();
                        if (frame != shown && frame.Length == colours.Length && Enumerable.Range(0, frame.Length).All(i => colours[i] == frame[i]
                            || i % HostDesktop.Width - HostDesktop.PictureLeft is >= 0 and < HostDesktop.PictureWidth && i / HostDesktop.Width - HostDesktop.PictureTop is >= 0 and < HostDesktop.PictureHeight))
                        {
                            shown = frame;
                            screens++;
                        }
                    }
                    Assert.Contains("ClipRegion", display.Calls);
                    Assert.Contains("JPEG", display.Calls);
                    Assert.Contains("DefineCursor", display.Calls);
                }
                finally
                {
                    rca.Close();
                }
            }
        }

        [Fact]
        public async Task KeyAndClickReachTheHost()
        {
            using (var host = StartHost())
            {
                var inputs = new List<string>();
                var four = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                host.InputReceived += input =>
                {
                    lock (inputs)
                    {
                        inputs.Add(input.ToString());
                        if (inputs.Count == 4)
                            four.TrySetResult(true);
                    }
                };
                var display = new BufferDisplay();
                var rca = Connect(host, "HOST-A", display);
                try
                {
                    // Until the screen says SSP2007 the viewer's input handler is the console one, which drops input.
                    Assert.True(await display.Completed.WaitAsync(Timeout), "no screen");
                    rca.Outbound.OnKeyDown(0x41, 1, 0x1e);
                    rca.Outbound.OnKeyUp(0x41, 1, 0x1e);
                    rca.Outbound.OnLButtonDown(MouseKeyState.MK_LBUTTON, new Point(300, 150));
                    rca.Outbound.OnLButtonUp(MouseKeyState.NONE, new Point(300, 150));
                    await four.Task.WaitAsync(Timeout);
                    Assert.Equal(new[] {
                        "key vk 0x41 scan 0x1e down",
                        "key vk 0x41 scan 0x1e up",
                        "mouse control 0x0003 at (300, 150) wheel 0",
                        "mouse control 0x0005 at (300, 150) wheel 0" }, inputs);
                }
                finally
                {
                    rca.Close();
                }
            }
        }

        [Fact]
        public async Task AHostNotServedEndsInItsError()
        {
            using (var host = StartHost())
            {
                var failure = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
                var disconnected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                var display = new BufferDisplay();
                Connect(host, "HOST-B", display, rca =>
                {
                    rca.GeneralFailureError += (s, e) => failure.TrySetResult(e.Exception);
                    rca.Disconnected += (s, e) => disconnected.TrySetResult(e.ErrorCode);
                });
                Assert.Equal(HostServer.HostNotServed, await disconnected.Task.WaitAsync(Timeout));
                Assert.Equal(HostServer.HostNotServed, Assert.IsType<FyiErrorException>(await failure.Task.WaitAsync(Timeout)).HResult);
                Assert.Equal(0, display.Completed.CurrentCount);
            }
        }
    }
}
