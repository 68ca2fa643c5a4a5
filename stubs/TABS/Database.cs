// Stand-in for the game's content database: DM.ContentDatabase and its LandfallContentDatabase, DatabaseID,
// DatabaseEntity and the database items (CharacterItem, WeaponItem, SpecialAbility, Cost, PropItemData, Faction).
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }

        public bool Equals(DatabaseID o) { return m_modID == o.m_modID && m_ID == o.m_ID; }
        public override bool Equals(object o) { return o is DatabaseID d && Equals(d); }
        public override int GetHashCode() { return m_modID * 397 ^ m_ID; }
        public override string ToString() { return m_modID + ":" + m_ID; }
        public static bool operator ==(DatabaseID a, DatabaseID b) { return a.Equals(b); }
        public static bool operator !=(DatabaseID a, DatabaseID b) { return !a.Equals(b); }
    }

    // Name, id, icon and unlock key of a database entry. Instantiate copies its holder's fields, so the holder
    // takes its own copy the first time a clone reads it (as Unity's deep copy of serialized classes would).
    [Serializable]
    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public Sprite SpriteIcon;
        public string UnlockKey;
        [NonSerialized] internal UnityEngine.Object owner;

        public void SetSpriteIcon(Sprite sprite) { SpriteIcon = sprite; }
        public void SetUnlockKey(string key) { UnlockKey = key; }

        internal static DatabaseEntity Own(ref DatabaseEntity e, UnityEngine.Object holder)
        {
            if (e == null) e = new DatabaseEntity();
            if (!ReferenceEquals(e.owner, holder)) { e = (DatabaseEntity)e.MemberwiseClone(); e.owner = holder; }
            return e;
        }
    }

    public class CharacterItem : MonoBehaviour
    {
        public enum UnitBaseRestrictions { None, Humanoid }

        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => DatabaseEntity.Own(ref m_entity, this);
        public bool ShowInUnitCreator = true;
        public string Tag;
    }

    public class WeaponItem : CharacterItem { }

    public class SpecialAbility : CharacterItem { }

    public class Cost : MonoBehaviour
    {
        public uint m_cost;
    }

    [Serializable]
    public class PropItemData { }

    public class Faction : ScriptableObject
    {
        [SerializeField] DatabaseEntity m_entity = new DatabaseEntity();
        public DatabaseEntity Entity => DatabaseEntity.Own(ref m_entity, this);
        public UnitBlueprint[] Units = new UnitBlueprint[0];
        public int index;
        public Color m_FactionColor = Color.white;
        public bool m_displayFaction = true;
        [SerializeField] bool m_isSecret;
        [SerializeField] bool m_lockSecrets;
        [SerializeField] bool m_sortByCost = true;

        // The units the placement bar shows: no empty slots, by cost when the faction sorts by cost.
        public UnitBlueprint[] GetRearrangedUnits()
        {
            var list = (Units ?? new UnitBlueprint[0]).Where(u => u).ToList();
            if (m_sortByCost) list = list.OrderBy(u => u.GetUnitCost(true)).ToList();
            return list.ToArray();
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static ContentDatabase instance;
        public LandfallContentDatabase LandfallContentDatabase;

        public static ContentDatabase Instance() { return instance ?? (instance = new ContentDatabase()); }
    }

    // The game's own entries: unit bases, blueprints, combat moves, weapons and factions, by id and by name.
    public class LandfallContentDatabase
    {
        class Table<T> where T : UnityEngine.Object
        {
            public readonly Dictionary<DatabaseID, T> ById = new Dictionary<DatabaseID, T>();
            public readonly Dictionary<string, T> ByName = new Dictionary<string, T>();

            public void Add(DatabaseID id, T item, params string[] names)
            {
                if (ById.TryGetValue(id, out T old) && old) foreach (var k in ByName.Where(kv => kv.Value == old).Select(kv => kv.Key).ToList()) ByName.Remove(k);
                ById[id] = item;
                foreach (string n in names) if (!string.IsNullOrEmpty(n)) ByName[n] = item;
            }
            public T Find(string name) { return name != null && ByName.TryGetValue(name, out T v) && v ? v : null; }
            public IEnumerable<T> All => ById.Values.Where(v => v);
        }

        readonly Table<GameObject> unitBases = new Table<GameObject>();
        readonly Table<UnitBlueprint> units = new Table<UnitBlueprint>();
        readonly Table<GameObject> combatMoves = new Table<GameObject>();
        readonly Table<GameObject> weapons = new Table<GameObject>();
        readonly Table<Faction> factions = new Table<Faction>();

        static string EntityName(GameObject go)
        {
            var u = go.GetComponent<Unit>();
            if (u) return u.Entity.Name;
            var item = go.GetComponent<CharacterItem>();
            return item ? item.Entity.Name : null;
        }

        public void AddUnitBase(DatabaseID id, GameObject unitBase) { unitBases.Add(id, unitBase, unitBase.name, EntityName(unitBase)); }
        public void AddUnitBlueprint(UnitBlueprint unit) { units.Add(unit.Entity.GUID, unit, unit.name, unit.Entity.Name); }
        public void AddCombatMove(DatabaseID id, GameObject move) { combatMoves.Add(id, move, move.name, EntityName(move)); }
        public void AddWeapon(DatabaseID id, GameObject weapon) { weapons.Add(id, weapon, weapon.name, EntityName(weapon)); }
        public void AddFaction(Faction faction) { factions.Add(faction.Entity.GUID, faction, faction.name, faction.Entity.Name); }

        public GameObject FindUnitBase(string name) { return unitBases.Find(name); }
        public UnitBlueprint FindUnitBlueprint(string name) { return units.Find(name); }
        public GameObject FindCombatMove(string name) { return combatMoves.Find(name); }
        public GameObject FindWeapon(string name) { return weapons.Find(name); }
        public Faction FindFaction(string name) { return factions.Find(name); }

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() { return units.All; }
        public IEnumerable<GameObject> GetCombatMoves() { return combatMoves.All; }
        public IEnumerable<GameObject> GetWeapons() { return weapons.All; }
        public IEnumerable<Faction> GetFactions() { return factions.All.OrderBy(f => f.index); }
    }
}
