using UnityEngine;

namespace NR.Fx
{
	// Shuts the trail off as soon as the object stops moving.
	public class NrKunaiWatch : MonoBehaviour
	{
		public TrailRenderer trail;
		private Vector3 last;
		private bool has;

		private void LateUpdate()
		{
			if (!trail) return;
			Vector3 p = transform.position;
			// Threshold is squared: under about 3mm of movement in a frame counts as stopped, and
			// emitting is never turned back on here.
			if (has && (p - last).sqrMagnitude < 1e-5f && Time.deltaTime > 0f)
				// ^ the > 0 guard: a paused world doesn't move, doesn't mean it stopped
				trail.emitting = false;
			last = p;
			has = true;
		}
	}
}
