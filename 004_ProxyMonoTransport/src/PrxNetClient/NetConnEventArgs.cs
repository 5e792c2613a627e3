/*
 * Defines the event-argument classes raised by the wire-protocol transport, one per kind of
 * notification. They cover handshake, connect progress, errors, disconnect, timing, FYI messages,
 * peer info, viewer arrival and departure, pause and resume, screen parameters, rights masks and
 * medium requests. Most constructors copy their parameters unchanged. Setters are protected or
 * private, so handlers cannot change the values. Types that can receive an id as either a long or
 * a Guid offer two constructors, and a flag records which one was used.
 */
using System;
using System.IO.MemoryMappedFiles ;


using Proxy.Mono.Utility.PrxCom ;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;


/* 
** Contain the transport-centric event arguments containers
*/

namespace Proxy.Mono.Transport.PrxNetClient {
    /// <summary>
    /// Carries no data; raising the event is the whole message.
    /// </summary>
    public class WireProtocolHandshakeCompleteEventArgs : EventArgs {
        public WireProtocolHandshakeCompleteEventArgs () {
        }
    }

    public class WireProtocolConnectProgressEventArgs : EventArgs {
        /// <summary>
        /// Wraps a single ProgressState value. Only this type and derived types can change it.
        /// </summary>
        public WireProtocolConnectProgressEventArgs (NetSessionMgrDef.ProgressState val) {
            Progress = val;
        }
        public NetSessionMgrDef.ProgressState Progress {
            get; protected set;
        }
    }

    public class WireProtocolErrorEventArgs : EventArgs {
        /// <summary>
        /// Keeps the Exception object as passed, null included, so handlers see the original
        /// instance.
        /// </summary>
        public WireProtocolErrorEventArgs (Exception ex) {
            Exception = ex;
        }
        public Exception Exception {
            get;
            protected set;
        }
    }

    public class WireProtocolDisconnectedEventArgs : EventArgs {
        /// <summary>
        /// The status is a signed int, so HRESULT codes with the high bit set appear negative.
        /// </summary>
        public WireProtocolDisconnectedEventArgs (int hres) {
            HResult = hres;
        }
        public int HResult { get; private set; }
    }

    public class WireProtocolReqApplicationEventArgs : EventArgs {
        /// <summary>
        /// Stores the application string as given; no empty or null check is made.
        /// </summary>
        public WireProtocolReqApplicationEventArgs (string val) {
            Application = val;
        }

        public string Application { get; protected set; }
    }

    public class WireProtocolPeerAppSinkAttachedEventArgs : EventArgs {
        /// <summary>
        /// Holds the peer application name rather than the local one carried by
        /// WireProtocolReqApplicationEventArgs.
        /// </summary>
        public WireProtocolPeerAppSinkAttachedEventArgs (string val) {
            PeerApplication = val;
        }
        public string PeerApplication {
            get;
            protected set;
        }
    }

    public class WireProtocolTimeEventArgs : EventArgs {
        /// <summary>
        /// Milliseconds is unsigned, so it cannot be negative.
        /// </summary>
        public WireProtocolTimeEventArgs (uint val) {
            Milliseconds = val;
        }
        public uint Milliseconds {
            get; protected set;
        }
    }

    public class WireProtocolTickEventArgs : EventArgs {
        /// <summary>
        /// DeltaHundreths is unsigned and is stored as given.
        /// </summary>
        public WireProtocolTickEventArgs (uint val) {
            DeltaHundreths = val;
        }
        public uint DeltaHundreths {
            get; protected set;
        }
    }

    public class WireProtocolFyiSessionLengthEventArgs : EventArgs {
        /// <summary>
        /// SessionLength is stored exactly as passed, with no unit conversion.
        /// </summary>
        public WireProtocolFyiSessionLengthEventArgs (uint val) {
            SessionLength = val;
        }
        public uint SessionLength {
            get; protected set;
        }
    }

    public class WireProtocolFyiVersionDetailEventArgs : EventArgs {
        /// <summary>
        /// SoftwareVersion keeps the caller's array reference rather than a copy, so later changes
        /// to that array show through, and its length is not checked.
        /// </summary>
        public WireProtocolFyiVersionDetailEventArgs (ushort platformId,
                                                        ushort productId,
                                                        ushort[] swVersion) {
            PlatformId = platformId;
            ProductId = productId;
            SoftwareVersion = swVersion;
        }
        public ushort PlatformId { get; protected set; }
        public ushort ProductId { get; protected set; }
        public ushort[] SoftwareVersion { get; protected set; }
    }

