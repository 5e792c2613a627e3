using System;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    [Flags]
    public enum BitmapFormatEnum : uint
    {
        RGB16Bit = 1,
        RGB24Bit = 2,
        RGB32Bit = 4,
        RGB32BitAlphaNoneSkipFirst = 8,

        BigEndian = (1 << 28),
        FormatMask = 0xffff,
        FlagMask = 0xffff0000,

        // The display's names: 32-bit, 32-bit with the first byte skipped, and the big-endian flag.
        PIXBMP_BPP32 = RGB32Bit,
        PIXBMP_BPP32_ALPHA = RGB32BitAlphaNoneSkipFirst,
        PIXBMP_RLE4_E = BigEndian
    }
}
