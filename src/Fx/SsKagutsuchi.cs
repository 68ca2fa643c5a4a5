using System;
using System.Collections.Generic;
using UnityEngine;
// Kagutsuchi: jagged spikes erupt along a line in staggered order, each flickering with black fire and then breaking apart
namespace NR.Fx {
public class SsKagutsuchi : MonoBehaviour {
	// the warning time before the first spike comes up and the speed along the line
	public static float Warn = 0.3f;
	public static float Speed = 30f;

	// the start of the line on the ground, its direction and length; onSpike is called with the base
	// of every spike as it comes up
	Vector3 from;
	Vector3 dir;
	float length;
	float t;
	float cracked;
	Action<Vector3> onSpike;
	readonly List<Spike> spikes = new List<Spike>();
	// the crack is drawn separately from the spikes, flat on the ground
	GameObject cracks;
	Color crackCol;
	// a spike keeps its own timing: when it comes up, how tall it is, and how long it holds before
	// it breaks apart
	class Spike {
		public Transform t;
		public Vector3 basePos;
		public Quaternion rot;
		public float at;
		public float born = -1;
		public float h;
		public float hold;
		public bool done;
		public List<ParticleSystem> fire;
	}
	// the last spike that came up (HoldLast keeps it standing longer)
	float burnEnd;
	Spike last;
	public Transform LastSpike {
		get {
			return last == null ? null : last.t;
		}
	}
	public float LastHeight {
		get {
			return last == null ? 0 : last.h;
		}
	}
	// keep the last spike and its black fire going for at least the given time
	public void HoldLast(float seconds) {
		if (last == null) {
			return;
		}
		last.hold = Mathf.Max(last.hold, seconds);
		// the black fire moves under the root and keeps burning until the spike breaks apart
		if (last.fire != null && !last.done) {
			foreach (ParticleSystem ps in last.fire) {
				if (ps) {
					ps.transform.SetParent(transform, true);
					ParticleSystem.MainModule m = ps.main;
					m.loop = true;
					if (!ps.isEmitting) {
						ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
						ps.Play(false);
					}
				}
			}
		}
		// burnEnd is pushed out to cover this spike's rise (0.13s), its hold and 0.5s for the
		// shrink; it never moves earlier.
		burnEnd = Mathf.Max(burnEnd, last.at + 0.13f + last.hold + 0.5f);
	}

	// from and dir on the ground; the spikes come up one after another along dir after the warning
	public static SsKagutsuchi Make(Vector3 from, Vector3 dir, float length, Action<Vector3> onSpike) {
		// The line lies flat on the ground; a near-vertical or zero direction falls back to world
		// forward.
		dir.y = 0;
		if (dir.sqrMagnitude < 0.0001f) {
			dir = Vector3.forward;
		}
		dir.Normalize();
		Vector3 at = SsK.Ground(from);
		GameObject go = SsK.Root("kagutsuchi", at, Quaternion.LookRotation(dir));
		SsKagutsuchi k = go.AddComponent<SsKagutsuchi>();
		k.from = at;
		k.dir = dir;
		// The length stays in 2..40 so the plan neither comes up empty nor grows too long.
		k.length = Mathf.Clamp(length, 2f, 40f);
		k.onSpike = onSpike;
		k.crackCol = Color.Lerp(SsK.Earth(at, 0.3f), new Color(0.2f, 0.06f, 0.05f), 0.35f);
		// the line is planned whole up front; the spikes come up in Update as their time arrives
		k.Plan();
		k.Warning();
		FxUtil.SetLayer(go);
		go.SetActive(true);
		return k;
	}

