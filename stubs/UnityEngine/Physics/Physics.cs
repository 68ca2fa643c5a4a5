// Stand-in for Unity's Physics (queries and a plain simulation step), RaycastHit, LayerMask and QueryTriggerInteraction: the ground is the plane y = 0 on layer 9; queries test it and every enabled collider's shape.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            // Layer names come from this fixed table, not from the project's layer settings as in
            // Unity.
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; names[9] = "Ground";
        }
        int m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly bool[,] layerIgnore = new bool[32, 32];
        static readonly HashSet<(int, int)> pairIgnore = new HashSet<(int, int)>();
        static HashSet<(int, int)> touching = new HashSet<(int, int)>();
        static TerrainCollider ground;

        /// <summary>
        /// A ground plane on layer 9 is created on first use and kept across scene loads, and every
        /// query and simulation step includes it. Unity has no such built-in ground.
        /// </summary>
        internal static TerrainCollider Ground
        {
            get
            {
                if (!ground)
                {
                    var go = new GameObject("Ground");
                    go.layer = 9;
                    Object.DontDestroyOnLoad(go);
                    ground = go.AddComponent<TerrainCollider>();
                    if (!Collider.all.Contains(ground)) Collider.all.Add(ground);
                }
                return ground;
            }
        }

        static (int, int) Key(Object a, Object b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) pairIgnore.Add(Key(collider1, collider2)); else pairIgnore.Remove(Key(collider1, collider2));
        }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) throw new ArgumentException("layer numbers must be between 0 and 31");
            layerIgnore[layer1, layer2] = layerIgnore[layer2, layer1] = ignore;
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => layerIgnore[layer1, layer2];
        /// <summary>
        /// Left empty because collider shapes here are computed from their transforms at each
        /// query, so there is nothing to push as Unity's SyncTransforms does.
        /// </summary>
        public static void SyncTransforms() { }

        internal static List<Collider> Colliders()
        {
            _ = Ground;
            var l = new List<Collider>(Collider.all.Count);
            Collider.all.RemoveAll(c => !c);
            foreach (var c in Collider.all) if (c.Live) l.Add(c);
            return l;
        }
        static bool Pass(Collider c, int mask, QueryTriggerInteraction q) =>
            (mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        // Sweeps a sphere of radius r (0 = ray) along d; start overlaps come back with distance 0 when keepStart is set.
        static List<RaycastHit> Sweep(Vector3 o, Vector3 dir, float r, float max, int mask, QueryTriggerInteraction q, bool keepStart, Vector3[] extra = null)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f || float.IsNaN(max) || max < 0f) return hits;
            Vector3 d = dir.normalized;
            var starts = extra ?? new[] { o };
            foreach (var c in Colliders())
            {
                if (!Pass(c, mask, q)) continue;
                bool found = false, atStart = false;
                float bestT = float.PositiveInfinity; Vector3 bestN = Vector3.zero, bestP = Vector3.zero;
                foreach (var s in starts)
                {
                    if (r > 0f && (c.Closest(s) - s).sqrMagnitude <= r * r) { atStart = true; break; }
                    if (c.Cast(s, d, r, out float t, out Vector3 n) && t <= max && t < bestT) { found = true; bestT = t; bestN = n; bestP = s + d * t - n * r; }
                }
                if (atStart) { if (keepStart) hits.Add(new RaycastHit { m_Collider = c, distance = 0f, point = Vector3.zero, normal = -d }); continue; }
                if (found) hits.Add(new RaycastHit { m_Collider = c, distance = bestT, point = bestP, normal = bestN });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> l, out RaycastHit hit) { hit = l.Count > 0 ? l[0] : default; return l.Count > 0; }
        static int Fill<T>(List<T> l, T[] results) { int n = Math.Min(l.Count, results.Length); l.CopyTo(0, results, 0, n); return n; }
        /// <summary>
        /// A capsule cast is approximated by sweeping nine spheres spaced evenly from point1 to
        /// point2 and keeping each collider's nearest hit. Unity sweeps the whole capsule, so a
        /// thin object passing between two sample spheres can be missed here.
        /// </summary>
        static Vector3[] CapsuleStarts(Vector3 p1, Vector3 p2)
        {
            var s = new Vector3[9];
            for (int i = 0; i < s.Length; i++) s[i] = Vector3.Lerp(p1, p2, i / (s.Length - 1f));
            return s;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true), results);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Sweep(point1, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true, CapsuleStarts(point1, point2)), results);

        static List<Collider> Overlap(Func<Collider, bool> test, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (var c in Colliders()) if (Pass(c, mask, q) && test(c)) l.Add(c);
            return l;
        }
        static Func<Collider, bool> InSphere(Vector3 p, float r) => c => (c.Closest(p) - p).sqrMagnitude <= r * r;
        static Func<Collider, bool> InCapsule(Vector3 a, Vector3 b, float r) => c => c.SegmentDistance(a, b) <= r;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(InSphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(InSphere(position, radius), layerMask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(c => c.OverlapsBox(center, halfExtents, Norm(orientation)), mask, queryTriggerInteraction), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(InCapsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        static Quaternion Norm(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        // One fixed step: integrate bodies, hold joints, keep bodies on the ground, then report new contacts.
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            var cols = Colliders();
            Rigidbody.all.RemoveAll(b => !b);
            var bodies = Rigidbody.all.FindAll(b => b.gameObject.activeInHierarchy);
            var own = new Dictionary<Collider, Rigidbody>();
            foreach (var c in cols) own[c] = c.attachedRigidbody;
            Joint.ConfigureAll();
            var pre = new Dictionary<Rigidbody, Vector3>();
            foreach (var b in bodies) { b.Integrate(step); pre[b] = b.velocity; }
            Joint.SolveAll();
            float gy = Ground.transform.position.y;
            var lowest = new Dictionary<Rigidbody, (float y, PhysicMaterial mat)>();
            foreach (var c in cols)
            {
                var b = own[c];
                if (!b || b.isKinematic || c.isTrigger) continue;
                float y = c.WorldBounds().min.y;
                if (!lowest.TryGetValue(b, out var l) || y < l.y) lowest[b] = (y, c.sharedMaterial);
            }
            foreach (var kv in lowest) if (kv.Value.y < gy) kv.Key.Land(gy - kv.Value.y, kv.Value.mat, step);
            Contacts(cols, own, pre);
        }

        static void Contacts(List<Collider> cols, Dictionary<Collider, Rigidbody> own, Dictionary<Rigidbody, Vector3> pre)
        {
            const float offset = 0.01f;
            var items = new List<(Collider c, Bounds b, Rigidbody rb, Transform root)>();
            foreach (var c in cols)
            {
                if (c.isTrigger || !c.Live) continue;
                var b = c.WorldBounds();
                // Contacts are found from world bounding boxes grown by 0.01 on each side, not
                // from the shapes. For example, two spheres whose boxes meet only at a corner
                // still report a collision.
                b.Expand(offset * 2f);
                items.Add((c, b, own.TryGetValue(c, out var rb) ? rb : null, c.transform.root));
            }
            items.Sort((a, b) => a.b.min.x.CompareTo(b.b.min.x));
            var jointed = Joint.Pairs();
            var now = new HashSet<(int, int)>();
            var fresh = new List<(int, int)>();
            var events = new List<(Collider a, Collider b, Rigidbody ra, Rigidbody rb, Bounds ab, Bounds bb)>();
            for (int i = 0; i < items.Count; i++)
            {
                var A = items[i];
                for (int j = i + 1; j < items.Count && items[j].b.min.x <= A.b.max.x; j++)
                {
                    var B = items[j];
                    bool dynA = A.rb && !A.rb.isKinematic, dynB = B.rb && !B.rb.isKinematic;
                    if (!dynA && !dynB) continue;
                    // Colliders under the same root transform never collide here, even with
                    // different rigidbodies, while Unity only skips pairs that share one
                    // rigidbody.
                    if ((A.rb && A.rb == B.rb) || A.root == B.root) continue;
                    if (!Touch(A.b, B.b)) continue;
                    if (layerIgnore[A.c.gameObject.layer, B.c.gameObject.layer] || pairIgnore.Contains(Key(A.c, B.c))) continue;
                    if (A.rb && B.rb && jointed.Contains(Key(A.rb, B.rb))) continue;
                    var k = Key(A.c, B.c);
                    now.Add(k);
                    if (!touching.Contains(k)) events.Add((A.c, B.c, A.rb, B.rb, A.b, B.b));
                }
            }
            // Only OnCollisionEnter is ever sent. There is no OnCollisionStay, OnCollisionExit or
            // trigger message as there is in Unity.
            touching = now;
            foreach (var e in events)
            {
                if (!e.a || !e.b) continue;
                Vector3 lo = Vector3.Max(e.ab.min, e.bb.min), hi = Vector3.Min(e.ab.max, e.bb.max), pen = hi - lo;
                int ax = pen.x <= pen.y && pen.x <= pen.z ? 0 : pen.y <= pen.z ? 1 : 2;
                Vector3 nBA = Vector3.zero;
                nBA[ax] = e.ab.center[ax] >= e.bb.center[ax] ? 1f : -1f;
                Vector3 point = (lo + hi) * 0.5f;
                Vector3 va = V(e.ra, pre), vb = V(e.rb, pre);
                float ima = e.ra && !e.ra.isKinematic ? 1f / e.ra.mass : 0f, imb = e.rb && !e.rb.isKinematic ? 1f / e.rb.mass : 0f;
                // The impulse is the closing speed along the normal times the reduced mass, taken
                // from velocities recorded before joints and ground act, with no restitution or
                // friction. Unity reports the impulse its solver actually applied.
                float closing = Math.Max(0f, -Vector3.Dot(va - vb, nBA)), j = ima + imb > 0f ? closing / (ima + imb) : 0f;
                float sep = -(pen[ax] - 2f * offset);
                // Each Collision carries a single contact point at the centre of the box overlap,
                // unlike Unity, which reports the contact points of the actual shapes.
                var ca = new Collision(e.b, e.rb, vb - va, nBA * j, new ContactPoint(point, nBA, e.a, e.b, sep));
                var cb = new Collision(e.a, e.ra, va - vb, -nBA * j, new ContactPoint(point, -nBA, e.b, e.a, sep));
                Deliver(e.a, e.ra, ca);
                Deliver(e.b, e.rb, cb);
            }
        }

        static bool Touch(Bounds a, Bounds b)
        {
            Vector3 p = a.min, q = a.max, r = b.min, s = b.max;
            return p.x <= s.x && q.x >= r.x && p.y <= s.y && q.y >= r.y && p.z <= s.z && q.z >= r.z;
        }
        static Vector3 V(Rigidbody r, Dictionary<Rigidbody, Vector3> pre) => !r ? Vector3.zero : pre.TryGetValue(r, out var v) ? v : r.velocity;

        static void Deliver(Collider self, Rigidbody body, Collision c)
        {
            if (!self) return;
            EngineLoop.Send(self.gameObject, "OnCollisionEnter", c);
            if (body && body.gameObject != self.gameObject) EngineLoop.Send(body.gameObject, "OnCollisionEnter", c);
        }
    }
}
