/*
 * Throws a spinning rod along a curve from a start point to a spot just past its target, sticks it
 * there, then fades it away. Throw creates a hidden object, works out the curve and flight time,
 * and adds the rod to a list shared by all rods. Update waits out the delay, then moves the rod
 * along the curve through from, ctrl and stick, and calls Land when the curve ends. Land fires the
 * hit callback and spawns the impact effects. After hold seconds on the ground, or earlier through
 * FadeNear, Fade starts a shrink that ends in Destroy, and OnDestroy takes the rod off the list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using NR.Hero;


namespace NR.Fx
{
    // rod: thrown along a curve, spinning, sticks in the ground where it lands and
    // fades a couple of seconds later
    public class MdRod : MonoBehaviour
    {
        /// <summary>
        /// Every live rod is listed here, from Throw until OnDestroy, so that FadeNear can reach
        /// the landed ones.
        /// </summary>
        static readonly List<MdRod> live = new List<MdRod>();
        /// <summary>
        /// t counts flight time and then, after Land resets it, time on the ground, so hold is
        /// measured from landing.
        /// </summary>
        Vector3 from, ctrl, stick, target, lastP; float T, t, hold = 2.2f, delay, spin;
        int index; Action<int, Vector3> onHit; bool landed;
        Transform body; TrailRenderer trail; float fadeAt = -1f; Quaternion stuckRot;

        // delay keeps the rod hidden before it starts its flight
        public static void Throw(Vector3 from, Vector3 to, float speed, int index, float delay,
                                 Action<int, Vector3> onHit)
        {
            var go = new GameObject("JJK_md_rod"); go.layer = 2;
            var r = go.AddComponent<MdRod>();
            r.from = from; r.target = to; r.index = index; r.delay = delay; r.onHit = onHit;
            Vector3 flat = to - from; flat.y = 0;
            Vector3 dir = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward;
            // The impact point sits 0.35 past the target along the flat throw direction. A ray
            // cast down from 1.5 above it, up to 6 units long, finds the ground. If nothing is
            // hit, the ground is taken as one unit below the impact point. With ground at y=0,
            // stick ends up at y=0.5.
            Vector3 impact = to + dir * 0.35f;
            Vector3 top = impact + Vector3.up * 1.5f;
            RaycastHit g;
            Vector3 g0 = Combat.StaticCast(top, Vector3.down, 6f, out g, 0f) ? g.point : impact - Vector3.up;
            r.stick = g0 + Vector3.up * 0.5f;
            float chord = (r.stick - from).magnitude;
            // The arc height is 0.18 of the chord, clamped to 0.6–3.5. A chord of 10 gives 1.8,
            // and a chord of 2 is lifted to 0.6.
            r.ctrl = (from + to) * 0.5f + Vector3.up * Mathf.Clamp(chord * 0.18f, 0.6f, 3.5f);
            // A chord of 10 at speed 20 gives 0.54 s of flight. The floor keeps very short throws
            // at 0.08 s or longer.
            r.T = Mathf.Max(0.08f, chord * 1.08f / speed);
            r.lastP = from; r.spin = UnityEngine.Random.Range(0f, 360f);
            r.Build();
            live.Add(r);
        }

        void Build()
        {
            body = new GameObject("rod").transform; body.gameObject.layer = 2;
            body.SetParent(transform, false); body.localScale = new Vector3(1.45f, 1.45f, 1.35f);
            MdK.Obj("shaft", body, MdMesh.Rod, MdMat.Orb, true);
            MdK.Obj("edge", body, MdMesh.RodEdge, MdMat.Edge(MdTones.Rim, 1.5f), false);
            var tg = new GameObject("trail"); tg.layer = 2;
            tg.transform.SetParent(body, false); tg.transform.localPosition = new Vector3(0, 0, -0.4f);
            trail = tg.AddComponent<TrailRenderer>(); trail.time = 0.045f; trail.minVertexDistance = 0.06f;
            trail.widthMultiplier = 0.05f;
            trail.widthCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0));
            trail.sharedMaterial = NrMat.Tint(MdTones.Black, 1f, true);
            trail.numCapVertices = 0; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false; trail.alignment = LineAlignment.View;
            trail.emitting = false;
            // The body stays hidden until Update has waited out the delay.
            body.gameObject.SetActive(false);
            transform.position = from;
        }

        void Update()
        {
            t += Time.deltaTime;
            if (!landed)
            {
                float head = t - delay;
                if (head < 0f) return;
                // On the first visible frame the trail starts, and the position is reset so the
                // trail doesn't streak from wherever the object sat.
                if (!body.gameObject.activeSelf) { body.gameObject.SetActive(true); trail.emitting = true; transform.position = from; }
                float u = Mathf.Clamp01(head / T);
                Vector3 p = MdK.Bezier(from, ctrl, stick, u);
                Vector3 v = p - lastP;
                // The rod faces the way it moved this frame. Near-zero steps are skipped so
                // LookRotation never gets a zero vector.
                if (v.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(v.normalized);
                spin += 900f * Time.deltaTime;
                body.localRotation = Quaternion.Euler(0f, 0f, spin);
                transform.position = p; lastP = p;
                if (u >= 1f) Land();
                return;
            }
            // Because Land resets t, this fires hold seconds after landing unless FadeNear has
            // already started the fade.
            if (fadeAt < 0f && t >= hold) Fade();
            if (fadeAt >= 0f)
            {
                // The fade lasts 0.35 s. At f=0.5 the width is 1.45×0.75 and the length is
                // 1.35×0.5. Length never drops below 1% of 1.35.
                float f = Mathf.Clamp01((t - fadeAt) / 0.35f);
                body.localScale = new Vector3(1.45f * (1 - f * 0.5f), 1.45f * (1 - f * 0.5f),
                                              1.35f * Mathf.Max(0.01f, 1f - f));
                // The body slides forward along its local axis, up to 0.6 by the end of the fade.
                body.localPosition = transform.InverseTransformDirection(transform.forward) * (f * 0.6f);
                if (f >= 1f) UnityEngine.Object.Destroy(gameObject);
            }
        }

        void Land()
        {
            landed = true; t = 0f; trail.emitting = false;
            transform.position = stick; stuckRot = transform.rotation;
            // Exceptions from the callback are logged so the impact effects below still spawn.
            try { onHit?.Invoke(index, target); } catch (Exception e) { NRPlugin.Log.LogWarning("rod hit: " + e.Message); }

            Vector3 g = MdK.Ground(stick - Vector3.up * 0.5f, out Vector3 nrm);
            GameObject hg = NrK.Root("rod_hit", g, Quaternion.FromToRotation(Vector3.up, nrm));
            Transform ht = hg.transform;
            new NrP(ht, "star").Life(0.06f, 0.06f).Size(0.9f, 0.9f).Burst(1).Point().Roll()
                .At(Vector3.up * 0.25f).Billboard(NrMat.Cut(NrTex.Star, 0.5f, 1.8f, true))
                .Color(MdTones.Purple.core);
            MdK.Dust(ht, Vector3.zero, 0.15f, 3.2f, 6, 0.25f, 0.65f);
            // rock chips that fall under gravity and bounce off the ground
            new NrP(ht, "chips").Life(0.5f, 0.8f).Speed(2f, 4.5f).Size(0.04f, 0.09f)
                .Burst(6).Cone(35f, 0.1f).Gravity(2.5f).Rot3D()
                .Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).Spin3D(300f).SizeOver(NrCurves.Hold)
                .Collide(0.3f, 0.5f, 0f);
            NrK.Go(hg, 1.2f);
            // The crack fan follows the rod's flat heading, with world forward as the fallback for
            // a vertical rod.
            Vector3 f = transform.forward; f.y = 0;
            NrCrater.CrackFan(g, nrm, f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward,
                              150f, 0.12f, 0.75f, 3, 10f);
            NrK.Shake(g, 1.5f);
        }

        void Fade()
        {
            // This guard keeps the effects from spawning twice if the hold timeout and FadeNear
            // both reach the same rod.
            if (fadeAt >= 0f) return;
            fadeAt = t;
            GameObject g = NrK.Root("rod_fade", transform.position, transform.rotation);
            Transform gt = g.transform;
            var flakes = new NrP(gt, "flakes").Life(0.35f, 0.7f).Speed(0.3f, 1.2f).Size(0.04f, 0.08f).Burst(14)
                .Rot3D().Mesh(NrMat.Tint(MdTones.Black, 1f, true), NrMesh.Shard).SizeOver(NrCurves.Shrink)
                .Force(Vector3.up * 1.5f).Noise(0.8f, 0.6f, true, 0.5f).ps.shape;
            flakes.shapeType = ParticleSystemShapeType.Box;
            flakes.scale = new Vector3(0.1f, 0.1f, 1.6f);
            var glints = new NrP(gt, "glints").Life(0.12f, 0.25f).Speed(1f, 3f).Size(0.03f, 0.05f).Burst(5)
                .Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2f, true), 0f, 0f)
                .Color(MdTones.Ripple.core, MdTones.Ripple.body).SizeOver(NrCurves.Shrink).ps.shape;
            glints.shapeType = ParticleSystemShapeType.Box;
            glints.scale = new Vector3(0.06f, 0.06f, 1.6f);
            NrK.Go(g, 1.0f);
        }

        void OnDestroy() { live.Remove(this); }

        // fades every landed rod stuck within radius of the point
        public static void FadeNear(Vector3 at, float radius)
        {
            foreach (var r in live)
            {
                // The check skips destroyed entries and rods still in flight, and compares squared
                // distances.
                if (r && r.landed && (r.stick - at).sqrMagnitude < radius * radius) r.Fade();
            }
        }
    }
}
