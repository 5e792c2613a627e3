/*
 * Builds a readable one-line description of a negotiated SslStream session for display or logging.
 * GetSecurityLevelString joins the key-exchange name, the cipher and hash enum names in upper
 * case, and the protocol name. When the peer sent a certificate, it also appends that
 * certificate's subject. Two private lookups turn the numeric key-exchange code and the
 * SslProtocols value into text, and both fall back rather than throw on values they do not know.
 */
using System;
using System.Security.Authentication;
using System.Net.Security;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class SSLSecurityProperties
    {
        static public string GetSecurityLevelString(SslStream a_stream)
        {
            // A null stream yields "Unknown" instead of an exception, so callers can log before a
            // stream exists.
            if (a_stream == null)
            {
                return "Unknown";
            }

            var cert = a_stream.RemoteCertificate;
            // A typical result looks like "RSA_KEYX AES256 SHA1 (TLS 1.2)". When RemoteCertificate
            // is set, " with SSL certificate " and its Subject are appended.
            if (cert != null)
            {
                // KeyExchangeAlgorithm is cast to int so it can be matched against the numeric
                // codes below. The cipher and hash use their enum names, so
                // CipherAlgorithmType.Aes256 prints as "AES256".
                return (ConvertWincryptAlgorithmTypeToName((int)a_stream.KeyExchangeAlgorithm) + " " + 
                    a_stream.CipherAlgorithm.ToString().ToUpper() + " " + a_stream.HashAlgorithm.ToString().ToUpper()
                    + " (" + ConvertSSLProtocolToName(a_stream.SslProtocol) + ") with SSL certificate " + cert.Subject);
            }
            else
            {
                return (ConvertWincryptAlgorithmTypeToName((int)a_stream.KeyExchangeAlgorithm) + " " + 
                    a_stream.CipherAlgorithm.ToString().ToUpper() + " " + a_stream.HashAlgorithm.ToString().ToUpper()
                    + " (" + ConvertSSLProtocolToName(a_stream.SslProtocol) + ")");
            }
        }
        /// <summary>
        /// Matches whole SslProtocols values only. Flag combinations other than Ssl3 | Tls, and
        /// members not listed here, fall to "Unknown".
        /// </summary>
        private static string ConvertSSLProtocolToName(SslProtocols a_protocol)
        {
            switch (a_protocol)
            {
                case SslProtocols.None:
                    return "None";
                case SslProtocols.Ssl2:
                    return "SSL 2.0";
                case SslProtocols.Ssl3:
                    return "SSL 3.0";
                // This combined value is matched as its own case, so it is not read as the two
                // separate protocols.
                case SslProtocols.Ssl3 | SslProtocols.Tls:
                    return "SSL 3.0 / TLS 1.0";
                case SslProtocols.Tls:
                    return "TLS 1.0";
                case SslProtocols.Tls11:
                    return "TLS 1.1";
                case SslProtocols.Tls12:
                    return "TLS 1.2";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Each case builds its code from three bit fields: a value shifted left by 13, a value
        /// shifted left by 9, and a low number. For example (5 &lt;&lt; 13) | (2 &lt;&lt; 9) is
        /// 40960 + 1024 = 41984, which maps to "RSA_KEYX".
        /// </summary>
        private static string ConvertWincryptAlgorithmTypeToName(int a_algorithm)
        {
            //taken from wincrypt.h file from Windows 10 SDK
            #region const from wincrypt.h
            switch (a_algorithm)
            {
                // Each case label is a compile-time constant, so C# requires every combination to
                // be distinct.
                case (4 << 13) | (0 << 9) | 1:
                    return "MD2";
                case (4 << 13) | (0 << 9) | 2:
                    return "MD4";
                case (4 << 13) | (0 << 9) | 3:
                    return "MD5";
                case (4 << 13) | (0 << 9) | 4:
                    return "SHA1";
                case (4 << 13) | (0 << 9) | 5:
                    return "MAC";
                case (1 << 13) | (2 << 9) | 0:
                    return "RSA_SIGN";
                case (1 << 13) | (1 << 9) | 0:
                    return "DSS_SIGN";
                case (1 << 13) | (0 << 9) | 0:
                    return "NO_SIGN";
                case (5 << 13) | (2 << 9) | 0:
                    return "RSA_KEYX";
                case (3 << 13) | (3 << 9) | 1:
                    return "DES";
                case (3 << 13) | (3 << 9) | 9:
                    return "3DES_112";
                case (3 << 13) | (3 << 9) | 3:
                    return "3DES";
                case (3 << 13) | (3 << 9) | 4:
                    return "DESX";
                case (3 << 13) | (3 << 9) | 2:
                    return "RC2";
                case (3 << 13) | (4 << 9) | 1:
                    return "RC4";
                case (3 << 13) | (4 << 9) | 2:
                    return "SEAL";
                case (5 << 13) | (5 << 9) | 1:
                    return "DH_SF";
                case (5 << 13) | (5 << 9) | 2:
                    return "DH_EPHEM";
                case (5 << 13) | (5 << 9) | 3:
                    return "AGREEDKEY_ANY";
                case (5 << 13) | (5 << 9) | 4:
                    return "KEA_KEYX";
                case (5 << 13) | (0 << 9) | 3:
                    return "HUGHES_MD5";
                case (3 << 13) | (3 << 9) | 10:
                    return "SKIPJACK";
                case (3 << 13) | (3 << 9) | 11:
                    return "TEK";
                case (3 << 13) | (3 << 9) | 12:
                    return "CYLINK_MEK";
                case (4 << 13) | (0 << 9) | 8:
                    return "SSL3_SHAMD5";
                case (2 << 13) | (6 << 9) | 1:
                    return "SSL3_MASTER";
                case (2 << 13) | (6 << 9) | 2:
                    return "SCHANNEL_MASTER_HASH";
                case (2 << 13) | (6 << 9) | 3:
                    return "SCHANNEL_MAC_KEY";
                case (2 << 13) | (6 << 9) | 7:
                    return "SCHANNEL_ENC_KEY";
                case (2 << 13) | (6 << 9) | 4:
                    return "PCT1_MASTER";
                case (2 << 13) | (6 << 9) | 5:
                    return "SSL2_MASTER";
                case (2 << 13) | (6 << 9) | 6:
                    return "TLS1_MASTER";
                case (3 << 13) | (3 << 9) | 13:
                    return "RC5";
                case (4 << 13) | (0 << 9) | 9:
                    return "HMAC";
                case (4 << 13) | (0 << 9) | 10:
                    return "TLS1PRF";
                case (4 << 13) | (0 << 9) | 11:
                    return "HASH_REPLACE_OWF";
                case (3 << 13) | (3 << 9) | 14:
                    return "AES_128";
                case (3 << 13) | (3 << 9) | 15:
                    return "AES_192";
                case (3 << 13) | (3 << 9) | 16:
                    return "AES_256";
                case (3 << 13) | (3 << 9) | 17:
                    return "AES";
                case (4 << 13) | (0 << 9) | 12:
                    return "SHA_256";
                case (4 << 13) | (0 << 9) | 13:
                    return "SHA_384";
                case (4 << 13) | (0 << 9) | 14:
                    return "SHA_512";
                case (5 << 13) | (5 << 9) | 5:
                    return "ECDH";
                case (5 << 13) | (7 << 9) | 6:
                    return "ECDH_EPHEM";
                case (5 << 13) | (0 << 9) | 1:
                    return "ECMQV";
                case (1 << 13) | (1 << 9) | 3:
                    return "ECDSA";
                case (3 << 13) | (0 << 9) | 0:
                    return "NULLCIPHER";
                case (5 << 13) | (8 << 9) | 0:
                    return "THIRDPARTY_KEY_EXCHANGE";
                case (1 << 13) | (8 << 9) | 0:
                    return "THIRDPARTY_SIGNATURE";
                case (3 << 13) | (8 << 9) | 0:
                    return "THIRDPARTY_CIPHER";
                case (4 << 13) | (8 << 9) | 0:
                    return "THIRDPARTY_HASH";
                // Codes with no case are printed as their decimal number, so
                // ExchangeAlgorithmType.None, which is 0, yields "0".
                default:
                    return string.Format("{0}", a_algorithm);
            }
            #endregion //const from wincrypt.h
        }
    }
}
