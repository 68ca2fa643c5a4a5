/*
 * Spawns and animates a one-shot falling-rock effect that runs entirely on the time elapsed since
 * it was spawned. Fall creates the object, and Setup grounds the target, picks a sky point along a
 * given or camera-relative direction, and builds a hidden rock and a ring of clouds. On each
 * Update the clouds grow, drift and shrink, and a glow fires once at 0.75 s. From Lead to Lead +
 * FallSeconds, Emerge reveals the rock and it moves along the line from Sky toward Target. When
 * the fall completes, Impact runs once and sets hit, after which Update only waits to destroy the
 * object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace NR.Fx
{
    /// <summary>地系 — 降岩。
    ///   阶段一 云团从天空逐渐显现并向外散开，随后亮起一团光；
    ///   阶段二 岩石出现，带着火焰与烟雾尾流径直下坠，落点对齐目标所在的地面；
    ///   阶段三 落地——调用 onImpact 回调，随后闪光、火球、陨坑、尘土、烟柱，
    ///     以及部分发热后冷却的碎块。
    /// 作为一次性的技能傀儡生成；战斗已结束时提前销毁，否则生成约 10 秒后销毁。</summary>
    public class MdMeteor : MonoBehaviour
    {
        /// <summary>
        /// The fall lasts this many seconds and starts at t = Lead, so the rock lands at t = 3 s.
        /// </summary>
        public const float FallSeconds = 2f;
        /// <summary>
        /// Delay before the fall begins. It is also the grace period after which the meteor is
        /// destroyed if no battle is running.
        /// </summary>
        public const float Lead = 1f;
        public Transform Rock { get; private set; }
        public Vector3 Sky { get; private set; }
        public Vector3 Target { get; private set; }

        /// <summary>
        /// size is the clamped scale (0.3–2.5). Dm is the rock's scale, 26 × size, and most offsets
        /// and particle sizes are multiples of it. t0 is the spawn time, and rumble counts down to
        /// the next camera shake.
        /// </summary>
        float size, Dm, t0, rumble;
        /// <summary>
        /// One-shot flags: glow stops Glow from running twice, and hit stops the fall logic once
        /// Impact has run.
        /// </summary>
        bool glow, hit;
        Vector3 fallDir;
        Action<Vector3> onImpact;
        List<ParticleSystem> trail;
        GameObject cloudRoot;

        /// <summary>
        /// clouds and cloudOut are parallel lists: index i in cloudOut holds the outward drift
        /// vector for cloud i.
        /// </summary>
        readonly List<Transform> clouds = new List<Transform>();
        readonly List<Vector3> cloudOut = new List<Vector3>();

        /// <summary>
        /// Builds a unit vector that leans toward the camera's left and forward and rises 52° above
        /// the horizon. With no camera, world axes are used, giving about (-0.435, 0.788, 0.435).
        /// </summary>
        public static Vector3 DefaultSkyDir(Vector3 target)
        {
            var c = CamUtil.Main;
            Vector3 back = Vector3.right, left = Vector3.forward;
            // The camera's right and forward vectors are flattened onto the ground plane. If the
            // camera looks straight up or down, a flattened vector collapses to near zero, so the
            // world axis replaces it.
            if (c) { back = c.transform.right; back.y = 0; left = c.transform.forward;
                left.y = 0; if (back.sqrMagnitude < 1e-4f) back = Vector3.right;
                if (left.sqrMagnitude < 1e-4f) left = Vector3.forward;
                back.Normalize(); left.Normalize(); }
            Vector3 d = -back * 0.7f + left * 0.7f;
            // A unit horizontal vector scaled by cos 52° plus up scaled by sin 52° is already unit
            // length. The final normalize only guards against rounding.
            d = d.normalized * Mathf.Cos(52f * Mathf.Deg2Rad)
                + Vector3.up * Mathf.Sin(52f * Mathf.Deg2Rad);
            return d.normalized;
        }
        public static Vector3 SkyPoint(Vector3 target, float size, Vector3 skyDir)
        {
            // A zero or near-zero skyDir means "no direction given", so the camera-based default
            // is used.
            if (skyDir.sqrMagnitude < 1e-4f) skyDir = DefaultSkyDir(target);
            return target + skyDir.normalized * Distance(size);
        }
        /// <summary>
        /// The sky distance grows with the square root of size and is clamped: size 0.3 gives 210,
        /// size 1 gives 300, and size 2.5 gives 420.
        /// </summary>
        static float Distance(float size) =>
            300f * Mathf.Clamp(Mathf.Sqrt(size), .7f, 1.4f);

        public static MdMeteor Fall(Vector3 target, float size, Vector3 skyDir,
                                    Action<Vector3> onImpact)
        {
            // Entry point. Size is clamped to 0.3–2.5 before any derived value is computed, so Dm
            // ranges from 7.8 to 65.
            var m = new GameObject("JJK_md_meteor"){ layer = 2 }.AddComponent<MdMeteor>();
            m.Setup(target, Mathf.Clamp(size, .3f, 2.5f), skyDir, onImpact);
            return m;
        }
        void Setup(Vector3 target, float s, Vector3 skyDir, Action<Vector3> hitCb)
        {
            size = s; onImpact = hitCb; t0 = Time.time;
            // Target is replaced by the grounded point, so Sky, fallDir and the landing all refer
            // to the surface below the requested position.
            Target = NrK.Ground(target, out var n);
            Sky = SkyPoint(Target, s, skyDir);
            fallDir = (Target - Sky).normalized;
            Dm = 26f * s;
            // The rock must be built before the clouds: BuildRock sets Rock, which Update reads on
            // every frame.
            BuildRock(); BuildClouds();
            NrK.Shake(Target, 3f);
        }

        /// <summary>
        /// Builds a lumpy sphere whose triangles facing local +Z (the direction of travel) are
        /// tinted hot. The mesh is split into submesh 0 (stone) and submesh 1 (hot core), which
        /// match the two materials below by index.
        /// </summary>
        void BuildRock()
        {
            var go = new GameObject("rock"){ layer = 2 };
            go.transform.SetParent(transform, false);
            // LookRotation(fallDir) aligns the rock's local +Z with the direction of travel. The
            // facing test below and the spin in Update both rely on this.
            go.transform.SetPositionAndRotation(Sky, Quaternion.LookRotation(fallDir));
            Rock = go.transform;
            var mesh = MdMesh.LumpySphere(Random.Range(0, 999), 2, .3f, 7, null, out _);
            var vs = mesh.vertices; var ts = mesh.GetTriangles(0);
            var body = new List<int>(); var core = new List<int>();
            var cols = new Color[vs.Length];
            for (int i = 0; i < ts.Length; i += 3)
            {
                var a = vs[ts[i]]; var b = vs[ts[i + 1]]; var c = vs[ts[i + 2]];
                // facing is the cosine between the triangle's centre direction and +Z, plus up to
                // ±0.04 of jitter so the hot edge is ragged. Above 0.22 counts as the leading
                // face, and about 4% of other triangles are made hot at random.
                float facing = Vector3.Dot((a + b + c).normalized, Vector3.forward)
                               + .08f * (Random.value - .5f);
                bool isCore = facing > .22f || Random.value < .04f;
                Color col; if (!isCore) col = Color.white;
                else if (facing > .72f) col = MdTones.Fire.core;
                else if (facing > .45f) col = MdTones.Fire.body;
                else col = Color.Lerp(MdTones.Fire.body, MdTones.Fire.dark, .6f);
                // Each triangle writes its colour to all three of its vertex indices, converted to
                // linear space.
                cols[ts[i]] = cols[ts[i + 1]] = cols[ts[i + 2]] = col.linear;
                (isCore ? core : body).AddRange(new[] { ts[i], ts[i + 1], ts[i + 2] });
            }
            mesh.colors = cols;
            mesh.subMeshCount = 2;
            mesh.SetTriangles(body, 0); mesh.SetTriangles(core, 1);
            mesh.RecalculateBounds();
            var r = MdK.Obj("body", Rock, mesh,
                new[] { NrMat.Earth(NrK.Hex("8A8078"), .42f), MdMat.Hot(1.9f) }, true);
            MdK.Own(r, mesh);
            // The mesh is built around unit size and scaled by Dm. The rock stays inactive until
            // Emerge.
            r.transform.localScale = Vector3.one * Dm;
            go.SetActive(false);
        }

        void BuildClouds()
        {
            cloudRoot = new GameObject("clouds");
            cloudRoot.layer = 2;
            cloudRoot.transform.SetParent(transform, false);
            // The cloud root sits 0.6 Dm down the fall path from Sky and faces along it. Its local
            // XY plane is therefore perpendicular to the fall line, and the clouds form a ring
            // around the rock's path.
            cloudRoot.transform.SetPositionAndRotation(
                Sky + fallDir * (Dm * .6f), Quaternion.LookRotation(fallDir));
            var mats = new[] { NrMat.Earth(NrTones.SmokeWhite, .6f),
                               NrMat.Earth(NrTones.SmokeWhite, .6f),
                               NrMat.Earth(NrTones.SmokeLight, .55f) };
            int n = 26;
            for (int i = 0; i < n; i++)
            {
                // There are 26 clouds at evenly spaced angles, each jittered by ±0.15 rad. Their
                // radius is 1.1–3.2 Dm, with ±0.4 Dm of depth along the fall axis.
                float ang = i * Mathf.PI * 2f / n + Random.Range(-.15f, .15f);
                float dist = Dm * Random.Range(1.1f, 3.2f);
                var off = new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist,
                    Random.Range(-.4f, .4f) * Dm);
                var c = MdK.Obj("cloud", cloudRoot.transform,
                    NrMesh.Blob(1 + i % 3), mats[i % 3], false);
                c.transform.localPosition = off;
                c.transform.localRotation = UnityEngine.Random.rotation;
                // Clouds start at zero scale. Clouds() grows them from t = 0.
                c.transform.localScale = Vector3.zero;
                clouds.Add(c.transform);
                // The outward unit direction is stored with a random 0.6–1.2 strength and used
                // later for drift.
                cloudOut.Add(new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f)
                             * Random.Range(.6f, 1.2f));
            }
        }

        /// <summary>
        /// Seconds since spawn. It is set at the top of Update and read by Clouds.
        /// </summary>
        float t;
        void Update()
        {
            t = Time.time - t0;
            // Outside battle, the meteor survives only the first second. After that it is removed
            // without landing or calling onImpact.
            if (!NR.Abilities.NRAbility.InBattle && t > Lead)
            { Destroy(gameObject); return; }

            Clouds();
            if (!glow && t >= .75f) { glow = true; Glow(); }

            // After impact, only the clouds keep animating. The object is destroyed at t = 10 s,
            // taking the reparented trail particles with it.
            if (hit)
            {
                if (t > 10f) Destroy(gameObject);
                return;
            }
            // f is fall progress: 0 at t = 1 s and 1 at t = 3 s. Values past 0.9995 snap to 1 so
            // Impact is guaranteed to fire.
            float f = (t - Lead) / FallSeconds;
            if (f < 0) return;
            if (f > .9995f) f = 1f;
            // The rock is revealed on the first frame of the fall.
            if (!Rock.gameObject.activeSelf) Emerge();
            // This is a mild ease-in: f = 0.5 gives e = 0.445, and f = 1 gives 1.
            float e = Mathf.Clamp01(f * (.78f + .22f * f));
            // The rock stops 0.32 Dm short of the ground along the fall line (8.32 units at size
            // 1), leaving its body resting above the impact point.
            Vector3 center = Target - fallDir * (Dm * .32f);
            Rock.position = Vector3.Lerp(Sky, center, e);
            // Spins the rock about its direction of travel at 25° per second.
            Rock.Rotate(Vector3.forward, 25f * Time.deltaTime, Space.Self);
            rumble -= Time.deltaTime;
            // Past 55% of the fall, the camera shakes every 0.25 s. Strength ramps from 2 to 9 as
            // f goes from 0.55 to 1, and because rumble starts at 0 the first shake is immediate.
            if (f > .55f && rumble <= 0f)
            { rumble = .25f; NrK.Shake(Target, Mathf.Lerp(2f, 9f, (f - .55f) / .45f)); }
            if (f >= 1f) Impact();
        }

        void Clouds()
        {
            // After the root is destroyed at t > 6, this early return skips the loop.
            if (!cloudRoot) return;
            for (int i = 0; i < clouds.Count; i++)
            {
                var c = clouds[i]; if (!c) continue;
                float pop = MdK.Pop(t / .7f, 1.1f);
                // spread is 0 until Lead and reaches 1 at t = 2.6 s. dis shrinks the clouds away
                // between t = 3.2 s and 5.7 s.
                float spread = MdK.EaseOut(Mathf.Clamp01((t - Lead) / 1.6f));
                float dis = Mathf.Clamp01((t - Lead - 2.2f) / 2.5f);
                // ((i × 37) % 10) gives each cloud a fixed size factor from 1.1 to 1.99 Dm, so
                // sizes do not flicker between frames. For example, i = 1 gives 7 and 1.73, and i
                // = 2 gives 4 and 1.46.
                float s = Dm * (1.1f + .9f * ((i * 37) % 10) / 10f)
                          * pop * (1f - MdK.EaseIn(dis));
                // The 0.001 floor keeps the scale from reaching exactly zero.
                c.localScale = Vector3.one * Mathf.Max(.001f, s);
                // The drift speed is proportional to spread × (1 − spread). It is zero at the
                // start and end of the spread and peaks at spread = 0.5.
                c.localPosition += cloudOut[i] * (Dm * .9f) * spread
                                   * Time.deltaTime * (1f - spread);
            }
            if (t > 6f) Destroy(cloudRoot);
        }

        void Glow()
        {
            // The glow sits 0.3 Dm down the fall path, between the sky point and the cloud ring.
            // It brightens from dark to core colour while it grows.
            var g = NrK.Root("meteor_glow", Sky + fallDir * (Dm * .3f),
                             Quaternion.LookRotation(fallDir));
            var tone = MdTones.Fire;
            new NrP(g.transform, "glow").Life(.28f, .28f).Size(Dm * 2.2f, Dm * 2.2f)
                .Burst(1).Point().Roll()
                .Billboard(NrMat.Cut(NrTex.Disc, .5f, 2f, true))
                .Steps((0f, tone.dark), (.4f, tone.body), (.8f, tone.core))
                .SizeOver(NrCurves.C(0f, .15f, 1f, 1f)).MaxSize(2000);
            NrK.Go(g, .5f);
        }

        void Emerge()
        {
            // Besides revealing the rock, this spawns a one-time star flash and a shock ring at
            // the sky point.
            Rock.gameObject.SetActive(true);
            var br = NrK.Root("meteor_break", Sky, Quaternion.LookRotation(fallDir));
            var T = br.transform;
            var tone = MdTones.Fire;
            new NrP(T, "glow").Life(.12f, .12f).Size(Dm * 2.6f, Dm * 2.6f).Burst(1)
                .Point().Roll().Billboard(NrMat.Cut(NrTex.Star8, .5f, 2.6f, true)).Color(tone.core).MaxSize(2000);
            new NrP(T, "ring").Life(.7f, .7f).Size(Dm * 6f, Dm * 6f).Burst(1)
                .Point().LocalAlign().At(Vector3.zero, new Vector3(90, 0, 0))
                .Mesh(NrMat.Flat(1.5f, true), NrMesh.BandThin).SizeOver(NrCurves.Shock)
                .Steps((0, Color.white), (.3f, tone.core), (.7f, NrTones.SmokeLight)).MaxSize(2000);
            NrK.Go(br, 1f);

            // 持续发光的尾流
            var tr = new GameObject("trail"); tr.layer = 2; tr.SetActive(false);
            tr.transform.SetParent(Rock, false);
            var L = tr.transform; float m = Dm;
            trail = new List<ParticleSystem>
            {
                new NrP(L, "flame").Loop(10).RateDist(.5f / Mathf.Max(.5f, size))
                    .Life(.5f, .9f).Speed(4f, 10f).Size(.22f * m, .4f * m)
                    .Hemi(.47f * m).ShapeRot(Vector3.zero).Rot3D()
                    .Mesh(NrMat.Flat(1.9f, true), NrMesh.Blobs)
                    .Steps((0f, tone.core), (.15f, tone.body), (.5f, tone.dark),
                           (.8f, NrTones.Ember))
                    .SizeOver(NrCurves.C(0f, .5f, .12f, 1f, 1f, 0f))
                    .Drag(.2f).Spin3D(120f).Max(500).ps,
                new NrP(L, "wake").Loop(10).Rate(22f).Life(.15f, .25f).Speed(0f, 3f)
                    .Size(.3f * m, .45f * m).Sphere(.2f * m).At(Vector3.back * .25f * m)
                    .Rot3D().Mesh(NrMat.Flat(2.2f, true), NrMesh.Blobs)
                    .Steps((0f, tone.core), (.5f, tone.body))
                    .SizeOver(NrCurves.Shrink).Spin3D(200f).ps,
                new NrP(L, "bow").Loop(10).Rate(6f).Life(.14f, .14f).Size(1.1f * m, 1.1f * m)
                    .Point().Local().LocalAlign().At(Vector3.forward * .3f * m, new Vector3(90, 0, 0))
                    .Mesh(NrMat.Flat(1.4f, true), NrMesh.BandThin)
                    .Steps((0f, tone.core), (.5f, tone.body))
                    .SizeOver(NrCurves.C(0f, .8f, 1f, 1.3f)).ps,
                new NrP(L, "smoke").Loop(10).RateDist(.22f / Mathf.Max(.5f, size))
                    .Life(2.6f, 4f).Speed(1f, 4f).Size(.38f * m, .7f * m)
                    .Sphere(.35f * m).At(Vector3.back * .6f * m).Rot3D()
                    .Mesh(NrMat.Earth(NrTones.SmokeLight, .5f), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Drag(.15f).Force(Vector3.up * 1.5f)
                    .Spin3D(15f).MaxSize(200).Max(400).ps,
                new NrP(L, "smoke_mid").Loop(10).RateDist(.12f / Mathf.Max(.5f, size))
                    .Life(2.2f, 3.4f).Speed(1f, 3f).Size(.3f * m, .55f * m)
                    .Sphere(.3f * m).At(Vector3.back * .5f * m).Rot3D()
                    .Mesh(NrMat.Earth(NrK.Hex("B5B1AC"), .45f), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Drag(.15f).Force(Vector3.up * 1.2f)
                    .Spin3D(15f).MaxSize(200).Max(300).ps,
                new NrP(L, "embers").Loop(10).Rate(60).Life(.4f, .8f).Speed(8f, 22f)
                    .Size(.02f * m, .04f * m).Hemi(.45f * m).At(Vector3.zero, new Vector3(0f,180f,0f))
                    .Mesh(NrMat.Flat(2.2f, true), NrMesh.Blobs)
                    .Color(tone.core, tone.body).SizeOver(NrCurves.Flicker).Drag(.2f).MaxSize(200).ps,
            };
            FxUtil.SetLayer(tr); tr.SetActive(true);
            NrK.Shake(Target, 4f);
        }

        void Impact()
        {
            // hit is set first so Update stops moving the rock and never calls Impact again.
            hit = true;
            var g = MdK.Ground(Target, out var n);
            // A throwing callback is only logged as a warning, so the crater and particles still
            // spawn.
            try { onImpact?.Invoke(g); }
            catch (Exception e) { NRPlugin.Log.LogWarning("meteor impact: " + e.Message); }
            // Trail systems are moved to the meteor root, keeping their world positions, and told
            // to stop emitting. Deactivating the rock below would otherwise deactivate them and
            // cut off their particles.
            if (trail != null) foreach (var p in trail)
            { if (p) { p.transform.SetParent(transform, true); p.Stop(false, ParticleSystemStopBehavior.StopEmitting); } }
            // The crater radius is 15 × size, so 15 at size 1. The flash, dome, ground ring and
            // dust widths below are multiples of it.
            float R = 15f * size;
            MdCrater.Spawn(g, R, 3.6f, hot: true);
            Burst(g, n, R);
            Pieces(g, n);
            Rock.gameObject.SetActive(false);
        }

        void Burst(Vector3 g, Vector3 n, float R)
        {
            // The impact root's up axis follows the ground normal, so cones and hemispheres spray
            // away from the surface.
            var go = NrK.Root("meteor_impact", g, Quaternion.FromToRotation(Vector3.up, n));
            var T = go.transform;
            var tone = MdTones.Fire;
            float m = Dm;
            new NrP(T, "star").Life(.11f, .11f).Size(1.8f * m, 1.8f * m).Burst(1)
                .Point().Roll().At(Vector3.up * .4f * m)
                .Billboard(NrMat.Cut(NrTex.Star8, .5f, 3.4f, true)).Color(tone.core).MaxSize(2000);
            new NrP(T, "flash").Life(.08f, .08f).Size(3f * R, 3f * R).Burst(1)
                .Point().At(Vector3.up * .3f).Flat(NrMat.Cut(NrTex.Disc, .5f, 2.6f, true)).Color(Color.white).MaxSize(2000);
            new NrP(T, "core").Life(.22f, .22f).Size(1.1f * m, 1.1f * m).Burst(1)
                .Point().At(Vector3.up * .25f * m).Rot3D()
                .Mesh(NrMat.Flat(2.8f, true), NrMesh.Ball).Color(tone.core)
                .SizeOver(NrCurves.C(0f, .6f, .2f, 1f, 1f, 0f)).MaxSize(2000);
            new NrP(T, "fireball").Life(.8f, 1.5f).Speed(25f * size, 65f * size)
                .Size(.18f * m, .38f * m).Burst(64).Hemi(.3f * m).Rot3D()
                .Mesh(NrMat.Flat(1.9f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (.2f, tone.body), (.55f, tone.dark), (.8f, NrTones.Ember))
                .SizeOver(NrCurves.Pop).Drag(.13f).Force(Vector3.up * 4f).Spin3D(90f).MaxSize(200);
            new NrP(T, "dome").Life(.55f, .55f).Size(4.5f * R, 4.5f * R).Burst(1)
                .Point().Color(tone.body).Mesh(NrMat.Erode(1.6f), NrMesh.Sphere)
                .SizeOver(NrCurves.Shock).Alpha((0, .5f), (.3f, .42f), (1f, .2f)).MaxSize(2000);
            NrFx.GroundRing(T, 10f * R, .85f, new NrTone
            { core = Color.white, body = NrTones.DustPale,
              dark = NrK.Hex("7E7052"), glow = 1 }, 1.4f, true);
            // The ground ring is not built through NrP here, so its renderer is looked up by name.
            // Its maxParticleSize, which Unity measures as a fraction of the viewport, is raised
            // to 2000 like the other large systems. Nothing is changed if the ring is not found.
            var ring = T.Find("ground_ring");
            if (ring) ring.GetComponent<ParticleSystemRenderer>().maxParticleSize = 2000f;
            MdK.Dust(T, Vector3.up * .6f, .6f * R, 52f * size, 70, 4f * size, 2.4f);
            MdK.Dust(T, Vector3.up * 1.4f, .45f * R, 34f * size, 40, 4.5f * size, 2.2f);
            // The staggered delays (0.04, 0.1 and 0.2 s) make the fire column, the grey smoke
            // column and the white smoke column rise one after another.
            new NrP(T, "fire_column").Delay(.04f).Life(.9f, 1.5f).Speed(22f * size, 42f * size)
                .Size(.14f * m, .26f * m).Burst(26).Cone(16f, .25f * R, true).Rot3D()
                .Mesh(NrMat.Flat(1.9f, true), NrMesh.Blobs)
                .Steps((0f, tone.core), (.2f, tone.body), (.5f, tone.dark), (.75f, NrTones.SmokeMid))
                .SizeOver(NrCurves.Pop).Drag(.08f).Spin3D(60f);
            new NrP(T, "column").Delay(.1f).Life(2.2f, 3.2f).Speed(16f * size, 34f * size)
                .Size(4.5f * size, 8f * size).Burst(36).Cone(22f, .4f * R, true).Rot3D()
                .Mesh(NrMat.Earth(NrTones.SmokeLight, .5f), NrMesh.Blobs)
                .SizeOver(NrCurves.C(0f, .3f, .25f, 1f, .6f, .75f, 1f, 0f))
                .Drag(.07f).Force(Vector3.up * 4f).Spin3D(12f).MaxSize(200);
            new NrP(T, "column_white").Delay(.2f).Life(1.8f, 2.6f)
                .Speed(12f * size, 26f * size).Size(3.5f * size, 6f * size).Burst(20)
                .Cone(18f, .3f * R, true).Rot3D()
                .Mesh(NrMat.Earth(NrTones.SmokeWhite, .55f), NrMesh.Blobs)
                .SizeOver(NrCurves.C(0f, .3f, .25f, 1f, .6f, .75f, 1f, 0f))
                .Drag(.07f).Force(Vector3.up * 3.5f).Spin3D(12f).MaxSize(200);
            new NrP(T, "chips").Life(1.8f, 3f).Speed(18f * size, 42f * size)
                .Size(.3f * size, 1.1f * size).Burst(110).Cone(50f, .5f * R, true)
                .Gravity(2.5f).Rot3D().Mesh(NrMat.Earth(NrK.Hex("8A8078"), .45f), NrMesh.Rocks)
                .Spin3D(260f).SizeOver(NrCurves.C(0f, 1f, .75f, 1f, 1f, 0f))
                .Collide(.3f, .5f).MaxSize(200);
            new NrP(T, "embers").Life(.8f, 1.6f).Speed(15f * size, 40f * size)
                .Size(.3f * size, .7f * size).Burst(60).Hemi(.4f * R, 1f).Gravity(.8f)
                .Mesh(NrMat.Flat(2.2f, true), NrMesh.Blobs).Color(tone.core, tone.body)
                .SizeOver(NrCurves.Flicker).Drag(.15f).MaxSize(200);
            // The largest shake of the sequence.
            NrK.Shake(g, 34f); NrK.Go(go, 6f);
        }

        void Pieces(Vector3 g, Vector3 n)
        {
            var stone = NrMat.Earth(NrK.Hex("8A8078"), .45f);
            var hot = NrMat.Flat(1.5f, true);
            // The piece count is 14 × size, clamped to 8–24: size 0.3 gives 8, size 1 gives 14,
            // and size 2.5 gives 24.
            int count = Mathf.Clamp(Mathf.RoundToInt(14f * size), 8, 24);
            for (int i = 0; i < count; i++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                var lat = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // Pieces start on a horizontal ring 0.1–0.35 Dm from the impact point, raised 0.25
                // Dm along the normal. Their launch speed scales with √size.
                var from = g + lat * Dm * Random.Range(.1f, .35f) + n * Dm * .25f;
                var vel = lat * Random.Range(14f, 34f) * Mathf.Sqrt(size)
                          + n * Random.Range(12f, 26f) * Mathf.Sqrt(size);
                float cm = Dm * Random.Range(.07f, .16f);
                // About 35% of the pieces start hot.
                bool hot2 = Random.value < .35f;
                var c = MdChunk.Throw(from, vel, cm, hot2 ? hot : stone,
                    Random.Range(10f, 15f), NrMesh.Rock(Random.Range(1, 6)));
                if (hot2 && c)
                {
                    var mf = c.GetComponent<MeshFilter>();
                    // The shared rock mesh is copied before recolouring, so other users of it keep
                    // their original colours. The copy is registered with a Craters.MeshOwner
                    // component on the chunk.
                    var m = Instantiate(mf.sharedMesh);
                    var cols = new Color[m.vertexCount];
                    for (int k = 0; k < cols.Length; k++)
                        cols[k] = (k / 3 % 3 == 0 ? MdTones.Fire.core
                                                  : MdTones.Fire.body).linear;
                    m.colors = cols; mf.sharedMesh = m;
                    c.AddComponent<Craters.MeshOwner>().mesh = m;
                    var ch = c.GetComponent<MdChunk>();
                    // Hands the chunk the stone material and a random 2–3.5 value for its cool and
                    // coolAt fields.
                    if (ch) { ch.cool = stone; ch.coolAt = Random.Range(2f, 3.5f); }
                }
            }
        }
    }
}
