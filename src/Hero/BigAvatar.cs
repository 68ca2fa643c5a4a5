using System;
using NR.Anim;
using NR.Fx;
using UnityEngine;

namespace NR.Hero
{
    /// <summary>A second, giant visual for a hero: a body he rides (the RIDER is a copy of the hero, sat in it).
    /// The body follows the hero's position, turning at its own speed.</summary>
    [DefaultExecutionOrder(1000)]
    public class BigAvatar : MonoBehaviour
    {
        public HeroAvatar Body { get; private set; }
        public HeroAvatar Rider { get; private set; }
        public HeroLook Owner { get; private set; }
        /// <summary>Bone index the rider sits on; -1 = the body itself.</summary>
        public int SeatBone = -1;
        /// <summary>Offset from the seat bone (or from the body itself), in the body's model space. Set per mount.</summary>
        public Vector3 Seat;
        public string IdleClip;
        public string WalkClip;
        public string RiderClip;
        /// <summary>Turning speed: a body this size does not turn with the aim.</summary>
        public float TurnSpeed = 140f;

        public float Scale => Body ? Body.Scale : 1f;
        public bool Acting => action != null;
        public float Yaw => yaw;

        private AnimClip action;
        private Action onEnd;
        private Vector3 lastPos;
        private float speed;
        private float yaw;
        private float grow = 1f, growTarget = 1f, growRate = 1f;   // body scale 0..1, eased like the hero's
        private Action onShrunk;
        private bool hideOwner = true;
        public event Action<AnimClip, AnimClip.Event> OnEvent;

        // ---------------------------------------------------------------------------------------------
        public static BigAvatar Make(HeroLook owner, HeroModel.Pack pack, string idle, string walk,
            Vector3 seat, string riderClip, int seatBone = -1)
        {
            if (!owner || pack == null) return null;
            HeroAvatar body = HeroAvatar.Create(pack, false, null);
            if (!body) return null;
            body.name = "JJK_BigAvatar_" + pack.Key;
            BigAvatar mine = body.gameObject.AddComponent<BigAvatar>();
            mine.Body = body;
            mine.Owner = owner;
            mine.IdleClip = idle;
            mine.WalkClip = walk;
            mine.Seat = seat;
            mine.RiderClip = riderClip;
            mine.SeatBone = seatBone;
            body.Player.OnEvent += (c, e) => { mine.OnEvent?.Invoke(c, e); };
            AnimClip k = AnimClip.Get(idle);
            if (k != null) body.Player.Play(k, 0f);
            mine.yaw = owner.AvatarYaw;
            mine.lastPos = owner.Avatar ? owner.Avatar.transform.position : owner.transform.position;
            body.Place(mine.lastPos, mine.yaw);
            mine.MakeRider();
            return mine;
        }

        // ---------------------------------------------------------------------------------------------
        private void MakeRider()
        {
            HeroAvatar ha = Owner && Owner.Avatar ? Owner.Avatar : null;
            if (!ha || ha.Pack == null) return;
            Rider = HeroAvatar.Create(ha.Pack, ha.Cyber, null);
            if (!Rider) return;
            Rider.name = "JJK_BigAvatar_rider";
            AnimClip k = RiderClip != null ? AnimClip.Get(RiderClip) : null;
            if (k != null) Rider.Player.Play(k, 0f);     // sat in it: his own pose
        }

        /// <summary>Acts from the body's own animation list (sits, pulls, stands). onEnd on its end,
        /// then the body goes back to idle/walk. Returns false if the clip isn't there.</summary>
        public bool Act(string clip, float speed = 1f, Action onEnd = null, float crossfade = 0.15f)
        {
            AnimClip k = AnimClip.Get(clip);
            if (k == null || !Body) { if (onEnd != null) onEnd(); return false; }
            action = k;
            this.onEnd = onEnd;
            Body.Player.Play(k, crossfade, speed);
            return true;
        }

        public void StopAct()
        {
            action = null;
            onEnd = null;
        }

        public void RiderAct(string clip, float crossfade = 0.15f)
        {
            AnimClip k = AnimClip.Get(clip);
            if (Rider && k != null) Rider.Player.Play(k, crossfade);
        }

        public Vector3 SeatPoint
        {
            get
            {
                // SeatBone outside 0..15 or a missing bone falls back to Seat in the body's own
                // space.
                if (!Body || SeatBone < 0 || SeatBone >= 16 || !Body.B[SeatBone]) return Point(Seat);
                return Body.B[SeatBone].TransformPoint(Seat);
            }
        }
        /// <summary>A point given in the body-clip's own space.</summary>
        public Vector3 Point(Vector3 local)
        {
            if (!Body) return transform.position;
            return Body.transform.TransformPoint(local);
        }
        public Vector3 Bone(int i)
        {
            if (!Body || !Body.B[i]) return transform.position;
            return Body.B[i].position;
        }

