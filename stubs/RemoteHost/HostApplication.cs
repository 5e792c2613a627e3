// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.IO;
using System.Threading.Tasks;
using Ionic.Zlib;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace RemoteHost
{
    /// <summary>
    /// One key or mouse event as the viewer sent it.
    /// </summary>
    public class HostInput
    {
        public bool IsKey;
        public byte VirtualKey;
        public ushort ScanCode;
        public bool KeyUp;
        /// <summary>
        /// 001's MouseControl bits.
        /// </summary>
        public ushort MouseControl;
        public int X, Y, Wheel;
        /// <summary>
        /// The viewer held no input control, so the host did not act on it.
        /// </summary>
        public bool Ignored;

        public override string ToString()
        {
            if (IsKey)
            {
                return string.Format("key vk 0x{0:x2} scan 0x{1:x2} {2}", VirtualKey, ScanCode, KeyUp ? "up" : "down");
            }
            return string.Format("mouse control 0x{0:x4} at ({1}, {2}) wheel {3}", MouseControl, X, Y, Wheel);
        }
    }

    /// <summary>
    /// The host's side of the remote-control application: it answers the viewer's sink attach,
    /// asks for the viewer's input and takes the input medium. That is zlib when the viewer says
    /// so, then SSP2007 frames as 001's OutboundHandlerWindows writes them: [u8 opcode][u16 8],
    /// a key [u8 vk][u8 0x80 when up][u16 scan][u16 0][u16 0], a mouse event
    /// [u16 control][u16 x][u16 y][u16 wheel].
    /// </summary>
    class HostApplication : IAsfMediumHandlerIncoming
    {
        const byte Mouse = 0x60, Key = 0x61;

        readonly Action<HostInput> received;
        readonly MemoryStream pending = new MemoryStream();
        IAsfDataWriter writer;
        ZlibCodec inflater;

        public HostApplication(Action<HostInput> received)
        {
            this.received = received;
        }

        public MediumType IncomingMediumId { get { return MediumType.MEDIUM_INPUTCONTROL; } }

        public IAsfDataWriter Writer { get { return writer; } }

        public void InitIncoming(IAsfDataWriter writer)
        {
            this.writer = writer;
        }

        public void SinkAttached(string peerApplication)
        {
            string application = Const.PeerAppFromLocalApp(peerApplication);
            HostServer.Print("viewer application {0} attached, answering {1}", peerApplication, application);
            writer.SendSysFyiAppSinkAttached(application);
        }

        public void RequestInput()
        {
            HostServer.Print("asking for the viewer's input: sending REQ_START(input, {0})", HostScreen.Protocol);
            writer.SendMediumControlReqStart(MediumType.MEDIUM_INPUTCONTROL, HostScreen.Protocol);
        }

        public void OnStartIncoming()
        {
            HostServer.Print("viewer starts its input");
            inflater = null;
            pending.SetLength(0);
        }

        public void OnStopIncoming()
        {
            HostServer.Print("viewer stops its input");
        }

        public Task ProcessData(byte[] data, int offset, int count)
        {
            if (inflater == null)
            {
                pending.Write(data, offset, count);
            }
            else
            {
                Inflate(data, offset, count);
            }
            Decode();
            return Task.CompletedTask;
        }

        public void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression)
        {
            HostServer.Print("viewer compresses its input: {0}, level {1}", setCompression.idAlgorithm, setCompression.dwOptions);
            inflater = setCompression.idAlgorithm == CompressionType.ZLIB ? new ZlibCodec(CompressionMode.Decompress) : null;
        }

        public void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol)
        {
        }

        /// <summary>
        /// One zlib stream for the whole medium; each block ends on the viewer's full flush.
        /// </summary>
        void Inflate(byte[] data, int offset, int count)
        {
            inflater.InputBuffer = data;
            inflater.NextIn = offset;
            inflater.AvailableBytesIn = count;
            var output = new byte[4096];
            do
            {
                inflater.OutputBuffer = output;
                inflater.NextOut = 0;
                inflater.AvailableBytesOut = output.Length;
                int result = inflater.Inflate(FlushType.None);
                if (result != ZlibConstants.Z_OK && result != ZlibConstants.Z_STREAM_END)
                {
                    throw new InvalidDataException("input does not inflate: " + inflater.Message);
                }
                pending.Write(output, 0, output.Length - inflater.AvailableBytesOut);
            }
            while (inflater.AvailableBytesIn > 0 || inflater.AvailableBytesOut == 0);
        }

        /// <summary>
        /// Takes every whole frame; an unknown opcode is skipped by its length.
        /// </summary>
        void Decode()
        {
            byte[] buffer = pending.GetBuffer();
            int at = 0, length = (int)pending.Length;
            while (length - at >= 3 && length - at >= 3 + BitConverter.ToUInt16(buffer, at + 1))
            {
                byte opcode = buffer[at];
                int size = BitConverter.ToUInt16(buffer, at + 1), body = at + 3;
                at += 3 + size;
                if (size < 8 || (opcode != Key && opcode != Mouse))
                {
                    HostServer.Print("viewer input: opcode 0x{0:x2} of {1} bytes skipped", opcode, size);
                    continue;
                }
                received(opcode == Key
                    ? new HostInput { IsKey = true, VirtualKey = buffer[body], KeyUp = (buffer[body + 1] & 0x80) != 0, ScanCode = BitConverter.ToUInt16(buffer, body + 2) }
                    : new HostInput { MouseControl = BitConverter.ToUInt16(buffer, body), X = BitConverter.ToUInt16(buffer, body + 2), Y = BitConverter.ToUInt16(buffer, body + 4), Wheel = BitConverter.ToInt16(buffer, body + 6) });
            }
            byte[] rest = buffer[at..length];
            pending.SetLength(0);
            pending.Write(rest, 0, rest.Length);
        }
    }
}
