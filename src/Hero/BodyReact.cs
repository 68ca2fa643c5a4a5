/*
 * Drives procedural flinches on the first 16 bones of a HeroAvatar's B array. Hit finds the bone
 * nearest the impact. It queues damped angular springs (kicks) on that bone and its neighbours,
 * each with a per-kind strength and a distance-based start delay, and adds an eased root shove.
 * LeanAway queues timed torso tilts. Apply, called with the frame time, feeds each kick's impulse
 * in over its ramp, integrates the springs, writes the offsets onto bone local rotations, ages the
 * leans, and moves the root while re-planting grounded feet. Hit sets curRamp, hitPoint and
 * hitDist0 at its top, and the Add and Flex calls it then makes read them.
 */
using System.Collections.Generic;
using UnityEngine;
using NR.Anim;

namespace NR.Hero
{
    /// Procedural hit reactions: joint recoil springs, leans away from attacks, root shove.
    public class BodyReact
    {
        const float RampT = 0.09f;
        /// <summary>
        /// Z is the damping ratio of every kick in Apply's spring step. Wave is the speed, in
        /// metres per second at scale 1, at which Delay spreads a hit outward from the struck bone.
        /// </summary>
        const float Wave = 6f, W = 10f, Z = 0.5f, WShove = 6f;
        /// <summary>
        /// Hits and Leans count calls to Hit and LeanAway, and Last holds a readable summary of the
        /// latest hit. All three are static, so every BodyReact shares them.
        /// </summary>
        public static int Hits, Leans;
        public static string Last = "-";

        /// <summary>
        /// Child[i] is the bone whose position ends bone i's segment in Nearest; -1 means bone i is
        /// measured as a point.
        /// </summary>
        static readonly int[] Child = {1, 2, 3, -1, 5, 6, -1, 8, 9, -1, 11, 12, -1, 14, 15, -1};

        /// <summary>
        /// Returns the index of the bone closest to p. Distance is measured to each bone's segment
        /// toward its child where one exists, to bone 3 as a sphere of radius 0.12·Scale, and to
        /// the others as a point. Missing bones are skipped, and if none exist the result is 1.
        /// </summary>
        public static int Nearest(HeroAvatar a, Vector3 p)
        {
            int bi = 1; float best = float.MaxValue;
            for (int i = 0; i < 16; i++)
            {
                Transform b = a.B[i]; if (!b) continue;
                float d;
                if (i == 3) d = Mathf.Max(0f, (p - b.position).magnitude - 0.12f * a.Scale);
                else if (Child[i] >= 0 && a.B[Child[i]])
                    d = SegDist(p, b.position, a.B[Child[i]].position);
                else d = (p - b.position).magnitude;
                if (d < best) { best = d; bi = i; }
            }
            return bi;
        }

        /// <summary>
        /// Distance from p to segment ab. p is projected onto the line and the parameter clamped to
        /// [0,1], so a point past b measures to b. Example: a=(0,0,0), b=(1,0,0), p=(2,1,0) gives t
        /// clamped from 2 to 1 and a distance of √2 ≈ 1.41. A near-zero segment falls back to the
        /// distance from a.
        /// </summary>
        static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l2 = ab.sqrMagnitude;
            if (l2 < 1e-8f) return (p - a).magnitude;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// One spring per bone and axis. axis is in the bone's parent space, angle and vel are its
        /// state in radians, and max caps the angle. imp is velocity still to be fed in over ramp
        /// seconds once rampT passes delay.
        /// </summary>
        class Kick { public int bone; public Vector3 axis;
            public float w = 10f, ramp = RampT, angle, vel, max, imp, rampT, delay; }
        /// <summary>
        /// A timed tilt about a world axis that peaks at deg degrees halfway through life seconds;
        /// t is its age.
        /// </summary>
        class Lean { public Vector3 axisWorld; public float life, t, deg; }

        readonly List<Kick> kicks = new List<Kick>();
        readonly List<Lean> leans = new List<Lean>();

