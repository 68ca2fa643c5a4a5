// Stand-in for the game's units: Unit, UnitBlueprint (with Spawn), Team, DataHandler, RigidbodyHolder, health
// (Damagable, HealthHandler, DamageType), team markers, mounts, spawn effects and TransformExtensions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace TFBGames
{
    public struct UnitPoolInfo { }
}

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public enum DamageType { Default, Normal, Explosion }

    public class Unit : MonoBehaviour
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => DatabaseEntity.Own(ref m_entity, this);
        public Team Team;
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
    }

    public class UnitBlueprint : ScriptableObject
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => DatabaseEntity.Own(ref m_entity, this);
        public GameObject UnitBase;
        public GameObject RightWeapon, LeftWeapon;
        public PropItemData RightWeaponData, LeftWeaponData;
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public string UnitDescription;
        public float health = 100f;
        public uint forceCost;
        public float movementSpeedMuiltiplier = 1f, animationMultiplier = 1f, balanceMultiplier = 1f, massMultiplier = 1f;
        public float sizeMultiplier = 1f, minSizeRandom = 1f, maxSizeRandom = 1f;
        public float turnSpeed = 200f;
        [SerializeField] bool m_isSecret;

        // A forced cost wins; otherwise the costs of the base, weapons, props and moves add up.
        public int GetUnitCost(bool includeAbilities = true)
        {
            if (forceCost > 0) return (int)forceCost;
            IEnumerable<GameObject> parts = new[] { UnitBase, RightWeapon, LeftWeapon }.Concat(m_props ?? new GameObject[0]);
            if (includeAbilities) parts = parts.Concat(objectsToSpawnAsChildren ?? new GameObject[0]);
            return (int)parts.Where(p => p).Select(p => p.GetComponent<Cost>()).Where(c => c).Sum(c => (long)c.m_cost);
        }

        // Builds the unit from its base: size, health, mass, both weapons in the hands, the moves as children, the
        // team's colours; then the team system counts it.
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float sizeMultiplier = 1f,
            bool forceNoSpawnEffect = false, bool playSpawnEffect = true, int spawnIndex = 0, TFBGames.UnitPoolInfo? poolInfo = null)
        {
            unit = null;
            if (!UnitBase) return new GameObject[0];
            GameObject go = Instantiate(UnitBase, position, rotation);
            go.name = name;
            float size = sizeMultiplier * this.sizeMultiplier * UnityEngine.Random.Range(minSizeRandom, maxSizeRandom);
            go.transform.localScale = UnitBase.transform.localScale * size;
            unit = go.GetComponent<Unit>();
            DataHandler data = go.GetComponentInChildren<DataHandler>();
            unit.Team = team;
            unit.unitBlueprint = this;
            unit.data = data;
            data.unit = unit;
            data.team = team;
            data.maxHealth = data.health = health;
            if (data.allRigs) foreach (Rigidbody r in data.allRigs.AllRigs) if (r) r.mass *= massMultiplier;
            foreach (Balance b in go.GetComponentsInChildren<Balance>()) b.forceMultiplier *= balanceMultiplier;
            WeaponHandler wh = data.weaponHandler;
            if (wh)
            {
                wh.rightWeapon = Hold(RightWeapon, data.rightHand, data, team);
                wh.leftWeapon = Hold(LeftWeapon, data.leftHand, data, team);
            }
            foreach (GameObject child in objectsToSpawnAsChildren ?? new GameObject[0])
                if (child) { GameObject c = Instantiate(child, go.transform); c.name = child.name; SetTeam(c, team); }
            foreach (TeamColor tc in go.GetComponentsInChildren<TeamColor>(true)) tc.SetTeamColor(team);
            if (playSpawnEffect && !forceNoSpawnEffect)
                new GameObject("PlacementSpawnEffects", typeof(PlacementSpawnEffects)).transform.SetParent(go.transform, false);
            data.lastPos = data.mainRig ? data.mainRig.position : position;
            World.Active?.GetExistingManager<TeamSystem>()?.AddUnit(unit);
            return new[] { go };
        }

        static Weapon Hold(GameObject prefab, Transform hand, DataHandler data, Team team)
        {
            if (!prefab || !hand) return null;
            GameObject w = Instantiate(prefab, hand);
            w.name = prefab.name;
            w.transform.localPosition = Vector3.zero;
            w.transform.localRotation = Quaternion.identity;
            SetTeam(w, team);
            Weapon weapon = w.GetComponent<Weapon>();
            if (!weapon) return null;
            weapon.connectedData = data;
            return weapon;
        }

        static void SetTeam(GameObject go, Team team)
        {
            TeamHolder th = go.GetComponent<TeamHolder>() ?? go.AddComponent<TeamHolder>();
            th.team = team;
        }
    }

    public static class TransformExtensions
    {
        public static Transform FindChildRecursive(this Transform t, string name)
        {
            if (!t) return null;
            foreach (Transform c in t)
            {
                if (c.name == name) return c;
                Transform f = c.FindChildRecursive(name);
                if (f) return f;
            }
            return null;
        }
    }
}

