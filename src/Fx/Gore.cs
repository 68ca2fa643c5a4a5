/*
 * Each kill method first runs GoreLink.Prepare, which stops the victim's animation, reveals its
 * body when needed and kills it if it is still alive. It then forwards to a gore API method by
 * name and returns that method's bool, or false when the mod is missing or the call throws. Either
 * way the victim ends up dead. CutNormal builds the plane normal a slice needs, and IsGored tells
 * whether a unit already carries the mod's corpse component.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace NR.Fx
{
    /// A kill's violence on the script side: every move calls these, and with Gore present the body comes apart;
    /// without it they only kill the victim.
    public static class Gore
    {
        public const int PieceLayer = 20;

        /// <summary>
        /// False when the mod is absent, lacks Enabled, or Enabled does not return a bool.
        /// </summary>
        public static bool Enabled => GoreLink.Call("Enabled", false);

        public static Vector3 CutNormal(Vector3 travelDir, float tiltDeg)
        {
            // A near-zero travel direction falls back to world forward, so the result is always a
            // unit vector.
            var fwd = travelDir.sqrMagnitude > 1e-6f ? travelDir.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, fwd);
            // When travel is nearly vertical, up crossed with fwd collapses, so world forward is
            // crossed instead.
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(Vector3.forward, fwd);
            side.Normalize();
            // Example: travel (0,0,1) gives side (1,0,0) and n (0,1,0), so a tilt of 0 yields a
            // horizontal cut plane and a tilt of 90 a vertical one along the side axis.
            var n = Vector3.Cross(fwd, side);
            float rad = tiltDeg * Mathf.Deg2Rad;
            return (n * Mathf.Cos(rad) + side * Mathf.Sin(rad)).normalized;
        }

        public static bool Slice(Unit victim, Vector3 point, Vector3 normal, Vector3 push,
                                 Unit by = null, float blood = 1f)
        {
            GoreLink.Prepare(victim, by);
            return GoreLink.Call("Slice", false, victim, point, normal, push, by, blood);
        }

        public static bool Dice(Unit victim, IList<Plane> planes, Vector3 push, Unit by = null, float blood = 1f)
        {
            GoreLink.Prepare(victim, by);
            // Prepare runs before this check, so an empty or null plane list still kills the
            // victim even though no cut is made.
            if (planes == null || planes.Count == 0) return false;
            var p = planes[0];
            // Only the first plane is used, and -normal*distance is its point nearest the origin,
            // since normal·x + distance is zero there.
            return GoreLink.Call("Slice", false, victim, -p.normal * p.distance, p.normal, push, by, blood);
        }

        public static bool Explode(Unit victim, Vector3 center, float speed, Vector3 push,
                                   Unit by = null, float blood = 1.8f, int organs = 3, int bones = 3, int chunks = 2)
        {
            GoreLink.Prepare(victim, by);
            return GoreLink.Call("Explode", false, victim, center, speed, push, by, blood, organs, bones, chunks);
        }

        /// The body coming apart in a swirl (the gore mod's Kill with mode 4).
        public static bool Erase(Unit victim, Vector3 sphere, float radius, Vector3 push, Unit by = null)
        {
            GoreLink.Prepare(victim, by);
            // Forwards to the gore API's Kill with mode 4 and a scale of 1, passing the sphere
            // centre as the hit point.
            return GoreLink.Call("Kill", false, victim, sphere, push, by, 4, 1f);
        }

        /// A limb cut free at a joint.
        public static bool Dismember(Unit victim, Transform joint, Vector3 along, Vector3 push,
                                     Unit by = null, float blood = 1.6f)
        {
            GoreLink.Prepare(victim, by);
            return GoreLink.Call("Dismember", false, victim, joint, along, push, by, blood);
        }

        public static bool Decapitate(Unit victim, Vector3 push, Unit by = null)
        {
            GoreLink.Prepare(victim, by);
            return GoreLink.Call("Decapitate", false, victim, push, by);
        }

        public static void Warmup(Unit u) => GoreLink.Do("Warmup", u);
        public static void ClearAll() => GoreLink.Do("ClearAll");

        public static bool IsGored(Unit u)
        {
            if (u == null) return false;
            // Matched by type name, so no reference to the mod's assembly is needed, and any
            // component named GoreCorpse counts.
            foreach (var c in u.GetComponents<MonoBehaviour>())
                if (c != null && c.GetType().Name == "GoreCorpse") return true;
            return false;
        }
    }
}
