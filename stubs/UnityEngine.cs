// Stand-in for the Unity engine's scripting surface (UnityEngine, UnityEngine.UI and
// UnityEngine.SceneManagement): only what Card Table and its host's part call. Objects,
// components and their messages behave as the engine's do; Engine (in UnityEngine.IMGUI.cs)
// runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, Delete,
    }

    public class Object
    {
        private static int _nextId;
        internal readonly int InstanceId = ++_nextId;
        internal bool Destroyed;

        public string name;
        public HideFlags hideFlags;

        // A destroyed object equals null, as the engine's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => InstanceId;

        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            // Destruction takes effect at once here, and OnDestroy is sent straight away. Unity
            // delays the destruction until after the current Update loop.
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) c.DestroyComponent();
            else o.Destroyed = true;
        }

        // Nothing here loads another scene's objects, so there is nothing to keep them from.
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Inactive objects and disabled components are found too, unlike Unity, which skips
        /// inactive objects by default.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object
            => Engine.Live.OfType<T>().FirstOrDefault(o => o != null);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object has a Transform; a RectTransform takes its place when asked for.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable, and it sends Awake
        /// on an object's first activation.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs at once, as the engine runs it for an active object.
            if (activeInHierarchy) Engine.Send(component, "Awake");
            // OnEnable is not sent here, unlike Unity, which sends it right after Awake to an
            // enabled behaviour on an active object.
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            Engine.Live.Add(component);
        }

        internal void DestroyAll()
        {
            Destroyed = true;
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component c in _components.ToList()) c.DestroyComponent();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void DestroyComponent()
        {
            if (Destroyed) return;
            Destroyed = true;
            Engine.Live.Remove(this);
            Engine.Send(this, "OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so changing it sends neither OnEnable nor OnDisable, as
        /// Unity's property does.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Control ids of one behaviour's OnGUI start from their own base, so two behaviours never
        // share one.
        internal int ControlBase => InstanceId * 10000;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, since these transforms keep no position; only the parent
        /// link and the child lists change.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasRenderer : Component { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        // Bottom row first, as the engine keeps them; the host's part reads them to draw a shot.
        public Color32[] Pixels { get; private set; }

        /// <summary>
        /// An array whose length differs from width times height is taken as it is here, while
        /// Unity rejects it.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Pixels = (Color32[])colors.Clone();

        /// <summary>
        /// This does nothing here, while Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    // Set by Engine from the input the host's part gives it.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        internal static bool Button0Down, Button0Held;

        /// <summary>In screen pixels with y growing up from the bottom.</summary>
        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        /// <summary>
        /// Only button 0 is tracked, so any other button reads false here, while Unity reports the
        /// right and middle buttons too.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && Button0Down;
        public static bool GetMouseButton(int button) => button == 0 && Button0Held;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}, {height:0.#})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    // Kept for GUI.matrix only; the stand-in draws every GUI in screen pixels.
    public struct Matrix4x4
    {
        public static Matrix4x4 identity => new Matrix4x4();
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
        public static float Floor(float v) => (float)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-6f);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
    }

    public class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        // The host's part moves between scenes; the scene's own objects are its business.
        public static void LoadScene(int buildIndex) => _active = new Scene { buildIndex = buildIndex };
    }
}
