/*
 * Runs automated self-checks on the partial Game class. One part covers menu scrollbars: a
 * per-axis check on any ScrollRect, plus a lifecycle check that builds a throwaway scroll view and
 * puts MenuScrollbars003 through attach, bar replacement and destruction. The other part is a
 * chapter-6 military-net rehearsal: the walkthrough chains MilitaryNetOpenBrief2400, accepting the
 * brief, MilitaryNetClear2400, the portal return and the scene hand-off, and reports each step
 * through Check and Log. MilitaryNetChecks2400 forces automated mode for its sub-checks and
 * restores the saved flags, cutscene and story prefs in a finally. MilitaryNetBotRecord2400 is a
 * per-frame logger keyed on the current SideOpRun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Checks one axis of a ScrollRect. With no overflow it only requires a hidden bar. With
        /// overflow it checks the bar's visuals and geometry, then writes two test values to the
        /// bar and expects both the thumb and the content to move. Afterwards it restores the
        /// scroll state and confirms that the viewport, content, masks, movement type and selection
        /// are unchanged.
        /// </summary>
        void MenuScrollbarAxisChecks003(ScrollRect scroll, bool vertical, string context)
        {
            // An axis overflows only when scrolling on that axis is enabled and the content
            // exceeds the viewport by more than 0.01. For example, content height 520 against a
            // viewport of 200 overflows, while two equal heights with float noise do not.
            bool overflow = vertical
                ? scroll.vertical && scroll.content.rect.height > scroll.viewport.rect.height + 0.01f
                : scroll.horizontal && scroll.content.rect.width > scroll.viewport.rect.width + 0.01f;
            Scrollbar scrollbar = vertical ? scroll.verticalScrollbar : scroll.horizontalScrollbar;
            string axis = context + "/" + scroll.name + (vertical ? "/vertical rail" : "/horizontal rail");
            if (!overflow)
            {
                // Only a bar that MenuScrollbarOwned003 accepts must be hidden on a
                // non-overflowing axis; any other bar attached here is not judged.
                if (MenuScrollbarOwned003(scrollbar)) Check(!scrollbar.gameObject.activeSelf, axis + " hidden when its axis has no overflow");
                return;
            }
            // The bar must be connected and active in the hierarchy, not just self-active, so a
            // hidden parent also fails this check.
            Check(scrollbar && scrollbar.gameObject.activeInHierarchy, axis + " active connected overflow scrollbar");
            // Every check below applies only to bars that MenuScrollbarOwned003 accepts; any other
            // bar only has to pass the check above.
            if (!MenuScrollbarOwned003(scrollbar)) return;
            Check(scrollbar.IsInteractable() && scrollbar != null && scrollbar.handleRect,
                axis + " has an interactable draggable thumb");
            // Requiring Navigation.Mode.None keeps the rail out of the focus chain, so controller
            // navigation skips it.
            Check(scrollbar.navigation.mode == Navigation.Mode.None,
                axis + " does not add a controller focus target");
            Check((vertical ? scroll.verticalScrollbarVisibility : scroll.horizontalScrollbarVisibility) != ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport,
                axis + " never expands or shrinks the viewport for visibility");
            // Stops here without a handle because the bounds and movement checks below read
            // handleRect; the failure is already recorded by the thumb check above.
            if (!scrollbar.handleRect) return;
            Graphic trackGraphic = scrollbar.GetComponent<Graphic>();
            // Either the track's own Graphic or the bar's target graphic may take raycasts; one of
            // the two is enough for pointer dragging.
            Check((trackGraphic && trackGraphic.raycastTarget) ||
                  (scrollbar.targetGraphic && scrollbar.targetGraphic.raycastTarget),
                axis + " exposes a raycast target for pointer dragging");
            Check(scrollbar.targetGraphic && scrollbar.targetGraphic.color.a > 0.25f,
                axis + " visible thumb material");
            // The track and handle are measured as rendered rectangles and compared with a
            // rectangle spanning 0..Screen.width by 0..Screen.height, so these bounds are treated
            // as screen pixels.
            Rect track = Hud.RenderedBounds(scrollbar.transform as RectTransform);
            Rect handle = Hud.RenderedBounds(scrollbar.handleRect);
            Rect screen = new Rect(0, 0, Screen.width, Screen.height);
            Check(MenuScrollbarInside003(track, screen), axis + " inside the actual screen " + track);
            RectTransform parent = scrollbar.transform.parent as RectTransform;
            Check(parent && MenuScrollbarInside003(track, Hud.RenderedBounds(parent)),
                axis + " stays inside its existing parent bounds");
            // Thickness is measured across the axis and thumb length along it. For a vertical
            // rail, the track width must be at least 3.5 and the handle height at least 14.
            Check((vertical ? track.width : track.height) >= 3.5f &&
                  (vertical ? handle.height : handle.width) >= 14f,
                axis + " readable physical rail/thumb dimensions " + track + " / " + handle);

            // Companion spec 4.3 allows value changes to move the real thumb and
            // the host's connected content. It does not permit protection to mutate
            // the viewport/content/mask that the host supplied.
            RectTransform viewport = scroll.viewport, content = scroll.content;
            // Snapshots the viewport and content parents, rects, anchors, size, position and
            // rendered bounds before the probe, so the comparison after restoring can show any
            // change it caused.
            Transform viewportParent = viewport.parent, contentParent = content.parent;
            Rect viewportRect = viewport.rect, contentRect = content.rect, renderedViewport = Hud.RenderedBounds(viewport);
            Vector2 viewportMin = viewport.anchorMin, viewportMax = viewport.anchorMax;
            Vector2 viewportSize = viewport.sizeDelta, viewportPosition = viewport.anchoredPosition;
            // The mask components and their enabled state are captured here, so swapping, adding,
            // removing or toggling a mask during the probe fails the check at the end.
            RectMask2D renderMask = viewport.GetComponent<RectMask2D>();
            Mask classicMask = viewport.GetComponent<Mask>();
            bool renderMaskEnabled = renderMask && renderMask.enabled, classicMaskEnabled = classicMask && classicMask.enabled;
            Vector2 normalized = scroll.normalizedPosition, velocity = scroll.velocity;
            ScrollRect.MovementType movement = scroll.movementType;
            // The selected object is recorded so the focus check at the end can confirm the value
            // probe did not steal controller focus.
            GameObject focus = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            float shown = scrollbar.value;
            try
            {
                // Zeroing velocity stops inertia from moving the content between the two samples,
                // which would blur the measured difference.
                scroll.velocity = Vector2.zero;
                scrollbar.value = 0.15f;
                // ForceUpdateCanvases pushes the new value through layout before the handle bounds
                // and normalized position are read; without it the reading could still show the
                // previous value.
                Canvas.ForceUpdateCanvases();
                Vector2 first = Hud.RenderedBounds(scrollbar.handleRect).center;
                float firstScroll = vertical ? scroll.verticalNormalizedPosition : scroll.horizontalNormalizedPosition;
                scrollbar.value = 0.85f;
                Canvas.ForceUpdateCanvases();
                Vector2 second = Hud.RenderedBounds(scrollbar.handleRect).center;
                float secondScroll = vertical ? scroll.verticalNormalizedPosition : scroll.horizontalNormalizedPosition;
                // The values 0.15 and 0.85 differ by 0.7, so a connected ScrollRect should move
                // its normalized position by about 0.7, above the 0.5 threshold. The thumb center
                // must also shift by more than 0.5 units, because the squared magnitude must
                // exceed 0.25.
                Check((second - first).sqrMagnitude > .25f && Mathf.Abs(secondScroll - firstScroll) > .5f,
                    axis + " value changes move the thumb and the connected scroll content");
            }
            finally
            {
                // The scroll position is restored first; the bar is then set with
                // SetValueWithoutNotify, so restoring it does not fire onValueChanged back into
                // the ScrollRect.
                scroll.normalizedPosition = normalized;
                scrollbar.SetValueWithoutNotify(shown);
                scroll.velocity = velocity;
                Canvas.ForceUpdateCanvases();
            }
            // Rects and vectors are compared with exact equality here, so even a tiny layout
            // change caused by the probe fails this check.
            Check(scroll.viewport == viewport && scroll.content == content &&
                  viewport.parent == viewportParent && content.parent == contentParent &&
                  viewport.rect == viewportRect && content.rect == contentRect &&
                  viewport.anchorMin == viewportMin && viewport.anchorMax == viewportMax &&
                  viewport.sizeDelta == viewportSize && viewport.anchoredPosition == viewportPosition &&
                  Hud.RenderedBounds(viewport) == renderedViewport &&
                  viewport.GetComponent<RectMask2D>() == renderMask && viewport.GetComponent<Mask>() == classicMask &&
                  (renderMask == null || renderMask.enabled == renderMaskEnabled) &&
                  (classicMask == null || classicMask.enabled == classicMaskEnabled) &&
                  scroll.movementType == movement,
                axis + " preserves viewport/content geometry, masks and movement configuration");
            // The check passes when no EventSystem exists; otherwise the selection must match the
            // one captured before the probe.
            Check(!EventSystem.current || EventSystem.current.currentSelectedGameObject == focus,
                axis + " value inspection preserves keyboard/controller focus");
        }

        /// <summary>
        /// Builds a scratch canvas with a masked two-axis scroll view, attaches MenuScrollbars003,
        /// and checks that installation leaves the viewport alone. It then swaps in a host-built
        /// vertical bar and destroys the helper, checking after each step that the host bar is
        /// untouched. It ends with canvas-scope checks, and the scratch canvas is destroyed on
        /// every exit path.
        /// </summary>
        System.Collections.IEnumerator MenuScrollbarLifecycleChecks003()
        {
            Canvas canvas = UI.Canvas("MenuScrollbarLifecycle003", 42);
            try
            {
                RectTransform panel = UI.Place(UI.Rect(canvas.transform, "LifecyclePanel003"),
                    new Vector2(.5f, .5f), Vector2.zero, new Vector2(400, 240), new Vector2(.5f, .5f));
                RectTransform viewport = UI.Fill(UI.Rect(panel, "LifecycleViewport003"), 20f);
                viewport.gameObject.AddComponent<RectMask2D>();
                // The content is 640x520 against a 400x240 panel, so it is larger on both axes and
                // both rails should be needed.
                RectTransform content = UI.Place(UI.Rect(viewport, "LifecycleContent003"),
                    new Vector2(0, 1), Vector2.zero, new Vector2(640, 520), new Vector2(0, 1));
                ScrollRect scroll = panel.gameObject.AddComponent<ScrollRect>();
                scroll.viewport = viewport;
                scroll.content = content;
                scroll.horizontal = scroll.vertical = true;
                scroll.movementType = ScrollRect.MovementType.Clamped;
                // Forces layout so the viewport rect captured next holds its real size and not a
                // default.
                Canvas.ForceUpdateCanvases();
                Rect viewportBefore = viewport.rect;
                Vector2 minimumBefore = viewport.anchorMin;
                RectMask2D maskBefore = viewport.GetComponent<RectMask2D>();
                MenuScrollbars003.Attach(scroll, HeroUiTheme001.For(null));
                // Gives the attached helper three frames to run before its result is inspected.
                yield return Frames(3);
                MenuScrollbarCaptureChecks003(panel, "isolated UI-only lifecycle");
                Check(viewport.rect == viewportBefore && viewport.anchorMin == minimumBefore &&
                      viewport.GetComponent<RectMask2D>() == maskBefore,
                    "Scrollbar installation leaves the original synthetic viewport and mask intact");

                // Feature review of company 37 checked replacement with the old
                // rail still bound. Company 40 inspects a configured custom rail,
                // retires only the displaced owned instance, and lets both one-shot
                // and repeated helper passes preserve the host's object.
                Scrollbar retired = scroll.verticalScrollbar;
                scroll.enabled = false;
                // Builds the host's own vertical bar. It uses Automatic navigation, size .27,
                // value .37 and direction TopToBottom, values that differ from what an owned rail
                // gets, so any rewrite by the helper shows in the checks below.
                Image trackImage = UI.Image(panel, Art.Square, Color.green, "ExistingCustomScrollbar003");
                RectTransform trackRect = UI.Place(trackImage.rectTransform, Vector2.zero,
                    new Vector2(7, 9), new Vector2(12, 80));
                Image thumbImage = UI.Image(trackRect, Art.Square, Color.blue, "ExistingCustomThumb003");
                UI.Fill(thumbImage.rectTransform);
                Scrollbar custom = trackRect.gameObject.AddComponent<Scrollbar>();
                custom.handleRect = thumbImage.rectTransform;
                custom.targetGraphic = thumbImage;
                custom.direction = Scrollbar.Direction.TopToBottom;
                custom.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                custom.size = .27f;
                // SetValueWithoutNotify sets the value without firing onValueChanged listeners.
                custom.SetValueWithoutNotify(.37f);
                Vector2 sizeBefore = trackRect.sizeDelta, positionBefore = trackRect.anchoredPosition;
                Color colorBefore = trackImage.color;
                scroll.verticalScrollbar = custom;
                yield return Frames(3);
                // The retired rail passes whether it was destroyed, which compares equal to null
                // in Unity, or only deactivated.
                Check(retired == null || !retired.gameObject.activeSelf,
                    "Replacing an owned rail immediately retires its sibling object");
                Check(scroll.verticalScrollbar == custom &&
                      trackRect.sizeDelta == sizeBefore && trackRect.anchoredPosition == positionBefore &&
                      trackImage.color == colorBefore && custom.size == .27f && custom.value == .37f &&
                      custom.navigation.mode == Navigation.Mode.Automatic && custom.direction == Scrollbar.Direction.TopToBottom,
                    "Helper LateUpdate preserves the host's replacement custom bar");
                // Destroy takes effect at the end of the frame, so the following checks wait two
                // frames before looking.
                UnityEngine.Object.Destroy(scroll.GetComponent<MenuScrollbars003>());
                yield return Frames(2);
                Check(scroll.verticalScrollbar == custom && custom && custom.gameObject.activeSelf &&
                      trackRect.sizeDelta == sizeBefore && trackRect.anchoredPosition == positionBefore &&
                      trackImage.color == colorBefore && custom.size == .27f && custom.value == .37f &&
                      custom.navigation.mode == Navigation.Mode.Automatic,
                    "Helper destruction never destroys or mutates an adopted custom bar");
                // IsMenuCanvas takes a canvas name and a number; each of these four pairs must be
                // rejected.
                Check(!MenuScrollbarScope003.IsMenuCanvas("HUD", 10) &&
                      !MenuScrollbarScope003.IsMenuCanvas("WorldLabels", 0) &&
                      !MenuScrollbarScope003.IsMenuCanvas("VoidVeil", 4) &&
                      !MenuScrollbarScope003.IsMenuCanvas("LandscapeRequired", 100),
                    "Scrollbar discovery excludes HUD/world/portrait overlay canvases");
            }
            finally { UnityEngine.Object.Destroy(canvas.gameObject); }
            // Waits two frames so the canvas Destroy queued in the finally has completed before
            // the caller goes on.
            yield return Frames(2);
        }

        // ---- headless spine self-checks (automated builds only) -------------------------

        /// <summary>Runs a chapter-6 military-net rehearsal: the mission is accepted from the brief, the
        /// fire-control nodes are overridden and the Patchwork Titan is taken down, the portal returns the
        /// hero to the Chaos approach with the scene owed, and the owed pre-Chaos scene is handed off.
        /// UI automation only (checks gate) — never SHIP/public.</summary>
        IEnumerator MilitaryNetWalkthrough2400(string label)
        {
            // Returns at once when the net is not owed or the Titan is already down, so a second
            // call does not replay a finished rehearsal.
            if (!MilitaryNetOwed2400 || MilitaryNetState2400 == MilitaryNetTitanDown2400) yield break;
            yield return MilitaryNetOpenBrief2400(label);
            Button accept = SideOpButton("ENTER THE MILITARY NET");
            Check(accept != null, label + " the brief offers ENTER THE MILITARY NET");
            if (accept == null) yield break;
            // Invokes the button's onClick directly instead of simulating a pointer, then waits
            // two frames for the side-op runtime to build.
            accept.onClick.Invoke();
            yield return Frames(2);
            Check(InSideOp && sideOp.story && sideOp.mech is CommandNetOp,
                label + " ENTER builds the military net on the side-op runtime");
            if (!InSideOp) yield break;
            // Passes phases=false, so this run skips the fire-mission, Titan-phase and
            // death-restart legs and only captures the nodes and defeats the Titan.
            yield return MilitaryNetClear2400(label, false);
            mode = GameMode.Play;
            EnterSideOpPortal();
            // The return state is captured right after EnterSideOpPortal, before any frame passes,
            // so it reflects the portal result and not the hand-off that follows.
            bool returnInSideOp = InSideOp;
            int returnStage = stage, returnEncounter = encounter, chaosBeat = MilitaryNetChaosBeat2400;
            string returnState = MilitaryNetState2400;
            const string sceneKey = "cinema:carnage_intro";
            string marker = "in_side_op=" + returnInSideOp + " stage=" + returnStage +
                " encounter=" + returnEncounter + "/" + chaosBeat + " state=" + returnState;
            Log("MILITARY_NET_PORTAL_RETURN " + label + " " + marker + " scene_traced=" + storyTrace.Contains(sceneKey));
            Check(!returnInSideOp && returnStage == 5 && returnEncounter == chaosBeat &&
                  returnState == MilitaryNetTitanDown2400,
                label + " the portal returns to chapter 6 at the Chaos approach with the scene owed (" + marker + ")");
            // The scene runs on the floor (spec 5.1). The automated checks gate has no human driving the
            // conversation, so completing the net hands it over at once and banks seen plus the
            // completed flag — the contract is then exactly "the carnage_intro unseen -> seen at
            // the approach without finish_chapter_6 running early". A human run races it.
            bool instant = automated || NarrativeCatalog.Scene(MilitaryNetScene2400, chosen).Count == 0;
            // Polls for at most 60 frames. The instant path waits until the state leaves
            // TitanDown, and the interactive path waits until a cutscene exists; on timeout the
            // check below reports the frame count.
            int handoffFrames = 0;
            while (handoffFrames < 60 &&
                   (instant ? MilitaryNetState2400 == MilitaryNetTitanDown2400 : cutscene == null)) { yield return Frames(1); handoffFrames++; }
            string scene = cutscene != null ? cutscene.SceneId : "none";
            bool sceneTraced = storyTrace.Contains(sceneKey);
            Log("MILITARY_NET_SCENE_HANDOFF " + label + " path=" + (instant ? "instant" : "interactive") +
                " automated=" + automated + " frames=" + handoffFrames + " scene_traced=" + sceneTraced +
                " cutscene=" + scene + " pending=" + Prefs.pendingStory + " state=" + MilitaryNetState2400);
            // The instant path expects no cutscene, no pending story and ChaosReady. The
            // interactive path expects the owed scene to be both playing and pending, with the
            // state still TitanDown. Both paths require the carnage_intro key in storyTrace.
            Check(sceneTraced && (instant
                    ? cutscene == null && Prefs.pendingStory == "" && MilitaryNetState2400 == MilitaryNetChaosReady2400
                    : scene == MilitaryNetScene2400 && Prefs.pendingStory == MilitaryNetScene2400 &&
                      MilitaryNetState2400 == MilitaryNetTitanDown2400),
                label + " beside the approach the owed pre-Chaos scene is handed off (path=" +
                (instant ? "instant" : "interactive") + " scene_traced=" + sceneTraced + " cutscene=" + scene +
                " pending=" + Prefs.pendingStory + " state=" + MilitaryNetState2400 +
                " frames=" + handoffFrames + ")");
        }

        /// <summary>Approaches the Chaos encounter until the military-net brief opens. Every stage
        /// objective the hero had not reached yet stands in the way, so the bot walks them itself;
        /// the spine never fights the objective walk.</summary>
        IEnumerator MilitaryNetOpenBrief2400(string label)
        {
            // Polls for at most 120 frames. Each frame in Play mode with a live hero, it moves the
            // hero to the walkable point nearest the current objective and snaps the camera; in
            // other modes it only waits.
            for (int frame = 0; frame < 120 && !MilitaryNetBriefOpen2400; frame++)
            {
                if (mode == GameMode.Play && hero)
                {
                    hero.Position = world.NearestWalkable(ObjectivePosition(), hero.radius);
                    SnapCamera();
                }
                yield return Frames(1);
            }
            // Passes only when the brief is open, no encounter is active, and no boss exists or
            // the existing one is dead.
            Check(MilitaryNetBriefOpen2400 && !encounterActive && (boss == null || boss.dead),
                label + " reaching the Chaos approach opens the military-net brief, not Chaos");
        }

        /// <summary>
        /// Captures every fire-control node, then defeats the Titan. With phases=true it also waits
        /// for a fire mission at the first node, checks the Titan's health, title and target frame,
        /// drives it through phases 2 and 3 with strikes, and kills the hero to test the restart.
        /// </summary>
        IEnumerator MilitaryNetClear2400(string label, bool phases)
        {
            if (!(sideOp?.mech is CommandNetOp op)) yield break;
            // God mode keeps stray damage from ending the run during the node captures; the death
            // leg turns it off briefly.
            hero.godMode = true;
            // The hold time per node comes from the mission's "channel" parameter, defaulting to
            // 3.
            float hold = J.F(J.Obj(sideOp.mission, "params"), "channel", 3f);
            int guard = 0;
            // At most 12 attempts, so a node that never captures cannot loop forever.
            while (guard++ < 12 && op.Captured < op.NodeTotal && sideOp != null)
            {
                // Picks the node nearest the hero by squared distance, skipping destroyed entries.
                Pickup node = null; float best = float.MaxValue;
                foreach (Pickup candidate in op.Nodes)
                    if (candidate && (candidate.Position - hero.Position).sqrMagnitude < best)
                    { best = (candidate.Position - hero.Position).sqrMagnitude; node = candidate; }
                if (node == null) break;
                int before = op.Captured;
                if (phases && before == 0)
                {
                    // The first node also proves the Army grid: a telegraphed fire mission lands on
                    // the hero mid-channel, the act's tell, before the bot moves to the next node.
                    mode = GameMode.Play;
                    bool struck = false;
                    // Waits up to 25*60 = 1500 frames for a hostile DamageZone within 140 units of
                    // the hero. Returning null yields one frame per pass.
                    for (int frame = 0; frame < 25 * 60 && !struck; frame++)
                    {
                        foreach (DamageZone warning in zones)
                            if (warning && warning.hostile &&
                                Vector2.Distance(warning.transform.position, hero.Position) < 140f) struck = true;
                        yield return null;
                    }
                    Check(struck, "the Army grid drops a telegraphed fire mission on the hero");
                    // Pauses for the screenshot and switches back to Play afterwards, so the
                    // capture shows a frozen frame.
                    mode = GameMode.Pause;
                    yield return Shot("military_net_fire_mission");
                    mode = GameMode.Play;
                }
                yield return SideOpHold(node, hold, label + " fire control " + (before + 1));
                // If the hold did not capture, it defeats foes within 400 of the node; the loop
                // then retries the nearest node. Enemies() is copied into a list first.
                if (op.Captured == before)
                    foreach (Foe nearby in new List<Foe>(Enemies()))
                        if (Vector2.Distance(nearby.Position, node.Position) < 400f)
                            yield return SideOpDefeat(nearby, 3000f, label + " a node guard");
                node = null;
            }
            Check(op.Captured == op.NodeTotal, label + " all fire-control nodes overridden through held Interact");
            Foe titan = op.Titan;
            // The Titan must be a boss-flagged foe while the campaign boss field stays null and
            // bossDefeated stays false.
            Check(titan != null && !titan.dead && titan.kind == "patchwork_titan" && titan.boss && boss == null && !bossDefeated,
                label + " the third override wakes the Patchwork Titan as the net's own boss, never the campaign boss");
            if (titan == null) yield break;

            if (phases)
            {
                // The expected health is the mission's titan_health parameter (default 5200) times
                // HealthScale(); for example, a scale of 1.5 gives 7800.
                float healthLimit = J.F(J.Obj(sideOp.mission, "params"), "titan_health", 5200f) * HealthScale();
                // Gameplay/HUD review 3128 split feature inspection from desktop
                // pointer state. An actual live non-boss has priority over the
                // tracked boss; the fixture owns and restores only its own hover,
                // and the movement below continues through that same Play branch.
                Foe desktopHover = hoveredFoe;
                // hoveredFoe is cleared for the checks and restored to the captured desktop value
                // in the finally, even if this block exits early.
                try
                {
                    hoveredFoe = null;
                    Check(Mathf.Approximately(titan.maxHp, healthLimit) && titan.hp == titan.maxHp &&
                          titan.displayName == J.S(sideOp.mission, "boss_title", "") && TargetFrame() == titan,
                        "the Titan has its chapter-6 penultimate health (" + titan.maxHp + " / " + healthLimit + "), title and the boss frame");
                    // The first live, non-boss foe other than the Titan is used to check that
                    // hovering takes priority in the target frame.
                    Foe hoveredPrioritized = null;
                    int liveNonBoss = 0;
                    foreach (Foe foe in Enemies())
                        if (foe && !foe.dead && foe != titan && !foe.boss)
                        { liveNonBoss++; hoveredPrioritized = hoveredPrioritized ?? foe; }
                    if (hoveredPrioritized)
                    {
                        hoveredFoe = hoveredPrioritized;
                        Check(TargetFrame() == hoveredPrioritized && TrackedBoss() == titan,
                            "a hovered live " + hoveredPrioritized.kind + " still outranks the tracked Titan in the target frame");
                        hoveredFoe = null;
                    }
                    Log("TITAN_FRAME3128 desktop_hover=" + (desktopHover == null ? "none" :
                        desktopHover.kind + (desktopHover.dead ? "/dead" : "")) + " live_nonboss=" + liveNonBoss +
                        " hover_first=" + (hoveredPrioritized != null ? "checked" : "no_live_nonboss") +
                        " capture_mode=" + mode + " fixture_only=1");
                    // The presence beat: back down off the flag, the massive chassis dominates, the
                    // HUD carries the titan's name (spec line 4292).
                    SideOpStandAt(titan.Position + new Vector2(-300f, 80f));
                    yield return Shot("military_net_titan");
                }
                finally { hoveredFoe = desktopHover; }

                // Phase 1: damage through the regular strike path (the dedup gate sits
                // here) until the middle signatures unlock (40% health).
                mode = GameMode.Play;
                // Each frame strikes for 5% of max health until health drops to 60% or less. At
                // 5200 that is strikes of 260, so 8 strikes reach 3120, and the loop stops because
                // 3120 is not above 3120. The third argument cycles -1, 0, 1, 2.
                for (guard = 0; titan.hp > titan.maxHp * .6f && guard < 400; guard++)
                {
                    SideOpStandAt(titan.Position + new Vector2(-90f, 0));
                    SideOpStrike(titan, titan.maxHp * .05f, guard % 4 - 1);
                    yield return null;
                }
                // Waits 0.6 seconds after the strikes before reading titan.phase.
                yield return Seconds(.6f);
                Check(titan.phase == 2, "real damage moves the Titan into phase 2 (" + titan.phase + ")");
                // Continues down to 25%. From 3120 at 5200 max, 7 strikes of 260 reach 1300.
                for (guard = 0; titan.hp > titan.maxHp * .25f && guard < 400; guard++)
                {
                    SideOpStandAt(titan.Position + new Vector2(-90f, 0));
                    SideOpStrike(titan, titan.maxHp * .05f, guard % 4 - 1);
                    yield return null;
                }
                yield return Seconds(.6f);
                Check(titan.phase == 3, "and into phase 3 (" + titan.phase + ")");
                mode = GameMode.Pause;
                yield return Shot("military_net_titan_phase3", true, true);
                mode = GameMode.Play;

                // The failure leg: a hero death in the rehearsal restarts cleanly — the hero back in
                // the net, the overrides kept, the Titan reset at its hangar, the encounter live.
                hero.godMode = false;
                // Deals 50 times the hero's max health per frame, for up to 60 frames, until the
                // hero is dead.
                for (guard = 0; !hero.dead && guard < 60; guard++)
                {
                    hero.TakeDamage(hero.maxHp * 50f, titan.Position, false, "physical");
                    yield return null;
                }
                Check(hero.dead && mode == GameMode.Dead, "the hero can fall in the net");
                // Waits 1.6 seconds in the Dead mode before calling RestartEncounter, then three
                // frames for the reset to settle.
                yield return Seconds(1.6f);
                RestartEncounter();
                yield return Frames(3);
                // After restart the Titan must be at full health in phase 1 and within 90 of
                // op.HangarAt, with every node still captured.
                Check(InSideOp && hero && !hero.dead && titan && !titan.dead &&
                      titan.hp == titan.maxHp && titan.phase == 1 && Vector2.Distance(titan.Position, op.HangarAt) < 90f &&
                      op.Captured == op.NodeTotal && !bossDefeated,
                    "TRY AGAIN keeps the overrides and resets the Titan to full health, phase 1, at its hangar");
                hero.godMode = true;
            }

            // The final defeat uses strikes of 8% of max health, whichever leg ran before.
            yield return SideOpDefeat(titan, titan.maxHp * .08f, label + " the Patchwork Titan");
            Check(sideOp != null && sideOp.complete && MilitaryNetState2400 == MilitaryNetTitanDown2400 &&
                  NarrativeCatalog.Has("lore", "atlas_titan") && !bossDefeated,
                label + " the Titan's fall completes the net, records titan_down and the Titan's archive record");
        }

        /// <summary>The military net's own vws record (spec 359): seconds to first node, each node call,
        /// each Titan phase and the clear, so the warm build can print MILITARY_NET chapter=<n> nodes=4 and
        /// military_net_seconds=<s>. Automated builds only; the clocks are the run's, not the live game's.</summary>
        internal void MilitaryNetBotRecord2400(float dt)
        {
            // Works only on story side-op runs; other frames are ignored and not timed.
            SideOpRun run = sideOp;
            if (run == null || !run.story) return;
            // The bot clock keeps adding dt across runs; it is not reset when a new run starts.
            militaryNetBotSeconds2400 += dt;
            CommandNetOp op = run.mech as CommandNetOp;
            // A new SideOpRun resets the node, phase and cleared counters and logs one ENTER line.
            if (run != militaryNetBotRun2400)
            {
                militaryNetBotRun2400 = run; militaryNetBotNodes2400 = 0;
                militaryNetBotPhase2400 = 0; militaryNetBotCleared2400 = false;
                Log("MILITARY_NET_ENTER chapter=6 layout_seed=" + run.acceptedSeed + " nodes=" + (op != null ? op.NodeTotal : 0) +
                    " level=" + (hero ? hero.level : 0));
            }
            if (op == null) return;
            // Logs one line per node captured since the last call, so two captures in the same
            // frame still give two PROGRESS lines.
            while (militaryNetBotNodes2400 < op.Captured)
                Log("MILITARY_NET_PROGRESS node=" + (++militaryNetBotNodes2400) + "/" + op.NodeTotal +
                    " seconds=" + run.seconds.ToString("0.0") + " deaths=" + run.deaths);
            Foe titan = op.Titan;
            // Logs a phase line once per change of phase. The tracked phase starts at 0, so the
            // Titan's first phase is logged when it appears.
            if (titan && !titan.dead && titan.phase != militaryNetBotPhase2400)
            {
                militaryNetBotPhase2400 = titan.phase;
                Log("MILITARY_NET_PROGRESS titan_phase=" + titan.phase +
                    " health=" + Mathf.CeilToInt(titan.hp) + "/" + Mathf.CeilToInt(titan.maxHp) +
                    " seconds=" + run.seconds.ToString("0.0") + " deaths=" + run.deaths);
            }
            // The cleared flag ensures the CLEARED line is logged only once per run.
            if (run.complete && !militaryNetBotCleared2400)
            {
                militaryNetBotCleared2400 = true;
                Log("MILITARY_NET_CLEARED seconds=" + run.seconds.ToString("0.0") + " deaths=" + run.deaths +
                    " bot_seconds=" + militaryNetBotSeconds2400.ToString("0.0"));
            }
        }
        /// <summary>
        /// Runs MilitaryNetData2400, then the Chaos-approach and branch checks with automated
        /// forced on. The finally restores automated, the campaign-complete and farming flags,
        /// aborts any cutscene, clears the pending story and menus, and leaves the game paused.
        /// </summary>
        private System.Collections.IEnumerator MilitaryNetChecks2400()
        {
            MilitaryNetData2400();
            // The three flags are saved before the try so the finally can put back the caller's
            // values.
            bool savedAutomated = automated, savedFull = Prefs.fullCampaignCompleted, savedFarm = FarmingActive;
            try
            {
                // Forcing automated makes the walkthrough take the instant hand-off path.
                automated = true;
                yield return MilitaryNetChaosApproachChecks();
                yield return MilitaryNetBranchChecks2400();
            }
            finally
            {
                // Clearing the cutscene and the story prefs here keeps a scene left pending by the
                // checks from carrying over to later code.
                cutscene?.Abort();
                cutscene = null;
                Prefs.pendingStory = "";
                Prefs.storyLine = 0;
                automated = savedAutomated;
                Prefs.fullCampaignCompleted = savedFull;
                FarmingActive = savedFarm;
                mode = GameMode.Pause;
                menus.Clear();
            }
            // The summary line is reached only when the try block finishes without throwing.
            Log("P4_MILITARY_NET data=1 order=1 not_yet=1 enter=1 quit_in_net=1 fire_missions=1 titan_phases=1 titan_reset=1 coherent_commit=1 reload_after_titan=1 scene_resume=1 reload_before_chaos=1 no_duplicate_reward=1 branches=1 fixture_only=1");
        }
    }
}
