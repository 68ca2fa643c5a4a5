/*
 * Registers two custom units with the game's modding library. Two asset bundles embedded as
 * resources are loaded into static fields when the class is first used. Init registers both
 * bundles with a bundle mod and passes every GameObject in them to 预制.Alls. It then builds two
 * pooled humanoid bases, each with a replacement eye spawner and a Chakra component, and creates
 * two blueprints that take those bases back from the pool and dress them with clothing props and
 * per-prop colour data. Every base, move, weapon and clothing item is looked up by key in
 * SLMALoader.SDic, so Init relies on that table already holding those keys; the Edit* and
 * CodeAfterSpawn hooks have empty bodies, and GetStreamSprite turns an embedded image resource
 * into a sprite.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using FhpSLib.BundleModCore;
using OBJImporter;
using System.Reflection;
using System;
using BepInEx;
using SLMA.UPool;
using Landfall.TABS;
using DM;
using Landfall.TABS.AI.Components.Modifiers;
using XFX;
using System.Security.Cryptography;


namespace Selbezo
{
    /// <summary>
    /// Static field initialisers run the first time the class is used, so both bundles below are
    /// already loaded from memory before Init or any other member executes.
    /// </summary>
    public static class UManager
    {
        public static string modname = "Selbezo";

        public static string modder = "NorriRo";

        private static string com;
        

        /// <summary>
        /// Creates or truncates fileName (FileMode.Create) and writes the array as raw bytes.
        /// BinaryWriter.Write(byte[]) adds no length prefix, so the file holds exactly the contents
        /// of the array, and an empty array gives an empty file.
        /// </summary>
        public static void WriteBytesToFile(string fileName, byte[] content)
        {
            FileStream fileStream = new FileStream(fileName, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(fileStream);
            try
            {
                writer.Write(content);
            }
            finally
            {
                fileStream.Close();
                writer.Close();
            }
        }

        /// <summary>
        /// Loaded from an embedded byte array during static initialisation. Init registers it under
        /// the key "selbezo" and reads the first unit's icon, eye model and spawned move from it.
        /// </summary>
        public static UnityEngine.AssetBundle 包 = UnityEngine.AssetBundle.LoadFromMemory(Selbezo.Resources.Resources.selbezo);
        /// <summary>
        /// Second bundle, registered as "narutopro". It supplies the second unit's eye model,
        /// right-hand weapon and all three of its spawned children.
        /// </summary>
        public static UnityEngine.AssetBundle 包2 = UnityEngine.AssetBundle.LoadFromMemory(Selbezo.Resources.Resources.narutopro);


        /// <summary>
        /// This hook and the ones below receive units, props, projectiles, moves and the content
        /// database, but their bodies are empty, so whatever they are given passes through
        /// unchanged.
        /// </summary>
        public static void EditBlueprint(UnitBlueprint unit, DM.LandfallContentDatabase db)
        {
        }


        /// <summary>
        /// Takes a clothing object together with its item, its PropItemData and its index, and
        /// changes none of them.
        /// </summary>
        public static void EditClothes(GameObject cloth, CharacterItem item, PropItemData data, Unit unit, int index, DM.LandfallContentDatabase db)
        {
        }

        public static void EditProjectiles(GameObject proj, ProjectileHit projhit, Unit unit, DM.LandfallContentDatabase db)
        {
        }


        public static void EditCombatMoves(GameObject move, int index, Unit unit, DM.LandfallContentDatabase db)
        {
        }

        public static void CodeAfterSpawn(Unit unit, DM.LandfallContentDatabase db)
        {
        }
        /// <summary>
        /// The order of steps matters. Bundles are registered and loaded before their assets are
        /// enumerated. Both bases are added to MyPool before the blueprints fetch them with
        /// GetObject. The faction created for the first unit is later looked up by name in SLMADic
        /// for the second unit.
        /// </summary>
        public static void Init(DM.LandfallContentDatabase db)
        {
            SLMABundleMod bundleMod = SLMABundleMod.CreatSLMABundleMod("Selbezo", "0.1.0");
            
            bundleMod.AddAssetBundle("selbezo", 包);
            bundleMod.AddAssetBundle("narutopro", 包2);
            bundleMod.LoadAssetBundle("selbezo");
            bundleMod.LoadAssetBundle("narutopro");
            // Every GameObject in both bundles goes through 预制.Alls before any pool object or unit
            // is built.
            foreach (GameObject gameObject in 包.LoadAllAssets<GameObject>())
                预制.Alls(gameObject);
            foreach (GameObject gameObject in 包2.LoadAllAssets<GameObject>())
                预制.Alls(gameObject);


            //卡卡西部分
            GameObject p卡卡西ii = SLMA.UPool.MyPool.AddObject("卡卡西", (GameObject)SLMALoader.SDic["bases"]["Humanoid"], true, HideFlags.DontSave, null, 446849999, true);
            // A new EyeSpawner2 is placed on the same child as the base's EyeSpawner. It copies
            // that spawner's eye object, curve and eye sets, and the original is destroyed once
            // everything has been read from it.
            EyeSpawner2 e卡卡西 = p卡卡西ii.GetComponentInChildren<EyeSpawner>().gameObject.AddComponent<EyeSpawner2>();
            e卡卡西.eyeObject = p卡卡西ii.GetComponentInChildren<EyeSpawner>().eyeObject;
            e卡卡西.eyeSetCurve = p卡卡西ii.GetComponentInChildren<EyeSpawner>().eyeSetCurve;
            e卡卡西.eyeSets = p卡卡西ii.GetComponentInChildren<EyeSpawner>().eyeSets;
            // eyeObject2 comes from the bundle. The next two lines give the meshes under its first
            // and second child the materials of the base eye's first MeshRenderer, so the loaded
            // eye uses the base eye's materials.
            e卡卡西.eyeObject2 = 包.LoadAsset<GameObject>("写轮眼");
            e卡卡西.eyeObject2.transform.GetChild(0).GetChild(0).gameObject.GetComponentInChildren<MeshRenderer>().materials = p卡卡西ii.GetComponentInChildren<EyeSpawner>().eyeObject.GetComponentsInChildren<MeshRenderer>()[0].materials;
            e卡卡西.eyeObject2.transform.GetChild(1).GetChild(0).gameObject.GetComponentInChildren<MeshRenderer>().materials = p卡卡西ii.GetComponentInChildren<EyeSpawner>().eyeObject.GetComponentsInChildren<MeshRenderer>()[0].materials;
            // Once this EyeSpawner is removed, EyeSpawner2 is the only eye spawner left on that
            // child.
            UnityEngine.Object.Destroy(p卡卡西ii.GetComponentInChildren<EyeSpawner>());
            // amount and color are the only Chakra settings made here. This unit gets 100000 and
            // colour (0, 0.8, 0.8), with the same alpha as the second unit.
            Chakra qe卡卡西 = p卡卡西ii.AddComponent<Chakra>();
            qe卡卡西.amount = 100000f;
            qe卡卡西.color = new Color(0f, 0.8f, 0.8f, 0.36078432f);
            // 复制忍者卡卡西 is added to the base object itself, next to Chakra, not to the eye child.
            p卡卡西ii.AddComponent<复制忍者卡卡西>();


            //佐助部分
            GameObject p佐助ii2 = SLMA.UPool.MyPool.AddObject("佐助", (GameObject)SLMALoader.SDic["bases"]["Humanoid"], true, HideFlags.DontSave, null, 44684999, true);
            // Unlike the first base, eyeObject and eyeObject2 both load the same named asset from
            // the second bundle. Only the mesh under its first child receives the base eye
            // materials.
            EyeSpawner2 e佐助 = p佐助ii2.GetComponentInChildren<EyeSpawner>().gameObject.AddComponent<EyeSpawner2>();
            e佐助.eyeObject = 包2.LoadAsset<GameObject>("佐助万花筒");
            e佐助.eyeSetCurve = p佐助ii2.GetComponentInChildren<EyeSpawner>().eyeSetCurve;
            e佐助.eyeSets = p佐助ii2.GetComponentInChildren<EyeSpawner>().eyeSets;
            e佐助.eyeObject2 = 包2.LoadAsset<GameObject>("佐助万花筒");
            e佐助.eyeObject2.transform.GetChild(0).GetChild(0).gameObject.GetComponentInChildren<MeshRenderer>().materials = p佐助ii2.GetComponentInChildren<EyeSpawner>().eyeObject.GetComponentsInChildren<MeshRenderer>()[0].materials;
            // Only this unit sets randomizeEyes; the first unit leaves it untouched.
            e佐助.randomizeEyes = false;
            Chakra qe佐助 = p佐助ii2.AddComponent<Chakra>();
            // 200000 is twice the first unit's amount, with colour (0.6039216, 0, 1) and the same
            // alpha.
            qe佐助.amount = 200000f;
            qe佐助.color = new Color(0.6039216f, 0f, 1f, 0.36078432f);
            UnityEngine.Object.Destroy(p佐助ii2.GetComponentInChildren<EyeSpawner>());


            //卡卡西
            UnitBlueprint c卡卡西 = SLMATool.CreateUnit("旗木卡卡西", null, SLMATool.CreateFaction("火影", null, null, 16496), 包.LoadAsset<Sprite>("卡卡西"));
            // The faction is created inline here, and the second unit later fetches it from
            // SLMADic under the same name, so this blueprint has to be created first.
            c卡卡西.health = 4000f;
            c卡卡西.massMultiplier = 3f;
            c卡卡西.movementSpeedMuiltiplier = 2.5f;
            // The pool name must match the one passed to AddObject above, or the blueprint gets a
            // different base.
            c卡卡西.UnitBase = SLMA.UPool.MyPool.GetObject("卡卡西");
            // Spawned with the unit: a move from the first bundle plus a parry move taken from
            // SDic["moves"].
            c卡卡西.objectsToSpawnAsChildren = new GameObject[] { 包.LoadAsset<GameObject>("雷切"), (GameObject)SLMALoader.SDic["moves"]["SwordArtParry"] };

            // m_props and m_propData are built to the same length, 14 here, with one PropItemData
            // per prop in the same order. Each m_colors array has an m_isTeamColor array of equal
            // length, and all of those flags are false.
            c卡卡西.m_props = new GameObject[] { (GameObject)SLMALoader.SDic["clothes"]["SkullMask002"], (GameObject)SLMALoader.SDic["clothes"]["Asia_Mask001"], (GameObject)SLMALoader.SDic["clothes"]["sporty_headband001"], (GameObject)SLMALoader.SDic["clothes"]["legacy_superpeasant_hair001"], (GameObject)SLMALoader.SDic["clothes"]["Halloween_Vampire_Hair004"], (GameObject)SLMALoader.SDic["clothes"]["western_beard003"]
                ,(GameObject)SLMALoader.SDic["clothes"]["FlaktJacket001"], (GameObject)SLMALoader.SDic["clothes"]["Farmer_Shirt004"], (GameObject)SLMALoader.SDic["clothes"]["Shirt001"], (GameObject)SLMALoader.SDic["clothes"]["MonsterMask001"], (GameObject)SLMALoader.SDic["clothes"]["wilnyl_Gloves002"], (GameObject)SLMALoader.SDic["clothes"]["Ancient_Sandals_Low"], (GameObject)SLMALoader.SDic["clothes"]["evil_cleric_socks001"], (GameObject)SLMALoader.SDic["clothes"]["Ottoman_pants001"] };
            UnitBlueprint blueprint卡卡西 = c卡卡西;

           

            // Most entries keep a zero offset. The exceptions include the sixth prop
            // (western_beard003), which is moved by (0, 0.08, -0.06) and scaled to 1.18 in width
            // and 1.5 in depth, and the tenth prop (MonsterMask001), which is shrunk to (0.2, 0.1,
            // 0.05).
            blueprint卡卡西.m_propData = new PropItemData[]
            {
                new PropItemData
                {
                    // First entry, for SkullMask002: colour 48 in both colour slots, and m_scale
                    // (1, 0.6, 1) squashes it to 60% of its height.
                    m_colors = new int[]
                {
                48,
                48
                },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 0.6f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                48
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                46
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1.05f, 1.2f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                43
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0.002f),
                    m_scale = new Vector3(0.8f, 0.6f, 0.8f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                43
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, -0.03f, -0.01f),
                    m_scale = new Vector3(1f, 0.4f, 0.9f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                43
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0.08f, -0.06f),
                    m_scale = new Vector3(1.18f, 1f, 1.5f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                -1,
                44,
                17
                },
                    m_isTeamColor = new bool[3],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                47
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                47
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                43,
                47
                },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0.035f, 0.075f),
                    m_scale = new Vector3(0.2f, 0.1f, 0.05f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                45
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(0.9f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                46
                },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                42,
                3
                },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                {
                44,
                45
                },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                }
            };

            //佐助
            UnitBlueprint c佐助 = SLMATool.CreateUnit("宇智波佐助", null, (Faction)SLMATool.SLMADic["火影"], GetStreamSprite("佐助.png"));
            // Health is 5500, compared with 4000 for the first unit. Mass and speed multipliers
            // start out the same as the first unit's.
            c佐助.health = 5500f;
            c佐助.massMultiplier = 3f;
            c佐助.movementSpeedMuiltiplier = 2.5f;
            c佐助.UnitBase = SLMA.UPool.MyPool.GetObject("佐助");
            // Unlike the first unit, this one carries weapons: a right-hand weapon from the second
            // bundle and a left-hand throwing weapon from SDic["weapons"].
            c佐助.RightWeapon = 包2.LoadAsset<GameObject>("草稚剑");
            c佐助.LeftWeapon = (GameObject)SLMALoader.SDic["weapons"]["Sensei_Throw_Shuriken"];

            // This multiplies the 3f set above, leaving massMultiplier at 3000.
            c佐助.massMultiplier *= 1000f;
            // Replaces the movement component list with a list holding a single
            // default(NeverStopRunning) value.
            c佐助.MovementComponents = new List<IMovementComponent>
                {
                    default(NeverStopRunning)
                };

            // Builds a GameObject from an embedded OBJ model and its MTL material resource, then
            // adds it to MyPool under the name "test.phone". The resource names have to match the
            // embedded names exactly, including the spaces and underscores.
            Stream inputStream1 = Assembly.GetExecutingAssembly().GetManifestResourceStream("Iphone seceond version finished.obj");
            Stream inputStream2 = Assembly.GetExecutingAssembly().GetManifestResourceStream("Iphone_seceond_version_finished.mtl");
            GameObject target = new OBJLoader().Load(inputStream1, inputStream2);
            SLMA.UPool.MyPool.AddObject("test.phone", target, true);


            // Three child objects from the second bundle are spawned along with this unit.
            c佐助.objectsToSpawnAsChildren = new GameObject[]
            {
                包2.LoadAsset<GameObject>("须佐能乎"),
                包2.LoadAsset<GameObject>("加具土命"),
                包2.LoadAsset<GameObject>("千鸟斩")
            };
            // Seven props, styled by the seven PropItemData entries in array3 below.
            c佐助.m_props = new GameObject[]
            {
                (GameObject)SLMALoader.SDic["clothes"]["legacy_peasant_hair001"],
                (GameObject)SLMALoader.SDic["clothes"]["Pirate_Hair004"],
                (GameObject)SLMALoader.SDic["clothes"]["Asia_Belt001"],
                (GameObject)SLMALoader.SDic["clothes"]["Asia_Shirt001"],
                (GameObject)SLMALoader.SDic["clothes"]["WrappingPants001"],
                (GameObject)SLMALoader.SDic["clothes"]["dynasty_longquansheath001"],
                (GameObject)SLMALoader.SDic["clothes"]["FootballShoes001"]
            };
            UnitBlueprint blueprint佐助 = c佐助;
            // Example: the third prop (Asia_Belt001) takes colours 35 and 29, with two team-colour
            // flags that are both false. Every entry here keeps a zero offset and unit scale,
            // unlike several of the first unit's props.
            PropItemData[] array3 = new PropItemData[]
            {
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        46
                    },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        47
                    },
                    m_isTeamColor = new bool[1],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        35,
                        29
                    },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        44,
                        44
                    },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        49,
                        31
                    },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        47,
                        45
                    },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                },
                new PropItemData
                {
                    m_colors = new int[]
                    {
                        -1,
                        49
                    },
                    m_isTeamColor = new bool[2],
                    m_positionOffset = new Vector3(0f, 0f, 0f),
                    m_scale = new Vector3(1f, 1f, 1f)
                }
            };
            blueprint佐助.m_propData = array3;


        }

        /// <summary>
        /// Receives the team plus both melee and ranged weapon components; the body does nothing
        /// with them.
        /// </summary>
        public static void EditWeapons(GameObject weapon, Team team, Unit unit, MeleeWeapon melee, RangeWeapon range, DM.LandfallContentDatabase db)
        {
        }

        

        /// <summary>
        /// Reads an embedded resource, found by its exact manifest name, into a byte array and lets
        /// Texture2D.LoadImage decode it. The result is then wrapped in a sprite covering the whole
        /// texture. If no resource has that name, the stream is null and s.Length throws before any
        /// texture is made.
        /// </summary>
        public static Sprite GetStreamSprite(string name)
        {
            System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            using (s)
            {
                // 4x4 is only a starting size; LoadImage resizes the texture to the decoded image,
                // and the Rect below reads those dimensions back.
                Texture2D tex = new Texture2D(4, 4);
                Byte[] texData = new Byte[s.Length];
                s.Read(texData, 0, (int)s.Length);
                tex.LoadImage(texData);
                // The Rect spans the full decoded image and the pivot (0.5, 0.5) centres the
                // sprite. For example, a 256x256 PNG gives Rect(0, 0, 256, 256) with the pivot at
                // its middle.
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }

    }
}
