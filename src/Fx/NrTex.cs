/*
 * Builds small procedural textures, whose colour is white and whose alpha comes from a function of
 * pixel-centre UVs, and the unlit, lit and particle materials the effects share. Each texture
 * property builds its texture on first read and keeps it in a static field, rebuilding it if Unity
 * has destroyed it. Most NrMat factories go through Get, which caches one material per key string
 * built from the arguments; Translucent and Hull create a new material on every call. MakeUnlit
 * sets the blend mode, keywords, culling and render queue that the unlit variants depend on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
	// Small procedural textures + the materials everything in NR_Fx shares.
	// Textures are generated once and kept across scene changes.
	public static class NrTex
	{
		private static Texture2D white, disc, dot, noise, star, star8, swirl, swirl2;

		public static Texture2D White => white ? white : white = Make(4, 4, (x, y) => 1f, "nrfx_white");

		// hard-edged disc
		public static Texture2D Disc => disc ? disc : disc = Make(128, 128, (x, y) => Mathf.Clamp01((0.5f - R(x, y)) * 128f), "nrfx_disc");

		/// <summary>
		/// Soft round dot: alpha is 1 at the centre and falls to 0 at distance 0.5; at distance
		/// 0.25 it is 0.5 raised to 1.4, about 0.38.
		/// </summary>
		public static Texture2D Dot => dot ? dot
			: dot = Make(64, 64, (x, y) => Mathf.Pow(Mathf.Clamp01(1f - R(x, y) * 2f), 1.4f), "nrfx_dot");

		// Four-octave tileable value noise [0,1], contrast-stretched so a cutout carries a silhouette
		public static Texture2D Noise
			=> noise ? noise : noise = Make(256, 256, Fbm, "nrfx_noise", TextureWrapMode.Repeat);

		/// <summary>
		/// With four points, ray 0 points up and ray 2 down at full length, while the left and
		/// right rays reach only 0.62; the eight-point version alternates long axis rays with short
		/// diagonals.
		/// </summary>
		public static Texture2D Star => star ? star
			: star = Make(256, 256, (x, y) => StarA(x, y, 4, 0.16f), "nrfx_star");

		public static Texture2D Star8 => star8 ? star8
			: star8 = Make(256, 256, (x, y) => StarA(x, y, 8, 0.13f), "nrfx_star8");

		public static Texture2D Swirl => swirl ? swirl
			: swirl = Make(256, 128, (x, y) => SwirlA(x, y, 3f, 1.7f, 0.2f, 11), "nrfx_swirl", TextureWrapMode.Repeat);

		public static Texture2D Swirl2 => swirl2 ? swirl2
			: swirl2 = Make(256, 128, (x, y) => SwirlA(x, y, 2f, -2.3f, 0.14f, 29), "nrfx_swirl2", TextureWrapMode.Repeat);

		// distance from the texture centre
		private static float R(float x, float y) => Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));

		private static float StarA(float x, float y, int points, float thin)
		{
			float dx = x - 0.5f, dy = y - 0.5f;
			float r = Mathf.Sqrt(dx * dx + dy * dy) * 2f, a = Mathf.Atan2(dy, dx);
			float v = 0f;
			for (int i = 0; i < points; i++)
			{
				float ta = i * Mathf.PI * 2f / points + Mathf.PI * 0.5f;
				// DeltaAngle wraps the gap to this ray into 0..pi, so d*r approximates the pixel's
				// sideways distance from the ray line.
				float d = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, ta * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
				float reach = i % 2 == 0 ? 1f : 0.62f; // alternating long and short rays
				// The allowed half-width shrinks linearly from thin at the centre to zero at the
				// tip, giving pointed rays; a long ray at r 0.5 allows half of thin.
				if (r < reach && d * r < thin * (1f - r / reach)) v = 1f;
			}
			if (r < 0.2f) v = 1f;
			return v;
		}

		private static float SwirlA(float x, float y, float turns, float twist, float gap, float seed)
		{
			// f is the fractional position across diagonal stripes set by x*turns + y*twist,
			// wobbled by Perlin noise so the stripe edges are uneven.
			float f = Mathf.Repeat(x * turns + y * twist + 0.12f * Mathf.PerlinNoise(x * 6f + seed, y * 3f), 1f);
			float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(y));
			// Width follows a sine bell over y, from 0.18 at the top and bottom rows to 0.5 minus
			// gap in the middle, plus up to 0.04 of noise; for Swirl the middle rows fill about
			// 30% of each period.
			float w = Mathf.Lerp(0.18f, 0.5f - gap, env) + 0.08f * (Mathf.PerlinNoise(x * 9f + seed, y * 7f) - 0.5f);
			return f < w ? 1f : 0f;
		}

		/// <summary>
		/// Each octave samples Perlin noise on circles traced by cos and sin of 2*pi*x and 2*pi*y,
		/// so u 0 matches u 1 and v 0 matches v 1, which lets the texture tile.
		/// </summary>
		private static float Fbm(float x, float y)
		{
			float s = 0f, w = 0.55f, f = 1f;
			for (int i = 0; i < 4; i++)
			{
				float px = Mathf.Cos(x * 2f * Mathf.PI) * f, py = Mathf.Sin(x * 2f * Mathf.PI) * f;
				float qx = Mathf.Cos(y * 2f * Mathf.PI) * f, qy = Mathf.Sin(y * 2f * Mathf.PI) * f;
				s += w * Mathf.PerlinNoise(10f + px + qx * 0.5f, 20f + py + qy * 0.5f + qx);
				w *= 0.5f;
				f *= 2.1f;
			}
			// The stretch maps a sum of 0.25 to 0 and 0.875 to 1, so a sum of 0.5 becomes 0.4;
			// Erode's 0.205 cutoff then cuts away every pixel below that alpha.
			return Mathf.Clamp01((s - 0.25f) * 1.6f);
		}

		/// <summary>
		/// Builds a mipmapped RGBA32 texture whose alpha is the callback's value at each pixel
		/// centre, clamped to 0..1 and truncated to a byte, so 0.999 gives 254.
		/// </summary>
		public static Texture2D Make(int w, int h, Func<float, float, float> alpha, string name,
			TextureWrapMode wrap = TextureWrapMode.Clamp)
		{
			var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
			t.wrapMode = wrap; t.filterMode = FilterMode.Bilinear;
			var px = new Color32[w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					// pixels are sampled at their centre - (x+0.5)/w
					byte a = (byte)(Mathf.Clamp01(alpha((x + 0.5f) / w, (y + 0.5f) / h)) * 255f);
					px[y * w + x] = new Color32(255, 255, 255, a);
				}
			t.SetPixels32(px);
			// Regenerates the mipmaps and marks the texture non-readable, which frees the CPU copy
			// of the pixels.
			t.Apply(true, true);
			UnityEngine.Object.DontDestroyOnLoad(t);
			return t;
		}
	}

	public static class NrMat
	{
		private static Shader unlit, standard, surface;
		public static Shader Unlit => unlit ? unlit : unlit = Shader.Find("Particles/Standard Unlit");
		private static Shader Standard => standard ? standard : standard = Shader.Find("Standard");
		private static Shader Surface => surface ? surface : surface = Shader.Find("Particles/Standard Surface");

		private static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

		/// <summary>
		/// Returns the cached material unless it is missing or destroyed; otherwise it builds one
		/// with make, names it, keeps it across scene loads and stores it under the key, replacing
		/// any destroyed entry.
		/// </summary>
		private static Material Get(string key, Func<Material> make)
		{
			if (cache.TryGetValue(key, out var m) && m) return m;
			m = make();
			m.name = "JJK_nrfx_" + key;
			UnityEngine.Object.DontDestroyOnLoad(m); // built once, then reused
			cache[key] = m;
			return m;
		}

		// Flat white at hdr brightness
		public static Material Flat(float hdr = 1.8f, bool twoSided = true)
			=> Get("flat" + hdr.ToString("0.##") + twoSided, () => MakeUnlit(0, NrTex.White, Hdr(hdr), 0f, twoSided));

		// Cutout at hdr brightness
		public static Material Cut(Texture2D tex, float cut = 0.5f, float hdr = 1.8f, bool twoSided = true)
			=> Get("cut" + tex.name + cut.ToString("0.##") + hdr.ToString("0.##") + twoSided, () => MakeUnlit(1, tex, Hdr(hdr), cut, twoSided));

		// Tinted cutout: shape from the texture, colour from c
		public static Material CutTint(Texture2D tex, float cut, Color c, float hdr = 1.8f, bool twoSided = true)
			=> Get("cuttint" + tex.name + ColorUtility.ToHtmlStringRGB(c) + cut.ToString("0.##") + hdr.ToString("0.##") + twoSided,
				() => MakeUnlit(1, tex, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f), cut, twoSided));

		/// <summary>
		/// Keys format floats with at most two decimals, so 1.8 and 1.801 share one material built
		/// with whichever came first; colours enter the key as RGB hex, so alpha is ignored.
		/// </summary>
		public static Material Tint(Color c, float hdr = 1.8f, bool twoSided = true)
			=> Get("tint" + ColorUtility.ToHtmlStringRGB(c) + hdr.ToString("0.##") + twoSided, // twoSided in the key
				() => MakeUnlit(0, NrTex.White, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f), 0f, twoSided));

		// Opaque textured material at hdr brightness, white when no texture is given
		public static Material TexTint(Texture tex, float hdr = 1.3f, bool twoSided = false)
			=> Get("textint" + (tex ? tex.name : "none") + hdr.ToString("0.##") + twoSided,
				() => MakeUnlit(0, tex ? tex : NrTex.White, new Color(hdr, hdr, hdr, 1f), 0f, twoSided));

		// fully cut away - draws nothing
		public static Material Nothing
			=> Get("nothing", () => MakeUnlit(1, NrTex.White, new Color(0f, 0f, 0f, 0f), 0.5f, false));

		// noise cutout for eroded shells
		public static Material Erode(float hdr = 2f)
			=> Get("erode" + hdr.ToString("0.##"), () => MakeUnlit(1, NrTex.Noise, Hdr(hdr), 0.205f, true));

		// additive textured material
		public static Material Add(Texture2D tex, float hdr = 2f)
			=> Get("add" + tex.name + hdr.ToString("0.##"), () => MakeUnlit(4, tex, Hdr(hdr), 0f, false));

		private static Color Hdr(float k) => new Color(k, k, k, 1f);

		/// <summary>
		/// Not cached: every call makes a new fade material, drawn with no culling when backFaces
		/// is set, with its queue moved from 3000 by queueOffset.
		/// </summary>
		public static Material Translucent(Color c, int queueOffset = 0, bool backFaces = false)
		{
			var m = MakeUnlit(2, NrTex.White, c, 0f, false);
			m.SetFloat("_Cull", backFaces ? 0f : 2f);
			m.renderQueue = 3000 + queueOffset;
			m.name = "JJK_nrfx_translucent";
			return m;
		}

		// opaque matte hull
		public static Material Hull(Color c)
		{
			var m = MakeUnlit(0, NrTex.White, c, 0f, false);
			m.SetFloat("_Cull", 1f); // back faces only
			m.name = "JJK_nrfx_hull";
			return m;
		}

		// matte lit Standard material
		public static Material Lit(Color c)
			=> Get("lit" + ColorUtility.ToHtmlStringRGB(c), () =>
			{
				var m = new Material(Standard) { color = c };
				m.SetFloat("_Glossiness", 0f); m.SetFloat("_Metallic", 0f);
				m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); m.SetFloat("_SpecularHighlights", 0f);
				return m;
			});

		// matte lit Standard material with a little self-emission
		public static Material Earth(Color c, float self = 0.4f)
			=> Get("earth" + ColorUtility.ToHtmlStringRGB(c) + self.ToString("0.##"), () =>
			{
				var m = new Material(Standard) { color = c };
				m.SetFloat("_Glossiness", 0f); m.SetFloat("_Metallic", 0f);
				m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); m.SetFloat("_SpecularHighlights", 0f);
				m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * self);
				m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
				return m;
			});

		public static Material Dust(Color c) => Earth(c, 0.3f);

		// opaque lit particle material on the white texture
		public static Material LitTint()
			=> Get("littint", () =>
			{
				var m = new Material(Surface);
				m.SetFloat("_Mode", 0f); m.SetOverrideTag("RenderType", "Opaque");
				m.SetFloat("_SrcBlend", 1f); m.SetFloat("_DstBlend", 0f); m.SetFloat("_ZWrite", 1f);
				m.SetFloat("_Glossiness", 0f); m.SetFloat("_Metallic", 0f);
				m.SetTexture("_MainTex", NrTex.White);
				m.renderQueue = 2000;
				return m;
			});

		// _Mode 0/1/2/4 = Opaque/Cutout/Fade/Add.
		public static Material MakeUnlit(int mode, Texture tex, Color color, float cutoff, bool twoSided)
		{
			var m = new Material(Unlit);
			m.SetFloat("_Mode", mode);
			m.SetTexture("_MainTex", tex);
			m.SetColor("_Color", color);
			m.SetFloat("_Cull", twoSided ? 0f : 2f);
			// All three alpha keywords are cleared first, so each mode ends up with only the
			// keyword it enables.
			m.DisableKeyword("_ALPHATEST_ON");
			m.DisableKeyword("_ALPHABLEND_ON");
			m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			switch (mode)
			{
				// Cutout: alpha is tested against cutoff with depth writes on, at queue 2450,
				// between opaque and transparent.
				case 1:
					m.SetOverrideTag("RenderType", "TransparentCutout");
					m.EnableKeyword("_ALPHATEST_ON");
					m.SetFloat("_Cutoff", cutoff);
					m.SetFloat("_SrcBlend", (float)BlendMode.One); m.SetFloat("_DstBlend", (float)BlendMode.Zero);
					m.SetFloat("_ZWrite", 1f);
					m.renderQueue = 2450;
					break;
				case 2:
					m.SetOverrideTag("RenderType", "Transparent");
					m.EnableKeyword("_ALPHABLEND_ON");
					m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
					m.SetFloat("_ZWrite", 0f);
					m.renderQueue = 3000;
					break;
				case 4:
					m.SetOverrideTag("RenderType", "Transparent");
					m.EnableKeyword("_ALPHABLEND_ON");
					m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha); m.SetFloat("_DstBlend", (float)BlendMode.One);
					m.SetFloat("_ZWrite", 0f);
					m.renderQueue = 3000;
					break;
				// Mode 0 and any value without its own case, such as 3, end up opaque.
				default:
					m.SetOverrideTag("RenderType", "Opaque");
					m.SetFloat("_SrcBlend", (float)BlendMode.One); m.SetFloat("_DstBlend", (float)BlendMode.Zero);
					m.SetFloat("_ZWrite", 1f);
					m.renderQueue = 2000;
					break;
			}
			return m;
		}
	}
}
