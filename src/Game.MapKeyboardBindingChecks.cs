/*
 * Coroutine check that feeds simulated keyboard events through the Unity Input System to test the
 * full-map action under both PC control schemes, WASD and Point & Click. It snapshots the binding,
 * scheme and touch preferences, clears them so defaults apply, and restores them in the finally
 * block. For each scheme it checks that M opens and closes the map from Play and that holding M
 * changes nothing. When menusAndBindings is set, it also checks map entry from the Pause menu,
 * rebinding through the Controls screen, that the rebound key is ignored in other modes, and that
 * the per-scheme overrides survive a save and reload. Key presses go through MapKeyboardState, and
 * each press is followed by an all-released state so the next call is a fresh press.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik {
	public partial class Game {
		/// <summary>
		/// context only prefixes check messages; with menusAndBindings false each scheme stops
		/// after the basic open, held and close checks.
		/// </summary>
		IEnumerator MapKeyboardBindingChecks(string context, bool menusAndBindings) {
			// A real device is added so input arrives as Input System state events; the finally
			// block removes it.
			var keyboard = InputSystem.AddDevice<Keyboard>();
			// These four values are restored in the finally block, even if a check or yield
			// throws.
			var bindings = Prefs.pcBindings;
			var wasd = Prefs.clickToMove;
			var mobileControls = Controls.CompactMobile;
			var touchControls = Prefs.touchControls;
			try {
				// An empty override table makes every action fall back to its default, so M is
				// expected for the map.
				Prefs.pcBindings = new Dictionary<string, object>();
				// Touch settings are pinned and touch move and attack state cleared, so only
				// keyboard events can move the hero or act.
				Prefs.touchControls = 2;
				Controls.SetBrowserMobile(false);
				Controls.Touch.move = Vector2.zero;
				Controls.Touch.attacking = false;
				Controls.Touch.lastTouch = -100f;
				Check((int)Act.Map == 21, "Map appends after existing action IDs");
				// false runs the WASD scheme and true runs Point & Click, as the value assigned to
				// clickToMove.
				foreach (var keyboardMode in new[] { false, true }) {
					Prefs.clickToMove = keyboardMode;
					var scheme = keyboardMode ? "Point & Click" : "WASD";
					Check(PcBindings.Get(Act.Map) == "Key:M", context + " " + scheme + " defaults to M independently");
					Resume();
					yield return Frames(3);
					// W is held with M so the next check can show that held movement does not
					// reach the hero while the map is open.
					MapKeyboardState(keyboard, Key.M, Key.W);
					var opened = MapScreen.Active;
					Check(opened && opened.ReturnToPlay && mode == GameMode.Pause, context + " " + scheme + " real M opens the full map from Play");
					FullMapChecks(context + " keyboard " + scheme);
					var mapHero = hero.Position;
					yield return Frames(2);
					// The same held state is sent again, so it is not a new press and must neither
					// close the map nor move the hero.
					MapKeyboardState(keyboard, Key.M, Key.W);
					Check(MapScreen.Active == opened && mode == GameMode.Pause && hero.Position == mapHero,
						context + " " + scheme + " held M neither closes the map nor leaks held movement");
					if (menusAndBindings) {
						yield return Shot("map_keyboard_" + (keyboardMode ? "point_click" : "wasd"), true, false);
					}
					// Releasing first makes the next M a new press, which toggles the map closed.
					MapKeyboardState(keyboard);
					MapKeyboardState(keyboard, Key.M);
					Check(!MapScreen.Active && mode == GameMode.Play, context + " " + scheme + " next M returns to Play");
					MapKeyboardState(keyboard);
					yield return Frames(2);
					if (!menusAndBindings) {
						continue;
					}
					// A map opened from the Pause menu must close back to Pause on both M and
					// Escape, not return to Play.
					foreach (var entry in new[] { Key.M, Key.Escape }) {
						var pauseEntry = entry;
						ShowPause();
						Button mapButton = null;
						// The button is found by its visible label, so a renamed label makes this
						// check fail.
						foreach (var button in menus.GetComponentsInChildren<Button>()) {
							var label = button.GetComponentInChildren<Text>();
							if (label != null && label.text == "MAP") {
								mapButton = button;
								break;
							}
						}
						Check(mapButton != null, scheme + " actual Pause map button exists");
						if (mapButton != null) {
							mapButton.onClick.Invoke();
						}
						yield return Frames(2);
						MapKeyboardState(keyboard, pauseEntry);
						Check(!MapScreen.Active && mode == GameMode.Pause, scheme + " Pause-entry " + pauseEntry + " preserves Pause return");
						MapKeyboardState(keyboard);
					}
					// Integer division by 8 turns the action's position into a page number;
					// position 21 gives page 2.
					var index = Array.IndexOf(PcBindings.ActiveActions, Act.Map) / 8;
					menus.ShowControls(true, index);
					yield return Frames(3);
					var fullMapShown = false;
					foreach (var text in menus.GetComponentsInChildren<Text>()) {
						fullMapShown |= text.text == "Full map";
					}
					Button bindingButton = null;
					foreach (var button in menus.GetComponentsInChildren<Button>()) {
						var label = button.GetComponentInChildren<Text>();
						if (label != null && label.text == "M") {
							bindingButton = button;
							break;
						}
					}
					Check(fullMapShown && bindingButton != null, scheme + " Controls shows Full map and its M binding");
					MapKeyboardState(keyboard, Key.M);
					Check(!MapScreen.Active && mode == GameMode.Pause, scheme + " M does not open a map over Controls");
					MapKeyboardState(keyboard);
					if (bindingButton != null) {
						bindingButton.onClick.Invoke();
					}
					yield return Frames(3);
					// Different keys per scheme let the reload check show that the two overrides
					// are stored separately.
					var rebound = keyboardMode ? Key.F9 : Key.F8;
					MapKeyboardState(keyboard, rebound);
					Check(!PcBindings.Capturing && PcBindings.Get(Act.Map) == "Key:" + rebound && !MapScreen.Active,
						scheme + " actual binding capture assigns the map key without opening a map");
					MapKeyboardState(keyboard);
					Resume();
					yield return Frames(3);
					MapKeyboardState(keyboard, Key.M);
					Check(!MapScreen.Active && mode == GameMode.Play, scheme + " replaced M no longer opens the map");
					MapKeyboardState(keyboard);
					MapKeyboardState(keyboard, rebound);
					Check(MapScreen.Active && mode == GameMode.Pause, scheme + " rebound key opens the actual map");
					MapKeyboardState(keyboard);
					MapKeyboardState(keyboard, rebound);
					Check(!MapScreen.Active && mode == GameMode.Play, scheme + " rebound key closes the actual map");
					MapKeyboardState(keyboard);
					// The rebound key is pressed in each non-Play screen and must leave that
					// screen open without opening the map.
					ShowInventory();
					yield return Frames(2);
					MapKeyboardState(keyboard, rebound);
					Check(mode == GameMode.Inventory && !MapScreen.Active, scheme + " map key leaves inventory intact");
					MapKeyboardState(keyboard);
					ShowSkills();
					yield return Frames(2);
					MapKeyboardState(keyboard, rebound);
					Check(mode == GameMode.Skills && !MapScreen.Active, scheme + " map key leaves skills intact");
					MapKeyboardState(keyboard);
					ShowMenu();
					yield return Frames(2);
					MapKeyboardState(keyboard, rebound);
					Check(this.mode == GameMode.Menu && !MapScreen.Active, scheme + " map key leaves the main menu intact");
					MapKeyboardState(keyboard);
					menus.ShowSelect();
					yield return Frames(2);
					MapKeyboardState(keyboard, rebound);
					Check(this.mode == GameMode.Select && !MapScreen.Active, scheme + " map key leaves hero selection intact");
					MapKeyboardState(keyboard);
					menus.ShowPreviewMenu(true);
					yield return Frames(2);
					MapKeyboardState(keyboard, rebound);
					Check(EndgamePreviewMenu.Active && !EndgamePreview.Active && this.mode == GameMode.Menu && !MapScreen.Active,
					scheme + " map key leaves the endgame chooser intact without starting a profile");
					MapKeyboardState(keyboard);
				}
				if (menusAndBindings) {
					// After saving, the in-memory table is emptied before Load, so the check below
					// can pass only if the values were read from the save.
					Prefs.Save(false);
					Check(Prefs.LastSaveSucceeded, "Map overrides write to the isolated native test save");
					Prefs.pcBindings = new Dictionary<string, object>();
					Prefs.Load();
					// The two lookups differ only in their last argument and are expected to
					// return F8 and F9.
					Check(PcBindings.Get(Act.Map, false, false) == "Key:F8"
						&& PcBindings.Get(Act.Map, false, true) == "Key:F9",
						"Independent WASD and Point & Click map overrides survive actual save/reload");
					foreach (var keyboardMode in new[] { false, true }) {
						Prefs.clickToMove = keyboardMode;
						Resume();
						yield return Frames(3);
						MapKeyboardState(keyboard, keyboardMode ? Key.F9 : Key.F8);
						Check(MapScreen.Active && mode == GameMode.Pause,
							"Reloaded " + PcBindings.SchemeName + " binding opens the full map with real keyboard input");
						MapKeyboardState(keyboard);
						MapKeyboardState(keyboard, keyboardMode ? Key.F9 : Key.F8);
						Check(!MapScreen.Active && mode == GameMode.Play,
							"Reloaded " + PcBindings.SchemeName + " binding closes back to Play");
						MapKeyboardState(keyboard);
					}
				}
			} finally {
				// An all-up state is queued and applied before removal, so no key stays pressed
				// for later code.
				InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
				InputSystem.Update();
				InputSystem.RemoveDevice(keyboard);
				Prefs.pcBindings = bindings;
				Prefs.clickToMove = wasd;
				Prefs.touchControls = touchControls;
				Controls.SetBrowserMobile(mobileControls);
				// Controls is ticked once after the browser-mobile flag is restored.
				Controls.Tick();
				Resume();
				mode = GameMode.Pause;
				menus.Clear();
				// Saving again writes the restored preferences over the test overrides saved
				// earlier.
				if (menusAndBindings) {
					Prefs.Save(false);
				}
			}
			// Reached only when the coroutine runs to the end without an exception.
			Log("MAP_KEYBOARD_CHECKED " + context + " real keyboard events, both PC profiles, preserved map return");
		}
	}
}
