/*
 * Runs three ability components for the SixPaths character, each gated in Update and played as a
 * coroutine. Each Update follows the same order: the base update runs, a trigger test is made, a
 * TryLock claim is taken, Forced is cleared, a new cooldown is drawn, and the Do coroutine starts.
 * Inside Do, Begin and Finish bracket animation clips whose named events start the gameplay
 * effects, with a fallback call when an event never fires. The lava shuriken passes its projectile
 * to static routines run through HeroRunner, which fly it, split it into pieces and land lava
 * rain. The other two abilities spawn timed clones and make a rasengan strike.
 */
namespace NR.SixPaths {

    public class SnLavaShurikenAbility : SnAbility {
        protected override float InitialCooldown => UnityEngine.Random.Range(4f, 8f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsClone) return;
            int cluster;
            // Crowd reports in cluster how many units are grouped at the spot it picks; fewer than
            // two counts as no cluster, and the cast then happens only when Forced, falling back
            // to TargetUnit.
            var crowd = Crowd(8f, 32f, 6f, out cluster);
            if (!crowd || cluster < 2) { if (!Forced) return; }
            if (!crowd) crowd = TargetUnit;
            // The caster must have line of sight from its chest to the chosen unit, even on a
            // forced cast.
            if (!Combat.Alive(crowd) || !NR.Hero.HeroAbility.Sight(A.ChestPos, crowd)) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(18f, 24f);
            StartCoroutine(Do(crowd));
        }

