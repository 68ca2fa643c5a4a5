using System;
using UnityEngine;

namespace NR.Fx
{
	// Summon-set helpers shared by the effect files: tagged inactive roots,
	// a float random range, ground probes and a few thin wrappers.
	public static class SnK
	{
		public const string Prefix = "JJK_snfx_";

		public static GameObject Root(string name, Vector3 pos, Quaternion rot)
		{
			var go = new GameObject(Prefix + name);
			go.SetActive(false);
			go.layer = 2;
			go.transform.SetPositionAndRotation(pos, rot);
			return go;
		}

		public static GameObject Root(string name, Vector3 pos) => Root(name, pos, Quaternion.identity);

		// Float random range
		public static float Rnd(float a, float b) => UnityEngine.Random.Range(a, b);

		public static Vector3 Ground(Vector3 p) => NrK.Ground(p, out _);

		public static Vector3 Ground(Vector3 p, out Vector3 n) => NrK.Ground(p, out n);

		// Height above the ground below the point. A miss is a large value so
		// the caller's gates fire on open ground.
		public static float Above(Vector3 p)
		{
			// Starts the probe 0.2 above the point so a point resting on the ground still hits it.
			if (Combat.StaticCast(p + Vector3.up * 0.2f, Vector3.down, 40f, out var hit, 0f))
				return p.y - hit.point.y;
			// Stands for no ground within reach of the probe.
			return 99f;
		}

		// The XZ direction of v, or the fallback when it is too short
		public static Vector3 Flat(Vector3 v, Vector3 fallback)
		{
			v.y = 0f;
			// A vector near vertical or zero has no usable XZ direction, so the fallback is used.
			return v.sqrMagnitude > 1e-6f ? v.normalized : fallback;
		}

		public static void Shake(Vector3 at, float amount) => NrK.Shake(at, amount);

		// Particles drawn inward to the source. Short stretched streaks on a
		// sphere of radius R; the root follows the follow target when one is given.
		public static GameObject Gather(Transform follow, Vector3 pos, float R, float seconds, NrTone tone,
			float rate, float width = 1f)
		{
			// Clamped to 0.1 to 8s so zero or huge spans still give a bounded effect.
			seconds = Mathf.Clamp(seconds, 0.1f, 8f);
			var obj = Root("gather", follow ? follow.position : pos);
			if (follow)
				obj.AddComponent<NrFollow>().target = follow;
			// Life grows with radius but stays within 0.2 to 0.42s; R = 4 gives 0.28s.
			float life = Mathf.Clamp(0.18f + R * 0.025f, 0.2f, 0.42f);
			// Inward speed of R / life means a streak born on the sphere reaches the centre at the
			// end of its life.
			new NrP(obj.transform, "streaks")
				.Local().Duration(seconds)
				.Rate(rate).Life(life * 0.85f, life)
				.Speed(-R / life, -R / life * 0.85f)
				.Size(0.03f * width, 0.06f * width)
				.Sphere(R, 0f)
				.Stretch(NrMat.Cut(NrTex.Dot, 0.30f, tone.glow * 1.4f, true), 7f, 0f)
				.Color(tone.core, tone.body)
				.SizeOver(NrCurves.C(new[] { 0f, .3f, .3f, 1, 1, 0 }))
				.Max(600);
			// Kept until the last streak born at the end of the span has died, plus a small
			// margin.
			return NrK.Go(obj, seconds + life + 0.2f);
		}

		// Rock chunks and dust coming up from the ground under the summon
		// for the given number of seconds.
		public static GameObject Rumble(Vector3 pos, float radius, float seconds, float strength = 1f)
		{
			seconds = Mathf.Clamp(seconds, 0.2f, 8f);
			var g = Ground(pos, out var n);
			var obj = Root("rumble", g, Quaternion.FromToRotation(Vector3.up, n));
			var t = obj.transform;
			// Strength is clamped to 0.3 to 3, which scales both emission rates and the shake.
			float k = Mathf.Clamp(strength, 0.3f, 3f);
			var innerRate = new NrP(t, "pebbles")
				.Duration(seconds).Rate(26f * k)
				.Life(0.35f, 0.6f).Speed(0f, 0.2f)
				.Size(0.05f, 0.14f)
				.Circle(radius, 1f).At(Vector3.up * 0.05f)
				.Rot3D().Vel(Vector3.up * 2.6f).Gravity(1.6f)
				.Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks)
				.Spin3D(260f).SizeOver(NrCurves.Hold).Max(160).ps.emission;
			// The rate curve ramps up from zero over the first quarter of the span, then holds.
			innerRate.rateOverTime = new ParticleSystem.MinMaxCurve(26f * k,
				NrCurves.C(new[] { 0f, .25f, 1, 1 }));
			var outerRate = new NrP(t, "dust")
				.Duration(seconds).Rate(12f * k)
				.Life(0.6f, 1f).Speed(0.3f, 0.9f)
				.Size(0.25f, 0.5f)
				.Circle(radius, 1f).At(Vector3.up * 0.15f)
				.Rot3D().Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
				.SizeOver(NrCurves.PopLate).Force(Vector3.up * 0.8f).Spin3D(30f)
				.Max(120).ps.emission;
			outerRate.rateOverTime = new ParticleSystem.MinMaxCurve(12f * k,
				NrCurves.C(new[] { 0f, .2f, 1, 1 }));
			// A little shake every 0.22s of the span, growing toward the end
			float next = 0f;
			NrK.Driver(obj).ticks.Add(t2 =>
			{
				// Ignores ticks past the span and ticks before the next scheduled shake time.
				if (t2 >= seconds || t2 < next)
					return;
				next = t2 + 0.22f;
				// Shake runs from 1.5 at the start toward 5.5 at the end, times k; k = 2 ends near
				// 11.
				Shake(g, (1.5f + 4f * (t2 / seconds)) * k);
			});
			// The extra 1.2s lets dust with up to 1s life finish after emission stops.
			return NrK.Go(obj, seconds + 1.2f);
		}

