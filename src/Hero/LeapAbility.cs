/*
 * Each frame, once usable and ready, this ability checks whether its living target stands on
 * higher ground, sits across a mid-range gap, or is behind a low wall, or whether a leap has been
 * forced; if so, it takes the lock, sets a fresh cooldown and starts a coroutine that jumps toward
 * a free landing spot short of the target.
 */
using System.Collections;
using UnityEngine;

namespace NR.Hero
{
    public class LeapAbility : HeroAbility
    {
        protected override bool AnyPhase => true;
        protected override float InitialCooldown => Random.Range(3f, 6f);
        protected override bool DodgeableStrikes => false;

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready || !A) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            var p = A.transform.position;
            var tp = Combat.Pos(t);
            float fd = Combat.Flat(tp - p);
            // Probes ground just above the target: a rise over 1.3 counts when within 20 flat
            // units.
            bool risen = Combat.Ground(tp + Vector3.up).y - p.y > 1.3f && fd < 20f;
            // Scaling by deltaTime gives roughly a 0.4-per-second chance while 10–26 units away.
            bool gap = fd > 10f && fd < 26f && Random.value < Time.deltaTime * 0.4f;
            bool wall = false;
            float wy;
            if (!risen && !gap && fd > 3f && fd < 18f && Nav.WallBetween(p, tp, out wy))
                wall = wy - p.y < 4.5f * A.Scale;
            if (!risen && !gap && !wall && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(5f, 9f);
            StartCoroutine(Do(t));
        }

        private IEnumerator Do(Landfall.TABS.Unit t)
        {
            Begin();
            var a = A.transform.position;
            var toT = Combat.Pos(t) - a; toT.y = 0;
            float dist = toT.magnitude;
            var dir = toT / Mathf.Max(0.01f, dist);
            var dest = a; // if nothing is free, don't move
            // Landing points start 2.2 scaled units short of the target and step back by 1, never
            // nearer than 1.5 to the start; the first free one wins.
            for (float push = 2.2f; push <= 5.2f; push += 1f)
            {
                var c = Combat.Ground(a + dir * Mathf.Max(1.5f, dist - push * A.Scale) + Vector3.up * 8);
                if (Nav.Free(c, A.Scale)) { dest = c; break; }
            }
            // Moves under 1 unit skip the jump, but Finish still runs.
            if ((dest - a).sqrMagnitude > 1f)
            {
                look.Emote("determined", 1.5f);
                yield return JumpTo(dest, 0f, 1f, true);
            }
            Finish();
        }
    }
}
