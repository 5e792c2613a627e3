namespace Proxy
{
    static class Debug
    {
        /// <summary>
        /// Shared logger used by all handlers; each caller passes its own mask to filter its
        /// messages.
        /// </summary>
        public static SdkLogger Log = new SdkLogger("PrxRC");

        /// <summary>
        /// Channel masks named by the screen handlers; bits no other part uses.
        /// </summary>
        public static class Channel
        {
            public const ulong CHANNEL_USER_2 = 0x2000000;
        }

        /// <summary>
        /// The SDK's logger; its masks are reached through the instance, as Log.LogItems.BaseLogs.
        /// </summary>
        public class SdkLogger : Mono.Utility.PrxLog.Logger
        {
            public readonly LogItemMasks LogItems = new LogItemMasks();

            public SdkLogger(string name) : base(name)
            {
            }
        }

        public class LogItemMasks
        {
            public readonly ulong BaseLogs = 0x4000000;
        }
    }
}
