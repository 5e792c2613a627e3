/*
 * Callback contract that receives a stream offset after bytes are read.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    public interface IRingBufferStreamWithReadTrackingReceiver
    {
        void BytesRead(long offset);
    }
}
