// Stand-in for Unity's Renderer family (Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer, LineRenderer, TrailRenderer) and their enums: values are held, bounds and BakeMesh are computed, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone4 = 4 }
    public enum MotionVectorGenerationMode { Object = 1, ForceNoMotion = 2 }
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Stretch = 0 }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;
        Bounds? localOverride;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        /// <summary>
        /// Only the renderer's own flags and the object's active state are checked here; Unity's
        /// isVisible is true only while some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { var a = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1]; a[0] = value; mats = a; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }

        Material Own(Material m)
        {
            if (!m || m.instanceOf == this) return m;
            return new Material(m) { name = m.name.EndsWith(" (Instance)") ? m.name : m.name + " (Instance)", instanceOf = this };
        }
        public Material material
        {
            get { var m = sharedMaterial; var o = Own(m); if (!ReferenceEquals(o, m)) sharedMaterial = o; return o; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { var a = (Material[])mats.Clone(); for (int i = 0; i < a.Length; i++) a[i] = Own(a[i]); mats = a; return (Material[])a.Clone(); }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            properties.CopyTo(block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) block.CopyTo(dest); else dest.Clear();
        }

        internal virtual Bounds MeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;
        public Bounds localBounds { get => localOverride ?? MeshBounds(); set => localOverride = value; }
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => Xform(BoundsSpace.localToWorldMatrix, localBounds);

        internal static Bounds Xform(Matrix4x4 m, Bounds b)
        {
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            Vector3 ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(m.MultiplyPoint3x4(b.center), ext * 2f);
        }
        internal static Bounds Around(IList<Vector3> pts, float pad)
        {
            if (pts.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts) b.Encapsulate(p);
            b.Expand(pad * 2f);
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            var f = GetComponent<MeshFilter>();
            return f && f.sharedMesh ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArr = new Transform[0];
        float[] weights = new float[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public Transform[] bones { get => (Transform[])boneArr.Clone(); set => boneArr = value == null ? new Transform[0] : (Transform[])value.Clone(); }

        internal override Bounds MeshBounds() => sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        internal override Transform BoundsSpace => rootBone ? rootBone : transform;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (!sharedMesh || index < 0 || index >= sharedMesh.blendShapeCount) { Debug.LogError("SkinnedMeshRenderer.SetBlendShapeWeight: index " + index + " is out of bounds."); return; }
            var w = (float[])weights.Clone();
            if (w.Length < sharedMesh.blendShapeCount) Array.Resize(ref w, sharedMesh.blendShapeCount);
            w[index] = value;
            weights = w;
        }

        public void BakeMesh(Mesh mesh)
        {
            var src = sharedMesh;
            if (!src) return;
            Vector3[] v = (Vector3[])src.RawVertices.Clone(), n = src.RawNormals.Length == v.Length ? (Vector3[])src.RawNormals.Clone() : null;
            for (int s = 0; s < src.shapes.Count && s < weights.Length; s++)
            {
                float w = weights[s];
                var fr = src.shapes[s].frames;
                if (w == 0f || fr.Count == 0) continue;
                int k = 0;
                while (k < fr.Count - 1 && fr[k].w < w) k++;
                float w0 = k == 0 ? 0f : fr[k - 1].w, t = fr[k].w - w0 != 0f ? (w - w0) / (fr[k].w - w0) : 1f;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 prevD = k == 0 ? Vector3.zero : fr[k - 1].dv[i];
                    v[i] += prevD + (fr[k].dv[i] - prevD) * t;
                    if (n != null && fr[k].dn != null)
                    {
                        Vector3 prevN = k == 0 || fr[k - 1].dn == null ? Vector3.zero : fr[k - 1].dn[i];
                        n[i] += prevN + (fr[k].dn[i] - prevN) * t;
                    }
                }
            }
            var bw = src.RawBoneWeights; var bp = src.RawBindposes;
            bool skinned = bw.Length == v.Length && v.Length > 0 && boneArr.Length > 0;
            Matrix4x4[] skin = null;
            if (skinned)
            {
                skin = new Matrix4x4[boneArr.Length];
                for (int i = 0; i < boneArr.Length; i++)
                    skin[i] = boneArr[i] ? boneArr[i].localToWorldMatrix * (i < bp.Length ? bp[i] : Matrix4x4.identity) : transform.localToWorldMatrix;
            }
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse, self = transform.localToWorldMatrix;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = Vector3.zero, q = Vector3.zero;
                if (skinned)
                {
                    var b = bw[i];
                    void Add(int bi, float w)
                    {
                        if (w == 0f || bi < 0 || bi >= skin.Length) return;
                        p += skin[bi].MultiplyPoint3x4(v[i]) * w;
                        if (n != null) q += skin[bi].MultiplyVector(n[i]) * w;
                    }
                    Add(b.boneIndex0, b.weight0); Add(b.boneIndex1, b.weight1); Add(b.boneIndex2, b.weight2); Add(b.boneIndex3, b.weight3);
                }
                else { p = self.MultiplyPoint3x4(v[i]); if (n != null) q = self.MultiplyVector(n[i]); }
                v[i] = toLocal.MultiplyPoint3x4(p);
                if (n != null) n[i] = toLocal.MultiplyVector(q).normalized;
            }
            mesh.Baked(src, v, n ?? new Vector3[0]);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] pos = new Vector3[0];
        Gradient grad = new Gradient();
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get => grad.Evaluate(0f); set => grad = Ends(value, endColor); }
        public Color endColor { get => grad.Evaluate(1f); set => grad = Ends(startColor, value); }
        public int positionCount { get => pos.Length; set { var a = (Vector3[])pos.Clone(); Array.Resize(ref a, Math.Max(0, value)); pos = a; } }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= pos.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            var a = (Vector3[])pos.Clone(); a[index] = position; pos = a;
        }
        internal override Bounds WorldBounds()
        {
            var w = new List<Vector3>();
            foreach (var p in pos) w.Add(useWorldSpace ? p : transform.TransformPoint(p));
            return Around(w, widthMultiplier * 0.5f);
        }

        internal static Gradient Ends(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }
        internal static Gradient Copy(Gradient g)
        {
            if (g == null) return new Gradient();
            var c = new Gradient { mode = g.mode };
            c.SetKeys(g.colorKeys, g.alphaKeys);
            return c;
        }
        internal static AnimationCurve Copy(AnimationCurve a) =>
            a == null ? AnimationCurve.Constant(0f, 1f, 1f) : new AnimationCurve(a.keys) { preWrapMode = a.preWrapMode, postWrapMode = a.postWrapMode };
    }

    public sealed class TrailRenderer : Renderer
    {
        Vector3[] pos = new Vector3[0];
        Gradient grad = new Gradient();
        AnimationCurve width = AnimationCurve.Constant(0f, 1f, 1f);
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get => LineRenderer.Copy(width); set => width = LineRenderer.Copy(value); }
        public Gradient colorGradient { get => LineRenderer.Copy(grad); set => grad = LineRenderer.Copy(value); }
        public Color startColor { get => grad.Evaluate(0f); set => grad = LineRenderer.Ends(value, endColor); }
        public Color endColor { get => grad.Evaluate(1f); set => grad = LineRenderer.Ends(startColor, value); }
        public void Clear() => pos = new Vector3[0];
        /// <summary>
        /// Nothing ever adds points as the object moves, so after Clear or from the start the
        /// bounds stay a zero box at the origin; Unity's trail records positions over time and
        /// bounds them.
        /// </summary>
        internal override Bounds WorldBounds() => Around(pos, widthMultiplier * 0.5f);
    }
}
