/*
 * Tests painted item art end to end and adds helpers for the item-detail and loot-pickup checks
 * used alongside it. The ItemArtTest coroutine checks the base, supply and per-class signature
 * sprites and the grade crests, and photographs galleries of each set. It then opens the real
 * desktop and touch inventories and drops a world pickup for each class, and ends by logging pass
 * or fail from failures and quitting with a matching exit code. The other methods measure detail
 * panels, compare detail text with GearCompare output, drive scrolling through touch, mouse and
 * gamepad, build a loot grid by reflection, and test which nearby pickup wins when the backpack is
 * full. They share hero, pickups, mobileInventory, Prefs and the input devices, and the
 * try/finally blocks restore what they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using InputMouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace SeltaVik {
public partial class Game : MonoBehaviour
{
    System.Collections.IEnumerator ItemArtTest()
    {
        // Lets the scene settle for five frames before forcing a fixed desktop window size,
        // desktop controls and a fixed difficulty for the rest of the run.
        yield return Frames(5);
        Screen.SetResolution(1600, 1000, false);
        Prefs.touchControls = 0; Prefs.difficulty = 1;
        yield return Frames(8);
        Log("ITEM ART fixture:33 ordinary kinds/4supplies/47class kinds across four grades in an explicitly synthetic version-zero old-atlas reference matrix; true old-save proof is legacy002. Current177factory matrix follows.");
        // An equal count, together with the loop's uniqueness and membership checks, shows
        // BaseKinds holds exactly the catalog's kinds, with no duplicates and nothing extra.
        Check(ItemArt.BaseKinds.Count == ItemCatalog.Types.Count, "Painted base catalog covers every stable kind");
        var seenBase = new HashSet<string>();
        foreach (string id in ItemArt.BaseKinds) {
            Check(seenBase.Add(id) && ItemCatalog.Types.ContainsKey(id), "Unique supported base kind " + id);
            CheckPaintedLoot(ItemArt.Base(id), "base", id);
            // Compares Sprite references, so the "_drop" alias must resolve to the same sprite
            // object, not just a similar image.
            Check(ItemArt.Base(id + "_drop") == ItemArt.Base(id), "Ordinary world/UI identity matches " + id);
        }
        foreach (string id in ItemArt.SuppliesKinds) {
            CheckPaintedLoot(ItemArt.Base(id), "supplies", id);
            Check(Art.Item(id) == ItemArt.Base(id), "Ordinary art entry point adopts painted supply " + id);
        }
        Check(ItemArt.Base("potion_drop") == ItemArt.Base("potion") && ItemArt.Base("gold_drop") == ItemArt.Base("gold"), "Supply drop aliases use the same painted objects");
        // The per-class loop below overwrites Prefs.chosenClass, so the viewer's class is saved
        // here and put back after the loop.
        string viewBefore = Prefs.chosenClass;
        int objects = 0;
        foreach (string owner in ItemArt.Classes) foreach (string kind in ItemArt.SignatureKinds(owner)) {
            objects++;
            // Grades 3 through 6 inclusive, so each signature kind is checked at four grades.
            for (int grade = 3; grade <= 6; grade++) {
                Item saved = ItemArtFixture(kind, owner, grade);
                // The JSON snapshot is taken before any art lookup, so the later comparisons can
                // show that lookups and reloads change nothing in the saved data.
                string snapshot = Json.Write(saved.ToData());
                Check(ItemArt.ClassOf(saved) == owner && ItemArt.Collection(saved) == owner, "Bound class chooses signature " + owner + "/" + kind + "/" + grade);
                Sprite icon = ItemArt.Icon(saved);
                CheckPaintedLoot(icon, owner, kind);
                Check(ItemArt.Drop(saved) == icon, "World and inventory share crafted object " + owner + "/" + kind);
                // Switches the viewing class through every class to show that the icon and class
                // come from the saved item, not from the current hero choice.
                foreach (string other in ItemArt.Classes) { Prefs.chosenClass = other;
                    Check(ItemArt.Icon(saved) == icon && ItemArt.ClassOf(saved) == owner, "Viewing hero never changes saved item's art " + other + "/" + owner + "/" + kind); }
                Check(Json.Write(saved.ToData()) == snapshot, "Art lookup leaves UID, class, size, ranks and rolled stats unchanged");
                // Rebuilds the item from the snapshot text, so the icon must be recovered from
                // serialized fields alone.
                Item loaded = Item.FromData(Json.Parse(snapshot));
                Check(loaded != null && ItemArt.Icon(loaded) == icon && Json.Write(loaded.ToData()) == snapshot, "Saved signature identity roundtrips unchanged " + owner + "/" + kind + "/" + grade);
            }
        }
        Prefs.chosenClass = viewBefore;
        // objects counts class/kind pairs once each, not once per grade, so the expected total of
        // 47 is independent of the four grades.
        Check(objects == 47, "All 47 supported class/kind signatures mapped");
        // For each set row, builds a grade-5 piece from the owner's fourth signature kind (index
        // 3).
        foreach (object obj in EndgameData.Rows("sets")) { var row = J.Obj(obj); string owner = J.S(row, "hero", "");
            Item set = EndgameLoot.SetPiece(ItemArt.SignatureKinds(owner)[3], owner, J.S(row, "id", ""), 5);
            // Zeroing signatureVersion and emptying perkClass makes the piece look like old data,
            // so the check passes only if the owner class is still recovered.
            set.signatureVersion = 0; set.perkClass = "";
            Check(ItemArt.ClassOf(set) == owner && ItemArt.Collection(set) == owner, "Legacy set identity selects correct class " + set.setId); }
        // A hood with no owner, perk class or set must fall back to the "base" collection.
        Item shared = ItemArtFixture("hood", "", 3);
        shared.perkClass = ""; shared.setId = "";
        Check(ItemArt.Collection(shared) == "base", "Unbound shared saved gear remains shared");
        Check(ItemArt.Icon(null) == null && ItemArt.Drop(null) == null, "Empty equipment does not invent a painted object");
        var crests = new HashSet<Sprite>();
        // HashSet.Add returns false for a sprite already seen, so any two grades sharing a crest
        // fail this check.
        for (int grade = 3; grade <= 6; grade++) Check(ItemArt.GradeCrest(grade) != null && crests.Add(ItemArt.GradeCrest(grade)), "Four separate forged grade-seal geometries");
        Check(ItemArt.GradeCrest(2) == null, "Ordinary gear has no high-grade seal");
        RectTransform gallery = ItemArtGallery("FENNORIA / ORDINARY PAINTED EQUIPMENT");
        // Each base kind gets a tile in a grid of six per row, built as an ownerless grade-1
        // fixture so ordinary art is shown.
        int tile = 0; foreach (string kind in ItemArt.BaseKinds) ItemArtGalleryTile(gallery, ItemArtFixture(kind, "", 1), tile++, 6, new Vector2(138f, 129f), new Vector2(-345f, -73f));
        yield return Frames(3); yield return Shot("loot_base_33", true);
        // Deactivating first hides the gallery at once, because Unity's Destroy only takes effect
        // at the end of the frame and the next gallery is built right away.
        gallery.gameObject.SetActive(false); Destroy(gallery.gameObject);
        gallery = ItemArtGallery("FENNORIA / PAINTED SUPPLIES");
        int supplyTile = 0; foreach (string kind in ItemArt.SuppliesKinds) { Image supply = UI.Image(gallery, ItemArt.Base(kind), Color.white, "Supply_" + kind); supply.preserveAspect = true;
            // The x offset (index − 1.5) × 190 centres four tiles around zero. For example,
            // indices 0 to 3 give −285, −95, 95 and 285.
            UI.Place(supply.rectTransform, new Vector2(.5f, .5f), new Vector2((supplyTile++ - 1.5f) * 190f, 0f), new Vector2(168f, 190f), new Vector2(.5f, .5f));
            // Labels each supply below its image, with underscores replaced by spaces.
            UI.Place(UI.Text(supply.transform, kind.Replace('_', ' '), 16, UI.Gold, TextAnchor.MiddleCenter).rectTransform, new Vector2(.5f, 0f), new Vector2(0f, -28f), new Vector2(168f, 28f)); }
        yield return Frames(3); yield return Shot("loot_supplies_4", true);
        gallery.gameObject.SetActive(false); Destroy(gallery.gameObject);
        foreach (string owner in ItemArt.Classes) {
            gallery = ItemArtGallery("FENNORIA / " + owner.ToUpperInvariant() + " SIGNATURE COLLECTION");
            // Grades cycle as 3 + i % 4, so kinds 0 to 3 get grades 3 to 6 and kind 4 wraps back
            // to 3. Tiles are laid five per row.
            int i = 0; foreach (string kind in ItemArt.SignatureKinds(owner)) ItemArtGalleryTile(gallery, ItemArtFixture(kind, owner, 3 + i % 4), i++, 5, new Vector2(162f, 225f), new Vector2(-324f, -110f));
            yield return Frames(3); yield return Shot("loot_signature_" + owner, true);
            gallery.gameObject.SetActive(false); Destroy(gallery.gameObject);
            // Actual live acquisition/inventory surface for the character's objects.
            Prefs.touchControls = 0; Screen.SetResolution(1600, 1000, false); yield return Frames(6);
            NewGame(owner); yield return Frames(3); menus.PendingContinue(); yield return Frames(3); KillAll();
            // Empties backpack, stash and equipment so the inventory holds only the fixtures added
            // next. i is reset so the grades match the gallery.
            hero.backpack.Clear(); hero.stash.Clear(); hero.equipped.Clear(); i = 0;
            foreach (string kind in ItemArt.SignatureKinds(owner)) Check(hero.AddItem(ItemArtFixture(kind, owner, 3 + i++ % 4)), "Actual backpack accepts signature fixture " + owner + "/" + kind);
            ShowInventory(); yield return Frames(5); Canvas.ForceUpdateCanvases();
            Check(inventory != null, "Actual desktop inventory created for " + owner);
            // Inventory icons are found by the GameObject name "Icon", and each sprite name must
            // begin with "Loot <owner>:".
            if (inventory != null) { int liveIcons = 0; foreach (Image img in inventory.GetComponentsInChildren<Image>()) if (img.gameObject.name == "Icon") { liveIcons++; Check(img.sprite != null && img.sprite.name.StartsWith("Loot " + owner + ":"), "Desktop inventory uses signature object " + owner); }
                // On desktop the number of icons must equal the number of signature kinds. The
                // touch pass below checks only the sprite names.
                Check(liveIcons == ItemArt.SignatureKinds(owner).Count, "Desktop shows every class object " + owner); }
            yield return Shot("loot_inventory_desktop_" + owner, true); Resume();
            // Touch controls at 844×390 make ShowInventory open the mobile inventory checked next.
            Prefs.touchControls = 1; Screen.SetResolution(844, 390, false); yield return Frames(8); ShowInventory(); yield return Frames(5); Canvas.ForceUpdateCanvases();
            Check(mobileInventory != null, "Actual touch inventory created for " + owner);
            if (mobileInventory != null) foreach (Image img in mobileInventory.GetComponentsInChildren<Image>()) if (img.gameObject.name == "Icon") Check(img.sprite != null && img.sprite.name.StartsWith("Loot " + owner + ":"), "Touch inventory uses signature object " + owner);
            yield return Shot("loot_inventory_touch_" + owner, true); Resume();
            Prefs.touchControls = 0; Screen.SetResolution(1600, 1000, false); yield return Frames(8);
            // Pauses and clears menus before dropping the item, so the world pickup can be
            // inspected and photographed without an open menu.
            mode = GameMode.Pause; menus.Clear();
            // Uses the first backpack item, which depends on the AddItem calls above having placed
            // at least one fixture.
            Item worldItem = hero.backpack[0];
            Pickup drop = Drop(hero.Position + new Vector2(75f, 0f), "equipment", worldItem.rarity, worldItem);
            // Ticks the pickup by half a second before its Visual child is looked up.
            drop.Tick(.5f);
            SpriteRenderer visual = drop.transform.Find("Visual")?.GetComponent<SpriteRenderer>();
            // Requires the world sprite to be the same object as the inventory icon and the
            // renderer to use the shared world-lighting material.
            Check(visual != null && visual.sprite == ItemArt.Icon(worldItem) && visual.sharedMaterial == ItemArt.WorldMaterial, "Actual world drop uses the crafted object and world lighting " + owner);
            SnapCamera(); yield return Frames(4); yield return Shot("loot_world_" + owner, true);
        }
        yield return SignatureItemArtChecks005();
        // Clears the cached art pixels before the result is logged and the application quits with
        // exit code 1 on any failure.
        itemArtPixels.Clear();
        Log(failures == 0 ? "ITEM_ART_TEST_PASS" : "ITEM_ART_TEST_FAIL failures=" + failures);
        log?.Dispose(); Application.Quit(failures != 0 ? 1 : 0);
    }

    /// <summary>
    /// Checks that an ordinary item's details fit without scrolling, each with 1-unit tolerance:
    /// content height within viewport height, the text's preferred height within its rectangle,
    /// rendered text bounds inside the rendered viewport, and a hidden scrollbar. The measurements
    /// are recorded in premiumMetrics001.
    /// </summary>
    void PremiumCommonDetailsFit004(ScrollRect scroll, Text body, string context)
    {
        Canvas.ForceUpdateCanvases();
        Check(scroll != null && body != null, context + " measured item body exists");
        // The null check above only records a failure, so the method returns here to avoid
        // dereferencing a missing scroll or body.
        if (scroll == null || body == null) return;
        float view = scroll.viewport.rect.height, content = scroll.content.rect.height;
        Check(content <= view + 1f, context + " ordinary equipped head fits without scrolling content=" + content + " view=" + view);
        Check(body.preferredHeight <= body.rectTransform.rect.height + 1f, context + " measured text layout fits its allocated rectangle without truncation");
        Rect measured = Hud.RenderedBounds(body.rectTransform), visible = Hud.RenderedBounds(scroll.viewport);
        Check(measured.yMin >= visible.yMin - 1f && measured.yMax <= visible.yMax + 1f, context + " first through last requirement line are inside default viewport");
        Check(scroll.verticalScrollbar != null && !scroll.verticalScrollbar.gameObject.activeInHierarchy, context + " no overflow rail for fitting item");
        // physical_font_size multiplies the font size by the canvas scale. For example, 14 × 1.5
        // records 21.
        premiumMetrics001.Add(new Dictionary<string, object>{["context"] = context + "/itemfit004", ["content_height"] = content, ["viewport_height"] = view, ["body_preferred_height"] = body.preferredHeight, ["physical_font_size"] = body.fontSize * body.canvas.scaleFactor, ["text_bottom"] = measured.yMin, ["viewport_bottom"] = visible.yMin});
    }

    /// <summary>
    /// Reads the mobile detail body and requires every perk line, endgame line and the requirement
    /// text to appear in it, with no run of three newlines. It then checks comparison text for the
    /// default destination and, for rings, for both ring slots.
    /// </summary>
    void PremiumCompleteItemText004(Item item, string context)
    {
        string text = mobileInventory.PremiumItemBody001.text;
        Perk perk = ItemCatalog.PerkOf(item, hero.kind);
        if (perk != null) { Check(text.Contains(perk.name), context + " complete signature name"); foreach (string row in perk.lines) Check(text.Contains(row), context + " complete signature effect " + row); }
        foreach (string row in EndgameLoot.Lines(item)) Check(text.Contains(row), context + " complete set/perfected/equip-limit rule " + row);
        Check(text.Contains(ItemCatalog.Requirement(item)), context + " complete requirements");
        Check(!text.Contains("\n\n\n"), context + " no triple blank section gaps");
        PremiumComparisonComplete004(item, "", context);
        if (item.slot == "ring") { PremiumComparisonComplete004(item, "ring_left", context + " left destination"); PremiumComparisonComplete004(item, "ring_right", context + " right destination"); }
    }

    void PremiumComparisonComplete004(Item item, string destination, string context)
    {
        GearCompare.Result result = GearCompare.Evaluate(hero, item, destination);
        string text = GearCompare.RichItemDetailsSummary(hero, item, destination);
        // Builds the candidate header line to exclude below. Power and CDR are fractions shown as
        // percent, so EffPower 0.125 becomes "12.5%". The tier suffix appears only when tier > 0.
        string candidate = string.Format("Candidate{4} / Life {0:0} / Armor {1:0.0} / Power {2:0.0}% / CDR {3:0.0}%", item.EffHealth, item.EffArmor, item.EffPower * 100f, item.EffHaste * 100f, item.tier > 0 ? " (" + GearTiers.TierName(item.tier) + ")" : "");
        Perk perk = ItemCatalog.PerkOf(item, hero.kind);
        string identity = perk != null ? "Candidate / " + perk.name + ": " + string.Join(" ", perk.lines) : "";
        // Apart from the candidate header and the perk identity line, every GearCompare result
        // line must appear word for word in the rich summary.
        foreach (string row in result.lines) if (row != candidate && row != identity) Check(text.Contains(row), context + " retains authoritative comparison " + row);
        // A non-empty blockedReason must also appear in the summary text.
        if (result.blockedReason.Length > 0) Check(text.Contains(result.blockedReason), context + " retains complete equip restriction");
    }

    /// <summary>
    /// At 640×360, opens a long item's details and requires real overflow. It then checks that a
    /// touch swipe, the mouse wheel and the gamepad right stick each move the scroll position, and
    /// that reading changes no owned items or stats.
    /// </summary>
    System.Collections.IEnumerator PremiumLongDetailsInput004(Touchscreen touch, Item item)
    {
        // Unity's verticalNormalizedPosition is 1 at the top and 0 at the bottom, so a swipe
        // toward later lines must lower it and a wheel scroll toward the start must raise it.
        Screen.SetResolution(640, 360, false); yield return Frames(8);
        mobileInventory.Select(item.uid); mobileInventory.OpenDetails(); yield return Frames(4);
        ScrollRect scroll = mobileInventory.DetailScroll;
        // Owned items and stats are captured before any input so the final check can show reading
        // never triggered an equipment action.
        string context = hero.kind + " actual long item " + item.name, ownedBefore = StorageOwned(hero), statsBefore = StorageStats(hero);
        PremiumCompleteItemText004(item, context);
        Check(scroll.content.rect.height > scroll.viewport.rect.height + 1f, context + " genuine effects/comparison require overflow");
        Check(scroll.verticalScrollbar != null && scroll.verticalScrollbar.gameObject.activeInHierarchy, context + " visible overflow scrollbar");
        yield return Shot("itemfit004_" + hero.kind + "_long_640x360_top", true);
        float top = scroll.verticalNormalizedPosition;
        yield return PremiumUiDrag001(touch, scroll.viewport);
        Check(scroll.verticalNormalizedPosition < top - .01f, context + " actual touch swipe reveals later effects");
        Mouse mouse = Mouse.current; Vector2 point = Hud.RenderedBounds(scroll.viewport).center;
        top = scroll.verticalNormalizedPosition;
        InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = new Vector2(0f, 120f) }); yield return Frames(3);
        // A second mouse state with no scroll delta follows the wheel event, so the scroll is
        // applied once and not repeated.
        InputSystem.QueueStateEvent(mouse, new MouseState { position = point }); yield return Frames(2);
        Check(scroll.verticalNormalizedPosition > top + .001f, context + " actual wheel scrolls toward beginning");

        // The added gamepad is removed in the finally block, so it is removed even if the
        // coroutine is stopped partway.
        Gamepad pad = InputSystem.AddDevice<Gamepad>();
        try {
            yield return Frames(4); scroll = mobileInventory.DetailScroll;
            Button action = StorageButton(mobileInventory.transform, "Inventory:detail:close");
            // Selects the close button before the stick input, so focus sits on a fixed action
            // while the stick scrolls.
            EventSystem.current.SetSelectedGameObject(action.gameObject);
            top = scroll.verticalNormalizedPosition;
            InputSystem.QueueStateEvent(pad, new GamepadState { rightStick = new Vector2(0f, -1f) });
            // Holds the stick down until the view reaches the bottom or 600 frames pass, whichever
            // comes first.
            for (int frame = 0; frame < 600 && scroll.verticalNormalizedPosition > .001f; frame++) yield return Frames(1);
            // A default GamepadState releases the stick before the position is checked.
            InputSystem.QueueStateEvent(pad, default(GamepadState)); yield return Frames(3);
            Check(scroll.verticalNormalizedPosition < top - .01f, context + " actual controller right stick reads item effects");
            Check(scroll.verticalNormalizedPosition < .02f, context + " controller can reach final comparison line");
            Check(StorageOwned(hero) == ownedBefore && StorageStats(hero) == statsBefore, context + " reading does not activate equipment actions or mutate owned items/stats");
            // The close and equip buttons are checked against a 44-unit size after scrolling,
            // since they stay fixed while the content moves.
            PremiumUiBounds001((RectTransform)action.transform, context + " fixed close action", 44f);
            PremiumUiBounds001((RectTransform)StorageButton(mobileInventory.transform, "Inventory:detail:equip").transform, context + " fixed equip action", 44f);
            yield return Shot("itemfit004_" + hero.kind + "_long_640x360_bottom", true);
        } finally { InputSystem.RemoveDevice(pad); }
        // Reselects the equipped head item and restores the 844×390 touch size for the caller.
        mobileInventory.Select(hero.equipped["head"].uid); mobileInventory.OpenDetails();
        Screen.SetResolution(844, 390, false); yield return Frames(8);
    }

    /// <summary>
    /// Builds a 24×24 World through its non-public Allocate, SetFloor and FinishGrid methods. Floor
    /// covers cells 1 to 22 on both axes, leaving a one-cell border, and column 12 is then blocked
    /// along that span, splitting the floor into a left and a right part. FinishGrid runs last,
    /// after all floor and blocked cells are set.
    /// </summary>
    World LootGrid()
    {
        World zone = new GameObject("LootAccessGeometry").AddComponent<World>();
        zone.GetType().GetMethod("Allocate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(zone, new object[] { 24, 24 });
        MethodInfo floor = zone.GetType().GetMethod("SetFloor", BindingFlags.Instance | BindingFlags.NonPublic);
        for (int x = 1; x < 23; ++x) for (int y = 1; y < 23; ++y) floor.Invoke(zone, new object[] { x, y });
        for (int y = 1; y < 23; ++y) zone.BlockCell(Iso.World(12f, y));
        zone.zones.Add(new Zone { name = "loot fixture", at = new Vector2(6f, 10f) });
        zone.GetType().GetMethod("FinishGrid", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(zone, null);
        return zone;
    }

    void LootClearDrops()
    {
        // Skips entries that are already destroyed, and deactivates each pickup before Destroy,
        // which only takes effect at the end of the frame.
        foreach (Pickup pickup in pickups) if (pickup != null) { pickup.gameObject.SetActive(false); Destroy(pickup.gameObject); }
        pickups.Clear();
    }

    Pickup LootProbe(Vector2 at, Vector2? source = null)
    {
        // Makes a ring for the hero's kind and level to act as a generic equipment drop. The
        // optional source is passed through to Drop.
        Item item = ItemCatalog.Make("ring", 1, false, hero.kind, 1, hero.level);
        return Drop(at, "equipment", item.rarity, item, source);
    }

    void LootInputStep()
    {
        // Runs exactly one hero tick in Play mode with the input guard and UI-hover flag cleared,
        // then returns to Pause so nothing moves between steps.
        mode = GameMode.Play; inputGuard = 0; PointerOverUI = false;
        hero.Tick(Game.BotStep);
        mode = GameMode.Pause;
    }

    void LootKeyboardState(Keyboard device, params Key[] keys)
    {
        // Queues a state with only the given keys held, so calling with no keys releases every
        // key. InputSystem.Update applies it at once, before Controls.Tick reads it.
        InputSystem.QueueStateEvent(device, new KeyboardState(keys));
        InputSystem.Update(); Controls.Tick();
    }

    void LootMouseState(Mouse device, Vector2 screen, bool down)
    {
        // Builds a mouse state at the screen position, holding the left button only when down is
        // true.
        MouseState state = new MouseState { position = screen }; if (down) state = state.WithButton(InputMouseButton.Left, true);
        InputSystem.QueueStateEvent(device, state); InputSystem.Update(); Controls.Tick();
    }

    void LootFullBag()
    {
        hero.backpack.Clear();
        // Adds one filler ring per cell across ten columns and every capacity row, placed row by
        // row. For example, 4 rows give 40 fillers.
        for (int y = 0; y < hero.BackpackCapacityRows; ++y) for (int x = 0; x < 10; ++x) {
            Item filler = ItemCatalog.Make("ring", 0, true, hero.kind, 1, -1);
            filler.at = new Vector2Int(x, y); hero.backpack.Add(filler);
        }
    }

    /// <summary>
    /// Checks that gear the bag cannot hold never takes an objective's place as the nearest
    /// interactable, and that the F key, touch USE and the controller left shoulder all open the
    /// mission instead. The finally block restores the backpack, mission flags, touch state,
    /// devices and hero queue even if a check throws.
    /// </summary>
    void LootBlockedObjectiveChecks(Keyboard keyboard, Gamepad pad)
    {
        var before = new List<Item>(hero.backpack);
        bool wasDone = missionDone, wasPending = missionPending;
        try {
            LootFullBag();
            // Fillers were added row by row, so removing the last and the first leaves single free
            // cells at (9, last row) and (0, 0): free space, but no 2×2 block.
            hero.backpack.RemoveAt(hero.backpack.Count - 1); hero.backpack.RemoveAt(0);
            Item tome = ItemCatalog.Make("focus", 2, false, hero.kind, 1, -1);
            Pickup adjacent = Drop(hero.Position + new Vector2(20f, 0f), "equipment", tome.rarity, tome);
            Vector2Int space = ItemCatalog.FindSpace(hero.backpack, tome, hero.BackpackCapacityRows);
            bool fragmented = false;
            // A 1×1 probe finding a cell when the Tome found none proves the bag is fragmented
            // rather than full.
            if (space.x < 0) { space = ItemCatalog.FindSpace(hero.backpack, new Item { w = 1, h = 1 }, hero.BackpackCapacityRows); fragmented = space.x >= 0; }
            Check(fragmented, "Fragmented backpack has spare cells but cannot fit the actual 2x2 objective-adjacent Tome");
            // Hero and Tome snapshots taken here let later checks show that none of the queries or
            // inputs changed inventory, UIDs or coordinates.
            string heroSnapshot = Json.Write(hero.Snapshot()), tomeSnapshot = Json.Write(tome.ToData());
            foreach (string kind in new[] { "node", "mission", "portal", "service" }) {
                Pickup objective = Pickup.Create(this, actorsRoot, hero.Position + new Vector2(-20f, 0f), kind);
                pickups.Add(objective);
                // Unity's random state is stored as JSON so the check after the queries can show
                // they drew no random numbers.
                string rng = JsonUtility.ToJson(UnityEngine.Random.state);
                Check(objective.CanCollectFrom(hero, 100f) && NearInteractable() == objective, "Unfit close gear cannot starve a reachable " + kind);
                // Moves the objective from 20 to 90 units away, still within the 100-unit reach
                // passed to CanCollectFrom.
                objective.Position = hero.Position + new Vector2(-90f, 0f);
                Check(objective.CanCollectFrom(hero, 100f) && NearInteractable() == objective, "Unfit gear cannot starve a reachable " + kind + " beyond the old priority window");
                // Reversing the pickups list shows the choice does not depend on list order.
                pickups.Reverse(); Check(NearInteractable() == objective, "Full-bag " + kind + " fallback is independent of pickup iteration order");
                Check(JsonUtility.ToJson(UnityEngine.Random.state) == rng, "Capacity/priority query does not consume Unity RNG for " + kind);
                pickups.Remove(objective); objective.gameObject.SetActive(false); Destroy(objective.gameObject);
            }
            Check(Json.Write(hero.Snapshot()) == heroSnapshot && Json.Write(tome.ToData()) == tomeSnapshot, "Repeated capacity/priority queries do not mutate inventory or item UID/coordinates");

            foreach (string route in new[] { "keyboard F", "touch USE", "controller LB" }) {
                Pickup mission = Pickup.Create(this, actorsRoot, hero.Position + new Vector2(-27f, 0f), "mission");
                pickups.Add(mission); missionDone = false; hero.ClearQueue(); hero.ClearPointerIntent();
                // Each route first releases its input and then presses it, so the press registers
                // as a change from released. Afterwards the input is released again.
                if (route == "keyboard F") { LootKeyboardState(keyboard); LootKeyboardState(keyboard, Key.F); LootInputStep(); LootKeyboardState(keyboard); }
                else if (route == "touch USE") {
                    // Marks a recent touch before pressing Interact, and sets lastTouch back to
                    // −10 afterwards.
                    Controls.Touch.lastTouch = Time.unscaledTime; Controls.Tick();
                    Controls.Touch.pressed.Add(Act.Interact); LootInputStep(); Controls.Touch.pressed.Clear(); Controls.Touch.lastTouch = -10f;
                } else {
                    PadState(pad, default(GamepadState));
                    PadState(pad, default(GamepadState).WithButton(GamepadButton.LeftShoulder, true));
                    LootInputStep(); PadState(pad, default(GamepadState));
                }
                // The mission must open and complete, while the adjacent Tome stays unopened and
                // unowned.
                Check(mission.opened && missionDone && !adjacent.opened && hero.Source(tome.uid) == "", route + " activates the production mission terminal instead of retrying an unfit Tome");
                Check(Json.Write(hero.Snapshot()) == heroSnapshot && Json.Write(tome.ToData()) == tomeSnapshot, route + " objective fallback preserves the rejected loot and inventory");
                pickups.Remove(mission);
            }
            // With no objectives left, the unfit Tome is again both the nearest interactable and
            // the nearest loot.
            Check(NearInteractable() == adjacent && NearLoot() == adjacent, "Unfit gear alone retains shared full-bag feedback and deliberate A loot selection");
            // Removing items in columns 8 and up of the last two rows frees a 2×2 block in the
            // bottom-right corner.
            hero.backpack.RemoveAll(item => item.at.x >= 8 && item.at.y >= hero.BackpackCapacityRows - 2);
            Pickup reachableObjective = Pickup.Create(this, actorsRoot, hero.Position + new Vector2(-20f, 0f), "node");
            pickups.Add(reachableObjective);
            space = ItemCatalog.FindSpace(hero.backpack, tome, hero.BackpackCapacityRows);
            // Once the Tome fits, it wins over a node that is just as close.
            Check(space.x >= 0 && NearInteractable() == adjacent, "Close gear regains shared F/USE priority as soon as a real 2x2 opening is available");
        } finally {
            LootClearDrops();
            hero.backpack.Clear(); hero.backpack.AddRange(before);
            missionDone = wasDone; missionPending = wasPending;
            Controls.Touch.pressed.Clear(); Controls.Touch.lastTouch = -10f;
            LootKeyboardState(keyboard); PadState(pad, default(GamepadState)); hero.ClearQueue(); hero.ClearPointerIntent();
        }
    }
}
}
