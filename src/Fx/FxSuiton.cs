using UnityEngine;

namespace NR.Fx
{
    // a vast black sphere eats the ground. it looks round, but the tips curl in at the poles and the dirt goes dark underneath.
    // dark, no light. fire and sparks blow around the rim, and the dirt, dust and stones below rise in a spiral toward the center.
    // the middle is empty, but it still shows blades, tips and embers that rise out there.
    // at the end the sphere bursts outward, the fire goes out to nothing, and the blades and dust burn away with it.
    public class SxBlackDome : MonoBehaviour
    {
        public float radius = 8f;        // how wide the sphere is
        public float seconds = 1f;       // how long the sphere lasts before it ends

        // the before/during/end lines: after these times it switches to the next part the timer checks
        private const float Open = 0.06f;
        private const float Collapse = 0.07f; // how long before the end the collapse starts

        private float t;
        /// <summary>
        /// Each flag guards one call, so a stage can run at most once even if Update keeps going
        /// past its time.
        /// </summary>
        private bool opened, collapsing, ended; // each switch only happens once
        private SnLift lift;                // the middle column that holds the loose dirt and embers
        private GameObject body;            // the part that closes and bursts out at the end

        public static SxBlackDome Make(Vector3 at, float radius, float seconds)
        {
            var root = SxK.Root("black_dome", SxK.Ground(at, out _));
            var dome = root.AddComponent<SxBlackDome>();
            // The radius and duration are clamped here, so every later size, rate and count works
            // from a bounded value.
            dome.radius = Mathf.Clamp(radius, 1.5f, 30f);
            dome.seconds = Mathf.Clamp(seconds, 0.3f, 6f);
            dome.Pinch(dome.radius * 1.3f, Open);                          // the sphere closes off on its own
            // The root lives 3.2 seconds past the end so the burst's after-effects can play out;
            // End also makes its own root with its own lifetime.
            SxK.Go(root, dome.seconds + 3.2f);
            return dome;
        }

