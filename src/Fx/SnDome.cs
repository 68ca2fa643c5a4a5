/*
 * Plays a timed dome effect from Update. Build is public and not called from Update: it spawns the
 * opening pinch flare. At Open seconds, Burst builds the body: core, shells, emitters, rising
 * debris and ground cracks. Collapse seconds before the end, Pinch stops the emitters and shrinks
 * the body. At seconds, End hides the body and spawns a separate blast root that flings the debris
 * and may dig a crater. Each phase has its own flag so it runs once, and the lava flag switches
 * colours and emitters in every phase.
 */
using UnityEngine;

namespace NR.Fx
{
    /// <summary>Absolute territory / dome collapse. Gold barrier or spreading lava, implosion, crater.</summary>
    public class SnDome : MonoBehaviour
    {
        /// <summary>True for Lava territories: the barrier is a skin of lava and the ground boils.</summary>
        public bool lava;
        /// <summary>
        /// Effect scale; most sizes derive from it directly or through k = sqrt(radius / 6.5), so r
        /// = 6 gives k ≈ 0.96.
        /// </summary>
        public float radius = 6f;
        /// <summary>
        /// Total lifetime; with the defaults Burst runs at 0.08, Pinch at 1.53 and End at 1.6.
        /// </summary>
        public float seconds = 1.6f;

        const float Open = 0.08f;    // the skin closes, that long after the gesture lands
        /// <summary>
        /// Lead time of Pinch before the end, and also the life of the collapse ring and of the
        /// body shrink.
        /// </summary>
        const float Collapse = 0.07f;

        /// <summary>
        /// Elapsed seconds since this component started updating.
        /// </summary>
        float t;
        bool opened;
        bool collapsing;
        bool ended;
        SnLift lift;
        GameObject body;

        /// <summary>
        /// Optional per-frame callback that gets progress 0..1 from Burst onward; it is dropped
        /// after its first exception.
        /// </summary>
        public System.Action<float> onTick;

