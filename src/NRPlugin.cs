/*
 * Sets up the mod when the plugin loads and makes its settings readable from anywhere through
 * static members. Awake binds the config entries and starts the helper systems, giving them
 * lambdas so they read Ready and Loc.Shown at the time they ask. It then applies the Harmony patch
 * classes in this assembly one class at a time, adds BattleCleanup and starts Init. Init waits for
 * the game's services and content database, pauses briefly, then builds the content and sets
 * Ready. The static properties combine test overrides with config values, so callers read a single
 * value.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NR
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("nornevex.gore", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nornevex.cybertabs", BepInDependency.DependencyFlags.SoftDependency)]
    public class NRPlugin : BaseUnityPlugin
    {
        public const string GUID = "nornevex.selbezo", NAME = "Selbezo", VERSION = "1.5.4";
        public const string GORE_GUID = "nornevex.gore", CT_GUID = "nornevex.cybertabs";

        /// <summary>
        /// Instance, Log and Dir are assigned in Awake and stay null until it runs.
        /// </summary>
        public static NRPlugin Instance;
        public static ManualLogSource Log;
        public static string Dir;
        /// <summary>
        /// Ready is false until NRContent.Build returns, and it stays false if Build throws.
        /// </summary>
        public static bool Ready;

        public static ConfigEntry<bool> CfgCutscenes;
        public static ConfigEntry<bool> CfgScreenEffects;
        public static ConfigEntry<float> CfgSfxVolume;
        public static ConfigEntry<bool> CfgTsukuyomi;
        public static ConfigEntry<bool> CfgCombos;
        public static ConfigEntry<float> CfgDodgeChance;
        public static ConfigEntry<int> CfgLanguage;

        // test overrides; null falls back to the default or the config
        public static bool? TestJelly, TestFlexible, TestDodge;
        /// <summary>
        /// Jelly, Flexible and Dodge have no config entry, so they are true unless the matching
        /// test field is set.
        /// </summary>
        public static bool Jelly => TestJelly ?? true;
        public static bool Flexible => TestFlexible ?? true;
        public static bool Dodge => TestDodge ?? true;
        /// <summary>
        /// Uses the config value, or 1 if Awake has not bound it yet, clamped to 0..2. A config
        /// value of 3 gives 2, and -0.5 gives 0.
        /// </summary>
        public static float DodgeChance => Mathf.Clamp(CfgDodgeChance != null ? CfgDodgeChance.Value : 1f, 0f, 2f);
        public static bool? TestCutscenes, TestCinematic, TestCombos;
        public static float? TestTransformAt;
        /// <summary>
        /// An unbound config counts as on. Cinematic follows this value unless TestCinematic is
        /// set.
        /// </summary>
        public static bool CutscenesOn => TestCutscenes ?? (CfgCutscenes == null || CfgCutscenes.Value);
        public static bool Cinematic => TestCinematic ?? CutscenesOn;
        /// <summary>
        /// The default is 0.45. An override is clamped, so a test value of 0 becomes 0.05.
        /// </summary>
        public static float TransformAt => Mathf.Clamp(TestTransformAt ?? 0.45f, 0.05f, 0.95f);
        public static bool CombosOn => TestCombos ?? (CfgCombos == null || CfgCombos.Value);

        /// <summary>
        /// These are fixed values with no config entry behind them.
        /// </summary>
        public const int Clones = 3;
        public const float Launch = 1f;
        public const bool Outline = true;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            Dir = Path.GetDirectoryName(Info.Location);
            CfgCutscenes = Config.Bind("Visuals", "Cutscenes", true,
                "The close-ups of the transformation and the big moves. Off: everything happens in the battle and the camera stays yours.");
            CfgScreenEffects = Config.Bind("Visuals", "ScreenEffects", true,
                "Full-screen effects (impact frames, flashes, the red tint of the transformation, and the darkening, slow motion and muffled sound of the ultimates) when the camera is near.");
            CfgSfxVolume = Config.Bind("Audio", "SfxVolume", 0.8f, "Volume of the mod's sound effects (0-1).");
            CfgTsukuyomi = Config.Bind("Battle", "InfiniteTsukuyomi", true,
                "Madara casts the Infinite Tsukuyomi when his third eye opens: every enemy is wrapped in the tree for a while. Off: the third eye opens without it.");
            CfgCombos = Config.Bind("Battle", "CombinationSkills", true,
                "Six Paths Selbezo and Six Paths Sasuke on the same team fight together with their combination skills. Off: each fights on his own.");
            CfgDodgeChance = Config.Bind("Battle", "SubstitutionChance", 1f,
                "How often the heroes escape a blow or a shot (the Substitution Jutsu, the shields, Amenotejikara): 0 = never, 1 = normal, 2 = twice as often.");
            CfgLanguage = Config.Bind("General", "Language", 0,
                new ConfigDescription(
                    "The mod's language: 0 = the same as the game, 1 = English, 2 = Chinese, 3 = Japanese.",
                    new AcceptableValueRange<int>(0, 3)));
            InGameSettings.Define();
            // Lambdas are passed so the helpers see Ready and the language change later. The
            // texture loader returns null when JAssets has no asset at that path.
            CalbeTor.SponsorPrompt.Begin(() => Ready, () => Loc.Shown, path =>
                JAssets.Has(path) ? JAssets.Tex(path, true, TextureWrapMode.Clamp) : null);
            CalbeTor.DiscordNote.Begin(() => Ready, () => Loc.Shown);

            var harmony = new Harmony(GUID);
            int ok = 0, failed = 0;
            // each patch class is applied on its own, so one failure does not stop the rest
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(NRPlugin).Assembly))
            {
                // The inherit flag is true, so a HarmonyPatch attribute that is only inherited
                // also counts.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                // A class whose patching throws is counted and logged with its message only, and
                // the loop moves on to the next class.
                try { harmony.CreateClassProcessor(type).Patch(); ok++; }
                catch (System.Exception e) { failed++; Log.LogError("Harmony patch " + type.Name + " failed: " + e.Message); }
            }
            Log.LogInfo("Harmony: " + ok + " patch classes applied" + (failed > 0 ? ", " + failed + " failed" : ""));
            // The component sits on the plugin's own GameObject, so it shares the plugin's
            // lifetime.
            gameObject.AddComponent<BattleCleanup>();
            StartCoroutine(Init());
        }

        private System.Collections.IEnumerator Init()
        {
            yield return new WaitUntil(() => FindObjectOfType<ServiceLocator>() != null);
            // wait until the content database and its Landfall part are available
            DM.ContentDatabase cdb = null;
            // Instance() may throw or return null before the game is ready, and both count as not
            // ready. The loop waits a frame and tries again, with no time limit.
            while (cdb == null || cdb.LandfallContentDatabase == null)
            {
                try { cdb = DM.ContentDatabase.Instance(); } catch { cdb = null; }
                if (cdb == null || cdb.LandfallContentDatabase == null) yield return null;
            }
            // Real time is used, so a changed Time.timeScale does not stretch or shorten this
            // pause.
            yield return new WaitForSecondsRealtime(0.6f);
            try
            {
                float t0 = Time.realtimeSinceStartup;
                Content.NRContent.Build();
                // Ready is set only after Build has finished without an exception.
                Ready = true;
                Log.LogInfo("Selbezo content ready (" + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") +
                            " ms); gore: " + (Fx.Gore.Enabled ? "Gore System" : "none"));
            }
            catch (System.Exception e) { Log.LogError("Failed to build the Selbezo mod: " + e); }
        }
    }
}