        private System.Collections.IEnumerator Do(Landfall.TABS.Unit t) {
            Begin(); Face(Combat.Pos(t));
            look.Emote("effort", 2f);
            if (SL) SL.Glow(2);
            // Gathers living enemies within 9 units of the target, nearest to the target first.
            var targets = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Combat.EnemiesIn(unit, Combat.Pos(t), 9f), Combat.Alive), e => (Combat.Pos(e) - Combat.Pos(t)).sqrMagnitude);
            // At most five of those are kept, and the target is put at the front if it was
            // missing, so the list holds up to six units.
            var three = new System.Collections.Generic.List<Landfall.TABS.Unit>(System.Linq.Enumerable.Take(targets, 5));
            if (!three.Contains(t)) three.Insert(0, t);
            string form = Clip("sn_lava_form", "nk_rasengan_form", "nr_rasengan_form");
            var hold = new UnityEngine.Vector3(-0.05f, -0.25f, 0f);
            NR.Fx.SnShuriken shuri = null;
            // The shuriken is built on the "form" event and held on "full"; if the clip finished
            // without "form" ever firing, the code after the Play call builds it already held so
            // the throw still has a projectile.
            yield return Play(form, t, e => {
                if (e == "form" && !shuri && Palm) { shuri = NR.Fx.SnShuriken.Make(Palm, NR.Selbezo.SelbezoAbility.SphereAt(form, "form", hold), 0.6f, true); shuri.Grow(1.05f); NR.Fx.NrFx.HandLines(Palm, 1.2f, new UnityEngine.Color(1f, 0.45f, 0.15f)); NR.Hero.HeroSfx.Pick(A.ChestPos, 1f, "sn_lava_form", "nr_rasengan_form"); }
                else if (e == "full" && shuri) shuri.Hold();
            }, 1f, 0f, new[] { "form", "full" }, 1.2f, .06f); if (!shuri && Palm) { shuri = NR.Fx.SnShuriken.Make(Palm, NR.Selbezo.SelbezoAbility.SphereAt(form, "full", hold), 0.6f, true); shuri.Hold(); }
            look.Emote("shout", 1.2f);
            bool thrown = false; var self = unit;
            // The thrown flag keeps Split from starting twice, and Split runs through HeroRunner
            // rather than this component's coroutine.
            yield return Play(Clip("sn_lava_throw", "nr_rshuriken_throw"), t, e => { if (e == "throw" && !thrown) { thrown = true; NR.Hero.HeroRunner.Run(Split(self, shuri, three)); } }, 1.1f, 0f, new[] { "throw" }, 0.4f, .06f);
            if (!thrown) NR.Hero.HeroRunner.Run(Split(self, shuri, three));
            if (SL) SL.Glow(0);
            Finish();
        }

        /// <summary>
        /// The throw aims at the mean chest position of the living targets. With no living targets
        /// it aims 10 units along world forward from the shuriken instead.
        /// </summary>
        private static System.Collections.IEnumerator Split(Landfall.TABS.Unit self, NR.Fx.SnShuriken sh, System.Collections.Generic.List<Landfall.TABS.Unit> targets) {
            if (!sh) yield break;
            var live = new System.Collections.Generic.List<Landfall.TABS.Unit>(System.Linq.Enumerable.Where(targets, Combat.Alive));
            var c = live.Count > 0 ? System.Linq.Enumerable.Aggregate(live, UnityEngine.Vector3.zero, (a, u) => a + Combat.Chest(u)) / live.Count : sh.Position + UnityEngine.Vector3.forward * 10f;
            var from = sh.Position; var d = c - from; float vel = 26f;
            sh.Release(d.normalized * vel);
            NR.Hero.HeroSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_m");
            // The shuriken bursts about 45% of the way to the aim point. For example, 20 units
            // away gives 20 × 0.45 / 26 ≈ 0.35 s, while 60 units gives 1.04 s, which is clamped to
            // 0.8 s.
            float flight = UnityEngine.Mathf.Clamp(d.magnitude * 0.45f / vel, 0.15f, 0.8f);
            yield return new UnityEngine.WaitForSeconds(flight);
            // If the shuriken object is gone by now, its burst point is estimated on the straight
            // path.
            var burst = sh ? sh.Position : from + d * 0.45f;
            if (sh) sh.Burst();
            NR.Fx.SnFx.Impact(burst, d, 1.2f);
            NR.Hero.HeroSfx.Pick(burst, 1f, "sn_lava_burst", "nr_impact_crack");
            var rainAt = burst; NR.Hero.HeroRunner.Delay(0.4f, () => NR.Hero.HeroSfx.Pick(rainAt, 1f, "sn_lava_rain"));
            // One piece per living target, and never fewer than one. With no targets, the single
            // piece lands at a random spot within 3 units of the aim point.
            int pieces = UnityEngine.Mathf.Max(1, live.Count);
            for (int i = 0; i < pieces; i++) {
                Landfall.TABS.Unit v = i < live.Count ? live[i] : null;
                var to = v && Combat.Alive(v) ? Combat.Ground(Combat.Pos(v) + UnityEngine.Vector3.up) + UnityEngine.Vector3.up * 0.4f : Combat.Ground(c + UnityEngine.Random.insideUnitSphere * 3f + UnityEngine.Vector3.up) + UnityEngine.Vector3.up * 0.4f;
                // A temporary transform at the burst point serves as the parent for making the
                // piece. That transform is destroyed 0.1 s later.
                var go = new UnityEngine.GameObject("JJK_sn_lava_piece").transform; go.position = burst;
                var piece = NR.Fx.SnShuriken.Make(go, UnityEngine.Vector3.zero, 0.38f, true); piece.Hold();
                var dir = to - burst; float pv = 30f;
                piece.Release(dir.normalized * pv);
                UnityEngine.Object.Destroy(go.gameObject, 0.1f);
                var hit = to;
                // The landing is timed from the straight-line flight at 30 units per second, so a
                // piece travelling 15 units lands 0.5 s later. hit copies the loop value for the
                // callback.
                NR.Hero.HeroRunner.Delay(dir.magnitude / pv, () => Land(self, piece, hit));
            }
        }

        private static void Land(Landfall.TABS.Unit self, NR.Fx.SnShuriken piece, UnityEngine.Vector3 to) {
            // If the piece object is gone, the effect lands at its planned point.
            var at = piece ? piece.Position : to; if (piece) piece.Burst();
            var gp = Combat.Ground(at + UnityEngine.Vector3.up);
            // Effects play even without a caster, but the dome and rain need self as the damage
            // source.
            if (!self) return;
            SnAbility.Dome(self, gp, 3.2f, 0.7f, 110f, 260f, true);
            NR.Fx.SnFx.LavaRain(gp, 5f, rock => {
                NR.Fx.NrBoom.OnGround(rock, 0.9f, NR.Fx.SnTones.Lava);
                // The rain falls over time, so the caster is checked again for each rock. Each
                // rock deals 110 flat-direction damage to enemies within 1.7 units and applies a
                // burn with a value of a quarter of that, 27.5.
                if (!self) return;
                foreach (var v in Combat.EnemiesIn(self, rock, 1.7f)) if (Combat.Alive(v)) { var dir = Combat.Pos(v) - rock; dir.y = 0f; Combat.Damage(v, 110f, dir, self, false); SnBurn.Apply(v, self, 3f, 110f * 0.25f); }
            });
        }
    }

    public class SnShadowCloneAbility : SnAbility {
        public const float CloneSeconds = 22f;
        protected override float InitialCooldown => UnityEngine.Random.Range(2f, 4f);

        protected override void Update() {
            base.Update();
            if (!Usable || !Ready || IsClone) return;
            var t = TargetUnit;
            // Unless Forced, the target must be within 30 units, and no clones of this unit may
            // exist yet.
            if (!Combat.Alive(t) || (UnityEngine.Vector3.Distance(Combat.Pos(t), Center) > 30f && !Forced)) return;
            if (SnCloneUnit.Count(unit) > 0 && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(24f, 30f);
            StartCoroutine(Do(t));
        }

        private System.Collections.IEnumerator Do(Landfall.TABS.Unit t) {
            Begin(); if (t) Face(Combat.Pos(t));
            look.Emote("shout", 1.2f);
            bool made = false;
            // Clones appear on the "sign" event, or after the clip if the event never fired; the
            // made flag stops a second batch.
            yield return Play(Clip("sn_sign_clone", "nr_sign_clone"), t, e => { if (e == "sign" && !made) { made = true; Make(); } }, 1.1f, 0f, new[] { "sign" }, 0.45f, .06f);
            if (!made) Make();
            Finish();
        }

        private void Make() {
            if (!A) return;
            NR.Hero.HeroSfx.Pick(A.ChestPos, 0.9f, "sn_sign", "nr_sign");
            const int count = 3;
            // Offsets are local to the avatar's facing and scaled by A.Scale, then dropped to the
            // ground from 1.5 units up. At yaw 0 and scale 1, the first clone goes 1.8 left and
            // 0.4 ahead.
            var fwd = UnityEngine.Quaternion.Euler(0f, look.AvatarYaw, 0f);
            var offs = new[] { new UnityEngine.Vector3(-1.8f, 0f, 0.4f), new UnityEngine.Vector3(1.8f, 0f, 0.4f), new UnityEngine.Vector3(-1.3f, 0f, -1.5f), new UnityEngine.Vector3(1.3f, 0f, -1.5f) };
            for (int c = 0; c < count; c++) {
                var o = offs[c];
                var at = Combat.Ground(A.transform.position + fwd * o * A.Scale + UnityEngine.Vector3.up * 1.5f);
                // A blocked spot is retried once at 60% of the offset, for example (-1.08, 0,
                // 0.24), and that second spot is not checked.
                if (!NR.Hero.Nav.Free(at, A.Scale)) at = Combat.Ground(A.transform.position + fwd * (o * 0.6f) * A.Scale + UnityEngine.Vector3.up * 1.5f);
                int id = c; bool plain = Plain; float yaw = look.AvatarYaw;
                // The spawns are staggered by 0.07 s each, at 0, 0.07 and 0.14 s. Each is skipped
                // if the caster has died by then.
                NR.Hero.HeroRunner.Delay(0.07f * id, () => {
                    if (!unit || !Combat.Alive(unit)) return;
                    // The copy path uses the yaw captured when Make ran, while the other path
                    // reads the facing at spawn time.
                    if (plain) SnCloneUnit.SpawnCopy(unit, at, yaw, CloneSeconds);
                    else SnCloneUnit.Spawn(unit, at, look ? look.AvatarYaw : 0f, CloneSeconds);
                });
            }
        }
    }

    public class SnCloneRasenganAbility : SnAbility {
        protected override float InitialCooldown => UnityEngine.Random.Range(1f, 3f);

        protected override void Update() {
            base.Update();
            // Unlike the other two abilities, this one has no IsClone check, so clones can cast
            // it.
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = UnityEngine.Vector3.Distance(Combat.Pos(t), Center);
            // The target must be between 1.2 and 10 units from Center unless Forced.
            if (d < 1.2f || d > 10f) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(5f, 8f);
            StartCoroutine(Do(t));
        }

        private System.Collections.IEnumerator Do(Landfall.TABS.Unit t) {
            Begin();
            look.Emote("shout", 2f);
            NR.Fx.NrRasengan orb = null;
            string clip = Clip("sn_clone_rasengan", "nr_rasengan_strike");
            // The dedicated clip uses a fixed reach of 1.3 times the avatar scale. Any fallback
            // clip asks Reach for its own value.
            bool mine = clip == "sn_clone_rasengan";
            float r = mine ? 1.3f * A.Scale : Reach(clip);
            // The caster dashes only if the target stands more than 0.3 beyond reach, measured on
            // the flat.
            if (Combat.Flat(Combat.Pos(t) - A.transform.position) > r + 0.3f)
                yield return DashTo(t, r, 10f, look.RunClip, 1.2f);
            if (!A || !Combat.Alive(t)) { Finish(); yield break; }
            var at = NR.Selbezo.SelbezoAbility.SphereAt(clip, "form", NR.Selbezo.SelbezoAbility.PalmOffset);
            // Form does nothing once an orb exists, so repeated "form" events or the early call
            // below cannot make a second orb.
            void Form() {
                if (orb || !Palm || !A) return;
                orb = NR.Fx.NrRasengan.Make(Palm, at, NR.Fx.NrRasengan.Kind.Blue, .28f); orb.Grow(.2f);
                NR.Hero.HeroSfx.Pick(A.ChestPos, 0.8f, "sn_rasengan_form", "nr_rasengan_form");
            }
            // Events from other clips are ignored, because the hook receives every clip's events.
            void OnEvt(NR.Anim.AnimClip c, NR.Anim.AnimClip.Event e) {
                if (c == null || c.Name != clip) return;
                if (e.name == "form") Form();
                else if (e.name == "full" && orb) orb.Hold();
                else if (e.name == "release" && orb) orb.Shrink(.15f);
            }
            // With a fallback clip, the orb is formed and held before the strike instead of
            // waiting for clip events.
            if (!mine) { Form(); if (orb) orb.Hold(); }
            // The hook must be in place before Strike starts so the strike's own events reach
            // OnEvt, and it is removed afterward.
            Hook(OnEvt);
            yield return Strike(clip, t, v => Hit(v, orb));
            Unhook(OnEvt);
            if (orb) orb.Shrink(.2f);
            Finish();
        }

        private void Hit(Landfall.TABS.Unit v, NR.Fx.NrRasengan orb) {
            if (!A) return;
            // Contact is taken at the orb when one exists, otherwise at the target's chest.
            var contact = orb ? orb.Position : Combat.Chest(v); var dir = FlatTo(Combat.Pos(v));
            NR.Hero.HeroSfx.Pick(contact, 1f, "sn_rasengan_hit", "nr_rasengan_hit");
            NR.Fx.NrFx.RasenganHit(contact, dir, 0.9f, false);
            Weight(contact, 0.05f, 8f);
            // Sound, hit effect and weight still play on a dead target; only the damage, crater
            // and throw need it alive.
            if (!Combat.Alive(v)) return;
            NR.Selbezo.NrCombat.Spray(v, contact, dir, 1.2f);
            Hurt(v, 700f, dir, contact);
            SnAbility.Crater(SnAbility.G(Combat.Pos(v)), 1.8f, .9f, NR.Fx.CraterKind.Pit);
            Throw(v, dir, 26f, 9f, 20f);
        }
    }
}
