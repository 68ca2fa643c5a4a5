// Stand-in for Unity's Mesh and BoneWeight: holds real vertex/index data; normals and bounds are really recalculated.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] v = new Vector3[0], n = new Vector3[0];
        Color[] col = new Color[0];
        Vector4[][] uvs = new Vector4[8][];
        int[][] sub = { new int[0] };
        BoneWeight[] bw = new BoneWeight[0];
        Matrix4x4[] bp = new Matrix4x4[0];
        Bounds b;
        bool readable = true;
        internal List<BlendShape> shapes = new List<BlendShape>();
        internal sealed class BlendShape { public string name; public List<(float w, Vector3[] dv, Vector3[] dn)> frames = new List<(float, Vector3[], Vector3[])>(); }

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => readable;
        public int vertexCount => v.Length;
        public Bounds bounds { get => b; set => b = value; }
        public int blendShapeCount => shapes.Count;

        T[] Read<T>(T[] a, string what)
        {
            if (readable) return a == null ? new T[0] : (T[])a.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }
        bool Fits(int len, string what)
        {
            if (len == 0 || len == v.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] vertices
        {
            get => Read(v, "vertices");
            set
            {
                var a = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                if (a.Length != v.Length)
                {
                    if (n.Length > 0) Array.Resize(ref n, a.Length);
                    if (col.Length > 0) Array.Resize(ref col, a.Length);
                    if (bw.Length > 0) Array.Resize(ref bw, a.Length);
                    for (int i = 0; i < uvs.Length; i++) if (uvs[i] != null) Array.Resize(ref uvs[i], a.Length);
                }
                v = a;
            }
        }
        public Vector3[] normals { get => Read(n, "normals"); set { var a = value ?? new Vector3[0]; if (Fits(a.Length, "normals")) n = (Vector3[])a.Clone(); } }
        public Color[] colors { get => Read(col, "colors"); set { var a = value ?? new Color[0]; if (Fits(a.Length, "colors")) col = (Color[])a.Clone(); } }
        public Color32[] colors32
        {
            get => Array.ConvertAll(Read(col, "colors"), c => (Color32)c);
            set { var a = value ?? new Color32[0]; if (Fits(a.Length, "colors32")) col = Array.ConvertAll(a, c => (Color)c); }
        }
        public Vector2[] uv { get => Array.ConvertAll(Read(uvs[0], "uv"), x => new Vector2(x.x, x.y)); set => SetUV(0, value == null ? null : Array.ConvertAll(value, x => new Vector4(x.x, x.y, 0f, 0f))); }
        public BoneWeight[] boneWeights { get => Read(bw, "boneWeights"); set { var a = value ?? new BoneWeight[0]; if (Fits(a.Length, "boneWeights")) bw = (BoneWeight[])a.Clone(); } }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bp.Clone(); set => bp = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        void SetUV(int ch, Vector4[] a)
        {
            if (a == null || a.Length == 0) { uvs[ch] = null; return; }
            if (Fits(a.Length, "uv")) uvs[ch] = a;
        }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.ConvertAll(x => new Vector4(x.x, x.y, 0f, 0f)).ToArray());
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public int subMeshCount
        {
            get => sub.Length;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative"); return; }
                var s = new int[value][];
                for (int i = 0; i < value; i++) s[i] = i < sub.Length ? sub[i] : new int[0];
                sub = s;
            }
        }

        public int[] triangles
        {
            get
            {
                if (!readable) return Read(new int[0], "triangles");
                var all = new List<int>();
                foreach (var s in sub) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var a = value ?? new int[0];
                if (!Valid(a)) return;
                sub = new[] { (int[])a.Clone() };
                RecalculateBounds();
            }
        }

        bool Valid(int[] a)
        {
            if (a.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in a)
                if (i < 0 || i >= v.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + a.Length + ", VertexCount: " + v.Length);
                    return false;
                }
            return true;
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= sub.Length) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return Read(sub[submesh], "triangles");
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= sub.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            var a = new int[triangles.Length];
            for (int i = 0; i < a.Length; i++) a[i] = triangles[i] + baseVertex;
            if (!Valid(a)) return;
            var s = (int[][])sub.Clone();
            s[submesh] = a;
            sub = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        /// <summary>
        /// keepVertexLayout is ignored because this stub keeps no vertex attribute formats; every
        /// call resets the data in the same way, while Unity uses the flag only to keep or drop the
        /// vertex layout.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            v = new Vector3[0]; n = new Vector3[0]; col = new Color[0]; uvs = new Vector4[8][];
            sub = new[] { new int[0] }; bw = new BoneWeight[0]; shapes = new List<BlendShape>();
            b = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (v.Length == 0) { b = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = v[0], hi = v[0];
            foreach (var p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            b = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var acc = new Vector3[v.Length];
            foreach (var s in sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(v[s[i + 1]] - v[s[i]], v[s[i + 2]] - v[s[i]]);
                    acc[s[i]] += f; acc[s[i + 1]] += f; acc[s[i + 2]] += f;
                }
            for (int i = 0; i < acc.Length; i++) acc[i] = acc[i].normalized;
            n = acc;
        }

        /// <summary>
        /// Empty body; in Unity this only hints to the graphics driver that the mesh buffers change
        /// often, so no mesh data here would differ.
        /// </summary>
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != v.Length) { Debug.LogError("Mesh.AddBlendShapeFrame: deltaVertices must have the same size as the Mesh.vertices array."); return; }
            var list = new List<BlendShape>(shapes);
            int at = list.FindIndex(x => x.name == shapeName);
            var s = new BlendShape { name = shapeName };
            if (at < 0) list.Add(s);
            else
            {
                var old = list[at].frames;
                if (old.Count > 0 && frameWeight <= old[old.Count - 1].w) { Debug.LogError("Mesh.AddBlendShapeFrame: frame weight must be greater than the previous frame's."); return; }
                s.frames.AddRange(old);
                list[at] = s;
            }
            s.frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), deltaNormals == null ? null : (Vector3[])deltaNormals.Clone()));
            shapes = list;
        }
        public void ClearBlendShapes() => shapes = new List<BlendShape>();

        internal Vector3[] RawVertices => v;
        internal Vector3[] RawNormals => n;
        internal BoneWeight[] RawBoneWeights => bw;
        internal Matrix4x4[] RawBindposes => bp;
        internal int[][] RawSubmeshes => sub;

        internal void Baked(Mesh src, Vector3[] verts, Vector3[] norms)
        {
            v = verts; n = norms; col = src.col; uvs = (Vector4[][])src.uvs.Clone(); sub = src.sub; indexFormat = src.indexFormat;
            bw = new BoneWeight[0]; bp = new Matrix4x4[0]; shapes = new List<BlendShape>();
            RecalculateBounds();
        }
    }
}
