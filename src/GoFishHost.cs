using System;
using System.Collections.Generic;
using System.Linq;

namespace CardTable
{
    /// <summary>
    /// The host of a Go Fish table: deals it, seats every player, runs the bots,
    /// and tells everyone what happened. A bot takes its turn after a short
    /// "thought" pause - enough for a watcher to see the prompt move to someone
    /// else - and a human who sits on their turn too long gets a computer move.
    /// </summary>
    internal sealed class GoFishHost : IFishTable
    {
        public static readonly string[] BotNames =
            { "Pip", "Moss", "Fern", "Clover", "Bean", "Sprout", "Pebble", "Tansy" };

        /// <summary>How long a bot thinks before it moves.</summary>
        public const float BotThink = 1.3f;
        private const float BotThinkSpread = 0.6f;
        /// <summary>How long a human's turn may sit idle, with other humans at the table, before a computer move is made for them.</summary>
        public const float QuietTurn = 45f;
        /// <summary>How often full views are re-sent - recovery for a dropped packet.</summary>
        public const float ResendEvery = 15f;
        /// <summary>How often the table restates itself in the lobby between posts.</summary>
        public const float AnnounceEvery = 10f;
        /// <summary>How long a notable change may wait to be posted - batching.</summary>
        private const float AnnounceSoon = 0.5f;

        private readonly GoFish _game = new GoFish();
        private readonly System.Random _random;
        private readonly Action<ulong, string> _send;
        private readonly Action<string> _broadcast;
        private readonly ulong[] _who;      // seat -> player id, 0 = computer
        private readonly int[] _bot;        // seat -> bot name index, only meaningful while a bot
        private GoFishBot[] _brains;
        private int _seq;
        private int _gameNo;                // which deal this is - strictly increased
        private int _fedUpTo;               // events the brains have been shown
        private float _nextMoveAt;
        private float _turnStarted;
        private float _nextResend;
        private float _nextAnnounce;
        private string _announced;

        public GoFishHost(ulong me, int seats, System.Random random, Action<ulong, string> send,
                          Action<string> broadcast, float now)
        {
            // Seats are clamped to 2..6, the same range GoFishView.Valid accepts; a view from a
            // wider table would be refused by every guest.
            seats = Math.Max(GoFish.MinSeats, Math.Min(GoFish.MaxSeats, seats));
            _random = random;
            _send = send;
            _broadcast = broadcast;
            // A random id from 1 up, never 0. It tells this hosting apart from the same host's
            // earlier tables in lobby and direct messages.
            Table = random.Next(1, int.MaxValue);
            HostId = me;
            _who = new ulong[seats];
            // -1 in every seat first, so no bot name counts as taken before it is dealt.
            _bot = Enumerable.Repeat(-1, seats).ToArray();
            // Seat 0 is always the host's. Every other seat starts as a computer player.
            _who[0] = me;
            _bot[0] = -1;
            // Names are drawn from the ones not yet in use, as long as any are free.
            for (int seat = 1; seat < seats; seat++)
                _bot[seat] = FreeBotName();
            // Every seat gets a brain, including seat 0 and human seats. A human who walks away,
            // or leaves, is then played from notes already taken.
            _brains = Enumerable.Range(0, seats).Select(s => new GoFishBot(s, random)).ToArray();
            NewGame(now);
        }

        /// <summary>Deal again, keeping everyone at the table.</summary>
        public void NewGame(float now)
        {
            // The count goes up before the deal, so the first deal is game 1 and Deal receives the
            // zero-based index 0.
            _gameNo++;
            _game.Deal(SeatCount, _random, _gameNo - 1);
            // Reset so Changed passes the new deal's events to the brains again, starting from an
            // id above zero.
            _fedUpTo = 0;
            Changed(now);
            FishLog.Info($"Go Fish: dealt game {_gameNo} at table {Table} ({SeatCount} seats).");
        }

        public int Table { get; }
        public ulong HostId { get; }
        public bool IsHost => true;
        public GoFishView View { get; private set; }
        public int SeatCount => _who.Length;
        /// <summary>
        /// Counts seat 0, so a host alone with bots gives 1.
        /// </summary>
        public int Humans => _who.Count(w => w != 0);
        public bool Over => _game.Over;
        public bool HasGuests => _who.Skip(1).Any(w => w != 0);
        public IEnumerable<ulong> Guests => _who.Skip(1).Where(w => w != 0);

        /// <summary>The host's own player asks.</summary>
        public bool Ask(int target, int rank, float now)
            => AskFor(0, target, rank, now);

