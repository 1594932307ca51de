/*
 * Drives the whole plug-in through Host, which loads it, steps frames and feeds mouse and key
 * input through Engine. The tests then check what gets drawn, the setting values, the saved JSON
 * file and the log. Solitaire positions are set by writing the save file before the plug-in
 * starts. Lobby adds further Steam players to the same process, switching the current Steam
 * identity through environment variables before each of their actions. This lets networked Go Fish
 * run against a single Host. Every Host and Lobby is disposed through using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CardTable.Tests
{
    // One test a job of shared/JOBS.md, through the plug-in as the host's part runs it.
    public class JobTests
    {
        /// <summary>
        /// This is the window's frame when no position is saved; WindowFrame and
        /// ClicksStayOnTheWindow compare against it.
        /// </summary>
        private static readonly Rect Window = new Rect(1340, 20, 560, 540);

        /// <summary>
        /// Unlike the Go Fish tests, the suit here is passed in.
        /// </summary>
        private static int C(int suit, int rank) => Cards.Make(suit, rank);

        // A Solitaire position written where the plug-in reads it, before it starts.
        private static Action<string> Saved(List<int>[] tableau, List<List<int>> foundations = null)
        {
            // Null foundations means four empty piles.
            foundations ??= new List<List<int>> { new(), new(), new(), new() };
            // Every placed card is collected, so Stock takes exactly the values from 0 to 51 not
            // used elsewhere and each card appears once.
            var used = tableau.SelectMany(t => t).Concat(foundations.SelectMany(f => f)).ToHashSet();
            var game = new Solitaire.Saved
            {
                Stock = Enumerable.Range(0, 52).Where(c => !used.Contains(c)).ToList(), Waste = new List<int>(),
                Foundations = foundations, Tableau = tableau.ToList(), FaceDown = Enumerable.Repeat(0, 7).ToList(),
            };
            // The returned action takes the config directory and writes CardTable.json under
            // Version 1, the same file Keeping reads back.
            return dir => File.WriteAllText(Path.Combine(dir, "CardTable.json"),
                JsonConvert.SerializeObject(new { Version = 1, Solitaire = game }));
        }

        private static List<int>[] Columns(params List<int>[] first)
            => first.Concat(Enumerable.Range(0, 7 - first.Length).Select(_ => new List<int>())).ToArray();

        [Fact]
        public void Load()
        {
            using var host = new Host();
            Assert.Contains("[Info   :Card Table] Card Table 0.2.0 loaded. Click the cards icon to play.", host.Log.ToString());
            Assert.True(File.Exists(Path.Combine(host.Config, "cylatec.ontogether.cardtable.cfg")));
            Assert.Equal(HideFlags.HideAndDontSave, host.Window.gameObject.hideFlags);
            Assert.Equal("CardTable", host.Window.gameObject.name);
            // GetPatchInfo returns null for a method with no patches, so these confirm that
            // loading patched both Update methods.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(InputManager), "Update")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(QuadPainterGPU), "Update")));
        }

        [Fact]
        public void IconBar()
        {
            using var host = new Host();
            Rect icon = host.Icon;
            // The icon sits past 1800 across and 1000 down; hovering shows its tooltip, and no
            // turn is waiting yet.
            Assert.True(icon.xMin > 1800 && icon.yMin > 1000);
            Engine.MouseMove(icon.center.x, icon.center.y);
            host.Frames(1);
            Assert.True(host.Shows("Card Table"));
            Assert.False(host.Shows("Your turn at Go Fish"));

            host.Click(icon.center);
            Assert.True(host.Shows("CARD TABLE"));
            // Choosing Go Fish opens its help, which the board click dismisses before the table
            // starts.
            host.Press("Go Fish");
            host.Click(host.Board.center);
            host.Press("Start a table");
            host.Click(icon.center);
            Assert.False(host.Shows("CARD TABLE"));
            // Seat 0 moves first in the first game: the icon asks for attention.
            Engine.MouseMove(icon.center.x, icon.center.y);
            host.Frames(1);
            Assert.True(host.Shows("Your turn at Go Fish"));
            // A one-pixel texture tinted strongly red is drawn beginning above the icon's top
            // edge.
            Assert.Contains(Engine.Drawn, d => d.Texture?.width == 1 && d.Rect.yMin < icon.yMin && d.Color.r > 0.8f && d.Color.g < 0.3f);

            // With ShowIcon off, the icon's 16-wide texture is gone within four frames.
            Host.S.ShowIcon.Value = false;
            host.Frames(4);
            Assert.DoesNotContain(Engine.Drawn, d => d.Texture?.width == 16);
        }

        [Fact]
        public void WindowKey()
        {
            using var host = new Host();
            // A new key binding works at once.
            Host.S.WindowKey.Value = KeyCode.F7;
            Engine.KeyDown(KeyCode.F7);
            host.Frames(2);
            Assert.True(host.Shows("CARD TABLE"));

            // While Tasks.IsWriting is true, the key is ignored and the window stays open.
            host.Tasks.IsWriting = true;
            Engine.KeyDown(KeyCode.F7);
            host.Frames(2);
            Assert.True(host.Shows("CARD TABLE"));
            host.Tasks.IsWriting = false;

            // Loading scene 1 closes the window and drops the hosted table, and the key then no
            // longer opens it.
            host.Tables.StartTable(2, Time.unscaledTime);
            SceneManager.LoadScene(1);
            host.Frames(2);
            Assert.False(host.Shows("CARD TABLE"));
            Assert.Null(host.Tables.Hosting);
            Engine.KeyDown(KeyCode.F7);
            host.Frames(2);
            Assert.False(host.Shows("CARD TABLE"));
        }

        [Fact]
        public void WindowFrame()
        {
            using var host = new Host();
            host.Open();
            Assert.Equal(Window, Engine.Drawn.First(d => d.Kind == "box").Rect);

            // The drag moves the window by (-300, +300), from (1340, 20) to (1040, 320), and
            // stores that in WindowX and WindowY.
            host.Drag(new Vector2(1360, 40), new Vector2(1060, 340));
            Assert.Equal((1040f, 320f), (Host.S.WindowX.Value, Host.S.WindowY.Value));
            Assert.Equal(1040f, Engine.Drawn.First(d => d.Kind == "box").Rect.x);
            // A double click sets WindowX to -1, which draws the window at the default x again.
            host.Click(1060, 340, twice: true);
            Assert.Equal(-1f, Host.S.WindowX.Value);
            Assert.Equal(Window.x, Engine.Drawn.First(d => d.Kind == "box").Rect.x);

            // M switches Size to Large and widens the board past 544.
            host.Press("M");
            Assert.Equal(TableSize.Large, Host.S.Size.Value);
            Assert.True(host.Board.width > 544);
            host.Press("L");

            host.Press("Go Fish");
            Assert.Equal(TableGame.GoFish, Host.S.Game.Value);
            Assert.True(host.Shows("How to play Go Fish"));
            host.Click(host.Board.center);
            Assert.False(host.Shows("How to play"));
            host.Press("?");
            Assert.True(host.Shows("How to play Go Fish"));
            host.Press("Stats");
            Assert.True(host.Shows("Go Fish stats"));

            // After X, reopening through the icon returns to the Go Fish page, and switching to
            // Solitaire shows no help.
            host.Press("X");
            Assert.False(host.Shows("CARD TABLE"));
            host.Click(host.Icon.center);
            Assert.True(host.Shows("Start a table"));
            host.Press("Solitaire");
            Assert.False(host.Shows("How to play"));
        }

        [Fact]
        public void ClicksStayOnTheWindow()
        {
            using var host = new Host();
            host.Open();
            // (1500, 300) lies inside the window, so the press must not reach the game:
            // InputManager sees no button and the painter adds no strokes.
            int strokes = host.Painter.Strokes;
            Engine.MouseMove(1500, 300);
            host.Frames(1);
            Engine.MouseDown(1500, 300);
            host.Frames(1);
            Assert.False(host.Input.IsMouseButton0Down);
            Assert.Equal(strokes, host.Painter.Strokes);
            Engine.MouseUp(1500, 300);
            host.Frames(1);

            RectTransform area = Object.FindAnyObjectByType<Image>().GetComponent<RectTransform>();
            Assert.True(area.gameObject.activeInHierarchy);
            // The blocking Image is anchored from the bottom, so its y is 1080 - 560 = 520 and it
            // has the window's size.
            Assert.Equal(new Vector2(Window.x, 1080 - Window.yMax), area.anchoredPosition);
            Assert.Equal(Window.size, area.sizeDelta);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, Object.FindAnyObjectByType<Canvas>().renderMode);

            // (500, 300) lies outside the window, so the press reaches the game and paints.
            Engine.MouseMove(500, 300);
            host.Frames(1);
            Engine.MouseDown(500, 300);
            host.Frames(1);
            Assert.True(host.Input.IsMouseButton0Down);
            Assert.True(host.Painter.Strokes > strokes);
            Engine.MouseUp(500, 300);
            host.Press("X");
            host.Frames(3);
            Assert.False(area.gameObject.activeInHierarchy);
        }

        [Fact]
        public void SolitairePlay()
        {
            // Three columns hold one card each. Clicking the rank-1 card sends it to a foundation,
            // and dragging the rank-2 card 30 px below the rank-3 card stacks it there. Both
            // actions count, giving Moves 2.
            using var host = new Host(before: Saved(Columns(new() { C(0, 1) }, new() { C(2, 2) }, new() { C(3, 3) })));
            host.Open();
            Solitaire game = host.Game;

            host.Click(host.Card(PileId.Tableau(0), 0));
            Assert.Equal(new[] { C(0, 1) }, game.Foundations[0]);

            host.Drag(host.Card(PileId.Tableau(1), 0), host.Card(PileId.Tableau(2), 0) + new Vector2(0, 30));
            Assert.Equal(new[] { C(3, 3), C(2, 2) }, game.Tableau[2]);
            Assert.Empty(game.Tableau[1]);
            Assert.True(host.Shows("Moves 2"));

            host.Press("Undo");
            Assert.Equal(new[] { C(2, 2) }, game.Tableau[1]);

            host.Click(host.Card(PileId.Stock, 0));
            Assert.Single(game.Waste);
            // Pressing Draw 1 turns on draw-three, so the next stock click brings Waste from 1 to
            // 4.
            host.Press("Draw 1");
            Assert.True(game.DrawThree && Host.S.DrawThree.Value);
            host.Click(host.Card(PileId.Stock, 0));
            Assert.Equal(4, game.Waste.Count);

            // The first press only changes the label and Waste keeps 4; the second press deals
            // anew with 24 in Stock and Moves at 0.
            host.Press("New game");
            Assert.True(host.Shows("Sure? Click again"));
            Assert.Equal(4, game.Waste.Count);
            host.Press("Sure? Click again");
            Assert.Equal(24, game.Stock.Count);
            Assert.Equal(0, game.Moves);
        }

        [Fact]
        public void SolitaireWinAndStats()
        {
            // Every foundation holds ranks 1 to 12 and each king sits alone in a column, so four
            // moves finish. The test waits 1.5 s before checking.
            var foundations = Enumerable.Range(0, 4).Select(s => Enumerable.Range(1, 12).Select(r => C(s, r)).ToList()).ToList();
            var kings = Enumerable.Range(0, 4).Select(s => new List<int> { C(s, 13) }).ToArray();
            using var host = new Host(before: Saved(Columns(kings), foundations));
            host.Open();
            host.Press("Auto-finish");
            host.Wait(1.5f);

            Assert.True(host.Game.Won);
            Assert.True(host.Shows("You won!"));
            Assert.True(host.Shows("4 moves in"));
            Assert.True(host.Shows("Won 1 of 1     Streak 1"));
            Assert.Contains(Engine.Drawn, d => d.Texture?.width == 7);
            SolitaireStats stats = host.Store.Stats;
            Assert.Equal((1, 1, 1, 4), (stats.Played, stats.Won, stats.Streak, stats.FewestMoves));

            host.Press("New game");
            host.Press("Stats");
            Assert.True(host.Shows("Won 1 (100%)"));
            Assert.True(host.Shows("Fewest moves 4"));
        }

        [Fact]
        public void Keeping()
        {
            string config;
            using (var host = new Host())
            {
                config = host.Config;
                host.Open();
                host.Click(host.Card(PileId.Stock, 0));
                string file = Path.Combine(config, "CardTable.json");
                // Right after the click, the file must not yet record Moves 1; it does after the
                // 2.1 s wait.
                Assert.False(File.Exists(file) && File.ReadAllText(file).Contains("\"Moves\": 1"));
                host.Wait(2.1f);
                Assert.Contains("\"Moves\": 1", File.ReadAllText(file));
                host.Click(host.Card(PileId.Stock, 0));
                // Quit writes the second move at once, without a wait.
                Engine.Quit();
                Assert.Contains("\"Moves\": 2", File.ReadAllText(file));
                // The directory is moved aside, and the second Host starts from it and restores 2
                // moves and 2 waste cards.
                Directory.Move(config, config + ".kept");
            }

            using (var again = new Host(config + ".kept"))
            {
                Assert.Equal(2, again.Game.Moves);
                Assert.Equal(2, again.Game.Waste.Count);
            }
        }

        [Fact]
        public void GoFishAlone()
        {
            using var host = new Host();
            host.Open();
            host.Press("Go Fish");
            host.Click(host.Board.center);
            host.Press("2");
            Assert.Equal(2, Host.S.GoFishSeats.Value);
            host.Press("Start a table");
            Assert.True(host.Shows("Your turn"));
            Assert.True(host.Shows("New game: 7 cards each"));

            // Pick the first card of the hand, then ask the other seat; the bot answers after its pause.
            for (int turn = 0; turn < 400 && !host.Shows("Game over"); turn++)
            {
                if (host.Shows("Your turn"))
                {
                    GoFishView view = host.Tables.Current.View;
                    // This places the first card of the hand: a 203-wide row starting at 58, cards
                    // 32 wide, steps of at most 18, centred. With 7 cards, 171 / 6 = 28 is capped
                    // at 18, the span is 32 + 108 = 140, and left = 58 + 63 / 2 = 89. Max(1, ...)
                    // keeps a one-card hand from dividing by zero.
                    int left = 58 + (203 - (32 + Math.Min(18, (203 - 32) / Math.Max(1, view.Hand.Count - 1)) * (view.Hand.Count - 1))) / 2;
                    host.Click(host.Art(left + 3, 190));
                    Assert.True(host.Shows("now click who to ask"));
                    // Art point (130, 40) picks the other seat.
                    host.Click(host.Art(130, 40));
                }
                else host.Wait(0.5f);
            }

            Assert.True(host.Shows("Game over"));
            // The summary uses " books" or, for a single book, "1 book".
            Assert.True(host.Shows(" books") || host.Shows("1 book"));
            Assert.Contains("dealt game 1", host.Log.ToString());
            Assert.Equal(1, host.Store.FishStats.Played);
            Assert.Equal(13, host.Tables.Current.View.Seats.Sum(s => s.Books.Count));

            host.Click(host.Board.center);
            host.Press("Leave table");
            Assert.True(host.Shows("Ask for cards and make books of four"));
        }

        [Fact]
        public void GoFishTogether()
        {
            using var lobby = new Lobby();
            using var bob = new Host(steamId: 1002, steamName: "Bob");
            Lobby.Player ann = lobby.Join(1001, "Ann");
            bob.Open();
            bob.Press("Go Fish");
            bob.Click(bob.Board.center);
            // As runs StartTable under the other player's Steam identity, and Run pumps frames
            // until the joining Host lists that table.
            lobby.As(ann, () => ann.Tables.StartTable(3, Time.unscaledTime));
            lobby.Run(bob, () => bob.Shows("Ann's table"));
            Assert.True(bob.Shows("1 person, 3 seats"));

            bob.Press("Join");
            lobby.Run(bob, () => bob.Tables.Current != null);
            GoFishView seen = bob.Tables.Current.View;
            // The joiner is never given seat 0. Its own view shows the host's Who for that seat
            // and the same hand the host's game holds.
            Assert.True(seen.MySeat > 0);
            Assert.Equal(1002ul, ann.Tables.Hosting.View.Seats[seen.MySeat].Who);
            Assert.Equal(ann.Tables.Hosting.Game.Hands[seen.MySeat], seen.Hand);

            // When the hosting player leaves, the joiner is told the table closed and its Current
            // becomes null.
            lobby.As(ann, () => ann.Tables.LeaveTable(Time.unscaledTime));
            lobby.Run(bob, () => bob.Shows("Ann closed the table"));
            Assert.Null(bob.Tables.Current);
        }

        [Fact]
        public void Names()
        {
            using var host = new Host();
            using var lobby = new Lobby();
            lobby.Join(2001, "Cid");
            var panel = PlayerPanelController.I;
            var player = new GameObject("Ann").AddComponent<PlayerController>();
            player.PlayerNameText = player.gameObject.AddComponent<TMP_Text>();
            player.PlayerNameText.text = "<color=red>Ann</color><b>";
            // The panel's ID string and its controller are added in step. The test expects the
            // named colour turned into hex and the open <b> closed. A lobby member with no panel
            // entry falls back to its Steam name.
            panel.PlayerSteamIDs.Add("2002");
            panel.PlayerControllers.Add(player);

            Assert.Equal("<color=#FF0000FF>Ann</color><b></b>", Players.Name(2002));
            Assert.Equal("Cid", Players.Name(2001));
            Assert.Equal("<color=#DCE3F0FF>Bot Pip</color>", Players.Bot(0));
        }

        [Fact]
        public void MessageLog()
        {
            using var lobby = new Lobby();
            using var ann = new Host(steamId: 3001, steamName: "Ann");
            Lobby.Player bob = lobby.Join(3002, "Bob");
            // With DebugLog on, each incoming and outgoing message is logged with its kind, such
            // as JOIN and VIEW.
            Host.S.DebugLog.Value = true;
            ann.Open();
            ann.Press("Go Fish");
            ann.Click(ann.Board.center);
            ann.Press("Start a table");
            lobby.Run(ann, () => bob.Tables.Others.Count == 1);
            lobby.As(bob, () => bob.Tables.Join(bob.Tables.Others[0], Time.unscaledTime));
            lobby.Run(ann, () => bob.Tables.Current != null);
            Assert.Contains("Got from Bob: JOIN", ann.Log.ToString());
            Assert.Contains("Sent to Bob: VIEW", ann.Log.ToString());

            Host.S.DebugLog.Value = false;
            // Only log text written after DebugLog was switched off is searched. The seat-left
            // line still appears there, but no message lines do.
            int length = ann.Log.ToString().Length;
            lobby.As(bob, () => bob.Tables.LeaveTable(Time.unscaledTime));
            lobby.Run(ann, () => ann.Log.ToString().Contains("Go Fish: 3002 left seat"));
            Assert.DoesNotContain("Got ", ann.Log.ToString().Substring(length));
            Assert.DoesNotContain("Sent to", ann.Log.ToString().Substring(length));
        }
    }

    // Players in Steam lobby 77 beside a signed-in Host's plug-in, each with the CardNet and
    // tables the window joins together, taking turns as the current Steam player in this one
    // process. The Host's game gives them the lobby code and the plug-in's log and settings.
    internal sealed class Lobby : IDisposable
    {
        public static readonly CSteamID Id = new CSteamID(77);
        /// <summary>
        /// Each Lobby gets its own temporary directory, named in STEAM_STANDIN_DIR and removed on
        /// Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("steam").FullName;
        private readonly List<Player> _players = new List<Player>();

        public Lobby()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", _dir);
        }

        public sealed class Player
        {
            public ulong Id;
            public string Name;
            public CardNet Net;
            public GoFishTables Tables;
        }

        public Player Join(ulong id, string name)
        {
            // CardNet is created before the identity switch, but the assert shows that after
            // JoinLobby its Me is this player's id.
            var p = new Player { Id = id, Name = name, Net = new CardNet() };
            Use(id, name);
            SteamMatchmaking.JoinLobby(Id);
            Assert.Equal(id, p.Net.Me);
            // The fixed seed 7 makes every player's tables shuffle alike, and each network event
            // is forwarded with Time.unscaledTime as the current time.
            p.Tables = new GoFishTables(p.Net, new System.Random(7));
            p.Net.Broadcasted += (from, words) => p.Tables.OnBroadcast(from, words, Time.unscaledTime);
            p.Net.Direct += (from, words) => p.Tables.OnDirect(from, words, Time.unscaledTime);
            p.Net.MemberLeft += who => p.Tables.OnMemberLeft(who, Time.unscaledTime);
            p.Net.LobbyChanged += had => p.Tables.OnLobbyChanged(had, Time.unscaledTime);
            _players.Add(p);
            return p;
        }

        public void As(Player p, Action action)
        {
            // The identity is switched and not switched back, so Steam calls inside the action act
            // as p.
            Use(p.Id, p.Name);
            action();
        }

        public static void Use(ulong id, string name)
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", id.ToString());
            Environment.SetEnvironmentVariable("STEAM_STANDIN_NAME", name);
            // Each switch starts SteamAPI again under the new ID and name and asserts that the
            // start worked.
            Assert.True(SteamAPI.Init());
        }

        /// <summary>A tenth of a second of the host's frames, then the players' turn, until it
        /// holds, 60 s at most.</summary>
        public void Run(Host host, Func<bool> until)
        {
            // After the Host's frames, each player in turn takes its own identity and runs Steam
            // callbacks, then Net.Update, then Tables.Update. The final assert fails the test if
            // the condition never held.
            for (int i = 0; i < 600 && !until(); i++)
            {
                host.Frames(6);
                foreach (Player p in _players)
                {
                    Use(p.Id, p.Name);
                    SteamAPI.RunCallbacks();
                    p.Net.Update();
                    p.Tables.Update(Time.unscaledTime);
                }
            }
            Assert.True(until());
        }

        public void Dispose()
        {
            // Each player leaves the lobby and shuts Steam down under its own identity. SteamAPI
            // is then started once more with the ID variable cleared, and a failed directory
            // delete is ignored.
            foreach (Player p in _players)
            {
                Use(p.Id, p.Name);
                SteamMatchmaking.LeaveLobby(Id);
                SteamAPI.Shutdown();
            }
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", null);
            SteamAPI.Init();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