        /// <summary>The spec's pinch and core flare. The body only exists once the skin has snapped shut.</summary>
        public void Build()
        {
            // k grows with the square root of the radius, so particle sizes scale more gently than
            // the dome itself.
            float r = radius;
            float k = Mathf.Sqrt(r / 6.5f);
            NrTone tone = lava ? SnTones.Lava : SnTones.Gold;
            var pinch = new NrP(transform, "pinch").Life(Open, Open).Size(r * 1.4f, r * 1.4f).Burst(1)
                .Point().At(Vector3.up * 1.2f).Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2.4f)).Color(tone.core)
                .SizeOver(NrCurves.C(0, 1, 1, 0.08f));
            new NrP(transform, "pinch_core").Life(Open, Open).Size(1.2f * k, 1.2f * k).Burst(1)
                .Point().At(Vector3.up * 1.2f).Mesh(NrMat.Flat(3f), NrMesh.Ball).Color(Color.white)
                .SizeOver(NrCurves.C(0, 0.4f, 1, 1.2f));
        }

        /// <summary>
        /// Phases are checked in order within one frame, so a long frame can run Burst, Pinch and
        /// End together.
        /// </summary>
        void Update()
        {
            t += Time.deltaTime;
            // Time still advances after the end, but nothing else runs.
            if (ended) return;

            if (!opened && t >= Open)
            {
                opened = true;
                Burst();
            }

            if (onTick != null)
            {
                // Clamp keeps progress at 1 if the last frame overshoots seconds.
                try { onTick(Mathf.Clamp01(t / seconds)); }
                catch (System.Exception e) { onTick = null; NRPlugin.Log.LogWarning("sn dome tick: " + e.Message); }
            }

            // Pinch is triggered Collapse seconds before End so the shrink plays out just as the
            // dome ends.
            if (!collapsing && t >= seconds - Collapse)
            {
                collapsing = true;
                Pinch();
            }
            if (t >= seconds) { ended = true; End(); }
        }

        /// <summary>The dome is up: body, shell, crackling blades / rising lava, territory timer.</summary>
        void Burst()
        {
            float r = radius;
            float k = Mathf.Sqrt(r / 6.5f);
            // Emitters and shells last from the skin closing to the end: 1.6 - 0.08 = 1.52 s by
            // default.
            float wall = seconds - Open;
            NrTone tone = lava ? SnTones.Lava : SnTones.Gold;
            // The body starts inactive so every child is configured before anything plays; layer 2
            // is Unity's built-in Ignore Raycast layer.
            body = new GameObject("body"); body.SetActive(false); body.layer = 2;
            body.transform.SetParent(transform, false);
            Transform b = body.transform;
            SnK.Flash(b, Vector3.up * 1.4f, r * 1.3f, lava ? SnTones.Lava.core : Color.white, 3.2f, true);

            if (lava)
            {
                // Size keys as time/value pairs: a jump to 1.25 early, settling near 1, a second
                // swell, then shrinking to 0.4.
                var boil = NrCurves.C(0, 0.3f, 0.06f, 1.25f, 0.5f, 1f, 0.9f, 1.15f, 1f, 0.4f);
                new NrP(b, "core").Life(wall, wall).Size(1.7f * k, 1.7f * k).Burst(1)
                    .Point().Rot3D().At(Vector3.up * 1.1f).Mesh(NrMat.Tint(SnTones.Lava.body, 2f), NrMesh.Ball)
                    .SizeOver(boil).Spin3D(300f);
                // a crust cracking open to shed flames off it
                new NrP(b, "crust").Life(wall, wall).Size(1.85f * k, 1.85f * k).Burst(1)
                    .Point().Rot3D().At(Vector3.up * 1.1f).Mesh(NrMat.CutTint(NrTex.Noise, 0.42f, SnTones.Crust), NrMesh.Sphere)
                    .SizeOver(boil).Spin3D(200f);
            }
            else
            {
                // Gold: a quick flare up of the core orb.
                GameObject orb = SnK.Orb("core", b, 1.4f * k, 0.13f);
                // The orb starts at 0.2k and overshoots to 1.2 of its target size at 60% of its
                // 0.18 s scale-up.
                orb.transform.localPosition = Vector3.up * 1.1f;
                var up = orb.AddComponent<FxScale>();
                up.from = Vector3.one * 0.2f * k; up.to = Vector3.one * 1.4f * k; up.duration = 0.18f;
                up.curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.6f, 1.2f), new Keyframe(1, 1));
                // Set to the start scale now so the first frame does not show the orb at full
                // size.
                orb.transform.localScale = up.from;
            }

            // Gold tints the outer shell by mixing 40% of the gold core colour into white.
            Color wcol = lava ? tone.body : NrK.Lerp(Color.white, tone.core, 0.4f);
            float wa = lava ? 0.46f : 0.36f;
            // The extra 0.1 s keeps the shells alive slightly past the end; End hides the body
            // anyway.
            new NrP(b, "shell").Life(wall + 0.1f, wall + 0.1f).Size(2f * r, 2f * r).Burst(1).Point().Rot3D().Color(wcol)
                .Mesh(NrMat.Erode(lava ? 1.5f : 1.2f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0, 0.12f, Open, 1.08f, 0.2f, 0.97f, 0.85f, 1f, 1f, 0.8f))
                .Alpha((0f, wa), (0.82f, wa * 0.85f), (1f, 0.18f))
                .Spin3D(28f);
            if (!lava)
                new NrP(b, "shell_gold").Life(wall + 0.1f, wall + 0.1f).Size(1.8f * r, 1.8f * r).Burst(1).Point().Rot3D().Color(SnTones.Gold.body)
                    .Mesh(NrMat.Erode(1.4f), NrMesh.Sphere)
                    .SizeOver(NrCurves.C(0, 0.1f, 0.09f, 1.07f, 0.22f, 0.97f, 1f, 0.78f))
                    .Alpha((0f, 0.27f), (0.8f, 0.25f), (1f, 0.14f))
                    .Spin3D(-36f);
            // The three shells use different sizes and opposite spin directions so their eroded
            // surfaces slide over each other.
            new NrP(b, "shell2").Life(wall + 0.1f, wall + 0.1f).Size(1.6f * r, 1.6f * r).Burst(1).Point().Rot3D().Color(lava ? tone.dark : Color.white)
                .Mesh(NrMat.Erode(lava ? 1.3f : 1.35f), NrMesh.Sphere)
                .SizeOver(NrCurves.C(0, 0.1f, 0.1f, 1.06f, 0.25f, 0.96f, 1f, 0.75f))
                .Alpha((0f, lava ? 0.4f : 0.3f), (0.8f, lava ? 0.36f : 0.27f), (1f, 0.15f))
                .Spin3D(44f);

            if (lava)
            {
                new NrP(b, "blades").Duration(wall).Rate(90f).Life(0.18f, 0.32f).Speed(1f, 5f).Size(0.9f * k, 1.9f * k)
                    .Hemi(r * 0.9f).Rot3D().Orbit(0f, 3.2f).Mesh(NrMat.Flat(1.8f), NrMesh.Crescent)
                    .Color(SnTones.Lava.core, SnTones.Lava.body).SizeOver(NrCurves.Pop).Spin3D(1200f).Max(260);
                new NrP(b, "rocks").Duration(wall).Rate(40f).Life(0.4f, 0.7f).Speed(1f, 4f).Size(0.18f * k, 0.45f * k)
                    .Hemi(r * 0.8f).Rot3D().Orbit(0f, 2.6f).Force(Vector3.up * 1.5f).Mesh(NrMat.Earth(SnTones.Crust, 0.3f), NrMesh.Rocks)
                    .SizeOver(NrCurves.Pop).Spin3D(500f).Max(120);
                new NrP(b, "flames").Duration(wall).Rate(70f).Life(0.35f, 0.6f).Speed(1f, 4f).Size(0.4f * k, 0.9f * k)
                    .Hemi(r * 0.75f).Rot3D().Orbit(0f, 2.4f).Force(Vector3.up * 4f).Mesh(NrMat.Flat(1.5f), NrMesh.Blobs)
                    .Steps((0f, SnTones.Lava.core), (0.2f, SnTones.Lava.body), (0.62f, SnTones.Lava.dark))
                    .SizeOver(NrCurves.Pop).Spin3D(160f).Max(200);
                new NrP(b, "embers").Duration(wall).Rate(60f).Life(0.4f, 0.8f).Speed(3f, 8f).Size(0.05f * k, 0.1f * k)
                    .Hemi(r * 0.6f).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, 2.2f)).Color(SnTones.Lava.core, SnTones.Lava.body)
                    .SizeOver(NrCurves.Flicker).Force(Vector3.up * 3f).Noise(1.5f, 0.6f).Max(160);
            }
            else
            {
                new NrP(b, "blades").Duration(wall).Rate(140f).Life(0.16f, 0.3f).Speed(1f, 5f).Size(0.9f * k, 2f * k)
                    .Hemi(r * 0.92f).Rot3D().Orbit(0f, 3f).Mesh(NrMat.Flat(1.75f), NrMesh.Crescent)
                    .Color(Color.white, SnTones.Blade.body).SizeOver(NrCurves.Pop).Spin3D(1200f).Max(320);
                new NrP(b, "glints").Duration(wall).Rate(30f).Life(0.06f, 0.1f).Size(0.5f * k, 1f * k)
                    .Hemi(r * 0.85f).Roll().Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.6f)).Color(SnTones.Gold.core).Max(40);
            }
            // Only particle trails are drawn here, giving streaks that orbit and drift inside the
            // dome.
            new NrP(b, "streams").Duration(wall).Rate(44f).Life(0.6f, 1f).Speed(10f * k, 16f * k).Size(0.55f * k, 0.95f * k)
                .Hemi(r * 0.6f).Color(lava ? SnTones.Lava.core : Color.white, tone.body)
                .Orbit(0f, 3.2f).Noise(1f, 0.3f).Drag(0.15f, 0.5f).TrailsOnly().Trail(0.3f, NrCurves.Stroke, NrMat.Flat(1.6f), true, 0.1f).Max(90);
            new NrP(b, "dust").Duration(wall).Rate(34f).Life(0.5f, 0.9f).Speed(2f, 6f).Size(0.5f * k, 1.1f * k)
                .Circle(r * 0.8f, 0.6f).At(Vector3.up * 0.2f).Rot3D().Orbit(0f, 2.2f, 0f, -1.5f).Force(Vector3.up * 2f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Spin3D(40f).Max(130);

            // The ring's size argument is twice 1.1 radii, e.g. 13.2 for r = 6; gold builds its
            // own tone from white and gold shades.
            SnK.GroundRing(b, Vector3.zero, 2f * r * 1.1f, 0.25f, lava ? SnTones.Lava : new NrTone { core = Color.white, body = SnTones.Gold.core, dark = SnTones.Gold.body, glow = 1.8f }, 2f);
            SnK.DustRing(b, r * 0.9f, 14f * k, 30, 0.75f * k, 1.2f);

            // Layers are applied to the finished hierarchy before activation so every child is
            // included.
            FxUtil.SetLayer(body);
            body.SetActive(true);
            // The integer argument is 2.6 r rounded and clamped to 10..30, so r = 6 gives 16; the
            // time argument is 90% of the wall time.
            lift = SnLift.Rise(transform.position, r * 0.25f, r * 0.85f, Mathf.Clamp(Mathf.RoundToInt(r * 2.6f), 10, 30), 0.6f, r * 0.42f, wall * 0.9f, Mathf.Clamp(k, 0.8f, 1.6f));
            lift.Orbit = 1.3f;

            // Cracks and shake are placed at the world position and are not parented to the body,
            // so they survive its hiding.
            SnK.Cracks(transform.position, r * 0.3f, r * 0.9f, 9, 20f);
            NrK.Shake(transform.position, 12f);
        }

        /// <summary>Shortly before the end: everything snaps into its core.</summary>
        void Pinch()
        {
            NrTone tone = lava ? SnTones.Lava : SnTones.Gold;
            // The collapse ring lives under its own root, so hiding the body in End does not cut
            // it off.
            GameObject p = SnK.Root("dome_collapse", transform.position);
            new NrP(p.transform, "collapse").Life(Collapse, Collapse).Size(radius * 2.2f, radius * 2.2f).Burst(1)
                .Point().At(Vector3.up * 1.2f).Billboard(NrMat.Cut(MdTex.Ring, 0.25f, 2.2f)).Color(tone.core)
                .SizeOver(NrCurves.C(0, 1, 1, 0.2f));
            NrK.Go(p, 0.3f);
            // The body may not exist yet if Pinch runs before Burst in an unusual frame sequence.
            if (body)
            {
                // StopEmitting lets live particles finish while no new ones spawn during the final
                // 0.07 s.
                foreach (ParticleSystem ps in body.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                var shrink = body.AddComponent<FxScale>();
                // Halves the body over the same 0.07 s that remain until End.
                shrink.from = Vector3.one; shrink.to = Vector3.one * 0.5f; shrink.duration = Collapse;
            }
        }

        /// <summary>The collapse: a shock ring, debris that has to lift off first, and a hole in the ground.</summary>
        void End()
        {
            float r = radius;
            float k = Mathf.Sqrt(r / 6.5f);
            NrTone tone = lava ? SnTones.Lava : SnTones.Gold;
            // Hiding the body removes the shells and any particles still left in its emitters.
            if (body) body.SetActive(false);
            GameObject e = SnK.Root(lava ? "lava_dome_end" : "dome_end", transform.position);
            Transform t = e.transform;
            SnK.Flash(t, Vector3.up * 1.5f, r * 1.6f, lava ? tone.core : Color.white, 3.4f, true);
            // The blast ring spans 2 × 2.1 radii, nearly twice the dome's opening ring.
            SnK.GroundRing(t, Vector3.zero, 2f * r * 2.1f, 0.5f, lava ? tone : new NrTone { core = Color.white, body = SnTones.Gold.core, dark = SnTones.Gold.body, glow = 1.8f }, 2.1f);
            // The blades burst outward from a ring at 0.8 r with drag, which slows them as they
            // fly.
            new NrP(t, "blades").Life(0.3f, 0.5f).Speed(24f * k, 38f * k).Size(0.9f * k, 1.7f * k).Burst(34)
                .Circle(r * 0.8f).At(Vector3.up * 0.8f).Rot3D().Mesh(NrMat.Flat(1.75f), NrMesh.Crescent)
                .Color(lava ? tone.core : Color.white, lava ? tone.body : SnTones.Blade.body)
                .SizeOver(NrCurves.Pop).Drag(0.18f).Spin3D(900f);
            new NrP(t, "shell").Life(0.32f, 0.32f).Size(2.4f * r, 2.4f * r).Burst(1)
                .Point().Rot3D().Color(lava ? tone.body : SnTones.Gold.core)
                .Mesh(NrMat.Erode(1.4f), NrMesh.Sphere).SizeOver(NrCurves.Shock).Alpha((0f, 0.45f), (0.3f, 0.36f), (1f, 0.2f));
            if (lava)
            {
                new NrP(t, "splash").Life(0.5f, 0.9f).Speed(12f * k, 24f * k).Size(0.4f * k, 0.9f * k).Burst(30)
                    .Hemi(r * 0.3f).Rot3D().Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                    .Steps((0f, tone.core), (0.2f, tone.body), (0.6f, tone.dark)).SizeOver(NrCurves.Pop).Drag(0.12f).Gravity(0.8f).Spin3D(120f);
                new NrP(t, "smoke").Delay(0.1f).Life(1.1f, 1.7f).Speed(2f, 5f).Size(0.7f * k, 1.3f * k).Burst(14)
                    .Hemi(r * 0.5f).Rot3D().Mesh(NrMat.Lit(NrTones.SmokeMid), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.1f).Force(Vector3.up * 1.4f).Spin3D(20f);
            }
            SnK.DustRing(t, r * 0.8f, 18f * k, 40, 0.85f * k, 1.7f);

            // The lift exists only if Burst ran; it is released at 14 speed and thrown outward
            // with a force that scales by k.
            if (lift)
            {
                lift.DropSpeed = 14f;
                lift.Fling(transform.position, 13f * k);
            }

            // Crater radius is 72% of the dome, 4.32 for r = 6.
            float rr = r * 0.72f;
            // With craters enabled, lava first tries a crater of at least 2.2 radius and falls
            // back to SnK.Crater if Spawn returns null; gold makes a downward shock-ring crater.
            // The else belongs to the lava test.
            if (SnFx.DomeCrater)
                if (lava)
                    try { if (MdCrater.Spawn(transform.position, Mathf.Max(2.2f, rr), 2.2f, true) == null) SnK.Crater(transform.position, rr, 2f); }
                    catch (System.Exception ex) { NRPlugin.Log.LogWarning("sn lava crater: " + ex.Message); }
                else
                    SnK.Make(CraterKind.ShockRing, transform.position, rr, 2.2f, Vector3.down);
            NrK.Shake(transform.position, 24f);
            // The end root is passed 2.2, the longest time of any root here, matching the
            // lingering smoke and dust.
            NrK.Go(e, 2.2f);
        }
    }
}