        public void Hit(HeroAvatar a, Vector3 point, Vector3 dir, float strength,
                        HitInfo.Kind kind)
        {
            if (!a) return;
            Hits++;
            // Vertical push is cut to 40% before normalising, so reactions stay mostly horizontal.
            // A near-zero direction falls back to pushing the avatar backward.
            dir.y *= 0.4f;
            if (dir.sqrMagnitude < 1e-4f) dir = -a.transform.forward;
            dir.Normalize();
            // amp combines the clamped strength with a per-kind factor. Example: strength 1 from a
            // Blade gives 1.1; strength 3 from a Projectile clamps to 1.6 × 0.85 = 1.36.
            float s = Mathf.Clamp(strength, 0.2f, 1.6f);
            float mul = kind == HitInfo.Kind.Blast ? 1.25f
                      : kind == HitInfo.Kind.Blade ? 1.1f
                      : kind == HitInfo.Kind.Projectile ? 0.85f : 1f;
            float amp = s * mul;
            int near = Nearest(a, point);
            Last = $"{Anim.AnimClip.BoneNames[near]} {kind} s={strength:0.00}";

            // hitPoint and hitDist0 feed Delay for every kick added below. curRamp sets how fast
            // both the kicks and this hit's shove are fed in: 0.07 s for Blade and Projectile,
            // 0.09 s for Blast, 0.11 s otherwise.
            hitPoint = point;
            hitDist0 = a.B[near] ? (point - a.B[near].position).magnitude : 0f;
            curRamp = kind == HitInfo.Kind.Blade || kind == HitInfo.Kind.Projectile ? 0.07f
                    : kind == HitInfo.Kind.Blast ? 0.09f : 0.11f;

            // Spreads the hit over the struck bone and its neighbours, each with a share of amp
            // and its own angle limit in degrees. A negative share turns that joint against the
            // push. In the chains starting at 10 and 13, the middle bone gets Flex, which bends it
            // one fixed way whatever the hit direction. Only 12 and 15 reach default.
            switch (near)
            {
                case 2: case 3:
                    Add(a, 2, point, dir, amp, 34f);
                    Add(a, 1, point, dir, amp * 0.35f, 14f);
                    Add(a, 0, point, dir, amp * 0.12f, 6f);
                    break;
                case 1:
                    Add(a, 1, point, dir, amp, 22f);
                    Add(a, 0, point, dir, amp * 0.45f, 10f);
                    Add(a, 2, point, dir, -amp * 0.45f, 18f);
                    Add(a, 4, point, dir, amp * 0.3f, 25f);
                    Add(a, 7, point, dir, amp * 0.3f, 25f);
                    break;
                case 0:
                    Add(a, 0, point, dir, amp * 0.8f, 12f);
                    Add(a, 1, point, dir, amp * 0.4f, 10f);
                    Add(a, 10, point, dir, amp * 0.25f, 15f);
                    Add(a, 13, point, dir, amp * 0.25f, 15f);
                    break;
                case 4: case 7:
                    Add(a, near, point, dir, amp, 40f);
                    Add(a, near + 1, point, dir, amp * 0.5f, 35f);
                    Add(a, 1, point, dir, amp * 0.2f, 8f);
                    break;
                case 5: case 8:
                    Add(a, near, point, dir, amp, 45f);
                    Add(a, near - 1, point, dir, amp * 0.4f, 25f);
                    Add(a, near + 1, point, dir, amp * 0.6f, 35f);
                    break;
                case 6: case 9:
                    Add(a, near, point, dir, amp, 50f);
                    Add(a, near - 1, point, dir, amp * 0.6f, 40f);
                    Add(a, near - 2, point, dir, amp * 0.25f, 15f);
                    break;
                case 10: case 13:
                    Add(a, near, point, dir, amp, 30f);
                    Flex(a, near + 1, amp * 0.75f, 30f);
                    Add(a, 0, point, dir, amp * 0.25f, 8f);
                    Add(a, 1, point, dir, amp * 0.3f, 10f);
                    break;
                case 11: case 14:
                    Flex(a, near, amp, 38f);
                    Add(a, near - 1, point, dir, amp * 0.45f, 22f);
                    Add(a, near + 1, point, dir, amp * 0.6f, 30f);
                    Add(a, 1, point, dir, amp * 0.25f, 8f);
                    break;
                default:
                    Add(a, near, point, dir, amp, 40f);
                    Flex(a, near - 1, amp * 0.5f, 22f);
                    Add(a, near - 2, point, dir, amp * 0.3f, 14f);
                    break;
            }

            // The root shove scales with amp and Scale and is stronger for Blast; hits on bones 10
            // and above also push down. Any part of the previous shove not yet delivered (1 − its
            // eased share) is carried into the new one before the timer restarts.
            Vector3 m = dir
                      * (kind == HitInfo.Kind.Blast ? 1.2f : 0.7f)
                      * amp * a.Scale;
            if (near >= 10) m += Vector3.down * 0.45f * amp * a.Scale;
            shoveImp = shoveImp * (1 - Ease(shoveT / shoveRamp)) + m;
            shoveT = 0;
            shoveRamp = curRamp;
        }

