/*
 * Drives a separate animated avatar that stands in for a unit's physics ragdoll. Each LateUpdate
 * places the avatar on the ground under the ragdoll hip, picks a locomotion or action clip, and
 * then layers hit reactions, aiming, a jelly wobble, a body-dodge pose and ragdoll following on
 * top in a fixed order. Threats come in through BodyShot, BodySwing and BodyBlast, and each
 * threat's dodge roll is made once, when it is first seen. BodyDodgeTick then samples the
 * predicted paths of dodged threats over a 0.48 s horizon and solves a bounded least-squares
 * problem over 16 posture parameters to keep capsules around the body clear; the avatar springs
 * toward that answer. Evade, Dodge and Rise run as coroutines that hold Control for the length of
 * a clip. The Control setter clears dodgeHolds, so a coroutine pre-empted by another owner exits
 * without handing control back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using NR.Anim;
using NR.Content;
using NR.Fx;
using NR.Abilities;

namespace NR.Hero {
/// <summary>
/// Scripts with a lower execution order run their LateUpdate first, so the unit's own scripts and
/// physics-driven state are settled before this one poses the avatar from them.
/// </summary>
[DefaultExecutionOrder(21000)]
public class HeroLook : CharVisuals {
    /// <summary>
    /// Index layout of the 16-entry posture vector used by the dodge solver. Entries 0–1 are
    /// sideways and forward sway and 2 is a downward drop, all in metres. Entries 3–5 are torso
    /// pitch, roll and twist and 6–7 are two head angles, all in radians. Entries 8–10 and 11–13
    /// are three-component hand offsets in metres for side 0 and side 1. Entries 14 and 15 are foot
    /// lifts in metres.
    /// </summary>
    private const int qSX = 0, qSZ = 1, qDrop = 2,
                      qPitch = 3, qRoll = 4, qTwist = 5,
                      qHP = 6, qHR = 7,
                      qLH = 8, qRH = 11, qLF = 14, qRF = 15,
                      QN = 16;
    /// <summary>
    /// Half-width of the sway box when the feet stay planted, multiplied by avatar scale in
    /// SolveBody; a blade threat widens it to 0.38.
    /// </summary>
    private const float SwayMax = 0.24f;
    /// <summary>
    /// Number of capsules FK builds: pelvis, spine, head, upper arm and forearm for each side,
    /// thigh and shin for each side, and one foot capsule per side.
    /// </summary>
    private const int CN = 13;
    /// <summary>
    /// Predictions are grouped into 12 buckets of 0.04 s each, so the solver looks 0.48 s ahead.
    /// Samples later than that fall into the last bucket.
    /// </summary>
    private const float BucketDt = 0.04f;
    private const int Buckets = 12;

    /// <summary>
    /// Maps each posture entry to a spring group: sway 0, drop 1, torso 2, head 3, hands 4, feet 5.
    /// GroupW and GroupLag are indexed by that group.
    /// </summary>
    private static readonly int[] QGroup = {
        0, 0, 1, 2, 2, 2, 3, 3, 4, 4, 4, 4, 4, 4, 5, 5
    };
    /// <summary>
    /// GroupW is the rate of the critically damped spring each group uses to chase its target.
    /// GroupLag is a reaction delay that SolveBody subtracts before predicting how far a group will
    /// have moved by a bucket's time.
    /// </summary>
    private static readonly float[] GroupW = { 16f, 34f, 40f, 45f, 36f, 36f },
                                   GroupLag = { 0.05f, 0.05f, 0.05f, 0.04f, 0.05f, 0.05f };
    /// <summary>
    /// Per-entry penalty on target size in the solver. For metre-valued entries it is divided by
    /// scale squared, so a larger avatar is not penalised more for a proportionally larger move.
    /// </summary>
    static readonly float[] QCost = { 0.12f, 0.12f, 0.14f, 0.012f, 0.01f, 0.02f,
                                      0.008f, 0.007f, 0.05f, 0.05f, 0.05f, 0.05f,
                                      0.05f, 0.05f, 0.05f, 0.05f };
    /// <summary>
    /// Lower bounds per entry; metre entries are multiplied by avatar scale. The two foot entries
    /// have a lower bound of 0, so feet can only lift, never push below their rest.
    /// </summary>
    static readonly float[] QMin = { -0.75f, -0.75f, -0.2f, -0.55f, -0.6f, -0.9f, -0.35f, -0.35f,
                                     -0.3f, -0.25f, -0.3f, -0.3f, -0.25f, -0.3f, 0f, 0f };
    static readonly float[] QMax = { 0.75f, 0.75f, 0.5f, 0.8f, 0.6f, 0.9f, 0.35f, 0.35f,
                                     0.3f, 0.35f, 0.3f, 0.3f, 0.35f, 0.3f, 0.55f, 0.55f };
    /// <summary>
    /// Capsule radii before scaling, indexed like cA/cB. Reflex also reads this array, using its
    /// row index in ReflexBones.
    /// </summary>
    static readonly float[] CapR = { 0.16f, 0.2f, 0.135f, 0.085f, 0.08f, 0.085f, 0.08f, 0.105f, 0.085f, 0.105f, 0.085f, 0.06f, 0.06f };
    // Kind A/B: 0 pelvis, 1 spine, 2 head, 3/4 arm, 5/6 leg.
    static readonly int[] KindA    = {  0, 0, 2, 1, 3, 1, 3, 0, 5, 0, 5, 6, 6 },
                          KindB    = {  0, 1, 2, 3, 4, 3, 4, 5, 6, 5, 6, 6, 6 },
                          CapSide  = {  0, 0, 0, 0, 0, 1, 1, 0, 0, 1, 1, 0, 1 };

    /// <summary>
    /// Class names of abilities that count as melee. FindMelee matches the runtime type name
    /// against this list, and EndThreat speeds those abilities up after a dodged blow.
    /// </summary>
    static readonly string[] MeleeSkills = { "NrTaijutsuAbility", "NkClawsAbility", "MdStaffAbility",
                                             "SnTaijutsuAbility", "SnStaffAbility", "SsKenjutsuAbility" };
    /// <summary>
    /// Pairs of Avatar.B indices that Reflex tests against blades. An end of -1 means the segment
    /// end is taken 0.22 × scale along the start transform's up axis.
    /// </summary>
    static readonly int[,] ReflexBones = { {0, 1}, {1, 2}, {3, -1}, {4, 5}, {5, 6},
                                           {7, 8}, {8, 9}, {10, 11}, {11, 12}, {13, 14}, {14, 15} };

    /// <summary>
    /// Parent index for each of the 16 rag transforms. RagLocal uses it to express every entry
    /// after the first relative to its parent; the first has -1 and is made relative to the unit's
    /// facing instead.
    /// </summary>
    static readonly int[] RagParent = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
    /// <summary>
    /// Seconds for the follow weight to ramp from 0 to 1 while down or jelly-bodied, and from 1
    /// back to 0 afterwards.
    /// </summary>
    public static float FollowIn = 0.18f, FollowOut = 0.5f;
    /// <summary>
    /// Avatar.B indices kept above the ground in FollowPose, each paired with the clearance in LowR
    /// (scaled) that it must keep.
    /// </summary>
    static readonly int[] Low = { 3, 1, 6, 9, 5, 8, 11, 14, 12, 15 };
    static readonly float[] LowR = { 0.11f, 0.13f, 0.04f, 0.04f, 0.05f, 0.05f,
                                     0.06f, 0.06f, 0.05f, 0.05f };
    /// <summary>
    /// How strongly each of the first ten entries copies the ragdoll's wobble in Jelly. Entries
    /// with gain 0 are skipped.
    /// </summary>
    public static readonly float[] JellyGain = { 1f, 1f, 1f, 1f, 0.6f, 0.6f, 0.4f, 0.6f, 0.6f, 0.4f,
                                                  0f, 0f, 0f, 0f, 0f, 0f };
    /// <summary>
    /// Degree clamp applied to each entry's ragdoll deflection before JellyGain is applied.
    /// </summary>
    static readonly float[] JellyMax = { 35, 40, 45, 45, 55, 55, 40, 55, 55, 40, 0, 0, 0, 0, 0, 0 };
    /// <summary>
    /// RiseDelay is how long the body must lie still before rising; RiseLatest forces a rise once
    /// down that long at moderate speed; RiseSpeed is the rise clip's playback rate.
    /// </summary>
    public static float RiseDelay = 0.3f, RiseLatest = 1.6f, RiseSpeed = 1.05f;

    /// <summary>
    /// Multiplied by NRPlugin.DodgeChance to give the per-threat dodge probability in
    /// BodyRollChance.
    /// </summary>
    public static float BodyChance = 0.8f;
    /// <summary>
    /// Every instance adds itself in Start and removes itself in OnDestroy.
    /// </summary>
    public static readonly List<HeroLook> Live = new List<HeroLook>();
    static readonly string[] Strikes = { "jab", "cross", "hook", "uppercut", "kick_round", "knee", "elbow" };
    static readonly string[] CsStrikes = { "cs_punch_l", "cs_punch_r" };
    /// <summary>
    /// When set, KickDust spawns nothing for any instance.
    /// </summary>
    public static bool NoDust;

    public bool AltLook   { get; private set; }
    public HeroAvatar Avatar { get; private set; }
    bool control, dodgeHolds;
    /// <summary>
    /// Setting Control from anywhere clears dodgeHolds. The Evade, Dodge and Rise coroutines loop
    /// only while dodgeHolds is true, and they skip releasing Control if it was cleared. A new
    /// owner therefore keeps control even when an older coroutine finishes later.
    /// </summary>
    public bool Control {
        get => control;
        set { control = value; dodgeHolds = false; }
    }
    /// <summary>
    /// True until evadeUntil on the clock that matches Unscaled. ApplyContact uses it to drop hit
    /// reactions during an evade.
    /// </summary>
    bool evading => (Unscaled ? Time.unscaledTime : Time.time) < evadeUntil;
    public Unit Unit => unit;
    public bool Unscaled;
    public Material TeamMaterial => team;
    public virtual bool CanTransform => false;
    public DataHandler UData => data;
    public bool Dying;
    public bool SkinMode;
    public bool NoDeathScene;
    /// <summary>
    /// A value of -1 or less means Face derives the blood tier from health; 0 or more forces that
    /// tier.
    /// </summary>
    public int BloodOverride = -1;
    /// <summary>
    /// While set, aimW ramps toward 1 and AimArm points side 1's arm at this point. After it is
    /// cleared, the last point is kept while the weight fades.
    /// </summary>
    public Vector3? AimAt;
    /// <summary>
    /// Invoked every normal frame with the avatar after aiming and before the jelly wobble, body
    /// dodge and ragdoll following are layered on.
    /// </summary>
    public System.Action<HeroAvatar> PostPose;

    Unit unit;
    DataHandler data;
    bool showingRagdoll;
    /// <summary>
    /// yaw is the avatar heading in degrees; speed is the smoothed horizontal hip speed that picks
    /// locomotion clips; fallV is the avatar's own fall speed while it drops to the floor.
    /// </summary>
    float yaw, speed, fallV;
    bool airborne;
    bool hasContact;
    /// <summary>
    /// The strongest Contact received since the last ApplyContact. Contact keeps a hit only if it
    /// is stronger than the pending one.
    /// </summary>
    Vector3 cPoint, cDir;
    float cStrength, lastReact, nextSmallFlinch;
    HitInfo.Kind cKind;

    /// <summary>
    /// FindRag searches at most once: ragTried stops a retry after failure, ragFound short-circuits
    /// after success.
    /// </summary>
    bool ragFound, ragTried;
    /// <summary>
    /// down means the avatar follows the ragdoll after a fall; corpse means it follows a dead
    /// ragdoll; revealed means Reveal swapped the avatar for the ragdoll.
    /// </summary>
    bool down, corpse, revealed;
    public readonly BodyReact React = new BodyReact();
    /// <summary>
    /// evadeUntil of -1 means no evade is active. standHip of -1 means the standing hip height has
    /// not been measured yet; LateUpdate measures it on first use.
    /// </summary>
    float evadeUntil = -1, standHip = -1;

    /// <summary>
    /// Ragdoll transforms ordered by AnimClip.BoneNames, filled only when all 16 names are found on
    /// one skinned mesh.
    /// </summary>
    readonly Transform[] rag = new Transform[QN];

    readonly Quaternion[] rot0 = new Quaternion[QN];
    /// <summary>
    /// follow is the 0..1 weight with which FollowPose copies the ragdoll; upFor counts steady time
    /// before leaving down; lift is the smoothed height added so low parts clear the ground.
    /// </summary>
    float follow, upFor, lift;
    /// <summary>
    /// Jelly wobble state: the reference hip height and pose captured at StartJelly, the blend
    /// weight, time since the last hit, quiet time, and total age.
    /// </summary>
    float jellyRefH = -1, jellyW, jellyT, jellyQuiet, jellyAge;
    bool jelly, jellyEnding;
    readonly Quaternion[] jellyRef = new Quaternion[QN], jellyNow = new Quaternion[QN];

    public readonly StrikeAim Blow = new StrikeAim();

    Coroutine evadeCo;

    /// <summary>
    /// Look chosen in Start when the first avatar is built.
    /// </summary>
    public bool startAlt;
    /// <summary>
    /// recoil is in degrees and decays at 90 per second in ApplyAim; blood is the face blood tier
    /// sent to SetFace.
    /// </summary>
    float recoil; int blood;
    float nextFlinch, goreCheck;

    Material team;
    WeaponHandler wh2;
    JellyDrive drive;
    bool jellyBody;

    float aimW;
    Vector3 lastAim;
    bool rootMotion;
    Vector3 rootLast;
    float rootYaw;
    Vector3 lastHip;
    AnimClip action;
    System.Action onActionEnd;
    string emote;
    float emoteUntil, nextBlink;
    string baseFace = "neutral";
    float blinkT = -1f;

    readonly List<Renderer> ragdoll = new List<Renderer>();
    readonly List<bool> ragdollWasOn = new List<bool>();
    readonly List<(ConfigurableJoint, ConfigurableJointMotion, SoftJointLimit)> shoulders =
        new List<(ConfigurableJoint, ConfigurableJointMotion, SoftJointLimit)>(2);

    //--- body dodge -----------------------------------------------------------------------
    bool bodyDodging;
    /// <summary>
    /// Snapshot taken by Snap each dodge tick: hip, torso, neck, head and crown positions, the
    /// right, forward and up directions from yaw, and the horizontal velocity of the main
    /// rigidbody.
    /// </summary>
    Vector3 sH, sT, sN, sHd, sTop, sR, sF, sU, sVel;
    /// <summary>
    /// sS is the avatar scale used to size every distance in the solver; fistLen extends each
    /// forearm capsule past the hand.
    /// </summary>
    float sS, fistLen;
    /// <summary>
    /// True when the feet may step to follow sway: jelly body on, not under Control and not
    /// airborne. When false, sway moves the hips over planted feet.
    /// </summary>
    bool feetGo;
    /// <summary>
    /// Torso centre, neck position and torso rotation left by the last FK call. Deriv reads them as
    /// pivots for the rotation columns.
    /// </summary>
    Vector3 fkT, fkN;
    Quaternion fkRu;
    float nextFoeScan, nextCounter;
    Collider[] myCols;
    HeroAbility[] melee;
    /// <summary>
    /// Position set by BodyBlast when a blast is dodged. The next BodyDodgeTick consumes it and
    /// adds avoidance samples there for 0.22 s.
    /// </summary>
    Vector3? burstAt;
    float burstUntil;
    Vector3 burstPos;
    /// <summary>
    /// True when any blade samples were kept this tick. SolveBody then allows a wider sway range.
    /// </summary>
    bool bladeNow;
    bool stepping;
    /// <summary>
    /// Stepping frame: stepAnchor is the ground point that sway is measured from, stepR and stepF
    /// are the right and forward directions frozen when stepping starts, and stepGoal is the sway
    /// offset the feet are stepping toward.
    /// </summary>
    Vector3 stepAnchor, stepR, stepF, stepGoal;
    float feetW;
    int stepLead;

    /// <summary>
    /// Per entry: current value, velocity and target of the damped spring that carries the dodge
    /// pose.
    /// </summary>
    readonly float[] bq = new float[QN], bqV = new float[QN], bqT = new float[QN];
    /// <summary>
    /// Snapshot positions of shoulder, elbow, hand, hip, knee, foot and toe for each side. The l*
    /// arrays hold the segment lengths used by the two-segment solves in FK.
    /// </summary>
    readonly Vector3[] sSh = new Vector3[2], sEl = new Vector3[2], sHa = new Vector3[2],
                       sLg = new Vector3[2], sKn = new Vector3[2], sFt = new Vector3[2], sToe = new Vector3[2];
    readonly float[] lUA = new float[2], lFA = new float[2], lTh = new float[2], lSh = new float[2];
    readonly Vector3[] sToeOff = new Vector3[2];
    /// <summary>
    /// Endpoints of the 13 body capsules produced by FK for the candidate pose being tested.
    /// </summary>
    readonly Vector3[] cA = new Vector3[CN], cB = new Vector3[CN];
    /// <summary>
    /// Threats keyed by the instance id of the projectile, weapon or explosion. The dodge roll is
    /// made once, when an entry is created.
    /// </summary>
    readonly Dictionary<int, Threat> threats = new Dictionary<int, Threat>();
    readonly List<int> threatGone = new List<int>();
    readonly List<Sample> samples = new List<Sample>();
    /// <summary>
    /// Sample indices grouped by time bucket, with each bucket's midpoint time in bucketT.
    /// </summary>
    readonly List<int>[] bucket = new List<int>[Buckets];
    readonly float[] bucketT = new float[Buckets];
    List<Unit> nearFoes = new List<Unit>();
    readonly float[] qe = new float[QN];
    /// <summary>
    /// Flattened as entry × Buckets + bucket. rho is the fraction of a target the spring reaches by
    /// that bucket; free is where the entry would be with a zero target.
    /// </summary>
    readonly float[] rho = new float[QN * Buckets], free = new float[QN * Buckets];
    /// <summary>
    /// Normal equations of one Gauss-Newton step; only the upper triangle is accumulated and then
    /// mirrored.
    /// </summary>
    readonly float[,] JtJ = new float[QN, QN];
    readonly float[] Jte = new float[QN], grad = new float[QN], dqs = new float[QN],
                     qlo = new float[QN], qhi = new float[QN], qcost = new float[QN];
    readonly Vector3[] dA = new Vector3[QN], dB = new Vector3[QN];
    /// <summary>
    /// Copies of the unmodified system so SolveBounded can rebuild it each active-set pass.
    /// </summary>
    readonly float[,] Asave = new float[QN, QN];
    readonly float[] bsave = new float[QN];
    /// <summary>
    /// Entries held at a bound during SolveBounded, and the bound value each is held to.
    /// </summary>
    readonly bool[] pinned = new bool[QN];
    readonly float[] pinTo = new float[QN];
    /// <summary>
    /// Per foot: plant0 is where the foot stood when stepping began, stepFrom where the current
    /// step started, and stepAt the foot's current stepped position.
    /// </summary>
    readonly Vector3[] plant0 = new Vector3[2], stepFrom = new Vector3[2], stepAt = new Vector3[2];
    readonly float[] stepT = new float[2], ankle = new float[2];

    /// <summary>
    /// One incoming projectile, weapon or explosion. dodged is rolled when the entry is created and
    /// never re-rolled. shot marks projectiles and blasts. until is the expiry time, rt is the
    /// radius used for samples, and side (±1) is the push direction used when the blade-to-body
    /// direction is degenerate.
    /// </summary>
    class Threat {
        public int id;
        public bool dodged, shot;
        public MoveTransform mt;
        public CollisionWeapon cw;
        public Unit by;
        public float seen, until, rt;
        public bool sided;
        public Vector3 aim;
        public float swingStart, strikeAt, swingUntil;
        public Collider[] ignored;
        public float side = 1f;
        public float closest = float.MaxValue;
        public int part = -1;
    }

    /// <summary>
    /// A predicted threat segment from a to b with radius r, at t seconds ahead. th is null for
    /// blast samples and for blade samples until GatherBlows tags them.
    /// </summary>
    struct Sample {
        public Vector3 a, b;
        public float r, t;
        public Threat th;
    }

    protected virtual bool CanBodyDodge => true;

    /// <summary>
    /// True for the entries measured in metres (sway, drop, hands and feet), which get scaled by
    /// avatar size; the torso and head angles are not scaled.
    /// </summary>
    static bool Metres(int j) => j <= 2 || j >= 8;

    /// <summary>
    /// Registers the projectile on first sight and reports whether its roll came up as dodged.
    /// Later calls return the same answer for the same projectile.
    /// </summary>
    internal bool BodyShot(MoveTransform mt) {
        if (!mt || !BodyCanNow()) return false;
        Threat th = ShotThreat(mt);
        return th != null && th.dodged;
    }

    /// <summary>
    /// Records a melee swing so GatherBlows can predict its arc. For example, swingTime 0.6 puts
    /// strikeAt at now + 0.3 and swingUntil at now + 0.6, while swingTime 2 clamps to now + 0.85
    /// and now + 1.7. The threat is kept alive at least until the swing ends.
    /// </summary>
    internal bool BodySwing(Unit by, Component weapon, Vector3 aim, float swingTime) {
        if (!weapon || !BodyCanNow()) return false;
        // The CollisionWeapon may sit on the passed component or on one of its children; the
        // component itself is checked first.
        CollisionWeapon cw = weapon.GetComponent<CollisionWeapon>(); if (!cw) cw = weapon.GetComponentInChildren<CollisionWeapon>();
        if (!cw || WeaponShape.IsShield(cw)) return false;
        Threat th = BlowThreat(cw, by);
        if (th == null) return false;
        float now = Time.time;
        th.aim = aim;
        th.swingStart = now;
        th.strikeAt = now + Mathf.Clamp(swingTime * 0.5f, 0.15f, 0.85f);
        th.swingUntil = now + Mathf.Clamp(swingTime, 0.2f, 1.7f);
        th.until = Mathf.Max(th.until, th.swingUntil);
        return th.dodged;
    }

    /// <summary>
    /// An explosion gets a 0.35 s threat with its radius as rt. When the roll succeeds, its
    /// position is queued once so the next tick adds ground-to-head avoidance samples there.
    /// </summary>
    internal bool BodyBlast(Explosion e) {
        if (!e || !BodyCanNow()) return false;
        int id = e.GetInstanceID();
        if (!threats.TryGetValue(id, out Threat th)) {
            th = new Threat { id = id, shot = true, seen = Time.time, until = Time.time + 0.35f, rt = Mathf.Max(0.2f, e.radius) };
            th.dodged = Random.value < BodyRollChance;
            threats[id] = th;
            if (th.dodged) burstAt = e.transform.position;
        }
        return th.dodged;
    }

    /// <summary>
    /// Lets the weapon hit code ask whether this weapon's blow was dodged. Projectile and blast
    /// threats never count here.
    /// </summary>
    internal bool BodyDodges(CollisionWeapon w) =>
        w && threats.TryGetValue(w.GetInstanceID(), out Threat th) && th.dodged && !th.shot;

    /// <summary>
    /// With BodyChance 0.8 and a plugin chance of 0.5, each threat is dodged 40% of the time.
    /// Products above 1 are clamped to a certain dodge.
    /// </summary>
    static float BodyRollChance => Mathf.Clamp01(BodyChance * NRPlugin.DodgeChance);

    /// <summary>
    /// Body dodging is off while the avatar is missing, dying, down or dead, during sure hits and
    /// cutscenes, outside battle, after more than 0.3 s of falling, while paralysed or playing a
    /// victim animation, during a cinematic ability, or while CrossMod reports the unit busy.
    /// </summary>
    bool BodyCanNow() {
        if (!NRPlugin.Dodge || SkinMode || !Avatar || Dying || IsDown || !unit || !data || data.Dead || !CanBodyDodge) return false;
        if (Combat.SureHit > 0 || Cutscene.Playing || !NRAbility.InBattle) return false;
        if (data.fallTime > 0.3f || unit.GetComponent<NRParalyzed>() || GetComponent<VictimAnim>()) return false;
        if (NRAbility.Running(unit) is HeroAbility running && running.Cinematic) return false;
        if (CrossMod.Busy(unit)) return false;
        return true;
    }

    /// <summary>
    /// A projectile's threat lives 1.5 s. A dodged projectile is also handed to Projectiles.PassBy
    /// at creation.
    /// </summary>
    Threat ShotThreat(MoveTransform mt) {
        int id = mt.GetInstanceID();
        if (threats.TryGetValue(id, out Threat th)) return th;
        th = new Threat { id = id, shot = true, mt = mt, seen = Time.time, until = Time.time + 1.5f, rt = ShotRadius(mt) };
        th.dodged = Random.value < BodyRollChance;
        if (th.dodged) Projectiles.PassBy(mt, unit);
        threats[id] = th;
        return th;
    }

    /// <summary>
    /// Returns null when the weapon has no shape. On a dodged roll, collisions between the weapon's
    /// colliders and this unit's own colliders are switched off until EndThreat restores them.
    /// </summary>
    Threat BlowThreat(CollisionWeapon cw, Unit by) {
        int id = cw.GetInstanceID();
        if (threats.TryGetValue(id, out Threat th)) return th;
        WeaponShape shape = WeaponShape.Of(cw);
        if (shape == null) return null;
        th = new Threat { id = id, cw = cw, by = by, seen = Time.time, until = Time.time + 0.3f, rt = shape.r };
        th.dodged = Random.value < BodyRollChance;
        if (th.dodged) {
            // Own colliders are gathered once and reused for every later dodged blow.
            if (myCols == null) myCols = OwnColliders();
            th.ignored = shape.cols;
            foreach (Collider theirs in shape.cols)
                foreach (Collider mine in myCols)
                    if (theirs && mine) Physics.IgnoreCollision(theirs, mine, true);
        }
        threats[id] = th;
        return th;
    }

    Collider[] OwnColliders() {
        var list = new List<Collider>();
        foreach (Rigidbody rb in Combat.Rigs(unit)) {
            if (!rb) continue;
            foreach (Collider col in rb.GetComponents<Collider>())
                if (col && !col.isTrigger) list.Add(col);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Uses the smallest half-extent of the first child renderer's bounds, clamped and padded.
    /// Extents (0.1, 0.02, 0.5) give min 0.02, clamped to 0.03, plus 0.02 = 0.05. A shot without a
    /// renderer gets 0.05.
    /// </summary>
    static float ShotRadius(MoveTransform mt) {
        Renderer r = mt.GetComponentInChildren<Renderer>();
        if (!r) return 0.05f;
        Vector3 ext = r.bounds.extents;
        return Mathf.Clamp(Mathf.Min(ext.x, Mathf.Min(ext.y, ext.z)), 0.03f, 0.6f) + 0.02f;
    }

    /// <summary>
    /// Undoes the collision ignores for a dodged blow. Then, at most once every 1.4 s, if the
    /// attacker is alive and within 2.8 × scale horizontally, every active melee ability is hurried
    /// as a counter. Shots and undodged threats skip the counter.
    /// </summary>
    void EndThreat(Threat th) {
        if (th.ignored != null && myCols != null)
            foreach (Collider theirs in th.ignored)
                foreach (Collider mine in myCols)
                    if (theirs && mine) Physics.IgnoreCollision(theirs, mine, false);
        th.ignored = null;
        if (!th.dodged || th.shot) return;
        if (Time.time >= nextCounter && Combat.Alive(th.by) && Combat.Flat(Combat.Pos(th.by) - Combat.Pos(unit)) < 2.8f * Avatar.Scale) {
            nextCounter = Time.time + 1.4f;
            if (melee == null) melee = FindMelee();
            foreach (HeroAbility h in melee)
                if (h && h.isActiveAndEnabled) h.Hurry(0.1f);
        }
    }

    /// <summary>
    /// Collects abilities, inactive ones included, whose runtime type name appears in MeleeSkills.
    /// The result is cached in melee on first use.
    /// </summary>
    HeroAbility[] FindMelee() {
        var list = new List<HeroAbility>();
        foreach (HeroAbility h in unit.GetComponentsInChildren<HeroAbility>(true))
            if (System.Array.IndexOf(MeleeSkills, h.GetType().Name) >= 0) list.Add(h);
        return list.ToArray();
    }

    /// <summary>
    /// Ends every threat so any collisions switched off by dodged blows are turned back on before
    /// the table is emptied.
    /// </summary>
    void ClearThreats() {
        foreach (Threat th in threats.Values) EndThreat(th);
        threats.Clear();
    }

    /// <summary>
    /// One dodge frame. Snapshot the pose, gather shot, blade and blast samples, and drop expired
    /// threats. Solve for new targets, or zero them when nothing threatens or dodging is not
    /// allowed. Advance the springs, move the feet, and write the pose onto the avatar while
    /// anything is still moving.
    /// </summary>
    void BodyDodgeTick(float dt) {
        float now = Time.time;
        bool can = BodyCanNow();
        samples.Clear();
        if (can) {
            Snap();
            GatherShots(now);
            GatherBlows(now);
            if (burstAt.HasValue) {
                burstUntil = now + 0.22f;
                burstPos = burstAt.Value;
                burstAt = null;
            }
            // A dodged blast adds three upright capsules, 1.9 × scale tall with radius 0.35 ×
            // scale, at 0.06, 0.10 and 0.14 s ahead. The solver sees a column rising from the
            // ground below the blast.
            if (now < burstUntil) {
                Vector3 g = Combat.Ground(burstPos + Vector3.up);
                for (int i = 0; i < 3; i++)
                    samples.Add(new Sample { a = g, b = g + Vector3.up * 1.9f * sS, r = 0.35f * sS, t = 0.06f + i * BucketDt });
            }
        }
        threatGone.Clear();
        foreach (KeyValuePair<int, Threat> kv in threats) {
            Threat th = kv.Value;
            // A threat ends when it expires, when its projectile has been destroyed for more than
            // 0.3 s since first seen, or when its weapon is gone.
            if (now > th.until || (th.shot && !th.mt && now > th.seen + 0.3f) || (!th.shot && !th.cw))
                threatGone.Add(kv.Key);
        }
        foreach (int id in threatGone) {
            EndThreat(threats[id]);
            threats.Remove(id);
        }
        if (samples.Count > 0) SolveBody();
        else for (int i = 0; i < QN; i++) bqT[i] = 0f;
        if (!can) for (int i = 0; i < QN; i++) bqT[i] = 0f;
        bool moving = false;
        for (int i = 0; i < QN; i++) {
            // The return spring runs at 55% of the group rate when nothing threatens, so the body
            // eases back more slowly than it dodged.
            float w = GroupW[QGroup[i]] * (samples.Count == 0 ? 0.55f : 1f);
            // Exact step of a critically damped spring: with offset x and velocity v, x(t) = (x +
            // (v + w x) t) e^(-w t). For w 40 and dt 0.02 the decay factor is e^-0.8 ≈ 0.45, and
            // the step stays stable at any dt.
            float x = bq[i] - bqT[i];
            float v = bqV[i];
            float decay = Mathf.Exp(-w * dt);
            float k = v + w * x;
            bq[i] = bqT[i] + (x + k * dt) * decay;
            bqV[i] = (v - w * k * dt) * decay;
            // The dodge stays active while any entry or target is further than 0.001 from zero.
            if (Mathf.Abs(bq[i]) > 0.001f || Mathf.Abs(bqT[i]) > 0.001f) moving = true;
        }
        bodyDodging = moving;
        StepFeet(dt, can && moving);
        if (moving && can) {
            ApplyBody();
            return;
        }
        // Releases the drive's stepping when the body dodge does not apply a pose this frame.
        if (drive) drive.StepOn = false;
    }

    /// <summary>
    /// Copies the avatar's current pose into the s* snapshot that FK perturbs. When feet may step,
    /// everything except the planted feet is shifted back by the hip's offset from the stepping
    /// anchor. Sway entries then measure the body's displacement from that anchor.
    /// </summary>
    void Snap() {
        HeroAvatar av = Avatar;
        Transform[] B = av.B;
        sS = av.Scale;
        sF = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        sU = Vector3.up;
        sR = Vector3.Cross(sU, sF);
        sH = B[0].position;
        sT = B[1].position;
        sN = B[2].position;
        sHd = B[3].position;
        // The crown sits 0.22 × scale along the head transform's up axis and caps the head capsule
        // and the body axis used to cull threats.
        sTop = sHd + B[3].rotation * Vector3.up * 0.22f * sS;
        for (int s = 0; s < 2; s++) {
            // Side 0 reads Avatar.B entries 4–6 and 10–12, and side 1 reads entries three higher.
            int o = s == 0 ? 0 : 3;
            sSh[s] = B[4 + o].position;
            sEl[s] = B[5 + o].position;
            sHa[s] = B[6 + o].position;
            sLg[s] = B[10 + o].position;
            sKn[s] = B[11 + o].position;
            sFt[s] = B[12 + o].position;
            lUA[s] = (sEl[s] - sSh[s]).magnitude;
            lFA[s] = (sHa[s] - sEl[s]).magnitude;
            lTh[s] = (sKn[s] - sLg[s]).magnitude;
            lSh[s] = (sFt[s] - sKn[s]).magnitude;
            Vector3 flat = sF;
            flat.y = 0f;
            // The foot capsule runs 0.14 × scale forward and 0.04 × scale down from the foot,
            // along the flattened facing.
            sToeOff[s] = flat.normalized * 0.14f * sS + Vector3.down * 0.04f * sS;
        }
        fistLen = 0.09f * sS;
        sVel = data.mainRig ? data.mainRig.velocity : Vector3.zero;
        sVel.y = 0f;
        feetGo = jellyBody && !Control && !airborne;
        if (feetGo) {
            Vector3 hip = data.mainRig ? data.mainRig.position : av.transform.position;
            // While not stepping, the anchor follows the hip minus the current sway, and the step
            // frame is refreshed. Once stepping begins, both freeze so sway targets stay in one
            // frame.
            if (!stepping) {
                stepAnchor = hip - (sR * bq[qSX] + sF * bq[qSZ]);
                stepAnchor.y = 0f;
                stepR = sR;
                stepF = sF;
            }
            Vector3 off = hip - stepAnchor;
            off.y = 0f;
            sH -= off;
            sT -= off;
            sN -= off;
            sHd -= off;
            sTop -= off;
            for (int s = 0; s < 2; s++) {
                sSh[s] -= off;
                sEl[s] -= off;
                sHa[s] -= off;
                sLg[s] -= off;
                sKn[s] -= off;
                // While stepping, the feet in the snapshot are the positions where stepping began,
                // so FK adds sway to those fixed plants.
                sFt[s] = stepping ? plant0[s] : sFt[s] - off;
            }
        }
        for (int s = 0; s < 2; s++) sToe[s] = sFt[s] + sToeOff[s];
    }

    /// <summary>
    /// Turns nearby projectile paths into samples. Each path's point-to-point spacing is treated as
    /// 0.02 s. Only paths passing within 0.8 × scale of the feet-to-crown axis register a threat,
    /// and only dodged threats add up to five segments around the closest point.
    /// </summary>
    void GatherShots(float now) {
        if (Projectiles.Live.Count == 0) return;
        Vector3 top = sTop;
        Vector3 feet = Avatar.transform.position;
        foreach (ShotPaths.Path path in ShotPaths.Near(sT, unit.Team, 1.8f * sS, 0.6f)) {
            List<Vector3> P = path.P;
            if (P.Count < 2 || !path.Shot) continue;
            float best = float.MaxValue;
            int at = 0;
            for (int i = 1; i < P.Count; i++) {
                float d = Geo.SegSeg(P[i - 1], P[i], feet, top, out _, out _, out _);
                if (d < best) {
                    best = d;
                    at = i;
                }
            }
            if (best > 0.8f * sS) continue;
            Threat th = ShotThreat(path.Shot);
            // Each frame the path is still close, the threat's life is extended to 0.25 s past
            // now.
            th.until = now + 0.25f;
            if (!th.dodged) continue;
            Vector3 dir = P[at] - P[at - 1];
            Geo.SegSeg(P[at - 1], P[at], feet, top, out Vector3 onShot, out Vector3 onBody, out _);
            Vector3 away = onBody - onShot;
            away -= Vector3.Project(away, dir);
            // The side is chosen once, from which way the body lies from the shot, across the shot
            // direction. It is used only when the blade-to-body direction is degenerate in
            // SolveBody.
            if (!th.sided && away.sqrMagnitude > 1e-6f) {
                th.side = Vector3.Dot(away, sR) >= 0f ? 1f : -1f;
                th.sided = true;
            }
            int added = 0;
            // Takes segments from three before to three after the closest one. With the closest at
            // index 10, indices 7 to 13 give times 0.12 to 0.24 s. Times under 0.03 s, segments
            // further than 1.3 × scale from the body, and anything past the 0.48 s horizon are
            // skipped.
            for (int i = Mathf.Max(1, at - 3); i < P.Count && i <= at + 3; i++) {
                float t = (i - 1) * 0.02f;
                if (t > 0.479f) break;
                if (t < 0.03f || Geo.SegSeg(P[i - 1], P[i], feet, top, out _, out _, out _) > 1.3f * sS) continue;
                samples.Add(new Sample { a = P[i - 1], b = P[i], r = th.rt, t = t, th = th });
                if (++added >= 5) break;
            }
        }
    }

    /// <summary>
    /// Predicts where each nearby enemy weapon will be over the next 0.215 s. A known swing that is
    /// being dodged also gets an arc toward its aim point. Samples are kept only for dodged threats
    /// that come near the body, and an unknown weapon gets its dodge roll here.
    /// </summary>
    void GatherBlows(float now) {
        bladeNow = false;
        // The enemy list is refreshed every 0.12 s within 6.5 × scale. Between refreshes, enemies
        // that died are skipped by the alive check.
        if (now >= nextFoeScan) {
            nextFoeScan = now + 0.12f;
            nearFoes = Combat.EnemiesIn(unit, Avatar.transform.position, 6.5f * sS);
        }
        Vector3 feet = Avatar.transform.position;
        Vector3 top = sTop;
        foreach (Unit foe in nearFoes) {
            if (!Combat.Alive(foe)) continue;
            foreach (CollisionWeapon cw in WeaponShape.Weapons(foe)) {
                if (!cw || WeaponShape.IsShield(cw)) continue;
                WeaponShape shape = WeaponShape.Of(cw);
                if (shape == null || !shape.rb) continue;
                Rigidbody rb = shape.rb;
                Vector3 com = rb.worldCenterOfMass;
                Vector3 vel = rb.velocity;
                Vector3 angVel = rb.angularVelocity;
                Vector3 wa = rb.position + rb.rotation * shape.a;
                Vector3 wb = rb.position + rb.rotation * shape.b;
                // Cheap cull: skip weapons whose midpoint is further from the torso than their
                // length, plus 0.4 s of travel, plus 1.4 × scale.
                float reach = shape.len + vel.magnitude * 0.4f + 1.4f * sS;
                if ((Vector3.Lerp(wa, wb, 0.5f) - sT).sqrMagnitude > reach * reach) continue;
                threats.TryGetValue(cw.GetInstanceID(), out Threat known);
                bool swinging = known != null && now < known.swingUntil;
                Vector3 myVel = data.mainRig ? data.mainRig.velocity : Vector3.zero;
                Vector3 tipVel = vel + Vector3.Cross(angVel, wb - com) - myVel;
                Vector3 midVel = vel + Vector3.Cross(angVel, (wa + wb) * 0.5f - com) - myVel;
                // Tip and mid velocities include spin and are taken relative to this unit's main
                // rigidbody. Weapons slower than 3.5 m/s are ignored unless a swing reported
                // through BodySwing is still running.
                if (Mathf.Max(tipVel.magnitude, midVel.magnitude) < 3.5f && !swinging) continue;
                float spin = angVel.magnitude;
                Vector3 axis = spin > 0.001f ? angVel / spin : Vector3.up;
                bool near = false;
                int first = samples.Count;
                Vector3 lastTip = wb;
                // For a dodged swing up to 0.15 s past its strike time, the blade is modelled as
                // rotating about the attacker's shoulder from its current direction toward the
                // aim. u is elapsed time over the wind-up. It is eased up to 1 and left linear
                // beyond, so the arc can overshoot the aim until u reaches 1.35.
                if (swinging && known.dodged && Combat.Alive(known.by) && now <= known.strikeAt + 0.15f) {
                    float size = Mathf.Max(0.5f, known.by.transform.localScale.y);
                    Vector3 shoulder = Combat.Chest(known.by) + Vector3.up * 0.15f * size;
                    Vector3 arm = wb - shoulder;
                    float armLen = arm.magnitude;
                    Vector3 toAim = known.aim - shoulder;
                    if (armLen > 0.2f && toAim.sqrMagnitude > 0.0001f) {
                        float wind = Mathf.Max(0.06f, known.strikeAt - known.swingStart);
                        for (int i = 0; i < 9; i++) {
                            float t = BucketDt + i * BucketDt;
                            float u = (now + t - known.swingStart) / wind;
                            if (u > 1.35f) break;
                            u = u <= 1f ? Geo.Smooth(Mathf.Max(0f, u)) : u;
                            Vector3 dir = Vector3.SlerpUnclamped(arm / armLen, toAim.normalized, u);
                            // The modelled blade runs from the weapon's length short of the arm
                            // tip out to the tip, and starts at least 0.15 m from the shoulder.
                            AddBlow(shoulder + dir * Mathf.Max(0.15f, armLen - shape.len), shoulder + dir * armLen, shape.r, t, null);
                        }
                    }
                }
                // Rigid extrapolation at 0.04 to 0.215 s, with the spin rotation capped at 110°.
                // Each step adds the blade itself and the swept segment from the previous tip to
                // the new tip, so a fast tip cannot skip past the body between steps.
                for (int i = 0; i < 6; i++) {
                    float t = BucketDt + i * 0.035f;
                    Quaternion turn = Quaternion.AngleAxis(Mathf.Min(spin * t * Mathf.Rad2Deg, 110f), axis);
                    Vector3 pa = com + vel * t + turn * (wa - com);
                    Vector3 pb = com + vel * t + turn * (wb - com);
                    Vector3 low = feet + Vector3.up * 0.05f * sS;
                    if (Mathf.Min(Geo.SegSeg(pa, pb, low, top, out _, out _, out _),
                                  Geo.SegSeg(lastTip, pb, low, top, out _, out _, out _)) < 0.35f * sS + shape.r)
                        near = true;
                    AddBlow(pa, pb, shape.r, t, null);
                    AddBlow(lastTip, pb, shape.r, t, null);
                    lastTip = pb;
                }
                // Samples for this weapon are discarded unless some step came within 0.35 × scale
                // plus the blade radius of the body axis, or it is a dodged known swing.
                if (!near && (!swinging || !known.dodged)) {
                    samples.RemoveRange(first, samples.Count - first);
                    continue;
                }
                // An undodged threat keeps no samples but stays registered 0.3 s longer, so the
                // same weapon is not re-rolled each frame.
                Threat th = known ?? BlowThreat(cw, foe);
                if (th == null || !th.dodged) {
                    samples.RemoveRange(first, samples.Count - first);
                    if (th != null) th.until = Mathf.Max(th.until, now + 0.3f);
                    continue;
                }
                th.until = Mathf.Max(th.until, now + 0.3f);
                for (int i = first; i < samples.Count; i++) {
                    Sample smp = samples[i];
                    smp.th = th;
                    samples[i] = smp;
                }
                if (samples.Count > first) bladeNow = true;
                // Blade side is fixed once: a blade on the body's right gives -1, so a degenerate
                // push goes to the left.
                if (!th.sided) {
                    Vector3 mid = (wa + wb) * 0.5f - sT;
                    mid -= Vector3.Project(mid, Vector3.up);
                    th.side = Vector3.Dot(mid, sR) >= 0f ? -1f : 1f;
                    th.sided = true;
                }
            }
        }
    }

    void AddBlow(Vector3 a, Vector3 b, float r, float t, Threat th) {
        samples.Add(new Sample { a = a, b = b, r = r, t = t, th = th });
    }

    /// <summary>
    /// Finds new spring targets that keep every capsule clear of every sample at the sample's time,
    /// accounting for how far each spring will actually get by then. It runs up to six Gauss-Newton
    /// passes over penetration depths with box limits, then damps sway that would walk into static
    /// geometry.
    /// </summary>
    void SolveBody() {
        float s = sS;
        for (int k = 0; k < Buckets; k++) {
            if (bucket[k] == null) bucket[k] = new List<int>();
            bucket[k].Clear();
        }
        for (int i = 0; i < samples.Count; i++)
            bucket[Mathf.Clamp((int)(samples[i].t / BucketDt), 0, Buckets - 1)].Add(i);
        for (int k = 0; k < Buckets; k++) {
            if (bucket[k].Count == 0) continue;
            float tk = (k + 0.5f) * BucketDt;
            bucketT[k] = tk;
            for (int j = 0; j < QN; j++) {
                int g = QGroup[j];
                float w = GroupW[g];
                // Step response of the critically damped spring after the group's lag. For w 40 in
                // a bucket centred at 0.1 s with lag 0.05: wt = 2, e^-2 ≈ 0.135, so rho ≈ 1 − 3 ×
                // 0.135 ≈ 0.59. About 59% of a new target is reached by then.
                float t = Mathf.Max(0f, tk - GroupLag[g]);
                float e = Mathf.Exp(-w * t);
                rho[j * Buckets + k] = 1f - (1f + w * t) * e;
                free[j * Buckets + k] = (bq[j] + (bqV[j] + w * bq[j]) * t) * e;
            }
        }
        // Ranges and costs are rebuilt every solve because scale, stepping, blades and the
        // avatar's own striking all change them.
        bool busy = Control || Punching;
        for (int j = 0; j < QN; j++) {
            float m = Metres(j) ? s : 1f;
            qlo[j] = QMin[j] * m;
            qhi[j] = QMax[j] * m;
            qcost[j] = QCost[j] / (Metres(j) ? s * s : 1f);
        }
        // With a blade near and the feet free to step, sway may reach 1.15 × scale and costs half
        // as much, so the body can step away from a swing.
        if (bladeNow && feetGo) {
            qlo[qSX] = qlo[qSZ] = -1.15f * s;
            qhi[qSX] = qhi[qSZ] = 1.15f * s;
            qcost[qSX] *= 0.5f;
            qcost[qSZ] *= 0.5f;
        }
        // With feet planted, sway stays within SwayMax or 0.38 × scale near a blade, at 60% cost.
        if (!feetGo) {
            float cap = bladeNow ? 0.38f : SwayMax;
            qlo[qSX] = qlo[qSZ] = -cap * s;
            qhi[qSX] = qhi[qSZ] = cap * s;
            qcost[qSX] *= 0.6f;
            qcost[qSZ] *= 0.6f;
        }
        // In the air, sway and drop are pinned to zero, since there is no ground to push from.
        if (airborne) qlo[qSX] = qhi[qSX] = qlo[qSZ] = qhi[qSZ] = qlo[qDrop] = qhi[qDrop] = 0f;
        // While controlled or punching, moving the striking hand costs 40 times more, so the
        // solver prefers other ways out and leaves the blow mostly intact.
        if (busy) {
            int hand = StrikingHand();
            if (hand >= 0)
                for (int r = 0; r < 3; r++) qcost[(hand == 0 ? qLH : qRH) + r] *= 40f;
        }
        // Starting from the previous target keeps the answer continuous from frame to frame.
        for (int j = 0; j < QN; j++) dqs[j] = Mathf.Clamp(bqT[j], qlo[j], qhi[j]);
        for (int iter = 0; iter < 6; iter++) {
            System.Array.Clear(JtJ, 0, JtJ.Length);
            System.Array.Clear(Jte, 0, QN);
            float err = 0f;
            int rows = 0;
            for (int k = 0; k < Buckets; k++) {
                if (bucket[k].Count == 0) continue;
                for (int j = 0; j < QN; j++) qe[j] = free[j * Buckets + k] + rho[j * Buckets + k] * dqs[j];
                FK(qe);
                foreach (int si in bucket[k]) {
                    Sample smp = samples[si];
                    // Required clearance per sample: blade radius plus 0.14 × scale for shots or
                    // 0.16 × scale otherwise, plus capsule radius, plus 0.04 × scale for limb
                    // capsules. Pairs clearer than 0.03 × scale beyond that add nothing.
                    float margin = smp.r + (smp.th != null && smp.th.shot ? 0.14f : 0.16f) * s;
                    for (int cap = 0; cap < CN; cap++) {
                        float dist = Geo.SegSeg(smp.a, smp.b, cA[cap], cB[cap], out Vector3 onBlade, out Vector3 onBody, out float along);
                        float pen = CapR[cap] * s + margin + (cap >= 3 ? 0.04f * s : 0f) - dist;
                        if (pen < -0.03f * s) continue;
                        Vector3 n = onBody - onBlade;
                        Vector3 blade = smp.b - smp.a;
                        n -= Vector3.Project(n, blade);
                        // When the closest points coincide or lie along the blade, the push
                        // direction is taken across the blade horizontally. It is oriented by the
                        // threat's side, or falls back to the body's right.
                        if (n.sqrMagnitude < 1e-8f) {
                            n = Vector3.Cross(blade, Vector3.up);
                            if (n.sqrMagnitude < 1e-8f) n = sR;
                            float side = smp.th != null ? smp.th.side : 1f;
                            n = n.normalized * side;
                            if (Vector3.Dot(n, sR) * side < 0f) n = -n;
                        }
                        n.Normalize();
                        // Each capsule end gets its own Jacobian, and the contact point blends
                        // them by its position along the capsule.
                        Deriv(KindA[cap], CapSide[cap], cA[cap], dA);
                        Deriv(KindB[cap], CapSide[cap], cB[cap], dB);
                        for (int j = 0; j < QN; j++)
                            grad[j] = -Vector3.Dot(n, dA[j] * (1f - along) + dB[j] * along) * rho[j * Buckets + k];
                        float depth = Mathf.Max(0f, pen);
                        if (pen > 0f) err += pen * pen;
                        // Non-penetrating near pairs add curvature at quarter weight but no
                        // residual. Steps that would push another part into contact are resisted
                        // without driving one.
                        float wt = pen > 0f ? 1f : 0.25f;
                        for (int row = 0; row < QN; row++) {
                            if (grad[row] == 0f) continue;
                            Jte[row] += wt * grad[row] * depth;
                            for (int col = row; col < QN; col++) JtJ[row, col] += wt * grad[row] * grad[col];
                        }
                        rows++;
                    }
                }
            }
            // When no pair is near in any bucket, the targets shrink by 12% and the loop stops, so
            // the pose relaxes toward neutral.
            if (rows == 0) {
                for (int j = 0; j < QN; j++) dqs[j] *= 0.88f;
                break;
            }
            for (int row = 0; row < QN; row++)
                for (int col = 0; col < row; col++) JtJ[row, col] = JtJ[col, row];
            // The regularisation adds the cost to the diagonal and to the right side as the cost
            // of the current target. This solves for the change that minimises squared penetration
            // plus cost × target², in place.
            for (int j = 0; j < QN; j++) {
                JtJ[j, j] += qcost[j] + 1e-6f;
                Jte[j] = -Jte[j] - qcost[j] * dqs[j];
            }
            // A failed linear solve leaves the targets as they were after the last successful
            // pass.
            if (!SolveBounded()) break;
            float biggest = 0f;
            // The step is shrunk so no entry moves more than 0.6 per pass, with metre entries
            // measured in scale units. A biggest change of 1.2 gives step 0.5.
            for (int j = 0; j < QN; j++) biggest = Mathf.Max(biggest, Mathf.Abs(Jte[j]) / (Metres(j) ? s : 1f));
            float step = biggest > 0.6f ? 0.6f / biggest : 1f;
            for (int j = 0; j < QN; j++) dqs[j] = Mathf.Clamp(dqs[j] + Jte[j] * step, qlo[j], qhi[j]);
            if (err <= 1e-6f && iter > 0) break;
        }
        // When stepping sway exceeds 0.05 × scale, a cast from the torso along the move, 0.35 ×
        // scale longer, cuts sway to 20% if static geometry is in the way.
        if (feetGo && (Mathf.Abs(dqs[qSX]) > 0.05f * s || Mathf.Abs(dqs[qSZ]) > 0.05f * s)) {
            Vector3 move = sR * dqs[qSX] + sF * dqs[qSZ];
            if (Combat.StaticCast(sT, move.normalized, move.magnitude + 0.35f * s, out RaycastHit hit, 0.25f)) {
                dqs[qSX] *= 0.2f;
                dqs[qSZ] *= 0.2f;
            }
        }
        for (int j = 0; j < QN; j++) bqT[j] = dqs[j];
    }

    /// <summary>
    /// Active-set solve of the normal equations under box limits. Entries whose unconstrained step
    /// would leave their range are pinned to the violated bound: their rows become identity, and
    /// their fixed change is moved to the right side. The solve repeats until nothing new is
    /// pinned, for up to four passes. The caller clamps the result in any case. It returns false
    /// only when Geo.Solve fails.
    /// </summary>
    bool SolveBounded() {
        System.Array.Copy(JtJ, Asave, JtJ.Length);
        System.Array.Copy(Jte, bsave, QN);
        for (int i = 0; i < QN; i++) pinned[i] = false;
        for (int pass = 0; pass < 4; pass++) {
            System.Array.Copy(Asave, JtJ, JtJ.Length);
            System.Array.Copy(bsave, Jte, QN);
            for (int i = 0; i < QN; i++) {
                if (!pinned[i]) continue;
                float d = pinTo[i] - dqs[i];
                for (int j = 0; j < QN; j++) {
                    Jte[j] -= Asave[j, i] * d;
                    JtJ[j, i] = 0f;
                    JtJ[i, j] = 0f;
                }
                JtJ[i, i] = 1f;
                Jte[i] = d;
            }
            if (!Geo.Solve(JtJ, Jte, QN)) return false;
            bool changed = false;
            for (int i = 0; i < QN; i++) {
                if (pinned[i]) continue;
                float v = dqs[i] + Jte[i];
                if (v > qhi[i] + 1e-5f || v < qlo[i] - 1e-5f) {
                    pinned[i] = true;
                    pinTo[i] = v > qhi[i] ? qhi[i] : qlo[i];
                    changed = true;
                }
            }
            if (!changed) return true;
        }
        return true;
    }

    /// <summary>
    /// Contact end 6 maps to side 0 and end 9 to side 1. Any other limb contact means no hand is
    /// protected. Without a limb contact, a punch clip counts as side 1.
    /// </summary>
    int StrikingHand() {
        if (Blow.Active && Blow.Contact.HasLimb) {
            if (Blow.Contact.End == 6) return 0;
            if (Blow.Contact.End == 9) return 1;
            return -1;
        }
        return Punching ? 1 : -1;
    }

    /// <summary>
    /// Builds the 13 capsules for a candidate posture from the snapshot. Sway and drop shift the
    /// torso. The torso rotates about its shifted centre, and the head turns about the neck on axes
    /// carried by that rotation. Hands move in the rotated frame with elbows re-solved for fixed
    /// segment lengths. Feet move with sway only when stepping, and lift up and slightly forward.
    /// </summary>
    void FK(float[] q) {
        Vector3 sway = sR * q[qSX] + sF * q[qSZ];
        Vector3 drop = Vector3.down * q[qDrop];
        Vector3 shift = sway + drop;
        Vector3 T = sT + shift;
        Quaternion Ru = Quaternion.AngleAxis(q[qTwist] * Mathf.Rad2Deg, sU)
                      * Quaternion.AngleAxis(q[qPitch] * Mathf.Rad2Deg, sR)
                      * Quaternion.AngleAxis(-q[qRoll] * Mathf.Rad2Deg, sF);
        Vector3 Up(Vector3 u) => T + Ru * (u - sT);
        fkT = T;
        fkRu = Ru;
        Vector3 neck = Up(sN);
        fkN = neck;
        Quaternion Rh = Quaternion.AngleAxis(q[qHP] * Mathf.Rad2Deg, Ru * sR) * Quaternion.AngleAxis(-q[qHR] * Mathf.Rad2Deg, Ru * sF);
        Vector3 head = neck + Rh * (Up(sHd) - neck);
        Vector3 crown = neck + Rh * (Up(sTop) - neck);
        cA[0] = sH + shift;
        cB[0] = T;
        cA[1] = T;
        cB[1] = neck;
        cA[2] = head;
        cB[2] = crown;
        for (int s = 0; s < 2; s++) {
            int h = s == 0 ? qLH : qRH;
            Vector3 shoulder = Up(sSh[s]);
            // Hand offsets are applied in the rotated torso frame, so a hand entry means the same
            // body-relative direction whatever the lean.
            Vector3 hand = Up(sHa[s]) + Ru * (sR * q[h] + sU * q[h + 1] + sF * q[h + 2]);
            Vector3 elbow = Geo.Mid(shoulder, ref hand, lUA[s], lFA[s], Up(sEl[s]));
            Vector3 fist = hand + (hand - elbow).normalized * fistLen;
            cA[3 + s * 2] = shoulder;
            cB[3 + s * 2] = elbow;
            cA[4 + s * 2] = elbow;
            cB[4 + s * 2] = fist;
            Vector3 hip = sLg[s] + shift;
            Vector3 raise = (sU + sF * 0.35f) * q[s == 0 ? qLF : qRF];
            // Planted feet ignore sway, so sway bends the legs through the re-solved knees instead
            // of sliding the feet.
            Vector3 foot = sFt[s] + (feetGo ? sway : Vector3.zero) + raise;
            Vector3 knee = Geo.Mid(hip, ref foot, lTh[s], lSh[s], sKn[s] + shift);
            cA[7 + s * 2] = hip;
            cB[7 + s * 2] = knee;
            cA[8 + s * 2] = knee;
            cB[8 + s * 2] = foot;
            cA[11 + s] = foot;
            cB[11 + s] = foot + sToeOff[s];
        }
    }

    /// <summary>
    /// Approximate rate of change of a capsule end point with respect to each entry, case by kind.
    /// Feet follow sway only while stepping. Knees get half of the sway, drop and lift. Everything
    /// above the pelvis gets full translation plus rotation columns about the torso centre, and the
    /// head also about the neck. Upper arms get half of the hand offset and forearms the full
    /// offset.
    /// </summary>
    void Deriv(int kind, int side, Vector3 p, Vector3[] d) {
        for (int i = 0; i < QN; i++) d[i] = Vector3.zero;
        bool planted = !feetGo;
        if (kind == 6) {
            if (!planted) {
                d[qSX] = sR;
                d[qSZ] = sF;
            }
            d[side == 0 ? qLF : qRF] = sU + sF * 0.35f;
            return;
        }
        if (kind == 5) {
            d[qSX] = sR * (planted ? 0.5f : 1f);
            d[qSZ] = sF * (planted ? 0.5f : 1f);
            // A drop bends the knee down and forward, which makes a crouch show up as the knee
            // moving toward the blade.
            d[qDrop] = Vector3.down * 0.5f + sF * 0.3f;
            d[side == 0 ? qLF : qRF] = (sU + sF * 0.35f) * 0.5f;
            return;
        }
        d[qSX] = sR;
        d[qSZ] = sF;
        d[qDrop] = Vector3.down;
        if (kind == 0) return;
        // For a rotation about unit axis a, a point at offset r from the pivot moves at a × r per
        // radian. The pitch and roll axes are the rotated ones from the last FK.
        Vector3 r = p - fkT;
        d[qTwist] = Vector3.Cross(sU, r);
        d[qPitch] = Vector3.Cross(fkRu * sR, r);
        d[qRoll] = -Vector3.Cross(fkRu * sF, r);
        if (kind == 2) {
            Vector3 rn = p - fkN;
            d[qHP] = Vector3.Cross(fkRu * sR, rn);
            d[qHR] = -Vector3.Cross(fkRu * sF, rn);
            return;
        }
        if (kind == 3 || kind == 4) {
            int h = side == 0 ? qLH : qRH;
            float g = kind == 4 ? 1f : 0.5f;
            d[h] = fkRu * sR * g;
            d[h + 1] = fkRu * sU * g;
            d[h + 2] = fkRu * sF * g;
        }
    }

    /// <summary>
    /// Gives jelly-body parts an instant velocity shove away from fast dodged blades. Segments from
    /// Avatar.B are tested against the blade now and the blade predicted 2 × dt ahead, clamped to
    /// 0.03–0.07 s. Blades moving slower than 3 m/s relative to the unit are ignored.
    /// </summary>
    void Reflex(float dt) {
        if (threats.Count == 0 || !jellyBody || !drive || !drive.Ready || !Avatar || IsDown || Dying) return;
        Transform[] B = Avatar.B;
        float s = Avatar.Scale;
        Vector3 myVel = data && data.mainRig ? data.mainRig.velocity : Vector3.zero;
        foreach (Threat th in threats.Values) {
            if (!th.dodged || th.shot || !th.cw) continue;
            WeaponShape shape = WeaponShape.Of(th.cw);
            if (shape == null || !shape.rb) continue;
            Rigidbody rb = shape.rb;
            Vector3 com = rb.worldCenterOfMass;
            Vector3 angVel = rb.angularVelocity;
            float spin = angVel.magnitude;
            Vector3 axis = spin > 0.001f ? angVel / spin : Vector3.up;
            float ahead = Mathf.Clamp(dt * 2f, 0.03f, 0.07f);
            Quaternion turn = Quaternion.AngleAxis(Mathf.Min(spin * ahead * Mathf.Rad2Deg, 60f), axis);
            Vector3 wa = rb.position + rb.rotation * shape.a;
            Vector3 wb = rb.position + rb.rotation * shape.b;
            Vector3 pa = com + rb.velocity * ahead + turn * (wa - com);
            Vector3 pb = com + rb.velocity * ahead + turn * (wb - com);
            Vector3 rel = rb.velocity + Vector3.Cross(angVel, wb - com) - myVel;
            if (rel.sqrMagnitude < 9f) continue;
            for (int i = 0; i < ReflexBones.GetLength(0); i++) {
                Transform bone = B[ReflexBones[i, 0]];
                if (!bone) continue;
                Vector3 ba = bone.position;
                int end = ReflexBones[i, 1];
                Vector3 bb = end >= 0 && B[end] ? B[end].position : ba + bone.rotation * Vector3.up * 0.22f * s;
                float reach = CapR[i] * s + shape.r + 0.03f * s;
                float dist = Mathf.Min(Geo.SegSeg(pa, pb, ba, bb, out Vector3 onBlade, out Vector3 onBone, out _),
                                       Geo.SegSeg(wa, wb, ba, bb, out _, out _, out _));
                if (dist >= reach) continue;
                Vector3 push = onBone - onBlade;
                Vector3 blade = pb - pa;
                push -= Vector3.Project(push, blade);
                if (push.sqrMagnitude < 1e-6f) push = Vector3.Cross(blade, Vector3.up);
                if (push.sqrMagnitude < 1e-6f) continue;
                push.Normalize();
                // The shove is the gap still needed over the look-ahead time: reach 0.2, distance
                // 0.1 and ahead 0.05 give 2 m/s, capped at 6 m/s. The parent part gets half.
                float kick = Mathf.Clamp((reach - dist) / ahead, 0f, 6f);
                Rigidbody part = drive.Part(i);
                if (part && !part.isKinematic) part.velocity += push * kick;
                Rigidbody parent = drive.Part(JellyDrive.PartUp(i));
                if (parent && !parent.isKinematic) parent.velocity += push * kick * 0.5f;
            }
        }
    }

    /// <summary>
    /// Moves the feet while sway carries the stepping body. The foot on the side the goal points
    /// toward leads. The other starts once the lead is 45% through a 0.15 s step. Each foot follows
    /// a smoothed path with an arc that peaks at 0.11 × scale and keeps its starting height above
    /// the floor.
    /// </summary>
    void StepFeet(float dt, bool on) {
        HeroAvatar av = Avatar;
        Vector3 goal = stepR * bqT[qSX] + stepF * bqT[qSZ];
        bool go = on && feetGo && av
                  && (goal.magnitude > 0.05f * sS || (stepR * bq[qSX] + stepF * bq[qSZ]).magnitude > 0.05f * sS);
        // When stepping is no longer wanted, the step blend fades out over 0.18 s before stepping
        // ends, so the feet do not snap back.
        if (!go) {
            if (drive) drive.StepOn = false;
            if (stepping) {
                feetW = Mathf.MoveTowards(feetW, 0f, dt / 0.18f);
                if (feetW <= 0f) stepping = false;
            }
            return;
        }
        // At the start of stepping, both feet are recorded as settled (step time 1), along with
        // their height above the floor, so nothing moves until a goal appears.
        if (!stepping) {
            stepping = true;
            for (int i = 0; i < 2; i++) {
                Vector3 foot = av.B[i == 0 ? 12 : 15].position;
                plant0[i] = stepFrom[i] = stepAt[i] = foot;
                ankle[i] = Mathf.Max(0f, foot.y - FloorAt(foot));
                stepT[i] = 1f;
            }
            stepGoal = Vector3.zero;
        }
        feetW = Mathf.MoveTowards(feetW, 1f, dt / 0.06f);
        if (drive) {
            drive.StepOn = true;
            // The drive is told where the hip should stand: the frozen anchor plus the current
            // sway.
            drive.StepTo = stepAnchor + stepR * bq[qSX] + stepF * bq[qSZ];
        }
        // A goal that moves more than 0.1 × scale restarts both feet from where they are now
        // toward the new goal.
        if ((goal - stepGoal).sqrMagnitude > 0.1f * 0.1f * sS * sS) {
            for (int i = 0; i < 2; i++) {
                stepFrom[i] = stepAt[i];
                stepT[i] = 0f;
            }
            stepGoal = goal;
            stepLead = Vector3.Dot(plant0[0] - plant0[1], goal) >= 0f ? 0 : 1;
        }
        for (int i = 0; i < 2; i++) {
            if (i == stepLead || stepT[stepLead] > 0.45f) stepT[i] = Mathf.Min(1f, stepT[i] + dt / 0.15f);
            Vector3 p = Vector3.Lerp(stepFrom[i], plant0[i] + stepGoal, Geo.Smooth(stepT[i]));
            p.y = FloorAt(p) + ankle[i] + Mathf.Sin(Mathf.PI * stepT[i]) * 0.11f * sS;
            stepAt[i] = p;
        }
    }

    /// <summary>
    /// Writes the sprung posture onto the avatar. The hips shift (sway only when feet are planted)
    /// and the torso and head rotate. Hands are moved by a two-segment solve to their offsets. Legs
    /// are re-solved so the feet stay where they were before the hip moved, or go to their stepped
    /// position, plus lift. A lifted foot pitches up by as much as 25° at 0.3 × scale of lift.
    /// </summary>
    void ApplyBody() {
        Transform[] B = Avatar.B;
        // Foot positions and rotations are read before the hips move; otherwise the leg solve
        // would carry the feet along with the body.
        Vector3[] feet = { B[12].position, B[15].position };
        Quaternion[] feetRot = { B[12].rotation, B[15].rotation };
        Vector3 shift = (feetGo ? Vector3.zero : sR * bq[qSX] + sF * bq[qSZ]) + Vector3.down * bq[qDrop];
        if (shift.sqrMagnitude > 1e-8f) B[0].position += shift;
        Quaternion Ru = Quaternion.AngleAxis(bq[qTwist] * Mathf.Rad2Deg, sU)
                      * Quaternion.AngleAxis(bq[qPitch] * Mathf.Rad2Deg, sR)
                      * Quaternion.AngleAxis(-bq[qRoll] * Mathf.Rad2Deg, sF);
        B[1].rotation = Ru * B[1].rotation;
        Quaternion Rh = Quaternion.AngleAxis(bq[qHP] * Mathf.Rad2Deg, Ru * sR) * Quaternion.AngleAxis(-bq[qHR] * Mathf.Rad2Deg, Ru * sF);
        B[2].rotation = Rh * B[2].rotation;
        for (int s = 0; s < 2; s++) {
            int h = s == 0 ? qLH : qRH;
            int root = s == 0 ? 4 : 7;
            Vector3 off = sR * bq[h] + sU * bq[h + 1] + sF * bq[h + 2];
            if (off.sqrMagnitude < 1e-6f) continue;
            Vector3 target = B[root + 2].position + Ru * off;
            ActiveMotion.TwoBone(B[root], B[root + 1], B[root + 2], target, sF);
        }
        for (int s = 0; s < 2; s++) {
            int root = s == 0 ? 10 : 13;
            Vector3 foot = stepping ? Vector3.Lerp(feet[s], stepAt[s], feetW) : feet[s];
            float raise = bq[s == 0 ? qLF : qRF];
            foot += (sU + sF * 0.35f) * raise;
            if ((foot - B[root + 2].position).sqrMagnitude < 1e-8f) continue;
            ActiveMotion.TwoBone(B[root], B[root + 1], B[root + 2], foot, sF);
            B[root + 2].rotation = raise > 0.05f * sS
                ? Quaternion.Slerp(feetRot[s], Quaternion.AngleAxis(25f, Ru * sR) * feetRot[s], Mathf.Clamp01(raise / (0.3f * sS)))
                : feetRot[s];
        }
    }

    public bool JellyBody => jellyBody;
    public float MoveSpeed => speed;
    protected virtual bool IsPunch(string clip) => false;
    /// <summary>
    /// Decided by the subclass's IsPunch on the name of the clip now playing.
    /// </summary>
    bool Punching => Avatar && Avatar.Player.Current != null && IsPunch(Avatar.Player.Current.Name);
    protected virtual bool Heavy => false;
    public virtual bool IsDown => down || corpse || showingRagdoll;

    /// <summary>
    /// Links every rigidbody under the unit to this component through BodyContact. It takes the
    /// team material from the second shared material of the TabsUnit renderer, builds the first
    /// avatar, listens for weapon attack starts, and schedules the first blink 1–3 s out.
    /// </summary>
    protected override void Start() {
        base.Start();
        unit = GetComponent<Unit>();
        data = unit ? unit.data : null;
        Live.Add(this);
        if (data != null) {
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>(true)) {
                if (!rb) continue;
                BodyContact bc = rb.GetComponent<BodyContact>();
                if (!bc) bc = rb.gameObject.AddComponent<BodyContact>();
                bc.look = this;
            }
        }
        Renderer skin = TransformExtensions.FindChildRecursive(transform, "TabsUnit")?.GetComponent<Renderer>();
        if (skin && skin.sharedMaterials.Length > 1) team = skin.sharedMaterials[1];
        Become(startAlt);
        wh2 = GetComponentInChildren<WeaponHandler>();
        if (wh2 != null) wh2.AttackStarted += OnStrike;
        nextBlink = Time.time + Random.Range(1f, 3f);
        if (!SkinMode && !GetComponent<HeroTravel>()) gameObject.AddComponent<HeroTravel>();
    }

    /// <summary>
    /// Reverses Start's registrations, restores any collisions switched off by dodges, and destroys
    /// the avatar object.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();
        Live.Remove(this);
        ClearThreats();
        if (wh2 != null) wh2.AttackStarted -= OnStrike;
        if (Avatar) Destroy(Avatar.gameObject);
    }

    /// <summary>
    /// Rebuilds the avatar in the chosen look. An existing avatar's position is kept; a first build
    /// is placed on the ground under the main rigidbody, facing the unit's forward. The unit's own
    /// renderers, except particle renderers and visible held weapons, are recorded with their
    /// enabled state and hidden. If the avatar cannot be built, it returns before that and the
    /// ragdoll stays visible.
    /// </summary>
    public void Become(bool cyber) {
        AltLook = cyber;
        bool had = Avatar;
        Vector3 at = had ? Avatar.transform.position : Vector3.zero;
        if (Avatar) Destroy(Avatar.gameObject);
        Avatar = HeroAvatar.Create(PackFor(cyber), cyber, team);
        if (!Avatar) {
            NRPlugin.Log.LogWarning("Avatar could not be built (model missing): the ragdoll is shown.");
            return;
        }
        ragdoll.Clear();
        ragdollWasOn.Clear();
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
            if (r && !(r is ParticleSystemRenderer) && !HeldWeapon(r)) {
                ragdoll.Add(r);
                ragdollWasOn.Add(r.enabled);
            }
        }
        ShowRagdoll(false);
        if (data && data.mainRig) {
            if (had) Avatar.Place(at, yaw);
            else {
                yaw = Yaw(Combat.Forward(unit));
                Avatar.Place(Combat.Ground(data.mainRig.position), yaw);
            }
            lastHip = data.mainRig.position;
        }
        // Clip events set hand poses, and footfall events trigger OnFoot and dust unless the body
        // is down. Every event is also passed to OnClipEvent.
        Avatar.Player.OnEvent += (c, e) => {
            if (!Avatar) return;
            if (e.name == "hand" && e.pose != null) {
                if (e.side == "L" || e.side == "both") Avatar.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") Avatar.SetHand("R", e.pose);
            } else if (e.name == "stomp" || e.name == "foot" || e.name == "land") {
                if (!IsDown) {
                    OnFoot(e.name, e.side);
                    KickDust(e.name, e.side);
                }
            }
            OnClipEvent(c, e);
        };
        Avatar.Player.Play(AnimClip.Get(IdleClip(cyber)), 0f, 1f, true);
        Avatar.SetFace(0, 0, 0, DefaultMark(cyber), 0);
        OnBecame(cyber);
    }

    protected virtual HeroModel.Pack PackFor(bool alt) => null;
    protected virtual string IdleClip(bool alt) => alt ? "cs_idle" : "idle";
    /// <summary>
    /// Above 0.6 the walk clip plays; above 3.4 the run clip (2.6 in the alternate look); otherwise
    /// idle.
    /// </summary>
    protected virtual string LocoClip(float speed) => AltLook
        ? (speed > 2.6f ? "cs_run" : speed > 0.6f ? "cs_walk" : "cs_idle")
        : (speed > 3.4f ? "run" : speed > 0.6f ? "walk" : "idle");
    public virtual string RunClip => AltLook ? "cs_run" : "run";
    public virtual string JumpPrefix => AltLook ? "cs_jump_" : "jump_";
    protected virtual string[] StrikeClips => AltLook ? CsStrikes : Strikes;
    protected virtual void OnFoot(string ev, string side) { }
    protected virtual void OnClipEvent(AnimClip c, AnimClip.Event e) { }
    protected virtual bool FootDust => true;
    protected virtual int DefaultMark(bool alt) => alt ? 1 : 0;
    protected virtual HeroFace FaceOf(string name) => HeroFace.Get(name);
    protected virtual void OnBecame(bool alt) { }
    protected virtual bool CinematicDeath() => false;

    public virtual bool HasDeathScene => false;
    public bool DeathOver { get; private set; }
    public bool BodyFree => Dying ? DeathOver : !HasDeathScene;
    public virtual bool Cuttable => true;

    /// <summary>
    /// Runs a death scene to completion and then sets DeathOver. BodyFree reports true only after
    /// that when the unit is dying.
    /// </summary>
    protected System.Collections.IEnumerator Scene(System.Collections.IEnumerator run) {
        yield return run;
        DeathOver = true;
    }
    protected virtual void OnRagdollDeath() { }

    /// <summary>
    /// Uses forceRenderingOff, so renderers that were disabled when recorded stay hidden even when
    /// the ragdoll is shown.
    /// </summary>
    protected void ShowRagdoll(bool on) {
        showingRagdoll = on;
        for (int i = 0; i < ragdoll.Count; i++) {
            Renderer r = ragdoll[i];
            if (r) r.forceRenderingOff = !on || !ragdollWasOn[i];
        }
        if (Avatar) Avatar.Show(!on);
    }

    /// <summary>
    /// Heading in degrees from +Z toward +X: (0, 0, 1) gives 0 and (1, 0, 0) gives 90.
    /// </summary>
    static float Yaw(Vector3 f) => Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;

    static bool HeldWeapon(Renderer r) => r.enabled && r.GetComponentInParent<Weapon>();

    //--- active locomotion ----------------------------------------------------------------
    void KickDust(string ev, string side) {
        if (NoDust || !FootDust || !Avatar || !data || !data.mainRig) return;
        bool land = ev == "land";
        string cName = Avatar.Player.Current != null ? Avatar.Player.Current.Name : "";
        if (!land && cName.StartsWith(JumpPrefix)) return;   // takeoff and apex are not footfalls
        Vector3 foot;
        if (land) foot = Avatar.transform.position;
        else {
            Transform b = Avatar.B[side == "L" ? 12 : 15];
            if (!b) return;
            foot = b.position;
        }
        float s = Avatar.Scale;
        Vector3 floor = Combat.Ground(foot);
        if (foot.y - floor.y > 0.35f * s) return;
        Vector3 v = data.mainRig.velocity; v.y = 0f;
        float gm = v.magnitude;
        Vector3 fwd = gm > 0.5f ? v / gm : Avatar.transform.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
        bool run = gm > 3.4f * s || cName.Contains("run") || cName.Contains("dash");
        string name = land ? "land_dust"
                           : (AltLook ? "stomp_dust" : run ? "run_dust" : "step_dust");
        float lm = land ? (AltLook ? 1.4f : 1f) : (AltLook ? run ? 1.15f : 0.85f : 1f);
        Quaternion rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
        Vector3 at = floor + Vector3.up * 0.02f * s;
        if (Cutscene.Playing || Unscaled) FxLib.SpawnUnscaled(name, at, rot, s * lm);
        else FxLib.Spawn(name, at, rot, s * lm);
    }

    bool driveFailed;

    /// <summary>
    /// The jelly body needs the plugin option, a normal-time battle with no cutscene or cinematic
    /// ability, and all ragdoll transforms. It adds a JellyDrive on first use. A failed drive setup
    /// is remembered, so it is not tried again for this component.
    /// </summary>
    bool JellyNow() {
        if (!NRPlugin.Jelly || Unscaled || Dying || Cutscene.Playing || driveFailed || !FindRag()) return false;
        if (!NRAbility.InBattle) return false;
        if (NRAbility.Running(unit) is HeroAbility running && running.Cinematic) return false;
        if (!drive) drive = gameObject.GetComponent<JellyDrive>(); if (!drive) drive = gameObject.AddComponent<JellyDrive>();
        if (!drive.Ready && !drive.Setup(unit, rag)) {
            driveFailed = true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Plays a clip as the current action. LateUpdate calls onEnd when the clip finishes, and drops
    /// it silently if another clip replaces this one. A missing clip calls onEnd at once and
    /// returns false. Root motion is measured from the current heading.
    /// </summary>
    public bool Act(string clip, float speed = 1f, System.Action onEnd = null, float crossfade = 0.08f) {
        AnimClip c = AnimClip.Get(clip);
        if (c == null || !Avatar) {
            onEnd?.Invoke();
            return false;
        }
        action = c;
        onActionEnd = onEnd;
        Avatar.Player.Play(c, crossfade, speed, true);
        rootMotion = c.HasRootMotion;
        rootYaw = yaw;
        rootLast = Vector3.zero;
        return true;
    }

    public bool ActFrom(string clip, float t, float speed = 1f) {
        if (!Act(clip, speed, null, 0f)) return false;
        // Fast-forwards the new action to time t. Root tracking starts from there, so the skipped
        // part adds no movement.
        Avatar.Player.Tick(t);
        if (rootMotion) rootLast = Avatar.Player.Root();
        return true;
    }

    /// <summary>
    /// Probes the ground from 1 m above the point, so a point slightly below the surface still
    /// finds it.
    /// </summary>
    public static float FloorAt(Vector3 p) => Combat.Ground(p + Vector3.up).y;

    public bool Acting => action != null;

    public void StopAct() {
        action = null;
        onActionEnd = null;
    }

    public void Emote(string face, float seconds) {
        emote = face;
        emoteUntil = (Unscaled ? Time.unscaledTime : Time.time) + seconds;
    }

    public void SetBaseFace(string face) => baseFace = face;

    /// <summary>
    /// A weapon attack plays a random strike clip and a half-second emote, unless the avatar is
    /// busy, controlled or down.
    /// </summary>
    void OnStrike(Unit u, Vector3 pos, Rigidbody target, Vector3 dir, WeaponHandler.ForceWeapon fw) {
        if (Control || action != null || !Avatar || IsDown) return;
        string[] clips = StrikeClips;
        Act(clips[Random.Range(0, clips.Length)], AltLook ? 1.3f : 1.15f, null, 0.08f);
        Emote(Random.value < 0.5f ? "angry" : "determined", 0.5f);
    }

    protected override void Update() {
        base.Update();
    }

    /// <summary>
    /// The per-frame pipeline. Check gore and death, then either follow a corpse, play a death
    /// scene, or place and animate the living avatar. The layers below run in a set order: later
    /// ones overwrite earlier rotations. That is why AimArm runs again after FollowPose.
    /// </summary>
    protected override void LateUpdate() {
        base.LateUpdate();
        if (!Avatar || !unit || !data) return;
        float dt = Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
        Camera cam = CamUtil.Main;
        // Level of detail follows the camera distance.
        if (cam) Avatar.Lod((cam.transform.position - Avatar.transform.position).magnitude);
        // Once the unit is dead, gore is checked every 0.25 s. A gored unit turns this component
        // off entirely.
        if (data.Dead && Time.time >= goreCheck) {
            goreCheck = Time.time + 0.25f;
            if (Gore.IsGored(unit)) {
                enabled = false;
                return;
            }
        }
        if (corpse) {
            Corpse(dt);
            return;
        }
        if (data.Dead && threats.Count > 0) ClearThreats();
        // On death, a cinematic death sets Dying. Otherwise the avatar becomes a corpse that
        // follows the ragdoll if its transforms are found. If not, it is hidden, the ragdoll is
        // shown with a dead face, and the component stops.
        if (data.Dead && !Dying) {
            if (CinematicDeath()) Dying = true;
            else {
                if (!revealed && FindRag()) {
                    corpse = true;
                    down = true;
                    jelly = false;
                    LooseShoulders(true);
                    HeroFace dead = FaceOf("dead");
                    Avatar.SetFace(dead.eye, dead.brow, dead.mouth, DefaultMark(AltLook), 3);
                    OnRagdollDeath();
                    Corpse(dt);
                    return;
                }
                Avatar.Show(false);
                ShowRagdoll(true);
                FaceDead();
                OnRagdollDeath();
                enabled = false;
                return;
            }
        }
        // During a death scene only the clip, hit reactions and face update. Placement is left to
        // the scene.
        if (Dying) {
            Avatar.Player.Tick(dt);
            React.Apply(Avatar, dt);
            Face(dt);
            return;
        }
        jellyBody = JellyNow();
        // Under Control the avatar is placed by actions and root motion, not by the hip. The
        // follow weight rises over 0.12 s with a jelly body and falls over 0.15 s without.
        if (Control) {
            down = false;
            jelly = false;
            jellyW = 0f;
            if (drive) drive.Loose = false;
            follow = jellyBody ? Mathf.MoveTowards(follow, 1f, dt / 0.12f) : Mathf.MoveTowards(follow, 0f, dt / 0.15f);
        } else {
            Vector3 hip = data.mainRig ? data.mainRig.position : transform.position;
            Vector3 floor = Combat.Ground(hip);
            // Standing hip height starts at 1.05 × the ragdoll hip scale (or avatar scale). Below,
            // it drifts 2% per frame toward the measured height whenever the unit stands normally.
            if (standHip < 0f) standHip = 1.05f * (FindRag() ? rag[0].lossyScale.y : Avatar.Scale);
            float rise = hip.y - floor.y - standHip;
            if (Punching) punchAt = Time.time;
            // More than 60° of torso tilt counts as toppled, except within 0.5 s after an evade or
            // 0.6 s after a punch, when tilt is expected.
            bool toppled = data.torso && Vector3.Angle(data.torso.up, Vector3.up) > 60f
                           && Time.time - evadeEnded > 0.5f && Time.time - punchAt > 0.6f;
            if (data.fallTime <= 0f && rise > -0.3f && rise < 0.25f && !toppled)
                standHip = Mathf.Lerp(standHip, hip.y - floor.y, 0.02f);
            // Falling, the hip below half its standing height, toppling, a victim animation, or in
            // skin mode a hip lifted more than 0.45 all put the avatar down.
            if ((data.fallTime > 0f || hip.y - floor.y < 0.5f * standHip || toppled || (SkinMode && rise > 0.45f) || GetComponent<VictimAnim>()) && FindRag()) {
                if (!down) GoDown();
                upFor = 0f;
                RiseCheck(dt);
            } else if (down) {
                // Leaving down needs 0.25 s in a row of no falling, ragdoll control above 0.85 and
                // the hip near standing height.
                bool steady = data.fallTime <= 0f && data.ragdollControl > 0.85f && rise > -0.25f * standHip && !toppled;
                upFor = steady ? upFor + dt : 0f;
                if (upFor > 0.25f) down = false;
            }
            follow = down || jellyBody ? Mathf.MoveTowards(follow, 1f, dt / FollowIn) : Mathf.MoveTowards(follow, 0f, dt / FollowOut);
            if (drive) drive.Loose = !down && rise > 0.25f;
            // A hip lifted more than 0.3 raises the floor used for placement, so the avatar hangs
            // at standing height under the hip. Above 0.45 it counts as airborne.
            if (!SkinMode && rise > 0.3f && !down) {
                floor.y = hip.y - standHip;
                if (rise > 0.45f) airborne = true;
            }
            Vector3 vel = (hip - lastHip) / Mathf.Max(0.0001f, dt);
            vel.y = 0f;
            lastHip = hip;
            // Speed and heading are smoothed per frame. At 60 fps speed moves 1 − e^(−8/60) ≈
            // 12.5% of the way to the new value.
            speed = Mathf.Lerp(speed, vel.magnitude, 1f - Mathf.Exp(-8f * dt));
            yaw = Mathf.LerpAngle(yaw, Yaw(Combat.Forward(unit)), 1f - Mathf.Exp(-10f * dt));
            float y = Avatar.transform.position.y;
            // Following the ragdoll, or being more than 1.2 m under the floor, snaps to the floor.
            // Above it, the avatar falls at 1.25 g up to 30 m/s and lands on contact. Below it,
            // the avatar rises at 4.5 m/s.
            if (follow > 0f || y < floor.y - 1.2f) {
                y = floor.y;
                fallV = 0f;
                airborne = false;
            } else if (y > floor.y + 0.03f) {
                fallV = Mathf.Min(fallV + 9.81f * 1.25f * dt, 30f);
                y = Mathf.Max(floor.y, y - fallV * dt);
                if (!airborne && y > floor.y + 0.4f) airborne = true;
                if (y <= floor.y) Landed();
            } else {
                if (y < floor.y) y = Mathf.MoveTowards(y, floor.y, 4.5f * dt);
                if (airborne) Landed();
                fallV = 0f;
            }
            Avatar.Place(new Vector3(floor.x, y, floor.z), yaw);
            if (action == null) {
                AnimClip loco = AnimClip.Get(airborne && AnimClip.Has(JumpPrefix + "air") ? JumpPrefix + "air" : LocoClip(speed));
                if (loco != null && Avatar.Player.Current != loco) Avatar.Player.Play(loco, 0.2f, 1f, true);
                // Looping locomotion is sped up to match ground speed. Speed 5 against a clip
                // speed of 4 at scale 1 plays at 1.25; the rate is held between 0.6 and 1.7.
                if (loco != null && loco.Loop && loco.Speed > 0f)
                    Avatar.Player.Speed = Mathf.Clamp(speed / (loco.Speed * Avatar.transform.localScale.x), 0.6f, 1.7f);
            }
        }
        Avatar.Player.Tick(dt);
        ApplyContact();
        if (!jellyBody) React.Apply(Avatar, dt);
        else React.ApplyLeans(Avatar, dt);
        ApplyAim(dt);
        PostPose?.Invoke(Avatar);
        if (jelly) Jelly(dt);
        if (NRPlugin.Flexible && follow < 0.999f) Motion.Apply(this, Avatar, dt, !airborne, Control, aimW > 0.01f);
        // The clip's root x and y are treated as planar movement rotated by the heading at action
        // start, and z as degrees added to that heading. Only the change since the previous frame
        // is applied.
        if (Control && rootMotion && action != null && Avatar.Player.Current == action) {
            Vector3 cur = Avatar.Player.Root();
            Vector3 dlt = cur - rootLast; rootLast = cur;
            Vector3 d = Avatar.transform.position + Quaternion.Euler(0, rootYaw, 0) * new Vector3(dlt.x, 0, dlt.y) * Avatar.transform.localScale.x;
            d.y = FloorAt(d);
            yaw = rootYaw + cur.z;
            Avatar.Place(d, yaw);
        }
        BodyDodgeTick(dt);
        Blow.Pose(this, Avatar, dt);
        if (jellyBody && standHip > 0f && !down) {
            // The drive captures the final avatar pose with the avatar-to-ragdoll standing height
            // ratio so the ragdoll can be driven toward it.
            drive.Firm = Blow.Firm ? 1f : 0f;
            drive.Capture(Avatar, AvStand() / standHip, dt, Control, Punching && !Blow.Firm, Heavy);
        }
        if (follow > 0f) FollowPose(Ease(follow), dt, jellyBody);
        if (follow > 0f && aimW > 0f) AimArm();
        if (follow > 0f) Blow.Show(Avatar);
        // Finished actions fire their callback after being cleared, so a callback may start a new
        // Act safely.
        if (action != null && Avatar.Player.Current == action && Avatar.Player.Finished) {
            var cb = onActionEnd; action = null; onActionEnd = null; cb?.Invoke();
        } else if (action != null && Avatar.Player.Current != action) {
            action = null; onActionEnd = null;
        }
        Face(dt);
        Blow.AfterPose(Avatar);
        Reflex(dt);
    }

    internal bool RootMoving => Control && rootMotion && action != null && Avatar && Avatar.Player.Current == action;

    /// <summary>
    /// Both headings turn together so root motion keeps moving along the turned direction.
    /// </summary>
    internal void TurnBy(float deg) {
        yaw += deg;
        rootYaw += deg;
        if (Avatar) Avatar.Place(Avatar.transform.position, yaw);
    }

    void ApplyAim(float dt) {
        // The aim weight ramps at 7 per second, about 0.14 s from off to full.
        aimW = Mathf.MoveTowards(aimW, AimAt.HasValue ? 1f : 0f, dt * 7f);
        if (AimAt.HasValue) lastAim = AimAt.Value;
        recoil = Mathf.MoveTowards(recoil, 0f, dt * 90f);
        AimArm();
    }

    public void Kick(float deg = 9f) => recoil = Mathf.Max(recoil, deg);

    /// <summary>
    /// Points side 1's arm at the last aim: the upper segment's local right axis turns toward the
    /// target, the forearm gets a fixed slight turn, and the hand faces the target. Recoil then
    /// kicks the forearm and hand up, 60% and 40% of the angle, about a horizontal axis.
    /// </summary>
    void AimArm() {
        if (aimW <= 0f || !Avatar) return;
        Transform upper = Avatar.B[7];
        Transform fore = Avatar.B[8];
        Transform hand = Avatar.B[9];
        if (!upper || !fore || !hand) return;
        Vector3 to = lastAim - upper.position;
        if (to.sqrMagnitude < 0.01f) return;
        Quaternion point = Quaternion.FromToRotation(upper.rotation * Vector3.right, to.normalized) * upper.rotation;
        upper.rotation = Quaternion.Slerp(upper.rotation, point, aimW);
        fore.localRotation = Quaternion.Slerp(fore.localRotation, Quaternion.Euler(0f, -6f, 0f), aimW);
        Vector3 f = (lastAim - hand.position).normalized;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, f);
        if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(Avatar.transform.forward, f);
        up.Normalize();
        hand.rotation = Quaternion.Slerp(hand.rotation, Quaternion.LookRotation(up, Vector3.Cross(up, f)), aimW);
        if (recoil > 0.01f) {
            Vector3 axis = Vector3.Cross(f, Vector3.up);
            if (axis.sqrMagnitude > 0.0001f) {
                axis.Normalize();
                fore.rotation = Quaternion.AngleAxis(recoil * 0.6f * aimW, axis) * fore.rotation;
                hand.rotation = Quaternion.AngleAxis(recoil * 0.4f * aimW, axis) * hand.rotation;
            }
        }
    }

    void Landed() {
        // Only a landing from the air at more than 3.2 m/s plays the landing clip, and only when
        // no other action is running.
        bool hard = airborne && fallV > 3.2f;
        airborne = false;
        fallV = 0f;
        if (hard && action == null && AnimClip.Has(JumpPrefix + "land")) Act(JumpPrefix + "land", 1.1f, null, 0.05f);
    }

    /// <summary>
    /// Puts the dead face on the ragdoll's own face decals through property blocks. Eye cells come
    /// from pages of eight arranged as two columns by four rows: eye 11 is page 1, cell 3, with
    /// offset (0.5, 0.5). Decal kinds not listed here are made fully transparent.
    /// </summary>
    protected void FaceDead() {
        HeroFace face = FaceOf("dead");
        Texture2D[] pages = Avatar && Avatar.Pack != null ? Avatar.Pack.EyePages : null;
        foreach (HeroDecal decal in GetComponentsInChildren<HeroDecal>(true)) {
            Renderer r = decal.GetComponent<Renderer>();
            if (!r) continue;
            var mpb = new MaterialPropertyBlock();
            if (decal.kind == "face_eyes" && pages != null && pages.Length != 0) {
                int cell = Mathf.Clamp(face.eye, 0, pages.Length * 8 - 1);
                int i = cell % 8;
                mpb.SetTexture("_MainTex", pages[cell / 8]);
                mpb.SetVector("_MainTex_ST", new Vector4(0.5f, 0.25f, i % 2 * 0.5f, 1f - (i / 2 + 1) * 0.25f));
            } else if (decal.kind == "face_mouth") {
                mpb.SetVector("_MainTex_ST", HeroAvatar.CellST(face.mouth, 4, 8));
            } else if (decal.kind == "face_blood") {
                mpb.SetVector("_MainTex_ST", new Vector4(1f, 0.25f, 0f, 0f));
                mpb.SetColor("_Color", Color.white);
            } else if (decal.kind == "face_brows") {
                mpb.SetVector("_MainTex_ST", HeroAvatar.CellST(face.brow, 2, 4));
            } else if (decal.kind == "face_cyber") {
                mpb.SetVector("_MainTex_ST", new Vector4(1f, 0.25f, 0f, 1f - (Mathf.Clamp(DefaultMark(AltLook), 0, 3) + 1) * 0.25f));
            } else {
                mpb.SetColor("_Color", new Color(1f, 1f, 1f, 0f));
            }
            r.SetPropertyBlock(mpb);
        }
    }

    protected virtual bool CanBlink(int eye) => eye <= 6 || eye == 14 || eye == 15;

    protected virtual void BlinkCells(int eye, out int half, out int shut) {
        half = 10;
        shut = 9;
    }

    /// <summary>
    /// Shows the emote until it expires, otherwise the base face. Blood tier rises as health falls
    /// below 80%, 55% and 30%. A blink shows the half-closed cell for 0.05 s, closed until 0.11 s,
    /// half again until 0.16 s. The next blink comes 2.5–5.5 s later.
    /// </summary>
    void Face(float dt) {
        float now = Unscaled ? Time.unscaledTime : Time.time;
        HeroFace face = FaceOf(now < emoteUntil ? emote : baseFace);
        if (face.cyber < 0) face.cyber = DefaultMark(AltLook);
        if (BloodOverride >= 0) blood = BloodOverride;
        else if (data && data.maxHealth > 0f) {
            float hp = data.health / data.maxHealth;
            blood = hp < 0.3f ? 3 : hp < 0.55f ? 2 : hp < 0.8f ? 1 : 0;
        }
        if (now >= nextBlink && blinkT < 0f && CanBlink(face.eye)) {
            blinkT = 0f;
            nextBlink = now + Random.Range(2.5f, 5.5f);
        }
        if (blinkT >= 0f) {
            blinkT += dt;
            BlinkCells(face.eye, out int half, out int shut);
            if (blinkT < 0.05f) face.eye = half;
            else if (blinkT < 0.11f) face.eye = shut;
            else if (blinkT < 0.16f) face.eye = half;
            else blinkT = -1f;
        }
        Avatar.SetFace(face.eye, face.brow, face.mouth, face.cyber, blood);
    }

    /// <summary>
    /// Looks for the first skinned mesh whose bones cover all 16 names in AnimClip.BoneNames and
    /// fills rag in that order. The first bone found for each name wins.
    /// </summary>
    bool FindRag() {
        if (ragFound) return true;
        if (ragTried) return false;
        ragTried = true;
        foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (!smr || smr.bones == null || smr.bones.Length < QN) continue;
            int found = 0;
            System.Array.Clear(rag, 0, QN);
            foreach (Transform bone in smr.bones) {
                if (!bone) continue;
                int i = System.Array.IndexOf(AnimClip.BoneNames, bone.name);
                if (i >= 0 && !rag[i]) {
                    rag[i] = bone;
                    found++;
                }
            }
            if (found == QN) return ragFound = true;
        }
        System.Array.Clear(rag, 0, QN);
        return false;
    }

    /// <summary>
    /// Smoothstep: 0.25 gives 0.156 and 0.5 gives 0.5, so following starts and ends gently.
    /// </summary>
    static float Ease(float u) {
        if (u <= 0f) return 0f;
        if (u >= 1f) return 1f;
        return u * u * (3f - 2f * u);
    }

    /// <summary>
    /// Entering down releases the drive, resets all down timers and the jelly wobble, and stops any
    /// action not owned by a controller.
    /// </summary>
    void GoDown() {
        if (drive) drive.Release();
        down = true;
        upFor = 0f;
        downFor = 0f;
        stillFor = 0f;
        jelly = false;
        jellyW = 0f;
        Motion.Reset();
        if (!Control) StopAct();
    }

    /// <summary>
    /// The avatar's hip rest height plus the clip's hip offset, in world units, never below 0.2.
    /// </summary>
    float AvStand() => Mathf.Max(0.2f, (Avatar.HipRest.y + Avatar.Player.HipOffset.y) * Avatar.transform.lossyScale.y);

    /// <summary>
    /// Blends every entry's rotation toward the matching rag transform by w. With a jelly body both
    /// hands are kept. The hip goes toward the ragdoll hip, with its height rescaled from ragdoll
    /// to avatar proportions. A ragdoll hip 0.9 above the ground with standHip 1.0 and avatar stand
    /// 0.95 lands 0.855 above the ground. Then the hips lift, smoothed and capped at 1.2 × scale,
    /// until every low entry keeps its clearance.
    /// </summary>
    void FollowPose(float w, float dt, bool keepHands = false) {
        HeroAvatar av = Avatar;
        if (!av || !ragFound || !rag[0] || w <= 0f) return;
        for (int i = 0; i < QN; i++) rot0[i] = av.B[i] ? av.B[i].rotation : Quaternion.identity;
        Transform hips = av.B[0];
        Vector3 from = hips.position;
        Vector3 rp = rag[0].position;
        Vector3 ground = Combat.Ground(rp);
        float k = AvStand() / Mathf.Max(0.2f, standHip);
        Vector3 to = new Vector3(rp.x, ground.y + (rp.y - ground.y) * k, rp.z);
        for (int i = 0; i < QN; i++) {
            if (!av.B[i] || !rag[i]) continue;
            if (keepHands && (i == 6 || i == 9)) continue;
            av.B[i].rotation = Quaternion.Slerp(rot0[i], rag[i].rotation, w);
        }
        hips.position = Vector3.Lerp(from, to, w);
        float need = 0f;
        for (int i = 0; i < Low.Length; i++) {
            Transform b = av.B[Low[i]];
            if (!b) continue;
            float fy = Combat.Ground(b.position).y;
            need = Mathf.Max(need, fy + LowR[i] * av.Scale - b.position.y);
        }
        lift = Mathf.Lerp(lift, Mathf.Min(need, 1.2f * av.Scale) * w, 1f - Mathf.Exp(-14f * dt));
        if (lift > 0.0001f) hips.position += Vector3.up * lift;
    }

    /// <summary>
    /// Keeps a dead avatar following its ragdoll. A unit that comes back to life stops being a
    /// corpse and gets its shoulder limits back.
    /// </summary>
    void Corpse(float dt) {
        if (revealed || !Avatar) {
            enabled = false;
            return;
        }
        if (!data || !data.Dead) {
            corpse = false;
            LooseShoulders(false);
            return;
        }
        follow = Mathf.MoveTowards(follow, 1f, dt / FollowIn);
        Vector3 at = Combat.Ground(data.mainRig ? data.mainRig.position : transform.position);
        Avatar.Place(at, yaw);
        Avatar.Player.Tick(dt);
        FollowPose(Ease(follow), dt, false);
    }

    /// <summary>
    /// While a corpse, each Arm_Left and Arm_Right joint's twist limit opens to
    /// JellyDrive.ShoulderOpen. The drive's stored shoulder values are kept for restoring when it
    /// has them, else the joint's current ones. Calling with false restores and forgets them;
    /// repeat opens are ignored.
    /// </summary>
    void LooseShoulders(bool on) {
        if (!on) {
            foreach (var s in shoulders) {
                if (!s.Item1) continue;
                s.Item1.angularZMotion = s.Item2;
                s.Item1.angularZLimit = s.Item3;
            }
            shoulders.Clear();
            return;
        }
        if (shoulders.Count > 0 || !unit) return;
        foreach (Rigidbody rb in Combat.Rigs(unit)) {
            if (!rb) continue;
            if (rb.name != "Arm_Left" && rb.name != "Arm_Right") continue;
            ConfigurableJoint joint = rb.GetComponent<ConfigurableJoint>();
            if (!joint) continue;
            ConfigurableJointMotion motion;
            SoftJointLimit limit;
            if (!drive || !drive.GameShoulder(joint, out motion, out limit)) {
                motion = joint.angularZMotion;
                limit = joint.angularZLimit;
            }
            shoulders.Add((joint, motion, limit));
            joint.angularZMotion = ConfigurableJointMotion.Limited;
            joint.angularZLimit = new SoftJointLimit { limit = JellyDrive.ShoulderOpen };
        }
    }

    /// <summary>
    /// Swaps a living avatar for its ragdoll for good. It is skipped during a death scene.
    /// </summary>
    public static void Reveal(Unit u) {
        HeroLook look = u ? u.GetComponent<HeroLook>() : null;
        if (!look || !look.Avatar || look.revealed || look.Dying) return;
        look.revealed = true;
        look.Avatar.Show(false);
        look.ShowRagdoll(true);
    }

    /// <summary>
    /// Each rag transform's rotation relative to its parent. The first is taken relative to the
    /// unit's facing, so heading changes do not read as wobble.
    /// </summary>
    void RagLocal(Quaternion[] q) {
        Quaternion facing = Quaternion.Euler(0f, Yaw(Combat.Forward(unit)), 0f);
        q[0] = Quaternion.Inverse(facing) * rag[0].rotation;
        for (int i = 1; i < QN; i++) q[i] = Quaternion.Inverse(rag[RagParent[i]].rotation) * rag[i].rotation;
    }

    float RagHipHeight() => rag[0].position.y - Combat.Ground(rag[0].position).y;

    /// <summary>
    /// One-line text snapshot of the following and jelly state for diagnostics.
    /// </summary>
    internal string RagDebug() {
        float ragHip = ragFound ? RagHipHeight() : -1f;
        float tilt = data && data.torso ? Vector3.Angle(data.torso.up, Vector3.up) : -1f;
        float avHip = Avatar ? Avatar.B[0].position.y - Avatar.transform.position.y : -1f;
        return string.Format("jb={0} punch={1} jerr={2:F0}/{3:F2} parts={4} yawErr={5:F0} follow={6:F2} down={7} corpse={8} jelly={9} jw={10:F2} jt={11:F2} fall={12:F2} ctrl={13:F2} ",
                   jellyBody, Punching, drive ? drive.ErrDeg : -1f, drive ? drive.ErrHip : -1f, drive ? drive.ErrParts : "-",
                   drive ? drive.YawErr() : 0f, follow, down, corpse, jelly, jellyW, jellyT,
                   data ? data.fallTime : 0f, data ? data.ragdollControl : 0f)
             + string.Format("ragHip={0:F2} stand={1:F2} avHip={2:F2} lift={3:F2} tilt={4:F0} clip={5} control={6}",
                   ragHip, standHip, avHip, lift, tilt,
                   Avatar && Avatar.Player.Current != null ? Avatar.Player.Current.Name : "-", Control);
    }

    //--- jelly body -----------------------------------------------------------------------
    void StartJelly() {
        if (down || Control || Dying || !FindRag()) return;
        if (!jelly) {
            RagLocal(jellyRef);
            jellyRefH = RagHipHeight();
            jelly = true;
            jellyEnding = false;
            jellyAge = 0f;
            jellyW = 0f;
        }
        if (jellyEnding) return;
        jellyT = 0f;
        jellyQuiet = 0f;
    }

    /// <summary>
    /// Copies how far the ragdoll has been knocked from its reference onto the avatar. For each
    /// entry, the angle is clamped by JellyMax, scaled by JellyGain and by the blend weight: 60° on
    /// entry 4 becomes 55 × 0.6 = 33°. The hip height change is copied too. The wobble ends after
    /// the first four entries stay under 4° for 0.12 s, 1.2 s after the last hit, or at 2 s, fading
    /// over 0.25 s.
    /// </summary>
    void Jelly(float dt) {
        if (!ragFound || down) {
            jelly = false;
            return;
        }
        HeroAvatar av = Avatar;
        jellyT += dt;
        jellyAge += dt;
        jellyW = jellyEnding ? Mathf.MoveTowards(jellyW, 0f, dt / 0.25f) : Mathf.MoveTowards(jellyW, 1f, dt / 0.05f);
        RagLocal(jellyNow);
        Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
        float worst = 0f;
        for (int i = 0; i < 10; i++) {
            if (JellyGain[i] <= 0f || !av.B[i]) continue;
            Quaternion delta = jellyNow[i] * Quaternion.Inverse(jellyRef[i]);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis yields 0–360 degrees. Values above 180 are mapped to the equivalent
            // negative angle so the clamp works on the short way round.
            if (angle > 180f) angle -= 360f;
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 0.5f) continue;
            if (i < 4) worst = Mathf.Max(worst, Mathf.Abs(angle));
            Quaternion bend = Quaternion.AngleAxis(Mathf.Clamp(angle, -JellyMax[i], JellyMax[i]) * JellyGain[i] * jellyW, axis);
            // The first entry's bend is measured in the facing frame, so it is conjugated by the
            // heading before being applied in world space.
            if (i == 0) av.B[0].rotation = facing * bend * Quaternion.Inverse(facing) * av.B[0].rotation;
            else av.B[i].localRotation = bend * av.B[i].localRotation;
        }
        float k = AvStand() / Mathf.Max(0.2f, standHip);
        // Hip height follows the ragdoll's drop by up to 45% of standing height and its rise by up
        // to 15%, rescaled to avatar size.
        float dy = Mathf.Clamp(RagHipHeight() - jellyRefH, -0.45f * standHip, 0.15f * standHip) * k;
        av.B[0].position += Vector3.up * dy * jellyW;
        jellyQuiet = worst < 4f && jellyT > 0.2f ? jellyQuiet + dt : 0f;
        if (jellyQuiet > 0.12f || jellyT > 1.2f || jellyAge > 2f) jellyEnding = true;
        if (jellyEnding && jellyW <= 0f) {
            jelly = false;
            jellyEnding = false;
        }
    }

    protected virtual string HitClip(bool heavy) => AltLook ? null : heavy ? "stagger" : "hit_react";

    protected virtual void OnHurtReact(bool heavy) { }

    /// <summary>
    /// Queues a hit for ApplyContact; within one frame only the strongest is kept.
    /// </summary>
    public void Contact(Vector3 point, Vector3 dir, float strength, HitInfo.Kind kind) {
        if (!Avatar || Dying || IsDown) return;
        if (hasContact && strength <= cStrength) return;
        hasContact = true;
        cPoint = point;
        cDir = dir;
        cStrength = strength;
        cKind = kind;
    }

    /// <summary>
    /// Turns the queued hit into a reaction at most once every 0.06 s, and not during an evade. A
    /// jelly body takes none, since the drive shows hits. Otherwise a free unit with ragdoll
    /// transforms wobbles and reacts at half strength. Hits above 0.85 may also play a flinch clip,
    /// at most every 0.7 s.
    /// </summary>
    void ApplyContact() {
        if (!hasContact) return;
        hasContact = false;
        if (!Avatar || Dying || IsDown || evading || Time.time - lastReact < 0.06f) return;
        Vector3 dir = cDir.sqrMagnitude > 0.0001f ? cDir : -Avatar.transform.forward;
        lastReact = Time.time;
        if (jellyBody) return;
        bool jellied = !Control && FindRag();
        if (jellied) StartJelly();
        React.Hit(Avatar, cPoint, dir, cStrength * (jellied ? 0.5f : 1f), cKind);
        if (NRPlugin.Flexible && (AltLook || !jellied))
            Motion.Push(Avatar.transform, dir, cStrength * (AltLook ? 0.5f : 1f));
        if (cStrength > 0.85f && !Control && action == null && Time.time >= nextSmallFlinch) {
            nextSmallFlinch = Time.time + 0.7f;
            string clip = HitClip(false);
            if (clip != null && AnimClip.Has(clip)) Act(clip, 1.15f, null, 0.14f);
        }
    }

    public static void Hurt(Unit u, float dmg, Vector3 dir) => Hurt(u, dmg, dir, null);

    public static void Hurt(Unit u, float dmg, Vector3 dir, Unit by) {
        if (!u) return;
        HeroLook look = u.GetComponent<HeroLook>();
        if (look) look.OnHurt(dmg, dir, by);
    }

    /// <summary>
    /// Reaction strength is 0.45 plus nine times the health fraction lost, clamped to 1.5: 50
    /// damage of 1000 gives 0.9. Damage of 30 or more also shows pain at most every 0.75 s. Above
    /// 8% of max health it can play the stagger clip when nothing else owns the avatar.
    /// </summary>
    void OnHurt(float dmg, Vector3 dir, Unit by) {
        if (!Avatar || Dying || IsDown || !data || data.Dead || dmg < 1f) return;
        if (!HitInfo.Get(unit, out Vector3 point, out Rigidbody hitRig, out HitInfo.Kind kind, out Object source))
            point = GuessHit(by, dir);
        if (dir.sqrMagnitude < 0.0001f) dir = by ? Avatar.ChestPos - Combat.Pos(by) : -Avatar.transform.forward;
        float frac = data.maxHealth > 0f ? dmg / data.maxHealth : 0.05f;
        Contact(point, dir, Mathf.Clamp(0.45f + frac * 9f, 0.45f, 1.5f), kind);
        float now = Time.time;
        if (now < nextFlinch || dmg < 30f) return;
        nextFlinch = now + 0.75f;
        bool heavy = data.maxHealth > 0f && dmg > data.maxHealth * 0.08f;
        Emote("pain", heavy ? 0.9f : 0.45f);
        OnHurtReact(heavy);
        if (!heavy || action != null || Control || jellyBody) return;
        string clip = HitClip(true);
        if (clip != null && AnimClip.Has(clip)) Act(clip, 1f, null, 0.12f);
    }

    /// <summary>
    /// Without a recorded hit point, guesses one 0.15 × scale in front of the body toward the
    /// attacker. Its height is the attacker's right hand (or chest), kept between hip and head
    /// height.
    /// </summary>
    Vector3 GuessHit(Unit by, Vector3 dir) {
        HeroAvatar av = Avatar;
        float y = av.ChestPos.y;
        if (by && by.data) {
            Vector3 from = by.data.rightHand ? by.data.rightHand.position : Combat.Chest(by);
            y = Mathf.Clamp(from.y, av.transform.position.y + 0.3f * av.Scale, av.HeadPos.y + 0.05f * av.Scale);
        }
        Vector3 toward = by && by.data ? Combat.Pos(by) - av.transform.position : -dir;
        toward.y = 0f;
        toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : av.transform.forward;
        Vector3 p = av.transform.position + toward * 0.15f * av.Scale;
        p.y = y;
        return p;
    }

    float evadeAt = -10, whiffAt = -10, evadeEnded = -10, punchAt = -10, chainAt = -10;
    /// <summary>
    /// ChainMax limits how long dodges may chain into each other. ShotGap and BlowGap are the rest
    /// after an evade during which new shots or blows only get a slip.
    /// </summary>
    const float ChainMax = 0.5f, ShotGap = 1.4f, BlowGap = 0.8f;

    protected virtual string EvadeClip(string move) {
        if (!AltLook) return "dodge_" + move;
        return move == "duck" || move == "hop" ? "cs_dodge_" + move : "cs_dodge";
    }

    /// <summary>
    /// Picks an evade from the hit height: above the neck ducks or slips, below 0.85 × scale hops,
    /// between leans back or twists, and a big hit rolls. Side choices use which side the attack
    /// comes from. A roll into a wall within 2.3 × scale flips to the other side. A missing clip
    /// falls back to the plain dodge clip.
    /// </summary>
    public bool Evade(Vector3 hitPoint, Vector3 attackDir, HitInfo.Kind kind, bool big) {
        if (!Avatar || Control || Dying || IsDown) return false;
        HeroAvatar av = Avatar;
        float s = av.Scale;
        float h = hitPoint.y - av.transform.position.y;
        float neck = av.B[2] ? av.B[2].position.y - av.transform.position.y : 1.5f * s;
        string zone = big ? "big" : h > neck - 0.05f * s ? "head" : h < 0.85f * s ? "legs" : "chest";
        Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector3 from = -attackDir;
        from.y = 0f;
        if (from.sqrMagnitude < 0.0001f) from = fwd;
        from.Normalize();
        float side = Vector3.Dot(from, right);
        bool front = Vector3.Dot(from, fwd) > 0.45f;
        string move;
        switch (zone) {
            case "head":
                move = front && Random.value < 0.5f ? "duck" : side > 0f ? "slip_l" : "slip_r";
                break;
            case "chest":
                move = front && Random.value < 0.55f ? "lean_back" : side > 0f ? "twist_l" : "twist_r";
                break;
            case "legs":
                move = "hop";
                break;
            default:
                move = side > 0f ? "roll_l" : "roll_r";
                break;
        }
        if (move.StartsWith("roll") && Combat.StaticCast(av.ChestPos, move == "roll_l" ? -right : right, 2.3f * s, out RaycastHit hit, 0.25f))
            move = move == "roll_l" ? "roll_r" : "roll_l";
        string clip = EvadeClip(move);
        if (!AnimClip.Has(clip)) {
            clip = DodgeClip(side > 0f ? 0 : 1);
            if (!AnimClip.Has(clip)) return false;
        }
        StopAct();
        evadeCo = StartCoroutine(EvadeRun(clip, attackDir, move, kind, move == "hop" || move.StartsWith("roll") ? 4f : 10f));
        return true;
    }

    bool Evading => evadeCo != null && dodgeHolds;

    bool CinematicNow => Control && !Evading && NRAbility.Running(unit) is HeroAbility running && running.Cinematic;

    /// <summary>
    /// A slip replaces a full dodge when someone else owns Control. It also does while punching or
    /// just after an evade, for a free unit. During a chain it does too once the chain has run
    /// longer than ChainMax.
    /// </summary>
    bool SlipOnly(float gap) {
        if (Control && !Evading) return true;
        if (!Control && (Punching || Time.time - evadeEnded < gap)) return true;
        return Evading && Time.time - chainAt > ChainMax;
    }

    void Slip(Vector3 dir, float deg, HitInfo.Kind kind) {
        if (CinematicNow) return;
        React.LeanAway(Avatar, dir, deg, 0.35f);
        if (Time.time - whiffAt > 0.15f) {
            whiffAt = Time.time;
            OnEvade("slip", kind);
        }
    }

    /// <summary>
    /// Holds Control while the evade clip plays, or until 0.3 s past its length. Hit reactions are
    /// blocked until 0.1 s after its length. If another owner took Control meanwhile, it exits
    /// without releasing anything; otherwise it re-syncs the ragdoll to the avatar first.
    /// </summary>
    System.Collections.IEnumerator EvadeRun(string clip, Vector3 attackDir, string move, HitInfo.Kind kind, float lean) {
        Control = true;
        dodgeHolds = true;
        hasContact = false;
        evadeAt = Time.time;
        AnimClip c = AnimClip.Get(clip);
        evadeUntil = (Unscaled ? Time.unscaledTime : Time.time) + (c != null ? c.Length : 0.6f) + 0.1f;
        if (Time.time - whiffAt > 0.15f) {
            whiffAt = Time.time;
            OnEvade(move, kind);
        }
        React.LeanAway(Avatar, attackDir, lean, c.Length * 0.8f);
        bool done = false;
        Act(clip, 1f, () => done = true, 0.04f);
        float t = 0f, max = c.Length + 0.3f;
        while (!done && t < max && Avatar && !Dying && dodgeHolds) {
            t += Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            yield return null;
        }
        evadeUntil = -1f;
        evadeCo = null;
        evadeEnded = Time.time;
        if (!dodgeHolds) yield break;
        StopAct();
        SyncRagdoll();
        Control = false;
    }

    public bool ShotDodge(Vector3 point, Vector3 dir) {
        if (!Avatar || Dying || IsDown) return false;
        if (SlipOnly(ShotGap)) {
            Slip(dir, 16f, HitInfo.Kind.Projectile);
            return true;
        }
        // Within 0.18 s of an evade starting, further threats only add a lean instead of
        // restarting the dodge.
        if (Evading && Time.time - evadeAt < 0.18f) {
            React.LeanAway(Avatar, dir, 12f, 0.3f);
            return true;
        }
        string move = PickDodge(point, dir, out Vector3 attackDir);
        string clip = EvadeClip(move);
        if (!AnimClip.Has(clip)) {
            React.LeanAway(Avatar, dir, 16f, 0.35f);
            return true;
        }
        if (!Evading) chainAt = Time.time;
        if (evadeCo != null) StopCoroutine(evadeCo);
        StopAct();
        // Sidesteps and hops lean 6°, other moves 18°.
        evadeCo = StartCoroutine(EvadeRun(clip, attackDir, move, HitInfo.Kind.Projectile, move == "hop" || move == "l" || move == "r" ? 6f : 18f));
        return true;
    }

    public bool QuickDodge(Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big) {
        if (!Avatar || Dying || IsDown) return false;
        bool blow = kind == HitInfo.Kind.Blunt || kind == HitInfo.Kind.Blade;
        if (SlipOnly(blow ? BlowGap : ShotGap)) {
            Slip(dir, 18f, kind);
            return true;
        }
        if (Evading && Time.time - evadeAt < 0.18f) {
            React.LeanAway(Avatar, dir, 14f, 0.3f);
            return true;
        }
        string move = kind == HitInfo.Kind.Blast || big ? AwayStep(dir) : PickDodge(point, dir, out _);
        string clip = EvadeClip(move);
        if (!AnimClip.Has(clip)) {
            React.LeanAway(Avatar, dir, 18f, 0.35f);
            return true;
        }
        if (!Evading) chainAt = Time.time;
        if (evadeCo != null) StopCoroutine(evadeCo);
        StopAct();
        evadeCo = StartCoroutine(EvadeRun(clip, dir, move, kind, move == "hop" || move == "l" || move == "r" ? 6f : 18f));
        return true;
    }

    /// <summary>
    /// Steps away from the attack side. If static geometry lies within 2 × scale on that side it
    /// tries the other, and hops when both are blocked.
    /// </summary>
    string AwayStep(Vector3 dir) {
        HeroAvatar av = Avatar;
        float s = av.Scale;
        Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector3 from = -dir;
        from.y = 0f;
        bool left = Vector3.Dot(from, right) > 0f;
        if (Combat.StaticCast(av.ChestPos, left ? -right : right, 2f * s, out RaycastHit hit, 0.25f)) left = !left;
        if (Combat.StaticCast(av.ChestPos, left ? -right : right, 2f * s, out hit, 0.25f)) return "hop";
        return left ? "l" : "r";
    }

    /// <summary>
    /// Counts the reported hit and every nearby shot path passing within 0.6 × scale by height
    /// zone, summing which side and how far in front they come from. Threats to the legs plus
    /// another zone, or five or more threats, give a sidestep; legs alone, a hop. Head-only threats
    /// duck or slip; otherwise a lean or twist. One leg hit plus one head shot gives a sidestep.
    /// </summary>
    string PickDodge(Vector3 point, Vector3 dir, out Vector3 attackDir) {
        HeroAvatar av = Avatar;
        float s = av.Scale;
        Vector3 feet = av.transform.position;
        float neck = (av.B[2] ? av.B[2].position.y : feet.y + 1.5f * s) - feet.y;
        Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        int head = 0, chest = 0, legs = 0;
        float side = 0f, front = 0f;
        Vector3 sum = Vector3.zero;
        void Count(Vector3 p, Vector3 d) {
            float h = p.y - feet.y;
            if (h > neck - 0.05f * s) head++;
            else if (h < 0.85f * s) legs++;
            else chest++;
            Vector3 away = -d;
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) return;
            away.Normalize();
            side += Vector3.Dot(away, right);
            front += Vector3.Dot(away, fwd);
            sum += d.normalized;
        }
        Count(point, dir);
        foreach (ShotPaths.Path path in ShotPaths.Near(av.ChestPos, unit.Team, 2.6f * s, 0.45f)) {
            if (ShotPaths.Closest(path, feet, s, out Vector3 at) < 0.6f * s) Count(at, path.Dir);
        }
        attackDir = sum.sqrMagnitude > 0.0001f ? sum.normalized : dir;
        int total = head + chest + legs;
        int zones = (head > 0 ? 1 : 0) + (chest > 0 ? 1 : 0) + (legs > 0 ? 1 : 0);
        bool frontal = front > 0.35f * total;
        string move;
        if ((legs > 0 && zones >= 2) || total >= 5) move = side > 0f ? "l" : "r";
        else if (legs > 0) move = "hop";
        else if (chest == 0) move = frontal && Random.value < 0.5f ? "duck" : side > 0f ? "slip_l" : "slip_r";
        else move = frontal && Random.value < 0.55f ? "lean_back" : side > 0f ? "twist_l" : "twist_r";
        if (move == "l" || move == "r") {
            bool left = move == "l";
            if (Combat.StaticCast(av.ChestPos, left ? -right : right, 2f * s, out RaycastHit hit, 0.25f)) {
                left = !left;
                move = !Combat.StaticCast(av.ChestPos, left ? -right : right, 2f * s, out hit, 0.25f)
                    ? (left ? "l" : "r")
                    : legs > 0 ? "hop" : "duck";
            }
        }
        return move;
    }

    protected virtual Color GhostColor => AltLook ? new Color(1f, 0.35f, 0.35f, 0.45f) : new Color(0.45f, 1f, 0.8f, 0.45f);

    /// <summary>
    /// The whiff sound depends on the kind of attack: projectile, blade, blunt or other. Rolls
    /// report their side to OnDodge, and every other move reports kind 2.
    /// </summary>
    protected virtual void OnEvade(string move, HitInfo.Kind kind) {
        int whiff = kind == HitInfo.Kind.Projectile ? 2
                  : kind == HitInfo.Kind.Blade ? 1
                  : kind == HitInfo.Kind.Blunt ? 0 : 3;
        if (Sfx.Has("dodge_whiff_" + whiff))
            Sfx.Play("dodge_whiff_" + whiff, Avatar.HeadPos, 0.7f, Random.Range(0.94f, 1.08f), 4f, 60f, false, null, 0.75f, 0.03f);
        OnDodge(move == "roll_l" ? 0 : move == "roll_r" ? 1 : 2);
    }

    protected virtual string DodgeClip(int kind) {
        if (AltLook) return "cs_dodge";
        return kind == 1 ? "dodge_r" : kind == 0 ? "dodge_l" : "dodge_back";
    }

    protected virtual void OnDodge(int kind) { }

    public bool Dodge(Vector3 move, int kind) {
        if (!Avatar || Control || Dying || IsDown) return false;
        StopAct();
        StartCoroutine(DodgeRun(move, kind));
        return true;
    }

    /// <summary>
    /// A dodge clip with root motion plays at 1.15× and moves the avatar itself. Otherwise the
    /// avatar slides by move with a cubic ease-out that completes at 75% of the time: at 37.5% it
    /// has covered 87.5%. That time is the clip length at 1.1× clamped to 0.24–0.55 s, or 0.3 s
    /// without a clip.
    /// </summary>
    System.Collections.IEnumerator DodgeRun(Vector3 move, int kind) {
        Control = true;
        dodgeHolds = true;
        string clip = DodgeClip(kind);
        AnimClip c = AnimClip.Get(clip);
        OnDodge(kind);
        float t = 0f, max;
        if (c != null && c.HasRootMotion) {
            bool done = false;
            Act(clip, 1.15f, () => done = true, 0.04f);
            max = c.Length / 1.15f + 0.3f;
            while (!done && t < max && Avatar && !Dying && dodgeHolds) {
                t += Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                yield return null;
            }
        } else {
            max = 0.3f;
            if (c != null) {
                Act(clip, 1.1f, null, 0.04f);
                rootMotion = false;
                max = Mathf.Clamp(c.Length / 1.1f, 0.24f, 0.55f);
            }
            Vector3 from = Avatar.transform.position;
            Vector3 to = from + move;
            to.y = FloorAt(to);
            while (t < max && Avatar && !Dying && dodgeHolds) {
                t += Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                float k = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / (max * 0.75f)), 3f);
                Vector3 p = Vector3.Lerp(from, to, k);
                p.y = FloorAt(p);
                Avatar.Place(p, yaw);
                yield return null;
            }
        }
        if (!dodgeHolds) yield break;
        StopAct();
        SyncRagdoll();
        Control = false;
    }

    public virtual float EscapeChance(HitInfo.Kind kind, bool big, float damage) => 0f;

    public virtual bool Escape(Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big) => QuickDodge(point, dir, kind, big);

    public virtual bool LastStand(float damage) => false;

    public virtual bool AllowsMove(NRAbility a) => true;

    float downFor, stillFor;
    bool rising;

    public Vector3 Ground => Avatar ? Avatar.transform.position : Combat.Ground(data.mainRig.position);

    public float AvatarYaw {
        get => yaw;
        set { yaw = value; if (Avatar) Avatar.Place(Avatar.transform.position, yaw); }
    }

    /// <summary>
    /// Brings the ragdoll to the avatar. The ragdoll keeps its current hip height above the ground
    /// under the avatar. A jelly body within 1.5 m instead moves the avatar onto the ragdoll.
    /// Otherwise the ragdoll is teleported when more than 2 cm off, and the unit is turned to the
    /// avatar's heading.
    /// </summary>
    public virtual void SyncRagdoll() {
        if (!Avatar || !data || !data.mainRig) return;
        Vector3 d = Avatar.transform.position + Vector3.up * (data.mainRig.position.y - Combat.Ground(data.mainRig.position).y) - data.mainRig.position;
        if (jellyBody && d.sqrMagnitude < 2.25f) Avatar.Place(Combat.Ground(data.mainRig.position), yaw);
        else if (d.sqrMagnitude > 4e-4f) Combat.Teleport(unit, d, true);
        Combat.Face(unit, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward);
        lastHip = data.mainRig.position;
    }

    protected virtual bool QuickRise => !SkinMode;

    /// <summary>
    /// Stands a downed unit up once it has lain still, below 2.5 m/s and low, for RiseDelay, or
    /// once down longer than RiseLatest while slow and low. Without a jelly body or both rise
    /// clips, it just hands control back to the ragdoll gradually. With them it picks the back or
    /// front clip from which way the chest faces.
    /// </summary>
    void RiseCheck(float dt) {
        downFor += dt;
        if (rising || !QuickRise || Control || Dying || !Avatar || !data || data.Dead || !data.mainRig) return;
        if (GetComponent<VictimAnim>()) {
            stillFor = 0f;
            return;
        }
        Vector3 hip = data.mainRig.position;
        float height = hip.y - Combat.Ground(hip).y;
        float v = data.mainRig.velocity.magnitude;
        bool still = v < 2.5f && height < 0.65f * Mathf.Max(0.3f, standHip);
        stillFor = still ? stillFor + dt : 0f;
        bool late = downFor > RiseLatest && v < 6f && height < Mathf.Max(0.3f, standHip);
        if (stillFor < RiseDelay && !late) return;
        if (!jellyBody || !FindRag() || !AnimClip.Has("hero_rise_back") || !AnimClip.Has("hero_rise_front")) {
            if (data.fallTime > 0f) data.fallTime = 0f;
            data.ragdollControl = Mathf.Min(1f, data.ragdollControl + 2f * dt);
            return;
        }
        Transform chest = rag[1] ? rag[1] : rag[0];
        bool faceUp = (chest.rotation * Vector3.forward).y >= 0f;
        Vector3 head = chest.rotation * Vector3.up;
        head.y = 0f;
        if (head.sqrMagnitude < 0.001f) head = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        StartCoroutine(Rise(faceUp, head.normalized));
    }

    /// <summary>
    /// Stands up through the rise clip. The avatar is placed a little past the hip along the body,
    /// facing along it, and falling is suppressed for the clip's length plus 0.6 s. The loop holds
    /// fallTime at -1 so physics cannot knock the unit down mid-rise.
    /// </summary>
    System.Collections.IEnumerator Rise(bool faceUp, Vector3 head) {
        rising = true;
        string cname = faceUp ? "hero_rise_back" : "hero_rise_front";
        AnimClip c = AnimClip.Get(cname);
        HeroAvatar a = Avatar;
        float s = a.transform.localScale.x;
        Vector3 horiz = faceUp ? -head : head;
        Vector3 at = data.mainRig.position; at.y = 0f;
        Vector3 to = at + horiz * (faceUp ? 0.45f : 0.3f) * s;
        to.y = FloorAt(to);
        data.fallTime = -1f; data.ragdollControl = 1f;
        data.cantFallForSeconds = Mathf.Max(data.cantFallForSeconds, c.Length / RiseSpeed + 0.6f);
        Control = true; dodgeHolds = true;
        down = false; upFor = 0f; jelly = false; jellyW = 0f;
        yaw = Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg;
        a.Place(to, yaw);
        bool done = false;
        Act(cname, RiseSpeed, () => done = true, 0.06f);
        float t = 0f, max = c.Length / RiseSpeed + 0.4f;
        while (!done && t < max && Avatar && !Dying && dodgeHolds && data && !data.Dead) {
            t += Unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
            if (data.fallTime > -1f) data.fallTime = -1f;
            yield return null;
        }
        rising = false;
        if (!dodgeHolds) yield break;
        StopAct();
        if (data) { data.fallTime = -1f; data.ragdollControl = 1f; }
        SyncRagdoll();
        Control = false;
    }

    public virtual void OnTakeoff(Vector3 at, float seconds) { }

    public virtual TravelMode Travel => TravelMode.Run;
    public virtual float RunSpeed => 8.5f;
    public virtual string GroundClip => AnimClip.Has("hero_ground_punch") ? "hero_ground_punch" : null;
    public virtual string[] FlyClips => null;
    public virtual void SwapTo(Vector3 to, Vector3 face) { }
    public virtual string SwapArriveClip => null;
    public virtual bool CanRunWhileSwapRests => true;
    public virtual bool Plain => false;

    /// <summary>
    /// Attaches to an externally supplied unit and avatar instead of building one, forwarding only
    /// clip events to OnClipEvent.
    /// </summary>
    protected void BindPlain(Unit u, HeroAvatar a) {
        unit = u; data = u ? u.data : null; Avatar = a;
        if (u) yaw = Yaw(Combat.Forward(u));
        if (a) a.Player.OnEvent += (c, e) => { if (Avatar) OnClipEvent(c, e); };
    }
    protected float LookYaw { get => yaw; set => yaw = value; }
    protected void SetMoveSpeed(float v) => speed = v;

    public readonly ActiveMotion Motion = new ActiveMotion();
    /// <summary>
    /// Minimal clip pipeline for such bindings: ticks the clip, applies root motion under control
    /// and finishes or drops the action. It returns whether root motion moved the avatar this
    /// frame.
    /// </summary>
    protected bool PlainClips(float dt) {
        if (!Avatar) return false;
        Avatar.Player.Tick(dt);
        bool moved = false;
        if (control && rootMotion && action != null && Avatar.Player.Current == action) {
            Vector3 cur = Avatar.Player.Root();
            Vector3 dlt = cur - rootLast; rootLast = cur;
            Vector3 d = Avatar.transform.position + Quaternion.Euler(0, rootYaw, 0) * new Vector3(dlt.x, 0, dlt.y) * Avatar.transform.localScale.x;
            d.y = FloorAt(d);
            yaw = rootYaw + cur.z;
            moved = new Vector2(dlt.x, dlt.y).sqrMagnitude > 1e-8f;
            Avatar.Place(d, yaw);
        }
        if (action != null && Avatar.Player.Current == action && Avatar.Player.Finished) {
            var cb = onActionEnd; action = null; onActionEnd = null; cb?.Invoke();
        } else if (action != null && Avatar.Player.Current != action) {
            action = null; onActionEnd = null;
        }
        return moved;
    }
}}
