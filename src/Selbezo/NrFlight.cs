/*
 * Takes over a flung unit's rigidbodies until it lands. Begin saves each rig's drag, lowers it,
 * clears existing velocity and launches the unit. FixedUpdate caps speed and decides when the
 * flight ends, and End puts the saved drag back. The component is reused across launches and turns
 * itself on and off.
 */
using System.Collections.Generic;
using NR.Abilities;
using NR.Fx;
using NR.Hero;
using UnityEngine;

namespace NR.Selbezo
{
    /// <summary>Drives a flung body: low drag while it flies, a speed cap on every rigidbody,
    /// and the old drag back once it has come down and slowed.</summary>
    public class NrFlight : MonoBehaviour
    {
        const float MaxSpeed = 70f;

        /// <summary>
        /// These are parallel lists: drags[i] holds the (drag, angularDrag) of rigs[i].
        /// </summary>
        readonly List<Rigidbody> rigs = new List<Rigidbody>();
        readonly List<Vector2> drags = new List<Vector2>();
        Landfall.TABS.Unit unit;
        float t, minT;
        bool flying;

        public void Begin(Vector3 velocity, Landfall.TABS.Unit by, float spin, float impact)
        {
            unit = GetComponent<Landfall.TABS.Unit>();
            // Drag is saved only when not already flying. A relaunch in mid-air would otherwise
            // save the lowered 0.04 drag as the original value.
            if (!flying)
            {
                rigs.Clear();
                drags.Clear();
                foreach (var r in Combat.Rigs(unit))
                {
                    if (!r) continue;
                    rigs.Add(r);
                    drags.Add(new Vector2(r.drag, r.angularDrag));
                    r.drag = .04f; r.angularDrag = .6f;
                }
            }
            flying = true;
            // minT gives a 0.25 s grace period, so a launch that starts near the ground does not
            // end at once.
            t = 0f; minT = .25f;
            if (unit.data) unit.data.fallTime = Mathf.Max(unit.data.fallTime, 2.5f);
            foreach (var r in rigs)
                if (r && !r.isKinematic) r.velocity = Vector3.zero;
            Combat.Launch(unit, velocity, by, spin, impact);
            float v = velocity.magnitude;
            if (v > 14f && unit.data.mainRig)
            {
                NrFx.LaunchTrail(unit.data.mainRig, Mathf.Clamp(v / 18f, .6f, 2.5f));
                HeroSfx.Pick(unit.data.mainRig.position, 1f, "nr_launch");
            }
            // The hold time is v/10, clamped to 1.5–4 s. For example, a launch at 20 holds for 2
            // s.
            Finale.Hold(Mathf.Clamp(v / 10f, 1.5f, 4f));
            enabled = true;
        }

        void FixedUpdate()
        {
            if (!flying) { enabled = false; return; }
            t += Time.fixedDeltaTime;
            var main = unit && unit.data ? unit.data.mainRig : null;
            if (!main) { End(); return; }
            foreach (var r in rigs)
                if (r && !r.isKinematic && r.velocity.sqrMagnitude > MaxSpeed * MaxSpeed)
                    r.velocity = Vector3.ClampMagnitude(r.velocity, MaxSpeed);
            // The flight ends once the main rig is within 0.9 of the ground, moving slower than 5
            // (sqrMagnitude below 25), and past the grace period. It also ends after 5 s
            // regardless.
            bool low = main.position.y - Combat.Ground(main.position).y < .9f;
            if ((t > minT && low && main.velocity.sqrMagnitude < 25f) || t > 5f) End();
        }

        void End()
        {
            flying = false;
            for (int i = 0; i < rigs.Count; i++)
            {
                if (!rigs[i]) continue;
                rigs[i].drag = drags[i].x;
                rigs[i].angularDrag = drags[i].y;
            }
            enabled = false;
        }
    }
}
