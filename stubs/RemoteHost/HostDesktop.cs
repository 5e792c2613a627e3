// Part of the stand-in for the gateway and the remote host (README, "Stand-ins").
using System;

namespace RemoteHost
{
    /// <summary>
    /// The host's own desktop: two 320x200 monitors side by side in one frame buffer of 32-bit
    /// pixels, 0x00RRGGBB. It holds a window, a picture, a disc, the host's name and a clock.
    /// </summary>
    public class HostDesktop
    {
        public const int MonitorWidth = 320, Width = 2 * MonitorWidth, Height = 200;

        /// <summary>
        /// The picture, a gradient on the second monitor.
        /// </summary>
        public const int PictureLeft = 344, PictureTop = 130, PictureWidth = 64, PictureHeight = 48;

        // A 3x5 font: five rows of three bits, the top row in the high bits.
        const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-:. ";
        static readonly int[] Glyphs =
        {
            0b111_101_101_101_111, 0b010_110_010_010_111, 0b111_001_111_100_111, 0b111_001_111_001_111, 0b101_101_111_001_001,
            0b111_100_111_001_111, 0b111_100_111_101_111, 0b111_001_001_001_001, 0b111_101_111_101_111, 0b111_101_111_001_111,
            0b010_101_111_101_101, 0b110_101_110_101_110, 0b011_100_100_100_011, 0b110_101_101_101_110, 0b111_100_110_100_111,
            0b111_100_110_100_100, 0b011_100_101_101_011, 0b101_101_111_101_101, 0b111_010_010_010_111, 0b001_001_001_101_010,
            0b101_101_110_101_101, 0b100_100_100_100_111, 0b101_111_111_101_101, 0b110_101_101_101_101, 0b010_101_101_101_010,
            0b110_101_110_100_100, 0b010_101_101_110_011, 0b110_101_110_101_101, 0b011_100_010_001_110, 0b111_010_010_010_010,
            0b101_101_101_101_111, 0b101_101_101_101_010, 0b101_101_111_111_101, 0b101_101_010_101_101, 0b101_101_010_010_010,
            0b111_001_010_100_111, 0b000_000_111_000_000, 0b000_010_000_010_000, 0b000_000_000_000_010, 0
        };

        public readonly uint[] Pixels = new uint[Width * Height];
        readonly string name;

        public HostDesktop(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Draws the whole desktop; from one second to the next only the clock changes.
        /// </summary>
        public void Draw(DateTime now)
        {
            Fill(0, 0, MonitorWidth, Height, 0x1E3A5F);
            Fill(MonitorWidth, 0, MonitorWidth, Height, 0x2F5F4F);
            Fill(20, 20, 180, 120, 0xF0F0F0);
            Fill(20, 20, 180, 14, 0x3A6EA5);
            Text(24, 25, 1, "NOTES.TXT", 0xFFFFFF);
            for (int line = 0; line < 7; line++)
            {
                Fill(28, 42 + 12 * line, 40 + 37 * line % 140, 5, 0x707070);
            }
            for (int y = 0; y < PictureHeight; y++)
            {
                for (int x = 0; x < PictureWidth; x++)
                {
                    Pixels[(PictureTop + y) * Width + PictureLeft + x] = (uint)((x * 4) << 16 | (y * 5) << 8 | (x + y) * 2);
                }
            }
            Disc(540, 140, 40, 0xFF8C00);
            Text(MonitorWidth + 16, 16, 4, name, 0xFFFFFF);
            Fill(0, 184, MonitorWidth, 16, 0xC0C0C0);
            Fill(2, 186, 40, 12, 0x2E8B57);
            Text(250, 187, 2, now.ToString("HH:mm:ss"), 0x000000);
        }

        void Fill(int x, int y, int width, int height, uint colour)
        {
            for (int j = Math.Max(y, 0); j < Math.Min(y + height, Height); j++)
            {
                for (int i = Math.Max(x, 0); i < Math.Min(x + width, Width); i++)
                {
                    Pixels[j * Width + i] = colour;
                }
            }
        }

        void Disc(int centreX, int centreY, int radius, uint colour)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                int half = (int)Math.Sqrt(radius * radius - dy * dy);
                Fill(centreX - half, centreY + dy, 2 * half + 1, 1, colour);
            }
        }

        /// <summary>
        /// A character the font lacks is drawn as a block.
        /// </summary>
        void Text(int x, int y, int scale, string text, uint colour)
        {
            foreach (char c in text.ToUpperInvariant())
            {
                int index = Chars.IndexOf(c);
                int glyph = index < 0 ? 0x7FFF : Glyphs[index];
                for (int bit = 0; bit < 15; bit++)
                {
                    if ((glyph >> (14 - bit) & 1) != 0)
                    {
                        Fill(x + bit % 3 * scale, y + bit / 3 * scale, scale, scale, colour);
                    }
                }
                x += 4 * scale;
            }
        }
    }
}
