/*
 * Shared colour constants and a small factory of Unity materials. The tones are NrTone values and
 * the plain colours are parsed from hex strings. MdMat builds materials lazily: Edge and Sky share
 * instances through a string-keyed cache, Orb and DepthOnly keep their own single static field,
 * and OrbLike and SkyTex make a new material on each call. Cached and single materials are kept
 * across scene loads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
// -----------------------------------------------------------------------------
// Shared paints: technique tones and plain material colours.
// -----------------------------------------------------------------------------
public static class MdTones
{
    public static readonly NrTone Purple = new("B79CFF", "5A22B4", "34127A", 1.5f);
    public static readonly NrTone Ripple = new("B8A6F0", "6A4CC8", "3E2C80", 1.4f);
    /// <summary>
    /// MdTex.RinneSharingan reads Red.body as its iris mid tone. Changing Red also recolours that
    /// texture, but only the first time the texture is built, since it is cached.
    /// </summary>
    public static readonly NrTone Red    = new("FF8A96", "F0142E", "5C0612", 1.5f);
    public static readonly NrTone Life   = new("E2FFD8", "4FC860", "1C6A34", 1.4f);
    public static readonly NrTone Fire   = new("FFE8A2", "FF7612", "8A2806", 1.9f);

    // materials
    public static readonly Color Black   = NrK.Hex("3C2440");
    public static readonly Color Rim     = NrK.Hex("3F2F7A");
    public static readonly Color OrbGlow = NrK.Hex("5A22B4");

    // wood / bark
    public static readonly Color Bark       = NrK.Hex("8A6A40");
    public static readonly Color BarkLight  = NrK.Hex("B08A55");
    public static readonly Color BarkDark   = NrK.Hex("5A4128");
    public static readonly Color WoodCut    = NrK.Hex("E0C890");

    // pale coral / bark — lit, desaturated, faintly warm
    public static readonly Color Pale       = NrK.Hex("D8D1BD");
    public static readonly Color PaleLight  = NrK.Hex("EDE8DA");
    public static readonly Color PaleDark   = NrK.Hex("A39A82");

    // cocoon
    public static readonly Color Cocoon     = NrK.Hex("E9E4D4");
    public static readonly Color CocoonVein = NrK.Hex("B9AF95");

    // meteorite / moon
    public static readonly Color MeteorRock = NrK.Hex("5E5650");
    public static readonly Color MeteorDark = NrK.Hex("2E2824");
    public static readonly Color Moon       = NrK.Hex("EDE8D6");
    public static readonly Color MoonMare   = NrK.Hex("B8B19D");
    public static readonly Color MoonCrater = NrK.Hex("CFC8B4");
    public static readonly Color DustDark   = NrK.Hex("6E6872");
}

// -----------------------------------------------------------------------------
// Shared, cached materials. One JJK_mdfx_* per distinct paint, kept alive
// across scene loads.
// -----------------------------------------------------------------------------
public static class MdMat
{
    private static readonly Dictionary<string, Material> cache = new();

    /// <summary>
    /// Looks up a material by key and calls make only when the key is missing or its material was
    /// destroyed. The new material is renamed JJK_mdfx_ plus the key and survives scene loads.
    /// </summary>
    private static Material Keep(string key, System.Func<Material> make)
    {
        // The `&& m` test uses Unity's object truthiness, so a destroyed material is rebuilt and
        // replaced rather than returned.
        if (cache.TryGetValue(key, out var m) && m) return m;
        m = make();
        m.name = "JJK_mdfx_" + key;
        Object.DontDestroyOnLoad(m);
        cache[key] = m;
        return m;
    }

    // -- orb -------------------------------------------------------------------
    // One shared instance, named JJK_mdfx_orb.
    static Material orb;
    public static Material Orb
    {
        get
        {
            if (orb) return orb;
            // Built once through OrbLike; the `if (orb)` guard rebuilds it only after the material
            // is destroyed.
            orb = OrbLike(NrK.Hex("140A18"), new Color(0.11f, 0.012f, 0.09f, 1f), 0.82f);
            orb.name = "JJK_mdfx_orb";
            Object.DontDestroyOnLoad(orb);
            return orb;
        }
    }

    /// <summary>A Standard material: the given albedo, an emission glow and a
    /// gloss value, no metal, no global illumination.</summary>
    public static Material OrbLike(Color albedo, Color glow, float gloss)
    {
        var m = new Material(Shader.Find("Standard"))
        {
            color = albedo,
        };
        m.SetFloat("_Glossiness", gloss);
        m.SetFloat("_Metallic", 0f);
        // The Standard shader ignores _EmissionColor unless the _EMISSION keyword is enabled, so
        // this must stay alongside the colour.
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", glow);
        // With no global illumination flags, the emission lights only the material itself and does
        // not feed scene lighting.
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return m;
    }

    /// <summary>
    /// The key joins c's RGB hex (alpha dropped) with hdr rounded to two decimals, so calls that
    /// differ only in alpha or beyond that precision share one material. The hull colour is c
    /// scaled by hdr with alpha 1; for example, (0.5, 0.2, 0.1) at hdr 2 gives (1, 0.4, 0.2).
    /// </summary>
    public static Material Edge(Color c, float hdr) => Keep(
        "edge" + ColorUtility.ToHtmlStringRGB(c) + hdr.ToString("0.##"),
        () => NrMat.Hull(new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f)));

    /// <summary>The meshed tones' material: vertex colour, self-lit over the
    /// baked shade.</summary>
    public static Material Baked(bool twoSided = false) => NrMat.Flat(1f, twoSided);

    public static Material Hot(float hdr) => NrMat.Flat(hdr, false);

    // Writes depth only, no colour.
    static Material depth;
    public static Material DepthOnly
    {
        get
        {
            if (depth) return depth;
            depth = new Material(Shader.Find("Hidden/Internal-Colored")) { name = "JJK_mdfx_depth" };
            depth.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            depth.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);   // nothing: depth only
            depth.SetInt("_ZWrite", 1);
            depth.SetInt("_ZTest", 4);                           // LEqual
            depth.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            // Queue 2900 draws after default opaque geometry (2000) and before the transparent
            // queue (3000), so the depth it writes can hide transparent draws behind it.
            depth.renderQueue = 2900;
            Object.DontDestroyOnLoad(depth);
            return depth;
        }
    }
    /// <summary>
    /// Cached per multiplier rounded to two decimals. The One/Zero blend replaces what is behind,
    /// and the grey _Color scales by mul.
    /// </summary>
    public static Material Sky(float mul = 1f) => Keep("sky" + mul.ToString("0.##"), () =>
    {
        var m = new Material(Shader.Find("Hidden/Internal-Colored"));
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        m.SetInt("_ZWrite", 1);
        m.SetInt("_ZTest", 4);                                 // LEqual
        m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        m.SetColor("_Color", new Color(mul, mul, mul, 1f));
        // Queue 2001 draws just after default geometry.
        m.renderQueue = 2001;
        return m;
    });

    /// <summary>
    /// This material is not cached or kept across loads: each call makes a new one, with queue 2002
    /// placing it just after Sky.
    /// </summary>
    public static Material SkyTex(Texture tex) => new Material(Shader.Find("Sprites/Default"))
        { name = "JJK_mdfx_skytex", mainTexture = tex, renderQueue = 2002 };
}
}
