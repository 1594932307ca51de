/*
 * Checks the Go Fish rules and the bot's picks on small hand-built tables. Table runs a real Deal,
 * then overwrites hands, books, pond, events and turn, so each test controls the whole position.
 * The tests call Ask and compare the hands, pond, books, Turn and Events that result. State packs
 * the visible position into one string, so a refused ask can be shown to leave it untouched. Bot
 * tests feed events through See before calling Choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CardTable.Tests
{
    public class GoFishTests
    {
        /// <summary>
        /// C, D, H and S each make a card of the given rank in suit 0, 1, 2 or 3, so a hand reads
        /// as ranks sorted by suit.
        /// </summary>
        static int C(int rank) => Cards.Make(0, rank);
        static int D(int rank) => Cards.Make(1, rank);
        static int H(int rank) => Cards.Make(2, rank);
        static int S(int rank) => Cards.Make(3, rank);

        // A dealt table given these hands and this pond (its last card drawn first), seat 0 to move.
        static GoFish Table(int[][] hands, params int[] pond)
        {
            // Deal runs first, and the lines after it replace what it produced, so only the state
            // set here comes from the test.
            var g = new GoFish();
            g.Deal(hands.Length, new Random(1), 0);
            // Each hand is copied into a new list, so the game never holds the test's arrays.
            g.Hands = hands.Select(h => h.ToList()).ToArray();
            g.Books = hands.Select(_ => new List<int>()).ToArray();
            g.Pond.Clear();
            g.Pond.AddRange(pond);
            g.Events.Clear();
            g.Turn = 0;
            return g;
        }

        /// <summary>
        /// Books are left out, so only hands, pond, turn and the number of events show up as a
        /// change.
        /// </summary>
        static string State(GoFish g) =>
            string.Join("|", g.Hands.Select(h => string.Join(",", h))) + "|" + string.Join(",", g.Pond) + "|" + g.Turn + "|" + g.Events.Count;

        // NextDouble in the middle: every ask is noticed and no note is forgotten.
        sealed class Steady : Random
        {
            public override double NextDouble() => 0.5;
            /// <summary>
            /// Next always returns 0, so any Next(n) pick takes the lowest choice.
            /// </summary>
            public override int Next(int maxValue) => 0;
        }

        [Theory]
        [InlineData(3, 7)]
        [InlineData(4, 5)]
        public void TheDealGivesSevenCardsUpToThreeSeatsAndFiveAbove(int seats, int each)
        {
            var g = new GoFish();
            g.Deal(seats, new Random(seats), -1);

            // A dealt four may already be booked, so each seat's share is its hand plus four cards
            // per book; three seats at 7 each leave 52 - 21 = 31 in the pond.
            Assert.All(Enumerable.Range(0, seats), s => Assert.Equal(each, g.Hands[s].Count + 4 * g.Books[s].Count));
            Assert.Equal(52 - seats * each, g.Pond.Count);
            // With -1 as the last Deal argument, the first turn falls to the last seat: seat 2 of
            // three, seat 3 of four.
            Assert.Equal(seats - 1, g.Turn);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(7)]
        public void ADealOutsideTwoToSixSeatsIsRefused(int seats)
        {
            // 1 and 7 are the counts just outside the allowed range on each side.
            Assert.Throws<ArgumentOutOfRangeException>(() => new GoFish().Deal(seats, new Random(1), 0));
        }

        [Fact]
        public void ACatchTakesEveryCardOfTheRankAndTheAskerGoesAgain()
        {
            // Seat 1's two 5s are added after seat 0's own 5 in the order seat 1 held them; the
            // pond stays at one card.
            var g = Table(new[] { new[] { C(5) }, new[] { D(5), H(5), C(9) } }, C(2));

            Assert.True(g.Ask(0, 1, 5));

            Assert.Equal(new[] { C(5), D(5), H(5) }, g.Hands[0]);
            Assert.Equal(new[] { C(9) }, g.Hands[1]);
            Assert.Equal((0, 1), (g.Turn, g.Pond.Count));
        }

        [Theory]
        [InlineData(5, 0)]
        [InlineData(7, 1)]
        [InlineData(0, 1)]
        public void AFishDrawsFromThePondAndKeepsTheTurnOnlyOnTheRankAsked(int drawn, int turn)
        {
            // drawn 0 means an empty pond; otherwise D(drawn) is last and is drawn. A 5 matches
            // the ask and seat 0 keeps the turn, a 7 passes it, and an empty pond draws nothing
            // and passes it.
            var pond = drawn == 0 ? new int[0] : new[] { C(2), D(drawn) };
            var g = Table(new[] { new[] { C(5) }, new[] { C(9) } }, pond);

            Assert.True(g.Ask(0, 1, 5));

            Assert.Equal(turn, g.Turn);
            Assert.Equal(pond.Length == 0 ? new[] { C(5) } : new[] { C(5), D(drawn) }, g.Hands[0]);
            Assert.Equal(pond.Take(Math.Max(0, pond.Length - 1)), g.Pond);
            Assert.Equal(new[] { C(9) }, g.Hands[1]);
        }

        [Theory]
        [InlineData(1, 0, 9)]
        [InlineData(0, 1, 9)]
        [InlineData(0, 0, 5)]
        [InlineData(0, 2, 5)]
        [InlineData(0, 3, 5)]
        public void ARefusedAskChangesNothing(int seat, int target, int rank)
        {
            // The rows cover asking out of turn, asking for an unheld rank (9), asking oneself,
            // asking the empty-handed seat 2 and asking seat 3, which does not exist.
            var g = Table(new[] { new[] { C(5) }, new[] { D(5), C(9) }, new int[0] }, C(2));
            var before = State(g);

            Assert.False(g.Ask(seat, target, rank));
            Assert.Equal(before, State(g));
        }

        [Fact]
        public void AFourCaughtByAnAskIsBookedAndTheEmptiedHandDraws()
        {
            // The caught S(5) completes seat 0's fives, recorded in Books as rank 5. The emptied
            // hand then draws D(3), the pond's last card, and the turn stays with seat 0.
            var g = Table(new[] { new[] { C(5), D(5), H(5) }, new[] { S(5), C(9) } }, C(2), D(3));

            Assert.True(g.Ask(0, 1, 5));

            Assert.Equal(new[] { 5 }, g.Books[0]);
            Assert.Equal(new[] { D(3) }, g.Hands[0]);
            Assert.Equal(0, g.Turn);
        }

        [Fact]
        public void AFishedCardOfAnotherRankCanCompleteABook()
        {
            // Seat 1 has no 5, so seat 0 fishes S(7), which completes the sevens. The turn still
            // passes, because the card drawn was not the rank asked for.
            var g = Table(new[] { new[] { C(7), D(7), H(7), C(5) }, new[] { C(9) } }, S(7));

            Assert.True(g.Ask(0, 1, 5));

            Assert.Equal(new[] { 7 }, g.Books[0]);
            Assert.Equal(new[] { C(5) }, g.Hands[0]);
            Assert.Equal(1, g.Turn);
        }

        [Fact]
        public void AnEmptyHandWithAnEmptyPondIsOutAndNotedOnce()
        {
            // Seat 0 books the fives and is left with no cards and no pond, so it is out and the
            // turn goes to seat 1 despite the catch. Seat 1 and seat 2 both fish from the empty
            // pond, and the turn from seat 2 skips seat 0 and lands on seat 1.
            var g = Table(new[] { new[] { C(5), D(5), H(5) }, new[] { S(5), C(9) }, new[] { D(8) } });

            Assert.True(g.Ask(0, 1, 5));
            Assert.Equal(1, g.Turn);
            Assert.True(g.Ask(1, 2, 9));
            Assert.Equal(2, g.Turn);
            Assert.True(g.Ask(2, 1, 8));

            Assert.Equal(1, g.Turn);
            Assert.Single(g.Events, e => e.Kind == FishEventKind.Out);
            Assert.Equal(0, g.Events.Single(e => e.Kind == FishEventKind.Out).Seat);
            Assert.False(g.Over);
        }

        [Fact]
        public void TheThirteenthBookEndsTheGameOnItsSeatAndATieHasTwoWinners()
        {
            // The prefilled books total 4 + 5 + 3 = 12. Fishing S(13) makes the thirteenth, which
            // leaves seat 0 with 5 books, tied with seat 1. The turn stays at 0 even though the
            // draw missed the rank asked.
            var g = Table(new[] { new[] { C(13), D(13), H(13), C(5) }, new[] { C(9) }, new int[0] }, S(13));
            g.Books[0].AddRange(Enumerable.Range(1, 4));
            g.Books[1].AddRange(Enumerable.Range(5, 5));
            g.Books[2].AddRange(Enumerable.Range(10, 3));

            Assert.True(g.Ask(0, 1, 5));

            Assert.True(g.Over);
            Assert.Equal(0, g.Turn);
            Assert.Equal(FishEventKind.Over, g.Events.Last().Kind);
            Assert.Equal(new[] { 0, 1 }, g.Winners());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheBotAsksOnlyForRanksItHoldsOfSeatsHoldingCards(bool notes)
        {
            // Thirty seeds cover the bot's random choices; seat 2 is empty and the bot holds only
            // 5s and 9s.
            for (int seed = 0; seed < 30; seed++)
            {
                var g = Table(new[] { new[] { C(5), D(9) }, new[] { C(2) }, new int[0], new[] { C(3) } });
                var bot = new GoFishBot(0, new Random(seed));
                if (notes)
                {
                    // The notes name seat 3, rank 2 and the empty seat 2, but none of them may
                    // turn the ask toward an unheld rank or an empty seat; 4 is the table's seat
                    // count.
                    bot.See(new FishEvent { Kind = FishEventKind.Deal }, 4);
                    bot.See(new FishEvent { Kind = FishEventKind.Ask, Seat = 1, Target = 3, Rank = 2 }, 4);
                    bot.See(new FishEvent { Kind = FishEventKind.Ask, Seat = 2, Target = 3, Rank = 5 }, 4);
                }

                Assert.True(bot.Choose(g, out var target, out var rank));
                Assert.Contains(target, new[] { 1, 3 });
                Assert.Contains(rank, new[] { 5, 9 });
            }
        }

        [Fact]
        public void TheBotAsksASeatItSawAskForTheRankAndOnlyOnItsTurn()
        {
            // Under Steady, with no notes, the bot asks seat 1 for 9.
            var g = Table(new[] { new[] { C(9), D(9), C(5) }, new[] { C(2), D(2), H(2) }, new[] { C(3) } });
            var bot = new GoFishBot(0, new Steady());
            bot.See(new FishEvent { Kind = FishEventKind.Deal }, 3);

            Assert.True(bot.Choose(g, out var target, out var rank));
            Assert.Equal((1, 9), (target, rank));

            // After seeing seat 2 ask for a 5, the bot turns to seat 2 for its own 5. Once Turn is
            // 1, Choose returns false.
            bot.See(new FishEvent { Kind = FishEventKind.Ask, Seat = 2, Target = 1, Rank = 5 }, 3);
            Assert.True(bot.Choose(g, out target, out rank));
            Assert.Equal((2, 5), (target, rank));

            g.Turn = 1;
            Assert.False(bot.Choose(g, out _, out _));
        }
    }
}
