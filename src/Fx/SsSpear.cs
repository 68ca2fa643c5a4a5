/*
 * Shows a lightning spear that extends from a hand's palm along a direction, holds while following
 * the hand, then retracts and removes itself. Make checks its inputs and clamps them, and Build
 * creates the beam bolt, a ball at the tip, a stream of shed particles and a one-off launch burst.
 * Every LateUpdate recomputes the palm position, how far the spear reaches, and where a static
 * cast cuts it short. It then moves the bolt, ball and particles to match, adding crackle arcs 12
 * times per second and impact effects every 0.12 s while it is hitting something.
 */
using UnityEngine;

namespace NR.Fx
{
    public class SsSpear : MonoBehaviour
    {
        /// <summary>
        /// The point where the beam currently ends, either at full reach or where the cast hit. It
        /// is updated every LateUpdate.
        /// </summary>
        public Vector3 Tip { get; private set; }

        public Vector3 Dir
        {
            get { return dir; }
            // Near-zero vectors are ignored, so the direction always stays a unit vector.
            set { if (value.sqrMagnitude > 0.0001f) dir = value.normalized; }
        }

        // Lightning spear from the palm: extends out to `length`, holds for `seconds`,
        // flashes where it strikes, then pulls back into the palm. `sixPaths` picks the tone.
        public static SsSpear Make(Transform hand, Vector3 dir, float length, float seconds, bool sixPaths = true)
        {
            // Returns null, and creates nothing, when there is no hand to anchor to.
            if (!hand)
            {
                return null;
            }
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = hand.forward;
            }
            Vector3 p = SsChidori.Palm(hand);
            GameObject root = SsK.Root("spear", p, Quaternion.identity);
            SsSpear s = root.AddComponent<SsSpear>();
            s.hand = hand;
            s.dir = dir.normalized;
            // Length is clamped to 0.5..60 units, and the hold time has a floor of 0.05 s.
            s.length = Mathf.Clamp(length, 0.5f, 60f);
            s.seconds = Mathf.Max(0.05f, seconds);
            s.tone = sixPaths ? SsTones.ChidoriSp : SsTones.Chidori;
            s.Tip = p;
            s.Build(p);
            FxUtil.SetLayer(root);
            root.SetActive(true);
            return s;
        }

