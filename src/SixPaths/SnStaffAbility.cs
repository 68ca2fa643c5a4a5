/*
 * Runs a staff attack string followed by a staff throw. Update checks range each frame, takes the
 * lock, sets the cooldown and starts Do. Do forms the staffs if needed and plays one random
 * three-clip string, resolving blows through Hit, and through Sweep on a spin's second hit. It
 * then picks a throw victim and runs ThrowStaff, whose throw event calls Launch. Launch hands the
 * staff mesh to SnThrownStaff.Fly, whose arrival callback Pin damages, paralyzes and holds the
 * victim.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using NR;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Random = UnityEngine.Random;

namespace NR.SixPaths
{
	// The sage forms his staffs and works a short string (three attacks
	// drawn from swings, the thrust, a spin and the smash). The staff then
	// leaves his hand, flung straight at a victim: heavy damage, paralyzed
	// for PinSeconds and held in place, with a crater at the pin. The thrown
	// staff shatters afterwards.
	// Triggers in close range, or now and then on sight at mid range.
	public class SnStaffAbility : SnAbility
	{
		protected override float InitialCooldown {
			get {
				return Random.Range(0.8f, 2f);
			}
		}

		/// <summary>
		/// Used for the paralysis, for the hold in Pin, and as how long the flown staff stays
		/// planted before it shatters.
		/// </summary>
		private const float PinSeconds = 2.6f;

		/// <summary>
		/// Do picks one row with equal odds. The last clip of each row is the finisher: 460 damage
		/// instead of 220, and a hard throw.
		/// </summary>
		private static readonly string[][] strings = new string[][]
		{
			new string[] { "sn_staff_swing_r", "sn_staff_swing_l", "sn_staff_thrust" },
			new string[] { "sn_staff_thrust", "sn_staff_spin", "sn_staff_smash" },
			new string[] { "sn_staff_swing_l", "sn_staff_swing_r", "sn_staff_spin" },
			new string[] { "sn_staff_swing_r", "sn_staff_thrust", "sn_staff_smash" }
		};

		/// <summary>
		/// Fallback clip names, used by C when the sn_ clip is not available.
		/// </summary>
		private static readonly Dictionary<string, string> stand = new Dictionary<string, string>
		{
			{ "sn_staff_swing_r", "md_staff_swing_r" },
			{ "sn_staff_swing_l", "md_staff_swing_l" },
			{ "sn_staff_thrust", "md_staff_thrust" },
			{ "sn_staff_spin", "md_staff_spin" },
			{ "sn_staff_smash", "md_staff_smash" }
		};

		/// <summary>
		/// For example, a missing "sn_staff_spin" resolves to "md_staff_spin". A name with no entry
		/// is returned unchanged.
		/// </summary>
		private static string C(string n)
		{
			return AnimClip.Has(n)
				? n
				: stand.TryGetValue(n, out string s)
				? s
				: n;
		}

		protected override void Update()
		{
			base.Update();
			if (!Usable || !Ready || IsClone)
				return;
			Unit target = TargetUnit;
			if (!Combat.Alive(target))
				return;
			float d = Vector3.Distance(Combat.Pos(target), Center);
			// close range always; at mid range now and then, on sight
			bool close = d <= 4.2f;
			// The roll gives about a 0.35 per-second chance while the target is 9 to 24 away and
			// in sight. Between 4.2 and 9, only Forced starts the attack.
			bool patrol = !close && d > 9f && d < 24f && Random.value < Time.deltaTime * 0.35f
				&& HeroAbility.Sight(A.ChestPos, target);
			if (!close && !patrol && !Forced)
				return;
			// Forced is cleared only after the lock succeeds, so a refused lock keeps the request
			// for a later frame.
			if (!TryLock())
				return;
			Forced = false;
			cooldownLeft = Random.Range(3f, 4.6f);
			// A patrol trigger (always beyond 9) goes straight to the throw. A forced trigger
			// between 4.2 and 6 still runs the string.
			StartCoroutine(Do(target, !close && d > 6f));
		}

		private IEnumerator Do(Unit t, bool throwOnly)
		{
			Begin();
			look.Emote("determined", 3f);
			if ((SL || Plain) && !StaffsOut)
			{
				// The flag keeps Formed to one call, whether it comes from the clip's "form" event
				// or from the fallback after the clip.
				bool formed = false;
				if (AnimClip.Has("sn_staff_form"))
					yield return Play("sn_staff_form", t, e => { if (e == "form" && !formed) { formed = true; Formed(); } },
						1.1f, 0f, new[] { "form" }, 0.3f, 0.06f);
				if (!formed)
					Formed();
			}
			if (!throwOnly)
			{
				string[] s = strings[Random.Range(0, strings.Length)];
				for (int k = 0; k < s.Length && Combat.Alive(t) && A; k++)
				{
					string clip = C(s[k]);
					bool last = k == s.Length - 1;
					float rch = Standoff(clip); // stance reach per attack
					// With reach 2 and scale 1, the sage dashes when the target is beyond 2.4 and
					// gives up the string when it is still beyond 3.2 after the dash.
					if (Combat.Flat(Combat.Pos(t) - A.transform.position) > rch + 0.4f)
						yield return DashTo(t, rch, 9f, look.RunClip, 0.8f);
					if (!A || !Combat.Alive(t) || Combat.Flat(Combat.Pos(t) - A.transform.position) > rch + 1.2f * A.Scale)
						break;
					// the whistle lands on the swing; the spin's second
					// whistle rides its middle cut
					StartCoroutine(SwingSound(clip, 1.1f));
					// Only spin clips get a handler. It counts that clip's "hit" events and sweeps
					// on the second one, while the first spin hit goes through Hit. It is unhooked
					// afterwards so later clips do not trigger it.
					AnimClip cc = clip.Contains("spin") ? AnimClip.Get(clip) : null;
					int hits = 0;
					Action<AnimClip, AnimClip.Event> on = (c, ev) =>
					{
						if (c == cc && ev.name == "hit" && ++hits == 2)
							Sweep();
					};
					if (cc != null)
						Hook(on);
					yield return Strike(clip, t, u => Hit(u, last, clip), 1.1f,
						last ? "" : null);
					if (cc != null)
						Unhook(on);
				}
			}
			// fling the staff at the target or a distant enemy in sight
			Unit v = throwOnly && Combat.Alive(t) ? t : null;
			if (!v && A && Random.value < 0.6f)
				v = Combat.EnemiesIn(unit, Center, 24f)
					.Where(e => Combat.Alive(e) && Vector3.Distance(Combat.Pos(e), Center) > 8f
						&& HeroAbility.Sight(A.ChestPos, e))
					.OrderBy(e => Vector3.Distance(Combat.Pos(e), Center))
					.FirstOrDefault();
			if (v && A)
				yield return ThrowStaff(v);
			// Runs whether or not anything was thrown.
			ShowStaffs(false, false);
			Finish();
		}

		private void Formed()
		{
			if ((!SL && !Plain) || !A)
				return;
			ShowStaffs(true, true);
			HeroSfx.Pick(A.ChestPos, 0.8f, new[] { "sn_staff_form", "md_staff_form" });
		}

		private IEnumerator SwingSound(string clip, float speed)
		{
			// The smash keys on "impact" and other clips on "hit", with 0.3 as the default. The
			// time is divided by speed, and the whistle starts 0.12 s earlier (0.14 s for the left
			// swing). For example, a hit at 0.45 s at speed 1.1 gives 0.409, so the wait is 0.289.
			float at = MoveAbility.EventTime(clip, clip.Contains("smash") ? "impact" : "hit", 0.3f) / speed;
			bool back = clip.Contains("swing_l");
			yield return Wait(Mathf.Max(0f, at - (back ? 0.14f : 0.12f)));
			if (A)
				Variant(A.ChestPos, 1f, "sn_staff_swing", back ? 1 : 0, new[] { "md_staff_swing" });
			AnimClip spun = clip.Contains("spin") ? AnimClip.Get(clip) : null;
			if (spun == null)
				yield break;
			// The second whistle waits for the speed-scaled gap between the spin's first two hit
			// events.
			List<float> hits = spun.Events.Where(e => e.name == "hit").Select(e => e.t).ToList();
			if (hits.Count < 2)
				yield break;
			yield return Wait(Mathf.Max(0f, (hits[1] - hits[0]) / speed));
			if (A)
				Variant(A.ChestPos, 0.9f, "sn_staff_swing", 1, new[] { "md_staff_swing" });
		}

		private void Sweep()
		{
			if (!A)
				return;
			// Every unit in range is hurt and thrown, but only the first one gets the impact
			// effect and sound.
			bool first = true;
			foreach (Unit u in Near(A.transform.position, 3.2f * A.Scale))
			{
				Vector3 dir = FlatTo(Combat.Pos(u));
				Hurt(u, 240f, dir, Combat.Chest(u), -1, false);
				Throw(u, dir, 14f, 7f, 9f);
				if (first)
				{
					first = false;
					SnFx.Impact(Combat.Chest(u), dir, 0.7f);
					Variant(Combat.Chest(u), 0.85f, "sn_staff_hit", 0, new[] { "md_staff_hit" });
				}
			}
		}

		private void Hit(Unit v, bool last, string clip)
		{
			if (!Combat.Alive(v) || !A)
				return;
			Vector3 chest = Combat.Chest(v);
			Vector3 dir = FlatTo(Combat.Pos(v));
			if (clip.Contains("spin"))
			{
				foreach (Unit u in Near(A.transform.position, 3.2f * A.Scale))
				{
					// The struck unit is skipped here because it takes its own blow below.
					if (u == v)
						continue;
					Vector3 d = FlatTo(Combat.Pos(u));
					Hurt(u, 240f, d, Combat.Chest(u), -1, false);
					Throw(u, d, 14f, 7f, 9f);
				}
			}
			Hurt(v, last ? 460f : 220f, dir, chest, -1, last);
			SnFx.Impact(chest, dir, last ? 1.3f : 0.7f);
			Variant(chest, last ? 1f : 0.85f, "sn_staff_hit",
				clip.Contains("thrust") || clip.Contains("smash") ? 1 : 0, new[] { "md_staff_hit" });
			if (clip.Contains("smash"))
			{
				// The crater and blast sit at the clip's impact point, or 1.4 forward if the clip
				// has none.
				Vector3 at = G(ClipPoint(clip, "impact", new Vector3(0f, 0f, 1.4f)));
				Crater(at, 2.4f, 1.3f, CraterKind.Fragments, default(Vector3));
				HeroSfx.Pick(at, 1f, new[] { "sn_staff_slam", "md_staff_slam" });
				NrCombat.Blast(unit, at, 4.5f, 24f, 10f, 300f, null, 0f);
			}
			// The finisher returns early, so it skips the light knock and the shake.
			if (last)
			{
				Throw(v, dir, 24f, 9f, 10f);
				Weight(chest, 0.05f, 3f, false, false);
				return;
			}
			Combat.Knock(v, dir * 3f, 1f);
			ScreenFx.Shake(chest, 0.8f);
		}

		private IEnumerator ThrowStaff(Unit v)
		{
			Face(Combat.Pos(v));
			look.Emote("shout", 1f);
			bool thrown = false;
			// The first "throw" or "fire" event launches once. "unform" hides the staff.
			yield return Play(Clip(new[] { "sn_staff_throw", "md_receivers", "nr_throw_kunai" }), v, e =>
			{
				if ((e == "throw" || e == "fire") && !thrown)
				{
					thrown = true;
					Launch(v);
					return;
				}
				if (e == "unform" && (SL || Plain))
				{
					SetStaff(false, false, false);
					if (A)
						HeroSfx.Pick(A.ChestPos, 0.6f, new[] { "md_orb_form" });
				}
			}, 1f, 0f, new[] { "throw" }, 0.35f, 0.06f);
			// A clip without a throw event still launches when it ends.
			if (!thrown)
				Launch(v);
		}

		private void Launch(Unit v)
		{
			if (!A || (!SL && !Plain) || !Combat.Alive(v))
				return;
			Transform staff = StaffR;
			// The start point falls back from the staff, to the palm, to the chest.
			Vector3 from = staff ? staff.position : Palm ? Palm.position : A.ChestPos;
			MeshFilter mf = staff ? staff.GetComponent<MeshFilter>() : null;
			MeshRenderer mr = staff ? staff.GetComponent<MeshRenderer>() : null;
			HeroSfx.Pick(from, 0.9f, new[] { "sn_staff_throw", "md_receiver_throw" });
			SetStaff(true, false, false);
			Unit self = unit;
			SnThrownStaff.Fly(mf ? mf.sharedMesh : null, mr ? mr.sharedMaterial : null, from, v, 40f, PinSeconds,
				p => Pin(self, v, p));
		}

		private void Pin(Unit self, Unit v, Vector3 p)
		{
			HeroSfx.Pick(p, 1f, new[] { "sn_staff_pin", "md_receiver_hit" });
			// The sound and crater happen even if the victim has died during the flight.
			Crater(G(p), 1.3f, 0.8f, CraterKind.Classic, default(Vector3));
			if (!Combat.Alive(v))
				return;
			// The direction is flattened and measured from the sage, or from the pin point if A is
			// gone.
			Vector3 dir = Combat.Pos(v) - (A ? A.transform.position : p);
			dir.y = 0f;
			// A true result from Hurt ends here, with no paralysis or hold.
			if (Hurt(v, 420f, dir, Combat.Chest(v), 0, false))
				return;
			NRParalyzed.Apply(v, PinSeconds, false);
			// The callback can arrive up to 2.5 s after launch, so the hold only starts if this
			// component still exists and is enabled.
			if (this && isActiveAndEnabled)
				StartCoroutine(HoldVictim(v, "v_pinned", G(Combat.Pos(v)), PinSeconds));
		}
	}
}
