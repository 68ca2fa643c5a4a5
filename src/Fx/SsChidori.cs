using System;
using NR;
using UnityEngine;

namespace NR.Fx;

public class SsChidori : MonoBehaviour
{
	public static float GatherTime = 0.32f;

	private Transform hand;

	private float size;

	private float t;

	private float off = -1f;

	private float lastSpawn = -1f;

	private NrTone tone;

	private SsBolts bolts;

	private Transform core;

	private Transform coreBody;

	private ParticleSystem sparks;

	private ParticleSystem pull;

	private Vector3 vel;

	private Vector3 last;

	private bool hasLast;

	private bool popped;

	private float nextLash;

	public Vector3 Position => base.transform.position;

	public bool Ready => popped;

	public float Size => size;

	/// <summary>
	/// Returns null when the hand is missing. Size is clamped to at least 0.3, and every part
	/// scales with it.
	/// </summary>
	public static SsChidori On(Transform hand, float size, bool sixPaths = true)
	{
		if (!hand)
		{
			return null;
		}
		GameObject obj = SsK.Root("chidori", Palm(hand), Quaternion.identity);
		SsChidori ssChidori = obj.AddComponent<SsChidori>();
		ssChidori.hand = hand;
		ssChidori.size = Mathf.Max(0.3f, size);
		ssChidori.tone = (sixPaths ? SsTones.ChidoriSp : SsTones.Chidori);
		ssChidori.Build();
		FxUtil.SetLayer(obj);
		obj.SetActive(value: true);
		return ssChidori;
	}

	public static Vector3 Palm(Transform hand)
	{
		if (!hand)
		{
			return Vector3.zero;
		}
		Transform parent = hand.parent;
		if (!parent)
		{
			return hand.position;
		}
		Vector3 vector = hand.position - parent.position;
		// Offsets the point 0.075 units along the direction from the parent joint, scaled by hand
		// size (at least 0.3); a zero-length bone falls back to forward.
		float num = Mathf.Max(0.3f, hand.lossyScale.x);
		return hand.position + ((vector.sqrMagnitude > 1E-06f) ? vector.normalized : Vector3.forward) * 0.075f * num;
	}

