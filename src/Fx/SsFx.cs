using System;
using System.Collections.Generic;
using NR.Hero;
using UnityEngine;

namespace NR.Fx
{
    // The spell library.
    // Each spell is a small set of NrP layers driven by NrK (shake, lifetime).
    // Everything is code data: no prefabs or serialized animation data.
    public static class SsFx
    {
        public static bool SixPaths = true;
        public static bool Craters = false;
        // ============================================================ CHIDORI

        // A lightning spear from the hand along `dir`.
        public static SsSpear ChidoriSpear(Transform hand, Vector3 dir, float length, float seconds)
        {
            return SsSpear.Make(hand, dir, length, seconds, SixPaths);
        }

        public static SsSenbon Senbon(Vector3 from, Vector3[] to, Action<int, Vector3> onHit)
        {
            return SsSenbon.Make(from, to, onHit, SixPaths);
        }

        public static SsCurrent ChidoriCurrent(Transform body, float radius, float seconds)
        {
            return SsCurrent.Make(body, radius, seconds, SixPaths);
        }


        public static GameObject ChidoriHit(Vector3 pos, Vector3 dir, float size = 1f)
        {
            // SixPaths picks the alternate Chidori tone; it also goes to the spear, senbon and
            // current.
            NrTone t = SixPaths ? SsTones.ChidoriSp : SsTones.Chidori;
            // Size is held to 0.3..4; the shake grows with its square root, e.g. s = 4 gives 8 * 2
            // = 16.
            float s = Mathf.Clamp(size, 0.3f, 4f);
            // A near-zero direction would give no usable look rotation; it falls back to world
            // forward before being normalised.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            GameObject root = SsK.Root("chidori_hit", pos, SsK.Look(dir));
            Transform r = root.transform;

            // the impact itself: a core flash and a forward ripple that blooms and
            // scorches out ...
            SsK.Star(r, Vector3.zero, 3.4f * s, 0.10f, t.core, 3.2f);
            new NrP(r, "core")
                .Life(0.14f, 0.14f).Size(1.1f * s, 1.1f * s)
                .Burst(1).Point().Rot3D()
                .Mesh(NrMat.Flat(3f), NrMesh.Ball)
                .Color(t.core)
                .SizeOver(NrCurves.C(0f, 1f, 0.5f, 0.8f, 1f, 0f));
            new NrP(r, "ring")
                .Life(0.18f, 0.18f).Size(3.2f * s, 3.2f * s)
                .Burst(1).Point().LocalAlign()
                .At(Vector3.forward * 0.2f, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.8f), NrMesh.BandThin)
                .Steps((0f, t.core), (0.3f, t.body), (0.7f, t.dark))
                .SizeOver(NrCurves.Shock);
            SsK.Shell(r, Vector3.forward * 0.4f * s, 2.8f * s, 0.26f, t.body, 1.4f);

