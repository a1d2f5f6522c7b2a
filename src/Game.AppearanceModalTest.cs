/*
 * Two test coroutines for the game's UI are defined here. ForwardCarryTests024 runs another test
 * coroutine one step at a time, turns any exception into a failed check, then logs pass or fail
 * and quits with an exit code taken from the failures count. TestsComplete025 drives the gear
 * appearance modal with queued keyboard, gamepad and touchscreen events and mouse-style clicks,
 * first at a desktop resolution and then in the compact mobile layout. Along the way it compares
 * serialized equipment, stats and style wardrobe against snapshots taken at the start, and its
 * finally block removes the devices it added and restores the touch and browser-mobile settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// C# does not allow yield return inside a try block that has a catch, so each MoveNext
        /// runs inside its own try/catch and the result is yielded outside it. An exception ends
        /// the loop, because more is still false. The outer finally disposes the inner enumerator
        /// when this iterator finishes or is disposed, which runs the inner iterator's own finally
        /// blocks.
        /// </summary>
        private IEnumerator ForwardCarryTests024()
        {
            IEnumerator mechanism = ForwardCarryMechanism027();
            try
            {
                while (true)
                {
                    // Both values are reset every step so a throwing MoveNext leaves more false
                    // and breaks the loop instead of yielding a stale Current.
                    bool more = false;
                    object current = null;
                    try
                    {
                        more = mechanism.MoveNext();
                        if (more) current = mechanism.Current;
                    }
                    catch (Exception e)
                    {
                        Check(false, "024 mechanism exception: " + e.Message);
                        Log("FORWARD_CARRY_TEST024_EXCEPTION " + e);
                    }
                    if (!more) break;
                    // Whatever the inner coroutine yielded, such as a frame wait or a wait
                    // instruction, is handed on unchanged to Unity's coroutine scheduler.
                    yield return current;
                }
            }
            finally
            {
                (mechanism as IDisposable)?.Dispose();
            }
            // Any nonzero failures count gives the FAIL line with that count; zero gives PASS.
            Log(failures != 0 ? "FORWARD_CARRY_TEST024_FAIL " + failures : "FORWARD_CARRY_TEST024_PASS");
            // The log is closed before quitting so its output is finished before the process
            // exits, and the exit code is 1 on any failure and 0 otherwise.
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        // Synthetic fixture input and device resolution requests; actual modal bounds are observed and recorded.
        private IEnumerator TestsComplete025()
        {
            // These two settings are captured so the finally block can put them back, whichever
            // path leaves the coroutine.
            int touchBefore = Prefs.touchControls;
            bool compactBefore = Controls.CompactMobile;
            // The keyboard is added at once and removed unconditionally in finally, while gamepad
            // and touch stay null until added so finally only removes devices that exist.
            var keyboard = InputSystem.AddDevice<Keyboard>();
            Gamepad gamepad = null;
            Touchscreen touch = null;
            // String snapshots are compared with == later, so any change in the serialized owned
            // items, stats or style wardrobe fails the preservation checks.
            string ownedBefore = StorageOwned(hero), statsBefore = StorageStats(hero), styleBefore = Json.Write(Prefs.styleWardrobe);
            try
            {
                Resume();
                Controls.SetBrowserMobile(false);
                Prefs.touchControls = 2;
                // Screen.SetResolution does not take effect on the same frame, so the layout is
                // given eight frames before the inventory is opened.
                Screen.SetResolution(2560, 1250, false);
                yield return Frames(8);
                ShowInventory();
                yield return Frames(4);
                Check(inventory != null, "Desktop inventory remains original layout");
                // A yield break here still runs the finally block, but it skips the completion log
                // at the end.
                if (inventory == null) yield break;
                StorageClick(StorageButton(inventory.transform, "InventoryAppearance"));
                yield return Frames(3);
                EquipmentAppearanceScreen001 modal = EquipmentAppearanceScreen001.Active;
                Check(modal != null, "Actual desktop appearance entry opens modal");
                if (modal == null) yield break;
                GearAppearanceGeometry001(modal, "desktop2560-requested");
                // Both conditions use the null-conditional result compared with false, so a
                // missing CanvasGroup gives null, which is not equal to false, and the check
                // fails.
                Check(inventory.GetComponent<CanvasGroup>()?.interactable == false && inventory.GetComponent<CanvasGroup>()?.blocksRaycasts == false, "Modal owns clicks while underlying inventory is noninteractive");
                yield return Shot("gear_appearance_desktop_before");
                // Each of the three clicks must flip the default flag, so a start of false goes
                // true, false, true and the flag ends flipped.
                for (int repeat = 0; repeat < 3; repeat++)
                {
                    bool wasDefault = hero.EquipmentAppearanceDefault001;
                    StorageClick(StorageButton(modal.transform, "DefaultAppearanceToggle001"));
                    yield return Frames(3);
                    Check(hero.EquipmentAppearanceDefault001 != wasDefault, "Actual default toggle applies once repeat=" + repeat);
                    Check(StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && Json.Write(Prefs.styleWardrobe) == styleBefore, "Actual repeated UI toggle preserves all equipment, stats, tree and Style Atelier");
                    GearAppearanceGeometry001(modal, "desktop-repeat" + repeat);
                }
                yield return Shot("gear_appearance_desktop_default");
                // The hero's selected map is reached through heroes and the hero's kind and edited
                // directly, without the UI. A weapon selection whose key names an unavailable
                // design is planted, and RefreshEquipmentAppearance001 is called so the open modal
                // shows it.
                Dictionary<string, object> desktopSelected = J.Obj(J.Obj(J.Obj(Prefs.gearAppearance, "heroes"), hero.kind), "selected");
                desktopSelected["weapon"] = new Dictionary<string, object> { { "key", "gear-look.v1/temporarily-unavailable-design" }, { "source_uid", "saved-fixture" } };
                hero.RefreshEquipmentAppearance001();
                yield return Frames(3);
                Button useEquipped = StorageButton(modal.transform, "AppearanceUseEquipped001");
                Check(useEquipped != null && useEquipped.interactable, "Missing saved transmog remains clearable through actual button");
                StorageClick(useEquipped);
                yield return Frames(3);
                Check(!hero.HasEquipmentTransmogSelection001("weapon"), "Actual Use Equipped clears unavailable saved selection");
                // Backspace is held for two frames and then released with an empty KeyboardState,
                // so the key is not still pressed when later steps run.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Backspace));
                yield return Frames(2);
                Check(EquipmentAppearanceScreen001.Active == null && mode == GameMode.Inventory, "Real keyboard Back returns to Inventory without resuming combat");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(3);
                // Back closed the modal, so it is reopened through the same inventory button
                // before the gamepad part.
                StorageClick(StorageButton(inventory.transform, "InventoryAppearance"));
                yield return Frames(3);
                modal = EquipmentAppearanceScreen001.Active;
                if (modal == null)
                {
                    Check(false, "Repeated desktop appearance route opens");
                    yield break;
                }
                gamepad = InputSystem.AddDevice<Gamepad>();
                // The selected object's name is recorded so the D-pad check can show that
                // selection moved, compared by name, and stayed inside the modal.
                string selectedBeforeNavigation = EventSystem.current?.currentSelectedGameObject?.name;
                InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.DpadDown, true));
                yield return Frames(3);
                Check(EquipmentAppearanceScreen001.Active == modal && mode == GameMode.Inventory, "Actual D-pad Down navigation does not trigger Pause or dismiss modal");
                GameObject selected = EventSystem.current?.currentSelectedGameObject;
                Check(selected != null && selected.transform.IsChildOf(modal.transform) && selected.name != selectedBeforeNavigation, "Actual controller navigation changes selection inside appearance modal");
                InputSystem.QueueStateEvent(gamepad, new GamepadState());
                yield return Frames(2);
                yield return Shot("gear_appearance_desktop_controller");
                // B must close only the appearance modal, so the mode is still expected to be
                // Inventory afterwards.
                InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.B, true));
                yield return Frames(2);
                Check(EquipmentAppearanceScreen001.Active == null && mode == GameMode.Inventory, "Actual controller B closes only appearance modal");
                InputSystem.QueueStateEvent(gamepad, new GamepadState());
                yield return Frames(2);
                // The gamepad is removed here and the variable nulled so the finally block does
                // not remove it a second time.
                InputSystem.RemoveDevice(gamepad);
                gamepad = null;
                Resume();
                Controls.SetBrowserMobile(true);
                Prefs.touchControls = 0;
                // The mobile phase uses a landscape size of 844 by 390 with browser-mobile on, and
                // the touchscreen is added once that resolution has had time to apply.
                Screen.SetResolution(844, 390, false);
                yield return Frames(8);
                touch = InputSystem.AddDevice<Touchscreen>();
                ShowInventory();
                yield return Frames(4);
                Check(mobileInventory != null, "Mobile layout uses compact inventory");
                if (mobileInventory == null) yield break;
                Button mobileEntry = StorageButton(mobileInventory.transform, "Inventory:appearance");
                Check(mobileEntry != null, "Compact inventory exposes appearance entry");
                if (mobileEntry == null) yield break;
                // A tap is made from a Began and an Ended touch state with the same touchId at the
                // centre of the button's rendered bounds, and each later tap or swipe uses a new
                // id.
                Vector2 open = Hud.RenderedBounds((RectTransform)mobileEntry.transform).center;
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 851, phase = UnityEngine.InputSystem.TouchPhase.Began, position = open, pressure = 1 });
                yield return Frames(2);
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 851, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = open, pressure = 0 });
                yield return Frames(3);
                modal = EquipmentAppearanceScreen001.Active;
                Check(modal != null, "Actual touchscreen UI event opens LOOKS route");
                if (modal == null) yield break;
                GearAppearanceGeometry001(modal, "mobile844-requested");
                yield return Shot("gear_appearance_mobile_touch");
                bool mobileDefault = hero.EquipmentAppearanceDefault001;
                Button mobileDefaultControl = StorageButton(modal.transform, "DefaultAppearanceToggle001");
                open = Hud.RenderedBounds((RectTransform)mobileDefaultControl.transform).center;
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 852, phase = UnityEngine.InputSystem.TouchPhase.Began, position = open, pressure = 1 });
                yield return Frames(2);
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = 852, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = open, pressure = 0 });
                yield return Frames(3);
                Check(hero.EquipmentAppearanceDefault001 != mobileDefault, "Actual touch toggle changes default once");
                Dictionary<string, object> mobileSelected = J.Obj(J.Obj(J.Obj(Prefs.gearAppearance, "heroes"), hero.kind), "selected");
                mobileSelected["weapon"] = new Dictionary<string, object> { { "key", "gear-look.v1/mobile-unavailable-design" }, { "source_uid", "saved-mobile-fixture" } };
                hero.RefreshEquipmentAppearance001();
                yield return Frames(3);
                // Exactly one Scrollbar under the modal is required; zero or more than one fails.
                Check(modal.GetComponentsInChildren<Scrollbar>().Length == 1, "Overflow exposes a visible mobile scroll track");
                // The content's anchored y is read before the swipe, and the swipe must raise it
                // by more than 10 units for the list to count as moved.
                float initialScroll = modal.DesignScroll001.content.anchoredPosition.y;
                yield return GearAppearanceSwipe001(touch, modal, 853, false);
                Check(modal.DesignScroll001.content.anchoredPosition.y > initialScroll + 10f, "Actual mobile swipe moves the owned-design list");
                useEquipped = StorageButton(modal.transform, "AppearanceUseEquipped001");
                GearAppearanceVisible001(modal, useEquipped, "Swiped Use Equipped");
                // The last row's Key is appended to the apply button name to find the final design
                // button, and it is only checked when the slot has at least one row.
                List<AppearanceRow001> rows = hero.EquipmentAppearanceRows001(modal.SelectedSlot001);
                if (rows.Count > 0)
                    GearAppearanceVisible001(modal, StorageButton(modal.transform, "AppearanceApply001:" + rows[rows.Count - 1].Key), "Swiped final owned design");
                yield return Shot("gear_appearance_mobile_swiped_designs");
                yield return GearAppearanceTouch001(touch, useEquipped, 854);
                Check(!hero.HasEquipmentTransmogSelection001("weapon"), "Actual touch Use Equipped clears stored choice after scroll");
                yield return GearAppearanceSwipe001(touch, modal, 855, true);
                Button lastSlot = StorageButton(modal.transform, "AppearanceSlot_amulet001");
                GearAppearanceVisible001(modal, lastSlot, "Final equipment slot");
                yield return GearAppearanceTouch001(touch, lastSlot, 856);
                Check(modal.SelectedSlot001 == "amulet", "Actual touch can select the final equipment slot");
                // Portrait orientation must block mobile input while keeping the same modal open.
                // The click is sent straight to the toggle through StorageClick, so the check
                // shows the gate also rejects a callback that bypasses touch.
                Screen.SetResolution(390, 844, false);
                yield return Frames(8);
                bool portraitDefault = hero.EquipmentAppearanceDefault001;
                Check(Controls.MobileLandscapeBlocked && EquipmentAppearanceScreen001.Active == modal, "Mobile portrait suspends appearance input while retaining open menu");
                StorageClick(StorageButton(modal.transform, "DefaultAppearanceToggle001"));
                yield return Frames(2);
                Check(hero.EquipmentAppearanceDefault001 == portraitDefault, "Portrait gate rejects even queued underlying toggle callback");
                yield return Shot("gear_appearance_mobile_portrait_gate");
                // Going back to a smaller landscape size must clear the block and keep the same
                // modal instance.
                Screen.SetResolution(640, 360, false);
                yield return Frames(8);
                Check(!Controls.MobileLandscapeBlocked && EquipmentAppearanceScreen001.Active == modal, "Landscape restores same appearance modal");
                GearAppearanceGeometry001(modal, "mobile640-requested");
                yield return Shot("gear_appearance_mobile_small_landscape");
                gamepad = InputSystem.AddDevice<Gamepad>();
                // The right stick is held down for 1.5 seconds of real time, unaffected by
                // Time.timeScale, and then released. The scroll check uses an absolute y above 10,
                // not an offset from the earlier swipe position.
                InputSystem.QueueStateEvent(gamepad, new GamepadState { rightStick = new Vector2(0, -1) });
                yield return new WaitForSecondsRealtime(1.5f);
                InputSystem.QueueStateEvent(gamepad, new GamepadState());
                yield return Frames(3);
                Check(modal.DesignScroll001.content.anchoredPosition.y > 10f, "Actual mobile controller right stick scrolls without focus snapping it back");
                GearAppearanceVisible001(modal, StorageButton(modal.transform, "AppearanceUseEquipped001"), "Controller-scrolled Use Equipped");
                yield return Shot("gear_appearance_mobile_controller_scrolled");
                InputSystem.RemoveDevice(gamepad);
                gamepad = null;
                yield return Frames(3);
                // Back in the mobile modal is tapped through touch, and both the compact inventory
                // and the Inventory mode must survive it.
                yield return GearAppearanceTouch001(touch, StorageButton(modal.transform, "AppearanceBack001"), 857);
                Check(EquipmentAppearanceScreen001.Active == null && mobileInventory != null && mode == GameMode.Inventory, "Mobile Back retains original inventory");
                Check(StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore && Json.Write(Prefs.styleWardrobe) == styleBefore, "All actual modal inputs and rotation preserve items, stats, skills and Style Atelier");
                modal = null;
                useEquipped = null;
                selectedBeforeNavigation = null;
                open = default;
            }
            finally
            {
                // Restoring happens on every exit path, including the early yield breaks and
                // exceptions, but only the devices and the two captured settings are restored
                // here.
                if (gamepad != null) InputSystem.RemoveDevice(gamepad);
                if (touch != null) InputSystem.RemoveDevice(touch);
                InputSystem.RemoveDevice(keyboard);
                Prefs.touchControls = touchBefore;
                Controls.SetBrowserMobile(compactBefore);
            }
            // This line is reached only when the try block runs to its end without a yield break.
            Log("GEAR_APPEARANCE_UI_FIXTURES_COMPLETE; synthetic input and requested resolutions; actual bounds recorded");
        }
    }
}
