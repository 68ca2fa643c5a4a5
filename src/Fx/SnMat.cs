/*
 * Builds the summon set's materials with HDR brightness folded into the colour. Keep and Orb cache
 * what they build, rebuild it if it was destroyed, and mark it to survive scene loads, while See
 * and Opaque are not cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
	// Materials for the summon set, cached under their own keys and
	// kept alive across scene changes.
	public static class SnMat
	{
		static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

		static Material Keep(string key, Func<Material> make)
		{
			// The `&& m` check is Unity's destroyed-object test, so a stale entry falls through
			// and is replaced.
			if (cache.TryGetValue(key, out var m) && m)
				return m;
			m = make();
			m.name = SnK.Prefix + key;
			UnityEngine.Object.DontDestroyOnLoad(m);
			cache[key] = m;
			return m;
		}

		// The summon's black ball with a warm gold rim on it
		static Material orb;
		public static Material Orb
		{
			get
			{
				if (orb)
					return orb;
				orb = MdMat.OrbLike(SnTones.OrbBlack, new Color(0.20f, 0.155f, 0.055f), 0.32f);
				orb.name = SnK.Prefix + "orb";
				UnityEngine.Object.DontDestroyOnLoad(orb);
				return orb;
			}
		}

		public static Material OrbEdge => MdMat.Edge(SnTones.Gold.body, 1.5f);

		public static Material Solid(float hdr) => NrMat.Flat(hdr, false);

		/// <summary>
		/// The key joins hex RGB with hdr to two decimals: pure red at 1.5 gives "hullFF00001.5",
		/// so nearby hdr values share one material.
		/// </summary>
		public static Material Hull(Color c, float hdr) => Keep("hull" + ColorUtility.ToHtmlStringRGB(c) +
			hdr.ToString("0.##"), () => NrMat.Hull(new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f)));

		public static Material See(Color c, float hdr, float alpha, int cull, bool zwrite, int queue)
		{
			var m = NrMat.MakeUnlit(2, NrTex.White, new Color(c.r * hdr, c.g * hdr, c.b * hdr, alpha), 0f, false);
			m.SetFloat("_Cull", cull);
			m.SetFloat("_ZWrite", zwrite ? 1f : 0f);
			m.renderQueue = queue;
			m.name = SnK.Prefix + "see";
			return m;
		}

		public static Material Opaque(Color c, float hdr, int queue, int cull = 2)
		{
			var m = NrMat.MakeUnlit(0, NrTex.White, new Color(c.r * hdr, c.g * hdr, c.b * hdr, 1f), 0f, false);
			m.SetFloat("_Cull", cull);
			m.renderQueue = queue;
			m.name = SnK.Prefix + "opaque";
			return m;
		}

		public static void SetColour(Material m, Color c, float hdr, float alpha = 1f)
		{
			// Null or destroyed materials are skipped.
			if (m)
				m.SetColor("_Color", new Color(c.r * hdr, c.g * hdr, c.b * hdr, alpha));
		}
	}
}
