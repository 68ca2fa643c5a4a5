/*
 * Builds procedural crater-rim geometry and two short-lived dust effects. CraterRings.Build pushes
 * every slab and chip through Slab, Side and Poly into one set of vertex, colour and index lists,
 * then turns them into a single Mesh. Along the way it appends Gap entries for rings 0 and 1 and,
 * when a list is given, one Piece index range per slab or chip. WindGust and GroundRing are each
 * created by a static Spawn that builds a quad and fills its fields. Their LateUpdate then picks
 * one of 16 cells of a 4x4 sheet through _MainTex_ST and destroys the object once its life
 * fraction reaches 1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// The crater's solid rim as a mesh: nested rings of slabs around the hole plus a
    /// few loose chips, all shaded from the ground colour.
    /// </summary>
    public static class CraterRings
    {
        /// <summary>
        /// A spot on the rim that Build appends to the caller's list: an angle in radians and a
        /// radius midway across a ring-0 or ring-1 piece.
        /// </summary>
        public struct Gap
        {
            public float angle;
            public float radius;
        }

        // state shared by the mesh helpers
        struct Ctx
        {
            /// <summary>
            /// Every random draw, including the direct NextDouble calls in Build, comes from this
            /// one generator in a fixed order, so the same generator state gives the same mesh only
            /// while the draw order stays unchanged.
            /// </summary>
            public System.Random rng;
            public Vector3 sunLocal;
            /// <summary>
            /// Divisor in Sh, floored at 0.30 so a low sun cannot blow the shade up.
            /// </summary>
            public float baseLit;
            public Color top, side;
            /// <summary>
            /// Parallel vertex and colour lists; tr holds indices into v, three per triangle.
            /// </summary>
            public List<Vector3> v;
            public List<Color> c;
            public List<int> tr;
            public CraterHole.Outline hole;
            /// <summary>
            /// Ring count (3 to 5) and the ragged outer radius that ring K reaches.
            /// </summary>
            public int K;
            public float rOut;
        }

        static float Rnd(ref Ctx k, float a, float b)
        {
            // Uniform value in [a, b).
            return a + (float)k.rng.NextDouble() * (b - a);
        }

        // shade by direction vs the light, clamped so nothing reads black
        static Color Sh(ref Ctx k, Vector3 n, float mul)
        {
            // The dot is floored at 0.12. With a straight-up face and baseLit equal to the sun's
            // y, h comes to 1.0 times mul; a face turned from the light gives about 0.5 +
            // 0.06/baseLit, and the clamp keeps it at 0.5 or more.
            float lw = Mathf.Max(0.12f, Vector3.Dot(n, k.sunLocal));
            float h = Mathf.Clamp(0.5f + 0.5f * lw / k.baseLit, 0.5f, 1.2f) * mul;
            return new Color(k.top.r * h, k.top.g * h, k.top.b * h, 1f);
        }

        static void Poly(ref Ctx k, List<Vector3> pts, Color col)
        {
            // Index of the first vertex added here, so the fan indices stay correct whatever is
            // already in the lists.
            int b = k.v.Count;
            foreach (Vector3 p in pts)
            {
                k.v.Add(p);
                k.c.Add(col);
            }
            // Fans triangles from the first point, which assumes a roughly convex outline; each
            // triangle is written in both windings so it shows from either side, e.g. 4 points
            // give 12 indices.
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                k.tr.Add(b); k.tr.Add(b + i + 1); k.tr.Add(b + i);
                k.tr.Add(b); k.tr.Add(b + i); k.tr.Add(b + i + 1);
            }
        }

        static void Side(ref Ctx k, Vector3 a, Vector3 b, Vector3 dn, Color col)
        {
            // Wall quad from edge a-b hanging down by dn.
            Poly(ref k, new List<Vector3> { a, b, b + dn, a + dn }, col);
        }

        // one rim piece as a slab: a top face with side walls hanging `thick` below it
        static void Slab(ref Ctx k, List<Vector3> outline, float thick,
            float shade, Color edge)
        {
            // face normal from the outline, one flat shade for the whole slab
            Vector3 n = Vector3.zero;
            // Sums the cross products of consecutive points; for a planar outline this is twice
            // its area along the face normal.
            for (int i = 0; i < outline.Count; i++)
                n += Vector3.Cross(outline[i], outline[(i + 1) % outline.Count]);
            n = n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
            // A degenerate outline falls back to up, and the normal is flipped upward so dn always
            // pushes the walls below the top face.
            if (n.y < 0) n = -n;
            Vector3 dn = -n * thick;
            // One random draw jitters the top shade by -8% to +6%.
            Poly(ref k, outline, Sh(ref k, n, shade * Rnd(ref k, 0.92f, 1.06f)));
            // Edge 0 runs from outline[0] to outline[1], which Build makes the inner edge of each
            // piece, so only that wall gets the edge colour.
            for (int i = 0; i < outline.Count; i++)
                Side(ref k, outline[i], outline[(i + 1) % outline.Count], dn,
                    i == 0 ? edge : k.side);
        }

        // where ring t meets the world: 0 at the mouth's rim, rOut (ragged) out at the
        // surface — one smooth family of curves per ring instead of independent pieces
        static float Bound(ref Ctx k, int t, float a)
        {
            // Ring 0's inner edge sits just inside the hole outline.
            if (t == 0)
                return k.hole.At(a) * 0.98f;
            // No random draws here, so ring t's outer curve and ring t+1's inner curve are the
            // same. Example: K=4, t=2 gives f = 0.5^0.85 ≈ 0.56.
            float f = Mathf.Pow((float)t / k.K, 0.85f);
            // Only the outermost curve (t == K) gets the larger wobble, up to ±20% of radius;
            // inner curves wobble ±5%.
            float wob = t == k.K
                ? 0.12f * Mathf.Sin(a * 7f + 1.3f) + 0.08f * Mathf.Sin(a * 13f + 4.1f)
                : 0.05f * Mathf.Sin(a * (3 + t) + t * 1.7f);
            return Mathf.Lerp(k.hole.At(a), k.rOut, f) * (1f + wob);
        }

        public static Mesh Build(CraterHole.Outline hole, float R, Color ground,
            Vector3 sunLocal, System.Random rng, List<Gap> gaps,
            List<CraterUnion.Piece> pieces = null)
        {
            var k = new Ctx
            {
                rng = rng,
                sunLocal = sunLocal,
                top = ground.linear,
                v = new List<Vector3>(),
                c = new List<Color>(),
                tr = new List<int>(),
                hole = hole
            };
            k.baseLit = Mathf.Max(0.30f, sunLocal.y);
            k.side = new Color(k.top.r * 0.6f, k.top.g * 0.6f, k.top.b * 0.6f, 1f);
            Color under = new Color(k.top.r * 0.45f, k.top.g * 0.45f, k.top.b * 0.45f, 1f);
            float t0 = Mathf.Clamp(0.2f * Mathf.Pow(R, 0.8f), 0.12f, 1.10f);
            // rOut is the first random draw, 1.35 to 1.55 times R.
            k.rOut = R * Rnd(ref k, 1.35f, 1.55f);
            // E.g. R=1 gives round(2.6)=3 rings, R=4 gives 4, and R=5 or more gives 5.
            k.K = Mathf.Clamp(Mathf.RoundToInt(2f + R * 0.6f), 3, 5);
            // Base slab thickness; R=1 gives 0.14.
            float baseR = Mathf.Clamp(0.06f + 0.08f * Mathf.Sqrt(R), 0.08f, 0.35f);
            for (int t = 0; t < k.K; t++)
            {
                // Radius halfway across the ring at angle 0, used only to estimate its
                // circumference.
                float mid = (Bound(ref k, t, 0f) + Bound(ref k, t + 1, 0f)) * 0.5f;
                float arc = Mathf.Max(0.35f, 0.5f * Mathf.Sqrt(R) * (1 + 0.3f * t));
                // Example: R=1, t=0 gives arc 0.5; with mid about 1.1 that is 2π·1.1/0.5 ≈ 13.8,
                // so 14 pieces, clamped to 6..48.
                int n = Mathf.Clamp(Mathf.RoundToInt(2 * Mathf.PI * mid / arc), 6, 48);
                float seg = 2 * Mathf.PI / n;
                float off = Rnd(ref k, 0f, 6.28f);
                // bnd holds angles along the inner curve and bnd2 along the outer one; the extra
                // ±0.2-segment jitter skews each radial seam.
                float[] bnd = new float[n + 1], bnd2 = new float[n + 1];
                for (int i = 0; i <= n; i++)
                {
                    // Only interior boundaries get ±0.4 segment jitter.
                    float p = off + i * seg +
                        (i > 0 && i < n ? Rnd(ref k, -0.4f, 0.4f) * seg : 0);
                    bnd[i] = p;
                    bnd2[i] = p + Rnd(ref k, -0.2f, 0.2f) * seg;
                }
                // Forces the last boundary exactly one turn past the first, so the ring closes
                // with no gap or overlap.
                bnd[n] = bnd[0] + 2 * Mathf.PI;
                bnd2[n] = bnd2[0] + 2 * Mathf.PI;
                for (int i = 0; i < n; i++)
                {
                    float a0 = bnd[i], a1 = bnd[i + 1];
                    float b0 = bnd2[i], b1 = bnd2[i + 1];
                    // Inner corners follow ring t's curve at bnd angles, outer corners ring t+1's
                    // curve at bnd2 angles.
                    float i0 = Bound(ref k, t, a0), i1 = Bound(ref k, t, a1);
                    float o0 = Bound(ref k, t + 1, b0), o1 = Bound(ref k, t + 1, b1);

                    // heights of the inner and outer edge, per ring
                    float yIn, yOut;
                    if (t == 0)
                    {
                        yIn = 0.02f;
                        yOut = t0 * Rnd(ref k, 0.75f, 1.15f);
                    }
                    else if (t == 1)
                    {
                        yIn = t0 * Rnd(ref k, 0.55f, 0.85f);
                        yOut = t0 * Rnd(ref k, 0.1f, 0.3f);
                    }
                    else
                    {
                        // Later rings get lower toward the edge, e.g. K=4: fade is 0.67 for t=2
                        // and 0.33 for t=3. The height draws above are spent even when the 5% skip
                        // below drops a piece.
                        float fade = 1f - (t - 1f) / (k.K - 1f);
                        yIn = t0 * 0.12f * fade * Rnd(ref k, 0.5f, 1.5f);
                        yOut = Rnd(ref k, 0f, 0.04f);
                    }

                    // a few outer pieces are missing altogether
                    if (t > 0 && rng.NextDouble() < 0.05)
                        continue;

                    // some inner pieces are heaved higher
                    if (t <= 2 && rng.NextDouble() < 0.18)
                    {
                        yIn += t0 * Rnd(ref k, 0.15f, 0.4f);
                        yOut += t0 * Rnd(ref k, 0.05f, 0.3f);
                    }

                    // Corner order is inner a0, inner a1, outer b1, optional midpoint, outer b0.
                    // Slab and the tip-up code below rely on it: edge 0 is the inner edge, and
                    // ol[2] and the last point are the outer corners.
                    List<Vector3> ol = new List<Vector3>();
                    ol.Add(P(a0, i0, yIn));
                    ol.Add(P(a1, i1, yIn * Rnd(ref k, 0.85f, 1.15f)));
                    ol.Add(P(b1, o1, yOut));
                    if (rng.NextDouble() < 0.6)
                    {
                        // In 60% of pieces an extra outer point near the middle, pushed ±7% off
                        // the curve, makes the outer edge ragged.
                        float am = (b0 + b1) * 0.5f + Rnd(ref k, -0.15f, 0.15f) * seg;
                        ol.Add(P(am, Bound(ref k, t + 1, am) * Rnd(ref k, 0.93f, 1.07f),
                            yOut * Rnd(ref k, 0.8f, 1.3f)));
                    }
                    ol.Add(P(b0, o0, yOut * Rnd(ref k, 0.85f, 1.15f)));
                    Vector3 front = Vector3.zero;
                    foreach (Vector3 q in ol)
                        front += q;
                    front /= ol.Count;
                    // Inset distance, e.g. R=4 with a draw of 1 gives 0.05, clamped to 0.02..0.12.
                    float t2 = Mathf.Clamp(0.025f * Mathf.Sqrt(R) * Rnd(ref k, 0.7f, 1.6f), 0.02f, 0.12f);
                    // pull far-out corners in towards the centroid (horizontally only)
                    for (int q = 0; q < ol.Count; q++)
                    {
                        Vector3 horiz = ol[q] - front;
                        horiz.y = 0f;
                        float len = horiz.magnitude;
                        // Corners farther than 1.5·t2 from the centroid move t2 toward it
                        // horizontally, so neighbours cut from shared curves no longer meet
                        // exactly.
                        if (len > t2 * 1.5f)
                            ol[q] -= (horiz / len) * t2;
                    }
                    if (t <= 1 && rng.NextDouble() < 0.09)
                    {
                        // a few inner pieces tip up steeply about their outer edge
                        Vector3 axis = ((ol[ol.Count - 1] + ol[2]) * 0.5f);
                        // Pivots about the midpoint of the outer edge (b0 to b1); the rotation
                        // axis is the horizontal tangent, perpendicular to the piece's radial
                        // direction.
                        Vector3 cross = Vector3.Cross(Vector3.up, new Vector3(front.x, 0f, front.z));
                        Vector3 spin = cross.normalized;
                        Quaternion tilt = Quaternion.AngleAxis(-Rnd(ref k, 45, 70), spin);
                        for (int j = 0; j < ol.Count; j++)
                            ol[j] = axis + tilt * (ol[j] - axis);
                    }
                    else
                    {
                        // the rest only wobble a little about their centroid
                        Vector3 flat = new Vector3(front.x, 0f, front.z);
                        // Pitch about the radial direction up to ±9°, then roll about the tangent
                        // up to ±5°.
                        Vector3 pitchAxis = flat.normalized;
                        Quaternion ptr = Quaternion.AngleAxis(Rnd(ref k, -9f, 9f), pitchAxis)
                                         * Quaternion.AngleAxis(Rnd(ref k, -5f, 5f),
                                               Vector3.Cross(Vector3.up, pitchAxis));
                        for (int j = 0; j < ol.Count; j++)
                            ol[j] = front + ptr * (ol[j] - front);
                    }

                    // Ring-0 slabs are full base thickness, outer rings 85% of it.
                    float thick = baseR * Rnd(ref k, 0.7f, 1.3f) * (t == 0 ? 1f : 0.85f);
                    // Piece ranges are offsets into the index list, three entries per triangle,
                    // not triangle counts.
                    int t0Start = k.tr.Count;
                    // Ring 0's top is shaded at 85% and its inner wall uses the darker under
                    // colour.
                    Slab(ref k, ol, thick, t == 0 ? 0.85f : 1f, t == 0 ? under : k.side);
                    pieces?.Add(new CraterUnion.Piece { t0 = t0Start, t1 = k.tr.Count, c = front });

                    // Gaps are only appended, never cleared. Ring 0 records every kept piece's
                    // inner start angle; ring 1 only kept pieces with even i, at their outer start
                    // angle. Skipped pieces record nothing.
                    if (t == 0)
                        gaps.Add(new Gap { angle = a0, radius = (i0 + o0) * 0.5f });
                    else if (t == 1 && (i & 1) == 0)
                        gaps.Add(new Gap { angle = b0, radius = (i0 + o0) * 0.5f });
                }
            }

            // loose chips: small rotated boxes scattered over the rim
            int np = Mathf.Clamp(Mathf.RoundToInt(3f + R * 2f), 3, 12);
            // Chip count is 3 + 2R rounded, clamped to 3..12; e.g. R=1 gives 5.
            for (int p = 0; p < np; p++)
            {
                float a = Rnd(ref k, 0f, 6.28f);
                // Each chip sits at least 30% of the way from the hole edge out to 1.1·rOut.
                float rr = Mathf.Lerp(k.hole.At(a), k.rOut * 1.1f, Rnd(ref k, 0.3f, 1f));
                float sz = baseR * Rnd(ref k, 0.8f, 1.8f);
                // Height mixes a fraction of rim height t0 with part of the chip size, lifting it
                // off the ground.
                Vector3 c = new Vector3(
                    Mathf.Cos(a) * rr,
                    t0 * Rnd(ref k, 0.1f, 0.6f) + sz * 0.3f,
                    Mathf.Sin(a) * rr);
                Quaternion q = Quaternion.Euler(
                    Rnd(ref k, 0, 360), Rnd(ref k, 0, 360), Rnd(ref k, 0, 360));
                // Bits 0, 1 and 2 of i choose the sign on x, y and z; each corner draws its own
                // extents, so the box comes out irregular.
                Vector3[] co = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    co[i] = c + q * Vector3.Scale(new Vector3(
                            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1),
                        new Vector3(Rnd(ref k, 0.5f, 1f), Rnd(ref k, 0.4f, 0.8f),
                            Rnd(ref k, 0.5f, 1f))) * sz * 0.5f;
                }
                // Emits one quad face. Its normal comes from the two edges at p0, and since Poly
                // is double-sided, the winding only decides whether the face counts as upward for
                // shading.
                void F(int p0, int p1, int p2, int p3)
                {
                    Vector3 n = Vector3.Cross(co[p1] - co[p0], co[p3] - co[p0]).normalized;
                    // upward faces get lit shading, the rest the side colour
                    Poly(ref k, new List<Vector3> { co[p0], co[p1], co[p2], co[p3] },
                        n.y > 0.3f ? Sh(ref k, n, 0.9f) : k.side);
                }
                int pcs = k.tr.Count;
                // The six calls are the z=-1, z=+1, x=-1, x=+1, y=+1 and y=-1 faces of the corner
                // bit layout.
                F(0, 2, 3, 1);
                F(4, 5, 7, 6);
                F(0, 4, 6, 2);
                F(1, 3, 7, 5);
                F(2, 6, 7, 3);
                F(0, 1, 5, 4);
                pieces?.Add(new CraterUnion.Piece { t0 = pcs, t1 = k.tr.Count, c = c });
            }

            Mesh m = new Mesh { name = "JJK_crater_rings" };
            // Above 65000 vertices, indices switch to 32-bit, since 16-bit indices stop at 65535.
            if (k.v.Count > 65000)
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(k.v);
            m.SetColors(k.c);
            m.SetTriangles(k.tr, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // polar point at angle a, radius r and height h
        static internal Vector3 P(float a, float r, float h)
        {
            // Y is up; the angle turns from +x toward +z.
            return new Vector3(Mathf.Cos(a) * r, h, Mathf.Sin(a) * r);
        }
    }

    /// <summary>
    /// A dust shelf rising over the surface: one quad played through a 4x4 sheet,
    /// billboarded about `up`.
    /// </summary>
    public class WindGust : MonoBehaviour
    {
        Renderer r;
        /// <summary>
        /// t counts from spawn and includes delay; life is measured after delay.
        /// </summary>
        float t, delay, life;
        float w, h;
        Vector3 up, basePos;
        bool flip;
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

        public static void Spawn(Vector3 basePos, Vector3 up, float width,
            float height, float life, float delay)
        {
            // Without the sheet texture no object is created.
            if (!JAssets.Has("tex/crater_wind_4x4.png")) return;
            GameObject o = FxMesh.MeshObj("JJK_crater_wind", FxMesh.Quad,
                FxMat.Get("crater_wind_4x4.png", Blend.Alpha, Color.white, true, 32, false), null);
            WindGust g = o.AddComponent<WindGust>();
            g.r = o.GetComponent<Renderer>();
            // Kept hidden until LateUpdate finds the delay has passed.
            g.r.enabled = false;
            g.delay = delay;
            g.life = life;
            g.w = width;
            g.h = height;
            g.up = up.normalized;
            g.basePos = basePos;
            // Mirrors the sheet for about half the gusts.
            g.flip = Random.value < 0.5f;
            o.transform.position = basePos;
            FxUtil.SetLayer(o);
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            if (t < delay) return; // hidden until its delay has passed
            // Fraction of the visible life used, 0 to 1.
            float f = (t - delay) / life;
            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            r.enabled = true;
            // 4x4 cells in sheet order; u flipped on alternate spawns so two gusts
            // don't look like twins
            int idx = Mathf.Min(15, (int)(f * 16f));
            int col = idx % 4, rowF = idx / 4;
            // The block is static and shared by all gusts, so it is cleared and filled just before
            // each SetPropertyBlock.
            mpb.Clear();
            mpb.SetVector("_MainTex_ST", new Vector4(
                flip ? -0.25f : 0.25f, 0.25f, (col + (flip ? 1 : 0)) * 0.25f,
                0.75f - rowF * 0.25f));
            r.SetPropertyBlock(mpb);
            // billboard about `up`: turn the quad's normal to face the camera
            Camera cam = CamUtil.Main;
            // Camera-to-gust direction flattened onto the plane normal to up; with no camera,
            // forward is used.
            Vector3 toCam = cam ? Vector3.ProjectOnPlane(basePos - cam.transform.position,
                up) : Vector3.forward;
            // Near-zero when the camera lies on the up axis through basePos; forward avoids a zero
            // look direction.
            if (toCam.sqrMagnitude < 1e-4f) toCam = Vector3.forward;
            transform.rotation = Quaternion.LookRotation(toCam.normalized, up);
            // grows to full height early in its life, base kept at basePos
            float rise = h * Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(f * 4f));
            transform.localScale = new Vector3(w, rise, 1f);
            // Lifts the centre by half the height so the quad's bottom edge stays at basePos.
            transform.position = basePos + up * (rise * 0.5f);
        }
    }

    /// <summary>
    /// An expanding ring of dust on the ground: one quad played through a 4x4 sheet
    /// that grows from fromR to toR over its life.
    /// </summary>
    public class GroundRing : MonoBehaviour
    {
        Renderer r;
        float t, life;
        /// <summary>
        /// Start and end world radius of the ring.
        /// </summary>
        float r0, r1;
        static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

        /// <param name="fromR">starting world radius of the expansion curve</param>
        /// <param name="toR">world radius reached at the end of its life</param>
        public static void Spawn(Vector3 centre, Vector3 normal, float fromR, float toR,
            float life, float tiltDeg = 0f)
        {
            // Without the sheet texture no object is created.
            if (!JAssets.Has("tex/crater_ring_4x4.png")) return;
            GameObject o = FxMesh.MeshObj("JJK_crater_ring", FxMesh.Quad,
                FxMat.Get("crater_ring_4x4.png", Blend.Alpha, new Color(1f, 1f, 1f, 1f),
                    true, 31, false), null);
            GroundRing g = o.AddComponent<GroundRing>();
            g.r = o.GetComponent<Renderer>();
            g.life = life;
            g.r0 = fromR;
            g.r1 = toR;
            o.transform.position = centre;
            // tilt the quad's face to `normal` (the surface at the impact), random spin
            o.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) *
                                   Quaternion.Euler(90f + tiltDeg, Random.Range(0f, 360f), 0f);
            FxUtil.SetLayer(o);
            // One update at spawn sets cell and scale before the first render, so the ring never
            // shows at unit scale; it also adds one deltaTime to t.
            g.LateUpdate();
        }

        void LateUpdate()
        {
            t += Time.deltaTime;
            // Unlike WindGust there is no delay; f runs from spawn.
            float f = t / life;
            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            int idx = Mathf.Min(15, (int)(f * 16f));
            mpb.Clear();
            mpb.SetVector("_MainTex_ST", new Vector4(0.25f, 0.25f, (idx % 4) * 0.25f,
                0.75f - (idx / 4) * 0.25f));
            r.SetPropertyBlock(mpb);
            // ease-out from r0 to r1 over the lifetime
            float sc = Mathf.Lerp(r0, r1, 1f - (1f - f) * (1f - f));
            transform.localScale = Vector3.one * sc * 2f; // quad spans -0.5..0.5
        }
    }
}
