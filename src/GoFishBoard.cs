/*
 * Draws the Go Fish table with Unity's immediate-mode GUI and turns each new view of the table
 * into paced animations. Update runs outside drawing: it replays clicks queued during drawing,
 * compares the current view from the tables object with the one last absorbed, and passes any
 * change to Absorb. Absorb turns log events newer than the last seen id into slides, flies and
 * speech bubbles. DrawTable, DrawLobby and DrawStatus then read that state on every GUI pass. Most
 * buttons queue their action for the next Update, but picking a rank and asking a seat act
 * immediately inside DrawTable. A finished game is counted to the stats once for each table and
 * game number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CardTable
{
    /// <summary>
    /// The table Go Fish is played on: the pond off to one side, one seat for each
    /// other player across the top, the log down the right, then your own hand.
    /// Cards slide between the seats: dealt out, drawn from the pond, handed over
    /// on an ask, and swept off to whoever finished a book. Clicking a card in your
    /// hand picks its rank and then clicking who to ask asks for it, on your turn.
    /// </summary>
    internal sealed class GoFishBoard
    {
        public const int PondX = 66;
        public const int PondY = 117;
        public const int PondRX = 54;
        public const int PondRY = 30;
        /// <summary>
        /// Side of the square count badge, also used to put it at the bottom-right of each seat's
        /// fan.
        /// </summary>
        public const int BadgeSize = 11;

        /// <summary>Coordinates are art pixels, with (0,0) at the board's top-left corner.</summary>
        private const int CardW = 32;
        /// <summary>
        /// Hit-testing and layout use these sizes, while drawing uses each texture's own width and
        /// height, so the card art is expected to be this size.
        /// </summary>
        private const int CardH = 44;

        // The felt's long sides.
        private const int FeltLeft = 9;
        /// <summary>
        /// The seat row starts at FeltLeft and is 254 px wide, which is FeltRight minus FeltLeft;
        /// speech bubbles are clamped between these two edges.
        /// </summary>
        private const int FeltRight = 263;

        // The row of seats across the top, their width divided between the others.
        private const int SeatTop = 11;
        private const int NameHeight = 10;
        private const int FanTop = 22;
        /// <summary>
        /// A fan shows at most 16 card backs, each at most 4 px right of the last, and the badge
        /// gives the real count.
        /// </summary>
        private const int MaxFanStep = 4;
        private const int MaxFanCards = 16;
        /// <summary>
        /// Book tiles sit 14 px above the seat's bottom edge, and books fly to SeatBottom minus 38,
        /// which is y 45, inside the fan.
        /// </summary>
        private const int BooksTop = 69;
        private const int SeatBottom = 83;

        // The log down the right side.
        private const int LogLeft = 128;
        private const int LogTop = 90;
        private const int LogRight = 261;
        /// <summary>
        /// At most five log lines are shown, so the strip behind them is at most 5 × 8.5 + 6 = 48.5
        /// px tall.
        /// </summary>
        private const int LogLines = 5;
        private const float LogLineHeight = 8.5f;

        // Your hand under it all.
        private const int HandTop = 172;
        /// <summary>
        /// A picked rank rises 6 px and a hovered one rises 2 px. The hit box is CardH + Lift tall,
        /// so a raised card still answers over the spot it left.
        /// </summary>
        private const int Lift = 6;
        private const int HoverLift = 2;
        private const int HandLeft = 58;
        /// <summary>
        /// The hand spans 58 to 261, 203 px, with cards at most 18 px apart; the step shrinks when
        /// that would overflow.
        /// </summary>
        private const int HandRight = 261;
        private const int HandStep = 18;

        // Your name's tag at its corner, and the books standing clear of the hand.
        private const int YouLeft = 13;
        /// <summary>
        /// Your name tag sits left of the hand, and your books wrap below it from y 184.
        /// </summary>
        private const int YouTop = 172;
        private const int YouWidth = 44;
        private const int YouBooksTop = 184;

        /// <summary>Font sizes in art pixels.</summary>
        private const float NameFont = 6.5f;
        private const float SmallFont = 6f;

        /// <summary>Long enough to be watched, not waited for.</summary>
        private const float SlideTime = 0.35f;
        /// <summary>
        /// Slides are cards settling into your hand, flies are cards crossing the table, and
        /// bubbles stay up for 1.6 s once their start time passes.
        /// </summary>
        private const float FlyTime = 0.45f;
        private const float BubbleTime = 1.6f;

        /// <summary>Between two things said at once: an ask, then who it was passed to.</summary>
        private const float EventGap = 0.5f;
        /// <summary>
        /// An answer comes 0.45 s after its question, and dealt cards leave 0.06 s apart.
        /// </summary>
        private const float AnswerDelay = 0.45f;
        private const float DealGap = 0.06f;

        private const float NoticeTime = 5f;
        /// <summary>
        /// The confirm time is how long a "Sure? Click again" button waits for its second click.
        /// </summary>
        private const float ConfirmTime = 3f;

        /// <summary>
        /// Gold also appears in rich-text tags as #F5D061FF, so changing one means changing both.
        /// </summary>
        private static readonly Color Gold = new Color32(0xF5, 0xD0, 0x61, 0xFF);
        private static readonly Color Ink = new Color32(0x2A, 0x24, 0x33, 0xFF);
        private static readonly Color Cream = new Color32(0xF7, 0xF3, 0xEA, 0xFF);
        private static readonly Color FeltMark = new Color32(0x60, 0xAA, 0x6A, 0xFF);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.6f);
        private static readonly Color TextShadow = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color LogBack = new Color(0f, 0f, 0f, 0.28f);
        private static readonly Color TipBack = new Color(0.09f, 0.09f, 0.10f, 0.94f);

        /// <summary>
        /// Supplied once by the constructor: the tables that own the games, the stats store, and
        /// the callback that saves the stats after a game is counted.
        /// </summary>
        private readonly GoFishTables _tables;
        private readonly Store _store;
        private readonly Action _saveStats;

        /// <summary>
        /// _view is the last view absorbed, compared with the tables' current view on every update.
        /// _lastEventId is the highest log id already animated.
        /// </summary>
        private GoFishView _view;
        private int _lastEventId;
        /// <summary>
        /// _dismissed, _counted and _playing each hold a Key string, the table and game number: the
        /// game whose end box was closed, the game last counted, and the last game seen while still
        /// in progress.
        /// </summary>
        private string _notice, _dismissed, _counted, _playing;
        /// <summary>
        /// A time of -1 means the notice or confirm window is not active; each is compared against
        /// Time.unscaledTime.
        /// </summary>
        private float _noticeUntil = -1f, _confirmLeaveUntil = -1f, _confirmNewUntil = -1f;

        /// <summary>the rank picked with a click, -1 when none: the ask comes second.</summary>
        private int _picked = -1;

        /// <summary>Clicks taken while drawing, run on the next update.</summary>
        private readonly List<Action> _clicks = new List<Action>();

        /// <summary>Each card still on its way from somewhere, and where it was.</summary>
        private readonly Dictionary<int, Slide> _slides = new Dictionary<int, Slide>();

        /// <summary>Cards flying between the seats, the pond, your hand and the books.</summary>
        private readonly List<Fly> _flies = new List<Fly>();

        /// <summary>What each seat has said, and when.</summary>
        private readonly List<Bubble> _bubbles = new List<Bubble>();

        /// <summary>Where each card of yours is drawn now, so a slide can start where the last one was.</summary>
        private readonly Dictionary<int, Vector2> _handPos = new Dictionary<int, Vector2>();

        /// <summary>
        /// _scale is the whole-number screen-pixels-per-art-pixel factor, and _tableRect is the
        /// board's screen rect, both set by DrawTable.
        /// </summary>
        private int _scale = 1;
        private float _unit = 1f;   // DPI only, so the menus don't follow the card size.
        private Rect _tableRect;
        private CardArt _art;
        private GUIStyle _nameStyle, _youStyle, _logStyle, _badgeStyle, _bubbleStyle;
        private GUIStyle _pondStyle, _tipStyle, _titleStyle, _textStyle, _dimStyle, _dimCentreStyle, _headStyle;
        private GUIStyle _rowStyle, _statusStyle, _buttonStyle, _pickedStyle, _boxStyle, _bigStyle, _centreStyle;
        /// <summary>
        /// The -1 values force MakeStyles to build the styles on its first call.
        /// </summary>
        private int _styleScale = -1;
        private float _styleUnit = -1f;

        /// <summary>How to play this, shown in the Go Fish tab's own box until it's closed.</summary>
        public const string HelpText =
            "<b>How to play Go Fish</b>\n" +
            "Collect books: all four cards of a rank. On your turn, click a card in your hand " +
            "to pick its rank, then click a player to ask them for that rank. They hand over " +
            "every card of it they have, and you go again. If they have none, they say \"Go " +
            "fish!\" and you draw a card from the pond; if it's the rank you asked for, you go " +
            "again. If your hand runs out, you draw a card on your turn. Once all 13 books are " +
            "down, the most books wins.\n\n" +
            "<b>Tables</b>\n" +
            "Start a table to play against computer players. Anyone in your session with Card " +
            "Table can join it from their Go Fish tab, taking a computer player's seat (and its " +
            "cards). If someone leaves, a computer player takes over. With other people at the " +
            "table, a player who doesn't move for 45 seconds gets a computer move. Closing the " +
            "window keeps your seat (the icon shows a dot when it's your turn); Leave table " +
            "gives it up.\n\nClick to close.";

        /// <summary>
        /// Shortcut to the plugin's settings, read for the animation switch and the chosen seat
        /// count.
        /// </summary>
        private static Settings S => Plugin.Settings;

        public GoFishBoard(GoFishTables tables, Store store, Action saveStats)
        {
            _tables = tables;
            _store = store;
            _saveStats = saveStats;
            // A table notice may carry {name}, which is replaced with the player's name, or with
            // "Someone" when the id is 0.
            _tables.Notice += (text, who) => Notice(text.Replace("{name}", who != 0 ? Players.Name(who) : "Someone"));
        }

        /// <summary> Whether it's your turn, for the tab's dot when the window is closed. </summary>
        public bool YourTurn => _tables.Current?.View?.MyTurn ?? false;

        /// <summary>
        /// Runs the clicks taken while drawing, then catches up with the table's view, saying hello to the
        /// session while the window shows and no table is being joined. Finished slides, flies and bubbles
        /// are dropped, and a game that's over is counted to the stats.
        /// </summary>
        public void Update(float now, bool showing)
        {
            // Clicks are run here, outside the drawing, whether the window is showing or not.
            List<Action> clicks = _clicks.ToList();
            // The queue is copied and cleared first, so an action that queues another click runs
            // on the next update and not in this loop.
            _clicks.Clear();
            foreach (Action click in clicks) click();

            // With no table view, leftover animation state is dropped, and the session is greeted
            // only while the window shows and no join is in progress.
            GoFishView view = _tables.Current?.View;
            if (view == null)
            {
                if (_view != null) ForgetTable();
                if (showing && !_tables.Joining) _tables.Hello(now);
            }
            else if (_view == null || view.Table != _view.Table || view.Seq != _view.Seq || view.GameNo != _view.GameNo || view.MySeat != _view.MySeat)
            {
                // Re-absorbs only when the table, sequence, game number or your seat differs, so
                // an unchanged view costs nothing per frame.
                Absorb(view, now);
            }

            // Slides and flies are dropped once their time has run, counted from their own start;
            // staggered ones with later starts stay.
            foreach (int card in _slides.Where(s => now >= s.Value.Start + SlideTime).Select(s => s.Key).ToList()) _slides.Remove(card);
            _flies.RemoveAll(f => now >= f.Start + FlyTime);
            _bubbles.RemoveAll(b => now >= b.Start + BubbleTime);

            // The pick means nothing once it's no longer yours to play.
            if (_picked >= 0 && (_view == null || !_view.MyTurn || !_view.Hand.Any(c => Cards.Rank(c) == _picked))) _picked = -1;

            // Called every update, but CountGame's guards let each game through only once.
            CountGame();
        }

        public void Notice(string text)
        {
            _notice = text;
            // Unscaled time, so a paused or slowed game clock does not stretch how long the notice
            // stays.
            _noticeUntil = Time.unscaledTime + NoticeTime;
        }

        public string Hint()
        {
            // The tab's hint: the host's own table, a joined table while joining or seated, or the
            // game's one-line rule when at no table.
            if (_tables.Hosting != null) return "your table  ·  " + _tables.Hosting.SeatCount + " players";
            if (_tables.Joined != null)
            {
                string host = Players.Name(_tables.Joined.HostId);
                return _tables.Joining ? "joining " + host + "'s table..." : host + "'s table  ·  " + _view?.SeatCount + " players";
            }
            return "ask for cards, make books of four";
        }

        public string StatsText()
        {
            GoFishStats stats = _store.FishStats;
            // The win rate is rounded to the nearest percent: 3 wins in 7 games gives 42.86, shown
            // as 43. With nothing played it is 0, so there is no division by zero.
            int win = stats.Played > 0 ? Mathf.RoundToInt(100f * stats.Won / stats.Played) : 0;
            return "<b>Go Fish stats</b>\n\n" +
                "Played " + stats.Played + "\n" +
                "Won " + stats.Won + " (" + win + "%)\n" +
                "Books made " + stats.Books + "\n" +
                "Most books in a game " + stats.MostBooks + "\n\n" +
                "Click to close.";
        }

        /// <summary>
        /// Table and game number joined by a slash, so each new game at the same table gets a new
        /// key.
        /// </summary>
        private static string Key(GoFishView view) => view.Table + "/" + view.GameNo;

        private void ForgetTable()
        {
            // Clears everything tied to the old table, so a later table starts with no stale
            // slides, pick or confirm windows.
            _view = null;
            _picked = -1;
            _slides.Clear();
            _flies.Clear();
            _bubbles.Clear();
            _handPos.Clear();
            _confirmLeaveUntil = -1f;
            _confirmNewUntil = -1f;
        }

        /// <summary>
        /// Takes up a view the host just notified of: asks and hands, books taking off, and anything said, paced so a
        /// person can watch it, rather than a board snapping to the next state. A view from a game this board is already
        /// playing only animates what it hadn't seen go by.
        /// </summary>
        private void Absorb(GoFishView view, float now)
        {
            GoFishView old = _view;
            // A different table, seat or game number counts as a fresh start, and nothing is
            // animated from the old hand.
            bool fresh = old == null || old.Table != view.Table || old.MySeat != view.MySeat || old.GameNo != view.GameNo;
            _view = view;
            // Only a game seen while still running is recorded here, so a game first seen already
            // over is never counted by CountGame.
            if (!view.Over) _playing = Key(view);
            int me = view.MySeat;
            // With animations off, events still produce bubbles, but slides are cleared and no
            // flies are made.
            bool watch = S.Animations.Value;

            if (fresh)
            {
                _slides.Clear();
                _flies.Clear();
                _bubbles.Clear();
                _picked = -1;
                _confirmNewUntil = -1f;
                // Starts from the newest id already in the log, so events from before this board
                // saw the game are not replayed; an empty log starts at 0.
                _lastEventId = view.Log.Count > 0 ? view.Log.Max(e => e.Id) : 0;
                if (watch && view.Log.Any(e => e.Kind == FishEventKind.Deal))
                {
                    float at = now;
                    // Each card of a fresh deal slides from the pond in sorted order, 0.06 s
                    // apart: a 7-card hand has its last card leave 0.36 s after the first.
                    foreach (int card in SortedHand())
                    {
                        _slides[card] = new Slide { From = PondSpot(), Start = at };
                        at += DealGap;
                    }
                }
                // Greets from everyone else who has already sat down, all at the same moment.
                foreach (FishEvent e in view.Log.Where(e => e.Kind == FishEventKind.Join && e.Seat != me)) Say(e.Seat, "Hello!", now);
                return;
            }

            // Only events newer than the last seen id are handled, oldest first, and the newest id
            // is remembered for the next view.
            List<FishEvent> fired = view.Log.Where(e => e.Id > _lastEventId).OrderBy(e => e.Id).ToList();
            if (fired.Count > 0) _lastEventId = fired[fired.Count - 1].Id;

            // Cards now in your hand but not before, and the reverse. Events claim these, and
            // whatever is left over is slid in at the end.
            List<int> got = view.Hand.Except(old.Hand).ToList();
            List<int> lost = old.Hand.Except(view.Hand).ToList();
            // Cards already given a slide, so a later event in the same batch does not claim them
            // again.
            HashSet<int> placed = new HashSet<int>();
            // The seat you last took cards from in this batch, used as the source for book cards
            // that were not in your hand before.
            int askee = -1;
            // Each ask, fish, draw or book moves the clock on by EventGap, so three of them start
            // at now, now + 0.5 s and now + 1.0 s; joins do not.
            float eventStart = now;
            foreach (FishEvent e in fired)
            {
                switch (e.Kind)
                {
                    case FishEventKind.Ask:
                    {
                        // The question first, then who has it, then any cards moving over.
                        Say(e.Seat, "Any " + Plural(e.Rank) + "?", eventStart);
                        Say(e.Target, e.Count == 0 ? "Go fish!" : "Here you go!", eventStart + AnswerDelay);
                        if (e.Count != 0 && watch)
                        {
                            float pass = eventStart + AnswerDelay;
                            // When you asked, your new cards of that rank slide in from the asked
                            // seat, starting with the answer.
                            if (e.Seat == me)
                            {
                                askee = e.Target;
                                foreach (int card in got.Where(c => Cards.Rank(c) == e.Rank && !placed.Contains(c)))
                                {
                                    _slides[card] = new Slide { From = CardSpot(e.Target), Start = pass };
                                    placed.Add(card);
                                }
                            }
                            else if (e.Target == me)
                            {
                                // When you were asked, each card you lost flies face up from where
                                // it was last drawn in your hand to the asker, marked early so it
                                // stays visible until it leaves.
                                foreach (int card in lost.Where(c => Cards.Rank(c) == e.Rank)) AddFly(card, HandSpot(card), CardSpot(e.Seat), pass, true);
                            }
                            else
                            {
                                // Between two other seats the cards are unknown, so e.Count card
                                // backs fly across, one DealGap apart.
                                for (int k = 0; k < e.Count; k++) AddFly(-1, CardSpot(e.Target), CardSpot(e.Seat), pass + k * DealGap, false);
                            }
                        }
                        break;
                    }
                    case FishEventKind.Fish:
                    case FishEventKind.Draw:
                    {
                        if (e.Count > 0 && watch)
                        {
                            if (e.Seat == me)
                            {
                                // The one it was drawn for comes first, when its rank is known.
                                int card = got.Where(c => !placed.Contains(c)).OrderBy(c => e.Rank >= 0 && Cards.Rank(c) == e.Rank ? 0 : 1).DefaultIfEmpty(-1).First();
                                if (card >= 0)
                                {
                                    _slides[card] = new Slide { From = PondSpot(), Start = eventStart };
                                    placed.Add(card);
                                }
                            }
                            else
                            {
                                // Another seat's draw is shown as one face-down card leaving the
                                // pond.
                                AddFly(-1, PondSpot(), CardSpot(e.Seat), eventStart, false);
                            }
                        }
                        if (e.Kind == FishEventKind.Fish && e.Rank >= 0) Say(e.Seat, "Got " + Single(e.Rank) + "!", eventStart + 0.3f);
                        break;
                    }
                    case FishEventKind.Book:
                    {
                        if (watch)
                        {
                            for (int suit = 0; suit < 4; suit++)
                            {
                                int card = Cards.Make(suit, e.Rank);
                                // Each of the four suits starts from the maker's fan for another
                                // seat. For you it starts where the card was in your old hand,
                                // else from the seat you asked, else from the pond.
                                Vector2 from = e.Seat != me ? CardSpot(e.Seat) : old.Hand.Contains(card) ? HandSpot(card) : askee >= 0 ? CardSpot(askee) : PondSpot();
                                // Only cards leaving your own hand are drawn before they set off,
                                // since the hand no longer draws them.
                                AddFly(card, from, BookSpot(e.Seat), eventStart + suit * 0.05f, e.Seat == me && old.Hand.Contains(card));
                            }
                        }
                        break;
                    }
                    case FishEventKind.Join:
                        if (e.Seat != me) Say(e.Seat, "Hello!", eventStart);
                        break;
                }
                // Joins are instant and do not move the clock, so a greeting does not delay the
                // next event.
                if (e.Kind == FishEventKind.Ask || e.Kind == FishEventKind.Fish || e.Kind == FishEventKind.Draw || e.Kind == FishEventKind.Book) eventStart += EventGap;
            }

            // With animations off, every pending slide is dropped as well, so the hand snaps
            // straight into place.
            if (!watch) { _slides.Clear(); return; }

            // Everything else that changed landed in a draw nobody was shown.
            foreach (int card in got.Where(c => !placed.Contains(c))) _slides[card] = new Slide { From = PondSpot(), Start = now };
            // Cards kept from before still slide from where they were last drawn, since the layout
            // moves when the hand grows or shrinks; cards already sliding keep their slide.
            foreach (int card in view.Hand.Intersect(old.Hand))
            {
                if (!_slides.ContainsKey(card) && _handPos.TryGetValue(card, out Vector2 from)) _slides[card] = new Slide { From = from, Start = now };
            }
        }

        private void AddFly(int card, Vector2 from, Vector2 to, float start, bool early)
        {
            // A card of -1 draws a card back. An early fly is drawn at its start point before its
            // start time.
            _flies.Add(new Fly { Card = card, From = from, To = to, Start = start, Early = early });
        }

        private void Say(int seat, string text, float start)
        {
            // Seats below 0 say nothing, so an event without a target adds no bubble.
            if (seat >= 0) _bubbles.Add(new Bubble { Seat = seat, Text = text, Start = start });
        }

        /// <summary> Counts this game to the stats the first time it's seen over, once per game. </summary>
        private void CountGame()
        {
            GoFishView view = _view;
            // Counts only a seated, finished game that was seen in progress and has not been
            // counted yet.
            if (view == null || !view.Over || view.MySeat < 0 || Key(view) == _counted || Key(view) != _playing) return;
            _counted = Key(view);
            GoFishStats stats = _store.FishStats;
            // Your books this game; a tie still counts as a win when you are among the winners.
            int books = view.Seats[view.MySeat].Books.Count;
            stats.Played++;
            if (view.Winners().Contains(view.MySeat)) stats.Won++;
            stats.Books += books;
            stats.MostBooks = Math.Max(stats.MostBooks, books);
            _saveStats();
        }

        // --- where things go ---

        private int Opponents => _view.SeatCount - 1;

        /// <summary> One seat's share of the row across the top. </summary>
        private float SeatWidth => 254f / Math.Max(1, Opponents);

        /// <summary> The seat that far to your left, going around the table. </summary>
        private int SeatAt(int column) => (_view.MySeat + 1 + column) % _view.SeatCount;

        /// <summary> Which of the row's spots a seat is in, 0 being the one on your left. </summary>
        private int ColumnOf(int seat) => (seat - _view.MySeat - 1 + 2 * _view.SeatCount) % _view.SeatCount;

        /// <summary>
        /// Seats are placed by column, where column 0 is the seat after yours. With 4 seats and you
        /// at seat 2, the columns hold seats 3, 0 and 1, each 254 / 3 ≈ 84.7 px wide. ColumnOf adds
        /// twice the seat count so the remainder is never negative.
        /// </summary>
        private float SeatLeft(int seat) => Mathf.Round(FeltLeft + SeatWidth * ColumnOf(seat));

        private float SeatCentre(int seat) => FeltLeft + SeatWidth * (ColumnOf(seat) + 0.5f);

        private Rect SeatArea(int seat)
        {
            float left = SeatLeft(seat);
            float right = Mathf.Round(FeltLeft + SeatWidth * (ColumnOf(seat) + 1));
            // The seat's share of the row, inset 2 px on each side, 72 px tall from the name down
            // to the books.
            return new Rect(left + 2, SeatTop, right - left - 4, SeatBottom - SeatTop);
        }

        /// <summary>Where a seat's face-down fan starts and how far each card overlaps the last, at the widest it can be across one seat's share.</summary>
        private void Fan(int seat, out int left, out int step, out int shown)
        {
            // With 10 cards in an 84.7 px share the usable width is 78.7. (78.7 − 32) / 9 gives 5,
            // clamped to 4, for a span of 32 + 36 = 68 px centred on the seat. One card gets step
            // 0.
            shown = Math.Min(_view.Seats[seat].Cards, MaxFanCards);
            float width = SeatWidth - 6f;
            step = shown > 1 ? Mathf.Clamp((int)((width - CardW) / (shown - 1)), 1, MaxFanStep) : 0;
            int span = CardW + step * Math.Max(0, shown - 1);
            left = Mathf.RoundToInt(SeatCentre(seat) - span / 2f);
        }

        private Vector2 CardSpot(int seat)
        {
            // Your spot is the middle of the hand row, x = 159.5 − 16 = 143.5. Another seat's spot
            // is the middle of its fan, using integer half width 16.
            return seat == _view.MySeat ? new Vector2((HandLeft + HandRight) / 2f - CardW / 2f, HandTop) : new Vector2(SeatCentre(seat) - CardW / 2, FanTop);
        }

        /// <summary>
        /// A fixed spot beside the pond where drawn cards start.
        /// </summary>
        private static Vector2 PondSpot() => new Vector2(50, 94);

        private Vector2 BookSpot(int seat)
        {
            // Your books land by your name tag, and another seat's books land at y 45, inside its
            // fan.
            return seat == _view.MySeat ? new Vector2(YouLeft, HandTop) : new Vector2(SeatCentre(seat) - CardW / 2, SeatBottom - 38);
        }

        /// <summary>
        /// Falls back to the hand's centre for a card that has not been drawn yet.
        /// </summary>
        private Vector2 HandSpot(int card) => _handPos.TryGetValue(card, out var at) ? at : CardSpot(_view.MySeat);

        /// <summary>
        /// Rank first, then suit. Layout, hit-testing and drawing all use this same order, so
        /// indexes agree.
        /// </summary>
        private List<int> SortedHand() => _view.Hand.OrderBy(Cards.Rank).ThenBy(Cards.Suit).ToList();

        private List<Vector2> HandLayout(List<int> hand)
        {
            int count = hand.Count;
            // With 10 cards, 171 / 9 = 19 is capped to 18, the span is 194, and the row starts at
            // 58 + 4 = 62. With 13 cards the step is 14, the span 200, and the start 59.
            int step = count > 1 ? Math.Min(HandStep, (HandRight - HandLeft - CardW) / (count - 1)) : 0;
            int span = CardW + step * Math.Max(0, count - 1);
            int left = HandLeft + (HandRight - HandLeft - span) / 2;
            return Enumerable.Range(0, count).Select(i => new Vector2(left + i * step, HandTop)).ToList();
        }

        // --- drawing ---

        private Rect ArtRect(float x, float y, float w, float h)
        {
            // Positions and sizes are rounded in art pixels before scaling, so every edge lands on
            // a whole multiple of the scale.
            return new Rect(_tableRect.x + Mathf.Round(x) * _scale, _tableRect.y + Mathf.Round(y) * _scale,
                Mathf.Round(w) * _scale, Mathf.Round(h) * _scale);
        }

        private void Tex(Texture2D texture, Vector2 at)
        {
            // Drawn at the texture's own size in art pixels.
            GUI.DrawTexture(ArtRect(at.x, at.y, texture.width, texture.height), texture);
        }

        private void Fill(float x, float y, float w, float h, Color colour)
        {
            // A tinted one-pixel texture stretched over the rect; GUI.color is restored so later
            // draws are not tinted.
            Color old = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(ArtRect(x, y, w, h), _art.Pixel);
            GUI.color = old;
        }

        /// <summary>A one art-pixel frame just inside a rect, for the turn and highlight marks.</summary>
        private void Frame(float x, float y, float w, float h, Color colour)
        {
            // The four lines stop one pixel short at each end, so the corners are left open.
            Fill(x + 1, y, w - 2, 1, colour);
            Fill(x + 1, y + h - 1, w - 2, 1, colour);
            Fill(x, y + 1, 1, h - 2, colour);
            Fill(x + w - 1, y + 1, 1, h - 2, colour);
        }

        /// <summary>A label with a drop shadow, offset by whole pixels.</summary>
        private void Text(Rect rect, string text, GUIStyle style, bool shadow = true)
        {
            if (shadow)
            {
                Color old = style.normal.textColor;
                style.normal.textColor = TextShadow;
                // The shadow is offset by half the scale, at least one pixel: 2 px at scale 4. Its
                // text goes through RichName.Plain so only the shadow colour shows, and the shared
                // style's colour is put back after.
                float t = Mathf.Max(1, Mathf.Round(_scale / 2f));
                GUI.Label(new Rect(rect.x + t, rect.y + t, rect.width, rect.height), RichName.Plain(text), style);
                style.normal.textColor = old;
            }
            GUI.Label(rect, text, style);
        }

        /// <summary>A length in menu units, rounded to whole pixels.</summary>
        private float U(float units) => Mathf.Round(units * _unit);

        /// <summary> The named drawing styles, made again only when the scale or layout unit changes. </summary>
        private void MakeStyles()
        {
            // Styles are shared and rebuilt only when the art scale or menu unit changes.
            if (_nameStyle != null && _styleScale == _scale && Mathf.Approximately(_styleUnit, _unit)) return;
            _styleScale = _scale;
            _styleUnit = _unit;
            // Art text scales with the board and menu text with the DPI unit, and both have a
            // floor of 8 px: NameFont 6.5 at scale 1 rounds to 7 and becomes 8.
            int Art(float size) => Mathf.Max(8, Mathf.RoundToInt(size * _scale));
            int Ui(float size) => Mathf.Max(8, Mathf.RoundToInt(size * _unit));

            _nameStyle = Style(Art(NameFont), Color.white, TextAnchor.MiddleCenter, bold: true);
            _youStyle = Style(Art(NameFont), Color.white, TextAnchor.MiddleLeft, bold: true);
            _logStyle = Style(Art(NameFont), Color.white, TextAnchor.MiddleLeft);
            _badgeStyle = Style(Art(SmallFont), Color.white, TextAnchor.MiddleCenter, bold: true);
            _bubbleStyle = Style(Art(NameFont), Ink, TextAnchor.MiddleCenter, bold: true);
            _pondStyle = Style(Art(NameFont), new Color(1f, 1f, 1f, 0.85f), TextAnchor.MiddleCenter);
            _tipStyle = Style(Ui(14f), Color.white, TextAnchor.MiddleLeft);
            _titleStyle = Style(Ui(26f), Gold, TextAnchor.MiddleCenter);
            _textStyle = Style(Ui(15f), Color.white, TextAnchor.MiddleLeft);
            _rowStyle = Style(Ui(15f), Color.white, TextAnchor.MiddleLeft);
            _headStyle = Style(Ui(15f), Color.white, TextAnchor.MiddleLeft);
            _dimStyle = Style(Ui(14f), Dim, TextAnchor.UpperLeft);
            _dimStyle.wordWrap = true;
            _dimCentreStyle = Style(Ui(14f), Dim, TextAnchor.MiddleCenter);
            _statusStyle = Style(Ui(14f), new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleLeft);
            _bigStyle = Style(Ui(26f), Gold, TextAnchor.MiddleCenter);
            _centreStyle = Style(Ui(15f), Color.white, TextAnchor.MiddleCenter);
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = Ui(14f) };
            _pickedStyle = new GUIStyle(_buttonStyle);
            // The picked style borrows the button's "on" states, so the chosen seat count looks
            // pressed in the lobby.
            _pickedStyle.normal = GUI.skin.button.onNormal;
            _pickedStyle.hover = GUI.skin.button.onHover;
            _pickedStyle.active = GUI.skin.button.onActive;
            _boxStyle = new GUIStyle(GUI.skin.box);
        }

        /// <summary>A rich-text label style of its own, clipped, with no padding, margin or wrapping.</summary>
        internal static GUIStyle Style(int size, Color colour, TextAnchor anchor, bool bold = false)
        {
            // Each call builds a new style from the skin's label, so changing one style never
            // affects another.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = anchor,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = colour }
            };
        }

        /// <summary>
        /// Cubic ease-out: fast at first, then settling. At t = 0.5 it is already 0.875 of the way.
        /// </summary>
        private static float Ease(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        /// <summary>
        /// Go Fish's board, drawn into <paramref name="table" /> at <paramref name="scale" />;
        /// the lobby instead while there's no seat at a table.
        /// </summary>
        public void DrawTable(Rect table, int scale, float unit, CardArt art, bool blocked)
        {
            _tableRect = table;
            _scale = Math.Max(1, scale);
            _unit = unit;
            _art = art;
            MakeStyles();
            float now = Time.unscaledTime;

            // Without a table, a view or a seat in that view, the lobby is drawn instead of the
            // board.
            if (_tables.Current == null || _view == null || _view.MySeat < 0)
            {
                DrawLobby(now);
                return;
            }

            GoFishView view = _view;
            int me = view.MySeat;
            bool yourTurn = view.MyTurn;
            // While an ask is still waiting on the host, you can neither pick a card nor ask.
            bool waiting = _tables.Joined != null && _tables.Joined.AskPending(now);
            // The end box shows until it is dismissed for this game's key, and while it shows the
            // board takes no clicks.
            bool over = view.Over && _dismissed != Key(view);
            bool active = !blocked && !over;

            GUI.DrawTexture(table, art.FishTable);

            Event e = Event.current;
            // Mouse position in art pixels relative to the board, matching the layout values.
            Vector2 mouse = (e.mousePosition - table.position) / _scale;

            // Where the cards are drawn now, lifted over what they're under, and which one the mouse is over.
            List<int> hand = SortedHand();
            List<Vector2> at = HandLayout(hand);
            int hover = -1;
            if (active && table.Contains(e.mousePosition))
            {
                // Checked from the last card back, since later cards are drawn on top of earlier
                // ones.
                for (int i = hand.Count - 1; i >= 0; i--)
                {
                    Vector2 p = at[i] - new Vector2(0, Cards.Rank(hand[i]) == _picked ? Lift : 0);
                    if (new Rect(p.x, p.y, CardW, CardH + Lift).Contains(mouse)) { hover = hand[i]; break; }
                }
            }
            // Hovering a card only offers its rank on your turn with no ask pending; otherwise the
            // hover only lifts nothing.
            int hoverRank = yourTurn && !waiting && hover >= 0 ? Cards.Rank(hover) : -1;
            int askHover = -1;
            // A seat can be asked only while a rank is picked, the mouse is not over your hand,
            // and the seat still holds cards.
            if (active && yourTurn && !waiting && _picked >= 0 && hover < 0)
            {
                for (int seat = 0; seat < view.SeatCount; seat++)
                {
                    if (seat != me && view.Seats[seat].Cards > 0 && SeatArea(seat).Contains(mouse)) askHover = seat;
                }
            }

            if (active && e.type == EventType.MouseDown && e.button == 0 && table.Contains(e.mousePosition))
            {
                if (hoverRank >= 0)
                {
                    // Clicking a card of the picked rank again drops the pick.
                    _picked = _picked == hoverRank ? -1 : hoverRank;
                }
                else if (askHover >= 0)
                {
                    int rank = _picked;
                    _picked = -1; // One click a card: a second would be asking too.
                    // The ask goes to the table straight from the draw pass; the resulting view
                    // arrives through Update.
                    _tables.Current.Ask(askHover, rank, now);
                }
                else if (hover < 0)
                {
                    _picked = -1; // Clicking anywhere else drops the pick.
                }
                e.Use();
            }

            // Seats are drawn column by column, from the one after yours around the table.
            for (int i = 0; i < Opponents; i++) DrawSeat(SeatAt(i), askHover);

            // The pond off to one side, its cards fanned a little as though gently fished at.
            Vector2 pond = PondSpot();
            Vector2[] fanned = { new Vector2(-18, 3), new Vector2(0, -2), new Vector2(15, 1) };
            // Up to three backs, so the pond looks empty only when it is.
            for (int i = 0; i < Mathf.Min(3, view.Pond); i++) Tex(art.Back, pond + fanned[i]);
            Text(ArtRect(16, 150, 100, 9), view.Pond > 0 ? view.Pond + " in the pond" : "The pond is empty", _pondStyle);

            DrawLog();

            // A small gold square by your name marks your turn, and the name shifts 5 px to make
            // room.
            if (yourTurn) Fill(YouLeft, YouTop + 4, 3, 3, Gold);
            Text(ArtRect(YouLeft + (yourTurn ? 5 : 0), YouTop, YouWidth, NameHeight), yourTurn ? "<color=#F5D061FF>You</color>" : "You", _youStyle, shadow: true);
            DrawBooks(view.Seats[me].Books, YouLeft, YouBooksTop, YouWidth, alignLeft: true);

            foreach (int card in hand)
            {
                int rank = Cards.Rank(card);
                // Where the card rests once settled: raised by Lift if its rank is picked, by
                // HoverLift if hovered.
                Vector2 resting = at[hand.IndexOf(card)] - new Vector2(0, rank == _picked ? Lift : rank == hoverRank ? HoverLift : 0);
                Vector2 drawn = resting;
                if (_slides.TryGetValue(card, out Slide slide))
                {
                    float t = (now - slide.Start) / SlideTime;
                    // Before its start a slide holds the card at its source, which keeps staggered
                    // deal cards at the pond until their turn.
                    drawn = t <= 0 ? slide.From : t < 1 ? Vector2.Lerp(slide.From, resting, Ease(t)) : resting;
                }
                Tex(art.Faces[card], drawn);
                if (rank == _picked) Tex(art.Glow, drawn);
                // Positions are recorded only on Repaint, the pass that draws, so the next slide
                // starts from where the card was really shown.
                if (e.type == EventType.Repaint) _handPos[card] = drawn;
            }

            foreach (Fly fly in _flies)
            {
                float t = (now - fly.Start) / FlyTime;
                if (t < 0 && !fly.Early) continue; // Not off yet: only a card leaving your hand waits where it was.
                // Clamped so a fly past its time is drawn at its end until Update removes it.
                Vector2 flyAt = Vector2.Lerp(fly.From, fly.To, Ease(Mathf.Clamp01(t)));
                Tex(fly.Card >= 0 ? art.Faces[fly.Card] : art.Back, flyAt);
            }

            // Of the bubbles that have started, only each seat's latest is shown, so a reply
            // replaces the question above the same seat.
            foreach (var group in _bubbles.Where(b => now >= b.Start).GroupBy(b => b.Seat))
            {
                Bubble bubble = group.OrderBy(b => b.Start).Last();
                DrawBubble(bubble.Seat, bubble.Text);
            }

            if (askHover >= 0 && _picked >= 0) DrawTip("Ask " + SeatName(askHover, false) + " for " + Plural(_picked), e.mousePosition);

            if (over && !blocked) DrawOver(now);
        }

        private void DrawSeat(int seat, int hoverSeat)
        {
            SeatView player = _view.Seats[seat];
            Rect area = SeatArea(seat);
            bool turn = !_view.Over && _view.Turn == seat;

            // Gold when the mouse would ask this seat, the felt colour when it is the seat's turn,
            // and no frame otherwise.
            if (seat == hoverSeat) Frame(area.x, area.y, area.width, area.height, Gold);
            else if (turn) Frame(area.x, area.y, area.width, area.height, FeltMark);

            string name = SeatName(seat, capital: true);
            Rect tag = ArtRect(area.x + 1, SeatTop + 1, area.width - 2, NameHeight);
            if (turn)
            {
                // A mark just left of the name.
                float nameWidth = _nameStyle.CalcSize(new GUIContent(RichName.Plain(name))).x / _scale;
                // The mark sits 5 px left of the centred name, but never outside the seat's area.
                Fill(Mathf.Max(area.x + 2, SeatCentre(seat) - nameWidth / 2 - 5), SeatTop + 5, 3, 3, Gold);
            }
            Text(tag, name, _nameStyle);

            // The seat's hand face down, fanned across its share of the row.
            Fan(seat, out int left, out int step, out int shown);
            for (int i = 0; i < shown; i++) Tex(_art.Back, new Vector2(left + i * step, FanTop));
            if (player.Cards > 0)
            {
                int span = CardW + step * Math.Max(0, shown - 1);
                // The badge overlaps the last card's bottom-right corner, 3 px past its edge.
                Vector2 badge = new Vector2(left + span - BadgeSize + 3, FanTop + CardH - 9);
                Tex(_art.Badge, badge);
                GUI.Label(ArtRect(badge.x, badge.y, BadgeSize, BadgeSize), player.Cards.ToString(), _badgeStyle);
            }

            // Other seats' books are centred in one row inside the area.
            DrawBooks(player.Books, area.x + 2, BooksTop, area.width - 4, alignLeft: false);
        }

        /// <summary>
        /// A seat's books as tiles: wrapped from the left for yours, centred in one row for the others.
        /// </summary>
        private void DrawBooks(List<int> books, float left, float top, float width, bool alignLeft)
        {
            // Tiles are looked up by rank, so each book in the list needs a tile for that rank.
            if (books.Count == 0) return;
            List<Texture2D> tiles = books.Select(r => _art.BookTiles[r]).ToList();
            if (alignLeft)
            {
                float x = left;
                float y = top;
                foreach (Texture2D tile in tiles)
                {
                    // Wraps when the next tile would pass the right edge, but never before the
                    // first tile of a row, so an over-wide tile still gets a row of its own.
                    if (x + tile.width > left + width && x > left)
                    {
                        x = left;
                        y += tile.height + 1;
                    }
                    Tex(tile, new Vector2(x, y));
                    x += tile.width;
                }
            }
            else
            {
                // Too many for the seat's row, the ones that didn't fit said so as a number rather than cut off.
                int shown = tiles.Count;
                while (shown > 0 && tiles.Take(shown).Sum(t => t.width) + (shown < tiles.Count ? 12 : 0) > width) shown--;
                // 12 px is held back for the "+N" label whenever tiles are hidden: with 6 tiles of
                // 14 px in 72 px, 4 fit with the label (56 + 12 = 68), showing "+2".
                float span = tiles.Take(shown).Sum(t => t.width) + (shown < tiles.Count ? 12 : 0);
                float x = Mathf.Round(left + (width - span) / 2f);
                for (int i = 0; i < shown; i++)
                {
                    Tex(tiles[i], new Vector2(x, top));
                    x += tiles[i].width;
                }
                if (shown < tiles.Count) Text(ArtRect(x + 1, top, 12, 12), "+" + (tiles.Count - shown), _badgeStyle);
            }
        }

        /// <summary>The last few lines of the game's log, down the right side.</summary>
        private void DrawLog()
        {
            // Only the newest five shown lines are kept, and nothing is drawn for an empty log.
            List<string> lines = _view.Log.Where(ShownInLog).Select(LogLine).ToList();
            if (lines.Count > LogLines) lines = lines.Skip(lines.Count - LogLines).ToList();
            if (lines.Count == 0) return;
            // A strip behind the words.
            Fill(LogLeft, LogTop, LogRight - LogLeft, lines.Count * LogLineHeight + 6, LogBack);
            Color was = GUI.color;
            for (int i = 0; i < lines.Count; i++)
            {
                // Older lines fainter, the newest at the bottom in full.
                bool recent = i == lines.Count - 1;
                // With five lines the older ones fade from 0.62 to 0.83 alpha, and the newest is
                // fully opaque.
                GUI.color = new Color(1f, 1f, 1f, recent ? 1f : 0.62f + 0.07f * i);
                Rect row = ArtRect(LogLeft + 4, LogTop + 3 + i * LogLineHeight, LogRight - LogLeft - 8, LogLineHeight);
                Text(row, lines[i], _logStyle);
            }
            GUI.color = was;
        }

        /// <summary>One seat's words in a speech bubble, its tail pointing at the seat.</summary>
        private void DrawBubble(int seat, string text)
        {
            bool you = seat == _view.MySeat;
            // Width from the measured text plus 8 px padding, clamped so the whole bubble stays on
            // the felt.
            int width = Mathf.CeilToInt(_bubbleStyle.CalcSize(new GUIContent(text)).x / _scale) + 8;
            float centre = you ? YouLeft + width / 2f : SeatCentre(seat);
            int left = Mathf.Clamp(Mathf.RoundToInt(centre - width / 2f), FeltLeft + 1, FeltRight - width - 1);
            // Your bubble sits just above your hand, and another seat's sits over its fan.
            int top = you ? HandTop - 16 : FanTop + 10;
            Fill(left + 1, top + 1, width - 2, 10, Cream);
            Frame(left, top, width, 12, Ink);
            // A three-row pixel tail on the frame edge, pointing down toward your hand for you and
            // up toward the seat's name for others; turn is its direction.
            int tail = Mathf.Clamp(Mathf.RoundToInt(you ? left + 8 : centre), left + 3, left + width - 4);
            int edge = you ? top + 12 - 1 : top;
            int turn = you ? 1 : -1;
            Fill(tail - 1, edge, 3, 1, Cream);
            Fill(tail - 2, edge, 1, 1, Ink);
            Fill(tail + 2, edge, 1, 1, Ink);
            Fill(tail, edge + turn, 1, 1, Cream);
            Fill(tail - 1, edge + turn, 1, 1, Ink);
            Fill(tail + 1, edge + turn, 1, 1, Ink);
            Fill(tail, edge + 2 * turn, 1, 1, Ink);
            GUI.Label(ArtRect(left, top, width, 12), text, _bubbleStyle);
        }

        private void DrawTip(string text, Vector2 mouse)
        {
            // The tip sits below-right of the mouse but is pulled back inside the board's right
            // and bottom edges.
            Vector2 size = _tipStyle.CalcSize(new GUIContent(RichName.Plain(text)));
            Rect rect = new Rect(mouse.x + U(14), mouse.y + U(18), size.x + U(16), size.y + U(8));
            rect.x = Mathf.Min(rect.x, _tableRect.xMax - rect.width - U(4));
            rect.y = Mathf.Min(rect.y, _tableRect.yMax - rect.height - U(4));
            Color was = GUI.color;
            GUI.color = TipBack;
            GUI.DrawTexture(rect, _art.Pixel);
            GUI.color = was;
            GUI.Label(new Rect(rect.x + U(8), rect.y, rect.width - U(16), rect.height), text, _tipStyle);
        }

        /// <summary> The game's end over the board: who won, each seat's books, and a new game for the host. </summary>
        private void DrawOver(float now)
        {
            GoFishView view = _view;
            int me = view.MySeat;
            List<int> winners = view.Winners();
            bool won = winners.Contains(me);
            // Anyone but you winning alone names that seat; a shared top count is a tie whether or
            // not you are in it.
            string banner = winners.Count > 1 ? (won ? "You tied for the win!" : "It's a tie!") : (won ? "You won!" : SeatName(winners[0], true) + " won!");

            // Most books first, ties in seat order.
            List<int> order = Enumerable.Range(0, view.SeatCount)
                .OrderByDescending(s => view.Seats[s].Books.Count).ThenBy(s => s).ToList();
            float line = U(24);
            float width = Mathf.Min(_tableRect.width - U(24), U(340));
            // Room for the banner, one line for each seat, and the button or waiting line.
            float height = U(60) + order.Count * line + U(52);
            Rect box = new Rect(Mathf.Round(_tableRect.center.x - width / 2f), Mathf.Round(_tableRect.center.y - height / 2f), width, height);
            GUI.Box(box, GUIContent.none, _boxStyle);
            GUI.Box(box, GUIContent.none, _boxStyle);

            float x = box.x + U(20), wide = width - U(40);
            float y = box.y + U(12);
            GUI.Label(new Rect(box.x + U(8), y, width - U(16), U(36)), "<b>" + banner + "</b>", _bigStyle);
            y += U(46);
            foreach (int seat in order)
            {
                int books = view.Seats[seat].Books.Count;
                GUI.Label(new Rect(x, y, wide - U(90), line), SeatName(seat, true), _rowStyle);
                GUI.Label(new Rect(x + wide - U(90), y, U(90), line), books == 1 ? "1 book" : books + " books", _rowStyle);
                y += line;
            }
            y += U(10);

            GoFishHost host = _tables.Hosting;
            if (host != null)
            {
                float action = U(140);
                // Queued, so the new game starts in Update rather than during drawing.
                if (GUI.Button(new Rect(Mathf.Round(box.center.x - action / 2f), y, action, U(28)), "New game", _buttonStyle))
                    _clicks.Add(() => host.NewGame(Time.unscaledTime));
            }
            else if (_tables.Joined != null)
            {
                GUI.Label(new Rect(x, y, wide, U(28)), "Waiting for " + Players.Name(_tables.Joined.HostId) + " to deal again", _centreStyle);
            }

            // A click anywhere on the board puts this away.
            if (GUI.Button(_tableRect, GUIContent.none, GUIStyle.none))
            {
                string key = Key(view);
                _clicks.Add(() => _dismissed = key);
            }
        }

        private void DrawLobby(float now)
        {
            // The lobby is laid out in menu units, not art pixels, top to bottom.
            GUI.DrawTexture(_tableRect, _art.Table);

            float x = _tableRect.x + U(24), wide = _tableRect.width - U(48);
            float top = _tableRect.y + U(18), bottom = _tableRect.yMax - U(18);
            float row = U(28);
            float y = top;
            GUI.Label(new Rect(x, y, wide, U(34)), "<b>Go Fish</b>", _titleStyle);
            y += U(34);
            GUI.Label(new Rect(x, y, wide, U(22)), "Ask for cards and make books of four. Most books wins.", _dimCentreStyle);
            y += U(36);

            GUI.Label(new Rect(x, y, wide, U(22)), "<b>Start a table</b>", _headStyle);
            y += U(26);
            float sx = x;
            GUI.Label(new Rect(sx, y, U(64), row), "Players", _textStyle);
            sx += U(64);
            // The saved seat count is clamped, so an out-of-range setting still shows a valid
            // pick.
            int pick = Mathf.Clamp(S.GoFishSeats.Value, GoFish.MinSeats, GoFish.MaxSeats);
            for (int n = GoFish.MinSeats; n <= GoFish.MaxSeats; n++)
            {
                // Each loop pass copies n, since a C# for-loop variable is shared by every closure
                // made in the loop.
                int players = n;
                if (GUI.Button(new Rect(sx, y, U(32), row), n.ToString(), players == pick ? _pickedStyle : _buttonStyle))
                    _clicks.Add(() => S.GoFishSeats.Value = players);
                sx += U(36);
            }
            float start = U(130);
            if (GUI.Button(new Rect(x + wide - start, y, start, row), "Start a table", _buttonStyle))
            {
                // Starting a table also clears any lobby notice.
                _clicks.Add(() => { _tables.StartTable(Mathf.Clamp(S.GoFishSeats.Value, GoFish.MinSeats, GoFish.MaxSeats), Time.unscaledTime); _notice = null; });
            }
            y += row + U(4);
            bool connected = _tables.InLobby;
            string where = "Computer players fill the empty seats." + (connected ? " Anyone here with Card Table can join from their Go Fish tab, taking a computer player's seat." : "");
            // This line wraps, so its height is measured before the next heading is placed.
            float h = _dimStyle.CalcHeight(new GUIContent(where), wide);
            GUI.Label(new Rect(x, y, wide, h), where, _dimStyle);
            y += h + U(18);

            GUI.Label(new Rect(x, y, wide, U(22)), "<b>Tables here</b>", _headStyle);
            y += U(26);
            // While joining, only the join in progress and its Cancel are shown in place of the
            // table list.
            GoFishClient joining = _tables.Joining ? _tables.Joined : null;
            if (joining != null)
            {
                GUI.Label(new Rect(x, y, wide - U(100), row), "Joining " + Players.Name(joining.HostId) + "'s table...", _rowStyle);
                if (GUI.Button(new Rect(x + wide - U(90), y, U(90), row), "Cancel", _buttonStyle))
                    _clicks.Add(() => _tables.LeaveTable(Time.unscaledTime));
                y += row + U(6);
            }
            else if (!connected)
            {
                GUI.Label(new Rect(x, y, wide, U(40)), "Other players' tables show here when you're in a session.", _dimStyle);
                y += U(40);
            }
            else if (_tables.Others.Count == 0)
            {
                GUI.Label(new Rect(x, y, wide, U(40)), "Nobody here has a table open. Start one, and others with Card Table will see it here.", _dimStyle);
                y += U(40);
            }
            else
            {
                foreach (TableInfo info in _tables.Others.OrderBy(t => t.Host))
                {
                    // Stops before the last rows, leaving room for the notice at the bottom.
                    if (y + row > bottom - U(26)) break;
                    float button = U(90);
                    string who = info.Humans.Count == 1 ? "1 person" : info.Humans.Count + " people";
                    string label = Players.Name(info.Host) + "'s table  <color=#FFFFFF99>" + who + ", " + info.Seats + " seats" + (info.Over ? ", between games" : "") + "</color>";
                    GUI.Label(new Rect(x, y, wide - button - U(8), row), label, _rowStyle);
                    bool open = info.FreeSeats > 0;
                    bool wasEnabled = GUI.enabled;
                    // Full tables get a disabled button; the previous enabled state is restored
                    // for the rows after.
                    GUI.enabled = open;
                    TableInfo pickInfo = info;
                    if (GUI.Button(new Rect(x + wide - button, y, button, row), open ? "Join" : "Full", _buttonStyle))
                        _clicks.Add(() => _tables.Join(pickInfo, Time.unscaledTime));
                    GUI.enabled = wasEnabled;
                    y += row + U(4);
                }
            }

            // A notice shows here only until its time runs out.
            if (_notice != null && now < _noticeUntil)
                GUI.Label(new Rect(x, bottom - U(24), wide, U(24)), _notice, _centreStyle);
        }

        /// <summary>What's on the status row beside the title.</summary>
        public void DrawStatus(Rect row, float unit)
        {
            _unit = unit;
            MakeStyles();
            float now = Time.unscaledTime;
            float right = row.xMax;
            // The view is ignored once the tables have no current table, even before Update has
            // forgotten it.
            GoFishView view = _tables.Current != null ? _view : null;

            if (_tables.Hosting != null)
            {
                GoFishHost host = _tables.Hosting;
                bool leaveConfirm = now <= _confirmLeaveUntil;
                // Leaving needs two clicks within 3 s while guests are seated or the game is
                // running; arming it also disarms New game. Otherwise one click leaves.
                right = StatusButton(row, right, leaveConfirm ? "Sure? Click again" : "Leave table", () =>
                {
                    if (host.HasGuests || !host.Over)
                    {
                        if (Time.unscaledTime > _confirmLeaveUntil) { _confirmLeaveUntil = Time.unscaledTime + ConfirmTime; _confirmNewUntil = -1f; return; }
                    }
                    _confirmLeaveUntil = -1f;
                    _tables.LeaveTable(Time.unscaledTime);
                });
                bool newConfirm = now <= _confirmNewUntil;
                right = StatusButton(row, right, newConfirm ? "Sure? Click again" : "New game", () =>
                {
                    // A new game mid-game needs a second click within 3 s; after the game is over
                    // one click deals again.
                    if (!host.Over && Time.unscaledTime > _confirmNewUntil) { _confirmNewUntil = Time.unscaledTime + ConfirmTime; _confirmLeaveUntil = -1f; return; }
                    _confirmNewUntil = -1f;
                    host.NewGame(Time.unscaledTime);
                });
            }
            else if (_tables.Joined != null)
            {
                // A guest gets one button: Cancel while joining, Leave table once seated.
                right = StatusButton(row, right, _tables.Joining ? "Cancel" : "Leave table", () => _tables.LeaveTable(Time.unscaledTime));
            }

            string text;
            // A notice takes the row only while a view is shown; the lobby shows notices itself.
            if (_notice != null && now < _noticeUntil && view != null) text = _notice;
            else if (view == null) text = "";
            else if (view.Over)
            {
                List<int> winners = view.Winners();
                text = winners.Contains(view.MySeat)
                    ? (winners.Count > 1 ? "Game over: you tied for the win" : "Game over: you won!")
                    : "Game over: " + string.Join(" and ", winners.Select(s => SeatName(s, true))) + (winners.Count > 1 ? " tied" : " won");
                // A guest is also told who to wait for, since only the host can deal again.
                if (_tables.Joined != null) text += "  ·  waiting for " + Players.Name(_tables.Joined.HostId);
            }
            else if (view.MyTurn)
            {
                // Your turn reads "Asking..." while the ask is pending, otherwise it prompts for
                // whichever step comes next.
                text = _tables.Joined != null && _tables.Joined.AskPending(now)
                    ? "Asking..."
                    : _picked >= 0 ? "<color=#F5D061FF><b>Your turn</b></color>  ·  now click who to ask for " + Plural(_picked) : "<color=#F5D061FF><b>Your turn</b></color>  ·  pick a card, then who to ask";
            }
            else
            {
                text = SeatName(view.Turn, true) + "'s turn";
            }
            GUI.Label(new Rect(row.x, row.y, Mathf.Max(0, right - row.x), row.height), text, _statusStyle);
        }

        /// <summary>A small button, working in from the right, and the x of the next one along.</summary>
        private float StatusButton(Rect row, float right, string label, Action action)
        {
            // At least 40 units wide, or the label plus 16. The returned x leaves a 4-unit gap for
            // the next button to its left.
            float width = Mathf.Max(U(40), _buttonStyle.CalcSize(new GUIContent(label)).x + U(16));
            Rect button = new Rect(right - width, row.y + U(2), width, row.height - U(4));
            if (GUI.Button(button, label, _buttonStyle)) _clicks.Add(action);
            return button.x - U(4);
        }

        private string SeatName(int seat, bool capital)
        {
            // Your own seat is always "You"; computer seats use the bot's name and people use
            // their player name.
            if (seat == _view.MySeat) return capital ? "You" : "you";
            SeatView player = _view.Seats[seat];
            return player.IsBot ? Players.Bot(player.Bot) : Players.Name(player.Who);
        }

        /// <summary>
        /// A fish event is hidden only when it drew a card of unknown rank; empty-pond fishes and
        /// fishes with a known rank are shown.
        /// </summary>
        private static bool ShownInLog(FishEvent e) => e.Kind != FishEventKind.Fish || e.Rank >= 0 || e.Count <= 0;

        private string LogLine(FishEvent e)
        {
            // An event seat outside the table's range reads as "Someone".
            string who = e.Seat >= 0 && e.Seat < _view.SeatCount ? SeatName(e.Seat, true) : "Someone";
            switch (e.Kind)
            {
                case FishEventKind.Deal: return "New game: " + e.Count + " cards each";
                case FishEventKind.Ask:
                {
                    string from = e.Target >= 0 && e.Target < _view.SeatCount ? SeatName(e.Target, false) : "someone";
                    return who + " asked " + from + " for " + Plural(e.Rank) + ": " + (e.Count == 0 ? "Go fish" : "got " + e.Count);
                }
                // A fish that drew nothing means the pond ran dry.
                case FishEventKind.Fish: return e.Count != 0 ? who + " fished " + Single(e.Rank) + ", so goes again" : "The pond is empty";
                case FishEventKind.Draw: return who + " drew a card from the pond";
                case FishEventKind.Book: return who + " made a book of " + Plural(e.Rank) + "!";
                case FishEventKind.Out: return who + " ran out of cards";
                case FishEventKind.Join: return e.Seat == _view.MySeat ? "You sat down" : Players.Name(e.Who) + " sat down";
                // The leaving person comes from e.Who, while e.Seat names whoever now plays that
                // seat.
                case FishEventKind.Leave: return Players.Name(e.Who) + " left, and " + who + " took over";
                case FishEventKind.Over: return "Game over";
                default: return "";
            }
        }

        /// <summary>A rank in the plural: "Aces", "4s", "Kings".</summary>
        private static string Plural(int rank)
        {
            switch (rank)
            {
                case 1: return "Aces";
                case 11: return "Jacks";
                case 12: return "Queens";
                case 13: return "Kings";
                // Number ranks just get an "s": 4 becomes "4s".
                default: return rank + "s";
            }
        }

        /// <summary>"an Ace", "a Queen" ... by sound, the way it reads aloud.</summary>
        private static string Single(int rank)
        {
            switch (rank)
            {
                case 1: return "an Ace";
                case 11: return "a Jack";
                case 12: return "a Queen";
                case 13: return "a King";
                // 8 is the only number rank read with "an"; 7 gives "a 7".
                case 8: return "an 8";
                default: return "a " + rank;
            }
        }

        /// <summary>
        /// One line said above a seat, shown from its start time until BubbleTime has passed.
        /// </summary>
        private struct Bubble
        {
            public int Seat;
            public string Text;
            public float Start;
        }

        /// <summary>
        /// A card crossing the table: -1 draws a back, and Early means it is drawn at From before
        /// Start.
        /// </summary>
        private struct Fly
        {
            public int Card;
            public Vector2 From;
            public Vector2 To;
            public float Start;
            public bool Early;
        }

        /// <summary>
        /// A card of yours easing from From to its resting place, from Start over SlideTime.
        /// </summary>
        private struct Slide
        {
            public Vector2 From;
            public float Start;
        }
    }
}
