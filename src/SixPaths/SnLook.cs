/*
 * Drives the look and combat behaviour of one hero unit, or of its clone when an SnCloneUnit is on
 * the same object. Clip choice works through Has, which takes the first clip the rig has and
 * otherwise the last name given. Phase 1 flies on nine orbs that can shield hits. BecomeKurama
 * moves to phase 2 once: it builds a BigAvatar, RideNow seats him on it, and orbs and aura move to
 * the rider. From then on Update, FixedUpdate and LateUpdate hold his body steady, cap its speed
 * and keep the big body on the ground each frame. Staff and kunai props follow animation events,
 * and DeathScene and OnRagdollDeath clear orbs, aura and staffs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Behaviors;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Entities;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using HarmonyLib;
using NR;
using NR.Abilities;
using NR.Anim;
using NR.Hero;
using NR.Fx;

namespace NR.SixPaths
{
    /// <summary>Selbezo's look: flies on his orbs in phase 1, rides Kurama from phase 2.</summary>
    public class SnLook : HeroLook
    {
        /// <summary>
        /// Only added for non-clones, so on a clone it stays null and Pair, Unpair and BreakPair do
        /// nothing.
        /// </summary>
        private SnPairLock pair;
        private SnAura aura;
        /// <summary>
        /// Time.time before which EscapeChance returns 0. Start sets it 1 to 2.5 s ahead, and each
        /// Escape pushes it further.
        /// </summary>
        private float shieldReady;
        /// <summary>
        /// Set only after base.Start has returned. Update and EscapeChance do nothing useful until
        /// then.
        /// </summary>
        private bool started;
        /// <summary>
        /// The remembered aura power, applied whenever OnBecame attaches a fresh aura. Glow and
        /// MoveToRider overwrite it.
        /// </summary>
        private int auraPower = 1;

        /// <summary>
        /// Starts at 1. Only BecomeKurama raises it to 2, and nothing in this class lowers it
        /// again.
        /// </summary>
        public int Phase { get; private set; } = 1;
        public bool IsClone { get; private set; }
        public BigAvatar Kurama { get; private set; }
        /// <summary>
        /// Null whenever no Kurama exists, so callers can test Rider alone.
        /// </summary>
        public HeroAvatar Rider => Kurama ? Kurama.Rider : null;
        public MdOrbs Orbs { get; private set; }
        /// <summary>
        /// Stays -1 until BecomeKurama stamps the time of the switch.
        /// </summary>
        public float AvatarSince { get; private set; } = -1f;
        public bool Paired => pair && pair.Holding;
        /// <summary>
        /// Reflects the requested staff flags, not whether any rod or prop object actually exists.
        /// </summary>
        public bool StaffsOut => staffR || staffL;
        public bool Riding { get; private set; }

        /// <summary>
        /// The body may dodge only before a Kurama exists and while not riding.
        /// </summary>
        protected override bool CanBodyDodge => !Riding && !Kurama;

        /// <summary>
        /// IsClone is settled before base.Start runs, so every override here reads the final value.
        /// The pair lock is reused if one is already on the object, and is never added to clones.
        /// </summary>
        protected override void Start()
        {
            IsClone = GetComponent<SnCloneUnit>() != null;
            if (!IsClone)
            {
                pair = GetComponent<SnPairLock>(); if (!pair) pair = gameObject.AddComponent<SnPairLock>();
            }
            base.Start();
            started = true;
            // Gives an orb-shield grace of 1 to 2.5 seconds after spawning.
            shieldReady = Time.time + Random.Range(1f, 2.5f);
            // A clone plays its appear clip only when the rig has it; otherwise it simply starts
            // idle.
            if (IsClone && AnimClip.Has("sn_clone_appear"))
            {
                Act("sn_clone_appear", 1f, null, 0f);
            }
        }

        /// <summary>First listed clip the rig has.</summary>
        public static string Has(params string[] clips)
        {
            foreach (string c in clips)
            {
                if (AnimClip.Has(c))
                {
                    return c;
                }
            }
            return clips[clips.Length - 1];
        }

        /// <summary>
        /// Used both for the rider on Kurama and when a pair restarts Kurama's rider act.
        /// </summary>
        public static string RideClip => Has("sn_avatar_float", "sn_hover", "nr_idle_cross", "nr_idle");

        /// <summary>
        /// The same pack is returned for both alt values.
        /// </summary>
        protected override HeroModel.Pack PackFor(bool alt)
        {
            return SnContent.P1;
        }

        // ---------------- clips & abilities ------------------------
        protected override string IdleClip(bool alt)
        {
            return Has("sn_idle", "nr_idle");
        }

        /// <summary>
        /// Speed over 3.4 runs and speed over 0.6 walks. At or below 0.6 a non-clone out of battle
        /// uses the crossed idle, and anything else uses the plain idle. For example, speed 2 gives
        /// the walk clip and speed 0.5 in battle gives "sn_idle" or "nr_idle".
        /// </summary>
        protected override string LocoClip(float speed)
        {
            if (speed > 3.4f)
            {
                return Has("sn_run", "nr_run");
            }
            if (speed > 0.6f)
            {
                return Has("sn_walk", "nr_walk");
            }
            if (!NRAbility.InBattle && !IsClone)
            {
                return Has("sn_idle_cross", "nr_idle_cross", "nr_idle");
            }
            return Has("sn_idle", "nr_idle");
        }

        public override string RunClip => Has("sn_run", "nr_run");
        public override float RunSpeed => 9.5f;
        /// <summary>Phase 1 hovers on his orbs; Kurama walk mode is his own feet.</summary>
        public override TravelMode Travel => Phase >= 2 ? TravelMode.Walk : TravelMode.Fly;

        /// <summary>
        /// A new array is built on each get, in the order takeoff, fly, land.
        /// </summary>
        public override string[] FlyClips => new string[]
        {
            Has("sn_takeoff", "md_takeoff", "nr_jump_up"),
            Has("sn_fly", "md_fly", "nr_jump_air"),
            Has("sn_land", "md_land", "nr_jump_land"),
        };

        /// <summary>
        /// The flight trail is only attached when a body exists, while the lift-off effect and
        /// sound always play at the given point.
        /// </summary>
        public override void OnTakeoff(Vector3 at, float seconds)
        {
            SnFx.LiftOff(at);
            if (Avatar)
            {
                SnFx.FlightTrail(Avatar.transform, seconds);
            }
            HeroSfx.Pick(at, 0.7f, "md_lift_off");
        }

        public override string GroundClip => AnimClip.Has("sn_staff_smash") ? "sn_staff_smash" : base.GroundClip;
        /// <summary>
        /// The prefix choice rests only on whether "sn_jump_up" exists, so the rig needs the whole
        /// sn_jump_ set or none of it.
        /// </summary>
        public override string JumpPrefix => AnimClip.Has("sn_jump_up") ? "sn_jump_" : "nr_jump_";
        protected override string[] StrikeClips => new string[]
        {
            Has("sn_jab", "nr_jab"),
            Has("sn_straight", "nr_cross"),
            Has("sn_uppercut", "nr_hook"),
        };
        /// <summary>
        /// IsPunch tests any clip name against this set, so it also lists "sn_finisher" and
        /// "nr_uppercut", which StrikeClips never returns.
        /// </summary>
        private static readonly HashSet<string> punches = new HashSet<string>
        {
            "sn_jab", "sn_straight", "sn_uppercut", "sn_finisher",
            "nr_jab", "nr_cross", "nr_hook", "nr_uppercut",
        };
        protected override bool IsPunch(string clip) { return punches.Contains(clip); }

        /// <summary>
        /// Records the face name so LateUpdate can copy the same face onto Kurama's rider every
        /// frame.
        /// </summary>
        protected override HeroFace FaceOf(string name)
        {
            faceName = name;
            return SnFace.Get(name);
        }

        /// <summary>
        /// A dead unit takes the cyber value of the "dead" face; otherwise the fixed SnFace.Mark.
        /// </summary>
        protected override int DefaultMark(bool alt)
        {
            return UData && UData.Dead ? SnFace.Get("dead").cyber : SnFace.Mark;
        }

        protected override bool CanBlink(int eye) { return SnFace.CanBlink(eye); }
        protected override void BlinkCells(int eye, out int half, out int shut) { SnFace.BlinkCells(eye, out half, out shut); }
        /// <summary>
        /// Returns null for both light and heavy hits.
        /// </summary>
        protected override string HitClip(bool heavy) { return null; }
        protected override Color GhostColor => new Color(1f, 0.82f, 0.3f, 0.45f);

        /// <summary>
        /// Inactive children count, so a disabled SnAvatarAbility still allows the transform.
        /// </summary>
        public override bool CanTransform => !IsClone && GetComponentInChildren<SnAvatarAbility>(true) && SnContent.Kurama != null;
        public override bool Cuttable => !IsClone;
        public override bool HasDeathScene => !IsClone && !NoDeathScene && (AnimClip.Has("sn_death") || AnimClip.Has("mg_death"));

        /// <summary>
        /// Duck falls back to the back dodge when no duck clip exists. Lean_back and hop map to
        /// back; the four left names map to left. Any other string, including null, maps to the
        /// right dodge.
        /// </summary>
        protected override string EvadeClip(string move)
        {
            switch (move)
            {
                case "duck":
                    return Has("sn_dodge_duck", "nr_dodge_duck", "nr_dodge_back");
                case "lean_back":
                case "hop":
                    return Has("sn_dodge_back", "nr_dodge_back");
                case "slip_l":
                case "roll_l":
                case "twist_l":
                case "l":
                    return Has("sn_dodge_l", "nr_dodge_l");
                default:
                    return Has("sn_dodge_r", "nr_dodge_r");
            }
        }

        /// <summary>
        /// 1 is right, 0 is left, and every other value is back.
        /// </summary>
        protected override string DodgeClip(int kind)
        {
            switch (kind)
            {
                case 1:
                    return Has("sn_dodge_r", "nr_dodge_r");
                case 0:
                    return Has("sn_dodge_l", "nr_dodge_l");
                default:
                    return Has("sn_dodge_back", "nr_dodge_back");
            }
        }

        protected override void OnDodge(int kind)
        {
            HeroSfx.Pick(Avatar ? Avatar.ChestPos : transform.position, 0.5f, "sn_whoosh_s", "nr_whoosh_s");
        }

        // ---------------- keyframes --------------------------------
        protected override void OnClipEvent(AnimClip c, AnimClip.Event e)
        {
            if (e.name != "prop" || string.IsNullOrEmpty(e.prop))
            {
                return;
            }
            bool on = e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true";
            // "staff_l" must be tested before the StartsWith check, because it also starts with
            // "staff" and would otherwise drive the right staff.
            if (e.prop == "staff_l")
            {
                SetStaff(false, on);
            }
            else if (e.prop.StartsWith("staff"))
            {
                SetStaff(true, on);
            }
            else if (e.prop == "kunai_minato")
            {
                Kunai(on);
            }
            else if (Avatar)
            {
                Avatar.ShowProp(e.prop, on);
            }
        }

        /// <summary>
        /// Resets the kunai cache so the next Kunai call applies to the new body even if the
        /// requested state is unchanged.
        /// </summary>
        protected override void OnBecame(bool alt)
        {
            kunai = false;
            if (!Avatar)
            {
                return;
            }
            // Rod references and staff flags are cleared so Rod builds fresh rods under the new
            // body instead of reusing the previous ones.
            rodR = rodL = null;
            staffR = staffL = false;
            // Clones get only an aura at power 1, with no orbs.
            if (IsClone)
            {
                aura = SnAura.On(Avatar);
                if (aura)
                {
                    aura.SetPower(1);
                }
                return;
            }
            // In phase 2 while riding, orbs and aura belong on the rider, so they are moved there
            // instead of onto the body.
            if (Phase >= 2 && Riding && Rider)
            {
                MoveToRider();
                return;
            }
            // Attaches nine orbs, then the aura at the remembered power.
            Orbs = MdOrbs.Attach(Avatar, 9);
            SnFx.StyleOrbs(Orbs);
            aura = SnAura.On(Avatar);
            if (aura)
            {
                aura.SetPower(auraPower);
            }
        }

        /// <summary>Sets the aura power; 0 or less picks the phase default.</summary>
        public void Glow(int power)
        {
            auraPower = power > 0 ? power : Phase >= 2 ? 2 : 1;
            if (aura)
            {
                aura.SetPower(auraPower);
            }
        }

        // ---------------- staffs -----------------------------------
        private GameObject rodR, rodL;
        /// <summary>
        /// Requested visibility per side, set even when no body exists. LateUpdate, DeathScene and
        /// StaffsOut read them.
        /// </summary>
        private bool staffR, staffL;
        /// <summary>
        /// Shared by every instance, created on first need and kept across scene loads.
        /// </summary>
        private static Mesh rodMesh;
        private static Material rodMat;

        /// <summary>The staff props on the rig, or a built rod where the rig has none — right, then left.</summary>
        public Transform StaffR { get { return Staff(true); } }
        public Transform StaffL { get { return Staff(false); } }

        private Transform Staff(bool right)
        {
            if (!Avatar)
            {
                return null;
            }
            string p = PropOf(right);
            return p != null ? Avatar.PropTransform(p) : Rod(right);
        }

        /// <summary>
        /// Returns a prop name rather than a transform. The left side accepts only "staff_l"; the
        /// right prefers "staff_r", then "staff". Null means no such prop on the rig, or no body.
        /// </summary>
        private string PropOf(bool right)
        {
            HeroAvatar body = Avatar;
            if (!body)
            {
                return null;
            }
            if (!right)
            {
                return body.PropTransform("staff_l") ? "staff_l" : null;
            }
            if (body.PropTransform("staff_r"))
            {
                return "staff_r";
            }
            return body.PropTransform("staff") ? "staff" : null;
        }

        public void ShowStaffs(bool on, bool form = false)
        {
            SetStaff(true, on, form);
            SetStaff(false, on, form);
        }

        /// <summary>
        /// The flag is stored before the body check, so a request made without a body still counts
        /// in LateUpdate and StaffsOut.
        /// </summary>
        public void SetStaff(bool right, bool on, bool form = false)
        {
            if (right)
            {
                staffR = on;
            }
            else
            {
                staffL = on;
            }
            if (!Avatar)
            {
                return;
            }
            string prop = PropOf(right);
            Transform rod;
            if (prop != null)
            {
                Avatar.ShowProp(prop, on);
                rod = Avatar.PropTransform(prop);
            }
            else
            {
                // Showing builds a rod if needed. Hiding only touches an existing rod and never
                // builds one just to hide it.
                rod = on ? Rod(right) : (right ? rodR : rodL) ? (right ? rodR : rodL).transform : null;
            }
            if (!rod)
            {
                return;
            }
            rod.gameObject.SetActive(on);
            // The forming effect runs only when showing, never when hiding.
            if (on && form)
            {
                SnFx.StaffForm(rod, 0.3f);
            }
        }

        /// <summary>
        /// Each side's rod is built once per body and reused. It is parented under B[9] for the
        /// right side and B[6] for the left, and nothing is built if that entry is missing.
        /// </summary>
        private Transform Rod(bool right)
        {
            GameObject existing = right ? rodR : rodL;
            if (existing)
            {
                return existing.transform;
            }
            HeroAvatar body = Avatar;
            if (!body)
            {
                return null;
            }
            Transform hand = body.B[right ? 9 : 6];
            if (!hand)
            {
                return null;
            }
            var g = new GameObject(right ? "prop_staff_r" : "prop_staff_l");
            g.transform.SetParent(hand, false);
            // The x offset is mirrored, +0.045 for right and -0.045 for left, with the same slight
            // drop on y.
            g.transform.localPosition = new Vector3(right ? 0.045f : -0.045f, -0.006f, 0f);
            Mesh mesh = null;
            Material mat = null;
            HeroModel.Pack pack = body.Pack;
            if (pack != null)
            {
                HeroModel.Prop prop;
                // The right side looks up "staff" twice; the left tries "staff_l", then "staff". A
                // pack prop is used only if it has a mesh.
                if ((pack.Props.TryGetValue(right ? "staff" : "staff_l", out prop)
                     || pack.Props.TryGetValue("staff", out prop)) && prop.Mesh)
                {
                    mesh = prop.Mesh;
                    mat = prop.Mat;
                }
            }
            // With no usable pack mesh, the shared procedural rod and its dark glossy material are
            // used.
            if (!mesh)
            {
                if (!rodMesh)
                {
                    rodMesh = RodMesh(0.024f, -1.15f, 0.95f);
                }
                if (!rodMat)
                {
                    rodMat = new Material(Shader.Find("Standard")) { name = "JJK_sn_rod", color = new Color(0.035f, 0.035f, 0.045f) };
                    rodMat.SetFloat("_Glossiness", 0.45f);
                    DontDestroyOnLoad(rodMat);
                }
                mesh = rodMesh;
                mat = rodMat;
            }
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // Takes the body's layer so the rod renders and culls with it.
            g.layer = body.gameObject.layer;
            // Starts inactive; SetStaff activates it when shown.
            g.SetActive(false);
            if (right)
            {
                rodR = g;
            }
            else
            {
                rodL = g;
            }
            return g.transform;
        }

        /// <summary>
        /// Builds a six-sided prism of radius r along local Z from z0 to z1. Each side adds 4 wall
        /// vertices and two 3-vertex cap triangles, so the mesh has 60 vertices and 24 triangles.
        /// Cap vertices are not shared with the walls, so RecalculateNormals keeps the ends flat.
        /// With (0.024, -1.15, 0.95) the rod is 2.1 long, reaching 1.15 behind the hand and 0.95
        /// ahead.
        /// </summary>
        private static Mesh RodMesh(float r, float z0, float z1)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                float a0 = i * Mathf.PI * 2f / 6f;
                float a1 = (i + 1) * Mathf.PI * 2f / 6f;
                var p0 = new Vector3(Mathf.Cos(a0) * r, Mathf.Sin(a0) * r, 0f);
                var p1 = new Vector3(Mathf.Cos(a1) * r, Mathf.Sin(a1) * r, 0f);
                int s = v.Count;
                v.Add(p0 + Vector3.forward * z0);
                v.Add(p1 + Vector3.forward * z0);
                v.Add(p1 + Vector3.forward * z1);
                v.Add(p0 + Vector3.forward * z1);
                // Splits the wall quad p0-p1 at z0 and p1-p0 at z1 into two triangles.
                t.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                int c0 = v.Count;
                v.Add(Vector3.forward * z0);
                v.Add(p1 + Vector3.forward * z0);
                v.Add(p0 + Vector3.forward * z0);
                t.AddRange(new[] { c0, c0 + 1, c0 + 2 });
                int c1 = v.Count;
                v.Add(Vector3.forward * z1);
                v.Add(p0 + Vector3.forward * z1);
                v.Add(p1 + Vector3.forward * z1);
                t.AddRange(new[] { c1, c1 + 1, c1 + 2 });
            }
            var m = new Mesh { name = "JJK_sn_rod" };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Kept across scene loads because the static rodMesh field reuses it for every
            // instance.
            DontDestroyOnLoad(m);
            return m;
        }

        // ---------------- Kurama -----------------------------------
        public void BecomeKurama(float grow)
        {
            if (Phase >= 2 || IsClone)
            {
                return;
            }
            Phase = 2;
            AvatarSince = Time.time;
            Become(true);
            MakeKurama(grow);
            ApplyStats();
        }

        /// <summary>
        /// Does nothing without a Kurama or when already riding. Otherwise it plays the ride clip,
        /// moves orbs and aura to the rider, and restores full body scale. It then puts the body on
        /// the ground below the main rig.
        /// </summary>
        public void RideNow()
        {
            BigAvatar b = Kurama;
            if (!b || Riding)
            {
                return;
            }
            Riding = true;
            b.HideOwner(true);
            b.RiderAct(RideClip, 0.2f);
            MoveToRider();
            CarryScale(1f);
            if (Avatar && UData && UData.mainRig)
            {
                Avatar.Place(Combat.Ground(UData.mainRig.position), AvatarYaw);
            }
        }

        /// <summary>
        /// Riding is reset to false here so that a following RideNow, as Update calls it, can take
        /// effect. ShowKuni is called with no names, which passes an empty array, so every Kuni
        /// part on the new body starts hidden. The rider is scaled to 0.6 of his own body scale.
        /// </summary>
        private void MakeKurama(float grow)
        {
            if (SnContent.Kurama == null || !Avatar)
            {
                return;
            }
            BigAvatar big = BigAvatar.Make(this, SnContent.Kurama,
                                           Has("ka_idle", "nk_idle", "nr_idle"),
                                           Has("ka_walk", "nk_walk", "nr_walk"),
                                           SnContent.Seat, RideClip, 2);
            if (!big)
            {
                return;
            }
            Kurama = big;
            if (big.Rider)
            {
                big.Rider.Scale = Avatar.Scale * 0.6f;
            }
            SnAvatarSkin.Apply(big.Body);
            ShowKuni(big.Body);
            big.GrowIn(grow);
            big.OnEvent += OnKuramaEvent;
            Riding = false;
            big.HideOwner(false);
        }

        /// <summary>Moves the orbs and the aura onto the rider.</summary>
        private void MoveToRider()
        {
            HeroAvatar rider = Rider;
            if (!rider)
            {
                return;
            }
            if (Orbs && Orbs.gameObject != rider.gameObject)
            {
                Destroy(Orbs);
            }
            Orbs = MdOrbs.Attach(rider, 9);
            SnFx.StyleOrbs(Orbs);
            if (aura)
            {
                aura.Off();
            }
            auraPower = 2;
            aura = SnAura.On(rider);
            if (aura)
            {
                aura.SetPower(auraPower);
            }
        }

        /// <summary>
        /// Hand events set a pose on the left hand, the right hand, or both. Foot, stomp and land
        /// events make dust, shake and a step sound, but only when that foot is near the ground.
        /// </summary>
        private void OnKuramaEvent(AnimClip c, AnimClip.Event e)
        {
            BigAvatar big = Kurama;
            if (!big || !big.Body)
            {
                return;
            }
            if (e.name == "hand" && e.pose != null)
            {
                if (e.side == "L" || e.side == "both")
                {
                    big.Body.SetHand("L", e.pose);
                }
                if (e.side == "R" || e.side == "both")
                {
                    big.Body.SetHand("R", e.pose);
                }
                return;
            }
            if (e.name != "foot" && e.name != "stomp" && e.name != "land")
            {
                return;
            }
            // Side "L" uses B[12]; every other side uses B[15]. Without that entry the big
            // avatar's own position is used.
            Transform foot = big.Body.B[e.side == "L" ? 12 : 15];
            Vector3 fp = foot ? foot.position : big.transform.position;
            Vector3 g = Combat.Ground(fp + Vector3.up);
            // The allowed height grows with scale. At scale 2, a foot more than 1.2 above the
            // ground probed from 1 unit over it gets no effect.
            if (fp.y - g.y > 0.6f * big.Scale)
            {
                return;
            }
            FxLib.Spawn("stomp_dust", g + Vector3.up * 0.05f, Quaternion.LookRotation(big.Forward), 3.2f);
            ScreenFx.Shake(g, 1.6f * 1f);
            Step(g);
        }

        /// <summary>
        /// Alternates between 0 and 1 to pick the step sound variant.
        /// </summary>
        private int stepFoot;
        private float stepAt = -1f;

        /// <summary>
        /// Allows at most one step sound per 0.3 s of game time, however many feet land. The first
        /// step flips stepFoot from 0 to 1 and plays "sn_avatar_step_1"; the next plays "_0". The
        /// generic pick is used when the variant is missing.
        /// </summary>
        private void Step(Vector3 g)
        {
            if (Time.time - stepAt < 0.3f)
            {
                return;
            }
            stepAt = Time.time;
            stepFoot ^= 1;
            string id = "sn_avatar_step_" + stepFoot;
            if (Sfx.Has(id))
            {
                Sfx.Play(id, g, 0.45f * HeroSfx.Level("sn_avatar_step"), Random.Range(0.97f, 1.03f), 8f, 260f, false, null, 0.75f, 0.03f);
                return;
            }
            HeroSfx.Pick(g, 0.45f, "sn_avatar_step", "nr_body_land");
        }

        // ---------------- stats & endurance ------------------------
        public void ApplyStats()
        {
            Landfall.TABS.Unit u = Unit;
            if (!u || IsClone)
            {
                return;
            }
            MoveKit.Boost[u] = new Vector2(float.MaxValue, Phase >= 2 ? 1.35f : 1.15f);
            MoveKit.Armour[u] = Phase >= 2 ? 0.5f : 0.9f;
        }

        /// <summary>
        /// Clones, the dead and the dying skip everything after base.Update.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            DataHandler d = UData;
            if (!d || d.Dead || IsClone || Dying)
            {
                return;
            }
            // The kunai shows only out of battle in phase 1 after start, and hides on entering
            // battle or phase 2.
            Kunai(started && !NRAbility.InBattle && Phase == 1);
            if (!started || !NRAbility.InBattle)
            {
                return;
            }
            // Restores the phase 1 entry if something removed it during battle.
            if (Phase == 1 && !MoveKit.Boost.ContainsKey(Unit))
            {
                ApplyStats();
            }
            if (Phase < 2)
            {
                return;
            }
            // From phase 2 on, these values are forced every frame in battle: no falling, fall
            // time cleared and ragdoll control at least 0.85. Attacks by his own weapons are
            // stopped for 0.3 s, and any exception from that call is ignored.
            d.canFall = false;
            if (d.fallTime > 0f)
            {
                d.fallTime = 0f;
            }
            d.ragdollControl = Mathf.Max(d.ragdollControl, 0.85f);
            try
            {
                if (d.weaponHandler)
                {
                    d.weaponHandler.StopAttacksFor(0.3f);
                }
            }
            catch
            {
            }
            // If Kurama is gone in phase 2, it is rebuilt with a quick 0.4 grow and ridden at
            // once.
            if (!Kurama && Avatar && SnContent.Kurama != null)
            {
                MakeKurama(0.4f);
                RideNow();
            }
        }

        /// <summary>From phase 2 on, caps his body's flat speed at 9 and its upward speed at 4.</summary>
        private void FixedUpdate()
        {
            if (Phase < 2 || IsClone || Dying)
            {
                return;
            }
            DataHandler d = UData;
            if (!d || d.Dead)
            {
                return;
            }
            if (rigs == null)
            {
                rigs = Combat.Rigs(Unit);
            }
            foreach (Rigidbody r in rigs)
            {
                if (!r || r.isKinematic)
                {
                    continue;
                }
                Vector3 v = r.velocity;
                var flat = new Vector3(v.x, 0f, v.z);
                if (flat.sqrMagnitude > 81f)
                {
                    flat = flat.normalized * 9f;
                }
                r.velocity = new Vector3(flat.x, Mathf.Min(v.y, 4f), flat.z);
            }
        }

        /// <summary>
        /// Filled once by FixedUpdate and never refreshed.
        /// </summary>
        private Rigidbody[] rigs;
        private string faceName = "neutral";

        /// <summary>
        /// The body scale is reapplied whenever something else resets it, so CarryScale persists.
        /// Rod renderers follow body visibility and the staff flags.
        /// </summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (Avatar && !Mathf.Approximately(Avatar.transform.localScale.x, Avatar.Scale * bodyK))
            {
                Avatar.transform.localScale = Vector3.one * Avatar.Scale * bodyK;
            }
            bool rod = Avatar && Avatar.Visible;
            RodVisible(rodR, rod && staffR);
            RodVisible(rodL, rod && staffL);

            BigAvatar big = Kurama;
            if (!big || !big.Body)
            {
                return;
            }
            Vector3 p = big.Body.transform.position;
            float ground = Combat.Ground(p + Vector3.up * 0.5f).y;
            // True when the big body's height differs from the ground probed from 0.5 above by
            // more than 0.02. Then the body is snapped to the ground and the rider is shifted to
            // put his chest on the seat point.
            bool settled = Mathf.Abs(p.y - ground) > 0.02f;
            if (settled)
            {
                big.Body.Place(new Vector3(p.x, ground, p.z), big.Yaw);
            }
            if (big.Rider)
            {
                if (settled)
                {
                    big.Rider.Place(big.Rider.transform.position + (big.SeatPoint - big.Rider.ChestPos), big.Yaw);
                }
                // The rider mirrors the last face chosen through FaceOf each frame, with its last
                // argument fixed at 0.
                HeroFace f = SnFace.Get(faceName);
                big.Rider.SetFace(f.eye, f.brow, f.mouth, f.cyber, 0);
            }
        }

        /// <summary>
        /// Body scale multiplier between 0.1 and 1. LateUpdate and CarryScale apply it on top of
        /// the body's Scale.
        /// </summary>
        private float bodyK = 1f;

        /// <summary>Root position that puts the rider's chest on Kurama's seat.</summary>
        public Vector3 SeatRoot()
        {
            HeroAvatar rider = Avatar;
            if (!rider)
            {
                return transform.position;
            }
            BigAvatar big = Kurama;
            if (!big || !big.Body)
            {
                return rider.transform.position;
            }
            return big.SeatPoint - (rider.ChestPos - rider.transform.position);
        }

        /// <summary>Scales his body by k, clamped to 0.1–1.</summary>
        public void CarryScale(float k)
        {
            bodyK = Mathf.Clamp(k, 0.1f, 1f);
            if (Avatar)
            {
                Avatar.transform.localScale = Vector3.one * Avatar.Scale * bodyK;
            }
        }

        /// <summary>Shows the listed Kuni parts on a body and hides the others.</summary>
        public static void ShowKuni(HeroAvatar body, params string[] on)
        {
            if (!body)
            {
                return;
            }
            foreach (string s in SnContent.KuniParts)
            {
                SkinnedMeshRenderer r = body.Extra(s);
                if (r)
                {
                    r.forceRenderingOff = on == null || Array.IndexOf(on, s) < 0;
                }
            }
        }

        /// <summary>
        /// The last applied state, so Kunai only acts on a change. OnBecame resets it for each new
        /// body.
        /// </summary>
        private bool kunai;

        /// <summary>Shows or hides the kunai in his mouth, moving it onto the head when shown.</summary>
        private void Kunai(bool on)
        {
            if (kunai == on || !Avatar)
            {
                return;
            }
            kunai = on;
            Transform prop = Avatar.PropTransform("kunai_minato");
            if (!prop)
            {
                return;
            }
            Transform head = Avatar.B[2];
            if (on && head && prop.parent != head)
            {
                prop.SetParent(head, false);
                prop.localPosition = SnContent.KunaiMouth;
                prop.localRotation = SnContent.KunaiMouthRot;
            }
            Avatar.ShowProp("kunai_minato", on);
        }

        // ---------------- pairs ------------------------------------
        /// <summary>Most poofs played in one burst.</summary>
        private const int poofCap = 4;
        /// <summary>
        /// Static, so every instance shares one burst and the cap counts poofs across all clones.
        /// </summary>
        private static int poofs;
        private static float poofNext = -1f;
        private static float poofUntil = -1f;

        /// <summary>Clone poof sound: one now, the rest of a burst spaced 60–90 ms apart, at most poofCap.</summary>
        public static void PoofSound(Vector3 p)
        {
            float t = Time.unscaledTime;
            if (t > poofUntil)
            {
                poofs = 0;
                poofNext = t;
            }
            if (poofs >= poofCap)
            {
                return;
            }
            float at = Mathf.Max(t, poofNext);
            float vol = poofs == 0 ? 1f : Random.Range(0.8f, 0.9f);
            poofs++;
            poofNext = at + Random.Range(0.06f, 0.09f);
            poofUntil = poofNext + 0.25f;
            // Anything due within 5 ms plays immediately instead of being scheduled.
            if (at - t < 0.005f)
            {
                HeroSfx.Pick(p, vol, "sn_clone_poof", "nr_poof");
            }
            else
            {
                HeroRunner.Delay(at - t, () => HeroSfx.Pick(p, vol, "sn_clone_poof", "nr_poof"));
            }
        }

        /// <summary>
        /// Only toggles the renderer of a rod that SetStaff has activated; inactive rods are left
        /// alone.
        /// </summary>
        private static void RodVisible(GameObject g, bool on)
        {
            if (!g || !g.activeSelf)
            {
                return;
            }
            var r = g.GetComponent<MeshRenderer>();
            if (r && r.enabled != on)
            {
                r.enabled = on;
            }
        }

        /// <summary>
        /// Fails for clones, while dying, without a lock, or when the lock refuses. The reset
        /// happens only on the first take, not when an existing pair is renewed. It hides the
        /// staffs, sets the glow to the phase default, and restarts Kurama's rider act on the ride
        /// clip.
        /// </summary>
        public bool Pair(object by, float seconds, bool cinematic = true)
        {
            if (!pair || IsClone || Dying)
            {
                return false;
            }
            bool was = Paired;
            if (!pair.Take(by, seconds, cinematic))
            {
                return false;
            }
            if (!was)
            {
                ShowStaffs(false);
                Glow(0);
                if (Kurama)
                {
                    Kurama.StopAct();
                    Kurama.RiderAct(RideClip, 0.15f);
                }
            }
            return true;
        }

        public void Unpair(object by)
        {
            if (pair)
            {
                pair.Give(by);
            }
        }

        internal void BreakPair()
        {
            if (pair)
            {
                pair.Drop();
            }
        }

        /// <summary>Chance that his orbs shield a hit: phase 1 only, off cooldown, with an orb ready.</summary>
        public override float EscapeChance(HitInfo.Kind kind, bool big, float damage)
        {
            if (IsClone || !started || Phase >= 2 || Paired || Time.time < shieldReady || !Orbs || Orbs.Ready == 0)
            {
                return 0f;
            }
            float hp = UData && UData.maxHealth > 0f ? damage / UData.maxHealth : 0f;
            if (big || hp > 0.05f)
            {
                return 0.55f;
            }
            return kind == HitInfo.Kind.Projectile ? 0.5f : 0.2f;
        }

        /// <summary>
        /// The shield faces the living attacker's chest, or otherwise the reverse of the hit
        /// direction. Height is cut to 30% so the shield stays mostly level, and the body's forward
        /// is used if the direction is near zero. The center sits 0.9 times the body scale out from
        /// the chest.
        /// </summary>
        public override bool Escape(Landfall.TABS.Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big)
        {
            if (!Orbs || !Avatar)
            {
                return false;
            }
            Vector3 origin = Avatar.ChestPos;
            Vector3 away = attacker && Combat.Alive(attacker) ? Combat.Chest(attacker) - origin : -dir;
            away.y *= 0.3f;
            if (away.sqrMagnitude < 0.0001f)
            {
                away = Avatar.transform.forward;
            }
            away.Normalize();
            Vector3 c = origin + away * 0.9f * Avatar.Scale;
            Orbs.Shield(c, away, 0.6f);
            SnFx.ShieldBlock(c, away, 1f);
            if (!Control && AnimClip.Has("sn_shield"))
            {
                Act("sn_shield", 1.1f, null, 0.04f);
            }
            HeroSfx.Pick(c, 0.9f, "sn_orb_shield", "md_orb_shield");
            HeroDodge.MakeImmune(Unit, 0.35f);
            // The base 2.5 to 4.5 s cooldown is divided by DodgeChance, clamped to at least 0.5.
            // At 1 it stays 2.5 to 4.5 s, at 0.25 it becomes 5 to 9 s, and at 2 it becomes 1.25 to
            // 2.25 s.
            shieldReady = Time.time + Random.Range(2.5f, 4.5f) / Mathf.Max(0.5f, NRPlugin.DodgeChance);
            return true;
        }

        /// <summary>On a lethal hit, the avatar ability (phase 1) or the Kunitsukami ability may save him.</summary>
        public override bool LastStand(float damage)
        {
            // Only acts on a hit that would bring health to 0 or below while Combat.SureHit is 0.
            // Clones and the already dead never get saved.
            if (IsClone || !UData || UData.Dead || UData.health - damage > 0f || Combat.SureHit > 0)
            {
                return false;
            }
            if (Phase == 1)
            {
                var mine = GetComponentInChildren<SnAvatarAbility>(true);
                return mine != null && mine.LastStand();
            }
            var kuni = GetComponentInChildren<SkKunitsukamiAbility>(true);
            return kuni != null && kuni.LastStand();
        }

        /// <summary>
        /// A pair blocks every ability. Clones may use only taijutsu, clone rasengan and travel.
        /// </summary>
        public override bool AllowsMove(NRAbility a)
        {
            if (Paired)
            {
                return false;
            }
            return !IsClone || a is SnTaijutsuAbility || a is SnCloneRasenganAbility || a is HeroTravel;
        }

        // ---------------- death scene ------------------------------
        protected override bool CinematicDeath()
        {
            if (!HasDeathScene)
            {
                return false;
            }
            StartCoroutine(Scene(DeathScene()));
            return true;
        }

        /// <summary>
        /// Takes control first. If a Kurama body exists, its orbs and aura go, a fading shade
        /// replaces it, and the rider is dropped to the ground. The death clip then runs frame by
        /// frame until its length passes or the body is destroyed.
        /// </summary>
        private IEnumerator DeathScene()
        {
            HeroAvatar rider = Avatar;
            if (!rider)
            {
                yield break;
            }
            Control = true;
            CarryScale(1f);
            Kunai(false);
            BigAvatar big = Kurama;
            if (big && big.Body)
            {
                if (Orbs)
                {
                    Orbs.Crumble();
                }
                if (aura)
                {
                    aura.Off();
                    aura = null;
                }
                Vector3 at = big.transform.position;
                SnGiant shade = SnGiant.Make(at, big.Yaw, 0f);
                if (shade)
                {
                    shade.Play(Has("ka_fade", "ka_idle"), 1f, 0.1f);
                    SnFx.AvatarFade(shade.Body, 2.8f);
                    // The shade fades 0.3 s before the clip's "gone" event, defaulting to 2.87 and
                    // so 2.57, but never earlier than 0.3 s.
                    shade.FadeAfter(Mathf.Max(0.3f, EventAt(AnimClip.Get(Has("ka_fade", "ka_idle")), "gone", 2.87f) - 0.3f), 0.35f);
                }
                big.Body.Show(false);
                big.HideOwner(false);
                HeroSfx.Pick(big.Bone(1), 1f, "sn_avatar_fade", "nr_cloak_boil");
                rider.Place(Combat.Ground(rider.transform.position + Vector3.up), AvatarYaw);
            }
            AnimClip a = AnimClip.Get(Has("sn_death", "mg_death"));
            rider.Player.Play(a, 0.12f, 1f, true);
            Emote("pain", 1.2f);
            // Without a clip the scene lasts 3 s, with orbs at 0.5 s and the fall at 2.4 s.
            float len = a != null ? a.Length : 3f;
            float t = 0f;
            bool crumbled = false;
            bool fell = false;
            // Prefers an "orbs" event, then "orbs_fall", then 0.5 s.
            float orbsAt = EventAt(a, "orbs", EventAt(a, "orbs_fall", 0.5f));
            float fallAt = EventAt(a, "fall", 2.4f);
            while (t < len && rider)
            {
                t += Time.deltaTime;
                if (!crumbled && t >= orbsAt)
                {
                    crumbled = true;
                    if (Orbs)
                    {
                        Orbs.Crumble();
                    }
                    if (staffR)
                    {
                        SnFx.StaffBreak(StaffR);
                    }
                    if (staffL)
                    {
                        SnFx.StaffBreak(StaffL);
                    }
                    // Staffs are hidden only after the break effects have been handed their
                    // transforms.
                    ShowStaffs(false);
                    if (aura)
                    {
                        aura.Off();
                        aura = null;
                    }
                    HeroSfx.Pick(rider.ChestPos, 1f, "sn_orbs_crumble", "md_orbs_crumble");
                }
                if (!fell && t >= fallAt)
                {
                    fell = true;
                    Emote("dead", 999f);
                    HeroSfx.Pick(rider.transform.position, 0.8f, "nr_body_land");
                }
                yield return null;
            }
            // Covers a clip shorter than the orbs time, or a body lost before it was reached.
            if (!crumbled && Orbs)
            {
                Orbs.Crumble();
            }
            if (aura)
            {
                aura.Off();
                aura = null;
            }
            Emote("dead", 999f);
        }

        /// <summary>
        /// Returns the time of the first event with that name. The fallback is used for a null clip
        /// or a missing event.
        /// </summary>
        private static float EventAt(AnimClip c, string name, float fallback)
        {
            if (c != null)
            {
                foreach (AnimClip.Event e in c.Events)
                {
                    if (e.name == name)
                    {
                        return e.t;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Clears the same visuals as the death scene without animating. A clone is also told to
        /// vanish.
        /// </summary>
        protected override void OnRagdollDeath()
        {
            CarryScale(1f);
            Kunai(false);
            if (Orbs)
            {
                Orbs.Crumble();
            }
            if (aura)
            {
                aura.Off();
                aura = null;
            }
            ShowStaffs(false);
            SnCloneUnit c = GetComponent<SnCloneUnit>();
            if (c)
            {
                c.Vanish();
            }
        }

        /// <summary>
        /// Removes the per-unit stat entries that ApplyStats wrote, then destroys the Kurama game
        /// object.
        /// </summary>
        protected override void OnDestroy()
        {
            Landfall.TABS.Unit u = Unit;
            if (u && !IsClone)
            {
                MoveKit.Boost.Remove(u);
                MoveKit.Armour.Remove(u);
            }
            if (Kurama)
            {
                Destroy(Kurama.gameObject);
            }
            base.OnDestroy();
        }
    }
}
