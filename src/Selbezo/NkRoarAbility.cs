using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR.Anim;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>
    /// THE ROAR. Used when enough enemies press in from the front or crowd close. Every body in
    /// range is hurt and thrown back, harder the closer it stood; those more than a few units off
    /// and well behind the roar are spared.
    /// </summary>
    public class NkRoarAbility : SelbezoAbility
    {
        const float Range = 12f;

        protected override bool ForAlt => true;
        protected override float InitialCooldown => Random.Range(4f, 7f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            int pressed = 0, close = 0;
            // $: counting bodies close in and bodies in front
            var center = Center; var forward = Fwd;
            foreach (var e in Combat.EnemiesIn(unit, center, Range))
            {
                Vector3 rel = Combat.Pos(e) - center; rel.y = 0;
                // Close means within 5 flat units; pressed means within 70 degrees of facing
                // anywhere in Range, so one body can count as both.
                if (rel.magnitude < 5f) close++;
                if (Vector3.Angle(forward, rel) < 70f) pressed++;
            }
            // The roar starts with at least 2 bodies in front or 3 close, or when forced.
            if (pressed < 2 && close < 3 && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            // Range doubles as the lower cooldown bound, giving 12 to 16 seconds.
            cooldownLeft = Random.Range(Range, 16f);
            StartCoroutine(Do());
        }

        IEnumerator Do()
        {
            Begin();
            var target = TargetUnit;
            if (Combat.Alive(target)) Face(Combat.Pos(target));
            look.Emote("feral", .6f);
            bool roared = false;
            yield return Play("nk_roar", target, e => { if (e == "roar" && !roared) { roared = true; Roar(); } }, 1f, 0f, new[] { "roar" }, 0.55f, 0.06f);
            // If the clip never raised "roar", the roar still fires once.
            if (!roared) Roar();
            Finish();
        }

        void Roar()
        {
            look.Emote("roar", 1);
            var at = A.transform.position;
            var dir = Fwd;
            // $: the deep close roar and the earth cracking under it at the muzzle
            HeroSfx.Pick(at, 1f, new[] { "nr_roar" });
            HeroSfx.Pick(at + dir * 3f, 1f, new[] { "nr_ground_crack" });
            NR.Fx.NrFx.Roar(at, dir, Range, 70f);
            Weight(A.ChestPos, 0.05f, 18f, false, true);
            foreach (var e in Combat.EnemiesIn(unit, at, Range))
            {
                if (!Combat.Alive(e)) continue;
                var rel = Combat.Pos(e) - at; rel.y = 0;
                float d = rel.magnitude;
                // Bodies within 4 units are always hit; farther ones only within 75 degrees of
                // facing.
                if (d > 4 && Vector3.Angle(dir, rel) > 75f) continue;
                // The falloff runs from 1 at the centre to 0.4 at Range; at 6 units it is 0.7,
                // giving 266 damage.
                float falloff = 1f - Mathf.Clamp01(d / Range) * .6f;
                Hurt(e, 380f * falloff, rel, Combat.Chest(e), -1, true);
                // A body standing on the centre has no direction of its own and is thrown along
                // the facing instead.
                Throw(e, rel.sqrMagnitude > 0.0001f ? rel : dir, 26f * falloff, 9f * falloff, Range);
            }
        }
    }
}
