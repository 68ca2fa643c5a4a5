using UnityEngine;

namespace NR.Fx
{
	// Drop on a rigid body: puffs follow it while it's fast, and a dust ring is emitted every 3.2m it travels.
	public class NrLaunchTrail : MonoBehaviour
	{
		/// <summary>
		/// Only the first 0.15s ignores the speed check, so a body launched slowly still gets a few
		/// frames before release.
		/// </summary>
		public Rigidbody rb;
		public float seconds;
		public ParticleSystem puffs;
		public ParticleSystem rings;
		private float t, travelled;
		private Vector3 last;
		private bool stopped, started;

		private void LateUpdate()
		{
			t += Time.deltaTime;
			if (stopped) return;
			// release rules: the body is gone, time ran out, or it has slowed down
			if (!rb || t > seconds || (t > 0.15f && rb.velocity.magnitude < 7f))
			{
				Stop();
				return;
			}
			Vector3 p = rb.position;
			if (!started)
			{
				// first frame: placed at the launch site, no distance counted
				started = true;
				last = p;
				transform.position = p;
				return;
			}
			// follow exactly
			transform.position = p;
			travelled += (p - last).magnitude;
			last = p;
			// Counter resets to zero rather than subtracting 3.2, so leftover distance is dropped
			// and a fast body gets at most one ring per frame.
			if (travelled >= 3.2f && rings)
			{
				travelled = 0;
				Vector3 v = rb.velocity;
				rings.Emit(new ParticleSystem.EmitParams
				{
					position = p,
					applyShapeToPosition = false,
					rotation3D = Quaternion.FromToRotation(Vector3.up,
						v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.up).eulerAngles,
					startSize = Mathf.Clamp(0.9f + v.magnitude * 0.03f, 1f, 2.2f)
				}, 1);
			}
		}

		private void Stop()
		{
			// Once stopped the trail never resumes, even if the body speeds up again.
			stopped = true;
			if (puffs) puffs.Stop(false, ParticleSystemStopBehavior.StopEmitting); // let the puffs already out finish
		}
	}
}
