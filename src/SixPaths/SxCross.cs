/*
 * Two timed team combos for a pair of heroes, each with a Check that picks targets and fills an
 * SxPlan and a Play coroutine that carries it out. Play registers one-off events on an SxClock
 * with clock.At and per-frame motion in the callback passed to clock.Run, and both share locals
 * captured by those delegates: the strike point, the cut directions and the swept set in the cross
 * slash, and the Juggled list and crash-sound counter in the juggle. Cross Slash runs both in,
 * drives them to meet the target at 0.70s, slides them past it and bursts at 1.50s. Sky Juggle
 * grabs up to four foes, lifts them, fires three volleys at 1.8, 2.2 and 2.6s and drops them from
 * 2.8s.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    // ------------------------------ Sun and Moon Cross Slash ------------------------
    // Both run in on one target from two sides, cut through it at the clash, carry on
    // to stop past it, and finish with a burst on the target.
    public class SxCrossSlash : SxCombo
    {
        /// <summary>
        /// Used only in Marks, where Dash * 0.3 places both run-in marks 7.2m from the target.
        /// </summary>
        const float Dash = 24f;
        public override int Id { get { return 509; } }
        public override string Name { get { return "Sun and Moon Cross Slash"; } }
        public override float Seconds { get { return 3.0f; } }
        public override float CdMin { get { return 12f; } }
        public override float CdMax { get { return 18f; } }
        /// <summary>
        /// Needs both p.NOne and p.SOne to be true.
        /// </summary>
        public override bool Phases(SxPair p) { return p.NOne && p.SOne; }

        /// <summary>
        /// Scores each candidate as the sum of its flat distances to both positions minus MaxHp /
        /// 400, and keeps the lowest. For example, a foe 6m and 8m away with 2000 max HP scores 14
        /// - 5 = 9. That beats a foe 5m and 5m away with 200 HP, which scores 10 - 0.5 = 9.5, so
        /// tougher foes may win over nearer ones.
        /// </summary>
        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            Unit best = null;
            float bd = float.MaxValue;
            foreach (var e in p.Foes)
            {
                if (!Combat.Alive(e)) continue;
                var w = Combat.Pos(e); float dn = SxKit.Flat(p.NPos, w), ds = SxKit.Flat(p.SPos, w);
                // Skips foes more than 14m from either one, and foes with a scale over 2.4.
                if (dn > 14f || ds > 14f || Slashes.ScaleOf(e) > 2.4f) continue;
                // Both chest-to-chest lines must pass SxKit.Clear, or the foe is skipped.
                if (!SxKit.Clear(p.N.Avatar.ChestPos, Combat.Chest(e))) continue;
                if (!SxKit.Clear(p.S.Avatar.ChestPos, Combat.Chest(e))) continue;
                float s = dn + ds - SxKit.MaxHp(e) / 400f;
                if (s < bd) { bd = s; best = e; }
            }
            // Only when nothing passed the filters and the combo is forced. The fallback comes
            // from SxKit.Nearest around p.Mid with 40f, without the range, scale and sight checks
            // above.
            if (!best && forced) best = SxKit.Nearest(p, p.Mid, 40f, null);
            if (!best) return false;

            // Play uses this stored point for the marks, the run-in and the strike whenever the
            // target is no longer alive.
            Vector3 tp = SxKit.G(Combat.Pos(best));
            Vector3 nTo, sTo;
            // Here the marks only serve to choose Lead; Play computes them again from the target's
            // position at that time.
            Marks(p, tp, out nTo, out sTo);
            plan = new SxPlan { Target = best, Point = tp, Lead = SxFoot.LeadFor(p, nTo, sTo) };
            return true;
        }

        // Run-in marks around the target: one on his own side, the other 70 degrees off
        // it, on whichever side is nearer to where the second one stands.
        static void Marks(SxPair p, Vector3 tp, out Vector3 nTo, out Vector3 sTo)
        {
            // nTo lies along aim. The side for sTo is picked by comparing which of the two ±70°
            // rotated directions, taken 1m out from tp, is flatly closer to p.SPos; the chosen
            // direction is then used 7.2m out.
            var aim = SxKit.Dir(tp, p.NPos, Vector3.forward);
            var lp = Quaternion.Euler(0, 70, 0) * aim;
            var lm = Quaternion.Euler(0, -70, 0) * aim;
            var s = SxKit.Flat(tp + lp, p.SPos) < SxKit.Flat(tp + lm, p.SPos) ? lp : lm;
            nTo = SxKit.Stand(tp + aim * Dash * 0.3f, 1f);
            sTo = SxKit.Stand(tp + s * Dash * 0.3f, 1f);
        }

        public override IEnumerator Play(SxRun r)
        {
            var N = r.N; var S = r.S;
            var T = r.Plan.Target;
            Vector3 nTo, sTo;
            // Recomputed from the live target so the marks follow a target that moved since Check.
            Marks(r.P, Combat.Alive(T) ? SxKit.G(Combat.Pos(T)) : r.Plan.Point, out nTo, out sTo);
            // The clock below starts only after the run-in coroutine finishes.
            yield return SxFoot.RunIn(r, nTo, sTo, r.Plan.Point, r.Lead);

            var clock = new SxClock();
            var tp = Combat.Alive(T) ? SxKit.G(Combat.Pos(T)) : r.Plan.Point;
            // dirN and dirS are the two cut lines. Cross keeps steering them until 0.70s, and they
            // then set the strike FX, the hurt direction, the slide-out stops and the final throw
            // along dirN + dirS.
            var dirN = SxKit.Dir(N.Avatar.transform.position, tp, Vector3.forward);
            var dirS = SxKit.Dir(S.Avatar.transform.position, tp, Vector3.forward);
            var nFrom = N.Avatar.transform.position; var sFrom = S.Avatar.transform.position;
            Vector3 nStop = default(Vector3), sStop = default(Vector3);

            // The strike point, starting 1.3m above tp. It is replaced by the target's chest at
            // 0.70s and again at 1.50s if the target is still alive.
            Vector3 p = tp + Vector3.up * 1.3f;

            // How far short of the target each one stops so that his cut reaches it.
            float nCut = CutReach("sx_cross_sn");
            // CutReach gives 0 when the clip has no "cut" event, so that one runs all the way to
            // tp.
            float sCut = CutReach("sx_cross_ss");
            Vector3 nAt = default(Vector3), sAt = default(Vector3);
            bool cut = false;
            // T is in the set from the start, so Sweep never applies its small cut to the main
            // target.
            var swept = new HashSet<Unit> { T };
            // Queues on r.Undo the same SetStaff(true, false, false) call that the 2.50s event
            // makes.
            r.Undo.Add(delegate { if (N) N.SetStaff(true, false, false); });

            // The "hit" steps at 0.70 line up with the clash event at 0.70s below.
            SxKit.Track(clock, SxKit.On(N), 0.0f, "sx_cross_sn", new[]
            {
                SxKit.St("sn_staff_form", 0.1f, "form", 1.4f), SxKit.St(N.RunClip, 0.4f, null, 1.6f),
                SxKit.St("sn_staff_swing_r", 0.70f, "hit"),
                SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 1.15f, null, 1f, 0.15f),
                SxKit.St("sn_avatar_cast", 1.50f, "cast"), SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 2.20f, null, 1, 0.3f),
            });
            SxKit.Track(clock, SxKit.On(S), 0.0f, "sx_cross_ss", new[]
            {
                SxKit.St("ss_idle", 0f), SxKit.St("ss_run", 0.4f, null, 1.6f),
                SxKit.St("ss_draw_cut", 0.70f, "hit"), SxKit.St("ss_sheathe", 1.50f, "sheathe"),
                SxKit.St("ss_idle", 2.40f, null, 1, 0.3f),
            });

            clock.At(0.0f, delegate
            {
                SxKit.Face(N, tp); SxKit.Face(S, tp);
                S.ShowSword(false);
                // Emote durations are written as lead-in plus hold.
                N.Emote("determined", 0.2f + 1.0f); S.Emote("glare", 0.25f + 1.25f);
                var side = SxKit.Dir((nFrom + sFrom) * 0.5f, tp, Vector3.forward);
                // Places the camera 9m along side and 1.4m up, looking at a point 1.1m above tp.
                r.Cam.Shot(tp + side * 9f + Vector3.up * 1.4f, tp + Vector3.up * 1.1f, 50f, true, 6f, 80f);
            });
            // The staff is set here only when SxKit.Has returns false for the "sx_cross_sn" clip.
            clock.At(0.1f, delegate { if (!SxKit.Has("sx_cross_sn")) N.SetStaff(true, true, true); SxSfx.Pick(N.Avatar.ChestPos, 0.8f, "md_staff_form"); });
            // Starts at 0.4s, the same moment the per-frame convergence window opens.
            clock.At(0.4f, delegate
            {
                N.Emote("shout", 0.2f + 0.6f); S.Emote("shout", 0.2f + 0.6f);
                r.Go(SxKit.Ghosts(N, SxFoot.Ghost(true), 0.70f));
                r.Go(SxKit.Ghosts(S, SxFoot.Ghost(false), 0.70f));
            });
            // These whooshes lead the 0.70s clash by 0.12s and 0.07s.
            clock.At(0.580f, delegate { SxSfx.Pick(N.Avatar.ChestPos, 1.0f, "sn_staff_swing", "nr_whoosh_m"); });
            clock.At(0.630f, delegate { SxSfx.Pick(S.Avatar.ChestPos, 1.0f, "ss_sword_slash", "nr_whoosh_m"); });
            clock.At(0.70f, delegate
            {
                // If the target has died, p stays at tp plus 1.3m and only the effects play.
                if (Combat.Alive(T)) { p = Combat.Chest(T); NRParalyzed.Apply(T, 0.90f, false); }
                // One combined strike sound when the two edges meet.
                SxSfx.Pick(p, 0.9f, "nr_impact_crack");
                SxKit.Weight(p, 0.08f, 10f, false, 45f);
                r.Keep(SxFx.CrossSlash(p, dirN, dirS));
                // 900 damage, pushed along N's cut line.
                if (Combat.Alive(T)) SxKit.Hurt(r.NU, T, 900f, dirN, 3);
                swept.Add(T);
            });
            clock.At(1.18f, delegate { SxSfx.Pick(S.Avatar.ChestPos, 0.8f, "ss_sword_sheathe"); });
            // By 1.30s the slide-out (which ends at 1.10s) is over, so both turn back to the
            // strike point. The camera sits 7m along the sum of the two cut directions.
            clock.At(1.30f, delegate { SxKit.Face(N, p); SxKit.Face(S, p);
                r.Cam.Shot(p + (dirN + dirS).normalized * 7f + Vector3.up * 1.6f, p, 46f, true, 6f, 80f); });
            clock.At(1.50f, delegate
            {
                if (Combat.Alive(T)) p = Combat.Chest(T);
                SxSfx.Big(r, p, 1.0f, "sx_cross_burst", true, "sx_twin_strike");
                r.Keep(SxFx.CrossBurst(p, 1.0f));
                SxKit.Crater(CraterKind.Fragments, SxKit.G(p), 4f, 1.5f);
                // Thrown along the two cut lines if the burst does not finish it.
                if (Combat.Alive(T) && !SxKit.Hurt(r.NU, T, 2600f, Vector3.up, 3)) SxKit.Throw(T, r.NU, dirN + dirS, 2f, 26f, 10f);
                // Everyone else caught in the burst is hurt and thrown away from it.
                foreach (var e in Combat.EnemiesIn(r.SU, SxKit.G(p), 5f))
                    if (e != T && Combat.Alive(e))
                    {
                        // Same pattern as elsewhere: when Hurt returns false, the enemy is thrown
                        // along d instead.
                        var d = SxKit.Dir(SxKit.G(p), Combat.Pos(e), Random.insideUnitSphere);
                        if (!SxKit.Hurt(r.SU, e, 1200f, d + Vector3.up, 0)) SxKit.Throw(e, r.SU, d, 4f, 26f, 10f);
                    }
                SxKit.Weight(p, 0.06f, 14f, true, 45f);
                SxKit.Flash(p, SxKit.PurpleFlash, 0.03f, 0.20f, 45f);
                N.Emote("smirk", 0.2f + 1.0f); S.Emote("smirk", 0.2f + 1.0f);
            });
            // Same staff call as the one queued on r.Undo.
            clock.At(2.50f, delegate { N.SetStaff(true, false, false); });

            // Runs for Seconds (3.0s). Motion happens only in the two windows below; outside them,
            // both stay where Put last left them.
            yield return clock.Run(Seconds, delegate(float t)
            {
                // left counts down to 0 at the clash, so Cross speeds each one up to reach a point
                // cutReach short of tp by 0.70s.
                if (t >= 0.4f && t < 0.70f)
                {
                    // Follow the target up to the clash.
                    if (Combat.Alive(T)) tp = SxKit.G(Combat.Pos(T));
                    float left = 0.70f - t;
                    Cross(N, tp - dirN * nCut, left, ref dirN);
                    Cross(S, tp - dirS * sCut, left, ref dirS);
                    // Past the target and out the far side, 4.6m beyond it.
                    nStop = SxKit.Stand(tp + dirN * 4.6f, 1f);
                    sStop = SxKit.Stand(tp + dirS * 4.6f, 1f);
                    Sweep(r, N, S, swept);
                }
                else if (t >= 0.7f && t < 1.10f)
                {
                    // Latches the positions once, on the first frame at or after 0.70s, as the
                    // start of the slide-out.
                    if (!cut) { cut = true; nAt = N.Avatar.transform.position; sAt = S.Avatar.transform.position; }
                    // Ease-out over 0.4s: at u = 0.5, e2 = 1 - 0.25 = 0.75, so three quarters of
                    // the slide is done after 0.2s.
                    float u = (t - 0.7f) / 0.4f; float e2 = 1f - (1f - u) * (1f - u);
                    SxKit.Put(N, SxKit.G(Vector3.Lerp(nAt, nStop, e2)), dirN);
                    SxKit.Put(S, SxKit.G(Vector3.Lerp(sAt, sStop, e2)), dirS);
                    Sweep(r, N, S, swept);
                }
            });
        }

        // The forward reach of the clip's "cut" event, clamped to 0..2.5m.
        static float CutReach(string clip)
        {
            Vector3 local;
            // local.z is the forward offset of the event. For example, 3.1 clamps to 2.5 and a
            // negative value clamps to 0.
            if (!SxKit.EvAt(clip, "cut", out local)) return 0f;
            return Mathf.Clamp(local.z, 0f, 2.5f);
        }

        // Move toward the meeting point so it is reached in the time LEFT: the stride is
        // the remaining distance over the remaining time, clamped to 10-40m/s.
        static void Cross(HeroLook l, Vector3 target, float left, ref Vector3 dir)
        {
            Vector3 at = l.Avatar.transform.position;
            Vector3 d = target - at; d.y = 0f;
            // 0.04 is 0.2m squared. Nearer than that, the previous direction is kept, so the
            // facing does not flip at the end of the run.
            if (d.sqrMagnitude > 0.04f) dir = d.normalized;  // steer only on real separation
            // For example, 6m left with 0.2s to go gives 30m/s, which is 0.48m in a 0.016s frame.
            // Min with d.magnitude stops it overshooting the target. The 0.02 floor avoids
            // dividing by zero; at 0.02s with 1m left, the speed 50 clamps to 40.
            Vector3 to = at + dir * Mathf.Min(d.magnitude, Mathf.Clamp(d.magnitude / Mathf.Max(0.02f, left), 10f, 40f) * Time.deltaTime);
            SxKit.Put(l, SxKit.G(to), dir);
        }

        // Every enemy within 1.5m of either one is cut once and thrown away from him.
        static void Sweep(SxRun r, HeroLook n, HeroLook s, HashSet<Unit> swept)
        {
            foreach (var l in new HeroLook[] { n, s })
            {
                // Damage is credited to whichever one did the sweeping.
                var by = l == n ? r.NU : r.SU;
                foreach (var e in Combat.EnemiesIn(by, l.Avatar.transform.position, 1.5f))
                    if (Combat.Alive(e) && swept.Add(e))
                    {
                        var d = SxKit.Dir(l.Avatar.transform.position, Combat.Pos(e), Random.insideUnitSphere);
                        // 500 damage; on a false return, the enemy is thrown 12 along d.
                        if (!SxKit.Hurt(by, e, 500f, d, 2)) SxKit.Throw(e, by, d, 12f, 6f, 10f);
                    }
            }
        }
    }

    // ------------------------------ Sky Juggle ---------------------------------------
    // Grabs up to four nearby foes, lifts them high, shoots them in three volleys and
    // drops them to crash into the ground.
    public class SxSkyJuggle : SxCombo
    {
        /// <summary>
        /// Per-foe state, matched by index to Plan.Units. h stays null when the grab fails; down
        /// marks a body that has crashed; landAt below 0 means its drop has not yet begun.
        /// </summary>
        class Juggled
        {
            public SxHeld h;
            public SnChakraArm arm;
            public Vector3 top;
            public bool down;
            public float landAt = -1f;
        }

        public override int Id { get { return 510; } }
        public override string Name { get { return "Sky Juggle"; } }

        public override float Seconds { get { return 4.5f; } }
        public override float CdMin { get { return 20f; } }
        public override float CdMax { get { return 26f; } }
        /// <summary>
        /// Needs p.NOne, plus either p.SOne or p.SArmoured.
        /// </summary>
        public override bool Phases(SxPair p) { return p.NOne && (p.SOne || p.SArmoured); }

        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            // Alive foes under scale 2.4 within 7m of NPos, nearest first, and at most four.
            var foes = p.Foes.Where(delegate(Unit e)
            {
                return Combat.Alive(e) && Slashes.ScaleOf(e) < 2.4f && SxKit.Flat(p.NPos, Combat.Pos(e)) <= 7f;
            }).OrderBy(delegate(Unit e) { return SxKit.Flat(p.NPos, Combat.Pos(e)); }).Take(4).ToList();
            // At least three, unless forced, when any one will do.
            if (foes.Count < 3 && !(forced && foes.Count > 0)) return false;
            plan = new SxPlan { Point = p.NPos, Count = foes.Count, Units = foes };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            var N = r.N; var S = r.S;
            var clock = new SxClock();
            // Read once, so the volley style cannot change partway through.
            bool suit = r.P.SArmoured;

            // Fixed at the start: every pull-in, ring, camera and drop point is worked out around
            // this spot.
            var me = N.Avatar.transform.position;
            var js = new List<Juggled>();
            // One entry per unit, alive or not, so js[i] always pairs with units[i].
            foreach (var foe in r.Plan.Units) js.Add(new Juggled());
            // At most two crash sounds for the whole juggle.
            int crashSounds = 0;

            // Destroys any chakra arms that exist when undo runs.
            r.Undo.Add(delegate
            {
                foreach (var j in js) if (j.arm) Object.Destroy(j.arm.gameObject);
            });

            var units = r.Plan.Units;
            SxKit.Track(clock, SxKit.On(N), 0.0f, "sx_juggle_sn", new[]
            {
                SxKit.St("sn_arms_throw", 0.6f, "grab"), SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 1.6f, null, 1f, 0.25f),
                SxKit.St("sn_avatar_cast", 2.80f, "cast"),
                SxKit.St(SnLook.Has("sn_idle", "nr_idle"), 3.60f, null, 1f, 0.3f),
            });
            // The three shoot or throw steps at 1.8, 2.2 and 2.6 match the volley events
            // registered below.
            if (suit)
            {
                // The armour shoots once per volley.
                SxKit.Track(clock, SxKit.Rider(delegate { return S.Susanoo; }), 0.0f, "sx_juggle_ss", new[]
                {
                    SxKit.St("ss_su_cmd_shoot", 1.8f, "shoot", 1f, 0.1f),
                    SxKit.St("ss_su_cmd_shoot", 2.2f, "shoot", 1f, 0.1f),
                    SxKit.St("ss_su_cmd_shoot", 2.6f, "shoot", 1f, 0.1f),
                });
            }
            else
            {
                SxKit.Track(clock, SxKit.On(S), 0.0f, "sx_juggle_ss", new[]
                {
                    SxKit.St("ss_chidori_senbon", 1.8f, "throw", 1f, 0.1f),
                    SxKit.St("ss_chidori_senbon", 2.2f, "throw", 1f, 0.1f),
                    SxKit.St("ss_chidori_senbon", 2.6f, "throw", 1f, 0.1f),
                    SxKit.St("ss_su_cmd_slash", 2.8f, "command"),
                    SxKit.St("ss_idle", 3.6f, null, 1f, 0.3f),
                });
            }

            clock.At(0.0f, delegate
            {
                N.Emote("shout", 0.2f + 1.2f); S.Emote("glare", 0.25f + 1.75f);
                N.Glow(3);
                if (units.Count > 0) SxKit.Face(N, Combat.Pos(units[0]));
                SxKit.Face(S, me + Vector3.up * 10f);
                SxSfx.Pick(N.Avatar.ChestPos, 0.9f, "sn_cloak_flare", "nr_chakra_flare");
                // From behind and to the side of him, along his facing.
                {
                    // The camera sits 9m behind along his facing, 5m to his right and 2m up.
                    var side = Quaternion.Euler(0f, N.AvatarYaw, 0f) * Vector3.forward;
                    r.Cam.Shot(me - side * 9f + Vector3.Cross(Vector3.up, side) * 5f + Vector3.up * 2f,
                               me + Vector3.up * 2f, 56f, true, 6f, 80f);
                }
            });
            clock.At(0.2f, delegate
            {
                SxSfx.Pick(N.Avatar.ChestPos, 1.0f, "sn_arm_reach", "nr_chakra_arm_out");
                // An arm is made only when this bone and the unit are present. Reach times are
                // staggered by 0.03s per body: 0.32, 0.35, 0.38, 0.41s.
                var palm = N.Avatar.B[1];
                for (int i = 0; i < units.Count; i++)
                    if (Combat.Alive(units[i]) && palm)
                    {
                        var arm = SnChakraArm.Make(palm, 1.3f);
                        if (arm)
                        {
                            js[i].arm = arm; r.Keep(arm.gameObject);
                            r.Go(arm.Reach(Combat.Chest(units[i]), 0.32f + 0.03f * i));
                        }
                    }
            });
            clock.At(0.6f, delegate
            {
                for (int i = 0; i < units.Count; i++)
                {
                    var j = js[i];
                    if (!Combat.Alive(units[i])) continue;
                    // A body whose take fails keeps h null and is ignored by every later step.
                    j.h = SxHeld.Take(r, units[i], "v_lifted", me, 5f);
                    if (j.h == null) continue;
                    if (j.arm)
                    {
                        // Snaps the arm tip to the held body so the arm's reach meets it.
                        j.arm.MoveTip(j.h.At);
                        if (units[i].data.mainRig) j.arm.Grab(units[i].data.mainRig.transform);
                    }
                    SnFx.Impact(j.h.At, Vector3.up, 0.5f);
                }
                SxSfx.Pick(N.Avatar.ChestPos, 1.0f, "sn_arm_grab", "nr_chakra_grab");
            });
            clock.At(1.2f, delegate
            {
                SxSfx.Pick(N.Avatar.ChestPos, 0.9f, "nr_whoosh_l");
                SxSfx.Pick(N.Avatar.ChestPos, 1.0f, "nr_launch");
                SxSfx.Exact(me, 1.0f, "sx_riser");
                var dir = Quaternion.Euler(0, N.AvatarYaw, 0) * Vector3.forward;
                // Each body gets its own top point, spread in a ring 3.2m out and 16-20m up.
                int juggleTotal = Mathf.Max(1, js.Count);
                for (int i = 0; i < js.Count; i++)
                {
                    var j = js[i];
                    // Spreads the bodies evenly around him, offset 20°. With four bodies, they sit
                    // at 20°, 110°, 200° and 290° from his facing.
                    Vector3 outward = Quaternion.Euler(0, 360f * i / juggleTotal + 20, 0) * dir;
                    j.top = SxKit.G(me + outward * 3.2f) + Vector3.up * Random.Range(16f, 20f);
                    // Arms are pulled back as the lift begins.
                    if (j.arm) r.Go(j.arm.Retract(0.3f));
                }
                r.Cam.Shot(me + Vector3.Cross(Vector3.up, dir) * 16f + Vector3.up * 4f, me + Vector3.up * 14f, 62f, true, 3f, 80f);
            });

            foreach (float when in new[] {1.8f, 2.2f, 2.6f})
                clock.At(when, delegate
                {
                    // Each volley rebuilds its list at fire time, so bodies that died or were let
                    // go earlier are not shot.
                    Volley(r, js.Where(delegate(Juggled j) { return j.h != null && j.h.Alive; }).Select(delegate(Juggled j) { return j.h; }).ToList(), suit);
                });

            clock.At(2.8f, delegate
            {
                N.Emote("shout", 0.2f + 1.0f); ScreenFx.Shake(me, 6f);
                var side = Quaternion.Euler(0f, N.AvatarYaw, 0f) * Vector3.forward;
                r.Cam.Shot(me + Vector3.Cross(Vector3.up, side) * 18f + Vector3.up * 3f,
                           me + Vector3.up * 3f, 64f, true, 6f, 80f);
            });
            clock.At(3.8f, delegate { N.Glow(0); N.Emote("grin", 0.2f + 0.8f); S.Emote("smirk", 0.2f + 0.8f); });

            yield return clock.Run(Seconds, delegate(float t)
            {
                // Pulled in to him from 0.6 to 1.2, lifted to the top until 2.8, then dropped.
                foreach (var j in js)
                {
                    if (j.h == null || !j.h.Alive || j.down) continue;
                    // Passed to every Anchor call below together with the position.
                    var want = me - j.h.At;
                    if (t < 1.2f)
                    {
                        // Lerps from 0.6s to 1.1s toward a point 2.4m out from him on the body's
                        // side and 2.4m up, then holds there until 1.2s.
                        var to = Vector3.Lerp(j.h.From, SxKit.G(me) + SxKit.Dir(me, j.h.From, Vector3.forward) * 2.4f + Vector3.up * 2.4f, Mathf.Clamp01((t - 0.6f) / 0.5f));
                        j.h.Anchor(to, want);
                        if (j.arm) j.arm.MoveTip(to);
                    }
                    else if (t < 2.8f)
                    {
                        // The climb eases out over 0.5s (at t = 1.45, u = 0.5 and e = 0.75). An
                        // extra rise then adds up to 0.4m by 2.8s.
                        float u = Mathf.Clamp01((t - 1.2f) / 0.5f);
                        var e = 1f - (1f - u) * (1f - u);
                        // Start the climb from wherever the body is on the first frame of it.
                        if (t - Time.deltaTime < 1.2f) j.h.From = j.h.At;
                        j.h.Anchor(Vector3.Lerp(j.h.From, j.top, e) + Vector3.up * 0.4f * Mathf.Max(0f, (t - 1.7f) / 1.1f), want);
                    }
                    else
                    {
                        // landAt is only used as a flag here: it latches the drop's starting point
                        // once.
                        if (j.landAt < 0f) { j.landAt = 0f; j.h.From = j.h.At; }
                        float u = t - 2.8f;
                        // Dropped straight down from wherever the hold had left it.
                        float y = j.h.From.y - (10f * u + 20f * u * u);
                        Vector3 beneath = SxKit.G(j.h.From);
                        // The crash is placed at the ground point under where the drop began.
                        if (y <= beneath.y + 1f) { j.down = true; Crash(r, j.h, beneath, ref crashSounds); }
                        else j.h.Anchor(new Vector3(j.h.From.x, y, j.h.From.z), want);
                    }
                }
            });
            // Whatever is still held at the end crashes where it is.
            foreach (var j in js)
                if (j.h != null && !j.down && j.h.Alive)
                    Crash(r, j.h, SxKit.G(j.h.At), ref crashSounds);
        }

        // One volley at every body still held: an armour arrow each, or three senbon each.
        static void Volley(SxRun r, List<SxHeld> up, bool suit)
        {
            // Returns without firing when nothing is held or the shooter or its avatar is gone.
            if (up.Count == 0 || !r.S || !r.S.Avatar) return;
            var by = r.SU;

            if (suit)
            {
                foreach (var h in up)
                {
                    // Each arrow's callback hurts only its own body, and only if that body is
                    // still alive when the arrow lands: 900 per arrow.
                    var hh = h;
                    SsJutsu.SusanooArrow(r.S, h.At, false, delegate(Vector3 p)
                    {
                        SsArrow.Blast(p, 0.8f);
                        SxSfx.Pick(p, 0.6f, "ss_su_arrow_hit");
                        if (hh.Alive) SxKit.Hurt(by, hh.U, 900f, Vector3.up, 0);
                    }, 90f);
                }
                return;
            }

            var hand = r.S.Avatar.B[9];
            // Falls back to the chest when that bone is missing.
            var m = hand ? hand.position : r.S.Avatar.ChestPos;
            var to = new List<Vector3>();
            var who = new List<SxHeld>();
            // to and who are parallel lists, so the index passed to the hit callback names the
            // body. Four bodies give twelve senbon.
            foreach (var h in up)
                for (int i = 0; i < 3; i++)          // three senbon to a body
                {
                    to.Add(h.At + Random.insideUnitSphere * 0.3f);
                    who.Add(h);
                }
            // Heard at the hand it leaves from, once per volley, and once more on the first hit.
            SxSfx.Pick(m, 0.9f, "ss_senbon_throw", "nr_kunai_throw");
            bool heard = false;
            SsFx.Senbon(m, to.ToArray(), delegate(int i, Vector3 p)
            {
                if (i < 0 || i >= who.Count || !who[i].Alive) return;
                if (!heard) { heard = true; SxSfx.Pick(p, 0.7f, "ss_senbon_hit", "nr_kunai_hit"); }
                // 220 per senbon hit: 660 per body per volley if all three land, and 1980 over
                // three volleys.
                SxKit.Hurt(by, who[i].U, 220f, Vector3.up, -1);
            });
        }

        // Lets the body go on the ground, hurts it and everyone within 3m of the crash.
        static void Crash(SxRun r, SxHeld h, Vector3 g, ref int sounds)
        {
            var v = h.U;
            // The body is let go before the damage and velocity are applied.
            h.Let();
            // sounds is shared by ref across the whole juggle, capping crater sounds at two.
            if (sounds < 2) { ++sounds; SxSfx.Pick(g, 1.0f, "nr_crater_m"); }
            SxKit.Crater(CraterKind.Fragments, g, 3.5f, 1.4f);
            SxFx.SkyCrash(g, 1f);
            ScreenFx.Shake(g, 10f);
            // Credit goes to r.NU, or to r.SU when r.NU tests false.
            var by = r.NU ? r.NU : r.SU;
            if (Combat.Alive(v))
            {
                // Driven down at 12 before the 1200 hit. When Hurt returns false, the body is
                // thrown in a random direction.
                Combat.SetVelocity(v, Vector3.down * 12f);
                if (!SxKit.Hurt(by, v, 1200f, Vector3.down, 0)) SxKit.Throw(v, by, Random.insideUnitSphere, 4f, 6f, 10f);
            }
            if (by)
                foreach (var e in Combat.EnemiesIn(by, g, 3f))
                    if (e != v && Combat.Alive(e))
                    {
                        var d = SxKit.Dir(g, Combat.Pos(e), Random.insideUnitSphere);
                        // Others within 3m take 600 and are thrown 10 away from the crash when
                        // Hurt returns false.
                        if (!SxKit.Hurt(by, e, 600f, d, -1)) SxKit.Throw(e, by, d, 10f, 6f, 10f);
                    }
        }
    }
}
