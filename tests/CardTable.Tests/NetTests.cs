/*
 * Tests the networked Go Fish tables by connecting several GoFishTables to one in-memory Lobby
 * through their ICardNet links. Post only queues a player's sends, and they reach the other tables
 * when a test calls Deliver, so a test decides exactly when messages arrive. It can also hold
 * broadcasts back to check what a player sees before they land. Time is passed by hand as the now
 * argument to Update and Deliver, so the tests can cross the resend, announce, bot and timeout
 * limits without waiting. Seated builds the common start: one host and one seated guest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CardTable.Tests
{
    public class NetTests
    {
        // Players in one lobby: messages queue until Deliver, then reach each GoFishTables by id.
        sealed class Lobby
        {
            /// <summary>
            /// Each player's tables, keyed by player id. A broadcast reaches every entry here, and
            /// a direct message reaches only the entry matching its To.
            /// </summary>
            readonly Dictionary<ulong, GoFishTables> _tables = new Dictionary<ulong, GoFishTables>();
            /// <summary>
            /// Messages waiting for the next Deliver, in the order they were posted.
            /// </summary>
            readonly Queue<(ulong From, ulong To, string Text)> _queue = new Queue<(ulong, ulong, string)>();
            /// <summary>
            /// Every message ever posted, delivered or not, for tests to search. Tests clear it to
            /// look only at later traffic.
            /// </summary>
            public readonly List<(ulong From, ulong To, string Text)> Sent = new List<(ulong, ulong, string)>();
            /// <summary>
            /// Each Notice raised, with the id of the player who saw it and the host it names.
            /// </summary>
            public readonly List<(ulong Me, string Text, ulong Host)> Notices = new List<(ulong, string, ulong)>();

            public GoFishTables Add(ulong id)
            {
                // Seeding Random with the player id makes each player's shuffles and choices
                // repeat from run to run.
                var tables = new GoFishTables(new Link(this, id), new Random((int)id));
                tables.Notice += (text, host) => Notices.Add((id, text, host));
                _tables[id] = tables;
                return tables;
            }

            // To 0 is a broadcast, which the sender hears too.
            public void Post(ulong from, ulong to, string text)
            {
                // Recorded before queuing, so Sent also shows messages that a later Deliver holds
                // back.
                Sent.Add((from, to, text));
                _queue.Enqueue((from, to, text));
            }

            /// <summary>
            /// Replies posted while a message is handled join the same queue and are delivered in
            /// this same call, so one Deliver runs a whole exchange to its end. With broadcasts
            /// false, only direct messages land and broadcasts wait for the next call.
            /// </summary>
            public void Deliver(float now, bool broadcasts = true)
            {
                var held = new List<(ulong, ulong, string)>();
                while (_queue.Count > 0)
                {
                    var (from, to, text) = _queue.Dequeue();
                    var words = text.Split(' ');
                    // A held broadcast is set aside, not queued again at once, since queuing it
                    // again would keep the loop from ever ending. A direct message to an id with
                    // no table is dropped.
                    if (to == 0 && !broadcasts) held.Add((from, to, text));
                    else if (to == 0) foreach (var t in _tables.Values.ToList()) t.OnBroadcast(from, words, now);
                    else if (_tables.TryGetValue(to, out var t)) t.OnDirect(from, words, now);
                }
                // Held broadcasts go back in their original order, ahead of anything posted later.
                foreach (var m in held) _queue.Enqueue(m);
            }

            /// <summary>
            /// Gives one player's GoFishTables its own id and routes its sends through the lobby.
            /// InLobby is always true here.
            /// </summary>
            sealed class Link : ICardNet
            {
                readonly Lobby _lobby;
                public Link(Lobby lobby, ulong me) { _lobby = lobby; Me = me; }
                public ulong Me { get; }
                public bool InLobby => true;
                public void SendTo(ulong player, string message) => _lobby.Post(Me, player, message);
                public void Broadcast(string message) => _lobby.Post(Me, 0, message);
            }
        }

        // Player 1 hosts a table, player 2 hears of it and sits down.
        static (Lobby Lobby, GoFishTables Host, GoFishTables Guest, int Seat) Seated(int seats = 3)
        {
            var lobby = new Lobby();
            var host = lobby.Add(1);
            var guest = lobby.Add(2);
            host.StartTable(seats, 0);
            // Update at time 0 sends the table's announcement, and Deliver then brings it to the
            // guest's Others list.
            host.Update(0);
            lobby.Deliver(0);
            guest.Join(guest.Others[0], 0);
            // This one Deliver carries the join and every reply it causes, so the guest's Joined
            // view, with its seat, is in place on return.
            lobby.Deliver(0);
            return (lobby, host, guest, guest.Joined.View.MySeat);
        }

        /// <summary>
        /// Fills every part of a view with edge values: a seat of -1, a bot seat whose Who is 0,
        /// ids beyond the int range, books, a hand, and two log events of different kinds.
        /// </summary>
        static GoFishView Sample() => new GoFishView
        {
            Table = 77, Seq = 5, GameNo = 2, Over = true, Turn = 1, Pond = 30, MySeat = -1,
            Seats = new[]
            {
                new SeatView { Who = 76561198000000001, Bot = -1, Cards = 4, Books = { 1, 10, 13 } },
                new SeatView { Who = 0, Bot = 3, Cards = 0 },
                new SeatView { Who = 9, Bot = -1, Cards = 52, Books = { 11, 12 } },
            },
            Hand = { 0, 51 },
            Log =
            {
                new FishEvent { Id = 9, Kind = FishEventKind.Leave, Seat = 1, Target = -1, Rank = -1, Who = 76561198000000002 },
                new FishEvent { Id = 10, Kind = FishEventKind.Ask, Seat = 2, Target = 0, Rank = 13, Count = 2 },
            },
        };

        /// <summary>
        /// Drops the first word of the encoding, so Decode is given only the words after it.
        /// </summary>
        static string[] Words(GoFishView view) => view.Encode().Split(' ').Skip(1).ToArray();

        [Fact]
        public void AViewComesBackFromItsWords()
        {
            var view = Sample();
            var back = GoFishView.Decode(Words(view));

            // Comparing the two encodings checks every field at once. The asserts after it pin the
            // fields where a sign or a 64-bit value could be lost.
            Assert.Equal(view.Encode(), back.Encode());
            Assert.Equal(-1, back.MySeat);
            Assert.Equal(new[] { 1, 10, 13 }, back.Seats[0].Books);
            Assert.Equal((0ul, 3), (back.Seats[1].Who, back.Seats[1].Bot));
            Assert.Equal(new[] { 0, 51 }, back.Hand);
            Assert.Equal(76561198000000002ul, back.Log[0].Who);
            Assert.Equal((FishEventKind.Ask, 13, 2), (back.Log[1].Kind, back.Log[1].Rank, back.Log[1].Count));
        }

        [Theory]
        [InlineData(9, null)]
        [InlineData(1, "x")]
        [InlineData(7, "0,0,0,-/0,1,0,-/0,2,0,-/0,3,0,-/0,4,0,-/0,5,0,-/0,6,0,-")]
        [InlineData(8, "0,52")]
        [InlineData(4, "3")]
        public void DecodeRefusesWordsThatAreNoView(int word, string value)
        {
            // Each case either removes the word at that index (value null) or puts the value in
            // its place. Decode must then return null, not a partial view.
            var words = Words(Sample()).ToList();
            if (value == null) words.RemoveAt(word);
            else words[word] = value;

            Assert.Null(GoFishView.Decode(words));
        }

        [Fact]
        public void AnAnnouncedTableIsListedByTheOthersOnly()
        {
            var lobby = new Lobby();
            var host = lobby.Add(1);
            var other = lobby.Add(2);
            host.StartTable(3, 0);
            host.Update(0);
            lobby.Deliver(0);

            var info = Assert.Single(other.Others);
            Assert.Equal((1ul, host.Hosting.Table, 3), (info.Host, info.Table, info.Seats));
            Assert.Equal(new[] { 1ul }, info.Humans);
            // The host hears its own broadcast too, yet does not list its own table.
            Assert.Empty(host.Others);
        }

        [Fact]
        public void AFullTableTurnsTheNextGuestAway()
        {
            // With two seats, the host and the seated guest fill the table.
            var (lobby, host, _, _) = Seated(2);
            var late = lobby.Add(3);

            late.Join(new TableInfo { Host = 1, Table = host.Hosting.Table }, 1);
            lobby.Deliver(1);
            late.Update(1);

            Assert.Equal((3ul, "{name}'s table is full", 1ul), Assert.Single(lobby.Notices));
            // Being turned away leaves the late player with no Joined table.
            Assert.Null(late.Joined);
        }

        [Fact]
        public void AnAskOutOfTurnIsRefusedAndTheViewSentAgain()
        {
            var (lobby, host, _, seat) = Seated();
            var game = host.Hosting.Game;
            var events = game.Events.Count;
            // Cleared so the check below sees only the replies to this ask.
            lobby.Sent.Clear();

            // The raw ASK from player 2 names the guest's own first rank, so only the turn rule
            // can refuse it.
            lobby.Post(2, 1, $"ASK {host.Hosting.Table} 0 {Cards.Rank(game.Hands[seat][0])}");
            lobby.Deliver(1);

            // An unchanged event count shows the game did not play the ask.
            Assert.Equal(events, game.Events.Count);
            Assert.Contains(lobby.Sent, m => m.To == 2 && m.Text.StartsWith("VIEW "));
        }

        [Fact]
        public void AGuestsAskOnItsTurnIsPlayed()
        {
            var (lobby, host, guest, seat) = Seated();
            var game = host.Hosting.Game;
            // Gives the guest the turn directly. Letting the host reach ResendEvery then sends a
            // fresh view, so the guest's copy knows it may ask.
            game.Turn = seat;
            host.Update(GoFishHost.ResendEvery);
            lobby.Deliver(GoFishHost.ResendEvery);
            // Asking for a rank the guest holds keeps the ask legal.
            int rank = Cards.Rank(game.Hands[seat][0]);

            Assert.True(guest.Joined.Ask(0, rank, GoFishHost.ResendEvery));
            lobby.Deliver(GoFishHost.ResendEvery);

            Assert.Contains(game.Events, e => e.Kind == FishEventKind.Ask && e.Seat == seat && e.Rank == rank);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AGuestWhoLeavesIsReplacedByABot(bool saysSo)
        {
            var (lobby, host, guest, seat) = Seated();

            // Both ways out must end the same: the guest announces its leave, or the host is told
            // that member 2 left.
            if (saysSo) guest.LeaveTable(1);
            else host.OnMemberLeft(2, 1);
            lobby.Deliver(1);

            Assert.True(host.Hosting.View.Seats[seat].IsBot);
            // The bot's name index must fall inside BotNames.
            Assert.InRange(host.Hosting.View.Seats[seat].Bot, 0, GoFishHost.BotNames.Length - 1);
            Assert.Contains(host.Hosting.Game.Events, e => e.Kind == FishEventKind.Leave && e.Who == 2);
        }

        [Fact]
        public void AHostLeavingClosesTheTableForItsGuestsAndTheLobby()
        {
            var (lobby, host, guest, _) = Seated();
            var onlooker = lobby.Add(3);
            // The onlooker arrived after the first announcement, so the host announces again at
            // AnnounceEvery for it to list the table.
            host.Update(GoFishHost.AnnounceEvery);
            lobby.Deliver(GoFishHost.AnnounceEvery);
            Assert.Single(onlooker.Others);

            host.LeaveTable(11);
            // Holding broadcasts lets the guest's notice be checked while the onlooker still lists
            // the table.
            lobby.Deliver(11, broadcasts: false);
            guest.Update(11);
            Assert.Equal((2ul, "{name} closed the table", 1ul), Assert.Single(lobby.Notices));

            Assert.Single(onlooker.Others);
            // Once the held broadcast lands, the onlooker drops the table.
            lobby.Deliver(11);
            Assert.Empty(onlooker.Others);
            Assert.Null(guest.Current);
        }

        [Theory]
        [InlineData(false, GoFishClient.JoinTimeout, "Couldn't reach {name}'s table")]
        [InlineData(true, GoFishClient.LostAfter, "Lost touch with {name}'s table")]
        public void AQuietTableIsGivenUpOn(bool seated, float after, string notice)
        {
            var (lobby, _, guest, _) = Seated();
            // In the unseated case, the guest asks to join host 9, which has no table, so no
            // answer ever comes.
            if (!seated) guest.Join(new TableInfo { Host = 9, Table = 5 }, 0);

            // At exactly the limit nothing happens, and only a time past it gives up. The limit
            // counts from time 0, when Seated ran.
            guest.Update(after);
            Assert.Empty(lobby.Notices);
            guest.Update(after + 0.1f);

            Assert.Equal((2ul, notice, seated ? 1ul : 9ul), Assert.Single(lobby.Notices));
        }

        [Fact]
        public void ABotMovesAfterItsThinkingPause()
        {
            // With only the host at the table, seat 1 is played by the computer.
            var host = new Lobby().Add(1);
            host.StartTable(3, 0);
            var game = host.Hosting.Game;
            game.Turn = 1;
            int events = game.Events.Count;

            // Just short of BotThink the bot must not have moved. The later update gives it time
            // to ask.
            host.Update(GoFishHost.BotThink - 0.01f);
            Assert.Equal(events, game.Events.Count);
            host.Update(GoFishHost.BotThink + 0.61f);

            Assert.Contains(game.Events.Skip(events), e => e.Kind == FishEventKind.Ask && e.Seat == 1);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AQuietTurnGetsAComputerMoveOnlyWithTwoHumansSeated(bool guest)
        {
            var (lobby, host, _, _) = Seated();
            // Without this leave, two humans sit at the table. After OnMemberLeft, the host is the
            // only human.
            if (!guest) host.OnMemberLeft(2, 0);
            var game = host.Hosting.Game;
            int events = game.Events.Count;

            // One second before QuietTurn, no move is made.
            host.Update(GoFishHost.QuietTurn - 1);
            Assert.Equal(events, game.Events.Count);
            host.Update(GoFishHost.QuietTurn);

            // A computer ask for the host's seat 0 appears only while the guest is still seated.
            Assert.Equal(guest, game.Events.Skip(events).Any(e => e.Kind == FishEventKind.Ask && e.Seat == 0));
        }
    }
}
