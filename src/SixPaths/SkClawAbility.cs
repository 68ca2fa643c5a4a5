/*
 * Drives a melee attack made with the ridden avatar's own arm. Update checks each frame that the
 * ability is usable, the avatar is up and the target is close enough, then takes the lock, draws a
 * new cooldown and starts Do. Do plays either the single "ka_claw" clip or one random string from
 * stand; for each clip it dashes in if needed, turns the avatar, times the rider's cast and sound
 * to the hit event, and plays the avatar clip. Swipe resolves each hit, and Settle at the end
 * restores the avatar turn speed that Turn raised.
 */
using System.Collections;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>"Claw" — the avatar's own arm: it closes on the target, turns to it and swipes,
    /// either the one claw clip or a short string of single swipes.</summary>
    public class SkClawAbility : KuramaAbility
    {
        protected override float InitialCooldown => UnityEngine.Random.Range(0.4f, 1.2f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || !AvatarReady) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // Flat distance from the avatar to the target must be within the clip's reach plus 5,
            // unless Forced. For example, with no strike data the reach is 0.65 × 5.5 = 3.575, so
            // the claw fires inside 8.575.
            if (Combat.Flat(Combat.Pos(t) - KPos) > KReach(Clip("ka_claw", "nk_claw_r")) + 5f && !Forced) return;
            if (!TryLock()) return;
            // Forced is consumed here, so one forced request yields one attack; the next cooldown
            // is drawn fresh each use, between 1.6 and 2.6 seconds.
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(1.6f, 2.6f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            // A plain rival raises the avatar first.
            if (Plain) yield return PlainKurama();
            look.Emote("shout", 2f);
            // With a "ka_claw" clip present the attack is that one clip; otherwise one of the
            // three stand strings is picked at random.
            string[] seq = AnimClip.Has("ka_claw") ? new[] { "ka_claw" } : stand[UnityEngine.Random.Range(0, stand.Length)];
            foreach (string clip in seq)
            {
                if (!Combat.Alive(t) || !AvatarReady) break;
                float reach = KReach(clip);
                // The dash only runs when the target is more than reach + 1.5 from A's position,
                // so a target already close is swiped without moving.
                if (Combat.Flat(Combat.Pos(t) - ((UnityEngine.Component)A).transform.position) > reach + 1.5f)
                    yield return DashTo(t, reach, 7f, look.RunClip, 1.2f);
                if (!Combat.Alive(t) || !AvatarReady) break;
                yield return Turn(Combat.Pos(t), 0.35f);
                bool hit = false;
                // The final clip of the string hits harder (820 instead of 650) and throws further
                // (30 instead of 26).
                bool last = clip == seq[seq.Length - 1];
                // Command lines the rider's cast mark up with this hit time, and the claw sound
                // starts 0.11 s ahead of it.
                float at = MoveAbility.EventTime(clip, "hit", 0.5f); Command(at);
                SoundIn(at - 0.11f, () => K ? K.Bone(9) : Center, 1f, "sn_avatar_claw", "nr_claw_swipe");
                // The first "hit" or "impact" event triggers Swipe; the hit flag stops a second
                // event from swiping twice.
                yield return AvatarAct(clip, e => { if (!hit && (e == "hit" || e == "impact")) { hit = true; Swipe(clip, last); } }, 1f, new[] { "hit" }, 0.5f, 0.12f);
                if (!hit) Swipe(clip, last); // the swipe must land even if this build's clip has no hit event
            }
            Settle();
            Finish();
        }

        private static readonly string[][] stand =
        {
            new[] { "nk_claw_r", "nk_claw_l" },
            new[] { "nk_claw_l", "nk_claw_r", "nk_claw_double" },
            new[] { "nk_claw_r", "nk_claw_upper" },
        };

        /// <summary>One raking pass down the named arm, its direction read from the clip's swipe events.</summary>
        private void Swipe(string clip, bool last)
        {
            BigAvatar b = K; if (!b) return;
            bool spine = clip.Contains("upper");
            bool left = clip.EndsWith("_l");
            // Without a hit event point, the default offset is mirrored by arm: x is -0.35 for a
            // "_l" clip and 0.35 otherwise.
            Vector3 at = b.EventPoint(clip, "hit", new Vector3(left ? -0.35f : 0.35f, 1.2f, 0.75f));
            Vector3 f = b.Forward;
            // The slash travels across the front, unless the clip's swipe events give its direction.
            Vector3 side = Vector3.Cross(Vector3.up, f);
            // Cross(up, forward) points to the avatar's right, so a left-arm swipe travels right
            // and a right-arm swipe travels left.
            Vector3 travel = left ? side : -side;
            if (KEvent(clip, "swipe", 0, out Vector3 a) && KEvent(clip, "swipe_end", 0, out Vector3 z))
            {
                Vector3 d = z - a; d.y = 0f;
                // The swipe events replace the default only when their flat span is longer than
                // 0.1, so coincident points keep the side direction.
                if (d.sqrMagnitude > 0.01f) travel = d.normalized;
            }
            // Knock-back leans more across than forward: 0.55 forward plus 0.85 along the travel,
            // normalized.
            Vector3 push = (f * 0.55f + travel * 0.85f).normalized;
            Fx.SnFx.ClawSlash(at + Vector3.up * 0.6f,
                Quaternion.LookRotation(f, spine ? -f : Vector3.up) * Quaternion.Euler(0f, 0f, left ? -35f : 35f), 4.5f);
            int n = 0;
            foreach (Unit t in InFront(KReach(clip) + 2.5f, 110f, at, 3.8f))
            {
                Vector3 c = Combat.Chest(t);
                n++;
                // When Hurt returns false the unit is thrown: an upper swipe throws along the
                // forward with high lift (22), others along push with low lift (10).
                if (!Hurt(t, last ? 820f : 650f, push, c, (UnityEngine.Random.value < 0.5f) ? 3 : 2, false))
                {
                    if (spine) Throw(t, f, 8f, 22f, 14f);
                    else Throw(t, push, last ? 30f : 26f, 10f, 14f);
                }
            }
            // n counts the enemies struck; with none, only a screen shake at the swipe point is
            // played.
            if (n > 0) { HeroSfx.Pick(at, 1f, "nr_claw_hit"); Weight(at, 0.06f, 12f, false, false); }
            else ScreenFx.Shake(at, 6f);
        }
    }
}
