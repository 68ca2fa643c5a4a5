using System;
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;

namespace NR.Fx
{
    /// Bijuu Mode — Tailed Beast Ball.
    ///   Make()   = builds the sphere, its rings, crackles and charging particles (rides its owner)
    ///   Grow()   = charging → swallowing → formed, with the ground beneath rumbling and lifting
    ///   Fire()   = launch flash, then flight to the target with rings, ribbon and dust plough
    ///   Arrive() = the hit callback, then the effect stops emitting and is destroyed
    /// A small shudder keeps the sphere from ever holding perfectly still; the crackle arcs rotate
    /// on their own pivots.
    public class SnBeastBall : MonoBehaviour
    {
        public float size = 1.6f;

        Transform at, vis, ball, edge, inner, ringA, ringB;            // vis = the tremble layer
        readonly List<Transform> sparkPivots = new List<Transform>();  // each carries one crackle arc
        readonly List<NrArc> crackles = new List<NrArc>();
        ParticleSystem streaks, motes, spill, plough, puffs, rings, halo;
        SnLift lift;
        /// <summary>
        /// growDur at or below zero means "not growing": before Grow(), after formation and after
        /// launch. above starts high so the plough stays off until the first ground probe.
        /// </summary>
        float growDur = -1f, swallowAt = 0.82f, progress, t, nextJit, flyT, flyDur, travelled, groundCheck, above = 99f;
        Vector3 jit;                // this frame's tremble
        Vector3 from, to, dir;
        bool flying, arrived, swallowed, hadAt;
        Action<Vector3> onHit;

        public static SnBeastBall Make(Transform at, float size)
        {
            // Built INACTIVE and switched on only once it is complete, so its particle systems
            // do not begin emitting while the tree is still being assembled.
            GameObject g = new GameObject("JJK_snfx_beast_ball");
            g.SetActive(false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            g.layer = 2;
            var b = g.AddComponent<SnBeastBall>();
            b.at = at;
            // Stores whether an owner was given at all, so Update can tell an orb built without an
            // owner from one whose owner was destroyed later.
            b.hadAt = at;
            // Floor keeps every size-derived radius, rate and count above zero.
            b.size = Mathf.Max(0.3f, size);
            g.transform.position = at ? at.position : Vector3.zero;
            b.Build();
            FxUtil.SetLayer(g);
            g.SetActive(true);
            return b;
        }

        /// Begin swallowing power over 'seconds'.
        public void Grow(float seconds)
        {
            growDur = Mathf.Max(0.1f, seconds);
            progress = 0f;
            swallowed = false;
            // Same reach as in Build. For example, size 1.6 gives 9.6, and the clamp keeps it
            // between 6 and 26.
            float reach = Mathf.Clamp(size * 6f, 6f, 26f);
            // Rumble, lift and cracks last only until the swallow point. After that the lift is
            // pulled in by Swallow.
            float dur = growDur * swallowAt;

            // The ground beneath the orb rumbles, cracks and lifts — only when the orb is close
            // enough above it. The ground is probed at the orb's own column.
            Vector3 under = SnK.Ground(base.transform.position);
            float gap = Mathf.Max(0f, base.transform.position.y - under.y);
            // Ground effects are skipped when the orb is 18 or more units above the ground.
            if (gap < 18f)
            {
                SnK.Rumble(under, reach * 0.6f, dur, 1.4f);
                // Rock count: size 1.6 gives 10 + 6.4, rounded to 16, clamped to 10–34.
                lift = SnLift.Rise(under, size * 0.8f, reach * 0.55f, Mathf.Clamp(Mathf.RoundToInt(10f + size * 4f), 10, 34),
                                   0.6f, Mathf.Max(1.5f, gap * 0.6f), dur, Mathf.Clamp(size / 2.2f, 0.8f, 1.8f));
                SnK.Cracks(under, size * 0.6f, reach * 0.5f, 7, 18f);
            }
        }

        /// Fly to 'to' (launch). On arrival the hit fires once, then it fades out.
        public void Fire(Vector3 to, float speed, Action<Vector3> onHit = null)
        {
            if (flying || arrived) return;
            // Forcing progress to 1 puts Apply into its past-swallow branch. With growDur at -1,
            // no Swallow or Formed event fires after launch.
            if (progress < 1f) progress = 1f;          // launched mid-growth = treated as fully formed
            growDur = -1f;
            this.onHit = onHit;
            // Clearing the anchor stops Update from pulling the orb back to its owner during
            // flight.
            at = null;
            from = transform.position;
            this.to = to;
            Vector3 d = to - from;
            float dist = d.magnitude;
            // A target on top of the launch point would give a zero vector. Forward is used
            // instead so the rotations built from dir stay valid.
            dir = dist > 0.001f ? d / dist : Vector3.forward;
            // Speeds below 1 count as 1, and flights never last less than 0.05 s. For example, a
            // distance of 30 at speed 60 flies for 0.5 s.
            flyDur = Mathf.Max(0.05f, dist / Mathf.Max(1f, speed));
            flyT = 0f;
            flying = true;

            // The lifted ground is released as the ball leaves.
            if (lift) lift.Fling(from, 14f);

            Launch();
            BuildTrail();
        }

        // ---------------------------------------------------------- build

        void Build()
        {
            var t = SnTones.Beast;
            float baseR = size;

            // Every visible element lives under 'vis', which is recentred on the anchor every frame
            // plus this frame's shudder.
            vis = new GameObject("vis").transform;
            vis.SetParent(transform, false);

            ball = NrK.MeshObj("ball", vis, NrMesh.Ball, new[] { NrMat.Tint(SnTones.BeastCore, 1.5f) }).transform;
            inner = NrK.MeshObj("swirl", vis, NrMesh.Sphere, new[] { NrMat.CutTint(NrTex.Swirl, 0.5f, t.body, 1.3f) }).transform;
            edge = NrK.MeshObj("edge", vis, NrMesh.Ball, new[] { SnMat.Hull(t.core, 1.5f) }).transform;

            {
                // Two rings on tilted pivots, spun at different rates in LateUpdate.
                Transform ra = new GameObject("ringA").transform; ra.SetParent(vis, false); ra.localRotation = Quaternion.Euler(18f, 0f, 8f);
                ringA = NrK.MeshObj("ring", ra, NrMesh.BandThin, new[] { NrMat.Tint(t.body, 1.6f) }).transform;
                Transform rb = new GameObject("ringB").transform; rb.SetParent(vis, false); rb.localRotation = Quaternion.Euler(-62f, 30f, 0f);
                ringB = NrK.MeshObj("ring", rb, NrMesh.Ring, new[] { NrMat.Tint(t.core, 1.8f) }).transform;
            }

            // A soft pulsing halo around the sphere.
            halo = new NrP(transform, "halo").Loop(1f).Rate(0f).Life(0.22f, 0.22f).Size(baseR * 2.4f, baseR * 2.4f).Point()
                .Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 1.8f, true))
                .Steps((0f, t.core), (0.5f, t.body))
                .SizeOver(NrCurves.C(0f, 0.55f, 1f, 1f)).Max(10).ps;

