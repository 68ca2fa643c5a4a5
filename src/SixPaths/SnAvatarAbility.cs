/*
 * Runs the one-time transformation in which the rider erupts into the large avatar and mounts it.
 * Update (or PlainUpdate for a plain rival) starts it when health is at half or less, or when
 * Forced; LastStand can start it directly. Go cuts any other running ability, breaks a pair and
 * takes the lock, then Do paces beats from the "sn_avatar_form" clip's events, or the fallback
 * table, while carrying the rider toward the seat until the anchor beat mounts him. Gather, Pulse,
 * Erupt and OnAvatarEvent each cut the shared SnCam through Shot. done keeps it from firing again;
 * running marks a live run.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    public class SnAvatarAbility : SnAbility
    {
        public const float At = 0.5f;

        private bool done;
        private bool running;
        private SnCam cam;
        /// <summary>
        /// Beat timeline used when the form clip is missing or marks no beat events; it is also the
        /// source of the fixed fallback times.
        /// </summary>
        private static readonly (string, float)[] fallback =
        {
            ("charge", 0.2f), ("pulse", 0.6f), ("pulse", 1f), ("burst", 1.4f), ("rise", 1.9f), ("anchor", 4.2f),
        };
        private Vector3 ground;
        private int pulses;

        public override bool Cinematic => true;
        protected override bool AnyPhase => true;
        protected override bool DodgeableStrikes => false;
        public bool Done => done;

        protected override void Update()
        {
            base.Update();
            if (Plain) { PlainUpdate(); return; }
            if (!unit || !data || data.Dead || !SL || !A || IsClone || !NRAbility.InBattle) return;
            // If another ability has taken over the unit, the run is treated as ended and the
            // camera is released.
            if (running && NRAbility.Running(unit) != (this as NR.Hero.HeroAbility)) { running = false; LetCameraGo(); }
            if (done || running || Phase >= 2 || SnContent.Kurama == null || data.maxHealth <= 0f) return;
            // Triggers at or below half health; above that only a forced request starts it.
            if (data.health / data.maxHealth > 0.5f && !Forced) return;
            // While paired it waits, unless forced.
            if (SL.Paired && !Forced) return;
            Forced = false;
            Go();
        }

        /// <summary>Called by Last Stand.</summary>
        public bool LastStand()
        {
            if (done || running || Phase >= 2 || IsClone || !NRAbility.InBattle || SnContent.Kurama == null) return false;
            return Go();
        }

        private bool Go()
        {
            var w = NRAbility.Running(unit) as NR.Hero.HeroAbility;
            // The cast to object compares the reference itself rather than Unity's overloaded null
            // check; any other running ability is cut short first.
            if ((object)w != null && w != (this as NR.Hero.HeroAbility)) w.CutShort();
            if (SL && SL.Paired) SL.BreakPair();
            if (look.Control) look.Control = false;
            if (!TryLock()) return false;
            running = true;
            StartCoroutine(Do());
            return true;
        }

        private IEnumerator Do()
        {
            Begin();
            var form = AnimClip.Get("sn_avatar_form");
            float stand = form != null ? form.Length : 4.4f;
            var cremated = AnimClip.Get(Clip("ka_form"));
            float at = form != null ? MoveAbility.EventTime("sn_avatar_form", "burst", 1.13f) : 1.4f;
            // Total runs until both the rider's form clip and the avatar's form clip (started at
            // the burst) have finished, plus 0.1. With neither clip: max(4.4, 1.4 + 3) + 0.1 = 4.5
            // seconds.
            float total = Mathf.Max(stand, at + (cremated != null ? cremated.Length : 3f)) + 0.1f;
            // Untouchable for the whole run and one second beyond it.
            MoveKit.Untouchable[unit] = Time.time + total + 1f;
            Finale.Hold(total + 2f);
            ground = A.transform.position;
            pulses = 0;

            // The poses timed; the eruption waits for its mark.
            var list = new List<(string, float)>();
            if (form != null)
            foreach (var e in form.Events)
                if (e.name != "hand" && e.name != "foot" && e.name != "prop" && e.name != "face" && e.name != "carry")
                    list.Add((e.name, e.t));
            if (list.Count == 0) list.AddRange(fallback);
            // Sorting by time lets the next index walk the list in order.
            list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            // The charge lasts from the charge event to the burst, at least 0.5 s; for example
            // 1.13 − 0.13 gives 1.0.
            chargeFor = Mathf.Max(0.5f, at - (form != null ? MoveAbility.EventTime("sn_avatar_form", "charge", 0.13f) : 0.2f));

            look.Act(form != null ? "sn_avatar_form" : Clip("md_float", "nr_idle"), 1f, null, 0.12f);
            look.Emote("effort", 2f);
            bool carry = form != null && form.Carry != null;
            bool erupted = false;
            bool riding = false;
            float t = 0f;
            float riseAt = -1f;
            float H = 8.6f * A.Scale;
            float top = 0f;
            // top is the curve's peak, used to normalize the carry to a 0–1 fraction.
            if (carry) foreach (float v in form.Carry) top = Mathf.Max(top, v);
            int next = 0;
            while (t < total && look && A && !look.Dying)
            {
                t += Dt;
                // Until he rides, he is carried from the ground towards the seat: by the clip's
                // carry curve when it has one, otherwise eased in from the rise.
                if (!riding)
                {
                    // u is how far he has been carried: the carry curve over its peak, or a
                    // smoothstep over 1.6 s after the rise beat; before either it stays 0.
                    float u = carry ? (top > 0.01f ? Mathf.Clamp01(form.CarryAt(t) / top) : 0f)
                                    : (riseAt >= 0f ? Smooth((t - riseAt) / 1.6f) : 0f);
                    // After the eruption he shrinks from full scale to 0.6 as he nears the seat.
                    if (erupted) SL.CarryScale(Mathf.Lerp(1f, 0.6f, u));
                    // Once the avatar exists he heads for its seat; before that the target is a
                    // point H above the ground.
                    var pa = erupted && K ? SL.SeatRoot() : ground + Vector3.up * H;
                    A.Place(Vector3.Lerp(ground, pa, u), look.AvatarYaw);
                }
                // Every beat due by now fires in the same frame, so a long frame cannot skip one.
                while (next < list.Count && list[next].Item2 <= t)
                {
                    string tag = list[next].Item1; next++;
                    if (tag == "charge" || tag == "gather") Gather();
                    else if (tag == "pulse") Pulse();
                    else if (tag == "burst" || tag == "erupt") { if (!erupted) { erupted = true; Erupt(); } }
                    else if (tag == "roar") HeroSfx.Pick(A.HeadPos, 1f, "sn_roar", "nr_roar_small");
                    else if (tag == "rise") { riseAt = t; Rise(); }
                    else if (tag == "anchor" && !riding && erupted) { riding = true; SL.RideNow(); }
                }
                yield return null;
            }
            // If the loop ended early or no burst was marked, the eruption and the ride still
            // happen, unless he is dying.
            if (!erupted && look && !look.Dying) Erupt();
            if (!riding && SL && look && !look.Dying) SL.RideNow();
            if (SL) SL.CarryScale(1f);
            // Unsubscribes the handler that Erupt added, so a later avatar clip does not call into
            // a finished run.
            if (K) K.OnEvent -= OnAvatarEvent;
            LetCameraGo();
            done = true; running = false;
            Finish();
        }

        private static float Smooth(float u)
        {
            u = Mathf.Clamp01(u);
            // Smoothstep: 0.5 maps to 0.5, 0.25 to 0.15625, and the ends stay at 0 and 1.
            return u * u * (3f - 2f * u);
        }

        // A plain rival runs the same beats from the same clip, without the carry or the ride.

        private void PlainUpdate()
        {
            // Unlike Update, this path skips the phase, pair and clone checks but also needs Ready
            // unless forced.
            if (!unit || !data || data.Dead || !A || !NRAbility.InBattle || SnContent.Kurama == null) return;
            if (running && NRAbility.Running(unit) != (this as NR.Hero.HeroAbility)) running = false;
            if (done || running || data.maxHealth <= 0f) return;
            if (data.health / data.maxHealth > 0.5f && !Forced) return;
            if (!Ready && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            running = true;
            StartCoroutine(PlainDo());
        }

        private IEnumerator PlainDo()
        {
            Begin();
            // The form clip paces the whole of it; its burst is the same event the body reads.
            var form = AnimClip.Get("sn_avatar_form");
            float stand = form != null ? form.Length : 4.4f;
            var cremated = AnimClip.Get(Clip("ka_form"));
            float at = form != null ? MoveAbility.EventTime("sn_avatar_form", "burst", 1.13f) : 1.4f;
            float total = Mathf.Max(stand, at + (cremated != null ? cremated.Length : 3f)) + 0.1f;
            // Untouchable only until just after the form fires.
            MoveKit.Untouchable[unit] = Time.time + at + 1f;
            Finale.Hold(total + 1f);
            ground = A.transform.position;
            pulses = 0;

            // The poses come from the clip's own events, timed at runtime; the eruption takes
            // his mark. The fixed pacing is only a stand-in if none are marked.
            var list = new List<(string, float)>();
            if (form != null)
            foreach (var e in form.Events)
                if (e.name != "hand" && e.name != "foot" && e.name != "prop" && e.name != "face" && e.name != "carry")
                    list.Add((e.name, e.t));
            if (list.Count == 0) list.AddRange(fallback);
            list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            chargeFor = Mathf.Max(0.5f, at - (form != null ? MoveAbility.EventTime("sn_avatar_form", "charge", 0.13f) : 0.2f));

            look.Act(form != null ? "sn_avatar_form" : Clip("md_float", "nr_idle"), 1f, null, 0.12f);
            bool erupted = false;
            float t = 0f;
            int next = 0;
            while (t < total && look && A && !look.Dying)
            {
                t += Dt;
                while (next < list.Count && list[next].Item2 <= t)
                {
                    string tag = list[next].Item1; next++;
                    if (tag == "charge" || tag == "gather") Gather();
                    else if (tag == "pulse") Pulse();
                    else if (tag == "burst" || tag == "erupt") { if (!erupted) { erupted = true; Erupt(); } }
                    else if (tag == "roar") HeroSfx.Pick(A.HeadPos, 1f, "sn_roar", "nr_roar_small");
                }
                yield return null;
            }
            if (!erupted && look && !look.Dying) Erupt();
            if (K)
            {
                K.OnEvent -= OnAvatarEvent;
                // The plain rival keeps the avatar for 8 seconds instead of riding it.
                SnPlain.Keep(PL, K, 8f);
            }
            LetCameraGo();
            done = true; running = false;
            Finish();
        }

        // The camera cuts on the beats: in on the gather, close on his head on each pulse,
        // out to a wide when he erupts, and on the new skull as its eyes open.

        private void Shot(string beat)
        {
            if (!A) return;
            // The camera is created on the first shot and reused for the rest of the run.
            if (cam == null) cam = new SnCam(unit, look);
            float s = A.Scale;
            Vector3 f = Fwd, side = Vector3.Cross(Vector3.up, f);
            Vector3 head = A.HeadPos;
            Vector3 eye, aim;
            float fov;
            bool cut = true;
            BigAvatar b = K;
            switch (beat)
            {
                case "gather": // ahead of him and to the side, on his chest
                    eye = ground + f * (6.5f * s) + side * (2.2f * s) + Vector3.up * (0.9f * s);
                    aim = A.ChestPos; fov = 46f; break;
                case "pulse": // close on his head; only the first pulse cuts
                    eye = head + f * (2.1f * s) + side * (0.5f * s) - Vector3.up * (0.25f * s);
                    aim = head - Vector3.up * (0.2f * s); fov = 36f;
                    // pulses is reset to zero at the start of each run, so only the first pulse of
                    // a run cuts.
                    cut = pulses++ == 0; break;
                case "erupt": // wide down the ground
                    eye = ground + f * 30f + side * 11f + Vector3.up * 1.6f;
                    aim = ground + Vector3.up * 5f; fov = 62f; break;
                case "eyes": // at the new skull as it opens
                    Vector3 origin = b ? b.Bone(3) : ground + Vector3.up * 10f;
                    Vector3 dir = b ? b.Forward : f;
                    eye = origin + dir * 10f + Vector3.Cross(Vector3.up, dir) * 2f + Vector3.up * 0.5f;
                    aim = origin; fov = 40f; break;
                default:
                    eye = ground + f * 26f + side * 6f + Vector3.up * 1.5f;
                    aim = ground + Vector3.up * 9f; fov = 60f; break;
            }
            // The shake plays only when Shot reports success and the beat is the eruption or the
            // full roar.
            if (cam.Shot(eye, aim, fov, cut, 9f, new[] { aim, A.ChestPos }) && (beat == "erupt" || beat == "full")) cam.Shake(0.45f, 0.8f);
        }

        private void LetCameraGo()
        {
            if (cam != null) cam.Release();
        }

        protected override void OnDisable()
        {
            LetCameraGo();
            // On disable the carry scale is restored only for a live run; AfterCut always restores
            // it.
            if (running && SL) SL.CarryScale(1f);
            base.OnDisable();
        }

        protected override void AfterCut()
        {
            LetCameraGo();
            if (SL) SL.CarryScale(1f);
            running = false;
        }

        // ---------- the beats, synced to the form clip ----------

        private float chargeFor = 2.3f;

        private void Gather()
        {
            Shot("gather");
            if (SL) SL.Glow(3);
            // The charge effect and riser last chargeFor, the gap up to the burst.
            SnFx.AvatarCharge(A, chargeFor);
            SnAbility.Charge(A.ChestPos, 1f, "sn_avatar_gather", 2f, chargeFor, "nr_riser");
            look.Emote("effort", 1.5f);
            StartCoroutine(Tremor(ground, chargeFor, 6f, 1.3f));
        }

        private void Pulse()
        {
            Shot("pulse");
            HeroSfx.Pick(A.ChestPos, 1f, "sn_heartbeat", "md_heartbeat", "nr_transform_pulse");
            look.Emote("pain", 0.4f);
            ScreenFx.Shake(A.ChestPos, 2.5f);
            Flash(A.ChestPos, GoldFlash, 0.04f, 0.25f);
        }

        private void Rise()
        {
            SnFx.LiftOff(ground);
            HeroSfx.Pick(ground, 1f, "sn_fly_whoosh", "md_lift_off");
            look.Emote("shout", 1.5f);
        }

        /// <summary>The eruption: the big body takes his place.</summary>
        private void Erupt()
        {
            Vector3 at = ground;
            // A plain rival raises its avatar through SnPlain; the rider becomes the avatar
            // through SL.
            if (Plain) { SnPlain.Kurama(PL, 1f, false); SnPlain.Cloak(PL, true); }
            else SL.BecomeKurama(1f);
            BigAvatar b = K;
            if (b)
            {
                b.Act(Clip("ka_form", "ka_idle"));
                // Subscribed here and removed when Do or PlainDo ends.
                b.OnEvent += OnAvatarEvent;
                SnFx.AvatarForm(b.Body, 1f);
            }
            if (HeroSfx.Has("sn_avatar_form")) HeroSfx.Exact(at, 1f, "sn_avatar_form");
            else HeroSfx.Pick(at, 1f, "nr_transform_burst");
            HeroSfx.Pick(at, 0.7f, "nr_crater_l");
            SnAbility.Crater(G(at), 4.5f, 2.2f, CraterKind.ShockRing);
            NrCombat.Blast(unit, at, 15f, 34f, 14f, 420f, null);
            Weight(at, 0.12f, 28f, true, false);
            Flash(at, new Color(1f, 0.85f, 0.4f, 0.35f), 0.06f, 0.4f);
            // Heals 30% of max health, capped at max: 400 of 1000 becomes 700.
            data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.3f); // +30%
            look.Emote("shout", 2f);
            Shot("erupt");
        }

        private void OnAvatarEvent(AnimClip c, AnimClip.Event e)
        {
            // Only events from a "ka_form" clip of the current avatar are handled.
            BigAvatar b = K; if (!b || c == null || !c.Name.StartsWith("ka_form")) return;
            if (e.name == "eyes")
            {
                Shot("eyes");
                HeroSfx.Pick(b.Bone(3), 1f, "sn_kurama_growl", "nr_roar_small");
                return;
            }
            if (e.name != "full") return;
            Shot("full");
            Vector3 o = b.transform.position;
            HeroSfx.Pick(b.Bone(3), 1f, "sn_avatar_roar", "nr_roar");
            SnFx.Roar(o, b.Forward, 22f, 120f);
            ScreenFx.Shake(o, 22f);
            foreach (Unit u in Combat.EnemiesIn(unit, o, 22f))
            {
                if (!Combat.Alive(u)) continue;
                Vector3 d = Combat.Pos(u) - o; d.y = 0f;
                // Damage and throw fall off with distance to at least 40%: at 11 of 22 units far
                // is 0.7, giving 182 damage.
                float far = 1f - (Mathf.Clamp01(d.magnitude / 22f) * 0.6f);
                Hurt(u, 260f * far, d, Combat.Chest(u), -1, true);
                // A unit standing on the centre gets the avatar's forward as its throw direction.
                Throw(u, d.sqrMagnitude > 0.0001f ? d : b.Forward, 24f * far, 9f * far, 12f);
            }
        }
    }
}
