using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Fx;

namespace NR.Anim
{
    /// A scripted melee move described in physics terms: per-limb waypoints in fighter-local space (x = right,
    /// y = up, z = forward, metres at scale 1, relative to the fighter's pelvis) generate damped
    /// pulls on that limb's rigidbody, so the move still contends with the physics of both fighters.
    public class PhysMove
    {
        public string name;
        public float duration;                 // seconds

        public PhysMove(string name, float duration) { this.name = name; this.duration = duration; }

        /// key = (t seconds, x, y, z) local metres.
        public PhysMove T(Limb limb, params (float, float, float, float)[] keys)
        {
            // Keys are kept in the order given; Eval assumes ascending times and returns the first
            // bracket that contains t.
            var tr = new Track { limb = limb };
            foreach (var k in keys) tr.keys.Add((k.Item1, new Vector3(k.Item2, k.Item3, k.Item4)));
            tracks.Add(tr);
            return this;
        }

        /// Tune the last added track's driver: gain toward the target, damping on its velocity, accel cap.
        public PhysMove Gain(float k, float damp, float maxAccel = 420f)
        {
            // Applies only to the most recently added track; calling it before any T call does
            // nothing.
            if (tracks.Count > 0) { var tr = tracks[tracks.Count - 1]; tr.k = k; tr.damp = damp; tr.maxAccel = maxAccel; }
            return this;
        }

        /// Fire fn at time t: lunges, whooshes, hit detections.
        public PhysMove At(float t, System.Action<MoveCtx> fn) { events.Add(new Evt { t = t, fn = fn }); return this; }

        /// Convenience: weight shift / lunge toward a local direction.
        public PhysMove Dash(float t, float x, float y, float z) => At(t, c => c.Dash(new Vector3(x, y, z)));
        /// Convenience: snap the torso around the up axis (deg/s, +right).
        public PhysMove Twist(float t, float yaw) => At(t, c => c.Twist(yaw));
        /// Convenience: whoosh for the limb extending.
        public PhysMove Whoosh(float t, float vol = 0.4f, float pitch = 1.15f) => At(t, c => Sfx.Whoosh(c.Origin, vol, pitch));
        /// Convenience: single-target strike check with knockback in local dir.
        public PhysMove Hit(float t, Limb limb, float reach, float damage, float kx, float ky, float kz,
            bool heavy = false, bool launch = false, float spin = 0f)
            => At(t, c => c.Strike(limb, reach, damage, new Vector3(kx, ky, kz), heavy, launch, spin));

        public readonly List<Track> tracks = new List<Track>();
        public readonly List<Evt> events = new List<Evt>();

        public class Track
        {
            public Limb limb;
            public float k = 150f, damp = 15f, maxAccel = 420f;
            public readonly List<(float, Vector3)> keys = new List<(float, Vector3)>();

            public Vector3 Eval(float t)
            {
                if (keys.Count == 0) return Vector3.zero;
                if (t <= keys[0].Item1) return keys[0].Item2;
                for (int i = 1; i < keys.Count; i++)
                    if (t <= keys[i].Item1)
                    {
                        float f = Mathf.InverseLerp(keys[i - 1].Item1, keys[i].Item1, t);
                        // Smoothstep of f: at f = 0.5 this is 0.5, at f = 0.25 it is about 0.156,
                        // so limbs ease in and out of each waypoint.
                        f = f * f * (3f - 2f * f);                   // smoothstep: limbs ease in and out
                        return Vector3.LerpUnclamped(keys[i - 1].Item2, keys[i].Item2, f);
                    }
                // Past the last key the limb holds the final waypoint.
                return keys[keys.Count - 1].Item2;
            }

            public float Start => keys.Count > 0 ? keys[0].Item1 : 0f;
            public float End => keys.Count > 0 ? keys[keys.Count - 1].Item1 : 0f;
        }

        public class Evt { public float t; public System.Action<MoveCtx> fn; }
    }

    /// Mutable state handed to move events. World-space helpers turn fighter-local meters into space.
    public class MoveCtx
    {
        public Unit self, target;
        public Vector3 fwd, right;          // fighter-local axes in world space
        public bool dark, connected;
        public float damageScale = 1f;
        /// Per-hit callback: fn(victim, contact point, heavy).
        public System.Action<Unit, Vector3, bool> onHit;
        /// Per-hit presentation override: fn(ctx, limb, world point, heavy) replaces the default impact burst.
        public System.Action<MoveCtx, Limb, Vector3, bool> hitFx;
        /// When the melee gore check fails on a heavy strike, route it through Brutal.Hurt.
        public bool goreKills;

