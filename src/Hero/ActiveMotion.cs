using Landfall.TABS;
using NR.Fx;
using UnityEngine;

namespace NR.Hero
{
    /// <summary>Procedural body motion: the weight of moving (the body and arms lean with acceleration), a head that
    /// glances into turns and towards the unit's target, and feet that sink and turn onto what they stand on.</summary>
    public class ActiveMotion
    {
        private Vector2 lean, leanV;          // body lean, +x = forward, +y = right (degrees)
        private Vector2 arm, armV;            // arms follow the same weight, lagging
        private float headYaw, headPitch;     // smoothed
        private float hipDrop;
        private Vector3 lastPos;
        private Vector3 vel, acc;
        private readonly float[] footW = new float[2];
        internal float LeanDeg => lean.magnitude;   // for tilting the whole body behind (dashing/diving)
        private Vector2 pushLean, pushArm;           // one-shot recoil impulse, relaxed over a few frames
        private float pushU = 1f;
        private const float PushRamp = 0.12f;

        // spring: how fast it reacts, and how damped. Second-order, semi-implicit, stable at our frame rate.
        private const float W = 9f, Z = 0.55f;            // body
        private const float WA = 7f, ZA = 0.50f;          // arms lag a little more
        private const float LeanMax = 9f, ArmMax = 12f;
        private const float HeadYawMax = 35f, HeadPitchMax = 14f;
        private float lastYaw, yawRate;
        private bool init;
        public static int Frames, Planted;

        public void Reset() { init = false; lean = leanV = arm = armV = Vector2.zero; pushLean = pushArm = Vector2.zero; pushU = 1f; headYaw = headPitch = hipDrop = 0f; }

        /// <summary>A recoil that doesn't cut the body movement: it starts with the shot and settles over <see cref="PushRamp"/>.
        /// Add before Apply so feet and spine follow too.</summary>
        public void Push(Transform root, Vector3 dir, float s)
        {
            if (!root) return;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            Vector3 f = root.forward; f.y = 0f; f.Normalize();
            Vector3 r = Vector3.Cross(Vector3.up, f);
            s = Mathf.Clamp(s, 0.2f, 1.6f);
            // keep what is left of an earlier shot
            float w = 1f - Ease(pushU);
            // x is the forward component and y the negated right component, matching the lean
            // axes.
            Vector2 d = new Vector2(Vector3.Dot(dir, f), -Vector3.Dot(dir, r));
            pushLean = pushLean * w + d * 80f * s;
            pushArm = pushArm * w + d * 50f * s;
            pushU = 0f;
        }

        /// <summary>
        /// Cosine ease from 0 to 1, clamped outside [0,1].
        /// </summary>
        private static float Ease(float u) { return u <= 0 ? 0 : u >= 1 ? 1 : 0.5f - 0.5f * Mathf.Cos(u * Mathf.PI); }

        private static void Spring(ref Vector2 x, ref Vector2 v, Vector2 target, float w, float z, float dt)
        {
            const int sub = 2;                // substeps: frame time varies, the solution stays the same
            float h = dt / sub;
            for (int i = 0; i < sub; i++)
            {
                // Damped spring towards target; with W 9 and Z 0.55 the body overshoots slightly
                // and settles in well under a second.
                Vector2 acc = -w * w * (x - target) - 2 * z * w * v;
                v += acc * h; x += v * h;
            }
        }

