/*
 * Pairs two pixel conversion contracts for hextile decoding: a reader produces 32-bit colors from
 * source bytes, and a writer emits them as destination bytes.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    internal interface HextileDecoderReader
    {
        uint ConvertColorTo32(byte[] src, int offset);
        uint ConvertPixelFormat(uint pixel, bool isBigEndian);
        int BytesPerPixel { get; }
    }

    public interface HextileDecoderWriter
    {
        void ConvertColor32ToDestination(uint source, byte[] dest, int destOffset);
        bool BigEndian { get; set; }
        int BytesPerPixel { get; }
    }
}
