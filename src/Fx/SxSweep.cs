/*
 * Draws a grounded giant slash. Make snaps the centre through SxK.Ground and clamps radius,
 * duration and height, and Build lays three NrArc bands on a tilted plane plus particle emitters
 * that follow the blade tip and the ground under it. Each Update moves both followers along the
 * eased head angle and keeps the emitters on until 1.05 times the duration. Split runs once at 55%
 * of the duration to leave a crevice and dust jets along the arc, and the object destroys itself
 * 2.2 seconds after the duration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>巨大斬撃。扇状に走る。</summary>
    public class SxSweep : MonoBehaviour
    {
        Vector3 centre;
        Quaternion frame;
        float R, from, to, secs, t, h;
        ParticleSystem tipLumps, tipSparks, groundDust, groundChips, streaks;
        Transform tip, groundTip;
        bool split;
        /// <summary>fromDeg〜toDeg を右回りに描く</summary>
        public static SxSweep Make(Vector3 centre, Vector3 fwd, float radius, float fromDeg, float toDeg, float seconds)
        {
            Vector3 g = SxK.Ground(centre);
            Vector3 f = SxK.Flat(fwd, Vector3.forward);
            GameObject o = SxK.Root("giant_slash", g, Quaternion.LookRotation(f));
            var s = o.AddComponent<SxSweep>();
            s.centre = g;
            s.frame = Quaternion.LookRotation(f);
            // Height comes from the unclamped radius: 15 gives 1.5, 50 gives 2.2, and 5 gives 1.
            s.R = Mathf.Clamp(radius, 2f, 40f);
            s.from = fromDeg;
            s.to = toDeg;
            s.secs = Mathf.Clamp(seconds, 0.05f, 2f);
            s.h = Mathf.Clamp(radius * 0.1f, 1f, 2.2f);
            s.Build();
            FxUtil.SetLayer(o);
            o.SetActive(true);
            return s;
        }

        void Build()
        {
            Transform tr = transform;
            var ph = new GameObject("plane").transform;
            ph.SetParent(tr, false);
            ph.localPosition = Vector3.up * h;
            // The plane tilts 10 degrees about the slash's forward axis, its sign following the
            // sweep direction.
            ph.localRotation = Quaternion.Euler(0f, 0f, from < to ? -10f : 10f);
            // 刃本体
            float span = to - from;
            float mid = (from + to) * 0.5f;
            var blade = NrArc.Make(ph, "blade", 1.2f, 1.1f);
            blade.radius = R;
            blade.width = -R * 0.72f;
            blade.sweep = span;
            blade.centre = mid;
            blade.segments = 64;
            // Timings scale with secs, so the edge head arrives slightly before the blade head and
            // the inner band, with its negative start time, slightly after.
            blade.headTime = secs;
            blade.tailDelay = secs * 0.4f;
            blade.tailTime = secs * 1.7f;
            blade.core = Color.white;
            blade.body = SxTones.Purple.body;
            blade.rim = SxTones.Purple.dark;
            blade.coreShare = 0.1f;
            blade.rimShare = 0.34f;
            blade.rag = 0.5f;
            // 外縁の金の走り
            var edge = NrArc.Make(ph, "edge", 2.2f, 1.5f);
            edge.radius = R * 1.03f;
            edge.width = -R * 0.1f;
            edge.sweep = span;
            edge.centre = mid;
            edge.segments = 64;
            edge.headTime = secs * 0.92f;
            edge.tailDelay = secs * 0.3f;
            edge.tailTime = secs * 1.3f;
            edge.core = Color.white;
            edge.body = SxTones.Gold.core;
            edge.rim = SxTones.Gold.body;
            edge.coreShare = 0.3f;
            edge.rimShare = 0.3f;
            edge.rag = 0.3f;
            // 内側、少し遅れて薄く
            var inner = NrArc.Make(ph, "inner", 1.8f, 1.25f);
            inner.transform.localPosition = Vector3.up * 0.15f;
            inner.radius = R * 0.62f;
            inner.width = -R * 0.16f;
            inner.sweep = span * 0.9f;
            inner.centre = mid;
            inner.segments = 48;
            inner.headTime = secs * 1.05f;
            inner.tailDelay = secs * 0.45f;
            inner.tailTime = secs * 1.5f;
            inner.t = -secs * 0.06f;
            inner.core = Color.white;
            inner.body = SxTones.Gold.body;
            inner.rim = SxTones.Gold.dark;
            inner.coreShare = 0.25f;
            inner.rimShare = 0.3f;
            inner.rag = 0.45f;

            // 先端を行くもの
            tip = new GameObject("tip").transform;
            tip.SetParent(tr, false);
            // Every emitter here is built with rate zero; Update switches the rates on and off.
            tipLumps = new NrP(tip, "lumps").Loop(1f).Rate(0).Life(0.3f, 0.6f).Speed(3f, 9f).Size(0.4f, 0.95f)
                .Sphere(0.6f).Rot3D()
                .Mesh(NrMat.Flat(1.6f), NrMesh.Blobs)
                .Steps((0f, SxTones.Purple.core), (0.25f, SxTones.Purple.body), (0.65f, SxTones.Purple.dark))
                .SizeOver(NrCurves.Pop).Drag(0.2f).Spin3D(140f).Max(400).ps;
            tipSparks = new NrP(tip, "sparks").Loop(1f).Rate(0).Life(0.15f, 0.35f).Speed(12f, 26f).Size(0.07f, 0.14f)
                .Sphere(0.3f).Gravity(0.6f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f), 0f, 0f).Color(Color.white, SxTones.Gold.core)
                .SizeOver(NrCurves.Shrink).Drag(0.22f)
                .Trail(0.3f, NrCurves.Taper, NrMat.Flat(2f), true, 0.1f).Max(400).ps;
            streaks = new NrP(tip, "streaks").Loop(1f).Rate(0).Life(0.12f, 0.2f).Speed(30f, 45f).Size(0.08f, 0.14f)
                .Sphere(R * 0.3f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f), 0f, 0f).Color(Color.white, SxTones.Purple.core)
                .SizeOver(NrCurves.Shrink).Max(300).ps;

            // 先端下で土をえぐる
            groundTip = new GameObject("ground_tip").transform;
            groundTip.SetParent(tr, false);
            groundDust = new NrP(groundTip, "dust").Loop(1f).Rate(0).Life(0.6f, 1.1f).Speed(3f, 8f).Size(0.6f, 1.3f)
                .Circle(1.2f, 0.5f, true, 360).Rot3D().Vel(Vector3.up * 3f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.12f).Spin3D(40f).Max(300).ps;
            groundChips = new NrP(groundTip, "chips").Loop(1f).Rate(0).Life(0.8f, 1.3f).Speed(5f, 11f).Size(0.12f, 0.35f)
                .Cone(35f, 1f).Rot3D().Gravity(2.4f).Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
                .SizeOver(NrCurves.Hold).Spin3D(300f).Collide(0.3f, 0.5f).Max(200).ps;

            SxK.Shake(centre, 12f);
        }

        /// <summary>
        /// Ease-out quadratic from from to to: from 0, to 90, secs 0.5 and time 0.25 give p 0.5, e
        /// 0.75 and 67.5 degrees. Past secs the angle holds at to.
        /// </summary>
        float HeadAngle(float time)
        {
            float p = Mathf.Clamp01(time / secs);
            float e = 1f - (1f - p) * (1f - p);
            return Mathf.Lerp(from, to, e);
        }
        /// <summary>XZ 平面の方向。0 度=forward。右回り。</summary>
        static Vector3 Dir(float deg)
        {
            float a = deg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Emitters run slightly past the head's arrival; after that their rates drop to zero,
            // and particles already emitted live out on their own.
            bool on = t <= secs * 1.05f;
            float ha = HeadAngle(t);
            Vector3 dir = frame * Dir(ha);
            // The tip rides at 96% of R at plane height; the ground follower sits 0.2 above the
            // SxK.Ground point at 82% of R, facing along the radius.
            tip.position = centre + dir * R * 0.96f + Vector3.up * h;
            groundTip.position = SxK.Ground(centre + dir * R * 0.82f) + Vector3.up * 0.2f;
            groundTip.rotation = Quaternion.LookRotation(dir);
            float k = on ? 1f : 0f;
            SetRate(tipLumps, 260f * k);
            SetRate(tipSparks, 300f * k);
            SetRate(streaks, 220f * k);
            SetRate(groundDust, 160f * k);
            SetRate(groundChips, 60f * k);
            // 扇の中心で枝分かれ
            if (!split && t >= secs * 0.55f) { split = true; Split(); }
            // Because secs is clamped to at most 2, secs + 2.2 is never earlier than the blade's
            // tailDelay plus tailTime, which is 2.1 times secs.
            if (t > secs + 2.2f) Destroy(gameObject);
        }
        /// <summary>
        /// Skips missing systems; the emission module is a handle, so setting its multiplier on the
        /// local copy changes the system.
        /// </summary>
        static void SetRate(ParticleSystem p, float r) { if (!p) return; var em = p.emission; em.rateOverTimeMultiplier = r; }

        void Split()
        {
            // 刃の弧に沿って地割れを残す
            try
            {
                var o = new GameObject("JJK_sxfx_slash_split");
                o.transform.SetPositionAndRotation(centre, frame);
                Vector3 sun = o.transform.InverseTransformDirection(Craters.SunDir);
                Color tint = Color.Lerp(GroundColor.Sample(centre + frame * Vector3.forward * R * 0.8f, Vector3.up, 4f), new Color(0.36f, 0.31f, 0.27f), 0.35f);
                // 扇の刃の弧に沿うバックボーン、1 弧あたり 6° で 8〜40 節
                int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(to - from) / 6f), 8, 40);
                var path = new List<Vector3>();
                for (int p = 0; p <= n; p++)
                {
                    float d = Mathf.Lerp(from, to, p / (float)n);
                    // Points are local to o, which sits at centre in frame, at 0.8 R with up to
                    // 2.5% radial wobble.
                    path.Add(Dir(d) * R * 0.8f * (1f + Random.Range(-0.025f, 0.025f)));
                }
                float half = Mathf.Clamp(R * 0.035f, 0.25f, 0.6f);
                var mesh = CraterHole.Crevice(o.transform, path, half, half * 0.5f, half * 3f, tint, sun, 0.2f, true, true);
                FxUtil.SetLayer(o);
                CraterHole.SetInsideLayer(mesh);
                o.AddComponent<Craters.SinkAway>().life = 25f;
                NrCrater.Keep(o);
            }
            catch (System.Exception ex) { NRPlugin.Log.LogWarning("sxfx slash split: " + ex.Message); }
            var s = SxK.Root("slash_split_dust", centre, frame);
            // Jets sit at segment midpoints: for 0 to 120 degrees, at 6, 18 and so on to 114, each
            // delayed 0.012 seconds more than the last.
            int forks = 10;
            for (int i = 0; i < forks; i++)
            {
                float d = Mathf.Lerp(from, to, (i + 0.5f) / forks);
                // Grounded in world space, then expressed relative to s before it is passed to At.
                Vector3 at = SxK.Ground(centre + frame * Dir(d) * R * 0.8f);
                new NrP(s.transform, "jets" + i).Delay(i * 0.012f).Life(0.5f, 0.9f).Speed(3f, 7f).Size(0.5f, 1f)
                    .Burst(5).Sphere(0.6f).At(s.transform.InverseTransformPoint(at))
                    .Rot3D().Vel(Vector3.up * 6f)
                    .Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Drag(0.12f).Spin3D(30f);
            }
            SxK.Go(s, 1.6f);
            SxK.Shake(centre, 18f);
        }
    }
}
