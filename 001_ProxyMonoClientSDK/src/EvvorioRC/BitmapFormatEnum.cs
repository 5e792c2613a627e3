using System;

namespace Proxy.Mono.ClientSDK.EvvorioRC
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
        FlagMask = 0xffff0000
    }
}