        public void Apply(HeroLook look, HeroAvatar a, float dt, bool grounded, bool control, bool aiming)
        {
            if (!a || dt <= 0f) return;
            // dt is capped at 0.05 s so a hitch cannot throw the spring off.
            dt = Mathf.Min(dt, 0.05f);
            Transform root = a.transform;
            Vector3 pos = root.position;
            float yaw = root.eulerAngles.y;

            // A move over 2.5 units in one frame (6.25 squared) is treated as a teleport: reset
            // history instead of reading it as a huge acceleration.
            if (!init || (pos - lastPos).sqrMagnitude > 6.25f)   // first frame, or a jump/respawn
            {
                init = true; lastPos = pos; lastYaw = yaw;
                acc = vel = Vector3.zero; yawRate = 0f; return;
            }
            Frames++;
            // smoothed velocity and acceleration: finite differences of per-frame positions are noise.
            Vector3 rawVel = (pos - lastPos) / dt; rawVel.y = 0f;
            // The exponential factor makes smoothing independent of frame rate: at 14/s about 21%
            // of the gap closes in a 60 fps frame.
            Vector3 nv = Vector3.Lerp(vel, rawVel, 1f - Mathf.Exp(-14f * dt));
            Vector3 rawAcc = (nv - vel) / dt;
            acc = Vector3.Lerp(acc, rawAcc, 1f - Mathf.Exp(-10f * dt));
            vel = nv;
            yawRate = Mathf.Lerp(yawRate, Mathf.DeltaAngle(lastYaw, yaw) / dt, 1f - Mathf.Exp(-10f * dt));
            lastPos = pos; lastYaw = yaw;

            Vector3 fwd = root.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            // --- body lean: fall forward when speeding up, leading back when braking; sideways into a turn ---
            // (a recoil works exactly like this: the body was moving, the impulse sends it back, hardest where it came from)
            if (pushU < 1f)
            {
                float e0 = Ease(pushU);
                pushU = Mathf.Min(1f, pushU + dt / PushRamp);
                // Velocity gets only this frame's eased slice of the push; over PushRamp the
                // slices sum to the full impulse.
                float d = Ease(pushU) - e0;              // this frame's share, so the velocity keeps the part already paid out
                leanV += pushLean * d;
                armV += pushArm * d;
                if (pushU >= 1f) pushLean = pushArm = Vector2.zero;
            }

            float fa = Vector3.Dot(acc, fwd), ra = Vector3.Dot(acc, right);
            float k = 1f;                                        // body mass factor
            float ctl = control ? 0.6f : 1f;                     // locked on, the lean is secondary to the aim
            // Leaning forward on braking comes from the negated forward acceleration; each axis is
            // clamped to 9 degrees before the spring.
            Vector2 target = new Vector2(Mathf.Clamp(-fa * 0.9f, -LeanMax, LeanMax), Mathf.Clamp(ra * 0.7f, -LeanMax, LeanMax)) * k * ctl;
            Spring(ref lean, ref leanV, target, W, Z, dt);
            lean = Vector2.ClampMagnitude(lean, LeanMax);

            // Arm sway is dropped while locked on or aiming so the arms stay on the weapon.
            Vector2 at = control || aiming ? Vector2.zero : new Vector2(Mathf.Clamp(-fa * 1.4f, -ArmMax, ArmMax),
                                                                        Mathf.Clamp(-ra * 0.8f, -ArmMax, ArmMax)) * k;
            Spring(ref arm, ref armV, at, WA, ZA, dt);
            arm = Vector2.ClampMagnitude(arm, ArmMax);

            // apply to spine and arms: around the root
            Transform spine = a.B[1], chest = a.B[2];
            // Spine and chest lean in opposite senses (0.75 against 0.45), so the chest partly
            // counters the spine and the head stays steadier.
            if (spine) spine.rotation = Quaternion.AngleAxis(lean.x * 0.75f, right) * Quaternion.AngleAxis(-lean.y * 0.75f, fwd) * spine.rotation;
            if (chest) chest.rotation = Quaternion.AngleAxis(-lean.x * 0.45f, right) * Quaternion.AngleAxis(lean.y * 0.45f, fwd) * chest.rotation;
            if (arm.sqrMagnitude > 0.01f)
                foreach (int shoulder in new[] { 4, 7 })
                {
                    Transform s = a.B[shoulder];
                    // Bones 4 and 7 are the two shoulders; sideways sway is mirrored between them.
                    if (s) s.rotation = Quaternion.AngleAxis(arm.x, right) * Quaternion.AngleAxis((shoulder == 4 ? 1f : -1f) * arm.y * 0.5f, fwd) * s.rotation;
                }

            // --- head: what to look at -----------------------------------------------------------------
            float wantY = Mathf.Clamp(yawRate * 0.06f, -18f, 18f), wantP = 0f;   // glances where the body is heading
            DataHandler ud = look.UData;
            Transform head = a.B[3];
            bool focus = ud && ud.targetMainRig && head;
            if (!control && focus)
            {
                Vector3 to = ud.targetMainRig.position - head.position;
                Vector3 flat = new Vector3(to.x, 0, to.z);
                // The head only tracks targets between 0.5 and 30 units away horizontally.
                if (flat.sqrMagnitude > 0.25f && flat.sqrMagnitude < 30f * 30f)   // 0.5m .. 30m
                {
                    wantY += Vector3.SignedAngle(fwd, flat, Vector3.up);
                    wantP = -Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg;
                }
            }
            wantY = Mathf.Clamp(wantY, -HeadYawMax, HeadYawMax);
            wantP = Mathf.Clamp(wantP, -HeadPitchMax, HeadPitchMax);
            float sm1 = 1f - Mathf.Exp(-6f * dt);
            headYaw = Mathf.Lerp(headYaw, wantY * ctl, sm1);
            headPitch = Mathf.Lerp(headPitch, wantP * ctl, sm1);
            // Head and chest are only rotated when the glance is above 0.05 degrees.
            if (chest && (Mathf.Abs(headYaw) > 0.05f || Mathf.Abs(headPitch) > 0.05f))
            {
                chest.rotation = Quaternion.AngleAxis(headYaw * 0.6f, Vector3.up) * chest.rotation;   // the chest turns a bit too
                if (head) head.rotation = Quaternion.AngleAxis(headYaw * 0.4f, Vector3.up) * Quaternion.AngleAxis(headPitch, right) * head.rotation;
            }

            // --- feet: onto the ground -------------------------------------------------------------------
            Feet(a, dt, grounded, fwd);
        }

