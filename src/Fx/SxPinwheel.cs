/*
 * Builds and animates a dark-fire wheel effect that rolls along the ground, then bursts when its
 * life ends. Make creates the root object, clamps the radius, builds every visual and emitter
 * once, and shows the result. Nothing here moves the object: Update derives its velocity from how
 * its position changes between frames, and uses that velocity to steer the ground emitters, the
 * hover lift and the debris. LateUpdate then spins and scales the parts around the lifted centre.
 * Burst starts a 0.08 second pinch, and once it runs out Update calls Pop and destroys the object.
 */
using System.Collections.Generic;
using NR.Abilities;
using NR.Fx;
using UnityEngine;

namespace NR.Fx
{
    // Rolling wheel of dark fire: counter-spinning shells, glowing bands and blades
    // on a camera-facing disc, with ground debris while it rolls. Bursts at the end
    // of its life.
    public class SxPinwheel : MonoBehaviour
    {
        /// <summary>
        /// Make clamps this to 1–12. The visible body uses half of it, and the ground and lift
        /// logic use the full value.
        /// </summary>
        public float radius = 4f;

        Transform vis, core, shellA, shellB, disc, arrow, haloT;
        readonly List<Transform> pivots = new List<Transform>();
        readonly List<Vector3> axes = new List<Vector3>();
        readonly List<float> speeds = new List<float>();
        readonly List<NrArc> bands = new List<NrArc>();
        NrBlades blades;
        ParticleSystem plough, chunks, burn, embers;
        ParticleSystem burnRim;
        Transform groundAt, fxT;
        Vector3 fwd, lastPos, vel, jit;
        float t, spin, grow, nextJit, nextShake;
        float groundCheck, travelled, lift;
        bool placed;

        /// <summary>
        /// A value below zero means no burst has started. From zero upward it counts seconds since
        /// Burst, and both Update and LateUpdate branch on it.
        /// </summary>
        float burstT = -1f;
        /// <summary>
        /// Starts high, so the wheel is not rolling and gets no lift until the first ground check:
        /// the target lift clamps to 0, and 99 exceeds radius + 2.5 even at the 12 cap.
        /// </summary>
        float above = 99f;

        /// <summary>
        /// Visual centre, raised by the smoothed lift. The pinch and the burst spawn here rather
        /// than at the transform.
        /// </summary>
        public Vector3 Centre => transform.position + Vector3.up * lift;

        public static SxPinwheel Make(Vector3 at, Vector3 dir, float radius)
        {
            var go = SxK.Root("pinwheel", at, Quaternion.identity);
            var p = go.AddComponent<SxPinwheel>();
            p.radius = Mathf.Clamp(radius, 1f, 12f);
            p.fwd = SxK.Flat(dir, Vector3.forward);
            p.lastPos = at;
            p.Build();
            FxUtil.SetLayer(go);
            go.SetActive(true);
            return p;
        }