            // ... a forward burst of twenty-two streaks ...
            new NrP(r, "spray")
                .Life(0.15f, 0.35f).Speed(8f * s, 18f * s).Size(0.05f * s, 0.09f * s)
                .Burst(22).Cone(35f, 0.1f, false).Gravity(0.8f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f))
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink)
                .Drag(0.22f).Trail(0.3f, NrCurves.Taper, NrMat.Flat(2f), true, 0.1f);
            // ... a thinner reversed volume (so the burst reads in the round) ...
            new NrP(r, "back")
                .Life(0.12f, 0.25f).Speed(6f * s, 12f * s).Size(0.04f * s, 0.07f * s)
                .Burst(12).Cone(50f, 0.1f, false).At(Vector3.zero, new Vector3(0f, 180f, 0f))
                .Gravity(0.8f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f))
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink)
                .Drag(0.22f);
            // ... and the spitting bolts through the struck body.
            SsBolts through = SsBolts.Make(r, "through", t, 2.8f, 1.5f);
            for (int i = 0; i < 9; i++)
            {
                // Each bolt leaves along the hit direction scattered by a random offset up to
                // 0.75, so the nine spread about the strike line instead of lying on it.
                Vector3 d = (dir + UnityEngine.Random.insideUnitSphere * 0.75f).normalized;
                through.Add(new SsBolts.Bolt
                {
                    a = pos,
                    b = pos + d * UnityEngine.Random.Range(1.4f, 3.2f) * s,
                    width = 0.09f * s,
                    life = UnityEngine.Random.Range(0.18f, 0.3f),
                    delay = UnityEngine.Random.Range(0f, 0.08f),
                    jag = 0.2f, seg = 0.22f * s, forks = 2
                });
            }

            NrK.Shake(pos, 8f * Mathf.Sqrt(s));
            return NrK.Go(root, 0.9f);
        }

        // ============================================================ AMATERASU

        // The Amaterasu field: a black-flame patch on the ground.
        public static GameObject Amaterasu(Vector3 pos, float radius, float seconds = 5f)
        {
            return SsBlackFlame.Patch(pos, radius, seconds);
        }

        // Sharingan (or Rinnegan) opens in the hero's eye.
        public static GameObject Gaze(Transform head, bool rinnegan = false)
        {
            if (!head) return null;
            NrTone t = rinnegan ? SsTones.Ripple : SsTones.Sharingan;
            // The head's x scale sets the size, never below 0.5, so a tiny or zero-scaled head
            // still gives a visible eye.
            float s = Mathf.Max(0.5f, head.lossyScale.x);
            // The plain gaze opens at the right eye and the Rinnegan at the left.
            Vector3 sock = EyeOf(head, !rinnegan);
            GameObject root = SsK.Root("gaze", head.TransformPoint(sock), head.rotation);
            // Parented with world position kept, so the gaze follows the head after it spawns.
            root.transform.SetParent(head, true);
            Transform r = root.transform;
            SsK.Star(r, Vector3.zero, 0.36f * s, 0.12f, t.core, 2.6f, false);
            new NrP(r, "glint").Delay(0.04f).Life(0.10f, 0.10f).Size(0.6f * s, 0.6f * s).Burst(1)
                .Point().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.2f))
                .Color(t.body).SpinZ(220f);
            // the eye — two steps: the flush eye, then a keen eye that swells and thins.
            MdK.AlphaSteps(new NrP(r, "eye").Life(0.32f, 0.32f).Size(0.16f * s, 0.16f * s).Burst(1).Point()
                .Billboard(NrMat.Cut(rinnegan ? SsTex.Rinnegan : MdTex.Ripple, 0.25f, 1.3f))
                .Steps((0f, t.body), (0.6f, t.dark))
                .SizeOver(NrCurves.C(0f, 0.3f, 0.3f, 1f, 1f, 1.8f)),
                (0.45f, 1f), (0.75f, 0.7f), (1f, 0.32f))
                .SpinZ(rinnegan ? 90f : -200f);
            // two rings write themselves outward behind it.
            for (int i = 0; i < 2; i++)
            {
                new NrP(r, "ripple" + i).Delay(0.03f + i * 0.07f).Life(0.26f, 0.26f).Size(0.36f * s, 0.36f * s).Burst(1)
                    .Point().Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.6f))
                    .Steps((0f, t.core), (0.3f, t.body), (0.7f, t.dark))
                    .SizeOver(NrCurves.C(0f, 0.12f, 0.3f, 0.75f, 1f, 1f));
            }
            // and a soft starburst around it — the eye is sharp, this is light.
            new NrP(r, "sparks").Life(0.10f, 0.22f).Speed(1.5f * s, 3.5f * s).Size(0.012f * s, 0.022f * s)
                .Burst(9).Sphere(0.02f, 1f).Gravity(0.3f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 1.8f))
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink).Drag(0.3f);
            NrK.Shake(r.position, 2f);
            return NrK.Go(root, 0.5f);
        }

        // Head-local fallback eye centre (right eye; x is mirrored for the left).
        public static Vector3 EyeLocal = new Vector3(0.032f, -0.03f, 0.085f);
        /// <summary>
        /// Cache of head-local eye centres keyed by mesh: index 0 is the right eye, index 1 the
        /// left. Entries are never removed.
        /// </summary>
        static readonly Dictionary<Mesh, Vector3[]> eyes = new Dictionary<Mesh, Vector3[]>();

        // Head-local centre of an eye — from the face_eyes mesh (both sockets on one mesh),
        // with EyeLocal as a fallback so a bare test head still works.
        public static Vector3 EyeOf(Transform head, bool right)
        {
            // The fallback point: EyeLocal for the right eye, with x negated for the left, e.g. x
            // = 0.032 becomes -0.032.
            Vector3 a = new Vector3(EyeLocal.x * (right ? 1 : -1), EyeLocal.y, EyeLocal.z);
            try
            {
                // Any exception while finding the avatar, the mesh or the bind matrices falls back
                // to the EyeLocal point instead of failing the effect.
                HeroAvatar av = head ? head.GetComponentInParent<HeroAvatar>() : null;
                Transform fx = av ? av.transform.Find("face_eyes") : null;
                Mesh m = fx ? fx.GetComponent<SkinnedMeshRenderer>()?.sharedMesh : null;
                // A missing or unreadable mesh yields the fallback point; m.vertices cannot be
                // read from a mesh that is not readable.
                if (!m || !m.isReadable) return a;
                // Results are cached per shared mesh, so the vertex scan runs once per mesh; a
                // cached pair already carries the forward nudge and is returned unchanged.
                if (!eyes.TryGetValue(m, out Vector3[] sides))
                {
                    Vector3[] v = m.vertices;
                    Vector3 rs = Vector3.zero, ls = Vector3.zero;
                    int rn = 0, ln = 0;
                    // Vertices within 0.01 of x = 0 count for neither side, so a seam or bridge on
                    // the midline does not pull either centre toward the middle.
                    foreach (Vector3 p in v)
                        if (p.x > 0.01f) { rs += p; rn++; } else if (p.x < -0.01f) { ls += p; ln++; }
                    // The bind offset is the origin of the inverse of bind matrix 3, taken from
                    // the avatar's own pack when it has one and from HeroModel.Bind otherwise;
                    // subtracting it moves the bind-pose socket centres into head space.
                    Vector3 bind = (av.Pack != null && av.Pack.Bind != null ? av.Pack.Bind : HeroModel.Bind)[3].inverse.MultiplyPoint3x4(Vector3.zero);
                    // A side needs more than two vertices to count; with two or fewer it keeps the
                    // fallback point for that side, mirrored in x for the left.
                    sides = new[]
                    {
                        rn > 2 ? rs / rn - bind : a, // face_eyes is bind pose: world-head * invBind[3] * v
                        ln > 2 ? ls / ln - bind : new Vector3(-a.x, a.y, a.z)
                    };
                    // nudge the centres a touch in front.
                    sides[0].z += 0.01f; sides[1].z += 0.01f;
                    eyes[m] = sides;
                }
                return right ? sides[0] : sides[1];
            }
            catch { return a; }
        }

        // ============================================================ KAGUTSUCHI

        // Kagutsuchi from `from` along `dir`; onSpike(pos) fires per spike.
        public static SsKagutsuchi Kagutsuchi(Vector3 from, Vector3 dir, float length, Action<Vector3> onSpike)
        {
            return SsKagutsuchi.Make(from, dir, length, onSpike);
        }

        // ============================================================ SWAP

        // Body swap: a Rinnegan fold at both positions.
        public static void Swap(Vector3 a, Vector3 b)
        {
            Fold(a); Fold(b);
            // One shake at the midpoint serves both folds; Fold itself does not shake.
            NrK.Shake((a + b) * 0.5f, 4f);
        }
        static void Fold(Vector3 at)
        {
            NrTone t = SsTones.Ripple;
            GameObject root = SsK.Root("swap", at, Quaternion.identity);
            Transform r = root.transform;
            SsK.Star(r, Vector3.zero, 2.4f, 0.08f, t.core, 2.8f, false);
            new NrP(r, "fold").Life(0.14f, 0.14f).Size(2.6f, 2.6f).Burst(1).Point().Roll()
                .Billboard(NrMat.Cut(SsTex.Rinnegan, 0.25f, 1.8f))
                .Steps((0f, t.core), (0.4f, t.body)).SizeOver(NrCurves.C(0f, 1f, 1f, 0f))
                .SpinZ(-500f);
            for (int i = 0; i < 3; i++)
            {
                new NrP(r, "ripple" + i).Delay(0.1f + i * 0.06f).Life(0.3f, 0.3f).Size(3.4f, 3.4f).Burst(1)
                    .Point().Billboard(NrMat.Cut(SsTex.Ring, 0.25f, 1.7f))
                    .Steps((0f, t.core), (0.25f, t.body), (0.65f, t.dark))
                    .SizeOver(NrCurves.C(0f, 0.15f, 0.3f, 0.75f, 1f, 1f));
            }
            SsK.Shell(r, Vector3.zero, 2.4f, 0.18f, t.body, 1.3f, 0.08f);
            // Negative speed with a sphere of radius 1.8 draws the streaks inward toward the fold
            // centre.
            new NrP(r, "in").Life(0.102f, 0.12f).Speed(-15f, -12.75f).Size(0.03f, 0.06f)
                .Burst(18).Sphere(1.8f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.4f), 6f)
                .Color(t.core, t.body).SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f));
            // the ground fold: near the ground it spreads a ring and a puff of dust.
            Vector3 g = SsK.Ground(at);
            // The ground ring and dust only appear when the fold is less than 2.5 above the ground
            // point; the ground part has its own root and a longer life than the fold.
            if (at.y - g.y < 2.5f)
            {
                GameObject gr = SsK.Root("swap_ground", g, Quaternion.identity);
                MdK.Dust(gr.transform, Vector3.zero, 0.5f, 6f, 10, 0.45f, 0.8f);
                SsK.GroundRing(gr.transform, Vector3.zero, 4f, 0.3f, t, 1.5f, 0.1f);
                NrK.Go(gr, 1.2f);
            }
            NrK.Go(root, 0.8f);
        }

        // ============================================================ RIPPLE

        // A Rinnegan opens at `at` and rings spread out from it.
        public static GameObject Ripple(Vector3 at, float size = 1f)
        {
            NrTone t = SsTones.Ripple;
            // Size is held to 0.3..6 and scales the eye, star and ripple reach.
            float s = Mathf.Clamp(size, 0.3f, 6f);
            GameObject root = SsK.Root("ripple", at, Quaternion.identity);
            Transform r = root.transform;
            SsK.Star(r, Vector3.zero, 1.6f * s, 0.07f, t.core, 2.6f, false);
            // the rinnegan opens on its own — overshoots, holds, thins out
            MdK.AlphaSteps(new NrP(r, "eye").Life(0.36f, 0.36f).Size(1.4f * s, 1.4f * s).Burst(1).Point()
                .Billboard(NrMat.Cut(SsTex.Rinnegan, 0.25f, 1.6f))
                .Steps((0f, t.core), (0.4f, t.body), (0.75f, t.dark))
                .SizeOver(NrCurves.C(0f, 0.3f, 0.3f, 1f, 1f, 1.2f)),
                (0.5f, 1f), (0.8f, 0.7f), (1f, 0.32f))
                .SpinZ(140f);
            MdK.Ripples(r, Vector3.zero, t, 3, 0.15f, 3.2f * s, 0.34f, 0.07f, 1.7f);
            NrK.Shake(at, 2f);
            return NrK.Go(root, 0.8f);
        }

        public static void Pull(Vector3 from, Vector3[] to)
        {
            NrTone t = SsTones.Ripple;
            GameObject root = SsK.Root("pull", from, Quaternion.identity);
            Transform r = root.transform;
            SsK.Star(r, Vector3.zero, 1.8f, 0.08f, t.core, 2.6f, false);
            new NrP(r, "eye").Life(0.4f, 0.4f).Size(1.6f, 1.6f).Burst(1).Point()
                .Billboard(NrMat.Cut(SsTex.Rinnegan, 0.25f, 1.6f))
                .Steps((0f, t.core), (0.4f, t.body), (0.75f, t.dark))
                .SizeOver(NrCurves.C(0f, 0.2f, 0.3f, 1f, 1f, 1.3f)).SpinZ(160f);
            MdK.Ripples(r, Vector3.zero, t, 3, 0.2f, 3.2f, 0.35f, 0.07f, 1.7f);
            SsBolts lines = SsBolts.Make(r, "lines", t, 2.8f, 1.5f);
            // A smaller core share gives thinner bright cores on the pull lines than the default.
            lines.coreShare = 0.35f;
            // A null target array still plays the eye, ripples and shake at the origin.
            if (to != null) foreach (Vector3 dst in to)
            {
                    Vector3 d = dst - from;
                    // Targets closer than 0.5 are skipped; they get no line and no grip effect.
                    if (d.magnitude < 0.5f) continue;
                    // the line pulls taut and holds — the targets read once
                    // they're linked by a visible string

                    lines.Add(new SsBolts.Bolt { a = from, b = dst, width = 0.07f, life = 0.42f, grow = 0.06f, jag = 0.03f, maxJag = 0.35f, seg = 0.8f, taper = 0.6f, widthOverLife = NrCurves.C(0f, 1f, 0.6f, 1f, 1f, 0f) });
                    // the grip the line pulls taut against: ripples, a flash and streaks
                    GameObject gr = SsK.Root("pull_grip", dst, SsK.Look(-d));
                    Transform b = gr.transform;
                    MdK.Ripples(b, Vector3.zero, t, 2, 0.3f, 2.2f, 0.3f, 0.06f, 1.6f);
                    SsK.Star(b, Vector3.zero, 1.4f, 0.07f, t.core, 2.6f, false, 0.05f);
                    new NrP(b, "streaks").Delay(0.06f).Duration(0.35f).Rate(70f).Life(0.15f, 0.25f)
                        .Speed(12f, 20f).Size(0.04f, 0.08f).Cone(12f, 0.6f, false)
                        .Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.2f), 5f)
                        .Color(t.core, t.body).SizeOver(NrCurves.Shrink);
                    NrK.Go(gr, 0.8f);
                }
            NrK.Shake(from, 3f);
            NrK.Go(root, 0.9f);
        }

        // ============================================================ STORM

        // Gathering storm clouds over `pos` for `seconds`.
        public static SsStorm StormClouds(Vector3 pos, float radius, float seconds)
        {
            return SsStorm.Make(pos, radius, seconds, 0f);
        }

        // ============================================================ KIRIN

        // Kirin over `ground`; `onStrike` fires when it strikes. Returns its driver.
        public static SsKirin Kirin(Vector3 ground, Action onStrike)
        {
            return SsKirin.Make(ground, onStrike);
        }

        // ---------------------------------------------------------------- sword

        // A trail off the blade, held in its frame so it travels with the swings.
        // Returns a driver so it can be faded off.
        public static SsTrail SwordTrail(Transform sword, float seconds, bool lightning,
                                         Vector3? baseLocal = null, Vector3? tipLocal = null)
        {
            return SsTrail.Make(sword, seconds, lightning, baseLocal, tipLocal);
        }

        // ============================================================ SLASH (chakra presets)
        // One visible slash; Auto picks the look from the size.

        public static GameObject Slash(Vector3 pos, Quaternion rot, float size, SsSlashLook look = SsSlashLook.Auto)
        {
            // Size is held to 0.3..20; with Auto, 2 and above picks the Susanoo look and smaller
            // sizes the Chidori tone.
            float s = Mathf.Clamp(size, 0.3f, 20f);
            if (look == SsSlashLook.Auto) look = s >= 2f ? SsSlashLook.Susanoo : SsSlashLook.Chidori;
            NrTone t;
            switch (look)
            {
                case SsSlashLook.BlackFlame: t = new NrTone { core = SsTones.Ember, body = SsTones.BlackRim, dark = SsTones.Black, glow = 1.6f }; break;
                case SsSlashLook.Susanoo: t = SsTones.Susanoo; break;
                case SsSlashLook.Steel: t = SsTones.Steel; break;
                // Lightning and Chidori share the default tone, so Lightning differs only by the
                // extra bolts below.
                default: t = SixPaths ? SsTones.ChidoriSp : SsTones.Chidori; break;
            }
            Vector3 fwd = rot * Vector3.forward;
            // The root is set back 0.85 * s along forward, so the arc's tip at forward * 0.85 * s
            // lands on pos.
            GameObject root = SsK.Root("slash", pos - fwd * s * 0.85f, rot);
            Transform r = root.transform;

            // the main crescent
            NrArc arc = NrArc.Make(r, "arc", look == SsSlashLook.BlackFlame ? 1.5f : 2.2f, 1.25f);
            arc.radius = s; arc.width = 0.26f * s; arc.sweep = 150f;
            arc.headTime = 0.06f; arc.tailDelay = 0.03f; arc.tailTime = 0.18f;
            arc.core = t.core; arc.body = t.body; arc.rim = t.dark;
            arc.rag = 0.45f; arc.coreShare = 0.22f; arc.rimShare = 0.3f;
            // The black-flame look replaces the arc colours with black and black rim after the
            // shared assignments; the echo arc keeps the tone colours.
            if (look == SsSlashLook.BlackFlame) { arc.core = SsTones.BlackRim; arc.body = SsTones.Black; arc.rim = SsTones.BlackRim; }
            // a second, tighter echo of it
            NrArc echo = NrArc.Make(r, "arc2", 2f);
            echo.radius = s * 0.86f; echo.width = 0.1f * s; echo.sweep = 120f;
            echo.headTime = 0.07f; echo.tailDelay = 0.025f; echo.tailTime = 0.14f; echo.t = -0.015f;
            echo.core = t.core; echo.body = t.body; echo.rim = t.dark;
            echo.rag = 0.5f; echo.coreShare = 0.3f; echo.rimShare = 0.3f;

            Vector3 tip = Vector3.forward * s * 0.85f;
            SsK.Star(r, tip, 1.6f * Mathf.Sqrt(s), 0.07f, t.core, 3f, false, 0.03f);
            new NrP(r, "glints").Delay(0.03f).Life(0.2f, 0.4f)
                .Speed(9f * Mathf.Sqrt(s), 18f * Mathf.Sqrt(s)).Size(0.05f, 0.1f)
                .Burst(10).Cone(35f, 0.05f, false).At(tip, new Vector3(0f, 90f, 0f))
                .Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f))
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink)
                .Drag(0.3f).Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f), true, 0.1f);

            if (look == SsSlashLook.Lightning)
            {
                SsBolts bolts = SsBolts.Make(r, "bolts", t, 2.8f, 1.5f);
                for (int i = 0; i < 4; i++)
                {
                    float a = Mathf.Deg2Rad * UnityEngine.Random.Range(-60f, 60f);
                    // Bolt starts lie on the arc radius within 60 degrees of forward, converted to
                    // world space, e.g. a = 0 gives the tip at distance s.
                    Vector3 s0 = r.TransformPoint(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * s);
                    bolts.Add(new SsBolts.Bolt { a = s0, b = s0 + UnityEngine.Random.onUnitSphere * 0.7f * s, width = 0.05f * s, life = 0.17f, delay = 0.02f + i * 0.03f, jag = 0.3f, seg = 0.12f * s, forks = 1 });
                }
            }
            if (look == SsSlashLook.Susanoo)
            {
                // glowing matter thrown off in the swing's own flight
                new NrP(r, "lumps").Delay(0.03f).Life(0.3f, 0.55f).Speed(3f, 8f)
                    .Size(0.2f * Mathf.Sqrt(s), 0.45f * Mathf.Sqrt(s)).Burst(12)
                    .Cone(45f, 0.3f, false).At(tip, new Vector3(0f, 90f, 0f)).Rot3D()
                    .Mesh(NrMat.Flat(1.7f), NrMesh.Blobs)
                    .Steps((0f, t.core), (0.22f, t.body), (0.65f, t.dark))
                    .SizeOver(NrCurves.Pop).Drag(0.2f).Spin3D(120f);
            }
            // The shake is taken at pos, not at the shifted root; e.g. s = 4 gives 2 + 1.5 * 2 =
            // 5.
            NrK.Shake(pos, 2f + 1.5f * Mathf.Sqrt(s));
            return NrK.Go(root, 0.7f);
        }

        // Susanoo sword slash: wide and horizontal — a thick arc, a thinner wall
        // just under it, a thin sharp echo that lags the main stroke, two fainter
        // ghost arcs, and an impact flare where the swing bites.
        public static GameObject SusanooSlash(Vector3 centre, Quaternion rot, float radius,
                                              float sweep = 200f, float headTime = 0.07f)
        {
            // Radius is held to 1..40; particle speeds and sizes follow its square root so big
            // slashes do not scale particles linearly.
            float s = Mathf.Clamp(radius, 1f, 40f);
            float sq = Mathf.Sqrt(s);
            NrTone t = SsTones.Susanoo;
            GameObject root = SsK.Root("su_slash", centre, rot);
            Transform r = root.transform;

            NrArc arc = NrArc.Make(r, "arc", 2f);
            arc.radius = s * 0.92f; arc.width = 0.46f * s; arc.sweep = sweep; arc.segments = 56;
            arc.headTime = headTime; arc.tailDelay = headTime * 0.6f; arc.tailTime = 0.34f;
            arc.core = t.core; arc.body = t.body; arc.rim = t.dark; arc.rag = 0.5f;
            arc.coreShare = 0.14f; arc.rimShare = 0.34f;
            // the solid under it — sits just low
            NrArc wall = NrArc.Make(r, "wall", 1.9f);
            // The wall sits 0.17 * s below the main arc; with upright 1 and no lean it stands as a
            // band under the stroke.
            wall.transform.localPosition = Vector3.down * 0.17f * s;
            wall.radius = s * 0.9f; wall.width = 0.34f * s; wall.upright = 1f; wall.lean = 0f;
            wall.sweep = sweep * 0.92f; wall.segments = 56;
            wall.headTime = headTime; wall.tailDelay = headTime * 0.6f; wall.tailTime = 0.3f;
            wall.core = t.core; wall.body = t.body; wall.rim = t.dark; wall.rag = 0.6f;
            wall.coreShare = 0.12f; wall.rimShare = 0.36f;
            // the sharp echo — thinner, whiter, lags the stroke a little
            NrArc edge = NrArc.Make(r, "edge", 3.2f, 2f);
            edge.radius = s * 0.86f; edge.width = 0.07f * s; edge.sweep = sweep * 0.94f; edge.segments = 56;
            edge.headTime = headTime; edge.tailDelay = headTime * 0.4f; edge.tailTime = 0.2f;
            edge.core = Color.white; edge.body = t.core; edge.rim = t.body; edge.rag = 0.2f;
            edge.coreShare = 0.45f; edge.rimShare = 0.2f;
            // shadow echoes — two fainter ghosts of the stroke outside it
            for (int e = 0; e < 2; e++)
            {
                NrArc ghost = NrArc.Make(r, "echo" + e, 2f);
                // Ghost e = 0 sits at 1.16 * s with width 0.08 * s; e = 1 at 1.28 * s with width
                // 0.055 * s, a shorter sweep and a later start.
                ghost.radius = s * (1.16f + 0.12f * e); ghost.width = s * (0.08f - 0.025f * e);
                ghost.sweep = sweep * (0.8f - 0.12f * e); ghost.segments = 48;
                ghost.headTime = headTime * 1.3f; ghost.tailDelay = headTime * 0.5f;
                ghost.tailTime = 0.24f - 0.05f * e; ghost.t = -0.03f - 0.03f * e;
                ghost.core = t.core; ghost.body = t.body; ghost.rim = t.dark;
                ghost.rag = 0.6f; ghost.coreShare = 0.25f; ghost.rimShare = 0.35f;
            }

            // the bite: a flare at the tip, glint streaks thrown off the cut, and
            // matter flung out along the arc
            Vector3 tip = Vector3.forward * s * 0.92f;
            SsK.Star(r, tip, 2.6f * sq, 0.09f, t.core, 3.4f, true, 0.02f);
            new NrP(r, "glints").Delay(0.03f).Life(0.25f, 0.5f)
                .Speed(14f * sq * 0.6f, 30f * sq * 0.6f).Size(0.08f * sq, 0.16f * sq).Burst(22)
                .Cone(50f, 0.1f, false).At(tip, new Vector3(0f, 90f, 0f))
                .Gravity(1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f))
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink)
                .Drag(0.3f).Trail(0.3f, NrCurves.Taper, NrMat.Flat(1.8f), true, 0.1f);

            // glowing lumps of chakra tear off the swing: a ring of them,
            // each its own small burst timed to the head of the stroke as it crosses that part
            for (int i = 0; i < 9; i++)
            {
                // Lumps are spaced at the centres of nine equal slices of the sweep, f from 0.5/9
                // to 8.5/9, and each waits headTime * f so it fires as the arc head passes.
                float f = (i + 0.5f) / 9f;
                // The angle runs from -sweep/2 to +sweep/2 about forward, e.g. sweep 200 puts the
                // first lump near -89 degrees.
                float ang = Mathf.Deg2Rad * (f - 0.5f) * sweep;
                Vector3 at = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * s * 0.92f;
                // Each burst is aimed outward from the centre through its own point on the arc.
                Vector3 along = Quaternion.LookRotation(at.normalized, Vector3.up).eulerAngles;
                new NrP(r, "lumps" + i).Delay(headTime * f).Life(0.3f, 0.6f)
                    .Speed(3f * sq * 0.5f, 9f * sq * 0.5f).Size(0.18f * sq, 0.42f * sq).Burst(5)
                    .Cone(55f, 0.2f * sq, false).At(at, along).Rot3D()
                    .Mesh(NrMat.Flat(1.8f), NrMesh.Blobs)
                    .Steps((0f, t.core), (0.22f, t.body), (0.65f, t.dark))
                    .SizeOver(NrCurves.Pop).Drag(0.22f).Spin3D(140f);
            }
            NrK.Shake(centre, 6f + 2f * sq);
            return NrK.Go(root, 1.1f);
        }

        // Applies the Susanoo skin of `stage` to the avatar; returns its driver.
        public static SsSusanooSkin SusanooSkin(HeroAvatar avatar, int stage)
        {
            return SsSusanooSkin.Apply(avatar, stage);
        }

        // Switches the avatar to the Susanoo form of `stage` for `seconds`.
        public static void SusanooForm(HeroAvatar avatar, int stage, float seconds)
        {
            SsForm.Form(avatar, stage, seconds);
        }

        // Fades the Susanoo form away over `seconds`.
        public static void SusanooFade(HeroAvatar avatar, float seconds)
        {
            SsForm.Fade(avatar, seconds);
        }

        // Susanoo flames on `root`; they go off after `seconds` when that is positive.
        public static SsFlames SusanooFlames(Transform root, float size, float seconds = 2.5f)
        {
            SsFlames flames = SsFlames.On(root, size, null, false);
            // A non-positive seconds leaves the flames burning until turned off by the caller.
            if (flames && seconds > 0f) flames.OffAfter(seconds);
            return flames;
        }

        // =============================================================== ARROW
        // An arrow from->to at `speed`; `onHit` fires where it lands. `blackFlame`
        // gives it the black-flame body.

        public static SsArrow Arrow(Vector3 from, Vector3 to, float speed, bool blackFlame,
                                    Action<Vector3> onHit, float size = 1f)
        {
            return SsArrow.Make(from, to, speed, blackFlame, onHit, size);
        }

        // ---- Ixrora's arrow: fired straight, or drawn over `seconds`.

        public static SsIxrora IxroraArrow(Vector3 from, Vector3 to, Action<Vector3> onHit)
        {
            return SsIxrora.Fire(from, to, onHit);
        }

        public static SsIxrora IxroraDraw(Vector3 from, Vector3 to, float seconds)
        {
            return SsIxrora.Draw(from, to, seconds);
        }
    }
}
