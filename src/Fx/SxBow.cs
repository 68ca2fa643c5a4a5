using System;
using System.Collections.Generic;
using NR.Abilities;
using UnityEngine;
namespace NR.Fx {
	public class SxBow : MonoBehaviour {
		public Vector3 From { get { return from; } }
		public Vector3 Head { get; private set; }
		public bool Loosed { get { return loosedAt >= 0f; } }
		Vector3 from;
		Vector3 to;
		Vector3 dir;
		float length;
		float propLen = 2.6f;
		Vector3 loosedTip;
		float loosedAt = -1f;
		float flight = 0.5f;
		float arrivedAt = -1f;
		Transform follow;
		Transform nockT;
		Transform restT;
		Vector3 restLocal;
		Transform propT;
		Func<bool> strung;          // the bow is actually drawn
		bool wasOnProp;
		float draw;
		float t;
		float lastStep = -1f;
		float nextFeed;
		SsStorm storm;              // the storm this arrow builds into
		SsBolts shaft;
		SsBolts.Bolt core;
		readonly List<SsBolts.Bolt> strands = new List<SsBolts.Bolt>();
		SsBolts crackle;
		SsBolts feeds;
		SsBolts beam;
		SsBolts.Bolt beamBolt;
		Transform head;
		/// <summary>
		/// The head is sized for a 26-unit arrow and scales linearly; a length of 13 gives (5.5,
		/// 5.5, 5.25).
		/// </summary>
		Vector3 HeadScale { get { return new Vector3(11f, 11f, 10.5f) * (length / 26f); } }
		ParticleSystem pull;
		bool popped;

