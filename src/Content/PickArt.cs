using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NR.Content
{
    // Sprites for the phase picker, read once from tex/ and cached. The panel and
    // the edge are sliced with a 16 px border so they stretch over any button.
    internal static class PickArt
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Sprite(string name) => Get(name, Vector4.zero, 100f);

        public static Sprite Panel(float ppu) => Get("ui_pick_panel", new Vector4(16, 16, 16, 16), ppu);
        public static Sprite Edge(float ppu) => Get("ui_pick_edge", new Vector4(16, 16, 16, 16), ppu);

        static Sprite Get(string name, Vector4 border, float ppu)
        {
            // The key holds border and ppu too, so the same texture sliced or scaled differently
            // gets its own sprite.
            string key = name + "|" + border + "|" + ppu;
            // A cached sprite that Unity has destroyed tests false and is built again.
            if (cache.TryGetValue(key, out Sprite s) && s) return s;
            string file = "tex/" + name + ".png";
            // A missing file returns null and is not cached, so it is looked for again next time.
            if (!JAssets.Has(file)) return null;
            Texture2D tex = JAssets.Tex(file, true, TextureWrapMode.Clamp, false);
            s = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu,
                0, SpriteMeshType.FullRect, border);
            s.name = "JJK_" + name;
            // Kept across scene loads, so cached sprites stay valid.
            UnityEngine.Object.DontDestroyOnLoad(s);
            cache[key] = s;
            return s;
        }
    }
}
