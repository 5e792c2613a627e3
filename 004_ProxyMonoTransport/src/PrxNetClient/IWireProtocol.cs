/*
 * Declares the wire-protocol engine a session drives. It holds identity properties, registration
 * of IAsfMediumHandlerIncoming and IAsfMediumHandlerOutgoing handlers, connect and close, a few
 * direct sends, and one event for each kind of peer message it reports.
 */
using System;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// A wire protocol engine as ClientSession drives it: identity, medium handlers, connect and
    /// close, and the events of the peer's messages.
    /// </summary>
    public interface IWireProtocol
    {
        string ApplicationName { get; set; }
        string AppReference { get; set; }
        Guid WorkstationId { get; set; }
        String Username { get; set; }
        String ProgramName { get; set; }
        String EnduserClientAddr { get; set; }
        /// <summary>
        /// A ushort array, the same type IAsfDataWriter.SendSysReqVersionCheck takes.
        /// </summary>
        ushort[] InteroperabilityIds { get; set; }
        /// <summary>
        /// Read-only; the active id is exposed both as a 64-bit number and as a Guid.
        /// </summary>
        long ActiveId { get; }
        Guid ActiveIdGuid { get; }

        void SetCryptography(ICryptoV6 cryptoV6);
        void EnableOutgoingEncryption();
        /// <summary>
        /// transportCertError is optional and defaults to null.
        /// </summary>
        void Connect(ITransport transport, TransportProtocols transportProtocol, string transportDestination, int transportPort, ProxyCertError transportCertError = null);
        void SendRevConnectId(string revConnectId);
        void SendMediumControlReqStop();
        void SendSysFyiErrorCode(int errorCode);
        /// <summary>
        /// terminate defaults to false.
        /// </summary>
        void Close(bool terminate = false);
        /// <summary>
        /// Handlers are registered per direction, so an object that implements both interfaces,
        /// such as ConnectionNegotiatorMediumHandler, can be registered both ways.
        /// </summary>
        void RegisterIncomingMediumHandler(IAsfMediumHandlerIncoming mediumHandlerIncoming);
        void RegisterOutgoingMediumHandler(IAsfMediumHandlerOutgoing mediumHandlerOutgoing);

        event EventHandler<WireProtocolHandshakeCompleteEventArgs> HandshakeComplete;
        event EventHandler<WireProtocolReqApplicationEventArgs> ReqApplication;
        event EventHandler<WireProtocolPeerAppSinkAttachedEventArgs> PeerAppSinkAttached;
        event EventHandler<WireProtocolConnectProgressEventArgs> ConnectProgress;
        event EventHandler<WireProtocolErrorEventArgs> Error;
        event EventHandler<WireProtocolFyiErrorCodeEventArgs> SysFyiErrorCode;
        event EventHandler<WireProtocolFyiNonFatalErrorEventArgs> SysFyiNonFatalError;
        event EventHandler<WireProtocolDisconnectedEventArgs> Disconnected;
        /// <summary>
        /// These two events pass the raw ASF payload through AsfEventHandler instead of an
        /// EventArgs class.
        /// </summary>
        event AsfEventHandler<ASF_SYS_REQ_APPOPTIONS> SysReqAppOptions;
        event AsfEventHandler<ASF_FYI_APPOPTIONS> SysFyiAppOptions;
        event EventHandler<WireProtocolFyiSessionLengthEventArgs> FyiSessionLength;
        event EventHandler<WireProtocolFyiVersionDetailEventArgs> FyiVersionDetail;
        event EventHandler<EventArgs> FyiEndOfSession;
        event EventHandler<WireProtocolFyiTrialInformationEventArgs> FyiTrialInformation;
        event EventHandler<WireProtocolTimeEventArgs> AsfTime;
        event EventHandler<WireProtocolTickEventArgs> AsfTick;
        event EventHandler<WireProtocolFyiControlIdEventArgs> FyiMedControlId;
        event EventHandler<WireProtocolFyiShowMessageEventArgs> FyiShowMessage;
        /// <summary>
        /// The encryption request and the encryption setting share one argument type.
        /// </summary>
        event EventHandler<WireProtocolEncryptionEventArgs> ReqEncryption;
        event EventHandler<WireProtocolEncryptionEventArgs> SetEncryption;
        event EventHandler<WireProtocolPeerInfoEventArgs> PeerInfoAvailable;
        event EventHandler<WireProtocolViewerEnteredJointArgs> ViewerEnteredJoint;
        event EventHandler<WireProtocolViewerLeftJointArgs> ViewerLeftJoint;
        event EventHandler<WireProtocolRequestAutocheckpoint> RequestAutocheckpoint;
        event EventHandler<WireProtocolPauseTime> RequestPauseTime;
        event EventHandler<WireProtocolResumeTime> RequestResumeTime;
        event EventHandler<WireProtocolScreenParameters> RequestScreenParameters;
        event EventHandler<WireProtocolRestrictRights> RestrictRights;
        event EventHandler<WireProtocolRestrictRightsExtended> RestrictRightsExtended;
        event EventHandler<WireProtocolRequestCommand> RequestCommand;
    }
}