    public class WireProtocolFyiControlIdEventArgs : EventArgs {
        /// <summary>
        /// The long constructor leaves ControlIdGuid at Guid.Empty and the Guid constructor leaves
        /// ControlId at 0. IsGuid records which of the two holds the id.
        /// </summary>
        public WireProtocolFyiControlIdEventArgs (long id) {
            ControlId = id;
            IsGuid = false;
        }
        public WireProtocolFyiControlIdEventArgs (Guid id) {
            ControlIdGuid = id;
            IsGuid = true;
        }

        public long ControlId { get; protected set; }
        public Guid ControlIdGuid { get; protected set; } // check IsGuid before accessing
        public bool IsGuid { get; protected set; }
    }

    public class WireProtocolFyiShowMessageEventArgs : EventArgs {
        /// <summary>
        /// Info, Count and Message are stored without validation; Message may be null.
        /// </summary>
        public WireProtocolFyiShowMessageEventArgs (uint info, ushort count, string msg) {
            Info = info;
            Count = count;
            Message = msg;
        }
        public uint Info { get; protected set; }
        public ushort Count { get; protected set; }
        public string Message { get; protected set; }
    }

    public class WireProtocolFyiErrorCodeEventArgs : EventArgs {
        /// <summary>
        /// Holds a signed error code, unlike the unsigned ErrorCode of the non-fatal variant below.
        /// </summary>
        public WireProtocolFyiErrorCodeEventArgs (int errorCode) {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; protected set; }
    }

    public class WireProtocolFyiNonFatalErrorEventArgs : EventArgs {
        /// <summary>
        /// Carries the same pair of values as FyiNonFatalErrorException: the request type and an
        /// unsigned error code.
        /// </summary>
        public WireProtocolFyiNonFatalErrorEventArgs (uint reqType, uint errorCode) {
            ErrorCode = errorCode;
            RequestType = reqType;
        }
        public uint RequestType { get; protected set; }
        public uint ErrorCode { get; protected set; }
    }

    public class WireProtocolFyiTrialInformationEventArgs : EventArgs {
        /// <summary>
        /// The constructor parameter is spelled differently from the property it fills; the value
        /// is stored unchanged.
        /// </summary>
        public WireProtocolFyiTrialInformationEventArgs (DateTime experationDate, int productType) {
            TrialExpirationDate = experationDate;
            ProductType = productType;
        }
        public DateTime TrialExpirationDate { get; protected set; }
        public int ProductType { get; protected set; }
    }

    public class WireProtocolEncryptionEventArgs : EventArgs {
        ushort arg;
        
        /// <summary>
        /// The encryption value passed in is routed through the Flags setter into the private arg
        /// field.
        /// </summary>
        public WireProtocolEncryptionEventArgs (ushort encryptionLevel) {
            Flags = encryptionLevel;
        }
        protected ushort Flags {
            set {
                arg = value;
            }
        }
    }

    public class WireProtocolPeerInfoEventArgs : EventArgs {
        /// <summary>
        /// Bundles the peer's identity and connection details. AcceptedCertError and
        /// SecurityLevelString have private setters, so unlike the other properties, derived
        /// classes cannot reassign them.
        /// </summary>
        public WireProtocolPeerInfoEventArgs (System.Guid  wksId,
                                              System.Guid  procId,
                                              string       displayName, 
                                              string       progName,
                                              ushort       asfVersion,
                                              PeerConnection connInfo,
                                              ProxyCertError certError,
                                              string securityLevel) {
            WorkstationId = wksId;
            ProcessId = procId;
            DisplayName = displayName;
            ProgramName = progName;
            AsfProtocolVersion = asfVersion;
            ConnectionInfo = connInfo;
            AcceptedCertError = certError;
            SecurityLevelString = securityLevel;
        }
        public Guid WorkstationId {
            get; protected set;
        }
        public Guid ProcessId {
            get; protected set;
        }
        public string DisplayName {
            get; protected set;
        }
        public string ProgramName {
            get; protected set;
        }
        public ushort AsfProtocolVersion {
            get; protected set;
        }
        public PeerConnection ConnectionInfo {
            get; protected set;
        }
        public ProxyCertError AcceptedCertError {
            get; private set;
        }
        public string SecurityLevelString {
            get; private set;
        }
    }
        

    public class WireProtocolViewerEnteredJointArgs : EventArgs {
        /// <summary>
        /// appIdIsGuid tells which of appId_I64 and appId_Guid holds the application id; the other
        /// keeps its default value.
        /// </summary>
        bool appIdIsGuid;
        long appId_I64;
        Guid appId_Guid;
        int typeFlags;
        Guid wksId;
        Guid processId;
        string displayName;
        string authenticatedName;
        string protocol;
        string address;

