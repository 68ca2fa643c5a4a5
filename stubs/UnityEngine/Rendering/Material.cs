// Stand-in for Unity's Shader, Material, MaterialPropertyBlock and MaterialGlobalIlluminationFlags: properties and keywords are stored by name; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        const string StdSurf = "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite";
        const string Particles = "_MainTex _Color _Cutoff _BumpScale _BumpMap _EmissionColor _EmissionMap _DistortionStrength _DistortionBlend _SoftParticlesNearFadeDistance _SoftParticlesFarFadeDistance _CameraNearFadeDistance _CameraFarFadeDistance _DistortionEnabled _Mode _ColorMode _FlipbookMode _LightingEnabled _EmissionEnabled _BlendOp _SrcBlend _DstBlend _ZWrite _Cull _SoftParticlesEnabled _CameraFadingEnabled _SoftParticleFadeParams _CameraFadeParams _ColorAddSubDiff _DistortionStrengthScaled";
        static readonly Dictionary<string, (string props, int queue)> builtIn = new Dictionary<string, (string, int)>
        {
            ["Standard"] = (StdSurf, 2000),
            ["Particles/Standard Unlit"] = (Particles, 3000),
            ["Particles/Standard Surface"] = (Particles + " _Glossiness _Metallic _MetallicGlossMap", 3000),
            ["Unlit/Color"] = ("_Color", 2000),
            ["Sprites/Default"] = ("_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha PixelSnap", 3000),
            ["UI/Default"] = ("_MainTex _Color _StencilComp _Stencil _StencilOp _StencilWriteMask _StencilReadMask _ColorMask _UseUIAlphaClip", 3000),
            ["Hidden/Internal-Colored"] = ("_Color _SrcBlend _DstBlend _BlendOp _ZWrite _ZTest _Cull _ZBias", 2000),
            ["Legacy Shaders/Particles/Additive"] = ("_TintColor _MainTex _InvFade", 3000),
            ["Legacy Shaders/Particles/Alpha Blended"] = ("_TintColor _MainTex _InvFade", 3000),
            ["Legacy Shaders/Particles/Additive (Soft)"] = ("_MainTex _InvFade", 3000),
        };

        internal HashSet<string> declared;
        public int renderQueue { get; private set; } = 2000;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (found.TryGetValue(name, out var s) && s) return s;
            // Any non-null name gives a shader here, cached by name, even one missing from the
            // built-in table, which then declares no properties and has queue 2000; Unity's
            // Shader.Find returns null for a shader it cannot find.
            s = new Shader { name = name };
            if (builtIn.TryGetValue(name, out var d)) { s.declared = new HashSet<string>(d.props.Split(' ')); s.renderQueue = d.queue; }
            return found[name] = s;
        }
    }

    public sealed class Material : Object
    {
        internal Dictionary<string, float> floats = new Dictionary<string, float>();
        internal Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal HashSet<string> keywords = new HashSet<string>();
        internal Dictionary<string, string> tags = new Dictionary<string, string>();
        internal Renderer instanceOf;
        int queue = -1;

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }

        public Material(Shader shader) { name = ""; this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            tags = new Dictionary<string, string>(source.tags);
            queue = source.queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing;
        }

        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset
        {
            get { var st = ST; return new Vector2(st.z, st.w); }
            set { var st = ST; SetVector("_MainTex_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        }
        Vector4 ST => vectors.TryGetValue("_MainTex_ST", out var v) ? v : new Vector4(1f, 1f, 0f, 0f);

        public bool HasProperty(string name) =>
            (shader && shader.declared != null && shader.declared.Contains(name)) || floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name);

        public void SetColor(string name, Color value) => vectors[name] = value;
        /// <summary>
        /// An unset colour that the shader declares reads as white here, whatever the shader's own
        /// default; Unity returns the declared default, such as black for the Standard shader's
        /// _EmissionColor.
        /// </summary>
        public Color GetColor(string name) => vectors.TryGetValue(name, out var v) ? (Color)v : HasProperty(name) ? Color.white : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// An unset float reads as 0 here even when the shader declares it; Unity returns the
        /// shader's default, such as 0.5 for the Standard shader's _Glossiness.
        /// </summary>
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, float> floats = new Dictionary<string, float>();
        internal Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void Clear() { floats.Clear(); vectors.Clear(); textures.Clear(); }
        public void SetColor(string name, Color value) => vectors[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;

        internal void CopyTo(MaterialPropertyBlock o)
        {
            o.floats = new Dictionary<string, float>(floats);
            o.vectors = new Dictionary<string, Vector4>(vectors);
            o.textures = new Dictionary<string, Texture>(textures);
        }
    }
}
