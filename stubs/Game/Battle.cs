// The host's battle screen: spawns red against blue, sets the game state to battle, steps the game and prints each
// hit (time, attacker, victim, damage and what dealt it), each death and the winner.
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
            if (names.Count != 2) { Console.Error.WriteLine("usage: battle \"UNIT\" \"UNIT\" [--seconds N] [--red N] [--blue N]"); return 2; }
            var db = ContentDatabase.Instance().LandfallContentDatabase;
            var bps = names.Select(n => db.FindUnitBlueprint(n)).ToArray();
            for (int i = 0; i < 2; i++)
                if (!bps[i]) { Console.Error.WriteLine("unknown unit '" + names[i] + "'"); return 2; }

            UnityEngine.Random.InitState(1);
            ServiceLocator.GetService<GameStateManager>().GameState = GameState.BattleState;
            Spawn(bps[0], Team.Red, red, -6f);
            Spawn(bps[1], Team.Blue, blue, 6f);
            float start = Time.time;
            HealthHandler.Damaged += OnHit;
            HealthHandler.Died += OnDeath;
            var mode = ServiceLocator.GetService<GameModeService>().CurrentGameMode;
            try
            {
                while (!mode.Winner.HasValue && Time.time - start < seconds) EngineLoop.Step();
            }
            finally { HealthHandler.Damaged -= OnHit; HealthHandler.Died -= OnDeath; }
            Console.WriteLine(mode.Winner.HasValue ? "Winner: " + mode.Winner.Value + (string.IsNullOrEmpty(mode.WinnerText) ? "" : " (" + mode.WinnerText + ")")
                                                   : "No winner after " + seconds + " s");
            return 0;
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
