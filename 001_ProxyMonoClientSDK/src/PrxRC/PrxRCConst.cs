/*
 * Defines one shared constant whose value sets only the highest bit of a uint.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class PrxRCConst
    {
        public const uint CURSOR_SAME_AS_MASTER	= 0x80000000;
    }
}