        public void Update(float now)
        {
            if (!_game.Over && now >= _nextMoveAt)
            {
                int seat = _game.Turn;
                // Seat 0 is never played as a bot, whatever its id. It can only get a computer
                // move through the walk-away rule.
                bool isBot = _who[seat] == 0 && seat != 0;
                // Only with at least two humans, so a host playing alone against bots is never
                // hurried. _turnStarted restarts on every change, not just turn changes, so a join
                // or leave also restarts the 45 s.
                bool walkAway = !isBot && Humans >= 2 && now - _turnStarted >= QuietTurn;
                // If Choose finds nothing, _nextMoveAt is not moved, so this is tried again on
                // every Update.
                if ((isBot || walkAway) && _brains[seat].Choose(_game, out var target, out var rank))
                {
                    if (walkAway)
                        FishLog.Info($"Go Fish: seat {seat} didn't move for {QuietTurn:0} s, so a computer move was made.");
                    AskFor(seat, target, rank, now);
                }
            }
            if (now >= _nextResend)
            {
                SendViews();
                _nextResend = now + ResendEvery;
            }
            // A changed lobby line brings the next post forward to within 0.5 s. Otherwise the
            // same line is reposted every 10 s, so lobbies that forget a table after 27 s of
            // silence keep it listed through two missed posts.
            string text = AnnounceText();
            if (text != _announced) AnnounceNow(now);
            if (now >= _nextAnnounce)
            {
                _broadcast(text);
                _announced = text;
                _nextAnnounce = now + AnnounceEvery;
            }
        }

        /// <summary>Post the lobby line soon, coalescing with whatever's already due.</summary>
        public void AnnounceNow(float now)
            => _nextAnnounce = Math.Min(_nextAnnounce, now + AnnounceSoon);

        /// <summary>
        /// "TABLE id seats over ids", where the ids are every human seat, host included.
        /// GoFishTables.OnBroadcast needs all five words.
        /// </summary>
        public string AnnounceText()
            => $"TABLE {Table} {SeatCount} {(_game.Over ? 1 : 0)} "
                + string.Join(",", _who.Where(w => w != 0));

        /// <summary>A direct message from a table member.</summary>
        public void OnDirect(ulong from, string[] words, float now)
        {
            // Messages from id 0, from the host itself, or for another table id are dropped.
            if (words.Length < 2 || !int.TryParse(words[1], out var table) || table != Table
                || from == 0 || from == HostId) return;
            switch (words[0])
            {
                case "JOIN":
                    Join(from, now);
                    break;
                case "LEAVE":
                    PlayerLeft(from, now);
                    break;
                case "ASK":
                    // seat > 0: only a seated guest can ask by message. The host asks through Ask,
                    // and an unknown sender gets -1.
                    int seat = Array.IndexOf(_who, from);
                    if (seat > 0 && words.Length >= 4 && int.TryParse(words[2], out var target)
                        && int.TryParse(words[3], out var rank))
                        if (!AskFor(seat, target, rank, now))
                            //A refused guest move - it was out of turn, or its ask was stale -
                            //re-sends the current view, so the guest's prompt and its staleness
                            //clock are resynced to the truth instead of sitting frozen
                            SendView(seat);
                    break;
            }
        }

        /// <summary>A player left - a computer player takes their seat.</summary>
        public void PlayerLeft(ulong who, float now)
        {
            int seat = Array.IndexOf(_who, who);
            // Unknown ids and the host's own seat are ignored, so seat 0 is never handed to a
            // computer player.
            if (seat <= 0) return;
            _who[seat] = 0;
            _bot[seat] = FreeBotName();
            // Recorded as an event, so it reaches the brains and every view's log.
            _game.Note(FishEventKind.Leave, seat, who);
            Changed(now);
            FishLog.Info($"Go Fish: {who} left seat {seat}; a computer player took over.");
        }

        /// <summary>Hosting is over: tell the guests, and take down the lobby listing.</summary>
        public void Close()
        {
            // Guests are told directly, then the lobby is told to drop the listing.
            foreach (var guest in Guests)
                _send(guest, $"GONE {Table}");
            _broadcast($"CLOSED {Table}");
        }

        // --- members ---------------------------------------------------

