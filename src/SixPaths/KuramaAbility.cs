using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR.Anim;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>Base for the moves the avatar makes while he rides it.</summary>
    public abstract class KuramaAbility : SnAbility
    {
        /// <summary>
        /// Saved turn speed; -1 means nothing is saved, so Settle leaves the avatar's speed alone.
        /// </summary>
        private float turnSpeed = -1f;

        protected override bool ForAlt => true;

        /// <summary>
        /// The rider needs a live avatar body and must be riding; a plain rival only needs the
        /// avatar content loaded.
        /// </summary>
        protected bool AvatarReady =>
            (K && K.Body && SL && SL.Riding && !look.Dying) || (Plain && SnContent.Kurama != null && !look.Dying);

        /// <summary>A plain rival raises the avatar first, waiting for it if it was not up yet.</summary>
        protected IEnumerator PlainKurama()
        {
            if (!Plain) yield break;
            bool had = K;
            // Waits 0.6 s only when the avatar was newly raised, not when it was already up.
            if (SnPlain.Kurama(PL, 0.6f, true) && !had) yield return Wait(0.6f);
        }

        protected float KScale => K ? K.Scale : 5.5f;

        /// <summary>How far ahead the clip strikes, in the avatar's scale.</summary>
        protected float KReach(string clip, float fallback = 0.65f)
        {
            var strike = AnimClip.Get(clip)?.Strike;
            // The strike's forward distance, at least 0.3, in avatar units, times its scale.
            // Example: 0.65 × 5.5 = 3.575.
            return (strike.HasValue && strike.Value.hasAt ? Mathf.Max(0.3f, strike.Value.at.z) : fallback) * KScale;
        }

        /// <summary>The world point of the n-th event of that name in the clip, if it has one.</summary>
        protected bool KEvent(string clip, string name, int n, out Vector3 at)
        {
            at = default(Vector3);
            AnimClip a = AnimClip.Get(clip);
            BigAvatar b = K;
            if (a == null || !b) return false;
            int seen = 0;
            foreach (AnimClip.Event e in a.Events)
            {
                if (e.name != name) continue;
                // n counts from zero among events of that name.
                if (seen++ < n) continue;
                // The n-th event without a position reports no point; a later one is not tried.
                if (!e.hasAt) return false;
                at = b.Point(e.at);
                return true;
            }
            return false;
        }

        protected IEnumerator Turn(Vector3 p, float max = 0.5f)
        {
            Face(p);
            BigAvatar k = K;
            if (!k) yield break;
            // Saves the original speed only once, so nested turns don't save 320 as the original.
            if (turnSpeed < 0f) turnSpeed = k.TurnSpeed;
            k.TurnSpeed = 320f;
            float t0 = Now;
            // Stops within 18 degrees of the rider's facing, or after max seconds.
            while (k && Now - t0 < max && Mathf.Abs(Mathf.DeltaAngle(k.Yaw, look.AvatarYaw)) > 18f)
                yield return null;
        }

        protected void Settle()
        {
            BigAvatar b = K;
            if (!b) return;
            if (turnSpeed > 0f)
            {
                b.TurnSpeed = turnSpeed;
                turnSpeed = -1f;
            }
            if (Plain) SnPlain.Keep(PL, b, 5f);
        }

        /// <summary>The rider's cast, timed so its own cast mark lands on the avatar's event.</summary>
        protected void Command(float eventTime)
        {
            string clip = Clip("sn_avatar_cast");
            if (!AnimClip.Has(clip)) return;
            // Starts the rider's cast early so its cast mark meets the avatar's event; never
            // before now.
            RiderCast(Mathf.Max(0f, eventTime - MoveAbility.EventTime(clip, "cast", 0.33f)), clip);
        }

        /// <summary>Live enemies in the cone ahead of the avatar, plus any around the extra point.</summary>
        protected List<Unit> InFront(float range, float cone, Vector3 also, float alsoRadius)
        {
            BigAvatar b = K;
            Vector3 o = b ? b.transform.position : Center;
            Vector3 f = b ? b.Forward : Fwd;
            var list = new List<Unit>();
            // One extra metre so the range edge is not missed.
            foreach (Unit u in Combat.EnemiesIn(unit, o, range + 1f))
            {
                if (!Combat.Alive(u)) continue;
                Vector3 d = Combat.Pos(u) - o; d.y = 0f;
                // Enemies within 2.5 m are hit whatever their angle.
                if (d.magnitude < 2.5f || Vector3.Angle(f, d) < cone * 0.5f) list.Add(u);
            }
            foreach (Unit u in Combat.EnemiesIn(unit, also, alsoRadius))
                if (Combat.Alive(u) && !list.Contains(u)) list.Add(u);
            return list;
        }

        protected override void OnDisable()
        {
            Settle();
            base.OnDisable();
        }

        protected override void AfterCut()
        {
            Settle();
        }
    }
}
