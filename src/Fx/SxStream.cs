/*
 * Draws a stream of purple flame tongues that arc from a mouth point onto a target transform for a
 * clamped duration. Make stores the endpoints, sizes the scatter from the target's HeroAvatar
 * scale, builds the particle systems and hands the root to SxK.Go. Each Update launches a new
 * carrier about 26 times a second while t is under the duration. It then moves every carrier along
 * a Bezier curve whose end follows the target, emitting particles along the stretch covered since
 * the last frame. A finished carrier is removed and sometimes leaves a small landing burst at its
 * end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// Flame stream: purple flame tongues curving from the mouth onto the target (NOTES 20 — Form III).
    public class SxStream : MonoBehaviour
    {
        /// <summary>
        /// One flame tongue in flight. a is the start near the mouth, c the curve's control point
        /// and b the end fixed at launch. t0 and dur are its launch time and travel time, and w is
        /// a size factor. end and endOff let the end follow the target. last is the point sampled
        /// on the previous frame, so emission can fill the gap up to the new point.
        /// </summary>
        class Carrier { public Vector3 a, c, b; public float t0, dur, w; public Transform end; public Vector3 endOff, last; public bool done; }

        readonly List<Carrier> list = new List<Carrier>();
        private ParticleSystem tongue, tongueRim, hot, sparks;
        private Vector3 from; private Transform to; private float seconds, t, next, reach = 1f;

        public static SxStream Make(Vector3 from, Transform to, float seconds)
        {
            var go = SxK.Root("flame_stream", from);
            var s = go.AddComponent<SxStream>();
            // Launches stop once t passes seconds. The extra 1.6 s given to SxK.Go exceeds the
            // longest flight (0.48 s) plus the longest tongue lifetime (0.4 s).
            s.from = from; s.to = to; s.seconds = Mathf.Clamp(seconds, 0.2f, 6f);
            var att = to ? to.GetComponentInParent<NR.Hero.HeroAvatar>() : (NR.Hero.HeroAvatar)null;  // NOTES 21: scale by size
            // reach widens the end scatter and the landing lumps for large avatars. For example,
            // Scale 4 gives 1.8, so ends fall within 2.88 of the target; without a HeroAvatar it
            // stays 1.
            s.reach = att ? Mathf.Max(1f, att.Scale * 0.45f) : 1f;
            s.Build();
            SxK.Go(go, s.seconds + 1.6f);
            return s;
        }

        void Build()
        {
            var tone = SxTones.Purple;
            var r = transform;
            // Every system here uses Rate(0), so tongue, rim, hot and sparks emit only through the
            // Emit calls in Update. Twin returns the body and rim pair in that order.
            var tp = SsK.Twin(r, "tongues", true, tone.body, tone.dark, 1.3f, 0.1f, q => q.Loop(1f).Rate(0f).Life(0.25f, 0.4f)
                .SizeOver(NrCurves.C(0f, .3f, .12f, 1f, .4f, .8f, 1f, 0f)).Max(900), 1.2f);
            tongue = tp[0]; tongueRim = tp[1];
            hot = new NrP(r, "hot").Loop(1f).Rate(0f).Life(0.18f, 0.3f).Rot3D()
                .Mesh(NrMat.Flat(1.6f, true), NrMesh.Blobs).Steps((0f, tone.core), (.4f, tone.body)).SizeOver(NrCurves.C(0f, 1f, 1f, 0f)).Max(600).ps;
            sparks = new NrP(r, "sparks").Loop(1f).Rate(0f).Life(0.2f, 0.4f).Gravity(-0.3f)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0f, 0f).Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.2f).Max(300).ps;
            SxK.Star(r, Vector3.zero, 2.2f, 0.08f, tone.core, 2.8f);
            SxK.Lumps(r, "burst", 14, 0.4f, 3f, 8f, 0.2f, 0.45f, tone, 1.6f, 0.3f, 0.55f);
            SxK.Purple(r, "burst_tongues", p => p.Life(0.3f, 0.5f).Speed(1f, 3f).Size(0.6f, 1.2f).Burst(10).Sphere(0.6f, 1f)
                .SizeOver(NrCurves.C(0f, 0f, .1f, 1f, .35f, .75f, 1f, 0f)).Force(Vector3.up * 3f));
        }

        void Launch()
        {
            // Without a target no new carriers start, but carriers already flying keep moving.
            if (!to) return;
            var end = to.position + Random.insideUnitSphere * 1.6f * reach;  // NOTES 21
            var mouth = from + Random.insideUnitSphere * 0.5f;
            var d = end - mouth; var dist = d.magnitude;
            // Crossing with up gives a horizontal sideways direction. A near-zero span falls back
            // to forward, and a purely vertical span yields a zero vector, so only the upward lift
            // bends that curve.
            var perp = Vector3.Cross(Vector3.up, d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward);
            // For example, at dist 10 the control point rises 1.8–3.5 above the midpoint and
            // shifts up to 2.5 sideways, so each tongue arcs differently.
            var ctrl = (mouth + end) * 0.5f + Vector3.up * dist * Random.Range(0.18f, 0.35f) + perp * dist * Random.Range(-0.25f, 0.25f);
            list.Add(new Carrier { a = mouth, c = ctrl, b = end, t0 = t, dur = Random.Range(0.32f, 0.48f), w = Random.Range(0.7f, 1.2f),
                end = to, endOff = end - to.position, last = mouth });
        }

        void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Spacing of 1/26 s allows at most one launch per frame, so at low frame rates fewer
            // than 26 launches happen per second.
            if (t < seconds && t >= next) { next = t + 1f / 26f; Launch(); }
            var tone = SxTones.Purple;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var c = list[i];
                var u = Mathf.Clamp01((t - c.t0) / c.dur);
                // Smoothstep easing: u 0.25 gives e ≈ 0.156 and u 0.5 gives 0.5, so tongues start
                // and arrive slowly.
                var e = u * u * (3f - 2f * u);
                // The end is re-read each frame as target plus launch offset. If the target is
                // destroyed, the end falls back to the fixed b.
                Vector3 end = c.end ? c.end.position + c.endOff : c.b;
                var pos = MdK.Bezier(c.a, c.c, end, e);
                var seg = pos - c.last;
                // One emission point is placed per 0.55 units moved, from 1 to 5 points. A
                // 1.2-unit move gives ceil(2.18) = 3 points, at 1/3, 2/3 and the new position.
                int steps = Mathf.Clamp(Mathf.CeilToInt(seg.magnitude / 0.55f), 1, 5);
                for (int s = 0; s < steps; s++)
                {
                    var at = Vector3.Lerp(c.last, pos, (s + 1f) / steps);
                    // Sin(πe) scales tongue size from 0.8× at both ends of the flight to 1.3× at
                    // its middle.
                    var ep = new ParticleSystem.EmitParams
                    {
                        position = at + Random.insideUnitSphere * 0.15f, applyShapeToPosition = false,
                        velocity = Vector3.up * Random.Range(0.3f, 1.2f),
                        startSize = Random.Range(0.5f, 1f) * c.w * Mathf.Lerp(0.8f, 1.3f, Mathf.Sin(Mathf.PI * e)),
                        startLifetime = Random.Range(0.25f, 0.4f), rotation3D = new Vector3(0f, Random.Range(0f, 360f), 0f),
                    };
                    // The same params feed body and rim, so both layers sit on the same point.
                    tongue.Emit(ep, 1); tongueRim.Emit(ep, 1);
                    if (Random.value < 0.5f) hot.Emit(new ParticleSystem.EmitParams
                    {
                        position = at, applyShapeToPosition = false, velocity = Random.insideUnitSphere * 1.5f,
                        startSize = Random.Range(0.15f, 0.3f) * c.w, startLifetime = Random.Range(0.18f, 0.3f), rotation3D = Random.insideUnitSphere * 180f,
                    }, 1);
                    if (Random.value < 0.3f) sparks.Emit(new ParticleSystem.EmitParams
                    {
                        position = at, applyShapeToPosition = false, velocity = Random.insideUnitSphere * 4f,
                        startSize = Random.Range(0.04f, 0.07f), startLifetime = Random.Range(0.2f, 0.4f),
                        startColor = Random.value < 0.5f ? tone.core : tone.body,
                    }, 1);
                }
                c.last = pos;
                // Iterating backward keeps RemoveAt from skipping the next carrier. About 35% of
                // arrivals spawn a landing burst.
                if (u >= 1f) { list.RemoveAt(i); if (Random.value < 0.35f) Land(end); }
            }
        }

        void Land(Vector3 p)
        {
            var go = SxK.Root("stream_land", p);
            // Lump sizes scale with reach, so bigger targets get bigger splashes.
            SxK.Lumps(go.transform, "lumps", 5, 0.3f, 2f, 5f, 0.2f * reach, 0.4f * reach, SxTones.Purple, 1.6f, 0.2f, 0.4f);
            SxK.Go(go, 0.6f);
        }
    }
}
