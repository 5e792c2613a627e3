/*
 * Declares a contract for objects that write themselves to a BinaryWriter, along with the numeric
 * field identifiers used in negotiation records.
 */
namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    using System.IO;

    public interface CNSerializable
    {
        void Serialize(BinaryWriter writer);
    }

    /// <summary>
    /// Field identifiers are int values 1 through 12, with no gaps.
    /// </summary>
    public enum authMessageRecordField : int
    {
        CN_FIELD_AUTHMETHODS = 0x0001,
        CN_FIELD_SSPIPACKAGES = 0x0002,
        CN_FIELD_TOKENINFORMATION = 0x0003,
        CN_FIELD_CLIENTUNIQUECODE = 0x0004,
        CN_FIELD_SIGNON_START_URL = 0x0005,
        CN_FIELD_SIGNON_COOKIENAME = 0x0006,
        CN_FIELD_SIGNON_COMPLETE_URL = 0x0007,
        CN_FIELD_SIGNON_WINDOWSIZE = 0x0008,
        CN_FIELD_SIGNONAS_START_URL = 0x0009,
        CN_FIELD_SIGNOFF_START_URL = 0x000A,
        CN_FIELD_SIGNOFF_COMPLETE_URL = 0x000B,
        CN_FIELD_REQUESTEDITEM = 0x000C,
    }
}
