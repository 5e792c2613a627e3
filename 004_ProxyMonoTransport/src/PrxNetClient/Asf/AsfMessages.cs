/*
 * Describes ASF control messages as structs with sequential layout and Pack = 1, so marshaling one
 * gives its fields back to back with no padding. Each system-control message begins with
 * ASF_SYSTEM_CONTROL and each medium-control one with ASF_MEDIUM_CONTROL; after the header come
 * fixed fields, and the variable part sits in a byte array whose marshaled length SizeConst fixes.
 * Properties and methods on the structs decode those arrays on demand through Util into strings,
 * viewer records and option lists, and the three two-byte medium messages are built by
 * constructors that set the opcode.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
    #region Frame Headers
    /// <summary>
    /// Header of every system-control message: opcode 0, the count of bytes after the size byte,
    /// then the subcode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_SYSTEM_CONTROL
    {
        public Opcode opcode;
        /// <summary>
        /// One byte, so the part of a message after it counts at most 255 bytes.
        /// </summary>
        public byte size;
        public SYSTEM_CONTROL_SUBCODE subcode;
    };
    /// <summary>
    /// Header of every medium-control message; the medium follows the subcode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_CONTROL
    {
        public Opcode opcode;
        public byte size;
        public MEDIUM_CONTROL_SUBCODE subcode;
        /// <summary>
        /// The medium sits right after the subcode, so in each medium-control struct the body
        /// starts one field later than in a system-control one.
        /// </summary>
        public MediumType medium;
    };
    /// <summary>
    /// MEDIUMSTART, MEDIUMSTOP and MEDIUMCHANGE are two bytes: opcode and medium, no size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM
    {
        public Opcode opcode;
        public MediumType medium;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_START
    {
        public ASF_MEDIUM med;
        public ASF_MEDIUM_START(MediumType medium)
        {
            // A struct constructor must assign every field; setting both fields of med counts as
            // assigning it. ASF_MEDIUM_STOP and ASF_MEDIUM_CHANGE differ from this one only in the
            // opcode set.
            med.opcode = Opcode.ASFMSG_MEDIUMSTART;
            med.medium = medium;
        }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_STOP
    {
        public ASF_MEDIUM med;
        public ASF_MEDIUM_STOP(MediumType medium)
        {
            med.opcode = Opcode.ASFMSG_MEDIUMSTOP;
            med.medium = medium;
        }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_CHANGE
    {
        public ASF_MEDIUM med;
        public ASF_MEDIUM_CHANGE(MediumType medium)
        {
            med.opcode = Opcode.ASFMSG_MEDIUMCHANGE;
            med.medium = medium;
        }
    };
    #endregion

    #region System Control Messages
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_ACP
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public uint acp;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_ERRORCODE
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public int ecode;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_VERSION
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public ushort version;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_SET_OR_REQ_ENCRYPTION
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public ushort flags;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_REQ_VERSION_CHECK_WITH_STORAGE
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public ushort clientVersion;
        public ushort minVersion;
        public ushort productClassID;
        /// <summary>
        /// 16 ushorts marshal as 32 bytes, so with the three ushorts before them the body after the
        /// header is 6 + 32 = 38 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public ushort[] interoperabilityIDs;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_USER_ID
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public Guid workstationId;
        /// <summary>
        /// 128 bytes hold up to 64 UTF-16 code units; with the 16-byte GUID the body after the
        /// header is 144 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] displayName;
        /// <summary>
        /// Decodes the array through Util on each get; no string is kept.
        /// </summary>
        public string DisplayName { get { return Util.FromUtf16(displayName); } }
    };
    /// <summary>
    /// The names are UTF-16, 55 characters each at most.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_USER_ID_EX
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public Guid workstationId;
        public Guid processId;
        /// <summary>
        /// Two 16-byte GUIDs and two 110-byte arrays make a body of 32 + 220 = 252 bytes, the same
        /// size as ASF_SYS_STRING's text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 110)]
        public byte[] displayName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 110)]
        public byte[] programName;
        public string DisplayName { get { return Util.FromUtf16(displayName); } }
        public string ProgramName { get { return Util.FromUtf16(programName); } }
    };
    /// <summary>
    /// Carries one UTF-16 string: an application name, a reference, an address or a target.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_SYS_STRING
    {
        public ASF_SYSTEM_CONTROL sysctl;
        /// <summary>
        /// 252 bytes hold at most 126 UTF-16 code units.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] text;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_REQ_APPLICATION
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] appName;
        public string AppName { get { return Util.FromUtf16(appName); } }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_APPSINKATTACHED
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] application;
        public string Application { get { return Util.FromUtf16(application); } }
    };
    /// <summary>
    /// SYS_REQ_CONNECT: the kind of item and its UTF-16 name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_REQ_CONNECT
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public ItemNameType itemType;
        /// <summary>
        /// Two bytes shorter than the 252-byte arrays of the other string messages.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 250)]
        public byte[] itemName;
        public string ItemName { get { return Util.FromUtf16(itemName); } }
    };
    /// <summary>
    /// SET_PLAYPOSITION and SET_PLAYLIMIT: a time in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_SET_PLAYTIME
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public uint dwMilliseconds;
    };
    /// <summary>
    /// Body: the viewer's fields in the order of ViewerEnteredJoint_I64, the strings UTF-16 and
    /// each ended by a zero character.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_VIEWER_ENTERED_JOINT_I64
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] data;

        /// <summary>
        /// Reads in the order shown, integers little-endian: appId (8 bytes), typeFlags (4), then
        /// two 16-byte GUIDs, so the four strings start at byte 44 and share the remaining 208
        /// bytes.
        /// </summary>
        public ViewerEnteredJoint_I64 ParseData()
        {
            // A data array too short for one of the integer reads makes BinaryReader throw
            // EndOfStreamException.
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            var viewer = new ViewerEnteredJoint_I64();
            viewer.appId = reader.ReadInt64();
            viewer.typeFlags = reader.ReadInt32();
            // new Guid(byte[]) reads the first three GUID fields little-endian, the byte order
            // Guid.ToByteArray gives.
            viewer.wksId = new Guid(reader.ReadBytes(16));
            viewer.processId = new Guid(reader.ReadBytes(16));
            string[] strings = Util.FromUtf16List(reader, 4);
            viewer.displayName = strings[0];
            viewer.authenticatedName = strings[1];
            viewer.protocol = strings[2];
            viewer.address = strings[3];
            return viewer;
        }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_VIEWER_ENTERED_JOINT_GUID
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] data;

        /// <summary>
        /// The same fields as the I64 form, but appId is a GUID and typeFlags comes after all three
        /// GUIDs, so the strings start at byte 52 and share the remaining 200 bytes.
        /// </summary>
        public ViewerEnteredJoint_Guid ParseData()
        {
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            var viewer = new ViewerEnteredJoint_Guid();
            viewer.appId = new Guid(reader.ReadBytes(16));
            viewer.wksId = new Guid(reader.ReadBytes(16));
            viewer.processId = new Guid(reader.ReadBytes(16));
            viewer.typeFlags = reader.ReadInt32();
            string[] strings = Util.FromUtf16List(reader, 4);
            viewer.displayName = strings[0];
            viewer.authenticatedName = strings[1];
            viewer.protocol = strings[2];
            viewer.address = strings[3];
            return viewer;
        }
    };
    /// <summary>
    /// One application option: its id and its data.
    /// </summary>
    public class APPOPTION
    {
        public uint AppOptionId;
        public byte[] AppOptionData;
    }
    /// <summary>
    /// Options as a list of items: uint id, byte length, then that many bytes; id 0 ends it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_APPOPTIONS
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] rawData;

        /// <summary>
        /// ASF_SYS_REQ_APPOPTIONS has this same layout; both hand the whole 252-byte array to
        /// Util.ParseAppOptions.
        /// </summary>
        public APPOPTION[] GetAppOptions()
        {
            return Util.ParseAppOptions(rawData);
        }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_SYS_REQ_APPOPTIONS
    {
        public ASF_SYSTEM_CONTROL sysctl;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 252)]
        public byte[] rawData;

        public APPOPTION[] GetAppOptions()
        {
            return Util.ParseAppOptions(rawData);
        }
    };
    /// <summary>
    /// The expiration date travels as a UTC file time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_TRIALINFORMATION
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public long expirationFileTime;
        public int ProductType;
        /// <summary>
        /// Gives a DateTime of kind Utc from the 100-nanosecond ticks of a Windows file time; a
        /// negative expirationFileTime makes FromFileTimeUtc throw ArgumentOutOfRangeException.
        /// </summary>
        public DateTime ExpirationDate { get { return DateTime.FromFileTimeUtc(expirationFileTime); } }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_REQ_PAUSETIME
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public int lFlags;
        public byte bTextAttributes;
        public byte bWhitespaceAttributes;
        public long i64PauseID;
        /// <summary>
        /// The fields before message take 4 + 1 + 1 + 8 = 14 bytes, so with the 238-byte message
        /// the body after the header is 252 bytes, as in the other string messages.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 238)]
        public byte[] message;
        public string Message { get { return Util.FromUtf16(message); } }
    };
    #endregion

    #region Medium Control Messages
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_REQ_START
    {
        public ASF_MEDIUM_CONTROL medctl;
        public ushort wProtocolVersion;
    };
    /// <summary>
    /// Header only, as is REQ_RELEASECONTROL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MEDIUM_REQ_STOP
    {
        public ASF_MEDIUM_CONTROL medctl;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_PAYLOAD_SET_COMPRESSION
    {
        public ASF_MEDIUM_CONTROL medctl;
        public CompressionType idAlgorithm;
        public uint dwOptions;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_CONTROLID_GUID
    {
        public ASF_MEDIUM_CONTROL medctl;
        public Guid controlId;
        public Guid ControlIdGuid { get { return controlId; } }
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_SHOWMESSAGE
    {
        public ASF_MEDIUM_CONTROL medctl;
        public uint info;
        public ushort count;
        /// <summary>
        /// After info (4 bytes) and count (2), 230 bytes hold up to 115 UTF-16 code units, making a
        /// 236-byte body after the medium-control header.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 230)]
        public byte[] utf16Message;
        public string Message { get { return Util.FromUtf16(utf16Message); } }
    };
    /// <summary>
    /// data[0] is the MediumRequestCommand; the rest is its argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_REQ_COMMAND
    {
        public ASF_MEDIUM_CONTROL medctl;
        /// <summary>
        /// 240 bytes: the command byte and up to 239 bytes of argument.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
        public byte[] data;
    };
    /// <summary>
    /// REQ_GRANTCONTROL: flags bit 0 asks for the control unconditionally.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_REQ_GRANTCONTROL
    {
        public ASF_MEDIUM_CONTROL medctl;
        public uint flags;
    };
    #endregion
}
