using System.Collections.Generic;
using UnityEngine;

namespace NR.Fx {
// ================================================================ SsBlackFlame ================================================================
// Black flame on a target: tongues and lumps of black fire with embers, on the target's skinned body
// when it has one, otherwise on a sphere that follows the target. Off() stops the emission and lets
// the particles live out their life before the effect goes. Patch() is Amaterasu: a burning patch
// of ground that scales with its radius and burns for a set time.

public class SsBlackFlame : MonoBehaviour {
	// delay between the focus flash and the fire of a patch
	public static float CatchDelay = 0.12f;

	ParticleSystem[] emitters;
	float t;
	float off = -1;
	float seconds;
	Transform follow;

	/// <summary>
	/// Returns null for a missing target. Seconds is clamped to 0.2..60 before the effect's
	/// lifetime is set from it.
	/// </summary>
	public static SsBlackFlame On(Transform t, float seconds) {
		if (!t) {
			return null;
		}
		// on the skinned body when the target has one, else on a sphere around the target's position
		SkinnedMeshRenderer smr = SsK.BodyOf(t);
		float bh = SsK.Height(smr);
		// Height relative to a 1.8m person, clamped so tiny or huge targets stay readable; a 3.6m
		// body gives k = 2.
		float k = Mathf.Clamp(bh / 1.8f, 0.4f, 6f);
		float skinScale = k / SsK.EmitScale(smr);
		GameObject go = SsK.Root("blackflame", smr ? smr.bounds.center : t.position, Quaternion.identity);
		SsBlackFlame f = go.AddComponent<SsBlackFlame>();
		f.seconds = Mathf.Clamp(seconds, 0.2f, 60f);
		Transform r = go.transform;
		List<ParticleSystem> e = new List<ParticleSystem>();
		// the skin scaled by its emit scale, so the curves below drive the same width and length
		float sk = smr ? skinScale : k;
		// Local function: emits from the skinned body when there is one, else from a sphere of the
		// given radius.
		NrP Source(NrP p, float radius) {
			if (smr) {
				p.Skin(smr);
			} else {
				p.Sphere(radius);
			}
			return p;
		}
		// person-size base (1.8m), scaled to this target
		e.AddRange(SsK.Black(r, "tongues", true, (NrP p) =>
			Source(p, 0.45f * k).Loop(1)
				.Rate(40f * k).Life(0.28f, 0.55f)
				.Speed(0.1f * sk / k, 0.5f * sk / k).Size(0.32f * sk, 0.66f * sk)
				.SizeOver(NrCurves.C(0f, 0f, 0.08f, 1f, 0.22f, 0.72f, 0.36f, 0.98f, 0.55f, 0.62f, 0.75f, 0.5f, 1f, 0f))
				.Force(Vector3.up * 4f).Max(300)
		));
		e.AddRange(SsK.Black(r, "lumps", false, (NrP p) =>
			Source(p, 0.45f * k).Loop(1)
				.Rate(12f * k).Life(0.35f, 0.65f)
				.Speed(0.3f * sk / k, 1.2f * sk / k).Size(0.12f * sk, 0.26f * sk)
				.Rot3D().SizeOver(NrCurves.Pop).Force(Vector3.up * 5f).Spin3D(120f)
				.Max(120)
		));
		e.Add(Source(new NrP(r, "embers"), 0.45f * k)
			.Loop(1).Rate(14f * k).Life(0.3f, 0.6f)
			.Speed(0.5f * sk / k, 2f * sk / k).Size(0.03f * sk / k, 0.06f * sk / k)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0).Color(SsTones.Ember, SsTones.BlackRim)
			.SizeOver(NrCurves.Flicker).Force(Vector3.up * 2.5f).Noise(1f, 0.6f, true, 0.5f).Max(80)
			.ps);
		SsK.Star(r, Vector3.zero, 1.6f * k, 0.08f, SsTones.Sharingan.body, 2.4f, true, 0);
		// the burst as the target is caught
		SsK.Black(r, "catch", false, (NrP p) =>
			p.Life(0.25f, 0.45f).Speed(3f * k, 7f * k).Size(0.18f * k, 0.36f * k)
				.Burst(10, 0).Sphere(0.3f * k).Rot3D().SizeOver(NrCurves.Pop).Drag(0.2f)
				.Force(Vector3.up * 4f).Spin3D(200f)
		);
		f.emitters = e.ToArray();
		// without a body the effect follows the target
		if (!smr) {
			go.AddComponent<NrFollow>().target = t;
		}
		// kept past the Off's fade-out time
		NrK.Go(go, f.seconds + 1.5f);
		return f;
	}

