using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace NR.Hero {
    // Live ragdoll drive. The hero's skeleton ragdolls (no control, falls limp where the
    // sword/punch pushed it - needs more than an offscreen look) AND the intent is tracked
    // (poses/anims/gestures/holding needs the synced bone, else it flops). Resolution:
    // regular solid rigidbodies at the synced pose, servo'd every fixed step, then STOLEN
    // from the rag so it stops simulating them - avatarBody -1 alone is not enough
    // (Transfo.CurrentState==Rigidbody keeps the rag running, the hero stays limp).
    // With the sword aimed, zero holding means nothing else steers the 90deg torso turn,
    // so the turn runs the rag: legs locked, yaw off the velocity head - the turn pose is
    // whatever the body actually does. Posing walking + a true turn = the ragdoll walks -
    // the Witcher itself has only one walk (WitcherCombat.walkTowardsTarget succeeds on
    // arrival or stall and always swings the attack), so no sequence or void ends there.
    // Events (heavy/spin/mimo/hilco) pose the body for the event; a punch finished in the
    // body is a lift + release, no rag.
    public class JellyDrive : MonoBehaviour {
        // Bone name per part - indices into a rig's Bottom clone.
        static readonly string[] Parts = { "Hip", "Torso", "Head", "Arm_Left", "Elbow_Left",
            "Arm_Right", "Elbow_Right", "Leg_Left", "Knee_Left", "Leg_Right", "Knee_Right" };
        /// <summary>
        /// Rag bone index for each entry of Parts; rag[Bone[i]] must be the transform under that
        /// part's rigidbody, or Setup fails.
        /// </summary>
        static readonly int[] Bone = { 0, 1, 3, 4, 5, 7, 8, 10, 11, 13, 14 };
        // What each part leans against. Head: the torso squeezes it into a twist and the
        // pose servo has no twist limit; the body levels it balanced under the torso.
        static readonly int[] Up = { -1, 0, 1, 1, 3, 1, 5, 0, 7, 0, 9 };
        // Where a part's hinge axis can be measured: along the bone to the next one.
        static readonly int[] Tip = { -1, -1, -1, 5, 6, 8, 9, 11, 12, 14, 15 };
        // Per-part drive frequency. Torso/Hip hard: the kick torques and the lowered hip
        // spring only beat what the torso out-springs. The feet far higher: the foot is a
        // short lever on the long shin, the shin on the joint, so the ankle is where the
        // torso's leverage actually stops - soft knees and feet look like sickness, not
        // inertia, and Mime/Leg event kicks snap back into pose in well under a second.
        // Scaled by JellyDrive.SpeedScale - a faster body is stiffer, the same as up-front.
        static readonly float[] Freq = {
            34f /*Hip*/, 32f /*Torso*/, 18f /*Head*/,
            28f /*L arm*/, 30f /*L elbow*/, 28f /*R arm*/, 30f /*R elbow*/,
            34f /*L leg*/, 36f /*L knee*/, 34f /*R leg*/, 36f /*R knee*/,
        };
        public static float SpeedScale = 1f; // the pose servo's stiffness: RunSpeed here
        public static float Damping = 0.75f; // the resting servo's damping; a punch is flatter
        public static float CarryFreq = 9f;  // the twist-only carry pull's decay rate (1/s) - the animation owns the arms, so this is pocket room only
        public static float Reaction = 0.3f;  // counter-torque on what the body is keyed to (0 off):
                                              // the legs are keyed to the hip it carries, the arms
                                              // to the torso, a punching arm to the torso's twist
        public static float PunchSpeed = 0.5f; // keyframe playback rate for a punch the body follows
        public static float PunchDamping = 0.35f;  // ...and its drive's flatter damping
        public static float HeavyPunchSpeed = 1.35f;  // HeavyPunch: a tall speed-up, a stiffer drive, and more of
        public static float HeavyPunchDamping = 0.6f; // the arm read as an animation overlay (the arms only)
        public static float ArmRate = 14f; // a held-weapon arm's hinge read rate (1/s) - the animation owns the aim,
        public static float ArmGrip = 0.5f; // not a drive the springs fight
        public static float FirmRate = 1.5f; // Firm: how much harder the arms drive toward the animation
        public static float FirmGrip = 0.85f; // ...and how much more they resist the game's own driving
        public static float ShoulderOpen = 85f; // deg: the game's shoulder values when the body runs the torso for itself
        public static float StepFreq = 16f;  // the leg pull while a human-typed step is underway: off its own
                                             // singularities it is a free stiff spring at the feet
        const float MaxSpin = 1800f;      // rad/s buff: every joint drive is clamped here
        const float MaxCarry = 220f;      // clampForce for the twist carry pull
        /// <summary>
        /// All eleven-slot arrays are indexed the same way as Parts.
        /// </summary>
        Rigidbody[] rb = new Rigidbody[11];
        Quaternion[] off = new Quaternion[11];
        // Direction each non-root part's hinged angle is measured along, in its own local
        // space: the game's own joint axis signed to the bend face (bone direction when the
        // values give no limit - the root's slots stay unused).
        Vector3[] along = new Vector3[11];
        Vector3[] hingeAxis = new Vector3[11];
        Quaternion[] want = new Quaternion[11];            // per frame, for ticksToward
        Quaternion[] wantPrev = new Quaternion[11];
        Vector3[] wantSpin = new Vector3[11];              // its own rate per part
        float[] wantBend = new float[11];                  // the hinged angle's measured rate, for the Firm grip
        float[] bendRate = new float[11];
        Quaternion hipFromTorso = Quaternion.identity;
        // A punch the body follows: the swung fist's mass eases down so the counter
        // doesn't shove the arm off the animation (restored the instant the punch ends);
        // the legs animate too so the body's `walking` reads as walking.
        List<Rigidbody> fists = new List<Rigidbody>();
        List<float> fistMass = new List<float>();
        List<Behaviour> legAnim = new List<Behaviour>();
        List<Behaviour> armAnim = new List<Behaviour>();
        // Free-yaw: the game pins each shoulder's Z to ±10° at unit creation so the aim
        // drive (ArmsRightRotation) cannot lay the weapon flat - it clamps each arm
        // separately, so weapon crossover (right hand into the body on a left-arm read)
        // clamps too. The body wants the full arc, and sets the pin back while an event
        // swings the arm across the body.
        ConfigurableJoint[] shoulder = new ConfigurableJoint[2]; // element: 0 left, 1 right
        ConfigurableJointMotion[] shoulderMotion = new ConfigurableJointMotion[2];
        SoftJointLimit[] shoulderLimit = new SoftJointLimit[2];
        public float Firm;                               // the current strength of the arms' overlay
        static bool IsArm(int k) { return k >= 3 && k <= 6; }

        HoldingHandler holding;
        RotationHandler turning;
        Behaviour posing; // game's PoseHandler (no ref; disabled reflectively)
        bool freed, turnFreed, armsFreed;
        bool found;
        /// <summary>
        /// Time of the last Capture; -1 means never or released, so the 0.15 s freshness test fails
        /// and FixedUpdate hands the body back.
        /// </summary>
        float captured = -1f;
        bool airborne;         // grounded: the per-part gravity counter keeps the rag on the ground
        bool carryFlat;        // straight move: no legs (the punch can still kick the air)
        bool loose;            // the punch was finished in the body: the pocket, not the timed straight-line pull
        bool heavyPunch;       // ...and it is the Power Punch
        public bool Loose;     // the carry pull stays off (unless the move is a straight one)
        public bool StepOn;          // simulates walking's clock:
        public Vector3 StepTo;       // SyncView's real physics mover erodes the hips on the bumps and the legs
                                     // follow the sink, so the clock asks for the spot instead of the tick
        Unit unit;

        public bool Setup(Unit u, Transform[] rag) {
            unit = u;
            found = false;
            // A false return leaves found false, so Ready, Part and Capture stay inert until a
            // later Setup succeeds.
            if (!u || rag == null) return false;
            holding = u.GetComponentInChildren<HoldingHandler>();
            // PoseHandler (not public) is the thing that still poses the body while frozen -
            // disabling it is what actually makes the ragdoll this class's, same trick as the
            // sec 78 build.
            posing = null;
            var all = u.GetComponentsInChildren<MonoBehaviour>();
            for (int i = 0; i < all.Length; i++) {
                // Matched by type name because the type is not referenced directly; the first
                // match wins.
                if (all[i] != null && all[i].GetType().Name == "PoseHandler") { posing = all[i]; break; }
            }
            turning = u.GetComponentInChildren<RotationHandler>(); // the sword-turn ragdoll's custom yaw
            var rigs = Combat.Rigs(u);
            for (int i = 0; i < Parts.Length; i++) {
                rb[i] = null;
                var tr = rag[Bone[i]];
                // Any missing rag bone or part rigidbody aborts the whole setup, leaving earlier
                // slots filled but found false.
                if (tr == null) return false;
                foreach (var r in rigs) {
                    if (r != null && r.name == Parts[i] && tr.IsChildOf(r.transform)) { rb[i] = r; break; }
                }
                if (rb[i] == null) return false;
                // Offset from the rigidbody to its rag bone, so a pose rotation times Inverse(off)
                // gives the rotation the rigidbody should have.
                off[i] = Quaternion.Inverse(rb[i].rotation) * tr.rotation;
                // The hinge axis in each bone's own space: the part dangles from the one
                // above it, so it swings along the bone - and about the along cross the
                // game's own joint axis × bend face, which is how that joint motors this
                // part for itself the rest of the game.
                // An angle measured along the bone has one way to grow; the hinged angle
                // grows about the game's own joint axis in whichever sense its limits
                // signed the bend face for - read that sense off the limit, don't guess it.
                var js = rb[i].GetComponent<ConfigurableJoint>();
                // The joint axis is flipped to -1 only when the high X limit is at most 0.5 and
                // the low X limit is below -0.5; parts with no ConfigurableJoint fall back to
                // Vector3.right.
                hingeAxis[i] = js != null ? js.axis
                    * (js.highAngularXLimit.limit > 0.5f || js.lowAngularXLimit.limit >= -0.5f ? 1f : -1f)
                    : Vector3.right;
                along[i] = Vector3.zero;
                if (Tip[i] >= 0 && rag[Tip[i]] != null) {
                    var d = rag[Tip[i]].position - tr.position;
                    // Stored in the part's local space so it can be re-rotated by the live or
                    // wanted rotation each step; a zero-length bone leaves along at zero, which
                    // selects the full-rotation servo.
                    if (d.sqrMagnitude > 1e-6f) along[i] = Quaternion.Inverse(rb[i].rotation) * d.normalized;
                }
            }
            // Hip rotation relative to the torso at setup; Capture uses it to derive the wanted
            // hip from the synced torso.
            hipFromTorso = Quaternion.Inverse(rb[1].rotation) * rb[0].rotation;
            int[] sj = { 3, 5 };                              // left, right: the shoulder parts
            for (int k = 0; k < 2; k++) {
                shoulder[k] = rb[sj[k]].GetComponent<ConfigurableJoint>();
                if (shoulder[k] != null) {
                    // The game's original Z motion and limit are kept so Free can restore them
                    // exactly.
                    shoulderMotion[k] = shoulder[k].angularZMotion;
                    shoulderLimit[k] = shoulder[k].angularZLimit;
                }
            }
            // The animation's scripts on the body bones: masses are too light to move the
            // body, so the arms and legs keep their game animation and the body lays the
            // springs under them (the witcher's exact set - legs + arms).
            legAnim.Clear();
            armAnim.Clear();
            // Only limbs (index 3 and up) are scanned; hip, torso and head scripts are never
            // toggled.
            for (int i = 3; i < Parts.Length; i++) {
                var bs = rb[i].GetComponents<MonoBehaviour>();
                for (int j = 0; j < bs.Length; j++) {
                    if (bs[j] != null && IsOwnAnim(bs[j].GetType().Name, IsArm(i)))
                        (IsArm(i) ? armAnim : legAnim).Add(bs[j]);
                }
            }
            var wh = u.data != null ? u.data.weaponHandler : null;
            fists.Clear(); fistMass.Clear();
            // Right and left weapon may share one rigidbody; the Contains check keeps a single
            // entry so its mass is saved and restored once.
            foreach (var weapon in new Component[] { wh != null ? wh.rightWeapon : null,
                 wh != null ? wh.leftWeapon : null }) {
                if (weapon == null) continue;
                var rbw = weapon.GetComponent<Rigidbody>();
                // fists and fistMass stay parallel lists; Free indexes both with the same i.
                if (rbw != null && !fists.Contains(rbw)) { fists.Add(rbw); fistMass.Add(rbw.mass); }
            }
            foreach (var weapon in new Component[] { wh != null ? wh.rightWeapon : null,
                     wh != null ? wh.leftWeapon : null }) {
                if (weapon == null) continue;
                var ms = weapon.GetComponents<MonoBehaviour>();
                for (int i = 0; i < ms.Length; i++) if (ms[i] != null && (ms[i].GetType().Name == "Holdable" || ms[i].GetType().Name == "WeaponForceAnimation")) armAnim.Add(ms[i]);
            }
            // The assignment makes found true and returns it in one step.
            return found = true;
        }

        public bool Ready { get { return found && rb[0] != null; } }

        // Stop driving and let the body fall from whatever it last did - one floor, broken
        // or not, every fall ends the same way.
        public void Release() { captured = -1f; Loose = false; }
        public Rigidbody Part(int k) { return (found && k >= 0 && k < rb.Length) ? rb[k] : null; }
        public static int PartUp(int k) { return (k >= 0 && k < Up.Length) ? Up[k] : -1; }
        // A body-animation script: the bones' own anim scripts are light (they move the
        // bone, not the body), so the body keeps them at full speed - only the updates
        // past the body mass's current stiffness ride through the ramp.

        static bool IsOwnAnim(string type, bool arm) {
            return type == "CurveAnimation" || type == "AnimationJoint"
                || (arm && (type.StartsWith("Hand") || type.StartsWith("Arm")));
        }
        // Angle about the body's up between where it points and where the pose wants it
        // (degrees, + = needs to turn +y) - what the body turn is still owed. The root
        // has no hinge axis, so its rotation about y is measured directly.
        public float YawErr() {
            if (!found || rb[1] == null) return 0f;
            // The torso's real facing, in the same rigidbody space as want, flattened to the ground plane
            // so only yaw is compared.
            var a = rb[1].rotation * Vector3.forward;
            a.y = 0f;
            var b = want[1] * Vector3.forward;
            b.y = 0f;
            // A torso pointing almost straight up or down gives no usable heading, so no yaw error
            // is reported.
            if (a.sqrMagnitude <= 1e-4f || b.sqrMagnitude <= 1e-4f) return 0f;
            return Vector3.SignedAngle(a, b, Vector3.up);
        }
        public float ErrDeg { get; private set; }
        public float ErrHip { get; private set; }
        readonly float[] errPart = new float[11];
        // Per-part: named tolerances are four numbers against an eleven-torque pose.
        public string ErrParts {
            // Smoothed per-part error in whole degrees, comma-separated in Parts order.
            get { return string.Join(",", System.Array.ConvertAll(errPart, x => x.ToString("F0"))); }
        }
        // The avatar pose, frozen: never null, so events can always diff.
        // Move timing is the CALLER'S - the body may run on stock knee pins while every joint
        // is free (Posed requires that), so the straight-line pocket is released on the move's
        // own clock (AbilityGestures.move), not read from the pins.
        public void Capture(HeroAvatar a, float stand, float dt, bool move, bool punch, bool heavy = false) {
            if (!found || a == null) return;
            var ta = a.transform.position;
            var hip = a.B[0] != null ? a.B[0].position : ta;
            // Scales the hip's height above the avatar root by 1/stand, with stand floored at 0.2;
            // e.g. hip 0.5 above root with stand 0.5 puts the target 1.0 above.
            var pos = ta + (hip - ta) / Mathf.Max(0.2f, stand);
            // A gap of more than 0.15 s since the last capture counts as a fresh start, so rates
            // are zeroed rather than differenced across the gap.
            bool first = Time.time - captured > 0.15f;
            for (int i = 0; i < Parts.Length; i++) {
                var tr = a.B[Bone[i]];
                if (tr == null) continue;
                // The SYNCED hip decides the body's heading: its lean is its own (every
                // move banks it, Jab's snap is 16deg) and letting it into the servo would
                // lean the body with the move.
                want[i] = i == 0 && a.B[1] != null
                    ? a.B[1].rotation * Quaternion.Inverse(off[1]) * hipFromTorso
                    : tr.rotation * Quaternion.Inverse(off[i]);
                // The torque is the same spring the servo computes - per part it carries
                // its own rate, from want's difference over the capture interval. ALL
                // parts (not just free ones): a held arm's drive chases want's difference,
                // so an undifferenced want leaves the arm at baseline spin and the hand
                // aim springs hard at whatever the pose's wrist direction jumps to.
                if (first || dt <= 1e-4f) wantSpin[i] = Vector3.zero;
                else wantSpin[i] = Spin(wantPrev[i], want[i], dt);
                // Stored unconditionally so the next capture differences against this one even
                // after a reset.
                wantPrev[i] = want[i];
            }
            // The hinged angles' measured rates: the held arm is driven by its HINGE, not by the
            // wrist's look, so the Firm grip tracks the angle it steers by (an arm is two hinges)
            for (int i = 4; i <= 6; i += 2) {
                float bent = Vector3.Angle(want[Up[i]] * along[Up[i]], want[i] * along[i]);
                // Degrees per second, clamped to ±2000 to stop one jumpy frame from spiking the
                // feed-forward.
                bendRate[i] = first || dt <= 1e-4f ? 0f : Mathf.Clamp((bent - wantBend[i]) / dt, -2000f, 2000f);
                wantBend[i] = bent;
            }
            // The body's own velocity (the silhouette's, smoothed over the capture
            // interval): the clock only rewrites the spot in bulk, downhill from it.
            hipWantV = first || dt <= 1e-4f ? Vector3.zero
                : Vector3.ClampMagnitude((pos - hipWantPrev) / dt, 40f);
            hipWant = hipWantPrev = pos;
            // Airborne only during a move whose root is more than 0.3 × scale above the floor;
            // FixedUpdate then cancels gravity on every part.
            airborne = move && ta.y > HeroLook.FloorAt(ta) + 0.3f * a.Scale;
            carryFlat = move;
            loose = punch;
            heavyPunch = punch && heavy;
            captured = Time.time;
        }

        Vector3 hipWant, hipWantPrev, hipWantV;

        // rad/s taking a to b in a Dt.s interval (the shortest way).
        static Vector3 Spin(Quaternion a, Quaternion b, float dt) {
            // The difference b·a⁻¹ is a world-space rotation, so the resulting angular velocity is
            // in world space too.
            var d = b * Quaternion.Inverse(a);
            float ang;
            Vector3 ax;
            d.ToAngleAxis(out ang, out ax);
            // ToAngleAxis returns 0..360; folding above 180 takes the short way, e.g. 350° becomes
            // -10°.
            if (ang > 180f) ang -= 360f;
            if (float.IsNaN(ax.x) || float.IsInfinity(ax.x)) return Vector3.zero;
            // Capped at 40 rad/s; a degenerate axis from a near-identity rotation yields zero spin
            // instead of NaN.
            return Vector3.ClampMagnitude(ax * (ang * Mathf.Deg2Rad / dt), 40f);
        }

        // Per-bone inertia, whatever frame the values are in (this Unity computes its own
        // eigenbasis: the rag's Foot_Left is (6600, 5925, 3482), and torquing a rigidbody
        // in principal-value form scaled every axis there - a free roll noted as a free
        // pitch).
        static Vector3 Torque(Rigidbody r, Vector3 acc) {
            // World frame of the principal axes; acceleration is taken into it, scaled per axis by
            // inertia, and rotated back, giving torque = I·α.
            var basis = r.rotation * r.inertiaTensorRotation;
            var local = Quaternion.Inverse(basis) * acc;
            local.Scale(r.inertiaTensor);
            return basis * local;
        }

        // The body's poses move the legs and arms, but those scripts alone are too light
        // to drive the body - without this the arms stop dead where the punch/event left
        // them while every other move keeps walking.
        void Free(bool on, bool turn, bool arms) {
            // Toggles happen only on change, so game components are not re-enabled every step.
            if (on != freed) {
                freed = on;
                if (holding != null) holding.enabled = !on;
                if (posing != null) posing.enabled = !on;
                foreach (var b in legAnim) if (b != null) b.enabled = !on;
                // The body runs the torso turn itself: the game's shoulder Z pin (±10deg
                // at unit creation) opens wide, and comes back the instant the body lets go.
                bool dead = unit != null && unit.data != null && unit.data.Dead;
                for (int k = 0; k < 2; k++) {
                    var j = shoulder[k];
                    if (j == null) continue;
                    if (on || dead) {
                        j.angularZMotion = ConfigurableJointMotion.Limited;
                        j.angularZLimit = new SoftJointLimit { limit = ShoulderOpen };
                    } else {
                        j.angularZMotion = shoulderMotion[k];
                        j.angularZLimit = shoulderLimit[k];
                    }
                }
            }
            // Arm and turn release are only allowed while the body is freed; both collapse back
            // when it is not.
            arms &= on;
            if (arms != armsFreed) {
                armsFreed = arms;
                foreach (var b in armAnim) if (b != null) b.enabled = !arms;
                // Fist mass is capped at 0.5 while the arms are freed and restored from the saved
                // value when they return.
                for (int i = 0; i < fists.Count; i++) if (fists[i] != null) fists[i].mass = arms ? Mathf.Min(fistMass[i], 0.5f) : fistMass[i];
            }
            turn &= on;
            if (turn != turnFreed) { turnFreed = turn; if (turning != null) turning.enabled = !turn; }
        }
        // The game's own shoulder values (for ShoulderConfigurableRotationConstrains):
        // the pin goes while the body owns the torso for itself. false = not a shoulder.
        public bool GameShoulder(ConfigurableJoint j, out ConfigurableJointMotion m, out SoftJointLimit l) {
            for (int k = 0; k < 2; k++)
                if (j != null && shoulder[k] == j) { m = shoulderMotion[k]; l = shoulderLimit[k]; return true; }
            m = ConfigurableJointMotion.Limited; l = default(SoftJointLimit);
            return false;
        }
        /// <summary>
        /// Puts every game component and shoulder limit back when this component turns off.
        /// </summary>
        void OnDisable() { Free(false, false, false); }

        void FixedUpdate() {
            // Requires a capture within 0.15 s, so the drive stops on its own one step after
            // Capture stops being called.
            bool on = found && Time.time - captured <= 0.15f  // stale freeze = a teleport: leave the ragdoll alone
                && unit != null && unit.data != null && !unit.data.Dead && rb[0] != null;
            Free(on, on && carryFlat,  on && !loose);
            if (!on) return;
            // The body carries and steers; none of it drives a punch - that's the animation's
            // (the game's own punch event is described as "kind of flat" and falls to the
            // rag). A move comes free the instant its pose does.
            // The hip carries unless a punch is animating the body: most real punches lift
            // the fist by twisting the torso into the swing (the arms hang off it), but the
            // Jab's arm is a drop-forward - the bare arm plus a pocket trembles at 3Hz, so
            // the punch pauses the carry and releases to inertia with the arms.
            var p = hipWant - rb[0].position;
            var hvel = hipWantV - rb[0].velocity;
            if (carryFlat) {
                // No mover teleport fires outside a Move_ clip - but a blink racing the
                // read poses the body the full stride, and the servo pulls back over the
                // frames between; the pocket would fling it. Blink-sized gaps jump once.
                if (p.sqrMagnitude > 9f) { Combat.Teleport(unit, p, false); p = Vector3.zero; }
            } else if (StepOn) {
                // A human walking: report pulled to where the hero's going. posto walks to
                // a point, then the leg servo has to strain past every sink on the way -
                // 2gain overshoot, and walking never ends. This one stops on the spot.
                float wfreq = StepFreq / CarryFreq;
                p.x = (StepTo.x - rb[0].position.x) * wfreq * wfreq;
                p.z = (StepTo.z - rb[0].position.z) * wfreq * wfreq;
                hvel.x = -rb[0].velocity.x * wfreq;
                hvel.z = -rb[0].velocity.z * wfreq;
            } else { p.x = p.z = 0f; hvel.x = hvel.z = 0f; } // the move owns the straight-line axes
            // The overlay's strength: the game holds each move's arms only briefly, so these hold
            // the frames between too - the whole body (legs and punch both read Firm)
            float errSum = 0f;
            for (int i = 0; i < Parts.Length; i++) {
                var r = rb[i];
                // Every free part - any hold, including a punch's - gets its drive;
                // if the body is moving fast its arm is off by the Dt.s velocity lag and
                // a still spring winds it all the way back.
                if (r == null || r.isKinematic) continue;
                Quaternion cond; Vector3 acc = wantSpin[i], avDiff = r.angularVelocity;
                float bend; Vector3 axis;
                if (along[i] != Vector3.zero) {
                    // The tip always LANDS on the pose's, but NEVER spins about its own bone - for
                    // ANY part with a tip on us, including the ones deeper in the chain: their
                    // hinge axis measured from want's relative orientation carries a residual twist
                    // component the pose is not an error
                    var dir = r.rotation * along[i];
                    var tip = want[i] * along[i];
                    cond = Quaternion.FromToRotation(dir, tip);
                    // Feed-forward spin about the target bone direction is dropped, and measured
                    // spin about the live bone, so twist is neither driven nor damped.
                    acc -= Vector3.Dot(acc, tip) * tip;
                    avDiff -= Vector3.Dot(avDiff, dir) * dir;
                } else {
                    cond = want[i] * Quaternion.Inverse(r.rotation);
                }
                cond.ToAngleAxis(out bend, out axis);
                // Degrees, folded to ±180 so the spring takes the short way.
                if (bend > 180f) bend -= 360f;             // the shortest way round, ±180
                errSum += Mathf.Abs(bend);
                errPart[i] = Mathf.Lerp(errPart[i], Mathf.Abs(bend), 0.2f);
                // Held arms outside a punch get their angular velocity set directly rather than a
                // torque; parts without a bone direction always use the spring.
                if (!float.IsNaN(axis.x) && !float.IsInfinity(axis.x) && IsArm(i) && !loose && along[i] != Vector3.zero) {
                    // The animation owns the arm: it drives the HINGED angle (not the wrist's look), AT
                    // its own rate (fed forward, no lag), so the arm follows the animation and keeps
                    // past its end; the spring adds only a small grip raised to Firm for the steer moves
                    var bone = r.rotation * along[i];
                    // The current spin about the bone is kept untouched and added back after the
                    // blend.
                    var baseA = Vector3.Dot(r.angularVelocity, bone) * bone;   // the bone's own spin, kept
                    float grip = ArmRate * (1f + FirmRate * Firm);
                    Vector3 av;
                    if (i == 4 || i == 6) {                           // an elbow bends between bone and
                        var lower = rb[Up[i]]; var pb = lower.rotation * along[Up[i]];   // this forearm:
                        float been = Vector3.Angle(pb, bone), aim = Vector3.Angle(want[Up[i]] * along[Up[i]], want[i] * along[i]);
                        var bAxis = Vector3.Cross(pb, bone);
                        // With bone and upper arm nearly parallel the cross product vanishes, so
                        // the stored hinge axis in world space is used instead.
                        bAxis = bAxis.sqrMagnitude > 1e-4f ? bAxis.normalized : r.rotation * hingeAxis[i];
                        // Upper-arm velocity plus a hinge rate: the angle gap times grip, plus the
                        // captured bend rate scaled by Firm.
                        av = lower.angularVelocity + bAxis * ((aim - been) * Mathf.Deg2Rad * grip + bendRate[i] * Mathf.Deg2Rad * Firm);
                        errPart[i] = Mathf.Lerp(errPart[i], Mathf.Abs(aim - been), 0.2f);
                    } else {
                        av = axis * (bend * Mathf.Deg2Rad * grip) + acc;
                    }
                    // Blends toward the target by ArmGrip at Firm 0 up to FirmGrip at Firm 1, not
                    // an outright overwrite.
                    r.angularVelocity = Vector3.Lerp(r.angularVelocity, Vector3.ClampMagnitude(av, 40f) + baseA, Mathf.Lerp(ArmGrip, FirmGrip, Firm));
                } else if (!float.IsNaN(axis.x) && !float.IsInfinity(axis.x)) {
                    // A light punch slows and softens the arms and torso; a heavy punch speeds and
                    // stiffens only the arms.
                    bool lpun = loose && !heavyPunch && (IsArm(i) || i == 1);
                    bool hpun = loose && heavyPunch && IsArm(i);
                    float fr = Freq[i] * SpeedScale * (lpun ? PunchSpeed : hpun ? HeavyPunchSpeed : 1f);
                    float dam = lpun ? PunchDamping : hpun ? HeavyPunchDamping : Damping;
                    // Per-part torque at the drive's own frequency
                    var torque = axis * (bend * Mathf.Deg2Rad * fr * fr)
                        + (acc - avDiff) * (2f * dam * fr)
                        + acc * r.angularDrag;  // stone extra angular drag
                    // Clamped as angular acceleration before conversion to torque, so heavier
                    // parts still reach the same cap.
                    var tq = Torque(r, Vector3.ClampMagnitude(torque, MaxSpin));
                    r.AddTorque(tq, ForceMode.Force);
                    // Equal and opposite on what the body is keyed to: legs to the hip the
                    // carry swings, arms to the torso, a punching arm to the torso's winding.
                    var up = Up[i] >= 0 ? rb[Up[i]] : null;
                    if (up != null && !up.isKinematic && Reaction > 0f)
                        up.AddTorque(-tq * Reaction * (hpun ? 0.3f : 1f), ForceMode.Force);
                }
                // Loose skips the carry force for every part unless a straight move is running.
                if (Loose && !carryFlat) continue;
                // The hip position carry is script-driven, not stat-driven: the game's stat reading
                // put Knockback/Lift at near zero, so the clock's RootOffset target was TRIPLED here AND
                // gravity cancelled while airborne - the ground holds it like the rest of the body weight.
                // (The skeleton is not rescaled, so the move's own hip initial assignment stays a physics
                // step and the carry lands in a frame or two)
                var f = p * (CarryFreq * CarryFreq) + hvel * (1.6f * CarryFreq)
                    + (carryFlat ? hipWantV * r.drag : Vector3.zero);
                // Only when airborne: gravity is cancelled on each gravity-affected part so the
                // carry alone holds height.
                if (airborne) f -= Physics.gravity * (r.useGravity ? 1f : 0f);
                // Acceleration mode, so the clamp of 220 applies equally regardless of part mass.
                r.AddForce(Vector3.ClampMagnitude(f, MaxCarry), ForceMode.Acceleration);
            }
            // Mean absolute error over all parts, smoothed; skipped parts still count in the
            // divisor with zero error.
            ErrDeg = Mathf.Lerp(ErrDeg, errSum / Parts.Length, 0.2f);
            ErrHip = Mathf.Lerp(ErrHip, p.magnitude, 0.2f);
        }
    }
}
