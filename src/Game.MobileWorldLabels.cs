/*
 * Runs a coroutine that swaps the live world, foes, pickups, hero inventory and camera for a
 * collision-grid fixture, then checks how world-attached labels lay out on mobile and desktop.
 * These labels are enemy health bars, damage glyphs, ground captions and a plate. It saves the
 * current state, hides the existing foes and pickups, and spawns wolves and loot around the hero.
 * It then refreshes the HUD and labels, passes counts and rendered rectangles to Check, and calls
 * Shot between phases. Mobile runs add damage-glyph, modal-suppression and bar-expiry phases. The
 * finally block destroys what was spawned and puts the saved fields back, whether the iterator
 * finishes or throws.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static SeltaVik.UI;
using static SeltaVik.Iso;
using static SeltaVik.Controls;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// The context string is appended to every Check message and screenshot name. The desktop flag
    /// switches between mobile budgets and checking that desktop shows everything.
    /// </summary>
    IEnumerator MobileWorldLabelChecks(string context, bool desktop = false) {
        World originalWorld = world;
        Vector2 originalHero = hero.Position;
        Vector3 originalCamera = cam.transform.position;
        float originalZoom = cam.orthographicSize;
        // Copies are taken because foes and pickups are cleared in place below, and the finally
        // block needs the old contents to refill them.
        List<Foe> originalFoes = new List<Foe>(foes);
        List<Pickup> originalPickups = new List<Pickup>(pickups);
        // Each object's own activeSelf is recorded before it is deactivated, so the restore puts
        // back its prior state instead of forcing every object on.
        Dictionary<GameObject, bool> originalActive = new Dictionary<GameObject, bool>();
        foreach (Foe f in originalFoes)
            if (f != null) { originalActive[f.gameObject] = f.gameObject.activeSelf; f.gameObject.SetActive(false); }
        foreach (Pickup p in originalPickups)
            if (p != null) { originalActive[p.gameObject] = p.gameObject.activeSelf; p.gameObject.SetActive(false); }
        Foe originalBoss = boss; Foe originalStruck = lastStruck; Foe originalHover = hoveredFoe;
        float originalStruckTime = lastStruckTime; bool originalEncounter = encounterActive;
        List<Item> originalBag = new List<Item>(hero.backpack);
        Dictionary<string, Item> originalEquipment = new Dictionary<string, Item>(hero.equipped);

        World fixture = CollisionGrid();
        // This empty object only serves as the anchor transform for the plate added in the loot
        // phase.
        GameObject plateOwner = new GameObject("MobileLabelPresentationPlate");
        try {
            world = fixture;
            foes.Clear(); pickups.Clear(); enemyFrame = -1;
            hoveredFoe = lastStruck = boss = null;
            // The hero stands at Iso.World(18, 18), the same point as the fixture zone added next.
            hero.Position = Iso.World(18f, 18f); hero.UpdateAnimation(0f); UpdateCamera(0f);
            fixture.zones.Add(new Zone { name = "PRESENTATION FIXTURE", at = new Vector2(18f, 18f) });
            fixture.Reveal(hero.Position); encounterActive = true;

            List<Foe> near = new List<Foe>();
            // These are twelve offsets around the hero. Desktop expects exactly twelve bars, one
            // per wolf spawned here, while remote and screened must not add any.
            Vector2[] injuredOffsets = {
                new Vector2(-320f, -240f), new Vector2(0f, -250f), new Vector2(280f, -220f),
                new Vector2(-300f, -100f), new Vector2(300f, -100f), new Vector2(-280f, 80f),
                new Vector2(280f, 80f), new Vector2(-250f, 180f), new Vector2(250f, 180f),
                new Vector2(-280f, -190f), new Vector2(250f, -190f), new Vector2(-140f, -240f)
            };
            foreach (Vector2 offset in injuredOffsets) {
                Foe foe = SpawnEnemy("wolf", hero.Position + offset, false);
                // Setting hp to 55% of maxHp makes each wolf injured, so it is a candidate for a
                // health bar.
                foe.trainingDummy = true; foe.hp = foe.maxHp * .55f; foe.UpdateAnimation(0f);
                near.Add(foe);
            }
            Foe remote = SpawnEnemy("wolf", hero.Position, false);
            // The wolf is spawned at the hero and then moved 4000 units to the right, so it sits
            // far outside the local area.
            remote.trainingDummy = true; remote.Position = hero.Position + Vector2.right * 4000f;
            remote.hp *= .5f; remote.UpdateAnimation(0f);
            // Blocking cell (18, 20) puts solid geometry between the hero at (18, 18) and the wolf
            // at (18, 22). The Check on the next lines confirms the sight line really is cut.
            fixture.BlockCell(Iso.World(18f, 20f));
            Foe screened = SpawnEnemy("wolf", Iso.World(18f, 22f), false);
            screened.trainingDummy = true; screened.hp *= .5f; screened.UpdateAnimation(0f);
            Check(!world.ClearSight(hero.Position, screened.Position), context + " obscured foe really lies behind solid geometry");

            TouchHud.Instance.RefreshLayout(); hud.Refresh(); Canvas.ForceUpdateCanvases(); labels.Refresh(0f);
            // Waiting two frames and refreshing again lets canvas layout settle before rectangles
            // are measured.
            yield return Frames(2); hud.Refresh(); labels.Refresh(0f); Canvas.ForceUpdateCanvases();
            int visibleBars = 0; List<Rect> barRects = new List<Rect>();
            foreach ((Foe foe, RectTransform rt, bool names) in labels.VisibleEnemyBars) {
                visibleBars++;
                if (!desktop) {
                    Check(!names, context + " local health bars omit repeated level nameplates");
                    Check(foe != remote && foe != screened, context + " remote/through-wall foes have no local bar");
                    MobileAnnotationBounds(rt, context);
                    Rect outer = Hud.RenderedBounds(rt);
                    foreach (Rect earlier in barRects) Check(!outer.Overlaps(earlier), context + " visible local health bars remain separated");
                    barRects.Add(outer);
                    // This is the same rendered rect as outer. A height of at most 6.1 keeps the
                    // bar a thin strip.
                    Rect cue = Hud.RenderedBounds(rt); Check(cue.height <= 6.1f, context + " local health cue remains physically slim");
                }
            }
            // Desktop needs exactly 12 bars. Mobile allows at most 3. In landscape (height not
            // greater than width) mobile must also show at least one, while portrait may show
            // zero.
            Check(desktop ? visibleBars == 12 : visibleBars <= 3 && (Screen.height > Screen.width || visibleBars > 0), context + (desktop ? " desktop restores twelve injured bars" : " mobile local health budget is at most three and landscape retains relevant health feedback"));
            Log("WORLD_LABEL_GEOMETRY " + context + " visibleBars=" + visibleBars + " desktop=" + desktop);
            yield return Shot("mobile_world_bars_" + context, true, false);

            if (!desktop) {
                // Presentation-only damage fixture; exercises the world-attached glyphs themselves.
                labels.Refresh(4f);
                // There are 14 spawns in all. The 12 near wolves each get 7. The hero gets 17 with
                // the fourth flag set, which is the received-damage glyph the check finds by its
                // text "17". near[1] gets 13 with the third flag set, and the check expects some
                // glyph to contain "!".
                foreach (Foe foe in near) labels.Spawn(foe.Center, 7, false, false, false, foe.GetEntityId());
                labels.Spawn(hero.Center, 17, false, true, false, hero.GetEntityId());
                labels.Spawn(near[1].Center, 13, true, false, false, near[1].GetEntityId());
                labels.Refresh(0f); Canvas.ForceUpdateCanvases();
                int visibleDamage = 0; bool receivedVisible = false, critical = false;
                // Visible damage glyphs are counted as active Text children named "Damage". The
                // budget allows at most 8 of the 14 spawned.
                foreach (Text text in labels.GetComponentsInChildren<Text>()) if (text.name == "Damage" && text.gameObject.activeInHierarchy) {
                    visibleDamage++; receivedVisible |= text.text == "17"; critical |= text.text.Contains("!");
                }
                Check(visibleDamage <= 8 && receivedVisible && critical, context + " mobile feedback budget preserves received damage and critical hits");
                List<Rect> hitRects = new List<Rect>();
                // Each glyph rect must sit inside Screen.safeArea and avoid the hero rect and
                // every blocked HUD or control rect. It must also avoid every glyph already
                // checked; the growing hitRects list makes this a pairwise test.
                foreach (Rect rect in labels.MobileDamageBounds) {
                    Rect safe = Screen.safeArea;
                    Check(rect.xMin >= safe.xMin && rect.xMax <= safe.xMax && rect.yMin >= safe.yMin && rect.yMax <= safe.yMax, context + " actual hit glyphs stay inside safe area");
                    Check(!rect.Overlaps(labels.MobileHeroBounds), context + " actual hit glyphs leave player silhouette clear");
                    foreach (Rect obstacle in labels.MobileBlockedBounds) Check(!rect.Overlaps(obstacle), context + " actual hit glyphs leave HUD and controls clear");
                    foreach (Rect earlier in hitRects) Check(!rect.Overlaps(earlier), context + " separate hit totals do not overlap");
                    hitRects.Add(rect);
                }
                yield return Shot("mobile_world_feedback_" + context, true, false);
            }

            // Leaving the encounter and idling the wolves means the loot phase measures captions
            // outside combat.
            encounterActive = false; hoveredFoe = lastStruck = null;
            foreach (Foe foe in near) foe.state = FoeState.Idle;
            // The plate's owner sits 100 units above the hero, and the plate adds another 120
            // units of offset.
            plateOwner.transform.position = hero.Position + new Vector2(0f, 100f);
            labels.AddPlate(plateOwner.transform, new Vector2(0f, 120f), "VENUE / TRANSFER CONSOLE", UI.Gold, 15);

            Item equippedRing = ItemCatalog.Make("ring", 2, false, hero.kind, 30, 30);
            Item upgrade = ItemCatalog.Make("ring", 2, false, hero.kind, 30, 30);
            // The equipped ring has all stats zeroed and the candidate gets large ones, so the
            // caption should mark the ground item as an upgrade.
            equippedRing.health = 0; equippedRing.armor = 0f; equippedRing.power = equippedRing.haste = 0f;
            upgrade.health = 900; upgrade.armor = 50f; upgrade.power = .8f; upgrade.haste = .4f;
            hero.backpack.Clear(); hero.equipped.Clear(); hero.equipped["ring_left"] = equippedRing;
            // Filling every backpack cell (BackpackCapacityRows rows by 10 columns) with one-slot
            // fillers leaves no space, which the caption must report as BAG FULL.
            for (int y = 0; y < hero.BackpackCapacityRows; y++) for (int x = 0; x < 10; x++) {
                Item filler = ItemCatalog.Make("ring", 1, false, hero.kind, 1, 30); filler.at = new Vector2Int(x, y); hero.backpack.Add(filler);
            }
            // The loot lands 24 units right of the hero and 5 below, closer than the other
            // equipment, which lie 100 to 120 units away horizontally.
            Pickup loot = Pickup.Create(this, actorsRoot, hero.Position + new Vector2(24f, -5f), "equipment", upgrade.rarity, upgrade);
            pickups.Add(loot);
            // Nearby equipment must not hide terminal/mission indicators that are farther away.
            foreach (string kind in new[] { "portal", "mission", "node", "lift" }) {
                // All four route markers sit 1200 units to the right. On mobile, no caption for
                // them may appear.
                Pickup marker = Pickup.Create(this, actorsRoot, hero.Position + Vector2.right * 1200f, kind, 0, null);
                marker.title = "REMOTE ROUTE / DO NOT CLUTTER"; pickups.Add(marker);
            }
            // Several equipment items near one another: mobile prompts stay non-overlapping and no
            // duplicate comparison panel is shown.
            Vector2[] loosePositions = { new Vector2(-120f, -20f), new Vector2(120f, -20f),
                                         new Vector2(-100f,  40f), new Vector2(100f,  40f) };
            foreach (Vector2 pos in loosePositions) {
                Item item = ItemCatalog.Make("ring", 1, false, hero.kind, 1, 30);
                pickups.Add(Pickup.Create(this, actorsRoot, hero.Position + pos, "equipment", item.rarity, item));
            }
            hud.ClearToast(); hud.ClearComms();
            TouchHud.Instance.RefreshLayout(); hud.Refresh(); labels.Refresh(0f); Canvas.ForceUpdateCanvases();
            yield return Frames(2); labels.Refresh(0f); Canvas.ForceUpdateCanvases();
            string caption = labels.GroundCaption(loot);
            Check(caption.Contains("UPGRADE") && caption.Contains("BAG FULL"), context + " pre-pickup upgrade and capacity feedback stays visible");
            int visibleCaptions = 0; List<Rect> captionRects = new List<Rect>();
            foreach ((Pickup pickup, RectTransform rt) in labels.VisibleCaptions) {
                visibleCaptions++;
                if (!desktop) {
                    Check(pickup.kind == "equipment", context + " distant route prompts stay hidden");
                    MobileAnnotationBounds(rt, context);
                    Rect outer = Hud.RenderedBounds(rt);
                    foreach (Rect earlier in captionRects) Check(!outer.Overlaps(earlier), context + " nearest captions remain separated");
                    // Every visible caption is tested against every visible bar and every damage
                    // rect, not just against other captions.
                    foreach ((Foe foe, RectTransform bar, bool names) in labels.VisibleEnemyBars)
                        Check(!outer.Overlaps(Hud.RenderedBounds(bar)), context + " nearest captions leave health bars clear");
                    foreach (Rect damage in labels.MobileDamageBounds) Check(!outer.Overlaps(damage), context + " nearest captions leave hit feedback clear");
                    captionRects.Add(outer);
                }
            }
            // Desktop needs more than two captions and the loot selected as InspectedLoot. Mobile
            // needs at most two captions and no inspected loot.
            Check(desktop ? visibleCaptions > 2 && labels.InspectedLoot == loot : visibleCaptions <= 2 && labels.InspectedLoot == null,
                context + (desktop ? " desktop restores captions and detailed loot preview" : " mobile captions budget avoids a duplicate comparison panel"));
            // The expected prefix is "A / " while a physical pad is in use and "USE / " otherwise.
            if (!desktop) Check(caption.StartsWith((Controls.UsingPhysicalPad ? "A" : "USE") + " / "), context + " nearest gear shows the current touch/controller action");
            yield return Shot("mobile_world_loot_" + context, true, false);

            if (!desktop) {
                // Switching to Inventory mode stands in for an open modal screen. With it open, no
                // bar, caption or damage glyph may stay visible.
                mode = GameMode.Inventory; labels.Refresh(0f);
                int blockedMarkers = 0;
                foreach ((Foe foe, RectTransform bar, bool names) in labels.VisibleEnemyBars) blockedMarkers++;
                foreach ((Pickup pickup, RectTransform rt) in labels.VisibleCaptions) blockedMarkers++;
                Check(blockedMarkers == 0, context + " mobile modal screens suppress background world prompts and bars");
                int blockedDamage = 0;
                foreach (Text text in labels.GetComponentsInChildren<Text>())
                    if (text.name == "Damage" && text.gameObject.activeInHierarchy) blockedDamage++;
                Check(blockedDamage == 0, context + " modal hides background hit feedback");
                // Returning to Play must bring back the damage glyphs that have not expired yet.
                mode = GameMode.Play; labels.Refresh(0f);
                int restoredDamage = 0;
                foreach (Text text in labels.GetComponentsInChildren<Text>())
                    if (text.name == "Damage" && text.gameObject.activeInHierarchy) restoredDamage++;
                Check(restoredDamage > 0, context + " closing modal restores unexpired hit feedback");
                // The loop runs for 2.6 seconds of real time. Each frame advances labels by a
                // fixed 0.02, so the label time covered depends on the frame count, not on the
                // elapsed seconds.
                float fadeEnd = Time.realtimeSinceStartup + 2.6f;
                while (Time.realtimeSinceStartup < fadeEnd) { hud.Refresh(); labels.Refresh(.02f); yield return null; }
                visibleBars = 0;
                foreach ((Foe foe, RectTransform bar, bool names) in labels.VisibleEnemyBars) visibleBars++;
                // No bar should remain, because no wolf is hovered or last struck and all were
                // idled earlier.
                Check(visibleBars == 0, context + " unselected ordinary enemy bars expire after recent damage");
            }
        } finally {
            // Deactivating before Destroy hides each object at once, since Destroy only takes
            // effect later in the frame.
            foreach (Foe foe in new List<Foe>(foes)) if (foe != null) { foe.gameObject.SetActive(false); Destroy(foe.gameObject); }
            foreach (Pickup pickup in pickups) if (pickup != null) { pickup.gameObject.SetActive(false); Destroy(pickup.gameObject); }
            Destroy(plateOwner); Destroy(fixture.gameObject);
            // Restoring begins only after the spawned objects are queued for destruction, and the
            // saved list contents are then put back.
            world = originalWorld;
            foes.Clear(); foes.AddRange(originalFoes); pickups.Clear(); pickups.AddRange(originalPickups);
            enemyFrame = -1;
            foreach (KeyValuePair<GameObject, bool> row in originalActive)
                if (row.Key != null) row.Key.SetActive(row.Value);
            hero.Position = originalHero; hero.backpack.Clear(); hero.backpack.AddRange(originalBag);
            hero.equipped.Clear(); foreach (KeyValuePair<string, Item> row in originalEquipment) hero.equipped[row.Key] = row.Value;
            cam.transform.position = originalCamera; cam.orthographicSize = originalZoom;
            boss = originalBoss; lastStruck = originalStruck; hoveredFoe = originalHover; lastStruckTime = originalStruckTime; encounterActive = originalEncounter;
            // The mode is set to Play rather than to a saved value, and a final refresh rebuilds
            // the HUD and labels for the restored state.
            mode = GameMode.Play; hero.UpdateAnimation(0f); hud.Refresh(); labels.Refresh(0f);
        }
    }
}
}
