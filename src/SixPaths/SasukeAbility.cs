/*
 * Shared base for Sasuke abilities that supplies staging helpers. It picks targets by crowd, arc
 * or line, times summon and rider clips against scene beats, schedules sounds, swaps the sword,
 * and frames the camera. Phase and Su read from the SsLook when there is one, and otherwise fall
 * back to the Plain path. Keyed and cam are per-ability state: Update clears Keyed once another
 * ability runs. Shot takes the camera on its first successful call, and LetCameraGo, also run from
 * OnDisable, hands it back.
 */
using System;
using System.Collections;
using System.Linq;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using UnityEngine;
using NR.Selbezo;

namespace NR.SixPaths
{
	public abstract class SasukeAbility : SelbezoAbility
	{
		protected static readonly Color Lightning = new Color(0.62f, 0.8f, 1f);

		/// <summary>
		/// Backs Cinematic; Update drops it as soon as this ability is no longer the one running
		/// for the unit.
		/// </summary>
		protected bool Keyed;

        private bool cam;
        private NR.Hero.ShotClear shots;

        protected SsLook SL { get { return look as SsLook; } }

        /// <summary>
        /// With an SsLook the look's phase wins; without one, Plain abilities use PlainPhase and
        /// all others report 1.
        /// </summary>
        protected int Phase
        {
            get
            {
                if (SL) return SL.Phase;
                return Plain ? PlainPhase : 1;
            }
        }

        protected NR.Hero.BigAvatar Su
        {
            get
            {
                if (SL) return SL.Susanoo;
                return Plain ? PL.Summoned("susanoo") : null;
            }
        }

        protected virtual int PlainPhase { get { return 1; } }

        protected override bool Owns(NR.Hero.HeroLook l) { return l is SsLook; }

        protected override NR.Hero.HeroModel.Pack PlainPack { get { return SsContent.P1; } }

        /// <summary>
        /// The 0.6 s wait happens only when SsPlain.Susanoo succeeds and the stage had not already
        /// been reached, so a repeat call for a stage the summon already holds returns at once.
        /// </summary>
        protected IEnumerator PlainSusanoo(int stage)
		{
            if (!Plain) yield break;
            bool had = SsPlain.StageOf(PL) >= stage;
            if (SsPlain.Susanoo(PL, stage, 0.6f, true) && !had) yield return Wait(0.6f);
		}

        protected void PlainSword()
        {
            if (Plain && A && A.HasProp("sword")) A.ShowProp("sword", true);
        }

		protected virtual int MinPhase { get { return 1; } }

        /// <summary>First clip that exists in the game.</summary>
        protected static string C(params string[] names)
        {
            foreach (string n in names) if (AnimClip.Has(n)) return n;
            return names[names.Length - 1];
        }

        protected Transform HandR { get { return A == null ? null : A.B[9]; } }
        protected Transform HandL { get { return A == null ? null : A.B[6]; } }

        public override bool Cinematic { get { return Keyed; } }

        protected override void Update()
		{
			base.Update();
            // Clears Keyed first, so Cinematic turns false on the frame another ability takes
            // over.
            if (Keyed && Abilities.NRAbility.Running(unit) != (Abilities.NRAbility)this) Keyed = false;
            // Keeps the plain summon alive for another 5 s every frame this ability is running.
            if (Plain && Su && Abilities.NRAbility.Running(unit) == (Abilities.NRAbility)this) SsPlain.Keep(PL, Su, 5f);
            // While the phase is below MinPhase the cooldown is held at 0.5 s or more, so the
            // ability never comes ready.
            if (MinPhase > 1 && Phase < MinPhase && cooldownLeft < 0.5f) cooldownLeft = 0.5f;
		}

        protected void Draw(bool on)
        {
            // Only calls ShowSword when the state actually changes.
            if (SL && SL.SwordDrawn != on) SL.ShowSword(on);
        }

        protected Vector3 SwordTip
        {
            get
            {
                if (!A) return Center;
                Transform g = A.PropTransform("sword");
                // A visible sword prop gives its muzzle; otherwise the tip is extrapolated 0.95
                // scaled units past the wrist along the elbow-to-wrist line, and without those
                // bones it sits 1.2 scaled units ahead of the chest.
                if (g && g.gameObject.activeInHierarchy) return A.Muzzle("sword");
                Transform wr = A.B[9], el = A.B[8];
                if (wr == null || el == null) return A.ChestPos + Fwd * 1.2f * A.Scale;
                return wr.position + (wr.position - el.position).normalized * 0.95f * A.Scale;
            }
        }

