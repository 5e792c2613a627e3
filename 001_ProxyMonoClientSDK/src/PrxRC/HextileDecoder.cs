/*
 * Decodes Hextile-encoded rectangles, as in the RFB protocol, from a BinaryReader into a byte
 * buffer, converting each source pixel of 2, 3 or 4 bytes into a destination layout. The decoder
 * builds one reader and one writer per source size in its constructor. DecodeHextiles picks the
 * pair for the incoming pixel size and stores it in the reader and writer fields, which the fill
 * and copy helpers then use, so those helpers rely on that selection having been made first.
 * Readers turn source bytes into a 32-bit value and optionally byte-swap it, and writers lay that
 * value out in the destination format chosen through HextileDecoderWriterFactory. HostVersionInfo
 * classifies a host platform identifier.
 */
using System;
using System.IO;

using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    class HextileDecoder
    {
        /// <summary>
        /// Pair selected by DecodeHextiles for the current call; the fill and copy helpers read and
        /// write through it.
        /// </summary>
        private HextileDecoderWriter  writer;
        private HextileDecoderReader reader;
        /// <summary>
        /// One writer per source pixel size, each built from the destination format given to the
        /// constructor for that size.
        /// </summary>
        private HextileDecoderWriter writer16Bit, writer24Bit, writer32Bit;
        private HextileDecoderReader16Bit reader16Bit;
        private HextileDecoderReader24Bit reader24Bit;
        private HextileDecoderReader32Bit reader32Bit;

        /// <summary>
        /// A subrectangle position byte holds x in the high nibble and y in the low nibble; e.g.
        /// 0x3A gives x 3 and y 10.
        /// </summary>
        private byte encHextileExtractX(byte x)
        {
            return (byte)(x >> 4);
        }

        private byte encHextileExtractY(byte y)
        {
            return (byte)(y & 0x0F);
        }

        /// <summary>
        /// A size byte holds width minus one in the high nibble and height minus one in the low
        /// nibble, so 0x21 gives width 3 and height 2, and each ranges from 1 to 16.
        /// </summary>
        private byte encHextileExtractWidth(byte width)
        {
            return (byte)((width >> 4) + 1);
        }

        private byte encHextileExtractHeight(byte height)
        {
            return (byte)((height & 0x0F) + 1);
        }
    
        /// <summary>
        /// The writers for 2-, 3- and 4-byte sources are built from the destination format given
        /// for each.
        /// </summary>
        public HextileDecoder(BitmapFormatEnum dstFormat16Bit, BitmapFormatEnum dstFormat24Bit, BitmapFormatEnum dstFormat32Bit)
        {
            reader16Bit = new HextileDecoderReader16Bit();
            reader24Bit = new HextileDecoderReader24Bit();
            reader32Bit = new HextileDecoderReader32Bit();
            writer16Bit = HextileDecoderWriterFactory.Create(dstFormat16Bit);
            writer24Bit = HextileDecoderWriterFactory.Create(dstFormat24Bit);
            writer32Bit = HextileDecoderWriterFactory.Create(dstFormat32Bit);
        }

        /// <summary>
        /// Allocates width times height pixels at the destination size of the writer matching
        /// bytesPerPixel, with no row padding; e.g. 40 x 20 with a 4-byte writer gives 3200 bytes.
        /// An unsupported pixel size leaves the size at zero and returns an empty array.
        /// </summary>
        public byte[] GenerateDestinationBuffer(int width, int height, int bytesPerPixel)
        {            
            int pixelBytes = 0;
            if (bytesPerPixel == 2)
                pixelBytes = writer16Bit.BytesPerPixel;
            else if (bytesPerPixel == 3)
                pixelBytes = writer24Bit.BytesPerPixel;
            else if (bytesPerPixel == 4)
                pixelBytes = writer32Bit.BytesPerPixel;

            return new byte[height * (width * pixelBytes)];
        }

        /// <summary>
        /// Walks subRect in 16 x 16 tiles, one row of tiles at a time and left to right within a
        /// row, reading one subencoding byte per tile and then the data its bits call for. Tiles on
        /// the right and bottom edges shrink to what remains; e.g. a width of 40 gives tiles 16, 16
        /// and 8 wide. Each tile is written at its absolute x and y. Pixel sizes other than 2, 3 or
        /// 4 throw before any byte is read. It returns true whenever it returns.
        /// </summary>
        public bool DecodeHextiles(int bytesPerPixel, BinaryReader inReader, byte[] destBuf, int bitsPerPixel, int dstStride, RECT subRect, bool bigEndian = false)
        {
            if (bytesPerPixel == 2)
            {
                reader = reader16Bit;
                writer = writer16Bit;
            }
            else if (bytesPerPixel == 3)
            {
                reader = reader24Bit;
                writer = writer24Bit;
            }
            else if (bytesPerPixel == 4)
            {
                reader = reader32Bit;
                writer = writer32Bit;
            }
            else
            {
                throw new Exception(String.Format("Unsupported Hextile bytes per pixel: {0}", bytesPerPixel));
            }

            int bytesPerPixelSrc = bytesPerPixel;
            byte[] cBytes;                    
            // Background and foreground carry over from tile to tile within one call, and both
            // start at zero for each call.
            uint newBg = 0, newFg = 0;
            // The stride passed in is replaced: each destination row is the writer's pixel size
            // times subRect's width, e.g. 4 x 40 = 160 bytes.
            dstStride = writer.BytesPerPixel * subRect.Width;
            for (int y = subRect.Top; y < subRect.Bottom; y += 16)
            {
                for (int x = subRect.Left; x < subRect.Right; x += 16)
                {
                    int w = 16, h = 16;
                    if (subRect.Right - x < 16)
                        w = subRect.Right - x;
                    if (subRect.Bottom - y < 16)
                        h = subRect.Bottom - y;
                    // Subencoding bits: 0x01 raw pixels, 0x02 new background, 0x04 new foreground,
                    // 0x08 subrectangles follow, 0x10 each subrectangle carries its own colour.
                    byte subencoding = inReader.ReadByte();

                    RECT rect = new RECT(x, y, x + w, y + h);
                    // A raw tile carries every pixel and no other fields, so its remaining bits
                    // are ignored and background and foreground stay as they were.
                    if ((subencoding & 0x01) != 0)
                    {
                        CopyPixelsToAlignedDestination(inReader, destBuf, dstStride, rect, bigEndian);
                        continue;
                    }
                                        
                    // Big-endian source colours are byte-swapped after reading, matching how raw
                    // pixels are handled in the copy helper.
                    if ((subencoding & 0x02) != 0)
                    {
                        cBytes = inReader.ReadBytes(bytesPerPixelSrc);
                        newBg = reader.ConvertColorTo32(cBytes, 0);
                        if (bigEndian)
                        {
                            newBg = reader.ConvertPixelFormat(newBg, bigEndian);
                        }
                    }

                    // Every non-raw tile is first painted with the current background, whether or
                    // not this tile sent a new one.
                    FillSolidRectAtAlignedDest(newBg, destBuf, dstStride, rect);
                    if ((subencoding & 0x04) != 0)
                    {
                        cBytes = inReader.ReadBytes(bytesPerPixelSrc);
                        newFg = reader.ConvertColorTo32(cBytes, 0);
                        if (bigEndian)
                        {
                            newFg = reader.ConvertPixelFormat(newFg, bigEndian);
                        }
                    }

                    if ((subencoding & 0x08) != 0)
                    {
                        // The count is one byte, so a tile has at most 255 subrectangles.
                        byte nSubrect = inReader.ReadByte();

                        byte[] coordAndSize = null;

                        if ((subencoding & 0x10) != 0)
                        {
                            // Each coloured subrectangle is a source pixel followed by the
                            // position byte and the size byte, so the whole block is read at once;
                            // e.g. 3 subrectangles of 4-byte pixels take 18 bytes.
                            coordAndSize = inReader.ReadBytes(nSubrect * (2 + bytesPerPixelSrc));
                            int idx = 0;
                            for (int i = 0; i < nSubrect; i++)
                            {
                                uint newColor = 0;
                                newColor = reader.ConvertColorTo32(coordAndSize, idx);
                                if (bigEndian)
                                {
                                    newColor = reader.ConvertPixelFormat(newColor, bigEndian);
                                }
                                idx += bytesPerPixelSrc;
                                // Nibble offsets are relative to the tile, so the tile origin is
                                // added.
                                int subx = encHextileExtractX(coordAndSize[idx]) + x;
                                int suby = encHextileExtractY(coordAndSize[idx]) + y;
                                idx++;
                                int subw = encHextileExtractWidth(coordAndSize[idx]);
                                int subh = encHextileExtractHeight(coordAndSize[idx]);
                                idx++;
                                RECT subrect = new RECT(subx, suby, subx + subw, suby + subh);
                                // Checked before filling so that a subrectangle outside its tile
                                // is rejected before anything is written for it.
                                CheckSubrectInTile(subrect, rect);
                                FillSolidRectAtAlignedDest(newColor, destBuf, dstStride, subrect);
                            }
                        }
                        else
                        {
                            // Without per-subrectangle colour each entry is just the position and
                            // size bytes, and all are painted in the current foreground.
                            coordAndSize = inReader.ReadBytes(nSubrect * 2);
                            int idx = 0;
                            for (int i = 0; i < nSubrect; i++)
                            {
                                int subx = encHextileExtractX(coordAndSize[idx]) + x;
                                int suby = encHextileExtractY(coordAndSize[idx]) + y;
                                idx++;
                                int subw = encHextileExtractWidth(coordAndSize[idx]);
                                int subh = encHextileExtractHeight(coordAndSize[idx]);
                                idx++;
                                RECT subrect = new RECT(subx, suby, subx + subw, suby + subh);
                                CheckSubrectInTile(subrect, rect);
                                FillSolidRectAtAlignedDest(newFg, destBuf, dstStride, subrect);
                            }
                        }
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Throws StreamCorruptException when any edge lies outside the tile; e.g. an 8-pixel edge
        /// tile at x 32 (right edge 40) rejects a subrectangle at nibble x 6 with width 4, whose
        /// right edge is 42.
        /// </summary>
        private static void CheckSubrectInTile(RECT subrect, RECT tile)
        {
            if (subrect.Left < tile.Left || subrect.Top < tile.Top || subrect.Right > tile.Right || subrect.Bottom > tile.Bottom)
            {
                throw new StreamCorruptException("Hextile subrectangle exceeds tile bounds");
            }
        }

        /// <summary>
        /// Writes color into each pixel of rect, starting at rect.Top * dstStride + rect.Left * the
        /// writer's pixel size and advancing one stride per row; e.g. stride 160 with a 4-byte
        /// writer puts (16, 16) at 2560 + 64 = 2624.
        /// </summary>
        private void FillSolidRectAtAlignedDest(uint color, byte[] dstBuf, int dstStride, RECT rect)
        {
            int rectWidth = rect.Right - rect.Left, rectHeight = rect.Bottom - rect.Top;
            int dstOffset = rect.Top * dstStride + rect.Left * writer.BytesPerPixel;
            for (int j = 0; j < rectHeight; j++)
            {
                for (int i = 0; i < rectWidth; i++)
                {
                    writer.ConvertColor32ToDestination(color, dstBuf, dstOffset+ i*writer.BytesPerPixel);
                }
                dstOffset += dstStride;
            }
        }

        /// <summary>
        /// Source rows are tightly packed at the reader's pixel size; destination rows advance by
        /// dstStride. Big-endian pixels are swapped as solid colours are.
        /// </summary>
        private void CopyPixelsToAlignedDestination(BinaryReader inReader, byte[] dstBuf, int dstStride, RECT rect, bool bigEndian)
        {
            int copyWidth = rect.Right - rect.Left;
            int rectHeight = rect.Bottom - rect.Top;
            int dstOffset = rect.Top * dstStride + rect.Left * writer.BytesPerPixel;
            int srcScanLineBytes = copyWidth * reader.BytesPerPixel;
            // The tile's whole pixel block is read in one call, width times height at the reader's
            // size; e.g. an 8 x 16 tile of 2-byte pixels takes 256 bytes.
            byte[] srcDataBytes = inReader.ReadBytes(srcScanLineBytes * rectHeight);

            // If src and destination formats are the same use faster memcpy
            if (reader.BytesPerPixel == writer.BytesPerPixel && !writer.BigEndian && !bigEndian)
            {
                // Whole rows are copied unchanged, which is valid only because the sizes match and
                // neither side is big-endian.
                for (int j = 0; j < rectHeight; j++)
                {
                    Buffer.BlockCopy(srcDataBytes, j * srcScanLineBytes, dstBuf, dstOffset, srcScanLineBytes);
                    dstOffset += dstStride;
                }
            
            }
            else
            {
                // Otherwise each pixel goes through the 32-bit value: it is read at its packed
                // source offset, swapped if the source is big-endian, then laid out by the writer.
                for (int j = 0; j < rectHeight; j++)
                {
                    for (int i = 0; i < copyWidth; i++)
                    {
                        uint argb = reader.ConvertPixelFormat(reader.ConvertColorTo32(srcDataBytes, reader.BytesPerPixel * (j * copyWidth + i)), bigEndian);
                        writer.ConvertColor32ToDestination(argb, dstBuf, dstOffset + i * writer.BytesPerPixel);
                    }
                    dstOffset += dstStride;
                }
            }
        }

        /// <summary>
        /// Swaps the two bytes, e.g. 0x1234 becomes 0x3412.
        /// </summary>
        public static ushort byteSwap(ushort value)
        {
            return (ushort)((((value & 0xFF00) >> 8) | ((value & 0x00FF) << 8)));
        }
        /// <summary>
        /// Reverses all four bytes, e.g. 0x11223344 becomes 0x44332211.
        /// </summary>
        public static uint byteSwap(uint value)
        {
            return ((value & 0xFF000000) >> 24) | ((value & 0x00FF0000) >> 8) | ((value & 0x0000FF00) << 8) | ((value & 0x000000FF) << 24);
        }
    }

    /// <summary>
    /// Reads two bytes as an unsigned 16-bit value in the machine's byte order; ConvertPixelFormat
    /// swaps them when the source is big-endian.
    /// </summary>
    class HextileDecoderReader16Bit: HextileDecoderReader
    {
        public uint ConvertColorTo32(byte[] src, int index)
        {
            return BitConverter.ToUInt16(src, index);
        }

        public uint ConvertPixelFormat(uint value, bool bigEndian)
        {
            if (bigEndian)
            {
                value = HextileDecoder.byteSwap((ushort)value);
            }
            return value;
        }
        public int BytesPerPixel { get { return 2; } }
    }

    /// <summary>
    /// Assembles three bytes with the first as the lowest, e.g. 11 22 33 gives 0x332211;
    /// ConvertPixelFormat returns the value unchanged whatever the endianness.
    /// </summary>
    class HextileDecoderReader24Bit : HextileDecoderReader
    {
        public uint ConvertColorTo32(byte[] src, int index)
        {
            return (uint)(src[2 + index] << 16 | src[1 + index] << 8 | src[index]);
        }

        public uint ConvertPixelFormat(uint value, bool bigEndian)
        {           
            return value;
        }
        public int BytesPerPixel { get { return 3; } }
    }

    /// <summary>
    /// Reads four bytes as an unsigned 32-bit value in the machine's byte order, and swaps all four
    /// when the source is big-endian.
    /// </summary>
    class HextileDecoderReader32Bit: HextileDecoderReader
    {
        public uint ConvertColorTo32(byte[] src, int index)
        {
            uint value = 0;
            try
            {
                // An index that runs past the array means the data ended inside a pixel.
                value = BitConverter.ToUInt32(src, index);
            }
            catch (Exception)
            {
                throw new StreamCorruptException("Hextile data ends inside a pixel");
            }
            return value;
        }

        public uint ConvertPixelFormat(uint value, bool bigEndian)
        {
            if (bigEndian)
            {
                value = HextileDecoder.byteSwap(value);
            }
            return value;
        }
        public int BytesPerPixel { get { return 4; } }
    }

    /// <summary>
    /// Splits format into its format bits, which choose the writer class, and its flag bits, of
    /// which BigEndian sets the writer's flag; a format outside the four handled throws. The flag
    /// is only ever set here, never cleared, so a writer whose constructor sets it stays
    /// big-endian.
    /// </summary>
    class HextileDecoderWriterFactory
    {      
       public static HextileDecoderWriter Create(BitmapFormatEnum format)
        {
            HextileDecoderWriter writer = null;

            switch (format & BitmapFormatEnum.FormatMask)
            {
                case BitmapFormatEnum.RGB16Bit:
                    writer = new RGBWriter16Bit();
                    break;
                case BitmapFormatEnum.RGB24Bit:
                    writer = new RGBWriter24Bit();
                    break;
                case BitmapFormatEnum.RGB32Bit:
                    writer = new RGBWriter32Bit();
                    break;                
                case BitmapFormatEnum.RGB32BitAlphaNoneSkipFirst:
                    writer = new RGBWriter32BitAlphaNoneSkipFirst();
                    break;
                default:
                    throw new Exception("Unknown bitmap format specified");
            }

            if ((format & BitmapFormatEnum.FlagMask).HasFlag(BitmapFormatEnum.BigEndian))
            {
                writer.BigEndian = true;
            }

            return writer;
        }
    }

    /// <summary>
    /// Writes the low three bytes of the colour, lowest first; the byte order is the same whatever
    /// BigEndian holds.
    /// </summary>
    public class RGBWriter24Bit: HextileDecoderWriter
    {
        private bool bigEndian;

        public void ConvertColor32ToDestination(uint color, byte[] dstBuf, int dstOffset)
        {
            dstBuf[dstOffset] = Convert.ToByte(color & 0x000000FF);
            dstBuf[1 + dstOffset] = Convert.ToByte((color & 0x0000FF00) >> 8);
            dstBuf[2 + dstOffset] = Convert.ToByte((color & 0x00FF0000) >> 16);         
        }
        public int BytesPerPixel { get { return 3; } }
        public bool BigEndian { get { return bigEndian; } set { bigEndian = value; } }
    }

    /// <summary>
    /// Writes all four bytes, lowest first when little-endian and highest first when big-endian;
    /// e.g. 0x11223344 gives 44 33 22 11 or 11 22 33 44. Masks and shifts keep each value between 0
    /// and 255, so Convert.ToByte cannot overflow here.
    /// </summary>
    public class RGBWriter32Bit: HextileDecoderWriter
    {
        private bool bigEndian;

        public void ConvertColor32ToDestination(uint color, byte[] dstBuf, int dstOffset)
        {
            if (bigEndian)
            {
                dstBuf[dstOffset + 3] = Convert.ToByte(color & 0x000000FF);
                dstBuf[dstOffset + 2] = Convert.ToByte((color & 0x0000FF00) >> 8);
                dstBuf[dstOffset + 1] = Convert.ToByte((color & 0x00FF0000) >> 16);
                dstBuf[0 + dstOffset] = Convert.ToByte((color & 0xFF000000) >> 24);
            } else  {
                dstBuf[0 + dstOffset] = Convert.ToByte(color & 0x000000FF);
                dstBuf[dstOffset + 1] = Convert.ToByte((color & 0x0000FF00) >> 8);
                dstBuf[dstOffset + 2] = Convert.ToByte((color & 0x00FF0000) >> 16);
                dstBuf[dstOffset + 3] = Convert.ToByte((color & 0xFF000000) >> 24);
            }
        }

        public int BytesPerPixel { get { return 4; } }
        public bool BigEndian { get { return bigEndian; } set { bigEndian = value; } }
    }

    /// <summary>
    /// Writes only the low two bytes of the colour, in the order BigEndian selects; any higher bits
    /// are dropped.
    /// </summary>
    public class RGBWriter16Bit: HextileDecoderWriter
    {
        private bool bigEndian;
        public void ConvertColor32ToDestination(uint color, byte[] dstBuf, int dstOffset)
        {
            if (bigEndian)
            {
                dstBuf[dstOffset + 0] = Convert.ToByte((color & 0x0000FF00) >> 8);
                dstBuf[dstOffset + 1] = Convert.ToByte(color & 0x000000FF);
            }
            else
            {
                dstBuf[dstOffset + 0] = Convert.ToByte(color & 0x000000FF);
                dstBuf[dstOffset + 1] = Convert.ToByte((color & 0x0000FF00) >> 8);
            }
        }
        public int BytesPerPixel { get { return 2; } }
        public bool BigEndian { get { return bigEndian; } set { bigEndian = value; } }
    }

    /// <summary>
    /// Writes a zero first byte and then the three low bytes of the colour, dropping the top byte;
    /// e.g. 0x00112233 gives 00 11 22 33 when big-endian and 00 33 22 11 otherwise.
    /// </summary>
    public class RGBWriter32BitAlphaNoneSkipFirst: HextileDecoderWriter
    {
        private bool bigEndian;

        public RGBWriter32BitAlphaNoneSkipFirst()
        {
            // For now always default bigEndian to true.
            bigEndian = true;
        }

        public void ConvertColor32ToDestination(uint color, byte[] dstBuf, int dstOffset)
        {
            if (bigEndian)
            {
                dstBuf[dstOffset+0] =  0;
                dstBuf[dstOffset+1] = Convert.ToByte((color & 0x00FF0000) >> 16);
                dstBuf[dstOffset+2] = Convert.ToByte((color & 0x0000FF00) >> 8);
                dstBuf[dstOffset+3] = Convert.ToByte(color & 0x000000FF);
            }
            else
            {
                dstBuf[dstOffset + 0] = 0;
                dstBuf[dstOffset + 3] = Convert.ToByte((color & 0x00FF0000) >> 16);
                dstBuf[dstOffset + 2] = Convert.ToByte((color & 0x0000FF00) >> 8);
                dstBuf[dstOffset + 1] = Convert.ToByte(color & 0x000000FF);
            }
        }
        public int BytesPerPixel { get { return 4; } }
        public bool BigEndian { get { return bigEndian; } set { bigEndian = value; } }
    }

    /// <summary>
    /// Holds a host's platform, product and four-part version. Only PlatformId can be read from
    /// outside, while the other values can only be set, from the constructor or a derived class.
    /// </summary>
    public class HostVersionInfo
    {
        private UInt16 productId;
        private UInt16 majorVersion;
        private UInt16 minorVersion;
        private UInt16 maintenanceVersion;
        private UInt16 buildNumber;

        /// <summary>
        /// version must hold at least four elements, read as major, minor, maintenance and build; a
        /// shorter array throws IndexOutOfRangeException.
        /// </summary>
        public HostVersionInfo(UInt16 _platformId, UInt16 _productId, UInt16[] version)
        {
            this.PlatformId = _platformId;
            this.ProductId = _productId;

            this.MajorVersion = version[0];
            this.MinorVersion = version[1];
            this.MaintenanceVersion = version[2];
            this.BuildNumber = version[3];

        }

        public UInt16 PlatformId { get; protected set;}

        protected UInt16 ProductId { set { productId = value; } }

        protected UInt16 MajorVersion { set { majorVersion = value; } }

        protected UInt16 MinorVersion { set { minorVersion = value; } }

        protected UInt16  MaintenanceVersion { set { maintenanceVersion = value; } }

        protected UInt16 BuildNumber { set { buildNumber = value; } }

        /// <summary>
        /// Classifies by the high byte of PlatformId, where anything below 0xE0 counts as Windows;
        /// e.g. 0x0A05 is Windows.
        /// </summary>
        public bool IsWindows()
        {
            return ((PlatformId & 0xFF00) < 0xE000);
        }

        /// <summary>
        /// High bytes 0xE0, 0xE1 and 0xE2 count as Mac, e.g. 0xE105. The Windows and Mac tests
        /// never both hold, and a high byte of 0xE3 or above satisfies neither.
        /// </summary>
        public bool IsMac()
        {
            return (((PlatformId & 0xFF00) == 0xE000) ||
                    ((PlatformId & 0xFF00) == 0xE100) ||
                    ((PlatformId & 0xFF00) == 0xE200));
        }
    }
}