        // a colored ring around the spot where it closes
        private void Pinch(float size, float life)
        {
            new NrP(transform, "pinch").Life(life, life).Size(size, size).Burst(1)
                .Point().At(Vector3.up * 1.2f).Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2.2f, true))
                .Color(SsTones.Ember).SizeOver(NrCurves.C(0f, 1f, 1f, 0.08f));
        }

        private void Update()
        {
            t += Time.deltaTime;
            // t keeps counting after the end so the flags stay set, but nothing else runs again.
            if (ended) return;

            if (!opened && t >= Open) { opened = true; Open_(); }
            // Collapse_ fires Collapse seconds before the end, so seconds must exceed Collapse;
            // Make clamps seconds to at least 0.3, giving 0.23 as the earliest collapse. All three
            // checks can pass in one frame after a long frame, in the order open, collapse, end.
            if (!collapsing && t >= seconds - Collapse) { collapsing = true; Collapse_(); }
            if (t >= seconds) { ended = true; End(); }
        }

        // --- closing: build the sides up ---
        private void Open_()
        {
            float R = radius;
            // k scales particle sizes and speeds with the square root of the radius: R = 8 gives
            // 1, R = 2 gives 0.5, R = 30 gives about 1.94.
            float k = Mathf.Sqrt(R / 8f);                 // bigger when brought in bigger
            // The sides last from the open until the end; with seconds = 1 that is 0.94, and the
            // floor of 0.2 applies only when seconds is below 0.26.
            float life = Mathf.Max(0.2f, seconds - Open); // the sides stay up until it ends

            body = new GameObject("body");
            // The body stays inactive while its systems are built and set to layer 2, then turns
            // on at once, so no system starts before all of them are ready.
            body.SetActive(false);
            body.layer = 2;
            body.transform.SetParent(transform, false);
            var b = body.transform;

            // a flash when it first closes, then a short white one
            SxK.Star(b, Vector3.up * 1.5f, R * 1.6f, 0.1f, SsTones.Ember, 3f);
            SxK.Star(b, Vector3.up * 1.5f, R * 0.9f, Collapse, Color.white, 3.2f, false);

            // the sphere: one that grows and stays almost full (black in the middle) with the dark edge showing through,
            // plus a couple within it that clearly show the edge
            new NrP(b, "shell").Life(life + 0.1f, life + 0.1f).Size(2 * R, 2 * R).Burst(1)
                .Point().Rot3D().Color(SsTones.Black).Mesh(NrMat.Erode(1f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0f, 0.12f, 0.08f, 1.08f, 0.2f, 0.97f, 0.85f, 1f, 1f, 0.8f))
                .Alpha((0f, 0.5f), (0.82f, 0.42f), (1f, 0.2f))
                .Spin3D(30f);
            new NrP(b, "shell_red").Life(life + 0.1f, life + 0.1f).Size(1.82f * R, 1.82f * R).Burst(1)
                .Point().Rot3D().Color(SsTones.BlackRim).Mesh(NrMat.Erode(1.6f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0f, 0.1f, 0.09f, 1.07f, 0.22f, 0.97f, 1f, 0.78f))
                .Alpha((0f, 0.34f), (0.8f, 0.3f), (1f, 0.16f))
                .Spin3D(-40f);
            new NrP(b, "shell_in").Life(life + 0.1f, life + 0.1f).Size(1.5f * R, 1.5f * R).Burst(1)
                .Point().Rot3D().Color(SsTones.Ember).Mesh(NrMat.Erode(1.3f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0f, 0.1f, 0.1f, 1.06f, 0.25f, 0.96f, 1f, 0.75f))
                .Alpha((0f, 0.3f), (0.8f, 0.27f), (1f, 0.12f))
                .Spin3D(48f);

            // The emission rate grows with the radius but stays between 60 and 260: R = 8 gives
            // 112, R = 2 is raised to 60, R = 30 is capped at 260.
            float rate = Mathf.Clamp(14f * R, 60f, 260f);

            // the sphere itself, no light: the dirt has darkened, the air is dark, and things rise around it. a line of fire near its edge

            // dirt lifted off the ground (emission is on only at the ring; the middles stay empty)
            SxK.Black(b, "skin", true, p => p
                .Duration(life).Rate(rate).Life(0.3f, 0.55f).Speed(0.5f, 2f)
                .Size(0.9f * k, 2f * k)
                .Hemi(R * 0.92f, 0.08f)
                .SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.72f, 0.5f, 0.9f, 1f, 0f))
                .Force(Vector3.up * 4f).Max(600));

            // blobby clumps (they clump together into round masses) going from the ground up at the edge
            SxK.Black(b, "wall", true, p => p
                .Duration(life).Rate(rate * 0.8f).Life(0.35f, 0.6f).Speed(0.3f, 1.2f)
                .Size(1.6f * k, 3.4f * k)
                .Circle(R, 0.05f, true)
                .SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.75f, 0.55f, 0.88f, 1f, 0f))
                .Force(Vector3.up * 5f).Max(500));

            // tips (fan blades with the curling edges, spinning) rising up in the middle, half seen through the round wall.
            // strokes rising alongside the center
            new NrP(b, "blades").Duration(life).Rate(Mathf.Clamp(14f * R, 80f, 200f))
                .Life(0.16f, 0.3f).Speed(1f, 5f).Size(0.9f * k, 2.1f * k)
                .Hemi(R * 0.88f, 1f).Rot3D().Orbit(0, 3.2f, 0)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Crescent)
                .Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Pop)
                .Spin3D(1200f).Max(320);
            // glints ghosting through the wall, and bright strokes rising in the middle
            new NrP(b, "glints").Duration(life).Rate(26f).Life(0.06f, 0.1f).Size(0.5f * k, 1f * k)
                .Hemi(R * 0.85f, 1f).Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f, true)).Color(SsTones.Ember).Max(40);
            new NrP(b, "streams").Duration(life).Rate(40f).Life(0.5f, 0.9f).Speed(10f * k, 16f * k).Size(0.5f * k, 0.9f * k)
                .Hemi(R * 0.6f, 1f).Color(SsTones.Ember, SsTones.BlackRim).Orbit(0, 3.2f, 0)
                .Noise(1f, 0.3f, true, 0.5f)
                .Drag(0.15f, 0.5f).TrailsOnly() // strokes that stand up along their direction of movement
                .Trail(0.3f, NrCurves.Stroke, NrMat.Flat(1.6f, true), true, 0.1f)
                .Max(90);

            // embers rising from the edge, blown around by noise
            new NrP(b, "embers").Duration(life).Rate(70f).Life(0.4f, 0.8f).Speed(3f, 8f).Size(0.06f * k, 0.12f * k)
                .Hemi(R * 0.7f, 1f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f, true), 0, 0)
                .Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Flicker)
                .Force(Vector3.up * 3f).Noise(1.5f, 0.6f, true, 0.5f).Max(200);

            // dust and little rocks rising with the dirt and going up the middle (rotating as a group)
            new NrP(b, "dust").Duration(life).Rate(30f).Life(0.5f, 0.9f).Speed(2f, 6f).Size(0.5f * k, 1.1f * k)
                .Circle(R * 0.8f, 0.6f, true).At(Vector3.up * 0.2f).Rot3D().Orbit(0, 2.2f, 0, -1.5f)
                .Force(Vector3.up * 2f).Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Spin3D(40f).Max(130);

            // circles on the ground: where it starts. a little above the ground so they don't glitch with it

            SxK.GroundRing(b, Vector3.zero, 2f * R * 1.15f, 0.25f, new NrTone
            {
                core = SsTones.Ember,
                body = SsTones.BlackRim,
                dark = SsTones.Black,
                glow = 1.6f
            }, 1.7f);

            // fine ash in the middle, rising up too
            SnK.DustRing(b, R * 0.9f, 14f * k, 30, 0.75f * k, 1.2f);

            // SetLayer runs before SetActive(true), so every child created above is moved to the
            // layer before it first renders.
            FxUtil.SetLayer(body);
            body.SetActive(true);

            // column: small stuff clumps together going high at the ends only, and big rocks at the bottom that stay below
            lift = SnLift.Rise(transform.position, R * 0.25f, R * 0.85f,
                Mathf.Clamp(Mathf.RoundToInt(R * 2.4f), 10, 32), 0.6f, R * 0.4f, life * 0.9f, Mathf.Clamp(k, 0.8f, 1.6f));
            lift.Orbit = 1.3f;

            // cracks around the growing circle
            SnK.Cracks(transform.position, R * 0.3f, R * 0.9f, 9, 20f);

            SxK.Shake(transform.position, 14f + R * 0.4f);
        }

        // --- the last moment: pinch the sphere closed and kill the middle ---
        private void Collapse_()
        {
            var fx = SxK.Root("black_dome_collapse", transform.position);
            new NrP(fx.transform, "collapse").Life(Collapse, Collapse).Size(radius * 2.4f, radius * 2.4f).Burst(1)
                .Point().At(Vector3.up * 1.2f).Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2.2f, true))
                .Color(SsTones.Ember).SizeOver(NrCurves.C(0f, 1f, 1f, 0.2f));
            SxK.Go(fx, 0.3f);

            // body is only created in Open_, so this check covers a collapse that runs before the
            // sphere has opened.
            if (body)
            {
                // stop the ongoing fire by turning the emission off (killing it right away would make it vanish instead of stop)
                foreach (var ps in body.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                // the sphere gets smaller and goes out (like collapsing inward)
                var sc = body.AddComponent<FxScale>();
                // The body shrinks to half over the same Collapse time, so it reaches its smallest
                // size just as End hides it.
                sc.from = Vector3.one; sc.to = Vector3.one * 0.5f; sc.duration = Collapse;
            }
        }

        // --- the end: bursts out, burns down, goes out ---
        private void End()
        {
            float R = radius, k = Mathf.Sqrt(R / 8f);

            // turn the sphere off
            if (body) body.SetActive(false);

            var fx = SxK.Root("black_dome_end", transform.position);
            var f = fx.transform;

            // one more flash, then expand and vanish
            SxK.Star(f, Vector3.up * 1.5f, R * 2f, 0.1f, SsTones.Ember, 3f);
            // The white disc lasts Open seconds, the same short time as the opening.
            new NrP(f, "disc").Life(Open, Open).Size(R * 0.9f, R * 0.9f).Burst(1)
                .Point().At(Vector3.up * 1.5f).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 3f, true))
                .Color(Color.white).SizeOver(NrCurves.Shrink);

            // circle on the ground that expands and keeps its real fade
            SxK.GroundRing(f, Vector3.zero, 2f * R * 2.2f, 0.5f, new NrTone
            {
                core = Color.white,
                body = SsTones.Ember,
                dark = SsTones.BlackRim,
                glow = 1.8f
            }, 1.9f);

            // fire blown outward in one curve (the sphere's energy going out)
            new NrP(f, "blades").Life(0.3f, 0.5f).Speed(24f * k, 38f * k).Size(0.9f * k, 1.8f * k).Burst(34)
                .Circle(R * 0.8f, 0f, true).At(Vector3.up * 0.8f).Rot3D()
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Crescent).Color(SsTones.Black, SsTones.BlackRim)
                .SizeOver(NrCurves.Pop).Drag(0.18f).Spin3D(900f);

            // the dark sphere flies apart one more way, with a round wall flying out a little faster after
            SxK.Black(f, "burst", false, p => p.Life(0.4f, 0.7f).Speed(12f * k, 24f * k).Size(0.5f * k, 1.1f * k)
                .Burst(36).Hemi(R * 0.3f, 1f).Rot3D().SizeOver(NrCurves.Pop).Drag(0.14f).Force(Vector3.up * 2f).Spin3D(160f));
            new NrP(f, "shell").Life(0.32f, 0.32f).Size(2.4f * R, 2.4f * R).Burst(1)
                .Point().Rot3D().Color(SsTones.BlackRim).Mesh(NrMat.Erode(1.5f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0f, 0.45f), (0.3f, 0.36f), (1f, 0.2f));

            // ash, pebbles and fine dust scattered around
            SnK.DustRing(f, R * 0.8f, 18f * k, 40, 0.85f * k, 1.7f);
            NrFx.Pebbles(f, 20, 12f * k, 0.22f);

            // fire and dust lifted before it burns: it burns down as it goes (rise rate fades)
            float burnFor = 2f;
            var fall = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 0.8f), new Keyframe(1f, 0f));
            foreach (var ps in SxK.Black(f, "after", true, p => p
                .Duration(burnFor).Life(0.35f, 0.7f).Speed(0.05f, 0.3f)
                .Size(0.7f * k, 1.6f * k).Circle(R * 0.8f, 1f, true)
                .SizeOver(NrCurves.C(0f, 0f, 0.08f, 1f, 0.22f, 0.7f, 0.38f, 0.95f, 0.58f, 0.6f, 0.78f, 0.48f, 1f, 0f))
                .Force(Vector3.up * 3f).Max(500)))
            {
                var emi = ps.emission;
                // The after-burn rate is 6·R² held between 80 and 260 (R = 8 gives 384, so 260),
                // and the fall curve lowers it to 0.8 of that halfway and to zero by the end of
                // burnFor.
                emi.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(6f * R * R, 80f, 260f), fall);
            }
            // rising embers: tilted along their direction of movement, with an emission curve that fades from the start
            var afterEm = new NrP(f, "after_embers").Duration(burnFor).Life(0.4f, 0.8f).Speed(0.5f, 2f)
                .Size(0.04f, 0.09f).Circle(R * 0.8f, 1f, true).At(Vector3.up * 0.2f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0)
                .Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Flicker)
                .Force(Vector3.up * 3f).Noise(1.2f, 0.5f, true, 0.5f).Max(120).ps;
            var ae = afterEm.emission;
            // The ember rate uses the same fall curve, so both after-effects burn down together: R
            // = 8 starts at 80 a second.
            ae.rateOverTime = new ParticleSystem.MinMaxCurve(10f * R, fall);

            // the stuff lifted before it ends now flies off one more way, falling out of the air a little faster (like burning down)
            if (lift)
            {
                // DropSpeed is set before Fling, so the flung pieces come down at the new, faster
                // speed.
                lift.DropSpeed = 14f;
                lift.Fling(transform.position, 13f * k);
            }

            SxK.Shake(transform.position, 22f + R * 0.5f);
            // The end root outlasts the after-burn by 1.6 seconds, so the last embers can fade out
            // before it is removed.
            SxK.Go(fx, burnFor + 1.6f);
        }
    }

    // ignite: a small black sphere caught on the shuriken. it hangs low, wraps around itself, pulls at the ground, and shoots out a lot of fire.
    // the shuriken flies with it. if the shuriken moves, all the pieces (the sphere, the blades, the tips, the tails) are recolored,
    // so it STAYS BLACK while it moves.
    public class SxIgnite : MonoBehaviour
    {
        private float size = 1f;
        private float t;

        // to use it: SxIgnite.On(shuriken) — recolors the shuriken and puts the fire in as one, nothing is added outside
        // (if it were a separate object, moving the shuriken would get left behind)
        public static SxIgnite On(Transform shuriken)
        {
            if (!shuriken) return null;
            // The shuriken component is searched for above and then below, so the effect can be
            // started from either the shuriken's child or its root; if none is found, the given
            // transform is used and the size stays 1.
            var sn = shuriken.GetComponentInParent<SnShuriken>() ?? shuriken.GetComponentInChildren<SnShuriken>();
            var host = sn ? sn.transform : shuriken;
            var old = host.GetComponent<SxIgnite>();
            // Calling On again returns the existing effect, so a shuriken is never restyled twice
            // or given a second set of flames.
            if (old) return old;
            var ig = host.gameObject.AddComponent<SxIgnite>(); // the component stays on the moving object, so the fire stays on the shuriken
            // The size is held to at least 0.4, so R = size·2.6 is never below 1.04.
            ig.size = sn ? Mathf.Max(0.4f, sn.size) : 1f;
            ig.Catch(host);
            // The restyle runs after Catch so the flash is built at the old look's spot, and
            // before Flames so the flames' own children are not renamed or recolored.
            ig.Restyle(host);
            ig.Flames(host);
            return ig;
        }

        // the instant: a small spin and a circle as it switches to black
        private void Catch(Transform host)
        {
            float R = size * 2.6f;
            var fx = SxK.Root("ignite", host.position);
            var f = fx.transform;
            SxK.Star(f, Vector3.zero, R * 2.6f, 0.1f, SsTones.Sharingan.body, 2.8f);
            SxK.Star(f, Vector3.zero, R * 1.4f, 0.07f, Color.white, 3f, false);
            new NrP(f, "ring").Life(0.22f, 0.22f).Size(R * 3.2f, R * 3.2f).Burst(1)
                .Point().Billboard(NrMat.Cut(MdTex.RingThin, 0.25f, 1.8f, true))
                .Steps((0f, SsTones.Ember), (0.4f, SsTones.BlackRim), (0.75f, SsTones.Black))
                .SizeOver(NrCurves.Shock);
            SxK.Shell(f, Vector3.zero, R * 2.4f, 0.24f, SsTones.BlackRim, 1.4f); // expand and go out: it switched to black
            SxK.Black(f, "catch", false, p => p.Life(0.25f, 0.45f).Speed(4f * size, 10f * size).Size(0.25f * R, 0.5f * R).Burst(18)
                .Sphere(0.3f * R, 1f).Rot3D().SizeOver(NrCurves.Pop).Drag(0.2f).Force(Vector3.up * 4f).Spin3D(200f));
            SxK.Black(f, "leap", true, p => p.Life(0.3f, 0.5f).Speed(2f, 6f).Size(0.5f * R, 1f * R).Burst(14)
                .Sphere(0.5f * R, 1f).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.75f, 1f, 0f)).Force(Vector3.up * 3f));
            SxK.Go(fx, 0.9f);
            SxK.Shake(host.position, 8f);
        }

        // every material and color on the shuriken is switched to black once, when it was caught, so it stays black while it moves
        private void Restyle(Transform host)
        {
            foreach (var mr in host.GetComponentsInChildren<MeshRenderer>(true))
                switch (mr.name)
                {
                    // sharedMaterial replaces the material on the renderer itself, not on a
                    // per-renderer copy.
                    case "shellA": mr.sharedMaterial = NrMat.CutTint(NrTex.Swirl, 0.5f, SsTones.Black, 1f, true); break;      // black-red
                    case "shellB": mr.sharedMaterial = NrMat.CutTint(NrTex.Swirl2, 0.5f, SsTones.BlackRim, 1.5f, true); break; // red-black
                    case "ring": mr.sharedMaterial = NrMat.Tint(SsTones.BlackRim, 1.7f, true); break;
                    case "edge": mr.sharedMaterial = SnMat.Hull(SsTones.BlackRim, 1.6f); break;
                }
            foreach (var arc in host.GetComponentsInChildren<NrArc>(true))
            { arc.core = SsTones.Ember; arc.body = SsTones.BlackRim; arc.rim = SsTones.Black; }
            foreach (var bl in host.GetComponentsInChildren<NrBlades>(true))
            { bl.core = SsTones.Ember; bl.body = SsTones.Black; bl.rim = SsTones.BlackRim; }
            foreach (var tr in host.GetComponentsInChildren<TrailRenderer>(true))
            { tr.startColor = SsTones.BlackRim; tr.endColor = SsTones.Black; }
            foreach (var ps in host.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Particle systems are matched by name; systems with other names keep their
                // colors.
                switch (ps.name)
                {
                    case "glints": case "pull": case "spill":
                        main.startColor = new ParticleSystem.MinMaxGradient(SsTones.Ember, SsTones.BlackRim); break; // two-tone (ghosts through the sphere)
                    case "puffs":
                        main.startColor = SsTones.Black; ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = NrMat.Flat(1.1f, true); break;
                    case "rings": // rings step from ember to the dark rim over their life
                        var col = ps.colorOverLifetime; col.enabled = true;
                        col.color = new ParticleSystem.MinMaxGradient(NrK.Steps((0f, SsTones.Ember), (0.5f, SsTones.BlackRim))); break;
                }
            }
        }

        // black fire around the sphere
        private void Flames(Transform host)
        {
            float R = size * 2.6f;
            // Layer 2 is Unity's Ignore Raycast layer.
            const int layer = 2; // ignore raycast: it is around a moving object, so it never hits anything

            // a child of the shuriken, so it moves with it
            var go = new GameObject("JJK_sxfx_ignite_flames"); go.SetActive(false); go.layer = layer;
            var t = go.transform;
            t.SetParent(host, false);
            // Dividing by the host's x scale cancels its scale, so the flames keep world size; the
            // 0.01 floor prevents division by zero, and this assumes uniform scale.
            t.localScale = Vector3.one / Mathf.Max(0.01f, host.lossyScale.x); // keep the same size even if the size is changed
            // flames licking up around the sphere, lumps thrown off it and embers drifting around
            SxK.Black(t, "tongues", true, p => p.Loop(1f).Rate(40f).Life(0.22f, 0.4f).Speed(0.5f, 1.5f).Size(0.16f * R, 0.32f * R)
                .Sphere(0.3f * R, 0.3f).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.72f, 0.5f, 0.9f, 1f, 0f))
                .Force(Vector3.up * 4f).Max(300));
            SxK.Black(t, "lumps", false, p => p.Loop(1f).Rate(14f).Life(0.3f, 0.5f).Speed(1f, 3f).Size(0.08f * R, 0.16f * R)
                .Sphere(0.25f * R, 1f).Rot3D().SizeOver(NrCurves.Pop).Drag(0.2f).Force(Vector3.up * 3f).Spin3D(160f).Max(120));
            new NrP(t, "embers").Loop(1f).Rate(40f).Life(0.3f, 0.6f).Speed(1.5f, 5f).Size(0.04f, 0.1f).Sphere(0.6f * R, 1f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f, true), 0, 0).Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Flicker)
                .Noise(1.2f, 0.6f, true, 0.5f).Max(160);

            // tips rising from the blades
            var bl = host.GetComponentInChildren<NrBlades>(true);
            if (bl)
            {
                var tips = new GameObject("tips").transform;
                // The tips hang from the blades' parent, or from the host if there is none, so
                // they follow the same transform as the blades.
                tips.SetParent(bl.transform.parent ? bl.transform.parent : host, false);
                tips.localScale = Vector3.one;
                SxK.Black(tips, "tips", true, p => p.Loop(1f).Rate(50f).Life(0.18f, 0.35f).Speed(0.3f, 1.2f).Size(0.14f * R, 0.28f * R)
                    .Circle(bl.radius * 0.95f, 0.15f, true).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.72f, 1f, 0f))
                    .Force(Vector3.up * 4f).Max(300));
            }

            FxUtil.SetLayer(go);
            go.SetActive(true);
        }

        // a small shake shortly after it catches
        private void Update()
        {
            t += Time.deltaTime;
            // This window is 0.05 seconds wide, so at high frame rates the shake can fire on
            // several frames, and a very long frame can skip it entirely.
            if (t > 0.3f && t < 0.35f) SxK.Shake(transform.position, 2f);
        }
    }
}
