/*
 * Drives the Mac app against a running host to play a recording in the session window.
 * OpenRecording opens the recording from a link, answers the sign-on prompt and returns the window
 * once it reports Playing. The tests then press the speed, pause, play and position controls. They
 * read state back from the window's lastPlaybackState field and its position slider, and wait for
 * a condition rather than a fixed delay where they can. Each test ends with CloseRecording, which
 * waits for the window to go away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppKit;
using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Mac.Master;
using Proxy.Mono.Master.CommonMaster;
using RemoteHost;
using Xunit;

namespace ProxyMono.Tests
{
    /// <summary>
    /// Recording REC-A of the stand-in host, 8 seconds long, played through the session window.
    /// </summary>
    public partial class AppTests
    {
        /// <summary>
        /// Opens the recording through a link (localhost: no password is kept for it) and signs on.
        /// </summary>
        static RemoteControlConnectionWindowController OpenRecording(HostServer host)
        {
            // The lambda returns 0 so that the same value-returning OnMain can be used for a call
            // that has no result.
            AppHost.OnMain(() =>
            {
                // The link points the gateway at the local host's port. IsRecording=true asks for
                // playback of REC-A rather than a live session.
                RemoteControlSessionManager.Instance.CreateOrFind(new Uri("proxyremotecontrol://?Protocol=TCP&GatewayAddress=localhost&GatewayPort=" + host.Port + "&Hostname=REC-A&Username=viewer&IsRecording=true"));
                return 0;
            });
            AnswerCredentials("REC-A", "viewer", "secret");
            RemoteControlConnectionWindowController window = SessionWindow("REC-A");
            // Callers start timing and pressing controls only after playback has begun.
            AppHost.WaitFor(() => State(window) == PlaybackStateEnum.Playing);
            return window;
        }

        static PlaybackStateEnum State(RemoteControlConnectionWindowController window)
        {
            // The field is read by name, so renaming it in the window controller breaks these
            // tests.
            return Field<PlaybackStateEnum>(window, "lastPlaybackState");
        }

        static double Position(RemoteControlConnectionWindowController window)
        {
            // The slider is read on the main thread. Its value is in seconds, which is why a
            // finished 8-second recording reads 8.
            return AppHost.OnMain(() => AppHost.Outlet<NSSlider>(window, "PlaybackPositionSlider").DoubleValue);
        }

        static void CloseRecording(RemoteControlConnectionWindowController window)
        {
            Press(window, "ClosePlaybackButton");
            // Waiting until no REC-A window exists keeps a later SessionWindow("REC-A") from
            // finding the closed window.
            AppHost.WaitFor(() => SessionWindow("REC-A") == null);
        }

        [Fact]
        public void ARecordingFromALinkPlaysAtHalfThen4xSpeedToTheEndAndOpensAgainFromTheRecordingsList()
        {
            using (var host = StartHost("HOST-A"))
            {
                RemoteControlConnectionWindowController window = OpenRecording(host);
                // In whole seconds: 5 s at half speed play 2 or 3 s of the recording, the rest at
                // 4x takes under 2 s.
                Press(window, "PlaybackSpeedSelectorControl", 0);
                // Segment 0 of the speed selector is half speed and segment 3 is 4x.
                double from = Position(window);
                Thread.Sleep(5000);
                // The range allows for a whole-second slider and for timing slack around the
                // sleep.
                Assert.InRange(Position(window) - from, 1, 3);
                Press(window, "PlaybackSpeedSelectorControl", 3);
                AppHost.WaitFor(() => State(window) == PlaybackStateEnum.End, 4);
                // At End the position rests at the full recording length.
                Assert.Equal(8, Position(window));
                CloseRecording(window);

                var table = AppHost.Outlet<NSTableView>(AppHost.MainWindowController, "RecentRecordingsTableView");
                // The recording just closed must head the recent recordings list.
                Assert.Equal("REC-A", AppHost.OnMain(() => HostRows(table)[0]));
                AppHost.OnMain(() =>
                {
                    // The table sits two views below a tab view. Tab 1 is selected while the row
                    // is double-clicked, and the tab that was showing is restored afterwards.
                    var tabs = (NSTabView)table.Superview.Superview;
                    NSTabViewItem shown = tabs.Selected;
                    tabs.Select(tabs.Items[1]);
                    DoubleClickFirstRow(table);
                    tabs.Select(shown);
                    return 0;
                });
                // Reopening from the list asks for credentials again, just as the link did.
                AnswerCredentials("REC-A", "viewer", "secret");
                AppHost.WaitFor(() => State(SessionWindow("REC-A")) == PlaybackStateEnum.Playing);
                CloseRecording(SessionWindow("REC-A"));
            }
        }

        [Fact]
        public void PauseStopsThePositionAndPlayGoesOn()
        {
            using (var host = StartHost("HOST-A"))
            {
                RemoteControlConnectionWindowController window = OpenRecording(host);
                // Pausing after at least one second gives a position that is already under way.
                AppHost.WaitFor(() => Position(window) >= 1);
                Press(window, "PauseButton");
                AppHost.WaitFor(() => State(window) == PlaybackStateEnum.Paused);
                double paused = Position(window);
                Thread.Sleep(1500);
                // Exact equality after 1.5 s shows the position did not move at all while paused.
                Assert.Equal(paused, Position(window));
                Press(window, "PlayButton");
                AppHost.WaitFor(() => Position(window) > paused);
                CloseRecording(window);
            }
        }

        [Fact]
        public void ASeekLandsThePositionAndThePictureAtThatTime()
        {
            using (var host = StartHost("HOST-A"))
            {
                RemoteControlConnectionWindowController window = OpenRecording(host);
                Press(window, "PauseButton");
                AppHost.WaitFor(() => State(window) == PlaybackStateEnum.Paused);
                var frames = new List<uint[]>();
                // The handler is attached only after the pause, so the frames it collects follow
                // the seek.
                host.ScreenSent += frame => { lock (frames) frames.Add(frame); };
                Press(window, "PlaybackPositionSlider", value: 5);

                // After the seek the host sends its desktop at 5, 6 and 7 seconds (the play limit).
                PrxGraphicsDisplayMac display = Field<PrxGraphicsDisplayMac>(window, "displayMac");
                AppHost.WaitFor(() =>
                {
                    uint[] sent;
                    lock (frames)
                        sent = frames.Count < 3 ? null : frames[frames.Count - 3];
                    return State(window) == PlaybackStateEnum.Paused && Shows(display, sent);
                });
                Assert.Equal(5, Position(window));
                // The text display must agree with the slider, starting with 00:00:05.
                Assert.StartsWith("00:00:05", AppHost.OnMain(() => AppHost.Outlet<NSTextField>(window, "PlaybackPositionDisplay").StringValue));
                CloseRecording(window);
            }
        }
    }
}
