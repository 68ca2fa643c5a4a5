/*
 * Defines the avatar's roar, a cone attack started by Update polling each frame. When ready, the
 * ability counts enemies within Range whose flat direction lies under 50° from the avatar's
 * forward. At three or more, or when Forced, it locks, sets a 14–18 s cooldown and runs Do. Do
 * turns toward the target and plays the roar clip, and Roar fires once: on the clip's "roar"
 * event, or after the clip if that event never came.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using NR.Selbezo;
using NR.Hero;
using NR.Fx;

namespace NR.SixPaths {
	// The avatar's roar: once 3 or more enemies stand within 50° ahead, everyone in front is
	// hurt and thrown back, both falling off with distance.
	public class SkRoarAbility : KuramaAbility {
		const float Range = 22f;

		// Re-rolled after each use to 14–18 (a cooldown — the roar is not spammable).
		protected override float InitialCooldown { get { return UnityEngine.Random.Range(5f, 9f); } }

		protected override void Update() {
			base.Update();
			if (!Usable || !Ready || !AvatarReady) return;
			int n = 0; Vector3 kp = KPos, kf = KFwd;
			foreach (var e in Combat.EnemiesIn(unit, kp, Range)) {
				Vector3 to = Combat.Pos(e) - kp; to.y = 0;
				if (Vector3.Angle(kf, to) < 50f) n++;
			}
			if (n < 3 && !Forced) return;
			if (!TryLock()) return; Forced = false;
			cooldownLeft = UnityEngine.Random.Range(14f, 18f);
			StartCoroutine(Do());
		}

		IEnumerator Do() {
			Begin();
			if (Plain) yield return PlainKurama();
			var tgt = TargetUnit;
			if (Combat.Alive(tgt)) yield return Turn(Combat.Pos(tgt), 0.4f);
			look.Emote("shout", 2f);
			bool roared = false;
			yield return AvatarAct(SnAbility.Clip("ka_roar", "nk_roar"), e => {
				if (e == "inhale" && K) HeroSfx.Pick(K.Bone(3), 0.8f, "sn_kurama_inhale", "nr_riser");
				else if (e == "roar" && !roared) { roared = true; Roar(); }
			}, 1f, new[] { "roar" }, 0.6f, 0.12f);
			if (!roared) Roar();
			Settle(); Finish();
		}

		void Roar() {
			var rd = K; if (!rd) return;
			Vector3 at = rd.transform.position, f = rd.Forward;
			HeroSfx.Pick(rd.Bone(3), 1f, "sn_avatar_roar", "nr_roar");
			SnFx.Roar(at, f, Range, 70f);
			Weight(rd.Bone(3), 0.05f, Range, false, false);
			// The enemy set is copied first; enemies within 6 m are hit at any angle, farther ones
			// only within 40° of forward.
			foreach (var e in Combat.EnemiesIn(unit, at, Range).ToList()) {
				if (!Combat.Alive(e)) continue;
				Vector3 d = Combat.Pos(e) - at; d.y = 0;
				if (d.magnitude > 6f && Vector3.Angle(f, d) > 40f) continue;
				// The damage and throw factor falls from 1 at the avatar to 0.4 at Range, so an
				// enemy at 11 m takes 0.7 × 380 = 266.
				float t = 1f - Mathf.Clamp01(d.magnitude / Range) * 0.6f;
				Hurt(e, 380f * t, d, Combat.Chest(e));
				// An enemy standing on the avatar's position is thrown along its forward instead.
				Throw(e, d.sqrMagnitude > 1e-4f ? d : f, 30f * t, 10f * t, 12f);
			}
		}
	}
}