        /// <summary>
        /// Falls back to the unit transform when there is no main rig, so positions still resolve.
        /// </summary>
        public Vector3 Origin => self.data.mainRig ? self.data.mainRig.position : self.transform.position;
        public Vector3 World(Vector3 local) => Origin + right * local.x + Vector3.up * local.y + fwd * local.z;
        /// Direction-only conversion (no translation), for velocities and knockback.
        public Vector3 Dir(Vector3 local) => right * local.x + Vector3.up * local.y + fwd * local.z;

        /// The fighter's physical rigidbody for a limb.
        public Rigidbody Rb(Limb l)
        {
            var d = self.data;
            Transform tr = null;
            switch (l)
            {
                case Limb.RHand: tr = d.rightHand; break;
                case Limb.LHand: tr = d.leftHand; break;
                case Limb.RFoot: tr = d.footRight; break;
                case Limb.LFoot: tr = d.footLeft; break;
                case Limb.Head: tr = d.head; break;
                case Limb.Torso: tr = d.torso; break;
            }
            // Uses the limb's own rigidbody, else the nearest parent one; returns null when the
            // limb transform is missing.
            var rb = tr ? tr.GetComponent<Rigidbody>() : null;
            return rb || !tr ? rb : tr.GetComponentInParent<Rigidbody>();
        }

        /// <summary>
        /// A dash is a zero-spin knock applied to the fighter itself.
        /// </summary>
        public void Dash(Vector3 local) => Combat.Knock(self, Dir(local), 0f);
        /// Snap the torso around world-up (deg/s): windup coil-back and follow-through unwind.
        public void Twist(float yawDegPerSec)
        {
            var rb = Rb(Limb.Torso);
            if (rb) rb.AddTorque(Vector3.up * yawDegPerSec * Mathf.Deg2Rad, ForceMode.VelocityChange);
            var mr = self.data.mainRig;
            // The main rig gets 60% of the torso's yaw change, so the body follows the twist but
            // less sharply.
            if (mr) mr.AddTorque(Vector3.up * yawDegPerSec * Mathf.Deg2Rad * 0.6f, ForceMode.VelocityChange);
        }

        /// Local strike check: limb within reach of the opponent's chest -> damage, knock, impact FX.
        public bool Strike(Limb limb, float reach, float damage, Vector3 knockLocal, bool heavy, bool launch, float spin)
        {
            if (!Combat.Alive(target)) return false;
            var rb = Rb(limb);
            var limbPos = rb ? rb.position : Origin;
            var chest = Combat.Chest(target);
            // Connects if the limb is within reach of the chest, or if the bodies are within reach
            // plus 0.4 m; the second test keeps close-range hits from whiffing when the limb is
            // out of place.
            if (Mathf.Min((limbPos - chest).magnitude, (Origin - Combat.Pos(target)).magnitude - 0.4f) > reach) return false;
            // The impact point sits 65% of the way from limb to chest, near the victim's surface.
            var point = Vector3.Lerp(limbPos, chest, 0.65f);
            var kdir = Dir(knockLocal);
            // A knock vector shorter than 0.1 m falls back to facing direction so damage always
            // has a direction.
            Combat.Damage(target, damage * damageScale, kdir.sqrMagnitude > 0.01f ? kdir.normalized : fwd, self);
            if (launch) Combat.Launch(target, kdir, self, spin);
            else Combat.Knock(target, kdir, spin);
            if (hitFx != null) hitFx(this, limb, point, heavy);
            else
            {
                FxLib.Spawn(dark ? (heavy ? "impact_dark_heavy" : "impact_dark") : (heavy ? "impact_heavy" : "impact"),
                    point, Quaternion.LookRotation(fwd), heavy ? 1.1f : 0.8f);
                // Heavy kick strike: the deep blunt kick bass with the low bone-thud layered.
                if (heavy && (limb == Limb.RFoot || limb == Limb.LFoot))
                {
                    if (Sfx.Has("kick_heavy"))
                    {
                        Sfx.Play("kick_heavy", point, 0.85f, UnityEngine.Random.Range(0.94f, 1.06f), 6f, 160f, false, null, 0.75f, 0.02f);
                        if (Sfx.Has("bone_hit_0")) Sfx.Play(UnityEngine.Random.value < 0.5f ? "bone_hit_0" : "bone_hit_1", point, 0.55f, UnityEngine.Random.Range(0.95f, 1.1f), 6f, 160f, false, null, 0.75f, 0.05f);
                    }
                    else Sfx.Punch(point, true, 0.8f);
                }
                else Sfx.Punch(point, heavy, 0.8f);
            }
            ScreenFx.Shake(point, heavy ? 2.4f : 0.5f);
            // Heavy strikes that don't trigger a melee gore effect still hurt through Brutal.Hurt.
            if (goreKills && !Brutal.Melee(target, point, kdir, heavy, self) && heavy)
                Brutal.Hurt(target, point, kdir);
            // Set only after a hit lands, so callers can check it after the move to see whether
            // anything connected.
            connected = true;
            onHit?.Invoke(target, point, heavy);
            return true;
        }
    }

