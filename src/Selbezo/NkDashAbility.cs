using System.Collections;
using Landfall.TABS;
using NR.Anim;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>
    /// THE GALLOP. From mid range the striker gallops at the target, then pounces. The landing
    /// point is worked out from where the pounce began; there the ground is cratered, the target
    /// hurt and everything nearby caught in a blast. Cinematic throughout.
    /// </summary>
    public class NkDashAbility : SelbezoAbility
    {
        protected override bool ForAlt => true;

        public override bool Cinematic => true;

        protected override float InitialCooldown => Random.Range(2f, 4f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float gap = Vector3.Distance(Combat.Pos(t), Center);
            // Outside 6 to 28 units the gallop starts only when forced.
            if (gap < 6f || gap > 28f) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(7f, 10f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            look.Emote("feral", 3.0f);
            // $: the whoosh as it sets off
            HeroSfx.Pick(A.ChestPos, 0.8f, new[] { "nr_whoosh_m" });
            string gallopClip = AnimClip.Has("nk_gallop") ? "nk_gallop" : look.RunClip;
            // The gallop stops 5 units short, scaled with the striker, and DashTo is given 2.4.
            yield return DashTo(t, 5f * A.Scale, 18f, gallopClip, 2.4f);

            if (!Combat.Alive(t)) { Finish(); yield break; }
            Face(Combat.Pos(t));

            // the landing point is worked out from the root the pounce started from
            var root0 = A.transform.position;
            var rot0 = Quaternion.Euler(0, look.AvatarYaw, 0);
            bool hit = false, landed = false;
            yield return Play("nk_pounce", t, e =>
            {
                if (e == "hit" && !hit)
                {
                    hit = true;
                    if (Combat.Alive(t)) VictimAnim.Play(t, "v_slammed", A.transform.position, 1f);
                    HeroSfx.Pick(Combat.Chest(t), 1f, new[] { "nr_claw_hit" });
                    return;
                }
                if (e == "impact" && !landed)
                {
                    landed = true;
                    // The landing lies 4.97 units ahead of the start root along the starting yaw,
                    // times Scale; at Scale 2 that is 9.94 units.
                    Pounce(t, root0 + rot0 * new Vector3(0f, 0f, 4.97f) * A.Scale);
                }
            }, 1f, 0f, new[] { "hit", "impact" }, 0.45f, 0.06f);
            // If the clip never raised "impact", the pounce still lands: at the target if alive,
            // otherwise 1.2 units ahead of the striker.
            if (!landed) Pounce(t, Combat.Alive(t) ? Combat.Pos(t) : A.transform.position + Fwd * 1.2f);
            Finish();
        }

        void Pounce(Unit t, Vector3 at)
        {
            // The ground probe starts 1 unit above the point so a landing point slightly below the
            // surface still finds it.
            var ground = Combat.Ground(at + Vector3.up);
            // $: the deep ground crack and the crater gouged where the monster lands its pounce
            HeroSfx.Pick(ground, 1f, new[] { "nr_crater_m" });
            NR.Fx.Craters.Make(NR.Fx.CraterKind.Gouge, ground, 2.6f, 1.2f, Fwd);
            Weight(ground, 0.07f, 14f, true, true);
            if (Combat.Alive(t)) Hurt(t, 650f, Vector3.down, Combat.Chest(t), 0);
            NrCombat.Blast(unit, ground, 4f, 16f, 6f, 200f, t, 0f);
        }
    }
}
