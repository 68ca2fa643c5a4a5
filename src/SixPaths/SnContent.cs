/*
 * Loads the Six Paths Selbezo and Kurama model packs from asset folders and registers the hero's
 * unit base, fists, moves and unit blueprints. Build is the entry point. It loads the main pack
 * first and returns an empty list if that fails. Otherwise it loads Kurama, registers the Specs
 * moves, builds the shared base and then the units. The manifest reads in Rest and ReadKunai
 * overwrite the static pose fields (Mouth, KuniBalls, KuniBallSize, KunaiMouth, KunaiMouthRot), so
 * their defaults hold only where a manifest or entry is absent. A parse error is logged as a
 * warning, and any value set before it is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using NR.Anim;
using NR.Hero;
using NR.Selbezo;
using UnityEngine;

namespace NR.SixPaths;

public static class SnContent
{
    // ---------------------------------------------------------- painted assets
    public const string Dir = "model/selbezo_sp";

    // model/selbezo_sp_props/: Selbezo's own equipment, among it the Minato kunai.
    public const string PropDir = "model/selbezo_sp_props";

    // ------------------------------------------------------- Kurama's avatar
    public const string KuramaDir = "model/kurama_avatar";

    /// <summary>
    /// Passed as the Scale of Kurama's pack, where Selbezo's own pack uses 1.
    /// </summary>
    public const float KuramaScale = 5.5f;

    // built packs
    public static HeroModel.Pack P1;         // Six Paths Selbezo
    /// <summary>
    /// Stays null when model/kurama_avatar has no body.gjm, because LoadKurama only loads the pack
    /// when that file exists.
    /// </summary>
    public static HeroModel.Pack Kurama;     // the nine-tailed avatar
    /// <summary>
    /// Built once in Build and shared by all three blueprints; it reads P1 through a lambda rather
    /// than taking the pack directly.
    /// </summary>
    public static GameObject SnBase;

    /// <summary>
    /// SixPaths and NoAvatar are returned from Build; Clone is only stored here.
    /// </summary>
    public static UnitBlueprint SixPaths;
    public static UnitBlueprint NoAvatar;
    public static UnitBlueprint Clone;

    /// <summary>
    /// OwnFace can only be true when OwnModel is, since Build checks the model first.
    /// </summary>
    public static bool OwnFace;
    public static bool OwnModel;
    public static bool OwnKurama;

    // ------------------------------------------------------- the riding pose
    public static Vector3 Seat = new Vector3(0f, 0.33f, 0.065f);
    /// <summary>
    /// The default is overwritten by Rest when Kurama's manifest has a mouth point and an M_Neck
    /// rest position.
    /// </summary>
    public static Vector3 Mouth = new Vector3(0f, 0.18f, 0.535f);

    // ------------------------------------------------------- Kurama's extra parts
    public static readonly string[] KuniParts = new[] { "kunitsukami", "kunitsukami_heads", "kunitsukami_arms_hold", "kunitsukami_arms_throw", "kunitsukami_arms_spread" };

    // The two kunitsukami hand orbs, centres relative to the torso.
    public static Vector3[] KuniBalls = new[] { new Vector3(0.88f, 0.72f, 0.085f), new Vector3(-0.88f, 0.72f, 0.085f) };
    /// <summary>
    /// A diameter: Rest stores the manifest's ball_radius doubled.
    /// </summary>
    public static float KuniBallSize = 0.6f;

    public const float RiderScale = 0.6f;

    // The kunai's mouth anchor, read from the props manifest when present.
    public static Vector3 KunaiMouth = new Vector3(0f, 0.0886f, 0.1098f);
    /// <summary>
    /// Used as is when the props manifest gives no rotation_xyzw with at least four floats.
    /// </summary>
    public static Quaternion KunaiMouthRot = new Quaternion(0.5f, 0.5f, 0.5f, 0.5f);

    // ------------------------------------------------------------- pack loading
    private static bool Has(string dir, string file) { return JAssets.Has(dir + "/" + file); }

    /// <summary>
    /// Selbezo's hand poses, handed to the pack loader; unlike KuramaHands it has staff, sign,
    /// clone-sign and thumb poses but no claws.
    /// </summary>
    static readonly string[] Hands = new[] {
        "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist",
        "hand_L_open", "hand_R_open", "hand_L_point", "hand_R_point", "hand_L_spread", "hand_R_spread",
        "hand_L_cup", "hand_R_cup", "hand_L_staff", "hand_R_staff", "hand_L_sign", "hand_R_sign",
        "hand_R_sign_clone", "hand_R_thumb",
    };
    /// <summary>
    /// Used only for Kurama's pack; it adds claw poses and leaves out the staff and sign poses of
    /// Hands.
    /// </summary>
    static readonly string[] KuramaHands = new[] {
        // Kurama's hand set
        "hand_L_relaxed", "hand_R_relaxed", "hand_L_claw", "hand_R_claw",
        "hand_L_fist", "hand_R_fist", "hand_L_open", "hand_R_open", "hand_L_cup", "hand_R_cup",
        "hand_L_spread", "hand_R_spread",
    };

    /// <summary>
    /// Builds a map from bone name to rest position out of the folder's manifest "rest" object,
    /// skipping entries that are not 3-vectors. It also sets Mouth and the kunitsukami orb fields
    /// as a side effect. Its only caller is LoadKurama, so those values come from Kurama's
    /// manifest.
    /// </summary>
    static Dictionary<string, Vector3> Rest(string dir)
    {
        var rest = new Dictionary<string, Vector3>();
        try
        {
            // With no manifest it returns the empty map and leaves Mouth and the orb fields
            // untouched.
            if (!Has(dir, "manifest.json")) return rest;
            var m = MiniJson.Obj(MiniJson.Parse(File.ReadAllText(JAssets.PathOf(dir + "/manifest.json"))));
            var rs = m != null ? MiniJson.Obj(MiniJson.Get(m, "rest")) : null;
            if (rs != null)
                foreach (var kv in rs)
                { Vector3 v; if (MiniJson.Vec3(kv.Value, out v)) rest[kv.Key] = v; }
            // the named mouth point, relative to the neck
            if (MiniJson.Vec3(MiniJson.Get(MiniJson.Get(m, "points"), "mouth"), out var mo) && rest.TryGetValue("M_Neck", out var p))
                Mouth = mo - p;
            // kunitsukami hold geometry (manifest) -> the orb centres relative to the torso
            var kuni = MiniJson.Get(MiniJson.Get(MiniJson.Get(m, "kunitsukami"), "arms"), "hold");
            // The offsets are taken from the M_Torso rest position, even though the variable is
            // named neck. Example: a right centre of (0.88, 1.72, 0.085) with M_Torso at (0, 1, 0)
            // gives (0.88, 0.72, 0.085). KuniBalls is only replaced when the torso and both
            // centres are present, with the right centre first.
            if (rest.TryGetValue("M_Torso", out var neck) &&
                MiniJson.Vec3(MiniJson.Get(kuni, "ball_centre_right"), out var r) && MiniJson.Vec3(MiniJson.Get(kuni, "ball_centre_left"), out var l))
                KuniBalls = new[] { r - neck, l - neck };
            // The fallback is half the current size, so doubling it gives back the current size
            // when no radius is read; a radius of 0.3 gives 0.6.
            KuniBallSize = MiniJson.F(MiniJson.Get(kuni, "ball_radius"), KuniBallSize * 0.5f) * 2f;
        }
        catch (Exception e) { NRPlugin.Log.LogWarning(dir + " rest: " + e.Message); }
        // If an exception stops the read partway, the entries gathered so far are still returned.
        return rest;
    }
    // model/selbezo_sp_props/: the kunai's mouth anchor from its manifest.
    static void ReadKunai()
    {
        try
        {
            if (!Has(PropDir, "manifest.json")) return;
            // The path written here is the same file that the Has check on PropDir tests.
            var m = MiniJson.Parse(File.ReadAllText(JAssets.PathOf("model/selbezo_sp_props/manifest.json")));
            var mo = MiniJson.Get(MiniJson.Get(MiniJson.Get(m, "parts"), "kunai_minato"), "mouth");
            // Position and rotation are read separately, so either one can change while the other
            // keeps its default.
            if (MiniJson.Vec3(MiniJson.Get(mo, "position_from_neck_bone"), out var pos)) KunaiMouth = pos;
            if (MiniJson.Floats(MiniJson.Get(mo, "rotation_xyzw"), out var q) && q.Length >= 4) KunaiMouthRot = new Quaternion(q[0], q[1], q[2], q[3]);
        }
        catch (Exception e) { NRPlugin.Log.LogWarning("model/selbezo_sp_props kunai: " + e.Message); }
    }
    /// <summary>
    /// Keeps only the names that have a .gjm file in the folder, in the given order. It returns
    /// null when none are present.
    /// </summary>
    static string[] ExtrasIn(string dir, params string[] names)
    {
        var e = names.Where(n => Has(dir, n + ".gjm")).ToArray();
        return e.Length == 0 ? null : e;
    }

    // ============================================================= the content build
    public static List<UnitBlueprint> Build(GameObject humanoid, UnitBlueprint template, GameObject moveTemplate)
    {
        // Receives only SixPaths and NoAvatar, so callers get at most two blueprints.
        var made = new List<UnitBlueprint>();

        // Both body.gjm and head.gjm must exist before any loading happens.
        OwnModel = Has(Dir, "body.gjm") && Has(Dir, "head.gjm");
        // The Six Paths face set is used only when its eyes texture exists; otherwise the pack
        // falls back to the face_nr_ prefix and marks.
        OwnFace = OwnModel && JAssets.Has("tex/face_sn_eyes_0.png");
        if (OwnModel)
        {
            P1 = HeroModel.LoadPack(new HeroModel.PackSpec
            {
                Key = "selbezo_sp", Dir = Dir, Atlas = "selbezo_sp_atlas.png",
                FacePrefix = OwnFace ? "face_sn_" : "face_nr_",
                MarkTex = OwnFace ? "face_sn_marks.png" : "face_nr_marks.png",
                PropDir = PropDir, Hands = Hands, PropNames = new[] { "staff_r", "staff_l", "orb", "kunai_minato" },
                Extras = ExtrasIn(Dir, "cloak"), GlowTex = "selbezo_sp_glow.png",
                Glow = 0.6f,
                Scale = 1f, Sway = true,
            });
            ReadKunai();
        }
        // This covers both a missing model and a LoadPack that returns null. Either way nothing is
        // registered and Kurama is never loaded.
        if (P1 == null)
        {
            NRPlugin.Log.LogWarning("Six Paths Selbezo's model files not found (assets/model/selbezo_sp): he is left out.");
            return made;
        }
        // Kurama is optional: a missing folder leaves Kurama null, and the build goes on.
        LoadKurama();

        // Each Icon call passes the unit's own icon path first and an older Selbezo icon path
        // second.
        var icon = SelbezoContent.Icon("icons/unit_selbezo_sp.png", "icons/unit_selbezo.png");
        // Registers every Spec below, hidden ones included, under the "sn" key.
        SelbezoContent.AddMoves(Specs, moveTemplate, "sn", icon);

        SnBase = HeroModel.BuildBaseFrom(humanoid, 405, "Six Paths Selbezo", () => P1, false, typeof(SnLook), "selbezo_sp");
        // The base is built with id 405, and the fists take 401 to 404, next to the unit ids 410
        // to 412.
        DB.AddUnitBase(SnBase, DB.Id(405));

        var fistTex = SelbezoContent.Icon("icons/weapon_fist_selbezo_sp.png", "icons/weapon_fist_selbezo.png");
        var fist = SelbezoContent.MakeFist(template.RightWeapon, "Six Paths Fist (Right)", DB.Id(401), fistTex, 280f, 2.1f);
        var fist2 = SelbezoContent.MakeFist(template.LeftWeapon, "Six Paths Fist (Left)", DB.Id(402), fistTex, 280f, 2.1f);
        // The clone fists reuse the same templates and texture but pass lower values and a
        // trailing false.
        var cfist = SelbezoContent.MakeFist(template.RightWeapon, "Six Paths Clone Fist (Right)", DB.Id(403), fistTex, 150f, 2.0f, false);
        var cfist2 = SelbezoContent.MakeFist(template.LeftWeapon, "Six Paths Clone Fist (Left)", DB.Id(404), fistTex, 150f, 2.0f, false);
        Loc.Add("Six Paths Fist (Right)", "六道之拳（右）", "六道の拳（右）");
        Loc.Add("Six Paths Fist (Left)", "六道之拳（左）", "六道の拳（左）");

        // The moves array has 11 ids, starting with the hidden intro 438. The avatar array holds
        // the six Kurama moves.
        int[] moves = { 438, 420, 421, 422, 423, 424, 425, 426, 427, 428, 429 }, avatar = { 431, 432, 433, 434, 435, 439 };
        // SixPaths gets 19 ids in this order: the 11 moves, Phase 2 (430), the six avatar moves
        // and Kunitsukami (436).
        SixPaths = SelbezoContent.MakeUnit(template, "JJK_SixPathsSelbezo", "Six Paths Selbezo", 410,
            icon, SnBase, fist, fist2, moves.Concat(new[] { 430 }).Concat(avatar).Concat(new[] { 436 }).ToArray(),
            9000f, 38000, 1f, 1.9f, 1.6f,
            "Selbezo with the power of the Sage of Six Paths: a glowing cloak, nine Truth-Seeking Balls behind him, staffs, shields and Rasenshuriken made of them, and he flies. Hurt, Kurama's giant chakra avatar forms round him and fights for him; at the end three avatars become one with three faces and six arms.", 2.2f);
        made.Add(SixPaths);

        // NoAvatar reuses the base and fists but gets only the 11 moves, with no 430, avatar or
        // 436 ids.
        NoAvatar = SelbezoContent.MakeUnit(template, "JJK_SixPathsSelbezoNoAvatar", "Six Paths Selbezo (No Avatar)", 411,
            SelbezoContent.Icon("icons/unit_selbezo_sp_p1.png", "icons/unit_selbezo_sp.png"), SnBase, fist, fist2, moves,
            7000f, 26000, 1f, 1.9f, 1.6f,
            "Six Paths Selbezo without Kurama's avatar: the Truth-Seeking Balls, the staffs, the chakra arms and his Rasenshuriken.", 2.2f);
        made.Add(NoAvatar);

        // The clone has only Taijutsu (420) and the hidden clone Rasengan (437).
        Clone = SelbezoContent.MakeUnit(template, "JJK_SixPathsShadowClone", "Six Paths Shadow Clone", 412,
            SelbezoContent.Icon("icons/unit_shadow_clone_sp.png", "icons/unit_selbezo_sp.png"), SnBase, cfist, cfist2,
            new[] { 420, 437 }, 650f, 400, 1f, 2f, 1.5f,
            "A golden shadow clone of Six Paths Selbezo: it fights with a Rasengan and is gone in a puff of smoke.", 2.2f);

        // The English name is the key, followed by the Chinese and Japanese names.
        Loc.Add("Six Paths Selbezo", "六道鸣人", "六道ナルト");
        Loc.Add("Six Paths Selbezo (No Avatar)", "六道鸣人（无九喇嘛化身）", "六道ナルト（九喇嘛の化身なし）");
        Loc.Add("Six Paths Shadow Clone", "六道影分身", "六道の影分身");
        // The summary reports found or MISSING for the model, face, avatar and the "sn_idle" and
        // "ka_idle" animation clips.
        NRPlugin.Log.LogInfo(string.Format("Six Paths Selbezo: {0} units, {1} moves, model {2}, face {3}, ",
            made.Count, Specs.Length, OwnModel ? "found" : "MISSING", OwnFace ? "found" : "MISSING")
            + "avatar " + (OwnKurama ? "found" : (Kurama != null ? "stand-in" : "MISSING"))
            + ", clips " + (AnimClip.Has("sn_idle") ? "found" : "MISSING")
            + ", avatar clips " + (AnimClip.Has("ka_idle") ? "found" : "MISSING"));
        return made;
    }

    /// <summary>
    /// Sets OwnKurama and, when body.gjm exists, loads Kurama's pack with the sword prop from the
    /// susanoo props folder.
    /// </summary>
    private static void LoadKurama()
    {
        // model/kurama_avatar/: Kurama with his own hand set, shouldering the susanoo sword prop.
        OwnKurama = Has(KuramaDir, "body.gjm");
        if (OwnKurama)
        {
            // The extras are tails and markings. If kunitsukami_heads.gjm exists, the heads and
            // the three arm poses are added; otherwise only the single kunitsukami part is.
            // ExtrasIn then drops any of these without a file. Bind comes from the rest positions
            // that Rest reads.
            Kurama = HeroModel.LoadPack(new HeroModel.PackSpec
            {
                Key = "kurama_avatar", Dir = KuramaDir, Atlas = "kurama_avatar_atlas.png",
                FacePrefix = "face_ka_", MarkTex = "face_ka_marks.png",
                Hands = KuramaHands, Extras = ExtrasIn(KuramaDir, new[] { "tails", "markings" }.Concat(Has(KuramaDir, "kunitsukami_heads.gjm") ? KuniParts.Skip(1) : KuniParts.Take(1)).ToArray()),
                Scale = KuramaScale, Sway = true, Bind = HeroModel.MovedBind(Rest(KuramaDir)),
                PropDir = "model/susanoo/props", PropNames = new[] { "sword" },
            });
            if (Kurama != null && Kurama.Props.TryGetValue("sword", out var kp))
            {
                // The sword's bone is set to -1 and given a fixed offset after loading, replacing
                // whatever the loader assigned.
                kp.Bone = -1; kp.Offset = new Vector3(-0.01f, -0.040f, 0.075f);
                string kpAtlas = "model/susanoo/props/susanoo_atlas.png";
                // The material is replaced only when the susanoo atlas exists; otherwise the
                // loaded material stays.
                if (JAssets.Has(kpAtlas)) kp.Mat = HeroModel.Std(JAssets.Tex(kpAtlas, true, TextureWrapMode.Clamp, false), "kurama_sword", 0.30f, 0.080f);
            }
        }
    }

// ------------------------------------------------------- the sage's own abilities
    internal static readonly SelbezoContent.Spec[] Specs = {
        new SelbezoContent.Spec { Name = "Six Paths Taijutsu", Icon = "icons/ab_sn_taijutsu", Id = 420, Cost = 2000, Behaviour = typeof(SnTaijutsuAbility), Ch = "六道体术", Ja = "六道体術" },
        new SelbezoContent.Spec { Name = "Truth-Seeking Ball Barrage", Icon = "icons/ab_sn_orbs", Id = 421, Cost = 4000, Behaviour = typeof(SnOrbBarrageAbility), Ch = "求道玉连射", Ja = "求道玉連射" },
        new SelbezoContent.Spec { Name = "Truth-Seeking Staffs", Icon = "icons/ab_sn_staffs", Id = 422, Cost = 2500, Behaviour = typeof(SnStaffAbility), Ch = "求道玉之棒", Ja = "求道玉の棒" },
        new SelbezoContent.Spec { Name = "Tailed Beast Chakra Arms", Icon = "icons/ab_sn_arms", Id = 423, Cost = 4500, Behaviour = typeof(SnChakraArmsAbility), Ch = "尾兽查克拉之臂", Ja = "尾獣チャクラの腕" },
        new SelbezoContent.Spec { Name = "Six Paths Senjutsu: Rasenshuriken", Icon = "icons/ab_sn_rshuriken", Id = 424, Cost = 8000, Behaviour = typeof(SnRasenshurikenAbility), Ch = "六道仙术·螺旋手里剑", Ja = "六道仙術・螺旋手裏剣" },
        new SelbezoContent.Spec { Name = "Lava Release: Rasenshuriken", Icon = "icons/ab_sn_lava", Id = 425, Cost = 6000, Behaviour = typeof(SnLavaShurikenAbility), Ch = "熔遁·螺旋手里剑", Ja = "熔遁・螺旋手裏剣" },
        new SelbezoContent.Spec { Name = "Shadow Clones (Six Paths)", Icon = "icons/ab_sn_clones", Id = 426, Cost = 4000, Behaviour = typeof(SnShadowCloneAbility), Ch = "影分身（六道）", Ja = "影分身（六道）" },
        new SelbezoContent.Spec { Name = "Chakra Transfer", Icon = "icons/ab_sn_transfer", Id = 427, Cost = 3500, Behaviour = typeof(SnChakraTransferAbility), Ch = "查克拉传递", Ja = "チャクラ譲渡" },
        new SelbezoContent.Spec { Name = "Flight Dash", Icon = "icons/ab_sn_dash", Id = 428, Cost = 3000, Behaviour = typeof(SnFlightDashAbility), Ch = "飞行突击", Ja = "飛行突撃" },
        new SelbezoContent.Spec { Name = "Six Paths Flight", Icon = "icons/ab_sn_flight", Id = 429, Cost = 1000, Behaviour = typeof(SnFlightAbility), Ch = "六道飞行", Ja = "六道飛行" },
        new SelbezoContent.Spec { Name = "Phase 2: Kurama Avatar", Icon = "icons/ab_sk_phase2", Id = 430, Cost = 9000, Behaviour = typeof(SnAvatarAbility), Ch = "第二阶段：九喇嘛化身", Ja = "第二形態：九喇嘛の化身" },
        new SelbezoContent.Spec { Name = "Kurama: Claw Swipe", Icon = "icons/ab_sk_claw", Id = 431, Cost = 2500, Behaviour = typeof(SkClawAbility), Ch = "九喇嘛：巨爪横扫", Ja = "九喇嘛：巨爪薙ぎ" },
        new SelbezoContent.Spec { Name = "Kurama: Punch Slam", Icon = "icons/ab_sk_slam", Id = 432, Cost = 5000, Behaviour = typeof(SkSlamAbility), Ch = "九喇嘛：重拳砸地", Ja = "九喇嘛：拳の叩きつけ" },
        new SelbezoContent.Spec { Name = "Kurama: Tail Sweep", Icon = "icons/ab_sk_tails", Id = 433, Cost = 4000, Behaviour = typeof(SkTailSweepAbility), Ch = "九喇嘛：尾扫", Ja = "九喇嘛：尾払い" },
        new SelbezoContent.Spec { Name = "Kurama: Tailed Beast Ball", Icon = "icons/ab_sk_ball", Id = 434, Cost = 8000, Behaviour = typeof(SkBeastBallAbility), Ch = "九喇嘛：尾兽玉", Ja = "九喇嘛：尾獣玉" },
        new SelbezoContent.Spec { Name = "Kurama: Tailed Beast Ball Rasenshuriken", Icon = "icons/ab_sk_rshuriken", Id = 435, Cost = 10000, Behaviour = typeof(SkBeastShurikenAbility), Ch = "九喇嘛：尾兽玉螺旋手里剑", Ja = "九喇嘛：尾獣玉螺旋手裏剣" },
        new SelbezoContent.Spec { Name = "Kurama: Roar", Icon = "icons/ab_sk_roar", Id = 439, Cost = 4000, Behaviour = typeof(SkRoarAbility), Ch = "九喇嘛：咆哮", Ja = "九喇嘛：咆哮" },
        new SelbezoContent.Spec { Name = "Six Paths: Kunitsukami", Icon = "icons/ab_sk_kunitsukami", Id = 436, Cost = 15000, Behaviour = typeof(SkKunitsukamiAbility), Ch = "六道·国造神", Ja = "六道・国造神" },
        new SelbezoContent.Spec { Name = "Six Paths Clone Rasengan", Icon = "icons/ab_nr_rasengan", Id = 437, Cost = 0, Behaviour = typeof(SnCloneRasenganAbility), Ch = "螺旋丸（六道分身）", Ja = "螺旋丸（六道分身）", Hidden = true },
        new SelbezoContent.Spec { Name = "Six Paths Entrance", Icon = "icons/ab_sn_orbs", Id = 438, Cost = 0, Behaviour = typeof(SnIntroAbility), Ch = "六道登场", Ja = "六道登場", Hidden = true },
    };
}
