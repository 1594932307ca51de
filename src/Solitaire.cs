/*
 * Models a seven-pile solitaire game with cards as integers 0 to 51 held in lists for the stock,
 * waste, four foundations and seven tableau piles. Each tableau pile also has a count of face-down
 * cards at its bottom. Deal or Load sets up a position, and the Can and Fits methods decide what
 * is legal. Move and Draw push a snapshot onto a capped history before changing anything, and Undo
 * pops it. Auto-finish plays foundation moves and draws on a probe copy or on the live game. Save
 * and Load convert to the plain Saved form that the store serializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CardTable
{
    internal sealed class Solitaire
    {
        public const int Piles = 7, FoundationCount = 4;
        const int MaxHistory = 1000;
        public readonly List<int> Stock = new List<int>(), Waste = new List<int>();
        /// <summary>
        /// NewLists gives every slot its own empty list, and the lists are never replaced, only
        /// refilled.
        /// </summary>
        public readonly List<int>[] Foundations = NewLists(FoundationCount), Tableau = NewLists(Piles);
        /// <summary>
        /// Cards at an index at or above FaceDown[i] in tableau pile i are face up, and those below
        /// are hidden.
        /// </summary>
        public readonly int[] FaceDown = new int[Piles];
        readonly List<State> _history = new List<State>();
        /// <summary>
        /// WasteFanned is how many waste cards the last draw put out. Moves counts moves, draws and
        /// undos alike.
        /// </summary>
        public int WasteFanned, Moves;
        /// <summary>
        /// Counts draws made during auto-finish since its last foundation move, to stop endless
        /// cycling.
        /// </summary>
        int _idleDraws;
        public double Seconds;
        public bool Counted, DrawThree;
        public bool CanUndo => _history.Count > 0;
        public bool Started => Moves > 0;
        public bool Won => Foundations.All(f => f.Count == 13);

        public void Deal(Random random)
        {
            var cards = Enumerable.Range(0, 52).ToList();
            // A Fisher–Yates shuffle, with j drawn from 0 to i inclusive.
            for (int i = cards.Count - 1; i > 0; i--) { int j = random.Next(i + 1); int t = cards[i]; cards[i] = cards[j]; cards[j] = t; }
            Stock.Clear(); Waste.Clear();
            foreach (var list in Foundations.Concat(Tableau)) list.Clear();
            int at = 0;
            // Row r adds one card to each pile from r to 6, so pile p ends with p + 1 cards. That
            // uses 28 cards, leaving 24 for the stock.
            for (int row = 0; row < Piles; row++) for (int pile = row; pile < Piles; pile++) Tableau[pile].Add(cards[at++]);
            // Pile i keeps i hidden cards, so only its top card starts face up.
            for (int i = 0; i < Piles; i++) FaceDown[i] = i;
            Stock.AddRange(cards.Skip(at));
            WasteFanned = Moves = 0; Seconds = 0; Counted = false; _history.Clear(); _idleDraws = 0;
        }

        // The classic deal: one card across the top, then two, and so on.
        public IEnumerable<int> DealOrder()
        {
            // Replays the same row-by-row order as Deal, skipping rows a pile no longer reaches.
            for (int row = 0; row < Piles; row++) for (int pile = row; pile < Piles; pile++) if (row < Tableau[pile].Count) yield return Tableau[pile][row];
        }

        public List<int> Pile(PileId pile)
        {
            switch (pile.Kind) { case PileKind.Stock: return Stock; case PileKind.Waste: return Waste; case PileKind.Foundation: return Foundations[pile.Index]; default: return Tableau[pile.Index]; }
        }

        public bool IsFaceUp(PileId pile, int index)
        {
            switch (pile.Kind) { case PileKind.Stock: return false; case PileKind.Tableau: return index >= FaceDown[pile.Index]; default: return true; }
        }

        public bool CanPickUp(PileId pile, int index)
        {
            var cards = Pile(pile);
            if (index < 0 || index >= cards.Count) return false;
            // The stock is never picked from. In the tableau, any face-up card can be lifted with
            // everything above it, but elsewhere only the top card can.
            switch (pile.Kind) { case PileKind.Stock: return false; case PileKind.Tableau: return index >= FaceDown[pile.Index]; default: return index == cards.Count - 1; }
        }

        public bool FitsFoundation(int card, int foundation)
        {
            var f = Foundations[foundation];
            if (f.Count == 0) return Cards.Rank(card) == 1;
            int top = f[f.Count - 1];
            return Cards.Suit(top) == Cards.Suit(card) && Cards.Rank(card) == Cards.Rank(top) + 1;
        }

        public int FoundationFor(int card)
        {
            // A started foundation that fits wins first. Only a rank-1 card with no such match
            // takes the first empty one. The result is -1 otherwise.
            for (int i = 0; i < FoundationCount; i++) if (Foundations[i].Count > 0 && FitsFoundation(card, i)) return i;
            if (Cards.Rank(card) == 1) for (int i = 0; i < FoundationCount; i++) if (Foundations[i].Count == 0) return i;
            return -1;
        }

        public bool FitsTableau(int card, int pile)
        {
            var cards = Tableau[pile];
            // An empty pile takes only rank 13; otherwise the card must be the other colour and
            // one rank lower.
            if (cards.Count == 0) return Cards.Rank(card) == 13;
            int top = cards[cards.Count - 1];
            return Cards.IsRed(top) != Cards.IsRed(card) && Cards.Rank(card) == Cards.Rank(top) - 1;
        }

        public bool CanMove(PileId from, int index, PileId to)
        {
            if (from == to || !CanPickUp(from, index)) return false;
            var cards = Pile(from);
            int card = cards[index];
            switch (to.Kind)
            {
                // Only a single top card can go to a foundation, never a carried stack.
                case PileKind.Foundation: return index == cards.Count - 1 && FitsFoundation(card, to.Index);
                case PileKind.Tableau: return FitsTableau(card, to.Index);
                default: return false;
            }
        }

        // Foundation first, then the tableau; empty piles only for a king.
        public PileId? BestMove(PileId from, int index)
        {
            if (!CanPickUp(from, index)) return null;
            var cards = Pile(from);
            int card = cards[index];
            if (index == cards.Count - 1 && from.Kind != PileKind.Foundation)
            {
                int foundation = FoundationFor(card);
                if (foundation >= 0) return PileId.Foundation(foundation);
            }
            // Piles holding cards are tried before empty ones.
            for (int i = 0; i < Piles; i++) if (Tableau[i].Count > 0 && CanMove(from, index, PileId.Tableau(i))) return PileId.Tableau(i);
            // Lifting a whole tableau pile onto another empty pile would change nothing, so that
            // case skips empty targets.
            if (from.Kind != PileKind.Tableau || index != 0) for (int i = 0; i < Piles; i++) if (Tableau[i].Count == 0 && CanMove(from, index, PileId.Tableau(i))) return PileId.Tableau(i);
            return null;
        }

        public bool Move(PileId from, int index, PileId to)
        {
            if (!CanMove(from, index, to)) return false;
            Remember();
            var cards = Pile(from);
            // The chosen card and everything above it move together in the same order.
            var carried = cards.GetRange(index, cards.Count - index);
            cards.RemoveRange(index, carried.Count);
            Pile(to).AddRange(carried);
            if (from.Kind == PileKind.Tableau) TurnOverTop(from.Index);
            // Taking the top waste card uses up one fanned card, never going below zero.
            if (from.Kind == PileKind.Waste) WasteFanned = Math.Max(0, WasteFanned - 1);
            Moves++;
            return true;
        }

        public bool Draw()
        {
            if (Stock.Count == 0 && Waste.Count == 0) return false;
            Remember();
            // The top of each list is its last element. Reversing the waste therefore puts
            // Waste[0], the earliest card played there, back on top of the stock.
            if (Stock.Count == 0)
            {
                // Flip the waste back over, keeping its order.
                for (int i = Waste.Count - 1; i >= 0; i--) Stock.Add(Waste[i]);
                Waste.Clear();
                WasteFanned = 0;
            }
            else
            {
                // With draw three and two cards left, drawn is 2 and WasteFanned becomes 2.
                int drawn = Math.Min(DrawThree ? 3 : 1, Stock.Count);
                for (int i = 0; i < drawn; i++)
                {
                    Waste.Add(Stock[Stock.Count - 1]);
                    Stock.RemoveAt(Stock.Count - 1);
                }
                WasteFanned = drawn;
            }
            Moves++;
            return true;
        }

        public bool Undo()
        {
            if (_history.Count == 0) return false;
            var state = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            Restore(state);
            // Undo counts as a move and starts a fresh auto-finish draw cycle.
            Moves++;
            _idleDraws = 0;
            return true;
        }

        void TurnOverTop(int pile)
        {
            int cards = Tableau[pile].Count;
            // Keeps FaceDown below the pile size: 3 cards with FaceDown 3 becomes 2, turning the
            // new top face up. An empty pile resets to 0.
            if (cards > 0 && FaceDown[pile] >= cards) FaceDown[pile] = cards - 1;
            if (cards == 0) FaceDown[pile] = 0;
        }

        // --- Finishing up: only once nothing is hidden ----------------------
        public bool CanAutoFinish => !Won && FaceDown.All(n => n == 0);

        // A fresh draw cycle, so a finish starting mid-game isn't reined in by
        // the draws before it.
        public void StartAutoFinish() { _idleDraws = 0; }

        public bool AutoFinishWins()
        {
            // The probe is built from Save and Load, so the trial run never touches this game or
            // its history.
            if (!CanAutoFinish) return false;
            Solitaire probe = new Solitaire();
            if (!probe.Load(Save())) return false;
            probe.StartAutoFinish();
            // The 5000-step cap bounds the loop even if the steps never stop on their own.
            for (int i = 0; i < 5000 && probe.AutoFinishStep(); i++) { }
            return probe.Won;
        }

        public bool AutoFinishStep()
        {
            PileId? from = null;
            int fromIndex = -1, lowest = int.MaxValue;
            // Among tableau tops and then the waste top, the lowest rank that can go to a
            // foundation wins. A tie keeps the first one found, because Consider only accepts a
            // strictly lower rank.
            for (int i = 0; i < Piles; i++) Consider(PileId.Tableau(i), ref from, ref fromIndex, ref lowest);
            Consider(PileId.Waste, ref from, ref fromIndex, ref lowest);
            if (from.HasValue)
            {
                int card = Pile(from.Value)[fromIndex];
                _idleDraws = 0;
                return Move(from.Value, fromIndex, PileId.Foundation(FoundationFor(card)));
            }
            int left = Stock.Count + Waste.Count;
            // Draws move cards only between stock and waste, so left stays fixed. With 10 cards
            // left, up to 12 draws in a row are allowed before giving up.
            if (left <= 0 || _idleDraws > left + 1) return false;
            _idleDraws++;
            return Draw();
        }

        void Consider(PileId pile, ref PileId? from, ref int fromIndex, ref int lowest)
        {
            var cards = Pile(pile);
            if (cards.Count == 0) return;
            int card = cards[cards.Count - 1];
            int rank = Cards.Rank(card);
            if (rank >= lowest || FoundationFor(card) < 0) return;
            lowest = rank; from = pile; fromIndex = cards.Count - 1;
        }

        void Remember()
        {
            _history.Add(new State
            {
                Stock = Stock.ToArray(), Waste = Waste.ToArray(),
                Foundations = Foundations.Select(f => f.ToArray()).ToArray(),
                Tableau = Tableau.Select(t => t.ToArray()).ToArray(), FaceDown = (int[])FaceDown.Clone(),
                WasteFanned = WasteFanned,
            });
            // Past 1000 snapshots, the oldest is dropped, so undo reaches back at most 1000 steps.
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
        }

        void Restore(State state)
        {
            Refill(Stock, state.Stock); Refill(Waste, state.Waste);
            for (int i = 0; i < FoundationCount; i++) Refill(Foundations[i], state.Foundations[i]);
            for (int i = 0; i < Piles; i++) Refill(Tableau[i], state.Tableau[i]);
            Array.Copy(state.FaceDown, FaceDown, Piles);
            WasteFanned = state.WasteFanned;
        }

        static void Refill(List<int> list, int[] cards) { list.Clear(); list.AddRange(cards); }
        static List<int>[] NewLists(int count) { var lists = new List<int>[count]; for (int i = 0; i < count; i++) lists[i] = new List<int>(); return lists; }

        public Saved Save() => new Saved
        {
            Stock = Stock.ToList(), Waste = Waste.ToList(),
            Foundations = Foundations.Select(f => f.ToList()).ToList(),
            Tableau = Tableau.Select(t => t.ToList()).ToList(), FaceDown = FaceDown.ToList(),
            WasteFanned = WasteFanned, DrawThree = DrawThree,
            Moves = Moves, Seconds = Seconds, Counted = Counted,
        };

        public bool Load(Saved saved)
        {
            // Any missing list or wrong pile count rejects the save.
            if (saved?.Stock == null || saved.Waste == null || saved.Foundations?.Count != FoundationCount || saved.Tableau?.Count != Piles || saved.FaceDown?.Count != Piles || saved.Foundations.Any(f => f == null) || saved.Tableau.Any(t => t == null)) return false;
            var all = saved.Stock.Concat(saved.Waste).Concat(saved.Foundations.SelectMany(f => f)).Concat(saved.Tableau.SelectMany(t => t)).ToList();
            // The cards must be exactly the 52 distinct values from 0 to 51.
            if (all.Count != 52 || all.Any(c => c < 0 || c >= 52) || all.Distinct().Count() != 52) return false;
            // Each foundation must run ranks 1, 2, 3 and so on in its first card's suit.
            foreach (var foundation in saved.Foundations) for (int i = 0; i < foundation.Count; i++) if (Cards.Rank(foundation[i]) != i + 1 || Cards.Suit(foundation[i]) != Cards.Suit(foundation[0])) return false;
            // Face-down counts must fit the same rule that TurnOverTop keeps.
            for (int i = 0; i < Piles; i++) { int down = saved.FaceDown[i], cards = saved.Tableau[i].Count; if (down < 0 || (cards > 0 && down >= cards) || (cards == 0 && down != 0)) return false; }
            // Nothing is changed until every check passes, so a rejected save leaves the current
            // game intact.
            Refill(Stock, saved.Stock.ToArray()); Refill(Waste, saved.Waste.ToArray());
            for (int i = 0; i < FoundationCount; i++) Refill(Foundations[i], saved.Foundations[i].ToArray());
            for (int i = 0; i < Piles; i++) { Refill(Tableau[i], saved.Tableau[i].ToArray()); FaceDown[i] = saved.FaceDown[i]; }
            // WasteFanned is clamped to between 0 and the smaller of 3 and the waste size.
            WasteFanned = Math.Max(0, Math.Min(Math.Min(3, saved.WasteFanned), Waste.Count));
            DrawThree = saved.DrawThree;
            Moves = Math.Max(0, saved.Moves); Seconds = Math.Max(0, saved.Seconds); Counted = saved.Counted;
            // History is not saved, so a loaded game starts with nothing to undo.
            _history.Clear(); _idleDraws = 0;
            return true;
        }

        sealed class State
        {
            /// <summary>
            /// Snapshots leave out DrawThree, Moves, Seconds and Counted, so undo does not restore
            /// them.
            /// </summary>
            public int[] Stock, Waste, FaceDown;
            public int[][] Foundations, Tableau;
            public int WasteFanned;
        }

        // This is what gets written out, so these names are the save format.
        internal sealed class Saved
        {
            /// <summary>
            /// Every list is copied on Save, so a saved snapshot does not follow later play.
            /// </summary>
            public List<int> Stock, Waste, FaceDown;
            public List<List<int>> Foundations, Tableau;
            public int WasteFanned, Moves;
            public bool DrawThree, Counted;
            public double Seconds;
        }
    }
}
