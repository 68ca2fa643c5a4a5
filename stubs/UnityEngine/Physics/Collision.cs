// Stand-in for Unity's Collision and ContactPoint: what a new contact reports to OnCollisionEnter.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        {
            this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider; this.separation = separation;
        }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider thisCollider { get; }
        public Collider otherCollider { get; }
        public float separation { get; }
    }

    /// <summary>
    /// Unity's Collision also offers gameObject, transform and GetContacts, which this stub lacks.
    /// </summary>
    public class Collision
    {
        readonly ContactPoint[] contacts;
        internal Collision(Collider collider, Rigidbody body, Vector3 relativeVelocity, Vector3 impulse, params ContactPoint[] contacts)
        {
            this.collider = collider; rigidbody = body; this.relativeVelocity = relativeVelocity; this.impulse = impulse; this.contacts = contacts;
        }
        public Collider collider { get; }
        public Rigidbody rigidbody { get; }
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }
}
