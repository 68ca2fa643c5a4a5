using UnityEngine;
using Landfall.TABS;
using NR.Fx;

namespace NR
{
    /// <summary>Gives a thrown character real weight: when its root slams into the ground it comes to a hard stop, a shockwave
    /// rolls out through the terrain and the body takes slam damage in proportion to the speed it came in at.</summary>
    public class ImpactWatcher : MonoBehaviour
    {
        /// <summary>
        /// Impacts count only from 10 m/s, and speeds over 90 are treated as 90.
        /// </summary>
        const float MinSpeed = 10, MaxSpeed = 90;
        Unit unit;
        Unit by;
        float until;
        float cooldown;
        Vector3 prevVel;
        Vector3 prevPos;
        int impacts;

        public void Arm(Unit attacker, float impactScale)
        {
            by = attacker;
            scale = impactScale;
            // Watches 4.5 s after a throw; a short cooldown ignores the launch itself.
            until = Time.time + 4.5f;
            impacts = 0;
            cooldown = .12f;
            enabled = true;
        }

        float scale = 1;

        void Awake() => unit = GetComponent<Unit>();

        void FixedUpdate()
        {
            if (!unit || !unit.data || !unit.data.mainRig || Time.time > until) { enabled = false; return; }
            var rb = unit.data.mainRig;
            var vel = rb.velocity;
            var pos = rb.position;
            cooldown -= Time.fixedDeltaTime;
            float prev = prevVel.magnitude;
            // A speed over 270 or NaN is taken as a physics glitch, not a throw; only the history
            // updates.
            if (prev > 270f || float.IsNaN(prev)) { prevVel = vel; prevPos = pos; return; }
            prev = Mathf.Min(prev, MaxSpeed);
            // A genuine touchdown: still headed somewhere a moment ago, now almost stopped.
            if (cooldown <= 0 && prev > MinSpeed && vel.magnitude < prev * .55f)
            {
                var dir = prevVel / prev;
                bool hit; Vector3 point, normal;
                // Casts backward-started along the incoming path to find the surface struck, walls
                // included.
                if (Combat.StaticCast(prevPos - dir * .6f, dir, 2.4f, out var h, .3f))
                { point = h.point; normal = h.normal; hit = true; }
                else
                { point = Combat.Ground(pos, out normal); hit = pos.y - point.y < 1.5f && prevVel.y < -4f; }
                if (hit)
                {
                    impacts++;
                    // Crater size, e.g. 30 m/s at scale 1: (30-6)*0.13 = 3.12, kept within 0.8 to
                    // 4.2.
                    float amt = Mathf.Clamp((prev - 6f) * .13f * scale, .8f, 4.2f);
                    Craters.Impact(point, normal, amt, prev, dir);
                    // Slam damage at 30 m/s and scale 1: (30-10+4)*14 = 336, pushed into the
                    // surface.
                    if (Combat.Alive(unit)) Combat.Damage(unit, (prev - MinSpeed + 4f) * 14f * scale, -normal, by);
                    cooldown = .3f;
                    // After three slams the watch ends on the next step.
                    if (impacts >= 3) until = 0f;
                }
            }
            prevVel = vel; prevPos = pos;
        }
    }
}
