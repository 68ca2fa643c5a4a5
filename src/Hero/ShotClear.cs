/*
 * Hides renderer groups of other units and live HeroLook avatars whose bounds cross the line from
 * a source point. Bodies gathers the groups, Blocks tests one group, Clear hides every group that
 * blocks any target and records it, and Restore shows the recorded ones again.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace NR.Hero;

/// <summary>Makes other units' bodies not draw while a ray from the caster is blocked by them.</summary>
public class ShotClear
{
    readonly Unit owner;
    readonly HeroLook look;
    readonly List<Renderer> unseen = new List<Renderer>();
    public ShotClear(Unit owner, HeroLook look) { this.owner = owner; this.look = look; }

    public List<Renderer[]> Bodies()
    {
        List<Renderer[]> b = new List<Renderer[]>();
        foreach (var u in Object.FindObjectsOfType<Unit>())
            if (u && u != owner) b.Add(u.GetComponentsInChildren<Renderer>());
        foreach (var l in HeroLook.Live)
            if (l && l != look && l.Avatar) b.Add(l.Avatar.GetComponentsInChildren<Renderer>());
        return b;
    }
    public static bool Blocks(Renderer[] rs, Vector3 from, Vector3 to)
    {
        // A segment under 1 cm counts as clear, which also keeps d / len from dividing by almost
        // zero.
        Vector3 d = to - from; float len = d.magnitude; if (len < 0.01f) return false;
        Ray ray = new Ray(from, d / len);
        foreach (var r in rs)
        {
            if (!r || !r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer) continue;
            var b = r.bounds; b.Expand(0.1f);
            // The hit must fall over 0.3 m short of the end, so with len 10 a hit at t 9.8 does
            // not block, since 9.8 ≥ 9.7.
            if (b.IntersectRay(ray, out float t) && t < len - 0.3f) return true;
        }
        return false;
    }
    /// <summary>How many bodies sit between the shot and its source.</summary>
    public static int InWay(List<Renderer[]> bodies, Vector3 from, Vector3 to)
    {
        int n = 0;
        foreach (var b in bodies) if (Blocks(b, from, to)) n++;
        return n;
    }
    /// <summary>Hide the bodies blocking the ray from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public void Clear(Vector3 from, params Vector3[] to)
    {
        foreach (var part in Bodies())
        {
            bool any = false;
            foreach (var t in to) if (Blocks(part, from, t)) { any = true; break; }
            if (!any) continue;
            // The whole body is hidden, not just the blocking part. Renderers already forced off
            // are not recorded, so Restore leaves them as they were.
            foreach (var r in part) if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; unseen.Add(r); }
        }
    }
    public void Restore()
    {
        foreach (var r in unseen) if (r) r.forceRenderingOff = false;
        unseen.Clear();
    }
}
