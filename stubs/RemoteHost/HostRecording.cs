// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Ionic.Zlib;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace RemoteHost
{
    /// <summary>
    /// The screen medium of a recording: the host's own desktop, its clock showing the recording's
    /// time. From each play position the viewer sets: MEDIUM_START, zlib, protocol 162,
    /// FYI_SESSIONLENGTH, the whole desktop at that time, then TIME, so that a seek is complete once
    /// the picture is in; then each second TICK and what changed, as far as the play limit lets it;
    /// at the end FYI_ENDOFSESSION. Its data goes out through the writer itself, not the ring, so it
    /// stays in order with TIME and TICK.
    /// </summary>
    partial class HostScreen
    {
        readonly MemoryStream chunk = new MemoryStream();
        uint playLimit;

        /// <summary>
        /// The recording the viewer asked for instead of a host.
        /// </summary>
        public RecordingSettings Recording { get; set; }

        /// <summary>
        /// SET_PLAYLIMIT lets the recording run on as far as that time; SET_PLAYPOSITION plays it
        /// from that time.
        /// </summary>
        public void SetPlayTime(ASF_SET_PLAYTIME playTime)
        {
            if (Recording == null)
            {
                HostServer.Print("viewer sets {0} to {1} ms: nothing to do for a live host", playTime.sysctl.subcode, playTime.dwMilliseconds);
                return;
            }
            if (playTime.sysctl.subcode == SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_SET_PLAYLIMIT)
            {
                HostServer.Print("viewer sets the play limit to {0} ms", playTime.dwMilliseconds);
                lock (sync)
                {
                    playLimit = playTime.dwMilliseconds;
                    Monitor.PulseAll(sync);
                }
                return;
            }
            uint at = Math.Min(playTime.dwMilliseconds, (uint)Recording.Length * 1000);
            HostServer.Print("viewer sets the play position to {0} ms: sending recording {1} from {2} ms", playTime.dwMilliseconds, Recording.Name, at);
            Stop(false);
            CancellationToken cancel;
            lock (sync)
            {
                running = new CancellationTokenSource();
                cancel = running.Token;
            }
            Task.Run(() => Play(at, cancel));
        }

        void Play(uint at, CancellationToken cancel)
        {
            var asf = (AsfDataWriter)writer;
            uint length = (uint)Recording.Length * 1000;
            lock (sync)
            {
                if (cancel.IsCancellationRequested)
                {
                    return;
                }
                Announce();
                asf.SendMessage(new ASF_FYI_SESSIONLENGTH { sysctl = new ASF_SYSTEM_CONTROL { opcode = Opcode.ASFMSG_SYSTEM_CONTROL, subcode = SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_SESSIONLENGTH }, sessionLength = length });
                zlib = new ZlibStream(chunk, CompressionMode.Compress, CompressionLevel.BestCompression, true) { FlushMode = FlushType.Sync };
                desktop = new HostDesktop(HostName);
                shown = null;
                SendAt(at);
                asf.SendMessage(new ASF_TIME { opcode = Opcode.ASFMSG_TIME, dwMilliseconds = at });
                while (at < length)
                {
                    uint next = Math.Min(length, at / 1000 * 1000 + 1000);
                    while (playLimit < next && !cancel.IsCancellationRequested)
                    {
                        Monitor.Wait(sync, 100);
                    }
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                    asf.SendMessage(new ASF_TICK { opcode = Opcode.ASFMSG_TICK, deltaHundreths = (byte)((next - at) / 10) });
                    // The pointer first: the one command that the viewer may render past a pause
                    // or a seek, having passed its wait before the data came, is then not the picture.
                    MovePointer(HostDesktop.MonitorWidth / 2 + (int)(next / 1000), HostDesktop.Height / 2);
                    SendAt(next);
                    at = next;
                }
                HostServer.Print("sending FYI_ENDOFSESSION at {0} ms", at);
                asf.SendMessage(new ASF_SYSTEM_CONTROL { opcode = Opcode.ASFMSG_SYSTEM_CONTROL, subcode = SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ENDOFSESSION });
            }
        }

        /// <summary>
        /// The desktop at the recording's time, sent as one data message.
        /// </summary>
        void SendAt(uint milliseconds)
        {
            SendChanges(new DateTime(milliseconds * TimeSpan.TicksPerMillisecond));
            writer.SendDataAsync(chunk.GetBuffer(), 0, (int)chunk.Length).Wait();
            chunk.SetLength(0);
        }
    }
}
