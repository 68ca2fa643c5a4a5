/*
 * Replaces a unit's look with a plain avatar of matching size and keeps the two in step every
 * frame. For creates one look per Unit on a GameObject of its own. Init measures the body, then
 * builds and places the avatar. LateUpdate copies the body's pose onto the avatar, taking it from
 * the hero look it sets aside, from the unit's own 16-bone skin, or from tracked body parts. While
 * Control is on the lead reverses: FixedUpdate drags the body, its mount and its riders after the
 * avatar, and Hold slows the other units until Let restores them. Keep expires summons and orbs at
 * the end of each LateUpdate.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using NR.Anim;
using NR.Fx;

namespace NR.Hero
{
    // the body of a unit that already wears something else, wearing a plain form of the same size in its place
    [DefaultExecutionOrder(21000)]
    public class PlainLook : HeroLook
    {
        /// <summary>
        /// One look per Unit, shared across all instances; entries whose unit or look was destroyed
        /// stay here until the sweep in For or ClearAll.
        /// </summary>
        private static readonly Dictionary<Unit, PlainLook> looks = new();
        /// <summary>
        /// Returns the unit's live look or makes one. Returns null when the unit lacks data or a
        /// main rig, the application is quitting, the unit is inactive, or Init fails. A destroyed
        /// look still in the map tests false and is replaced.
        /// </summary>
        public static PlainLook For(Unit u)
        {
            if (!u || !u.data || !u.data.mainRig) return null;
            if (looks.TryGetValue(u, out PlainLook have) && have) return have;
            if (quitting || !u.gameObject.activeInHierarchy) return null;
            // destroyed units leave their entries behind
            if (looks.Count > 32)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // would throw.
                List<Unit> gone = new();
                foreach (var kv in looks) if (!kv.Key || !kv.Value) gone.Add(kv.Key);
                foreach (Unit dead in gone) looks.Remove(dead);
            }
            // The look lives on a new GameObject rather than on the unit, so destroying it leaves
            // the unit alone.
            GameObject go = new("JJK_Plain_" + u.name);
            PlainLook l = go.AddComponent<PlainLook>();
            // A failed Init leaves no half-built object and no map entry.
            if (!l.Init(u)) { UnityEngine.Object.Destroy(go); return null; }
            looks[u] = l;
            return l;
        }
        /// <summary>
        /// Lookup only; unlike For it never creates a look.
        /// </summary>
        public static PlainLook Of(Unit u) => u && looks.TryGetValue(u, out PlainLook l) && l ? l : null;
        static bool quitting;
        /// <summary>
        /// Set once at quit so For stops creating objects while the scene tears down.
        /// </summary>
        static PlainLook() { Application.quitting += () => quitting = true; }
        /// <summary>
        /// Returns how many look objects were destroyed. The map is emptied first, so the OnDestroy
        /// calls that follow find no entry to remove.
        /// </summary>
        public static int ClearAll()
        {
            int n = 0;
            looks.Clear();
            foreach (PlainLook l in FindObjectsOfType<PlainLook>()) if (l) { Destroy(l.gameObject); n++; }
            return n;
        }

        public override bool Plain => true;

        public float Size { get; private set; } = 1f;

        // the look being set aside, null when the body was alone
        public HeroLook Hero { get; private set; }
        // whether the body had a humanoid rig to pose from
        public bool Humanoid { get; private set; }
        // whether the body sits mounted, in which case its own stance is left alone
        public bool Mounted { get; private set; }
        /// <summary>
        /// The order matters: standHip and Size are measured from the body before the avatar
        /// exists, and the avatar must be bound before Pose and the first placement run.
        /// </summary>
        bool Init(Unit u)
        {
            // the hero look the unit wears, unless that is a plain one itself
            Hero = u.GetComponent<HeroLook>();
            // Wrapping another plain look would copy a plain form onto a plain form, so that case
            // counts as no hero.
            if (Hero && Hero.Plain) Hero = null;

            weapons = u.data.weaponHandler;
            // Any attack the body starts uses up the weapon turn opened by ResumeAttacks.
            if (weapons) weapons.AttackStarted += OnOwnAttack;

            Humanoid = FindRig(u);
            Vector3 hip = u.data.mainRig.position;
            Vector3 ground = Combat.Ground(hip);
            // Hip height above ground, at least 0.2. IsDown and the follow code compare against it
            // as the standing height.
            standHip = Mathf.Max(0.2f, hip.y - ground.y);
            // Size comes from the hero avatar's scale, else the hip bone's world scale, else the
            // hip height. For example, a 2.1 hip with no rig gives 2.1 / 1.05 = 2.
            if (Hero && Hero.Avatar) Size = Hero.Avatar.Scale;
            else if (Humanoid && rig[0]) Size = Mathf.Clamp(rig[0].lossyScale.y, 0.25f, 12f);
            else Size = Mathf.Clamp(standHip / 1.05f, 0.3f, 10f);
            // a rider's hip sits high above his feet, no telling what he is from that
            Mount mount = u.GetComponent<Mount>();
            Mounted = mount && mount.IsMounted;
            float standing = 1.05f * Size;
            // A humanoid that isn't mounted, and wasn't grounded near its standing height when
            // measured, gets the nominal height instead. For Size 1 the accepted range is 0.63 to
            // 1.47, so a hip at 0.3 while lying down becomes 1.05.
            if (Humanoid && rig[0] && !Mounted && !(u.data.isGrounded && standHip > 0.6f * standing && standHip < 1.4f * standing))
                standHip = standing;

            HeroAvatar av = HeroAvatar.MakePlain(u.name, Size);
            if (!av) return false;
            // The avatar calls Bakes whenever it needs the meshes to bake.
            av.PlainBake = Bakes;
            BindPlain(u, av);
            // With a hero look the form stands where that look's avatar stood; otherwise it stands
            // on the ground below the hip.
            Vector3 at = Hero && Hero.Avatar ? Hero.Avatar.transform.position : ground;
            av.Place(at, LookYaw);
            Pose();
            // Starting placed and lastRoot here means the first LateUpdate sees no self-movement
            // and no root velocity.
            placed = lastRoot = av.transform.position;
            lastHip = hip;
            return true;
        }
        /// <summary>
        /// Display name from the blueprint entity, else the GameObject name, else "?" when there is
        /// no unit.
        /// </summary>
        static string Name(Unit u) =>
            u && u.unitBlueprint != null && u.unitBlueprint.Entity != null ? u.unitBlueprint.Entity.Name
            : u ? u.name : "?";

        // the body's own bone stack in the form's order, so its animation can be copied onto it
        readonly Transform[] rig = new Transform[16];
        /// <summary>
        /// Takes the first skinned mesh whose bones cover all 16 names in AnimClip.BoneNames; when
        /// a name repeats, its first bone is kept. With no match the array is left all null and
        /// Humanoid becomes false.
        /// </summary>
        bool FindRig(Unit u)
        {
            foreach (SkinnedMeshRenderer r in u.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r || r.bones == null || r.bones.Length < 16) continue;
                // Cleared for each renderer so a partial match from an earlier mesh can't leak
                // into this one.
                Array.Clear(rig, 0, 16);
                int found = 0;
                foreach (Transform t in r.bones)
                {
                    if (!t) continue;
                    int i = Array.IndexOf(AnimClip.BoneNames, t.name);
                    if (i >= 0 && !rig[i]) { rig[i] = t; found++; }
                }
                if (found == 16) return true;
            }
            Array.Clear(rig, 0, 16);
            return false;
        }
        /// <summary>
        /// Scratch buffers handed to SetPose, refilled on every pose.
        /// </summary>
        readonly Vector3[] pos = new Vector3[16];
        readonly Quaternion[] rot = new Quaternion[16];

        /// <summary>
        /// Left empty so the base class's start and per-frame logic don't run; the work happens in
        /// LateUpdate and FixedUpdate.
        /// </summary>
        protected override void Start() { }

        protected override void Update() { }

        // only props the plain form has are shown, sheaths never
        protected override void OnClipEvent(AnimClip c, AnimClip.Event e)
        {
            if (!Avatar || e.name != "prop" || string.IsNullOrEmpty(e.prop) || e.prop.Contains("sheath")) return;
            // Any of these spellings of true shows the prop; every other state hides it.
            bool on = e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true" || e.state == "True";
            // a reversed sword falls back to the plain sword when the form has none
            string which = e.prop == "sword_rev" && !Avatar.HasProp("sword_rev") ? "sword" : e.prop;
            // Props the form lacks are ignored.
            if (Avatar.HasProp(which)) Avatar.ShowProp(which, on);
        }

        /// <summary>
        /// Filled by Group: the unit, its mount and riders, and all their rigidbodies.
        /// </summary>
        readonly List<Unit> group = new();
        readonly List<Rigidbody> rigs = new();
        readonly List<SkinnedMeshRenderer> bakes = new();
        /// <summary>
        /// Times at which the cached group and the bake list go stale; -1 forces a first fill.
        /// </summary>
        float groupAt = -1f, bakeAt = -1f;

        protected override void OnDestroy()
        {
            // the entry goes only while it is still this one
            if (Unit && looks.TryGetValue(Unit, out PlainLook mine) && mine == this) looks.Remove(Unit);
            if (weapons) weapons.AttackStarted -= OnOwnAttack;
            // Let(true) also restores the saved fall damage setting, which Let(false) leaves
            // alone.
            Let(true);
            foreach (var kv in summons) if (kv.Value.b) Destroy(kv.Value.b.gameObject);
            summons.Clear();
            if (orbs) Destroy(orbs);
            base.OnDestroy();
        }

        public override bool IsDown
        {
            get
            {
                // A missing or dead unit, one still falling, or one carrying a VictimAnim counts
                // as down without checking height.
                if (!Unit || !UData || UData.Dead) return true;
                if (UData.fallTime > 0.05f || Unit.GetComponent<VictimAnim>()) return true;
                // With no standing height to compare against, the body is taken as up.
                if (!UData.mainRig || standHip <= 0f) return false;
                Vector3 hip = UData.mainRig.position;
                // The body is down when its hip is below 45% of its standing height, such as under
                // 0.45 for a standHip of 1. A held body is never down by height.
                return hip.y - Combat.Ground(hip).y < 0.45f * standHip && !held;
            }
        }

        /// <summary>
        /// The high execution order runs this after most other scripts, so it reads the body's
        /// final position for the frame.
        /// </summary>
        protected override void LateUpdate()
        {
            // Losing the unit, its data, the avatar or the main rig ends the look.
            if (!Unit || !UData || !Avatar || !UData.mainRig)
            { Destroy(gameObject); return; }
            float dt = Time.deltaTime;

            Dying = UData.Dead;
            if (Dying)
            {
                deadFor += dt;
                // A dead body keeps its look for 4 s, and longer while it is controlled.
                if (deadFor > 4f && !Control) { Destroy(gameObject); return; }
            }

            // how fast the body moves, fed to the form's walk
            Vector3 hip = UData.mainRig.position;
            Vector3 ground = Combat.Ground(hip);
            // Horizontal hip speed. The dt floor avoids a divide by zero on a zero-length frame.
            Vector3 push = (hip - lastHip) / Mathf.Max(0.0001f, dt);
            push.y = 0f;
            lastHip = hip;
            // Smoothing that holds across frame rates: at 60 fps each frame moves about 12.5% of
            // the way to the new speed.
            hipSpeed = Mathf.Lerp(hipSpeed, push.magnitude, 1f - Mathf.Exp(-8f * dt));
            SetMoveSpeed(hipSpeed);
            // While free, alive and not falling, standHip drifts 3% per frame toward the measured
            // hip height. It only does so for heights between 0.3 and 1.6 times its current value,
            // so a crouch or a leap doesn't reset it.
            if (!Control && UData.fallTime <= 0f && !Dying && hip.y - ground.y > 0.3f * standHip && hip.y - ground.y < OwnTurn * standHip)
                standHip = Mathf.Lerp(standHip, hip.y - ground.y, 0.03f);

            // the form moved by itself, or its clips moved it
            bool self = ((Vector3) Avatar.transform.position - placed).sqrMagnitude > 0.0001f;
            // PlainClips returning true also counts as the form moving itself.
            if (PlainClips(dt)) self = true;
            if (self) movedAt = Time.time;

            Vector3 afloat = Avatar.transform.position;
            // The form counts as flying when it is more than a quarter of its size above the floor
            // under it.
            bool flying = afloat.y > FloorAt(afloat) + 0.25f * Size;
            // follows the body unless controlled, or when grounded and still
            if (!Control || (!flying && Time.time - movedAt > 0.3f))
            {
                Vector3 at = Hero && Hero.Avatar ? Hero.Avatar.transform.position : ground;
                // Yaw only turns toward the body while free. It follows the hero avatar's yaw,
                // else the unit's forward direction, smoothed by 1 - e^(-10 dt).
                if (!Control) LookYaw = Mathf.LerpAngle(LookYaw, Hero
                    ? Hero.AvatarYaw : Mathf.Atan2(Combat.Forward(Unit).x, Combat.Forward(Unit).z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-10f * dt));
                Avatar.Place(at, LookYaw);
            }
            afloat = Avatar.transform.position;
            rootVel = dt > 1e-5f ? (afloat - lastRoot) / dt : Vector3.zero;
            // A jump faster than 80 m/s, such as a teleport, gives zero root velocity instead of a
            // huge pull in FixedUpdate.
            if (rootVel.sqrMagnitude > 80f * 80f) rootVel = Vector3.zero;
            lastRoot = afloat;
            Pose();
            // placed is taken after posing, so next frame's self-move test compares against where
            // this code left the form.
            placed = Avatar.transform.position;

            // Hold runs only when Control changes, so the group is slowed and released once per
            // switch.
            if (Control != held) Hold(Control);
            // lastPos stays zero for the whole hold, and Let sets it back to the hip on release.
            // After release, fall damage returns only once the body is grounded and 0.6 s have
            // passed since it last flew.
            if (held) UData.lastPos = Vector3.zero;
            else if (fallSaved && UData.isGrounded && Time.time - landedAt > 0.6f)
            { UData.takeFallDamage = fallWas; fallSaved = false; }

            // Keep runs last so summons and orbs expire against this frame's Control and Dying.
            Keep(dt);
        }

        // the form's bones onto whatever the man's body is doing
        void Pose()
        {
            HeroAvatar av = Avatar;
            if (!av) return;
            // Bones come from the hero avatar if there is one, else the unit's own rig; with
            // neither, the pose is built from body parts.
            Transform[] src = Hero && Hero.Avatar ? Hero.Avatar.B : Humanoid ? rig : null;
            if (src != null && src[0])
            {
                for (int i = 0; i < 16; i++)
                {
                    // A missing bone takes the root's transform, so SetPose always gets 16 filled
                    // entries.
                    Transform t = src[i] ? src[i] : src[0];
                    pos[i] = t.position;
                    rot[i] = t.rotation;
                }
                av.SetPose(pos, rot);
                return;
            }
            FromParts();
            av.SetPose(pos, rot);
        }

        /// <summary>
        /// Builds the 16 joints from the unit's tracked parts, filling any missing one from its
        /// neighbours with offsets scaled by Size. With Size 2, a missing torso sits 0.7 above the
        /// hip. Every joint gets the same yaw-only rotation.
        /// </summary>
        void FromParts()
        {
            DataHandler d = UData;
            float s = Size;
            Quaternion yawRot = Quaternion.Euler(0f, LookYaw, 0f);
            Vector3 fwd = yawRot * Vector3.forward, right = yawRot * Vector3.right, up = Vector3.up;
            Vector3 hipP = d.hip ? d.hip.position : d.mainRig.position;
            Vector3 torsoP = d.torso ? d.torso.position : hipP + up * 0.35f * s;
            Vector3 headP = d.head ? d.head.position : torsoP + up * 0.45f * s + fwd * 0.1f * s;
            Vector3 chinP = d.head ? headP + fwd * 0.22f * s : torsoP + fwd * 0.45f * s;
            Vector3 rightHand = d.rightHand ? d.rightHand.position : chinP + right * 0.12f * s;
            Vector3 leftHand = d.leftHand ? d.leftHand.position : chinP - right * 0.12f * s;
            Vector3 rightArm = d.rightArm ? d.rightArm.position : Vector3.Lerp(torsoP, rightHand, 0.3f);
            Vector3 leftArm = d.leftArm ? d.leftArm.position : Vector3.Lerp(torsoP, leftHand, 0.3f);
            Vector3 rightLeg = d.legRight ? d.legRight.position : hipP + right * 0.12f * s - up * 0.1f * s;
            Vector3 leftLeg = d.legLeft ? d.legLeft.position : hipP - right * 0.12f * s - up * 0.1f * s;
            Vector3 rightFoot = d.footRight ? d.footRight.position : Combat.Ground(rightLeg);
            Vector3 leftFoot = d.footLeft ? d.footLeft.position : Combat.Ground(leftLeg);

            // Joint order: hip, torso, neck, head, then the left and right arm, each as shoulder,
            // elbow and hand, then the left and right leg, each as hip joint, knee and foot.
            pos[0] = hipP;
            pos[1] = torsoP;
            pos[2] = Vector3.Lerp(torsoP, headP, 0.6f);
            pos[3] = headP;
            pos[4] = leftArm;
            pos[5] = Vector3.Lerp(leftArm, leftHand, 0.5f);
            pos[6] = leftHand;
            pos[7] = rightArm;
            pos[8] = Vector3.Lerp(rightArm, rightHand, 0.5f);
            pos[9] = rightHand;
            pos[10] = leftLeg;
            pos[11] = Vector3.Lerp(leftLeg, leftFoot, 0.5f);
            pos[12] = leftFoot;
            pos[13] = rightLeg;
            pos[14] = Vector3.Lerp(rightLeg, rightFoot, 0.5f);
            pos[15] = rightFoot;
            for (int i = 0; i < 16; i++) rot[i] = yawRot;
        }

        /// <summary>
        /// standHip starts at -1, which IsDown treats as unmeasured. movedAt and landedAt start far
        /// enough back that no recent move or landing is seen.
        /// </summary>
        float standHip = -1f, movedAt = -10f, landedAt = -10f;
        float deadFor, hipSpeed, flyHeight;
        Vector3 placed, lastRoot, rootVel, lastHip;
        bool held, fallSaved, fallWas;
        /// <summary>
        /// Each slowed movement handler with its former multiplier, restored by Let.
        /// </summary>
        readonly List<(MovementHandler, float)> stilled = new();

        /// <summary>
        /// Bake list for the plain avatar: the hero avatar's parts if there is one, else this
        /// unit's shown skinned meshes, rebuilt at most every 2 s.
        /// </summary>
        IList<SkinnedMeshRenderer> Bakes()
        {
            if (Hero && Hero.Avatar) return Hero.Avatar.BakeParts;
            // lower detail levels are left out, only the meshes on show are baked
            if (Time.time < bakeAt && bakes.Count > 0) return bakes;
            bakeAt = Time.time + 2f;
            bakes.Clear();
            if (!Unit) return bakes;
            HashSet<Renderer> low = new();
            foreach (LODGroup lg in Unit.GetComponentsInChildren<LODGroup>())
            {
                LOD[] lods = lg.GetLODs();
                // LOD 0 is kept; renderers listed in any coarser level are excluded.
                for (int i = 1; i < lods.Length; i++) foreach (Renderer r in lods[i].renderers) if (r) low.Add(r);
            }
            foreach (SkinnedMeshRenderer r in Unit.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (r && r.enabled && !r.forceRenderingOff && r.sharedMesh && !low.Contains(r)) bakes.Add(r);
            return bakes;
        }

        /// <summary>
        /// Refreshes at most every 1.5 s, or sooner when no rigidbodies were found. A unit or
        /// rigidbody reached twice is added only once.
        /// </summary>
        void Group()
        {
            if (Time.time < groupAt && rigs.Count > 0) return;
            groupAt = Time.time + 1.5f;
            group.Clear();
            rigs.Clear();
            if (!Unit) return;
            group.Add(Unit);
            Mount mine = Unit.GetComponent<Mount>();
            if (mine && mine.IsMounted && mine.OtherData && mine.OtherData.unit && !group.Contains(mine.OtherData.unit)) group.Add(mine.OtherData.unit);
            RiderHolder r = Unit.GetComponent<RiderHolder>();
            if (r && r.riders != null) foreach (GameObject g in r.riders) { Unit ru = g ? g.GetComponent<Unit>() : null; if (ru && !group.Contains(ru)) group.Add(ru); }
            foreach (Unit u in group) foreach (Rigidbody b in Combat.Rigs(u)) if (b && !rigs.Contains(b)) rigs.Add(b);
        }

        /// <summary>
        /// Moves the unit, its mount and its riders together by delta. lastHip shifts too, so the
        /// next speed sample doesn't read the jump as motion.
        /// </summary>
        public void TeleportBody(Vector3 delta)
        {
            Group();
            foreach (Unit u in group) if (u) Combat.Teleport(u, delta, true);
            if (UData) UData.lastPos = Vector3.zero;
            lastHip += delta;
        }

        /// <summary>
        /// Acts only while controlled and alive. It pulls the group toward a point above the form
        /// at standing height, or at flyHeight when held high.
        /// </summary>
        void FixedUpdate()
        {
            if (!Control || !Avatar || !UData || !UData.mainRig || UData.Dead) return;
            float s = Size;
            Vector3 afloat = Avatar.transform.position;
            // the body is only pulled along while the form flies or has just moved
            bool flying = afloat.y > FloorAt(afloat) + 0.25f * s;
            if (!flying && Time.time - movedAt > 0.3f) return;
            Group();
            Vector3 hip = UData.mainRig.position;
            Vector3 spot = afloat + Vector3.up * Mathf.Max(standHip, flyHeight);
            Vector3 gap = spot - hip;
            // A gap over 3.5 times the size is closed at once instead of pulled.
            if (gap.magnitude > 3.5f * s) { TeleportBody(gap); return; }
            // Target velocity is the form's own velocity plus nine times the gap, capped at 45. A
            // 1 m gap with a still form asks for 9 m/s.
            Vector3 want = Vector3.ClampMagnitude(rootVel + gap * 9f, 45f);
            // The fall damage setting is saved on the first flying step; LateUpdate or Let
            // restores it.
            if (flying && !fallSaved) { fallWas = UData.takeFallDamage; UData.takeFallDamage = false; fallSaved = true; }
            if (flying) landedAt = Time.time;
            foreach (Rigidbody b in rigs)
            {
                if (!b || b.isKinematic) continue;
                Vector3 v = b.velocity;
                // Blends halfway on each step. Vertical speed is only driven while flying, so a
                // grounded body keeps its own falls and steps.
                b.velocity = Vector3.Lerp(v, new Vector3(want.x, flying ? want.y : v.y, want.z), 0.5f);
                // Gravity is cancelled while flying, so the pull alone sets height.
                if (flying) b.AddForce(-Physics.gravity, ForceMode.Acceleration);
            }
        }

        // the form is set back on the ground below the body
        public override void SyncRagdoll()
        {
            if (!Avatar || !UData || !UData.mainRig) return;
            Vector3 hip = UData.mainRig.position, ground = Combat.Ground(hip);
            Vector3 at = Avatar.transform.position;
            Vector3 off = at - ground;
            float s = Size;
            // a form that strayed too far takes the body along with it
            if (new Vector2(off.x, off.z).magnitude > OwnTurn * s || Mathf.Abs(off.y) > OwnTurn * s)
            {
                // The hip is moved to the form's position plus the standing height, or plus its
                // current height if that is higher. The ground is then measured again below it.
                TeleportBody((at + Vector3.up * Mathf.Max(standHip, hip.y - ground.y)) - hip);
                ground = Combat.Ground(UData.mainRig.position);
            }
            // The form stands on that ground. placed and lastRoot reset so the snap isn't read as
            // self-movement or velocity.
            Avatar.Place(ground, LookYaw);
            placed = lastRoot = Avatar.transform.position;
            if (UData) UData.lastPos = UData.mainRig.position;
        }

        /// <summary>
        /// Used as a multiple of height or size, and in ResumeAttacks as seconds.
        /// </summary>
        const float OwnTurn = 1.6f;
        WeaponHandler weapons;
        float ownTurnUntil;
        bool swung;

        /// <summary>
        /// Taking hold records flyHeight and slows every other unit in the group to 3% speed;
        /// letting go calls Let(false).
        /// </summary>
        void Hold(bool on)
        {
            if (on == held) return;
            held = on;
            if (!on) { Let(false); return; }
            // a body already high in the air keeps that height while held
            if (UData) UData.lastPos = Vector3.zero;
            flyHeight = 0f;
            if (UData && UData.mainRig && !UData.isGrounded)
            {
                Vector3 at = UData.mainRig.position;
                float drop = at.y - Combat.Ground(at).y;
                // For example, with standHip 1 and an airborne hip 2 above ground, 2 exceeds 1.6,
                // so flyHeight becomes 2.
                if (drop > OwnTurn * standHip) flyHeight = drop;
            }
            Group();
            foreach (Unit u in group)
                if (u && u != Unit)
                {
                    MovementHandler m = u.GetComponentInChildren<MovementHandler>();
                    if (m) { stilled.Add((m, m.multiplier)); m.multiplier = 0.03f; }
                }
        }

        /// <summary>
        /// Called on release and on destroy; fall damage comes back only when all is set.
        /// </summary>
        void Let(bool all)
        {
            if (UData && UData.mainRig) UData.lastPos = UData.mainRig.position;
            foreach (var tu in stilled) if (tu.Item1) tu.Item1.multiplier = tu.Item2;
            stilled.Clear();
            if (all && fallSaved && UData) { UData.takeFallDamage = fallWas; fallSaved = false; }
        }

        // weapons are set close to ready and the body gets a turn to swing on its own
        public void ResumeAttacks()
        {
            // Raises each weapon's internalCounter to at least its internalCooldown minus 0.3,
            // never lowering it.
            WeaponHandler wh = UData ? UData.weaponHandler : null;
            if (!wh) return;
            bool any = false;
            foreach (Weapon w in new[] { wh.rightWeapon, wh.leftWeapon })
                if (w) { w.internalCounter = Mathf.Max(w.internalCounter, w.internalCooldown - 0.3f); any = true; }
            // The turn opens only if a weapon exists, and lasts 1.6 s or until the body's next
            // attack.
            if (any) { swung = false; ownTurnUntil = Time.time + OwnTurn; }
        }
        public bool OwnWeaponTurn => !swung && Time.time < ownTurnUntil;
        void OnOwnAttack(Unit u, Vector3 position, Rigidbody target, Vector3 force, WeaponHandler.ForceWeapon which)
        { swung = true; }

        // summons kept by key, each until its time runs out
        struct Summon
        {
            public BigAvatar b;
            public float until;
            public Action<BigAvatar> fade;
        }
        /// <summary>
        /// Keyed summons; a new KeepSummon with the same key replaces the entry.
        /// </summary>
        readonly Dictionary<string, Summon> summons = new();
        /// <summary>
        /// Null for an unknown key or a destroyed avatar.
        /// </summary>
        public BigAvatar Summoned(string key) => summons.TryGetValue(key, out Summon s) && s.b ? s.b : null;
        public void KeepSummon(string key, BigAvatar b, float seconds, Action<BigAvatar> fade)
        { if (b) summons[key] = new Summon { b = b, until = Time.time + seconds, fade = fade }; }
        public void DropSummon(string key)
        {
            if (!summons.TryGetValue(key, out Summon s)) return;
            summons.Remove(key);
            if (!s.b) return;
            // Removed from the map first, then faded through its own callback if one was given,
            // else with a 0.6 s Fade.
            if (s.fade != null) s.fade(s.b); else s.b.Fade(0.6f, null);
        }
        MdOrbs orbs;
        float orbsUntil;
        /// <summary>
        /// Creates the orbs only when none exist. Count and style apply at creation only; later
        /// calls just extend the lifetime.
        /// </summary>
        public MdOrbs Orbs(int count, float seconds, Action<MdOrbs> style)
        {
            if (!orbs && Avatar)
            {
                orbs = MdOrbs.Attach(Avatar, count);
                if (style != null) style(orbs);
                orbs.Form(0.35f);
            }
            orbsUntil = Mathf.Max(orbsUntil, Time.time + seconds);
            return orbs;
        }
        public MdOrbs OrbsNow => orbs;

        /// <summary>
        /// Reused list of keys to drop, since DropSummon removes from the map being walked.
        /// </summary>
        readonly List<string> gone = new();
        void Keep(float dt)
        {
            // a summon that stopped being kept is given back, so is one that ran too long on its own
            gone.Clear();
            // Control holds a summon past its time, but death drops it regardless.
            foreach (var kv in summons)
                if (!kv.Value.b || (!Control && Time.time > kv.Value.until) || Dying) gone.Add(kv.Key);
            foreach (string k in gone) DropSummon(k);
            if (orbs && ((!Control && Time.time > orbsUntil) || Dying))
            {
                // On death the orbs crumble and their component is destroyed at once; otherwise
                // they vanish over 0.5 s.
                if (Dying) { orbs.Crumble(); Destroy(orbs); } else orbs.Vanish(0.5f);
                orbs = null;
            }
        }
    }
}
