using Landfall.TABS;
using UnityEngine;

namespace NR.Fx
{
    /// The Gore body shatter on a corpse. With Gore absent, or the body not dead, a method reports false and the move
    /// keeps what it already did.
    public static class Brutal
    {
        /// Shatters a dead body from a blast.
        public static bool Red(Unit v, Vector3 blast, Vector3 dir, Unit by)
        {
            // Corpses only: a living or data-less unit returns false with nothing sent.
            if (v == null || v.data == null || !v.data.Dead) return false;
            return GoreLink.Call("Red", false, v, blast, dir, by);
        }

        /// Explodes a dead body around a blast point.
        public static bool Blue(Unit v, Vector3 center, Unit by)
        {
            if (v == null || v.data == null || !v.data.Dead) return false;
            // The speed is passed negative, between -8 and -5; organ, bone and chunk counts are
            // drawn with exclusive upper bounds, giving 2-3, 3-4 and 2-3.
            return Gore.Explode(v, center, -Random.Range(5f, 8f), Vector3.up * 2.5f, by, 2.2f, Random.Range(2, 4), Random.Range(3, 5), Random.Range(2, 4));
        }

        /// A melee strike on a corpse: the kill mode favours the head when the hit lands at it, and a heavy strike
        /// may pick a different mode.
        public static bool Melee(Unit v, Vector3 hitP, Vector3 dir, bool heavy, Unit by)
        {
            if (v == null || v.data == null || !v.data.Dead) return false;
            var d = v.data;
            // Mode 1 has a 70% chance when the hit is at or above 5 cm under the head. Otherwise
            // mode 2 has a 35% chance, then a heavy hit takes mode 0 at 60%, and everything else
            // is mode 3.
            int select = d.head != null && hitP.y > d.head.position.y - 0.05f && Random.value < 0.7f ? 1
                : Random.value < 0.35f ? 2
                : heavy && Random.value < 0.6f ? 0 : 3;
            return GoreLink.Call("Kill", false, v, hitP, dir, by, select, heavy ? 1.1f : 0.8f);
        }

        public static void Hurt(Unit v, Vector3 hitP, Vector3 dir, float amount = 1f)
        {
            // Living units only, the reverse of the corpse methods above.
            if (v == null || v.data == null || v.data.Dead) return;
            GoreLink.Do("Hurt", v, hitP, dir, amount);
        }
    }
}
