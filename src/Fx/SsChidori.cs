/*
 * Keeps a flickering ball of lightning just ahead of a hand transform, grows it, bursts it and
 * then fades it out. On places the root at Palm(hand), and Build creates the core spheres, a bolt
 * set and two particle systems. Each LateUpdate moves the root to the palm, smooths its velocity
 * and grows the core over GatherTime. It then calls Pop once, after which Spawn adds denser bolts,
 * trailing arcs and periodic ground lashes. Off records the stop time, the core shrinks over 0.15
 * s, and the object destroys itself 0.5 s after that; losing the hand triggers Off as well.
 */
using System;
using NR;
using UnityEngine;

namespace NR.Fx;

public class SsChidori : MonoBehaviour
{
	/// <summary>
	/// Static, so it is shared by every instance. Build reads it once for the pull duration, but
	/// LateUpdate reads it each frame, so changing it mid-effect moves the pop time only.
	/// </summary>
	public static float GatherTime = 0.32f;

	private Transform hand;

	private float size;

	private float t;

	/// <summary>
	/// The local time t at which Off ran. -1 means the effect is still running, and every off &gt;=
	/// 0 check relies on this sentinel.
	/// </summary>
	private float off = -1f;

	/// <summary>
	/// The last 1/12 s bucket that spawned bolts. Buckets are never negative, so -1 lets the first
	/// call spawn.
	/// </summary>
	private float lastSpawn = -1f;

	private NrTone tone;

	private SsBolts bolts;

	private Transform core;

	private Transform coreBody;

	private ParticleSystem sparks;

	private ParticleSystem pull;

	/// <summary>
	/// Palm velocity, smoothed in LateUpdate, which aims the trailing arcs against the motion.
	/// </summary>
	private Vector3 vel;

	private Vector3 last;

	private bool hasLast;

	private bool popped;

	private float nextLash;

	public Vector3 Position => base.transform.position;

	public bool Ready => popped;

