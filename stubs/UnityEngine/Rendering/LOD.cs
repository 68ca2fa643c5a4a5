// Stand-in for Unity's LOD and LODGroup: the levels are held.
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

    /// <summary>
    /// Unlike Unity's, this group never switches its renderers on or off as the view changes.
    /// </summary>
    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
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
    }
}
