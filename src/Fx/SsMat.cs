using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
	/// <summary>The style's materials. Shared variants are cached by their parameters so
	/// repeated effects reuse one instance instead of creating a new material each time.</summary>
	public static class SsMat
	{
		static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

		static Material Keep(string key, System.Func<Material> make)
		{
			// The Unity null check also replaces cached materials that have been destroyed.
			if (cache.TryGetValue(key, out var m) && m) return m;
			m = make();
			m.name = "DRALELIA_ssfx_" + key;
			Object.DontDestroyOnLoad(m);
			cache[key] = m;
			return m;
		}

		/// <summary>Opaque unlit material over the palette texture, cached by intensity.</summary>
		public static Material Shelled(float hdr)
		{
			// The key rounds to two decimals, so intensities that differ by less than that share
			// one material.
			return Keep("shelled" + hdr.ToString("0.##"), () =>
				NrMat.MakeUnlit(0, SsPal.Tex, new Color(hdr, hdr, hdr, 1f), 0f, false));
		}

		/// <summary>Transparent tint: unlit, back-face culled, at the given render queue.</summary>
		public static Material Chakra(Color c, float hdr, float alpha, Texture tex, int queue)
		{
			// Not cached: each call makes a new material, which the caller owns.
			var m = NrMat.MakeUnlit(2, tex ? tex : NrTex.White,
				new Color(c.r * hdr, c.g * hdr, c.b * hdr, alpha), 0f, false);
			m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
			m.renderQueue = queue;
			m.name = "DRALELIA_ssfx_chakra";
			return m;
		}

		/// <summary>Opaque unlit edge material, back-face culled, at the given render queue.</summary>
		public static Material Edge(Color c, float hdr, int queue = 2950)
		{
			var m = NrMat.MakeUnlit(0, NrTex.White, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f), 0f, false);
			m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
			m.renderQueue = queue;
			m.name = "DRALELIA_ssfx_edge";
			return m;
		}

		/// <summary>Alpha-cut unlit material over a prepared texture, color multiplied by its
		/// intensity.</summary>
		public static Material Band(Texture2D tex, float cut, Color c, float hdr, int queue)
		{
			// Keyed by everything that reaches the shader.
			return Keep("band" + tex.name + cut.ToString("0.##") + ColorUtility.ToHtmlStringRGB(c) + hdr.ToString("0.##") + queue,
				() => {
					// The material is only created on a cache miss, so it is keyed before the
					// intensity is baked into its color.
					var m = NrMat.MakeUnlit(1, tex, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f), cut, true);
					m.renderQueue = queue;
					return m;
				});
		}
	}

	/// <summary>A 64-texel palette texture. Each distinct color gets one texel, addressed by a
	/// UV at that texel's center; once full, further colors share the last texel.</summary>
	public static class SsPal
	{
		const int N = 64;
		static readonly List<Color> cols = new List<Color>();
		static Texture2D tex;

		public static Texture2D Tex
		{
			get {
				if (tex) return tex;
				// Created with any colors already registered; unused texels are white.
				var t = new Texture2D(N, 1, TextureFormat.RGBA32, false) { name = "ssfx_palette" };
				t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
				tex = t;
				var px = new Color[N];
				for (int i = 0; i < N; i++) px[i] = i < cols.Count ? cols[i] : Color.white;
				tex.SetPixels(px); tex.Apply(false, false);
				Object.DontDestroyOnLoad(tex);
				return tex;
			}
		}

		public static Vector2 Uv(Color c)
		{
			// Alpha is ignored. Colors within a summed RGB difference of 0.004 reuse the existing
			// texel.
			c.a = 1f;
			int i = cols.FindIndex(x => Mathf.Abs(x.r - c.r) + Mathf.Abs(x.g - c.g) + Mathf.Abs(x.b - c.b) < 0.004f);
			if (i < 0) {
				// Once 64 colors are registered, any new color maps to the last texel without
				// changing it.
				if (cols.Count >= N) i = N - 1;
				else { cols.Add(c); i = cols.Count - 1; var t = Tex; t.SetPixel(i, 0, c); t.Apply(false, false); }
			}
			// Samples the texel center, for example index 3 gives u = 3.5 / 64 ≈ 0.0547, so point
			// filtering returns exactly that color.
			return new Vector2((i + 0.5f) / N, 0.5f);
		}
	}
}