        private void Join(ulong who, float now)
        {
            int existing = Array.IndexOf(_who, who);
            // A guest already seated just gets its view again, not a second seat.
            if (existing > 0) { SendView(existing); return; }
            var free = Enumerable.Range(1, SeatCount - 1).Where(s => _who[s] == 0).ToList();
            if (free.Count == 0) { _send(who, $"FULL {Table}"); return; }
            // A guest takes the first free seat whose turn it isn't, else the first free.
            int seat = free.FirstOrDefault(s => s != _game.Turn);
            // FirstOrDefault yields 0 when every free seat is the turn seat. Seat 0 is never in
            // the free list, so 0 means exactly that case. A newcomer is kept off the seat that
            // must move now when another free seat exists.
            if (seat == 0) seat = free[0];
            _who[seat] = who;
            _bot[seat] = -1;
            _game.Note(FishEventKind.Join, seat, who);
            Changed(now);
            FishLog.Info($"Go Fish: {who} sat down at seat {seat}.");
        }

        /// <summary>One asker's move: the turn's asker, asking for a rank of their own.</summary>
        private bool AskFor(int seat, int target, int rank, float now)
        {
            if (!_game.Ask(seat, target, rank)) return false;
            Changed(now);
            return true;
        }

        // --- the view --------------------------------------------------

        /// <summary>Shows the bots the new events, restarts the turn clock and sends the latest state to every machine.</summary>
        private void Changed(float now)
        {
            // Each event goes to each brain once, in id order. Each brain makes its own Notice
            // roll, so bots can disagree.
            foreach (var e in _game.Events.Where(e => e.Id > _fedUpTo))
            {
                foreach (var brain in _brains) brain.See(e, SeatCount);
                _fedUpTo = e.Id;
            }
            _turnStarted = now;
            // The thinking pause is 1.3 s plus up to 0.6 s, so between 1.3 and 1.9 s.
            _nextMoveAt = now + BotThink + (float)_random.NextDouble() * BotThinkSpread;
            // Raised on every change, so a guest drops any view older than one it already holds.
            _seq++;
            View = ViewFor(0);
            // A full send has just gone out, so the resend timer starts over.
            SendViews();
            _nextResend = now + ResendEvery;
        }

        private void SendViews()
        {
            // Seat 0 is skipped because the host reads View directly.
            for (int seat = 1; seat < SeatCount; seat++)
                if (_who[seat] != 0) SendView(seat);
        }

        private void SendView(int seat) => _send(_who[seat], ViewFor(seat).Encode());

        /// <summary>
        /// Other seats show only card counts. Only the viewer's own hand is filled, and a negative
        /// seat gets an empty one. The log holds at most the last 8 events.
        /// </summary>
        public GoFishView ViewFor(int seat) => new GoFishView
        {
            Table = Table, Seq = _seq, GameNo = _gameNo, Over = _game.Over, Turn = _game.Turn,
            Pond = _game.Pond.Count, MySeat = seat,
            Seats = Enumerable.Range(0, SeatCount)
                .Select(s => new SeatView { Who = _who[s], Bot = _bot[s], Cards = _game.Hands[s].Count,
                    Books = _game.Books[s].ToList() }).ToArray(),
            Hand = seat >= 0 ? _game.Hands[seat].ToList() : new List<int>(),
            Log = _game.Events.Skip(Math.Max(0, _game.Events.Count - GoFishView.LogLength)).ToList(),
        };

        private int FreeBotName()
        {
            // If every name is in use, a random one is reused.
            var free = Enumerable.Range(0, BotNames.Length).Where(i => !_bot.Contains(i)).ToList();
            return free.Count > 0 ? free[_random.Next(free.Count)] : _random.Next(BotNames.Length);
        }

        internal GoFish Game => _game;
    }

    /// <summary>A joiner at a Go Fish table: renders what the host sent, and sends
    /// its own asks on this machine's player's turn.</summary>
    internal sealed class GoFishClient : IFishTable
    {
        /// <summary>
        /// Retries every 4 s until 15 s after the client was created, so about three JOINs before
        /// giving up.
        /// </summary>
        private const float JoinRetry = 4f;
        /// <summary>How long a join waits for the host's answer before saying the table isn't reachable.</summary>
        public const float JoinTimeout = 15f;
        /// <summary>How long a seated table may go quiet before it's given up on as lost.</summary>
        public const float LostAfter = 50f;
        private const float AskTimeout = 5f;

        private readonly Action<ulong, string> _send;
        private readonly float _startedAt;
        private float _joinSentAt;
        private float _heardAt;
        private float _askedAt;
        private int _askedSeq = -1;

        public GoFishClient(ulong host, int table, Action<ulong, string> send, float now)
        {
            HostId = host;
            Table = table;
            _send = send;
            _startedAt = now;
            SendJoin(now);
        }

        public int Table { get; }
        public ulong HostId { get; }
        public bool IsHost => false;
        public GoFishView View { get; private set; }
        /// <summary>Set once the table is finished with - why, such as "full", "closed", "unreachable", "lost" or "left" - whether rejected on arrival or gone after being seated.</summary>
        public string Gone { get; private set; }

