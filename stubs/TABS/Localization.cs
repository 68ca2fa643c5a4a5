// Stand-in for the game's localisation and settings: Localizer (language tables, current language, fonts),
// LocalizationSettings, LocalizeText, SettingsInstance and GlobalSettingsHandler (the settings screen's lists).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using TMPro;
using UnityEngine;

public static class Localizer
{
    public enum Language { English, French, German, Italian, Spanish, Polish, Korean, Japanese, Chinese }

    static LocalizationSettings m_settings;
    static Dictionary<Language, Dictionary<string, string>> m_localization = new Dictionary<Language, Dictionary<string, string>>();
    static Language m_locale = Language.English;
    static readonly Dictionary<Language, Dictionary<string, string>> bundles = new Dictionary<Language, Dictionary<string, string>>();

    // The game's shipped strings for one language; English fills what a language lacks.
    public static void AddBundle(Language lang, IDictionary<string, string> strings)
    {
        if (!bundles.TryGetValue(lang, out var b)) bundles[lang] = b = new Dictionary<string, string>();
        foreach (var kv in strings) b[kv.Key] = kv.Value;
        m_localization.Remove(lang);
    }

    public static void SetSettings(LocalizationSettings settings) { m_settings = settings; }

    // Loads a language's table from the bundles the first time, then hands back the loaded table.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Dictionary<string, string> GetLanguage(Language lang)
    {
        if (m_localization.TryGetValue(lang, out var table)) return table;
        table = new Dictionary<string, string>();
        if (bundles.TryGetValue(Language.English, out var en)) foreach (var kv in en) table[kv.Key] = kv.Value;
        if (lang != Language.English && bundles.TryGetValue(lang, out var own)) foreach (var kv in own) table[kv.Key] = kv.Value;
        m_localization[lang] = table;
        return table;
    }

    public static void SetLanguage(Language lang)
    {
        m_locale = lang;
        m_localization.Remove(lang);
        GetLanguage(lang);
        foreach (LocalizeText t in UnityEngine.Object.FindObjectsOfType<LocalizeText>()) t.Refresh();
    }

    // A key the table lacks is shown as it is.
    public static string GetText(string key)
    {
        if (key == null) return "";
        return GetLanguage(m_locale).TryGetValue(key, out string s) ? s : key;
    }

    public static TMP_FontAsset GetCurrentFont(int index) { return m_settings ? m_settings.GetFont(m_locale, index) : null; }
}

// The fonts of each language, by slot.
public class LocalizationSettings : ScriptableObject
{
    readonly Dictionary<Localizer.Language, TMP_FontAsset[]> fonts = new Dictionary<Localizer.Language, TMP_FontAsset[]>();

    public TMP_FontAsset GetFont(Localizer.Language lang, int index)
    {
        return fonts.TryGetValue(lang, out var f) && index >= 0 && index < f.Length ? f[index] : null;
    }
}

namespace Landfall.TABS
{
    // Shows a localised string in the text beside it (when enabled and when it starts), and again whenever the language
    // changes.
    public class LocalizeText : MonoBehaviour
    {
        public string LocaleID;
        public bool Localized = true;
        public TextMeshProUGUI Text;

        void Awake() { if (!Text) Text = GetComponent<TextMeshProUGUI>(); }
        void OnEnable() { Refresh(); }
        void Start() { Refresh(); }

        internal void Refresh()
        {
            if (Text && LocaleID != null) Text.text = Localized ? Localizer.GetText(LocaleID) : LocaleID;
        }
    }
}

// One item of a settings list: a list of options or a slider.
public class SettingsInstance
{
    public enum SettingsType { List, Slider }

    public string m_settingsKey, settingName, toolTip;
    public SettingsType settingsType;
    public string[] options = new string[0];
    public bool localizeOptions;
    public int defaultValue, currentValue;
    public float min, max = 1f, defaultSliderValue, currentSliderValue;
    bool m_displayPercentage;

    public event Action<int> OnValueChanged;
    public event Action<float> OnSliderValueChanged;

    public bool DisplayPercentage => m_displayPercentage;

    public void ChangeValue(int value)
    {
        currentValue = Mathf.Clamp(value, 0, Mathf.Max(0, options.Length - 1));
        OnValueChanged?.Invoke(currentValue);
    }

    public void ChangeSliderValue(float value)
    {
        currentSliderValue = Mathf.Clamp(value, min, max);
        OnSliderValueChanged?.Invoke(currentSliderValue);
    }
}

// The settings screen's lists; the gameplay list is what the gameplay tab shows.
public class GlobalSettingsHandler : MonoBehaviour
{
    [SerializeField] SettingsInstance[] m_gameplaySettings = new SettingsInstance[0];

    public SettingsInstance[] GameplaySettings
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return m_gameplaySettings; }
    }

    public void SetGameplaySettings(SettingsInstance[] settings) { m_gameplaySettings = settings ?? new SettingsInstance[0]; }
}
