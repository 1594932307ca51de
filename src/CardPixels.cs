using System;
using System.Linq;

namespace CardTable
{
    // The card table's pictures, drawn from code so the plug-in ships no image files. Everything
    // is small pixel art meant to be scaled up with point filtering.
    internal static class CardPixels
    {
        public enum SlotMark { None, Ace, Recycle }

        private const int W = 32, H = 44;

        private const uint Cream = 0xFBF8EEFF, Ink = 0x2A2433FF, Red = 0xC62530FF, Gold = 0xF5D061FF;
        private const uint Faint = 0xFFFFFF48;

        /// <summary>
        /// Ranks 1 to 13, index 0 unused. One character a pixel, five rows high; widths differ, so
        /// the 10 can be two narrow digits side by side.
        /// </summary>
        private static readonly string[][] Ranks =
        {
            null,
            new[] { ".#.", "#.#", "###", "#.#", "#.#" },
            new[] { "##.", "..#", ".#.", "#..", "###" },
            new[] { "##.", "..#", ".#.", "..#", "##." },
            new[] { "#.#", "#.#", "###", "..#", "..#" },
            new[] { "###", "#..", "##.", "..#", "##." },
            new[] { ".##", "#..", "##.", "#.#", ".#." },
            new[] { "###", "..#", ".#.", ".#.", ".#." },
            new[] { ".#.", "#.#", ".#.", "#.#", ".#." },
            new[] { ".#.", "#.#", ".##", "..#", "##." },
            new[] { "#.###", "#.#.#", "#.#.#", "#.#.#", "#.###" },
            new[] { "..#", "..#", "..#", "#.#", ".#." },
            new[] { ".#.", "#.#", "#.#", "##.", ".##" },
            new[] { "#.#", "#.#", "##.", "#.#", "#.#" },
        };

        // Clubs, diamonds, hearts, spades, in Cards.Suit's order; 7 x 7 each.
        private static readonly string[][] Suits =
        {
            new[] { "..###..", ".#####.", "..###..", "##.#.##", "#######", "##.#.##", "..###.." },
            new[] { "...#...", "..###..", ".#####.", "#######", ".#####.", "..###..", "...#..." },
            new[] { ".##.##.", "#######", "#######", "#######", ".#####.", "..###..", "...#..." },
            new[] { "...#...", "..###..", ".#####.", "#######", "##.#.##", "...#...", "..###.." },
        };

        public static Picture Face(int card)
        {
            uint ink = Cards.IsRed(card) ? Red : Ink;
            string[] rank = Ranks[Cards.Rank(card)];
            string[] suit = Suits[Cards.Suit(card)];
            Picture face = Rounded(W, H, 2, (x, y, d) => d == 0 ? Ink : Cream);
            // Court cards get a gold panel round the pip, so they stand apart from the numbers
            // even before the letter is read. It keeps clear of both corners.
            if (Cards.Rank(card) > 10)
                face.Paste(Rounded(26, 24, 1, (x, y, d) => d == 0 ? Gold : 0xFBEFCCFFu), 3, 10);

            // The corner sits in the top 13 rows and left 18 columns, all that shows of a card
            // covered in a column or a fan. Rank and suit side by side keep even a squeezed
            // column's seven rows showing the rank.
            var corner = new Picture(W, H);
            corner.Stamp(rank, 2, 2, _ => ink);
            corner.Stamp(suit, 3 + rank[0].Length, 2, _ => ink);
            face.Paste(corner, 0, 0);
            // The same corner upside down at the bottom right, as on a printed card.
            face.Paste(corner.Turned(), 0, 0);
            face.Stamp(Big(suit), 9, 15, _ => ink);
            return face;
        }

        public static Picture Back() => Rounded(W, H, 2, (x, y, d) =>
            d == 0 ? Ink : d == 2 ? Cream
            // Two crossing sets of diagonals four pixels apart, inside a cream frame.
            : d > 2 && ((x + y) % 4 == 1 || (x - y + 64) % 4 == 1) ? 0x4D74C4FFu : 0x2B4C94FFu);

        // Fully clear inside, so it can lie over a card or an empty slot.
        public static Picture Glow() => Rounded(W, H, 2, (x, y, d) => d < 2 ? Gold : 0u);

        public static Picture Slot(SlotMark mark)
        {
            // A slight shade inside the outline marks the place without looking like a card.
            Picture slot = Rounded(W, H, 2, (x, y, d) => d == 0 ? Faint : 0x00000020);
            if (mark == SlotMark.Ace) slot.Stamp(Big(Ranks[1]), 13, 17, _ => Faint);
            if (mark == SlotMark.Recycle)
            {
                // A ring two pixels thick with its top-right quarter open, and an arrowhead at
                // the top end pointing on clockwise: the waste turning back into the stock.
                for (int y = -6; y <= 6; y++)
                    for (int x = -6; x <= 6; x++)
                    {
                        double r = Math.Sqrt(x * x + y * y);
                        if (r >= 3.5 && r <= 5.6 && !(x > 0 && y < 0)) slot[16 + x, 22 + y] = Faint;
                    }
                slot.Stamp(new[] { "#..", "##.", "###", "###", "##.", "#.." }, 17, 15, _ => Faint);
            }
            return slot;
        }