            // Crackles over the surface. Each spark pivot carries one arc; the pivots are rotated
            // at random every frame.
            for (int i = 0; i < 4; i++)
            {
                Transform pv = new GameObject("crackle" + i).transform;
                pv.SetParent(vis, false);
                pv.localRotation = UnityEngine.Random.rotation;
                var a = NrArc.Make(pv, "arc", 2.2f, 1.3f);
                a.hold = true;                       // quantised — arcs crackle, not flow
                a.drawEvery = 1f / 12f;              // a fresh jag 12 times a second
                a.segments = 24;                     // a sharp raw spark, not a smooth bow
                a.rag = 0.8f;
                a.radius = baseR * 0.5f * UnityEngine.Random.Range(1.05f, 1.25f);
                a.width = baseR * UnityEngine.Random.Range(0.06f, 0.10f);
                a.sweep = UnityEngine.Random.Range(70f, 150f);
                a.core = Color.white;
                a.body = t.core;
                a.rim = t.body;
                a.coreShare = 0.35f;
                a.rimShare = 0.30f;
                sparkPivots.Add(pv);
                crackles.Add(a);
            }

            var fx = new GameObject("fx");
            // Built inactive so the particle systems start together once everything is configured.
            fx.SetActive(false);                 // same trick as the ball itself — build first, emit after
            fx.transform.SetParent(transform, false);
            var f = fx.transform;
            float reach = Mathf.Clamp(size * 6f, 6f, 26f);

