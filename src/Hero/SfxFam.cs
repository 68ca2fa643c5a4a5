using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace NR.Hero;

/// <summary>Several takes per hero action. sfx/&lt;fam&gt;_0.wav, _1.wav … get one at
/// random, so a basic attack is never the same noise twice. Without takes, the plain
/// file or the fallback covers the action.</summary>
public static class SfxFam
{
    static readonly Dictionary<string, int> count = new Dictionary<string, int>();

    static int N(string fam)
    {
        if (count.TryGetValue(fam, out int n)) return n;
        // Takes must be numbered from _0 without gaps, and at most 12 are counted. The count is
        // cached per family, so files added later are not seen.
        n = 0; while (n < 12 && JAssets.Has("sfx/" + fam + "_" + n + ".wav")) n++;
        count[fam] = n; return n;
    }

    /// <summary>Play a take of <paramref name="fam"/>, or <paramref name="fallback"/> /
    /// the plain file / null. Each take gets a slight pitch spread.</summary>
    public static AudioSource Play(string fam, Vector3 p, float vol = 1f, string fallback = null,
                                   float pitch = 1f, float maxDist = 140f)
    {
        int n = N(fam);
        // Pitch spread is about -6% to +7% on top of the given pitch.
        float pt = pitch * Random.Range(0.94f, 1.07f);
        if (n > 0)
            return NR.Fx.Sfx.Play(fam + "_" + Random.Range(0, n), p, vol, pt, 6f, maxDist, false, null, 0.75f, 0.02f);
        if (NR.Fx.Sfx.Has(fam))
            return NR.Fx.Sfx.Play(fam, p, vol, pt, 6f, maxDist, false, null, 0.75f, 0.02f);
        if (fallback != null && NR.Fx.Sfx.Has(fallback))
            return NR.Fx.Sfx.Play(fallback, p, vol * 0.9f, pt, 6f, maxDist, false, null, 0.75f, 0.02f);
        return null;
    }

    /// <summary>A looping sound (weapon idle, aura hum) following <paramref name="follow"/>,
    /// or null when the file or the target is missing.</summary>
    public static AudioSource Loop(string name, Transform follow, float vol = 0.8f,
                                   float maxDist = 120f)
    {
        // Returns null when the sound or the follow target is missing.
        if (!NR.Fx.Sfx.Has(name) || !follow) return null;
        return NR.Fx.Sfx.Play(name, follow.position, vol, 1f, 8f, maxDist, true, follow, 0.6f, 0f);
    }
}
