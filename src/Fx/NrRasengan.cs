using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

/*
 * Jjk·3 · effects · Selbezo v2 — Rasengan family.
 *
 * Dependency: effects core (FxUtil, the particle DSL NrP, curves and
 *             Combat.Ground).  Vocabulary pieces here: NrRasengan (built on any
 *             hand transform), NrBlades (the shuriken's flat rotating blades —
 *             a procedural mesh).
 *
 * The Rasengan shape (normalised): a limb-scale CORE, two counter-rotating
 * swirling SHELLS forming the sphere, and several spinning SLASH BANDS around
 * the core: sickle arcs with a core→body→rim falloff.
 *
 *   • Blue  — wind tone.
 *   • Red   — fire tone, ember bubbles.
 *   • Giant — more bands; a drifting dust patch on the ground below.
 *   • Shuriken — spinning flat blades on a tilted disc that pop in with a
 *     small overshoot once the ball is past its first stage.
 *
 * One live object per charge, driven by the move via Grow/Hold/Release/Shrink,
 * placed by local position only (the visual does not inherit the hand's
 * rotation).
 */

namespace NR.Fx
{
    /// <summary>
    /// The rasengan itself: built once under a hand transform, then
    /// parented off at release and flung as a projectile ball.
    /// </summary>
    public class NrRasengan : MonoBehaviour
    {
        public enum Kind { Blue, Red, Giant, Shuriken }

        public Kind kind;                       // set before Build
        public float size = 0.35f;              // diameter
        NrTone tone;
        Transform owner;                        // optional: root of the wielder, used for facing
        Transform vis, core, shellA, shellB, ringT, disc, bladesT, dustAt;
        Vector3 axisA, axisB;
        readonly List<Transform> pivots = new List<Transform>();
        readonly List<NrArc> bands = new List<NrArc>();
        readonly List<Vector3> axes = new List<Vector3>();
        readonly List<float> speeds = new List<float>();
        NrBlades blades;
        ParticleSystem pull, spill, bubbles, dust, puffs, rings;
        float progress, growDur = -1f, finishDur = -1f, fade = 1f, shrinkDur = -1f, jitS = 1f;
        bool flying, done;
        Vector3 vel, lastPos, jit;
        float t, nextJit, spin, travelled;

        public Vector3 Position => transform.position;

        /// <summary>Spawns a rasengan of the given kind as a child of the hand transform.</summary>
        public static NrRasengan Make(Transform hand, Vector3 local, Kind kind, float size)
        {
            // The object starts inactive so that Build and the layer setup finish before the
            // component or its children wake up; it is only switched on at the end.
            var go = new GameObject("JJK_nr_rasengan");
            go.SetActive(false);
            // Layer 2 is Unity's built-in Ignore Raycast layer, set before FxUtil.SetLayer is
            // applied to the whole object.
            go.layer = 2;
            if (hand) go.transform.SetParent(hand, false);
            go.transform.localPosition = local;
            var r = go.AddComponent<NrRasengan>();
            // Sizes are floored at 0.05 so the scale factors and particle sizes derived from size
            // never reach zero.
            r.kind = kind; r.size = Mathf.Max(0.05f, size);
            r.owner = hand ? hand.root : null;
            r.Build(); FxUtil.SetLayer(go); go.SetActive(true);
            return r;
        }

        // ============================================================
        // Build

