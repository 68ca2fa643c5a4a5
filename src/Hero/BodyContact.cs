using UnityEngine;

namespace NR.Hero
{
    /// Physical contact -> body reaction. Another unit's rigidbody striking this
    /// hero fast enough is fed to the same reaction as a blunt hit.
    public class BodyContact : MonoBehaviour
    {
        public HeroLook look;
        Rigidbody me;

        void OnCollisionEnter(Collision c)
        {
            if (!look || !c.rigidbody) return;
            Landfall.TABS.Unit other = c.rigidbody.GetComponentInParent<Landfall.TABS.Unit>();
            // Only bodies under a different Unit count.
            if (!other || other == look.Unit) return; // nav blockers / scenery / self / corpse parts
            float vn = c.relativeVelocity.magnitude;
            if (vn < 3f) return; // jostle in a scrum, not a hit
            if (!me) me = GetComponent<Rigidbody>();
            Vector3 fromMe = (me ? me.worldCenterOfMass : transform.position)
                           - c.rigidbody.worldCenterOfMass;
            // The striker must close on this body's centre at 2 or more.
            if (fromMe.sqrMagnitude > 1e-6f && Vector3.Dot(c.rigidbody.velocity, fromMe.normalized) < 2f)
                return; // not closing on this body: passer-by, not a strike
            Vector3 dir = c.rigidbody.velocity - (me ? me.velocity : Vector3.zero);
            if (dir.sqrMagnitude < 0.25f) dir = -c.relativeVelocity;
            Vector3 point = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            // Speed maps to strength: 3 gives 0.15 (the floor), 9 gives 1.0, 10.4 and above caps
            // at 1.2.
            look.Contact(point, dir, Mathf.Clamp((vn - 2f) / 7f, 0.15f, 1.2f), HitInfo.Kind.Blunt);
        }
    }
}
