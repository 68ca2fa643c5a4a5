using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace NR.Fx
{
    // Crater: silhouette edge -> debris wedges -> ground slabs -> chunk throws.
    // Every piece keeps the same outward identity; gaps and overlaps are geometry rules.
    public static class MdCrater
    {
        public static GameObject Spawn(Vector3 pos, float radius, float power, bool hot)
        {
            float R = Mathf.Clamp(radius, 2f, 22f);
            float P = Mathf.Clamp(power, 0.5f, 4f);
            var kind = CraterSurface.Classify(pos, Vector3.up, out Collider hitCol,
                out Vector3 at, out Vector3 n);
            if (kind == CraterSurface.Kind.None) return null;
            if (kind == CraterSurface.Kind.Object)
            {
                Cracks.Hit(hitCol, at, n, Mathf.Min(R, 6f), -n); // object hit: crack, no crater
                return null;
            }
            CraterRocks.Blast(at, R * 2.2f, 4f + 1.5f * P);
            var ground = GroundColor.Sample(at, n, Mathf.Min(R, 8f));
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            var rot = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.AngleAxis((float)rng.NextDouble() * 360f, Vector3.up);
            // A failed room check returns before anything is built, so no crater, chunks or log
            // entry appear.
            if (!Craters.MakeRoom(at, R * 1.15f)) return null;
            GameObject rootObj = null;
            try
            {
                rootObj = Build(at, rot, n, R, P, ground, rng, hot);
            }
            catch (Exception ex)
            {
                NRPlugin.Log.LogWarning("md crater: " + ex);
            }
            // Chunks are thrown even when Build threw, so a failed build still shows debris but
            // returns null.
            Chunks(at, n, R, P, ground);
            return rootObj;
        }

        // Single builder for large and small craters. R = half-size,
        // P = rank (1 common..4 unique) -> deeper, plusher, more uneven rim.

        static GameObject Build(Vector3 at, Quaternion rot, Vector3 n, float R, float P, Color ground,
            System.Random rng, bool hot)
        {
            var go = new GameObject("JJK_Crater");
            go.transform.SetPositionAndRotation(at, rot);
            var t = go.transform;
            var sunLocal = t.InverseTransformDirection(Craters.SunDir);

            float holeR = R * 0.62f;
            var hole = new CraterHole.Outline(holeR, rng, 1.6f);
            // The depth ratio rises with rank and is capped at 0.62 of the hole radius. Example: P
            // = 4 gives 0.64, clamped to 0.62.
            float baseDepth = holeR * Mathf.Clamp(0.4f + 0.06f * P, 0.4f, 0.62f);
            var cavity = CraterHole.Build(t, hole, baseDepth, ground, sunLocal, rng, hot, true);
            // Hot craters drop the cavity's child named glow.
            if (cavity && hot)
                foreach (Transform c in cavity.transform)
                    if (c.name == "glow") UnityEngine.Object.Destroy(c.gameObject);
            var joins = new System.Collections.Generic.List<CraterUnion.Piece>();
            var mesh = Rim(hole, R, P, ground, sunLocal, rng, joins);
            var mf = new GameObject("slabs");
            mf.transform.SetParent(t, false);
            mf.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = mf.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Craters.SlabMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = false;
            mf.AddComponent<Craters.MeshOwner>().mesh = mesh;
            CraterUnion.AddRim(CraterUnion.Of(t), mf.GetComponent<MeshFilter>(), joins);
            var fs = mf.AddComponent<FxScale>();
            fs.from = new Vector3(0.94f, 0.03f, 0.94f); fs.to = Vector3.one;
            fs.duration = 0.34f;
            fs.curve = new AnimationCurve(
                new Keyframe(0f, 0f),
                new Keyframe(0.45f, 1.3f),
                new Keyframe(0.72f, 0.93f),
                new Keyframe(1f, 1f));
            // The scale starts flattened so the first rendered frame matches the animation start.
            mf.transform.localScale = fs.from;
            var insides = new List<GameObject>();
            if (cavity) insides.Add(cavity);
            FxUtil.SetLayer(go);
            foreach (var i in insides) CraterHole.SetInsideLayer(i);
            go.AddComponent<Craters.SinkAway>().life = 90f;
            Craters.Track(go, R * 1.15f);
            return go;
        }

        // Centerline of a crack, utility bends included, so branches trail it.
        static System.Collections.Generic.List<Vector3> Path(Vector3 start, float heading, float len,
            System.Random rng)
        {
            float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            var pts = new System.Collections.Generic.List<Vector3> { start };
            var p = start; float h = heading;
            float step = Mathf.Clamp(len / 12f, 0.1f, 0.7f);
            for (float walked = 0; walked < len; walked += step)
            {
                h += Rnd(-0.45f, 0.45f);
                h = Mathf.LerpAngle(h * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, 0.35f) * Mathf.Deg2Rad;
                p += new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * step * Rnd(0.75f, 1.2f);
                pts.Add(p);
            }
            return pts;
        }

        // Small solid chunks launched OUTWARD + UP. Random ballistic arcs clear the
        // rim; the upward kick beyond that lets a few fly far. Landing reads as slabs.
        static void Chunks(Vector3 at, Vector3 n, float R, float P, Color ground)
        {
            // Example: R = 10, P = 1 gives round(32) = 32 chunks, within 12..46.
            int count = Mathf.Clamp(Mathf.RoundToInt(10f + 2.2f * R * Mathf.Sqrt(P)), 12, 46);
            var m = NrMat.Earth(CraterLook.Side(ground), 0.35f);
            float s = Mathf.Clamp(Mathf.Sqrt(R / 2.2f), 1f, 2.6f);
            var tilt = Quaternion.FromToRotation(Vector3.up, n);
            for (int i = 0; i < count; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                var horiz = tilt * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var start = at + n * 0.5f + horiz * UnityEngine.Random.Range(0.1f, 0.6f) * R * 0.6f;
                // Distance-proportional throw, jittered 1-2.6x. All chunks share one arc,
                // so near ones are overtaken by far ones - natural spread, never aimed.
                float dist = R * UnityEngine.Random.Range(1.0f, 2.6f);
                float up = UnityEngine.Random.Range(7f, 16f) * (0.8f + 0.1f * P); // wide arcs
                // Time to return to launch height under g = 9.81. The sideways speed dist /
                // tflight therefore lands each chunk about dist away on flat ground.
                float tflight = 2f * up / 9.81f;
                var v = n * up + horiz * (dist / tflight);
                // Chunks are SMALLER than the hole. Far ones read as dust, not seams.
                float sz = UnityEngine.Random.Range(0.18f, 0.50f) * s * (UnityEngine.Random.value < 0.15f ? 1.8f : 1f);
                MdChunk.Throw(start, v, sz, m, UnityEngine.Random.Range(9f, 14f),
                    NrMesh.Rock(UnityEngine.Random.Range(1, 6)));
            }
        }

        struct vo
        {
            public System.Random rng;
            public Vector3 sunLocal;
            public float baseLit;
            public Color top;
            public List<Vector3> v;
            public List<Color> c;
            public List<int> tri;
            public Color side;
            public CraterHole.Outline hole;
            public int K;
            public float rOut;
        }
        struct vp
        {
            public Vector3[] corners;
        }

        // Rim = lathe revolution + extrusion branches. No patch fan, no collar, no hole cap.

        static float Rnd(float a, float b, ref vo o) { return a + (float)o.rng.NextDouble() * (b - a); }

        static Color Shade(Vector3 nn, float mul, ref vo o)
        {
            // Light is floored at 0.12 so faces turned from the sun never go black.
            float l = Mathf.Max(0.12f, Vector3.Dot(nn, o.sunLocal));
            // Brightness is relative to baseLit, the sun height floored at 0.3. Example: l = 0.6,
            // baseLit = 0.6 gives k = 1.0; l = 0.12 gives 0.6. The result is clamped to 0.5..1.2
            // before mul.
            float k = Mathf.Clamp(0.5f + 0.5f * l / o.baseLit, 0.5f, 1.2f) * mul;
            return new Color(o.top.r * k, o.top.g * k, o.top.b * k, 1f);
        }

        static void Poly(List<Vector3> p, Color col, ref vo o)
        {
            int b = o.v.Count;
            foreach (var q in p) { o.v.Add(q); o.c.Add(col); }
            for (int i = 1; i + 1 < p.Count; i++)
            {
                o.tri.Add(b); o.tri.Add(b + i + 1); o.tri.Add(b + i);
                // Each triangle is emitted in both windings, so a face shows from either side even
                // after folds and tilts flip the slab; this doubles the triangle count.
                o.tri.Add(b); o.tri.Add(b + i); o.tri.Add(b + i + 1);
            }
        }

        static void Slab(List<Vector3> outline, float thick, float shade, Color edge, bool toGround, ref vo o)
        {
            var nsum = Vector3.zero;
            for (int i = 0; i < outline.Count; i++)
                nsum += Vector3.Cross(outline[i], outline[(i + 1) % outline.Count]);
            // Newell-style sum of cross products gives the outline's facing. A degenerate outline
            // (sum near zero) falls back to straight up instead of normalizing a zero vector.
            nsum = nsum.sqrMagnitude > 1e-8f ? nsum.normalized : Vector3.up;
            // The normal is forced upward, so the cap is shaded as a top face whatever the winding
            // of the outline.
            if (nsum.y < 0f) nsum = -nsum;
            Poly(outline, Shade(nsum, shade * Rnd(0.9f, 1.06f, ref o), ref o), ref o);
            var pl = new List<Vector3>();
            foreach (var q in outline)
                pl.Add(toGround ? new Vector3(q.x, Mathf.Min(q.y - thick, -0.04f), q.z)
                                : q - nsum * thick);
            for (int i = 0; i < outline.Count; i++)
            {
                int j = (i + 1) % outline.Count;
                // Only the first side face gets the edge color; every other side face uses the
                // shared side color.
                Poly(new List<Vector3> { outline[i], outline[j], pl[j], pl[i] }, i == 0 ? edge : o.side, ref o);
            }
        }

        // Outline k = 0 is the hole itself; k = K is the last ragged ring.
        static float Bound(int k, float a, ref vo o)
        {
            // Ring 0 sits at 97% of the hole outline, just inside it, so the first slabs overlap
            // the hole edge rather than leave a slit.
            if (k == 0) return o.hole.At(a) * 0.97f;
            // The exponent 0.85 spaces the rings slightly wider toward the middle. Example: K = 4,
            // k = 2 gives ta = 0.5^0.85 ≈ 0.55.
            float ta = Mathf.Pow((float)k / o.K, 0.85f);
            // Only the last ring gets the larger two-frequency wobble, up to ±23%; inner rings
            // wobble at most ±6%.
            float wig = k == o.K
                ? 0.14f * Mathf.Sin(a * 7f + 1.3f) + 0.09f * Mathf.Sin(a * 13f + 4.1f)
                : 0.06f * Mathf.Sin(a * (3 + k) + k * 1.7f);
            return Mathf.Lerp(o.hole.At(a), o.rOut, ta) * (1f + wig);
        }

        internal static Vector3 Pt(float a, float r, float hh)
        {
            return new Vector3(Mathf.Cos(a) * r, hh, Mathf.Sin(a) * r);
        }

        static void F(int p0, int p1, int p2, int p3, ref vo o, ref vp p)
        {
            var nn = Vector3.Cross(p.corners[p1] - p.corners[p0], p.corners[p3] - p.corners[p0]).normalized;
            Poly(new List<Vector3> { p.corners[p0], p.corners[p1], p.corners[p2], p.corners[p3] },
                nn.y > 0.3f ? Shade(nn, 0.9f, ref o) : o.side, ref o);
        }

        static Mesh Rim(CraterHole.Outline hole, float R, float P, Color ground, Vector3 sunLocal,
            System.Random rng, List<CraterUnion.Piece> pieces = null)
        {
            var o = new vo();
            o.rng = rng; o.sunLocal = sunLocal;
            var v = new List<Vector3>(); var c = new List<Color>(); var tri = new List<int>();
            o.v = v; o.c = c; o.tri = tri;
            o.top = ground.linear;
            o.baseLit = Mathf.Max(0.3f, sunLocal.y);
            o.side = new Color(o.top.r * 0.6f, o.top.g * 0.6f, o.top.b * 0.6f, 1f);
            var dark = new Color(o.top.r * 0.45f, o.top.g * 0.45f, o.top.b * 0.45f, 1f);
            o.hole = hole;
            // Thickness tapers over the outermost third: widening rings is what keeps them LEVEL.
            float mf = Mathf.Clamp(0.22f * Mathf.Pow(R, 0.85f) * (0.7f + 0.3f * P), 0.3f, 3.4f);
            o.rOut = R * Rnd(1.5f, 1.68f, ref o);
            // Ring count grows with size. Example: R = 10 gives round(6.5) = 6 rings; it is
            // clamped to 3..8.
            int K = o.K = Mathf.Clamp(Mathf.RoundToInt(2.5f + R * 0.4f), 3, 8);
            float t0 = Mathf.Clamp(0.12f + 0.11f * Mathf.Sqrt(R), 0.18f, 0.75f); // ground-plus slab thickness
            for (int k = 0; k < K; k++)
            {
            float rMid = (Bound(k, 0f, ref o) + Bound(k + 1, 0f, ref o)) * 0.5f;
                // Ring width follows the radial slab span, with small dither for ragged edges.
                float ds = Mathf.Max(0.5f, 0.5f * Mathf.Sqrt(R) * (1f + 0.25f * k));
                // Slabs per ring follow the ring circumference divided by slab width, held to
                // 8..64 so small rings still close and large rings stay within budget.
                int nw = Mathf.Clamp(Mathf.RoundToInt(2 * Mathf.PI * rMid / ds), 8, 64);
                float step = 2f * Mathf.PI / nw;
                float phase0 = Rnd(0f, 6.28f, ref o);
                float[] aO = new float[nw + 1], aI = new float[nw + 1];
                for (int j = 0; j <= nw; j++)
                {
                    float a = phase0 + j * step
                        + (j < nw && j > 0 ? Rnd(-0.4f, 0.4f, ref o) * step : 0f);
                    aO[j] = a; aI[j] = a + Rnd(-0.22f, 0.22f, ref o) * step;
                }
                // The closing angle is the first angle plus one full turn. It is not wrapped back
                // to 0, so a1 > a0 holds across the seam.
                aO[nw] = aO[0] + Mathf.PI * 2f; aI[nw] = aI[0] + Mathf.PI * 2f;
                for (int j = 0; j < nw; j++)
                {
                    float a0 = aO[j], a1 = aO[j + 1], b0 = aI[j], b1 = aI[j + 1];
                    float ox0 = Bound(k, a0, ref o), ox1 = Bound(k, a1, ref o);
                    float ix0 = Bound(k + 1, b0, ref o), ix1 = Bound(k + 1, b1, ref o);
                    // SIGNED relief: the inner and outer rings are different functions that cross,
                    // so ground can FALL (cliff axis) or RISE (up-tilt to open air) locally, not
                    // only rise sloppily over the last third. The outer edge falls to bedrock.
                    float hO, hO1, hI;
                    if (k == 0)
                    {
                        hO = mf * Rnd(-0.08f, 0.06f, ref o);             // outer rim: hair
                        hO1 = mf * Rnd(0.8f, 1.2f, ref o);              // inner rim: full
                    }
                    else if (k == 1)
                    {
                        hO = mf * Rnd(0.7f, 1.1f, ref o);                // outer rim: full
                        hO1 = mf * Rnd(0.12f, 0.4f, ref o);              // inner rim: low
                    }
                    else
                    {
                        // Height falls linearly from ring 1 to 0 at the last ring. K is at least
                        // 3, so the divisor is never zero.
                        float taper = 1f - (k - 1f) / (K - 1f);
                        hO = mf * 0.22f * taper * Rnd(0.5f, 1.5f, ref o);
                        hO1 = mf * Rnd(0f, 0.05f, ref o);                // edge falls toward 0
                    }
                    // Now and then a slab beyond the first ring is left out, leaving a gap.
                    if (k > 0 && rng.NextDouble() < 0.06)
                    {
                        continue;
                    }
                    // The outward up-tilt. Rare and deliberate, only on the inner rings,
                    // since rising ground is exactly what would trap the escape route.
                    if (k <= 2 && rng.NextDouble() < 0.22)
                    {
                        hO += mf * Rnd(0.15f, 0.45f, ref o);
                        hO1 += mf * Rnd(0.05f, 0.3f, ref o);
                    }
                    var a = new List<Vector3>();
                    a.Add(Pt(a0, ox0, hO)); a.Add(Pt(a1, ox1, hO * Rnd(0.85f, 1.15f, ref o))); a.Add(Pt(b1, ix1, hO1));
                    // Some slabs keep a lobe's inner line, making one wedge with a notch or
                    // funnel instead of forcing every slab into the same square prism.
                    if (rng.NextDouble() < 0.6)
                    {
                        float am = (b0 + b1) * 0.5f + Rnd(-0.15f, 0.15f, ref o) * step;
                        a.Add(Pt(am, Bound(k + 1, am, ref o) * Rnd(0.93f, 1.07f, ref o), hO1 * Rnd(0.8f, 1.3f, ref o)));
                    }
                    a.Add(Pt(b0, ix0, hO1 * Rnd(0.85f, 1.15f, ref o)));
                    // Panels are angular slabs; uniform center shrinking turns them into nested rings.
                    var cen = Vector3.zero;
                    foreach (var pt in a) cen += pt;
                    cen /= a.Count;
                    float shrink = Mathf.Clamp(0.025f * Mathf.Sqrt(R) * Rnd(0.7f, 1.7f, ref o), 0.03f, 0.2f);
                    for (int ki = 0; ki < a.Count; ki++)
                    {
                        var dce = a[ki] - cen; dce.y = 0f;
                        float lce = dce.magnitude;
                        // Only points farther than 1.5 * shrink from the centroid move. A point
                        // near the center is never pushed past it.
                        if (lce > shrink * 1.5f) a[ki] -= dce / lce * shrink;
                    }
                    // Outer two rings fold only by a few degrees. A sudden steep lip creates
                    // a false entrance and prevents the settling stage from converging.
                    bool fold = k <= 1 && rng.NextDouble() < 0.14;
                    if (fold)
                    {
                        // The fold axis runs through the midpoint between the last point and the
                        // third point of the outline.
                        var axP = (a[a.Count - 1] + a[2]) * 0.5f; // roots of the outer lobe line share x
                        // Cross(up, centroid direction) is tangent to the ring, so the slab levers
                        // about a line along the ring. A centroid at the origin would give a zero
                        // axis.
                        var outN = Vector3.Cross(Vector3.up, new Vector3(cen.x, 0f, cen.z));
                        var ax = outN.normalized;
                        // The fold is a BENT TAB: inner edge stays, outer part levers out. Lid sags when lifted.
                        var rotF = Quaternion.AngleAxis(-Rnd(45f, 80f, ref o), ax);
                        for (int i = 0; i < a.Count; i++) a[i] = axP + rotF * (a[i] - axP);
                    }
                    else
                    {
                        // A creaked, tilted plank. The centroid stays in the cut line, so the
                        // front edge re-meets the cliff plane instead of propping it open.
                        var tip = new Vector3(cen.x, 0f, cen.z);
                        var tipN = tip.normalized;
                        var rotS = Quaternion.AngleAxis(Rnd(-11f, 11f, ref o), tipN)
                            * Quaternion.AngleAxis(Rnd(-7f, 7f, ref o), Vector3.Cross(Vector3.up, tipN));
                        for (int i = 0; i < a.Count; i++) a[i] = cen + rotS * (a[i] - cen);
                    }
                    float th = t0 * Rnd(0.7f, 1.4f, ref o) * (k == 0 ? 1.1f : 0.85f);
                    int t0tri = o.tri.Count;
                    // Folded slabs and ring 0 extrude along their normal. Others drop to the
                    // ground so the tilted plank shows no floating underside.
                    Slab(a, th, k == 0 ? 0.85f : 1f, k == 0 ? dark : o.side, !fold && k > 0, ref o);
                    // Each piece records its triangle range and center so CraterUnion can address
                    // it later; a null list skips this.
                    pieces?.Add(new CraterUnion.Piece { t0 = t0tri, t1 = o.tri.Count, c = cen });
                }
            }

            // Loose slab chunks, NOT powder: small flagstones in the same pale airy triplex.
            {
            int nFlag = Mathf.Clamp(Mathf.RoundToInt(6f + R * 2.4f), 6, 48);
            for (int i = 0; i < nFlag; i++)
            {
                float a = Rnd(0f, 6.28f, ref o);
                // Flagstones scatter from just outside the hole to 15% past the outer radius,
                // never reaching into the hole.
                float rr = Mathf.Lerp(hole.At(a) * 1.05f, o.rOut * 1.15f, Rnd(0.15f, 1f, ref o));
                float h = t0 * Rnd(1f, 2.8f, ref o); // grit depth: few mm on a jar versus half a metre
                float gfall = Mathf.InverseLerp(hole.At(a), o.rOut, rr);
                // Height peaks at 30% of the way out and falls to zero about 0.9 of the span away,
                // sitting the stones on the raised rim band.
                float gf = mf * Mathf.Clamp01(1f - Mathf.Abs(gfall - 0.3f) * 1.6f) * Rnd(0.6f, 1.1f, ref o);
                var cp = new Vector3(Mathf.Cos(a) * rr, gf + h * 0.25f, Mathf.Sin(a) * rr);
                var rt = Quaternion.Euler(Rnd(0f, 360f, ref o), Rnd(0f, 360f, ref o), Rnd(0f, 360f, ref o));
                var C = new Vector3[8];
                for (int j = 0; j < 8; j++)
                    C[j] = cp + rt * Vector3.Scale(new Vector3((j & 1) == 0 ? -1 : 1, (j & 2) == 0 ? -1 : 1, (j & 4) == 0 ? -1 : 1),
                        new Vector3(Rnd(0.5f, 1f, ref o), Rnd(0.4f, 0.8f, ref o), Rnd(0.5f, 1f, ref o))) * h * 0.5f;
                var p = new vp();
                p.corners = C;
                int nFlag0 = o.tri.Count;
                F(0, 2, 3, 1, ref o, ref p); F(4, 5, 7, 6, ref o, ref p);
                F(0, 4, 6, 2, ref o, ref p); F(1, 3, 7, 5, ref o, ref p);
                F(2, 6, 7, 3, ref o, ref p); F(0, 1, 5, 4, ref o, ref p);
                pieces?.Add(new CraterUnion.Piece { t0 = nFlag0, t1 = o.tri.Count, c = cp });
            }
            }

            var mesh = new Mesh { name = "JJK_mdfx_crater_rim" };
            // A mesh defaults to 16-bit indices, which hold at most 65535 vertices; a larger rim
            // needs 32-bit indices or the triangles would wrap to wrong vertices.
            if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
