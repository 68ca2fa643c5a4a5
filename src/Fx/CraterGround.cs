using System.Collections.Generic;
using Landfall.TABS;
using NR.Abilities;
using UnityEngine;

namespace NR.Fx
{
    /// Makes a crater take its parts out of the terrain itself.
    ///
    /// Where a hole is, the nearest ground collider is replaced by a copy with
    /// the hole missing. The original is turned off, not destroyed, so it can
    /// be put back instantly. Because the hole is real geometry, a body in it
    /// is no longer standing on anything and falls in through the ordinary
    /// floor. Bodies that end up below ground that is standing again are
    /// lifted back onto it.
    public static class CraterGround
    {
        const int MaxDug = 40;

        /// Kill switch for the replacement.
        public static bool Enabled = true;

        /// One ground collider that a crater is cut out of.
        class Dug
        {
            public Collider original;
            public GameObject repl;
            /// Craters cutting this spot; re-chosen from what is left when one
            /// closes, rather than switching back wholesale.
            public readonly List<CraterUnion.Hole> holes = new List<CraterUnion.Hole>();
            public float since;
            /// World-space corners of the original triangles a crater cut into,
            /// three per triangle, for reading the original surface back.
            public Vector3[] near;
        }

        static readonly Dictionary<Collider, Dug> dug = new Dictionary<Collider, Dug>();
        /// A replacement collider mapped to the ground it stands in for, so a
        /// crater cutting the same spot again does not dig into its own roof.
        static readonly Dictionary<Collider, Collider> backTo = new Dictionary<Collider, Collider>();

        public static int Count { get { return dug.Count; } }
        public static int Swaps { get; private set; }
        public static float LastSwap { get; private set; }

        /// Whether a collider is one put in by this.
        public static bool IsOurs(Collider c)
        {
            return c != null && backTo.ContainsKey(c);
        }

        /// The ground a collider stands in for - the original for anything of
        /// ours, unchanged for anything else.
        public static Collider Original(Collider c)
        {
            Collider o;
            return c != null && backTo.TryGetValue(c, out o) && o != null ? o : c;
        }

        /// The ground beneath a point. A hit on one of our replacements is
        /// reported at the surface of the ground it stands in for.
        public static bool Surface(Vector3 from, Vector3 dir, float dist,
                                   out RaycastHit hit)
        {
            hit = default(RaycastHit);
            int n = Physics.RaycastNonAlloc(from, dir, hits, dist, Combat.MapMask,
                                            QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i];
                // Hits on moving bodies and on crater debris are not ground; only the nearest
                // remaining hit is kept.
                if (h.collider == null || h.rigidbody != null || h.distance >= best
                    || h.collider.GetComponentInParent<CraterDebris>() != null) continue;
                best = h.distance;
                hit = h;
                any = true;
            }
            if (!any) return false;

            Collider orig;
            Dug d;
            // Only a hit on one of our replacements whose original is still tracked is moved up to
            // the original surface.
            if (dug.Count > 0 && hit.collider != null
                && backTo.TryGetValue(hit.collider, out orig) && orig != null
                && dug.TryGetValue(orig, out d))
            {
                Vector3 point, normal;
                if (Top(d, hit.point, out point, out normal))
                {
                    hit.point = point;
                    hit.normal = normal;
                    // Distance is measured along the ray direction to the corrected point, never
                    // negative.
                    hit.distance = Mathf.Max(0f, Vector3.Dot(point - from, dir));
                }
            }
            return true;
        }

        /// The original ground's surface straight up or down from a point, and
        /// its normal: the top face of a box, or the highest of the cut mesh
        /// triangles that the vertical through the point crosses.
        static bool Top(Dug d, Vector3 w, out Vector3 p, out Vector3 n)
        {
            p = w;
            n = Vector3.up;

            BoxCollider bc = d.original as BoxCollider;
            if (bc != null)
            {
                Transform tf = bc.transform;
                Vector3 sl = tf.InverseTransformPoint(w);
                Vector3 top = tf.TransformPoint(new Vector3(sl.x,
                    bc.center.y + bc.size.y * 0.5f, sl.z));
                Vector3 upw = tf.up;
                float den = upw.y;
                // A box turned nearly on its side has an upper face almost vertical, so there is
                // no usable vertical crossing.
                if (Mathf.Abs(den) < 0.001f) return false;
                // Moves from the point vertically to the plane of the box's upper face: the offset
                // along the box's up axis divided by that axis's vertical part.
                p = w + Vector3.up * (Vector3.Dot(top - w, upw) / den);
                n = upw;
                return true;
            }

            Vector3[] near = d.near;
            if (near == null) return false;

            // Of every triangle the vertical crosses, the nearest one that is
            // not more than a little below the point.
            float best = float.MaxValue;
            bool any = false;
            for (int t = 0; t + 2 < near.Length; t += 3)
            {
                float y;
                if (!Vertical(w, near[t], near[t + 1], near[t + 2], out y)) continue;
                float ahead = y - w.y;
                // Triangles more than 0.05 below the point are skipped, so the surface just under
                // a standing body is read rather than ground far beneath it; among the rest the
                // lowest one wins.
                if (ahead < -0.05f || ahead >= best) continue;
                best = ahead;
                any = true;
                Vector3 nm = Vector3.Cross(near[t + 1] - near[t], near[t + 2] - near[t])
                    .normalized;
                // The normal is flipped to point upward whatever the winding of the triangle.
                n = nm.y < 0f ? -nm : nm;
            }
            if (!any) return false;
            p = new Vector3(w.x, w.y + best, w.z);
            return true;
        }

