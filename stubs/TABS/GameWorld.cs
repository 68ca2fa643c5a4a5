// Stand-in for the game's world at start-up: its services, the entity world with the team system, the language
// tables, the gameplay settings, the scenes' contents (GameScenes), and the vanilla entries the mod asks for by name
// (the unit base Humanoid_1, the blueprint UNIT_LEGACY_LEG_SUPERBOXER with its fists, the combat move Boxer_Dodge,
// FACTION_ASIA) in the content database, beside one ranged unit (UNIT_LEGACY_LEG_GRENADIER) whose grenades fly and
// burst. The host program calls GameWorld.Build() once before it loads the plug-ins.
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Landfall.TABS
{
    public static class GameWorld
    {
        // The skinned skeleton, its rest positions in the unit's space (facing +z) and each bone's parent bone.
        static readonly string[] Bones =
        {
            "M_Hip", "M_Torso", "M_Neck", "M_Head", "M_Arm_Left", "M_Elbow_Left", "M_Hand_Left",
            "M_Arm_Right", "M_Elbow_Right", "M_Hand_Right", "M_Leg_Left", "M_Knee_Left", "M_Foot_Left",
            "M_Leg_Right", "M_Knee_Right", "M_Foot_Right",
        };
        static readonly Vector3[] Rest =
        {
            new Vector3(0f, 1.07f, -0.04f), new Vector3(0f, 1.27f, -0.04f), new Vector3(0f, 1.55f, -0.03f), new Vector3(0f, 1.65f, -0.02f),
            new Vector3(-0.2f, 1.5f, -0.04f), new Vector3(-0.45f, 1.5f, -0.04f), new Vector3(-0.7f, 1.5f, -0.04f),
            new Vector3(0.2f, 1.5f, -0.04f), new Vector3(0.45f, 1.5f, -0.04f), new Vector3(0.7f, 1.5f, -0.04f),
            new Vector3(-0.12f, 0.96f, -0.04f), new Vector3(-0.12f, 0.53f, -0.02f), new Vector3(-0.12f, 0.09f, 0.02f),
            new Vector3(0.12f, 0.96f, -0.04f), new Vector3(0.12f, 0.53f, -0.02f), new Vector3(0.12f, 0.09f, 0.02f),
        };
        static readonly int[] Parent = { -1, 0, 1, 2, 1, 4, 5, 1, 7, 8, 0, 10, 11, 0, 13, 14 };
        // The physical parts: name, the bone they carry, their parent part, mass. Each part is a body of its own directly
        // under the unit (as in the game, so moving one body does not carry the others); a locked joint holds each part
        // to its parent part, so the parts ride on the hip.
        static readonly (string name, int bone, int parent, float mass)[] Parts =
        {
            ("Hip", 0, -1, 10f), ("Torso", 1, 0, 10f), ("Head", 2, 1, 5f), ("Arm_Left", 4, 1, 2f), ("Elbow_Left", 5, 3, 2f),
            ("Arm_Right", 7, 1, 2f), ("Elbow_Right", 8, 5, 2f), ("Leg_Left", 10, 0, 4f), ("Knee_Left", 11, 7, 4f),
            ("Leg_Right", 13, 0, 4f), ("Knee_Right", 14, 9, 4f),
        };

        static GameObject Services;
        static Transform Prefabs;
        public static UnitEditorManager.UnitBaseWrapper[] EditorBases { get; private set; }

        public static void Build()
        {
            if (Services) return;
            Services = new GameObject("GameServices");
            Object.DontDestroyOnLoad(Services);
            Services.AddComponent<ServiceLocator>();
            GameScenes.Register();
            var state = Services.AddComponent<GameStateManager>();
            state.GameState = Landfall.TABS.GameState.GameState.PlacementState;
            ServiceLocator.AddService(state);
            var modes = Services.AddComponent<GameModeService>();
            modes.CurrentGameMode = Services.AddComponent<BaseGameMode>();
            ServiceLocator.AddService(modes);
            ServiceLocator.AddService(Services.AddComponent<ModalPanel>());
            var sound = Services.AddComponent<SoundPlayer>();
            sound.soundBank = ScriptableObject.CreateInstance<SoundBank>();
            ServiceLocator.AddService(sound);
            Services.AddComponent<GlobalSettingsHandler>().SetGameplaySettings(GameplaySettings());
            Unity.Entities.World.Active = new Unity.Entities.World();
            Unity.Entities.World.Active.CreateManager<TeamSystem>();
            Landfall.TABS_Input.PlayerActions.Instance = new Landfall.TABS_Input.PlayerActions();

            var cam = new GameObject("Main Camera");
            Object.DontDestroyOnLoad(cam);
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 8f, -16f);
            cam.transform.LookAt(Vector3.zero);
            cam.AddComponent<Camera>();
            cam.AddComponent<MainCam>();
            cam.AddComponent<ScreenShake>();

            Localizer.SetSettings(ScriptableObject.CreateInstance<LocalizationSettings>());
            Localizer.AddBundle(Localizer.Language.English, new Dictionary<string, string>
            {
                ["UNIT_LEGACY_LEG_SUPERBOXER"] = "Superboxer", ["UNIT_LEGACY_LEG_GRENADIER"] = "Grenadier", ["FACTION_ASIA"] = "Asia", ["BASE_HUMANOID"] = "Humanoid",
                ["ABILITY_BOXER_DODGE"] = "Dodge", ["WEAPON_BOXING_GLOVE"] = "Boxing Glove", ["WEAPON_GRENADE_SLING"] = "Grenade Sling",
                ["SETTINGS_OFF"] = "Off", ["SETTINGS_ON"] = "On", ["SETTINGS_BLOOD"] = "Blood", ["SETTINGS_SLOWMOTION"] = "Slow motion speed",
            });
            Localizer.AddBundle(Localizer.Language.Chinese, new Dictionary<string, string>
            {
                ["UNIT_LEGACY_LEG_SUPERBOXER"] = "超级拳击手", ["UNIT_LEGACY_LEG_GRENADIER"] = "掷弹兵", ["FACTION_ASIA"] = "亚洲", ["SETTINGS_OFF"] = "关", ["SETTINGS_ON"] = "开",
            });
            Localizer.AddBundle(Localizer.Language.Japanese, new Dictionary<string, string>
            {
                ["UNIT_LEGACY_LEG_SUPERBOXER"] = "スーパーボクサー", ["UNIT_LEGACY_LEG_GRENADIER"] = "擲弾兵", ["FACTION_ASIA"] = "アジア", ["SETTINGS_OFF"] = "オフ", ["SETTINGS_ON"] = "オン",
            });

            var prefabs = new GameObject("GamePrefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            Prefabs = prefabs.transform;
            var db = new LandfallContentDatabase();
            GameObject humanoid = Humanoid();
            db.AddUnitBase(humanoid.GetComponent<Unit>().Entity.GUID, humanoid);
            GameObject right = Fist("Boxer_Glove_Right", 101), left = Fist("Boxer_Glove_Left", 102);
            db.AddWeapon(new DatabaseID(0, 101), right);
            db.AddWeapon(new DatabaseID(0, 102), left);
            GameObject dodge = Item<SpecialAbility>("Boxer_Dodge", "ABILITY_BOXER_DODGE", 201, 500);
            db.AddCombatMove(new DatabaseID(0, 201), dodge);

            var boxer = Blueprint("UNIT_LEGACY_LEG_SUPERBOXER", 301, humanoid);
            boxer.RightWeapon = right;
            boxer.LeftWeapon = left;
            boxer.objectsToSpawnAsChildren = new[] { dodge };
            boxer.health = 1500f;
            boxer.movementSpeedMuiltiplier = 1.2f;
            boxer.UnitDescription = "Fast fists and a quick dodge.";
            db.AddUnitBlueprint(boxer);

            GameObject sling = Sling();
            db.AddWeapon(new DatabaseID(0, 103), sling);
            var grenadier = Blueprint("UNIT_LEGACY_LEG_GRENADIER", 302, humanoid);
            grenadier.RightWeapon = sling;
            grenadier.health = 1200f;
            grenadier.UnitDescription = "Lobs grenades from afar.";
            db.AddUnitBlueprint(grenadier);

            var asia = ScriptableObject.CreateInstance<Faction>();
            asia.name = "FACTION_ASIA";
            asia.Entity.Name = "FACTION_ASIA";
            asia.Entity.GUID = new DatabaseID(0, 6);
            asia.index = 6;
            asia.m_FactionColor = new Color(0.8f, 0.2f, 0.2f);
            db.AddFaction(asia);

            var humanBase = Blueprint("BASE_HUMANOID", 2, humanoid);
            EditorBases = new[]
            {
                new UnitEditorManager.UnitBaseWrapper { BaseDisplayName = "Humanoid", UnitBaseBlueprint = humanBase, UnitBaseRestriction = CharacterItem.UnitBaseRestrictions.Humanoid },
            };
            ContentDatabase.Instance().LandfallContentDatabase = db;
        }

        static SettingsInstance[] GameplaySettings()
        {
            return new[]
            {
                new SettingsInstance { m_settingsKey = "SETTINGS_BLOOD", settingName = "SETTINGS_BLOOD", settingsType = SettingsInstance.SettingsType.List,
                    options = new[] { "SETTINGS_OFF", "SETTINGS_ON" }, localizeOptions = true, defaultValue = 1, currentValue = 1 },
                new SettingsInstance { m_settingsKey = "SETTINGS_SLOWMOTION", settingName = "SETTINGS_SLOWMOTION", settingsType = SettingsInstance.SettingsType.Slider,
                    min = 0.1f, max = 1f, defaultSliderValue = 0.3f, currentSliderValue = 0.3f },
            };
        }

        static UnitBlueprint Blueprint(string name, int id, GameObject unitBase)
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = name;
            bp.Entity.Name = name;
            bp.Entity.GUID = new DatabaseID(0, id);
            bp.UnitBase = unitBase;
            return bp;
        }

        static GameObject Item<T>(string name, string entity, int id, uint cost) where T : CharacterItem
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs, false);
            T item = go.AddComponent<T>();
            item.Entity.Name = entity;
            item.Entity.GUID = new DatabaseID(0, id);
            go.AddComponent<Cost>().m_cost = cost;
            return go;
        }

        // A boxing glove: a swing along its force curve, damage on contact.
        static GameObject Fist(string name, int id)
        {
            GameObject go = Item<WeaponItem>(name, "WEAPON_BOXING_GLOVE", id, 200);
            var rig = go.AddComponent<Rigidbody>();
            rig.useGravity = false;
            go.AddComponent<SphereCollider>().radius = 0.12f;
            var melee = go.AddComponent<MeleeWeapon>();
            melee.maxRange = 1.6f;
            melee.internalCooldown = 0.6f;
            melee.forceCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.12f, 1f), new Keyframe(0.35f, 0f));
            var blade = go.AddComponent<CollisionWeapon>();
            blade.damage = 80f;
            blade.onImpactForce = 40f;
            var glove = new GameObject("Glove");
            glove.transform.SetParent(go.transform, false);
            var verts = new List<Vector3>();
            var tris = new List<int>();
            Box(Vector3.zero, 0.08f, verts, tris);
            glove.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Glove", vertices = verts.ToArray(), triangles = tris.ToArray() };
            var r = glove.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Glove", color = new Color(0.7f, 0.05f, 0.05f) };
            go.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.01f, new Renderer[] { r }) });
            return go;
        }

        // A grenade sling: in range it lobs a grenade at the target; the grenade flies under gravity, hurts the unit it
        // strikes and bursts there.
        static GameObject Sling()
        {
            GameObject go = Item<WeaponItem>("Grenade_Sling", "WEAPON_GRENADE_SLING", 103, 150);
            var blast = new GameObject("Grenade_Explosion");
            blast.transform.SetParent(Prefabs, false);
            var explosion = blast.AddComponent<Explosion>();
            explosion.damage = 90f;
            explosion.radius = 2f;
            explosion.force = 6f;
            var grenade = new GameObject("Grenade");
            grenade.transform.SetParent(Prefabs, false);
            grenade.AddComponent<MoveTransform>();
            var hit = grenade.AddComponent<ProjectileHit>();
            hit.damage = 40f;
            hit.objectsToSpawn = new[] { new ObjectToSpawn { objectToSpawn = blast } };
            var range = go.AddComponent<RangeWeapon>();
            range.ObjectToSpawn = grenade;
            range.maxRange = 14f;
            range.internalCooldown = 1f;
            return go;
        }

        // The humanoid unit base: the physical parts with their colliders, the skinned skeleton under them, the
        // TabsUnit body in three levels of detail, and the unit's handlers.
        static GameObject Humanoid()
        {
            var go = new GameObject("Humanoid_1");
            go.transform.SetParent(Prefabs, false);
            var unit = go.AddComponent<Unit>();
            unit.Entity.Name = "BASE_HUMANOID";
            unit.Entity.GUID = new DatabaseID(0, 1);
            go.AddComponent<Cost>().m_cost = 100;
            var data = go.AddComponent<DataHandler>();
            unit.data = data;
            data.unit = unit;

            var part = new Transform[Parts.Length];
            var rigs = new Rigidbody[Parts.Length];
            for (int i = 0; i < Parts.Length; i++)
            {
                var p = Parts[i];
                var t = new GameObject(p.name).transform;
                t.SetParent(go.transform, false);
                t.position = Rest[p.bone];
                part[i] = t;
                rigs[i] = t.gameObject.AddComponent<Rigidbody>();
                rigs[i].mass = p.mass;
                rigs[i].useGravity = false;
                PartCollider(t.gameObject, p.name);
                if (p.parent < 0) continue;
                var joint = t.gameObject.AddComponent<ConfigurableJoint>();
                joint.connectedBody = rigs[p.parent];
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            }
            var bone = new Transform[Bones.Length];
            for (int b = 0; b < Bones.Length; b++)
            {
                int owner = System.Array.FindIndex(Parts, p => p.bone == b);
                var t = new GameObject(Bones[b]).transform;
                t.SetParent(owner >= 0 ? part[owner] : bone[Parent[b]], false);
                t.position = Rest[b];
                bone[b] = t;
            }
            var wristL = new GameObject("M_Wrist_Left").transform;
            wristL.SetParent(bone[6], false);
            var wristR = new GameObject("M_Wrist_Right").transform;
            wristR.SetParent(bone[9], false);
            var eyes = new GameObject("SpawnEyes").transform;
            eyes.SetParent(bone[3], false);
            eyes.localPosition = new Vector3(0f, 0.08f, 0.12f);
            var forward = new GameObject("CharacterForward").transform;
            forward.SetParent(part[0], false);

            data.allRigs = go.AddComponent<RigidbodyHolder>();
            data.allRigs.AllRigs = rigs;
            data.mainRig = data.hip = rigs[0];
            data.torso = part[1];
            data.head = part[2];
            data.leftArm = part[3];
            data.rightArm = part[5];
            data.leftHand = bone[6];
            data.rightHand = bone[9];
            data.legLeft = part[7];
            data.legRight = part[9];
            data.footLeft = bone[12];
            data.footRight = bone[15];
            data.characterForwardObject = forward;
            data.healthHandler = go.AddComponent<HealthHandler>();
            data.weaponHandler = go.AddComponent<WeaponHandler>();
            go.AddComponent<MovementHandler>();
            go.AddComponent<RotationHandler>();
            go.AddComponent<Balance>().standHeight = Rest[0].y;
            go.AddComponent<GravityHandler>();
            go.AddComponent<HoldingHandler>();

            var mesh = BodyMesh(go.transform, bone);
            var skin = new Material(Shader.Find("Standard")) { name = "Skin", color = new Color(0.93f, 0.78f, 0.62f) };
            var red = new Material(Shader.Find("Standard")) { name = "Team_Red", color = new Color(0.8f, 0.12f, 0.1f) };
            var blue = new Material(Shader.Find("Standard")) { name = "Team_Blue", color = new Color(0.1f, 0.3f, 0.85f) };
            var lods = new List<LOD>();
            foreach (var (n, h) in new[] { ("TabsUnit", 0.3f), ("TabsUnit_LOD1", 0.1f), ("TabsUnit_LOD2", 0.01f) })
            {
                var r = new GameObject(n).AddComponent<SkinnedMeshRenderer>();
                r.transform.SetParent(go.transform, false);
                r.sharedMesh = mesh;
                r.bones = bone;
                r.rootBone = bone[0];
                r.sharedMaterials = new[] { skin, red };
                r.localBounds = mesh.bounds;
                var tc = r.gameObject.AddComponent<TeamColor>();
                tc.materialID = 1;
                tc.redMaterial = red;
                tc.blueMaterial = blue;
                lods.Add(new LOD(h, new Renderer[] { r }));
            }
            go.AddComponent<LODGroup>().SetLODs(lods.ToArray());
            return go;
        }

        static void PartCollider(GameObject go, string name)
        {
            if (name == "Hip") { var c = go.AddComponent<BoxCollider>(); c.size = new Vector3(0.32f, 0.2f, 0.2f); }
            else if (name == "Torso") { var c = go.AddComponent<BoxCollider>(); c.center = new Vector3(0f, 0.12f, 0f); c.size = new Vector3(0.36f, 0.4f, 0.22f); }
            else if (name == "Head") { var c = go.AddComponent<SphereCollider>(); c.center = new Vector3(0f, 0.12f, 0f); c.radius = 0.14f; }
            else if (name.StartsWith("Arm") || name.StartsWith("Elbow"))
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.direction = 0;
                c.center = new Vector3(name.EndsWith("Left") ? -0.12f : 0.12f, 0f, 0f);
                c.radius = 0.06f;
                c.height = 0.26f;
            }
            else
            {
                var c = go.AddComponent<CapsuleCollider>();
                c.direction = 1;
                c.center = new Vector3(0f, -0.21f, 0f);
                c.radius = 0.07f;
                c.height = 0.44f;
            }
        }

        // The eight corners (bottom then top, each going round) and twelve triangles of a cube of half size s.
        static void Box(Vector3 c, float s, List<Vector3> verts, List<int> tris)
        {
            int[] quads = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 7, 6, 3, 6, 2, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5 };
            int start = verts.Count;
            for (int k = 0; k < 8; k++) verts.Add(c + new Vector3((k & 1) == (k >> 1 & 1) ? -s : s, k < 4 ? -s : s, (k & 2) == 0 ? -s : s));
            tris.AddRange(quads.Select(q => start + q));
        }

        // A box around each bone, weighted to that bone, with the bind poses of the rest skeleton.
        static Mesh BodyMesh(Transform root, Transform[] bone)
        {
            var verts = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var tris = new List<int>();
            for (int b = 0; b < bone.Length; b++)
            {
                Box(root.InverseTransformPoint(bone[b].position), 0.07f, verts, tris);
                while (weights.Count < verts.Count) weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
            }
            var mesh = new Mesh { name = "TabsUnit" };
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bone.Select(t => t.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
