/*
 * Casts a straight lightning thrust from the hand toward the target and, when the arc ahead holds
 * more than one enemy, a delayed sweep of four more blades. Update checks a flat range of 4.5 to
 * 14.5 and sight. Do plays the clip, lights the hand on a charge event, and fires Extend once, on
 * the first fire-type event or after the clip. Extend hits the line and returns its flat
 * direction, which Sweep turns in 16° steps toward one random side, hitting each enemy once across
 * all four blades.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.SixPaths
{
    /// Chidori Spear: a thrust of lightning along a straight line, hurting, numbing and throwing
    /// everyone on it. If more than one enemy stands in the arc ahead, four more blades sweep out to
    /// one side, 16° apart.
    public class SsSpearAbility : SasukeAbility
    {
        const float Length = 15f;
        protected override float InitialCooldown => UnityEngine.Random.Range(3f, 6f);
        /// <summary>
        /// As in Chidori, lets Update turn off the hand effect when the cast is interrupted.
        /// </summary>
        SsChidori live;

        protected override void Update()
        {
            base.Update();
            if (live && NRAbility.Running(unit) != this) { live.Off(); live = null; }
            if (!Usable || !Ready) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            if ((d < 4.5f || d > Length - 0.5f || !HeroAbility.Sight(A.ChestPos, t)) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(9f, 12f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            yield return Sheathe();
            look.Emote("glare", 2f);
            string spear = C("ss_chidori_spear", "md_staff_thrust", "nr_jab");
            Transform hand = ChidoriHand(spear);
            SsChidori ch = null;
            bool shot = false;
            Vector3 dir = Fwd;
            yield return Play(spear, t, e =>
            {
                // The charge event creates the effect once and returns, so it can't also count as
                // a fire event.
                if (e == "charge" && !ch && (bool)hand)
                { ch = SsChidori.On(hand, 0.8f, true); live = ch; HeroSfx.Pick(A.ChestPos, 0.8f, "ss_chidori_hold", "nr_rasengan_hold"); return; }
                if (shot || !(e == "extend" || e == "fire" || e == "hit" || e == "throw")) return;
                shot = true;
                dir = Extend(hand, t);
                // The sweep needs more than one enemy in the arc and starts 0.12 seconds later
                // from its own coroutine.
                if (A && InArc(A.transform.position, dir, Length, 60f).Count > 1) StartCoroutine(Sweep(hand, dir, 0.12f));
            }, 1f, 0f, new[] { "extend" }, 0.35f, 0.06f);
            // The fallback thrust never starts a sweep.
            if (!shot) dir = Extend(hand, t);
            if (ch) ch.Off();
            live = null;
            Finish();
        }

        Vector3 Extend(Transform hand, Unit t)
        {
            Vector3 from = hand ? hand.position : A.ChestPos;
            Vector3 to = (Combat.Alive(t) ? Combat.Chest(t) : from + Fwd * Length);
            // The visual uses k, tilt included; the hits, throws and returned direction use flat,
            // with y zeroed.
            Vector3 k = (to - from).normalized, flat = k; flat.y = 0f;
            SsFx.ChidoriSpear((bool)hand ? hand : A.transform, k, Length, 0.5f);
            HeroSfx.Pick(from, 1f, "ss_chidori_spear", "nr_whoosh_l");
            int sounds = 0;
            foreach (Unit e in OnLine(from, flat, Length, 0.8f))
            {
                Vector3 p = Combat.Chest(e);
                // Only the first enemy on the line gets the hit burst.
                if (sounds == 0) SsFx.ChidoriHit(p, flat, 0.8f);
                if (sounds++ < 3) HeroSfx.Pick(p, 0.8f, "ss_sword_hit", "nr_kunai_hit");
                if (!Hurt(e, 760f, flat, p)) { SsJutsu.Numb(e, 0.4f); Throw(e, flat, 12f, 5f, 8f); }
                SsFx.ChidoriCurrent(e.data && e.data.torso ? e.data.torso : null, 1f, 0.3f);
            }
            // The weight is placed 4 along the line, with the flag set when two or more were hit.
            if (sounds > 0) Weight(from + flat * 4f, 0.07f, 9f, sounds > 1, false);
            return flat;
        }

        IEnumerator Sweep(Transform hand, Vector3 dir, float after)
        {
            yield return Wait(after);
            if (!A) yield break;
            float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            HashSet<Unit> hit = new HashSet<Unit>();
            HeroSfx.Pick(A.ChestPos, 0.9f, "ss_sword_slash", "nr_whoosh_m");
            int sounds = 0;
            // With side = 1 the blades point 16, 32, 48 and 64 degrees around the vertical from
            // dir; the loop stops early if A is gone.
            for (int i = 1; i <= 4 && A; i++)
            {
                Vector3 d = Quaternion.Euler(0f, side * 16f * i, 0f) * dir;
                SsFx.ChidoriSpear(hand ? hand : A.transform, d, Length, 0.18f);
                foreach (Unit e in OnLine(A.transform.position, d, Length, 1.2f))
                    if (hit.Add(e))
                    {
                        // The knockback is sideways, perpendicular to the blade toward the sweep
                        // side, plus a little along it.
                        Vector3 k = Vector3.Cross(Vector3.up, d) * side;
                        if (sounds++ < 3) HeroSfx.Pick(Combat.Chest(e), 0.8f, "ss_sword_hit", "nr_kunai_hit");
                        if (!Hurt(e, 620f, k, Combat.Chest(e), 3, false)) Throw(e, k + d * 0.3f, 16f, 6f, 10f);
                    }
                yield return Wait(0.05f);
            }
        }
    }
}
