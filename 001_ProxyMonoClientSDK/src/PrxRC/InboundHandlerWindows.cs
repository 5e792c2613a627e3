/*
 * Rejects the Windows screen mode: the constructor keeps neither stream nor display, and every
 * command read throws UnsupportedScreenModeError, which InboundManager reports as an error.
 */
using System.IO;

using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.Gui.ProxyGui;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class InboundHandlerWindows : InboundHandler
    {
        public InboundHandlerWindows(Stream s, PrxGraphicsDisplay d) : base()
        {
        }

        public Proxy.Mono.Gui.ProxyGui.ScreenProtocol InterpretNextCommand()
        {
            throw new Transport.PrxNetClient.UnsupportedScreenModeError();
        }
    }
}
