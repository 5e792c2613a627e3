namespace Proxy.Mono.Transport.PrxNetClient
{
    using System;

    /// <summary>
    /// Event argument for ProgressEvent in NetSessionMgr class
    /// </summary>
    public class ConnectionProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor for ConnectionProgressEventArgs
        /// </summary>
        /// <param name="progress">Progress Code</param>
        public ConnectionProgressEventArgs(NetSessionMgrDef.ProgressState progress)
        {
            // The state is fixed when the event is raised. There is no setter, so every listener
            // of one event sees the same progress value.
            this.progress = progress;
        }

        /// <summary>
        /// The progress code of the connection
        /// </summary>
        public NetSessionMgrDef.ProgressState Progress => this.progress;

        /// <summary>
        /// to keep the connection progress state
        /// </summary>
        private NetSessionMgrDef.ProgressState progress;
    }
}
