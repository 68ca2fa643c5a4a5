/*
 * Spawns an erase effect at a point: it classifies the surface beneath, plays a visual pop, and on
 * ground or object surfaces schedules a hole dug 0.06 s later. Hole builds a crater hole with
 * CraterHole, removes the hole's children and replaces its mesh with the bowl from Bowl. It then
 * registers the hole with CraterUnion, sets its layers, and tracks it so it sinks away after its
 * life. Bowl samples the terrain height around the rim, then builds a vertex-coloured mesh shaded
 * by depth and sunlight.
 */
using System;
using UnityEngine;

namespace NR.Fx;

public static class MdErase
{
    public static void Spawn(Vector3 pos, float radius)
    {
        // Radius is kept in 0.4..6, so a request of 10 yields 6 and 0.1 yields 0.4.
        float r = Mathf.Clamp(radius, 0.4f, 6f);
        var kind = CraterSurface.Classify(pos, Vector3.up, out _, out var at, out var n);
        // A surface far below an elevated caster doesn't count.
        if (kind != CraterSurface.Kind.None && pos.y - at.y > r * 1.6f + 1.2f) kind = CraterSurface.Kind.None;
        // The centre sits on the hit point, lifted along the normal by the caster's height above
        // it but no more than a quarter radius: r = 2 with the caster 1 above gives min(0.5, 1) =
        // 0.5.
        var c = kind == CraterSurface.Kind.None ? pos : at + n * Mathf.Min(r * 0.25f, Mathf.Max(0f, Vector3.Dot(pos - at, n)));
        // How far the caster lies under the surface along its normal; 0 when it is above or no
        // surface was found.
        float below = kind == CraterSurface.Kind.None ? 0f : Mathf.Max(0f, Vector3.Dot(at - pos, n));
        if (below > 0.1f) c = pos;                 // a dropped probe -> flare at the hit
        // A zero offset tells Pop there is no ground point to ring.
        Pop(c, kind == CraterSurface.Kind.None || below > 0.1f ? Vector3.zero : at - c, n, r);
        // Ground holes deepen when the caster was below the surface: r = 2 and below = 0 give
        // ratio 0.82, so depth is 1.64.
        if (kind == CraterSurface.Kind.Ground) { Timer(0.06f, () => Hole(at, n, r, 0.82f + below * 0.8f / r, 45f)); return; }
        // Objects get a smaller, shallower hole with a shorter 30 s life.
        if (kind == CraterSurface.Kind.Object) Timer(0.06f, () => Hole(at, n, r * 0.6f, 0.5f, 30f));
    }

    /// <summary>
    /// An empty root carries the delayed action and is given a span 0.05 s longer than the delay.
    /// </summary>
    private static void Timer(float s, Action a) { var g = NrK.Root("erase_timer", Vector3.zero, Quaternion.identity); NrK.At(g, s, a); NrK.Go(g, s + 0.05f); }

