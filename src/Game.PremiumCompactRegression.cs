/*
 * Drives the inventory screens with synthetic Input System mouse, keyboard, gamepad and touch
 * events inside coroutines, and hands each observed outcome with a label to Check.
 * PremiumCompactRegression003 covers the compact 640x360 desktop layout, and PremiumUiActions001
 * covers the mobile touch inventory through equip, stash, drop, details, scrolling and a
 * save-and-reload round trip. Smaller helpers snapshot mutable static Prefs fields, hash
 * save-related files into a manifest, replay a touch drag, and sample frame intervals into
 * premiumMetrics001. Every queued event is followed by a yield of some frames so the UI has
 * handled it before its state is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator PremiumCompactRegression003(Keyboard keyboard, Mouse mouse, string kind, string head)
        {
            // Both snapshots are taken before any input so the comparison at the end catches an
            // item whose UID, slot or stats changed, vanished or was duplicated anywhere in the
            // sequence.
            string owned = StorageOwned(hero);
            string stats = StorageStats(hero);
            // Stores the head item's grid position, or zero when that UID is not found, so it can
            // be written back after the item leaves its slot and returns.
            Vector2Int headAt = hero.ItemById(head) == null ? Vector2Int.zero : hero.ItemById(head).at;
            // Declared outside the try so the finally block can still remove a gamepad added
            // before an early exit or exception.
            Gamepad compactPad = null;
            try
            {
                // After the resize, eight frames let the layout react, and ForceUpdateCanvases
                // makes the rect reads below current.
                Screen.SetResolution(640, 360, false);
                yield return Frames(8);
                Canvas.ForceUpdateCanvases();
                Check(inventory != null && mobileInventory == null && inventory.PremiumCompact003,
                    kind + " 640 desktop retains InventoryScreen and uses compact panels");
                // A yield break here still runs the finally block, so the window size is restored
                // even when the compact layout never appeared.
                if (inventory == null || !inventory.PremiumCompact003) yield break;

                // Every tab, like the head slot below, is checked with 44f, while whole panels
                // pass 0f to the same bounds helper.
                for (int i = 0; i < 3; i++)
                    PremiumUiBounds001(inventory.PremiumTabRect003(i), kind + " compact tab " + i, 44f);

                // Opens Gear first because the head slot is only targetable on that tab.
                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(0), MouseButton.Left);
                PremiumUiBounds001(inventory.PremiumCharacter001, kind + " compact Gear safe bounds", 0f);
                PremiumUiBounds001(inventory.PremiumSlotRect003("head"), kind + " compact head physical target", 44f);
                yield return Shot("premium_compact003_" + kind + "_640x360_gear", true, false);
                // A plain left click picks up the equipped item as held without moving it, and the
                // swap check below confirms it still reports "head".
                yield return PremiumCompactMouse003(mouse, inventory.PremiumSlotRect003("head"), MouseButton.Left);
                Check(inventory.PremiumHeldUid003 == head, kind + " compact desktop left click retains actual held item");
                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(1), MouseButton.Left);
                Check(inventory.PremiumTab003 == 1 && inventory.PremiumHeldUid003 == head,
                    kind + " held item survives Gear to Bag");
                PremiumUiBounds001(inventory.PremiumStorage001, kind + " compact Bag safe bounds", 0f);
                yield return Shot("premium_compact003_" + kind + "_640x360_bag_held", true, false);

                // Takes the first bag item whose UID differs from the held head item, giving a
                // cell that is occupied by something else.
                Item swap = hero.backpack.Find(delegate(Item item) { return item.uid != head; });
                Check(swap != null, kind + " compact held-swap fixture has an occupied bag item");
                if (swap != null)
                {
                    // Clicking an occupied cell while holding changes which UID is held, yet
                    // neither item's source may change.
                    yield return PremiumCompactMouse003(mouse, inventory.PremiumItemRect003(swap.uid), MouseButton.Left);
                    Check(inventory.PremiumHeldUid003 == swap.uid && hero.Source(head) == "head" && hero.Source(swap.uid) == "backpack",
                        kind + " occupied-cell held swap retains both authoritative sources");
                    // A press and release at (2,2), near the bottom-left screen origin used by the
                    // Input System, drops the held swap item; the next three clicks pick head up
                    // again and return to Bag, so the Stash check still expects head.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, 2f) }.WithButton(MouseButton.Left));
                    yield return Frames(2);
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, 2f) });
                    yield return Frames(2);
                    yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(0), MouseButton.Left);
                    yield return PremiumCompactMouse003(mouse, inventory.PremiumSlotRect003("head"), MouseButton.Left);
                    yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(1), MouseButton.Left);
                }

                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(2), MouseButton.Left);
                Check(inventory.PremiumTab003 == 2 && inventory.PremiumHeldUid003 == head,
                    kind + " held item survives Bag to Stash");

                // Moving to 844x390 while holding on Stash checks that a resize keeps the compact
                // mode, the tab and the held UID.
                Screen.SetResolution(844, 390, false);
                yield return Frames(8);
                Canvas.ForceUpdateCanvases();
                Check(inventory.PremiumCompact003 && inventory.PremiumTab003 == 2 &&
                    inventory.PremiumHeldUid003 == head,
                    kind + " 844 resize retains Stash and held identity");
                PremiumUiBounds001(inventory.PremiumStorage001, kind + " resized Stash safe bounds", 0f);

                // The gamepad is created on demand and is referenced from compactPad until it is
                // removed.
                compactPad = InputSystem.AddDevice<Gamepad>();
                // Each button is sent as a press and then a neutral state, so the game sees a full
                // press and release rather than a held button.
                InputSystem.QueueStateEvent(compactPad, new GamepadState().WithButton(GamepadButton.RightShoulder));
                yield return Frames(2);
                InputSystem.QueueStateEvent(compactPad, new GamepadState());
                yield return Frames(2);
                // From Stash (tab 2), one right shoulder press is expected to wrap around to Gear
                // (tab 0) and turn on the controller cursor.
                Check(inventory.PremiumTab003 == 0 && inventory.PremiumCursorActive003 && inventory.PremiumHeldUid003 == head,
                    kind + " actual controller shoulder wraps to Gear and preserves held identity");
                InputSystem.QueueStateEvent(compactPad, new GamepadState().WithButton(GamepadButton.DpadDown));
                yield return Frames(2);
                InputSystem.QueueStateEvent(compactPad, new GamepadState());
                yield return Frames(2);
                Check(inventory.PremiumCursorActive003, kind + " compact controller navigates only active targets");

                Screen.SetResolution(640, 360, false);
                yield return Frames(8);
                Check(inventory.PremiumCursorActive003 && inventory.PremiumHeldUid003 == head,
                    kind + " controller focus and held identity survive resize");
                // Nulling the reference after removal keeps the finally block from removing the
                // same device a second time.
                InputSystem.RemoveDevice(compactPad);
                compactPad = null;
                yield return Frames(3);

                InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, 2f) }.WithButton(MouseButton.Left));
                yield return Frames(2);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(2f, 2f) });
                yield return Frames(2);
                // The same corner click with nothing swapped clears the held UID to "", and head
                // must stay equipped.
                Check(inventory.PremiumHeldUid003 == "" && hero.Source(head) == "head",
                    kind + " held cancellation retains owned equipped item");
                // A right click on the head slot unequips, moving the item to the backpack.
                yield return PremiumCompactMouse003(mouse, inventory.PremiumSlotRect003("head"), MouseButton.Right);
                Check(hero.Source(head) == "backpack", kind + " compact actual right click unequips");

                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(1), MouseButton.Left);
                // LeftShift is held through a keyboard state while the bag item is clicked, then
                // an empty state releases it; Shift plus click sends the item to the stash.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftShift));
                yield return Frames(2);
                yield return PremiumCompactMouse003(mouse, inventory.PremiumItemRect003(head), MouseButton.Left);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Frames(2);
                Check(hero.Source(head) == "stash", kind + " compact actual Shift click transfers to Stash");
                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(2), MouseButton.Left);
                // From the Stash tab, a right click equips the item straight back into the head
                // slot.
                yield return PremiumCompactMouse003(mouse, inventory.PremiumItemRect003(head), MouseButton.Right);
                Check(hero.Source(head) == "head", kind + " compact actual Stash right click equips original item");
                // Runs only when the equip succeeded, so ItemById is not null, and restores the
                // grid position recorded at the start.
                if (hero.Source(head) == "head") hero.ItemById(head).at = headAt;

                yield return PremiumCompactMouse003(mouse, inventory.PremiumTabRect003(0), MouseButton.Left);
                // Moving the mouse with no button pressed hovers the head slot, which fills the
                // detail panel checked below.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = Hud.RenderedBounds(inventory.PremiumSlotRect003("head")).center });
                yield return Frames(3);
                PremiumUiBounds001(inventory.PremiumDetail001, kind + " compact Details safe bounds", 0f);
                Check(inventory.PremiumDetailText001.text.Contains(hero.ItemById(head).name) &&
                    inventory.PremiumDetailScroll001 != null,
                    kind + " compact full item details remain readable and scrollable");
                PremiumCommonDetailsFit004(inventory.PremiumDetailScroll001, inventory.PremiumDetailText001,
                    kind + " compact desktop head");
                yield return Shot("premium_compact003_" + kind + "_640x360_head_details", true, false);
                // Any difference from the opening snapshots means some action in the sequence
                // lost, duplicated or altered equipment.
                Check(StorageOwned(hero) == owned && StorageStats(hero) == stats,
                    kind + " compact action round trip preserves exact owned IDs and stats");
            }
            finally
            {
                // Cleanup runs however the try exits: remove a still-added pad, release all keys,
                // and restore the 2560x1250 window.
                if (compactPad != null && compactPad.added) InputSystem.RemoveDevice(compactPad);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                Screen.SetResolution(2560, 1250, false);
            }
            yield return Frames(8);
            // After the enlargement, the compact flag must be off and nothing may still be held.
            Check(!inventory.PremiumCompact003 && inventory.PremiumHeldUid003 == "",
                kind + " enlargement restores full desktop panels");
            InputSystem.QueueStateEvent(mouse, new MouseState { position = Hud.RenderedBounds(inventory.PremiumSlotRect003("head")).center });
            yield return Frames(3);
        }

        /// <summary>
        /// Returns the current value of each static Prefs field that is neither const nor readonly.
        /// HashSet&lt;string&gt; values are copied, and Dictionary&lt;string, object&gt; or
        /// List&lt;object&gt; values go through Json.Clone, so later edits to the live collections
        /// leave the snapshot intact. Any other reference is stored as the same object.
        /// </summary>
        static Dictionary<FieldInfo, object> PremiumCapturePrefs001()
        {
            Dictionary<FieldInfo, object> values = new Dictionary<FieldInfo, object>();
            foreach (FieldInfo field in typeof(Prefs).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (field.IsLiteral || field.IsInitOnly) continue;
                object value = field.GetValue(null);
                if (value is HashSet<string>) value = new HashSet<string>((HashSet<string>)value);
                else if (value is Dictionary<string, object> || value is List<object>) value = Json.Clone(value);
                values.Add(field, value);
            }
            return values;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the whole file read into memory, or "ABSENT" when no file
        /// exists; for example, bytes AB 01 come out of BitConverter as "AB-01" and end as "ab01".
        /// </summary>
        static string PremiumFileHash001(string path)
        {
            if (!System.IO.File.Exists(path)) return "ABSENT";
            using (SHA256 digest = SHA256.Create())
                return BitConverter.ToString(digest.ComputeHash(System.IO.File.ReadAllBytes(path))).Replace("-", "")
                    .ToLowerInvariant();
        }

        /// <summary>
        /// The caller's current path plus the two fixed save names under persistentDataPath; if
        /// current equals one of them, the manifest keys later collapse the duplicate.
        /// </summary>
        static string[] PremiumProtectedPrefixes001(string current)
        {
            return new string[]
            {
                current,
                System.IO.Path.Combine(Application.persistentDataPath, "seltavik_save.json"),
                System.IO.Path.Combine(Application.persistentDataPath, "seltavik_test_save.json")
            };
        }

        /// <summary>
        /// Builds a map from path to hash with case-insensitive keys. For each base path it first
        /// hashes the fixed sibling names, recording "ABSENT" ones too, so a file created later
        /// shows up as a changed entry. It then adds every existing file in that directory whose
        /// name starts with the base file name; overlaps simply overwrite with the same hash.
        /// </summary>
        static Dictionary<string, string> PremiumProtectFiles001(string current)
        {
            Dictionary<string, string> manifest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string canonical in PremiumProtectedPrefixes001(current))
            {
                foreach (string suffix in new string[] { "", ".bak", ".tmp",
                    ".inferno-commitments.json", ".inferno-commitments.json.bak",
                    ".inferno-commitments.json.tmp", ".inferno-commitments.json.pending",
                    ".inferno-commitments.json.pending.bak", ".inferno-commitments.json.pending.tmp" })
                    manifest[canonical + suffix] = PremiumFileHash001(canonical + suffix);
                if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(canonical)))
                    foreach (string path in System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(canonical),
                        System.IO.Path.GetFileName(canonical) + "*"))
                        manifest[path] = PremiumFileHash001(path);
            }
            return manifest;
        }

        /// <summary>
        /// Touch drag inside the viewport: it starts a quarter of the height below centre (screen y
        /// grows upward) and moves up by 0.55 of the height in eight steps. With a height of 200,
        /// it starts 50 below centre, moves 13.75 per step and ends 60 above centre.
        /// </summary>
        IEnumerator PremiumUiDrag001(Touchscreen touch, RectTransform viewport)
        {
            Rect bounds = Hud.RenderedBounds(viewport);
            Vector2 start = bounds.center - new Vector2(0f, bounds.height * 0.25f);
            // Incrementing the shared counter gives each gesture a fresh touchId, so it is not
            // read as a continuation of an earlier touch.
            int id = ++premiumTouchId001;
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Began, position = start, pressure = 1f });
            yield return Frames(2);
            for (int i = 1; i <= 8; i++)
            {
                InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Moved,
                    position = start + new Vector2(0f, bounds.height * 0.55f * (float)i / 8f), pressure = 1f });
                yield return Frames(1);
            }
            InputSystem.QueueStateEvent(touch, new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Ended,
                position = start + new Vector2(0f, bounds.height * 0.55f), pressure = 0f });
            yield return Frames(3);
        }

        /// <summary>
        /// Records the real-time gap in milliseconds across each of 24 single-frame yields, then
        /// sorts the list. With 24 samples, the median reads index 12 and p95 reads index floor(23
        /// * 0.95) = 21. The managed delta is the GC.GetTotalMemory difference without forcing a
        /// collection, so it can be negative.
        /// </summary>
        IEnumerator PremiumUiFrameMetric001(string kind, string context)
        {
            List<float> spans = new List<float>();
            long memoryBefore = GC.GetTotalMemory(false);
            double previous = Time.realtimeSinceStartupAsDouble;
            for (int i = 0; i < 24; i++)
            {
                yield return Frames(1);
                double now = Time.realtimeSinceStartupAsDouble;
                spans.Add((float)((now - previous) * 1000d));
                previous = now;
            }
            spans.Sort();
            premiumMetrics001.Add(new Dictionary<string, object> {
                { "hero", kind }, { "context", context + "/24_presented_frame_intervals" }, { "sample_count", spans.Count },
                { "median_interval_ms", spans[spans.Count / 2] },
                { "p95_interval_ms", spans[Mathf.FloorToInt((spans.Count - 1) * 0.95f)] },
                { "managed_delta_bytes", GC.GetTotalMemory(false) - memoryBefore },
                { "fixture_scope", "Actual paused Unity UI frame intervals with configured vSync; not a GPU profile, browser performance result or hardware budget acceptance." }
            });
        }

        /// <summary>
        /// The mobile path is forced on and touchControls set to 0 at 844x390 before the inventory
        /// opens, so mobileInventory is the screen under test. The probe shares the original head's
        /// kind, so it fits the same slot. The steps depend on their order: equip the probe,
        /// unequip it, re-equip the original, stash the probe, fetch it back, then drop it.
        /// </summary>
        IEnumerator PremiumUiActions001(Touchscreen touch, Item originalHead)
        {
            PremiumUi001.Enabled = true;
            Controls.SetBrowserMobile(true);
            Prefs.touchControls = 0;
            Screen.SetResolution(844, 390, false);
            yield return Frames(8);
            string kind = hero.kind;
            Item probe = ItemCatalog.Make(originalHead.kind, 2, false, kind, 30, 30);
            probe.name = "Premium inspection action probe";
            Check(hero.AddItem(probe), kind + " isolated compatible action probe acquired");
            ShowInventory();
            yield return Frames(4);
            // Each action selects a UID first and then taps the button found by its name, so the
            // button acts on that selection.
            mobileInventory.Select(probe.uid);
            Button equip = StorageButton(mobileInventory.transform, "Inventory:equip");
            yield return PremiumUiTap001(touch, (RectTransform)equip.transform);
            Check(hero.Source(probe.uid) == "head" && hero.Source(originalHead.uid) == "backpack",
                kind + " actual touch EQUIP swaps original head without losing it");
            equip = StorageButton(mobileInventory.transform, "Inventory:equip");
            yield return PremiumUiTap001(touch, (RectTransform)equip.transform);
            Check(hero.Source(probe.uid) == "backpack", kind + " actual touch UNEQUIP restores probe to bag");
            mobileInventory.Select(originalHead.uid);
            yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:equip").transform);
            Check(hero.Source(originalHead.uid) == "head", kind + " original head re-equipped through the real UI");
            mobileInventory.Select(probe.uid);
            yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:transfer").transform);
            Check(hero.Source(probe.uid) == "stash", kind + " actual touch STASH preserves probe UID");
            // The transfer after this tab change is expected to send the probe from stash back to
            // the backpack.
            yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:tab:1").transform);
            Check(mobileInventory.BagScroll != null, kind + " actual STASH tab has a scroll view");
            mobileInventory.Select(probe.uid);
            yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:transfer").transform);
            Check(hero.Source(probe.uid) == "backpack", kind + " actual TO BAG returns the same UID");
            mobileInventory.Select(probe.uid);
            mobileInventory.OpenDetails();
            yield return Frames(3);
            yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:detail:drop").transform);
            // Success needs a pickup whose item carries the probe's UID; null pickups or null
            // items are skipped.
            bool dropped = false;
            foreach (Pickup pickup in pickups)
                if (pickup != null && pickup.item != null && pickup.item.uid == probe.uid) dropped = true;
            Check(hero.ItemById(probe.uid) == null && dropped && !mobileInventory.Inspecting,
                kind + " actual DROP moves precisely the selected probe to a real ground pickup");

            // For each rarity 3 through 6, the first matching bag item is inspected, and the
            // rarity indexes RarityNames to name the screenshot.
            foreach (int rarity in new int[] { 3, 4, 5, 6 })
            {
                Item rare = null;
                foreach (Item item in hero.backpack) if (item.rarity == rarity) { rare = item; break; }
                Check(rare != null, kind + " actual high rarity remains in backpack " + rarity);
                if (rare != null)
                {
                    mobileInventory.Select(rare.uid);
                    yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:details").transform);
                    Check(mobileInventory.Inspecting && mobileInventory.PremiumItemTitle001.text.Contains(rare.name),
                        kind + " complete high-rarity Details name " + rarity);
                    PremiumCompleteItemText004(rare, kind + " rarity " + rarity);
                    yield return Shot("premium_after_" + kind + "_rarity_" +
                        ItemCatalog.RarityNames[rarity].ToLowerInvariant() + "_details", true, false);
                    yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:detail:close").transform);
                }
            }
            // Only the lyra hero gets the long set-piece details check; afterwards the item is
            // taken straight out of the backpack list.
            if (kind == "lyra")
            {
                Item assembly = EndgameLoot.SetPiece("headset", "lyra", "lyra_1", 5);
                assembly.perfectedPerk = "phoenix";
                Check(hero.AddItem(assembly), "Real Drone Assembly / Phoenix item acquired for overflow regression");
                yield return PremiumLongDetailsInput004(touch, assembly);
                yield return PremiumUiTap001(touch, (RectTransform)StorageButton(mobileInventory.transform, "Inventory:detail:close").transform);
                hero.backpack.Remove(assembly);
            }

            // The upgrade and 24 extra probes make the bag taller than its viewport; closing and
            // reopening the inventory shows the seeded contents.
            hero.backpackUpgrade = 3;
            for (int i = 0; i < 24; i++)
                Check(hero.AddItem(StorageProbe(i, "premium_scroll_" + kind + "_")), kind + " scroll fixture item " + i);
            CloseInventory();
            ShowInventory();
            yield return Frames(4);
            ScrollRect bagView = mobileInventory.BagScroll;
            Check(bagView.content.rect.height > bagView.viewport.rect.height, kind + " seeded bag requires real scrolling");
            // ScrollRect uses 1 for the top, so the upward finger drag must lower this value by
            // more than 0.01.
            float before = bagView.verticalNormalizedPosition;
            premiumMetrics001.Add(new Dictionary<string, object> {
                { "hero", kind }, { "context", "before_touch_drag" }, { "content_height", bagView.content.rect.height },
                { "viewport_height", bagView.viewport.rect.height }, { "normalized", before },
                { "item_count", hero.backpack.Count }, { "capacity", hero.BackpackCapacityRows * 10 }
            });
            yield return PremiumUiDrag001(touch, mobileInventory.BagScroll.viewport);
            Check(mobileInventory.BagScroll.verticalNormalizedPosition < before - 0.01f,
                kind + " actual touch drag reveals lower inventory rows");
            premiumMetrics001.Add(new Dictionary<string, object> {
                { "hero", kind }, { "context", "after_touch_drag" }, { "normalized", mobileInventory.BagScroll.verticalNormalizedPosition },
                { "anchored_y", mobileInventory.BagScroll.content.anchoredPosition.y }
            });
            MenuScrollbarCaptureChecks003(mobileInventory.transform, kind + "/upgraded_scrolled_bag");
            yield return Shot("premium_after_" + kind + "_scrolled_bag", true, false);

            Mouse wheelMouse = Mouse.current;
            float wheelBefore = bagView.verticalNormalizedPosition;
            Vector2 wheelPoint = Hud.RenderedBounds(bagView.viewport).center;
            // A positive vertical scroll of 120 followed by a zero state should move the list back
            // toward the top, raising the normalized position.
            InputSystem.QueueStateEvent(wheelMouse, new MouseState { position = wheelPoint, scroll = new Vector2(0f, 120f) });
            yield return Frames(3);
            InputSystem.QueueStateEvent(wheelMouse, new MouseState { position = wheelPoint });
            yield return Frames(2);
            Check(bagView.verticalNormalizedPosition > wheelBefore + 0.01f,
                kind + " actual mouse wheel over bag item returns toward upper rows");

            // The save round trip snapshots the hero, writes the loadout to disk, and empties
            // Prefs.loadouts before Load. That way only data read back from the file can match
            // when it is restored into a fresh Hero on a throwaway GameObject, which is destroyed
            // afterwards.
            StoragePlaced(hero, kind + " after UI actions");
            string owned = StorageOwned(hero);
            string stats = StorageStats(hero);
            SaveLoadout(true);
            Check(Prefs.LastSaveSucceeded && System.IO.File.Exists(Prefs.FilePath), kind + " real isolated save file written after UI actions");
            Prefs.loadouts = new Dictionary<string, object>();
            Prefs.Load();
            GameObject fixture = new GameObject("Premium disk restore fixture");
            Hero restored = fixture.AddComponent<Hero>();
            restored.Setup(this, kind);
            restored.Restore(J.Obj(Prefs.loadouts, kind));
            Check(StorageOwned(restored) == owned && StorageStats(restored) == stats,
                kind + " actual disk reload preserves UIDs, slots, stats and skill allocation");
            UnityEngine.Object.Destroy(fixture);
            CloseInventory();
            // Closes the inventory and returns to play mode so later steps start from normal
            // gameplay.
            mode = GameMode.Play;
            yield return Frames(3);
        }
    }
}
