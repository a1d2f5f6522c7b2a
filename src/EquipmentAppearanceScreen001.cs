/*
 * A single overlay screen, opened over the inventory, that lets the player choose which owned
 * design each equipment slot displays. Create builds the canvas, turns off input to the
 * inventory's CanvasGroup, subscribes to the hero's appearance event and calls Build. Build throws
 * away the whole safe-area subtree and rebuilds it, keeping scroll position and focus by button
 * name. Update polls a snapshot of layout, input and appearance state and rebuilds when any part
 * differs, while each button action calls the presenter, sets the save notice and rebuilds. Close
 * and OnDestroy both clear Active, record the closing frame and give the inventory back its input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public sealed class EquipmentAppearanceScreen001 : MonoBehaviour
    {
        /// <summary>
        /// The one open screen, or null; Create returns it again for the same game and hero and
        /// closes it for any other.
        /// </summary>
        public static EquipmentAppearanceScreen001 Active { get; private set; }
        /// <summary>
        /// Starts at -10, which Time.frameCount never reaches, so the frame test below stays false
        /// until a screen has closed.
        /// </summary>
        static int closedFrame = -10;
        /// <summary>
        /// True while a screen is open and for the rest of the frame in which one closed, so the
        /// press that closed it can also be kept from the inventory.
        /// </summary>
        internal static bool ConsumesInventoryInput => Active != null || Time.frameCount == closedFrame;
        internal string SelectedSlot001 => slot;
        internal ScrollRect DesignScroll001 => scroll;
        internal RectTransform PanelForReview001 => panelForReview;
        /// <summary>The key last chosen here; "gear_default" after USE EQUIPPED DESIGN.</summary>
        internal string LastSelected001 { get; private set; } = "";
        /// <summary>
        /// Holds the save-failure message after an action whose save failed, otherwise "".
        /// </summary>
        internal string LastError001 => notice;
        /// <summary>The owned design listed for a slot: the selected row, else the first, else "".</summary>
        internal string GearKeyFor001(string slotName)
        {
            var rows = hero.EquipmentAppearanceRows001(slotName);
            // List.Find returns null when no row matches. Rows [A, B(selected)] give B, rows [A,
            // B] with none selected give A, and no rows give "".
            var row = rows.Find(r => r.Selected) ?? (rows.Count > 0 ? rows[0] : null);
            return row != null ? row.Key : "";
        }
        /// <summary>A button of the current build by name, or null when it is not shown.</summary>
        Button Shown001(string name)
        {
            // safe is null until the first Build.
            if (safe == null) return null;
            // Only active buttons are searched, since GetComponentsInChildren skips inactive
            // objects by default, and the first name match wins.
            foreach (var button in safe.GetComponentsInChildren<Button>())
                if (button.name == name) return button;
            return null;
        }
        // A design is previewed by choosing it, so its row button is both Play and Apply.
        internal (Button Play, AppearanceRow001 Row) FindRow001(string key) =>
            (Shown001("AppearanceApply001:" + key), hero.EquipmentAppearanceRows001(slot).Find(r => r.Key == key));
        /// <summary>
        /// Null unless the weapon slot is the one shown.
        /// </summary>
        internal Button WeaponOriginalLookFor001 => slot == "weapon" ? Shown001("AppearanceUseEquipped001") : null;
        /// <summary>
        /// Build lists rows only for the shown slot, so this and the chest lookup find a button
        /// only while that slot is shown. With no weapon rows the key is "", and the search is for
        /// the bare prefix.
        /// </summary>
        internal Button WeaponApplyFor001 => Shown001("AppearanceApply001:" + GearKeyFor001("weapon"));
        internal Button WeaponPlayFor001 => WeaponApplyFor001;
        internal Button WeaponDefaultFor001 => Shown001("DefaultAppearanceToggle001");
        internal Button ChestApplyFor001 => Shown001("AppearanceApply001:" + GearKeyFor001("chest"));
        /// <summary>Shows a slot's designs, as its slot button does.</summary>
        internal void ShowSlot001(string slotName)
        {
            // Same steps as the slot button's action, bypassing ActionReady. keepScroll false
            // sends the list back to the top.
            slot = slotName;
            notice = "";
            Build("AppearanceSlot_" + slotName + "001", false);
        }

        Game game;
        Hero hero;
        EquipmentAppearanceInventory001 presenter;
        /// <summary>
        /// root is the canvas and is kept for the screen's life. safe is the subtree that every
        /// Build destroys and recreates.
        /// </summary>
        RectTransform root, safe, panelForReview;
        ScrollRect scroll;
        CanvasGroup inventoryGroup;
        /// <summary>
        /// Inventory CanvasGroup values saved at open and restored at close. addedGroup marks a
        /// group this screen created and must remove.
        /// </summary>
        bool oldInteractable, oldRaycast, addedGroup;
        /// <summary>
        /// previousSelection is restored on close. lastFocused lets Update notice when pad focus
        /// moves.
        /// </summary>
        GameObject previousSelection, lastFocused;
        Action afterClose;
        /// <summary>
        /// These fields and those below are the snapshot Build records and Update compares, to
        /// decide when to rebuild.
        /// </summary>
        Vector2 lastSize;
        Rect lastSafe;
        bool padMode;
        string slot = "weapon", notice = "";
        bool appearanceDirty;
        /// <summary>
        /// The opening frame, during which ActionReady stays false.
        /// </summary>
        int openedFrame;
        object lastPreferences;
        AppearanceCatalog001 lastCatalog;
        string lastForm;
        /// <summary>
        /// The screen is usable only while the same hero is still the game's hero and the game is
        /// still in inventory mode.
        /// </summary>
        bool Live => game != null && hero != null && game.hero == hero && game.mode == GameMode.Inventory;

        public static EquipmentAppearanceScreen001 Create(Game game, RectTransform inventoryRoot, Action onClose = null)
        {
            // Opening is refused, returning null, outside inventory mode, while mobile landscape
            // is blocked, or while the storage upgrade screen is open.
            if (game == null || game.hero == null || game.mode != GameMode.Inventory ||
                Controls.MobileLandscapeBlocked || StorageUpgradeScreen.Active != null) return null;
            if (Active != null)
            {
                if (Active.Live && Active.game == game && Active.hero == game.hero) return Active;
                // A screen for another game or hero, or one no longer Live, is closed without
                // running the inventory restore steps.
                Active.Close(false);
            }
            var canvas = UI.Canvas("EquipmentAppearance", 40);
            var scaler = canvas.GetComponent<CanvasScaler>();
            // Constant pixel size at scale 1 keeps layout units equal to screen pixels, which the
            // safe-area anchor math in Build relies on.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            var screen = canvas.gameObject.AddComponent<EquipmentAppearanceScreen001>();
            screen.game = game;
            screen.hero = game.hero;
            screen.root = canvas.transform as RectTransform;
            screen.presenter = new EquipmentAppearanceInventory001(game.hero);
            // Captured before Build moves selection onto this screen's buttons.
            screen.previousSelection = EventSystem.current?.currentSelectedGameObject;
            screen.afterClose = onClose;
            screen.openedFrame = Time.frameCount;
            if (inventoryRoot != null)
            {
                screen.inventoryGroup = inventoryRoot.GetComponent<CanvasGroup>();
                if (screen.inventoryGroup == null)
                {
                    screen.inventoryGroup = inventoryRoot.gameObject.AddComponent<CanvasGroup>();
                    screen.addedGroup = true;
                }
                screen.oldInteractable = screen.inventoryGroup.interactable;
                screen.oldRaycast = screen.inventoryGroup.blocksRaycasts;
                // Turns off input to the inventory underneath, after saving the values Close puts
                // back.
                screen.inventoryGroup.interactable = false;
                screen.inventoryGroup.blocksRaycasts = false;
            }
            Active = screen;
            // Subscribed before the first Build, which then clears the dirty flag.
            screen.hero.EquipmentAppearanceChanged001 += screen.AppearanceChanged;
            screen.Build();
            return screen;
        }

        static RectTransform At(RectTransform rect, float x, float y, float width, float height)
        {
            // Top-left anchor and pivot, with y measured downward: y = 10 puts the top edge 10 px
            // below the parent's top.
            return UI.Place(rect, new Vector2(0, 1), new Vector2(x, -y), new Vector2(width, height), new Vector2(0, 1));
        }

        Text Label(Transform parent, string text, float x, float y, float width, int font, string name, Color color)
        {
            var label = UI.Text(parent, text, font, color, TextAnchor.UpperLeft, false, name);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Two passes: a 1000 px tall box fixes the wrap width, the canvas update computes the
            // wrapped height, then the box shrinks to it. For font 18 and a preferredHeight of 40,
            // the height becomes max(24, 44) = 44.
            At(label.rectTransform, x, y, width, 1000);
            Canvas.ForceUpdateCanvases();
            At(label.rectTransform, x, y, width, Mathf.Max(font + 6, label.preferredHeight + 4));
            return label;
        }

        bool ActionReady => Live && !Controls.MobileLandscapeBlocked && Time.frameCount > openedFrame;
        Button Button(Transform parent, string text, string name, float x, float y, float width, Action action, bool enabled = true)
        {
            // Readiness is checked when clicked, not when built, so a screen that stops being Live
            // or becomes blocked ignores clicks.
            var button = UI.Button(parent, text, () => { if (ActionReady) action(); }, 18, name);
            button.interactable = enabled;
            var label = button.GetComponentInChildren<Text>();
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            At(button.transform as RectTransform, x, y, width, 44);
            Canvas.ForceUpdateCanvases();
            // At least 44 px tall, growing with the wrapped label plus 16 px of padding.
            At(button.transform as RectTransform, x, y, width, Mathf.Max(44, label.preferredHeight + 16));
            return button;
        }

        /// <summary>
        /// Only raises a flag, so several changes in one frame cause one rebuild in the next
        /// Update.
        /// </summary>
        void AppearanceChanged() => appearanceDirty = true;

        void Build(string focusName = null, bool keepScroll = true)
        {
            if (!Live) { Close(false); return; }
            // Normalized 1 is the top of a vertical ScrollRect, so a fresh list or keepScroll
            // false starts at the top.
            float oldScroll = keepScroll && scroll != null ? scroll.verticalNormalizedPosition : 1f;
            if (focusName == null)
            {
                // With no name given, focus follows the same-named control in the rebuilt screen.
                var focused = EventSystem.current?.currentSelectedGameObject;
                if (focused != null && focused.transform.IsChildOf(root)) focusName = focused.name;
            }
            // Destroy waits until the end of the frame, so deactivating first hides the old
            // buttons now and drops them from GetComponentsInChildren searches.
            if (safe != null) { safe.gameObject.SetActive(false); Destroy(safe.gameObject); }
            lastSize = root.rect.size;
            lastSafe = Screen.safeArea;
            padMode = Controls.UsingPhysicalPad;
            appearanceDirty = false;
            lastPreferences = Prefs.gearAppearance;
            lastCatalog = EquipmentAppearanceCatalog001.Current;
            lastForm = hero.EquipmentAppearanceForm001;
            // Dim sits under root, not safe, so it is created once and kept across rebuilds.
            if (root.Find("Dim") == null)
                UI.Fill(UI.Image(root, Art.Square, new Color(0, 0, 0, .88f), "Dim").rectTransform);

            safe = UI.Rect(root, "AppearanceSafeArea");
            UI.Fill(safe);
            // Safe-area pixels become anchor fractions, and Max(1, …) avoids dividing by zero. A
            // safe xMin of 100 on a 2000 px wide screen gives anchorMin.x 0.05.
            safe.anchorMin = new Vector2(lastSafe.xMin / Mathf.Max(1, Screen.width), lastSafe.yMin / Mathf.Max(1, Screen.height));
            safe.anchorMax = new Vector2(lastSafe.xMax / Mathf.Max(1, Screen.width), lastSafe.yMax / Mathf.Max(1, Screen.height));
            safe.offsetMin = safe.offsetMax = Vector2.zero;
            Canvas.ForceUpdateCanvases();

            // The panel is at most 820 by 760 px and leaves 8 px on each side of the safe area.
            float width = Mathf.Min(820, safe.rect.width - 16), height = Mathf.Min(760, safe.rect.height - 16);
            var panel = (RectTransform)UI.PanelBox(safe, UI.Panel, "AppearancePanel").rectTransform;
            panelForReview = panel;
            UI.Place(panel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(width, height));
            bool compact = Controls.CompactMobile && height < 480;
            var title = Label(panel, compact ? "APPEARANCE / " + hero.stats.name : "APPEARANCE / TRANSMOG",
                12, 10, width - 24, compact ? 22 : 24, "AppearanceTitle", UI.Gold);
            float y = 10 + title.rectTransform.rect.height;
            float header = y + 8;
            // The form line is dropped only when compact and the label is "CHARACTER".
            if (!compact || presenter.FormLabel != "CHARACTER")
            {
                var form = Label(panel, compact ? presenter.FormLabel : hero.stats.name + " / " + presenter.FormLabel,
                    12, y, width - 24, 18, "AppearanceForm", UI.Paper);
                header = y + form.rectTransform.rect.height + 8;
            }
            // 62 px is kept below the viewport for the Back button, placed at height - 52 and at
            // least 44 tall. The viewport never goes below 44 px.
            float viewportHeight = Mathf.Max(44, height - header - 62);
            var viewport = At(UI.Rect(panel, "AppearanceViewport"), 12, header, width - 36, viewportHeight);
            viewport.gameObject.AddComponent<RectMask2D>();
            UI.Fill(UI.Image(viewport, Art.Square, Color.clear, "AppearanceScrollHit", true).rectTransform);
            var content = UI.Rect(viewport, "AppearanceContent");
            // Content spans the viewport width, hangs from its top, and gets its height later from
            // contentY.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0, 1);
            content.sizeDelta = Vector2.zero;
            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 42;

            var track = UI.Image(panel, Art.Square, V.A(UI.Gold, .15f), "AppearanceScrollTrack", true);
            At(track.rectTransform, width - 20, header, 8, viewportHeight);
            var slide = UI.Rect(track.transform, "AppearanceScrollSlide");
            UI.Fill(slide);
            var thumb = UI.Image(slide, Art.Square, V.A(UI.Gold, .65f), "AppearanceScrollThumb", true);
            UI.Fill(thumb.rectTransform);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            bar.direction = Scrollbar.Direction.BottomToTop;
            // Navigation is off, so pad focus never lands on the scrollbar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            float contentWidth = width - 36, contentY = 0;
            // Every focusable button is collected here so the rebuilt screen can restore focus by
            // name.
            var controls = new List<Button>();
            var toggle = Button(content,
                compact ? "DEFAULT LOOK: " + (hero.EquipmentAppearanceDefault001 ? "ON" : "OFF") : presenter.ToggleLabel,
                "DefaultAppearanceToggle001", 0, contentY, contentWidth, () =>
                {
                    bool ok = presenter.ToggleDefault();
                    // The notice appears only when the change worked but the preference save
                    // failed. Any other outcome clears it.
                    notice = ok && !Prefs.LastSaveSucceeded ? "Could not save this choice. Retry before quitting." : "";
                    Build("DefaultAppearanceToggle001");
                });
            controls.Add(toggle);
            contentY += (toggle.transform as RectTransform).rect.height + 8;
            var explanation = Label(content,
                compact ? "Gear stats stay active. Default look keeps saved transmog." : presenter.Explanation,
                4, contentY, contentWidth - 8, 18, "AppearanceExplanation", UI.Muted);
            contentY += explanation.rectTransform.rect.height + 12;

            // For example, a 820 px panel gives contentWidth 784, which is at least 620, so 5
            // columns of (784 - 32) / 5 = 150.4 px.
            int columns = contentWidth >= (compact ? 540 : 620) ? 5 : 3;
            float gap = 8, buttonWidth = (contentWidth - (columns - 1) * gap) / columns;
            // Rounded up, so 7 slots in 3 columns need 3 rows, and the break below ends the short
            // last row.
            int slotRows = Mathf.CeilToInt(EquipmentAppearance001.Slots.Length / (float)columns);
            for (int row = 0; row < slotRows; row++)
            {
                var rowControls = new List<Button>();
                float rowHeight = 44;
                for (int column = 0; column < columns; column++)
                {
                    int index = row * columns + column;
                    if (index >= EquipmentAppearance001.Slots.Length) break;
                    string slotName = EquipmentAppearance001.Slots[index];
                    var choice = Button(content, (slot == slotName ? "• " : "") + slotName.Replace("_", " ").ToUpperInvariant(),
                        "AppearanceSlot_" + slotName + "001", column * (buttonWidth + gap), contentY, buttonWidth, () =>
                        {
                            slot = slotName;
                            notice = "";
                            Build("AppearanceSlot_" + slotName + "001", false);
                        });
                    rowControls.Add(choice);
                    controls.Add(choice);
                    rowHeight = Mathf.Max(rowHeight, (choice.transform as RectTransform).rect.height);
                }
                // Every button in a row takes the height of the tallest, so wrapped labels stay
                // aligned.
                foreach (var control in rowControls)
                    (control.transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowHeight);
                contentY += rowHeight + gap;
            }

            // A null status shows as "Unavailable".
            var status = presenter.SlotStatus(slot);
            var slotStatus = Label(content,
                slot.Replace("_", " ").ToUpperInvariant() + " / " + (status?.Status ?? "Unavailable"),
                4, contentY, contentWidth - 8, 18, "AppearanceStatus", UI.Paper);
            contentY += slotStatus.rectTransform.rect.height + 8;
            var useEquipped = Button(content, "USE EQUIPPED DESIGN", "AppearanceUseEquipped001", 0, contentY, contentWidth, () =>
            {
                bool ok = presenter.UseEquipped(slot);
                LastSelected001 = "gear_default";
                notice = ok && !Prefs.LastSaveSucceeded ? "Could not save this choice. Retry before quitting." : "";
                Build("AppearanceUseEquipped001");
            }, presenter.CanUseEquipped(slot));
            controls.Add(useEquipped);
            contentY += (useEquipped.transform as RectTransform).rect.height + 12;

            var rows = presenter.Rows(slot);
            if (rows.Count == 0)
            {
                var empty = Label(content,
                    "No owned designs for this slot yet. Loot compatible equipment to unlock its look.",
                    4, contentY, contentWidth - 8, 18, "AppearanceNoDesigns", UI.Muted);
                contentY += empty.rectTransform.rect.height + 8;
            }
            foreach (var rowData in rows)
            {
                var row = rowData;
                // Two lines: the name with its selected marker, then availability, prefixed when
                // the default look is on.
                var choice = Button(content,
                    (row.Selected ? "SELECTED / " : "") + row.Label + "\n" +
                    (hero.EquipmentAppearanceDefault001 ? "Default appearance is on / " : "") + row.Availability,
                    "AppearanceApply001:" + row.Key, 0, contentY, contentWidth, () =>
                    {
                        bool ok = presenter.Select(slot, row);
                        LastSelected001 = row.Key;
                        notice = ok && !Prefs.LastSaveSucceeded ? "Could not save this choice. Retry before quitting." : "";
                        // Focus stays on the chosen row after the rebuild.
                        Build("AppearanceApply001:" + row.Key);
                    }, row.CanSelect);
                controls.Add(choice);
                contentY += (choice.transform as RectTransform).rect.height + 8;
            }
            if (notice.Length > 0)
            {
                var warning = Label(content, notice, 4, contentY, contentWidth - 8, 18, "AppearanceNotice", UI.Paper);
                contentY += warning.rectTransform.rect.height + 8;
            }
            // Content height is the stacked height plus 8 px, which gives the ScrollRect its
            // scroll range.
            content.sizeDelta = new Vector2(0, contentY + 8);
            // The track shows only when the content is taller than the viewport.
            track.gameObject.SetActive(content.sizeDelta.y > viewportHeight);

            // Back sits on the panel, outside the scrolled content, so it stays in view.
            var back = Button(panel, padMode ? "B BACK TO INVENTORY" : "BACK TO INVENTORY", "AppearanceBack001", 12, height - 52, width - 24, () => Close(true));
            controls.Add(back);
            Canvas.ForceUpdateCanvases();
            // Set after the canvas update so the new content size is known, or the old position
            // would map onto the old range.
            scroll.verticalNormalizedPosition = oldScroll;
            Button focus = null;
            foreach (var control in controls)
                if (control.name == focusName && control.IsActive() && control.IsInteractable()) focus = control;
            if (focus == null) focus = toggle;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(focus.gameObject);
            lastFocused = EventSystem.current?.currentSelectedGameObject;
            EnsureSelectedVisible();
        }

        void EnsureSelectedVisible()
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            // Only items inside the scrolled content are brought into view.
            if (scroll == null || selected == null || !selected.transform.IsChildOf(scroll.content)) return;
            Canvas.ForceUpdateCanvases();
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, selected.transform);
            Rect view = scroll.viewport.rect;
            float y = scroll.content.anchoredPosition.y;
            // Bounds are in viewport space with a 4 px margin. An item whose top edge is 20 px
            // above the viewport's top lowers y by 24, and the result is clamped to the scroll
            // range.
            if (bounds.max.y > view.yMax - 4) y -= bounds.max.y - view.yMax + 4;
            if (bounds.min.y < view.yMin + 4) y += view.yMin + 4 - bounds.min.y;
            scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(y, 0,
                Mathf.Max(0, scroll.content.rect.height - view.height)));
            scroll.StopMovement();
        }

        void Update()
        {
            if (!Live) { Close(false); return; }
            // While blocked, scrolling stops and no rebuild or focus handling happens.
            if (Controls.MobileLandscapeBlocked)
            {
                scroll?.StopMovement();
                return;
            }
            // lastPreferences is typed as object, so it is compared by reference and only a
            // different instance counts as changed. lastForm is compared by string value.
            if (appearanceDirty || lastSize != root.rect.size || lastSafe != Screen.safeArea ||
                padMode != Controls.UsingPhysicalPad || lastPreferences != Prefs.gearAppearance ||
                lastCatalog != EquipmentAppearanceCatalog001.Current || lastForm != hero.EquipmentAppearanceForm001)
                Build();
            // Focus repair and stick scrolling happen only in physical-pad mode.
            if (!padMode) return;
            var current = EventSystem.current?.currentSelectedGameObject;
            // Lost focus, focus outside this screen or focus on a disabled control moves to the
            // first active button in hierarchy order.
            if (current == null || !current.transform.IsChildOf(root) ||
                current.GetComponent<Selectable>()?.IsInteractable() != true)
                EventSystem.current?.SetSelectedGameObject(root.GetComponentInChildren<Button>()?.gameObject);
            current = EventSystem.current?.currentSelectedGameObject;
            if (current != lastFocused)
            {
                lastFocused = current;
                EnsureSelectedVisible();
            }
            var pad = Controls.ActivePad;
            // A 0.22 dead zone, then 320 px per second at full deflection in unscaled time, so
            // scrolling still works while time is paused. At a full push and 60 fps that is about
            // 5.3 px per frame.
            if (pad != null && pad.added && scroll != null && Mathf.Abs(pad.rightStick.ReadValue().y) > .22f)
            {
                float bottom = Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height);
                scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(
                    scroll.content.anchoredPosition.y - pad.rightStick.ReadValue().y * 320 * Time.unscaledDeltaTime,
                    0, bottom));
                scroll.StopMovement();
            }
        }

        public bool HandleMenuInput()
        {
            // Always returns true, so the menu input is treated as used even when the screen only
            // closes or is not ready.
            if (!Live) { Close(false); return true; }
            if (!ActionReady) return true;
            // Pause closes only when PcBindings.Check agrees or, in pad mode, the active pad's
            // select button was pressed this frame.
            bool keyboardClose = Controls.RawPressed(Act.Pause) &&
                (PcBindings.Check(Act.Pause, true) || Controls.UsingPhysicalPad && Controls.ActivePad != null && Controls.ActivePad.selectButton.wasPressedThisFrame);
            // Back, valid Pause or Inventory closes with the full inventory restore.
            if (Controls.RawPressed(Act.Back) || keyboardClose || Controls.RawPressed(Act.Inventory)) Close();
            return true;
        }

        public void Close(bool restoreInventory = true)
        {
            // Makes repeat calls, and calls on a replaced screen, do nothing.
            if (Active != this) return;
            Active = null;
            // Lets ConsumesInventoryInput stay true for the rest of this frame.
            closedFrame = Time.frameCount;
            if (hero != null) hero.EquipmentAppearanceChanged001 -= AppearanceChanged;
            if (inventoryGroup != null)
            {
                inventoryGroup.interactable = oldInteractable;
                inventoryGroup.blocksRaycasts = oldRaycast;
                if (addedGroup) Destroy(inventoryGroup);
            }
            // The game callback, selection restore and onClose run only if the same hero is still
            // in inventory mode.
            if (restoreInventory && Live)
            {
                game.InventoryAppearanceClosed001();
                if (previousSelection != null && previousSelection.activeInHierarchy)
                    EventSystem.current?.SetSelectedGameObject(previousSelection);
                afterClose?.Invoke();
            }
            // root is this component's own canvas object, so destroying gameObject removes the
            // whole screen.
            root.gameObject.SetActive(false);
            Destroy(gameObject);
        }

        /// <summary>
        /// Also covers destruction without Close. If Close already ran, Active no longer points
        /// here and only the references are dropped, and the game callback and onClose never run
        /// from this path.
        /// </summary>
        void OnDestroy()
        {
            if (hero != null) hero.EquipmentAppearanceChanged001 -= AppearanceChanged;
            if (Active == this)
            {
                Active = null;
                closedFrame = Time.frameCount;
                if (inventoryGroup != null)
                {
                    inventoryGroup.interactable = oldInteractable;
                    inventoryGroup.blocksRaycasts = oldRaycast;
                    if (addedGroup) Destroy(inventoryGroup);
                }
            }
            afterClose = null;
            previousSelection = null;
            presenter = null;
        }
    }
}
