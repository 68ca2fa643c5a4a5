/*
 * Raises a line of ground spikes toward the target, timed to the clip. The spikes go up Warn
 * seconds before the clip's erupt (or slam) time, from a separate coroutine, or after the clip if
 * that hasn't happened. SsFx.Kagutsuchi calls back with a point for each spike. The callback reads
 * the latest spike and its height from the returned effect, strikes each enemy near it once, pins
 * up to two on that spike, and hurts, throws and burns the rest. The cast flag shared by CastAt
 * and Do keeps Spikes to one run.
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
    /// Kagutsuchi: a line of spikes erupts along the ground toward the target. At each spike up to two
    /// enemies are pinned on it and burn; the others it catches are hurt, thrown and set burning.
    public class SsKagutsuchiAbility : SasukeAbility
    {
        const float Length = 18f;
        const float Warn = 0.30f;
        /// <summary>
        /// An instance field, because CastAt and Do's fallback must both see it.
        /// </summary>
        bool cast;
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 7f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            // Flat range is 4 to 17, one short of the spike line's length.
            if ((d < 4f || d > Length - 1f) && !Forced) return;
            // a lone, small target on the line isn't worth it; a crowd or a big target is
            if (OnLine(Center, FlatTo(Combat.Pos(t)), Length, 1.6f).Count < 2 && t.data.maxHealth < 1500f && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(10f, 14f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("glare", 2f);
            yield return Sheathe();
            if (SL) SL.BleedUntil = Time.time + 5f;
            string mg = C("ss_kagutsuchi", "mg_wood", "md_staff_smash");
            // The eruption time is the clip's erupt point, else its slam point, else 0.55.
            float knock = SsScene.At(mg, "erupt", SsScene.At(mg, "slam", 0.55f));
            // The sound is scheduled 0.05 before the eruption, at a point 3 ahead.
            SoundIn(knock - 0.05f, () => A ? A.transform.position + Fwd * 3f : Center,
                "ss_kagutsuchi", "md_wood_erupt");
            cast = false;
            // Spikes start Warn (0.30) before the eruption. At 0.55 they go up at 0.25; if the
            // eruption time is under 0.30, s ≤ 0 and CastAt fires at once.
            StartCoroutine(CastAt(knock - Warn, t));
            yield return Play(mg, t, e =>
            {
                if (e == "stare") { EyeFlash(); Gaze(false); }
            }, 1f, 0f, new[] { "stare" }, 0.2f, 0.06f);
            // Fallback if the timed coroutine hasn't cast by the end of the clip.
            if (!cast) { cast = true; Spikes(t); }
            Finish();
        }

        /// Pins the body on the spike at a height along it; the pin holds while the spike grows and
        /// lets go once it has grown and sunk back below the warn fraction.
        static bool Impale(Unit e, Transform spike, float len)
        {
            if (!e || !e.data || !e.data.mainRig || len <= 0.1f) return false;
            // low is the lowest fraction of the spike's length the body may sit at: higher for a
            // tall body and for a short or tilted spike, with spike.up.y floored at Warn. At scale
            // 1 on an upright spike of length 4, low = 1.55 / 4 = 0.3875.
            float low = 1.55f * Mathf.Max(0.5f, e.transform.localScale.y) / (len * Mathf.Max(Warn, spike.up.y));
            // The body's own projected position along the spike, or low if that is higher, clamped
            // to 0.55–0.9. A projection of 0.3 against a low of 0.3875 gives 0.3875, which is
            // raised to 0.55.
            float frac = Mathf.Clamp(Mathf.Max(Vector3.Dot(e.data.mainRig.position - spike.position, spike.up) / len, low), 0.55f, 0.9f);
            bool grown = false;
            // The pin point follows the spike's current height, so the body rises as the spike
            // grows.
            return NRImpaled.Pin(e, () => spike.position + spike.up * spike.localScale.y * frac, () =>
            {
                if (!spike) return false;
                float h = spike.localScale.y;
                // The hold keeps the pin until the spike has passed 0.6 of its length, then until
                // it sinks to Warn (0.3) of it.
                if (h > len * 0.6f) grown = true;
                return !grown || h > len * Warn;
            }) != null;
        }

        IEnumerator CastAt(float s, Unit t)
        {
            if (s > 0f) yield return Wait(s);
            if (!cast && A) { cast = true; Spikes(t); }
        }

        void Spikes(Unit t)
        {
            if (!A) return;
            Vector3 from = A.transform.position + Fwd * (1.2f * A.Scale);
            Vector3 fwd = Combat.Alive(t) ? FlatTo(Combat.Pos(t)) : Fwd;
            // Shared across all callbacks, so an enemy near two spikes is struck only once.
            HashSet<Unit> hit = new HashSet<Unit>();
            ScreenFx.Shake(from, 8f);
            int sounds = 0;
            bool own = HeroSfx.Has("ss_kagutsuchi");
            SsKagutsuchi k = null;
            // k is declared first so the callback can read it; until the returned effect is
            // stored, k is null and a callback works with no spike and zero length.
            k = SsFx.Kagutsuchi(from, fwd, Length, p =>
            {
                if (!this || !unit) return;
                if (!own && sounds++ % 4 == 0) HeroSfx.Pick(p, 0.7f, "nr_ground_crack");
                Transform spike = k ? k.LastSpike : null;
                float len = k ? k.LastHeight : 0f;
                int pinned = 0;
                // The search radius is the spike length, at least 1.8; ToList takes a snapshot
                // before pinning and throwing begin.
                foreach (Unit e in Combat.EnemiesIn(unit, p + Vector3.up, Mathf.Max(1.8f, len)).ToList())
                {
                    if (!Combat.Alive(e)) continue;
                    // An enemy counts as caught within 1.8 flat of the point, or within 0.8 of the
                    // spike's length.
                    bool near = (Combat.Pos(e) - p).sqrMagnitude < 1.8f * 1.8f
                        || (spike && e.data && e.data.mainRig && NRImpaled.ToSpike(spike.position, spike.up, len, e.data.mainRig.position) < 0.8f);
                    if (!near || !hit.Add(e)) continue;
                    Vector3 d = Combat.Pos(e) - from; d.y = 0f;
                    if (spike && pinned < 2 && Impale(e, spike, len))
                    {
                        pinned++;
                        // A successful pin holds the latest spike up for 2.6.
                        k.HoldLast(2.6f);
                        Hurt(e, 520f, Vector3.up, Combat.Chest(e), -1, false);
                        if (Combat.Alive(e)) SsJutsu.Burn(e, unit, 3f);
                    }
                    else if (!Hurt(e, 520f, Vector3.up, Combat.Chest(e), 2, false)) { Throw(e, d, 5f, 17f, 12f); SsJutsu.Burn(e, unit, 4f); }
                }
            });
        }
    }
}
