using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using NR.Anim;
using UnityEngine;

namespace NR.Hero {
    // Ground-based ability. Not default-muted anymore: JellyLimb at the end of Animate
    // turns every part into a spring draining into the animator's ten-second cap (below),
    // everything else - the Punch's straight line, walking's clock, the ground not being
    // a sink - keeps reading unmuted places.
    public abstract class MoveAbility : HeroAbility {
        // Play the stock clip on the hero, face the target, carry `onEvent` on the clip's
        // own events. A move that holds the pose re-passes the call every frame while it
        // holds it - the look restarts the clip only on a new label (HeroLook.Act).
        // Clips whose events drive the ROOT (walks push, hops carry) move the body along
        // the thing animating it: here the ragdoll's driven hip pins the root to the avatar
        // (`rigidbody.MovePosition` each fixed tick), so root events teleport the real body.
        // A missing clip goes straight to the fallback (or a plain flinch).

        // The avatar growing the clip's event, mid-play.
        protected static bool Has(string c) { return AnimClip.Has(c); }
        // The first of a, b the avatar has; past those, c when given, else b.
        protected static string Pick(string a, string b, string c = null) { return AnimClip.Has(a) ? a : (!AnimClip.Has(b) && c != null ? c : b); }

        protected IEnumerator Play(string clip, Unit face, Action<string> onEvent,
            float speed = 1f, float seconds = 0f, string[] fallback = null, float fallbackSeconds = 0.4f, float crossfade = 0.06f) {
            var c = AnimClip.Get(clip);
            // With no clip or no avatar, each fallback event (default one "hit") fires in turn,
            // splitting fallbackSeconds evenly between them.
            if (c == null || A == null) {                        // idle pose clip captured: at least face them
                if (face != null && Combat.Alive(face)) Face(Combat.Chest(face));
                foreach (string ev in fallback ?? new[] { "hit" }) { // what the witcher was told instead: badly
                    if (onEvent != null) onEvent(ev);
                    yield return Wait(fallbackSeconds / (fallback ?? new[] { "hit" }).Length);
                }
                yield break;
            }
            bool done = false;
            // Only events from this clip are forwarded; foot, hand and stomp markers are filtered
            // out.
            var player = A.Player;
            int tick = Time.frameCount;
            Action<AnimClip, AnimClip.Event> onClipEvent = null;
            onClipEvent = (cc, e) => {
                if (Time.frameCount - tick > 1) { player.OnEvent -= onClipEvent; return; }
                if (cc == c && e.name != "foot" && e.name != "hand" && e.name != "stomp" && onEvent != null) onEvent(e.name);
            };
            player.OnEvent += onClipEvent;
            look.Act(clip, speed, () => done = true, crossfade); // the body follows on the clip's own Events
            float start = Now;
            // Speed floored at 0.05, so length is at most 20× the clip length.
            float length = c.Length / Mathf.Max(0.05f, speed);
            // Looping clips run for seconds when given, else one length; others get 0.6 s grace
            // past their end in case done never fires.
            float hold = c.Loop ? (seconds > 0f ? seconds : length) : length + 0.6f;
            while (!done && A != null && Now - start < hold) {
                if (face != null && Combat.Alive(face)) Face(Combat.Chest(face)); // keep it on the target
                tick = Time.frameCount;
                yield return null;
            }
            // The handler is removed on every exit path; after a stopped coroutine or a lost
            // avatar it detaches itself on the next event it sees.
            player.OnEvent -= onClipEvent;
        }
        // Seconds into a clip a named event lands, for events placed WITH the move.
        protected static float EventTime(string clip, string ev, float fallback) {
            var c = AnimClip.Get(clip);
            if (c != null) foreach (var e in c.Events) if (e.name == ev) return e.t;
            // First matching event wins; without the clip or the event, fallback is returned.
            return fallback;
        }

        // Input only: where the player points, on the ground.
        protected Vector3 FlatTo(Vector3 p) {
            var d = p - (A != null ? A.transform.position : Center);
            d.y = 0f;
            // A target on top of the body gives no direction, so the current avatar yaw is used.
            return d.sqrMagnitude > 1e-4f ? d.normalized : Quaternion.Euler(0f, look != null ? look.AvatarYaw : 0f, 0f) * Vector3.forward;
        }
        // Input only: where the body is turned now.
        protected Vector3 Fwd { get { return Quaternion.Euler(0f, look != null ? look.AvatarYaw : 0f, 0f) * Vector3.forward; } }
        protected void Put(Vector3 p, Vector3 faceDir) {
            if (A == null) return;
            if (faceDir.sqrMagnitude > 1e-4f) look.AvatarYaw = Mathf.Atan2(faceDir.x, faceDir.z) * Mathf.Rad2Deg;
            // The ground is probed from 1.5 units above the point, so slightly buried points still
            // land on top.
            A.Place(Combat.Ground(p + Vector3.up * 1.5f), look.AvatarYaw);
            Unstick();
        }
        /// <summary>
        /// Zero when the unit or its data is missing or max health is not positive.
        /// </summary>
        protected static float Hp01(Unit u) { return u != null && u.data != null && u.data.maxHealth > 0f ? u.data.health / u.data.maxHealth : 0f; }

        // Only the nearest few are worth the animation and the moves' per-frame sweeps:
        // the split's - every enemy in range far outstrips the rest of its frame, and it got
        // worse here once the body-count cap stopped clipping every split to 6 (31 targets,
        // 32ms in the SigilThrow assembly, frame rises with the target count).
        protected List<Unit> Near(Vector3 c, float r) {
            // Sorted nearest first by squared distance; all in range are returned, trimming is
            // left to the caller.
            return Combat.EnemiesIn(unit, c, r).OrderBy(u => (Combat.Pos(u) - c).sqrMagnitude).ToList();
        }
    }
}
