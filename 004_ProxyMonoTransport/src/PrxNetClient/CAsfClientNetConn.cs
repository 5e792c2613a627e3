namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Separators and fixed addresses of the peer address syntax ("host:port", "[v6%zone]:port").
    /// </summary>
    public static class CAsfClientNetConn
    {
        public const string ADDRESS_PROTOCOL_PORT_SEP = ":";
        public const string ADDRESS_V6IPV6_ZONE_ID_SEP = "%";
        public const char ADDRESS_V6DELIM_START = '[';
        public const char ADDRESS_V6DELIM_END = ']';
        public const string IPADDR_LOOPBACK_V4 = "127.0.0.1";
    }
}
