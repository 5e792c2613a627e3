/*
 * Defines fixed-layout records for a text-mode screen stream: a character and attribute cell pair,
 * a four-byte text-mode header, and a row record. The header reads its bytes in order: mode,
 * columns, rows, mono. The row record needs a column count before it can read anything.
 */
using System.IO;


namespace Proxy.Mono.ClientSDK.PrxRC.DOSProtocol
{
    public struct CHARATTR
    {
        public byte ch;
        public byte attr;
    }

    public struct DOS_TEXTMODE
    {
        public byte mode;
        public byte ncols;
        public byte nrows;
        public byte mono;

        public void Deserialize(BinaryReader br)
        {
            this.mode = br.ReadByte();
            this.ncols = br.ReadByte();
            this.nrows = br.ReadByte();
            this.mono = br.ReadByte();
        }
    }

    struct DOS_ROWDATA
    {
        public byte row;
        public byte[] data;
        private int numberOfColumns;

        /// <summary>
        /// The column count must be supplied here, because Deserialize uses it to decide how many
        /// payload bytes belong to the row.
        /// </summary>
        public DOS_ROWDATA(int columns)
        {
            this.numberOfColumns = columns;

            row = 0;
            data = null;
        }

        public void Deserialize(BinaryReader br)
        {
            this.row = br.ReadByte();
            // Each column takes two bytes, character then attribute, so 80 columns read 160 bytes;
            // ReadBytes returns fewer at end of stream, which the check turns into an exception.
            this.data = br.ReadBytes(numberOfColumns * 2);
            if (data.Length < numberOfColumns * 2)
                throw new EndOfStreamException("DOS_ROWDATA Deserialize: got EOF.");
        }
    }
}
