using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CardTable
{
    /// <summary>One seat at a Go Fish table: who it is, its bot's name if it has one, how many cards it holds, and its books.</summary>
    internal sealed class SeatView
    {
        /// <summary>The player at the seat; 0 when it's a computer player.</summary>
        public ulong Who;
        /// <summary>-1 when a player really sits there; otherwise the computer player's bot name index.</summary>
        public int Bot;
        /// <summary>How many cards the player has left - their count, never their hand.</summary>
        public int Cards;
        /// <summary>
        /// Booked ranks, each 1..13.
        /// </summary>
        public List<int> Books = new List<int>();

        public bool IsBot => Who == 0;
    }

    /// <summary>
    /// What one machine is shown at a Go Fish table: the hand the viewer is holding,
    /// whose turn it is, how many cards are left in the pond, every seat's books and
    /// how many cards it holds, for the table and its players to draw.
    /// </summary>
    internal sealed class GoFishView
    {
        /// <summary>How many of the latest events a view carries.</summary>
        public const int LogLength = 8;

        public int Table;
        /// <summary>Counts up with every change, so an older view can't overwrite a newer one.</summary>
        public int Seq;
        /// <summary>Which deal this is - counts up when a table plays again.</summary>
        public int GameNo;
        public bool Over;
        /// <summary>The seat whose turn it is.</summary>
        public int Turn;
        public int Pond;
        public SeatView[] Seats = new SeatView[0];
        /// <summary>The viewer's hand.</summary>
        public List<int> Hand = new List<int>();
        /// <summary>The seat this machine's player sits in, or -1 for a spectator.</summary>
        public int MySeat;
        public List<FishEvent> Log = new List<FishEvent>();

        public int SeatCount => Seats.Length;
        /// <summary>
        /// Never true once the game is over, even if Turn still points at this seat.
        /// </summary>
        public bool MyTurn => !Over && Turn == MySeat;

        /// <summary>How many seats are filled by real players rather than bots.</summary>
        public int Humans => Seats.Count(s => !s.IsBot);

        /// <summary>The seats leading the table when it's over - one, or more when drawn.</summary>
        public List<int> Winners()
        {
            // Every seat tied on the most books counts. Example: books 3, 5, 5 gives seats 1 and
            // 2. Valid guarantees at least two seats, so Max has values.
            int most = Seats.Max(s => s.Books.Count);
            return Enumerable.Range(0, Seats.Length).Where(s => Seats[s].Books.Count == most).ToList();
        }

        /// <summary>
        /// The view as message words: seats separated by '/' with their who,bot,cards (bot
        /// is -1 for a player, else the bot's name index) and books as one hex digit per
        /// rank or '-', hand a comma list of card numbers or '-', then the log's events
        /// separated by '/' as "id,kind,seat,target,rank,count,who", or '-'.
        /// </summary>
        public string Encode()
        {
            var sb = new StringBuilder("VIEW");
            sb.Append(' ').Append(Table).Append(' ').Append(Seq).Append(' ').Append(GameNo).Append(' ')
              .Append(Over ? 1 : 0).Append(' ').Append(Turn).Append(' ').Append(Pond).Append(' ').Append(MySeat).Append(' ');
            // Ranks 10..13 encode as A..D, one character each, so books need no separator.
            // Example: ranks 1 and 12 give "1C".
            sb.Append(string.Join("/", Seats.Select(s => $"{s.Who},{s.Bot},{s.Cards}," + (s.Books.Count == 0 ? "-" : string.Concat(s.Books.Select(r => r.ToString("X")))))));
            // "-" stands for an empty list, so every field keeps a word of its own.
            sb.Append(' ').Append(Hand.Count == 0 ? "-" : string.Join(",", Hand));
            sb.Append(' ').Append(Log.Count == 0 ? "-" : string.Join("/", Log.Select(e =>
                $"{e.Id},{(int)e.Kind},{e.Seat},{e.Target},{e.Rank},{e.Count},{e.Who}")));
            return sb.ToString();
        }

        /// <summary>The inverse of Encode, or null for words that aren't a view.</summary>
        public static GoFishView Decode(IReadOnlyList<string> w)
        {
            // Any malformed part, such as too few commas or a bad number, throws and ends up as
            // null.
            try
            {
                // Ten words after "VIEW": seven numbers, then seats, hand and log.
                if (w.Count < 10) return null;
                var view = new GoFishView
                {
                    Table = Int(w[0]), Seq = Int(w[1]), GameNo = Int(w[2]), Over = w[3] == "1", Turn = Int(w[4]),
                    Pond = Int(w[5]), MySeat = Int(w[6]),
                };
                view.Seats = w[7].Split('/').Select(part =>
                {
                    var p = part.Split(',');
                    var s = new SeatView { Who = ulong.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), Bot = Int(p[1]), Cards = Int(p[2]) };
                    // Each character is one rank, read as a single hex digit.
                    if (p[3] != "-") s.Books = p[3].Select(c => int.Parse(c.ToString(), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    return s;
                }).ToArray();
                if (w[8] != "-") view.Hand = w[8].Split(',').Select(Int).ToList();
                if (w[9] != "-")
                    view.Log = w[9].Split('/').Select(part =>
                    {
                        var p = part.Split(',');
                        return new FishEvent { Id = Int(p[0]), Kind = (FishEventKind)Int(p[1]), Seat = Int(p[2]), Target = Int(p[3]),
                            Rank = Int(p[4]), Count = Int(p[5]), Who = ulong.Parse(p[6], System.Globalization.CultureInfo.InvariantCulture) };
                    }).ToList();
                // A view that parses but breaks the limits is refused like one that doesn't parse.
                return view.Valid() ? view : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>A view is only as good as these limits are.</summary>
        private bool Valid()
        {
            int seats = Seats.Length;
            // The same 2..6 seats the host clamps to. MySeat may be -1, and cards are numbered
            // 0..51.
            return seats >= GoFish.MinSeats && seats <= GoFish.MaxSeats && Turn >= 0 && Turn < seats
                && MySeat >= -1 && MySeat < seats && Pond >= 0 && Pond <= 52
                && Hand.All(c => c >= 0 && c < 52)
                && Seats.All(s => s.Cards >= 0 && s.Cards <= 52 && s.Books.All(r => r >= 1 && r <= 13))
                && Log.All(e => Enum.IsDefined(typeof(FishEventKind), e.Kind));
        }

        /// <summary>
        /// A leading sign is allowed because -1 is a real value (Bot, MySeat, event ranks). Spaces
        /// and separators are not.
        /// </summary>
        private static int Int(string s) => int.Parse(s, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
