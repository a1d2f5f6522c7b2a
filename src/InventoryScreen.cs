/*
 * Builds and runs the hero's inventory overlay: an equipment doll, a backpack grid and a stash
 * grid, with hold-and-place item moves driven by mouse or gamepad. Build picks a legacy
 * fixed-pixel layout or a themed layout, and the themed layout switches to a three-tab compact
 * form when Screen.safeArea is too narrow or too short. Every interactive rectangle is registered
 * in targets as (rect, area, grid cell, slot key), and hover detection, gamepad navigation, click
 * dispatch and focus restoration all work by index into that list. Each frame, Update rebuilds the
 * whole frame when geometry or storage capacity changes, redraws item views when dirty, then
 * resolves the hovered target and applies transfer, equip, discard or click actions to the hero.
 * Item views are recreated from the hero's collections on every redraw, so the only screen-side
 * item state is heldItem.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public class InventoryScreen : MonoBehaviour
    {
        /// <summary>
        /// Set by BuildPremium001 when the side-by-side panels do not fit the bounds or the height
        /// is below 720; it gates the tabs, the gear scroll view and the compact tooltip margins.
        /// </summary>
        private bool premiumCompact003;
        /// <summary>
        /// The usable area in root-local units: Screen.safeArea converted into root space and inset
        /// by 10 screen pixels per side. All themed placement and tooltip clamping is measured
        /// against it.
        /// </summary>
        private Rect premiumBounds003;
        private RectTransform compactCharacter003, compactStorage003;
        private ScrollRect compactGearScroll003;
        /// <summary>
        /// 0 is gear, 1 is bag, 2 is stash; it starts on bag, survives rebuilds, and
        /// RebuildStorageFrame overwrites it from the area of the previously selected target.
        /// </summary>
        private int premiumTab003 = 1;
        /// <summary>
        /// Holds three tab buttons in the compact layout; BuildPremium001 nulls every entry first,
        /// so in the wide layout all stay null and PremiumTabRect003 returns null.
        /// </summary>
        private readonly Button[] compactTabs003 = new Button[3];
        /// <summary>
        /// Last frame's ControllerUi value, so HandlePremiumTabInput003 can detect the moment input
        /// switches to a gamepad.
        /// </summary>
        private bool premiumPad003;
        /// <summary>
        /// Root size and Screen.safeArea as captured at build time; PremiumGeometryChanged001
        /// compares against both to decide whether the whole frame must be rebuilt.
        /// </summary>
        private Vector2 premiumSize001;
        private Rect premiumSafe001;
        private ScrollRect premiumTooltipScroll001;
        /// <summary>
        /// Item uid plus "|technical" or "|summary" of the text currently in the tooltip; an empty
        /// value forces the text to be regenerated on the next show.
        /// </summary>
        private string premiumTooltipKey001 = "";
        /// <summary>
        /// The (width, wideWidth, available) triple last used to lay out the tooltip, so resizing
        /// only happens when the text or this geometry changes.
        /// </summary>
        private Vector3 premiumTooltipGeometry001;
        private Button premiumDetails3040;
        /// <summary>
        /// True while the tooltip shows the details view instead of the summary; reset to false
        /// whenever a different item is inspected.
        /// </summary>
        private bool premiumTechnical3040;
        private string premiumInspectedUid3040 = "";
        /// <summary>
        /// Canvas-space point the tooltip was placed from; reused when toggling details so the
        /// panel does not jump, and used by the keep-open corridor test.
        /// </summary>
        private Vector2 premiumTooltipAnchor3040;
        /// <summary>
        /// Targets index of the item whose tooltip is showing, or -1; toggling details and keeping
        /// the tooltip open both require that target to still resolve to premiumInspectedUid3040.
        /// </summary>
        private int premiumTooltipHover3040 = -1;
        private float premiumGridWidth001;
        /// <summary>
        /// Created only in the wide themed layout; when present it replaces statsText as the scroll
        /// content and UpdatePremiumStatsHeight001 does nothing.
        /// </summary>
        private InventoryStatTable020 premiumStatsTable020;
        private Game game;
        private Hero hero;
        private RectTransform root;
        private RectTransform backpackGrid;
        private RectTransform stashGrid;
        private RectTransform held;
        private RectTransform tooltip;
        private RectTransform cursor;
        private Text tooltipText;
        private Text statsText;
        private Text heldHint;
        /// <summary>
        /// Picking an item up stores it here without touching the hero; the item only changes place
        /// when hero.MoveItem or hero.Equip succeeds in Click.
        /// </summary>
        private Item heldItem;
        /// <summary>
        /// Gamepad selection as an index into targets; it can point at a destroyed or hidden
        /// target, so readers revalidate it with PremiumTargetActive003 or EnsurePremiumCursor003.
        /// </summary>
        private int cursorIndex;
        /// <summary>
        /// Seconds until the held direction may move the cursor again; Navigate sets it to 0.14
        /// after each step and to zero on release.
        /// </summary>
        private float navCooldown;
        /// <summary>
        /// Row counts captured at build; Update rebuilds the frame as soon as the hero's capacity
        /// differs from either of them.
        /// </summary>
        private int backpackRows;
        private int stashRows;
        internal bool PremiumCompact003 { get { return premiumCompact003; } }
        internal int PremiumTab003 { get { return premiumTab003; } }
        /// <summary>
        /// Empty string, not null, when nothing is held.
        /// </summary>
        internal string PremiumHeldUid003 { get { return heldItem == null ? "" : heldItem.uid; } }
        internal RectTransform PremiumTabRect003(int tab) { return compactTabs003[tab] == null ? null : (RectTransform)compactTabs003[tab].transform; }
        internal RectTransform PremiumSlotRect003(string slot) { RectTransform r; return slotRects.TryGetValue(slot, out r) ? r : null; }
        /// <summary>
        /// Scans targets in registration order and returns the first active one whose resolved item
        /// has this uid. A multi-cell item is found by its top-left cell: an item at (3,1) sized
        /// 2x2 covers (3,1), (4,1), (3,2), (4,2), and row-major registration in BuildGrid reaches
        /// (3,1) first.
        /// </summary>
        internal RectTransform PremiumItemRect003(string uid)
        {
            for (var i = 0; i < targets.Count; i++) if (PremiumTargetActive003(i) && ItemAt(targets[i].Item2, targets[i].Item3, targets[i].Item4)?.uid == uid) return targets[i].Item1;
            return null;
        }
        internal bool PremiumCursorActive003 { get { return PremiumTargetActive003(cursorIndex); } }
        /// <summary>
        /// Converts the corners of Screen.safeArea to canvas points of the root's parent, then into
        /// root-local space, and shrinks by 10 screen pixels on each side. With scale factor 2 the
        /// margin is 5 units; width and height never drop below 1.
        /// </summary>
        private Rect PremiumSafeBounds003(float scale)
        {
            var parent = (RectTransform)root.parent;
            var min = UI.ScreenToCanvas(parent, Screen.safeArea.min);
            var max = UI.ScreenToCanvas(parent, Screen.safeArea.max);
            var a = root.InverseTransformPoint(parent.TransformPoint(min));
            var b = root.InverseTransformPoint(parent.TransformPoint(max));
            var margin = 10f / scale;
            return new Rect(a.x + margin, a.y + margin, Mathf.Max(1f, b.x - a.x - margin * 2f), Mathf.Max(1f, b.y - a.y - margin * 2f));
        }
        /// <summary>
        /// Compact layout: a tab row across the top, a character panel and a storage panel stacked
        /// on the same rectangle so only one shows per tab, and two action buttons along the
        /// bottom. Sizes in units are screen pixels divided by the scale factor; at scale 1 with
        /// bounds 600 tall, tabs are 44 tall, panels start 50 below the top and run down to 74
        /// above the bottom, giving a 476-unit panel height (at least 60).
        /// </summary>
        private void BuildCompactPremium003(float scale)
        {
            var t = Theme001; var w = premiumBounds003.width; var tab = 44f / scale; var gap = 6f / scale; var tabTop = 74f / scale;
            var top = premiumBounds003.yMax - tab - gap; var panelTop = premiumBounds003.yMin + tabTop;
            var panelH = Mathf.Max(60f / scale, top - panelTop);
            // Tab captions show capacity as rows times ten cells, so 4 backpack rows read "BAG  /
            // 40".
            var names = new[] { "GEAR", "BAG  /  " + (backpackRows * 10), "STASH  /  " + (stashRows * 10) };
            for (var i = 0; i < 3; i++)
            {
                // The button's own callback is empty; activation goes through the "tab:i" target
                // registered below, which Click parses.
                var tabButton = UI.Button(root, names[i], () =>
                {
                }, Mathf.CeilToInt(16f / scale), "InventoryTab003_" + i);
                // Each tab is (w - 2*gap)/3 wide and its left edge sits at xMin + i*(w+gap)/3.
                // With w 300 and gap 6 the tabs are 96 wide starting at 0, 102 and 204, so the
                // last ends exactly at 300.
                UI.Place((RectTransform)tabButton.transform, new Vector2(0.5f, 0.5f), new Vector2(premiumBounds003.xMin + i * (w + gap) / 3f, premiumBounds003.yMax),
                    new Vector2((w - gap * 2f) / 3f, tab), new Vector2(0f, 1f));
                compactTabs003[i] = tabButton;
                PremiumUi001.Button(tabButton, t, i == premiumTab003);
                targets.Add(((RectTransform)tabButton.transform, "tab:" + i, Vector2Int.zero, ""));
            }
            var character = UI.PanelBox(root, t.Ink, "Character");
            compactCharacter003 = character.rectTransform;
            UI.Place(character.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(premiumBounds003.center.x, top), new Vector2(w, panelH), new Vector2(0.5f, 1f));
            PremiumUi001.Panel(character, t, false);
            var edge = 12f / scale;
            UI.Place(UI.Text(character.transform, hero.stats.name.ToUpperInvariant() + "  /  " + hero.stats.role, Mathf.CeilToInt(18f / scale),
                t.Paper, TextAnchor.MiddleLeft, false, "HeroTitle001").rectTransform, new Vector2(0f, 1f), new Vector2(edge, -edge * 0.5f), new Vector2(w - edge * 2f - 102f / scale, 44f / scale));
            // Like the tabs, this button acts through its "stats" target, which Click routes to
            // ShowPremiumStats003.
            var statsButton = UI.Button(character.transform, "STATS", () =>
            {
            }, Mathf.CeilToInt(14f / scale), "InventoryStats003");
            UI.Place((RectTransform)statsButton.transform, new Vector2(1f, 1f), new Vector2(-edge, -6f / scale), new Vector2(96f / scale, 44f / scale));
            PremiumUi001.Button(statsButton, t, false);
            targets.Add(((RectTransform)statsButton.transform, "stats", Vector2Int.zero, ""));
            // Masked viewport under the title row; the doll inside it becomes the content of a
            // vertical ScrollRect added further down once its height is known.
            var gearView = UI.Place(UI.Rect(character.transform, "CompactGearView003"), new Vector2(0f, 1f),
                new Vector2(edge, -56f / scale), new Vector2(w - edge * 2f, panelH - 64f / scale), new Vector2(0f, 1f));
            gearView.gameObject.AddComponent<RectMask2D>();
            // A clear full-size image so pointer events over the gaps between slots still land
            // inside the scroll view.
            UI.Fill(UI.Image(gearView, Art.Square, Color.clear, "GearHit003").rectTransform, 0f);
            var doll = UI.Rect(character.transform, "Doll"); doll.SetParent(gearView, false);
            UI.Place(doll, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(gearView.rect.width, 0f), new Vector2(0.5f, 1f));
            var slotSize = 64f / scale; var gap2 = 10f / scale;
            // Fits as many 64-unit slots with 10-unit gaps as the viewport allows, between 1 and
            // 5. At scale 1 a 300-unit viewport gives floor(310/74) = 4 columns, and ten slots
            // then need ceil(10/4) = 3 rows.
            var columns = Mathf.Clamp(Mathf.FloorToInt((gearView.rect.width + gap2) / (slotSize + gap2)), 1, 5);
            var rows = Mathf.CeilToInt(10f / columns);
            // Total width of a full row, used to centre the grid: 4 columns give 4*64 + 3*10 =
            // 286.
            var rowWidth = columns * slotSize + (columns - 1) * gap2;
            var rowsTop = 8f / scale;
            var visualOrder = 0;
            foreach (var entry in PremiumEquipmentLayout001.DesktopSlots)
            {
                // Slots fill row-major in the enumeration order of DesktopSlots.
                var column = visualOrder % columns;
                var row = visualOrder / columns;
                var slot = UI.Image(doll, Art.Square, t.Ink, "Slot_" + entry.Key, true);
                // Offsets are from the doll's top centre with a top-left pivot, so column 0 starts
                // at -rowWidth/2 and each row steps down by slot plus gap.
                UI.Place(slot.rectTransform, new Vector2(0.5f, 1f),
                    new Vector2(-rowWidth * 0.5f + column * (slotSize + gap2), -rowsTop - row * (slotSize + gap2)),
                    Vector2.one * slotSize, new Vector2(0f, 1f));
                UI.Outlined(slot, t.Edge.A(0.45f), 1f); PremiumUi001.Cell(slot, t, null, entry.Key);
                var slotLabel = UI.Text(slot.transform, PremiumEquipmentLayout001.ShortLabel(entry.Key), Mathf.CeilToInt(10f / scale), t.Muted, TextAnchor.LowerCenter, false, "SlotLabel001");
                UI.Fill(slotLabel.rectTransform, 3f); slotLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                // slotRects lets Rebuild put equipped item views into the right slot; the "equip"
                // target carries the slot key that Click passes to hero.Equip.
                slotRects[entry.Key] = slot.rectTransform; targets.Add((slot.rectTransform, "equip", Vector2Int.zero, entry.Key)); visualOrder++;
            }
            // First free y below the slot rows: 8 + 3*(64+10) + 8 = 238 at scale 1 with three
            // rows.
            var figureTop = rowsTop + rows * (slotSize + gap2) + 8f / scale;
            // When the side margin beside the centred slot grid is at least 115.5 units and the
            // viewport at least 151.5 tall, the figure goes in the top-left margin of the
            // viewport; otherwise it is stacked under the slot rows inside the scrolling doll. A
            // 400-unit viewport gives 5 columns, a 360-unit row and 20-unit margins, so it stacks.
            var parallelFigure = (gearView.rect.width - rowWidth) * 0.5f >= 115.5f / scale
                && gearView.rect.height >= 151.5f / scale;
            InventoryFigureStage017.Create(
                parallelFigure ? gearView : doll, hero, Vector2.one * 96f / scale, new Vector2(0f, 1f),
                new Vector2(10f / scale, -(parallelFigure ? 4f / scale : figureTop)),
                Vector2.one * 44f / scale, new Vector2(0f, 1f),
                new Vector2(36f / scale, -(parallelFigure ? 104f / scale : figureTop + 104f / scale)), 0.06f);
            // Text stats sit 120 units right of the figure column, starting at figureTop.
            statsText = UI.Text(doll, "", Mathf.CeilToInt((Controls.CompactMobile ? 14 : 16) / scale), t.Paper, TextAnchor.UpperLeft, false, "HeroStats001");
            UI.Place(statsText.rectTransform, new Vector2(0f, 1f), new Vector2(120f / scale, -figureTop), new Vector2(gearView.rect.width - 130f / scale, 230f / scale), new Vector2(0f, 1f));
            // Doll height spans slot rows plus a 230-unit stats area; UpdatePremiumStatsHeight001
            // later grows it to fit the actual text.
            doll.sizeDelta = new Vector2(gearView.rect.width, figureTop + 230f / scale);
            compactGearScroll003 = gearView.gameObject.AddComponent<ScrollRect>();
            compactGearScroll003.content = doll; compactGearScroll003.viewport = gearView; compactGearScroll003.horizontal = false;
            compactGearScroll003.movementType = ScrollRect.MovementType.Clamped; compactGearScroll003.scrollSensitivity = 42f;
            PremiumUi001.ScrollAffordance(compactGearScroll003, t, 4f);
            // Same rectangle as the character panel; SetPremiumTab003 keeps exactly one of the two
            // active.
            var storage = UI.PanelBox(root, t.Ink, "Storage");
            compactStorage003 = storage.rectTransform;
            UI.Place(storage.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(premiumBounds003.center.x, top), new Vector2(w, panelH), new Vector2(0.5f, 1f));
            PremiumUi001.Panel(storage, t, false);
            premiumGridWidth001 = Cell * 10f;
            // Both grids share one position inside the storage panel; the tab decides which grid
            // view is active.
            backpackGrid = BuildGrid(storage.transform, "backpack", backpackRows, -8f / scale, panelH - 16f / scale);
            stashGrid = BuildGrid(storage.transform, "stash", stashRows, -8f / scale, panelH - 16f / scale);
            foreach (var grid in storageScrolls.Values)
            {
                // Viewport width is capped at the panel width minus 24, and horizontal scrolling
                // turns on only when ten columns do not fit. With Cell 46 the grid is 460 wide, so
                // a 300-unit panel gets a 276-unit viewport and horizontal scrolling.
                grid.viewport.sizeDelta = new Vector2(Mathf.Min(premiumGridWidth001, w - 24f / scale), grid.viewport.sizeDelta.y);
                grid.horizontal = premiumGridWidth001 > grid.viewport.sizeDelta.x + .1f;
                PremiumUi001.ScrollAffordance(grid, t, 4f);
            }
            // Two buttons split the width minus one gap, anchored at the left and right edges of
            // the bounds.
            var actionW = (w - gap) * .5f;
            var upgrade = UI.Button(root, "STORAGE UPGRADES", OpenUpgrades, Mathf.CeilToInt(14f / scale), "StorageUpgrades");
            UI.Place((RectTransform)upgrade.transform, new Vector2(.5f, .5f), new Vector2(premiumBounds003.xMin, premiumBounds003.yMin + 26f / scale), new Vector2(actionW, tab), new Vector2(0f, 0f)); PremiumUi001.Button(upgrade, t, false); targets.Add(((RectTransform)upgrade.transform, "upgrade", Vector2Int.zero, ""));
            var appearance = UI.Button(root, "APPEARANCE", OpenAppearance001, Mathf.CeilToInt(14f / scale), "InventoryAppearance");
            UI.Place((RectTransform)appearance.transform, new Vector2(.5f, .5f), new Vector2(premiumBounds003.xMax, premiumBounds003.yMin + 26f / scale), new Vector2(actionW, tab), new Vector2(1f, 0f)); PremiumUi001.Button(appearance, t, false); targets.Add(((RectTransform)appearance.transform, "appearance", Vector2Int.zero, ""));
            // Applies initial panel visibility without moving the cursor, since targets are still
            // being registered.
            SetPremiumTab003(premiumTab003, false);
            // Seeds the last-pad state so the first frame is not mistaken for a switch to gamepad
            // input.
            premiumPad003 = ControllerUi;
        }
        /// <summary>
        /// Stores the clamped tab in every layout but only changes visibility in the compact one.
        /// With moveFocus it puts the cursor on the first target of the tab's area in registration
        /// order, then scrolls it into view for gamepad users; without it the cursor stays unless
        /// it became hidden.
        /// </summary>
        private void SetPremiumTab003(int tab, bool moveFocus = true)
        {
            premiumTab003 = Mathf.Clamp(tab, 0, 2);
            if (!premiumCompact003) return;
            compactCharacter003.gameObject.SetActive(premiumTab003 == 0);
            compactStorage003.gameObject.SetActive(premiumTab003 != 0);
            // Both keys exist only after BuildGrid ran for "backpack" and "stash", so this must
            // follow building the grids.
            storageScrolls["backpack"].gameObject.SetActive(premiumTab003 == 1);
            storageScrolls["stash"].gameObject.SetActive(premiumTab003 == 2);
            for (var i = 0; i < 3; i++) PremiumUi001.Button(compactTabs003[i], Theme001, i == premiumTab003);
            // The tooltip may describe an item on the panel that was just hidden.
            if (tooltip != null) tooltip.gameObject.SetActive(false);
            if (moveFocus)
            {
                // For the bag and stash tabs the first registered target is cell (0,0) of that
                // grid.
                var wanted = premiumTab003 == 0 ? "equip" : (premiumTab003 == 1 ? "backpack" : "stash");
                for (var i = 0; i < targets.Count; i++) if (targets[i].Item2 == wanted) { cursorIndex = i; break; }
            }
            EnsurePremiumCursor003();
            if (moveFocus && ControllerUi) EnsurePremiumSelectionVisible003();
        }
        /// <summary>
        /// A target counts only when its index is in range, its rect has not been destroyed, and it
        /// is active in the hierarchy, so targets on a hidden tab or a hidden grid are skipped.
        /// </summary>
        private bool PremiumTargetActive003(int i) { return i >= 0 && i < targets.Count && targets[i].Item1 != null && targets[i].Item1.gameObject.activeInHierarchy; }
        private bool PremiumTargetPointerInside003(int i, Vector2 mouse)
        {
            if (!PremiumTargetActive003(i)) return false;
            // In the compact layout equip slots can be scrolled out of the gear viewport while
            // still active; a pointer outside that viewport must not hover them.
            return !premiumCompact003 || targets[i].Item2 != "equip" || RectTransformUtility.RectangleContainsScreenPoint(compactGearScroll003.viewport, mouse);
        }
        /// <summary>
        /// Keeps an active cursor; otherwise moves to the first active target. If none is active
        /// the index is left unchanged.
        /// </summary>
        private void EnsurePremiumCursor003()
        {
            if (PremiumTargetActive003(cursorIndex)) return;
            for (var i = 0; i < targets.Count; i++)
                if (PremiumTargetActive003(i)) { cursorIndex = i; return; }
        }
        private void HandlePremiumTabInput003()
        {
            var pad = ControllerUi;
            // On the frame input switches to a gamepad the selection may be scrolled off screen,
            // so it is brought into view once.
            if (pad && !premiumPad003) EnsurePremiumSelectionVisible003();
            premiumPad003 = pad;
            if (!premiumCompact003 || !Controls.UsingPhysicalPad || Controls.ActivePad == null) return;
            var ControllerPad = Controls.ActivePad;
            // Left shoulder steps back with wrap-around, (tab+2)%3 turning 0 into 2; right
            // shoulder steps forward, 2 wrapping to 0.
            if (ControllerPad.leftShoulder.wasPressedThisFrame) SetPremiumTab003((premiumTab003 + 2) % 3);
            else if (ControllerPad.rightShoulder.wasPressedThisFrame) SetPremiumTab003((premiumTab003 + 1) % 3);
            // With the stats button selected on the gear tab, the right stick scrolls the gear
            // content at up to 320 units per second past a 0.22 dead zone, clamped between 0 and
            // content height minus viewport height.
            if (premiumTab003 == 0 && PremiumTargetActive003(cursorIndex) && targets[cursorIndex].Item2 == "stats")
            {
                var y = ControllerPad.rightStick.ReadValue().y;
                if (Mathf.Abs(y) > 0.22f)
                {
                    var content = compactGearScroll003.content;
                    content.anchoredPosition = new Vector2(0f, Mathf.Clamp(content.anchoredPosition.y - y * 320f * Time.unscaledDeltaTime,
                        0f, Mathf.Max(0f, content.rect.height - compactGearScroll003.viewport.rect.height)));
                }
            }
        }
        /// <summary>
        /// Scrolls the gear content so the stats text sits at the top of the viewport: statsText is
        /// placed at y = -figureTop, so with figureTop 238 the content moves to 238, clamped to the
        /// scroll range.
        /// </summary>
        private void ShowPremiumStats003()
        {
            if (!premiumCompact003 || compactGearScroll003 == null) return;
            var content = compactGearScroll003.content;
            content.anchoredPosition = new Vector2(0f, Mathf.Clamp(-statsText.rectTransform.anchoredPosition.y, 0f, Mathf.Max(0f, content.rect.height - compactGearScroll003.viewport.rect.height)));
        }
        /// <summary>
        /// Scrolls whatever holds the cursor target into view. Storage rows are Cell tall and
        /// content y grows as it scrolls down: with Cell 46, a 200-unit viewport at offset 0 and a
        /// target in row 5, the row spans 230 to 276, past 200, so the offset becomes 76.
        /// </summary>
        private void EnsurePremiumSelectionVisible003()
        {
            EnsurePremiumCursor003();
            if (!PremiumTargetActive003(cursorIndex)) return;
            var target = targets[cursorIndex];
            EnsurePremiumGearVisible003(target.Item1);
            ScrollRect scroll;
            // Only backpack and stash targets have an entry; other areas stop after the gear
            // check.
            if (!storageScrolls.TryGetValue(target.Item2, out scroll)) return;
            var top = scroll.content.anchoredPosition.y;
            var row = target.Item3.y * Cell;
            var pos = scroll.content.anchoredPosition;
            if (row < top) pos.y = row;
            else if (row + Cell > top + scroll.viewport.rect.height) pos.y = row + Cell - scroll.viewport.rect.height;
            // Content x is negative when scrolled right, so the visible left edge is -pos.x and a
            // target column is revealed by setting pos.x to minus its edge.
            if (scroll.horizontal)
            {
                var left = -pos.x;
                var column = target.Item3.x * Cell;
                if (column < left) pos.x = -column;
                else if (column + Cell > left + scroll.viewport.rect.width) pos.x = -column - Cell + scroll.viewport.rect.width;
            }
            scroll.content.anchoredPosition = pos;
        }
        /// <summary>
        /// Acts only on the compact gear tab and only for rects inside the gear content.
        /// GetWorldCorners returns bottom-left first and top-left second; negating their y in
        /// content space gives distances below the content top, which are compared with the scroll
        /// offset and viewport height.
        /// </summary>
        private void EnsurePremiumGearVisible003(RectTransform target)
        {
            if (!premiumCompact003 || premiumTab003 != 0 || compactGearScroll003 == null || !target.IsChildOf(compactGearScroll003.content)) return;
            var scroll = compactGearScroll003; var content = scroll.content;
            var corners = new Vector3[4]; target.GetWorldCorners(corners);
            float targetTop = -content.InverseTransformPoint(corners[1]).y;
            float targetBottom = -content.InverseTransformPoint(corners[0]).y;
            var pos = content.anchoredPosition.y;
            if (targetTop < pos) pos = targetTop;
            else if (targetBottom > pos + scroll.viewport.rect.height) pos = targetBottom - scroll.viewport.rect.height;
            content.anchoredPosition = new Vector2(0f, Mathf.Clamp(pos, 0f, Mathf.Max(0f, content.rect.height - scroll.viewport.rect.height)));
        }
        /// <summary>
        /// Wide layout: the hint spans the bottom of the bounds, at most 1320 wide. Compact layout:
        /// smaller font, 22 units tall, and the text is replaced with the compact help from
        /// PremiumHelp003.
        /// </summary>
        private void ResizePremiumHeldLayers003()
        {
            var scale = Mathf.Max(.1f, root.GetComponentInParent<Canvas>().scaleFactor);
            if (!premiumCompact003)
            {
                UI.Place(heldHint.rectTransform, new Vector2(.5f, .5f), new Vector2(premiumBounds003.center.x, premiumBounds003.yMin), new Vector2(Mathf.Min(premiumBounds003.width, 1320f), (Controls.CompactMobile ? 24 : 36) / scale), new Vector2(.5f, 0f)); return;
            }
            heldHint.fontSize = Mathf.CeilToInt((Controls.CompactMobile ? 10 : 12) / scale);
            heldHint.text = PremiumHelp003();
            UI.Place(heldHint.rectTransform, new Vector2(.5f, .5f), new Vector2(premiumBounds003.center.x, premiumBounds003.yMin), new Vector2(premiumBounds003.width, 22f / scale), new Vector2(.5f, 0f));
        }
        private string PremiumHelp003()
        {
            // Compact gamepad help mentions the shoulder tab keys; the mouse help takes key labels
            // from Controls instead of fixed letters.
            if (premiumCompact003 && ControllerUi) return "D-pad move  •  A hold / place  •  X equip  •  Y transfer  •  LB / RB tabs  •  B / Start close";
            return !ControllerUi
                ? "Left-click pick up / place  •  Right-click equip / unequip  •  Shift-click transfer  •  X drop  •  " + Controls.Label(Act.Inventory) + " / " + Controls.Label(Act.Pause) + " close"
                : "D-pad move  •  A pick up / place  •  X equip / unequip  •  Y transfer  •  B / Start close";
        }
        /// <summary>
        /// Looked up from the hero kind on every access.
        /// </summary>
        private HeroUiTheme001 Theme001 { get { return HeroUiTheme001.For(hero.kind); } }

        /// <summary>
        /// Containers such as targets and slotRects must already be empty, as RebuildStorageFrame
        /// ensures; the stats table reference is dropped because only the wide themed layout
        /// recreates it.
        /// </summary>
        private void Build()
        {
            premiumStatsTable020 = null;
            if (!PremiumUi001.Enabled) { BuildLegacy001(); return; }
            BuildPremium001();
        }

        private void BuildPremium001()
        {
            // Forces a layout pass so root.rect reflects the current screen before anything is
            // measured from it.
            Canvas.ForceUpdateCanvases();
            premiumSize001 = root.rect.size;
            premiumSafe001 = Screen.safeArea;
            backpackRows = hero.BackpackCapacityRows;
            stashRows = hero.StashCapacityRows;
            var t = Theme001;
            var scale = root.GetComponentInParent<Canvas>().scaleFactor;
            scale = Mathf.Max(.1f, scale);
            // Cells are at least 44 screen pixels plus 2 units and never below 46 units: scale 1
            // gives 46, scale 0.5 gives 90.
            Cell = Mathf.Max(46f, 44f / scale + 2f);
            premiumGridWidth001 = Cell * 10f;
            var storageWidth = premiumGridWidth001 + 48f;
            var heroWidth = 420f; var weaponGap = 26f;
            premiumBounds003 = PremiumSafeBounds003(scale);
            // Panel height is capped at 768 and leaves 48 screen pixels of the bounds free.
            var height = Mathf.Min(768f, premiumBounds003.height - 48f / scale);
            var desiredPair = heroWidth + storageWidth + weaponGap;
            // The side-by-side pair needs 420 + (Cell*10 + 48) + 26 units, 954 with Cell 46; if
            // the bounds are narrower, or the height is below 720, the compact layout is used.
            premiumCompact003 = desiredPair > premiumBounds003.width || height < 720f;
            // Cleared so the wide layout never sees references from a previous compact build.
            compactGearScroll003 = null; compactCharacter003 = compactStorage003 = null;
            for (var i = 0; i < compactTabs003.Length; i++) compactTabs003[i] = null;
            // First child, so the dim backdrop draws behind every panel.
            UI.Fill(UI.Image(root, Art.Square, new Color(.008f, .012f, .02f, .90f), "Dim").rectTransform);

            if (premiumCompact003)
            {
                BuildCompactPremium003(scale);
                BuildPremiumLayers001(scale);
                return;
            }

            var character = UI.PanelBox(root, t.Ink, "Character");
            // The pair is centred in the bounds; the character panel's centre is the pair's left
            // edge plus half its own width, lifted by 16 screen pixels.
            UI.Place(character.rectTransform, new Vector2(.5f, .5f),
                new Vector2(premiumBounds003.center.x - (desiredPair) * .5f + heroWidth * .5f, premiumBounds003.center.y + 16f / scale), new Vector2(heroWidth, height));
            PremiumUi001.Panel(character, t, true);
            UI.Place(UI.Text(character.transform, this.hero.stats.name.ToUpperInvariant(), 27, t.Paper, TextAnchor.MiddleCenter, true, "HeroTitle001").rectTransform,
                new Vector2(.5f, 1f), new Vector2(0f, -18f), new Vector2(340f, 38f));
            var identity = PremiumUi001.Caption(character.transform, this.hero.stats.role + "  /  " + t.Material, t, 13, "HeroIdentity001");
            identity.alignment = TextAnchor.MiddleCenter;
            UI.Place(identity.rectTransform, new Vector2(.5f, 1f), new Vector2(0f, -53f), new Vector2(346f, 24f));

            var doll = UI.Place(UI.Rect(character.transform, "Doll"), new Vector2(.5f, 1f), new Vector2(0f, -84f), new Vector2(394f, 444f));
            InventoryFigureStage017.Create(doll, this.hero, Vector2.one * 214f, new Vector2(.5f, .5f),
                new Vector2(0f, 11f), Vector2.one * 96f, new Vector2(.5f, .5f), new Vector2(0f, 170f), .075f);
            foreach (var entry in PremiumEquipmentLayout001.DesktopSlots)
            {
                var r = entry.Value;
                var slot = UI.Image(doll, Art.Square, t.Ink, "Slot_" + entry.Key, true);
                UI.Place(slot.rectTransform, new Vector2(.5f, .5f), r.center, r.size, new Vector2(.5f, .5f));
                UI.Outlined(slot, t.Edge.A(.45f), 1f); PremiumUi001.Cell(slot, t, null, entry.Key);
                var label = UI.Text(slot.transform, PremiumEquipmentLayout001.ShortLabel(entry.Key), Mathf.Max(12, Mathf.CeilToInt(11f / scale)), t.Muted, TextAnchor.LowerCenter, false, "SlotLabel001");
                // Label lift from the slot bottom: a quarter of the smaller side less 3, capped at
                // 20. An 80x80 slot gives 19.25, a 50x50 slot 11.75.
                var inset = Mathf.Min(Mathf.Min(r.width - 3f, r.height - 3f) * .25f, 20f);
                label.alignment = TextAnchor.MiddleCenter;
                UI.Place(label.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, inset + 3f),
                    new Vector2(r.width - 6f, Mathf.Max(18, label.fontSize + 4)), new Vector2(.5f, 0f));
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                slotRects[entry.Key] = slot.rectTransform; targets.Add((slot.rectTransform, "equip", Vector2Int.zero, entry.Key));
            }

            // Whatever height remains below the 582 units of title and doll, at least 146: a 768
            // panel leaves 186.
            var statsHeight = Mathf.Max(146f, height - 582f);
            var statsView = UI.Place(UI.Rect(character.transform, "HeroStatsView001"), new Vector2(.5f, 0f),
                new Vector2(0f, 24f), new Vector2(364f, statsHeight));
            statsView.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(statsView, Art.Square, Color.clear, "StatsHit001").rectTransform);
            statsText = UI.Text(statsView, "", Mathf.Max(17, Mathf.CeilToInt((Controls.CompactMobile ? 14 : 16) / scale)), t.Paper, TextAnchor.UpperLeft, false, "HeroStats001");
            UI.Place(statsText.rectTransform, new Vector2(0f, 1f), Vector2.zero, new Vector2(364f, 230f), new Vector2(0f, 1f));
            var statsScroll = statsView.gameObject.AddComponent<ScrollRect>();
            // statsText is still created and hidden: Rebuild writes to it, and its font size sizes
            // the table, which becomes the scroll content.
            statsText.gameObject.SetActive(false);
            premiumStatsTable020 = new InventoryStatTable020(statsView, 364f, statsText.fontSize, t);
            statsScroll.content = premiumStatsTable020.Content; statsScroll.viewport = statsView; statsScroll.horizontal = false;
            statsScroll.movementType = ScrollRect.MovementType.Clamped; statsScroll.scrollSensitivity = 36f;
            PremiumUi001.ScrollAffordance(statsScroll, t, 4f);

            var store = UI.PanelBox(root, t.Ink, "Storage");
            UI.Place(store.rectTransform, new Vector2(.5f, .5f), new Vector2(premiumBounds003.center.x + (desiredPair) * .5f - storageWidth * .5f, premiumBounds003.center.y + 16f / scale), new Vector2(storageWidth, height));
            PremiumUi001.Panel(store, t, true);
            UI.Place(PremiumUi001.Caption(store.transform, "BACKPACK  /  " + (backpackRows * 10) + " CELLS", t, 20, "BackpackTitle001").rectTransform,
                new Vector2(0f, 1f), new Vector2(62f, -16f), new Vector2(storageWidth - 124f, 36f));
            // Backpack view is 28% of the panel height, kept between 150 and 212: a 768 panel
            // gives 215, clamped to 212.
            var backHeight = Mathf.Clamp(height * .28f, 150f, 212f);
            backpackGrid = BuildGrid(store.transform, "backpack", backpackRows, -62f, backHeight);
            // Stash caption and grid start below the backpack plus 42 units for the caption; the
            // grid runs to 78 units above the bottom for the buttons. With backHeight 212 the
            // stash starts at 316 and is 374 tall.
            var stashTop = 62f + backHeight + 42f;
            UI.Place(PremiumUi001.Caption(store.transform, "PERSONAL STASH  /  " + (stashRows * 10) + " CELLS", t, 20, "StashTitle001").rectTransform,
                new Vector2(0f, 1f), new Vector2(62f, -(stashTop - 37f)), new Vector2(storageWidth - 124f, 32f));
            stashGrid = BuildGrid(store.transform, "stash", stashRows, -stashTop, height - stashTop - 78f);
            var actionW = (storageWidth - 60f) * .5f;
            var upgrade = UI.Button(store.transform, "STORAGE UPGRADES", OpenUpgrades, 18, "StorageUpgrades");
            UI.Place((RectTransform)upgrade.transform, new Vector2(0f, 0f), new Vector2(26f, 22f), new Vector2(actionW, 46f));
            PremiumUi001.Button(upgrade, t, false); targets.Add(((RectTransform)upgrade.transform, "upgrade", Vector2Int.zero, ""));
            var appearance = UI.Button(store.transform, "APPEARANCE", OpenAppearance001, 18, "InventoryAppearance");
            UI.Place((RectTransform)appearance.transform, new Vector2(1f, 0f), new Vector2(-26f, 22f), new Vector2(actionW, 46f));
            PremiumUi001.Button(appearance, t, false); targets.Add(((RectTransform)appearance.transform, "appearance", Vector2Int.zero, ""));
            foreach (var grid in storageScrolls.Values) PremiumUi001.ScrollAffordance(grid, t, 4f);

            BuildPremiumLayers001(scale);
        }

        /// <summary>
        /// Overlay layers are created after the panels so they draw on top; Rebuild raises them
        /// again after redrawing item views.
        /// </summary>
        private void BuildPremiumLayers001(float scale)
        {
            var t = Theme001;
            // This initial text is replaced in Update by PremiumHelp003 as long as it still begins
            // with "Left-click" or "D-pad".
            heldHint = UI.Text(root, ControllerUi
                ? "D-pad move  •  A pick up / place  •  X equip / unequip  •  Y transfer  •  B / Start close"
                : "Left-click pick up / place  •  Right-click equip / unequip  •  Shift-click transfer  •  X drop  •  I / Esc close",
                Mathf.Max(15, Mathf.CeilToInt((Controls.CompactMobile ? 12 : 14) / scale)), t.Muted, TextAnchor.MiddleCenter, false, "InventoryHelp001");
            UI.Place(heldHint.rectTransform, new Vector2(.5f, 0f), new Vector2(0f, 10f), new Vector2(Mathf.Min(root.rect.width - 40f, 1320f), 28f));
            held = UI.Rect(root, "Held"); held.pivot = new Vector2(.5f, .5f); held.gameObject.SetActive(false);
            cursor = UI.Image(root, Art.Square, t.Accent.A(.18f), "Cursor", false).rectTransform;
            UI.Outlined(cursor.GetComponent<Image>(), t.Accent, 2f); cursor.gameObject.SetActive(false);
            var panel = UI.PanelBox(root, t.Ink, "Tooltip");
            PremiumUi001.Panel(panel, t, false);
            // Anchored at the canvas centre with a top-left pivot, so anchoredPosition is the
            // top-left corner relative to the centre.
            tooltip = panel.rectTransform; tooltip.anchorMin = tooltip.anchorMax = new Vector2(.5f, .5f); tooltip.pivot = new Vector2(0f, 1f);
            var detailViewport = UI.Rect(tooltip, "PremiumDetailView001");
            // Provisional inset; ShowPremiumTooltip001 refills the viewport with the real border
            // and lowers its top by the button height.
            UI.Fill(detailViewport, 16f); detailViewport.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(detailViewport, Art.Square, Color.clear, "DetailHit001").rectTransform);
            tooltipText = UI.Text(detailViewport, "", Mathf.Max(17, Mathf.CeilToInt((Controls.CompactMobile ? 14 : 16) / scale)), t.Paper, TextAnchor.UpperLeft, false, "PremiumDetailText001");
            UI.Place(tooltipText.rectTransform, new Vector2(0f, 1f), Vector2.zero, new Vector2(380f, 200f), new Vector2(0f, 1f));
            premiumTooltipScroll001 = detailViewport.gameObject.AddComponent<ScrollRect>();
            premiumTooltipScroll001.content = tooltipText.rectTransform; premiumTooltipScroll001.viewport = detailViewport; premiumTooltipScroll001.horizontal = false;
            premiumTooltipScroll001.movementType = ScrollRect.MovementType.Clamped; premiumTooltipScroll001.scrollSensitivity = 38f;
            PremiumUi001.ScrollAffordance(premiumTooltipScroll001, t, 4f);
            tooltip.gameObject.SetActive(false);
            // Hidden on compact mobile, and given no navigation so d-pad moves never select it.
            premiumDetails3040 = UI.Button(tooltip, "DETAILS / TOTALS  ·  T / R3", TogglePremiumDetails3040, Mathf.CeilToInt(14f / scale), "GearDetails3040");
            PremiumUi001.Button(premiumDetails3040, t, false);
            premiumDetails3040.gameObject.SetActive(!Controls.CompactMobile);
            premiumDetails3040.navigation = new Navigation { mode = Navigation.Mode.None };
            // A rebuild discards the old tooltip, so all inspection state restarts empty.
            premiumTechnical3040 = false; premiumInspectedUid3040 = ""; premiumTooltipHover3040 = -1;
            premiumTooltipKey001 = ""; premiumTooltipGeometry001 = Vector3.zero; ResizePremiumHeldLayers003();
        }
        private bool PremiumGeometryChanged001() { return PremiumUi001.Enabled && (root.rect.size != premiumSize001 || Screen.safeArea != premiumSafe001); }
        /// <summary>
        /// Only a mouse user with nothing held can be inside a visible tooltip.
        /// </summary>
        private bool PremiumTooltipPointerInside001() { return PremiumUi001.Enabled && heldItem == null && tooltip != null && tooltip.gameObject.activeSelf && !ControllerUi && RectTransformUtility.RectangleContainsScreenPoint(tooltip, Controls.MouseScreen()); }
        /// <summary>
        /// Keeps the tooltip open while the pointer crosses from the item to the tooltip: the hover
        /// target must still resolve to the inspected item, and the pointer must lie in a corridor
        /// from the anchor (widened 8 pixels sideways, 12 vertically) to the tooltip's near edge.
        /// For a tooltip right of the anchor, visibleX is its left edge; vertically the corridor
        /// spans from the lower of anchor-12 and the tooltip bottom to the higher of anchor+12 and
        /// its top.
        /// </summary>
        private bool PremiumTooltipKeepOpen3040()
        {
            if (PremiumTooltipPointerInside001()) return true;
            if (!PremiumUi001.Enabled || Controls.CompactMobile || ControllerUi || heldItem != null || tooltip == null || !tooltip.gameObject.activeSelf) return false;
            if (premiumTooltipHover3040 < 0 || premiumTooltipHover3040 >= targets.Count) return false;
            var target = targets[premiumTooltipHover3040];
            if (ItemAt(target.Item2, target.Item3, target.Item4)?.uid != premiumInspectedUid3040) return false;
            // This holds the reciprocal of the canvas scale factor, so 8*scale is 8 screen pixels
            // in canvas units.
            var scale = 1f / Mathf.Max(.1f, root.GetComponentInParent<Canvas>().scaleFactor);
            var pointer = UI.ScreenToCanvas((RectTransform)root.parent, Controls.MouseScreen());
            var visibleX = premiumTooltipAnchor3040.x < tooltip.anchoredPosition.x
                ? tooltip.anchoredPosition.x : tooltip.anchoredPosition.x + tooltip.sizeDelta.x;
            return Rect.MinMaxRect(Mathf.Min(premiumTooltipAnchor3040.x, visibleX) - 8f * scale,
                Mathf.Min(premiumTooltipAnchor3040.y - 12f * scale, tooltip.anchoredPosition.y - tooltip.sizeDelta.y),
                Mathf.Max(premiumTooltipAnchor3040.x, visibleX) + 8f * scale,
                Mathf.Max(premiumTooltipAnchor3040.y + 12f * scale, tooltip.anchoredPosition.y)).Contains(pointer);
        }
        private void InvalidatePremiumTooltip001() { premiumTooltipKey001 = ""; }
        /// <summary>
        /// Sizes plain-text stats to their content; the legacy layout and the table layout skip it.
        /// Compact: the text gets its preferred height plus 16 pixels and the gear content grows to
        /// contain it, never shorter than the viewport. Otherwise the text is at least as tall as
        /// its parent.
        /// </summary>
        private void UpdatePremiumStatsHeight001()
        {
            if (!PremiumUi001.Enabled || statsText == null || premiumStatsTable020 != null) return;
            var rect = statsText.rectTransform;
            if (premiumCompact003 && compactGearScroll003 != null)
            {
                var scale = Mathf.Max(.1f, root.GetComponentInParent<Canvas>().scaleFactor);
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, statsText.preferredHeight + 16f / scale);
                var content = compactGearScroll003.content;
                content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(compactGearScroll003.viewport.rect.height, -rect.anchoredPosition.y + rect.sizeDelta.y + 8f / scale));
                return;
            }
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, Mathf.Max(((RectTransform)rect.parent).rect.height, statsText.preferredHeight + 16f));
        }
        /// <summary>
        /// T on the keyboard or the right stick button toggles details while a tooltip shows and
        /// nothing is held; compact mobile never toggles.
        /// </summary>
        private void PollPremiumDetails3040()
        {
            if (!PremiumUi001.Enabled || Controls.CompactMobile || heldItem != null || tooltip == null || !tooltip.gameObject.activeSelf) return;
            var keyboard = Keyboard.current;
            var pad = ControllerUi ? Controls.ActivePad : null;
            if ((keyboard != null && keyboard.tKey.wasPressedThisFrame) || (pad != null && pad.rightStickButton.wasPressedThisFrame)) TogglePremiumDetails3040();
        }
        private void TogglePremiumDetails3040()
        {
            // Toggling needs a hovered target that still resolves to the inspected item, so a
            // stale key press after the pointer moved does nothing.
            if (heldItem != null || premiumTooltipHover3040 < 0 || premiumTooltipHover3040 >= targets.Count) return;
            var target = targets[premiumTooltipHover3040];
            var item = ItemAt(target.Item2, target.Item3, target.Item4);
            if (item == null || item.uid != premiumInspectedUid3040) return;
            // Deselects the details button if it holds EventSystem selection before the view
            // flips.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == premiumDetails3040.gameObject) EventSystem.current.SetSelectedGameObject(null);
            premiumTechnical3040 = !premiumTechnical3040;
            // Clearing the key forces new text; preserving the anchor keeps the panel where it
            // was.
            InvalidatePremiumTooltip001(); ShowPremiumTooltip001(premiumTooltipHover3040, item, true);
        }
        /// <summary>
        /// Regenerates text only when item or mode changed, relays size only when text or geometry
        /// changed, then places the panel. It tries a narrow width first and widens when the text
        /// would be taller than the available height; anything still taller scrolls inside.
        /// </summary>
        private void ShowPremiumTooltip001(int hover, Item item, bool preserveAnchor3040 = false)
        {
            if (item == null || heldItem != null) { tooltip.gameObject.SetActive(false); return; }
            tooltip.gameObject.SetActive(true);

            var parent = (RectTransform)root.parent; var canvas = parent.GetComponent<Canvas>();
            var scale = canvas.scaleFactor; scale = Mathf.Max(.1f, scale);
            var source = targets[hover];
            // The gamepad anchors on the selected target's world position, the mouse on the
            // pointer; both are converted to canvas space of the root's parent.
            var anchor = preserveAnchor3040 ? premiumTooltipAnchor3040 : UI.ScreenToCanvas(parent, ControllerUi
                ? (Vector2)source.Item1.position : Controls.MouseScreen());
            premiumTooltipAnchor3040 = anchor; premiumTooltipHover3040 = hover;
            // Inspecting a different item always starts in summary mode.
            if (premiumInspectedUid3040 != item.uid) { premiumInspectedUid3040 = item.uid; premiumTechnical3040 = false; }
            // The compact layout keeps the tooltip between the bottom buttons (74 pixels) and the
            // tab row (50 pixels).
            var margin = premiumCompact003 ? 12f / scale : 24f;
            var bottom = premiumCompact003 ? premiumBounds003.yMin + 74f / scale : premiumBounds003.yMin;
            var top = premiumCompact003 ? premiumBounds003.yMax - 50f / scale : premiumBounds003.yMax;
            var border = Mathf.Max(16f, 8f / scale);
            var gap = 6f / scale;
            var buttonH = Controls.CompactMobile ? 0f : 42f / scale; var available = Mathf.Max(1f, top - bottom);
            // Wide layout with bounds 1200 wide: narrow width min(468, 444) = 444, wide width
            // min(680, 624) = 624.
            var width = premiumCompact003 ? Mathf.Min(300f / scale, premiumBounds003.width * .48f)
                : Mathf.Min(468f, premiumBounds003.width * .37f);
            var wideWidth = premiumCompact003 ? Mathf.Min(400f / scale, premiumBounds003.width * .76f)
                : Mathf.Min(680f, premiumBounds003.width * .52f);
            // Width must leave a positive text width after two borders and the gap; the wide width
            // is never below the narrow one and neither exceeds the bounds.
            width = Mathf.Min(premiumBounds003.width, Mathf.Max(border * 2f + gap + 1f, width));
            wideWidth = Mathf.Min(premiumBounds003.width, Mathf.Max(width, wideWidth));
            if (!ControllerUi)
            {
                // For the mouse, width is limited to the larger space on either side of the
                // pointer less the margin, so the left flip further down still fits. A pointer 100
                // units from xMax with margin 24 has 76 on the right but more on the left, so the
                // left space sets the cap.
                var coordinateMargin = Mathf.Max(premiumBounds003.xMax - anchor.x - margin,
                    anchor.x - premiumBounds003.xMin - margin);
                width = Mathf.Min(width, coordinateMargin); wideWidth = Mathf.Min(wideWidth, coordinateMargin);
            }
            var key = item.uid + (premiumTechnical3040 ? "|technical" : "|summary");
            var changed = premiumTooltipKey001 != key;
            var geometry = new Vector3(width, wideWidth, available);
            // Size tags from the details builder are scaled to the canvas: at scale 0.5, <size=24>
            // becomes <size=40> and <size=15> becomes <size=28>, or 26 on compact mobile.
            if (changed) { premiumTooltipKey001 = key; tooltipText.text = PremiumItemDetails001.Build(hero, item, "", true, Controls.CompactMobile || premiumTechnical3040).Replace("<size=24>", "<size=" + Mathf.Max(24, Mathf.CeilToInt(20f / scale)) + ">").Replace("<size=15>", "<size=" + Mathf.Max(15, Mathf.CeilToInt((Controls.CompactMobile ? 13 : 14) / scale)) + ">"); }
            if (changed || premiumTooltipGeometry001 != geometry)
            {
                premiumTooltipGeometry001 = geometry;
                // New text starts at the top; a pure resize keeps the reader's scroll offset.
                var scroll = changed ? 0f : tooltipText.rectTransform.anchoredPosition.y;
                var currentWidth = width;
                // Zero height with the final width lets preferredHeight report the wrapped text
                // height.
                tooltipText.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, currentWidth - border * 2f - gap), 0f);
                var contentH = Mathf.Ceil(tooltipText.preferredHeight) + 4f / scale;
                if (contentH + border * 2f + buttonH > available && wideWidth > currentWidth)
                {
                    currentWidth = wideWidth; tooltipText.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, currentWidth - border * 2f - gap), 0f);
                    contentH = Mathf.Ceil(tooltipText.preferredHeight) + 4f / scale;
                }
                // Height is capped at the available space; anything beyond scrolls.
                tooltip.sizeDelta = new Vector2(currentWidth, Mathf.Min(available, contentH + border * 2f + buttonH));
                // Lowering offsetMax.y by the button height leaves a strip at the top for the
                // details button above the text.
                UI.Fill(premiumTooltipScroll001.viewport, border); premiumTooltipScroll001.viewport.offsetMax -= new Vector2(0, buttonH);
                UI.Place((RectTransform)premiumDetails3040.transform, new Vector2(0f, 1f),
                    new Vector2(border, -6f / scale), new Vector2(currentWidth - border * 2f, 32f / scale), new Vector2(0f, 1f));
                UI.SetLabel(premiumDetails3040, premiumTechnical3040
                    ? "BACK TO SUMMARY  ·  T / R3" : "DETAILS / TOTALS  ·  T / R3");
                tooltipText.rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, currentWidth - border * 2f - gap), contentH);
                premiumTooltipScroll001.StopMovement();
                // The kept offset is clamped to the new scroll range.
                tooltipText.rectTransform.anchoredPosition = new Vector2(0f, Mathf.Clamp(scroll, 0f,
                    Mathf.Max(0f, contentH - tooltip.sizeDelta.y + border * 2f + buttonH)));
            }
            // h holds the tooltip width.
            var h = tooltip.sizeDelta.x;
            var contentRect = tooltipText.rectTransform; var contentViewportH = contentRect.sizeDelta.y;
            var placedX = anchor.x + margin;
            // Placed right of the anchor by the margin; if that overflows the bounds it flips to
            // the left of the anchor, then is clamped inside.
            if (placedX + h > premiumBounds003.xMax) placedX = anchor.x - h - margin;
            var clampedX = Mathf.Clamp(placedX, premiumBounds003.xMin, premiumBounds003.xMax - h);
            // With a top pivot the top edge starts 8 units below the anchor, is kept at or below
            // the top limit, and is high enough for the bottom edge to stay above the lower limit.
            var clampedY = Mathf.Clamp(anchor.y - 8f, bottom + tooltip.sizeDelta.y, top);
            tooltip.anchoredPosition = new Vector2(clampedX, clampedY);
            // The right stick scrolls the text only when it is taller than the viewport, at up to
            // 320 units per second past a 0.22 dead zone.
            if (ControllerUi && Controls.ActivePad != null && contentViewportH > premiumTooltipScroll001.viewport.rect.height)
            {
                var y = Controls.ActivePad.rightStick.ReadValue().y;
                if (Mathf.Abs(y) > 0.22f)
                {
                    var content = tooltipText.rectTransform;
                    content.anchoredPosition = new Vector2(0f, Mathf.Clamp(content.anchoredPosition.y - y * 320f * Time.unscaledDeltaTime,
                        0f, Mathf.Max(0f, contentViewportH - premiumTooltipScroll001.viewport.rect.height)));
                }
            }
        }
        internal RectTransform PremiumCharacter001 { get { return root.Find("Character") as RectTransform; } }
        internal RectTransform PremiumStorage001 { get { return root.Find("Storage") as RectTransform; } }
        internal RectTransform PremiumDetail001 { get { return tooltip; } }
        internal Text PremiumDetailText001 { get { return tooltipText; } }
        internal ScrollRect PremiumDetailScroll001 { get { return premiumTooltipScroll001; } }

        /// <summary>
        /// A bot that displays a pad also gets gamepad visuals and hit testing, while Navigate and
        /// the shoulder tabs still need a physical pad.
        /// </summary>
        private bool ControllerUi { get { return Controls.UsingPhysicalPad || (Controls.Bot != null && Controls.Bot.displayPad); } }
        /// <summary>
        /// 42 units is kept by the legacy layout; the themed layout overwrites it before building
        /// grids.
        /// </summary>
        private float Cell = 42f;
        private readonly Dictionary<string, RectTransform> slotRects = new Dictionary<string, RectTransform>();
        private readonly List<GameObject> itemViews = new List<GameObject>();
        /// <summary>
        /// Areas are "equip", "backpack", "stash", "upgrade", "appearance", "stats" and "tab:N".
        /// Index order is registration order, which first-match scans, tab focus and navigation
        /// ties depend on.
        /// </summary>
        private readonly List<(RectTransform, string, Vector2Int, string)> targets = new List<(RectTransform, string, Vector2Int, string)>();
        /// <summary>
        /// The uid drawn with a thick gold outline, set by Focus.
        /// </summary>
        private string focusUid = "";
        /// <summary>
        /// True makes the next Update redraw all item views and stats.
        /// </summary>
        private bool dirty = true;
        private readonly Dictionary<string, ScrollRect> storageScrolls = new Dictionary<string, ScrollRect>();
        /// <summary>
        /// Placed item views by uid, excluding the held copy; used for hover hit testing and the
        /// focus highlight.
        /// </summary>
        private readonly Dictionary<string, RectTransform> itemFocusRects018 = new Dictionary<string, RectTransform>();
        internal string HighlightedItemUid018 { get; private set; } = "";
        private InventoryFocusHighlight018 itemHighlight018;
        internal InventoryFocusHighlight018 Highlight018 { get { return itemHighlight018; } }
        internal RectTransform ItemFocusRect018(string uid)
        {
            RectTransform value;
            return itemFocusRects018.TryGetValue(uid, out value) ? value : null;
        }

        /// <summary>
        /// Legacy layout only: slot centre offsets inside the doll, paired by key with SlotSize.
        /// </summary>
        private static readonly Dictionary<string, Vector2> SlotLayout = new Dictionary<string, Vector2>
        {
            ["head"] = new Vector2(0f, 150f),
            ["amulet"] = new Vector2(90f, 150f),
            ["weapon"] = new Vector2(-110f, 40f),
            ["body"] = new Vector2(0f, 40f),
            ["offhand"] = new Vector2(110f, 40f),
            ["hands"] = new Vector2(-110f, -80f),
            ["belt"] = new Vector2(0f, -80f),
            ["feet"] = new Vector2(110f, -80f),
            ["ring_left"] = new Vector2(-70f, -180f),
            ["ring_right"] = new Vector2(70f, -180f)
        };
        private static readonly Dictionary<string, Vector2> SlotSize = new Dictionary<string, Vector2>
        {
            ["head"] = new Vector2(80f, 80f),
            ["amulet"] = new Vector2(50f, 50f),
            ["weapon"] = new Vector2(84f, 130f),
            ["body"] = new Vector2(84f, 120f),
            ["offhand"] = new Vector2(84f, 120f),
            ["hands"] = new Vector2(80f, 80f),
            ["belt"] = new Vector2(84f, 46f),
            ["feet"] = new Vector2(80f, 80f),
            ["ring_left"] = new Vector2(50f, 50f),
            ["ring_right"] = new Vector2(50f, 50f)
        };

        /// <summary>
        /// Creates a full-stretch child of the canvas, attaches the screen and sets game, hero and
        /// root before Build, which reads all three.
        /// </summary>
        public static InventoryScreen Create(Game g, Transform canvas)
        {
            var goRect = UI.Rect(canvas, "Inventory"); UI.Fill(goRect);
            var screen = goRect.gameObject.AddComponent<InventoryScreen>();
            screen.game = g; screen.hero = g.hero; screen.root = goRect; screen.Build();
            return screen;
        }

        /// <summary>
        /// Fixed-pixel layout with no tabs, scaling or Screen.safeArea handling.
        /// </summary>
        private void BuildLegacy001()
        {
            backpackRows = hero.BackpackCapacityRows;
            stashRows = hero.StashCapacityRows;
            UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .62f), "Dim").rectTransform);
            var emblem = UI.PanelBox(root, null, "Character");
            UI.Place(emblem.rectTransform, new Vector2(.5f, .5f), new Vector2(-370, 10), new Vector2(420, 760));
            UI.Place(UI.Text(emblem.transform, hero.stats.name.ToUpperInvariant() + "  /  " + hero.stats.role, 24, UI.Gold, TextAnchor.MiddleCenter, true, "Text").rectTransform, new Vector2(.5f, 1f), new Vector2(0, -16), new Vector2(400, 34));
            var doll = UI.Place(UI.Rect(emblem.transform, "Doll"), new Vector2(.5f, 1f), new Vector2(0, -58), new Vector2(380, 420));
            var silhouette = UI.Image(doll, Art.Portrait(hero.kind), new Color(1, 1, 1, .16f), "Silhouette", false);
            silhouette.preserveAspect = true; UI.Place(silhouette.rectTransform, new Vector2(.5f, .5f), new Vector2(0, -10), new Vector2(240, 240));
            foreach (var entry in SlotLayout)
            {
                var slot = UI.Image(doll, Art.Square, new Color(.06f, .05f, .05f, .95f), "Slot_" + entry.Key);
                UI.Place(slot.rectTransform, new Vector2(.5f, .5f), entry.Value, SlotSize[entry.Key]);
                UI.Outlined(slot, UI.Gold.A(.40f), 1.5f);
                // Slot keys become labels: "ring_left" reads "RING LEFT".
                UI.Fill(UI.Text(slot.transform, entry.Key.Replace("_", " ").ToUpperInvariant(), 11, UI.Muted.A(.6f), TextAnchor.LowerCenter, false, "Text").rectTransform, 3f);
                slotRects[entry.Key] = slot.rectTransform;
                targets.Add((slot.rectTransform, "equip", Vector2Int.zero, entry.Key));
            }
            statsText = UI.Text(emblem.transform, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Place(statsText.rectTransform, new Vector2(0, 0), new Vector2(26, 20), new Vector2(370, 250));

            var storage = UI.PanelBox(root, null, "Storage");
            UI.Place(storage.rectTransform, new Vector2(.5f, .5f), new Vector2(250, 10), new Vector2(470, 760));
            UI.Place(UI.Text(storage.transform, "BACKPACK / " + (backpackRows * 10) + " CELLS", 20, UI.Gold, TextAnchor.MiddleLeft, true, "Text").rectTransform, new Vector2(0, 1), new Vector2(26, -14), new Vector2(300, 28));
            // Grids use the default 42-unit cell, so each is 420 units wide.
            backpackGrid = BuildGrid(storage.transform, "backpack", backpackRows, -48, 210);
            UI.Place(UI.Text(storage.transform, "PERSONAL STASH / " + (stashRows * 10) + " CELLS", 20, UI.Gold, TextAnchor.MiddleLeft, true, "Text").rectTransform, new Vector2(0, 1), new Vector2(26, -274), new Vector2(420, 28));
            stashGrid = BuildGrid(storage.transform, "stash", stashRows, -312, 376);

            var upgrade = UI.Button(storage.transform, "STORAGE UPGRADES", OpenUpgrades, 18, "StorageUpgrades");
            UI.Place((RectTransform)upgrade.transform, new Vector2(0, 1), new Vector2(26, -710), new Vector2(204, 44));
            targets.Add(((RectTransform)upgrade.transform, "upgrade", Vector2Int.zero, ""));
            var appearance = UI.Button(storage.transform, "APPEARANCE", OpenAppearance001, 18, "InventoryAppearance");
            UI.Place((RectTransform)appearance.transform, new Vector2(0, 1), new Vector2(242, -710), new Vector2(204, 44));
            targets.Add(((RectTransform)appearance.transform, "appearance", Vector2Int.zero, ""));

            var footer = UI.Text(root, "", 15, UI.Muted, TextAnchor.MiddleCenter, false, "Text");
            UI.Place(footer.rectTransform, new Vector2(.5f, 0), new Vector2(0, 18), new Vector2(1300, 22));
            footer.text = ControllerUi
                ? "D-pad move  •  A pick up / place  •  X equip / unequip  •  Y transfer  •  B / Start close"
                : "Left-click pick up / place  •  Right-click equip / unequip  •  Shift-click transfer  •  X drop  •  I / Esc close";
            // The footer also serves as heldHint, so Focus messages and help text share this one
            // line.
            heldHint = footer;
            held = UI.Rect(root, "Held");
            held.pivot = new Vector2(.5f, .5f); held.gameObject.SetActive(false);
            cursor = UI.Image(root, Art.Square, new Color(1, .75f, .3f, .25f), "Cursor", false).rectTransform;
            UI.Outlined(cursor.GetComponent<Image>(), new Color(1, .75f, .3f, .9f), 2f);
            cursor.gameObject.SetActive(false);
            var tooltipPanel = UI.PanelBox(root, new Color(.025f, .022f, .028f, .97f), "Tooltip");
            // The legacy tooltip does not catch pointer events.
            tooltipPanel.raycastTarget = false;
            tooltip = tooltipPanel.rectTransform;
            tooltip.anchorMin = tooltip.anchorMax = new Vector2(.5f, .5f);
            tooltip.pivot = new Vector2(0, 1);
            tooltipText = UI.Text(tooltip, "", 16, UI.Paper, TextAnchor.UpperLeft, false, "Text");
            UI.Fill(tooltipText.rectTransform, 12f);
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a masked scroll view Cell*10 wide at the given top offset, a content rect
        /// rows*Cell tall, and one target per cell in row-major order. With 4 rows and Cell 46 the
        /// content is 460 by 184 and 40 targets are added.
        /// </summary>
        private RectTransform BuildGrid(Transform parent, string area, int rows, float top, float height)
        {
            var view = UI.Place(UI.Rect(parent, area + "View"), new Vector2(.5f, 1), new Vector2(0, top), new Vector2(Cell * 10, height), new Vector2(.5f, 1));
            view.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(view, Art.Square, Color.clear, "ScrollHit").rectTransform);
            var content = UI.Place(UI.Rect(view, area), new Vector2(0, 1), Vector2.zero, new Vector2(Cell * 10, Cell * rows), new Vector2(0f, 1f));
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view; scroll.content = content; scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 42f;
            // Storing by area lets later code find the grid's scroll view from a target's area
            // string.
            storageScrolls[area] = scroll;
            for (var y = 0; y < rows; y++) for (var x = 0; x < 10; x++)
                {
                    var cell = UI.Image(content, Art.Square, new Color(.13f, .115f, .10f, .95f), "Cell");
                    UI.Outlined(cell, UI.Gold.A(.14f), 1f);
                    PremiumUi001.Cell(cell, HeroUiTheme001.For(hero.kind), null, "");
                    cell.rectTransform.anchorMin = cell.rectTransform.anchorMax = new Vector2(0, 1);
                    cell.rectTransform.pivot = new Vector2(0, 1);
                    // Each cell is inset by 1 unit on every side so neighbouring outlines do not
                    // overlap.
                    cell.rectTransform.anchoredPosition = new Vector2(x * Cell + 1, -y * Cell - 1);
                    cell.rectTransform.sizeDelta = new Vector2(Cell - 2, Cell - 2);
                    targets.Add((cell.rectTransform, area, new Vector2Int(x, y), ""));
                }
            return content;
        }
        private void OpenUpgrades() { StorageUpgradeScreen.Create(game, root, null); }

        private void OpenAppearance001() { EquipmentAppearanceScreen001.Create(game, root, null); }

        // Storage capacity changes the number of grids. Preserve the player's
        // semantic target and scroll positions across the rebuild.
        private void RebuildStorageFrame()
        {
            // Every item view is about to be destroyed, so highlight state and focus rects are
            // dropped first.
            HighlightedItemUid018 = "";
            itemHighlight018?.ResetVisual();
            itemFocusRects018.Clear();
            // The selected target is copied by value before the list is cleared; an empty list
            // yields a default tuple whose null area matches nothing.
            var previous = targets.Count > 0
                ? targets[Mathf.Clamp(cursorIndex, 0, targets.Count - 1)] : default;
            var scrollPositions = new Dictionary<string, Vector2>();
            // Normalized positions are stored so each grid keeps its scroll fraction even though
            // content heights change with capacity.
            foreach (var pair in storageScrolls) scrollPositions[pair.Key] = pair.Value.normalizedPosition;
            var gearPosition = compactGearScroll003 != null ? compactGearScroll003.verticalNormalizedPosition : 1f;
            // Reopens the compact layout on the tab that held the selection.
            if (previous.Item2 == "equip") premiumTab003 = 0;
            else if (previous.Item2 == "backpack") premiumTab003 = 1;
            else if (previous.Item2 == "stash") premiumTab003 = 2;
            for (var i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                // Destroy only takes effect at the end of the frame; deactivating first hides the
                // old widgets at once and makes their targets fail activeInHierarchy checks.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            targets.Clear();
            slotRects.Clear(); storageScrolls.Clear(); itemViews.Clear();
            Build();
            foreach (var pair in scrollPositions)
                if (storageScrolls.TryGetValue(pair.Key, out var scroll)) scroll.normalizedPosition = pair.Value;
            if (compactGearScroll003 != null) compactGearScroll003.verticalNormalizedPosition = gearPosition;
            // Indices shift when row counts change, so the old selection is found again by area,
            // cell and slot.
            for (var i = 0; i < targets.Count; i++)
                if (targets[i].Item2 == previous.Item2 && targets[i].Item3 == previous.Item3 && targets[i].Item4 == previous.Item4)
                { cursorIndex = i; break; }
            cursorIndex = Mathf.Clamp(cursorIndex, 0, targets.Count - 1);
            EnsurePremiumCursor003();
            if (ControllerUi) EnsurePremiumSelectionVisible003();
            // New grids are empty until Rebuild places item views in them.
            dirty = true;
        }

        /// <summary>
        /// Draws one item: rarity-coloured frame, icon tinted when the hero cannot use the item,
        /// upgrade marker, tier badge and the focus outline. Views outside the held layer are
        /// registered for hover and highlight.
        /// </summary>
        private GameObject ItemView(Transform parent, Item item, Vector2 size)
        {
            var go = UI.Image(parent, Art.Square, ItemCatalog.Colors[item.rarity].Darken(.72f).A(.92f), "Item", false);
            UI.Outlined(go, ItemCatalog.Colors[item.rarity].A(.85f), 1.5f);
            PremiumUi001.Cell(go, HeroUiTheme001.For(hero.kind), item, item.slot);
            InventoryRarityTint1630.Apply(go, item, go.GetComponent<Outline>());
            go.rectTransform.sizeDelta = size;
            var icon = UI.Image(go.transform, ItemArt.Icon(item), ItemCatalog.Compatible(item, hero.kind) ? Color.white : new Color(.6f, .3f, .3f), "Icon", false);
            icon.preserveAspect = true; UI.Fill(icon.rectTransform, 4f);
            ItemArt.AddGradeCrest(go.transform, item, 16f);
            // Show a marker when this item would be an upgrade for the hero.
            var marker = GearCompare.Marker(hero, item);
            if (marker.Length > 0)
            {
                var arrow = UI.Text(go.transform, marker, 17, marker == "+" ? V.Hex("7fe08a", 1f) : V.Hex("f0d49b", 1f),
                    TextAnchor.UpperRight, true, "Marker");
                UI.Fill(arrow.rectTransform, 2f);
                UI.Outlined(arrow, new Color(0f, 0f, 0f, .9f), 1.5f);
            }
            if (item.tier > 0)
            {
                // Tier is clamped to 0..3, so tier 2 shows "II" and any tier above 3 shows "III".
                var roman = new[] { "", "I", "II", "III" }[Mathf.Clamp(item.tier, 0, 3)];
                var badge = UI.Text(go.transform, roman, 13, V.Hex("ffcf6a", 1f), TextAnchor.LowerLeft, true, "Tier");
                UI.Fill(badge.rectTransform, 3f); UI.Outlined(badge, new Color(0f, 0f, 0f, .9f), 1.5f);
            }
            if (item.uid == focusUid) UI.Outlined(go, V.Hex("ffcf6a"), 3f);
            // The held copy follows the pointer, so hover and highlight must resolve to the placed
            // view.
            if (parent != held) itemFocusRects018[item.uid] = go.rectTransform;
            itemViews.Add(go.gameObject); return go.gameObject;
        }

        /// <summary>
        /// Only backpack items can be focused. The cursor moves to the target at the item's
        /// top-left cell, and the message stays because Update only replaces hint text that starts
        /// with "Left-click" or "D-pad".
        /// </summary>
        public void Focus(string uid, string slot)
        {
            var item = hero.ItemById(uid);
            if (item == null || hero.Source(uid) != "backpack") return;
            focusUid = uid;
            // SetPremiumTab003 moves the cursor to the bag's first cell; the loop below then
            // overrides it.
            if (premiumCompact003) SetPremiumTab003(1);
            for (int i = 0; i < targets.Count; i++) if (targets[i].Item2 == "backpack" && targets[i].Item3 == item.at) cursorIndex = i;
            heldHint.text = "<color=#ffcf6a>Suggested upgrade for " + slot.Replace("_", " ") + ". Compare stats and perks before equipping.</color>";
            dirty = true;
        }

        /// <summary>
        /// Destroys every item view and redraws backpack, stash, equipped and held items from hero
        /// state, then rewrites the stats text. Invalidating the tooltip key makes the next hover
        /// rebuild its text.
        /// </summary>
        private void Rebuild()
        {
            ClearItemHighlight018();
            itemFocusRects018.Clear();
            dirty = false; InvalidatePremiumTooltip001();
            foreach (var view in itemViews) if (view != null) Destroy(view);
            itemViews.Clear();
            foreach (var it in hero.backpack) PlaceInGrid(backpackGrid, it);
            foreach (var it in hero.stash) PlaceInGrid(stashGrid, it);
            foreach (var pair in hero.equipped)
                if (slotRects.TryGetValue(pair.Key, out var slotRect))
                {
                    // Equipped views are 6 units smaller than their slot and centred in it.
                    var view = ItemView(slotRect, pair.Value, slotRect.sizeDelta - new Vector2(6f, 6f));
                    ((RectTransform)view.transform).anchoredPosition = Vector2.zero;
                }
            if (heldItem != null)
            {
                // The held copy is full cell multiples, without the 4-unit inset of grid views,
                // and drawn at 75% alpha.
                var view = ItemView(held, heldItem, new Vector2(heldItem.w, heldItem.h) * Cell);
                ((RectTransform)view.transform).anchoredPosition = Vector2.zero;
                view.GetComponent<Image>().color = view.GetComponent<Image>().color.A(.75f);
            }
            held.gameObject.SetActive(heldItem != null);
            // Held item, cursor and tooltip end up above the freshly created item views, the
            // tooltip topmost.
            held.SetAsLastSibling(); cursor.SetAsLastSibling(); tooltip.SetAsLastSibling();
            // Tally the perks of the currently worn pieces.
            var attrs = hero.attributes;
            var perks = new Dictionary<string, Perk>();
            // One entry per perk id, keeping the highest value: pieces with the same perk at
            // values 1 and 2 list it once, at 2.
            foreach (var worn in hero.equipped.Values)
            {
                var wornPerk = ItemCatalog.PerkOf(worn, hero.kind);
                if (wornPerk != null && (!perks.TryGetValue(wornPerk.id, out var kept) || wornPerk.value > kept.value))
                    perks[wornPerk.id] = wornPerk;
            }
            var extra = "";
            // Value 2 perks are purple, all others orange.
            foreach (var perk in perks.Values) extra += "\n<color=" + (perk.value == 2 ? "#cc73ff" : "#ff9234") + ">" + perk.name + "</color>";
            // Cooldown factor 0.85 reads "-15%" and crit 0.125 reads "13%"; power and armor use
            // fixed number formats.
            statsText.text = "<color=#e0b46b>LEVEL " + hero.level + "</color>   " + hero.xp + " / " + GameData.XpNeeded(hero.level) + " XP\n"
                + "Life  " + Mathf.CeilToInt(hero.maxHp) + "     Armor  " + hero.armor.ToString("0.0") + "\n"
                + (hero.stats.usesAttack ? "Attack power  " : "Spell power  ") + hero.Power().ToString("0") + "     Critical  " + Mathf.RoundToInt(hero.crit * 100f) + "%\n"
                + "Cooldowns  -" + Mathf.RoundToInt((1f - hero.cooldownFactor) * 100f) + "%\n"
                + "STR " + attrs["strength"] + "   DEX " + attrs["dexterity"] + "   INT " + attrs["intelligence"] + "   VIT " + attrs["vitality"] + "\n"
                + "Gold  " + hero.gold + "     Potions  " + hero.potions + "/" + hero.maxPotions
                + (extra.Length > 0 ? "\n<color=#a59c8b>Perks:</color>" + extra : "");
            premiumStatsTable020?.Refresh(hero, perks.Values);
            UpdatePremiumStatsHeight001();
        }

        /// <summary>
        /// Places a view at its top-left cell with a 2-unit inset: at (3,1), size 2x3 and Cell 46
        /// it lands at (140, -48) and is 88 by 134.
        /// </summary>
        private void PlaceInGrid(RectTransform grid, Item item)
        {
            var view = ItemView(grid, item, new Vector2(item.w * Cell - 4, item.h * Cell - 4));
            var rt = (RectTransform)view.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(item.at.x * Cell + 2, -item.at.y * Cell - 2);
        }

        /// <summary>
        /// Button and tab areas never hold items, equip looks up the slot key, and grid areas
        /// return the first item whose w by h footprint covers the cell, so an item at (3,1) sized
        /// 2x2 answers for x 3..4 and y 1..2.
        /// </summary>
        private Item ItemAt(string area, Vector2Int cell, string slot)
        {
            if (area == "upgrade" || area == "appearance" || area == "stats" || area.StartsWith("tab:")) return null;
            if (area == "equip")
            {
                return hero.equipped.TryGetValue(slot, out var equipped) ? equipped : null;
            }
            foreach (var it in (area == "backpack" ? hero.backpack : hero.stash))
                if (cell.x >= it.at.x && cell.x < it.at.x + it.w && cell.y >= it.at.y && cell.y < it.at.y + it.h) return it;
            return null;
        }

        /// <summary>
        /// The gamepad returns the cursor if active. The mouse returns nothing over the tooltip,
        /// then checks item views first because a multi-cell view covers several cells, and finally
        /// falls back to target rects.
        /// </summary>
        private int Hovered()
        {
            if (ControllerUi)
            {
                EnsurePremiumCursor003();
                if (!PremiumTargetActive003(cursorIndex)) return -1;
                return cursorIndex;
            }
            var mouse = Controls.MouseScreen();
            if (PremiumTooltipPointerInside001()) return -1;
            foreach (var pair in itemFocusRects018)
            {
                var itemRect = pair.Value;
                if (itemRect == null || !itemRect.gameObject.activeInHierarchy) continue;
                var grid = itemRect.parent == backpackGrid ? backpackGrid
                    : itemRect.parent == stashGrid ? stashGrid : null;
                if (grid == null || !RectTransformUtility.RectangleContainsScreenPoint(itemRect, mouse)) continue;
                var area = grid == backpackGrid ? "backpack" : "stash";
                if (!storageScrolls.TryGetValue(area, out var scroll)
                    || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, mouse)
                    || !RectTransformUtility.ScreenPointToLocalPointInRectangle(grid, mouse, null, out var local)) continue;
                // Content-local y runs negative downward: local (100, -60) with Cell 46 is cell
                // (2, 1).
                var cell = new Vector2Int(Mathf.FloorToInt(local.x / Cell), Mathf.FloorToInt(-local.y / Cell));
                for (int i = 0; i < targets.Count; i++)
                    if (targets[i].Item2 == area && targets[i].Item3 == cell) return i;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                if (!PremiumTargetPointerInside003(i, mouse)) continue;
                // Storage cells scrolled outside their viewport stay active, so they are excluded
                // here by the viewport test.
                if (storageScrolls.TryGetValue(targets[i].Item2, out var scroll)
                    && !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, mouse)) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(targets[i].Item1, mouse)) return i;
            }
            return -1;
        }

        private void Update()
        {
            // While blocked, scroll inertia is stopped so views do not drift behind the block.
            if (Controls.MobileLandscapeBlocked)
            {
                ClearItemHighlight018();
                foreach (var scroll in storageScrolls.Values) scroll?.StopMovement();
                return;
            }
            // Another screen owns input; only the highlight is cleared.
            if (game.mode != GameMode.Inventory || EquipmentAppearanceScreen001.ConsumesInventoryInput
                || StorageUpgradeScreen.Active != null)
            {
                ClearItemHighlight018();
                return;
            }
            // Runs first because a rebuild replaces targets and every index this frame uses.
            if (PremiumGeometryChanged001() || backpackRows != hero.BackpackCapacityRows || stashRows != hero.StashCapacityRows) RebuildStorageFrame();
            // Keeps help text in step with the current device without overwriting a Focus message.
            if (heldHint.text.StartsWith("Left-click") || heldHint.text.StartsWith("D-pad")) heldHint.text = PremiumHelp003();
            HandlePremiumTabInput003();
            // Redraw happens before hover so hit tests see current views.
            if (dirty) Rebuild();
            Navigate(); PollPremiumDetails3040();
            int hover = Hovered();
            UpdateItemHighlight018(hover);
            var mouse = Mouse.current;
            var pad = Controls.UsingPhysicalPad ? Controls.ActivePad : null;
            // Pad A, X and Y map to click, equip and transfer; mouse left, right and shift-left do
            // the same, and the X key discards only for mouse users.
            bool click = ControllerUi ? (pad != null && pad.buttonSouth.wasPressedThisFrame) : (mouse != null && mouse.leftButton.wasPressedThisFrame);
            bool right = ControllerUi ? (pad != null && pad.buttonWest.wasPressedThisFrame) : (mouse != null && mouse.rightButton.wasPressedThisFrame);
            bool quickTransfer = ControllerUi ? (pad != null && pad.buttonNorth.wasPressedThisFrame) : (click && Controls.ShiftHeld());
            bool discard = !ControllerUi && Keyboard.current != null && Keyboard.current.xKey.wasPressedThisFrame;
            if (hover >= 0)
            {
                var t = targets[hover]; var it = ItemAt(t.Item2, t.Item3, t.Item4);
                // Transfer is checked first, so a shift-click on an item transfers instead of
                // picking it up; on an empty cell it falls through to Click. On an equip slot,
                // transfer unequips.
                if (quickTransfer && it != null && t.Item2 != "equip") { hero.QuickTransfer(it.uid); dirty = true; }
                else if (quickTransfer && it != null) { hero.Unequip(it.uid); dirty = true; }
                else if (right && it != null)
                {
                    if (t.Item2 == "equip") hero.Unequip(it.uid); else hero.Equip(it.uid, "");
                    dirty = true;
                }
                else if (discard && it != null) { hero.Discard(it.uid); dirty = true; }
                else if (click) Click(t, it);
                // Empty targets keep an existing tooltip only while the keep-open corridor holds.
                if (it != null || !PremiumTooltipKeepOpen3040()) ShowTooltip(hover, it);
            }
            else
            {
                if (!PremiumTooltipKeepOpen3040())
                    tooltip.gameObject.SetActive(false);
                // Clicking empty space with the mouse drops the hold; hero state never changed, so
                // the item stays where it was.
                if (click && heldItem != null && !ControllerUi && !PremiumTooltipPointerInside001()) { heldItem = null; dirty = true; }
            }
            if (heldItem != null)
            {
                // The centre-pivot held view is shifted by half its size less 18, putting the
                // pointer 18 units inside its top-left corner; on a gamepad it trails the selected
                // target by 20 pixels.
                var anchorPoint = ControllerUi && hover >= 0
                    ? (Vector2)targets[hover].Item1.position + new Vector2(20, -20) : Controls.MouseScreen();
                held.anchoredPosition = UI.ScreenToCanvas((RectTransform)root.parent, anchorPoint) + new Vector2(heldItem.w * Cell * .5f - 18f, -heldItem.h * Cell * .5f + 18f);
            }
            // The cursor frame appears only for gamepad users and is 6 units larger than the
            // target.
            cursor.gameObject.SetActive(ControllerUi && hover >= 0);
            if (ControllerUi && hover >= 0)
            {
                var rect = targets[hover].Item1;
                cursor.position = rect.TransformPoint(rect.rect.center);
                cursor.sizeDelta = rect.rect.size + new Vector2(6, 6);
            }
        }

        private void ClearItemHighlight018()
        {
            HighlightedItemUid018 = "";
            itemHighlight018?.Clear();
        }

        /// <summary>
        /// With no hover the highlight stays while the pointer is inside the tooltip; the highlight
        /// component is added on first use.
        /// </summary>
        private void UpdateItemHighlight018(int hover)
        {
            if (hover < 0 || hover >= targets.Count)
            {
                if (!PremiumTooltipPointerInside001()) ClearItemHighlight018();
                return;
            }
            var target = targets[hover];
            var hovered = ItemAt(target.Item2, target.Item3, target.Item4);
            RectTransform rect;
            if (hovered == null || !itemFocusRects018.TryGetValue(hovered.uid, out rect)
                || rect == null) { ClearItemHighlight018(); return; }
            if (itemHighlight018 == null) itemHighlight018 = gameObject.AddComponent<InventoryFocusHighlight018>();
            HighlightedItemUid018 = hovered.uid;
            itemHighlight018.Show(rect);
        }

        /// <summary>
        /// Buttons and tabs act first. With nothing held, clicking an item picks it up. Holding, an
        /// equip slot tries hero.Equip; any other target tries hero.MoveItem, and if that fails
        /// over a different item the hold switches to that item, the first staying in place.
        /// </summary>
        private void Click((RectTransform, string, Vector2Int, string) t, Item item)
        {
            if (t.Item2.StartsWith("tab:")) { SetPremiumTab003(int.Parse(t.Item2.Substring(4))); return; }
            if (t.Item2 == "stats") { ShowPremiumStats003(); return; }
            if (t.Item2 == "upgrade") { OpenUpgrades(); return; }
            if (t.Item2 == "appearance") { OpenAppearance001(); return; }
            if (heldItem == null)
            {
                if (item != null) { heldItem = item; game.sound.Play("click"); dirty = true; }
                return;
            }
            if (t.Item2 == "equip")
            {
                if (hero.Equip(heldItem.uid, t.Item4)) heldItem = null; else game.sound.Play("denied");
                dirty = true; return;
            }
            if (hero.MoveItem(heldItem.uid, t.Item2, t.Item3)) { heldItem = null; game.sound.Play("click"); }
            else if (item != null && item != heldItem) heldItem = item;
            else game.sound.Play("denied");
            dirty = true;
        }

        /// <summary>
        /// Picks the nearest target in the pushed direction: candidates must be at least 4 units
        /// ahead, and score is forward distance plus 2.5 times sideways distance. Pushing right, a
        /// target 100 right and 30 up scores 175 and beats one 60 right and 60 down at 210.
        /// </summary>
        private void Navigate()
        {
            if (!Controls.UsingPhysicalPad) return;
            navCooldown -= Time.unscaledDeltaTime;
            var pad = Controls.ActivePad;
            var dpad = pad.dpad.ReadValue();
            // A stick pushed past half deflection overrides the d-pad.
            var stick = pad.leftStick.ReadValue(); if (stick.magnitude > .5f) dpad = stick;
            // Releasing resets the cooldown so the next press moves immediately.
            if (dpad.magnitude < .5f) { navCooldown = 0; return; }
            if (navCooldown > 0) return;
            navCooldown = .14f;
            cursorIndex = Mathf.Clamp(cursorIndex, 0, targets.Count - 1);
            EnsurePremiumCursor003();
            if (!PremiumTargetActive003(cursorIndex)) return;
            var from = (Vector2)targets[cursorIndex].Item1.TransformPoint(targets[cursorIndex].Item1.rect.center);
            dpad = dpad.normalized;
            int best = cursorIndex; float bestScore = float.MaxValue;
            for (int i = 0; i < targets.Count; i++)
            {
                if (i == cursorIndex || !PremiumTargetActive003(i)) continue;
                var pos = (Vector2)targets[i].Item1.TransformPoint(targets[i].Item1.rect.center);
                var delta = pos - from;
                float forward = Vector2.Dot(delta, dpad);
                if (forward < 4) continue;
                float lateral = Mathf.Abs(Vector2.Dot(delta, new Vector2(-dpad.y, dpad.x)));
                float score = forward + lateral * 2.5f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            cursorIndex = best; EnsurePremiumSelectionVisible003();
        }

        /// <summary>
        /// Themed layouts use ShowPremiumTooltip001; the legacy path builds rich text directly and
        /// uses a fixed 360-unit width.
        /// </summary>
        private void ShowTooltip(int hover, Item item)
        {
            if (PremiumUi001.Enabled) { ShowPremiumTooltip001(hover, item); return; }
            var shown = item ?? heldItem;
            if (item == null) { tooltip.gameObject.SetActive(false); return; }
            tooltip.gameObject.SetActive(true);
            var hex = UnityEngine.ColorUtility.ToHtmlStringRGB(ItemCatalog.Colors[shown.rarity]);
            string body = "<size=21><color=#" + hex + ">" + shown.name + "</color></size>\n"
                + "<color=#a59c8b>" + ItemCatalog.RarityNames[shown.rarity] + " " + shown.slot.ToUpperInvariant() + "  •  Item level " + shown.itemLevel + "</color>\n";
            if (shown.tier > 0 || GearTiers.Eligible(shown))
                body += "<color=#ffcf6a>" + GearTiers.TierName(shown.tier)
                     + (shown.tier > 0 ? "  (+" + Mathf.RoundToInt(GearTiers.Bonus(shown.tier) * 100) + "% base stats)"
                        : "  (forge upgradable)") + "</color>\n";
            else if (shown.legacyCalibration > 0)
                body += "<color=#a59c8b>Legacy calibration +" + shown.legacyCalibration * 2 + "% (included)</color>\n";
            if (shown.power > 0) body += "+" + (shown.EffPower * 100f).ToString("0.#") + "% power\n";
            if (shown.health > 0) body += "+" + shown.EffHealth + " life\n";
            if (shown.armor > 0) body += "+" + shown.EffArmor.ToString("0.##") + " armor\n";
            if (shown.haste > 0) body += "-" + (shown.EffHaste * 100f).ToString("0.#") + "% cooldowns, faster attacks\n";
            foreach (var a in ItemCatalog.Attributes(shown)) body += "+" + a.Value + " " + a.Key + "\n";
            var perk = ItemCatalog.PerkOf(shown, hero.kind);
            if (perk != null) body += "<color=#ff9234>" + perk.name + "</color>\n" + string.Join("\n", perk.lines) + "\n";
            if (!string.IsNullOrEmpty(shown.setId))
            {
                var counts = EndgameLoot.Counts(hero.equipped.Values, hero.kind);
                int owned = counts.TryGetValue(shown.setId, out var setCount) ? setCount : 0;
                var set = EndgameLoot.Lines(shown);
                body += "<color=#cc73ff>" + set[0] + "  (" + owned + "/5)</color>\n";
                for (int i = 1; i < set.Count; i++)
                {
                    // A set line counts as active when its first character is a digit no larger
                    // than the number of set pieces worn: "3 ..." lights up at three pieces.
                    bool active = set[i].Length > 0 && char.IsDigit(set[i][0]) && owned >= set[i][0] - '0';
                    body += (active ? "<color=#e8d2ff>" : "<color=#7d7489>") + set[i] + "</color>\n";
                }
            }
            var requirement = ItemCatalog.Requirement(shown);
            body += (ItemCatalog.Compatible(shown, hero.kind) ? "<color=#a59c8b>" : "<color=#ff6a5a>") + requirement + "</color>";
            var source = targets[hover];
            if (source.Item2 != "equip" && ItemCatalog.Compatible(shown, hero.kind))
            {
                body += "\n\n<size=13>" + GearCompare.RichSummary(hero, shown, "") + "</size>";
                // The second comparison targets ring_left when that slot has an entry, otherwise
                // ring_right.
                if (shown.slot == "ring")
                    body += "\n<size=13><color=#a59c8b>OTHER RING SLOT</color>\n"
                        + GearCompare.RichSummary(hero,
                            shown, hero.equipped.ContainsKey("ring_left") ? "ring_left" : "ring_right") + "</size>";
            }
            tooltipText.text = body;
            tooltip.sizeDelta = new Vector2(360, tooltipText.preferredHeight + 26);
            var mouse = UI.ScreenToCanvas((RectTransform)root.parent, ControllerUi
                ? (Vector2)source.Item1.position : Controls.MouseScreen());
            var canvasSize = ((RectTransform)root.parent).rect.size;
            // The tooltip starts 24 units right of the pointer but never past half the canvas
            // width minus 370, leaving 10 units right of the 360-wide panel; y keeps its bottom 10
            // units above the canvas bottom.
            float x = Mathf.Min(mouse.x + 24, canvasSize.x * .5f - 370);
            float y = Mathf.Max(mouse.y - 10, -canvasSize.y * .5f + tooltip.sizeDelta.y + 10);
            tooltip.anchoredPosition = new Vector2(x, y);
        }
    }
}
