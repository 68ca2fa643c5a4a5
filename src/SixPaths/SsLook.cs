/*
 * Runs a hero unit's look on top of HeroLook. It picks animation clips by name, each with
 * fallbacks. It shows, hides and reparents sword props when clip events ask for them. Through
 * three phases it raises a larger BigAvatar figure around the body. Phase only moves forward,
 * through EnterSusanoo and then EnterComplete; each step raises a figure stage and rewrites the
 * unit's MoveKit boost and armour entries, and phase two also raises the balance force. Update
 * ties the sword to the battle state, tracks bleeding, holds back the unit's weapons and scales
 * its pace, while LateUpdate removes a replaced figure after its fade. Escapes go through
 * EscapeChance and then Escape, which either swaps position or, from phase two, guards with the
 * figure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using NR;
using NR.Abilities;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>
    /// Sasuke's look and bearers. His own body is unchanged: his frames stay in charge of everything he
    /// does as a ninja, the tomoe grow on a markings layer, and the sword goes to his back the moment he
    /// wakes through it. Susanoo arrives as a second HeroAvatar with its own body and its own AnimationSet
    /// — mounted at the body's shoulders, so its shells fade and re-knit while the man under the flesh
    /// carries on.
    /// </summary>
    public class SsLook : HeroLook
    {
        /// <summary>
        /// The current figure, or null when there is none; RaiseSusanoo sets it and DropSusanoo
        /// clears it.
        /// </summary>
        public BigAvatar Susanoo { get; private set; }
        /// <summary>
        /// Unity's bool conversion also reads a destroyed figure as false, so a figure destroyed
        /// elsewhere lets the body dodge again.
        /// </summary>
        protected override bool CanBodyDodge => !Susanoo;
        public bool SwordDrawn { get; private set; }
        /// <summary>
        /// True only while the pair-lock component exists and reports that it is holding.
        /// </summary>
        public bool Paired => pair && pair.Holding;
        /// <summary>True once the man has come out of the figure to stand beside him.</summary>
        public bool Afoot { get; private set; }

        // ── clips ──
        static string Has(params string[] clips)
        {
            // Returns the first name that has an authored clip. If none has one, the last argument
            // comes back anyway, so the last name is the final fallback: Has("ss_idle", "nr_idle")
            // with neither authored still yields "nr_idle".
            foreach (string c in clips) if (AnimClip.Has(c)) return c;
            return clips[clips.Length - 1];
        }
        /// <summary>
        /// A new array is built on every read. With the sword drawn it holds four strikes;
        /// sheathed, it holds only the draw cut.
        /// </summary>
        string[] Swings => SwordDrawn
            ? new[] { Has("ss_slash_1", "md_staff_swing_r"), Has("ss_slash_2", "md_staff_swing_l"),
                      Has("ss_thrust", "md_staff_thrust"), Has("ss_reverse_cut", "md_staff_swing_r") }
            : new[] { Has("ss_draw_cut", "md_staff_swing_r") };
        /// <summary>
        /// The clip the man plays while seated inside the figure, handed to BigAvatar.Make.
        /// </summary>
        public static string RiderClip => Has("ss_su_idle", "ss_idle", "nr_idle");
        /// <summary>
        /// Clip names that IsPunch accepts. The set also holds names that Swings never returns,
        /// such as ss_slash_3, which GroundClip uses.
        /// </summary>
        static readonly HashSet<string> cuts = new HashSet<string>
        { "ss_slash_1", "ss_slash_2", "ss_slash_3", "ss_thrust", "ss_draw_cut", "ss_reverse_cut",
          "md_staff_swing_r", "md_staff_swing_l", "md_staff_thrust", "md_staff_spin", "md_kick" };
        // One at a time, as Sasuke uses them. For a while there is no body of his own to dress and they
        // only ride on the Susanoo; either way they go to his back whenever he wields it.
        static readonly string[] backProps = { "sheath", "sheathed", "sword_sheathed" };
        /// <summary>
        /// Static, so it is shared by every instance: it records the avatars whose back props have
        /// already been reparented, so MountBack does that work once per avatar.
        /// </summary>
        static readonly HashSet<HeroAvatar> mounted = new HashSet<HeroAvatar>();

        /// <summary>The man's own device in his hand, or the relaxed pose if it has not been authored.</summary>
        string Sw(string clip) => SwordDrawn && AnimClip.Has(clip + "_sword") ? clip + "_sword" : clip;

        /// <summary>
        /// Stage 0 prefers the rib idle and stage 1 the plain idle. Stage 2 and above prefer the cb
        /// idle. Every stage ends at md_idle.
        /// </summary>
        public static string SuIdle(int stage) => stage == 0 ? Has("su_rib_idle", "su_idle", "md_idle")
            : stage < 2 ? Has("su_idle", "md_idle") : Has("su_cb_idle", "su_idle", "md_idle");
        /// <summary>
        /// Stage 0 has no walk clip. Stage 2 gives null when su_cb_walk is missing rather than
        /// falling back to su_walk.
        /// </summary>
        public static string SuWalk(int stage) => stage == 0 ? null
            : stage < 2 ? Has("su_walk", "md_walk")
            : AnimClip.Has("su_cb_walk") ? "su_cb_walk" : null;
        /// <summary>
        /// The guard pose that Guard plays on the figure; only stage 0 tries the rib variant first.
        /// </summary>
        public static string SuGuard(int stage) => stage == 0 ? Has("su_rib_guard", "su_guard", "md_orb_shield")
            : Has("su_guard", "md_orb_shield");

        /// <summary>
        /// Sets started, which EscapeChance needs before it will offer any escape. The first swap
        /// is possible 1 to 2.5 seconds after start. The pair-lock component is found, or added if
        /// it is absent.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            started = true;
            swapReady = Time.time + UnityEngine.Random.Range(1f, 2.5f);
            pair = GetComponent<SsPairLock>(); if (!pair) pair = gameObject.AddComponent<SsPairLock>();
        }

        /// <summary>
        /// The same pack is returned whether or not the alternate look is asked for.
        /// </summary>
        protected override HeroModel.Pack PackFor(bool alt) => SsContent.P1;
        protected override string IdleClip(bool alt) => Has(Sw("ss_idle"), "nr_idle");
        /// <summary>
        /// Above 3.4 plays the run, above 0.6 the walk, and otherwise the idle, so a speed of 2
        /// plays the walk. Each clip uses the sword-in-hand variant when the sword is drawn and
        /// that clip is authored.
        /// </summary>
        protected override string LocoClip(float speed)
            => speed > 3.4f ? Has(Sw("ss_run"), "nr_run")
             : speed > 0.6f ? Has(Sw("ss_walk"), "nr_walk")
             : Has(Sw("ss_idle"), "nr_idle");

        // ── movement (he ninja-runs like everyone else) ──
        public override string RunClip => Has(Sw("ss_run"), "nr_run");
        public override float RunSpeed => 9f;
        public override TravelMode Travel => TravelMode.Swap;
        /// <summary>
        /// Running while the swap rests is allowed only before phase two.
        /// </summary>
        public override bool CanRunWhileSwapRests => Phase < 2;

        /// <summary>
        /// These names are returned without being checked against the authored clips.
        /// </summary>
        public override string SwapArriveClip => SwordDrawn ? "ss_ameno_appear_sword" : "ss_ameno_appear";

        /// <summary>
        /// The start position and the chest position are read before SsSwap.Place moves the avatar,
        /// so the ripple, the sound and the debris all happen at the old spot. The debris flies
        /// horizontally away from the destination: after a 4 m swap to the east, diff points west
        /// and the chunk velocity is (-3, 1.5, 0). With no horizontal offset it only rises.
        /// </summary>
        public override void SwapTo(Vector3 to, Vector3 face)
        {
            HeroAvatar a = Avatar;
            if (!a) return;
            Vector3 from = a.transform.position;
            SsFx.Ripple(a.HeadPos, 0.7f);
            HeroSfx.Pick(from, 0.85f, "ss_swap", "md_limbo_summon");
            SsFx.Swap(a.ChestPos, to + Vector3.up * 1.1f * a.Scale);
            SsSwap.Place(this, to, face);
            Vector3 diff = from - to; diff.y = 0;
            // The debris is tinted with the ground colour sampled at the spot he left, darkened to
            // 85 percent.
            Color ground = GroundColor.Sample(Combat.Ground(from + Vector3.up), Vector3.up, 1f);
            Cracks.Chunk(from + Vector3.up * 0.5f, (diff.sqrMagnitude > 0.0001f ? diff.normalized : Vector3.zero) * 3f + Vector3.up * 1.5f, 0.42f, ground * 0.85f);
        }

        /// <summary>
        /// The third slash replaces the base ground clip only while the sword is drawn and that
        /// clip exists.
        /// </summary>
        public override string GroundClip =>
            SwordDrawn && AnimClip.Has("ss_slash_3") ? "ss_slash_3" : base.GroundClip;

        /// <summary>
        /// Only the "_up" clip is checked, and the prefix is returned for the caller to complete.
        /// </summary>
        public override string JumpPrefix =>
            SwordDrawn && AnimClip.Has("ss_jumpsw_up") ? "ss_jumpsw_" : AnimClip.Has("ss_jump_up") ? "ss_jump_" : "nr_jump_";

        protected override string[] StrikeClips => Swings;
        protected override bool IsPunch(string clip) => cuts.Contains(clip);
        bool Fighting => NRAbility.InBattle;

        /// <summary>
        /// Without his own model the shared face set is used. With it, the "dead" face never takes
        /// the fighting variant, and the rested flag and health fraction choose among the others.
        /// </summary>
        protected override HeroFace FaceOf(string name)
        {
            if (!SsContent.OwnModel) return NrFace.Get(name, false);
            return SsFace.Get(name, Fighting && name != "dead", rested, Health);
        }
        /// <summary>
        /// A health fraction from 0 to 1. It reads as full when there is no unit data or maxHealth
        /// is zero.
        /// </summary>
        float Health => UData && UData.maxHealth > 0 ? UData.health / UData.maxHealth : 1f;
        protected override int DefaultMark(bool alt) => SsContent.OwnModel ? SsFace.Marks(Health) : 1;
        /// <summary>
        /// The fallback allows eye cells 0 to 5 except 4, and 12 to 15.
        /// </summary>
        protected override bool CanBlink(int eye)
            => SsContent.OwnModel ? SsFace.Blinks(eye) : eye <= 5 && eye != 4 || eye >= 12 && eye <= 15;
        protected override void BlinkCells(int eye, out int half, out int shut)
        {
            if (SsContent.OwnModel) { SsFace.Blink(eye, out half, out shut); return; }
            // The fallback uses fixed cells for the half-closed and shut frames.
            half = 10; shut = 9;
        }
        /// <summary>
        /// Returning null asks for no hit clip for either weight of hit.
        /// </summary>
        protected override string HitClip(bool heavy) => null;
        protected override Color GhostColor => new Color(0.55f, 0.32f, 0.95f, 0.45f);
        /// <summary>
        /// Also finds the ability on inactive children, so a disabled ability still counts.
        /// </summary>
        public override bool CanTransform => GetComponentInChildren<SsSusanooAbility>(true);
        public override bool HasDeathScene => !NoDeathScene && (AnimClip.Has("ss_death") || AnimClip.Has("mg_death"));
        public string DeathClip => Has(Sw("ss_death"), "mg_death");
        /// <summary>
        /// Falls back to "-" when no appear clip exists.
        /// </summary>
        public string AppearClip => Has(Sw("ss_ameno_appear"), "-");

        /// <summary>
        /// Moves that are not listed, including an empty name, fall through to the right-hand
        /// dodge.
        /// </summary>
        protected override string EvadeClip(string move)
            => move == "duck" || move == "lean_back" || move == "hop" ? Has(Sw("ss_dodge_back"), "nr_dodge_back")
             : move == "slip_l" || move == "roll_l" || move == "twist_l" || move == "l" ? Has(Sw("ss_dodge_l"), "nr_dodge_l")
             : Has(Sw("ss_dodge_r"), "nr_dodge_r");
        /// <summary>
        /// Kind 1 dodges right, kind 0 dodges left, and every other kind dodges back.
        /// </summary>
        protected override string DodgeClip(int kind)
            => kind == 1 ? Has(Sw("ss_dodge_r"), "nr_dodge_r")
             : kind == 0 ? Has(Sw("ss_dodge_l"), "nr_dodge_l")
             : Has(Sw("ss_dodge_back"), "nr_dodge_back");
        protected override void OnDodge(int kind) => HeroSfx.Pick(Avatar ? Avatar.ChestPos : transform.position, 0.5f, "nr_whoosh_s");

        /// <summary>
        /// Several spellings count as "on". SwordDrawn is only set when a prop is shown: showing
        /// the sword or its reversed form sets it, and showing a sheathed form clears it. Hiding
        /// leaves it unchanged. A "drop" event drops the sword only while it is drawn, and "bleed"
        /// events keep the blood showing for six seconds.
        /// </summary>
        protected override void OnClipEvent(AnimClip c, AnimClip.Event e)
        {
            if (!Avatar) return;
            bool on = e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true" || e.state == "True";
            if (e.name == "prop" && !string.IsNullOrEmpty(e.prop))
            {
                // The sheath props are mounted on the back first, so they appear there rather than
                // where the model placed them.
                if (e.prop == "sword") { Avatar.ShowProp("sword", on); if (on) SwordDrawn = true; }
                else if (e.prop == "sword_rev") { ShowRev(Avatar, on); if (on) SwordDrawn = true; }
                else if (e.prop == "sword_sheathed" || e.prop == "sheathed") { MountBack(Avatar); Avatar.ShowProp(e.prop, on); if (on) SwordDrawn = false; }
                else if (e.prop == "sheath") { MountBack(Avatar); Avatar.ShowProp("sheath", on); }
                else Avatar.ShowProp(e.prop, on);
            }
            else if (e.name == "drop" && SwordDrawn) SsDroppedSword.Drop(Avatar);
            else if (e.name == "face") { string f = SsClipFaces.At(c, e.t); if (f != null) Emote(f, SsClipFaces.Until(c, e.t)); }
            else if (e.name == "bleed" || e.name == "bleed_l") BleedUntil = Time.time + 6;
        }

        /// <summary>
        /// Prefers a dedicated reversed prop. Failing that, the ordinary sword is turned 180
        /// degrees about its x axis. Dress later puts that rotation back to identity.
        /// </summary>
        static void ShowRev(HeroAvatar a, bool on)
        {
            if (!a) return;
            if (a.PropTransform("sword_rev")) { a.ShowProp("sword_rev", on); return; }
            Transform s = a.PropTransform("sword");
            if (!s) return;
            s.localRotation = on ? Quaternion.Euler(180f, 0, 0) : Quaternion.identity;
            a.ShowProp("sword", on);
        }

        /// <summary>
        /// A time in seconds, set six seconds ahead by bleed events; while it lies ahead, Update
        /// drives the blood overlay.
        /// </summary>
        public float BleedUntil;

        /// <summary>
        /// Sets the flag first and then dresses the man. Dress reads its argument, not the flag.
        /// </summary>
        public void ShowSword(bool drawn)
        {
            SwordDrawn = drawn;
            Dress(Avatar, drawn);
            if (Susanoo && Susanoo.Rider) Dress(Susanoo.Rider, false); // the rider inside the figure keeps it sheathed
        }

        /// <summary>Sasuke's own weapons follow him: drawn into the hand, or sheathed to the back.</summary>
        public static void Dress(HeroAvatar a, bool drawn)
        {
            // MountBack runs before any prop is shown, so the back props are already reparented
            // when they become visible.
            if (!a) return;
            MountBack(a);
            a.ShowProp("sword", drawn);
            Transform s = a.PropTransform("sword");
            if (s) s.localRotation = Quaternion.identity;
            a.ShowProp("sword_rev", false);
            // One hand only: the right hand grips the sword while it is drawn.
            a.SetHand("R", drawn ? "sword" : "relaxed");
            // "Rigged" means the model has a sheathed-sword prop. When it does, a drawn sword
            // leaves the empty sheath on the back and a sheathed sword shows only the sheathed
            // prop. When it does not, the plain sheath is always shown.
            bool rigged = a.PropTransform("sheathed") || a.PropTransform("sword_sheathed");
            a.ShowProp("sheathed", !drawn); a.ShowProp("sword_sheathed", !drawn);
            a.ShowProp("sheath", drawn || !rigged); // never a sword and its scabbard at once
        }

        /// <summary>The sword goes to his back at his own shoulder.</summary>
        static void MountBack(HeroAvatar a)
        {
            // Runs only on an avatar's first dress. Before it is recorded, destroyed avatars are
            // pruned from the shared set, because Unity's null check is true for them.
            if (!a || mounted.Contains(a)) return;
            mounted.RemoveWhere(delegate(HeroAvatar x) { return !x; });
            mounted.Add(a);

            // If the configured back bone is not among the bone names, bone 1 is used instead.
            int back = Array.IndexOf(AnimClip.BoneNames, SsContent.BackBone);
            Transform t = back >= 0 ? a.B[back] : a.B[1];
            foreach (string n in backProps)
            {
                Transform p = a.PropTransform(n);
                if (p && t) { p.SetParent(t, false); p.localPosition = SsContent.BackPos; p.localRotation = SsContent.BackRot; }
            }
        }

        /// <summary>
        /// After a look change, the avatar is dressed again to match the current sword state.
        /// </summary>
        protected override void OnBecame(bool alt)
        {
            if (!Avatar) return;
            Dress(Avatar, SwordDrawn);
        }

        // ── susanoo ──
        public int Phase { get; private set; } = 1;
        /// <summary>
        /// -1 means no figure; otherwise it holds the stage last raised.
        /// </summary>
        public int SusanooStage { get; private set; } = -1;
        /// <summary>
        /// Both stay -1 until their phase begins, and then they hold its start time.
        /// </summary>
        public float SusanooSince { get; private set; } = -1f;
        public float CompleteSince { get; private set; } = -1f;

        /// <summary>
        /// Returns the current figure unchanged when there is no pack or no avatar, and the old one
        /// when Make fails. The stage is clamped to 0 to 2 for the seat, scale and mounts, but the
        /// pack and clips receive it as given. The new figure is fully built and assigned before
        /// the old one starts fading. The old fade lasts at least 0.3 seconds, using fadeOld if it
        /// is given and grow otherwise, so grow 0 with no fadeOld gives 0.3 seconds.
        /// </summary>
        public BigAvatar RaiseSusanoo(int stage, float grow, float fadeOld = -1)
        {
            HeroModel.Pack pack = SsContent.SusanooPack(stage);
            if (pack == null || !Avatar) return Susanoo;

            BigAvatar old = Susanoo;
            BigAvatar su = BigAvatar.Make(this, pack, SuIdle(stage), SuWalk(stage),
                SsContent.Seat[Mathf.Clamp(stage, 0, 2)], RiderClip, 1);
            if (!su) return old;
            su.Body.Scale = SsContent.StageScale[Mathf.Clamp(stage, 0, 2)];
            // The same rates that Update restores once none of his own abilities is running.
            su.TurnSpeed = stage >= 2 ? 110f : 160f;

            SsSusanooSkin.Apply(su.Body, stage);
            MountProps(su.Body, stage);
            su.OnEvent += OnSusanooEvent;
            // When the man already stands beside it, the new figure keeps him visible.
            if (Afoot) su.HideOwner(false);
            if (grow > 0) su.GrowIn(grow);
            // The man seated inside the figure always has his sword sheathed.
            Dress(su.Rider, false);

            Susanoo = su;
            SusanooStage = stage;
            // Calling Sturdy again has no further effect, because balanceBase already holds the
            // remembered value.
            if (Phase >= 2) Sturdy(true);
            if (old)
            {
                float fade = Mathf.Max(0.3f, fadeOld >= 0 ? fadeOld : grow);
                if (old.Body) SsFx.SusanooFade(old.Body, fade);
                Leave(old, fade);
            }
            return su;
        }

        /// <summary>The figure's weapons are mounted on its own bones.</summary>
        internal static void MountProps(HeroAvatar a, int stage)
        {
            // Each prop is reparented with worldPositionStays false, given its configured offset
            // and reset to identity rotation. Props or bones the body lacks are skipped.
            foreach (KeyValuePair<string, SsContent.Mount> m in SsContent.SuMounts[Mathf.Clamp(stage, 0, 2)])
            {
                Transform p = a.PropTransform(m.Key), b = a.B[m.Value.Bone];
                if (p && b) { p.SetParent(b, false); p.localPosition = m.Value.Offset; p.localRotation = Quaternion.identity; }
            }
        }

        /// <summary>
        /// Shows or hides one of the figure's blades. While a blade is held its hand goes with it, and
        /// lets go at its time.
        /// </summary>
        public static void HoldProp(HeroAvatar a, string prop, bool on)
        {
            // Searches every stage's mount table in order and uses the first entry named prop.
            // Props with no entry, or with no hand pose, are only shown or hidden.
            if (!a) return;
            a.ShowProp(prop, on);
            SsContent.Mount m = null;
            foreach (Dictionary<string, SsContent.Mount> t in SsContent.SuMounts)
                if (t.TryGetValue(prop, out m)) break;
            if (m == null || string.IsNullOrEmpty(m.Hand)) return;
            // A mount on bone index 6 counts as the left side; every other bone counts as the
            // right.
            string side = m.Bone == 6 ? "L" : "R";
            if (on) a.SetHand(side, m.Hand);
            else
            {
                // A blade still in his grip puts his hand back around it.
                Transform s = a.PropTransform("sword");
                // On release, the right hand goes back to "grip" while the sword prop is active
                // and to "relaxed" otherwise.
                a.SetHand(side, side == "R" && s && s.gameObject.activeSelf ? "grip" : "relaxed");
            }
        }

        /// <summary>
        /// The figure, its stage and the sturdiness are cleared before the null check, so calling
        /// this with no figure still resets that state.
        /// </summary>
        public void DropSusanoo(float seconds)
        {
            BigAvatar su = Susanoo;
            int stage = SusanooStage;
            Susanoo = null;
            SusanooStage = -1;
            Sturdy(false);
            if (!su) return;
            // The shells thin and the man in the middle goes out as an afterimage.
            if (!SuRemains.Leave(su, stage, seconds) && su.Body) SsFx.SusanooFade(su.Body, seconds);
            su.Fade(SuRemains.Last ? 0.2f : seconds);
        }

        /// <summary>
        /// At most one replaced figure waits to be removed; LateUpdate destroys it once leaveAt has
        /// passed.
        /// </summary>
        BigAvatar leaving; float leaveAt;
        void Leave(BigAvatar old, float after)
        {
            // If a different figure is already waiting, it is destroyed at once, so waiting
            // figures never pile up.
            if (leaving && leaving != old) DestroyImmediate(leaving.gameObject);
            leaving = old;
            leaveAt = Time.time + after;
        }

        // ── events inside the figure's clips ──
        float lastStep;

        /// <summary>
        /// Handles events from the figure's own clips. It ignores them while there is no figure or
        /// body.
        /// </summary>
        void OnSusanooEvent(AnimClip c, AnimClip.Event e)
        {
            BigAvatar su = Susanoo;
            if (!su || !su.Body) return;

            if (e.name == "foot" || e.name == "stomp" || e.name == "land")
            {
                // A step is ignored while the figure is acting, or within 0.3 seconds of the last
                // step.
                if (su.Acting || Time.time - lastStep <= 0.3f) { }
                else
                {
                    lastStep = Time.time;
                    // Stages below 2 put small dust at the figure's root, with no shake or sound.
                    if (SusanooStage < 2)
                    {
                        Vector3 f = Combat.Ground(su.transform.position + Vector3.up);
                        FxLib.Spawn("stomp_dust", f + Vector3.up * 0.05f,
                            Quaternion.LookRotation(su.Forward, Vector3.up), 0.3f * su.Scale);
                    }
                    else
                    {
                        // At stage 2 the dust comes from a foot bone: index 12 for "L" and 15
                        // otherwise, or the figure's root when that bone is missing.
                        Transform f = su.Body.B[e.side == "L" ? 12 : 15];
                        Vector3 at = f ? f.position : su.transform.position;
                        Vector3 g = Combat.Ground(at + Vector3.up);
                        // A foot more than 0.6 times the scale above the ground makes no dust. At
                        // scale 2, a foot 1.5 m up exceeds 1.2 and is skipped.
                        if (at.y - g.y > 0.6f * su.Scale) { }
                        else
                        {
                            FxLib.Spawn("stomp_dust", g + Vector3.up * 0.05f,
                                Quaternion.LookRotation(su.Forward, Vector3.up), 0.5f * su.Scale);
                            ScreenFx.Shake(g, 0.6f * su.Scale);
                            if (HeroSfx.Has("ss_su_step")) HeroSfx.Exact(g, 0.8f, "ss_su_step");
                            else HeroSfx.Pick(g, 0.55f, "nr_body_land");
                        }
                    }
                }
            }
            else if (e.name == "prop" && !string.IsNullOrEmpty(e.prop))
                HoldProp(su.Body, e.prop, e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true");
            else if (e.name == "hand" && e.pose != null)
            {
                // "both" sets both hands.
                if (e.side == "L" || e.side == "both") su.Body.SetHand("L", e.pose);
                if (e.side == "R" || e.side == "both") su.Body.SetHand("R", e.pose);
            }
        }

        /// <summary>Puts the man beside the figure, on its own feet, for milestone three.</summary>
        public void StandAfoot(bool on)
        {
            // Stores the choice even without a figure, so a figure raised later also leaves him
            // visible.
            Afoot = on;
            if (Susanoo) Susanoo.HideOwner(!on);
        }

        /// <summary>Milestone two: the whole body is clothed in flame. He keeps acting as himself under it.</summary>
        public void EnterSusanoo()
        {
            // Can happen only once. It switches to the alternate look and raises stage 1 unless a
            // figure of stage 1 or higher already stands.
            if (Phase >= 2) return;
            Phase = 2;
            SusanooSince = Time.time;
            if (!AltLook) Become(true);
            if (!Susanoo || SusanooStage < 1) RaiseSusanoo(1, 0f);
            Sturdy(true);
            ApplyStats();
        }

        float baseSpeed = -1f;               // his own pace before milestone two, so it leaves him unchanged
        /// <summary>
        /// -1 means the balance force is not currently multiplied.
        /// </summary>
        float balanceBase = -1f;

        /// <summary>Milestone two rides the whole body — he should not be swept off his feet so easily.</summary>
        void Sturdy(bool on)
        {
            // The Balance component is looked up lazily. Phase two multiplies its force by 2.5, so
            // 1.0 becomes 2.5, and turning it off restores the value it remembered.
            if (!balance) balance = Unit ? Unit.GetComponentInChildren<Balance>() : null;
            if (!balance) return;
            if (on && balanceBase < 0f) { balanceBase = balance.forceMultiplier; balance.forceMultiplier = balanceBase * 2.5f; }
            else if (!on && balanceBase >= 0f) { balance.forceMultiplier = balanceBase; balanceBase = -1f; }
        }
        Balance balance;

        /// <summary>Milestone three.</summary>
        public void EnterComplete()
        {
            // Passes through phase two first, so its look, figure and sturdiness are applied
            // before phase three.
            if (Phase < 2) EnterSusanoo();
            if (Phase >= 3) return;
            Phase = 3;
            CompleteSince = Time.time;
            if (!Susanoo || SusanooStage < 2) RaiseSusanoo(2, 0f);
            ApplyStats();
        }

        public void ApplyStats()
        {
            Unit u = Unit;
            if (!u) return;
            // The boost's y component is 1.3 in phase three, 1.15 in phase two and 1 otherwise.
            // Armour is 0.4 in phase three and 0.5 in phase two, and the entry is removed below
            // phase two.
            MoveKit.Boost[u] = new Vector2(float.MaxValue, Phase >= 3 ? 1.3f : Phase == 2 ? 1.15f : 1f);
            if (Phase >= 2) MoveKit.Armour[u] = Phase >= 3 ? 0.4f : 0.5f;
            else MoveKit.Armour.Remove(u);
        }

        MovementHandler mh;
        /// <summary>
        /// The first call where the movement multiplier is above 0.05 only records the baseline.
        /// Later calls set the multiplier to 0.8 of it in phase two and 0.7 in phase three: a
        /// baseline of 1.0 becomes 0.7. The call is skipped while he is controlled, paralyzed or
        /// nearly stopped, and the 0.01 tolerance avoids rewriting the same value each frame.
        /// </summary>
        void Pace()
        {
            if (!mh) mh = Unit ? Unit.GetComponentInChildren<MovementHandler>() : null;
            if (!mh) return;
            // Remembered only while he is a man, so coming back out of the figure does not leave him slow.
            if (baseSpeed < 0)
            {
                if (mh.multiplier > 0.05f) baseSpeed = mh.multiplier;
                return;
            }
            if (Phase < 2 || Control || mh.multiplier <= 0.05f) return;
            if (GetComponent<NRParalyzed>()) return;
            float set = baseSpeed * (Phase >= 3 ? 0.7f : Phase == 2 ? 0.8f : 1f);
            if (Mathf.Abs(mh.multiplier - set) > 0.01f) mh.multiplier = set;
        }

        /// <summary>
        /// "rested" feeds the face choice after a battle, and "bleeding" records that the blood
        /// override must be cleared.
        /// </summary>
        bool drewForBattle, rested, bleeding;
        float quietAt;

        protected override void Update()
        {
            base.Update();
            DataHandler d = UData;
            // His own body is going and the man went with it, so the two do not come apart.
            if (Susanoo && d && d.Dead && !Dying) DropSusanoo(0.8f);
            if (!Avatar || !d || d.Dead || Dying) return;

            bool fighting = NRAbility.InBattle;

            // Drawing the sword is Sasuke's own beat, not something he does on his toes.
            if (fighting && !drewForBattle && !Control && !IsDown && Phase == 1)
            {
                // The flag is set even if the draw clip is missing; the sword is then shown at
                // once. When the clip exists, the sword appears through the callback handed to
                // Act.
                drewForBattle = true;
                if (!SwordDrawn && AnimClip.Has("ss_draw"))
                {
                    Act("ss_draw", 1.2f, delegate { ShowSword(true); }, 0.08f);
                    HeroSfx.Pick(Avatar.ChestPos, 0.8f, "ss_sword_draw");
                }
                else ShowSword(true);
            }
            else if (!fighting && drewForBattle)
            {
                // Leaving battle sheathes the sword and marks him rested until the next fight.
                drewForBattle = false;
                rested = true;
                ShowSword(false);
            }
            if (fighting) rested = false;

            // While he bleeds, the blood on his face follows how hurt he is.
            if (SsContent.OwnModel && Time.time < BleedUntil)
            {
                float hp = Health;
                // Below 0.3 health gives level 3, below 0.55 gives 2 and below 0.8 gives 1. The
                // result is never under 1, so 0.9 health still shows level 1.
                BloodOverride = Mathf.Max(hp < 0.3f ? 3 : hp < 0.55f ? 2 : hp < 0.8f ? 1 : 0, 1);
                bleeding = true;
            }
            else if (bleeding) { bleeding = false; BloodOverride = -1; }

            // Turn rates are restored only while none of his own moves is running.
            if (Susanoo && !(NRAbility.Running(Unit) is SasukeAbility))
                Susanoo.TurnSpeed = SusanooStage >= 2 ? 110f : 160f;

            // No weapon of his swings at the enemies while he is in the figure.
            if (Phase >= 2 && fighting && Time.time >= quietAt)
            {
                // Every 0.2 seconds his attacks are stopped for 0.6 seconds. The windows overlap,
                // so the weapon stays quiet, and any exception from the handler is swallowed.
                quietAt = Time.time + 0.2f;
                try { if (d.weaponHandler) d.weaponHandler.StopAttacksFor(0.6f); } catch { }
            }
            // Each frame keeps the no-fall timer at 0.3 seconds or more while the figure stands.
            if (Susanoo && Phase >= 2) d.cantFallForSeconds = Mathf.Max(d.cantFallForSeconds, 0.3f);
            if (fighting) Pace();
        }

        /// <summary>
        /// Hides the man once the figure's local x scale passes 0.35 of its Scale: at Scale 2, that
        /// is above 0.7.
        /// </summary>
        protected override void LateUpdate()
        {
            base.LateUpdate();
            if (leaving && Time.time >= leaveAt) { DestroyImmediate(leaving.gameObject); leaving = null; }
            // The man is hidden once the figure has grown around him.
            if (Susanoo && Susanoo.Body && Avatar && !Dying && !Afoot
                && Susanoo.Body.transform.localScale.x > 0.35f * Susanoo.Scale) Avatar.Show(false);
        }

        /// <summary>
        /// Destroys both figures and removes his MoveKit entries, so no boost or armour outlives
        /// him.
        /// </summary>
        protected override void OnDestroy()
        {
            if (leaving) Destroy(leaving.gameObject);
            if (Susanoo) Destroy(Susanoo.gameObject);
            if (Unit) { MoveKit.Armour.Remove(Unit); MoveKit.Boost.Remove(Unit); }
            base.OnDestroy();
        }

        // ── standing with an ally he set free ──
        SsPairLock pair;
        /// <summary>
        /// Both return or do nothing when the pair-lock component is missing.
        /// </summary>
        public bool Pair(object by, float seconds, bool cinematic = true)
            => pair && pair.Take(by, seconds, cinematic);
        public void Unpair(object by) { if (pair) pair.Give(by); }
        internal void BreakPair() { if (pair) pair.Drop(); }

        // ── escape: the swap when on his own, the Susanoo guard once he has milestone two ──
        float swapReady, guardReady, lastThreat;
        bool started;

        /// <summary>
        /// Records the damage for Escape's swap. In phase two with a figure: 0.6 for a big hit or
        /// more than 4 percent of max health, otherwise 0.5 for projectiles and 0.3 for anything
        /// else. Before phase two: 0.55 above 6 percent, otherwise 0.35 or 0.15. With 500 max
        /// health, a 25 damage hit is 5 percent, giving 0.6 in phase two but only 0.35 or 0.15
        /// before it.
        /// </summary>
        public override float EscapeChance(HitInfo.Kind kind, bool big, float damage)
        {
            if (!started || Paired || Dying) return 0f;
            lastThreat = damage;
            float dealt = UData && UData.maxHealth > 0 ? damage / UData.maxHealth : 0f;
            if (Phase >= 2)
            {
                if (!Susanoo || Time.time < guardReady) return 0f;
                if (big || dealt > 0.04f) return 0.6f;
                return kind == HitInfo.Kind.Projectile ? 0.5f : 0.3f;
            }
            if (Time.time < swapReady) return 0f;
            if (big || dealt > 0.06f) return 0.55f;
            return kind == HitInfo.Kind.Projectile ? 0.35f : 0.15f;
        }

        /// <summary>
        /// After a successful swap, the next one waits 5 to 8 seconds divided by the dodge chance,
        /// which is floored at 0.5. A roll of 6 with a dodge chance of 2 waits 3 seconds; with 0.2
        /// it waits 12.
        /// </summary>
        public override bool Escape(Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big)
        {
            if (Phase >= 2) return Guard(point, dir);
            if (!SsSwap.Escape(this, attacker, dir, lastThreat)) return false;
            swapReady = Time.time + UnityEngine.Random.Range(5f, 8f) / Mathf.Max(0.5f, NRPlugin.DodgeChance);
            return true;
        }

        /// <summary>Susanoo raises its arm and the blow lands on it.</summary>
        bool Guard(Vector3 point, Vector3 dir)
        {
            // The flash sits in front of his chest, opposite the incoming direction, offset by
            // 0.45 times the figure's scale and raised by 0.3 times that scale. A vertical or zero
            // direction uses the figure's forward instead. The guard clip only starts if the
            // figure is not already acting. He is immune for 0.3 seconds, and the next guard waits
            // 1.2 to 2.2 seconds scaled the same way as the swap.
            BigAvatar su = Susanoo;
            if (!su || !su.Body || !Avatar) return false;

            Vector3 chest = Avatar.ChestPos;
            Vector3 outward = -dir; outward.y = 0;
            if (outward.sqrMagnitude < 0.0001f) outward = su.Forward;
            outward.Normalize();
            Vector3 at = chest + outward * 0.9f * su.Scale * 0.5f + Vector3.up * 0.3f * su.Scale;

            if (!su.Acting) su.Act(SuGuard(SusanooStage), 1.3f, null, 0.06f);
            SsJutsu.GuardFlash(at, outward, 0.5f * su.Scale);
            HeroSfx.Pick(at, 0.9f, "ss_su_guard", "md_orb_shield");
            HeroDodge.MakeImmune(Unit, 0.3f);
            guardReady = Time.time + UnityEngine.Random.Range(1.2f, 2.2f) / Mathf.Max(0.5f, NRPlugin.DodgeChance);
            return true;
        }

        /// <summary>The blow that would have felled him is handed to the next stage's ability instead.</summary>
        public override bool LastStand(float damage)
        {
            // Acts only when this damage would take health to zero or below. Phase three has no
            // ability to hand it to, so it returns false.
            if (!UData || UData.Dead || UData.health - damage > 0) return false;
            if (Phase == 1)
            {
                SsSusanooAbility ability = GetComponentInChildren<SsSusanooAbility>(true);
                return ability && ability.LastStand();
            }
            if (Phase == 2)
            {
                SsCompleteAbility ability = GetComponentInChildren<SsCompleteAbility>(true);
                return ability && ability.LastStand();
            }
            return false;
        }

        /// <summary>
        /// While paired only the pair lock may run, and from phase two leaps are refused.
        /// </summary>
        public override bool AllowsMove(NRAbility a)
        {
            if (Paired && !(a is SsPairLock)) return false;
            if (Phase >= 2 && a is LeapAbility) return false;
            return true;
        }

        /// <summary>
        /// Returns false without a death clip, so the caller handles death in its own way.
        /// </summary>
        protected override bool CinematicDeath()
        {
            if (!HasDeathScene) return false;
            StartCoroutine(Scene(DeathScene()));
            return true;
        }

        /// <summary>
        /// Takes control, cuts short any running hero ability and drops the figure. It shows the
        /// man again, since LateUpdate may have hidden him. The kneel and fall moments come from
        /// clip events, falling back to 1.0 and 2.4 seconds; without a clip the scene lasts 3
        /// seconds. The loop stops early if the avatar is destroyed, and the final "dead" emote
        /// runs either way.
        /// </summary>
        IEnumerator DeathScene()
        {
            HeroAvatar a = Avatar;
            if (!a) yield break;
            Control = true;

            AnimClip clip = AnimClip.Get(DeathClip);
            if (NRAbility.Running(Unit) is HeroAbility ab) ab.CutShort();
            if (Susanoo) DropSusanoo(1.2f);
            BloodOverride = -1;
            bleeding = false;

            a.Show(true);
            a.Player.Play(clip, 0.12f, 1f, true);
            Emote("pain", 1.2f);

            float length = clip != null ? clip.Length : 3f, t = 0;
            bool knelt = false, fell = false;
            float kneelAt = EventAt(clip, "kneel", 1.0f), fallAt = EventAt(clip, "fall", 2.4f);
            while (t < length && a)
            {
                t += Time.deltaTime;
                if (!knelt && t >= kneelAt) { knelt = true; Emote("wince", 1.5f); HeroSfx.Pick(a.transform.position, 0.6f, "nr_body_land"); }
                if (!fell && t >= fallAt) { fell = true; Emote("dead", 999f); HeroSfx.Pick(a.transform.position, 0.8f, "nr_body_land"); }
                yield return null;
            }
            Emote("dead", 999f);
        }

        /// <summary>
        /// Returns the time of the first event with that name, or the fallback when the clip is
        /// null or has no such event.
        /// </summary>
        static float EventAt(AnimClip c, string name, float fallback)
        {
            if (c != null) foreach (AnimClip.Event e in c.Events) if (e.name == name) return e.t;
            return fallback;
        }
        /// <summary>
        /// A ragdoll death drops the figure faster than the scripted scene does.
        /// </summary>
        protected override void OnRagdollDeath()
        {
            if (Susanoo) DropSusanoo(0.8f);
        }

        public SsLook() { }

    }
}
