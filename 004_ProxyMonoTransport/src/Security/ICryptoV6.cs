/*
 * Per-connection crypto contract covering both sides of a key exchange. The server's
 * InitializeServerSession produces a dhInitiate_V6 and candidate signatures. The client passes
 * that initiate and a public key into InitializeClientSession, or into the password variant, to
 * get a dhRespond_V6 and a signature. The server's FinalizeServerSession consumes those and
 * reports signatureValid, which the client then passes to FinalizeClientSession.
 */
namespace Proxy.Mono.Transport.Security
{
    public interface ICryptoV6
    {
        uint MinCnVersion { get; }
        uint MaxCnVersion { get; }

        void InitializeServerSession(out dhInitiate_V6 dhInitiate, out ushort[] signatures);
        void FinalizeServerSession(dhRespond_V6 dhRespondX, dhCredentials_V6 dhCredentialReceived, ushort signature, string username, out bool signatureValid);
        void InitializeClientSession(dhInitiate_V6 dhInitiate, byte[] publicKeyBytes, out dhRespond_V6 dhRespond, out ushort signature);
        void InitializeClientSessionWithCredentials(dhInitiate_V6 dhInitiate, byte[] publicKeyBytes, string password, out dhRespond_V6 dhRespond, out dhCredentials_V6 dhCredentialsReceived, out ushort signature);
        void FinalizeClientSession(bool signatureValid);
        void Encrypt(byte[] inputData, int inputOffset, int inputLength, byte[] outputBuffer, int outputOffset);
        /// <summary>
        /// This overload takes whole arrays, with no offset or length.
        /// </summary>
        void Decrypt(byte[] inputData, byte[] outputBuffer);
        void Decrypt(byte[] inputData, int inputOffset, int inputLength, byte[] outputBuffer, int outputOffset);
        /// <summary>
        /// NTLMv2 follows the standard message sequence: Type 1 out, the peer's Type 2 passed into
        /// NTLMv2GetType3Message, and Type 3 back.
        /// </summary>
        void NTLMv2Initialize(string userName, string password, string domainName);
        byte[] NTLMv2GetType1Message();
        byte[] NTLMv2GetType3Message(byte[] type2Message);
        byte[] NTLMv2Sign(byte[] message);
        bool NTLMv2CheckSign(byte[] type2Message, byte[] buffer);
    }

    /// <summary>
    /// Create hands out ICryptoV6 instances.
    /// </summary>
    public interface ICryptoV6Factory
    {
        ICryptoV6 Create();

    }
}
