/*
 * Runs an in-game self-check of the HUD's desktop level-banner placement, calling private Hud
 * fields and layout methods through reflection and reporting each outcome through Check. It
 * snapshots the Hud's compact flag, banner level, timers, texts, rect transforms and active
 * states. It then stages dialogue, notice and banner cards, invokes the banner layout, and
 * compares the result with slots computed here: a card rule that pushes a slot below overlapping
 * cards, a projection of the hero's bounds into screen pixels, and 8 px safe-area insets. A sweep
 * grows the dialogue card in thirteen steps, and three staged cases force an unobstructed slot, a
 * same-y side slot and a case with no card-clear slot off the body. Any exception becomes one
 * failed Check, and the outer finally writes back every value snapshotted before the try.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Needs hud and hero set. If the LevelBanner child or any reflected member is missing, it
        /// records one failed check and returns before changing any state.
        /// </summary>
        private void ReadabilityBannerChecks3640() {
            // Only private instance members are looked up, so each Hud field and layout method
            // read below must be a non-public instance member.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // banner is null when hud or its root is missing, or when the LevelBanner child is not
            // a RectTransform; that null fails the readiness check instead of throwing.
            var banner = hud == null || hud.root == null ? null : hud.root.Find("LevelBanner") as RectTransform;
            var compact = typeof(Hud).GetField("compact", flags);
            var bannerLevel = typeof(Hud).GetField("lastBannerLevel", flags);
            // Order is bannerTime, toastTime, commsTime; the three values are later compared as a
            // sequence to show the layout wrote no timer.
            var clocks = new[] { "bannerTime", "toastTime", "commsTime" }.Select(n => typeof(Hud).GetField(n, flags)).ToArray();
            // The locals below take these by index: the toastText field goes into objectiveText,
            // commsText into toastText, and commsSpeaker into commsText.
            var cueTexts = new[] { "toastText", "commsText", "commsSpeaker" }.Select(n => typeof(Hud).GetField(n, flags)).ToArray();
            var layoutNotice = typeof(Hud).GetMethod("LayoutDesktopComms", flags);
            var layoutToast = typeof(Hud).GetMethod("LayoutDesktopToast3162", flags);
            var layout = typeof(Hud).GetMethod("LayoutDesktopBanner3633", flags);
            var layoutOld = typeof(Hud).GetMethod("LayoutLevelBanner", flags);
            // Every reflected member must resolve, so a missing Hud member shows up as this one
            // check rather than a null reference later.
            var ready = hero != null && hud != null && banner != null && compact != null && bannerLevel != null &&
                clocks.All(f => f != null) && cueTexts.All(f => f != null) &&
                layoutNotice != null && layoutToast != null && layout != null && layoutOld != null;
            Check(ready, "readability3640 current hero/HUD banner fixture exists");
            // Returning here, before the try, means the restoring finally never runs against
            // members that did not resolve.
            if (!ready) return;
            var objectiveText = (Text)cueTexts[0].GetValue(hud);
            var toastText = (Text)cueTexts[1].GetValue(hud);
            var commsText = (Text)cueTexts[2].GetValue(hud);
            var toast = hud.ToastPanel; var comms = hud.CommsPanel;
            // The old level is kept as a plain object because it is only written back through
            // SetValue and never inspected.
            var oldCompact = (bool)compact.GetValue(hud); var oldLevel = bannerLevel.GetValue(hud);
            var oldClocks = clocks.Select(f => f.GetValue(hud)).ToArray();
            // Distinct keeps each rect once, so the finally restores it once; passing true
            // includes inactive banner children.
            var rects = new[] { toast, comms, toastText.rectTransform, commsText.rectTransform }
                .Concat(banner.GetComponentsInChildren<RectTransform>(true)).Distinct().ToArray();
            // Seven transform properties per rect, held at the same index as rects so the finally
            // can pair them up.
            var oldRects = rects.Select(rt => (rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition, rt.sizeDelta,
                rt.localRotation, rt.localScale)).ToArray();
            var texts = new[] { objectiveText, toastText, commsText }.Concat(banner.GetComponentsInChildren<Text>(true)).Distinct().ToArray();
            // Text, font size and color per Text, held at the same index as texts.
            var oldText = texts.Select(t => (t.text, t.fontSize, t.color)).ToArray();
            // activeSelf rather than activeInHierarchy, because SetActive in the finally restores
            // each object's own flag.
            var toastWasActive = toast.gameObject.activeSelf; var commsWasActive = comms.gameObject.activeSelf; var bannerWasActive = banner.gameObject.activeSelf;
            try {
                // Compact is forced off so the desktop layout paths run; the compact case is
                // checked on its own near the end.
                compact.SetValue(hud, false);
                // Clamped at .01 so dividing a pixel distance by it never divides by zero. For
                // example, at scaleFactor 2 a 100 px shift becomes 50 units of anchoredPosition.
                var scale = Mathf.Max(.01f, hud.root.GetComponentInParent<Canvas>().scaleFactor);
                // oldBanner is the reset anchored position that every staged placement starts
                // from.
                var safe = Screen.safeArea; var oldBanner = new Vector2(0f, -196f);
                // The Hud's own blocker is read here; the branch below rebuilds the expected rect
                // independently and compares the two.
                var heroKnown = hud.DesktopHeroBounds3699(out var heroBody);
                var scope3705 = new cu { safe = safe, heroBody = heroBody, scale = scale };
                // The Body child's SpriteRenderer, or null when there is no Body child.
                var bodyRenderer = hero.transform.Find("Body") is { } bodyTransform ? bodyTransform.GetComponent<SpriteRenderer>() : null;
                // The camera counts only when it is enabled and active, and either draws to
                // display 0 without a target texture or, with one, is accepted by presentation's
                // OwnsScreenWorldCamera3646.
                var gameplayCameraClear = cam != null && cam.isActiveAndEnabled && (cam.targetTexture == null
                    ? cam.targetDisplay == 0
                    : presentation != null && presentation.OwnsScreenWorldCamera3646(cam));
                // The Body counts only when its renderer is enabled and active, has a sprite and
                // nonzero alpha, and its layer bit is in the culling mask. For example, layer 8
                // needs bit 256 set.
                var bodyVisible = bodyRenderer != null && bodyRenderer.enabled && bodyRenderer.gameObject.activeInHierarchy &&
                    bodyRenderer.sprite != null && bodyRenderer.color.a > 0f && cam != null &&
                    (cam.cullingMask & (1 << bodyRenderer.gameObject.layer)) != 0;
                // A body blocker is expected only when the hero is active, the camera qualifies
                // and the Body is visible; otherwise the Hud must report none.
                if (hero.gameObject.activeInHierarchy && gameplayCameraClear && bodyVisible) {
                    var bounds = hero.VisualBounds; var vr = cam.rect;
                    var xMin = float.MaxValue; var yMin = float.MaxValue; var xMax = float.MinValue; var yMax = float.MinValue;
                    // Bits 0, 1 and 2 of corner pick min or max for x, y and z, so 0 to 7 visit
                    // all eight box corners. For example, corner 5 (binary 101) is max x, min y,
                    // max z.
                    for (var corner = 0; corner < 8; corner++) {
                        var pt = cam.WorldToViewportPoint(new Vector3((corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (corner & 2) == 0 ? bounds.min.y : bounds.max.y, (corner & 4) == 0 ? bounds.min.z : bounds.max.z));
                        // Viewport coordinates pass through the camera's normalized rect before
                        // scaling to pixels. For example, rect x .5, width .5 and pt.x .5 on a
                        // 1920 px screen give (.5 + .25) × 1920 = 1440.
                        var px = (vr.x + pt.x * vr.width) * Screen.width; var py = (vr.y + pt.y * vr.height) * Screen.height;
                        xMin = Mathf.Min(xMin, px); yMin = Mathf.Min(yMin, py); xMax = Mathf.Max(xMax, px); yMax = Mathf.Max(yMax, py);
                    }
                    // The projected box is grown 8 px per side, and the Hud's rect must match each
                    // edge within 1 px.
                    var expected = Rect.MinMaxRect(xMin - 8f, yMin - 8f, xMax + 8f, yMax + 8f);
                    var size = bounds.size;
                    // A blocker is expected only for a nonzero bounds size, and only when the
                    // grown rect overlaps both the camera's pixel rect and the screen.
                    var expectedKnown = size.sqrMagnitude > 0f && expected.Overlaps(cam.pixelRect) && expected.Overlaps(new Rect(0f, 0f, Screen.width, Screen.height));
                    Check(heroKnown == expectedKnown && (!heroKnown || (Mathf.Abs(heroBody.xMin-expected.xMin)<1f && Mathf.Abs(heroBody.yMin-expected.yMin)<1f &&
                        Mathf.Abs(heroBody.xMax-expected.xMax)<1f && Mathf.Abs(heroBody.yMax-expected.yMax)<1f)),
                        "readability3705 hero body bounds match an independent viewport projection");
                } else Check(!heroKnown, "readability3705 an ineligible camera or Body gives no body blocker");
                // Each mutation alone must remove the blocker, and each is undone right after, so
                // every check tests a single cause.
                if (heroKnown && bodyRenderer != null) {
                    var camEnabled = cam.enabled; var bodyEnabled = bodyRenderer.enabled; var oldDisplay = cam.targetDisplay;
                    var oldMask = cam.cullingMask; var oldBody = bodyRenderer.color; var oldSprite = bodyRenderer.sprite;
                    try {
                        cam.enabled = false; Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a disabled world camera gives no body blocker"); cam.enabled = camEnabled;
                        cam.targetDisplay = 1; Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a camera on another display gives no body blocker"); cam.targetDisplay = oldDisplay;
                        cam.cullingMask = oldMask & ~(1 << bodyRenderer.gameObject.layer); Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a culled Body layer gives no body blocker"); cam.cullingMask = oldMask;
                        bodyRenderer.enabled = false; Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a disabled Body renderer gives no body blocker"); bodyRenderer.enabled = bodyEnabled;
                        bodyRenderer.color = V.A(oldBody, 0f); Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a transparent Body gives no body blocker"); bodyRenderer.color = oldBody;
                        bodyRenderer.sprite = null; Check(!hud.DesktopHeroBounds3699(out _), "readability3705 a Body without a sprite gives no body blocker"); bodyRenderer.sprite = oldSprite;
                        // Getting the same rect after all mutations shows that they leave nothing
                        // behind.
                        Check(hud.DesktopHeroBounds3699(out var restoredBody) && restoredBody == heroBody, "readability3705 the restored camera and Body give the same blocker");
                    } finally {
                        // Repeats every restore so that a throwing call still leaves the camera
                        // and Body as they were.
                        cam.enabled = camEnabled; cam.targetDisplay = oldDisplay; cam.cullingMask = oldMask;
                        bodyRenderer.enabled = bodyEnabled; bodyRenderer.color = oldBody; bodyRenderer.sprite = oldSprite;
                    }
                }
                // The objective is made opaque and the cards get sample text so they have content;
                // the outer finally writes the originals back.
                objectiveText.color = V.A(objectiveText.color, 1f);
                objectiveText.text = "POTION USED / Health restored";
                commsText.text = "ELI / ENGINEER";
                toastText.text = "That's the Architect. Owen Hale designed this cafe for Atlas. Fennoria made him keep building it.";
                toast.gameObject.SetActive(true); comms.gameObject.SetActive(true); banner.gameObject.SetActive(true);
                // Order matters: lay out the dialogue, run the old banner layout with a level of
                // at least 2, make the dialogue tall, then reset and lay out the notice so it sees
                // the tall dialogue.
                layoutNotice.Invoke(hud, null);
                layoutOld.Invoke(hud, new object[] { hero, Mathf.Max(2, hero.level) });
                // The dialogue becomes 40% of screen height in canvas units. For example, 1080 px
                // at scale 1.5 gives 720 × .4 = 288 units, or 432 px.
                comms.sizeDelta = new Vector2(comms.sizeDelta.x, (Screen.height / scale) * 0.4f);
                toast.anchoredPosition = new Vector2(0f, -144f); layoutToast.Invoke(hud, null);
                var stackedComms = Hud.DesktopBounds3162(comms);
                var stackedNotice = Hud.DesktopBounds3162(toast);
                // The notice laid out after the tall dialogue must sit clear of it.
                Check(!stackedNotice.Overlaps(stackedComms), "readability3640 notice is placed below the tall dialogue first");
                // The banner at its reset position is measured once as dialogueOverlap, the
                // starting slot for every independent rule below.
                banner.anchoredPosition = oldBanner;
                var dialogueOverlap = Hud.DesktopBounds3162(banner);
                // Moves the banner down so its top sits 8 px under the dialogue's bottom. For
                // example, top 900, dialogue bottom 850 and scale 2 give (900 − 850 + 8) / 2 = 29
                // units down.
                banner.anchoredPosition += Vector2.down * ((dialogueOverlap.yMax - stackedComms.yMin + 8f) / scale);
                var dialogueStacked = dialogueOverlap.Overlaps(stackedComms);
                // The notice counts as stacked when its top sits 8 px under the dialogue's bottom,
                // within half a pixel.
                var noticeStacked = Mathf.Abs(stackedNotice.yMax - (stackedComms.yMin - 8f)) < .5f;
                // When both hold, a banner pushed only below the dialogue must hit the notice, so
                // clearing the dialogue alone is not enough.
                Check(!(dialogueStacked && noticeStacked) || Hud.DesktopBounds3162(banner).Overlaps(stackedNotice),
                    "readability3640 the 3639 B01 counterexample is live under dialogue-only placement");
                // above collects the lowest bottom edge of any visible blocker that shares the
                // reset slot's horizontal span; MaxValue means there is none.
                var above = float.MaxValue;
                foreach (var blocker in new RectTransform[] { comms, toast, hud.ObjectivePanel, hud.minimap == null ? null : hud.minimap.FrameBounds }) {
                    if (blocker == null || !blocker.gameObject.activeInHierarchy) continue;
                    var r = Hud.DesktopBounds3162(blocker);
                    if (r.xMax > dialogueOverlap.xMin && r.xMin < dialogueOverlap.xMax) above = Mathf.Min(above, r.yMin);
                }
                // True when there is no blocker, or when a banner of the reset height fits between
                // 8 px under that lowest edge and the safe bottom inset.
                var roomAbove = above == float.MaxValue || above - 8f - dialogueOverlap.height >= safe.yMin + 8f;
                // True when the card-rule slot lands on the hero body.
                var heroHorizontal = heroKnown && CardRuleSlot2530(dialogueOverlap).Overlaps(heroBody);
                // Reset again before the timer and text baseline that the layout checks compare
                // against.
                banner.anchoredPosition = oldBanner;
                var oldRuleStates = clocks.Select(f => f.GetValue(hud)).ToArray();
                var oldRuleTexts = texts.Select(t => t.text).ToArray();
                layout.Invoke(hud, null);
                var row = Hud.DesktopBounds3162(banner);
                // The 7.99 bounds allow float rounding against the 8 px inset.
                Check(row.yMin >= safe.yMin + 7.99f && row.yMax <= safe.yMax - 7.99f, "readability3640 banner stays inside the safe area");
                // Card clearance is asserted only when the card rule has room and misses the hero;
                // otherwise the layout may give up card clearance.
                if (roomAbove && !heroHorizontal) {
                    Check(!row.Overlaps(stackedComms), "readability3640 banner clears the tall dialogue");
                    Check(!row.Overlaps(stackedNotice), "readability3640 banner clears the already-positioned notice");
                    foreach (var panel in new RectTransform[] { hud.ObjectivePanel, hud.minimap == null ? null : hud.minimap.FrameBounds }) {
                        if (panel != null && panel.gameObject.activeInHierarchy)
                            Check(!row.Overlaps(Hud.DesktopBounds3162(panel)), "readability3640 banner clears " + panel.name);
                    }
                }
                // Whenever a body is known and FlowAvoidsHero holds for the reset slot, the placed
                // row must miss the body.
                Check(!heroKnown || !FlowAvoidsHero(dialogueOverlap, ref scope3705) || !row.Overlaps(heroBody),
                    "readability3705 banner keeps off the hero body whenever it can fit off it");
                // Layout must not change any timer or text; both are compared with the baseline
                // taken just before it.
                Check(clocks.Select(f => f.GetValue(hud)).SequenceEqual(oldRuleStates), "readability3640 banner placement keeps banner/toast/comms timers");
                Check(texts.Select(t => t.text).SequenceEqual(oldRuleTexts), "readability3640 banner placement keeps notice/dialogue/banner text");
                // The body grown .75 px per side, used for free-slot tests; landed banners are
                // checked against the ungrown body.
                var bodyKeepOff = Rect.MinMaxRect(heroBody.xMin - .75f, heroBody.yMin - .75f, heroBody.xMax + .75f, heroBody.yMax + .75f);
                // The card rule on its own: the slot is pushed below each visible card it overlaps,
                // for at most eight passes, then kept inside the safe area's 8 px inset vertically.
                Rect CardRuleSlot2530(Rect ruleSlot2530) {
                    // The list is rebuilt on each call, so it reflects whatever active states the
                    // staged cases have set.
                    var ruleCards2530 = new RectTransform[] { comms, hud.ObjectivePanel, hud.minimap == null ? null : hud.minimap.FrameBounds, toast };
                    // A push below one card can create an overlap with another, so passes repeat
                    // until one makes no push, with eight passes at most.
                    for (var pass2530 = 0; pass2530 < 8; pass2530++) {
                        var pushed2530 = false;
                        foreach (var card2530 in ruleCards2530) {
                            if (card2530 == null || !card2530.gameObject.activeInHierarchy) continue;
                            var cardRect2530 = Hud.DesktopBounds3162(card2530);
                            if (!ruleSlot2530.Overlaps(cardRect2530)) continue;
                            // Drops the slot so its top sits 8 px under the card's bottom. For
                            // example, top 500 and card bottom 480 move y down 28, to a top of
                            // 472.
                            ruleSlot2530.y -= ruleSlot2530.yMax - cardRect2530.yMin + 8f; pushed2530 = true;
                        }
                        if (!pushed2530) break;
                    }
                    // Only one edge is clamped: a low bottom is raised first, and otherwise a high
                    // top is lowered, so a slot taller than the inset stays outside at one edge.
                    if (ruleSlot2530.yMin < safe.yMin + 8f) ruleSlot2530.y += safe.yMin + 8f - ruleSlot2530.yMin;
                    else if (ruleSlot2530.yMax > safe.yMax - 8f) ruleSlot2530.y -= ruleSlot2530.yMax - (safe.yMax - 8f);
                    return ruleSlot2530;
                }
                // True when any visible card (dialogue, notice, objective, minimap) overlaps the rect.
                bool CardRuleObstructed4448(Rect cardSlot4448) {
                    // Order is dialogue, notice, objective, minimap; the first visible overlap
                    // returns true.
                    foreach (var card4448 in new RectTransform[] { comms, toast, hud.ObjectivePanel, hud.minimap == null ? null : hud.minimap.FrameBounds })
                        if (card4448 != null && card4448.gameObject.activeInHierarchy && Hud.DesktopBounds3162(card4448).Overlaps(cardSlot4448)) return true;
                    return false;
                }
                // The shared scope is passed by ref, with safe area, body and scale set once
                // above.
                bool BannerBoundsFit4448(Rect fitSlot4448) => InsideSafeStrict(fitSlot4448, ref scope3705);
                // A free slot fits the inset, keeps off the grown body and clears every visible card.
                bool SideSlotFree4448(Rect freeSlot4448) => BannerBoundsFit4448(freeSlot4448) && !freeSlot4448.Overlaps(bodyKeepOff) && !CardRuleObstructed4448(freeSlot4448);
                // The slot's size at its own y, 8 px beyond either outer edge of the card.
                bool SameYSlotBeside4448(Rect besideSlot4448, Rect besideCard4448) =>
                    SideSlotFree4448(new Rect(besideCard4448.xMax + 8f, besideSlot4448.y, besideSlot4448.width, besideSlot4448.height)) ||
                    SideSlotFree4448(new Rect(besideCard4448.xMin - 8f - besideSlot4448.width, besideSlot4448.y, besideSlot4448.width, besideSlot4448.height));
                // A placed banner lands clear of every card and of the body, inside the inset with
                // the layout's .25 px tolerance.
                bool LandsClearOffBody4448(Rect landed4448) => InsideSafeLoose(landed4448, ref scope3705) && !landed4448.Overlaps(heroBody) && !CardRuleObstructed4448(landed4448);
                // True only when the reset slot lies wholly inside the 8 px inset on all four
                // sides.
                var bundleFits = dialogueOverlap.xMin >= safe.xMin + 8f && dialogueOverlap.xMax <= safe.xMax - 8f &&
                    dialogueOverlap.yMin >= safe.yMin + 8f && dialogueOverlap.yMax <= safe.yMax - 8f;
                // horizontalPlacements must exceed zero at the end; bodyPlacements feeds the
                // body-shape check after the sweep.
                var horizontalPlacements = 0; int bodyPlacements = 0;
                // The dialogue height runs from 5% to 65% of screen height in 5% steps; for
                // example, tallen 13 gives .65.
                for (var tallen = 1; tallen <= 13; tallen++) {
                    comms.sizeDelta = new Vector2(comms.sizeDelta.x, (Screen.height / scale) * .05f * tallen);
                    // The notice is laid out again after each resize, and the card-rule slot is
                    // computed before the banner layout runs.
                    toast.anchoredPosition = new Vector2(0f, -144f); layoutToast.Invoke(hud, null);
                    var notice = CardRuleSlot2530(dialogueOverlap);
                    banner.anchoredPosition = oldBanner; layout.Invoke(hud, null);
                    var placed = Hud.DesktopBounds3162(banner);
                    // True when the card-only slot hits the body; only in those steps may the
                    // layout depart from the card rule.
                    var coversBody = heroKnown && notice.Overlaps(heroBody);
                    if (coversBody) bodyPlacements++;
                    // The 7.74 bound allows up to .26 px past the 8 px inset.
                    Check(placed.xMin >= safe.xMin + 7.74f && placed.xMax <= safe.xMax - 7.74f &&
                          placed.yMin >= safe.yMin + 7.74f && placed.yMax <= safe.yMax - 7.74f,
                        "readability3705 sweep banner stays inside the safe area");
                    // Where the card slot misses the body, the placed banner's lower-left corner
                    // must match it within half a pixel.
                    Check(coversBody || (Mathf.Abs(placed.yMin - notice.yMin) < .5f && Mathf.Abs(placed.xMin - notice.xMin) < .5f),
                        "readability3699 the card rule is unchanged where it keeps off the hero");
                    Check(!heroKnown || !FlowAvoidsHero(dialogueOverlap, ref scope3705) || !placed.Overlaps(heroBody),
                        "readability3705 sweep banner keeps off the hero body whenever it can fit off it");
                    // If the reset slot is card-clear, inside the inset and off the body, the
                    // layout must leave its position exactly as it was.
                    Check(CardRuleObstructed4448(dialogueOverlap) || !bundleFits || heroKnown && dialogueOverlap.Overlaps(heroBody) ||
                        banner.anchoredPosition == oldBanner, "readability4448 an unobstructed Refresh slot keeps exactly the reset position");
                    // On a body conflict where the reset slot fits and misses the grown body, the
                    // banner either stays put or lands card-clear and off the body.
                    Check(!coversBody || dialogueOverlap.Overlaps(bodyKeepOff) || !bundleFits || banner.anchoredPosition == oldBanner ||
                        LandsClearOffBody4448(placed),
                        "readability4448 a hero conflict keeps Refresh's slot unless the banner lands card-clear and off the body inside the inset");
                    var commsRow = Hud.DesktopBounds3162(comms);
                    // Counts only steps where the dialogue overlaps the reset slot and a free
                    // same-y slot exists beside the dialogue.
                    if (coversBody && comms.gameObject.activeInHierarchy && dialogueOverlap.Overlaps(commsRow) && bundleFits &&
                        !dialogueOverlap.Overlaps(bodyKeepOff) && SameYSlotBeside4448(dialogueOverlap, commsRow)) {
                        horizontalPlacements++;
                        Check(LandsClearOffBody4448(placed),
                            "readability4448 sweep: with a free same-y slot beside the dialogue the banner lands card-clear and off the body inside the inset");
                    }
                }
                // When the body lies under the reset slot, above the bottom inset, overlaps the
                // slot horizontally, and the slot starts left of the dialogue's right edge, the
                // sweep must have hit a body-covering slot.
                Check(!heroKnown || !(heroBody.yMax < dialogueOverlap.yMin && heroBody.yMin > safe.yMin + 8f &&
                    heroBody.xMax > dialogueOverlap.xMin && heroBody.xMin < dialogueOverlap.xMax &&
                    dialogueOverlap.xMin < stackedComms.xMax) || bodyPlacements > 0,
                    "readability3699 the 3698 Lyra shape (card-clear slot on the hero) is exercised");
                if (heroKnown) {
                    // The cards are restaged, then the banner is shifted vertically so its center
                    // meets the body's center. For example, centers at 400 and 700 with scale 2
                    // give a 150 unit move down.
                    layoutNotice.Invoke(hud, null);
                    toast.anchoredPosition = new Vector2(0f, -144f); layoutToast.Invoke(hud, null);
                    banner.anchoredPosition = oldBanner + Vector2.up * (((heroBody.center.y - dialogueOverlap.center.y) / scale));
                    var belowHero = Hud.DesktopBounds3162(banner);
                    layout.Invoke(hud, null);
                    var moved = Hud.DesktopBounds3162(banner);
                    // Only when FlowAvoidsHero holds for that slot must the moved banner miss the
                    // body and stay inside the inset.
                    Check(!FlowAvoidsHero(belowHero, ref scope3705) || !moved.Overlaps(heroBody) &&
                        moved.xMin >= safe.xMin + 7.74f && moved.xMax <= safe.xMax - 7.74f &&
                        moved.yMin >= safe.yMin + 7.74f && moved.yMax <= safe.yMax - 7.74f,
                        "readability3705 a body-covering slot moves off the hero, inside the safe area");
                    // A card tall enough for the body cannot fit above or below it, but it still fits beside it.
                    var gapMinX = safe.xMin + 8f; var gapMaxX = safe.xMax - 8f;
                    var gapMinY = safe.yMin + 8f; var gapMaxY = safe.yMax - 8f;
                    // Takes the larger gap below or above the body (1 px margin, clamped to the
                    // inset) plus 2. For example, with inset 8 to 1072 and body 400 to 700, the
                    // gaps are 391 and 371, giving 393.
                    var bodyCardH = Mathf.Max(Mathf.Min(heroBody.yMin - 1f, gapMaxY) - gapMinY, gapMaxY - Mathf.Max(heroBody.yMax + 1f, gapMinY)) + 2f;
                    // Runs only when that height fits the inset, the body overlaps the slot
                    // horizontally, and the slot's width fits left or right of the body.
                    if (bodyCardH <= gapMaxY - gapMinY && heroBody.xMax > dialogueOverlap.xMin && heroBody.xMin < dialogueOverlap.xMax &&
                        (Mathf.Min(heroBody.xMin - 1f, gapMaxX) - gapMinX >= dialogueOverlap.width || gapMaxX - Mathf.Max(heroBody.xMax + 1f, gapMinX) >= dialogueOverlap.width)) {
                        var cueSize = banner.sizeDelta;
                        // The height is converted to canvas units, and the banner is then centered
                        // on the body.
                        banner.sizeDelta = new Vector2(cueSize.x, bodyCardH / scale); banner.anchoredPosition = oldBanner;
                        var oldBounds = Hud.DesktopBounds3162(banner);
                        banner.anchoredPosition = oldBanner + Vector2.up * (((heroBody.center.y - oldBounds.center.y) / scale));
                        var stillConflicting = Hud.DesktopBounds3162(banner);
                        // Confirms the setup: the banner overlaps the body, cannot fit under it or
                        // over it, and FlowAvoidsHero holds.
                        Check(stillConflicting.Overlaps(heroBody) && heroBody.yMin - 1f - stillConflicting.height < gapMinY &&
                            heroBody.yMax + 1f + stillConflicting.height > gapMaxY && FlowAvoidsHero(stillConflicting, ref scope3705),
                            "readability3705 control: the horizontal-only case defeats every vertical option yet fits beside the body");
                        layout.Invoke(hud, null);
                        var side = Hud.DesktopBounds3162(banner);
                        // The placed banner must lie wholly left or wholly right of the body,
                        // inside the inset.
                        Check(!side.Overlaps(heroBody) && (side.xMax <= heroBody.xMin || side.xMin >= heroBody.xMax) &&
                            side.xMin >= safe.xMin + 7.74f && side.xMax <= safe.xMax - 7.74f &&
                            side.yMin >= safe.yMin + 7.74f && side.yMax <= safe.yMax - 7.74f,
                            "readability3705 a banner that fits only beside the body moves beside it, inside the safe area");
                        // Size is restored for the checks that follow; the outer finally also
                        // restores it.
                        banner.sizeDelta = cueSize;
                    }
                }
                // Absent hero: no body blocker, and the card rule alone places the banner.
                var savedHero = hero;
                // hero is cleared inside the try, so the finally puts it back even if a call
                // throws.
                try {
                    hero = null; Check(!hud.DesktopHeroBounds3699(out _), "readability3699 an absent hero gives no body blocker");
                    comms.sizeDelta = new Vector2(comms.sizeDelta.x, (Screen.height / scale) * 0.4f);
                    toast.anchoredPosition = new Vector2(0f, -144f); layoutToast.Invoke(hud, null);
                    banner.anchoredPosition = oldBanner;
                    var cardSlot = CardRuleSlot2530(dialogueOverlap); layout.Invoke(hud, null);
                    var heroRule = Hud.DesktopBounds3162(banner);
                    // Only the bottom edge is compared with the card-rule slot.
                    Check(Mathf.Abs(heroRule.yMin - cardSlot.yMin) < .5f, "readability3699 without a hero the card rule alone places the banner");
                } finally { hero = savedHero; }
                Check(clocks.Select(f => f.GetValue(hud)).SequenceEqual(oldRuleStates) && texts.Select(t => t.text).SequenceEqual(oldRuleTexts),
                    "readability3699 the hero rule keeps banner/toast/comms timers and text");
                banner.anchoredPosition = oldBanner;
                // In compact mode the desktop layout must leave the reset position alone.
                compact.SetValue(hud, true); layout.Invoke(hud, null);
                Check(banner.anchoredPosition == oldBanner, "readability3640 compact banner is left to the compact layout");
                // An inactive banner must not be moved.
                compact.SetValue(hud, false); banner.gameObject.SetActive(false); layout.Invoke(hud, null);
                Check(banner.anchoredPosition == oldBanner, "readability3640 inactive banner is not moved");
                banner.gameObject.SetActive(true);
                // Overfull stack: the banner stays visible at the safe edge.
                comms.sizeDelta = new Vector2(comms.sizeDelta.x, (Screen.height / scale) * 2f);
                // With the dialogue at twice the screen height no card-clear slot exists; the
                // banner's top may reach .01 px past the safe top rather than the 8 px inset.
                toast.anchoredPosition = new Vector2(0f, -144f); layoutToast.Invoke(hud, null);
                banner.anchoredPosition = oldBanner; layout.Invoke(hud, null);
                var clamped = Hud.DesktopBounds3162(banner);
                Check(clamped.yMin >= safe.yMin + 7.99f && clamped.yMax <= safe.yMax + .01f,
                    "readability3640 overfull stack keeps the banner visible at the safe edge");
                // Snapshot stored in the shared scope, and each staged case's finally calls
                // RestoreFixtureRects with it.
                var fixtureRects4448 = new[] { comms, toast, banner };
                var fixtureState4448 = fixtureRects4448.Select(stateRt4448 => (stateRt4448.anchoredPosition, stateRt4448.sizeDelta, stateRt4448.gameObject.activeSelf)).ToArray();
                scope3705.fixtureRects4448 = fixtureRects4448; scope3705.fixtureState4448 = fixtureState4448;
                // The Hud's blocker must still equal the body read earlier, or the staged cases
                // would test a different body.
                var fixturesActive4448 = hud.DesktopHeroBounds3699(out var restoredBody4448) == heroKnown &&
                    (!heroKnown || restoredBody4448 == heroBody);
                Check(fixturesActive4448, "readability4448 control: the hero body blocker is unchanged since the 3705 checks");
                try {
                    // Hiding the dialogue and notice should leave the reset slot unobstructed,
                    // which is verified independently before the layout runs.
                    comms.gameObject.SetActive(false); toast.gameObject.SetActive(false);
                    banner.anchoredPosition = oldBanner;
                    var unobstructedSlot4448 = Hud.DesktopBounds3162(banner);
                    var unobstructed4448 = fixturesActive4448 && !CardRuleObstructed4448(unobstructedSlot4448) && BannerBoundsFit4448(unobstructedSlot4448) &&
                        (!heroKnown || !unobstructedSlot4448.Overlaps(bodyKeepOff));
                    Check(unobstructed4448, "readability4448 control: Refresh's slot is independently unobstructed with the dialogue and notice hidden");
                    layout.Invoke(hud, null);
                    Check(unobstructed4448 && banner.anchoredPosition == oldBanner,
                        "readability4448 fixture: an unobstructed Refresh slot keeps exactly the reset position");
                } finally { RestoreFixtureRects(ref scope3705); }
                try {
                    toast.gameObject.SetActive(false); comms.gameObject.SetActive(true);
                    banner.anchoredPosition = oldBanner;
                    var far4448 = Hud.DesktopBounds3162(banner);
                    var horizontalFit4448 = false;
                    // One pass per side; the loop stops at the first side where the measured card
                    // and same-y slot meet every condition.
                    for (var side4448 = 0; side4448 < 2 && !horizontalFit4448; side4448++) {
                        var commsWidth = Hud.DesktopBounds3162(comms).width;
                        var commsBottom4448 = heroBody.yMax + 8f + far4448.height / 2f;
                        FitCard(comms, side4448 == 0 ? far4448.xMin + 16f - commsWidth : far4448.xMax - 16f, commsBottom4448,
                            commsWidth, Mathf.Max(1f, far4448.yMax - commsBottom4448), ref scope3705);
                        var horizontalCard4448 = Hud.DesktopBounds3162(comms);
                        // The candidate sits 8 px beyond the card's far edge, with the reset
                        // slot's y and size.
                        var sameYHorizontal4448 = new Rect(side4448 == 0 ? horizontalCard4448.xMax + 8f : horizontalCard4448.xMin - 8f - far4448.width, far4448.y, far4448.width, far4448.height);
                        // The reset slot must fit the inset, miss the grown body, overlap the
                        // card, and be pushed onto the body by the card rule.
                        if (fixturesActive4448 && heroKnown && BannerBoundsFit4448(far4448) && !far4448.Overlaps(bodyKeepOff) && far4448.Overlaps(horizontalCard4448) &&
                            CardRuleSlot2530(far4448).Overlaps(heroBody))
                            horizontalFit4448 = SideSlotFree4448(sameYHorizontal4448);
                    }
                    Check(horizontalFit4448, "readability4448 control: a hero conflict with a free same-y slot beside the dialogue is independently established");
                    banner.anchoredPosition = oldBanner; layout.Invoke(hud, null);
                    var moved4448 = Hud.DesktopBounds3162(banner);
                    // Counts toward the requirement checked at the end.
                    if (horizontalFit4448) horizontalPlacements++;
                    Check(horizontalFit4448 && LandsClearOffBody4448(moved4448), "readability4448 fixture: with a free same-y slot beside the dialogue the banner lands card-clear and off the body inside the inset");
                } finally { RestoreFixtureRects(ref scope3705); }
                try {
                    comms.gameObject.SetActive(true); toast.gameObject.SetActive(true);
                    banner.anchoredPosition = oldBanner;
                    var original4448 = Hud.DesktopBounds3162(banner);
                    var tallMinX = safe.xMin + 8f;
                    var tallMaxX = safe.xMax - 8f;
                    var tallMinY = safe.yMin + 8f;
                    var tallMaxY = safe.yMax - 8f;
                    // The widest banner that stays centered within the inset, less 2 px. For
                    // example, center 960 with inset 8 to 1912 gives 2 × 952 − 2 = 1902.
                    var tallBannerWidth = 2f * Mathf.Min(original4448.center.x - tallMinX, tallMaxX - original4448.center.x) - 2f;
                    // The width change is converted from pixels to canvas units.
                    banner.sizeDelta += Vector2.right * ((tallBannerWidth - original4448.width) / scale);
                    banner.anchoredPosition = oldBanner;
                    var wideShortBanner4448 = Hud.DesktopBounds3162(banner);
                    FitCard(comms, safe.xMin - 50f, heroBody.yMax + 4f, safe.width + 100f, safe.yMax + 50f - (heroBody.yMax + 4f), ref scope3705);
                    // Room for the notice ends 2 px under the body's center, less the banner
                    // height.
                    var noticeRoomHeight4448 = (heroBody.yMin + heroBody.yMax - 4f) / 2f - wideShortBanner4448.height;
                    // The notice bottom lies at least 50 px under the safe bottom.
                    var noticeBottom4448 = Mathf.Min(safe.yMin - 50f, noticeRoomHeight4448 - 50f);
                    FitCard(toast, safe.xMin - 50f, noticeBottom4448, safe.width + 100f, noticeRoomHeight4448 - noticeBottom4448, ref scope3705);
                    var tallPanel4448 = Hud.DesktopBounds3162(comms);
                    var shortPanel4448 = Hud.DesktopBounds3162(toast);
                    // Both cards overhang the inset by more than .25 px on both sides, the
                    // dialogue past the top and the notice past the bottom. Any banner placed
                    // under the dialogue or over the notice still reaches the body.
                    var hostileCardRule4448 = tallPanel4448.xMin < tallMinX - .25f && tallPanel4448.xMax > tallMaxX + .25f && tallPanel4448.yMax > tallMaxY + .25f &&
                        shortPanel4448.xMin < tallMinX - .25f && shortPanel4448.xMax > tallMaxX + .25f && shortPanel4448.yMin < tallMinY - .25f &&
                        tallPanel4448.yMin - wideShortBanner4448.height < heroBody.yMax && shortPanel4448.yMax + wideShortBanner4448.height > heroBody.yMin &&
                        tallMinX - .25f + wideShortBanner4448.width > heroBody.xMin && tallMaxX + .25f - wideShortBanner4448.width < heroBody.xMax;
                    // In addition, the reset slot fits, misses the grown body, overlaps the
                    // dialogue, and is pushed onto the body by the card rule.
                    var fittingTraceFalse4448 = fixturesActive4448 && heroKnown && hostileCardRule4448 && BannerBoundsFit4448(wideShortBanner4448) && !wideShortBanner4448.Overlaps(bodyKeepOff) &&
                        wideShortBanner4448.Overlaps(tallPanel4448) && CardRuleSlot2530(wideShortBanner4448).Overlaps(heroBody);
                    Check(fittingTraceFalse4448, "readability4448 control: every card-clear placement inside the inset covers the body while Refresh's slot is clear of it");
                    banner.anchoredPosition = oldBanner; layout.Invoke(hud, null);
                    // With no card-clear slot off the body, the layout must keep the exact reset
                    // position.
                    Check(fittingTraceFalse4448 && banner.anchoredPosition == oldBanner, "readability4448 fixture: with no card-clear placement off the body the banner keeps exactly Refresh's slot");
                } finally { RestoreFixtureRects(ref scope3705); }
                // Compares against the snapshot to show each staged case's restore took effect.
                Check(fixtureRects4448.Select(checkRt4448 => (checkRt4448.anchoredPosition, checkRt4448.sizeDelta, checkRt4448.gameObject.activeSelf)).SequenceEqual(fixtureState4448),
                    "readability4448 the fixtures restore the dialogue, notice and banner rects and active states");
                Check(clocks.Select(f => f.GetValue(hud)).SequenceEqual(oldRuleStates) && texts.Select(t => t.text).SequenceEqual(oldRuleTexts),
                    "readability4448 the fixtures keep banner/toast/comms timers and text");
                // Must hold at least once across the sweep and the side-slot case.
                Check(horizontalPlacements > 0, "readability4448 the same-y side case beside the dialogue is exercised");
            } catch (Exception e) { Check(false, "readability3640 banner fixture raised " + e.GetType().Name + ": " + e.Message); }
            finally {
                // Restores fields, then texts, then rect transforms, then active states, from the
                // snapshots taken before the try.
                compact.SetValue(hud, oldCompact); bannerLevel.SetValue(hud, oldLevel);
                for (var i = 0; i < clocks.Length; i++) clocks[i].SetValue(hud, oldClocks[i]);
                // Font size and color are written back together with the text, as snapshotted.
                for (var i = 0; i < texts.Length; i++) { texts[i].text = oldText[i].text; texts[i].fontSize = oldText[i].fontSize; texts[i].color = oldText[i].color; }
                // Anchors, pivot, rotation and scale are written back along with position and
                // size.
                for (var i = 0; i < rects.Length; i++) { var rt = rects[i]; var old = oldRects[i];
                    rt.anchorMin = old.anchorMin; rt.anchorMax = old.anchorMax; rt.pivot = old.pivot; rt.anchoredPosition = old.anchoredPosition; rt.sizeDelta = old.sizeDelta;
                    rt.localRotation = old.localRotation; rt.localScale = old.localScale; }
                toast.gameObject.SetActive(toastWasActive); comms.gameObject.SetActive(commsWasActive); banner.gameObject.SetActive(bannerWasActive);
            }
        }
    }
}