	public float Size => size;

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
		// Build fills core, coreBody and bolts, which LateUpdate uses without null checks.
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
		// The bone runs from the parent to the hand, so the offset continues past the hand. With a
		// bone along +x and a lossyScale.x of 2, the point sits 0.15 beyond the hand.
		Vector3 bone = hand.position - parent.position;
		float scale = Mathf.Max(0.3f, hand.lossyScale.x);
		// A near-zero bone has no usable direction, so forward is used instead.
		return hand.position + ((bone.sqrMagnitude > 1E-06f) ? bone.normalized : Vector3.forward) * 0.075f * scale;
	}

	private void Build()
	{
		Transform transform = base.transform;
		core = SsK.Obj("core", transform, NrMesh.Ball, NrMat.Tint(tone.core, 3f, true)).transform;
		coreBody = SsK.Obj("core_body", transform, NrMesh.Ball, NrMat.Tint(tone.body, 1.5f, true)).transform;
		// Both spheres start invisible until LateUpdate sizes them.
		core.localScale = (coreBody.localScale = Vector3.zero);
		bolts = SsBolts.Make(transform, "bolts", tone, 2.8f, 1.5f, 1f);
		bolts.autoDestroy = false;
		// The emission rate starts at zero because LateUpdate sets it every frame.
		sparks = new NrP(transform, "sparks").Loop(1f).Rate(0f).Life(0.12f, 0.3f)
			.Speed(3f * size, 9f * size)
			.Size(0.03f * size, 0.06f * size)
			.Sphere(0.12f * size, 1f)
			.Gravity(0.5f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.6f, true), 0f, 0f)
			.Color(tone.core, tone.body)
			.SizeOver(NrCurves.Shrink)
			.Drag(0.2f, 0f, 0f)
			.Trail(0.35f, NrCurves.Taper, NrMat.Flat(2f, true), shrinkOverLife: true, 0.1f)
			.Max(200)
			.ps;
		// Pull particles start on a 0.75*size shell and move inward at up to 0.75*size/0.16 per
		// second. For size 1 that is 4.6875 units/s, so a particle crosses the radius in about
		// 0.16 s, matching its 0.136-0.16 s life so it dies near the centre.
		pull = new NrP(transform, "pull").Local().Duration(GatherTime)
			.Rate(90f)
			.Life(0.136f, 0.16f)
			.Speed(-0.75f * size / 0.16f, -0.75f * size / 0.16f * 0.85f)
			.Size(0.02f * size, 0.035f * size)
			.Sphere(0.75f * size, 0f)
			.Stretch(NrMat.Cut(NrTex.Dot, 0.3f, 2.6f, true), 7f, 0f)
			.Color(tone.core, tone.body)
			.SizeOver(NrCurves.C(0f, 0.3f, 0.25f, 1f, 1f, 0f))
			.ps;
	}

	public void Off()
	{
		// Only the first call acts; later calls leave off unchanged.
		if (!(off >= 0f))
		{
			off = t;
			if (sparks)
			{
				sparks.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			}
			if (pull)
			{
				pull.Stop(withChildren: true, ParticleSystemStopBehavior.StopEmitting);
			}
			// The snap burst gets its own root rather than being parented to this effect.
			GameObject obj = SsK.Root("chidori_out", base.transform.position, Quaternion.identity);
			SsK.Glints(obj.transform, "snap", 8, 6f * size, 0.05f * size, tone, 0.25f);
			NrK.Go(obj, 0.6f);
		}
	}

	private void LateUpdate()
	{
		float deltaTime = Time.deltaTime;
		t += deltaTime;
		if (hand)
		{
			base.transform.position = Palm(hand);
		}
		else if (off < 0f)
		{
			Off();
		}
		Vector3 position = base.transform.position;
		// The first frame has no previous position, and a tiny deltaTime would blow up the
		// division.
		if (hasLast && deltaTime > 1E-05f)
		{
			// Exponential smoothing at a rate of 10 per second. At 60 fps the blend factor is
			// 1-e^(-1/6), about 0.154.
			vel = Vector3.Lerp(vel, (position - last) / deltaTime, 1f - Mathf.Exp((0f - deltaTime) * 10f));
		}
		last = position;
		hasLast = true;
		float gather = Mathf.Clamp01(t / GatherTime);
		if (!popped && off < 0f && t >= GatherTime)
		{
			Pop();
		}
		// After Off the core fades from 1 to 0 over 0.15 s, and after the pop it holds at 1.
		// Before the pop it is 0.25+0.45*gather², so gather 0.5 gives 0.3625, and it jumps from
		// 0.7 to 1 at the pop.
		float coreScale = ((off >= 0f) ? (1f - Mathf.Clamp01((t - off) / 0.15f)) : (popped ? 1f : (0.25f + 0.45f * gather * gather)));
		if (off >= 0f && t - off > 0.5f)
		{
			// The return skips every later write to the destroyed object.
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		float step = Mathf.Floor(Time.time * 12f);
		// The flicker changes 12 times a second, and the instance id shifts the hash input per
		// instance. coreBody uses 2-flicker, so it swells while the core shrinks.
		float flicker = 0.85f + 0.3f * SsK.Hash(step + GetInstanceID() * 0.37f);
		core.localScale = Vector3.one * 0.2f * size * coreScale * flicker;
		coreBody.localScale = Vector3.one * 0.34f * size * coreScale * (2f - flicker);
		core.localPosition = UnityEngine.Random.insideUnitSphere * 0.012f * size;
		if (sparks)
		{
			ParticleSystem.EmissionModule emission = sparks.emission;
			// Before the pop the rate ramps as 25*gather; after it the rate is 60*sqrt(size), so
			// size 4 gives 120.
			emission.rateOverTime = ((off >= 0f) ? 0f : (popped ? (60f * Mathf.Sqrt(size)) : (25f * gather)));
		}
		if (off >= 0f)
		{
			// Once off, no new bolts are made; existing bolts shrink with the fading core.
			foreach (SsBolts.Bolt bolt in bolts.bolts)
			{
				bolt.scale = coreScale;
			}
		}
		else
		{
			Spawn(coreScale);
		}
	}

	private void Spawn(float k)
	{
		float step = Mathf.Floor(Time.time * 12f);
		// Spawning happens once per 1/12 s bucket, whatever the frame rate.
		if (!(step == lastSpawn))
		{
			lastSpawn = step;
			Vector3 position = base.transform.position;
			// The integer Range excludes its upper bound, so this gives 5-7 bolts after the pop
			// and 2-3 before.
			int count = (popped ? UnityEngine.Random.Range(5, 8) : UnityEngine.Random.Range(2, 4));
			for (int i = 0; i < count; i++)
			{
				Vector3 dir = UnityEngine.Random.onUnitSphere;
				// Reach is scaled by the core size k, so bolts grow along with the ball.
				float reach = UnityEngine.Random.Range(0.28f, 0.62f) * size * k;
				bolts.Add(new SsBolts.Bolt
				{
					ta = base.transform,
					a = dir * 0.08f * size,
					b = dir * reach + UnityEngine.Random.insideUnitSphere * 0.12f * size,
					tb = base.transform,
					width = UnityEngine.Random.Range(0.1f, 0.14f) * size,
					life = 0.17666668f,
					jag = 0.3f,
					seg = 0.09f * size,
					forks = ((UnityEngine.Random.value < 0.4f) ? 1 : 0),
					taper = 0.3f
				});
			}
			if (popped)
			{
				for (int j = 0; j < 3; j++)
				{
					Vector3 dir = UnityEngine.Random.onUnitSphere;
					// side is perpendicular to dir, so these short arcs curl around the ball's
					// surface.
					Vector3 side = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = dir * 0.17f * size,
						b = (dir * 0.22f + side * UnityEngine.Random.Range(0.12f, 0.22f)) * size,
						tb = base.transform,
						width = 0.055f * size,
						life = 0.17666668f,
						jag = 0.35f,
						seg = 0.05f * size,
						taper = 0.5f
					});
				}
				// A squared speed above 4 means faster than 2 units/s; below that the arcs droop
				// mostly downward.
				Vector3 trail = ((vel.sqrMagnitude > 4f) ? (-vel.normalized) : ((Vector3.down * 0.6f + UnityEngine.Random.onUnitSphere * 0.4f).normalized));
				for (int k2 = 0; k2 < 2; k2++)
				{
					Vector3 dir = (trail * 1.2f + UnityEngine.Random.onUnitSphere * 0.6f).normalized;
					float reach = UnityEngine.Random.Range(0.75f, 1.25f) * size;
					Vector3 end = position + dir * reach;
					float y = SsK.Ground(end).y;
					// The arc end is kept 0.02 above the ground height below it.
					if (end.y < y)
					{
						end.y = y + 0.02f;
					}
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = dir * 0.1f * size,
						b = end,
						width = UnityEngine.Random.Range(0.06f, 0.085f) * size,
						life = 0.17666668f,
						jag = 0.2f,
						seg = 0.12f * size,
						forks = 2,
						taper = 0.2f,
						bend = UnityEngine.Random.Range(-0.15f, 0.15f)
					});
				}
				// nextLash starts at 0, so the first popped spawn lashes at once, and later lashes
				// come every 0.3-0.6 s of t.
				if (!(t < nextLash))
				{
					nextLash = t + UnityEngine.Random.Range(0.3f, 0.6f);
					// The strike point is a random spot within a ±1.2*size square around the palm,
					// projected to the ground.
					Vector3 spot = SsK.Ground(position + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f)) * size);
					bolts.Add(new SsBolts.Bolt
					{
						ta = base.transform,
						a = Vector3.zero,
						b = spot,
						width = 0.075f * size,
						life = 0.17f,
						jag = 0.16f,
						seg = 0.15f * size,
						forks = 2,
						taper = 0.4f
					});
					GameObject gameObject = SsK.Root("chidori_lash", spot, Quaternion.identity);
					new NrP(gameObject.transform, "sparks").Life(0.1f, 0.25f).Speed(2f * size, 6f * size).Size(0.03f * size, 0.05f * size).Burst(6, 0f)
						.Hemi(0.05f, 1f)
						.Gravity(1f)
						.Stretch(NrMat.Cut(NrTex.Dot, 0.5f, 2.4f, true), 0f, 0f)
						.Color(tone.core, tone.body)
						.SizeOver(NrCurves.Shrink)
						.Drag(0.2f, 0f, 0f);
					new NrP(gameObject.transform, "dust").Life(0.3f, 0.5f).Speed(0.5f, 1.5f).Size(0.12f * size, 0.22f * size)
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
	/// Runs once, from LateUpdate. NrFollow keeps the burst on the moving palm, and six long radial
	/// bolts mark the pop.
	/// </summary>
	private void Pop()
	{
		popped = true;
		GameObject obj = SsK.Root("chidori_pop", base.transform.position, Quaternion.identity);
		obj.AddComponent<NrFollow>().target = base.transform;
		Transform transform = obj.transform;
		SsK.Star(transform, Vector3.zero, 1.8f * size, 0.08f, tone.core, 3f, false, 0f);
		new NrP(transform, "ring").Life(0.16f, 0.16f).Size(1.3f * size, 1.3f * size).Burst(1, 0f).Point()
			.Billboard(NrMat.Cut(SsTex.Ring, 0.25f, 1.6f, true))
			.Steps((0f, tone.core), (0.3f, tone.body), (0.7f, tone.dark))
			.SizeOver(NrCurves.Shock);
		SsK.Glints(transform, "glints", 12, 10f * size, 0.06f * size, tone, 0.3f);
		NrK.Go(obj, 0.5f);
		NrK.Shake(base.transform.position, 2f);
		for (int i = 0; i < 6; i++)
		{
			Vector3 dir = UnityEngine.Random.onUnitSphere;
			bolts.Add(new SsBolts.Bolt
			{
				ta = base.transform,
				a = Vector3.zero,
				b = dir * UnityEngine.Random.Range(0.8f, 1.3f) * size,
				tb = base.transform,
				width = 0.09f * size,
				life = 0.14f,
				jag = 0.25f,
				seg = 0.1f * size,
				forks = 1
			});
		}
	}
}
