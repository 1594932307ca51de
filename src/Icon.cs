namespace CardTable
{
    // A card back beside a heart card, for the icon bar: 16 x 16, one
    // character a pixel.
    internal static class Icon
    {
        /// <summary>
        /// Rows run top to bottom; every row must stay exactly 16 characters long, or the grid no
        /// longer lines up.
        /// </summary>
        public static readonly string[] Pixels = new string[]
        {
            "................",
            ".KKKKKKKKK......",
            ".KuUuUuUuK......",
            ".KUuUuKKKKKKKKK.",
            ".KuUuUKWWWWWWWK.",
            ".KUuUuKWWWWWWWK.",
            ".KuUuUKWWWWWWWK.",
            ".KUuUuKWpRWRRWK.",
            ".KuUuUKWRRRRRWK.",
            ".KUuUuKWRRRRRWK.",
            ".KuUuUKWWRRRWWK.",
            ".KUuUuKWWWRWWWK.",
            ".KuUuUKWWWWWWWK.",
            ".KKKKKKWWWWWWWK.",
            "......KWWWWWWWK.",
            "......KKKKKKKKK.",
        };
    }
}
