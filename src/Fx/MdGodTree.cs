/*
 * Builds and animates a one-off erupting tree from a single clock, `t`, which counts seconds since
 * the component first updated. `Grow` runs `Build` once. `Build` bakes three meshes under a foot,
 * trunk and crown chain of transforms, records the tendril start points, heaves the slabs and
 * fires a one-shot burst. From then on `Update` raises the foot and trunk, calls `Slam` and `Grip`
 * once each at fixed times, and after `Absorb` drives the shrink and both gulps until `End`.
 * `Grip` and `Absorb` both append to `tendrils`, and `Tendrils` rebuilds a single dynamic mesh
 * from that list every frame.
 */
using System.Collections.Generic;
using NR.Abilities;
using NR.Hero;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NR.Fx {
    // A tree that erupts out of the ground: roots fan out from its foot, a twisting trunk rises and a
    // crown of limbs spreads from its top, with heaved ground slabs, cracks and debris around it.
    // Tendrils grip the nearest hero; once `Absorb` is called, tendrils run from the tree into the
    // target, the trunk shrinks over two gulps and the tree removes itself. Only the first call counts.
    public class MdGodTree : MonoBehaviour {
        /// <summary>
        /// Serves two purposes: it is the number of seconds the foot takes to rise in Update, and
        /// it is the rush particles' minimum size in Absorb. Changing it changes both.
        /// </summary>
        public const float BurstTime = 0.04f;
        private const float Yb = 3.4f;      // tree-local Y where the trunk starts above the foot
        private const float Below = 1.6f;   // how far below the ground the foot strands start
        private const float BackY = 1.3f;   // height of the slam burst and the smallest slab reach

        /// <summary>
        /// Shared by every tree grown after it is set. Build reads it once into `TR`, raised to at
        /// least 0.5, so trees already standing keep their radius.
        /// </summary>
        public static float TrunkRadius = 1.7f;

        Transform foot, trunk, crown;   // crown sits on the trunk, the trunk on the foot
        Transform into;                 // the absorb target (null before)
        Transform slabs;
        HeroAvatar hero;
        Vector3 at, toHero;
        /// <summary>
        /// `H` is the clamped height and `TR` the trunk radius. `t` is Update's running clock, and
        /// `top` is the foot-local height where the trunk ends and the crown begins.
        /// </summary>
        float H, TR, t, top;

        /// <summary>
        /// `absorbAt` stays negative until Absorb runs, then holds the value of `t` at that call.
        /// Every `absorbAt &lt; 0f` test means the absorb has not begun.
        /// </summary>
        float absorbAt = -1f, absorbSecs = 1.6f;
        Mesh tendrilMesh;
        GameObject tendrilObj, rush;
        /// <summary>
        /// One-shot latches that make each timed action in Update happen once. `gone` makes Update
        /// return early after End.
        /// </summary>
        bool gone, slammed, gripped, gulp1, gulp2;

        private sealed class Tendril {
            public Transform from, to, to2;     // `to` null = the absorb target
            public Vector3 fromLocal;
            public float toMix;                 // a point between `to` and `to2`
            public Vector3 bend;
            /// <summary>
            /// All of these times are on the tree's clock `t`. A negative `tailAt` means the
            /// tendril never retracts, so grips stay in place until Absorb gives them a tail time.
            /// </summary>
            public float width, headAt, headDur, tailAt = -1f, tailDur = 1f;
            public bool green;                  // leaf-green side colour instead of bark
        }

        // Grips from the trunk to the hero's bones, and on absorb one from every start point to the
        // target, all in one mesh.
        readonly List<Tendril> tendrils = new List<Tendril>();
        /// <summary>
        /// Each entry is a point in some transform's local space, so it follows that transform as
        /// it rises, squashes and shrinks. Build adds 10 trunk points, 7 root points and 5 crown
        /// points, and Absorb turns every entry into a green tendril.
        /// </summary>
        readonly List<(Transform bone, Vector3 local)> starts = new List<(Transform bone, Vector3 local)>();

        // Creates the tree on the ground at `at`, its height clamped to 6..40.
        public static MdGodTree Grow(Vector3 at, float height) {
            // Layer 2 is Unity's built-in Ignore Raycast layer; the child transforms and the slab
            // host use it too.
            var root = new GameObject("JJK_md_god_tree") { layer = 2 };
            var tree = root.AddComponent<MdGodTree>();
            // The height is clamped before building: a request of 50 builds 40, and a request of 3
            // builds 6.
            tree.Build(MdK.Ground(at), Mathf.Clamp(height, 6f, 40f));
            return tree;
        }

        private static Transform Child(string name, Transform parent, Vector3 local) {
            var go = new GameObject(name) { layer = 2 };
            // Passing false keeps no world pose, so the local position set next is measured from
            // the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            return go.transform;
        }

        // The nearest active hero within `within`, measured horizontally.
        private static HeroAvatar Nearest(Vector3 at, float within) {
            // Compares squared horizontal distances. `b` starts at the squared limit and tightens
            // to each closer hero, so a hero exactly at `within` is excluded and the result is
            // null when none qualifies.
            HeroAvatar best = null; float b = within * within;
            foreach (var h in FindObjectsOfType<HeroAvatar>()) {
                if (!h || !h.gameObject.activeInHierarchy) continue;
                Vector3 d = h.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude >= b) continue;
                b = d.sqrMagnitude; best = h;
            }
            return best;
        }

        // --------------------------------------------------------------------------------

        private void Build(Vector3 p, float h) {
            at = p; H = h;
            TR = Mathf.Max(0.5f, TrunkRadius);   // trunk radius
            transform.position = at;
            // Only a hero within TR + 2.5 horizontally counts; with the default radius of 1.7 that
            // is 4.2.
            hero = Nearest(at, TR + 2.5f);
            // Horizontal direction toward the hero.
            if (hero) {
                Vector3 d = hero.transform.position - at; d.y = 0f;
                // `toHero` stays zero when there is no hero or the hero stands on the foot. That
                // zero makes `hasTo` false below, and the layout then falls back to full circles.
                toHero = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.zero;
            }

            // One System.Random, seeded from Unity's generator, feeds all of Build and is handed
            // on to Heave, so every layout draw comes from one stream.
            var rnd = new System.Random(Random.Range(0, int.MaxValue));
            foot = Child("foot", transform, Vector3.zero);
            trunk = Child("trunk", foot, new Vector3(0f, Yb, 0f));
            // `top` is never below 6.4. For example, h = 6 gives 6.4 and h = 20 gives 13.2.
            top = Mathf.Max(6.4f, h * 0.66f);

            float span = top + Below;
            float turn = R(0.75f, 1f) * Mathf.PI * 2f;       // the WHOLE trunk is one twisting strip
            float R(float a, float dv) { return a + (float)rnd.NextDouble() * (dv - a); }
            // `Twist` grows linearly with height: it is 0 at the strands' lowest point (-Below)
            // and equals `turn` at `top`, which is 0.75 to 1 full turn.
            float Twist(float id) { return turn * (id + Below) / span; }

            float b = BackY * (hero ? hero.Scale : 1f);
            bool hasTo = toHero != Vector3.zero;
            float d2 = hasTo ? Mathf.Atan2(toHero.z, toHero.x) : R(0f, 6.28f);
            // Since P(0, b) sits at angle a0 + Twist(b), strand 0 crosses angle d2 exactly at
            // height b. That puts it facing the hero at the height where Slam fires its burst.
            // Atan2(z, x) matches P's use of cos for x and sin for z.
            float a0 = d2 - Twist(b);

            // `ra*` set each strand's distance from the axis and `rr*` its tube radius, at the
            // base and at the top. The top values grow slightly with h.
            float raB = 0.58f * TR, raT = 0.27f * TR + 0.006f * h;
            float rrB = 0.42f * TR, rrT = 0.22f * TR + 0.004f * h;
            float Ra(float y) {
                // Below Yb the strands spread wider as y drops under 0.4. Above Yb they taper from
                // raB to raT along a 0.8 power of the height fraction.
                return y <= Yb ? raB * (1f + 0.3f * MdK.Smooth((0.4f - y) / 2f))
                     : Mathf.Lerp(raB, raT, Mathf.Pow((y - Yb) / (top - Yb), 0.8f));
            }
            float Rr(float y, int k) {
                if (y <= Yb) return rrB * (1f + 0.15f * MdK.Smooth((0.4f - y) / 2f));
                float v = (y - Yb) / (top - Yb);
                // Adds a ±7% ripple phased by strand index; the Clamp01(v*4) factor fades it in
                // over the first quarter of the trunk.
                return Mathf.Lerp(rrB, rrT, Mathf.Pow(v, 0.8f)) * (1f + 0.07f * Mathf.Sin(v * 11f + k) * Mathf.Clamp01(v * 4f));
            }
            Vector3 P(int kr, float kv) {
                // The five strands sit 72° apart, each turned further by Twist at its height.
                float ax = a0 + kr * Mathf.PI * 2f / 5f + Twist(kv);
                float rr = Ra(kv);
                return new Vector3(Mathf.Cos(ax) * rr, kv, Mathf.Sin(ax) * rr);
            }

            // Separate builders give separate meshes, one for the foot and one for the trunk, so
            // each follows its own transform's scale.
            var ground = new MdBuild(Craters.SunDir) { ambient = 0.58f, direct = 0.52f };
            var wood = new MdBuild(Craters.SunDir) { ambient = 0.58f, direct = 0.52f };
            var tops = new List<Vector3>();
            var curveCenter = new Vector3(0, Yb, 0);
            // Five twisting strands: each a foot tube from below the ground up to Yb, and a trunk
            // tube from Yb up to the top.
            for (var kr = 0; kr < 5; kr++) {
                // A per-iteration copy; a lambda capturing the `for` variable directly would see
                // its final value.
                int kk = kr;
                var pts = new List<Vector3>(); var rs = new List<float>();
                for (int ki = 0; ki <= 5; ki++) { var sy = Mathf.Lerp(-Below, Yb, ki / 5f); pts.Add(P(kr, sy)); rs.Add(Rr(sy, kr)); }
                ground.Tube(pts, rs, 9, (i, s) => BarkColor(i, s, kk), 0f, 0, true);
                // Trunk points are relative to `curveCenter` because the trunk transform sits at
                // (0, Yb, 0) under the foot. The lead point starts 0.5 below Yb, overlapping the
                // foot tube.
                var strip = new List<Vector3> { P(kr, Yb - 0.5f) - curveCenter };
                var rs2 = new List<float> { 0.97f * rrB };
                // Thirteen samples run from Yb to top; the first reuses the lead point's 0.97·rrB
                // radius.
                for (var ki = 0; ki <= 12; ki++) { float sy = Mathf.Lerp(Yb, top, ki / 12f); strip.Add(P(kr, sy) - curveCenter); rs2.Add(ki == 0 ? 0.97f * rrB : Rr(sy, kr)); }
                wood.Tube(strip, rs2, 9, (i, s) => BarkColor(i + 5, s, kk), 0f, 0, false);
                tops.Add(P(kr, top));
                // wave sources: mid-trunk
                starts.Add((trunk, P(kr, Mathf.Lerp(Yb, top, 0.35f)) - curveCenter));
                // Two start points per strand, at 35% and 70% of the trunk, give 10 in total.
                starts.Add((trunk, P(kr, Mathf.Lerp(Yb, top, 0.7f)) - curveCenter));
            }

            int nroot = 7;
            for (var kn = 0; kn < nroot; kn++) {
                // With a hero, the seven roots span angles from d2+68.6° to d2+291.4°, which
                // leaves an open wedge of about ±68.6° facing the hero. Without one they spread
                // evenly around the circle from a0, with jitter.
                float ax = hasTo ? d2 + Mathf.Deg2Rad * (50f + (kn + 0.5f) * 260f / nroot) + R(-0.1f, 0.1f) : a0 + kn * Mathf.PI * 2f / nroot + R(-0.2f, 0.2f);
                var dir = new Vector3(Mathf.Cos(ax), 0f, Mathf.Sin(ax));
                float reach = TR + h * R(0.17f, 0.27f);
                float ww = R(0.25f, 0.6f);
                var pts = new List<Vector3>(); var rs = new List<float>();
                for (var ki = 0; ki <= 10; ki++) {
                    float u = ki / 10f;
                    // Each root runs from 0.45·TR out to `reach` and drops from 1.15 to −1.3,
                    // below the ground. It arches by up to `ww` at its middle.
                    pts.Add(dir * Mathf.Lerp(0.45f * TR, reach, u) + Vector3.up * (Mathf.Lerp(1.15f, -1.3f, Mathf.Pow(u, 1.15f)) + ww * Mathf.Sin(u * Mathf.PI)));
                    // A sideways wiggle perpendicular to `dir`, growing toward the tip.
                    pts[ki] += Vector3.Cross(Vector3.up, dir) * Mathf.Sin(u * 3.5f + kn) * 0.35f * u;
                    // The radius tapers from 0.34·TR at the trunk to 0.07·TR at the tip.
                    rs.Add(TR * Mathf.Lerp(0.34f, 0.07f, u));
                }
                int kk = kn;
                ground.Tube(pts, rs, 7, (i, s) => BarkColor(i, s, kk), 0.1f, 0, true);
                // A wave source along the root
                starts.Add((foot, pts[5]));
            }

            // The crown: a dome swelling out of the top of the trunk, then ten limbs, each with two
            // twigs off its side.
            var cs = new List<Vector3>(); var cr = new List<float>();
            var swell = (raT + rrT) * 1.25f;
            for (var ki = 0; ki <= 6; ki++) {
                float u = ki / 6f;
                // The dome rises from just above `top` through 17% of h and is expressed in trunk
                // space.
                cs.Add(new Vector3(0, top + h * 0.01f + u * h * 0.17f, 0) - curveCenter);
                // The sine over 0.35 to 2.6 bulges out and narrows back; the last ring has radius
                // 0 to close the tip.
                cr.Add(ki == 6 ? 0f : swell * Mathf.Sin(Mathf.Lerp(0.35f, 2.6f, u)));
            }
            wood.Tube(cs, cr, 8, (i, s) => i >= 4 ? NrK.Hex("E7C9C4") : (s % 2 == 0 ? MdTones.PaleLight : MdTones.Pale), 0f, 0, true);

            // The crown sits at `top` minus Yb in trunk space, which is `top` in foot space.
            crown = Child("crown", trunk, new Vector3(0, top - Yb, 0));
            var branches = new MdBuild(Craters.SunDir) { ambient = 0.58f, direct = 0.52f };
            int nb = 10;
            for (var ki = 0; ki < nb; ki++) {
                float ax = a0 + ki * Mathf.PI * 2f / nb + R(-0.2f, 0.2f);
                var story = new Vector3(Mathf.Cos(ax), 0f, Mathf.Sin(ax));
                // Strand tops converted to crown space. With 10 limbs and 5 tops, each strand top
                // hosts two limbs.
                Vector3 o = tops[ki % tops.Count] - Vector3.up * top;
                float len = h * R(0.30f, 0.46f);
                float br = rrT * 1.10f;
                var pts = new List<Vector3>(); var rs = new List<float>();
                for (var kj = 0; kj <= 8; kj++) {
                    float u = kj / 8f;
                    // Each limb leans outward along `story` while rising. Its radius shrinks to 0
                    // at kj = 8.
                    pts.Add(o + story * len * Mathf.Sin(u * 1.3f) * 0.9f + Vector3.up * len * (u * 0.7f + 0.22f * u * u));
                    rs.Add(kj == 8 ? 0f : br * (1f - 0.8f * u));
                }
                int kk = ki;
                branches.Tube(pts, rs, 6, (i, s) => BarkColor(i, s, kk), 0.1f, 0, true);
                for (var k = 0; k < 2; k++) {
                    // Twigs branch off at samples 2 and 4.
                    Vector3 tip = pts[2 + k * 2];
                    Vector3 dir = (story + Vector3.Cross(Vector3.up, story) * R(-0.9f, 0.9f) + Vector3.up * R(0.4f, 0.9f)).normalized;
                    branches.Tube(new List<Vector3> { tip, tip + dir * len * 0.22f, tip + dir * len * 0.42f + Vector3.up * 0.4f },
                        new List<float> { br * 0.45f, br * 0.28f, 0f }, 5, (i, s) => BarkColor(i, s, kk), 0f, 0, true);
                }
                // Only even limbs get a start point, which adds 5.
                if (ki % 2 == 0) starts.Add((crown, pts[4]));
            }

            var meshG = ground.Make("god_tree_foot");
            MdK.Own(MdK.Obj("wood", foot, meshG, MdMat.Baked(false), true), meshG);
            var meshT = wood.Make("god_tree");
            MdK.Own(MdK.Obj("wood", trunk, meshT, MdMat.Baked(false), true), meshT);
            var meshC = branches.Make("god_tree_crown");
            MdK.Own(MdK.Obj("branches", crown, meshC, MdMat.Baked(false), true), meshC);
            for (var ki = 0; ki < starts.Count; ki++)
                if (!starts[ki].bone) starts[ki] = (trunk, starts[ki].local);

            // --- put it up ---
            crown.localScale = new Vector3(0.25f, 0.55f, 0.25f);
            // Starts at a y scale of 0.12, the same value Update's `trv` begins from.
            trunk.localScale = new Vector3(1f, 0.12f, 1f);    // the trunk starts squashed; only the roots show now
            // The foot starts 5.6 below ground, the same offset Update starts the rise from.
            foot.localPosition = Vector3.down * 5.6f;
            // With a hero, the slabs cover the same 260° arc as the roots, in 9 pieces. Otherwise
            // they make a full ring of 11.
            Heave(hasTo ? d2 + Mathf.Deg2Rad * 50f : 0f, hasTo ? Mathf.Deg2Rad * 260f : Mathf.PI * 2f, hasTo ? 9 : 11, rnd);

            // --- the EXPLOSION: a one-shot burst, nothing loops ---
            NrCrater.CrackFan(at, Vector3.up, hasTo ? -toHero : new Vector3(0f, 0f, 1f), hasTo ? 125f : 180f, TR + 1.2f, 5.5f, 7, 14f);
            // A separate root holds all burst effects so one lifetime, 2.5 passed to NrK.Go,
            // covers them.
            var rz = NrK.Root("god_tree_burst", at, Quaternion.identity);
            var rt = rz.transform;
            var wc = new NrTone {
                core = NrK.Hex("F6EEDA"),
                body = NrTones.DustPale,
                dark = NrK.Hex("9E9070"),
                glow = 1f,
            };
            MdK.GroundRing(rt, Vector3.up * 0.05f, 16f, 0.34f, wc, 1.2f);
            MdK.Dust(rt, Vector3.zero, TR * 1.2f, 10f, 18, 0.5f, 0.9f);
            new NrP(rt, "splinters").Life(0.8f, 1.4f).Speed(7f, 16f).Size(0.14f, 0.34f)
                .Burst(30, 0f).Cone(42f, TR, true).Rot3D().Gravity(2f)
                .Mesh(NrMat.Earth(MdTones.PaleLight, 0.35f), new[] { NrMesh.Shard })
                .SizeOver(NrCurves.C(0f, 1f, 0.7f, 1f, 1f, 0f)).Spin3D(500f).Collide(0.3f, 0.5f, 0f);
            // The chip colour is taken 45% of the way from the sampled ground colour toward rock,
            // with alpha forced to opaque.
            var chipColor = Color.Lerp(GroundColor.Sample(at, Vector3.up, 3f), NrTones.Rock, 0.45f);
            chipColor.a = 1f;
            new NrP(rt, "chips").Life(1.2f, 1.9f).Speed(6f, 13f).Size(0.10f, 0.26f)
                .Burst(26, 0f).Cone(48f, TR, true).Rot3D().Gravity(2.5f)
                .Mesh(NrMat.Earth(chipColor, 0.4f), NrMesh.Rocks).Spin3D(300f)
                .SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f, 0f);
            NrK.Shake(at, 16f);

            NrK.Go(rz, 2.5f);
        }

        // Ground slabs heaved up in a ring around the trunk over the given arc; they sink away later.
        private void Heave(float from, float arc, int n, System.Random rnd) {
            float R(float a, float v) { return a + (float)rnd.NextDouble() * (v - a); }
            Vector3 Pt(float a, float rr) { return new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr); }

            var host = new GameObject("JJK_md_god_tree_slabs");
            host.layer = 2;
            host.transform.position = at;
            var gc = GroundColor.Sample(at, Vector3.up, TR + 2f);
            var mf = Color.Lerp(gc, NrTones.Rock, 0.5f);
            mf *= 0.75f;
            mf.a = 1f;

            var b = new MdBuild(Craters.SunDir) { ambient = 0.55f, direct = 0.55f };
            // Each slab gets an equal share of the arc with 0.03–0.08 rad trimmed from both ends.
            // For example, 260° over 9 slabs is about 28.9° each, minus the gaps.
            float seg = arc / n;
            for (var k = 0; k < n; k++) {
                float f1 = from + k * seg + R(0.03f, 0.08f);
                float f2 = from + (k + 1) * seg - R(0.03f, 0.08f);
                // The inner edge sits just outside the trunk, and the outer edge reaches 1.3 to
                // 2.4 beyond TR.
                float r1 = TR * 1.02f, r2 = TR + R(BackY, 2.4f);
                float heaveDir = R(18f, 38f);
                float mid = (f1 + f2) * 0.5f;
                var ax = Vector3.Cross(Vector3.up, Pt(mid, 1f)).normalized;
                var slabOrigin = Pt(mid, r2);
                // Each slab tilts 18–38° about the horizontal tangent through its outer-edge
                // midpoint, so the outer edge stays in place while the inner edge swings.
                var rot = Quaternion.AngleAxis(-heaveDir, ax);
                var corners = new List<Vector3> { Pt(f1, r1), Pt(f2, r1), Pt(f2, r2), Pt(f1, r2) };
                for (var i = 0; i < corners.Count; i++)
                    corners[i] = slabOrigin + rot * (corners[i] - slabOrigin) + Vector3.up * 0.02f;
                // Reversing the corners flips their winding order before Slab uses them.
                corners.Reverse();
                b.Slab(corners, Vector3.down * R(0.18f, 0.28f), gc, mf, 0);
            }
            var mesh = b.Make("god_tree_slabs");
            MdK.Own(MdK.Obj("slabs", host.transform, mesh, MdMat.Baked(true), true), mesh);
            // The host starts flattened to 0.05 in y; Update pops it up during the first 0.6 s.
            host.transform.localScale = new Vector3(1f, 0.05f, 1f);
            host.AddComponent<Craters.SinkAway>().life = 10f;
            slabs = host.transform;
        }

        // Starts the absorb: the grips retract, tendrils from every start point run to the target,
        // and the tree closes up over `seconds`.
        public void Absorb(Transform into, float seconds) {
            if (absorbAt >= 0f) return;          // only the first call counts
            this.into = into;
            // Stamps the tree's clock, not real time, because every tendril time is compared
            // against `t`.
            absorbAt = t;
            absorbSecs = Mathf.Max(0.4f, seconds);
            float sc = absorbSecs;
            // Existing grips retract from halfway through the absorb over 35% of it. With 1.6 s, a
            // grip's tail runs from +0.8 s to +1.36 s.
            foreach (var r in tendrils) { r.tailAt = absorbAt + 0.5f * sc; r.tailDur = 0.35f * sc; }
            foreach (var ws in starts) {
                // A lag of 0–18% staggers the heads. With 1.6 s and lag 0.1, the head grows from
                // +0.16 s to +0.672 s, and the tail retracts from +0.752 s to +1.552 s, just
                // before End at +1.6 s.
                float lag = Random.Range(0f, 0.18f);
                tendrils.Add(new Tendril {
                    from = ws.bone, fromLocal = ws.local, green = true,
                    width = H * Random.Range(0.011f, 0.016f),
                    bend = Random.insideUnitSphere * H * 0.05f + Vector3.up * H * Random.Range(0.03f, 0.08f),
                    headAt = absorbAt + lag * sc, headDur = 0.32f * sc,
                    tailAt = absorbAt + (0.42f + lag * 0.5f) * sc, tailDur = 0.5f * sc,
                });
            }
            // The safety-net call passes null; then there is no rush, and green tendrils end at
            // BackPoint above the foot.
            if (into) {
                var life = MdTones.Life;
                rush = NrK.Root("god_rush", into.position, Quaternion.identity);
                rush.AddComponent<NrFollow>().target = into;
                new NrP(rush.transform, "rush").Local().Duration(absorbSecs).Rate(60f).Life(0.2975f, 0.35f)
                    .Speed(-4.571429f, -3.657143f).Size(BurstTime, 0.07f).Sphere(1.6f, 0f)
                    .Stretch(NrMat.Cut(NrTex.Dot, 0.30f, 2.2f, true), 8f, 0f)
                    .Color(life.core, life.body).SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f));
                NrK.Go(rush, absorbSecs + 0.6f);
            }
        }

        /// <summary>
        /// A negative `i` always gives the dark tone. Otherwise every fourth value of s + k is
        /// dark, and the rest alternate light and mid by the parity of k.
        /// </summary>
        internal static Color BarkColor(int i, int s, int k) {
            if (i < 0) return MdTones.PaleDark;
            if ((s + k) % 4 == 0) return MdTones.PaleDark;
            return k % 2 != 0 ? MdTones.PaleLight : MdTones.Pale;
        }

        private void Grip() {
            // The latch is set before the early return so a failed grip is not retried every
            // frame.
            gripped = true;
            if (!hero || hero.B == null) return;
            float s = hero.Scale;
            // `a` and `b` index `hero.B`, and `mix` blends between them when b ≥ 0. `turn` rotates
            // the anchor around the trunk, `dy` raises it, and `w` is scaled by the hero's Scale.
            void G2(int a, int b, float mix, float turn, float dy, float w) {
                var ha = hero.B[a];
                var hb = b >= 0 ? hero.B[b] : null;
                if (!ha) return;
                Vector3 hp = hb ? Vector3.Lerp(ha.position, hb.position, mix) : ha.position;
                Vector3 hv = hp - at; hv.y = 0f;
                // Skipped when the target point is straight above the foot, since no horizontal
                // direction exists.
                if (hv.sqrMagnitude < 0.0001f) return;
                Vector3 dir = Quaternion.AngleAxis(turn, Vector3.up) * hv.normalized;
                // The anchor lies on the trunk surface at 0.93·TR, turned `turn` degrees from the
                // direction of the target, at the target's height plus `dy`.
                Vector3 wrap = at + dir * TR * 0.93f + Vector3.up * (hp.y - at.y + dy);
                Vector3 mid = (wrap + hp) * 0.5f - at; mid.y = 0f;
                tendrils.Add(new Tendril {
                    from = foot, fromLocal = foot.InverseTransformPoint(wrap),    // a spot on the trunk's surface
                    to = ha, to2 = hb, toMix = mix,
                    bend = mid.normalized * 0.28f * s + Vector3.up * 0.12f * s,
                    width = w * s,
                    headAt = t + Random.Range(0f, 0.05f), headDur = 0.22f,
                });
            }
            // Eight grips in mirrored pairs: opposite `turn` signs wrap from both sides of each
            // target.
            G2(5, 6, 0.5f, 22f, 0.10f, 0.075f); G2(5, 6, 0.5f, -18f, -0.20f, 0.060f);
            G2(8, 9, 0.5f, -22f, 0.10f, 0.075f); G2(8, 9, 0.5f, 18f, -0.20f, 0.060f);
            G2(4, 5, 0.6f, 26f, 0.25f, 0.070f); G2(7, 8, 0.6f, -26f, 0.25f, 0.070f);
            G2(0, -1, 0f, 34f, -0.45f, 0.090f); G2(0, -1, 0f, -34f, -0.45f, 0.090f);
        }

        void Slam() {
            slammed = true;
            // With no hero direction, the latch is still set but no burst fires.
            if (toHero == Vector3.zero) return;
            float sc = hero ? hero.Scale : 1f;
            // This trunk-surface point facing the hero at height BackY·scale is where strand 0 was
            // aligned in Build.
            var bl = at + toHero * TR + Vector3.up * BackY * sc;
            var burst = NrK.Root("god_tree_slam", bl, Quaternion.LookRotation(toHero));
            var bt = burst.transform;
            new NrP(bt, "bark").Life(0.45f, 0.8f).Speed(4f, 9f).Size(0.06f, 0.16f)
                .Burst(16, 0f).Cone(70f, 0.35f, false).Rot3D().Gravity(2f)
                .Mesh(NrMat.Earth(MdTones.PaleLight, 0.35f), new[] { NrMesh.Shard })
                .SizeOver(NrCurves.Hold).Spin3D(600f);
            MdK.Dust(bt, Vector3.zero, 0.3f, 3.5f, 8, 0.32f, 0.6f);
            NrK.Go(burst, 1.2f);
        }

        // The absorb's two gulps: each steps the trunk down and swells the tendrils.
        float Gulp(float k, float c) { return MdK.Smooth((k - c + 0.02f) / 0.08f); }
        /// <summary>
        /// A half sine over [0, w], 0 outside it and peaking at 1 when x = w/2. For example,
        /// Bump(ka − 0.48, 0.1) peaks at ka = 0.53.
        /// </summary>
        static float Bump(float x, float w) { return x < 0f || x > w ? 0f : Mathf.Sin(x / w * Mathf.PI); }

        private void Update() {
            t += Time.deltaTime;
            if (gone) return;
            // Outside battle, the tree removes itself after 1 s without End's ripple.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
            // The foot rises from 5.6 below ground along EaseOut of t / BurstTime.
            foot.localPosition = Vector3.down * 5.6f * (1f - MdK.EaseOut(t / BurstTime));
            // The trunk pops up over 0.9 s, with a slight sway
            float trv = Mathf.Lerp(0.12f, 1f, MdK.Pop(t / 0.9f, 1.04f));
            // The slab host pops up during the first 0.6 s, never flatter than 0.05.
            if (slabs && t < 0.6f) slabs.localScale = new Vector3(1f, Mathf.Max(0.05f, MdK.Pop(t / 0.16f, 1.2f)), 1f);
            if (!slammed && t >= 0.03f) Slam();
            // Grip fires at 0.09 s, but is skipped if Absorb already ran before then.
            if (!gripped && t >= 0.09f && absorbAt < 0f) Grip();
            if (absorbAt < 0f && t > 20f) Absorb(null, 1.6f);   // safety net

            float toll = 0f, shrink = 0f, swell = 1f;
            if (absorbAt >= 0f) {
                float ka = (t - absorbAt) / absorbSecs;
                // The weights 0.5 + 0.25 + 0.25 add up to 1, so `toll` reaches 1 and `scv` reaches
                // 0 when all three terms reach 1. Each Gulp term ramps in starting 0.02 before its
                // mark.
                toll = 0.5f * MdK.Smooth((ka - 0.25f) / 0.6f) + 0.25f * Gulp(ka, 0.5f) + 0.25f * Gulp(ka, 0.875f);
                // The final 10% of the absorb sinks the foot.
                shrink = MdK.EaseIn((ka - 0.9f) / 0.1f);
                // The swell bumps peak at ka = 0.53 and 0.905, widening green tendrils up to
                // 1.55×.
                swell = 1f + 0.55f * (Bump(ka - 0.48f, 0.1f) + Bump(ka - 0.855f, 0.1f));
                if (!gulp1 && ka >= 0.50f) { gulp1 = true; GulpFx(); }
                if (!gulp2 && ka >= 0.875f) { gulp2 = true; GulpFx(); }
                // Returns right after End so nothing is scaled on an object being destroyed.
                if (ka >= 1f) { End(); return; }
            }
            float scv = 1f - toll;
            // As `scv` falls from 1 to 0, the trunk narrows to half width and flattens. Its y
            // scale never goes below 0.01.
            trunk.localScale = new Vector3(Mathf.Lerp(0.5f, 1f, scv), Mathf.Max(0.01f, trv * scv), Mathf.Lerp(0.5f, 1f, scv));
            // Sways by at most ±0.8° about x and z.
            trunk.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 0.8f, 0f, Mathf.Cos(t * 0.5f) * 0.8f);
            if (shrink > 0f) {
                // Once `shrink` starts, this overrides the rise set at the top of Update; the foot
                // sinks up to 5 and narrows to 35%.
                foot.localPosition = Vector3.down * 5f * shrink;           // the foot sinks and narrows
                foot.localScale = new Vector3(Mathf.Lerp(1f, 0.35f, shrink), 1f, Mathf.Lerp(1f, 0.35f, shrink));
            }
            // The crown unfurls from 0.25 s over 0.8 s.
            float craft = MdK.Pop((t - 0.25f) / 0.8f, 1.06f);
            // Raising `scv` to the 0.7 power makes the crown lag the trunk: at scv = 0.5 the crown
            // is still at about 0.62.
            float gone2 = Mathf.Pow(scv, 0.7f);
            crown.localScale = new Vector3(Mathf.Lerp(0.25f, 1f, craft), Mathf.Lerp(0.55f, 1f, craft), Mathf.Lerp(0.25f, 1f, craft)) * Mathf.Max(0.001f, gone2);
            // The tendril mesh is rebuilt every frame from the current times.
            Tendrils(swell);
        }

        Vector3 BackPoint() {
            if (!into) return at + new Vector3(0f, 1.2f, 0f);   // above the foot when there is no target
            // Offsets the point 0.12·scale from the target toward the tree, measured horizontally.
            // If the tree stands exactly at the target, the offset is zero.
            Vector3 hv = at - into.position; hv.y = 0f;
            return into.position + (hv.sqrMagnitude > 0.0001f ? hv.normalized : Vector3.zero) * 0.12f * (hero ? hero.Scale : 1f);
        }

        void GulpFx() {
            // Only plays when there is a target.
            if (!into) return;
            var g = NrK.Root("god_gulp", BackPoint(), Quaternion.identity);
            MdK.Ripples(g.transform, Vector3.zero, MdTones.Life, 1, 0.30f, 2.4f, 0.28f, 0f, 1.5f);
            new NrP(g.transform, "in").Life(0.18f, 0.22f).Speed(-9f, -7f).Size(0.05f, 0.09f)
                .Burst(18, 0f).Sphere(1.6f, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.30f, 2.2f, true), 6f, 0f)
                .Color(MdTones.Life.core, MdTones.Life.body).SizeOver(NrCurves.Hold);
            NrK.Go(g, 0.6f);
        }

        // Every tendril runs a Bezier from its start to its end: the head grows toward the end as it
        // arrives, and once it retracts the tail drops away from the start.
        void Tendrils(float swell) {
            // A fresh builder each frame; its vertices are world positions.
            var m = new MdBuild(Craters.SunDir) { ambient = 0.6f, direct = 0.5f };
            const int seg = 12;
            Vector3 back = BackPoint();
            bool any = false;
            foreach (var r in tendrils) {
                // `rise` and `trail` each ease from 0 to 1, so only the part of the curve between
                // them is drawn. Tendrils with under 1% of the curve showing are skipped.
                float rise = MdK.EaseOut((t - r.headAt) / r.headDur);
                float trail = r.tailAt >= 0f ? MdK.EaseIn((t - r.tailAt) / r.tailDur) : 0f;
                if (rise - trail < 0.01f) continue;
                // Without a transform, the start is taken relative to the foot position `at`.
                var from = r.from ? r.from.TransformPoint(r.fromLocal) : at + r.fromLocal;
                // A null `to` means the absorb target, reached through BackPoint; with `to2` set,
                // the end blends between two transforms.
                var to = r.to ? (r.to2 ? Vector3.Lerp(r.to.position, r.to2.position, r.toMix) : r.to.position) : back;
                // Offsetting the midpoint by `bend` makes it the control point of the quadratic
                // curve.
                var mid = (from + to) * 0.5f + r.bend;
                var pos = new List<Vector3>(); var rad = new List<float>();
                for (var i = 0; i <= seg; i++) {
                    // The samples spread over the visible parameter range only, so the head and
                    // tail move along a fixed curve.
                    float u = Mathf.Lerp(trail, rise, i / (float)seg);
                    pos.Add(MdK.Bezier(from, mid, to, u));
                    // Width tapers to 45% along the curve, and only green tendrils swell.
                    float w = r.width * (r.green ? swell : 1f) * Mathf.Lerp(1f, 0.45f, u);
                    // The last ring is 40% wide, narrowing the tip.
                    rad.Add(i == seg ? w * 0.4f : w);
                }
                bool green = r.green;
                m.Tube(pos, rad, 5, (i, s) => green
                    ? (s % 2 == 0 ? MdTones.PaleDark : NrK.Hex("8FC07E"))
                    : (s % 2 == 0 ? MdTones.BarkDark : MdTones.Bark), 0.25f, 0, false);
                any = true;
            }
            // When nothing is visible, the object is hidden and the mesh is kept for reuse.
            if (!any) { if (tendrilObj) tendrilObj.SetActive(false); return; }
            // Created on the first frame with something to draw. It is marked dynamic because it
            // is rewritten every frame.
            if (!tendrilMesh) {
                tendrilMesh = new Mesh { name = "JJK_mdfx_tendrils" };
                tendrilMesh.MarkDynamic();
                tendrilObj = MdK.Obj("JJK_md_god_tendrils", null, tendrilMesh, MdMat.Baked(false), false);
                MdK.Own(tendrilObj, tendrilMesh);
            }
            tendrilObj.SetActive(true);
            // Cleared first so the new vertex count never conflicts with the old triangle indices.
            tendrilMesh.Clear();
            tendrilMesh.SetVertices(m.v);
            tendrilMesh.SetColors(m.c);
            // All tendrils share submesh 0.
            tendrilMesh.SetTriangles(m.t[0], 0);
            tendrilMesh.RecalculateNormals();
            tendrilMesh.RecalculateBounds();
        }

        void End() {
            // Setting `gone` stops later Updates from touching the transforms.
            gone = true;
            if (into) {
                var g = NrK.Root("god_in", BackPoint(), Quaternion.identity);
                MdK.Ripples(g.transform, Vector3.zero, MdTones.Life, 2, 0.2f, 2.2f, 0.30f, 0.08f, 1.5f);
                NrK.Go(g, 0.7f);
            }
            // The tendril object has no parent, so it must be destroyed on its own.
            if (tendrilObj) Destroy(tendrilObj);
            Destroy(gameObject);
        }

        void OnDestroy() {
            // Also covers the battle-end path, which destroys the tree without calling End. Like
            // the tendril object, `rush` is a separate root object.
            if (tendrilObj) Destroy(tendrilObj);
            if (rush) Destroy(rush);
        }
    }
}
