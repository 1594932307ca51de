using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CardTable.Tests
{
    // The host's part as example/ plays it: the world scene, the game's objects, the plug-in
    // created on a GameObject as the loader does, frames run and input given. Given a Steam
    // player, it is signed in to lobby 77 first and Steam's callbacks run before each frame.
    internal sealed class Host : IDisposable
    {
        public readonly string Config;
        public readonly InputManager Input;
        public readonly QuadPainterGPU Painter;
        public readonly TaskManager Tasks;
        public readonly StringWriter Log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly ulong _steamId;
        private readonly string _steamName;

        public Host(string config = null, Action<string> before = null, ulong steamId = 0, string steamName = null)
        {
            Engine.Quit();
            (_steamId, _steamName) = (steamId, steamName);
            if (steamId != 0)
            {
                Lobby.Use(steamId, steamName);
                SteamMatchmaking.JoinLobby(Lobby.Id);
            }
            Config = config ?? Directory.CreateTempSubdirectory("cardtable").FullName;
            before?.Invoke(Config);
            Paths.ConfigPath = Config;
            Screen.SetResolution(1920, 1080, true);
            SceneManager.LoadScene(2);
            Console.SetOut(Log);
            var world = new GameObject("World");
            Input = world.AddComponent<InputManager>();
            Painter = world.AddComponent<QuadPainterGPU>();
            world.AddComponent<MultiplayerManager>().LobbyCode = steamId != 0 ? Lobby.Id.ToString() : null;
            Tasks = world.AddComponent<TaskManager>();
            world.AddComponent<PlayerPanelController>();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Frames(2);
        }

        public static Settings S => Plugin.Settings;
        public TableWindow Window => Object.FindAnyObjectByType<TableWindow>();
        public Solitaire Game => Get<Solitaire>(Window, "_game");
        public Store Store => Get<Store>(Window, "_store");
        public GoFishTables Tables => Get<GoFishTables>(Window, "_tables");

        public static T Get<T>(object o, string field)
            => (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

        public void Frames(int n)
        {
            // This process may play other Steam players between calls, so this one is made
            // current again.
            if (_steamId != 0) Lobby.Use(_steamId, _steamName);
            for (int i = 0; i < n; i++)
            {
                if (_steamId != 0) SteamAPI.RunCallbacks();
                Engine.Frame(1f / 60f);
            }
        }

        public void Wait(float seconds) => Frames((int)Math.Ceiling(seconds * 60));

        // The hand gets there a frame before the press, and lets go a frame after.
        public void Click(float x, float y, bool twice = false)
        {
            Engine.MouseMove(x, y);
            Frames(1);
            for (int i = 0; i < (twice ? 2 : 1); i++)
            {
                Engine.MouseDown(x, y);
                Frames(1);
                Engine.MouseUp(x, y);
                Frames(1);
            }
            // What the click asked for is applied in the next frame's Update.
            Frames(1);
        }

        public void Click(Vector2 at) => Click(at.x, at.y);

        public void Drag(Vector2 from, Vector2 to)
        {
            Engine.MouseMove(from.x, from.y);
            Frames(1);
            Engine.MouseDown(from.x, from.y);
            Frames(1);
            for (int i = 1; i <= 6; i++)
            {
                Vector2 at = Vector2.Lerp(from, to, i / 6f);
                Engine.MouseDrag(at.x, at.y);
                Frames(1);
            }
            Engine.MouseUp(to.x, to.y);
            Frames(2);
        }

        public Drawn Find(string text)
            => Engine.Drawn.LastOrDefault(d => d.Text != null && RichName.Plain(d.Text).Contains(text));

        public bool Shows(string text) => Find(text) != null;

        public void Press(string button)
        {
            Drawn d = Engine.Drawn.Last(x => x.Kind == "button" && x.Text == button);
            Click(d.Rect.center);
        }

        public Rect Icon => Engine.Drawn.Last(d => d.Texture != null && d.Texture.width == 16).Rect;

        public void Open()
        {
            if (!Shows("CARD TABLE")) Click(Icon.center);
            if (Shows("Click to close.")) Click(Board.center);
        }

        /// <summary>The table's felt on screen, and its art pixels' scale.</summary>
        public Rect Board => Engine.Drawn.Last(d => d.Texture != null && d.Texture.width == 272).Rect;
        public float Scale => Board.width / 272f;

        /// <summary>A point on a Solitaire card, in its top-left corner that always shows.</summary>
        public Vector2 Card(PileId pile, int index)
        {
            var pos = (Vector2)typeof(TableWindow).GetMethod("CardPos", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Window, new object[] { pile, index });
            return Get<Vector2>(Window, "_origin") + pos + new Vector2(8, 6) * Scale;
        }

        /// <summary>A point on the Go Fish board, in its art pixels.</summary>
        public Vector2 Art(float x, float y) => Board.position + new Vector2(x, y) * Scale;

        public void Dispose()
        {
            if (_steamId != 0) Lobby.Use(_steamId, _steamName);
            Engine.Quit();
            if (_steamId != 0)
            {
                SteamMatchmaking.LeaveLobby(Lobby.Id);
                SteamAPI.Shutdown();
            }
            Console.SetOut(_console);
            try { Directory.Delete(Config, true); } catch (IOException) { }
        }
    }
}
