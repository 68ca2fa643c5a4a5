using NR.Selbezo;
using Landfall.TABS;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Mathf = UnityEngine.Mathf;

namespace NR.SixPaths
{
    /// <summary>The swap. The eyes trade Sasuke's place with a spot beside the victim. Another enemy
    /// nearby is thrown into the spot he left, or a stone takes it. Then he cuts the victim.</summary>
    public class SsSwapAbility : SasukeAbility
    {
        protected override float InitialCooldown => Random.Range(3f, 6f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            // Only fires at a range from 7 to 30, unless it is forced.
            if (d < 7f || d > 30f) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(9f, 13f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("focus", 1.0f);

            bool drawn = SL && SL.SwordDrawn;
            string amenoClip = C(drawn ? "ss_ameno_sword" : "ss_ameno", "ss_ameno", "md_limbo", "nr_sign_clone");
            // The swap fires once, at the clip's swap key.
            float amenoLen = SsScene.At(amenoClip, "swap", SsScene.At(amenoClip, "limbo", 0.35f)) / 1.2f;
            SoundIn(amenoLen - 0.1f, () => A ? A.HeadPos : Center, "ss_eye_flash", "md_third_eye", 0.9f);
            look.Act(amenoClip, 1.2f, null, 0.06f);
            yield return Wait(amenoLen);

            Gaze(true);
            if (A) NR.Fx.SsFx.Ripple(A.HeadPos, 0.8f);
            Swap(t);
            if (!Combat.Alive(t) || !A) { Finish(); yield break; }

            string appear = drawn ? "ss_ameno_appear_sword" : "ss_ameno_appear";
            if (NR.Hero.MoveAbility.Has(appear))
            {
                look.Act(appear, 1.3f, null, 0f);
                yield return Wait(SelbezoAbility.Len(appear, 0.6f) / 1.3f * 0.55f);
            }
            if (!Combat.Alive(t) || !A) { Finish(); yield break; }

            look.Emote("glare", 1.5f);
            PlainSword();      // re-draw the sword he fights with
            string cut = SL && SL.SwordDrawn
                ? C("ss_slash_1", "md_staff_swing_r")
                : C("ss_draw_cut", "ss_slash_1", "md_staff_swing_r");
            // Dashes in only when the victim is beyond the cut's reach plus 0.4. Otherwise he cuts
            // from where he stands.
            if (Combat.Flat(Combat.Pos(t) - A.transform.position) > Reach(cut) + 0.4f)
                yield return DashTo(t, Reach(cut), 12f, look.RunClip, 0.4f);
            var wpn = A ? A.PropTransform("sword") : null;
            NR.Fx.SsFx.SwordTrail(wpn ? wpn : HandR, 0.7f, false);
            bool iai = cut.Contains("draw_cut");
            OnSwing = cl => SoundIn(NR.Hero.MoveAbility.EventTime(cl, "hit", 0.3f) / 1.25f - 0.07f,
                () => A ? A.ChestPos : Center, iai ? "ss_iai_cut" : "ss_sword_slash", "md_staff_swing", 0.9f);
            yield return Strike(cut, t, v => Cut(v), 1.25f, "");
            Finish();
        }

        /// <summary>Sasuke moves to a spot by the victim; the nearest other enemy, or else a stone,
        /// takes the place where he stood.</summary>
        void Swap(Unit t)
        {
            if (!A || (!SL && !Plain) || !Combat.Alive(t)) return;
            Vector3 me = A.transform.position, tp = Combat.Pos(t);
            Vector3 toward = tp - me; toward.y = 0;
            // Falls back to his facing when the victim sits on top of him, so normalising never
            // divides by a near-zero length.
            toward = toward.sqrMagnitude > 1e-4f ? toward.normalized : Fwd;

            // Prefer the spot of the nearest other enemy around the victim; without one, the ground
            // behind the victim, or in front of him if that is not free.
            var onto = Combat.EnemiesIn(unit, tp, 4f).Where(e => Combat.Alive(e) && e != t && NR.Abilities.Slashes.ScaleOf(e) < 2f)
                                                  .OrderBy(e => (Combat.Pos(e) - tp).sqrMagnitude).FirstOrDefault();
            Vector3 dest;
            if (onto) dest = Combat.Ground(Combat.Pos(onto) + Vector3.up);
            else
            {
                // The spot is pushed past the victim by 1.6 times his scale. If it is blocked, it
                // falls back to 1.8 in front of him, on his side.
                dest = Combat.Ground(tp + toward * 1.6f * NR.Abilities.Slashes.ScaleOf(t) + Vector3.up * 1.5f);
                if (!NR.Hero.Nav.Free(dest, A.Scale)) dest = Combat.Ground(tp - toward * 1.8f + Vector3.up * 1.5f);
            }

            // The enemy he traded with lands where Sasuke stood; otherwise a stone is left there.
            NR.Hero.HeroSfx.Pick(me, 0.9f, "ss_swap", "md_limbo_summon");
            NR.Fx.SsFx.Swap(A.ChestPos, dest + Vector3.up * 1.1f * A.Scale);
            SsSwap.Place(look, dest, tp - dest);
            // Moves the traded enemy by the ground-level offset from its spot to his old one, so
            // it lands where he stood and not at the height of its old spot.
            if (onto) Combat.Teleport(onto, Combat.Ground(me + Vector3.up) - Combat.Ground(Combat.Pos(onto) + Vector3.up));
            else SsSwap.Stone(me + Vector3.up * 0.5f, toward);
        }

        void Cut(Unit v)
        {
            if (!Combat.Alive(v)) return;
            Vector3 b = Combat.Chest(v), d = FlatTo(Combat.Pos(v));
            NR.Fx.SsFx.Slash(b, Quaternion.LookRotation(d, Vector3.up) * Quaternion.Euler(0, 0, -25f), 1.4f);
            NR.Hero.HeroSfx.Pick(b, 1f, "ss_sword_hit", "md_staff_hit");
            Weight(b, 0.07f, 5f);
            // A kill ends the cut there. A survivor is numbed and thrown.
            if (Hurt(v, 680f, d, b, 3)) return;
            SsJutsu.Numb(v, 0.4f);   // a brief numbing
            Throw(v, d, 22f, 8f, 12f);
        }
    }

