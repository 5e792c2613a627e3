/*
 * Negotiation message bodies that each read their fields, and in some cases also write them, in
 * one fixed order through BinaryReader and BinaryWriter. Byte arrays go through CNFields as an
 * Int32 length followed by the bytes. Strings use BinaryWriter's length prefix, and integers are
 * little-endian. Where a class has both methods, Serialize and Deserialize must list the same
 * fields in the same order, because nothing on the wire marks where a field ends except these
 * lengths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Proxy.Mono.Transport.Security;

namespace Proxy.Mono.Transport.PrxNetClient.ConnectionNegotiator
{
    /// <summary>
    /// Bodies of the negotiation messages, written with a UTF-16 BinaryWriter: byte arrays as an
    /// Int32 length and the bytes, strings as BinaryWriter strings.
    /// </summary>
    internal static class CNFields
    {
        public static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            // Null is written as length 0, so it reads back as an empty array, not null.
            writer.Write(bytes == null ? 0 : bytes.Length);
            if (bytes != null)
                writer.Write(bytes);
        }

        public static byte[] ReadBytes(BinaryReader reader)
        {
            // BinaryReader.ReadBytes returns fewer bytes than asked for if the stream ends first,
            // and throws on a negative length.
            return reader.ReadBytes(reader.ReadInt32());
        }
    }

    /// <summary>
    /// The server's first message: records such as the authentication methods it takes and its
    /// web sign-on pages.
    /// </summary>
    public class AuthMsgInitialMessage : CNSerializable
    {
        public Dictionary<authMessageRecordField, string> Records = new Dictionary<authMessageRecordField, string>();

        public void Serialize(BinaryWriter writer)
        {
            // A record count, then for each record an Int32 field id and a string value.
            writer.Write(Records.Count);
            foreach (var record in Records)
            {
                writer.Write((int)record.Key);
                writer.Write(record.Value);
            }
        }

        public void Deserialize(BinaryReader reader)
        {
            // Adds into Records without clearing it, so a field id seen twice keeps its last
            // value. A count of 0 or less reads nothing.
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                var field = (authMessageRecordField)reader.ReadInt32();
                Records[field] = reader.ReadString();
            }
        }
    }

    /// <summary>
    /// Neither this nor the v10 class adds fields, so both read and write exactly the base layout.
    /// </summary>
    public class AuthMsgInitialMessage_v9 : AuthMsgInitialMessage
    {
    }

    public class AuthMsgInitialMessage_v10 : AuthMsgInitialMessage
    {
    }

    public class AuthResponseSSPICredentialChallenge
    {
        public byte[] challenge;

        public void Deserialize(BinaryReader reader)
        {
            challenge = CNFields.ReadBytes(reader);
        }
    }

    public class AuthResponseSSPICredentialAccepted_V6
    {
        public CNMessage cn_message;
        public byte[] data;

        public void Deserialize(BinaryReader reader)
        {
            // Only data is read; cn_message is left as it was.
            data = CNFields.ReadBytes(reader);
        }
    }

    public class AuthMsgResponseKeysAccepted_V6
    {
        public uint sessionID;

        public void Deserialize(BinaryReader reader)
        {
            sessionID = reader.ReadUInt32();
        }
    }

    public class AuthMsgServerFailure : CNSerializable
    {
        public int errorCode;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(errorCode);
        }

        public void Deserialize(BinaryReader reader)
        {
            errorCode = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Server to client: its half of the key agreement and the signature schemes it takes.
    /// </summary>
    public class AuthMsgInitiateSimplePassword_V6 : CNSerializable
    {
        public dhInitiate_V6 dhInitiate = new dhInitiate_V6();
        public ushort[] signatures = new ushort[0];

        public void Serialize(BinaryWriter writer)
        {
            // p, g, public key and random, each length-prefixed, then a UInt16 count and that many
            // UInt16 signature ids. Deserialize reads them back in this same order.
            CNFields.WriteBytes(writer, dhInitiate.p);
            CNFields.WriteBytes(writer, dhInitiate.g);
            CNFields.WriteBytes(writer, dhInitiate.public_key);
            CNFields.WriteBytes(writer, dhInitiate.random);
            writer.Write((ushort)signatures.Length);
            foreach (ushort signature in signatures)
                writer.Write(signature);
        }

        public void Deserialize(BinaryReader reader)
        {
            dhInitiate.p = CNFields.ReadBytes(reader);
            dhInitiate.g = CNFields.ReadBytes(reader);
            dhInitiate.public_key = CNFields.ReadBytes(reader);
            dhInitiate.random = CNFields.ReadBytes(reader);
            // A count of 0 gives an empty array, matching the initial value.
            signatures = new ushort[reader.ReadUInt16()];
            for (int i = 0; i < signatures.Length; i++)
                signatures[i] = reader.ReadUInt16();
        }
    }

    /// <summary>
    /// Client to server: the user, its half of the key agreement and the proof of the password.
    /// </summary>
    public class AuthMsgSimplePasswordNegotiation_V6 : CNSerializable
    {
        public string username = "";
        public dhRespond_V6 dhRespond = new dhRespond_V6();
        public dhCredentials_V6 dhCredentials = new dhCredentials_V6();
        public ushort signature;

        public void Serialize(BinaryWriter writer)
        {
            // Order on the wire: username, response public key, response random, credential
            // random, hmac, then the UInt16 signature. Deserialize must read them in exactly this
            // sequence.
            writer.Write(username);
            CNFields.WriteBytes(writer, dhRespond.public_key);
            CNFields.WriteBytes(writer, dhRespond.random);
            CNFields.WriteBytes(writer, dhCredentials.random);
            CNFields.WriteBytes(writer, dhCredentials.hmac);
            writer.Write(signature);
        }

        public void Deserialize(BinaryReader reader)
        {
            username = reader.ReadString();
            dhRespond.public_key = CNFields.ReadBytes(reader);
            dhRespond.random = CNFields.ReadBytes(reader);
            dhCredentials.random = CNFields.ReadBytes(reader);
            dhCredentials.hmac = CNFields.ReadBytes(reader);
            signature = reader.ReadUInt16();
        }
    }

    public class AuthMsgSimplePasswordAccepted_V6 : CNSerializable
    {
        public uint sessionID;

        public void Serialize(BinaryWriter writer)
        {
            writer.Write(sessionID);
        }

        public void Deserialize(BinaryReader reader)
        {
            sessionID = reader.ReadUInt32();
        }
    }

    public class AuthMsgClientIdentification
    {
        public string identification;

        public void Deserialize(BinaryReader reader)
        {
            // One BinaryWriter-style string, whose length prefix counts encoded bytes rather than
            // characters.
            identification = reader.ReadString();
        }
    }
}
