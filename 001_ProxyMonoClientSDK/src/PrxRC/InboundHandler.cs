/*
 * Each call returns the ScreenProtocol for the next interpreted command.
 */
using Proxy.Mono.Gui.ProxyGui;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public interface InboundHandler
    {
        ScreenProtocol InterpretNextCommand();
    }
}
