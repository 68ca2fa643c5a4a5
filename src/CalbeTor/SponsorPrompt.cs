/*
 * Shows a one-time support notice on the title screen. Begin creates a single persistent
 * controller whose Start coroutine waits for the ready callback, the main menu, and any first-run
 * screen to clear. Open then builds an overlay canvas of images, text, a toggle and two buttons.
 * Both buttons go through Finish, which saves the "stay quiet" choice only when the toggle is
 * ticked and removes the canvas. A marker object that survives scene loads keeps the notice to one
 * showing per session. The canvas is also removed once the player leaves the main menu.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CalbeTor
{
    /// <summary>
    /// An optional support notice drawn in the game's own menu style.
    /// It never writes into the mod's settings. The only thing it remembers is
    /// the player's choice to stay quiet, and it appears at most once per session.
    /// </summary>
    public class SponsorPrompt : MonoBehaviour
    {
        private const string Url = "https://sponsor.example/membership";
        private const string Preference = "nornevex.sponsor.hide";
        private const string Marker = "Nornevex_SponsorPrompt_Shown";
        /// <summary>
        /// DiscordNote looks for this exact object name and waits while it exists, so renaming it
        /// would let the two notices stack.
        /// </summary>
        private const string CanvasName = "Nornevex_SponsorPrompt_Canvas";
        private static readonly Color Green = new Color32(0, 208, 128, 255);
        private static readonly Color Grey = new Color32(56, 58, 66, 255);
        /// <summary>
        /// Guards Begin so repeated calls from several callers still produce one controller.
        /// </summary>
        private static SponsorPrompt instance;
        private Func<bool> ready;
        private Func<Localizer.Language> language;
        private Func<string, Texture2D> texture;
        private GameObject canvas;
        /// <summary>
        /// Mirrors the tick in the checkbox. Open resets it to false, and only Finish reads it.
        /// </summary>
        private bool never;
        /// <summary>
        /// When true, the visit button opens nothing and Finish saves nothing, so the card can be
        /// shown without side effects.
        /// </summary>
        private bool preview;
        private TMP_FontAsset font;
        private Sprite panel;
        private Sprite edge;
        /// <summary>
        /// The key both read in Start and written in Finish. A nonzero stored int suppresses the
        /// notice in later sessions.
        /// </summary>
        private string preferenceKey = "nornevex.sponsor.hide";

        public static void Begin(Func<bool> isReady, Func<Localizer.Language> getLanguage,
            Func<string, Texture2D> getTexture)
        {
            if (instance)
            {
                return;
            }
            // DontDestroyOnLoad keeps the coroutine alive across the scene change from menu to
            // battle and back.
            GameObject owner = new GameObject("Nornevex_SponsorPrompt_Controller");
            DontDestroyOnLoad(owner);
            instance = owner.AddComponent<SponsorPrompt>();
            instance.ready = isReady;
            instance.language = getLanguage;
            instance.texture = getTexture;
        }

        private IEnumerator Start()
        {
            while (!ready())
            {
                yield return null;
            }
            while (!OnMenu)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Each round waits 3 real seconds on the menu so the title can settle, then rechecks
            // the menu, because a scene load may have started meanwhile.
            while (true)
            {
                if (!OnMenu)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    continue;
                }
                yield return new WaitForSecondsRealtime(3f);
                if (!OnMenu)
                {
                    continue;
                }
                // Yields frame by frame while the first-run window exists or reports pending
                // notes, so the notice never opens on top of it.
                while (OnMenu && (GameObject.Find("JJK_FirstRunCanvas") || FirstRunPending()))
                {
                    yield return null;
                }
                // Breaks only if the menu is still loaded after the wait; otherwise the outer loop
                // starts over.
                if (OnMenu)
                {
                    break;
                }
            }
            // A marker found here means another copy already showed the notice this session.
            if (PlayerPrefs.GetInt(preferenceKey, 0) != 0 || GameObject.Find(Marker))
            {
                yield break;
            }
            // The marker is created before Open and survives scene loads, so even a failed or
            // cancelled showing counts as the session's one showing.
            DontDestroyOnLoad(new GameObject(Marker));
            Open(false);
            // Stay only while the player is still at the title. Once they
            // choose to enter the game, return to nothing: the notice must
            // never sit on top of a battle.
            while (canvas && OnMenu)
            {
                yield return null;
            }
            if (canvas)
            {
                Destroy(canvas);
            }
        }

        private static bool OnMenu
        {
            get
            {
                return SceneManager.GetSceneByName("MainMenu").isLoaded;
            }
        }

        /// <summary>
        /// Looks up the first-run type by name through reflection and reads its static NotesPending
        /// property. Returns false if the type or property is absent, or if the read throws.
        /// </summary>
        private static bool FirstRunPending()
        {
            try
            {
                Type type = HarmonyLib.AccessTools.TypeByName("ER.FirstRun");
                System.Reflection.PropertyInfo pending = type?.GetProperty("NotesPending");
                return pending != null && (bool)pending.GetValue(null, null);
            }
            catch
            {
                return false;
            }
        }

        private string Say(string en, string zh, string ja)
        {
            // Any language other than Japanese or Chinese falls back to the English text.
            Localizer.Language lang = language();
            if (lang == Localizer.Language.Japanese)
            {
                return ja;
            }
            if (lang == Localizer.Language.Chinese)
            {
                return zh;
            }
            return en;
        }

        private Sprite Art(string name)
        {
            // Returns null when the texture callback finds nothing. The images built from it then
            // draw as plain coloured rectangles.
            Texture2D tex = texture("tex/" + name + ".png");
            if (!tex)
            {
                return null;
            }
            // The 16-pixel border on each side makes the sprite nine-slice, so corners keep their
            // size as the panel stretches to 860 by 470.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(16f, 16f, 16f, 16f));
        }

        private void Open(bool isPreview)
        {
            preview = isPreview;
            never = false;
            // Removes any earlier canvas so a second Open replaces the card instead of adding one.
            if (canvas)
            {
                Destroy(canvas);
            }
            // Without an EventSystem in the scene the buttons and toggle would not receive clicks,
            // so one is created if none exists.
            if (!EventSystem.current)
            {
                new GameObject("Nornevex_SponsorEvents", typeof(EventSystem), typeof(StandaloneInputModule));
            }
            canvas = new GameObject(CanvasName, typeof(RectTransform));
            Canvas overlay = canvas.AddComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the overlay above the game's own menu canvases.
            overlay.sortingOrder = 5000;
            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1920x1080 reference, weighting width and height equally, so the
            // layout units below are reference pixels.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();
            font = Localizer.GetCurrentFont(0);
            panel = Art("ui_pick_panel");
            edge = Art("ui_pick_edge");

            // The full-screen dim image is a raycast target, so it absorbs clicks meant for the
            // menu underneath while the card is open.
            Stretch(ImageOf("dim", canvas.transform, null, new Color(0f, 0f, 0f, 0.6f)).rectTransform);
            RectTransform box = RectOf("panel", canvas.transform);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(860f, 470f);
            Stretch(ImageOf("back", box, null, new Color(0.07f, 0.07f, 0.09f, 1f)).rectTransform);
            Stretch(ImageOf("fill", box, panel, new Color(0.07f, 0.07f, 0.09f, 1f)).rectTransform);
            // The outline ignores raycasts so it does not block clicks on the controls inside the
            // box.
            Image outline = ImageOf("edge", box, edge, Green);
            Stretch(outline.rectTransform);
            outline.raycastTarget = false;

            // Texts are anchored to the top centre of the box, so negative y offsets move them
            // downward, for example -276 puts the note 276 units below the top edge.
            Text(box, Say("Support the mods", "支持模组开发", "MODの開発を応援"), 40f, Color.white,
                new Vector2(0f, -42f), new Vector2(780f, 58f), TextAlignmentOptions.Center);
            Text(box, Say("Enjoying the mods? You can support future updates on Patreon. Thank you for playing!",
                "喜欢这些模组吗？欢迎通过 Patreon 支持未来更新。感谢游玩！",
                "MODを楽しんでいますか？Patreonで今後の更新を応援できます。遊んでくれてありがとう！"), 26f,
                new Color(0.88f, 0.88f, 0.9f), new Vector2(0f, -128f), new Vector2(740f, 130f),
                TextAlignmentOptions.Center);
            Text(box, Say("Support is optional.", "赞助完全自愿。", "支援は任意です。"), 21f,
                new Color(0.68f, 0.7f, 0.74f), new Vector2(0f, -276f), new Vector2(740f, 32f),
                TextAlignmentOptions.Center);
            Check(box);

            // Buttons sit on the bottom centre anchor. With a width of 230, x=70 spans -45 to 185
            // and x=305 spans 190 to 420, which fits inside the box's half-width of 430.
            ButtonOf(box, Say("Visit Patreon", "访问 Patreon", "Patreonを見る"), true, new Vector2(70f, 36f), () =>
            {
                if (!preview)
                {
                    Application.OpenURL(Url);
                }
                Finish();
            });
            ButtonOf(box, Say("Later", "以后再说", "あとで"), false, new Vector2(305f, 36f), Finish);
        }

        private void Finish()
        {
            // The choice is written only when the toggle is ticked outside preview. Either button
            // leaves the stored value unchanged otherwise.
            if (!preview && never)
            {
                PlayerPrefs.SetInt(preferenceKey, 1);
                PlayerPrefs.Save();
            }
            if (canvas)
            {
                Destroy(canvas);
            }
            // Clears the field explicitly because Destroy takes effect at frame end, and Start's
            // loop must stop at once.
            canvas = null;
        }

        private static RectTransform RectOf(string name, Transform parent)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            return (RectTransform)obj.transform;
        }

        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // Zero offsets with anchors at 0 and 1 make the rect fill its parent exactly.
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        private static Image ImageOf(string name, Transform parent, Sprite sprite, Color color)
        {
            Image image = RectOf(name, parent).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            if (sprite)
            {
                // Sliced mode is used only with a sprite. Without one, Image draws a plain
                // rectangle in the given colour.
                image.type = Image.Type.Sliced;
            }
            image.color = color;
            return image;
        }

        private TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
            Vector2 pos, Vector2 bounds, TextAlignmentOptions align)
        {
            RectTransform rect = RectOf("text", parent);
            // The top-centre pivot and anchor make pos the label's top-middle point relative to
            // the parent's top edge.
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = bounds;
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (font)
            {
                label.font = font;
            }
            label.fontSize = size;
            label.color = color;
            label.alignment = align;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        private void ButtonOf(Transform parent, string label, bool main, Vector2 pos, Action click)
        {
            Image back = ImageOf("button", parent, panel, main ? Green : Grey);
            RectTransform rect = back.rectTransform;
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = new Vector2(230f, 62f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            ColorBlock colors = button.colors;
            // The button tint multiplies the image colour. Values above 1, scaled by the 1.2
            // multiplier, brighten on hover, while 0.8 darkens on press.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            colors.colorMultiplier = 1.2f;
            button.colors = colors;
            button.onClick.AddListener(() => click());
            // A zero position and size are overridden by Stretch, which makes the label fill the
            // button.
            Stretch(Text(rect, label, 26f, main ? new Color(0.02f, 0.08f, 0.05f) : Color.white,
                Vector2.zero, Vector2.zero, TextAlignmentOptions.Center).rectTransform);
        }

        private void Check(Transform parent)
        {
            // A fully transparent image gives the row a click target. The frame, tick and label
            // ignore raycasts, so clicks anywhere on the row reach this toggle.
            Image row = ImageOf("check", parent, null, new Color(0f, 0f, 0f, 0f));
            RectTransform rect = row.rectTransform;
            rect.pivot = new Vector2(0f, 0f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
            // From the box's bottom-left corner, x=44 to 374 places the toggle left of the
            // buttons, whose left edge lies 385 units from that corner. Its y range of 50 to 84
            // sits within the buttons' 36 to 98.
            rect.anchoredPosition = new Vector2(44f, 50f);
            rect.sizeDelta = new Vector2(330f, 34f);
            Image frame = ImageOf("frame", rect, edge, new Color(0.8f, 0.82f, 0.86f));
            rect = frame.rectTransform;
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(28f, 28f);
            frame.raycastTarget = false;
            Image tick = ImageOf("tick", rect, null, Green);
            Stretch(tick.rectTransform);
            tick.rectTransform.offsetMin = new Vector2(6f, 6f);
            tick.rectTransform.offsetMax = new Vector2(-6f, -6f);
            tick.enabled = false;
            tick.raycastTarget = false;
            TextMeshProUGUI label = Text(row.rectTransform, Say("Don't show this again", "不再显示", "今後表示しない"),
                22f, new Color(0.86f, 0.86f, 0.9f), Vector2.zero, Vector2.zero,
                TextAlignmentOptions.MidlineLeft);
            Stretch(label.rectTransform);
            label.rectTransform.offsetMin = new Vector2(40f, 0f);
            Button toggle = row.gameObject.AddComponent<Button>();
            toggle.targetGraphic = row;
            toggle.onClick.AddListener(() =>
            {
                // Each click flips the flag and shows the tick only while it is set.
                never = !never;
                tick.enabled = never;
            });
        }

        /// <summary>
        /// The game's UI language, read straight from its localiser.
        /// </summary>
        public static Localizer.Language GameLanguage()
        {
            try
            {
                // Reads the localiser's static m_locale field by reflection. A missing field, a
                // failed read, or a value of another type all fall through to English.
                object value = HarmonyLib.AccessTools.Field(typeof(Localizer), "m_locale")?.GetValue(null);
                if (value is Localizer.Language l)
                {
                    return l;
                }
            }
            catch
            {
            }
            return Localizer.Language.English;
        }
    }
}
