// Stand-in for Unity's Joint, FixedJoint, ConfigurableJoint, ConfigurableJointMotion and SoftJointLimit: values are held; locked joints keep their body at the anchor on the connected body.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public class Joint : Component
    {
        static readonly List<Joint> all = new List<Joint>();
        Rigidbody bound; bool configured; Quaternion relRot;
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;

        internal override void OnAdded() { if (!GetComponent<Rigidbody>()) gameObject.AddComponent<Rigidbody>().auto = true; all.Add(this); }
        internal override void OnRemoved() => all.Remove(this);
        internal virtual bool LockPos => false;
        internal virtual bool LockRot => false;

        internal static HashSet<(int, int)> Pairs()
        {
            var s = new HashSet<(int, int)>();
            foreach (var j in all)
            {
                if (!j || j.enableCollision || !j.connectedBody) continue;
                var b = j.GetComponent<Rigidbody>();
                if (!b) continue;
                int x = b.GetInstanceID(), y = j.connectedBody.GetInstanceID();
                s.Add(x < y ? (x, y) : (y, x));
            }
            return s;
        }

        internal static void SolveAll()
        {
            all.RemoveAll(j => !j);
            var byBody = new Dictionary<Rigidbody, List<Joint>>();
            foreach (var j in all)
            {
                var b = j.GetComponent<Rigidbody>();
                if (!b || !j.gameObject.activeInHierarchy) continue;
                if (!byBody.TryGetValue(b, out var l)) byBody[b] = l = new List<Joint>();
                l.Add(j);
            }
            var done = new HashSet<Rigidbody>();
            void Solve(Rigidbody b)
            {
                if (!done.Add(b)) return;
                foreach (var j in byBody[b])
                {
                    var cb = j.connectedBody;
                    if (cb && byBody.ContainsKey(cb)) Solve(cb);
                    j.Hold(b, cb);
                }
            }
            foreach (var b in byBody.Keys) Solve(b);
        }

        // Before a step: a new or reconnected joint takes the current pose as its rest pose.
        internal static void ConfigureAll()
        {
            all.RemoveAll(j => !j);
            foreach (var j in all)
            {
                var b = j.GetComponent<Rigidbody>();
                if (!b || (j.configured && ReferenceEquals(j.bound, j.connectedBody))) continue;
                Transform t = b.transform, ct = j.connectedBody ? j.connectedBody.transform : null;
                if (j.autoConfigureConnectedAnchor) j.connectedAnchor = ct ? ct.InverseTransformPoint(t.TransformPoint(j.anchor)) : t.TransformPoint(j.anchor);
                j.relRot = Quaternion.Inverse(ct ? ct.rotation : Quaternion.identity) * t.rotation;
                j.bound = j.connectedBody; j.configured = true;
            }
        }

        /// <summary>
        /// The joint is held by moving the body straight onto the stored rotation and anchor and
        /// copying the connected body's velocity after integration. Unity uses constraint forces in
        /// its solver, so here there is no springiness, no mass-ratio effect and no breaking.
        /// </summary>
        void Hold(Rigidbody b, Rigidbody cb)
        {
            Transform t = b.transform, ct = cb ? cb.transform : null;
            if (b.isKinematic || !configured) return;
            if (LockRot)
            {
                t.rotation = (ct ? ct.rotation : Quaternion.identity) * relRot;
                b.angularVelocity = cb ? cb.angularVelocity : Vector3.zero;
            }
            if (LockPos)
            {
                Vector3 target = ct ? ct.TransformPoint(connectedAnchor) : connectedAnchor;
                t.position += target - t.TransformPoint(anchor);
                b.velocity = cb ? cb.velocity : Vector3.zero;
            }
        }
    }

    public class FixedJoint : Joint
    {
        internal override bool LockPos => true;
        internal override bool LockRot => true;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        /// <summary>
        /// A position or rotation is held only when all three of its motions are Locked. Any mix,
        /// and every Limited motion, acts as Free, and the SoftJointLimit values are only stored,
        /// while Unity constrains each axis on its own and enforces the limits.
        /// </summary>
        internal override bool LockPos => xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked && zMotion == ConfigurableJointMotion.Locked;
        internal override bool LockRot => angularXMotion == ConfigurableJointMotion.Locked && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked;
    }
}
