/*
 * Alert that lists clipboard files which failed to copy: the constructor sets the heading, and
 * AddFileAlert counts each failure and appends a line for it.
 */
#define USE_TRACE_SETTINGS
#define USE_SOUND

#region Using directives


using AppKit;

using Proxy.Share.Mac.Logging;
#endregion

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardAlerts : NSAlert
    {

        public int itsClipboardSoundFeedbackCodeTypeStreamSendingStopped = 0;
        public int itsClipboardSoundFeedbackCodeTypeReceived = 0;
        public int itsClipboardSoundFeedbackCodeTypeStreamSendingStart = 0;
        public int nAlerts_ = 0;

        public ClipboardAlerts()
        {
            Logging.WriteLogLine("Constructor - ClipboardAlerts");
            MessageText = "These files could not be copied from the remote clipboard:";
        }

        public void AddFileAlert(string name, int hresult)
        {
            ++nAlerts_;
            // X8 pads the code to eight hex digits, so the name a.txt with hresult 5 adds a line
            // reading a.txt (error 0x00000005).
            MessageText += string.Format("\n{0} (error 0x{1:X8})", name, hresult);
        }
    }
}
