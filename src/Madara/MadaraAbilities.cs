/*
 * Several hero abilities plus two helper components. Each ability polls in Update after
 * base.Update. It stops unless it is usable, ready and not a shadow, then picks a target, from a
 * cluster or TargetUnit, and lets Forced override the target checks. It then takes TryLock, sets
 * its cooldown and starts a coroutine. That coroutine plays an animation and fires the effect
 * once, on the first matching animation event or after the animation if no event came. The effect
 * coroutines then run the lift-and-crash, the spike line or the two meteors. LimboShadowUnit
 * tracks the lifetime of temporary copies, and TsukuyomiCocoon holds a unit, drains health every
 * half second and undoes the paralysis and pose on release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TFBGames;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;

namespace NR.Madara
{
    /// Chibaku Tensei: a boulder rises over the densest cluster, the enemies inside are lifted
    /// into slots around it, then it drops and the crash flings or kills them.
    public class MgChibakuAbility : GodAbility
    {
        /// <summary>
        /// Used both as the cluster radius passed to Crowd and as the capture radius handed to
        /// MdChibaku.Cast.
        /// </summary>
        const float Radius = 11f;
        /// <summary>
        /// Height of the sky point the victims are pulled toward; it is also passed to the crash
        /// Blast.
        /// </summary>
        const float Lift = 38f;

        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 8f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || IsShadow) return;
            // Crowd reports in n how many enemies share the chosen cluster; fewer than two means
            // no cast unless Forced.
            int n; var best = Crowd(14f, 40f, Radius, out n);
            if ((best == null || n < 2) && !Forced) return;
            // A forced cast with no cluster falls back to the current TargetUnit.
            if (best == null) best = TargetUnit;
            if (!Combat.Alive(best)) return;
            // The lock is taken only after every target check passes, and Forced is cleared only
            // once it is won, so a forced cast keeps retrying until the lock succeeds.
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(18f, 24f);
            StartCoroutine(Do(best));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("smug", 2f);
            bool cast = false;
            yield return Play(MoveAbility.Pick("mg_chibaku", "nr_rshuriken_throw"), t, e =>
            {
                // The cast flag makes Cast run exactly once: on the first "cast" or "throw" event,
                // or after Play returns if neither event fired.
                if ((e == "cast" || e == "throw") && !cast) { cast = true; Cast(t); }
            }, 1f, 0f, new[] { "cast" }, 0.5f, 0.06f);
            if (!cast) Cast(t);
            Finish();
        }

        void Cast(Unit t)
        {
            var spots = new List<Vector3> { Combat.Pos(t) };
            // From phase 3 a second sphere goes on the biggest cluster well away from the first.
            if (Phase >= 3)
            {
                // 580.8 is a squared distance, so the second cluster must be more than about 24.1
                // units from the first; candidates are ranked by how many enemies lie within
                // Radius of each.
                var far = Combat.EnemiesIn(unit, Center, 44f).Where(e => Combat.Alive(e) &&
                    (Combat.Pos(e) - spots[0]).sqrMagnitude > 580.8f)
                    .OrderByDescending(e => Combat.EnemiesIn(unit, Combat.Pos(e), Radius).Count()).FirstOrDefault();
                // Unity's bool conversion is false when FirstOrDefault found nothing, so phase 3
                // may still cast a single sphere.
                if (far) spots.Add(Combat.Pos(far));
            }
            HeroSfx.Pick(A.HeadPos, 1f, "md_chibaku_cast");
            // Bone 9 is used as the launch point when present, otherwise the head position.
            var hand = A.B[9] ? A.B[9].position : A.HeadPos;
            foreach (var p in spots) StartCoroutine(Run(Combat.Ground(p), hand));
        }

        /// <summary>
        /// Point on the victim, in its local space, that VictimAnim.Anchor pins to the slot while
        /// lifted or falling.
        /// </summary>
        static readonly Vector3 HipLocal = new Vector3(0f, 1.36f, 0f);

        IEnumerator SoundAt(Vector3 p, string fam, float after)
        {
            yield return Wait(after);
            HeroSfx.Exact(p, 1f, fam);
        }

        IEnumerator Run(Vector3 ground, Vector3 hand)
        {
            Vector3 sky = ground + Vector3.up * Lift;
            var ch = MdChibaku.Cast(ground, Radius, sky, hand);
            StartCoroutine(SoundAt(ground, "md_chibaku_rumble", 0.6f));
            ScreenFx.Shake(ground, 6f);

            // Per victim: the unit, its start point one unit above its position, and whether the
            // lifted pose started (only posed victims are anchored).
            var held = new List<(Unit u, Vector3 at, bool posed)>();
            // 11.5 is slightly wider than Radius; ToList snapshots the enemies before they are
            // paralysed and moved.
            foreach (var v in Combat.EnemiesIn(unit, ground, 11.5f).ToList())
            {
                if (!Combat.Alive(v)) continue;
                // Eight seconds of paralysis outlasts the 5.1-second pull and hold; the crash
                // clears it early by zeroing NRParalyzed.until.
                NRParalyzed.Apply(v, 8f, false);
                bool posed = VictimAnim.Play(v, "v_lifted", sky, 1f);
                held.Add((v, Combat.Pos(v) + Vector3.up, posed));
            }
            int n = held.Count;
            // Timeline with pull 3.8 and hold 1.3: darkening starts at 2.6 s for 3.5 s, victims
            // vanish at 3.65 s, the riser plays at 4.6 s, and the loop ends at 5.1 s.
            float t = 0f, pull = 3.8f, hold = 1.3f;
            bool rise = false, inside = false, dark = false;
            // The loop also ends early if the effect object is destroyed, since Unity then treats
            // ch as false.
            while (t < pull + hold && ch)
            {
                t += Time.deltaTime;
                if (!dark && t >= pull - 1.2f)
                {
                    dark = true;
                    NrUltimate.Darken(ground, 1.2f + hold + 1f, 8f);
                }
                if (!rise && t >= pull + hold - 0.5f)
                {
                    rise = true;
                    HeroSfx.Exact(ground, 1f, "md_riser");
                }
                if (!inside && t >= pull - 0.15f)
                {
                    inside = true;
                    // Hidden inside the boulder until the crash.
                    foreach (var h in held) if (Combat.Alive(h.u)) BodyHide.Hide(h.u, hold + 4f);
                }
                Vector3 M = ch.Moon ? ch.Moon.position : sky;
                // MdChibaku.Lift maps elapsed time to a blend factor that moves each victim from
                // its start point toward slot i of n around the boulder.
                float k = MdChibaku.Lift(t);
                for (int i = 0; i < n; i++)
                {
                    var h = held[i];
                    if (!Combat.Alive(h.u)) continue;
                    var slot = Vector3.Lerp(h.at, ch.Slot(i, n), k);
                    // Victims are oriented to face the boulder's moving position, or the sky point
                    // if it has none.
                    if (h.posed) VictimAnim.Anchor(h.u, HipLocal, slot, M - slot);
                    // During the hold each living victim has a deltaTime*2 chance per frame of
                    // taking 40 damage, about two hits per second on average.
                    if (t > pull && UnityEngine.Random.value < Time.deltaTime * 2f) Combat.Damage(h.u, 40f, Vector3.zero, unit, false);
                }
                yield return null;
            }
            if (!ch) yield break;

            bool landed = false;
            // The callback flips landed when the drop finishes; until then the victims stay pinned
            // to their slots as the boulder falls.
            ch.Drop(ground, () => landed = true);
            while (!landed && ch)
            {
                Vector3 M = ch.Moon ? ch.Moon.position : ground;
                for (int i = 0; i < n; i++)
                {
                    var h = held[i];
                    if (!Combat.Alive(h.u) || !h.posed) continue;
                    var slot = ch.Slot(i, n);
                    VictimAnim.Anchor(h.u, HipLocal, slot, M - slot);
                }
                yield return null;
            }

            HeroSfx.Pick(ground, 1f, "md_chibaku_crash");
            HeroSfx.Pick(ground, 0.7f, "nr_crater_l");
            // Every held unit that still exists is shown, unposed and unparalysed, even if it
            // died; only living ones take the crash hit.
            foreach (var h in held)
                if (h.u)
                {
                    BodyHide.Show(h.u);
                    if (h.posed) VictimAnim.Stop(h.u);
                    var pp = h.u.GetComponent<NRParalyzed>();
                    if (pp) pp.until = 0f;
                    if (Combat.Alive(h.u))
                    {
                        // Victims fly outward horizontally from the crash centre; a victim right
                        // on the centre gets a random direction instead.
                        Vector3 from = Combat.Pos(h.u) - ground; from.y = 0f;
                        if (from.sqrMagnitude < 0.001f) from = UnityEngine.Random.insideUnitSphere;
                        // A victim takes 900 damage, and is thrown outward only when Hurt returns
                        // false.
                        if (!Hurt(h.u, 900f, from, Combat.Chest(h.u), 0)) Throw(h.u, from, 26f, 16f, 14f);
                    }
                }
            // The area Blast runs after the per-victim hits, so it also reaches enemies that were
            // never lifted.
            NrCombat.Blast(unit, ground, 16f, Lift, 18f, 520f);
            ScreenFx.Shake(ground, 30f);
            HeroSfx.Pick(ground, 0.9f, "nr_impact_crack");
        }
    }

    // ------------------------------------------------------------------
    /// Wood release: a forest of spikes erupts in a line ahead of the caster; each enemy a
    /// spike reaches is hit once, and up to three are impaled on the spikes.
    public class MgWoodAbility : GodAbility
    {
        public override bool Cinematic => true;

        protected override float InitialCooldown => UnityEngine.Random.Range(3f, 6f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || IsShadow) return;
            var best = TargetUnit;
            if (!Combat.Alive(best)) return;
            float d = Vector3.Distance(Combat.Pos(best), Center);
            // The target must be between 3.5 and 17 units from Center unless the cast is forced.
            if ((d < 3.5f || d > 17f) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(12f, 16f);
            StartCoroutine(Do(best));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 1.6f);
            bool slam = false;
            yield return Play(MoveAbility.Pick("mg_wood", "md_staff_smash", "nr_idle"), t, e =>
            {
                // Slam runs once, on the first "slam" or "impact" event, or after the animation if
                // neither fired.
                if ((e == "slam" || e == "impact") && !slam) { slam = true; Slam(); }
            }, 1f, 0f, new[] { "slam" }, 0.6f, 0.06f);
            if (!slam) Slam();
            Finish();
        }

        void Slam()
        {
            if (!A) return;
            // The spike line starts from a point offset 0.41 left and 0.58 forward of the avatar,
            // turned by its yaw and scaled with A.Scale.
            Vector3 from = A.transform.position
                         + Quaternion.Euler(0f, look.AvatarYaw, 0f) * new Vector3(-0.41f, 0f, 0.58f) * A.Scale;
            // One set is shared by every trunk callback of this cast, so a unit reached by several
            // spikes is hit only by the first.
            var hit = new HashSet<Unit>();    // each target is hit once
            HeroSfx.Pick(from, 1f, "md_wood_erupt");
            HeroSfx.Pick(from + Fwd * 8f, 0.9f, "md_wood_creak");
            ScreenFx.Shake(from, 9f);
            MdForest forest = null;
            // forest is declared first so the lambda can capture it; a trunk callback that runs
            // before Forest returns sees null, and Trunk then falls back to the point alone.
            forest = MdFx.Forest(from, Fwd, 18f, 10f, p => Trunk(p, from, hit, forest));
        }

        void Trunk(Vector3 p, Vector3 from, HashSet<Unit> hit, MdForest f)
        {
            // Without a forest there is no trunk, the height is zero and the foot is the callback
            // point, so only the 1.5-unit proximity test can catch enemies.
            var trunk = f ? f.LastTrunk : (Transform)null;
            float h = f ? f.LastHeight : 0f;
            Vector3 foot = f ? f.LastBase : p;
            int imp = 0;
            // The search radius grows with trunk height, with a minimum of 1.5; a 5-unit trunk
            // searches within 3 units.
            foreach (var v in Combat.EnemiesIn(unit, p + Vector3.up, Mathf.Max(1.5f, h * 0.6f)).ToList())
            {
                // A unit is skipped when it is dead, or when it is 1.5 units or more from the
                // point and is not within 0.9 of the spike by ToSpike (or cannot be tested), or
                // when it was already hit; hit.Add only runs once the earlier tests pass.
                if (!Combat.Alive(v) || ((Combat.Pos(v) - p).sqrMagnitude >= 2.25f
                    && (!trunk || !v.data || !v.data.mainRig
                        || NRImpaled.ToSpike(trunk.position, trunk.up, h, v.data.mainRig.position) >= 0.9f))
                    || !hit.Add(v)) continue;
                var away = Combat.Pos(v) - from; away.y = 0f;
                // Up to three bodies are pinned on the spike; the rest take the hit and fly.
                if (trunk != null && imp < 3 && v.data && v.data.mainRig)
                {
                    // Pin height along the spike, clamped so the body sits on it.
                    var sc = Mathf.Max(0.5f, v.transform.localScale.y);
                    // The lowest fraction of the spike at which a body about 1.55 × scale tall
                    // sits on it: scale 1, h 5 and an upright trunk give 0.31.
                    float gap = 1.55f * sc / (Mathf.Max(0.5f, h) * Mathf.Max(0.3f, trunk.up.y));
                    // The rig's height along the spike is taken as a fraction of h, raised to gap
                    // and clamped to 0.45–0.8: a rig 2 units up a 5-unit spike gives 0.4, which
                    // becomes 0.45.
                    float frac = Mathf.Clamp(Mathf.Max(
                        Vector3.Dot(v.data.mainRig.position - trunk.position, trunk.up) / Mathf.Max(0.5f, h), gap),
                        0.45f, 0.8f);
                    // The position delegate follows the trunk as it moves or scales. The second
                    // delegate turns false once the trunk is destroyed or its origin sinks more
                    // than 0.35 h below the foot.
                    if (NRImpaled.Pin(v, () => trunk.position + trunk.up * h * frac * trunk.localScale.y,
                        () => trunk && trunk.position.y > foot.y - h * 0.35f))
                    {
                        // Only successful pins count toward the limit of three, and pinned units
                        // are hurt but never thrown.
                        imp++;
                        Hurt(v, 520f, Vector3.up, Combat.Chest(v), -1);
                        continue;
                    }
                }
                // Unpinned units take the same 520 damage and are thrown away from the line's
                // origin when Hurt returns false.
                if (!Hurt(v, 520f, Vector3.up, Combat.Chest(v), 2)) Throw(v, away, 7f, 20f, 14f);
            }
        }
    }

    // ------------------------------------------------------------------
    /// Meteor fall: two meteors called down on a distant cluster, the second near the first,
    /// with its own camera shot. Used once per battle, from phase 3 on.
    public class MgMeteorAbility : GodAbility
    {
        /// <summary>
        /// Set when the meteors are called and never cleared, so this component casts at most once.
        /// </summary>
        bool done;
        bool cam;   // our own shot open
        /// <summary>
        /// Created on first use and kept for restoring whatever Clear hid from the camera.
        /// </summary>
        ShotClear shots;

        protected override bool DodgeableStrikes => false;

        protected override float InitialCooldown => UnityEngine.Random.Range(3f, 6f);

        protected override void Update()
        {
            base.Update();
            // Before phase 3 the ability can only run in the plain build.
            if (done || !Usable || !Ready || IsShadow || (Phase < 3 && !Plain)) return;
            int n; var best = Crowd(18f, 70f, 10f, out n);
            if ((best == null || n < 3) && !Forced) return;
            if (best == null) best = TargetUnit;
            // Clusters closer than 14 units to Center are refused, even for a forced cast.
            if (!Combat.Alive(best) || Vector3.Distance(Combat.Pos(best), Center) < 14f) return;
            if (!TryLock()) return;
            Forced = false;
            done = true;
            StartCoroutine(Do(Combat.Pos(best)));
        }

        IEnumerator Do(Vector3 target)
        {
            Begin();
            Face(target);
            look.Emote("disdain", 2.5f);
            bool called = false;
            yield return Play(MoveAbility.Pick("mg_meteor", "mg_chibaku", "nr_rshuriken_throw"), null, e =>
            {
                if ((e == "call" || e == "cast") && !called) { called = true; Call(target); }
            }, 1f, 0f, new[] { "call" }, 0.6f, 0.06f);
            if (!called) Call(target);
            Finish();
        }

        // The meteors run on the plugin, so they keep falling whatever happens to the caster.
        void Call(Vector3 target)
        {
            HeroSfx.Pick(A.HeadPos, 1f, "md_meteor_call");
            // Without a plugin instance the call sound still plays but no meteors fall.
            if (NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(Meteors(Combat.Ground(target)));
        }

        IEnumerator Meteors(Vector3 g)
        {
            // Only the first meteor tries to open the camera shot; the second reuses it if it was
            // taken.
            Look(g, true);
            HeroSfx.Exact(g + Vector3.up * 30f, 1f, "md_meteor_fall");
            NrUltimate.Charge(g, 3f, MdTones.Fire, 6.5f);
            bool one = false;
            MdFx.Meteor(g, 1f, p =>
            {
                one = true;
                Impact(p, 1f);
            });
            float t = 0f;
            // Waits for the first impact, with a 6-second cap so a missing callback cannot stall
            // the second meteor.
            while (!one && t < 6f) { t += Time.deltaTime; yield return null; }

            // The second meteor lands about 7 units from the first in a random direction, snapped
            // to the ground.
            Vector3 g2 = Combat.Ground(g + UnityEngine.Random.insideUnitSphere.normalized * 7f);
            HeroSfx.Exact(g2 + Vector3.up * 30f, 1f, "md_meteor_fall");
            // Its charge effect starts 1.2 s later, closer to its own fall.
            HeroRunner.Delay(1.2f, () => NrUltimate.Charge(g2, 1.8f, MdTones.Fire, 7.5f));
            bool two = false;
            MdFx.Meteor(g2, 1.15f, p =>
            {
                two = true;
                Impact(p, 1.15f);
            });
            t = 0f;
            while (!two && t < 6f) { t += Time.deltaTime; yield return null; }
            // The shot is held 1.2 s after the second impact, or after its timeout, before the
            // camera is released.
            yield return new WaitForSeconds(1.2f);
            LetCameraGo();
        }

        // A wide shot from behind the caster's side, looking up over the impact point.
        void Look(Vector3 g, bool first)
        {
            if (Plain) return;
            if (!cam)
            {
                // The shot opens only with cinematics enabled, the camera within 70 units, no
                // other director shot active, and a successful Take.
                if (!NRPlugin.Cinematic || !CameraNear(g, 70f)
                    || CamDirector.Active || !CamDirector.Take(9f)) return;
                cam = true;
            }
            Vector3 from = A ? A.transform.position : g;
            Vector3 dir = g - from; dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-3f ? dir.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The eye sits 46 units behind the impact along the caster's line, 16 to the side and
            // 14 up, looking at a point 28 above the impact.
            Vector3 eye = g - dir * 46f + side * 16f + Vector3.up * 14f;
            if (shots == null) shots = new ShotClear(unit, look);
            shots.Clear(eye, new[] { g });
            CamDirector.Shot(eye, g + Vector3.up * 28f, 62f, true, 6f, 0f);
        }

        void Impact(Vector3 p, float k)
        {
                    NrBoom.OnGround(p, 6.5f * k, MdTones.Fire);
                    // k separates the meteors: the second (1.15) passes 3 and the first (1) passes
                    // 2.
                    NrUltimate.Impact(p, 6.5f * k, MdTones.Fire, k > 1.05f ? 3 : 2, 0f, true);
                    HeroSfx.Pick(p, 1f, "md_meteor_impact");
                    HeroSfx.Pick(p, 1f, "nr_crater_l");
                    // The hit radius is 7 for the first meteor and 8.05 for the second, each for
                    // 3000 damage with a horizontal throw when Hurt returns false.
                    foreach (var v in Combat.EnemiesIn(unit, p, 7f * k).ToList())
                        if (Combat.Alive(v)) { var d = Combat.Pos(v) - p; d.y = 0f; if (d.sqrMagnitude < 1e-3f) d = UnityEngine.Random.insideUnitSphere; if (!Hurt(v, 3000f, d, Combat.Chest(v), 0)) Throw(v, d, 34f, 22f, 16f); }
                    // The blast radius and force scale with k: 18 and 1400 for the first meteor,
                    // 20.7 and 1610 for the second.
                    NrCombat.Blast(unit, p, 18f * k, 46f, 22f, 1400f * k);
                    ScreenFx.Shake(p, 30f);
                    HeroSfx.Pick(p, 0.9f, "nr_impact_crack");
                    // The director shake only plays while this ability holds its own shot.
                    if (cam) CamDirector.Shake(0.6f, 0.9f);
        }

        // No shot is left held after the last meteor.
        void LetCameraGo()
        {
            if (shots != null) shots.Restore();
            if (cam) { cam = false; CamDirector.Release(); }
        }
    }

    // ------------------------------------------------------------------
    /// Puts the hero into his Rinne-Sharingan look at the start; the plain build gets its god
    /// sheet instead. Runs once.
    public class MgStartAbility : MadaraAbility
    {
        bool did;
        protected override void Update()
        {
            base.Update();
            if (did) return;
            // The plain build applies its god sheet and marks every MgGodTreeAbility under the
            // unit done, in the same frame.
            if (Plain) { did = true; MdPlain.God(PL, 3); foreach (var ln in unit.GetComponentsInChildren<MgGodTreeAbility>()) ln.MarkDone(); return; }
            // Retries each frame until the look and its avatar exist; did is set only once the
            // start actually runs.
            if (!ML || !look.Avatar) return;
            did = true;
            ML.StartRinneSharingan();
        }
    }

    // ------------------------------------------------------------------
    /// A temporary copy of the hero. Targetable and killable normally; it vanishes when it dies,
    /// when its time runs out, when the owner dies or when the battle ends.
    public class LimboShadowUnit : MonoBehaviour
    {
        public Unit Owner;
        public float Until;
        Unit unit;
        bool gone;

        void Start() { unit = GetComponent<Unit>(); }

        void Update()
        {
            if (gone || !unit || !unit.data) return;
            if (unit.data.Dead) { Vanish(); return; }
            // An expired copy, a dead owner or the end of battle kills the unit; a later frame
            // then sees Dead and calls Vanish.
            if (Time.time > Until || !Combat.Alive(Owner) || !NRAbility.InBattle) Combat.Kill(unit, null);
        }

        /// Vanish with the limbo strike effect, then hide the body and stop its physics.
        public void Vanish()
        {
            // gone makes Vanish run once and also hides this copy from Count.
            if (gone) return;
            gone = true;
            if (!unit) unit = GetComponent<Unit>();
            var ml = GetComponent<MadaraLook>();
            if (ml)
            {
                if (ml.Limbo && unit && unit.data && unit.data.mainRig) ml.Limbo.Strike(unit.data.mainRig.position);
                if (ml.Avatar) Destroy(ml.Avatar.gameObject, 0.15f);
                ml.enabled = false;
            }
            // Renderers, colliders and rigidbodies are all switched off, inactive ones included,
            // so the body stays but cannot be seen, hit or moved.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) if (r) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>(true)) if (c) c.enabled = false;
            foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) if (rb) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
        }

        /// <summary>
        /// Scans every LimboShadowUnit in the scene on each call and counts the live ones of this
        /// owner.
        /// </summary>
        public static int Count(Unit owner)
        {
            int n = 0;
            foreach (var s in FindObjectsOfType<LimboShadowUnit>())
                if (s && !s.gone && s.Owner == owner) n++;
            return n;
        }

        // A plain clone of the owner, marked as a shadow, with a ripple where it appears.
        public static Unit SpawnCopy(Unit owner, Vector3 at, float yaw, float seconds)
        {
            // The clone gets the same lifetime component as Spawn, plus PlainShadow and a ripple
            // scaled by the owner's size.
            var s = PlainKit.Clone(owner, at, yaw, 0.2f);
            if (!s) return null;
            var lu = s.gameObject.AddComponent<LimboShadowUnit>();
            lu.Owner = owner;
            lu.Until = Time.time + seconds;
            s.gameObject.AddComponent<PlainShadow>();
            MdFx.Ripple(at + Vector3.up * 1.1f * Mathf.Max(0.5f, Slashes.ScaleOf(owner)), 1.2f);
            return s;
        }

        /// Spawns the shadow unit blueprint at the place, on the owner's team.
        public static Unit Spawn(Unit owner, Vector3 at, float yaw, float seconds)
        {
            var bp = MadaraContent.Shadow;
            if (!bp || !owner) return null;
            // Spawned 0.05 units above the point on the owner's team; fresh comes back through the
            // out parameter.
            bp.Spawn(at + Vector3.up * 0.05f, Quaternion.Euler(0f, yaw, 0f), owner.Team, out var fresh,
                     1f, false, true, 0);
            if (!fresh) return null;
            foreach (var fx in fresh.GetComponentsInChildren<PlacementSpawnEffects>(true))
                if (fx) Destroy(fx.gameObject);   // no placement spawn effect
            var lu = fresh.gameObject.AddComponent<LimboShadowUnit>();
            lu.Owner = owner;
            lu.Until = Time.time + seconds;
            return fresh;
        }
    }

    // ------------------------------------------------------------------
    /// Holds a unit in a cocoon for a while, paralysed, draining a share of its max health
    /// over that time. Units above 3000 max health are held for half as long.
    public class TsukuyomiCocoon : MonoBehaviour
    {
        Unit unit, by;
        MdCocoon shell;
        Vector3 ground, face;
        float until;
        float drain, tick;
        bool anim;

        public static TsukuyomiCocoon Wrap(Unit v, Unit by, MdTsukuyomi t, float seconds, float share)
        {
            // Returns null for a dead unit or one already cocooned, so one unit never carries two
            // cocoons.
            if (!Combat.Alive(v) || v.GetComponent<TsukuyomiCocoon>()) return null;
            var c = v.gameObject.AddComponent<TsukuyomiCocoon>();
            c.unit = v; c.by = by;
            float mx = v.data.maxHealth;
            // A unit with 4000 max health asked for 6 seconds is held for only 3.
            if (mx > 3000f) seconds *= 0.5f;
            c.until = Time.time + seconds;

            // The rate is worked out after the halving, so the total drained share stays the same:
            // 4000 × 0.3 over 3 s is 400 per second, 1200 in all.
            c.drain = mx * share / seconds;
            c.ground = Combat.Ground(Combat.Pos(v));
            // An unnormalised vector from the ground point toward the caster, used as the pose's
            // target offset and facing.
            c.face = by ? (Combat.Pos(by) - c.ground) : Vector3.forward;
            c.shell = t ? t.Roots(v) : MdCocoon.Wrap(v);
            NRParalyzed.Apply(v, seconds, false);
            c.anim = VictimAnim.Play(v, "v_cocoon", c.ground + c.face, 1f);
            return c;
        }

        void Update()
        {
            // Releases when the unit is gone, dead or out of time; Release destroys this
            // component.
            if (!unit || !unit.data || unit.data.Dead || Time.time > until)
            {
                Release();
                return;
            }
            if (anim) VictimAnim.Anchor(unit, Vector3.zero, ground, face);
            tick += Time.deltaTime;
            // Damage comes in batches of about half a second, sized by the time actually
            // accumulated: a 0.52 s tick deals drain × 0.52.
            if (tick >= 0.5f)
            {
                Combat.Damage(unit, drain * tick, Vector3.zero, by, false);
                tick = 0f;
            }
        }

        /// <summary>
        /// Frees the shell, ends the pose and clears the paralysis early, then removes the
        /// component.
        /// </summary>
        public void Release()
        {
            if (shell) shell.Release();
            shell = null;
            if (anim && unit) VictimAnim.Stop(unit);
            anim = false;
            var pp = unit ? unit.GetComponent<NRParalyzed>() : null;
            if (pp) pp.until = 0f;
            Destroy(this);
        }

        /// <summary>
        /// Covers destruction without Release; after Release the shell is already null, so it is
        /// not released twice.
        /// </summary>
        void OnDestroy() { if (shell) shell.Release(); }
    }
}
