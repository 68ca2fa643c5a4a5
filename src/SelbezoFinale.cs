using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameMode;
using NR.Abilities;
using NR.Hero;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NR
{
    // Holds back the end of a match for a while so a finishing attack can play out.
    public static class Finale
    {
        static float until;
        /// <summary>
        /// Max keeps a shorter hold from cutting off a longer one already running. Time.time is
        /// scaled time.
        /// </summary>
        public static void Hold(float seconds) { until = Mathf.Max(until, Time.time + seconds); }
        public static float Left { get { return Mathf.Max(0f, until - Time.time); } }
    }

    // Defers the game's own DecideWinner while a Finale hold is active and replays it once
    // the hold has run out (at most 12 seconds of real time). Multiplayer modes are left alone.
    [HarmonyPatch(typeof(BaseGameMode), "DecideWinner")]
    static class DecideWinnerPatch
    {
        static bool passing;
        static Coroutine pending;
        static BaseGameMode mode;
        static Landfall.TABS.Team team;
        static string text;

        static bool Prefix(BaseGameMode __instance, Landfall.TABS.Team winningTeam, string subText)
        {
            // Set while the deferred call runs, so that call reaches the game unchanged.
            if (passing) return true;
            try
            {
                if (__instance == null || !NRPlugin.Instance) return true;
                if (__instance.GetType().Name.Contains("Multiplayer")) return true;
                // Holds under 0.05 s are ignored. Once a replay is pending, every call is deferred
                // and only updates the stored arguments.
                if (pending == null && Finale.Left <= 0.05f) return true;
                // The latest call's winner and text are the ones replayed.
                mode = __instance; team = winningTeam; text = subText;
                if (pending == null) pending = NRPlugin.Instance.StartCoroutine(Later());
                return false;
            }
            catch { return true; }
        }

        static IEnumerator Later()
        {
            float real = 0f;
            // Left follows scaled time, while real counts unscaled time, so slow motion or pause
            // cannot stretch the wait past 12 seconds.
            while (Finale.Left > 0f && real < 12f) // safety: never miss a finish by more than this
            {
                // Clearing pending lets the next DecideWinner be handled fresh.
                if (!NRAbility.InBattle) { pending = null; yield break; } // fight already ended without us
                real += Time.unscaledDeltaTime;
                yield return null;
            }
            pending = null;
            if (!NRAbility.InBattle || mode == null) yield break;
            // The finally resets the flag even when the call throws.
            passing = true;
            try { mode.DecideWinner(team, text); }
            catch (Exception e) { NRPlugin.Log.LogWarning("Deferred DecideWinner: " + e.Message); }
            finally { passing = false; }
        }
    }
}
