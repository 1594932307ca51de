namespace CardTable
{
    // Sent as numbers in every view's log, so members keep their order.
    internal enum FishEventKind { Deal, Ask, Fish, Draw, Book, Out, Over, Join, Leave }

    /// <summary>
    /// One thing that happened at a Go Fish table. Target and Rank are -1 where they don't apply,
    /// and Who is the player for a Join or Leave.
    /// </summary>
    internal sealed class FishEvent
    {
        public int Id;
        public FishEventKind Kind;
        public int Seat;
        public int Target;
        public int Rank;
        public int Count;
        public ulong Who;
    }
}
