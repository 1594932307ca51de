using System;
using System.Collections.Generic;
using System.Linq;

namespace CardTable
{
    /// <summary>
    /// A computer player at the Go Fish table. It keeps its own notes about who
    /// has been asked for what, and fishes from what it's learned - a plausible,
    /// forgetful opponent that never knows any hand it wasn't shown.
    /// </summary>
    internal sealed class GoFishBot
    {
        /// <summary>Chance another player's Ask is taken in - modest, so a human who's watching opens a gap.</summary>
        private const double Notice = 0.85;
        /// <summary>Chance a stale note is let go on a given move - so a bot rethinks after a while.</summary>
        private const double Forget = 0.08;

        /// <summary>
        /// The seat this bot plays; its own asks are always noted, others' only by chance.
        /// </summary>
        private readonly int _seat;
        private readonly Random _random;

        // What is known for sure: [seat][rank] / [seat][rank], ranks 1..13.
        private bool[,] _has = new bool[0, 0];
        private bool[,] _hasNot = new bool[0, 0];

        public GoFishBot(int seat, Random random)
        {
            _seat = seat;
            _random = random;
        }

        //Taking in what the host tells its players

        /// <summary>Take in one event of the table's history. Replaying from the start, so a bot dealt in mid game knows as much as one that was there.</summary>
        public void See(FishEvent e, int seats)
        {
            // Notes are indexed [seat, rank] with 14 slots, so ranks 1..13 index directly and slot
            // 0 goes unused. They are wiped on every deal, and also whenever the seat count
            // differs from the one they were sized for.
            if (e.Kind == FishEventKind.Deal || _has.GetLength(0) != seats)
            {
                _has = new bool[seats, 14];
                _hasNot = new bool[seats, 14];
            }
            switch (e.Kind)
            {
                case FishEventKind.Ask:
                    //What the asker says tells the table, too - a watching human would
                    //know, not just the two parties
                    if (e.Seat == _seat || _random.NextDouble() < Notice)
                    {
                        // The asker is taken to hold the rank it named; this bot's own asks are
                        // always noted, anyone else's only with chance Notice.
                        _has[e.Seat, e.Rank] = true;
                        _hasNot[e.Seat, e.Rank] = false;
                    }
                    // Whatever the answer, the target holds none of the rank afterwards: either it
                    // had none, or it handed them all over. So this is noted unconditionally.
                    _has[e.Target, e.Rank] = false;
                    _hasNot[e.Target, e.Rank] = true;
                    break;
                case FishEventKind.Fish:
                    // A Fish with a rank of 0 or more marks that rank as held by the fisher, and
                    // no longer as not held. With a negative rank but a positive count, the card
                    // isn't noted, yet the hand grew, so earlier "doesn't hold" notes are dropped.
                    if (e.Rank >= 0) { _has[e.Seat, e.Rank] = true; _hasNot[e.Seat, e.Rank] = false; }
                    else if (e.Count > 0) ClearHasNot(e.Seat);
                    break;
                case FishEventKind.Draw:
                    ClearHasNot(e.Seat);
                    break;
                // A booked rank is out of play, so both notes are cleared for every seat.
                case FishEventKind.Book:
                    //Dead: nobody holds that rank any more
                    for (int s = 0; s < seats; s++) { _has[s, e.Rank] = false; _hasNot[s, e.Rank] = false; }
                    break;
            }
        }

        //Deciding

        /// <summary>Ask someone for a rank it holds itself - preferring a player it knows holds it, avoiding one it knows doesn't, with some luck thrown in. False only if there's nothing askable.</summary>
        public bool Choose(GoFish game, out int target, out int rank)
        {
            target = -1;
            rank = -1;
            // Notes sized for another seat count can't be indexed against this table, so the plain
            // move is used instead.
            if (game.Over || game.Turn != _seat || game.Hands[_seat].Count == 0 || _has.GetLength(0) != game.Seats)
                return Fallback(game, out target, out rank);
            for (int s = 0; s < game.Seats; s++)
                if (s != _seat)
                    for (int r = 1; r <= 13; r++)
                    {
                        // Only notes about other seats fade. Each note has an 8% chance per
                        // decision to go, so a note survives ten decisions about 43% of the time.
                        if (_has[s, r] && _random.NextDouble() < Forget) _has[s, r] = false;
                        if (_hasNot[s, r] && _random.NextDouble() < Forget) _hasNot[s, r] = false;
                    }
            // Example: holding 2 of a rank against a 5-card hand scores 2 + 0.75 + up to 0.9, so
            // 2.75 to 3.65. Known holding adds 10, which outweighs every other term, and known not
            // holding takes 6 off.
            double best = double.MinValue;
            foreach (int r in game.Hands[_seat].Select(Cards.Rank).Distinct())
                foreach (int s in game.Askable(_seat))
                {
                    //More of the rank in its own hand, a bigger hand to ask, and a touch of chance
                    double score = game.CountOf(_seat, r)
                        + _random.NextDouble() * 0.9 + game.Hands[s].Count * 0.15;
                    if (_has[s, r]) score += 10;
                    if (_hasNot[s, r]) score -= 6;
                    if (score > best) { best = score; target = s; rank = r; }
                }
            // The target is still -1 only when no seat can be asked; Fallback then returns false
            // for the same reason.
            return target >= 0 || Fallback(game, out target, out rank);
        }

        /// <summary>The plain move: a random rank from its hand, asked of a random player who can be asked.</summary>
        private bool Fallback(GoFish game, out int target, out int rank)
        {
            target = -1;
            rank = -1;
            if (game.Over || game.Turn != _seat || game.Hands[_seat].Count == 0) return false;
            List<int> asks = game.Askable(_seat).ToList();
            if (asks.Count == 0) return false;
            target = asks[_random.Next(asks.Count)];
            // The rank comes from a random card, so a rank held three times is three times as
            // likely as one held once.
            rank = Cards.Rank(game.Hands[_seat][_random.Next(game.Hands[_seat].Count)]);
            return true;
        }

        /// <summary>The seat's hand has changed, so what it was known not to hold no longer holds.</summary>
        private void ClearHasNot(int seat)
        {
            // Starts at 0 so the unused slot is cleared as well.
            for (int r = 0; r <= 13; r++) _hasNot[seat, r] = false;
        }
    }
}
