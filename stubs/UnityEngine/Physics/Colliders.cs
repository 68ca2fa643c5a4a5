// Stand-in for Unity's Collider family (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, TerrainCollider) and PhysicMaterial: real shape geometry for bounds, closest points and casts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterial() { name = ""; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        public Bounds bounds => Live ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        internal override void OnAdded() { all.Add(this); Fit(); }
        internal override void OnRemoved() => all.Remove(this);
        internal virtual void Fit() { }
        internal Mesh FilterMesh { get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Without its own override, a collider's closest point and box overlap use its
        /// axis-aligned world bounds. MeshCollider keeps this, so even a convex mesh is treated as
        /// its bounding box here, whereas Unity uses the convex hull.
        /// </summary>
        internal virtual Vector3 Closest(Vector3 p) => WorldBounds().ClosestPoint(p);
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => CastBox(WorldBounds().center, WorldBounds().extents, Quaternion.identity, o, d, r, out t, out n);
        internal virtual bool OverlapsBox(Vector3 c, Vector3 half, Quaternion rot)
        {
            var b = WorldBounds();
            return ObbOverlap(c, half, rot, b.center, b.extents, Quaternion.identity);
        }

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !Cast(ray.origin, ray.direction.normalized, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction.normalized * t, normal = n, distance = t, m_Collider = this };
            return true;
        }

        internal static Vector3 AbsScale(Transform tr) { var s = tr.lossyScale; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        internal static Vector3 BoxExtents(Vector3 half, Quaternion rot)
        {
            Vector3 a = rot * new Vector3(half.x, 0f, 0f), b = rot * new Vector3(0f, half.y, 0f), c = rot * new Vector3(0f, 0f, half.z);
            return new Vector3(Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(c.x), Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(c.y), Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(c.z));
        }
        internal static Vector3 ClosestOnBox(Vector3 c, Vector3 half, Quaternion rot, Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(rot) * (p - c);
            q = new Vector3(Mathf.Clamp(q.x, -half.x, half.x), Mathf.Clamp(q.y, -half.y, half.y), Mathf.Clamp(q.z, -half.z, half.z));
            return c + rot * q;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        internal static bool CastBox(Vector3 c, Vector3 half, Quaternion rot, Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 lo = inv * (o - c), ld = inv * d, h = half + new Vector3(r, r, r);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            Vector3 ln = Vector3.zero;
            ln[axis] = ld[axis] > 0f ? -1f : 1f;
            t = tmin; n = rot * ln;
            return true;
        }

        internal static bool CastSphere(Vector3 c, float rad, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - rad * rad;
            if (cc < 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool CastCapsule(Vector3 a, Vector3 b, float rad, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude < rad * rad) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = oa.sqrMagnitude;
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - rad * rad * baba;
            if (qa > 1e-9f)
            {
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    float tt = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + tt * bard;
                    if (tt >= 0f && y > 0f && y < baba) { t = tt; Vector3 p = o + d * tt; n = (p - ClosestOnSegment(a, b, p)).normalized; }
                }
            }
            if (CastSphere(a, rad, o, d, out float t1, out Vector3 n1) && t1 < t) { t = t1; n = n1; }
            if (CastSphere(b, rad, o, d, out float t2, out Vector3 n2) && t2 < t) { t = t2; n = n2; }
            return !float.IsPositiveInfinity(t);
        }

        internal static bool ObbOverlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] A = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward }, B = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 d = cb - ca;
            bool Sep(Vector3 ax)
            {
                if (ax.sqrMagnitude < 1e-10f) return false;
                float pa = Math.Abs(Vector3.Dot(A[0], ax)) * ha.x + Math.Abs(Vector3.Dot(A[1], ax)) * ha.y + Math.Abs(Vector3.Dot(A[2], ax)) * ha.z;
                float pb = Math.Abs(Vector3.Dot(B[0], ax)) * hb.x + Math.Abs(Vector3.Dot(B[1], ax)) * hb.y + Math.Abs(Vector3.Dot(B[2], ax)) * hb.z;
                return Math.Abs(Vector3.Dot(d, ax)) > pa + pb;
            }
            for (int i = 0; i < 3; i++) { if (Sep(A[i]) || Sep(B[i])) return false; }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Sep(Vector3.Cross(A[i], B[j]))) return false;
            return true;
        }

        internal float SegmentDistance(Vector3 a, Vector3 b)
        {
            Vector3 s = ClosestOnSegment(a, b, WorldBounds().center), q = s;
            for (int i = 0; i < 12; i++) { q = Closest(s); s = ClosestOnSegment(a, b, q); }
            q = Closest(s);
            return (q - s).magnitude;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void Fit() { var m = FilterMesh; if (m) { center = m.bounds.center; size = m.bounds.size; } }
        Vector3 Half => Vector3.Scale(size, AbsScale(transform)) * 0.5f;
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), BoxExtents(Half, transform.rotation) * 2f);
        internal override Vector3 Closest(Vector3 p) => ClosestOnBox(transform.TransformPoint(center), Half, transform.rotation, p);
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => CastBox(transform.TransformPoint(center), Half, transform.rotation, o, d, r, out t, out n);
        internal override bool OverlapsBox(Vector3 c, Vector3 half, Quaternion rot) => ObbOverlap(c, half, rot, transform.TransformPoint(center), Half, transform.rotation);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void Fit() { var m = FilterMesh; if (m) { var e = m.bounds.extents; center = m.bounds.center; radius = Math.Max(e.x, Math.Max(e.y, e.z)); } }
        Vector3 C => transform.TransformPoint(center);
        float R { get { var s = AbsScale(transform); return radius * Math.Max(s.x, Math.Max(s.y, s.z)); } }
        internal override Bounds WorldBounds() => new Bounds(C, Vector3.one * (2f * R));
        internal override Vector3 Closest(Vector3 p) { Vector3 c = C, v = p - c; float r = R; return v.sqrMagnitude <= r * r ? p : c + v.normalized * r; }
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) => CastSphere(C, R + r, o, d, out t, out n);
        internal override bool OverlapsBox(Vector3 c, Vector3 half, Quaternion rot) { Vector3 s = C; float r = R; return (ClosestOnBox(c, half, rot, s) - s).sqrMagnitude <= r * r; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override void Fit()
        {
            var m = FilterMesh;
            if (!m) return;
            Vector3 s = m.bounds.size;
            center = m.bounds.center;
            direction = s.y >= s.x && s.y >= s.z ? 1 : s.x >= s.z ? 0 : 2;
            height = s[direction];
            radius = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]) * 0.5f;
        }
        void Seg(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = AbsScale(transform), ax = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float hs = Math.Max(0f, height * s[direction] * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * ax * hs;
            a = c - w; b = c + w;
        }
        internal override Bounds WorldBounds()
        {
            Seg(out var a, out var b, out float r);
            var bb = new Bounds(a, Vector3.one * (2f * r));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bb;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Seg(out var a, out var b, out float r);
            Vector3 s = ClosestOnSegment(a, b, p), v = p - s;
            return v.sqrMagnitude <= r * r ? p : s + v.normalized * r;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n) { Seg(out var a, out var b, out float cr); return CastCapsule(a, b, cr + r, o, d, out t, out n); }
        internal override bool OverlapsBox(Vector3 c, Vector3 half, Quaternion rot)
        {
            Seg(out var a, out var b, out float r);
            Vector3 s = ClosestOnSegment(a, b, c), q = s;
            for (int i = 0; i < 12; i++) { q = ClosestOnBox(c, half, rot, s); s = ClosestOnSegment(a, b, q); }
            return (ClosestOnBox(c, half, rot, s) - s).sqrMagnitude <= r * r;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is only stored and changes nothing. Raycasts always test the triangles and skip
        /// back faces, and the other queries use the bounds. Unity tests a convex mesh collider by
        /// its hull.
        /// </summary>
        public bool convex { get; set; }
        internal override void Fit() { if (!sharedMesh) sharedMesh = FilterMesh; }
        internal override Bounds WorldBounds() => sharedMesh ? Renderer.Xform(transform.localToWorldMatrix, sharedMesh.bounds) : base.WorldBounds();
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            if (!sharedMesh) return false;
            var wb = WorldBounds();
            // A sphere sweep with a radius above zero hits the mesh's world bounding box grown by
            // r, not the triangles that Unity sweeps against.
            if (r > 0f) return CastBox(wb.center, wb.extents, Quaternion.identity, o, d, r, out t, out n);
            if (!CastBox(wb.center, wb.extents + Vector3.one * 1e-4f, Quaternion.identity, o, d, 0f, out _, out _) && !wb.Contains(o)) return false;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 lo = w2l.MultiplyPoint3x4(o), ld = w2l.MultiplyVector(d);
            var v = sharedMesh.RawVertices;
            float best = float.PositiveInfinity;
            Vector3 bn = Vector3.zero;
            foreach (var s in sharedMesh.RawSubmeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = v[s[i]], e1 = v[s[i + 1]] - a, e2 = v[s[i + 2]] - a, fn = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(fn, ld) >= 0f) continue;
                    Vector3 pv = Vector3.Cross(ld, e2);
                    float det = Vector3.Dot(e1, pv);
                    if (Math.Abs(det) < 1e-12f) continue;
                    Vector3 tv = lo - a;
                    float u = Vector3.Dot(tv, pv) / det;
                    if (u < 0f || u > 1f) continue;
                    Vector3 qv = Vector3.Cross(tv, e1);
                    float vv = Vector3.Dot(ld, qv) / det;
                    if (vv < 0f || u + vv > 1f) continue;
                    float tt = Vector3.Dot(e2, qv) / det;
                    if (tt >= 0f && tt < best) { best = tt; bn = fn; }
                }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            Vector4 c0 = w2l.GetColumn(0), c1 = w2l.GetColumn(1), c2 = w2l.GetColumn(2);
            n = new Vector3(c0.x * bn.x + c0.y * bn.y + c0.z * bn.z, c1.x * bn.x + c1.y * bn.y + c1.z * bn.z, c2.x * bn.x + c2.y * bn.y + c2.z * bn.z).normalized;
            return true;
        }
    }

    /// <summary>
    /// The terrain here is a flat square plane at the transform's height, 2 × halfSize wide (20000
    /// by default), not the heightmap of the terrain's data that Unity uses.
    /// </summary>
    public class TerrainCollider : Collider
    {
        internal float halfSize = 10000f;
        float Y => transform.position.y;
        internal override Bounds WorldBounds() => new Bounds(transform.position, new Vector3(halfSize * 2f, 0f, halfSize * 2f));
        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = transform.position;
            var q = new Vector3(Mathf.Clamp(p.x, c.x - halfSize, c.x + halfSize), Y, Mathf.Clamp(p.z, c.z - halfSize, c.z + halfSize));
            // A point under the plane and within its square comes back unchanged, so everything
            // below the plane counts as solid for sphere overlaps and sweep starts.
            return p.y <= Y && q.x == p.x && q.z == p.z ? p : q;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float r, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            if (d.y >= 0f || o.y < Y + r) return false;
            t = (o.y - (Y + r)) / -d.y;
            Vector3 p = o + d * t, c = transform.position;
            return Math.Abs(p.x - c.x) <= halfSize && Math.Abs(p.z - c.z) <= halfSize;
        }
    }
}
