// Stand-in for TextMeshPro: the nametag text and its font, as the game's players carry them.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public class TMP_Text : Behaviour
    {
        public string text;
        public TMP_FontAsset font;
    }
}
