/*
 * Gathers a humanoid unit base, a template blueprint and a template combat move, resets
 * AbilityById and PhasePicker, builds the Selbezo content from them, then runs the Loc and
 * EditorIntegration steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace NR.Content
{
    public static class NRContent
    {
        public static readonly Dictionary<int, GameObject> AbilityById = new Dictionary<int, GameObject>();

        public static void Build()
        {
            var baseGo = DB.UnitBase("Humanoid_1");
            if (!baseGo) throw new Exception("Humanoid unit base not found");
            // The second blueprint is used only when the first lookup gives null.
            var blueprint = DB.Blueprint("UNIT_LEGACY_LEG_SUPERBOXER") ?? DB.Blueprint("UNIT_SECRET_TAEKWONDO");
            if (!blueprint) throw new Exception("template blueprint not found");
            // A vanilla combat move used as the template for custom abilities.
            var template = DB.Move("Boxer_Dodge")
                ?? DB.Land.GetCombatMoves().First(g => g && g.GetComponent<SpecialAbility>());
            // Both are cleared first, so a repeated Build starts from empty state.
            AbilityById.Clear();
            PhasePicker.Clear();
            // A Selbezo failure is logged and swallowed, so the Loc and editor steps still run.
            try { Selbezo.SelbezoContent.Build(baseGo, blueprint, template, DB.MaxFactionIndex); }
            catch (Exception e) { NRPlugin.Log.LogError("Selbezo failed to build: " + e); }
            Loc.InjectLoaded();
            Loc.Fonts();
            EditorIntegration.Init();
        }
    }
}
