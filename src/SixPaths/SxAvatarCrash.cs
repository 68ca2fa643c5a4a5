/*
 * Runs a two-avatar combination in which Kurama and the Susanoo move into range and strike one
 * point together. Check scores each living foe by nearby crowding and maximum health and turns the
 * best one into an SxPlan. Play reads that plan's Point and scripts a 4.2-second SxClock timeline:
 * animation tracks, sound and camera cues, an eased approach over the first 2.4 seconds, and one
 * impact at 2.8 seconds that deals damage in two rings. Both methods call Stage first, because the
 * Susanoo clip name sits in a static field that the later clip and event lookups read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Fx;

namespace NR.SixPaths
{
    // 九喇嘛 and the Susanoo strike the SAME point together: the one combination that blends two avatars
    // into a single act.
    public class SxAvatarCrash : SxCombo
    {
        public override int Id { get { return 511; } }
        public override string Name { get { return "Twin Avatar Crash"; } }
        public override float Seconds { get { return 4.2f; } }
        public override float CdMin { get { return 18f; } }
        public override float CdMax { get { return 24f; } }

        /// <summary>
        /// Starting needs Selbezo riding Kurama and an armoured Susanoo, but Keep only needs both
        /// avatar objects to still exist, so a run continues if those phase flags change mid-move.
        /// </summary>
        public override bool Phases(SxPair p) { return p.NRiding && p.SArmoured; }
        public override bool Keep(SxRun r)    { return r.N.Kurama && r.S.Susanoo; }

        // Each avatar uses the crash clip it has; a complete Susanoo (stage 2 and up) has its own.
        static string KClip { get { return SxKit.Has("ka_sx_crash") ? "ka_sx_crash" : "ka_slam"; } }
        /// <summary>
        /// Static state shared by every instance: Stage writes it, and SClip and SEv read it, so
        /// Stage must run before either is used.
        /// </summary>
        static string sclip = "su_sx_crash";
        /// <summary>
        /// Falls back from the staged clip to the plain crash clip, then to the over-the-top slash
        /// clip when neither exists.
        /// </summary>
        static string SClip { get { return SxKit.Has(sclip) ? sclip : (SxKit.Has("su_sx_crash") ? "su_sx_crash" : "su_slash_over"); } }
        /// <summary>
        /// Stage 2 or higher selects the complete-Susanoo clip, but only when the kit has it;
        /// otherwise the plain crash clip.
        /// </summary>
        static void Stage(SxPair p) { sclip = p.S.SusanooStage >= 2 && SxKit.Has("su_cb_sx_crash") ? "su_cb_sx_crash" : "su_sx_crash"; }
        static string KEv { get { return SxKit.Has("ka_sx_crash") ? "smash" : "impact"; } }
        /// <summary>
        /// The event name must match the clip SClip will pick: "smash" for the crash clips,
        /// "impact" for the slash fallback.
        /// </summary>
        static string SEv { get { return SxKit.Has(sclip) || SxKit.Has("su_sx_crash") ? "smash" : "impact"; } }

        // Each avatar is positioned so the anchor it strikes with falls on the target.
        static float KReach(SxPair p) { Vector3 a; return (SxKit.EvAt(KClip, KEv, out a) ? new Vector2(a.x, a.z).magnitude : 0.76f) * p.N.Kurama.Scale; }
        /// <summary>
        /// Reach is the horizontal distance of the strike event's anchor from the clip origin,
        /// times the avatar's scale; with no event and a scale of 10 it falls back to 1.92 * 10 =
        /// 19.2.
        /// </summary>
        static float SReach(SxPair p) { Vector3 a; return (SxKit.EvAt(SClip, SEv, out a) ? new Vector2(a.x, a.z).magnitude : 1.92f) * p.S.Susanoo.Scale; }

        public override bool Check(SxPair p, bool forced, out SxPlan plan)
        {
            plan = null;
            Stage(p);
            var nPos = p.N.Kurama.transform.position;
            var sPos = p.S.Susanoo.transform.position;
            float kR = KReach(p), sR = SReach(p);

            // Score starts at 0, so a foe must score at least 1, and the strict comparison keeps
            // the first of equal scores.
            Unit best = null; int score = 0;
            foreach (var u in p.Foes)
            {
                if (!Combat.Alive(u)) continue;
                var t = SxKit.G(Combat.Pos(u));
                // Each avatar must be able to reach it,
                var needN = nPos + SxKit.Dir(nPos, t, Vector3.forward) * kR;
                var needS = sPos + SxKit.Dir(sPos, t, Vector3.forward) * sR;
                // A foe is skipped when either avatar's required strike position lands more than
                // 10 units, on the ground plane, from it.
                if (SxKit.Flat(t, needN) > 10f || SxKit.Flat(t, needS) > 10f) continue;
                // and the target should be worth two avatars.
                int cov = SxKit.CountNear(p, t, 8f);
                // Unless forced, a foe needs at least 3 units within 8 or a maximum health of 3000
                // or more.
                if (cov < 3 && SxKit.MaxHp(u) < 3000f && !forced) continue;
                // Example: 4 units nearby and 3500 max health give 4 + 3 = 7; 5 nearby and 2000
                // max health give 5.
                int s = cov + (SxKit.MaxHp(u) >= 3000f ? 3 : 0);
                if (s > score) { score = s; best = u; }
            }

            // A forced run with no scored foe takes the nearest one within 60 of the avatars'
            // midpoint, leaving the score at 0.
            if (!best && forced) best = SxKit.Nearest(p, (nPos + sPos) * 0.5f, 60f, null);
            if (!best) return false;
            // The strike point is the centre of the group within 8 of the target, not the target's
            // own position.
            plan = new SxPlan { Target = best, Point = SxKit.Centre(p, Combat.Pos(best), 8f), Count = score };
            return true;
        }

        public override IEnumerator Play(SxRun r)
        {
            var N = r.N; var S = r.S; var clk = new SxClock();
            var target = r.Plan.Point;
            Stage(r.P);

            float kR = KReach(r.P), sR = SReach(r.P);
            var nFrom = N.Avatar.transform.position; var sFrom = S.Avatar.transform.position;
            var kRoot = N.Kurama.transform.position; var sRoot = S.Susanoo.transform.position;
            // Moves the rider by the same offset as the avatar root, so the root ends kR short of
            // the target. Example: root at (0,0,0), target at (20,0,0) and kR 7.6 put the root at
            // (12.4,0,0).
            var nTo = SxKit.Stand(nFrom + (target - SxKit.Dir(kRoot, target, Vector3.forward) * kR - kRoot), N.Avatar.Scale);
            var sTo = SxKit.Stand(sFrom + (target - SxKit.Dir(sRoot, target, Vector3.forward) * sR - sRoot), S.Avatar.Scale);

            const float Smash = 2.8f;   // both avatars' own impact point
            SxRising rising = null;
            r.KaTurn = 220f;
            r.SuTurn = 220f;

            // All four tracks start at 0 with a fallback clip whose event is lined up with Smash,
            // so every fallback also lands at 2.8 seconds.
            SxKit.Track(clk, SxKit.On(() => N.Kurama),   0f, "ka_sx_crash", SxKit.St("ka_slam", Smash, "impact", 1f, 0.1f));
            SxKit.Track(clk, SxKit.On(() => S.Susanoo), 0f, SClip, SxKit.St("su_slash_over", Smash, "impact", 1f, 0.1f));
            SxKit.Track(clk, SxKit.Rider(() => N.Kurama),   0f, "sx_crash_sn", SxKit.St("sn_avatar_cast", Smash, "cast", 1f, 0.1f));
            SxKit.Track(clk, SxKit.Rider(() => S.Susanoo),  0f, "sx_crash_ss", SxKit.St("ss_su_cmd_slash", Smash, "command", 1f, 0.1f));

            clk.At(0f, () =>
            {
                SxKit.Face(N, target); SxKit.Face(S, target);
                N.Emote("shout", 3f); S.Emote("mangekyo", 3f);
                // The rising effect is kept in a local so the impact can drop it.
                rising = r.Keep(SxFx.Rising(target, 12f, Smash, 30));
                r.Go(SxKit.Tremor(target, Smash, 12f, 1.4f));
                var kF = SxKit.Dir((kRoot + sRoot) * 0.5f, target, Vector3.forward);
                // Frames the shot 30 back along the approach direction, 18 to the side and 4 up,
                // looking 8 above the target.
                r.Cam.Shot(target - kF * 30f + Vector3.Cross(Vector3.up, kF) * 18f + Vector3.up * 4f, target + Vector3.up * 8f, 60f, true, 3f, 110f);
            });

            clk.At(1.2f, () => SxSfx.Exact(target, 1f, "sx_riser"));

            clk.At(2.5f, () =>
            {
                SxSfx.Pick(S.Susanoo ? S.Susanoo.transform.position : target, 1f, "ss_su_sword_swing", "nr_whoosh_l");
            });

            // --- the hit: both smash together ------------------------------
            clk.At(Smash, () =>
            {
                // The clip events say where each hand lands, so their midpoint is the real impact.
                var nA = N.Kurama; var sA = S.Susanoo; var at = target;
                // The impact moves to the midpoint of both hand anchors only when both avatars and
                // both events exist and that midpoint is within 3 of the planned point.
                if (nA && sA
                    && SxKit.EvAt(KClip, KEv, out var hn) && SxKit.EvAt(SClip, SEv, out var hs))
                {
                    var mid = (SxKit.G(nA.Point(hn)) + SxKit.G(sA.Point(hs))) * 0.5f;
                    if (SxKit.Flat(mid, target) < 3f) at = mid;
                }
                // Outer-ring damage is credited to the Susanoo's unit, or to Selbezo's when it is
                // gone.
                var owner = r.NU; var sowner = r.SU ? r.SU : r.NU;
                SxSfx.Big(r, at, 0.85f, "sn_avatar_slam", false, "md_dive_impact");
                SxSfx.Pick(at, 0.6f, "nr_crater_l");
                SxKit.Weight(at, 0.15f, 34f, false, 90f);
                r.Keep(SxFx.AvatarCrash(at, 1f));
                if (rising) rising.Drop();
                SxKit.Crater(CraterKind.Fragments, at, 10f, 3.5f, Vector3.zero);
                // ToList copies the enemies first, so damage applied inside the loop cannot change
                // what is iterated.
                foreach (var u in Enumerable.ToList(Combat.EnemiesIn(owner, at, 16f)))
                {
                    if (!Combat.Alive(u)) continue;
                    var outer = Combat.Pos(u) - at; outer.y = 0f;
                    // Enemies within 7 horizontally take core damage of 4200 credited to Selbezo's
                    // unit; those out to 16 take 1800 credited to sowner.
                    bool core = outer.magnitude <= 7f;
                    // When Hurt returns false, the unit is thrown instead; a unit sitting almost
                    // exactly on the impact point gets a random direction.
                    if (!SxKit.Hurt(core ? owner : sowner, u, core ? 4200f : 1800f, outer + Vector3.up * 0.4f, 0, core))
                        SxKit.Throw(u, core ? owner : sowner, outer.sqrMagnitude > 1e-3f ? outer : UnityEngine.Random.insideUnitSphere,
                            40f * (core ? 1f : 0.8f), 12f, 10f);
                }
                r.Cam.Shake(0.6f, 0.9f);
            });

            clk.At(3.5f, () => { N.Emote("grin", 1f); S.Emote("smirk", 1f); });
            // Movement runs only for the first 2.4 seconds, so both avatars are in place 0.4
            // seconds before the smash.
            yield return clk.Run(Seconds, t =>
            {
                if (t > 2.4f) return;
                float u = t / 2.4f;
                // Eases in and out; at t = 1.2, u = 0.5 and e = 0.5 * 0.5 * 2 = 0.5.
                float e = u * u * (3f - 2f * u);   // smoothstep
                // Arrive where the strike anchors are their own.
                SxKit.Put(N, SxKit.G(Vector3.Lerp(nFrom, nTo, e)), Vector3.zero);
                SxKit.Put(S, SxKit.G(Vector3.Lerp(sFrom, sTo, e)), Vector3.zero);
            });
        }
    }
}