        protected Transform ChidoriHand(string clip)
        {
            AnimClip c = AnimClip.Get(clip);
            // The first "hand" event with a chidori, claw or spread pose decides the side; "L"
            // picks the left hand, anything else or no match picks the right.
            if (c != null) foreach (AnimClip.Event e in c.Events)
            {
                if (e.name != "hand") continue;
                if (e.pose != "chidori" && e.pose != "claw" && e.pose != "spread") continue;
                return e.side == "L" ? HandL : HandR;
            }
            return HandR;
        }

        protected Unit Crowd(float min, float max, float radius, out int count)
        {
            // Every living enemy within max that is at least min from Center is a candidate, and
            // its score is how many enemies, itself included, lie within radius of it; ties keep
            // the earlier one, and with no candidate the result is null and count is 0.
            Unit best = null; count = 0;
            Vector3 c = Center;
            System.Collections.Generic.List<Unit> all = Combat.EnemiesIn(unit, c, max).Where(e => Combat.Alive(e)).ToList();
            foreach (Unit p in all)
            {
                Vector3 at = Combat.Pos(p);
                if (Vector3.Distance(at, c) < min) continue;
                int n = 0;
                foreach (Unit e in all) if ((Combat.Pos(e) - at).sqrMagnitude < radius * radius) n++;
                if (n > count) { count = n; best = p; }
            }
            return best;
        }

        protected Vector3 ClipPoint(string clip, string ev, Vector3 fallbackLocal)
        {
            AnimClip c = AnimClip.Get(clip);
            if (c != null) foreach (AnimClip.Event e in c.Events)
            {
                if (e.name != ev || !e.hasAt) continue;
                // The event's at is taken as local to A's transform, as is the fallback.
                return A.transform.TransformPoint(e.at);
            }
            return A.transform.TransformPoint(fallbackLocal);
        }

		protected System.Collections.Generic.List<Unit> InArc(Vector3 c, Vector3 fwd, float reach, float halfAngle)
		{
			fwd.y = 0f;
			return Combat.EnemiesIn(unit, c, reach).Where(e =>
			{
				if (!Combat.Alive(e)) return false;
				Vector3 to = Combat.Pos(e) - c; to.y = 0f;
				// Enemies within 1.5 m horizontally count regardless of angle, so one standing at
				// the caster's feet is not missed; results are ordered nearest first by full 3D
				// distance.
				if (to.magnitude < 1.5f) return true;
				return Vector3.Angle(fwd, to) <= halfAngle;
			}).OrderBy(e => (Combat.Pos(e) - c).sqrMagnitude).ToList();
		}

		protected System.Collections.Generic.List<Unit> OnLine(Vector3 from, Vector3 dir, float length, float width)
		{
			dir.y = 0f; dir.Normalize();
			var got = new System.Collections.Generic.List<Unit>();
			// The query sphere is centred on the segment midpoint with radius half the length plus
			// width plus 1, which covers the whole strip.
			foreach (Unit e in Combat.EnemiesIn(unit, from + dir * length * 0.5f, length * 0.5f + width + 1f))
			{
				if (!Combat.Alive(e)) continue;
				Vector3 rel = Combat.Pos(e) - from; rel.y = 0f;
				float along = Vector3.Dot(rel, dir);
				// Accepts from 0.3 behind the start to 0.4 past the end; the sideways limit grows
				// by a quarter of the target's scale, so larger units are caught further off the
				// line.
				if (along < -0.3f || along > length + 0.4f) continue;
				if ((rel - dir * along).magnitude >= width + 0.25f * NR.Abilities.Slashes.ScaleOf(e)) continue;
				got.Add(e);
			}
			return got.OrderBy(e => Vector3.Dot(Combat.Pos(e) - from, dir)).ToList();
		}

