/*
 * Runs a password-checked Diffie-Hellman exchange and turns its shared secret into two AES-256-CTR
 * key streams, one for each direction. The server calls InitializeServerSession and later
 * FinalizeServerSession, which checks the client's HMAC and installs keys only on success. The
 * client answers with InitializeClientSessionWithCredentials, and its keys stay pending until
 * FinalizeClientSession. Both sides feed the same secret and nonces to HKDF, so the client's
 * encryptor matches the server's decryptor and the other way round. DiffieHellmanPrx does the
 * modular arithmetic, and Encrypt and Decrypt throw until keys are installed.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Proxy.Mono.Transport.Security
{
    /// <summary>
    /// Password-authenticated Diffie-Hellman key agreement and AES-256-CTR traffic encryption.
    /// </summary>
    public class CryptoV6 : ICryptoV6
    {
        /// <summary>
        /// The one signature id the server offers, and the only one its check accepts.
        /// </summary>
        private const ushort SignatureHmacSha256 = 1;
        /// <summary>
        /// Bytes in each nonce: the server, client and credentials randoms.
        /// </summary>
        private const int RandomLength = 32;
        private const string NoKeys = "No session keys are set.";
        /// <summary>
        /// Passed to HKDF as the info input; both sides must use the same bytes.
        /// </summary>
        private static readonly byte[] KeyInfo = Encoding.ASCII.GetBytes("CryptoV6 session keys");

        private readonly IDiffieHellmanPrxFactory dhFactory;
        private readonly Func<string, string> passwordForUser;
        /// <summary>
        /// Set by InitializeServerSession together with serverRandom, and read by
        /// FinalizeServerSession.
        /// </summary>
        private IDiffieHellmanPrx serverDh;
        private byte[] serverRandom;
        /// <summary>
        /// Client keys derived in Respond, held until FinalizeClientSession moves them into
        /// encryptor and decryptor.
        /// </summary>
        private KeyStream pendingEncryptor;
        private KeyStream pendingDecryptor;
        private KeyStream encryptor;
        private KeyStream decryptor;

        /// <summary>
        /// A null dhFactory selects DiffieHellmanPrx. passwordForUser is only used on the server
        /// side; null there means no user is valid.
        /// </summary>
        public CryptoV6(IDiffieHellmanPrxFactory dhFactory, Func<string, string> passwordForUser)
        {
            this.dhFactory = dhFactory ?? new DiffieHellmanPrxFactory();
            this.passwordForUser = passwordForUser;
        }

        /// <summary>
        /// Minimum and maximum are both 6, so only version 6 is offered.
        /// </summary>
        public uint MinCnVersion { get { return 6; } }
        public uint MaxCnVersion { get { return 6; } }

        public void InitializeServerSession(out dhInitiate_V6 dhInitiate, out ushort[] signatures)
        {
            serverDh = dhFactory.Create();
            dhInitiate = new dhInitiate_V6();
            // Cloned, so the message never shares the static array.
            dhInitiate.p = (byte[])DiffieHellmanPrx.Group14Prime.Clone();
            dhInitiate.g = new byte[] { 2 };
            // Uses a 2048-bit private exponent for the 2048-bit group.
            if (!serverDh.Init(dhInitiate.p, dhInitiate.g, 2048))
            {
                throw new CryptographicException("Diffie-Hellman initialisation failed.");
            }
            dhInitiate.public_key = serverDh.CreateKeyExchange();
            // Kept for the HMAC check and the key derivation in FinalizeServerSession.
            serverRandom = RandomNumberGenerator.GetBytes(RandomLength);
            dhInitiate.random = serverRandom;
            signatures = new ushort[] { SignatureHmacSha256 };
        }

        public void FinalizeServerSession(dhRespond_V6 dhRespondX, dhCredentials_V6 dhCredentialReceived, ushort signature, string username, out bool signatureValid)
        {
            if (serverDh == null)
            {
                throw new InvalidOperationException("InitializeServerSession has not been called.");
            }
            // A missing password makes the check fail without throwing.
            string password = passwordForUser == null ? null : passwordForUser(username);
            byte[] shared = serverDh.DecryptKeyExchange(dhRespondX.public_key);
            // All four conditions must hold. FixedTimeEquals compares without an early exit and
            // returns false when the lengths differ.
            signatureValid = signature == SignatureHmacSha256 && dhCredentialReceived != null && password != null
                && CryptographicOperations.FixedTimeEquals(dhCredentialReceived.hmac,
                    CredentialsHmac(password, shared, serverRandom, dhRespondX.random, dhCredentialReceived.random));
            // Any earlier keys are dropped first, so a failed check leaves the session without
            // keys.
            encryptor = null;
            decryptor = null;
            if (signatureValid)
            {
                // On the server, the client-to-server stream decrypts and the server-to-client
                // stream encrypts, the reverse of the client.
                DeriveKeys(shared, serverRandom, dhRespondX.random, out decryptor, out encryptor);
            }
        }

        public void InitializeClientSession(dhInitiate_V6 dhInitiate, byte[] publicKeyBytes, out dhRespond_V6 dhRespond, out ushort signature)
        {
            // Without credentials only the DH answer is made, but the keys still become pending.
            Respond(dhInitiate, out dhRespond, out signature);
        }

        public void InitializeClientSessionWithCredentials(dhInitiate_V6 dhInitiate, byte[] publicKeyBytes, string password, out dhRespond_V6 dhRespond, out dhCredentials_V6 dhCredentialsReceived, out ushort signature)
        {
            byte[] shared = Respond(dhInitiate, out dhRespond, out signature);
            dhCredentialsReceived = new dhCredentials_V6();
            // A fresh credentials nonce goes into the HMAC and is sent with it, so the server can
            // recompute the same value.
            dhCredentialsReceived.random = RandomNumberGenerator.GetBytes(RandomLength);
            dhCredentialsReceived.hmac = CredentialsHmac(password, shared, dhInitiate.random, dhRespond.random, dhCredentialsReceived.random);
        }

        public void FinalizeClientSession(bool signatureValid)
        {
            // false drops the active keys. Either way the pending keys are cleared, so a second
            // call with true leaves no keys.
            encryptor = signatureValid ? pendingEncryptor : null;
            decryptor = signatureValid ? pendingDecryptor : null;
            pendingEncryptor = null;
            pendingDecryptor = null;
        }

        /// <summary>
        /// Each input byte is read before its output byte is written, so input and output may be
        /// the same array at the same offset.
        /// </summary>
        public void Encrypt(byte[] inputData, int inputOffset, int inputLength, byte[] outputBuffer, int outputOffset)
        {
            (encryptor ?? throw new InvalidOperationException(NoKeys)).Transform(inputData, inputOffset, inputLength, outputBuffer, outputOffset);
        }

        public void Decrypt(byte[] inputData, byte[] outputBuffer)
        {
            // outputBuffer must hold at least inputData.Length bytes from index 0.
            Decrypt(inputData, 0, inputData.Length, outputBuffer, 0);
        }

        public void Decrypt(byte[] inputData, int inputOffset, int inputLength, byte[] outputBuffer, int outputOffset)
        {
            (decryptor ?? throw new InvalidOperationException(NoKeys)).Transform(inputData, inputOffset, inputLength, outputBuffer, outputOffset);
        }

        public void NTLMv2Initialize(string userName, string password, string domainName) { throw new NotSupportedException(); }
        public byte[] NTLMv2GetType1Message() { throw new NotSupportedException(); }
        public byte[] NTLMv2GetType3Message(byte[] type2Message) { throw new NotSupportedException(); }
        public byte[] NTLMv2Sign(byte[] message) { throw new NotSupportedException(); }
        public bool NTLMv2CheckSign(byte[] type2Message, byte[] buffer) { throw new NotSupportedException(); }

        /// <summary>
        /// Client half of the exchange: answers the server's DH offer and keeps the derived keys
        /// pending until FinalizeClientSession. Returns the shared secret.
        /// </summary>
        private byte[] Respond(dhInitiate_V6 dhInitiate, out dhRespond_V6 dhRespond, out ushort signature)
        {
            IDiffieHellmanPrx clientDh = dhFactory.Create();
            // The exponent size follows the offered prime; a 256-byte p gives 2048 bits.
            if (!clientDh.Init(dhInitiate.p, dhInitiate.g, dhInitiate.p.Length * 8))
            {
                throw new CryptographicException("Invalid Diffie-Hellman parameters.");
            }
            // The shared secret needs only the server's public key and the exponent this side made
            // in Init.
            byte[] shared = clientDh.DecryptKeyExchange(dhInitiate.public_key);
            dhRespond = new dhRespond_V6();
            dhRespond.public_key = clientDh.CreateKeyExchange();
            dhRespond.random = RandomNumberGenerator.GetBytes(RandomLength);
            signature = SignatureHmacSha256;
            // The client keeps clientToServer as its encryptor, matching the server's decryptor.
            DeriveKeys(shared, dhInitiate.random, dhRespond.random, out pendingEncryptor, out pendingDecryptor);
            return shared;
        }

        private static byte[] CredentialsHmac(string password, byte[] shared, byte[] serverRandom, byte[] clientRandom, byte[] credentialsRandom)
        {
            // The HMAC key is the SHA-256 of the UTF-8 password, so an empty password still yields
            // a 32-byte key. The data order (shared secret, server, client, credentials random)
            // must match on both sides.
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            return HMACSHA256.HashData(key, Concat(shared, serverRandom, clientRandom, credentialsRandom));
        }

        private static void DeriveKeys(byte[] shared, byte[] serverRandom, byte[] clientRandom, out KeyStream clientToServer, out KeyStream serverToClient)
        {
            // HKDF-SHA256 takes the secret as input and the two 32-byte nonces as a 64-byte salt,
            // and yields 96 bytes. Bytes 0-31 are the key and 32-47 the IV from client to server;
            // bytes 48-79 are the key and 80-95 the IV from server to client.
            byte[] okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 96, Concat(serverRandom, clientRandom), KeyInfo);
            clientToServer = new KeyStream(okm[0..32], okm[32..48]);
            serverToClient = new KeyStream(okm[48..80], okm[80..96]);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // Joins the arrays in argument order.
            return parts.SelectMany(part => part).ToArray();
        }

        /// <summary>
        /// AES-256 in CTR mode (64-bit block counter); the position carries over between calls.
        /// </summary>
        private class KeyStream
        {
            private readonly Aes aes;
            /// <summary>
            /// The IV array itself is the counter and is changed in place; the range slices in
            /// DeriveKeys are separate arrays.
            /// </summary>
            private readonly byte[] counter;
            private readonly byte[] block = new byte[16];
            /// <summary>
            /// Starts at 16, so the first byte triggers a fresh keystream block.
            /// </summary>
            private int used = 16;

            public KeyStream(byte[] key, byte[] iv)
            {
                aes = Aes.Create();
                aes.Key = key;
                counter = iv;
            }

            public void Transform(byte[] input, int inputOffset, int length, byte[] output, int outputOffset)
            {
                for (int i = 0; i < length; i++)
                {
                    if (used == block.Length)
                    {
                        // Encrypting the counter block yields 16 bytes of keystream.
                        aes.EncryptEcb(counter, block, PaddingMode.None);
                        // Only the low 8 bytes count up, big-endian, and they wrap past the
                        // maximum; the high 8 bytes stay as the IV set them. Example: low bytes
                        // ending 00 FF become 01 00.
                        ulong low = BinaryPrimitives.ReadUInt64BigEndian(counter.AsSpan(8));
                        BinaryPrimitives.WriteUInt64BigEndian(counter.AsSpan(8), low + 1);
                        used = 0;
                    }
                    // The position carries over between calls: after a 20-byte call, 12 bytes of
                    // the second block remain for the next call.
                    output[outputOffset + i] = (byte)(input[inputOffset + i] ^ block[used++]);
                }
            }
        }
    }

    public class CryptoV6Factory : ICryptoV6Factory
    {
        public ICryptoV6 Create()
        {
            // Both arguments are null, so DiffieHellmanPrxFactory is used and there is no password
            // lookup.
            return new CryptoV6(null, null);
        }
    }

    /// <summary>
    /// Finite-field Diffie-Hellman. Keys and secrets are unsigned big-endian, padded to the length
    /// of p.
    /// </summary>
    public class DiffieHellmanPrx : IDiffieHellmanPrx
    {
        /// <summary>
        /// The 2048-bit MODP group of RFC 3526 (group 14).
        /// </summary>
        internal static readonly byte[] Group14Prime = Convert.FromHexString(
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
            "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
            "15728E5A8AACAA68FFFFFFFFFFFFFFFF");

        private BigInteger p;
        private BigInteger x;
        private BigInteger publicKey;
        /// <summary>
        /// Bytes in p; it stays 0 until Init succeeds, which CheckInitialized relies on.
        /// </summary>
        private int length;

        /// <summary>
        /// bits is the length of the private exponent; 0 or more than the size of p means the
        /// size of p.
        /// </summary>
        public bool Init(byte[] p, byte[] g, int bits)
        {
            if (p == null || g == null)
            {
                return false;
            }
            // Both values are read as unsigned big-endian.
            BigInteger prime = new BigInteger(p, true, true);
            BigInteger generator = new BigInteger(g, true, true);
            // Rejects primes below 5 and generators outside the range 2 to p-2.
            if (prime < 5 || generator < 2 || generator > prime - 2)
            {
                return false;
            }
            int primeBits = (int)prime.GetBitLength();
            // bits=2048 with a 2048-bit p stays 2048; bits=0 or bits=4096 becomes 2048.
            int exponentBits = bits <= 0 || bits > primeBits ? primeBits : bits;
            // Rounded up to whole bytes, so 2048 bits need 256 bytes.
            byte[] random = RandomNumberGenerator.GetBytes((exponentBits + 7) / 8);
            this.p = prime;
            // The remainder is 0 to p-4, so x falls in 2 to p-2.
            x = new BigInteger(random, true, true) % (prime - 3) + 2;
            publicKey = BigInteger.ModPow(generator, x, prime);
            // A 2048-bit p gives 256, the width of every key and secret returned.
            length = (primeBits + 7) / 8;
            return true;
        }

        public byte[] CreateKeyExchange()
        {
            CheckInitialized();
            return ToBytes(publicKey);
        }

        public byte[] DecryptKeyExchange(byte[] otherPublicKey)
        {
            CheckInitialized();
            return ToBytes(BigInteger.ModPow(new BigInteger(otherPublicKey, true, true), x, p));
        }

        private void CheckInitialized()
        {
            if (length == 0)
            {
                throw new InvalidOperationException("Init has not been called.");
            }
        }

        private byte[] ToBytes(BigInteger value)
        {
            byte[] raw = value.ToByteArray(true, true);
            byte[] padded = new byte[length];
            // Left-pads with zeros; a 255-byte value becomes 256 bytes with one leading zero.
            Buffer.BlockCopy(raw, 0, padded, length - raw.Length, raw.Length);
            return padded;
        }
    }

    public class DiffieHellmanPrxFactory : IDiffieHellmanPrxFactory
    {
        public IDiffieHellmanPrx Create()
        {
            return new DiffieHellmanPrx();
        }
    }
}
