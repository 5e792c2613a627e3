using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public delegate void AsfEventHandler<T>(object sender, T e);

    /// <summary>
    /// Takes the data of one incoming medium, from MEDIUM_START to MEDIUM_STOP.
    /// </summary>
    public interface IAsfMediumHandlerIncoming
    {
        MediumType IncomingMediumId { get; }
        void InitIncoming(IAsfDataWriter writer);
        void OnStartIncoming();
        void OnStopIncoming();
        Task ProcessData(byte[] data, int offset, int count);
        void ProcessMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression);
        void ProcessMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol);
    }

    /// <summary>
    /// Feeds one outgoing medium: its stream is sent from the peer's REQ_START until it ends.
    /// </summary>
    public interface IAsfMediumHandlerOutgoing
    {
        MediumType OutgoingMediumId { get; }
        Stream GetOutgoingStream();
        void OnStartOutgoing(IAsfDataWriter writer, int requestedProtocolVersion);
        void OnRequestStopOutgoing();
    }

    /// <summary>
    /// The application a ClientSession carries.
    /// </summary>
    public interface IAsfApplication
    {
        IAsfMediumHandlerIncoming MediumHandlerIncoming { get; }
        IAsfMediumHandlerOutgoing MediumHandlerOutgoing { get; }
        bool SupportsViewer();
        ItemNameType TargetItemType { get; }
        string TargetItem { get; }
        void PeerRequestedApplication(string application);
        void PeerSinkAttached(string application);
        void ProcessApplicationOptionsRequest(ASF_SYS_REQ_APPOPTIONS options);
        void ProcessApplicationOptions(ASF_FYI_APPOPTIONS options);
        void ProcessTrialInformation(DateTime expirationDate, ProductTypeEnum productType);
        void ShowHostMessage(uint info, ushort count, string message);
    }

    /// <summary>
    /// An application that views a host or a recording also takes the timing messages.
    /// </summary>
    public interface IAsfApplicationViewer
    {
        void ProcessTick(uint deltaHundreths);
        void ProcessTime(uint milliseconds);
        void ProcessEndOfSession();
        void ProcessSessionLength(uint sessionLength);
        void ProcessControlId(long controlId);
        void ProcessControlId(Guid controlId);
    }
}
