using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    // Long-range flight dash: with a foe 7-30m away and in sight (or when forced),
    // boosts up, flies straight at it, sweeping strays aside, and punches it.
    public class SnFlightDashAbility : SnAbility
    {
        public override bool Cinematic => true;
        protected override bool DodgeableStrikes => false;                 // unblockable
        protected override float InitialCooldown => Random.Range(4f, 7f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || IsClone) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            // Out of the 7-30m band or out of sight, only a forced use still fires; Forced is
            // cleared once the lock is taken.
            if (d < 7f || d > 30f || !HeroAbility.Sight(A.ChestPos, t)) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false; cooldownLeft = Random.Range(9f, 13f); StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            float s = A.Scale;
            // Untouchable for 2.6s from launch, covering the 0.3-0.6s windup plus up to 1.6s of
            // flight.
            MoveKit.Untouchable[unit] = Time.time + 2.6f;
            Face(Combat.Pos(t));
            look.Emote("shout", 2f);
            if (SL) SL.Glow(3);
            Vector3 start = A.transform.position;
            // sn_dash_punch: launch, drive, punch. Player.Speed scrubs the lunge so the
            // fist lands on "hit" while he covers the remaining gap to the foe; without the clip a
            // plain flight loop carries him there.
            var clip = AnimClip.Get("sn_dash_punch");
            float breakAt = EventTime("sn_dash_punch", "takeoff", 0.27f);
            float hitAt = EventTime("sn_dash_punch", "hit", 0.47f);
            float reach = clip != null ? Reach("sn_dash_punch") : 1.2f * s;
            if (clip != null) A.Player.Play(clip, 0.06f, 1f, true);
            else look.Act(Clip("md_takeoff", "nr_jump_up"));               // boosts up first
            FxLib.Spawn("dust_ring", start, 1.2f);
            HeroSfx.Pick(A.ChestPos, 0.9f, "sn_cloak_flare", "nr_chakra_flare");
            yield return Wait(clip != null ? breakAt : 0.30f);
            // Bail before liftoff if he or the target died during the windup; the glow is reset
            // here because the normal exit is skipped.
            if (!A || !Combat.Alive(t)) { if (SL) SL.Glow(0); Finish(); yield break; }
            SnFx.LiftOff(start);
            SnFx.FlightTrail(A.transform, 1.2f);
            HeroSfx.Pick(A.ChestPos, 1f, "sn_fly_dash", "md_fly_whoosh");
            float speed = 32f;
            // With the clip he hugs the ground (height 0) and the animation supplies the lift;
            // without it he floats 0.55 body scales up.
            float h = clip != null ? 0f : 0.55f * s;
            float past = 0f;
            Vector3 dir = FlatTo(Combat.Pos(t));
            if (clip != null)
            {
                // launch → hit should span the time the 32 m/s flight takes: stretch/compress the lunge to fit.
                float wait = Mathf.Max(0.5f, Combat.Flat(Combat.Pos(t) - A.transform.position) - reach) / speed;
                // Clamped to 0.12-2x so a very long or very short flight does not freeze or blur
                // the lunge.
                A.Player.Speed = Mathf.Clamp((hitAt - breakAt) / wait, 0.12f, 2f);
            }
            else look.Act(Clip("sn_fly", "md_fly", "nr_rasengan_run"), 1f, crossfade: 0.05f);    // forward-leaned flight pose from here on
            var swept = new HashSet<Unit>(); bool punched = false; float t0 = Now;
            while (A && Now - t0 < 1.6f)
            {
                var pos = A.transform.position;
                // Re-aim every frame at the target until the punch lands.
                if (!punched && Combat.Alive(t))
                {
                    Vector3 to = Combat.Pos(t) - pos; to.y = 0f;
                    if (to.sqrMagnitude > .01f) dir = to.normalized;
                }
                // full speed until the punch, then ease off
                float v = punched ? Mathf.Lerp(speed, 6f, Mathf.Clamp01(past / (3f * s))) : speed;
                Vector3 d = dir * v * Dt;
                // wall in the way → stop, don't pass through
                if (Combat.StaticCast(pos + Vector3.up * 1f * s, dir, d.magnitude + .4f * s, out _, 0.3f)) break;
                Vector3 np = pos + d;
                float g = Combat.Ground(np + Vector3.up * 2f).y;
                // Exponential ease toward ground plus hover height, frame-rate independent, so
                // slopes are followed without snapping.
                np.y = Mathf.Lerp(pos.y, g + h, 1f - Mathf.Exp(-12f * Dt));
                look.AvatarYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                A.Place(np, look.AvatarYaw);
                // sweep: other foes in the path are hurled aside
                foreach (var u in Combat.EnemiesIn(unit, A.ChestPos, 1.6f * s))
                {
                    // The main target is skipped, and the HashSet lets each stray be hurt and
                    // thrown only once per dash.
                    if (u == t || !Combat.Alive(u) || !swept.Add(u)) continue;
                    var sd = Combat.Pos(u) - np; sd.y = 0f;
                    // Push sideways off the flight line with a 0.4 forward share, so strays are
                    // cleared out of the path rather than driven ahead of him.
                    sd = (sd - dir * Vector3.Dot(sd, dir)).normalized + dir * .4f;
                    Hurt(u, 260f, sd, Combat.Chest(u), -1, false);
                    Throw(u, sd, 15f, 8f, 10f);
                }
                if (!punched && Combat.Alive(t) && Combat.Flat(Combat.Pos(t) - np) < reach + 0.35f)
                {
                    punched = true;
                    // On contact, speed returns to 1 and the clip is skipped forward to "hit" so
                    // the fist lands on the frame he arrives.
                    if (clip != null) { A.Player.Speed = 1f; if (A.Player.Elapsed < hitAt) A.Player.Tick(hitAt - A.Player.Elapsed); }
                    Punch(t, dir);
                }
                if (punched || !Combat.Alive(t))
                {
                    past += v * Dt;
                    // Follow-through distance: 3.5 scales after a punch, 2.5 if the target died
                    // first; the 1.6s loop cap also ends it.
                    if (past > (punched ? 3.5f : 2.5f) * s) break;
                }
                yield return null;
            }
            // A wall stop or timeout that left him within 2.5 scales still delivers the punch.
            if (!punched && Combat.Alive(t) && A && Combat.Flat(Combat.Pos(t) - A.transform.position) < 2.5f * s)
                Punch(t, dir);
            // landing
            if (A) yield return Fall();
            // let sn_dash_punch's recovery play out before pacing resumes, not mid-punch.
            if (clip != null && A)
            {
                float e0 = Now;
                while (A && !A.Player.Finished && Now - e0 < 0.4f) yield return null;
            }
            if (SL) SL.Glow(0);
            Finish();
        }
        void Punch(Unit t, Vector3 dir)
        {
            var p = Combat.Chest(t);
            // the heavy punch: gold impact burst, knockback, flash, freeze;
            // the fist digs a shallow gouge where it lands.
            HeroSfx.Pick(p, 1f, "sn_fist_finisher", "nr_punch_h");
            SnFx.Impact(p, dir, 1.8f);
            Weight(p, .09f, 12f);
            Flash(p, GoldFlash, .04f, .25f);
            NrCombat.Spray(t, p, dir, 1.6f);
            // The throw is applied only when Hurt returns false.
            if (!Hurt(t, 980f, dir, p, 0, false)) Throw(t, dir, 38f, 10f, 16f);
            NrCombat.Blast(unit, p, 3.5f, 20f, 8f, 220f, t);                    // short-range throw, not a shockwave
            Crater(G(p + dir * 1.5f), 3f, 1.4f, CraterKind.Gouge, dir);
        }
    }
}
