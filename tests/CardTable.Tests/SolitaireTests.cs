/*
 * Tests the Solitaire rules and its save handling on exact positions, not random deals. Position
 * turns a few chosen piles into a full Saved and puts the rest of the 52 cards into the stock.
 * Game loads that save and fails the test if Load refuses it. Snap flattens every pile, the
 * face-down counts and WasteFanned into one string, so the undo, auto-finish and refused-load
 * tests can compare two states whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CardTable.Tests
{
    public class SolitaireTests
    {
        /// <summary>
        /// C, D, H and S make a card of suit 0, 1, 2 or 3 at the given rank. The tests use ranks
        /// from 1 for the ace to 13 for the king.
        /// </summary>
        static int C(int rank) => Cards.Make(0, rank);
        static int D(int rank) => Cards.Make(1, rank);
        static int H(int rank) => Cards.Make(2, rank);
        static int S(int rank) => Cards.Make(3, rank);
        static PileId T(int pile) => PileId.Tableau(pile);
        static readonly PileId F0 = PileId.Foundation(0);

        // Piles as given, face up unless down says otherwise; every card not placed goes to the stock.
        static Solitaire.Saved Position(int[][] tableau, int[] down = null, int[][] foundations = null, int[] waste = null)
        {
            // Pads the given piles with empty ones up to count, so piles not given start empty.
            List<List<int>> Lists(int[][] given, int count) =>
                Enumerable.Range(0, count).Select(i => (given != null && i < given.Length ? given[i] : new int[0]).ToList()).ToList();
            var t = Lists(tableau, 7);
            var f = Lists(foundations, 4);
            var w = (waste ?? new int[0]).ToList();
            var used = t.SelectMany(p => p).Concat(f.SelectMany(p => p)).Concat(w).ToHashSet();
            // FaceDown is padded with zeros to seven counts, so down {1} gives {1,0,0,0,0,0,0}.
            // The stock holds the unused cards in ascending order, so its last card is the highest
            // unused one.
            return new Solitaire.Saved
            {
                Tableau = t, Foundations = f, Waste = w,
                FaceDown = (down ?? new int[0]).Concat(new int[7]).Take(7).ToList(),
                Stock = Enumerable.Range(0, 52).Where(c => !used.Contains(c)).ToList(),
            };
        }

        static Solitaire Game(Solitaire.Saved saved)
        {
            var game = new Solitaire();
            Assert.True(game.Load(saved));
            return game;
        }

        /// <summary>
        /// Piles are joined with commas and split by bars, so moving a card between two
        /// neighbouring piles still changes the string.
        /// </summary>
        static string Snap(Solitaire g) =>
            string.Join("|", new[] { g.Stock, g.Waste }.Concat(g.Foundations).Concat(g.Tableau).Select(p => string.Join(",", p)))
            + "|" + string.Join(",", g.FaceDown) + "|" + g.WasteFanned;

        /// <summary>
        /// Suits(10, 0, 1) gives two piles, ranks 1 to 10 in suit 0 and then in suit 1, ready to
        /// use as foundations.
        /// </summary>
        static int[][] Suits(int upTo, params int[] suits) =>
            suits.Select(s => Enumerable.Range(1, upTo).Select(r => Cards.Make(s, r)).ToArray()).ToArray();

        [Fact]
        public void FoundationsStartFromAnAceAndClimbInOneSuitOneTopCardAtATime()
        {
            var g = Game(Position(new[] { new[] { C(2) }, new[] { C(1) }, new[] { D(2) }, new[] { C(3), H(2) } }));

            // C(2) cannot start an empty foundation and fits only after C(1). D(2) is refused for
            // its suit.
            Assert.False(g.CanMove(T(0), 0, F0));
            Assert.True(g.Move(T(1), 0, F0));
            Assert.False(g.CanMove(T(2), 0, F0));
            Assert.True(g.Move(T(0), 0, F0));
            Assert.Equal(new[] { C(1), C(2) }, g.Foundations[0]);
            // Pile 3 holds C(3) under H(2), so index 0 there picks up two cards, which a
            // foundation refuses.
            Assert.False(g.CanMove(T(3), 0, F0));
        }

        [Fact]
        public void TheTableauTakesTheOtherColourOneLowerAndAnEmptyPileOnlyAKing()
        {
            var g = Game(Position(new[] { new[] { S(7) }, new[] { H(6) }, new[] { C(6) }, new[] { H(5) }, new int[0], new[] { D(12) }, new[] { S(13) } }));

            // S(7) takes H(6) but not C(6), which is of its own colour, nor H(5), which is two
            // ranks lower. The empty pile 4 refuses a queen and takes the king.
            Assert.True(g.CanMove(T(1), 0, T(0)));
            Assert.False(g.CanMove(T(2), 0, T(0)));
            Assert.False(g.CanMove(T(3), 0, T(0)));
            Assert.False(g.CanMove(T(5), 0, T(4)));
            Assert.True(g.CanMove(T(6), 0, T(4)));
        }

        [Fact]
        public void ARunMovesWholeAndTheCardItUncoversTurnsUp()
        {
            // Pile 0 is D(9) face down under S(7) and H(6).
            var g = Game(Position(new[] { new[] { D(9), S(7), H(6) }, new[] { H(8) } }, down: new[] { 1 }));

            // A face-down card cannot be picked up. Index 1 moves S(7) and H(6) together.
            Assert.False(g.CanPickUp(T(0), 0));
            Assert.True(g.Move(T(0), 1, T(1)));

            Assert.Equal(new[] { H(8), S(7), H(6) }, g.Tableau[1]);
            Assert.Equal(new[] { D(9) }, g.Tableau[0]);
            // With its cover gone, D(9) turns face up.
            Assert.True(g.IsFaceUp(T(0), 0));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DrawsComeOffTheStockEndAndRecyclingTheWasteKeepsTheOrder(bool three)
        {
            // Cards 0 to 46 fill the seven piles, six of seven cards and one of five, which leaves
            // 47 to 51 in the stock.
            var g = Game(Position(Enumerable.Range(0, 47).Chunk(7).ToArray()));
            g.DrawThree = three;
            var stock = g.Stock.ToList();

            // Draws take from the end of the stock, 51 first.
            Assert.True(g.Draw());
            Assert.Equal(three ? new[] { 51, 50, 49 } : new[] { 51 }, g.Waste);
            while (g.Stock.Count > 0) g.Draw();
            // Both draw sizes leave the same waste order. With three, the last draw had only 48
            // and 47, so two cards are fanned.
            Assert.Equal(new[] { 51, 50, 49, 48, 47 }, g.Waste);
            Assert.Equal(three ? 2 : 1, g.WasteFanned);

            // Drawing from an empty stock turns the waste back into the stock in its original
            // order.
            Assert.True(g.Draw());
            Assert.Equal(stock, g.Stock);
            Assert.Empty(g.Waste);
        }

        [Fact]
        public void UndoRestoresThePositionAndIsRefusedWithNothingToUndo()
        {
            var g = Game(Position(new[] { new[] { D(9), S(7) }, new[] { H(8) } }, down: new[] { 1 }));
            Assert.False(g.Undo());
            // H(8) is not one below S(7), so the move fails and leaves nothing to undo.
            Assert.False(g.Move(T(1), 0, T(0)));
            Assert.False(g.CanUndo);
            var before = Snap(g);

            g.Move(T(0), 1, T(1));
            g.Draw();
            // The two undos step back the draw and then the move, which turns D(9) face down
            // again.
            Assert.True(g.Undo());
            Assert.True(g.Undo());

            Assert.Equal(before, Snap(g));
            Assert.False(g.IsFaceUp(T(0), 0));
            Assert.False(g.Undo());

            // All 52 cards sit in the tableau, so there is nothing to draw or recycle, and the
            // failed draw records nothing.
            var bare = Game(Position(Enumerable.Range(0, 52).Chunk(8).ToArray()));
            Assert.False(bare.Draw());
            Assert.False(bare.CanUndo);
        }

        [Fact]
        public void BestMovePrefersAFoundationAndNeverShufflesAKingBetweenEmptyPiles()
        {
            var g = Game(Position(
                new[] { new[] { S(3) }, new[] { H(2) }, new[] { S(13) }, new int[0], new[] { D(5), C(13) } },
                down: new[] { 0, 0, 0, 0, 1 }, foundations: new[] { new[] { H(1) } }, waste: new[] { D(13) }));

            // H(2) could also go onto S(3), but the foundation holding H(1) wins.
            Assert.Equal(F0, g.BestMove(T(1), 0));
            // A king already alone on its pile gains nothing from an empty pile, so there is no
            // best move.
            Assert.Null(g.BestMove(T(2), 0));
            // The king over face-down D(5) and the king in the waste both go to the empty pile 3.
            // A foundation card has no best move.
            Assert.Equal(T(3), g.BestMove(T(4), 1));
            Assert.Equal(T(3), g.BestMove(PileId.Waste, 0));
            Assert.Null(g.BestMove(F0, 0));
        }

        [Fact]
        public void AutoFinishNeedsNothingFaceDownAndIsTriedOnACopy()
        {
            var piles = new[] { new[] { S(13), H(12), C(11) }, new[] { H(13), C(12), D(11) }, new[] { C(13), D(12) } };
            var tens = Suits(10, 0, 1, 2, 3);
            // Foundations hold ace to ten in every suit and the piles hold the rest. One face-down
            // card is enough to rule auto-finish out.
            Assert.False(Game(Position(piles, down: new[] { 1 }, foundations: tens)).CanAutoFinish);

            var g = Game(Position(piles, foundations: tens));
            Assert.True(g.CanAutoFinish);
            var before = Snap(g);
            // The win is found on a copy, so the position, the move count and the undo history
            // stay untouched.
            Assert.True(g.AutoFinishWins());
            Assert.Equal(before, Snap(g));
            Assert.Equal(0, g.Moves);
            Assert.False(g.CanUndo);

            // Nothing here is face down, but C(1) lies under C(2), so CanAutoFinish passes while
            // the trial fails.
            var stuck = Game(Position(new[] { new[] { C(1), C(2) } }, foundations: new[] { new int[0] }.Concat(Suits(13, 1, 2, 3)).ToArray()));
            Assert.True(stuck.CanAutoFinish);
            Assert.False(stuck.AutoFinishWins());
        }

        /// <summary>
        /// A save that Load accepts, used as the base that each fault changes in one way.
        /// </summary>
        static Solitaire.Saved Sound() =>
            Position(new[] { new[] { C(5), D(9) }, new int[0], new[] { H(2) } }, down: new[] { 1 }, foundations: new[] { new[] { S(1), S(2) } });

        [Theory]
        [InlineData("no stock")]
        [InlineData("no tableau")]
        [InlineData("six piles")]
        [InlineData("six face-down counts")]
        [InlineData("a card extra")]
        [InlineData("a card twice")]
        [InlineData("card 52")]
        [InlineData("foundation from a two")]
        [InlineData("foundation of two suits")]
        [InlineData("whole pile face down")]
        [InlineData("empty pile face down")]
        [InlineData("negative face down")]
        public void LoadRefusesABrokenSaveAndLeavesTheGameAsItWas(string fault)
        {
            // Proves the base loads, so each refusal below comes from its fault alone.
            Assert.True(new Solitaire().Load(Sound()));
            var s = Sound();
            switch (fault)
            {
                case "no stock": s.Stock = null; break;
                case "no tableau": s.Tableau = null; break;
                case "six piles": s.Tableau.RemoveAt(1); break;
                case "six face-down counts": s.FaceDown.RemoveAt(6); break;
                case "a card extra": s.Stock.Add(s.Stock[0]); break;
                case "a card twice": s.Stock[0] = s.Stock[1]; break;
                case "card 52": s.Stock[0] = 52; break;
                // S(1) goes back to the stock, so the card count holds and only the foundation's
                // start is wrong.
                case "foundation from a two": s.Foundations[0].RemoveAt(0); s.Stock.Add(S(1)); break;
                // D(2) and S(2) trade places, so every card is still there once and only the suit
                // rule breaks.
                case "foundation of two suits": s.Stock[s.Stock.IndexOf(D(2))] = S(2); s.Foundations[0][1] = D(2); break;
                // Pile 0 holds two cards, so two face down leaves it no face-up card.
                case "whole pile face down": s.FaceDown[0] = 2; break;
                case "empty pile face down": s.FaceDown[1] = 1; break;
                case "negative face down": s.FaceDown[2] = -1; break;
            }
            var g = new Solitaire();
            // Load is tried on a freshly dealt game, so a partial overwrite would show in the
            // snapshot.
            g.Deal(new Random(3));
            var before = Snap(g);

            Assert.False(g.Load(s));
            Assert.Equal(before, Snap(g));
        }

        [Fact]
        public void SaveAndLoadBringBackTheGame()
        {
            var g = new Solitaire { DrawThree = true };
            g.Deal(new Random(5));
            g.Draw();
            g.Seconds = 12.5;
            g.Counted = true;

            var copy = new Solitaire();
            // The copy is dealt and drawn differently, so Load must replace all of it. The undo
            // history does not come back with the load.
            copy.Deal(new Random(6));
            copy.Draw();
            Assert.True(copy.Load(g.Save()));

            Assert.Equal(Snap(g), Snap(copy));
            Assert.Equal((true, 1, 12.5, true), (copy.DrawThree, copy.Moves, copy.Seconds, copy.Counted));
            Assert.False(copy.CanUndo);
        }
    }
}
