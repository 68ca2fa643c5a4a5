/*
 * Finishes an already-dead Unit with a gore effect chosen by style. Styles 1 and 4 take the head,
 * 2 takes the arm on the side the hit landed, and 3 slices the body through the chest. Any other
 * style, or a case whose body part is missing, falls through to a burst. Kill wraps Do and plays
 * the gore sound only when Do reports success; Hurt forwards to Fx.Brutal.
 */
using UnityEngine;
using Landfall.TABS;
using static NR.Fx.GoreKit;

namespace NR.Hero
{
    /// Gory killing-blow system: the style picks the dismemberment.
    public static class HeroKills
    {
        /// <summary>
        /// A null unit or null data counts as not dead, so Do does nothing for them.
        /// </summary>
        static bool Dead(Unit v) { return v && v.data && v.data.Dead; }
        public static bool Kill(Unit v, Vector3 hitP, Vector3 dir, Unit by, int style, float power = 1f)
        {
            bool b = Do(v, hitP, dir, by, style, power);
            // Sound plays only on success; its flag is set for styles 0 and 3.
            if (b) HeroSfx.Gore(hitP, style == 0 || style == 3);
            return b;
        }
        static bool Do(Unit v, Vector3 hitP, Vector3 dir, Unit by, int style, float power)
        {
            if (!Dead(v)) return false;
            DataHandler d = v.data;
            Vector3 fwd = dir.sqrMagnitude > 1e-4f ? dir.normalized : Combat.Forward(by);
            // The impulse follows the hit direction, or the killer's forward if there is none;
            // power 1 gives 13 along it plus 3 upward.
            Vector3 imp = fwd * 13f * power + Vector3.up * 3f;
            float k = NR.Abilities.Slashes.ScaleOf(v);
            switch (style)
            {
                case 1: // decapitation
                case 4:
                    // Without a head this breaks out of the switch to the burst below.
                    if (d.head)
                    {
                        bool cut = Fx.Gore.Decapitate(v, imp * 1.2f, by);
                        Spill(d.head.position + d.head.up * 0.12f, imp, 6f,
                              style == 4 ? 2 : 1, 2, 1, k);
                        Fx.GoreFx.Spurt(d.head.position, Vector3.up + fwd * 0.4f, Vector3.zero, 0.05f, 3f, 24);
                        return cut;
                    }
                    break;
                case 2: // arm lost
                    Vector3 chest = Combat.Chest(v);
                    Vector3 side = Vector3.Cross(Vector3.up, Combat.Forward(v));
                    // In Unity, up × the victim's forward points to the victim's right, so a hit
                    // on that side of the chest takes the right arm.
                    Transform arm = Vector3.Dot(hitP - chest, side) > 0 ? d.rightArm : d.leftArm;
                    if (arm)
                    {
                        bool sev = Fx.Gore.Dismember(v, arm, arm.position - chest, imp, by, 2.4f);
                        Spill(chest, imp * 0.6f, 4f, 3, 2, 2, k);
                        return sev;
                    }
                    break;
                case 3: // execution: cleaved in two, organs spill
                    Vector3 tc = Combat.Chest(v);
                    Vector3 cross = Vector3.Cross(fwd, Vector3.up);
                    bool split = Fx.Gore.Slice(v, tc + Vector3.down * 0.15f,
                        Vector3.up + cross * 0.3f, imp, by, 2.6f);
                    Spill(tc, imp * 0.5f, 3f, 4, 2, 2, k);
                    return split;
            }
            // heavy/blast/generic: shredded burst
            return Fx.Gore.Explode(v, hitP - fwd * 0.45f, Random.Range(12f, 18f) * power,
                imp, by, 2.8f, Random.Range(4, 7), Random.Range(4, 6), Random.Range(3, 5));
        }

        public static void Hurt(Unit v, Vector3 p, Vector3 dir, float amount = 1.5f)
        {
            Fx.Brutal.Hurt(v, p, dir, amount);
        }
    }
}
