namespace Proxy
{
    static class Debug
    {
        /// <summary>
        /// Shared logger used by all handlers; each caller passes its own mask to filter its
        /// messages.
        /// </summary>
        public static Mono.Utility.PrxLog.Logger Log = new Mono.Utility.PrxLog.Logger("PrxRC");
    }
}
