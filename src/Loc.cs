using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using NR.Hero;
using TMPro;
using UnityEngine;

namespace NR
{
    // Injects the mod's strings into the language dictionaries right when Localizer fills
    // them. Values are computed per call from the user setting so the Settings screen's
    // instant apply works without restarts.
    public static class Loc
    {
        /// <summary>
        /// The English text is the key; the value holds (Chinese, Japanese).
        /// </summary>
        static readonly Dictionary<string, ValueTuple<string, string>> T = new Dictionary<string, ValueTuple<string, string>>();
        /// <summary>
        /// Keyed by dictionary reference. It keeps each table's own values so they can be restored
        /// when another mode is chosen.
        /// </summary>
        static readonly Dictionary<Dictionary<string, string>, Dictionary<string, string>> originals = new Dictionary<Dictionary<string, string>, Dictionary<string, string>>();
        public static int? TestMode; // debug only: force-render a mode per language
        public static void Add(string en, string ch, string ja)
        {
            T[en] = new ValueTuple<string, string>(ch, ja);
        }
        /// <summary>
        /// 0 Auto, 1 English, 2 Chinese, 3 Japanese. TestMode overrides the setting, and
        /// out-of-range values are clamped.
        /// </summary>
        public static int Mode { get { return Mathf.Clamp(TestMode ?? (NRPlugin.CfgLanguage != null ? NRPlugin.CfgLanguage.Value : 0), 0, 3); } }
        // Mode forces a language; Auto follows the game's own locale.
        public static Localizer.Language Shown
        {
            get
            {
                if (Mode == 1) return Localizer.Language.English;
                if (Mode == 2) return Localizer.Language.Chinese;
                if (Mode == 3) return Localizer.Language.Japanese;
                return Current;
            }
        }
        public static Localizer.Language Current
        {
            get
            {
                try
                {
                    // If the field is missing or unreadable, English is used.
                    object lv = locale?.GetValue(null); // m_locale, a Localizer.Language
                    if (lv is Localizer.Language) return (Localizer.Language)lv;
                }
                catch { }
                return Localizer.Language.English;
            }
        }
        public static void Inject(Localizer.Language lang, Dictionary<string, string> dict)
        {
            if (dict == null) return;
            int mode = Mode;
            // A forced mode applies to every table; Auto only fills the table of the matching
            // language.
            bool ch = mode == 2 || (mode == 0 && lang == Localizer.Language.Chinese);
            bool jp = mode == 3 || (mode == 0 && lang == Localizer.Language.Japanese);
            Dictionary<string, string> before;
            if (!originals.TryGetValue(dict, out before)) originals[dict] = before = new Dictionary<string, string>();
            foreach (KeyValuePair<string, ValueTuple<string, string>> kv in T)
            {
                // The original is recorded only the first time a key is seen for this table, so
                // injected text is never saved as original.
                if (!before.ContainsKey(kv.Key)) { string o; before[kv.Key] = dict.TryGetValue(kv.Key, out o) ? o : null; }
                if (ch) dict[kv.Key] = kv.Value.Item1;
                else if (jp) dict[kv.Key] = kv.Value.Item2;
                else if (mode == 1) dict[kv.Key] = kv.Key;
                else if (before[kv.Key] != null) dict[kv.Key] = before[kv.Key];
                else dict.Remove(kv.Key);
            }
        }
        /// <summary>
        /// Runs each time the game returns a language table.
        /// </summary>
        [HarmonyPatch(typeof(Localizer), "GetLanguage")]
        static class GetLanguagePatch { static void Postfix(Localizer.Language lang, Dictionary<string, string> __result) { Inject(lang, __result); } }
        // Re-injects loaded tables, updates the font fallbacks and refreshes the shown language.
        public static void Apply()
        {
            InjectLoaded();
            Fonts();
            // Sets the game's own locale again so text redraws; forced languages arrive through
            // the injected tables.
            try { Localizer.SetLanguage(Current); }
            catch (Exception e) { NRPlugin.Log.LogWarning("Loc refresh: " + e.Message); }
        }
        // Appends the Chinese and Japanese fonts to the end of every language's fallback list.
        public static void Fonts()
        {
            try
            {
                var ls = AccessTools.Field(typeof(Localizer), "m_settings")?.GetValue(null) as LocalizationSettings;
                if (!ls) return;
                Localizer.Language[] all = { Localizer.Language.English, Localizer.Language.French, Localizer.Language.German,
                    Localizer.Language.Italian, Localizer.Language.Korean, Localizer.Language.Polish, Localizer.Language.Spanish,
                    Localizer.Language.Chinese, Localizer.Language.Japanese };
                // Font slots 0 to 3.
                for (int fi = 0; fi < 4; fi++)
                {
                    TMP_FontAsset jp = ls.GetFont(Localizer.Language.Japanese, fi);
                    TMP_FontAsset ch = ls.GetFont(Localizer.Language.Chinese, fi);
                    foreach (Localizer.Language lang in all)
                    {
                        TMP_FontAsset f = ls.GetFont(lang, fi);
                        if (!f) continue;
                        if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
                        // Japanese fonts, and every non-Chinese font while Japanese is forced, get the
                        // Japanese fallback first; otherwise the Chinese one comes first.
                        TMP_FontAsset[] order = lang == Localizer.Language.Japanese || (lang != Localizer.Language.Chinese && Mode == 3)
                            ? new[] { jp, ch } : new[] { ch, jp };
                        foreach (TMP_FontAsset font in order)
                        {
                            if (!font || font == f) continue;
                            f.fallbackFontAssetTable.Remove(font); // de-dupe; append so existing fallbacks keep priority
                            f.fallbackFontAssetTable.Add(font);
                        }
                    }
                }
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("Loc fonts: " + e.Message); }
        }
        // Also refresh whatever bundle tables are already loaded (displayed text only updates
        // on SetLanguage, which we call separately).
        public static void InjectLoaded()
        {
            try
            {
                var fi = AccessTools.Field(typeof(Localizer), "m_localization");
                var map = fi?.GetValue(null) as Dictionary<Localizer.Language, Dictionary<string, string>>;
                if (map == null) return;
                foreach (var kv in map) Inject(kv.Key, kv.Value);
            }
            catch (Exception e) { NRPlugin.Log.LogWarning("Loc inject: " + e.Message); }
        }
        /// <summary>
        /// Looked up once. If the field is missing this is null, and Current falls back to English.
        /// </summary>
        static readonly System.Reflection.FieldInfo locale = AccessTools.Field(typeof(Localizer), "m_locale");
    }
}
