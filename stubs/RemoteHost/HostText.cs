// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;
using System.Linq;

namespace RemoteHost
{
    /// <summary>
    /// The screen of a host whose console stays in DOS text mode, as 001's InboundHandlerDOS reads
    /// it: TEXTMODE 80x25, ROWDATA for each row (a character and an attribute per column), CURSORPOS
    /// after the clock and EOS; then, once a second, the rows that changed, CURSORPOS and EOS. The
    /// screen is light grey on blue (attribute 0x17) and holds the host's name in white (0x1F) on
    /// row 1 and the clock on row 3, from column 2.
    /// </summary>
    partial class HostScreen
    {
        const byte RowData = 0x00, EndOfScreen = 0x03, CursorPosition = 0x80, SetTextMode = 0xF0;
        const byte Columns = 80, Rows = 25, Screen = 0x17, Name = 0x1F;
        byte[][] textShown;

        /// <summary>
        /// The host's console stays in DOS text mode instead of switching to SSP2007.
        /// </summary>
        public bool TextMode { get; set; }

        void SendText(DateTime time)
        {
            Send(w =>
            {
                string clock = "TIME " + time.ToString("HH:mm:ss");
                byte[][] rows = Enumerable.Range(0, Rows).Select(r => TextRow(r == 1 ? HostName : r == 3 ? clock : "", r == 1 ? Name : Screen)).ToArray();
                int[] changed = Enumerable.Range(0, Rows).Where(r => textShown == null || !rows[r].SequenceEqual(textShown[r])).ToArray();
                if (changed.Length == 0)
                {
                    return false;
                }
                if (textShown == null)
                {
                    HostServer.Print("sending console text mode 3, {0}x{1}", Columns, Rows);
                    w.Write(new byte[] { SetTextMode, 3, Columns, Rows, 0 });
                }
                foreach (int row in changed)
                {
                    w.Write(RowData);
                    w.Write((byte)row);
                    w.Write(rows[row]);
                }
                w.Write(new byte[] { CursorPosition, (byte)(2 + clock.Length), 3, EndOfScreen });
                HostServer.Print("sending rows {0}, the cursor at ({1},3); EOS", string.Join(", ", changed), 2 + clock.Length);
                textShown = rows;
                return true;
            });
        }

        static byte[] TextRow(string text, byte attribute)
        {
            var row = new byte[2 * Columns];
            for (int column = 0; column < Columns; column++)
            {
                bool inText = column >= 2 && column - 2 < text.Length;
                row[2 * column] = inText ? (byte)text[column - 2] : (byte)' ';
                row[2 * column + 1] = inText ? attribute : Screen;
            }
            return row;
        }
    }
}
