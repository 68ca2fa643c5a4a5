using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// The shared meshes of the effects, one unit across and centred on the origin: particle
    /// shapes for NrP.Mesh and bodies for NrK.MeshObj. Each is built once on first use and then
    /// shared, so a caller must never edit one; flat shapes lie in XZ facing +Y unless said
    /// otherwise.
    /// </summary>
    public static class NrMesh
    {
        // --- forwarded ----------------------------------------------------------------------

        /// <summary>The three lumpy smoke/fire blobs of the stylized look.</summary>
        public static Mesh[] Blobs => TabsLook.Blobs;

        /// <summary>The three low-poly rock chips of the stylized look.</summary>
        public static Mesh[] Rocks => TabsLook.Rocks;

        /// <summary>One of the blobs by number: 1, 2 and 3 are the three blobs, and other numbers wrap round
        /// (4 is blob 1 again, 0 is blob 3).</summary>
        public static Mesh Blob(int seed)
        {
            var b = Blobs;
            return b[((seed - 1) % b.Length + b.Length) % b.Length];
        }

        /// <summary>A lumpy rock, cached per seed; the same mesh as MdMesh.Rock.</summary>
        public static Mesh Rock(int seed) => MdMesh.Rock(seed);

        // --- built here ---------------------------------------------------------------------

        static Mesh sphere, ball, band, bandThin, ring, crescent, cube, shard, spiral;

        /// <summary>UV sphere with outward normals, for textured shells (swirls, erosion noise).</summary>
        public static Mesh Sphere => sphere ? sphere : (sphere = Keep(FxMesh.Sphere(false, 32, 20), "sphere"));

        /// <summary>Smooth icosphere: no seam and no pole, so a hull pushed along its normals stays closed.</summary>
        public static Mesh Ball => ball ? ball : (ball = MakeBall());

        /// <summary>Flat annulus 0.72 to 1 of the diameter: a ground shock band that widens with X and Z.</summary>
        public static Mesh Band => band ? band : (band = MakeAnnulus("band", 0.36f));

        /// <summary>Flat annulus 0.92 to 1 of the diameter: a thin shock ring or seal ring.</summary>
        public static Mesh BandThin => bandThin ? bandThin : (bandThin = MakeAnnulus("band_thin", 0.46f));

        /// <summary>Torus round the Y axis, with a round tube, so it still reads when seen edge on.</summary>
        public static Mesh Ring => ring ? ring : (ring = MakeRing());

        /// <summary>Half-moon blade: an arc over the +Z half, tapering to a point at both ends.</summary>
        public static Mesh Crescent => crescent ? crescent : (crescent = MakeCrescent());

        /// <summary>Unit cube with flat faces.</summary>
        public static Mesh Cube => cube ? cube : (cube = MakeCube());

        /// <summary>Faceted crystal splinter pointing along +Y: a long point up, a short one down.</summary>
        public static Mesh Shard => shard ? shard : (shard = MakeShard());

        /// <summary>Two-armed flat swirl in XY facing -Z, so a spin about Z (Roll, SpinZ) turns it like a vortex.</summary>
        public static Mesh Spiral => spiral ? spiral : (spiral = MakeSpiral());

        /// <summary>
        /// One unit normal per vertex, averaged over every triangle that touches the vertex's position.
        /// Vertices split at a seam or a hard edge share a position, so they get the same normal, and a
        /// shell pushed out along these normals does not tear open there.
        /// </summary>
        public static Vector3[] SmoothNormals(Mesh m)
        {
            var v = m.vertices;
            // Positions are matched exactly. Adding 0 turns -0 into +0, which would otherwise hash
            // apart from a +0 on the other side of a seam.
            var groups = new Dictionary<(float, float, float), int>();
            var group = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var key = (v[i].x + 0f, v[i].y + 0f, v[i].z + 0f);
                if (!groups.TryGetValue(key, out int g)) groups[key] = g = groups.Count;
                group[i] = g;
            }

            // Each triangle adds its unit face normal to each of its corners, weighted by the angle it
            // makes there. Angle weights do not depend on how a face is cut into triangles: a cube
            // corner gets its three faces at 90° each and so points along the diagonal. Every
            // submesh counts; indices outside the vertex array are skipped.
            var sum = new Vector3[groups.Count];
            for (int s = 0; s < m.subMeshCount; s++)
            {
                var t = m.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= v.Length || b >= v.Length || c >= v.Length) continue;
                    var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                    float len = Mathf.Sqrt(f.sqrMagnitude);
                    // A zero-area triangle has no direction to give.
                    if (len < 1e-20f) continue;
                    f /= len;
                    sum[group[a]] += f * Corner(v[a], v[b], v[c]);
                    sum[group[b]] += f * Corner(v[b], v[c], v[a]);
                    sum[group[c]] += f * Corner(v[c], v[a], v[b]);
                }
            }

            // A position no triangle touches (or whose faces cancel out) falls back to the mesh's own
            // normal, then to the direction out from the bounds centre, then to up.
            var own = m.normals;
            var centre = m.bounds.center;
            var n = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var d = sum[group[i]];
                if (d.sqrMagnitude < 1e-30f && own != null && own.Length == v.Length) d = own[i];
                if (d.sqrMagnitude < 1e-30f) d = v[i] - centre;
                float len = Mathf.Sqrt(d.sqrMagnitude);
                n[i] = len > 1e-15f ? d / len : Vector3.up;
            }
            return n;
        }

        /// <summary>The angle in radians at corner p of the triangle p, q, r.</summary>
        static float Corner(Vector3 p, Vector3 q, Vector3 r)
        {
            Vector3 a = q - p, b = r - p;
            float d = Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-30f ? 0f : Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b) / d, -1f, 1f));
        }

        // --- builders -----------------------------------------------------------------------

        static Mesh MakeBall()
        {
            var b = new Geo();
            MdMesh.Ico(2, out var dirs, out var tri);
            foreach (var d in dirs)
            {
                // Spherical UVs: longitude across, latitude up. Only flat colours are drawn on it,
                // so the seam where U wraps does not show.
                var uv = new Vector2(0.5f + Mathf.Atan2(d.z, d.x) / (2f * Mathf.PI), 0.5f + Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) / Mathf.PI);
                b.Add(d * 0.5f, d, uv);
            }
            for (int i = 0; i < tri.Count; i += 3) b.Tri(tri[i], tri[i + 1], tri[i + 2]);
            return b.Make("ball");
        }

        static Mesh MakeAnnulus(string name, float inner)
        {
            var b = new Geo();
            const int seg = 64;
            for (int i = 0; i < seg; i++)
            {
                float a = 2f * Mathf.PI * i / seg;
                var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Planar UVs as on FxMesh.Disc: the outer edge touches the texture's edges.
                b.Add(d * inner, Vector3.up, new Vector2(0.5f + d.x * inner, 0.5f + d.z * inner));
                b.Add(d * 0.5f, Vector3.up, new Vector2(0.5f + d.x * 0.5f, 0.5f + d.z * 0.5f));
            }
            for (int i = 0; i < seg; i++)
            {
                // Vertex 2i is the inner edge at step i and 2i+1 the outer; the last step wraps to 0.
                int j = (i + 1) % seg;
                b.Tri(2 * i, 2 * j + 1, 2 * i + 1);
                b.Tri(2 * i, 2 * j, 2 * j + 1);
            }
            return b.Make(name);
        }

        static Mesh MakeRing()
        {
            var b = new Geo();
            // Tube centre 0.45 out, tube radius 0.05, so the outside edge is at 0.5 like the bands.
            const int seg = 48, sides = 8;
            const float major = 0.45f, minor = 0.05f;
            // One extra column and row repeat the first, so U and V run to 1 without wrapping.
            for (int i = 0; i <= seg; i++)
            {
                float a = 2f * Mathf.PI * i / seg;
                var out1 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int j = 0; j <= sides; j++)
                {
                    float c = 2f * Mathf.PI * j / sides;
                    var n = out1 * Mathf.Cos(c) + Vector3.up * Mathf.Sin(c);
                    b.Add(out1 * major + n * minor, n, new Vector2(i / (float)seg, j / (float)sides));
                }
            }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < sides; j++)
                {
                    int p = i * (sides + 1) + j, q = p + sides + 1;
                    b.Tri(p, q, q + 1);
                    b.Tri(p, q + 1, p + 1);
                }
            return b.Make("ring");
        }

        static Mesh MakeCrescent()
        {
            var b = new Geo();
            // Half a circle (-90° to +90° about +Z), the outer edge at radius 0.5; the blade is 0.18
            // wide at the middle and narrows to nothing at both tips.
            const int seg = 32;
            for (int i = 0; i <= seg; i++)
            {
                float u = i / (float)seg;
                float th = (u - 0.5f) * Mathf.PI;
                var d = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                // sin(π) comes out a hair below zero in floats, and a negative number to the power 0.8
                // is NaN, so it is clamped first.
                float w = 0.18f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u)), 0.8f);
                b.Add(d * (0.5f - w), Vector3.up, new Vector2(u, 0f));
                b.Add(d * 0.5f, Vector3.up, new Vector2(u, 1f));
            }
            // At the tips the inner and outer vertex meet, and the zero-area triangle there is dropped.
            for (int i = 0; i < seg; i++)
            {
                int p = 2 * i, q = 2 * (i + 1);
                b.Tri(p, q + 1, p + 1);
                b.Tri(p, q, q + 1);
            }
            return b.Make("crescent");
        }

        static Mesh MakeCube()
        {
            var b = new Geo();
            // Each face has its own four vertices, so the edges stay hard.
            var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in axes)
            {
                // Two directions across the face, both at right angles to its normal.
                var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                var w = Vector3.Cross(n, u);
                b.Face(new[] { (n - u - w) * 0.5f, (n + u - w) * 0.5f, (n + u + w) * 0.5f, (n - u + w) * 0.5f },
                       new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            }
            return b.Make("cube");
        }

        static Mesh MakeShard()
        {
            var b = new Geo();
            // A fixed seed keeps the splinter the same in every session. The five waist corners are
            // jittered in radius and angle so it reads as broken, not turned.
            var rnd = new System.Random(7321);
            float R(float a, float c) => a + (float)rnd.NextDouble() * (c - a);
            const int sides = 5;
            var tip = new Vector3(0f, 0.5f, 0f);
            var butt = new Vector3(R(-0.03f, 0.03f), -0.5f, R(-0.03f, 0.03f));
            var waist = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (i + R(-0.2f, 0.2f)) * 2f * Mathf.PI / sides;
                float r = R(0.12f, 0.17f);
                waist[i] = new Vector3(Mathf.Cos(a) * r, R(-0.2f, -0.1f), Mathf.Sin(a) * r);
            }
            var uvs = new[] { new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f) };
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                b.Face(new[] { tip, waist[i], waist[j] }, uvs);
                b.Face(new[] { butt, waist[j], waist[i] }, uvs);
            }
            return b.Make("shard");
        }

        static Mesh MakeSpiral()
        {
            var b = new Geo();
            // Each arm winds 1.25 turns out from radius 0.05 to 0.5. The two arms are half a turn
            // apart, which leaves 0.18 between neighbouring windings, more than the widest ribbon
            // (2 × 0.075), so the arms never overlap.
            const int seg = 40;
            const float turns = 1.25f, r0 = 0.05f, r1 = 0.5f, half = 0.075f;
            for (int arm = 0; arm < 2; arm++)
            {
                int first = b.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float u = i / (float)seg;
                    float a = arm * Mathf.PI + u * turns * 2f * Mathf.PI;
                    var d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    float r = Mathf.Lerp(r0, r1, u), w = half * Mathf.Sin(Mathf.PI * u);
                    b.Add(d * (r - w), Vector3.back, new Vector2(u, 0f));
                    b.Add(d * (r + w), Vector3.back, new Vector2(u, 1f));
                }
                for (int i = 0; i < seg; i++)
                {
                    int p = first + 2 * i, q = p + 2;
                    b.Tri(p, q + 1, p + 1);
                    b.Tri(p, q, q + 1);
                }
            }
            return b.Make("spiral");
        }

        static Mesh Keep(Mesh m, string name)
        {
            m.name = "JJK_nrmesh_" + name;
            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        /// <summary>Vertex, normal, UV and triangle lists for one mesh. Every triangle is wound to face the
        /// way its vertices' normals point, so culling shows the intended side.</summary>
        sealed class Geo
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            public int Count => v.Count;

            public int Add(Vector3 p, Vector3 normal, Vector2 u)
            {
                v.Add(p); n.Add(normal); uv.Add(u);
                return v.Count - 1;
            }

            public void Tri(int a, int b, int c)
            {
                var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                // A zero-area triangle draws nothing, so it is left out.
                if (f.sqrMagnitude < 1e-12f) return;
                // Unity takes a clockwise triangle as its front, which is the side the cross product
                // above points to; when that is against the normals, two corners swap.
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) (b, c) = (c, b);
                t.Add(a); t.Add(b); t.Add(c);
            }

            /// <summary>A flat convex polygon with its own vertices and one normal, facing away from the
            /// origin (the shapes here are all built round it).</summary>
            public void Face(Vector3[] corners, Vector2[] uvs)
            {
                var f = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]).normalized;
                var mid = Vector3.zero;
                foreach (var c in corners) mid += c;
                if (Vector3.Dot(f, mid) < 0f) f = -f;
                int first = v.Count;
                for (int i = 0; i < corners.Length; i++) Add(corners[i], f, uvs[i]);
                for (int i = 1; i + 1 < corners.Length; i++) Tri(first, first + i, first + i + 1);
            }

            public Mesh Make(string name)
            {
                var m = new Mesh { name = "JJK_nrmesh_" + name };
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(m);
                return m;
            }
        }
    }
}
