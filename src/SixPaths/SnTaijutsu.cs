using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.SixPaths {
    // Taijutsu combo: chains the hero's own strike clips into a string that ends in a finisher.
    // Every blow also drives a chakra limb out of the striking hand or foot.
    public class SnTaijutsuAbility : SnAbility {
        static readonly string[][] strings = {
            new[] { "sn_jab", "sn_straight", "sn_finisher" },
            new[] { "sn_jab", "sn_uppercut", "sn_kick_spin", "sn_finisher" },
            new[] { "sn_kick_round", "sn_straight", "sn_finisher" },
            new[] { "sn_straight", "sn_kick_spin", "sn_finisher" },
            new[] { "sn_jab", "sn_kick_round", "sn_uppercut" },
        };
        // Stand-in clips for when the hero's own clip isn't there.
        static readonly Dictionary<string, string> stand = new Dictionary<string, string> {
            { "sn_jab", "nr_jab" }, { "sn_straight", "nr_cross" }, { "sn_uppercut", "nr_uppercut" },
            { "sn_kick_round", "nr_kick_round" }, { "sn_kick_spin", "nr_kick_spin" }, { "sn_finisher", "nr_cross" },
        };
        static string C(string n) {
            if (AnimClip.Has(n)) return n;
            return stand.TryGetValue(n, out var s) ? s : n;
        }

        protected override float InitialCooldown => Random.Range(0.6f, 1.6f);

        protected override void Update(){
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // a lying opponent: prefer someone standing nearby
            if (HeroAbility.Lying(t) && !Forced) {
                // Falls back to the lying target when nobody stands within seven metres; in plain
                // mode a lying target then cancels the cast.
                t = StandingNear(7f, t) ?? t;
                if (Plain && HeroAbility.Lying(t)) return;
            }
            // close range only, unless forced
            var dist = Vector3.Distance(Combat.Pos(t), Center);
            if (dist > 3.6f && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            // Cooldown is set before the coroutine starts, so the next Update can't start a second
            // combo while this one runs.
            cooldownLeft = Random.Range(2.6f, 4.2f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            look.Emote("determined", 3f);

            var seq = strings[Random.Range(0, strings.Length)];
            int i = 0;
            while (i < seq.Length && Combat.Alive(t) && A) {
                var clip = C(seq[i]);
                // The last clip in the string is the finisher, even for the string that ends in an
                // uppercut.
                bool last = i == seq.Length - 1;
                bool kick = clip.Contains("kick") || clip.Contains("knee");
                float reach = Standoff(clip);
                // Only close in when the target is beyond reach plus a small margin, so blows that
                // are already in range don't start with a dash.
                if (Combat.Flat(Combat.Pos(t) - A.transform.position) > reach + 0.35f)
                    yield return DashTo(t, reach, 9f, look.RunClip, 0.8f);
                // After the dash the gap may still be too wide (target knocked away or moving);
                // the combo ends rather than swinging at air.
                if (!A || !Combat.Alive(t) || Combat.Flat(Combat.Pos(t) - A.transform.position) > reach + 1.2f * A.Scale) break;
                if (last) {
                    look.Emote("shout", 0.9f);
                    if (SL) SL.Glow(2);
                    NrFx.HandLines(kick ? A.B[15] : Palm, 0.5f, Gold);
                    HeroSfx.Pick(A.ChestPos, 0.6f, "nr_chakra_flare");  // the finisher winds up its own charge
                }
                yield return Strike(clip, t, v => Hit(v, last, kick), last ? 1.0f : 1.15f,
                                    last ? "" : null);
                i++;
            }
            if (SL) SL.Glow(0);
            yield return Pursue(t, v => Hit(v, false, false), 10f);
            Finish();
        }

        // One blow lands: damage (the last one at full force), the impact and its sound, and
        // the same force carried on by a chakra limb from the striking hand or foot.
        void Hit(Unit v, bool last, bool kick) {
            if (!Combat.Alive(v) || !A) return;
            var p = Combat.Chest(v);
            Vector3 dir = FlatTo(Combat.Pos(v));
            // clones hit at half force
            float ill = IsClone ? .5f : 1f;
            Hurt(v, (last ? 560f : 210f) * ill, dir, p, -1, last);
            SnFx.Impact(p, dir, last ? 1.4f : .7f);
            HeroSfx.Pick(p, last ? 1f : .85f, last ? "sn_fist_finisher" : kick ? "nr_kick_h" : "nr_punch_m",
                last ? "nr_punch_h" : kick ? "nr_kick_h" : "nr_punch_m");
            // Clones throw no chakra limb, so their blows reach only the struck target.
            if (!IsClone) ChakraLimb(kick, p, dir, last ? 6.5f : 3.2f, skip: v, big: last);
            if (last) { Throw(v, dir, 32f, 9f, 12f); Weight(p, .07f, 5f, true); }
            else { Combat.Knock(v, dir * 3.5f, 1f); ScreenFx.Shake(p, .8f); }
        }
        // A chakra limb driven from a real bone: a lance out of the hand at the impact point,
        // and a line segment across the arc so anyone in front of it gets it too.
        void ChakraLimb(bool kick, Vector3 p, Vector3 dir, float length, Unit skip, bool big) {
            Transform bone = kick ? A.B[15] : Palm;
            if (!bone) return;
            var arm = NR.Fx.SnChakraArm.Make(bone, big ? 1.5f : .9f);
            if (arm) StartCoroutine(Jab(arm, p + dir * length, big ? .18f : .08f));
            SnAbility.Variant(p, big ? 1f : .8f, "sn_chakra_fist", kick != false ? 1 : 0, "nr_whoosh_s");
            foreach (var e in Combat.EnemiesIn(unit, p + dir * length * .5f, length * .5f + 1f)) {
                if (e == skip || !Combat.Alive(e)) continue;
                Vector3 rel = Combat.Pos(e) - p; rel.y = 0;
                float along = Vector3.Dot(rel, dir);
                // Keeps only enemies from just behind the impact point to a little past the limb's
                // tip.
                if (along < -.3f || along > length + .5f) continue;
                // The cross product's magnitude is the sideways distance from the limb line for a
                // unit dir, so this caps the limb's width.
                if (Vector3.Cross(dir, rel).magnitude > (big ? 1.6f : 1.1f)) continue;
                var ch = Combat.Chest(e);
                Hurt(e, big ? 380f : 150f, dir, ch, -1, big);
                SnFx.Impact(ch, dir, big ? 1f : .5f);
                if (big) Throw(e, dir, 26f, 8f, 10f); else Combat.Knock(e, dir * 5f, 1f);
            }
        }
        IEnumerator Jab(NR.Fx.SnChakraArm arm, Vector3 tip, float hold) {
            yield return arm.Reach(tip, .07f); yield return Wait(hold);
            if (arm) yield return arm.Retract(.16f);
        }
    }

    // Orb barrage: spheres gathered in front of him fire on the clip's "fire" events, one per
    // volley, and the last volley sends all that are left. An erased sphere is a real explosion
    // at the point it dies, with the erase sound capped when many die together.
    public class SnOrbBarrageAbility : SnAbility {
        protected override float InitialCooldown => Random.Range(2f, 5f);
        readonly Queue<float> erased = new Queue<float>();

        protected override void Update(){
            base.Update();
            if (!Usable || !Ready) return;
            if (!Orbs && !Plain || IsClone) return;  // never from a clone
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            // Outside forcing, he needs 5–36 m of range, four ready orbs and a line of sight;
            // forcing waives these but the next line still needs at least one orb.
            if ((d < 5f || d > 36f || (Orbs && Orbs.Ready < 4) || !HeroAbility.Sight(A.ChestPos, t)) && !Forced) return;
            if (Orbs && Orbs.Ready < 1) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(7f, 10f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 2f);
            if (Plain && !Orbs) {  // no orbs of his own: conjure them
                PlainOrbs(8f);
                HeroSfx.Pick(A.ChestPos, 0.9f, "sn_orb_form", "md_orb_form");
                yield return Wait(.55f);
            }
            else if (Plain) PlainOrbs(8f);
            // the target and its nearest neighbours, up to six
            var targets = Combat.EnemiesIn(unit, Combat.Pos(t), 9f).Where(Combat.Alive)
                .OrderBy(e => (Combat.Pos(e) - Combat.Pos(t)).sqrMagnitude).Take(6).ToList();
            // The chosen target is always included, even when the nine-metre query misses it.
            if (!targets.Contains(t)) targets.Insert(0, t);
            var held = new List<Transform>();
            Coroutine fan = null;
            void Form() {
                // events can land slightly early or twice on retimed clips — gather once
                if (fan != null || !Orbs || !A) return;
                // Leave two orbs in reserve but always take at least one and never more than
                // seven: with 5 ready this takes 3, with 2 ready it still takes 1.
                int take = Mathf.Clamp(Orbs.Ready - 2, 1, 7);
                for (int k = 0; k < take; k++) { var o = Orbs.Take(); if (o) held.Add(o); }
                HeroSfx.Pick(A.ChestPos, 0.7f, "md_orb_form");
                if (SL) SL.Glow(2);
                fan = StartCoroutine(Fan(held));
            }
            // Volleys follow the clip's fire events. "orbs" gathers.
            int volley = 0, fires = 3;
            void OnClipEvent(string e) {
                if (e == "orbs") { Form(); return; }
                if (e == "fire" || e == "throw") { Form(); Volley(held, targets, volley++, fires); }
            }
            // the first clip name that exists wins
            string clipName = Clip(new[] { "sn_orb_barrage", "md_orb_fire" });
            // one volley per "fire" clip event
            var clip = AnimClip.Get(clipName);
            // A clip with no fire events still counts as one volley, so Volley's last check fires
            // everything on the first event; a missing clip assumes three.
            fires = clip != null ? Mathf.Max(1, clip.Events.Count(e => e.name == "fire")) : 3;
            // clips without the orb-form event: gather at cast start so the launch still works
            if (clip == null || !clip.Events.Any(e => e.name == "orbs")) {
                Form();
                yield return Wait(.45f);
            }
            look.Emote("shout", 1.4f);
            volley = 0;
            yield return Play(clipName, t, OnClipEvent, .9f, 0f, new[] { "fire", "fire", "fire" }, .55f, .06f);
            while (held.Count > 0) Volley(held, targets, volley++, fires);
            if (fan != null) StopCoroutine(fan);
            if (SL) SL.Glow(0);
            Finish();
        }
        IEnumerator Fan(List<Transform> held) {
            float t0 = Now;
            while (A) {  // the orbs hang in a fan in front of his chest
                float s = A.Scale;
                Vector3 f = Fwd, side = Vector3.Cross(Vector3.up, f);
                Vector3 hover = A.ChestPos + f * 1.15f * s + Vector3.up * .35f * s;
                int n = held.Count;
                for (int k = 0; k < n; k++) {
                    var o = held[k]; if (!o) continue;
                    // Spheres are centred around the hover point: with n = 3 the offsets are
                    // -0.62, 0 and 0.62 times scale, and outer ones sit higher.
                    float off = (k - (n - 1) * .5f) * .62f * s;
                    Vector3 p = hover + side * off + Vector3.up * (.18f * Mathf.Abs(off) + Mathf.Sin((Now - t0) * 5f + k) * .05f * s);
                    // Frame-rate independent smoothing: each frame closes 1 - e^(-9·Dt) of the
                    // gap, so the fan settles at the same speed at any frame rate.
                    o.position = Vector3.Lerp(o.position, p, 1 - Mathf.Exp(-9f * Dt));
                }
                yield return null;
            }
        }
        void Volley(List<Transform> held, List<Unit> targets, int n, int fires) {
            // The volley numbered fires - 1 or later sends every remaining sphere; earlier volleys
            // send one each. With three fire events, volleys 0 and 1 send one and volley 2 sends
            // the rest.
            bool last = n >= fires - 1;
            int count = last ? held.Count : 1;
            for (int k = 0; k < count && held.Count > 0; k++) {
                var orb = held[0]; held.RemoveAt(0);
                if (!orb) continue;
                var alive = targets.Where(Combat.Alive).ToList();
                // Targets rotate by volley and sphere index, so successive spheres spread over the
                // living targets instead of all striking the first.
                var tgt = alive.Count > 0 ? alive[(n + k) % alive.Count] : null;
                var to = tgt ? Combat.Chest(tgt) : (A ? A.ChestPos + Fwd * 12f : orb.position);
                // Only the final volley of a multi-fire clip is big; a single-fire clip sends
                // everything at normal size.
                bool big = last && fires > 1;
                if (k == 0) HeroSfx.Pick(orb.position, 1f, "sn_orb_fire", "md_orb_fire");
                else if (k == 1) { var fromHand = orb.position; SoundIn(.045f, () => fromHand, .9f, "sn_orb_fire", "md_orb_fire"); }
                SnFx.OrbShot(orb, to, big ? 52f : 46f, p => OrbHit(p, orb, big));
            }
        }
        void OrbHit(Vector3 p, Transform orb, bool big) {
            // a sphere erased near the ground bursts on the ground, not in it
            Vector3 sp = Combat.Ground(p + Vector3.up * .5f);
            // Within 1.6 m of the ground, the burst moves down to ground level.
            MdFx.OrbErase(p.y - sp.y < 1.6f ? sp : p, big ? 1.6f : 1.3f);
            // many spheres die together — answer the first few, not all of them
            while (erased.Count > 0 && Time.time - erased.Peek() > .3f) erased.Dequeue();
            if (erased.Count < 3) {
                erased.Enqueue(Time.time);
                HeroSfx.Pick(p, 1f, "sn_orb_erase", "md_orb_erase");
            }
            if (unit) foreach (var e in Combat.EnemiesIn(unit, p, big ? 2.4f : 2f).ToList()) {
                if (!Combat.Alive(e)) continue;
                // Direction is flattened to the ground plane; a unit sitting on the blast point
                // gets a zero vector, so it falls back to his facing to keep the throw from having
                // no direction.
                Vector3 dir = Combat.Pos(e) - p; dir.y = 0;
                if (dir.sqrMagnitude < .001f) dir = Fwd;
                Hurt(e, big ? 650f : 520f, dir, Combat.Chest(e), 0, false);
                Throw(e, dir, big ? 28f : 24f, 10, 12);
            }
            Weight(p, .03f, big ? 9f : 6f);
            GiveBack(orb, 2.2f);
        }
    }
}
