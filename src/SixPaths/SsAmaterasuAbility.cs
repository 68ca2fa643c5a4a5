/*
 * Decides each frame whether to cast black fire and then runs the cast as a coroutine. Update
 * needs a living target 5 to 32 flat units away, a reason to spend it (600 or more max health, or
 * three or more enemies within 4 of the target), no SsBurn already on the target, and sight from
 * the head; Forced overrides these checks but not TryLock. Do takes the target plus its two
 * nearest neighbours, plays the clip, and lights them all once through Ignite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths
{
    /// Amaterasu: black fire lit by his gaze on the target and on up to two enemies nearest it.
    /// The first flame is the largest and burns longest. Used on big targets or on a crowd.
    public class SsAmaterasuAbility : SasukeAbility
    {
        public const float Seconds = 8f;
        protected override bool AnyPhase => true;
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 8f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            bool wants = t.data.maxHealth >= 600f || Combat.EnemiesIn(unit, Combat.Pos(t), 4f).Count >= 3;
            // A target that already carries SsBurn is passed over, so a burning unit isn't relit.
            if ((d < 5f || d > 32f || !wants || t.GetComponent<SsBurn>() || !HeroAbility.Sight(A.HeadPos, t)) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            // Each cast rerolls the cooldown to 12–16 seconds, longer than the 4–8 second first
            // wait.
            cooldownLeft = UnityEngine.Random.Range(12f, 16f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 1.5f);
            List<Unit> targets = Combat.EnemiesIn(unit, Combat.Pos(t), 4f)
                .Where(e => Combat.Alive(e) && e != t).OrderBy(e => (Combat.Pos(e) - Combat.Pos(t)).sqrMagnitude).Take(2).ToList();
            // The neighbours were ranked by squared distance to t and capped at two; t goes in
            // front so Ignite gives it the larger flame.
            targets.Insert(0, t);
            if (!Su) yield return Sheathe();
            string am = C("ss_amaterasu", "md_limbo", "nr_sign_clone");
            RiderPlay(am);
            // lit keeps Ignite to one call per cast; flashed keeps EyeFlash to one, whether a
            // stare event comes first or only an ignite-type event arrives.
            bool lit = false, flashed = false;
            yield return Play(am, t, e =>
            {
                if (!flashed && e == "stare")
                {
                    flashed = true; EyeFlash();
                    return;
                }
                if (lit || !(e == "ignite" || e == "gaze" || e == "cast" || e == "limbo" || e == "sign")) return;
                if (!flashed) { flashed = true; EyeFlash(); }
                lit = true;
                Ignite(targets);
            }, 1f, 0f, new[] { "ignite" }, 0.5f, 0.06f);
            // Fallback for a clip that raised none of the ignite-type events, so the targets still
            // burn.
            if (!lit) Ignite(targets);
            RiderRest();
            look.Emote("glare", 1.5f);
            Finish();
        }

        void Ignite(List<Unit> targets)
        {
            if (!A) return;
            if ((bool)SL) SL.BleedUntil = Time.time + 7f;
            SsFx.Gaze(Su && Su.Rider ? Su.Rider.B[3] : A.B[3], false);   // the rider's eyes if he's aboard, else his own head
            bool first = true;
            foreach (Unit e in targets)
            {
                // A dead entry is skipped without clearing first, so the large flame goes to the
                // first living target.
                if (!Combat.Alive(e)) continue;
                Vector3 c = Combat.Chest(e);
                // With three live targets, the first gets scale 1.4 and an 8 second burn, and each
                // other gets 1 and 5.6.
                SsFx.Amaterasu(c, first ? 1.4f : 1f, 5f);
                if (first) SoundIn(0.115f, () => c, "ss_amaterasu_ignite", "nr_transform_leak", 1f);
                SsJutsu.Burn(e, unit, first ? 8f : 5.6f);
                first = false;
            }
        }
    }
}
