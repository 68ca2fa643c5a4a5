using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using HarmonyLib;

namespace NR.Hero;

/// <summary>Predicts enemy projectiles a few frames out — position, direction, and
/// whether the live path actually comes close to a point. Purely mathematical,
/// no renderers, so there is nothing here to flicker.</summary>
public static class ShotPaths
{
    const float Step = 0.020f;
    public const float Dt = 0.020f;
    static readonly AccessTools.FieldRef<MoveTransform, float> velMul =
        AccessTools.FieldRefAccess<MoveTransform, float>("velMultiplier");

    public static float VelMul(MoveTransform mt) { try { return velMul(mt); } catch { return 1f; } }

    public class Path
    {
        public MoveTransform Shot;
        public readonly List<Vector3> P = new List<Vector3>(64);
        public Vector3 Dir;
    }

    static readonly List<Path> pool = new List<Path>();
    static readonly List<Path> result = new List<Path>();

    /// <summary>Enemy shots inside <paramref name="reach"/> of <paramref name="at"/>.</summary>
    public static List<Path> Near(Vector3 at, Team mine, float reach, float seconds)
    {
        int n = 0;
        foreach (var mt in Projectiles.Live)
        {
            if (!mt || !mt.isActiveAndEnabled) continue;
            Vector3 v = mt.velocity;
            // Shots slower than 2 units per second are skipped.
            if (v.sqrMagnitude < 4f) continue;
            var team = Projectiles.TeamOf(mt);
            if (team == mine) continue;
            Vector3 pos = mt.transform.position;
            // Coarse cull: a shot further than reach plus the distance it can cover in the window
            // cannot come near. At 30 m/s over 0.5 s with reach 2, anything beyond 17 is dropped.
            float far = reach + v.magnitude * seconds;
            if ((pos - at).sqrMagnitude > far * far) continue;

            // Paths are pooled and reused across calls; the returned list and its Path objects are
            // overwritten by the next call, so callers must not keep them.
            if (n == pool.Count) pool.Add(new Path());
            var path = pool[n];
            path.Shot = mt; path.P.Clear(); path.Dir = v.normalized;

            // Falls back to 1 when the private field cannot be read, so prediction still runs.
            float mul = VelMul(mt);
            // "bad" = the live path passes within reach of `at`, checked per segment
            bool bad = false;
            for (float t = 0f; t <= seconds; t += Step)
            {
                path.P.Add(pos);
                if (!bad)
                {
                    int cnt = path.P.Count;
                    // The first sample has no previous point, so the segment degenerates to a
                    // point test.
                    Vector3 a = cnt > 1 ? path.P[cnt - 2] : pos;
                    Vector3 b = pos;
                    var seg = b - a; var l2 = seg.sqrMagnitude;
                    float u = l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(at - a, seg) / l2) : 0f;
                    if ((a + seg * u - at).sqrMagnitude < reach * reach) bad = true;
                }
                // Integration order of gravity, move, then drag is meant to mirror the shot's own
                // update; changing it shifts the predicted path.
                v += Step * mt.gravity * Vector3.down;
                pos += v * Step * mul;
                if (Mathf.Abs(mt.drag) > 0.01f)
                    v = new Vector3(v.x - v.x * Step * mt.drag,
                        mt.useYDrag ? v.y - v.y * Step * mt.drag : v.y,
                        v.z - v.z * Step * mt.drag);
            }
            // Only shots whose path comes within reach are kept; the first n pool entries are
            // always the kept ones.
            if (bad) n++;
        }
        result.Clear();
        for (int i = 0; i < n; i++) result.Add(pool[i]);
        return result;
    }

    /// <summary>Lowest distance from the path to the body column at x,z — feet 25 cm up,
    /// top just under head height, so a swing that stays above the head does not count.</summary>
    public static float Clearance(Path path, Vector3 feet, float scale)
    {
        // The column starts 25 cm above the feet, so shots skimming the ground do not count.
        Vector3 lo = feet + Vector3.up * 0.25f * scale, hi = feet + Vector3.up * 1.80f * scale;
        float best = float.MaxValue;
        var p = path.P;
        for (int i = 1; i < p.Count; i++) best = Mathf.Min(best, SegSeg(p[i - 1], p[i], lo, hi));
        return best;
    }

    /// <summary>Shortest distance from the path to the body column, and the point on the
    /// path where it is.</summary>
    public static float Closest(Path path, Vector3 feet, float scale, out Vector3 at)
    {
        // A slightly taller column than Clearance, from 10 cm to 1.85 m.
        Vector3 lo = feet + Vector3.up * 0.10f * scale, hi = feet + Vector3.up * 1.85f * scale;
        // With fewer than two samples no segment exists, and the result stays float.MaxValue.
        float best = float.MaxValue; at = path.P.Count > 0 ? path.P[0] : feet;
        var p = path.P;
        for (int i = 1; i < p.Count; i++)
        {
            float d = SegSeg(p[i - 1], p[i], lo, hi, out Vector3 onPath);
            if (d < best) { best = d; at = onPath; }
        }
        return best;
    }

    /// <summary>Segment–segment distance.</summary>
    static float SegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1)
        => SegSeg(p0, p1, q0, q1, out _);
    static float SegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 onP)
    {
        onP = p0;
        Vector3 d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
        float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
        // Both segments are points.
        if (a <= 1e-8f && e <= 1e-8f) return r.magnitude;
        float s, t;
        if (a <= 1e-8f) { s = 0; t = Mathf.Clamp01(f / e); }
        else
        {
            float c = Vector3.Dot(d1, r);
            if (e <= 1e-8f) { t = 0; s = Mathf.Clamp01(-c / a); }
            else
            {
                float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                // Parallel segments give den near zero; s is then pinned to 0 and t solved from
                // it.
                s = den > 1e-8f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                t = (b * s + f) / e;
                // When t falls outside the segment it is clamped, and s is re-solved against that
                // end.
                if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
            }
        }
        onP = p0 + d1 * s;
        return (onP - (q0 + d2 * t)).magnitude;
    }
}
