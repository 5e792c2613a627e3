using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Wire layouts for the SSP2007 screen protocol; several structs use Pack = 1 so their byte
    /// layout matches the stream.
    /// </summary>
    namespace SSP2007Protocol
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SSP2007_BOOLEAN_FLAG
        {
            public ushort Flag;
        }

        public enum Opcode
        {
            OPC_SSP2007_ENABLE = 0x20,
            OPC_SSP2007_SETDESKTOPCLIPRGN = 0x21,
            OPC_SSP2007_SCREENCOMPLETE = 0x22,
            OPC_SSP2007_SCREENDATA = 0x30,
            OPC_SSP2007_START_PARTIAL_SCREENDATA = 0x31,
            OPC_SSP2007_CONTINUE_PARTIAL_SCREENDATA = 0x32,
            OPC_SSP2007_SCREENDATA_CACHED = 0x33,
            OPC_SSP2007_START_PATTERN_PARTIAL_SCREENDATA = 0x34,
            OPC_SSP2007_CONTINUE_PATTERN_PARTIAL_SCREENDATA = 0x35,
            OPC_SSP2007_POINTER_POSITION = 0x40,
            OPC_SSP2007_POINTER_SHAPE = 0x41,
            OPC_SSP2007_POINTER_SHAPE_CACHED = 0x42,
            OPC_SSP2007_METADATA = 0x43,
            OPC_SSP2007_MOVE_RECT = 0x44,
            OPC_SSP2007_VIDEO_ENABLE = 0x50,
            OPC_SSP2007_CURRENT_MONITOR = 0x51,
            OPC_SSP2007_VIDEO_MEDIAPACKET = 0x52,
            OPC_SSP2007_SUPPORTS_MULTI_MONITOR = 0x53,
            OPC_SSP2007_SUPPORTS_MONITOR_SWITCH = 0x54,
            OPC_SSP2007_MOUSE = 0x60,
            OPC_SSP2007_KEYEVENT = 0x61
        }

        public enum MetadataCode : ushort
        {
            METADATA_CARET_POSITION = 1
        }

        public struct SSP2007_DISPLAY_CONFIG
        {
            public uint nProtocolVersion;
            public uint dpHorzRes;
            public uint dpVertRes;
            public uint nBitsPerPixel;
            public uint nCacheElements;
            public uint nCursorCacheElements;
            public uint reserved_one;
            public uint reserved_two;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SSP2007_CARET_POSITION
        {
            public RECT CaretRect;
        }

        [Flags]
        public enum PICTURE_TYPE : uint
        {
            /// <summary>
            /// The high bits are flags and the low bits hold the picture encoding, so mask the high
            /// nibble before comparing against an encoding value.
            /// </summary>
            PICTURETYPE_CLEAR_BUFF = 0x10000000,
            PICTURETYPE_CLEAR_SCREEN = 0x20000000,
            PICTURETYPE_PUT_THROUGH_BUFF = 0x40000000,
            SCREEN_SEND_COMPLETED = 0x80000000,
            PICTURETYPE_BMP = 0x01,
            PICTURETYPE_BMP_XOR = 0x02,
            PICTURETYPE_JPEG = 0x03,
            PICTURETYPE_HDPHOTO = 0x04,
            PICTURETYPE_HEXTILE = 0x05,
            PICTURETYPE_JPEG2000 = 0x06
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                this.Left = left;
                this.Top = top;
                this.Right = right;
                this.Bottom = bottom;
            }

            /// <summary>
            /// Right and Bottom are exclusive, so a rect from 10 to 30 is 20 wide.
            /// </summary>
            public int Width { get { return this.Right - this.Left; } }
            public int Height { get { return this.Bottom - this.Top; } }
        }

        public struct POINT
        {
            public int X;
            public int Y;
        }

        public struct SSP2007_SCREEN_RECT
        {
            public uint RectSize;
            public PICTURE_TYPE PictureType;
            public RECT RectInfo;
            public uint ulBitmapID;
        }

        /// <summary>
        /// Starts a rect sent in pieces; PartSize is this segment only, and further segments follow
        /// as continue messages.
        /// </summary>
        public struct SSP2007_SCREEN_PARTIAL_RECT_START
        {
            public uint RectSize;
            public PICTURE_TYPE PictureType;
            public RECT RectInfo;
            public uint ulBitmapID;      // new or reusing existing
            public uint PartSize;            // size of the segment
        }

        public struct SSP2007_SCREEN_PARTIAL_RECT_CONTINUE
        {
            public uint PartSize;       // size of this segment
        }

        /// <summary>
        /// The source is given only as a point; the size is taken from the destination rect.
        /// </summary>
        public struct SSP2007_MOVE_RECT
        {
            public POINT from;
            public RECT to;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SSP2007_METADATA
        {
            public ushort MetadaOpcode;
            /// <summary>
            /// A size of 8 means 8 bytes counted from the start of this header.
            /// </summary>
            public uint DataSize;          // zero if no extra data, relative to the start of this struct
        }

        [Flags]
        public enum MOUSE_CONTROL_FLAGS : uint
        {
            MOUSE_CONTROL_SAME_AS_MASTER = 0x01
        }

        /// <summary>
        /// Also serves as the header of the pointer shape messages.
        /// </summary>
        public struct SSP2007_POINTER_POSITION
        {
            public uint PosX;
            public uint PosY;
            public MOUSE_CONTROL_FLAGS Flags;
        }

        public struct SSP2007_POINTER_SHAPE_DATA
        {
            public int shapeID;

            public ushort isColorCursor;

            public ushort csHotX;
            public ushort csHotY;
            public ushort csWidth;      // in pixels
            public ushort csHeight;     // in pixels

            public ushort csMonoWidthBytes;
            public byte csMonoPlanes;
            public byte csMonoBitsPixel;
            public ushort csColorWidthBytes;
            public byte csColorPlanes;
            public byte csColorBitsPixel;

            public ushort csDataSize;

            // The mask data is at the beginning of the following buffer, followed by
            // the color data. Both mask and color data are extended to be multiples
            // of a 16-bit boundary, with both the mask and xor bitmaps having exactly
            // the same format as the Windows Cursor, and MonoHDC xor CaptureBlt. For
            // non-colored cursors (isColorCursor == 0), the color data may not exist
            // (csDataSize may be zero or point to just the mask data), but similar
            // to Windows cursors, the client is expected to calculate inverted pixels
            // directly from the screen. NB: The client controls this geometry data.
        }

        // note that to store CURSORSHAPE, must follow with csDataSize bytes of cursor mask and color data
        public struct SSP2007_POINTER_SHAPE
        {
            public SSP2007_POINTER_POSITION hdr;
            public SSP2007_POINTER_SHAPE_DATA data;
        }

        /// <summary>
        /// Refers to a shape already defined by an earlier shape message with the same id.
        /// </summary>
        public struct SSP2007_POINTER_SHAPE_CACHED
        {
            public SSP2007_POINTER_POSITION hdr;
            public int shapeID; // shape id on the 'display'
        }

        public struct CURSORSHAPE16
        {
            public short csHotX; // hotspot coords
            public short csHotY;
            public short csWidth; // cursor pixel dimension width,height
            public short csHeight;
            public short csMaskWidthBytes; // mask bytes per row
            public byte csPlanes; // mask DC # planes? (1)
            public byte csBitsPixel; // mask DC # bits per pixel (1)
            /// <summary>
            /// Holds the mask rows first and then the xor rows, each csMaskWidthBytes per row.
            /// </summary>
            public byte[] csBits; // full dimension mask followed by xor

        }
    }
}
