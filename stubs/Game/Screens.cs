// The host's part of the game's screens: the placement bar, the gameplay settings, the main menu and the unit
// creator. Each opens the screen as the game does, plays the player's pointer where needed and prints what it shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game
{
    public static class Screens
    {
        static string Text(string key) { return Program.Text(key); }

        // ---- the pointer: enter and exit events along the hierarchy, clicks to the nearest handler ----

        static List<GameObject> hovered = new List<GameObject>();

        static PointerEventData Pointer(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            // Each call makes a fresh PointerEventData with only the button set, whereas Unity's
            // input module passes one event data per pointer that carries its position, the
            // pressed and hovered objects and the click count. A handler that reads those fields
            // sees only defaults here.
            return new PointerEventData(EventSystem.current) { button = button };
        }

        static void Send<T>(GameObject go, Action<T> call)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(h);
        }

        // Moves the pointer onto target (null: off every object).
        static void Point(GameObject target)
        {
            var chain = new List<GameObject>();
            for (Transform t = target ? target.transform : null; t; t = t.parent) chain.Add(t.gameObject);
            foreach (var g in hovered.Where(g => g && !chain.Contains(g))) Send<IPointerExitHandler>(g, h => h.OnPointerExit(Pointer()));
            // Enter events run from the topmost newly hovered ancestor down to the target. Unity's
            // input module walks the other way, from the new target up to the common ancestor, so
            // there a child gets its enter before its parents.
            foreach (var g in Enumerable.Reverse(chain).Where(g => !hovered.Contains(g))) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(Pointer()));
            hovered = chain;
        }

        /// <summary>
        /// Only OnPointerClick is sent, to the nearest object up the parents that has a click
        /// handler. Unity's input module also sends pointer down and pointer up around a click, and
        /// clicks only when the press and release land on the same handler, so down and up handlers
        /// never run here.
        /// </summary>
        static void Click(GameObject target, PointerEventData.InputButton button)
        {
            for (Transform t = target ? target.transform : null; t; t = t.parent)
                if (t.GetComponents<IPointerClickHandler>().Length > 0)
                {
                    Send<IPointerClickHandler>(t.gameObject, h => h.OnPointerClick(Pointer(button)));
                    return;
                }
        }

        static string Shown(GameObject root)
        {
            return string.Join(" / ", root.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && t.text != "").Select(t => t.text));
        }

        static Transform Find(Transform root, string name)
        {
            foreach (Transform c in root.GetComponentsInChildren<Transform>()) if (c.name == name && c.gameObject.activeInHierarchy) return c;
            return null;
        }

        // ---- place FACTION: the placement bar ----

        public static int Place(List<string> args)
        {
            var db = ContentDatabase.Instance().LandfallContentDatabase;
            string want = string.Join(" ", args);
            Faction faction = db.GetFactions().FirstOrDefault(f => f && want != "" &&
                (string.Equals(Text(f.Entity.Name), want, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(f.Entity.Name, want, StringComparison.OrdinalIgnoreCase)));
            if (!faction)
            {
                Console.Error.WriteLine("unknown faction '" + want + "'; one of: " + string.Join(", ", db.GetFactions().Where(f => f).Select(f => Text(f.Entity.Name))));
                return 2;
            }
            var ui = new GameObject("PlacementUI", typeof(RectTransform)).AddComponent<PlacementUI>();
            ui.RedrawFactionUnits(faction);
            EngineLoop.Run(0.5f);
            GameObject bar = ui.GetComponentInChildren<UIPointerOver>().gameObject;
            List<UnitButton> shown = Buttons(bar);
            Console.WriteLine("Placement bar: " + Text(faction.Entity.Name) + " (" + faction.Units.Length + " units, " + shown.Count + " buttons)");
            var hint = Find(bar.transform, "JJK_pick_hint");
            if (hint) Console.WriteLine("  hint: " + Shown(hint.gameObject));
            var pickers = new List<string>();
            for (int i = 0; i < shown.Count; i++)
            {
                Console.WriteLine("  " + (i + 1) + ". " + Describe(shown[i]));
                if (Find(shown[i].transform, "JJK_pick_badge")) pickers.Add(shown[i].NameText);
            }
            // Each button with the phase badge: right-click it, list the slots that come out, right-click it again.
            foreach (string name in pickers)
            {
                var before = new HashSet<string>(Buttons(bar).Select(b => b.NameText));
                UnitButton main = Buttons(bar).First(b => b.NameText == name);
                Point(main.gameObject);
                Click(main.gameObject, PointerEventData.InputButton.Right);
                EngineLoop.Run(0.5f);
                List<UnitButton> open = Buttons(bar);
                Console.WriteLine("  right-click " + name + ": " + open.Count + " buttons");
                foreach (UnitButton b in open.Where(b => !before.Contains(b.NameText) || b.NameText == name))
                    Console.WriteLine("    " + (open.IndexOf(b) + 1) + ". " + Describe(b));
                main = Buttons(bar).First(b => b.NameText == name);
                Point(main.gameObject);
                Click(main.gameObject, PointerEventData.InputButton.Right);
                EngineLoop.Run(0.5f);
                Console.WriteLine("  right-click " + name + " again: " + Buttons(bar).Count + " buttons");
            }
            Point(null);
            UnityEngine.Object.Destroy(ui.gameObject);   // the screen closes
            EngineLoop.Step();
            return 0;
        }

        static List<UnitButton> Buttons(GameObject bar)
        {
            return bar.GetComponentsInChildren<UnitButton>().Where(b => b.transform.parent == bar.transform)
                .OrderBy(b => b.transform.GetSiblingIndex()).ToList();
        }

        // The button as shown: name, cost label, and what it says when the pointer rests on it.
        static string Describe(UnitButton b)
        {
            string s = b.NameText + "  " + (b.CostText != "" ? "cost " + b.CostText : "(no cost label)");
            if (Find(b.transform, "JJK_pick_badge")) s += "  [right-click badge]";
            if (Find(b.transform, "JJK_pick_line")) s += "  [phase line]";
            Point(b.gameObject);
            EngineLoop.Run(0.2f);
            var tip = Find(b.transform, "JJK_pick_tip");
            if (tip) s += "  tip: " + Shown(tip.gameObject);
            return s;
        }

        // ---- settings [KEY=VALUE ...]: the gameplay tab of the settings screen ----

        public static int Settings(List<string> args)
        {
            var handler = UnityEngine.Object.FindObjectOfType<GlobalSettingsHandler>();
            SettingsInstance[] items = handler.GameplaySettings;
            var changes = new List<(SettingsInstance item, int index, float value)>();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                string key = eq > 0 ? arg.Substring(0, eq) : arg, value = eq > 0 ? arg.Substring(eq + 1).Trim() : "";
                var found = items.Where(s => Keys(s).Contains(Norm(key))).ToList();
                if (eq <= 0 || found.Count != 1)
                {
                    Console.Error.WriteLine((eq <= 0 ? "expected KEY=VALUE, not '" + arg + "'" : "unknown setting '" + key + "'") +
                        "; one of: " + string.Join(", ", items.Select(s => s.m_settingsKey)));
                    return 2;
                }
                SettingsInstance item = found[0];
                if (item.settingsType == SettingsInstance.SettingsType.Slider)
                {
                    string v = value.TrimEnd('%').Trim();
                    if (!float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f) || f < item.min || f > item.max)
                    {
                        Console.Error.WriteLine("'" + value + "' refused: " + item.m_settingsKey + " is a slider from " + Num(item, item.min) + " to " + Num(item, item.max));
                        return 2;
                    }
                    changes.Add((item, 0, f));
                }
                else
                {
                    int i = Array.FindIndex(item.options, o => string.Equals(Option(item, o), value, StringComparison.OrdinalIgnoreCase) ||
                                                               string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                    if (i < 0 && (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) || i < 0 || i >= item.options.Length))
                    {
                        Console.Error.WriteLine("'" + value + "' refused: " + item.m_settingsKey + " takes 0 to " + (item.options.Length - 1) +
                            " or one of: " + string.Join(", ", item.options.Select(o => Option(item, o))));
                        return 2;
                    }
                    changes.Add((item, i, 0f));
                }
            }
            string[] files = Chainloader.PluginInfos.Keys.Select(g => Path.Combine(Paths.ConfigPath, g + ".cfg")).ToArray();
            string[][] old = files.Select(f => File.Exists(f) ? File.ReadAllLines(f) : new string[0]).ToArray();
            foreach (var c in changes)
            {
                string was = Value(c.item);
                if (c.item.settingsType == SettingsInstance.SettingsType.Slider) c.item.ChangeSliderValue(c.value);
                else c.item.ChangeValue(c.index);
                items = handler.GameplaySettings;   // the screen reads its list again after a change
                Console.WriteLine("set " + Text(c.item.settingName) + ": " + was + " -> " + Value(c.item));
            }
            for (int k = 0; k < files.Length; k++)
            {
                string[] now = File.Exists(files[k]) ? File.ReadAllLines(files[k]) : new string[0];
                foreach (string line in now.Where(l => !l.StartsWith("#") && l.Contains('=') && !old[k].Contains(l)))
                    Console.WriteLine("  config/" + Path.GetFileName(files[k]) + ": " + line);
            }
            items = handler.GameplaySettings;
            Console.WriteLine("Gameplay settings (" + items.Length + " items)");
            foreach (SettingsInstance s in items)
            {
                if (s.settingsType == SettingsInstance.SettingsType.Slider)
                    Console.WriteLine("  " + Text(s.settingName) + ": " + Value(s) + "  (slider " + Num(s, s.min) + " to " + Num(s, s.max) + ")");
                else
                    Console.WriteLine("  " + Text(s.settingName) + ": " + string.Join(" | ", s.options.Select((o, i) => i == s.currentValue ? "[" + Option(s, o) + "]" : Option(s, o))));
            }
            return 0;
        }

        static string Norm(string s) { return new string(s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray()); }

        // A setting answers to its key, its key without the part before a colon, or its name as shown.
        static string[] Keys(SettingsInstance s)
        {
            string k = s.m_settingsKey ?? "";
            return new[] { Norm(k), Norm(k.Substring(k.IndexOf(':') + 1)), Norm(Text(s.settingName)) };
        }

        static string Option(SettingsInstance s, string o) { return s.localizeOptions ? Text(o) : o; }
        static string Num(SettingsInstance s, float v) { return v.ToString("0.##", CultureInfo.InvariantCulture) + (s.DisplayPercentage ? " %" : ""); }
        static string Value(SettingsInstance s)
        {
            if (s.settingsType == SettingsInstance.SettingsType.Slider) return Num(s, s.currentSliderValue);
            return s.currentValue >= 0 && s.currentValue < s.options.Length ? Option(s, s.options[s.currentValue]) : s.currentValue.ToString();
        }

        // ---- menu [--press N]: the main menu scene, its panels and the button pressed on each ----

        public static int Menu(List<string> args)
        {
            int press = 1;
            int pi = args.IndexOf("--press");
            if (pi >= 0 && (pi + 1 >= args.Count || !int.TryParse(args[pi + 1], out press) || press < 1))
            {
                Console.Error.WriteLine("--press takes a button number from 1");
                return 2;
            }
            SceneManager.LoadScene("MainMenu");
            float t0 = Time.realtimeSinceStartup;
            Console.WriteLine("Main menu loaded");
            var seen = new HashSet<Canvas>();
            var modal = ServiceLocator.GetService<ModalPanel>();
            for (int frame = 0; frame < 60 * 30; frame++)
            {
                EngineLoop.Step();
                string at = "  at " + (Time.realtimeSinceStartup - t0).ToString("0.0", CultureInfo.InvariantCulture) + " s: ";
                if (modal && modal.IsPopupOpen && modal.Buttons.Length > 0)
                {
                    Console.WriteLine(at + "modal panel \"" + modal.Title + "\"");
                    Console.WriteLine("    " + modal.Text);
                    for (int i = 0; i < modal.Buttons.Length; i++) Console.WriteLine("    button " + (i + 1) + ": " + modal.Buttons[i]);
                    int n = Math.Min(press, modal.Buttons.Length);
                    Console.WriteLine("    press " + n + ": " + modal.Buttons[n - 1]);
                    modal.Press(n - 1);
                }
                // A canvas of its own with buttons on it is a panel too.
                foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    if (seen.Contains(c) || c.transform.parent || c.GetComponentsInChildren<Button>().Length == 0) continue;
                    seen.Add(c);
                    Console.WriteLine(at + "panel " + c.name);
                    Button[] buttons = c.GetComponentsInChildren<Button>();
                    foreach (TMP_Text t in c.GetComponentsInChildren<TMP_Text>().Where(t => !t.GetComponentInParent<Button>() && t.text != ""))
                        Console.WriteLine("    " + t.text);
                    for (int i = 0; i < buttons.Length; i++) Console.WriteLine("    button " + (i + 1) + ": " + Shown(buttons[i].gameObject));
                    // A press that leaves the panel open (a tick box) goes on to the next button.
                    for (int n = Math.Min(press, buttons.Length); c && n <= buttons.Length; n++)
                    {
                        Console.WriteLine("    press " + n + ": " + Shown(buttons[n - 1].gameObject));
                        Click(buttons[n - 1].gameObject, PointerEventData.InputButton.Left);
                        EngineLoop.Step();
                    }
                    if (c) Console.WriteLine("    (the panel stays open)");
                }
            }
            Console.WriteLine("  (30 s on the main menu)");
            return 0;
        }

        // ---- editor: the unit creator scene and the unit bases it offers ----

        public static int Editor()
        {
            SceneManager.LoadScene("UnitCreator");
            EngineLoop.Step();
            var editor = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
            Console.WriteLine("Unit creator: " + editor.UnitBases.Length + " unit bases");
            foreach (var w in editor.UnitBases.Where(w => w != null))
            {
                UnitBlueprint bp = w.UnitBaseBlueprint;
                Console.WriteLine("  " + Text(w.BaseDisplayName) + "  (blueprint " + (bp ? bp.name : "none") +
                    ", base " + (bp && bp.UnitBase ? bp.UnitBase.name : "none") + ", restriction " + w.UnitBaseRestriction +
                    ", icon " + (w.BaseIcon ? "yes" : "no") + ")");
            }
            return 0;
        }
    }
}