        void Build()
        {
            float r = radius;
            float d = r * 0.5f;              // visible radius
            vis = new GameObject("vis").transform;
            vis.SetParent(transform, false);
            var black = new Material[] { NrMat.Tint(SsTones.Black) };

            // CORE and SHELLS, with an outlined edge around the core.
            core = NrK.MeshObj("core", vis, NrMesh.Ball, black).transform;
            NrK.MeshObj("edge", core, NrMesh.Ball, new[] { SnMat.Hull(SsTones.BlackRim, 1.7f) }).transform.localScale = Vector3.one * 1.12f;
            shellA = NrK.MeshObj("shellA", vis, NrMesh.Sphere, new[] { NrMat.CutTint(NrTex.Swirl, 0.5f, SsTones.Black) }).transform;
            shellB = NrK.MeshObj("shellB", vis, NrMesh.Sphere, new[] { NrMat.CutTint(NrTex.Swirl2, 0.5f, SsTones.BlackRim, 1.5f) }).transform;
            shellA.localRotation = Random.rotation;
            shellB.localRotation = Random.rotation;

            // BANDS. Three ring segments at random orientations around the centre, dark
            // body with ember-glowing cores, so you can see it turning.
            for (int k = 0; k < 3; k++)
            {
                var piv = new GameObject("band" + k).transform;
                piv.SetParent(vis, false);
                piv.localRotation = Random.rotation;
                var arc = NrArc.Make(piv, "arc", 1.6f, 1.2f);
                arc.hold = true;
                arc.drawEvery = 1f / 12f;
                // Thick ribbons, or it reads as hair.
                arc.segments = 30;
                // With radius 4, d is 2, so each band has a radius of 1.2–1.5 and a width of
                // 0.24–0.36.
                arc.radius = d * Random.Range(0.6f, 0.75f);
                arc.width = d * Random.Range(0.12f, 0.18f);
                arc.sweep = Random.Range(200f, 290f);
                arc.core = SsTones.Ember; arc.body = SsTones.BlackRim; arc.rim = SsTones.Black;
                arc.coreShare = 0.3f; arc.rimShare = 0.3f; arc.rag = 0.4f;
                pivots.Add(piv);
                bands.Add(arc);
                // One axis and one signed speed per band, stored at the band's index. LateUpdate
                // also reuses axes[0] and axes[1] for the two shells.
                axes.Add(Random.onUnitSphere);
                // 500–900 degrees per second, with a random sign so the bands turn both ways.
                speeds.Add(Random.Range(500f, 900f) * (Random.value < 0.5f ? -1f : 1f));
            }

            // THE DISC. It turns toward the camera and carries the ember ring and the blades.
            disc = new GameObject("disc").transform;
            disc.SetParent(vis, false);
            NrK.MeshObj("ring", disc, NrMesh.BandThin, new[] { NrMat.Tint(SsTones.Ember, 1.6f) }).transform.localScale = Vector3.one * r * 1.7f;
            blades = NrBlades.Make(disc, "blades", r * 1.15f, d * 0.4f);
            blades.core = SsTones.Ember;
            blades.body = SsTones.Black;
            blades.rim = SsTones.BlackRim;

            // Direction arrow.
            arrow = SsK.Obj("arrow", vis, SsMesh.Arrow(SsTones.BlackRim, SsTones.Black, SsTones.Ember), SsMat.Shelled(1.6f)).transform;
            arrow.localScale = Vector3.one * r * 1.9f;

            var fx = new GameObject("fx"); fx.transform.SetParent(transform, false);
            fxT = fx.transform;                      // carries the hover lift

            haloT = new GameObject("halo").transform;
            haloT.SetParent(disc, false);
            // Square-root scaling for the halo's rate and size. Radius 4 gives 1, radius 9 gives
            // 1.5, and radius 1 gives 0.5.
            float kr = Mathf.Sqrt(r / 4f);
            // The sparkle that runs around the wheel.
            SxK.Black(haloT, "halo", true,
                p => p.Loop(1f).Rate(70f * kr).Life(0.22f, 0.4f).Speed(0.5f, 1.5f)
                    .Size(0.45f * kr, 0.9f * kr)
                    .Circle(r * 1.1f, 0.1f, flat: true)
                    .SizeOver(NrCurves.C(0f, 0, 0.1f, 1, 0.3f, 0.72f, 0.5f, 0.9f, 1, 0))
                    .Force(Vector3.up * 4f)
                    .Max(400));

            // Tumbling dark lumps around the core.
            SxK.Black(fxT, "lumps", false,
                p => p.Loop(1f).Rate(14f).Life(0.3f, 0.5f).Speed(1f, 3f)
                    .Size(0.25f * kr, 0.5f * kr)
                    .Sphere(d * 0.6f, 1)
                    .Rot3D()
                    .SizeOver(NrCurves.Pop)
                    .Drag(0.2f, 0f, 0f)
                    .Force(Vector3.up * 3f)
                    .Spin3D(160f)
                    .Max(120));

            // Fire inside it, spinning: ember sparks fading to black.
            embers = new NrP(fxT, "embers")
                .Loop(1f).Rate(50f).Life(0.3f, 0.7f).Speed(2f, 7f).Size(0.06f, 0.14f)
                .Sphere(r * 0.8f, 1)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), 0, 0)
                .Color(SsTones.Ember, SsTones.BlackRim)
                .SizeOver(NrCurves.Flicker)
                .Noise(1.5f, 0.6f)
                .Max(200).ps;

