/*
 * Pins a unit's main rig to a hidden kinematic anchor through a FixedJoint. Pin validates the unit
 * and adds the component, and Setup places the anchor at the body, slows all rigs and zeroes the
 * movement multiplier. Each FixedUpdate re-runs the standing check and releases once it fails.
 * Otherwise the anchor eases from the start point toward point() over LiftTime, and attacks are
 * stopped for 0.4 s every 0.25 s. ToSpike and OnSpike measure points against a line segment.
 */
using System;
using UnityEngine;

namespace NR.Abilities
{
    /// <summary>Pins a unit to a hidden kinematic anchor. The anchor moves toward the
    /// given point while the standing check holds. The pin lets go once that check fails.</summary>
    public class NRImpaled : MonoBehaviour
    {
        public static float LiftTime = 0.12f;

        private Landfall.TABS.Unit unit;
        private Rigidbody body, anchor;
        private FixedJoint joint;
        private float savedMult = 1f, born, nextStop;
        private Vector3 from;
        private Func<Vector3> point;
        private Func<bool> standing;
        private MovementHandler mh;
        private bool done;

        public static NRImpaled Pin(Landfall.TABS.Unit u, Func<Vector3> point, Func<bool> standing)
        {
            // Returns null for missing parts or callbacks, an already pinned unit, or a unit
            // scaled above 1.7 in y.
            if (!u || !u.data || !u.data.mainRig || point == null || standing == null) return null;
            if (u.GetComponent<NRImpaled>()) return null;
            if (u.transform.localScale.y > 1.7f) return null;
            var a = u.gameObject.AddComponent<NRImpaled>();
            a.unit = u; a.point = point; a.standing = standing; a.Setup();
            return a;
        }

        private void Setup()
        {
            body = unit.data.mainRig;
            born = Time.time; from = body.position;

            var go = new GameObject("JJK_impale_anchor");
            go.transform.position = from;
            anchor = go.AddComponent<Rigidbody>();
            anchor.isKinematic = true;
            anchor.interpolation = RigidbodyInterpolation.Interpolate;

            joint = body.gameObject.AddComponent<FixedJoint>();
            joint.connectedBody = anchor;
            joint.enablePreprocessing = false;

            // Every rig keeps 20% of its velocity.
            foreach (var r in Combat.Rigs(unit)) if (r) r.velocity *= 0.2f;
            mh = unit.GetComponentInChildren<MovementHandler>();
            if (mh) { savedMult = mh.multiplier; mh.multiplier = 0f; }
        }

        private void FixedUpdate()
        {
            if (done) return;

            Vector3 t; bool st;
            // A throwing callback counts as not standing, which releases the pin.
            try { st = standing(); t = st ? point() : from; }
            catch { st = false; t = from; }

            if (!st || !body || !anchor || !unit) { Release(); return; }

            float k = Mathf.Clamp01((Time.time - born) / LiftTime);
            // Smoothstep easing. Example: at half of LiftTime, k = 0.5 gives 0.25 × 2 = 0.5; at a
            // quarter, 0.0625 × 2.5 ≈ 0.156.
            anchor.MovePosition(Vector3.Lerp(from, t, k * k * (3f - 2f * k)));

            var d = unit.data;
            if (d)
            {
                if (d.fallTime < 0.5f) d.fallTime = 0.5f;
                if (!d.Dead && Time.time >= nextStop)
                {
                    nextStop = Time.time + 0.25f;
                    try { if (d.weaponHandler) d.weaponHandler.StopAttacksFor(0.4f); }
                    catch { }
                }
            }
        }

        public void Release()
        {
            if (done) return;
            done = true;
            if (joint) UnityEngine.Object.Destroy(joint);
            if (anchor) UnityEngine.Object.Destroy(anchor.gameObject);
            if (mh) mh.multiplier = savedMult;
            // done is already set, so OnDestroy will not restore the multiplier a second time.
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            if (joint) UnityEngine.Object.Destroy(joint);
            if (anchor) UnityEngine.Object.Destroy(anchor.gameObject);
            // Restores the multiplier only when Release did not already do so.
            if (!done && mh) mh.multiplier = savedMult;
        }

        public static float ToSpike(Vector3 root, Vector3 axis, float len, Vector3 p)
        {
            // Distance from p to the segment root..root+axis*len, with axis taken as unit length.
            // Example: root at origin, axis up, len 2, p (1,3,0): clamp 3 to 2, closest point
            // (0,2,0), distance ≈ 1.414.
            float u = Mathf.Clamp(Vector3.Dot(p - root, axis), 0f, len);
            return (root + axis * u - p).magnitude;
        }

        public static Vector3 OnSpike(Vector3 root, Vector3 axis, float len, Vector3 body,
                                      float lo = 0.35f, float hi = 0.75f)
        {
            // The projection is clamped to the middle band, 35% to 75% of len by default.
            float u = Mathf.Clamp(Vector3.Dot(body - root, axis), len * lo, len * hi);
            return root + axis * u;
        }
    }
}