		// A short star flash plus a small white disc, centred where a blow lands
		public static void Flash(Transform tr, Vector3 local, float size, Color core, float hdr = 3f,
			bool eight = true)
		{
			new NrP(tr, "flash_star").Life(0.08f, 0.08f).Size(size, size).Burst(1, 0)
				.Point().Roll().At(local)
				.Billboard(NrMat.Cut(eight ? NrTex.Star8 : NrTex.Star, 0.5f, hdr, true))
				.Color(core);
			new NrP(tr, "flash_disc").Life(0.06f, 0.06f).Size(size * 0.45f, size * 0.45f).Burst(1, 0)
				.Point().At(local).Billboard(NrMat.Cut(NrTex.Disc, 0.5f, hdr, true))
				.Color(Color.white).SizeOver(NrCurves.Shrink);
		}

		// An expanding flat band on the ground, colour going hot to dark as it thins
		public static void GroundRing(Transform tr, Vector3 local, float diameter, float life, NrTone tone,
			float hdr = 1.6f, bool thin = true)
		{
			// Y size 1 leaves the band flat while X and Z take the diameter.
			new NrP(tr, "ground_ring").Life(life, life).Size3(new Vector3(diameter, 1, diameter))
				.Burst(1, 0).Point().At(local + Vector3.up * 0.08f)
				.Mesh(NrMat.Flat(hdr, true), new[] { thin ? NrMesh.BandThin : NrMesh.Band })
				.SizeOver(NrCurves.Shock)
				.Steps((0f, tone.core), (0.22f, tone.body), (0.6f, tone.dark)).MaxSize(2000);
		}

		// A burst of flame blobs fading through core, body and dark tones.
		// r = spot radius around the root.
		public static NrP Flames(Transform tr, string name, int n, float r,
			float speedMin, float speedMax, float sizeMin, float sizeMax,
			NrTone tone, float hdr = 1.5f, float lifeMin = 0.35f, float lifeMax = 0.7f)
		{
			return new NrP(tr, name).Life(lifeMin, lifeMax)
				.Speed(speedMin, speedMax).Size(sizeMin, sizeMax).Burst(n, 0)
				.Sphere(r, 1f).Rot3D().Mesh(NrMat.Flat(hdr, true), NrMesh.Blobs)
				.Steps((0f, tone.core), (0.2f, tone.body), (0.65f, tone.dark))
				.SizeOver(NrCurves.C(new[] { 0f, 0.4f, .12f, 1, 1, 0 }))
				.Drag(0.14f, 0f, 0f).Force(Vector3.up * 4f).Spin3D(140f);
		}

		public static void DustRing(Transform tr, float radius, float speed, int n, float size, float life)
		{
			NrFx.DustRing(tr, radius, speed, n, size, life);
		}

		public static void Pebbles(Transform tr, int n, float speed, float size)
		{
			NrFx.Pebbles(tr, n, speed, size);
		}

		// Dark ball + warm gold rim, given a size. Returns the root
		public static GameObject Orb(string name, Transform parent, float diameter, float edge = 0.12f)
		{
			var go = new GameObject(name);
			go.layer = 2;
			if (parent)
				go.transform.SetParent(parent, false);
			go.transform.localScale = Vector3.one * diameter;
			MdK.Obj("ball", go.transform, NrMesh.Ball, SnMat.Orb, true);
			MdK.Obj("edge", go.transform, NrMesh.Ball, SnMat.OrbEdge, false).transform.localScale =
				Vector3.one * (1f + edge);
			return go;
		}

		// Runs an action at a time offset on the given root
		public static void At(GameObject root, float at, Action a) => NrK.At(root, at, a);