        void Build()
        {
            tone = kind == Kind.Red ? NrTones.Red : NrTones.Blue;
            bool sh = kind == Kind.Shuriken;
            float d = size, r = d * 0.5f;
            // This ratio is clamped to 1..5. For example, size 0.68 gives 2 and size 0.2 gives 1,
            // so small balls never get smaller particles than a standard one.
            float sc = Mathf.Clamp(d / 0.34f, 1f, 5f);          // effect scale vs a standard ball

            vis = new GameObject("vis").transform;
            vis.SetParent(transform, false);

            // core, and two shells around it — the outer one a touch bigger
            core = NrK.MeshObj("core", vis, NrMesh.Ball,
                new[] { NrMat.Tint(tone.core, 2.6f, true) }).transform;
            shellA = NrK.MeshObj("shellA", vis, NrMesh.Sphere,
                new[] { NrMat.CutTint(NrTex.Swirl, 0.50f, tone.body, 1.45f, true) }).transform;
            // Random start rotations and axes keep two balls from swirling in step.
            shellA.localRotation = Random.rotation;
            shellB = NrK.MeshObj("shellB", vis, NrMesh.Sphere,
                new[] { NrMat.CutTint(NrTex.Swirl2, 0.50f, tone.dark, 1.05f, true) }).transform;
            shellB.localRotation = Random.rotation;
            axisA = Random.onUnitSphere; axisB = Random.onUnitSphere;

            // slash bands — wider and sparser so each reads as its own stroke
            int bn = kind == Kind.Giant ? 6 : sh ? 2 : 4;
            for (int i = 0; i < bn; i++)
            {
                var pv = new GameObject("band" + i).transform;
                pv.SetParent(vis, false);
                pv.localRotation = Random.rotation;
                var arc = NrArc.Make(pv, "arc", 1.8f, 1.05f);
                arc.hold = true;
                arc.drawEvery = 1f / 12f;
                arc.segments = 30;
                arc.radius = r * Random.Range(1.10f, 1.32f);
                arc.width = r * Random.Range(0.17f, 0.26f);
                arc.sweep = Random.Range(200f, 290f);
                arc.core = Color.white;
                arc.body = tone.body;
                arc.rim = tone.dark;
                arc.coreShare = 0.40f;
                arc.rimShare = 0.24f;
                arc.rag = 0.30f;
                pivots.Add(pv); bands.Add(arc);
                axes.Add(Random.onUnitSphere);
                // Each band gets 650..1200 degrees per second, in a random direction.
                speeds.Add(Random.Range(650f, 1200f) * (Random.value < 0.5f ? -1f : 1f));
            }

            // outer air ring (plus the spinning blades for shuriken)
            disc = new GameObject("disc").transform;
            disc.SetParent(vis, false);
            ringT = NrK.MeshObj("ring", disc, NrMesh.BandThin,
                new[] { NrMat.Tint(sh ? NrTones.Wind.body : tone.body, 1.5f, true) }).transform;
            ringT.localRotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
            if (sh)
            {
                // the spinning blade cluster on the disc
                blades = NrBlades.Make(disc, "blades", d * 2.7f, r * 0.9f);
            }
            else
            {
                // Only the plain kinds get a fixed random tilt here. For the shuriken, LateUpdate
                // sets the disc rotation every frame from the facing.
                disc.localRotation = Quaternion.Euler(Random.Range(12f, 24f), Random.Range(0f, 360f), 0);
            }

            // particles: pull (in), spill (away), bubbles, dust (giant)
            var fx = new GameObject("fx");
            // The particle host stays inactive while its systems are configured, then is activated
            // once after the layer is set.
            fx.SetActive(false);
            fx.transform.SetParent(transform, false);
            var fxT = fx.transform;
            // The reach is at least 0.7, so tiny balls still pull particles in from a visible
            // distance.
            float reach = Mathf.Max(0.7f, r * 3.2f);
            float dur = kind == Kind.Giant ? 0.32f : 0.24f;     // “stuff pulled in” lifetime
            // The negative speed over one lifetime carries a particle from the sphere of radius
            // reach in to the centre. For example, reach 0.7 and lifetime 0.24 give about -2.9
            // units per second.
            pull = new NrP(fxT, "pull").Local().Loop(1f).Rate(0f)
                .Life(dur * 0.8f, dur).Speed(-reach / dur, -reach / dur * 0.85f)
                .Size(0.025f * Mathf.Sqrt(sc), 0.050f * Mathf.Sqrt(sc))
                .Sphere(reach, 0f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 1.9f, true), 5f, 0f)
                .Color(Color.white, tone.body)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.3f, 1f, 1f, 0f)).Max(200).ps;
            spill = new NrP(fxT, "spill").Loop(1f).Rate(0f)
                .Life(0.12f, 0.22f).Speed(2.0f * Mathf.Sqrt(sc), 4.5f * Mathf.Sqrt(sc))
                .Size(0.025f * Mathf.Sqrt(sc), 0.045f * Mathf.Sqrt(sc))
                .Sphere(r * 1.05f, 0f).Orbit(0f, 10f, 0f, 0f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 1.9f, true), 4f, 0f)
                .Color(Color.white, tone.body).SizeOver(NrCurves.Shrink).Max(120).ps;
            if (kind == Kind.Red)
                bubbles = new NrP(fxT, "bubbles").Loop(1f).Rate(0f)
                    .Life(0.25f, 0.5f).Speed(0.4f, 1.4f).Size(0.035f * sc, 0.08f * sc)
                    .Sphere(r, 1f).Mesh(NrMat.Flat(1.5f, true), new[] { NrMesh.Ball })
                    .Color(tone.body, tone.core).SizeOver(NrCurves.Pop).Force(Vector3.up * 1.5f).Max(80).ps;
            if (kind == Kind.Giant)
            {
                dustAt = new GameObject("dust_at").transform;
                dustAt.SetParent(fxT, false);
                dust = new NrP(dustAt, "dust").Loop(1f).Rate(0f)
                    .Life(0.7f, 1.1f).Speed(0.5f, 1.5f).Size(0.45f, 0.85f)
                    .Circle(2.4f, 0.4f, true, 360f).Rot3D().Orbit(0f, 2.8f, 0f, -2.2f)
                    .Force(Vector3.up * 3.5f)
                    .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Spin3D(40f).Max(120).ps;
            }

            FxUtil.SetLayer(fx);
            fx.SetActive(true);
        }

        // ============================================================

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // A duration of -1 means that phase is inactive. Growing and finishing are exclusive,
            // and each calls Complete once, when progress reaches 1.
            if (growDur > 0f)
            {
                // a deliberate growth window
                progress = Mathf.Min(1f, progress + dt / growDur);
                if (progress >= 1f) { growDur = -1f; Complete(); }
            }
            else if (finishDur > 0f)
            {
                // a held rasengan reaches its full power quickly
                progress = Mathf.Min(1f, progress + dt / finishDur);
                if (progress >= 1f) { finishDur = -1f; Complete(); }
            }
            if (shrinkDur > 0f)
            {
                // Fade falls by dt/shrinkDur, so from 1 it reaches 0 in shrinkDur seconds. The
                // object is then destroyed and the rest of the frame is skipped.
                fade = Mathf.MoveTowards(fade, 0f, dt / shrinkDur);
                if (fade <= 0f) { Destroy(gameObject); return; }
            }
            if (flying)
            {
                transform.position += vel * dt;
                // Distance is summed from real movement each frame, so rings are spaced evenly
                // whatever the frame rate.
                travelled += (transform.position - lastPos).magnitude;
                lastPos = transform.position;
                // rings drop behind the ball in flight
                if (travelled >= 1.6f && rings && fade > 0.5f)
                {
                    travelled = 0f;
                    var rp = new ParticleSystem.EmitParams
                    {
                        position = transform.position, applyShapeToPosition = false,
                        rotation3D = Quaternion.FromToRotation(Vector3.up, vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.up).eulerAngles,
                        startSize = Mathf.Max(1.2f, size * 3.5f)
                    };
                    rings.Emit(rp, 1);
                }
            }

            // fx toggles
            bool grown = (growDur > 0f || finishDur > 0f) && fade > 0.9f;
            Rate(pull, grown ? (kind == Kind.Giant ? 70f : 36f) : 0f);
            // The spill rate grows with the square root of the size ratio. For example, size 1.36
            // gives ratio 4 and 22 × 2 = 44 per second.
            Rate(spill, progress > 0.6f && shrinkDur < 0f ? 22f * Mathf.Sqrt(Mathf.Max(1f, size / 0.34f)) : 0f);
            Rate(bubbles, progress > 0.3f && shrinkDur < 0f ? 14f : 0f);
            if (puffs)
            {
                // The smoke trail stops emitting when the ball is no longer flying or is mostly
                // faded. Live puffs finish their lifetime.
                if (fade < 0.5f || !flying) puffs.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            if (dust)
            {
                var g = Combat.Ground(transform.position);       // floor may be the water
                // Dust shows only when the bottom of the ball is within 1.4 units above the ground
                // point.
                bool ground = transform.position.y - size * 0.5f - g.y < 1.4f;
                // The world rotation is reset so the dust circle lies flat whatever the parent
                // does.
                dustAt.position = g + Vector3.up * 0.1f; dustAt.rotation = Quaternion.identity;
                Rate(dust, ground && progress > 0.15f && shrinkDur < 0f ? 36f : 0f);
            }
        }

        static void Rate(ParticleSystem p, float r)
        {
            // Systems that only some kinds have (bubbles, dust) are null for the others, so null
            // is accepted here and ignored.
            if (!p) return;
            var e = p.emission; e.rateOverTimeMultiplier = r;
        }


        void LateUpdate()
        {
            if (!vis) return;
            float dt = Time.deltaTime;
            bool sh = kind == Kind.Shuriken;

            // The visual follows the ball's position only; its rotation is
            // never inherited from the hand.
            if (t >= nextJit)
            {
                // Jitter and breathing are re-rolled at 24 steps per second rather than every
                // frame, so the wobble reads as steps.
                nextJit = t + 1f / 24f;
                float j1 = (growDur > 0f || finishDur > 0f) ? 0.07f : 0.03f;
                jit = Random.insideUnitSphere * size * j1;                       // visual jitter only
                jitS = 1f + Random.Range(-j1, j1);                               // breathe scale
            }
            vis.position = transform.position + jit;
            // The world rotation is reset every frame, which cancels any rotation inherited from
            // the hand.
            vis.rotation = Quaternion.identity;

            // shuriken: an eased grow over the first part of the charge
            float fadeA = fade;
            // fade multiplies every scale, so shrinking collapses the whole ball to nothing.
            float cv = (sh ? Ease(Mathf.Clamp01(progress / 0.45f)) : GrowCurve(progress)) * fadeA;
            // Everything spins 2.2 times faster while shrinking.
            float shrinkM = shrinkDur > 0f ? 2.2f : 1f;
            float sz = size;
            float mul = 1f + 0.05f * Mathf.Sin(t * 47f);
            core.localScale = Vector3.one * sz * (sh ? 0.5f : 0.46f) * cv * (jitS * mul);
            shellA.localScale = Vector3.one * sz * cv * jitS;
            shellB.localScale = Vector3.one * sz * 1.07f * cv * jitS;
            shellA.Rotate(axisA, 820f * dt * shrinkM, Space.Self);
            shellB.Rotate(axisB, -560f * dt * shrinkM, Space.Self);
            for (int i = 0; i < pivots.Count; i++)
            {
                pivots[i].Rotate(axes[i], speeds[i] * dt * shrinkM, Space.Self);
                // Bands appear from about 0.16 progress and reach full size at about 0.78, because
                // of progress × 1.6 - 0.25.
                bands[i].scale = cv * Mathf.Clamp01(progress * 1.6f - 0.25f);
            }
            
            if (sh)
            {
                // shuriken: the blades pop in with a small overshoot past 40%
                // progress and spin constantly on a disc tilted towards the facing
                float grow = BackOut(Mathf.Clamp01((progress - 0.4f) / 0.6f)) * fadeA;
                Vector3 face = Facing();
                Vector3 tilt = Vector3.Cross(Vector3.up, face);
                // The disc is tilted 55 degrees about the horizontal axis at right angles to the
                // facing. The fallback axis guards the normalise if the cross product vanishes.
                disc.rotation = Quaternion.AngleAxis(55f, tilt.sqrMagnitude > 1e-4f ? tilt.normalized : Vector3.right);
                spin += 700f * dt * shrinkM;
                if (blades)
                {
                    blades.transform.localRotation = Quaternion.Euler(0, spin, 0);
                    blades.scale = grow * (1f + 0.04f * Mathf.Sin(t * 60f));
                }
                // The ring follows whichever is larger, the ball's grow or the blades' pop, so it
                // is already present before the blades come in.
                ringT.localScale = Vector3.one * sz * 2.6f * Mathf.Max(cv, grow);
                ringT.localRotation = Quaternion.Euler(0, spin * 0.35f, 0);
                // The shuriken returns early, so the plain ring scaling and spin below never touch
                // it.
                return;
            }

            // The plain ring fades in between about 0.21 and 0.93 progress.
            ringT.localScale = Vector3.one * sz * 3.1f * cv * Mathf.Clamp01(progress * 1.4f - 0.3f);
            ringT.Rotate(Vector3.up, 520f * dt * shrinkM, Space.World);
        }

        // facing direction: the thrown velocity, else the owner's facing
        Vector3 Facing()
        {
            if (flying && vel.sqrMagnitude > 1e-3f)
            {
                // Only the horizontal part is used, so an upward or downward throw still tilts the
                // disc about a level axis.
                Vector3 v = vel; v.y = 0;
                if (v.sqrMagnitude > 1e-4f) return v.normalized;
            }
            if (owner)
            {
                Vector3 f = owner.forward; f.y = 0;
                if (f.sqrMagnitude > 1e-4f) return f.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// For example, Ease(0.5) is 0.75. Both 0 and 1 map to themselves.
        /// </summary>
        static float Ease(float u) => 1f - (1f - u) * (1f - u);      // easeOutQuad, 0..1

        /// <summary>
        /// Grow curve for the basic (non-shuriken) rasengan: ease-out
        /// throughout, with a small bounce over the last part of the charge.
        /// </summary>
        static float GrowCurve(float u) => Ease(u) * (1f + 0.1f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((u - 0.72f) / 0.28f)));



        /// <summary>A small squashy pop past 1.</summary>
        static float BackOut(float u)
        {
            // BackOut(0) is 0 and BackOut(1) is 1. In between it rises above 1 before settling,
            // and s sets how far.
            const float s = 1.9f;
            u -= 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        void Complete()
        {
            // The done flag makes the pop fire at most once per charge. Grow clears it, and Hold
            // sets it when jumping straight to full, so no pop plays then.
            if (done) return;
            done = true;
            // a flash + ring so the completed ball pops visibly
            var burst = NrK.Root("rasengan_pop", transform.position, Quaternion.identity);
            var bt = burst.transform;
            float pb = size * (kind == Kind.Shuriken ? 1.6f : 1f);      // shuriken pops bigger
            new NrP(bt, "flash").Life(0.06f, 0.06f).Size(1.8f * pb, 1.8f * pb)
                .Burst(1, 0f).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f, true)).Color(tone.core);
            new NrP(bt, "ring").Life(0.16f, 0.16f).Size(3f * pb, 3f * pb).Burst(1, 0f)
                .Point().Rot3D().Mesh(NrMat.Flat(1.7f, true), new[] { NrMesh.Ring })
                .Steps(new[] { (0f, Color.white), (0.4f, tone.body) }).SizeOver(NrCurves.Shock);
            NrK.Go(burst, 0.5f);
        }

        /// <summary>Fades the rasengan out over the given seconds, then removes it.</summary>
        public void Shrink(float seconds)
        {
            shrinkDur = Mathf.Max(0.04f, seconds);
            growDur = -1f;   // charging ends
            finishDur = -1f;
            // A ball that never charged would otherwise scale to zero at once. Setting progress to
            // 1 lets it visibly shrink from full size.
            if (progress <= 0f) progress = 1f;
        }

        /// <summary>Keeps the rasengan alive at full: a running grow is cut short
        /// to a quick finish; an uncharged ball is set straight to full.</summary>
        public void Hold()
        {
            shrinkDur = -1f; fade = 1f;
            if (growDur > 0f && progress < 1f)
            {
                growDur = -1f;
                // A running grow is not cut off instantly. It is finished over 0.1 seconds, so
                // Complete still fires and the pop plays.
                finishDur = 0.1f;
                return;
            }
            if (progress <= 0f) { progress = 1f; done = true; }
        }

        /// <summary>Charges the rasengan up to full over a growth window of the
        /// given seconds.</summary>
        public void Grow(float seconds)
        {
            growDur = Mathf.Max(0.05f, seconds);
            finishDur = -1f; shrinkDur = -1f; fade = 1f; done = false;
            // Regrowing after a full charge restarts from zero. A partial charge continues from
            // where it was.
            if (progress >= 1f) progress = 0f;   // full charge grows from nothing again
        }

        public void Release(Vector3 velocity)
        {
            // Unparenting keeps the world pose, so the ball leaves from the hand's current
            // position.
            transform.SetParent(null, true);
            vel = velocity;
            flying = true;
            lastPos = transform.position;
            travelled = 0f;
            // An uncharged ball is forced to full so the thrown projectile is visible.
            if (progress <= 0f) progress = 1f;
            // a smoke trail and flight rings, both under one trail host
            var trailHost = new GameObject("trail");
            trailHost.SetActive(false);
            trailHost.transform.SetParent(transform, false);
            // bigger balls billow bigger trails
            float rs = Mathf.Max(1f, size / 0.34f);
            puffs = new NrP(trailHost.transform, "puffs").Loop(10f)
                .Life(0.3f, 0.5f).Speed(0.2f, 0.8f).Size(0.25f * rs, 0.45f * rs)
                .RateDist(1.4f).Sphere(0.2f * rs, 1f).Rot3D()
                .Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                .SizeOver(NrCurves.Hold)
                .Drag(0.3f, 0f, 0f).Spin3D(60f).ps;
            var rp = new NrP(trailHost.transform, "rings").Loop(10f)
                .Life(0.2f, 0.2f).Size(1f, 1f).Max(40)
                .Mesh(NrMat.Flat(1.8f, true), new[] { NrMesh.Ring })
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps(new[] { (0f, Color.white), (0.6f, tone.body) });
            var main = rp.ps.main;
            // 3D start rotation must be on for the rotation3D passed to Emit to take effect.
            main.startRotation3D = true;
            var emission = rp.ps.emission;
            // With emission off, rings come only from the explicit Emit calls in Update.
            emission.enabled = false;
            rings = rp.ps;
            FxUtil.SetLayer(trailHost);
            trailHost.SetActive(true);
        }
    }

    /// <summary>
    /// The shuriken's flat blade cluster: N ruffled sickle-blades fanning around
    /// Y from a rotation centre — a procedural mesh whose trailing edge jags
    /// with noise, spun by NrRasengan.
    /// </summary>
    public class NrBlades : MonoBehaviour
    {
        public float radius = 1f, inner = 0.15f, scale = 1f, sweep = 0.95f;
        public int count = 4;
        public Color core = Color.white, body = NrTones.Wind.body, rim = NrTones.Wind.dark;
        Mesh mesh;
        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Color> c = new List<Color>();
        readonly List<int> triA = new List<int>(), triB = new List<int>();
        float seed, t, next;

        public static NrBlades Make(Transform parent, string name, float radius, float inner)
        {
            var go = new GameObject(name);
            go.layer = 2;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            // two submeshes: core and body bands on the first material,
            // the rim band on the second, dimmer one
            mr.sharedMaterials = new[] { NrMat.Flat(1.6f, true), NrMat.Flat(1.1f, true) };
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var r = go.AddComponent<NrBlades>();
            r.radius = radius; r.inner = inner;
            return r;
        }

        void Awake()
        {
            // The mesh is created at runtime and owned by this component, which is why OnDestroy
            // destroys it.
            mesh = new Mesh { name = "JJK_nrfx_blades" };
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
        void OnDestroy() { if (mesh) Destroy(mesh); }

        void LateUpdate()
        {
            t += Time.deltaTime;
            if (t >= next)
            {
                // a new blade contour in 12fps steps
                next = t + 1f / 12f;
                seed = Random.value * 100f;
            }
            Draw();
        }

        void Draw()
        {
            v.Clear(); c.Clear(); triA.Clear(); triB.Clear();
            // At near-zero scale the buffers stay empty and the cleared mesh draws nothing.
            if (scale > 0.01f)
            {
                float thick = radius * 0.42f;
                var cols = new[] { core.linear, body.linear, rim.linear };
                for (int b = 0; b < count; b++)
                {
                    float aC = b * Mathf.PI * 2f / count;
                    int baseV = v.Count;
                    for (int k = 0; k <= 16; k++)
                    {
                        float f = k / 16f;                  // along the blade: inner→tip
                        float rr = Mathf.Lerp(inner, radius, f) * scale;
                        float ang = aC + sweep * Mathf.Pow(f, 1.5f);
                        // The half-width is 0 at both the inner end and the tip, because sin is 0
                        // at 0 and at π, so each blade tapers to points at both ends.
                        float half = thick * scale * Mathf.Sin(Mathf.PI * Mathf.Pow(f, 0.7f)) * (1f - 0.3f * f);
                        Vector3 o = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rr;
                        Vector3 n = new Vector3(-Mathf.Sin(ang), 0, Mathf.Cos(ang));
                        float jag = 1f + 0.45f * (Mathf.PerlinNoise(seed + f * 7f + b * 3.1f, 0.5f) - 0.5f);
                        // Four edge offsets bound the three colour bands. Only the trailing edge
                        // is jagged, by a factor of 1 ± 0.225.
                        float[] ws = { -0.55f, -0.12f, 0.28f, 0.45f * jag };
                        for (int bnd = 0; bnd < 3; bnd++)
                        {
                            // Each step adds 6 vertices, 3 bands × 2 edges, so one blade has 17 ×
                            // 6 = 102. Four blades give 408.
                            v.Add(o + n * half * ws[bnd]);
                            v.Add(o + n * half * ws[bnd + 1]);
                            c.Add(cols[bnd]); c.Add(cols[bnd]);
                        }
                    }
                    for (int k = 0; k < 16; k++)
                    {
                        for (int bnd = 0; bnd < 3; bnd++)
                        {
                            int i = baseV + k * 6 + bnd * 2;
                            // j is the same band edge one step further along the blade, 6 vertices
                            // later.
                            int j = i + 6;
                            // Band 2 (rim) goes to the second submesh and its dimmer material.
                            // Core and body go to the first.
                            var tArr = bnd == 2 ? triB : triA;
                            tArr.Add(i); tArr.Add(j); tArr.Add(i + 1);
                            tArr.Add(i + 1); tArr.Add(j); tArr.Add(j + 1);
                        }
                    }
                }
            }
            mesh.Clear();
            // Both submeshes are always set, even when empty, to match the renderer's two
            // materials.
            mesh.subMeshCount = 2;          // 0: core+body bands, 1: rim band
            mesh.SetVertices(v);
            mesh.SetColors(c);
            mesh.SetTriangles(triA, 0);
            mesh.SetTriangles(triB, 1);
            mesh.RecalculateBounds();
        }
    }
}
