namespace Proxy.Mono.ClientSDK.PrxRC
{
    public enum XButton
    {
        /**
         * The first X button.
         */
        XBUTTON1 =  0x0001,
        /**
         * The second X button.
         */
        XBUTTON2 =  0x0002,

    };
}
