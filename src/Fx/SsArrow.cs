/*
 * Flies an effect object in a straight line from a start point to a target at constant speed, then
 * fires a callback and an impact burst. Make measures direction and distance, creates the root
 * object and calls Build, which attaches the arrowhead mesh, the ribbon trail, the trailing lumps,
 * a ring particle system driven by hand, and a separate launch flash at the start. Each frame
 * Update advances elapsed time, moves the arrow along the line, and drops a ring whenever enough
 * distance has built up. On arrival Hit hides the arrowhead, stops the emitters, invokes the
 * callback and runs Blast or BlackBlast, which are static and can also be called on their own.
 */
using System;
using UnityEngine;

namespace NR.Fx
{
    // The arrow. A flame arrowhead trailing a ribbon and dropping rings behind it as it flies.
    // When it reaches its target it calls back and bursts, red or black.
    public class SsArrow : MonoBehaviour
    {
        /// <summary>
        /// Base arrowhead length before scaling by size; it also sets how far behind the arrow each
        /// ring is dropped. Being static and writable, a change affects every arrow built
        /// afterwards.
        /// </summary>
        public static float Length = 4.2f;

        /// <summary>
        /// from and to are fixed at creation; dir is normalized once and never updated, so the
        /// heading stays the same for the whole flight.
        /// </summary>
        Vector3 from, to, dir;
        /// <summary>
        /// t is seconds since spawn; travelled is the distance covered since the last ring was
        /// dropped.
        /// </summary>
        float speed, dist, t, size, travelled;
        /// <summary>
        /// Once hit is set, Update does nothing more, so Hit runs only once.
        /// </summary>
        bool black, hit;
        Action<Vector3> onHit;
        Transform arrow;
        ParticleSystem rings;
        ParticleSystem[] lumpsAll;
        TrailRenderer ribbon;
        Vector3 last;

        public static SsArrow Make(Vector3 from, Vector3 to, float speed, bool blackFlame,
                                   Action<Vector3> onHit, float size = 1f)
        {
            Vector3 d = to - from;
            // A target closer than 0.01 gives no usable heading, so forward is used instead; dist
            // then becomes 1, and the arrow reaches the target after 1/speed seconds while barely
            // moving.
            if (d.sqrMagnitude < 0.0001f) d = Vector3.forward;
            GameObject o = SsK.Root(blackFlame ? "arrow_black" : "arrow", from, SsK.Look(d));
            SsArrow a = o.AddComponent<SsArrow>();
            a.from = from; a.to = to; a.dir = d.normalized; a.dist = d.magnitude;
            // Speed has a floor of 5 units per second (a request of 2 becomes 5), and size is kept
            // between 0.3 and 6.
            a.speed = Mathf.Max(5f, speed); a.black = blackFlame;
            a.onHit = onHit; a.size = Mathf.Clamp(size, 0.3f, 6f);
            a.Build();
            FxUtil.SetLayer(o);
            o.SetActive(true);
            return a;
        }

        void Build()
        {
            // This local t is the tone and hides the elapsed-time field t for the rest of Build.
            NrTone t = SsTones.Susanoo;
            // At size 1, h is 4.2, which scales the arrowhead to 10.08 across and 4.2 deep.
            float h = Length * size;

            // --- the flame arrowhead ---------------------------------------------
            // One solid arrowhead mesh, tinted with core, body and rim colours.
            Mesh flame = black
                ? SsMesh.Arrow(SsTones.Black, SsTones.Black, SsTones.BlackRim)
                : SsMesh.Arrow(t.core, t.body, t.dark);
            GameObject go = SsK.Obj("arrow", transform, flame, SsMat.Shelled(black ? 1.7f : 2.0f));
            arrow = go.transform;
            arrow.localScale = new Vector3(h * 2.4f, h * 2.4f, h);
            arrow.localPosition = Vector3.back * h * 0.5f;

            Transform self = transform;

            // --- the ribbon it leaves behind -------------------------------------
            GameObject rg = new GameObject("ribbon");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            rg.layer = 2;
            // Parented without keeping world position, so the ribbon inherits the arrowhead's
            // scale; the local -0.45 on z becomes about 1.9 units behind at size 1.
            rg.transform.SetParent(arrow, false);
            rg.transform.localPosition = new Vector3(0, 0, -0.45f);
            ribbon = rg.AddComponent<TrailRenderer>();
            ribbon.time = 0.16f;
            ribbon.minVertexDistance = 0.3f;
            ribbon.widthMultiplier = 0.7f * size;
            // Width runs from full at the head, through 55% at 40% of the length, to nothing at
            // the tail, all multiplied by 0.7 times size.
            ribbon.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.4f, 0.55f), new Keyframe(1f, 0f));
            ribbon.sharedMaterial = NrMat.Flat(black ? 1.6f : 1.9f, true);
            ribbon.startColor = black ? SsTones.BlackRim : t.core;
            ribbon.endColor = black ? SsTones.Black : t.dark;
            ribbon.numCapVertices = 0;
            ribbon.numCornerVertices = 0;
            ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ribbon.receiveShadows = false;
            ribbon.alignment = LineAlignment.View;