		protected IEnumerator HoldAt(Unit v, string clip, Vector3 local, Func<Vector3> at, Func<Vector3> face, Func<bool> on, float max = 6f)
		{
			if (!Combat.Alive(v)) yield break;
			// If the victim animation starts, the victim is anchored to at() and turned to face()
			// each frame; otherwise its rig is pulled with velocity eight times the offset, e.g.
			// 0.5 m away gives 4 m/s.
			bool anim = VictimAnim.Play(v, clip, at(), 1f);
			float t0 = Now;
			// Ends when on() turns false, the victim dies or max seconds pass, and then stops the
			// victim animation if one was started.
			while (on() && Combat.Alive(v) && Now - t0 < max)
			{
				if (anim) VictimAnim.Anchor(v, local, at(), face());
				else if (v.data && v.data.mainRig) Combat.SetVelocity(v, (at() - v.data.mainRig.position) * 8f);
				yield return null;
			}
			if (anim && v) VictimAnim.Stop(v);
		}

		protected void SoundIn(float delay, Func<Vector3> at, string fam, string fallback = null, float vol = 1f)
        {
            if (!isActiveAndEnabled) return;
            StartCoroutine(SoundCo(delay, at, fam, fallback, vol));
        }

        private static IEnumerator SoundCo(float delay, Func<Vector3> at, string fam, string fallback, float vol)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            Vector3 p = at();
            if (HeroSfx.Has(fam))
            {
                AudioSource s = HeroSfx.Exact(p, vol, fam);
                // A negative delay plays at once but starts that far into the clip, e.g. -0.2
                // starts 0.2 s in; the skip is dropped when it would land within 0.05 s of the
                // clip's end.
                if (delay < 0f && s && s.clip && -delay < s.clip.length - 0.05f) s.time = -delay;
            }
            else if (fallback != null) HeroSfx.Pick(p, vol, fallback);
        }

		protected IEnumerator Sheathe()
		{
			if (SL == null || !SL.SwordDrawn || Su || !A) yield break;
            if (NR.Hero.MoveAbility.Has("ss_sheathe"))
			{
                // The event time is divided by the 1.6 playback speed, and the sound is queued
                // 0.32 s before it; if the event is earlier than that the delay goes negative and
                // SoundCo starts the sound part-way in.
                float at = SsScene.At("ss_sheathe", "sheathe", 0.63f) / 1.6f;
                SoundIn(at - 0.32f, () => A ? A.ChestPos : Center, "ss_sword_sheathe", null, 0.9f);
				yield return Play("ss_sheathe", null, null, 1.6f, 0f, null, 0.4f, 0.06f);
			}
			// Runs even when the sheathe clip is missing, so the sword is always hidden at the
			// end.
			if (SL) SL.ShowSword(false);
		}

		protected IEnumerator Unsheathe()
		{
			if (SL == null || SL.SwordDrawn || Su || !A) yield break;
            if (NR.Hero.MoveAbility.Has("ss_draw"))
			{
                float at = SsScene.At("ss_draw", "draw", 0.33f) / 1.4f;
                SoundIn(at - 0.33f, () => A ? A.ChestPos : Center, "ss_sword_draw", null, 0.9f);
				yield return Play("ss_draw", null, null, 1.4f, 0f, null, 0.4f, 0.06f);
			}
			if (SL) SL.ShowSword(true);
		}

		protected void EyeFlash()
		{
            if (A) HeroSfx.Exact(A.HeadPos, 0.9f, HeroSfx.Has("ss_eye_flash") ? "ss_eye_flash" : "md_third_eye");
		}

		protected void Gaze(bool rinnegan)
		{
			// Prefers the rider's bone when a summon with a rider exists.
			Transform t = Su && Su.Rider ? Su.Rider.B[3] : (A ? A.B[3] : null);
            if (t) SsFx.Gaze(t, rinnegan);
		}

		protected void RiderPlay(string clip)
		{
			if (Su) Su.RiderAct(clip, 0.1f);
		}

        /// <summary>Back to the idle rider once an act is over.</summary>
		protected void RiderRest()
		{
			if (Su) Su.RiderAct(SsLook.RiderClip, 0.25f);
		}

		protected IEnumerator RiderAt(float after, string clip)
		{
			if (after > 0f) yield return Wait(after);
			RiderPlay(clip);
		}