            // GROUND: dust, rocks and scorch clouds thrown up where the wheel rolls.
            groundAt = new GameObject("ground").transform;
            groundAt.SetParent(fxT, false);
            // All ground emitters start at rate 0. Update raises their rates only while the wheel
            // is rolling.
            plough = new NrP(groundAt, "plough")
                .Loop(1f).Rate(0f).Life(0.5f, 0.9f).Speed(6f, 12f).Size(0.5f, 1.1f)
                .Circle(r * 0.5f, 0.3f, flat: true)
                .Rot3D()
                .Vel(Vector3.up * 4f, false)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate)
                .Drag(0.12f, 0f, 0f)
                .Spin3D(40f)
                .Max(260).ps;
            chunks = new NrP(groundAt, "chunks")
                .Loop(1f).Rate(0f).Life(0.8f, 1.3f).Speed(5f, 11f)
                .Size(0.12f, 0.35f).Circle(r * 0.45f, 0.3f, flat: true)
                .Rot3D()
                .Vel(Vector3.up * 6f, false)
                .Gravity(2.4f)
                .Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold)
                .Spin3D(300f)
                .Collide(0.3f, 0.5f, 0f)
                .Max(160).ps;
            var burnT = new GameObject("burn").transform;
            burnT.SetParent(groundAt, false);
            var bs = SxK.Black(burnT, "burn", true,
                p => p.Loop(1f).Rate(0f).Life(0.5f, 0.9f).Speed(0f, 0.4f)
                    .Size(0.7f, 1.5f)
                    .Circle(r * 0.35f, 1f, flat: true)
                    .SizeOver(NrCurves.C(0f, 0, 0.1f, 1, 0.3f, 0.7f, 0.55f, 0.85f, 1, 0))
                    .Force(Vector3.up * 3f)
                    .Max(300));
            // The array returned for the burn is split into two systems. Update drives both with
            // the same rate.
            burn = bs[0]; burnRim = bs[1];
            // Sizes every part once before the first frame, while grow is still zero.
            Apply();
        }

        /// <summary>
        /// A second call does nothing once a burst is under way.
        /// </summary>
        public void Burst()
        {
            if (burstT >= 0f) return;
            burstT = 0f;
            // Stops emission only, so particles already alive finish their lifetimes while the
            // wheel pinches.
            foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var g = SxK.Root("pinwheel_pinch", Centre);
            // One brief pinch: a short bright ring that draws in on itself.
            new NrP(g.transform, "pinch").Life(0.08f, 0.08f).Size(radius * 4.4f, radius * 4.4f).Burst(1)
                .Point().Billboard(NrMat.Cut(MdTex.Ring, 0.25f)).Color(SsTones.Ember)
                .SizeOver(NrCurves.C(0f, 1, 1f, 0.1f));
            SxK.Go(g, 0.3f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Outside battle the effect destroys itself once it is more than a second old.
            if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }

            if (burstT >= 0f)
            {
                burstT += dt;
                if (burstT >= 0.08f) { Pop(); Destroy(gameObject); }
                return;
            }
            // After 20 seconds the wheel bursts by itself.
            if (t > 20f) { Burst(); return; }

            // Grows from 0 to 1 over 0.18 seconds.
            grow = Mathf.Min(1f, grow + dt / 0.18f);
            Vector3 p = transform.position;
            Vector3 v = (p - lastPos) / Mathf.Max(0.0001f, dt);
            // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives a blend factor of
            // about 0.15 toward the new velocity each frame.
            vel = Vector3.Lerp(vel, v, 1f - Mathf.Exp(-10f * dt));
            travelled += (p - lastPos).magnitude;
            lastPos = p;
            Vector3 fl = vel; fl.y = 0;
            // Travel direction changes only when horizontal speed exceeds 1 unit per second, so a
            // stopped wheel keeps its last heading.
            if (fl.sqrMagnitude > 1f) fwd = fl.normalized;

            groundCheck -= dt;
            if (groundCheck <= 0f)
            {
                // The ground is probed every 0.06 seconds, not every frame. The emitter anchor
                // follows the probe and faces along fwd.
                groundCheck = 0.06f;
                above = SnK.Above(p);
                if (groundAt) { groundAt.position = SxK.Ground(p) + Vector3.up * 0.15f; groundAt.rotation = Quaternion.LookRotation(fwd); }
            }

            // Ride the ground and lift with smoothing, so it never snaps through terrain.
            float target = Mathf.Clamp(radius * 0.6f - above, 0f, radius * 0.6f);
            // On the first frame the lift jumps straight to the target. After that it eases toward
            // it.
            lift = placed ? Mathf.Lerp(lift, target, 1f - Mathf.Exp(-8f * dt)) : target;
            placed = true;
            // Ground effects run only while the height reading is under radius + 2.5.
            bool rolling = above < radius + 2.5f;
            float mph = vel.magnitude;
            // At a speed of 5, plough emits 50 per second, chunks 16, and each burn system 38.5.
            // Burn stays off at speeds of 2 or less.
            Rate(plough, rolling ? 30f + mph * 4f : 0f);
            Rate(chunks, rolling ? 10f + mph * 1.2f : 0f);
            Rate(burn, rolling && mph > 2f ? 26f + mph * 2.5f : 0f);
            Rate(burnRim, rolling && mph > 2f ? 26f + mph * 2.5f : 0f);
            // Screen shake repeats at most every 0.22 seconds while rolling.
            if (rolling && t >= nextShake) { nextShake = t + 0.22f; SxK.Shake(p, 5f); }
            // Debris scatters behind it as it goes: a few chunks every so many metres.
            if (rolling && travelled > 7f)
            {
                travelled = 0f;
                SnDebris.Throw(SxK.Ground(p), radius * 0.6f, 3, outward: 9f, up: 5f, hang: 0.22f);
            }
        }

        static void Rate(ParticleSystem p, float r)
        {
            // Tolerates an emitter that was never assigned or has been destroyed.
            if (!p) return;
            var m = p.emission; m.rateOverTimeMultiplier = r;
        }

        void LateUpdate()
        {
            if (!vis) return;
            float dt = Time.deltaTime;
            // Jitter refreshes 24 times per second with an offset of up to 3% of the radius, which
            // gives a stepped shimmer instead of smooth motion.
            if (t >= nextJit) { nextJit = t + 1f / 24f; jit = Random.insideUnitSphere * radius * 0.03f; }

            // During the burst the whole wheel pinches in on its own centre.
            float pk = burstT >= 0f ? 1f - burstT / 0.08f : 1f;
            vis.position = Centre + jit;
            if (fxT) fxT.localPosition = Vector3.up * lift;
            // Resetting the world rotation keeps the shells and bands spinning in their own
            // frames, whatever rotation the root has.
            vis.rotation = Quaternion.identity;

            // The burst spins three times as fast.
            float rate = burstT >= 0f ? 3f : 1f;
            // The fallback axes only apply if Build made no bands.
            shellA.Rotate(axes.Count > 0 ? axes[0] : Vector3.up, 700f * dt * rate, Space.Self);
            shellB.Rotate(axes.Count > 1 ? axes[1] : Vector3.right, -520f * dt * rate, Space.Self);
            for (int i = 0; i < pivots.Count; i++)
                pivots[i].Rotate(axes[i], speeds[i] * dt * rate, Space.Self);
            disc.rotation = DiscRotation();
            spin += 600f * dt * rate;
            if (blades) blades.transform.localRotation = Quaternion.Euler(0, spin, 0);
            // The arrow points along the travel direction and rolls about it at 0.6 of the blade
            // spin.
            if (arrow) arrow.rotation = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(0, 0, spin * 0.6f);
            Apply(Mathf.Lerp(0.2f, 1f, pk));
        }

        // Scales every part by the eased grow, times the pinch factor.
        void Apply(float pk = 1f)
        {
            float r = radius * 0.5f;
            float g = MdK.Pop(grow, 1.15f) * pk;
            float breath = 1f + 0.05f * Mathf.Sin(t * 40f);
            core.localScale = Vector3.one * r * 0.62f * g * breath;
            shellA.localScale = Vector3.one * r * g;
            shellB.localScale = Vector3.one * r * 1.1f * g;
            foreach (var b in bands) b.scale = g;
            if (blades) blades.scale = g * (1f + 0.04f * Mathf.Sin(t * 55f));
            // Clamped just above zero so the disc never collapses to a zero scale.
            disc.localScale = Vector3.one * Mathf.Max(0.001f, g);
            if (arrow) arrow.localScale = Vector3.one * radius * 1.9f * g;
        }

        // The disc stands tilted toward the camera, facing along the travel direction.
        Quaternion DiscRotation()
        {
            var cam = CamUtil.Main;
            Vector3 n = cam ? (cam.transform.position - transform.position) : -fwd;
            if (n.sqrMagnitude < 0.0001f) n = Vector3.back;
            n.Normalize();
            Vector3 up = (Vector3.up * 0.35f + n).normalized;
            Vector3 f = Vector3.ProjectOnPlane(fwd, up);
            if (f.sqrMagnitude < 0.0001f) f = Vector3.ProjectOnPlane(Vector3.forward, up);
            return Quaternion.LookRotation(f.normalized, up);
        }

        /// <summary>
        /// Spawns the final flash at the lifted centre on a separate root, so it outlives this
        /// object, which Update destroys right after.
        /// </summary>
        void Pop()
        {
            var g = SxK.Root("pinwheel_burst", Centre);
            var root = g.transform;
            SxK.Star(root, Vector3.zero, radius * 5f, 0.1f, SsTones.Ember, 3f);
            SxK.Star(root, Vector3.zero, radius * 3.2f, 0.08f, Color.white, 3.2f, false, 0f);
            SxK.Black(root, "void", false, p => p.Life(0.12f, 0.12f).Size(radius * 2.2f, radius * 2.2f).Burst(1)
                .Point().Rot3D().SizeOver(NrCurves.C(0f, 0.6f, 0.3f, 1, 1f, 0)));
            SxK.Go(g, 0.4f);
        }
    }
}
