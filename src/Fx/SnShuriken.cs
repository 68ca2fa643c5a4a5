/*
 * Builds and animates a glowing orb that grows blades, arcs and a ring while held, can be thrown,
 * and can pop in mid-air. Make creates an inactive object under the hand, Build adds the visual
 * hierarchy and particle systems, and then the object is switched on. Grow and Hold drive a shared
 * progress value from 0 to 1. Update advances it, and Apply turns it into a scale for each part;
 * reaching 1 fires Complete once. Release unparents the object and moves it by a fixed velocity
 * each frame, while Burst shrinks it for 0.075 s before Pop and destruction. Update handles
 * progress, motion, ground sampling and particle rates; LateUpdate handles jitter, spin, disc tilt
 * and scaling.
 */
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// Spinning shuriken: a charged orb wrapped in arcs and blades, held in the hand and then thrown.
    public class SnShuriken : MonoBehaviour
    {
        /// <summary>
        /// Base scale of the effect. The code keeps comparing it with the reference 0.55 (size /
        /// 0.55), so size 1.1 gives a ratio of 2 for the trail width, particle boost, shake and
        /// ground radius.
        /// </summary>
        public float size = 0.55f;
        public bool lava;
        /// <summary>
        /// Chosen in Build. Release, Burst and Complete read tone.core and tone.body, so they rely
        /// on Build having run, which Make guarantees before returning.
        /// </summary>
        NrTone tone;
        Transform owner, vis, core, shellA, shellB, disc, ringT, rocks;
        // Arcs tilted at random angles, each spinning about its own axis.
        readonly List<Transform> pivots = new List<Transform>();
        /// <summary>
        /// Parallel to pivots. Build appends one entry to each of the four lists per arc, and
        /// LateUpdate indexes axes[i] and speeds[i] by the pivot index, so all four must stay the
        /// same length.
        /// </summary>
        readonly List<NrArc> bands = new List<NrArc>();
        readonly List<Vector3> axes = new List<Vector3>();
        readonly List<float> speeds = new List<float>();
        Vector3 axisA, axisB, vel, lastPos, jit;
        NrBlades blades;
        ParticleSystem pull, spill, glints, dust, pebbles, puffs, rings, embers, smoke;
        Transform dustAt;
        TrailRenderer trail;
        /// <summary>
        /// A value of -1 marks each timer as idle: growDur &gt; 0 means charging, finishDur &gt; 0
        /// means racing to full, and burstT &gt;= 0 means the pop countdown is running.
        /// </summary>
        float growDur = -1f, finishDur = -1f, burstT = -1f;
        float progress, t, nextJit, jitS = 1f, spin, travelled, groundCheck;
        /// <summary>
        /// Starts high so nothing counts as grounded before the first sample. groundCheck starts at
        /// 0, so that sample is taken on the first Update, before any rate reads it.
        /// </summary>
        float above = 99f;
        /// <summary>
        /// Makes Complete fire its pop only once per charge. Grow clears it, and Hold can set it
        /// without a pop.
        /// </summary>
        bool flying, done;

        public Vector3 Position => transform.position;

        // The shuriken is a child of the hand, so the weapon is born with it.
        public static SnShuriken Make(Transform hand, Vector3 local, float size, bool lava = false)
        {
            var go = new GameObject("JJK_snfx_shuriken");
            // Kept inactive while components and children are added, then switched on at the end
            // of Make, once Build has finished.
            go.SetActive(false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            go.layer = 2;

            if (hand) go.transform.SetParent(hand, false);
            go.transform.localPosition = local;
            // Parenting bakes the arm's scale in: counter it for a true-size disc.
            if (hand) go.transform.localScale = Vector3.one / Mathf.Max(0.01f, hand.lossyScale.x);

            var s = go.AddComponent<SnShuriken>();
            s.size = Mathf.Max(0.1f, size);
            s.lava = lava;
            // The root of the hand, used by Facing while not flying. With no hand it is null, and
            // Facing falls back to world forward.
            s.owner = hand ? hand.root : null;
            s.Build();

            FxUtil.SetLayer(go);
            go.SetActive(true);
            return s;
        }

        /// Charge: the shuriken grows from the orb to full size over the given
        /// time while the ground gathers in.
        public void Grow(float seconds)
        {
            // The 0.05 floor keeps the per-frame step dt / growDur finite. Clearing finishDur and
            // done lets a fresh charge pop again. Progress restarts only when the previous charge
            // had reached full.
            growDur = Mathf.Max(0.05f, seconds);
            finishDur = -1f;
            done = false;
            if (progress >= 1f) progress = 0f;
            // Earth answers every shuriken the caster raises, not just the big ones.
            float earth = Mathf.Max(1.2f, size * 4.5f);
            // Radius is at least 1.2 and grows with size; the duration is 95% of the charge. At
            // size 0.55 the radius is 2.475 and the last argument is 1. At size 2.2 the radius is
            // 9.9 and the last argument is sqrt(4) = 2.
            SnK.Gather(transform, transform.position, earth, seconds * 0.95f,
                lava ? SnTones.Lava : SnTones.Gold, lava ? 60f : 80f, Mathf.Sqrt(Mathf.Max(1f, size / 0.55f)));
        }

        /// Charge cut short (the finish arrived): race out the remainder.
        public void Hold()
        {
            // While mid-charge, switches to a 0.1 s finish: from progress 0.4 the remaining 0.6
            // fills in about 0.06 s. If nothing was ever charged, it jumps straight to full and
            // marks done, so no pop fires. A finish already underway is left alone.
            if (growDur > 0f && progress < 1f) { growDur = -1f; finishDur = 0.1f; }
            else if (progress <= 0f) { progress = 1f; done = true; }
        }

        /// Throw: detach from the hand and fly with a smoke trail, rings of
        /// speed and a short ribbon.
        public void Release(Vector3 velocity)
        {
            // Keeps the world position. Unity's module-free local scale is then reset to one,
            // which drops the counter-scale from Make now that there is no parent.
            transform.SetParent(null, true);
            transform.localScale = Vector3.one;
            vel = velocity;
            flying = true;
            // Distance for the speed rings counts only from the release point.
            lastPos = transform.position;
            travelled = 0f;

            // Finish the coalescence so the shuriken never re-forms mid-flight.
            if (progress < 1f) { progress = 1f; growDur = -1f; Complete(); }

            // TRAIL: smoke puffs scaled with the shuriken's size.
            float W = Mathf.Clamp(size / 0.55f, 1f, 2.4f);
            // W scales the puffs. It is 1 at size 0.55 or less and is capped at 2.4 (reached from
            // size 1.32).
            var trailGo = new GameObject("trail");
            // Inactive while its particle systems and ribbon are configured, then switched on once
            // they are ready.
            trailGo.SetActive(false);
            trailGo.transform.SetParent(transform, false);
            puffs = new NrP(trailGo.transform, "puffs")
                .Loop(10f).Life(0.3f, 0.5f).Speed(0.2f, 0.8f)
                .Size(0.3f * W, 0.55f * W)
                .RateDist(1.2f).Sphere(0.25f * W, 1f).Rot3D()
                .Mesh(lava ? NrMat.Lit(NrTones.SmokeLight) : NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                .SizeOver(NrCurves.Hold).Drag(0.3f, 0f, 0f).Spin3D(60f).ps;
            // Expanding RINGS of speed, emitted by distance while flying.
            var rp = new NrP(trailGo.transform, "rings")
                .Loop(10f).Life(0.2f, 0.2f).Size(1f, 1f).Max(40)
                .Mesh(NrMat.Flat(1.8f, true), NrMesh.Ring)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps((0f, tone.core), (0.5f, tone.body));
            // Unity module structs write through to the particle system. 3D start rotation lets
            // the rotation3D passed in Update orient each ring along the flight.
            var rm = rp.ps.main;
            rm.startRotation3D = true;
            // Rate emission is off, so rings appear only through the explicit Emit calls in
            // Update.
            var re = rp.ps.emission; re.enabled = false;
            rings = rp.ps;

            var ribbon = new GameObject("ribbon");
            ribbon.transform.SetParent(trailGo.transform, false);
            trail = ribbon.AddComponent<TrailRenderer>();
            trail.time = 0.12f;                        // ~short streak
            trail.minVertexDistance = 0.15f;
            // At size 0.55 the ribbon is 0.77 wide at its head.
            trail.widthMultiplier = size * 1.4f;
            // Full width at the head, 70% at 35% of its length, tapering to zero at the tail.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.35f, 0.7f), new Keyframe(1f, 0f));
            trail.sharedMaterial = NrMat.Flat(1.6f, true);
            trail.startColor = tone.core;
            trail.endColor = tone.body;
            trail.numCapVertices = 0;
            trail.numCornerVertices = 0;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // Face the camera, not the shuriken's local plane.
            trail.alignment = LineAlignment.View;
            FxUtil.SetLayer(trailGo);
            trailGo.SetActive(true);
        }

        /// Mid-air pinch: a quick ring flash while the shuriken shrinks, then
        /// it pops and is destroyed.
        public void Burst()
        {
            // Repeated calls do nothing. Clearing flying stops the motion, the ring emission and
            // the flight life guards in Update.
            if (burstT >= 0f) return;
            burstT = 0f;
            flying = false;
            if (puffs) puffs.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (trail) trail.emitting = false;
            var go = SnK.Root("shuriken_pinch", transform.position);
            // The flash spans s * 2.2, which is size * 5.72, for example about 3.15 at size 0.55.
            // It shrinks to 10% over its 0.08 s life.
            float s = size * 2.6f;
            new NrP(go.transform, "pinch").Life(0.08f, 0.08f).Size(s * 2.2f, s * 2.2f)
                .Burst(1).Point().Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2.2f, true))
                .Color(tone.core).SizeOver(NrCurves.C(0f, 1f, 1f, 0.1f));
            NrK.Go(go, 0.3f);
        }

        void Build()
        {
            tone = lava ? SnTones.Lava : SnTones.Gold;
            // r is the full size and R is half of it; the arc radii and widths below are random
            // multiples of R.
            float r = size, R = r * 0.5f;          // arcs and blades scale with half the size
            // Example: size 1.1 gives 2. Sizes below 0.55 clamp to 1, and sizes of 4.4 and above
            // clamp to 8.
            float boost = Mathf.Clamp(size / 0.55f, 1f, 8f);   // effect scale for larger shurikens

            vis = new GameObject("vis").transform;
            vis.SetParent(transform, false);

            if (lava)
            {
                core = NrK.MeshObj("core", vis, NrMesh.Ball, NrMat.Tint(SnTones.Lava.core, 2.4f, true)).transform;
                shellA = NrK.MeshObj("crust", vis, NrMesh.Sphere, NrMat.CutTint(NrTex.Noise, 0.42f, SnTones.Crust, 1f, true)).transform;
                shellB = NrK.MeshObj("shellB", vis, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl2, 0.5f, SnTones.Lava.body, 1.6f, true)).transform;
            }
            else
            {
                core = SnK.Orb("core", vis, 1f, 0.1f).transform;
                shellA = NrK.MeshObj("shellA", vis, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl, 0.5f, SnTones.Gold.core, 1.7f, true)).transform;
                shellB = NrK.MeshObj("shellB", vis, NrMesh.Sphere, NrMat.CutTint(NrTex.Swirl2, 0.5f, SnTones.Gold.body, 1.35f, true)).transform;
            }
            // Each instance gets random shell orientations and spin axes, so two shurikens never
            // look alike.
            shellA.localRotation = UnityEngine.Random.rotation;
            shellB.localRotation = UnityEngine.Random.rotation;
            axisA = UnityEngine.Random.onUnitSphere;
            axisB = UnityEngine.Random.onUnitSphere;

            // Three arcs, each tilted at random and spinning about its own axis
            // in either sense.
            for (int i = 0; i < 3; i++)
            {
                var pivot = new GameObject("band" + i).transform;
                pivot.SetParent(vis, false);
                pivot.localRotation = UnityEngine.Random.rotation;
                // Each arc sits on its own randomly rotated pivot. LateUpdate spins the pivot, not
                // the arc.
                var b = NrArc.Make(pivot, "arc", 1.8f, 1.1f);
                b.hold = true;
                b.drawEvery = 1f / 12f;
                b.segments = 30;
                b.radius = R * UnityEngine.Random.Range(1.1f, 1.3f);
                b.width = R * UnityEngine.Random.Range(0.17f, 0.24f);
                b.sweep = UnityEngine.Random.Range(200f, 290f);
                b.core = lava ? SnTones.Lava.core : Color.white;
                b.body = lava ? SnTones.Lava.body : SnTones.Gold.core;
                b.rim = tone.body;
                b.coreShare = 0.4f; b.rimShare = 0.24f;
                b.rag = 0.3f;
                pivots.Add(pivot);
                bands.Add(b);
                axes.Add(UnityEngine.Random.onUnitSphere);
                // Spin rate in degrees per second, between 650 and 1200, with a random sign.
                speeds.Add(UnityEngine.Random.Range(650f, 1200f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f));
            }

            disc = new GameObject("disc").transform;
            disc.SetParent(vis, false);
            ringT = NrK.MeshObj("ring", disc, NrMesh.BandThin, NrMat.Tint(tone.body, 1.7f, true)).transform;  // thin ring in the body tone
            // Blades around the disc: blade tones for gold, crust and lava for
            // the lava variant.
            blades = NrBlades.Make(disc, "blades", r * 2.6f, R * 0.9f);
            if (lava) { blades.core = SnTones.Lava.core; blades.body = SnTones.Lava.body; blades.rim = SnTones.Crust; }
            else { blades.core = SnTones.Blade.core; blades.body = SnTones.Blade.body; blades.rim = SnTones.Blade.dark; }

            // Lava variant: rock chunks fanned out along the blades, four per
            // arm, shrinking toward the tips.
            if (lava)
            {
                rocks = new GameObject("rocks").transform;
                rocks.SetParent(blades.transform, false);
                var rockMat = NrMat.Earth(SnTones.Crust, 0.25f);
                for (int g = 0; g < 4; g++)
                    for (int col = 0; col < 4; col++)
                    {
                        // nn steps 0.2, about 0.42, about 0.63 and 0.85 along each arm.
                        float nn = Mathf.Lerp(0.2f, 0.85f, col / 3f);
                        // Radius is placed between the inner and outer bounds, pulled in by 8%.
                        // For size 0.55, the outermost rock sits at (0.275 + 0.85 * 1.155) * 0.92,
                        // about 1.16.
                        float rad = Mathf.Lerp(R * 0.9f, r * 2.6f, nn) * 0.92f;
                        // The four arms are 90 degrees apart. Each rock is swept further around by
                        // 0.95 * nn^1.5 radians plus a 0.12 offset, which curves the arm.
                        float ang = g * Mathf.PI * 0.5f + 0.95f * Mathf.Pow(nn, 1.5f) + 0.12f;
                        // The seed g * 4 + col + 3 runs from 3 to 18, a different value for each
                        // of the 16 rocks.
                        var rk = MdK.Obj("rock", rocks, MdMesh.Rock(g * 4 + col + 3, 1, 0.3f), rockMat);
                        rk.transform.localPosition = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;
                        rk.transform.localRotation = UnityEngine.Random.rotation;
                        // Rocks shrink from 0.42 r at the root to 0.2 r at the tip, with ±20%
                        // random variation.
                        rk.transform.localScale = Vector3.one * r * Mathf.Lerp(0.42f, 0.2f, nn) * UnityEngine.Random.Range(0.8f, 1.2f);
                    }
            }

            // EFFECTS: particles in the shuriken's tone, driven by Update.
            var fx = new GameObject("fx");
            fx.SetActive(false);
            fx.transform.SetParent(transform, false);
            var fT = fx.transform;
            // orbR is at least 0.8; at size 0.55 it is 0.935. With a speed of -orbR / dt,
            // particles spawned on that sphere move inward at about 3.9 m/s and reach the centre
            // within their life.
            float orbR = Mathf.Max(0.8f, R * 3.4f), dt = 0.24f;
            // Every system starts at rate 0. Update sets the live rates each frame.
            pull = new NrP(fT, "pull").Local().Loop(1f).Rate(0f).Life(dt * 0.8f, dt)
                .Speed(-orbR / dt, -orbR / dt * 0.85f).Size(0.025f * Mathf.Sqrt(boost), 0.05f * Mathf.Sqrt(boost))
                .Sphere(orbR, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2f, true), 5f).Color(tone.core, tone.body)
                .SizeOver(NrCurves.C(0f, .3f, .3f, 1f, 1f, 0f)).Max(200).ps;
            spill = new NrP(fT, "spill").Loop(1f).Rate(0f).Life(0.12f, 0.24f)
                .Speed(2.5f * Mathf.Sqrt(boost), 5f * Mathf.Sqrt(boost)).Size(0.025f * Mathf.Sqrt(boost), 0.05f * Mathf.Sqrt(boost))
                .Sphere(R * 1.05f, 0f).Orbit(0f, 10f, 0f, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2f, true), 4f)
                .Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Max(120).ps;
            glints = new NrP(fT, "glints").Loop(1f).Rate(0f).Life(0.08f, 0.14f).Size(0.18f * boost, 0.36f * boost)
                .Sphere(R * 2.2f, 0.4f).Roll().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f, true)).Color(tone.core)
                .SizeOver(NrCurves.C(0f, .3f, .3f, 1f, 1f, 0f)).Max(30).ps;
            // Dust raised from the ground under the shuriken.
            dustAt = new GameObject("dust_at").transform; dustAt.SetParent(fT, false);
            dust = new NrP(dustAt, "dust").Loop(1f).Rate(0f).Life(0.6f, 1.0f).Speed(0.4f, 1.2f).Size(0.25f * Mathf.Sqrt(boost), 0.5f * Mathf.Sqrt(boost))
                .Circle(1.6f * Mathf.Sqrt(boost), 0.4f, true, 360f).Rot3D().Orbit(0f, 3f, 0f, -1.8f).Force(Vector3.up * 3f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Spin3D(40f).Max(100).ps;
            // Pebbles kicked up, falling back onto the terrain.
            pebbles = new NrP(dustAt, "pebbles").Loop(1f).Rate(0f).Life(0.6f, 1.0f).Speed(0f, .3f)
                .Size(.05f, .12f).Circle(1.4f * Mathf.Sqrt(boost), 1f, true, 360f).Rot3D().Vel(Vector3.up * 1.6f).Gravity(.4f)
                .Orbit(0f, 2f, 0f, -1f).Mesh(NrMat.Earth(NrTones.Rock, .4f), NrMesh.Rocks).Spin3D(200f)
                .SizeOver(NrCurves.Hold).Max(60).ps;
            if (lava)
            {
                embers = new NrP(fT, "embers").Loop(1f).Rate(0f).Life(0.3f, 0.7f).Speed(1f, 3f).Size(0.04f * boost, 0.08f * boost)
                    .Sphere(R * 1.6f).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 2.2f, true)).Color(SnTones.Lava.core, SnTones.Lava.body)
                    .SizeOver(NrCurves.Flicker).Force(Vector3.up * 2f).Noise(1f, 0.8f).Max(80).ps;
                smoke = new NrP(fT, "smoke").Loop(1f).Rate(0f).Life(0.6f, 1.1f).Speed(0.3f, 1f).Size(0.2f * boost, 0.38f * boost)
                    .Sphere(R * 1.2f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeLight), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Force(Vector3.up * 1.2f).Spin3D(40f).Max(50).ps;
            }
            FxUtil.SetLayer(fx);
            fx.SetActive(true);
            // At progress 0, BackOut(0) and Ease(0) are both 0, so every part starts at zero scale
            // and stays hidden until charging begins.
            Apply(0f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            if (burstT >= 0f)
            {
                burstT += dt;
                // Only the countdown runs during a burst. After 0.075 s the object pops and is
                // destroyed, and progress, flight and rates are skipped.
                if (burstT >= 0.075f) { Pop(); Destroy(gameObject); }
                return;
            }

            if (growDur > 0f)
            {
                // Example: with growDur 2 s at 60 fps, progress gains about 0.0083 per frame.
                progress = Mathf.Min(1f, progress + dt / growDur);
                if (progress >= 1f) { growDur = -1f; Complete(); }
            }
            else if (finishDur > 0f)
            {
                progress = Mathf.Min(1f, progress + dt / finishDur);
                if (progress >= 1f) { finishDur = -1f; Complete(); }
            }

            if (flying)
            {
                // Straight-line motion at constant velocity, with no gravity.
                transform.position += vel * dt;
                travelled += (transform.position - lastPos).magnitude;
                lastPos = transform.position;
                // A ring every 1.6 m travelled, facing along the flight.
                if (travelled >= 1.6f && rings)
                {
                    // Resetting to 0 rather than subtracting 1.6 discards any overshoot from a
                    // long frame.
                    travelled = 0f;
                    // Maps the ring's up axis onto the flight direction, using up when the
                    // velocity is near zero. The size is at least 1.4.
                    rings.Emit(new ParticleSystem.EmitParams
                    {
                        position = transform.position, applyShapeToPosition = false,
                        rotation3D = Quaternion.FromToRotation(Vector3.up, vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.up).eulerAngles,
                        startSize = Mathf.Max(1.4f, size * 3.6f),
                    }, 1);
                }
                // Life guards: battle ended / timed out.
                if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
                // t counts from the first Update, so charge time counts toward the 12 s limit.
                if (t > 12f) Destroy(gameObject);
            }

            // Ground height under the shuriken, checked at 10 Hz.
            groundCheck -= dt;
            if (groundCheck <= 0f)
            {
                groundCheck = 0.1f;
                // Sampled every 0.1 s; above feeds the grounded test below.
                above = SnK.Above(transform.position);
                var gp = SnK.Ground(transform.position);
                if (dustAt)
                {
                    dustAt.position = gp + Vector3.up * 0.1f;
                    // Keeps the dust circle level whatever the parent's rotation.
                    dustAt.rotation = Quaternion.identity;
                }
            }

            bool holding = growDur > 0f || finishDur > 0f;
            // Example: size 2.2 gives 2; sizes of 0.55 and below give 1.
            float stretch = Mathf.Sqrt(Mathf.Max(1f, size / 0.55f));
            Rate(pull, holding ? 44f * stretch : 0f);
            Rate(spill, progress > 0.5f ? 24f * stretch : 0f);
            Rate(glints, progress > 0.6f && !lava ? 9f : 0f);
            // At size 2.2, anything within 7 units of the ground counts as grounded.
            bool grounded = above < 3.5f * stretch;
            // Charging past 0.15 gives 34 per second, otherwise flying gives 40, otherwise 0;
            // charging takes precedence.
            Rate(dust, (grounded) && holding && progress > 0.15f ? 34f : (grounded) && flying ? 40f : 0f);
            // Pebbles kick up while charging near the ground.
            Rate(pebbles, grounded && holding && progress > 0.3f ? 18f : 0f);
            Rate(embers, lava && progress > 0.3f ? 26f * stretch : 0f);
            Rate(smoke, lava && progress > 0.5f ? 7f * stretch : 0f);
        }

        /// <summary>
        /// Does nothing on a null system, so the gold variant's missing embers and smoke need no
        /// special case.
        /// </summary>
        static void Rate(ParticleSystem p, float r) { if (p) { var e = p.emission; e.rateOverTimeMultiplier = r; } }

        void LateUpdate()
        {
            if (!vis) return;
            float dt = Time.deltaTime;

            // Jitter, refreshed at 24 Hz; grows while the shuriken charges.
            bool holding = growDur > 0f || finishDur > 0f;
            // Example: charging at progress 0.5 gives f = 0.0575, an offset up to size * 0.0575,
            // and a scale wobble between 0.9425 and 1.0575.
            if (t >= nextJit)
            {
                nextJit = t + 1f / 24f;
                float f = holding ? Mathf.Lerp(0.025f, 0.09f, progress) : 0.03f;
                jit = UnityEngine.Random.insideUnitSphere * size * f;
                jitS = 1f + UnityEngine.Random.Range(-f, f);
            }

            vis.position = transform.position + jit;
            // A world-identity rotation keeps the hand's rotation from turning the visuals. The
            // disc is oriented separately below.
            vis.rotation = Quaternion.identity;

            // Spins three times faster while popping and 1.4 times faster in flight.
            float sp = burstT >= 0f ? 3f : flying ? 1.4f : 1f;
            shellA.Rotate(axisA, 820f * dt * sp, Space.Self);
            shellB.Rotate(axisB, -560f * dt * sp, Space.Self);
            for (int i = 0; i < pivots.Count; i++) pivots[i].Rotate(axes[i], speeds[i] * dt * sp, Space.Self);

            // Tilt the whole disc toward the camera.
            disc.rotation = DiscRotation();
            spin += 720f * dt * sp;
            if (blades) blades.transform.localRotation = Quaternion.Euler(0, spin, 0);

            // pinch runs from 1 down to 0 over the burst. Apply maps it through Lerp(0.2, 1), so
            // parts shrink to 20% rather than vanishing.
            float pinch = burstT >= 0f ? 1f - burstT / 0.075f : 1f;
            Apply(pinch);
        }

        void Apply(float pinch)
        {
            float r = size;
            // The stages overlap: the orb grows over progress 0–0.35, the shells 0.22–0.67, and
            // the blades 0.55–1. BackOut overshoots before settling; BackOut(0.5) is about 1.11.
            float orb = BackOut(Mathf.Clamp01(progress / 0.35f));
            float ring = Ease(Mathf.Clamp01((progress - 0.22f) / 0.45f));
            float blade = BackOut(Mathf.Clamp01((progress - 0.55f) / 0.45f));
            float p = Mathf.Lerp(0.2f, 1f, pinch);
            float shimmer = 1f + 0.05f * Mathf.Sin(t * 47f);
            core.localScale = Vector3.one * r * 0.5f * orb * jitS * shimmer * p;
            shellA.localScale = Vector3.one * r * ring * jitS * p;
            shellB.localScale = Vector3.one * r * 1.08f * ring * jitS * p;
            // The arcs stay hidden until progress 0.2 and reach full size at about 0.87.
            foreach (var b in bands) b.scale = ring * Mathf.Clamp01(progress * 1.5f - 0.3f) * p;
            if (blades) blades.scale = blade * (1f + 0.04f * Mathf.Sin(t * 60f)) * p;
            // Clamped above zero rather than scaled to nothing.
            if (rocks) rocks.localScale = Vector3.one * Mathf.Max(0.001f, blade * p);
            // The ring holds 60% of the shell stage until the blade stage overtakes it.
            ringT.localScale = Vector3.one * r * 2.6f * Mathf.Max(ring * 0.6f, blade) * p;
            ringT.localRotation = Quaternion.Euler(0, spin * 0.35f, 0);
        }

        Quaternion DiscRotation()
        {
            var cam = CamUtil.Main;
            // With no camera, it aims opposite the facing direction; a camera at the orb's own
            // position falls back to world back.
            var toCam = cam ? cam.transform.position - transform.position : -Facing();
            if (toCam.sqrMagnitude < 0.0001f) toCam = Vector3.back;
            toCam.Normalize();
            // The disc's normal points at the camera with an upward bias, so it reads as a tilted
            // face rather than an edge.
            var outVec = (Vector3.up * 0.55f + toCam).normalized;
            var fwd = Vector3.ProjectOnPlane(Facing(), outVec);
            // If the facing direction is parallel to the normal, world forward is projected
            // instead, so LookRotation never gets a zero vector.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(Vector3.forward, outVec);
            return Quaternion.LookRotation(fwd.normalized, outVec);
        }

        Vector3 Facing()
        {
            // Horizontal flight direction while flying, otherwise the owner's horizontal forward,
            // otherwise world forward.
            if (flying && vel.sqrMagnitude > 0.001f) { var f = vel; f.y = 0; if (f.sqrMagnitude > 1e-4f) return f.normalized; }
            if (owner) { var f = owner.forward; f.y = 0; if (f.sqrMagnitude > 1e-4f) return f.normalized; }
            return Vector3.forward;
        }

        /// <summary>
        /// Quadratic ease-out: Ease(0.5) = 0.75.
        /// </summary>
        static float Ease(float u) { return 1f - (1f - u) * (1f - u); }
        static float BackOut(float u)
        {
            const float s = 1.9f; u -= 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        void Complete()
        {
            // Grow clears the flag, so each charge pops once.
            if (done) return;
            done = true;
            var go = SnK.Root("shuriken_pop", transform.position);
            var gt = go.transform;
            // The flash spans 2R and the ring 3R. At size 0.55, R is 1.21, so the ring is about
            // 3.6 across.
            float R = size * 2.2f;
            new NrP(gt, "flash").Life(0.07f, 0.07f).Size(2f * R, 2f * R).Burst(1).Point()
                .Roll().Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 2.8f, true)).Color(tone.core);
            new NrP(gt, "ring").Life(0.18f, 0.18f).Size(3f * R, 3f * R).Burst(1).Point()
                .Rot3D().Mesh(NrMat.Flat(1.8f, true), NrMesh.Ring)
                .Steps((0f, Color.white), (0.4f, tone.body)).SizeOver(NrCurves.Shock);
            new NrP(gt, "glints").Life(0.15f, 0.3f).Speed(6f, 12f).Size(0.05f, 0.09f).Burst(10).Sphere(size * 0.5f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f).Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.3f)
                .Trail(0.25f, NrCurves.Taper, NrMat.Flat(1.8f, true));
            // Shake strength is 3 at size 0.55 or below, and 6 at size 2.2.
            NrK.Shake(transform.position, 3f * Mathf.Sqrt(Mathf.Max(1f, size / 0.55f)));
            NrK.Go(go, 0.6f);
        }

        void Pop()
        {
            var go = SnK.Root("shuriken_burst", transform.position);
            // The flash size is six times the shuriken size.
            SnK.Flash(go.transform, Vector3.zero, size * 6f, tone.core, 3f);
            NrK.Go(go, 0.3f);
        }
    }
}
