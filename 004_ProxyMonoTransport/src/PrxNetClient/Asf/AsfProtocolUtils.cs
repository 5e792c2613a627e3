using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
    /// <summary>
    /// Conversions between wire bytes and the packed ASF structs. A message shorter than its
    /// struct is read as if padded with zeros, and the writer drops trailing zeros, so both sides
    /// agree whatever the fixed array sizes.
    /// </summary>
    public static class Util
    {
        public static T BufferToStruct<T>(byte[] message) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] padded = new byte[Math.Max(size, message.Length)];
            Buffer.BlockCopy(message, 0, padded, 0, message.Length);
            GCHandle handle = GCHandle.Alloc(padded, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        public static T NewSysControl<T>(byte[] message) where T : struct
        {
            return BufferToStruct<T>(message);
        }

        public static T NewMedControl<T>(byte[] message) where T : struct
        {
            return BufferToStruct<T>(message);
        }

        /// <summary>
        /// The struct's bytes; fixed arrays left null are sent as zeros.
        /// </summary>
        public static byte[] StructToBuffer<T>(T message) where T : struct
        {
            byte[] buffer = new byte[Marshal.SizeOf<T>()];
            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
            try
            {
                Marshal.Copy(buffer, 0, ptr, buffer.Length);
                Marshal.StructureToPtr(message, ptr, false);
                Marshal.Copy(ptr, buffer, 0, buffer.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }

        /// <summary>
        /// A string as UTF-16 in a zero-filled array of the given length; longer text is cut.
        /// </summary>
        public static byte[] ToUtf16(string text, int length)
        {
            byte[] field = new byte[length];
            byte[] bytes = Encoding.Unicode.GetBytes(text ?? "");
            Buffer.BlockCopy(bytes, 0, field, 0, Math.Min(bytes.Length, length & ~1));
            return field;
        }

        public static string FromUtf16(byte[] field)
        {
            if (field == null)
                return "";
            string text = Encoding.Unicode.GetString(field);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// Reads count strings, each UTF-16 and ended by a zero character.
        /// </summary>
        public static string[] FromUtf16List(BinaryReader reader, int count)
        {
            string[] strings = new string[count];
            for (int i = 0; i < count; i++)
            {
                var text = new StringBuilder();
                while (reader.BaseStream.Position + 1 < reader.BaseStream.Length)
                {
                    char ch = (char)reader.ReadUInt16();
                    if (ch == '\0')
                        break;
                    text.Append(ch);
                }
                strings[i] = text.ToString();
            }
            return strings;
        }

        public static APPOPTION[] ParseAppOptions(byte[] rawData)
        {
            var options = new List<APPOPTION>();
            int index = 0;
            while (rawData != null && index + 5 <= rawData.Length)
            {
                uint id = BitConverter.ToUInt32(rawData, index);
                int length = rawData[index + 4];
                if (id == 0 || index + 5 + length > rawData.Length)
                    break;
                byte[] data = new byte[length];
                Buffer.BlockCopy(rawData, index + 5, data, 0, length);
                options.Add(new APPOPTION { AppOptionId = id, AppOptionData = data });
                index += 5 + length;
            }
            return options.ToArray();
        }
    }

    public static class AsfProtocolUtils
    {
        /// <summary>
        /// Reads one data block (opcode 1 to 240 = payload length, then the payload) at start.
        /// Returns the bytes it takes, opcode included, or 0 when the block is not all in data.
        /// </summary>
        public static int ParseDataBlockFromAsfStream(byte[] data, int start, out byte[] blob, bool copyOpcode)
        {
            blob = null;
            int length = data[start];
            if (length < (int)Opcode.ASFMSG_DATA_MIN || length > (int)Opcode.ASFMSG_DATA_MAX || start + 1 + length > data.Length)
                return 0;
            int offset = copyOpcode ? 0 : 1;
            blob = new byte[length + 1 - offset];
            Buffer.BlockCopy(data, start + offset, blob, 0, blob.Length);
            return length + 1;
        }
    }
}
