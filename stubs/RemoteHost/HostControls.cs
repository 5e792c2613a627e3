// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.IO;
using System.Linq;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;

namespace RemoteHost
{
    /// <summary>
    /// What the host has switched for its viewer.
    /// </summary>
    public class HostState
    {
        public bool InputControl;
        /// <summary>
        /// The visual effects muted, as the viewer's flags word.
        /// </summary>
        public uint VisualEffects;
        public bool ConsoleInputSuppressed;
        public bool ScreenBlanked;

        public override string ToString()
        {
            return string.Format("input control {0}, visual effects 0x{1:x8}, console input {2}, screen {3}",
                InputControl ? "with the viewer" : "with the console", VisualEffects, ConsoleInputSuppressed ? "suppressed" : "live", ScreenBlanked ? "blanked" : "shown");
        }
    }

    /// <summary>
    /// The host's controls for one viewer. It tells the viewer its active id and who controls the
    /// input (SYS_FYI_ACTIVEID, MED_FYI_CONTROLID: the viewer's id when it does, 0 for the console),
    /// grants and releases input control as asked, and switches visual effects, console input
    /// suppression and screen blanking for the viewer that holds input control, answering each
    /// request with FYI_APPOPTIONS as RemoteControlApplication.ProcessApplicationOptions reads it.
    /// Blanking the screen also suppresses the console's input until it is shown again.
    /// </summary>
    class HostControls
    {
        /// <summary>
        /// HostServiceFeatureEnum: DisableEffects | ConsoleInputSuppression | ScreenBlanking.
        /// </summary>
        public const uint WindowsFeatures = 7;
        const long ConsoleId = 0;
        const ushort WindowsPlatform = 0x0600, MacPlatform = 0xE000;
        const InputSuppression Devices = InputSuppression.KEYBOARD | InputSuppression.MOUSE | InputSuppression.KEYBOARD_VALID | InputSuppression.MOUSE_VALID;

        readonly Func<IAsfDataWriter> writer;
        readonly Action<HostState> changed;
        readonly long viewerId = new Random().NextInt64(1, long.MaxValue);
        readonly HostState state = new HostState();
        bool suppressAsked, started;
        uint features;

        public HostControls(Func<IAsfDataWriter> writer, Action<HostState> changed)
        {
            this.writer = writer;
            this.changed = changed;
        }

        public bool ViewerHasInputControl
        {
            get { lock (state) return state.InputControl; }
        }

