/*
 * Lists the screen protocols the GUI distinguishes, with default enum values.
 */
namespace Proxy.Mono.Gui.ProxyGui
{
    public enum ScreenProtocol
    {
        DOS,
        UMSC,
        Windows,
        VNC
    }
}
