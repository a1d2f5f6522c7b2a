/*
 * Runs in-game storage upgrade checks as a coroutine. For each of five hero kinds it buys all six
 * backpack and stash tiers and restores the hero from disk. It then exercises legacy, corrupt and
 * malformed saves and failed or interrupted save writes, and drives the real inventory, vendor and
 * mobile buttons at several resolutions, recording results through Check and screenshots through
 * Shot. The coroutine keeps the save path and touch and crash-injection settings and puts them
 * back in a finally block, then runs the side-op storage checks and quits with exit code 1 if any
 * failure was counted. Story-capture helpers jump through cutscene lines, parse capture arguments,
 * install a synthetic Bot input and compare hint captions with the declared input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Presses a button by invoking its onClick listeners directly, so the same handlers run as for
    /// a click without pointer events; a null button is ignored here.
    /// </summary>
    private void StorageClick(Button button) {
        if (button != null) button.onClick.Invoke();
    }

    /// <summary>
    /// Buys every storage tier for one hero kind and proves each purchase charges one price, raises
    /// capacity, leaves skills, stats and owned items untouched, saves at once and survives a fresh
    /// disk restore. Level 10 and an upgraded core give a nonzero skill allocation, so the
    /// unchanged-skills checks compare something real.
    /// </summary>
    private void StorageAllTiers(string kind) {
        hero.tree.level = hero.level = 10;
        Check(hero.tree.UpgradeCore(0), kind + " prepares nonzero skill allocation");
        hero.RecalculateEquipment();
        // 30000 gold covers all six tiers: 500+1500+3500 for the backpack plus 1000+3000+6000 for
        // the stash is 15500, leaving 14500.
        hero.gold = 30000;
        // Snapshot strings taken before any purchase; every tier is compared against them.
        string owned = StorageOwned(hero), stats = StorageStats(hero);
        int points = hero.tree.Points(), spent = hero.tree.Spent(), expected = hero.gold;
        int[] prices = {500, 1500, 3500}, storePrices = {1000, 3000, 6000};
        // Backpack tiers (stash false) are bought first, then stash tiers, each in order 1 to 3,
        // because Cost is checked against the i-th scheduled price.
        foreach (bool stash in new[] {false, true}) for (int i = 0; i < 3; i++) {
            int price = (stash ? storePrices : prices)[i];
            Check(StorageUpgrades.Cost(hero, stash) == price, kind + " scheduled storage cost " + stash + " tier " + (i + 1));
            string message;
            Check(StorageUpgrades.TryBuy(hero, stash, out message), kind + " purchases " + stash + " tier " + (i + 1) + " " + message);
            expected -= price;
            Check(hero.gold == expected && StorageUpgrades.Tier(hero, stash) == i + 1, kind + " exactly one gold charge and tier");
            // Expected capacity: backpack 40 + 10 per tier gives 50, 60, 70; stash 100 + 20 per
            // tier gives 120, 140, 160.
            Check(StorageUpgrades.Capacity(hero, stash) == (stash ? 100 + 20 * (i + 1) : 40 + 10 * (i + 1)), kind + " actual capacity grows");
            Check(hero.tree.Points() == points && hero.tree.Spent() == spent && StorageStats(hero) == stats,
                kind + " storage never changes skills or combat stats");
            Check(StorageOwned(hero) == owned, kind + " upgrade preserves all equipment/items/UIDs/stats/positions");
            Check(Prefs.LastSaveSucceeded, kind + " purchase immediately persists");
        }
        // After all six purchases 30000 - 15500 = 14500 gold should remain; the message states the
        // total spent, the check the balance left.
        Check(expected == 14500, kind + " total six-tier spend is 15,500 gold");
        string extra;
        // A fourth attempt on each storage must fail with gold unchanged and the tier still 3.
        foreach (bool stash in new[] {false, true}) Check(!StorageUpgrades.TryBuy(hero, stash, out extra) && hero.gold == expected && StorageUpgrades.Tier(hero, stash) == 3,
            kind + " max-tier attempts never charge");
        Check(File.Exists(Prefs.FilePath), kind + " isolated save exists");
        // Clearing the cached loadouts before Load makes the restore below read the file rather
        // than memory.
        Prefs.loadouts.Clear(); Prefs.Load();
        // A separate Hero is built and restored from the loaded data, so a fresh object is
        // compared with the live hero's snapshots; it is destroyed afterwards.
        var restored = new GameObject("StorageDiskRestore_" + kind).AddComponent<Hero>();
        restored.Setup(this, kind);
        restored.Restore(J.Obj(Prefs.loadouts, kind));
        Check(restored.backpackUpgrade == 3 && restored.stashUpgrade == 3 && restored.gold == expected,
            kind + " new hero disk restore preserves purchases and gold");
        Check(StorageOwned(restored) == owned && StorageStats(restored) == stats,
            kind + " new hero disk restore preserves owned gear and skill allocation");
        StoragePlaced(restored, kind + " disk restore");
        Destroy(restored.gameObject);
        Log("STORAGE_TIERS " + kind + " 40→70 / 100→160; six purchases; 15,500 gold; disk restore checked");
    }

    /// <summary>
    /// Exercises restore of saves without storage fields, rejected purchases, capacity limits,
    /// over-capacity legacy data, and corrupted and malformed item records. Each save is built by a
    /// Json write/parse round trip so edits do not touch the hero's own snapshot objects.
    /// </summary>
    private void StorageLegacyChecks() {
        var legacy = J.Obj(Json.Parse(Json.Write(hero.Snapshot())));
        // Removing these three keys makes the snapshot look like a save written without storage
        // upgrade data.
        legacy.Remove("backpack_upgrade"); legacy.Remove("stash_upgrade"); legacy.Remove("storage_recovery_rows");
        hero.Restore(legacy);
        // 4 backpack rows and 10 stash rows at ten columns are the base 40 and 100 cells.
        Check(hero.BackpackCapacityRows == 4 && hero.StashCapacityRows == 10, "Legacy save defaults to original storage capacities");
        string owned = StorageOwned(hero);
        hero.Restore(J.Obj(Json.Parse(Json.Write(legacy))));
        Check(StorageOwned(hero) == owned, "Legacy valid save preserves items, UID, stat and position data");
        // 499 is one below the first backpack price of 500, so the message must report 1 more
        // gold; 999 is likewise one below the first stash price of 1000.
        hero.gold = 499; string message;
        Check(!StorageUpgrades.TryBuy(hero, false, out message) && hero.gold == 499 && hero.backpackUpgrade == 0 && message.Contains("1 more"), "One gold short cannot buy or change tier");
        hero.gold = 999;
        Check(!StorageUpgrades.TryBuy(hero, true, out message) && hero.gold == 999 && hero.stashUpgrade == 0, "Stash insufficient currency leaves everything unchanged");

        hero.backpack.Clear(); hero.stash.Clear();
        // Forty probe items fill the base 4x10 backpack; the forty-first must be rejected, and
        // that same object is added again after the upgrade.
        for (int i = 0; i < 40; i++) Check(hero.AddItem(StorageProbe(i, "storage_bag_")), "Base bag accepts cell " + i);
        var extra = StorageProbe(40, "storage_bag_"); Check(!hero.AddItem(extra), "Full base backpack rejects another item without losing it");
        hero.gold = 500; Check(StorageUpgrades.TryBuy(hero, false, out message) && hero.gold == 0, "Buying first bag tier costs exactly 500 gold");
        // After tier 1 the backpack has 5 rows, so the rejected item lands on row index 4.
        Check(hero.AddItem(extra) && extra.at.y == 4, "Purchased fifth row is actually usable");
        // Column 10 lies past the last of ten columns (0 to 9) and row 5 past the last of five
        // rows (0 to 4), so both moves must fail.
        Check(!hero.MoveItem(extra.uid, "backpack", new Vector2Int(10, 0)) && !hero.MoveItem(extra.uid, "backpack", new Vector2Int(0, 5)),
            "Storage movement rejects x/y outside upgraded bounds");
        StoragePlaced(hero, "expanded bag");

        var overCap = J.Obj(Json.Parse(Json.Write(legacy)));
        var backpack = new List<object>(); var stash = new List<object>();
        // Items are laid out ten per row: 70 bag items fill rows 0 to 6 and 160 stash items rows 0
        // to 15, well beyond the base 4 and 10 rows.
        for (int i = 0; i < 70; i++) { var item = StorageProbe(i, "storage_legacy_bag_"); item.at = new Vector2Int(i % 10, i / 10); backpack.Add(item.ToData()); }
        for (int i = 0; i < 160; i++) { var item = StorageProbe(i, "storage_legacy_stash_"); item.at = new Vector2Int(i % 10, i / 10); stash.Add(item.ToData()); }
        overCap["backpack"] = backpack; overCap["stash"] = stash; hero.Restore(overCap);
        // All 70 + 160 = 230 items must be kept while paid tiers stay at 0; extra space comes from
        // storageRecoveryRows, and the backpack keeps its base 4 rows.
        Check(hero.backpack.Count + hero.stash.Count == 230 && hero.backpackUpgrade == 0 && hero.stashUpgrade == 0,
            "Over-cap legacy save retains all 230 owned items without granting paid tiers");
        Check(hero.storageRecoveryRows > 0 && hero.BackpackCapacityRows == 4, "Only actual legacy overflow receives stash recovery rows");
        StoragePlaced(hero, "legacy overflow");

        var corrupt = J.Obj(Json.Parse(Json.Write(overCap)));
        // Out-of-range tier and recovery values; the check below expects -999 to end at 0, 999 at
        // the top tier 3, and int.MaxValue recovery rows to stay under 20.
        corrupt["backpack_upgrade"] = -999; corrupt["stash_upgrade"] = 999; corrupt["storage_recovery_rows"] = int.MaxValue;
        var healths = new List<int>();
        // Every record gets the same uid and an impossible position and size, but its health is
        // recorded first, so each item's survival is proven by the sorted list of health values.
        foreach (var list in new[] {J.Arr(corrupt, "backpack"), J.Arr(corrupt, "stash")}) foreach (var row in list) {
            var d = J.Obj(row); healths.Add(J.I(d, "health", 0));
            d["at"] = new List<object> {int.MaxValue, UnknownSlot}; d["uid"] = "duplicate_uid"; d["w"] = -200; d["h"] = int.MaxValue;
        }
        hero.Restore(corrupt);
        var restoredHealths = new List<int>();
        foreach (var item in hero.backpack) restoredHealths.Add(item.health);
        foreach (var item in hero.stash) restoredHealths.Add(item.health);
        // Sorting both lists makes the comparison independent of where restore places each
        // repaired item.
        healths.Sort(); restoredHealths.Sort();
        Check(string.Join(",", restoredHealths) == string.Join(",", healths),
            "Corrupt geometry/UID save preserves every valid item's rolled health");
        Check(hero.backpackUpgrade == 0 && hero.stashUpgrade == 3 && hero.storageRecoveryRows < 20,
            "Corrupt tiers clamp and huge recovery metadata cannot allocate huge grids");
        StoragePlaced(hero, "corrupt save repaired");

        var empty = J.Obj(Json.Parse(Json.Write(legacy)));
        // With no items at all, even a huge recovery-row value must give 0 rows and the base
        // 10-row stash.
        empty["backpack"] = new List<object>(); empty["stash"] = new List<object>(); empty["storage_recovery_rows"] = int.MaxValue;
        hero.Restore(empty);
        Check(hero.storageRecoveryRows == 0 && hero.StashCapacityRows == 10, "Empty save cannot mint recovery capacity from metadata");
        var malformed = J.Obj(Json.Parse(Json.Write(legacy)));
        // A string where an array belongs, plus a null entry and an unknown kind in the stash;
        // only the one probe item built by StorageProbe should survive.
        malformed["backpack"] = "bad array";
        malformed["stash"] = new List<object> {null, new Dictionary<string, object> {{"kind", "unrecognised"}}, StorageProbe(7, "storage_valid_").ToData()};
        hero.Restore(malformed);
        Check(hero.backpack.Count == 0 && hero.stash.Count == 1 && hero.stash[0].uid == "storage_valid_7",
            "Malformed arrays reject invalid records while retaining valid owned items");
        Log("STORAGE_LEGACY base capacities / overflow preservation / duplicate UID repair / geometry repair / invalid arrays checked");
    }

    /// <summary>
    /// Shows that a purchase whose save fails is undone: gold, tier, the cached loadout object and
    /// the chosen class come back, and the file keeps its earlier text. Two failures are injected:
    /// a save path pointing at a directory, and the testCrashBeforeReplace flag.
    /// </summary>
    private void StorageFailureChecks() {
        // A fresh successful save with zero tiers and 2000 gold gives the baseline text compared
        // after each failed attempt.
        hero.backpackUpgrade = hero.stashUpgrade = hero.storageRecoveryRows = 0; hero.gold = 2000; SaveLoadout(true);
        // snapshot holds the cached loadout object itself, so the later check uses reference
        // equality to prove that same object was put back.
        string original = Prefs.FilePath, ok = File.ReadAllText(original); object snapshot = Prefs.loadouts[hero.kind]; string kind = Prefs.chosenClass;
        string directory = Path.Combine(OutDir(), "storage_unwritable_destination"); Directory.CreateDirectory(directory);
        try {
            // A directory is used as the save file path, so the write cannot succeed.
            Prefs.UseFile(directory); string message;
            Check(!StorageUpgrades.TryBuy(hero, false, out message) && message.Contains("could not be saved"), "Failed disk destination reports rejected purchase");
            Check(hero.gold == 2000 && hero.backpackUpgrade == 0 && !Prefs.LastSaveSucceeded, "Failed disk write rolls back currency and tier");
            Check(Prefs.loadouts[hero.kind] == snapshot && Prefs.chosenClass == kind, "Failed disk write restores cached loadout and selected class");
        } finally { Prefs.UseFile(original); }
        Check(File.ReadAllText(original) == ok, "Failure injection leaves the isolated successful save unchanged");
        try { Prefs.testCrashBeforeReplace = true; string message;
            Check(!StorageUpgrades.TryBuy(hero, true, out message) && hero.gold == 2000 && hero.stashUpgrade == 0,
                "Interrupted pre-replace save rolls back storage purchase"); }
        finally { Prefs.testCrashBeforeReplace = false; }
        Check(File.ReadAllText(original) == ok, "Interrupted storage purchase preserves previous disk save");
        Log("STORAGE_SAVE_FAILURE expected isolated write warnings; no real save used; currency/tier/cache rollback checked");
    }

    /// <summary>
    /// Drives the whole fixture; every global it changes is put back in the finally block before
    /// the side-op checks and quit.
    /// </summary>
    private IEnumerator StorageUpgradeTests() {
        yield return Frames(5);
        string originalPath = Prefs.FilePath;
        // If the path's file name equals this name, a failure is recorded and UseTestFile switches
        // the path before any purchase writes.
        if (Path.GetFileName(originalPath) == "seltavik_save.json") {
            Check(false, "Storage fixture was dispatched with isolated save");
            Prefs.UseTestFile(); originalPath = Prefs.FilePath;
        }
        // testPad is declared outside the try so finally can remove it if the gamepad section is
        // interrupted.
        int savedTouch = Prefs.touchControls; bool savedCrash = Prefs.testCrashBeforeReplace; Gamepad testPad = null;
        try {
            Prefs.touchControls = 2; Prefs.testCrashBeforeReplace = false;
            string[] kinds = {"seltavik", "angela", "paladin", "codebreaker", "lyra"};
            for (int k = 0; k < kinds.Length; k++) {
                string kind = kinds[k]; NewGame(kind);
                // Each hero goes through the pending continue, then pause mode with cleared menus,
                // so storage calls run with no menu open.
                yield return Frames(2); menus.PendingContinue(); yield return Frames(3); mode = GameMode.Pause; menus.Clear();
                // StorageGuard wraps each synchronous block with a label; the lambda captures this
                // iteration's kind.
                StorageGuard(() => StorageAllTiers(kind), "all tiers " + kind);
                yield return Frames(2);
            }
            NewGame("lyra"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3); mode = GameMode.Pause; menus.Clear();
            StorageGuard(StorageLegacyChecks, "legacy and corruption");
            StorageGuard(StorageFailureChecks, "transactional persistence");

            // Actual Button path with isolated persisted class/save.
            NewGame("lyra"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
            // 1600x1000 windowed with touchControls 2 gives the desktop inventory layout used by
            // the next steps.
            Screen.SetResolution(1600, 1000, false); yield return Frames(8); Prefs.touchControls = 2;
            // 499 gold is one short of the first backpack tier, so its Buy button must be
            // non-interactable.
            hero.gold = 499; ShowInventory(); yield return Frames(4);
            StorageClick(StorageButton(inventory.transform, "StorageUpgrades"));
            yield return Frames(3);
            var panel = StorageUpgradeScreen.Active;
            Check(panel != null && !StorageButton(panel.transform, "BuyBackpackUpgrade").interactable, "Inventory overlay disables unaffordable purchase");
            yield return Shot("storage_insufficient_desktop");
            StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "StorageBack")); yield return Frames(2);
            Check(mode == GameMode.Inventory && inventory != null && StorageUpgradeScreen.Active == null,
                "Storage Back returns to inventory without resuming combat");
            // Exactly the tier-1 price, so one button press must leave 0 gold.
            hero.gold = 500;
            StorageClick(StorageButton(inventory.transform, "StorageUpgrades")); yield return Frames(2);
            StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "BuyBackpackUpgrade")); yield return Frames(3);
            Check(hero.backpackUpgrade == 1 && hero.gold == 0, "Actual affordable UI button purchases one tier with exact gold");
            yield return Shot("storage_purchased_desktop");
            StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "StorageBack")); yield return Frames(3);
            // 1000 gold is the first stash price; after buying through the vendor path, the menu's
            // gold line must read 0.
            Resume(); hero.gold = 1000; VendorMenu("supplies"); yield return Frames(3);
            StorageClick(StorageButton(menus.transform, "", "STORAGE UPGRADES")); yield return Frames(2);
            StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "BuyStashUpgrade")); yield return Frames(3);
            StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "StorageBack")); yield return Frames(3);
            bool goldRefreshed = false;
            // Looks for a menu text starting with "Gold: 0" and a newline, proving the vendor menu
            // was rebuilt after returning.
            foreach (var text in menus.GetComponentsInChildren<Text>()) goldRefreshed |= text.text.StartsWith("Gold: 0\n");
            Check(mode == GameMode.Pause && StorageUpgradeScreen.Active == null && goldRefreshed,
                "Vendor Back restores service and refreshed gold after actual purchase");
            yield return Shot("storage_vendor_return");
            menus.Clear(); mode = GameMode.Pause;
            // Each loop stops at tier 3 or after three attempts and breaks on the first failed
            // purchase.
            hero.gold = 30000;
            StorageGuard(() => {
                foreach (bool stash in new[] {false, true}) for (int attempt = 0; attempt < 3 && StorageUpgrades.Tier(hero, stash) < 3; attempt++) {
                    string message;
                    bool bought = StorageUpgrades.TryBuy(hero, stash, out message);
                    Check(bought, "Prepare maximum storage tier");
                    if (!bought) break;
                }
                Check(hero.backpackUpgrade == 3 && hero.stashUpgrade == 3, "Maximum storage setup completes");
            }, "maximum UI setup");
            // The headset is taken before both grids are cleared so it can be re-added as the one
            // original item in the full-storage fixture.
            var headset = hero.backpack.Find((Item item) => item.kind == "headset");
            hero.backpack.Clear(); hero.stash.Clear();
            Check(hero.AddItem(headset), "Max-capacity fixture preserves original headset");
            int full = 0;
            while (full < 100 && hero.AddItem(StorageProbe(full, "storage_full_bag_"))) full++;
            Check(full < 100, "Maximum bag rejects overflow without an unbounded fixture loop");
            // Stash fillers go straight into the list with explicit positions, filling all 16 rows
            // of ten at tier 3 without AddItem.
            for (int i = 0; i < 160; i++) {
                var filler = StorageProbe(i, "storage_full_stash_");
                filler.at = new Vector2Int(i % 10, i / 10); hero.stash.Add(filler);
            }
            StoragePlaced(hero, "maximum UI storage");
            ShowInventory(); yield return Frames(4);
            foreach (ScrollRect scroll in inventory.GetComponentsInChildren<ScrollRect>()) {
                if (scroll.name == "backpackView" || scroll.name == "stashView") {
                    var cell = scroll.content.Find("Cell") as RectTransform;
                    // The expected column pitch is a cell's width plus 2, so ten columns must span
                    // ten pitches within half a unit.
                    float expectedWidth = cell != null ? cell.sizeDelta.x + 2f : 0f;
                    Check(expectedWidth > 0f && Mathf.Abs(scroll.content.rect.width - 10f * expectedWidth) < .5f,
                        "Desktop storage retains ten fixed columns");
                    Check(scroll.content.rect.height > scroll.viewport.rect.height,
                        "Expanded storage scrolls instead of overflowing panel");
                }
                // Every scroll view is moved to the bottom before the screenshot, including ones
                // not checked above.
                scroll.verticalNormalizedPosition = 0f;
            }
            yield return Frames(3);
            yield return Shot("storage_max_desktop_bottom");

            testPad = InputSystem.AddDevice<Gamepad>();
            // Private members of InventoryScreen are reached by reflection so the cursor can be
            // set out of range and Navigate called directly.
            var cursorField = typeof(InventoryScreen).GetField("cursorIndex", BindingFlags.NonPublic | BindingFlags.Instance);
            var targetField = typeof(InventoryScreen).GetField("targets", BindingFlags.NonPublic | BindingFlags.Instance);
            var navigate = typeof(InventoryScreen).GetMethod("Navigate", BindingFlags.NonPublic | BindingFlags.Instance);
            int targetCount = ((ICollection)targetField.GetValue(inventory)).Count;
            // int.MaxValue is far past any target; after a D-pad left press, Navigate must bring
            // the cursor into 0 to targetCount - 1.
            cursorField.SetValue(inventory, int.MaxValue);
            InputSystem.QueueStateEvent(testPad, new GamepadState().WithButton(GamepadButton.DpadLeft, true)); InputSystem.Update(); Controls.Tick();
            navigate.Invoke(inventory, null);
            int clamped = (int)cursorField.GetValue(inventory);
            Check(clamped >= 0 && clamped < targetCount, "Controller inventory cursor clamps corrupted/out-of-range selection");
            // A neutral state is queued and ticked so the D-pad press is released before the
            // device is removed.
            InputSystem.QueueStateEvent(testPad, new GamepadState()); InputSystem.Update(); Controls.Tick();
            InputSystem.RemoveDevice(testPad); testPad = null; Resume();

            // Wide desktop, landscape phone and portrait phone sizes, each with touchControls 1 so
            // the mobile inventory is shown.
            foreach (var size in new[] {new Vector2Int(2560, 1250), new Vector2Int(844, 390), new Vector2Int(390, 844)}) {
                Screen.SetResolution(size.x, size.y, false); Prefs.touchControls = 1; yield return Frames(8);
                ShowInventory(); yield return Frames(5);
                bool compact = false;
                // "BAG 70" is the tier-3 backpack capacity, 40 + 3 × 10.
                foreach (var text in mobileInventory.GetComponentsInChildren<Text>()) compact |= text.text == "BAG 70";
                Check(compact, "Mobile upgraded capacity is shown " + size);
                StorageClick(StorageButton(mobileInventory.transform, "", "EXPAND")); yield return Frames(3);
                Check(!StorageButton(StorageUpgradeScreen.Active.transform, "BuyBackpackUpgrade").interactable &&
                    !StorageButton(StorageUpgradeScreen.Active.transform, "BuyStashUpgrade").interactable,
                    "Max-tier UI disables both purchases " + size);
                yield return Shot("storage_max_upgrade_" + size.x + "x" + size.y);
                StorageClick(StorageButton(StorageUpgradeScreen.Active.transform, "StorageBack")); yield return Frames(3);
                var bagScroll = mobileInventory.transform.Find("Surface/BagView").GetComponent<ScrollRect>();
                bagScroll.verticalNormalizedPosition = 0f; yield return Frames(3);
                yield return Shot("storage_max_mobile_bottom_" + size.x + "x" + size.y);
                // The headset details are opened three times to check that repeated opens keep the
                // layout; only the first round is screenshotted.
                for (int repeat = 0; repeat < 3; repeat++) {
                    mobileInventory.Select(headset.uid); mobileInventory.OpenDetails(); yield return Frames(3);
                    var inspector = mobileInventory.transform.Find("Surface/Inspector/DetailView") as RectTransform;
                    var content = inspector.Find("Content").GetComponentInChildren<Text>();
                    var corners = new Vector3[4]; content.rectTransform.GetWorldCorners(corners);
                    // GetWorldCorners gives bottom-left at index 0 and top-right at index 2; in
                    // the inspector's space the text's horizontal extent is compared with a 7-unit
                    // margin on each side.
                    float left = inspector.InverseTransformPoint(corners[0]).x, right = inspector.InverseTransformPoint(corners[2]).x;
                    bool visible = false; foreach (var text in inspector.parent.GetComponentsInChildren<Text>())
                        visible |= text.text.IndexOf(headset.name, StringComparison.OrdinalIgnoreCase) >= 0;
                    Check(left >= inspector.rect.xMin + 7f && right <= inspector.rect.xMax - 7f && visible && content.text.Contains("Life") && content.text.Contains("Armor"),
                        "Repeated max-capacity headset details keep unclipped text " + size + " repeat " + repeat);
                    if (repeat == 0) yield return Shot("storage_details_max_" + size.x + "x" + size.y);
                    // CloseDetails is private, so it is invoked through reflection.
                    typeof(MobileInventory).GetMethod("CloseDetails", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mobileInventory, null); yield return Frames(2);
                }
                Resume(); yield return Frames(3);
            }
        } finally {
            // Removes the gamepad only if the try exited while it was still added; the normal path
            // already removed it and set testPad to null.
            if (testPad != null && testPad.added) InputSystem.RemoveDevice(testPad);
            Prefs.UseFile(originalPath); Prefs.touchControls = savedTouch; Prefs.testCrashBeforeReplace = savedCrash;
        }
        yield return SideOpStorageChecks();
        Log(failures == 0 ? "STORAGE_TEST_PASS" : "STORAGE_TEST_FAIL failures=" + failures);
        // The log is closed before quitting with exit code 1 on any failure, 0 otherwise.
        if (log != null) log.Close(); Application.Quit(failures != 0 ? 1 : 0);
    }

    /// <summary>
    /// Opens a story scene and for each listed line jumps there, waits, checks layout, input hints
    /// and the requested capture size, logs and takes a screenshot; then it skips the scene and
    /// checks it cleared. quick016 waits briefly and sends a first Continue that must reveal the
    /// line without advancing.
    /// </summary>
    private IEnumerator SceneShots(string scene, int[] lineIndices, string prefix, bool quick016 = false) {
        ShowStory(scene); yield return Seconds(.4f);
        foreach (int line in lineIndices) {
            // If the cutscene closed early, the failure is recorded once and the remaining lines
            // are dropped.
            if (cutscene == null) { Check(false, "story016 scene remains available " + scene); break; }
            cutscene.Jump(line);
            if (quick016) {
                yield return Seconds(.22f);
                cutscene.ContinueForCapture016();
                Check(cutscene.Index == line, "story016 first Continue reveals without skipping line " + line);
                yield return Seconds(.8f);
            } else {
                yield return Seconds(4.2f);
            }
            cutscene.CheckCaptureLayout016(Check);
            StoryInputCheck016();
            // A zero request means no explicit size was asked for, so any screen size passes.
            Check(storyCaptureRequested016 == Vector2Int.zero || (Screen.width == storyCaptureRequested016.x && Screen.height == storyCaptureRequested016.y),
                "story016 actual per-frame dimensions retain the explicit request");
            Log("STORY_FRAME016 scene=" + scene + " hero=" + chosen + " line=" + line +
                " width=" + Screen.width + " height=" + Screen.height + " chars=" + cutscene.CharacterCount016);
            yield return Shot(prefix + "_" + line.ToString("00"));
        }
        // The null-conditional call covers a cutscene that already closed; after three frames it
        // must be gone and pendingStory empty.
        cutscene?.SkipForCapture016();
        yield return Frames(3);
        Check(cutscene == null && Prefs.pendingStory == "", "story016 Skip completes and clears the pending scene " + scene);
    }

    // Explicit value flags avoid accidentally interpreting a switch value as
    // another capture argument.
    private string StoryArgument016(string[] argv, string flag, string fallback) {
        // Returns the value after flag, or fallback if the flag is absent. A flag that is last or
        // followed by a dash-prefixed token records a failure and falls back: for {"-scene",
        // "-input", "pad"}, asking "-scene" gives fallback.
        int i = Array.IndexOf(argv, flag);
        if (i < 0) return fallback;
        if (i + 1 >= argv.Length || argv[i + 1].StartsWith("-")) { Check(false, "story016 argument value " + flag); return fallback; }
        return argv[i + 1];
    }

    // Synthetic presentation input only: this must NOT pretend a physical controller was pressed.
    private void StoryInput016(string input) {
        // The declared input and Bot are stored so StoryInputCheck016 can confirm Controls.Bot is
        // still this same instance.
        storyCaptureInput016 = input;
        storyCaptureBot016 = new BotInput { displayPad = input == "pad" };
        Controls.Bot = storyCaptureBot016;
        // Touch always uses the mobile browser layout; pad uses it only below 620 pixels high, the
        // same height threshold the check treats as compact.
        Controls.SetBrowserMobile(input == "touch" || (input == "pad" && Screen.height < 620));
        Controls.SetBrowserOrientation("landscape", false);
        Prefs.touchControls = input == "touch" ? 1 : 2;
        // Ticked once so the new Bot and layout flags take effect at once.
        Controls.Tick();
    }

    /// <summary>
    /// Compares the visible cutscene hints with the declared synthetic input; does nothing when no
    /// input was declared or no cutscene is open.
    /// </summary>
    private void StoryInputCheck016() {
        if (storyCaptureInput016.Length == 0 || cutscene == null) return;
        bool wantsPad = storyCaptureInput016 == "pad";
        Check(Controls.Bot == storyCaptureBot016 && Controls.Bot != null && Controls.Bot.displayPad == wantsPad,
            "story016 declared synthetic presentation retains its isolated Bot");
        Check(!Controls.UsingPhysicalPad && Controls.UsingPad == wantsPad,
            "story016 declared presentation cannot acquire native controller ownership");
        Text hint = null, aHint = null, bHint = null;
        // Inactive children are included so a hidden hint is still found and its enabled state
        // checked.
        foreach (var text in cutscene.GetComponentsInChildren<Text>(true)) {
            if (text.name == "Hint") hint = text;
            else if (text.name == "StoryPadA016") aHint = text;
            else if (text.name == "StoryPadB016") bHint = text;
        }
        // Compact when the controls report compact mobile or the screen is under 1100 wide or 620
        // high.
        bool compact = Controls.CompactMobile || Screen.width < 1100 || Screen.height < 620;
        bool padVisible = aHint != null && aHint.enabled &&
            aHint.gameObject.activeInHierarchy, bHandVisible = bHint != null && bHint.enabled &&
            bHint.gameObject.activeInHierarchy;
        // The ordinary hint is hidden only in compact pad mode, where the A and B glyphs take its
        // place; in every other case the glyphs must be hidden.
        Check(hint != null && hint.enabled == !(compact && wantsPad), "story016 visible ordinary hint matches declared input " + storyCaptureInput016);
        Check(padVisible == (compact && wantsPad) && bHandVisible == (compact && wantsPad),
            "story016 actual A/B glyph visibility matches declared input " + storyCaptureInput016);
        if (compact && wantsPad) {
            var a = aHint != null ? aHint.GetComponent<ButtonGlyph009>() : null;
            var b = bHint != null ? bHint.GetComponent<ButtonGlyph009>() : null;
            Check(a != null && b != null && a.IsController && b.IsController && a.IsXboxFace && b.IsXboxFace &&
                a.Background.gameObject.activeInHierarchy && b.Background.gameObject.activeInHierarchy &&
                aHint.text == "A" && bHint.text == "B",
                "story016 actual visible pad hint uses the controller face treatment");
        } else {
            // Compact touch expects the tap caption, non-compact pad the A/B caption, and any
            // other input the short or wide keyboard caption by compactness; e.g. 1600x1000 with
            // "touch" and no compact mobile expects the wide keyboard line.
            string expected = compact && storyCaptureInput016 == "touch" ? "Tap CONTINUE or SKIP SCENE" :
                (wantsPad ? "A  Continue  /  Hold B to skip" :
                (compact ? "Enter / Space: continue. Hold Esc: skip." : "Enter / Space  Continue  /  Hold Esc to skip"));
            Check(hint != null && hint.text == expected, "story016 actual hint caption matches declared input " + storyCaptureInput016);
        }
        Log("STORY_INPUT016 declared=" + storyCaptureInput016 + " synthetic_presentation=true physical_controller=false using_pad=" + Controls.UsingPad +
            " a_visible=" + padVisible + " b_visible=" + bHandVisible + " ordinary_hint=" + (hint != null && hint.enabled));
    }

    /// <summary>
    /// Returns the first descendant Text with this name, inactive ones included, or null for a null
    /// owner or no match.
    /// </summary>
    private Text StoryText322(Transform owner, string name) {
        if (owner == null) return null;
        foreach (var t in owner.GetComponentsInChildren<Text>(true)) if (t.name == name) return t;
        return null;
    }

}
}
