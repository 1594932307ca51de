namespace CardTable
{
    // What the Go Fish tables need of the network: who this player is, whether
    // there is a lobby, and the two ways of sending.
    internal interface ICardNet
    {
        ulong Me { get; }
        bool InLobby { get; }
        void SendTo(ulong player, string message);
        void Broadcast(string message);
    }

    // A table this player sits at, hosting it or joined to it.
    internal interface IFishTable
    {
        GoFishView View { get; }
        bool Ask(int target, int rank, float now);
    }
}
