using System;
using System.Collections.Generic;
using System.Linq;

namespace CardTable;

/// <summary>
/// Go Fish, the pure engine: no Unity, no I/O, and a seat is an index here —
/// the Host owns who sits where.
///
/// The hand in outline: you may ask for a rank only when you are holding
/// one of it. A target with that rank gives them all, and you ask again. A
/// target without it makes you Go Fish from the pond, and you keep the turn
/// when you draw the rank you named. A seat emptied by a book draws if the
/// pond will still lend a card, and is out of the hand when the pond is
/// empty. The hand ends when all thirteen books are down, or when no seat
/// is left that can move.
/// </summary>
sealed class GoFish
{
	public const int MinSeats = 2, MaxSeats = 6;
	public const int AllBooks = 13;

	public List<int>[] Hands = Array.Empty<List<int>>();
	public List<int>[] Books = Array.Empty<List<int>>();
	public readonly List<int> Pond = new();
	public readonly List<FishEvent> Events = new();
	public int NextEventId = 1;
	public int Turn;
	public bool Over;
	public int Seats { get; private set; }

	/// <summary>Cards per hand at the deal: 7 for up to three seats, 5 for
	/// more.</summary>
	public static int HandSize(int seats) => seats <= 3 ? 7 : 5;

	/// <summary>Books set down by all seats together.</summary>
	public int BooksDown => Books.Sum(b => b.Count);

	public bool Has(int seat, int rank) => Hands[seat].Any(c => Cards.Rank(c) == rank);

	public int CountOf(int seat, int rank) => Hands[seat].Count(c => Cards.Rank(c) == rank);

	/// <summary>Shuffle the pond, deal, set down any books the deal caught, and
	/// settle whose move it is.</summary>
	public void Deal(int seats, Random random, int first)
	{
		if (seats is < MinSeats or > MaxSeats) throw new ArgumentOutOfRangeException(nameof(seats));
		Seats = seats;
		Hands = Enumerable.Range(0, seats).Select(_ => new List<int>()).ToArray();
		Books = Enumerable.Range(0, seats).Select(_ => new List<int>()).ToArray();
		_outNoted = new bool[seats];
		Over = false;
		Events.Clear();
		Pond.Clear();
		Pond.AddRange(Enumerable.Range(0, 52));
		// Fisher–Yates: j runs from 0 to i inclusive.
		for (int i = Pond.Count - 1; i > 0; i--)
		{
			int j = random.Next(i + 1);
			(Pond[i], Pond[j]) = (Pond[j], Pond[i]);
		}

		int each = HandSize(seats);
		for (int i = 0; i < each; i++)
			for (int s = 0; s < seats; s++)
				Hands[s].Add(TakeFromPond());

		// Wraps any int into range, negatives too: first = -1 with 4 seats gives ((-1 % 4) + 4) %
		// 4 = 3.
		Turn = ((first % seats) + seats) % seats;
		Add(FishEventKind.Deal, Turn, count: each);

		// Books caught by the deal are set down before any move.
		for (int s = 0; s < seats; s++)
			for (int rank = 1; rank <= AllBooks; rank++)
				CheckBook(s, rank);

		// Passing true keeps the first seat as mover unless it cannot move.
		Settle(true);
	}

	/// <summary>The seats a player may ask: any with cards in hand, in the
	/// order they come after them.</summary>
	public IEnumerable<int> Askable(int seat)
	{
		// d starts at 1, so a seat never lists itself.
		for (int d = 1; d < Seats; d++)
		{
			int who = (seat + d) % Seats;
			if (Hands[who].Count > 0) yield return who;
		}
	}

	/// <summary>True when <paramref name="seat"/>'s ask of <paramref name="target"/>
	/// for <paramref name="rank"/> would be allowed.</summary>
	public bool CanAsk(int seat, int target, int rank)
		=> !Over && seat == Turn && target != seat && target >= 0 && target < Seats
		&& Hands[target].Count > 0 && rank >= 1 && rank <= AllBooks
		&& Has(seat, rank);

