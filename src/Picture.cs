using System;

namespace CardTable
{
    // A picture's pixels as 0xRRGGBBAA, top row first.
    internal sealed class Picture
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>
        /// Pixel (x, y) is at y * Width + x.
        /// </summary>
        public readonly uint[] Pixels;

        public Picture(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new uint[width * height];
        }

        public uint this[int x, int y]
        {
            // Reads outside the picture give 0 and writes there are dropped, so stamps and pastes
            // may hang over the edges.
            get => Inside(x, y) ? Pixels[y * Width + x] : 0u;
            set { if (Inside(x, y)) Pixels[y * Width + x] = value; }
        }

        public bool Inside(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

        // Each character of rows is one pixel: '.' leaves the pixel as it is (so several
        // Stamps can layer), any other is turned into a colour by colour, and a colour
        // of 0 leaves the pixel as it is too.
        public void Stamp(string[] rows, int left, int top, Func<char, uint> colour)
        {
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                {
                    char mark = rows[y][x];
                    if (mark == '.') continue;
                    uint paint = colour(mark);
                    if (paint != 0) this[left + x, top + y] = paint;
                }
        }

        // Draws another picture on top of this one, leaving any pixel it doesn't touch as it is.
        public void Paste(Picture other, int left, int top)
        {
            for (int y = 0; y < other.Height; y++)
                for (int x = 0; x < other.Width; x++)
                {
                    uint p = other.Pixels[y * other.Width + x];
                    // Only a value of exactly 0 is skipped; a nonzero colour with zero alpha still
                    // overwrites.
                    if (p != 0) this[left + x, top + y] = p;
                }
        }

        // The same picture turned upside down by half a turn.
        public Picture Turned()
        {
            // Reversing the pixel array turns (x, y) into (Width - 1 - x, Height - 1 - y): in a
            // 3×2 picture, (0, 0) goes to (2, 1).
            var result = new Picture(Width, Height);
            for (int i = 0; i < Pixels.Length; i++)
                result.Pixels[Pixels.Length - 1 - i] = Pixels[i];
            return result;
        }
    }
}
