/*
 * Draws every card-table image as a Picture through CardPixels, then converts each into a
 * point-filtered, clamped Unity texture held in a field. Make is the single conversion path: it
 * flips rows, unpacks pixels and records each texture in _all, so one Destroy call frees them all.
 * FishTable and Badge take their geometry from GoFishBoard's constants, and the table textures use
 * the size given to the constructor.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CardTable
{
    // Textures built out of code, all marked hide-flags so scene loads never destroy them.
    internal sealed class CardArt
    {
        public readonly Texture2D[] Faces = new Texture2D[52];
        public readonly Texture2D[] Suits = new Texture2D[4];
        public readonly Texture2D Back;
        public readonly Texture2D Slot;
        public readonly Texture2D AceSlot;
        public readonly Texture2D RecycleSlot;
        public readonly Texture2D Glow;
        public readonly Texture2D Table;
        public readonly Texture2D Pixel;
        public readonly Texture2D FishTable;
        public readonly Texture2D Badge;
        /// <summary>
        /// Filled only at indices 1 to 13 by the constructor, so index 0 stays null and callers
        /// index by k directly.
        /// </summary>
        public readonly Texture2D[] BookTiles = new Texture2D[14];

        /// <summary>
        /// Every texture Make creates, in creation order; this is the list Destroy walks.
        /// </summary>
        private readonly List<Texture2D> _all = new List<Texture2D>();

        public CardArt(int tableWidth, int tableHeight, int rim)
        {
            for (int i = 0; i < 52; i++) Faces[i] = Make(CardPixels.Face(i));
            for (int s = 0; s < 4; s++) Suits[s] = Make(CardPixels.Suit(s));
            Back = Make(CardPixels.Back());
            Slot = Make(CardPixels.Slot(CardPixels.SlotMark.None));
            AceSlot = Make(CardPixels.Slot(CardPixels.SlotMark.Ace));
            RecycleSlot = Make(CardPixels.Slot(CardPixels.SlotMark.Recycle));
            Glow = Make(CardPixels.Glow());
            Table = Make(CardPixels.Table(tableWidth, tableHeight, rim));
            Picture pixel = new Picture(1, 1);
            // One opaque white pixel: 0xFFFFFFFF unpacks to 255 in every channel.
            pixel[0, 0] = 0xFFFFFFFF;
            Pixel = Make(pixel);
            FishTable = Make(CardPixels.FishTable(tableWidth, tableHeight, rim,
                GoFishBoard.PondX, GoFishBoard.PondY, GoFishBoard.PondRX, GoFishBoard.PondRY));
            for (int k = 1; k <= 13; k++) BookTiles[k] = Make(CardPixels.BookTile(k));
            Badge = Make(CardPixels.Badge(GoFishBoard.BadgeSize));
        }

        private Texture2D Make(Picture picture)
        {
            var texture = new Texture2D(picture.Width, picture.Height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            var colors = new Color32[picture.Width * picture.Height];
            // Picture stores the top row first, Unity's texture origin is the bottom one.
            for (int y = 0; y < picture.Height; y++)
                for (int x = 0; x < picture.Width; x++)
                {
                    // With Height 4, source row y 0 lands in colour row 3 and y 3 in row 0; within
                    // a pixel, 0xRRGGBBAA shifted by 24, 16, 8 and 0 bits gives red, green, blue
                    // and alpha.
                    uint p = picture.Pixels[y * picture.Width + x];
                    colors[(picture.Height - 1 - y) * picture.Width + x]
                        = new Color32((byte)(p >> 24), (byte)(p >> 16), (byte)(p >> 8), (byte)p);
                }
            texture.SetPixels32(colors);
            // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be read
            // or repainted afterwards.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _all.Add(texture);
            return texture;
        }

        public void Destroy()
        {
            // The null check skips textures Unity has already destroyed; clearing makes a second
            // Destroy call do nothing.
            foreach (Texture2D t in _all) if (t != null) Object.Destroy(t);
            _all.Clear();
        }
    }
}
