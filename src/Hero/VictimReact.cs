/*
 * Adds velocity-change forces and torques to a struck unit's rigidbodies, so mass does not scale
 * the kick. Head flings and spins the head and gives the main rig a random yaw. Gut drives the
 * torso forward and down and the head harder down. Launch hands a velocity to Combat.Launch, and
 * Victim finds the rigidbody for a body part.
 */
using UnityEngine;
using Landfall.TABS;

namespace NR.Hero
{
    /// Makes struck enemies visibly react: limp throw-backs for head hits, a
    /// fold + trailing head for gut hits, and launches for finishers.
    public static class VictimReact
    {
        public static void Head(Unit v, Vector3 dir, float k = 1f)
        {
            if (!v || !v.data) return;
            Rigidbody h = Victim(v.data.head);
            if (h)
            {
                // k scales the push along dir and the spin, but the 2 upward is fixed.
                h.AddForce(dir.normalized * 12f * k + Vector3.up * 2f, ForceMode.VelocityChange);
                h.AddTorque(UnityEngine.Random.onUnitSphere * 18f * k, ForceMode.VelocityChange);
            }
            if (v.data.mainRig)
                v.data.mainRig.AddTorque(Vector3.up * UnityEngine.Random.Range(-1f, 1f) * 10f * k, ForceMode.VelocityChange);
        }

        public static void Gut(Unit v, Vector3 dir, float k = 1f)
        {
            if (!v || !v.data) return;
            Rigidbody t = Victim(v.data.torso), h = Victim(v.data.head);
            // The torso moves along dir at 6k and down at 4k while the head drops at 6k, so the
            // head trails the fold.
            if (t) t.AddForce(dir.normalized * 6f * k + Vector3.down * 4f * k, ForceMode.VelocityChange);
            if (h) h.AddForce(dir.normalized * 2f * k + Vector3.down * 6f * k, ForceMode.VelocityChange);
            if (v.data.mainRig) v.data.mainRig.AddForce(dir.normalized * 7f * k + Vector3.up * 2f, ForceMode.VelocityChange);
        }

        public static void Launch(Unit v, Vector3 dir, float speed, Unit by, float up = 5f, float spin = 6f)
        {
            Combat.Launch(v, dir.normalized * speed + Vector3.up * up, by, spin, 1f);
        }

        /// <summary>
        /// Looks on the transform first, then up its parents; a null transform gives null.
        /// </summary>
        static Rigidbody Victim(Transform t)
        {
            var rb = t ? t.GetComponent<Rigidbody>() : null;
            return rb || !t ? rb : t.GetComponentInParent<Rigidbody>();
        }
    }
}