        public static Picture Suit(int s)
        {
            var picture = new Picture(7, 7);
            picture.Stamp(Suits[s], 0, 0, _ => Cards.IsRed(Cards.Make(s, 1)) ? Red : Ink);
            return picture;
        }

        public static Picture Table(int width, int height, int rim)
        {
            double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
            // The corner radius is a little more than the rim, so the felt's corners come out
            // rounded too rather than square inside round wood.
            return Rounded(width, height, rim + 3, (x, y, d) =>
            {
                if (d < rim)
                    // Dark at both edges of the rim, so it reads as a raised frame with the felt
                    // sunk inside it, and streaked in between like grain.
                    return Shade(0x7A4B2AFF, d == 0 || d == rim - 1 ? 0.7 : 1 - 0.06 * ((y + x / 9) % 3));
                // A fixed speckle for the felt's nap: the same every time, so nothing flickers.
                int nap = (x * 7 + y * 13 + (x * y) % 5) % 3;
                double dx = (x - cx) / cx, dy = (y - cy) / cy;
                // Darker towards the edges, and one pixel of shadow under the rim.
                double f = 1 - 0.11 * (dx * dx + dy * dy) - 0.03 * nap - (d == rim ? 0.2 : 0);
                return Shade(0x2F8048FF, f);
            });
        }

        public static Picture FishTable(int width, int height, int rim, int pondX, int pondY,
            int pondRX, int pondRY)
        {
            Picture table = Table(width, height, rim);
            for (int y = pondY - pondRY; y <= pondY + pondRY; y++)
                for (int x = pondX - pondRX; x <= pondX + pondRX; x++)
                {
                    // Half a pixel more radius, so the ellipse has no lone pixel at each extreme.
                    double dx = (x - pondX) / (pondRX + 0.5), dy = (y - pondY) / (pondRY + 0.5);
                    double e = Math.Sqrt(dx * dx + dy * dy);
                    if (e > 1) continue;
                    // A pale shore, water deepening to the middle, and a few faint ripple rings
                    // broken up so they look like ripples rather than targets.
                    uint water = e > 0.94 ? 0x9CC8D8FF
                        : Shade(0x2C86A6FF, 1.1 - 0.25 * (1 - e));
                    if (e < 0.9 && (int)(e * 40) % 9 == 0 && (x + y / 2) % 7 < 4) water = Shade(water, 1.3);
                    table[x, y] = water;
                }
            return table;
        }

        // 9 x 12: the seat rows and your own corner have room for a few side by side.
        public static Picture BookTile(int rank)
        {
            string[] glyph = Ranks[rank];
            Picture tile = Rounded(9, 12, 1, (x, y, d) => d == 0 ? Ink : Cream);
            tile.Stamp(glyph, (9 - glyph[0].Length) / 2, 4, _ => Ink);
            return tile;
        }

        // A disc, being a rounded square with corners as big as they can be, dark enough for the
        // white count drawn over it.
        public static Picture Badge(int size)
            => Rounded(size, size, size / 2, (x, y, d) => d == 0 ? 0xF3E3C8FF : 0x9A1E26FF);

        /// <summary>
        /// A width x height picture whose corners are cut round with radius r. paint gets each
        /// pixel inside with its depth: 0 on the outermost ring, 1 on the next, and so on.
        /// </summary>
        private static Picture Rounded(int width, int height, int r, Func<int, int, int, uint> paint)
        {
            var picture = new Picture(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int dx = Math.Min(x, width - 1 - x), dy = Math.Min(y, height - 1 - y);
                    int d = Math.Min(dx, dy);
                    // In a corner the depth is how far inside the circle centred r pixels in
                    // from both edges, so (1, 1) is on the edge of a radius 2 corner and (0, 0)
                    // and (1, 0) are outside it.
                    if (dx < r && dy < r)
                        d = (int)Math.Floor(r - Math.Sqrt((r - dx) * (r - dx) + (r - dy) * (r - dy)));
                    if (d >= 0) picture[x, y] = paint(x, y, d);
                }
            return picture;
        }

        // Scales a colour's red, green and blue by f, keeping its alpha.
        private static uint Shade(uint c, double f)
        {
            uint Part(int shift) => (uint)Math.Clamp((int)(((c >> shift) & 0xFF) * f), 0, 255) << shift;
            return Part(24) | Part(16) | Part(8) | (c & 0xFF);
        }

        // Every character doubled both ways, for the big pip in the middle of a face.
        private static string[] Big(string[] rows) => rows
            .Select(row => string.Concat(row.Select(c => new string(c, 2))))
            .SelectMany(row => new[] { row, row }).ToArray();
    }
}
