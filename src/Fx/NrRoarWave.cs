using UnityEngine;

namespace NR.Fx
{
	// one front of the roar: grows in range and thins as it goes, removed at the end of its life
	public class NrRoarWave : MonoBehaviour
	{
		private NrArc arc;
		private NrTone tone;
		private float range, delay, life, k, t;
		public float tall = 1.3f; // Start width scale

		public void Setup(NrTone tone, float range, float angle, float delay, float life, float k)
		{
			this.tone = tone;
			this.range = range;
			this.delay = delay;
			this.life = life;
			this.k = k;
			arc = NrArc.Make(transform, "arc", 1.6f, 1.1f);
			arc.hold = true;
			// The arc spans angle on each side, so the full sweep is twice angle.
			arc.sweep = angle * 2f;
			arc.segments = 40;
			arc.rag = 0.5f;
			arc.drawEvery = 1f / 30f; // redraw at 30 Hz
			arc.upright = 1f;
			arc.lean = 0.45f;
			arc.coreShare = 0.2f;
			arc.rimShare = 0.3f;
			arc.scale = 0f;
			arc.core = tone.core;
			arc.body = tone.body;
			arc.rim = tone.dark;
		}

		private void Update()
		{
			t += Time.deltaTime;
			if (!arc) return;
			// u runs 0..1 over life, starting after delay; before that the arc is hidden.
			float u = (t - delay) / life;
			if (u < 0f) { arc.scale = 0f; return; }
			if (u >= 1f)
			{
				arc.scale = 0f;
				Destroy(gameObject);
				return;
			}
			// Ease-out: at u=0.5, e=0.75, so the front covers most of its range early and slows
			// down.
			float e = 1f - (1f - u) * (1f - u);
			arc.scale = 1f;
			arc.radius = Mathf.Lerp(0.7f, range, e);
			// Width thins from tall to 0.25 over life and scales with the square root of k, so k=4
			// doubles it.
			arc.width = Mathf.Lerp(tall, 0.25f, u) * Mathf.Sqrt(k);
			arc.core = u < 0.2f ? tone.core : tone.body; // core only at first
			arc.body = u < 0.55f ? tone.body : tone.dark;
		}
	}
}
