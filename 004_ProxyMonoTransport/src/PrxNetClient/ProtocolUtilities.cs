/*
 * Maps a protocol name, matched without regard to case, to a TransportProtocols value, and throws
 * UnknownProtocolException for any name it does not know.
 */
namespace Proxy.Mono.Transport.PrxNetClient
{
    using Proxy.Mono.Utility;

    /// <summary>
    /// utilities for protocols
    /// </summary>
    public class ProtocolUtilities
    {
        /// <summary>
        /// Parse Protocol string
        /// </summary>
        /// <param name="protocol">the string</param>
        /// <returns>TransportProtocols enum value</returns>
        public static TransportProtocols ParseProtocolString(string protocol)
        {
            // Upper-casing with the invariant culture lets "wss" and "Wss" both match "WSS"; a
            // null protocol throws here before any comparison.
            string upper = protocol.ToUpperInvariant();
            if (upper == "WS")
            {
                return TransportProtocols.WS;
            }
            else if (upper == "WSS")
            {
                return TransportProtocols.WSS;
            }
            else if (upper == "TCP")
            {
                return TransportProtocols.TCP;
            }
            else if (upper == "SSL")
            {
                return TransportProtocols.SSL;
            }
            else if (upper == "DISKREAD")
            {
                return TransportProtocols.DISK_READER;
            }
            else if (upper == "UDP" || upper == "UDP/IP" || upper == "IP")
            {
                // The three names UDP, UDP/IP and IP all give the same TCP value as "TCP".
                return TransportProtocols.TCP;
            }
            else
            {
                // Any unmatched name, such as "HTTP", ends here instead of getting a default
                // value.
                throw new UnknownProtocolException();
            }
        }
    }
}
