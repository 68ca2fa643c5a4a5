/*
 * Builds short-lived visual effects. Most public methods create a root object at a position and
 * attach named particle layers, each built by one chain of NrP calls. Their sizes, speeds and
 * counts scale with a size or power factor that is first clamped to a minimum or a range. Many
 * methods then call NrK.Shake and pass the root and a time in seconds to NrK.Go. GroundRing,
 * DustRing, Pebbles and Bubbles are reused layer groups. Other methods configure a component
 * (NrFollow, NrLaunchTrail, NrRoarWave, NrArc, NrDome, NrKunaiWatch) by setting its fields right
 * after AddComponent.
 */
using System;
using System.Linq;
using UnityEngine;
namespace NR.Fx
{
    public static class NrFx
    {
        /// <summary>
        /// Poof compares its sfx argument against CloneIn and CloneOut to choose a separate
        /// playback path for these two keys.
        /// </summary>
        public const string CloneIn = "nr_user_clone_appear";
        public const string CloneOut = "nr_user_clone_vanish";
        public const string CloneCall = "nr_user_clone_call";
        public const float CallPoof = 2.86f;
        /// <summary>
        /// These three static readonly colours are parsed once, when the class initialises, and are
        /// read only by DustTone.
        /// </summary>
        static readonly Color DustCore = NrK.Hex("F4ECD6"), DustBody = NrK.Hex("CDBF98"), DustDark = NrK.Hex("857858");
        /// <summary>
        /// Each read builds a new NrTone with glow 1 from the dust colours; HeavyLand passes it to
        /// GroundRing.
        /// </summary>
        static NrTone DustTone => new NrTone { core = DustCore, body = DustBody, dark = DustDark, glow = 1f };
        public static GameObject Poof(Vector3 pos, float size = 1f, string sfx = "nr_poof")
        {
            // Any size below 0.2 becomes 0.2, so 0 or a negative size still gives a visible poof;
            // for size 0.1, s = 0.2, cloud speeds run 0.28 to 0.72 and the emit sphere radius is
            // 0.068.
            float s = Mathf.Max(0.2f, size);
            GameObject root = NrK.Root("poof", pos);
            Transform tr = root.transform;
            new NrP(tr, "star").Life(0.075f).Size(2.2f * s).Burst(1).Point().Roll().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f)).Color(Color.white);
            // The cloud, shade and wisps bursts (16, 9 and 8 particles) all use the Blobs mesh;
            // only the cloud layer gets an upward force.
            new NrP(tr, "cloud").Life(0.5f, 0.8f).Speed(1.4f * s, 3.6f * s).Size(0.6f * s, 1f * s).Burst(16, 0.035f).Sphere((0.34f) * s)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Poof).Drag(0.26f).Force(Vector3.up * 0.8f).Spin3D(40);
            new NrP(tr, "shade").Life(0.45f, 0.7f).Speed(1.8f * s, 4f * s).Size(0.45f * s, 0.8f * s).Burst(9, 0.05f).Sphere((0.3f) * s)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs).SizeOver(NrCurves.Poof).Drag(0.28f).Spin3D(40);
            new NrP(tr, "wisps").Life(0.28f, 0.5f).Speed(5f * s, 8f * s).Size(0.18f * s, 0.34f * s).Burst(8, 0.035f).Sphere((0.3f) * s)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Shrink).Drag(0.22f);
            // For a clone key, the key itself is played if Sfx.Has finds it, with 0.9f, a fixed 1f
            // in place of the random 0.96 to 1.12 value, and 0.3f as the last argument. Otherwise
            // it falls back to "nr_poof" with the ordinary arguments.
            if (sfx == CloneIn || sfx == CloneOut)
            {
                if (Sfx.Has(sfx)) Sfx.Play(sfx, pos, 0.9f, 1f, 6f, 160f, false, null, 0.75f, 0.3f);
                else Sfx.Play("nr_poof", pos, 0.7f, UnityEngine.Random.Range(0.96f, 1.12f), 6f, 160f, false, null, 0.75f, 0.06f);
            }
            else if (sfx != null) Sfx.Play(sfx, pos, 0.7f, UnityEngine.Random.Range(0.96f, 1.12f), 6f, 160f, false, null, 0.75f, 0.06f);
            return NrK.Go(root, 1.2f);
        }
        public static GameObject ChakraFlare(Transform root, bool red, float size = 1f)
        {
            // The implicit bool of UnityEngine.Object is false for a destroyed transform too, so
            // in that case the method returns null before creating anything.
            if (!root) return null;
            // Red also swaps the last colour step of the tongues from tone.dark to Ember.
            NrTone tone = red ? NrTones.Red : NrTones.Blue;
            float s = Mathf.Max(0.3f, size);
            GameObject go = NrK.Root("flare", root.position);
            // The flare spawns at root.position and gets an NrFollow whose target is the same
            // transform.
            go.AddComponent<NrFollow>().target = root;
            Transform tr = go.transform;
            new NrP(tr, "tongues").Life(0.35f, 0.7f).Speed(1.2f * s, 3.5f * s).Size(0.3f * s, 0.56f * s).Burst(28).Sphere(0.5f * s)
                .At(Vector3.up * 0.8f * s).Rot3D().Mesh(NrMat.Flat(1.45f), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.2f, tone.body), (0.72f, red ? NrTones.Ember : tone.dark))
                .SizeOver(NrCurves.C(0f, 0.3f, 0.1f, 1f, 1f, 0f)).Force(Vector3.up * 7f).Drag(0.12f).Spin3D(140f);
            new NrP(tr, "streams").Life(0.6f, 0.95f).Speed(3f * s, 6f * s).Size(0.22f * s, 0.36f * s).Burst(12).Cone(30f, 0.45f * s, true)
                .At(Vector3.up * 0.15f).Color(tone.body, tone.dark).Orbit(0f, 5f).Noise(1f, 0.4f, scroll: 0.5f).Drag(0.12f, limit: 0.5f).TrailsOnly()
                .Trail(0.4f, NrCurves.Stroke, NrMat.Flat(1.45f, twoSided: true), minDist: 0.1f);
            // Twelve bubbles, centred 0.9s above the root. With s = 1, speeds run 0.45 to 1.5,
            // because Bubbles uses 0.3 times the given speed as its lower bound.
            Bubbles(tr, tone, 12, 0.7f * s, Vector3.up * 0.9f * s, 0.06f * s, 0.15f * s, 1.5f * s);
            new NrP(tr, "shell").Life(0.32f).Size(2.6f * s).Burst(1).Point().At(Vector3.up * 0.9f * s).Color(tone.body)
                .Mesh(NrMat.Erode(1.25f), NrMesh.Sphere).SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            NrK.Shake(root.position, 3f * s);
            return NrK.Go(go, 1.4f);
        }
        public static GameObject RasenganHit(Vector3 pos, Vector3 dir, float size, bool red)
        {
            NrTone tone = red ? NrTones.Red : NrTones.Blue;
            float s = Mathf.Max(0.3f, size);
            // A near-zero dir falls back to forward, so Normalize and LookRotation always get a
            // usable direction.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            // wall is true when dir lies within about 53 degrees of straight down. For (0,-1,0)
            // the dot product is 1; for a 45-degree downward dir it is about 0.707; for any
            // horizontal dir it is 0, so wall is false.
            bool wall = Vector3.Dot(dir, Vector3.down) > 0.6f;
            // When dir is nearly vertical (|y| > 0.95), forward replaces up as the up hint,
            // because LookRotation is degenerate when the look direction and the up hint are
            // parallel.
            GameObject root = NrK.Root("rasengan_hit", pos, Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up));
            Transform tr = root.transform;
            // dur is the emission length of the spiral, ring and sparks layers, and also the Delay
            // of the burst layers, so the burst follows the emission phase. The puffs start
            // earlier, at dur * 0.8 = 0.24.
            float dur = 0.3f;
            new NrP(tr, "star").Life(0.09f).Size(3.2f * s).Burst(1).Point().Roll().Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3f)).Color(tone.core);
            new NrP(tr, "core").Life(0.16f).Size(1.1f * s).Burst(1).Point().Rot3D().Mesh(NrMat.Flat(2.8f), NrMesh.Ball).Color(tone.core)
                .SizeOver(NrCurves.C(0f, 1f, 0.5f, 0.85f, 1f, 0f));
            new NrP(tr, "spiral").Duration(dur).Rate(34).Life(0.18f, 0.22f).Size(1f * s, 1.3f * s).Point()
                .LocalAlign().Mesh(NrMat.Flat(1.9f), NrMesh.Spiral).Steps((0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark))
                .SizeOver(NrCurves.C(0f, 0.45f, 0.4f, 1f, 1f, 1.25f)).Roll().SpinZ(1500f);
            new NrP(tr, "ring").Duration(dur).Rate(16).Life(0.16f).Size(0.9f * s).Point().LocalAlign().At(Vector3.zero, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.8f), NrMesh.Ring).Steps((0f, tone.core), (0.35f, tone.body)).SizeOver(NrCurves.C(0f, 0.6f, 1f, 1.8f));
            // Spark rate grows with the square root of s: s = 4 gives 220 per second, not 440.
            new NrP(tr, "sparks").Duration(dur).Rate(110f * Mathf.Sqrt(s)).Life(0.16f, 0.32f).Speed(8f * s, 16f * s).Size(0.05f * s, 0.09f * s)
                .Circle(0.28f * s, 0f, false, 360f).Orbit(0f, 0f, 14f, 0f).Gravity(0.6f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, tone.glow)).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Shrink).Drag(0.2f).Trail(0.3f, NrCurves.Taper, NrMat.Flat(tone.glow * 0.85f), minDist: 0.1f);
            // In this branch the burst layers stay in the root's frame, which faces dir, and their
            // offsets run along local forward.
            if (!wall)
            {
                new NrP(tr, "burst_ring").Delay(dur).Life(0.32f).Size(4.6f * s).Burst(1).Point().LocalAlign().At(Vector3.forward * 0.3f * s, new Vector3(90f, 0f, 0f))
                    .Mesh(NrMat.Flat(1.6f), NrMesh.BandThin).SizeOver(NrCurves.Shock).Steps((0f, tone.core), (0.25f, tone.body), (0.6f, tone.dark));
                new NrP(tr, "blades").Delay(dur).Life(0.25f, 0.4f).Speed(14f * s, 26f * s).Size(0.5f * s, 0.95f * s).Burst(16).Cone(38f, 0.25f * s)
                    .Rot3D().Mesh(NrMat.Flat(1.7f), NrMesh.Crescent).Color(Color.white, tone.body).SizeOver(NrCurves.Pop).Drag(0.22f).Spin3D(900f);
                new NrP(tr, "puffs").Delay(dur * 0.8f).Life(0.45f, 0.8f).Speed(6f * s, 14f * s).Size(0.4f * s, 0.85f * s).Burst(14).Cone(32f, 0.3f * s)
                    .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Hold).Drag(0.24f).Spin3D(60f);
                new NrP(tr, "shell").Delay(dur).Life(0.28f).Size(2.8f * s).Burst(1).Point().At(Vector3.forward * 0.6f * s).Color(tone.body)
                    .Mesh(NrMat.Erode(1.3f), NrMesh.Sphere).SizeOver(NrCurves.Shock).Alpha((0f, 0.45f), (0.35f, 0.38f), (1f, 0.2f));
            }
            else
            {
                // The child is parented with worldPositionStays false first, and only then is its
                // world rotation set to identity. Reversing the two steps would leave it
                // inheriting the root's dir-facing rotation, and the ring, blades and puffs would
                // no longer lie flat in the world horizontal plane.
                Transform flat = new GameObject("flat").transform;
                flat.SetParent(tr, false);
                flat.rotation = Quaternion.identity;
                // Size3 keeps y at 1 while x and z become 4.8s, flattening the ring. The downward
                // offsets here are not scaled by s.
                new NrP(flat, "burst_ring").Delay(dur).Life(0.4f).Size3(new Vector3(4.8f * s, 1f, 4.8f * s)).Burst(1).Point().At(Vector3.down * 0.4f)
                    .Mesh(NrMat.Flat(1.6f), NrMesh.BandThin).SizeOver(NrCurves.Shock).Steps((0f, tone.core), (0.25f, tone.body), (0.6f, tone.dark));
                new NrP(flat, "blades").Delay(dur).Life(0.3f, 0.45f).Speed(16f * s, 26f * s).Size(0.6f * s, 1.1f * s).Burst(24)
                    .Circle(0.6f * s, 0f, true, 360f).At(Vector3.down * 0.2f).Rot3D().Mesh(NrMat.Flat(1.7f), NrMesh.Crescent)
                    .Color(Color.white, tone.body).SizeOver(NrCurves.Pop).Drag(0.2f).Spin3D(900f);
                new NrP(flat, "puffs").Delay(dur * 0.8f).Life(0.6f, 1.0f).Speed(7f * s, 14f * s).Size(0.6f * s, 1.1f * s).Burst(20)
                    .Circle(0.8f * s, 0f, true, 360f).At(Vector3.down * 0.3f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                    .SizeOver(NrCurves.Hold).Drag(0.2f).Force(Vector3.up * 1.5f).Spin3D(60f);
                new NrP(flat, "dome").Delay(dur).Life(0.35f).Size(2.6f * s).Burst(1).Point().Color(tone.body)
                    .Mesh(NrMat.Erode(1.3f), NrMesh.Sphere).SizeOver(NrCurves.Shock).Alpha((0f, 0.45f), (0.35f, 0.38f), (1f, 0.2f));
            }
            // The NrK.Shake amount scales with the square root of s: s = 1 gives 6, s = 4 gives
            // 12.
            NrK.Shake(pos, 6f * Mathf.Sqrt(s));
            return NrK.Go(root, 1.6f);
        }
        public static GameObject Impact(Vector3 pos, Vector3 dir, float power = 1f, bool red = false)
        {
            NrTone tone = red ? NrTones.Red : NrTones.Wind;
            // Power is held to the range 0.3 to 2, which bounds every size, speed, count and shake
            // value derived from pw.
            float pw = Mathf.Clamp(power, 0.3f, 2f);
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            GameObject root = NrK.Root("impact", pos, Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up));
            Transform tr = root.transform;
            new NrP(tr, "star").Life(0.06f).Size(1.4f * pw).Burst(1).Point().Roll().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f)).Color(tone.core);
            new NrP(tr, "ring").Life(0.15f).Size(1.7f * pw).Burst(1).Point().LocalAlign().At(Vector3.forward * 0.12f, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.6f), NrMesh.BandThin).Steps((0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark)).SizeOver(NrCurves.Shock);
            // The glint count is RoundToInt(6 + 4pw): pw 0.3 gives 7.2, rounded to 7; pw 1 gives
            // 10; pw 2 gives 14.
            new NrP(tr, "glints").Life(0.18f, 0.35f).Speed(8f * pw, 16f * pw).Size(0.05f * pw, 0.09f * pw).Burst(Mathf.RoundToInt(6 + 4 * pw), 0f).Cone(40f, 0.05f)
                .Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f)).Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.3f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f), minDist: 0.1f);
            // The smoke puff is added only for pw of 0.8 or more, so weak hits are sparks and a
            // ring only.
            if (pw >= 0.8f) new NrP(tr, "puff").Life(0.3f, 0.5f).Speed(2f * pw, 4.5f * pw).Size(0.25f * pw, 0.45f * pw).Burst(6).Cone(35f, 0.1f)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Hold).Drag(0.3f).Spin3D(60f);
            // The shake amount runs from 2.9 at the minimum power to 8 at the maximum.
            NrK.Shake(pos, 2f + 3f * pw);
            return NrK.Go(root, 0.8f);
        }
        public static GameObject BigCrater(Vector3 pos, float radius, float power = 1f) => NrCrater.Spawn(pos, radius, power);
        public static void LaunchTrail(Rigidbody rb, float seconds)
        {
            // Returns without creating anything when rb is missing or destroyed.
            if (!rb) return;
            GameObject root = NrK.Root("launch", rb.position);
            Transform tr = root.transform;
            NrLaunchTrail lt = root.AddComponent<NrLaunchTrail>();
            lt.rb = rb;
            // The clamped value, 0.2 to 4 seconds, is also the one used in the NrK.Go call below.
            lt.seconds = Mathf.Clamp(seconds, 0.2f, 4f);
            lt.puffs = new NrP(tr, "puffs").Loop(10).Life(0.3f, 0.55f).Speed(0.2f, 0.9f).Size(0.3f, 0.55f).RateDist(1.1f).Sphere(0.25f)
                .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs).SizeOver(NrCurves.Hold).Drag(0.3f).Spin3D(60f).ps;
            // Rings are capped at 40 live particles and use the Ring mesh; unlike puffs, this
            // layer sets no rate.
            NrP rp = new NrP(tr, "rings").Loop(10).Life(0.22f).Size(1.5f).Max(40).Mesh(NrMat.Flat(1.6f), NrMesh.Ring)
                .SizeOver(NrCurves.C(0f, 0.25f, 0.35f, 0.75f, 1f, 1f)).Steps((0f, Color.white), (0.6f, NrTones.Wind.body));
            // The main and emission modules are struct accessors whose property setters write
            // through to the particle system, so changing these local copies takes effect.
            var main = rp.ps.main;
            main.startRotation3D = true;
            var em = rp.ps.emission;
            // With emission disabled, this system produces nothing from rates or bursts; rings
            // appear only through explicit Emit calls on lt.rings.
            em.enabled = false;
            lt.rings = rp.ps;
            NrK.Go(root, lt.seconds + 1.2f);
        }
        public static GameObject TransformBurst(Vector3 pos, float size)
        {
            NrTone tone = NrTones.Red;
            float s = Mathf.Max(0.3f, size);
            // The normal from NrK.Ground is discarded, so unlike HeavyLand the root is not tilted
            // to the surface.
            Vector3 p = NrK.Ground(pos, out _);
            GameObject root = NrK.Root("transform", p);
            Transform tr = root.transform;
            // Star, core, shell and bubbles sit at a fixed 1 unit up; this offset is not scaled by
            // s.
            Vector3 at = Vector3.up * 1f;
            new NrP(tr, "star").Life(0.1f).Size(4.4f * s).Burst(1).Point().Roll().At(at).Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 3f)).Color(tone.core);
            new NrP(tr, "core").Life(0.14f).Size(2.2f * s).Burst(1).Point().Rot3D().At(at).Mesh(NrMat.Flat(2.6f), NrMesh.Ball).Color(tone.core).SizeOver(NrCurves.Shrink);
            // The column count is RoundToInt(26s): s = 0.3 gives 7.8, rounded to 8; s = 1 gives
            // 26. The streams layer keeps a fixed 18.
            new NrP(tr, "column").Life(0.5f, 0.9f).Speed(7f * s, 17f * s).Size(0.42f * s, 0.8f * s).Burst(Mathf.RoundToInt(26 * s)).Cone(22f, 0.45f * s, true)
                .Rot3D().Mesh(NrMat.Flat(1.45f), NrMesh.Blobs).Steps((0f, tone.core), (0.2f, tone.body), (0.74f, NrTones.Ember))
                .SizeOver(NrCurves.Pop).Drag(0.14f).Spin3D(90f);
            new NrP(tr, "outward").Life(0.45f, 0.8f).Speed(9f * s, 18f * s).Size(0.36f * s, 0.7f * s).Burst(Mathf.RoundToInt(22 * s)).Circle(0.6f * s, 0f, true, 360f).At(Vector3.up * 0.4f)
                .Rot3D().Mesh(NrMat.Flat(1.45f), NrMesh.Blobs).Steps((0f, tone.core), (0.2f, tone.body), (0.72f, NrTones.Ember))
                .SizeOver(NrCurves.Pop).Drag(0.16f).Force(Vector3.up * 3f).Spin3D(90f);
            new NrP(tr, "streams").Life(0.7f, 1.1f).Speed(9f * s, 16f * s).Size(0.4f * s, 0.7f * s).Burst(18).Hemi(0.6f * s, 1f).At(Vector3.up * 0.3f)
                .Color(tone.body, tone.dark).Orbit(0f, 2.5f).Noise(1.2f, 0.35f, scroll: 0.5f).Drag(0.18f, limit: 0.5f).TrailsOnly()
                .Trail(0.3f, NrCurves.Stroke, NrMat.Flat(1.45f, twoSided: true), minDist: 0.1f);
            new NrP(tr, "shell").Life(0.45f).Size(5.6f * s).Burst(1).Point().At(at).Color(tone.body)
                .Mesh(NrMat.Erode(1.3f), NrMesh.Sphere).SizeOver(NrCurves.Shock).Alpha((0f, 0.5f), (0.3f, 0.4f), (1f, 0.2f));
            GroundRing(tr, 14f * s, 0.45f, tone, 1.4f, true);
            // The dust count is 22 + 8s, rounded, so s = 1 gives 30, and the pale layer inside
            // DustRing gets 15. DustRing caps size at 0.85, so the dust stops growing once 0.6s
            // exceeds that, at about s = 1.42.
            DustRing(tr, 0.9f * s, 13f * s, Mathf.RoundToInt(22 + 8 * s), 0.6f * s, 1.5f);
            Pebbles(tr, 10, 9f * s, 0.16f * s);
            Bubbles(tr, tone, 10, 1.4f * s, at, 0.06f * s, 0.14f * s, 3f * s);
            NrK.Shake(p, 14f * s);
            return NrK.Go(root, 2.2f);
        }
        public static GameObject Roar(Vector3 pos, Vector3 dir, float range, float angle)
        {
            NrTone tone = NrTones.Red;
            // dir is flattened to the horizontal before normalising, so the roar faces along the
            // ground even if aimed up or down; a vertical dir falls back to forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            // The cone half-width is held to 15 to 85 degrees; the dust arcs, pebble cone and
            // crack fan all derive from this clamped angle.
            angle = Mathf.Clamp(angle, 15f, 85f);
            Vector3 p = NrK.Ground(pos, out Vector3 n);
            GameObject root = NrK.Root("roar", p, Quaternion.LookRotation(dir));
            Transform tr = root.transform;
            // span scales the dust and pebble speeds with range: range 12 gives span 1, range 24
            // doubles them.
            float span = range / 12f;
            float[] delays = { 0f, 0.25f, 0.05f, 0.4f };
            float[] tall = { 1.5f, 1.1f, 1.3f, 0.9f };
            for (int i = 0; i < delays.Length; i++)
            {
                // Each wave is raised by delays[i] in local y. Its start value, the fourth Setup
                // argument, is 0.12 * i. Its second Setup argument shrinks by 8 percent of range
                // per wave: range 10 gives 9, 8.2, 7.4 and 6.6.
                NrRoarWave w = new GameObject("wave" + i).AddComponent<NrRoarWave>();
                w.transform.SetParent(tr, false);
                w.transform.localPosition = Vector3.up * delays[i];
                w.Setup(tone, range * (0.9f - i * 0.08f), angle, 0.12f * i, 0.42f, span);
                w.tall = tall[i];
            }
            // The arc width is angle * 1.6, and the yaw offset is -90 minus half that width (angle
            // * 0.8); angle 45 gives a 72-degree arc and a yaw of -126.
            new NrP(tr, "dust").Life(0.8f, 1.3f).Speed(14f * span, 26f * span).Size(0.35f, 0.7f).Burst(30).Circle(0.6f, 0f, true, angle * 1.6f)
                .At(Vector3.up * 0.25f, new Vector3(0f, -90f - angle * 0.8f, 0f)).Rot3D().Vel(Vector3.up * 1.2f, false).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.11f).Spin3D(40f);
            new NrP(tr, "dust_pale").Delay(0.05f).Life(0.7f, 1.1f).Speed(10f * span, 20f * span).Size(0.3f, 0.6f).Burst(18).Circle(0.5f, 0f, true, angle * 1.4f)
                .At(Vector3.up * 0.45f, new Vector3(0f, -90f - angle * 0.7f, 0f)).Rot3D().Vel(Vector3.up * 1.6f, false).Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.12f).Spin3D(40f);
            new NrP(tr, "pebbles").Life(0.9f, 1.4f).Speed(7f * span, 14f * span).Size(0.07f, 0.16f).Burst(12).Cone(angle * 0.6f, 0.5f)
                .At(Vector3.up * 0.15f, new Vector3(-18f, 0f, 0f)).Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .Spin3D(300f).SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f);
            new NrP(tr, "spit").Life(0.25f, 0.5f).Speed(8f, 15f).Size(0.18f, 0.36f).Burst(12).Cone(18f, 0.15f)
                .At(Vector3.up * 1.1f + Vector3.forward * 0.4f).Rot3D().Mesh(NrMat.Flat(1.45f), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.25f, tone.body), (0.72f, NrTones.Ember)).SizeOver(NrCurves.Pop).Drag(0.2f);
            // The third-to-last argument is range * 0.5 clamped to 3 to 8. The count is
            // RoundToInt(range * 0.45) clamped to 3 to 7. Range 10 gives 4.5, which rounds to
            // even, giving 4; range 20 gives 9, clamped to 7.
            NrCrater.CrackFan(p, n, dir, angle * 0.75f, 1.1f, Mathf.Clamp(range * 0.5f, 3f, 8f), Mathf.Clamp(Mathf.RoundToInt(range * 0.45f), 3, 7), 25f);
            NrK.Shake(p, 6f);
            return NrK.Go(root, 1.6f);
        }
        public static GameObject ClawSlash(Vector3 pos, Quaternion rot, float size = 1f)
        {
            NrTone tone = NrTones.Red;
            float s = Mathf.Max(0.3f, size);
            float r = 1.05f * s;
            Vector3 fwd = rot * Vector3.forward;
            // The root is pulled back by 0.8r along rot's forward, and tip is forward * 0.8r in
            // local space, so the star, glints and bits land exactly on pos.
            GameObject root = NrK.Root("claw", pos - fwd * r * 0.8f, rot);
            Transform tr = root.transform;
            for (int i = 0; i < 3; i++)
            {
                NrArc a = NrArc.Make(tr, "mark" + i, 1.6f, 1.1f);
                // The three marks are stacked at -0.22s, 0 and +0.22s. The outer two get a radius
                // 7 percent smaller than the middle one.
                a.transform.localPosition = new Vector3(0f, (i - 1) * 0.22f * s, 0f);
                a.radius = r * (1f - Mathf.Abs(i - 1) * 0.07f);
                a.width = 0.14f * s;
                a.sweep = 140f;
                a.headTime = 0.06f;
                a.tailDelay = 0.035f;
                a.tailTime = 0.16f;
                // t starts at 0, -0.016 and -0.032, staggering the three marks.
                a.t = -i * 0.016f;
                a.core = tone.core;
                a.body = tone.body;
                a.rim = tone.dark;
                a.rag = 0.5f;
                a.coreShare = 0.16f;
                a.rimShare = 0.34f;
            }
            Vector3 tip = Vector3.forward * r * 0.8f;
            new NrP(tr, "star").Delay(0.03f).Life(0.07f).Size(1.1f * s).Burst(1).Point().Roll().At(tip).Billboard(NrMat.Cut(NrTex.Star, 0.5f, 3f)).Color(tone.core);
            new NrP(tr, "glints").Delay(0.03f).Life(0.2f, 0.4f).Speed(9f * s, 18f * s).Size(0.05f * s, 0.09f * s).Burst(8).Cone(35f, 0.05f)
                .At(tip, new Vector3(0f, 90f, 0f)).Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f)).Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.3f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f), minDist: 0.1f);
            new NrP(tr, "bits").Delay(0.03f).Life(0.25f, 0.45f).Speed(4f * s, 9f * s).Size(0.1f * s, 0.2f * s).Burst(6).Cone(50f, 0.1f)
                .At(tip, new Vector3(0f, 90f, 0f)).Rot3D().Mesh(NrMat.Flat(1.45f), NrMesh.Blobs).Steps((0f, tone.core), (0.25f, tone.body), (0.72f, NrTones.Ember)).SizeOver(NrCurves.Pop).Drag(0.2f);
            return NrK.Go(root, 0.6f);
        }
        public static NrClawWave ClawWave(Vector3 from, Vector3 dir, float length, float width, float speed = 22f) => NrClawWave.Spawn(from, dir, length, width, speed);
        public static void KunaiTrail(GameObject go)
        {
            if (!go) return;
            GameObject child = new GameObject("JJK_nrfx_kunai_trail");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            child.layer = 2;
            // As a child of go, the trail is destroyed together with the kunai.
            child.transform.SetParent(go.transform, false);
            TrailRenderer tr = child.AddComponent<TrailRenderer>();
            tr.time = 0.07f;
            tr.minVertexDistance = 0.06f;
            tr.widthMultiplier = 0.05f;
            // The width tapers linearly from 0.05 at the head to zero at the tail.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            tr.sharedMaterial = NrMat.Flat(1.7f, twoSided: true);
            tr.startColor = Color.white;
            tr.endColor = new Color(0.75f, 0.8f, 0.9f);
            tr.numCapVertices = 0;
            tr.numCornerVertices = 0;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.alignment = LineAlignment.View;
            // NrKunaiWatch receives the TrailRenderer reference; the method returns nothing.
            child.AddComponent<NrKunaiWatch>().trail = tr;
        }
        public static GameObject HeavyLand(Vector3 pos, float size = 1f)
        {
            float s = Mathf.Max(0.3f, size);
            Vector3 p = NrK.Ground(pos, out Vector3 n);
            // FromToRotation from up to the ground normal tilts the root, so the rings and dust
            // spread along a slope rather than the world horizontal.
            GameObject root = NrK.Root("land", p, Quaternion.FromToRotation(Vector3.up, n));
            Transform tr = root.transform;
            DustRing(tr, 0.45f * s, 6.5f * s, 14, 0.55f * s, 1.1f);
            Pebbles(tr, 7, 6f * s, 0.12f * s);
            // A non-thin Band ring coloured with DustTone, 3.6s across.
            GroundRing(tr, 3.6f * s, 0.3f, DustTone, 1f, false);
            NrK.Shake(p, 3f * s);
            return NrK.Go(root, 1.8f);
        }
        public static GameObject HandLines(Transform hand, float seconds, Color? tint = null)
        {
            if (!hand) return null;
            // The clamped seconds set both the emission duration and the NrK.Go time.
            seconds = Mathf.Clamp(seconds, 0.1f, 6f);
            GameObject root = NrK.Root("handlines", hand.position);
            root.AddComponent<NrFollow>().target = hand;
            // Negative start speeds send particles inward from a sphere of radius 0.62. With
            // lifetimes of 0.17 to 0.2 and speeds of 2.635 to 3.1, they travel 0.45 to 0.62 units,
            // so the farthest reach no more than the radius.
            new NrP(root.transform, "lines").Local().Duration(seconds).Rate(48f).Life(0.17f, 0.2f).Speed(-3.1f, -2.635f).Size(0.022f, 0.04f)
                .Sphere(0.62f, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.4f), 9f).Color(Color.white, tint ?? new Color(0.78f, 0.9f, 1f))
                .SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f));
            // The extra 0.3 seconds is the 0.2 maximum particle life plus 0.1 of slack. A null
            // tint gives a pale blue end colour.
            return NrK.Go(root, seconds + 0.2f + 0.1f);
        }
        public static GameObject ShurikenDome(Vector3 pos, float radius, float seconds, Action<float> onTick)
        {
            Vector3 p = NrK.Ground(pos, out _);
            GameObject root = NrK.Root("dome", p);
            NrDome d = root.AddComponent<NrDome>();
            // Radius is at least 1 and seconds at least 0.2. onTick is stored as given, even when
            // null.
            d.radius = Mathf.Max(1f, radius);
            d.seconds = Mathf.Max(0.2f, seconds);
            d.onTick = onTick;
            // Build is called only after radius, seconds and onTick are assigned, and the NrK.Go
            // call below uses the clamped seconds plus 2.2.
            d.Build();
            return NrK.Go(root, d.seconds + 2.2f);
        }
        internal static void GroundRing(Transform tr, float diameter, float life, NrTone tone, float hdr, bool thin)
        {
            // Size3 keeps y at 1, so only the diameter widens the ring. It sits 0.07 above the
            // parent, and thin chooses BandThin over Band. hdr feeds NrMat.Flat, and the colour
            // moves from core to body at 0.22 and to dark at 0.6.
            new NrP(tr, "ground_ring").Life(life).Size3(new Vector3(diameter, 1f, diameter)).Burst(1).Point().At(Vector3.up * 0.07f)
                .Mesh(NrMat.Flat(hdr), thin ? NrMesh.BandThin : NrMesh.Band).SizeOver(NrCurves.Shock).Steps((0f, tone.core), (0.22f, tone.body), (0.6f, tone.dark));
        }
        internal static void DustRing(Transform tr, float radius, float speed, int n, float size, float life)
        {
            // The cap bounds the largest blob at 0.85, whatever the caller's scale.
            size = Mathf.Min(size, 0.85f);
            new NrP(tr, "dust").Life(life * 0.7f, life).Speed(speed * 0.65f, speed).Size(size * 0.6f, size).Burst(n).Circle(radius, 0f, true, 360f)
                .At(Vector3.up * 0.2f).Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.09f).Force(Vector3.up * 0.5f).Spin3D(30f);
            // The pale layer starts 0.03 later, on 0.8 times the radius. Its count uses integer
            // division with a floor of 4: n = 14 gives 7, n = 5 gives 4.
            new NrP(tr, "dust_pale").Delay(0.03f).Life(life * 0.6f, life * 0.9f).Speed(speed * 0.45f, speed * 0.8f).Size(size * 0.5f, size * 0.9f)
                .Burst(Mathf.Max(4, n / 2)).Circle(radius * 0.8f, 0f, true, 360f).At(Vector3.up * 0.35f).Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.1f).Force(Vector3.up * 0.8f).Spin3D(30f);
        }
        internal static void Pebbles(Transform tr, int n, float speed, float size)
        {
            // Speeds run from 0.4 to 1 times speed, and sizes from half to full size. Pebbles fall
            // with gravity 2.5 and use Collide.
            new NrP(tr, "pebbles").Life(1f, 1.6f).Speed(speed * 0.4f, speed).Size(size * 0.5f, size).Burst(n).Cone(45f, 0.3f, true)
                .Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).Spin3D(240f)
                .SizeOver(NrCurves.Hold).Collide(0.3f, 0.5f);
        }
        internal static void Bubbles(Transform tr, NrTone tone, int n, float radius, Vector3 at, float min, float max, float speed)
        {
            // Speeds run from 0.3 to 1 times speed. Colours lie between tone.body and tone.core,
            // and a constant upward force of 2 lifts the bubbles.
            new NrP(tr, "bubbles").Life(0.3f, 0.7f).Speed(speed * 0.3f, speed).Size(min, max).Burst(n).Sphere(radius, 1f)
                .At(at).Mesh(NrMat.Flat(1.5f), NrMesh.Ball).Color(tone.body, tone.core).SizeOver(NrCurves.Pop).Drag(0.15f).Force(Vector3.up * 2f);
        }
    }
}
