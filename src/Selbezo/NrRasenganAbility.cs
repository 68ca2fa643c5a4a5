/*
 * Three Selbezo abilities live here: a held Rasengan strike, a clone Barrage combo and a Giant
 * Rasengan ground burst. Each one checks in Update for cooldown, a living target, its own range or
 * threat test and TryLock. It then rolls the next cooldown and starts a Do coroutine. Every path
 * through Do opens with Begin and ends with Finish. In between, animation clips fire named events
 * through callbacks, and these create orbs, deal damage and spawn or poof clone puppets. Small
 * coroutines (ThrowAfterDrill, Track, Hang, Swell) run beside Do to handle the timed parts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    // The orb held, growing, then driven into a victim by forearm drilling, then thrown
    // away. Red orb bursts on arrival.
    public class NrRasenganAbility : SelbezoAbility
    {
        /// <summary>
        /// Set to Helper when forming starts and cleared once the form clip ends, so Cinematic is
        /// true only while the helper clone is stirring the orb.
        /// </summary>
        bool forming;
        /// <summary>
        /// The first use comes after a random 4 to 7 seconds, and each later use rolls 9 to 13
        /// seconds in Update.
        /// </summary>
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 7f);
        /// <summary>
        /// Red switches the orb kind, the hand-line colour, the hit sound and effect size, the
        /// extra blast and impact, the dash speed, the throw height and the area blast in Hit.
        /// </summary>
        protected virtual bool Red => false;
        protected virtual string FormClip => "nr_rasengan_form";
        protected virtual string RunClip => "nr_rasengan_run";
        protected virtual string StrikeClip => "nr_rasengan_strike";
        protected virtual float Damage => 1500f;
        protected virtual float Speed => 30f;
        protected virtual float Size => 0.3f;
        protected virtual bool Helper => true;
        // where the grip finally sits, relative to the palm centre
        protected virtual Vector3 HoldAt => PalmOffset;
        public override bool Cinematic => forming;

        protected override void Update()
        {
            base.Update();
            // The checks run in order from cheapest to lock-taking, so the lock is only claimed
            // once every condition has passed.
            if (!Usable || !Ready) return;
            if (!Combat.Alive(TargetUnit)) return;
            float dist = Vector3.Distance(Combat.Pos(TargetUnit), Center);
            // The strike needs room to run in, so it fires only between 2.5 and 16 units from
            // Center unless Forced. For example, a target at 1.8 units is skipped.
            if ((dist < 2.5f || dist > 16f) && !Forced) return;
            if (!TryLock()) return;
            // Forced is cleared only after the lock succeeds, so a forced request that loses the
            // lock is kept for the next frame.
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(9f, 13f);
            StartCoroutine(Do(TargetUnit));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 4f);

            // forming follows Helper, so a subclass without a helper never reports itself as
            // cinematic.
            forming = Helper;
            ClonePuppet helper = null;
            if (Helper)
            {
                helper = Puppet(new Vector3(-0.115f, 0f, 0f), 1.225f, 165f);
                // Puppet may return nothing, so every later use of helper checks it first.
                if (helper) { helper.Play("nr_clone_stir", 1f, 0.05f); helper.Face("focus"); }
            }
            NrRasengan orb = null;
            bool full = false;

            // The form clip's callback creates the orb on "form" only once (guarded by !orb) and
            // only when a palm exists. "full" marks the orb as held, and "poof" removes the helper
            // early and nulls it so it is not poofed twice.
            yield return Play(FormClip, t, e =>
            {
                if (e == "form" && !orb && Palm)
                {
                    orb = NrRasengan.Make(Palm,
                        SphereAt(FormClip, "form", HoldAt),
                        Red ? NrRasengan.Kind.Red : NrRasengan.Kind.Blue, Size);
                    // Growth and hand lines both scale with the form clip length. If Len gives 1.4
                    // seconds, the orb grows over 0.98 seconds and the lines last 1.12.
                    orb.Grow(Len(FormClip, 1.4f) * 0.7f);
                    NrFx.HandLines(Palm, Len(FormClip, 1.4f) * 0.8f,
                        Red ? new Color(1f, 0.62f, 0.35f) : new Color(0.62f, 0.85f, 1f));
                    HeroSfx.Pick(A.ChestPos, 1f, "nr_rasengan_form");
                }
                else if (e == "full")
                {
                    full = true;
                    if (orb) orb.Hold();
                    HeroSfx.Pick(A.ChestPos, 1f, "nr_rasengan_hold");
                }
                else if (e == "poof" && helper) { helper.Poof(); helper = null; }
            }, 1f, 0f, new[] { "form", "full" }, 1.2f);

            // Any helper left after the clip is removed here, covering clips that never send
            // "poof".
            if (helper) helper.Poof();
            forming = false;
            // If the "form" event never fired, the orb is created straight at the clip's "full"
            // pose position and held, so the strike still carries an orb.
            if (!orb && Palm)
            {
                orb = NrRasengan.Make(Palm,
                    SphereAt(FormClip, "full", HoldAt),
                    Red ? NrRasengan.Kind.Red : NrRasengan.Kind.Blue, Size);
                orb.Hold();
            }
            // If "full" was missed, the orb is put into its hold state here.
            if (!full && orb) orb.Hold();
            look.Emote("shout", 2f);

            // run in to striking distance
            float range = StrikeClip == "nr_rasengan_strike" ? 1.99f * A.Scale : Reach(StrikeClip);
            if (Combat.Alive(t) && Combat.Flat(Combat.Pos(t) - A.transform.position) > range + 0.3f)
                yield return DashTo(t, range, Red ? 13f : 11f, RunClip, 1.8f);

            // landed becomes true only through Strike's hit callback. A miss or a target that died
            // first leaves it false, and the orb then shrinks away.
            bool landed = false;
            if (Combat.Alive(t))
                yield return Strike(StrikeClip, t, v => { landed = true; Hit(v, orb); }, 1.1f);

            if (!landed && orb) orb.Shrink(0.2f);
            Finish();
        }

        // the drill is the wind-up of the finish; fling away when that motion ends
        IEnumerator ThrowAfterDrill(Unit v, Vector3 dir)
        {
            // One frame is skipped so a VictimAnim added by the hit can appear. The loop then
            // waits while it remains, for at most 0.8 seconds.
            float t0 = Now;
            yield return null;
            while (v && v.GetComponent<VictimAnim>() && Now - t0 < 0.8f) yield return null;
            // The throw is skipped if the victim or its rig has gone by then.
            if (v && v.data && v.data.mainRig) Throw(v, dir, Speed, Red ? 12f : 9f, 22f);
        }

        void Hit(Unit v, NrRasengan orb)
        {
            // Effects centre on the orb when there is one, otherwise on the victim's chest.
            Vector3 at = orb ? orb.Position : Combat.Chest(v);
            Vector3 dir = FlatTo(Combat.Pos(v));
            HeroSfx.Pick(at, 1f, Red ? "nr_rasengan_big_hit" : "nr_rasengan_hit");
            NrFx.RasenganHit(at, dir, Red ? 1.4f : 1f, Red);
            if (Red) NrBoom.Blast(at, 1.5f, NrTones.Red, false, 0.3f, false);
            if (Red) NrUltimate.Impact(at, 1.5f, NrTones.Red, 1, 0.3f, false);
            Weight(at, Red ? 0.12f : 0.09f, Red ? 16f : 12f, true, Red);
            if (orb) orb.Shrink(0.25f);

            // drilling chips the victim and throws debris back out of it
            if (!Combat.Alive(v)) return;
            NrCombat.Spray(v, at, dir, Red ? 2f : 1.4f);
            // finish while the drill holds them at the impact point, not where they get thrown
            Hurt(v, Damage, dir, at, -1, true);
            NrFx.BigCrater(Combat.Ground(Combat.Pos(v)), Red ? 3f : 2.2f, Red ? 1.6f : 1f);
            HeroSfx.Pick(Combat.Pos(v), 1f, "nr_crater_m");
            // the throw waits out the drill's own wind-up so the kill plays before they go flying
            if (Combat.Alive(v)) StartCoroutine(ThrowAfterDrill(v, dir));
            else Throw(v, dir, Speed, Red ? 12f : 9f, 22f);
            // Red adds an area blast of radius 4 around the impact, with the victim passed in.
            if (Red) NrCombat.Blast(unit, at, 4f, 18f, 6f, 300f, v, 0f);
        }
    }

    // The Sign Clone Technique into the Barrage finisher: a rising kick, an air combo
    // by clones, and a heel drop that crashes the target down.
    public class NrBarrageAbility : SelbezoAbility
    {
        /// <summary>
        /// The first use comes after 8 to 12 seconds, and later uses after 16 to 22 seconds.
        /// </summary>
        protected override float InitialCooldown => UnityEngine.Random.Range(8f, 12f);
        public override bool Cinematic => true;

        protected override bool DodgeableStrikes => false;

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            if (!Combat.Alive(TargetUnit)) return;
            // Without Forced, the target must be within 9 units, have at least 300 max health and
            // a scale of 2.2 or less. For example, a 250-health unit is ignored.
            if ((Vector3.Distance(Combat.Pos(TargetUnit), Center) > 9f ||
                 TargetUnit.data.maxHealth < 300f || Slashes.ScaleOf(TargetUnit) > 2.2f) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(16f, 22f);
            StartCoroutine(Do(TargetUnit));
        }

        IEnumerator Do(Unit t)
        {
            // where the striking copy stands, above and behind the target's head
            System.Func<Vector3> slot = () =>
                (t && t.data && t.data.head ? t.data.head.position + Vector3.up * 0.12f :
                 t && t.data && t.data.mainRig ? t.data.mainRig.position + Vector3.up * 0.7f :
                 A.transform.position) - Quaternion.Euler(0f, look.AvatarYaw, 0f) *
                new Vector3(0.11f, 0.71f, 0.86f) * A.Scale;
            Begin();
            // The avatar is untouchable for the first 4 seconds of the combo.
            MoveKit.Untouchable[unit] = Time.time + 4f;
            Face(Combat.Pos(t));
            look.Emote("shout", 1f);
            var clones = new List<ClonePuppet>();
            // the hand signs first, and the puppets appear after
            yield return Play("nr_sign_clone", t, null, 1.5f, 0f, new[] { "sign" }, 0.3f);
            // A target that died during the signs ends the move before any clone appears.
            if (!Combat.Alive(t)) { Finish(); yield break; }
            HeroSfx.Pick(A.ChestPos, 0.9f, "nr_sign");
            // out from the strike's near side, never onto the target
            Vector3 sgrd = Combat.Ground(Combat.Pos(t));
            Vector3 side = A.transform.position - sgrd;
            side.y = 0f;
            // The side points from the target toward the avatar on the flat. If the two overlap
            // (squared length under 1e-4), it falls back to the target's back.
            side = side.sqrMagnitude > 1e-4f ? side.normalized : -Combat.Forward(t);
            // The kicking clone stands 0.58 out to that side, scaled by the target's size (at
            // least 1) in Plain mode. It is grounded from 1.5 above.
            var clone = Copy(Combat.Ground(sgrd + side * 0.58f *
                (Plain ? Mathf.Max(1f, Slashes.ScaleOf(t)) : 1f) + Vector3.up * 1.5f), 0f);
            if (clone)
            {
                clone.Turn(sgrd);
                clone.Play("nr_barrage_kick_up", 1.1f, 0.05f);
                clone.Face("shout");
                clone.Lunge(sgrd + side * 0.25f, 0.2f);
                clones.Add(clone);
            }
            // The wait is the clip's "hit" time divided by the 1.1 play speed. An event at 0.55
            // seconds gives a 0.5-second wait.
            yield return Wait(NR.Hero.MoveAbility.EventTime("nr_barrage_kick_up", "hit", 0.25f) / 1.1f);
            // strike one - rising kick, up to the air combo
            if (!Combat.Alive(t)) { PoofAll(clones); Finish(); yield break; }
            Vector3 chest0 = Combat.Chest(t);
            Hurt(t, 260f, Vector3.up, chest0, -1, false);
            HeroSfx.Pick(chest0, 1f, "nr_kick_h");
            NrFx.Impact(chest0, Vector3.up, 1f);
            if (Combat.Alive(t)) {
                // fallTime keeps the target down while it is launched 13 upward into the air
                // combo.
                t.data.fallTime = 3f;
                NrCombat.Fly(t, Vector3.up * 13f, unit, 6f, 0.3f);
            }
            ScreenFx.Shake(chest0, 3f);
            // strikes two to four - the air combo, a new copy from a new side each time
            for (int n = 0; n < 3; n++)
            {
                yield return Wait(0.2f);
                // If the target's rig is gone, the combo stops and moves on to the heel-drop
                // check.
                if (!t || !t.data || !t.data.mainRig) break;
                Vector3 js = t.data.mainRig.position;
                float jang = (n * 120f + 40f) * Mathf.Deg2Rad;
                Vector3 jside = new Vector3(Mathf.Cos(jang), 0f, Mathf.Sin(jang));
                Vector3 jback = -jside;
                float jyaw = Mathf.Atan2(jback.x, jback.z) * Mathf.Rad2Deg;
                Vector3 jat = js - Quaternion.Euler(0f, jyaw, 0f) * new Vector3(0.13f, 1.87f, 0.58f) * A.Scale;
                var c2 = Copy(jat, jyaw);
                // A failed copy skips that strike entirely, so no damage is dealt for it.
                if (!c2) continue;
                c2.Play("nr_barrage_air_kick", 1.3f, 0.05f);
                c2.Face("yell");
                c2.Lunge(jat + jside * 0.35f * A.Scale, 0.18f);
                clones.Add(c2);
                yield return Wait(NR.Hero.MoveAbility.EventTime("nr_barrage_air_kick", "hit", 0.25f) / 1.3f);
                if (!t || !t.data || !t.data.mainRig) break;
                Vector3 at = t.data.mainRig.position;
                Hurt(t, 180f, Vector3.up, at, -1, false);
                HeroSfx.Pick(at, 0.9f, "nr_kick_h");
                NrFx.Impact(at, Vector3.up, 0.8f);
                Vector3 cv0 = t.data.mainRig.velocity;
                // Each hit knocks the target 1.5 away from the copy's side and keeps it rising at
                // least 4 above any upward speed it already had.
                Combat.SetVelocity(t, new Vector3(-jside.x * 1.5f, Mathf.Max(cv0.y, 0f) + 4f, -jside.z * 1.5f));
                // The ground kick clone is removed after the first air strike. If that copy
                // failed, it stays until PoofAll.
                if (clone && n == 0) { clone.Poof(); clones.Remove(clone); }
            }
            // the heel drop: the target is held in the air while the avatar follows the
            // strike point above it, then driven down into the ground
            if (t && t.data && t.data.mainRig)
            {
                // Velocity is reset first so Hang starts from a slow drift rather than the combo's
                // momentum.
                Combat.SetVelocity(t, Vector3.up * 1.5f);
                var hang = StartCoroutine(Hang(t, Len("nr_barrage_heel_drop", 1f) * 0.6f));
                look.Emote("shout", 1.5f);
                // The avatar faces back along the side vector, toward the target from the sign
                // side.
                look.AvatarYaw = Mathf.Atan2(-side.x, -side.z) * Mathf.Rad2Deg;
                bool hit = false;
                if (Plain) NrFx.Poof(A.ChestPos, 0.8f, "nr_poof");
                A.Place(slot(), look.AvatarYaw);
                NrFx.Poof(Plain ? slot() + Vector3.up * 1.2f * A.Scale : A.ChestPos, 0.8f, "nr_poof");
                // Track keeps pinning the avatar to the moving slot until hit is set.
                var track = StartCoroutine(Track(() => !hit, slot));
                yield return Play("nr_barrage_heel_drop", t, e => {
                    // The hit runs once: it stops both helpers, deals 900 damage and drives the
                    // target down at 38.
                    if (e == "hit" && !hit && t && t.data && t.data.mainRig) {
                        hit = true;
                        StopCoroutine(hang); StopCoroutine(track);
                        Vector3 hat = t.data.mainRig.position;
                        Hurt(t, 900f, Vector3.down, hat, -1, true);
                        HeroSfx.Pick(hat, 1f, "nr_punch_h");
                        NrFx.Impact(hat, Vector3.down, 1.4f);
                        Combat.SetVelocity(t, Vector3.down * 38f);
                        Weight(hat, 0.06f, 6f, false, false);
                    }
                }, 1f, 0f, new[] { "hit" }, 0.5f);
                PoofAll(clones);
                // Clearing the list leaves the final PoofAll nothing to repeat.
                clones.Clear();
                // let the fall finish from above, then the crater in the real ground
                float t0 = Now;
                // Waits until the rig is within 0.8 of the ground or 1.2 seconds pass, whichever
                // comes first.
                while (t && t.data && t.data.mainRig && Now - t0 < 1.2f &&
                    t.data.mainRig.position.y - Combat.GroundY(t.data.mainRig.position) > 0.8f)
                    yield return null;
                Vector3 gat = t && t.data && t.data.mainRig ?
                    Combat.Ground(t.data.mainRig.position) : Combat.Ground(A.transform.position);
                HeroSfx.Pick(gat, 1f, "nr_crater_l");
                Craters.Make(CraterKind.Fragments, gat, 3.6f, 1.6f, Vector3.down);
                NrCombat.Blast(unit, gat, 5.5f, 18f, 8f, 220f, t, 0f);
                Weight(gat, 0.1f, 20f, true, false);
                // A target still alive takes 400 more. A dead one with a rig left is killed
                // through HeroKills at its rig position.
                if (t && t.data && !t.data.Dead)
                    Hurt(t, 400f, Vector3.down, gat, 0, false);
                else if (t && t.data && t.data.mainRig)
                    HeroKills.Kill(t, t.data.mainRig.position, Vector3.down, unit, 0, 1.2f);
                yield return Fall();
            }
            PoofAll(clones);
            Finish();
        }

        // the strike copy follows the target every frame instead of being placed once
        IEnumerator Track(System.Func<bool> on, System.Func<Vector3> at)
        {
            // Runs only while the avatar exists and the condition holds, placing it once per
            // frame.
            while (A && on()) { A.Place(at(), look.AvatarYaw); yield return null; }
        }

        // the airborne target is held in the air for the whole strike: every rigidbody
        // is counteracted against gravity and slowed
        IEnumerator Hang(Unit t, float seconds)
        {
            float t0 = Now;
            while (t && t.data && Now - t0 < seconds)
            {
                foreach (var r in Combat.Rigs(t))
                {
                    if (!r || r.isKinematic) continue;
                    // 92 percent of gravity is cancelled and speed is cut by a tenth each physics
                    // step, so the body sinks slowly at 8 percent of gravity.
                    r.AddForce(-Physics.gravity * 0.92f, ForceMode.Acceleration);
                    r.velocity *= 0.9f;
                }
                yield return new WaitForFixedUpdate();
            }
        }
    }

    // Giant Rasengan: clone helpers build the orb, then it is driven down for one
    // enormous hit on the ground.
    public class NrGiantRasenganAbility : SelbezoAbility
    {
        protected override float InitialCooldown => UnityEngine.Random.Range(12f, 16f);
        public override bool Cinematic => true;
        protected override void Update()
        {
            base.Update();
            // The test needs a usable, ready ability and a living target before any crowd scan.
            if (!Usable || !Ready || !Combat.Alive(TargetUnit)) return;
            // a group or a real threat: the ground burst punishes whoever is near
            int n; bool crowd = Combat.Densest(unit, 4.5f, out n, 26f, 3f) != null && n >= 3;
            bool crowd3 = TargetUnit.data.maxHealth >= 3000f && Vector3.Distance(Combat.Pos(TargetUnit), Center) < 22f;
            if (!crowd && !crowd3 && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(24f, 30f);
            Unit focus = Combat.Densest(unit, 4.5f, out n, 26f, 3f);
            // Densest is queried again after locking. Its result is aimed at when it holds two or
            // more units; otherwise the current target is used.
            StartCoroutine(Do(focus != null && n >= 2 ? focus : TargetUnit));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            MoveKit.Untouchable[unit] = Time.time + 2.2f;
            Face(Combat.Pos(t));
            look.Emote("focus", 3f);
            HeroSfx.Pick(A.ChestPos, 0.8f, "nr_riser");

            var helpers = new List<ClonePuppet>();
            var ga = Puppet(new Vector3(3.423f, 0f, 0f), 0.827f, -100f);
            var gb = Puppet(new Vector3(1.601f, 0f, 0f), 2.356f, 180f);
            // Falls back to the stir clip when the push clip is not available.
            string push = AnimClip.Has("nr_clone_push_oodama") ? "nr_clone_push_oodama" : "nr_clone_stir";
            foreach (var h in new[] { ga, gb }) if (h) { h.Play(push, 1f, 0.05f); h.Face("effort"); helpers.Add(h); }
            NrRasengan orb = null;
            yield return Play("nr_oodama_form", t, e =>
            {
                // The Plain branch attaches the orb to A.B[1] at PlainOodama with no rising
                // motion. The palm branch starts it at the form point and swells it up to the hold
                // point.
                if (e == "form" && !orb && Plain && A)
                {
                    orb = NrRasengan.Make(A.B[1], PlainOodama, NrRasengan.Kind.Giant, 2.3f);
                    orb.Grow(1.2f);
                    if (Palm) NrFx.HandLines(Palm, 1.3f, new Color(0.62f, 0.85f, 1f));
                    HeroSfx.Pick(A.ChestPos, 1f, "nr_rasengan_form");
                }
                else if (e == "form" && !orb && Palm)
                {
                    // the orb rises from the hand to the over-the-head hold
                    Vector3 oform = SphereAt("nr_oodama_form", "form", new Vector3(0.046f, -0.089f, 0.002f));
                    Vector3 ohold = SphereAt("nr_oodama_form", "full", new Vector3(0.546f, -1.057f, 0.018f));
                    orb = NrRasengan.Make(Palm, oform, NrRasengan.Kind.Giant, 2.3f);
                    orb.Grow(1.2f);
                    StartCoroutine(Swell(orb, oform, ohold, 1.2f));
                    NrFx.HandLines(Palm, 1.3f, new Color(0.62f, 0.85f, 1f));
                    HeroSfx.Pick(A.ChestPos, 1f, "nr_rasengan_form");
                }
                else if (e == "full" && orb) orb.Hold();
            }, 1f, 0f, new[] { "form", "full" }, 1.6f);
            // Helpers leave as soon as the form clip ends, whether or not the orb formed.
            SelbezoAbility.PoofAll(helpers);
            // These fallbacks cover a missed "form" event: Plain first, then palm. They create the
            // orb already held.
            if (!orb && Plain && A)
            {
                orb = NrRasengan.Make(A.B[1], PlainOodama, NrRasengan.Kind.Giant, 2.3f);
                orb.Hold();
            }
            if (!orb && Palm)
            {
                orb = NrRasengan.Make(Palm,
                    SphereAt("nr_oodama_form", "full", new Vector3(0.546f, -1.057f, 0.018f)), NrRasengan.Kind.Giant, 2.3f);
                orb.Hold();
            }
            look.Emote("shout", 2f);

            // gap closed by a run reaching the target rather than the move's own leap
            if (Combat.Alive(t) && Combat.Flat(Combat.Pos(t) - A.transform.position) > 7f * A.Scale)
                yield return DashTo(t, 6.5f * A.Scale, 11f, "nr_rasengan_run", 1.8f);
            if (Combat.Alive(t)) Face(Combat.Pos(t));
            bool hit = false;
            // A second, shorter untouchable window covers the jump or leap to impact.
            MoveKit.Untouchable[unit] = Time.time + 1.6f;
            if (Plain && A)
            {
                // a jump to just short of the target, then the impact
                Vector3 from = A.transform.position;
                // A dead target makes the jump aim 5 units ahead instead. The landing stops 1.6 ×
                // Scale short of the aim point, raised 1 before grounding.
                Vector3 to = Combat.Alive(t) ? Combat.Pos(t) : from + Fwd * 5f;
                Vector3 dir = FlatTo(to);
                yield return JumpTo(ClearTo(from,
                    Combat.Ground(to - dir * 1.6f * A.Scale + Vector3.up)), 1.2f * A.Scale, 1.1f, true);
                if (!hit) { hit = true; Impact(orb); }
            }
            else yield return Play("nr_oodama_leap", t,
                e => { if (e == "impact" && !hit) { hit = true; Impact(orb); } }, 1f, 0f, new[] { "impact" }, 0.9f);
            // The impact runs once in every case, even when the leap clip never sent "impact".
            if (!hit) Impact(orb);
            Finish();
        }

        // the orb's own pass from the form point to the hold point
        IEnumerator Swell(NrRasengan orb, Vector3 from, Vector3 to, float seconds)
        {
            float t0 = Now;
            while (orb && Now - t0 < seconds)
            {
                // The orb moves linearly. At half the duration it sits midway between the two
                // points, and it snaps to the end point once time runs out.
                orb.transform.localPosition = Vector3.Lerp(from, to, (Now - t0) / seconds);
                yield return null;
            }
            if (orb) orb.transform.localPosition = to;
        }

        void Impact(NrRasengan orb)
        {
            // the burst belongs on the floor at the strike point
            Vector3 raw = orb ? orb.Position : A.transform.position + Fwd * 1.5f;
            // The point is lifted 1 before grounding, so an orb just below the floor still finds
            // the surface.
            Vector3 at = Combat.Ground(raw + Vector3.up);
            HeroSfx.Pick(at, 1f, "nr_oodama_impact");
            HeroSfx.Pick(at, 1f, "nr_crater_l");
            // The debris sound follows 0.7 seconds after the impact.
            HeroRunner.Delay(0.7f, () => HeroSfx.Pick(at, 1f, "nr_debris"));
            NrFx.RasenganHit(at + Vector3.up * 0.5f, Vector3.down, 3f, false);
            NrBoom.Blast(at, 3.4f, NrTones.Blue, true, 0.3f, false);
            NrUltimate.Impact(at, 3.4f, NrTones.Blue, 1, 0.3f, true);
            Craters.Make(CraterKind.Fragments, at, 5.5f, 3f, Vector3.down);
            Weight(at, 0.14f, 25f, true, false);
            if (orb) orb.Shrink(0.3f);
            // The final area blast has radius 7.5 and no excluded unit, so everyone near the
            // impact is caught.
            NrCombat.Blast(unit, at, 7.5f, 34f, 14f, 2200f, null, 2.2f);
        }
    }
}
