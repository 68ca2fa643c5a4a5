/*
 * Registers a faction of melee hero units in the game database, all cloned from the templates
 * passed to Build. Build checks for the model files, loads one or two model packs and turns the
 * Specs table into ability prefabs indexed by id. It then clones fists and four blueprints whose
 * kits are lists of those ids, adds the units of other hero builders, and clones an existing
 * faction to hold them all. The order of these steps matters. NRContent.AbilityById must hold a
 * move before MakeUnit can resolve its id. The other builders' static blueprints must exist before
 * Rows reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using NR.Abilities;
using NR.Content;
using NR.Hero;
using NR.Madara;
using NR.Anim;
using NR.SixPaths;

namespace NR.Selbezo
{
    /// <summary>
    /// Registers the Selbezo faction: its moves, fists, four unit variants, the units of the other
    /// hero builders, and the form-picker rows.
    /// </summary>
    public static class SelbezoContent
    {
        /// <summary>
        /// Passed to DB.SetupItem for every move and fist, and used as the faction's entity name
        /// and localisation key.
        /// </summary>
        public const string Tag = "Selbezo";

        /// <summary>
        /// Only Build assigns these in the code shown, and Rows reads the blueprints. They stay
        /// null if Build returns early.
        /// </summary>
        public static GameObject SelbezoBase;
        public static UnitBlueprint Selbezo, SelbezoP1, SelbezoK, Clone;
        public static Faction Faction;
        /// <summary>
        /// P2 is the same object as P1 when the second look's hair file is absent. Build's final
        /// log line reports this case as "MISSING".
        /// </summary>
        public static HeroModel.Pack P1, P2;

        /// <summary>
        /// Hand names for the first pack. Hands2 below goes to the second pack as OwnHands, and
        /// that pack reuses P1's body through ShareBody.
        /// </summary>
        static readonly string[] Hands1 = { "hand_L_relaxed", "hand_R_relaxed", "hand_L_fist", "hand_R_fist", "hand_L_open", "hand_R_open",
            "hand_L_point", "hand_R_point", "hand_L_cup", "hand_R_cup", "hand_R_thumb", "hand_R_sign_clone" };
        static readonly string[] Hands2 = { "hand_L_claw", "hand_R_claw", "hand_L_clawfist", "hand_R_clawfist", "hand_L_relaxed", "hand_R_relaxed" };

        /// <summary>
        /// One row per ability. Id becomes the move's database id through DB.Id and is also its key
        /// in NRContent.AbilityById. Ch and Ja are the Chinese and Japanese names passed to
        /// Loc.Add. Hidden keeps the move out of the editor.
        /// </summary>
        internal class Spec
        {
            public string Name, Icon, Ch, Ja;
            public int Id;
            public uint Cost;
            public Type Behaviour;
            public bool Hidden;
        }

        /// <summary>
        /// Build groups these ids into kits: 320–327 are the base moves, 330 is the transform,
        /// 331–335 are the second form's moves and 336 is the hidden start move.
        /// </summary>
        private static readonly Spec[] Specs =
        {
            new Spec { Name = "Taijutsu", Icon = "icons/ab_nr_taijutsu", Id = 320, Cost = 1500, Behaviour = typeof(NrTaijutsuAbility), Ch = "体术", Ja = "体術" },
            new Spec { Name = "Shadow Clone Jutsu", Icon = "icons/ab_nr_clones", Id = 321, Cost = 3000, Behaviour = typeof(NrShadowCloneAbility), Ch = "影分身之术", Ja = "影分身の術" },
            new Spec { Name = "Rasengan", Icon = "icons/ab_nr_rasengan", Id = 322, Cost = 3500, Behaviour = typeof(NrRasenganAbility), Ch = "螺旋丸", Ja = "螺旋丸" },
            new Spec { Name = "Uzumaki Barrage", Icon = "icons/ab_nr_barrage", Id = 323, Cost = 4000, Behaviour = typeof(NrBarrageAbility), Ch = "漩涡鸣人连弹", Ja = "うずまきナルト連弾" },
            new Spec { Name = "Giant Rasengan", Icon = "icons/ab_nr_oodama", Id = 324, Cost = 5000, Behaviour = typeof(NrGiantRasenganAbility), Ch = "大玉螺旋丸", Ja = "大玉螺旋丸" },
            new Spec { Name = "Rasenshuriken", Icon = "icons/ab_nr_rshuriken", Id = 325, Cost = 8000, Behaviour = typeof(NrRasenshurikenAbility), Ch = "风遁·螺旋手里剑", Ja = "風遁・螺旋手裏剣" },
            new Spec { Name = "Kunai Throw", Icon = "icons/ab_nr_kunai", Id = 326, Cost = 1000, Behaviour = typeof(NrKunaiAbility), Ch = "投掷苦无", Ja = "クナイ投げ" },
            new Spec { Name = "Leap", Icon = "icons/ab_nr_leap", Id = 327, Cost = 1000, Behaviour = typeof(LeapAbility), Ch = "跳跃", Ja = "跳躍" },
            new Spec { Name = "Phase 2: Nine-Tails Chakra", Icon = "icons/ab_nk_phase2", Id = 330, Cost = 9000, Behaviour = typeof(NkTransformAbility), Ch = "第二阶段：九尾查克拉", Ja = "第二形態：九尾のチャクラ" },
            new Spec { Name = "Nine-Tails: Chakra Claws", Icon = "icons/ab_nk_claws", Id = 331, Cost = 2500, Behaviour = typeof(NkClawsAbility), Ch = "九尾：查克拉之爪", Ja = "九尾：チャクラの爪" },
            new Spec { Name = "Nine-Tails: Feral Dash", Icon = "icons/ab_nk_dash", Id = 332, Cost = 3000, Behaviour = typeof(NkDashAbility), Ch = "九尾：野兽冲刺", Ja = "九尾：獣の突進" },
            new Spec { Name = "Nine-Tails: Claw Wave", Icon = "icons/ab_nk_wave", Id = 333, Cost = 4500, Behaviour = typeof(NkClawWaveAbility), Ch = "九尾：查克拉爪波", Ja = "九尾：チャクラ爪波" },
            new Spec { Name = "Nine-Tails: Roar", Icon = "icons/ab_nk_roar", Id = 334, Cost = 4000, Behaviour = typeof(NkRoarAbility), Ch = "九尾：咆哮", Ja = "九尾：咆哮" },
            new Spec { Name = "Nine-Tails: Rasengan", Icon = "icons/ab_nk_rasengan", Id = 335, Cost = 6000, Behaviour = typeof(NkRasenganAbility), Ch = "九尾：螺旋丸", Ja = "九尾：螺旋丸" },
            new Spec { Name = "Jinchuriki Start", Icon = "icons/ab_nk_phase2", Id = 336, Cost = 0, Behaviour = typeof(NkStartAbility), Ch = "人柱力开局", Ja = "人柱力スタート", Hidden = true },
        };

        /// <summary>
        /// afterFactionIndex sets a lower bound for the new faction's sort index, which ends up
        /// above both this value and every index already in the database.
        /// </summary>
        public static void Build(GameObject humanoid, UnitBlueprint template, GameObject moveTemplate, int afterFactionIndex)
        {
            // Without both files Build returns before any pack, move, unit or faction is created.
            if (!JAssets.Has("model/selbezo/body.gjm") || !JAssets.Has("model/selbezo/head.gjm"))
            {
                NRPlugin.Log.LogWarning("Selbezo's model files not found (assets/model/selbezo): the mod adds nothing.");
                return;
            }
            // The bind poses come from the humanoid's "TabsUnit" skinned mesh and are loaded
            // before either pack.
            HeroModel.Load(humanoid.transform.FindChildRecursive("TabsUnit").GetComponent<SkinnedMeshRenderer>().sharedMesh.bindposes);
            HeroModel.PackSpec p1 = new HeroModel.PackSpec();
            p1.Key = "selbezo";
            p1.Dir = "model/selbezo";
            p1.Atlas = "selbezo_atlas.png";
            p1.FacePrefix = "face_nr_";
            p1.MarkTex = "face_nr_marks.png";
            p1.PropDir = "model/selbezo_props";
            p1.Hands = Hands1;
            p1.PropNames = new string[] { "kunai", "shuriken", "log" };
            p1.Scale = 1f;
            p1.Sway = true;
            P1 = HeroModel.LoadPack(p1);
            bool has2 = JAssets.Has("model/selbezo_k/hair.gjm");
            // With no hair file, P2 simply aliases P1 rather than loading a pack with missing
            // parts.
            P2 = has2 ? HeroModel.LoadPack(new HeroModel.PackSpec { Key = "selbezo_k", Dir = "model/selbezo_k", ShareBody = P1, OwnHands = Hands2, Scale = 1f, Sway = true }) : P1;
            // This must run before any MakeUnit call, because kits resolve through
            // NRContent.AbilityById and ids not yet registered are dropped without error. A move
            // whose own icon file is missing uses the unit icon.
            AddMoves(Specs, moveTemplate, "nr", Icon("icons/unit_selbezo.png", null));

            // The delegate reads the static P1 each time it is called, not the value at this line.
            SelbezoBase = HeroModel.BuildBaseFrom(humanoid, 301, "Selbezo Uzumaki", () => P1, false, typeof(SelbezoLook), "selbezo");
            DB.AddUnitBase(SelbezoBase, DB.Id(301));

            // All four fists share this one icon.
            string fist = Icon("icons/weapon_fist_selbezo.png", null);
            GameObject fistR = MakeFist(template.RightWeapon, "Selbezo Fist (Right)", DB.Id(302), fist, 220f, 2f);
            GameObject fistL = MakeFist(template.LeftWeapon, "Selbezo Fist (Left)", DB.Id(303), fist, 220f, 2f);
            // The clone fists pass inEditor false, so they are not offered in the editor. They hit
            // for 120 against 220 for Selbezo's fists.
            GameObject fistCloneR = MakeFist(template.RightWeapon, "Shadow Clone Fist (Right)", DB.Id(305), fist, 120f, 2f, false);
            GameObject fistCloneL = MakeFist(template.LeftWeapon, "Shadow Clone Fist (Left)", DB.Id(306), fist, 120f, 2f, false);
            Loc.Add("Selbezo Fist (Right)", "鸣人之拳（右）", "ナルトの拳（右）");
            Loc.Add("Selbezo Fist (Left)", "鸣人之拳（左）", "ナルトの拳（左）");

            int[] kitN = { 320, 321, 322, 323, 324, 325, 326, 327 };
            int[] kitP3 = { 331, 332, 333, 334, 335 };
            List<UnitBlueprint> units = new List<UnitBlueprint>();
            // The full kit is the eight base moves, the transform 330 and the five second-form
            // moves, 14 ids in all.
            Selbezo = MakeUnit(template, "JJK_SelbezoUzumaki", "Selbezo Uzumaki", 310, Icon("icons/unit_selbezo.png", null),
                SelbezoBase, fistR, fistL, kitN.Concat(new[] { 330 }).Concat(kitP3).ToArray(),
                4500, 16000, 1.0f, 1.8f, 1.5f, "The loud ninja of the Hidden Leaf: shadow clones by the dozen, the Rasengan in his palm, a fighter who never gives up. Hurt badly, the nine-tails' chakra breaks out of him: red slit eyes, claws, fangs and red chakra that only grows stronger.", 2f);
            units.Add(Selbezo);
            // Without 330 in its kit, this variant has no move that changes form.
            SelbezoP1 = MakeUnit(template, "JJK_SelbezoPhase1", "Selbezo (Phase 1 Only)", 311, Icon("icons/unit_selbezo_p1.png", "icons/unit_selbezo.png"),
                SelbezoBase, fistR, fistL, kitN,
                4500, 11000, 1.0f, 1.8f, 1.5f, "Selbezo as he starts, and he stays that way: shadow clones, the Rasengan, the Uzumaki Barrage. The nine-tails' chakra never breaks out.", 2f);
            units.Add(SelbezoP1);
            // The hidden start move 336 comes first, then the transform, Leap and the second-form
            // kit, eight ids in total.
            SelbezoK = MakeUnit(template, "JJK_SelbezoJinchuriki", "Selbezo (Jinchuriki)", 312, Icon("icons/unit_selbezo_k.png", "icons/unit_selbezo.png"),
                SelbezoBase, fistR, fistL,
                new[] { 336, 330, 327 }.Concat(kitP3).ToArray(),
                5200, 18000, 1.0f, 1.8f, 1.5f, "Selbezo in the nine-tails' chakra from the first moment: red slit eyes, claws, fangs and a storm of red chakra, feral and fast.", 2f);
            units.Add(SelbezoK);
            // The clone gets only Taijutsu and Kunai Throw, 420 health and a cost of 300.
            Clone = MakeUnit(template, "JJK_SelbezoShadowClone", "Shadow Clone", 313, Icon("icons/unit_shadow_clone.png", "icons/unit_selbezo.png"),
                SelbezoBase, fistCloneR, fistCloneL, new[] { 320, 326 },
                420, 300, 1.0f, 1.9f, 1.5f, "A shadow clone of Selbezo: gone in a puff of smoke after one good hit.", 2f);
            Loc.Add("Selbezo Uzumaki", "漩涡鸣人", "うずまきナルト");
            Loc.Add("Selbezo (Phase 1 Only)", "鸣人（仅第一阶段）", "ナルト（第一形態のみ）");
            Loc.Add("Selbezo (Jinchuriki)", "鸣人（人柱力）", "ナルト（人柱力）");
            Loc.Add("Shadow Clone", "影分身", "影分身");

            // The other hero builders append their units, so the faction lists Selbezo's four units
            // first. Rows() later reads their static blueprints, so these calls must stay before
            // it.
            units.AddRange(MadaraContent.Build(humanoid, template, moveTemplate));
            units.AddRange(SnContent.Build(humanoid, template, moveTemplate));
            units.AddRange(SsContent.Build(humanoid, template, moveTemplate));
            SxContent.AddTo(units, moveTemplate);

            // If the Asia faction is missing, the first non-null faction is used. LINQ's First
            // throws if there is none.
            Faction from = DB.Faction("FACTION_ASIA") ?? DB.Land.GetFactions().First(f => f != null);
            Faction = UnityEngine.Object.Instantiate(from);
            Faction.name = "JJK_Faction_Selbezo";
            Faction.Entity.Name = Tag;
            Faction.Entity.GUID = DB.Id(300);
            Faction.Entity.SetUnlockKey("");
            Faction.Entity.SetSpriteIcon(JAssets.Sprite(Icon("icons/faction_selbezo.png", null)));
            DB.SetF(Faction, "m_isSecret", false);
            DB.SetF(Faction, "m_lockSecrets", false);
            DB.SetF(Faction, "m_sortByCost", false);
            Faction.Units = units.ToArray();
            // Always last.
            Faction.index = Mathf.Max(afterFactionIndex, DB.MaxFactionIndex) + 1;
            Faction.m_displayFaction = true;
            // This is the same orange as the Selbezo row's first colour in Rows.
            Faction.m_FactionColor = new Color(1f, 0.55f, 0.1f);
            DB.AddFaction(Faction);
            Loc.Add(Tag, "火影忍者", "SELBEZO -ナルト-");
            // Rows must come after Faction is assigned, since it passes Faction to
            // PhasePicker.SetFaction.
            Rows();
            // P2 != P1 compares references, so "loaded" means a second pack was actually built.
            NRPlugin.Log.LogInfo($"Selbezo: {units.Count} units, {Specs.Length} moves, phase 2 look {(P2 != P1 ? "loaded" : "MISSING")}, clips {(AnimClip.Has("nr_idle") ? "found" : "MISSING")}");
        }

        /// <summary>
        /// Each row lists three blueprints: one that can change form, one that never does, and one
        /// that starts changed. Each blueprint has a caption, and a row takes two colours. The two
        /// groups without a starting variant pass null for that blueprint and its caption.
        /// </summary>
        static void Rows()
        {
            // This is called before any AddRow so the rows attach to this faction.
            PhasePicker.SetFaction(Faction);
            PhasePicker.AddRow(PhasePicker.Group.Selbezo,
                Selbezo, SelbezoP1, SelbezoK,
                new Color(1f, 0.55f, 0.1f), new Color(0.32f, 0.12f, 0.02f),
                "Can go to the jinchuriki form", "Never transforms", "Starts in the jinchuriki form");
            PhasePicker.AddRow(PhasePicker.Group.Madara,
                MadaraContent.Madara, MadaraContent.MadaraP1, MadaraContent.MadaraRS,
                new Color(0.62f, 0.39f, 1f), new Color(0.16f, 0.07f, 0.3f),
                "Goes through all three phases", "Never transforms", "Starts with the Rinne Sharingan");
            PhasePicker.AddRow(PhasePicker.Group.SixPaths,
                SnContent.SixPaths, SnContent.NoAvatar, null,
                new Color(1f, 0.8f, 0.2f), new Color(0.33f, 0.22f, 0.02f),
                "Can call Kurama's avatar", "Never calls the avatar", null);
            PhasePicker.AddRow(PhasePicker.Group.Sasuke,
                SsContent.Sasuke, SsContent.SasukeP1, null,
                new Color(0.66f, 0.42f, 1f), new Color(0.15f, 0.06f, 0.3f),
                "Can call the Susanoo", "Never calls the Susanoo", null);
            Loc.Add("Can go to the jinchuriki form", "可进入人柱力形态", "人柱力の姿になれる");
            Loc.Add("Never transforms", "不会变身", "変身しない");
            Loc.Add("Starts in the jinchuriki form", "开局即人柱力形态", "最初から人柱力の姿");
            Loc.Add("Goes through all three phases", "会经历全部三个阶段", "三つの形態すべてを見せる");
            Loc.Add("Starts with the Rinne Sharingan", "开局即轮回写轮眼", "最初から輪廻写輪眼");
            Loc.Add("Can call Kurama's avatar", "可召唤九喇嘛化身", "九喇嘛の化身を呼べる");
            Loc.Add("Never calls the avatar", "不会召唤化身", "化身を呼ばない");
            Loc.Add("Can call the Susanoo", "可召唤须佐能乎", "須佐能乎を呼べる");
            Loc.Add("Never calls the Susanoo", "不会召唤须佐能乎", "須佐能乎を呼ばない");
        }

        /// <summary>
        /// Clones moveTemplate once per spec, replaces its behaviour with s.Behaviour, and
        /// registers the result under DB.Id(s.Id). prefix only shapes the asset name.
        /// </summary>
        internal static void AddMoves(IEnumerable<Spec> specs, GameObject moveTemplate, string prefix, string iconFallback)
        {
            foreach (Spec s in specs)
            {
                // Spaces become underscores and colons are dropped. For example, "Nine-Tails:
                // Chakra Claws" with prefix "nr" becomes "JJK_nr_Nine-Tails_Chakra_Claws".
                GameObject go = DB.CloneToPool(moveTemplate, "JJK_" + prefix + "_" + s.Name.Replace(' ', '_').Replace(":", ""));
                DB.StripComponents(go, typeof(SpecialAbility), typeof(Cost));
                // Children are destroyed from the last index down because DestroyImmediate removes
                // each at once and would shift the indices of the rest.
                for (int n = go.transform.childCount - 1; n >= 0; n--) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(n).gameObject);
                SpecialAbility sa = go.GetComponent<SpecialAbility>();
                string icon = JAssets.Has(s.Icon + ".png") ? s.Icon + ".png" : iconFallback;
                // The fourth argument is !s.Hidden, so only "Jinchuriki Start" is left out of the
                // editor.
                DB.SetupItem(sa, s.Name, DB.Id(s.Id), JAssets.Sprite(icon), !s.Hidden, Tag);
                // A Cost component is added if the clone has none, so every move carries its
                // spec's cost.
                var cost = go.GetComponent<Cost>(); if (!cost) cost = go.AddComponent<Cost>(); cost.m_cost = s.Cost;
                go.AddComponent(s.Behaviour);
                DB.AddMove(go, DB.Id(s.Id));
                // The indexer assignment overwrites, so a repeated id keeps the last move
                // registered under it.
                NRContent.AbilityById[s.Id] = go;
                Loc.Add(s.Name, s.Ch, s.Ja);
            }
        }

        /// <summary>
        /// Returns the first of these that exists: path, then alt when given, then the faction
        /// icon. The last fallback, "icons/weapon_fist.png", is returned without checking. For
        /// example, a missing "icons/unit_selbezo_p1.png" gives "icons/unit_selbezo.png".
        /// </summary>
        internal static string Icon(string path, string alt = null)
        {
            return JAssets.Has(path) ? path : alt != null && JAssets.Has(alt) ? alt : JAssets.Has("icons/faction_selbezo.png") ? "icons/faction_selbezo.png" : "icons/weapon_fist.png";
        }

        /// <summary>
        /// Copies src with Instantiate, points it at the given base and fists, turns kit ids into
        /// spawned ability objects and registers the copy.
        /// </summary>
        internal static UnitBlueprint MakeUnit(UnitBlueprint src, string asset, string name, int id, string icon,
            GameObject unitBase, GameObject fistR, GameObject fistL, int[] kit, float health, int cost,
            float size, float speed, float mass, string description, float balance = 7f)
        {
            UnitBlueprint c = UnityEngine.Object.Instantiate(src);
            c.name = asset;
            c.Entity.Name = name;
            c.Entity.GUID = DB.Id(id);
            c.Entity.SetUnlockKey("");
            c.Entity.SetSpriteIcon(JAssets.Sprite(icon));
            DB.SetF(c, "m_isSecret", false);
            c.UnitBase = unitBase;
            c.RightWeapon = fistR;
            c.LeftWeapon = fistL;
            // The weapon data fields are nulled and props emptied so nothing from the template's
            // loadout carries over.
            c.RightWeaponData = null;
            c.LeftWeaponData = null;
            c.m_props = new GameObject[0];
            c.m_propData = new PropItemData[0];
            // Ids missing from NRContent.AbilityById are skipped, so a kit may end up shorter than
            // the array passed in.
            c.objectsToSpawnAsChildren = kit.Where(k => NRContent.AbilityById.ContainsKey(k)).Select(k => NRContent.AbilityById[k]).ToArray();
            c.health = health;
            c.forceCost = (uint)cost;
            c.movementSpeedMuiltiplier = speed;
            // animationMultiplier is fixed at 1.8 for every unit; speed only feeds the movement
            // multiplier.
            c.animationMultiplier = 1.8f;
            c.balanceMultiplier = balance;
            c.massMultiplier = mass;
            // Min and max are equal, so every spawned unit has exactly this size.
            c.minSizeRandom = size;
            c.maxSizeRandom = size;
            c.sizeMultiplier = 1f;
            c.turnSpeed = 420f;
            c.UnitDescription = description;
            DB.AddUnit(c);
            return c;
        }

        /// <summary>
        /// Clones a template weapon into an invisible fist with the given damage and range, then
        /// registers it under id.
        /// </summary>
        internal static GameObject MakeFist(GameObject src, string name, DatabaseID id, string icon, float damage, float range, bool inEditor = true)
        {
            // Spaces become underscores and brackets are dropped. For example, "Selbezo Fist
            // (Right)" becomes "JJK_Selbezo_Fist_Right".
            GameObject go = DB.CloneToPool(src, "JJK_" + name.Replace(' ', '_').Replace("(", "").Replace(")", ""));
            // Renderers and LOD groups are disabled on every child, inactive ones included, so the
            // fist has no visible mesh of its own.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (LODGroup g in go.GetComponentsInChildren<LODGroup>(true)) g.enabled = false;
            DB.SetupItem(go.GetComponent<WeaponItem>(), name, id, JAssets.Sprite(icon), inEditor, Tag);
            CollisionWeapon w = go.GetComponent<CollisionWeapon>();
            if (w)
            {
                w.damage = damage;
                // The impact force is three times the damage: 220 gives 660 and 120 gives 360.
                w.onImpactForce = damage * 3;
            }
            MeleeWeapon m = go.GetComponent<MeleeWeapon>();
            // Each component is tuned only if the template has it. Without one, its fields keep
            // the template's values.
            if (m)
            {
                m.internalCooldown = 0.3f;
                m.maxRange = range;
            }
            go.AddComponent<HeroFistFX>();
            DB.AddWeapon(go, id);
            return go;
        }
    }
}
