/*
 * Connection progress stage codes. Base stages lie between 0 and 999, per-item stages are 1000
 * higher, and finalize stages start at 3000. NSMPROGRESSSTATE_CONNECTING_VIA_PROXY is 9200, which
 * is outside the base range and larger than every other member.
 */
namespace Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef
{
    public enum ProgressState
    {
        NSMPROGRESSSTATE_SEARCHING = 0,
        NSMPROGRESSSTATE_CONNECTING = 200,
        NSMPROGRESSSTATE_CONNECTING_VIA_PROXY = 9200,
        NSMPROGRESSSTATE_AUTHENTICATING = 400,
        NSMPROGRESSSTATE_INITIALIZING = 800,
        NSMPROGRESSSTATE_COMPLETE = 999,

        /// <summary>
        /// Most item stages are the base stage plus 1000. For example, ITEM_AUTHENTICATING = 1000 +
        /// 400 = 1400.
        /// </summary>
        NSMPROGRESSSTATE_ITEM_BASE = 1000,
        NSMPROGRESSSTATE_ITEM_SEARCHING = (NSMPROGRESSSTATE_ITEM_BASE + NSMPROGRESSSTATE_SEARCHING),
        /// <summary>
        /// The values 1040 and 1080 fall between ITEM_SEARCHING (1000) and ITEM_CONNECTING (1200).
        /// </summary>
        NSMPROGRESSSTATE_ITEM_SEARCHING_WOL = 1040,
        NSMPROGRESSSTATE_ITEM_SEARCHING_RETRY = 1080,
        NSMPROGRESSSTATE_ITEM_CONNECTING = (NSMPROGRESSSTATE_ITEM_BASE + NSMPROGRESSSTATE_CONNECTING),
        NSMPROGRESSSTATE_ITEM_AUTHENTICATING = (NSMPROGRESSSTATE_ITEM_BASE + NSMPROGRESSSTATE_AUTHENTICATING),
        NSMPROGRESSSTATE_ITEM_INITIALIZING = (NSMPROGRESSSTATE_ITEM_BASE + NSMPROGRESSSTATE_INITIALIZING),
        NSMPROGRESSSTATE_ITEM_COMPLETE = (NSMPROGRESSSTATE_ITEM_BASE + NSMPROGRESSSTATE_COMPLETE),
        /// <summary>
        /// 1200 + 1000 = 2200, which is above ITEM_COMPLETE (1999).
        /// </summary>
        NSMPROGRESSSTATE_ITEM_PASSTHROUGHAUTH = (1200 + 1000),

        NSMPROGRESSSTATE_FINALIZE_RECDATA = 3000,
        /// <summary>
        /// 3000 + 999 = 3999.
        /// </summary>
        NSMPROGRESSSTATE_FINALIZE_COMPLETE = (NSMPROGRESSSTATE_FINALIZE_RECDATA + NSMPROGRESSSTATE_COMPLETE),
    }
}
