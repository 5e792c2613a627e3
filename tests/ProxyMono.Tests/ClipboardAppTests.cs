/*
 * Drives the session window's Get, Put and Auto-Share clipboard buttons against a HostServer
 * holding clipboard text. It checks the general pasteboard on the viewer's side and the host's
 * ClipboardPut on the other.
 */
using System;
using System.IO;
using System.Text;
using AppKit;
using MobileCoreServices;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Mac.Master;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// The session window's clipboard buttons against the stand-in host's clipboard.
    /// </summary>
    public partial class AppTests
    {
        [Fact]
        public void GetPutAndAutoShareCarryTextAndFilesBetweenThePasteboardAndTheHost()
        {
            using (var host = StartHost("HOST-A", clipboard: "text on the host"))
            {
                HostDataObject put = null;
                // Keeps the last put the host received; the later waits poll this variable.
                host.ClipboardPut += p => put = p;
                RemoteControlConnectionWindowController window = OpenSession(host, "HOST-A");
                // Waits until the session's clipboard is connected and the Get button is enabled
                // before any button is pressed.
                AppHost.WaitFor(() => Field<bool>(window, "isClipboardConnected") && AppHost.Outlet<NSButton>(window, "GetClipboardButton").Enabled);
                NSPasteboard pasteboard = NSPasteboard.GeneralPasteboard;

                Press(window, "GetClipboardButton");
                AppHost.WaitFor(() => pasteboard.GetStringForType(UTType.UTF8PlainText) == "text on the host");

                pasteboard.ClearContents();
                pasteboard.SetStringForType("text of the viewer", UTType.UTF8PlainText);
                Press(window, "PutClipboardButton");
                AppHost.WaitFor(() => put != null);
                // The host receives CF_UNICODETEXT as UTF-16 with a terminating null character,
                // hence the trailing \0.
                Assert.Equal("text of the viewer\0", Encoding.Unicode.GetString(put.RetrieveData(new FormatEtc(ProxyDataObject.CF_UNICODETEXT))));

                // With auto-share on, a file copied locally reaches the host without a button (after
                // the cleared pasteboard, if the poll sees that first); Get and Put are off meanwhile.
                Press(window, "AutoShareClipboardButton");
                // While auto-share is on, Get and Put must both be disabled.
                Assert.False(AppHost.OnMain(() => AppHost.Outlet<NSButton>(window, "GetClipboardButton").Enabled || AppHost.Outlet<NSButton>(window, "PutClipboardButton").Enabled));
                string file = Path.Combine(AppHost.Home, "copied.txt");
                File.WriteAllText(file, "contents of the copied file");
                pasteboard.ClearContents();
                // A file URL on the pasteboard puts the file itself; the host gets its contents
                // under the file's name.
                pasteboard.SetStringForType(new Uri(file).AbsoluteUri, UTType.FileURL);
                AppHost.WaitFor(() => put.Files.ContainsKey("copied.txt"));
                Assert.Equal("contents of the copied file", Encoding.UTF8.GetString(put.Files["copied.txt"].ToArray()));
                Press(window, "CloseButton");
                // Waits for the session window to go once Close is pressed.
                AppHost.WaitFor(() => SessionWindow("HOST-A") == null);
            }
        }
    }
}
