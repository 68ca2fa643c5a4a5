/*
 * Builds the mod's options as game settings items, each bound to a BepInEx config entry, and adds
 * them to the gameplay settings list. Define creates the items and registers their translated
 * names and tooltips. A Harmony postfix on the GameplaySettings getter then appends them to
 * whatever array the game returns. Before the list is returned, each item is refreshed from its
 * config entry. The merged array is cached and reused for as long as the game keeps returning the
 * same source array. Until Define has created at least one item, the postfix leaves the game's
 * list alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NR
{
    /// <summary>
    /// The mod's options in the game's own settings menu, appended to the gameplay settings.
    /// Each item reads and writes the BepInEx config entry behind it.
    /// </summary>
    public static class InGameSettings
    {
        /// <summary>
        /// Pairs a menu item with Pull, which copies the current config value back into that item
        /// so the menu reflects the config.
        /// </summary>
        sealed class Entry { public SettingsInstance S; public Action Pull; }
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Writes the private m_displayPercentage flag, so a slider shows its value as a
        /// percentage.
        /// </summary>
        static readonly AccessTools.FieldRef<SettingsInstance, bool> percent =
            AccessTools.FieldRefAccess<SettingsInstance, bool>("m_displayPercentage");

        const string LangAuto = "AUTO (SAME AS GAME)";
        /// <summary>
        /// The game array last merged and the merged result built from it, compared by reference in
        /// the postfix.
        /// </summary>
        static SettingsInstance[] lastSrc, lastMerged;

        public static void Define()
        {
            // Clearing first means calling Define again replaces the items instead of duplicating
            // them. Dropping the cache forces the next menu read to merge afresh.
            entries.Clear();
            lastMerged = null;
            lastSrc = null;
            // The config holds the option index, with 0 meaning the same language as the game.
            // Loc.Apply runs only when the chosen index actually changes.
            Choice("SELBEZO: LANGUAGE", NRPlugin.CfgLanguage, new[] { LangAuto, "ENGLISH", "中文", "日本語" }, () => Loc.Apply(), "火影：语言", "SELBEZO：言語",
                "The language of the mod's names, moves and settings. Auto: the same as the game.",
                "模组的名称、招式和设置所用的语言。自动：与游戏相同。",
                "MODの名前・技・設定の言語。自動：ゲームと同じ。");
            Loc.Add(LangAuto, "自动（跟随游戏）", "自動（ゲームに合わせる）"); Loc.Add("ENGLISH", "English", "English");
            Toggle("SELBEZO: CUTSCENES", NRPlugin.CfgCutscenes, "火影：过场镜头", "SELBEZO：カットシーン",
                "The close-ups of his transformation and big moves. Off: everything happens in the battle and the camera stays yours.",
                "变身和大招的特写镜头。关闭：一切都在战场上发生，镜头始终归你。",
                "変身と大技のアップ。オフ：すべて戦場で起き、カメラは引き継がれません。");
            // The config stores a fraction and the slider shows a percentage, so a config value of
            // 1.0 appears as 100 on a 0–200 slider.
            Percent("SELBEZO: DODGE CHANCE", NRPlugin.CfgDodgeChance, 0f, 200f, "火影：闪避频率", "SELBEZO：回避の頻度",
                "How often the heroes get out of the way of a blow or a shot. 100% is normal: they bend their body out of the way of 8 in 10, and the Substitution Jutsu, the shields and Amenotejikara come on top. 0% never, 200% always.",
                "英雄躲开攻击或子弹的频率。100% 为正常：十次中有八次用身体闪开，替身术、护盾和天手力另外生效。0% 从不，200% 每次都躲。",
                "ヒーローが攻撃や弾をかわす頻度。100% が通常：10回のうち8回は体をそらしてかわし、変わり身の術・盾・天手力はそれとは別に出ます。0% はなし、200% は毎回。");
            Toggle("SELBEZO: INFINITE TSUKUYOMI", NRPlugin.CfgTsukuyomi, "火影：无限月读", "SELBEZO：無限月読",
                "Madara casts the Infinite Tsukuyomi when his third eye opens: every enemy is wrapped in the tree for a while. Off: the third eye opens without it.",
                "斑的第三只眼睁开时施展无限月读：所有敌人被神树包裹一段时间。关闭：只睁开第三只眼。",
                "マダラの第三の眼が開くと無限月読：敵はみな神樹にしばらく包まれます。オフ：第三の眼が開くだけ。");
            Toggle("SELBEZO: COMBINATION SKILLS", NRPlugin.CfgCombos, "火影：组合技", "SELBEZO：合体技",
                "Six Paths Selbezo and Six Paths Sasuke on the same team fight together with their combination skills. Off: each fights on his own.",
                "同一队的六道鸣人和六道佐助会一起使用组合技。关闭：两人各自战斗。",
                "同じチームの六道ナルトと六道サスケが合体技で共に戦います。オフ：それぞれ単独で戦います。");
            Toggle("SELBEZO: SCREEN EFFECTS", NRPlugin.CfgScreenEffects, "火影：屏幕特效", "SELBEZO：画面エフェクト",
                "Full-screen effects near the big moves (impact frames, flashes, the red of the transformation, and the darkening, slow motion and muffled sound of the ultimates).",
                "大招附近的全屏特效（冲击帧、闪光、变身的红色，以及奥义的变暗、慢动作和闷声）。",
                "大技の近くで全画面エフェクト（インパクトフレーム、フラッシュ、変身の赤、奥義の暗転・スローモーション・こもった音）。");
            Percent("SELBEZO: SOUND VOLUME", NRPlugin.CfgSfxVolume, 0f, 100f, "火影：音效音量", "SELBEZO：効果音の音量",
                "Volume of the mod's sound effects.", "模组音效的音量。", "MODの効果音の音量。");
        }

        static void Toggle(string key, BepInEx.Configuration.ConfigEntry<bool> cfg, string zh, string ja, string tip, string tipZh, string tipJa)
        {
            // A missing config entry means no menu item and no translations are added.
            if (cfg == null) return;
            var s = new SettingsInstance { m_settingsKey = key, settingName = key, toolTip = tip,
                settingsType = SettingsInstance.SettingsType.List, options = new[] { "SETTINGS_OFF", "SETTINGS_ON" },
                localizeOptions = true, defaultValue = (bool)cfg.DefaultValue ? 1 : 0, currentValue = cfg.Value ? 1 : 0 };
            // Index 1 is SETTINGS_ON and anything else is off. The config is written only on a
            // real change.
            s.OnValueChanged += v => { bool b = v == 1; if (cfg.Value != b) cfg.Value = b; };
            entries.Add(new Entry { S = s, Pull = () => s.currentValue = cfg.Value ? 1 : 0 });
            Loc.Add(key, zh, ja); Loc.Add(tip, tipZh, tipJa);
        }
        static void Choice(string key, BepInEx.Configuration.ConfigEntry<int> cfg, string[] options, Action changed,
            string zh, string ja, string tip, string tipZh, string tipJa)
        {
            if (cfg == null) return;
            var s = new SettingsInstance { m_settingsKey = key, settingName = key, toolTip = tip,
                settingsType = SettingsInstance.SettingsType.List, options = options, localizeOptions = true,
                defaultValue = (int)cfg.DefaultValue, currentValue = Mathf.Clamp(cfg.Value, 0, options.Length - 1) };
            s.OnValueChanged += v => { if (cfg.Value != v) { cfg.Value = v; changed?.Invoke(); } };
            entries.Add(new Entry { S = s, Pull = () => s.currentValue = Mathf.Clamp(cfg.Value, 0, options.Length - 1) });
            Loc.Add(key, zh, ja); Loc.Add(tip, tipZh, tipJa);
        }
        static void Percent(string key, BepInEx.Configuration.ConfigEntry<float> cfg, float min, float max,
            string zh, string ja, string tip, string tipZh, string tipJa)
        {
            if (cfg == null) return;
            var s = new SettingsInstance { m_settingsKey = key, settingName = key, toolTip = tip,
                settingsType = SettingsInstance.SettingsType.Slider, min = min, max = max,
                defaultSliderValue = (float)cfg.DefaultValue * 100f, currentSliderValue = Mathf.Clamp(cfg.Value * 100f, min, max) };
            percent(s) = true;
            // Slider values are rounded to whole percents, so 37.6 becomes 38 and then 0.38. The
            // tolerance skips writes that would not change the value.
            s.OnSliderValueChanged += v => { float x = Mathf.Round(v) / 100f; if (Mathf.Abs(cfg.Value - x) > 0.0001f) cfg.Value = x; };
            entries.Add(new Entry { S = s, Pull = () => s.currentSliderValue = Mathf.Clamp(cfg.Value * 100f, min, max) });
            Loc.Add(key, zh, ja); Loc.Add(tip, tipZh, tipJa);
        }

        [HarmonyPatch(typeof(GlobalSettingsHandler), "GameplaySettings", MethodType.Getter)]
        static class GameplayTab
        {
            static void Postfix(ref SettingsInstance[] __result)
            {
                try
                {
                    if (entries.Count == 0 || __result == null) return;
                    // Pulling on every read keeps the items in step with config changes made
                    // outside the menu.
                    foreach (var e in entries) e.Pull();   // pick up config changes made elsewhere
                    if (!ReferenceEquals(__result, lastSrc))
                    {
                        lastSrc = __result;
                        var mine = new HashSet<SettingsInstance>(entries.Select(e => e.S));
                        // Our own items are filtered out of the game's array before being
                        // appended, so each appears exactly once, at the end.
                        lastMerged = __result.Where(x => !mine.Contains(x)).Concat(entries.Select(e => e.S)).ToArray();
                    }
                    // The cached merged array replaces the result even when no rebuild took place.
                    __result = lastMerged;
                }
                catch (Exception e) { NRPlugin.Log.LogWarning("settings menu: " + e.Message); }
            }
        }
    }
}
