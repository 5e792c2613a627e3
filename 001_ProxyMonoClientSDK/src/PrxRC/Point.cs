using System;

using Proxy.Mono.Gui.ProxyGui;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Global point x, y
    /// </summary>
    public struct Point
    {
        /// <summary>
        /// Immutable once built; the coordinates are only read through X and Y.
        /// </summary>
        private Int32 x;
        private Int32 y;

        /// <summary>
        /// Initialization
        /// </summary>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        public Point(Int32 x, Int32 y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Get the x
        /// </summary>
        public Int32 X
        {
            get
            {
                return x;
            }
        }

        /// <summary>
        /// Get the y
        /// </summary>
        public Int32 Y
        {
            get 
            {
                return y;
            }
        }
    }
}
