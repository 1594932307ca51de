using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OnTogetherMods.Shared
{
    // The row of mod icons at the bottom-right of the screen. Each mod calls Draw on every
    // OnGUI pass; the one IconBarHost draws the row and takes the clicks, which Draw hands back.
    internal static class IconBar
    {
        internal enum State { Normal, Open, Attention }

        internal enum Click { None, Left }

        /// <summary>
        /// In layout points, on a screen 1080 high: the icon is its 16 pixel grid doubled.
        /// </summary>
        private const float IconUnits = 32f, PadUnits = 4f, GapUnits = 6f, EdgeUnits = 10f;

        private static readonly Color Back = new Color(0.09f, 0.09f, 0.10f, 0.75f);
        private static readonly Color OpenBack = new Color(0.96f, 0.82f, 0.38f, 0.85f);
        private static readonly Color Dot = new Color32(0xE0, 0x3A, 0x3A, 0xFF);

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static GameObject _host;
        private static Texture2D _pixel;
        private static bool _patched;

        public static void Patch()
        {
            if (_patched) return;
            _patched = true;
            EnsureHost();
        }

        // An icon drawn in the last two frames is in the row; a left click on it comes back here
        // once.
        public static Click Draw(string id, int order, string[] pixels, State state, string title, KeyCode key, string tip)
        {
            EnsureHost();
            if (!Entries.TryGetValue(id, out Entry entry) || entry.Texture == null)
                Entries[id] = entry = new Entry { Texture = Texture(pixels) };
            entry.Order = order;
            entry.State = state;
            entry.Title = title;
            entry.Key = key;
            entry.Tip = tip;
            entry.Frame = Time.frameCount;
            if (!entry.Clicked) return Click.None;
            entry.Clicked = false;
            return Click.Left;
        }

        public static void HostGUI(GameObject host)
        {
            // Only the current host draws, so a second one can never double the row.
            if (host != _host) return;
            float unit = Screen.height / 1080f;
            float size = Mathf.Round(IconUnits * unit), pad = Mathf.Round(PadUnits * unit);
            float step = size + 2 * pad + Mathf.Round(GapUnits * unit);
            List<Entry> shown = Entries.Values.Where(e => Time.frameCount - e.Frame <= 2).OrderBy(e => e.Order).ToList();
            // The row ends at the screen's right edge, lowest order first from the left.
            float x = Screen.width - Mathf.Round(EdgeUnits * unit) - shown.Count * step + Mathf.Round(GapUnits * unit);
            float y = Screen.height - Mathf.Round(EdgeUnits * unit) - size - 2 * pad;
            Event e = Event.current;
            Entry hovered = null;
            Rect hoveredRect = default;
            foreach (Entry entry in shown)
            {
                var frame = new Rect(x, y, size + 2 * pad, size + 2 * pad);
                x += step;
                bool over = frame.Contains(e.mousePosition);
                if (over && e.type == EventType.MouseDown && e.button == 0)
                {
                    entry.Clicked = true;
                    e.Use();
                }
                else if (e.type == EventType.Repaint)
                {
                    Paint(entry, frame, pad, over);
                    if (over) { hovered = entry; hoveredRect = frame; }
                }
            }
            if (hovered != null) Tooltip(hovered, hoveredRect, unit);
        }

        public static void HostDestroyed()
        {
            _host = null;
        }

        private static void EnsureHost()
        {
            if (_host != null) return;
            _host = new GameObject("OnTogetherMods IconBar");
            // Kept out of the hierarchy and across scene loads, like the mods' own hosts.
            _host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<IconBarHost>();
        }

        private static void Paint(Entry entry, Rect frame, float pad, bool hover)
        {
            Color was = GUI.color;
            GUI.color = entry.State == State.Open ? OpenBack : hover ? new Color(0.2f, 0.2f, 0.24f, 0.85f) : Back;
            GUI.DrawTexture(frame, Pixel());
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(frame.x + pad, frame.y + pad, frame.width - 2 * pad, frame.height - 2 * pad), entry.Texture);
            if (entry.State == State.Attention)
            {
                // The dot sits on the top-right corner, over the frame's edge.
                float dot = Mathf.Round(frame.width * 0.3f);
                GUI.color = Dot;
                GUI.DrawTexture(new Rect(frame.xMax - dot * 0.75f, frame.y - dot * 0.25f, dot, dot), Pixel());
            }
            GUI.color = was;
        }

        private static void Tooltip(Entry entry, Rect icon, float unit)
        {
            string text = "<b>" + entry.Title + "</b>" + (entry.Key != KeyCode.None ? " (" + entry.Key + ")" : "")
                + (entry.Tip != null ? "\n" + entry.Tip : "");
            var style = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = false, fontSize = Mathf.Max(8, Mathf.RoundToInt(13 * unit)) };
            var content = new GUIContent(text);
            Vector2 size = style.CalcSize(content) + new Vector2(Mathf.Round(12 * unit), Mathf.Round(6 * unit));
            // Above the icon, ending at its right edge, kept on screen.
            var box = new Rect(Mathf.Max(0f, Mathf.Min(icon.xMax, Screen.width) - size.x), Mathf.Max(0f, icon.y - size.y - Mathf.Round(4 * unit)), size.x, size.y);
            GUI.Box(box, GUIContent.none, GUI.skin.box);
            GUI.Label(new Rect(box.x + Mathf.Round(6 * unit), box.y + Mathf.Round(3 * unit), box.width, box.height), content, style);
        }

        private static Texture2D Pixel()
        {
            if (_pixel == null) _pixel = Texture(new[] { "W" });
            return _pixel;
        }

        // Rows run top to bottom, one character a pixel; the texture's rows run bottom up.
        private static Texture2D Texture(string[] rows)
        {
            int width = rows.Max(r => r.Length), height = rows.Length;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var colors = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    colors[(height - 1 - y) * width + x] = Colour(rows[y][x]);
            texture.SetPixels32(colors);
            texture.Apply(false, true);
            return texture;
        }

        private static Color32 Colour(char mark)
        {
            switch (mark)
            {
                case 'K': return new Color32(0x1B, 0x1A, 0x22, 0xFF);
                case 'u': return new Color32(0x2B, 0x45, 0x8C, 0xFF);
                case 'U': return new Color32(0x4D, 0x74, 0xC6, 0xFF);
                case 'W': return new Color32(0xF6, 0xF3, 0xEA, 0xFF);
                case 'R': return new Color32(0xD3, 0x3B, 0x3B, 0xFF);
                case 'p': return new Color32(0xF4, 0xA8, 0xA8, 0xFF);
                default: return new Color32(0, 0, 0, 0);
            }
        }

        private sealed class Entry
        {
            public Texture2D Texture;
            public int Order;
            public State State;
            public string Title;
            public KeyCode Key;
            public string Tip;
            public int Frame;
            public bool Clicked;
        }
    }

    // Where the mods' windows go while they haven't been dragged: stacked down the right side
    // of the screen by their order.
    internal static class PanelStack
    {
        /// <summary>In layout points, on a screen 1080 high. The bottom keeps clear of the icon bar.</summary>
        private const float EdgeUnits = 20f, GapUnits = 10f, BottomUnits = 70f;

        private static readonly Dictionary<string, Panel> Panels = new Dictionary<string, Panel>();

        /// <summary>True while the mods' panels are hidden.</summary>
        public static bool Hidden { get; private set; }

        public static Rect Place(string id, int order, Vector2 size)
        {
            Panels[id] = new Panel { Order = order, Size = size, Frame = Time.frameCount };
            float width = Screen.width * 1080f / Mathf.Max(1, Screen.height);
            float y = EdgeUnits;
            // Panels placed in the last two frames count, in order; ties by id keep it stable.
            foreach (var pair in Panels.Where(p => Time.frameCount - p.Value.Frame <= 2)
                .OrderBy(p => p.Value.Order).ThenBy(p => p.Key, StringComparer.Ordinal))
            {
                Vector2 s = pair.Value.Size;
                // Kept on screen: a panel that would run off the bottom moves up as far as it must.
                float top = Mathf.Max(0f, Mathf.Min(y, 1080f - BottomUnits - s.y));
                if (pair.Key == id) return new Rect(Mathf.Max(0f, width - EdgeUnits - s.x), top, s.x, s.y);
                y = top + s.y + GapUnits;
            }
            return new Rect(EdgeUnits, EdgeUnits, size.x, size.y);
        }

        private struct Panel
        {
            public int Order;
            public Vector2 Size;
            public int Frame;
        }
    }
}
