/*
 * Lists playback states with explicit integer values, from no connection through the end.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    public enum PlaybackStateEnum : int
    {
        NoConnection = 0,
        Stopped = 1,
        Playing = 2,
        Paused = 3,
        Seeking = 4,
        Ready = 5,
        Opening = 6,
        End = 7,
    }
}
