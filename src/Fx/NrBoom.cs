/*
 * Builds a layered explosion at a point by chaining NrP particle layers under one root object, all
 * scaled from a single clamped size. Blast derives three scale factors and spawns flash, fireball,
 * shell, ray, smoke and ember layers. Ground rings, dust and rocks are added only when ground is
 * true. If weight is set, camera shake and screen effects are scheduled for the delay time.
 * OnGround first snaps the position through NrK.Ground and then calls Blast with ground enabled.
 */
using UnityEngine;

namespace NR.Fx
{
    public static class NrBoom
    {
        /// <summary>
        /// Debris and smoke colours are fixed here rather than taken from tone, so dust, rocks and
        /// smoke keep the same colour whatever the fire tint.
        /// </summary>
        public static readonly Color DustCol  = NrK.Hex("B0A47F");
        public static readonly Color RockCol  = NrK.Hex("67625A");
        public static readonly Color SmokeDark = NrK.Hex("4E4844");
        public static readonly Color SmokeMid  = NrK.Hex("8A837B");

        /// <summary>
        /// Size is clamped to 0.4..30 before use. Delay shifts every layer and the weight callback
        /// together, and weight false skips the shake, hit-stop and impact frame entirely.
        /// </summary>
        public static GameObject Blast(Vector3 pos, float size, NrTone tone, bool ground = true,
                                       float delay = 0f, bool weight = true)
        {
            // s is the clamped size and scales lengths linearly. k is its square root, so speeds
            // and particle counts grow more slowly than size. b stretches lifetimes; for size 4
            // that gives k = 2 and b = 1.1, and for size 100, s caps at 30, giving k ≈ 5.48 and b
            // ≈ 1.62.
            float s = Mathf.Clamp(size, 0.4f, 30f);
            float k = Mathf.Sqrt(s);
            float b = 0.8f + 0.15f * k;
            // Every layer below is parented to this root's transform, so moving or ending the root
            // affects the whole blast.
            GameObject go = NrK.Root("boom", pos);
            Transform t = go.transform;
            // On the ground the shared emission origin is lifted by 0.45*s, so centred layers
            // spawn above the impact point. For size 4 that is 1.8 units up; the carriers use half
            // of it, and the ground rings ignore it.
            Vector3 o = ground ? Vector3.up * 0.45f * s : Vector3.zero;

            // 1 flash - flares
            new NrP(t, "star").Delay(delay).Life(0.09f, 0.09f).Size(4.2f * s, 4.2f * s).Burst(1, 0).Point()
                .At(o, Vector3.zero).Roll().Billboard(NrMat.Cut(NrTex.Star8, 0.5f, 4f))
                .Color(Color.white);
            // The core ball ramps white to tone.core to tone.body while its size curve swells and
            // collapses within 0.22 s.
            new NrP(t, "core").Delay(delay).Life(0.22f, 0.22f).Size(2.2f * s, 2.2f * s).Burst(1, 0).Point()
                .At(o, Vector3.zero).Rot3D()
                .Mesh(NrMat.Flat(3.6f), new[] { NrMesh.Ball })
                .Steps((0f, Color.white), (0.35f, tone.core), (0.75f, tone.body))
                .SizeOver(NrCurves.C(0f, 0.6f, 0.15f, 1f, 1f, 0f));

            // 2 fireballs - spinning, with white-hot tips at the start
            new NrP(t, "fireballs").Delay(delay).Life(0.7f * b, 1.2f * b)
                .Speed(4f * k, 10f * k).Size(0.45f * s, 0.95f * s)
                .Burst(Mathf.RoundToInt(14 + 5f * k), 0).Sphere(0.35f * s, 1f).At(o, Vector3.zero)
                .Rot3D().Mesh(NrMat.Flat(2.6f), NrMesh.Blobs)
                .Steps((0f, Color.white), (0.12f, tone.core), (0.45f, tone.body), (0.82f, tone.dark))
                .SizeOver(NrCurves.Pop).Drag(0.28f).Spin3D(90f)
                .Noise(0.6f * k, 0.6f);

            // 3 heart - wide soft glow
            new NrP(t, "heart").Delay(delay).Life(0.7f * b, 1.05f * b)
                .Speed(0.8f * k, 2.5f * k).Size(0.8f * s, 1.35f * s)
                .Burst(6, 0).Sphere(0.25f * s, 1f).At(o, Vector3.zero).Rot3D()
                .Mesh(NrMat.Flat(2.8f), NrMesh.Blobs)
                .Steps((0f, Color.white), (0.2f, tone.core), (0.55f, tone.body), (0.88f, tone.dark))
                .SizeOver(NrCurves.Pop).Drag(0.3f).Spin3D(60f);

            // 4 carriers - tumbling flame dobs that fly out and carry the fire
            new NrP(t, "carriers").Delay(delay).Life(0.5f, 0.8f)
                .Speed(12f * k, 20f * k).Size(0.35f * s, 0.55f * s)
                .Burst(5, 0).Hemi(0.3f * s, 1f).At(o * 0.5f, Vector3.zero)
                .Rot3D().Mesh(NrMat.Flat(2.4f), NrMesh.Blobs)
                .Steps((0f, tone.core), (0.35f, tone.body), (0.8f, tone.dark))
                .SizeOver(NrCurves.Shrink).Drag(0.18f).Gravity(0.8f)
                .Trail(0.45f, NrCurves.Taper, NrMat.Flat(2f), true, 0.1f);

            // 5 rays - fast streaks that tell the direction
            new NrP(t, "rays").Delay(delay).Life(0.16f, 0.3f)
                .Speed(40f * k, 70f * k).Size(0.22f * k, 0.38f * k)
                .Burst(18, 0).Sphere(0.2f * s, 1f).At(o, Vector3.zero)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 3f), 0.6f, 0.06f)
                .Color(Color.white, tone.core).SizeOver(NrCurves.Shrink).Drag(0.32f);