public class DataHandler : MonoBehaviour
{
    public Unit unit;
    public Team team;
    public float health = 100f, maxHealth = 100f;
    internal bool dead;
    public bool Dead => dead;
    public RigidbodyHolder allRigs;
    public Rigidbody mainRig, hip;
    public Transform torso, head, leftArm, rightArm, leftHand, rightHand, legLeft, legRight, footLeft, footRight;
    public Transform characterForwardObject;
    public HealthHandler healthHandler;
    public WeaponHandler weaponHandler;
    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public bool canFall = true, isGrounded = true, takeFallDamage = true;
    public float fallTime, cantFallForSeconds, ragdollControl = 1f;
    public Vector3 lastPos;
}

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs = new Rigidbody[0];
}

public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default);
}

public class HealthHandler : Damagable
{
    // The game's hit and death reports, for whoever watches the battle.
    public static event Action<HealthHandler, Unit, float, DamageType> Damaged;
    public static event Action<HealthHandler, Unit> Died;

    [SerializeField] Unit unit;
    [SerializeField] DataHandler data;

    void Awake()
    {
        if (!unit) unit = GetComponentInParent<Unit>();
        if (!data) data = GetComponentInParent<DataHandler>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (!data || data.Dead || damage <= 0f) return;
        data.health -= damage;
        Damaged?.Invoke(this, damager, damage, damageType);
        if (data.mainRig && direction != Vector3.zero)
            data.mainRig.AddForce(direction.normalized * Mathf.Min(damage, 400f) * 0.01f, ForceMode.VelocityChange);
        if (data.health <= 0f) Die(damager);
    }

    // The unit goes limp: no more walking, standing or swinging; the team system stops counting it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Die(Unit damager = null)
    {
        if (!data || data.dead) return false;
        data.dead = true;
        data.health = Mathf.Min(data.health, 0f);
        data.fallTime = 1f;
        Died?.Invoke(this, damager);
        return true;
    }
}

public class TeamHolder : MonoBehaviour
{
    public Team team;
    public Unit spawner;
}

// Recolours one material slot of its renderer with the team's material.
public class TeamColor : MonoBehaviour
{
    public int materialID;
    public Material redMaterial, blueMaterial;

    public void SetTeamColor(Team team)
    {
        Renderer r = GetComponent<Renderer>();
        Material m = team == Team.Red ? redMaterial : blueMaterial;
        if (!r || !m) return;
        Material[] mats = r.sharedMaterials;
        if (materialID < 0 || materialID >= mats.Length) return;
        mats[materialID] = m;
        r.sharedMaterials = mats;
    }
}

public class Mount : MonoBehaviour
{
    public DataHandler OtherData;
    public bool IsMounted => OtherData;
}

public class RiderHolder : MonoBehaviour
{
    public List<GameObject> riders = new List<GameObject>();
}

// The placement puff around a freshly spawned unit; it clears itself.
public class PlacementSpawnEffects : MonoBehaviour
{
    public float lifetime = 1f;

    void Start() { Destroy(gameObject, lifetime); }
}
