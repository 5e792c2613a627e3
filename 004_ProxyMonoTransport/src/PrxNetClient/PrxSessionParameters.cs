using System;
using System.IO;
using System.Text;

using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef;

namespace Proxy.Mono.Transport.PrxNetClient {
	/// <summary>
	/// Negotiated session parameters with a binary round trip. Read and write must follow the
	/// layout below in the same order.
	/// </summary>
	public class PrxSessionParameters {
        // contents of serialized state are as follows:
        //
        // [0..1] -- always 0xF101
        // [2..3] -- total size of serialized version, including the magic and size attributes
        // [4..7] -- session capabilities as reported the Gateway
        // [8..11] -- the size (in bytes) of the buffer used for signatures
        // [12..15] -- max message size permitted in this session
        // [16..19] -- functional capabilities to the session, very bitfield heavy
        // [20..] -- null-terminated WCHAR packagename
        //
        // the length of serialized data may vary based on the contents of the
        // package name

		const ushort SerializedVersionMagic = 0xF101;
		const ulong SessionLogCategory = 0x200;

		uint capabilities;
		uint sigBufferSize;
		uint maxMessageSize;
		uint funkCapabilities;
		String packageName;
	    InstanceLogger instanceLogger;
		
        public PrxSessionParameters (uint capabilities, String pkgName, uint sigBuffSize) {
            Log.WriteInfo (SessionLogCategory, "PrxSessionParameters(Capabilities: 0x{0:x8}, PackageName: {1}, SigBufferSize: {2}) Called.",
                           capabilities, pkgName, sigBuffSize);
			this.capabilities = capabilities;
			this.packageName = pkgName;
			this.sigBufferSize = sigBuffSize;
			// Locally built parameters default to a 32768-byte message limit and no functional
			// capabilities.
			this.maxMessageSize = 32768;
			this.funkCapabilities = 0;
		}

		public PrxSessionParameters (BinaryReader reader) {
			BuildFromReader (reader);
		}

		void BuildFromReader (BinaryReader reader) {
			// A wrong magic value is rejected before any other field is read.
			if (reader.ReadUInt16 () != SerializedVersionMagic)
				throw new NetSessionMgrException (unchecked ((int) 0xC004C01A));

			// The size includes the 20-byte header: magic 2, size 2 and four 4-byte fields.
			ushort dataSize = reader.ReadUInt16 ();
			this.capabilities = reader.ReadUInt32 ();
			this.sigBufferSize = reader.ReadUInt32 ();
			this.maxMessageSize = reader.ReadUInt32 ();
			this.funkCapabilities = reader.ReadUInt32 ();
            Log.WriteInfo (SessionLogCategory, "BuildFromReader capabilities: 0x{0:x8}, sigBufferSize: {1}, maxMessageSize: {2}, funkCapabilities: 0x{3:x8}.",
                           capabilities, sigBufferSize, maxMessageSize, funkCapabilities);

			// Package-name byte count equals the total minus the 20-byte header. For "ab", that is
			// 26 minus 20, giving 6 bytes. A size below 20 gives a negative count, and ReadBytes
			// throws.
			byte [] packageNameBytes = reader.ReadBytes (dataSize - (sizeof (uint) * 5)) ;
			// The terminator is part of the bytes read and is dropped from the decoded name.
			this.packageName = Encoding.Unicode.GetString (packageNameBytes, 0, packageNameBytes.Length).TrimEnd ('\0');
		}

		public void Serialize (BinaryWriter writer) {
			// UTF-16 with a terminator, so each character takes 2 bytes plus 2 for the null.
			byte [] packageNameBytes = Encoding.Unicode.GetBytes (packageName + "\0") ;
            Log.WriteInfo (SessionLogCategory, "Serialize capabilities: 0x{0:x8}, sigBufferSize: {1}, maxMessageSize: {2}, funkCapabilities: 0x{3:x8}, BinarySize: {4}.",
                Capabilities, SigBufferSize, MaxMessageSize, FunkCapabilities, BinarySize);
			writer.Write (SerializedVersionMagic);
			// Written as ushort, so a size above 65535 would be truncated.
			writer.Write ((ushort) BinarySize);
			writer.Write (Capabilities);
			writer.Write (SigBufferSize);
			writer.Write (MaxMessageSize);
			writer.Write (FunkCapabilities);
			writer.Write (packageNameBytes);
		}

		public int BinarySize {
			get {
				// For a non-empty name, size = 20 + 2 × (length + 1). For "ab", that is 26.
				return PackageName.Length > 0
					? (sizeof(uint) * 5) + Encoding.Unicode.GetBytes (PackageName + "\0").Length
					: (sizeof(uint) * 5) + 2;
			}
		}

		public uint Capabilities       { get { return capabilities; } }
		public uint SigBufferSize      { get { return sigBufferSize; } }
		public uint MaxMessageSize     { get { return maxMessageSize; } }
		public uint FunkCapabilities   { get { return funkCapabilities; } }
		public string PackageName      { get { return packageName; }} 
        InstanceLogger Log {
            get {
                // The logger is created on first use, because the reader constructor logs before
                // any field is set.
                if (instanceLogger == null)
                    instanceLogger = new InstanceLogger (Debug.Log, this);
                return instanceLogger;
            }
        }
    }

}
