namespace Proxy.Mono.ClientSDK.EvvorioRC
{
    /// <summary>
    /// Zero means no connection, so a default value reads as disconnected.
    /// </summary>
    public enum PlaybackStateEnum : int
    {
        NoConnection = 0,
        Stopped = 1,
        Playing = 2,
        Paused = 3,
        Seeking = 4,
    }
}
