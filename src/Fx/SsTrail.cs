using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NR.Fx
{
	/// A short-lived ribbon that follows a sword blade's two end points, sampled every
	/// LateUpdate so the ribbon's free end moves with the blade itself. Released trails
	/// linger through their own life until the retained samples run out.
	public class SsTrail : MonoBehaviour
	{
		struct Sample
		{
			public Vector3 a, b;
			public float time;
		}

		/// Maximum time a sampled point remains on the ribbon.
		public static float Keep = 0.11f;

		/// <summary>
		/// Returns null when no sword is given. Duration is clamped to at least 0.05 s. Both
		/// endpoint overrides must be supplied together, or the blade is measured from its meshes.
		/// </summary>
		public static SsTrail Make(Transform sword, float seconds, bool lightning,
			Vector3? baseLocal, Vector3? tipLocal)
		{
			if (sword == null) return null;
			var go = new GameObject("DRALELIA_ssfx_sword_trail");
			go.layer = 2; // Ignore Raycast: a trail behind the blade is not a hit target
			// Kept inactive while components are added, so LateUpdate cannot run before the mesh
			// and renderer exist.
			go.SetActive(false);
			var t = go.AddComponent<SsTrail>();
			t.sword = sword;
			t.seconds = Mathf.Max(0.05f, seconds);
			t.lightning = lightning;
			t.tone = lightning ? (SsFx.SixPaths ? SsTones.ChidoriSp : SsTones.Chidori) : SsTones.Steel;
			if (!lightning && sword.GetComponentInParent<SsSusanooSkin>() != null) t.tone = SsTones.Susanoo;

			if (baseLocal.HasValue && tipLocal.HasValue) {
				t.baseL = baseLocal.Value; t.tipL = tipLocal.Value;
			} else {
				Blade(sword, out t.baseL, out t.tipL);
			}

			go.AddComponent<MeshFilter>();
			var mr = go.AddComponent<MeshRenderer>();
			// One material per submesh, matching the three bands Build writes (submesh 0 core, 1
			// body, 2 dark); the brightest intensity goes to the core.
			mr.sharedMaterials = new[]
			{
				NrMat.Flat(lightning ? 2.6f : 2.2f, true),
				NrMat.Flat(lightning ? 1.4f : 1.3f, true),
				NrMat.Flat(1.0f, true),
			};
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
			mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			t.mesh = new Mesh { name = "DRALELIA_ssfx_trail" };
			// The mesh is rebuilt every frame, so it is marked dynamic.
			t.mesh.MarkDynamic();
			go.GetComponent<MeshFilter>().sharedMesh = t.mesh;

			if (lightning) {
				// Internal discharge reaches the actual blade ends and follows their motion.
				t.bolts = SsBolts.Make(go.transform, "blade_bolts", t.tone, 2.8f, 1.5f, 1.0f);
				// The trail owns the bolt emitter and removes it with its own GameObject.
				t.bolts.autoDestroy = false;
				var sh = new NrP(go.transform, "shed").Loop(1f).Rate(70f).Life(0.12f, 0.28f)
					.Speed(1f, 4f).Size(0.03f, 0.055f).Gravity(0.5f)
					.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f, true), 0f, 0f).Color(t.tone.core, t.tone.body)
					.SizeOver(NrCurves.Shrink).Drag(0.2f).Max(200);
				var sm = sh.ps.shape;
				sm.enabled = true;
				sm.shapeType = ParticleSystemShapeType.Box;
				sm.randomDirectionAmount = 1f;
				t.shed = sh.ps;
			}
			FxUtil.SetLayer(go);
			go.SetActive(true);
			return t;
		}

		/// <summary>Local-space blade endpoints. Transform bounds are not the geometry extent,
		/// so measure the mesh vertices in the sword's local space instead, then orient the
		/// ribbon from handle to tip.</summary>
		static void Blade(Transform sword, out Vector3 b, out Vector3 tip)
		{
			var have = false;
			var world = new Bounds(Vector3.zero, Vector3.zero);
			foreach (var mf in sword.GetComponentsInChildren<MeshFilter>(true))
			{
				// Objects named with the "_ssdepth" suffix are skipped so they do not widen the
				// measured extent.
				if (mf.sharedMesh == null || mf.name.EndsWith("_ssdepth")) continue; // writer quad, not geometry
				var local = mf.sharedMesh.bounds;
				// Maps each child mesh's local bounds into the sword's local space, so the result
				// is fixed to the weapon and ignores its world rotation.
				Matrix4x4 m = sword.worldToLocalMatrix * mf.transform.localToWorldMatrix;
				for (int i = 0; i < 8; i++)
				{
					var corner = local.center + Vector3.Scale(local.extents,
						new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
					var p = m.MultiplyPoint3x4(corner);
					if (!have) { world = new Bounds(p, Vector3.zero); have = true; }
					else world.Encapsulate(p);
				}
			}
			if (!have) { // no visible mesh: fall back to the fighter-side socket
				var parent = sword.parent;
				// Points along the socket-to-sword offset, expressed in sword space. Dividing by
				// lossyScale.x keeps the fallback lengths near 0.1 and 1 world units.
				var local = parent != null ? sword.InverseTransformDirection(sword.position - parent.position) : Vector3.right;
				if (local.sqrMagnitude < 1e-6f) local = Vector3.right;
				local = local.normalized / Mathf.Max(0.1f, sword.lossyScale.x);
				b = local * 0.1f; tip = local * 1f;
				return;
			}
			// Axis fixed by the weapon's own shape: longest local dimension. It does not change
			// as the sword is rotated or carried.
			var s = world.size; // longest LOCAL dimension = blade length direction
			var ax = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
			var axis = ax == 0 ? Vector3.right : (ax == 1 ? Vector3.up : Vector3.forward);
			float lo = Vector3.Dot(world.min, axis), hi = Vector3.Dot(world.max, axis);
			// The tip is the end farther from the sword's pivot. For example, with lo = -0.2 and
			// hi = 0.9 the tip depth is 0.9.
			bool torwardHi = Mathf.Abs(hi) >= Mathf.Abs(lo);
			// Removes the axis component of the center, so the endpoints sit on the blade's
			// centerline at the chosen depths.
			var pivot = world.center - axis * Vector3.Dot(world.center, axis);
			float tipDepth = torwardHi ? hi : lo, hiltDepth = torwardHi ? lo : hi;
			tip = pivot + axis * tipDepth;
			// Keep the hilt measurement outside the guard region.
			b = pivot + axis * Mathf.Lerp(hiltDepth, tipDepth, 0.24f);
		}

		readonly List<Sample> samples = new List<Sample>();
		float lastStep = -1f;
		// Triangles are grouped by draw tone, one submesh per band.
		readonly List<Vector3> v = new List<Vector3>();
		readonly List<Color> col = new List<Color>();
		readonly List<int>[] tri = { new List<int>(), new List<int>(), new List<int>() };
		void LateUpdate()
		{
			float dt = Time.deltaTime;
			t += dt;
			bool alive = sword != null && t < seconds;
			if (alive) {
				var a = sword.TransformPoint(baseL);
				var b = sword.TransformPoint(tipL);
				samples.Add(new Sample { a = a, b = b, time = t });
			}
			// Drop stale points; once released, the trail ends when fewer than two remain.
			while (samples.Count > 0 && t - samples[0].time > Keep) samples.RemoveAt(0);
			if (!alive && samples.Count < 2) { Destroy(gameObject); return; }
			Build();
			if (lightning) {
				{ var e = shed.emission; e.rateOverTime = alive ? 70f : 0f; }
				if (alive) {
					Vector3 b = sword.TransformPoint(baseL), tip = sword.TransformPoint(tipL);
					shed.transform.SetPositionAndRotation((b + tip) * 0.5f, SsK.Look(tip - b));
					var sm = shed.shape;
					sm.scale = new Vector3(0.06f, 0.06f, Mathf.Max(0.1f, (tip - b).magnitude));
					// Bolts are spawned at most 12 times per second, whatever the frame rate. Each
					// step adds three bolts.
					float step = Mathf.Floor(Time.time * 12f);
					if (step != lastStep) {
						lastStep = step;
						for (int i = 0; i < 3; i++) {
							float f0 = UnityEngine.Random.Range(0f, 0.7f);
							bolts.Add(new SsBolts.Bolt {
								a = Vector3.Lerp(b, tip, f0),
								b = Vector3.Lerp(b, tip, Mathf.Min(1f, f0 + UnityEngine.Random.Range(0.25f, 0.5f))) + UnityEngine.Random.insideUnitSphere * 0.1f,
								width = 0.04f, life = 0.17666668f, jag = 0.3f, seg = 0.10f, forks = 1
							});
						}
					}
				}
			}
		}

		void Build()
		{
			v.Clear(); col.Clear(); foreach (var l in tri) l.Clear();
			int n = samples.Count;
			if (n >= 2) {
				// A flat ribbon between the sampled base and tip points, cut back from the base as
				// samples age so it thins toward the old end. Three bands (dark, body, core) are
				// built from the same samples, each into its own submesh.
				var fs = new float[] { 0f, 0.42f, 0.80f, 1f };
				var cs = new[] { tone.dark.linear, tone.body.linear, tone.core.linear };
				var order = new[] { 2, 1, 0 };
				for (int vband = 0; vband < 3; vband++) {
					int start = v.Count;
					for (int i = 0; i < n; i++) {
						var s = samples[i];
						// Age runs from 0 to 1 over Keep. At age 1 the width is 0.08, so only the
						// tip-side 8% of the blade span remains.
						float age = Mathf.Clamp01((t - s.time) / Keep);
						// Older samples shrink toward the tip.
						float w = Mathf.Lerp(1f, 0.08f, Mathf.Pow(age, 0.8f));
						float cut = 1f - w;
						// Band fractions split the remaining span: for example, with cut 0.5 the
						// middle band covers 0.71 to 0.90 of the base-to-tip line.
						var p0 = Vector3.LerpUnclamped(s.a, s.b, Mathf.Lerp(cut, 1f, fs[vband]));
						var p1 = Vector3.LerpUnclamped(s.a, s.b, Mathf.Lerp(cut, 1f, fs[vband + 1]));
						// Vertices are stored relative to the trail object, because the samples
						// are in world space.
						v.Add(transform.InverseTransformPoint(p0));
						v.Add(transform.InverseTransformPoint(p1));
						col.Add(cs[vband]); col.Add(cs[vband]);
					}
					var td = tri[order[vband]];
					for (int i = 0; i < n - 1; i++) {
						int k = start + i * 2;
						// Each pair of consecutive samples forms a quad of two triangles from the
						// vertex pairs k, k+1 and k+2, k+3.
						td.Add(k); td.Add(k + 2); td.Add(k + 1);
						td.Add(k + 1); td.Add(k + 2); td.Add(k + 3);
					}
				}
			}
			// Clear comes before setting the vertices, so the old triangle indices never refer
			// past the new vertex count.
			mesh.Clear();
			mesh.subMeshCount = 3;
			mesh.SetVertices(v);
			mesh.SetColors(col);
			for (int i = 0; i < 3; i++) mesh.SetTriangles(tri[i], i);
			mesh.RecalculateBounds();
		}

		void OnDestroy()
		{
			if (mesh != null) Destroy(mesh);
		}

		Transform sword; float seconds, t;
		bool lightning; NrTone tone; Vector3 baseL, tipL; Mesh mesh; SsBolts bolts; ParticleSystem shed;
	}
}
