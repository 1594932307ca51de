/*
 * Tests the Store file, which holds a saved game and two stats records, and the helpers that turn
 * player names into display text. The constructor points BepInEx's Paths.ConfigPath at a fresh
 * temporary directory and swaps in a test log. Dispose puts both back and deletes the directory.
 * xUnit builds a new instance for each test, so every test starts with its own empty directory.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using OnTogetherMods.Shared;
using Xunit;

namespace CardTable.Tests
{
    public sealed class StoreAndNamesTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the real config path and log are
        /// captured before they are replaced.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("cardtable-store").FullName;
        readonly string _configPath = Paths.ConfigPath;
        readonly ManualLogSource _log = Plugin.Log;

        public StoreAndNamesTests()
        {
            Paths.ConfigPath = _dir;
            Plugin.Log = new ManualLogSource("test");
        }

        public void Dispose()
        {
            Paths.ConfigPath = _configPath;
            Plugin.Log = _log;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TheSavedGameAndBothStatsComeBack()
        {
            var game = new Solitaire();
            game.Deal(new Random(4));
            game.Draw();
            var store = new Store();
            store.Stats.Played = 5;
            store.Stats.BestSeconds = 61.5;
            store.FishStats.MostBooks = 7;
            store.Save(game);

            // A second Store reads back what the first one wrote.
            var back = new Store();
            back.Load();

            var copy = new Solitaire();
            Assert.True(copy.Load(back.SavedGame));
            Assert.Equal(game.Stock, copy.Stock);
            Assert.Equal(game.Waste, copy.Waste);
            Assert.Equal(game.Tableau, copy.Tableau);
            Assert.Equal(game.FaceDown, copy.FaceDown);
            Assert.Equal((5, 61.5, 7), (back.Stats.Played, back.Stats.BestSeconds, back.FishStats.MostBooks));
        }

        [Fact]
        public void WithNoFileTheDefaultsStay()
        {
            var store = new Store();
            store.Load();

            Assert.Null(store.SavedGame);
            Assert.Equal(0, store.Stats.Played);
            Assert.Equal(0, store.FishStats.Played);
            // A missing file is not treated as unreadable, so nothing is set aside.
            Assert.False(File.Exists(store.FilePath + ".bad"));
        }

        [Fact]
        public void AnUnreadableFileIsSetAsideAndTheStatsKeepTheirValues()
        {
            var store = new Store();
            store.Stats.Won = 3;
            store.FishStats.Books = 8;
            // Stats set before a failed Load must survive it, and the bad text is kept whole in a
            // .bad file beside the store.
            File.WriteAllText(store.FilePath, "{ not json");

            store.Load();

            Assert.Equal("{ not json", File.ReadAllText(store.FilePath + ".bad"));
            Assert.Equal((3, 8), (store.Stats.Won, store.FishStats.Books));
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("<color=red>x", "<color=#FF0000FF>x</color>")]
        [InlineData("<#F0A>x</color>y", "<color=#FF00AAFF>x</color>y")]
        [InlineData("<color=#1234>x</color>", "<color=#11223344>x</color>")]
        [InlineData("<color=\"#ff8000\">x</color>", "<color=#FF8000FF>x</color>")]
        [InlineData("<color=#12345678>x", "<color=#12345678>x</color>")]
        [InlineData("<color=nope>x</color>y", "xy")]
        [InlineData("<B>a</b><i>b", "<b>a</b><i>b</i>")]
        [InlineData("<b>A<color=red>x", "<b>A<color=#FF0000FF>x</color></b>")]
        [InlineData("<b><i>x</b>y", "<b><i>x</i></b><i>y</i>")]
        [InlineData("<size=5>a</size></b>", "a")]
        [InlineData("<abc>", "‹abc>")]
        [InlineData("a <b <i>c<>", "a ‹b <i>c‹></i>")]
        [InlineData("<noparse><b>x</b></noparse><i>", "‹b>x‹/b><i></i>")]
        public void ForImguiKeepsWhatImguiDrawsAndClosesWhatItOpens(string name, string shown)
        {
            // The cases show the rules. Colour names and short hex are spelled out to eight hex
            // digits, so #F0A becomes #FF00AAFF. Unknown colours and tags it does not draw are
            // dropped, and unknown tags show with ‹. Tags are lower-cased, misnested ones are
            // closed and reopened, and every open one is closed at the end.
            Assert.Equal(shown, RichName.ForImgui(name));
        }

        [Theory]
        [InlineData("<b>a</b>‹c", "a‹c")]
        [InlineData("a<b", "a")]
        public void RichNamePlainTakesOutEveryTag(string text, string plain)
        {
            // An unfinished tag, as in a<b, is removed up to the end of the text.
            Assert.Equal(plain, RichName.Plain(text));
        }

        [Theory]
        [InlineData("<b><color=red>Al", "<b><color=red>Al</color></b>")]
        [InlineData("<#f00>Al", "<#f00>Al</color>")]
        [InlineData("<B>Al</b>", "<B>Al</b>")]
        [InlineData("</i><zz><i>Al", "</i><zz><i>Al</i>")]
        [InlineData("<noparse><b>Al", "<noparse><b>Al</noparse>")]
        [InlineData("<b><noparse></b></noparse>Al", "<b><noparse></b></noparse>Al</b>")]
        public void ForTextClosesOpenTagsInnermostFirst(string name, string text)
        {
            // Open tags are closed innermost first, in their own spelling, and stray or unknown
            // tags are left alone. Tags inside noparse count for nothing, so only b is closed
            // after it.
            Assert.Equal(text, PlayerNames.ForText(name));
        }

        [Fact]
        public void PlayerNamesPlainAndWithoutTags()
        {
            // Plain shows a tag as text by turning its < into ‹. WithoutTags removes real tags but
            // keeps a lone < that opens none.
            Assert.Equal("‹b>Al", PlayerNames.Plain("<b>Al"));
            Assert.Equal("Al < 3", PlayerNames.WithoutTags("<b>A</b><#fff>l < 3"));
        }
    }
}
