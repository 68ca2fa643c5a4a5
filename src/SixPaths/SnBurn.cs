/*
 * Damage over time kept on the victim as a component. Apply adds the component or refreshes it,
 * keeping the later end time and the higher dps. Update deals the accumulated damage about every
 * half second, spawns embers every .45 seconds, and removes the component when the unit dies or
 * the burn expires.
 */
using System.Linq;
using Landfall.TABS;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.SixPaths {
    /// <summary>Burn over time; a new burn keeps the longer duration and the harder dps.</summary>
    public class SnBurn : MonoBehaviour {
        Unit unit, by;
        float until, dps, tick, fx;
        public static void Apply(Unit v, Unit by, float seconds, float dps) {
            if (!Combat.Alive(v)) return;
            var b = v.GetComponent<SnBurn>(); if (!b) b = v.gameObject.AddComponent<SnBurn>();
            b.unit = v; b.by = by;
            // A shorter new burn never shortens the current one: 2 seconds left plus a new 1
            // second burn keeps 2.
            b.until = Mathf.Max(b.until, Time.time + seconds);
            b.dps = Mathf.Max(b.dps, dps);
        }
        void Update() {
            if (!unit || !Combat.Alive(unit) || Time.time > until) { Destroy(this); return; }
            tick += Time.deltaTime;
            // Damage is dps times the elapsed time since the last hit, so frame jitter does not
            // change the total.
            if (tick >= .5f) { Combat.Damage(unit, dps * tick, Vector3.zero, by, false); tick = 0; }
            if (Time.time >= fx && Combat.Alive(unit)) {
                fx = Time.time + .45f;
                FxLib.Spawn("ember_burst", Combat.Chest(unit), .5f);
            }
        }
    }
}
