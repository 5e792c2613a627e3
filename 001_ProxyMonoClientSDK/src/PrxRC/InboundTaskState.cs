using Proxy.Mono.Gui.ProxyGui;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Holds state associated with a InboundTask
    /// </summary>
    public class InboundTaskState
    {
        /// <summary>
        /// Created per Start. The stream and mode are read by the task thread, and Display is
        /// cleared by cleanup.
        /// </summary>
        private RingBufferStreamWithReadTracking readStream;
        private PrxGraphicsDisplay display;
        private Proxy.Mono.Gui.ProxyGui.ScreenProtocol currentMode;

        /// <summary>
        /// Default constuctor
        /// </summary>
        /// <param name="r">RingBufferStreamWithReadTracking instance</param>
        /// <param name="d">PrxGraphicsDisplay </param>
        public InboundTaskState(RingBufferStreamWithReadTracking r, PrxGraphicsDisplay d)
            : base()
        {
            readStream = r;
            display = d;
            // Starts in DOS, so the first handler is the DOS handler.
            currentMode = Proxy.Mono.Gui.ProxyGui.ScreenProtocol.DOS;
        }

        /// <summary>
        /// Get the read stream.
        /// </summary>
        public RingBufferStreamWithReadTracking ReadStream
        {
            get
            {
                return readStream;
            }
        }

        /// <summary>
        /// Get/Set the PrxGraphicsDisplay
        /// </summary>
        public PrxGraphicsDisplay Display
        {
            get
            {
                return display;
            }

            // Settable so that cleanup can release the display.
            set
            {
                display = value;
            }
        }

        /// <summary>
        /// Get/Set CurrentMode
        /// </summary>
        public Proxy.Mono.Gui.ProxyGui.ScreenProtocol CurrentMode
        {
            get
            {
                return currentMode;
            }

            set
            {
                currentMode = value;
            }
        }
    }
}
