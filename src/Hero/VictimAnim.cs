/*
 * Plays an animation clip on a victim's ragdoll. Setup finds the skinned bones and the 11 named
 * rigidbodies, records each body's offset to its bone and makes the bodies kinematic. Each
 * FixedUpdate, Pose rebuilds the 16-bone skeleton from the clip, and the bodies are moved there
 * after a short blend from their start pose. At release the kinematic flags are restored, and the
 * last step's motion becomes the bodies' velocity.
 */
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Anim;
using NR.Fx;

namespace NR.Hero
{
    /// <summary>
    /// Drives a victim's ragdoll bodies kinematically along an animation clip,
    /// then hands them back to physics at the clip's "apex" event (or its end)
    /// with the velocity the animation gave them.
    /// </summary>
    public class VictimAnim : MonoBehaviour
    {
        public static bool Play(Unit v, string clipName, Vector3 attacker,
            float power = 1f) => Play(v, clipName, attacker, power, false);

        /// <summary>
        /// fromDown: also start when the victim is already close to the ground.
        /// </summary>
        public static bool Play(Unit v, string clipName, Vector3 attacker, float power, bool fromDown)
        {
            // Every failure before Setup's kinematic loop leaves the bodies untouched, and the new
            // component is destroyed while not live.
            if (!v || !v.data || v.data.Dead || string.IsNullOrEmpty(clipName)) return false;
            var clip = AnimClip.Get(clipName);
            if (clip == null) return false;
            var old = v.GetComponent<VictimAnim>();
            // Any running playback is released first, so one victim drives one clip.
            if (old) old.Release();
            var a = v.gameObject.AddComponent<VictimAnim>();
            if (!a.Setup(v, clip, attacker, power, fromDown)) { Destroy(a); return false; }
            return true;
        }

        /// <summary>
        /// Moves the clip's origin so that the clip-local point lands on the given
        /// world point, optionally turning the facing, and keeps a looping clip held.
        /// </summary>
        public static void Anchor(Unit v, Vector3 local, Vector3 world, Vector3 face)
        {
            var a = v ? v.GetComponent<VictimAnim>() : null;
            if (!a || !a.live) return;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f) a.yaw = Quaternion.LookRotation(face.normalized, Vector3.up);
            // Places ground so that the clip-local point lands on world once scaled and turned:
            // with local (0,0,1), identity yaw, scale 1 and world (5,0,5), ground becomes (5,0,4).
            a.ground = world - (a.yaw * local) * a.scale;
            // Keeps a looping clip alive past its release time for 0.25 s, so callers must keep
            // calling Anchor to hold it.
            a.heldUntil = Time.time + 0.25f;
        }

        public static void Stop(Unit v)
        {
            var a = v ? v.GetComponent<VictimAnim>() : null;
            if (a) a.Release();
        }

        readonly Rigidbody[] rb = new Rigidbody[11];
        readonly bool[] wasKin = new bool[11];
        readonly Quaternion[] offRot = new Quaternion[11];
        readonly Vector3[] offPos = new Vector3[11];
        readonly Vector3[] startPos = new Vector3[11], lastPos = new Vector3[11], prevPos = new Vector3[11];
        readonly Quaternion[] startRot = new Quaternion[11], lastRot = new Quaternion[11], prevRot = new Quaternion[11];
        readonly Vector3[] rest = new Vector3[16];
        readonly Vector3[] fkPos = new Vector3[16];
        readonly Quaternion[] fkRot = new Quaternion[16];
        static readonly string[] Bodies =
        { "Hip","Torso","Head","Arm_Left","Elbow_Left","Arm_Right","Elbow_Right","Leg_Left","Knee_Left","Leg_Right","Knee_Right" };
        /// <summary>
        /// For each body, the bone that places it (PosBone) and the bone that turns it (RotBone);
        /// they differ only for the head body, which takes bone 3's rotation.
        /// </summary>
        static readonly int[] PosBone = { 0, 1, 2, 4, 5, 7, 8, 10, 11, 13, 14 };
        static readonly int[] RotBone = { 0, 1, 3, 4, 5, 7, 8, 10, 11, 13, 14 };
        /// <summary>
        /// Each bone's parent index is lower than its own, so one forward pass in Pose sees every
        /// parent before its children.
        /// </summary>
        static readonly int[] Parent = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
        /// <summary>
        /// The clip's rest hip height; SampleHip is applied as a displacement from it on top of the
        /// victim's own rest hip.
        /// </summary>
        static readonly Vector3 ClipHipRest = new Vector3(0f, 1.0757f, -0.047f);
        /// <summary>
        /// Seconds over which bodies ease from their captured pose into the clip.
        /// </summary>
        const float BlendIn = 0.07f;