            // 6 shell - sheet of flame racing out, with eroded frayed edge
            new NrP(t, "shell").Delay(delay + 0.02f).Life(0.36f, 0.36f).Size(4.4f * s, 4.4f * s)
                .Burst(1, 0).Point().At(o, Vector3.zero).Color(tone.body)
                .Mesh(NrMat.Erode(1.6f), new[] { NrMesh.Sphere })
                .SizeOver(NrCurves.Shock)
                .Alpha((0f, 0.62f), (0.4f, 0.45f), (1f, 0.2f));

            // The rings sit at fixed heights of 0.06 and 0.04 instead of o so they lie flat on the
            // surface. For size 4 this block adds 28 dust blobs and 14 colliding rocks.
            if (ground)
            {
                // 7,8 bands (flat shock rings)
                new NrP(t, "ring").Delay(delay).Life(0.42f, 0.42f).Size3(new Vector3(4.6f * s, 1f, 4.6f * s))
                    .Burst(1, 0).Point().At(Vector3.up * 0.06f, Vector3.zero)
                    .Mesh(NrMat.Flat(1.8f), new[] { NrMesh.Band })
                    .SizeOver(NrCurves.Shock)
                    .Steps((0f, Color.white), (0.2f, tone.core), (0.45f, tone.body), (0.75f, tone.dark));
                // The second ring starts 0.06 s later, lives longer and spans 5.6*s instead of
                // 4.6*s, so it trails just outside the first band.
                new NrP(t, "ring2").Delay(delay + 0.06f).Life(0.5f, 0.5f).Size3(new Vector3(5.6f * s, 1f, 5.6f * s))
                    .Burst(1, 0).Point().At(Vector3.up * 0.04f, Vector3.zero)
                    .Mesh(NrMat.Flat(1.4f), new[] { NrMesh.BandThin })
                    .SizeOver(NrCurves.Shock)
                    .Steps((0f, tone.core), (0.4f, tone.body), (0.8f, tone.dark));

                // 9 dust - toon blobs in an erupting burst, lofting out and up
                new NrP(t, "dust").Delay(delay + 0.07f).Life(0.9f * b, 1.5f * b)
                    .Speed(9f * k, 16f * k).Size(0.32f * s, 0.7f * s)
                    .Burst(Mathf.RoundToInt(18 + 5f * k), 0).Circle(1.1f * s)
                    .At(Vector3.up * 0.3f * k, Vector3.zero).Rot3D()
                    .Mesh(NrMat.Dust(DustCol), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Drag(0.3f).Force(Vector3.up * 0.6f)
                    .Spin3D(40f);

                // 10 rocks - thrown out and flying with the fireballs, then tumbling down
                new NrP(t, "rocks").Delay(delay).Life(1.2f, 1.8f)
                    .Speed(7f * k, 15f * k).Size(0.12f * s, 0.32f * s)
                    .Burst(Mathf.RoundToInt(8 + 3f * k), 0).Cone(40f, 0.4f * s)
                    .Rot3D().Mesh(NrMat.Earth(RockCol, 0.4f), NrMesh.Rocks)
                    .Gravity(2.5f).SizeOver(NrCurves.Hold)
                    .Spin3D(300f).Collide(0.25f, 0.5f);
            }

            // 11,12 debris smoke
            new NrP(t, "smoke").Delay(delay + 0.3f * b).Life(1.3f * b, 2.1f * b)
                .Speed(1.5f * k, 4f * k).Size(0.35f * s, 0.75f * s)
                .Burst(Mathf.RoundToInt(10 + 3f * k), 0).Hemi(0.6f * s, 1f)
                .At(o, Vector3.zero).Rot3D().Mesh(NrMat.Earth(SmokeDark, 0.35f), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.35f).Force(Vector3.up * 3f * k)
                .Spin3D(30f).Noise(0.5f * k, 0.4f);
            new NrP(t, "smoke2").Delay(delay + 0.38f * b).Life(1.2f * b, 1.9f * b)
                .Speed(2f * k, 5f * k).Size(0.3f * s, 0.65f * s)
                .Burst(Mathf.RoundToInt(8 + 3f * k), 0).Hemi(0.7f * s, 1f)
                .At(o, Vector3.zero).Rot3D().Mesh(NrMat.Earth(SmokeMid, 0.35f), NrMesh.Blobs)
                .SizeOver(NrCurves.PopLate).Drag(0.35f).Force(Vector3.up * 2.4f * k)
                .Spin3D(30f).Noise(0.5f * k, 0.4f);

            // 13 embers
            new NrP(t, "embers").Delay(delay + 0.02f).Life(0.6f, 1.1f)
                .Speed(8f * k, 18f * k).Size(0.06f * k, 0.13f * k)
                .Burst(Mathf.RoundToInt(18 + 6f * k), 0).Sphere(0.3f * s, 1f)
                .At(o, Vector3.zero).Billboard(NrMat.Cut(NrTex.Dot, 0.5f, 3f))
                .Color(tone.core, tone.body).SizeOver(NrCurves.Flicker).Gravity(1.2f).Drag(0.25f);

            // Shake strength is 8 + 5k capped at 30. Size 4 gives 18, and the cap is reached once
            // k is 4.4, around s = 19.4.
            if (weight)
                NrK.At(go, delay, () =>
                {
                    // shake grows with the boom; a soft hit-stop snap and a white flash
                    // bite only on the big ones, so small sparks stay gentle
                    NrK.Shake(pos, Mathf.Min(30f, 8f + 5f * k));
                    Camera cam = CamUtil.Main;
                    // Squared distance is compared with the squared radius 40 + 10s, which is 80
                    // units for size 4. With no main camera, near is false, so hit-stop and impact
                    // frame are skipped while the shake above still runs.
                    bool near = cam && (cam.transform.position - pos).sqrMagnitude
                                    < (40f + 10f * s) * (40f + 10f * s);
                    // Hit-stop lasts 0.03 + 0.012s capped at 0.09. That is 0.06 at the 2.5
                    // threshold and the cap from s = 5 upward.
                    if (near && s >= 2.5f)
                        ScreenFx.HitStop(Mathf.Min(0.09f, 0.03f + 0.012f * s), 0.05f);
                    // The impact frame needs a bigger blast than hit-stop and is also gated by the
                    // screen-effects config setting.
                    if (near && s >= 4f && NRPlugin.CfgScreenEffects.Value)
                        ScreenFx.ImpactFrame(0.05f);
                });

            // The root's duration is 3.2b plus the delay, for example 3.52 s plus the delay at
            // size 4, which outlasts the longest smoke layer's delay plus life of 2.48b.
            return NrK.Go(go, 3.2f * b + delay);
        }

        public static GameObject OnGround(Vector3 p, float size, NrTone tone, float delay = 0f, bool weight = true)
        {
            Vector3 g;
            // Only the returned ground position is used and the g out value is discarded. Ground
            // is forced true so rings, dust and rocks always appear.
            return Blast(NrK.Ground(p, out g), size, tone, true, delay, weight);
        }
    }
}
