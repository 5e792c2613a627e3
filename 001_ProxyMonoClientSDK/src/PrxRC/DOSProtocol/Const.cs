namespace Proxy.Mono.ClientSDK.PrxRC.DOSProtocol
{
    public class Const
    {
        /// <summary>
        /// ширина текстового буфера
        /// </summary>
        public const int MAX_TEXTSCREEN_WIDTH = 160;

        /// <summary>
        /// высота текстового буфера
        /// </summary>
        public const int MAX_TEXTSCREEN_HEIGHT = 160;

    }
}