		protected static float ClipTime(System.Collections.Generic.IList<Vector2> marks, float s)
		{
			// Maps a scene time s to a clip time through (scene, clip) pairs sorted by scene time,
			// linear between pairs and slope 1 outside them; with marks (0,0),(1,0.5),(2,2), s=1.5
			// gives 1.25 and s=3 gives 3.
			if (marks == null || marks.Count == 0) return s;
			if (s <= marks[0].x) return marks[0].y + s - marks[0].x;
			for (int i = 1; i < marks.Count; i++)
			{
				Vector2 a = marks[i - 1], b = marks[i];
				// Pairs with nearly equal scene times jump straight to the later clip time instead
				// of dividing by almost zero.
				if (s <= b.x) return b.x - a.x > 1e-4f ? Mathf.Lerp(a.y, b.y, (s - a.x) / (b.x - a.x)) : b.y;
			}
			Vector2 last = marks[marks.Count - 1];
			return last.y + s - last.x;
		}

        /// <summary>Effect clock -> scene beat, the inverse of ClipTime.</summary>
        protected static float SceneTime(System.Collections.Generic.IList<Vector2> marks, float c)
        {
            if (marks == null || marks.Count == 0) return c;
            if (c <= marks[0].y) return marks[0].x + c - marks[0].y;
            for (int i = 1; i < marks.Count; i++)
            {
                Vector2 a = marks[i - 1], b = marks[i];
                if (c <= b.y) return b.y - a.y > 1e-4f ? Mathf.Lerp(a.x, b.x, (c - a.y) / (b.y - a.y)) : b.x;
            }
            Vector2 last = marks[marks.Count - 1];
            return last.x + c - last.y;
        }

		/// <summary>Keeps the clip's animation time pinned to a real-time schedule.</summary>
		protected static void PaceTo(ClipPlayer p, AnimClip c, System.Collections.Generic.IList<Vector2> marks, float s, float dt)
		{
			if (p == null || c == null || p.Current != c) return;
			// Speed is set so the clip reaches the scheduled time after this frame: target 1.25,
			// elapsed 1.2 and dt 0.02 give 2.5, clamped to 0..40, and a zero dt falls back to 1.
			p.Speed = dt > 0.00001f ? Mathf.Clamp((ClipTime(marks, s) - p.Elapsed) / dt, 0f, 40f) : 1f;
		}

		protected IEnumerator RiderPaced(string clip, System.Collections.Generic.IList<Vector2> marks, float after = 0f)
		{
			if (after > 0f) yield return Wait(after);
			AnimClip c = AnimClip.Get(clip);
			if (!Su || c == null) yield break;
			RiderPlay(clip);
			// Pacing lasts until 0.1 s after the last mark, or stops early if the rider's clip
			// changes; speed returns to 1 only when the clip is still this one.
			float t0 = Now, last = marks != null && marks.Count > 0 ? marks[marks.Count - 1].x : 0f;
			while (Su && Su.Rider && Su.Rider.Player.Current == c && Now - t0 <= last + 0.1f)
			{
				PaceTo(Su.Rider.Player, c, marks, Now - t0, Dt);
				yield return null;
			}
			if (Su && Su.Rider && Su.Rider.Player.Current == c) Su.Rider.Player.Speed = 1f;
		}

