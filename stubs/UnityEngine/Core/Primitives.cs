// Stand-in for Unity's GameObject.CreatePrimitive: builds the built-in meshes (cube, sphere, capsule, cylinder, plane,
// quad) with a MeshFilter, a MeshRenderer with the default material, and the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static readonly Mesh[] primitiveMeshes = new Mesh[6];
        static Material defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(type);
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: var b = go.AddComponent<BoxCollider>(); b.center = Vector3.zero; b.size = Vector3.one; break;
                case PrimitiveType.Sphere: var s = go.AddComponent<SphereCollider>(); s.center = Vector3.zero; s.radius = 0.5f; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: var c = go.AddComponent<CapsuleCollider>(); c.center = Vector3.zero; c.radius = 0.5f; c.height = 2f; break;
                default: go.AddComponent<MeshCollider>().sharedMesh = PrimitiveMesh(type); break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            Mesh m = primitiveMeshes[(int)type];
            if (m) return m;
            var b = new MeshBuilder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 w = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                        Vector3 u = Vector3.Cross(n, w);
                        b.Quad(n * 0.5f + (-u - w) * 0.5f, n * 0.5f + (-u + w) * 0.5f, n * 0.5f + (u + w) * 0.5f, n * 0.5f + (u - w) * 0.5f, n);
                    }
                    break;
                // The sphere, capsule and cylinder tessellations are this stub's own: 24 segments
                // around, with 16 or 18 profile steps. Their vertex and triangle counts do not
                // match Unity's built-in meshes.
                case PrimitiveType.Sphere: b.Revolve(Arc(0f, -90f, 90f, 0.5f, 16), 24); break;
                case PrimitiveType.Capsule:
                    var prof = Arc(-0.5f, -90f, 0f, 0.5f, 8);
                    prof.AddRange(Arc(0.5f, 0f, 90f, 0.5f, 8));
                    b.Revolve(prof, 24);
                    break;
                case PrimitiveType.Cylinder:
                    b.Revolve(new List<(float, float, Vector2)> { (0.5f, -1f, new Vector2(1f, 0f)), (0.5f, 1f, new Vector2(1f, 0f)) }, 24);
                    b.Disc(1f, Vector3.up, 24);
                    b.Disc(-1f, Vector3.down, 24);
                    break;
                // Unity's built-in plane is also 10 by 10 units, but its grid shares 121 vertices.
                // Here each of the 100 cells gets four vertices of its own, 400 in all.
                case PrimitiveType.Plane:
                    for (int i = 0; i < 10; i++)
                        for (int j = 0; j < 10; j++)
                        {
                            float x0 = -5f + i, z0 = -5f + j;
                            b.Quad(new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z0 + 1f), new Vector3(x0 + 1f, 0f, z0 + 1f), new Vector3(x0 + 1f, 0f, z0), Vector3.up);
                        }
                    break;
                default:
                    b.Quad(new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), Vector3.back);
                    break;
            }
            m = b.ToMesh(type.ToString());
            DontDestroyOnLoad(m);
            return primitiveMeshes[(int)type] = m;
        }

        // profile points (radius, y, 2D normal) along an arc of a circle centred at (0, cy)
        static List<(float r, float y, Vector2 n)> Arc(float cy, float from, float to, float radius, int steps)
        {
            var l = new List<(float, float, Vector2)>();
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(from, to, i / (float)steps) * Mathf.Deg2Rad;
                var n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                l.Add((radius * n.x, cy + radius * n.y, n));
            }
            return l;
        }

        sealed class MeshBuilder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Vert(Vector3 p, Vector3 normal, Vector2 tex) { v.Add(p); n.Add(normal); uv.Add(tex); return v.Count - 1; }

            // a triangle wound so that Cross(b - a, c - a) faces along the wanted normal (Unity's clockwise front faces)
            void Tri(int a, int b, int c, Vector3 normal)
            {
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), normal) < 0f) (b, c) = (c, b);
                t.Add(a); t.Add(b); t.Add(c);
            }

            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                int i0 = Vert(a, normal, new Vector2(0f, 0f)), i1 = Vert(b, normal, new Vector2(0f, 1f));
                int i2 = Vert(c, normal, new Vector2(1f, 1f)), i3 = Vert(d, normal, new Vector2(1f, 0f));
                Tri(i0, i1, i2, normal);
                Tri(i0, i2, i3, normal);
            }

            internal void Revolve(List<(float r, float y, Vector2 n)> profile, int segments)
            {
                int start = v.Count, rows = profile.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    for (int k = 0; k < rows; k++)
                    {
                        var (r, y, pn) = profile[k];
                        Vert(new Vector3(r * ca, y, r * sa), new Vector3(pn.x * ca, pn.y, pn.x * sa).normalized, new Vector2(s / (float)segments, k / (float)(rows - 1)));
                    }
                }
                for (int s = 0; s < segments; s++)
                    for (int k = 0; k < rows - 1; k++)
                    {
                        int a = start + s * rows + k, b = a + 1, c = a + rows + 1, d = a + rows;
                        Vector3 mid = (v[a] + v[b] + v[c] + v[d]) * 0.25f;
                        Vector3 outward = mid - new Vector3(0f, mid.y, 0f) + (n[a] + n[b]) * 0.5f;
                        if (v[a] != v[d]) Tri(a, b, d, outward);
                        if (v[b] != v[c]) Tri(b, c, d, outward);
                    }
            }

            internal void Disc(float y, Vector3 normal, int segments)
            {
                int centre = Vert(new Vector3(0f, y, 0f), normal, new Vector2(0.5f, 0.5f));
                int first = v.Count;
                for (int s = 0; s <= segments; s++)
                {
                    float a = 2f * Mathf.PI * s / segments;
                    Vert(new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a)), normal, new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                }
                for (int s = 0; s < segments; s++) Tri(centre, first + s, first + s + 1, normal);
            }

            internal Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.vertices = v.ToArray();
                m.normals = n.ToArray();
                m.uv = uv.ToArray();
                m.triangles = t.ToArray();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
