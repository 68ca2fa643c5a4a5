// The host's battle screen: spawns red against blue (several units a side, joined by +), sets the game state to
// battle, steps the game and prints each hit (time, attacker, victim, damage and what dealt it), each death, the winner
// and when it came, the combinations the mod started and its dodge counts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Game
{
    public static class Battle
    {
        public static int Run(List<string> args)
        {
            float seconds = 60f;
            int red = 1, blue = 1;
            var names = new List<string>();
            for (int i = 0; i < args.Count; i++)
            {
                string a = args[i];
                if (a.StartsWith("--") && i + 1 < args.Count)
                {
                    string v = args[++i];
                    bool ok = a == "--seconds" ? float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0f
                            : a == "--red" ? int.TryParse(v, out red) && red > 0
                            : a == "--blue" && int.TryParse(v, out blue) && blue > 0;
                    if (!ok) { Console.Error.WriteLine("bad value '" + v + "' for " + a); return 2; }
                }
                else names.Add(a);
            }
            if (names.Count != 2) { Console.Error.WriteLine("usage: battle \"UNIT[+UNIT...]\" \"UNIT[+UNIT...]\" [--seconds N] [--red N] [--blue N]"); return 2; }
            var db = ContentDatabase.Instance().LandfallContentDatabase;
            var sides = names.Select(n => n.Split('+').Select(u => u.Trim()).ToArray()).ToArray();
            var bps = sides.Select(s => s.Select(u => db.FindUnitBlueprint(u)).ToArray()).ToArray();
            for (int i = 0; i < 2; i++)
                for (int k = 0; k < bps[i].Length; k++)
                    if (!bps[i][k]) { Console.Error.WriteLine("unknown unit '" + sides[i][k] + "'"); return 2; }

            var mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            Clear(mode);
            UnityEngine.Random.InitState(1);
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState;
            for (int k = 0; k < bps[0].Length; k++) Spawn(bps[0][k], Team.Red, red, -6f - 2f * k);
            for (int k = 0; k < bps[1].Length; k++) Spawn(bps[1][k], Team.Blue, blue, 6f + 2f * k);
            float start = Time.time;
            HealthHandler.Damaged += OnHit;
            HealthHandler.Died += OnDeath;
            try
            {
                while (!mode.Winner.HasValue && Time.time - start < seconds) EngineLoop.Step();
            }
            finally { HealthHandler.Damaged -= OnHit; HealthHandler.Died -= OnDeath; }
            float end = Time.time;
            // The game goes on showing the field for a while after the winner, so what the mod does at the end runs.
            if (mode.Winner.HasValue) EngineLoop.Run(1f);
            Console.WriteLine(mode.Winner.HasValue ? string.Format(CultureInfo.InvariantCulture, "Winner: {0} at {1:0.00}s{2}", mode.Winner.Value, end,
                                                                   string.IsNullOrEmpty(mode.WinnerText) ? "" : " (" + mode.WinnerText + ")")
                                                   : "No winner after " + seconds + " s");
            if (NR.SixPaths.SxDirector.Started.Count > 0)
                Console.WriteLine("Combinations: " + string.Join(", ", NR.SixPaths.SxDirector.Started.Select(kv => NR.SixPaths.SxDirector.Get(kv.Key).Name + " ×" + kv.Value)));
            if (bps.SelectMany(s => s).Any(bp => !Program.Vanilla.Contains(bp))) Console.WriteLine("Dodges: " + NR.HeroDodge.Stats());
            return 0;
        }

        // The field of an earlier battle in this world is left as the game leaves it: a frame out of battle (so the
        // mod sees the battle end), then its units are gone and no side has won.
        static void Clear(BaseGameMode mode)
        {
            var units = Unity.Entities.World.Active.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>().GetAllUnits();
            if (units.Count == 0 && !mode.Winner.HasValue) return;
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.PlacementState;
            foreach (var u in units) UnityEngine.Object.Destroy(u.gameObject);
            EngineLoop.Step();
            mode.Winner = null;
            mode.WinnerText = null;
        }

        static void Spawn(UnitBlueprint bp, Team team, int count, float z)
        {
            for (int i = 0; i < count; i++)
            {
                var pos = new Vector3((i - (count - 1) / 2f) * 2f, 0f, z);
                bp.Spawn(pos, Quaternion.LookRotation(new Vector3(0f, 0f, -z)), team, out Unit _);
            }
        }

        static string Name(Unit u) { return u ? Program.Text(u.unitBlueprint ? u.unitBlueprint.Entity.Name : u.Entity.Name) + " (" + u.Team + ")" : "?"; }

        static void OnHit(HealthHandler victim, Unit attacker, float damage, DamageType type)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7:0.00}s  {1} hits {2} for {3:0} [{4}]",
                Time.time, Name(attacker), Name(victim.GetComponentInParent<Unit>()), damage, Source(type)));
        }

        static void OnDeath(HealthHandler victim, Unit killer)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7:0.00}s  {1} dies", Time.time, Name(victim.GetComponentInParent<Unit>())));
        }

        // What dealt the hit: the game's weapons hit as Normal damage; otherwise the mod's component on the stack.
        static string Source(DamageType type)
        {
            if (type == DamageType.Normal) return "weapon";
            var mod = typeof(NR.NRPlugin).Assembly;
            foreach (var f in new StackTrace().GetFrames())
            {
                var t = f.GetMethod()?.DeclaringType;
                while (t != null && t.IsNested && t.Name.StartsWith("<")) t = t.DeclaringType;
                if (t != null && t.Assembly == mod && !t.IsAbstract && typeof(MonoBehaviour).IsAssignableFrom(t)) return t.Name;
            }
            return type.ToString();
        }
    }
}
