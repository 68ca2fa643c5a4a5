/*
 * Two abilities and the projectile one of them fires. Each ability's Update waits until it is
 * usable and ready, picks a target, takes the lock and starts a coroutine that runs Begin, plays
 * its animations and ends with Finish. The Rasenshuriken coroutine forms the orb on the
 * animation's "form" event, or after the clip if that event never came, and hands it to Throw.
 * Throw releases the orb and, once its travel time has passed, lays the dome and then the final
 * shock-ring blast. The kunai ability spawns one to three Kunai objects, and each one moves and
 * sticks by itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>Rasenshuriken: two clones help form it over the palm, then it is thrown at the
    /// densest group and opens a cutting dome where it lands.</summary>
    public class NrRasenshurikenAbility : SelbezoAbility
    {
        /// <summary>
        /// The first cooldown is drawn from 18 to 24 seconds. Each later cast resets it to 50–65
        /// seconds.
        /// </summary>
        protected override float InitialCooldown => UnityEngine.Random.Range(18f, 24f);
        public override bool Cinematic => true;

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = Combat.Densest(unit, 6.0f, out var n, 36f, 9f);
            // A group of fewer than four cancels the cast unless Forced is set. A forced cast with
            // no group found falls through to TargetUnit on the next line.
            if (!t || n < 4) { if (!Forced) return; }
            if (!t) t = TargetUnit;
            if (!Combat.Alive(t)) return;
            // Forced is cleared only after the lock is won. A forced cast that cannot lock stays
            // pending for the next frame.
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(50f, 65f);
            // The turn reserved here is released at the start of Do, right after Begin.
            ReserveTurn(5f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Landfall.TABS.Unit t)
        {
            Begin();
            UnreserveTurn();
            // Stores, under this unit, a time three seconds ahead in MoveKit.Untouchable.
            MoveKit.Untouchable[unit] = Time.time + 3f;
            Face(Combat.Pos(t));
            look.Emote("focus", 4f);
            HeroSfx.Pick(A.ChestPos, 0.8f, "nr_riser");

            var helpers = new List<ClonePuppet>();
            var cL = Puppet(new Vector3(-1.074f, 0, 0), 0.073f, 90f);
            var cR = Puppet(new Vector3( 1.526f, 0, 0), 0.073f, -90f);
            string pushClip = AnimClip.Has("nr_clone_push_rshuriken") ? "nr_clone_push_rshuriken" : "nr_clone_stir";
            // Either puppet may come back null. Only live ones go into helpers, so PoofAll gets
            // just the clones that exist.
            foreach (var h in new[] { cL, cR })
                if (h) { h.Play(pushClip, 1f, 0.05f); h.Face("focus"); helpers.Add(h); }

            NrRasengan orb = null;
            // The event callback builds the orb once, because the !orb guard stops a second "form"
            // event from building another. The "full" event then holds the orb.
            yield return Play("nr_rshuriken_form", t, e =>
            {
                if (e == "form" && !orb && Palm)
                {
                    // In Plain mode the orb hangs over the head from bone A.B[3]. Otherwise it
                    // sits on the palm, at the position taken from the form clip's "form" event.
                    orb = Plain
                        ? NrRasengan.Make(A.B[3], PlainOverHead, NrRasengan.Kind.Shuriken, 0.30f)
                        : NrRasengan.Make(Palm, SphereAt("nr_rshuriken_form", "form", PalmOffset),
                            NrRasengan.Kind.Shuriken, 0.30f);
                    orb.Grow(1.6f);
                    HeroSfx.Pick(A.ChestPos, 1f, "nr_rshuriken_form");
                    // The charge lasts the form clip's length (2 s if none is found) plus 0.45 s.
                    NrUltimate.Charge(orb.Position, Len("nr_rshuriken_form", 2f) + 0.45f,
                        NrTones.Wind, 2.8f);
                    NrFx.HandLines(Palm, 1.8f, new Color(.85f, .95f, 1f));
                }
                else if (e == "full" && orb) orb.Hold();
            }, 1f, 0f, new[] { "form", "full" }, 2f, 0.06f);

            PoofAll(helpers);
            // This is the fallback for when "form" never fired, or fired while Palm was missing.
            // Here the position is taken from the "full" event instead.
            if (!orb && Palm)
            {
                orb = Plain
                    ? NrRasengan.Make(A.B[3], PlainOverHead, NrRasengan.Kind.Shuriken, 0.30f)
                    : NrRasengan.Make(Palm, SphereAt("nr_rshuriken_form", "full", PalmOffset),
                        NrRasengan.Kind.Shuriken, 0.30f);
                orb.Hold();
            }

            // The aim point is one unit above the ground under a live target. If the target has
            // died, the aim is 15 units ahead instead.
            var target = Combat.Alive(t) ? Combat.Ground(Combat.Pos(t)) + Vector3.up * 1f
                                         : A.transform.position + Fwd * 15f;
            Face(target);
            look.Emote("shout", 1.5f);
            // Together with the check after the clip, this flag makes Throw run exactly once.
            bool thrown = false;
            yield return Play("nr_rshuriken_throw", t, e =>
            {
                if (e == "throw" && !thrown) { thrown = true; Throw(orb, target); }
            }, 1f, 0f, new[] { "throw" }, .45f, 0.06f);
            // If the animation never fires its event, throw anyway
            if (!thrown) Throw(orb, target);
            Finish();
        }

        /// <summary>
        /// Travel time is distance over 26. For example, a target 13 units away gives eta = 0.5 s,
        /// and both the charge effect and the delayed impact use that time.
        /// </summary>
        void Throw(NrRasengan orb, Vector3 target)
        {
            if (!orb) return;
            var start = orb.Position;
            var d = target - start;
            float dist = d.magnitude, spd = 26f;
            HeroSfx.Pick(start, 1f, "nr_whoosh_l");
            orb.Release(d.normalized * spd);
            var self = unit;
            float eta = dist / spd;
            NrUltimate.Charge(target, eta, NrTones.Wind, 2.8f);
            HeroRunner.Delay(eta, () =>
            {
                // The orb may be gone by the time the delay ends, and then nothing lands.
                if (!orb) return;
                var c = orb.Position;
                orb.Shrink(0.10f);
                var g = Combat.Ground(c + Vector3.up);
                HeroSfx.Pick(g, 1f, "nr_rshuriken_dome");
                NrBoom.Blast(g, 2.8f, NrTones.Wind, true, 0f, false);
                NrUltimate.Impact(g, 2.8f, NrTones.Wind, 2, 0f, true);
                // The dome callback runs many times, so this set makes sure each unit it kills
                // gets HeroKills.Kill only once.
                var cut = new System.Collections.Generic.HashSet<Landfall.TABS.Unit>();
                NrFx.ShurikenDome(g, 6.5f, 1.6f, k =>
                {
                    // Damage is dealt only on every sixth frame, not every frame. It stops if the
                    // caster is gone.
                    if (Time.frameCount % 6 != 0 || !self) return;
                    foreach (var u in Combat.EnemiesIn(self, g, 6.5f))
                    {
                        if (!Combat.Alive(u)) continue;
                        var dir = Combat.Pos(u) - g; dir.y = 0;
                        Combat.Damage(u, 140f, dir, self);
                        // Units that survive the 140 damage are skipped. Only those killed by this
                        // tick reach the kill effect.
                        if (Combat.Alive(u)) continue;
                        if (cut.Add(u))
                            HeroKills.Kill(u, Combat.Chest(u), dir, self,
                                UnityEngine.Random.value < 0.5f ? 3 : 2, 1.2f);
                    }
                });
                // The delay matches the dome's 1.6 s duration. The closing blast has radius 9,
                // speed 26, upward push 10 and damage 500.
                HeroRunner.Delay(1.6f, () =>
                {
                    if (!self) return;
                    Craters.Make(CraterKind.ShockRing, g, 4.2f, 2f);
                    NrCombat.Blast(self, g, 9f, 26f, 10f, 500f);
                    ScreenFx.Shake(g, 22f);
                });
            });
        }
    }

    /// <summary>Kunai throw: one to three kunai at a target in sight at mid range.</summary>
    public class NrKunaiAbility : SelbezoAbility
    {
        /// <summary>
        /// The first cooldown is 2–5 s. Each later throw resets it to 5–8 s.
        /// </summary>
        protected override float InitialCooldown => UnityEngine.Random.Range(2f, 5f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float d = Vector3.Distance(Combat.Pos(t), Center);
            // Unless forced, the throw needs a target 7 to 30 units away and in sight from the
            // chest.
            if (d < 7f || d > 30f || !Sight(A.ChestPos, t)) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = UnityEngine.Random.Range(5f, 8f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Landfall.TABS.Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            // The held kunai prop is hidden at the throw event or, at the latest, after the clip.
            A.ShowProp("kunai", true);
            bool thrown = false;
            yield return Play("nr_throw_kunai", t, e =>
            {
                if (e == "throw" && !thrown) { thrown = true; A.ShowProp("kunai", false); Fire(t); }
            }, 1.1f, 0f, new[] { "throw" }, .30f, 0.06f);
            if (!thrown) Fire(t);
            if (A) A.ShowProp("kunai", false);
            Finish();
        }

        void Fire(Landfall.TABS.Unit t)
        {
            if (!A || !Combat.Alive(t)) return;
            // The integer Range excludes its upper bound, so n is 1, 2 or 3.
            int n = UnityEngine.Random.Range(1, 4);
            var from = Palm ? Palm.position : A.ChestPos;
            HeroSfx.Pick(from, 0.8f, "nr_kunai_throw");
            // With i = 0 the kunai aims straight at the chest. Each later kunai gets a random
            // offset of up to 0.35·i, so the spread grows.
            for (int i = 0; i < n; i++)
                Kunai.Throw(from, Combat.Chest(t) + UnityEngine.Random.insideUnitSphere * .35f * i,
                    unit, 120f);
        }
    }

    /// <summary>A thrown kunai that raycasts forward and sticks.</summary>
    public class Kunai : MonoBehaviour
    {
        /// <summary>
        /// by is the thrower. life is how many seconds remain before the object destroys itself.
        /// </summary>
        Vector3 vel;
        Landfall.TABS.Unit by;
        float dmg, life;

        public static void Throw(Vector3 from, Vector3 at, Landfall.TABS.Unit by, float damage)
        {
            var p = SelbezoContent.P1;
            var go = new GameObject("JJK_nr_kunai");
            go.transform.position = from;
            var dir = (at - from).normalized;
            go.transform.rotation = Quaternion.LookRotation(dir);
            if (p != null && p.Props.TryGetValue("kunai", out var m) && m.Mesh)
            {
                var v = new GameObject("mesh"); v.transform.SetParent(go.transform, false);
                v.transform.localRotation = Quaternion.LookRotation(Vector3.right);
                v.AddComponent<MeshFilter>().sharedMesh = m.Mesh;
                v.AddComponent<MeshRenderer>().sharedMaterial = m.Mat;
            }
            var k = go.AddComponent<Kunai>();
            // The kunai flies at 46 units per second and has 2 s to hit something.
            k.vel = dir * 46f; k.by = by; k.dmg = damage; k.life = 2f;
            NrFx.KunaiTrail(go);
        }

        void Update()
        {
            life -= Time.deltaTime;
            // Once stuck, vel is zero, so the kunai only counts down life until it is destroyed.
            if (life <= 0 || vel.sqrMagnitude < 1f) { if (life <= 0) Destroy(gameObject); return; }
            var step = vel * Time.deltaTime;
            // The ray covers this frame's travel plus 0.05 against all layers, ignoring triggers,
            // so fast kunai cannot skip through thin colliders.
            if (Physics.Raycast(transform.position, step.normalized, out var h, step.magnitude + .05f,
                    -1, QueryTriggerInteraction.Ignore))
            {
                var u = h.collider.GetComponentInParent<Landfall.TABS.Unit>();
                // The kunai passes through the thrower's own colliders and keeps flying.
                if (u == by) { transform.position += step; return; }
                transform.position = h.point; vel = Vector3.zero;
                // Carried: parent to the body it hit.
                if (h.rigidbody) transform.SetParent(h.rigidbody.transform, true);
                // Damage applies only to a live unit that is not on the thrower's team. With no
                // thrower, any live unit takes damage.
                if (u && Combat.Alive(u) && (!by || u.Team != by.Team))
                {
                    Combat.Damage(u, dmg, step.normalized, by);
                    if (h.rigidbody) h.rigidbody.AddForce(step.normalized * 6f, ForceMode.VelocityChange);
                    HeroSfx.Pick(h.point, .8f, "nr_kunai_hit");
                }
                else HeroSfx.Pick(h.point, .6f, "nr_kunai_hit");
                // Any hit restarts the 2 s lifetime, so a stuck kunai stays for two seconds.
                life = 2f;
            }
            else transform.position += step;
        }
    }
}
