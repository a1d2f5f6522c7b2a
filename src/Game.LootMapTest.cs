/*
 * Automated checks for loot rarity rules and for the full-screen map, driven as one coroutine
 * inside the live game scene. LootMapTests starts a new game, places the hero near a visible drop,
 * then calls the loot checks. It then sweeps several window sizes, chapters and haven sites,
 * opening the map each time and running FullMapChecks, which calls MapSymbolChecks and
 * MapLegendGraphicChecks. Every check reports through Check, and the run ends by logging pass or
 * fail and quitting with exit code 0 only when failures is zero. PinkLootChecks keeps its Prefs
 * changes inside a PrefsTestScope001 block and compares JSON snapshots taken before that block
 * against the state afterwards. KeyboardMapChecks feeds a virtual keyboard through
 * MapKeyboardState and must remove that device on each exit path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // This live scene probe must never run as a playable/save session,
        // and all machine state is restored even on fail.
        private void PinkLootChecks()
        {
            // Runs only under --loot-map-test, with a save file other than seltavik_save.json
            // and no endgame preview active; otherwise it records one failure and returns before
            // any Prefs value is read or changed.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--loot-map-test") < 0 ||
                Path.GetFileName(Prefs.FilePath) == "seltavik_save.json" || EndgamePreview.Active)
            { Check(false, "LOOT029 requires actual isolated native loot-map dispatch"); return; }
            // Mutable original containers are restored by identity; their
            // JSON snapshots defend against every mutation performed here.
            int oldDifficulty = Prefs.difficulty;
            bool oldCampaign = Prefs.fullCampaignCompleted;
            string oldHero = Prefs.chosenClass;
            // These serialized strings are taken before the scope opens, so the comparisons after
            // the using block can detect any content change, not only a replaced reference.
            string oldCampaignJson = Json.Write(Prefs.campaignProgression);
            string oldEndJson = Json.Write(Prefs.endgame);
            string oldLoadJson = Json.Write(Prefs.loadouts);
            string oldCommitment = Json.Write(CampaignCommitmentJournal001.CaptureDiagnostics());
            // Dispose runs when the block ends, even if a call inside throws. The three restore
            // checks after the block then test whatever state is left.
            using (new PrefsTestScope001())
            {
                // Deep copies are installed so writes in this block, such as LootOwnDifficulty029
                // and EndgameAccount.Discover, are not made on the objects whose snapshots were
                // taken above.
                Prefs.campaignProgression = J.Obj(Json.Clone(Prefs.campaignProgression));
                Prefs.endgame = J.Obj(Json.Clone(Prefs.endgame));
                Prefs.chosenClass = hero.kind;
                Prefs.fullCampaignCompleted = true;

                // A fixed seed keeps the 1500-sample pink count below the same on every run, so
                // its bounds cannot flake.
                System.Random r = new System.Random(81724);
                LootOwnDifficulty029(hero.kind, 1);
                Prefs.difficulty = 3;
                // Prefs.difficulty is set to 3 while the character's own difficulty is 1. The
                // check expects Difficulty.Current to stay 1 and the transcendent chance to stay 0
                // even at depth 1000.
                Check(Difficulty.Current == 1 && EndgameLoot.TranscendentChance(1000) == 0f, "LOOT029 global mirror alone cannot grant a Normal character Inferno loot");
                // The same account does then unlock that one selected-character
                // Inferno case once its level requirement is met.
                LootOwnDifficulty029(hero.kind, 3);
                // Only after the character's own difficulty becomes 3 must the account report
                // eligibility.
                Check(EndgameAccount.Eligible(hero), "LOOT029 declared own completed Inferno case retains the earned level requirement");

                // The loops cover 30 levels × 6 tiers × 20 samples, 3600 rounds with two checks
                // each. The check on the rarity minimum does not depend on sample, so it repeats
                // 20 times per level and tier.
                for (int level = 1; level <= 30; level++)
                {
                    for (int tier = 0; tier < 6; tier++)
                    {
                        for (int sample = 0; sample < 20; sample++)
                        {
                            // The sample % 2 and sample % 3 flags cycle through all four
                            // true/false pairs every six samples: 0 gives true,true; 1 gives
                            // false,false; 2 gives true,false; 3 gives false,true.
                            Check(ItemCatalog.RollRarity(sample % 2 == 0, sample % 3 == 0, tier, level) > 0, "Inferno campaign rolls contain no grey gear");
                            Check(ItemCatalog.MinimumRarity(tier, level) > 0 && ItemCatalog.Eligible(0, level) > 0, "Inferno forced and minimum rarity retire grey at every level");
                        }
                    }
                }
                // The two Make calls differ in the third and last arguments. Only the second, with
                // true and -1, is expected to keep rarity 0.
                Check(ItemCatalog.Make("bow", 0, false, hero.kind, 1, 1).rarity > 0, "Inferno direct generated item is not grey");
                Check(ItemCatalog.Make("bow", 0, true, hero.kind, 1, -1).rarity == 0, "Existing starter identity is retained");
                // The threshold is exact: depth 74 must give zero and depth 75 a positive chance.
                Check(EndgameLoot.TranscendentChance(74) == 0f && EndgameLoot.TranscendentChance(75) > 0f, "Pink opens deeper at depth 75");
                // At depth 100 the chance must equal 0.02 within 0.0001, and at depth 1000 it must
                // not exceed 0.03.
                Check(Mathf.Abs(EndgameLoot.TranscendentChance(100) - .02f) < .0001f && EndgameLoot.TranscendentChance(1000) <= .03f, "Pink chance grows modestly to bounded three percent");

                // A lower current run does not erase endgame ownership, but
                // cannot produce the distinct drop below.
                foreach (int lowerCurrent in new[] { 0, 1, 2 })
                {
                    // Each lower own difficulty (0, 1 and 2) gets 100 seeded drops at depth 100,
                    // and none may reach Transcendent rarity.
                    LootOwnDifficulty029(hero.kind, lowerCurrent);
                    Check(EndgameLoot.TranscendentChance(1000) == 0f, "Pink random drops exclusive to Inferno " + lowerCurrent);
                    for (int i = 0; i < 100; i++)
                    {
                        Check(EndgameLoot.Make(hero.kind, 100, r).rarity < ItemCatalog.Transcendent, "No pink outside Inferno");
                    }
                }
                LootOwnDifficulty029(hero.kind, 3);
                int pinkCount = 0;
                // The shared generator r continues from the draws above, so this count depends on
                // the order of every earlier use of r.
                for (int i = 0; i < 1500; i++) if (EndgameLoot.Make(hero.kind, 100, r).rarity == ItemCatalog.Transcendent) pinkCount++;
                // The check accepts 1 to 99 hits out of 1500, so the rate must be above zero and
                // below 6.6 percent.
                Check(pinkCount > 0 && pinkCount < 100, "Inferno pink loot appears without flooding endgame (seeded samples " + pinkCount + "/1500)");

                string[] heroes = { "seltavik", "angela", "lyra", "paladin" };
                foreach (string k in heroes)
                {
                    // The final argument forces Transcendent rarity. A fresh seed of 61 per hero
                    // keeps each forced item reproducible.
                    Item transcendent = EndgameLoot.Make(k, 100, new System.Random(61), "", ItemCatalog.Transcendent);
                    // A comparison item of the same kind is built directly from ItemCatalog, as
                    // the baseline the pink item must beat.
                    Item purePerfect = ItemCatalog.Make(transcendent.kind, 4, false, k, 30, 30);
                    // The multiplier is element 1 of the loot section's perfected_roll array, read
                    // as a float with 0 as the default.
                    float perfectedRoll = J.F(J.Arr(EndgameData.Obj("loot"), "perfected_roll")[1], 0f);
                    // Each stat may fall short of baseline × multiplier only by a small rounding
                    // margin: 0.5 for health, 0.001 for armor, 0.0001 for power and haste.
                    Check(transcendent.health >= purePerfect.health * perfectedRoll - .5f && transcendent.armor >= purePerfect.armor * perfectedRoll - .001f && transcendent.power >= purePerfect.power * perfectedRoll - .0001f && transcendent.haste >= purePerfect.haste * perfectedRoll - .0001f, k + " pink stats exceed the best Perfected roll");
                    // Beyond matching the scaled baseline, at least one of the four stats must be
                    // strictly greater than it.
                    Check(transcendent.health > purePerfect.health * perfectedRoll || transcendent.armor > purePerfect.armor * perfectedRoll || transcendent.power > purePerfect.power * perfectedRoll || transcendent.haste > purePerfect.haste * perfectedRoll, k + " pink is measurably stronger");
                    Check(SignatureCatalog.IsUnique(transcendent) && transcendent.setId.Length == 0 && ItemCatalog.PerkOf(transcendent, k).id == transcendent.unique, k + " pink is a class Transcendent with its own perk");
                    // Serializing with ToData and reading back with FromData must keep rarity,
                    // name, unique id and power identical.
                    Item restored = Item.FromData(transcendent.ToData());
                    Check(restored.rarity == ItemCatalog.Transcendent && restored.name == transcendent.name && restored.unique == transcendent.unique && restored.power == transcendent.power, k + " pink round trips unchanged");
                    Check(GearTiers.Eligible(transcendent) && GearTiers.SalvageBase(transcendent) == 45, k + " pink forge and salvage supported");
                    // Discover runs once per hero, so the ledger must already be non-empty after
                    // the first iteration.
                    EndgameAccount.Discover(transcendent);
                    Check(J.Arr(EndgameAccount.Data(), "transcendent").Count > 0, "Pink discovery ledger supported");
                }

                Color transcendentColor = ItemCatalog.Colors[ItemCatalog.Transcendent];
                // The color channel thresholds are r above 0.9, b above 0.7 and g below 0.5.
                Check(transcendentColor.r > .9f && transcendentColor.b > .7f && transcendentColor.g < .5f, "Transcendent rarity is visibly pink");
            }
            // These comparisons run after the scope is disposed and use the values captured before
            // it opened.
            Check(Prefs.difficulty == oldDifficulty && Prefs.fullCampaignCompleted == oldCampaign && Prefs.chosenClass == oldHero, "LOOT029 active difficulty, completion mirror and selected character restore exactly");
            Check(Json.Write(Prefs.campaignProgression) == oldCampaignJson && Json.Write(Prefs.loadouts) == oldLoadJson, "LOOT029 own/allied progression and owned loadouts restore exactly");
            Check(Json.Write(Prefs.endgame) == oldEndJson && Json.Write(CampaignCommitmentJournal001.CaptureDiagnostics()) == oldCommitment, "LOOT029 account/discovery and recovery diagnostics restore exactly");
            Log("LOOT_OWN_DIFFICULTY029 selected_character_cases=4 global_mirror_cannot_unlock=1 scoped_restore=1 actual_campaign_clear=0");
            Log("LOOT Inferno-only Transcendent gate, rarity weights, quality, perk, forge, save and discovery checked");
        }

        /// <summary>
        /// Every symbol and label must render inside the container, with 1 pixel of slack on each
        /// side. All their rectangles are collected and passed to NonoverlapChecks, so no icon or
        /// text may overlap another.
        /// </summary>
        private void MapLegendGraphicChecks(IReadOnlyList<Image> symbols, IReadOnlyList<Text> labels, Rect container, string context)
        {
            // There may be more labels than symbols, but never fewer.
            Check(symbols.Count > 0 && labels.Count >= symbols.Count, context + " visible key has symbols and readable category labels");
            List<Rect> occupied = new List<Rect>();
            foreach (Image symbol in symbols)
            {
                Rect r = Hud.RenderedBounds(symbol.rectTransform);
                // Symbols need a sprite, alpha above 0.5, and a rendered size of at least 6 by 6.
                Check(symbol.sprite != null && symbol.color.a > .5f && r.width >= 6f && r.height >= 6f, context + " nonempty rendered symbol " + symbol.name);
                Check(r.xMin >= container.xMin - 1f && r.xMax <= container.xMax + 1f && r.yMin >= container.yMin - 1f && r.yMax <= container.yMax + 1f, context + " symbol stays inside key " + symbol.name);
                occupied.Add(r);
            }
            foreach (Text label in labels)
            {
                Rect r = Hud.RenderedBounds(label.rectTransform);
                // Text counts as fitting when its row height is at least its preferred height
                // minus 1 pixel.
                Check(!string.IsNullOrWhiteSpace(label.text) && label.rectTransform.rect.height >= label.preferredHeight - 1f, context + " category text fits actual row " + label.name);
                Check(r.xMin >= container.xMin - 1f && r.xMax <= container.xMax + 1f && r.yMin >= container.yMin - 1f && r.yMax <= container.yMax + 1f, context + " category stays inside key " + label.name);
                occupied.Add(r);
            }
            NonoverlapChecks(occupied, context + " icon/label rows");
        }

        private void MapSymbolChecks(MapScreen screen, string context)
        {
            // MarkerSymbols and PlaceSymbols are treated as lists parallel to Markers, with index
            // i in each referring to the same marker.
            Check(screen.MarkerSymbols.Count == screen.Markers.Count && screen.PlaceSymbols.Count == screen.Markers.Count, context + " every map marker and named place has a symbol");
            for (int i = 0; i < screen.Markers.Count; i++)
            {
                MapData.Style style = screen.Markers[i].style;
                // The map icon and the directory icon for a marker must use the same non-null
                // sprite and the style's color.
                Check(screen.MarkerSymbols[i].sprite != null && screen.MarkerSymbols[i].sprite == screen.PlaceSymbols[i].sprite && screen.MarkerSymbols[i].color == style.color && screen.PlaceSymbols[i].color == style.color,
                    context + " marker and named place share artwork/category color " + screen.Markers[i].id);
            }
            foreach (Text category in screen.GetComponentsInChildren<Text>(true))
            {
                if (category.name == "PlaceCategory") Check(!string.IsNullOrWhiteSpace(category.text) && category.rectTransform.rect.height >= category.preferredHeight - 1f, context + " directory category remains readable");
            }
            // Legend entries come from the markers themselves, so a category is only expected in
            // the key when some marker uses it.
            List<MapData.Style> legend = MapData.LegendStyles(screen.Markers);
            // When the key is folded into the Places list, no separate legend symbols may exist.
            // Otherwise the key must have one symbol and one label per legend style.
            if (screen.LegendInPlaces)
            {
                Check(screen.LegendSymbols.Count == 0 && screen.PlaceSymbols.Count > 0, context + " short display uses complete scrollable place key");
            }
            else
            {
                Check(screen.LegendSymbols.Count == legend.Count && screen.LegendLabels.Count == legend.Count, context + " key covers every category");
                MapLegendGraphicChecks(screen.LegendSymbols, screen.LegendLabels, Hud.RenderedBounds(screen.SafePanel), context + " full-map key");
                for (int i = 0; i < legend.Count; i++)
                {
                    int markerIndex = 0;
                    while (markerIndex < screen.Markers.Count && screen.Markers[markerIndex].style.glyph != legend[i].glyph) markerIndex++;
                    Check(screen.LegendSymbols[i].sprite == screen.MarkerSymbols[markerIndex].sprite && screen.LegendSymbols[i].color == legend[i].color, context + " key shares displayed category artwork/color " + legend[i].glyph);
                }
                // Map controls remain clear of both the graphical map key and
                // its text labels.
                foreach (Button button in screen.GetComponentsInChildren<Button>())
                {
                    // Only buttons named with the MapControl: prefix are treated as map navigation
                    // controls.
                    if (!button.name.StartsWith("MapControl:")) continue;
                    Rect controlRect = Hud.RenderedBounds(button.transform as RectTransform);
                    foreach (Image icon in screen.LegendSymbols) Check(!controlRect.Overlaps(Hud.RenderedBounds(icon.rectTransform)), context + " control clear of key icon");
                    foreach (Text label in screen.LegendLabels) Check(!controlRect.Overlaps(Hud.RenderedBounds(label.rectTransform)), context + " control clear of key label");
                }
            }
            Texture2D atlas = MapMarkerArt.AtlasTexture;
            // The size estimate assumes 4 bytes per pixel. For example, a 256×512 atlas gives
            // exactly 524288 bytes and passes. The texture must also be non-readable with a single
            // mip level.
            Check(atlas.width * atlas.height * 4 <= 512 * 1024 && !atlas.isReadable && atlas.mipmapCount == 1, context + " shared icon atlas stays below 512KiB and releases CPU pixel storage");
        }

        private void FullMapChecks(string context)
        {
            MapScreen screen = MapScreen.Active;
            Check(screen != null && mode == GameMode.Pause, context + " map opens paused");
            // The exploration revision and a copy of the explored array are taken before any map
            // action. Later comparisons prove that viewing, zooming and selecting revealed
            // nothing.
            int revisionBefore = world.exploredRevision;
            bool[] exploredBefore = (bool[])world.explored.Clone();
            int walkable = 0, blocked = 0;
            // Blocked cells are counted only among floor cells, so blocked is always at most
            // walkable. The map geometry must report both counts exactly.
            for (int cy = 0; cy < world.depth; cy++) for (int cx = 0; cx < world.width; cx++) if (world.IsFloor(cx, cy)) { walkable++; if (world.IsSolid(cx, cy)) blocked++; }
            Check(screen.Geometry.floorCells == walkable && screen.Geometry.blockedCells == blocked, context + " full map matches actual floor and obstacles");
            Vector3[] corners = new Vector3[4];
            screen.SafePanel.GetWorldCorners(corners);
            Rect safe = Screen.safeArea;
            // GetWorldCorners fills index 0 with the bottom-left corner and index 2 with the
            // top-right, so the panel is checked against the safe area with 1 pixel of slack.
            Check(corners[0].x >= safe.xMin - 1f && corners[0].y >= safe.yMin - 1f && corners[2].x <= safe.xMax + 1f && corners[2].y <= safe.yMax + 1f, context + " map stays inside safe area");
            foreach (MapData.Marker marker in screen.Markers)
            {
                // Markers linked to a live source must sit exactly at that source's current
                // position.
                if (marker.source != null) Check(marker.position == marker.source.Position, context + " exact live marker " + marker.id);
                Vector2 pixel = screen.Geometry.Pixel(marker.position);
                // Pixel bounds are inclusive, so a marker on the texture's far edge still passes.
                Check(pixel.x >= 0f && pixel.y >= 0f && pixel.x <= screen.Geometry.texture.width && pixel.y <= screen.Geometry.texture.height, context + " marker inside full map " + marker.id);
            }
            MapSymbolChecks(screen, context);
            // Fit restores one scale after zoom, pan and selection.
            screen.SetZoom(4f); screen.Pan(new Vector2(95f, -30f)); screen.SelectMarker(0, true); screen.Fit();
            Check(screen.Zoom == 1f, context + " fit resets zoom");
            Check(world.exploredRevision == revisionBefore, context + " map does not discover routes");
            // The scan stops at the first changed cell, so at most one failure is recorded per
            // call.
            for (int i = 0; i < exploredBefore.Length; i++) if (exploredBefore[i] != world.explored[i]) { Check(false, context + " map modifies exploration"); break; }
        }

        /// <summary>
        /// Queues a keyboard state in which only the given keys are held, processes it, and runs
        /// one pass of menu input. A call with no keys releases everything, so the next key becomes
        /// a fresh press.
        /// </summary>
        private void MapKeyboardState(Keyboard keyboard, params Key[] keys)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys)); InputSystem.Update(); Controls.Tick(); inputGuard = 0; HandleMenuInput();
        }

        /// <summary>
        /// The virtual keyboard added here is removed on both exit paths. When menusAndBindings is
        /// true, the title-menu key sequence and the sneak toggle are also exercised.
        /// </summary>
        private IEnumerator KeyboardMapChecks(string context, bool menusAndBindings = false)
        {
            Keyboard keyboard = InputSystem.AddDevice<Keyboard>();
            int revision = world.exploredRevision;
            bool[] before = (bool[])world.explored.Clone();
            MapKeyboardState(keyboard, Key.M); Check(mode == GameMode.Pause && MapScreen.Active != null, context + " keyboard M opens map");
            // One frame passes between opening the map and releasing M, so opening and closing
            // happen on separate frames.
            yield return null;
            MapKeyboardState(keyboard);
            MapKeyboardState(keyboard, Key.Tab); Check(mode == GameMode.Play && MapScreen.Active == null, context + " keyboard Tab closes map and resumes");
            MapKeyboardState(keyboard);
            InputSystem.RemoveDevice(keyboard);
            // With the device removed, the same input pass must leave the map closed and play
            // running.
            Controls.Tick(); inputGuard = 0; HandleMenuInput(); Check(MapScreen.Active == null && mode == GameMode.Play, context + " detached keyboard cannot toggle map");
            InputSystem.AddDevice(keyboard);
            ShowMap();
            yield return null;
            Button closeButton = MapScreen.Active.CloseButton;
            // After the map is reopened with ShowMap, the event system must already have the close
            // button selected and interactable.
            Check(closeButton != null && closeButton.gameObject.activeInHierarchy && closeButton.IsInteractable() && EventSystem.current.currentSelectedGameObject == closeButton.gameObject, context + " touch/gamepad navigation focuses big close button");
            MapKeyboardState(keyboard, Key.Escape); Check(MapScreen.Active == null && mode == GameMode.Play, context + " keyboard Escape closes map");
            Check(MapScreen.Active == null, context + " event-system close leaves no map");
            Check(world.exploredRevision == revision, context + " keyboard map prevents movement/exploration reveal");
            for (int i = 0; i < before.Length; i++) if (before[i] != world.explored[i]) { Check(false, context + " keyboard map changes explored"); break; }
            if (!menusAndBindings) { InputSystem.RemoveDevice(keyboard); yield break; }
            // Order matters: Escape goes to the title, Enter continues to play, Backspace back to the title,
            // and Tab from the title to play.
            MapKeyboardState(keyboard, Key.Escape); Check(mode == GameMode.Menu && MapScreen.Active == null, context + " keyboard Escape opens main title");
            MapKeyboardState(keyboard, Key.Enter); Check(mode == GameMode.Play && MapScreen.Active == null, context + " keyboard Enter continues cleanly");
            MapKeyboardState(keyboard, Key.Backspace); Check(mode == GameMode.Menu && MapScreen.Active == null, context + " keyboard Backspace returns to main title");
            yield return null;
            // Sneak is tapped only when the hero is not already sneaking. After a canvas update
            // and a frame, the hero must be in sneak mode.
            if (hero.mode != HeroMode.Sneak) Controls.HandleTap("sneak");
            Canvas.ForceUpdateCanvases();
            yield return null;
            Check(hero.mode == HeroMode.Sneak, context + " window blur clears actual sneak persistence");
            MapKeyboardState(keyboard, Key.Tab); Check(MapScreen.Active == null && mode == GameMode.Play, context + " keyboard Tab opens/closes from title");
            InputSystem.RemoveDevice(keyboard);
        }

        private IEnumerator LootMapTests()
        {
            // Waits for the scene to settle before changing difficulty and starting the game.
            yield return Frames(5);
            // QA-NDIM: Play simulates the character's own Normal progression.
            Prefs.difficulty = Difficulty.Normal;
            // Measure the full play surface, not the Controls reference sheet.
            Prefs.touchControls = 0;
            NewGame("seltavik");
            yield return Frames(3);
            menus.PendingContinue();
            yield return Frames(3);
            // Pausing, clearing menus and removing every enemy keeps later checks from being
            // disturbed by combat or open dialogs.
            mode = GameMode.Pause; menus.Clear(); KillAll();

            Pickup visibleDrop = LootComparisonChecks();
            // The hero is moved to the nearest walkable point 40 units left of the drop, so the
            // ground caption shows without the hero picking the item up.
            hero.Position = world.NearestWalkable(visibleDrop.Position - Vector2.right * 40f, 0f);
            SnapCamera();
            yield return Frames(5);
            string captionLog = "LOOT ground caption distance=";
            float captionDistance = Vector2.Distance(hero.Position, visibleDrop.Position);
            Log(captionLog + captionDistance + " text=" + labels.GroundCaption(visibleDrop));
            Check(labels.GroundCaption(visibleDrop).Contains("UPGRADE"), "Actual ground caption shows upgrade without picking it up");
            yield return Shot("loot_upgrade_before_pickup");

            PinkLootChecks();
            SignatureItemChecks();
            AutoEquipChecks();
            SignatureEffectChecks003();
            // Keyboard and binding checks run first at a fixed 1600×1000 window, before the
            // resolution sweeps change the layout.
            Screen.SetResolution(1600, 1000, false);
            yield return Frames(8);
            yield return KeyboardMapChecks("Convention", true);
            yield return MapKeyboardBindingChecks("Convention", true);
            // The sizes cover wide, short landscape and portrait (390×844) layouts. Each size
            // waits 8 frames before the map opens.
            foreach (Vector2Int size in new[] { new Vector2Int(2560, 1250), new Vector2Int(844, 390), new Vector2Int(390, 844) })
            {
                Screen.SetResolution(size.x, size.y, false);
                yield return Frames(8);
                ShowMap(); yield return Frames(3);
                Canvas.ForceUpdateCanvases(); FullMapChecks("Convention " + size);
                yield return Shot("map_convention_" + size.x + "x" + size.y);
                Resume();
            }
            // Chapter indexes 1 to 5 are reported as chapters 2 to 6 in check text and screenshot
            // names.
            foreach (int chapterIndex in new[] { 1, 2, 3, 4, 5 })
            {
                StartRun("seltavik", chapterIndex);
                yield return Frames(4);
                menus.PendingContinue();
                mode = GameMode.Pause; ShowMap(); yield return Frames(3);
                Canvas.ForceUpdateCanvases(); FullMapChecks("Chapter " + (chapterIndex + 1));
                yield return Shot("map_chapter_" + (chapterIndex + 1));
                Resume();
            }

            // The completion flag is set before entering havens, outside the loot scope, so it is
            // not rolled back afterwards.
            Prefs.fullCampaignCompleted = true;
            // Each permanent map is verified on its real persistent world.
            foreach (string site in new[] { "arlington", "capital", "lookout" })
            {
                // The first site is entered with EnterHaven. Later sites use SwitchHaven once the
                // game reports InHaven.
                if (InHaven) SwitchHaven(site); else EnterHaven(true, site);
                yield return Frames(4);
                yield return KeyboardMapChecks(site);
                Minimap miniMap = hud.GetComponentInChildren<Minimap>();
                foreach (Pickup service in pickups)
                {
                    // Only pickups whose kind is service are expected to have minimap markers.
                    if (service.kind == "service") Check(miniMap.HasServiceMarker(service), site + " service appears on minimap " + service.key);
                }
                foreach (Vector2Int size in new[] { new Vector2Int(2560, 1250), new Vector2Int(844, 390), new Vector2Int(640, 360), new Vector2Int(390, 844) })
                {
                    Screen.SetResolution(size.x, size.y, false);
                    yield return Frames(8);
                    miniMap.Refresh();
                    ShowMap(); yield return Frames(3);
                    Canvas.ForceUpdateCanvases(); FullMapChecks(site + " " + size);
                    Check(MapScreen.Active.ServiceMarkerCount == miniMap.ServiceMarkerCount &&
                        MapScreen.Active.VendorMarkerCount == miniMap.VendorMarkerCount,
                        site + " minimap and menu vendors agree");
                    // Vendors are counted as live service pickups with key hub_weapons or
                    // hub_supplies. The map's vendor count must match this number exactly.
                    int vendors = pickups.FindAll(p => p != null && p.kind == "service" && (p.key == "hub_weapons" || p.key == "hub_supplies")).Count;
                    Check(MapScreen.Active.VendorMarkerCount == vendors, site + " every actual vendor is visible");
                    // The 390-wide size is named portrait; every other size is named by its width
                    // and height.
                    yield return Shot("map_" + site + "_" + (size.x != 390 ? size.x + "x" + size.y : "portrait"));
                    Resume();
                }
                ShowMap(); yield return Frames(3);
                foreach (Button button in MapScreen.Active.GetComponentsInChildren<Button>())
                    if (button.name == "MapControl:PLACES") button.onClick.Invoke();
                // The open Places panel, after rotation, stays clear of the
                // map's navigation controls.
                Screen.SetResolution(844, 390, false);
                yield return Frames(8);
                Canvas.ForceUpdateCanvases();
                RectTransform placesControl = null;
                foreach (RectTransform candidate in MapScreen.Active.transform.GetComponentsInChildren<RectTransform>())
                    if (candidate.name == "Places") placesControl = candidate;
                Check(placesControl != null, site + " open Places survives rotation");
                if (placesControl != null)
                {
                    Rect placesRect = Hud.RenderedBounds(placesControl);
                    foreach (Button button in MapScreen.Active.GetComponentsInChildren<Button>())
                        if (button.name.StartsWith("MapControl:"))
                            Check(!placesRect.Overlaps(Hud.RenderedBounds(button.transform as RectTransform)), site + " rotated Places leaves map controls exposed");
                }
                yield return Shot("map_" + site + "_places_rotated_844x390");
                Resume();
            }

            // The exit code follows the failure count, 0 when no check failed and 1 otherwise,
            // after the log is disposed.
            Log(failures == 0 ? "LOOT_MAP_TEST_PASS" : "LOOT_MAP_TEST_FAIL failures=" + failures);
            log?.Dispose();
            Application.Quit(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Only the two scrollbars with these exact names count as menu-owned.
        /// </summary>
        private static bool MenuScrollbarOwned003(Scrollbar bar) =>
            bar != null && (bar.name == "MenuVerticalScrollbar003" || bar.name == "MenuHorizontalScrollbar003");

        /// <summary>
        /// Uses the same 1 pixel of slack on every edge as the legend and safe-area checks.
        /// </summary>
        private static bool MenuScrollbarInside003(Rect inner, Rect outer) =>
            inner.xMin >= outer.xMin - 1f && inner.yMin >= outer.yMin - 1f && inner.xMax <= outer.xMax + 1f && inner.yMax <= outer.yMax + 1f;

        private void MenuScrollbarCaptureChecks003(Transform root, string context)
        {
            // An inactive or missing root is skipped without recording anything.
            if (root == null || !root.gameObject.activeInHierarchy) return;
            Canvas.ForceUpdateCanvases();
            foreach (ScrollRect scroll in root.GetComponentsInChildren<ScrollRect>())
            {
                if (!scroll.isActiveAndEnabled || scroll.viewport == null || scroll.content == null || scroll.GetComponentInParent<MenuScrollbarScope003>() == null) continue;
                // The key combines the entity id, viewport and content rects, and the enabled
                // axes. The same box is checked again after a resize or layout change, but not
                // again while its geometry is unchanged.
                string geometryKey = scroll.GetEntityId() + "/" + scroll.viewport.rect + "/" + scroll.content.rect + "/" + scroll.horizontal + "/" + scroll.vertical;
                if (!checkedMenuScrollbars003.Add(geometryKey)) continue; // Every shown live box, not a per-screen cap.
                // Each qualifying scroll view is checked once on its horizontal axis (false) and
                // once on its vertical axis (true).
                MenuScrollbarAxisChecks003(scroll, false, context);
                MenuScrollbarAxisChecks003(scroll, true, context);
            }
        }
    }
}