	private void Build()
	{
		Transform transform = base.transform;
		float num = size;
		core = SsK.Obj("core", transform, NrMesh.Ball, NrMat.Tint(tone.core, 3f, true)).transform;
		coreBody = SsK.Obj("core_body", transform, NrMesh.Ball, NrMat.Tint(tone.body, 1.5f, true)).transform;
		core.localScale = (coreBody.localScale = Vector3.zero);
		bolts = SsBolts.Make(transform, "bolts", tone, 2.8f, 1.5f, 1f);
		// Bolts stay alive between spawns, because the effect keeps adding to the same set until
		// it is removed.
		bolts.autoDestroy = false;
		sparks = new NrP(transform, "sparks").Loop(1f).Rate(0f).Life(0.12f, 0.3f)
			.Speed(3f * num, 9f * num)
			.Size(0.03f * num, 0.06f * num)
			.Sphere(0.12f * num, 1f)
			.Gravity(0.5f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f, true), 0f, 0f)
			.Color(tone.core, tone.body)
			.SizeOver(NrCurves.Shrink)
			.Drag(0.2f, 0f, 0f)
			.Trail(0.35f, NrCurves.Taper, NrMat.Flat(2f, true), shrinkOverLife: true, 0.1f)
			.Max(200)
			.ps;
		pull = new NrP(transform, "pull").Local().Duration(GatherTime)
			.Rate(90f)
			.Life(0.136f, 0.16f)
			.Speed(-0.75f * num / 0.16f, -0.75f * num / 0.16f * 0.85f)
			.Size(0.02f * num, 0.035f * num)
			.Sphere(0.75f * num, 0f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.6f, true), 7f, 0f)
			.Color(tone.core, tone.body)
			.SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f))
			.ps;
	}

	public void Off()
	{
		// Calling Off again does nothing; off records the time it was first called.
		if (!(off >= 0f))
		{
			off = t;
			if ((bool)sparks)
			{
				// StopEmitting lets live sparks finish instead of vanishing.
				sparks.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			}
			if ((bool)pull)
			{
				pull.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			}
			GameObject obj = SsK.Root("chidori_out", base.transform.position, Quaternion.identity);
			SsK.Glints(obj.transform, "snap", 8, 6f * size, 0.05f * size, tone, 0.25f);
			NrK.Go(obj, 0.6f);
		}
	}

	private void LateUpdate()
	{
		float deltaTime = Time.deltaTime;
		t += deltaTime;
		if ((bool)hand)
		{
			base.transform.position = Palm(hand);
		}
		else if (off < 0f)
		{
			Off();
		}
		Vector3 position = base.transform.position;
		// Needs a previous position and a non-tiny delta, or the first frame and paused frames
		// would divide by zero.
		if (hasLast && deltaTime > 1E-05f)
		{
			// Velocity is smoothed exponentially with a rate of 10 per second, so it follows frame
			// rate and a single jumpy frame barely moves it.
			vel = Vector3.Lerp(vel, (position - last) / deltaTime, 1f - Mathf.Exp((0f - deltaTime) * 10f));
		}
		last = position;
		hasLast = true;
		float num = size;
		float num2 = Mathf.Clamp01(t / GatherTime);
		if (!popped && off < 0f && t >= GatherTime)
		{
			Pop();
		}
		// Core scale factor: after Off it fades from 1 to 0 over 0.15 s; once popped it is 1;
		// while gathering it grows as 0.25 + 0.45 * p^2, so at p = 0.5 it is about 0.36 and at p =
		// 1 it is 0.7, then jumps to 1 at the pop.
		float num3 = ((off >= 0f) ? (1f - Mathf.Clamp01((t - off) / 0.15f)) : (popped ? 1f : (0.25f + 0.45f * num2 * num2)));
		// Removal waits 0.5 s after Off so the 0.15 s fade and the last bolts (life about 0.18 s)
		// finish first.
		if (off >= 0f && t - off > 0.5f)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		// Flicker is stepped at 12 per second; adding the instance ID offsets the hash so two
		// effects never flicker in step.
		float num4 = Mathf.Floor(Time.time * 12f);
		float num5 = 0.85f + 0.3f * SsK.Hash(num4 + (float)GetInstanceID() * 0.37f);
		core.localScale = Vector3.one * 0.2f * num * num3 * num5;
		// The body uses 2 - flicker so it swells as the core shrinks, keeping the overall size
		// steady.
		coreBody.localScale = Vector3.one * 0.34f * num * num3 * (2f - num5);
		core.localPosition = UnityEngine.Random.insideUnitSphere * 0.012f * num;
		if ((bool)sparks)
		{
			ParticleSystem.EmissionModule emission = sparks.emission;
			emission.rateOverTime = ((off >= 0f) ? 0f : (popped ? (60f * Mathf.Sqrt(num)) : (25f * num2)));
		}
		if (off >= 0f)
		{
			foreach (SsBolts.Bolt bolt in bolts.bolts)
			{
				bolt.scale = num3;
			}
		}
		else
		{
			Spawn(num3);
		}
	}

	/// <summary>
	/// k is the current core factor (0 to 1).
	/// </summary>
	private void Spawn(float k)
	{
		// Bolts spawn at most once per 1/12 s step, whatever the frame rate.
		float num = Mathf.Floor(Time.time * 12f);
		if (!(num == lastSpawn))
		{
			lastSpawn = num;
			float num2 = size;
			Vector3 position = base.transform.position;
			int num3 = (popped ? UnityEngine.Random.Range(5, 8) : UnityEngine.Random.Range(2, 4));
			for (int i = 0; i < num3; i++)
			{
				Vector3 vector = UnityEngine.Random.onUnitSphere;
				// Reach is scaled by the core factor, so bolts grow with the ball while it
				// gathers.
				float num4 = UnityEngine.Random.Range(0.28f, 0.62f) * num2 * k;
				bolts.Add(new SsBolts.Bolt
				{
					ta = base.transform,
					a = vector * 0.08f * num2,
					b = vector * num4 + UnityEngine.Random.insideUnitSphere * 0.12f * num2,
					tb = base.transform,
					width = UnityEngine.Random.Range(0.1f, 0.14f) * num2,
					life = 0.17666668f,
					jag = 0.3f,
					seg = 0.09f * num2,
					forks = ((UnityEngine.Random.value < 0.4f) ? 1 : 0),
					taper = 0.3f
				});
			}
			if (popped)
			{
				for (int j = 0; j < 3; j++)
				{
					Vector3 vector2 = UnityEngine.Random.onUnitSphere;
					Vector3 normalized = Vector3.Cross(vector2, UnityEngine.Random.onUnitSphere).normalized;
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = vector2 * 0.17f * num2,
						b = (vector2 * 0.22f + normalized * UnityEngine.Random.Range(0.12f, 0.22f)) * num2,
						tb = base.transform,
						width = 0.055f * num2,
						life = 0.17666668f,
						jag = 0.35f,
						seg = 0.05f * num2,
						taper = 0.5f
					});
				}
				// When the hand moves faster than 2 units per second the ground bolts trail behind
				// it; otherwise they fall mostly downward.
				Vector3 vector3 = ((vel.sqrMagnitude > 4f) ? (-vel.normalized) : ((Vector3.down * 0.6f + UnityEngine.Random.onUnitSphere * 0.4f).normalized));
				for (int k2 = 0; k2 < 2; k2++)
				{
					Vector3 normalized2 = (vector3 * 1.2f + UnityEngine.Random.onUnitSphere * 0.6f).normalized;
					float num5 = UnityEngine.Random.Range(0.75f, 1.25f) * num2;
					Vector3 vector4 = position + normalized2 * num5;
					float y = SsK.Ground(vector4).y;
					// Bolt ends that would sink below the ground are lifted just above it.
					if (vector4.y < y)
					{
						vector4.y = y + 0.02f;
					}
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = normalized2 * 0.1f * num2,
						b = vector4,
						width = UnityEngine.Random.Range(0.06f, 0.085f) * num2,
						life = 0.17666668f,
						jag = 0.2f,
						seg = 0.12f * num2,
						forks = 2,
						taper = 0.2f,
						bend = UnityEngine.Random.Range(-0.15f, 0.15f)
					});
				}
				// Ground lashes come every 0.3 to 0.6 s, tracked on the effect's own clock t.
				if (!(t < nextLash))
				{
					nextLash = t + UnityEngine.Random.Range(0.3f, 0.6f);
					Vector3 vector5 = SsK.Ground(position + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f)) * num2);
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = Vector3.zero,
						b = vector5,
						width = 0.075f * num2,
						life = 0.17f,
						jag = 0.16f,
						seg = 0.15f * num2,
						forks = 2,
						taper = 0.4f
					});
					GameObject gameObject = SsK.Root("chidori_lash", vector5, Quaternion.identity);
					new NrP(gameObject.transform, "sparks").Life(0.1f, 0.25f).Speed(2f * num2, 6f * num2).Size(0.03f * num2, 0.05f * num2).Burst(6, 0f)
						.Hemi(0.05f, 1f)
						.Gravity(1f)
						.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f, true), 0f, 0f)
						.Color(tone.core, tone.body)
						.SizeOver(NrCurves.Shrink)
						.Drag(0.2f, 0f, 0f);
					new NrP(gameObject.transform, "dust").Life(0.3f, 0.5f).Speed(0.5f, 1.5f).Size(0.12f * num2, 0.22f * num2)
						.Burst(3, 0f)
						.Hemi(0.1f, 1f)
						.Rot3D()
						.Mesh(NrMat.Dust(NrTones.DustPale), NrMesh.Blobs)
						.SizeOver(NrCurves.PopLate)
						.Drag(0.2f, 0f, 0f);
					NrK.Go(gameObject, 0.6f);
				}
			}
		}
	}

	/// <summary>
	/// Runs once when gathering ends. The flash follows the hand, and the shake happens at the pop
	/// point.
	/// </summary>
	private void Pop()
	{
		popped = true;
		float num = size;
		GameObject obj = SsK.Root("chidori_pop", base.transform.position, Quaternion.identity);
		obj.AddComponent<NrFollow>().target = base.transform;
		Transform transform = obj.transform;
		SsK.Star(transform, Vector3.zero, 1.8f * num, 0.08f, tone.core, 3f, false, 0f);
		new NrP(transform, "ring").Life(0.16f, 0.16f).Size(1.3f * num, 1.3f * num).Burst(1, 0f).Point()
			.Billboard(NrMat.Cut(SsTex.Ring, 0.25f, 1.6f, true))
			.Steps((0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark))
			.SizeOver(NrCurves.Shock);
		SsK.Glints(transform, "glints", 12, 10f * num, 0.06f * num, tone, 0.3f);
		NrK.Go(obj, 0.5f);
		NrK.Shake(base.transform.position, 2f);
		for (int i = 0; i < 6; i++)
		{
			Vector3 vector = UnityEngine.Random.onUnitSphere;
			bolts.Add(new SsBolts.Bolt
			{
				ta = base.transform,
				a = Vector3.zero,
				b = vector * UnityEngine.Random.Range(0.8f, 1.3f) * num,
				tb = base.transform,
				width = 0.09f * num,
				life = 0.14f,
				jag = 0.25f,
				seg = 0.1f * num,
				forks = 1
			});
		}
	}
}
