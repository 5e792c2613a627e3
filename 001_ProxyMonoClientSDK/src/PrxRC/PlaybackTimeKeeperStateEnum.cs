/*
 * Lists the four states of a playback time keeper, numbered from zero.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    public enum PlaybackTimeKeeperStateEnum : int
    {
        Stopped = 0,
        Playing = 1,
        Paused = 2,
        Seeking = 3,
    }
}
