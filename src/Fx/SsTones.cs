/*
 * Supplies the effect style's fixed color tones and lazily builds its procedural textures. Each
 * texture is cached in a static field and rebuilt only when that field is unset or the texture has
 * been destroyed. The Kirin head is made in three steps: its polygons are scanline-filled into a
 * mask, a two-pass distance transform measures how far each inside texel lies from the edge, and
 * that distance is turned into banded alpha. The Rinnegan and ring textures are computed per texel
 * by a function passed to NrTex.Make.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx
{
	/// The effect style's color tones.
	public static class SsTones
	{
		public static readonly NrTone Chidori   = new NrTone("FFFFFF", "86E6FF", "0A8FE0", 2.4f);
		public static readonly NrTone ChidoriSp = new NrTone("FFFFFF", "8FD4FF", "2A6FE8", 2.4f);
		public static readonly NrTone Kirin     = new NrTone("FFFFFF", "A8EEFF", "1E8CE6", 2.6f);
		public static readonly NrTone Susanoo   = new NrTone("FFD8F8", "C24DFF", "4E169E", 1.6f);
		public static readonly NrTone Ripple    = new NrTone("DED6FF", "8C6CF2", "45309C", 1.6f);
		public static readonly NrTone Sharingan = new NrTone("FFB4B8", "F01428", "5A0410", 1.6f);
		public static readonly NrTone Ixrora     = new NrTone("FFFFFF", "AFA2FF", "3A20B8", 2.8f);
		public static readonly NrTone Steel     = new NrTone("FFFFFF", "C4D8F2", "52688E", 1.7f);

		public static readonly Color Black   = NrK.Hex("24090C");
		public static readonly Color BlackRim = NrK.Hex("A01020");
		public static readonly Color Ember   = NrK.Hex("FF3A22");
	}

	/// <summary>Procedurally drawn textures, built once and kept across scenes.</summary>
	public static class SsTex
	{
		static Texture2D kirin, rinne, ring;

		/// <summary>Kirin's head silhouette, drawn as banded contours: an outer rim, a guard
		/// band and an inner plate, with the eye cut in as an outline-toned hole.</summary>
		public static Texture2D KirinHead
		{
			get {
				// At 384 texels the band limits come out as 0.012 × 384 = 4.6 and 0.030 × 384 =
				// 11.5 texels in from the edge.
				if (!kirin) kirin = Bands("ssfx_kirin", 384, KirinPolys(), new[] { KirinEye }, 0.012f, 0.030f);
				return kirin;
			}
		}

		/// <summary>Rinnegan sight: concentric rings with tomoe.</summary>
		public static Texture2D Rinnegan
		{
			get {
				if (!rinne) rinne = NrTex.Make(256, 256, (x, y) => {
					// Centers the coordinates on the texture, so texels outside the unit radius
					// stay fully transparent.
					float px = x * 2 - 1, py = y * 2 - 1, r = Mathf.Sqrt(px * px + py * py), a = Mathf.Atan2(py, px);
					if (r > 1f) return 0f;
					float v = 0f;
					float[] rs = { 0.20f, 0.45f, 0.70f, 0.95f };
					float[] ws = { 0.045f, 0.040f, 0.040f, 0.050f };
					for (int i = 0; i < rs.Length; i++) {
						float d = Mathf.Abs(r - rs[i]);
						// Each ring fades linearly from 1 at its radius to 0.30 at its half-width,
						// and Max keeps the strongest of any overlapping rings. For example, r =
						// 0.47 is 0.02 from the 0.45 ring, which gives Lerp(1, 0.3, 0.5) = 0.65.
						if (d < ws[i]) v = Mathf.Max(v, Mathf.Lerp(1f, 0.30f, d / ws[i]));
					}
					if (r < 0.08f) v = 1f;
					// Three tomoe on each of the two inner rings; the second set is turned ~60 degrees.
					for (int g = 0; g < 2; g++) for (int i = 0; i < 3; i++) {
						// Heads are spaced 120 degrees apart on the rings at 0.45 and 0.70. The
						// second set is offset by 1.05 rad and both sets by 0.4 rad.
						float ga = i * Mathf.PI * 2f / 3f + g * 1.05f + 0.4f;
						var c = new Vector2(Mathf.Cos(ga), Mathf.Sin(ga)) * rs[g + 1];
						if ((new Vector2(px, py) - c).magnitude < 0.075f) v = 1f; // tomoe head
						// tail: an arc outside the head that narrows and dies toward its clockwise tip.
						float da = Mathf.DeltaAngle(ga * Mathf.Rad2Deg, a * Mathf.Rad2Deg) * Mathf.Deg2Rad;
						// The tail spans 0.55 rad behind the head and drifts outward by 0.02 per
						// radian. Its half-width shrinks from 0.06 to 0, so at da = -0.275 the
						// centre is 0.0055 out and the half-width is 0.03.
						if (da < 0 && da > -0.55f &&
							Mathf.Abs(r - rs[g + 1] - 0.020f * -da) < 0.060f * (1f + da / 0.55f)) v = 1f;
					}
					return v;
				}, "ssfx_rinnegan", TextureWrapMode.Clamp);
				return rinne;
			}
		}

		public static Texture2D Ring
		{
			get {
				if (!ring) ring = NrTex.Make(256, 256, (x, y) => {
					float r = Mathf.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f));
					// The value rises from 0.3 at radius 0.43 to 1 at 0.497; for example, r =
					// 0.4635 gives 0.65.
					return r > 0.500f || r < 0.430f ? 0f
						: Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(0.430f, 0.497f, r));
				}, "ssfx_ring", TextureWrapMode.Clamp);
				return ring;
			}
		}

		// Silhouette in normalized UV (x right, y up).
		static List<Vector2[]> KirinPolys()
		{
			// Fill only ever sets texels, so the parts form a union and the order they are added
			// does not matter.
			var p = new List<Vector2[]>();
			// upper guard, muzzle and dorsal mane
			p.Add(ahd(0f, .40f, .18f, .40f, .32f, .36f, .46f, .27f, .56f, .20f, .68f, .15f,
				.80f, .14f, .86f, .165f, .84f, .20f, .80f, .215f, .785f, .27f, .75f, .235f,
				.73f, .295f, .69f, .255f, .665f, .32f, .63f, .285f, .60f, .35f, .55f, .42f,
				.62f, .455f, .645f, .40f, .680f, .465f, .71f, .405f, .745f, .47f, .775f, .41f,
				.810f, .475f, .84f, .425f, .875f, .485f, .95f, .505f, .99f, .55f, .96f, .59f,
				.88f, .605f, .80f, .63f, .72f, .67f, .66f, .705f, .60f, .69f, .52f, .725f,
				.45f, .70f, .37f, .725f, .31f, .68f, .25f, .70f, .20f, .655f, .13f, .670f,
				.08f, .620f, 0f, .620f));
			// rear ear/neck sliver
			p.Add(ahd(.54f, .70f, .47f, .82f, .36f, .91f, .18f, .99f, .31f, .87f, .25f, .84f, .37f, .83f, .43f, .75f, .47f, .70f));
			// upper body + upper front leg
			p.Add(ahd(.63f, .69f, .60f, .81f, .53f, .90f, .42f, .975f, .49f, .875f, .44f, .85f, .53f, .81f, .56f, .715f));
			// flank + tail
			p.Add(ahd(.42f, .70f, .30f, .84f, .33f, .74f, .20f, .82f, .24f, .71f, .10f, .78f, .14f, .66f, 0f, .70f, 0f, .60f, .40f, .62f));
			// chest mane
			p.Add(ahd(.50f, .29f, .42f, .14f, .45f, .25f, .35f, .12f, .39f, .27f, .27f, .19f, .33f, .36f));
			return p;
		}

		/// <summary>The eye, cut into the head with the outer rim's tone.</summary>
		static readonly Vector2[] KirinEye =
		{
			new Vector2(.640f, .625f), new Vector2(.670f, .655f),
			new Vector2(.725f, .650f), new Vector2(.750f, .625f),
			new Vector2(.710f, .610f), new Vector2(.670f, .610f),
		};

		static Texture2D Bands(string name, int n, List<Vector2[]> polys, Vector2[][] holes, float d1, float d2)
		{
			var mask = new bool[n * n];
			foreach (var poly in polys) Fill(mask, n, poly, true);
			var holeMask = new bool[n * n];
			foreach (var h in holes) Fill(holeMask, n, h, true);
			var dist = new float[n * n];
			// Outside texels seed the transform at distance 0, and inside texels start effectively
			// infinite.
			for (int i = 0; i < dist.Length; i++) dist[i] = mask[i] ? 1e6f : 0f;
			for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
				int i = y * n + x; if (dist[i] == 0) continue;
				float d = dist[i];
				// The forward pass takes distances from left and upper neighbours. The image
				// border counts as outside at distance 1, so shapes that touch the edge still get
				// a rim.
				if (x > 0) d = Mathf.Min(d, dist[i - 1] + 1);     else d = Mathf.Min(d, 1);
				if (y > 0) d = Mathf.Min(d, dist[i - n] + 1);     else d = Mathf.Min(d, 1);
				if (x > 0 && y > 0) d = Mathf.Min(d, dist[i - n - 1] + 1.4142f);
				if (x < n - 1 && y > 0) d = Mathf.Min(d, dist[i - n + 1] + 1.4142f);
				dist[i] = d;
			}
			// The backward pass takes distances from right and lower neighbours. Together the two
			// passes give a chamfer distance, with diagonal steps costing 1.4142.
			for (int y = n - 1; y >= 0; y--) for (int x = n - 1; x >= 0; x--) {
				int i = y * n + x; if (dist[i] == 0) continue;
				float d = dist[i];
				if (x < n - 1) d = Mathf.Min(d, dist[i + 1] + 1); else d = Mathf.Min(d, 1);
				if (y < n - 1) d = Mathf.Min(d, dist[i + n] + 1); else d = Mathf.Min(d, 1);
				if (x < n - 1 && y < n - 1) d = Mathf.Min(d, dist[i + n + 1] + 1.4142f);
				if (x > 0 && y < n - 1) d = Mathf.Min(d, dist[i + n - 1] + 1.4142f);
				dist[i] = d;
			}
			var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = name };
			tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
			var px = new Color32[n * n];
			// Contour bands run inward from the silhouette edge.
			float t1 = d1 * n, t2 = d2 * n; // outer rim, guard band, inner plate
			for (int i = 0; i < px.Length; i++) {
				float v = 0f;
				if (mask[i]) v = dist[i] < t1 ? 0.40f : dist[i] < t2 ? 0.70f : 1f;
				// The eye overrides the band tone only where it lies inside the silhouette.
				if (holeMask[i] && mask[i]) v = 0.40f;
				px[i] = new Color32(255, 255, 255, (byte)(v * 255f));
			}
			tex.SetPixels32(px);
			// Builds the mipmaps and then drops the CPU copy, so these pixels cannot be edited
			// after this call.
			tex.Apply(true, true);
			Object.DontDestroyOnLoad(tex);
			return tex;
		}

		static void Fill(bool[] mask, int n, Vector2[] poly, bool value)
		{
			var xs = new List<float>();
			for (int y = 0; y < n; y++) {
				float cv = (y + 0.5f) / n;
				xs.Clear();
				for (int i = 0; i < poly.Length; i++) {
					var a = poly[i]; var b = poly[(i + 1) % poly.Length];
					// The half-open test counts a shared vertex once and skips horizontal edges,
					// which also avoids dividing by zero.
					if ((a.y <= cv && b.y > cv) || (b.y <= cv && a.y > cv))
						xs.Add(a.x + (cv - a.y) / (b.y - a.y) * (b.x - a.x));
				}
				xs.Sort();
				// Sorted crossings pair up by the even-odd rule.
				for (int i = 0; i + 1 < xs.Count; i += 2) {
					// A texel is filled when its centre lies between the two crossings. With n =
					// 384 and a crossing at 0.1, 38.4 - 0.5 rounds up to 38, and that texel's
					// centre is 38.5/384 ≈ 0.1003.
					int a0 = Mathf.Clamp(Mathf.CeilToInt(xs[i] * n - 0.5f), 0, n);
					int b1 = Mathf.Clamp(Mathf.FloorToInt(xs[i + 1] * n - 0.5f), -1, n - 1);
					for (int x = a0; x <= b1; x++) mask[y * n + x] = value;
				}
			}
		}

		internal static Vector2[] ahd(params float[] f)
		{
			// Values are read as x,y pairs, and an odd final value is dropped.
			var p = new Vector2[f.Length / 2];
			for (int i = 0; i < p.Length; i++) p[i] = new Vector2(f[i * 2], f[i * 2 + 1]);
			return p;
		}
	}
}
