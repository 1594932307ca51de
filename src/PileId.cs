using System;

namespace CardTable
{
    // Where a card lives: the stock; the waste; one of the foundations; or
    // one of the tableau piles. A struct rather than an enum so a foundation
    // or tableau pile carries its index.
    internal readonly struct PileId : IEquatable<PileId>
    {
        /// <summary>
        /// Stock and Waste always use index 0, so any PileId of those kinds with index 0 equals
        /// them.
        /// </summary>
        public static readonly PileId Stock = new PileId(PileKind.Stock, 0);
        public static readonly PileId Waste = new PileId(PileKind.Waste, 0);

        public readonly PileKind Kind;
        public readonly int Index;

        /// <summary>
        /// Private, so piles are made only through these statics or default(PileId), which has Kind
        /// 0 and Index 0.
        /// </summary>
        private PileId(PileKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public static PileId Foundation(int index)
        {
            return new PileId(PileKind.Foundation, index);
        }

        public static PileId Tableau(int index)
        {
            return new PileId(PileKind.Tableau, index);
        }

        public bool Equals(PileId other)
        {
            return Kind == other.Kind && Index == other.Index;
        }

        public override bool Equals(object obj)
        {
            return obj is PileId id && Equals(id);
        }

        public override int GetHashCode()
        {
            // Kind times 16 plus Index is distinct while Index stays between 0 and 15. A larger
            // index can share a hash with another kind, which still compares correctly.
            return ((int)Kind * 16) + Index;
        }

        public static bool operator ==(PileId a, PileId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(PileId a, PileId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // For example, "Tableau 3" or "Stock".
            return Kind
                + (Kind == PileKind.Foundation || Kind == PileKind.Tableau
                    ? " " + Index
                    : "");
        }
    }
}
