namespace Proxy.Mono.ClientSDK.EvvorioRC
{
    /// <summary>
    /// Receives the stream position after each read.
    /// </summary>
    public interface IRingBufferStreamWithReadTrackingReceiver
    {
        void BytesRead(long offset);
    }
}