    private static void Pop(Vector3 c, Vector3 toGround, Vector3 n, float r)
    {
        var t = MdTones.Purple;
        var o = NrK.Root("erase", c, Quaternion.FromToRotation(Vector3.up, n));
        var b = o.transform;
        // Square root of the radius scales fleck and glint speed, so r = 4 doubles them (flecks
        // 12..26).
        float scale = Mathf.Sqrt(r);
        // One curve is shared by the void and edge balls so they swell and shrink together.
        var pop1 = NrCurves.C(0, 0.3f, 0.14f, 1.1f, 0.3f, 1, 0.55f, 0.95f, 1, 0);
        new NrP(b, "star").Life(0.07f, 0.07f).Size(2.6f * r, 2.6f * r).Burst(1).Point().Roll()
            .Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 2.6f)).Color(MdTones.Ripple.core);
        new NrP(b, "void").Life(0.21f, 0.21f).Size(2.1f * r, 2.1f * r).Burst(1).Point().Rot3D()
            .Mesh(NrMat.Tint(MdTones.Black), new[] { NrMesh.Ball }).SizeOver(pop1);
        new NrP(b, "edge").Life(0.21f, 0.21f).Size(2.2f * r, 2.2f * r).Burst(1).Point().Rot3D()
            .Mesh(MdMat.Edge(MdTones.OrbGlow, 1.3f), new[] { NrMesh.Ball }).SizeOver(pop1);
        // Fleck count grows with radius: r = 6 gives 36.
        new NrP(b, "flecks").Delay(0.02f).Life(0.25f, 0.45f).Speed(6f * scale, 13f * scale).Size(0.08f * scale, 0.16f * scale).Burst(Mathf.RoundToInt(12 + 4 * r))
            .Sphere(r * 0.9f).Rot3D().Mesh(NrMat.Tint(MdTones.Black), new[] { NrMesh.Shard }).SizeOver(NrCurves.Shrink).Drag(0.22f).Spin3D(500f);
        new NrP(b, "glints").Life(0.15f, 0.3f).Speed(8f * scale, 15f * scale).Size(0.05f, 0.08f).Burst(10)
            .Sphere(r * 0.5f).Gravity(0.6f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f), 0, 0).Color(t.core, t.body).SizeOver(NrCurves.Shrink).Drag(0.3f)
            .Trail(0.22f, NrCurves.Taper, NrMat.Flat(1.5f), true, 0.1f);
        // The ring is drawn when there is a ground offset or a tilted normal, with its centre
        // converted into the effect's local frame.
        if (toGround != Vector3.zero || n != Vector3.up)
        { var g = b.InverseTransformPoint(c + toGround); MdK.GroundRing(b, g, 4.6f * r, 0.32f, t, 1.4f); }
        NrK.Shake(c, 4f + 1.5f * r);
        NrK.Go(o, 1.0f);
    }

    // Digs the erase hole: a crater hole whose mesh is swapped for the bowl; it sinks away after its life.
    private static void Hole(Vector3 at, Vector3 n, float r, float depthRatio, float life)
    {
        // Nothing is dug when holes are unavailable or Craters has no room at this spot.
        if (!CraterHole.Available || !Craters.MakeRoom(at, r)) return;
        var op = new GameObject("JJK_md_erase_hole");
        // A random spin about the normal varies each hole's orientation.
        op.transform.SetPositionAndRotation(at, Quaternion.FromToRotation(Vector3.up, n) * Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.up));
        var frame = op.transform;
        // A seed from Unity's random starts one stream shared by the outline and the build.
        var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
        var ground = GroundColor.Sample(at, n, r);
        var sunL = frame.InverseTransformDirection(Craters.SunDir);
        var sh = new CraterHole.Outline(r, rng, 0f);               // the hole's outline
        float depth = r * depthRatio;
        GameObject hole = null;
        // A failing build is logged; the null hole then removes the empty frame.
        try { hole = CraterHole.Build(frame, sh, depth, ground, sunL, rng, false, false); }
        catch (Exception ex) { NRPlugin.Log.LogWarning($"erase hole: {ex.Message}"); }
        if (!hole) { UnityEngine.Object.Destroy(op); return; }
        // Children are removed in reverse order so the remaining indices stay valid.
        for (int i = hole.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(hole.transform.GetChild(i).gameObject);
        var mf = hole.GetComponent<MeshFilter>();
        var oldMesh = mf ? mf.sharedMesh : null;
        var bowl = Bowl(frame, r, depth, ground, sunL);
        if (mf) mf.sharedMesh = bowl;
        // The mesh owner now points at the bowl, so the bowl is released with the hole; the
        // replaced mesh is destroyed next.
        var ho = hole.GetComponent<Craters.MeshOwner>(); if (ho) ho.mesh = bowl; else MdK.Own(hole, bowl);
        if (oldMesh) UnityEngine.Object.Destroy(oldMesh);
        var mo = CraterUnion.Open(frame, sh, depth, CraterUnion.Profile.Scoop, 0.45f, 0f, true);
        if (mf) CraterUnion.AddPart(mo, mf);
        FxUtil.SetLayer(op);
        CraterHole.SetInsideLayer(hole);
        // After its life the hole sinks away.
        op.AddComponent<Craters.SinkAway>().life = life;
        Craters.Track(op, r);
    }

    // The erase bowl: a rounded surface from the sampled rim heights down to depth, vertex-coloured with the
    // ground colour, shaded by depth and by whether the sun reaches each face.
    private static Mesh Bowl(Transform frame, float r, float depth, Color ground, Vector3 sunLocal)
    {
        // Nine rings run from the rim down to the centre point.
        const int seg = 40, rings = 9;                                            // the erase hole's rim shape: 40 segments
        var yb = new float[seg + 1];
        for (int s = 0; s <= seg; s++)
        {
            float a = s / (float)seg * Mathf.PI * 2f;
            var p = frame.TransformPoint(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
            // Each rim sample casts down from 1.5 above over 3.5 units; a miss leaves local height
            // 0.
            yb[s] = CraterGround.Surface(p + frame.up * 1.5f, -frame.up, 3.5f, out var h) ? frame.InverseTransformPoint(h.point).y : 0f;
        }
        // The last sample repeats the first to close the seam.
        yb[seg] = yb[0];
        float avg = 0f;
        for (int s = 0; s < seg; s++) avg += yb[s];
        avg /= seg;
        // A sun within 0.05 of the horizon is replaced by a fixed high direction, keeping the
        // division by sunN.y in Sunlit well away from zero.
        var sunN = sunLocal.y > 0.05f ? sunLocal.normalized : new Vector3(0.3f, 0.8f, 0.3f).normalized;
        var earth = ground.linear;                                         // the ground colour in linear space
        var v = new System.Collections.Generic.List<Vector3>(); var c = new System.Collections.Generic.List<Color>();
        var t = new System.Collections.Generic.List<int>();
        // A point below the rim average is traced along the sun direction up to the rim plane; it
        // is lit if that crossing lies inside the opening.
        bool Sunlit(Vector3 w) { if (w.y >= avg - 0.02f) return true; var q = w + sunN * ((avg - w.y) / sunN.y); return new Vector2(q.x, q.z).magnitude < r * 0.985f; }
        void Tri(Vector3 a, Vector3 z, Vector3 cc, float deep, float band)
        {
            var n = Vector3.Cross(z - a, cc - a).normalized;
            if (Vector3.Dot(n, -(a + z + cc) / 3f + Vector3.up * (avg - depth * 0.5f)) < 0) n = -n;   // the normal faces into the bowl, whatever the winding
            var cen = (a + z + cc) / 3f;
            // Light is scaled by band: 1.12 on the first ring and alternating 1 and 0.93 below it,
            // giving stripes.
            float lt = CraterLook.Inside(CraterLook.DeepAt(cen.y - avg), n, Sunlit(cen) ? sunN : Vector3.zero) * band;
            var col = new Color(earth.r * lt, earth.g * lt, earth.b * lt, 1);
            int b = v.Count; v.Add(a); v.Add(z); v.Add(cc); c.Add(col); c.Add(col); c.Add(col); t.Add(b); t.Add(b + 1); t.Add(b + 2);
        }
        var P = new Vector3[rings + 1, seg + 1];
        for (int i = 0; i <= rings; i++) for (int s = 0; s <= seg; s++)
        {
            float k = i / (float)rings, a = s / (float)seg * Mathf.PI * 2f;
            float fi = k * Mathf.PI * 0.5f;
            // Ring radius falls as cos of the quarter angle; the last ring collapses to the
            // centre.
            float rr = r * Mathf.Cos(fi) * (i == rings ? 0f : 1f);
            // Rim heights blend into their average over the first third of the rings while sin
            // lowers them by up to depth: at k = 1/9 the blend is a third and sin(10°) ≈ 0.17.
            float ry = Mathf.Lerp(yb[s], avg, Mathf.Clamp01(k * 3f)) - depth * Mathf.Sin(fi);
            P[i, s] = new Vector3(Mathf.Cos(a) * rr, ry - (i == 0 ? 0.02f : 0f), Mathf.Sin(a) * rr);
        }
        for (int i = 0; i < rings; i++)
        {
            float band = i == 0 ? 1.12f : i % 2 == 0 ? 1f : 0.93f;
            for (int s = 0; s < seg; s++)
            {
                float k = (i + 0.5f) / rings;
                Tri(P[i, s], P[i + 1, s], P[i + 1, s + 1], k, band);
                if (i + 1 < rings) Tri(P[i, s], P[i + 1, s + 1], P[i, s + 1], k, band);
                else Tri(P[i, s], P[i + 1, s + 1], P[i, s + 1], k, band);
            }
        }
        var mesh = new Mesh { name = "JJK_mdfx_erase_bowl" };
        // Each triangle has its own three vertices, so recalculated normals are flat per face.
        mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
