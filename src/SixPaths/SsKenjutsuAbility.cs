/*
 * Runs a randomised sword combo. Update decides when one may start: the target must be alive,
 * preferably standing, within 4.2 units and roughly in line with the opening slash, unless a
 * forced request skips those checks. It then takes the lock, sets the cooldown and starts Do. Do
 * picks a clip chain based on whether the sword is drawn, dashes into reach before each beat and
 * runs Strike with Hit as the per-target callback. SwingSound times a steel cue just before each
 * hit event, and Hit applies effects, damage, knockback and the heavy slash's delayed crater.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths
{
    /// <summary>
    /// Kenjutsu kata: a random chain of sword clips, drawing the sword first when needed and
    /// dashing back into reach between beats. The heavy slash leaves a delayed crater, and the
    /// last beat hits hardest, throwing and shocking a surviving target.
    /// </summary>
    public class SsKenjutsuAbility : SasukeAbility
    {
        // chains used with the sword already drawn, and chains that open with the draw cut
        private static readonly string[][] drawn = { new[] { "ss_slash_1", "ss_slash_2", "ss_thrust" }, new[] { "ss_slash_2", "ss_reverse_cut", "ss_slash_3" },
            new[] { "ss_thrust", "ss_slash_1", "ss_reverse_cut", "ss_slash_3" }, new[] { "ss_reverse_cut", "ss_slash_1", "ss_slash_2" } };
        /// <summary>
        /// Every sheathed chain opens with ss_draw_cut. Do uses these chains only when the sword is
        /// not drawn and the draw cut move exists.
        /// </summary>
        private static readonly string[][] sheathed = { new[] { "ss_draw_cut", "ss_slash_2", "ss_slash_3" }, new[] { "ss_draw_cut", "ss_reverse_cut", "ss_thrust" } };

        /// <summary>First use comes after a short random delay.</summary>
        protected override float InitialCooldown => UnityEngine.Random.Range(0.6f, 1.6f);

        /// <summary>
        /// Names not listed here, such as ss_slash_1, ss_reverse_cut and ss_draw_cut, take the
        /// default branch with md_staff_swing_r and nr_hook.
        /// </summary>
        static string Clip(string c) => c switch
        {
            "ss_slash_2" => C("ss_slash_2", "md_staff_swing_l", "nr_cross"),
            "ss_thrust" => C("ss_thrust", "md_staff_thrust", "nr_jab"),
            "ss_slash_3" => C("ss_slash_3", "md_staff_smash", "nr_kick_spin"),
            _ => C(c, "md_staff_swing_r", "nr_hook")
        };

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // a lying target gives way to a standing one nearby
            if (HeroAbility.Lying(t) && !Forced)
            {
                // StandingNear returns null when no standing unit is within 7 units, so the lying
                // target is kept.
                t = StandingNear(7f, t) ?? t;
                // In Plain mode a target that is still lying cancels the attempt.
                if (Plain && HeroAbility.Lying(t)) return;
            }
            if (UnityEngine.Vector3.Distance(Combat.Pos(t), Center) > 4.2f && !Forced) return;
            // The opening clip is only checked when an avatar exists and the mode is not Plain, so
            // otherwise the alignment test below is skipped.
            var first = A && !Plain ? NR.Hero.StrikeContact.Of(A, Clip("ss_slash_1")) : null;
            if (first != null && !Forced && !HeroAbility.Lying(t))
            {
                Short(t, first, 1.15f, out var along, out var side);
                // A target too far off the opening slash's line waits for a better angle. At scale
                // 1 the allowed sideways offset is 0.65 units.
                if (Mathf.Abs(side) > 0.65f * A.Scale) return;
            }
            // Forced is cleared and the cooldown is set only after the lock succeeds, so a failed
            // lock keeps a forced request for the next frame.
            if (!TryLock()) return;
            Forced = false;
            // a longer rest after every kata
            cooldownLeft = UnityEngine.Random.Range(2.4f, 3.8f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            PlainSword();
            look.Emote(UnityEngine.Random.value < 0.5f ? "glare" : "focus", 3f);
            // This local shadows the static field of the same name, which is why the next line
            // names the field in full.
            bool drawn = (bool)SL && SL.SwordDrawn;
            var seqs = drawn || !MoveAbility.Has("ss_draw_cut") ? NR.SixPaths.SsKenjutsuAbility.drawn : NR.SixPaths.SsKenjutsuAbility.sheathed;
            var seq = seqs[UnityEngine.Random.Range(0, seqs.Length)];
            // A chain that does not open with the draw cut needs the sword drawn first.
            if (!drawn && seq[0] != "ss_draw_cut") yield return Unsheathe();
            OnSwing = cl => StartCoroutine(SwingSound(cl, 1.15f)); // steel: before damage
            for (int i = 0; i < seq.Length && Combat.Alive(t) && A; i++)
            {
                var clip = Clip(seq[i]);
                var reach = Reach(clip);
                // The dash only runs when the target is more than 0.4 units beyond the clip's
                // reach.
                if (Vector3.Distance(Combat.Pos(t), A.transform.position) > reach + 0.4f)
                    yield return DashTo(t, reach, 10f, look.RunClip, 0.8f);
                if (!A || !Combat.Alive(t)) break;
                bool last = i == seq.Length - 1;
                if (last) // blade trail + chidori hold on the last beat
                {
                    var trSap = A.PropTransform("sword");
                    SsFx.SwordTrail(trSap ? trSap : HandR, 0.7f, true);
                    HeroSfx.Pick(A.ChestPos, 0.7f, "ss_chidori_hold", "nr_rasengan_hold");
                }
                yield return Strike(clip, t, v => Hit(v, last, clip), 1.15f, last ? "" : null);
            }
            // The follow-up pursuit hits as ss_slash_3, so each of its hits also triggers the
            // crater branch in Hit.
            yield return Pursue(t, v => Hit(v, false, "ss_slash_3"), 10f);
            Finish();
        }

        private IEnumerator SwingSound(string clip, float speed)
        {
            // steel cue on the swing's own cut (before the hit lands)
            bool iai = clip.Contains("draw_cut");
            // The cue fires ahead of the hit event, which is scaled by playback speed. With the
            // default 0.3s and speed 1.15, the wait is 0.261 minus 0.07, about 0.19s. The result
            // is clamped at zero.
            yield return Wait(Mathf.Max(0f, MoveAbility.EventTime(clip, "hit", 0.3f) / speed - (iai ? 0.07f : clip.Contains("_2") ? 0.08f : 0.07f)));
            if (A) HeroSfx.Pick(A.ChestPos, iai ? 0.9f : 0.75f, iai ? "ss_iai_cut" : "ss_sword_slash", "md_staff_swing");
        }

        private void Hit(Unit v, bool last, string clip)
        {
            if (!Combat.Alive(v) || !A) return;
            var p = Combat.Chest(v);
            var to = FlatTo(Combat.Pos(v));
            // slash roll per clip
            var roll = clip.Contains("_2") ? 30f : clip.Contains("_3") ? 80f : clip.Contains("thrust") ? 0f : clip.Contains("reverse") ? 150f : -30f;
            SsFx.Slash(p, Quaternion.LookRotation(to, Vector3.up) * Quaternion.Euler(0, 0, roll), last ? 1.3f : 0.8f,
                last ? SsSlashLook.Lightning : SsSlashLook.Steel);
            HeroSfx.Pick(p, last ? 1f : 0.85f, "ss_sword_hit", "md_staff_hit");
            // the heavy slash cracks the ground where the blade lands
            if (clip.Contains("ss_slash_3") || clip == "md_staff_smash")
            {
                // The crater sits on the ground under the clip's impact point, which defaults to
                // 1.3 units forward.
                var g = Combat.Ground(ClipPoint(clip, "impact", new Vector3(0f, 0f, 1.3f)) + Vector3.up);
                // The delay is the gap between impact and hit events at speed 1.15. The defaults
                // give (0.73 − 0.63) / 1.15, about 0.087s, and negative gaps clamp to zero.
                HeroRunner.Delay(Mathf.Max(0f, MoveAbility.EventTime(clip, "impact", 0.73f) - MoveAbility.EventTime(clip, "hit", 0.63f)) / 1.15f, () =>
                {
                    // The owner may be gone by the time the delayed call runs.
                    if (!unit) return;
                    SsJutsu.Crater(g, 2.2f, 1.2f, CraterKind.Fragments, Vector3.down);
                    NrCombat.Blast(unit, g, 3.5f, 16f, 7f, 180f, v, 0f);
                    ScreenFx.Shake(g, 4f);
                });
            }
            if (last)
            {
                // The last beat deals 520 and randomly passes 3 or 2. Numb and throw only follow
                // when Hurt returns false.
                if (!Hurt(v, 520f, to, p, UnityEngine.Random.value < 0.5f ? 3 : 2, false))
                {
                    SsJutsu.Numb(v, 0.35f);
                    // Heavy-slash finishers throw more softly (9 forward, 4 up) than the others
                    // (21 forward, 7 up).
                    Throw(v, to, clip.Contains("_3") ? 9f : 21f, clip.Contains("_3") ? 4f : 7f, 11f);
                }
                SsFx.ChidoriCurrent(v.data && v.data.torso ? v.data.torso : null, 1.2f, 0.4f);
                Weight(p, 0.06f, 3.5f, true, false);
                // Returning here keeps the last beat from also taking the ordinary beat's damage
                // and knock.
                return;
            }
            // Each ordinary beat deals 210, then knocks the target along the flat direction at
            // three times unit length.
            Hurt(v, 210f, to, p, -1, false);
            Combat.Knock(v, to * 3f, 1f);
            ScreenFx.Shake(p, 0.8f);
        }
    }
}
