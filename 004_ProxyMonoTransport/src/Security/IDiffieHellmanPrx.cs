/*
 * Diffie-Hellman exchange. Init takes p, g and a bit size, CreateKeyExchange returns the local
 * public value, and DecryptKeyExchange takes the peer's public value.
 */
namespace Proxy.Mono.Transport.Security
{
    public interface IDiffieHellmanPrx
    {
        bool Init(byte[] p, byte[] g, int bits);
        byte[] CreateKeyExchange();
        byte[] DecryptKeyExchange(byte[] otherPublicKey);
    }

    public interface IDiffieHellmanPrxFactory
    {
        IDiffieHellmanPrx Create();
    }
}