    /// <summary>The Rinnegan pull: a group in front of him is lifted, drawn into a line before him,
    /// held there, and run through with the stab that drops them.</summary>
    public class SsPullAbility : SasukeAbility
    {
        const float Range = 17f;
        float flight = 0.4f;

        protected override float InitialCooldown => Random.Range(4f, 8f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float td = Combat.Flat(Combat.Pos(t) - Center);
            // Counts only arc enemies beyond 4.5 units. At least two of them are needed, along
            // with a target from 5 to Range away, unless it is forced.
            int n = InArc(Center, FlatTo(Combat.Pos(t)), Range, 35f).Count(e => Combat.Flat(Combat.Pos(e) - Center) > 4.5f);
            if (td < 5f || td > Range || n < 2) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(12f, 16f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("glare", 2.5f);
            yield return Unsheathe();     // draw first, then the hold
            Draw(true);
            PlainSword();                 // the same one he fights with

            // Grab up to four from his frontal arc, the target included.
            Vector3 me = A.transform.position;
            var victims = InArc(me, FlatTo(Combat.Pos(t)), Range, 35f)
                .Where(e => Combat.Flat(Combat.Pos(e) - me) > 2.5f && NR.Abilities.Slashes.ScaleOf(e) < 2.4f).Take(4).ToList();
            if (Combat.Alive(t) && !victims.Contains(t) && NR.Abilities.Slashes.ScaleOf(t) < 2.4f)
            { victims.Insert(0, t); if (victims.Count > 4) victims.RemoveAt(4); }

            string clip = C("ss_pull", "md_receivers", "nr_throw_kunai");
            // The flight lasts from the pull key to the hit key, at least 0.2 s, so the victims
            // arrive in line as the stab lands.
            flight = Mathf.Max(0.2f, SsScene.At(clip, "hit", 0.75f) - SsScene.At(clip, "pull", 0.2f));
            SoundIn(SsScene.At(clip, "hit", 0.75f) - 0.55f, () => A ? A.ChestPos : Center, "ss_rinnegan_pull", "md_chibaku_cast", 1f);
            SoundIn(SsScene.At(clip, "pull", 0.2f) - 0.1f, () => A ? A.HeadPos : Center, "ss_eye_flash", "md_third_eye", 0.9f);
            bool pulled = false, stabbed = false, hold = true;
            Keyed = clip == "ss_pull";
            yield return Play(clip, t, e =>
            {
                // Only the first pull-type event starts the flight, and the stab is honoured only
                // after a pull. That way no victim is stabbed before being lifted.
                if (!pulled && (e == "pull" || e == "throw" || e == "cast")) { pulled = true; Gaze(true); Pull(victims, () => hold); }
                else if (pulled && !stabbed && e == "hit") { stabbed = true; hold = false; Stab(victims); }
            }, 1f, 0f, new[] { "pull" }, 0.3f, 0.06f);
            Keyed = false;
            // Runs when the clip had no pull event, so the stab below still finds its victims in
            // the air.
            if (!pulled) { pulled = true; Pull(victims, () => hold); }
            if (!stabbed)
            {
                yield return Wait(0.3f);
                string thrust = C("ss_thrust", "md_staff_thrust", "nr_jab");
                bool done = false;
                yield return Play(thrust, null, e => { if (!done && (e == "hit" || e == "impact")) { done = true; hold = false; Stab(victims); } },
                    1.2f, 0f, new[] { "hit" }, 0.2f, 0.06f);
                // Stabs anyway if the thrust clip had no hit event, so the hold always ends with
                // the blow.
                if (!done) { hold = false; Stab(victims); }
            }
            hold = false;
            Finish();
        }

        void Pull(List<Unit> victims, System.Func<bool> holding)
        {
            if (!A) return;
            Vector3 eye = HandL ? HandL.position : A.ChestPos;
            NR.Fx.SsFx.Pull(eye, victims.Where(Combat.Alive).Select(Combat.Chest).ToArray());
            NR.Fx.ScreenFx.Shake(eye, 4f);
            for (int i = 0; i < victims.Count; i++)
            {
                Unit v = victims[i];
                if (!Combat.Alive(v)) continue;
                NR.Abilities.NRParalyzed.Apply(v, 1.6f);
                StartCoroutine(Fly(v, i, holding));
            }
        }

        // Everyone leaves the floor on the same beat — up, then in, lined up in front of him —
        // and hangs there while the hold lasts.
        System.Collections.IEnumerator Fly(Unit v, int i, System.Func<bool> holding)
        {
            var start = Combat.Pos(v);
            float t0 = Now, T = flight;
            Vector3 lane()
            {
                if (!A) return start;
                Vector3 right = Vector3.Cross(Vector3.up, Fwd);
                // Slot i sits 1.35 + 0.5·i in front of him and alternates sides by 0.25·i. Slot 0
                // is dead centre, slot 1 is 0.25 left and slot 2 is 0.5 right. The lane is
                // recomputed every frame, so it follows him as he moves.
                return A.transform.position + Fwd * (1.35f + 0.5f * i) * A.Scale
                     + right * ((i % 2 == 0 ? 0.25f : -0.25f) * i) + Vector3.up * 1.05f * A.Scale;
            }
            Vector3 At()
            {
                // A cubic ease makes the victims hang near the ground at first and rush into the
                // lane at the end. The sine adds up to 1.2 units of lift at mid-flight, back to
                // zero on arrival.
                float t = Mathf.Clamp01((Now - t0) / T), k = t * t * t;
                Vector3 p = Vector3.Lerp(start + Vector3.up * 0.3f, lane(), k);
                p.y += Mathf.Sin(t * Mathf.PI) * 1.2f;   // the lift off the ground
                return p;
            }
            yield return HoldAt(v, "v_lifted", new Vector3(0, 1.05f, 0), At,
                () => A ? A.transform.position - Combat.Pos(v) : Vector3.forward,
                () => holding() && Now - t0 < 1.4f, 1.6f);
            var para = v ? v.GetComponent<NR.Abilities.NRParalyzed>() : null;
            if (para) para.until = 0f;
        }

        void Stab(List<Unit> victims)
        {
            if (!A) return;
            Vector3 tip = SwordTip;
            bool first = true;
            // The sword goes through them in a row; the first takes the heavy blow.
            NR.Hero.HeroSfx.Pick(tip, 1f, "ss_sword_hit", "md_staff_hit");
            Weight(tip, 0.09f, 9f);
            foreach (var v in victims)
            {
                if (!Combat.Alive(v)) continue;
                Vector3 b = Combat.Chest(v), d = FlatTo(Combat.Pos(v));
                NR.Fx.SsFx.Slash(b, Quaternion.LookRotation(d, Vector3.up), first ? 1.4f : 1f);
                NR.Selbezo.NrCombat.Spray(v, b, d, 1.4f);
                // Only the first victim, the one at the front of the line, takes the 950 blow.
                // Each of the rest takes 450. Survivors are thrown, and the first one is thrown
                // harder.
                if (!Hurt(v, first ? 950f : 450f, d, b, first ? 0 : 3, own: true)) Throw(v, d, first ? 24f : 18f, 7f, 12f);
                first = false;
            }
        }
    }

