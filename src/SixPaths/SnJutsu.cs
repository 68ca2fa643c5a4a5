/*
 * Static entry points for the jutsu effects, for callers outside the ability classes. Dome
 * forwards to SnAbility.Dome with the default crater size and no ult. Crater returns the crater
 * object. Throw launches a unit horizontally with an added upward speed.
 */
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths {
    public static class SnJutsu {
        /// <summary>The dome: damage to every enemy inside, then a crater and a blast.</summary>
        public static void Dome(Unit by, Vector3 ground, float radius, float seconds,
            float tick, float blast, bool lava = false, string sound = null) {
            SnAbility.Dome(by, ground, radius, seconds, tick, blast, lava,
                -1f, sound, 0);
        }

        public static GameObject Crater(Vector3 ground, float radius, float power,
            CraterKind kind, Vector3 dir = default) {
            return Craters.Make(kind, ground, radius, power, dir.sqrMagnitude > .0001f ? dir : Vector3.down);
        }
        public static void Throw(Unit v, Unit by, Vector3 dir, float speed, float up, float spin = 10f) {
            dir.y = 0f;
            // A direction with no horizontal part uses the thrower's forward, or world forward
            // when there is no thrower.
            if (dir.sqrMagnitude < .0001f) dir = by ? Combat.Forward(by) : Vector3.forward;
            NrCombat.Fly(v, dir.normalized * speed * 1f + Vector3.up * up * Mathf.Sqrt(1f), by, spin);
        }
    }
}
