// Stand-in for Unity's UnityEngine.Rendering enums (numbered as in Unity).
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    /// <summary>
    /// Unity defines more blend modes than these.
    /// </summary>
    public enum BlendMode { Zero = 0, One = 1, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Equal = 3, LessEqual = 4, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum StencilOp { Keep = 0, Replace = 2 }
}
