/*
 * Raises a spreading storm cloud over the ground near a point, and runs it as a timed effect that
 * closes itself. Make clamps the radius and duration and finds a nearby SsStorm, which it holds
 * and charges and whose height it borrows. Make then builds the cloud lumps, cast bursts, spinning
 * disc, arc bands and dust, and adds a handle child whose SxCut calls End. Update runs everything
 * off the local clock t: lumps spiral out, bands turn, lightning flickers between lumps and the
 * screen is tinted. After End, a close factor ramps from 0 to 1 over 1.4 seconds and then the
 * object is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using NR.Abilities;

namespace NR.Fx
{
    public class SxStormSpread : MonoBehaviour
    {
        Material cloud;
        Material flash;
        SsBolts  bolts;
        SsStorm  storm;
        readonly List<Lump>        lumps  = new List<Lump>();
        readonly List<NrArc>       bands  = new List<NrArc>();
        readonly List<Transform>   bandPivots = new List<Transform>();
        Vector3 ground;
        float   radius;
        float   seconds;
        float   height;
        /// <summary>
        /// Seconds since this component started, summed from Time.deltaTime; every timing in Update
        /// and Flicker is measured on it.
        /// </summary>
        float   t;
        /// <summary>
        /// The t at which the next Flicker may fire; starting at 0, the first one waits only for
        /// the t &gt; 0.25 check.
        /// </summary>
        float   nextFlash;
        /// <summary>
        /// A negative value means not ended yet; End stores the t at which closing began, and
        /// Update derives close from it.
        /// </summary>
        float   endAt = -1f;
        GameObject swirl;
        GameObject disc;

        class Lump
        {
            public Transform t;
            public MeshRenderer mr;
            /// <summary>
            /// ang is the current angle in radians, advanced every frame; r0 and r1 are the start
            /// and standing radii; born is a start delay in seconds; flashUntil is the t up to
            /// which the flash material is shown.
            /// </summary>
            public float ang, r0, r1, y, size, born, flashUntil;
            public Vector3 squash;
        }

        public float    Height => height;
        /// <summary>
        /// A world point 1.5 below the cloud's height; Build uses the same offset in local space
        /// for its cast effects.
        /// </summary>
        public Vector3  Eye => ground + Vector3.up * (height - 1.5f);
        public GameObject Handle { get; private set; }

        public static SxStormSpread Make(Vector3 centre, float radius, float seconds)
        {
            Vector3 g = SxK.GroundFar(centre);
            var root = SxK.Root("storm_spread", g);
            var s = root.AddComponent<SxStormSpread>();
            s.ground = g;
            s.radius = Mathf.Clamp(radius, 6f, 45f);
            s.seconds = Mathf.Clamp(seconds, 0.5f, 12f);
            s.storm = SsStorm.Near(g, 30f);
            // The cloud sits above the top of the Wind Storm stack it was cut
            // from, so it covers it instead of standing next to it.
            s.height = s.storm ? s.storm.Height : 15f + Mathf.Min(s.radius, 30f) * 0.55f;
            if (s.storm)
            {
                // The storm is held 1.5 s longer than the spread; End later cuts this hold to 0.5
                // s.
                s.storm.Hold(s.seconds + 1.5f);
                s.storm.Charge = Mathf.Max(s.storm.Charge, 0.6f);
            }
            s.Build();
            // SxCut on this child calls End once, either when the child's scale drops below 0.98
            // or when it is destroyed.
            var h = new GameObject("JJK_sxfx_storm_spread_handle");
            h.transform.SetParent(root.transform, false);
            h.AddComponent<SxCut>().onCut = s.End;
            s.Handle = h;
            FxUtil.SetLayer(root);
            root.SetActive(true);
            return s;
        }

        void Build()
        {
            // The cloud holds its colour in the dark; it brightens only by day.
            float lum = Mathf.Lerp(0.4f, 1f, Mathf.InverseLerp(0.3f, 1f, SsK.DayLight));
            cloud = NrMat.Flat(lum);
            flash = NrMat.Flat(2.3f);

            // Several stacked layers, wider towards the top.
            float span = radius / 8f;                 // how much of the cloud's native radius
            float k    = Mathf.Sqrt(span);
            float[] layers = { 0.42f, 0.7f, 0.95f };
            for (int l = 0; l < layers.Length; l++)
            {
                float size = Mathf.Lerp(4.4f, 6f, l / (float)2) * Mathf.Min(k, 1.6f);
                // Lumps per ring, from the ring's circumference over the spacing: radius 20,
                // innermost ring, size 4.4 × 1.58 ≈ 6.96, 52.8 / 9.04 ≈ 5.8, rounds to 6, then
                // clamped to 6–34.
                int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2f * radius * layers[l] / (size * 1.3f)), 6, 34);
                for (int i = 0; i < n; i++)
                {
                    var go = MdK.Obj("cloud", transform, SsMesh.Cloud(UnityEngine.Random.Range(0, 8)), cloud, false);
                    var lp = new Lump {
                        t      = go.transform,
                        mr     = go.GetComponent<MeshRenderer>(),
                        ang    = (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / n * Mathf.PI * 2f,
                        r1     = radius * layers[l] * UnityEngine.Random.Range(0.92f, 1.08f),
                        y      = height + UnityEngine.Random.Range(-0.8f, 1.2f) + l * 0.5f,
                        size   = size * UnityEngine.Random.Range(0.85f, 1.2f),
                        born   = UnityEngine.Random.Range(0f, 0.25f),
                        squash = new Vector3(UnityEngine.Random.Range(1.1f, 1.4f), UnityEngine.Random.Range(0.75f, 1f), UnityEngine.Random.Range(1.1f, 1.4f))
                    };
                    // Each lump starts near the centre and spirals out.
                    lp.r0 = UnityEngine.Random.Range(2f, 6f);
                    go.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);
                    // Lumps start invisible; Update grows them once their born delay has passed.
                    go.transform.localScale = Vector3.zero;
                    lumps.Add(lp);
                }
            }

            bolts = SsBolts.Make(transform, "spread_bolts", SxTones.Sky, 2.8f, 1.5f, 1f);
            bolts.autoDestroy = false;

            // Cast: a flash and rings of wind spreading from the eye.
            Vector3 eye = Vector3.up * (height - 1.5f);
            SxK.Star(transform, eye, 14f, 0.12f, Color.white, 3.2f);
            new NrP(transform, "wind_ring").Life(0.6f, 0.6f).Size3(new Vector3(radius * 2.4f, 1f, radius * 2.4f))
                .Burst(1).Point().At(eye)
                .Mesh(NrMat.Flat(1.7f, true), NrMesh.BandThin)
                .Steps((0f, Color.white), (0.3f, SxTones.Wind.body), (0.7f, SxTones.Wind.dark))
                .SizeOver(NrCurves.Shock).MaxSize(3000f);
            new NrP(transform, "wind_ring2").Delay(0.08f).Life(0.5f, 0.5f)
                .Size3(new Vector3(radius * 1.6f, 1f, radius * 1.6f))
                .Burst(1).Point().At(eye + Vector3.down * 0.6f)
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Band)
                .Steps((0f, Color.white), (0.4f, SxTones.Gold.core), (0.75f, SxTones.Gold.body))
                .SizeOver(NrCurves.Shock).MaxSize(3000f);
            new NrP(transform, "blades_out").Life(0.4f, 0.7f).Speed(30f, 55f).Size(2f, 3.6f)
                .Burst(30).Circle(2f).At(eye)
                .Rot3D().Mesh(NrMat.Flat(1.75f, true), NrMesh.Crescent)
                .Color(Color.white, SxTones.Wind.body)
                .SizeOver(NrCurves.Pop).Drag(0.15f).Spin3D(700f);
            SxK.Shell(transform, eye, 16f, 0.35f, SxTones.Wind.body, 1.4f);

            disc = new GameObject("disc");
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            disc.layer = 2;
            disc.transform.SetParent(transform, false);
            // The disc and everything parented to it sit 4 units below the eye.
            disc.transform.localPosition = eye + Vector3.down * 4f;
            Transform D = disc.transform;

            // A flat, spinning disc: blades, wind streams, and bright arcs in it
            // all while it lasts.
            new NrP(D, "blades").Delay(0.1f).Duration(seconds)
                .Rate(Mathf.Clamp(5f * radius, 60f, 200f))
                .Life(0.3f, 0.55f).Speed(2f, 6f).Size(1.6f, 3.4f)
                .Circle(radius * 0.8f, 0.9f).Rot3D().Orbit(0, 1.6f, 0)
                .Mesh(NrMat.Flat(1.7f, true), NrMesh.Crescent).Color(Color.white, SxTones.Wind.body)
                .SizeOver(NrCurves.Pop).Spin3D(900f).Max(360);
            new NrP(D, "streams").Delay(0.1f).Duration(seconds).Rate(26f)
                .Life(0.8f, 1.3f).Speed(14f, 22f).Size(0.8f, 1.4f)
                .Circle(radius * 0.5f, 1f).Color(Color.white, SxTones.Wind.body)
                .Orbit(0, 1.2f, 0).Noise(1f, 0.2f).Drag(0.1f, 0.5f)
                .TrailsOnly().Trail(0.35f, NrCurves.Stroke, NrMat.Flat(1.6f, true)).Max(80);
            for (int i = 0; i < 5; i++)
            {
                // Each band turns on its own pivot at its own rate.
                var pivot = new GameObject("band" + i).transform;
                pivot.SetParent(D, false);
                pivot.localPosition = Vector3.up * UnityEngine.Random.Range(-0.8f, 0.8f);
                var a = NrArc.Make(pivot, "arc", 1.7f, 1.1f);
                a.hold = true;
                a.drawEvery = 0.083333336f;
                a.segments = 48;
                // Across i = 0..4 the radius runs from 0.35 to 0.9 of the storm radius, and the
                // width from 1.2 to 2.6.
                a.radius = radius * Mathf.Lerp(0.35f, 0.9f, i / 4f);
                a.width  = Mathf.Lerp(1.2f, 2.6f, i / 4f);
                a.sweep  = UnityEngine.Random.Range(100f, 200f);
                a.core = Color.white; a.body = SxTones.Wind.body; a.rim = SxTones.Wind.dark;
                a.coreShare = 0.3f; a.rimShare = 0.3f; a.rag = 0.4f;
                // Bands start hidden; Update sets their scale from grow and close.
                a.scale = 0f;
                bands.Add(a);
                bandPivots.Add(pivot);
            }

            // Dust standing along the ground, growing with the radius.
            swirl = SxK.Root("spread_swirl", ground);
            new NrP(swirl.transform, "dust").Delay(0.3f).Duration(seconds)
                .Rate(10f + radius).Life(0.9f, 1.5f).Speed(1f, 3f).Size(0.6f, 1.2f)
                .Circle(radius * 0.9f, 0.8f).At(Vector3.up * 0.3f)
                .Rot3D().Orbit(0, 0.9f, 0, -0.5f).Force(Vector3.up * 0.8f)
                .Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Spin3D(40f).Max(180);
            SxK.Go(swirl, seconds + 2.5f);
            SxK.Shake(ground, 10f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;

            // Outside battle the effect is removed at once after its first second, with no closing
            // fade.
            if (!NRAbility.InBattle && t > 1f)
            { Destroy(gameObject); return; }

            // With End at t = 5, close is 0.5 at t = 5.7 and reaches 1 at t = 6.4.
            float close = endAt >= 0f ? Mathf.Clamp01((t - endAt) / 1.4f) : 0f;
            // Full at 0.9 s; both the lump spin and the band scale depend on it.
            float grow  = Mathf.Clamp01(t / 0.9f);       // the cloud appears fast

            // Lumps spiral out to their standing radius, taking a moment each.
            foreach (var lp in lumps)
            {
                if (!lp.t) continue;
                // Eased progress from 0 to 1, starting lp.born seconds in and taking 0.9 s.
                float born = SsK.EaseOut(Mathf.Clamp01((t - lp.born) / 0.9f));
                // As the storm closes, lumps drift out to 1.5 times their radius.
                float r = Mathf.Lerp(lp.r0, lp.r1, born) * (1f + 0.5f * close);
                // Lumps near the centre turn at 1.6 rad/s and those at the rim at 0.35; early on
                // the whole cloud spins 1.6 times faster, easing to 1 as grow completes.
                lp.ang += dt * Mathf.Lerp(1.6f, 0.35f, r / radius) * (1.6f - 0.6f * grow);
                // Full size is reached at born ≈ 0.71 and eases to zero as close goes to 1.
                float s = lp.size * Mathf.Clamp01(born * 1.4f) * (1f - SsK.EaseIn(close));
                lp.t.localPosition = new Vector3(Mathf.Cos(lp.ang) * r, lp.y, Mathf.Sin(lp.ang) * r);
                // The 0.001 floor keeps the scale from being exactly zero.
                lp.t.localScale    = Vector3.Scale(lp.squash, Vector3.one * Mathf.Max(0.001f, s));
                var want = t < lp.flashUntil ? flash : cloud;
                // Assigning only on change avoids writing the material every frame.
                if (lp.mr.sharedMaterial != want) lp.mr.sharedMaterial = want;
            }

            // Bands turn and grow in with the cloud, and shrink away as it closes.
            for (int i = 0; i < bands.Count; i++)
            {
                if (!bands[i]) continue;
                // Band 0 turns at 140 degrees per second and band 4 at 68.
                bandPivots[i].Rotate(Vector3.up, (140f - i * 18f) * dt, Space.Self);
                // Bands reach full scale at about 0.69 s, sooner than the lumps.
                bands[i].scale = Mathf.Clamp01(grow * 1.3f) * (1f - close);
            }

            // Lightning running through the cloud, coming more often as it goes on.
            if (close <= 0f && t > 0.25f && t >= nextFlash)
            {
                // The wait shrinks from 0.3 s at the start to 0.1 s once t reaches seconds, then
                // is scaled randomly by 0.6–1.3.
                nextFlash = t + Mathf.Lerp(0.3f, 0.1f, Mathf.Clamp01(t / seconds)) *
                            UnityEngine.Random.Range(0.6f, 1.3f);
                Flicker();
            }

            // The whole outer ward darkens as it comes on.
            try { ScreenFx.Tint("sx_storm", new Color(0.02f, 0.03f, 0.09f, 0.3f * grow * (1f - close)), 2.5f); }
            catch { }

            // The run ends on its own after seconds unless a cut has already ended it.
            if (endAt < 0f && t > seconds) End();
            // Destroys the object 1.4 s after End, when the closing ramp is done.
            if (close >= 1f) Destroy(gameObject);
        }

        void Flicker()
        {
            // A bolt needs two distinct lumps.
            if (lumps.Count < 2) return;
            var x = lumps[UnityEngine.Random.Range(0, lumps.Count)];
            var y = lumps[UnityEngine.Random.Range(0, lumps.Count)];
            // If the same lump is drawn twice or one is gone, this flicker is skipped, but
            // nextFlash has already moved on.
            if (!x.t || !y.t || x == y) return;
            x.flashUntil = t + 0.09f;
            Vector3 pa = x.t.position - Vector3.up * x.size * 0.2f;
            Vector3 pb = y.t.position - Vector3.up * y.size * 0.2f;
            // Bolts are capped at 0.9 of the radius, measured from pa towards pb.
            if ((pa - pb).magnitude > radius * 0.9f) pb = pa + (pb - pa).normalized * radius * 0.9f;
            bolts.Add(new SsBolts.Bolt { a = pa, b = pb, width = 0.4f, life = 0.2f, jag = 0.12f, seg = 1.2f, forks = 3, taper = 0.4f });
        }

        public void End()
        {
            // Only the first call counts, whether it comes from SxCut or from Update.
            if (endAt >= 0f) return;
            endAt = t;
            // The burst's dust and streams finish their own lifetime rather than
            // being cut off; the cloud lingers as a fading ward.
            if (disc) foreach (var p in disc.GetComponentsInChildren<ParticleSystem>()) p.Stop(false);
            if (swirl) foreach (var p in swirl.GetComponentsInChildren<ParticleSystem>()) p.Stop(false);
            // Shortens the borrowed storm's hold so it lets go soon after the spread closes.
            if (storm) storm.Hold(0.5f);
        }

        void OnDestroy()
        {
            // Fades the shared sx_storm tint back to clear over 3 s, including when the object is
            // destroyed early outside battle.
            try { ScreenFx.Tint("sx_storm", new Color(0, 0, 0, 0), 3f); }
            catch { }
        }
    }
}
