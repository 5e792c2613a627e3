/*
 * Defines the one-byte and two-byte message codes of the ASF protocol as enums: frame opcodes,
 * system and medium control subcodes, medium types, item name kinds and compression kinds. Each
 * enum fixes its underlying type, so a cast to or from a raw header byte or ushort keeps the exact
 * value. Most members take their value by counting up from the last explicit one. Inserting or
 * reordering a member therefore shifts every later code, so a new value must go at the end of a
 * block or carry an explicit number. Alias members reuse an existing value and add no new code.
 */
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
    /// <summary>
    /// One byte covers the whole opcode space: 0 for system control, 1 to 240 for data, 241
    /// internal, 242 to 248 reserved, and 249 to 255 for control and timing. ASFMSG_TICK lands on
    /// 255, so no member can follow it.
    /// </summary>
    public enum Opcode : byte
    {
        ASFMSG_SYSTEM_CONTROL = 0,
        /// <summary>
        /// ASFMSG_DATA_MIN and ASFMSG_DATA_MAX are bounds, and the values between them have no
        /// members of their own. A cast byte such as 17 is still a valid Opcode that matches no
        /// named member.
        /// </summary>
        ASFMSG_DATA_MIN = 1,
        ASFMSG_DATA_MAX = 240, //0xf0 
        ASFMSG_INTERNAL = 241, //0xf1
        // Reserved 242 - 248 = 0xf2 to 0xf8 
        ASFMSG_RESERVED_242 = 242,
        /// <summary>
        /// The reserved members count up implicitly from 242 to 248, which ends just before the
        /// explicit 249 that follows.
        /// </summary>
        ASFMSG_RESERVED_243,
        ASFMSG_RESERVED_244,
        ASFMSG_RESERVED_245,
        ASFMSG_RESERVED_246,
        ASFMSG_RESERVED_247,
        ASFMSG_RESERVED_248,
        // 249 = 0xf9 
        ASFMSG_MEDIUM_CONTROL = 249,
        ASFMSG_INDEX, //0xfa
        ASFMSG_MEDIUMSTART, // 0xfb 
        ASFMSG_MEDIUMCHANGE, // 0xfc 
        ASFMSG_MEDIUMSTOP,   // 0xfd 
        ASFMSG_TIME, // 0xfe 
        ASFMSG_TICK // 0xff 
    };
    /// <summary>
    /// ItemNameType is a ushort, so each kind takes two bytes. Host and SERVICE_NAME compare equal,
    /// and ToString may return either name for that value.
    /// </summary>
    public enum ItemNameType : ushort
    {
        Host = 1,
        Session = 2,
        SessionFile = 3,
        // The client SDK's names for the same values.
        SERVICE_NAME = Host,
        RECORDING_NAME = Session,
        RECORDING_UNIFIER = SessionFile
    };

    /// <summary>
    /// With only None explicit, LZW is 1 and ZLIB is 2. NOCOMPRESSION aliases 0, which is also the
    /// value of an unset CompressionType field.
    /// </summary>
    public enum CompressionType : ushort
    {
        None = 0,
        LZW,
        ZLIB,
        // The client SDK's name for the same value.
        NOCOMPRESSION = None
    };

    /// <summary>
    /// Subcodes come in three explicitly numbered blocks, starting at 1, 64 and 128, and members
    /// count up inside each block. The first block runs 1 to 21, the second 64 to 78 and the third
    /// 128 to 133.
    /// </summary>
    public enum SYSTEM_CONTROL_SUBCODE : byte
    {
        SUBCODE_SYS_REQ_VERSIONCHECK = 1,
        SUBCODE_SYS_FYI_USERID,
        SUBCODE_SYS_REQ_CONNECT,
        /// <summary>
        /// Value 4 is skipped: SUBCODE_SYS_REQ_CONNECT is 3 and this member is pinned to 5. The
        /// count then resumes up to 21 at SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR_V10.
        /// </summary>
        SUBCODE_SYS_SET_PLAYPOSITION = 5,
        SUBCODE_SYS_SET_PLAYLIMIT,
        SUBCODE_SYS_SET_ENCRYPTION,
        SUBCODE_SYS_REQ_ENCRYPTION,
        SUBCODE_SYS_FYI_APPSINKATTACHED,
        SUBCODE_SYS_REQ_APPLICATION,
        SUBCODE_SYS_FYI_PLAINTEXTMESSAGE,
        SUBCODE_SYS_FYI_APPREFERENCEVALUE,
        SUBCODE_SYS_FYI_KEEPALIVE,
        SUBCODE_SYS_REQ_REVCONNID,
        SUBCODE_SYS_FYI_TIMEPAUSED,
        SUBCODE_SYS_REQ_PAUSETIME,
        SUBCODE_SYS_REQ_RESUMETIME,
        SUBCODE_SYS_FYI_USERID_EX,
        SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR,
        SUBCODE_SYS_REQ_TLS,
        SUBCODE_SYS_FYI_ENDUSER_CLIENTADDR_V10,
        SUBCODE_SYS_FYI_VERSION = 64,
        SUBCODE_SYS_FYI_ACTIVEID_I64,
        SUBCODE_SYS_FYI_SESSIONLENGTH,
        SUBCODE_SYS_FYI_ENDOFSESSION,
        SUBCODE_SYS_FYI_ERRORCODE,
        SUBCODE_SYS_FYI_VERSIONDETAIL,
        SUBCODE_SYS_FYI_ACP,
        SUBCODE_SYS_FYI_APPLICATIONS,
        SUBCODE_SYS_NAK_APPLICATION_REQ,
        SUBCODE_SYS_FYI_TRIALINFORMATION,
        SUBCODE_SYS_FYI_CONNECTPROGRESS,
        SUBCODE_SYS_REQ_PASSTHROUGHAUTH, // 0x4b 
        SUBCODE_SYS_FYI_NONFATALERROR, // 0x4c 
        SUBCODE_SYS_FYI_ACTIVEID_GUID, // 0x4d 
        SUBCODE_SYS_FYI_TLS, // 0x4e
        SUBCODE_SYS_REQ_APPOPTIONS = 128,
        SUBCODE_SYS_FYI_APPOPTIONS,
        SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_I64,
        SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_I64,
        SUBCODE_SYS_FYI_VIEWER_ENTERED_JOINT_GUID,
        SUBCODE_SYS_FYI_VIEWER_LEFT_JOINT_GUID
    };

    /// <summary>
    /// Members count up without gaps from 1 to 32 at MEDIUM_TERMINAL_CLIENT, and
    /// MEDIUM_TERMINAL_SERVER pins 33, which agrees with that count. MEDIUM_TYPE_MAX is a fixed
    /// alias of 33, so it does not move if a member is appended after MEDIUM_TERMINAL_SERVER.
    /// </summary>
    public enum MediumType : byte
    {
        /// <summary>
        /// MEDIUM_NONE is 0, the value of an unset MediumType field.
        /// </summary>
        MEDIUM_NONE = 0,
        MEDIUM_SCREENDISPLAY = 1,
        MEDIUM_INPUTCONTROL,
        MEDIUM_FILETRANSFER_SERVER,
        MEDIUM_FILETRANSFER_CLIENT,
        MEDIUM_PRINTREDIRECT_SERVER,
        MEDIUM_PRINTREDIRECT_CLIENT,
        MEDIUM_GWDATA_CLIENT,
        MEDIUM_GWDATA_SERVER,
        MEDIUM_HOSTDATA_CLIENT,
        MEDIUM_HOSTDATA_SERVER,
        MEDIUM_TEST1_CLIENT,
        MEDIUM_TEST1_SERVER,
        MEDIUM_TEST2_CLIENT,
        MEDIUM_TEST2_SERVER,
        MEDIUM_AUDIO_DATA,
        MEDIUM_CONNECTION_NEGOTIATION,
        MEDIUM_DIRECTSHOW_CLIENT,
        MEDIUM_DIRECTSHOW_SERVER,
        MEDIUM_VIDEO_DATA,
        MEDIUM_OTHERDATA_ONE_DATA,
        MEDIUM_OTHERDATA_TWO_DATA,
        MEDIUM_CLIPBOARDTRANSFER_SERVER,
        MEDIUM_CLIPBOARDTRANSFER_CLIENT,
        MEDIUM_PASSTHROUGH_NEGO_CLIENT,
        MEDIUM_PASSTHROUGH_NEGO_SERVER,
        MEDIUM_CHAT_CLIENT,
        MEDIUM_CHAT_SERVER,
        MEDIUM_REMOTEPRINTING_V9_SERVER,
        MEDIUM_REMOTEPRINTING_V9_CLIENT, // 0x1d
        MEDIUM_MOBILEHOSTMEDIA_SERVER,
        MEDIUM_MOBILEHOSTMEDIA_CLIENT,
        MEDIUM_TERMINAL_CLIENT,
        MEDIUM_TERMINAL_SERVER = 33,
        MEDIUM_TYPE_MAX = MEDIUM_TERMINAL_SERVER,
        // The client SDK's names for the same values.
        MEDIUM_GRAPHICS = MEDIUM_SCREENDISPLAY,
        MEDIUM_USER_INPUT = MEDIUM_INPUTCONTROL

    };

    /// <summary>
    /// Medium subcodes use blocks starting at 1, 64, 128 and 160. Inside the 128 block, 132 is
    /// pinned, so 130 and 131 have no member and SUBCODE_MED_FYI_SCREENRESOLUTION ends that block
    /// at 138.
    /// </summary>
    public enum MEDIUM_CONTROL_SUBCODE : byte
    {
        SUBCODE_MED_REQ_START = 1,
        SUBCODE_MED_REQ_STOP,
        SUBCODE_MED_SET_COMPRESSION,
        SUBCODE_MED_FYI_ACTUAL_PROTOCOL,
        SUBCODE_MED_FYI_SHOWMESSAGE = 64,
        SUBCODE_MED_FYI_PREFIXDATA,//0x41
        SUBCODE_MED_RESTRICT_RIGHTS,//0x042
        SUBCODE_MED_REQ_AUTOCHECKPOINT = 128, // 0x080
        SUBCODE_MED_REQ_COMMAND,
        SUBCODE_MED_REQ_GRANTCONTROL = 132, // 0x084
        SUBCODE_MED_REQ_RELEASECONTROL, // 0x85 
        SUBCODE_MED_FYI_SCREENCOMPLETE, // 0x86 
        SUBCODE_MED_REQ_SCREENPARAMETERS,
        SUBCODE_MED_FYI_ACTUALSCREENPARAMETERS,// 0x088
        SUBCODE_MED_FYI_METADATA,// 0x089 
        SUBCODE_MED_FYI_SCREENRESOLUTION, // 0x08a 
        SUBCODE_MED_FYI_CONTROLID_I64 = 160, // 0x0A0
        SUBCODE_MED_FYI_CONTROLID_GUID // 0x0a1 
    };
}