    /// <summary>Kirin. The sky darkens over the crowd while the charge gathers, then the lightning
    /// falls on it.</summary>
    public class SsKirinAbility : SasukeAbility
    {
        public const float Radius = 15f;
        public static int Strikes;
        const float StormSound = 3.5f;          // how long the storm sound leads the strike
        public const float Gather = 2.75f;      // the charge, from the call to the fall
        public const float Dive = 0.87f;

        protected override bool AnyPhase => true;
        public override bool Cinematic => true;

        protected override bool DodgeableStrikes => false; // the crowd can't step clear

        protected override float InitialCooldown => Random.Range(12f, 18f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            int n;
            var pt = Crowd(12f, 55f, 9f, out n);
            var t = TargetUnit;
            // No crowd: a big enough target far enough away still draws it.
            bool one = Combat.Alive(t) && t.data.maxHealth >= 3000f && Combat.Flat(Combat.Pos(t) - Center) > 10f;
            // Needs a crowd of at least four, or else a lone target with 3000 max health or more
            // standing beyond 10 units. A forced use skips both tests.
            if (!pt || n < 4) { if (!one && !Forced) return; }
            // Without a crowd, the storm centres on the target itself, which the alive check below
            // then guards.
            if (!pt || n < 4) pt = t;
            if (!Combat.Alive(pt)) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(40f, 50f);
            StartCoroutine(Do(pt));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Vector3 g = Combat.Ground(Combat.Pos(t) + Vector3.up);
            Face(g);
            if (!Su) yield return Sheathe();
            look.Emote("focus", 4f);

            string clip = C("ss_kirin", "mg_meteor", "nr_rshuriken_throw");
            if (clip == "ss_kirin")
            {
                // The storm is called before the clip so the bolts land on its strike key.
                float strikeAt = SsScene.At(clip, "strike", 2.13f);
                // Starts the clip late enough that its strike key comes at least 2.63 s after the
                // storm call. With the default strike key at 2.13 s, the wait is 0.5 s. A strike
                // key at or past 2.63 s means no wait.
                float pre = Mathf.Max(0f, 2.63f - strikeAt);
                // The storm's countdown runs to the clip's strike key plus Dive, so the clouds and
                // charge peak when the bolts actually land, not when Fall is called.
                Storm(g, strikeAt + pre + Dive);
                yield return Wait(pre);
                RiderPlay(clip);
                bool fell = false;
                yield return Play(clip, null, e => { if (!fell && e == "strike") { fell = true; Fall(g); } }, 1f, 0f, new[] { "strike" }, strikeAt, 0.06f);
                // Makes sure the lightning falls even if the strike event never fired.
                if (!fell) Fall(g);
            }
            else
            {
                // The storm is called on the clip's raise, and the bolts fall once the charge has gathered.
                RiderPlay(clip);
                bool called = false;
                float calledAt = 0f;
                yield return Play(clip, null, e =>
                {
                    if (!called && (e == "raise" || e == "call" || e == "cast"))
                    { called = true; calledAt = Now; Storm(g, Gather + 0.87f); }
                }, 1f, 0f, new[] { "raise" }, 0.6f, 0.06f);
                // Calls the storm anyway when no raise, call or cast event came, so Fall never
                // lands without clouds or a charge.
                if (!called) { called = true; calledAt = Now; Storm(g, Gather + 0.87f); }
                while (Now - calledAt < Gather) yield return null;
                Fall(g);
            }
            RiderRest();
            look.Emote("smirk", 2f);
            Finish();
        }

