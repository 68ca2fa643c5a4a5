// Stand-in for Unity's Light (+LightType, LightShadows, LightRenderMode) and RenderSettings: values are held; nothing is lit.
namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        static Light sunSet;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static bool fog { get; set; }
        public static Light sun
        {
            get
            {
                if (sunSet) return sunSet;
                Light best = null;
                foreach (var l in Object.FindObjectsOfType<Light>())
                    if (l.isActiveAndEnabled && l.type == LightType.Directional && (!best || l.intensity > best.intensity)) best = l;
                return best;
            }
            set => sunSet = value;
        }
    }
}
