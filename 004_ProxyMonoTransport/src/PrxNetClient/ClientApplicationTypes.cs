namespace Proxy.Mono.Transport.PrxNetClient
{
    public enum ClientApplicationState
    {
        Idle,
        Connecting,
        CNCompleted,
        Connected,
        Disconnecting
    }

    public static class WireProtocol
    {
        /// <summary>
        /// Message ids of SHOWMESSAGE, within the host's message-id mask.
        /// </summary>
        public static class MessageMsgInfo
        {
            public const uint CONNECTION_ACCEPTED = 2;
        }
    }

    /// <summary>
    /// Server-side registry entries of ServerMgr; this program registers none.
    /// </summary>
    public class ListenerInstance
    {
    }

    public class ServerApplication
    {
    }

    public class ProcessConnectionBase
    {
    }
}
