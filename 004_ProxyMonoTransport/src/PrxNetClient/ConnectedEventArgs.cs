namespace Proxy.Mono.Transport.PrxNetClient
{
    using System;

    /// <summary>
    /// an empty class of EventArgs to indicate the 
    /// connection is connected properly.
    /// </summary>
    public class ConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// the constructor
        /// </summary>
        public ConnectedEventArgs()
            : base()
        {
        }
    }
}
