/*
 * Runs a full CryptoV6 handshake between a server and a client object, then checks that data
 * encrypted by one side decrypts on the other. Transfer encrypts into a separate wire buffer in
 * one chunk pattern and decrypts that buffer in place in a different pattern. Both directions are
 * checked.
 */
using System;
using System.Linq;
using System.Text;
using Proxy.Mono.Transport.Security;
using Xunit;

namespace ProxyMono.Tests
{
	public class CryptoV6Tests
	{
		/// <summary>
		/// Encrypts plain in chunks of writeSizes, then decrypts the result in place in chunks of readSizes.
		/// </summary>
		static byte[] Transfer(Action<byte[], int, int, byte[], int> encrypt, Action<byte[], int, int, byte[], int> decrypt, byte[] plain, int[] writeSizes, int[] readSizes)
		{
			var wire = new byte[plain.Length];
			InChunks(plain.Length, writeSizes, (off, n) => encrypt(plain, off, n, wire, off));
			// Encrypted bytes must differ from the input, so an encrypt step that copied bytes
			// unchanged cannot pass the round trip.
			Assert.NotEqual(plain, wire);
			InChunks(wire.Length, readSizes, (off, n) => decrypt(wire, off, n, wire, off));
			return wire;
		}

		static void InChunks(int length, int[] sizes, Action<int, int> step)
		{
			for (int off = 0, i = 0; off < length; i++) {
				// Sizes repeat in a cycle and the last chunk is clipped. For the 600-byte text
				// with sizes {1,7,33,16,5}, nine full cycles cover 558 bytes, then 1, 7 and 33
				// bring it to 599, and 16 is clipped to 1.
				int n = Math.Min(sizes[i % sizes.Length], length - off);
				step(off, n);
				off += n;
			}
		}

		[Fact]
		public void ClientAndServerAgreeAndDecryptEachOtherInAnyChunkSizes()
		{
			// The server's lookup returns a password only for "alice", which the client sends as
			// "s3cret".
			var server = new CryptoV6(null, name => name == "alice" ? "s3cret" : null);
			var client = new CryptoV6(null, null);
			server.InitializeServerSession(out dhInitiate_V6 init, out ushort[] signatures);
			client.InitializeClientSessionWithCredentials(init, null, "s3cret", out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort signature);
			// The client must pick one of the signatures the server offered.
			Assert.Contains(signature, signatures);
			server.FinalizeServerSession(respond, credentials, signature, "alice", out bool valid);
			client.FinalizeClientSession(valid);
			Assert.True(valid);
			var plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("remote screen data 0123456789 ", 20)));
			// The write and read chunk sizes never line up. Decryption therefore has to come out
			// right even when a read splits or joins the chunks that were encrypted.
			Assert.Equal(plain, Transfer(client.Encrypt, server.Decrypt, plain, new[] { 1, 7, 33, 16, 5 }, new[] { 13, 2, 64 }));
			Assert.Equal(plain, Transfer(server.Encrypt, client.Decrypt, plain, new[] { 50, 3 }, new[] { 1, 17, 100 }));
		}
	}
}