    /// Drives one PhysMove on a unit: resolves the target once at start and holds it, steers the pelvis toward
    /// it, and ticks events/limb drivers in fixed step.
    public class MovePlayer : MonoBehaviour
    {
        public bool Playing => current != null;
        public MoveCtx Ctx => ctx;
        public bool goreKills;      // propagated into each move's MoveCtx
        Unit unit;
        PhysMove current;
        MoveCtx ctx;
        float t, speed = 1f;
        int nextEvt;

        void Awake() => unit = GetComponent<Unit>();

        static public MovePlayer On(Unit u) { var p = u.GetComponent<MovePlayer>(); return p ? p : u.gameObject.AddComponent<MovePlayer>(); }

        /// Run `m` to completion or interruption; Ctx can be inspected afterwards. Yields once per FixedUpdate.
        public IEnumerator Play(PhysMove m, Unit target, bool dark = false, float damageScale = 1f, float speedMul = 1f,
            System.Action<Unit, Vector3, bool> onHit = null, System.Action<MoveCtx, Limb, Vector3, bool> hitFx = null)
        {
            if (!unit || !unit.data) yield break;
            current = m; t = 0f; nextEvt = 0; speed = speedMul;
            // Events are sorted in place on the shared move, so the forward cursor in FixedUpdate
            // fires them in time order.
            m.events.Sort((a, b) => a.t.CompareTo(b.t));
            // A fresh context per play keeps connected and callbacks from leaking between moves.
            ctx = new MoveCtx { self = unit, target = target, dark = dark, damageScale = damageScale, onHit = onHit, hitFx = hitFx, goreKills = goreKills };
            // Facing axes are set before the first fixed step so events at time zero see valid
            // axes.
            UpdateFrame();
            var wait = new WaitForFixedUpdate();
            // Ends on completion, on the unit dying or being destroyed, or when another Play or
            // Stop replaces the current move.
            while (current == m && t < m.duration && unit && unit.data && !unit.data.Dead)
                yield return wait;
            // Clears only its own move, so a newer move started meanwhile is left running.
            if (current == m) current = null;
        }

        public void Stop() => current = null;

        void UpdateFrame()
        {
            // Hold facing on the target resolved at move start.
            Vector3 f;
            if (Combat.Alive(ctx.target)) { f = Combat.Pos(ctx.target) - ctx.Origin; f.y = 0f; }
            else f = Combat.Forward(unit);
            // When the target is almost directly above or below, the horizontal vector is near
            // zero, so current forward is used instead.
            if (f.sqrMagnitude < 0.01f) f = Combat.Forward(unit);
            ctx.fwd = f.normalized;
            ctx.right = Vector3.Cross(Vector3.up, ctx.fwd);
        }

        void FixedUpdate()
        {
            if (current == null) return;
            if (!unit || !unit.data || unit.data.Dead) { current = null; return; }
            UpdateFrame();
            t += Time.fixedDeltaTime * speed;
            // Limb drivers (active window only).
            foreach (var tr in current.tracks)
            {
                // Tracks run from 0.02 s before their first key to 0.02 s after their last, so
                // pulls start and release cleanly.
                if (t < tr.Start - 0.02f || t > tr.End + 0.02f) continue;
                var rb = ctx.Rb(tr.limb);
                if (rb) Combat.Pull(rb, ctx.World(tr.Eval(t)), tr.k, tr.damp, tr.maxAccel);
            }
            // Keyframe events.
            while (nextEvt < current.events.Count && current.events[nextEvt].t <= t)
            {
                try { current.events[nextEvt].fn(ctx); }
                catch (System.Exception e) { NRPlugin.Log.LogWarning("move event: " + e.Message); }
                nextEvt++;
            }
            // Pelvis steering toward the facing: yaw toward it, damped.
            var rig = unit.data.mainRig;
            if (rig)
            {
                float yaw = Vector3.SignedAngle(Combat.Forward(unit), ctx.fwd, Vector3.up);
                // Yaw error is clamped to ±60 degrees before scaling, capping the turn push, and
                // the angular-velocity term damps overshoot.
                rig.AddTorque(Vector3.up * Mathf.Clamp(yaw, -60f, 60f) * 0.35f - Vector3.up * rig.angularVelocity.y * 2.5f,
                    ForceMode.Acceleration);
            }
        }
    }
}
