/*
 * Stages a one-shot cinematic finisher. Update polls every frame and starts it through Go once
 * health falls under Low or the avatar has been up longer than Due, and LastStand can start it on
 * demand. The Do coroutine runs three timed beats, each framed by a camera Shot. First, clones and
 * giants appear at two side spots. Next, the giants slide behind the avatar and merge into it.
 * Last, shuriken and beast balls are thrown at the two marks Aim picks. The giants, clones,
 * holders and balls live in the list fields until Cleanup, which every exit path calls.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using NR.Anim;
using NR.Selbezo;
using NR.Hero;
using NR.Fx;
using NR.Abilities;
using NB = System.Collections.Generic;

namespace NR.SixPaths {
	// Kunitsukami: the avatar's finisher once health is low or the avatar has stood long enough.
	// Two clones split off either side, giants grow from them and fuse back into the avatar,
	// then shuriken and beast balls are thrown at two enemy clusters.
	public class SkKunitsukamiAbility : KuramaAbility {
		/// <summary>
		/// Due is in seconds and Low is a health fraction; Low also serves as the minimum wait
		/// after the throw.
		/// </summary>
		public const float Due = 60f, Low = 0.3f;
		const float Radius = 16f;
		/// <summary>
		/// done is only ever set to true, so the finisher runs at most once per component; running
		/// is true only while Do is in flight.
		/// </summary>
		bool done, running;
		readonly NB.List<SnGiant> giants = new NB.List<SnGiant>();
		readonly NB.List<SnPuppet> puppets = new NB.List<SnPuppet>();
		readonly NB.List<Transform> holders = new NB.List<Transform>();
		readonly NB.List<SnBeastBall> balls = new NB.List<SnBeastBall>();
		readonly NB.List<ClonePuppet> copies = new NB.List<ClonePuppet>();
		/// <summary>
		/// A negative value means the Plain-mode timer has not started; Update stamps it on the
		/// first frame that passes the battle checks.
		/// </summary>
		float since = -1;
		SnCam cam;

		public override bool Cinematic => true;
		protected override bool DodgeableStrikes => false;
		public bool Done => done;

		protected override void Update() {
			base.Update();
			// Abandons a finisher in progress as soon as the unit's data or look is gone or dying,
			// before any other gate can return early.
			if (running && (!data || data.Dead || !look || look.Dying)) {
				running = false; StopAllCoroutines(); Cleanup(); return;
			}
			if (!unit || !data || data.Dead || (!SL && !Plain) || !A || IsClone || !NRAbility.InBattle) return;
			if (since < 0) since = Time.time;
			// If another ability now owns the unit, this run is dropped and its props are cleared.
			if (running && NRAbility.Running(unit) != (NRAbility)this) { running = false; StopAllCoroutines(); Cleanup(); }
			// The Phase check applies only outside Plain mode, because && binds tighter than ||.
			if (done || running || Phase < 2 && !Plain || !AvatarReady || !ReadySoon) return;
			// In Plain mode the timer runs from since, so with since at 10 s the finisher triggers
			// once the clock passes 70 s. Otherwise it runs from SL.AvatarSince, and only once
			// that is positive. A health fraction of 0.25 triggers it in either mode.
			bool hp = Plain ? MoveAbility.Hp01(unit) < Low || Time.time - since > Due : MoveAbility.Hp01(unit) < Low ||
				SL.AvatarSince > 0 && Time.time - SL.AvatarSince > Due;
			if (!hp && !Forced) return;
			if (SL && SL.Paired && !Forced) return;
			if (!Combat.Alive(TargetUnit)) return;
			// Waits its turn while others are busy, reserving 4 s, and tries again on a later
			// frame.
			if (AnyBusy) { ReserveTurn(4f); return; }
			Forced = false;
			Go();
		}

		// runs the finisher at once and clamps health to at least a quarter of its maximum
		public bool LastStand() {
			// Unlike Update, this rejects Phase below 2 even in Plain mode.
			if (done || running || Phase < 2 || !AvatarReady || IsClone || !NRAbility.InBattle) return false;
			if (!Go()) return false;
			// With maxHealth 400 and health 30, health becomes 100; health above a quarter is left
			// as it is.
			data.health = Mathf.Max(data.health, data.maxHealth * 0.25f);
			return true;
		}

		bool Go() {
			// The other ability is cut short, any pair is broken and control is taken away before
			// TryLock, so those steps stay done even when the lock fails.
			if (NRAbility.Running(unit) as HeroAbility is HeroAbility run && run != (HeroAbility)this)
				run.CutShort();
			if (SL && SL.Paired) SL.BreakPair();
			if (look.Control) look.Control = false;
			if (!TryLock()) return false;
			running = true; done = true;
			StartCoroutine(Do()); return true;
		}

		IEnumerator Do() {
			Begin(); UnreserveTurn();
			if (Plain) yield return PlainKurama();
			var formC = AnimClip.Get(SnAbility.Clip("ka_kuni_form"));
			var throwC = AnimClip.Get(SnAbility.Clip("ka_kuni_throw"));
			// With a 2.4 s form clip and a throw event at 2.6 s, total is 1.4 + 2.4 + 2.6 + 3 =
			// 9.4 s. The unit then stays untouchable for 9.9 s and the finale holds for 12.4 s.
			float total = 1.4f + (formC != null ? formC.Length : 2.4f) + (throwC != null ? MoveAbility.EventTime(throwC.Name, "throw", 2.6f) : 2.5f) + 3f;
			NR.Hero.MoveKit.Untouchable[unit] = Time.time + total + 0.5f;
			Finale.Hold(total + 3f);
			var rd = K;
			Vector3 me = A.transform.position;
			Vector3 aim2, aim = Aim(out aim2);
			Face(aim);
			yield return Turn(aim, 0.6f);
			float yaw = look.AvatarYaw;
			Vector3 f = Quaternion.Euler(0, yaw, 0) * Vector3.forward, side = Vector3.Cross(Vector3.up, f);
			float s = KScale;
			look.Emote("shout", 2f);
			Shot("wide", me, f, side, s);
			string sn = SnAbility.Clip("sn_kunitsukami");
			if (rd && AnimClip.Has(sn)) rd.RiderAct(sn, 0.1f);
			yield return Wait(AnimClip.Has(sn) ? MoveAbility.EventTime(sn, "sign", 0.4f) : 0.3f);
			HeroSfx.Pick(A.ChestPos, 1f, "sn_sign", "nr_sign");
			// beat 1 — two clones split off either side
			var spots = new[] { SnAbility.G(me - side * 2.6f * s), SnAbility.G(me + side * 2.6f * s) };
			// Plain mode splits off copies of the unit; otherwise puppets are made from SL. Both
			// go into lists that are cleared after the giants appear.
			for (int i = 0; i < spots.Length; i++) {
				var m = spots[i];
				if (Plain) {
					var cp = ClonePuppet.MakeCopy(unit, m, yaw, false);
					if (cp) { SnFx.ClonePoof(m + Vector3.up); copies.Add(cp); }
				} else {
					var pu = SnPuppet.Make(SL, m, yaw, true);
					if (pu) { pu.Play(SnAbility.Clip("sn_sign_clone", "nr_sign_clone"), 1f, 0.05f); pu.Face("shout"); puppets.Add(pu); }
				}
			}
			yield return Wait(0.35f);
			// Giants grow at the same two spots 0.35 s later; any spot where Make fails has no
			// giant, so the index lookups in the fuse beat check for null.
			for (int i = 0; i < spots.Length; i++) {
				var g = SnGiant.Make(spots[i], yaw, 0.6f);
				if (!g) continue;
				SnFx.AvatarForm(g.Body, 0.6f);
				giants.Add(g);
			}
			if (HeroSfx.Has("sn_avatar_form")) HeroSfx.Exact(me, 0.85f, "sn_avatar_form");
			else HeroSfx.Pick(me, 1f, "nr_transform_burst");
			// The 0 and Radius arguments go to the inherited Weight, as in the later calls.
			Weight(me, 0, Radius);
			yield return Wait(1.05f);
			foreach (var pu in puppets) if (pu) pu.Poof();
			puppets.Clear();
			foreach (var cp in copies) if (cp) cp.Poof();
			copies.Clear();

			// beat 2 — the fuse: the giants close in behind the avatar and merge into it
			bool parts = HasKuni();
			// parts records whether the rider body carries any Kunitsukami extras; without them
			// Merge leaves the giants visible and only Cleanup fades them.
			Shot("fuse", me, f, side, s);
			if (rd && formC != null) rd.Act(formC.Name, 1f, null, 0.15f);
			foreach (var g in giants) if (g && formC != null) g.Play(formC.Name, 1f, 0.15f);
			float m0 = formC != null ? MoveAbility.EventTime(formC.Name, "merge", 0.93f) : 0.6f;
			// Uses the second "merge" event for the second giant, or 0.5 s after the first if the
			// clip has only one.
			float m1 = formC != null ? NthEvent(formC, "merge", 1, m0 + 0.5f) : 1.1f;
			float t0 = Now, formLen = formC != null ? formC.Length : 2.4f;
			bool merged0 = false, merged1 = false, armsOut = false, facesOut = false, fused = false;
			float armsAt = formC != null ? MoveAbility.EventTime(formC.Name, "arms", 1.87f) : 1.1f;
			float facesAt = formC != null ? MoveAbility.EventTime(formC.Name, "faces", 2.2f) : 1.3f;
			// The loop ends early if the avatar A is destroyed. Each flag makes its event fire
			// once, on the first frame at or after its time.
			while (Now - t0 < formLen && A) {
				float el = Now - t0;
				// The fuse sound leads the first merge by 0.8 s.
				if (!fused && el >= m0 - 0.8f) { fused = true;
					if (HeroSfx.Has("sn_kuni_fuse")) HeroSfx.Exact(me, 1f, "sn_kuni_fuse");
					else HeroSfx.Pick(me, 1f, "nr_transform_burst"); }
				for (int i = 0; i < giants.Count; i++) {
					var g = giants[i]; if (!g) continue;
					float at = i == 0 ? m0 : m1;
					// Each giant moves over the 0.5 s before its merge time, eased by squaring.
					// With m0 = 0.93 and el = 0.68, k = 0.5² = 0.25: the giant is a quarter of the
					// way to a point 0.18·s behind the avatar and turned 10.5°, with the first
					// giant turning the negative way.
					float k = Mathf.Clamp01((el - (at - 0.5f)) / 0.5f); k *= k;
					float sign = i == 0 ? -1 : 1;
					g.Place(Vector3.Lerp(spots[i], SnAbility.G(me - f * 0.18f * s), k), yaw + sign * 42f * k);
				}
				if (!merged0 && el >= m0) { merged0 = true; Merge(me, parts, 0); }
				if (!merged1 && el >= m1) { merged1 = true; Merge(me, parts, 1); }
				if (!armsOut && el >= armsAt) { armsOut = true; Kuni(false, "spread"); Shot("faces", me, f, side, s); }
				if (!facesOut && el >= facesAt) { facesOut = true; Kuni(true, "spread"); }
				yield return null;
			}
			NrCombat.Blast(unit, me, 12f, 30f, 12f, 300f);

			// beat 3 — the throw
			if (rd && throwC != null) rd.Act(throwC.Name, 1f, null, 0.15f);
			// Giants that are already faded still receive the throw clip; Play is called on every
			// giant that still exists.
			foreach (var g in giants) if (g && throwC != null) g.Play(throwC.Name, 1f, 0.15f);
			string raise = SnAbility.Clip("sn_avatar_raise");
			float throwAt = throwC != null ? MoveAbility.EventTime(throwC.Name, "throw", 2.6f) : 2f;
			// Starts the raise clip late enough that its own throw event lines up with the throw
			// clip's; if the raise event comes later, the delay is clamped to 0.
			if (AnimClip.Has(raise))
				RiderCast(Mathf.Max(0, throwAt - MoveAbility.EventTime(raise, "throw", 1.07f)), raise);
			SnAbility.Charge(me, 1f, "sn_kuni_charge", 3f, throwAt, "nr_riser");
			NrUltimate.Charge(me, throwAt, SnTones.Gold, 7.2f);
			yield return Wait(throwC != null ? MoveAbility.EventTime(throwC.Name, "form", 0.47f) : 0.2f);
			Shot("form", me, f, side, s);
			// hold is the time from the "form" event to the "full" event, at least 0.8 s, so the
			// shuriken and balls finish growing as the pose completes.
			float hold = throwC != null ? Mathf.Max(0.8f, MoveAbility.EventTime(throwC.Name, "full", 1.67f) - MoveAbility.EventTime(throwC.Name, "form", 0.47f)) : 1.6f;
			// a shuriken at each of the avatar's hands, a beast ball at each headpiece ball
			var shs = new NB.List<SnShuriken>();
			// The two hands get holders 1.8 m above their bones; a missing bone simply gives one
			// shuriken fewer.
			foreach (var hand in new[] { HandFor(0), HandFor(1) })
				if (hand) { var sh = SnShuriken.Make(hand, Vector3.zero, 4.2f); sh.Grow(hold); shs.Add(sh); }
			Kuni(true, "hold");
			var head = rd && rd.Body ? rd.Body.B[1] : null;
			// Beast balls are made only when the head bone exists and the Kunitsukami parts are
			// present.
			if (head && parts)
				for (int i = 0; i < 2; i++) {
					var ha = SnAbility.Holder(head, SnContent.KuniBalls[i], "kunitsukami_ball");
					holders.Add(ha);
					var ball = SnBeastBall.Make(ha, SnContent.KuniBallSize * s);
					ball.Grow(hold);
					balls.Add(ball);
				}
			HeroSfx.Pick(me, 1f, "sn_rshuriken_form", "nr_rshuriken_form");
			// ff is the time left from the "form" event to the throw. The waits below add up to
			// about ff, at least 0.9 s, so release falls near throwAt while the tremor runs
			// alongside.
			float ff = throwAt - (throwC != null ? MoveAbility.EventTime(throwC.Name, "form", 0.47f) : 0.2f);
			StartCoroutine(Tremor(me, Mathf.Max(0.5f, ff - 0.6f), 14f, 1.8f));
			yield return Wait(Mathf.Max(0.3f, ff - 0.6f));
			Shot("throw", me, f, side, s);
			yield return Wait(0.6f);

			var aims = new[] { aim, aim2 };
			var self = unit;
			Kuni(true, "throw");
			// Shuriken alternate between the two marks. Each impact is scheduled after its flight
			// time: 17 m at 34 m/s lands after 0.5 s.
			for (int ci = 0; ci < shs.Count; ci++) {
				var sh = shs[ci]; if (!sh) continue;
				Vector3 to = aims[ci % 2], from = sh.Position, d = to - from;
				const float speed = 34f;
				sh.Release(d.normalized * speed);
				HeroSfx.Pick(from, 1f, "sn_rshuriken_throw", "nr_whoosh_l");
				if (ci == 0) NrUltimate.Charge(to, d.magnitude / speed, SnTones.Blade, 7.2f);
				var so = sh;
				string impact = ci == 0 ? "sn_kuni_impact" : ""; // one layer on the simultaneous landings
				HeroRunner.Delay(d.magnitude / speed, () => {
					// The dome lands where the shuriken is at that moment, or at the mark if the
					// shuriken has been destroyed.
					Vector3 at = so ? so.Position : to;
					if (so) so.Burst();
					SnAbility.Dome(self, Combat.Ground(at + Vector3.up), Radius, 1.9f, 300f, 2000f, false, 10f, impact, 3);
				});
			}
			// Balls alternate between marks and blast where they land; the list is cleared right
			// after, so Cleanup does not destroy balls already in flight.
			for (int i = 0; i < balls.Count; i++) {
				var ba = balls[i];
				if (ba) ba.Fire(aims[i % 2], 40f, p => { if (self) NrCombat.Blast(self, SnAbility.G(p), 9f, 30f, 14f, 700f); });
			}
			balls.Clear();
			// The flight time to the main mark sets the pause before the dome shot, kept between
			// 0.3 and 2 s.
			float air = shs.Count > 0 ? (aim - me).magnitude / 34f : 0f;
			yield return Wait(Mathf.Clamp(air - 0.2f, Low, 2f));
			Shot("domes", me, f, side, s, (aim + aim2) * 0.5f);
			yield return Wait(2.2f);

			Cleanup();
			look.Emote("determined", 2f);
			running = false; Settle(); Finish();
		}

		/// <summary>
		/// i++ runs only when the name matches, so n counts matching events from zero. n = 1
		/// returns the second "merge" time, or the fallback if there are fewer.
		/// </summary>
		static float NthEvent(AnimClip c, string name, int n, float fallback) {
			int i = 0;
			foreach (var e in c.Events) if (e.name == name && i++ == n) return e.t;
			return fallback;
		}

		/// <summary>
		/// Called once per giant index; the first merge also applies the Kunitsukami effect to the
		/// rider body, and the second adds a crack sound.
		/// </summary>
		void Merge(Vector3 me, bool parts, int i) {
			if (i == 1) HeroSfx.Pick(me, 0.9f, "nr_impact_crack");
			Flash(me, new Color(1, 0.88f, 0.45f, 0.35f), 0.05f, 0.35f);
			Weight(me, 0.08f, 22f, true, false);
			var g = i < giants.Count ? giants[i] : null;
			if (parts && g) { SnFx.AvatarFade(g.Body, 0.2f); g.Fade(0.2f); }
			var rd = K;
			if (i == 0 && rd) SnFx.Kunitsukami(rd.Body);
		}

		bool HasKuni() {
			var rd = K; if (!rd || !rd.Body) return false;
			foreach (var x in SnContent.KuniParts) if (rd.Body.Extra(x)) return true;
			return false;
		}

		/// <summary>
		/// Rigs with separate head and arm extras show faces and the named arm pose independently.
		/// Other rigs toggle a single "kunitsukami" extra whenever faces or arms are requested.
		/// </summary>
		void Kuni(bool faces, string arms) {
			var rd = K; if (!rd || !rd.Body) return;
			if (rd.Body.Extra("kunitsukami_heads"))
				SnLook.ShowKuni(rd.Body, faces ? "kunitsukami_heads" : null, arms != null ? "kunitsukami_arms_" + arms : null);
			else SnLook.ShowKuni(rd.Body, faces || arms != null ? "kunitsukami" : null);
		}

		// the main mark on the crowd (or the target); the second on the busiest other cluster,
		// else both marks are spread sideways
		Vector3 Aim(out Vector3 second) {
			// Falls back to a point 30 m ahead of Center when there is neither a crowd nor a
			// target.
			var target = Crowd(12f, 70f, 10f, out _) ?? TargetUnit;
			Vector3 main = target ? SnAbility.G(Combat.Pos(target)) + Vector3.up : Center + Fwd * 30f;
			// The second mark goes to the living enemy more than 14 m from the main mark that has
			// the most enemies within 10 m of it.
			var like = Combat.EnemiesIn(unit, Center, 70f).Where(e => Combat.Alive(e) && (Combat.Pos(e) - main).sqrMagnitude > 14 * 14)
				.OrderByDescending(e => Combat.EnemiesIn(unit, Combat.Pos(e), 10f).Count).FirstOrDefault();
			if (like) second = SnAbility.G(Combat.Pos(like)) + Vector3.up;
			else {
				// With no such enemy, the marks are pulled apart sideways, 12 m one way and 6 m
				// the other, 18 m in all. Fwd is used when the main mark sits on Center.
				Vector3 d = main - Center; d.y = 0;
				Vector3 perp = Vector3.Cross(Vector3.up, d.sqrMagnitude > 1e-3f ? d.normalized : Fwd);
				second = SnAbility.G(main + perp * 12f) + Vector3.up;
				main = SnAbility.G(main - perp * 6f) + Vector3.up;
			}
			return main;
		}

		Transform HandFor(int i) {
			var rd = K; if (!rd || !rd.Body) return null;
			// The local offset is computed so the holder sits 1.8 m above the bone in world space.
			// It is tracked in holders so Cleanup removes it.
			var b = rd.Body.B[i == 0 ? 9 : 6];
			if (!b) return null;
			var h = SnAbility.Holder(b, b.InverseTransformPoint(b.position + Vector3.up * 1.8f), "kunitsukami_hand");
			holders.Add(h);
			return h;
		}

		void Shot(string beat, Vector3 me, Vector3 f, Vector3 side, float s, Vector3? at2 = null) {
			// The camera helper is created on first use and reused; every offset scales with the
			// avatar scale s.
			if (cam == null) cam = new SnCam(unit, look);
			Vector3 pos, at; float fov;
			switch (beat) {
				case "wide": pos = me + f * 9f * s + side * 2f * s + Vector3.up * 0.5f * s; at = me + Vector3.up * 1.2f * s; fov = 62f; break;
				case "fuse": pos = me + f * 7f * s + Vector3.up * 0.25f * s; at = me + Vector3.up * 1.4f * s; fov = 58f; break;
				case "faces": pos = me + f * 4.2f * s + side * 0.8f * s + Vector3.up * 1.4f * s; at = me + Vector3.up * 1.85f * s; fov = 52f; break;
				case "form": pos = me + f * 6f * s - side * 2f * s + Vector3.up * 0.2f * s; at = me + Vector3.up * 2.4f * s; fov = Due; break;
				case "throw": pos = me - f * 5f * s + side * 1.6f * s + Vector3.up * 2.2f * s; at = me + f * 8f * s + Vector3.up * 0.6f * s; fov = Due; break;
				default: // domes: one wide shot over the landings
					// Frames the midpoint of the marks from 34 m back, 20 m aside and Radius up,
					// or a point 30 m ahead when no midpoint is given.
					var m = at2 ?? me + f * 30f; var d = m - me; d.y = 0;
					var fw = d.sqrMagnitude > 1e-3f ? d.normalized : f; var sd = Vector3.Cross(Vector3.up, fw);
					pos = m - fw * 34f + sd * 20f + Vector3.up * Radius; at = m; fov = 64f; break;
			}
			cam.Shot(pos, at, fov, true, 14f, at);
			if (beat == "fuse" || beat == "throw") cam.Shake(0.35f, 0.6f);
		}

		/// <summary>
		/// Runs from every exit path (normal end, abandonment, disable, cut), so it only poofs,
		/// fades or destroys what the lists still hold, then empties them. Holders go after 2 s,
		/// and balls still held here are destroyed at once.
		/// </summary>
		void Cleanup() {
			foreach (var pu in puppets) if (pu) pu.Poof();
			puppets.Clear();
			foreach (var cp in copies) if (cp) cp.Poof();
			copies.Clear();
			foreach (var g in giants) if (g) { SnFx.AvatarFade(g.Body, 0.6f); g.Fade(0.6f); }
			giants.Clear();
			foreach (var h in holders) if (h) Destroy(h.gameObject, 2f);
			holders.Clear();
			foreach (var ba in balls) if (ba) Destroy(ba.gameObject);
			balls.Clear();
			var rd = K;
			if (rd && rd.Body) SnLook.ShowKuni(rd.Body); // off for everything that follows
			if (cam != null) cam.Release();
		}

		protected override void OnDisable() { Cleanup(); base.OnDisable(); }
		/// <summary>
		/// Clears running so Update does not treat the cut run as still active.
		/// </summary>
		protected override void AfterCut() { base.AfterCut(); running = false; Cleanup(); }
	}
}
