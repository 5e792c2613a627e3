/*
 * Keeps a row-major grid of character and attribute cells for a text-mode screen and feeds it to a
 * graphics display. The constructor sizes the grid and switches the display to text mode. Row
 * writes, scrolls and messages all pass through SetRow, which clips them to the grid. EndOfScreen
 * logs the grid as text, then hands the whole array to the display, renders and signals that the
 * screen is complete.
 */
using System;
using System.Diagnostics;
using Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    class TextHostScreen
    {
        private uint totalColumns;
        private uint totalRows;
        private uint cursorHeight;
        private PrxGraphicsDisplay display;

        private CHARATTR[] screenData;
        private bool[] dirtyWorkRows;

        public TextHostScreen(PrxGraphicsDisplay display, byte mode, byte cols, byte rows)
        {
            this.totalColumns = cols;
            this.totalRows = rows;
            this.display = display;

            // ModeToHeight subtracts the second byte from the low byte with a floor of 1; because
            // mode is a byte, its shifted part is zero, so mode 7 gives 7 and mode 0 gives 1.
            this.cursorHeight = ModeToHeight(mode);

            // A cell sits at row * totalColumns + column, so 25 rows by 80 columns make 2000
            // cells.
            this.screenData = new CHARATTR[this.totalRows * this.totalColumns];
            this.dirtyWorkRows = new bool[this.totalRows];

            this.display.SetTextMode(rows, cols);
        }

        public void PutRow(uint row, byte[] data, uint firstColumn, uint count)
        {
            SetRow(row, data, firstColumn, count);
        }

        public uint Columns
        {
            get
            {
                return this.totalColumns;
            }
        }

        /// <summary>
        /// Each cell is logged as its character followed by its attribute in two hex digits, with a
        /// zero character shown as '.', and each row ends with a newline. The display then receives
        /// data, renders and is told the screen is complete, in that order.
        /// </summary>
        public void EndOfScreen()
        {
            string screenString = "";
            for (int row = 0; row < this.totalRows; ++row)
            {
                for (int col = 0; col < this.totalColumns; ++col)
                {
                    char pixel = (char)this.screenData[(row * this.totalColumns) + col].ch;
                    byte attr = this.screenData[(row * this.totalColumns) + col].attr;
                    if (pixel == 0)
                    {
                        pixel = '.';
                    }
                    screenString += String.Format("{0}[{1:x2}]", pixel, attr);
                }
                screenString += "\n";
            }
            Debug.Log.WriteInfo(0x800000UL, "{0}", screenString);

            display.SetTextScreenData(this.screenData);
            display.Render();
            display.ScreenComplete();
        }

        /// <summary>
        /// Copies the row below into this row; on the last row GetRow returns null, and SetRow then
        /// leaves the row unchanged.
        /// </summary>
        public void ScrollUp(uint row)
        {
            byte[] fromRow = GetRow(row + 1);
            SetRow(row, fromRow, 0, this.totalColumns);
        }

        public void ScrollDown(uint row)
        {
            // For row 0, row - 1 wraps to 4294967295 as a uint, which GetRow rejects, so the top
            // row is not changed.
            byte[] fromRow = GetRow(row - 1);
            SetRow(row, fromRow, 0, this.totalColumns);
        }

        public void PutCursorPosition(byte x, byte y)
        {
        }

        public void PutCursorMode(ushort attr)
        {
        }


        /// <summary>
        /// The text is cut to 80 characters, and each character is cast to a byte, so only its low
        /// 8 bits survive; SetRow then clips the text further to the grid width.
        /// </summary>
        public void PutMessage(uint row, uint col, byte attr, string s)
        {
            uint n = (uint)Math.Min(80, s.Length);
            byte[] b = new byte[80 * 2];
            for (int i = 0; i < n; ++i)
            {
                b[i * 2] = (byte)s[i];
                b[i * 2 + 1] = attr;
            }
            PutRow(row, b, col, n);
        }


        private uint ModeToHeight(byte mode)
        {
            return (uint)Math.Max(1, ((mode & 0xff) - ((mode >> 8) & 0xff)));
        }


        /// <summary>
        /// The data holds two bytes per cell while count is in cells; a null buffer, a row past the
        /// end or a start column past the end is ignored without error.
        /// </summary>
        private void SetRow(uint row, byte[] data, uint firstColumn, uint count)
        {
            if (data == null)
                return;

            if (row >= this.totalRows || firstColumn >= this.totalColumns)
                return;

            // Clips the write to the end of the row, so with 80 columns, a first column of 70 and
            // a count of 20, only 10 cells are written.
            if (count > this.totalColumns - firstColumn)
                count = this.totalColumns - firstColumn;

            CHARATTR charAttr = new CHARATTR();
            UInt32 index = row * this.totalColumns + firstColumn;
            // Stops after count cells or at the last complete byte pair in the data, whichever
            // comes first.
            for (int i = 0; i < count * 2 && i + 1 < data.Length; i += 2)
            {
                charAttr.ch = data[i];
                charAttr.attr = data[i + 1];
                this.screenData[index++] = charAttr;
            }
            this.dirtyWorkRows[row] = true;
        }


        /// <summary>
        /// Returns a new array in the same two-bytes-per-cell layout that SetRow reads, or null for
        /// a row past the end.
        /// </summary>
        private byte[] GetRow(uint row)
        {
            if (row >= this.totalRows)
                return null;

            byte[] r = new byte[this.totalColumns * 2];
            uint start = row * this.totalColumns;
            for (int i = 0; i < this.totalColumns; ++i)
            {
                r[i * 2] = this.screenData[start + i].ch;
                r[i * 2 + 1] = this.screenData[start + i].attr;
            }
            return r;
        }
    }
}
