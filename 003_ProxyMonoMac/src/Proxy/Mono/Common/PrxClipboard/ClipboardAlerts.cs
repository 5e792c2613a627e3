#define USE_TRACE_SETTINGS
#define USE_SOUND

#region Using directives


using ProxyPortClipboard;
using ProxyPortDataObject;

using ProxyPortLog;
using AppKit;

using Proxy.Share.Mac.Logging;
#endregion

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardAlerts
    {

        /// <summary>
        /// All feedback codes start at 0 until a caller sets them.
        /// </summary>
        public int itsClipboardSoundFeedbackCodeTypeStreamSendingStopped = 0;
        public int itsClipboardSoundFeedbackCodeTypeReceived = 0;
        public int itsClipboardSoundFeedbackCodeTypeStreamSendingStart = 0;

        public ClipboardAlerts()
        {
            Logging.WriteLogLine("Constructor - ClipboardAlerts");
        }
    }
}