	void Plan() {
		// the first spike stands a little ahead, the rest follow at irregular steps
		float x = 0.9f;
		int n = 0;
		Vector3 right = Vector3.Cross(Vector3.up, dir);
		while (x < length) {
			// alternating sides with a little spread off the centre line, so the row does not read as a wall
			float off = (n % 2 == 0 ? 1f : -1f) * UnityEngine.Random.Range(0.15f, 0.45f);
			Vector3 b = SsK.Ground(from + dir * x + right * off);
			// f runs 0..1 along the line, so heights scale from 0.85x at the start to 1.4x at the
			// end.
			float f = x / length;
			// toward the end the spikes are taller, and one in five is taller still
			float h = UnityEngine.Random.Range(2f, 3f)
				* Mathf.Lerp(0.85f, 1.4f, f)
				* (UnityEngine.Random.value < 0.2f ? 1.3f : 1f);
			// leaning with the run and tilted away from the centre line to the side it stands on,
			// by a different angle each time
			Quaternion rot = Quaternion.AngleAxis(UnityEngine.Random.Range(14f, 32f), right)
				* Quaternion.AngleAxis(-off * UnityEngine.Random.Range(20f, 40f), dir);
			spikes.Add(new Spike {
				basePos = b, rot = rot * Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0),
				at = Warn + x / Speed, h = h,
				// how long it keeps the black fire burning before it breaks apart
				hold = UnityEngine.Random.Range(0.6f, 0.85f)
			});
			// Steps of 0.75..1.15m; a 10m line gets about ten spikes.
			x += UnityEngine.Random.Range(0.75f, 1.15f);
			n++;
		}
		// the run keeps going a beat after the last spike has come up
		burnEnd = Warn + length / Speed + 1.6f;
	}

	// sparks and black smoke running along the planned line ahead of the spikes, each carried by a
	// runner that follows the ground and stops at the end of the line
	void Warning() {
		Transform t = transform;
		float run = Warn + length / Speed;
		// The warning runs until the front reaches the end of the line.
		NrP sparks = new NrP(t, "crack_sparks").Duration(run).Rate(70).Life(0.2f, 0.4f).Speed(1f, 3.5f)
			.Size(0.03f, 0.06f).Point().Gravity(0.4f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0).Color(SsTones.Ember, SsTones.BlackRim)
			.SizeOver(NrCurves.Flicker).Drag(0.2f).Max(200);
		ParticleSystem.ShapeModule shape = sparks.ps.shape;
		shape.enabled = true;
		shape.shapeType = ParticleSystemShapeType.Box;
		shape.scale = new Vector3(0.3f, 0.05f, 0.05f);
		// Runners move 15% faster than the spikes and start after half the warning, so they stay
		// ahead.
		sparks.ps.gameObject.AddComponent<SsRunner>().Set(from, dir, Speed * 1.15f, length, Warn * 0.5f);
		foreach (ParticleSystem ps in SsK.Black(t, "crack_smoke", false, (NrP p) =>
			p.Duration(run).Rate(26).Life(0.3f, 0.55f).Speed(0.6f, 1.8f).Size(0.14f, 0.3f)
				.Point().Rot3D().SizeOver(NrCurves.Pop).Force(Vector3.up * 3f).Spin3D(120f).Max(120)
		)) {
			ParticleSystem.ShapeModule s = ps.shape;
			s.enabled = true;
			s.shapeType = ParticleSystemShapeType.Box;
			s.scale = new Vector3(0.35f, 0.05f, 0.05f);
			ps.gameObject.AddComponent<SsRunner>().Set(from, dir, Speed * 1.15f, length, Warn * 0.5f);
		}
	}