		/// <summary>Play a clip on the summon and pass its events on; needed events the clip lacks
		/// fire at their staged time, and any still pending fire once it ends.</summary>
		protected IEnumerator SuPlay(string clip, float speed, Action<string> onEvent, params (string name, float at)[] needed)
		{
			BigAvatar su = Su;
			AnimClip c = AnimClip.Get(clip);
			// Only needed events the clip does not carry are kept, ordered by staged time; each
			// fires at its time divided by speed, so ("hit", 0.8) at speed 2 fires after 0.4 s.
			var due = needed.Where(n => c == null || !c.Events.Any(e => e.name == n.name)).OrderBy(n => n.at).ToList();
			if (!su || c == null)
			{
				// Without a summon or clip, the staged events are played out on their own clock,
				// ending 0.3 s after the last one, or after 0.5 s if none are due.
				float t0 = Now, at = due.Count > 0 ? due[due.Count - 1].at / speed + 0.3f : 0.5f;
				int d = 0;
				while (Now - t0 < at)
				{
					while (d < due.Count && due[d].at / speed <= Now - t0) { string next = due[d++].name; onEvent?.Invoke(next); }
					yield return null;
				}
				while (d < due.Count) { string next = due[d++].name; onEvent?.Invoke(next); }
				yield break;
			}
			// Forwards only this clip's events and drops the foot, hand and stomp ones.
			void Ev(AnimClip cc, AnimClip.Event e) { if (cc == c && e.name != "foot" && e.name != "hand" && e.name != "stomp") onEvent?.Invoke(e.name); }
			su.OnEvent += Ev;
			bool done = false;
			su.Act(clip, speed, () => done = true, 0.12f);
			// The wait is bounded by the clip's length over speed, with speed floored at 0.05,
			// plus 0.5 s, in case the completion callback never runs; leftover staged events fire
			// afterwards, and the handler is then removed.
			float t = Now, last = c.Length / Mathf.Max(0.05f, speed);
			int i = 0;
			while (!done && su && Now - t < last + 0.5f)
			{
				while (i < due.Count && due[i].at / speed <= Now - t) { string next = due[i++].name; onEvent?.Invoke(next); }
				yield return null;
			}
			while (i < due.Count) { string next = due[i++].name; onEvent?.Invoke(next); }
			if (su) su.OnEvent -= Ev;
		}

		protected IEnumerator SuTurn(Vector3 p, float max = 0.6f)
		{
			Face(p);
			BigAvatar su = Su;
			if (su == null) yield break;
			// Raises turn speed to at least 300 until the summon is within 10 degrees of the
			// look's yaw or max passes, then restores the old value.
			float keep = su.TurnSpeed; su.TurnSpeed = Mathf.Max(keep, 300f);
			float t0 = Now;
			while (su && Now - t0 < max && Mathf.Abs(Mathf.DeltaAngle(su.Yaw, look.AvatarYaw)) > 10f) yield return null;
			if (su) su.TurnSpeed = keep;
		}

		/// <summary>
		/// A summon of scale 3.2 gives 1, and no summon gives 1.
		/// </summary>
		protected float SuK { get { return Su == null ? 1f : Su.Scale / 3.2f; } }

        /// <summary>A short surge atop the base flame: ignites hard, then eases back to the idle
        /// fire rather than snapping off.</summary>
        protected IEnumerator Flare(BigAvatar b, float peak, float seconds)
        {
            SsSusanooSkin skin = b && b.Body ? b.Body.GetComponentInChildren<SsSusanooSkin>() : null;
            if (skin == null) yield break;
            float t0 = Now;
            while (skin && Now - t0 < seconds)
            {
                float u = (Now - t0) / seconds;
                // Eases from peak back to 1 along u squared, so peak 3 over 1 s is still 2.5 at
                // half time; finishes exactly at 1.
                skin.FlameStrength = Mathf.Lerp(peak, 1f, u * u);
                yield return null;
            }
            if (skin) skin.FlameStrength = 1f;
        }

		/// <summary>Set by Shot once a camera sequence is running.</summary>
		protected bool HasCamera { get { return cam; } }

		/// <summary>Frame a camera shot, taking the camera first if it is free.</summary>
		protected void Shot(Vector3 pos, Vector3 at, float fov, bool cut, float near = 45f, float hold = 7f, float lerp = 6f)
        {
            if (Plain) return;
			// The gate is only checked before the camera is held: cinematics on, camera within
			// near of the target, no other director active, and Take succeeding; later shots skip
			// it.
			if (!cam)
			{
				if (!NRPlugin.Cinematic || !CameraNear(at, near) || CamDirector.Active || !CamDirector.Take(hold)) return;
				cam = true;
			}
            if (shots == null) shots = new ShotClear(unit, look);
            // Each shot re-clears the view between the camera position and the target, created
            // lazily on the first shot.
            shots.Clear(pos, at, A ? A.ChestPos : at);
            CamDirector.Shot(pos, at, fov, cut, lerp, 0f);
        }

        protected void LetCameraGo()
        {
            if (shots != null) shots.Restore();
            // Restores anything the shots cleared, and releases the director only if this ability
            // holds it.
            if (cam) { cam = false; CamDirector.Release(); }
        }

        /// <summary>
        /// Frees the camera so a disabled ability cannot keep holding it.
        /// </summary>
        protected override void OnDisable() { LetCameraGo(); base.OnDisable(); }
    }
}
