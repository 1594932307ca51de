// Stand-in for the engine's immediate mode GUI and its frame loop. Engine is the host's side:
// it takes the player's input, runs a frame as the engine does (Update on every live behaviour,
// then OnGUI once for each input event and once to repaint), and keeps what the repaint drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, Repaint = 7, Layout, Ignore = 11, Used }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class ExitGUIException : Exception { }

    public sealed class Event
    {
        public EventType type;
        public int button;
        public int clickCount;
        private Vector2 _mouse;

        public Event(EventType type, Vector2 mouse) { this.type = type; _mouse = mouse; }

        public static Event current { get; internal set; }

        /// <summary>In GUI pixels, y growing down, relative to the innermost clip.</summary>
        public Vector2 mousePosition => _mouse - GUI.ClipOffset;

        public void Use() => type = EventType.Used;

        // While another control holds the mouse, mouse events aren't this control's.
        public EventType GetTypeForControl(int controlId)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlId ? EventType.Ignore : type;
        }
    }

    public static class GUIUtility
    {
        internal static int NextId;
        public static int hotControl;

        /// <summary>
        /// The focus argument is ignored here, so no control can take keyboard focus; Unity uses it
        /// to decide whether the control may hold keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++NextId;
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }

        /// <summary>
        /// Each read builds a new empty content here, while Unity hands back one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        private static readonly Regex Tag = new Regex("<[^<>]*>");

        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public int fontSize;
        public bool richText, wordWrap;
        public TextAnchor alignment;
        public TextClipping clipping;
        public FontStyle fontStyle;
        public RectOffset padding = new RectOffset(), margin = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            alignment = other.alignment; clipping = other.clipping; fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }

        public static GUIStyle none => new GUIStyle();

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor };

        // An average glyph is taken as a little over half the font size wide.
        private float Size => fontSize > 0 ? fontSize : 13;
        /// <summary>
        /// Sizes are guessed from character counts, not measured with the font as Unity does. At
        /// the default size 13, a line is Round(16.9) = 17 pixels high and each character is 7.15
        /// pixels wide.
        /// </summary>
        private float LineHeight => Mathf.Round(Size * 1.3f);
        private float Width(string line) => line.Length * Size * 0.55f;

        private string[] Lines(GUIContent content)
            => (richText ? Tag.Replace(content?.text ?? "", "") : content?.text ?? "").Split('\n');

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            return new Vector2(Mathf.Round(lines.Max(Width)) + padding.left + padding.right,
                lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float room = Math.Max(1f, width - padding.left - padding.right);
            int rows = Lines(content).Sum(l => wordWrap ? Math.Max(1, (int)Math.Ceiling(Width(l) / room)) : 1);
            return rows * LineHeight + padding.top + padding.bottom;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 2, 2), wordWrap = true };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>One thing the last repaint drew, in screen pixels.</summary>
    public sealed class Drawn
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Texture Texture;
        public Color Color;
        public bool Enabled;
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> Clips = new Stack<Vector2>();

        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static Vector2 ClipOffset => Clips.Count > 0 ? Clips.Peek() : Vector2.zero;

        public static void BeginClip(Rect position) => Clips.Push(ClipOffset + position.position);
        public static void EndClip() => Clips.Pop();
        internal static void ResetClips() => Clips.Clear();

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style is ignored here and nothing is rendered: a repaint keeps only the rect and the
        /// text. Unity draws the content with the style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content.text, null);

        /// <summary>
        /// As with Label, the style is not used here.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content.text, null);

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, image);

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        // Takes the press over it, and is clicked by the release over it.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", position, content.text, null);
                    break;
            }
            return false;
        }

        private static void Record(string kind, Rect position, string text, Texture texture)
        {
            if (Event.current?.type != EventType.Repaint) return;
            position.position += ClipOffset;
            Engine.Painting.Add(new Drawn { Kind = kind, Rect = position, Text = text, Texture = texture, Color = color, Enabled = enabled });
        }
    }

    /// <summary>
    /// The host's side of the engine: the player's input, the frames, and what was drawn.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Event> Queued = new List<Event>();
        private static Vector2 _mouse;
        private static int _clicks;
        private static float _lastDownAt = -10f;
        private static Vector2 _lastDownSpot;

        internal static readonly List<Component> Live = new List<Component>();
        internal static List<Drawn> Painting = new List<Drawn>();

        /// <summary>What the last repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Drawn> Drawn { get; private set; } = new List<Drawn>();

        public static void MouseMove(float x, float y) => Move(x, y, EventType.MouseMove);

        /// <summary>Button 0 goes down; a second press within 0.3 s at the same spot is a double click.</summary>
        public static void MouseDown(float x, float y)
        {
            var at = new Vector2(x, y);
            _clicks = Time.unscaledTime - _lastDownAt < 0.3f && (at - _lastDownSpot).magnitude < 4f ? _clicks + 1 : 1;
            _lastDownAt = Time.unscaledTime;
            _lastDownSpot = at;
            Input.Button0Down = Input.Button0Held = true;
            Move(x, y, EventType.MouseDown);
        }

        public static void MouseDrag(float x, float y) => Move(x, y, EventType.MouseDrag);

        public static void MouseUp(float x, float y)
        {
            Input.Button0Held = false;
            Move(x, y, EventType.MouseUp);
        }

        public static void KeyDown(KeyCode key)
        {
            Input.KeysDown.Add(key);
            Queued.Add(new Event(EventType.KeyDown, _mouse));
        }

        private static void Move(float x, float y, EventType type)
        {
            _mouse = new Vector2(x, y);
            Input.mousePosition = new Vector3(x, Screen.height - y, 0);
            Queued.Add(new Event(type, _mouse) { clickCount = _clicks });
        }

        /// <summary>One frame: time moves on, Update on every live behaviour, then OnGUI for each
        /// input event given since the last frame and once more to repaint.</summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;

            // Start is never sent here, unlike Unity, which calls it once before a behaviour's
            // first Update.
            foreach (Behaviour b in Running()) Send(b, "Update");

            List<Event> events = Queued.ToList();
            Queued.Clear();
            events.Add(new Event(EventType.Repaint, _mouse));
            // No Layout event goes ahead of each event here, unlike Unity, which sends one before
            // every event so GUILayout can measure.
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint) Painting = new List<Drawn>();
                foreach (MonoBehaviour b in Running().OfType<MonoBehaviour>())
                {
                    Event.current = e;
                    GUIUtility.NextId = b.ControlBase;
                    GUI.ResetClips();
                    GUI.color = Color.white;
                    GUI.enabled = true;
                    Send(b, "OnGUI");
                }
                if (e.type == EventType.Repaint) Drawn = Painting;
            }
            Event.current = null;

            Input.KeysDown.Clear();
            Input.Button0Down = false;
        }

        /// <summary>The game closing: OnApplicationQuit on each behaviour, then every object goes.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Live.OfType<Behaviour>().ToList()) Send(b, "OnApplicationQuit");
            foreach (GameObject go in Live.Select(c => c.gameObject).Distinct().ToList()) Object.Destroy(go);
            Live.Clear();
            Queued.Clear();
            GUIUtility.hotControl = 0;
        }

        private static List<Behaviour> Running()
            => Live.OfType<Behaviour>().Where(b => b != null && b.enabled && b.gameObject.activeInHierarchy).ToList();

        // Messages are found by name, private ones too, as the engine finds them.
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null || (target.Destroyed && message != "OnDestroy")) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Error  :  Engine] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }
    }
}