        void Build(Vector3 p)
        {
            // The blade is one bolt from the palm to the tip, re-cast every frame; the ball
            // tracks the tip. Rooted (autoDestroy off), so it lives as long as the spear.
            blade = SsBolts.Make(null, "spear_blade", tone);
            // The blade is created without a parent and then attached keeping its world position,
            // so it follows the spear root.
            blade.autoDestroy = false;
            blade.coreShare = 0.42f;
            blade.bodyShare = 0.7f;
            blade.transform.SetParent(transform, true);
            main = blade.Add(new SsBolts.Bolt { a = p, b = p, width = 0.26f, life = 0f,
                jag = 0.012f, maxJag = 0.12f, seg = 0.6f, taper = 0.12f });

            bolts = SsBolts.Make(transform, "spear_bolts", tone);
            bolts.autoDestroy = false;

            tipBall = SsK.Obj("tip", transform, NrMesh.Ball,
                NrMat.Tint(tone.core, 3.4f, true)).transform;
            // Zero scale keeps the ball hidden until LateUpdate first sizes it.
            tipBall.localScale = Vector3.zero;

            shed = new NrP(transform, "shed").Loop(1f).Rate(90f).Life(0.12f, 0.28f).Speed(1.5f, 5f)
                .Size(0.03f, 0.06f).Gravity(0.4f).Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f))
                .Color(tone.core, tone.body).SizeOver(NrCurves.Shrink).Drag(0.2f)
                .Trail(0.3f, NrCurves.Taper, NrMat.Flat(2f), true, 0.1f).Max(300).ps;
            var sh = shed.shape;
            sh.enabled = true;
            // A box shape with fully random directions lets particles leave from anywhere along
            // the beam. LateUpdate stretches the box along the beam's length each frame.
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(0.1f, 0.1f, 0.1f);
            sh.randomDirectionAmount = 1f;
            // The launch burst gets its own root at the palm facing dir, so it stays where it was
            // fired rather than moving with the hand.
            GameObject loose = SsK.Root("spear_out", p, SsK.Look(dir));
            Transform lt = loose.transform;
            SsK.Star(lt, Vector3.zero, 1.6f, 0.07f, tone.core, 3f, false, 0f);
            new NrP(lt, "ring").Life(0.16f, 0.16f).Size(1.5f, 1.5f).Burst(1).Point().LocalAlign()
                .At(Vector3.forward * 0.4f, new Vector3(90f, 0f, 0f)).Mesh(NrMat.Flat(1.7f), NrMesh.BandThin)
                .Steps(new (float, Color)[] { (0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark) })
                .SizeOver(NrCurves.Shock);
            SsK.Glints(lt, "glints", 10, 12f, 0.06f, tone, 0.3f);
            NrK.Go(loose, 0.5f);
            NrK.Shake(p, 6f);
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // If the hand is gone, the spear stays at its last position. Once the hold ends it is
            // then destroyed straight away instead of retracting.
            Vector3 p = hand ? SsChidori.Palm(hand) : transform.position;
            transform.position = p;

            float reach;
            if (t < seconds)
            {
                // With OutTime 0.07, the spear reaches full length 0.07 s after it appears.
                reach = length * SsK.EaseOut(t / OutTime);
            }
            else
            {
                // k runs from 0 to 1 over BackTime (0.12 s) after the hold ends. Reach shrinks by
                // 1 − EaseIn(k), and the object is destroyed when k reaches 1.
                float k = (t - seconds) / BackTime;
                if (k >= 1f || !hand)
                {
                    Destroy(gameObject);
                    return;
                }
                reach = length * (1f - SsK.EaseIn(k));
            }
            Vector3 end = p + dir * reach;
            bool hit = false;
            // Very short reaches are not cast. When the cast succeeds, the beam stops at the hit
            // point, and that point becomes Tip.
            if (reach > 0.2f && Combat.StaticCast(p, dir, reach, out RaycastHit rh, 0f))
            {
                end = rh.point;
                hit = true;
            }
            Tip = end;

            // One bolt, p -> tip; the ball and the shed particles follow it.
            main.a = p;
            main.b = end;
            tipBall.position = end;
            // The ball disappears when reach is 0.1 or less. Otherwise its size is reseeded 12
            // times per second, which makes it flicker.
            tipBall.localScale = Vector3.one * (reach > 0.1f ? 0.24f * (0.9f + 0.2f * SsK.Hash(Mathf.Floor(Time.time * 12f))) : 0f);
            float len = (end - p).magnitude;
            shed.transform.SetPositionAndRotation((p + end) * 0.5f, SsK.Look(dir));
            var sh = shed.shape;
            sh.scale = new Vector3(0.1f, 0.1f, Mathf.Max(0.1f, len));
            var em = shed.emission;
            // Emission grows with beam length, for example 100 per second at length 10, and stops
            // during the retraction.
            em.rateOverTime = t < seconds ? 30f + 7f * len : 0f;

            if (Mathf.Floor(Time.time * 12f) != lastStep && len > 0.3f && t < seconds)
            {
                lastStep = Mathf.Floor(Time.time * 12f);
                // More arcs are spawned for longer beams: length 12 gives 2 + 3 = 5 arcs, plus one
                // at the tip.
                int live = 2 + Mathf.RoundToInt(len / 4f);
                for (int i = 0; i < live; i++)
                {
                    // Each arc starts somewhere in the first 85% of the beam and spans another 12
                    // to 35% of it, capped at the tip.
                    float x = Random.Range(0f, 0.85f);
                    float y = Mathf.Min(1f, x + Random.Range(0.12f, 0.35f));
                    bolts.Add(new SsBolts.Bolt { a = p + dir * len * x, b = p + dir * len * y + Random.insideUnitSphere * 0.25f,
                        width = 0.08f, life = 0.17666668f, jag = 0.3f, seg = 0.18f, forks = 1 });
                }
                bolts.Add(new SsBolts.Bolt { a = end, b = end + (dir + Random.insideUnitSphere * 0.9f).normalized * Random.Range(0.4f, 0.9f),
                    width = 0.07f, life = 0.17666668f, jag = 0.3f, seg = 0.12f });
            }

            // Impact effects repeat at most every 0.12 s, and only while the spear is held and
            // touching something.
            if (hit && t >= nextHit && t < seconds)
            {
                nextHit = t + 0.12f;
                GameObject st = SsK.Root("spear_hit", end, SsK.Look(-dir));
                SsK.Star(st.transform, Vector3.zero, 1.1f, 0.06f, tone.core, 3f, false, 0f);
                SsK.Glints(st.transform, "glints", 8, 9f, 0.05f, tone, 0.3f);
                new NrP(st.transform, "dust").Life(0.3f, 0.5f).Speed(1f, 3f).Size(0.15f, 0.3f)
                    .Burst(4).Hemi(0.1f).Rot3D().Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
                    .SizeOver(NrCurves.PopLate).Drag(0.2f);
                NrK.Go(st, 0.6f);
            }
        }

        Transform hand;
        Vector3 dir;
        float length;
        float seconds;
        float t;
        float nextHit;
        float lastStep = -1f;
        NrTone tone;
        SsBolts bolts;
        SsBolts blade;
        SsBolts.Bolt main;
        Transform tipBall;
        ParticleSystem shed;
        /// <summary>
        /// These durations are shared by all spears and read every frame, so changing them affects
        /// spears already in flight.
        /// </summary>
        public static float OutTime = 0.07f;
        public static float BackTime = 0.12f;
    }
}
