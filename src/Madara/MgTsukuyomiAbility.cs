using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.Madara {
    /// <summary>The Infinite Tsukuyomi (phase two, under 30% health or once god mode has lasted
    /// <see cref="GodSeconds"/>). With the camera on him, he rises and opens the third eye. Then comes the
    /// red moon, or only the roots if the full version is switched off. Every living enemy is held
    /// in its light and then wrapped in a cocoon for <see cref="CocoonSeconds"/>.</summary>
    public class MgTsukuyomiAbility : GodAbility {
        // How long the cocoons hold, and the share passed on to the cocoon.
        public const float CocoonSeconds = 12f;
        /// <summary>
        /// A fraction in the 0 to 1 range, handed on to each cocoon.
        /// </summary>
        public const float CocoonShare = 0.40f;
        public const float GodSeconds = 40f; // seconds of god mode after which he casts it

        // Beats used when the clip carries none.
        private static readonly (string name, float t)[] fallback = { ("eye", 2.0f), ("cast", 3.5f), ("light", 4f), ("roots", 5f), ("end", 6.8f) };

        private bool done;
        private bool running;
        private bool cam;
        /// <summary>
        /// Set on the first battle Update, not when it casts. The phase-three six-second wait and
        /// the plain one-minute wait count from here.
        /// </summary>
        private float since = -1f;            // time the ability first ran in battle
        private Vector3? moonAt;              // where the moon sits (the moon shot looks at it)
        private ShotClear shots;

        public override bool Cinematic => true;
        protected override bool DodgeableStrikes => false;

        protected override void Update() {
            base.Update();
            if (Plain) { PlainUpdate(); return; }
            if (unit == null || data == null || data.Dead || ML == null || A == null || IsShadow || !NRAbility.InBattle) return;
            if (since < 0f) since = Time.time;
            // Another ability took over the unit. The flag and the camera are cleared because Do
            // never finished.
            if (running && NRAbility.Running(unit) != this) { running = false; LetCameraGo(); }
            if (done || running || Phase < 2 || data.maxHealth <= 0f) return;
            // From phase three it goes six seconds in. In phase two it needs under 30% health,
            // or god mode running longer than GodSeconds. Forced casts it at once.
            if (!(Phase >= 3 ? Time.time - since > 6f : data.health / data.maxHealth < 0.30f || (ML.GodSince > 0f && Time.time - ML.GodSince > GodSeconds)) && !Forced) return;
            Forced = false;
            Go();
        }

        // Plain mode: under 35% health or after a minute, once ready.
        private void PlainUpdate() {
            if (unit == null || data == null || data.Dead || A == null || !NRAbility.InBattle) return;
            if (since < 0f) since = Time.time;
            if (running && NRAbility.Running(unit) != this) running = false;
            if (done || running || data.maxHealth <= 0f) return;
            // Example: 30 of 100 health (0.30) passes. So does 61 seconds since the first update.
            // Either way it still needs Ready unless forced.
            if ((!(data.health / data.maxHealth < 0.35f || Time.time - since > 60f) || !Ready) && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            running = true;
            StartCoroutine(Do());
        }

        // A last stand in phase two; true when it will play.
        public bool LastStand() {
            if (done || running || Phase != 2 || IsShadow || !NRAbility.InBattle) return false;
            if (!Go()) return false;
            // After a successful start, health is raised to at least 30% of max so he survives the
            // cast.
            data.health = Mathf.Max(data.health, data.maxHealth * 0.3f);
            return true;
        }

        // Cuts short whatever other hero ability is running, then takes the lock.
        private bool Go() {
            if (NRAbility.Running(unit) is HeroAbility busy && busy != this) busy.CutShort();
            if (look.Control) look.Control = false;
            if (!TryLock()) return false;
            running = true;
            StartCoroutine(Do());
            return true;
        }

        private IEnumerator Do() {
            Begin();
            bool full = NRPlugin.CfgTsukuyomi.Value;

            AnimClip c = AnimClip.Get("mg_tsukuyomi");
            float len = c != null ? c.Length : 7f;
            // One second past the clip, so he stays untouchable through the landing.
            MoveKit.Untouchable[unit] = Time.time + len + 1f;
            // Two seconds past the clip, giving the moon and cocoon start some room.
            Finale.Hold(len + 2f);

            List<(string name, float t)> events = new List<(string, float)>();
            if (c != null)
                foreach (AnimClip.Event e in c.Events)
                    if (e.name != "hand" && e.name != "foot" && e.name != "prop") events.Add((e.name, e.t));
            if (events.Count == 0) events.AddRange(fallback);
            events.Sort((a, b) => a.t.CompareTo(b.t));

            look.Act(c != null ? "mg_tsukuyomi" : MoveAbility.Pick("md_float", "nr_idle"), 1f, crossfade: 0.15f);
            look.Emote("disdain", 2f);

            // The rise, scaled with him: the clip's carry curve when it has one, otherwise
            // a fixed ease up, a hold, and an ease back down at the end.
            Vector3 ground = A.transform.position;
            float s = A.Scale;
            float peak = 10.6f * s;
            float rise = 1.8f, down = 1.2f;
            bool curve = c != null && c.Carry != null;
            MdFx.LiftOff(ground);
            HeroSfx.Pick(ground, 1f, "md_lift_off");

            MdTsukuyomi tsu = null;
            float t = 0f;
            int next = 0;
            Shot("rise", ground);
            while (t < len && look && A) {
                t += Dt;
                // Fallback height: an ease-out cubic up over 1.8 seconds to the peak, a hold, then
                // a quadratic ease back down over the last 1.2 seconds. With scale 1, at t = 0.9
                // the height is 10.6 × (1 - 0.125), about 9.3.
                float h = curve ? c.CarryAt(t) * s
                                : peak * (t < rise ? 1f - Mathf.Pow(1f - t / rise, 3f) : t > len - down ? Mathf.Pow(Mathf.Clamp01((len - t) / down), 2f) : 1f);
                // The avatar is placed every frame from the fixed ground point, so the rise never
                // drifts sideways.
                A.Place(ground + Vector3.up * h, look.AvatarYaw);

                while (next < events.Count && events[next].t <= t) {
                    string f = events[next].name;
                    next++;
                    if (f == "eye") {
                        if (Plain) MdPlain.God(PL, 3); else ML.OpenThirdEye();
                        MdFx.ThirdEye(A.B[3]);
                        HeroSfx.Exact(A.HeadPos, 1f, "md_third_eye");
                        // The moon is made at the eye beat so it is already up when the cast beat
                        // comes.
                        if (full) { HeroSfx.Exact(A.HeadPos, 1f, "md_tsukuyomi_moon"); tsu = MdTsukuyomi.Begin(ground, Fwd); }
                        Shot("eye", ground);
                    } else if (full || f == "roots") {
                        if (f == "cast") {
                            look.Emote("thrilled", 3f);
                            if (!tsu) tsu = MdTsukuyomi.Begin(ground, Fwd);   // safety net
                            // When there is no moon, moonAt stays null and the moon shot falls
                            // back to a fixed point high and ahead.
                            moonAt = tsu && tsu.Moon ? (Vector3?)tsu.Moon.position : null;
                            Shot("moon", ground);
                            StartCoroutine(Red(tsu, 0.35f));
                        } else if (f == "light") {
                            if (tsu) tsu.Light();
                            HeroSfx.Exact(A.HeadPos, 1f, "md_tsukuyomi_light");
                            // Every living enemy is held in the light for a moment.
                            foreach (Unit e in Combat.Enemies(unit).ToList())
                                if (Combat.Alive(e)) NRParalyzed.Apply(e, 1.4f);
                            Shot("field", ground);
                        } else if (f == "roots") {
                            Roots(tsu, ground);
                        } else if (f == "end") {
                            look.Emote("smug", 2f);
                        }
                    }
                }
                yield return null;
            }

            // Makes sure the third eye is open even if the eye beat never fired.
            if (Plain) MdPlain.God(PL, 3); else { if (!ML.ThirdEye) ML.OpenThirdEye(); }
            // Puts him back on the ground whatever height the loop ended at.
            if (A) A.Place(ground, look.AvatarYaw);

            // Runs on the plugin so the cocoon timer outlives this component if it is disabled.
            if (tsu && NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(EndLater(tsu, CocoonSeconds));

            LetCameraGo();
            done = true;
            running = false;
            Finish();
        }

        // The moon turns red a moment after the cast.
        private IEnumerator Red(MdTsukuyomi tsu, float after) {
            yield return Wait(after);
            if (tsu) tsu.TurnRed();
        }

        /// <summary>
        /// Static and run on the plugin, so it does not depend on this ability staying enabled.
        /// </summary>
        private static IEnumerator EndLater(MdTsukuyomi tsu, float after) {
            yield return new WaitForSeconds(after);
            if (tsu) tsu.End();
        }

        private void Roots(MdTsukuyomi tsu, Vector3 ground) {
            int wrapped = 0;
            foreach (Unit e in Combat.Enemies(unit).ToList()) {
                if (!Combat.Alive(e)) continue;
                if (TsukuyomiCocoon.Wrap(e, unit, tsu, CocoonSeconds, CocoonShare)) wrapped++;
            }
            // Runs on the plugin so the staggered sounds finish even after the ability ends.
            if (NRPlugin.Instance) NRPlugin.Instance.StartCoroutine(WrapSounds(ground));
            ScreenFx.Shake(ground, 10f);
        }

        // Up to three cocoons in random order, staggered, so the sounds don't stack.
        private IEnumerator WrapSounds(Vector3 ground) {
            // Uses every cocoon in the scene, not only the ones this call wrapped.
            List<Vector3> spots = Object.FindObjectsOfType<TsukuyomiCocoon>().Select(c => c.transform.position).OrderBy(p => Random.value).Take(3).ToList();
            // With no cocoons, a single wrap sound still plays at the ground point.
            if (spots.Count == 0) spots.Add(ground);
            foreach (Vector3 p in spots) { HeroSfx.Pick(p, 1f, "md_cocoon_wrap"); yield return new WaitForSeconds(0.15f); }
        }

        // The camera beats: the rise from the ground, the eye close up, the moon from below him,
        // and then wide over the field.
        private void Shot(string beat, Vector3 ground) {
            if (!A || Plain) return;
            float s = A.Scale;
            Vector3 fwd = Fwd, side = Vector3.Cross(Vector3.up, fwd);
            Vector3 head = A.HeadPos;
            if (!cam) {
                if (!NRPlugin.Cinematic || !CameraNear(ground, 50f)) return;
                // The camera is held for nine seconds here, longer than the fallback clip of
                // seven.
                if (CamDirector.Active || !CamDirector.Take(9f)) return;
                cam = true;
            }
            shots ??= new ShotClear(unit, look);
            Vector3 from, at; float fov; bool cutTo = true;
            switch (beat) {
                case "rise":
                    from = ground + fwd * 9f * s + side * 3f * s + Vector3.up * 0.6f * s;
                    at = ground + Vector3.up * 10f * s;
                    fov = 60f;
                    break;
                case "eye":
                    from = head + fwd * 1.4f * s + Vector3.up * 0.05f * s;
                    at = head + Vector3.up * 0.12f * s;
                    fov = 32f;
                    break;
                case "moon":
                    // Behind and below him, looking up past him at the moon.
                    from = A.transform.position - fwd * 6f * s - Vector3.up * 2.5f * s;
                    at = moonAt ?? ground + new Vector3(0f, 160f, 0f) + fwd * 120f;
                    fov = 62f;
                    break;
                default:
                    // The sideways offset reuses CocoonSeconds as a distance, 12 × scale.
                    from = ground + fwd * (34f * s) + side * (CocoonSeconds * s) + Vector3.up * (26f * s);
                    at = ground + fwd * (14f * s);
                    fov = 64f;
                    cutTo = true;
                    break;
            }
            shots.Clear(from, at, head);
            CamDirector.Shot(from, at, fov, cutTo, 6f);
        }

        private void LetCameraGo() {
            shots?.Restore();
            if (cam) { cam = false; CamDirector.Release(); }
        }

        protected override void OnDisable() {
            LetCameraGo();
            base.OnDisable();
        }
    }
}