        /// <summary>An ask went out and no newer view has come back yet - while one is, the hand doesn't offer asking again.</summary>
        public bool AskPending(float now)
            => View != null && _askedSeq == View.Seq && now - _askedAt < AskTimeout;

        public bool Ask(int target, int rank, float now)
        {
            // One ask per view. After 5 s without a newer view, asking is offered again.
            if (View == null || !View.MyTurn || AskPending(now)) return false;
            _send(HostId, $"ASK {Table} {target} {rank}");
            _askedSeq = View.Seq;
            _askedAt = now;
            return true;
        }

        public void Leave() => _send(HostId, $"LEAVE {Table}");

        public void Update(float now)
        {
            if (Gone != null) return;
            // Before the first view, only the join timeout applies. After it, silence is measured
            // from the last view that decoded; the host resends at least every 15 s, so 50 s is
            // more than three missed resends.
            if (View == null)
            {
                if (now - _startedAt > JoinTimeout) Gone = "unreachable";
                else if (now - _joinSentAt > JoinRetry) SendJoin(now);
            }
            else if (now - _heardAt > LostAfter) Gone = "lost";
        }

        public void OnDirect(ulong from, string[] words, float now)
        {
            // Only the host this client joined, and only for this table id, is listened to.
            if (from != HostId || words.Length < 2 || !int.TryParse(words[1], out var table)
                || table != Table) return;
            switch (words[0])
            {
                case "VIEW":
                    // "VIEW" is dropped so that w[0] is the table id, as Decode expects.
                    var view = GoFishView.Decode(words.Skip(1).ToArray());
                    if (view == null) { FishLog.Warn("Go Fish: couldn't read the table's view."); break; }
                    _heardAt = now;
                    // An equal Seq is accepted, since periodic resends repeat it. Only strictly
                    // older views are dropped.
                    if (View == null || view.Seq >= View.Seq) View = view;
                    break;
                case "FULL": Gone = "full"; break;
                case "GONE": Gone = "closed"; break;
            }
        }

        public void HostLeft(string why)
        {
            // The first reason sticks; a later one doesn't overwrite it.
            if (Gone == null) Gone = why;
        }

        private void SendJoin(float now)
        {
            _send(HostId, $"JOIN {Table}");
            _joinSentAt = now;
        }
    }

    /// <summary>A Go Fish table the lobby has heard announced.</summary>
    internal sealed class TableInfo
    {
        public ulong Host;
        public int Table;
        public int Seats;
        public bool Over;
        public List<ulong> Humans = new List<ulong>();
        public float HeardAt;

        public int FreeSeats => Seats - Humans.Count;
    }

    /// <summary>
    /// Keeps track of all Go Fish tables this user is getting updates about. Tables can be on other computers,
    /// so an announcement from the host machine hosting the table goes to the lobby and we
    /// stay aware of it.
    /// </summary>
    internal sealed class GoFishTables
    {
        /// <summary>
        /// 27 s covers two missed 10 s lobby posts before a table is dropped.
        /// </summary>
        private const float ForgetAfter = 27f;
        private const float HelloEvery = 10f;

        private readonly ICardNet _net;
        private readonly System.Random _random;
        private readonly List<TableInfo> _others = new List<TableInfo>();
        /// <summary>
        /// Far in the past, so the first Hello goes out at once.
        /// </summary>
        private float _lastHello = -1000f;

        public GoFishTables(ICardNet net, System.Random random)
        {
            _net = net;
            _random = random;
        }

        public GoFishHost Hosting { get; private set; }
        public GoFishClient Joined { get; private set; }

        /// <summary>The table this user is sitting at or hosting, if any.</summary>
        public IFishTable Current => Hosting ?? (Joined?.View != null ? (IFishTable)Joined : null);

        /// <summary>Trying to join, no answer yet.</summary>
        public bool Joining => Joined != null && Joined.View == null;

        public bool InLobby => _net.InLobby;
        public IReadOnlyList<TableInfo> Others => _others;

        public event Action<string, ulong> Notice;

        public void StartTable(int seats, float now)
        {
            // One table at a time. The old one is closed or left before a new one starts.
            LeaveTable(now);
            Hosting = new GoFishHost(_net.Me, seats, _random, _net.SendTo, _net.Broadcast, now);
        }

        public void Join(TableInfo table, float now)
        {
            LeaveTable(now);
            Joined = new GoFishClient(table.Host, table.Table, _net.SendTo, now);
        }

        public void LeaveTable(float now)
        {
            if (Hosting != null) { Hosting.Close(); Hosting = null; }
            if (Joined != null) { Joined.Leave(); Joined = null; }
        }

