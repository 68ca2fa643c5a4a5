/*
 * CraterHeave eases a part from one local pose to another after a delay, overshooting once along a
 * cubic curve, and then disables itself. CraterRocks keeps every spawned rock in one shared static
 * list: Spawn builds each rock with its collider children, evicts the oldest past the cap, and
 * creates a persistent Driver. Blast and the Driver both act through CraterRock.Push. Each
 * CraterRock rises and tips slightly while held, then gains a Rigidbody and launches. It puffs
 * dust on its first hard impact and shrinks away once its lifetime ends or it falls below -40.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    // part raises out of the ground and springs back, with slight overshoot
    public class CraterHeave : MonoBehaviour
    {
        private Vector3 from, to;
        private Quaternion toRot;
        private float delay, dur, t;

        internal void Setup(Vector3 f, Vector3 r, Quaternion rr, float d, float du)
        {
            from = f; to = r; toRot = rr; delay = d;
            // The 0.05 floor keeps the division in Update finite when a zero or tiny duration is
            // passed.
            dur = Mathf.Max(0.05f, du);
        }

        private void Update()
        {
            t += Time.deltaTime;
            // Before the delay has passed, u clamps to 0, so s is 0 and the part stays at from
            // with identity rotation.
            float u = Mathf.Clamp01((t - delay) / dur);
            // s runs 0 at u=0, about 1.05 at u=0.5 and peaks near 1.07 around u=0.61, then settles
            // to exactly 1 at u=1; the unclamped lerps below let it pass the target.
            float s = 1f + 2.4f * Mathf.Pow(u - 1f, 3) + 1.4f * Mathf.Pow(u - 1f, 2); // overshoot once
            transform.localPosition = Vector3.LerpUnclamped(from, to, s);
            transform.localRotation = Quaternion.SlerpUnclamped(Quaternion.identity, toRot, s);
            // At u=1, s is exactly 1, so the part is left precisely at to and toRot.
            if (u >= 1f) enabled = false;
        }
    }

    // loose rocks: sleep until the crater shakes, then launch with kick, spin, dust and crash tracking
    public static class CraterRocks
    {
        private const int MaxLive = 160;
        private static GameObject root;
        private static Driver driver;
        private static readonly List<CraterRock> live = new List<CraterRock>();

        // own body layer: collides only with layers 9, 10, 22 and itself
        private static int layer = -1;
        /// <summary>
        /// The layer is chosen on first use and cached, so the collision matrix changes in
        /// PickLayer happen at most once.
        /// </summary>
        public static int Layer { get { if (layer < 0) layer = PickLayer(); return layer; } }
        private static int PickLayer()
        {
            // first free layer from the list: skip named layers, layer 7 and anything used by a collider
            HashSet<int> used = new HashSet<int>();
            // Only colliders found in the scene at the moment of the first call count as using a
            // layer.
            foreach (Collider c in Object.FindObjectsOfType<Collider>()) used.Add(c.gameObject.layer);
            foreach (int i in new[] { 3, 6, 23, 24, 25, 27, 29, 30, 31 })
            {
                if (!string.IsNullOrEmpty(LayerMask.LayerToName(i)) || used.Contains(i) || i == 7) continue;
                for (int o = 0; o < 32; o++)
                    Physics.IgnoreLayerCollision(i, o, o != 9 && o != 10 && o != 22 && o != i);
                return i;
            }
            // The fallback layer gets no matrix changes, so it keeps whatever collisions are
            // already set.
            return 20;
        }

        // second body layer, used when the body layer ignores itself: touches the body layer
        // but none of layers 0, 14, 15 and 17
        public static int Twin
        {
            get
            {
                // -2 means not yet computed and -1 means no twin; both results are cached.
                if (twin > -2) return twin;
                twin = -1;
                int l = Layer;
                // A body layer that collides with itself needs no twin; PickLayer's chosen layer
                // keeps self-collision.
                if (!Physics.GetIgnoreLayerCollision(l, l)) return twin;
                foreach (int i in new[] { 28, 26, 31, 3, 6, 23, 24, 25, 27, 29, 30 })
                {
                    // A candidate must collide with the body layer.
                    if (i == l || Physics.GetIgnoreLayerCollision(l, i)) continue;
                    bool clash = false;
                    foreach (int o in new[] { 0, 14, 15, 17 })
                        if (!Physics.GetIgnoreLayerCollision(i, o)) { clash = true; break; }
                    // The first candidate that ignores all four listed layers wins.
                    if (!clash) { twin = i; break; }
                }
                return twin;
            }
        }
        private static int twin = -2;

        /// <summary>
        /// Destroyed rocks are pruned first, so the count reflects only rocks that still exist.
        /// </summary>
        public static int Count { get { live.RemoveAll(x => !x); return live.Count; } }

        // one rock, held in place for a moment before it launches; the oldest rocks shrink away past the limit
        public static CraterRock Spawn(Transform frame, Mesh mesh, Vector3 home, Material top, Material side,
            float mass, Vector3 vel, Vector3 spin, float hold, Color dust)
        {
            if (!root) { root = new GameObject("JJK_crater_rocks"); root.layer = 2; }
            if (!driver)
            {
                var go = new GameObject("JJK_crater_rocks_driver");
                Object.DontDestroyOnLoad(go);
                driver = go.AddComponent<Driver>();
            }
            live.RemoveAll(x => !x);
            // The oldest rocks start shrinking until at most 159 remain ahead of the new one. For
            // example, with 162 live rocks, indices 0 to 2 get Go. Go does nothing on a rock that
            // is already shrinking.
            for (int i = 0; live.Count - i > MaxLive - 1 && i < live.Count; i++) live[i].Go();

            var ro = new GameObject("rock");
            ro.layer = 2;
            ro.transform.SetParent(root.transform, false);
            // The rock is placed 0.02 above home in frame space and takes the frame's rotation.
            ro.transform.SetPositionAndRotation(frame.TransformPoint(home + Vector3.up * 0.02f), frame.rotation);
            ro.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = ro.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new Material[] { top, side };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.allowOcclusionWhenDynamic = false;
            ro.AddComponent<Craters.MeshOwner>().mesh = mesh;
            ro.AddComponent<CraterDebris>();
            // The collider sits on a child so it can use its own layer; the Rigidbody added at
            // launch on the parent takes it as part of its body.
            var body = new GameObject("body") { layer = Layer };
            body.transform.SetParent(ro.transform, false);
            var b = mesh.bounds;                         // rectangular hull matches the blocks
            var col = body.AddComponent<BoxCollider>();
            col.center = b.center;
            // The box is 90% of the mesh bounds across and 92% in height, but at least 0.06 on
            // each axis.
            col.size = Vector3.Max(new Vector3(b.size.x * 0.9f, b.size.y * 0.92f, b.size.z * 0.9f), Vector3.one * 0.06f);
            if (Twin >= 0)
            {
                var twin = new GameObject("twin") { layer = Twin };
                twin.transform.SetParent(ro.transform, false);
                var tc = twin.AddComponent<BoxCollider>();
                tc.center = col.center;
                // The twin box is 2% smaller than the body box and shares its centre.
                tc.size = col.size * 0.98f;
            }

            var c = ro.AddComponent<CraterRock>();
            // Mass is clamped to 2–220 before it reaches the Rigidbody and the push scaling.
            c.Setup(Mathf.Clamp(mass, 2f, 220f), vel, spin, hold, dust);
            live.Add(c);
            return c;
        }

        // mid-air kick: rubble spun off later still carries some of the detonation out
        public static void Blast(Vector3 at, float radius, float speed)
        {
            // Zero or negative radius or speed does nothing.
            if (radius <= 0f || speed <= 0f) return;
            foreach (CraterRock r in live)
            {
                if (!r || !r.Loose) continue;
                Vector3 v = r.transform.position - at;
                float d = v.magnitude;
                if (d > radius) continue;
                // Falloff is linear: at radius 10 and distance 5, f is 0.5. With speed 8 and mass
                // 50 (factor 0.5), the result is a velocity change of 2.
                float f = 1f - d / radius;
                // A rock at the centre goes straight up instead of dividing by a near-zero
                // distance.
                Vector3 dir = d > 0.05f ? v / d : Vector3.up;
                r.Push((dir + Vector3.up * 0.6f).normalized * speed * f
                    * Mathf.Clamp(25f / r.Mass, 0.2f, 1f));   // heavy rocks get less of the kick
            }
        }

        public static void ClearAll()
        {
            // Destroying root also removes any rock GameObjects still parented to it; the driver
            // survives, and the next Spawn creates a new root.
            foreach (CraterRock r in live)
                if (r) Object.Destroy(r.gameObject);
            live.Clear();
            if (root) Object.Destroy(root);
        }

        // five times a second, resting rocks that a moving body overlaps are nudged aside
        private class Driver : MonoBehaviour
        {
            /// <summary>
            /// Only colliders on layers 0, 14, 15 and 17 can shove resting rocks.
            /// </summary>
            private const int Bodies = (1 << 0) | (1 << 14) | (1 << 15) | (1 << 17);
            private static readonly Collider[] buf = new Collider[16];
            private float next;

            private void Update()
            {
                if (Time.time < next) return;
                // The scan runs at most every 0.2 seconds.
                next = Time.time + 0.2f;
                // Iterating backwards lets destroyed entries be removed in place.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    CraterRock c = live[i];
                    if (!c) { live.RemoveAt(i); continue; }
                    if (!c.Loose || c.Flying) continue;         // rocks still in flight are left alone
                    Transform t = c.transform;
                    Bounds b = c.Bounds;
                    // The box is the rock's local bounds scaled to world size plus a 0.05 margin,
                    // and at most 16 overlaps are read.
                    int n = Physics.OverlapBoxNonAlloc(t.TransformPoint(b.center),
                        Vector3.Scale(b.extents, t.lossyScale) + Vector3.one * 0.05f, buf, t.rotation,
                        Bodies, QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < n; j++)
                    {
                        Rigidbody r = buf[j].attachedRigidbody;
                        if (!r || r.isKinematic) continue;
                        Vector3 v = r.velocity;
                        v.y = 0f;
                        // The threshold is a horizontal speed of about 1.22 squared.
                        if (v.sqrMagnitude < 1.5f) continue;   // a gentle stroll doesn't shove them
                        // shouldered aside - never launched, let their own movement carry them the last bit
                        c.Push(Vector3.ClampMagnitude(v * 0.45f + Vector3.up * 0.7f, 3.5f)
                            * Mathf.Clamp(20f / c.Mass, 0.15f, 1f));
                        // Each rock gets at most one nudge per scan.
                        break;
                    }
                }
            }
        }
    }

    public class CraterRock : MonoBehaviour
    {
        private Rigidbody rb;
        private Vector3 vel, spin, start;
        private Quaternion startRot, tip;
        private float hold, t, life, shrink = -1f, quiet;
        private float mass;
        private bool launched, landed;
        private Color dust;
        private static int puffFrame, puffs;
        public float Mass { get { return mass; } }
        public bool Loose { get { return launched; } }
        /// <summary>
        /// Flying stays true from launch until the first collision sets landed.
        /// </summary>
        public bool Flying { get { return launched && !landed; } }
        // local bounds of the rock mesh, or a half-unit box without one
        public Bounds Bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                // The bounds are in mesh space, so callers scale and place them with the
                // transform.
                return mf && mf.sharedMesh ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.5f);
            }
        }

        /// <summary>
        /// Call Setup after the rock is positioned, because it records the current pose as the
        /// start of the hold.
        /// </summary>
        internal void Setup(float m, Vector3 v, Vector3 w, float h, Color d)
        {
            mass = m; vel = v; spin = w; hold = h; dust = d;
            start = transform.position; startRot = transform.rotation;
            // The tip is a 2–6 degree tilt about a random axis, applied gradually during the hold.
            tip = Quaternion.AngleAxis(Random.Range(2f, 6f), Random.onUnitSphere);
            // Lifetime is counted from the end of the hold, as in the check in Update.
            life = Random.Range(35f, 50f);
        }

        public void Go() { if (shrink < 0f) shrink = 0f; }

        public void Push(Vector3 dv)
        {
            // Rocks that have not launched or are already shrinking are kinematic or have no body,
            // so pushes are ignored.
            if (!rb || rb.isKinematic) return;
            rb.AddForce(dv, ForceMode.VelocityChange);
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (!launched)
            {
                // The 0.01 floor avoids dividing by zero when hold is 0.
                float u = Mathf.Clamp01(t / Mathf.Max(0.01f, hold));
                // The sine ease lifts the rock up to 0.14 by the end of the hold.
                transform.position = start + Vector3.up * (0.14f * Mathf.Sin(u * Mathf.PI * 0.5f));
                transform.rotation = Quaternion.Slerp(startRot, tip * startRot, u);
                if (t >= hold) Launch();
                return;
            }
            if (shrink >= 0f)
            {
                shrink += Time.deltaTime;
                // Going kinematic stops physics from moving the rock while it scales down over
                // 0.45 seconds.
                if (rb && !rb.isKinematic) rb.isKinematic = true;
                transform.localScale = Vector3.one * Mathf.Max(0f, 1f - shrink / 0.45f);
                if (shrink >= 0.45f) Destroy(gameObject);
                return;
            }
            // A rock past its lifetime, or one that has fallen below -40, starts shrinking.
            if (t > hold + life || transform.position.y < -40f) { Go(); return; }
            if (landed && rb && !rb.isKinematic)
            {
                // The rock must stay under a speed of 0.2 for more than a second before the
                // cheaper settings apply. They are not restored if it moves again.
                if (rb.velocity.sqrMagnitude < 0.04f) quiet += Time.deltaTime; else quiet = 0f;
                if (quiet > 1f && rb.collisionDetectionMode != CollisionDetectionMode.Discrete)
                {
                    rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                    rb.interpolation = RigidbodyInterpolation.None;
                }
            }
        }

        private void Launch()
        {
            launched = true;
            // Snapping to the full 0.14 lift keeps the launch from starting partway through the
            // ease.
            transform.position = start + Vector3.up * 0.14f;
            rb = gameObject.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.drag = 0.04f;
            rb.angularDrag = 0.3f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.maxAngularVelocity = 20f;
            rb.velocity = vel;
            rb.angularVelocity = spin;
        }

        private void OnCollisionEnter(Collision c)
        {
            if (!launched) return;
            bool first = !landed;
            landed = true;
            // Only the first contact can puff, and only if it hits at a relative speed of at least
            // 3.
            if (!first || c.relativeVelocity.sqrMagnitude < 9f) return;
            if (Time.frameCount != puffFrame) { puffFrame = Time.frameCount; puffs = 0; }
            // The static counter limits puffs to 8 per frame across all rocks.
            if (puffs++ >= 8) return;
            Vector3 p = c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            // The burst count is 3 + 2s, rounded and clamped: s=0.3 gives 4 and s=2 gives 7.
            float s = Mathf.Clamp(Bounds.size.x, 0.3f, 2f);
            GameObject fx = NrK.Root("rock_land", p, Quaternion.identity);
            new NrP(fx.transform, "dust")
                .Life(0.45f, 0.8f).Speed(1.2f, 3.0f).Size(0.25f * s, 0.5f * s)
                .Burst(Mathf.Clamp(Mathf.RoundToInt(3f + 2f * s), 3, 7), 0f)
                .Circle(s * 0.4f, 0f, true, 360f)
                .Rot3D().Mesh(NrMat.Dust(dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
                .Drag(0.18f, 0, 0).Force(Vector3.up * 0.7f).Spin3D(30f);
            NrK.Go(fx, 1.2f);
        }
    }
}
