/*
 * Decodes a screen-sharing command stream from a BinaryReader and turns each command into calls on
 * a PrxGraphicsDisplay. InterpretNextCommand reads a one-byte opcode and a 32-bit length, then
 * hands off to one handler per opcode; the handlers read fixed-size structures with ReadIntoStruct
 * and turn any short read into EndOfStreamException. DoEnable must come before screen data,
 * because it sets displayConfig, and RenderScreenRectangle takes its bytes per pixel from that. A
 * screen rectangle can span a start command and any number of continue commands: partialRect and
 * receiveBuffer carry the bytes across calls until the rectangle is complete and drawn. Pointer
 * shapes are cached by id so later commands can select them without resending the bitmap.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;
using Opcode = Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol.Opcode;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Decodes UMSC protocol
    /// </summary>
    public class InboundHandlerSSP2007 : InboundHandler
    {
        /// <summary>
        /// Filled by DoEnable. Its resolution bounds the clip region, and nBitsPerPixel / 8 gives
        /// the bytes per pixel used when decoding rectangles.
        /// </summary>
        private SSP2007_DISPLAY_CONFIG displayConfig;
        /// <summary>
        /// PartSize counts the bytes of the current rectangle received so far and RectSize its
        /// total. It is reset to default values once the rectangle is drawn.
        /// </summary>
        private SSP2007_SCREEN_PARTIAL_RECT_START partialRect;
        /// <summary>
        /// Holds the rectangle being assembled. DoContinuePartialScreenData treats null as "no
        /// rectangle in progress" and rejects data in that case.
        /// </summary>
        private byte[] receiveBuffer;
        private BinaryReader reader;
        private PrxGraphicsDisplay display;
        private HextileDecoder hextileDecoder;

        public InboundHandlerSSP2007(Stream s, PrxGraphicsDisplay d)
            : base()
        {
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundHandlerSSP2007 construct");
            this.reader = new BinaryReader(s);
            this.receiveBuffer = null;
            this.display = d;

            // GetBitmapFormat is called with 2, 3 and 4, the same bytes-per-pixel value that
            // RenderScreenRectangle later passes to it as Bpp.
            this.hextileDecoder = new HextileDecoder(display.GetBitmapFormat(2), display.GetBitmapFormat(3), display.GetBitmapFormat(4));
        }

        /// <summary>
        /// The return value is always UMSC, so InboundManager never sees a mode change and keeps
        /// this handler.
        /// </summary>
        public Proxy.Mono.Gui.ProxyGui.ScreenProtocol InterpretNextCommand()
        {
            Proxy.Mono.Gui.ProxyGui.ScreenProtocol r = Proxy.Mono.Gui.ProxyGui.ScreenProtocol.UMSC;
            byte opc = reader.ReadByte();
            // The header is one opcode byte followed by a little-endian 32-bit length. Only the
            // pointer-shape and metadata handlers use the length; the others read sizes fixed by
            // their structures.
            uint length = reader.ReadUInt32();


            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "InboundHandlerSSP2007.InterpretNextCommand opc = {0} (0x{1:x}) len={2}", ((Opcode)opc).ToString(), (Opcode)opc, length);
            switch ((Opcode)opc)
            {
                case Opcode.OPC_SSP2007_ENABLE:
                    DoEnable(length);
                    break;

                case Opcode.OPC_SSP2007_START_PARTIAL_SCREENDATA:
                    DoStartPartialScreenData(length);
                    break;

                case Opcode.OPC_SSP2007_CONTINUE_PARTIAL_SCREENDATA:
                    DoContinuePartialScreenData(length);
                    break;

                case Opcode.OPC_SSP2007_SETDESKTOPCLIPRGN:
                    DoSetDesktopClipRgn(length);
                    break;

                case Opcode.OPC_SSP2007_POINTER_POSITION:
                    DoPointerPosition(length);
                    break;

                case Opcode.OPC_SSP2007_POINTER_SHAPE:
                    DoPointerShape(length);
                    break;

                case Opcode.OPC_SSP2007_POINTER_SHAPE_CACHED:
                    DoPointerShapeCached(length);
                    break;

                case Opcode.OPC_SSP2007_SCREENCOMPLETE:
                    DoScreenComplete(length);
                    break;

                case Opcode.OPC_SSP2007_METADATA:
                    DoMetadata(length);
                    break;

                case Opcode.OPC_SSP2007_MOVE_RECT:
                    DoMoverect(length);
                    break;

                case Opcode.OPC_SSP2007_SUPPORTS_MULTI_MONITOR:
                    DoSupportsMultiMonitor(length);
                    break;

                case Opcode.OPC_SSP2007_SUPPORTS_MONITOR_SWITCH:
                    DoSupportsMonitorSwitch(length);
                    break;

                default:
                    // Any opcode not listed ends decoding, and InboundManager reports the
                    // exception through its InboundError event.
                    throw new StreamCorruptException(String.Format("Unsupported opcode {0}", ((Opcode)opc).ToString()));
            }
            return r;
        }

        private void DoEnable(uint length)
        {
            this.ReadIntoStruct(out this.displayConfig);
            // The buffer holds a full frame. For example, 1024x768 at 32 bits per pixel gives 768
            // * (1024 * 4) = 3,145,728 bytes.
            this.receiveBuffer = new byte[this.displayConfig.dpVertRes * (this.displayConfig.dpHorzRes * (this.displayConfig.nBitsPerPixel / 8))];
            this.display.SetGraphicsMode((int)this.displayConfig.dpHorzRes, (int)this.displayConfig.dpVertRes, (int)(this.displayConfig.nBitsPerPixel / 8));
        }

        private void DoSetDesktopClipRgn(uint length)
        {
            uint nAvail = 0;

            // The payload is a count followed by that many RECT structures, and all of them are
            // read before any check.
            nAvail = reader.ReadUInt32();

            List<RECT> rectList = new List<RECT>();

            for (int i = 0; i < nAvail; ++i)
            {
                RECT r;
                this.ReadIntoStruct(out r);
                rectList.Add(r);
            }

            // A count of zero returns after reading only the count, leaving the display's clip
            // region unchanged.
            if (nAvail < 1)
            {
                return;
            }

            List<RECT> offsetList = new List<RECT>();
            // RECT is a struct, so each Add stores a copy and reusing r2 across iterations is
            // harmless.
            RECT r2 = new RECT();
            // The first rectangle only sets the reference bounds; it is never added to offsetList.
            int minLeft = rectList[0].Left;
            int maxRight = rectList[0].Right;

            int minTop = rectList[0].Top;
            int maxBottom = rectList[0].Bottom;

            for (int i = 1; i < nAvail; ++i)
            {
                r2.Left = rectList[i].Left;
                r2.Top = rectList[i].Top;
                // For every rectangle after the first, Right and Bottom are added to Left and Top.
                // For example, {1920, 0, 1280, 1024} becomes {1920, 0, 3200, 1024}.
                r2.Right = rectList[i].Right + r2.Left;
                r2.Bottom = rectList[i].Bottom + r2.Top;

                offsetList.Add(r2);

                if (r2.Left < minLeft)
                {
                    minLeft = r2.Left;
                }
                if (r2.Right > maxRight)
                {
                    maxRight = r2.Right;
                }
                if (r2.Top < minTop)
                {
                    minTop = r2.Top;
                }
                if (r2.Bottom > maxBottom)
                {
                    maxBottom = r2.Bottom;
                }
            }

            // A later rectangle that reaches outside the first one's bounds only causes a log
            // entry; processing goes on.
            if (minLeft != rectList[0].Left || maxRight != rectList[0].Right || minTop != rectList[0].Top || maxBottom != rectList[0].Bottom)
            {
                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "ID_ONHOSTMULTIMONWARNING");
            }

            // The outer bounds come from the resolution set by DoEnable, not from the min/max
            // values computed above.
            display.SetDesktopClipRegion(new RECT(0, 0, (int)this.displayConfig.dpHorzRes, (int)this.displayConfig.dpVertRes), offsetList);
        }

        private void DoPointerShape(uint length)
        {
            SSP2007_POINTER_SHAPE ps;

            this.ReadIntoStruct(out ps);
            // A color cursor adds height * color row bytes to the mask. A mono cursor doubles the
            // mask instead. With height 32, mono row bytes 4 and color row bytes 128, the color
            // total is 128 + 4096 = 4224 and the mono total is 256.
            int expectedSize = ps.data.csHeight * ps.data.csMonoWidthBytes;

            if (ps.data.isColorCursor != 0)
            {
                expectedSize += ps.data.csHeight * ps.data.csColorWidthBytes;
            }
            else
            {
                expectedSize *= 2;
            }

            int headerSize = Marshal.SizeOf(typeof(SSP2007_POINTER_SHAPE));
            int readSize = expectedSize;

            // When the body length does not match the computed size, the declared csDataSize is
            // read instead.
            if (expectedSize != length - headerSize)
            {
                readSize = ps.data.csDataSize;
            }

            // csDataSize must match the body length exactly, unless the computed size is 65536 or
            // more.
            if ((ps.data.csDataSize + headerSize != length) && (expectedSize < 65536))
            {
                throw new EndOfStreamException();
            }

            // The amount read must fill the command exactly and never exceed the computed size, so
            // a shorter payload is accepted.
            if (readSize + headerSize != length || readSize > expectedSize)
            {
                throw new EndOfStreamException();
            }

            // The array is allocated at the full computed size, so a shorter payload leaves the
            // tail zero-filled.
            byte[] shapeData = new byte[expectedSize];

            if (readSize < expectedSize)
            {
                for (int i = readSize; i < expectedSize; i++)
                {
                    shapeData[i] = 0;
                }
            }

            var data = reader.ReadBytes(readSize);
            ValidateReadCount(data, readSize);

            Array.Copy(data, shapeData, readSize);

            // The shape is cached under its id before it is selected. DoPointerShapeCached later
            // selects the same id without receiving the bitmap again.
            CachePointerShape(ps.data.shapeID, ps.data, shapeData);
            display.SetCurrentCursor(ps.data.shapeID);
            // The third argument is whether MOUSE_CONTROL_SAME_AS_MASTER is set in the header
            // flags.
            display.MoveCursor((int)ps.hdr.PosX, (int)ps.hdr.PosY, ps.hdr.Flags.HasFlag(MOUSE_CONTROL_FLAGS.MOUSE_CONTROL_SAME_AS_MASTER));
        }

        private void DoStartPartialScreenData(uint length)
        {
            // This overwrites any rectangle still being assembled, discarding its bytes.
            this.ReadIntoStruct(out partialRect);

            if (partialRect.PartSize > partialRect.RectSize)
            {
                throw new StreamCorruptException(String.Format("Partial screen data size {0} exceeds rectangle size {1}", partialRect.PartSize, partialRect.RectSize));
            }

            receiveBuffer = new byte[partialRect.RectSize];

            if (partialRect.PartSize > 0)
            {
                // ReadBytes returns fewer bytes at end of stream, and ValidateReadCount turns that
                // into EndOfStreamException.
                var data = reader.ReadBytes((int)partialRect.PartSize);
                ValidateReadCount(data, partialRect.PartSize);
                Buffer.BlockCopy(data, 0, receiveBuffer, 0, data.Length);

                // A rectangle that arrives whole is drawn at once. The reset leaves RectSize at 0,
                // so any later continue that carries data is rejected.
                if (partialRect.PartSize == partialRect.RectSize)
                {
                    SSP2007_SCREEN_RECT rect;

                    rect.RectSize = partialRect.RectSize;
                    rect.RectInfo = partialRect.RectInfo;
                    rect.PictureType = partialRect.PictureType;
                    rect.ulBitmapID = partialRect.ulBitmapID;

                    RenderScreenRectangle(receiveBuffer, rect);
                    partialRect = new SSP2007_SCREEN_PARTIAL_RECT_START();
                }
            }
        }

        private void DoContinuePartialScreenData(uint length)
        {
            SSP2007_SCREEN_PARTIAL_RECT_CONTINUE rect;

            this.ReadIntoStruct(out rect);

            // A continue with zero bytes reads nothing more and leaves the state untouched.
            if (rect.PartSize > 0)
            {
                // The remaining room is RectSize - PartSize; the comparison before it keeps that
                // subtraction from going below zero. With RectSize 1000 and PartSize 600, a part
                // of 400 fits and completes the rectangle, while 401 throws.
                if (receiveBuffer == null || partialRect.PartSize > partialRect.RectSize || rect.PartSize > partialRect.RectSize - partialRect.PartSize)
                {
                    throw new StreamCorruptException(String.Format("Unexpected partial screen data of size {0}", rect.PartSize));
                }

                var data = reader.ReadBytes((int)rect.PartSize);
                ValidateReadCount(data, rect.PartSize);
                // New bytes are appended right after those already received, at offset PartSize.
                Buffer.BlockCopy(data, 0, receiveBuffer, (int)partialRect.PartSize, (int)rect.PartSize);

                partialRect.PartSize += rect.PartSize;
                if (partialRect.PartSize == partialRect.RectSize)
                {
                    SSP2007_SCREEN_RECT r;
                    r.RectSize = partialRect.RectSize;
                    r.RectInfo = partialRect.RectInfo;
                    r.PictureType = partialRect.PictureType;
                    r.ulBitmapID = partialRect.ulBitmapID;
                    RenderScreenRectangle(receiveBuffer, r);
                    // Clearing the buffer makes further continues fail until a new start command
                    // arrives.
                    receiveBuffer = null;
                    partialRect = new SSP2007_SCREEN_PARTIAL_RECT_START();
                }
            }
        }

        public void DoPointerPosition(uint length)
        {
            SSP2007_POINTER_POSITION pointerPosition;
            this.ReadIntoStruct(out pointerPosition);
            // The third argument is whether MOUSE_CONTROL_SAME_AS_MASTER is set, matching the
            // other cursor handlers.
            display.MoveCursor((int)pointerPosition.PosX, (int)pointerPosition.PosY, pointerPosition.Flags.HasFlag(MOUSE_CONTROL_FLAGS.MOUSE_CONTROL_SAME_AS_MASTER));
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "MOVE MOUSE: {0} {1}", pointerPosition.PosX, pointerPosition.PosY);
        }

        private void DoPointerShapeCached(uint length)
        {
            SSP2007_POINTER_SHAPE_CACHED ps;
            this.ReadIntoStruct(out ps);
            // This relies on an earlier DoPointerShape having cached shapeID.
            display.SetCurrentCursor(ps.shapeID);
            display.MoveCursor((int)ps.hdr.PosX, (int)ps.hdr.PosY, ps.hdr.Flags.HasFlag(MOUSE_CONTROL_FLAGS.MOUSE_CONTROL_SAME_AS_MASTER));
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "MOVE MOUSE: {0} {1}", (int)ps.hdr.PosX, (int)ps.hdr.PosY);
        }

        private void DoScreenComplete(uint length)
        {
            // No payload is read for this command; the frame is drawn before ScreenComplete is
            // signalled.
            display.Render();
            display.ScreenComplete();
        }

        private void DoMetadata(uint length)
        {
            SSP2007_METADATA metadata;

            this.ReadIntoStruct(out metadata);
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "METADATA: Opcode({0}), Size({1} bytes)", metadata.MetadaOpcode, metadata.DataSize);

            // Only caret metadata is parsed, and its size is taken from SSP2007_CARET_POSITION
            // rather than from length.
            if (metadata.MetadaOpcode == (uint)MetadataCode.METADATA_CARET_POSITION)
            {
                SSP2007_CARET_POSITION caretPosition;
                this.ReadIntoStruct(out caretPosition);
                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "METADATA Caret Position: {0}x{1} - {2}x{3}", caretPosition.CaretRect.Left, caretPosition.CaretRect.Top, caretPosition.CaretRect.Right, caretPosition.CaretRect.Bottom);
                display.SetCaretPosition(caretPosition.CaretRect);
            }
            else
            {
                // Other metadata is skipped, so the next command starts after this one.
                int payloadSize = (int)length - Marshal.SizeOf(typeof(SSP2007_METADATA));
                // For example, a length equal to the header size plus 12 skips 12 bytes. A length
                // smaller than the header makes the count negative, and ReadBytes throws
                // ArgumentOutOfRangeException.
                ValidateReadCount(reader.ReadBytes(payloadSize), payloadSize);
            }
        }

        private void DoMoverect(uint length)
        {
            SSP2007_MOVE_RECT rect;
            this.ReadIntoStruct(out rect);
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "MOVERECT: {0}x{1} to {2}x{3} - {4}x{5}", rect.from.X, rect.from.Y, rect.to.Left, rect.to.Top, rect.to.Right, rect.to.Bottom);
            // The move is drawn at once rather than waiting for the screen-complete command.
            display.MoveRect(rect.from, rect.to);
            display.Render();
        }

        private void DoSupportsMultiMonitor(uint length)
        {
            SSP2007_BOOLEAN_FLAG flag;

            this.ReadIntoStruct(out flag);
            // Both capability commands are only logged; no state changes.
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "SUPPORTS_MULTI_MONITOR: {0})", flag.Flag != 0);
        }

        private void DoSupportsMonitorSwitch(uint length)
        {
            SSP2007_BOOLEAN_FLAG flag;
            this.ReadIntoStruct(out flag);
            Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "SUPPORTS_MONITOR_SWITCH: {0})", flag.Flag != 0);
        }

        private void RenderScreenRectangle(byte[] rectData, SSP2007_SCREEN_RECT rect)
        {
            // A rectangle with neither flag is logged and dropped, and the display is not redrawn.
            if (!rect.PictureType.HasFlag(PICTURE_TYPE.PICTURETYPE_JPEG) &&
                !rect.PictureType.HasFlag(PICTURE_TYPE.PICTURETYPE_HEXTILE))
            {
                Debug.Log.WriteInfo(Debug.Channel.CHANNEL_USER_2, "UNKNOWN/UNSUPPORTED PICTURE TYPE: {0}", rect.PictureType);
                return;
            }

            int width = rect.RectInfo.Right - rect.RectInfo.Left;
            int height = rect.RectInfo.Bottom - rect.RectInfo.Top;

            int Bpp = (int)(displayConfig.nBitsPerPixel / 8);

            // Stride is the row size in the decoded buffer. For example, 100 pixels wide at 4
            // bytes per pixel gives 400.
            long Stride = width * Bpp;

            // JPEG is tested first, so a rectangle carrying both flags is treated as JPEG.
            if (rect.PictureType.HasFlag(PICTURE_TYPE.PICTURETYPE_JPEG))
            {
                display.SetDisplayJPEG(rectData, rect.RectInfo);
            }
            else if (rect.PictureType.HasFlag(PICTURE_TYPE.PICTURETYPE_HEXTILE))
            {
                byte[] pixels = hextileDecoder.GenerateDestinationBuffer(width, height, Bpp);

                using (MemoryStream stream = new MemoryStream(rectData))
                {
                    // This local reader hides the field, so hextile decoding reads rectData and
                    // not the network stream.
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // Decoding targets a rectangle at the origin of the local buffer, and
                        // SetDisplayBitmap then places the result at RectInfo.
                        hextileDecoder.DecodeHextiles(Bpp, reader, pixels, pixels.Length, (int)Stride, new RECT(0, 0, width, height), false);
                        display.SetDisplayBitmap(pixels, rect.RectInfo, display.GetBitmapFormat(Bpp));
                    }
                }
            }
            display.Render();
        }

        private void CachePointerShape(int cursorID, SSP2007_POINTER_SHAPE_DATA ps, byte[] shapeData)
        {
            const int bitmask32bpp = 6;

            CURSORSHAPE16 cs;
            int expectedSize = 0;
            bool isColor = (ps.isColorCursor != 0);

            // This uses the same mask sizing as DoPointerShape, while the color part is computed
            // separately.
            expectedSize = isColor ? ps.csHeight * ps.csMonoWidthBytes : ps.csHeight * 2 * ps.csMonoWidthBytes;
            var expectedColorSize = ps.csHeight * ps.csColorWidthBytes;

            // Negative dimensions return without defining the cursor.
            if (expectedSize < 0 || expectedColorSize < 0)
            {
                return;
            }
            cs.csHotX = (short)ps.csHotX;
            cs.csHotY = (short)ps.csHotY;
            cs.csWidth = (short)ps.csWidth;
            cs.csHeight = (short)ps.csHeight;
            // Color cursors take planes and bits per pixel from the color fields. Both branches
            // use the mono row bytes as the mask width.
            if (isColor)
            {
                ////Use masks in color cursor
                cs.csPlanes = ps.csColorPlanes;
                cs.csBitsPixel = ps.csColorBitsPixel;
                cs.csMaskWidthBytes = (short)ps.csMonoWidthBytes;
            }
            else
            {
                cs.csPlanes = ps.csMonoPlanes;
                cs.csBitsPixel = ps.csMonoBitsPixel;
                cs.csMaskWidthBytes = (short)ps.csMonoWidthBytes;
            }
            cs.csBits = shapeData;
            display.DefineCursor(cursorID, cs, false, bitmask32bpp);

        }


        /// <summary>
        /// The struct is read as exactly its marshalled size from the command stream and converted
        /// by Util.BufferToStruct; the parameter name rect is used for every structure type.
        /// </summary>
        private void ReadIntoStruct<T>(out T rect) where T : struct
        {
            int length = Marshal.SizeOf(typeof(T));
            var data = reader.ReadBytes(length);
            ValidateReadCount(data, length);
            rect = Util.BufferToStruct<T>(data);
        }

        private void ValidateReadCount(Byte[] readData, Int32 expectedSize)
        {
            ValidateReadCount(readData, (uint)expectedSize);
        }

        private void ValidateReadCount(Byte[] readData, uint expectedSize)
        {
            // A short read becomes EndOfStreamException. InboundManager reports it unless a stop
            // has already been requested.
            if (readData.Length != expectedSize)
            {
                throw new EndOfStreamException();
            }
        }
    }
}
