/*
 * Builds procedural visual effects in Unity: parameter-keyed cached materials, a camera lookup,
 * generated meshes, and small MonoBehaviours that animate an effect object every frame. A typical
 * effect takes a material from FxMat and a mesh from FxMesh, joins them through MeshObj, then
 * attaches motion components through their On or Add helpers. Those components advance their own
 * timers until an FxLife, if present, destroys the object. Cached materials and the shared meshes
 * are marked DontDestroyOnLoad so they outlive scene loads. Components with `unscaled` set keep
 * animating while Time.timeScale is zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    // ============================ Flicker =============================
    public class LightFlicker : MonoBehaviour
    {
        /// <summary>
        /// The base intensity is captured once in Start, and the random seed gives each instance
        /// its own row of Perlin noise so that several lights don't flicker in step.
        /// </summary>
        private Light l; private float baseI, seed;
        private void Start() { l = GetComponent<Light>(); if (l) baseI = l.intensity; seed = UnityEngine.Random.value * 100f; }
        /// <summary>
        /// PerlinNoise returns roughly 0..1, so intensity swings between about 0.72 and 1.22 times
        /// the base, and the factor 9 sets how fast it changes; a base of 2 gives roughly 1.44 to
        /// 2.44.
        /// </summary>
        private void Update() { if (l) l.intensity = baseI * (0.72f + 0.5f * Mathf.PerlinNoise(seed, Time.time * 9f)); }
    }
    // ============================ Materials ===========================
    public static class FxMat
    {
        /// <summary>
        /// Each shader property runs Shader.Find on first use and keeps the result; Find returns
        /// null for an unknown name, and Unity's bool check then tries the lookup again on the next
        /// access.
        /// </summary>
        public static Shader PSU       => psu        ? psu        : psu        = Shader.Find("Particles/Standard Unlit");
        public static Shader LegacyAdd => legacyAdd  ? legacyAdd  : legacyAdd  = Shader.Find("Legacy Shaders/Particles/Additive");
        public static Shader LegacyAddSoft => legacyAddSoft ? legacyAddSoft : legacyAddSoft = Shader.Find("Legacy Shaders/Particles/Additive (Soft)");
        public static Shader LegacyAlpha => legacyAlpha ? legacyAlpha : legacyAlpha = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        public static Shader Sprites   => sprites    ? sprites    : sprites    = Shader.Find("Sprites/Default");
        public static Shader UnlitColor => unlitColor? unlitColor : unlitColor = Shader.Find("Unlit/Color");
        public static Shader Standard  => standard   ? standard   : standard   = Shader.Find("Standard");

        static Shader psu, legacyAdd, legacyAddSoft, legacyAlpha, sprites, unlitColor, standard;
        /// <summary>
        /// One dictionary serves every builder below; each builder other than Get prefixes its key
        /// ("soft|", "unlit|", "lit|", "emis|", "utex|") so that different kinds of material are
        /// stored apart.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        /// <summary>
        /// Removes the dictionary entries without destroying the materials, so later calls build
        /// fresh ones while earlier references stay usable.
        /// </summary>
        public static void Reset() { cache.Clear(); }

        /// Cached Standard Unlit material for VFX.
        public static Material Get(string tex, Blend blend, Color? tint = null, bool twoSided = true, int queueOffset = 0, bool flipbookBlend = false)
        {
            // A null tint falls back to white, which leaves the texture colours unchanged.
            Color c = tint ?? Color.white;
            // Channels are formatted to three decimals, so tints that differ by less than 0.001
            // share one material; for example, r = 0.5004 and r = 0.5 both become "0.5".
            string key = tex + "|" + blend + "|" + c.r.ToString("0.###") + "," + c.g.ToString("0.###") + "," + c.b.ToString("0.###") + "," + c.a.ToString("0.###")
                       + "|" + twoSided + "|" + queueOffset + "|" + flipbookBlend;
            // The extra Unity truth test rebuilds the entry if the cached material has been
            // destroyed since it was stored.
            if (cache.TryGetValue(key, out var cached) && cached) return cached;

            var m = new Material(PSU) { name = "JJK_fx_" + tex + "_" + blend };
            if (!string.IsNullOrEmpty(tex))
            {
                // Names containing these substrings are treated as tiling textures and get Repeat
                // wrapping; all others clamp, so the texture edges don't bleed across the quad.
                bool streak = tex.Contains("tunnel_streaks") || tex.Contains("starfield") || tex.Contains("_tile") || tex.Contains("ribbon");
                // Paths under model/ or icons/ are used as given, and any other name is looked up
                // under tex/, so "spark" becomes "tex/spark".
                m.mainTexture = JAssets.Tex(tex.StartsWith("model/") || tex.StartsWith("icons/") ? tex : "tex/" + tex,
                    true, streak ? TextureWrapMode.Repeat : TextureWrapMode.Clamp, false);
            }
            // Setup runs before the colour is set because it rewrites keywords, blend factors and
            // the queue, not _Color.
            Setup(m, blend, twoSided, queueOffset);
            m.SetColor("_Color", c);
            // This keyword makes the particle shader use a second UV set, which it needs to blend
            // between flipbook frames.
            if (flipbookBlend) m.EnableKeyword("_REQUIRE_UV2");
            UnityEngine.Object.DontDestroyOnLoad(m);
            // Textured materials above queue offset -100, except crater_ textures, are passed
            // through TabsLook.Sprite, and whatever it returns is what gets cached and handed
            // back.
            if (!string.IsNullOrEmpty(tex) && queueOffset > -100 && !tex.StartsWith("crater_")) m = TabsLook.Sprite(m);
            cache[key] = m;
            return m;
        }

        /// Configures blend mode (and render queue / cull) on a Standard unlit material.
        public static void Setup(Material m, Blend blend, bool twoSided = true, int queueOffset = 0)
        {
            // All four alpha keywords are cleared first, so a material that passes through Setup
            // again keeps no keyword from its earlier mode.
            m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON"); m.DisableKeyword("_ALPHAMODULATE_ON");
            m.SetFloat("_BlendOp", 0); // Add
            switch (blend)
            {
                // Additive uses SrcAlpha/One: colour is scaled by alpha and added to what is
                // behind it, so black texels add nothing. ZWrite is off and the material draws in
                // the Transparent queue (3000).
                case Blend.Additive:
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetFloat("_Mode", 4); // Additive
                    m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    m.SetFloat("_DstBlend", (float)BlendMode.One);
                    m.SetFloat("_ZWrite", 0);
                    m.EnableKeyword("_ALPHABLEND_ON");
                    // The offset orders effects within the queue; for example, an offset of 5
                    // gives 3005, which draws after plain 3000 effects.
                    m.renderQueue = 3000 + queueOffset;
                    break;
                case Blend.Alpha:
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetFloat("_Mode", 2); // Fade
                    m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                    m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    m.SetFloat("_ZWrite", 0);
                    m.EnableKeyword("_ALPHABLEND_ON");
                    m.renderQueue = 3000 + queueOffset;
                    break;
                // Premultiply expects colour already multiplied by alpha, so the source factor is
                // One and only the destination is attenuated.
                case Blend.Premultiply:
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetFloat("_Mode", 3); // Transparent
                    m.SetFloat("_SrcBlend", (float)BlendMode.One);
                    m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                    m.SetFloat("_ZWrite", 0);
                    m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                    m.renderQueue = 3000 + queueOffset;
                    break;
                // Cutout writes depth and discards texels below 0.5 alpha; it draws in the
                // AlphaTest queue (2450), after opaque geometry and before transparents.
                case Blend.Cutout:
                    m.SetOverrideTag("RenderType", "TransparentCutout");
                    m.SetFloat("_Mode", 1);
                    m.SetFloat("_SrcBlend", (float)BlendMode.One);
                    m.SetFloat("_DstBlend", (float)BlendMode.Zero);
                    m.SetFloat("_ZWrite", 1);
                    m.SetFloat("_Cutoff", 0.5f);
                    m.EnableKeyword("_ALPHATEST_ON");
                    m.renderQueue = 2450 + queueOffset;
                    break;
                // Any other Blend value, including Opaque, gets plain overwrite blending in the
                // Geometry queue (2000).
                default:
                    m.SetOverrideTag("RenderType", "Opaque");
                    m.SetFloat("_Mode", 0);
                    m.SetFloat("_SrcBlend", (float)BlendMode.One);
                    m.SetFloat("_DstBlend", (float)BlendMode.Zero);
                    m.SetFloat("_ZWrite", 1);
                    m.renderQueue = 2000 + queueOffset;
                    break;
            }
            // Two-sided materials turn culling off, so quads and discs stay visible from behind.
            m.SetFloat("_Cull", twoSided ? (float)CullMode.Off : (float)CullMode.Back);
        }

        /// Legacy Particles/Additive (Soft) material.
        public static Material Soft(string tex)
        {
            // The key holds only the texture name, so one material is shared per texture
            // regardless of caller.
            string key = "soft|" + tex;
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(LegacyAddSoft) { name = "JJK_soft_" + tex };
            m.mainTexture = JAssets.Tex("tex/" + tex, true, TextureWrapMode.Clamp, false);
            // _InvFade sets how quickly soft particles fade where they meet scene geometry; larger
            // values make the fade band thinner.
            m.SetFloat("_InvFade", 1.2f);
            UnityEngine.Object.DontDestroyOnLoad(m);
            cache[key] = m;
            return m;
        }

        /// Raw Unlit/Color material with an optional render queue.
        public static Material Unlit(Color c, int queue = -1)
        {
            // A negative queue means the render queue is left at the shader's default.
            string key = "unlit|" + c + "|" + queue;
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(UnlitColor) { name = "JJK_unlit" };
            m.color = c;
            if (queue >= 0) m.renderQueue = queue;
            UnityEngine.Object.DontDestroyOnLoad(m);
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// Returns a cached Standard material that has no metallic response and no specular
        /// highlights, so lighting only changes its diffuse shading. A texture name containing "/"
        /// is taken as a full path; any other name goes under tex/, with Repeat wrapping.
        /// </summary>
        public static Material Lit(Color c, string tex = null, float gloss = 0.05f)
        {
            string key = "lit|" + c + "|" + tex + "|" + gloss;
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(Standard) { name = "JJK_lit" };
            m.color = c;
            if (!string.IsNullOrEmpty(tex))
                m.mainTexture = JAssets.Tex(tex.Contains("/") ? tex : "tex/" + tex, true, TextureWrapMode.Repeat, false);
            m.SetFloat("_Glossiness", gloss); m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); m.SetFloat("_SpecularHighlights", 0f);
            UnityEngine.Object.DontDestroyOnLoad(m);
            cache[key] = m;
            return m;
        }

        /// <summary>
        /// Returns a cached Standard material that glows with the emission colour; its
        /// global-illumination flags are cleared, so the glow shows only on its own surface and
        /// doesn't feed lightmaps or realtime GI.
        /// </summary>
        public static Material Emissive(Color albedo, Color emission)
        {
            string key = "emis|" + albedo + "|" + emission;
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(Standard) { name = "JJK_emissive" };
            m.color = albedo;
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            m.SetFloat("_Glossiness", 0.1f);
            UnityEngine.Object.DontDestroyOnLoad(m);
            cache[key] = m;
            return m;
        }

        /// Flat, un-shaded textured material.
        public static Material UnlitTex(string tex, Color tint, int queue = 2000)
        {
            string key = "utex|" + tex + "|" + tint + "|" + queue;
            if (cache.TryGetValue(key, out var m) && m) return m;
            m = new Material(PSU) { name = "JJK_utex_" + tex };
            // Any texture name without a slash is looked up under tex/, and Repeat wrapping lets
            // the material tile over large surfaces.
            m.mainTexture = JAssets.Tex(tex.Contains("/") ? tex : "tex/" + tex, true, TextureWrapMode.Repeat, false);
            Setup(m, Blend.Opaque);
            m.SetColor("_Color", tint);
            // Setup has already set the Opaque queue of 2000, and this line replaces it with the
            // caller's queue.
            m.renderQueue = queue;
            UnityEngine.Object.DontDestroyOnLoad(m);
            cache[key] = m;
            return m;
        }

        /// A non-cached copy of a material.
        public static Material Instance(Material src) { return new Material(src); }
    }

    // ============================ Camera ==============================
    public static class CamUtil
    {
        // Cached camera, re-resolved only when it becomes invalid; prefers the game's
        // own camera handle and falls back to Camera.main.
        static Camera cached;
        /// <summary>
        /// Returns the cached camera while it is still active. Otherwise it tries MainCam's camera,
        /// with any exception thrown by that lookup swallowed, and then falls back to Camera.main.
        /// The result can be null when no camera exists.
        /// </summary>
        public static Camera Main
        {
            get
            {
                if (cached && cached.isActiveAndEnabled) return cached;
                try { if (MainCam.instance && MainCam.instance.m_camera) cached = MainCam.instance.m_camera; } catch { }
                if (!cached || !cached.isActiveAndEnabled) cached = Camera.main;
                return cached;
            }
        }
        /// <summary>
        /// Reports the origin when no camera can be found, so callers get a position rather than an
        /// exception.
        /// </summary>
        public static Vector3 Pos { get { return Main ? Main.transform.position : Vector3.zero; } }
    }

    // ============================ Motion ===============================
    // VFX motion MonoBehaviours. With `unscaled` set they run on unscaledDeltaTime.
    public class FxLife : MonoBehaviour
    {
        public float life = 2f;
        public float stopEmitAt = -1f;   // seconds into life to stop particle emission (-1: never)
        public bool unscaled;
        /// <summary>
        /// Elapsed seconds since the first Update; a later call to On changes the limits but does
        /// not reset this, so the new life counts from the component's original start.
        /// </summary>
        private float t;
        private bool stopped;
        private void Update()
        {
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            // The `stopped` flag makes the emission stop happen only once. StopEmitting lets live
            // particles finish, so with life 3 and stopEmitAt 2, emission ends at 2 s and the
            // particles get one more second before the object is destroyed.
            if (!stopped && stopEmitAt >= 0f && t >= stopEmitAt)
            {
                stopped = true;
                // Only particle systems that exist when the stop time is reached are stopped.
                foreach (var p in GetComponentsInChildren<ParticleSystem>())
                    p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            if (t >= life) Destroy(gameObject);
        }
        public static FxLife On(GameObject g, float life, float stopEmitAt = -1f)
        {
            // The existing component is reused, so calling On again only retimes the same object.
            // Unity's fake-null is invisible to ??, so the Unity null check is used here.
            var f = g.GetComponent<FxLife>();
            if (!f) f = g.AddComponent<FxLife>();
            f.life = life; f.stopEmitAt = stopEmitAt; return f;
        }
    }

    public class FxScale : MonoBehaviour
    {
        public Vector3 from = Vector3.one, to = Vector3.one;
        public float duration = 1f;
        public AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        public bool unscaled;
        private float t;
        private void Update()
        {
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            // The clamp holds `to` once the duration has passed. LerpUnclamped lets curve values
            // outside 0..1 overshoot, so a curve peaking at 1.2 scales 20 % past `to`.
            float k = curve.Evaluate(Mathf.Clamp01(t / duration));
            transform.localScale = Vector3.LerpUnclamped(from, to, k);
        }
        public static FxScale On(GameObject g, Vector3 from, Vector3 to, float dur, AnimationCurve c = null)
        {
            // Unlike FxLife.On, this adds a new component on every call.
            var s = g.AddComponent<FxScale>();
            s.from = from; s.to = to; s.duration = dur;
            if (c != null) s.curve = c;
            // The scale is set at once, so the object doesn't show its old scale for a frame
            // before the first Update.
            g.transform.localScale = from;
            return s;
        }
    }

    public class FxFade : MonoBehaviour
    {
        public float duration = 1f;
        public AnimationCurve alpha = AnimationCurve.Linear(0, 1, 1, 0);
        /// <summary>
        /// RGB replaces the material colour outright, and only alpha is animated, as baseColor.a
        /// times the curve value.
        /// </summary>
        public Color baseColor = Color.white;
        public string prop = "_Color";
        public bool unscaled;
        private Material[] mats;
        private float t;
        private void Start()
        {
            var rs = GetComponentsInChildren<Renderer>();
            List<Material> list = new List<Material>();
            // Particle renderers are skipped, so particle colours stay under their own systems'
            // control.
            foreach (var r in rs) if (!(r is ParticleSystemRenderer)) list.AddRange(r.materials);
            mats = list.ToArray();   // touching .materials instantiates per-renderer copies
            // Applying in Start means the first rendered frame already carries the curve's
            // starting alpha.
            Apply();
        }
        private void Update() { t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime; Apply(); }
        private void Apply()
        {
            if (mats == null) return;
            // For example, with baseColor alpha 0.8 and a curve value of 0.5 at this moment, the
            // written alpha is 0.4.
            float k = alpha.Evaluate(Mathf.Clamp01(t / duration));
            Color c = baseColor; c.a *= k;
            foreach (var m in mats) if (m) m.SetColor(prop, c);
        }
        /// <summary>
        /// The per-renderer material copies created in Start belong to this component, so they are
        /// destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            if (mats != null) foreach (var m in mats) if (m) Destroy(m);
        }
        public static FxFade On(GameObject g, Color c, float dur, AnimationCurve a = null)
        {
            var f = g.AddComponent<FxFade>();
            f.baseColor = c; f.duration = dur;
            if (a != null) f.alpha = a;
            return f;
        }
    }

    public class FxFollow : MonoBehaviour
    {
        public Transform target;
        public Vector3 offset;
        public bool rotate;
        /// <summary>
        /// Running in LateUpdate places the object after the target's own Update movement, so it
        /// doesn't trail by a frame. The offset is in world space and does not rotate with the
        /// target.
        /// </summary>
        private void LateUpdate()
        {
            if (!target) return;
            transform.position = target.position + offset;
            if (rotate) transform.rotation = target.rotation;
        }
    }

    public class FxSpin : MonoBehaviour
    {
        public Vector3 axis = Vector3.forward;
        public float degPerSec = 90f;
        public bool local = true;
        public bool unscaled;
        /// <summary>
        /// With `local` set, the axis is read in the object's own space, so it turns with the
        /// object's current orientation.
        /// </summary>
        private void Update() { transform.Rotate(axis, degPerSec * (unscaled ? Time.unscaledDeltaTime : Time.deltaTime), local ? Space.Self : Space.World); }
    }

    public class FxScroll : MonoBehaviour
    {
        public Vector2 speed;
        public bool unscaled;
        private Material m;
        private Vector2 o;
        /// <summary>
        /// Reading .material gives this renderer its own copy, so scrolling doesn't move the shared
        /// cached material; OnDestroy releases that copy.
        /// </summary>
        private void Start() { var r = GetComponent<Renderer>(); if (r) m = r.material; }
        private void Update()
        {
            if (!m) return;
            // The offset keeps accumulating, and the texture repeats it when the wrap mode is
            // Repeat.
            o += speed * (unscaled ? Time.unscaledDeltaTime : Time.deltaTime);
            m.mainTextureOffset = o;
        }
        private void OnDestroy() { if (m) Destroy(m); }
    }

    public class FxBillboard : MonoBehaviour
    {
        public float roll;        // degrees about the view axis
        public float rollSpeed;   // degrees per second
        /// Faces along the camera-to-object direction using the camera's up vector;
        /// per-instance roll keeps repeated textured discs from tiling visibly.
        private void LateUpdate()
        {
            var cam = CamUtil.Main;
            if (!cam) return;
            // Roll advances on unscaled time but is multiplied by zero while the game is paused
            // (timeScale 0), unless Cutscene.Playing is true.
            roll += rollSpeed * Time.unscaledDeltaTime * (Time.timeScale > 0f || Cutscene.Playing ? 1f : 0f);
            Vector3 toCam = transform.position - cam.transform.position;
            // A camera sitting on the object would give LookRotation a zero vector, so the
            // rotation is left unchanged in that frame.
            if (toCam.sqrMagnitude < 1e-6f) return;
            // LookRotation points local +Z away from the camera, so a mesh whose front faces -Z,
            // like FxMesh.Quad, shows its front side to the viewer.
            transform.rotation = Quaternion.LookRotation(toCam, cam.transform.up) * Quaternion.Euler(0f, 0f, roll);
        }
    }

    public class FxLight : MonoBehaviour
    {
        public Light l;
        public float duration = 1f;
        public float peak = 5f;
        /// <summary>
        /// The default curve rises to full brightness at 10 % of the duration and fades to zero by
        /// the end; with peak 5 and duration 1 the light reaches intensity 5 at 0.1 s.
        /// </summary>
        public AnimationCurve curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.1f, 1), new Keyframe(1f, 0));
        public bool unscaled;
        private float t;
        private void Update()
        {
            t += unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            if (l) l.intensity = peak * curve.Evaluate(Mathf.Clamp01(t / duration));
        }
        /// <summary>
        /// Adds a point light that starts at intensity 0, so it doesn't flash before the first
        /// FxLight Update, plus an FxLight to drive it. The light is shadowless and forced to
        /// per-pixel lighting, and TabsLook.Light is applied last.
        /// </summary>
        public static Light Add(GameObject g, Color c, float range, float peak, float dur, AnimationCurve curve = null)
        {
            var l = g.AddComponent<Light>();
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = 0f;
            l.shadows = LightShadows.None; l.renderMode = LightRenderMode.ForcePixel;
            var f = g.AddComponent<FxLight>(); f.l = l; f.peak = peak; f.duration = dur;
            if (curve != null) f.curve = curve;
            TabsLook.Light(l, range);
            return l;
        }
    }

    // ============================ Meshes ==============================
    public static class FxMesh
    {
        /// <summary>
        /// Quad, Disc and Rock are built once and then kept in these fields.
        /// </summary>
        static Mesh quad, sphere, cylinderOpen, disc, rock;

        public static Mesh Quad
        {
            get
            {
                if (quad) return quad;
                quad = new Mesh { name = "JJK_quad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
                quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
                // Viewed from -Z, both triangles run clockwise, which Unity treats as the front
                // face, matching the -Z normals.
                quad.triangles = new[] { 0, 2, 1, 0, 3, 2 }; // faces the camera (-Z)
                quad.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(quad);
                return quad;
            }
        }

        /// inward = normals into the sphere (seen from inside).
        public static Mesh Sphere(bool inward, int seg = 48, int rings = 32, float uTiles = 1f)
        {
            // Each call builds a new mesh that is not cached, so the caller owns it.
            var m = new Mesh { name = inward ? "JJK_sphere_in" : "JJK_sphere" };
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var nrms = new List<Vector3>();
            // Each ring holds seg + 1 vertices because the seam vertex is duplicated, which lets u
            // run from 0 to uTiles without wrapping; the defaults give 33 × 49 = 1617 vertices.
            for (int r = 0; r <= rings; r++)
            {
                float v = Mathf.PI * r / rings;
                for (int s = 0; s <= seg; s++)
                {
                    float u = 2f * Mathf.PI * s / seg;
                    Vector3 n = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                    verts.Add(n * 0.5f);
                    nrms.Add(inward ? -n : n);
                    uvs.Add(new Vector2(uTiles * s / seg, 1f - r / (float)rings));
                }
            }
            var tris = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    // a is the current vertex, and b is the vertex at the same column in the next
                    // ring, seg + 1 places further on.
                    int a = r * (seg + 1) + s, b = a + seg + 1;
                    // Inward spheres use the reverse winding, so their faces are visible from
                    // inside, consistent with the flipped normals.
                    if (!inward) { tris.Add(a); tris.Add(a + 1); tris.Add(b); tris.Add(a + 1); tris.Add(b + 1); tris.Add(b); }
                    else { tris.Add(a); tris.Add(b); tris.Add(a + 1); tris.Add(a + 1); tris.Add(b); tris.Add(b + 1); }
                }
            m.SetVertices(verts); m.SetNormals(nrms); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// Flat disc in the XZ plane (normal +Y) with radial UVs.
        public static Mesh Disc(int seg = 64)
        {
            // After the first call the stored disc is returned, so the seg value of later calls
            // has no effect.
            if (disc) return disc;
            disc = new Mesh { name = "JJK_disc" };
            var verts = new Vector3[seg + 1];
            var uvs = new Vector2[seg + 1];
            verts[0] = Vector3.zero; uvs[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < seg; i++)
            {
                float a = 2f * Mathf.PI * i / seg;
                verts[i + 1] = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
                uvs[i + 1] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
            }
            var tris = new int[seg * 3];
            // Each triangle fans from the centre vertex 0. The modulo closes the ring: when seg is
            // 64, the last triangle joins rim vertex 64 back to rim vertex 1.
            for (int i = 0; i < seg; i++) { tris[i * 3] = 0; tris[i * 3 + 1] = 1 + ((i + 1) % seg); tris[i * 3 + 2] = 1 + i; }
            disc.vertices = verts; disc.uv = uvs; disc.triangles = tris;
            disc.RecalculateNormals(); disc.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(disc);
            return disc;
        }

        /// Open tube, radius r0->r1 along +Z over `length`;
        /// UVs u=along (uTiles), v=around (vTiles).
        public static Mesh Tube(float r0, float r1, float length, int seg = 40, int rings = 12,
            float uTiles = 4f, float vTiles = 6f)
        {
            var m = new Mesh { name = "JJK_tube" };
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // The radius is interpolated per ring; for r0 = 1, r1 = 0.5 and 12 rings, ring 6 lies
            // at length / 2 with radius 0.75.
            for (int r = 0; r <= rings; r++)
            {
                float f = (float)r / rings;
                float rad = Mathf.Lerp(r0, r1, f);
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2f * Mathf.PI * s / seg;
                    verts.Add(new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad, f * length));
                    uvs.Add(new Vector2(f * uTiles, s / (float)seg * vTiles));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < seg; s++)
                {
                    int i = r * (seg + 1) + s, j = i + seg + 1;
                    tris.Add(i); tris.Add(i + 1); tris.Add(j);
                    tris.Add(i + 1); tris.Add(j + 1); tris.Add(j);
                }
            // Normals come from RecalculateNormals, so they follow the winding and point out of
            // the tube.
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// Low-poly crystal/boulder: 6 vertices, jittered, 8 faces.
        public static Mesh Rock
        {
            get
            {
                if (rock) return rock;
                // The fixed seed makes the jitter, and so the rock's shape, identical on every
                // run.
                var rng = new System.Random(4711);
                float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
                Vector3[] v =
                {
                    new Vector3(0, R(0.42f, 0.5f), 0), new Vector3(0, -R(0.35f, 0.45f), 0),
                    new Vector3(R(0.4f, 0.5f), R(-0.1f, 0.15f), R(-0.1f, 0.1f)), new Vector3(-R(0.4f, 0.5f), R(-0.1f, 0.15f), R(-0.1f, 0.1f)),
                    new Vector3(R(-0.1f, 0.1f), R(-0.1f, 0.15f), R(0.4f, 0.5f)), new Vector3(R(-0.1f, 0.1f), R(-0.1f, 0.15f), -R(0.4f, 0.5f)),
                };
                // Eight triangles join the top vertex 0 and the bottom vertex 1 to the four side
                // vertices, forming a jittered octahedron.
                int[] t = { 0,4,2, 0,2,5, 0,5,3, 0,3,4, 1,2,4, 1,5,2, 1,3,5, 1,4,3 };
                // unshared verts → flat-shaded, angular look
                var verts = new Vector3[t.Length];
                var tris = new int[t.Length];
                // The eight faces expand to 24 unshared vertices, so RecalculateNormals gives each
                // face its own normal.
                for (int i = 0; i < t.Length; i++) { verts[i] = v[t[i]]; tris[i] = i; }
                rock = new Mesh { name = "JJK_rock" };
                rock.vertices = verts; rock.triangles = tris;
                rock.RecalculateNormals(); rock.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(rock);
                return rock;
            }
        }

        /// GO with MeshFilter+Renderer, no shadows, ready to parent and animate.
        public static GameObject MeshObj(string name, Mesh mesh, Material mat, Transform parent = null)
        {
            var go = new GameObject(name);
            // Passing false to SetParent keeps the object at local zero under the parent, not at
            // its world position.
            if (parent) go.transform.SetParent(parent, false);
            // Shared mesh and material are assigned, so no per-object copies are made; mutating
            // the material here would change it for every user of that cached material.
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return go;
        }
    }
}
