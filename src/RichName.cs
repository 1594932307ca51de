using System;
using System.Collections.Generic;
using System.Text;

namespace CardTable
{
    // A display name, turned into something IMGUI can draw.
    //
    // Names may carry TMP rich text tags. ForImgui keeps the tags IMGUI can
    // draw (b, i and color, in TMP's forms), honours <noparse>, and drops
    // every other TMP tag; a '<' that starts no tag is drawn as '‹'.
    //
    // Plain strips every tag, for where the text is shown as written.
    internal static class RichName
    {
        // The tag names TMP knows.
        private static readonly HashSet<string> TmpTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font",
            "font-weight", "gradient", "i", "indent", "line-height", "line-indent",
            "link", "lowercase", "margin", "mark", "material", "mspace", "nobr",
            "noparse", "page", "pos", "rotate", "s", "size", "smallcaps", "space",
            "sprite", "strikethrough", "style", "sub", "sup", "u", "uppercase",
            "voffset", "width", "zwsp", "zwj", "underline", "shy",
        };

        // Colour names, as the eight hex digits IMGUI wants.
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", "000000FF" }, { "blue", "0000FFFF" }, { "green", "00FF00FF" }, { "orange", "FF8000FF" },
            { "purple", "A020F0FF" }, { "red", "FF0000FF" }, { "white", "FFFFFFFF" }, { "yellow", "FFFF00FF" },
        };

        /// <summary>
        /// Null or empty input gives "". Every tag this writes is closed by the end, for example
        /// "&lt;b&gt;A&lt;color=red&gt;x" gives
        /// "&lt;b&gt;A&lt;color=#FF0000FF&gt;x&lt;/color&gt;&lt;/b&gt;".
        /// </summary>
        public static string ForImgui(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            var text = new StringBuilder(name.Length + 16);

            // Every tag the name opened, in order, so a close can find its own.
            var open = new List<Open>();
            var noparse = false;

            int i = 0;
            while (i < name.Length)
            {
                var c = name[i];
                if (c == '<')
                {
                    var end = name.IndexOf('>', i + 1);
                    var next = name.IndexOf('<', i + 1);

                    // A tag runs from the '<' to a '>' with no '<' before it.
                    // Anything else keeps its '<' and goes on as text.
                    if (end > i && (next < 0 || next > end))
                    {
                        var inner = name.Substring(i + 1, end - i - 1).Trim();
                        // Inside noparse only </noparse> ends it. Any other tag falls through, and
                        // its '<' is drawn as '‹'.
                        if (noparse)
                        {
                            if (inner.Equals("/noparse", StringComparison.OrdinalIgnoreCase))
                            {
                                noparse = false;
                                i = end + 1;
                                continue;
                            }
                        }
                        else if (Tag(inner, text, open, ref noparse))
                        {
                            i = end + 1;
                            continue;
                        }
                    }

                    // Drawn as ‹ so IMGUI cannot read it as a tag.
                    text.Append('‹');
                    // Only the '<' is replaced; the rest of that text, '>' included, is drawn as
                    // written.
                    i++;
                }
                else
                {
                    text.Append(c);
                    i++;
                }
            }

            // What a name leaves open closes, so no tag reaches into whatever
            // IMGUI draws next.
            for (var j = open.Count - 1; j >= 0; j--)
            {
                if (open[j].Opener != null)
                {
                    text.Append("</").Append(open[j].Tag).Append('>');
                }
            }

            return text.ToString();
        }

        // Handles one tag and says whether it was a TMP tag: b, i and color
        // are written out, noparse turns tag reading off, the rest are dropped.
        private static bool Tag(string inner, StringBuilder text, List<Open> open, ref bool noparse)
        {
            // "<>" is no tag, so its '<' is drawn as '‹'.
            if (inner.Length == 0)
            {
                return false;
            }

            var closing = inner[0] == '/';
            var body = closing ? inner.Substring(1).Trim() : inner;

            string tag;
            string value = null;
            if (body.StartsWith("#", StringComparison.Ordinal))
            {
                tag = "color"; // TMP's short form: <#FF0000> is <color=#FF0000>
                value = body;
            }
            else
            {
                // A space also ends the name, and a value is read only after '='. So "<color =
                // red>" has no value and draws no colour.
                var cut = body.IndexOfAny(new[] { '=', ' ' });
                tag = cut < 0 ? body : body.Substring(0, cut);
                if (cut >= 0 && body[cut] == '=')
                {
                    value = body.Substring(cut + 1).Trim();
                }
            }

            // An unknown name such as "<abc>" is not a tag and comes out as "‹abc>".
            if (!TmpTags.Contains(tag))
            {
                return false;
            }

            // Lower-cased so "<B>" and "</b>" match the same open entry and are written as IMGUI
            // reads them.
            tag = tag.ToLowerInvariant();

            switch (tag)
            {
                case "b":
                case "i":
                    if (closing)
                    {
                        Close(tag, text, open);
                    }
                    else
                    {
                        // Written bare; anything after the name is dropped.
                        var o = "<" + tag + ">";
                        text.Append(o);
                        open.Add(new Open { Tag = tag, Opener = o });
                    }

                    break;

                case "color":
                    if (closing)
                    {
                        Close(tag, text, open);
                    }
                    else
                    {
                        // An unreadable value draws nothing, but is still
                        // tracked so its close is matched.
                        var c = Colour(value);
                        var o = c == null ? null : "<color=#" + c + ">";
                        if (o != null)
                        {
                            text.Append(o);
                        }

                        open.Add(new Open { Tag = tag, Opener = o });
                    }

                    break;

                case "noparse":
                    noparse = !closing;
                    break;
            }

            return true;
        }

        // Ends the nearest open tag of this name, closing the tags opened
        // after it and opening them again once it has ended.
        private static void Close(string tag, StringBuilder text, List<Open> open)
        {
            // The latest open tag of this name is the one that ends.
            var at = open.FindLastIndex(o => o.Tag == tag);
            if (at < 0)
            {
                return; // closes no tag of ours
            }

            // For example, "<b><i>x</b>y" gives "<b><i>x</i></b><i>y", and the final "</i>" is
            // added at the end.
            for (var k = open.Count - 1; k > at; k--)
            {
                if (open[k].Opener != null)
                {
                    text.Append("</").Append(open[k].Tag).Append('>');
                }
            }

            // A colour that drew nothing writes no close.
            if (open[at].Opener != null)
            {
                text.Append("</").Append(tag).Append('>');
            }

            open.RemoveAt(at);

            for (var k = at; k < open.Count; k++)
            {
                if (open[k].Opener != null)
                {
                    text.Append(open[k].Opener);
                }
            }
        }

        // #RGB, #RGBA, #RRGGBB, #RRGGBBAA or one of the eight names, as the
        // eight hex digits IMGUI wants; null is a colour that will not read.
        private static string Colour(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Quotes are stripped so color="red" and color='red' read like color=red.
            value = value.Trim().Trim('"', '\'');

            if (Named.TryGetValue(value, out var named))
            {
                return named;
            }

            if (!value.StartsWith("#", StringComparison.Ordinal))
            {
                return null;
            }
            var h = value.Substring(1);
            foreach (var c in h)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return null;
                }
            }

            switch (h.Length)
            {
                case 3:
                    // Each digit is doubled and the alpha is full. For example, "#F0A" gives
                    // "FF00AAFF".
                    return string.Format("{0}{1}{2}{3}{4}{5}FF", h[0], h[0], h[1], h[1], h[2], h[2]).ToUpperInvariant();
                case 4:
                    return string.Format("{0}{1}{2}{3}{4}{5}{6}{7}", h[0], h[0], h[1], h[1], h[2], h[2], h[3], h[3]).ToUpperInvariant();
                case 6:
                    // For example, "#ff8000" gives "FF8000FF".
                    return (h + "FF").ToUpperInvariant();
                case 8:
                    return h.ToUpperInvariant();
                default:
                    return null;
            }
        }

        private struct Open
        {
            public string Tag;
            public string Opener; // null when the tag drew nothing
        }

        // The text with every tag taken out, for where it is shown as written.
        public static string Plain(string imgui)
        {
            // The input must not be null. After a '<' with no '>', everything to the end is
            // dropped. '‹' is not '<', so it stays.
            var shown = new StringBuilder(imgui.Length);
            var tagging = false;
            foreach (var c in imgui)
            {
                if (c == '<')
                {
                    tagging = true;
                }
                else if (c == '>' && tagging)
                {
                    tagging = false;
                }
                else if (!tagging)
                {
                    shown.Append(c);
                }
            }

            return shown.ToString();
        }
    }
}
