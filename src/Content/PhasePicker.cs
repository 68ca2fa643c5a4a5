/*
 * Makes a faction's unit bar show each character's phase variants only on demand. Rows registered
 * with AddRow tie a base blueprint to up to two phase blueprints. A Harmony prefix on the game's
 * redraw swaps the faction's unit array for a filtered copy that hides the phases of closed rows,
 * and a finalizer puts the full array back. RightClick opens a row and asks for a redraw, and Fold
 * slides phase buttons back into their base. Tick finishes a pending fold, or folds the row once
 * the pointer has left the bar, and all of this static state is shared with PhaseButton.
 */
using Landfall.TABS;
using Landfall.TABS_Input;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NR.Content
{
    // A character with phases has one slot on this faction's bar. A right click on
    // it brings its two phase slots out beside it; another right click, or leaving
    // the bar for a moment, folds them back into the base slot.
    public static class PhasePicker
    {
        /// <summary>
        /// None means no row is open. Each other value keys at most one Row, since AddRow replaces
        /// an earlier row of the same group.
        /// </summary>
        public enum Group { None, Selbezo, Madara, SixPaths, Sasuke }

        internal static Faction faction;
        internal static PlacementUI ui;
        static readonly List<Row> rows = new List<Row>();
        internal static readonly List<PhaseButton> Live = new List<PhaseButton>();
        internal static PhaseButton Hovered;
        /// <summary>
        /// When a pending fold finishes, in unscaled time; -1 means no fold is pending. While it is
        /// positive, Fold and Tick ignore new fold requests.
        /// </summary>
        static float foldAt = -1f;
        /// <summary>
        /// Frame of the last redraw of this faction; Tick clears JustOpened and BurstOn on any
        /// later frame.
        /// </summary>
        internal static int RedrawFrame = -1;
        /// <summary>
        /// Each button's x before the redraw, keyed by unit id, taken from PhaseButton's visual x
        /// where there is one.
        /// </summary>
        internal static readonly Dictionary<DatabaseID, float> OldX = new Dictionary<DatabaseID, float>();
        /// <summary>
        /// Distance between neighbouring buttons, which is element width plus spacing, refreshed on
        /// each redraw.
        /// </summary>
        internal static float Pitch = 115f;
        internal static bool Centred = true;
        internal static UnitBlueprint[] NewOrder = new UnitBlueprint[0];
        public static readonly Color Yellow = new Color(1.0f, 0.62f, 0.12f);

        public sealed class Row
        {
            public Group G;
            public UnitBlueprint Main, P1, P2;
            public Color Body, Dark;
            public string TipMain, TipP1, TipP2;
        }

        public static Group Open { get; private set; }

        // true when the whole bar is shown at once, with no picking.
        public static bool ShowAll { get; private set; }

        public static void Clear()
        {
            // Only the rows, the faction and the open group are reset; other static state carries
            // over.
            rows.Clear();
            faction = null;
            Open = Group.None;
        }

        // --- tooltip words, three languages ---
        public static void SetFaction(Faction f)
        {
            faction = f;
            Loc.Add("Right-click: pick a phase", "右键：选择阶段", "右クリック：形態を選ぶ");
            Loc.Add("Right-click: close", "右键：收起", "右クリック：閉じる");
            Loc.Add("Right-click a character to pick a phase", "右键点击角色来选择阶段", "キャラクターを右クリックして形態を選ぼう");
        }

        public static void AddRow(Group g, UnitBlueprint main, UnitBlueprint p1,
            UnitBlueprint p2, Color body, Color dark, string tipMain, string tipP1, string tipP2)
        {
            // A row needs a base and at least one phase, or it is ignored. Adding the same group
            // again replaces its earlier row.
            if (!main || (!p1 && !p2)) return;
            rows.RemoveAll(r => r.G == g);
            rows.Add(new Row
            {
                G = g, Main = main, P1 = p1, P2 = p2, Body = body, Dark = dark,
                TipMain = tipMain, TipP1 = tipP1, TipP2 = tipP2,
            });
        }

        /// <summary>
        /// role is 0 for a base, 1 or 2 for a phase, and -1 when the unit is in no row. The first
        /// row whose GUID matches wins.
        /// </summary>
        internal static Row RowOf(UnitBlueprint u, out int role)
        {
            role = -1;
            if (!u || u.Entity == null) return null;
            DatabaseID id = u.Entity.GUID;
            foreach (Row r in rows)
            {
                if (r.Main && r.Main.Entity.GUID == id) { role = 0; return r; }
                if (r.P1 && r.P1.Entity.GUID == id) { role = 1; return r; }
                if (r.P2 && r.P2.Entity.GUID == id) { role = 2; return r; }
            }
            return null;
        }

        internal static Row RowOf(Group g) => rows.FirstOrDefault(r => r.G == g);

        // has the player opened a phase row yet - kept in the player prefs.
        // tests set the answers themselves instead.
        public static bool? TestLearned, TestOverList, TestListAll;
        const string LearnedKey = "Selbezo_PhasePickLearned";

        public static bool Learned
        {
            get
            {
                if (TestLearned.HasValue) return TestLearned.Value;
                // Any PlayerPrefs failure reads as not learned.
                try { return PlayerPrefs.GetInt(LearnedKey, 0) == 1; }
                catch { return false; }
            }
        }

        static void MarkLearned()
        {
            // When a test override is set, only the override changes and player prefs are left
            // alone.
            if (TestLearned.HasValue) { TestLearned = true; return; }
            try { if (PlayerPrefs.GetInt(LearnedKey, 0) != 1) PlayerPrefs.SetInt(LearnedKey, 1); }
            catch { }
        }

        static bool hintDone;
        internal static bool HintPending;

        // forget for this run, so a new round says the hint once more
        public static void ResetHint() { hintDone = false; HintPending = false; }

        // a right click opens that character's phases; on the open row it folds them again.
        internal static void RightClick(PhaseButton b)
        {
            // Ignored while the whole bar is shown. A click on a different row switches straight
            // to that row without folding the old one first.
            if (ShowAll || b == null || b.R == null) return;
            MarkLearned();
            if (Open == b.R.G) Fold();
            else
            {
                Open = b.R.G;
                JustOpened = b.R.G;
                BurstOn = b.R.G;
                // Cancels any pending fold, so the coming redraw shows the new row.
                foldAt = -1f;
                Redraw();
            }
        }

        public static void Fold()
        {
            // Does nothing with no row open or a fold already pending. Each phase button of the
            // open row slides into the base button, and the fold completes 0.13 s later. If
            // nothing slides, a forced Tick completes it at once.
            if (Open == Group.None || foldAt > 0f) return;
            Row r = RowOf(Open);
            PhaseButton keep = Live.FirstOrDefault(p => p && p.R == r && p.Role == 0);
            float far = 0f;
            foreach (PhaseButton p in Live)
                if (p && p.R == r && p.Role > 0 && keep)
                {
                    p.FoldInto(keep);
                    far = 0.13f;
                }
            foldAt = Time.unscaledTime + far;
            if (far <= 0f) Tick(true);
        }

        // ask the game to redraw its own bar
        static void Redraw()
        {
            if (!faction) return;
            if (!ui) ui = UnityEngine.Object.FindObjectOfType<PlacementUI>();
            if (!ui) return;
            // Marks redraws started here, so the patch prefix keeps Open instead of closing it.
            redrawing = true;
            try { ui.RedrawFactionUnits(faction); }
            catch (Exception e) { NRPlugin.Log.LogWarning("unit list: " + e.Message); }
            finally { redrawing = false; }
        }
        static bool redrawing;

        internal static Group JustOpened = Group.None;
        internal static Group BurstOn = Group.None;

        static int tickFrame = -1;
        static float leaveSince = -1f;

        internal static void Tick(bool force = false)
        {
            // Runs at most once per frame unless forced.
            if (!force && tickFrame == Time.frameCount) return;
            tickFrame = Time.frameCount;
            // JustOpened and BurstOn last only for the frame of the redraw that set them.
            if (Time.frameCount > RedrawFrame) { JustOpened = Group.None; BurstOn = Group.None; }
            float now = Time.unscaledTime;
            // A fold that has come due closes the row and redraws, which takes the phase buttons
            // off the bar.
            if (foldAt > 0f && now >= foldAt)
            {
                foldAt = -1f;
                Open = Group.None;
                Redraw();
                return;
            }
            if (Open == Group.None || foldAt > 0f || ShowAll) { leaveSince = -1f; return; }

            bool press = false;
            try { press = Input.GetMouseButtonDown(1); } catch { }
            // A right press away from every phase button folds the open row.
            if (press) RightPress();
            if (Open == Group.None || foldAt > 0f) return;

            // The row stays open while the pointer is on a phase button or over the bar, or while
            // one of its phases is the unit being placed. In tests, TestOverList replaces the
            // hover check.
            if ((TestOverList ?? (Hovered != null || PointerOverList())) || SelectedInOpen())
            {
                leaveSince = -1f;
                return;
            }
            // The first frame away only starts the timer; the row folds once the pointer has been
            // away for more than a second.
            if (leaveSince < 0f) { leaveSince = now; return; }
            if (now - leaveSince > 1f)
            {
                leaveSince = -1f;
                Fold();
            }
        }

        internal static void RightPress()
        {
            if (Open == Group.None || Hovered != null) return;
            Fold();
        }

        static bool PointerOverList()
        {
            if (!ui) return false;
            try
            {
                // Reads the game's private pointer-over field by reflection; any failure counts as
                // not over the bar.
                var f = AccessTools.Field(typeof(PlacementUI), "m_pointerOverUnits");
                var po = f?.GetValue(ui) as UIPointerOver;
                return po && po.PointerOver;
            }
            catch { return false; }
        }

        // your pick stays out while it is the one being placed
        static bool SelectedInOpen()
        {
            Row r = RowOf(Open);
            if (r == null) return false;
            UnitBlueprint u = Selected();
            // Only the phases count here, not the base unit.
            return u && ((r.P1 && u == r.P1) || (r.P2 && u == r.P2));
        }

        internal static UnitBlueprint Selected()
        {
            try
            {
                return ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>()?.CurrentGameMode?.Brush?.UnitToSpawn;
            }
            catch { return null; }
        }

        // the whole bar at once where no right click is to be had: tests, spectating, controller play
        static bool ListAll()
        {
            if (TestListAll.HasValue) return TestListAll.Value;
            if (CampaignPlayerDataHolder.CurrentGameModeState == GameModeState.Spectating) return true;
            try
            {
                if (PlayerActions.Instance != null && PlayerActions.Instance.InputType == InputType.Controller) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Keeps every unit in no row, every base unit, and the phases of the open row. With row A
        /// open, A's phases stay and B's phases are dropped.
        /// </summary>
        static UnitBlueprint[] Visible(UnitBlueprint[] all)
        {
            var v = new List<UnitBlueprint>(all.Length);
            foreach (var u in all)
            {
                Row r = RowOf(u, out int role);
                if (r == null || role <= 0 || r.G == Open) v.Add(u);
            }
            return v.ToArray();
        }

        // where were the characters before the redraw
        internal static float OldCenter;
        internal static bool HaveOld;

        static void RememberPositions(PlacementUI pui)
        {
            OldX.Clear();
            HaveOld = false;
            var g = AccessTools.Field(typeof(PlacementUI), "unitLayoutGroup")?.GetValue(pui) as UILayoutGroup;
            if (!g) return;
            RectTransform e = g.m_Element ? g.m_Element.transform as RectTransform : null;
            // Without an element template, the width falls back to 100.
            Pitch = (e ? e.rect.width : 100f) + g.spacing;
            var hg = g.GetComponent<HorizontalLayoutGroup>();
            // The bar counts as centred unless a horizontal layout aligns its children left or
            // right.
            Centred = !hg || hg.childAlignment == TextAnchor.UpperCenter
                || hg.childAlignment == TextAnchor.MiddleCenter || hg.childAlignment == TextAnchor.LowerCenter;
            float sum = 0f, lo = float.MaxValue;
            int n = 0;
            foreach (UnitButton b in g.GetComponentsInChildren<UnitButton>())
            {
                // Only direct children of the layout count.
                if (!b || b.transform.parent != g.transform) continue;
                float lx = b.transform.localPosition.x;
                sum += lx;
                lo = Mathf.Min(lo, lx);
                n++;
                var pb = b.GetComponent<PhaseButton>();
                OldX[b.UnitID] = pb ? pb.VisualX : lx;
            }
            if (n == 0) return;
            // A centred bar keeps its mean x and any other bar keeps its leftmost x, giving the
            // anchor that NewX builds from.
            OldCenter = Centred ? sum / n : lo;
            HaveOld = true;
        }

        /// <summary>
        /// x of the i-th button after the redraw. A left-aligned bar steps right from the old left
        /// edge. A centred bar spreads around the old centre: three buttons with pitch 115 and
        /// centre 0 sit at -115, 0 and 115.
        /// </summary>
        internal static float NewX(int i)
        {
            int n = NewOrder.Length;
            if (!Centred) return OldCenter + i * Pitch;
            return OldCenter + (i - (n - 1) * 0.5f) * Pitch;
        }

        // ---- patches: only SelbezoReborn's own faction list ----
        [HarmonyPatch(typeof(PlacementUI), "RedrawFactionUnits")]
        static class RedrawPatch
        {
            static void Prefix(PlacementUI __instance, Faction faction, out UnitBlueprint[] __state)
            {
                __state = null;
                try
                {
                    // Another faction, or no rows at all, leaves the list untouched. A redraw not
                    // started here still closes any open or folding row.
                    if (!faction || !PhasePicker.faction || faction != PhasePicker.faction || rows.Count == 0)
                    {
                        if (!redrawing) { Open = Group.None; foldAt = -1f; }
                        return;
                    }
                    // A redraw coming from a different PlacementUI, and not started here, closes
                    // the row.
                    if (ui != __instance && !redrawing) Open = Group.None;
                    ui = __instance;
                    ShowAll = ListAll();
                    if (ShowAll) Open = Group.None;
                    RememberPositions(__instance);
                    RedrawFrame = Time.frameCount;
                    // The hint is flagged once per run, on the first redraw not started here while
                    // the player has not yet learned.
                    if (!redrawing && !hintDone && !ShowAll && !Learned) { hintDone = true; HintPending = true; }
                    if (!ShowAll)
                    {
                        // The full array is kept in __state while the filtered one is shown. The
                        // finalizer puts the full array back even if the game's method throws.
                        __state = faction.Units;
                        faction.Units = Visible(__state);
                    }
                    // The arranged order of the filtered list is kept for NewX.
                    NewOrder = faction.GetRearrangedUnits() ?? new UnitBlueprint[0];
                }
                catch (Exception e)
                {
                    NRPlugin.Log.LogWarning("unit list: " + e.Message);
                    // On error the full array goes back at once, and __state is cleared so the
                    // finalizer has nothing left to do.
                    if (__state != null) { faction.Units = __state; __state = null; }
                }
            }

            static void Finalizer(Faction faction, UnitBlueprint[] __state)
            {
                if (__state != null && faction) faction.Units = __state;
            }
        }

        [HarmonyPatch(typeof(UnitButton), nameof(UnitButton.SetupUnit), new Type[] { typeof(UnitButton.UnitButtonData) })]
        static class SetupPatch
        {
            static void Postfix(UnitButton __instance, UnitButton.UnitButtonData unitButtonData)
            {
                try
                {
                    // Only a PlacementUI button whose unit is in a row gets a PhaseButton. The
                    // component is added once and set up again on every call.
                    if (!__instance || unitButtonData == null || !(unitButtonData.placementUI is PlacementUI)) return;
                    Row r = RowOf(unitButtonData.unit, out int role);
                    if (r == null) return;
                    var pb = __instance.GetComponent<PhaseButton>();
                    if (!pb) pb = __instance.gameObject.AddComponent<PhaseButton>();
                    pb.Setup(r, role, unitButtonData.unit);
                }
                catch (Exception e) { NRPlugin.Log.LogWarning("unit button: " + e); }
            }
        }

        // once the game has shown the cost, a phase button puts its own logo back
        [HarmonyPatch(typeof(UnitButton), nameof(UnitButton.ShowCost))]
        static class CostPatch
        {
            static void Postfix(UnitButton __instance)
            {
                var pb = __instance ? __instance.GetComponent<PhaseButton>() : null;
                if (pb) pb.KeepLogo();
            }
        }
    }
}
