// Stand-in for Unity's Rigidbody, ForceMode, CollisionDetectionMode and RigidbodyInterpolation: plain integration of forces, gravity, drag and velocities into the transform at each Physics.Simulate step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    /// <summary>
    /// Unity also has Extrapolate; this stub offers only None and Interpolate.
    /// </summary>
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        Vector3 acc, dv, torque, angAcc, angImp, dw;
        Vector3? movePos, com, inertia, pose;
        Quaternion? moveRot, turn;
        Vector3 poseAt;
        Quaternion turnAt;
        float m = 1f;

        public float mass { get => m; set => m = Math.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        /// <summary>
        /// Stored only: Integrate never reads this or interpolation, so bodies always move in plain
        /// steps, whereas Unity applies continuous detection and smooths the transform between
        /// steps.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        // The body's own pose: once set it is the body's at once, and the transform follows at the next physics step,
        // unless the transform itself is moved meanwhile (that move then carries over to the body).
        public Vector3 position { get => pose != null && transform.position == poseAt ? pose.Value : transform.position; set { pose = value; poseAt = transform.position; } }
        public Quaternion rotation { get => turn != null && transform.rotation == turnAt ? turn.Value : transform.rotation; set { turn = value; turnAt = transform.rotation; } }
        public Vector3 centerOfMass { get => com ?? Shape(out _); set => com = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get { if (inertia != null) return inertia.Value; Shape(out var s); return s; } set => inertia = value; }
        /// <summary>
        /// Stays identity unless set, whereas Unity derives it from the colliders' shapes.
        /// </summary>
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        internal bool auto;

        // A body a joint added on its own gives way to one added afterwards (as when a hierarchy is cloned).
        internal override void OnAdded()
        {
            foreach (var r in GetComponents<Rigidbody>()) if (r != this && r.auto) DestroyImmediate(r);
            all.Add(this);
        }
        internal override void OnRemoved() => all.Remove(this);

        // Local centre of mass and inertia tensor of the attached colliders (volume-weighted boxes).
        Vector3 Shape(out Vector3 tensor)
        {
            Vector3 sum = Vector3.zero; float vol = 0f; Bounds? box = null;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.Live || c.isTrigger || c.attachedRigidbody != this) continue;
                var b = c.WorldBounds();
                float v = Math.Max(1e-6f, b.size.x * b.size.y * b.size.z);
                sum += b.center * v; vol += v;
                if (box == null) box = b; else { var x = box.Value; x.Encapsulate(b); box = x; }
            }
            if (box == null) { tensor = Vector3.one; return Vector3.zero; }
            Vector3 s = box.Value.size;
            tensor = new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (m / 12f);
            return transform.InverseTransformPoint(sum / vol);
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: acc += force / m; break;
                case ForceMode.Acceleration: acc += force; break;
                case ForceMode.Impulse: dv += force / m; break;
                default: dv += force; break;
            }
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angAcc += torque; break;
                case ForceMode.Impulse: angImp += torque; break;
                default: dw += torque; break;
            }
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            Vector3 t = Vector3.Cross(position - worldCenterOfMass, force);
            AddTorque(t, mode == ForceMode.Acceleration ? ForceMode.Force : mode == ForceMode.VelocityChange ? ForceMode.Impulse : mode);
        }
        public void MovePosition(Vector3 position) => movePos = position;
        public void MoveRotation(Quaternion rot) => moveRot = rot;

        Vector3 InvInertia(Vector3 t)
        {
            Quaternion r = rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * t, I = inertiaTensor;
            return r * new Vector3(I.x > 0f ? l.x / I.x : 0f, I.y > 0f ? l.y / I.y : 0f, I.z > 0f ? l.z / I.z : 0f);
        }

        internal void Integrate(float dt)
        {
            if (pose != null) { if (transform.position == poseAt) transform.position = pose.Value; pose = null; }
            if (turn != null) { if (transform.rotation == turnAt) transform.rotation = turn.Value; turn = null; }
            if (movePos != null) { transform.position = movePos.Value; movePos = null; }
            if (moveRot != null) { transform.rotation = moveRot.Value; moveRot = null; }
            if (isKinematic) { acc = dv = torque = angAcc = angImp = dw = Vector3.zero; return; }
            Vector3 v = velocity + (acc + (useGravity ? Physics.gravity : Vector3.zero)) * dt + dv;
            Vector3 w = angularVelocity + angAcc * dt + dw;
            if (torque != Vector3.zero || angImp != Vector3.zero) w += InvInertia(torque * dt + angImp);
            acc = dv = torque = angAcc = angImp = dw = Vector3.zero;
            v *= Math.Max(0f, 1f - drag * dt);
            w *= Math.Max(0f, 1f - angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            velocity = v; angularVelocity = w;
            float ang = w.magnitude * dt;
            if (ang > 0f)
            {
                Vector3 c = worldCenterOfMass;
                Quaternion q = Quaternion.AngleAxis(ang * Mathf.Rad2Deg, w / w.magnitude);
                transform.SetPositionAndRotation(c + q * (transform.position - c), (q * transform.rotation).normalized);
            }
            transform.position += v * dt;
        }

        // The body's lowest point went under the ground by depth: lift it, stop its fall and let friction slow it.
        internal void Land(float depth, PhysicMaterial mat, float dt)
        {
            transform.position += new Vector3(0f, depth, 0f);
            Vector3 v = velocity;
            float down = Math.Max(0f, -v.y), mu = mat ? mat.dynamicFriction : 0.6f, bounce = mat ? mat.bounciness : 0f;
            v.y = v.y < 0f ? -v.y * bounce : v.y;
            Vector3 slide = new Vector3(v.x, 0f, v.z);
            float s = slide.magnitude, cut = mu * down;
            slide = s > cut ? slide * ((s - cut) / s) : Vector3.zero;
            velocity = new Vector3(slide.x, v.y, slide.z);
            angularVelocity *= Mathf.Clamp01(1f - mu * down * 0.5f);
        }
    }
}
