namespace Proxy.Mono.Transport.PrxNetClient
{
    using System;
    using Proxy.Mono.Utility.PrxCom;

    /// <summary>
    /// a EventArgs indicates the connection was establised.
    /// Server returns information about itself and client.
    /// </summary>
    public class PeerInfoEventArgs : EventArgs
    {
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="workstationId">Net Workstation ID</param>
        /// <param name="processId">Process ID</param>
        /// <param name="displayName">Display Name of Server</param>
        /// <param name="programName">Progam Name of Server</param>
        /// <param name="asfProtocolVersion">Protocol Version</param>
        /// <param name="connectionInfo">Connection Information</param>
        /// <param name="acceptedCertError">Accepted Certificate Information</param>
        /// <param name="securityLevelString">Security Level information</param>
        public PeerInfoEventArgs(Guid workstationId, Guid processId, string displayName, string programName, ushort asfProtocolVersion, PeerConnection connectionInfo, ProxyCertError acceptedCertError, string securityLevelString)
            : base()
        {
            // Every value is stored as given, with no validation. Null strings, a null
            // ConnectionInfo and Guid.Empty identifiers are all accepted and reach listeners
            // unchanged.
            this.WorkstationId = workstationId;
            this.ProcessId = processId;
            this.DisplayName = displayName;
            this.ProgramName = programName;
            this.AsfProtocolVersion = asfProtocolVersion;
            this.ConnectionInfo = connectionInfo;
            // AcceptedCertError records a certificate problem that was accepted for this
            // connection. It travels with the peer details so listeners can see the security state
            // of the session.
            this.AcceptedCertError = acceptedCertError;
            this.SecurityLevelString = securityLevelString;
        }

        /// <summary>
        /// the peer NetWorkstation Id
        /// </summary>
        public Guid WorkstationId
        {
            get;
            // The setters are protected, not private. A derived event type may replace these
            // values after construction, so listeners should not assume they never change.
            protected set;
        }

        /// <summary>
        /// the peer process Id
        /// </summary>
        public Guid ProcessId
        {
            get;
            protected set;
        }

        /// <summary>
        /// the peer Ips Display Name
        /// </summary>
        public string DisplayName
        {
            get;
            protected set;
        }

        /// <summary>
        /// the peer client program name
        /// </summary>
        public string ProgramName
        {
            get;
            protected set;
        }

        /// <summary>
        /// the peer ASF protocol version
        /// </summary>
        public ushort AsfProtocolVersion
        {
            get;
            protected set;
        }

        /// <summary>
        /// the peer connection information
        /// </summary>
        public PeerConnection ConnectionInfo
        {
            get;
            protected set;
        }

        /// <summary>
        /// the accepted certificate information
        /// </summary>
        public ProxyCertError AcceptedCertError
        {
            get;
            protected set;
        }

        /// <summary>
        /// the security level information
        /// </summary>
        public string SecurityLevelString
        {
            get;
            protected set;
        }
    }
}
