/*
 * Drives an automated run through hub arrival, the hub guide, the minimap and the full map,
 * recording each expectation through Check and quitting with exit code 0 only when the shared
 * failures count is still zero. HubGuideTests is a coroutine: it first tests MapMarkerLayout
 * placement, then starts a run, enters a haven and visits three sites at four window sizes,
 * capturing screenshots along the way. It reads and writes Prefs throughout, and its later checks
 * compare against values snapshotted early, so the order of steps matters. The remaining helpers
 * build item-art fixtures, check painted loot sprites against their atlas pixels, and lay out a
 * gallery grid of item tiles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator HubGuideTests()
        {
            yield return Frames(5);
            // Every Place call in a batch receives this same list, and NonoverlapChecks then reads
            // it as the set of placed badge bounds.
            var anchors = new List<Rect>();
            // All twenty requests share the anchor (95, 0), only three units inside the right edge
            // of the rectangle spanning -98 to 98, so the batch tests crowding against a border.
            for (int i = 0; i < 20; i++)
                Check(MapMarkerLayout.Place(new Vector2(95f, 0f), new Rect(-98f, -98f, 196f, 196f), 9.5f, 3f, anchors,
                    out _, 96f, false), "Twenty clustered minimap badges have bounded free slots " + i);
            NonoverlapChecks(anchors, "Clustered circle");
            // Cleared so the rectangle batch is not tested against the circle batch's bounds.
            anchors.Clear();
            // Fourteen requests, all at the origin, inside a wide and short 360 by 90 area.
            for (int i = 0; i < 14; i++)
                Check(MapMarkerLayout.Place(Vector2.zero, new Rect(-180f, -45f, 360f, 90f), 17f, 4f, anchors,
                    out _, 0f, false), "Fourteen clustered short-landscape full-map badges fit " + i);
            NonoverlapChecks(anchors, "Clustered rectangle");

            // Resets the preferences that affect the run so that it starts from known values: no
            // cinematic, no pending story, touch mode 2 and difficulty 1.
            Prefs.cinematic = false;
            Prefs.pendingStory = "";
            Prefs.touchControls = 2;
            Prefs.difficulty = 1;
            StartRun("seltavik", 3, 0, false);
            yield return Frames(3);
            menus.PendingContinue();
            yield return Frames(4);
            // Empties the gateway dictionary so no guide flags exist, which the check below labels
            // as an old gateway without flags.
            KillAll();
            Prefs.fullCampaignCompleted = true;
            Prefs.campaignComplete = false;
            Prefs.gateway = new Dictionary<string, object>();
            encounterActive = false;
            EnterHaven(false, "arlington");
            yield return Frames(4);
            // Snapshots the narrative JSON and the hub_return stage and encounter, each defaulting
            // to 0; later checks compare against these to show that the tours change neither.
            string savedNarrative = Json.Write(Prefs.narrative);
            int savedStage = J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", 0);
            int savedEncounter = J.I(J.Obj(Prefs.gateway, "hub_return"), "encounter", 0);
            // HubArrival runs with automated cleared, and the check below expects the guide to
            // open; the flag is restored right after each such call.
            bool automation = automated;
            automated = false;
            HubArrival(true);
            automated = automation;
            Check(HubGuideScreen.Active != null && HubGuideSeen("arlington"), "Old gateway without flags receives its first guide");
            Check(Json.Write(Prefs.narrative) == savedNarrative, "Guide does not rewrite narrative branches");
            yield return Frames(3);
            HubGuideScreen.Active.Close();
            yield return Frames(2);
            automated = false;
            // A second arrival after closing the guide must leave the guide closed and the game in
            // Play mode.
            HubArrival(true);
            automated = automation;
            Check(HubGuideScreen.Active == null && mode == GameMode.Play, "Restore does not repeat a seen or skipped guide");
            // Saves and reloads so the check below reads the acknowledgement back from stored
            // gateway data.
            SaveLoadout(true);
            Prefs.Load();
            Check(HubGuideSeen("arlington"), "Guide acknowledgement survives save/load in additive gateway data");

            foreach (var site in new[] { "arlington", "capital", "lookout" })
            {
                // After each switch, the stored checkpoint must still equal the values snapshotted
                // before the tours.
                SwitchHaven(site);
                yield return Frames(4);
                Check(J.I(J.Obj(Prefs.gateway, "hub_return"), "stage", 0) == savedStage
                    && J.I(J.Obj(Prefs.gateway, "hub_return"), "encounter", 0) == savedEncounter,
                    site + " transfer preserves campaign checkpoint");
                // Arlington's guide was already shown and closed above, so only the other sites
                // expect a first guide here.
                if (site != "arlington")
                {
                    automated = false;
                    HubArrival(true);
                    automated = automation;
                    Check(HubGuideSeen(site) && HubGuideScreen.Active != null,
                        site + " receives its own first guide");
                    HubGuideScreen.Active.Close();
                    yield return Frames(2);
                }
                // One wide desktop window, two landscape phone sizes and one portrait phone size.
                foreach (var size in new Vector2Int[] {
                    new Vector2Int(2560, 1250), new Vector2Int(844, 390),
                    new Vector2Int(640, 360), new Vector2Int(390, 844) })
                {
                    // Widths below 1000 select the compact fixture: 844, 640 and 390 do, while
                    // 2560 does not. Touch mode is 1 for compact and 2 otherwise, and the check
                    // below expects the HUD to follow.
                    bool compactFixture298 = size.x < 1000;
                    Prefs.touchControls = compactFixture298 ? 1 : 2;
                    Screen.SetResolution(size.x, size.y, false);
                    // Waits eight frames for the new resolution before the layouts are refreshed
                    // and measured.
                    yield return Frames(8);
                    TouchHud.Instance?.RefreshLayout();
                    hud.Refresh();
                    Canvas.ForceUpdateCanvases();
                    Check(TouchHud.Instance != null && TouchHud.Instance.MobileLayout == compactFixture298
                        && hud.minimap.IsCompact == compactFixture298,
                        site + " actual HUD mode matches requested fixture " + size);
                    ShowHubGuide();
                    yield return Frames(3);
                    Canvas.ForceUpdateCanvases();
                    HubGuideScreen guide = HubGuideScreen.Active;
                    // The arrival page must include the hub purpose and the chapter title for the
                    // snapshotted stage.
                    Check(guide != null && guide.Copy.Contains(HubPurpose()) && guide.Copy.Contains(ChapterTitle(savedStage)),
                        site + " arrival explains purpose and next mission " + size);
                    GuideSafeArea(guide, site + " " + size);
                    yield return Shot("hub_" + site + "_arrival_" + size.x + "x" + size.y, true, false);
                    guide.SetPage(1);
                    yield return Frames(3);
                    Canvas.ForceUpdateCanvases();
                    // Counts only unopened service pickups that are active in the hierarchy. Each
                    // one must appear in the guide with its title and purpose, and the guide's row
                    // count must equal the count exactly.
                    int services = 0;
                    foreach (Pickup pickup in pickups)
                        if (pickup != null && pickup.kind == "service" && !pickup.opened && pickup.gameObject.activeInHierarchy)
                        {
                            services++;
                            Check(guide.Copy.Contains(MapData.ServiceTitle(pickup))
                                && guide.Copy.Contains(HubServicePurpose(pickup)),
                                site + " guide covers actual service " + pickup.key);
                        }
                    Check(guide.ServiceRows == services, site + " no invented or omitted services " + size);
                    // A normalized position of 0 scrolls to the bottom. The check passes when the
                    // content already fits the viewport or has moved up.
                    guide.Scroll.verticalNormalizedPosition = 0f;
                    yield return Frames(3);
                    Check(guide.Scroll.content.rect.height <= guide.Scroll.viewport.rect.height
                        || guide.Scroll.content.anchoredPosition.y > 0f,
                        site + " last service reachable by scrolling " + size);
                    yield return Shot("hub_" + site + "_services_" + size.x + "x" + size.y, true, false);
                    guide.Close();
                    yield return Frames(3);
                    // Clears comms and toasts, then waits 3.1 seconds before checking that the
                    // minimap is visible.
                    hud.ClearComms();
                    hud.ClearToast();
                    yield return Seconds(3.1f, null);
                    yield return Frames(2);
                    Minimap minimap = hud.minimap;
                    minimap.Refresh();
                    Check(minimap.gameObject.activeInHierarchy,
                        site + " actual minimap visible after ambient notices " + size);
                    // Compact branch: the minimap is a round, masked disc that must act as the map
                    // button.
                    if (Prefs.touchControls == 1)
                    {
                        hud.Refresh();
                        Canvas.ForceUpdateCanvases();
                        RectTransform mapButton = minimap.MapTouchTarget;
                        Button mapAction = mapButton.GetComponent<Button>();
                        Check(mapButton == minimap.DiscBounds && mapAction != null && mapAction.enabled
                            && mapButton.GetComponent<Mask>() != null,
                            site + " compact disc is the actual masked map button " + size);
                        if (mapAction != null)
                        {
                            Check(mapAction.targetGraphic == mapButton.GetComponent<Image>()
                                && mapAction.targetGraphic.raycastTarget,
                                site + " map disc graphic receives UI input " + size);
                            Rect mapRect = Hud.RenderedBounds(mapButton);
                            // The disc must be at least 90 units tall and square to within 1 unit.
                            Check(mapRect.height >= 90f
                                && Mathf.Abs(mapRect.width - mapRect.height) < 1f,
                                site + " round map retains readable physical tap target " + size);
                            TouchPanelChecks(mapButton, Screen.safeArea, site + " map action " + size, true);
                            Check(minimap.ContainsCompactPoint(mapRect.center)
                                && minimap.IsRaycastLocationValid(mapRect.center, null),
                                site + " actual map centre receives input " + size);
                            // One unit inside the top-right corner of the disc's bounding square.
                            // For a 100 by 100 disc, that point is 49 units from the centre on
                            // each axis, about 0.98 of the radius each, and 0.98² + 0.98² ≈ 1.92 >
                            // 1, so it lies outside the circle and input there must be rejected.
                            Vector2 transparentCorner = mapRect.max - Vector2.one;
                            Check(!minimap.ContainsCompactPoint(transparentCorner)
                                && !minimap.IsRaycastLocationValid(transparentCorner, null),
                                site + " transparent map corner passes input through " + size);
                            foreach (RectTransform badge in minimap.VisibleServiceBadges)
                            {
                                Rect r = Hud.RenderedBounds(badge);
                                // dx and dy are the badge edges farthest from the disc centre,
                                // divided by the radius. The test requires the farthest corner to
                                // lie inside the unit circle, with a tolerance of 0.001. For
                                // example, 0.6 and 0.7 give 0.36 + 0.49 = 0.85, which passes.
                                float dx = Mathf.Max(Mathf.Abs(r.xMin - mapRect.center.x),
                                    Mathf.Abs(r.xMax - mapRect.center.x)) / (mapRect.width * 0.5f);
                                float dy = Mathf.Max(Mathf.Abs(r.yMin - mapRect.center.y),
                                    Mathf.Abs(r.yMax - mapRect.center.y)) / (mapRect.height * 0.5f);
                                Check(dx * dx + dy * dy <= 1.001f,
                                    site + " actual service glyph stays within circular mask " + size);
                            }
                            yield return CircularMapInputChecks(site + "_hub_" + size.x + "x" + size.y);
                        }
                    }
                    else
                    {
                        // Desktop branch: the title, legend, frame and objective panel are
                        // measured in rendered bounds, and the containment test allows 1 unit of
                        // slack on each side.
                        hud.Refresh();
                        Canvas.ForceUpdateCanvases();
                        Rect title = Hud.RenderedBounds(minimap.TitleBounds);
                        Rect legend = Hud.RenderedBounds(minimap.ServiceLegendBounds);
                        Rect frame = Hud.RenderedBounds(minimap.FrameBounds);
                        Rect objective = Hud.RenderedBounds(hud.ObjectivePanel);
                        Check(!title.Overlaps(legend),
                            site + " desktop location title clear of actual service legend " + size);
                        Check(legend.xMin >= frame.xMin - 1f && legend.xMax <= frame.xMax + 1f
                            && legend.yMin >= frame.yMin - 1f && legend.yMax <= frame.yMax + 1f,
                            site + " desktop complete legend inside actual frame " + size);
                        Check(!legend.Overlaps(objective) && !frame.Overlaps(objective),
                            site + " desktop objective clear of actual legend and frame " + size);
                        MapLegendGraphicChecks(minimap.ServiceLegendSymbols, minimap.ServiceLegendLabels,
                            legend, site + " desktop service key " + size);
                    }
                    // The badge count is compared with the unopened, active services counted from
                    // the guide's service page.
                    NonoverlapChecks(minimap.ServiceBadgeBounds, site + " minimap " + size);
                    Check(minimap.ServiceBadgeBounds.Count == services,
                        site + " every service has a separated minimap badge " + size);
                    foreach (Pickup pickup in pickups)
                        if (pickup != null && pickup.kind == "service")
                        {
                            Check(minimap.HasServiceMarker(pickup), site + " visible minimap service " + pickup.key);
                            Check(minimap.ServiceLegendText.Contains(MapData.ServiceStyle(pickup).glyph),
                                site + " minimap legend includes " + pickup.key);
                            var style = MapData.ServiceStyle(pickup);
                            Image symbol = minimap.ServiceSymbol(pickup);
                            Check(symbol != null && symbol.sprite != null && symbol.color == style.color,
                                site + " minimap category has artwork/color " + pickup.key);
                            // The visible key exists only outside compact mode. Its symbol is
                            // found by the name prefix plus glyph and must share the marker's
                            // sprite and colour.
                            if (Prefs.touchControls != 1)
                            {
                                Image legendSymbol = minimap.ServiceLegendSymbols.Find(s => s.name
                                    == "ServiceLegendSymbol:" + style.glyph);
                                Check(legendSymbol != null && symbol != null
                                    && legendSymbol.sprite == symbol.sprite
                                    && legendSymbol.color == symbol.color,
                                    site + " minimap symbol matches visible key " + pickup.key);
                            }
                        }
                    yield return Shot("hub_" + site + "_minimap_" + size.x + "x" + size.y, true, false);
                    ShowMap();
                    yield return Frames(3);
                    Canvas.ForceUpdateCanvases();
                    MapScreen map = MapScreen.Active;
                    // Fit must keep every marker's badge visible without overlap. A displaced
                    // badge must still report the marker's source position.
                    map.Fit();
                    MapSymbolChecks(map, site + " " + size);
                    NonoverlapChecks(map.VisibleBadgeBounds, site + " full map fit " + size);
                    Check(map.VisibleBadgeBounds.Count == map.Markers.Count,
                        site + " fit keeps every badge visible " + size);
                    foreach (MapData.Marker marker in map.Markers)
                    {
                        Check(map.LegendGlyphs.Contains(marker.style.glyph),
                            site + " full-map legend covers " + marker.id);
                        if (marker.source != null)
                            Check(marker.position == marker.source.Position,
                                site + " displacement retains geographic location " + marker.id);
                    }
                    yield return Shot("hub_" + site + "_map_" + size.x + "x" + size.y, true, false);
                    // A deep zoom and a far pan must still produce no overlapping badges. Fit and
                    // Resume then restore the map and play for the next window size.
                    map.SetZoom(8f);
                    map.Pan(new Vector2(3000f, -3000f));
                    NonoverlapChecks(map.VisibleBadgeBounds, site + " panned and zoomed full map " + size);
                    map.Fit();
                    Resume();
                }
                // The guide must still open on request after all the size passes.
                ShowHubGuide();
                yield return Frames(2);
                Check(HubGuideScreen.Active != null, site + " guide replay remains available");
                HubGuideScreen.Active.Close();
                yield return Frames(2);
            }
            Check(Json.Write(Prefs.narrative) == savedNarrative, "All hub tours preserve story decisions");
            yield return SideOpChecks();
            // The pass or fail line is logged, the log is disposed, and the process exit code is 1
            // if any check failed.
            Log(failures == 0 ? "HUB_GUIDE_TEST_PASS" : "HUB_GUIDE_TEST_FAIL failures=" + failures);
            log?.Dispose();
            Application.Quit(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Builds a fixed item for art tests. Make receives the rarity capped at 4, and the field
        /// is then overwritten with the requested value, so rarity 6 is built as 4 but reported as
        /// 6. Calibration, tier and investment are set to constants.
        /// </summary>
        Item ItemArtFixture(string kind, string owner, int rarity)
        {
            Item item = ItemCatalog.Make(kind, Mathf.Min(rarity, 4), false, owner, 30, 30);
            item.rarity = rarity;
            item.signatureVersion = 0;
            item.calibration = 2;
            item.tier = 1;
            item.invested = 8;
            return item;
        }
        /// <summary>
        /// Checks that a painted loot sprite has packed bounds, comes from the atlas for its
        /// collection, is larger than 3 pixels on each side, and has a plausible share of opaque
        /// pixels.
        /// </summary>
        void CheckPaintedLoot(Sprite sprite, string collection, string kind)
        {
            Check(ItemArt.HasRegion(collection, kind), "Packed alpha bounds exist for " + collection + "/" + kind);
            Check(sprite != null, "Painted sprite exists for " + collection + "/" + kind);
            if (sprite == null) return;
            Check(sprite.texture == Resources.Load<Texture2D>(ItemArt.AtlasPath(collection)),
                "Uses new painted atlas for " + collection + "/" + kind);
            Check(sprite.rect.width > 3 && sprite.rect.height > 3,
                "Nonzero painted bounds for " + collection + "/" + kind);
            // The coverage count needs pixel access, so unreadable textures stop after the earlier
            // checks.
            if (!sprite.texture.isReadable) return;
            // Pixels are cached per texture, so sprites sharing an atlas read it only once.
            if (!itemArtPixels.TryGetValue(sprite.texture, out Color32[] pixels))
                itemArtPixels[sprite.texture] = pixels = sprite.texture.GetPixels32();
            int opaque = 0, total = 0;
            // Ceil and floor keep the scan to whole pixels that lie fully inside the sprite rect.
            // The index below is row-major across the whole atlas width.
            for (int y = Mathf.CeilToInt(sprite.rect.yMin); y < Mathf.FloorToInt(sprite.rect.yMax); y++)
                for (int x = Mathf.CeilToInt(sprite.rect.xMin); x < Mathf.FloorToInt(sprite.rect.xMax); x++)
                {
                    total++;
                    if (pixels[y * sprite.texture.width + x].a > 16) opaque++;
                }
            // Opaque means alpha above 16. The coverage must be above 2.5% and below 98%: a 64 by
            // 64 rect (4096 pixels) needs more than 102.4 and fewer than 4014.08 opaque pixels.
            Check(opaque > total * 0.025f && opaque < total * 0.98f,
                "Item is visible on true transparent padding " + collection + "/" + kind
                + " coverage=" + opaque + "/" + total);
        }
        /// <summary>
        /// Clears menus, pauses the game and returns a full-screen root with a dark backdrop and a
        /// gold title near the top, to which callers add tiles.
        /// </summary>
        RectTransform ItemArtGallery(string title)
        {
            menus.Clear();
            mode = GameMode.Pause;
            RectTransform root = UI.Rect(menuCanvas.transform, "LootArtGallery");
            UI.Fill(root, 0);
            UI.Fill(UI.Image(root, Art.Square, new Color(0.018f, 0.023f, 0.036f, 1), "Backdrop", false).rectTransform, 0f);
            UI.Place(UI.Text(root, title, 25, UI.Gold, TextAnchor.MiddleCenter, true).rectTransform,
                new Vector2(0.5f, 1), new Vector2(0, -18), new Vector2(1100, 40));
            return root;
        }
        /// <summary>
        /// Places tiles row-major. Index 7 with 5 columns gives column 2, row 1, at offset plus
        /// (2·cell.x, −cell.y). Each tile is 8 units smaller than its cell to leave a gap. The icon
        /// area is the cell minus 24 by 35, which leaves room for the 24-unit name strip along the
        /// bottom. Tiles are tinted by a darkened rarity colour and outlined in that colour at 0.7
        /// alpha.
        /// </summary>
        void ItemArtGalleryTile(Transform parent, Item item, int index, int columns, Vector2 cell, Vector2 offset)
        {
            int x = index % columns, y = index / columns;
            Image tile = UI.Image(parent, Art.Square, V.Darken(ItemCatalog.Colors[item.rarity], 0.86f),
                "Gallery_" + item.kind, false);
            UI.Place(tile.rectTransform, new Vector2(0.5f, 1), offset + new Vector2(x * cell.x, -y * cell.y),
                cell - new Vector2(8, 8), new Vector2(0.5f, 1));
            UI.Outlined(tile, V.A(ItemCatalog.Colors[item.rarity], 0.7f), 1);
            Image icon = UI.Image(tile.transform, ItemArt.Icon(item), Color.white, "Icon", false);
            icon.preserveAspect = true;
            UI.Place(icon.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -5),
                cell - new Vector2(24, 35), new Vector2(0.5f, 1));
            ItemArt.AddGradeCrest(tile.transform, item, 16f);
            UI.Place(UI.Text(tile.transform, ItemCatalog.Types[item.kind].name, 12,
                new Color(0.83f, 0.84f, 0.88f), TextAnchor.MiddleCenter, false).rectTransform,
                new Vector2(0.5f, 0), new Vector2(0, 3), new Vector2(cell.x - 12, 24), new Vector2(0.5f, 0));
        }
    }
}
