/*
 * Runs an end-to-end inventory UI test as a Unity coroutine for every hero kind in
 * EquipmentAppearance001.Heroes, once with PremiumUi001 off ("matched_legacy") and once on
 * ("after"). Input comes from keyboard, mouse, touchscreen and gamepad devices added to the Input
 * System. Before any change it snapshots prefs fields, protected save-file hashes, the Random
 * state, the bot input and, when present, journal diagnostics, then redirects Prefs to a fresh
 * fixture file. The finally block restores all of these and verifies the protected files. Results
 * flow through Check, Shot and the metric helpers into a metrics JSON, a pass/fail log line and
 * the process exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.EventSystems;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Each yield gives Unity frames to process queued input events and rebuild the UI, so the
        /// Check that follows reads the updated state; reordering a yield and its Check would test
        /// stale state.
        /// </summary>
        IEnumerator PremiumUiTests001() {
            yield return Frames(5);
            Log("TEST: premium UI matched legacy/after, all5 portraits, item actions, actual input and bounded details");
            // Kept so the finally block can prove the effective save path was restored exactly.
            string originalPath = Prefs.FilePath;
            Dictionary<System.Reflection.FieldInfo, object> prefsBefore = PremiumCapturePrefs001();
            Dictionary<string, string> protectedFiles = PremiumProtectFiles001(originalPath);
            UnityEngine.Random.State rngBefore = UnityEngine.Random.state;
            BotInput botBefore = Controls.Bot;
            // The journal type is looked up by name, so the test still runs when it is absent: the
            // null-conditional chain then leaves capture, restore and the snapshot null, and the
            // Check before the hero loop passes.
            Type journalType = typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001");
            MethodInfo diagnosticCapture = journalType?.GetMethod("CaptureDiagnostics", BindingFlags.Public | BindingFlags.Static);
            MethodInfo diagnosticRestore = journalType?.GetMethod("RestoreDiagnostics", BindingFlags.Public | BindingFlags.Static);
            object diagnosticBefore = diagnosticCapture?.Invoke(null, null);
            var _ = Prefs.touchControls;
            bool oldMobile = Controls.CompactMobile, oldPremium = PremiumUi001.Enabled;
            string fixtures = Path.Combine(OutDir(), "fixtures");
            Directory.CreateDirectory(fixtures);
            // The "N" Guid format gives 32 hex digits with no hyphens, so each run saves into its
            // own new fixture file instead of the player's save.
            Prefs.UseFile(Path.Combine(fixtures, "premium_ui_" + Guid.NewGuid().ToString("N") + ".json"));
            // These assignments and the ones below give NewGame a fresh profile with no loadouts,
            // progression, story, claims or custom bindings; the finally block restores the
            // captured originals.
            Prefs.loadouts = new Dictionary<string, object>();
            Prefs.campaignProgression = new Dictionary<string, object>();
            Prefs.endgame = new Dictionary<string, object>();
            Prefs.gateway = new Dictionary<string, object>();
            Prefs.styleWardrobe = new Dictionary<string, object>();
            Prefs.gearAppearance = new Dictionary<string, object>();
            Prefs.seeds = new Dictionary<string, object>();
            Prefs.narrative = new Dictionary<string, object>();
            Prefs.claimed = new HashSet<string>();
            Prefs.difficulty = 1; Prefs.hasRun = false; Prefs.infernoUnlocked = false; Prefs.overclockUnlocked = false; Prefs.fullCampaignCompleted = false; Prefs.campaignComplete = false; Prefs.storyLine = Prefs.encounter = Prefs.stage = 0; Prefs.districtMission = ""; Prefs.testCrashBeforeReplace = false; Prefs.cinematic = false; Prefs.pendingStory = ""; Prefs.clickToMove = false; Prefs.pcBindings = new Dictionary<string, object>();
            // With the bot cleared, only the queued device events below drive the game; the
            // original bot is put back in finally.
            Controls.Bot = null;
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>(); Mouse mouse = InputSystem.AddDevice<Mouse>();
            // Held outside the try so the finally block can remove any touchscreen or gamepad
            // still attached if the coroutine stops partway.
            Touchscreen touch = null; Gamepad pad = null;
            try {
                Check(journalType == null || (diagnosticCapture != null && diagnosticRestore != null), "Installed Inferno journal diagnostic state can be captured and restored");
                yield return MenuScrollbarLifecycleChecks003();
                foreach (string kind in EquipmentAppearance001.Heroes) {
                // PendingContinue follows NewGame, and the 16 frames let the game reach Play mode
                // before the hero is checked.
                NewGame(kind); yield return Frames(3);
                menus.PendingContinue();
                yield return Frames(16);
                Check(hero != null && hero.kind == kind && mode == GameMode.Play, kind + " ordinary fresh hero exists");
                // A failed setup is already recorded by the Check above, so the remaining steps
                // for this hero are skipped.
                if (hero == null || hero.kind != kind) continue;
                // Real fixture acquisition and actual repeated Details, every equipped slot.
                hero.godMode = true; hero.level = 30; hero.tree.level = 30; hero.RecalculateEquipment(); hero.hp = hero.maxHp;
                foreach (string t in ItemCatalog.LootKinds(kind)) {
                    string slot = ItemCatalog.Types[t].slot;
                    // Only these seven slots are filled from the loot kinds, so every other slot
                    // is left as it is.
                    if (slot != "head" && slot != "body" && slot != "offhand" && slot != "hands" && slot != "feet" && slot != "belt" && slot != "amulet") continue;
                    // An offhand is skipped while the held weapon is a staff.
                    if (slot == "offhand" && hero.equipped.TryGetValue("weapon", out Item held) && held.kind == "staff") continue;
                    Item fixture = ItemCatalog.Make(t, 2, false, kind, 30, 30);
                    // Equip runs only when AddItem accepted the item, so a refused item is never
                    // equipped.
                    if (hero.AddItem(fixture)) hero.Equip(fixture.uid);
                }
                // Rarities 3 and 4 come from the hero's ring kind in ItemCatalog; 5 and 6 come
                // from EndgameLoot with a fixed seed of 1000 plus rarity, for example 1006 for
                // rarity 6, so the samples repeat from run to run. These stay in the backpack.
                foreach (int rarity in new[] { 3, 4, 5, 6 }) {
                    Item fixture = rarity <= 4 ? ItemCatalog.Make(kind == "lyra" ? "circuit_ring" : (kind == "paladin" ? "oath_signet" : "ring"), rarity, false, kind, 30, 30) :
                        EndgameLoot.Make(kind, 100, new System.Random(1000 + rarity), "", rarity);
                    Check(fixture.rarity == rarity, kind + " factory seeded sample has exact rarity " + rarity);
                    Check(hero.AddItem(fixture), kind + " actual high-rarity fixture acquisition " + rarity);
                }
                // headset is reused for the Details name check and passed to PremiumUiActions001
                // after both UI passes.
                string head = hero.equipped.TryGetValue("head", out Item headset) ? headset.uid : "";
                Check(head.Length > 0, kind + " equipped head item for repeated Details");
                if (head.Length == 0) continue;
                // Item, stat, appearance and binding state is captured as strings, so later checks
                // can prove inspection changed nothing by string equality.
                string owned = StorageOwned(hero), stats = StorageStats(hero), appearance = Json.Write(Prefs.gearAppearance), bindings = Json.Write(Prefs.pcBindings);
                foreach (bool premium in new[] { false, true }) {
                    PremiumUi001.Enabled = premium;
                    string version = premium ? "after" : "matched_legacy";
                    Resume(); Controls.SetBrowserMobile(false); Prefs.touchControls = 2;
                    // A fixed desktop resolution, with eight frames for the layout to settle
                    // before keyboard input.
                    UnityEngine.Screen.SetResolution(2560, 1250, false); yield return Frames(8);
                    yield return PremiumUiKey001(keyboard, Key.I);
                    Check(inventory != null && mode == GameMode.Inventory, kind + " " + version + " keyboard opens desktop Inventory");
                    if (inventory != null) {
                        // Forces the canvas layout now, so the screenshot and the rendered-bounds
                        // lookups below use the final rects.
                        Canvas.ForceUpdateCanvases();
                        yield return Shot("premium_" + version + "_" + kind + "_desktop_inventory", true, false);
                        RectTransform headRect = inventory.transform.Find("Character/Doll/Slot_head") as RectTransform;
                        // The pointer is placed at the centre of the head slot's rendered bounds;
                        // the three-frame wait runs even when the slot is not found.
                        if (headRect != null) InputSystem.QueueStateEvent(mouse, new MouseState { position = Hud.RenderedBounds(headRect).center }); yield return Frames(3);
                        if (premium) {
                            Check(inventory.HighlightedItemUid018 == head && inventory.Highlight018 != null && inventory.Highlight018.Visible, kind + " mouse hover visibly frames the complete equipped item");
                            Check(inventory.Highlight018 != null && inventory.Highlight018.Target != null && inventory.Highlight018.Target.IsChildOf(headRect), kind + " item hover frame follows item bounds, not one grid cell");
                            Check(inventory.Highlight018 != null && !inventory.Highlight018.BlocksRaycasts, kind + " item highlight never consumes clicks or scrolling");
                            PremiumUiBounds001(inventory.PremiumCharacter001, kind + " desktop character");
                            PremiumUiBounds001(inventory.PremiumStorage001, kind + " desktop storage");
                            PremiumUiBounds001(inventory.PremiumDetail001, kind + " desktop Details");
                            // headset is non-null here because a non-empty head uid means the
                            // TryGetValue above succeeded.
                            Check(inventory.PremiumDetailText001.text.Contains(headset.name), kind + " desktop complete head item name");
                            Check(inventory.PremiumDetailScroll001 != null && inventory.PremiumDetailText001.text.Contains("PRIMARY STATS"), kind + " desktop long details have grouped scroll content");
                            PremiumCommonDetailsFit004(inventory.PremiumDetailScroll001, inventory.PremiumDetailText001, kind + " 2560 desktop head");
                        }
                        // These checks exercise the actual backpack grid, not only the
                        // equipped paper-doll slots: hover chrome must surround every
                        // owned cell of a moving multi-cell item, then clear when the
                        // pointer leaves all inventory item bounds.
                        if (premium) {
                            Item bagFocus018 = null;
                            // The first backpack item spanning more than one cell in either
                            // direction is chosen, so the hover frame must cover several cells.
                            foreach (Item candidate in hero.backpack) if (candidate.w > 1 || candidate.h > 1) { bagFocus018 = candidate; break; }
                            Check(bagFocus018 != null, kind + " multi-cell item exists for real hover check");
                            RectTransform bagRect018 = bagFocus018 == null ? null : inventory.ItemFocusRect018(bagFocus018.uid);
                            if (bagRect018 != null) {
                                InputSystem.QueueStateEvent(mouse, new MouseState { position = Hud.RenderedBounds(bagRect018).center });
                                yield return Frames(3);
                                Check(inventory.HighlightedItemUid018 == bagFocus018.uid && inventory.Highlight018.Target == bagRect018, kind + " mouse hover highlights the entire multi-cell backpack item");
                                yield return Shot("premium_after_" + kind + "_desktop_backpack_hover018", true, false);
                                // In Input System screen coordinates the origin is bottom-left, so
                                // (4, height-4) is the top-left corner, away from any item.
                                InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(4f, Screen.height - 4f) });
                                yield return Frames(3);
                                Check(inventory.HighlightedItemUid018.Length == 0 && !inventory.Highlight018.Visible, kind + " item highlight clears when cursor leaves inventory items");
                                // The pointer returns to the head slot so the compact regression
                                // starts from the same hover state as the checks above.
                                InputSystem.QueueStateEvent(mouse, new MouseState { position = Hud.RenderedBounds(headRect).center });
                                yield return Frames(3);
                            }
                            yield return PremiumCompactRegression003(keyboard, mouse, kind, head);
                            bagFocus018 = null;
                        }
                        yield return Shot("premium_" + version + "_" + kind + "_desktop_head_details", true, false);
                        // Desktop build time is not measured, so 0 is recorded.
                        PremiumUiMetric001(kind, version + "/desktop", 0d);
                        yield return PremiumUiFrameMetric001(kind, version + "/desktop");
                        Vector2 before = hero.Position;
                        yield return PremiumUiKey001(keyboard, Key.W);
                        // W is a movement key, so an unchanged position proves the open inventory
                        // took the input without moving the hero or touching items.
                        Check(hero.Position == before && StorageOwned(hero) == owned && StorageStats(hero) == stats, kind + " inspection blocks movement and preserves item/stat state");
                        yield return PremiumUiKey001(keyboard, Key.I);
                        Check(mode == GameMode.Play, kind + " keyboard closes Inventory");
                        // The mobile pass uses browser-mobile mode and a new touchscreen, which is
                        // removed once both phone sizes are done.
                        Controls.SetBrowserMobile(true); Prefs.touchControls = 0; touch = InputSystem.AddDevice<Touchscreen>();
                        foreach (Vector2Int size in new[] { new Vector2Int(844, 390), new Vector2Int(640, 360) }) {
                            Screen.SetResolution(size.x, size.y, false); yield return Frames(8);
                            // Times only the synchronous ShowInventory call; a 0.0042 s difference
                            // is recorded as 4.2 ms.
                            double buildStart = Time.realtimeSinceStartupAsDouble;
                            ShowInventory();
                            double buildMs = (Time.realtimeSinceStartupAsDouble - buildStart) * 1000.0;
                            yield return Frames(4);
                            // Snapshotted after the panel is built, so the later RNG comparison
                            // covers only the touch and Details interactions.
                            UnityEngine.Random.State panelRng = UnityEngine.Random.state;
                            string context = kind + "/" + version + "/" + size.x + "x" + size.y;
                            PremiumUiMobileGeometry001(context);
                            if (mobileInventory != null) {
                                // Buttons are found by their storage identifier, here the item
                                // prefix followed by the head uid.
                                Button itemButton = StorageButton(mobileInventory.transform, "Inventory:item:" + head);
                                yield return PremiumUiTap001(touch, itemButton == null ? null : itemButton.transform as RectTransform);
                                Check(mobileInventory.SelectedId == head, context + " real touch selects equipped head");
                                Check(mobileInventory.HighlightedItemUid018 == head && mobileInventory.Highlight018 != null && mobileInventory.Highlight018.Visible,
                                    context + " selected touch item has a visible full-tile highlight");
                                Check(mobileInventory.Highlight018 != null && mobileInventory.Highlight018.Target == itemButton.transform,
                                    context + " touch highlight uses the actual selected tile");
                                yield return Shot("premium_" + version + "_" + kind + "_mobile_" + size.x + "x" + size.y, true, false);
                                Button inspect = StorageButton(mobileInventory.transform, "Inventory:details");
                                // Details opens and closes three times; each pass must keep the
                                // head selected and stay in Inventory mode, and only the first
                                // pass is captured.
                                for (int repeat = 0; repeat < 3; repeat++) {
                                    yield return PremiumUiTap001(touch, inspect.transform as RectTransform);
                                    Check(mobileInventory.Inspecting, context + " real Details opens repeat=" + repeat);
                                    PremiumUiMobileGeometry001(context + "/details" + repeat);
                                    if (repeat == 0) yield return Shot("premium_" + version + "_" + kind + "_details_" + size.x + "x" + size.y, true, false);
                                    Button z = StorageButton(mobileInventory.transform, "Inventory:detail:close");
                                    yield return PremiumUiTap001(touch, z.transform as RectTransform);
                                    Check(!mobileInventory.Inspecting && mode == GameMode.Inventory && mobileInventory.SelectedId == head, context + " Details closes without losing selection");
                                }
                                Check(StorageOwned(hero) == owned && StorageStats(hero) == stats && Json.Write(Prefs.gearAppearance) == appearance &&
                                    Json.Write(Prefs.pcBindings) == bindings && UnityEngine.Random.state.Equals(panelRng), context + " UI preserves item IDs, stats, appearance, bindings and gameplay RNG during inspection");
                                PremiumUiMetric001(kind, context, buildMs);
                                yield return PremiumUiFrameMetric001(kind, context);
                                // Controller checks run only in the premium pass at the 844-wide
                                // size.
                                if (premium && size.x == 844) {
                                    pad = InputSystem.AddDevice<Gamepad>(); yield return Frames(3);
                                    // A press state followed by an empty state acts as one tap of
                                    // D-pad right, which should move selection while staying
                                    // inside the mobile inventory.
                                    InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.DpadRight, true)); yield return Frames(2);
                                    InputSystem.QueueStateEvent(pad, new GamepadState()); yield return Frames(2);
                                    GameObject at = EventSystem.current?.currentSelectedGameObject;
                                    Check(at != null && at.transform.IsChildOf(mobileInventory.transform), context + " real controller navigation stays in mobile Inventory");
                                    // The first queued controller B closes Details only; an
                                    // empty queued state then releases the button.
                                    mobileInventory.Select(head);
                                    mobileInventory.OpenDetails();
                                    yield return Frames(3);
                                    InputSystem.QueueStateEvent(pad, new GamepadState().WithButton(GamepadButton.East, true));
                                    yield return Frames(2);
                                    Check(!mobileInventory.Inspecting && mode == GameMode.Inventory, context + " first queued controller B closes Details only");
                                    InputSystem.QueueStateEvent(pad, new GamepadState());
                                    yield return Frames(2);
                                    yield return Shot("premium_after_" + kind + "_controller_details_back", true, false);
                                    InputSystem.RemoveDevice(pad); pad = null; yield return Frames(3);
                                }
                                // Mode is set back to Play before the next size so ShowInventory
                                // starts from gameplay.
                                CloseInventory(); mode = GameMode.Play; yield return Frames(3);
                            }
                        }
                        InputSystem.RemoveDevice(touch); touch = null;
                    }
                }
                // A separate touchscreen for the item-action checks, also stored in touch so
                // finally can remove it.
                Touchscreen actionTouch; touch = actionTouch = InputSystem.AddDevice<Touchscreen>();
                yield return PremiumUiActions001(actionTouch, headset);
                InputSystem.RemoveDevice(touch); touch = null;
                headset = null;
                }
                // Shared-screen checks run once, after every hero has been tested.
                yield return PremiumUiSharedScreens001(keyboard);
            } finally {
                if (pad != null) InputSystem.RemoveDevice(pad);
                if (touch != null) InputSystem.RemoveDevice(touch);
                InputSystem.RemoveDevice(keyboard); InputSystem.RemoveDevice(mouse);
                // Tears down the UI, level, companion and menus before prefs are restored, leaving
                // the game in Menu mode.
                CloseInventory(); ClearLevel(); companion = null; menus.Clear();
                mode = GameMode.Menu; FarmingActive = false; saveDirty = false;
                // The captured fields are static, so they are written back through reflection with
                // a null target.
                foreach (var pair in prefsBefore) pair.Key.SetValue(null, pair.Value);
                // Restore is skipped when the journal type was not found, because the method and
                // snapshot are then null.
                diagnosticRestore?.Invoke(null, new object[] { diagnosticBefore });
                PremiumUi001.Enabled = oldPremium; Controls.SetBrowserMobile(oldMobile); Controls.Bot = botBefore; UnityEngine.Random.state = rngBefore;
                Check(Prefs.FilePath == originalPath, "Premium fixture restores exact effective save path including private override");
                // Each protected file's hash must match the one taken before the test began.
                foreach (var pair in protectedFiles) Check(pair.Value == PremiumFileHash001(pair.Key), "Premium original/test/real sidecar unchanged " + pair.Key);
                // Any file in a protected directory whose name starts with a protected prefix must
                // have existed at the start, proving the fixture added no sidecar beside the real
                // save.
                foreach (string protectedPath in PremiumProtectedPrefixes001(originalPath)) {
                    if (Directory.Exists(Path.GetDirectoryName(protectedPath))) foreach (string after in Directory.GetFiles(Path.GetDirectoryName(protectedPath), Path.GetFileName(protectedPath) + "*"))
                        Check(protectedFiles.ContainsKey(after), "Premium fixture created no protected sidecar " + after);
                }
            }
            // Written after finally, so metrics are saved once cleanup and the file checks have
            // run.
            File.WriteAllText(Path.Combine(OutDir(), "premium_ui_metrics.json"), Json.Write(new Dictionary<string, object> { ["captures"] = premiumMetrics001, ["limits"] = "Native queued-input presentation fixture only; screenshots require direct review. No physical Backbone/Safari/browser/human gameplay/performance acceptance implied." }));
            Log(failures == 0 ? "PREMIUM_UI_TEST_PASS" : "PREMIUM_UI_TEST_FAIL failures=" + failures);
            // Exits with code 1 when any Check failed and 0 otherwise.
            log?.Close(); UnityEngine.Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// With lastMatch set, it first clicks "NEXT PAGE" until no such button exists or it is
        /// disabled, then takes the last button whose label starts with prefix; otherwise it takes
        /// the first match. The button is invoked only when it exists and is interactable.
        /// </summary>
        void ClickHubChoice(string prefix, bool lastMatch = false) {
            if (lastMatch) while (true) {
                Button nextButton = null; foreach (Button b in menus.GetComponentsInChildren<Button>()) { Text label = b.GetComponentInChildren<Text>(); if (label != null && label.text == "NEXT PAGE") { nextButton = b; break; } }
                if (nextButton == null) break; Check(nextButton.interactable, "Actual vendor next-page action available"); if (!nextButton.interactable) break; nextButton.onClick.Invoke();
            }
            Button found = null;
            foreach (Button b in menus.GetComponentsInChildren<Button>()) {
                Text label = b.GetComponentInChildren<Text>();
                if (label != null && label.text.StartsWith(prefix, StringComparison.Ordinal)) { found = b; if (!lastMatch) break; }
            }
            Check(found != null && found.interactable, "Actual hub action available: " + prefix);
            if (found != null && found.interactable) found.onClick.Invoke();
        }

        /// <summary>
        /// Serializes the story-related prefs into one JSON string, so two checkpoints can be
        /// compared with plain string equality.
        /// </summary>
        string HubStoryCheckpoint() {
            return Json.Write(new Dictionary<string, object> {
                ["stage"] = Prefs.stage, ["encounter"] = Prefs.encounter, ["pending"] = Prefs.pendingStory, ["line"] = Prefs.storyLine,
                ["mission"] = Prefs.districtMission, ["narrative"] = Prefs.narrative, ["prologue"] = Prefs.prologueSeen, ["seeds"] = Prefs.seeds
            });
        }

        /// <summary>
        /// Uppercases every menu label and flags a leak if any contains one of the listed phrases;
        /// the hub also needs an empty pending story, empty narrative and no pickup keyed
        /// "hub_hero_".
        /// </summary>
        void PreviewHubNoSpoilers(string context) {
            bool leak = false;
            foreach (Text text in menus.GetComponentsInChildren<Text>()) {
                string value = text.text.ToUpperInvariant();
                foreach (string word in new[] { "CHAOS IS DEAD", "ARCADE CROWN", "PURGE ROUTE", "BUILD FARM", "INFERNO PROTOCOL", "KAREN", "SAM IS", "CAMPAIGN LOCATION" }) leak |= value.Contains(word);
            }
            Check(!leak && Prefs.pendingStory.Length == 0 && PreviewNarrativeEmpty(Prefs.narrative), context + " has no story dialogue or progression");
            Check(!pickups.Exists((Pickup p) => p != null && p.key.StartsWith("hub_hero_")), context + " has no story teammate roster");
        }

        /// <summary>
        /// Builds one row per backpack and stash item ("backpack/uid/json") and per equipped slot
        /// ("head/uid/json"), then sorts them ordinally, so item order in the snapshot does not
        /// change the signature while any item or slot change does.
        /// </summary>
        string HubVendorGearSignature(Dictionary<string, object> snapshot) {
            List<string> rows = new List<string>();
            foreach (string key in new[] { "backpack", "stash" })
                foreach (object o in J.Arr(snapshot, key)) rows.Add(key + "/" + J.S(J.Obj(o), "uid", "") + "/" + Json.Write(o));
            foreach (KeyValuePair<string, object> pair in J.Obj(snapshot, "equipped")) rows.Add(pair.Key + "/" + J.S(J.Obj(pair.Value), "uid", "") + "/" + Json.Write(pair.Value));
            rows.Sort(StringComparer.Ordinal); return Json.Write(rows);
        }
    }
}