        /// <summary>
        /// The viewer is served: it learns the host's platform, its own id, that the console
        /// holds the input, and what the host offers and has switched.
        /// </summary>
        public void Start(bool mac)
        {
            started = true;
            features = mac ? 0 : WindowsFeatures;
            HostServer.Print("telling the viewer: {0} host, its active id {1}, input with the console, features 0x{2:x}", mac ? "Mac" : "Windows", viewerId, features);
            Send(new ASF_FYI_VERSIONDETAIL { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_VERSIONDETAIL), platformId = mac ? MacPlatform : WindowsPlatform, productId = 1, softwareVersion = new ushort[] { 1, 0, 0, 1 } });
            Send(new ASF_FYI_ACTIVEID_I64 { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_ACTIVEID_I64), controlId = viewerId });
            SendControlId();
            SendOptions(true);
        }

        public void Grant(uint flags)
        {
            if (!started)
            {
                HostServer.Print("viewer asks for input control before a host is served: ignored");
                return;
            }
            lock (state) state.InputControl = true;
            HostServer.Print("viewer asks for input control{0}: granted, sending FYI_CONTROLID {1}", (flags & 1) != 0 ? " unconditionally" : "", viewerId);
            SendControlId();
            changed(Snapshot());
        }

        public void Release()
        {
            lock (state) state.InputControl = false;
            HostServer.Print("viewer releases input control: back with the console, sending FYI_CONTROLID {0}", ConsoleId);
            SendControlId();
            changed(Snapshot());
        }

        /// <summary>
        /// REQ_APPOPTIONS: the visual effects option is switched; others are not offered here.
        /// </summary>
        public void RequestOptions(APPOPTION[] options)
        {
            foreach (var option in options)
            {
                if (option.AppOptionId == (uint)ApplicationOption.REMOTECONTROL_VISUALEFFECTS && option.AppOptionData.Length >= 4)
                {
                    uint flags = BitConverter.ToUInt32(option.AppOptionData, 0);
                    Switch(string.Format("visual effects 0x{0:x8}", flags), (features & 1) != 0, () => state.VisualEffects = flags);
                }
                else
                {
                    HostServer.Print("viewer asks for application option 0x{0:x}: not offered here", option.AppOptionId);
                }
            }
        }

        /// <summary>
        /// REQ_COMMAND: suppress the console's input or blank the screen (data[1] on or off).
        /// </summary>
        public void Command(MediumRequestCommand command, byte[] data)
        {
            bool on = data[1] != 0;
            if (command == MediumRequestCommand.REQ_SUPPRESS)
            {
                Switch((on ? "suppressing" : "restoring") + " the console's input", (features & 2) != 0, () =>
                {
                    suppressAsked = on;
                    state.ConsoleInputSuppressed = on || state.ScreenBlanked;
                });
            }
            else if (command == MediumRequestCommand.REQ_BLANKING)
            {
                Switch((on ? "blanking" : "showing") + " the screen", (features & 4) != 0, () =>
                {
                    state.ScreenBlanked = on;
                    state.ConsoleInputSuppressed = on || suppressAsked;
                });
            }
            else
            {
                HostServer.Print("viewer asks for command {0}: not offered here", command);
            }
        }

        /// <summary>
        /// Only the viewer that holds input control switches the host; either way it is told the
        /// state that holds.
        /// </summary>
        void Switch(string what, bool offered, Action apply)
        {
            bool done;
            lock (state)
            {
                done = offered && state.InputControl;
                if (done)
                    apply();
            }
            HostServer.Print("viewer asks for {0}: {1}; sending FYI_APPOPTIONS", what, done ? "done" : offered ? "ignored, it has no input control" : "not offered here");
            SendOptions(false);
            if (done)
                changed(Snapshot());
        }

        HostState Snapshot()
        {
            lock (state)
                return new HostState { InputControl = state.InputControl, VisualEffects = state.VisualEffects, ConsoleInputSuppressed = state.ConsoleInputSuppressed, ScreenBlanked = state.ScreenBlanked };
        }

        void SendControlId()
        {
            var header = new ASF_MEDIUM_CONTROL { opcode = Opcode.ASFMSG_MEDIUM_CONTROL, subcode = MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_FYI_CONTROLID_I64, medium = MediumType.MEDIUM_INPUTCONTROL };
            Send(new ASF_MED_FYI_CONTROLID_I64 { medctl = header, controlId = ViewerHasInputControl ? viewerId : ConsoleId });
        }

        /// <summary>
        /// Each item: u32 id, u8 length, data. Suppression as InputSuppression bits, blanking as a
        /// u16, the features in the second u32 of the host caps.
        /// </summary>
        void SendOptions(bool withFeatures)
        {
            HostState now = Snapshot();
            var suppression = now.ConsoleInputSuppressed ? Devices | InputSuppression.SuppressionActive | InputSuppression.SuppressionActiveWithInput : InputSuppression.KEYBOARD_VALID | InputSuppression.MOUSE_VALID;
            var raw = new MemoryStream();
            void Item(ApplicationOption id, byte[] data)
            {
                raw.Write(BitConverter.GetBytes((uint)id), 0, 4);
                raw.WriteByte((byte)data.Length);
                raw.Write(data, 0, data.Length);
            }
            if (withFeatures)
                Item(ApplicationOption.REMOTECONTROL_HOSTCAPS, BitConverter.GetBytes(0u).Concat(BitConverter.GetBytes(features)).ToArray());
            Item(ApplicationOption.REMOTECONTROL_VISUALEFFECTS, BitConverter.GetBytes(now.VisualEffects));
            Item(ApplicationOption.REMOTECONTROL_SUPPRESS, BitConverter.GetBytes((uint)suppression));
            Item(ApplicationOption.REMOTECONTROL_BLANKING, BitConverter.GetBytes((ushort)(now.ScreenBlanked ? 1 : 0)));
            var rawData = new byte[252];
            Buffer.BlockCopy(raw.GetBuffer(), 0, rawData, 0, (int)raw.Length);
            Send(new ASF_FYI_APPOPTIONS { sysctl = Sys(SYSTEM_CONTROL_SUBCODE.SUBCODE_SYS_FYI_APPOPTIONS), rawData = rawData });
        }

        static ASF_SYSTEM_CONTROL Sys(SYSTEM_CONTROL_SUBCODE subcode)
        {
            return new ASF_SYSTEM_CONTROL { opcode = Opcode.ASFMSG_SYSTEM_CONTROL, subcode = subcode };
        }

        void Send<T>(T message) where T : struct
        {
            ((AsfDataWriter)writer()).SendMessage(message);
        }
    }
}
