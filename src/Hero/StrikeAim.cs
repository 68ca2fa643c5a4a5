/*
 * Aims a hero's strike animation at a target unit. While the clip plays toward its contact time T,
 * Pose blends in an offset that carries the blade from where the clip would put it to a point on
 * the target's body, and can first turn and step the avatar. It then bends the striking limb to
 * that point with two-bone IK and records the result through Keep. Show lays that recorded pose
 * back over the ragdoll-followed body within twist limits. A callback registered with Expect fires
 * once: from AfterPose with the blade's distance to the target, or from Begin or End with
 * float.MaxValue. The nested Body class caches each target's colliders and answers distance,
 * aim-point and height queries about them.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace NR.Hero
{
    public partial class StrikeAim
    {
        /// <summary>
        /// The strike being aimed; null means aiming is off, and End is what clears it.
        /// </summary>
        public StrikeContact Contact { get; private set; }
        public Unit Target { get; private set; }
        public bool Active => Contact != null;
        public float Weight => w;

        /// <summary>
        /// Blend weight from 0 to 1 for the aim correction, recomputed by every Pose call and left
        /// at 0 when Pose returns early.
        /// </summary>
        private float w;
        /// <summary>
        /// World offset from where the blade would land to the aim point, limited to MaxFix times
        /// the avatar scale. Once frozen it stays fixed, so the ramp-out after contact fades a
        /// constant correction.
        /// </summary>
        private Vector3 shift;
        /// <summary>
        /// Blade target for this frame, rest + shift * w, handed to Bend.
        /// </summary>
        private Vector3 want;
        /// <summary>
        /// Set once clip time reaches T and cleared only by Begin, so shift is measured and
        /// steering happens only before contact.
        /// </summary>
        private bool frozen;
        /// <summary>
        /// With onContact, holds a one-shot callback. Each path that fires it clears both fields
        /// before invoking, so the callback can call Expect again.
        /// </summary>
        private bool pending;
        private Action<float> onContact;
        /// <summary>
        /// Clip playback speed, floored at 0.1 by Begin. Clip-time spans are divided by it to get
        /// real seconds.
        /// </summary>
        private float speed = 1f;

        /// <summary>
        /// Second hand's position in the space of the first hand's end bone, captured by Bend
        /// before either limb moves.
        /// </summary>
        private Vector3 partnerLocal;
        private bool partner;

        /// <summary>
        /// The striking pose recorded by Keep. Show reads it only while hasKept is true.
        /// </summary>
        private Quaternion keptChest;
        private Vector3 keptFacing;
        private Vector3 keptHip;
        private bool hasKept;
        private readonly Quaternion[] kept = new Quaternion[6];

        /// <summary>
        /// Smallest interior angle in degrees that Solve lets the middle joint reach, so the limb
        /// never folds flat onto itself.
        /// </summary>
        private const float MinBend = 25f;

        /// <summary>
        /// Shared tuning values. Distances are multiplied by the avatar's or the unit's scale where
        /// they are used, except Inset.
        /// </summary>
        public static float MaxFix = 0.6f;
        public static float StepSpeed = 3.2f;
        public static float BackSpeed = 2.4f;
        public static float TurnRate = 720f;
        public static float Inset = 0.03f;
        public static float Lead = 0.25f;
        public static float LeadMax = 0.6f;
        public static float ShowShift = 0.4f;
        public static float MaxTwist = 60f;
        public static float MaxTwistLeg = 90f;
        public static float ShowMax = 0.6f;
        /// <summary>
        /// Seconds of clip time: RiseMax caps the ramp-in before T, and Fall is the ramp-out after
        /// T.
        /// </summary>
        public static float RiseMax = 0.22f, Fall = 0.2f;
        /// <summary>
        /// True from 0.1 s before the ramp-in starts until 0.12 s past contact.
        /// </summary>
        public bool Firm { get; private set; }
        /// <summary>
        /// Distance Show left between the kept mark and the blade after its twist limits.
        /// </summary>
        public float ShownMiss { get; private set; }

        /// <summary>
        /// Starts aiming a new strike. Any pending callback is captured first and invoked last with
        /// float.MaxValue, after the reset, so a callback that calls Expect attaches to the new
        /// strike.
        /// </summary>
        public void Begin(StrikeContact sc, Unit target, float clipSpeed)
        {
            this.Contact = sc;
            this.Target = target;
            // A clip speed of 0 becomes 0.1, keeping the divisions in AimPoint and Steer finite.
            speed = Mathf.Max(0.1f, clipSpeed);
            w = 0f;
            shift = Vector3.zero;
            frozen = false;
            var was = pending ? onContact : null;
            pending = false;
            onContact = null;
            Firm = false;
            ShownMiss = 0f;
            was?.Invoke(float.MaxValue);
        }

        public void End()
        {
            Contact = null;
            Target = null;
            w = 0f;
            Firm = false;
            // A pending callback is told the strike missed by passing float.MaxValue.
            if (pending) { pending = false; var done = onContact; onContact = null; done?.Invoke(float.MaxValue); }
        }

        /// <summary>
        /// Registers the callback that the next AfterPose, Begin or End invokes once.
        /// </summary>
        public void Expect(Action<float> done)
        {
            pending = true;
            onContact = done;
        }

        public bool Pending => pending;

        /// <summary>
        /// Smoothstep: x = 0.25 gives 0.0625 * 2.5 = 0.15625, and x = 0.5 gives 0.5. Input outside
        /// 0..1 is clamped first.
        /// </summary>
        static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Where the blade is now.
        public static Vector3 Point(HeroAvatar a, StrikeContact sc)
        {
            // With a limb, the blade is sc.Local in the end bone's space. Without one, it is the
            // event point fixed in avatar space.
            if (sc.HasLimb && a.B[sc.End])
                return a.B[sc.End].TransformPoint(sc.Local);
            return a.transform.TransformPoint(sc.Event.at);
        }

        /// <summary>
        /// Predicts where the blade will be at contact if the clip's root motion runs on from clip
        /// time tau. sc.Root and SampleRoot hold a flat offset in x and y and a yaw in z.
        /// </summary>
        internal static Vector3 HitFromHere(HeroLook look, HeroAvatar a,
            StrikeContact sc, float tau)
        {
            float s = a.transform.lossyScale.x;
            // With no recorded root motion, or no look driving the root, the event point is taken
            // as fixed to the avatar.
            if (sc.Root == Vector3.zero || !look || !look.RootMoving)
                return a.transform.TransformPoint(sc.Event.at);
            Vector3 o = sc.Clip.SampleRoot(Mathf.Min(tau, sc.T));
            // Backs out the yaw the clip has already applied to get the yaw at clip start. For
            // example, AvatarYaw 90 with o.z 30 gives 60, and the event point is then turned by 60
            // + sc.Root.z.
            float yaw = look.AvatarYaw - o.z;
            // The root motion still to come, laid flat with clip y mapped to world z.
            Vector3 shift = new Vector3(sc.Root.x - o.x, 0f, sc.Root.y - o.y);
            return a.transform.position
                 + Quaternion.Euler(0f, yaw, 0f) * shift * s
                 + Quaternion.Euler(0f, yaw + sc.Root.z, 0f) * sc.Event.at * s;
        }

        /// <summary>
        /// Point on the target's body at the predicted hit height, led by the target's flat
        /// velocity for the real time left before contact.
        /// </summary>
        private Vector3 AimPoint(HeroAvatar a, StrikeContact sc, Vector3 hitAt, float tau)
        {
            Unit tt = Target;
            float s = a.transform.lossyScale.x;
            // For example, T 0.5, tau 0.3 and speed 1 leave 0.2 s. A target moving at 3 m/s then
            // leads by 0.6, just within LeadMax at scale 1. Any time left beyond Lead counts as
            // Lead.
            float clipLeft = Mathf.Clamp((sc.T - tau) / speed, 0f, Lead);
            Vector3 v = tt.data.mainRig ? tt.data.mainRig.velocity : Vector3.zero;
            v.y = 0f;
            return StrikeAim.Body.Aim(tt, a.transform.position, hitAt.y, sc.Ground, sc.Off * s)
                  + Vector3.ClampMagnitude(v * clipLeft, LeadMax * s);
        }

        /// <summary>
        /// Per-frame step. It updates the weight, measures and freezes the correction, may steer,
        /// then bends the limb and keeps the result.
        /// </summary>
        internal void Pose(HeroLook look, HeroAvatar a, float dt)
        {
            w = 0f;
            Firm = false;
            var sc = Contact;
            if (sc == null || !a) return;

            // Aiming ends once the clip has changed or the target or its data is gone.
            if (a.Player.Current != sc.Clip || !Target || !Target.data) { End(); return; }

            float t = a.Player.Elapsed, T = sc.T;
            // For example, T 0.3 gives rise = clamp(0.18, 0.06, 0.22) = 0.18. Then w is 0 before t
            // = 0.12, 0.5 at t = 0.21, 1 at T, 0.5 at T + 0.1 and 0 from T + 0.2 on.
            float rise = Mathf.Clamp(T * 0.6f, 0.06f, RiseMax);
            w = t < T ? Smooth01((t - (T - rise)) / rise) : 1f - Smooth01((t - T) / Fall);
            Firm = t > T - rise - 0.1f && t < T + 0.12f;
            float scale = a.transform.lossyScale.x;

            // Cleared every frame, so ShownPoint counts only after Show runs for this frame.
            HasShown = false;
            Vector3 rest = Point(a, sc);
            if (!frozen)
            {
                Vector3 hitAt = HitFromHere(look, a, sc, t);
                Vector3 aimAt = AimPoint(a, sc, hitAt, t);
                // Steering needs a look with Control, so Follow, which passes null, never moves
                // the avatar.
                if (t < T && look != null && look.Control)
                {
                    Steer(look, a, sc, aimAt, hitAt, t, dt);
                    // Steer moved or turned the avatar, so both blade points are measured again
                    // from the new transform.
                    hitAt = HitFromHere(look, a, sc, t);
                    rest = Point(a, sc);
                }
                // Before contact the correction is measured from the predicted hit. From contact
                // on it is measured from the live blade and then frozen.
                shift = Vector3.ClampMagnitude(aimAt - (t < T ? hitAt : rest), MaxFix * scale);
                if (t >= T) frozen = true;
            }

            want = rest + shift * w;
            // Cleared first so Show skips frames where the limb is not bent.
            hasKept = false;
            if (w <= 0f || !sc.HasLimb) return;

            Bend(a, sc, want);
            Keep(a, sc);
        }

        /// <summary>
        /// Runs Pose without a look or steering and returns the weight. It restarts aiming when the
        /// clip or target changes, looking the contact up by clip name, and ends it when the clip,
        /// the live target or the contact data is missing.
        /// </summary>
        public float Follow(HeroAvatar a, Unit target)
        {
            var clip = a && a.Player != null ? a.Player.Current : null;
            if (clip == null || !Combat.Alive(target))
            {
                if (Active) End();
                return 0f;
            }
            if (Contact == null || Contact.Clip != clip || Target != target)
            {
                var sc = StrikeContact.Of(a, clip.Name);
                if (sc == null)
                {
                    if (Active) End();
                    return 0f;
                }
                Begin(sc, target, a.Player.Speed);
            }
            Pose(null, a, 0f);
            return w;
        }

        /// <summary>
        /// Bone indices from 10 up count as leg bones for the twist limits.
        /// </summary>
        static bool IsLeg(int bone) { return bone >= 10; }

        /// <summary>
        /// Maps slot 0 to 5 to the first limb's upper, middle and end, then the second limb's,
        /// parents before children. Any other slot gives End2.
        /// </summary>
        static int Bone(StrikeContact sc, int i)
        {
            switch (i)
            {
                case 0: return sc.Upper;
                case 1: return sc.Mid;
                case 2: return sc.End;
                case 3: return sc.Upper2;
                case 4: return sc.Mid2;
                default: return sc.End2;
            }
        }

        // Scratch for Show: the followed and the wanted rotations of the six limb bones.
        // Shared, so Show is not reentrant.
        static readonly Quaternion[] followed = new Quaternion[6], wanted = new Quaternion[6];

        // Records the striking pose as Bend left it: the hip, the chest, the reach from the hip to
        // the blade, and the world rotations of the six limb bones (Bone order, parents first).
        public void Keep(HeroAvatar a, StrikeContact sc)
        {
            hasKept = false;
            // Without the hip bone nothing is kept, so Show stays off.
            if (!a || sc == null || !a.B[HeroAvatar.Hip]) return;
            keptHip = a.B[HeroAvatar.Hip].position;
            keptChest = a.B[HeroAvatar.Torso] ? a.B[HeroAvatar.Torso].rotation : Quaternion.identity;
            // keptHip + keptFacing is the mark the blade was on; its flat part is the way the
            // strike faces.
            keptFacing = Point(a, sc) - keptHip;
            for (int i = 0; i < 6; i++)
            {
                int b = Bone(sc, i);
                // Missing bones are stored as identity, but Show writes only bones that exist.
                kept[i] = b >= 0 && a.B[b] ? a.B[b].rotation : Quaternion.identity;
            }
            hasKept = true;
        }

        // Puts the kept strike back over the pose the ragdoll follow gave the body. The kept pose
        // is turned about the vertical to face its mark from where the hip is now (at most MaxTwist,
        // MaxTwistLeg for a leg strike), and the blade is drawn ShowShift of the way back to the
        // mark, at most ShowMax scaled by the unit. Each bone (chest and limb bones) then turns
        // from the rotation the follow gave it toward that pose by at most MaxTwist, MaxTwistLeg
        // for leg bones, so the shown strike never strays far from the body the ragdoll shows; a
        // forearm followed 100° off the strike is shown 60° toward it.
        public void Show(HeroAvatar a)
        {
            var sc = Contact;
            if (!hasKept || sc == null || !a || !a.B[HeroAvatar.Hip]) return;
            Transform chest = a.B[HeroAvatar.Torso];
            float limit = IsLeg(sc.End) ? MaxTwistLeg : MaxTwist;
            Vector3 mark = keptHip + keptFacing;
            // Both directions are flat, so only yaw is corrected. now runs from the hip's present
            // position to the kept mark.
            Vector3 was = keptFacing; was.y = 0f;
            Vector3 now = mark - a.B[HeroAvatar.Hip].position; now.y = 0f;
            // Below 5 cm the flat direction is not stable, so the pose is not turned.
            float yaw = was.sqrMagnitude > 0.0025f && now.sqrMagnitude > 0.0025f
                ? Mathf.Clamp(Vector3.SignedAngle(was, now, Vector3.up), -limit, limit) : 0f;
            Quaternion turn = Quaternion.AngleAxis(yaw, Vector3.up);

            // The follow's rotations are saved before the kept pose overwrites them, because they
            // are the base for RotateTowards below.
            Quaternion chestFollowed = chest ? chest.rotation : Quaternion.identity;
            for (int i = 0; i < 6; i++)
            {
                int b = Bone(sc, i);
                if (b >= 0 && a.B[b]) followed[i] = a.B[b].rotation;
            }
            // The strike as kept, turned, parents first.
            if (chest) chest.rotation = turn * keptChest;
            for (int i = 0; i < 6; i++)
            {
                int b = Bone(sc, i);
                if (b >= 0 && a.B[b]) a.B[b].rotation = turn * kept[i];
            }
            if (sc.HasLimb)
            {
                // Draws the blade ShowShift of the way to the mark. For example, a 0.5 gap at
                // scale 1 moves 0.2, under the ShowMax cap of 0.6.
                Vector3 p = Point(a, sc);
                Solve(a, sc.Upper, sc.Mid, sc.End, sc.Local, sc.Hinge,
                    p + Vector3.ClampMagnitude((mark - p) * ShowShift, ShowMax * a.transform.lossyScale.x));
                // The second hand goes back where Bend held it on the weapon.
                if (partner && sc.End2 >= 0 && a.B[sc.End])
                    Solve(a, sc.Upper2, sc.Mid2, sc.End2, Vector3.zero, sc.Hinge2, a.B[sc.End].TransformPoint(partnerLocal));
            }
            // World rotations are set parents first (chest, then Bone order), so each bone ends
            // within its limit of where the follow put it.
            Quaternion chestWanted = chest ? chest.rotation : Quaternion.identity;
            for (int i = 0; i < 6; i++)
            {
                int b = Bone(sc, i);
                if (b >= 0 && a.B[b]) wanted[i] = a.B[b].rotation;
            }
            // The chest is held to MaxTwist even for a leg strike.
            if (chest) chest.rotation = Quaternion.RotateTowards(chestFollowed, chestWanted, MaxTwist);
            for (int i = 0; i < 6; i++)
            {
                int b = Bone(sc, i);
                if (b >= 0 && a.B[b])
                    a.B[b].rotation = Quaternion.RotateTowards(followed[i], wanted[i], IsLeg(b) ? MaxTwistLeg : MaxTwist);
            }
            // Measured after the limits, so ShownMiss is what the twist caps left unreached.
            ShownPoint = Point(a, sc);
            ShownMiss = (mark - ShownPoint).magnitude;
            HasShown = true;
        }

        public Vector3 ShownPoint { get; private set; }
        public bool HasShown { get; private set; }
        /// <summary>
        /// Fires the pending callback once, with the blade's distance to the target's colliders, or
        /// float.MaxValue when the contact, avatar or target is gone.
        /// </summary>
        internal void AfterPose(HeroAvatar a)
        {
            if (!pending) return;
            pending = false;
            var done = onContact;
            onContact = null;
            float dist = Contact != null && a && Target
                ? Body.Distance(Target, Point(a, Contact))
                : float.MaxValue;
            done?.Invoke(dist);
        }

        // Turn and step toward where this strike needs the unit to be.
        void Steer(HeroLook look, HeroAvatar a, StrikeContact sc, Vector3 aim, Vector3 hitAt,
            float tau, float dt)
        {
            Vector3 me = a.transform.position;
            Vector3 toAim = aim - me; toAim.y = 0f;
            Vector3 toHit = hitAt - me; toHit.y = 0f;
            float need = toAim.magnitude, from = toHit.magnitude;
            // Under 5 cm of flat distance the directions are unreliable, so the avatar is left as
            // it is.
            if (need < 0.05f || from < 0.05f) return;
            // Only turn enough.
            float math = Vector3.SignedAngle(toHit, toAim, Vector3.up);
            math = Mathf.Clamp(math, -TurnRate * dt, TurnRate * dt);
            if (Mathf.Abs(math) > 0.01f) look.TurnBy(math);

            float s = a.transform.lossyScale.x;
            // Real seconds until contact, at least one frame, so the gap closes evenly by contact
            // time.
            float left = Mathf.Max(dt, (sc.T - tau) / speed);
            // For example, an aim 1.5 away, a hit 1.2 away, 0.1 s left and dt 0.02 give 0.3 * 0.2
            // = 0.06, under the step cap 3.2 * 0.02 = 0.064. A negative gap backs the avatar off.
            float move = Mathf.Clamp((need - from) * Mathf.Min(1f, dt / left),
                                     -BackSpeed * s * dt, StepSpeed * s * dt);
            if (Mathf.Abs(move) < 0.0001f) return;
            Vector3 p = me + toAim / need * move;
            p.y = HeroLook.FloorAt(p);
            // The step is dropped unless Nav.Clear returns true for it.
            if (!Nav.Clear(me, p, s)) return;
            a.Place(p, look.AvatarYaw);
        }

        void Bend(HeroAvatar a, StrikeContact sc, Vector3 target)
        {
            partner = false;
            // Captured before Solve moves the first hand, so the second hand follows the grip it
            // had.
            if (sc.End2 >= 0 && a.B[sc.End2] && a.B[sc.End])
            {
                partnerLocal = a.B[sc.End].InverseTransformPoint(a.B[sc.End2].position);
                partner = true;
            }
            Solve(a, sc.Upper, sc.Mid, sc.End, sc.Local, sc.Hinge, target);
            if (partner)
                Solve(a, sc.Upper2, sc.Mid2, sc.End2, Vector3.zero, sc.Hinge2,
                    a.B[sc.End].TransformPoint(partnerLocal));
        }

        // Two-bone IK, for any pair of bones moving as one limb.
        public static void Solve(HeroAvatar a, int up, int mid, int end, Vector3 local, Vector3 hinge, Vector3 target)
        {
            // Without a middle bone only the final aiming rotation runs.
            Transform upper = up >= 0 ? a.B[up] : null;
            Transform middle = mid >= 0 ? a.B[mid] : null;
            Transform tip = end >= 0 ? a.B[end] : null;
            if (!upper || !tip) return;
            Vector3 root = upper.position;
            if (middle)
            {
                Vector3 joint = middle.position;
                // l2 runs to the reach point at local, not to the tip bone, so the IK places that
                // point.
                Vector3 reach = tip.TransformPoint(local);
                float l1 = (joint - root).magnitude;
                float l2 = (reach - joint).magnitude;
                if (l1 > 0.0001f && l2 > 0.0001f)
                {
                    // Target distance clamped to what the limb can reach, never fully straight.
                    // For example, l1 = l2 = 0.3 with dist 0.3 gives cos 0.5, so the joint is set
                    // to 60 degrees.
                    float dist = Mathf.Clamp((target - root).magnitude, Mathf.Abs(l1 - l2) + 0.02f * l1, (l1 + l2) * 0.999f);
                    Vector3 toRoot = (root - joint) / l1;
                    Vector3 toTip = (reach - joint) / l2;
                    float now = Vector3.Angle(toRoot, toTip);
                    float bend = Mathf.Max(MinBend,
                        Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - dist * dist) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg);
                    Vector3 axis = Vector3.Cross(toRoot, toTip);
                    // A straight limb has no bend plane, so the hinge axis in the middle bone's
                    // space is used.
                    axis = axis.sqrMagnitude > 0.0001f ? axis.normalized : middle.rotation * hinge;
                    if (Mathf.Abs(bend - now) > 0.01f)
                        middle.rotation = Quaternion.AngleAxis(bend - now, axis) * middle.rotation;
                }
            }
            // After the joint is set, the whole limb swings about the upper bone so the reach
            // point lies on the line to the target.
            Vector3 from = tip.TransformPoint(local) - root;
            Vector3 to = target - root;
            if (from.sqrMagnitude > 1e-06f && to.sqrMagnitude > 1e-06f)
                upper.rotation = Quaternion.FromToRotation(from, to) * upper.rotation;
        }

        public static class Body
        {
            /// <summary>
            /// Per-unit collider cache plus a shared scratch list. Both are static, so Body is not
            /// reentrant.
            /// </summary>
            static readonly Dictionary<Unit, Parts> parts = new Dictionary<Unit, Parts>();
            static readonly List<Collider> buf = new List<Collider>();

            // Membership of the parts. The set changes with what the unit is wearing
            // and holding, so it is looked up again now and then.
            private class Parts
            {
                /// <summary>
                /// core holds the main rig, hip, torso and head colliders. all adds the arms,
                /// hands, legs and feet.
                /// </summary>
                public Collider[] core;
                public Collider[] all;
                /// <summary>
                /// Time.time after which the entry is rebuilt, set 2 s ahead.
                /// </summary>
                public float until;
            }

            static void Add(List<Collider> into, Component part)
            {
                if (!part) return;
                Rigidbody rig = part.GetComponent<Rigidbody>();
                // Enabled, non-trigger colliders under the part. When the part has a Rigidbody,
                // only colliders attached to it count. Duplicates are skipped.
                part.GetComponentsInChildren<Collider>(false, buf);
                foreach (Collider c in buf)
                {
                    if (!c || !c.enabled || c.isTrigger) continue;
                    if (rig && c.attachedRigidbody != rig) continue;
                    if (!into.Contains(c)) into.Add(c);
                }
            }

            static Parts Of(Unit t)
            {
                // An entry is reused only while it is fresh and none of its colliders has been
                // destroyed.
                if (parts.TryGetValue(t, out Parts found) && Time.time < found.until && Fine(found.all))
                    return found;
                // The whole cache is dropped once it passes 64 units, before the new entry is
                // added.
                if (parts.Count > 64) parts.Clear();

                var data = t.data;
                var core = new List<Collider>();
                var all = new List<Collider>();
                Add(core, data.mainRig);
                Add(core, data.hip);
                Add(core, data.torso);
                Add(core, data.head);
                all.AddRange(core);
                foreach (Component limb in new Component[] { data.leftArm, data.rightArm, data.leftHand, data.rightHand,
                                                             data.legLeft, data.legRight, data.footLeft, data.footRight })
                    Add(all, limb);

                var made = new Parts { core = core.ToArray(), all = all.ToArray(), until = Time.time + 2f };
                parts[t] = made;
                return made;
            }

            static bool Fine(Collider[] cs)
            {
                foreach (Collider c in cs)
                    if (!c) return false;
                return true;
            }

            static bool Convex(Collider c)
            {
                // ClosestPoint works only on convex mesh colliders, so callers use bounds for the
                // rest.
                return !(c is MeshCollider mesh) || mesh.convex;
            }

            public static float Distance(Unit t, Vector3 p)
            {
                return Distance(t, p, out _);
            }

            public static float Distance(Unit t, Vector3 p, out Collider on)
            {
                on = null;
                if (!t || !t.data) return float.MaxValue;
                float best = float.MaxValue;
                foreach (Collider c in Of(t).all)
                {
                    if (!c || !c.gameObject.activeInHierarchy) continue;
                    float d = ((Convex(c) ? c.ClosestPoint(p) : c.bounds.ClosestPoint(p)) - p).magnitude;
                    if (d < best)
                    {
                        best = d;
                        on = c;
                    }
                }
                // With no usable collider, the distance falls back to the chest less 0.15, floored
                // at 0.
                if (best == float.MaxValue)
                    best = Mathf.Max(0f, (Combat.Chest(t) - p).magnitude - 0.15f);
                return best;
            }

            /// <summary>
            /// Point on the side of the target's core facing from, at the given height, pulled
            /// Inset into the body and pushed off outward.
            /// </summary>
            public static Vector3 Aim(Unit t, Vector3 from, float height, bool ground = false, float off = 0f)
            {
                var data = t.data;
                float s = NR.Abilities.Slashes.ScaleOf(t);
                Vector3 centre = data.mainRig ? data.mainRig.position : t.transform.position;
                Vector3 away = from - centre;
                away.y = 0f;
                // When from is straight over the centre, the unit's forward is used as the
                // direction.
                Vector3 dir = away.sqrMagnitude > 0.0001f ? away.normalized : Combat.Forward(t);
                if (ground)
                    return Combat.Ground(centre + dir * 0.1f * s + Vector3.up * 0.5f * s) + dir * off;

                Parts body = Of(t);
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (Collider c in body.core)
                {
                    if (!c) continue;
                    Bounds b = c.bounds;
                    lo = Mathf.Min(lo, b.min.y);
                    hi = Mathf.Max(hi, b.max.y);
                }
                if (lo == float.MaxValue)
                {
                    lo = centre.y - 0.2f * s;
                    hi = (data.head ? data.head.position.y : centre.y + 0.7f * s) + 0.2f * s;
                }
                // For example, a core spanning 0 to 1.8 at scale 1 limits height 2.0 to 1.72.
                float y = Mathf.Clamp(height, lo + 0.06f * s, hi - 0.08f * s);
                Vector3 axis = AxisAt(t, y);
                // The surface is found as the nearest core point to a probe 2 scale units out. If
                // no convex collider answers, a point 0.12 out is used.
                Vector3 probe = axis + dir * 2f * s;
                Vector3 hit = axis + dir * 0.12f * s;
                float bestSq = float.MaxValue;
                foreach (Collider c in body.core)
                {
                    if (!c || !Convex(c)) continue;
                    Vector3 q = c.ClosestPoint(probe);
                    float sq = (q - probe).sqrMagnitude;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        hit = q;
                    }
                }
                return hit - dir * Inset + dir * off;
            }

            /// <summary>
            /// Point on the body's hip-chest-head line at height h. Below the hip it is the hip.
            /// When the head is not above the chest, the hip-chest segment is used and InverseLerp
            /// clamps it at the chest.
            /// </summary>
            static Vector3 AxisAt(Unit t, float h)
            {
                var data = t.data;
                Component root;
                if (data.mainRig) root = data.mainRig;
                else root = t.transform;
                Vector3 hip = Centre(root);
                Vector3 chest = data.torso ? Centre(data.torso) : hip + Vector3.up * 0.4f;
                Vector3 head = data.head ? Centre(data.head) : chest + Vector3.up * 0.45f;
                Vector3 p;
                if (h <= hip.y)
                    p = hip;
                else if (h <= chest.y || head.y <= chest.y)
                    p = Vector3.Lerp(hip, chest, Mathf.InverseLerp(hip.y, chest.y, h));
                else
                    p = Vector3.Lerp(chest, head, Mathf.InverseLerp(chest.y, head.y, h));
                p.y = h;
                return p;
            }

            static Vector3 Centre(Component part)
            {
                // Same collider filter as Add. The average of their bounds centres is returned, or
                // the part's position when none qualify.
                Rigidbody rig = part.GetComponent<Rigidbody>();
                part.GetComponentsInChildren<Collider>(false, buf);
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (Collider c in buf)
                {
                    if (!c || !c.enabled || c.isTrigger) continue;
                    if (rig && c.attachedRigidbody != rig) continue;
                    sum += c.bounds.center;
                    n++;
                }
                if (n <= 0) return part.transform.position;
                return sum / n;
            }

            /// <summary>
            /// Vertical extent of the target's core colliders. With none, it falls back to 0.2
            /// below and 0.9 above Combat.Pos, unscaled.
            /// </summary>
            public static void Span(Unit t, out float lo, out float hi)
            {
                lo = float.MaxValue;
                hi = float.MinValue;
                foreach (Collider c in Of(t).core)
                {
                    if (!c) continue;
                    Bounds b = c.bounds;
                    lo = Mathf.Min(lo, b.min.y);
                    hi = Mathf.Max(hi, b.max.y);
                }
                if (lo == float.MaxValue)
                {
                    Vector3 p = Combat.Pos(t);
                    lo = p.y - 0.2f;
                    hi = p.y + 0.9f;
                }
            }
        }
    }
}
