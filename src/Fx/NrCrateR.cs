/*
 * Builds ground-impact effects. Spawn first classifies the surface at a point. Object hits go to
 * Cracks.Hit with a small burst. Ground hits blast nearby corpses and rocks, ask Craters for room,
 * and build a sunken crater: a hole disc plus one procedurally generated rim mesh of tilted slabs
 * and loose fragments. Every non-None hit also plays a flash, dust and chip burst, with flying
 * rigidbody chunks only when a crater was built. CrackFan lays random-walk crevices on plain
 * ground. Two static lists cap live chunks and crack groups, destroying the oldest first; ClearAll
 * empties both.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>
    /// Ground crater: sunken disc + rock rim + cracks + dust.
    /// </summary>
    public static class NrCrater
    {
        /// <summary>
        /// Cap on live physics chunks. Adding the 151st destroys the oldest.
        /// </summary>
        private const int MaxChunks = 150;
        /// <summary>
        /// Cap on kept crack groups. It is also the upper clamp in Chunks, so one burst launches at
        /// most 40 chunks.
        /// </summary>
        private const int MaxFrames = 40;
        /// <summary>
        /// Both lists are in spawn order, so index 0 is always the oldest entry.
        /// </summary>
        private static readonly List<GameObject> chunks = new List<GameObject>();
        private static readonly List<GameObject> frames = new List<GameObject>();

        public static void ClearAll()
        {
            // The Unity bool check skips entries that were already destroyed elsewhere. Destroy
            // itself takes effect at the end of the frame.
            for (int i = 0; i < chunks.Count; i++) if (chunks[i]) UnityEngine.Object.Destroy(chunks[i]);
            for (int i = 0; i < frames.Count; i++) if (frames[i]) UnityEngine.Object.Destroy(frames[i]);
            chunks.Clear();
            frames.Clear();
        }

        /// <summary>
        /// Sunken crater at pos. If the target is an object it goes to Cracks.Hit instead.
        /// </summary>
        public static GameObject Spawn(Vector3 pos, float radius, float power)
        {
            // Inputs are clamped before any use, for example radius 12 gives 9, radius 0.3 gives
            // 0.8, and power 5 gives 3.5.
            float R = Mathf.Clamp(radius, 0.8f, 9f);
            float P = Mathf.Clamp(power, 0.5f, 3.5f);

            Collider other; Vector3 pPos, pN;
            // From here on, the surface point pPos and normal pN are used instead of pos.
            var kind = CraterSurface.Classify(pos, Vector3.up, out other, out pPos, out pN);
            // Nothing was hit, so no effect is spawned at all.
            if (kind == CraterSurface.Kind.None) return null;
            if (kind == CraterSurface.Kind.Object)
            {
                // The crack direction is -pN, pointing into the surface. The burst that follows
                // uses half the radius and fresh=false, so no chunks are launched and no crater is
                // returned.
                Cracks.Hit(other, pPos, pN, R, -pN);
                Burst(pPos, pN, R * 0.5f, P, GroundColor.Sample(pPos, pN, R), false);
                return null;
            }

            // Corpse blast radius is 2.4R and force is 6+3R, so R=2 gives 4.8 and 12. The flag is
            // true only from R=1.6. A failure here is logged and the crater continues.
            try { Corpses.Blast(pPos, R * 2.4f, 6f + R * 3f, null, R >= 1.6f); }
            catch (Exception e) { NRPlugin.Log.LogWarning("corpses: " + e.Message); }
            // Uses the same radius as the corpse blast, with strength 3+1.5P (P=2 gives 6).
            CraterRocks.Blast(pPos, R * 2.4f, 3f + 1.5f * P);

            var ground = GroundColor.Sample(pPos, pN, R);
            // Seeded from Unity's random generator, so each crater gets its own stream. Build, the
            // hole outline and the rim all draw from this one rng.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            // Aligns local up with the surface normal, then adds a random yaw about that normal.
            var rot = Quaternion.FromToRotation(Vector3.up, pN) *
                      Quaternion.AngleAxis((float)rng.NextDouble() * 360f, Vector3.up);

            GameObject crater = null;
            // R*1.15 matches the radius later passed to Craters.Track. If there is no room, no
            // crater is built, but the burst still plays.
            if (Craters.MakeRoom(pPos, R * 1.15f))
            {
                // Any exception while building leaves crater null, which only removes the chunks
                // from the burst.
                try { crater = Build(pPos, rot, pN, R, P, ground, rng); }
                catch (Exception ex) { NRPlugin.Log.LogWarning("nr crater: " + ex); }
            }
            Burst(pPos, pN, R, P, ground, crater != null);
            return crater;
        }

        private static GameObject Build(Vector3 at, Quaternion rot, Vector3 n,
            float R, float P, Color ground, System.Random rng)
        {
            var root = new GameObject("JJK_Crater");
            root.transform.SetPositionAndRotation(at, rot);
            var tr = root.transform;
            // The sun direction in crater-local space drives the baked vertex shading of the disc
            // and rim.
            var sunLocal = tr.InverseTransformDirection(Craters.SunDir);

            // The hole is two thirds of R, so R=3 gives holeR 1.98.
            float holeR = R * 0.66f;
            var hole = new CraterHole.Outline(holeR, rng, 1.5f);
            // The depth factor 0.42+0.08P is clamped to at most 0.68. For R=3 and P=2, depth is
            // 1.98*0.58, about 1.15.
            float depth = holeR * Mathf.Clamp(0.42f + 0.08f * P, 0.42f, 0.68f);
            var disc = CraterHole.Build(tr, hole, depth, ground, sunLocal, rng, false, true);

            var pieces = new List<CraterUnion.Piece>();
            // Pieces collects, per slab or fragment, its triangle index range and centre, which
            // CraterUnion receives below.
            var rim = Rim(hole, R, P, ground, sunLocal, rng, pieces);
            var slabsGo = new GameObject("slabs");
            slabsGo.transform.SetParent(tr, false);
            slabsGo.AddComponent<MeshFilter>().sharedMesh = rim;
            var mr = slabsGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Craters.SlabMat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = false;
            slabsGo.AddComponent<Craters.MeshOwner>().mesh = rim;
            // Runs after the MeshFilter exists, because AddRim is given that filter.
            CraterUnion.AddRim(CraterUnion.Of(tr), slabsGo.GetComponent<MeshFilter>(), pieces);

            var anim = slabsGo.AddComponent<FxScale>();
            anim.from = new Vector3(0.94f, 0.03f, 0.94f);
            anim.to = Vector3.one;
            // R of 2 or less gives 0.2 s, R of 6 or more gives 0.3 s, and R=4 gives 0.25 s.
            anim.duration = Mathf.Lerp(0.2f, 0.3f, Mathf.InverseLerp(2f, 6f, R));
            // The rim pops out of the ground: it overshoots to 1.28 at 45% of the time, dips to
            // 0.93, then settles at full size.
            anim.curve = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.45f, 1.28f),
                new Keyframe(0.72f, 0.93f), new Keyframe(1f, 1f));
            // Set immediately so the first rendered frame already shows the flattened start, 94%
            // wide and 3% tall.
            slabsGo.transform.localScale = anim.from;

            var parts = new List<GameObject>();
            if (disc) parts.Add(disc);

            // The whole tree gets the common layer first; the disc is then switched to the inside
            // layer, so this order matters.
            FxUtil.SetLayer(root);
            foreach (var p in parts) CraterHole.SetInsideLayer(p);
            root.AddComponent<Craters.SinkAway>().life = 80f;
            Craters.Track(root, R * 1.15f);
            return root;
        }

        // ---- surface cracks: random walks over plain ground ----

        private static List<Vector3> Path(Vector3 start, float heading, float len, System.Random rng)
        {
            Func<float, float, float> Rnd = (a, b) => a + (float)rng.NextDouble() * (b - a);
            var p = new List<Vector3> { start };
            var at = start;
            float h = heading;
            // The step is a tenth of the length, clamped: len 2 gives 0.2, len 0.5 gives 0.08, len
            // 10 gives 0.45. A len of zero or less returns only the start point.
            float step = Mathf.Clamp(len / 10f, 0.08f, 0.45f);
            for (float d = 0f; d < len; d += step)
            {
                // Heading jitter is up to ±0.5 rad per step, then pulled 35% back toward the
                // initial heading, so the crack wiggles without curling away. LerpAngle works in
                // degrees, hence the conversions.
                h += Rnd(-0.5f, 0.5f);
                h = Mathf.LerpAngle(h * Mathf.Rad2Deg, heading * Mathf.Rad2Deg, 0.35f) * Mathf.Deg2Rad;
                // Movement stays in the local XZ plane, so every path lies flat in the crack
                // root's space.
                at += new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * step * Rnd(0.75f, 1.2f);
                p.Add(at);
            }
            return p;
        }

        /// <summary>
        /// Dark crevices fanning out from at. Oldest crack group goes
        /// when the budget is reached.
        /// </summary>
        public static GameObject CrackFan(Vector3 at, Vector3 n, Vector3 dir,
            float halfAngle, float r0, float len, int count, float life)
        {
            // Without CraterHole support no crevices can be built, so nothing is spawned.
            if (!CraterHole.Available) return null;
            Collider other; Vector3 pPos, pN;
            // Only plain ground gets cracks; object and empty hits return null.
            if (CraterSurface.Classify(at, n, out other, out pPos, out pN)
                != CraterSurface.Kind.Ground) return null;
            at = pPos;

            // Projects dir onto the surface plane. If dir is nearly parallel to the normal,
            // forward is used instead, so the rotation stays defined.
            var pd = dir - pN * Vector3.Dot(dir, pN);
            var r = new GameObject("JJK_nr_cracks");
            r.transform.SetPositionAndRotation(at, Quaternion.LookRotation(
                pd.sqrMagnitude > 1e-4f ? pd.normalized : Vector3.forward, pN));
            var tr = r.transform;
            // The sampled ground colour is darkened 35% toward a fixed brown so the crevices read
            // against the ground.
            var ground = Color.Lerp(GroundColor.Sample(at, pN, len),
                new Color(0.36f, 0.31f, 0.27f), 0.35f);
            var sunLocal = tr.InverseTransformDirection(Craters.SunDir);

            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            Func<float, float, float> Rnd = (a, b) => a + (float)rng.NextDouble() * (b - a);
            var parts = new List<GameObject>();
            for (int i = 0; i < count; i++)
            {
                // Spreads cracks evenly across the fan, with jitter of up to a quarter slot. For
                // count=4 and i=1, frac is 0.375±0.0625. Mathf.Lerp clamps frac, so overshoot
                // lands on the fan edge.
                float frac = (i + 0.5f) / count + Rnd(-0.25f, 0.25f) / count;
                // A local heading of 90° points along +Z, which is the projected dir, so the fan
                // centres on dir. halfAngle is in degrees.
                float h = 90f * Mathf.Deg2Rad + Mathf.Lerp(-halfAngle, halfAngle, frac) * Mathf.Deg2Rad;
                var start = new Vector3(Mathf.Cos(h), 0f, Mathf.Sin(h)) * r0 * Rnd(0.8f, 1.3f);
                var path = Path(start, h, len * Rnd(0.6f, 1f), rng);
                float wd = Rnd(0.07f, 0.12f);
                var c = CraterHole.Crevice(tr, path, wd, 0.006f, wd * Rnd(2.5f, 3.2f),
                    ground, sunLocal, 0.2f, true, true);
                if (c) parts.Add(c);
                // Only paths with more than five points can fork, with a 40% chance. The branch
                // starts at the middle point, turns 0.45–0.8 rad to either side, is 30–45% as long
                // and 55% as wide.
                if (path.Count > 5 && rng.NextDouble() < 0.4)
                {
                    float fork = h + (rng.NextDouble() < 0.5 ? -1f : 1f) * Rnd(0.45f, 0.8f);
                    var br = Path(path[path.Count / 2], fork, len * Rnd(0.3f, 0.45f), rng);
                    var c2 = CraterHole.Crevice(tr, br, wd * 0.55f, 0.005f, wd * 1.6f,
                        ground, sunLocal, 0.2f, true, true);
                    if (c2) parts.Add(c2);
                }
            }
            FxUtil.SetLayer(r);
            foreach (var p in parts) CraterHole.SetInsideLayer(p);
            r.AddComponent<Craters.SinkAway>().life = life;
            // With count 0 or less, the empty root is still kept and counts toward the budget.
            Keep(r);
            return r;
        }

        internal static void Keep(GameObject go)
        {
            // Appends, then evicts from the front, so the 41st group destroys the oldest one.
            frames.Add(go);
            while (frames.Count > MaxFrames)
            {
                var o = frames[0];
                frames.RemoveAt(0);
                if (o) UnityEngine.Object.Destroy(o);
            }
        }

        // ---- dust and rocks (one burst, no dark slabs) ----

        private static void Burst(Vector3 at, Vector3 n, float R, float P, Color ground, bool fresh)
        {
            var dustBurst = NrK.Root("crater_burst", at, Quaternion.FromToRotation(Vector3.up, n));
            var tr = dustBurst.transform;
            // Square roots make the effects grow slower than the inputs: R=4 gives r=2.
            float r = Mathf.Sqrt(R), p = Mathf.Sqrt(P);
            var tone = new NrTone
            {
                core = NrK.Hex("F6EEDA"),
                body = Color.Lerp(NrTones.DustPale, ground, 0.3f),
                dark = Color.Lerp(NrK.Hex("7E7052"), ground * 0.6f, 0.3f),
                glow = 1f,
            };
            new NrP(tr, "flash").Life(0.07f, 0.07f).Size(2.8f * R, 2.8f * R).Burst(1)
                .Point().At(Vector3.up * 0.15f)
                .Flat(NrMat.Cut(NrTex.Disc, 0.5f, 2.6f, true)).Color(Color.white);
            new NrP(tr, "star").Life(0.08f, 0.08f).Size(1.6f * R, 1.6f * R).Burst(1)
                .Point().Roll().At(Vector3.up * 0.6f * r)
                .Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3.5f, true)).Color(Color.white);

            NrFx.GroundRing(tr, 6.6f * R, 0.42f, tone, 1.25f, true);
            // Particle count is 26+6R clamped to 26..70, so R=5 gives 56 and R=9 gives 80, clamped
            // to 70.
            NrFx.DustRing(tr, 0.6f * R, (6.5f + 1.6f * R) * (0.8f + 0.2f * P),
                Mathf.Clamp(Mathf.RoundToInt(26f + 6f * R), 26, 70), 0.55f * r, 1.7f);

            new NrP(tr, "column").Life(1.1f, 1.7f).Speed(4f * r, 9f * r)
                .Size(Mathf.Min(0.55f * r, 0.8f), Mathf.Min(1f * r, 1.2f))
                .Burst(Mathf.RoundToInt(6f + R)).Cone(18f, 0.45f * R, true)
                .Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.1f).Force(Vector3.up * 0.5f).Spin3D(25f);

            var sideMat = CraterLook.Side(ground);
            // Chip count is 24+8R clamped to 24..80, and chip speed scales with sqrt(R)*sqrt(P).
            new NrP(tr, "chips").Life(1.4f, 2.2f).Speed(6f * r * p, 15f * r * p)
                .Size(0.07f * r, 0.2f * r).Burst(Mathf.Clamp(Mathf.RoundToInt(24f + 8f * R), 24, 80))
                .Cone(55f, 0.55f * R, true).Gravity(2.5f)
                .Rot3D().Mesh(NrMat.Earth(sideMat, 0.4f), NrMesh.Rocks).Spin3D(300f)
                .SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f);

            // Chunks fly only when a crater mesh was actually built.
            if (fresh) Chunks(at, n, R, P, ground);

            // Shake strength is 2.6R*sqrt(P) clamped to 5..24. R=3 and P=2 give about 11.
            NrK.Shake(at, Mathf.Clamp(R * 2.6f * p, 5f, 24f));
            NrK.Go(dustBurst, 3.2f);
        }

        private static void Chunks(Vector3 at, Vector3 n, float R, float P, Color ground)
        {
            // For R=3 and P=2, 8+3.6*3*1.41 is about 23 chunks. The smallest inputs still give the
            // floor of 10.
            int cnt = Mathf.Clamp(Mathf.RoundToInt(8f + 3.6f * R * Mathf.Sqrt(P)), 10, MaxFrames);
            var mat = NrMat.Earth(CraterLook.Side(ground), 0.35f);
            // R of 2.2 or less keeps base size. R=9 gives 2.02, clamped to 1.9.
            float scale = Mathf.Clamp(Mathf.Sqrt(R / 2.2f), 1.0f, 1.9f);
            var basis = Quaternion.FromToRotation(Vector3.up, n);
            for (int i = 0; i < cnt; i++)
            {
                float a = UnityEngine.Random.value * 6.2831855f;
                var dir = basis * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Chunks start 0.35 above the surface and 0.066R–0.396R out from the centre,
                // inside the hole radius.
                var pos = at + n * 0.35f + dir * UnityEngine.Random.Range(0.1f, 0.6f) * R * 0.66f;
                float dist = R * UnityEngine.Random.Range(1f, 2.8f);
                float up = UnityEngine.Random.Range(4.5f, 10f) * (0.85f + 0.15f * P);
                // Launching at vertical speed up against g=9.81, the flight time back to launch
                // height is 2up/g. The lateral speed dist/t then lands the chunk about dist away
                // on flat ground, ignoring drag. For example, up=9.81 gives t=2 s, and dist=6
                // gives 3 m/s sideways.
                float t = 2f * up / 9.81f;
                var v = n * up + dir * (dist / t);
                // One chunk in about seven is 1.8 times larger.
                float s = UnityEngine.Random.Range(0.16f, 0.42f) * scale *
                    (UnityEngine.Random.value < 0.14f ? 1.8f : 1f);
                Chunk(pos, v, s, mat, UnityEngine.Random.Range(9f, 14f));
            }
        }

        private static void Chunk(Vector3 p, Vector3 v, float s, Material mat, float life)
        {
            var go = new GameObject("JJK_nr_chunk");
            go.layer = 20;
            go.transform.position = p;
            go.transform.rotation = UnityEngine.Random.rotation;
            go.transform.localScale = new Vector3(s * UnityEngine.Random.Range(0.85f, 1.3f),
                s * UnityEngine.Random.Range(0.6f, 1f), s * UnityEngine.Random.Range(0.85f, 1.3f));
            go.AddComponent<MeshFilter>().sharedMesh = NrMesh.Rock(UnityEngine.Random.Range(1, 6));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            // The collider size is in local units, so the random non-uniform scale stretches it
            // with the mesh.
            go.AddComponent<BoxCollider>().size = new Vector3(0.78f, 0.56f, 0.78f);
            var rb = go.AddComponent<Rigidbody>();
            // Mass grows with volume: s=0.2 gives 19.2 and s=0.1 gives 2.4, while s=0.3 would give
            // 64.8 and is clamped to 60.
            rb.mass = Mathf.Clamp(s * s * s * 2400f, 0.2f, 60f);
            rb.drag = 0.05f;
            rb.angularDrag = 0.5f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps fast, small chunks from passing through thin colliders.
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rb.velocity = v;
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
            go.AddComponent<NrChunk>().life = life;
            chunks.Add(go);
            // Same oldest-first eviction as Keep, capped at MaxChunks.
            while (chunks.Count > MaxChunks)
            {
                var o = chunks[0];
                chunks.RemoveAt(0);
                if (o) UnityEngine.Object.Destroy(o);
            }
        }

        // ---- crater rim (slabs and fragments) ----

        private static Mesh Rim(CraterHole.Outline hole, float R, float P,
            Color ground, Vector3 sunLocal, System.Random rng,
            List<CraterUnion.Piece> pieces = null)
        {
            Func<float, float, float> Rnd = (a, b) => a + (float)rng.NextDouble() * (b - a);
            Func<float, float, float, Vector3> Pt = (a, r, hh) =>
                new Vector3(Mathf.Cos(a) * r, hh, Mathf.Sin(a) * r);
            // Vertex colours are built from the linear-space ground colour.
            var top = ground.linear;
            // Sun elevation is floored at 0.3 and used by Shade to normalise lighting against a
            // flat top face.
            float baseLit = Mathf.Max(0.3f, sunLocal.y);
            var side = new Color(top.r * 0.6f, top.g * 0.6f, top.b * 0.6f, 1f);
            var dark = new Color(top.r * 0.45f, top.g * 0.45f, top.b * 0.45f, 1f);

            // Rim height scale: for R=3 and P=2, 0.26*3^0.85 is about 0.66, times 1.3 is about
            // 0.86, within the 0.16..1.9 clamp.
            float mf = Mathf.Clamp(0.26f * Mathf.Pow(R, 0.85f) * (0.7f + 0.3f * P), 0.16f, 1.9f);
            // The rim spans from the hole edge, about 0.66R, out to 1.5–1.7R.
            float rOut = R * Rnd(1.5f, 1.7f);
            var v = new List<Vector3>();
            var c = new List<Color>();
            var tri = new List<int>();

            Func<Vector3, float, Color> Shade = (nn, mul) =>
            {
                float l = Mathf.Max(0.12f, Vector3.Dot(nn, sunLocal));
                // A face lit exactly like a flat top (l equals baseLit) gets factor 1. Brighter or
                // darker faces are held to 0.5..1.2 before mul is applied.
                float f = Mathf.Clamp(0.5f + 0.5f * l / baseLit, 0.5f, 1.2f) * mul;
                return new Color(top.r * f, top.g * f, top.b * f, 1f);
            };
            Action<List<Vector3>, Color> Poly = (pp, col) =>
            {
                // Fans triangles from the polygon's first vertex, adding each triangle in both
                // windings so it is visible from either side. Vertices are not shared, so each
                // polygon keeps one flat colour. Fewer than three points add vertices but no
                // triangles.
                int b = v.Count;
                foreach (var q in pp) { v.Add(q); c.Add(col); }
                for (int k = 1; k + 1 < pp.Count; k++)
                {
                    tri.Add(b); tri.Add(b + k + 1); tri.Add(b + k);
                    tri.Add(b); tri.Add(b + k); tri.Add(b + k + 1);
                }
            };
            // Slab: top face plus side walls (edge color on the first wall).
            Action<List<Vector3>, float, float, Color, bool> Slab = (outline, thick, shade, edge, toGround) =>
            {
                // Summing the cross products of consecutive vertices gives the polygon's
                // area-weighted normal. A degenerate polygon falls back to up, and the normal is
                // flipped to face upward.
                var nOut = Vector3.zero;
                for (int k = 0; k < outline.Count; k++)
                    nOut += Vector3.Cross(outline[k], outline[(k + 1) % outline.Count]);
                nOut = nOut.sqrMagnitude > 1e-8f ? nOut.normalized : Vector3.up;
                if (nOut.y < 0f) nOut = -nOut;
                Poly(outline, Shade(nOut, shade * Rnd(0.9f, 1.06f)));
                var inner = new List<Vector3>();
                foreach (var q in outline)
                    inner.Add(toGround ? new Vector3(q.x, Mathf.Min(q.y - thick, -0.03f), q.z)
                                       : q - nOut * thick);
                for (int k = 0; k < outline.Count; k++)
                {
                    int k2 = (k + 1) % outline.Count;
                    Poly(new List<Vector3> { outline[k], outline[k2], inner[k2], inner[k] }, k == 0 ? edge : side);
                }
            };

            // Band count: R=3 gives 4, R=0.8 gives 3, R=9 gives 6. K is never below 3, so K-1
            // below is never zero.
            int K = Mathf.Clamp(Mathf.RoundToInt(2.5f + R * 0.55f), 3, 6);
            // Radius of band boundary k at angle a.
            Func<int, float, float> BoundR = (k, a) =>
            {
                // The innermost boundary sits 3% inside the hole edge so the first slabs overlap
                // the lip.
                if (k == 0) return hole.At(a) * 0.97f;
                // The exponent 0.85 pushes inner boundaries outward: k=1 of 4 gives u≈0.31 rather
                // than 0.25. The outer edge wobbles up to about ±23%, inner boundaries ±6%.
                float u = Mathf.Pow(k / (float)K, 0.85f);
                float ripple = (k == K)
                    ? 0.14f * Mathf.Sin(a * 7f + 1.3f) + 0.09f * Mathf.Sin(a * 13f + 4.1f)
                    : 0.06f * Mathf.Sin(a * (3 + k) + k * 1.7f);
                return Mathf.Lerp(hole.At(a), rOut, u) * (1f + ripple);
            };

            float slabThick = Mathf.Clamp(0.1f + 0.12f * Mathf.Sqrt(R), 0.14f, 0.5f);
            for (int k = 0; k < K; k++)
            {
                float rBand = (BoundR(k, 0f) + BoundR(k + 1, 0f)) * 0.5f;
                float seg = Mathf.Max(0.35f, 0.55f * Mathf.Sqrt(R) * (1f + 0.3f * k));
                // For R=4 and k=0, seg is 1.1, so a band radius near 2.7 yields about 15 slabs
                // around the ring.
                int n2 = Mathf.Clamp(Mathf.RoundToInt(6.2831855f * rBand / seg), 6, 52);
                float step = 6.2831855f / n2;
                float o = Rnd(0f, 6.28f);
                float[] a1 = new float[n2 + 1];
                float[] a2 = new float[n2 + 1];
                for (int i = 0; i <= n2; i++)
                {
                    // Interior angles are jittered by ±40% of a step. The outer boundary angles a2
                    // shift another ±22%, so the radial seams are skewed.
                    float a = o + i * step + (i < n2 && i > 0 ? Rnd(-0.4f, 0.4f) * step : 0f);
                    a1[i] = a;
                    a2[i] = a + Rnd(-0.22f, 0.22f) * step;
                }
                // The last angle is forced to the first plus 2π so the final slab closes the ring
                // exactly.
                a1[n2] = a1[0] + 6.2831855f;
                a2[n2] = a2[0] + 6.2831855f;
                for (int i = 0; i < n2; i++)
                {
                    float aa = a1[i], ab = a1[i + 1], ba = a2[i], bb = a2[i + 1];
                    float r1a = BoundR(k, aa), r1b = BoundR(k, ab);
                    float r2a = BoundR(k + 1, ba), r2b = BoundR(k + 1, bb);
                    float h1, h2;
                    // Band 0 rises from ground level to the crest at 0.8–1.2 mf, and band 1 falls
                    // from the crest back down. For K=4, the boost is 0.67 at k=2 and 0.33 at k=3.
                    if (k == 0) { h1 = mf * Rnd(-0.08f, 0.06f); h2 = mf * Rnd(0.8f, 1.2f); }
                    else if (k == 1) { h1 = mf * Rnd(0.7f, 1.1f); h2 = mf * Rnd(0.12f, 0.4f); }
                    else
                    {
                        // The outer bands hug the ground.
                        float boost = 1f - (k - 1f) / (K - 1f);
                        h1 = mf * 0.2f * boost * Rnd(0.5f, 1.5f);
                        h2 = mf * Rnd(0f, 0.05f);
                    }
                    // Occasionally leave a slab out.
                    if (k > 0 && rng.NextDouble() < 0.06) continue;
                    // Occasional sharp anticline: top slab thrust up.
                    if (k <= 2 && rng.NextDouble() < 0.22) { h1 += mf * Rnd(0.15f, 0.45f); h2 += mf * Rnd(0.05f, 0.3f); }
                    // Points go along the inner boundary, then back along the outer one,
                    // optionally through a jittered midpoint, giving a 4- or 5-point loop.
                    var outline = new List<Vector3>();
                    outline.Add(Pt(aa, r1a, h1));
                    outline.Add(Pt(ab, r1b, h1 * Rnd(0.85f, 1.15f)));
                    outline.Add(Pt(bb, r2b, h2));
                    if (rng.NextDouble() < 0.6)
                    {
                        float am = (ba + bb) * 0.5f + Rnd(-0.15f, 0.15f) * step;
                        outline.Add(Pt(am, BoundR(k + 1, am) * Rnd(0.93f, 1.07f), h2 * Rnd(0.8f, 1.3f)));
                    }
                    outline.Add(Pt(ba, r2a, h2 * Rnd(0.85f, 1.15f)));
                    // Shrink the polygon toward the centroid in XZ so neighboring slabs
                    // leave crack gaps.
                    var cen = Vector3.zero;
                    foreach (var q in outline) cen += q;
                    cen /= outline.Count;
                    // The gap is clamped to 0.02..0.14. Points within 1.5 gaps of the centroid are
                    // not moved, so small slabs cannot turn inside out.
                    float gap = Mathf.Clamp(0.025f * Mathf.Sqrt(R) * Rnd(0.7f, 1.7f), 0.02f, 0.14f);
                    for (int q = 0; q < outline.Count; q++)
                    {
                        var d = outline[q] - cen; d.y = 0f;
                        float l = d.magnitude;
                        if (l > gap * 1.5f) outline[q] -= d / l * gap;
                    }
                    // Inner slabs sometimes fold over; the rest get a small tilt.
                    bool foldIn = k <= 1 && rng.NextDouble() < 0.14;
                    Vector3 pivot, ax; Quaternion rot;
                    if (foldIn)
                    {
                        // Index 2 and the last point are the two outer corners, so the slab hinges
                        // on its outer edge about a tangential axis, by 45–80°.
                        pivot = (outline[outline.Count - 1] + outline[2]) * 0.5f;
                        var rad = Vector3.Cross(Vector3.up, new Vector3(cen.x, 0f, cen.z));
                        ax = rad.normalized;
                        rot = Quaternion.AngleAxis(-Rnd(45f, 80f), ax);
                        for (int q = 0; q < outline.Count; q++)
                            outline[q] = pivot + rot * (outline[q] - pivot);
                    }
                    else
                    {
                        var rad = new Vector3(cen.x, 0f, cen.z);
                        var din = rad.normalized;
                        var axO = Vector3.Cross(Vector3.up, din);
                        // Non-folded slabs tilt up to ±11° about the radial direction and ±7°
                        // about the tangent, around their centroid.
                        rot = Quaternion.AngleAxis(Rnd(-11f, 11f), din) *
                              Quaternion.AngleAxis(Rnd(-7f, 7f), axO);
                        for (int q = 0; q < outline.Count; q++)
                            outline[q] = cen + rot * (outline[q] - cen);
                    }
                    float th = slabThick * Rnd(0.7f, 1.4f) * (k == 0 ? 1.1f : 0.85f);
                    int t0 = tri.Count;
                    // Folded slabs and band-0 slabs are offset along their normal. All other slabs
                    // get walls running down to the ground.
                    Slab(outline, th, k == 0 ? 0.85f : 1f, k == 0 ? dark : side, !foldIn && k > 0);
                    // The range t0..t1 covers this slab's triangles. The centre is the pre-tilt
                    // centroid.
                    pieces?.Add(new CraterUnion.Piece { t0 = t0, t1 = tri.Count, c = cen });
                }
            }

            // Loose rock fragments around the rim.
            int frag = Mathf.Clamp(Mathf.RoundToInt(4f + R * 2.6f), 4, 22);
            for (int k = 0; k < frag; k++)
            {
                float a = Rnd(0f, 6.28f);
                // Fragments land between just outside the hole and 15% past the rim, avoiding the
                // innermost 15% of that span.
                float rr = Mathf.Lerp(hole.At(a) * 1.05f, rOut * 1.15f, Rnd(0.15f, 1f));
                float sc = slabThick * Rnd(1.0f, 2.6f);
                float edge = Mathf.InverseLerp(hole.At(a), rOut, rr);
                // A tent function peaking at 30% across the rim. edge=0.3 gives the full height,
                // edge=0.8 gives 0.2, and from about 0.93 outward the height is zero.
                float ht = mf * Mathf.Clamp01(1f - Mathf.Abs(edge - 0.3f) * 1.6f) * Rnd(0.6f, 1.1f);
                var cbe = new Vector3(Mathf.Cos(a) * rr, ht + sc * 0.25f, Mathf.Sin(a) * rr);
                var q = Quaternion.Euler(Rnd(0f, 360f), Rnd(0f, 360f), Rnd(0f, 360f));
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign along x, y and z. Each corner gets its
                    // own extents, so the box comes out irregular.
                    corners[i] = cbe + q * Vector3.Scale(new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1),
                        new Vector3(Rnd(0.5f, 1f), Rnd(0.4f, 0.8f), Rnd(0.5f, 1f))) * sc * 0.5f;
                }
                int t0 = tri.Count;
                F(0, 2, 3, 1);
                F(4, 5, 7, 6);
                F(0, 4, 6, 2);
                F(1, 3, 7, 5);
                F(2, 6, 7, 3);
                F(0, 1, 5, 4);
                pieces?.Add(new CraterUnion.Piece { t0 = t0, t1 = tri.Count, c = cbe });

                void F(int a0, int a1, int a2, int a3)
                {
                    // Both windings are drawn anyway, so this normal only chooses the colour:
                    // faces tilted upward past 0.3 are sun-shaded, the rest use the side colour.
                    var nrm = Vector3.Cross(corners[a1] - corners[a0], corners[a3] - corners[a0]).normalized;
                    Poly(new List<Vector3> { corners[a0], corners[a1], corners[a2], corners[a3] },
                        nrm.y > 0.3f ? Shade(nrm, 0.9f) : side);
                }
            }

            var mesh = new Mesh { name = "JJK_nr_crater_rim" };
            // Above 65000 vertices, 16-bit indices would overflow, so 32-bit indices are used.
            if (v.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