        /// <summary>The body's own forward (the yaw it turns with), for placing things ahead of its mouth at cast.</summary>
        public Vector3 Forward => Quaternion.Euler(0, yaw, 0) * Vector3.forward;
        /// <summary>A point at an animation event (the mouth or a hand of the body clip), or the fallback.</summary>
        public Vector3 EventPoint(string clip, string ev, Vector3 fallbackLocal)
        {
            AnimClip k = AnimClip.Get(clip);
            if (k != null) foreach (AnimClip.Event e in k.Events) if (e.name == ev && e.hasAt) return Point(e.at);
            return Point(fallbackLocal);
        }

        public void GrowIn(float seconds)
        {
            // Growth starts at 0.15 rather than zero, so the body appears at once and grows to
            // full size.
            grow = 0.15f; growTarget = 1f; growRate = 1f / Mathf.Max(0.05f, seconds);
        }
        public void Fade(float seconds, Action done = null)
        {
            // A zero or negative time still fades over at least 0.05 s.
            growTarget = 0f; growRate = 1f / Mathf.Max(0.05f, seconds); onShrunk = done;
        }

        public void HideOwner(bool on)
        {
            hideOwner = on;
            if (!on && Owner && Owner.Avatar) Owner.Avatar.Show(true);
            // The rider follows the same flag: while the owner is shown there is no second copy.
            if (Rider) Rider.Show(on);       // the rider IS him: once he must show, no second copy
        }

        // ---------------------------------------------------------------------------------------------
        private void LateUpdate()
        {
            if (!Body) { Destroy(this); return; }
            // Fading is requested every frame while the owner is gone, which also replaces
            // onShrunk with no callback.
            if (!Owner || !Owner.Avatar || !Owner.Unit || Owner.Dying) Fade(0.6f);   // he left, or died
            float dt = Time.deltaTime;
            HeroAvatar ha = Owner && Owner.Avatar ? Owner.Avatar : null;
            Vector3 wp = ha ? ha.transform.position : transform.position;
            // dt is floored at 1e-4 to avoid dividing by zero on a paused frame.
            Vector3 v = (wp - lastPos) / Mathf.Max(1e-4f, dt);
            v.y = 0;
            lastPos = wp;
            speed = Mathf.Lerp(speed, v.magnitude, 1f - Mathf.Exp(-6f * dt));
            if (Owner) yaw = Mathf.MoveTowardsAngle(yaw, Owner.AvatarYaw, TurnSpeed * dt);
            Body.Place(wp, yaw);
            grow = Mathf.MoveTowards(grow, growTarget, growRate * dt);
            // Smoothstep of grow; at grow 0.5 the scale is 0.5, at 0.25 it is about 0.16.
            float g = grow * grow * (3f - 2f * grow);     // ease in and out
            // Scale is kept above 0.001 so the transform never becomes singular.
            transform.localScale = Vector3.one * Body.Scale * Mathf.Max(1e-3f, g);
            if (growTarget <= 0f && grow <= 0f)
            {
                // The callback is taken and cleared before destroying, so it runs once even if it
                // starts another fade.
                Action e = onShrunk; onShrunk = null;
                HideOwner(false);
                if (Rider) Destroy(Rider.gameObject);
                Destroy(Body.gameObject);
                e?.Invoke();
                return;
            }
            // Only ends the action if its clip is still the one playing and has finished.
            if (action != null && Body.Player.Current == action && Body.Player.Finished)
            {
                Action e = onEnd; action = null; onEnd = null;
                e?.Invoke();
            }
            if (action == null)
            {
                AnimClip k = AnimClip.Get(speed > 0.6f && WalkClip != null ? WalkClip : IdleClip);
                if (k != null && Body.Player.Current != k)
                    Body.Player.Play(k, 0.3f);
                if (k != null && k.Loop && k.Speed > 0f && speed > 0.6f)
                    Body.Player.Speed = Mathf.Clamp(speed / (k.Speed * Body.Scale), 0.5f, 1.6f);
                else
                    Body.Player.Speed = 1f;
            }
            Body.Player.Tick(dt);
            // Level of detail uses distance divided by half the body scale (at least 1), so a
            // giant body keeps detail further away.
            Body.Lod(CamUtil.Main
                ? (CamUtil.Main.transform.position - Body.transform.position).magnitude / Mathf.Max(1f, Body.Scale * 0.5f)
                : 10f);
            if (Rider)
            {
                // The rider is moved so his chest lands on the seat point.
                Rider.Place(Rider.transform.position + (SeatPoint - Rider.ChestPos), yaw);
                Rider.transform.localScale = Vector3.one * Rider.Scale;
                Rider.Player.Tick(dt);
                // The rider and the real avatar swap at grow 0.35, so exactly one of them is
                // visible.
                Rider.Show(hideOwner && grow > 0.35f);
            }
            if (hideOwner && ha)
                ha.Show(grow <= 0.35f);
        }

        private void OnDestroy()
        {
            if (Rider) Destroy(Rider.gameObject);
            // Whatever ends this component, the owner is shown again.
            if (Owner && Owner.Avatar) Owner.Avatar.Show(true);
        }
    }
}
