/*
 * Declares the session states of an ASF connection, the queries and setters an authentication
 * proxy supplies for security mode and secrets, and the Host and Gateway product kinds.
 */
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Idle is 0 and so is the default; the other states count up from 1 in declaration order.
    /// </summary>
    public enum SessionState
    {
        Idle = 0,
        ExpectHandshakeComplete,
        ExpectConnectionNegotiatorCredentialsNotification,
        ExpectConnectionNegotiatorCompletion,
        Connected,
        ExpectDisconnect,
        ExpectDisconnectAsConnectionFailure,
    }
    public interface IAuthenticationProxy
    {
        bool IsFirstConnectionToKnownGateway();
        bool IsTLSCertificateSecurityMode();
        bool IsSimpleSecurityMode();
        void SetTLSCertificateSecurityMode();
        string GetSimplePassword();
        string GetSharedSecret();
    }
    public enum ProductTypeEnum
    {
        Host = 0,
        Gateway,
    }
}
