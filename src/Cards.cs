namespace CardTable
{
    // A card is a number 0..51: thirteen ranks to a suit, suits in the
    // order clubs, diamonds, hearts, spades.
    internal static class Cards
    {
        /// <summary>
        /// 1 is the Ace, 11 to 13 the Jack, Queen and King.
        /// </summary>
        public static int Rank(int card) => card % 13 + 1;

        public static int Suit(int card) => card / 13;

        // Diamonds and hearts.
        public static bool IsRed(int card) => Suit(card) == 1 || Suit(card) == 2;

        public static int Make(int suit, int rank) => suit * 13 + rank - 1;
    }

    // Stock is 0, so default(PileId) is the stock.
    internal enum PileKind { Stock, Waste, Foundation, Tableau }

    // Stored in the config by name.
    internal enum TableSize { Medium, Large }

    internal enum TableGame { Solitaire, GoFish }
}
