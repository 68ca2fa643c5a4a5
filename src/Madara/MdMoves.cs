/*
 * Madara's combat moves, built as abilities on a shared base. MadaraAbility takes the look, orb
 * stock, shadow state and phase either from a MadaraLook or, in plain mode, from the plain
 * fallback, and it provides crowd targeting, victim holding and clip-point helpers. Each move's
 * Update checks Usable and Ready, then range and sight, which Forced can bypass. It then takes
 * TryLock, clears Forced, sets cooldownLeft and starts a Do coroutine that runs between Begin and
 * Finish. Effects fire from clip events passed through Play or Strike callbacks. The shadow hits
 * for less with the staff and skips the other four moves.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.Madara {

    /// <summary>Shared plumbing for Madara's moves.</summary>
    public abstract class MadaraAbility : SelbezoAbility {
        /// <summary>
        /// Null whenever the look is not a MadaraLook, so the members below fall back to the plain
        /// path or to defaults.
        /// </summary>
        protected MadaraLook ML => look as MadaraLook;
        protected MdOrbs Orbs => ML ? ML.Orbs : (Plain ? PL.OrbsNow : null);
        protected bool IsShadow => ML && ML.IsShadow;
        /// <summary>
        /// Defaults to 1 when there is neither a MadaraLook nor plain mode.
        /// </summary>
        protected int Phase => ML ? ML.Phase : (Plain ? MdPlain.PhaseOf(PL) : 1);
        protected override bool Owns(HeroLook l) => l is MadaraLook;
        protected override HeroModel.Pack PlainPack => MadaraContent.P1;
        protected override bool AnyPhase => true;

        /// <summary>The enemy with the most others within <paramref name="radius"/>.</summary>
        protected Unit Crowd(float min, float max, float radius, out int count) {
            // Each candidate's count includes itself, because its own distance of zero is under
            // the radius. A later candidate replaces the best only with a strictly larger count,
            // so ties keep the first one found. With no enemies in range it returns null and count
            // 0.
            Unit best = null; count = 0;
            Vector3 c = Center;
            var foes = Combat.EnemiesIn(unit, c, max).Where(Combat.Alive).ToList();
            foreach (var f in foes) {
                var p = Combat.Pos(f);
                // Enemies nearer than min cannot be chosen, but they still count as neighbours of
                // the others in the inner loop.
                if (Vector3.Distance(p, c) < min) continue;     // nobody on top of him
                int n = 0;
                // Comparing squared lengths avoids a square root. For example, with radius 3 any
                // foe closer than sqrt(9) counts.
                foreach (var o in foes) if ((Combat.Pos(o) - p).sqrMagnitude < radius * radius) n++;
                if (n > count) { count = n; best = f; }
            }
            return best;
        }

        /// <summary>Hold a victim in a clip for a while, re-anchoring it so the pose stays in its place.</summary>
        protected IEnumerator HoldVictim(Unit v, string clip, Vector3 ground, float seconds) {
            if (!Combat.Alive(v)) yield break;
            // The victim is oriented along the line from the ground point to the avatar. Without
            // an avatar it uses world forward.
            var face = A ? A.transform.position - ground : Vector3.forward;
            var from = A ? A.transform.position : ground;
            float t = 0;
            var fall = AnimClip.Get(clip + "_fall");
            // An optional "_fall" lead-in plays first. Its time adds to t, so it counts against
            // seconds: a 0.8 s fall with seconds 2.2 leaves 1.4 s for the main clip.
            if (fall != null && VictimAnim.Play(v, clip + "_fall", from, 1)) {
                while (t < fall.Length && Combat.Alive(v)) { VictimAnim.Anchor(v, Vector3.zero, ground, face); t += Time.deltaTime; yield return null; }
            }
            // The main clip starts only if the victim survived the fall. If Play fails, the loop
            // still waits out the time but stops re-anchoring.
            bool anim = Combat.Alive(v) && VictimAnim.Play(v, clip, from, 1, fall != null);
            while (t < seconds && Combat.Alive(v)) { if (anim) VictimAnim.Anchor(v, Vector3.zero, ground, face); t += Time.deltaTime; yield return null; }
            // Stops the clip only when it started and the victim object still exists.
            if (anim && v) VictimAnim.Stop(v);
        }

        /// <summary>Where a clip's <paramref name="ev"/> lands, in world space (ground it yourself).</summary>
        protected Vector3 ClipPoint(string clip, string ev, Vector3 fallbackLocal) {
            var c = AnimClip.Get(clip);
            // The first event with the matching name and a position wins. Its local position goes
            // through the avatar's transform. A must be non-null here, because nothing checks it.
            if (c != null) foreach (var e in c.Events) if (e.name == ev && e.hasAt) return A.transform.TransformPoint(e.at);
            return A.transform.TransformPoint(fallbackLocal);
        }
    }

    // ──────────────────────────────────────────── the staff

    /// <summary>Close-range combos: staff swings, thrusts, a smash that breaks the ground and a spin that
    /// hits everyone around him.  The shadow hits for less and strikes through its limbo.</summary>
    public class MdStaffAbility : MadaraAbility {
        /// <summary>
        /// Four three-hit strings, one picked at random per use. The last entry of each string is
        /// treated as the finisher.
        /// </summary>
        static readonly string[][] strings = {
            new[] { "md_staff_swing_r", "md_staff_swing_l", "md_staff_thrust" },
            new[] { "md_staff_thrust", "md_kick", "md_staff_spin" },
            new[] { "md_staff_swing_l", "md_staff_swing_r", "md_staff_smash" },
            new[] { "md_kick", "md_staff_swing_r", "md_staff_spin" },
        };

        protected override float InitialCooldown => UnityEngine.Random.Range(0.6f, 1.6f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // Unless forced, a floored target is swapped for a standing enemy within 7 if
            // StandingNear finds one. In plain mode the move is skipped if the chosen man is still
            // floored.
            if (Floored(t) && !Forced) { t = StandingNear(7, t) ?? t; if (Plain && Floored(t)) return; }      // don't stand over a man on the ground
            if (Vector3.Distance(Combat.Pos(t), Center) > 3.8f && !Forced) return;     // only in close
            if (!TryLock()) return;
            Forced = false;
            // The cooldown is set before the coroutine starts, so the next Update already sees the
            // move as not Ready.
            cooldownLeft = UnityEngine.Random.Range(2.6f, 4.2f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            if (Plain && A.HasProp("staff")) { A.ShowProp("staff", true); MdFx.StaffForm(A.PropTransform("staff"), 0.3f); }
            look.Emote(IsShadow ? "glare" : (UnityEngine.Random.value < 0.5f ? "smug" : "thrilled"), 3f);
            var seq = strings[UnityEngine.Random.Range(0, strings.Length)];
            for (int i = 0; i < seq.Length && Combat.Alive(t) && A; i++) {
                // Falls back to other clips when the string's clip is unavailable.
                var clip = MoveAbility.Pick(seq[i], "md_staff_swing_r", "nr_jab");
                float reach = Reach(clip);
                // Dashes only when the target is more than 0.4 beyond the clip's reach. Otherwise
                // he swings from where he stands.
                if (Vector3.Distance(Combat.Pos(t), A.transform.position) > reach + 0.4f)
                    yield return DashTo(t, reach, 9, look.RunClip, 0.8f);
                if (!A || !Combat.Alive(t)) break;
                // The last flag flows into Hit and picks the finisher's damage, knockback and
                // sound.
                bool last = i == seq.Length - 1;
                // OnSwing is reassigned before every strike, so the sound is timed to that
                // strike's clip.
                if (!IsShadow) OnSwing = cl => StartCoroutine(SwingSound(cl, 1.1f));       // the staff says it before it lands
                yield return Strike(clip, t, v => Hit(v, last, clip), 1.1f, last || IsShadow ? "" : null);
            }
            // After the string, hits landed while pursuing go through Hit as non-final hits with
            // the smash clip name, so each of them also takes the crater-and-blast branch.
            yield return Pursue(t, v => Hit(v, false, "md_staff_smash"), 10);
            Finish();
        }

        IEnumerator SwingSound(string clip, float speed) {
            // Event time in the clip is divided by playback speed to get real seconds. With a hit
            // at 0.3 and speed 1.1 that is about 0.273 s, so the sound waits about 0.133 s and
            // plays 0.14 s early.
            float at = MoveAbility.EventTime(clip, clip == "md_staff_smash" ? "impact" : "hit", 0.3f) / speed;
            yield return Wait(Mathf.Max(0, at - 0.14f));
            if (A) HeroSfx.Pick(A.ChestPos, 0.75f,
                new[] { clip == "md_kick" ? "md_kick_h" : "md_staff_swing" });
        }

        void Hit(Unit v, bool last, string clip) {
            if (!Combat.Alive(v) || !A) return;
            var c = Combat.Chest(v);
            var away = FlatTo(Combat.Pos(v));
            // k scales every damage figure in this method. A shadow finisher does 420 × 0.6 = 252.
            float k = IsShadow ? 0.6f : 1;
            if (IsShadow && ML.Limbo) ML.Limbo.Strike(c);
            if (clip == "md_staff_spin") {     // the 360: everyone touching him reels, not just this one
                // Everyone within 2.9 × avatar scale, except v, takes 220 × k and is thrown. v is
                // hurt separately below, so it is not hit twice.
                foreach (var o in Near(A.transform.position, 2.9f * A.Scale)) { if (o == v) continue;
                    var d = FlatTo(Combat.Pos(o));
                    Hurt(o, 220 * k, d, Combat.Chest(o));
                    Throw(o, d, 12, 6, 8);
                }
            }
            // A finisher does 420 before scaling, and any other hit does 190.
            Hurt(v, (last ? 420f : 190f) * k, away, c, -1, last);
            NrFx.Impact(c, away, last ? 1.2f : 0.6f);
            HeroSfx.Pick(c, last ? 1 : 0.85f,
                new[] { IsShadow ? "md_limbo_hit" : (clip == "md_kick" ? "nr_kick_h" : "md_staff_hit") });
            if (clip == "md_staff_smash") {     // the ground breaks under the head of the staff
                // The crater point comes from the clip's "impact" event, or 1.4 ahead of the
                // avatar if there is none. It is lifted one unit and then projected to the ground.
                var sp = Combat.Ground(ClipPoint(clip, "impact", new Vector3(0, 0, 1.4f)) + Vector3.up);
                Craters.Make(CraterKind.Fragments, sp, 2.2f, 1, Vector3.down);
                HeroSfx.Pick(sp, 1, new[] { "md_staff_slam" });
                // The blast is scaled by k like the strikes, so the shadow's smash is weaker too.
                NrCombat.Blast(unit, sp, 4, 22, 10, 260 * k);
            }
            if (IsShadow && !last && Combat.Alive(v) && A) {
                var vp = Combat.Pos(v);
                // The clip is placed from a point beside the victim. That point is found by
                // turning the victim-to-avatar vector −90° around the vertical axis.
                VictimAnim.Play(v, "v_limbo_hit", vp + Quaternion.Euler(0, -90, 0) * (A.transform.position - vp), 1);
            }
            // Non-final hits only knock the victim back along the flat direction away from him, at
            // three times its length, and shake the screen.
            if (last) { Throw(v, away, 20, 8, 10); Weight(c, 0.05f, 3); }     // the finisher sends a man skidding
            else { Combat.Knock(v, away * 3f); ScreenFx.Shake(c, 0.8f); }
        }
    }

    // ──────────────────────────────────────────── the staff-orbs

    /// <summary>Fires a volley of orbs at the target and up to four men around it.  Each orb erases what
    /// it strikes and goes back to the stock a little later.  The shadow does not use it.</summary>
    public class MdOrbBarrageAbility : MadaraAbility {
        protected override float InitialCooldown => UnityEngine.Random.Range(2.0f, 5f);

        protected override void Update() {
            base.Update();
            // Shadows never fire orbs, even when forced.
            if (!Usable || !Ready || IsShadow) return;     // the shadow has no volley
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            // Outside 5–32 range, out of sight, or (outside plain mode) with fewer than 3 orbs
            // ready, only a forced use goes on. Plain mode ignores the orb count.
            if (d < 5 || d > 32 || ((!Plain && (!Orbs || Orbs.Ready < 3)) || !HeroAbility.Sight(A.ChestPos, t))) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(7, 10f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("disdain", 1.5f);
            // In plain mode, if there are no orbs yet they are created and the move waits 0.55 s
            // for them to form. If orbs already exist they are set up again without the wait.
            if (Plain && !PL.OrbsNow) { PL.Orbs(9, 8, null); HeroSfx.Pick(A.ChestPos, 0.9f, new[] { "md_orb_form" }); yield return Wait(0.55f); }
            else if (Plain) PL.Orbs(9, 8, null);
            // Picks up to five live enemies within 8 of the target, nearest first. The target is
            // inserted at the front if the query missed it, so the list can reach six.
            var targets = Combat.EnemiesIn(unit, Combat.Pos(t), 8).Where(Combat.Alive)
                .OrderBy(e => (Combat.Pos(e) - Combat.Pos(t)).sqrMagnitude).Take(5).ToList();
            if (!targets.Contains(t)) targets.Insert(0, t);
            int volley = 0;
            // volley counts fire or throw events, so each beat knows its index. The three "fire"
            // entries give three beats.
            yield return Play(MoveAbility.Pick("md_orb_fire", "nr_throw_kunai"), t, e => {
                if (e == "fire" || e == "throw") Volley(targets, volley++);
            }, 1, 0, new[] { "fire", "fire", "fire" }, 0.55f, 0.06f);
            Finish();
        }

        /// <summary>One beat of orbs: the target first, the rest of the volley after it.</summary>
        void Volley(System.Collections.Generic.List<Unit> targets, int n) {
            if (!Orbs) return;
            // The first two beats send one orb and later beats send two. Three beats send 1 + 1 +
            // 2 = 4 orbs.
            int shots = n >= 2 ? 2 : 1;
            for (int i = 0; i < shots; i++) {
                // Rotates through the live targets by (n + i) mod the full list size. If the skip
                // passes the end of the live list, it falls back to the first live target. For
                // example, with three targets, n = 2 and i = 1, the index is 0.
                var who = targets.Where(Combat.Alive).Skip((n + i) % Mathf.Max(1, targets.Count)).FirstOrDefault() ?? targets.FirstOrDefault(Combat.Alive);
                if (!who) return;
                // Stops the beat as soon as the stock is empty.
                var orb = Orbs.Take(); if (!orb) return;
                var to = Combat.Chest(who);
                HeroSfx.Pick(orb.position, 0.8f, new[] { "md_orb_fire" });
                MdFx.OrbShot(orb, to, 40, p => OrbHit(p, orb));
            }
        }

        void OrbHit(Vector3 p, Transform orb) {
            var g = Combat.Ground(p + Vector3.up * 0.5f);
            // If the hit was within 1.6 above the ground, the erase effect is drawn on the floor.
            // Otherwise it is drawn at the hit point itself.
            MdFx.OrbErase(p.y - g.y < 1.6f ? g : p, 1.2f);   // on the floor when it struck near it, else where it struck
            HeroSfx.Pick(p, 1, new[] { "md_orb_erase" });
            foreach (var o in Combat.EnemiesIn(unit, p, 1.9f).ToList()) {
                if (!Combat.Alive(o)) continue;
                var away = Combat.Pos(o) - p; away.y = 0;
                // A man standing exactly at the hit point would give a zero direction, so he is
                // pushed along Fwd instead.
                if (away.sqrMagnitude < 0.001f) away = Fwd;
                Hurt(o, 480, away, Combat.Chest(o), 0);
                Throw(o, away, 22, 10, 12);
            }
            Weight(p, 0.04f, 6);
            // The orb comes back after 2.2 s. If this component can no longer run coroutines, the
            // orb is returned at once so the stock does not lose it.
            if (this && isActiveAndEnabled) StartCoroutine(GiveBack(orb, 2.2f));
            else if (Orbs) Orbs.Give(orb);
        }

        IEnumerator GiveBack(Transform orb, float after) { yield return Wait(after); if (Orbs) Orbs.Give(orb); }
    }

    // ──────────────────────────────────────────── Limbo

    /// <summary>The invocation.  Limbo shadows of him come up around the target — four from phase 2 on,
    /// one before that — and last fifteen seconds.</summary>
    public class MdLimboAbility : MadaraAbility {
        /// <summary>
        /// Lifetime passed to every spawned shadow, in both the plain and the normal spawn paths.
        /// </summary>
        public const float ShadowSeconds = 15;
        protected override float InitialCooldown => UnityEngine.Random.Range(3.0f, 6f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsShadow) return;
            var t = TargetUnit;
            if (!Combat.Alive(t) || (Vector3.Distance(Combat.Pos(t), Center) > 30 && !Forced)) return;
            // Refuses while any shadows of this unit remain, unless forced.
            if (LimboShadowUnit.Count(unit) > 0 && !Forced) return;     // one set of them at a time
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(18, 24f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 1.4f);
            bool done = false;
            // done makes sure Summon runs only once, whichever of the two events comes first. If
            // no event fires, Summon is called after the clip.
            yield return Play(MoveAbility.Pick("md_limbo", "nr_sign_clone"), t, e => { if ((e == "limbo" || e == "sign") && !done) { done = true; Summon(t); } },
                1, 0, new[] { "limbo" }, 0.6f, 0.06f);
            if (!done) Summon(t);
            look.Emote("smug", 2);
            Finish();
        }

        void Summon(Unit t) {
            if (!A) return;
            int n = Phase >= 2 ? 4 : 1;
            MdFx.Aura(A, 0.8f);
            HeroSfx.Pick(A.HeadPos, 1, new[] { "md_limbo_summon" });
            var aim = Combat.Alive(t) ? Combat.Pos(t) : A.transform.position + Fwd * 4;
            for (int i = 0; i < n; i++) {
                // Shadows are spaced evenly with ±20° of jitter. With n = 4 the base angles are 0,
                // 90, 180 and 270.
                float a = i / (float)n * 360 + UnityEngine.Random.Range(-20f, 20f);
                // With angle 0 the 2.4-unit offset points opposite the avatar's yaw, measured from
                // the aim point.
                var off = Quaternion.Euler(0, look.AvatarYaw + 180 + a, 0) * Vector3.forward * 2.4f;
                // Probes down from two units above, so slopes and steps still give a ground point.
                var g = Combat.Ground(aim + off + Vector3.up * 2);
                var faceTo = aim - g; faceTo.y = 0;
                // Each shadow faces the aim point. If it stands right on the aim, it takes the
                // avatar's yaw instead.
                float yaw = faceTo.sqrMagnitude > 0.001f ? Mathf.Atan2(faceTo.x, faceTo.z) * Mathf.Rad2Deg : look.AvatarYaw;
                if (Plain) LimboShadowUnit.SpawnCopy(unit, g, yaw, ShadowSeconds);
                else LimboShadowUnit.Spawn(unit, g, yaw, ShadowSeconds);
            }
        }
    }

    // ──────────────────────────────────────────── the receivers

    /// <summary>Throws rods at up to five men in a cone in front of him, each rod at its own man.  A man
    /// a rod hits is paralyzed and pinned where he stands for a moment.</summary>
    public class MdReceiversAbility : MadaraAbility {
        const float PinSeconds = 2.2f;
        /// <summary>
        /// rodSounds and lastRod throttle the hit sounds across one volley.
        /// </summary>
        int rodSounds; float lastRod;
        protected override float InitialCooldown => UnityEngine.Random.Range(3.0f, 6f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsShadow) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            if (d < 5 || d > 24 || !HeroAbility.Sight(A.ChestPos, t)) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(8, 11f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("disdain", 1.4f);
            Vector3 me = Center, to = FlatTo(Combat.Pos(t));
            // Candidates are live enemies within 24 whose flat direction is within 40° of the
            // direction to the target, nearest five first. The target is inserted if it was
            // missed, making up to six.
            var targets = Combat.EnemiesIn(unit, me, 24).Where(e => Combat.Alive(e) && Vector3.Angle(to, FlatTo(Combat.Pos(e))) < 40)
                .OrderBy(e => (Combat.Pos(e) - me).sqrMagnitude).Take(5).ToList();
            if (!targets.Contains(t)) targets.Insert(0, t);
            bool thrown = false;
            yield return Play(MoveAbility.Pick("md_receivers", "nr_throw_kunai"), t, e => {
                if (e == "throw" && !thrown) { thrown = true; Rods(targets); }
            }, 1, 0, new[] { "throw" }, 0.35f, 0.06f);
            if (!thrown) Rods(targets);
            Finish();
        }

        void Rods(System.Collections.Generic.List<Unit> targets) {
            if (!A) return;
            // Rods leave from the avatar's B[6] transform when it exists, and from the chest
            // otherwise.
            var from = A.B[6] ? A.B[6].position : A.ChestPos;
            var live = targets.Where(Combat.Alive).ToList();
            HeroSfx.Pick(from, 0.9f, new[] { "md_receiver_throw" });
            // The callback index follows the order of live, the list the chest points were built
            // from. The bounds check skips any index past its end.
            MdFx.Receivers(from, live.Select(Combat.Chest).ToArray(), 46, (i, p) => {
                if (i < live.Count) Pin(live[i], p);
            });
        }

        void Pin(Unit v, Vector3 p) {
            if (!Combat.Alive(v)) return;
            // After a second with no rod sound, the counter resets, so a new volley gets fresh
            // sounds.
            if (Time.time - lastRod > 1) rodSounds = 0;
            if (rodSounds < 3 && Time.time - lastRod > 0.04f) { rodSounds++; lastRod = Time.time;      // three of the five, spread — not five cracks in one frame
                HeroSfx.Pick(p, 0.8f, new[] { "md_receiver_hit" }); }
            var away = FlatTo(Combat.Pos(v));
            // When Hurt returns true, the victim is not paralyzed or held.
            if (Hurt(v, 170, away, p)) return;
            NRParalyzed.Apply(v, PinSeconds);
            // The hold lasts as long as the paralysis and is anchored at the ground under the
            // victim when the rod struck.
            if (this && isActiveAndEnabled) StartCoroutine(HoldVictim(v, "v_pinned", Combat.Ground(Combat.Pos(v)), PinSeconds));
        }
    }

    // ──────────────────────────────────────────── the flight

    /// <summary>He rises off where he stood, flies to a point behind the target and falls out of the air
    /// onto him, cratering the ground.  The shadow does not use it.</summary>
    public class MdDiveAbility : MadaraAbility {
        public override bool Cinematic => true;
        protected override bool DodgeableStrikes => false;
        protected override float InitialCooldown => UnityEngine.Random.Range(6.0f, 9f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsShadow) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            if (d < 9 || d > 34) { if (!Forced) return; }     // not at his feet, not across the map
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(12, 16f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t) {
            Begin();
            float s = A.Scale;
            // Keeps him untouchable until 4 s from now, which covers the rise and the flight.
            MoveKit.Untouchable[unit] = Time.time + 4;
            Face(Combat.Pos(t));
            look.Emote("thrilled", 3);
            var start = A.transform.position;
            MdFx.LiftOff(start);
            HeroSfx.Pick(start, 1, new[] { "md_lift_off" });
            look.Act(MoveAbility.Pick("md_takeoff", "nr_jump_up"), 1, null, 0.08f);
            // off the ground: an easing rise straight up
            float t0 = Now, rise = 0.55f, h = 8 * s;
            while (Now - t0 < rise && A) {
                float f = (Now - t0) / rise;
                A.Place(start + Vector3.up * h * (1 - (1 - f) * (1 - f)), look.AvatarYaw);
                yield return null;
            }
            look.Act(MoveAbility.Pick("md_fly", "nr_jump_air"), 1, null, 0.15f);
            MdFx.FlightTrail(A.transform, 1.5f);
            HeroSfx.Pick(A.ChestPos, 0.8f, new[] { "md_fly_whoosh" });
            // flying: at a point a length short of the target, high above the ground
            t0 = Now;
            // Flies for at most 1.4 s at 24 units per second. The aim is recomputed every frame,
            // so he follows a moving target. He stops early within 0.5 units of the aim.
            while (Now - t0 < 1.4f && A) {
                // Aims 3 × scale short of the target along Fwd. If the target is dead, he aims 12
                // ahead of where he started.
                var aim = (Combat.Alive(t) ? Combat.Pos(t) : start + Fwd * 12) - Fwd * 3 * s;
                // Cruising height is 7 × scale above the ground under the aim point.
                aim.y = Combat.Ground(aim).y + 7 * s;
                var np = Vector3.MoveTowards(A.transform.position, aim, 24 * Time.deltaTime);
                var to = aim - A.transform.position; to.y = 0;
                if (to.sqrMagnitude > 0.01f) look.AvatarYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                A.Place(np, look.AvatarYaw);
                if ((np - aim).sqrMagnitude < 0.25f) break;
                yield return null;
            }
            // the fall onto the target
            string dive = MoveAbility.Pick("md_dive", "nr_kick_flying");
            look.Act(dive, 1, null, 0.06f);
            float hitAt = MoveAbility.EventTime(dive, "impact", 0.9f);
            var from = A.transform.position;
            // Lands 0.8 × scale short of the target, or 4 ahead of his position if the target is
            // dead.
            var land = Combat.Ground(Combat.Alive(t) ? Combat.Pos(t) - Fwd * 0.8f * s : from + Fwd * 4);
            t0 = Now;
            while (Now - t0 < hitAt && A) {
                float f = Mathf.Clamp01((Now - t0) / hitAt);
                // f² speeds the fall up over time: at half the time he has covered a quarter of
                // the drop.
                A.Place(Vector3.Lerp(from, land, f * f), look.AvatarYaw);
                yield return null;
            }
            // Snaps exactly onto the landing point, because the loop can end before f reaches 1.
            if (A) A.Place(land, look.AvatarYaw);
            // The impact is centred 0.97 × scale ahead of where he lands.
            Impact(land + Fwd * 0.97f * s, t);
            // Waits out the rest of the dive clip after the impact, but never less than 0.2 s.
            yield return Wait(Mathf.Max(0.2f, Len(dive, 1.2f) - hitAt));     // the recovery of the fall down
            Finish();
        }

        void Impact(Vector3 p, Unit t) {
            MdFx.DiveImpact(p, 1.2f);
            HeroSfx.Pick(p, 1, new[] { "md_dive_impact" });
            HeroSfx.Pick(p, 0.8f, new[] { "nr_crater_l" });
            // Only a target within 3 of the impact takes the direct 760 hit. He is thrown only
            // when Hurt returns false.
            if (Combat.Alive(t) && Vector3.Distance(Combat.Pos(t), p) < 3) {
                var away = FlatTo(Combat.Pos(t));
                if (!Hurt(t, 760, away, Combat.Chest(t), 0)) Throw(t, away, 26, 14, 12);   // the man under it goes flat and skids
            }
            // The area blast hits the impact point whether or not the target was caught.
            NrCombat.Blast(unit, p, 7.5f, 32, 14, 520);
            Weight(p, 0.1f, 18, true);
        }
    }
}
