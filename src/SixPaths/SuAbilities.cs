/*
 * Four attacks for the Susanoo giant form: a guard burst, a grab-crush-fling, a wide multi-swing
 * sweep, and a once-per-fight arrow strike. Each ability's Update checks its gates and its trigger
 * condition, then takes the lock with TryLock, clears Forced, sets a cooldown and starts a Do
 * coroutine. Do runs Begin, summons Susanoo first in Plain mode, plays a clip through SuPlay and
 * reacts to the clip's named events. After playback, fallback calls run any step whose event never
 * arrived, and Finish ends the attack. Per-ability flags such as holding, cut and fired carry
 * state between the event callback and the helpers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>Perfect Susanoo's guard: when enemies crowd in or shots close on its owner, the guard shuts, then opens with a
    /// <c>guard_end</c> burst that blasts whatever is inside its radius.</summary>
    public class SuGuardAbility : SasukeAbility
    {
        protected override bool ForAlt => true;
        protected override int PlainPhase => 2;
        protected override float InitialCooldown => Random.Range(2f, 4f);
        /// <summary>
        /// With no Susanoo body the radius uses a scale of 3.2, giving 6.72. With Su.Scale of 3, it
        /// is 6.3.
        /// </summary>
        private float Radius => 2.1f * (Su ? Su.Scale : 3.2f);

        protected override void Update()
        {
            base.Update();
            // Runs only when usable and ready, and when either a Susanoo body exists or the
            // ability is in Plain mode.
            if (!Usable || !Ready || (!Su && !Plain)) return;
            // Crowding is counted inside 85% of the radius, for example 5.71 when the radius is
            // 6.72.
            int near = Combat.EnemiesIn(unit, Center, Radius * 0.85f).Count;
            int shot = ShotPaths.Near(Center, unit.Team, 6f, 0.6f).Count;
            // Triggers on 4 or more nearby enemies, 3 or more incoming shots, or a forced request.
            if (near < 4 && shot < 3 && !Forced) return;
            // The lock is taken before Forced is cleared and the cooldown is set, so a failed lock
            // leaves a forced request pending and the cooldown untouched.
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(10f, 14f);
            StartCoroutine(Do());
        }

        private IEnumerator Do()
        {
            Begin();
            if (Plain) yield return PlainSusanoo(1);
            // The stage comes from SL when it exists, otherwise from the Plain stage raised to at
            // least 1, otherwise 1.
            string clip = SsLook.SuGuard(SL ? SL.SusanooStage : Plain ? Mathf.Max(1, SsPlain.StageOf(PL)) : 1);
            float end = SsScene.At(clip, "guard_end", 0.6f);
            // Invulnerability lasts until 0.3s after the clip's guard_end beat, counted from after
            // any Plain summon.
            MoveKit.Untouchable[unit] = Time.time + end + 0.3f;
            look.Emote("glare", 2f);
            // Each flag makes its step run at most once, even if the clip sends several matching
            // events; the open step accepts any of four event names.
            bool shut = false, open = false;
            yield return SuPlay(clip, 1f, e =>
            {
                if (!shut && e == "guard") { shut = true; Shut(); }
                else if (!open && (e == "guard_end" || e == "burst" || e == "release" || e == "open")) { open = true; Open(); }
            }, ("guard", 0.05f), ("guard_end", end));
            // When no opening event arrived, the burst still runs once after playback.
            if (!open) Open();
            Finish();
        }

        private void Shut()
        {
            if (!A) return;
            BigAvatar s = Su;
            SsJutsu.GuardFlash(A.ChestPos + Vector3.up * 0.3f * SuK, s ? s.Forward : Fwd, 2.5f * SuK);
            HeroSfx.Pick(A.ChestPos, 1f, "ss_su_guard", "md_orb_shield");
            ScreenFx.Shake(A.transform.position, 4f * SuK);
        }

        private void Open()
        {
            if (!A) return;
            Vector3 at = A.transform.position;
            if (Su) StartCoroutine(Flare(Su, 2f, 1.2f));
            else SsFx.SusanooFlames(A.transform, 2f, 2.5f);
            HeroSfx.Pick(at, 1f, "ss_susanoo_flames", "nr_transform_burst");
            NrCombat.Blast(unit, at, Radius, 26f, 10f, 380f, null, 0f);
            FxLib.Spawn("dust_ring", at, 2f * SuK);
            Weight(at, 0.06f, 14f * SuK, false);
        }
    }

    /// <summary>Su's grab: it reaches for the target, lifts it in its hand, crushes it and flings it off instead of dropping it.</summary>
    public class SuGrabAbility : SasukeAbility
    {
        protected override bool ForAlt => true;
        protected override int PlainPhase => 2;
        protected override float InitialCooldown => Random.Range(3f, 6f);
        /// <summary>
        /// Without a body, grab reach is 0.9*3.2+0.5 = 3.38 and range is 12.8.
        /// </summary>
        private float GrabReach => 0.9f * (Su ? Su.Scale : 3.2f) + 0.5f;
        private float Range => 4f * (Su ? Su.Scale : 3.2f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || (!Su && !Plain)) return;
            Unit t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            // The target must be between 2 and Range away on the flat and no larger than scale
            // 2.3. Forced skips only these checks, not the alive check below.
            if (d < 2f || d > Range || Abilities.Slashes.ScaleOf(t) > 2.3f) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(10f, 14f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            if (Plain) yield return PlainSusanoo(1);
            look.Emote("glare", 3f);
            if (Combat.Alive(t) && Combat.Flat(Combat.Pos(t) - A.transform.position) > GrabReach)
                yield return DashTo(t, GrabReach, 3.5f * SuK, look.RunClip, 2.5f);
            // The target can die during the Plain summon or the dash.
            if (!Combat.Alive(t)) { Finish(); yield break; }
            yield return SuTurn(Combat.Pos(t), 0.5f);
            string clip = C("su_grab", "nk_claw_upper", "md_staff_thrust");
            string owner = C("ss_su_cmd_grab", SsLook.RiderClip);
            // The body's crush beat is moved onto the rider's timeline by its gap from the grab
            // beat. For example, grab 0.3, crush 1.3 and rider grab 0.33 give 1.33. The start
            // offset at - ownerAt lines up the two grab beats.
            float at = SsScene.At(clip, "grab", 0.3f), ownerAt = SsScene.At(owner, "grab", 0.33f);
            // The rider's command clip is paced so its grab and crush land on the body's own beats.
            if (owner != SsLook.RiderClip)
                StartCoroutine(RiderPaced(owner,
                    new[] { Vector2.zero, new Vector2(ownerAt, ownerAt), new Vector2(SsScene.At(clip, "crush", at + 1f) - at + ownerAt, SsScene.At(owner, "crush", 0.67f)) },
                    at - ownerAt));
            // The grab sound starts 0.12s before the grab beat, and its position is read through
            // Hand so it follows the moving hand.
            SoundIn(SsScene.At(clip, "grab", 0.3f) - 0.12f, () => Hand, "ss_su_grab", "nr_chakra_grab");
            // Fallback clips have no grab or crush events, so their first "hit" grabs and a later
            // "hit" crushes. A failed grab lets the next hit try again.
            bool own = clip == "su_grab";
            float grabAt = SsScene.At(clip, "grab", 0.3f), crushAt = SsScene.At(clip, "crush", 0.85f);
            bool held = false, crushed = false, flung = false;
            yield return SuPlay(clip, 1f, e =>
            {
                if (!held && (e == "grab" || (!own && e == "hit")))
                {
                    held = Grab(t);
                    // The crush sound is aimed 0.5s before the crush beat. For example, grab 0.3
                    // and crush 0.85 give a delay of 0.05; a negative delay is clamped to 0.
                    if (held) SoundIn(Mathf.Max(0f, crushAt - grabAt - 0.5f), () => Hand, "ss_su_crush");
                }
                else if (held && !crushed && (e == "crush" || (!own && e == "hit"))) { crushed = true; Crush(t); }
                else if (crushed && !flung && e == "release") { flung = true; Fling(t); }
            }, ("grab", grabAt), ("crush", crushAt), ("release", SsScene.At(clip, "release", crushAt + 0.3f)));
            // If playback ended before the crush or release events, those steps are run here so a
            // held target is never left hanging.
            if (held && !crushed) { crushed = true; Crush(t); }
            if (crushed && !flung) Fling(t);
            // Clearing holding ends the HoldAt condition, even when Fling never ran.
            holding = false;
            RiderRest();
            Finish();
        }

        private Vector3 Hand
        {
            get
            {
                BigAvatar s = Su;
                // Bone 9 is used as the hand, offset by a claw point picked by stage and clamped
                // to 0..2. Without that bone, the chest or the center is used.
                Transform h = s && s.Body ? s.Body.B[9] : null;
                if (!h) return A ? A.ChestPos : Center;
                return h.TransformPoint(SsContent.SuClaw[Mathf.Clamp(SL ? SL.SusanooStage : Plain ? SsPlain.StageOf(PL) : 1, 0, 2)]);
            }
        }

        /// <summary>
        /// Read by the HoldAt lambda each frame. It is cleared by a killing crush, by Fling and by
        /// the end of Do.
        /// </summary>
        private bool holding;
        private static readonly Vector3 Held = new Vector3(0f, 1.3f, 0f);
        private bool Grab(Unit t)
        {
            // The grab fails if the target is dead, there is no body, or the target is farther
            // than 1.6*SuK+1 from the hand.
            if (!Combat.Alive(t) || !Su || Combat.Flat(Combat.Pos(t) - Hand) > 1.6f * SuK + 1f) return false;
            holding = true;
            NRParalyzed.Apply(t, 4f);
            ScreenFx.Shake(Hand, 4f);
            // The lambdas are re-read while the hold lasts, so the victim tracks the hand and its
            // facing until holding turns false or 4s pass.
            StartCoroutine(HoldAt(t, "v_lifted", Held, () => Hand, () => Su ? -Su.Forward : Vector3.forward, () => holding, 4f));
            return true;
        }

        private void Crush(Unit t)
        {
            Vector3 at = Hand;
            // The generic crash sound plays only when the dedicated crush sound is missing, since
            // the crush sound was already queued at grab time.
            if (!HeroSfx.Has("ss_su_crush")) HeroSfx.Pick(at, 1f, "md_chibaku_crash");
            if (!Combat.Alive(t)) { holding = false; return; }
            NrCombat.Spray(t, Combat.Chest(t), Vector3.down, 2f);
            Weight(at, 0.1f, 16f * SuK, true);
            // 1500 damage, raised to 2100 at phase 3 or higher. When Hurt returns true, the hold
            // is dropped and the victim's animation is stopped.
            if (Hurt(t, 1500f * (Phase >= 3 ? 1.4f : 1f), Vector3.down, Combat.Chest(t), 0, true))
            { holding = false; VictimAnim.Stop(t); }
        }

        private void Fling(Unit t)
        {
            holding = false;
            NRParalyzed prev = t ? t.GetComponent<NRParalyzed>() : null;
            // Paralysis is ended before the alive check, so a dead target's paralysis is also
            // cleared.
            if (prev) prev.until = 0f;
            if (!Combat.Alive(t)) return;
            VictimAnim.Stop(t);
            // The fling is mostly a downward slam (32) with a small forward push (6).
            NrCombat.Fly(t, Vector3.down * 32f + (Su ? Su.Forward : Fwd) * 6f, unit, 10f, 1.6f);
        }
    }

    /// <summary>Su's sweep: after a trembling wind-up it swings once per clip hit, each swing covering its share of a wide arc in
    /// front of it; every body caught is cut and, if it survives, thrown (<see cref="SasukeAbility.Throw"/>).</summary>
    public class SuSweepAbility : SasukeAbility
    {
        protected override bool ForAlt => true;
        protected override int MinPhase => 3;
        protected override int PlainPhase => 3;
        protected override bool DodgeableStrikes => false;
        protected override float InitialCooldown => Random.Range(3f, 5f);
        /// <summary>
        /// The Su scale is used only when a body exists and the Plain stage is not 1; otherwise the
        /// scale is 7, giving 1.8*7+0.6 = 13.2.
        /// </summary>
        private float Range => 1.8f * (Su && SsPlain.StageOf(PL) != 1 ? Su.Scale : 7f) + 0.6f;

        protected override void Update()
        {
            base.Update();
            // Outside Plain mode this needs both a body and phase 3.
            if (!Usable || !Ready || ((!Su || Phase < 3) && !Plain)) return;
            Unit t = Crowd(0f, Range, 8f, out int n);
            // Needs a crowd of 3 or more. A forced request goes on without one and falls back to
            // TargetUnit.
            if (!t || n < 3) { if (!Forced) return; }
            if (!t) t = TargetUnit;
            if (!Combat.Alive(t)) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(12f, 16f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Unit t)
        {
            Begin();
            if (Plain) yield return PlainSusanoo(2);
            look.Emote("glare", 4f);
            yield return SuTurn(Combat.Pos(t), 0.8f);
            string clip = C("su_cb_sweep", "su_sweep", "su_slash_h", "md_staff_spin");
            List<float> hits = SsScene.All(clip, "hit");
            // A clip with no hit events gets one swing at 0.45s.
            if (hits.Count == 0) hits.Add(0.45f);
            float first = hits[0];
            // Riser and swing sounds lead the first hit by 1.4s and 0.6s, clamped at 0 for early
            // hits.
            SoundIn(Mathf.Max(0, first - 1.4f), () => A ? A.ChestPos : Center, "ss_riser", "md_riser", 0.8f);
            SoundIn(Mathf.Max(0, first - 0.6f), () => Su ? Su.Bone(1) : Center, "ss_cb_sweep", "md_meteor_impact");
            StartCoroutine(Tremble(first));
            string owner = C("ss_su_cmd_slash", SsLook.RiderClip);
            // The rider's command beat is delayed so it lands on the body's sweep beat, which by
            // default is 0.2s before the first hit.
            StartCoroutine(RiderAt(SsScene.At(clip, "sweep", first - 0.2f) - SsScene.At(owner, "command", 0.4f), owner));
            int k = 0;
            // The index is taken before k advances, and events past the hit count are ignored.
            yield return SuPlay(clip, 1f, e => { if (e == "hit" && k < hits.Count) { int i = k++; Sweep(i, hits.Count); } }, ("hit", first));
            // Swings whose events never arrived run after playback, as long as the body still
            // exists.
            while (k < hits.Count && Su) { Sweep(k, hits.Count); k++; }
            RiderRest();
            Finish();
        }

        /// <summary>The wind-up tremble: screen shake and flung rubble all through the wind-up, growing harder toward the swing.</summary>
        private IEnumerator Tremble(float seconds)
        {
            float t0 = Now;
            while (A && Now - t0 < seconds)
            {
                // k rises from 0 to 1, so shake grows from 2 to 8 and debris speed from 2.5 to
                // 4.5. The 0.1 floor guards against a zero-length wind-up.
                float k = (Now - t0) / Mathf.Max(0.1f, seconds);
                ScreenFx.Shake(A.transform.position, 2f + 6f * k);
                MoveKit.Debris(A.transform.position + Random.insideUnitSphere * 8f, Vector3.up, 2, 2.5f + 2f * k, 0.12f);
                yield return Wait(0.12f);
            }
        }

        /// <summary>One swing: a slash effect and a gouge over its part of the arc; every body in that part not yet cut this sweep is
        /// hurt and, if it survives, thrown.</summary>
        private void Sweep(int k, int of)
        {
            BigAvatar s = Su;
            if (!s) return;
            // Clearing only on the first swing means each unit is cut at most once across the
            // whole sweep.
            if (k == 0) cut.Clear();
            Vector3 o = s.transform.position, fw = s.Forward;
            float range = Range;
            // With 3 hits, each share is 73.3°: swing 0 covers 110 to 36.7, swing 1 covers 36.7 to
            // -36.7, and swing 2 covers -36.7 to -110.
            float sweep = 220f / of, from = 110f - k * sweep, to = from - sweep;   // an equal share of the arc per swing
            Vector3 mid = Quaternion.Euler(0f, (from + to) * 0.5f, 0f) * fw;
            SsFx.SusanooSlash(o + Vector3.up * 2.5f * SuK, Quaternion.LookRotation(mid, Vector3.up) * Quaternion.Euler(0, 0, 180),
                range * 1.1f, sweep + 40f, 0.05f);
            // The gouge sits 55% of the way along the swing's middle direction and is cut across
            // it.
            SsJutsu.Crater(Combat.Ground(o + mid * range * 0.55f + Vector3.up * 2f + Vector3.up * 3f), 2.6f, 1.6f, CraterKind.Gouge, Vector3.Cross(mid, Vector3.up));
            // InArc gathers the full ±110° arc. The band check then keeps this swing's share with
            // 4° slack, and cut.Add drops units already hit in the overlap.
            foreach (Unit w in InArc(o, fw, range, 110f))
            {
                Vector3 d = Combat.Pos(w) - o;
                d.y = 0f;
                float ang = Vector3.SignedAngle(fw, d, Vector3.up);    // +left / -right
                if (ang > from + 4f || ang < to - 4f || !cut.Add(w)) continue;
                // Only the first three cuts get a hit sound, staggered by 0.04s each.
                if (cut.Count <= 3) { Vector3 at = Combat.Chest(w);
                    HeroRunner.Delay(0.04f * cut.Count, () => HeroSfx.Pick(at, 0.9f, "ss_sword_hit")); }
                // Units that Hurt reports false for are thrown along the flat direction from the
                // body.
                if (!Hurt(w, 2300f, d, Combat.Chest(w), 3, false)) Throw(w, d, 34f, 12f, 16f);
            }
            // The first swing gets the heavy Weight effect; later swings only shake.
            if (k == 0) Weight(o + fw * range * 0.4f, 0.14f, 30f, true);
            else ScreenFx.Shake(o, 10f);
        }

        private readonly HashSet<Unit> cut = new HashSet<Unit>();
    }

    /// <summary>Susanoo's ultimate, Ixrora's Arrow: the colossus draws and looses one arrow at a crowd or a distant target; it lands
    /// as a meteor that craters the ground and kills the enemies around the mark. Once per fight.</summary>
    public class SuIxroraAbility : SasukeAbility
    {
        protected override bool ForAlt => true;
        protected override int MinPhase => 3;
        protected override int PlainPhase => 3;
        public override bool Cinematic => true;
        protected override bool DodgeableStrikes => false;
        protected override float InitialCooldown => Random.Range(3f, 5f);
        /// <summary>
        /// Set as soon as the arrow is committed, so the ability never triggers again in the same
        /// fight.
        /// </summary>
        public bool Done => done;
        public const float Radius = 26f;
        /// <summary>
        /// The arrow's flight time, added to the charge so the charge effect lasts until impact.
        /// </summary>
        private const float Flight = 0.42f;

        private bool done;
        private bool fired;

        protected override void Update()
        {
            base.Update();
            // Records when battle first became active; -1 means it has not been recorded yet.
            if (since < 0f && InBattle) since = Time.time;
            // Needs SL or Plain mode, and outside Plain mode also phase 3 and a body, plus
            // ReadySoon and InPhase.
            if (done || ((!SL && !Plain) || (!Plain && (Phase < 3 || !Su)) || !ReadySoon || !InPhase)) return;
            // Waits 6s after SL completes unless forced.
            if (!Forced && SL && SL.CompleteSince > 0f && Time.time - SL.CompleteSince < 6f) return;
            Unit t = Crowd(16f, 95f, 12f, out int n);
            Unit pick = TargetUnit;
            // Engaging a lone target needs 10s after SL completes, or 40s of battle without SL,
            // and a target more than 14 away.
            bool engage = (SL ? (SL.CompleteSince > 0f && Time.time - SL.CompleteSince > 10f) : Time.time - since > 40f)
                && Combat.Alive(pick) && Combat.Flat(Combat.Pos(pick) - Center) > 14f;
            // In Plain mode the ability holds off for 20s of battle unless forced.
            if (Plain && Time.time - since < 20f && !Forced) return;
            if (!t || n < 3) { if (!engage && !Forced) return; }
            if (!t || n < 3) t = pick;
            if (!Combat.Alive(t)) return;
            // When it is not yet usable, the turn is reserved for 6s and later frames retry.
            if (!Ready || !Usable) { ReserveTurn(6f); return; }
            if (!TryLock()) return;
            Forced = false;
            done = true;
            UnreserveTurn();
            // The aim point is the ground under the target, fixed at trigger time.
            StartCoroutine(Do(Combat.Ground(Combat.Pos(t) + Vector3.up)));
        }

        private IEnumerator Do(Vector3 g)
        {
            Begin();
            if (Plain) yield return PlainSusanoo(2);
            string clip = C("su_cb_ixrora", "su_bow", "md_orb_fire"), rider = C("ss_ixrora", SsLook.RiderClip);
            float rel = SsScene.At(clip, "release", SsScene.At(clip, "fire", 0.25f));
            // The hold pads the draw to at least 4s. Release 0.25 gives a hold of 3.75; a release
            // at 5 gives no hold.
            float hold = Mathf.Max(0f, 4f - rel);
            // Invulnerability and the finale hold run 3s and 6s past the release.
            MoveKit.Untouchable[unit] = Time.time + rel + hold + 3f;
            Finale.Hold(rel + hold + 6f);
            look.Emote("focus", rel + hold);
            yield return SuTurn(g, 1f);
            Vector3 me = A.transform.position;
            // The aim is flattened, and Fwd is used when the target is directly below.
            Vector3 a = g - me; a.y = 0f; a = a.sqrMagnitude > 0.0001f ? a.normalized : Fwd;
            Vector3 side = Vector3.Cross(Vector3.up, a);
            // The camera watches the draw from the side and above.
            Shot(me - a * 16f + side * 12f + Vector3.up * 2.5f, me + a * 14f + Vector3.up * 13f, 62f, true, 90f, rel + hold + 5f, 6f);
            SsFx.StormClouds(me + a * 6f, 42f, rel + hold + 2f);
            // Bone 6 is used as the bow hand for the drawn bow to follow.
            Transform held = Su && Su.Body ? Su.Body.B[6] : null;
            SsIxrora bow = SsFx.IxroraDraw(held ? held.position : BowPoint("nock"), g + Vector3.up, rel + hold);
            if (bow && held) bow.Follow(held);
            SxArrowAim.On(() => Su, rel + hold + 0.3f, "ixrora_arrow");
            // The charge sound starts 4s before release, which is at 0 whenever the hold padded
            // the draw to 4s.
            SoundIn(rel + hold - 4f, () => A ? A.transform.position : me, "ss_ixrora_charge", "md_riser");
            StartCoroutine(Tension(me, rel + hold));
            NrUltimate.Charge(g, rel + hold + Flight, SsTones.Ixrora, 7.5f);
            // The rider's draw clip is paced onto the body's nock, full-draw and release beats.
            if (rider != SsLook.RiderClip)
            {
                // Full draw is capped at 0.05s before release, and the nock at 0.5s before full
                // draw.
                float rf = rel + hold, fullAt = Mathf.Min(SsScene.At(clip, "full", rf - 0.35f), rf - 0.05f), nock = Mathf.Min(SsScene.At(clip, "nock", 1f), fullAt - 0.5f);
                float rNock = SsScene.At(rider, "nock", 0.73f), rFull = SsScene.At(rider, "full", 2.40f), rRel = SsScene.At(rider, "release", 3.23f);
                // The fourth point holds the rider at full draw until its own release time minus
                // the body's remaining time, so both releases coincide.
                StartCoroutine(RiderPaced(rider, new[] { Vector2.zero, new Vector2(nock, rNock), new Vector2(fullAt, rFull),
                    new Vector2(fullAt, Mathf.Max(rFull, rRel - (rf - fullAt))), new Vector2(rf, rRel) }, 0f));
            }
            fired = false;
            // The timer fires at the release time even if playback ends sooner; fired stops a
            // second launch.
            StartCoroutine(FireAt(rel + hold, g));
            // With padding, the clip plays through and then waits out the rest of the hold.
            // Otherwise playback stops at the release event.
            if (hold > 0f)
            {
                yield return SuPlay(clip, 1f, null, ("draw", 0.1f));
                yield return Wait(Mathf.Max(0f, rel + hold - SsScene.Len(clip, 0.5f)));
            }
            else yield return SuPlay(clip, 1f, null, ("release", rel));
            // Fires here if neither the timer nor any earlier step has launched yet.
            if (!fired) { fired = true; Fire(g); }
            look.Emote("smirk", 2f);
            RiderRest();
            Finish();
        }

        /// <summary>Tremble that builds through the whole hold.</summary>
        private IEnumerator Tension(Vector3 me, float seconds)
        {
            float t0 = Now;
            while (Now - t0 < seconds && A)
            {
                float k = (Now - t0) / Mathf.Max(0.1f, seconds);
                ScreenFx.Shake(me, 2f + 10f * k * k);
                if (Random.value < 0.3f) MoveKit.Debris(me + Random.insideUnitSphere * 14f, Vector3.up, 2, 2f + 3f * k, 0.14f);
                yield return null;
            }
        }

        /// <summary>Where the arrow leaves the bow at the given clip beat, in world coordinates: the clip's recorded bow point if it has
        /// one, else the active bow prop, else the hand bone; Su's chest (or the center) when there is no Susanoo body.</summary>
        private Vector3 BowPoint(string ev)
        {
            BigAvatar s = Su;
            if (!s || !s.Body) return A ? A.ChestPos : Center;
            if (SsScene.Field(C("su_cb_ixrora", "su_bow"), ev, "bow_at", out Vector3 at)) return s.Point(at);
            Transform b = s.Body.PropTransform("bow");
            if (!b || !b.gameObject.activeInHierarchy) return s.Bone(6);
            return b.position;
        }

        private IEnumerator FireAt(float s, Vector3 g)
        {
            // A release time of zero or less fires without waiting.
            if (s > 0f) yield return Wait(s);
            if (A && !fired) { fired = true; Fire(g); }
        }

        private void Fire(Vector3 g)
        {
            Vector3 from = BowPoint("release");
            HeroSfx.Pick(from, 1f, "ss_ixrora_fire", "nr_whoosh_l");
            // The impact sound is timed at 0.36s, close to the 0.42s flight.
            SoundIn(0.36f, () => g, "ss_ixrora_impact", "md_meteor_impact");
            StartCoroutine(Wide(0f, g));
            Unit self = unit;
            // unit is captured now, and the landing point is snapped to the ground before Impact
            // runs.
            SsFx.IxroraArrow(from, g + Vector3.up, p => Impact(self, Combat.Ground(p + Vector3.up)));
        }

        /// <summary>A second, wide shot of the landing zone from far off to the side and above.</summary>
        private IEnumerator Wide(float after, Vector3 g)
        {
            yield return Wait(after);
            if (!A) yield break;
            Vector3 a = g - A.transform.position; a.y = 0f;
            a = a.sqrMagnitude > 0.0001f ? a.normalized : Fwd;
            Vector3 side = Vector3.Cross(Vector3.up, a);
            Shot(g - a * 40f + side * 30f + Vector3.up * 16f, g + Vector3.up * 5f, 64f, true, 120f, 8f, 6f);
        }

        private void Impact(Unit self, Vector3 g)
        {
            NrBoom.OnGround(g, 7.5f, SsTones.Ixrora);
            NrUltimate.Impact(g, 7.5f, SsTones.Ixrora, 3);
            HeroSfx.Pick(g, 0.7f, "nr_crater_l");
            SsJutsu.Crater(g, 9f, 3.5f, CraterKind.Giant, Vector3.down);
            // A ring of fragment craters around the main one.
            for (int c = 0; c < 4; c++)
                SsJutsu.Crater(Combat.Ground(g + (Quaternion.Euler(0f, c * 90f + Random.Range(-25f, 25f), 0f) * Vector3.forward)
                    * Random.Range(10f, 14f) + Vector3.up * 3f), Random.Range(4f, 5.5f), 2.4f, CraterKind.Fragments, Vector3.down);
            if (self)
            {
                // Copied with ToList, so the loop walks a fixed set while damage and kills happen.
                foreach (Unit w in Combat.EnemiesIn(self, g, 8f).ToList())
                    if (Combat.Alive(w))
                    {
                        Vector3 dir = Combat.Pos(w) - g; dir.y = 0f;
                        NrCombat.Claim(w);
                        Combat.Damage(w, 6500f, dir, self);
                        // Units that die from the 6500 damage get the kill effect, thrown outward
                        // and upward.
                        if (!Combat.Alive(w)) HeroKills.Kill(w, Combat.Chest(w), dir + Vector3.up, self, 0, 1.8f);
                    }
                // An inner blast at Radius 26 is followed by a weaker outer ring at 41.6.
                NrCombat.Blast(self, g, Radius, 46f, 22f, 2600f, null, 6f);
                NrCombat.Blast(self, g, Radius * 1.6f, 18f, 8f, 300f, null, 0f);
            }
            ScreenFx.Shake(g, 45f);
            if (HasCamera) CamDirector.Shake(0.8f, 1.3f);
            // Scheduled on the plugin instance, so the camera release 2.6s later still runs if
            // this component's object is disabled.
            if (NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(Later(2.6f));
        }

        private IEnumerator Later(float s)
        {
            yield return new WaitForSeconds(s);
            LetCameraGo();
        }

        /// <summary>
        /// -1 marks the battle start time as not recorded.
        /// </summary>
        private float since = -1f;
    }
}