		// A crater whose kind is picked from the radius
		public static GameObject Crater(Vector3 pos, float radius, float power)
		{
			// Radius above 8.5 gives Giant, below 1.4 Classic, otherwise Pit.
			return Make(radius > 8.5f ? CraterKind.Giant : radius < 1.4f ? CraterKind.Classic : CraterKind.Pit,
				pos, radius, power, Vector3.down);
		}

		/// <summary>
		/// Exceptions are logged and turned into a null result, so callers must handle null.
		/// </summary>
		public static GameObject Make(CraterKind kind, Vector3 pos, float radius, float power, Vector3 dir)
		{
			try
			{
				return Craters.Make(kind, pos, radius, power, dir);
			}
			catch (Exception e)
			{
				NRPlugin.Log.LogWarning("sn crater: " + e.Message);
				return null;
			}
		}

		// A thin vertical column mesh used by Pillar
		static Mesh column;

		static Mesh Column
		{
			get
			{
				if (column)
					return column;
				var b = new MdBuild { ambient = 1f, direct = 0f };
				// Unit-height tube, narrowing toward the top, so Y scale sets the height directly.
				b.Tube(new[] { Vector3.zero, Vector3.up * 0.5f, Vector3.up },
					new[] { 0.5f, 0.5f, 0.42f }, 10, (i, s) => Color.white, 0f, 0, false);
				column = b.Make("sn_column");
				// Kept across scene loads because the mesh is built only once.
				UnityEngine.Object.DontDestroyOnLoad(column);
				return column;
			}
		}

		// Three nested columns (core, body, foot) that grow, hold, then shrink away
		public static void Pillar(Transform tr, Vector3 local, float width, float height,
			float life, NrTone tone)
		{
			var host = new GameObject("pillar");
			host.layer = 2;
			host.transform.SetParent(tr, false);
			host.transform.localPosition = local;
			var core = MdK.Obj("core", host.transform, Column, NrMat.Tint(tone.core, 2.6f, true), false);
			var body = MdK.Obj("body", host.transform, Column, NrMat.Tint(tone.body, 1.7f, true), false);
			var foot = MdK.Obj("foot", host.transform, Column, NrMat.Tint(tone.dark, 1.4f, true), false);
			// Core is thinner and slightly taller than the body so it shows through at the top.
			core.AddComponent<SnPillarPart>().Setup(width * 0.45f, height * 1.04f, life, 0);
			body.AddComponent<SnPillarPart>().Setup(width, height, life, 0.02f);
			// Foot is wide and low and ends earlier than the other parts.
			foot.AddComponent<SnPillarPart>().Setup(width * 1.7f, height * 0.18f, life * 0.8f, 0.03f);
		}

		// A radiating crack fan on the ground
		public static void Cracks(Vector3 at, float r0, float len, int count, float life)
		{
			try
			{
				// Exceptions are logged and dropped so a crack failure does not stop the caller.
				NrCrater.CrackFan(Ground(at, out var n), n, Vector3.forward, 180f, r0, len, count, life);
			}
			catch (Exception e)
			{
				NRPlugin.Log.LogWarning("sn cracks: " + e.Message);
			}
		}
	}

	// One part of SnK.Pillar - grows to full height, swells and settles,
	// then thins away and is switched off.
	public class SnPillarPart : MonoBehaviour
	{
		float w, h, life, delay, t;

		public void Setup(float width, float height, float life, float delay)
		{
			w = width;
			h = height;
			// Life is held at 0.1s or more so the progress division never uses zero.
			this.life = Mathf.Max(0.1f, life);
			this.delay = delay;
			// Starts near zero scale so the part is hidden until its delay has passed.
			transform.localScale = new Vector3(0.001f, 0.001f, 0.001f);
		}

		void Update()
		{
			t += Time.deltaTime;
			// Progress runs 0 to 1 over life after the delay; below 0 the part waits.
			var p = (t - delay) / life;
			if (p < 0f)
				return;
			if (p >= 1f)
			{
				// Switched off rather than destroyed once the life is over.
				gameObject.SetActive(false);
				return;
			}
			float g = Mathf.Clamp01(p / 0.12f);
			// Height eases out over the first 12% of life; at p = 0.06 it is already 0.75.
			g = 1f - (1f - g) * (1f - g);
			// Width swells to 1.25 by 18%, settles to 1 by 40%, then thins to zero on a 1.6 power
			// curve.
			float v = p < 0.18f
				? Mathf.Lerp(0.2f, 1.25f, p / 0.18f)
				: p < 0.40f
					? Mathf.Lerp(1.25f, 1f, (p - 0.18f) / 0.22f)
					: Mathf.Lerp(1f, 0f, Mathf.Pow((p - 0.40f) / 0.60f, 1.6f));
			transform.localScale = new Vector3(w * v, h * g, w * v);
		}
	}
}