            // Streak life: reach 9.6 gives 0.3 + 0.115 ≈ 0.415 s.
            float sd = Mathf.Clamp(0.3f + reach * 0.012f, 0.32f, 0.6f);
            // Negative speed sends the particles inward. A speed of reach/sd carries a particle
            // from the shell surface to the centre in about its lifetime.
            streaks = new NrP(f, "streaks").Local().Loop(1f).Rate(0f).Life(sd * 0.85f, sd)
                .Speed(-reach / sd, -reach / sd * 0.8f)
                .Size(0.05f * Mathf.Max(1f, size / 1.6f), 0.1f * Mathf.Max(1f, size / 1.6f))
                .Sphere(reach, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.2f), 7f, 0f)
                .Color(t.core, t.body)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.3f, 1f, 1f, 0f)).Max(500).ps;

            // Motes drawn in toward the ball from the surrounding field.
            motes = new NrP(f, "motes").Local().Loop(1f).Rate(0f).Life(sd * 1.2f, sd * 1.5f)
                .Speed(-reach * 0.75f / (sd * 1.35f), -reach * 0.6f / (sd * 1.35f))
                .Size(0.12f * Mathf.Max(1f, size / 1.4f), 0.3f * Mathf.Max(1f, size / 1.4f)).Sphere(reach * 0.8f, 0f)
                .Mesh(NrMat.Flat(1.6f, true), new[] { NrMesh.Ball })
                .Color(Color.white, t.dark)
                .SizeOver(NrCurves.C(0f, 0.4f, 0.2f, 1f, 0.85f, 1f, 1f, 0f)).Max(160).ps;

            // Sparks spilling off the sphere's surface.
            spill = new NrP(f, "spill").Loop(1f).Rate(0f).Life(0.12f, 0.24f).Speed(3f, 7f).Size(0.04f, 0.08f)
                .Sphere(baseR * 0.5f, 0f).Orbit(0f, 8f, 0f, 0f).Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.2f), 4f, 0f)
                .Color(t.core, t.body).SizeOver(NrCurves.Shrink).Max(150).ps;

            FxUtil.SetLayer(fx);
            fx.SetActive(true);
            // The first Apply sets every scale before the first frame renders.
            Apply();
        }

        void BuildTrail()
        {
            var trail = new GameObject("trail");       // inactive: every nested effect is built
            trail.SetActive(false);                    // in the dormant block that is then switched on as one
            trail.transform.SetParent(transform, false);
            float k = Mathf.Max(1f, size / 1.6f);

            // Smoke puffs left along the flight.
            puffs = new NrP(trail.transform, "puffs").Loop(10f).Life(0.35f, 0.6f).Speed(0.2f, 1f)
                .Size(0.4f * k, 0.8f * k).RateDist(0.9f).Sphere(0.4f * k, 1f).Rot3D()
                .Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                .SizeOver(NrCurves.Hold).Drag(0.3f, 0f, 0f).Spin3D(60f).ps;

            // Rings emitted by hand during flight, oriented along the direction of travel.
            var r = new NrP(trail.transform, "rings").Loop(10f).Life(0.22f, 0.22f).Size(1f, 1f).Max(40)
                .Mesh(NrMat.Flat(1.7f, true), new[] { NrMesh.BandThin })
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps((0f, SnTones.Beast.core), (0.5f, SnTones.Beast.body));
            // startRotation3D must be on, or the rotation3D given in EmitParams below would be
            // ignored.
            var rm = r.ps.main; rm.startRotation3D = true;
            // Emission is off, so rings appear only through the manual Emit calls during flight.
            var rem = r.ps.emission; rem.enabled = false;
            rings = r.ps;

            // The flying ball's own ribbon.
            var tr = new GameObject("ribbon"); tr.transform.SetParent(trail.transform, false);
            var tp = tr.AddComponent<TrailRenderer>();
            tp.time = 0.16f; tp.minVertexDistance = 0.2f; tp.widthMultiplier = size * 0.9f;
            tp.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.4f, 0.6f), new Keyframe(1f, 0f));
            tp.sharedMaterial = NrMat.Flat(1.2f, true); tp.startColor = SnTones.Beast.dark; tp.endColor = SnTones.BeastCore;
            tp.numCapVertices = 0; tp.numCornerVertices = 0;
            tp.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; tp.receiveShadows = false;
            tp.alignment = LineAlignment.View;

            // Dust plough for when the ball skims the ground.
            var pl = new GameObject("plough"); pl.transform.SetParent(trail.transform, false);
            plough = new NrP(pl.transform, "dust").Loop(10f).Rate(0f).Life(0.6f, 1f).Speed(4f, 9f).Size(0.4f * k, 0.8f * k)
                .Circle(0.4f * k, 0f, true, 360f).Rot3D().Vel(Vector3.up * 2f, false)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.12f, 0f, 0f).Spin3D(40f).Max(150).ps;
            FxUtil.SetLayer(trail);
            trail.SetActive(true);
        }

        // ----------------------------------------------- launch flash

        void Launch()
        {
            var t = SnTones.Beast;
            // LookRotation with an up vector almost parallel to dir is degenerate, so forward is
            // used as the up hint for near-vertical launches.
            var root = SnK.Root("beast_launch", from, Quaternion.LookRotation(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up));
            var o = root.transform;
            float bs = size;
            SnK.Flash(o, Vector3.zero, bs * 3.2f, t.core, 3f);

            // Two sequenced rings along the launch direction.
            new NrP(o, "ring").Life(0.30f, 0.3f).Size(bs * 6f, bs * 6f).Burst(1).Point().LocalAlign()
                .At(Vector3.forward * (bs * 0.3f), new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.7f, true), new[] { NrMesh.BandThin }).SizeOver(NrCurves.Shock)
                .Steps((0f, t.core), (0.25f, t.body), (0.6f, t.dark));
            new NrP(o, "ring2").Delay(0.05f).Life(0.35f, 0.35f).Size(bs * 9f, bs * 9f).Burst(1).Point().LocalAlign()
                .At(Vector3.forward * bs, new Vector3(90f, 0f, 0f))
                .Mesh(NrMat.Flat(1.5f, true), new[] { NrMesh.BandThin }).SizeOver(NrCurves.Shock)
                .Steps((0f, Color.white), (0.3f, t.core), (0.7f, t.body));

            // "wind" streaks in a cone along the launch direction; "shell" an eroding sphere.
            new NrP(o, "wind").Life(0.2f, 0.35f).Speed(30f, 55f).Size(0.06f, 0.12f).Burst(26).Cone(18f, bs * 0.4f, false)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f), 0f, 0f).Color(Color.white, t.core)
                .SizeOver(NrCurves.Shrink).Drag(0.18f, 0f, 0f)
                .Trail(0.35f, NrCurves.Taper, NrMat.Flat(1.6f, true), true);
            new NrP(o, "shell").Life(0.3f, 0.3f).Size(bs * 4.5f, bs * 4.5f).Burst(1).Point().Color(t.body)
                .Mesh(NrMat.Erode(1.3f), new[] { NrMesh.Sphere }).SizeOver(NrCurves.Shock)
                .Alpha((0f, 0.5f), (0.35f, 0.4f), (1f, 0.2f));

            // Dust ring on the ground below, when the launch point is near it.
            var to = SnK.Ground(from, out var up);
            if (from.y - to.y < 10f)
            {
                var g = SnK.Root("beast_launch_ground", to, Quaternion.FromToRotation(Vector3.up, up));
                SnK.GroundRing(g.transform, Vector3.zero, bs * 10f, 0.45f, SnTones.Dust, 1.1f);
                SnK.DustRing(g.transform, bs * 0.8f, 12f + bs * 2f, 30, 0.8f, 1.4f);
                NrK.Go(g, 1.8f);
            }
            NrK.Shake(from, 16f);
            // Keeps the launch root alive past the ring and shell lifetimes.
            NrK.Go(root, 1.2f);                                         // comfortably past the puffs' life
        }

        // ------------------------------------------------------ update

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;

            // Outside of battle the attack has nothing left to do: it removes itself.
            // The global is read directly.
            if (!NRAbility.InBattle && t > 1f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // Rides the owner while it charges.
            if (at && !flying) transform.position = at.position;
            else if (hadAt && !at && !flying && !arrived)
            {
                // Its owner is gone before launch: a short flicker, the lift released, and the
                // object destroyed at once.
                var g = SnK.Root("beast_lost", transform.position);
                SnK.Flash(g.transform, Vector3.zero, size * 2f, SnTones.Beast.core, 2.6f, true);
                NrK.Go(g, 0.3f);
                // The lift belongs to another object, so it must be dropped here or it would be
                // left standing.
                if (lift) lift.Drop();

                // The lift is held by a separate object, so it is released first.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // Growth advances only between Grow() and formation or launch.
            if (growDur > 0f)
            {
                // Order matters: Swallow must run before Formed. A long frame can push progress
                // past both swallowAt and 1 at once, and then both fire in that same frame.
                progress = Mathf.Min(1f, progress + dt / growDur);
                if (!swallowed && progress >= swallowAt) Swallow();
                // Setting growDur to -1 here ends growth, so Formed runs only once.
                if (progress >= 1f) { growDur = -1f; Formed(); }
            }

            // Streaks and motes are drawn in only while the sphere is still gathering.
            Rate(streaks, growDur > 0f && progress < swallowAt ? 160f : 0f);
            Rate(motes, growDur > 0f && progress < swallowAt ? 40f : 0f);
            // Spill off the sphere once it has gathered a little, outside the swallow phase.
            Rate(spill, progress > 0.3f && (growDur <= 0f || progress < swallowAt) ? 30f : 0f);

            // Halo pulse, only while the sphere is held and not swallowing.
            Rate(halo, progress > 0.25f && (growDur <= 0f || progress < swallowAt) && !flying && !arrived ? 3.5f : 0f);

            if (flying && !arrived)
            {
                flyT += dt;
                // Clamped so the last frame lands exactly on 'to', and Arrive runs once tt reaches
                // 1.
                float tt = Mathf.Clamp01(flyT / flyDur);
                Vector3 prev = transform.position;
                Vector3 now = Vector3.Lerp(from, to, tt);
                // Distance is accumulated frame by frame, and a ring is emitted about every 2.4
                // units of travel, whatever the frame rate.
                travelled += (now - prev).magnitude;
                transform.position = now;

                // Ring puffs along the way, oriented to the direction of travel.
                if (travelled > 2.4f && rings)
                {
                    travelled = 0f;
                    var em = new ParticleSystem.EmitParams
                    {
                        position = now,
                        applyShapeToPosition = false,
                        rotation3D = Quaternion.FromToRotation(Vector3.up, dir).eulerAngles,
                        startSize = size * 3.2f
                    };
                    rings.Emit(em, 1);
                }
                groundCheck -= dt;
                if (groundCheck <= 0f && plough)
                {
                    // Ground probes are rate-limited because each one samples the terrain.
                    groundCheck = 0.05f;                        // the ground is probed 20 times a second
                    above = SnK.Above(now);
                    Vector3 g = SnK.Ground(now);
                    // The dust is kept on the ground 0.2 units up, level with the world, whatever
                    // the ball's height.
                    plough.transform.position = g + Vector3.up * 0.2f;
                    plough.transform.rotation = Quaternion.identity;
                }
                // Uses the height from the most recent probe, so the dust can lag the ground by up
                // to 0.05 s.
                Rate(plough, above < size * 2.5f ? 90f : 0f);

                if (tt >= 1f) Arrive();
            }
        }

        static void Rate(ParticleSystem p, float r)
        {
            if (!p) return;
            var em = p.emission; em.rateOverTimeMultiplier = r;
        }

        void LateUpdate()
        {
            if (!vis) return;
            float dt = Time.deltaTime;

            // The shudder — small, refreshed at most 24 times a second, stronger as the sphere grows.
            if (t >= nextJit)
            {
                // The offset is redrawn at most 24 times a second, so the shake reads as a tremble
                // rather than noise.
                nextJit = t + 1f / 24f;
                // Strength grows from 2% to 6% of size while charging, and stays at 2.5%
                // otherwise.
                float robustness = growDur > 0f ? Mathf.Lerp(0.02f, 0.06f, progress) : 0.025f;
                jit = UnityEngine.Random.insideUnitSphere * size * robustness;
            }
            // vis is placed in world space every frame, so the shudder never adds up from frame to
            // frame.
            vis.position = transform.position + jit;

            // The rings spin about their own axes; the swirl and the spark pivots turn in world space.
            ringA.Rotate(Vector3.up, 420f * dt, Space.Self);
            ringB.Rotate(Vector3.up, -620f * dt, Space.Self);
            inner.Rotate(Vector3.up, 300f * dt, Space.World);

            for (int i = 0; i < sparkPivots.Count; i++)
                sparkPivots[i].Rotate(UnityEngine.Random.onUnitSphere, 900f * dt, Space.World);

            Apply();
        }

        void Apply()
        {
            float r = size;

            // Grows with an ease-out until the swallow point, overshooting slightly, then settles
            // down while swallowing; full size in flight.
            float gd;
            if (flying) gd = 1f;
            else if (progress < swallowAt)
                gd = Mathf.Lerp(0.05f, 1.06f, 1f - Mathf.Pow(1f - progress / swallowAt, 2f));
            else
            {
                // a runs from 0 to 1 over the swallow phase, which is the last 18% of growth.
                float a = (progress - swallowAt) / (1f - swallowAt);
                // Shrinking to 0.62 finishes within the first quarter of the swallow phase: with
                // swallowAt 0.82, that is by progress ≈ 0.865.
                gd = Mathf.Lerp(1.06f, 0.62f, Mathf.Clamp01(a / 0.25f));
            }
            // A fast ±4% pulse on the core only. It is held still while swallowing.
            float grow = 1f + (progress < swallowAt || flying ? 0.04f * Mathf.Sin(t * 41f) : 0f);

            ball.localScale = Vector3.one * r * gd * grow;
            inner.localScale = Vector3.one * r * gd * 1.03f;
            edge.localScale = Vector3.one * r * gd * 1.09f;
            // In flight the rings follow gd, which is 1 there.
            float loneliness = progress < swallowAt || flying ? gd : gd * 0.5f;  // the rings shrink to half
            ringA.localScale = Vector3.one * r * 1.9f * loneliness;              // while the sphere
            ringB.localScale = Vector3.one * r * 1.5f * loneliness;              // is swallowing.

            // Crackles show only once the sphere has gathered a little, and not while swallowing.
            foreach (var a in crackles)
            {
                // A scale of zero hides the arcs. gd is still near its 0.05 floor at progress
                // 0.15.
                a.scale = progress > 0.15f && (progress < swallowAt || flying) ? gd : 0f;
            }
        }

        // -------------------------------------------------- events

        void Swallow()
        {
            swallowed = true;
            var root = SnK.Root("beast_swallow", transform.position);
            float r = size;
            // Two rings closing down onto the sphere, the second slightly delayed.
            new NrP(root.transform, "suck").Life(0.16f, 0.16f).Size(r * 5f, r * 5f).Burst(1).Point()
                .Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2f)).Color(SnTones.Beast.core)
                .SizeOver(NrCurves.C(0f, 1f, 1f, 0.15f));
            new NrP(root.transform, "suck2").Delay(0.06f).Life(0.14f, 0.14f).Size(r * 3.2f, r * 3.2f).Burst(1).Point()
                .Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 1.8f)).Color(SnTones.Beast.body)
                .SizeOver(NrCurves.C(0f, 1f, 1f, 0.15f));

            NrK.Go(root, 0.4f);
            // Pulls the lifted ground in over the time left in growth: 18% of growDur, but never
            // less than 0.15 s.
            if (lift) lift.Pull(transform, Mathf.Max(0.15f, growDur * (1f - swallowAt)));
            NrK.Shake(transform.position, 6f);
        }

        void Formed()
        {
            // The sphere has reached its final form — a small white ring, nothing else.
            var root = SnK.Root("beast_formed", transform.position);
            new NrP(root.transform, "ring").Life(0.16f, 0.16f).Size(size * 3f, size * 3f).Burst(1).Point().Rot3D()
                .Mesh(NrMat.Flat(1.8f, true), new[] { NrMesh.Ring })
                .Steps((0f, Color.white), (0.4f, SnTones.Beast.body))
                .SizeOver(NrCurves.Shock);
            NrK.Go(root, 0.4f);
        }

        void Arrive()
        {
            arrived = true;
            flying = false;
            // A throwing callback is logged and caught, so the fade-out and destruction below
            // still happen.
            try { onHit?.Invoke(to); } catch (Exception e) { NRPlugin.Log.LogWarning("beast ball hit: " + e.Message); }

            // StopEmitting leaves live particles to finish. The 1.2 s delayed destroy gives them
            // time to fade.
            foreach (var p in GetComponentsInChildren<ParticleSystem>()) p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (vis) vis.gameObject.SetActive(false);
            // The delayed destroy is long enough for the 0.22 s rings and 0.16 s ribbon, but it
            // can cut off dust and puffs that live up to 1 s.
            Destroy(gameObject, 1.2f);
        }

        void OnDestroy()
        {
            // Released only if it was not already released at launch.
            if (lift && !flying && !arrived) lift.Drop();
        }
    }
}