        /// <summary>
        /// The axis is the cross product of the lever arm from joint to hit point with dir, so the
        /// joint turns to swing the hit point along dir. Degenerate cases fall back first to an up
        /// lever arm, then to up × dir, and give up if dir is vertical. The axis is converted into
        /// parent space because Apply premultiplies localRotation, which rotates in that space.
        /// </summary>
        void Add(HeroAvatar a, int bone, Vector3 point, Vector3 dir, float s, float maxDeg)
        {
            Transform j = a.B[bone]; if (!j) return;
            Vector3 axLocal = point - j.position;
            Vector3 axW = Vector3.Cross(axLocal.sqrMagnitude > 1e-4f ? axLocal : Vector3.up, dir);
            if (axW.sqrMagnitude < 1e-6f) axW = Vector3.Cross(Vector3.up, dir);
            if (axW.sqrMagnitude < 1e-6f) return;
            axW.Normalize();
            Transform par = j.parent;
            Vector3 axis = par ? par.InverseTransformDirection(axW) : axW;
            Spring(bone, axis, s, maxDeg, Delay(a, j.position));
        }

        /// <summary>
        /// The start delay grows with how much farther the joint is from the hit than the struck
        /// bone was, at Wave·Scale metres per second, capped at 0.08 s. Example: a joint 0.3 m
        /// farther away at Scale 1 waits 0.3 / 6 = 0.05 s.
        /// </summary>
        float Delay(HeroAvatar a, Vector3 joint)
        {
            return Mathf.Clamp(((hitPoint - joint).magnitude - hitDist0)
                / (Wave * Mathf.Max(0.3f, a.Scale)), 0f, 0.08f);
        }

        /// <summary>
        /// Half-cosine ease from 0 to 1 over u in [0,1], clamped outside that range; Ease(0.5) =
        /// 0.5.
        /// </summary>
        static float Ease(float u)
        {
            if (u <= 0f) return 0f; if (u >= 1f) return 1f;
            return 0.5f - 0.5f * Mathf.Cos(u * Mathf.PI);
        }
        /// Fraction of a kick's signed displacement delivered to date.
        static float Share(Kick k)
        {
            // Before the delay has passed the argument is negative and the share is 0. Example:
            // ramp 0.09, delay 0.02 and rampT 0.065 give u = 0.5 and a share of 0.5.
            return Ease((k.rampT - k.delay) / k.ramp);
        }

        /// <summary>
        /// Turns a signed share s into a kick. The target angle rises with |s| and is zero below
        /// 0.05; s = 1 with maxDeg 40 gives 40° (0.698 rad). Stronger hits get a lower natural
        /// frequency w, from 10 at |s| ≤ 0.6 down to 7 at 1.5.
        /// </summary>
        void Spring(int bone, Vector3 axis, float s, float maxDeg, float delay)
        {
            float mag = Mathf.Abs(s);
            float ang = maxDeg * Mathf.Deg2Rad
                      * (mag < 0.05f ? 0f : 0.2f + 0.8f * Mathf.Clamp01(mag))
                      * Mathf.Min(1f, mag / 0.25f);
            float w = Mathf.Lerp(10f, 7f, Mathf.InverseLerp(0.6f, 1.5f, mag));
            // With damping ratio 0.5, a spring at rest given velocity v peaks at about 0.55·v/w,
            // so this velocity would make the peak land near ang if delivered at once. cap allows
            // 15% overshoot of maxDeg.
            float imp = Mathf.Sign(s) * ang * w / 0.55f;
            float cap = maxDeg * Mathf.Deg2Rad * 1.15f;
            // A kick already on this bone whose axis is within about 37° (|cos| ≥ 0.8) is reused.
            // Its undelivered impulse is kept, the new one is added with its sign matched to the
            // stored axis, the ramp restarts, and the kick takes the larger cap and the softer w.
            foreach (Kick k in kicks)
                if (k.bone == bone && Mathf.Abs(Vector3.Dot(k.axis, axis)) >= 0.8f)
                {
                    k.imp = k.imp * (1f - Share(k)) + (Vector3.Dot(k.axis, axis) > 0 ? imp : -imp);
                    k.rampT = 0; k.delay = delay; k.ramp = curRamp; k.max = Mathf.Max(k.max, cap); k.w = Mathf.Min(k.w, w);
                    return;
                }
            kicks.Add(new Kick { bone = bone, axis = axis, imp = imp, delay = delay,
                                 ramp = curRamp, max = cap, w = w });
            // At most 24 kicks are kept; the oldest is dropped, and its offset stops being
            // applied.
            if (kicks.Count > 24) kicks.RemoveAt(0);
        }

