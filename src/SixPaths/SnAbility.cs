/*
 * Base class for the SixPaths abilities. It provides a static dome attack that deals area damage
 * over time and ends with a crater and a blast, plus helpers for aiming, timing and sounding the
 * hero's moves. Target choice, standoff distance, clip points and victim holds all read the
 * current body through SL, Orbs and K. That body is an SnLook when one exists, and otherwise the
 * plain form. Most delayed callbacks recheck that their units or objects still exist before
 * acting, and the Update override stops the running ability when its unit dies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;
using NR.Abilities;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;
using UnityEngine.UI;

namespace NR.SixPaths {
    public abstract class SnAbility : SelbezoAbility {
        internal static void Dome(Unit self, Vector3 g, float radius, float seconds, float tick, float blast, bool lava,
            float crater = -1f, string sound = null, int ult = 0) {
            // loud is false only when sound equals the empty string. A null sound still plays, and
            // picks the lava or blade tone from the lava flag.
            bool loud = sound != "";
            string tone = sound ?? (lava ? "sn_lava_burst" : "sn_rshuriken_dome");
            if (loud) {
                if (HeroSfx.Has(tone)) {
                    // These two tones go through Exact and other known tones through Pick. An
                    // unknown tone falls back to nr_rshuriken_dome.
                    if (tone == "sn_rshuriken_dome" || tone == "sn_kuni_impact") HeroSfx.Exact(g, 1f, tone);
                    else HeroSfx.Pick(g, 1f, tone);
                } else HeroSfx.Pick(g, 1f, "nr_rshuriken_dome");
            }
            // cut records every unit already handed to HeroKills, so an enemy still caught dead in
            // the radius on later ticks is not killed twice.
            var cut = new HashSet<Unit>();
            int frame = 0;
            NrBoom.Blast(g, radius * 0.45f, lava ? SnTones.Lava : SnTones.Blade, true,
                0f, ult <= 0);
            NrUltimate.Impact(g, radius * 0.45f, lava ? SnTones.Lava : SnTones.Blade, ult);
            SnFx.ShurikenDome(g, radius, seconds, lava, k => {
                // The closure shares frame across calls, so damage lands only on every sixth
                // callback, and it stops once self is destroyed.
                if (++frame % 6 != 0 || !self) return;
                foreach (var e in Combat.EnemiesIn(self, g, radius)) {
                    if (!Combat.Alive(e)) continue;
                    // The push direction is flattened, so the hit drives enemies horizontally away
                    // from the centre.
                    Vector3 away = Combat.Pos(e) - g; away.y = 0f;
                    Combat.Damage(e, tick, away, self);
                    if (lava) SnBurn.Apply(e, self, 3f, tick * 0.25f);
                    // The kill runs only when this tick left the enemy dead and the unit is new to
                    // cut.
                    if (!Combat.Alive(e) && cut.Add(e))
                        HeroKills.Kill(e, Combat.Chest(e), away, self,
                            UnityEngine.Random.value < 0.5f ? 3 : 2, 1.2f);
                }
            });
            // When the dome ends, the crater defaults to radius*0.55 with power radius*0.3 clamped
            // to 1..4. Radius 10 gives a crater of 5.5 with power 3; radius 20 gives power 4.
            HeroRunner.Delay(seconds, () => {
                if (!self) return;
                Crater(g, crater > 0f ? crater : radius * 0.55f,
                    Mathf.Clamp(radius * 0.3f, 1f, 4f),
                    lava ? CraterKind.Lava : CraterKind.Giant);
                if (loud) {
                    HeroSfx.Pick(g, 0.7f, "nr_crater_l");
                    // The debris sound is added only for domes of radius 14 or more.
                    if (radius >= 14f) HeroRunner.Delay(0.5f, () => HeroSfx.Pick(g, 1f, "nr_debris"));
                }
                // The final blast reaches 1.45 times the dome radius. Shake is radius*2.4 clamped
                // to 8..34, so radius 10 shakes at 24.
                NrCombat.Blast(self, g, radius * 1.45f, 34f, 14f, blast);
                ScreenFx.Shake(g, Mathf.Clamp(radius * 2.4f, 8f, 34f));
            });
        }

        /// <summary>
        /// Lifts p by one unit before asking Combat.Ground.
        /// </summary>
        protected new static Vector3 G(Vector3 p) { return Combat.Ground(p + Vector3.up); }
        protected new static readonly Color Gold = new Color(1f, .84f, .32f);
        protected new static readonly Color GoldFlash = new Color(1f, .78f, .25f, .22f);

        protected override bool Owns(HeroLook l) { return l is SnLook; }
        protected override HeroModel.Pack PlainPack { get { return SnContent.P1; } }
        protected new MdOrbs PlainOrbs(float seconds) {
            return PL ? PL.Orbs(9, seconds, SnFx.StyleOrbs) : null;
        }

        /// <summary>
        /// Returns the living enemy within max but at least min from Center that has the most
        /// living enemies within radius of it, counting itself. The scan is quadratic in the enemy
        /// count. Ties keep the first found, and with no candidate it returns null with count 0.
        /// </summary>
        protected Unit Crowd(float min, float max, float radius, out int count) {
            Unit best = null;
            count = 0;
            Vector3 o = Center;
            var within = Combat.EnemiesIn(unit, o, max).Where(Combat.Alive).ToList();
            foreach (var v in within) {
                Vector3 p = Combat.Pos(v);
                if (Vector3.Distance(p, o) < min) continue;
                int n = 0;
                foreach (var w in within)
                    if ((Combat.Pos(w) - p).sqrMagnitude < radius * radius) n++;
                if (n > count) { count = n; best = v; }
            }
            return best;
        }

        /// <summary>holds a victim in the clip's pose at the ground point, after its "_fall" clip if there is one</summary>
        protected IEnumerator HoldVictim(Unit v, string clip, Vector3 ground, float seconds) {
            // t runs through both the fall and the hold, so seconds includes the fall time. The
            // victim is anchored facing A when A exists.
            if (!Combat.Alive(v)) yield break;
            Vector3 face = A ? A.transform.position - ground : Vector3.forward;
            Vector3 from = A ? A.transform.position : ground;
            float t = 0f;
            AnimClip fall = AnimClip.Get(clip + "_fall");
            if (fall != null && VictimAnim.Play(v, clip + "_fall", from, 1f)) {
                while (t < fall.Length && Combat.Alive(v)) {
                    VictimAnim.Anchor(v, Vector3.zero, ground, face);
                    t += Time.deltaTime;
                    yield return null;
                }
            }
            // The hold clip starts only if the victim is still alive after the fall.
            bool anim = Combat.Alive(v) && VictimAnim.Play(v, clip, from, 1f, fall != null);
            while (t < seconds && Combat.Alive(v)) {
                if (anim) VictimAnim.Anchor(v, Vector3.zero, ground, face);
                t += Time.deltaTime;
                yield return null;
            }
            // Stop is called only for a clip this method started.
            if (anim && v) VictimAnim.Stop(v);
        }

        /// <summary>the world point of a clip event, or of the fallback local point</summary>
        protected Vector3 ClipPoint(string clip, string ev, Vector3 fallbackLocal) {
            // The first event with that name and an at point wins. A must be non-null, because
            // both returns use its transform.
            AnimClip c = AnimClip.Get(clip);
            if (c != null)
                foreach (AnimClip.Event e in c.Events)
                    if (e.name == ev && e.hasAt) return A.transform.TransformPoint(e.at);
            return A.transform.TransformPoint(fallbackLocal);
        }

        protected float Standoff(string clip) {
            float d;
            // Clips missing from the table use Reach.
            if (!standoffs.TryGetValue(clip, out d)) return Reach(clip);
            // Table values are scaled by A's x scale, so sn_jab at scale 2 gives 2.1.
            return d * (A ? A.transform.localScale.x : 1f);
        }

        /// <summary>a numbered variant of a sound family, else the family or its fallbacks</summary>
        protected static AudioSource Variant(Vector3 p, float vol, string fam, int i, params string[] fallback) {
            // A numbered id such as fam_3 plays directly, with the volume scaled by the family's
            // level and a pitch between .96 and 1.05.
            string id = fam + "_" + i;
            if (Sfx.Has(id))
                return Sfx.Play(id, p, vol * HeroSfx.Level(fam), UnityEngine.Random.Range(.96f, 1.05f),
                    6f, 220f, false, null, .75f, .03f);
            // Otherwise Pick gets the family first, then the fallbacks in order.
            string[] fams = new string[fallback.Length + 1];
            fams[0] = fam;
            fallback.CopyTo(fams, 1);
            return HeroSfx.Pick(p, vol, fams);
        }

        /// <summary>a charge sound timed to end <paramref name="lead"/> seconds from now</summary>
        protected static void Charge(Vector3 p, float vol, string fam, float length, float lead,
                                  string fallback = null) {
            if (!HeroSfx.Has(fam)) {
                if (fallback != null) HeroSfx.Pick(p, vol, fallback);
                return;
            }
            // When lead is longer than the clip, its start is delayed so it ends on time: length 1
            // and lead 3 start after 2 seconds. Otherwise it starts now and skips ahead: length 2
            // and lead .5 seek to 1.5, clamped to leave .05 seconds of clip.
            if (lead > length + .02f) {
                HeroRunner.Delay(lead - length, () => HeroSfx.Exact(p, vol, fam));
                return;
            }
            AudioSource src = HeroSfx.Exact(p, vol, fam);
            if (src && src.clip) src.time = Mathf.Clamp(length - lead, 0, Mathf.Max(0, src.clip.length - .05f));
        }

        /// <summary>
        /// where is called only when the sound plays, so a moving point is followed through the
        /// delay.
        /// </summary>
        protected void SoundIn(float delay, Func<Vector3> where, float vol, params string[] fams) {
            if (delay <= 0f) {
                HeroSfx.Pick(where(), vol, fams);
                return;
            }
            StartCoroutine(SoundLater(delay, where, vol, fams));
        }

        IEnumerator SoundLater(float delay, Func<Vector3> where, float vol, string[] fams) {
            yield return Wait(delay);
            HeroSfx.Pick(where(), vol, fams);
        }

        /// <summary>every jutsu hole goes through this one door</summary>
        protected static void Crater(Vector3 ground, float radius, float power,
            CraterKind kind = CraterKind.Pit, Vector3 dir = default) {
            // A near-zero dir falls back to straight down.
            Craters.Make(kind, ground, radius, power, dir.sqrMagnitude > .0001f ? dir : Vector3.down);
        }

        protected void Flash(Vector3 p, Color c, float hold = .04f, float fade = .25f) {
            // Flashes only near the camera, and only while the screen-effects setting is on.
            if (CameraNear(p, 40f) && NRPlugin.CfgScreenEffects.Value) ScreenFx.Flash(c, hold, fade);
        }

        /// <summary>
        /// The ring is captured now, so the orb goes back to this ring even if Orbs changes.
        /// Nothing happens if either is destroyed first.
        /// </summary>
        protected void GiveBack(Transform orb, float after) {
            MdOrbs ring = Orbs;
            if (!orb || !ring) return;
            HeroRunner.Delay(after, () => {
                if (ring && orb) ring.Give(orb);
            });
        }
        protected IEnumerator Tremor(Vector3 g, float seconds, float radius, float strength = 1f) {
            // Shakes every .12 seconds, rising from 1.2 to 6.2 times strength as k goes from 0 to
            // 1. Debris appears every .22 seconds at a random point within radius, flattened to
            // the height of g.
            float t0 = Now, nextShake = 0f, nextStone = 0f;
            while (Now - t0 < seconds) {
                float k = (Now - t0) / seconds;
                if (Now >= nextShake) {
                    nextShake = Now + .12f;
                    ScreenFx.Shake(g, (1.2f + 5f * k) * strength);
                }
                if (Now >= nextStone) {
                    nextStone = Now + .22f;
                    Vector3 p = g + UnityEngine.Random.insideUnitSphere * radius; p.y = g.y;
                    MoveKit.Debris(p, Vector3.up, 2, 2.2f + 2.5f * k, .1f * Mathf.Max(.6f, strength));
                }
                yield return null;
            }
        }
        protected IEnumerator AvatarAct(string clip, Action<string> onEvent,
            float speed = 1f, string[] fallback = null, float fallbackSeconds = .6f,
            float crossfade = .12f) {
            BigAvatar k = K;
            AnimClip c = AnimClip.Get(clip);
            // Without an avatar or the clip, the fallback keys fire evenly over fallbackSeconds,
            // "hit" by default. Two keys with .6 seconds fire at .3 and .6.
            if (!k || c == null) {
                string[] keys = fallback ?? new[] { "hit" };
                for (int i = 0; i < keys.Length; i++) {
                    yield return Wait(fallbackSeconds / keys.Length);
                    onEvent?.Invoke(keys[i]);
                }
                yield break;
            }
            bool done = false;
            Action<AnimClip, AnimClip.Event> fire = (cc, e) => {
                // Only events of this clip reach onEvent, and foot, hand, stomp and prop markers
                // are dropped.
                if (cc == c && e.name != "foot" && e.name != "hand" && e.name != "stomp" && e.name != "prop") onEvent?.Invoke(e.name);
            };
            k.OnEvent += fire;
            k.Act(clip, speed, () => done = true, crossfade);
            // The wait ends at completion, when the avatar is destroyed, or at the deadline of
            // length/speed + .5 with speed floored at .05. A 2 second clip at speed 2 waits at
            // most 1.5 seconds.
            float t0 = Now, deadline = c.Length / Mathf.Max(.05f, speed) + .5f;
            while (!done && k && Now - t0 < deadline) yield return null;
            // Unsubscribing here stops later clips from reaching this handler.
            if (k) k.OnEvent -= fire;
        }
        protected void RiderCast(float delay, string clip) {
            BigAvatar k = K;
            if (!k || !AnimClip.Has(clip)) return;
            // Runs on HeroRunner with the avatar captured now, not on this ability.
            HeroRunner.Run(RiderCastCo(k, delay, clip));
        }

        static IEnumerator RiderCastCo(BigAvatar k, float delay, string clip) {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            if (!k) yield break;
            k.RiderAct(clip, .12f);
            AnimClip c = AnimClip.Get(clip);
            // Waits out the clip, or 1 second if it is gone, and then returns the rider to the
            // riding clip if the rider is still there.
            yield return new WaitForSeconds(c != null ? c.Length : 1f);
            if (k && k.Rider) k.RiderAct(SnLook.RideClip, .2f);
        }
        /// <summary>A non-parented follower for hand-attached effects.</summary>
        protected static Transform Holder(Transform bone, Vector3 local, string name) {
            var h = new GameObject("JJK_sn_" + name);
            var f = h.AddComponent<SnHolder>();
            f.bone = bone; f.local = local;
            // Positions the holder on the frame it is created, before its own LateUpdate first
            // runs.
            f.LateUpdate();
            return h.transform;
        }

        // ---- the staffs ----

        /// <summary>Out, or hidden: through the SnLook when there is one, else through the plain body's props.</summary>
        protected void ShowStaffs(bool on, bool form = false) {
            if (SL) { SL.ShowStaffs(on, form); return; }
            SetStaff(true, on, form);
            SetStaff(false, on, form);
        }

        protected void SetStaff(bool right, bool on, bool form = false) {
            if (SL) { SL.SetStaff(right, on, form); return; }
            if (!A) return;
            string prop = right ? "staff_r" : "staff_l";
            // The right side can fall back to a single "staff" prop, but the left side has none.
            if (!A.HasProp(prop)) prop = right ? "staff" : null;
            if (prop == null || !A.HasProp(prop)) return;
            A.ShowProp(prop, on);
            // Only the right staff updates plainStaffs, and StaffsOut reports that value for the
            // plain body.
            if (right) plainStaffs = on;
            Transform t = A.PropTransform(prop);
            if (on && form && t) SnFx.StaffForm(t, .3f);
        }

        #region Shared private state & helpers
        /// <summary>
        /// Unscaled standoff distances per clip, which Standoff scales by A's x scale.
        /// </summary>
        static readonly Dictionary<string, float> standoffs = new Dictionary<string, float> {
            { "sn_jab",1.05f }, { "sn_straight",1.05f }, { "sn_uppercut",.76f },
            { "sn_kick_round",.95f }, { "sn_kick_spin",1.1f }, { "sn_finisher",1.3f },
            { "sn_staff_swing_r",1.68f }, { "sn_staff_swing_l",1.58f },
            { "sn_staff_thrust",1.85f }, { "sn_staff_spin",1.7f }, { "sn_staff_smash",1.36f },
            { "sn_clone_rasengan",1.3f } };

        // ---- shared state + local helpers ----
        protected SnLook SL { get { return look as SnLook; } }
        /// <summary>
        /// Orbs and K prefer the SnLook, then the plain body while Plain is true, and are null
        /// otherwise.
        /// </summary>
        protected MdOrbs Orbs { get { return SL ? SL.Orbs : (Plain ? PL.OrbsNow : null); } }
        protected BigAvatar K { get { return SL ? SL.Kurama : (Plain ? PL.Summoned("kurama") : null); } }
        /// <summary>
        /// KPos and KFwd fall back to the hero's own Center and Fwd when there is no avatar.
        /// </summary>
        protected Vector3 KPos { get { return K ? K.transform.position : Center; } }
        protected Vector3 KFwd { get { return K ? K.Forward : Fwd; } }
        protected int Phase { get { return SL ? SL.Phase : 1; } }
        protected bool IsClone { get { return SL && SL.IsClone; } }
        bool plainStaffs;
        protected bool StaffsOut { get { return SL ? SL.StaffsOut : plainStaffs; } }
        protected Transform StaffR { get { return SL ? SL.StaffR : (A ? A.PropTransform("staff_r") : null); } }

        protected static string Clip(params string[] names) { return SnLook.Has(names); }

        protected override void Update() {
            base.Update();
            // Cuts the ability short only when it is the one running for this unit, then runs the
            // AfterCut hook.
            if (data && data.Dead && Running(unit) == this) {
                CutShort();
                AfterCut();
            }
        }
        protected virtual void AfterCut() { }
        #endregion
    }

    /// <summary>Follows a bone without being parented to it; removes itself a while after the bone is gone.</summary>
    public class SnHolder : MonoBehaviour {
        public Transform bone;
        public Vector3 local;
        public bool free;
        public void LateUpdate() {
            if (free) return;
            // Once the bone is gone, free stops further updates, so destruction is scheduled once,
            // 3 seconds later.
            if (!bone) { Destroy(gameObject, 3f); free = true; return; }
            transform.position = bone.TransformPoint(local);
            transform.rotation = bone.rotation;
        }
    }
}
