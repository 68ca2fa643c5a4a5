/*
 * Builds a hero with two unit variants, nineteen moves, a sword and a fist, and loads the models
 * these need, then offers a hit effect for the sword and a face picker. Build is the entry point.
 * It checks for the body and head files and loads pack P1. It reads the prop manifest for where
 * the sword rests, then loads the three Susanoo stage packs, whose seats, weapon mounts and claw
 * tips go into shared static arrays. Only then does it register moves, the unit base, the weapons
 * and the blueprints. Other code reads these statics afterwards, so Build has to run first. SsFace
 * maps an expression name, fight state, rest flag and health to a HeroFace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using NR.Anim;
using NR.Fx;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths
{
    /// <summary>
    /// Every member is static, so one set of packs, mounts and blueprints serves all instances of
    /// the units built here.
    /// </summary>
    public static class SsContent
    {
        /// <summary>
        /// Hand pose names given to P1's loader, in left/right pairs; SuHands does the same job for
        /// the Susanoo packs.
        /// </summary>
        static readonly string[] Hands = {
            "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist",
            "hand_L_open", "hand_R_open", "hand_L_point", "hand_R_point",
            "hand_L_sword", "hand_R_sword", "hand_L_grip", "hand_R_grip",
            "hand_L_chidori", "hand_R_chidori", "hand_L_claw", "hand_R_claw",
            "hand_L_sign", "hand_R_sign", "hand_L_spread", "hand_R_spread",
        };
        /// <summary>
        /// Prop names P1 loads from PropDir; SuProps is the list handed to each Susanoo stage.
        /// </summary>
        static readonly string[] Props = { "sword", "sword_rev", "sheath", "sword_sheathed", "shuriken" };
        static readonly string[] SuProps = { "sword", "bow", "arrow", "ixrora_arrow" };
        static readonly string[] SuHands = {
            "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist",
            "hand_L_open", "hand_R_open", "hand_L_claw", "hand_R_claw",
            "hand_L_grip", "hand_R_grip", "hand_L_draw", "hand_R_draw",
        };
        /// <summary>
        /// Index 0 to 2 is the stage index shared by Susanoo, Seat, StageScale, SuMounts and
        /// SuClaw. The names also build file paths, for example "model/susanoo/ribs/body.gjm" or
        /// "model/susanoo/body_ribs.gjm".
        /// </summary>
        public static readonly string[] StageNames = { "ribs", "armored", "complete" };
        /// <summary>
        /// Passed as each stage pack's Scale, so the complete stage is loaded at more than twice
        /// the size of the other two.
        /// </summary>
        public static readonly float[] StageScale = { 3.2f, 3.2f, 7f };
        // The seat for every stage, offset from the torso.
        public static readonly Vector3[] Seat = {
            new Vector3(0f, 0.060f, 0.012f),    // ribs
            new Vector3(0f, 0.060f, 0f),        // armored
            new Vector3(0f, 0.060f, 0f),        // complete
        };
        /// <summary>
        /// Stays null when the body or head file is missing, and then Build registers nothing.
        /// </summary>
        public static HeroModel.Pack P1;
        /// <summary>
        /// One pack per stage. A slot stays null when no body file is found or its load throws, and
        /// SusanooPack covers those gaps.
        /// </summary>
        public static readonly HeroModel.Pack[] Susanoo = new HeroModel.Pack[3];
        // Where each stage keeps the things it borrows: the props, the arrow and the right claw tip.
        public class Mount { public int Bone; public Vector3 Offset; public string Hand; }
        /// <summary>
        /// One dictionary per stage, keyed by the attach point names in that stage's manifest and
        /// filled by Mounts. Entries are added or overwritten but never cleared.
        /// </summary>
        public static readonly Dictionary<string, Mount>[] SuMounts =
        {
            new Dictionary<string, Mount>(), new Dictionary<string, Mount>(), new Dictionary<string, Mount>(),
        };
        /// <summary>
        /// Defaults that Mounts replaces with a stage's "contacts.claw_R.offset" when its manifest
        /// has one.
        /// </summary>
        public static readonly Vector3[] SuClaw =
        {
            new Vector3(0.0860f, -0.1270f, 0.010f),     // ribs
            new Vector3(0.0374f, -0.0975f, 0.0079f),    // armored
            new Vector3(0.047f, -0.103f, 0.008f),       // complete
        };
        /// <summary>
        /// The Ids 470 to 488 are the ones listed in Build's phase1 and phase2 arrays, which decide
        /// which unit gets which move.
        /// </summary>
        static readonly SelbezoContent.Spec[] Specs =
        { new SelbezoContent.Spec { Name = "Uchiha Kenjutsu", Icon = "icons/ab_ss_kenjutsu", Id = 470,
                Cost = 2000, Behaviour = typeof(SsKenjutsuAbility),
                Ch = "宇智波剑术", Ja = "うちは流剣術" },
          new SelbezoContent.Spec { Name = "Chidori", Icon = "icons/ab_ss_chidori", Id = 471,
                Cost = 3500, Behaviour = typeof(SsChidoriAbility),
                Ch = "千鸟", Ja = "千鳥" },
          new SelbezoContent.Spec { Name = "Chidori Sharp Spear", Icon = "icons/ab_ss_spear", Id = 472,
                Cost = 3500, Behaviour = typeof(SsSpearAbility),
                Ch = "千鸟锐枪", Ja = "千鳥鋭槍" },
          new SelbezoContent.Spec { Name = "Chidori Senbon", Icon = "icons/ab_ss_senbon", Id = 473,
                Cost = 2500, Behaviour = typeof(SsSenbonAbility),
                Ch = "千鸟千本", Ja = "千鳥千本" },
          new SelbezoContent.Spec { Name = "Chidori Current", Icon = "icons/ab_ss_current", Id = 474,
                Cost = 3000, Behaviour = typeof(SsCurrentAbility),
                Ch = "千鸟流", Ja = "千鳥流し" },
          new SelbezoContent.Spec { Name = "Amaterasu", Icon = "icons/ab_ss_amaterasu", Id = 475,
                Cost = 5000, Behaviour = typeof(SsAmaterasuAbility),
                Ch = "天照", Ja = "天照" },
          new SelbezoContent.Spec { Name = "Blaze Release: Kagutsuchi", Icon = "icons/ab_ss_kagutsuchi", Id = 476,
                Cost = 4500, Behaviour = typeof(SsKagutsuchiAbility),
                Ch = "炎遁·加具土命", Ja = "炎遁・加具土命" },
          new SelbezoContent.Spec { Name = "Amenotejikara", Icon = "icons/ab_ss_swap", Id = 477,
                Cost = 3500, Behaviour = typeof(SsSwapAbility),
                Ch = "天手力", Ja = "天手力" },
          new SelbezoContent.Spec { Name = "Rinnegan: Universal Pull", Icon = "icons/ab_ss_pull", Id = 478,
                Cost = 3500, Behaviour = typeof(SsPullAbility),
                Ch = "轮回眼：万象天引", Ja = "輪廻眼：万象天引" },
          new SelbezoContent.Spec { Name = "Kirin", Icon = "icons/ab_ss_kirin", Id = 479,
                Cost = 8000, Behaviour = typeof(SsKirinAbility),
                Ch = "麒麟", Ja = "麒麟" },
          new SelbezoContent.Spec { Name = "Shuriken Barrage", Icon = "icons/ab_ss_shuriken", Id = 480,
                Cost = 1500, Behaviour = typeof(SsShurikenAbility),
                Ch = "雷光剑化", Ja = "雷光剣化" },
          new SelbezoContent.Spec { Name = "Phase 2: Susanoo", Icon = "icons/ab_ss_phase2", Id = 481,
                Cost = 9000, Behaviour = typeof(SsSusanooAbility),
                Ch = "第二阶段：须佐能乎", Ja = "第二形態：須佐能乎" },
          new SelbezoContent.Spec { Name = "Susanoo: Sword Slash", Icon = "icons/ab_su_slash", Id = 482,
                Cost = 4000, Behaviour = typeof(SuSlashAbility),
                Ch = "须佐能乎：剑斩", Ja = "須佐能乎：剣斬" },
          new SelbezoContent.Spec { Name = "Susanoo: Arrows", Icon = "icons/ab_su_arrows", Id = 483,
                Cost = 4500, Behaviour = typeof(SuArrowAbility),
                Ch = "须佐能乎：箭矢", Ja = "須佐能乎：矢" },
          new SelbezoContent.Spec { Name = "Susanoo: Ribcage Guard", Icon = "icons/ab_su_guard", Id = 484,
                Cost = 3000, Behaviour = typeof(SuGuardAbility),
                Ch = "须佐能乎：肋骨守护", Ja = "須佐能乎：肋骨の守り" },
          new SelbezoContent.Spec { Name = "Susanoo: Grab and Crush", Icon = "icons/ab_su_grab", Id = 485,
                Cost = 4500, Behaviour = typeof(SuGrabAbility),
                Ch = "须佐能乎：握碎", Ja = "須佐能乎：握り潰し" },
          new SelbezoContent.Spec { Name = "Phase 3: Complete Body Susanoo", Icon = "icons/ab_ss_phase3", Id = 486,
                Cost = 12000, Behaviour = typeof(SsCompleteAbility),
                Ch = "第三阶段：完全体须佐能乎", Ja = "第三形態：完成体須佐能乎" },
          new SelbezoContent.Spec { Name = "Complete Body: Sword Sweep", Icon = "icons/ab_su_sweep", Id = 487,
                Cost = 7000, Behaviour = typeof(SuSweepAbility),
                Ch = "完全体：横扫", Ja = "完成体：薙ぎ払い" },
          new SelbezoContent.Spec { Name = "Ixrora's Arrow", Icon = "icons/ab_su_ixrora", Id = 488,
                Cost = 15000, Behaviour = typeof(SuIxroraAbility),
                Ch = "因陀罗之矢", Ja = "インドラの矢" },
        };
        // Whether this mod's own models were found.
        public static bool OwnModel { get; private set; }
        /// <summary>
        /// Set to true once any stage finishes loading its pack, seat and mounts; no shown code
        /// sets it back to false.
        /// </summary>
        public static bool OwnSusanoo { get; private set; }
        public static GameObject SasukeBase;
        public static UnitBlueprint Sasuke, SasukeP1;
        public static GameObject Sword;   // Kusanagi

        /// <summary>
        /// Returns the units it made, or an empty list when P1 could not be loaded. In that case no
        /// moves, unit base or weapons are registered either.
        /// </summary>
        public static List<UnitBlueprint> Build(GameObject humanoid,
            UnitBlueprint template, GameObject moveTemplate)
        {
            var made = new List<UnitBlueprint>();
            // Both the body and the head file must exist before the pack is even tried.
            OwnModel = JAssets.Has("model/sasuke/body.gjm") && JAssets.Has("model/sasuke/head.gjm");
            if (OwnModel)
            {
                P1 = HeroModel.LoadPack(new HeroModel.PackSpec
                {
                    Key = "sasuke", Dir = Dir, Atlas = "sasuke_atlas.png",
                    FacePrefix = "face_ss_", MarkTex = "face_ss_marks.png",
                    PropDir = PropDir, Hands = Hands, PropNames = Props,
                    Extras = ExtrasIn(Dir), Scale = 1f, Sway = true,
                });
            }
            // Runs before the P1 check, so the sword's back slot is read even when the unit is
            // then left out.
            Back(Manifest("model/sasuke_props/manifest.json"));
            if (P1 == null)
            {
                NRPlugin.Log.LogWarning("Sasuke's model files not found (assets/model/sasuke): he is left out.");
                return made;
            }
            // Fills Susanoo, Seat, SuMounts and SuClaw before any unit or move is registered.
            LoadSusanoo();
            // Registers all entries of Specs under the "ss" prefix.
            SelbezoContent.AddMoves(Specs, moveTemplate, "ss",
                SelbezoContent.Icon("icons/unit_sasuke.png", "icons/unit_selbezo.png"));
            // The lambda reads P1 when called rather than capturing its value now.
            SasukeBase = HeroModel.BuildBaseFrom(humanoid, 455, "Six Paths Sasuke",
                () => P1, false, typeof(SsLook), "sasuke");
            DB.AddUnitBase(SasukeBase, DB.Id(455));

            string gear = SelbezoContent.Icon("icons/weapon_sword_sasuke.png", "icons/weapon_fist_selbezo.png");
            // Kept in the static Sword: 300 damage and 2.7 range, against the fist's 200 damage
            // and 2.0 range.
            Sword = MakeSword(template.RightWeapon, "Kusanagi", DB.Id(451), gear, 300f, 2.7f);
            GameObject fist = SelbezoContent.MakeFist(template.LeftWeapon, "Sasuke's Fist",
                DB.Id(452), gear, 200f, 2.0f, true);
            Loc.Add("Kusanagi", "草薙剑", "草薙の剣");
            Loc.Add("Sasuke's Fist", "佐助之拳", "サスケの拳");
            // Eleven of this file's move Ids plus 327, which is not among Specs.
            var phase1 = new[] { 470, 471, 472, 473, 474, 475, 476, 477, 478, 479, 480, 327 };
            // The Susanoo phase and its moves, Ids 481 to 488; only the full unit gets them.
            var phase2 = new[] { 481, 482, 483, 484, 485, 486, 487, 488 };
            // The full unit takes phase1 followed by phase2, twenty Ids in all. The variant below
            // takes only phase1 and smaller numeric values.
            Sasuke = SelbezoContent.MakeUnit(template, "JJK_SixPathsSasuke", "Six Paths Sasuke", 460,
                SelbezoContent.Icon("icons/unit_sasuke.png", "icons/unit_selbezo.png"), SasukeBase, Sword, fist,
                phase1.Concat(phase2).ToArray(), 8000, 34000, 1f, 1.7f, 1.6f,
                "Sasuke Uchiha with the Rinnegan in his left eye and the Eternal Mangekyo in his right: a sword charged with lightning, the Chidori in every form, the black flames of Amaterasu and Amenotejikara to change places in a flash. Hurt, his Susanoo rises round him, and at the end its Complete Body draws Ixrora's Arrow.", 2f);
            made.Add(Sasuke);
            SasukeP1 = SelbezoContent.MakeUnit(template, "JJK_SixPathsSasukeNoSusanoo",
                "Six Paths Sasuke (No Susanoo)", 461,
                SelbezoContent.Icon("icons/unit_sasuke_p1.png", "icons/unit_sasuke.png"), SasukeBase, Sword, fist,
                phase1, 6500, 22000, 1f, 1.7f, 1.6f,
                "Six Paths Sasuke with his sword, the Chidori, Amaterasu and the Rinnegan, and nothing more: his Susanoo never rises.", 2f);
            made.Add(SasukeP1);
            Loc.Add("Six Paths Sasuke", "六道佐助", "六道サスケ");
            Loc.Add("Six Paths Sasuke (No Susanoo)", "六道佐助（无须佐能乎）", "六道サスケ（須佐能乎なし）");
            // The Susanoo part prints one mark per stage in index order, for example "ok/-/ok"
            // when only the armored stage is missing.
            NRPlugin.Log.LogInfo($"Sasuke: {made.Count} units, {Specs.Length} moves, model {(OwnModel ? "found" : "MISSING")}, susanoo " +
                string.Join("/", Susanoo.Select(p => p != null ? "ok" : "-")) + (OwnSusanoo ? "" : " (stand-in)") +
                ", clips " + (AnimClip.Has("ss_idle") ? "found" : "MISSING"));
            return made;
        }
        /// <summary>
        /// Relative asset paths, which JAssets resolves and checks.
        /// </summary>
        public const string Dir = "model/sasuke";
        public const string PropDir = "model/sasuke_props";
        public const string SuDir = "model/susanoo";
        public const string SuPropDir = "model/susanoo/props";

        // ---- assets -------------------------------------------------------
        public static HeroModel.Pack SusanooPack(int stage)
        {
            // Out-of-range stages are clamped, so 5 asks for stage 2. A missing stage 0 falls back
            // to stage 1. A missing stage 1 or 2 falls back to stage 1, then stage 0. The result
            // can still be null when no stage loaded.
            stage = Mathf.Clamp(stage, 0, 2);
            if (Susanoo[stage] != null) return Susanoo[stage];
            return stage == 0 ? Susanoo[1] : (Susanoo[1] ?? Susanoo[0]);
        }

        /// <summary>
        /// Returns the keys of every "manifest_&lt;key&gt;.json" in the folder whose
        /// "&lt;key&gt;.gjm" also exists, skipping "hair" and "hair_" keys. For example
        /// "manifest_cape.json" with "cape.gjm" gives "cape". Per-stage manifests in the shared
        /// Susanoo folder count too. It returns null rather than an empty array, and also when the
        /// folder is missing.
        /// </summary>
        static string[] ExtrasIn(string dir)
        {
            var list = new List<string>();
            try
            {
                string d = JAssets.PathOf(dir);
                if (!Directory.Exists(d)) return null;
                foreach (string f in Directory.GetFiles(d, "manifest_*.json"))
                {
                    // The file name without ".json", minus the "manifest_" prefix, so
                    // "manifest_cape.json" becomes "cape".
                    string key = Path.GetFileNameWithoutExtension(f).Substring("manifest_".Length);
                    if (key == "hair" || key.StartsWith("hair_")) continue;
                    if (JAssets.Has(dir + "/" + key + ".gjm")) list.Add(key);
                }
            } catch (Exception e) { NRPlugin.Log.LogWarning($"extras {dir}: {e.Message}"); }
            return list.Count > 0 ? list.ToArray() : null;
        }

        /// <summary>
        /// Returns null when the file is absent or reading or parsing it throws; the warning is
        /// logged and the caller goes on.
        /// </summary>
        static Dictionary<string, object> Manifest(string rel)
        {
            try
            {
                return JAssets.Has(rel)
                    ? MiniJson.Obj(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(rel)))) : null;
            }
            catch (Exception e) { NRPlugin.Log.LogWarning($"manifest {rel}: {e.Message}"); return null; }
        }

        /// <summary>
        /// Reads the manifest's "rest" object as bone name to position. Entries that do not parse
        /// as three numbers are skipped, and a null manifest gives an empty dictionary.
        /// </summary>
        static Dictionary<string, Vector3> Rest(Dictionary<string, object> man)
        {
            var d = new Dictionary<string, Vector3>();
            var rest = man != null ? MiniJson.Obj(MiniJson.Get(man, "rest")) : null;
            if (rest != null) foreach (var kv in rest)
                    if (MiniJson.Vec3(kv.Value, out Vector3 v)) d[kv.Key] = v;
            return d;
        }

        // A stage's own manifest, where it has one; otherwise the shared one.
        static void LoadSusanoo()
        {
            // Tries three layouts in order for each stage. The first is a folder of its own with
            // body.gjm. The second is "body_<name>.gjm" in the shared folder, and the third is
            // "<name>.gjm" there. A stage with none of them is left untouched.
            for (int s = 0; s < 3; s++)
            {
                string nm = StageNames[s];
                string dir = null, body = null;
                Dictionary<string, object> man = null;
                if (JAssets.Has("model/susanoo/" + nm + "/body.gjm"))
                { dir = "model/susanoo/" + nm; body = "body"; man = Manifest(dir + "/manifest.json"); }
                else if (JAssets.Has("model/susanoo/body_" + nm + ".gjm"))
                { dir = SuDir; body = "body_" + nm;
                  // A stage-specific manifest wins; otherwise the shared manifest.json is used.
                  man = Manifest(dir + "/manifest_" + nm + ".json") ?? Manifest(dir + "/manifest.json"); }
                else if (JAssets.Has("model/susanoo/" + nm + ".gjm"))
                { dir = SuDir; body = nm;
                  man = Manifest(dir + "/manifest_" + nm + ".json") ?? Manifest(dir + "/manifest.json"); }
                if (dir != null) try
                {
                    // Uses the manifest's section named after the stage when there is one, such as
                    // "ribs", else the whole manifest. This lets one shared file describe all
                    // three stages.
                    Dictionary<string, object> e = (man != null ? MiniJson.Obj(MiniJson.Get(man, nm)) : null) ?? man;
                    // Uses the stage's own atlas, else the shared one, else null.
                    string atlas = JAssets.Has(dir + "/" + nm + "_atlas.png") ? nm + "_atlas.png"
                        : JAssets.Has(dir + "/susanoo_atlas.png") ? "susanoo_atlas.png" : (string)null;
                    // The bind pose comes from the stage's rest positions. Props come from the
                    // shared props folder only when its manifest exists, otherwise from the stage
                    // folder.
                    Susanoo[s] = HeroModel.LoadPack(new HeroModel.PackSpec
                    {
                        Key = "susanoo_" + nm, Dir = dir, Body = body, Atlas = atlas,
                        Hands = SuHands,
                        PropDir = JAssets.Has("model/susanoo/props/manifest.json") ? SuPropDir : dir,
                        PropNames = SuProps,
                        Extras = ExtrasIn(dir), Scale = StageScale[s], Sway = true,
                        Bind = HeroModel.MovedBind(Rest(e)),
                    });
                    // Where the bones put the body's middle, so the ribs can take it.
                    object ca = e != null ? MiniJson.Get(e, "cavity") : null;
                    // Seat becomes the cavity centre minus the torso's rest position. For example
                    // a centre of (0, 1.2, 0.1) and a torso at (0, 1.0, 0.1) give (0, 0.2, 0).
                    // Without both values the default seat stays.
                    var rest = Rest(e);
                    if (ca != null && MiniJson.Vec3(MiniJson.Get(ca, "centre"), out Vector3 c) &&
                        rest.TryGetValue("M_Torso", out Vector3 t)) Seat[s] = c - t;
                    Mounts(e, s);
                    // Reached only after the pack, seat and mounts all succeeded. If anything
                    // above throws, the stage is nulled, but a seat or mounts already written
                    // stay.
                    OwnSusanoo = true;
                }
                catch (Exception e) { NRPlugin.Log.LogWarning($"susanoo {nm}: {e.Message}"); Susanoo[s] = null; }
            }
        }

        // Where the weapon points were exported: the bone, the offset, and the hand that
        // goes there when there is no weapon.
        static void Mounts(Dictionary<string, object> e, int s)
        {
            // Reads the manifest's "props.attach" object. Each entry needs a bone name known to
            // AnimClip.BoneNames and a three-number offset, or it is skipped.
            var att = e != null ? MiniJson.Obj(MiniJson.Get(MiniJson.Get(e, "props"), "attach")) : null;
            if (att != null) foreach (var kv in att)
                {
                    int b = Array.IndexOf(AnimClip.BoneNames, MiniJson.Get(kv.Value, "bone") as string);
                    if (b < 0 || !MiniJson.Vec3(MiniJson.Get(kv.Value, "offset"), out Vector3 off)) continue;
                    string hand = MiniJson.Get(kv.Value, "hand") as string;
                    // Cuts seven characters, the "hand_" prefix plus the side letter and
                    // underscore, so "hand_R_grip" is stored as "grip". Names without the prefix
                    // are kept whole.
                    if (hand != null && hand.StartsWith("hand_")) hand = hand.Substring(7);
                    SuMounts[s][kv.Key] = new Mount { Bone = b, Offset = off, Hand = hand };
                }
            // The right claw tip replaces that stage's SuClaw default only when its offset parses.
            object claw = e != null ? MiniJson.Get(MiniJson.Get(e, "contacts"), "claw_R") : null;
            if (claw != null && MiniJson.Vec3(MiniJson.Get(claw, "offset"), out Vector3 tip)) SuClaw[s] = tip;
        }

        // Where Sasuke's sword waits until he draws it: taken from his manifest, else on
        // his back.
        public static Vector3 BackPos = new Vector3(0.05f, 0.02f, -0.160f);
        /// <summary>
        /// Defaults kept when the prop manifest is missing or lacks a field: a tilt of -35 degrees
        /// about z, on the torso bone.
        /// </summary>
        public static Quaternion BackRot = Quaternion.Euler(0f, 0f, -35f);
        public static string BackBone = "M_Torso";

        /// <summary>
        /// Each field replaces its default only when present. "pos_from_hip_bone" wins over "pos".
        /// The rotation needs at least four floats read as x, y, z, w, and is normalized before
        /// use.
        /// </summary>
        static void Back(Dictionary<string, object> man)
        {
            object back = man != null ? MiniJson.Get(man, "back") : null;
            if (back == null) return;
            if (MiniJson.Get(back, "bone") is string b) BackBone = b;
            if (MiniJson.Vec3(MiniJson.Get(back, "pos_from_hip_bone") ?? MiniJson.Get(back, "pos"), out Vector3 p)) BackPos = p;
            if (MiniJson.Floats(MiniJson.Get(back, "rot_xyzw"), out float[] q) && q.Length >= 4)
                BackRot = new Quaternion(q[0], q[1], q[2], q[3]).normalized;
        }

        // The unit's sword: the game's katana with its own look hidden, and lightning
        // on every hit.
        static GameObject MakeSword(GameObject fallback, string name, DatabaseID id, string icon,
            float damage, float range)
        {
            // Clones the game's "Katana_1", or the given fallback when that is not found, into the
            // pool under "JJK_" plus the name with spaces turned to underscores, for example
            // "JJK_Kusanagi".
            GameObject w = DB.CloneToPool(DB.Weapon("Katana_1") ?? fallback, "JJK_" + name.Replace(' ', '_'));
            // Renderers and LOD groups are switched off, including inactive children, so the clone
            // keeps its hit logic without showing the katana.
            foreach (var r in w.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var lod in w.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            // The cloned collision sounds are removed; SsSwordFx plays its own hit sound.
            foreach (var cs in w.GetComponentsInChildren<CollisionSound>(true)) UnityEngine.Object.DestroyImmediate(cs);
            DB.SetupItem(w.GetComponent<WeaponItem>(), name, id, JAssets.Sprite(icon), true, "Selbezo");
            var cw = w.GetComponent<CollisionWeapon>();
            // Impact force is three times the damage, so 300 damage gives 900.
            if (cw) { cw.damage = damage; cw.onImpactForce = damage * 3f; }
            var mw = w.GetComponent<MeleeWeapon>();
            // At most one hit every 0.35 seconds, reaching out to the given range.
            if (mw) { mw.internalCooldown = 0.35f; mw.maxRange = range; }
            w.AddComponent<SsSwordFx>();
            DB.AddWeapon(w, id);
            return w;
        }
    }

    // A slash, a sound and a shake wherever the sword hits.
    public class SsSwordFx : MonoBehaviour
    {
        CollisionWeapon cw;
        /// <summary>
        /// Time of the last effect, 0 until the first hit.
        /// </summary>
        float last;
        /// <summary>
        /// Hooks OnHit into the weapon's damage callback; without a CollisionWeapon the sword shows
        /// no effects.
        /// </summary>
        void Start()
        {
            cw = GetComponent<CollisionWeapon>();
            if (cw) cw.AddDealDamageAction(OnHit);
        }
        void OnHit(UnityEngine.Collision c, float damage, Vector3 dir)
        {
            // Hits less than 0.08 seconds after the last effect get no new effect. This only
            // limits the effects, not the hit itself.
            if (Time.time - last < 0.08f) return;
            last = Time.time;
            // Uses the first contact point when there is one, else the sword's own position; a
            // near-zero direction falls back to the sword's forward.
            Vector3 at = c != null && c.contactCount > 0 ? c.GetContact(0).point : transform.position;
            Vector3 d = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            // The slash faces the hit direction with a random roll of up to 40 degrees either way.
            // Above 260 damage the slash, sound and shake use 0.9, 0.95 and 1.2; otherwise 0.7,
            // 0.8 and 0.5.
            SsFx.Slash(at, Quaternion.LookRotation(d, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-40f, 40f)),
                damage > 260f ? 0.9f : 0.7f, SsSlashLook.Auto);
            NR.Hero.HeroSfx.Pick(at, damage > 260f ? 0.95f : 0.8f, "ss_sword_hit", "md_staff_hit");
            NR.Fx.ScreenFx.Shake(at, damage > 260f ? 1.2f : 0.5f);
        }
    }

    // The faces, calm and fighting.
    public static class SsFace
    {
        /// <summary>
        /// Faces out of combat, keyed by expression name; "sad" is found only here.
        /// </summary>
        static readonly Dictionary<string, HeroFace> calm = new Dictionary<string, HeroFace>
        {
            { "neutral",   new HeroFace(0,  0, 0, -1) },
            { "calm",      new HeroFace(0,  7, 0, -1) },
            { "smirk",     new HeroFace(1,  4, 1, -1) },
            { "glare",     new HeroFace(2,  1, 7, -1) },
            { "angry",     new HeroFace(3,  1, 3, -1) },
            { "shout",     new HeroFace(4,  1, 2, -1) },
            { "focus",     new HeroFace(5,  3, 0, -1) },
            { "rinnegan",  new HeroFace(5,  3, 0, -1) },
            { "effort",    new HeroFace(5,  3, 9, -1) },
            { "surprised", new HeroFace(6,  2, 4, -1) },
            { "shocked",   new HeroFace(6,  2, 4, -1) },
            { "determined",new HeroFace(7,  3, 0, -1) },
            { "blink",     new HeroFace(8,  0, 0, -1) },
            { "wince",     new HeroFace(9,  5, 3, -1) },
            { "pain",      new HeroFace(10, 5, 5, -1) },
            { "closed",    new HeroFace(11, 7, 0, -1) },
            { "dead",      new HeroFace(12, 7, 6, -1) },
            { "gasp",      new HeroFace(2,  1, 8, -1) },
            { "sad",       new HeroFace(8,  5, 7, -1) },
        };
        /// <summary>
        /// Faces in combat, whose first numbers run from 16 to 28; "mangekyo" is found only here.
        /// </summary>
        static readonly Dictionary<string, HeroFace> fighting = new Dictionary<string, HeroFace>
        {
            { "neutral",   new HeroFace(16, 0, 0, -1) },
            { "calm",      new HeroFace(16, 0, 0, -1) },
            { "smirk",     new HeroFace(17, 4, 1, -1) },
            { "glare",     new HeroFace(18, 1, 7, -1) },
            { "angry",     new HeroFace(19, 1, 3, -1) },
            { "shout",     new HeroFace(20, 1, 2, -1) },
            { "focus",     new HeroFace(21, 3, 0, -1) },
            { "rinnegan",  new HeroFace(21, 3, 0, -1) },
            { "mangekyo",  new HeroFace(21, 1, 0, -1) },
            { "effort",    new HeroFace(21, 3, 9, -1) },
            { "surprised", new HeroFace(22, 2, 4, -1) },
            { "shocked",   new HeroFace(22, 2, 4, -1) },
            { "determined",new HeroFace(23, 3, 0, -1) },
            { "blink",     new HeroFace(24, 0, 0, -1) },
            { "wince",     new HeroFace(25, 5, 3, -1) },
            { "pain",      new HeroFace(26, 5, 5, -1) },
            { "closed",    new HeroFace(27, 7, 0, -1) },
            { "dead",      new HeroFace(28, 7, 6, -1) },
            { "gasp",      new HeroFace(18, 1, 8, -1) },
        };
        // Calm faces with both eyes open, used at rest.
        static readonly Dictionary<int, int> bothPlain = new Dictionary<int, int>
        {
            { 0, 13 }, { 8, 14 }, { 2, 15 }, { 1, 29 }, { 3, 30 }, { 5, 31 },
        };

        // Which eyes blink, and the half-shut and shut frames each one blinks through.
        public static bool Blinks(int eye) { return eye <= 7 || (eye >= 16 && eye <= 23)
            || eye == 13 || eye == 15 || eye >= 29; }
        /// <summary>
        /// Combat values 16 to 28 blink through 24 and 27, and values 13, 15 and 29 up through 14
        /// and 11. All others use 8 and 11. These match the first numbers of the "blink" and
        /// "closed" faces in the matching table. For example 21 gives 24 and 27.
        /// </summary>
        public static void Blink(int eye, out int half, out int shut)
        {
            if (eye >= 16 && eye <= 28) { half = 24; shut = 27; return; }
            if (eye == 13 || eye == 15 || eye >= 29) { half = 14; shut = 11; return; }
            half = 8; shut = 11;
        }

        /// <summary>
        /// Looks the name up in the table for the current state, then in the other table, else uses
        /// that state's "neutral"; a null name goes straight to "neutral". For example "sad" in a
        /// fight returns the calm "sad".
        /// </summary>
        public static HeroFace Get(string name, bool fight, bool rest, float health)
        {
            var main = fight ? fighting : calm;
            var other = fight ? calm : fighting;
            HeroFace f;
            if (name == null || !main.TryGetValue(name, out f)
                && !other.TryGetValue(name, out f)) f = main["neutral"];
            // Only when resting out of combat is the eye swapped through bothPlain, so "neutral",
            // with eye 0, becomes 13.
            if (rest && !fight && bothPlain.TryGetValue(f.eye, out int open)) f.eye = open;
            // "dead" always gets the highest mark level; every other face follows health.
            f.cyber = name == "dead" ? 3 : Marks(health);
            return f;
        }
        /// <summary>
        /// Health as a fraction: 0.9 gives 0, 0.6 gives 1, 0.4 gives 2, 0.2 gives 3. Exactly 0.80
        /// gives 0, 0.55 gives 1 and 0.30 gives 2.
        /// </summary>
        public static int Marks(float health)
        {
            if (health < 0.30f) return 3;
            if (health < 0.55f) return 2;
            return health < 0.80f ? 1 : 0;
        }
    }
}