        void Storm(Vector3 g, float strikeIn)
        {
            // The clouds, the charge, the sounds, the shake and the camera shot; the bolts fall
            // `strikeIn` seconds from now.
            NR.Fx.SsFx.StormClouds(g, 21f, strikeIn + 1f);
            NR.Fx.NrUltimate.Charge(g, strikeIn, NR.Fx.SsTones.Kirin, 3.4f);
            SoundIn(strikeIn - StormSound, () => g + Vector3.up * 20f, "ss_kirin_storm", "md_chibaku_rumble", 1f);
            SoundIn(strikeIn - 1.4f, () => A ? A.ChestPos : g, "ss_riser", "nr_riser", 0.8f);
            NR.Fx.ScreenFx.Shake(g, 4f);
            if (A)
            {
                Vector3 f = g - A.transform.position; f.y = 0;
                f = f.sqrMagnitude > 0.0001f ? f.normalized : Fwd;
                Vector3 side = Vector3.Cross(Vector3.up, f);
                Shot(A.transform.position - f * 5f * A.Scale + side * 2.5f * A.Scale + Vector3.up * 0.8f * A.Scale, g + Vector3.up * 22f, 58f, true, 60f, 8f, 6f);
            }
            // The ground rumbles harder as the charge builds.
            if (NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(Rumble(g, strikeIn - Dive));
        }

        /// <summary>
        /// Shakes every 0.25 s with strength rising from about 1.5 toward 6.5 as t nears the end. A
        /// zero or negative length runs no steps. The coroutine runs on the plugin, so it outlives
        /// this ability's own coroutines.
        /// </summary>
        IEnumerator Rumble(Vector3 g, float seconds)
        {
            float t = 0;
            while (t < seconds)
            {
                t += 0.25f;
                NR.Fx.ScreenFx.Shake(g, 1.5f + 5f * t / seconds);
                if (Random.value < 0.35f) NR.Hero.MoveKit.Debris(g + Random.insideUnitSphere * Radius * 0.6f, Vector3.up, 2, StormSound, 0.1f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        // The fall: thunder and impact sounds, a wide camera shot, and the lightning itself,
        // which strikes through Smite.
        void Fall(Vector3 g)
        {
            SoundIn(0.57f, () => g + Vector3.up * Radius, "ss_kirin_thunder", "md_meteor_fall", 1f);
            SoundIn(0.77f, () => g, "ss_kirin_strike", "md_meteor_impact", 1f);
            if (A)
            {
                Vector3 f = g - A.transform.position; f.y = 0;
                f = f.sqrMagnitude > 0.0001f ? f.normalized : Fwd;
                Vector3 side = Vector3.Cross(Vector3.up, f);
                Shot(g - f * 30f + side * 22f + Vector3.up * 12f, g + Vector3.up * 6f, 62f, true, 80f, 8f, 6f);
            }
            var self = unit;
            // Captures the unit now, so the strike is credited to this unit even when the callback
            // fires later.
            var kirin = NR.Fx.SsFx.Kirin(g, () => Smite(self, g));
            if (kirin) kirin.blind = false;
        }

        void Smite(Unit self, Vector3 g)
        {
            Strikes++;
            SsJutsu.KirinStrike(self, g, 1f, sound: false, ult: 2);
            if (HasCamera) NR.Fx.CamDirector.Shake(0.5f, 1f);
            // Releases the camera 1.6 s after each strike. It runs on the plugin so the hand-off
            // still happens after this ability has finished.
            if (NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(Later(1.6f));
        }

        IEnumerator Later(float s)
        {
            yield return new WaitForSeconds(s);
            LetCameraGo();
        }
    }

    /// <summary>Shuriken: each release throws three at once, spread over the targets in his arc,
    /// up to three releases per use.</summary>
    public class SsShurikenAbility : SasukeAbility
    {
        protected override float InitialCooldown => Random.Range(1.5f, 4f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Combat.Flat(Combat.Pos(t) - Center);
            if (d < 7f || d > 28f || !NR.Hero.HeroAbility.Sight(A.ChestPos, t)) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(6f, 9f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            yield return Sheathe();
            look.Emote("focus", 2f);
            // Targets from his arc, the main target first if it wasn't among them.
            var targets = InArc(A.transform.position, FlatTo(Combat.Pos(t)), 30f, 30f).Take(6).ToList();
            // Inserted at the front so the first release always aims at the main target. The list
            // can reach seven when the target was outside the first six.
            if (!targets.Contains(t)) targets.Insert(0, t);
            int volley = 0;
            string clip = C("ss_shuriken", "nr_throw_kunai");
            yield return Play(clip, t, e => { if (e == "throw" || e == "fire") Volley(targets, volley++); }, 1.1f, 0f, new[] { "throw", "throw", "throw" }, 0.6f, 0.06f);
            // The remaining releases replay the throw clip from the top.
            for (int more = volley; more < 3 && A; more++)
                yield return Play(clip, t, e => { if (e == "throw" || e == "fire") Volley(targets, volley++); }, 1.5f, 0f, new[] { "throw" }, 0.2f, 0.06f);
            Finish();
        }

        void Volley(List<Unit> targets, int n)
        {
            if (!A) return;
            Vector3 hand = HandR ? HandR.position : A.ChestPos;
            NR.Hero.HeroSfx.Pick(hand, 0.8f, "ss_shuriken_throw", "nr_kunai_throw");
            var live = targets.Where(Combat.Alive).ToList();
            if (live.Count == 0) return;
            for (int k = 0; k < 3; k++)
            {
                // Three throws per release rotate through the live targets: release n takes
                // indices n*3, n*3+1 and n*3+2, wrapped by the live count. With two live targets,
                // release 0 hits A, B, A and release 1 hits B, A, B. A single live target takes
                // all three.
                var v = live[(n * 3 + k) % live.Count];
                Vector3 aim = Combat.Chest(v);
                // Leads a moving target by its velocity times the flight distance over 50, capped
                // at 0.6 seconds. A target 20 units away moving at 5 units per second is aimed 2
                // units ahead.
                if (v.data && v.data.mainRig) aim += v.data.mainRig.velocity * Mathf.Clamp((aim - hand).magnitude / 50f, 0f, 0.6f);
                SsShuriken.Throw(hand, aim + Random.insideUnitSphere * 0.2f, unit, damage: 150f);
            }
        }
    }
}
