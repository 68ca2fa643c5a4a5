/*
 * Base component for unit abilities in a TABS battle. Start binds it to the parent Unit and adds
 * it to All, and Update counts the cooldown down during battle. Subclasses gate their moves on
 * Ready or ReadySoon. A static busy map gives each unit at most one lock holder. TryLock claims
 * the lock, while Unlock, OnDisable and OnDestroy release it only when this ability holds it. The
 * remaining members read body parts and push rigidbodies through Combat.Pull or forces, and Hold
 * lowers the movement multiplier and later restores it.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using NR.Content;
using NR.Fx;
using NR.Hero;

namespace NR.Abilities
{
    public abstract class NRAbility : MonoBehaviour
    {
        /// <summary>Every ability alive.</summary>
        public static readonly List<NRAbility> All = new List<NRAbility>();

        /// <summary>
        /// Maps each unit to the ability holding its lock. A value may be a destroyed ability,
        /// which the checks below treat as free through Unity's bool conversion.
        /// </summary>
        private static readonly Dictionary<Unit, NRAbility> busy = new Dictionary<Unit, NRAbility>();
        /// <summary>
        /// Looked up lazily by InBattle and retried on each read while still null.
        /// </summary>
        private static GameStateManager gsm;

        protected Unit unit;
        protected DataHandler data;
        protected CharVisuals visuals;
        protected float cooldownLeft;
        protected bool Forced;
        /// <summary>
        /// foe and foeFrame cache the nearest-enemy search of TargetUnit for one frame; -1 means no
        /// search has run yet.
        /// </summary>
        private Unit foe;
        private int foeFrame = -1;

        /// <summary>
        /// Seconds that Start puts on the cooldown before the first use; 1 unless overridden.
        /// </summary>
        protected virtual float InitialCooldown { get { return 1f; } }

        public void ForceNext()
        {
            // Zeroing the cooldown lets ReadySoon pass on its next check; Forced is left set for
            // subclasses to read and clear.
            cooldownLeft = 0f; Forced = true;
        }

        protected virtual void Start()
        {
            unit = GetComponentInParent<Unit>();
            // With no Unit above it the component disables itself and never joins All.
            if (!unit) { enabled = false; return; }
            data = unit.data;
            visuals = unit.GetComponent<CharVisuals>();
            cooldownLeft = InitialCooldown;
            All.Add(this);
        }

        protected virtual void OnDestroy()
        {
            All.Remove(this);
            NRAbility o;
            // The lock is removed only if this ability holds it, so destroying one ability never
            // frees another's lock.
            if (unit && busy.TryGetValue(unit, out o) && o == (NRAbility)this) busy.Remove(unit);
        }

        // ---------------------------------------------------------------- shared helpers
        public static bool InBattle
        {
            get
            {
                if (gsm == null) gsm = ServiceLocator.GetService<GameStateManager>();
                return gsm != null && gsm.GameState == GameState.BattleState;
            }
        }

        protected bool Alive { get { return unit && data && !data.Dead; } }

        // the unit's own target if it is an enemy, else the nearest enemy, looked up once per frame
        protected Unit TargetUnit
        {
            get
            {
                // The unit's own target, if it has target data.
                Unit t = (data && data.targetData) ? data.targetData.unit : null;
                if (!unit) return null;
                if (t && t.Team != unit.Team) return t;
                // Later reads in the same frame return the first search's result, including null.
                if (foeFrame == Time.frameCount) return foe;
                foeFrame = Time.frameCount;
                foe = null;
                // A dead unit caches null for this frame.
                if (!Combat.Alive(unit)) return null;
                float best = float.MaxValue;
                Vector3 c = Combat.Pos(unit);
                foreach (var e in Combat.Enemies(unit))
                {
                    // Squared distances give the same ordering without a square root.
                    float d = (Combat.Pos(e) - c).sqrMagnitude;
                    if (d < best) { best = d; foe = e; }
                }
                return foe;
            }
        }
        /// <summary>
        /// True only when a different, still-existing ability holds this unit's lock.
        /// </summary>
        protected bool IsBusy { get { NRAbility o; return unit && busy.TryGetValue(unit, out o) && o && o != (NRAbility)this; } }

        public static bool UnitBusy(Unit u) { NRAbility o; return u && busy.TryGetValue(u, out o) && o; }
        public static NRAbility Running(Unit u)
        {
            NRAbility o;
            return (u && busy.TryGetValue(u, out o) && o) ? o : null;
        }
        /// <summary>
        /// Unlike IsBusy this also counts this ability's own lock, so a running ability is not
        /// Ready again until it unlocks.
        /// </summary>
        protected bool AnyBusy { get { return unit && busy.ContainsKey(unit) && busy[unit]; } }
        protected bool Stunned { get { return unit && unit.GetComponent<NRParalyzed>(); } }
        protected bool Ready { get { return ReadySoon && !AnyBusy; } }

        protected bool ReadySoon
        {
            get
            {
                // Every condition must hold: unit present, battle state, alive, cooldown at or
                // below zero, no cutscene playing and no NRParalyzed component on the unit.
                return unit && InBattle && Alive && cooldownLeft <= 0f &&
                       !NR.Fx.Cutscene.Playing && !Stunned;
            }
        }

        protected bool TryLock()
        {
            if (!unit) return false;
            NRAbility o;
            // Fails while another existing ability holds the lock; a destroyed holder is
            // overwritten below.
            if (busy.TryGetValue(unit, out o) && o && o != (NRAbility)this) return false;
            // When no entry exists o stays null, so CrossMod.Busy is consulted; an ability that
            // already holds the lock skips that check when it locks again.
            if (o != (NRAbility)this && CrossMod.Busy(unit)) return false;
            busy[unit] = this;
            return true;
        }

        protected void Unlock()
        {
            NRAbility o;
            if (unit && busy.TryGetValue(unit, out o) && o == (NRAbility)this) busy.Remove(unit);
        }

        protected virtual void Update()
        {
            if (!unit || !InBattle || !Alive) return;
            // The cooldown only ticks in battle while alive and may end slightly below zero.
            if (cooldownLeft > 0f) cooldownLeft -= Time.deltaTime;
        }

        protected Vector3 Center
        {
            // Falls back to the root transform when there is no main rig.
            get { return data.mainRig ? data.mainRig.position : unit.transform.position; }
        }

        protected Rigidbody RB(Transform t)
        {
            var rb = t ? t.GetComponent<Rigidbody>() : null;
            // Uses the Rigidbody on t itself, else the nearest one in its parents, and returns
            // null when t is null.
            return rb || !t ? rb : t.GetComponentInParent<Rigidbody>();
        }

        protected Rigidbody RightHand { get { return RB(data.rightHand); } }
        protected Rigidbody LeftHand { get { return RB(data.leftHand); } }
        protected Rigidbody Head { get { return RB(data.head); } }
        protected Rigidbody Torso { get { return RB(data.torso); } }
        protected Rigidbody RightFoot { get { return RB(data.footRight); } }
        protected Rigidbody LeftFoot { get { return RB(data.footLeft); } }

        protected Vector3 HeadPos { get { return data.head ? data.head.position : Center + Vector3.up * 0.8f; } }
        protected Vector3 RightHandPos { get { return data.rightHand ? data.rightHand.position : Center + Fwd * 0.5f; } }
        protected Vector3 LeftHandPos { get { return data.leftHand ? data.leftHand.position : Center + Fwd * 0.5f; } }

        protected Vector3 FacePos
        {
            get
            {
                // Without a head, 0.95 above Center; otherwise 0.19 along the head's up axis from
                // the head.
                if (!data.head) return Center + Vector3.up * 0.95f;
                return data.head.position + data.head.up * 0.19f;
            }
        }

        protected Vector3 Fwd { get { return Combat.Forward(unit); } }

        protected Vector3 FlatTo(Vector3 p)
        {
            Vector3 d = p - Center; d.y = 0f;
            // When p is within about 0.03 of Center horizontally (sqrMagnitude 1e-3), returns Fwd
            // rather than normalising a near-zero vector.
            return d.sqrMagnitude > 1e-3f ? d.normalized : Fwd;
        }

        protected void Reach(Rigidbody hand, Vector3 aim, float x, float y, float z,
                             float k = 130f, float damp = 14f, float maxAccel = 480f)
        {
            if (!hand) return;
            // For aim (0,0,1), Cross(up, aim) is (1,0,0), so x is sideways, y up and z along aim;
            // aim should be flat and unit length or x and z scale with it.
            Vector3 right = Vector3.Cross(Vector3.up, aim);
            Combat.Pull(hand, Center + right * x + Vector3.up * y + aim * z, k, damp, maxAccel);
        }

        /// <summary>
        /// signLooked makes the recursive torso search run once even when it finds nothing.
        /// </summary>
        private Transform signChest; private bool signLooked;

        /// <summary>Raise the real arms to a designed two-hand sign, or to a simple
        /// cross in front of the chest when no design is available.</summary>
        protected void HoldSign(string part, Vector3 aim, float k = 190f, float damp = 18f)
        {
            if (!signLooked)
            {
                signLooked = true;
                signChest = TransformExtensions.FindChildRecursive(unit.transform, "M_Torso");
            }
            var cd = visuals ? visuals.Data : null;
            // ti stays null when visuals, data or the named part are missing.
            TwoHandInfo ti = null; if (cd != null) cd.TwoHands.TryGetValue(part, out ti);
            var rh = RightHand; var lh = LeftHand;
            var wr = visuals ? visuals.WristR : null;
            var wl = visuals ? visuals.WristL : null;
            // Fallback pulls both hands to 0.5 up and 0.36 ahead of Center, 0.06 to each side.
            if (ti == null || !ti.HasDesign || !rh || !lh || !wr || !wl || !signChest)
            { Reach(rh, aim, 0.06f, 0.50f, 0.36f, 170f, 16f); Reach(lh, aim, -0.06f, 0.50f, 0.36f, 170f, 16f); return; }

            // The aim is flattened and falls back to Fwd when nearly vertical or zero.
            aim.y = 0f;
            aim = aim.sqrMagnitude > 1e-3f ? aim.normalized : Fwd;
            Quaternion frame = Quaternion.LookRotation(aim, Vector3.up);
            float s = signChest.lossyScale.x;   // model -> loaded skeleton metres
            // Model-space chest height that design wrist positions are measured from.
            Vector3 chestRest = new Vector3(0f, 1.3535f, 0f);
            // model -> loaded metres -> world offset along the facing frame
            Vector3 W(Vector3 model) { return signChest.position + frame * ((model - chestRest) * s); }
            // Each hand body is pulled by the wrist's error, so the wrist, not the body centre,
            // lands on the design point.
            Combat.Pull(rh, rh.position + (W(ti.RightWrist) - wr.position), k, damp, 560f);
            Combat.Pull(lh, lh.position + (W(ti.LeftWrist) - wl.position), k, damp, 560f);
        }

        // ---------------------------------------------------------------- stand still

        MovementHandler mh;
        /// <summary>
        /// savedMult keeps the multiplier from before Hold(true), and holding stops a second call
        /// from saving the lowered 0.03 as the original.
        /// </summary>
        float savedMult = 1f;
        bool holding;

        /// <summary>Hold the unit nearly still by turning its movement multiplier down.
        /// Restored when released.</summary>
        protected void Hold(bool on)
        {
            if (!unit) return;
            if (!mh) mh = unit.GetComponentInChildren<MovementHandler>();
            if (!mh) return;
            // Example: a multiplier of 1 drops to 0.03 while held and returns to 1 on release.
            if (on && !holding)
            {
                savedMult = mh.multiplier;
                mh.multiplier = 0.03f;
                holding = true;
            }
            else if (!on && holding)
            {
                mh.multiplier = savedMult;
                holding = false;
            }
        }

        /// <summary>Stop the unit swinging or shooting for a while.</summary>
        protected void NoAttacks(float seconds)
        {
            // Any exception from stopping attacks is swallowed.
            try { if (data.weaponHandler) data.weaponHandler.StopAttacksFor(seconds); }
            catch { }
        }

        /// <summary>Bleed off motion of the body and keep the head upright.</summary>
        protected void Steady(float strength = 1f)
        {
            Vector3 v;
            // Vertical motion is damped harder (12) than horizontal motion (5).
            foreach (var r in new Rigidbody[] { data.mainRig, Torso })
            {
                if (!r) continue;
                v = r.velocity;
                r.AddForce(new Vector3(-v.x * 5f, -v.y * 12f, -v.z * 5f) * strength, ForceMode.Acceleration);
            }
            var h = Head;
            if (h)
            {
                // Cross(head up, world up) is the axis that tips the head back upright and is zero
                // when it already is; the angular velocity term damps the swing.
                Vector3 up = Vector3.Cross(h.transform.up, Vector3.up);
                h.AddTorque((up * 70f - h.angularVelocity * 9f) * strength, ForceMode.Acceleration);
            }
        }

        protected void TurnTo(Vector3 flatDir, float gain = 0.5f)
        {
            Rigidbody r = data.mainRig;
            if (!r) return;
            float ang = Vector3.SignedAngle(Fwd, flatDir, Vector3.up);
            // Yaw torque follows the signed angle clamped to ±70 degrees, minus yaw-rate damping.
            // Example: 120 degrees off at gain 0.5 gives 70 × 0.5 = 35.
            r.AddTorque(Vector3.up * (Mathf.Clamp(ang, -70f, 70f) * gain)
                        - Vector3.up * r.angularVelocity.y * 3f, ForceMode.Acceleration);
        }

        protected NR.Anim.MovePlayer Mover { get { return NR.Anim.MovePlayer.On(unit); } }

        /// <summary>Releases the hold and the lock whenever the ability stops.</summary>
        protected virtual void OnDisable()
        {
            // Unity also calls OnDisable before OnDestroy; both steps do nothing when there is
            // nothing to release.
            Hold(false);
            Unlock();
        }

        // ---------------------------------------------------------------- tells

        protected bool CameraNear(Vector3 p, float dist)
        {
            var cam = NR.Fx.CamUtil.Main;
            // Compares squared distances and is false when there is no main camera.
            return cam && (cam.transform.position - p).sqrMagnitude < dist * dist;
        }

        /// <summary>Shows a technique title on screen when the camera is near.</summary>
        protected void Title(string tex, float seconds = 1.6f, float size = 0.14f, float range = 38f)
        {
            // Drawn only when the camera is within range of Center, 38 by default.
            if (CameraNear(Center, range))
                ScreenFx.TechTitle(tex, seconds, new Vector2(0.5f, 0.80f), size, 0f, 0.12f);
        }
    }
}
