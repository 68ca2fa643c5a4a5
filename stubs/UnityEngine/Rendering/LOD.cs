// Stand-in for Unity's LOD and LODGroup: the levels are held; bounds are recomputed from the renderers.
using System;

namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => lods.Length;
        public LOD[] GetLODs()
        {
            var a = (LOD[])lods.Clone();
            for (int i = 0; i < a.Length; i++) if (a[i].renderers != null) a[i].renderers = (Renderer[])a[i].renderers.Clone();
            return a;
        }
        public void SetLODs(LOD[] lods)
        {
            var a = (LOD[])lods.Clone();
            for (int i = 0; i < a.Length; i++) if (a[i].renderers != null) a[i].renderers = (Renderer[])a[i].renderers.Clone();
            this.lods = a;
        }
        public void RecalculateBounds()
        {
            Bounds? all = null;
            foreach (var l in lods)
                if (l.renderers != null)
                    foreach (var r in l.renderers)
                        if (r) { var b = r.bounds; if (all == null) all = b; else { var x = all.Value; x.Encapsulate(b); all = x; } }
            if (all == null) return;
            localReferencePoint = transform.InverseTransformPoint(all.Value.center);
            Vector3 s = all.Value.size;
            size = Math.Max(s.x, Math.Max(s.y, s.z));
        }
    }
}
