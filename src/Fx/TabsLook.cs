using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
    /// <summary>Stylized effect look: solid smoky puffs, flat pale-centered fire colors, slow rotation, warm ember glows and rock chips.</summary>
    public static class TabsLook
    {
        public static bool? Test;
        public static bool On => Test ?? true;

        static Shader pss;
        static Shader PSS => pss ? pss : pss = Shader.Find("Particles/Standard Surface");

        static readonly Dictionary<Material, Material> sprites = new Dictionary<Material, Material>();

        public static readonly Color FirePale = new Color(1f, 0.83f, 0.51f);
        public static readonly Color FireBody = new Color(1f, 0.45f, 0f);
        public static readonly Color FireDark = new Color(0.53f, 0.22f, 0f);
        public static readonly Color Ember = new Color(1f, 0.55f, 0.1f);

        /// <summary>Returns a cached cutout copy of a transparent effect sprite; known ring textures get a generated ring mask.
        /// Returns the material unchanged when the look is off, the material is missing or not a transparent sprite.</summary>
        public static Material Sprite(Material m)
        {
            // Only transparent sprites on the FxMat.PSU shader are rewritten; any other material
            // passes through, so callers can always hand in whatever material they hold.
            if (!On || !m || m.shader != FxMat.PSU || !m.HasProperty("_Mode")) return m;
            // A _Mode of 0 or 1 needs no cutout copy, so the original is returned as is.
            if (Mathf.RoundToInt(m.GetFloat("_Mode")) <= 1) return m;   // opaque and cutout sprites are already solid
            // A cached copy that Unity has since destroyed compares false, so it is rebuilt rather
            // than returned.
            if (sprites.TryGetValue(m, out var s) && s) return s;
            s = new Material(m) { name = m.name + "_tabs" };
            Color c = m.GetColor("_Color");
            // Culling stays on when the source has no _Cull property or its _Cull is below 0.5.
            bool cull = !m.HasProperty("_Cull") || m.GetFloat("_Cull") < 0.5f;
            FxMat.Setup(s, Blend.Cutout, cull);
            var ring = RingFor(m.mainTexture);
            if (ring)
            {
                s.mainTexture = ring;
            }
            // Cutoff scales with the sprite's alpha pulled halfway toward 1, so a faint sprite
            // keeps more of its shape. For example, alpha 0.4 on a plain sprite gives 0.5 * 0.7 =
            // 0.35, and on a ring mask 0.25 * 0.7 = 0.175. Ring masks use a lower base because
            // their alpha starts at 0.3 on the inner edge.
            s.SetFloat("_Cutoff", (ring ? 0.25f : 0.5f) * Mathf.Lerp(Mathf.Clamp01(c.a), 1f, 0.5f));
            s.SetColor("_Color", c);
            if (m.IsKeywordEnabled("_REQUIRE_UV2")) s.EnableKeyword("_REQUIRE_UV2");
            // Cached materials outlive scene loads, because the dictionaries are static and would
            // otherwise hold destroyed entries.
            UnityEngine.Object.DontDestroyOnLoad(s);
            sprites[m] = s;
            return s;
        }
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();

        /// <summary>Opaque, non-glossy Standard Surface material in a flat color, cached per color.</summary>
        public static Material Lit(Color c)
        {
            // The key uses only RGB, because alpha is forced to 1 below, so colors that differ
            // only in alpha share one material.
            string key = "lit|" + ColorUtility.ToHtmlStringRGB(c);
            if (mats.TryGetValue(key, out var m) && m) return m;
            m = new Material(PSS) { name = "JJK_tabs_lit" };
            m.SetFloat("_Mode", 0f);
            m.SetOverrideTag("RenderType", "Opaque");
            m.SetFloat("_SrcBlend", (float)BlendMode.One);
            m.SetFloat("_DstBlend", (float)BlendMode.Zero);
            m.SetFloat("_ZWrite", 1f);
            m.SetColor("_Color", new Color(c.r, c.g, c.b, 1f));
            m.SetFloat("_Glossiness", 0f);
            m.SetFloat("_Metallic", 0f);
            m.SetTexture("_MainTex", Texture2D.whiteTexture);
            // Queue 2000 is the geometry queue, matching the opaque mode, blend and ZWrite
            // settings above.
            m.renderQueue = 2000;
            UnityEngine.Object.DontDestroyOnLoad(m);
            mats[key] = m;
            return m;
        }

        /// <summary>Flat opaque fire material with an HDR white tint, cached per brightness.</summary>
        public static Material Flat(float hdr)
        {
            // Brightness is rounded to two decimals for the key, so 1.201 and 1.2 share one
            // material.
            string key = "flat|" + hdr.ToString("0.##");
            if (mats.TryGetValue(key, out var m) && m) return m;
            m = new Material(FxMat.PSU) { name = "JJK_tabs_flat" };
            m.mainTexture = Texture2D.whiteTexture;
            FxMat.Setup(m, Blend.Opaque, true); // solid fire
            m.SetColor("_Color", new Color(hdr, hdr, hdr, 1f));
            UnityEngine.Object.DontDestroyOnLoad(m);
            mats[key] = m;
            return m;
        }

        // --- smoke palette ------------------------------------------------------------------

        /// <summary>Smoky puff: lit smooth blob meshes with random 3D rotation and slow spin.</summary>
        public static PSB Puff(Transform t, string name, Color tint, float size = 0.45f)
        {
            var p = new PSB(t, name, Lit(SmokeColor(tint))).Lumps(Blobs, size);
            p.BlobMax = 1.2f;
            p.StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(25f);
            return p;
        }

        /// <summary>Half-desaturated tint with its luminance clamped to a mid range and its peak channel capped at 0.9.</summary>
        static Color SmokeColor(Color c)
        {
            // Rec. 601 luma weights.
            float lum = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            Color col = Color.Lerp(new Color(c.r, c.g, c.b), new Color(lum, lum, lum), 0.5f);
            // Rescales the brightness into the range 0.33 to 0.85. A black tint has a luminance
            // near 0, and the 0.01 floor keeps the divide finite. Pure black then stays black,
            // because scaling zero channels still gives zero.
            col *= Mathf.Clamp(lum, 0.33f, 0.85f) / Mathf.Max(0.01f, lum);
            float peak = Mathf.Max(col.r, Mathf.Max(col.g, col.b));
            // For example, a peak of 1.2 is scaled by 0.75, which keeps the hue and lowers only
            // the brightness.
            if (peak > 0.9f) col *= 0.9f / peak;
            col.a = 1f;
            return col;
        }

        /// <summary>Tall flames on the smooth blob meshes: pale center to hot body to darker tip, rising upward.
        /// hot scales the brightness of the flat material.</summary>
        public static PSB Flames(Transform t, string name, float stretchY = 1f, float hot = 1f)
        {
            var p = new PSB(t, name, Flat(1.2f * hot)).Lumps(Blobs, 0.45f);
            p.BlobStretchY = stretchY;
            p.BlobMax = 0.8f;
            p.BlobShrink = true;
            p.StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(90f);
            p.Steps((0f, FirePale), (0.22f, FireBody), (0.58f, FireDark));
            Rise(p, 4f);
            return p;
        }

        /// <summary>Fireball body on the smooth blob meshes with a pale hot core and a slow rise.</summary>
        public static PSB Fireball(Transform t, string name)
        {
            var p = new PSB(t, name, Flat(2.2f)).Lumps(Blobs, 0.45f);
            p.BlobMax = 1f;
            p.StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(40f);
            p.Steps((0f, new Color(1f, 0.95f, 0.72f)), (0.18f, FirePale), (0.4f, FireBody), (0.72f, FireDark));
            Rise(p, 1.5f);
            return p;
        }

        /// <summary>Flat explosion fireball with a core, body and dark color gradient.</summary>
        public static PSB Blast(Transform t, string name, Color core, Color body, Color dark, float hdr = 2f)
        {
            var p = new PSB(t, name, Flat(hdr)).Lumps(Blobs, 1f);
            p.StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(60f);
            p.Steps((0f, core), (0.2f, body), (0.6f, dark));
            return p;
        }

        static void Rise(PSB p, float accel)
        {
            // Force is applied in world space, so the rise stays upward however the emitter is
            // rotated.
            var f = p.ps.forceOverLifetime;
            f.enabled = true;
            f.space = ParticleSystemSimulationSpace.World;
            f.x = 0f;
            f.y = accel;
            f.z = 0f;
        }

        // --- embers & chips -----------------------------------------------------------------

        /// <summary>Warm ember: soft glow sprite in the ember color scaled by bright, flickering in size.</summary>
        public static PSB Embers(Transform t, string name, float bright = 1f)
        {
            float v = 2.6f * bright;
            // The glow color goes above 1, giving an HDR tint of up to 2.6 times the ember color
            // at bright 1.
            var p = new PSB(t, name, FxMat.Get("glow_soft.png", Blend.Cutout, new Color(Ember.r * v, Ember.g * v, Ember.b * v)));
            p.SizeCurve(Flicker);
            return p;
        }

        /// <summary>Rock chips on the rock meshes with fast spin; gravity is added by the caller.</summary>
        public static PSB Chips(Transform t, string name, Color c)
        {
            var p = new PSB(t, name, FxMat.Lit(new Color(c.r, c.g, c.b, 1f), null, 0.05f)).Lumps(Rocks, 0.6f);
            p.StartRot3D(Vector3.zero, new Vector3(360f, 360f, 360f)).Spin3D(400f);
            return p;
        }

        /// <summary>
        /// A new curve is built on every access, so a caller that edits it never changes the shared
        /// shape. The size starts and ends at 0, with dips in between that make the ember flicker.
        /// </summary>
        public static AnimationCurve Flicker => new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.05f, 1f), new Keyframe(0.12f, 0.55f), new Keyframe(0.18f, 1f), new Keyframe(0.26f, 0.6f),
            new Keyframe(0.36f, 0.9f), new Keyframe(0.46f, 0.5f), new Keyframe(0.56f, 0.7f), new Keyframe(0.68f, 0.4f), new Keyframe(0.8f, 0.3f),
            new Keyframe(1f, 0f));

        static readonly Dictionary<string, Texture2D> rings = new Dictionary<string, Texture2D>();

        /// <summary>Disables effect lights with a range under 20 while the look is on.</summary>
        public static void Light(Light l, float range)
        {
            if (On && l && range < 20f) l.enabled = false;
        }

        /// <summary>Generated substitute mask for the known ring textures, null for any other texture.</summary>
        static Texture2D RingFor(Texture t)
        {
            if (!t) return null;
            switch (t.name)
            {
                case "JJK_ring_shock": return Ring("shock", 0.8f, 0.93f, 0.15f, 1);
                case "JJK_ring_thick": return Ring("thick", 0.72f, 0.92f, 0.4f, 2);
                case "JJK_dust_ring":  return Ring("dust",  0.62f, 0.86f, 0.6f, 3);
            }

            return null;
        }

        static Texture2D Ring(string key, float r0, float r1, float rag, int seed)
        {
            // Each key is built once and then reused. The fixed seeds keep every ring identical
            // from run to run.
            if (rings.TryGetValue(key, out var t) && t) return t;
            var rnd = new System.Random(seed);
            float P() => (float)rnd.NextDouble() * 6.2832f;

            // phases for the inner edge noise and for the contour
            float p1 = P(), p2 = P(), p3 = P(), b1 = P(), b2 = P();
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                // Maps each pixel center into the range -1 to 1, so a distance of 1 reaches the
                // texture edge.
                float cx = (x + 0.5f) / 256f * 2f - 1f, cy = (y + 0.5f) / 256f * 2f - 1f;
                float dist = Mathf.Sqrt(cx * cx + cy * cy);
                float a = Mathf.Atan2(cy, cx);
                // The sum of sines stays within 0 to 1, so the inner radius rOut always stays
                // between r0 and r1.
                float n = 0.5f + 0.25f * Mathf.Sin(a * 5f + p1) + 0.15f * Mathf.Sin(a * 11f + p2) + 0.1f * Mathf.Sin(a * 23f + p3);
                // rag sets how ragged the inner edge is. With rag 0.15 the inner edge moves across
                // at most 12% of the band between r0 and r1.
                float rOut = Mathf.Lerp(r0, r1, rag * n * 0.8f);
                float ca = 0f;
                if (dist >= rOut && dist <= r1)
                {
                    ca = Mathf.Lerp(0.3f, 1f, (dist - rOut) / Mathf.Max(0.001f, r1 - rOut)); // stronger toward the outer rim
                    float ck = 0.5f + 0.3f * Mathf.Sin(a * 3f + b1) + 0.2f * Mathf.Sin(a * 7f + b2);
                    ca *= Mathf.Lerp(1f, 0.45f + 0.55f * ck, rag); // contour varies around the ring
                }
                // RGB stays white so that the material's _Color alone sets the hue, and the alpha
                // carries the ring shape.
                px[y * 256 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(ca) * 255f));
            }

            t = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "JJK_tabs_ring_" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            t.SetPixels32(px);
            // The second argument makes the texture unreadable afterward, which frees the CPU
            // copy. Any later SetPixels call on it would fail.
            t.Apply(true, true);
            UnityEngine.Object.DontDestroyOnLoad(t);
            rings[key] = t;
            return t;
        }

        // --- geometry ---------------------------------------------------------------------

        public static Mesh[] Blobs => blobs ??= new[] { Lumpy(1, 1, 0.2f, 0.9f), Lumpy(2, 1, 0.2f, 0.9f), Lumpy(3, 1, 0.2f, 0.9f) };
        static Mesh[] blobs;
        public static Mesh[] Rocks => rocks ??= new[] { Lumpy(101, 0, 0.32f, 0.72f), Lumpy(102, 0, 0.32f, 0.72f), Lumpy(103, 0, 0.32f, 0.72f) };
        static Mesh[] rocks;

        /// <summary>Low-poly rocky sphere: optionally subdivided icosahedron with vertices jittered radially and squashed, flat shaded (duplicated vertices + face normals).</summary>
        static Mesh Lumpy(int seed, int subdiv, float jitter, float squashY)
        {
            // The seed is spread out so that nearby seeds such as 1, 2 and 3 give unrelated
            // jitter.
            var rnd = new System.Random(seed * 7919 + 13);
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var verts = new List<Vector3> {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1) };
            // Puts all twelve corners on the unit sphere before subdividing, so that the
            // midpoints, once normalized, stay on the same sphere.
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;
            var tris = new List<int> {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            for (int pass = 0; pass < subdiv; pass++)
            {
                var mid = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // The key is built from the two indices in order, so a shared edge gives the
                    // same key from both triangles and each edge gets only one midpoint.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (mid.TryGetValue(key, out int m)) return m;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    return mid[key] = verts.Count - 1;
                }
                var nt = new List<int>();
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // Splits each triangle into four while keeping the original winding.
                    nt.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = nt;
            }
            for (int i = 0; i < verts.Count; i++)
            {
                // Radius 0.5 gives a unit diameter before jitter, which is then scaled by a factor
                // of 1 plus or minus jitter.
                Vector3 p = verts[i] * 0.5f * (1f + jitter * ((float)rnd.NextDouble() * 2f - 1f));
                p.y *= squashY;
                verts[i] = p;
            }
            // Each triangle gets its own three vertices, so one face normal shades it flat with no
            // smoothing across edges.
            var v = new Vector3[tris.Count];
            var n = new Vector3[tris.Count];
            var uv = new Vector2[tris.Count];
            var t = new int[tris.Count];
            for (int i = 0; i < tris.Count; i += 3)
            {
                Vector3 p0 = verts[tris[i]], p1 = verts[tris[i + 1]], p2 = verts[tris[i + 2]];
                Vector3 nn = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                // All UVs point at the texture center, so only the flat color of the white main
                // texture is sampled.
                for (int k = 0; k < 3; k++) { v[i + k] = verts[tris[i + k]]; n[i + k] = nn; uv[i + k] = new Vector2(0.5f, 0.5f); t[i + k] = i + k; }
            }

            var mesh = new Mesh { name = "JJK_tabs_lump" + seed, vertices = v, normals = n, uv = uv, triangles = t };
            mesh.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }
    }
}