	/// <summary>Resolve the player's ask: a target who holds any of the rank
	/// gives them all; otherwise the player Go Fishes from the pond, and if
	/// the drawn card is the rank asked for, keeps the turn.</summary>
	public bool Ask(int seat, int target, int rank)
	{
		// A refused ask changes no state and logs nothing.
		if (!CanAsk(seat, target, rank)) return false;

		// Collected before the removal on the next branch, which would otherwise leave nothing to
		// hand over.
		var gave = Hands[target].Where(c => Cards.Rank(c) == rank).ToList();

		bool caught;

		if (gave.Count > 0)
		{
			Hands[target].RemoveAll(c => Cards.Rank(c) == rank);
			Hands[seat].AddRange(gave);
			Add(FishEventKind.Ask, seat, target, rank, count: gave.Count);
			CheckBook(seat, rank);
			caught = true;
		}
		else
		{
			Add(FishEventKind.Ask, seat, target, rank);

			if (Pond.Count > 0)
			{
				var card = TakeFromPond();
				Hands[seat].Add(card);
				caught = Cards.Rank(card) == rank;
				// Rank is logged only when the draw matches the ask; otherwise it stays -1.
				Add(FishEventKind.Fish, seat, rank: caught ? rank : -1, count: 1);
				// A fished card of any rank can complete a book, so the drawn rank is checked, not
				// the rank asked.
				CheckBook(seat, Cards.Rank(card));
			}
			else
			{
				Add(FishEventKind.Fish, seat);
				caught = false;
			}
		}

		Settle(caught);
		return true;
	}

	/// <summary>The seats with the most books, in seat order — more than one
	/// is a draw.</summary>
	public List<int> Winners()
	{
		// Max throws on an empty array, so this needs Deal first.
		int most = Books.Max(b => b.Count);
		return Enumerable.Range(0, Seats).Where(s => Books[s].Count == most).ToList();
	}

	/// <summary>An event for an outcome the Host decided outside this engine's
	/// turn rules — a player leaving for good — so the replicated log tells
	/// the room about it like everything else.</summary>
	public void Note(FishEventKind kind, int seat, ulong who) => Add(kind, seat, who: who);

	private int TakeFromPond()
	{
		// Drawing from the end keeps removal cheap; after the shuffle the end is as random as any
		// position.
		int card = Pond[Pond.Count - 1];
		Pond.RemoveAt(Pond.Count - 1);
		return card;
	}

	private int Next(int seat) => (seat + 1) % Seats;

	private bool AnyoneElseHasCards(int seat) => Askable(seat).Any();

	private void CheckBook(int seat, int rank)
	{
		if (CountOf(seat, rank) == 4)
		{
			Hands[seat].RemoveAll(c => Cards.Rank(c) == rank);
			Books[seat].Add(rank);
			Add(FishEventKind.Book, seat, rank: rank);
		}
	}

	/// <summary>The turn settle, after a catch (<paramref name="again"/>) or a
	/// pass: the next seat still in the hand is the mover. A seat with an
	/// empty hand draws from the pond while it lends any; with nothing in hand
	/// and nothing left to draw it is out of the hand — noted once, to the
	/// log. A seat with nobody to ask draws a card and passes. When no seat
	/// can move, the hand is over.</summary>
	private void Settle(bool again)
	{
		// Checked before the turn advances, so a hand finished by the thirteenth book leaves Turn
		// on the seat that set it down.
		if (CheckOver()) return;
		if (!again) Turn = Next(Turn);

		// The loop is bounded; if every pass is used up it falls through to ending the hand, the
		// same as the break below.
		for (int guard = 0; guard < 76; guard++)
		{
			var hand = Hands[Turn];

			if (hand.Count == 0)
			{
				if (Pond.Count == 0)
				{
					// A seat can be passed many times once the pond is empty; the flag keeps its
					// Out event to one per deal.
					if (!_outNoted[Turn])
					{
						_outNoted[Turn] = true;
						Add(FishEventKind.Out, Turn);
					}

					Turn = Next(Turn);
					continue;
				}

				hand.Add(TakeFromPond());
				Add(FishEventKind.Draw, Turn, count: 1);
			}

			// Returning leaves Turn on a seat that holds cards and has someone to ask.
			if (AnyoneElseHasCards(Turn)) return;

			// The pond is empty and no one else holds cards, so no seat can move.
			if (Pond.Count == 0) break;

			// Nobody else holds cards: this seat draws and passes.
			int card = TakeFromPond();
			hand.Add(card);
			Add(FishEventKind.Draw, Turn, count: 1);
			CheckBook(Turn, Cards.Rank(card));

			// The drawn card may have completed the last book.
			if (CheckOver()) return;

			Turn = Next(Turn);
		}

		// No seat can move any more.
		Over = true;
		Add(FishEventKind.Over, Turn);
	}

	private bool CheckOver()
	{
		if (Over) return true;
		if (BooksDown < AllBooks) return false;

		Over = true;
		Add(FishEventKind.Over, Turn);
		return true;
	}

	private void Add(FishEventKind kind, int seat, int target = -1, int rank = -1, int count = 0, ulong who = 0)
	{
		Events.Add(new FishEvent
		{
			Id = NextEventId++, Kind = kind, Seat = seat, Target = target, Rank = rank, Count = count, Who = who,
		});
	}

	private bool[] _outNoted = Array.Empty<bool>();
}
