/*
 * Runs a scripted visual check pass as a coroutine, then quits. It starts a game and cycles the
 * window through several sizes to confirm that the inventory detail view keeps its text inside the
 * mask and scrolls only vertically. It then takes lighting screenshots for three players and
 * exercises the hero's effect dimmer: an overlapping foe, consolidated damage labels, bursts,
 * guidance placed before or after the sync, a flipped body, the lightning material and an empty
 * area. Each step waits with Frames or WaitForEndOfFrame so updates and late-frame work run before
 * state is read. Failed checks add up in failures, which sets the final log line and the exit
 * code. A helper clicks a control by queuing mouse state events.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Everything runs in a fixed order, and each later section depends on the game state left
        /// by the one before it. The coroutine ends by quitting the application, so nothing runs
        /// after it in the same session.
        /// </summary>
        private IEnumerator PolishCapture()
        {
            // Sets difficulty before NewGame, then calls menus.PendingContinue a few frames later.
            // The pauses between calls give each frame's updates time to run.
            yield return Frames(5);
            Prefs.difficulty = 1;
            NewGame("lyra");
            yield return Frames(3);
            menus.PendingContinue();
            yield return Frames(5);

            // Touch controls stay on only for the inventory layout checks and are set back to 0
            // once all sizes are done.
            Prefs.touchControls = 1;
            CheckDesertedComicCon("in polish fixture");
            // Six window sizes run from 2560x1250 down to 640x360. The last, 390x844, is the only
            // one taller than it is wide.
            var portraitSizes = new[] { new Vector2Int(2560, 1250), new Vector2Int(1600, 1000), new Vector2Int(1280, 720), new Vector2Int(844, 390), new Vector2Int(640, 360), new Vector2Int(390, 844) };
            foreach (var size in portraitSizes)
            {
                // The third argument is false, so each size runs windowed. Ten frames let the
                // layout settle at the new size.
                Screen.SetResolution(size.x, size.y, false);
                yield return Frames(10);
                // Each size is opened three times to confirm the bounds stay stable when the view
                // is reopened. Screenshots are taken only on repeat 0.
                for (var repeat = 0; repeat < 3; repeat++)
                {
                    ShowInventory();
                    yield return Frames(6);
                    // This needs an item of kind "headset" in the hero's backpack. The first match
                    // is selected by its uid before its details are opened.
                    mobileInventory.Select(hero.backpack.Find(i => i.kind == "headset").uid);
                    mobileInventory.OpenDetails();
                    yield return Frames(4);
                    // Forces a layout pass so the rects read below reflect this frame's sizes and
                    // not stale ones.
                    Canvas.ForceUpdateCanvases();
                    var view = mobileInventory.transform.Find("Surface/Inspector/DetailView") as RectTransform;
                    var content = view.Find("Content") as RectTransform;
                    var text = content.GetComponentInChildren<UnityEngine.UI.Text>();
                    // GetWorldCorners fills the corners as bottom-left, top-left, top-right,
                    // bottom-right. Index 0 therefore gives the left edge and index 2 the right
                    // edge, both converted into the view's local space so they can be compared
                    // with view.rect.
                    var corners = new Vector3[4];
                    text.rectTransform.GetWorldCorners(corners);
                    var left = view.InverseTransformPoint(corners[0]);
                    var right = view.InverseTransformPoint(corners[2]);
                    // The text must clear each side of the view by 7 units. For example, with a
                    // view rect spanning x -300..300, the text must fit within -293..293.
                    Check(left.x >= view.rect.xMin + 7 && right.x <= view.rect.xMax - 7, "Details left/right text bounds inside mask " + size + " repeat " + repeat);
                    Check(text.text.Contains("Signal Headset") && text.text.Contains("Life") && text.text.Contains("Armor"), "Headset name/stats retained");
                    Log("DETAIL_BOUNDS " + size + " repeat=" + repeat + " view=" + view.rect + " textX=" + left.x + ".." + right.x + " contentHeight=" + content.rect.height);
                    // The first shot shows the top of the details, before the scroll position
                    // changes.
                    if (repeat == 0) yield return Shot("details_" + size.x + "x" + size.y, true);
                    var scroll = view.GetComponent<UnityEngine.UI.ScrollRect>();
                    // In a ScrollRect, a vertical normalized position of 0 is the bottom and 1 is
                    // the top. The view is scrolled to the bottom for the second shot, then back
                    // to the top.
                    scroll.verticalNormalizedPosition = 0f;
                    yield return Frames(4);
                    if (repeat == 0) yield return Shot("details_bottom_" + size.x + "x" + size.y, true);
                    scroll.verticalNormalizedPosition = 1f;
                    yield return Frames(3);
                    // After scrolling down and back up, the content's horizontal anchored position
                    // must stay within 0.1 of zero.
                    Check(Mathf.Abs(content.anchoredPosition.x) < 0.1f, "Vertical scrolling never moves details horizontally");
                    // Resume is called before the next repeat opens the inventory again.
                    Resume();
                    yield return Frames(3);
                }
            }
            // Restores a 1600x1000 window and turns touch controls off before the lighting shots.
            Screen.SetResolution(1600, 1000, false);
            Prefs.touchControls = 0;
            yield return Frames(10);
            // Each player gets a new game. Mode is set to Pause and menus, toast and comms are
            // cleared, so each screenshot shows the scene alone.
            foreach (var player in new[] { "seltavik", "angela", "lyra" })
            {
                NewGame(player);
                yield return Frames(3);
                menus.PendingContinue();
                yield return Frames(4);
                mode = GameMode.Pause;
                menus.Clear();
                hud.ClearToast();
                hud.ClearComms();
                yield return Shot("lighting_" + player, true);
            }
            // Play mode is set back before the dimmer section spawns and animates actors.
            mode = GameMode.Play;

            // The player effect dimmer: a foe overlaps the hero, a burning hero and a rain of
            // bursts cover the player, and the dimmer is checked on, off and gated.
            {
                // A bear is placed 45 units below the hero with a move speed of 0, so it keeps
                // overlapping the hero while the checks run.
                var overlap = SpawnEnemy("bear", hero.Position + new Vector2(0f, -45f), false);
                overlap.moveSpeed = 0f;
                // The hero is set to burning, and both actors get UpdateAnimation(0f) so their
                // visuals reflect the new state before the paused frames are captured.
                hero.burning = 3f;
                hero.UpdateAnimation(0f);
                overlap.UpdateAnimation(0f);
                mode = GameMode.Pause;
                yield return Frames(2);
                // The silhouette is looked up once here and reused by the burst check below.
                var silhouette = hero.transform.Find("Body/PlayerSilhouette").GetComponent<SpriteRenderer>();
                Check(silhouette.enabled && silhouette.sprite != null, "Occluded/burning player has matching foreground silhouette");
                yield return Shot("player_occluded", true);
                var overlapId = overlap.GetEntityId();
                // Twenty labels are spawned at the hero, all tied to the bear's entity id. Twelve
                // use value 7, and eight use value 9 with the third argument set to true.
                for (var i = 0; i < 12; i++) labels.Spawn(hero.Center, 7, false, false, false, overlapId);
                for (var i = 0; i < 8; i++) labels.Spawn(hero.Center, 9, true, false, false, overlapId);
                // Labels are refreshed once with 0f before their active "Damage" texts are
                // counted. The check expects the twenty spawns to leave exactly two.
                labels.Refresh(0f);
                var compactDamageCount = 0;
                foreach (var damageText in labels.GetComponentsInChildren<UnityEngine.UI.Text>())
                    if (damageText.name == "Damage" && damageText.gameObject.activeInHierarchy) compactDamageCount++;
                Check(compactDamageCount == 2, "Twenty same-actor hits consolidate into regular and critical totals");
                yield return Shot("consolidated_feedback", true);
                // Burning is cleared and the bear is moved 500 units to the right, so only the
                // three bursts at the hero's center cover the player in the next check.
                hero.burning = 0f;
                overlap.Position += new Vector2(500f, 0f);
                for (var i = 0; i < 3; i++) Burst(hero.Center, 130f, new Color(.55f, .5f, 1f), .7f, 3, 0f, false);
                hero.UpdateAnimation(0f);
                yield return Frames(2);
                // The silhouette must be on Presentation.FxLayer and enabled.
                Check(silhouette.gameObject.layer == Presentation.FxLayer && silhouette.enabled, "Player silhouette renders above overlapping airborne bursts");
                yield return Shot("player_bursts", true);

                {
                    // The dimmer sits under the player body, never under the legs, on the
                    // effect layer at its own sorting order.
                    var bodyRenderer3310R4 = hero.transform.Find("Body").GetComponent<SpriteRenderer>();
                    // The null-conditional lookup lets a missing dimmer fail the check instead of
                    // throwing. Every later read of its enabled state also guards against null.
                    var dimmer3310R4 = hero.transform.Find("Body/FxEraser3310R4")?.GetComponent<SpriteRenderer>();
                    // One dimmer must exist under Body, on FxLayer, with a sorting order equal to
                    // FxEraser3310R4.Order and below 29960. No copy may sit under Body/Legs.
                    Check(dimmer3310R4 != null && dimmer3310R4.gameObject.layer == Presentation.FxLayer && dimmer3310R4.sortingOrder == FxEraser3310R4.Order && FxEraser3310R4.Order < 29960 && hero.transform.Find("Body/Legs/FxEraser3310R4") == null,
                        "C3310R4 ONE player effect dimmer sits on FxLayer after the combat band and before Overlay guidance and the outline");

                    // Dense bursts over the player engage the dimmer, at most 60%, switched on
                    // only at the end of the frame.
                    var fxBuffer3310R4 = Prefs.cinematic;
                    // Holds the gate block reason the later checks expect: "late_guidance" when
                    // Prefs.cinematic is on, empty otherwise. In the same way, the expected
                    // enabled state of the dimmer after a clear gate is the value of
                    // Prefs.cinematic itself.
                    var late3310R4 = fxBuffer3310R4 ? "late_guidance" : "";
                    // The enabled state is read before and after four UpdateAnimation calls. The
                    // check allows it to be on after the updates only if it was already on before,
                    // so the updates alone never switch it on.
                    var beforeSync3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    for (var i = 0; i < 4; i++) hero.UpdateAnimation(.1f);
                    var syncOnly3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    // End of frame lets the late gate run before the dimmer state is read.
                    yield return new WaitForEndOfFrame();
                    var denseCoverage3310R4 = hero.FxCoverageReview3310R4;
                    var denseDim3310R4 = hero.FxDim3310R4;
                    var denseOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    // Coverage must be at least 0.55 and the dim within 0.001 of 0.6. The enabled
                    // state must equal Prefs.cinematic. When on, the dimmer must use the body's
                    // sprite with alpha no higher than 0.6.
                    Check(denseCoverage3310R4 >= .55f && Mathf.Abs(denseDim3310R4 - .6f) < 1e-3f && (!syncOnly3310R4 | beforeSync3310R4) && denseOn3310R4 == fxBuffer3310R4 && (!denseOn3310R4 || dimmer3310R4.sprite == bodyRenderer3310R4.sprite) && (!denseOn3310R4 || dimmer3310R4.color.a <= .6f + 1e-5f),
                        "C3310R4 dense bursts over the player engage the effect dimmer on the body silhouette, at most 60%, switched on only by the final gate");
                    // Registered guidance over the player switches the dimmer off.
                    var guide3310R4 = new GameObject("Guidance3310R4");
                    // A glow sprite with the additive material is placed on FxLayer at the hero's
                    // position. It is registered through FxGuidance3310R4.Protect, so it counts as
                    // guidance when the next sync runs.
                    var guideRenderer3310R4 = guide3310R4.AddComponent<SpriteRenderer>();
                    guideRenderer3310R4.sprite = Art.Glow;
                    guideRenderer3310R4.sharedMaterial = Art.AdditiveMat;
                    guideRenderer3310R4.sortingOrder = -30839;
                    guide3310R4.layer = Presentation.FxLayer;
                    guide3310R4.transform.position = hero.Position;
                    FxGuidance3310R4.Protect(guideRenderer3310R4);
                    hero.UpdateAnimation(.1f);
                    yield return new WaitForEndOfFrame();
                    // With registered guidance over the player, the sync must report a dim of 0, a
                    // disabled dimmer and the block reason "protected_guidance".
                    var guidedDim3310R4 = hero.FxDim3310R4;
                    var guidedBlock3310R4 = hero.FxDimBlock3310R4;
                    var guidedOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(guidedDim3310R4 == 0 && !guidedOn3310R4 && guidedBlock3310R4 == "protected_guidance", "C3310R4 registered guidance under the player switches the effect dimmer off");
                    // Disabling the guide's renderer and running two syncs must bring back a
                    // positive dim with an empty reason.
                    guideRenderer3310R4.enabled = false;
                    for (var i = 0; i < 2; i++) hero.UpdateAnimation(.1f);
                    yield return new WaitForEndOfFrame();
                    Check(hero.FxDim3310R4 > 0f && hero.FxDimBlock3310R4 == "" && (dimmer3310R4 != null && dimmer3310R4.enabled) == fxBuffer3310R4, "C3310R4 the dimmer returns once the guidance is gone");
                    // Guidance moved onto the player after the sync blocks the dimmer at the
                    // end-of-frame gate, and the dimmer returns once the guidance is clear.
                    var clear3310R4 = hero.Position + new Vector2(-2400f, 0f);
                    // The clear point lies 2400 units to the left of the hero. The guide waits
                    // there during the syncs, so the sync sees no guidance; it is moved onto the
                    // hero only before the frame ends.
                    guide3310R4.transform.position = clear3310R4;
                    guideRenderer3310R4.enabled = true;
                    for (var i = 0; i < 2; i++) hero.UpdateAnimation(.1f);
                    var lateDim3310R4 = hero.FxDim3310R4;
                    var lateSync3310R4 = hero.FxDimBlock3310R4;
                    guide3310R4.transform.position = hero.Position;
                    yield return new WaitForEndOfFrame();
                    var moveOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    // In these checks, the sync-time reason (FxDimBlock3310R4) stays empty while
                    // the gate-time reason (FxGateBlock3310R4) records the late block. The two are
                    // read from separate properties for that reason.
                    var moveBlock3310R4 = hero.FxGateBlock3310R4;
                    guide3310R4.transform.position = clear3310R4;
                    yield return new WaitForEndOfFrame();
                    var moveClearOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(lateDim3310R4 > 0f && lateSync3310R4 == "" && !moveOn3310R4 && moveBlock3310R4 == late3310R4 && moveClearOn3310R4 == fxBuffer3310R4 && hero.FxGateBlock3310R4 == "",
                        "C3310R4 guidance moved onto the player after its sync blocks the dimmer at the LateUpdate gate, and it returns once clear");
                    // The same gate applies when a preview is rendered.
                    var preview3310R4 = new RenderTexture(64, 64, 24);
                    // A 64x64 render texture with a 24-bit depth buffer serves as the preview
                    // target. The guide is disabled and placed on the hero, and one sync runs
                    // while it is still off.
                    guideRenderer3310R4.enabled = false;
                    guide3310R4.transform.position = hero.Position;
                    hero.UpdateAnimation(.1f);
                    // (a) guidance enabled after the sync, checked at the preview
                    guideRenderer3310R4.enabled = true;
                    // RenderPreview acts as the gate here, with no frame wait. It is called once
                    // with the guide on and once with it off, and the dimmer state is read after
                    // each.
                    presentation.RenderPreview(preview3310R4);
                    var enableOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    var enableBlock3310R4 = hero.FxGateBlock3310R4;
                    guideRenderer3310R4.enabled = false;
                    presentation.RenderPreview(preview3310R4);
                    var enableClearOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(hero.FxDim3310R4 > 0f && hero.FxDimBlock3310R4 == "" && !enableOn3310R4 && enableBlock3310R4 == late3310R4 && enableClearOn3310R4 == fxBuffer3310R4 && hero.FxGateBlock3310R4 == "",
                        "C3310R4 guidance enabled after the sync blocks the dimmer at the RenderPreview gate, and it returns once clear");
                    // This sync runs with the guide disabled, so case (b) starts from a clear
                    // sync.
                    hero.UpdateAnimation(.1f);
                    // (b) guidance created after the sync
                    var created3310R4 = new GameObject("GuidanceLate3310R4");
                    // A second guide is built and registered with no UpdateAnimation afterwards,
                    // so only the end-of-frame gate can see it.
                    var createdRenderer3310R4 = created3310R4.AddComponent<SpriteRenderer>();
                    createdRenderer3310R4.sprite = Art.Glow;
                    createdRenderer3310R4.sharedMaterial = Art.AdditiveMat;
                    createdRenderer3310R4.sortingOrder = -30839;
                    created3310R4.layer = Presentation.FxLayer;
                    created3310R4.transform.position = hero.Position;
                    FxGuidance3310R4.Protect(createdRenderer3310R4);
                    yield return new WaitForEndOfFrame();
                    var createOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    var createBlock3310R4 = hero.FxGateBlock3310R4;
                    createdRenderer3310R4.enabled = false;
                    yield return new WaitForEndOfFrame();
                    var createClearOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(!createOn3310R4 && createBlock3310R4 == late3310R4 && createClearOn3310R4 == fxBuffer3310R4 && hero.FxGateBlock3310R4 == "",
                        "C3310R4 guidance created after the sync blocks the dimmer at the LateUpdate gate, and it returns once clear");
                    // The late guide is destroyed once its check is done; the first guide is
                    // reused for case (c).
                    Destroy(created3310R4);
                    // (c) guidance that grows onto the player after the sync
                    guide3310R4.transform.position = clear3310R4;
                    guideRenderer3310R4.enabled = true;
                    // Places the guide to the right of the body at x = body max.x + glow
                    // half-width + 40, which leaves a 40-unit gap between the two bounds. The
                    // Mathf.Max keeps the half-width at least 1, so the scale formula below never
                    // divides by zero.
                    var gCenter3310R4 = bodyRenderer3310R4.bounds;
                    var glowExtent3310R4 = Mathf.Max(1f, guideRenderer3310R4.bounds.extents.x);
                    guide3310R4.transform.position = new Vector3(gCenter3310R4.max.x + glowExtent3310R4 + 40f, gCenter3310R4.center.y, 0f);
                    hero.UpdateAnimation(.1f);
                    // Taken after a sync with the unscaled guide beside the body. It must be
                    // empty, because the sync saw no overlap.
                    var guidedByGrowth3310R4 = hero.FxDimBlock3310R4;
                    // The scale sets the grown half-width to E + 40 + b + 0.25E. For example, with
                    // a body max.x of 100, a body half-width b of 20 and a glow half-width E of
                    // 30, the guide sits at 170 and the scale is 90/30 + 0.25 = 3.25. The grown
                    // left edge is then 170 - 97.5 = 72.5, which passes the body center at 80 by a
                    // quarter of E.
                    var grown3310R4 = (glowExtent3310R4 + 40f + gCenter3310R4.extents.x) / glowExtent3310R4 + .25f;
                    guide3310R4.transform.localScale = new Vector3(grown3310R4, grown3310R4, 1f);
                    presentation.RenderPreview(preview3310R4);
                    var growOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    var growBlock3310R4 = hero.FxGateBlock3310R4;
                    // Resetting the scale and rendering the preview again must leave the gate
                    // clear.
                    guide3310R4.transform.localScale = Vector3.one;
                    presentation.RenderPreview(preview3310R4);
                    var growClearOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(guidedByGrowth3310R4 == "" && !growOn3310R4 && growBlock3310R4 == late3310R4 && growClearOn3310R4 == fxBuffer3310R4 && hero.FxGateBlock3310R4 == "",
                        "C3310R4 guidance that grows onto the player after the sync (PerfectedSignal resizes itself) blocks the dimmer at the RenderPreview gate, and it returns once clear");
                    // The guide is moved clear and synced, so case (d) starts without guidance.
                    guide3310R4.transform.position = clear3310R4;
                    hero.UpdateAnimation(.1f);
                    // (d) a body changed after the sync is never dimmed with a stale silhouette
                    bodyRenderer3310R4.flipX = !bodyRenderer3310R4.flipX;
                    yield return new WaitForEndOfFrame();
                    var flipOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    var flipBlock3310R4 = hero.FxGateBlock3310R4;
                    bodyRenderer3310R4.flipX = !bodyRenderer3310R4.flipX;
                    yield return new WaitForEndOfFrame();
                    var flipClearOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(!flipOn3310R4 && flipBlock3310R4 == (fxBuffer3310R4 ? "late_source" : "") && flipClearOn3310R4 == fxBuffer3310R4 && hero.FxGateBlock3310R4 == "",
                        "C3310R4 a body changed after the sync is never dimmed with a stale silhouette, and the dimmer returns once it matches");
                    // The first guide is destroyed, and the preview texture is released before its
                    // object is destroyed.
                    guideRenderer3310R4.enabled = false;
                    Destroy(guide3310R4);
                    preview3310R4.Release();
                    Destroy(preview3310R4);
                    // The lightning body material is never dimmed.
                    var bodyMaterial3310R4 = bodyRenderer3310R4.sharedMaterial;
                    // The original material is kept and restored after one frame. The check
                    // expects a dim of 0 and the block reason "storm" while the lightning material
                    // is set.
                    bodyRenderer3310R4.sharedMaterial = Art.LightningCharacterMat;
                    hero.UpdateAnimation(.1f);
                    yield return new WaitForEndOfFrame();
                    var stormDim3310R4 = hero.FxDim3310R4;
                    var stormBlock3310R4 = hero.FxDimBlock3310R4;
                    var stormOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    bodyRenderer3310R4.sharedMaterial = bodyMaterial3310R4;
                    hero.UpdateAnimation(.1f);
                    Check(stormDim3310R4 == 0f && !stormOn3310R4 && stormBlock3310R4 == "storm", "C3310R4 the storm material is not dimmed");
                    // Away from any effect the dimmer is zero and disabled.
                    var away3310R4 = hero.Position;
                    // The hero is moved 2400 units to the right and run through four syncs, so no
                    // effect covers the player. The original position is restored afterwards and
                    // applied with UpdateAnimation(0f).
                    hero.Position += new Vector2(2400f, 0f);
                    for (var i = 0; i < 4; i++) hero.UpdateAnimation(.1f);
                    yield return new WaitForEndOfFrame();
                    var quietDim3310R4 = hero.FxDim3310R4;
                    var quietOn3310R4 = dimmer3310R4 != null && dimmer3310R4.enabled;
                    Check(quietDim3310R4 == 0f && !quietOn3310R4, "C3310R4 with no effect over the player the dimmer is zero and disabled");
                    hero.Position = away3310R4;
                    hero.UpdateAnimation(0f);
                    // Logs the measured values so a run can be compared with the checks'
                    // thresholds without opening the screenshots.
                    Log("POLISH_FX_DIM3310R4 dense_coverage=" + denseCoverage3310R4.ToString("0.000") + " dense_dim=" + denseDim3310R4.ToString("0.000") + " dense_enabled=" + denseOn3310R4 + " cinematic=" + Prefs.cinematic + " quiet_dim=" + quietDim3310R4.ToString("0.000") + " quiet_enabled=" + quietOn3310R4 + " guidance_dim=" + guidedDim3310R4.ToString("0.000") + " guidance_block=" + guidedBlock3310R4 + " storm_dim=" + stormDim3310R4.ToString("0.000") + " storm_block=" + stormBlock3310R4);
                    // Adds each gate block reason and clear state, plus the FxEraser3310R4
                    // counters for late guidance and late source blocks.
                    Log("POLISH_FX_GATE3310R4 before_sync_enabled=" + beforeSync3310R4 + " sync_only_enabled=" + syncOnly3310R4 + " move_block=" + moveBlock3310R4
                        + " move_clear_enabled=" + moveClearOn3310R4 + " enable_preview_block=" + enableBlock3310R4 + " enable_clear_enabled=" + enableClearOn3310R4
                        + " create_block=" + createBlock3310R4 + " create_clear_enabled=" + createClearOn3310R4 + " grow_preview_block=" + growBlock3310R4 + " grow_clear_enabled=" + growClearOn3310R4
                        + " flip_block=" + flipBlock3310R4 + " flip_clear_enabled=" + flipClearOn3310R4 + " late_guidance_blocks=" + FxEraser3310R4.LateGuidanceBlocks + " late_source_blocks=" + FxEraser3310R4.LateSourceBlocks);
                }
            }

            // The final line and the exit code depend only on failures: exit code 0 when it is
            // zero, 1 otherwise. log?.Close tolerates a null log.
            Log(failures == 0 ? "POLISH_CAPTURE_PASS" : "POLISH_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures == 0 ? 0 : 1);
        }
        /// <summary>Clicks a control with the given mouse through queued input events: moves
        /// to the center of the control's rendered bounds, presses the button, then releases
        /// it, waiting two frames after each step.</summary>
        private IEnumerator PremiumCompactMouse003(Mouse mouse, RectTransform target, MouseButton button = MouseButton.Left)
        {
            // A null target is recorded as a failed check, and the coroutine ends without queuing
            // any input.
            Check(target != null, "Compact desktop actual mouse target exists");
            if (target == null) yield break;
            // The same point is used for all three events, so the press and release land where the
            // pointer was moved.
            var point = Hud.RenderedBounds(target).center;
            // A new MouseState has no buttons down, so the first and last events carry only the
            // position. Only the middle event sets the given button.
            var state = new MouseState { position = point };
            InputSystem.QueueStateEvent(mouse, state);
            yield return Frames(2);
            state = new MouseState { position = point };
            InputSystem.QueueStateEvent(mouse, state.WithButton(button, true));
            yield return Frames(2);
            state = new MouseState { position = point };
            InputSystem.QueueStateEvent(mouse, state);
            yield return Frames(2);
        }
    }
}