        /// Where a vertical line through a point of a triangle's plan meets its
        /// plane. False when the line misses the triangle or its plane is edge
        /// on to it.
        static bool Vertical(Vector3 w, Vector3 a, Vector3 b, Vector3 c, out float y)
        {
            y = 0f;
            // Barycentric weights of the point in plan (x and z); a denominator near zero means
            // the triangle is edge on when seen from above.
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-8f) return false;
            float u = ((b.z - c.z) * (w.x - c.x) + (c.x - b.x) * (w.z - c.z)) / den;
            float v = ((c.z - a.z) * (w.x - c.x) + (a.x - c.x) * (w.z - c.z)) / den;
            float s = 1f - u - v;
            // A small negative tolerance keeps points that lie on a shared edge from missing both
            // neighbouring triangles.
            if (u < -1e-4f || v < -1e-4f || s < -1e-4f) return false;
            y = u * a.y + v * b.y + s * c.y;
            return true;
        }

        static CraterGround.Watcher watcher;

        /// Cuts a crater out of the ground colliders under its footprint.
        public static void Dig(CraterUnion.Hole h)
        {
            if (!Enabled || h == null || !h.Alive) return;
            if (watcher == null)
            {
                GameObject go = new GameObject("JJK_CraterGround");
                Object.DontDestroyOnLoad(go);
                watcher = go.AddComponent<Watcher>();
            }
            Transform tf = h.frame;
            float r = h.Reach + Margin;
            // Grid cells per side, clamped to 3..30; a hole of reach 2 gives r = 2.45 and
            // ceil(4.9/0.7) = 7 cells, so 8 by 8 sample points.
            int steps = Mathf.Clamp(Mathf.CeilToInt(r * 2f / Step), StepMin, StepMax);

            // Every ground collider under a grid over the footprint, read past
            // anything already put in.
            HashSet<Collider> spots = new HashSet<Collider>();
            for (int i = 0; i <= steps; i++)
            for (int j = 0; j <= steps; j++)
            {
                Vector3 loc = new Vector3(
                    Mathf.Lerp(-r, r, i / (float)steps), 0f,
                    Mathf.Lerp(-r, r, j / (float)steps));
                Vector3 w = tf.TransformPoint(loc);
                if (!h.Inside(w, 1.2f)) continue;
                // Probes from 3 above the footprint down 7 along the crater's own up axis, so
                // ground somewhat above or below the mouth is still found.
                Collider c = Under(w + tf.up * 3f, -tf.up, 7f);
                if (c != null && Ground(c)) spots.Add(c);
            }
            foreach (Collider map in spots)
            {
                Dug d;
                if (!dug.TryGetValue(map, out d))
                {
                    // At the limit of 40 spots, the oldest spot with no live crater is put back to
                    // make room; if every spot still has a live one, this collider is left uncut.
                    if (dug.Count >= MaxDug && !Evict()) continue;
                    d = new Dug();
                    d.original = map;
                    d.since = Time.time;
                    dug[map] = d;
                }
                // Each spot lists a hole once even when it is dug again.
                if (!d.holes.Contains(h)) d.holes.Add(h);
                // The spot is rebuilt from all its holes every time, so a new crater and older
                // ones are cut together.
                Rebuild(d, null);
            }
        }

        /// A crater finished: put back the ground only it had cut out.
        public static void Forget(CraterUnion.Hole h)
        {
            List<Dug> spots = new List<Dug>();
            foreach (Dug d in dug.Values)
                if (d.holes.Remove(h)) spots.Add(d);
            // The closing hole is handed on so what stood in it gets settled.
            List<CraterUnion.Hole> closing = new List<CraterUnion.Hole> { h };
            foreach (Dug d in spots) Rebuild(d, closing);
        }

        /// Every ground that has been cut out gets its real surface back.
        public static void RestoreAll()
        {
            // Iterates a copy because Restore removes entries from the dictionary.
            foreach (Dug d in new List<Dug>(dug.Values)) Restore(d, false);
            dug.Clear();
            backTo.Clear();
        }

        /// What stands under a point, reading past anything of ours to the
        /// collider it stands in for.
        static Collider Under(Vector3 from, Vector3 dir, float dist)
        {
            int n = Physics.RaycastNonAlloc(from, dir, hits, dist, Combat.MapMask,
                                            QueryTriggerInteraction.Ignore);
            Collider best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || hits[i].rigidbody != null
                    || c.GetComponentInParent<CraterDebris>() != null) continue;
                if (hits[i].distance >= bd) continue;
                bd = hits[i].distance;
                best = c;
            }
            Collider orig;
            // A hit on a replacement is read as the original it stands in for, so a second crater
            // cuts the original and not the replacement.
            if (best != null && backTo.TryGetValue(best, out orig))
                best = orig;
            return best;
        }

        const int HitBudget = 24;

        /// Shared buffer for the map raycasts.
        static readonly RaycastHit[] hits = new RaycastHit[HitBudget];
        const int StepMin = 3, StepMax = 30;
        const int BoxStepMax = 72;
        /// Spacing of the grid a footprint is sampled on.
        const float Step = 0.7f;

        /// How far the cut reaches past a hole's own rim.
        const float Margin = 0.45f;

        static void Dedupe(List<float> l)
        {
            for (int i = l.Count - 1; i > 0; i--)
                if (Mathf.Abs(l[i] - l[i - 1]) < 1e-5f) l.RemoveAt(i);
        }

        static bool Covered(List<Rect> rects, float x, float z)
        {
            foreach (Rect r in rects)
                if (x > r.xMin && x < r.xMax && z > r.yMin && z < r.yMax) return true;
            return false;
        }

        /// Spacing, in world units, of the surface grid cut into a box.
        const float Step2 = 0.35f;

        /// A box collider with every crater's footprint cut out: the ground
        /// around the footprints as plain boxes, and in each footprint a mesh
        /// surface carrying the crater's depth with a box filling in below it.
        static GameObject BuildBox(BoxCollider bc, List<CraterUnion.Hole> hs)
        {
            Transform tf = bc.transform;
            Vector3 c = bc.center, s = bc.size;
            float x0 = c.x - s.x * 0.5f, x1 = c.x + s.x * 0.5f;
            float z0 = c.z - s.z * 0.5f, z1 = c.z + s.z * 0.5f;
            // The names are swapped against their use: 'top' holds the lower face and 'bot' the
            // upper one, so the surface grid below is laid on the box's upper face and the fill
            // box runs down to the lower face.
            float top = c.y - s.y * 0.5f, bot = c.y + s.y * 0.5f;
            Vector3 sc = tf.lossyScale;
            // A flat box has no reading to take in local units, so the ground
            // under those is left alone rather than cut by a guess.
            if (Mathf.Abs(sc.x) < 1e-4f || Mathf.Abs(sc.y) < 1e-4f
                || Mathf.Abs(sc.z) < 1e-4f) return null;

            // Per hole, the rectangle its footprint covers on this box, in
            // local units and clamped to the box.
            List<Rect> spans = new List<Rect>();
            foreach (CraterUnion.Hole h in hs)
            {
                float rr = h.Reach + Margin;
                Vector3 o = h.Centre;
                float lx0 = float.MaxValue, lx1 = float.MinValue;
                float lz0 = float.MaxValue, lz1 = float.MinValue;
                for (int q = 0; q < 4; q++)
                {
                    // The four corners of the world square around the centre are brought into
                    // local space and their bounds taken, so a rotated box still gets a rectangle
                    // that covers the whole footprint.
                    Vector3 l = tf.InverseTransformPoint(o + new Vector3(
                        (q & 1) == 0 ? -rr : rr, 0f, (q & 2) == 0 ? -rr : rr));
                    lx0 = Mathf.Min(lx0, l.x); lx1 = Mathf.Max(lx1, l.x);
                    lz0 = Mathf.Min(lz0, l.z); lz1 = Mathf.Max(lz1, l.z);
                }
                lx0 = Mathf.Max(lx0, x0); lx1 = Mathf.Min(lx1, x1);
                lz0 = Mathf.Max(lz0, z0); lz1 = Mathf.Min(lz1, z1);
                // A footprint that misses the box, or only touches its side, collapses to no width
                // after clamping and is dropped.
                if (lx1 - lx0 < 1e-4f || lz1 - lz0 < 1e-4f) continue;
                spans.Add(Rect.MinMaxRect(lx0, lz0, lx1, lz1));
            }

            // Overlapping rectangles are merged into their bounds, repeated
            // until nothing overlaps another.
            bool merged = true;
            while (merged)
            {
                merged = false;
                // Only one merge is done per pass and the scan restarts, because a merged
                // rectangle can newly overlap one already checked.
                for (int i = 0; i < spans.Count && !merged; i++)
                for (int k = i + 1; k < spans.Count && !merged; k++)
                {
                    if (!spans[i].Overlaps(spans[k])) continue;
                    Rect a = spans[i], b = spans[k];
                    spans[i] = Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                                               Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
                    spans.RemoveAt(k);
                    merged = true;
                }
            }
            if (spans.Count == 0) return null;
            GameObject holder = Holder(bc, "JJK_dug_box");

            // The ground left standing around the rectangles, as runs of cells
            // on the grid their edges make.
            List<float> xb = new List<float> { x0, x1 };
            List<float> zb = new List<float> { z0, z1 };
            foreach (Rect r in spans) { xb.Add(r.xMin); xb.Add(r.xMax); zb.Add(r.yMin); zb.Add(r.yMax); }
            xb.Sort(); zb.Sort(); Dedupe(xb); Dedupe(zb);
            List<Vector4> pieces = new List<Vector4>();
            for (int i = 0; i + 1 < zb.Count; i++)
            {
                float pz0 = zb[i], pz1 = zb[i + 1];
                int a = 0;
                while (a + 1 < xb.Count)
                {
                    // A cell is tested at its midpoint; cell edges lie exactly on rectangle edges,
                    // and the strict comparisons in Covered would count an edge point as
                    // uncovered.
                    bool cover = Covered(spans, 0.5f * (xb[a] + xb[a + 1]), 0.5f * (pz0 + pz1));
                    if (cover) { a++; continue; }
                    int b = a;
                    while (b + 1 < xb.Count && !Covered(spans, 0.5f * (xb[b] + xb[b + 1]), 0.5f * (pz0 + pz1))) b++;
                    pieces.Add(new Vector4(xb[a], xb[b], pz0, pz1));
                    a = b;
                }
            }
            {
                // Runs with the same x span on adjacent strips become one box.
                bool m = true;
                while (m)
                {
                    m = false;
                    for (int i = 0; i < pieces.Count && !m; i++)
                    for (int k = 0; k < pieces.Count && !m; k++)
                    {
                        if (i == k) continue;
                        Vector4 p = pieces[i], q = pieces[k];
                        // Two runs join only when their x spans match and one strip ends exactly
                        // where the other begins; the loop restarts after each join until none is
                        // left.
                        if (Mathf.Abs(p.x - q.x) >= 1e-4f || Mathf.Abs(p.y - q.y) >= 1e-4f
                            || Mathf.Abs(p.w - q.z) >= 1e-4f) continue;
                        pieces[i] = new Vector4(p.x, p.y, p.z, q.w);
                        pieces.RemoveAt(k);
                        m = true;
                    }
                }
            }
            foreach (Vector4 p in pieces)
            {
                BoxCollider box = Child(holder, bc).AddComponent<BoxCollider>();
                box.center = new Vector3((p.x + p.y) * 0.5f, c.y, (p.z + p.w) * 0.5f);
                box.size = new Vector3(p.y - p.x, s.y, p.w - p.z);
                box.sharedMaterial = bc.sharedMaterial;
            }

            // Inside each rectangle a surface dropped by the craters' depth,
            // kept flush with the box top along its border, and a box filling
            // in under the deepest point of it.
            foreach (Rect r in spans)
            {
                // Cell count is taken in world units through the scale, clamped to 2..72 per side;
                // a 3 by 1.5 world-unit rectangle at scale 1 gets ceil(3/0.35)=9 by
                // ceil(1.5/0.35)=5 cells, so 10 by 6 vertices.
                int sw = Mathf.Clamp(Mathf.CeilToInt(r.width * Mathf.Abs(sc.x) / Step2), 2, BoxStepMax);
                int sh = Mathf.Clamp(Mathf.CeilToInt(r.height * Mathf.Abs(sc.z) / Step2), 2, BoxStepMax);
                Vector3[] V = new Vector3[(sw + 1) * (sh + 1)];
                float cut0 = 0f;
                for (int j = 0; j <= sh; j++)
                for (int i = 0; i <= sw; i++)
                {
                    Vector3 l = new Vector3(
                        Mathf.Lerp(r.xMin, r.xMax, i / (float)sw), bot,
                        Mathf.Lerp(r.yMin, r.yMax, j / (float)sh));
                    Vector3 w = tf.TransformPoint(l);
                    // Border vertices get no depth so the cut surface meets the surrounding boxes
                    // at the same height with no step or gap.
                    float d = i == 0 || j == 0 || i == sw || j == sh ? 0f : Depth(w, hs);
                    cut0 = Mathf.Max(cut0, d);
                    // The drop is applied in world space straight down and then brought back to
                    // local, so a tilted or scaled box still sinks vertically.
                    V[j * (sw + 1) + i] = tf.InverseTransformPoint(w - Vector3.up * d);
                }
                int[] TZ = new int[sw * sh * 6];
                int tq = 0;
                for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int p = j * (sw + 1) + i, q = p + 1;
                    int s0 = p + sw + 1, u = s0 + 1;
                    TZ[tq++] = p; TZ[tq++] = s0; TZ[tq++] = q;
                    TZ[tq++] = q; TZ[tq++] = s0; TZ[tq++] = u;
                }
                Mesh mO = new Mesh();
                mO.name = "JJK_dug_surface";
                // Past 65000 vertices the 16-bit index format can no longer address them all.
                if (V.Length > 65000) mO.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mO.vertices = V;
                mO.triangles = TZ;
                mO.RecalculateBounds();
                GameObject oO = Child(holder, bc);
                MeshCollider mco = oO.AddComponent<MeshCollider>();
                mco.sharedMesh = mO;
                mco.sharedMaterial = bc.sharedMaterial;
                oO.AddComponent<Craters.MeshOwner>().mesh = mO;
                // The fill top sits 0.25 world units below the deepest point, converted to local
                // units by the vertical scale; at scale 2 and a 1.5 deep crater it is (1.5+0.25)/2
                // = 0.875 local units under the upper face.
                float top2 = (cut0 + 0.25f) / Mathf.Abs(sc.y);
                // When the crater reaches within a millimetre of the lower face there is no room
                // left for a fill box, so only the surface is kept.
                if (bot - top2 <= top + 0.001f) continue;
                BoxCollider fill = Child(holder, bc).AddComponent<BoxCollider>();
                fill.center = new Vector3(r.center.x, (top + bot - top2) * 0.5f, r.center.y);
                fill.size = new Vector3(r.width, bot - top2 - top, r.height);
                fill.sharedMaterial = bc.sharedMaterial;
            }
            return holder;
        }

        /// A readable mesh collider's triangles with every crater's footprint
        /// cut in. Triangles go through as they are where no hole is near, and
        /// are recursively halved where one is, each corner dropped by the
        /// crater's depth there.
        static GameObject BuildMesh(Dug d, MeshCollider mc, List<CraterUnion.Hole> hs)
        {
            Mesh src = mc.sharedMesh;
            if (src == null || !src.isReadable) return null;
            Transform tf = mc.transform;
            Vector3[] sv = src.vertices;
            int[] st = src.triangles;
            Vector3[] pv = new Vector3[sv.Length];
            for (int i = 0; i < sv.Length; i++) pv[i] = tf.TransformPoint(sv[i]);

            // The source vertices are kept at their original indices so untouched triangles can
            // reuse them; new pieces are appended after them.
            List<Vector3> verts = new List<Vector3>(sv);
            List<int> tris = new List<int>(st.Length);
            List<Vector3> near = new List<Vector3>();
            int edited = 0;
            for (int t = 0; t + 2 < st.Length; t += 3)
            {
                int a = st[t], b = st[t + 1], c = st[t + 2];
                if (!Near(pv[a], pv[b], pv[c], hs))
                {
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                    continue;
                }
                edited++;
                near.Add(pv[a]);
                near.Add(pv[b]);
                near.Add(pv[c]);
                Split(pv[a], pv[b], pv[c], hs, tf, verts, tris, 0);
            }
            // The cut triangles are recorded even when nothing was cut, so Top always reads the
            // latest set for this spot.
            d.near = near.ToArray();
            if (edited == 0) return null;

            Mesh mesh = new Mesh();
            mesh.name = "JJK_dug_" + src.name;
            // Past 65000 vertices the 16-bit index format can no longer address them all.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            GameObject holder = Holder(mc, "JJK_dug_mesh");
            MeshCollider nm = holder.AddComponent<MeshCollider>();
            nm.sharedMesh = mesh;
            nm.sharedMaterial = mc.sharedMaterial;
            holder.AddComponent<Craters.MeshOwner>().mesh = mesh;
            return holder;
        }

        /// Any live crater whose footprint reaches a triangle in plan.
        static bool Near(Vector3 a, Vector3 b, Vector3 c, List<CraterUnion.Hole> hs)
        {
            foreach (CraterUnion.Hole h in hs)
            {
                if (!h.Alive) continue;
                if (DistXZ(h.Centre, a, b, c) < h.Reach + Margin) return true;
            }
            return false;
        }

        /// Distance in plan from a point to its triangle, 0 inside it.
        static float DistXZ(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector2 P = new Vector2(p.x, p.z);
            Vector2 A = new Vector2(a.x, a.z), B = new Vector2(b.x, b.z), C = new Vector2(c.x, c.z);
            float dAB = Cross(B - A, P - A), dBC = Cross(C - B, P - B), dCA = Cross(A - C, P - C);
            bool neg = dAB < 0f || dBC < 0f || dCA < 0f;
            bool pos = dAB > 0f || dBC > 0f || dCA > 0f;
            // A point is inside when all three edge tests share a sign, zero counting as either;
            // only a mix of signs means it lies outside, and then the nearest edge gives the
            // distance.
            if (!(neg && pos)) return 0f;
            return Mathf.Min(SegDist(P, A, B), Mathf.Min(SegDist(P, B, C), SegDist(P, C, A)));
        }

        static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float l2 = ab.sqrMagnitude;
            // A degenerate edge of near zero length is measured to its first end to avoid dividing
            // by zero.
            float t = l2 > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        /// Longest triangle side left unsplit near a crater, and how many
        /// times a triangle may be halved.
        const float MaxSide = 0.4f;
        const int MaxDepth = 9;

        static void Split(Vector3 a, Vector3 b, Vector3 c, List<CraterUnion.Hole> hs,
                          Transform tf, List<Vector3> v, List<int> tri, int level)
        {
            float long2 = Mathf.Max((a - b).sqrMagnitude,
                Mathf.Max((b - c).sqrMagnitude, (c - a).sqrMagnitude));
            // A triangle is halved only while a side is longer than 0.4, fewer than 9 halvings
            // deep and still near a live crater; each halving makes four, so one triangle can
            // become at most 4^9 pieces.
            if (long2 > MaxSide * MaxSide && level < MaxDepth && Near(a, b, c, hs))
            {
                Vector3 ab = (a + b) * 0.5f, bc = (b + c) * 0.5f, ca = (c + a) * 0.5f;
                Split(a, ab, ca, hs, tf, v, tri, level + 1);
                Split(ab, b, bc, hs, tf, v, tri, level + 1);
                Split(ca, bc, c, hs, tf, v, tri, level + 1);
                Split(ab, bc, ca, hs, tf, v, tri, level + 1);
                return;
            }
            // Each leaf gets three fresh vertices with no sharing, so neighbouring leaves meet
            // only where their corners coincide in world position.
            int k = v.Count;
            // The depth is taken at each corner and applied straight down in world space before
            // returning to mesh local space.
            v.Add(tf.InverseTransformPoint(a - Vector3.up * Depth(a, hs)));
            v.Add(tf.InverseTransformPoint(b - Vector3.up * Depth(b, hs)));
            v.Add(tf.InverseTransformPoint(c - Vector3.up * Depth(c, hs)));
            tri.Add(k);
            tri.Add(k + 1);
            tri.Add(k + 2);
        }

        static float Depth(Vector3 w, List<CraterUnion.Hole> hs)
        {
            float d = 0f;
            for (int i = 0; i < hs.Count; i++)
                if (hs[i].Alive) d = Mathf.Max(d, hs[i].DepthAt(w));
            return d;
        }

        static GameObject Holder(Collider c, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(c.transform, false);
            go.layer = c.gameObject.layer;
            go.tag = c.gameObject.tag;
            return go;
        }

        static GameObject Child(GameObject holder, Collider like)
        {
            GameObject go = new GameObject("part");
            go.transform.SetParent(holder.transform, false);
            go.layer = like.gameObject.layer;
            go.tag = like.gameObject.tag;
            return go;
        }

        static bool Ground(Collider c)
        {
            // Only solid, non-obstacle ground is cut: boxes lying less than about 53 degrees off
            // level and readable concave mesh colliders.
            if (c == null || c.isTrigger || c.CompareTag("Obstacle")) return false;
            if (c is BoxCollider)
                return Vector3.Dot(c.transform.up, Vector3.up) > 0.6f;
            MeshCollider mc = c as MeshCollider;
            return mc != null && mc.sharedMesh != null && mc.sharedMesh.isReadable
                && !mc.convex;
        }

        static bool Evict()
        {
            Dug oldest = null;
            foreach (Dug d in dug.Values)
            {
                bool alive = false;
                foreach (CraterUnion.Hole h in d.holes)
                    if (h != null && h.Alive) { alive = true; break; }
                // Only spots with no live hole left can be evicted, so ground is never put back
                // under a crater that is still open.
                if (!alive && (oldest == null || d.since < oldest.since)) oldest = d;
            }
            if (oldest == null) return false;
            Restore(oldest, true);
            return true;
        }

        /// Re-chooses what is standing over a spot from the holes still acting
        /// on it, so closing one hole while another still burns over the same
        /// ground hands the job to that one instead of putting the ground up.
        static void Rebuild(Dug d, List<CraterUnion.Hole> closing)
        {
            // Dead holes no longer cut the spot; they are kept aside so what
            // stood in them is settled.
            List<CraterUnion.Hole> fill = closing != null
                ? new List<CraterUnion.Hole>(closing) : new List<CraterUnion.Hole>();
            foreach (CraterUnion.Hole h in d.holes)
                if (h != null && !h.Alive && !fill.Contains(h)) fill.Add(h);
            // Dead or lost holes are taken off before rebuilding; what is left decides the cut.
            d.holes.RemoveAll(delegate(CraterUnion.Hole h) { return h == null || !h.Alive; });

            if (d.original == null || d.holes.Count == 0)
            {
                // The dead holes are put back on the list only so Restore settles bodies in them
                // too.
                d.holes.AddRange(fill);
                Restore(d, true);
                return;
            }

            // The old replacement goes before the new one is built so its colliders never share
            // the map with the new ones.
            Drop(d);

            GameObject holder = null;
            try
            {
                BoxCollider bc = d.original as BoxCollider;
                if (bc != null) holder = BuildBox(bc, d.holes);
                else
                {
                    MeshCollider mc = d.original as MeshCollider;
                    if (mc != null) holder = BuildMesh(d, mc, d.holes);
                }
            }
            catch (System.Exception ex)
            {
                NRPlugin.Log.LogWarning("dig ground: " + ex.Message);
                holder = null;
            }
            if (holder == null)
            {
                // The cut never took, so the original ground is put back.
                d.holes.AddRange(fill);
                Restore(d, true);
                return;
            }
            d.repl = holder;
            foreach (Collider c in holder.GetComponentsInChildren<Collider>(true))
                backTo[c] = d.original;
            // Turned off rather than destroyed, so it can come back instantly.
            d.original.enabled = false;
            Swaps++;
            LastSwap = Time.time;
            if (fill.Count > 0)
                Settle(fill, d.original, Deepest(fill) + 1.5f, true);
        }

        /// The deepest a list of craters reaches below its mouth.
        static float Deepest(List<CraterUnion.Hole> hs)
        {
            float d = 0f;
            foreach (CraterUnion.Hole h in hs) if (h != null) d = Mathf.Max(d, h.depth);
            return d;
        }

        /// Takes a replacement away. Its colliders come off 'backTo' first and
        /// are turned off at once, since the destroy only happens at the end
        /// of the frame.
        static void Drop(Dug d)
        {
            if (d.repl == null) return;
            foreach (Collider c in d.repl.GetComponentsInChildren<Collider>(true))
            {
                backTo.Remove(c);
                c.enabled = false;
            }
            UnityEngine.Object.Destroy(d.repl);
            d.repl = null;
        }

        static void Restore(Dug d, bool settle)
        {
            Swaps++;
            LastSwap = Time.time;
            Drop(d);
            // The original is switched on before settling so the raycasts in Under hit it again.
            if (d.original != null) d.original.enabled = true;
            // Whatever sank into the holes is lifted back onto the ground.
            if (settle && d.original != null && d.holes.Count > 0)
                Settle(new List<CraterUnion.Hole>(d.holes), d.original, Deepest(d.holes) + 1.5f, true);
            if (d.original != null)
            {
                // Removal happens last so Evict and Restore leave no entry behind.
                dug.Remove(d.original);
                return;
            }
            // The original is gone, so the entry is found by its value.
            List<Collider> stale = new List<Collider>();
            foreach (KeyValuePair<Collider, Dug> kv in dug)
                if (kv.Value == d) stale.Add(kv.Key);
            foreach (Collider c in stale) dug.Remove(c);
        }

        /// Lifts the bodies within the craters' footprint that sit below the
        /// ground of 'map' (or, with no map, below any replacement) back onto
        /// it. Returns how many were lifted.
        static int Settle(List<CraterUnion.Hole> area, Collider map, float window, bool everyPart)
        {
            if (!Settling || area == null || area.Count == 0) return 0;
            // Positions moved this frame are pushed to physics first so the overlap and raycasts
            // see them.
            Physics.SyncTransforms();
            HashSet<Rigidbody> seen = new HashSet<Rigidbody>();
            HashSet<Transform> bodies = new HashSet<Transform>();
            foreach (CraterUnion.Hole h in area)
            {
                if (h == null) continue;
                int n = Physics.OverlapCapsuleNonAlloc(h.pos + h.up * 2f,
                    h.pos - h.up * (h.depth + window), h.Reach + 0.5f, around, -1,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Rigidbody rb = around[i].attachedRigidbody;
                    // Each rigidbody is looked at once, and kinematic ones are never moved.
                    if (rb == null || rb.isKinematic || !seen.Add(rb)) continue;
                    Transform root = rb.transform.root;
                    // A whole unit is lifted together by its root; a loose body without a Unit on
                    // its root is lifted alone.
                    bodies.Add(root == rb.transform || root.GetComponent<Unit>() != null
                        ? root : rb.transform);
                }
            }
            int lifted = 0;
            foreach (Transform body in bodies)
                if (Lift(body, area, map, window, everyPart)) lifted++;
            if (lifted > 0) Lifted += lifted;
            return lifted;
        }

        public static int Lifted { get; private set; }
        public static int Slipped { get; private set; }

        /// Moves a whole body up onto the ground it is stuck under: by its
        /// main rig for a unit, unless every part is asked for, in which case
        /// by the deepest part inside the craters.
        static bool Lift(Transform body, List<CraterUnion.Hole> area, Collider map,
                         float window, bool everyPart)
        {
            if (body == null) return false;
            Rigidbody[] parts = body.GetComponentsInChildren<Rigidbody>();
            if (parts.Length == 0) return false;
            float rise = 0f;
            Unit unit = body.GetComponent<Unit>();
            if (!everyPart && unit != null && unit.data != null && unit.data.mainRig != null)
            {
                Vector3 hip = unit.data.mainRig.position;
                // A unit is checked only when its hip is more than 0.3 below a crater's floor, so
                // one standing in a live crater is left there.
                float under = Gap(area, hip) < -0.3f ? Under(hip, map, window) : 0f;
                if (under > 0f) rise = under + Margin;
            }
            else
            {
                foreach (Rigidbody rb in parts)
                {
                    if (rb == null || rb.isKinematic || !In(area, rb.position)) continue;
                    float under = Under(rb.position, map, window);
                    // A part is lifted 0.15 above the surface; the deepest sunk part sets the rise
                    // for all.
                    if (under > 0f) rise = Mathf.Max(rise, under + 0.15f);
                }
            }
            if (rise <= 0f) return false;
            Vector3 shift = Vector3.up * rise;
            // Every part is moved by the same amount, kinematic ones too, so the body keeps its
            // shape.
            foreach (Rigidbody rb in parts)
            {
                if (rb == null) continue;
                rb.position += shift;
                Vector3 v = rb.velocity;
                // Downward speed is cleared so a lifted body does not go straight back through the
                // ground.
                if (!rb.isKinematic && v.y < 0f) rb.velocity = new Vector3(v.x, 0f, v.z);
            }
            return true;
        }

        static bool In(List<CraterUnion.Hole> area, Vector3 p)
        {
            foreach (CraterUnion.Hole h in area)
                if (h != null && h.InsideOpened(p, 1.05f)) return true;
            return false;
        }

        /// Height of a point above the floor of the deepest crater under it.
        static float Gap(List<CraterUnion.Hole> area, Vector3 p)
        {
            float deepest = 0f, gap = 0f;
            foreach (CraterUnion.Hole h in area)
            {
                if (h == null) continue;
                Vector3 l = h.toLocal.MultiplyPoint3x4(p);
                float d = h.DepthLocal(l.x, l.z);
                if (d > deepest)
                {
                    deepest = d;
                    // l.y is measured from the crater's mouth, so adding the depth gives height
                    // above its floor there.
                    gap = l.y + d;
                }
            }
            return gap;
        }

        /// How far a point is below the top of 'map' (or its replacement; with
        /// no map, any replacement) within 'window' above it, or 0 when it is
        /// not more than 'Sunk' below.
        static float Under(Vector3 p, Collider map, float window)
        {
            int n = Physics.RaycastNonAlloc(p + Vector3.up * window, Vector3.down, probe,
                                            window, Combat.MapMask,
                                            QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                Collider c = probe[i].collider;
                if (c == null || probe[i].rigidbody != null) continue;
                Collider orig;
                bool ours = backTo.TryGetValue(c, out orig);
                // With a map, only it or its replacements count; with no map, only our
                // replacements count.
                bool other = map != null ? c != map && (!ours || orig != map) : !ours;
                if (other) continue;
                top = Mathf.Max(top, probe[i].point.y);
            }
            float sunk = top - p.y;
            // Returns 0 when no counted surface is hit, since the top stays at negative infinity.
            return sunk > Sunk ? sunk : 0f;
        }

        /// Raycast buffer for Under.
        static readonly RaycastHit[] probe = new RaycastHit[16];
        /// How far below the ground a body may be before it is lifted.
        const float Sunk = 0.3f;

        /// Whether bodies are lifted at all.
        public static bool Settling = true;
        /// Query buffer for the bodies a footprint might hold.
        static readonly Collider[] around = new Collider[2048];

        /// Puts the ground back once a battle is over, keeps lifting bodies
        /// stuck under restored ground, and tells CraterHole whether any body
        /// is down inside a crater.
        class Watcher : MonoBehaviour
        {
            /// <summary>
            /// Body layers for the overlap query; the map layers are left out.
            /// </summary>
            const int BodyMask = (1 << 0) | (1 << 14) | (1 << 15) | (1 << 17);

            float next, idle;

            void Update()
            {
                // Unscaled time keeps the four checks a second running while the game is slowed or
                // paused.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.25f;

                // Outside a battle, the ground is put back after a second.
                if (CraterGround.Count > 0 && !NRAbility.InBattle)
                {
                    idle += 0.25f;
                    // The ground is put back only after more than a second out of battle, so a
                    // short dip in the flag does not restore it.
                    if (idle > 1f) { CraterGround.RestoreAll(); idle = 0f; }
                }
                else idle = 0f;

                if (CraterGround.Count > 0)
                {
                    List<CraterUnion.Hole> live = new List<CraterUnion.Hole>();
                    foreach (CraterUnion.Hole h in CraterUnion.All)
                        if (h.Alive) live.Add(h);
                    try
                    { CraterGround.Slipped += CraterGround.Settle(live, null, 10f, false); }
                    catch (System.Exception ex)
                    { NRPlugin.Log.LogWarning("crater settle: " + ex.Message); }
                }

                // Whether any body is down inside a crater's footprint.
                bool touched = false;
                if (CraterGround.Count > 0)
                    foreach (CraterUnion.Hole h in CraterUnion.All)
                    {
                        if (!h.Alive) continue;
                        int n = Physics.OverlapSphereNonAlloc(h.Centre, h.Reach + 0.5f,
                                                              buf, BodyMask,
                                                              QueryTriggerInteraction.Ignore);
                        for (int i = 0; i < n && !touched; i++)
                        {
                            Collider c = buf[i];
                            if (c == null || c.attachedRigidbody == null) continue;
                            Vector3 p = c.bounds.center;
                            // A body counts as down only when its centre is below the mouth plane
                            // by more than 0.05 and inside the footprint.
                            if (h.frame.InverseTransformPoint(p).y < -0.05f && h.Inside(p, 1.05f))
                                touched = true;
                        }
                        if (touched) break;
                    }
                CraterHole.ShowBodies = touched;
            }

            /// Buffer for the overlap query.
            static readonly Collider[] buf = new Collider[64];
        }
    }
}