            // --- the stuff it spits out ------------------------------------------
            // A cloud of flame lumps trailing off the arrow. The black one is built by the
            // black flame helper and drifts upward.
            lumpsAll = black
                ? SsK.Black(self, "lumps", false, p => aha(p).Force(Vector3.up * 3f))
                : new[]
                  {
                      aha(new NrP(self, "lumps"))
                          .Mesh(NrMat.Flat(1.7f, true), NrMesh.Blobs)
                          .Steps((0f, t.core), (0.22f, t.body), (0.65f, t.dark)).ps
                  };

            // --- the rings -------------------------------------------------------
            // Rings dropped behind the arrow at intervals as it travels.
            NrP rp = new NrP(self, "rings")
                .Loop(10f)
                .Life(0.2f, 0.2f)
                .Size(1.6f * size, 1.6f * size)
                .Max(30)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Ring)
                .SizeOver(NrCurves.C(0f, 0.3f, 0.35f, 0.8f, 1f, 1f))
                .Steps((0f, Color.white), (0.6f, black ? SsTones.BlackRim : t.body));
            // Particle modules are structs that write straight through to the system, so setting a
            // property on this local copy changes the rings system.
            ParticleSystem.MainModule rm = rp.ps.main;
            // Each ring gets its own 3D rotation so it can stand across the direction of
            // flight (set per emit below).
            rm.startRotation3D = true;
            ParticleSystem.EmissionModule re = rp.ps.emission;
            // With rate emission off, rings appear only from Emit in Update, which spaces them by
            // distance rather than by time.
            re.enabled = false;   // emitted by hand from Update
            rings = rp.ps;

            // Starting last at from makes the first frame's travelled equal the distance from
            // launch.
            last = from;

            // --- the go ----------------------------------------------------------
            GameObject start = SsK.Root("arrow_loose", from, SsK.Look(dir));
            Transform st = start.transform;
            SsK.Star(st, Vector3.zero, 3.2f * size, 0.08f, black ? SsTones.Sharingan.body : t.core, 2.8f, false);
            new NrP(st, "ring").Life(0.2f, 0.2f).Size(3f * size, 3f * size).Burst(1).Point()
                               .LocalAlign()
                               .At(Vector3.forward * 0.6f * size, new Vector3(90, 0, 0))
                               .Mesh(NrMat.Flat(1.7f, true), NrMesh.BandThin)
                               .Steps((0f, Color.white), (0.3f, t.body), (0.7f, t.dark))
                               .SizeOver(NrCurves.Shock);
            // a puff of smoke at the launch point.
            new NrP(st, "puff").Life(0.3f, 0.55f).Speed(2f * size, 5f * size).Size(0.4f * size, 0.8f * size)
                               .Burst(8).Cone(50f, 0.3f * size)
                               .Rot3D().Mesh(NrMat.Lit(NrTones.SmokeWhite), NrMesh.Blobs)
                               .SizeOver(NrCurves.Hold)
                               .Drag(0.25f).Spin3D(60f);
            NrK.Go(start, 0.8f);
            NrK.Shake(from, 6f);
        }

        // the shared settings of the trailing lumps
        NrP aha(NrP p)
        {
            // Shared by the red lumps and by the black lumps, which add an upward force. The
            // distance rate is 2.2 divided by size, for example 4.4 at size 0.5 and 1.1 at size 2.
            return p.Loop(10f).RateDist(2.2f / size)
                    .Life(0.25f, 0.5f).Speed(0.5f, 2f)
                    .Size(0.3f * size, 0.6f * size)
                    .Sphere(0.2f * size, 1f)
                    .Rot3D().SizeOver(NrCurves.Pop)
                    .Drag(0.2f).Spin3D(160f)
                    .Max(200);
        }

        void Update()
        {
            if (hit) return;
            t += Time.deltaTime;
            // Progress k is distance flown over total distance, clamped to 0–1, with a 0.01 floor
            // on dist to avoid dividing by zero. With dist 20 and speed 40, k reaches 1 after 0.5
            // seconds.
            float k = Mathf.Clamp01(t * speed / Mathf.Max(0.01f, dist));
            // Lerp on k gives constant speed and lands exactly on to when k is 1.
            Vector3 at = Vector3.Lerp(from, to, k);
            transform.position = at;
            transform.rotation = SsK.Look(dir);
            // watch how far the arrow has gone and drop a ring every so often.
            travelled += (at - last).magnitude;
            last = at;
            // A ring is dropped every 4 times size units of travel; at size 1 and 40 units per
            // second that is about 10 rings a second. The rings check covers a destroyed system.
            if (travelled >= 4f * size && rings)
            {
                // Resetting to zero throws away any overshoot, so on long frames the gaps come out
                // a little wider than 4 times size.
                travelled = 0f;
                // The ring is placed 0.6 of the arrow length behind the current point (2.52 units
                // at size 1), and its up axis is turned onto the flight direction.
                rings.Emit(new ParticleSystem.EmitParams()
                {
                    position = at - dir * Length * size * 0.6f,
                    applyShapeToPosition = false,
                    // Stand each ring across the direction of flight. (Emit takes Euler
                    // angles, not a Quaternion.)
                    rotation3D = Quaternion.FromToRotation(Vector3.up, dir).eulerAngles,
                    startSize = 1.6f * size
                }, 1);
            }
            // Hit runs in the same frame the arrow reaches its final position.
            if (k >= 1f) Hit();
        }

        void Hit()
        {
            hit = true;
            // The ribbon is a child of the arrowhead, so turning the arrowhead off also hides it
            // until it is moved below.
            if (arrow) arrow.gameObject.SetActive(false);
            if (lumpsAll != null)
                foreach (ParticleSystem s in lumpsAll)
                    if (s) s.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (ribbon)
            {
                // it keeps playing out where it was last seen, then stops.
                ribbon.transform.SetParent(transform, true);
                ribbon.emitting = false;
            }
            // A throwing callback is logged and swallowed, so the blast and the cleanup still run.
            try { onHit?.Invoke(to); }
            catch (Exception e) { NRPlugin.Log.LogWarning("arrow hit: " + e.Message); }
            if (black) BlackBlast(to, size);
            else Blast(to, size);
            // Removes the root and its children after 1.2 seconds, longer than the 0.16 second
            // trail and the 0.2 second rings.
            Destroy(gameObject, 1.2f);
        }

        // The red arrow's impact.
        public static void Blast(Vector3 at, float size)
        {
            NrTone t = SsTones.Susanoo;
            // Particle scales grow with the square root of size (size 4 gives 2, size 0.1 is
            // raised to 0.3 and gives about 0.55); the main blast and the crater use raw size.
            float s = Mathf.Sqrt(Mathf.Max(0.3f, size));

            Vector3 ground = SsK.Ground(at, out Vector3 normal);
            // Within 2.5 units of the ground, the blast is set on the ground and gets the
            // ground-only pieces; otherwise it goes off in the air at the target.
            bool stuck = (at - ground).magnitude < 2.5f;
            NrBoom.Blast(stuck ? ground : at, 1.8f * size, t, stuck);

            GameObject root = SsK.Root("arrow_blast", stuck ? ground : at, Quaternion.identity);
            Transform tr = root.transform;
            // On the ground the centre is lifted s units so the core sits above the surface.
            Vector3 c = stuck ? Vector3.up * 1.0f * s : Vector3.zero;

            SsK.Star(tr, c, 7.5f * s, 0.1f, t.core, 3.2f, true);
            new NrP(tr, "core").Life(0.12f, 0.12f).Size(3.4f * s, 3.4f * s).Burst(1).Point().At(c)
                               .Rot3D().Mesh(NrMat.Flat(3f, true), NrMesh.Ball).Color(t.core)
                               .SizeOver(NrCurves.Shrink);
            SsK.Shell(tr, c, 9f * s, 0.4f, t.body, 1.4f);
            // Particle counts scale with s too: 22 at s of 1, 44 at s of 2.
            new NrP(tr, "column").Life(0.45f, 0.85f).Speed(8f * s, 18f * s).Size(0.5f * s, 1f * s)
                                 .Burst(Mathf.RoundToInt(22f * s)).Cone(28f, 0.5f * s, true)
                                 .Rot3D().Mesh(NrMat.Flat(1.7f, true), NrMesh.Blobs)
                                 .Steps((0f, t.core), (0.2f, t.body), (0.68f, t.dark))
                                 .SizeOver(NrCurves.Pop)
                                 .Drag(0.15f).Spin3D(90f);
            new NrP(tr, "outward").Life(0.4f, 0.75f).Speed(10f * s, 20f * s).Size(0.4f * s, 0.85f * s)
                                  .Burst(Mathf.RoundToInt(20f * s)).Circle(0.5f * s, 0f)
                                  .At(Vector3.up * 0.4f)
                                  .Rot3D().Mesh(NrMat.Flat(1.7f, true), NrMesh.Blobs)
                                  .Steps((0f, t.core), (0.2f, t.body), (0.68f, t.dark))
                                  .SizeOver(NrCurves.Pop)
                                  .Drag(0.16f).Force(Vector3.up * 2f).Spin3D(90f);

            if (stuck)
            {
                SsK.GroundRing(tr, Vector3.zero, 11f * s, 0.4f, t, 1.6f, 0.1f);
                // The dust ring and the flung grit always happen on the ground; the crater only
                // when craters are switched on.
                NrFx.DustRing(tr, 1.2f * s, 17f * s, 30, 0.75f * s, 1.5f);
                NrFx.Pebbles(tr, 14, 11f * s, 0.18f * s);
                if (SsFx.Craters) SsK.Crater(CraterKind.Pit, ground, 2.6f * size, 1.4f, Vector3.down);
            }

            NrK.Go(root, 2.0f);
            NrK.Shake(at, 14f * s);
        }

        public static void BlackBlast(Vector3 at, float size)
        {
            float s = Mathf.Sqrt(Mathf.Max(0.3f, size));
            // Unlike Blast, there is no distance check here, so the black impact is always set on
            // the ground below the target.
            Vector3 ground = SsK.Ground(at);
            NrBoom.Blast(ground, 1.6f * size, SxTones.Black, true);
            GameObject root = SsK.Root("arrow_black_blast", ground, Quaternion.identity);
            Transform tr = root.transform;

            SsK.Star(tr, Vector3.up * s, 7f * s, 0.1f, SsTones.Sharingan.body, 2.6f, true);
            SsK.Black(tr, "burst", false, p => p.Life(0.4f, 0.75f).Speed(8f * s, 16f * s).Size(0.5f * s, 1f * s)
                             .Burst(Mathf.RoundToInt(28f * s)).Hemi(0.6f * s)
                             .Rot3D().SizeOver(NrCurves.Pop).Drag(0.15f).Force(Vector3.up * 2f).Spin3D(140f));
            SsK.Shell(tr, Vector3.up * s, 8f * s, 0.35f, SsTones.BlackRim, 1.2f);
            new NrP(tr, "ring").Life(0.4f, 0.4f).Size3(new Vector3(10f * s, 1f, 10f * s)).Burst(1).Point()
                               .At(Vector3.up * 0.07f)
                               .Mesh(NrMat.Flat(1.5f, true), NrMesh.BandThin)
                               .Steps((0f, SsTones.Ember), (0.25f, SsTones.BlackRim), (0.6f, SsTones.Black))
                               .SizeOver(NrCurves.Shock);
            NrFx.DustRing(tr, 1.0f * s, 14f * s, 24, 0.7f * s, 1.4f);
            NrK.Go(root, 1.8f);
            // The crater comes under the same switch as the red arrow's.
            if (SsFx.Craters) SsK.Crater(CraterKind.Pit, ground, 2.2f * size, 1.2f, Vector3.down);
            // The shake is centred on the target point, not on the ground point used for the
            // visuals.
            NrK.Shake(at, 12f * s);
        }
    }
}