	void Update() {
		float dt = Time.deltaTime;
		t += dt;
		// the crack follows the sparks - each new piece is put down when the spark front reaches it
		float sparkAt = Mathf.Clamp((t - Warn * 0.5f) * Speed * 1.15f, 0, length);
		// Laid in pieces of at most 1.4m; on a frame spike several pieces are laid at once, in
		// order.
		while (cracked < sparkAt - 0.05f && cracked < length - 0.1f) {
			float nextTo = Mathf.Min(cracked + 1.4f, length);
			Crack(cracked, nextTo, cracked <= 0, nextTo >= length - 0.05f);
			cracked = nextTo;
		}
		// a spike pops up, flickers with black fire while it holds, then shrinks away and is destroyed
		int nw = 0;
		foreach (Spike s in spikes) {
			if (s.done) {
				continue;
			}
			if (s.born < 0) {
				if (t >= s.at) {
					Erupt(s);
					nw++;
				}
				continue;
			}
			float age = t - s.born;
			// the spike object was destroyed elsewhere
			if (s.t == null) {
				s.done = true;
				continue;
			}
			float sc;
			if (age < 0.05f) {
				// Overshoots to 1.25 in the first 0.05s, then settles to 1 by 0.13s.
				sc = 1.25f * SsK.EaseOut(age / 0.05f);
			} else if (age < 0.13f) {
				sc = Mathf.Lerp(1.25f, 1f, (age - 0.05f) / 0.08f);
			} else if (age < 0.13f + s.hold) {
				// A hashed value that changes 12 times a second gives a ±2.5% flicker, offset per
				// spike by its time.
				sc = 1f + 0.05f * (SsK.Hash(Mathf.Floor(Time.time * 12f) + s.at * 17f) - 0.5f);
			} else {
				// A 0.4s break-up: height goes to zero while the width shrinks only to 60%.
				float f = (age - (0.13f + s.hold)) / 0.4f;
				if (f >= 1) {
					if (s.fire != null) {
						foreach (ParticleSystem ps in s.fire) {
							if (ps && ps.main.loop) {
								ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
							}
						}
					}
					Destroy(s.t.gameObject);
					s.done = true;
					continue;
				}
				sc = 1 - f;
				s.t.localScale = new Vector3(s.h * 0.8f * (1f - 0.4f * f), s.h * sc, s.h * 0.8f * (1f - 0.4f * f));
				continue;
			}
			s.t.localScale = new Vector3(s.h * 0.8f * sc, s.h * sc, s.h * 0.8f * sc);
		}
		if (nw > 0) {
			// Shake where the front is now, stronger when more spikes came up this frame.
			NrK.Shake(from + dir * Mathf.Min(length, (t - Warn) * Speed), 2.2f + nw);
		}
		// the effect goes once every spike is done
		if (t > burnEnd + 0.6f && AllDone()) {
			Destroy(gameObject, 0.1f);
		}
	}

	bool AllDone() {
		foreach (Spike s in spikes) {
			if (!s.done) {
				return false;
			}
		}
		return true;
	}

