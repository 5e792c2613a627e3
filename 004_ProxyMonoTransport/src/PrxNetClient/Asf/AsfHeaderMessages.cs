/*
 * Describes the byte layout of ASF frame headers and of system and medium control messages as
 * packed structs for marshaling. Pack = 1 removes alignment padding, so a struct's marshaled size
 * is the plain sum of its fields. For example, ASF_TIME is a 1-byte opcode plus a 4-byte uint, 5
 * bytes. Every control message starts with an ASF_SYSTEM_CONTROL or ASF_MEDIUM_CONTROL header
 * field, and the subcode-specific fields follow it directly. Field order is byte order, so
 * reordering fields changes the format.
 */
using System.Runtime.InteropServices;
using Proxy.Mono.Transport.PrxNetClient;
using System;

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
   #region Frame Headers
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_TIME
    {
        public Opcode opcode;
        public uint dwMilliseconds;
    };
    /// <summary>
    /// ASF_TICK is 2 bytes. deltaHundreths is a single byte, so one tick carries at most 255.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_TICK
    {
        public Opcode opcode;
        public byte deltaHundreths;
    };
    #endregion

    #region System Control Messages
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_ACTIVEID_I64
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public long controlId;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_ACTIVEID_GUID
    {
        public ASF_SYSTEM_CONTROL sysctl;
        /// <summary>
        /// The Guid takes 16 bytes inline right after the header.
        /// </summary>
        public Guid controlId;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_SESSIONLENGTH
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public uint sessionLength;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_VERSIONDETAIL
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public UInt16 productId;
        public UInt16 platformId;
        /// <summary>
        /// ByValArray with SizeConst 4 lays the four UInt16 values inline as 8 bytes rather than as
        /// a reference. In a default-constructed struct this array is null.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 4)]
        public UInt16[] softwareVersion;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_APPLICATIONS
    {
        public ASF_SYSTEM_CONTROL sysctl;
        /// <summary>
        /// The application list is a fixed inline block of 240 bytes. The field is private, so code
        /// outside the struct cannot reach it by name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
        private byte[] applications;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_CONNECTPROGRESS
    {
        public ASF_SYSTEM_CONTROL sysctl;
        /// <summary>
        /// The width of progress follows the underlying type of NetSessionMgrDef.ProgressState,
        /// which sets how many bytes follow the header.
        /// </summary>
        public NetSessionMgrDef.ProgressState progress;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_FYI_NONFATALERROR
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public uint requestType;
        public uint errorCode;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_REQ_RESUMETIME
    {
        public ASF_SYSTEM_CONTROL sysctl;
        public long i64PauseID;
    };
    #endregion


    #region Medium Control Messages
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_ACTUALSCREENPARAMETERS
    {
        public ASF_MEDIUM_CONTROL medctl;
        public uint preferUserMode;
        public uint imageType;
        public uint imageQuality;
        public uint captureFreq;
        public uint fgFreq;
        public uint bgFreq;
        public uint bandwidthLimit;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_ACTUAL_PROTOCOL
    {
        public ASF_MEDIUM_CONTROL medctl;
        public UInt16 protocolNumber;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_CONTROLID_I64
    {
        public ASF_MEDIUM_CONTROL medctl;
        public long controlId;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_METADATA
    {
        public ASF_MEDIUM_CONTROL medctl;
        /// <summary>
        /// message is a fixed 240-byte inline block, so the marshaled size does not depend on how
        /// much of it is used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
        public Byte[] message;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_SCREENCOMPLETE
    {
        /// <summary>
        /// This message is the medium control header alone, with no payload fields.
        /// </summary>
        public ASF_MEDIUM_CONTROL medctl;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_FYI_SCREENRESOLUTION
    {
        public ASF_MEDIUM_CONTROL medctl;
        public uint displayMode;
        public uint displayWidth;
        public uint displayHeight;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_REQ_AUTOCHECKPOINT
    {
        public ASF_MEDIUM_CONTROL medctl;
        /// <summary>
        /// With Pack = 1, minCheckpointBytes begins right after the 2-byte idAlgorithm. The payload
        /// is therefore 2 + 3 × 4 = 14 bytes after the header, where default alignment would pad it
        /// to 16.
        /// </summary>
        public UInt16 idAlgorithm;
        public uint minCheckpointBytes;
        public uint maxCheckpointBytes;
        public uint checkpointSeconds;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_REQ_SCREENPARAMETERS
    {
        public ASF_MEDIUM_CONTROL medctl;
        /// <summary>
        /// Unlike ASF_MED_FYI_ACTUALSCREENPARAMETERS, this request puts overrideHostSettings in
        /// front. The shared fields therefore sit 4 bytes later, and neither struct can be read as
        /// the other.
        /// </summary>
        public uint overrideHostSettings;
        public uint preferUserMode;
        public uint imageType;
        public uint imageQuality;
        public uint captureFreq;
        public uint fgFreq;
        public uint bgFreq;
        public uint bandwidthLimit;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_RESTRICT_RIGHTS
    {
        public ASF_MEDIUM_CONTROL medctl;
        public uint rightsMask;
    };
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ASF_MED_RESTRICT_RIGHTS_EXTENDED
    {
        public ASF_MEDIUM_CONTROL medctl;
        /// <summary>
        /// The extended form carries two masks where ASF_MED_RESTRICT_RIGHTS carries one, so its
        /// payload is 8 bytes instead of 4.
        /// </summary>
        public uint serviceRightsMask;
        public uint adminRightsMask;
    };
    #endregion
}