        // ---------------------------------------------------------------------------------------------
        private void Feet(HeroAvatar a, float dt, bool grounded, Vector3 fwd)
        {
            Transform root = a.transform;
            float scale = Mathf.Max(0.3f, a.Scale);
            float rootY = root.position.y;
            float[] want = new float[2];
            Vector3[] normal = new Vector3[2];
            float lowest = 0f;
            for (int i = 0; i < 2; i++)
            {
                Transform foot = a.B[i == 0 ? 12 : 15];
                if (!foot) { footW[i] = 0; continue; }
                float h = foot.position.y - rootY;
                // Foot weight is 1 when the foot is within 0.07 units of the root height (scaled)
                // and falls to 0 at 0.19; it is always 0 in the air.
                float w = grounded ? Mathf.Clamp01(1f - (h - 0.07f * scale) / (0.12f * scale)) : 0f;
                footW[i] = Mathf.MoveTowards(footW[i], w, dt * 8f);
                Vector3 n;
                // The ground probe starts 0.3 units above the foot so ground slightly above the
                // sole is still found.
                float gy = Combat.Ground(foot.position + Vector3.up * 0.3f * scale, out n).y;
                float need = Mathf.Clamp(gy - rootY, -0.35f * scale, 0.35f * scale);
                // A NaN from the probe becomes no correction.
                if (float.IsNaN(need)) need = 0f;
                want[i] = need * footW[i];
                normal[i] = n;
                // lowest starts at 0, so the hips only drop, never rise.
                lowest = Mathf.Min(lowest, want[i]);
            }
            hipDrop = Mathf.Lerp(hipDrop, lowest, 1f - Mathf.Exp(-12f * dt));

            Transform pelvis = a.B[0];
            // The pelvis is lowered to the lowest foot so that leg can reach; the other leg then
            // bends rather than stretches.
            if (pelvis && Mathf.Abs(hipDrop) > 1e-4f) pelvis.position += Vector3.up * hipDrop;

            for (int i = 0; i < 2; i++)
            {
                if (footW[i] <= 0.001f) continue;
                int b = i == 0 ? 10 : 13;                  // hip, knee, ankle
                Transform hip = a.B[b], knee = a.B[b + 1], ankle = a.B[b + 2];
                if (!hip || !knee || !ankle) continue;
                // Drop already made by the pelvis is subtracted so the foot is not lowered twice.
                float need = want[i] - hipDrop;
                if (Mathf.Abs(need) > 0.002f)
                {
                    TwoBone(hip, knee, ankle, ankle.position + Vector3.up * need, fwd);
                    Planted++;
                }
                // slope the foot: bring its up-direction towards the ground normal (capped: no ballet ankles)
                Vector3 up = normal[i];
                // Only slopes under about 60 degrees (normal y above 0.5) tilt the foot.
                if (up.y > 0.5f)
                {
                    Quaternion q = Quaternion.FromToRotation(Vector3.up, up);
                    q.ToAngleAxis(out float deg, out Vector3 axis);
                    if (deg > 180f) deg -= 360f;
                    // Tilt is capped at 25 degrees and then scaled by 0.7 and the foot weight, so
                    // at most 17.5 degrees.
                    deg = Mathf.Clamp(deg, -25f, 25f) * 0.7f * footW[i];
                    if (Mathf.Abs(deg) > 0.1f && axis.sqrMagnitude > 0.5f)
                        ankle.rotation = Quaternion.AngleAxis(deg, axis) * ankle.rotation;
                }
            }
        }

