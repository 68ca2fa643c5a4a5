// The host program: does the part of the loader and the game around the mod. It builds the game's world,
// chain-loads the [BepInPlugin] classes of Selbezo.dll as the loader does, steps frames until the mod is ready,
// then runs one screen of the game and prints what it shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Runs the mod outside the game and prints what one screen shows. Main takes out an optional
    /// "--lang NAME" pair from anywhere in the arguments and treats the first remaining argument as
    /// the command ("list" when there is none). Start then builds the world, takes a snapshot of
    /// the game's own content into Vanilla, loads the plug-ins and steps frames until the mod
    /// reports Ready. Only after that is the command dispatched with the remaining arguments. List
    /// and the other screens tell the mod's content from the game's by its absence from Vanilla.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Holds the factions, blueprints, weapons and moves the database had before the mod
        /// loaded; List and Battle treat anything not in it as the mod's.
        /// </summary>
        public static readonly HashSet<object> Vanilla = new HashSet<object>();

        public static int Main(string[] args)
        {
            var rest = new List<string>(args);
            // For example, "place --lang X a" leaves rest as ["place", "a"] and sets the language
            // X; an unknown or missing name exits with 2.
            int li = rest.IndexOf("--lang");
            Localizer.Language? lang = null;
            if (li >= 0)
            {
                string name = li + 1 < rest.Count ? rest[li + 1] : "";
                if (!Enum.TryParse(name, true, out Localizer.Language l))
                {
                    Console.Error.WriteLine("unknown language '" + name + "'; one of: " + string.Join(", ", Enum.GetNames(typeof(Localizer.Language))));
                    return 2;
                }
                lang = l;
                rest.RemoveRange(li, Math.Min(2, rest.Count - li));
            }
            string command = rest.Count > 0 ? rest[0] : "list";
            rest = rest.Skip(1).ToList();
            // Start runs for every command, list included. A mod that never gets ready exits with
            // 1, which keeps it apart from the usage errors that exit with 2.
            if (!Start(lang)) return 1;
            switch (command)
            {
                case "list": List(); return 0;
                case "battle": return Battle.Run(rest);
                case "place": return Screens.Place(rest);
                case "settings": return Screens.Settings(rest);
                case "menu": return Screens.Menu(rest);
                case "editor": return Screens.Editor();
                default:
                    Console.Error.WriteLine("unknown command '" + command + "'; one of: list, battle, place, settings, menu, editor");
                    return 2;
            }
        }

        // The game's world, then the loader's chain-load; frames run until the mod says it is ready.
        public static bool Start(Localizer.Language? lang)
        {
            GameWorld.Build();
            if (lang.HasValue) Localizer.SetLanguage(lang.Value);
            var db = ContentDatabase.Instance().LandfallContentDatabase;
            // This snapshot has to come before ChainLoad; taken later, the mod's own additions
            // would be counted as vanilla and left out of every listing.
            foreach (var f in db.GetFactions()) Vanilla.Add(f);
            foreach (var u in db.GetUnitBlueprints()) Vanilla.Add(u);
            foreach (var w in db.GetWeapons()) Vanilla.Add(w);
            foreach (var m in db.GetCombatMoves()) Vanilla.Add(m);
            ChainLoad(Path.Combine(AppContext.BaseDirectory, "Selbezo.dll"));
            // Gives up after at most 1800 steps; Ready is checked before each step, so a mod that
            // is ready at once costs no frame.
            for (int i = 0; i < 60 * 30 && !NR.NRPlugin.Ready; i++) EngineLoop.Step();
            if (!NR.NRPlugin.Ready) { Console.Error.WriteLine("the mod did not get ready"); return false; }
            return true;
        }

        static void ChainLoad(string path)
        {
            var asm = Assembly.LoadFrom(path);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // All plug-ins become components of one manager object that survives scene loads.
            foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                // Classes without the attribute are skipped, since BaseUnityPlugin's constructor
                // would throw for them.
                if (meta == null) continue;
                // This entry must exist before AddComponent, because the plug-in's constructor
                // looks it up by GUID and sets Instance on it.
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = path };
                Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                manager.AddComponent(type);
            }
        }

        public static string Text(string key) { return Localizer.GetText(key); }

        static string Names(IEnumerable<GameObject> gos)
        {
            // Destroyed or null objects are dropped. Each name is the localized entity name,
            // falling back to the GameObject's own name when no entity is found.
            return string.Join(", ", gos.Where(g => g).Select(g => Text(Entity(g)?.Name ?? g.name)));
        }

        static DatabaseEntity Entity(GameObject g)
        {
            // A CharacterItem's entity wins over a Unit's; an object with neither gives null.
            var item = g.GetComponent<CharacterItem>();
            if (item) return item.Entity;
            var unit = g.GetComponent<Unit>();
            return unit ? unit.Entity : null;
        }

        // The mod's factions, units, weapons and moves as the game's database holds them.
        public static void List()
        {
            var db = ContentDatabase.Instance().LandfallContentDatabase;
            var inFaction = new HashSet<UnitBlueprint>();
            foreach (var f in db.GetFactions().Where(f => !Vanilla.Contains(f)))
            {
                Console.WriteLine("Faction " + Text(f.Entity.Name) + " (" + f.Units.Length + " units)");
                foreach (var u in f.Units) { inFaction.Add(u); Unit(u); }
            }
            // Mod units that belong to none of the mod's factions.
            var hidden = db.GetUnitBlueprints().Where(u => !Vanilla.Contains(u) && !inFaction.Contains(u)).ToList();
            if (hidden.Count > 0)
            {
                Console.WriteLine("Units in no faction");
                foreach (var u in hidden) Unit(u);
            }
            Console.WriteLine("Weapons: " + Names(db.GetWeapons().Where(w => !Vanilla.Contains(w))));
            Console.WriteLine("Moves: " + db.GetCombatMoves().Count(m => !Vanilla.Contains(m)));
        }

        static void Unit(UnitBlueprint u)
        {
            Console.WriteLine("  " + Text(u.Entity.Name) + "  health " + u.health + "  cost " + u.GetUnitCost());
            // An empty hand gives a null weapon, which Names drops.
            Console.WriteLine("    weapons: " + Names(new[] { u.RightWeapon, u.LeftWeapon }));
            Console.WriteLine("    moves: " + Names(u.objectsToSpawnAsChildren));
        }
    }
}