        Unit unit;
        AnimClip clip;
        Vector3 ground;
        Quaternion yaw;
        float scale, t, releaseAt, power, heldUntil;
        int nextEvent;
        bool live;

        bool Setup(Unit v, AnimClip c, Vector3 attacker, float pw, bool fromDown)
        {
            unit = v; clip = c; power = pw;
            SkinnedMeshRenderer smr = null;
            foreach (var s in v.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s && s.bones != null && s.bones.Length >= 16 && s.sharedMesh) { smr = s; break; }
            if (!smr) return false;
            var bone = new Transform[16];
            var bind = smr.sharedMesh.bindposes;
            for (int i = 0; i < smr.bones.Length && i < bind.Length; i++)
            {
                var b = smr.bones[i]; if (!b) continue;
                int k = System.Array.IndexOf(AnimClip.BoneNames, b.name);
                if (k < 0) continue;
                bone[k] = b;
                // Column 3 of the inverse bind pose is the bone's origin in mesh space.
                rest[k] = bind[i].inverse.GetColumn(3);        // bone rest position from the bind pose
            }
            for (int k = 0; k < 16; k++) if (!bone[k]) return false;
            var rigs = v.GetComponentsInChildren<Rigidbody>();
            for (int i = 0; i < Bodies.Length; i++)
            {
                Rigidbody found = null;
                foreach (var r in rigs) if (r && r.name == Bodies[i]
                    && bone[PosBone[i]] && bone[PosBone[i]].IsChildOf(r.transform)) { found = r; break; }
                if (!found) return false;
                rb[i] = found;
            }
            scale = smr.transform.lossyScale.x;
            if (scale > 2.6f) return false;     // too large for the clip
            // A victim already lying low only starts when fromDown is set.
            var cur = rb[0].position;
            ground = Combat.Ground(cur + Vector3.up);
            // With a rest hip height of 1.0 and scale 1, a hip less than 0.55 above the ground
            // counts as already down.
            if (!fromDown && cur.y - ground.y < rest[0].y * scale * 0.55f) return false;
            var face = attacker - cur; face.y = 0;
            if (face.sqrMagnitude < 0.0001f) face = Combat.Forward(v);
            yaw = Quaternion.LookRotation(face.normalized, Vector3.up);
            // Remember each body's offset to its bone and make it kinematic for the playback.
            for (int i = 0; i < 11; i++)
            {
                var r = rb[i]; var b = bone[PosBone[i]];
                // These offsets are in the body's own frame, so FixedUpdate can rebuild body pose
                // from bone pose: rotation = bone × inverse(offRot), position = bone + rotation ×
                // offPos.
                offRot[i] = Quaternion.Inverse(r.rotation) * b.rotation;
                offPos[i] = Quaternion.Inverse(r.rotation) * (r.position - b.position);
                startPos[i] = lastPos[i] = prevPos[i] = r.position;
                startRot[i] = lastRot[i] = prevRot[i] = r.rotation;
                wasKin[i] = r.isKinematic; r.isKinematic = true;
            }
            // Physics takes over at the "apex" event, or at the end of the clip.
            releaseAt = clip.Length;
            foreach (var e in clip.Events) if (e.name == "apex") { releaseAt = e.t; break; }
            live = true;
            return true;
        }

        void Pose(float time)
        {
            // Forward kinematics of the clip, placed at ground and turned by yaw.
            var r = clip.SampleRoot(time);
            // SampleRoot's x and y are used as horizontal root travel and its z as extra yaw in
            // degrees.
            var y = yaw * Quaternion.Euler(0f, r.z, 0f);
            var hip = rest[0] + (clip.SampleHip(time) - ClipHipRest);
            fkRot[0] = y * clip.SampleRot(0, time);
            fkPos[0] = ground + yaw * new Vector3(r.x, 0f, r.y) * scale + y * hip * scale;
            for (int i = 1; i < 16; i++)
            {
                int p = Parent[i];
                fkRot[i] = fkRot[p] * clip.SampleRot(i, time);
                // Bone lengths come from the victim's rest pose times scale; only rotations come
                // from the clip.
                fkPos[i] = fkPos[p] + fkRot[p] * ((rest[i] - rest[p]) * scale);
            }
        }

