/*
 * Drives a low-health transformation: Update watches the health fraction, and once it falls to
 * NRPlugin.TransformAt (or Forced is set), Go cuts any running ability, takes the lock and runs
 * the Do coroutine. Do plays the clip, fires its named beats in time order and makes sure Burst
 * happens exactly once. During the pulses, Shot can take the camera director once, pick one side
 * where the fewest other bodies block the three planned shots, and hide blockers until LetCameraGo
 * restores them. After transforming, surges add tail levels at 30% and 15% health, with a
 * plain-unit path using level numbers instead.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;

namespace NR.Selbezo
{
    // Nine-Tails transformation at low health: pulses, a chakra leak, red
    // eyes, then the burst. Once transformed, tail surges follow as health
    // drops further.
    public class NkTransformAbility : SelbezoAbility
    {
        /// <summary>
        /// Set at the end of Do or by MarkDone; once true, Update never starts the transformation
        /// again.
        /// </summary>
        private bool done;
        /// <summary>
        /// True from Go or PlainUpdate until the coroutine ends, and cleared early when the ability
        /// system reports another ability running for this unit.
        /// </summary>
        private bool running;
        public bool Done { get { return done; } }
        public void MarkDone() { done = true; }

        public override bool Cinematic { get { return true; } }
        protected override bool AnyPhase { get { return true; } }
        protected override bool DodgeableStrikes { get { return false; } }

        // While we hold the camera, other bodies that block the shot stop
        // rendering.
        private bool cam;
        /// <summary>
        /// Pulse shots taken since the camera was taken; 0 selects the wider first shot.
        /// </summary>
        private int pulses;
        private float camYaw;                 // which side of him the camera is cleanest on
        // Yaw offsets tried for the camera, in order of preference.
        private static readonly float[] Sides = { 0f, 35f, -35f, 70f, -70f, 100f, -100f };

        // Beats used when the clip names none.
        private static readonly (string n, float t)[] fallback =
        {
            ("pulse", 0.3f), ("pulse", 0.7f), ("leak", 1f), ("eyes", 1.6f),
            ("claws", 1.9f), ("burst", 2.4f), ("end", 3.8f)
        };

        protected override void Update()
        {
            base.Update();
            if (Plain) { PlainUpdate(); return; }
            if (!unit || !data || data.Dead || !NL || !look.Avatar || NL.IsClone) return;
            if (!NRAbility.InBattle) return;
            // Losing the lock mid-run clears running and releases the camera, so hidden renderers
            // come back.
            if (running && NRAbility.Running(unit) != this) { running = false; LetCameraGo(); }
            // In the cloaked form, further surges follow as health drops.
            if (look.AltLook) { Surges(); return; }
            // The maxHealth guard keeps the division below from dividing by zero.
            if (done || running || data.maxHealth <= 0f) return;
            // Example: 120 of 400 health gives 0.3, which transforms when TransformAt is 0.3 or
            // more.
            float frac = data.health / data.maxHealth;
            if (frac > NRPlugin.TransformAt && !Forced) return;
            // Forced is consumed here so a forced trigger fires once.
            Forced = false;
            Go();
        }

        // Transforms now, unless it already happened or is running.
        public bool LastStand()
        {
            // Returns false with no effect in each of these cases; true only when Go takes the
            // lock.
            if (done || running || !NL || NL.IsClone || look.AltLook || !NRAbility.InBattle) return false;
            return Go();
        }

        // Cuts whatever else is running, then takes the lock.
        private bool Go()
        {
            var cur = NRAbility.Running(unit) as HeroAbility;
            // The running ability is cut before TryLock; if TryLock then fails, that ability stays
            // cut and false is returned.
            if (cur != null && cur != this) cur.CutShort();
            if (look.Control) look.Control = false;
            if (!TryLock()) return false;
            running = true;
            StartCoroutine(Do());
            return true;
        }

        private IEnumerator Do()
        {
            Begin();
            // Untouchable is keyed by unit and expires 6 s after the start, longer than the 4 s
            // default clip.
            MoveKit.Untouchable[unit] = Time.time + 6f;
            Finale.Hold(5f);
            look.Emote("pain", 1.2f);
            var clip = AnimClip.Get("nk_transform");
            // Without the clip, 4 s covers the fallback beats, whose last one is at 3.8 s.
            float len = clip != null ? clip.Length : 4f;
            // The clip's named beats, sorted by time; without any, the fallback list.
            var events = new List<(string n, float t)>();
            if (clip != null) foreach (var e in clip.Events)
            {
                // Hand and foot events are not beats; a clip holding only those falls back to the
                // default list.
                if (e.name != "hand" && e.name != "foot") events.Add((e.name, e.t));
            }
            if (events.Count == 0) events.AddRange(fallback);
            look.Act("nk_transform", 1f, null, 0.1f);
            float t = 0f;
            int next = 0;
            bool burst = false;
            events.Sort((a, b) => a.t.CompareTo(b.t));
            // The loop also stops once the look or its avatar is gone.
            while (t < len && look && look.Avatar)
            {
                t += Dt;
                // Every beat passed this frame fires.
                while (next < events.Count && events[next].t <= t)
                {
                    string ev = events[next++].n;
                    if (ev == "pulse") Pulse();
                    else if (ev == "leak") Leak();
                    else if (ev == "eyes") Eyes();
                    else if (ev == "claws") HeroSfx.Pick(A.ChestPos, 0.6f, "nr_claw_swipe");
                    else if (ev == "burst" || ev == "roar")
                    {
                        // Both burst and roar map to Burst, but only the first one fires.
                        if (!burst) { burst = true; Burst(t); }
                    }
                    else if (ev == "end") look.Emote("feral", 2f);
                }
                yield return null;
            }
            // A clip with no burst or roar beat, or a loop cut short, still bursts, using the clip
            // length as its time.
            if (!burst) Burst(len);
            // The camera and hidden renderers are released before done is set and Finish runs.
            LetCameraGo();
            done = true;
            running = false;
            Finish();
        }

        /// <summary>
        /// Only a pulse beat can take the camera, and only when cinematics are on, the camera is
        /// within 40 of the head and the director is free; eyes and burst shots happen only if the
        /// camera is already held.
        /// </summary>
        private void Shot(string beat)
        {
            if (!A) return;
            Vector3 head = A.HeadPos;
            float s = A.Scale;
            if (!cam)
            {
                if (beat != "pulse" || !NRPlugin.Cinematic || !CameraNear(head, 40f)) return;
                if (NR.Fx.CamDirector.Active || !NR.Fx.CamDirector.Take(5f)) return;
                cam = true;
                pulses = 0;   // the run begins here: the first pulse's clean shot follows it
                // The side is picked once, so all later beats in the run share it.
                camYaw = ClearestSide(head, s);   // one line for all three beats
            }
            Vector3 p = CamPos(beat, pulses, camYaw, head, s);
            if (beat == "pulse")
            {
                // The first pulse aims 0.35·s below the head, and later pulses 0.3·s below it.
                Vector3 look0 = head - Vector3.up * ((pulses == 0 ? 0.35f : 0.3f) * s);
                OutOfShot(p, look0);
                // The first pulse uses the 42 shot and later pulses the 38 one; the post-increment
                // counts this pulse either way.
                if (pulses++ == 0) NR.Fx.CamDirector.Shot(p, look0, 42f, true, 6f, 0f);
                else NR.Fx.CamDirector.Shot(p, look0, 38f, false, 4f, 0f);
            }
            else if (beat == "eyes")
            {
                // Just above the eyes.
                Vector3 brow = A.FacePos + Vector3.up * 0.03f * s;
                OutOfShot(p, brow);
                NR.Fx.CamDirector.Shot(p, brow, 30f, true, 6f, 0f);
            }
            else if (beat == "burst")
            {
                Vector3 at = head - Vector3.up * 0.4f * s;
                OutOfShot(p, at);
                NR.Fx.CamDirector.Shot(p, at, 55f, true, 6f, 0f);
                NR.Fx.CamDirector.Shake(0.35f, 0.6f);
            }
        }

        // In front of him, turned by yaw, offset to his left.
        private Vector3 CamPos(string beat, int n, float yaw, Vector3 head, float s)
        {
            // Forward is turned by yaw, then flattened and normalized, so the offsets stay
            // horizontal.
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * A.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // For fwd = (0,0,1), this cross product is (1,0,0).
            Vector3 left = Vector3.Cross(Vector3.up, fwd);
            if (beat == "pulse")
            {
                // With s = 1, the first pulse sits 3.4 ahead, 0.8 to the side and 0.5 below the
                // head; later pulses sit closer, at 2.4, 0.5 and 0.4.
                if (n == 0) return head + fwd * 3.4f * s + left * 0.8f * s - Vector3.up * 0.5f * s;
                return head + fwd * 2.4f * s + left * 0.5f * s - Vector3.up * 0.4f * s;
            }
            if (beat == "eyes")
            {
                // When A.B[3] exists, its forward replaces fwd, turned by only half the yaw.
                var brow = A.B[3];
                Vector3 d = brow ? brow.forward : fwd;
                d = Quaternion.Euler(0f, yaw * 0.5f, 0f) * d;
                return A.FacePos + d.normalized * 0.62f * s + Vector3.up * 0.03f * s;
            }
            // The burst shot is measured from his feet: 7.5 ahead, 2.5 to the side and 1.2 up,
            // times scale.
            return A.transform.position + fwd * 7.5f * s + left * 2.5f * s + Vector3.up * 1.2f * s;
        }

        // The yaw offset where the fewest other bodies stand between the
        // camera positions and his head; the first pulse shot counts double.
        private float ClearestSide(Vector3 head, float s)
        {
            var bodies = Bodies();
            float best = 0f;
            int bestCost = int.MaxValue;
            foreach (float yaw in Sides)
            {
                // Example: the pulse shot blocked by one body, eyes clear and burst blocked by one
                // gives 2·1+0+1 = 3.
                int cost = 2 * InWay(bodies, CamPos("pulse", 0, yaw, head, s), head)
                         + InWay(bodies, CamPos("eyes", 0, yaw, head, s), head)
                         + InWay(bodies, CamPos("burst", 0, yaw, head, s), head);
                // Strict < keeps the earlier entry of Sides on a tie, so yaw 0 wins ties.
                if (cost < bestCost) { bestCost = cost; best = yaw; }
                if (bestCost == 0) break;
            }
            return best;
        }

        /// <summary>
        /// One entry per body (other Units and other live hero avatars), so InWay counts bodies
        /// rather than renderers.
        /// </summary>
        private List<Renderer[]> Bodies()
        {
            var all = new List<Renderer[]>();
            foreach (var u in Object.FindObjectsOfType<Unit>())
                if (u && u != unit) all.Add(u.GetComponentsInChildren<Renderer>());
            foreach (var h in HeroLook.Live)
                if (h && h != look && h.Avatar) all.Add(h.Avatar.GetComponentsInChildren<Renderer>());
            return all;
        }

        private static bool Blocks(Renderer[] rs, Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // A segment shorter than 0.01 never counts as blocked.
            if (len < 0.01f) return false;
            var ray = new Ray(from, d / len);
            foreach (var r in rs)
            {
                // Renderers that are already hidden, disabled or particles don't count as
                // blocking.
                if (!r || !r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer) continue;
                var b = r.bounds;   // world
                b.Expand(0.1f);   // a shoulder clipping the frame still reads as blocked
                // Hits in the last 0.3 before the target are ignored; with len 3.4, a hit must be
                // nearer than 3.1.
                if (b.IntersectRay(ray, out float hit) && hit < len - 0.3f) return true;
            }
            return false;
        }

        private static int InWay(List<Renderer[]> bodies, Vector3 from, Vector3 to)
        {
            int n = 0;
            foreach (var rs in bodies) if (Blocks(rs, from, to)) n++;
            return n;
        }

        // Whoever ruins the shot stops rendering.
        private void OutOfShot(Vector3 from, Vector3 to)
        {
            // A body is hidden if it blocks either the aim point or the chest.
            Vector3 target = A ? A.ChestPos : to;
            foreach (var rs in Bodies())
            {
                if (!Blocks(rs, from, to) && !Blocks(rs, from, target)) continue;
                foreach (var r in rs)
                {
                    // Only renderers turned off here are recorded, so LetCameraGo re-enables just
                    // those.
                    if (r && !r.forceRenderingOff) { r.forceRenderingOff = true; unseen.Add(r); }
                }
            }
        }

        private readonly List<Renderer> unseen = new List<Renderer>();

        private void LetCameraGo()
        {
            // The camera is released only if this ability took it.
            foreach (var r in unseen) if (r) r.forceRenderingOff = false;
            unseen.Clear();
            if (cam) { cam = false; NR.Fx.CamDirector.Release(); }
        }
        /// <summary>
        /// Disabling mid-run still restores hidden renderers and the camera.
        /// </summary>
        protected override void OnDisable() { LetCameraGo(); base.OnDisable(); }

        private void Pulse()
        {
            if (!Plain) Shot("pulse");
            HeroSfx.Pick(A.ChestPos, 1f, "nr_transform_pulse");
            look.Emote("pain", 0.6f);
            NR.Fx.ScreenFx.Shake(A.ChestPos, 1.5f);
            // The flash needs the camera within 30 of the chest and screen effects enabled in
            // config.
            if (CameraNear(A.ChestPos, 30f) && NRPlugin.CfgScreenEffects.Value)
                NR.Fx.ScreenFx.Flash(new Color(0.8f, 0.05f, 0.02f, 0.25f), 0.04f, 0.25f);
        }

        private void Leak()
        {
            HeroSfx.Pick(A.ChestPos, 1f, "nr_transform_leak");
            NrFx.ChakraFlare(A.transform, true, 0.8f);
            look.Emote("pain", 1f);
        }

        private void Eyes()
        {
            // Plain units skip the eyes beat entirely.
            if (Plain) return;
            Shot("eyes");
            NL.RedEyes = true;
            look.Emote("feral", 1.5f);
        }

        private void Burst(float t)
        {
            Vector3 p = A.transform.position;
            if (Plain) { PlainBurst(p); return; }
            NL.BecomeJinchuriki();
            if (look.Avatar)
            {
                // Restart the clip and advance it to the burst instant.
                look.Act("nk_transform", 1f, null, 0f);
                // The restarted clip is advanced by t, so the pose resumes at the burst moment.
                look.Avatar.Player.Tick(t);
            }
            look.Emote("roar", 1.2f);
            Shot("burst");
            HeroSfx.Pick(p, 1f, "nr_transform_burst");
            HeroSfx.Pick(p, 1f, "nr_roar");
            NrFx.TransformBurst(p, 1.5f);
            Craters.Make(CraterKind.ShockRing, p, 3f, 1.2f);
            Weight(p, 0.12f, 25f, true);
            NrCombat.Blast(unit, p, 9f, 30f, 12f, 300f, null, 0f);
            NL.ApplyKyubiStats();
            // Heals a quarter of max health, capped: with max 400 and health 60, the result is
            // 160.
            data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.25f);
        }

        // The plain-unit version: transforms once below the threshold, then
        // surges through the tail levels.
        private void PlainUpdate()
        {
            if (!unit || !data || data.Dead || !NRAbility.InBattle || !A) return;
            if (running && NRAbility.Running(unit) != this) running = false;
            if (done) { PlainSurges(); return; }
            if (running || data.maxHealth <= 0f) return;
            if (data.health / data.maxHealth > NRPlugin.TransformAt && !Forced) return;
            // Unlike the cloaked path, this one also waits for Ready unless forced.
            if (!Ready && !Forced) return;
            if (!TryLock()) return;
            Forced = false; running = true;
            StartCoroutine(Do());
        }

        // One more tail level at each health line, up to three.
        private void PlainSurges()
        {
            int lv = NrKyubiPlain.LevelOf(PL);
            // Surges run only at levels 1 and 2.
            if (running || lv <= 0 || lv >= 3 || look.Control || look.IsDown || data.maxHealth <= 0f) return;
            float f = data.health / data.maxHealth;
            // Example: f = 0.2 wants 2 and f = 0.1 wants 3; each run adds one level, so dropping
            // from level 1 to f = 0.1 takes two surges in turn.
            int want = f < 0.15f ? 3 : f < 0.3f ? 2 : 1;
            if (want <= lv || !Ready) return;
            if (!TryLock()) return;
            running = true;
            StartCoroutine(SurgeRun());
        }

        // The cloaked variant: one surge per health line, up to three.
        private void Surges()
        {
            // NL.Surge is the cloaked counterpart of the plain level and uses the same health
            // lines.
            if (running || NL.Surge >= 3 || look.Control || look.IsDown || data.maxHealth <= 0f) return;
            float f = data.health / data.maxHealth;
            int want = f < 0.15f ? 3 : f < 0.3f ? 2 : 1;
            if (want <= NL.Surge) return;
            if (!TryLock()) return;
            running = true;
            StartCoroutine(SurgeRun());
        }

        private IEnumerator SurgeRun()
        {
            Begin();
            MoveKit.Untouchable[unit] = Time.time + 1.2f;
            look.Emote("roar", 1f);
            bool fired = false;
            yield return Play("nk_tail_burst", null, beat =>
            {
                // SurgeOut fires on the clip's first burst beat only.
                if (beat == "burst" && !fired) { fired = true; SurgeOut(); }
            }, 1f, 0f, new[] { "burst" }, 0.35f, 0.06f);
            if (!fired) SurgeOut();  // the cut short path still gets its surge
            running = false;
            Finish();
        }

        private void SurgeOut()
        {
            Vector3 p = A.transform.position;
            if (Plain)
            {
                // Raises the plain tail level by one.
                NrKyubiPlain.Set(PL, NrKyubiPlain.LevelOf(PL) + 1);
            }
            else
            {
                NL.Surged();
                NL.ApplyKyubiStats();
            }
            HeroSfx.Pick(p, 1f, "nr_tail_burst");
            HeroSfx.Pick(A.HeadPos, 1f, "nr_roar_small");
            NrFx.TransformBurst(p, 0.9f);
            NrCombat.Blast(unit, p, 6f, 22f, 8f, 250f, null, 0f);
            Weight(p, 0.06f, 12f, false);
        }

        private void PlainBurst(Vector3 p)
        {
            NrKyubiPlain.Set(PL, 1);
            HeroSfx.Pick(p, 1f, "nr_transform_burst");
            HeroSfx.Pick(p, 1f, "nr_roar");
            // Effect size scales with A.Scale, never below the base size.
            NrFx.TransformBurst(p, 1.5f * Mathf.Max(1f, A.Scale));
            Craters.Make(CraterKind.ShockRing, p, 3f * Mathf.Max(1f, A.Scale), 1.2f);
            Weight(p, 0.12f, 25f, true);
            NrCombat.Blast(unit, p, 9f, 30f, 12f, 300f, null, 0f);
            data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.25f);
        }
    }

    // Starts the fight already transformed.
    public class NkStartAbility : SelbezoAbility
    {
        /// <summary>
        /// Set once the start state is applied, so it runs only once.
        /// </summary>
        private bool did;
        protected override bool AnyPhase { get { return true; } }   // a start, not a result
        protected override void Update()
        {
            base.Update();
            if (did) return;
            if (Plain)
            {
                // The plain unit starts at the first tail level, with the
                // transformation marked as done.
                did = true;
                NrKyubiPlain.Set(PL, 1);
                // Marks every transform ability on this unit done, so the plain unit never
                // transforms again.
                foreach (var nk in unit.GetComponentsInChildren<NkTransformAbility>()) nk.MarkDone();
                return;
            }
            // Waits until NL and the avatar exist before applying the start state.
            if (!NL || !look.Avatar) return;
            did = true;
            NL.StartJinchuriki();
        }
    }
}
