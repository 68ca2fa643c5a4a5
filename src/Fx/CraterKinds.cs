using System;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// The crater kinds that carve the terrain: a patch of the ground torn up and thrown
    /// away (Fragments), an elongated trench (Gouge), and the pit with its skirt of slabs
    /// that the slam craters use (ShockRing).
    public static class CraterKinds
    {
        // Cap on the plates grafted into crowns; once it is reached, slabs are thrown instead.
        const int MaxPlates = 220;
        public static void ClearAll()
        {
            // Crowns that are already destroyed test false and are skipped.
            foreach (var c in crowns) if (c) UnityEngine.Object.Destroy(c);
            crowns.Clear();
            CraterRocks.ClearAll();
            MdChunk.ClearAll();
        }
        static int Plates()
        {
            // Crowns destroyed elsewhere are pruned first, so the plate count covers only live
            // ones.
            crowns.RemoveAll(x => !x);
            int n = 0;
            foreach (var c in crowns) n += c.transform.childCount;
            return n;
        }
        /// <summary>
        /// Gravity is floored at 1 so that launch speeds stay nonzero even when gravity is zero or
        /// very weak.
        /// </summary>
        static float G => Mathf.Max(1f, Physics.gravity.magnitude);

        // ---------- Fragments: a broken crater, a patch of ground torn up and thrown away ----------
        public static GameObject Fragments(Vector3 pos, float radius, float power, Vector3 dir)
        {
            // The radius and power are clamped before anything scales from them, so every count,
            // size and speed below stays within fixed bounds.
            float R = Mathf.Clamp(radius,   1.2f, 14f);
            float P = Mathf.Clamp(power,    0.5f, 4f);

            // Begin returns null when nothing should be carved (no ground, an object was hit, or
            // there is no room), and then no crater object exists.
            var c = Begin(pos, R, P, "fragments", dir, false);
            if (c == null) return null;

            // Launch heights are turned into speeds with the current gravity.
            float g   = G;
            float rt  = Mathf.Sqrt(R);
            float rtP = Mathf.Sqrt(P);

            float RB   = R * 0.60f;     // radius of the carved bowl

            var rock = new CraterHole.Outline(RB, c.rng, 1.2f);
            // The bowl's depth is 0.32 to 0.55 of its radius and grows with power. For example, P
            // = 2 gives 0.42, so a bowl of radius 3 is 1.26 deep.
            OpenBowl(c, rock, RB * Mathf.Clamp(0.32f + 0.05f * P, 0.32f, 0.55f), CraterUnion.Profile.Dish, 0f);

            // The slab count n and the spacing sp are paired so that n cells of about sp by sp
            // cover the disc, since n * sp^2 = PI * R^2. For example, R = 4 gives n = 32 and sp of
            // about 1.25.
            int n = Mathf.Clamp(Mathf.RoundToInt(12f + 5f * R), 14, 64);
            float sp = R * Mathf.Sqrt(Mathf.PI / n);
            var seeds = DiscSeeds(c, R, sp, n);
            // Each seed only clips against seeds within three spacings, which keeps the cutting
            // from comparing every seed with every other one.
            var fans = Cells(seeds, Disc(c, R, 28), sp * 3f);
            float unit  = Mathf.Clamp(0.22f + 0.045f * R, 0.24f, 0.75f);
            float heave = Mathf.Lerp(0.8f, 1.3f, Mathf.InverseLerp(0.5f, 4f, P));
            foreach (var fan in fans)
            {
                var sl = MakeSlab(c, fan, unit * c.Rnd(0.8f, 1.2f), 0.012f);
                if (sl == null) continue;
                float dist = new Vector2(sl.home.x, sl.home.z).magnitude;
                // Here a runs from 0 at the centre to 1 at the rim and beyond, and it shapes both
                // the height and the reach of the throw.
                float a    = Mathf.Clamp01(dist / R);
                // A slab sitting right on the centre has no outward direction, so it is given a
                // random heading instead.
                var  away  = dist > 0.001f ? new Vector3(sl.home.x / dist, 0, sl.home.z / dist)
                           : Turn(Vector3.forward, c.Rnd(0f, 6.28f));
                // Slabs near the centre are thrown high; those further out go lower and further.
                float outR = c.Rnd(0.5f, 1.4f) * rt * (1.3f - 0.8f * a) * heave;
                // The outward speed grows with distance from the centre, from 0.4 times the base
                // value at the centre to 1.4 times at the rim.
                float off  = c.Rnd(1.2f, 3.2f) * rtP * (0.4f + a);
                // Now and then a slab flies much further.
                if (c.rng.NextDouble() < 0.10f + 0.03f * P) { off *= c.Rnd(2f, 3f); outR *= 1.3f; }
                // The launch speed sqrt(2 g h) carries a slab up to height h under the current
                // gravity. For example, g = 9.81 and h = 1 give about 4.4 m/s.
                var v = away * off + Vector3.up * Mathf.Sqrt(2f * g * outR)
                      + Turn(away, Mathf.PI * 0.5f) * c.Rnd(-0.6f, 0.6f);
                Throw(c, sl, v, Axis(c) * c.Rnd(2f, 7f), 0.07f + c.Rnd(0f, 0.025f));
            }

            Burst(c, R, P);

            Finish(c, 70f, R);
            return c.go;
        }

        // ---------- Gouge: a sharp, elongated excavation ----------
        // A trench with rounded ends cut along the hit direction; the slabs of the ground
        // around it are thrown forward and out to either side.
        public static GameObject Gouge(Vector3 pos, float radius, float power, Vector3 dir)
        {
            float R = Mathf.Clamp(radius, 1f, 10f);
            float P = Mathf.Clamp(power, 0.5f, 3.5f);

            var s = Begin(pos, R, P, "gouge", dir, true);
            if (s == null) return null;

            // The trench is pushed forward along the hit direction by most of its half-length.
            float half = R * s.Rnd(0.9f, 1.25f);
            float W = Mathf.Clamp(R * 0.42f, 0.45f, 2.6f);
            // The frame is shifted forward so that the trench, which spans -half to +half in frame
            // space, starts near the hit point instead of being centred on it.
            s.frame.position = s.at + s.dir * (half * 0.9f);
            var outline = new CraterHole.Outline(W, s.rng, 0.8f);

            // The trench depth is 0.75 to 1.1 times its width and grows with power.
            OpenTrench(s, outline, W * Mathf.Clamp(0.75f + 0.1f * P, 0.75f, 1.1f), half);

            float ww = 0.22f + 0.03f * R;
            float rR = Mathf.Sqrt(R), rP = Mathf.Sqrt(P);
            float cw = W * 1.2f;
            // The slab region reaches 1.15 widths past each rounded end of the trench.
            float zlo = -half - W * 1.15f, zhi = half + W * 1.15f;

            // The region the slabs are cut from: an octagon around the trench.
            var bound = new List<Vector3>
            {
                new Vector3(-cw * 0.45f, 0f, zlo),             new Vector3(-cw, 0f, zlo + W * 0.7f),
                new Vector3(-cw,         0f, zhi - W * 0.7f),  new Vector3(-cw * 0.45f, 0f, zhi),
                new Vector3( cw * 0.45f, 0f, zhi),             new Vector3( cw, 0f, zhi - W * 0.7f),
                new Vector3( cw,         0f, zlo + W * 0.7f),  new Vector3( cw * 0.45f, 0f, zlo)
            };
            float sp = Mathf.Clamp(0.45f + 0.09f * R, 0.5f, 1.25f);
            // The seed count follows the area of the region divided by the cell area, and it is
            // held between 8 and 60.
            int n = Mathf.Clamp(Mathf.RoundToInt(1.7f * cw * (zhi - zlo) / (sp * sp)), 8, 60);
            var seeds = Seeds(s, -cw, cw, zlo, zhi, sp, n);
            // These two extra seeds sit near the trench ends so that each end gets a slab of its
            // own.
            seeds.Add(new Vector3(s.Rnd(-0.2f, 0.2f) * W, 0, zlo + W * 0.35f));
            seeds.Add(new Vector3(s.Rnd(-0.2f, 0.2f) * W, 0, zhi - W * 0.35f));
            var fans = Cells(seeds, bound, sp * 3f);
            float unit = Mathf.Clamp(0.12f + 0.035f * R, 0.14f, 0.42f);
            foreach (var fan in fans)
            {
                var sl = MakeSlab(s, fan, unit * s.Rnd(0.8f, 1.25f), 0.012f);
                if (sl == null) continue;
                // Here t runs from 0 at the back to 1 at the front, and it delays each throw so
                // the slabs go off in a wave along the trench.
                float t = Mathf.InverseLerp(zlo, zhi, sl.home.z);
                // Each slab is thrown out to the side of the trench it lies on.
                float sgn = sl.home.x >= 0f ? 1f : -1f;
                float outR = s.Rnd(0.4f, 1.2f) * rR * 0.7f;
                float off  = s.Rnd(1.5f, 4.5f) * rP;
                if (s.rng.NextDouble() < 0.10f + 0.05f * P) off *= s.Rnd(2f, 3f);
                var v = Vector3.forward * off + Vector3.right * sgn * s.Rnd(1f, 3.5f)
                      + Vector3.up * Mathf.Sqrt(2f * G * outR);
                Throw(s, sl, v, Axis(s) * s.Rnd(2f, 8f), 0.05f + t * ww);
            }

            // Flash at the back end, dust ploughing along the trench, and chips from the front end.
            var root = NrK.Root("gouge_burst", s.frame.position, s.rot);
            var tr = root.transform;
            new NrP(tr, "flash").Life(0.07f, 0.07f).Size(2.2f * W, 2.2f * W).Burst(1).Point()
                .At(new Vector3(0f, 0.15f, -half)).Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.4f, true)).Color(Color.white);

            // Dust puffs spaced along the trench, each delayed in step with the slabs thrown there.
            int pl = Mathf.Clamp(Mathf.RoundToInt(half / Mathf.Max(0.5f, W)) + 2, 3, 9);
            // Each puff uses the same delay, 0.05 + t * ww, as the slabs thrown at that point, so
            // dust and slabs leave together. Because pl is at least 3, pl - 1 is never zero.
            for (int i = 0; i < pl; i++)
            {
                float t = i / (pl - 1f);
                float z = Mathf.Lerp(zlo + W * 0.5f, zhi - W * 0.5f, t);
                NrK.At(root, 0.05f + t * ww, () =>
                {
                    // The callback can run after the burst root has been destroyed, so it checks
                    // the root first.
                    if (!root) return;
                    new NrP(tr, "plough").Life(0.5f, 0.9f).Speed(2f, 5f).Size(0.3f * rR, 0.55f * rR)
                        .Burst(Mathf.RoundToInt(4f + R)).Circle(W * 0.7f, 0f, true, 360f)
                        .At(new Vector3(0f, 0.2f, z)).Rot3D().Mesh(NrMat.Dust(s.dust), NrMesh.Blobs)
                        .SizeOver(NrCurves.PopLate).Drag(0.15f, 0f, 0f).Force(Vector3.up * 0.7f).Spin3D(30f);
                });
            }

            new NrP(tr, "chips").Life(1f, 1.8f).Speed(7f, 15f).Size(0.06f, 0.18f)
                .Burst(Mathf.RoundToInt(20f + 4f * R)).Cone(30f, W * 0.5f, false)
                .At(new Vector3(0f, 0.2f, half)).Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(s.chip, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);

            NrK.Shake(s.at, Mathf.Clamp(2.2f * R * Mathf.Sqrt(P), 4f, 16f));
            NrK.Go(root, ww + 2.6f);

            Finish(s, 60f, half + W);
            return s.go;
        }

        // ---------- Shock ring: what a slam leaves ----------
        // A shallow bowl whose surrounding slabs are cut out of the ground and either thrown
        // away or settled tilted around the rim.
        public static GameObject ShockRing(Vector3 pos, float radius, float power)
        {
            float R = Mathf.Clamp(radius, 1.6f, 14f);
            float P = Mathf.Clamp(power,  0.5f, 4f);

            var s = Begin(pos, R, P, "shockring", default, false);
            if (s == null) return null;

            float inner = R * 0.6f;
            float rB = Mathf.Sqrt(R);
            var rim = new CraterHole.Outline(inner, s.rng, 0.9f);
            OpenBowl(s, rim, inner * Mathf.Clamp(0.16f + 0.04f * P, 0.16f, 0.3f), CraterUnion.Profile.Dish, 0f);

            // A crown to collect the settled plates into.
            var crown = Crown(s);
            // This is the plate budget still left under MaxPlates across every live crown. When it
            // reaches 0, every remaining slab is thrown instead.
            int graft = Mathf.Max(0, MaxPlates - Plates());

            float ring = R * 0.72f, fan = R * 1.12f;
            float cellSize = Mathf.Clamp(0.55f + 0.09f * R, 0.6f, 1.6f);

            // Seeds: two staggered rings between the ring and fan radii.
            var seeds = new List<Vector3>();
            for (int r = 0; r < 2; r++)
            {
                // There are two rings, at 30% and 75% of the way from the ring radius to the fan
                // radius.
                float rad = Mathf.Lerp(ring, fan, (r == 0 ? 0.3f : 0.75f));
                // The seed count per ring is the circumference divided by the cell size. For
                // example, rad = 5 and cellSize = 1 give 31.
                int k = Mathf.Clamp(Mathf.RoundToInt(2 * Mathf.PI * rad / cellSize), 8, 60);
                float phase = s.Rnd(0f, 6.28f);
                for (int i = 0; i < k; i++)
                {
                    // The second ring is shifted by half a step, so its seeds fall between those
                    // of the first ring.
                    float a = phase + (i + s.Rnd(-0.3f, 0.3f) + r * 0.5f) * Mathf.PI * 2f / k;
                    float rr = rad + s.Rnd(-0.2f, 0.2f) * cellSize;
                    seeds.Add(new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr));
                }
            }
            var bound = new List<Vector3>();
            float ph = s.Rnd(0f, 6.28f);
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40f;
                // The boundary is wobbled with 5 lobes and 11 lobes, so the outer edge is not a
                // clean circle.
                float rr = fan * (1f + 0.07f * Mathf.Sin(a * 5 + ph) + 0.04f * Mathf.Sin(a * 11));
                bound.Add(new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr));
            }

            foreach (var fanPts in Cells(seeds, bound, cellSize * 3f))
            {
                Vector3 cen = Vector3.zero;
                foreach (var p in fanPts) cen += p;
                cen /= fanPts.Count;
                float dist = new Vector2(cen.x, cen.z).magnitude;
                // A cell centred on the axis has no outward direction, so it is skipped.
                if (dist < 0.001f) continue;
                var outw = new Vector3(cen.x / dist, 0, cen.z / dist);

                // Only the part of the cell outside the bowl's rim is kept.
                float split = inner * s.Rnd(0.93f, 1.07f);
                // The clip plane faces -outw, so this keeps only points with dot(p, outw) >=
                // split, which are those beyond the rim.
                var pts = Clip(fanPts, outw * split, -outw);
                if (pts.Count < 3) continue;

                var sl = MakeSlab(s, pts, Mathf.Clamp(0.15f + 0.04f * R, 0.17f, 0.5f) * s.Rnd(0.8f, 1.3f), 0.012f);
                if (sl == null) continue;
                float t = dist / R;
                double roll = s.rng.NextDouble();

                // A slab is thrown either by chance (12% plus 4% per unit of power) or because the
                // plate budget has run out.
                if (roll < 0.12f + 0.04f * P || graft <= 0)
                {
                    // Thrown clear: shards flying away from the blast.
                    var v = outw * (s.Rnd(3f, 7f) * Mathf.Sqrt(P)) + Vector3.up * Mathf.Sqrt(2f * G * s.Rnd(0.6f, 1.8f));
                    Throw(s, sl, v, Axis(s) * s.Rnd(2f, 6f), 0.05f + t * 0.06f);
                    continue;
                }

                graft--;
                Vector3 rest; Quaternion rot;
                // The roll is drawn once, so about 24 percentage points of it give slabs that
                // settle gently near home, and the rest lean steeply out in the ring.
                if (roll < 0.36f)
                {
                    // Settling near home, leaning only a little.
                    var o = sl.home + outw * (sl.size * s.Rnd(0.15f, 0.45f));
                    float tilt = s.Rnd(6f, 24f);
                    rest = Rest(s, o, sl, tilt);
                    rot = Tilt(outw, tilt, s.Rnd(-15f, 15f), s.Rnd(-8f, 8f));
                }
                else
                {
                    // Out in the ring, tilted steeply.
                    var o = sl.home + outw * (sl.size * s.Rnd(0.05f, 0.3f));
                    float tilt = s.Rnd(38f, 84f);
                    rest = Rest(s, o, sl, tilt);
                    rot = Tilt(outw, tilt, s.Rnd(-14f, 14f), s.Rnd(-10f, 10f));
                }
                Plate(s, crown, sl, rest, rot, 0.03f + t * 0.08f + s.Rnd(0f, 0.03f), 0.13f + 0.02f * rB);
            }

            // Hand the grafted plates to the hole.
            var kept = new List<Transform>();
            // The plates are gathered now because every grafted plate is already parented to this
            // crown at this point.
            foreach (Transform child in crown.transform) kept.Add(child);
            CraterUnion.AddPlates(s.hole, kept);

            // Flash, a star, a ground ring and a dust wave.
            var root = NrK.Root("shockring_burst", s.at, s.rot);
            var tr = root.transform;

            new NrP(tr, "flash").Life(0.07f, 0.07f).Size(2f * inner, 2f * inner).Burst(1).Point()
                .At(Vector3.up * 0.15f).Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.5f, true)).Color(Color.white);
            new NrP(tr, "star").Life(0.08f, 0.08f).Size(1.4f * inner, 1.4f * inner).Burst(1).Point().Roll()
                .At(Vector3.up * 0.6f * rB).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.2f, true)).Color(Color.white);
            NrFx.GroundRing(tr, 2.6f * R, 0.3f, s.dustTone, 1.25f, true);
            DustWave(s, tr, 0.5f * R, 7f + 1.5f * R, Mathf.Clamp(Mathf.RoundToInt(24f + 5f * R), 24, 70), 0.5f * rB, 1.5f);

            NrK.Shake(s.at, Mathf.Clamp(2.2f * R * Mathf.Sqrt(P), 5f, 22f));
            NrK.Go(root, 2.4f);

            Finish(s, 70f, R * 1.05f);
            return s.go;
        }

        // ---------- Bridge ----------
        // A trench across the gap between two craters, so that the two holes become one.
        internal static void Bridge(CraterUnion.Hole a, CraterUnion.Hole b)
        {
            if (a == null || b == null || !a.Alive || !b.Alive || !CraterHole.Available) return;

            // The gap is measured in a's ground plane, so a height difference between the craters
            // does not widen the bridge.
            Vector3 ab = Vector3.ProjectOnPlane(b.pos - a.pos, a.up);
            float gap = ab.magnitude;
            // Two craters that are almost concentric get no bridge.
            if (gap < 0.1f) return;
            ab /= gap;

            // Points halfway out along each crater's extent towards the other.
            float ea = a.outline.Max + a.halfLen, eb = b.outline.Max + b.halfLen;
            // These end points sit halfway into each crater, so the trench overlaps both holes.
            var pa = a.pos + ab * ea * 0.5f;
            var pb = b.pos - ab * eb * 0.5f;

            float half = Mathf.Max(0.2f, Vector3.Distance(pa, pb) * 0.5f);
            // Half the narrower crater's extent wide, and shallower than the shallower end.
            float R    = Mathf.Clamp(0.5f * Mathf.Min(ea, eb), 0.4f, 3.5f);
            float cd   = Mathf.Max(0.15f, 0.6f * Mathf.Min(a.depth, b.depth));

            var mid = (pa + pb) * 0.5f;
            // The midpoint is snapped to the ground when a surface is found within 8 units from 3
            // above it. Otherwise the straight midpoint is kept.
            if (CraterGround.Surface(mid + a.up * 3f, -a.up, 8f, out var gh)) mid = gh.point;

            // XOR of the two seeds gives the same value in either order, so a pair of craters
            // always gets the same bridge shape.
            var c = new Site { at = mid, n = a.up, rng = new System.Random(a.seed ^ b.seed), dir = ab };
            c.ground = GroundColor.Sample(mid, a.up, Mathf.Max(1f, R));
            c.rot = Quaternion.LookRotation(ab, a.up);

            // The bridge is parented to the younger of the two craters.
            var heir = a.born >= b.born ? a : b;
            c.go = new GameObject("JJK_crater_bridge");
            c.go.transform.SetPositionAndRotation(mid, c.rot);
            c.frame = c.go.transform;
            c.go.transform.SetParent(heir.frame, true);

            // OpenTrench does nothing when CraterHole is unavailable, so c.hole can still be null
            // after it.
            OpenTrench(c, new CraterHole.Outline(R, c.rng, 0.6f), cd, half);

            if (c.hole != null)
            {
                c.hole.bridge = true;
                c.hole.merged = true;
                c.hole.area   = Mathf.Min(ea, eb) * 0.9f;

                // Both ends are reclipped so that their holes take account of the new bridge hole.
                CraterUnion.Reclip(a);
                CraterUnion.Reclip(b);
            }

            FxUtil.SetLayer(c.go);
            foreach (Transform child in c.frame)
                if (child.name == "inside") CraterHole.SetInsideLayer(child.gameObject);

            c.go.AddComponent<BridgeLife>().ends = new[] { a, b };
        }

        /// Gone with either end; the craters themselves are untouched.
        class BridgeLife : MonoBehaviour
        {
            public CraterUnion.Hole[] ends;
            /// <summary>
            /// Either end dying removes the bridge, and an unset ends array does too.
            /// </summary>
            void Update() { if (ends == null || !ends[0].Alive || !ends[1].Alive) Destroy(gameObject); }
        }

        // ---------- Shared scaffolding ----------
        class Site
        {
            public Vector3 at, n, dir;
            public Quaternion rot;
            public Color ground, chip, dust, pale;
            public NrTone dustTone;
            public Material top, side;
            public System.Random rng;
            public GameObject go;
            public Transform frame;
            public CraterUnion.Hole hole;
            public float Rnd(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        }
        class Slab { public Mesh mesh; public Vector3 home; public float size, thick, area; }

        // Classifies what was hit, pushes bodies and loose rocks away, makes room and sets up the
        // frame, materials and colours shared by every crater kind. Null when no crater is cut.
        static Site Begin(Vector3 pos, float R, float P, string what, Vector3 dir, bool along)
        {
            // Classify gives the surface point and normal actually used from here on, in place of
            // pos.
            var kind = CraterSurface.Classify(pos, Vector3.up, out var col, out var at, out var n);
            if (kind == CraterSurface.Kind.None) return null;
            if (kind == CraterSurface.Kind.Object)
            {
                // When an object is hit, it only cracks and shakes, and no crater is made.
                Cracks.Hit(col, at, n, Mathf.Min(R, 5f), -n);
                NrK.Shake(at, Mathf.Clamp(R * 1.5f, 2f, 8f));
                return null;
            }
            // Failures here are logged and ignored, so the crater is still cut.
            try { Corpses.Blast(at, R * 2.2f, 5f + R * 3f, null, R >= 1.6f); }
            catch (Exception e) { NRPlugin.Log.LogWarning("corpses: " + e.Message); }
            CraterRocks.Blast(at, R * 2.2f, 3f + 1.5f * P);
            // When there is no room for another crater, only dust is shown.
            if (!Craters.MakeRoom(at, R)) { Craters.Dust(at, n, R * 0.6f); return null; }

            var s = new Site { at = at, n = n, rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue)) };
            s.ground = GroundColor.Sample(at, n, Mathf.Min(R, 8f));
            var side = CraterLook.Side(s.ground);
            s.top = NrMat.Earth(s.ground, 0.36f);
            s.side = NrMat.Earth(side, 0.5f);
            s.chip = side;
            s.dust = Color.Lerp(NrTones.DustPale, s.ground, 0.55f); s.dust.a = 1f;
            s.pale = Color.Lerp(s.dust, Color.white, 0.35f); s.pale.a = 1f;
            s.dustTone = new NrTone { core = NrK.Hex("F6EEDA"), body = s.dust, dark = CraterLook.Under(s.ground), glow = 1f };
            // The hit direction is flattened onto the ground. A missing direction gets a random
            // one, and if flattening leaves almost nothing, world forward is used.
            var d = Vector3.ProjectOnPlane(dir.sqrMagnitude > 1e-4f ? dir : UnityEngine.Random.onUnitSphere, n);
            if (d.sqrMagnitude < 1e-4f) d = Vector3.ProjectOnPlane(Vector3.forward, n);
            s.dir = d.normalized;
            // Trenches align their frame's +z with the hit direction, while round craters get a
            // random spin about the normal.
            s.rot = along ? Quaternion.LookRotation(s.dir, n)
                          : Quaternion.FromToRotation(Vector3.up, n) * Quaternion.AngleAxis(s.Rnd(0f, 360f), Vector3.up);
            s.go = new GameObject("JJK_Crater");
            s.go.transform.SetPositionAndRotation(at, s.rot);
            s.frame = s.go.transform;
            return s;
        }

        // Layers, lifetime and tracking shared by every crater kind.
        static void Finish(Site s, float life, float radius)
        {
            FxUtil.SetLayer(s.go);
            foreach (Transform child in s.frame)
                if (child.name == "inside") CraterHole.SetInsideLayer(child.gameObject);

            // The crater sinks away and is removed after `life` seconds.
            s.go.AddComponent<Craters.SinkAway>().life = life;
            Craters.Track(s.go, radius);
        }

        // Two rings of dust blobs rolling outwards: the main one and a paler, later one.
        static void DustWave(Site s, Transform tr, float radius, float speed, int n, float size, float life)
        {
            size = Mathf.Min(size, 0.9f);
            new NrP(tr, "dust").Life(life * 0.7f, life).Speed(speed * 0.65f, speed).Size(size * 0.6f, size)
                .Burst(n).Circle(radius, 0f, true, 360f).At(Vector3.up * 0.2f).Rot3D().Mesh(NrMat.Dust(s.dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.09f, 0f, 0f).Force(Vector3.up * 0.5f).Spin3D(30f);
            // The pale ring starts 0.03 seconds later, slower and smaller, with half as many blobs
            // but never fewer than 4.
            new NrP(tr, "dust_pale").Delay(0.03f).Life(life * 0.6f, life * 0.9f).Speed(speed * 0.45f, speed * 0.8f).Size(size * 0.5f, size * 0.9f)
                .Burst(Mathf.Max(4, n / 2)).Circle(radius * 0.8f, 0f, true, 360f).At(Vector3.up * 0.35f).Rot3D().Mesh(NrMat.Dust(s.pale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.1f, 0f, 0f).Force(Vector3.up * 0.8f).Spin3D(30f);
        }

        // Flash, star, ground ring, dust wave and chips for the fragments crater.
        static void Burst(Site s, float R, float P)
        {
            var root = NrK.Root("fragments_burst", s.at, Quaternion.FromToRotation(Vector3.up, s.n));
            var tr = root.transform;
            float rR = Mathf.Sqrt(R), rP = Mathf.Sqrt(P);
            new NrP(tr, "flash").Life(0.07f, 0.07f).Size(1.6f * R, 1.6f * R).Burst(1).Point()
                .At(Vector3.up * 0.15f).Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.6f, true)).Color(Color.white);
            new NrP(tr, "star").Life(0.08f, 0.08f).Size(1.2f * R, 1.2f * R).Burst(1).Point().Roll()
                .At(Vector3.up * 0.6f * rR).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.4f, true)).Color(Color.white);
            NrFx.GroundRing(tr, 2.4f * R, 0.28f, s.dustTone, 1.25f, true);
            DustWave(s, tr, 0.6f * R, (6f + 1.6f * R) * (0.8f + 0.2f * P), Mathf.Clamp(Mathf.RoundToInt(26f + 6f * R), 26, 72), 0.6f * rR, 1.6f);
            new NrP(tr, "chips").Delay(0.06f).Life(0.9f, 1.4f).Speed(5f, 11f).Size(0.06f * rR, 0.16f * rR)
                .Burst(Mathf.RoundToInt(16f + 4f * R)).Circle(R * 0.6f, 1f, true, 360f).At(Vector3.up * 0.2f)
                .Vel(Vector3.up * 5f, false).Gravity(1f).Rot3D().Mesh(NrMat.Earth(s.chip, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);
            NrK.Shake(s.at, Mathf.Clamp(2.8f * R * rP, 6f, 26f));
            NrK.Go(root, 2.8f);
        }

        // A round crater: mark its outline, open the hole, then build its inside wall.
        static void OpenBowl(Site s, CraterHole.Outline o, float depth, CraterUnion.Profile profile, float floor)
        {
            if (!CraterHole.Available) return;
            // The outline sampled at 44 points.
            var shape = new List<Vector3>();
            // The mark shape and the hole both come from the same outline, so they line up.
            for (int i = 0; i < 44; i++)
            {
                float a = i * Mathf.PI * 2f / 44;
                float r = o.At(a);
                shape.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
            }
            CraterHole.MarkShape(s.frame, shape);

            s.hole = CraterUnion.Open(s.frame, o, depth, profile, floor, 0f, true);

            // The inside wall is slightly wider than the outline, so it covers the rim edge.
            var inside = Inside(s, "inside", o.Max * 1.02f, o.Max * 1.02f);
            if (inside && s.hole != null) CraterUnion.AddPart(s.hole, inside.GetComponent<MeshFilter>());
        }

        // A trench: two half circles at either end joined by straight sides, then the hole and
        // its inside wall.
        static void OpenTrench(Site s, CraterHole.Outline o, float depth, float halfLen)
        {
            if (!CraterHole.Available) return;
            const int seg = 12;
            var shape = new List<Vector3>();
            float r = o.r;
            // The first half circle is centred at +halfLen and runs from angle 0 to PI. The
            // second, at -halfLen, runs from PI to 2PI, so together they make a closed loop.
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI * i / seg;
                shape.Add(new Vector3(Mathf.Cos(a) * r, 0, halfLen + Mathf.Sin(a) * r));
            }
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.PI + Mathf.PI * i / seg;
                shape.Add(new Vector3(Mathf.Cos(a) * r, 0, -halfLen + Mathf.Sin(a) * r));
            }
            CraterHole.MarkShape(s.frame, shape);

            s.hole = CraterUnion.Open(s.frame, o, depth, CraterUnion.Profile.Trench, 0f, halfLen, true);

            var inside = Inside(s, "inside", r * 1.1f, halfLen + r * 1.1f);
            if (inside && s.hole != null) CraterUnion.AddPart(s.hole, inside.GetComponent<MeshFilter>());
        }

        // Builds the inside wall: a grid whose points are jittered in-plane before the depth is
        // sampled, and the sampled depth wobbled a little, so the wall reads as crooked rather
        // than as a smooth ramp. Triangles are shaded by depth and by how they face the sun.
        // Then a few boulders resting on the floor.
        // Hx/Hz allow an elongated crater (the gouge).
        static GameObject Inside(Site s, string name, float hx, float hz)
        {
            var c = s.hole;
            if (c == null) return null;

            // The cell size targets about 28 cells across the longer span and is held between 0.16
            // and 0.6. For example, hx = hz = 7 gives cells of 0.5 and a 28 by 28 grid.
            float cellSize = Mathf.Clamp(Mathf.Max(hx, hz) / 14f, 0.16f, 0.6f);
            int nx = Mathf.Clamp(Mathf.CeilToInt(2 * hx / cellSize), 4, 70);
            int nz = Mathf.Clamp(Mathf.CeilToInt(2 * hz / cellSize), 4, 90);
            var earth = s.ground.linear;
            var fl = s.frame.InverseTransformDirection(Craters.SunDir);
            // When the sun is below or barely above the frame's horizon, a fixed overhead light
            // keeps the wall shaded.
            var sunN = fl.y > 0.05f ? fl.normalized : new Vector3(0.3f, 0.8f, 0.3f).normalized;

            var P = new Vector3[nx + 1, nz + 1];
            var drop = new bool[nx + 1, nz + 1];
            for (int ix = 0; ix <= nx; ix++)
                for (int iz = 0; iz <= nz; iz++)
                {
                    float cx = Mathf.Lerp(-hx, hx, ix / (float)nx), cz = Mathf.Lerp(-hz, hz, iz / (float)nz);
                    float dpt = c.DepthLocal(cx, cz);
                    // Points with no depth mark the outside, and quads with every corner outside
                    // are skipped later.
                    drop[ix, iz] = dpt > 0f;
                    float sf = 0f;
                    if (dpt > 0.04f)
                    {
                        // The jitter fades out towards the rim.
                        sf = Mathf.Clamp01(dpt / 0.3f);
                        cx += s.Rnd(-0.38f, 0.38f) * cellSize * sf;
                        cz += s.Rnd(-0.38f, 0.38f) * cellSize * sf;
                        // The depth is resampled at the jittered position, so the point stays on
                        // the hole surface.
                        dpt = c.DepthLocal(cx, cz);
                        dpt *= 1f + s.Rnd(-0.12f, 0.1f) * sf;
                    }
                    P[ix, iz] = new Vector3(cx, -dpt, cz);
                }

            var V = new List<Vector3>(); var vc = new List<Color>(); var T = new List<int>();
            void Tri(Vector3 a, Vector3 bp, Vector3 cp)
            {
                var to = Vector3.Cross(bp - a, cp - a);
                // The winding is flipped so that every face normal points upward, since the wall
                // is seen from above.
                if (to.y < 0) { var sw = bp; bp = cp; cp = sw; to = -to; }
                to.Normalize();
                float sh = CraterLook.Inside(CraterLook.DeepAt((a.y + bp.y + cp.y) / 3), to, sunN) * (0.94f + 0.12f * (float)s.rng.NextDouble());
                var cc = new Color(earth.r * sh, earth.g * sh, earth.b * sh, 1);
                int bb = V.Count; V.Add(a); V.Add(bp); V.Add(cp); vc.Add(cc); vc.Add(cc); vc.Add(cc);
                T.Add(bb); T.Add(bb + 1); T.Add(bb + 2);
            }
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                {
                    if (!drop[ix, iz] && !drop[ix + 1, iz] && !drop[ix, iz + 1] && !drop[ix + 1, iz + 1]) continue; // outside the bowl
                    var p00 = P[ix, iz]; var p10 = P[ix + 1, iz]; var p11 = P[ix + 1, iz + 1]; var p01 = P[ix, iz + 1];
                    // The quad diagonals alternate in a checkerboard, which keeps the wall from
                    // showing a directional grain.
                    if ((ix + iz & 1) == 0) { Tri(p00, p01, p11); Tri(p00, p11, p10); }
                    else { Tri(p00, p01, p10); Tri(p10, p01, p11); }
                }

            // Boulders resting on the floor: jittered boxes centred on the inner surface, kept
            // within the inner part of the crater.
            {
                int nb = Mathf.Clamp(Mathf.RoundToInt(6f + c.outline.r * 4f + c.halfLen * 1.5f), 6, 40);
                for (int k = 0; k < nb; k++)
                {
                    var bc = new Vector3(s.Rnd(-hx, hx) * 0.7f, 0, s.Rnd(-hz, hz) * 0.7f);
                    float under = c.DepthLocal(bc.x, bc.z);
                    // Boulders over the shallow edge or outside the hole are skipped.
                    if (under < 0.05f) continue;
                    bc.y = -under;
                    float bs = c.outline.r * s.Rnd(0.05f, 0.15f);
                    var bq = Quaternion.Euler(s.Rnd(0, 360), s.Rnd(0, 360), s.Rnd(0, 360));
                    var bp = new Vector3[8];
                    // F builds one box face as two triangles. Bits 0, 1 and 2 of a corner index
                    // choose the -x/+x, -y/+y and -z/+z sides.
                    void F(int a, int b, int cc, int d) { Tri(bp[a], bp[b], bp[cc]); Tri(bp[a], bp[cc], bp[d]); }
                    for (int i = 0; i < 8; i++)
                        bp[i] = bc + bq * Vector3.Scale(new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1),
                            new Vector3(s.Rnd(0.55f, 1f), s.Rnd(0.45f, 0.9f), s.Rnd(0.55f, 1f))) * bs;
                    F(0, 2, 3, 1); F(4, 5, 7, 6); F(0, 4, 6, 2); F(1, 3, 7, 5); F(2, 6, 7, 3); F(0, 1, 5, 4);
                }
            }

            var mesh = new Mesh { name = "JJK_crater_" + name };
            // 16-bit indices can reach only 65535 vertices, so larger meshes switch to 32-bit.
            if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(V); mesh.SetColors(vc); mesh.SetTriangles(T, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(s.frame, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = CraterHole.InsideMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            go.AddComponent<Craters.MeshOwner>().mesh = mesh;
            CraterHole.SetInsideLayer(go);
            CraterHole.KeepInside(go);
            return go;
        }

        // ---------- Throws ----------
        // One flung slab; its mass comes from its area and thickness, and `hold` is passed on
        // to the rock spawner.
        static void Throw(Site s, Slab sl, Vector3 v, Vector3 spin, float hold)
        {
            // The mass is area times thickness times a density of 900.
            float mass = sl.area * sl.thick * 900f;
            // The velocity is given in frame space and turned into world space here.
            CraterRocks.Spawn(s.frame, sl.mesh, sl.home, s.top, s.side, mass, s.frame.TransformDirection(v), spin, hold, s.dust);
        }
        static GameObject Crown(Site s)
        {
            var crown = new GameObject("JJK_crater_crown");
            // Layer 2 is Unity's Ignore Raycast layer.
            crown.layer = 2; crown.transform.SetParent(s.frame, false);
            var d = crown.AddComponent<CraterDebris>();
            crowns.Add(crown);
            return crown;
        }
        /// <summary>
        /// The plate starts where the slab was cut from and heaves to its rest pose after `delay`,
        /// over `dur` seconds.
        /// </summary>
        static void Plate(Site s, GameObject crown, Slab sl, Vector3 rest, Quaternion restRot, float delay, float dur)
        {
            var go = new GameObject("plate");
            go.layer = 2; go.transform.SetParent(crown.transform, false);
            // Starts where the slab was cut from, just above the ground, and heaves to its rest pose.
            go.transform.localPosition = sl.home + Vector3.up * 0.02f;
            go.AddComponent<MeshFilter>().sharedMesh = sl.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { s.top, s.side };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; mr.receiveShadows = true;
            go.AddComponent<Craters.MeshOwner>().mesh = sl.mesh;
            go.AddComponent<CraterHeave>().Setup(sl.home + Vector3.up * 0.02f, rest, restRot, delay, dur);
        }

        /// Where a plate settles: on the dug surface at p, raised by how far it is tilted
        /// and by its thickness.
        static Vector3 Rest(Site s, Vector3 p, Slab sl, float tilt)
        {
            // The surface depth is taken at the plate's ground position in the frame.
            float inner = -CraterUnion.DepthAt(s.frame.TransformPoint(new Vector3(p.x, 0, p.z)));
            float bank = Mathf.Sin(tilt * Mathf.Deg2Rad), roll = Mathf.Cos(tilt * Mathf.Deg2Rad);
            // A plate tilted by `tilt` lifts its raised edge by sin(tilt) times about 0.4 of its
            // size. The thickness counts by cos(tilt). For example, at 60 degrees a slab of size 1
            // and thickness 0.2 rests about 0.43 above the surface.
            return new Vector3(p.x, inner + bank * sl.size * 0.4f + roll * sl.thick * 0.85f, p.z);
        }

        /// A plate's orientation: its top face turned away from the crater axis by `tilt`,
        /// clocked about the axis and tipped about the bank it leans over.
        static Quaternion Tilt(Vector3 outw, float tilt, float yaw, float roll)
            => Quaternion.AngleAxis(tilt, Vector3.Cross(Vector3.up, outw))
             * Quaternion.AngleAxis(roll, outw) * Quaternion.AngleAxis(yaw, Vector3.up);

        /// A 2-D direction rotated about +y, for lateral offsets (x, z unit vectors in plane).
        static Vector3 Turn(Vector3 v, float rad)
        { float co = Mathf.Cos(rad), si = Mathf.Sin(rad); return new Vector3(v.x * co - v.z * si, 0, v.x * si + v.z * co); }
        static Vector3 Axis(Site s)
        {
            var a = new Vector3(s.Rnd(-1, 1), s.Rnd(-1, 1), s.Rnd(-1, 1));
            // The axis falls back to x if the random vector is almost zero.
            return a.sqrMagnitude > 1e-4f ? a.normalized : Vector3.right;
        }

        // ---------- Cutting ----------
        // A slightly wobbly ring of radius R, used as the bound of the fragments' cells.
        static List<Vector3> Disc(Site s, float R, int n)
        {
            var o = new List<Vector3>(n);
            float ph = s.Rnd(0f, 6.28f);
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                float r = R * (1f + 0.04f * Mathf.Sin(a * 3f + ph) + s.Rnd(-0.02f, 0.02f));
                o.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r));
            }
            return o;
        }

        // Centres for the slabs: a jittered hex of pitch `sp` within `R`, dealt in a random
        // order and capped at `max`.
        static List<Vector3> DiscSeeds(Site s, float R, float sp, int max)
        {
            var seeds = new List<Vector3>();
            int row = 0;
            // The row pitch is 0.87 of the spacing, which is about sqrt(3)/2, and every other row
            // is offset by half a step, so the grid is hexagonal.
            for (float z = -R; z <= R; z += sp * 0.87f, row++)
                for (float x = -R + ((row & 1) == 0 ? 0 : sp * 0.5f); x <= R; x += sp)
                {
                    var p = new Vector3(x + s.Rnd(-0.32f, 0.32f) * sp, 0, z + s.Rnd(-0.32f, 0.32f) * sp);
                    if (p.magnitude < R * 0.97f) seeds.Add(p);
                }
            // The seeds are shuffled before the cap, so trimming does not always drop the last
            // rows on one side.
            for (int i = seeds.Count - 1; i > 0; i--) { int j = s.rng.Next(i + 1); var t = seeds[i]; seeds[i] = seeds[j]; seeds[j] = t; }
            if (seeds.Count > max) seeds.RemoveRange(max, seeds.Count - max);
            return seeds;
        }

        // Jittered-hex lattice over the rectangle [x0..x1] x [z0..z1], inset at the edge.
        static List<Vector3> Seeds(Site s, float x0, float x1, float z0, float z1, float sp, int max)
        {
            var seeds = new List<Vector3>();
            int row = 0;
            // Seeds stop once max is reached, so any rows left over are never placed.
            for (float z = z0 + sp * 0.5f; z < z1 && seeds.Count < max; z += sp * 0.87f, row++)
                for (float x = x0 + sp * ((row & 1) == 0 ? 0.5f : 1f); x < x1 && seeds.Count < max; x += sp)
                    seeds.Add(new Vector3(x + s.Rnd(-0.32f, 0.32f) * sp, 0, z + s.Rnd(-0.32f, 0.32f) * sp));
            return seeds;
        }

        // Each cell is the bound clipped at the mid-plane between its seed and every other
        // seed within reach.
        static List<List<Vector3>> Cells(List<Vector3> seeds, List<Vector3> bound, float reach)
        {
            var list = new List<List<Vector3>>(seeds.Count);
            for (int i = 0; i < seeds.Count; i++)
            {
                var cell = new List<Vector3>(bound);
                var o = seeds[i];
                // Clipping stops once a cell has fewer than 3 points, and cells like that are
                // dropped.
                for (int j = 0; j < seeds.Count && cell.Count >= 3; j++)
                {
                    if (i == j) continue;
                    var f = seeds[j];
                    if ((f - o).sqrMagnitude > reach * reach) continue;
                    // The plane normal points from o to f, so the cell keeps the half that lies
                    // nearer its own seed.
                    cell = Clip(cell, (o + f) * 0.5f, f - o);
                }
                if (cell.Count >= 3) list.Add(cell);
            }
            return list;
        }

        // Keeps the part of a polygon on the negative side of a plane: the vertices on that
        // side, and the points where edges cross the plane.
        static List<Vector3> Clip(List<Vector3> poly, Vector3 o, Vector3 nrm)
        {
            var outp = new List<Vector3>(poly.Count + 2);
            for (int i = 0; i < poly.Count; i++)
            {
                var cc = poly[i]; var d = poly[(i + 1) % poly.Count];
                float dc = Vector3.Dot(cc - o, nrm), dd = Vector3.Dot(d - o, nrm);
                // Points lying on the plane are kept, and crossings are added only for strict sign
                // changes, so no point is added twice.
                if (dc <= 0) outp.Add(cc);
                // The crossing lies at t = dc / (dc - dd) along the edge, and the strict sign test
                // keeps the denominator from being zero.
                if ((dc < 0 && dd > 0) || (dc > 0 && dd < 0)) outp.Add(Vector3.Lerp(cc, d, dc / (dc - dd)));
            }
            return outp;
        }
        static Slab MakeSlab(Site s, List<Vector3> pts, float thick, float gap)
        {
            var cen = Vector3.zero;
            foreach (var p in pts) cen += p;
            cen /= pts.Count;
            // A cell whose centre lies inside another hole is dropped.
            if (s.hole != null && CraterUnion.InOther(s.frame.TransformPoint(cen), s.hole, 0.95f)) return null;
            var o = new List<Vector3>();
            float area = 0f;
            foreach (var p in pts)
            {
                var q = p - cen; q.y = 0;
                float m = q.magnitude;
                // Each vertex is pulled `gap` toward the centre, which leaves a seam between
                // neighbouring slabs. Vertices closer than 1.5 gaps are left as they are, so they
                // cannot cross the centre.
                o.Add(m > gap * 1.5f ? q - q / m * gap : q);
            }
            // The area is summed as a fan from vertex 0, and slabs under 0.02 are dropped.
            for (int i = 1; i + 1 < o.Count; i++) area += Vector3.Cross(o[i] - o[0], o[i + 1] - o[0]).magnitude * 0.5f;
            if (area < 0.02f) return null;
            return new Slab { mesh = SlabMesh(o, thick, s.rng), home = cen, size = Mathf.Sqrt(area), thick = thick, area = area };
        }
        static Mesh SlabMesh(List<Vector3> top, float thick, System.Random rng)
        {
            var v = new List<Vector3>(); var ti = new List<int>(); var si = new List<int>();
            void Tri(List<Vector3> vv, List<int> tt, Vector3 o, Vector3 p, Vector3 q, Vector3 outward)
            {
                // Each triangle is wound so that its normal faces `outward`.
                if (Vector3.Dot(Vector3.Cross(p - o, q - o), outward) < 0) { var s = p; p = q; q = s; }
                int b = vv.Count; vv.Add(o); vv.Add(p); vv.Add(q); tt.Add(b); tt.Add(b + 1); tt.Add(b + 2);
            }
            int n = top.Count;
            // The bottom face is the top's shape scaled down at random per vertex, each vertex
            // sunk to a slightly different depth.
            var bot = new Vector3[n];
            for (int i = 0; i < n; i++) { float u = 0.82f + 0.12f * (float)rng.NextDouble(); bot[i] = new Vector3(top[i].x * u, -thick * (0.85f + 0.3f * (float)rng.NextDouble()), top[i].z * u); }
            var ct = Vector3.zero; var cb = Vector3.zero;
            for (int i = 0; i < n; i++) { ct += top[i]; cb += bot[i]; }
            ct /= n; cb /= n;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // Submesh 0 is the top face and submesh 1 holds the bottom and sides, matching the
                // top and side materials in Plate and in the rock spawner.
                Tri(v, ti, ct, top[i], top[j], Vector3.up);                 // top
                Tri(v, si, cb, bot[j], bot[i], Vector3.down);               // bottom
                var outout = (top[i] + top[j]) * 0.5f; outout.y = 0;        // edge walls
                // Each edge wall is two triangles joining a top edge to its bottom edge, facing
                // away from the slab's centre.
                Tri(v, si, top[i], bot[i], bot[j], outout);
                Tri(v, si, top[i], bot[j], top[j], outout);
            }
            var mesh = new Mesh { name = "JJK_crater_slab" };
            mesh.SetVertices(v);
            mesh.subMeshCount = 2; mesh.SetTriangles(ti, 0); mesh.SetTriangles(si, 1);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// These crowns are shared across every crater, and ClearAll destroys them.
        /// </summary>
        static readonly List<GameObject> crowns = new List<GameObject>();
    }
}