		/// <summary>
		/// Starts a bow arrow at from aimed at to. A zero-length aim falls back to world forward,
		/// the draw time is floored at 0.15 s and the length at 4, so later divisions by draw and
		/// length stay finite.
		/// </summary>
		public static SxBow Draw(Vector3 from, Vector3 to, float seconds, float length) {
			var dir = to - from;
			if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
			var go = SxK.Root("bow_arrow", from, SsK.Look(dir));
			var a = go.AddComponent<SxBow>();
			a.from = from; a.to = to; a.dir = dir.normalized;
			a.draw = Mathf.Max(0.15f, seconds);
			a.length = Mathf.Max(4f, length);
			a.Build();
			FxUtil.SetLayer(go);
			go.SetActive(true);
			return a;
		}
		// Until loosed, the arrow rides on this transform when it is neither on the prop nor nocked.
		public void Follow(Transform bow) { follow = bow; }
		public void Nock(Transform nock, Transform rest, Vector3 restLocal, Func<bool> drawn) {
			nockT = nock; this.restT = rest; this.restLocal = restLocal; strung = drawn;
		}
		public void OnProp(Transform prop, float length) { propT = prop; propLen = Mathf.Max(0.1f, length); }
		/// <summary>
		/// Builds the storm link, shaft bolts, crackle and feed layers, the hidden head and the
		/// pull particles. The bolts are kept alive by hand (autoDestroy off) because the arrow
		/// rewrites their ends every frame.
		/// </summary>
		void Build() {
			NrTone tone = SxTones.Ixrora;
			Vector3 cloud = SsK.GroundFar(from, 40f);
			storm = SsStorm.Near(cloud, 45f);
			// Reuse a nearby storm; raise one only for a long enough draw.
			if (!storm && draw > 0.6f) storm = SsStorm.Make(cloud, 18f, draw * 0.7f, Mathf.Max(20f, from.y - cloud.y + 14f));
			// Keeps the storm alive through the whole draw plus a margin; OnDestroy shortens this
			// hold to one second.
			if (storm) storm.Hold(draw + 6f);
			shaft = SsBolts.Make(transform, "bow_shaft", tone);
			shaft.autoDestroy = false; shaft.coreShare = 0.45f; shaft.bodyShare = 0.72f;
			core = shaft.Add(new SsBolts.Bolt { a = from, b = from, width = 0.1f, life = 0f, jag = 0.004f, maxJag = 0.12f, seg = 2.2f, taper = 0.5f });
			for (int i = 0; i < 4; i++) strands.Add(shaft.Add(new SsBolts.Bolt { a = from, b = from, width = 0.05f, life = 0f, jag = 0.035f, maxJag = 0.6f, seg = 1f, taper = 0.6f }));
			crackle = SsBolts.Make(transform, "bow_crackle", tone); crackle.autoDestroy = false;
			feeds = SsBolts.Make(transform, "bow_feeds", SxTones.Sky); feeds.autoDestroy = false;
			// One head for the whole cast; it starts hidden and grows in as the draw charges.
			head = SsK.Obj("head", transform, SsMesh.Broadhead(tone.core, tone.body, tone.dark), SsMat.Shelled(3f)).transform;
			head.localScale = Vector3.zero;
			Head = from + dir * 0.3f;
			var ps = SxK.Root("bow_pull", from);
			pull = new NrP(ps.transform, "pull").Loop(1f).Rate(0f)
				.Life(0.2975f, 0.35f).Speed(-31.428572f, -26.714287f)
				.Size(0.07f, 0.14f).Max(500)
				.Sphere(11f, 0f)
				.Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.8f, true), 6f, 0f)
				.Color(tone.core, tone.body).SizeOver(NrCurves.C(0, 0.3f, 0.25f, 1, 1, 0))
				.ps;
			ps.AddComponent<NrFollow>().target = transform;
			// The pull emitter outlives any draw, up to the 15 s auto-loose plus a margin.
			SxK.Go(ps, draw + 20f);
			var spark = SxK.Root("bow_spark", from);
			SxK.Star(spark.transform, Vector3.zero, 3, 0.1f, tone.core, 3f, eight: true);
			SxK.Go(spark, 0.4f);
		}
		// Releases the arrow toward the target over the given seconds.
		public void Loose(Vector3 to, float seconds) {
			// Loosing is one-way: loosedAt turns non-negative once and never resets, so a second
			// call does nothing.
			if (Loosed) return;
			this.to = to;
			// Leaving the prop, the length is remeasured from the prop's origin to the tip, but
			// never below 4.
			if (wasOnProp && propT) length = Mathf.Max(4f, (Head - propT.position).magnitude);   // the line ends at the face
			if (wasOnProp) { core.width = 3.6f * length / 26f; head.localScale = HeadScale; }     // the arrow takes its own proportion as it leaves the prop
			loosedTip = Head;
			var d = to - loosedTip;
			if (d.sqrMagnitude > 0.0001f) dir = d.normalized;         // re-aim at the target, so the arrow can finish on it
			flight = Mathf.Max(0.08f, seconds);
			loosedAt = t;
			if (pull) pull.Stop(false, ParticleSystemStopBehavior.StopEmitting);
			// A head that never popped (loosed before its charge point) is shown at full scale
			// without the pop effect.
			if (!popped) { popped = true; head.localScale = HeadScale; }
			beam = SsBolts.Make(transform, "bow_beam", SxTones.Ixrora); beam.autoDestroy = false; beam.coreShare = 0.45f; beam.bodyShare = 0.72f;
			beamBolt = beam.Add(new SsBolts.Bolt { a = from, b = from, width = 3.8f, life = 0f, jag = 0.01f, maxJag = 0.5f, seg = 3f, taper = 0.4f, forks = 3 });
		}
		// Cut away while it is still held.
		public void Cancel() {
			// Once loosed, the arrow can only end by arriving, so Cancel does nothing.
			if (Loosed) return;
			var c = (core.a + core.b) * 0.5f;
			var bk = SxK.Root("bow_break", c);
			SsK.Glints(bk.transform, "sparks", 30, 14f, 0.12f, SxTones.Ixrora, life: 0.5f);
			SxK.Star(bk.transform, bk.transform.InverseTransformPoint(Head), 6, 0.08f, SxTones.Ixrora.core, 2.8f);
			SxK.Go(bk, 0.8f);
			if (pull) pull.Stop(false, ParticleSystemStopBehavior.StopEmitting);
			Destroy(gameObject);
		}
		private void LateUpdate() {
			float dt = Time.deltaTime;
			t += dt;
			// Outside battle the effect clears itself after one second.
			if (!NRAbility.InBattle && t > 1f) { Destroy(gameObject); return; }
			// Crackle is redrawn at a fixed 12 steps per second from game time, independent of
			// frame rate; stepEdge is true on the first frame of each step.
			float step = Mathf.Floor(Time.time * 12f);
			bool stepEdge = step != lastStep;
			lastStep = step;
			if (!Loosed) {
				// The prop has priority over the nock, and the nock over the follow transform.
				// wasOnProp records the last state so Loose can resize the arrow.
				bool held = wasOnProp = propT && propT.gameObject.activeInHierarchy;
				// A null strung callback counts as drawn.
				bool drawing = !held && nockT && restT && (strung == null || strung());
				if (held) {
					// On the bow prop the line runs down the prop's own facing, and the shaft ends at its face.
					var ofFace = propT.TransformPoint(Vector3.forward * propLen) - propT.position;
					if (ofFace.sqrMagnitude > 0.0001f) dir = ofFace.normalized;
					from = restT ? restT.TransformPoint(restLocal) : propT.position + ofFace * 0.2f;
				} else if (drawing) {
					var rest = restT.TransformPoint(restLocal);
					var ofString = rest - nockT.position;
					if (ofString.sqrMagnitude > 0.0001f) dir = ofString.normalized;
					from = rest;
				} else if (follow) from = follow.position;
				// pull01 reaches 1 at the end of the draw, while settle finishes at 60% of it;
				// with draw 1 s, t = 0.3 gives pull01 0.3 and settle EaseOut(0.5).
				float pull01 = Mathf.Clamp01(t / draw);
				float settle = SsK.EaseOut(Mathf.Clamp01(t / (draw * 0.6f)));
				float headLen = Mathf.Lerp(1.5f, length, settle);
				// Near the end of the draw the whole arrow shakes as one body.
				float muzzle = Mathf.Clamp01((t - draw * 0.85f) / Mathf.Max(0.05f, draw * 0.15f));
				Vector3 shake = UnityEngine.Random.insideUnitSphere * 0.08f * muzzle;
				Vector3 a, b;
				if (held) { a = propT.position; b = propT.TransformPoint(Vector3.forward * propLen); }
				else if (drawing) { a = nockT.position - dir * 0.5f + shake; b = a + dir * headLen; }
				else { a = from - dir * headLen * 0.82f + shake; b = from + dir * headLen * 0.18f + shake; }
				transform.position = from;
				Head = b;
				core.a = a; core.b = b;
				core.width = held ? 0f : Mathf.Lerp(0.3f, 3.6f, settle) * (1f + 0.12f * muzzle);   // the same body across the whole cast, so nothing jumps at the hand-off
				foreach (var s in strands) { s.a = a + UnityEngine.Random.insideUnitSphere * 0.02f; s.b = b; s.width = Mathf.Lerp(0.1f, held ? 0.4f : 0.85f, settle); }
				// The head comes in with the charge, behind the tip, and there is only ONE of it from then on.
				float headIn = SsK.EaseOut(Mathf.Clamp01((t - draw * 0.3f) / Mathf.Min(0.18f, draw * 0.3f))) * (1f + 0.06f * SsK.Hash(step));
				head.position = b - dir * 1f * headIn;
				head.rotation = SsK.Look(dir);
				head.localScale = held ? Vector3.zero : HeadScale * headIn;     // the prop reads as a staff; the arrow comes in only once it is aimed somewhere
				// popped guards the one-time pop effect.
				if (headIn > 0f && !popped) { popped = true; Pop(b); }
				// The pull rate climbs from 40 to 340 per second as the draw charges.
				var em = pull.emission; em.rateOverTime = 40f + 300f * pull01;
				if (stepEdge) {
					// Two strands before the draw, twelve at full charge.
					int zigs = 2 + Mathf.RoundToInt(10f * pull01);
					for (int i = 0; i < zigs; i++) {
						var origin = Vector3.Lerp(a, b, UnityEngine.Random.value);
						var end = origin + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(1.2f, 3f + 2.5f * pull01);
						crackle.Add(new SsBolts.Bolt { a = origin, b = end, width = 0.2f + 0.3f * pull01, life = 0.17666668f, jag = 0.3f, seg = 0.4f, forks = 1 });
					}
				}
				if (t >= nextFeed && storm) {   // current handed from the storm into the shaft
					// The feed interval shrinks from about 0.5 s to 0.1 s, jittered by 0.7 to 1.2.
					nextFeed = t + Mathf.Lerp(0.5f, 0.1f, pull01) * UnityEngine.Random.Range(0.7f, 1.2f);   // faster as it charges
					var source = storm.Eye + UnityEngine.Random.insideUnitSphere * 4f;                   // from the cloud's eye
					feeds.Add(new SsBolts.Bolt { a = source, b = Vector3.Lerp(a, b, UnityEngine.Random.Range(0.2f, 0.9f)), width = 0.32f + 0.25f * pull01, life = 0.2f, jag = 0.12f, seg = 1.2f, forks = 3, taper = 0.4f });
				}
				// If the cut never lands, let it go on its own.
				if (t > draw + 15f) Loose(to, 0.5f);
			} else {
				// u runs 0 to 1 over the flight; the tip moves linearly and is clamped so it stops
				// at the target.
				float u = (t - loosedAt) / flight;
				if (arrivedAt < 0f) {
					var tip = loosedTip;
					var reach = Vector3.Lerp(tip, to, Mathf.Clamp01(u));
					Head = reach;
					head.position = reach - dir;
					head.rotation = SsK.Look(dir);
					var tail = reach - dir * length;                // the shaft follows the tip, so arriving leaves a bolt and not a drawn-out ruler line
					core.a = tail; core.b = reach;
					foreach (var s in strands) { s.a = tail; s.b = reach; }
					beamBolt.a = tip - dir * 2f; beamBolt.b = tail;
					// On arrival the shaft and head vanish at once, and only the beam remains to
					// fade.
					if (u >= 1f) {
						arrivedAt = t;
						head.gameObject.SetActive(false);
						core.Kill();
						foreach (var s in strands) s.Kill();
					}
				} else {
					float after = t - arrivedAt;
					// The beam fades out over 0.45 s; the object is removed at 0.6 s.
					beamBolt.scale = Mathf.Max(0f, 1f - after / 0.45f);
					if (after > 0.6f) Destroy(gameObject);
				}
			}
		}
		/// <summary>
		/// One-time flash, ring and camera shake at the tip when the head first appears.
		/// </summary>
		void Pop(Vector3 tip) {
			NrTone tone = SxTones.Ixrora;
			var go = SxK.Root("bow_head", tip, SsK.Look(dir));
			SxK.Star(go.transform, Vector3.zero, 7, 0.09f, tone.core, 3.2f, eight: true);
			new NrP(go.transform, "ring").Life(0.25f, 0.25f).Size(8f, 8f).Burst(1).Point().LocalAlign().At(Vector3.zero, new Vector3(90, 0, 0))
				.Mesh(NrMat.Flat(1.8f, true), NrMesh.BandThin)
				.Steps(new[] { (0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark) }).SizeOver(NrCurves.Shock);
			SxK.Go(go, 0.6f);
			SxK.Shake(tip, 6f);
		}
		void OnDestroy() { if (storm) storm.Hold(1f); }
	}
}
