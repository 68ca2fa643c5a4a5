/*
 * Runs one unit button in the editor's phase picker. Setup binds the button to a picker row, role
 * and unit, builds a sliding wrapper with badge and linking line once, registers in
 * PhasePicker.Live, and starts a slide only in the frame PhasePicker.RedrawFrame names. Pointer
 * events report hover and right-clicks to PhasePicker, while FoldInto, ForceHint and KeepLogo are
 * entry points for other code. LateUpdate advances a fold or slide, ticks the tooltip and hint
 * Bubbles and the badge blink, and keeps the line's size fixed against the button's scale. All
 * timing uses Time.unscaledTime, so the animations run whatever the game's time scale is.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NR.Content
{
    /// <summary>
    /// One character of a phase group's editor column. Owns the picker UI.
    ///
    /// The button's children are moved into a full-size <c>JJK_pick_slide</c>
    /// rect, so they can slide and scale without moving the layout cell. That
    /// rect also carries the mouse badge, the line between the group's buttons,
    /// and the tooltip and hint bubbles.
    /// </summary>
    public class PhaseButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>
        /// Harmony field accessors read UnitButton's private icon, cost, custom cost and name
        /// fields by name, so the picker can reuse its images, labels and font.
        /// </summary>
        static readonly AccessTools.FieldRef<UnitButton, Image> fIcon =
            AccessTools.FieldRefAccess<UnitButton, Image>("m_icon");
        static readonly AccessTools.FieldRef<UnitButton, TextMeshProUGUI> fCost =
            AccessTools.FieldRefAccess<UnitButton, TextMeshProUGUI>("m_cost");
        static readonly AccessTools.FieldRef<UnitButton, TextMeshProUGUI> fCustomCost =
            AccessTools.FieldRefAccess<UnitButton, TextMeshProUGUI>("m_customUnitCost");
        static readonly AccessTools.FieldRef<UnitButton, LocalizeText> fName =
            AccessTools.FieldRefAccess<UnitButton, LocalizeText>("m_unitName");

        internal PhasePicker.Row R;
        internal int Role;          // 0 main, 1 p1, 2 p2
        internal Landfall.TABS.UnitBlueprint Unit;

        public const string TipOpen = "Right-click: pick a phase";
        public const string TipClose = "Right-click: close";
        public const string HintText = "Right-click a character to pick a phase";

        UnitButton button;
        Image icon;
        TextMeshProUGUI cost, customCost;
        /// <summary>
        /// Taken from the button's name label in Setup; when there is none it stays null and Bubble
        /// text keeps TextMeshPro's default font.
        /// </summary>
        TMP_FontAsset font;

        // the gap between this button and the next
        float spacing = 15f;

        // the slide
        RectTransform slide;
        /// <summary>
        /// A slideStart of -1 means no slide is running; Slide resets slideLen to 0.26 s for an
        /// emerge and 0.22 s otherwise.
        /// </summary>
        float slideStart = -1f, slideLen = 0.22f;
        /// <summary>
        /// A foldStart of -1 means no fold; a running fold takes priority over a slide in
        /// LateUpdate.
        /// </summary>
        float foldStart = -1f;
        /// <summary>
        /// Unscaled time from which the hint may appear, or -1 when none is scheduled.
        /// </summary>
        float hintFrom = -1f;

        // the button's x, including the slide offset
        internal float VisualX => transform.localPosition.x +
            (slide ? slide.anchoredPosition.x * transform.localScale.x : 0f);

        /// <summary>
        /// Can run again on the same object with a new row, role or unit: Build runs only once,
        /// Live gets no duplicate, and slides start only when the picker redraws in this frame.
        /// </summary>
        internal void Setup(PhasePicker.Row r, int role, Landfall.TABS.UnitBlueprint unit)
        {
            R = r; Role = role; Unit = unit;
            button = GetComponent<UnitButton>();
            icon = fIcon(button);
            cost = fCost(button);
            customCost = fCustomCost(button);
            var name = fName(button);
            font = name && name.Text ? name.Text.font : null;
            if (!built) Build();
            if (!PhasePicker.Live.Contains(this)) PhasePicker.Live.Add(this);
            if (PhasePicker.RedrawFrame == Time.frameCount)
            {
                var idx = System.Array.IndexOf(PhasePicker.NewOrder, unit);
                // Phase buttons of the group just opened emerge from the main's spot; e.g. with
                // the main at x 100 and this phase's slot at 180, the slide starts at -80 and
                // eases to 0.
                if (idx >= 0 && role > 0 && PhasePicker.JustOpened == r.G)
                {
                    // the row expands from the main that was right-clicked
                    var mainIdx = System.Array.IndexOf(PhasePicker.NewOrder, r.Main);
                    if (mainIdx >= 0)
                    {
                        float start;
                        // Prefers the main's x from before the redraw, and falls back to its new
                        // slot when no old layout was recorded.
                        if (PhasePicker.HaveOld && PhasePicker.OldX.TryGetValue(r.Main.Entity.GUID, out var o))
                            start = o;
                        else start = PhasePicker.NewX(mainIdx);
                        // Phase 1 starts at once and phase 2 waits 0.05 s.
                        Slide(start - PhasePicker.NewX(idx), true, (role - 1) * 0.05f);
                    }
                }
                else if (idx >= 0 && PhasePicker.HaveOld && PhasePicker.OldX.TryGetValue(unit.Entity.GUID, out var ox))
                {
                    // a neighbour moved: start from where the old button was
                    var d = ox - PhasePicker.NewX(idx);
                    // Shifts of one unit or less start no slide; e.g. an old x of 300 and a new
                    // 240 give d 60, so the button starts 60 to the right and eases back.
                    if (Mathf.Abs(d) > 1) Slide(d, false, 0f);
                }
            }
            // The flag is cleared here, so only one main button takes a pending hint, and the hint
            // waits 0.35 s before HintTick may show it.
            if (role == 0 && PhasePicker.HintPending && !PhasePicker.ShowAll)
            {
                PhasePicker.HintPending = false;
                hintFrom = Time.unscaledTime + 0.35f;
            }
            Refresh();
        }

        void Build()
        {
            // Set first, so a later Setup never wraps the children a second time.
            built = true;
            var rect = (RectTransform)transform;
            // the gap to the next button follows from the picker's pitch
            spacing = Mathf.Max(0f, PhasePicker.Pitch - rect.rect.width);

            // wrap it so it can slide without moving the layout cell
            slide = NewRect("JJK_pick_slide", rect);
            slide.anchorMin = Vector2.zero; slide.anchorMax = Vector2.one;
            slide.offsetMin = slide.offsetMax = Vector2.zero;
            var all = new System.Collections.Generic.List<Transform>();
            // Children are collected before reparenting, so moving them does not disturb the loop
            // over the transform; the new slide rect itself is left out.
            foreach (Transform t in rect)
                if (t != slide) all.Add(t);
            foreach (var bg in all) bg.SetParent(slide, false);

            // Without an icon no badge or line is built; they stay null, and Refresh, BadgeTick
            // and LateUpdate skip them.
            if (!icon) return;
            // badge
            var badgeRoot = NewRect("JJK_pick_badge", slide);
            badgeRoot.anchorMax = badgeRoot.anchorMin = new Vector2(1, 1);
            badgeRoot.sizeDelta = new Vector2(25f, 25f);
            // just into the top right corner
            badgeRoot.anchoredPosition = new Vector2(-10f, -12f);
            // Panel and edge are sliced, so they fill the 25 by 25 badge and keep their corners.
            var panel = Img(badgeRoot, PickArt.Panel(400), new Color(0.06f, 0.06f, 0.08f, 0.96f), true);
            Stretch(panel);
            var edge = Img(badgeRoot, PickArt.Edge(400), R.Body, true);
            Stretch(edge);
            var mouse = Img(badgeRoot, PickArt.Sprite("ui_pick_mouse"), Color.white);
            mouse.rectTransform.sizeDelta = new Vector2(20f, 20f);
            // right click
            var right = Img(mouse.rectTransform, PickArt.Sprite("ui_pick_mouse_r"), R.Body);
            Stretch(right);
            // Kept so BadgeTick can recolour only the right-click half of the mouse.
            badgeRight = right;
            badge = badgeRoot.gameObject;

            // The line joins the group's buttons across the gaps between them,
            // reading left to right (main -> phase 1 -> phase 2).
            var lineRect = NewRect("JJK_pick_line", slide);
            float gap = spacing * 0.5f + 0.5f;
            // The line ends inside this button when it is the group's last: phase 2, or phase 1
            // when R.P2 is false.
            bool toP2 = Role == 2 || (Role == 1 && !R.P2);
            var selfR = rect.rect;
            // With spacing 15 the gap is 8; for a middle button 80 wide (xMin -40, xMax 40) the
            // line runs from -48 to 48, so neighbouring lines overlap by 1 in the 15-unit gap.
            float x1 = Role == 0 ? selfR.xMin + 6f : selfR.xMin - gap;   // start: inside the main, or in the gap to the left
            float x2 = toP2 ? selfR.xMax - 6f : selfR.xMax + gap;        // end: inside the last button, or in the gap to the right
            // drawn just above this button's top edge
            lineAt = new Vector2((x1 + x2) * 0.5f, selfR.yMax + 3.5f);
            lineRect.anchorMax = lineRect.anchorMin = new Vector2(0.5f, 0.5f);
            lineRect.sizeDelta = new Vector2(x2 - x1, 5f);
            lineRect.anchoredPosition = lineAt;
            // A full R.Dark bar is drawn first, then an R.Body bar whose bottom is raised 1.5,
            // leaving a dark strip along the bottom.
            Stretch(Img(lineRect, null, R.Dark));
            var main = Img(lineRect, null, R.Body); Stretch(main);
            main.rectTransform.offsetMin = new Vector2(0, 1.5f);
            line = lineRect.gameObject;
            // Hidden until Refresh shows it.
            line.SetActive(false);
            // drawn under the badge
            lineRect.SetSiblingIndex(badge.transform.GetSiblingIndex());
        }

        /// <summary>
        /// Runs from Setup and every LateUpdate, and toggles an object only when its state differs;
        /// with PhasePicker.ShowAll on, both badge and line hide.
        /// </summary>
        void Refresh()
        {
            bool collapsed = !PhasePicker.ShowAll;
            // only the main button of a collapsed group carries the badge
            bool badgeShown = collapsed && Role == 0;
            if (badge && badge.activeSelf != badgeShown)
                badge.SetActive(badgeShown);
            // While collapsed, the line shows on every button of the row whose R.G equals
            // PhasePicker.Open, mains and phases alike.
            bool lineShown = collapsed && PhasePicker.Open == R.G;
            if (line && line.activeSelf != lineShown)
                line.SetActive(lineShown);
        }

        // Until the picker is learned, the badge's right button blinks now and
        // then (driven from LateUpdate).
        bool badgeBlink;
        void BadgeTick(float now)
        {
            // Nothing changes while the badge is hidden.
            if (!badgeRight || !badge.activeSelf) return;
            // At 12 steps per second the blink is lit for 2 of every 30 steps, about 0.17 s each
            // 2.5 s.
            badgeBlink = !PhasePicker.Learned && (int)(now * 12f) % 30 < 2;
            badgeRight.color = badgeBlink ? Color.white : R.Body;
        }

        // hover

        public void OnPointerEnter(PointerEventData e)
        {
            hovered = true;
            // Setting Hovered also makes other buttons' HintTick drop their hints.
            PhasePicker.Hovered = this;
            ShowTip(true);
        }
        public void OnPointerExit(PointerEventData e)
        {
            Leave();
        }
        // If the button is taken away while the cursor is over it (an edit is
        // loading, the editor closing) the exit event never comes.
        void Leave()
        {
            hovered = false;
            // Hovered is cleared only while it still points here, so leaving this button never
            // wipes a hover another button already took.
            if (PhasePicker.Hovered == this) PhasePicker.Hovered = null;
            tip?.Hide();
        }
        public void OnPointerClick(PointerEventData e)
        {
            // Only the right mouse button reaches PhasePicker; other clicks are ignored here.
            if (e != null && e.button == PointerEventData.InputButton.Right)
                PhasePicker.RightClick(this);
        }

        // Keeps the logo shown and hides the cost labels.
        internal void KeepLogo()
        {
            if (icon) icon.enabled = true;
            if (cost) cost.enabled = false;
            if (customCost) customCost.enabled = false;
        }

        void ShowTip(bool on)
        {
            if (!on)
            {
                tip?.Hide();
                return;
            }
            // The tooltip is made on the first hover and reused after.
            tip ??= new Bubble(slide, "JJK_pick_tip", font, R.Body, false);
            var info = Role == 0 ? R.TipMain : Role == 1 ? R.TipP1 : R.TipP2;
            // The how line appears only on a collapsed main button: TipClose when its row is open,
            // TipOpen otherwise.
            var how = PhasePicker.ShowAll ? null
                : Role == 0 ? (PhasePicker.Open == R.G ? TipClose : TipOpen) : null;
            // the cost goes in the header line
            tip.Set(Unit ? Unit.GetUnitCost(true).ToString() : "", info, how);
            tip.Show();
            // Hovering also dismisses this button's hint.
            hint?.Hide();
        }

        /// <summary>
        /// from is the start offset in the slide rect's units; an emerging button also starts at
        /// 0.01 scale and grows with an overshoot. The position is set at once, so a delayed button
        /// sits at its start for the delay.
        /// </summary>
        void Slide(float from, bool emerge, float delay)
        {
            slideFrom = from; emerging = emerge;
            slideStart = Time.unscaledTime + delay;
            slideLen = emerge ? 0.26f : 0.22f;
            slide.anchoredPosition = new Vector2(from, 0f);
            if (emerge) slide.localScale = Vector3.one * 0.01f;
        }

        /// <summary>Slides and shrinks this button into the main's spot.</summary>
        internal void FoldInto(PhaseButton main)
        {
            if (!main || !slide) return;
            // The offset is divided by the button's scale because the slide rect sits inside the
            // scaled transform; e.g. a main 160 to the left at scale 0.8 gives foldTo -200.
            foldTo = (main.transform.localPosition.x - transform.localPosition.x)
                     / Mathf.Max(0.01f, transform.localScale.x);
            foldStart = Time.unscaledTime;
            tip?.Hide();
        }

        /// <summary>
        /// OutCubic gives 0.875 at 0.5: fast start, slow finish. OutBack overshoots before settling
        /// at 1, e.g. 1.1125 at 0.5.
        /// </summary>
        static float OutCubic(float u) { u = 1f - u; return 1f - u * u * u; }
        static float OutBack(float u) { u -= 1f; return 1f + 2.9f * u * u * u + 1.9f * u * u; }

        void Update()
        {
            // Each live button calls PhasePicker.Tick from its own Update.
            PhasePicker.Tick(false);
        }

        void LateUpdate()
        {
            float now = Time.unscaledTime;
            if (slide)
            {
                if (foldStart >= 0)
                {
                    // Over 0.12 s the rect moves along t squared toward foldTo and shrinks
                    // linearly to zero scale, then stays there, since only FoldInto sets
                    // foldStart.
                    float t = Mathf.Clamp01((now - foldStart) / 0.12f);
                    slide.anchoredPosition = new Vector2(foldTo * t * t, 0);
                    slide.localScale = Vector3.one * (1f - t);
                }
                else if (slideStart >= 0)
                {
                    float t = Mathf.Clamp01((now - slideStart) / slideLen);
                    if (now < slideStart) t = 0f;
                    // Halfway through, OutCubic gives 0.875, so 12.5% of slideFrom remains.
                    slide.anchoredPosition = new Vector2(slideFrom * (1f - OutCubic(t)), 0f);
                    // Scale is held at 0.01 or above, never zero.
                    if (emerging) slide.localScale = Vector3.one * Mathf.Max(0.01f, OutBack(t));
                    // At the end every slide value snaps to its rest value, so the next Slide or
                    // fold starts from zero offset and full scale.
                    if (t >= 1f) { slideStart = -1f; slide.anchoredPosition = Vector2.zero; slide.localScale = Vector3.one; emerging = false; }
                }
            }
            tip?.Tick(now);
            HintTick(now);
            BadgeTick(now);
            // The line counters the button's scale so it keeps its size and spot.
            Refresh();
            if (line && line.activeSelf)
            {
                float s = Mathf.Max(0.01f, transform.localScale.x);
                var r = (RectTransform)line.transform;
                // E.g. at button scale 0.5 the line is scaled by 2 and its position doubled, so it
                // keeps its size and spot.
                r.localScale = new Vector3(1f / s, 1f / s, 1f);
                r.anchoredPosition = lineAt / s;
            }
        }

        // hint

        internal void ForceHint()
        {
            // Shows the hint on this button right away.
            hint?.Hide();
            // An existing hint is shown at once only when nothing is hovered and the picker is not
            // learned; a missing one is made by HintTick, as hintFrom is now.
            if (hint != null && !(hovered || PhasePicker.Hovered != null || PhasePicker.Learned)) hint.Show();
            hintFrom = Time.unscaledTime;
        }

        void HintTick(float now)
        {
            // From the scheduled time the hint is made on first need, or the schedule is dropped
            // if a hover or Learned already rules it out.
            if (hintFrom >= 0 && now >= hintFrom)
            {
                if (hint == null)
                {
                    if (hovered || PhasePicker.Hovered != null || PhasePicker.Learned)
                    {
                        hintFrom = -1f;
                    }
                    else
                    {
                        hint = new Bubble(slide, "JJK_pick_hint", font, PhasePicker.Yellow, true);
                        hint.Set(null, HintText, null);
                        hint.Show();
                    }
                }
                else if (now - hintFrom > 9f || PhasePicker.Learned ||
                         PhasePicker.Hovered != null && PhasePicker.Hovered != this)
                {
                    hint.Hide();
                    hintFrom = -1f;
                }
            }
            // Ticks even after hintFrom is cleared, so the shrink finishes.
            hint?.Tick(now);
        }

        // lifetime

        void OnDisable()
        {
            Leave();
        }

        void OnDestroy()
        {
            // Only OnDestroy removes the button from Live; a disabled button stays listed.
            PhasePicker.Live.Remove(this);
            if (PhasePicker.Hovered == this) PhasePicker.Hovered = null;
        }

        /// <summary>An Image for a PickArt sprite that ignores raycasts, sliced
        /// if asked.</summary>
        internal static Image Img(Transform parent, Sprite s, Color c, bool sliced = false)
        {
            // The object is named after the sprite, or gets a fixed name when there is none.
            var rt = NewRect(s ? s.name : "JJK_pick_quad", parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = s;
            img.color = c;
            // Decorations take no raycasts, so pointer events reach the button beneath.
            img.raycastTarget = false;
            // Slicing needs a sprite, so with no sprite the image stays simple even when sliced is
            // asked for.
            if (sliced && s) { img.type = Image.Type.Sliced; img.fillCenter = true; }
            return img;
        }

        // helpers

        internal static RectTransform NewRect(string name, Transform parent)
        {
            // The new object takes the parent's layer, so cameras and raycasts treat it like its
            // siblings.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        internal static void Stretch(Graphic g)
        {
            var rt = g.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// A tooltip bubble: its own canvas on top, the JJK-style back and border,
        /// optional mouse glyph. Sliced sprites (panel,edge) keep their corners
        /// while stretching and the pointer is its own sprite.
        /// </summary>
        internal sealed class Bubble
        {
            readonly RectTransform root, body;
            readonly Image mouseRight;
            readonly TextMeshProUGUI big, info, how;
            readonly bool isHint;
            /// <summary>
            /// shown and hidden hold the unscaled time the pop or the shrink began, -1 when none is
            /// running.
            /// </summary>
            float shown = -1f, hidden = -1f;

            public Bubble(RectTransform parent, string name, TMP_FontAsset font, Color col, bool hint)
            {
                isHint = hint;
                edgeCol = col;
                root = NewRect(name, parent);
                // anchored to sit just above the button, extending upward
                root.anchorMin = root.anchorMax = hint ? new Vector2(1f, 1f) : new Vector2(0.5f, 1f);
                root.pivot = new Vector2(hint ? 0.13f : 0.5f, 0f);
                root.anchoredPosition = hint ? new Vector2(-8f, 16f) : new Vector2(0f, 14f);
                var canvas = root.gameObject.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                var ps = parent.GetComponentInParent<Canvas>();
                // Override sorting draws the bubble above the root canvas, the hint one order
                // above the tooltip.
                canvas.sortingOrder = (ps ? ps.rootCanvas.sortingOrder : 0) + (hint ? 6 : 5);
                canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1
                                                | AdditionalCanvasShaderChannels.Normal
                                                | AdditionalCanvasShaderChannels.Tangent;

                body = NewRect("body", root);
                Stretch2(body);
                var panel = Img(body, PickArt.Panel(200), new Color(0.07f, 0.07f, 0.09f, 0.95f), true);
                Stretch(panel);
                var edge = Img(body, PickArt.Edge(200), col, true);
                Stretch(edge);
                // The tail takes the panel colour and hangs from its top pivot below the box,
                // raised 1 so it meets the edge.
                var tail = Img(body, PickArt.Sprite("ui_pick_tail"), panel.color).rectTransform;
                tail.anchorMax = tail.anchorMin = new Vector2(hint ? 0.13f : 0.5f, 0f);
                tail.pivot = new Vector2(0.5f, 1f);
                tail.sizeDelta = new Vector2(16f, 10f);
                tail.anchoredPosition = new Vector2(0f, 1f);

                if (hint)
                {
                    // the mouse glyph on the left; its right click half takes the
                    // accent and blinks
                    var mouse = Img(body, PickArt.Sprite("ui_pick_mouse"), Color.white).rectTransform;
                    mouse.anchorMax = mouse.anchorMin = new Vector2(0f, 0.5f);
                    mouse.pivot = new Vector2(0f, 0.5f);
                    mouse.sizeDelta = new Vector2(26f, 26f);
                    mouse.anchoredPosition = new Vector2(9f, 0f);
                    mouseRight = Img(mouse, PickArt.Sprite("ui_pick_mouse_r"), col);
                    Stretch(mouseRight);
                    // The hint has only an info line, left aligned after the glyph; the tooltip
                    // has header, info and how lines, all centred.
                    info = Text(body, font, 15f, Color.white, TextAlignmentOptions.MidlineLeft);
                }
                else
                {
                    big = Text(body, font, 22f, Color.white, TextAlignmentOptions.Center);
                    info = Text(body, font, 12.5f, new Color(0.86f, 0.86f, 0.88f), TextAlignmentOptions.Center);
                    how = Text(body, font, 12.5f, col, TextAlignmentOptions.Center);
                }
                // Starts hidden; Set and Show turn it on.
                root.gameObject.SetActive(false);
            }

            static void Stretch2(RectTransform rt)
            {
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }

            /// <summary>
            /// Wrapping is off and overflow allowed, so GetPreferredValues in Set gives each line's
            /// width as one row.
            /// </summary>
            static TextMeshProUGUI Text(RectTransform parent, TMP_FontAsset font, float size, Color c, TextAlignmentOptions align)
            {
                var rt = NewRect("text", parent);
                var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
                if (font) t.font = font;
                t.fontSize = size;
                t.color = c;
                t.alignment = align;
                t.enableWordWrapping = false;
                t.overflowMode = TextOverflowModes.Overflow;
                t.raycastTarget = false;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                return t;
            }

            /// <summary>
            /// An empty key hides the line; otherwise a LocalizeText is added once and given the
            /// key, so the text comes from localisation.
            /// </summary>
            static void Say(TextMeshProUGUI t, string key)
            {
                if (!t) return;
                bool on = !string.IsNullOrEmpty(key);
                t.gameObject.SetActive(on);
                if (!on) return;
                var lt = t.GetComponent<LocalizeText>();
                if (!lt) lt = t.gameObject.AddComponent<LocalizeText>();
                lt.Localized = true;
                lt.LocaleID = key;
            }

            public void Set(string bigText, string infoKey, string howKey)
            {
                root.gameObject.SetActive(true);
                if (big) { big.gameObject.SetActive(!string.IsNullOrEmpty(bigText)); big.text = bigText ?? ""; }
                Say(info, infoKey);
                Say(how, howKey);
                // The shown lines are pinned top left and stacked, and the box
                // is sized to the widest one.
                float width = 0f;
                float top = 7f;
                var lines = new System.Collections.Generic.List<(TextMeshProUGUI t, float h)>();
                if (big && big.gameObject.activeSelf) lines.Add((big, 25f));
                if (info && info.gameObject.activeSelf) lines.Add((info, isHint ? 26f : 16f));
                if (how && how.gameObject.activeSelf) lines.Add((how, 16f));
                // With all three tooltip lines, heights 25, 16 and 16 stack from 7 to 64, giving a
                // box 71 tall; a widest line of 120 makes it 120 + 13 + 13 = 146 wide.
                foreach (var l in lines)
                    width = Mathf.Max(width, l.t.GetPreferredValues(l.t.text).x);
                float indent = isHint ? 42f : 13f;
                float inset = 13f;
                foreach (var l in lines)
                {
                    var rt = l.t.rectTransform;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                    rt.pivot = new Vector2(0f, 1f);
                    rt.sizeDelta = new Vector2(width, l.h);
                    rt.anchoredPosition = new Vector2(indent, -top);
                    top += l.h;
                }
                // The width never drops under 64.
                root.sizeDelta = new Vector2(Mathf.Max(64f, width + indent + inset), top + 7f);
            }

            public void Show()
            {
                root.gameObject.SetActive(true);
                // Restarts the pop from 0.6 scale and cancels any shrink in progress.
                shown = Time.unscaledTime;
                hidden = -1f;
                root.localScale = Vector3.one * 0.6f;
            }

            public void Hide()
            {
                // Does nothing when already hidden or already shrinking, so repeated calls do not
                // restart the shrink.
                if (!root || !root.gameObject.activeSelf || hidden >= 0f) return;
                hidden = Time.unscaledTime;
            }

            public void Tick(float now)
            {
                if (!root || !root.gameObject.activeSelf) return;
                if (hidden >= 0f)
                {
                    // Shrinks to zero over 0.08 s, then deactivates and resets both timers.
                    float t = Mathf.Clamp01((now - hidden) / 0.08f);
                    root.localScale = Vector3.one * (1f - t);
                    if (t >= 1f) { root.gameObject.SetActive(false); shown = -1f; hidden = -1f; }
                    return;
                }
                // The pop: it pushes past full size and settles back.
                float u = now - shown;
                // Scale goes from 0.6 to 1.08 in 0.06 s, then back to 1 by 0.13 s; e.g. at 0.03 s
                // it is 0.84.
                float s = u < 0.06f ? Mathf.Lerp(0.6f, 1.08f, u / 0.06f)
                        : u < 0.13f ? Mathf.Lerp(1.08f, 1f, (u - 0.06f) / 0.07f) : 1f;
                root.localScale = Vector3.one * s;
                if (isHint)
                {
                    // a small tremor, everything together
                    int f = (int)(now * 12f);
                    // On a 12-step-per-second clock the body shifts 2 up every 3 steps, each 0.25
                    // s, and the mouse's right half is white for 2 of every 6 steps.
                    body.anchoredPosition = new Vector2(0f, f / 3 % 2 == 0 ? 0f : 2f);
                    // the right click half blinks
                    if (mouseRight)
                        mouseRight.color = f % 6 < 2 ? Color.white : edgeCol;
                }
            }

            /// <summary>
            /// The colour passed in at construction, which the right half returns to between
            /// blinks.
            /// </summary>
            readonly Color edgeCol;
        }
        Bubble tip, hint;
        /// <summary>
        /// built guards Build; hovered is this button's own hover state, apart from
        /// PhasePicker.Hovered.
        /// </summary>
        bool built, hovered;
        GameObject badge, line;
        Image badgeRight;
        /// <summary>
        /// Start offset of the current slide, read by LateUpdate.
        /// </summary>
        float slideFrom;
        /// <summary>
        /// True while an emerging slide also scales up.
        /// </summary>
        bool emerging;
        Vector2 lineAt;    // the line's position at full scale
        /// <summary>
        /// Fold target in the slide rect's units, set by FoldInto.
        /// </summary>
        float foldTo;
    }
}
