/*
 * Registers a set of hero units built on one imported model pack and defines the component that
 * drives that hero's look and fighting behaviour. MadaraContent.Build loads the pack and its two
 * atlases, registers the move specs, builds one unit base and four weapons, then makes four unit
 * blueprints that differ in their ability id lists, numbers and descriptions; without the pack it
 * registers nothing and returns an empty list. MdFace turns emotion names into face cells for the
 * look component. MadaraLook reads the static pack and atlases that Build sets, tracks a phase
 * from 1 to 3 that raises boost, armour and regeneration, spends Truth-Seeking Balls to block some
 * hits, hands lethal damage to the phase abilities and plays a scripted death. A unit carrying a
 * LimboShadowUnit component is treated as a shadow and skips most of this.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using NR.Hero;
using NR.Anim;
using NR.Fx;
using NR.Abilities;
using NR.Selbezo;

namespace NR.Madara
{
    // ---------- content ----------
    public static class MadaraContent
    {
        /// <summary>
        /// Stays null when the model files are missing; PackFor in MadaraLook returns it, so Build
        /// has to run before any unit on this base is spawned.
        /// </summary>
        public static HeroModel.Pack P1;
        /// <summary>
        /// GodAtlas swapping compares each material's texture with Atlas, so both have to be loaded
        /// for the alternate look to change anything.
        /// </summary>
        public static Texture Atlas, GodAtlas;
        public static GameObject MadaraBase;
        public static UnitBlueprint Madara, MadaraP1, MadaraRS, Shadow;

        /// <summary>
        /// Hand pose names given to the pack loader, listed in left/right pairs.
        /// </summary>
        static readonly string[] Hands = { "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist",
            "hand_L_open", "hand_R_open", "hand_L_point", "hand_R_point", "hand_L_spread", "hand_R_spread",
            "hand_L_staff", "hand_R_staff", "hand_L_sign", "hand_R_sign" };

        /// <summary>
        /// The humanoid is the source for the unit base, the template supplies the weapons and unit
        /// settings, and moveTemplate is handed to move creation.
        /// </summary>
        public static List<UnitBlueprint> Build(GameObject humanoid, UnitBlueprint template, GameObject moveTemplate)
        {
            var units = new List<UnitBlueprint>();
            // Only the body and head meshes decide whether the model exists; robe_skirt and both
            // atlases are optional and checked one by one.
            bool hasP1 = JAssets.Has("model/madara/body.gjm") && JAssets.Has("model/madara/head.gjm");

            if (hasP1)
            {
                // Extras is null unless the robe_skirt mesh is present.
                P1 = HeroModel.LoadPack(new HeroModel.PackSpec
                {
                    Key = "madara",
                    Dir = "model/madara",
                    Atlas = "madara_atlas.png",
                    FacePrefix = "face_md_", MarkTex = "face_md_marks.png",
                    PropDir = "model/madara_props",
                    Hands = Hands,
                    PropNames = new[] { "staff" },
                    Extras = JAssets.Has("model/madara/robe_skirt.gjm") ? new[] { "robe_skirt" } : null,
                    Scale = 1.08f, Sway = true
                });
                // Each atlas loads only if its file exists; a missing god atlas leaves GodAtlas
                // null and the alternate look then keeps the normal materials.
                if (JAssets.Has("model/madara/madara_atlas.png"))
                    Atlas = JAssets.Tex("model/madara/madara_atlas.png", true, TextureWrapMode.Clamp);
                if (JAssets.Has("model/madara/madara_atlas_god.png"))
                    GodAtlas = JAssets.Tex("model/madara/madara_atlas_god.png", true, TextureWrapMode.Repeat);
            }
            // Tests P1 rather than hasP1, so a null result from LoadPack also stops the build
            // here.
            if (P1 == null)
            {
                NRPlugin.Log.LogWarning("Madara's model files not found (assets/model/madara): he is left out.");
                return units;
            }

            // The move ids in Specs are the ids that the ability arrays below refer to, so they
            // are registered before any unit is made.
            SelbezoContent.AddMoves(Specs, moveTemplate, "md", SelbezoContent.Icon("icons/unit_madara.png", "icons/unit_selbezo.png"));

            // MadaraLook is given as the look type, so every unit on this base, the shadow
            // included, runs that component.
            MadaraBase = HeroModel.BuildBaseFrom(humanoid, 345, "Madara Uchiha", () => P1, false, typeof(MadaraLook), "madara");
            DB.AddUnitBase(MadaraBase, DB.Id(345));

            string wepIcon = SelbezoContent.Icon("icons/weapon_staff_madara.png", "icons/weapon_fist_selbezo.png");
            // The first pair of weapons, built with true, arms the three full units; the weaker
            // pair built with false arms the Limbo Shadow.
            GameObject staffL = SelbezoContent.MakeFist(template.RightWeapon, "Madara's Shakujo", DB.Id(340), wepIcon, 320, 2.6f, true);
            GameObject fistL = SelbezoContent.MakeFist(template.LeftWeapon, "Madara's Fist", DB.Id(341), wepIcon, 200, 2.0f, true);
            GameObject staffR = SelbezoContent.MakeFist(template.RightWeapon, "Limbo Shadow Staff", DB.Id(342), wepIcon, 160, 2.6f, false);
            GameObject fistR = SelbezoContent.MakeFist(template.LeftWeapon, "Limbo Shadow Fist", DB.Id(343), wepIcon, 100, 2.0f, false);
            // Only the two full-strength weapon names get translations.
            Loc.Add("Madara's Shakujo", "斑的锡杖", "マダラの錫杖");
            Loc.Add("Madara's Fist", "斑之拳", "マダラの拳");

            // Shared by all three full units; each adds its own phase moves around this list.
            int[] always = { 376, 360, 361, 362, 363, 364, 327 }; // entrance, staff, balls, limbo, rods, flight, punch
            int[] fp2Skills = { 371, 372, 374 };                  // phase 2 skills

            // Ability list: always, then 370 and 373, then the phase 2 skills, giving 12 ids.
            Madara = SelbezoContent.MakeUnit(template, "JJK_MadaraUchiha", "Madara Uchiha", 350,
                SelbezoContent.Icon("icons/unit_madara.png", "icons/unit_selbezo.png"), MadaraBase, staffL, fistL,
                always.Concat(new[] { 370, 373 }).Concat(fp2Skills).ToArray(),
                8000f, 32000, 1.08f, 1.6f, 1.8f,
                "Madara Uchiha with the Ten-Tails sealed in him: nine Truth-Seeking Balls behind him, the staff of the Six Paths and the Limbo's invisible shadows. Hurt, he takes the God Tree into himself and cannot die; at the end his third eye opens and the moon turns red.",
                2.2f);
            units.Add(Madara);

            // Has no 370 or 373; if no MgGodTreeAbility ends up on the unit, CanTransform is false
            // and LastStand in phase 1 returns false.
            MadaraP1 = SelbezoContent.MakeUnit(template, "JJK_MadaraPhase1", "Madara (Phase 1 Only)", 352,
                SelbezoContent.Icon("icons/unit_madara_p1.png", "icons/unit_madara.png"), MadaraBase, staffL, fistL,
                always, 7000f, 22000, 1.08f, 1.6f, 1.8f,
                "Madara as the Ten-Tails' jinchuriki and nothing more: Truth-Seeking Balls, the shakujo, Limbo and the black receivers.",
                2.2f);
            units.Add(MadaraP1);

            // Starts with 375 and has no 370; StartRinneSharingan calls BecomeGod directly and
            // null-checks the God Tree ability before marking it done.
            MadaraRS = SelbezoContent.MakeUnit(template, "JJK_MadaraRinneSharingan", "Madara (Rinne Sharingan)", 353,
                SelbezoContent.Icon("icons/unit_madara_rs.png", "icons/unit_madara.png"), MadaraBase, staffL, fistL,
                new[] { 375 }.Concat(always).Concat(new[] { 373 }).Concat(fp2Skills).ToArray(),
                9000f, 40000, 1.08f, 1.6f, 1.8f,
                "Madara with the God Tree in him and the Rinne Sharingan open on his forehead: the Infinite Tsukuyomi comes early, the meteors fall.",
                2.2f);
            units.Add(MadaraRS);

            // Only ability 360; AllowsMove also refuses every other ability except travel for
            // shadows.
            Shadow = SelbezoContent.MakeUnit(template, "JJK_MadaraLimboShadow", "Limbo Shadow", 354,
                SelbezoContent.Icon("icons/unit_limbo_shadow.png", "icons/unit_madara.png"), MadaraBase, staffR, fistR,
                new[] { 360 }, 900f, 600, 1.08f, 1.8f, 1.8f,
                "An invisible shadow of Madara from the Limbo world.",
                2.2f);
            // Only names are translated; the descriptions are not passed to Loc.
            Loc.Add("Madara Uchiha", "宇智波斑", "うちはマダラ");
            Loc.Add("Madara (Phase 1 Only)", "斑（仅第一阶段）", "マダラ（第一形態のみ）");
            Loc.Add("Madara (Rinne Sharingan)", "斑（轮回写轮眼）", "マダラ（輪廻写輪眼）");
            Loc.Add("Limbo Shadow", "轮墓之影", "輪墓の影");

            // GodAtlas is tested through Unity's implicit object-to-bool conversion, so a missing
            // texture logs MISSING.
            NRPlugin.Log.LogInfo("Madara: " + units.Count + " units, " + Specs.Length + " moves, model "
                + (hasP1 ? "found" : "missing") + ", god atlas " + (GodAtlas ? "found" : "MISSING")
                + ", clips " + (AnimClip.Has("md_idle") ? "found" : "MISSING"));
            // Shadow is built and kept in its static field but is not part of the returned list.
            return units;
        }

        /// <summary>
        /// Entries 375 and 376 cost 0 and are hidden; the log in Build counts every entry of this
        /// array.
        /// </summary>
        static readonly SelbezoContent.Spec[] Specs = {
            new SelbezoContent.Spec { Name = "Shakujo Strikes", Icon = "icons/ab_md_staff", Id = 360, Cost = 2000, Behaviour = typeof(MdStaffAbility),
                Ch = "锡杖连击", Ja = "錫杖連撃" },
            new SelbezoContent.Spec { Name = "Truth-Seeking Ball Barrage", Icon = "icons/ab_md_orbs", Id = 361, Cost = 4000, Behaviour = typeof(MdOrbBarrageAbility),
                Ch = "求道玉连射", Ja = "求道玉連射" },
            new SelbezoContent.Spec { Name = "Limbo: Border Jail", Icon = "icons/ab_md_limbo", Id = 362, Cost = 5000, Behaviour = typeof(MdLimboAbility),
                Ch = "轮墓·边狱", Ja = "輪墓・辺獄" },
            new SelbezoContent.Spec { Name = "Black Receivers", Icon = "icons/ab_md_rods", Id = 363, Cost = 2500, Behaviour = typeof(MdReceiversAbility),
                Ch = "黑棒", Ja = "黒い受信機" },
            new SelbezoContent.Spec { Name = "Six Paths Flight: Descent", Icon = "icons/ab_md_dive", Id = 364, Cost = 5000, Behaviour = typeof(MdDiveAbility),
                Ch = "六道飞行：降落", Ja = "六道飛行：降下" },
            new SelbezoContent.Spec { Name = "Phase 2: God Tree", Icon = "icons/ab_mg_phase2", Id = 370, Cost = 9000, Behaviour = typeof(MgGodTreeAbility),
                Ch = "第二阶段：神树", Ja = "第二形態：神樹" },
            new SelbezoContent.Spec { Name = "Chibaku Tensei", Icon = "icons/ab_mg_chibaku", Id = 371, Cost = 7000, Behaviour = typeof(MgChibakuAbility),
                Ch = "地爆天星", Ja = "地爆天星" },
            new SelbezoContent.Spec { Name = "Wood Release: Deep Forest Emergence", Icon = "icons/ab_mg_wood", Id = 372, Cost = 5000, Behaviour = typeof(MgWoodAbility),
                Ch = "木遁·树界降诞", Ja = "木遁・樹界降誕" },
            new SelbezoContent.Spec { Name = "Phase 3: Infinite Tsukuyomi", Icon = "icons/ab_mg_tsukuyomi", Id = 373, Cost = 15000, Behaviour = typeof(MgTsukuyomiAbility),
                Ch = "第三阶段：无限月读", Ja = "第三形態：無限月読" },
            new SelbezoContent.Spec { Name = "Tengai Shinsei", Icon = "icons/ab_mg_meteor", Id = 374, Cost = 12000, Behaviour = typeof(MgMeteorAbility),
                Ch = "天碍震星", Ja = "天碍震星" },
            new SelbezoContent.Spec { Name = "Rinne Sharingan Start", Icon = "icons/ab_mg_tsukuyomi", Id = 375, Cost = 0, Behaviour = typeof(MgStartAbility),
                Ch = "轮回写轮眼开局", Ja = "輪廻写輪眼スタート", Hidden = true },
            new SelbezoContent.Spec { Name = "Madara's Entrance", Icon = "icons/ab_md_staff", Id = 376, Cost = 0, Behaviour = typeof(MdIntroAbility),
                Ch = "斑登场", Ja = "マダラ登場", Hidden = true },
        };
    }

    // ---------- faces ----------
    public static class MdFace
    {
        /// <summary>
        /// Several names share identical cells and act as aliases, e.g. neutral/calm, smug/smirk
        /// and disdain/sneer.
        /// </summary>
        static readonly Dictionary<string, HeroFace> faces = new Dictionary<string, HeroFace>
        {
            { "neutral", new HeroFace(0, 0, 0) },         { "calm", new HeroFace(0, 0, 0) },
            { "smug", new HeroFace(1, 4, 1) },            { "smirk", new HeroFace(1, 4, 1) },
            { "thrilled", new HeroFace(2, 2, 2) },        { "grin", new HeroFace(2, 4, 2) },
            { "angry", new HeroFace(3, 1, 5) },           { "shocked", new HeroFace(4, 5, 6) },
            { "focus", new HeroFace(5, 3, 0) },           { "effort", new HeroFace(5, 3, 11) },
            { "pain", new HeroFace(6, 7, 7) },            { "wince", new HeroFace(7, 7, 5) },
            { "closed", new HeroFace(8, 0, 0) },          { "blink", new HeroFace(9, 0, 0) },
            { "dead", new HeroFace(10, 0, 8) },           { "laugh", new HeroFace(11, 2, 3) },
            { "disdain", new HeroFace(12, 4, 10) },       { "sneer", new HeroFace(12, 4, 10) },
            { "glare", new HeroFace(13, 1, 0) },          { "determined", new HeroFace(13, 3, 0) },
            { "shout", new HeroFace(13, 1, 4) },          { "surprised", new HeroFace(14, 2, 6) },
            { "weary", new HeroFace(15, 7, 0) },          { "speak", new HeroFace(0, 0, 9) },
            { "one_shut", new HeroFace(16, 0, 0) },       { "one_shut_glare", new HeroFace(17, 1, 5) },
        };
        /// <summary>
        /// Null is checked first because Dictionary.TryGetValue throws on a null key; unknown or
        /// null names fall back to neutral, and the given mark is written into the cyber field on
        /// every call.
        /// </summary>
        public static HeroFace Get(string name, int mark)
        {
            HeroFace f;
            if (name == null || !faces.TryGetValue(name, out f)) f = faces["neutral"];
            f.cyber = mark;
            return f;
        }
    }

    // ---------- the unit ----------
    public class MadaraLook : HeroLook
    {
        /// <summary>
        /// Only rises: BecomeGod returns early from phase 2 on, and the other phase methods set 3.
        /// </summary>
        public int Phase { get; private set; } = 1;       // 1: Ten-Tails jinchuriki, 2: God Tree, 3: Rinne Sharingan open
        public bool IsShadow { get; private set; }
        public bool ThirdEye { get; private set; }
        /// <summary>
        /// -1 means the unit has not become god yet; BecomeGod stores the time of the change.
        /// </summary>
        public float GodSince { get; private set; } = -1f;
        /// <summary>
        /// Starts far in the past, so whenever ThirdEye is set without updating it
        /// (StartRinneSharingan) the eye shows fully open at once.
        /// </summary>
        float eyeOpenedAt = -10f;
        /// <summary>
        /// EscapeChance returns 0 until Time.time passes this value.
        /// </summary>
        float shieldReady;
        /// <summary>
        /// Keeps EscapeChance at 0 for any hit that arrives before Start has run.
        /// </summary>
        bool started;
        /// <summary>
        /// Set in OnBecame for non-shadows only; shadows get Limbo instead and keep Orbs null,
        /// which also blocks every escape.
        /// </summary>
        public MdOrbs Orbs { get; private set; }
        public MdLimbo Limbo { get; private set; }

        protected override void Start()
        {
            // Set before base.Start, so anything reached from the base start, such as OnBecame,
            // already sees whether this is a shadow.
            IsShadow = GetComponent<LimboShadowUnit>() != null;
            base.Start();
            started = true;
            // The first orb shield is possible 1 to 2.5 seconds after start.
            shieldReady = Time.time + Random.Range(1f, 2.5f);
        }

        /// <summary>
        /// Returns the first clip that exists, else the last name even if missing, e.g.
        /// Has("md_idle", "nr_idle") with neither loaded gives "nr_idle", so callers never get
        /// null.
        /// </summary>
        static string Has(params string[] clips)
        {
            foreach (string c in clips) if (AnimClip.Has(c)) return c;
            return clips[clips.Length - 1];
        }

        protected override HeroModel.Pack PackFor(bool alt) { return MadaraContent.P1; }
        protected override string IdleClip(bool alt) { return Has("md_idle", "nr_idle"); }
        /// <summary>
        /// Speed 4 picks run, 2 picks walk, 0.5 picks idle; exactly 3.4 still walks and exactly 0.6
        /// still idles.
        /// </summary>
        protected override string LocoClip(float speed)
        {
            if (speed > 3.4f) return Has("md_run", "nr_run");
            if (speed > 0.6f) return Has("md_walk", "nr_walk");
            return Has("md_idle", "nr_idle");
        }
        public override string RunClip { get { return Has("md_run", "nr_run"); } }
        public override TravelMode Travel { get { return TravelMode.Fly; } }
        /// <summary>
        /// Order is takeoff, airborne, landing; a new array is built on each read.
        /// </summary>
        public override string[] FlyClips { get { return new[] { Has("md_takeoff", "nr_jump_up"), Has("md_fly", "nr_jump_air"), Has("md_land", "nr_jump_land") }; } }
        public override void OnTakeoff(Vector3 at, float seconds)
        {
            MdFx.LiftOff(at);
            HeroSfx.Pick(at, 0.7f, "md_lift_off");
        }
        public override string GroundClip { get { return AnimClip.Has("md_staff_smash") ? "md_staff_smash" : base.GroundClip; } }
        /// <summary>
        /// Only md_jump_up is checked before the whole md_jump_ prefix is chosen.
        /// </summary>
        public override string JumpPrefix { get { return AnimClip.Has("md_jump_up") ? "md_jump_" : "nr_jump_"; } }
        static readonly string[] strikes = { "md_staff_swing_r", "md_staff_swing_l", "md_staff_thrust" };
        protected override string[] StrikeClips { get { return strikes; } }
        /// <summary>
        /// Holds every strike clip plus spin and kick, so all of them count as punches.
        /// </summary>
        static readonly HashSet<string> swings = new HashSet<string> { "md_staff_swing_r", "md_staff_swing_l", "md_staff_thrust", "md_staff_spin", "md_kick" };
        protected override bool IsPunch(string clip) { return swings.Contains(clip); }

        /// <summary>
        /// With the eye fully open (mark 3), closed and dead faces use mark 1 and pain and wince
        /// use mark 2; every other face keeps 3.
        /// </summary>
        protected override HeroFace FaceOf(string name)
        {
            int m = DefaultMark(AltLook);
            if (m == 3)
            {
                if (name == "closed" || name == "dead") m = 1;
                else if (name == "pain" || name == "wince") m = 2;
            }
            return MdFace.Get(name, m);
        }
        /// <summary>
        /// alt is ignored; the opening animates by time, e.g. 0.05 s after opening gives 1, 0.2 s
        /// gives 2, 0.3 s gives 3.
        /// </summary>
        protected override int DefaultMark(bool alt)
        {
            if (!ThirdEye) return 0;
            float o = Time.time - eyeOpenedAt;
            return o < 0.12f ? 1 : (o < 0.25f ? 2 : 3);
        }
        /// <summary>
        /// Blinking is allowed for eye cells 0–5 and 12–15; half and shut use cells 9 and 8, the
        /// eye cells of the blink and closed faces.
        /// </summary>
        protected override bool CanBlink(int eye) { return eye <= 5 || (eye >= 12 && eye <= 15); }
        protected override void BlinkCells(int eye, out int half, out int shut) { half = 9; shut = 8; }
        protected override string HitClip(bool heavy) { return null; }
        protected override Color GhostColor { get { return new Color(0.55f, 0.35f, 0.85f, 0.45f); } }

        // ---------- transformation ----------
        public override bool CanTransform
        {
            // Searches inactive children too, so the God Tree ability counts even while disabled.
            get { return !IsShadow && GetComponentInChildren<MgGodTreeAbility>(true) != null; }
        }

        public override bool Cuttable { get { return !IsShadow; } }   // the Limbo shadows cannot be cut out

        /// <summary>
        /// Needs the mg_death clip; without it CinematicDeath returns false.
        /// </summary>
        public override bool HasDeathScene { get { return !IsShadow && !NoDeathScene && AnimClip.Has("mg_death"); } }

        /// <summary>
        /// Back moves map to the back dodge, left moves to the left dodge, and anything else,
        /// unknown names included, to the right dodge.
        /// </summary>
        protected override string EvadeClip(string move)
        {
            switch (move)
            {
                case "duck": case "lean_back": case "hop": return Has("md_dodge_back", "nr_dodge_back");
                case "slip_l": case "roll_l": case "twist_l": case "l": return Has("md_dodge_l", "nr_dodge_l");
                default: return Has("md_dodge_r", "nr_dodge_r");
            }
        }
        /// <summary>
        /// 0 is left, 1 is right, any other kind is back.
        /// </summary>
        protected override string DodgeClip(int kind)
        {
            switch (kind) { case 0: return Has("md_dodge_l", "nr_dodge_l"); case 1: return Has("md_dodge_r", "nr_dodge_r"); }
            return Has("md_dodge_back", "nr_dodge_back");
        }
        protected override void OnDodge(int kind)
        {
            // Falls back to the unit's own position when there is no avatar.
            HeroSfx.Pick(Avatar ? Avatar.ChestPos : transform.position, 0.5f, "nr_whoosh_s");
        }

        // show or hide a prop when the clip asks for it
        protected override void OnClipEvent(AnimClip c, AnimClip.Event e)
        {
            // Needs a prop event with a prop name; show, on, 1 and true show the prop and any
            // other state hides it.
            if (e.name == "prop" && Avatar && !string.IsNullOrEmpty(e.prop))
                Avatar.ShowProp(e.prop, e.state == "show" || e.state == "on" || e.state == "1" || e.state == "true");
        }

        /// <summary>
        /// The staff is shown first; shadows get the Limbo effect and return before the atlas swap
        /// and the nine orbs, which only non-shadows get.
        /// </summary>
        protected override void OnBecame(bool alt)
        {
            if (!Avatar) return;
            Avatar.ShowProp("staff", true);
            if (IsShadow) { Limbo = MdLimbo.Apply(Avatar); return; }
            if (alt) GodAtlas(Avatar);
            Orbs = MdOrbs.Attach(Avatar, 9);
        }
        /// <summary>
        /// Clones only materials whose main texture is the normal atlas, so the original shared
        /// materials stay unchanged; cloned ones no longer match, so running this again changes
        /// nothing further. The array is written back only when something changed.
        /// </summary>
        static void GodAtlas(HeroAvatar a)
        {
            Texture god = MadaraContent.GodAtlas;
            Texture main = MadaraContent.Atlas;
            if (!god || !main) return;
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (!m || !m.HasProperty("_MainTex") || m.mainTexture != main) continue;
                    m = new Material(m) { name = m.name + "_god", mainTexture = god };
                    mats[i] = m; changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Runs once: any later call returns at phase 2 or above, so GodSince keeps the first time.
        /// </summary>
        public void BecomeGod()
        {
            if (Phase >= 2) return;
            Phase = 2;
            GodSince = Time.time;
            Become(true);
            ApplyStats();
        }

        /// <summary>
        /// From phase 1 it passes through BecomeGod first; eyeOpenedAt is stamped only on the first
        /// opening, so repeat calls do not replay it.
        /// </summary>
        public void OpenThirdEye()
        {
            if (Phase < 2) BecomeGod();
            Phase = 3;
            if (!ThirdEye) eyeOpenedAt = Time.time;
            ThirdEye = true;
            Emote("focus", 1.5f);
            ApplyStats();
        }

        /// <summary>
        /// ThirdEye is set without stamping eyeOpenedAt, so the eye starts fully open; marking the
        /// God Tree ability done happens only if it exists.
        /// </summary>
        public void StartRinneSharingan()
        {
            BecomeGod();
            Phase = 3;
            ThirdEye = true;
            ApplyStats();
            var gt = GetComponentInChildren<MgGodTreeAbility>(true);
            if (gt) gt.MarkDone();
        }

        /// <summary>
        /// The boost multiplier is 1 in phase 1, 1.2 in phase 2 and 1.35 in phase 3; armour 0.85 is
        /// set from phase 2 and never cleared here.
        /// </summary>
        public void ApplyStats()
        {
            var u = Unit;
            if (!u) return;
            MoveKit.Boost[u] = new Vector2(float.MaxValue, Phase >= 3 ? 1.35f : (Phase == 2 ? 1.2f : 1f));
            if (Phase >= 2) MoveKit.Armour[u] = 0.85f;
        }

        protected override void Update()
        {
            base.Update();
            var data = UData;
            // Regenerates 0.3% of max health per second, e.g. 30 per second at 10000 max health,
            // only in battle, alive and not as a shadow.
            if (Phase >= 2 && !IsShadow && data && !data.Dead && data.maxHealth > 0f && NRAbility.InBattle)
            {
                data.health = Mathf.Min(data.maxHealth, data.health + data.maxHealth * 0.003f * Time.deltaTime);
            }
        }

        // ---------- escapes ----------
        public override float EscapeChance(HitInfo.Kind kind, bool big, float damage)
        {
            // No escape for shadows, before Start, during the cooldown, or with no ball ready.
            if (IsShadow || !started || Time.time < shieldReady || Orbs == null || Orbs.Ready == 0) return 0f;
            // Damage as a share of max health, e.g. 600 against 10000 gives 0.06, over 0.05, so
            // the chance is 0.55.
            float share = UData && UData.maxHealth > 0f ? damage / UData.maxHealth : 0f;
            if (big || share > 0.05f) return 0.55f;            // truth-seeking shield: a Truth-Seeking Ball between him and the blow
            // Projectiles that are neither big nor heavy get 0.45; all other small hits get 0.18.
            if (kind == HitInfo.Kind.Projectile) return 0.45f;
            return 0.18f;
        }
        /// <summary>
        /// Puts a ball between the unit and the attacker, or against the hit direction if the
        /// attacker is gone, grants 0.35 s of immunity and restarts the cooldown.
        /// </summary>
        public override bool Escape(Unit attacker, Vector3 point, Vector3 dir, HitInfo.Kind kind, bool big)
        {
            if (Orbs == null || !Avatar) return false;
            Vector3 c = Avatar.ChestPos;
            Vector3 toAtt = attacker && Combat.Alive(attacker) ? (Combat.Chest(attacker) - c) : -dir;
            // Flattening keeps the shield close to chest height.
            toAtt.y *= 0.3f;
            // Guards against normalising a near-zero vector by using the avatar's facing instead.
            if (toAtt.sqrMagnitude < 1e-4f) toAtt = Avatar.transform.forward;
            toAtt.Normalize();
            Vector3 at = c + toAtt * 0.9f * Avatar.Scale;
            Orbs.Shield(at, toAtt, 0.55f);
            MdFx.ShieldBlock(at, toAtt, 1f);
            HeroSfx.Pick(at, 0.9f, "md_orb_shield");
            HeroDodge.MakeImmune(Unit, 0.35f);
            // DodgeChance below 0.5 counts as 0.5, e.g. 2 gives 1.25–2.25 s and 0.25 gives 5–9 s.
            shieldReady = Time.time + Random.Range(2.5f, 4.5f) / Mathf.Max(0.5f, NRPlugin.DodgeChance);
            return true;
        }

        /// <summary>
        /// Only acts when this damage would bring health to zero or below; phase 1 hands off to the
        /// God Tree ability, phase 2 to Tsukuyomi, and phase 3 lets the death happen.
        /// </summary>
        public override bool LastStand(float damage)
        {
            if (IsShadow || !UData || UData.Dead || UData.health - damage > 0f) return false;
            if (Phase == 1) { var gt = GetComponentInChildren<MgGodTreeAbility>(true); return gt != null && gt.LastStand(); }
            else if (Phase == 2) { var ts = GetComponentInChildren<MgTsukuyomiAbility>(true); return ts != null && ts.LastStand(); }
            return false;
        }

        // ---------- Limbo shadow ----------
        public override bool AllowsMove(NRAbility a)
        {
            // Travel stays allowed so shadows can still move.
            if (IsShadow && !(a is MdStaffAbility) && !(a is HeroTravel)) return false; // a shadow has no Six Paths moves
            return true;
        }

        protected override bool CinematicDeath()
        {
            if (!HasDeathScene) return false;
            StartCoroutine(Scene(DeathScene()));
            return true;
        }

        /// <summary>
        /// Takes control and drives the death clip; the crumble and fall moments come from clip
        /// events, defaulting to 0.5 s and 2.4 s, with 3 s as the length if the clip is missing.
        /// </summary>
        IEnumerator DeathScene()
        {
            HeroAvatar a = Avatar;
            if (!a) yield break;
            Control = true;
            AnimClip c = AnimClip.Get("mg_death");
            a.Player.Play(c, 0.12f, 1f, true);
            Emote("pain", 1.2f);
            float len = c != null ? c.Length : 3f;
            float t = 0f;
            bool crumbled = false, fell = false;
            float orbsAt = EventAt(c, "orbs_fall", 0.5f);
            float fallAt = EventAt(c, "fall", 2.4f);
            // Stops early if the avatar is destroyed.
            while (t < len && a)
            {
                t += Time.deltaTime;
                if (!crumbled && t >= orbsAt)
                {
                    crumbled = true;
                    if (Orbs) Orbs.Crumble();
                    MdFx.StaffBreak(a.PropTransform("staff"));
                    HeroSfx.Pick(a.ChestPos, 1f, "md_orbs_crumble");
                }
                if (!fell && t >= fallAt)
                {
                    fell = true;
                    Emote("dead", 999f);
                    HeroSfx.Pick(a.transform.position, 0.8f, "nr_body_land");
                }
                yield return null;
            }
            // Covers a clip shorter than the crumble time or a lost avatar, so the balls always
            // crumble.
            if (!crumbled && Orbs) Orbs.Crumble();
            Emote("dead", 999f);
        }

        /// <summary>
        /// Returns the time of the first event with that name, or the fallback.
        /// </summary>
        static float EventAt(AnimClip c, string name, float fallback)
        {
            if (c != null) foreach (var e in c.Events) if (e.name == name) return e.t;
            return fallback;
        }

        /// <summary>
        /// The ragdoll death also crumbles the balls and makes a shadow vanish.
        /// </summary>
        protected override void OnRagdollDeath()
        {
            if (Orbs) Orbs.Crumble();
            var shadow = GetComponent<LimboShadowUnit>();
            if (shadow) shadow.Vanish();
        }
    }
}
