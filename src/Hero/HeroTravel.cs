/*
 * Moves the hero across a large gap to its target as one locked action. Each frame, Update checks
 * that the ability is usable and ready, that the look has a travel mode and that the target is far
 * enough away; it then takes the lock and starts Do. Do brackets one mode coroutine between Begin
 * and Finish. Fly falls back to Run when its clips are missing, and Swaps falls back to Run when
 * no teleport succeeds. swapReady, written by Swaps and read by Update and Do, enforces the rest
 * between bursts, and flying, set by Fly and cleared by Do, is reported through Cinematic.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;

namespace NR.Hero
{
    // A gap-close from across the arena: RUN, SWAP (teleport toward the
    // target several times in a row), or FLY (takeoff, arc flight over the
    // battlefield, landing).
    public class HeroTravel : HeroAbility
    {
        /// <summary>
        /// Static, so the value is shared by every instance. Update multiplies it by A.Scale, so a
        /// hero at scale 2 only travels toward targets at least 18 units away.
        /// </summary>
        public static float From = 9f;       // world units
        /// <summary>
        /// Scaled by A.Scale wherever it is used. Fly tries landing margins from this value up to 3
        /// more.
        /// </summary>
        public static float StopAt = 3.1f;   // model-relative stopping distance
        /// <summary>
        /// Example of the cap on the swap distance: at scale 1 with a 20-unit gap, want is min(10,
        /// 20 - 2.17) = 10; with an 8-unit gap it is min(10, 5.83) = 5.83.
        /// </summary>
        public static float SwapRange = 10f; // teleports land toward the target
        public static float SwapRest = 5f;   // seconds resting between bursts of swaps
        public static int SwapsInRow = 3;

        /// <summary>
        /// Time before which a new swap burst may not start. It starts at 0, so the first burst is
        /// allowed at once.
        /// </summary>
        float swapReady;
        /// <summary>
        /// Set only inside Fly once a real flight begins, and cleared in Do after the mode
        /// finishes.
        /// </summary>
        bool flying;

        protected override bool AnyPhase { get { return true; } }
        protected override float InitialCooldown { get { return 0.6f; } }
        protected override bool DodgeableStrikes { get { return false; } }
        public override bool Cinematic { get { return flying; } }

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || !A || Plain) return;
            TravelMode mode = look.Travel;
            if (mode == TravelMode.None) return;
            // While swaps are resting, Swap mode continues only if the look allows running; Do
            // then takes the Run branch because Now is still below swapReady.
            if (mode == TravelMode.Swap && Now < swapReady && !look.CanRunWhileSwapRests)
                return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // Horizontal distance only; targets closer than From times scale never start a travel.
            if (Combat.Flat(Combat.Pos(t) - A.transform.position) < From * A.Scale) return;
            // The lock is taken before the cooldown is claimed, so a failed lock leaves
            // cooldownLeft untouched.
            if (!TryLock()) return;
            cooldownLeft = 0.3f; // claim: no re-entry while one is running
            StartCoroutine(Do(t, mode));
        }

        IEnumerator Do(Unit t, TravelMode mode)
        {
            Begin();
            // Swap mode with the rest expired runs Swaps. Swap mode during the rest, and any mode
            // other than Fly, runs Run; None never gets here because Update filters it out.
            if (mode == TravelMode.Swap && Now >= swapReady)
                yield return Swaps(t);
            else if (mode == TravelMode.Fly)
                yield return Fly(t);
            else
                yield return Run(t);
            // Cleared before Finish, so Cinematic is false again by the time the ability releases.
            flying = false;
            Finish();
        }

        // Meet-up run: toward the target, stops at attack range.
        IEnumerator Run(Unit t)
        {
            if (!A || !Combat.Alive(t)) yield break;
            float s = A.Scale;
            float speed = look.RunSpeed * s;
            float stand = StopAt * s;
            string run = look.RunClip;
            AnimClip c = AnimClip.Get(run);
            // Matches the run clip's playback rate to the movement speed. For example, speed 6
            // with clip speed 4 at local scale 1 gives 1.5. A missing clip or non-positive clip
            // speed falls back to 1.25, and the result is clamped to 0.6–2.2 below.
            float rs = c != null && c.Speed > 0f ? speed / (c.Speed * A.transform.localScale.x) : 1.25f;
            look.Act(run, Mathf.Clamp(rs, 0.6f, 2.2f), null, 0.12f);
            float t0 = Now;
            float replan = 0f;
            float v = 0f;
            List<Vector3> route = null;
            // The run is capped at 2.2 seconds. It also ends if the target dies or A is destroyed.
            while (Combat.Alive(t) && A && Now - t0 < 2.2f)
            {
                Vector3 from = A.transform.position;
                Vector3 toT = Combat.Pos(t) - from;
                toT.y = 0f;
                float dist = toT.magnitude;
                if (dist <= stand) break;
                // route and replan persist across frames and are passed by ref, so Heading can
                // update them between calls.
                Vector3 aim = Heading(from, Combat.Ground(Combat.Pos(t) + Vector3.up), ref route, ref replan);
                Vector3 go = aim - from; go.y = 0f;
                // Falls back to a straight line at the target when the heading point is
                // practically on top of the hero.
                if (go.sqrMagnitude < 0.0001f) go = toT;
                // Accelerates from rest at six times the top speed per second, reaching full speed
                // after about 1/6 second.
                v = Mathf.MoveTowards(v, speed, speed * 6f * Dt);
                // The step is clamped to the remaining distance beyond the stopping distance, so
                // the hero never overshoots it.
                float step = Mathf.Min(v * Dt, dist - stand);
                Vector3 np = Combat.Ground(from + go.normalized * step + Vector3.up * 0.05f);
                // A blocked step ends the run where it stands rather than sliding around the
                // obstacle.
                if (!Nav.Clear(from, np, s)) break;
                // Turns toward the movement direction at up to 720 degrees per second.
                look.AvatarYaw = Mathf.MoveTowardsAngle(look.AvatarYaw, Mathf.Atan2(go.x, go.z) * Mathf.Rad2Deg, 720f * Dt);
                A.Place(np, look.AvatarYaw);
                yield return null;
            }
            // Runs after every exit from the loop: unstick, face a living target and stop the run
            // clip.
            if (A) Unstick();
            if (A && Combat.Alive(t)) Face(Combat.Pos(t));
            look.StopAct();
        }

        IEnumerator Fly(Unit t)
        {
            string[] fc = look.FlyClips;
            // Needs three clips, used in order as takeoff, flight and landing; otherwise it simply
            // runs.
            if (fc == null || fc.Length < 3) { yield return Run(t); yield break; }
            float s = A.Scale;
            Vector3 start = A.transform.position;
            Vector3 toT = Combat.Pos(t) - start;
            toT.y = 0f;
            float gap = toT.magnitude;
            // The floor of 0.01 keeps the division finite when the target is directly above or
            // below.
            Vector3 dir = toT / Mathf.Max(0.01f, gap);
            // Landing point: as close to the target as still reasonable, on
            // free ground.
            Vector3 end = start;
            // Tries four margins (3.1, 4.1, 5.1 and 6.1 times s) and stays at least 1.5 units from
            // the start. For example, a 20-unit gap at scale 1 first tests a point 16.9 units out.
            // If none is free, end stays at start and the next check exits.
            for (float m = StopAt; m <= StopAt + 3f; m += 1f)
            {
                Vector3 cand = Combat.Ground(start + dir * Mathf.Max(1.5f, gap - m * s) + Vector3.up * 8f);
                if (Nav.Free(cand, s)) { end = cand; break; }
            }
            // Skips the flight when the landing point is within 2 units; flying is still false at
            // that point.
            if ((end - start).sqrMagnitude < 4f) yield break; // already practically there: no ceremony
            flying = true;
            Face(end);
            look.Act(fc[0], 1.3f, null, 0.06f);
            yield return Wait(0.17f);
            if (!A) yield break;
            float dist = Combat.Flat(end - start);
            // Flight time at 16 units per second, scaled, clamped to 0.45–2 s; for example, a
            // 16.9-unit flight at scale 1 lasts about 1.06 s.
            float T = Mathf.Clamp(dist / (16f * s), 0.45f, 2f);
            look.OnTakeoff(start, T);
            look.Act(fc[1], 1f, null, 0.12f);
            // Apex: tall enough to clear everything along the way and to feel
            // like "flying", not walking.
            float apex = Mathf.Max(start.y, end.y) + Mathf.Clamp(1.2f + dist * 0.05f, 1.4f, 3.5f) * s;
            // Samples 7 interior points along the path, probing the ground from 10 above the
            // current apex, and raises the apex to keep 1.6 times s clearance over each point.
            for (int i = 1; i < 8; i++)
            {
                Vector3 p = Vector3.Lerp(start, end, i / 8f);
                apex = Mathf.Max(apex, Combat.Ground(new Vector3(p.x, apex + 10f, p.z)).y + 1.6f * s);
            }
            // mid is the control point of a quadratic Bezier, so the curve peaks below it. With
            // start and end at height 0 and an apex of 3, the hero reaches only 1.5 at the halfway
            // point.
            Vector3 mid = (start + end) * 0.5f; mid.y = apex;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            float t0 = Now;
            bool landing = false;
            while (A && Now - t0 < T)
            {
                float u = (Now - t0) / T;
                // The landing clip starts 0.16 s before touchdown, so it plays as the hero
                // descends.
                if (!landing && T - (Now - t0) <= 0.16f)
                {
                    landing = true;
                    look.Act(fc[2], 1.3f, null, 0.06f);
                }
                // Smoothstep easing, slow at takeoff and landing; for example, 0.25 becomes 0.156.
                u = u * u * (3f - 2f * u);
                // Quadratic arc: rises to the apex, then comes down.
                Vector3 p = (1f - u) * (1f - u) * start + 2f * u * (1f - u) * mid + u * u * end;
                look.AvatarYaw = yaw;
                A.Place(p, yaw);
                yield return null;
            }
            if (!A) yield break;
            // Snaps to the exact landing point, since the last frame inside the loop stops short
            // of u = 1.
            A.Place(end, yaw);
            // Covers frames that skipped past the final 0.16 s window without triggering the
            // landing clip.
            if (!landing) look.Act(fc[2], 1.3f, null, 0.05f);
            // Waits at most 0.25 s for the landing clip to finish.
            float tl = Now;
            while (A && look.Acting && Now - tl < 0.25f) yield return null;
            // flying stays true until Finish(), so nothing else plays over the descent.
        }

        // Teleport toward the target a few times in a row, with a short pause
        // between each swap.
        IEnumerator Swaps(Unit t)
        {
            float s = A.Scale;
            int done = 0;
            while (done < SwapsInRow && Combat.Alive(t) && A)
            {
                Vector3 from = A.transform.position;
                Vector3 tp = Combat.Pos(t);
                Vector3 dir = tp - from; dir.y = 0f;
                float gap = dir.magnitude;
                // Stops swapping once within the stopping distance plus 0.6.
                if (gap <= StopAt * s + 0.6f) break;
                dir /= gap;
                float want = Mathf.Min(SwapRange * Mathf.Max(1f, s), gap - StopAt * s * 0.7f);
                Vector3 np = from;
                bool ok = false;
                // Shortens the jump by 1 unit per try, for up to four tries and never below 1
                // unit. A spot is rejected if it is not free or differs in height by 4 times s or
                // more.
                for (float m = 0f; m <= 3f; m += 1f)
                {
                    Vector3 cand = Combat.Ground(from + dir * Mathf.Max(1f, want - m) + Vector3.up * 6f);
                    if (Nav.Free(cand, s) && Mathf.Abs(cand.y - from.y) < 4f * s) { np = cand; ok = true; break; }
                }
                // With no usable spot the burst ends early, keeping any swaps already made.
                if (!ok) break;
                look.Emote("focus", 0.6f);
                look.SwapTo(np, tp - np);
                done++;
                yield return Wait(0.18f);
            }
            // With zero swaps the hero runs instead, and swapReady is not touched, so the next
            // travel can try swapping again at once.
            if (done == 0) { yield return Run(t); yield break; }
            // The rest starts even when the burst was cut short by distance or blocked ground.
            swapReady = Now + SwapRest;
            if (!A || !Combat.Alive(t)) yield break;
            Face(Combat.Pos(t));
            string arrive = look.SwapArriveClip;
            // The arrival clip is optional; without it the burst ends right after facing the
            // target.
            if (arrive != null && AnimClip.Has(arrive))
            {
                look.Act(arrive, 1.4f, null, 0f);
                yield return Wait(0.24f);
            }
        }
    }
}
