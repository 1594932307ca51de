using System;
using System.Collections.Generic;
using System.Linq;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CardTable
{
    /// <summary>
    /// The table, drawn with Unity's immediate mode GUI: Solitaire on its own, and Go Fish with
    /// others in the session.
    /// </summary>
    sealed class TableWindow : MonoBehaviour
    {
        const string PanelId = "CardTable";

        // The build index of the scene the table is shown in.
        const int WorldScene = 2;

        // Card and table sizes at 100%, in pixels of the card art.
        const int CardW = 32, CardH = 44;
        const int ColumnGap = 5, Rim = 4, FeltPad = 5;

        /// <summary>Card spacing: the gap below the top row, and how much of the card under it
        /// a face down and a face up card in a column leave showing.</summary>
        const int RowGap = 7, DownStep = 4, UpStep = 13;
        /// <summary>
        /// Face up cards in a squeezed column never come closer than this. After that, the face
        /// down cards close up instead.
        /// </summary>
        const int MinUpStep = 7;
        const int FanStep = 18;

        /// <summary>
        /// What a column's cards may fill below its top: six face down cards, seven face up
        /// steps and the last card itself.
        /// </summary>
        const int TableauRoom = 6 * DownStep + 7 * UpStep + CardH;

        /// <summary>The table's own frame: part of the image, so it measures the same for
        /// whoever it is drawn for.</summary>
        const int Inset = Rim + FeltPad;
        /// <summary>
        /// 7*32 + 6*5 + 2*9 = 272 pixels of card art at 100%.
        /// </summary>
        const int TableWidth = 7 * CardW + 6 * ColumnGap + 2 * Inset;
        /// <summary>
        /// 9 + 44 + 7 + 159 + 9 = 228. TableauRoom is 6*4 + 7*13 + 44 = 159.
        /// </summary>
        const int TableHeight = Inset + CardH + RowGap + TableauRoom + Inset;

        /// <summary>Window measurements, in points at the layout height, which the window grows
        /// with the game's own scale.</summary>
        const float PadUnits = 8f, HeaderUnits = 28f, GapUnits = 6f, StatusUnits = 28f;
        const float ButtonGapUnits = 4f;

        /// <summary>How far the pointer travels before a press becomes a drag rather than a
        /// click, in points at the layout height.</summary>
        const float DragUnits = 4f;

        /// <summary>How long a card takes to slide to its new place, and the gap between cards
        /// that are dealt.</summary>
        const float SlideTime = 0.16f, DealGap = 0.03f;

        /// <summary>How long each step of the automatic finish stays on screen.</summary>
        const float AutoStepTime = 0.09f;

        /// <summary>How long after a change the game is saved, how long the new game button
        /// waits for its second click, and how long the confetti falls.</summary>
        const float SaveDelay = 2f, ConfirmTime = 3f, ConfettiTime = 7f;

        static TableWindow _instance;

        readonly Store _store = new Store();
        readonly Solitaire _game = new Solitaire();
        readonly System.Random _random = new System.Random();
        CardArt _art;
        CardNet _net;
        GoFishTables _tables;
        GoFishBoard _fish;

        bool _open;
        bool _iconClicked;
        /// <summary>
        /// A negative value means no save is pending.
        /// </summary>
        float _saveAt = -1f;

        // ---- state ----

        static Settings S => Plugin.Settings;
        readonly List<Action> _clicks = new List<Action>();
        ClickBlocker _blocker;
        Rect _screenRect;
        /// <summary>
        /// This starts far enough back that the window counts as not showing until it is first
        /// drawn.
        /// </summary>
        int _drawnFrame = -100;

        float _unit = 1f;
        int _scale = 1;
        float _pad, _header, _gap, _status;
        Rect _panel, _table;
        Vector2 _origin;

        // The window is moved by dragging its header.
        int _windowControl;
        bool _windowDragging;
        Vector2 _windowGrab, _windowPos;

        // ---- the card actions ----

        /// <summary>Which pile each card is in, and where in it, kept in step with the game.</summary>
        readonly PileId[] _pileOf = new PileId[52];
        /// <summary>
        /// Both arrays are indexed by card number, 0 to 51.
        /// </summary>
        readonly int[] _indexOf = new int[52];

        /// <summary>
        /// Cards moving towards their place: where each came from, and when its turn came.
        /// </summary>
        readonly Dictionary<int, Slide> _slides = new Dictionary<int, Slide>();

        /// <summary>The board's control, and the press or drag going on on it.</summary>
        int _boardControl;
        bool _pressed, _dragging;
        PileId _pressPile;
        int _pressIndex;
        Vector2 _pressMouse, _grab, _dragAt;
        PileId? _dropTarget;
        PileId _lastClickPile;

        // Auto-finish, and the offer's last answer with the position it was worked out for.
        bool _autoFinishing;
        float _nextAutoStep;
        /// <summary>
        /// -1 means no position has been checked yet.
        /// </summary>
        int _autoCheckedAt = -1;
        bool _autoWins;

        // ---- popups and scores ----

        bool _help, _statsBox;
        bool _wonCounted;
        bool _showWin;
        /// <summary>
        /// A negative value means the new game button isn't asking to be clicked again.
        /// </summary>
        float _confirmUntil = -1f;
        /// <summary>
        /// This starts far in the past, so no confetti falls before a win.
        /// </summary>
        float _wonAt = -1000f;
        readonly List<Confetto> _confetti = new List<Confetto>();

        // ---- styles ----

        float _styleUnit = -1f;
        GUIStyle _boxStyle, _titleStyle, _hintStyle, _buttonStyle, _tabOnStyle, _statusStyle;
        GUIStyle _bigStyle, _centreStyle, _helpStyle;

        static readonly Color Dim = new Color(1, 1, 1, 0.6f);
        static readonly Color Gold = new Color32(245, 208, 97, 255);
        static readonly Color Shade = new Color(0, 0, 0, 0.6f);

        /// <summary>The window's tabs: games you play alone and the table's own card game.</summary>
        static bool FishTab => S.Game.Value == TableGame.GoFish;

        /// <summary>Whether the pointer is over the window.</summary>
        internal static bool IsMouseOver { get; private set; }

        void Awake()
        {
            _instance = this;
            _blocker = new ClickBlocker("OnTogetherMods CardTable ClickBlocker");

            _store.Load();
            if (_game.Load(_store.SavedGame))
            {
                // A game already won before the scores saved is not won again.
                _wonCounted = _game.Won;
                _showWin = _game.Won;
            }
            else _game.Deal(_random);

            // The draw count always follows the setting, including for a loaded game.
            _game.DrawThree = S.DrawThree.Value;
            // The pile index has to exist before anything draws or hit tests.
            RebuildWhere();

            _net = new CardNet();
            _tables = new GoFishTables(_net, _random);
            _fish = new GoFishBoard(_tables, _store, MarkDirty);
            _net.Broadcasted += (from, words) => _tables.OnBroadcast(from, words, Time.unscaledTime);
            _net.Direct += (from, words) => _tables.OnDirect(from, words, Time.unscaledTime);
            _net.MemberLeft += id => _tables.OnMemberLeft(id, Time.unscaledTime);
            _net.LobbyChanged += had => _tables.OnLobbyChanged(had, Time.unscaledTime);
        }

        void OnDestroy()
        {
            // Only the instance that set the statics clears them.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
                IsMouseOver = false;
            }
            // A save that is still pending is written before the window goes away.
            if (_saveAt >= 0f) SaveNow();
            LeaveGoFish();
            _art?.Destroy();
            _blocker?.Destroy();
        }

        /// <summary>A session with someone is not saved with the game, so when the game is
        /// closed don't keep holding a seat in it.</summary>
        void OnApplicationQuit()
        {
            SaveNow();
            LeaveGoFish();
        }

        void LeaveGoFish()
        {
            try { _tables?.LeaveTable(Time.unscaledTime); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        void Update()
        {
            try
            {
                bool inWorld = SceneManager.GetActiveScene().buildIndex == WorldScene;

                // The icon click is recorded in OnGUI and consumed once here, so it toggles
                // exactly once.
                bool icon = _iconClicked;
                _iconClicked = false;
                // The window key is ignored while IsTyping is true, so typing the key into text
                // doesn't toggle the window.
                if (inWorld && (icon || (S.WindowKey.Value != KeyCode.None
                        && Input.GetKeyDown(S.WindowKey.Value) && !IsTyping()))) Toggle();

                if (!inWorld && _open) Close();

                // Apply what the body's GUI described.
                var applied = _clicks.ToList();
                _clicks.Clear();
                foreach (var click in applied) click();

                _game.DrawThree = S.DrawThree.Value;

                float now = Time.unscaledTime;

                // The connection runs everywhere, so a table carries on while the window is
                // closed; the Solitaire clock runs only while its game is shown.
                _net.Update();
                // Outside this scene any seat at a Go Fish table is given up.
                if (!inWorld && (_tables.Hosting != null || _tables.Joined != null)) _tables.LeaveTable(now);
                _tables.Update(now);
                _fish.Update(now, _open && FishTab && !PanelStack.Hidden);
                // The Solitaire clock runs only while its tab is shown, and only from the first
                // move until the game is won.
                if (_open && !FishTab && !PanelStack.Hidden && _game.Started && !_game.Won)
                    _game.Seconds += Time.unscaledDeltaTime;

                if (_autoFinishing && now >= _nextAutoStep) AutoStep(now);

                // Slides that have finished are over.
                if (_slides.Count > 0)
                    foreach (int card in _slides
                        .Where(p => now >= p.Value.Start + SlideTime)
                        .Select(p => p.Key).ToList())
                        _slides.Remove(card);

                if (_saveAt >= 0f && now >= _saveAt) SaveNow();
            }
            catch (Exception e) { Plugin.Log.LogError(e); }

            // The window counts as showing only if OnGUI laid it out in the last two frames. Once
            // it stops being drawn (hidden, or in another scene), it no longer blocks clicks.
            bool showing = _open && Time.frameCount - _drawnFrame <= 2;
            IsMouseOver = showing && ClickBlocker.MouseIn(_screenRect);
            _blocker?.Update(showing, _screenRect);
        }

        // ---- actions ----

        void Toggle() { if (_open) Close(); else Open(); }

        void Open()
        {
            _open = true;
            ShowHelpOnce();
        }

        /// <summary>Each game's own help is shown the first time its tab is opened.</summary>
        void ShowHelpOnce()
        {
            var seen = FishTab ? S.GoFishHelpSeen : S.HelpSeen;
            if (!seen.Value) { _help = true; _statsBox = false; seen.Value = true; }
        }

        void SwitchTo(TableGame game)
        {
            if (S.Game.Value == game) return;
            S.Game.Value = game;
            _help = false; _statsBox = false;           // the pop-ups are per game
            _pressed = false; _dragging = false;
            _confirmUntil = -1f;
            ShowHelpOnce();
        }

        void Close()
        {
            _open = false;
            _help = _statsBox = false;
            _confirmUntil = -1f;
            _autoFinishing = false;
            _pressed = false;
            _dragging = false;
            _windowDragging = false;
            _slides.Clear();
            // Closing saves at once, and drops the slides, since nothing draws them.
            SaveNow();
        }

        void MarkDirty()
        {
            // Only the first change since the last save sets the time. A change at 10s saves at
            // 12s, however many changes follow in between.
            if (_saveAt < 0f) _saveAt = Time.unscaledTime + SaveDelay;
        }

        void SaveNow()
        {
            _saveAt = -1f;
            _store.Save(_game);
        }

        /// <summary>Applies a card move, with its slide, and scores the game if it was just won.
        /// The slides start where each card is on screen right now, which is also mid-fan and
        /// mid-drag, so a card travels from where the hand puts it.</summary>
        bool Change(Func<bool> action, Dictionary<int, Vector2> before = null)
        {
            float now = Time.unscaledTime;
            // The caller may pass the positions the move started from, sampled before the move
            // changed anything.
            if (before == null) before = VisualPositions(now);

            // Face up state is recorded before the move, so a card that turns over as it moves
            // shows its old side for the first half of its slide.
            var wasUp = new bool[52];
            for (int c = 0; c < 52; c++) wasUp[c] = VisualFaceUp(c, now);

            if (!action()) return false;
            // The pile index must be rebuilt after the action and before Target is read. Otherwise
            // every target would be the card's old place.
            RebuildWhere();

            if (S.Animations.Value && _scale > 0)
                for (int c = 0; c < 52; c++)
                {
                    Vector2 target = Target(c);
                    // A card gets a slide only if it ends up more than half a pixel from where it
                    // is now drawn, so cards that did not move don't restart an animation.
                    if (before.TryGetValue(c, out Vector2 from) && (from - target).sqrMagnitude > 0.25f)
                        _slides[c] = new Slide { From = from, Start = now, StartFaceUp = wasUp[c] };
                }
            else _slides.Clear();

            _confirmUntil = -1f;

            // A game counts as played once, on the first change after which it has started.
            if (!_game.Counted && _game.Started)
            {
                _game.Counted = true;
                _store.Stats.Played++;
            }

            if (_game.Won && !_wonCounted) Won(now);

            MarkDirty();
            return true;
        }

        void Won(float now)
        {
            _wonCounted = true;
            _autoFinishing = false;

            var stats = _store.Stats;
            stats.Won++;
            stats.Streak++;
            stats.BestStreak = Math.Max(stats.BestStreak, stats.Streak);
            // A best of zero or less means no best yet.
            if (stats.BestSeconds <= 0 || _game.Seconds < stats.BestSeconds) stats.BestSeconds = _game.Seconds;
            if (stats.FewestMoves <= 0 || _game.Moves < stats.FewestMoves) stats.FewestMoves = _game.Moves;

            _showWin = true;
            _wonAt = now;
            _confetti.Clear();
            // Each piece starts between 0 and 1.2 table heights above the table, falls 0.25 to 0.6
            // table heights a second, and starts its sway somewhere in a full turn of the sine.
            for (int i = 0; i < 48; i++)
                _confetti.Add(new Confetto
                {
                    Suit = _random.Next(4),
                    X = (float)_random.NextDouble(),
                    Y = -(float)_random.NextDouble() * 1.2f,
                    Speed = 0.25f + (float)_random.NextDouble() * 0.35f,
                    Sway = 4f + (float)_random.NextDouble() * 10f,
                    Phase = (float)_random.NextDouble() * 6.3f
                });

            // A win is saved at once, with its stats.
            SaveNow();
            Plugin.Log.LogInfo($"Solitaire won in {_game.Moves} moves, {TimeText(_game.Seconds)}.");
        }

        void NewGame()
        {
            if (_game.Started && !_game.Won) _store.Stats.Streak = 0;     // giving up breaks a streak

            // The draw count is set again after the deal, so the new game follows the current
            // setting.
            _game.Deal(_random);
            _game.DrawThree = S.DrawThree.Value;
            _wonCounted = false;
            _showWin = false;
            _confetti.Clear();
            _autoFinishing = false;
            _autoCheckedAt = -1;
            _confirmUntil = -1f;
            _pressed = false;
            _dragging = false;
            _slides.Clear();
            RebuildWhere();

            // The cards fly to their columns in the order they were dealt.
            if (S.Animations.Value && _scale > 0)
            {
                var from = CardPos(PileId.Stock, 0);
                float start = Time.unscaledTime;
                // Each dealt card leaves the stock 0.03 seconds after the one before. The tenth
                // card starts 0.27 seconds after the first.
                foreach (int card in _game.DealOrder())
                {
                    _slides[card] = new Slide { From = from, Start = start, StartFaceUp = false };
                    start += DealGap;
                }
            }

            // A fresh deal is saved at once rather than after the usual delay.
            SaveNow();
        }

        void ClickNewGame()
        {
            float now = Time.unscaledTime;
            // Beginning again while a game is on throws it away, so that asks once.
            if (_game.Started && !_game.Won && now > _confirmUntil)
            {
                // The first click only arms the button for 3 seconds, and the second click within
                // that time deals. A card move clears the arming, because Change resets
                // _confirmUntil.
                _confirmUntil = now + ConfirmTime;
                return;
            }
            NewGame();
        }

        bool CanOfferAutoFinish
        {
            get
            {
                if (_autoFinishing || !_game.CanAutoFinish) return false;
                // Replaying from the whole position is not cheap, so it is answered once per
                // position, that is once per move and draw count.
                int version = _game.Moves * 2 + (_game.DrawThree ? 1 : 0);
                if (version != _autoCheckedAt)
                {
                    _autoCheckedAt = version;
                    _autoWins = _game.AutoFinishWins();
                }
                return _autoWins;
            }
        }

        void StartAutoFinish()
        {
            _autoFinishing = true;
            _game.StartAutoFinish();
            _nextAutoStep = Time.unscaledTime;
        }

        void AutoStep(float now)
        {
            _nextAutoStep = now + AutoStepTime;
            // Auto-finish stops on the first step that changes nothing.
            if (!Change(() => _game.AutoFinishStep())) _autoFinishing = false;
        }

        void ClickCard(PileId pile, int index)
        {
            // A click on the stock always draws. A click anywhere else sends the card to its best
            // move, if it has one.
            if (pile == PileId.Stock) { Change(() => _game.Draw()); return; }

            if (_game.BestMove(pile, index) is PileId to)
                Change(() => _game.Move(pile, index, to));
        }

        void Drop(float now)
        {
            // Where everything is, with the dragged cards where they are being held: the
            // positions the move starts from.
            var before = VisualPositions(now);
            var dragged = DraggedCards().ToList();

            PileId? target = _dropTarget;
            _dragging = false;
            _pressed = false;
            _dropTarget = null;

            // A move that fails leaves the cards to slide back, face up, from where they were let
            // go.
            if (target != null && Change(() => _game.Move(_pressPile, _pressIndex, target.Value), before))
                return;

            // Nowhere to put it: it slides back to where its pile puts it.
            if (S.Animations.Value)
                foreach (int card in dragged)
                    _slides[card] = new Slide { From = before[card], Start = now, StartFaceUp = true };
        }

        /// <summary>Which pile each card is in, and where: the one place the rules and the
        /// drawing meet, so a card is only ever in one pile.</summary>
        void RebuildWhere()
        {
            Note(PileId.Stock);
            Note(PileId.Waste);
            for (int i = 0; i < Solitaire.FoundationCount; i++) Note(PileId.Foundation(i));
            for (int c = 0; c < Solitaire.Piles; c++) Note(PileId.Tableau(c));
        }

        void Note(PileId pile)
        {
            var cards = _game.Pile(pile);
            for (int i = 0; i < cards.Count; i++) { _pileOf[cards[i]] = pile; _indexOf[cards[i]] = i; }
        }

        // ---- positions, in pixels of the card art ----

        float Column(int column) => column * (CardW + ColumnGap) * _scale;
        float TableauTop => (CardH + RowGap) * _scale;

        /// <summary>How many cards of the waste's top are fanned into view.</summary>
        int Fanned()
        {
            int n = _game.Waste.Count;
            // Between 1 and 3 cards are fanned, never more than the waste holds. With 5 cards and
            // WasteFanned 0, 1 is shown. With 2 cards and WasteFanned 3, 2 are shown.
            return n == 0 ? 0 : Mathf.Clamp(_game.WasteFanned, 1, Math.Min(3, n));
        }

        /// <summary>
        /// The spacing of a column's cards, squeezed so that every card fits in the column's
        /// room: face up cards close up first, down to a minimum, then the face down ones.
        /// </summary>
        void Steps(int pile, out float down, out float up)
        {
            int cards = _game.Tableau[pile].Count;
            int turned = _game.FaceDown[pile];
            int showing = cards - turned;
            down = DownStep * _scale;
            up = UpStep * _scale;
            float room = (TableauRoom - CardH) * _scale;

            // Worked example at scale 1: room is 159 - 44 = 115. A column of 6 face down and 10
            // face up cards needs 6*4 + 9*13 = 141, so the up step shrinks to (115 - 24) / 9 ≈
            // 10.1. It never goes below MinUpStep.
            if (turned * down + Math.Max(0, showing - 1) * up > room && showing > 1)
                up = Math.Max(MinUpStep * _scale, (room - turned * down) / (showing - 1));
            if (turned * down + Math.Max(0, showing - 1) * up > room && turned > 0)
                down = Math.Max(_scale, (room - Math.Max(0, showing - 1) * up) / turned);
        }

        Vector2 CardPos(PileId pile, int index)
        {
            switch (pile.Kind)
            {
                case PileKind.Stock:
                    return new Vector2(Column(0), 0);

                case PileKind.Waste:
                    int first = _game.Waste.Count - Fanned();
                    // Cards below the fan share its first spot. With 10 cards and 3 fanned, card 9
                    // sits at Column(1) + 2*18*scale. At scale 1 the fan's last card ends at 37 +
                    // 36 + 32 = 105, which is clear of the first foundation at 111.
                    return new Vector2(Column(1) + Math.Max(0, index - first) * FanStep * _scale, 0);

                case PileKind.Foundation:
                    // Foundations take columns 3 to 6. Column 2 stays free for the waste's fan.
                    return new Vector2(Column(3 + pile.Index), 0);

                default:
                    Steps(pile.Index, out float down, out float up);
                    int turned = _game.FaceDown[pile.Index];
                    float y = index < turned
                        ? index * down
                        : turned * down + (index - turned) * up;
                    // Rounded to whole pixels, so squeezed columns don't blur.
                    return new Vector2(Column(pile.Index), Mathf.Floor(TableauTop + y));
            }
        }

        Vector2 Target(int card) => CardPos(_pileOf[card], _indexOf[card]);
        /// <summary>
        /// The dragged run is the pressed card and every card above it in the same pile.
        /// </summary>
        bool IsDragged(int card) => _dragging && _pileOf[card] == _pressPile && _indexOf[card] >= _pressIndex;

        IEnumerable<int> DraggedCards()
        {
            var cards = _game.Pile(_pressPile);
            for (int i = Math.Max(0, _pressIndex); i < cards.Count; i++) yield return cards[i];
        }

        /// <summary>The slides' easing: fast at first, slowing into place.</summary>
        static float Ease(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        /// <summary>Where a card is drawn this frame.</summary>
        Vector2 VisualPos(int card, float now)
        {
            // A dragged card keeps to the card it was taken with, as it lay in the column.
            if (IsDragged(card))
                return _dragAt + CardPos(_pressPile, _indexOf[card]) - CardPos(_pressPile, _pressIndex);

            Vector2 target = Target(card);
            if (_slides.TryGetValue(card, out Slide slide))
            {
                float t = (now - slide.Start) / SlideTime;
                // A dealt card whose turn has not come yet (its start is still in the future)
                // waits at its From spot.
                if (t <= 0f) return slide.From;
                if (t < 1f) return Vector2.Lerp(slide.From, target, Ease(t));
            }
            return target;
        }

        bool VisualFaceUp(int card, float now)
        {
            // The face flips halfway through the slide, which the easing places at 87.5% of the
            // way: 1 - 0.5³ = 0.875.
            if (_slides.TryGetValue(card, out Slide slide) && (now - slide.Start) / SlideTime < 0.5f)
                return slide.StartFaceUp;
            return _game.IsFaceUp(_pileOf[card], _indexOf[card]);
        }

        bool IsSliding(int card, float now) =>
            _slides.TryGetValue(card, out Slide slide) && now < slide.Start + SlideTime;

        Dictionary<int, Vector2> VisualPositions(float now)
        {
            var map = new Dictionary<int, Vector2>(52);
            for (int c = 0; c < 52; c++) map[c] = VisualPos(c, now);
            return map;
        }

        Rect CardRect(Vector2 pos) => new Rect(pos.x, pos.y, CardW * _scale, CardH * _scale);

        bool HitTest(Vector2 at, out PileId pile, out int index)
        {
            // Columns first, the ones a shown card is pulled out of.
            for (int c = 0; c < Solitaire.Piles; c++)
            {
                var column = _game.Tableau[c];
                // The search runs from the top card down, so where cards overlap, the one drawn
                // last (the one seen) is hit.
                for (int i = column.Count - 1; i >= 0; i--)
                    if (CardRect(CardPos(PileId.Tableau(c), i)).Contains(at))
                    { pile = PileId.Tableau(c); index = i; return true; }

                // An empty column is hit at its empty slot, with index -1.
                if (column.Count == 0
                    && CardRect(new Vector2(Column(c), TableauTop)).Contains(at))
                { pile = PileId.Tableau(c); index = -1; return true; }
            }

            for (int f = 0; f < Solitaire.FoundationCount; f++)
                if (CardRect(CardPos(PileId.Foundation(f), 0)).Contains(at))
                { pile = PileId.Foundation(f); index = _game.Foundations[f].Count - 1; return true; }

            // The visible top of the waste, so the card pulled next is the one that can be picked up.
            int first = Math.Max(0, _game.Waste.Count - Fanned());
            for (int i = _game.Waste.Count - 1; i >= first; i--)
                if (CardRect(CardPos(PileId.Waste, i)).Contains(at))
                { pile = PileId.Waste; index = i; return true; }

            if (CardRect(CardPos(PileId.Stock, 0)).Contains(at))
            { pile = PileId.Stock; index = _game.Stock.Count - 1; return true; }

            // The out parameters must be assigned even on a miss.
            pile = PileId.Stock; index = -1;
            return false;
        }

        /// <summary>Where the dragged cards would land if they were let go now: the legal
        /// pile with the most of them on top of it, so near two usually means the nearer.</summary>
        PileId? FindDrop()
        {
            PileId? best = null;
            var held = CardRect(_dragAt);
            float bestArea = 0f;

            void Try(PileId pile, Rect spot)
            {
                float w = Mathf.Min(held.xMax, spot.xMax) - Mathf.Max(held.x, spot.x);
                float h = Mathf.Min(held.yMax, spot.yMax) - Mathf.Max(held.y, spot.y);
                // The comparison is strict, so on equal overlap the pile tried first wins, and
                // foundations are tried before columns. An overlap of 20 by 30 (600) beats one of
                // 12 by 44 (528).
                if (w <= 0f || h <= 0f || w * h <= bestArea) return;
                if (!_game.CanMove(_pressPile, _pressIndex, pile)) return;
                bestArea = w * h;
                best = pile;
            }

            for (int f = 0; f < Solitaire.FoundationCount; f++)
                Try(PileId.Foundation(f), CardRect(CardPos(PileId.Foundation(f), 0)));
            for (int c = 0; c < Solitaire.Piles; c++)
            {
                int n = _game.Tableau[c].Count;
                // A column's landing spot is its last card, or its empty slot when the column is
                // empty.
                Vector2 spot = n > 0 ? CardPos(PileId.Tableau(c), n - 1) : new Vector2(Column(c), TableauTop);
                Try(PileId.Tableau(c), CardRect(spot));
            }
            return best;
        }

        // ---- drawing ----

        void OnGUI()
        {
            // The icon is drawn whether or not the window is open.
            if (S.ShowIcon.Value)
            {
                // Attention is shown only while the window is closed.
                bool yourTurn = !_open && _fish.YourTurn;
                var state = _open ? IconBar.State.Open : yourTurn ? IconBar.State.Attention : IconBar.State.Normal;
                var clicked = IconBar.Draw(PanelId, 87, Icon.Pixels, state, "Card Table",
                    S.WindowKey.Value, yourTurn ? "Your turn at Go Fish" : null);
                // The click is only recorded here. Update toggles the window.
                if (clicked == IconBar.Click.Left) _iconClicked = true;
            }

            if (!_open || PanelStack.Hidden || SceneManager.GetActiveScene().buildIndex != WorldScene)
            {
                // When nothing is drawn, nothing would ever release a press held by the window or
                // the board. That press would keep the hot control and swallow other GUI clicks,
                // so it is dropped here.
                if (GUIUtility.hotControl != 0 && (GUIUtility.hotControl == _windowControl
                    || GUIUtility.hotControl == _boardControl)) GUIUtility.hotControl = 0;
                _windowDragging = _pressed = _dragging = false;
                return;
            }

            var previous = GUI.matrix;
            // The window lays itself out in screen pixels, so a matrix left by an earlier OnGUI
            // would scale it a second time. The previous matrix is restored in the finally block.
            GUI.matrix = Matrix4x4.identity;
            try
            {
                Layout();
                if (_art == null) _art = new CardArt(TableWidth, TableHeight, Rim);
                MakeStyles();
                DrawWindow();
            }
            catch (ExitGUIException) { throw; }
            catch (Exception e) { Plugin.Log.LogError(e); }
            finally { GUI.matrix = previous; }
        }

        float Units(float units) => Mathf.Round(units * _unit);

        void Layout()
        {
            // Layout points are relative to a 1080 pixel tall screen. At 1440 the unit is 1.333,
            // so 8 points of padding round to 11 pixels.
            _unit = Screen.height / 1080f;
            _pad = Units(PadUnits);
            _header = Units(HeaderUnits);
            _gap = Units(GapUnits);
            _status = Units(StatusUnits);

            // The game's own scale, stepped down on a small screen until the table fits.
            int chosen = S.Size.Value == TableSize.Large ? 3 : 2;
            // At 1440 pixels tall, Large asks for scale round(3 * 1.333) = 4, and Medium for
            // round(2.667) = 3.
            int scale = Mathf.Max(1, Mathf.RoundToInt(chosen * _unit));
            while (true)
            {
                var needed = new Vector2(TableWidth * scale + 2 * _pad,
                    _pad + _header + _gap + TableHeight * scale + _gap + _status + _pad);
                // The window must leave 40 points clear on both axes, but the scale never drops
                // below 1, even if the window then doesn't fit.
                if ((needed.y <= Screen.height - Units(40f) && needed.x <= Screen.width - Units(40f))
                    || scale <= 1) break;
                scale--;
            }

            // Whatever is mid-flight is at the old size.
            if (scale != _scale) { _slides.Clear(); _dragging = false; _pressed = false; }
            _scale = scale;

            var size = new Vector2(TableWidth * scale + 2 * _pad,
                _pad + _header + _gap + TableHeight * scale + _gap + _status + _pad);

            // While the window is dragged it follows the position the drag keeps; otherwise it is
            // where it was left, or its own place in the panel stack.
            Vector2 position;
            if (_windowDragging) position = ClampToScreen(_windowPos, size);
            else if (S.WindowX.Value >= 0f)
                position = ClampToScreen(new Vector2(S.WindowX.Value, S.WindowY.Value) * _unit, size);
            else
            {
                var spot = PanelStack.Place(PanelId, 95, size / _unit);
                position = spot.position * _unit;
            }
            // The window sits on whole pixels, so the cards' rounding lines up with the screen's
            // pixels.
            position = new Vector2(Mathf.Round(position.x), Mathf.Round(position.y));
            _panel = new Rect(position, size);
            _table = new Rect(position.x + _pad, position.y + _pad + _header + _gap,
                TableWidth * scale, TableHeight * scale);
            // Card positions are measured from here, inside the table's rim and felt.
            _origin = new Vector2(_table.x + Inset * scale, _table.y + Inset * scale);

            _screenRect = _panel;
            _drawnFrame = Time.frameCount;
        }

        static Vector2 ClampToScreen(Vector2 position, Vector2 size) => new Vector2(
            Mathf.Clamp(position.x, 0f, Mathf.Max(0f, Screen.width - size.x)),
            Mathf.Clamp(position.y, 0f, Mathf.Max(0f, Screen.height - size.y)));

        void DrawWindow()
        {
            // Both control IDs are taken first and in a fixed order on every pass. Immediate mode
            // GUI matches IDs between events by call order, so a press stays tied to the same
            // control.
            _windowControl = GUIUtility.GetControlID(FocusType.Passive);
            _boardControl = GUIUtility.GetControlID(FocusType.Passive);

            GUI.Box(_panel, GUIContent.none, _boxStyle);

            float x = _panel.x + _pad, y = _panel.y + _pad;
            float right = _panel.xMax - _pad;

            // The header's buttons, right to left, then the tabs from the title after them.
            right = HeaderButton(right, y, "X", () => Close());
            right = HeaderButton(right, y, S.Size.Value == TableSize.Large ? "L" : "M",
                () => S.Size.Value = S.Size.Value == TableSize.Large ? TableSize.Medium : TableSize.Large);
            right = HeaderButton(right, y, "?", () => { _help = !_help; _statsBox = false; });
            right = HeaderButton(right, y, "Stats", () => { _statsBox = !_statsBox; _help = false; });

            var title = new GUIContent("<b>CARD TABLE</b>");
            float titleWidth = _titleStyle.CalcSize(title).x + Units(10f);
            // The tabs and header buttons are drawn before the header's drag handler. A button
            // that takes a press uses the event, so the drag handler never sees that press.
            float tabX = TabButton(x + titleWidth, y, "Solitaire", TableGame.Solitaire);
            tabX = TabButton(tabX, y, "Go Fish", TableGame.GoFish);

            // The header is the title strip: where it is grabbed, the window is dragged (a
            // double click puts it back at its own place), below it things want their own clicks.
            HandleWindowDrag(new Rect(_panel.x, _panel.y, right - _panel.x, _pad + _header));

            GUI.Label(new Rect(x, y, titleWidth, _header), title, _titleStyle);
            float hintX = tabX + Units(4f);
            GUI.Label(new Rect(hintX, y, Mathf.Max(0f, right - hintX - Units(4f)), _header),
                FishTab ? _fish.Hint() : "click or drag the cards", _hintStyle);

            if (FishTab)
            {
                // The Go Fish board is told whether a pop-up covers it.
                _fish.DrawTable(_table, _scale, _unit, _art, _help || _statsBox);
                _fish.DrawStatus(new Rect(_panel.x + _pad, _table.yMax + _gap,
                    _panel.width - 2 * _pad, _status), _unit);
            }
            else
            {
                DrawTable();
                DrawStatusRow();
            }

            // The win box takes precedence over help and stats. It is shown only on the Solitaire
            // tab.
            if (_showWin && !FishTab) DrawWin();
            else if (_help) DrawHelp();
            else if (_statsBox) DrawStats();
        }

        void DrawTable()
        {
            float now = Time.unscaledTime;

            bool popup = _showWin || _help || _statsBox;
            // Presses are handled before drawing, so this frame shows their result. Input is off
            // under a pop-up or while auto-finish plays.
            if (!popup && !_autoFinishing) HandleBoard(now);

            GUI.DrawTexture(_table, _art.Table);

            // An empty stock is drawn with the recycle mark while the waste still holds cards.
            Texture2D slot = _game.Stock.Count == 0 && _game.Waste.Count > 0
                ? _art.RecycleSlot : _art.Slot;
            // The stock's spot is drawn first, because the pile's cards cover it.
            DrawTexture(slot, CardPos(PileId.Stock, 0));

            for (int f = 0; f < Solitaire.FoundationCount; f++) DrawTexture(_art.AceSlot, CardPos(PileId.Foundation(f), 0));
            for (int c = 0; c < Solitaire.Piles; c++)
                if (_game.Tableau[c].Count == 0) DrawTexture(_art.Slot, new Vector2(Column(c), TableauTop));

            DrawPile(PileId.Stock, now);
            DrawPile(PileId.Waste, now);
            for (int f = 0; f < Solitaire.FoundationCount; f++) DrawPile(PileId.Foundation(f), now);
            // Sliding and dragged cards are skipped here and drawn over everything afterwards.
            // Slides are drawn oldest first, so a later dealt card lands on top of an earlier one.
            for (int c = 0; c < Solitaire.Piles; c++) DrawPile(PileId.Tableau(c), now);

            if (_dragging && _dropTarget is PileId target)
            {
                int count = _game.Pile(target).Count;
                Vector2 spot = target.Kind == PileKind.Tableau && count == 0
                    ? new Vector2(Column(target.Index), TableauTop)
                    : CardPos(target, Math.Max(0, count - 1));
                // The glow marks the target's top card, or the empty slot of an empty column.
                DrawTexture(_art.Glow, spot);
            }

            // The cards in motion are drawn over the ones at rest, and the dragged ones on top.
            foreach (var pair in _slides.Where(s => now < s.Value.Start + SlideTime).OrderBy(s => s.Value.Start))
                if (!IsDragged(pair.Key))
                    DrawCard(pair.Key, VisualPos(pair.Key, now), VisualFaceUp(pair.Key, now));

            // Dragged cards are always drawn face up and on top.
            if (_dragging)
                foreach (int card in DraggedCards()) DrawCard(card, VisualPos(card, now), true);

            if (_showWin) DrawConfetti(now);
        }

        void DrawPile(PileId pile, float now)
        {
            var cards = _game.Pile(pile);
            for (int i = 0; i < cards.Count; i++)
            {
                int card = cards[i];
                if (IsDragged(card) || IsSliding(card, now)) continue;
                DrawCard(card, CardPos(pile, i), _game.IsFaceUp(pile, i));
            }
        }

        void DrawCard(int card, Vector2 pos, bool faceUp)
            => DrawTexture(faceUp ? _art.Faces[card] : _art.Back, pos);

        /// <summary>
        /// Positions are rounded to whole pixels, so sliding cards don't blur.
        /// </summary>
        void DrawTexture(Texture2D texture, Vector2 pos)
            => GUI.DrawTexture(new Rect(_origin.x + Mathf.Round(pos.x), _origin.y + Mathf.Round(pos.y),
                CardW * _scale, CardH * _scale), texture);

        // ---- the board's input: presses, clicks and drags on the cards ----

        void HandleBoard(float now)
        {
            var e = Event.current;
            Vector2 local = e.mousePosition - _origin;

            switch (e.GetTypeForControl(_boardControl))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && _table.Contains(e.mousePosition)
                        && HitTest(local, out PileId pile, out int index))
                    {
                        // The second click of a double click is swallowed: the first one already
                        // sent the card where it goes.
                        if (e.clickCount >= 2 && pile == _lastClickPile && pile != PileId.Stock)
                        { e.Use(); return; }

                        // The stock's pile is pointless to take hold of, so a press there is only
                        // the click that turns a card over.
                        if (pile == PileId.Stock || _game.CanPickUp(pile, index))
                        {
                            _pressed = true;
                            _dragging = false;
                            _pressPile = pile;
                            _pressIndex = index;
                            _pressMouse = e.mousePosition;
                            // The offset between the pointer and the card is kept, so the card
                            // stays under the same spot it was grabbed by, even mid-slide.
                            if (index >= 0) _grab = local - VisualPos(_game.Pile(pile)[index], now);
                            // The board holds the hot control, so drag and release events reach it
                            // even once the pointer leaves the table.
                            GUIUtility.hotControl = _boardControl;
                        }
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != _boardControl || !_pressed) break;

                    // The stock never drags. At a unit of 2, a press becomes a drag after 8 pixels
                    // of travel.
                    if (!_dragging && _pressPile != PileId.Stock
                        && (e.mousePosition - _pressMouse).magnitude > Units(DragUnits)) _dragging = true;
                    if (_dragging)
                    {
                        _dragAt = local - _grab;
                        _dropTarget = FindDrop();
                    }
                    e.Use();
                    break;

                case EventType.MouseUp:
                    if (GUIUtility.hotControl == _boardControl)
                    {
                        GUIUtility.hotControl = 0;
                        // A drag ends in a drop. Only a press that never became a drag counts as a
                        // click.
                        if (_dragging) Drop(now);
                        else if (_pressed)
                        {
                            _pressed = false;
                            // The pile is remembered here, so the second press of a double click
                            // on the same pile is swallowed.
                            _lastClickPile = _pressPile;
                            ClickCard(_pressPile, _pressIndex);
                        }
                        _pressed = false;
                        _dragging = false;
                        _dropTarget = null;
                        e.Use();
                    }
                    break;
            }
        }

        void DrawStatusRow()
        {
            float y = _table.yMax + _gap;
            float right = _panel.xMax - _pad;
            float now = Time.unscaledTime;
            bool won = _game.Won;

            right = StatusButton(right, y, now > _confirmUntil ? "New game" : "Sure? Click again",
                true, () => ClickNewGame());
            right = StatusButton(right, y, "Undo", _game.CanUndo && !_autoFinishing && !won,
                () => Change(() => _game.Undo()));
            right = StatusButton(right, y, S.DrawThree.Value ? "Draw 3" : "Draw 1", true, () =>
            {
                S.DrawThree.Value = !S.DrawThree.Value;
                _game.DrawThree = S.DrawThree.Value;
                MarkDirty();
            });
            if (CanOfferAutoFinish)
                right = StatusButton(right, y, "Auto-finish", true, () => StartAutoFinish());

            GUI.Label(new Rect(_panel.x + _pad, y, Mathf.Max(0f, right - _panel.x - _pad), _status),
                $"Moves {_game.Moves}      {TimeText(_game.Seconds)}", _statusStyle);
        }

        /// <summary>Draws a button from the right edge of the window's buttons, and returns the
        /// x where the next one ends.</summary>
        float StatusButton(float right, float y, string label, bool enabled, Action action)
        {
            float width = Mathf.Max(Units(40f),
                _buttonStyle.CalcSize(new GUIContent(label)).x + Units(16f));
            var button = new Rect(right - width, y + Units(2f), width, _status - Units(4f));

            bool was = GUI.enabled;
            // The enabled flag is restored, so later controls aren't greyed.
            GUI.enabled = enabled;
            if (GUI.Button(button, label, _buttonStyle)) _clicks.Add(action);
            GUI.enabled = was;

            return button.x - Units(4f);
        }

        /// <summary>One of the window's game tabs, with the selected one lit, returning where
        /// the next one starts.</summary>
        float TabButton(float x, float y, string label, TableGame game)
        {
            float width = Mathf.Max(Units(40f), _buttonStyle.CalcSize(new GUIContent(label)).x + Units(16f));
            var button = new Rect(x, y + Units(2f), width, _header - Units(4f));
            if (GUI.Button(button, label, S.Game.Value == game ? _tabOnStyle : _buttonStyle))
                _clicks.Add(() => SwitchTo(game));
            return button.xMax + Units(4f);
        }

        /// <summary>Draws a small header button from the right edge, and returns the next one's.</summary>
        float HeaderButton(float right, float y, string label, Action action)
        {
            float width = Mathf.Max(Units(28f), _buttonStyle.CalcSize(new GUIContent(label)).x + Units(12f));
            var button = new Rect(right - width, y + Units(2f), width, _header - Units(4f));
            if (GUI.Button(button, label, _buttonStyle)) _clicks.Add(action);
            return button.x - Units(4f);
        }

        /// <summary>Drags the window by the area given, and puts it back at its own place on a
        /// double click there.</summary>
        void HandleWindowDrag(Rect area)
        {
            var e = Event.current;
            switch (e.GetTypeForControl(_windowControl))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && area.Contains(e.mousePosition))
                    {
                        if (e.clickCount == 2)
                        {
                            _windowDragging = false;
                            // -1 hands the window back to its panel stack place.
                            S.WindowX.Value = -1f;
                            S.WindowY.Value = -1f;
                        }
                        else
                        {
                            GUIUtility.hotControl = _windowControl;
                            _windowDragging = true;
                            _windowGrab = e.mousePosition - _panel.position;
                            _windowPos = _panel.position;
                        }
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    if (GUIUtility.hotControl != _windowControl) break;
                    // The window is kept on screen while it is dragged.
                    _windowPos = ClampToScreen(e.mousePosition - _windowGrab, _panel.size);
                    e.Use();
                    break;

                case EventType.MouseUp:
                    if (GUIUtility.hotControl == _windowControl)
                    {
                        GUIUtility.hotControl = 0;
                        _windowDragging = false;
                        // The position is stored in layout points and rounded.
                        var spot = ClampToScreen(_windowPos, _panel.size) / _unit;
                        S.WindowX.Value = Mathf.Round(spot.x);
                        S.WindowY.Value = Mathf.Round(spot.y);
                        e.Use();
                    }
                    break;
            }
        }

        void DrawConfetti(float now)
        {
            float age = now - _wonAt;
            if (age > ConfettiTime) return;

            // Inside the clip, positions are relative to the table, and pieces past its edges are
            // cut off.
            GUI.BeginClip(_table);

            float size = 7 * _scale;
            foreach (var spot in _confetti)
            {
                // Y is in table heights. A piece starting at -1.2 and falling 0.25 a second
                // reaches the top of the table after 4.8 seconds.
                float y = (spot.Y + spot.Speed * age) * _table.height;
                if (y > _table.height || y < -size) continue;
                // X runs across the table's width, less one piece, plus a sway of up to Sway
                // pixels at scale 1.
                float x = spot.X * (_table.width - size) +
                    Mathf.Sin(spot.Phase + age * 2.2f) * spot.Sway * _scale;
                // Rounded to whole pixels, like the cards.
                GUI.DrawTexture(new Rect(Mathf.Round(x), Mathf.Round(y), size, size), _art.Suits[spot.Suit]);
            }

            GUI.EndClip();
        }

        /// <summary>Centres a box over the table, with the table dimmed behind it when asked.</summary>
        Rect CentreBox(float width, float height, bool shade)
        {
            if (shade)
            {
                var before = GUI.color;
                GUI.color = Shade;
                GUI.DrawTexture(_table, _art.Pixel);
                GUI.color = before;
            }

            var box = new Rect(Mathf.Round(_table.center.x - width / 2f),
                Mathf.Round(_table.center.y - height / 2f), width, height);
            GUI.Box(box, GUIContent.none, _boxStyle);
            GUI.Box(box, GUIContent.none, _boxStyle);
            return box;
        }

        void DrawWin()
        {
            var stats = _store.Stats;
            var box = CentreBox(Units(340f), Units(196f), false);
            float x = box.x + Units(16f), width = box.width - Units(32f);
            float y = box.y + Units(14f);

            GUI.Label(new Rect(x, y, width, Units(34f)), "<b>You won!</b>", _bigStyle); y += Units(40f);
            GUI.Label(new Rect(x, y, width, Units(22f)),
                $"{_game.Moves} moves in {TimeText(_game.Seconds)}", _centreStyle); y += Units(24f);
            GUI.Label(new Rect(x, y, width, Units(22f)),
                $"Best time {TimeText(stats.BestSeconds)}     Fewest moves {stats.FewestMoves}", _centreStyle);
            y += Units(24f);
            GUI.Label(new Rect(x, y, width, Units(22f)),
                $"Won {stats.Won} of {stats.Played}     Streak {stats.Streak}", _centreStyle); y += Units(32f);

            float buttonWidth = Units(140f);
            if (GUI.Button(new Rect(Mathf.Round(box.center.x - buttonWidth / 2f), y, buttonWidth, Units(28f)),
                "New game", _buttonStyle))
                _clicks.Add(() => NewGame());
        }

        void DrawHelp()
        {
            // An invisible button over the whole table closes the pop-up on any click there.
            if (GUI.Button(_table, GUIContent.none, GUIStyle.none))
                _clicks.Add(() => _help = false);

            const string help =
                "<b>How to play</b>\n" +
                "Build the four piles at the top right up from Ace to King, one suit each.\n" +
                "In the seven piles below, stack cards downwards (King, Queen, Jack, 10 ... 2), " +
                "red on black or black on red. You can move a run of cards together. Only a King, " +
                "or a run that starts with one, goes on an empty pile.\n" +
                "Click the deck at the top left to turn cards over. When it runs out, click its spot " +
                "to turn the pile back over.\n\n" +
                "<b>Controls</b>\n" +
                "Drag a card (and the cards on it) onto a pile, or click it to send it where it fits: " +
                "up top first, if it can go there.\n" +
                "Undo takes back moves. Draw 1 / Draw 3 picks how many cards the deck turns over.\n" +
                "Auto-finish shows up once no card is face down.\n" +
                "Your game keeps when you close the window or the game.\n\n" +
                "Click to close.";

            string text = FishTab ? GoFishBoard.HelpText : help;

            float width = Mathf.Min(_table.width - Units(24f), Units(520f));
            // The help box fits its wrapped text, capped at the table's height less a margin.
            float height = _helpStyle.CalcHeight(new GUIContent(text), width - Units(32f)) + Units(24f);
            var box = CentreBox(width, Mathf.Min(_table.height - Units(24f), height), true);

            GUI.Label(new Rect(box.x + Units(16f), box.y + Units(12f), box.width - Units(32f), box.height - Units(24f)),
                text, _helpStyle);
        }

        void DrawStats()
        {
            if (GUI.Button(_table, GUIContent.none, GUIStyle.none))
                _clicks.Add(() => _statsBox = false);

            string text;
            Rect box;
            if (FishTab)
            {
                box = CentreBox(Units(300f), Units(210f), true);
                GUI.Label(new Rect(box.x + Units(16f), box.y + Units(12f),
                    box.width - Units(32f), box.height - Units(24f)), _fish.StatsText(), _helpStyle);
                return;
            }

            var stats = _store.Stats;
            // This is 0 before any game has been played. 7 won of 12 shows 58%.
            int percent = stats.Played > 0 ? Mathf.RoundToInt(100f * stats.Won / stats.Played) : 0;
            text = "<b>Solitaire stats</b>\n\n" +
                $"Played {stats.Played}\n" +
                $"Won {stats.Won} ({percent}%)\n" +
                $"Streak {stats.Streak} (best {stats.BestStreak})\n" +
                "Best time " + (stats.BestSeconds > 0 ? TimeText(stats.BestSeconds) : "none yet") + "\n" +
                "Fewest moves " + (stats.FewestMoves > 0 ? stats.FewestMoves.ToString() : "none yet") +
                "\n\nClick to close.";

            box = CentreBox(Units(300f), Units(240f), true);
            GUI.Label(new Rect(box.x + Units(16f), box.y + Units(12f), box.width - Units(32f), box.height - Units(24f)),
                text, _helpStyle);
        }

        static string TimeText(double seconds)
        {
            // 3725 seconds reads 1:02:05, and 125.7 seconds reads 2:05.
            int total = (int)Math.Floor(seconds);
            int hours = total / 3600, minutes = total / 60 % 60, secs = total % 60;
            return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
        }

        void MakeStyles()
        {
            // Fixed point sizes would draw unreadably small on a big screen, or spill out of the
            // buttons on a small one.
            int Font(float size) => Mathf.Max(8, Mathf.RoundToInt(size * _unit));

            // Styles are rebuilt only when the unit changes, such as on a resolution change.
            if (_boxStyle != null && Mathf.Approximately(_styleUnit, _unit)) return;
            _styleUnit = _unit;

            _boxStyle = new GUIStyle(GUI.skin.box);
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(15), richText = true, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _titleStyle.normal.textColor = Color.white;
            _hintStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(13), wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, richText = true };
            _hintStyle.normal.textColor = Dim;
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = Font(14) };
            _tabOnStyle = new GUIStyle(_buttonStyle);
            // The lit tab borrows the skin's "on" looks of a button.
            _tabOnStyle.normal = GUI.skin.button.onNormal;
            _tabOnStyle.hover = GUI.skin.button.onHover;
            _tabOnStyle.active = GUI.skin.button.onActive;
            _statusStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(14), wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _statusStyle.normal.textColor = new Color(1, 1, 1, 0.8f);
            _bigStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(26), alignment = TextAnchor.MiddleCenter, richText = true };
            _bigStyle.normal.textColor = Gold;
            _centreStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(15), alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _centreStyle.normal.textColor = Color.white;
            _helpStyle = new GUIStyle(GUI.skin.label) { fontSize = Font(14), wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft };
            _helpStyle.normal.textColor = Color.white;
        }

        static bool IsTyping()
        {
            var tasks = MonoSingleton<TaskManager>.I;
            return tasks != null && tasks.IsWriting;
        }

        struct Confetto { public int Suit; public float X, Y, Speed, Sway, Phase; }

        /// <summary>A card sliding to its place: where it came from, when it started, and
        /// whether it was face up when it left, so a turned card shows its back until it has
        /// turned.</summary>
        struct Slide { public Vector2 From; public float Start; public bool StartFaceUp; }
    }
}