        /// <summary>
        /// Bends the joint at knee about the axis perpendicular to its lower segment and the
        /// avatar's forward. The axis is flipped so a small positive turn moves the segment
        /// backward, then sprung with |s| so the joint always folds that way. Indices whose next
        /// bone lies outside B are ignored.
        /// </summary>
        void Flex(HeroAvatar a, int knee, float s, float maxDeg)
        {
            if (knee < 0 || knee + 1 >= a.B.Length) return;
            Transform j = a.B[knee], nx = a.B[knee + 1];
            if (!j || !nx) return;
            Vector3 seg = (nx.position - j.position);
            Vector3 fwd = a.transform.forward;
            Vector3 axW = Vector3.Cross(seg, fwd);
            if (axW.sqrMagnitude < 1e-6f) axW = a.transform.right;
            axW.Normalize();
            if (Vector3.Dot(Quaternion.AngleAxis(10f, axW) * seg - seg, fwd) > 0) axW = -axW;
            Transform par = j.parent;
            Vector3 axis = par ? par.InverseTransformDirection(axW) : axW;
            Spring(knee, axis, Mathf.Abs(s), maxDeg, Delay(a, j.position));
        }

        public bool Busy { get { return kicks.Count > 0 || leans.Count > 0; } }
        /// <summary>
        /// Sums absolute kick angles in degrees, so opposing kicks on one bone do not cancel here.
        /// </summary>
        internal float AngleOf(int bone)
        {
            float s = 0f;
            foreach (Kick k in kicks) if (k.bone == bone) s += Mathf.Abs(k.angle);
            return s * Mathf.Rad2Deg;
        }
        internal float ShoveCm { get { return shove.magnitude * 100f; } }

        /// <summary>
        /// curRamp is chosen per Hit and copied into each kick and into shoveRamp; shoveRamp keeps
        /// the ramp of the shove in progress.
        /// </summary>
        float shoveRamp = RampT, curRamp = RampT;

        /// <summary>
        /// Queues a tilt about up × the flattened attackDir, which tips the subtrees of bones 1 and
        /// 2 toward attackDir. Purely vertical directions are ignored, life is at least 0.15 s, and
        /// only the newest four leans are kept.
        /// </summary>
        public void LeanAway(HeroAvatar a, Vector3 attackDir, float deg, float seconds)
        {
            attackDir.y = 0;
            if (!a || attackDir.sqrMagnitude < 1e-4f) return;
            Vector3 axW = Vector3.Cross(Vector3.up, attackDir.normalized);
            Leans++;
            leans.Add(new Lean { axisWorld = axW,
                life = Mathf.Max(0.15f, seconds), deg = deg });
            if (leans.Count > 4) leans.RemoveAt(0);
        }

        /// <summary>
        /// Apply already ages and applies the leans, so calling both in one frame runs each lean
        /// twice.
        /// </summary>
        public void ApplyLeans(HeroAvatar a, float dt)
        {
            if (!a || dt <= 0 || leans.Count == 0) return;
            Leaning(a, Mathf.Min(dt, 0.05f));
        }

        /// <summary>
        /// Leans are walked backward so expired ones can be removed in place. The envelope
        /// sin(πu)^1.5 rises and falls, peaking at mid-life; e.g. deg 10 at u = 0.5 bends bone 1 by
        /// 6.5° and bone 2 by 3.5°.
        /// </summary>
        void Leaning(HeroAvatar a, float dt)
        {
            for (int i = leans.Count - 1; i >= 0; i--)
            {
                Lean l = leans[i];
                l.t += dt;
                float u = l.t / l.life;
                if (u >= 1f) { leans.RemoveAt(i); continue; }
                float env = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 1.5f);
                float deg = env * l.deg;
                Bend(a.B[1], l.axisWorld, deg * 0.65f);
                Bend(a.B[2], l.axisWorld, deg * 0.35f);
            }
        }

        /// <summary>
        /// Adds the rotation on top of the current localRotation instead of setting it, turning
        /// about the world axis expressed in parent space.
        /// </summary>
        static void Bend(Transform t, Vector3 axisWorld, float deg)
        {
            if (!t) return;
            Transform par = t.parent;
            Vector3 ax = par ? par.InverseTransformDirection(axisWorld) : axisWorld;
            t.localRotation = Quaternion.AngleAxis(deg, ax) * t.localRotation;
        }

        // ---- root shove: delayed ease-in pedestal, integrated spring tail ----
        Vector3 shove, shoveVel, shoveImp;
        float shoveT;
        Vector3 hitPoint;
        float hitDist0;

