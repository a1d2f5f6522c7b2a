/*
 * Headless test routines for the game's mobile and story behaviour. The story runner runs its
 * suites in a fixed order with a fresh bot controller and paused UI input modules, restores both
 * afterwards, and quits with an exit code taken from the shared failures count. The touch checks
 * measure rendered rectangles of HUD panels, touch controls, labels, the circular minimap and the
 * hero body against the safe area and against each other. The mobile menu checks scroll and
 * measure each dialog, and TouchRecordGeometry adds each measured context to the shared
 * touchGeometry dictionary and rewrites touch_geometry.json. The map and menu routines change
 * inputGuard, mode and the mobile flag, then put them back before returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Runs the whole story suite as one coroutine: data and branch checks run at once, then
        /// the hub, interruption and priority suites are awaited in order before any hero is
        /// walked.
        /// </summary>
        IEnumerator StoryTest()
        {
            yield return Frames(5);
            Log("TEST: STORY-001 suite");
            StoryDataChecks();
            StoryBranchChecks();
            yield return StoryHubChecks();
            yield return StoryInterruptionChecks();
            yield return StoryPriorityDefeatOrder1634();
            // A "--story-hero" argument followed by a value limits the walk to that one hero. For
            // example "--story-hero angela" gives { "angela" }. If the flag is the last argument,
            // index + 1 equals the length, so all four default heroes are walked.
            string[] heroes = Environment.GetCommandLineArgs();
            int heroCaseIndex = Array.IndexOf(heroes, "--story-hero");
            string[] heroCases = heroCaseIndex >= 0 && heroCaseIndex + 1 < heroes.Length ? new[] { heroes[heroCaseIndex + 1] } : new[] { "seltavik", "angela", "paladin", "lyra" };
            // Headless validation has no human input and that story test only
            // needs to advance the simulation.  Keep the production UI focused:
            // otherwise the synthetic bot is mistaken for a competing player.
            // Restore the exact controller and UI-module state at exit so this
            // fixture remains self-contained.
            BotInput savedBot4695 = Controls.Bot;
            // Modules and their enabled flags are captured as two arrays with the same order, so
            // the finally block can restore each module to its own previous flag.
            BaseInputModule[] uiModules4695 = StoryUiModules4695();
            bool[] uiEnabled4695 = uiModules4695.Select(m => m.enabled).ToArray();
            // Both stay null until the military-net stage begins, so if an earlier stage throws,
            // the finally block passes null to StoryNetStop4695.
            NetWatch4695 netWatch4695 = null;
            Coroutine netRoutine4695 = null;
            try
            {
                Controls.Bot = new BotInput();
                foreach (BaseInputModule ui in uiModules4695) ui.enabled = false;
                Log("STORY_INPUT4695 neutral_bot=1 ui_modules_paused=" + uiModules4695.Length + " focused=" + Application.isFocused + " fixture_only=1");
                foreach (string id in heroCases) yield return StoryWalk(id);
            // Generated operations can use substantially more of the
            // synthetic combat traversal than the main campaign scene.  Prove
            // their earlier authored hooks first, at their canonical entry
            // point, rather than letting bounded validation clean up the
            // player, reputation and minimap before the runner can verify them.
            yield return SideOpStoryChecks();
            yield return ArchitectSweatboxChecks();
            // The watcher is seeded with the failure count at this point, so it starts from the
            // failures already recorded by the earlier stages.
            netWatch4695 = new NetWatch4695 { seen = failures };
            // The observer runs as its own coroutine alongside MilitaryNetChecks2400 rather than
            // being yielded on.
            netRoutine4695 = StartCoroutine(StoryNetObserver4695(netWatch4695));
            yield return MilitaryNetChecks2400();
            }
            finally
            {
                // The observer is stopped before inputs are restored. This finally block also runs
                // when a stage throws.
                StoryNetStop4695(netWatch4695, netRoutine4695);
                Controls.Bot = savedBot4695;
                // The null test covers modules destroyed during the suite; survivors get back the
                // flag saved at the same index.
                for (int inputRestore = 0; inputRestore < uiModules4695.Length; inputRestore++)
                    if (uiModules4695[inputRestore] != null) uiModules4695[inputRestore].enabled = uiEnabled4695[inputRestore];
            }
            // Modules are queried again here, so a count below the saved length shows that a
            // module did not come back enabled or was replaced.
            Log("STORY_INPUT4695_RESTORED bot_restored=" + (Controls.Bot == savedBot4695) + " ui_modules_on=" + StoryUiModules4695().Count(m => m.enabled) + "/" + uiModules4695.Length + " fixture_only=1");
            // Readability checks run only after the bot and UI modules have been restored.
            ReadabilityUiChecks3162();
            ReadabilityBannerChecks3640();
            // The failures count decides both the logged verdict and the process exit code: 0 on a
            // pass, 1 when any check failed.
            Log(failures == 0 ? "STORY_TEST_PASS" : "STORY_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        // Test doubles use downward-left screen coordinates. This proves the
        // physical touch controls, not the Minimap panel that happens to sit
        // next to them, contain their labels/icons and decorative rings.
        void TouchPanelChecks(RectTransform panel, Rect safe, string context, bool controls = true)
        {
            // Null or inactive panels are skipped, so hidden HUD cards and paths that Find could
            // not resolve are never measured.
            if (panel == null || !panel.gameObject.activeInHierarchy) return;
            Rect bounds = Hud.RenderedBounds(panel);
            // Each edge gets one pixel of tolerance. With safe.xMin at 44, a panel at xMin 43.2
            // passes and one at 42.9 fails.
            Check(bounds.xMin >= safe.xMin - 1 && bounds.yMin >= safe.yMin - 1 && bounds.xMax <= safe.xMax + 1 && bounds.yMax <= safe.yMax + 1, context + " actual panel inside safe area " + panel.name + " " + bounds);
            // With controls false, only safe-area containment is checked. The settings viewport
            // uses this mode.
            if (!controls) return;
            foreach (RectTransform control in TouchHud.Instance.VisibleControlRects)
            {
                Rect c = Hud.RenderedBounds(control);
                // The control rect is shrunk by one pixel on every side, so a panel that only
                // touches a control's edge does not count as overlapping. A control spanning x 100
                // to 160 is tested as 101 to 159.
                Rect contact = Rect.MinMaxRect(c.xMin + 1, c.yMin + 1, c.xMax - 1, c.yMax - 1);
                Check(!bounds.Overlaps(contact), context + " " + panel.name + " clear of actual touch " + control.name + " " + c);
            }
        }
        /// <summary>
        /// Checks one screen configuration: every HUD card, the skill-point notice, the minimap,
        /// all visible touch controls and their labels, then the hero body against each card. The
        /// map argument forces the minimap checks even when it is not compact.
        /// </summary>
        void TouchGeometryChecks(Rect safe, string context, bool map)
        {
            // Layout is forced first so RenderedBounds reflects this frame's positions rather than
            // stale ones.
            Canvas.ForceUpdateCanvases();
            TouchPanelChecks(hud.VitalsPanel, safe, context);
            // The notice and its backing are found by path; a missing child yields null and
            // TouchPanelChecks returns at once.
            RectTransform availablePoints = hud.root.Find("TouchVitals/AvailableSkillPoints") as RectTransform;
            TouchPanelChecks(availablePoints, safe, context);
            RectTransform availablePointsBack = hud.root.Find("TouchVitals/AvailableSkillPointsBack") as RectTransform;
            TouchPanelChecks(availablePointsBack, safe, context);
            // The badge and the objective are compared only when both are on screen.
            if (availablePointsBack != null && availablePointsBack.gameObject.activeInHierarchy && hud.ObjectivePanel.gameObject.activeInHierarchy)
            {
                Rect pointBadge = Hud.RenderedBounds(availablePointsBack), objective = Hud.RenderedBounds(hud.ObjectivePanel);
                Check(!pointBadge.Overlaps(objective), context + " point badge clear of objective");
            }
            if (availablePoints != null && availablePoints.gameObject.activeInHierarchy)
            {
                Text noticeText = availablePoints.GetComponent<Text>();
                // Physical size is fontSize times the canvas scale factor. Size 10 at scale 1.2
                // gives 12 and passes the 11.5 limit; at scale 1.0 it fails.
                Check(noticeText.fontSize * hud.root.GetComponentInParent<Canvas>().scaleFactor >= 11.5f, context + " skill-point notice keeps its readable physical font");
                // Preferred width and height must fit the rect plus one pixel, so the whole notice
                // shows without truncation.
                Check(noticeText.preferredWidth <= availablePoints.rect.width + 1 && noticeText.preferredHeight <= availablePoints.rect.height + 1, context + " complete unspent-point notice fits");
            }
            TouchPanelChecks(hud.ObjectivePanel, safe, context);
            TouchPanelChecks(hud.SurgePanel, safe, context);
            TouchPanelChecks(hud.TargetPanel, safe, context);
            TouchPanelChecks(hud.CommsPanel, safe, context);
            TouchPanelChecks(hud.ToastPanel, safe, context);
            // The minimap is checked whenever the caller asks for it or whenever it is compact.
            if (map || hud.minimap.IsCompact)
            {
                Check(hud.minimap.gameObject.activeInHierarchy, context + " circular map remains visible through information cards");
                TouchPanelChecks(hud.minimap.FrameBounds, safe, context);
                RectTransform touchMap = hud.minimap.MapTouchTarget;
                Rect mapBounds = Hud.RenderedBounds(touchMap);
                // The tap target must be at least 90 pixels tall and square to within one pixel.
                Check(mapBounds.height >= 90 && Mathf.Abs(mapBounds.width - mapBounds.height) < 1, context + " round map retains a large physical tap target");
                // With the origin at bottom-left, a centre above and to the right of the safe-area
                // centre means the map sits in the top-right quadrant.
                Check(mapBounds.center.x > safe.center.x && mapBounds.center.y > safe.center.y, context + " map anchored top right");
                Check(hud.minimap.FrameBounds.gameObject.activeInHierarchy && !hud.minimap.TitleBounds.gameObject.activeInHierarchy && !hud.minimap.ServiceLegendBounds.gameObject.activeInHierarchy, context + " active circular frame replaces compact rectangle/title/legend");
                Check(touchMap.GetComponent<Mask>() != null && touchMap.GetComponent<Button>().enabled, context + " actual circular mask and map button active");
                Check(hud.minimap.ContainsCompactPoint(mapBounds.center) && hud.minimap.IsRaycastLocationValid(mapBounds.center, null), context + " map centre receives UI input");
                // A point one pixel inside the max corner lies outside the inscribed circle, so it
                // must fail both the shape test and the raycast filter.
                Vector2 transparentCorner = mapBounds.max - Vector2.one;
                Check(!hud.minimap.ContainsCompactPoint(transparentCorner) && !hud.minimap.IsRaycastLocationValid(transparentCorner, null), context + " transparent map corners pass UI input through");
            }
            // The visible controls are copied into a list so they can be indexed pairwise below.
            List<RectTransform> controls = new List<RectTransform>(TouchHud.Instance.VisibleControlRects);
            foreach (RectTransform control in controls)
            {
                Rect b = Hud.RenderedBounds(control);
                Check(b.xMin >= safe.xMin - 1 && b.yMin >= safe.yMin - 1 && b.xMax <= safe.xMax + 1 && b.yMax <= safe.yMax + 1, context + " control inside safe area " + control.name);
            }
            // Combat controls are counted separately from visible controls; exactly seven must
            // exist, and each must be active.
            int attacks = 0;
            foreach (RectTransform attack in TouchHud.Instance.CombatControlRects)
            {
                attacks++;
                Check(attack.gameObject.activeInHierarchy, context + " combat control remains live " + attack.name);
            }
            Check(attacks == 7, context + " all seven combat actions retain touch controls");
            // Each unordered pair is tested once. Controls are treated as circles whose diameter
            // is their width, with at least a two-pixel gap. Widths 80 and 60 need centres at
            // least 72 apart.
            for (int left = 0; left < controls.Count; left++) for (int right = left + 1; right < controls.Count; right++)
            {
                Rect a = Hud.RenderedBounds(controls[left]), b = Hud.RenderedBounds(controls[right]);
                Check(Vector2.Distance(a.center, b.center) >= (a.width + b.width) * 0.5f + 2, context + " control circles/rings have clearance " + controls[left].name + "/" + controls[right].name);
            }
            foreach (RectTransform control in controls) foreach (Text label in control.GetComponentsInChildren<Text>())
            {
                // Empty labels are skipped, so blank placeholder texts impose no bounds.
                if (string.IsNullOrEmpty(label.text)) continue;
                Rect l = Hud.RenderedBounds(label.rectTransform);
                Check(l.xMin >= safe.xMin - 1 && l.yMin >= safe.yMin - 1 && l.xMax <= safe.xMax + 1 && l.yMax <= safe.yMax + 1, context + " control label inside safe area " + control.name + "/" + label.name);
                // Only the first Text found under Bag, Tree or Pause is held to the utility-name
                // rules, because that one is compared with the label being tested.
                if ((control.name == "Bag" || control.name == "Tree" || control.name == "Pause") && label == control.GetComponentInChildren<Text>())
                {
                    // The name row must be 16 pixels tall within one pixel, with a physical font
                    // of at least 10.5.
                    Check(Mathf.Abs(l.height - 16) < 1 && label.fontSize * label.GetComponentInParent<Canvas>().scaleFactor >= 10.5f, context + " utility name retains readable font in a 16px text row " + control.name);
                    Check(label.rectTransform.rect.height + 1 >= label.preferredHeight, context + " complete utility name fits its own row " + control.name);
                }
                foreach (RectTransform other in controls) if (other != control)
                {
                    Rect o = Hud.RenderedBounds(other);
                    // Clamping the other control's centre into the label rect gives the label
                    // point nearest that centre. A label ending at x 200 and a 50-wide control
                    // centred at x 230 on the same row gives distance 30, which is at least the
                    // radius of 25, so it passes.
                    Vector2 nearest = new Vector2(Mathf.Clamp(o.center.x, l.xMin, l.xMax), Mathf.Clamp(o.center.y, l.yMin, l.yMax));
                    Check(Vector2.Distance(nearest, o.center) >= o.width * 0.5f, context + " label clear of adjacent disc " + control.name + "/" + other.name);
                }
            }
            foreach (Text label in hud.ObjectivePanel.GetComponentsInChildren<Text>())
            {
                // Objective labels use a lower 9.5 physical limit and allow two pixels of height
                // slack.
                Check(label.fontSize * hud.root.GetComponentInParent<Canvas>().scaleFactor >= 9.5f, context + " physical objective font " + label.name);
                Check(label.rectTransform.rect.height + 2 >= label.preferredHeight, context + " complete objective text fits " + label.text);
            }
            // The objective card and the clock or progress card must both be visible in every
            // configuration checked.
            Check(hud.ObjectivePanel.gameObject.activeInHierarchy && hud.SurgePanel.gameObject.activeInHierarchy, context + " mandatory objective and clock/progress visible");
            // The small art occupies the corners beside the compact map,
            // notice, boss bar and objective. Test its actual transparent bounds
            // against those cards rather than relying on nearby non-overlap.
            foreach (RectTransform panel in new[] { hud.VitalsPanel, hud.ObjectivePanel, hud.SurgePanel, hud.TargetPanel, hud.CommsPanel, hud.ToastPanel, hud.minimap.FrameBounds })
                TouchPortraitSilhouetteCheck(panel, context);
        }
        void TouchPortraitSilhouetteCheck(RectTransform panel, string context)
        {
            // Inactive or null panels are skipped, matching TouchPanelChecks.
            if (panel == null || !panel.gameObject.activeInHierarchy) return;
            // All sprite renderers under the hero are fetched, but only the one named "Body" is
            // measured.
            SpriteRenderer[] renderers = hero.GetComponentsInChildren<SpriteRenderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                SpriteRenderer sprite = renderers[i];
                // Mirrors a local point's x when the renderer flips horizontally, so corners from
                // the full frame land on the same side as the drawn body.
                Vector3 Flip(Vector3 p) => sprite.flipX ? new Vector3(-p.x, p.y, p.z) : p;
                // A transparent held weapon or VFX child need not belong to the central hero body.
                // Test the actual hero body independently so portrait corners stay clear without forbidding proper weapon arcs.
                if (sprite.name != "Body") continue;
                Bounds b = sprite.bounds;
                // Reads the non-public FullFrame property of Actor by reflection. The result is
                // null when the property is absent or does not hold a Sprite, and then the current
                // frame's bounds are used.
                Sprite full = typeof(Actor).GetProperty("FullFrame", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(hero) as Sprite;
                if (full != null && full != sprite.sprite)
                {
                    // Portraits crop the whole character, independent of
                    // the gameplay body's current animation frame/offset.
                    Bounds fullBounds = full.bounds;
                    // The full frame's local box is rebuilt in world space from four flipped
                    // corners, starting from a zero-size box at the first corner. This keeps the
                    // result valid under the transform's scale and mirroring.
                    b = new Bounds(sprite.transform.TransformPoint(Flip(fullBounds.min)), Vector3.zero);
                    b.Encapsulate(sprite.transform.TransformPoint(Flip(fullBounds.max)));
                    b.Encapsulate(sprite.transform.TransformPoint(Flip(new Vector3(fullBounds.min.x, fullBounds.max.y, fullBounds.min.z))));
                    b.Encapsulate(sprite.transform.TransformPoint(Flip(new Vector3(fullBounds.max.x, fullBounds.min.y, fullBounds.min.z))));
                }
                // Starting at the infinities lets the first projected corner set both extents.
                Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                // All eight corners of the world box are projected through the game camera, and
                // their 2D extent gives the body's screen rectangle.
                for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
                {
                    Vector3 p = cam.WorldToScreenPoint(new Vector3(x == 0 ? b.min.x : b.max.x, y == 0 ? b.min.y : b.max.y, z == 0 ? b.min.z : b.max.z));
                    min = Vector2.Min(min, p); max = Vector2.Max(max, p);
                }
                // The screen rectangle of the body must not overlap the panel's rendered
                // rectangle.
                Check(!Hud.RenderedBounds(panel).Overlaps(Rect.MinMaxRect(min.x, min.y, max.x, max.y)), context + " actual hero sprite clear of " + panel.name);
            }
        }
        /// <summary>
        /// Maps a control name to its action, with skills offset by one: "Skill0" gives Skill1 and
        /// "Skill4" gives Ultimate. Any name not listed falls back to Act.Back.
        /// </summary>
        Act TouchLayoutAction(RectTransform rect) => rect.name == "Fire" ? Act.Attack : rect.name == "Core" ? Act.Core : rect.name == "Skill0" ? Act.Skill1 : rect.name == "Skill1" ? Act.Skill2 : rect.name == "Skill2" ? Act.Skill3 : rect.name == "Skill3" ? Act.Skill4 : rect.name == "Skill4" ? Act.Ultimate : Act.Back;

        /// <summary>
        /// Stores one list of name, world position and rect size entries under the context key. The
        /// shared touchGeometry dictionary keeps earlier contexts, and the whole file is rewritten
        /// on every call.
        /// </summary>
        void TouchRecordGeometry(string context, bool menu = false)
        {
            var states = new List<object>();
            // Position is the transform's world position, while width and height are the rect's
            // own local size.
            void Add(RectTransform rect, string label) => states.Add(new Dictionary<string, object> { ["name"] = label, ["x"] = rect.position.x, ["y"] = rect.position.y, ["width"] = rect.rect.width, ["height"] = rect.rect.height });
            if (menu)
            {
                foreach (Button button in menuCanvas.GetComponentsInChildren<Button>())
                {
                    Add((RectTransform)button.transform, button.name);
                    // The last entry is replaced by a copy that also carries the button's text, or
                    // null when the button has no Text child.
                    states[states.Count - 1] = new Dictionary<string, object>(((Dictionary<string, object>)states[states.Count - 1])) { ["label"] = button.GetComponentInChildren<Text>()?.text };
                }
                // Touch scrolling cannot operate from a disc overlapping the
                // scrollable card. Record their effective windows as measured
                // values so correctness is not inferred from an image.
                foreach (ScrollRect scroll in menuCanvas.GetComponentsInChildren<ScrollRect>()) Add(scroll.viewport, scroll.name + ":viewport");
                // Inventory buttons and scroll windows are recorded only while the mobile
                // inventory exists.
                if (mobileInventory != null)
                {
                    foreach (Button button in mobileInventory.GetComponentsInChildren<Button>()) Add((RectTransform)button.transform, button.name);
                    if (mobileInventory.BagScroll != null) Add(mobileInventory.BagScroll.viewport, "Inventory:bag:viewport");
                    if (mobileInventory.DetailScroll != null) Add(mobileInventory.DetailScroll.viewport, "Inventory:details:viewport");
                }
            }
            else
            {
                // Do not sample the absent secondary rail as extra geometry:
                // it is hidden in landscape but would otherwise intermittently
                // satisfy the utility-name invariant.
                foreach (RectTransform control in TouchHud.Instance.VisibleControlRects)
                {
                    Add(control, control.name);
                    if (control.name == "Bag" || control.name == "Tree" || control.name == "Pause")
                    {
                        Add(control.GetComponentInChildren<Text>().rectTransform, control.name + ":name");
                        Add(control.Find("ControllerBinding") as RectTransform, control.name + ":controller");
                    }
                }
                // Exact interaction windows for small HUD buttons.
                Add(hud.minimap.MapTouchTarget, "Minimap");
                Add(hud.TargetPanel, "TargetPanel");
                // The boss-target card is reached by path, and each child is recorded under a
                // "Target:" label.
                Transform target = hud.root.Find("TouchTarget");
                Add(target.Find("LifeBar") as RectTransform, "Target:health");
                Add(target.Find("Phase") as RectTransform, "Target:phase");
                // One mark and one tick on the life bar are recorded for each potion mark the boss
                // bar defines.
                for (int potion = 0; potion < BossBar.PotionMarks.Length; potion++)
                {
                    Add(target.Find("PotionMark" + potion) as RectTransform, "Target:potion:" + potion);
                    Add(target.Find("LifeBar/PotionTick" + potion) as RectTransform, "Target:potion-tick:" + potion);
                }
            }
            // Metadata is rewritten on each call and records the bottom-left origin and the build
            // GUID next to the measurements.
            touchGeometry["_metadata"] = new Dictionary<string, object> { ["coordinate_origin"] = "bottom-left", ["build_guid"] = Application.buildGUID };
            touchGeometry[context] = states;
            File.WriteAllText(Path.Combine(OutDir(), "touch_geometry.json"), Json.Write(touchGeometry));
        }

        IEnumerator CircularMapInputChecks(string context)
        {
            // Reuse the emulated finger so the disc edge exercises the
            // game's real pointer filter and gesture classifier together.
            Touchscreen screen = InputSystem.AddDevice<Touchscreen>();
            // inputGuard is saved so it can be restored both on the normal path and in the finally
            // block.
            int savedGuard = inputGuard;
            try
            {
            Rect bounds = Hud.RenderedBounds(hud.minimap.MapTouchTarget);
            PointerEventData press = new PointerEventData(EventSystem.current) { position = bounds.center };
            List<RaycastResult> hits = new List<RaycastResult>();
            // A raycast at the map centre must hit the map target itself or one of its children.
            EventSystem.current.RaycastAll(press, hits);
            Check(hits.Exists(hit => hit.gameObject.transform == hud.minimap.MapTouchTarget || hit.gameObject.transform.IsChildOf(hud.minimap.MapTouchTarget)), context + " actual GraphicRaycaster hits circular map centre");
            // One pixel inside the top-right corner is outside the circle, so nothing under the
            // minimap may be hit there.
            press.position = bounds.max - Vector2.one;
            hits.Clear();
            EventSystem.current.RaycastAll(press, hits);
            Check(!hits.Exists(hit => hit.gameObject.transform.IsChildOf(hud.minimap.transform)), context + " transparent corner has no minimap raycast hit");

            // Also prove the normal pointer-up path emits the map button and
            // therefore reaches the same public MapScreen entry point.
            FingerState(screen, 901, UnityEngine.InputSystem.TouchPhase.Began, bounds.center, Vector2.zero);
            // Finger 901 drags 10 pixels left while still over the map. Virtual move, aim, attack
            // and Core must all stay idle, proving the map press is not taken as a gameplay
            // gesture.
            FingerState(screen, 901, UnityEngine.InputSystem.TouchPhase.Moved, bounds.center + Vector2.left * 10, Vector2.left * 10);
            Check(Controls.Touch.move == Vector2.zero && Controls.Touch.aim == Vector2.zero && !Controls.Touch.attacking && !Controls.Touch.held.Contains(Act.Core), context + " map tap cannot claim virtual move/aim/Basic/Core");
            FingerState(screen, 901, UnityEngine.InputSystem.TouchPhase.Ended, bounds.center, Vector2.zero);
            press.position = bounds.center;
            // The click is sent straight to the map target's handler, which must switch to Pause
            // and place a MapScreen under the menu canvas.
            ExecuteEvents.Execute(hud.minimap.MapTouchTarget.gameObject, press, ExecuteEvents.pointerClickHandler);
            Check(mode == GameMode.Pause && menuCanvas.GetComponentInChildren<MapScreen>() != null, context + " circular map handler opens full map");
            yield return Shot("touch_full_map_" + context, true, false);
            // Resume closes the map, and the guard is restored before the touch layout and HUD are
            // rebuilt.
            Resume(); inputGuard = savedGuard;
            TouchHud.Instance.RefreshLayout(); hud.Refresh();
            }
            finally
            {
                // The device is removed only if it is still registered.
                if (screen.added) InputSystem.RemoveDevice(screen);
                this.inputGuard = savedGuard;
                Controls.Tick();
            }
        }

        IEnumerator MobileMenuReadabilityChecks(string context)
        {
            // Browser-mobile mode stays on for the whole routine and is switched off at the end.
            Controls.SetBrowserMobile(true);
            menus.ShowSelect(); yield return Frames(3);
            MobileMenuPanels actionsPanel = menuCanvas.GetComponentInChildren<MobileMenuPanels>();
            Check(actionsPanel != null, context + " mobile hero selection uses readable scroll cards");
            // Hero-selection text has the highest physical limit here, 15.5, and every label must
            // have a positive width.
            if (actionsPanel != null) foreach (Text label in actionsPanel.GetComponentsInChildren<Text>())
                Check(label.fontSize * menuCanvas.scaleFactor >= 15.5f && label.rectTransform.rect.width > 0, context + " selection physical font " + label.name);
            yield return Shot("mobile_hero_select_" + context, true, false);
            TouchRecordGeometry(context + "/select", true);
            if (actionsPanel != null)
            {
                ScrollRect scroll = actionsPanel.GetComponentInChildren<ScrollRect>();
                int heroes = 0;
                foreach (Button hero in actionsPanel.GetComponentsInChildren<Button>())
                {
                    // Only buttons whose names start with "Select:" count as hero actions.
                    if (!hero.name.StartsWith("Select:")) continue;
                    heroes++;
                    Rect content = Hud.RenderedBounds((RectTransform)hero.transform), visible = Hud.RenderedBounds(scroll.viewport);
                    // The pixel shift that brings the button two pixels inside the viewport. With
                    // the button's yMin at 40 and the viewport's at 100, the shift is 62.
                    float fix = content.yMin < visible.yMin + 2 ? visible.yMin + 2 - content.yMin : content.yMax > visible.yMax - 2 ? visible.yMax - 2 - content.yMax : 0;
                    // The shift is converted to canvas units and clamped between 0 and the content
                    // height minus the viewport height, the range a ScrollRect can reach.
                    scroll.content.anchoredPosition = new Vector2(0, Mathf.Clamp(scroll.content.anchoredPosition.y + fix / menuCanvas.scaleFactor, 0, Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height)));
                    // Inertia is stopped so the ScrollRect does not move the content away before
                    // it is measured again.
                    scroll.StopMovement();
                    Canvas.ForceUpdateCanvases();
                    content = Hud.RenderedBounds((RectTransform)hero.transform);
                    Check(content.yMin >= visible.yMin - 1 && content.yMax <= visible.yMax + 1 && content.xMin >= visible.xMin - 1 && content.xMax <= visible.xMax + 1, context + " complete PLAY/locked action scrolls into view " + hero.name);
                    // Substring(7) removes the "Select:" prefix from the screenshot name.
                    yield return Shot("mobile_hero_visible_" + context + "_" + hero.name.Substring(7), true, false);
                }
                // Exactly five hero buttons must be reachable, including the locked one.
                Check(heroes == 5, context + " all five hero actions remain browseable including the locked hero");
            }
            mode = GameMode.Pause; menus.ShowPause(); yield return Frames(3);
            actionsPanel = menuCanvas.GetComponentInChildren<MobileMenuPanels>();
            Check(actionsPanel != null, context + " mobile pause uses scrollable readable actions");
            if (actionsPanel != null)
            {
                ScrollRect scroll = actionsPanel.GetComponentInChildren<ScrollRect>();
                // The pause viewport must be at least 44 pixels tall and have content to scroll.
                Check(scroll != null && scroll.content.rect.height > 0 && scroll.viewport.rect.height >= 44, context + " pause scroll provides a useful safe-area viewport");
                // Every pause action must be at least 43 physical pixels tall.
                foreach (Button action in actionsPanel.GetComponentsInChildren<Button>()) Check(Hud.RenderedBounds((RectTransform)action.transform).height >= 43, context + " pause physical tap size " + action.name);
            }
            yield return Shot("mobile_pause_" + context, true, false);
            TouchRecordGeometry(context + "/pause", true);
            menus.ShowSettings(true); yield return Frames(3);
            // The first ScrollRect under the menu canvas is taken as the settings list.
            ScrollRect settings = menuCanvas.transform.GetComponentsInChildren<ScrollRect>().FirstOrDefault();
            if (settings != null)
            {
                // 150 physical pixels are converted to canvas units, and the raw pixel value is
                // stored so the recorded geometry can be matched to the scroll offset.
                settings.content.anchoredPosition = new Vector2(0, 150 / menuCanvas.scaleFactor); settings.StopMovement(); Canvas.ForceUpdateCanvases();
                touchGeometry[context + "/settings_scroll_pixels"] = 150;
                TouchRecordGeometry(context + "/settings", true);
                // Only containment is checked for the viewport, since the controls are hidden
                // behind the menu.
                TouchPanelChecks(settings.viewport, Screen.safeArea, context + " settings viewport", false);
            }
            yield return Shot("mobile_settings_" + context, true, false);
            // The mobile dialog shell owns its native chip row, title, description and RETURN; prove
            // the new Stage Card and Core-feedback states remain within its measured insets.
            menus.ShowStageCard(0, ChapterTitle(0), () => { }); yield return Frames(2);
            // Stage-card proof must be captured while that animated dialog is
            // still active. Close/rebuild invalidates the same ScrollRect's
            // saved viewport, which made the assertion depend on frame timing.
            TouchRecordGeometry(context + "/stagecard", true);
            // Each dialog is shown, given two frames, then checked before the next replaces it.
            yield return MobileDialogCheck(context, "stagecard"); menus.ShowArchive(""); yield return Frames(2); yield return MobileDialogCheck(context, "archive");
            menus.ShowCombatSettings(true); yield return Frames(2); yield return MobileDialogCheck(context, "feedback");
            menus.ShowDeath(); yield return Frames(2); yield return MobileDialogCheck(context, "death");
            CoreUiInvoke(menus, "ShowMobileEndgame"); yield return Frames(2); yield return MobileDialogCheck(context, "endgame");
            // A generic panel with one RETURN action covers the shared service dialog layout.
            menus.ShowPanel("OPERATIONS / SERVICE", "Choose an operation. Your equipment and progress stay with your hero.", new List<(string, Action)> { ("RETURN TO GAME", Resume) }, null, 0, 200); yield return Frames(2); yield return MobileDialogCheck(context, "shared_service");
            // Refinery service is keyed off a normal side-op result.
            // Record one deterministic mobile result so both choices cross the
            // same shared native chip row and safe-area returns.
            yield return SideOpMobileDialogs(context);
            // Menus, mode, guard and the mobile flag are reset before the HUD is rebuilt, so later
            // tests start from normal play.
            menus.Clear(); mode = GameMode.Play; inputGuard = 0; Controls.SetBrowserMobile(false);
            TouchHud.Instance.RefreshLayout(); hud.Refresh();
        }
    }
}