        public void Update(float now)
        {
            Hosting?.Update(now);
            if (Joined != null)
            {
                Joined.Update(now);
                if (Joined.Gone != null)
                {
                    var host = Joined.HostId;
                    var why = Joined.Gone;
                    bool seated = Joined.View != null;
                    // Cleared before the notice, so a listener sees no current table.
                    Joined = null;
                    switch (why)
                    {
                        case "full": Notice?.Invoke("{name}'s table is full", host); break;
                        case "unreachable": Notice?.Invoke("Couldn't reach {name}'s table", host); break;
                        case "lost": Notice?.Invoke("Lost touch with {name}'s table", host); break;
                        case "left": Notice?.Invoke("{name} left, so their table closed", host); break;
                        default: Notice?.Invoke(seated ? "{name} closed the table" : "{name}'s table has closed", host); break;
                    }
                    // The host's listing goes too, so the list doesn't offer the table just lost.
                    _others.RemoveAll(t => t.Host == host);
                }
            }
            _others.RemoveAll(t => now - t.HeardAt > ForgetAfter);
        }

        public void Hello(float now)
        {
            if (!_net.InLobby || now - _lastHello < HelloEvery) return;
            _lastHello = now;
            _net.Broadcast("HELLO");
        }

        public void OnBroadcast(ulong from, string[] words, float now)
        {
            // Own broadcasts and id 0 are ignored.
            if (from == 0 || from == _net.Me || words.Length == 0) return;
            switch (words[0])
            {
                case "HELLO":
                    // A newcomer's hello brings this host's lobby post within 0.5 s.
                    Hosting?.AnnounceNow(now);
                    break;
                case "TABLE":
                    if (words.Length >= 5 && int.TryParse(words[1], out var table)
                        && int.TryParse(words[2], out var seats))
                    {
                        // At most one listing per host.
                        var info = _others.FirstOrDefault(t => t.Host == from);
                        if (info == null || info.Table != table)
                        {
                            // A new host's table, or a new hosting by someone whose old one was
                            // never closed out (a host can leave without saying goodbye) - either
                            // way the rebroadcast bumps this host, so its old table is stale.
                            _others.RemoveAll(t => t.Host == from);
                            info = new TableInfo { Host = from, Table = table };
                            _others.Add(info);
                        }
                        info.Seats = seats;
                        info.Over = words[3] == "1";
                        // Ids that don't parse as plain digits become 0 and are dropped.
                        info.Humans = words[4].Split(',').Select(s => ulong.TryParse(s,
                            System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0)
                            .Where(id => id != 0).ToList();
                        info.HeardAt = now;
                    }
                    break;
                case "CLOSED":
                    if (words.Length >= 2 && int.TryParse(words[1], out var closed))
                    {
                        // Only the matching table id is removed, so a CLOSED for an older hosting
                        // leaves a newer listing alone.
                        _others.RemoveAll(t => t.Host == from && t.Table == closed);
                        if (Joined != null && Joined.HostId == from && Joined.Table == closed)
                            Joined.HostLeft("closed");
                    }
                    break;
            }
        }

        public void OnDirect(ulong from, string[] words, float now)
        {
            if (from == 0 || words.Length == 0) return;
            switch (words[0])
            {
                case "JOIN": case "LEAVE": case "ASK":
                    // When not hosting, a joiner is sent GONE for the table id it named, so it
                    // stops waiting instead of timing out.
                    if (Hosting != null) { Hosting.OnDirect(from, words, now); break; }
                    //Not hosting this table (gone since they heard it) - clear them out
                    if (words[0] == "JOIN" && words.Length >= 2) _net.SendTo(from, $"GONE {words[1]}");
                    break;
                case "VIEW": case "FULL": case "GONE":
                    // GoFishClient.OnDirect checks the sender and table itself.
                    Joined?.OnDirect(from, words, now);
                    break;
            }
        }

        public void OnMemberLeft(ulong id, float now)
        {
            // The same departure is applied to each role; each ignores ids it doesn't know.
            Hosting?.PlayerLeft(id, now);
            if (Joined != null && Joined.HostId == id) Joined.HostLeft("left");
            _others.RemoveAll(t => t.Host == id);
        }

        public void OnLobbyChanged(bool hadLobby, float now)
        {
            // A table belongs to its lobby, so leaving one leaves its table first.
            if (hadLobby) LeaveTable(now);
            // Listings belong to the lobby just left. The hello timer is reset so this lobby is
            // asked at once.
            _others.Clear();
            _lastHello = -1000f;
            Hello(now);
        }
    }
}
