/*
 * Drops a stream of boulders onto the ground around a centre point and breaks each one on impact.
 * Make fixes the centre, radius, duration and one shared rock material, tinted toward the ground
 * colour there. Each Update first spawns a rock if one is due, then moves every falling rock by
 * hand under gravity and lands those that reach their ground height. The controller removes itself
 * once spawning has ended and every rock has landed, or soon after battle ends.
 */
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;
namespace NR.Fx {
	// Rock rain: boulders drop over a circle, break on landing and shake the ground.
	public class SxRockRain : MonoBehaviour {
		class Rock {
			public Transform t;
			public Vector3 vel;
			public Vector3 spin;
			public float size;
			/// <summary>
			/// Ground height found once at spawn; the landing test compares against it instead of
			/// probing the ground each frame.
			/// </summary>
			public float groundY;
			public Mesh mesh;
		}
		readonly List<Rock> rocks = new List<Rock>();
		Vector3 centre;
		float radius;
		float seconds;
		float t;
		float next;
		Material mat;

		public static SxRockRain Make(Vector3 centre, float radius, float seconds) {
			var go = SxK.Live("rock_rain", centre);
			var ctrl = go.AddComponent<SxRockRain>();
			ctrl.centre = centre; ctrl.radius = Mathf.Max(2f, radius); ctrl.seconds = Mathf.Max(0.2f, seconds);
			var c = Color.Lerp(GroundColor.Sample(centre, Vector3.up, 8f), NrTones.Rock, 0.4f); c.a = 1f; // tinted toward the ground under the circle
			ctrl.mat = NrMat.Earth(c, 0.6f);
			return ctrl;
		}
		void Update() {
			float dt = Time.deltaTime;
			t += dt;
			if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
			// Spawning stops at seconds, but falling rocks keep updating until they land.
			if (t < seconds && t >= next) {
				next = t + UnityEngine.Random.Range(0.05f, 0.12f);
				// The offset is random on each axis separately, so drops cover a square of
				// half-width radius around centre.
				var at = SxK.Ground(centre + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, UnityEngine.Random.Range(-1f, 1f)) * radius + Vector3.up * 30f);
				// Base size 0.8 to 2, and about one rock in seven is scaled by 1.6, so the largest
				// reach 3.2.
				float size = UnityEngine.Random.Range(0.8f, 2f) * (UnityEngine.Random.value < 0.15f ? 1.6f : 1f); // a few big ones, not all the same
				var mesh = MdMesh.Rock(UnityEngine.Random.Range(1, 12), 1, 0.24f);
				var go = MdK.Obj("JJK_sxfx_rain_rock", null, mesh, mat);
				go.transform.position = at + Vector3.up * UnityEngine.Random.Range(22f, 34f);
				go.transform.rotation = UnityEngine.Random.rotation;
				go.transform.localScale = new Vector3(size * UnityEngine.Random.Range(0.85f, 1.3f), size * UnityEngine.Random.Range(0.6f, 1f), size * UnityEngine.Random.Range(0.85f, 1.3f));
				rocks.Add(new Rock { t = go.transform, vel = Vector3.down * UnityEngine.Random.Range(14f, 22f) + new Vector3(UnityEngine.Random.Range(-2f, 2f), 0, UnityEngine.Random.Range(-2f, 2f)),
					spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(90f, 300f), size = size, groundY = at.y, mesh = mesh });
			}
			int hits = 0;
			// Walks backwards so RemoveAt does not skip the next rock.
			for (int i = rocks.Count - 1; i >= 0; i--) {
				var rk = rocks[i];
				if (!rk.t) { rocks.RemoveAt(i); continue; }
				rk.vel += Vector3.down * 40f * dt;
				rk.t.position += rk.vel * dt;
				rk.t.Rotate(rk.spin * dt, Space.World);
				// Lands when the rock's lower part, 0.35 of its size below centre, reaches the
				// ground; a size-2 rock lands at groundY + 0.7.
				if (rk.t.position.y - rk.size * 0.35f <= rk.groundY) {
					var hit = rk.t.position; hit.y = rk.groundY + rk.size * 0.35f;
					Land(hit, rk.size);
					// The boulder breaks into chunks on landing.
					MdChunk.Throw(hit, new Vector3(rk.vel.x * 0.2f, UnityEngine.Random.Range(1f, 2.5f), rk.vel.z * 0.2f), rk.size, mat, UnityEngine.Random.Range(8f, 12f), rk.mesh);
					Destroy(rk.t.gameObject);
					rocks.RemoveAt(i);
					hits++;
				}
			}
			// One shake per frame for all landings together: 1 hit gives 4, 3 or more give the cap
			// of 8.
			if (hits > 0) SxK.Shake(centre, Mathf.Min(8f, 2f + hits * 2f));
			if (t > seconds + 3f && rocks.Count == 0) Destroy(gameObject);
		}
		static void Land(Vector3 p, float size) {
			var go = SxK.Root("rain_hit", p);
			float s = Mathf.Max(0.4f, size);
			new NrP(go.transform, "dust").Life(0.4f, 0.8f).Speed(2.5f * s, 5.5f * s).Size(0.3f * s, 0.6f * s).Burst(6)
				.Circle(s * 0.35f, 0f, true, 360f).At(Vector3.down * s * 0.25f).Rot3D()
				.Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate).Drag(0.12f).Force(Vector3.up * 0.6f).Spin3D(40f);
			new NrP(go.transform, "chips").Life(0.5f, 0.9f).Speed(2f * s, 5f * s).Size(0.05f * s, 0.12f * s).Burst(5).Cone(50f, s * 0.3f).Gravity(2.5f).Rot3D()
				.Mesh(NrMat.Earth(NrTones.Rock, 0.4f), NrMesh.Rocks).SizeOver(NrCurves.Hold).Spin3D(300f);
			SxK.Go(go, 1.1f);
		}
		void OnDestroy() {
			// Clears rocks still in the air so none are left behind.
			foreach (var rk in rocks) if (rk.t) Destroy(rk.t.gameObject);
		}
	}
}
