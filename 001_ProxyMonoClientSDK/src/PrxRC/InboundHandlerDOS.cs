/*
 * Interprets the DOS console screen stream one command at a time: each call reads an opcode byte,
 * consumes that command's operands and applies it to a text screen on the display. The text screen
 * exists only after a text-mode or graphics-mode command. Before that, screen commands still read
 * their operands so the stream stays aligned, but draw nothing. The return value tells the caller
 * which screen protocol should read the next command, and it changes only on an OS mode command.
 * Malformed or unsupported input throws, mostly as StreamCorruptException.
 */
using System;
using System.IO;
using Proxy.Mono.Gui.ProxyGui;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class InboundHandlerDOS : InboundHandler
    {
        private const ulong LogMask = 0x800000;

        private BinaryReader reader;
        private PrxGraphicsDisplay display;
        private TextHostScreen textScreen;
        /// <summary>
        /// The last text mode received; its column count sizes each row-data record.
        /// </summary>
        private DOSProtocol.DOS_TEXTMODE textMode;

        public InboundHandlerDOS(Stream _inStream, PrxGraphicsDisplay _display)
        {
            Debug.Log.WriteInfo(LogMask, "InboundHandlerDOS construct");
            reader = new BinaryReader(_inStream);
            display = _display;
            textScreen = null;
        }

        /// <summary>
        /// Returns DOS unless an OS mode command switches to Windows or to the simplified screen
        /// protocol (UMSC).
        /// </summary>
        public ScreenProtocol InterpretNextCommand()
        {
            HostDef.Cmd opcode;            
            ScreenProtocol nextDisplayProtocol = ScreenProtocol.DOS;

            opcode = (HostDef.Cmd)(reader.ReadByte());
            
            Debug.Log.WriteInfo(LogMask, "InboundHandlerDOS.InterpretNextCommand: opcode = {0} [{1:x}]", opcode.ToString(), opcode);

            switch (opcode)
            {
                case HostDef.Cmd.CMD_ROWDATA:
                    // Row data that arrives while the column count is zero has nothing to size it
                    // by, so it is rejected rather than guessed.
                    if (textMode.ncols == 0) 
                    {
                        throw new StreamCorruptException("InboundHandlerDOS.InterpretNextCommand: Row data has zero column count");
                    }

                    // Each record carries one row of ncols cells, which is drawn across the
                    // screen's full width.
                    var rowData = new DOSProtocol.DOS_ROWDATA(textMode.ncols);
                    rowData.Deserialize(reader);
                    if (textScreen != null)
                    {
                        textScreen.PutRow(rowData.row, rowData.data, 0, textScreen.Columns);
                    }
                    break;

                case HostDef.Cmd.CMD_SCROLLUP:
                    {
                        // Scroll counts are single bytes, from 0 to 255 lines.
                        UInt32 lines = reader.ReadByte();
                        if (textScreen != null)
                        {
                            textScreen.ScrollUp(lines);
                        }
                    }
                    break;

                case HostDef.Cmd.CMD_SCROLLDOWN:
                    {
                        UInt32 lines = reader.ReadByte();
                        if (textScreen != null)
                        {
                            textScreen.ScrollDown(lines);
                        }
                    }
                    break;

                case HostDef.Cmd.CMD_EOS:
                    if (textScreen != null)
                    {
                        textScreen.EndOfScreen();
                    }
                    break;

                case HostDef.Cmd.CMD_CURSORPOS:
                    {
                        byte x = reader.ReadByte();
                        byte y = reader.ReadByte();
                        if (textScreen != null)
                        {
                            textScreen.PutCursorPosition(x, y);
                        }
                    }
                    break;

                case HostDef.Cmd.CMD_CURSORMODE:
                    {
                        UInt16 cursorMode = reader.ReadUInt16();
                        if (textScreen != null)
                        {
                            textScreen.PutCursorMode(cursorMode);
                        }
                    }
                    break;

                case HostDef.Cmd.CMD_PAL_START:
                    // Palette entries are a flags byte followed by four bytes, repeated until a
                    // flags byte has 0x80 set; that final flags byte has no value after it. E.g.
                    // 00, four bytes, then 80 consumes six bytes.
                    var flags = reader.ReadByte();

                    while ((flags & 0x80) == 0)  // continue until FLAG_LAST bit is set
                    {
                        reader.ReadBytes(4);  // skip hiDef4 value for now 
                        flags = reader.ReadByte();
                    }
                    break;                

                case HostDef.Cmd.CMD_BLOCKDATA:
                case HostDef.Cmd.CMD_BLOCKDATACGA:                    
                case HostDef.Cmd.CMD_BLOCKDATA256:
                    // Block data is not drawn. The payload length is the 16-bit value, in the
                    // machine's byte order, at bytes 2 and 3 of a four-byte header, and that many
                    // bytes are skipped in reads of at most four; e.g. length 10 reads 4, 4 and 2,
                    // and length 0 reads nothing more.
                    var length = BitConverter.ToUInt16(reader.ReadBytes(4), 2);
                    for (; length != 0; length -= Math.Min(length, (ushort)4))
                    {
                        reader.ReadBytes(Math.Min(length, (ushort)4));
                    }
                    break;

                case HostDef.Cmd.CMD_EXEC_ACK:
                    throw new StreamCorruptException("InboundHandlerDOS.InterpretNextCommand: CMD_EXEC_ACK not supported");

                case HostDef.Cmd.CMD_EXEC_DONE:
                    throw new StreamCorruptException("InboundHandlerDOS.InterpretNextCommand: CMD_EXEC_DONE not supported");

                case HostDef.Cmd.CMD_TEXTMODE:
                    textMode = new DOSProtocol.DOS_TEXTMODE();
                    textMode.Deserialize(reader);

                    // Columns and rows must each be positive and within the protocol maxima before
                    // a screen is built from them.
                    if ((textMode.ncols <= 0) || (textMode.ncols > DOSProtocol.Const.MAX_TEXTSCREEN_WIDTH) || (textMode.nrows <= 0) || (textMode.nrows > DOSProtocol.Const.MAX_TEXTSCREEN_HEIGHT))
                    {
                        throw new StreamCorruptException(String.Format("Text mode invalid columns or rows: ncols={0} nrows={1}", textMode.ncols, textMode.nrows));
                    }
                    // A new text mode replaces the screen, so later commands draw into the new
                    // dimensions.
                    textScreen = new TextHostScreen(display, textMode.mode, textMode.ncols, textMode.nrows);
                    break;

                case HostDef.Cmd.CMD_GRAPHICSMODE:
                    // Graphics content is not rendered; instead an 80 x 25 text screen is shown
                    // with a notice and ended at once.
                    reader.ReadBytes(7);  // skip screen mode and dimensions for now
                    textScreen = new TextHostScreen(display, 3, 80, 25);
                    Debug.Log.WriteDebug(LogMask, "InboundHandlerDOS.InterpretNextCommand: setting DOS GRAPHICS SCREEN");
                    textScreen.PutMessage(0, 0, 15, "The Host screen is currently in a graphics mode.");
                    textScreen.EndOfScreen();
                    break;

                case HostDef.Cmd.CMD_OSMODE:
                    HostDef.OSMode os_mode;

                    os_mode = (HostDef.OSMode)reader.ReadByte();

                    // DOS leaves the protocol unchanged, Windows and SSP2007 switch it, and any
                    // other value throws.
                    if (os_mode == HostDef.OSMode.OS_DOS)
                    {
                        Debug.Log.WriteInfo(LogMask, "InboundHandlerDOS.InterpretNextCommand: Got CMD_OSMODE = OS_DOS\n");
                    }
                    else if (os_mode == HostDef.OSMode.OS_WINDOWS)
                    {
                        Debug.Log.WriteInfo(LogMask, "InboundHandlerDOS.InterpretNextCommand: Got CMD_OSMODE = OS_WINDOWS - switching to Windows mode\n");
                        nextDisplayProtocol = ScreenProtocol.Windows;
                    }
                    else if (os_mode == HostDef.OSMode.OS_SSP2007)
                    {
                        Debug.Log.WriteInfo(LogMask, "InboundHandlerDOS.InterpretNextCommand: Got CMD_OSMODE = OS_SSP2007 - switching to Simplified Screen Protocol mode\n");
                        nextDisplayProtocol = ScreenProtocol.UMSC;
                    } else
                    {
                        throw new Transport.PrxNetClient.UnsupportedScreenDataProtocolError(); 
                    }
                    break;

                default:
                    // An opcode not listed ends decoding, since its operand length is unknown and
                    // the stream could not be realigned.
                    throw new StreamCorruptException(String.Format("Console protocol: unknown opcode {0:x} not supported!\n", opcode));
            }

            return nextDisplayProtocol;
        }
    }
}
