/*
 * Throws a claw wave at a target that is in sight and between 4.5 and 14 units away. Update gates
 * the cast and starts Do, which plays the clip and calls Send once, on the clip's "hit" event or
 * after the clip ends if that event never fires. Send spawns the wave effect and starts Travel.
 * Each frame, Travel sweeps the stretch the wave has newly covered, and a HashSet ensures that no
 * enemy is struck twice.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>A claw wave, thrown at a target in mid range and in sight. The wave is sent on the
    /// "hit" of the clip and travels out along the facing; every enemy in its path is struck
    /// once.</summary>
    public class NkClawWaveAbility : SelbezoAbility
    {
        const float Length = 14f, Width = 2.6f, Speed = 22f;

        protected override bool ForAlt => true;
        protected override float InitialCooldown => Random.Range(4f, 7f);

        protected override void Update()
        {
            base.Update();
            if (!Usable || !Ready) return;
            var t = TargetUnit;
            if (!Combat.Alive(t)) return;
            float gap = Vector3.Distance(Combat.Pos(t), Center);
            // When Forced is set, the cast goes ahead regardless of distance or sight.
            if (gap < 4.5f || gap > Length || !NR.Hero.HeroAbility.Sight(A.ChestPos, t)) { if (!Forced) return; }
            if (!TryLock()) return;
            Forced = false;
            cooldownLeft = Random.Range(9f, 12f);
            StartCoroutine(Do(t));
        }

        IEnumerator Do(Unit t)
        {
            Begin();
            Face(Combat.Pos(t));
            look.Emote("roar", 1.2f);

            bool sent = false;
            yield return Play("nk_claw_double", t, e => { if (e == "hit" && !sent) { sent = true; Send(); } }, 0.9f, 0f, new[] { "hit" }, 0.3f, 0.06f);
            // Fallback for when the clip never raises "hit"; the sent flag prevents a second wave.
            if (!sent) Send();
            Finish();
        }

        void Send()
        {
            if (!A) return;
            var dir = Fwd;
            var from = A.transform.position + dir * 0.8f * A.Scale;
            var wave = NR.Fx.NrFx.ClawWave(from, dir, Length, Width, Speed);
            // $: the swipe whoosh and the ground cracking under it as the claws cut out
            NR.Hero.HeroSfx.Pick(from, 1f, new[] { "nr_claw_swipe" });
            NR.Hero.HeroSfx.Pick(from + dir * 3f, 0.9f, new[] { "nr_ground_crack" });
            Weight(from, 0f, 6f);
            StartCoroutine(Travel(from, dir, wave));
        }

        IEnumerator Travel(Vector3 from, Vector3 dir, NR.Fx.NrClawWave wave)
        {
            var hit = new HashSet<Unit>();
            float gone = 0f;
            // This time cap is about 0.64 s of travel (14 / 22) plus 2 s, so the loop ends even if
            // the wave effect stalls.
            float until = Time.time + Length / Speed + 2f;
            while (gone < Length && unit && Time.time < until)
            {
                // The sweep follows the effect's own progress while it exists; otherwise it
                // advances by Speed per second. Both are clamped to Length.
                float now = wave ? Mathf.Min(Length, wave.Gone) : Mathf.Min(Length, gone + Speed * Time.deltaTime);
                if (now > gone)
                {
                    // The search circle sits on the newly swept segment; for gone 2 and now 3, it
                    // is centred 2.5 ahead with radius 0.5 + 2.6 = 3.1.
                    foreach (var v in Combat.EnemiesIn(unit, from + dir * (gone + now) * .5f, (now - gone) * .5f + Width))
                    {
                        if (!Combat.Alive(v) || hit.Contains(v)) continue;
                        var rel = Combat.Pos(v) - from; rel.y = 0;
                        float along = Vector3.Dot(rel, dir);
                        // The 0.5 overlap on each side catches bodies lying on the boundary
                        // between frames.
                        if (along < gone - .5f || along > now + .5f) continue;
                        // The allowed sideways distance grows from 1.3 at the start to 1.6 at full
                        // Length.
                        if (Vector3.Cross(dir, rel).magnitude > Width * .5f + .3f * along / Length) continue;
                        hit.Add(v);
                        var at = Combat.Chest(v);
                        NR.Fx.NrFx.ClawSlash(at, Quaternion.LookRotation(dir, Vector3.up), 1.2f);
                        // $: the claw cutting through a body
                        NR.Hero.HeroSfx.Pick(at, 0.9f, new[] { "nr_claw_hit" });
                        Hurt(v, 520f, dir, at, Random.value < 0.5f ? 3 : 2);
                        Throw(v, dir, 16f, 7f, 12f);
                    }
                }
                gone = now;
                if (wave && wave.Done) break;
                yield return null;
            }
        }
    }
}
