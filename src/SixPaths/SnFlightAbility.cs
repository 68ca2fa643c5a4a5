using System.Collections;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.SixPaths;
using UnityEngine;

namespace NR.SixPaths
{
    // Flight hop: arcs up onto higher ground, over a wall, or occasionally repositions,
    // landing a few meters short of the foe.
    public class SnFlightAbility : SnAbility
    {
        protected override float InitialCooldown => Random.Range(3f, 6f);
        protected override bool DodgeableStrikes => false;                  // unblockable
        public override bool Cinematic => true;

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || !A || IsClone) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            var p = A.transform.position; var tp = Combat.Pos(t);
            float d = Combat.Flat(tp - p);
            bool up = Combat.Ground(tp + Vector3.up).y - p.y > 1.3f && d < 24f;
            // Per-frame chance scaled by deltaTime, about 0.45 hops per second while in range.
            bool dash = d > 12f && d < 32f && Random.value < Time.deltaTime * .45f;     // occasional repositioning hop
            // Only walls under 9 body scales above his feet count as vaultable.
            bool vault = d > 3f && d < 20f && Nav.WallBetween(p, tp, out float wall) && wall - p.y < 9f * A.Scale;  // wall ahead → hop it
            if (!up && !dash && !vault && !Forced) return;
            if (!TryLock()) return;
            Forced = false; cooldownLeft = Random.Range(6f, 9f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Vector3 p = A.transform.position;
            Vector3 to = Combat.Pos(t) - p; to.y = 0;
            float d = to.magnitude;
            Vector3 dir = to / Mathf.Max(.01f, d);
            Vector3 dest = p;
            // Tries landing spots 3, 4, 5 and 6 scales short of the foe, never closer than 1.5m to
            // the start, and keeps the first free one.
            for (float off = 3f; off <= 6f; off++)
            {
                Vector3 sp = Combat.Ground(p + dir * Mathf.Max(1.5f, d - off * A.Scale) + Vector3.up * 8);
                if (Nav.Free(sp, A.Scale)) { dest = sp; break; }
            }
            // If no free spot is found, dest stays at the start, so there is no flight and the
            // lock is simply released.
            bool move = (dest - p).sqrMagnitude > 1f;
            if (move) { look.Emote("determined", 1.5f); yield return Fly(dest); }
            Finish();
        }

        /// <summary>The flight: take off, arc over the terrain on an eased curve, land at the end.</summary>
        IEnumerator Fly(Vector3 end)
        {
            Vector3 start = A.transform.position;
            float s = A.Scale;
            Face(end);
            // clips: pop up, hold the flight pose, settle back down. The trail rides him as a child.
            string up = Clip("sn_takeoff", "md_takeoff", "nr_jump_up");
            look.Act(up, 1.2f);
            // Divided by 1.2 because the takeoff clip plays at rate 1.2.
            yield return Wait(MoveAbility.EventTime(up, "takeoff", .22f) / 1.2f);
            if (!A) yield break;
            SnFx.LiftOff(start);
            HeroSfx.Pick(start, 0.8f, "md_lift_off");
            look.Act(Clip("sn_fly", "md_fly", "nr_jump_air"), 1f, crossfade: 0.15f);     // holds until the arc is done
            SnFx.FlightTrail(A.transform, 1.5f);
            Vector3 d = end - start; d.y = 0;
            float gap = d.magnitude;
            // rise enough to clear the terrain along the way (sampled)
            float top = Mathf.Max(start.y, end.y) + Mathf.Clamp(1.6f + gap * .08f, 2f, 5f) * s;
            for (int i = 1; i < 8; i++)
            {
                Vector3 q = Vector3.Lerp(start, end, i / 8f);
                // Probe from 10m above the peak so the ground query starts above any terrain the
                // arc could meet.
                float g = Combat.Ground(new Vector3(q.x, top + 10, q.z)).y;
                top = Mathf.Max(top, g + 1.6f * s);
            }
            Vector3 mid = (start + end) * .5f; mid.y = top;
            // sn_land, timed to end on touchdown
            string land = Clip("sn_land", "md_land", "nr_jump_land");
            float landAt = MoveAbility.EventTime(land, "land", .15f) / 1.2f;   // at rate 1.2 — real seconds till touchdown
            // Example: 12m gives 0.8s; short hops take at least 0.5s and long ones at most 1.8s.
            float T = Mathf.Clamp(gap / 15f, .5f, 1.8f);                        // ~15 m/s cruise
            float t0 = Now; bool landing = false;
            // whoosh mid-cruise on longer flights
            if (T > 1.1f) SoundIn(T * .5f - .55f, () => A ? A.ChestPos : end, 1f, "sn_fly_whoosh");
            while (A && Now - t0 < T)
            {
                float u = (Now - t0) / T;
                if (!landing && (T - (Now - t0)) <= landAt)                    // put the feet down with touchdown
                { landing = true; look.Act(land, 1.2f); }
                // The eased u drives a quadratic Bezier through mid, so mid is a control point and
                // the real apex sits below top.
                u = u * u * (3f - 2f * u);   // smoothstep at both ends of the arc
                var pos = (1f - u) * (1f - u) * start + 2f * u * (1f - u) * mid + u * u * end;
                A.Place(pos, look.AvatarYaw);
                yield return null;
            }
            if (!A) yield break;
            A.Place(end, look.AvatarYaw);
            FxLib.Spawn("dust_ring", end, 0.7f);
            HeroSfx.Pick(end, 0.6f, "nr_body_land");
            if (!landing) look.Act(land, 1.2f, crossfade: 0.05f);            // the move ran out first — still plant
            float e0 = Now;
            while (A && look.Acting && Now - e0 < 0.3f) yield return null;     // hold the lockout on the touchdown itself
        }
    }
}
