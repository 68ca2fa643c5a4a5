/*
 * Spawns a wind-dome effect as particle emitters under this object, then a one-shot outward burst
 * under a separate root when its time runs out. Build spawns the standing layers, and Update
 * advances a timer, passes clamped progress to onTick and calls End once the timer reaches
 * seconds. Both phases scale with radius, and piece sizes scale with its square root.
 */
using System;
using UnityEngine;

namespace NR.Fx
{
	// Wind dome: star flash, core bulge, translucent shells, blade crescents, energy streams and dust,
	// then an outward burst once its time is up.
	// onTick gets the 0..1 progress every frame while the dome stands.
	public class NrDome : MonoBehaviour
	{
		public System.Action<float> onTick;
		public float radius = 6f;
		public float seconds = 1.5f;

		private float t;
		private bool ended;

		public void Build()
		{
			var tr = transform;
			float R = radius;
			var tone = NrTones.Wind;
			var blue = NrTones.Blue;
			// The square root lets pieces grow more slowly than the dome: the default radius 6
			// gives about 0.96, and radius 26 gives exactly 2.
			float bS = Mathf.Sqrt(R / 6.5f); // scale relative to the 6.5m reference size
			new NrP(tr, "star").Life(.1f, .1f).Size(.8f * R, .8f * R).Burst().Point().Roll()
				.At(Vector3.up * 1.2f, default).Billboard(NrMat.Cut(NrTex.Star8, .5f, 2.8f)).Color(Color.white);
			// The core and shell bursts get life values slightly above seconds (+0.1, +0.25 and
			// +0.2), while blades, streams and dust use Duration(seconds), so the standing layers
			// overlap the moment End fires.
			new NrP(tr, "core").Life(seconds + .1f, seconds + .1f).Size(1.7f * bS, 1.7f * bS).Burst().Point().Rot3D()
				.At(Vector3.up * 1.1f, default).Mesh(NrMat.Tint(blue.core, 2.8f), NrMesh.Ball)
				.SizeOver(NrCurves.C(0f, .3f, .06f, 1.25f, .5f, 1f, .9f, 1.15f, 1f, 0f)).Spin3D(300);
			new NrP(tr, "shell").Life(seconds + .25f, seconds + .25f).Size(2f * R, 2f * R).Burst().Point().Rot3D()
				.Color(tone.body).Mesh(NrMat.Erode(1.15f), NrMesh.Sphere)
				.SizeOver(NrCurves.C(0f, .15f, .12f, .96f, .85f, 1f, 1f, 1.1f))
				.Alpha((0f, .33f), (.82f, .29f), (1f, .13f)) // plateau then a gentle fade
				.Spin3D(25);
			new NrP(tr, "shell2").Life(seconds + .2f, seconds + .2f).Size(1.6f * R, 1.6f * R).Burst().Point().Rot3D()
				.Color(Color.white).Mesh(NrMat.Erode(1.3f), NrMesh.Sphere)
				.SizeOver(NrCurves.C(0f, .1f, .14f, .95f, 1f, 1.05f))
				.Alpha((0f, .28f), (.8f, .26f), (1f, .12f)).Spin3D(40);
			// blades spawned over a hemisphere around the dome
			new NrP(tr, "blades").Duration(seconds).Rate(120).Life(.16f, .3f).Speed(1f, 5f).Size(.9f * bS, 2f * bS)
				.Hemi(R * .92f, 1f).Rot3D().Orbit(0f, 3f).Mesh(NrMat.Flat(1.7f), NrMesh.Crescent)
				.Color(Color.white, tone.body).SizeOver(NrCurves.Pop).Spin3D(1200).Max(300);
			new NrP(tr, "streams").Duration(seconds).Rate(40).Life(.6f, 1f).Speed(10f * bS, 16f * bS).Size(.55f * bS, .95f * bS)
				.Hemi(R * .6f, 1f)
				.Color(Color.white, tone.body).Orbit(0f, 3.2f).Noise(1f, .3f).Drag(0.15f, 0.5f).TrailsOnly()
				.Trail(.3f, NrCurves.Stroke, NrMat.Flat(1.6f), true, .1f).Max(80);
			new NrP(tr, "dust").Duration(seconds).Rate(30).Life(.5f, .9f).Speed(2f, 6f).Size(.5f * bS, 1.1f * bS)
				.Circle(R * .8f, .6f, true).At(Vector3.up * .2f, default)
				.Rot3D().Orbit(0f, 2f, 0f, -1.5f).Force(Vector3.up * 1.5f)
				.Mesh(NrMat.Dust(NrTones.Dust), NrMesh.Blobs).SizeOver(NrCurves.PopLate)
				.Spin3D(40).Max(120);
			// The ring size passed here is 2.1 times the radius, against 3.8 times in End, so the
			// closing ring reaches farther out.
			NrFx.GroundRing(tr, R * 2f * 1.05f, .25f, tone, 2f, true);
			NrK.Shake(tr.position, 10f);
		}

		private void Update()
		{
			t += Time.deltaTime;
			if (ended) return;
			if (onTick != null)
			{
				// A callback that throws is dropped after its first failure and logged once, and
				// the dome carries on without it.
				try { onTick(Mathf.Clamp01(t / seconds)); }
				catch (Exception ex) { onTick = null; NRPlugin.Log.LogWarning("dome tick: " + ex.Message); }
			}
			// With the default 1.5 seconds at 60 fps, this happens after about 90 frames; from
			// then on ended stops every later frame before onTick or End can run again.
			if (t >= seconds) { ended = true; End(); }
		}

		// the dome bursting outward: star flash, ground ring, thrown blades, a last shell and a dust ring
		private void End()
		{
			float R = radius;
			float bS = Mathf.Sqrt(R / 6.5f);
			var tone = NrTones.Wind;
			var go = NrK.Root("dome_end", transform.position, Quaternion.identity);
			var tr = go.transform;
			new NrP(tr, "star").Life(.08f, .08f).Size(1.1f * R, 1.1f * R).Burst().Point().Roll()
				.At(Vector3.up * 1.5f, default).Billboard(NrMat.Cut(NrTex.Star8, .5f, 3.5f)).Color(Color.white);
			NrFx.GroundRing(tr, R * 2f * 1.9f, .45f, tone, 2.2f, true);
			new NrP(tr, "blades").Life(.3f, .5f).Speed(22f * bS, 36f * bS).Size(.8f * bS, 1.6f * bS).Burst(30)
				.Circle(R * .8f, 0f, true).At(Vector3.up * .8f, default).Rot3D()
				.Mesh(NrMat.Flat(1.7f), NrMesh.Crescent).Color(Color.white, tone.body).SizeOver(NrCurves.Pop)
				.Drag(.18f, 0f).Spin3D(900);
			new NrP(tr, "shell").Life(.3f, .3f).Size(2.3f * R, 2.3f * R).Burst().Point().Rot3D().Color(tone.body)
				.Mesh(NrMat.Erode(1.2f), NrMesh.Sphere).SizeOver(NrCurves.Shock)
				.Alpha((0f, .42f), (.3f, .34f), (1f, .2f));
			NrFx.DustRing(tr, R * .8f, 16f * bS, 36, .8f * bS, 1.6f);
			NrK.Go(go, 2f);
		}
	}
}
