/*
 * Declares what a session can send to its peer. It covers setup of cryptography and the stream,
 * data and keep-alive sends that return Tasks, then the system messages and the medium messages.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Writes ASF frames to the peer: control messages, medium start and stop, and data blocks.
    /// Safe to call from several threads; frames are never interleaved.
    /// </summary>
    public interface IAsfDataWriter
    {
        void SetCryptography(ICryptoV6 cryptography);
        void EnableEncryption();
        void UpgradeStream(Stream stream, bool isClient, bool needFlush);
        Task FlushAsync();
        /// <summary>
        /// The negotiator passes each whole frame in one call, and either blocks on or awaits the
        /// returned task.
        /// </summary>
        Task SendDataAsync(byte[] buffer, int offset, int count);
        Task SendKeepAliveAsync();

        void SendSysReqVersionCheck(ushort[] interoperabilityIds);
        void SendSysFyiVersion(ushort version);
        void SendSysFyiAcp(uint acp);
        void SendSysFyiEnduserClientAddr(string address);
        void SendSysReqApplication(string application);
        void SendSysFyiUserIdEx(string displayName, Guid workstationId, Guid processId, string programName);
        void SendSysFyiAppReferenceValue(string reference);
        void SendSysReqEncryption(bool encrypt);
        void SendSysReqTLS();
        /// <summary>
        /// The only system message here whose send returns a Task.
        /// </summary>
        Task SendSysFyiTLS();
        void SendSysFyiErrorCode(int errorCode);
        void SendSysReqRevConnectId(string revConnectId);
        void SendSysFyiAppSinkAttached(string application);
        void SendSysReqConnect(ItemNameType itemType, string itemName);
        void SendSysSetPlayLimit(uint milliseconds);
        void SendSysSetPlayPosition(uint milliseconds);
        void SendSysReqAppOptions(APPOPTION[] options);
        void SendSysFyiShowMessage(MediumType medium, uint info, ushort count, string message);

        /// <summary>
        /// The negotiation server sends MediumStart before MediumControlReqStart. When it finishes,
        /// it sends MediumControlReqStop before MediumStop.
        /// </summary>
        void SendMediumStart(MediumType medium);
        void SendMediumStop(MediumType medium);
        /// <summary>
        /// The negotiator passes its cryptography's MaxCnVersion, narrowed to ushort.
        /// </summary>
        void SendMediumControlReqStart(MediumType medium, ushort protocolVersion);
        void SendMediumControlReqStop(MediumType medium);
        void SendMediumControlSetCompression(MediumType medium, CompressionType compression, uint options);
        void SendMediumControlReqGrantControl(MediumType medium, bool unconditional);
        void SendMediumControlReqReleaseControl(MediumType medium);
        void SendMediumControlReqCommandSuppress(bool suppress);
        void SendMediumControlReqCommandBlank(bool blank);
    }
}