        void FixedUpdate()
        {
            if (!live) return;
            if (!unit || !unit.data || unit.data.Dead) { Release(); return; }
            t += Time.fixedDeltaTime;
            Events();
            // Events fire before the release check, so one can end playback this step.
            if (!live) return;      // an event may have released
            // A looping clip keeps playing past releaseAt while Anchor keeps heldUntil ahead of
            // Time.time.
            if (t >= releaseAt && !(clip.Loop && Time.time < heldUntil)) { Release(); return; }
            Pose(t);
            // SmoothStep over BlendIn: at t 0.035 the bodies are halfway from their start pose.
            var k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / BlendIn));
            for (int i = 0; i < 11; i++)
            {
                var r = rb[i]; if (!r) continue;
                var q = fkRot[RotBone[i]] * Quaternion.Inverse(offRot[i]);
                var pos = fkPos[PosBone[i]] + q * offPos[i];
                if (k < 1f) { q = Quaternion.Slerp(startRot[i], q, k); pos = Vector3.Lerp(startPos[i], pos, k); }
                // The last two targets are kept so Release can turn them into velocities.
                prevPos[i] = lastPos[i]; prevRot[i] = lastRot[i];
                lastPos[i] = pos; lastRot[i] = q;
                r.MovePosition(pos); r.MoveRotation(q);
            }
        }

        void Events()
        {
            // Walks events in list order from nextEvent, so each fires once and the list must be
            // sorted by time.
            while (nextEvent < clip.Events.Count && clip.Events[nextEvent].t <= t)
            {
                var e = clip.Events[nextEvent++];
                if (e.name == "spit" && rb[2])
                {
                    var head = rb[2].transform;
                    var dir = yaw * Vector3.forward;
                    // Particle count grows with power: power 1 gives 20.
                    GoreFx.Spurt(head.position + dir * 0.12f * scale,
                        dir + Vector3.down * 0.3f, Vector3.zero, 0.04f, 3.5f,
                        Mathf.RoundToInt(14f * power + 6f));
                }
                else if (e.name == "body_impact" && rb[1])
                {
                    var p = rb[1].position + Vector3.up;
                    var g = Combat.Ground(p);
                    FxLib.Spawn("dust_ring", g, 0.5f * scale);
                    Sfx.Impact(g, 0.5f);
                }
            }
        }

        public void Release()
        {
            // A second call, or one after an event release, only destroys the component.
            if (!live) { Destroy(this); return; }
            live = false;
            var dt = Mathf.Max(0.0001f, Time.fixedDeltaTime);
            for (int i = 0; i < 11; i++)
            {
                var r = rb[i]; if (!r) continue;
                r.isKinematic = wasKin[i];
                if (r.isKinematic) continue;
                // Carry the animation's last motion over into the physics bodies.
                r.velocity = Vector3.ClampMagnitude((lastPos[i] - prevPos[i]) / dt, 30f);
                (lastRot[i] * Quaternion.Inverse(prevRot[i])).ToAngleAxis(out float ang, out var axis);
                // Rotations over 180° are taken the short way round, as a negative angle.
                if (ang > 180f) ang -= 360f;
                // A near-identity delta can give an invalid axis, so angular velocity is set only
                // for a usable axis. For example, 9° in 0.02 s gives about 7.9 rad/s, capped at
                // 20.
                if (!float.IsNaN(axis.x) && axis.sqrMagnitude > 0.5f)
                    r.angularVelocity = Vector3.ClampMagnitude(axis * (ang * Mathf.Deg2Rad / dt), 20f);
            }
            Destroy(this);
        }

        /// <summary>
        /// Restores the bodies' kinematic state if destroyed while still playing.
        /// </summary>
        void OnDestroy()
        {
            // Runs only when destroyed without Release: kinematic flags are restored but no
            // velocity is carried over.
            if (!live) return;
            live = false;
            for (int i = 0; i < 11; i++) if (rb[i]) rb[i].isKinematic = wasKin[i];
        }
    }
}
