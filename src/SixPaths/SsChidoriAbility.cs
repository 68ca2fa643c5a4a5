/*
 * Holds three lightning abilities built the same way: Update checks the target or the crowd, takes
 * TryLock, rerolls the cooldown and starts Do. Do wraps a clip between Begin and Finish and fires
 * the effect on a matching clip event, or once afterwards if none came. Chidori charges a hand
 * effect, dashes in with afterimages when the target is out of strike reach, strikes, and after a
 * landed fallback-clip strike slides on through. Senbon throws two needles at each of up to nine
 * targets, and Current bursts around him when three enemies crowd in.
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
    /// Chidori: lightning gathers in the hand, then he dashes in if the target is out of reach and
    /// drives the strike home. A landed hit craters the ground and carries him through the target.
    public class SsChidoriAbility : SasukeAbility
    {
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 7f);

        /// <summary>
        /// Holds the charged hand effect while a cast runs, so Update can switch it off if the cast
        /// is interrupted.
        /// </summary>
        SsChidori live;

        protected override void Update()
        {
            base.Update();
            // When another ability, or none, is running, this cast is no longer live, so its
            // effect is turned off here rather than left to Do's own Off call.
            if (live && NRAbility.Running(unit) != this) { live.Off(); live = null; }
            if (!Usable || !Ready) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            // The range check uses full 3D distance, 3.5 to 17, where the other abilities here use
            // flat distance.
            if ((d < 3.5f || d > 17f) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(10f, 13f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            yield return Sheathe();
            look.Emote("focus", 3f);

            string form = C("ss_chidori_charge", "nr_rasengan_form");
            Transform hand = ChidoriHand(form);
            SsChidori ch = null;
            yield return Play(form, t, e =>
            {
                // The first of form, charge or spark creates the effect; once ch is set, later
                // events don't spawn a second one.
                if ((e == "form" || e == "charge" || e == "spark") && !ch && (bool)hand)
                {
                    ch = SsChidori.On(hand, 1f, true);
                    NrFx.HandLines(hand, SelbezoAbility.Len(form, 1.2f) * 0.8f, SasukeAbility.Lightning);
                    HeroSfx.Pick(A.ChestPos, 1f, "ss_chidori_form", "nr_rasengan_form");
                }
            }, 1f, 0f, new[] { "form", "full" }, 1.1f, 0.06f);
            // Fallback when the clip raised none of those events; this path plays the sound but
            // draws no hand lines.
            if (!ch && (bool)hand) { ch = SsChidori.On(hand, 1f, true); HeroSfx.Pick(A.ChestPos, 1f, "ss_chidori_form", "nr_rasengan_form"); }
            live = ch;
            look.Emote("shout", 2f);

            string run = C("ss_chidori_run", "nr_rasengan_run");
            string strike = C("ss_chidori_strike", "nr_rasengan_strike");
            // The fallback strike clip has a fixed reach of 1.99 times the avatar scale, while the
            // own clip asks Reach. At scale 1.5 the fallback reach is 2.985, so the dash starts
            // when the flat gap is over 3.285.
            float reach = strike == "nr_rasengan_strike" ? 1.99f * A.Scale : Reach(strike);
            if (Combat.Alive(t) && Combat.Flat(Combat.Pos(t) - A.transform.position) > reach + 0.3f)
            {
                HeroSfx.Pick(A.ChestPos, 1f, "ss_chidori_hold", "nr_rasengan_hold");
                // Afterimages run alongside the dash and are stopped when it returns; Ghosts also
                // ends itself after 1.4 seconds.
                Coroutine trail = StartCoroutine(Ghosts(1.4f));
                yield return DashTo(t, reach, 17f, run, 1.6f);
                StopCoroutine(trail);
            }
            bool landed = false;
            // landed becomes true only if Strike calls back with a victim, and Hit applies all of
            // the damage.
            if (Combat.Alive(t))
                yield return Strike(strike, t, v => { landed = true; Hit(v, hand); }, 1.1f);
            // The slide-through follows only a landed strike with the fallback clip: 3.2 times the
            // scale over 0.18 seconds.
            if (landed && A && strike != "ss_chidori_strike")
                yield return Through(3.2f * A.Scale, 0.18f);

            if (ch) ch.Off();
            // Cleared so Update's interruption check doesn't act on an effect that is already off.
            live = null;
            Finish();
        }

        IEnumerator Ghosts(float max)
        {
            // again makes the second hold sound play once, on the first tick past 0.8 seconds.
            float t0 = Now; bool again = false;
            while (A && Now - t0 < max)
            {
                // Any exception from the ghost effect is caught, so one failure doesn't end the
                // trail.
                try { MoveKit.Ghost(A, new Color(0.55f, 0.75f, 1f, 0.40f), 0.25f); } catch { }
                if (!again && Now - t0 > 0.8f) { again = true; HeroSfx.Pick(A.ChestPos, 0.9f, "ss_chidori_hold", "nr_rasengan_hold"); }
                yield return Wait(0.07f);
            }
        }

        IEnumerator Through(float dist, float seconds)
        {
            Vector3 from = A.transform.position;
            Vector3 to = ClearTo(from, from + Fwd * dist);
            float t0 = Now;
            while (A && Now - t0 < seconds)
            {
                // Ease-out curve k = 1 − (1 − t)²: halfway through the time the body has covered
                // 0.75 of the distance.
                float k = (Now - t0) / seconds; k = 1f - (1f - k) * (1f - k);
                // Each step is set to the floor height at that point, so the slide follows the
                // terrain.
                Vector3 p = Vector3.Lerp(from, to, k); p.y = HeroLook.FloorAt(p);
                A.Place(p, look.AvatarYaw);
                yield return null;
            }
            // The last placement puts him exactly at the end point, since the final frame usually
            // stops short of k = 1.
            if (A) A.Place(to, look.AvatarYaw);
        }

        void Hit(Unit v, Transform hand)
        {
            // The burst centres on the hand when there is one, else on the victim's chest; k is
            // the flat direction toward the victim.
            Vector3 p = hand ? hand.position : Combat.Chest(v);
            Vector3 k = FlatTo(Combat.Pos(v));
            if (HeroSfx.Has("ss_chidori_hit")) HeroSfx.Exact(p, 1f, "ss_chidori_hit");
            else HeroSfx.Pick(p, 1f, "nr_rasengan_hit");
            SsFx.ChidoriHit(p, k, 1f);
            Weight(p, 0.11f, 14f, true, false);
            if (!Combat.Alive(v)) return;
            NrCombat.Spray(v, p, k, 1.6f);
            SsFx.ChidoriCurrent(v.data && v.data.torso ? v.data.torso : null, 1.6f, 0.5f);
            // When Hurt returns true, the crater, blast and throw are skipped; the sound, effects
            // and spray above have already played.
            if (Hurt(v, 1600f, k, p)) return;
            // The ground point is taken now, before Throw moves the victim, because the crater is
            // placed 0.12 seconds later.
            Vector3 g = Combat.Ground(Combat.Pos(v) + Vector3.up);
            HeroRunner.Delay(0.12f, () =>
            {
                // The delayed call is skipped if the unit is gone by then.
                if (!unit) return;
                SsJutsu.Crater(g, 2.2f, 1.1f, CraterKind.Pit);
                NrCombat.Blast(unit, p, 3.5f, 14f, 5f, 200f, v);
            });
            Throw(v, k, 30f, 9f, 18f);
        }
    }

    /// Chidori Senbon: needles of lightning thrown at the target and at up to eight enemies in the arc
    /// ahead, two needles each. A hit that doesn't kill numbs and knocks back.
    public class SsSenbonAbility : SasukeAbility
    {
        protected override float InitialCooldown => UnityEngine.Random.Range(2f, 5f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            // Needs a flat range of 6 to 26 and sight from the chest; Forced overrides both.
            if ((d < 6f || d > 26f || !HeroAbility.Sight(A.ChestPos, t)) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(7f, 10f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            yield return Sheathe();
            look.Emote("glare", 1.5f);
            string ch = C("ss_chidori_senbon", "nr_throw_kunai");
            Transform hand = ChidoriHand(ch);
            bool thrown = false;
            // thrown stops a second volley when both a throw and a fire event occur.
            yield return Play(ch, t, e => { if (!thrown && (e == "throw" || e == "fire")) { thrown = true; Throw(hand, t); } }, 1f, 0f, new[] { "throw" }, 0.3f, 0.06f);
            if (!thrown) Throw(hand, t);
            Finish();
        }

        void Throw(Transform hand, Unit t)
        {
            if (!A) return;
            Vector3 from = hand ? hand.position : A.ChestPos;
            // With no living target, the aim falls back to a point 10 ahead, so FlatTo gives the
            // current facing.
            Vector3 at = FlatTo(Combat.Alive(t) ? Combat.Pos(t) : A.transform.position + Fwd * 10f);
            List<Unit> targets = InArc(A.transform.position, at, 26f, 28f).Take(8).ToList();
            // The target is put first if the arc missed it, so the list can reach nine.
            if (Combat.Alive(t) && !targets.Contains(t)) targets.Insert(0, t);
            if (targets.Count == 0) return;
            List<Vector3> aim = new List<Vector3>();
            List<Unit> who = new List<Unit>();
            // Two entries per target, each aimed within 0.25 of the chest, keep aim and who
            // index-aligned so the hit callback's index maps back to its unit. For targets [t, a],
            // needles 0 and 1 belong to t and 2 and 3 to a.
            foreach (Unit e in targets)
                for (int i = 0; i < 2; i++)
                { aim.Add(Combat.Chest(e) + UnityEngine.Random.insideUnitSphere * 0.25f); who.Add(e); }
            HeroSfx.Pick(from, 0.9f, "ss_senbon_throw", "nr_kunai_throw");
            int sounds = 0;
            SsFx.Senbon(from, aim.ToArray(), (i, p) =>
            {
                // An out-of-range index or a dead unit is ignored, so the second needle on a unit
                // killed by the first does nothing.
                if (i < 0 || i >= who.Count || !Combat.Alive(who[i])) return;
                Unit e = who[i]; Vector3 k = FlatTo(Combat.Pos(e));
                // Only the first three needles that land play a hit sound.
                if (sounds++ < 3) HeroSfx.Pick(p, 0.7f, "ss_senbon_hit", "nr_kunai_hit");
                if (Hurt(e, 170f, k, p, -1, false)) return;
                SsJutsu.Numb(e, 0.9f);
                Combat.Knock(e, k * 2.5f, 1f);
            });
        }
    }

    /// Chidori Nagashi: lightning discharged from his whole body when at least three enemies are close.
    /// Everyone in the radius is hurt, weaker toward the edge; survivors are numbed and thrown.
    public class SsCurrentAbility : SasukeAbility
    {
        const float Radius = 5.5f;
        protected override float InitialCooldown => UnityEngine.Random.Range(2f, 4f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            // The trigger counts enemies within 3.6, while the burst itself reaches 5.5.
            if (Combat.EnemiesIn(unit, Center, 3.6f).Count < 3 && !Forced) return;
            if (!TryLock()) return;
            Forced = false; cooldownLeft = UnityEngine.Random.Range(9f, 12f);
            StartCoroutine(Do());
        }

        IEnumerator Do()
        {
            Begin();
            // Marks the unit untouchable for 1.2 seconds from the start of the cast.
            MoveKit.Untouchable[unit] = Time.time + 1.2f;
            yield return Sheathe();
            look.Emote("shout", 1.2f);
            string ch = C("ss_chidori_current", "nk_tail_burst", "nr_idle");
            bool burst = false;
            // The clip is played with no target, since the burst centres on him.
            yield return Play(ch, null, e => { if (!burst && (e == "burst" || e == "current" || e == "hit")) { burst = true; Burst(); } }, 1f, 0f, new[] { "burst" }, 0.3f, 0.06f);
            if (!burst) Burst();
            Finish();
        }

        void Burst()
        {
            if (!A) return;
            Vector3 o = A.transform.position;
            SsFx.ChidoriCurrent(A.B[1] ? A.B[1] : A.transform, Radius, 0.8f);
            HeroSfx.Pick(A.ChestPos, 1f, "ss_chidori_current", "nr_transform_burst");
            Weight(A.ChestPos, 0.06f, 10f, false, false);
            foreach (Unit e in Combat.EnemiesIn(unit, o, Radius))
            {
                if (!Combat.Alive(e)) continue;
                Vector3 k = Combat.Pos(e) - o; k.y = 0f;
                // Falloff runs from full strength at the centre to half at the edge. An enemy 2.75
                // away gets f = 0.75: 315 damage, and the first two throw values scaled the same
                // way.
                float f = 1f - Mathf.Clamp01(k.magnitude / Radius) * 0.5f;
                // An enemy at the exact centre has no flat direction, so it is thrown along his
                // facing instead.
                if (!Hurt(e, 420f * f, k, Combat.Chest(e), -1)) { SsJutsu.Numb(e, 1.3f); Throw(e, k.sqrMagnitude > 0.0001f ? k : Fwd, 14f * f, 6f * f, 10f); }
            }
        }
    }
}