        /// <summary>
        /// Int64 layout: typeFlags is the second parameter, before wksId and processId.
        /// </summary>
        public WireProtocolViewerEnteredJointArgs (Int64  appId,
                                                   Int32  typeFlags,
                                                   Guid   wksId,
                                                   Guid   processId,
                                                   string displayName,
                                                   string authenticatedName,
                                                   string protocol,
                                                   string addr) {
            this.appIdIsGuid = false;
            this.appId_I64 = appId;
            this.typeFlags = typeFlags;
            this.wksId = wksId;
            this.processId = processId;
            this.displayName = displayName;
            this.authenticatedName = authenticatedName;
            this.protocol = protocol;
            this.address = addr;
        }

        /// <summary>
        /// Guid layout: typeFlags comes fourth, after wksId and processId. Callers moving between
        /// the two overloads must reorder the arguments.
        /// </summary>
        public WireProtocolViewerEnteredJointArgs (Guid   appId,
                                                   Guid   wksId,
                                                   Guid   processId,
                                                   Int32  typeFlags,
                                                   string displayName,
                                                   string authenticatedName,
                                                   string protocol,
                                                   string addr) {
            this.appIdIsGuid = true;
            this.appId_Guid = appId;
            this.typeFlags = typeFlags;
            this.wksId = wksId;
            this.processId = processId;
            this.displayName = displayName;
            this.authenticatedName = authenticatedName;
            this.protocol = protocol;
            this.address = addr;
        }

        bool AppIdIsGuid {
            set {
                appIdIsGuid = value;
            }
        }

        Int64 AppId_I64 {
            set {
                appId_I64 = value;
            }
        }

        Guid AppId_Guid {
            set {
                appId_Guid = value;
            }
        }

        Int32 TypeFlags {
            set {
                typeFlags = value;
            }
        }

        Guid WksId {
            set {
                wksId = value;
            }
        }

        Guid ProcessId {
            set {
                processId = value;
            }
        }
        string DisplayName {
            set {
                displayName = value;
            }
        }
        string AuthenticatedName {
            set {
                authenticatedName = value;
            }
        }

        string Protocol {
            set {
                protocol = value;
            }
        }

        string Address {
            set {
                address = value;
            }
        }
    }

    /// <summary>
    /// Adds no state. Being a separate type lets handlers tell a departure from an arrival while
    /// reusing every field and both constructor layouts.
    /// </summary>
    public class WireProtocolViewerLeftJointArgs : WireProtocolViewerEnteredJointArgs {
        public WireProtocolViewerLeftJointArgs (Int64  appId,
                                                Int32  typeFlags,
                                                Guid   wksId,
                                                Guid   processId,
                                                string displayName,
                                                string authenticatedName,
                                                string protocol,
                                                string addr) : 
                base (appId, typeFlags, wksId, processId, displayName,
                      authenticatedName, protocol, addr) {
        }

        /// <summary>
        /// Forwards its arguments in the Guid layout, with typeFlags after the two Guids.
        /// </summary>
        public WireProtocolViewerLeftJointArgs (Guid   appId,
                                                Guid   wksId,
                                                Guid   processId,
                                                Int32  typeFlags,
                                                string displayName,
                                                string authenticatedName,
                                                string protocol,
                                                string addr) : 
                base (appId, wksId, processId, typeFlags, displayName,
                      authenticatedName, protocol, addr) {
        }
    }

    
    public class WireProtocolRequestAutocheckpoint : EventArgs {
        /// <summary>
        /// Stores the algorithm id, minimum and maximum checkpoint byte counts and an interval in
        /// seconds as given. No order between min and max is enforced.
        /// </summary>
        public WireProtocolRequestAutocheckpoint (ushort idAlg,
                                                  uint minBytes,
                                                  uint maxBytes,
                                                  uint checkSecs) {
            IdAlgorithm = idAlg;
            MinCheckpointBytes = minBytes;
            MaxCheckpointBytes = maxBytes;
            CheckpointSeconds = checkSecs;
        }
        ushort IdAlgorithm {
            set {
                idAlg = value;
            }
        }

        uint MinCheckpointBytes {
            set {
                min = value;
            }
        }

        uint MaxCheckpointBytes {
            set {
                max = value;
            }
        }

        uint CheckpointSeconds {
            set {
                secs = value;
            }
        }

        ushort idAlg;
        uint min;
        uint max;
        uint secs;
    }
    
    public class WireProtocolPauseTime : EventArgs {
        /// <summary>
        /// Keeps the pause flags, two attribute bytes, a 64-bit pause id and a message string, all
        /// unchanged.
        /// </summary>
        public WireProtocolPauseTime (int flags, byte textAttr,
                                      byte whitespaceAttr, Int64 pauseId,
                                      string message) {
            Flags = flags;
            TextAttributes = textAttr;
            WhitespaceAttributes = whitespaceAttr;
            PauseID = pauseId;
            this.Message = message;
        }
        int Flags {
            set {
                flags = value;
            }
        }
        byte TextAttributes {
            set {
                textAttr = value;
            }
        }
        byte WhitespaceAttributes {
            set {
                wsAttr = value;
            }
        }
        Int64 PauseID {
            set {
                id = value;
            }
        }
        string Message {
            set {
                msg = value;
            }
        }

