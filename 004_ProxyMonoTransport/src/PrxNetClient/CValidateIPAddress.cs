/*
 * Pulls a leading IPv6 address out of a string and checks its shape with character scans; it never
 * fully parses the address. FindValidIPv6End walks colon-separated groups and returns the index of
 * the last address character. FindIPv6InString calls it, then accepts an optional "/n" or "%n"
 * suffix with n from 1 to 128. It rejects text with more than one "::" and returns the matched
 * prefix. FindValidIPv6Postfix repeats that suffix scan on its own for callers that already know
 * where the address ends.
 */
using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    class CValidateIPAddress
    {
        /// <summary>
        /// Returns (false, "") on failure, otherwise the matched text. For "fe80::1/64" the address
        /// ends at index 6, the suffix "64" ends at index 9, and the whole string is returned. With
        /// onlyIPv6 set, any characters left after the match make it fail.
        /// </summary>
        static public (bool, string) FindIPv6InString(string a_ip, bool onlyIPv6 = false)
        {
            long postfix = 0; //long as postfix can be up to 128 leading to overflow
            int postfixEnd = -1; //can't have subnet 0!

            //get valid group substring containing IPv6
            //if it starts with valid chars..
            int ipv6End = FindValidIPv6End(a_ip);

            // FindValidIPv6End returns -1 when it finds fewer than two usable colons, and an end
            // below 1 is too short to be an address.
            if (ipv6End == -1 || ipv6End < 1)
            {
                return (false, "");
            }

            //find postfix for IPv6
            int startPostfix = ipv6End + 1;
            // A suffix needs its separator plus at least one more character, so a bare trailing
            // "/" or "%" is ignored.
            if (startPostfix < a_ip.Length - 1)
            {
                if (a_ip[startPostfix] == '/' || a_ip[startPostfix] == '%')
                {
                    //check for all numeric
                    int indexPostfix = startPostfix + 1;
                    for (; indexPostfix < a_ip.Length; indexPostfix++)
                    {
                        if (!Char.IsDigit(a_ip[indexPostfix]))
                        {
                            break;
                        }
                    }

                    // Only a digit run of at least one character counts, and its value must be 1
                    // to 128. Any other value leaves postfixEnd at -1, so the address is returned
                    // without the suffix.
                    if (indexPostfix > startPostfix + 1)
                    {
                        if (Int64.TryParse(a_ip.Substring(startPostfix + 1, indexPostfix - startPostfix - 1), out postfix) && postfix > 0 && postfix <= 128)
                        {
                            postfixEnd = indexPostfix - 1;
                        }
                    }
                }
            }

            //count colons left hex..
            string potentialV6 = a_ip.Substring(0, ipv6End + 1);
            int indexSingleColon = potentialV6.IndexOf("::");
            if (indexSingleColon != -1)
            {
                // A second "::" makes the address ambiguous. ":::" also fails here, because
                // IndexOf and LastIndexOf find "::" at different offsets.
                if (indexSingleColon != potentialV6.LastIndexOf("::"))
                {
                    return (false, "");
                }
            }

            // Converts the inclusive end index into a length for Substring, and includes the
            // suffix only when it was accepted.
            int actualEnd = postfixEnd != -1 ? postfixEnd + 1 : ipv6End + 1;

            if (onlyIPv6 && (actualEnd != a_ip.Length))
            {
                return (false, "");
            }
            return (true, a_ip.Substring(0, actualEnd));
        }

        /// <summary>
        /// Returns the inclusive index of the last address character, or -1. For "a:b:c:" it
        /// accepts colons at 1, 3 and 5, adds 0 trailing hex characters, and then steps back from
        /// the lone final colon to index 4, giving "a:b:c".
        /// </summary>
        static public int FindValidIPv6End(string a_ip)
        {
            int ipv6End = -1;
            int colonCount = 0;
            int lastColon = -1;
            // At most 7 colons are examined. colonCount ends up equal to the number of colons
            // whose preceding group was accepted, because a break skips the increment.
            for (int charColon = a_ip.IndexOf(':'); ((charColon != -1) && (colonCount < 7)); charColon = a_ip.IndexOf(':', charColon + 1), colonCount++)
            {
                //if space between substring is not hex..character is invalid..no substring count can be counted
                if (!CheckIfHexPartOfIPv6(a_ip.Substring(lastColon + 1, charColon - lastColon - 1)))
                {
                    // An empty group passes the hex check, which is what lets "::" through. A
                    // group longer than 4 characters or containing a non-hex character stops the
                    // scan.
                    break;
                }
                else
                {
                    //hex and most likeley frgment of ipv6
                    ipv6End = charColon;
                    lastColon = charColon;
                }
            }

            if (colonCount < 2)
            {
                return -1; //IPv6 must have at least two colons
            }

            //check what's last substring with hex or : char
            int lastHexChar = NumberHexInRow(a_ip.Substring(lastColon + 1));
            ipv6End = ipv6End + lastHexChar;

            //last decimal could be one too many following a valid IPv6 address
            if (a_ip[ipv6End] == ':' && ipv6End > 1 && a_ip[ipv6End - 1] != ':')
            {
                ipv6End = ipv6End - 1;
            }

            return ipv6End;
        }

        /// <summary>
        /// Returns the inclusive index of the last suffix digit, or -1. It applies the same
        /// separator, digit and 1 to 128 rules as the scan inside FindIPv6InString.
        /// </summary>
        static public int FindValidIPv6Postfix(string a_ip, int startPostfix)
        {
            int postfixEnd = -1;
            //find postfix for IPv6
            if (startPostfix < a_ip.Length - 1)
            {
                if (a_ip[startPostfix] == '/' || a_ip[startPostfix] == '%')
                {
                    //check for all numeric
                    int indexPostfix = startPostfix + 1;
                    for (; indexPostfix < a_ip.Length; indexPostfix++)
                    {
                        if (!Char.IsDigit(a_ip[indexPostfix]))
                        {
                            break;
                        }
                    }

                    if (indexPostfix > startPostfix + 1)
                    {
                        if (Int64.TryParse(a_ip.Substring(startPostfix + 1, indexPostfix - startPostfix - 1), out Int64 postfix) && postfix > 0 && postfix <= 128)
                        {
                            postfixEnd = indexPostfix - 1;
                        }
                    }
                }
            }
            return postfixEnd;
        }

        static private bool CheckIfHexPartOfIPv6(string a_str)
        {
            // Groups between colons may be 0 to 4 characters long, and every character must be
            // hex.
            if (a_str.Length > 4)
            {
                return false;   //hex groups are max of 4 and in the middle must occur
            }

            for (int i = 0; i < a_str.Length; i++)
            {
                if (!IsHex(a_str[i]))
                {
                    return false;
                }
            }
            return true;
        }

        static private int NumberHexInRow(string a_str)
        {
            int count = 0;
            for (int i = 0; i < a_str.Length; i++)
            {
                if (!IsHex(a_str[i]))
                {
                    break;
                }
                else
                {
                    count++;
                }
            }
            // The count is capped at 4, so "12345" yields 4 and the fifth character is left out of
            // the address.
            return (count > 4) ? 4 : count;
        }

        static private bool IsHex(char a_c)
        {
            if ((a_c >= '0' && a_c <= '9') || (a_c >= 'a' && a_c <= 'f') || (a_c >= 'A' && a_c <= 'F'))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
