using System;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace NR
{
    // The mod's door to the game's content database: finds the vanilla entries by name and
    // registers the mod's own, so the game lists and spawns them.
    public static class DB
    {
        // Every entry of the mod carries this mod id; the entry's own number is the second half.
        public const int ModId = 730131;

        public static LandfallContentDatabase Land => ContentDatabase.Instance().LandfallContentDatabase;

        public static GameObject UnitBase(string name) { return Land.FindUnitBase(name); }
        public static UnitBlueprint Blueprint(string name) { return Land.FindUnitBlueprint(name); }
        public static GameObject Move(string name) { return Land.FindCombatMove(name); }
        public static GameObject Weapon(string name) { return Land.FindWeapon(name); }
        public static Faction Faction(string name) { return Land.FindFaction(name); }

        // 0 with no faction at all.
        public static int MaxFactionIndex => Land.GetFactions().Select(f => f.index).DefaultIfEmpty(0).Max();

        static Transform pool;
        // An inactive holder that outlives scene loads: the clones kept under it stay alive and
        // run nothing until the game instantiates them.
        public static Transform Pool
        {
            get
            {
                if (pool) return pool;
                var go = new GameObject("JJK_Pool");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                return pool = go.transform;
            }
        }

        public static DatabaseID Id(int id) { return new DatabaseID(ModId, id); }

        public static GameObject CloneToPool(GameObject src, string name)
        {
            var go = UnityEngine.Object.Instantiate(src, Pool);
            go.name = name;
            return go;
        }

        // Only the root's own components go; the children are left to the caller.
        public static void StripComponents(GameObject go, params Type[] keep)
        {
            foreach (var c in go.GetComponents<Component>())
                if (c && !(c is Transform) && !keep.Any(k => k.IsInstanceOfType(c)))
                    UnityEngine.Object.DestroyImmediate(c);
        }

        // Works for weapons and moves alike: both are character items.
        public static void SetupItem(CharacterItem item, string name, DatabaseID id, Sprite sprite, bool inEditor, string tag)
        {
            if (!item) return;
            item.Entity.Name = name;
            item.Entity.GUID = id;
            item.Entity.SetSpriteIcon(sprite);
            item.Entity.SetUnlockKey("");
            item.ShowInUnitCreator = inEditor;
            item.Tag = tag;
        }

        // Private and inherited fields too; a missing field is logged, not thrown.
        public static void SetF(object obj, string field, object value)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = obj?.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, all);
                if (f != null) { f.SetValue(obj, value); return; }
            }
            NRPlugin.Log?.LogWarning("DB.SetF: no field " + field + " on " + obj);
        }

        public static void AddUnitBase(GameObject unitBase, DatabaseID id) { Land.AddUnitBase(id, unitBase); }
        public static void AddWeapon(GameObject weapon, DatabaseID id) { Land.AddWeapon(id, weapon); }
        public static void AddMove(GameObject move, DatabaseID id) { Land.AddCombatMove(id, move); }
        public static void AddUnit(UnitBlueprint unit) { Land.AddUnitBlueprint(unit); }
        public static void AddFaction(Faction faction) { Land.AddFaction(faction); }
    }
}