        int    flags;
        byte   textAttr;
        byte   wsAttr;
        Int64  id;
        string msg;
    }

    public class WireProtocolResumeTime : EventArgs {
        /// <summary>
        /// Carries only a 64-bit id, held in its own private field.
        /// </summary>
        public WireProtocolResumeTime (Int64 id) {
            PauseID = id;
        }

        Int64 PauseID {
            set {
                id = value;
            }
        }

        Int64  id;
    }
    
    public class WireProtocolScreenParameters : EventArgs {
        /// <summary>
        /// This short form sets only overrideHost; every other field keeps its default of false or
        /// 0.
        /// </summary>
        public WireProtocolScreenParameters (Boolean overrideHost) {
            OverrideHostSettings = overrideHost;
        }
        /// <summary>
        /// The full form sets all eight values, with frequencies, image settings and bandwidth
        /// limit stored as given.
        /// </summary>
        public WireProtocolScreenParameters (Boolean overrideHost,
                                             Boolean preferUser,
                                             int imageType,
                                             int imageQuality,
                                             int captureFreq,
                                             int fgFreq,
                                             int bgFreq,
                                             int bandwidthLimit) {
            OverrideHostSettings = overrideHost;
            PreferUserMode = preferUser;
            ImageType = imageType;
            ImageQuality = imageQuality;
            CaptureFreq = captureFreq;
            FgFreq = fgFreq;
            BgFreq = bgFreq;
            BandwidthLimit = bandwidthLimit;
            
        }
        Boolean OverrideHostSettings {
            set {
                overrideHost = value;
            }
        }
        
        Boolean PreferUserMode {
            set {
                preferUser = value;
            }
        }
        
        int ImageType {
            set {
                imageType = value;
            }
        }

        int ImageQuality {
            set {
                imageQuality = value;
            }
        }

        int CaptureFreq {
            set {
                captFreq = value;
            }
        }

        int FgFreq {
            set {
                fgFreq = value;
            }
        }

        int BgFreq {
            set {
                bgFreq = value;
            }
        }

        int BandwidthLimit {
            set {
                bandwidthLimit = value;
            }
        }
        
        Boolean overrideHost;
        Boolean preferUser;
        int imageType;
        int imageQuality;
        int captFreq;
        int fgFreq;
        int bgFreq;
        int bandwidthLimit;
    }


    public class WireProtocolRestrictRights : EventArgs {
        /// <summary>
        /// A single rights bit mask, stored unchanged.
        /// </summary>
        public WireProtocolRestrictRights (uint rightsMask) {
            RightsMask = rightsMask;
        }
        public uint RightsMask {
            get;
            protected set;
        }
    }

    public class WireProtocolRestrictRightsExtended : EventArgs {
        /// <summary>
        /// Splits the rights into separate service and admin masks, where
        /// WireProtocolRestrictRights carries one.
        /// </summary>
        public WireProtocolRestrictRightsExtended (uint serviceMask, uint adminMask) {
            ServiceRightsMask = serviceMask;
            AdminRightsMask = adminMask;
        }
        public uint ServiceRightsMask {
            get;
            protected set;
        }

        public uint AdminRightsMask {
            get;
            protected set;
        }
    }


    public class WireProtocolRequestCommand : EventArgs {
        MediumType mediumOfInterest;

        /// <summary>
        /// Medium comes from reqCmd.medctl.medium. Request is the first byte of reqCmd.data cast to
        /// MediumRequestCommand, so an empty data array throws IndexOutOfRangeException here.
        /// </summary>
        public WireProtocolRequestCommand (ASF_MED_REQ_COMMAND reqCmd) {
            Medium = reqCmd.medctl.medium;
            Request = (MediumRequestCommand) reqCmd.data [0];

            // Data is always a new 240-byte buffer holding the whole source array, including the
            // byte read as Request. A shorter source leaves the tail zero-filled; a longer one
            // makes BlockCopy throw ArgumentException.
            Data = new Byte [240];
            Buffer.BlockCopy (reqCmd.data, 0, Data, 0, reqCmd.data.Length);
        }
        MediumType Medium {
            set {
                mediumOfInterest = value;
            }
        }
        public MediumRequestCommand Request {
            get; private set;
        }
        public Byte [] Data {
            get; private set;
        }
    }
}
