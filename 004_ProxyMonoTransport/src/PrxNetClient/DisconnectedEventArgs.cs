namespace Proxy.Mono.Transport.PrxNetClient
{
    using System;

    /// <summary>
    /// an EventArgs indicate the client connection was disconnected.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// the constructor
        /// </summary>
        /// <param name="hResult">the error code</param>
        public DisconnectedEventArgs(int hResult)
        {
            // The code is stored unchanged. This type does not say which values mean a normal
            // close and which mean a failure.
            this.HResult = hResult;
        }

        /// <summary>
        /// to get the error code if any
        /// </summary>
        public int HResult
        {
            get;
            private set;
        }
    }
}