        public void Apply(HeroAvatar a, float dt)
        {
            if (!a || dt <= 0) return;
            // Caps dt so one long frame feeds the springs at most 0.05 s.
            dt = Mathf.Min(dt, 0.05f);

            for (int i = kicks.Count - 1; i >= 0; i--)
            {
                Kick k = kicks[i];
                // The impulse is fed in as this frame's gain in eased share, so the velocity added
                // over the ramp sums to imp and starts only after delay. Once the ramp ends, imp
                // is cleared, and velocity is capped at twice max·w.
                if (k.imp != 0f)
                {
                    float u0 = Share(k);
                    k.rampT += dt;
                    k.vel += k.imp * (Share(k) - u0);
                    if (k.rampT - k.delay >= k.ramp) k.imp = 0f;
                    k.vel = Mathf.Clamp(k.vel, -k.max * k.w * 2f, k.max * k.w * 2f);
                }
                // Two semi-implicit Euler half-steps of a damped spring with natural frequency w
                // and damping ratio Z; velocity is updated first, and the new velocity moves the
                // angle.
                float h = dt / 2f;
                for (int s = 0; s < 2; s++)
                {
                    float accn = -k.w * k.w * k.angle - 2f * Z * k.w * k.vel;
                    k.vel += accn * h;
                    k.angle += k.vel * h;
                }
                // The angle is clamped to the cap. A kick is removed only after its impulse is
                // spent and both angle and speed have settled below small thresholds.
                k.angle = Mathf.Clamp(k.angle, -k.max, k.max);
                if (k.imp == 0f && Mathf.Abs(k.angle) < 0.002f && Mathf.Abs(k.vel) < 0.03f)
                { kicks.RemoveAt(i); continue; }
                Transform b = a.B[k.bone];
                if (!b) continue;
                // Premultiplied onto the current local rotation, in parent space, as Bend does.
                b.localRotation = Quaternion.AngleAxis(k.angle * Mathf.Rad2Deg, k.axis)
                                * b.localRotation;
            }

            Leaning(a, dt);

            // The shove uses the same eased impulse feed, then a spring with stiffness 36 and
            // damping 9.6. That is a natural frequency of 6 and a damping ratio of 0.8, so it
            // settles with little overshoot.
            if (shoveImp != Vector3.zero)
            {
                float u0 = Ease(shoveT / shoveRamp);
                shoveT += dt;
                shoveVel += shoveImp * (Ease(shoveT / shoveRamp) - u0);
                if (shoveT >= shoveRamp) shoveImp = Vector3.zero;
            }
            float hh = dt / 2f;
            for (int s = 0; s < 2; s++)
            {
                Vector3 acc = -36f * shove - 9.6f * shoveVel;
                shoveVel += acc * hh;
                shove += shoveVel * hh;
            }
            // RampT is 0.09 = 0.3², so this caps the shove at 0.3·Scale metres; e.g. at Scale 1 a
            // 0.4 m offset is scaled back to 0.3 m.
            if (shove.sqrMagnitude > RampT * a.Scale * a.Scale)
                shove = shove.normalized * 0.3f * a.Scale;
            Transform root = a.B[0];
            if (shove.sqrMagnitude > 1e-6f && root)
            {
                // Foot positions are read before the root moves, since moving the root carries the
                // feet with it; Plant then pulls grounded legs back toward where their feet were.
                Transform lf = a.B[12], rf = a.B[15];
                Vector3 lw = lf ? lf.position : Vector3.zero;
                Vector3 rw = rf ? rf.position : Vector3.zero;
                root.position += shove;
                if (lf) Plant(a, 10, lw, shove);
                if (rf) Plant(a, 13, rw, shove);
            }
        }

        /// A planted foot stays where it was: two-bone IK toward (was + pull).
        /// Only legs grounded when the shove arrived are touched.
        static void Plant(HeroAvatar a, int leg, Vector3 footWas, Vector3 shove)
        {
            Transform th = a.B[leg], sh = a.B[leg + 1], fo = a.B[leg + 2];
            if (!th || !sh || !fo) return;
            // A foot more than 0.15·Scale above the avatar's origin, with Scale taken as at least
            // 0.3, counts as lifted and is left alone.
            if (footWas.y - a.transform.position.y > 0.15f * Mathf.Max(0.3f, a.Scale)) return;
            Vector3 flat = new Vector3(shove.x, 0f, shove.z);
            // The foot's world rotation is saved before the TwoBone solve and restored after it,
            // so only the foot's position follows the leg. The target lets the foot slide a
            // quarter of the horizontal shove.
            Quaternion want = fo.rotation;
            ActiveMotion.TwoBone(th, sh, fo, footWas + flat * 0.25f, a.transform.forward);
            fo.rotation = want;
        }
    }
}
