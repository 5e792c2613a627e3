/*
 * Numeric message type codes, stored as uint, for the connection negotiation exchange. The codes
 * fall into blocks of one hundred: request codes from 101 and response codes from 201. The V6
 * variants sit 200 higher and the V9 ones 400 higher. V10 codes fill the 700s. eEMPTY_MESSAGE at
 * zero and eMAXIMUM_MESSAGE at 999 bound the whole set.
 */
namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    public enum AUTHMESSAGETYPE : uint
    {
        eEMPTY_MESSAGE = 0,

        /// <summary>
        /// Request codes run from 0x65 to 0x6D, which is 101 to 109.
        /// </summary>
        eREQUEST_BEGIN_NEW_SESSION = 0x0065,
        eREQUEST_ACCEPT_SSPI_CREDENTIAL = 0x0066,
        eREQUEST_ACCEPT_KEYS = 0x0067,
        eREQUEST_JOIN_EXISTING_SESSION = 0x0068,
        eREQUEST_NOTIFY_CLIENT_FAILURE = 0x0069,
        eREQUEST_SIMPLE_PASSWORD_NEGOTIATION = 0x006A,
        eREQUEST_FYI_CLIENTIDENTIFICATION = 0x006B,
        eREQUEST_FYI_CLIENTIDENTIFICATION_SIGNED = 0x006C,
        eREQUEST_JOIN_EXISTING_SESSION_WITHID = 0x006D,

        /// <summary>
        /// Response codes run from 0xC9 to 0xD3, which is 201 to 211.
        /// </summary>
        eRESPONSE_INITIAL_MESSAGE = 0x00C9,
        eRESPONSE_SSPI_CREDENTIAL_CHALLENGE = 0x00CA,
        eRESPONSE_SSPI_CREDENTIAL_ACCEPTED = 0x00CB,
        eRESPONSE_SSPI_CREDENTIAL_DENIED = 0x00CC,
        eRESPONSE_KEYS_ACCEPTED = 0x00CD,
        eRESPONSE_JOIN_SESSION_ACCEPTED = 0x00CE,
        eRESPONSE_JOIN_SESSION_DENIED = 0x00CF,
        eRESPONSE_SERVER_FAILURE = 0x00D0,
        eRESPONSE_INITIATE_SIMPLE_PASSWORD = 0x00D1,
        eRESPONSE_SIMPLE_PASSWORD_ACCEPTED = 0x00D2,
        eRESPONSE_SIMPLE_PASSWORD_REJECTED = 0x00D3,

        /// <summary>
        /// These V6 literals equal their base codes plus 0xC8. For example, 0xD1 + 0xC8 = 0x199
        /// (209 + 200 = 409), and 0x6A + 0xC8 = 0x132 (306). Declaration order here is not numeric
        /// order.
        /// </summary>
        eRESPONSE_INITIATE_SIMPLE_PASSWORD_V6 = 0x0199,
        eREQUEST_SIMPLE_PASSWORD_NEGOTIATION_V6 = 0x0132,
        eRESPONSE_SIMPLE_PASSWORD_ACCEPTED_V6 = 0x019A,

        /// <summary>
        /// Each of these is the base member plus 0xC8. For example, 0xCB + 0xC8 = 0x193 (403), so
        /// renumbering a base member moves its V6 code with it.
        /// </summary>
        eRESPONSE_SSPI_CREDENTIAL_ACCEPTED_V6 = (eRESPONSE_SSPI_CREDENTIAL_ACCEPTED + 0x00C8),
        eREQUEST_ACCEPT_KEYS_V6 = (eREQUEST_ACCEPT_KEYS + 0x00C8),
        eRESPONSE_KEYS_ACCEPTED_V6 = (eRESPONSE_KEYS_ACCEPTED + 0x00C8),
        /// <summary>
        /// This is built from the WITHID request, not from eREQUEST_JOIN_EXISTING_SESSION, so it is
        /// 0x6D + 0xC8 = 0x135 (309).
        /// </summary>
        eREQUEST_JOIN_EXISTING_SESSION_V6 = (eREQUEST_JOIN_EXISTING_SESSION_WITHID + 0x00C8),
        eRESPONSE_JOIN_SESSION_ACCEPTED_V6 = (eRESPONSE_JOIN_SESSION_ACCEPTED + 0x00C8),

        /// <summary>
        /// 0x259 (601) and 0x1F5 (501) are 400 above the base initial message (201) and
        /// begin-session request (101).
        /// </summary>
        eRESPONSE_INITIAL_MESSAGE_V9 = 0x0259,
        eREQUEST_BEGIN_NEW_SESSION_V9 = 0x01F5,
        eRESPONSE_CREDENTIAL_ACCEPTED_V9 = 0x025a,
        eRESPONSE_CREDENTIAL_DENIED_V9 = 0x025b,

        /// <summary>
        /// The V10 codes 0x2BD to 0x2D2 (701 to 722) put requests and responses in one range.
        /// </summary>
        eRESPONSE_INITIAL_MESSAGE_V10 = 0x02bd,
        eREQUEST_VALIDATE_TOKEN = 0x02be,
        eRESPONSE_TOKEN_ACCEPTED = 0x02bf,
        eRESPONSE_TOKEN_DENIED = 0x02c0,
        eRESPONSE_TLS_CERTIFICATE_ACCEPTED = 0x02d0,
        eREQUEST_TLS_CERTIFICATE_COMPLETION = 0x02d1,
        eRESPONSE_TLS_CERTIFICATE_DENIED = 0x02d2,

        /// <summary>
        /// 999 is above every other member; the largest is 0x2D2 (722).
        /// </summary>
        eMAXIMUM_MESSAGE = 999,
    }

}