        /// <summary>Rotates <paramref name="upper"/> and <paramref name="lower"/> so that <paramref name="end"/> reaches
        /// <paramref name="target"/>, bending towards <paramref name="fwd"/>.</summary>
        internal static void TwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 fwd)
        {
            Vector3 a = upper.position, b = lower.position, c = end.position;
            float l1 = (b - a).magnitude, l2 = (c - b).magnitude;
            if (l1 < 1e-4f || l2 < 1e-4f) return;
            Vector3 to = target - a;
            // Distance is clamped just inside the reachable range so the law of cosines stays
            // defined and the leg never locks fully straight.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);   // stay reachable
            if (to.sqrMagnitude < 1e-8f) return;
            Vector3 dir = to.normalized;
            // pole: straight down the leg is ambiguous, so keep the knee pointing where it already does
            Vector3 pole = b - a - dir * Vector3.Dot(b - a, dir);
            // If the knee lies on the hip-target line, the character's forward is used as bend
            // direction instead.
            if (pole.sqrMagnitude < 1e-6f) pole = fwd - dir * Vector3.Dot(fwd, dir);
            if (pole.sqrMagnitude < 1e-8f) return;
            pole.Normalize();
            // cos of the hip's angle from the hip->target line (law of cosines)
            float cosH = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2 * l1 * d), -1f, 1f);
            float sinH = Mathf.Sqrt(1f - cosH * cosH);
            Vector3 knee = a + (dir * cosH + pole * sinH) * l1;
            upper.rotation = Quaternion.FromToRotation(b - a, knee - a) * upper.rotation;
            // The lower bone is aimed after the upper one moved, so its current direction already
            // includes that move.
            Vector3 lowerNow = end.position - lower.position;
            Vector3 lowerWant = a + dir * d - lower.position;
            if (lowerNow.sqrMagnitude > 1e-8f && lowerWant.sqrMagnitude > 1e-8f)
                lower.rotation = Quaternion.FromToRotation(lowerNow, lowerWant) * lower.rotation;
        }
    }
}
