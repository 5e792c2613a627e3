/*
 * Exception for malformed screen data, whose message always begins with a fixed
 * protocol-corruption prefix.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class StreamCorruptException : Proxy.Mono.Transport.PrxNetClient.PrxNetClientException
    {        
        public StreamCorruptException(string message): base("Screen data stream protocol corruption error: " + message, true)      
        {
        }
    }
}
