using System.Collections;
using Landfall.TABS;
using NR.Anim;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>
    /// CLAW STRINGS in place. Several strings, each beat reach-gated: if the target has moved out
    /// of reach the striker dashes back in before the next swing. The last beat of a string throws
    /// the target; the earlier ones knock it back. A pursuit with the same hits follows the string.
    /// </summary>
    public class NkClawsAbility : SelbezoAbility
    {
        protected override bool ForAlt => true;

        protected override float InitialCooldown => Random.Range(0.5f, 1.5f);

        private static readonly string[][] strings = new string[][]
        {
            new [] { "nk_claw_r", "nk_claw_l", "nk_claw_upper" },
            new [] { "nk_claw_l", "nk_claw_r", "nk_claw_double" },
            new [] { "nk_claw_double", "nk_claw_upper" },
            new [] { "nk_claw_r", "nk_claw_double" },
        };

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // A floored target is swapped for a standing enemy within 7 units if there is one;
            // with Plain set and only floored bodies around, the string is not started.
            if (Floored(t) && !Forced) { t = StandingNear(7f, t) ?? t; if (Plain && Floored(t)) return; }
            // A floored target gets the longer 6-unit reach, against 4.2 for one standing.
            float reach = Floored(t) ? 6f : 4.2f;
            // Forced skips the reach check, so a forced string can start from any distance.
            if (Vector3.Distance(Combat.Pos(t), Center) > reach && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            // The cooldown is set before the string runs, so it counts down while the coroutine
            // plays.
            cooldownLeft = Random.Range(2.0f, 3.4f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            look.Emote("feral", 3.0f);

            var seq = strings[Random.Range(0, strings.Length)];
            // The string stops early if the target dies or the striker's A is gone.
            for (int i = 0; i < seq.Length && Combat.Alive(t) && A; i++)
            {
                string clip = seq[i];
                float reach = Reach(clip);
                // The extra 0.35 keeps a target sitting right at the clip's reach from setting off
                // a dash.
                if (Vector3.Distance(Combat.Pos(t), A.transform.position) > reach + 0.35f)
                    yield return DashTo(t, reach, 11f, look.RunClip, 0.7f);
                // DashTo can outlast the striker, so A is checked again before the swing.
                if (!A) break;

                bool last = i == seq.Length - 1;
                // Only the last beat passes an empty string as next; earlier beats pass null.
                string next = last ? "" : null;
                yield return Strike(clip, t, v => Hit(v, last, clip), 1.2f, next);
            }

            // The pursuit reuses Hit as a non-last beat, so it always knocks back and never
            // throws.
            yield return Pursue(t, v => Hit(v, false, "nk_pounce"), 10f);
            Finish();
        }

        void Hit(Unit v, bool last, string clip)
        {
            if (!Combat.Alive(v)) return;
            var chest = Combat.Chest(v);
            var dir = FlatTo(Combat.Pos(v));
            bool rising = clip == "nk_claw_upper";

            // $: the claw swipe + the claw-meets-flesh smack on every beat
            HeroSfx.Pick(chest, 1f, new[] { "nr_claw_swipe" });
            // For the upper claw the up vector is the reverse of dir, which flips the slash to
            // rise; a clip ending in _l tilts it -35 degrees, every other clip +35.
            var rot = Quaternion.LookRotation(dir, rising ? -dir : Vector3.up)
                    * Quaternion.Euler(0, 0, clip.EndsWith("_l") ? -35 : 35);
            NR.Fx.NrFx.ClawSlash(chest, rot, last ? 1.4f : 1f);
            HeroSfx.Pick(chest, 1f, new[] { "nr_claw_hit" });

            Hurt(v, last ? 520f : 240f, dir, chest, last ? 2 : -1);

            // Upper throws mostly upward (8 forward, 18 up); every other finisher throws mostly
            // forward (24 forward, 8 up).
            if (last) { Throw(v, dir, rising ? 8f : 24f, rising ? 18f : 8f, 14f); Weight(chest, 0.05f, 3f); }
            else { Combat.Knock(v, dir * 4f, 2f); NR.Fx.ScreenFx.Shake(chest, 1f); }
        }
    }
}