	// stop the emission; the existing particles keep living out their life (the whole effect is
	// kept until then, not just the emitting part)
	public void Off() {
		// Off() runs only once; off holds the local time at which it stopped, and a negative value
		// means still emitting.
		if (off >= 0) {
			return;
		}
		off = t;
		foreach (ParticleSystem ps in emitters) {
			if (ps) {
				ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
			}
		}
		NrDriver drv = GetComponent<NrDriver>();
		if (drv) {
			// Only ever shortens the driver's remaining life, to at most 0.9s from now, never
			// extends it.
			drv.life = Mathf.Min(drv.life, drv.t + 0.9f);
		}
	}

	// time's up, the fire is Off()'d
	void Update() {
		t += Time.deltaTime;
		// Update calls Off() once the set time has passed, unless it was already called from
		// outside.
		if (off < 0 && t >= seconds) {
			Off();
		}
	}

	// upright tongues: the random z roll would tip the flat ribbons sideways
	internal static void Upright(ParticleSystem ps) {
		ParticleSystem.MainModule main = ps.main;
		main.startRotation3D = true;
		main.startRotationX = 0;
		main.startRotationZ = 0;
		main.startRotationY = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
	}

	// Amaterasu: a patch of black fire on the ground at pos, burning for the given time and scaled
	// by its radius.
	public static GameObject Patch(Vector3 pos, float radius, float seconds = 5) {
		// Sizes grow with sqrt(radius) so a large patch does not get huge particles; radius 9
		// gives sr = 3.
		float r = Mathf.Clamp(radius, 0.4f, 12f);
		float sr = Mathf.Sqrt(r);
		float d = CatchDelay;
		// The burn's fade-out curve divides by seconds, and the clamp keeps it at 0.5 or more.
		seconds = Mathf.Clamp(seconds, 0.5f, 30f);
		Vector3 norm;
		Vector3 g = SsK.Ground(pos, out norm);
		GameObject go = SsK.Root("amaterasu", g, Quaternion.FromToRotation(Vector3.up, norm));
		Transform t = go.transform;
		// the focus: a black flash with the star before the fire breaks out
		SsK.Black(t, "focus", false, (NrP p) =>
			p
				.Life(d + 0.02f, d + 0.02f).Size(0.7f * sr, 0.7f * sr)
				.Burst(1, 0).Point().At(Vector3.up * 1f).Rot3D()
				.SizeOver(NrCurves.C(0f, 0.05f, 0.5f, 0.45f, 0.75f, 0.8f, 0.85f, 0.6f, 1f, 1f)).Spin3D(400f)
		);
		new NrP(t, "focus_star")
			.Life(0.08f, 0.08f).Size(1.1f * sr, 1.1f * sr)
			.Burst(1, 0).Point().At(Vector3.up * 1f)
			.Billboard(NrMat.Cut(NrTex.Star, 0.5f, 2.4f, true)).Color(SsTones.Sharingan.body).SpinZ(300f);
		new NrP(t, "focus_in")
			.Life(0.102f, 0.12f).Speed(-13.333334f, -11.333334f)
			.Size(0.03f, 0.05f)
			.Burst(12, 0).Sphere(1.6f, 0f).At(Vector3.up * 1f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.2f, true), 6f, 0).Color(SsTones.Ember, SsTones.BlackRim)
			.SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f));
		SsK.Star(t, Vector3.up * 1f, 4.2f * sr, 0.1f, SsTones.Sharingan.body, 2.6f, true, d);

		// the outbreak: the void first, then the column of black fire going up from the circle
		SsK.Black(t, "void", false, (NrP p) =>
			p.Delay(d).Life(0.14f, 0.14f).Size(2.2f * sr, 2.2f * sr)
				.Burst(1, 0).Point().At(Vector3.up * 0.9f).Rot3D()
				.SizeOver(NrCurves.C(0f, 0.6f, 0.3f, 1f, 1f, 0f))
		);
		SsK.Black(t, "column", false, (NrP p) =>
			p.Delay(d).Life(0.35f, 0.7f).Speed(8f * sr, 17f * sr).Size(0.45f * sr, 0.9f * sr)
				.Burst(Mathf.RoundToInt(16f * sr)).Cone(16f, 0.4f * r, true).Rot3D()
				.SizeOver(NrCurves.Pop).Drag(0.16f).Spin3D(160f)
		);
		// fire spreading out over the ground around the base
		SsK.Black(t, "spread", false, (NrP p) =>
			p.Delay(d).Life(0.3f, 0.55f).Speed(6f * sr, 11f * sr).Size(0.35f * sr, 0.7f * sr)
				.Burst(Mathf.RoundToInt(14f * sr)).Circle(0.3f * r, 0f).At(Vector3.up * 0.3f).Rot3D()
				.SizeOver(NrCurves.Pop).Drag(0.18f).Force(Vector3.up * 3f).Spin3D(160f)
		);
		// flames leaping up over the whole circle
		SsK.Black(t, "leap", true, (NrP p) =>
			p.Delay(d).Life(0.3f, 0.5f).Speed(0.5f, 2f).Size(1.2f * sr, 2.2f * sr)
				.Burst(Mathf.RoundToInt(8f * r)).Circle(r).SizeOver(NrCurves.C(0f, 0f, 0.1f, 1f, 0.3f, 0.75f, 0.55f, 0.85f, 1f, 0f))
				.Force(Vector3.up * 3f)
		);
		new NrP(t, "ring")
			.Delay(d).Life(0.3f, 0.3f).Size3(new Vector3(3.2f * r, 1f, 3.2f * r))
			.Burst(1, 0).Point().At(Vector3.up * 0.06f)
			.Mesh(NrMat.Flat(1.5f, true), NrMesh.BandThin)
			.Steps((0f, SsTones.Ember), (0.25f, SsTones.BlackRim), (0.6f, SsTones.Black))
			.SizeOver(NrCurves.Shock);

		// the fire on the ground for as long as it was set, a constant flow of fire and black sparks
		// up off it, fading out at the end
		AnimationCurve cur = new AnimationCurve(new Keyframe(0, 1), new Keyframe(Mathf.Clamp01(1f - 1f / seconds), 1f), new Keyframe(1, 0));
		foreach (ParticleSystem ps in SsK.Black(t, "burn", true, (NrP p) =>
			p.Delay(d).Duration(seconds).Life(0.35f, 0.7f).Speed(0.05f, 0.3f).Size(0.5f * sr, 1.2f * sr)
				.Circle(r).SizeOver(NrCurves.C(0f, 0f, 0.08f, 1f, 0.22f, 0.7f, 0.38f, 0.95f, 0.58f, 0.6f, 0.78f, 0.48f, 1f, 0f))
				.Force(Vector3.up * 3f).Max(400)
		)) {
			ParticleSystem.EmissionModule em = ps.emission;
			// Rate grows with the area of the circle; r = 2 gives 22*4 + 10 = 98 per second at
			// full.
			em.rateOverTime = new ParticleSystem.MinMaxCurve(22f * r * r + 10f, cur);
		}
		foreach (ParticleSystem ps in SsK.Black(t, "lumps", false, (NrP p) =>
			p.Delay(d).Duration(seconds).Life(0.4f, 0.75f).Speed(0.4f, 1.4f).Size(0.18f * sr, 0.38f * sr)
				.Circle(r * 0.9f).At(Vector3.up * 0.3f).Rot3D().SizeOver(NrCurves.Pop)
				.Force(Vector3.up * 4.5f).Spin3D(100f).Max(150)
		)) {
			ParticleSystem.EmissionModule em = ps.emission;
			em.rateOverTime = new ParticleSystem.MinMaxCurve(8f * r + 4f, cur);
		}
		ParticleSystem glow = new NrP(t, "embers")
			.Delay(d).Duration(seconds).Life(0.4f, 0.8f).Speed(0.5f, 2f).Size(0.03f, 0.07f)
			.Circle(r).At(Vector3.up * 0.2f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.2f, true), 0, 0)
			.Color(SsTones.Ember, SsTones.BlackRim).SizeOver(NrCurves.Flicker).Force(Vector3.up * 3f)
			.Noise(1.2f, 0.5f, true, 0.5f).Max(100).ps;
		ParticleSystem.EmissionModule gem = glow.emission;
		gem.rateOverTime = new ParticleSystem.MinMaxCurve(10f * r + 5f, cur);
		// the rumble as the patch breaks out
		NrK.At(go, d, delegate {
			NrK.Shake(g, 5f * sr);
		});
		// Kept through the delay, the burn and 1.2s for the last particles.
		return NrK.Go(go, seconds + d + 1.2f);
	}
}
}
