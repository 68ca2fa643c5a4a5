/*
 * Spawns a physics copy of a hero's "sword" prop that is tossed from the hero, then hides both
 * sword props on the hero. The copy removes itself once its owner is gone.
 */
using UnityEngine;
using NR.Hero;
using NR.Fx;

namespace NR.SixPaths
{
    public class SsDroppedSword : MonoBehaviour
    {
        private HeroAvatar owner;
        private float born;

        public static void Drop(HeroAvatar a)
        {
            Transform src = a != null ? a.PropTransform("sword") : null;
            if (src == null) return;
            // The clone copies the prop's active and renderer state, so both are switched back on
            // in case the prop was hidden.
            GameObject go = Object.Instantiate(src.gameObject, src.position, src.rotation);
            go.SetActive(true);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            go.name = "JJK_ss_sword_dropped";
            // The clone has no parent, so lossyScale keeps the size the prop had under its
            // parents.
            go.transform.localScale = src.lossyScale;
            // Every child is moved to layer 20, not only the root.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 20;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            if (mf != null && mf.sharedMesh != null)
            {
                box.center = mf.sharedMesh.bounds.center;
                // Each box side is at least 0.04, so a flat blade still gets a usable collider.
                // Without a mesh, the box keeps its default size.
                box.size = Vector3.Max(mf.sharedMesh.bounds.size, Vector3.one * 0.04f);
            }
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.mass = 1.2f; rb.angularDrag = 0.6f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            Transform hand = a.transform;
            // Thrown along the hero's right and upward, slightly backward, spinning about the
            // forward axis with a random wobble.
            rb.velocity = hand.right * 1.4f + Vector3.up * 1.2f - hand.forward * 0.4f;
            rb.angularVelocity = hand.forward * 5f + Random.insideUnitSphere * 2f;
            SsDroppedSword d = go.AddComponent<SsDroppedSword>();
            d.owner = a; d.born = Time.time;
            a.ShowProp("sword", false); a.ShowProp("sword_rev", false);
        }

        private void Update()
        {
            // Unity's == treats a destroyed owner as null, so the copy goes after its hero is
            // destroyed, but never within its first half second.
            if (owner == null && Time.time - born > 0.5f) Destroy(gameObject);
        }
    }
}
