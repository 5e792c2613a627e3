namespace Proxy.Mono.ClientSDK.EvvorioRC
{
    /// <summary>
    /// Screen protocols that an inbound handler can report.
    /// </summary>
    public enum ScreenProtocol
    {
        DOS,
        UMSC,
        Windows,
        VNC
    }

    public interface InboundHandler
    {
        ScreenProtocol InterpretNextCommand();
    }
}
