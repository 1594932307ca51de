using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OnTogetherMods.Shared
{
    // Keeps one IconBar rendering.
    internal sealed class IconBarHost : MonoBehaviour
    {
        /// <summary>
        /// Every OnGUI pass goes to IconBar with this host's object, and IconBar hears when the
        /// host is destroyed.
        /// </summary>
        void OnGUI()
        {
            IconBar.HostGUI(gameObject);
        }

        void OnDestroy()
        {
            IconBar.HostDestroyed();
        }
    }

    /// <summary>
    /// An invisible overlay canvas that catches uGUI raycasts over one screen rectangle, so clicks
    /// on an IMGUI panel drawn there don't reach uGUI elements under it.
    /// </summary>
    internal sealed class ClickBlocker
    {
        private readonly GameObject _root;
        private readonly RectTransform _area;

        public ClickBlocker(string name)
        {
            _root = new GameObject(name);
            Object.DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest sorting order a canvas takes, which puts this above every other
            // overlay canvas.
            canvas.sortingOrder = 32767;
            _root.AddComponent<GraphicRaycaster>();

            GameObject area = new GameObject("Area", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            area.transform.SetParent(_root.transform, false);
            area.GetComponent<Image>().color = Color.clear;
            _area = (RectTransform)area.transform;
            // Anchors and pivot at the lower-left corner make anchoredPosition the rectangle's
            // lower-left corner in screen pixels.
            _area.anchorMin = Vector2.zero;
            _area.anchorMax = Vector2.zero;
            _area.pivot = Vector2.zero;

            // Hidden until Update is asked to show it.
            _root.SetActive(false);
        }

        public void Update(bool shown, Rect screenRect)
        {
            // A destroyed GameObject compares equal to null, so calls after Destroy or teardown do
            // nothing.
            if (_root == null) return;
            if (shown)
            {
                // IMGUI's y grows down from the top and uGUI's grows up from the bottom: with a
                // 1080 pixel screen, a rect at y 100 and 200 high has its bottom edge at 1080 -
                // 300 = 780.
                _area.anchoredPosition = new Vector2(screenRect.x, Screen.height - screenRect.yMax);
                _area.sizeDelta = screenRect.size;
            }
            // Activation only changes when the shown state does.
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        // Whether the mouse is over a screen rectangle, using IMGUI's top-left space.
        public static bool MouseIn(Rect screenRect)
        {
            Vector3 m = Input.mousePosition;
            return screenRect.Contains(new Vector2(m.x, Screen.height - m.y));
        }
    }

    // Player names are shown through TextMeshPro's rich text, so their tags are kept
    // but any tag left open is closed after the name.
    internal static class PlayerNames
    {
        private static readonly HashSet<string> Closable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark",
            "gradient", "cspace", "mspace", "voffset", "alpha", "indent", "line-height",
            "line-indent", "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps",
            "sup", "sub", "width", "margin", "nobr", "link", "style", "noparse"
        };
        /// <summary>
        /// Group 1 is "/" on closing tags; group 2 is the tag name, or "#" for the short colour
        /// form such as &lt;#ff0000&gt;.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Tag =
            new System.Text.RegularExpressions.Regex(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");

        private static TMPro.TMP_FontAsset _font;
        private static float _nextFontLookup;

        public static string Of(PlayerController player)
        {
            string name = player != null && player.PlayerNameText != null ? player.PlayerNameText.text : null;
            // Missing, empty or whitespace-only names give null.
            return string.IsNullOrWhiteSpace(name) ? null : ForText(name.Trim());
        }

        // Makes names safe to show verbatim, for chat and logs.
        public static string Plain(string name)
        {
            // name must not be null; "<" is swapped for a look-alike so no tag can start.
            return name.Replace("<", "‹");
        }

        // The name without its rich text tags, for matching chat text.
        public static string WithoutTags(string name)
        {
            return Tag.Replace(name, "");
        }

        // The name with closing tags appended for whatever tags it left open,
        // so they cannot paint text after it.
        public static string ForText(string name)
        {
            List<string> open = new List<string>();
            bool verbatim = false;
            foreach (System.Text.RegularExpressions.Match tag in Tag.Matches(name))
            {
                // The "#" form is a colour tag, so </color> closes it.
                string tagName = tag.Groups[2].Value == "#" ? "color" : tag.Groups[2].Value.ToLowerInvariant();
                bool closing = tag.Groups[1].Value == "/";
                if (!Closable.Contains(tagName)) continue;
                // Inside noparse only its own closing tag counts, as TextMeshPro shows the rest as
                // text.
                if (verbatim && (!closing || tagName != "noparse")) continue; // Nothing inside parses.
                if (closing)
                {
                    // Closes the most recently opened tag of that name; a closing tag with none
                    // open is ignored.
                    int i = open.LastIndexOf(tagName);
                    if (i >= 0) open.RemoveAt(i);
                }
                else open.Add(tagName);
                verbatim = open.Contains("noparse");
            }
            System.Text.StringBuilder builder = new System.Text.StringBuilder(name);
            // Closes innermost first: "<b><color=red>Al" becomes "<b><color=red>Al</color></b>".
            for (int i = open.Count - 1; i >= 0; i--) builder.Append("</").Append(open[i]).Append('>');
            return builder.ToString();
        }

        // The font of the players' nametags, for drawing anything that has to look like one.
        // Looked up at most once a second until a player is found.
        public static TMPro.TMP_FontAsset NameTagFont()
        {
            // Unscaled time keeps the once-a-second lookup running while the game is paused.
            if (_font == null && Time.unscaledTime >= _nextFontLookup)
            {
                _nextFontLookup = Time.unscaledTime + 1f;
                PlayerController player = Object.FindAnyObjectByType<PlayerController>();
                if (player != null && player.PlayerNameText != null)
                    _font = player.PlayerNameText.font;
            }
            return _font;
        }
    }
}