	// the spike comes up (one of several models) with a burst of rock, dust, embers and black fire at its base
	void Erupt(Spike s) {
		s.born = t;
		GameObject gs = SsK.Obj("spike", null, SsMesh.Spike(UnityEngine.Random.Range(0, 6)),
			SsMat.Shelled(1.7f));
		gs.name = "JJK_ssfx_spike";
		gs.transform.SetParent(transform, true);
		// set a little into the ground; scaled from zero (Update sets the scale every frame)
		gs.transform.SetPositionAndRotation(s.basePos - Vector3.up * 0.15f, s.rot);
		gs.transform.localScale = Vector3.zero;
		s.t = gs.transform;
		// the burst and its dust run on their own
		GameObject fx = SsK.Root("spike_burst", s.basePos, Quaternion.identity);
		Transform f = fx.transform;
		// a burst of rock and dust when it comes up, chips flying off, the black fire
		// licking around its base
		SsK.Black(f, "burst", false, (NrP p) =>
			p.Life(0.25f, 0.45f).Speed(3f, 8f).Size(0.18f, 0.4f)
				.Burst(9).Cone(40f, 0.2f).Rot3D().SizeOver(NrCurves.Pop).Drag(0.2f)
				.Force(Vector3.up * 3f).Spin3D(200f)
		);
		new NrP(f, "dust").Life(0.45f, 0.8f).Speed(2f, 5f).Size(0.25f, 0.5f)
			.Burst(6).Circle(0.3f, 0f).At(Vector3.up * 0.15f).Rot3D()
			.Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs)
			.SizeOver(NrCurves.PopLate).Drag(0.15f).Force(Vector3.up * 1f).Spin3D(40f);
		new NrP(f, "chips").Life(0.6f, 1f).Speed(3f, 7f).Size(0.06f, 0.16f)
			.Burst(6).Cone(35f, 0.2f).Gravity(2.5f).Rot3D()
			.Mesh(NrMat.Earth(crackCol, 0.35f), NrMesh.Rocks)
			.SizeOver(NrCurves.Hold).Spin3D(300f).Collide(0.3f, 0.5f);
		new NrP(f, "embers").Life(0.2f, 0.4f).Speed(4f, 9f).Size(0.04f, 0.07f)
			.Burst(8).Cone(30f, 0.1f).Gravity(0.6f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0)
			.Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Shrink).Drag(0.2f);
		s.fire = new List<ParticleSystem>(SsK.Black(f, "base", true, (NrP p) =>
			p.Delay(0.1f).Duration(s.hold + 1f).Rate(14).Life(0.3f, 0.55f).Speed(0.05f, 0.3f)
				.Size(0.3f, 0.6f).Circle(0.35f).SizeOver(NrCurves.C(0f, 0f, 0.08f, 1f, 0.25f, 0.7f, 0.45f, 0.9f, 1f, 0f))
				.Force(Vector3.up * 3f)
		));
		NrK.Go(fx, s.hold + 2.5f);
		// the latest spike, and the caller told where it came up
		last = s;
		// A throwing callback is dropped after logging so it does not fail again on each spike,
		// and the spikes go on.
		try { onSpike?.Invoke(s.basePos); } catch (Exception e) { onSpike = null; NRPlugin.Log.LogWarning("kagutsuchi spike: " + e.Message); };
	}

	// one piece of the crack laid flat along the line from d0 to d1, a thin wavy crevice cut into the
	// ground; the first piece caps its near end, the last one its far end
	void Crack(float d0, float d1, bool first, bool last) {
		// its width along the line - the first and last metres run thinner
		float W(float n) {
			// Tapers to 0.05 at the ends over the first 1.2m and the last 1.5m, 0.21 at most
			// between.
			return 0.16f * Mathf.Clamp01(n / 1.2f) * Mathf.Clamp01((length - n) / 1.5f) + 0.05f;
		}
		if (!CraterHole.Available) {
			return;
		}
		try {
			Vector3 a = Combat.Ground(from + dir * d0 + Vector3.up * 1.2f, out Vector3 n);
			// Skips pieces where the ground is more than 2m from the start height.
			if (Mathf.Abs(a.y - from.y) > 2f) {
				return;
			}
			// a non-ground hit has no ground to cut, so the crack there is dropped
			if (CraterSurface.Classify(a, n, out _, out a, out n) != CraterSurface.Kind.Ground) {
				return;
			}
			if (!cracks) {
				cracks = new GameObject("JJK_ssfx_kagutsuchi_crack");
				// the crack sinks away after a while
				cracks.AddComponent<Craters.SinkAway>().life = 22f;
			}
			GameObject piece = new GameObject("piece");
			piece.transform.SetParent(cracks.transform, true);
			// up along the surface normal and turned along the line
			Vector3 xdir = Vector3.ProjectOnPlane(dir, n);
			piece.transform.SetPositionAndRotation(a,
				Quaternion.LookRotation(xdir.sqrMagnitude > 0.0001f ? xdir.normalized : dir, n));
			// its centre line - two sine waves a little off the line
			List<Vector3> pts = new List<Vector3>();
			// Non-last pieces overlap the next by 0.05 so no gap shows at the joins.
			float seg = d1 - d0 + (last ? 0 : 0.05f);
			// Points roughly every 0.2m, at least two.
			int steps = Mathf.Max(2, Mathf.CeilToInt(seg / 0.2f) + 1);
			for (int i = 0; i < steps; i++) {
				float x = seg * i / (steps - 1);
				pts.Add(new Vector3(
					0.05f * Mathf.Sin((d0 + x) * 2.3f) + 0.03f * Mathf.Sin((d0 + x) * 5.1f), 0, x));
			}
			Vector3 s = piece.transform.InverseTransformDirection(Craters.SunDir);
			GameObject hole = CraterHole.Crevice(piece.transform, pts, W(d0), W(d0 + seg), 0.35f, crackCol,
				s, 0.9f, first, last);
			FxUtil.SetLayer(piece);
			if (hole) {
				CraterHole.SetInsideLayer(hole);
			}
		} catch (Exception e) {
			NRPlugin.Log.LogWarning("kagutsuchi crack: " + e.Message);
		}
	}
}

// moves its object along a line on the ground at a set speed after a delay, stopping at the end
public class SsRunner : MonoBehaviour {
	Vector3 from;
	Vector3 dir;
	float speed;
	float length;
	float delay;
	float t;

	public void Set(Vector3 from, Vector3 dir, float speed, float length, float delay) {
		this.from = from;
		this.dir = dir;
		this.speed = speed;
		this.length = length;
		this.delay = delay;
		transform.position = from + Vector3.up * 0.05f;
		transform.rotation = Quaternion.LookRotation(dir);
	}

	void Update() {
		t += Time.deltaTime;
		float d = Mathf.Clamp((t - delay) * speed, 0, length);
		Vector3 p = from + dir * d;
		// Stays 0.05 above the ground under the current point as it runs.
		p.y = SsK.Ground(p).y + 0.05f;
		transform.position = p;
	}
}
}
