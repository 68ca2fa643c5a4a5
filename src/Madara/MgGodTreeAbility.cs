/*
 * Watches his health each frame and, once it falls to 55% of maximum (or Forced is set, or
 * LastStand is called), runs a single coroutine that plays the god tree clip and fires its named
 * beats in time order. The beats come from the clip's events or from the fallback table. They grow
 * the tree, pull him into it, beat his heart, then transform, blast and heal him. Go or
 * PlainUpdate takes the lock and sets running, and Do brackets the sequence with Begin and Finish.
 * The camera is claimed on the first shot and handed back by LetCameraGo at the end, on
 * interruption or on disable.
 */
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
    /// <summary>The God Tree (phase one, at 55% health or when forced). The tree grows up out of the ground
    /// behind him and absorbs him, his heart beats, and then he becomes the god and heals by
    /// a third of his health, blasting everything around him.</summary>
    public class MgGodTreeAbility : MadaraAbility {
        /// <summary>
        /// Beat times in seconds, used only when the clip is missing or has no beats of its own;
        /// the two pulse entries give two heartbeats.
        /// </summary>
        private static readonly (string name, float t)[] fallback =
        {
            ("tree", 0.50f), ("absorb", 1.20f), ("pulse", 2.00f), ("pulse", 2.60f), ("marks", 3.00f),
            ("laugh", 3.40f), ("end", 4.30f)
        };

        /// <summary>
        /// Set when the sequence completes or through MarkDone; nothing here clears it, so the
        /// sequence plays at most once per instance.
        /// </summary>
        private bool done;
        private bool running;
        /// <summary>
        /// Keeps Marks from running twice, once from its beat and again after the loop.
        /// </summary>
        private bool marked;
        /// <summary>
        /// True only while this ability holds CamDirector, so Release is called only by the owner.
        /// </summary>
        private bool cam;
        private MdGodTree tree;
        private ShotClear shots;
        /// <summary>
        /// Position and facing captured when the sequence starts, so the tree is placed from where
        /// he stood even if he moves afterwards.
        /// </summary>
        private Vector3 start;
        private Vector3 startFwd;

        public override bool Cinematic => true;
        protected override bool DodgeableStrikes => false;

        public void MarkDone() => done = true;

        protected override void Update() {
            base.Update();
            if (Plain) { PlainUpdate(); return; }
            if (unit == null || data == null || data.Dead || ML == null || A == null || IsShadow || !NRAbility.InBattle) return;
            // Another ability took the running slot, so this one was cut short: clear the flag and
            // return the camera, which lets it trigger again on a later frame.
            if (running && NRAbility.Running(unit) != this) { running = false; LetCameraGo(); }
            if (done || running || Phase >= 2 || data.maxHealth <= 0f) return;
            // With maxHealth 1000, health 560 gives 0.56 and waits; health 550 gives exactly 0.55
            // and fires.
            if (data.health / data.maxHealth > 0.55f && !Forced) return;
            Forced = false;
            Go();
        }

        private void PlainUpdate() {
            if (unit == null || data == null || data.Dead || A == null || !NRAbility.InBattle) return;
            if (running && NRAbility.Running(unit) != this) running = false;
            if (done || running || data.maxHealth <= 0f) return;
            if (data.health / data.maxHealth > 0.55f && !Forced) return;
            // Unlike Go, the plain path also waits for Ready and does not cut short another
            // running ability.
            if (!Ready && !Forced) return;
            if (!TryLock()) return;
            Forced = false;
            running = true;
            StartCoroutine(Do());
        }

        /// <summary>
        /// Returns true only when the lock was taken and the sequence started.
        /// </summary>
        public bool LastStand() {
            if (done || running || Phase >= 2 || IsShadow || !NRAbility.InBattle) return false;
            return Go();
        }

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
            // Nothing reaches him while the tree grows out of him.
            MoveKit.Untouchable[unit] = Time.time + 6f;
            Finale.Hold(6f);
            look.Emote("pain", 1f);
            marked = false;
            start = A.transform.position;
            startFwd = Fwd;

            AnimClip c = AnimClip.Get("mg_god_tree");
            float len = c != null ? c.Length : 4.5f;

            // The clip's own events drive the beats; the shared hand, foot and prop cues are skipped.
            List<(string name, float t)> events = new List<(string, float)>();
            if (c != null)
                foreach (AnimClip.Event e in c.Events)
                    if (e.name != "hand" && e.name != "foot" && e.name != "prop") events.Add((e.name, e.t));
            if (events.Count == 0) events.AddRange(fallback);
            // The loop below walks this list with one index, so it must be in time order.
            events.Sort((a, b) => a.t.CompareTo(b.t));

            look.Act(c != null ? "mg_god_tree" : MoveAbility.Pick("nk_transform", "nr_idle"), 1f, crossfade: 0.1f);

            float t = 0f;
            int next = 0;
            // Every beat whose time has passed fires in the same frame, so a long frame can fire
            // several at once; the loop ends early if look or the avatar is destroyed.
            while (t < len && look && A) {
                t += Dt;
                while (next < events.Count && events[next].t <= t) {
                    string f = events[next].name;
                    next++;
                    if (f == "tree") Tree();
                    else if (f == "absorb") Absorb();
                    else if (f == "pulse") Pulse();
                    else if (f == "marks" && !marked) Marks(t, c != null);
                    else if (f == "laugh") look.Emote("laugh", 1.6f);
                    else if (f == "end") look.Emote("thrilled", 2f);
                }
                yield return null;
            }
            // If the loop ended before a marks beat fired, the transformation still happens, but
            // the clip is not resumed.
            if (!marked) Marks(len, false);

            LetCameraGo();
            done = true;
            running = false;
            Finish();
        }

        private void Shot(Vector3 pos, Vector3 at, float fov, bool cutTo) {
            if (Plain) return;
            if (!cam) {
                // The camera is claimed only on the first shot, only with cinematics on, within 45
                // units of the target and with no other director shot active.
                if (!NRPlugin.Cinematic || !CameraNear(at, 45f) || CamDirector.Active) return;
                if (!CamDirector.Take(5f)) return;
                cam = true;
            }
            shots ??= new ShotClear(unit, look);
            shots.Clear(pos, at, A ? A.ChestPos : at);
            CamDirector.Shot(pos, at, fov, cutTo, 6f);
        }

        private void LetCameraGo() {
            shots?.Restore();
            if (cam) { cam = false; CamDirector.Release(); }
        }

        private void Tree() {
            // The trunk bursts up behind him; the camera looks on from in front of him and to the side,
            // up at the tree.
            Vector3 c = A.transform.position;
            Vector3 b = startFwd;
            float s = A.Scale;
            // At scale 2 the trunk centre sits 2.9 units plus TrunkRadius behind the start point,
            // along the starting facing.
            tree = MdGodTree.Grow(Combat.Ground(start - b * (1.45f * s + MdGodTree.TrunkRadius)), 24f);
            HeroSfx.Pick(c - b * 3f, 1f, "md_god_tree_burst");
            ScreenFx.Shake(c, 14f);
            // Horizontal vector perpendicular to his facing, used to move the camera off to one
            // side.
            Vector3 side = Vector3.Cross(Vector3.up, b);
            Shot(c + b * 11f * s + side * 4f * s + Vector3.up * 1.2f * s,
                 c + Vector3.up * 6f * s - b * 2f * s, 58f, cutTo: true);
        }

        private void Absorb() {
            // Uses the second avatar bone when it exists, otherwise his root transform.
            if (tree) tree.Absorb(A.B[1] ? A.B[1] : A.transform, 1.6f);
            HeroSfx.Pick(A.ChestPos, 1f, "md_god_tree_absorb");
            look.Emote("effort", 1.5f);
            MdFx.Aura(A, 1.5f);
        }

        // The heartbeat: the sound and the effect on his chest, a shake and a violet flash,
        // and the camera close on his face.
        private void Pulse() {
            HeroSfx.Pick(A.ChestPos, 1f, "md_heartbeat");
            MdFx.Heartbeat(A, 1f);
            look.Emote("pain", 0.4f);
            ScreenFx.Shake(A.ChestPos, 2f);
            // The flash plays only when the camera is near his chest and screen effects are
            // enabled.
            if (CameraNear(A.ChestPos, 30f) && NRPlugin.CfgScreenEffects.Value) ScreenFx.Flash(new Color(0.35f, 0.1f, 0.55f, 0.22f), 0.04f, 0.25f);
            Vector3 c = A.HeadPos, b = Fwd;
            float s = A.Scale;
            Shot(c + b * 2.2f * s + Vector3.Cross(Vector3.up, b) * 0.6f * s - Vector3.up * 0.3f * s,
                 c - Vector3.up * 0.25f * s, 38f, cutTo: true);
        }

        private void Marks(float t, bool hasClip) {
            marked = true;
            Vector3 p = A.transform.position;
            if (Plain) MdPlain.God(PL, 2); else ML.BecomeGod();
            if (hasClip && look.Avatar) look.ActFrom("mg_god_tree", t, 1f);   // resumes the clip from this moment on the god body
            HeroSfx.Pick(p, 1f, "md_regen");
            HeroSfx.Pick(p, 0.9f, "nr_transform_burst");
            NrFx.TransformBurst(p, 1.2f);
            Weight(p, 0.1f, 20f);
            NrCombat.Blast(unit, p, 9f, 30f, 12f, 300f);
            // Heals 30% of maximum, capped: with max 1000, health 500 becomes 800 and health 900
            // becomes 1000.
            data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.3f);
            if (A) MdFx.Regen(A);
        }

        /// <summary>
        /// Hands back the camera so a disabled ability cannot keep holding it.
        /// </summary>
        protected override void OnDisable() {
            LetCameraGo();
            base.OnDisable();
        }
    }
}
