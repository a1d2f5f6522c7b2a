/*
 * Runs on-device checks of mobile orientation handling as coroutines: a virtual touchscreen and
 * gamepad are registered, the browser profile and Screen resolution are flipped between landscape
 * and portrait, and Check assertions confirm that portrait freezes gameplay, title, inventory and
 * map input without disturbing their state. They also confirm that landscape restores input only
 * after held controls are released. MobileOrientationChecks drives the main sequence and passes
 * its gamepad and UI input module to BrowserOrientationAuthorityChecks005, which tests
 * browser-reported orientation against stale Screen sizes. Shot captures a screenshot at each
 * blocked route. Device and orientation cleanup sits in a finally block so later scenes start from
 * desktop landscape.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik
{
    #region Core Mechanics

    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Measures the first MobileMenuPanels under menuCanvas in rendered units; context and
        /// route only label the Check messages and the screenshot name. Font sizes are multiplied
        /// by menuCanvas.scaleFactor to get on-screen size, so fontSize 12 passes at scale 1.3
        /// (15.6) but fails at 1.25 (15.0).
        /// </summary>
        IEnumerator MobileDialogCheck(string context, string route)
        {
            var dialog = menuCanvas.GetComponentInChildren<MobileMenuPanels>();
            Check(dialog != null, context + " " + route + " uses the readable mobile dialog");
            // With no dialog, the measurements are skipped but the screenshot below is still
            // taken.
            if (dialog != null)
            {
                foreach (var text in dialog.GetComponentsInChildren<Text>())
                    Check(text.fontSize * menuCanvas.scaleFactor >= 15.5f, context + " " + route + " readable physical font " + text.name);
                var scroll = dialog.GetComponentInChildren<ScrollRect>();
                // A missing ScrollRect fails this check, and the per-button scrolling below is
                // then skipped.
                Check(scroll != null && Hud.RenderedBounds(scroll.viewport).height >= 43f, context + " " + route + " has usable scroll viewport");
                foreach (var button in dialog.GetComponentsInChildren<Button>())
                {
                    Check(Hud.RenderedBounds(button.transform as RectTransform).height >= 43f, context + " " + route + " 44px action " + button.name);
                    // Only buttons inside the scroll content are scrolled into view; buttons
                    // outside it get just the height check.
                    if (scroll != null && button.transform.IsChildOf(scroll.content))
                    {
                        Rect actionFrame = Hud.RenderedBounds(button.transform as RectTransform), viewport = Hud.RenderedBounds(scroll.viewport);
                        // Picks the shift needed to bring the button inside the viewport with a
                        // 1-unit margin: a button whose bottom is at 80 in a viewport starting at
                        // 100 gives adjust = 100 + 1 - 80 = 21, a button past the top gives a
                        // negative shift, and one already inside gives 0.
                        float adjust = actionFrame.yMin < viewport.yMin + 1 ? viewport.yMin + 1 - actionFrame.yMin
                            : actionFrame.yMax > viewport.yMax - 1 ? viewport.yMax - 1 - actionFrame.yMax : 0;
                        // adjust is in rendered units, so it is divided by scaleFactor to match
                        // anchoredPosition's canvas units. The result is clamped between 0 and the
                        // content's overflow height, and Max(0) keeps that range valid when
                        // content is shorter than the viewport. The x position is reset to 0.
                        scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(scroll.content.anchoredPosition.y + adjust / menuCanvas.scaleFactor, 0, Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height)));
                        // StopMovement removes any inertia that would move the content again, and
                        // ForceUpdateCanvases makes the re-measured bounds reflect the new
                        // position. The viewport itself does not move, so its earlier bounds are
                        // reused.
                        scroll.StopMovement(); Canvas.ForceUpdateCanvases(); actionFrame = Hud.RenderedBounds(button.transform as RectTransform);
                        // Allows the same 1-unit slack that the adjustment aimed for.
                        Check(actionFrame.yMin >= viewport.yMin - 1 && actionFrame.yMax <= viewport.yMax + 1, context + " " + route + " complete action scrolls into view " + button.name);
                    }
                }
            }
            yield return Shot("mobile_dialog_" + route + "_" + context, true, false);
        }
        /// <summary>
        /// Main rotation sequence, in this order: gameplay block, title block, landscape unlock
        /// with release latch, inventory block, map block, desktop portrait, then the
        /// browser-authority checks. Each stage resets mode and menus before the next, and every
        /// stage runs inside the try so the finally block always restores devices and orientation.
        /// </summary>
        IEnumerator MobileOrientationChecks()
        {
            // Both virtual devices are removed in the finally block, guarded by their added flags.
            var screen = InputSystem.AddDevice<Touchscreen>();
            var pad = InputSystem.AddDevice<Gamepad>();
            Controls.SetBrowserMobile(true);
            Controls.SetBrowserOrientation("landscape", false);
            // Starts from play mode with no active input guard, so the first touch is accepted
            // immediately.
            Prefs.touchControls = 0; mode = GameMode.Play; inputGuard = 0;
            // Frames(8) gives the new resolution time to apply before RefreshMobileOrientation
            // reads it, and the neutral pad state clears any leftover input.
            Screen.SetResolution(844, 390, false); yield return Frames(8); RefreshMobileOrientation(); PadState(pad, new GamepadState());
            TouchHud.Instance.RefreshLayout();
            RectTransform attackButton = TouchHud.Instance.transform.Find("Root/Fire") as RectTransform;
            // A null camera converts the Fire button's position as for a screen-space overlay,
            // giving the point where the touch with id 870 begins.
            Vector2 gesturePoint = RectTransformUtility.WorldToScreenPoint(null, attackButton.position);
            try
            {
                // Live landscape ownership must be canceled, not resumed.
                FingerState(screen, 870, UnityEngine.InputSystem.TouchPhase.Began, gesturePoint);
                Check(Controls.Touch.attacking && Controls.Held(Act.Attack), "Rotation fixture starts with a real owned Basic finger and neutral pad");
                // Both the browser orientation and the real resolution change to portrait, so
                // either source alone would report portrait.
                Controls.SetBrowserOrientation("portrait", false); Screen.SetResolution(390, 844, false); yield return Frames(8); RefreshMobileOrientation();
                var ui = EventSystem.current.GetComponent<InputSystemUIInputModule>();
                Check(MobilePortraitBlocked && Controls.MobileLandscapeBlocked && !CombatReady && !ui.enabled, "Mobile portrait blocks gameplay and the actual menu input module");
                Check(!Controls.Touch.attacking && Controls.Touch.held.Count == 0 && Controls.Touch.move == Vector2.zero, "Rotation cancels Basic/Core/movement finger ownership");
                // Snapshots hero and projectile state before the held pad input, so any change
                // made by the Update calls below shows up as a mismatch.
                Vector2 heroPosition = hero.Position; float hp = hero.hp, resource = hero.resource; int projectileCountBeforeMouseClick = projectiles.Count;
                var projectilePositions = new Dictionary<Projectile, Vector3>(); foreach (var projectile in projectiles) if (projectile != null) projectilePositions[projectile] = projectile.transform.position;
                // Holds every kind of pad input at once: both sticks, the attack button and Start.
                PadState(pad, new GamepadState { leftStick = Vector2.right, rightStick = Vector2.up }.WithButton(GamepadButton.South).WithButton(GamepadButton.Start));
                // Calls Update directly, so gameplay logic runs twelve times under the held input
                // without waiting for real frames.
                for (int portraitFrame = 0; portraitFrame < 12; portraitFrame++) Update();
                Check(hero.Position == heroPosition && hero.hp == hp && hero.resource == resource && projectiles.Count == projectileCountBeforeMouseClick && mode == GameMode.Play, "Portrait Game.Update cannot move, regenerate, damage, emit projectiles or open a menu under held pad input");
                foreach (var pair in projectilePositions) Check(pair.Key != null && pair.Key.transform.position == pair.Value, "Portrait freezes existing projectile position");
                Check(Controls.Move() == Vector2.zero && Controls.AimStick() == Vector2.zero && !Controls.Held(Act.Attack) && !Controls.Held(Act.Core) && !Controls.Pressed(Act.Inventory), "Portrait blocks held Basic/Core, aim, movement and menu controls");
                // If the LandscapeRequired object is absent, GetComponent throws here, which ends
                // the coroutine through the finally block.
                var landscapeRequired = GameObject.Find("LandscapeRequired").GetComponent<Canvas>();
                Check(landscapeRequired.enabled && landscapeRequired.sortingOrder >= 100, "Rotate instruction is a foreground canvas");
                foreach (var text in landscapeRequired.GetComponentsInChildren<Text>()) Check(text.fontSize * landscapeRequired.scaleFactor >= 17.5f, "Rotate instruction has readable physical text " + text.name);
                yield return Shot("touch_rotate_gameplay_block", true, false);
                // Opens the title menu while still in portrait to confirm the menu route is gated
                // too.
                menus.ShowTitle(); mode = GameMode.Menu; Update(); Check(MobilePortraitBlocked && mode == GameMode.Menu, "Title route remains gated in portrait"); yield return Shot("touch_rotate_title_block", true, false);
                menus.Clear(); mode = GameMode.Play;
                // Keeps both sticks held and lifts the finger while in portrait, so landscape is
                // entered with physical input still down.
                PadState(pad, new GamepadState { leftStick = Vector2.right, rightStick = Vector2.up });
                FingerState(screen, 870, UnityEngine.InputSystem.TouchPhase.Ended, gesturePoint);
                Controls.SetBrowserOrientation("landscape", false); Screen.SetResolution(844, 390, false); yield return Frames(8); RefreshMobileOrientation();
                // Right after rotation the input guard is active, so CombatReady is false even
                // though the UI module is back.
                Check(!MobilePortraitBlocked && !CombatReady && ui.enabled, "Landscape restores menu module and starts a real input guard");
                // Three Update calls are enough to run out the guard, as the check below confirms.
                for (int unlockFrame = 0; unlockFrame < 3; unlockFrame++) Update();
                Check(CombatReady && Controls.OrientationReleaseRequired && Controls.Move() == Vector2.zero && Controls.AimStick() == Vector2.zero && !Controls.Touch.attacking && Controls.Touch.held.Count == 0, "Landscape real guard completes but held physical sticks stay canceled until release");
                // Returning the pad to neutral is what clears the release latch; the next lines
                // show that new stick input then moves normally.
                PadState(pad, new GamepadState());
                Check(!Controls.OrientationReleaseRequired, "Actual neutral controller clears the rotation release latch");
                PadState(pad, new GamepadState { leftStick = Vector2.right });
                Check(Controls.Move().x > .5f, "A fresh physical stick gesture works after rotation release");
                PadState(pad, new GamepadState());

                ShowInventory(); yield return Frames(4); Canvas.ForceUpdateCanvases();
                MobileInventory inventoryBefore = mobileInventory;
                // Takes the first inventory button whose name is the item prefix followed by an id
                // that hero.ItemById resolves, skipping rows with an empty or unknown id.
                Button row = null; foreach (var button in inventoryBefore.GetComponentsInChildren<Button>()) if (button.name.StartsWith("Inventory:item:") && button.name.Length > "Inventory:item:".Length && hero.ItemById(button.name.Substring("Inventory:item:".Length)) != null) { row = button; break; }
                Check(row != null, "Rotation inventory fixture selects a real item after the actual first layout");
                // Selects and clicks the row as a user would, so the inventory's own selection
                // logic sets SelectedId.
                if (row != null) { EventSystem.current.SetSelectedGameObject(row.gameObject); row.onClick.Invoke(); }
                inventoryBefore.OpenDetails(); yield return Frames(2); Canvas.ForceUpdateCanvases();
                string selectedBefore = inventoryBefore.SelectedId; Check(selectedBefore.Length > 0 && hero.ItemById(selectedBefore) != null && inventoryBefore.Inspecting, "Rotation inventory fixture starts with a real selected uid and open Details");
                Item itemBefore = hero.ItemById(selectedBefore); int bagCountBefore = hero.backpack.Count;
                var focusBefore = EventSystem.current.currentSelectedGameObject;
                // Records the scroll objects and positions, and stops their inertia, so later
                // comparisons catch only changes made while in portrait.
                ScrollRect bagBefore = inventoryBefore.BagScroll, detailsBefore = inventoryBefore.DetailScroll; Vector2 bagPositionBefore = bagBefore.content.anchoredPosition, detailPositionBefore = detailsBefore.content.anchoredPosition;
                bagBefore.StopMovement(); detailsBefore.StopMovement();
                // The browser orientation is switched to portrait before the held pad input and
                // the resolution change, so the block is active before any raw action can reach
                // the inventory.
                Controls.SetBrowserOrientation("portrait", false); RefreshMobileOrientation();
                PadState(pad, new GamepadState { rightStick = Vector2.up }.WithButton(GamepadButton.East).WithButton(GamepadButton.West).WithButton(GamepadButton.North).WithButton(GamepadButton.RightShoulder));
                // Both real frames and direct Update calls run under held close, equip, transfer
                // and tab buttons.
                Screen.SetResolution(390, 844, false); yield return Frames(8); RefreshMobileOrientation(); for (int blockedFrame = 0; blockedFrame < 8; blockedFrame++) Update();
                // HandleControllerInput is called directly to show that the inventory itself
                // rejects raw actions in portrait, not just the game loop.
                Check(!inventoryBefore.HandleControllerInput(), "Portrait rejects direct raw inventory close/equip/transfer/tab actions");
                yield return Frames(4);
                Check(mode == GameMode.Inventory && mobileInventory == inventoryBefore && mobileInventory.SelectedId == selectedBefore && inventoryBefore.Inspecting && hero.ItemById(selectedBefore) == itemBefore && hero.backpack.Count == bagCountBefore, "Portrait preserves the settled selected item, open inventory/Details and equipment under held pad actions");
                // Reference equality on the ScrollRects shows the inventory was not rebuilt;
                // positions and focus must match the snapshot exactly.
                Check(inventoryBefore.BagScroll == bagBefore && inventoryBefore.DetailScroll == detailsBefore && bagBefore.content.anchoredPosition == bagPositionBefore && detailsBefore.content.anchoredPosition == detailPositionBefore && EventSystem.current.currentSelectedGameObject == focusBefore, "Portrait preserves inventory scroll objects, positions and actual controller focus without rebuilding");
                yield return Shot("touch_rotate_inventory_block", true, false);
                PadState(pad, new GamepadState());
                // Inputs are released before rotating back, so the restored inventory is checked
                // without the release latch getting in the way.
                Controls.SetBrowserOrientation("landscape", false); Screen.SetResolution(844, 390, false); yield return Frames(8); RefreshMobileOrientation();
                Check(mode == GameMode.Inventory && mobileInventory == inventoryBefore && inventoryBefore.SelectedId == selectedBefore && inventoryBefore.Inspecting, "Landscape restores the same selected inventory and open Details");
                // Closes the inventory and resets to play mode so the map stage starts clean.
                CloseInventory(); menus.Clear(); mode = GameMode.Play;

                ShowMap(); yield return Frames(3); Canvas.ForceUpdateCanvases();
                // Holds the map, its panel and its geometry transform so identity as well as pan
                // and zoom can be compared after rotation.
                MapScreen mapBefore = MapScreen.Active; RectTransform mapPanelBefore = mapBefore.SafePanel, mapGeometryBefore = mapPanelBefore.Find("MapView/Geometry") as RectTransform;
                Vector2 mapPositionBefore = mapGeometryBefore.anchoredPosition, mapSizeBefore = mapGeometryBefore.sizeDelta; float mapZoomBefore = mapBefore.Zoom; var mapFocusBefore = EventSystem.current.currentSelectedGameObject;
                // As with the inventory, portrait is set before the held inputs are applied.
                Controls.SetBrowserOrientation("portrait", false); RefreshMobileOrientation();
                // Raw left stick/trigger/Back must neither pan/zoom nor close while portrait is current.
                PadState(pad, new GamepadState { leftStick = Vector2.right, rightTrigger = 1 }.WithButton(GamepadButton.East));
                Screen.SetResolution(390, 844, false); yield return Frames(8); RefreshMobileOrientation(); for (int blockedFrame = 0; blockedFrame < 8; blockedFrame++) Update();
                Check(!mapBefore.HandleControllerInput(), "Portrait rejects direct raw map Back/Fit actions");
                yield return Frames(4);
                // The open full map runs in Pause mode, which must survive the blocked frames
                // unchanged.
                Check(mode == GameMode.Pause && MapScreen.Active == mapBefore && mapBefore.SafePanel == mapPanelBefore && mapBefore.Zoom == mapZoomBefore && mapGeometryBefore.anchoredPosition == mapPositionBefore && mapGeometryBefore.sizeDelta == mapSizeBefore && EventSystem.current.currentSelectedGameObject == mapFocusBefore, "Portrait freezes full-map pan, zoom, focus and panel identity under held physical stick/trigger/Back");
                yield return Shot("touch_rotate_map_block", true, false);
                PadState(pad, new GamepadState());
                Controls.SetBrowserOrientation("landscape", false); Screen.SetResolution(844, 390, false); yield return Frames(8); RefreshMobileOrientation();
                Check(MapScreen.Active == mapBefore && mapBefore.Zoom == mapZoomBefore, "Landscape restores the same map and zoom");
                // Closes the map through its Back action, then resets to play.
                CoreUiInvoke(mapBefore, "Back"); menus.Clear(); mode = GameMode.Play;

                // Turning off the mobile profile should allow a portrait resolution with no block
                // at all.
                inputGuard = 0; Controls.SetBrowserMobile(false); Screen.SetResolution(390, 844, false); yield return Frames(8); RefreshMobileOrientation();
                Check(!MobilePortraitBlocked && !Controls.MobileLandscapeBlocked && ui.enabled, "Desktop portrait remains allowed");
                yield return Shot("desktop_portrait_allowed", true, false);
                // Runs as a nested coroutine inside the try, so its failures also reach the
                // cleanup. It relies on the screen being left at 390x844 by the line above.
                yield return BrowserOrientationAuthorityChecks005(pad, ui);
            }
            finally
            {
                // Real authority cleanup must happen even when any user-visible route assertion fails, otherwise
                // one orientation failure can contaminate every later CoreCheck scene and mask the original bug.
                if (screen.added) InputSystem.RemoveDevice(screen);
                // The added flags keep a device from being removed twice when the sequence stopped
                // early or already removed it.
                if (pad.added) InputSystem.RemoveDevice(pad);
                Controls.SetBrowserOrientation("landscape", false); // restores manual Screen-size ownership
                Controls.SetBrowserMobile(false);
                // Ticking Controls after the orientation refresh settles control state before mode
                // and the guard are reset for the next scene.
                RefreshMobileOrientation(); Controls.Tick(); mode = GameMode.Play; inputGuard = 0;
            }
        }
        /// <summary>
        /// Starts from the 390x844 resolution left by the caller and checks which orientation
        /// source wins as the mobile profile and browser callbacks change. Callers must pass the
        /// registered gamepad and the EventSystem's UI module.
        /// </summary>
        IEnumerator BrowserOrientationAuthorityChecks005(Gamepad pad, InputSystemUIInputModule ui)
        {
            // A stale portrait Screen size must not block after the browser profile reports landscape, while held
            // movement remains frame-neutral and an already-rejected input still requires a fresh release.
            BrowserDeviceProfile("mobile"); Controls.SetBrowserOrientation("landscape", false); RefreshMobileOrientation();
            // Before any browser callback, the Screen size still decides, so the portrait buffer
            // blocks even though the app-local setting says landscape.
            Check(Screen.height > Screen.width && MobilePortraitBlocked && !Controls.BrowserOrientationAuthoritative, "Native/synthetic landscape keeps portrait Screen fallback before a browser callback");
            // Input is held before the browser callback arrives, so the release latch must still
            // catch it afterward.
            PadState(pad, new GamepadState { leftStick = Vector2.right }.WithButton(GamepadButton.South));
            // A browser landscape report overrides the portrait Screen size and unblocks
            // immediately.
            BrowserOrientationState("landscape");
            Check(!MobilePortraitBlocked && Controls.BrowserOrientationAuthoritative && !Controls.BrowserPortrait && ui.enabled, "Actual browser landscape unblocks a stale portrait Unity render size and restores UI");
            // The unblock still starts a guard of at least three frames and cancels held pad and
            // touch input until it is released.
            Check(inputGuard >= 3 && Controls.OrientationReleaseRequired && Controls.Move() == Vector2.zero && !Controls.Held(Act.Attack) && !Controls.Touch.attacking && Controls.Touch.held.Count == 0, "Browser-authoritative landscape retains the frame guard, canceled gestures and neutral-release latch");
            for (int unlockFrame = 0; unlockFrame < 3; unlockFrame++) Update();
            // Once the guard has run out, the stale portrait Screen size must not block again
            // while the release latch is pending.
            Check(CombatReady && Controls.Move() == Vector2.zero && Controls.OrientationReleaseRequired, "Stale render size does not reblock landscape while a held physical input still requires release");
            PadState(pad, new GamepadState()); Check(!Controls.OrientationReleaseRequired, "Browser transition accepts actual neutral controller release");
            PadState(pad, new GamepadState { leftStick = Vector2.right }); Check(Controls.Move().x > .5f, "Fresh controller movement works under browser landscape with stale portrait buffer");
            PadState(pad, new GamepadState());
            // Synthetic app-local orientation is fail-closed against an actual portrait browser even when the
            // producer-owned geometry is deliberately stale and still landscape for this burst.
            BrowserOrientationState("portrait"); Screen.SetResolution(844, 390, false); yield return Frames(8); RefreshMobileOrientation();
            // Snapshot for the browser-portrait case, where the Screen buffer is landscape but the
            // browser says portrait.
            Vector2 blockedPosition = hero.Position; float blockedHp = hero.hp, blockedResource = hero.resource; int blockedProjectiles = projectiles.Count;
            PadState(pad, new GamepadState { leftStick = Vector2.right, rightStick = Vector2.up }.WithButton(GamepadButton.South).WithButton(GamepadButton.Start));
            // Runs eight updates under held movement, attack and Start to show the browser
            // portrait report alone blocks them.
            for (int i = 0; i < 8; i++) Update();
            Check(Controls.BrowserOrientationAuthoritative && Controls.BrowserPortrait && MobilePortraitBlocked && !ui.enabled && hero.Position == blockedPosition && hero.hp == blockedHp && hero.resource == blockedResource && projectiles.Count == blockedProjectiles && mode == GameMode.Play, "Actual browser portrait freezes held movement/attack/menu input despite a stale landscape Unity buffer");
            PadState(pad, new GamepadState());
            // Leaving the mobile profile cannot inherit an old landscape callback.
            BrowserDeviceProfile("desktop"); RefreshMobileOrientation();
            // Switching to desktop must drop the browser's orientation authority and its portrait
            // flag.
            Check(!Controls.BrowserOrientationAuthoritative && !Controls.BrowserPortrait && !MobilePortraitBlocked && ui.enabled, "Leaving the mobile browser profile clears portrait and callback authority");
            // Re-entering mobile with a portrait buffer starts without browser authority, so the
            // earlier landscape callback is not reused.
            Screen.SetResolution(390, 844, false); yield return Frames(8); BrowserDeviceProfile("mobile"); RefreshMobileOrientation();
            Check(MobilePortraitBlocked && !Controls.BrowserOrientationAuthoritative, "Reenabled mobile profile must regain orientation authority instead of inheriting old landscape");
            // An unknown browser orientation does not grant authority, so the portrait Screen
            // fallback keeps blocking.
            BrowserOrientationState("unknown");
            Check(MobilePortraitBlocked && !Controls.BrowserOrientationAuthoritative, "Unknown browser state cannot bypass the portrait fallback");
            // Leaves the desktop profile active at the end; the caller's finally block restores
            // landscape orientation.
            BrowserDeviceProfile("desktop"); RefreshMobileOrientation();
            Check(!MobilePortraitBlocked && ui.enabled, "Browser authority fixture restores native desktop input");
        }
    }
#endregion
}
