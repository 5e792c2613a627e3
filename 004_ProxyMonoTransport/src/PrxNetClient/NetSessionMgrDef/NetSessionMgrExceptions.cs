/*
 * Supplies display text for ProgressState values from a map the static constructor builds once,
 * and defines the exception the session manager throws with a numeric error code.
 * ProgressStateStrings.ToString returns an empty string for states missing from the map. Every
 * NetSessionMgrException logs its code and that code's error string as it is constructed.
 */
using System;
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef
{
    public class ProgressStateStrings
    {
        private static Dictionary<ProgressState, String> ProgressStateMap;

        /// <summary>
        /// A static overload taking a ProgressState; it does not override object.ToString.
        /// </summary>
        public static String ToString(ProgressState b)
        {
            // A state with no entry returns an empty string instead of throwing
            // KeyNotFoundException.
            if (ProgressStateMap.ContainsKey(b))
            {
                return ProgressStateMap[b];
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Runs once before first use; Dictionary.Add throws on a repeated key, which would make
        /// the type initializer fail, and the field is assigned only after the map is fully built.
        /// </summary>
        static ProgressStateStrings()
        {
            Dictionary<ProgressState, String> map = new Dictionary<ProgressState, string>();
            map.Add(ProgressState.NSMPROGRESSSTATE_SEARCHING,               strings.Message_ProgressState_Searching);
            map.Add(ProgressState.NSMPROGRESSSTATE_CONNECTING,              strings.Message_ProgressState_Connecting);
            map.Add(ProgressState.NSMPROGRESSSTATE_CONNECTING_VIA_PROXY,    strings.Message_ProgressState_ConnectingViaProxy);
            map.Add(ProgressState.NSMPROGRESSSTATE_AUTHENTICATING,          strings.Message_ProgressState_Authenticating);
            map.Add(ProgressState.NSMPROGRESSSTATE_INITIALIZING,            strings.Message_ProgressState_Initializing);
            map.Add(ProgressState.NSMPROGRESSSTATE_COMPLETE,                strings.Message_ProgressState_Complete);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_BASE,               strings.Message_ProgressState_ItemSearching);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_SEARCHING_WOL,      strings.Message_ProgressState_ItemSearchingWOL);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_SEARCHING_RETRY,    strings.Message_ProgressState_ItemSearchingRetry);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_CONNECTING,         strings.Message_ProgressState_ItemConnecting);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_AUTHENTICATING,     strings.Message_ProgressState_ItemAuthenticating);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_INITIALIZING,       strings.Message_ProgressState_ItemInitializing);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_COMPLETE,           strings.Message_ProgressState_ItemComplete);
            map.Add(ProgressState.NSMPROGRESSSTATE_ITEM_PASSTHROUGHAUTH,    strings.Message_ProgressState_ItemPassThroughAuth);
            map.Add(ProgressState.NSMPROGRESSSTATE_FINALIZE_RECDATA,        strings.Message_ProgressState_FinalizeRecData);
            map.Add(ProgressState.NSMPROGRESSSTATE_FINALIZE_COMPLETE,       strings.Message_ProgressState_FinalizeComplete);

            ProgressStateMap = map;
        }
    }
    public class NetSessionMgrException : PrxNetClientException
    {
        public int ErrorCode;
        /// <summary>
        /// The message passed to the base is always the same Error_NetSessionMgr text, so the
        /// specific code is only in ErrorCode and in the log line written here, even if the
        /// exception is later caught and discarded.
        /// </summary>
        public NetSessionMgrException(int errorCode) : base(strings.Error_NetSessionMgr, true)
        {
            Debug.Log.WriteError(strings.Error_NetSessionMgr_Formatted, errorCode, Mono.Utility.PrxCom.HRESULT.GetProxyErrorString(errorCode));
            ErrorCode = errorCode;
        }
    }
}
