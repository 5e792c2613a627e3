/*
 * Classifies address strings and splits a peer specifier into a host part and a port.
 * GetAddressFromSpecifier tries these forms in order: a plain IPv4 host, then an IPv6 address
 * wrapped in the start and end delimiters, then an IPv6 address found by
 * CValidateIPAddress.FindIPv6InString. If none matches, it treats the input as a DNS name. Any
 * IPv6 result comes back wrapped in the delimiters. The two predicates do its tests; the IPv6 one
 * relies on CValidateIPAddress to find where the address and an optional postfix end.
 */
using System;
using System.Linq;

using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient {
    public class IPv6Utils
    {
        /// <summary>
        /// Checks shape only: exactly three dots, nothing but digits and dots, and at most three
        /// digits between dots.
        /// </summary>
        public static bool StringIsIPv4Address (string s) {
            if ( s.Count(ch => ch == '.') != 3)
                return false;
            if (s.FirstOrDefault(ch => ch!='.' && !Char.IsDigit(ch)) != 0)
                return false;
            int run = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (Char.IsDigit(s[i]))
                    run++;
                else if (s[i] == '.')
                    run = 0;
                if (run > 3)
                    return false;
            }
            return true;
        }

        public static bool StringIsIPv6Address (string s, bool allowZoneID = true) {
            int v6end, postfixEnd ;
            v6end = postfixEnd = -1 ;

            // With allowZoneID false, any string that contains the zone separator is rejected
            // before the helpers run.
            if ( ! allowZoneID && s.Contains (CAsfClientNetConn.ADDRESS_V6IPV6_ZONE_ID_SEP))
                return false ;
            
            v6end = CValidateIPAddress.FindValidIPv6End (s) ;

            // The value returned by FindValidIPv6End is used as the index of the address's last
            // character. A postfix is looked for only when at least two characters follow it: for
            // length 10, a v6end of 7 qualifies (8 < 9), but 8 does not.
            if (v6end != -1 && v6end >= 1 && (v6end + 1) < s.Length - 1)
                postfixEnd = CValidateIPAddress.FindValidIPv6Postfix (s, v6end + 1) ;

            // When a postfix is found it must reach the last character; otherwise the address
            // itself must end there.
            if (postfixEnd != -1)
                return postfixEnd == s.Length - 1 ;

            return v6end != -1 && v6end == s.Length - 1 ;
        }
        
        

        /// <summary>
        /// Returns the host part and sets port and isDNSName through out parameters. Port stays ""
        /// when no separator follows the host.
        /// </summary>
        public static string GetAddressFromSpecifier (string peerAddress, out bool isDNSName,
                                                      out string port,
                                                      string protPortSep = CAsfClientNetConn.
                                                          ADDRESS_PROTOCOL_PORT_SEP)
        {
            string addr, retval ;
            int portSepIdx, v6StartIdx, v6EndIdx ;

            isDNSName = false ;
            port = addr = retval = "" ;

            // Null or empty input returns "" with isDNSName false.
            if (string.IsNullOrEmpty (peerAddress))
                return retval ;
            
            // Only one leading "@" is removed, so "@@" reaches the loopback return below, while a
            // single "@" leaves an empty string for the later steps.
            if (peerAddress [0] == '@')
                peerAddress = peerAddress.Substring(1) ;

            if (peerAddress.Length == 1 && peerAddress [0] == '@')
                return CAsfClientNetConn.IPADDR_LOOPBACK_V4 ;

            // With no separator, the whole string becomes the candidate host.
            portSepIdx = peerAddress.IndexOf (protPortSep) ;
            if (portSepIdx == -1)
                portSepIdx = peerAddress.Length ;
            addr = peerAddress.Substring (0, portSepIdx) ;
            if (StringIsIPv4Address (addr))
            {
                // For an IPv4 host, port is everything after the first separator.
                if (portSepIdx < peerAddress.Length)
                    port = peerAddress.Substring (portSepIdx + 1) ;
                return addr ;
            }

            v6StartIdx = peerAddress.IndexOf (CAsfClientNetConn.ADDRESS_V6DELIM_START) ;
            // The bracketed form is tried only when the string starts with the start delimiter. A
            // missing end delimiter gives -1, which fails the test below and falls through.
            if (v6StartIdx == 0)
            {
                v6EndIdx = peerAddress.IndexOf (CAsfClientNetConn.ADDRESS_V6DELIM_END) ;
                if (v6StartIdx <= v6EndIdx)
                {
                    addr = peerAddress.Substring (v6StartIdx + 1, v6EndIdx - v6StartIdx - 1) ;
                    if (StringIsIPv6Address (addr))
                    {
                        // The port search starts after the end delimiter, so separator characters
                        // inside the IPv6 address are not taken as the port separator.
                        portSepIdx = peerAddress.IndexOf (protPortSep, v6EndIdx + 1) ;
                        if (portSepIdx == -1)
                            portSepIdx = peerAddress.Length ;
                        if (portSepIdx < peerAddress.Length)
                            port = peerAddress.Substring (portSepIdx + 1) ;
                        return CAsfClientNetConn.ADDRESS_V6DELIM_START.ToString () + addr +
                            CAsfClientNetConn.ADDRESS_V6DELIM_END.ToString () ;
                    }
                }
            }
            var v6Look = CValidateIPAddress.FindIPv6InString (peerAddress, false) ;
            if (v6Look.Item1)
            {
                // The separator search starts at an offset equal to the found address's length.
                int v6EndIx = peerAddress.IndexOf (protPortSep, v6Look.Item2.Length) ;
                
                if (v6EndIx == -1)
                    v6EndIx = peerAddress.Length ;
                if (v6EndIx < peerAddress.Length)
                    port = peerAddress.Substring (v6EndIx + 1) ;

                return CAsfClientNetConn.ADDRESS_V6DELIM_START.ToString () + v6Look.Item2 +
                    CAsfClientNetConn.ADDRESS_V6DELIM_END.ToString () ;
            }

            // The fallback returns the whole input, including any port text, and leaves port
            // empty.
            isDNSName = true ;
            return peerAddress ;
        }
    }
}
