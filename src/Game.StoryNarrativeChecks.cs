/*
 * Runs a bounded in-game check, hero by hero, of how story scenes resume from a save and how
 * queued comms rows are shown, using an isolated save directory. StoryNarrativeFocused322 is a
 * coroutine that builds a blank profile for each hero. It then drives a 45-case matrix of saved
 * scene revision and saved row through ShowStory, with disk reloads in between, and finally
 * replays a three-row arc at stage 4 while watching each row reach the comms panel.
 * StoryVisible322 asserts that a shown text and its panel are fully drawn inside the safe area at
 * the requested capture size. StoryInvariant322 produces a JSON fingerprint of durable progress
 * that is compared before and after reloads; shared game fields are saved first and restored in
 * nested finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Builds a JSON string of durable progress that story playback must not change, so two
        /// calls can be compared as plain strings. The active hero's normal entry loses its
        /// narrative, pending_story and story_line keys because the scene under test is expected to
        /// rewrite them, while the seeded peer markers and inferno records stay in. Claimed ids are
        /// copied into a list and sorted ordinally because Prefs.claimed is a hash set with no
        /// fixed order, so equal sets could otherwise serialize differently.
        /// </summary>
        string StoryInvariant322(string activeHero)
        {
            // Narrative scope and every unrelated durable context consumed by the
            // affected encounter boundaries.
            var progression = J.Obj(Json.Clone(Prefs.campaignProgression));
            var sides = J.Obj(J.Obj(progression, "heroes"), activeHero);
            var mode = J.Obj(sides, "normal");
            foreach (string key in new[] { "narrative", "pending_story", "story_line" }) mode.Remove(key);
            var claims = new List<string>(Prefs.claimed);
            claims.Sort(StringComparer.Ordinal);
            return Json.Write(new Dictionary<string, object>
            {
                ["records"] = progression,
                ["claimed"] = claims,
                ["endgame"] = Prefs.endgame,
                ["loadouts"] = Prefs.loadouts,
                ["full_complete"] = Prefs.fullCampaignCompleted,
                ["overclock"] = Prefs.overclockUnlocked,
                ["inferno"] = Prefs.infernoUnlocked,
                ["complete"] = Prefs.campaignComplete,
                ["stage"] = Prefs.stage,
                ["encounter"] = Prefs.encounter,
                ["gateway"] = Prefs.gateway
            });
        }
        /// <summary>
        /// Asserts one visible text for a capture: both objects are active, the text equals the
        /// expected row and is more than 90 percent opaque, the panel's rendered rectangle is
        /// non-empty and inside Screen.safeArea, and the screen matches the requested capture size.
        /// Every bound comparison allows one pixel of slack. With contained set, the text's own
        /// rectangle must also lie inside the panel and its preferred height must fit its rect,
        /// which catches wrapped lines pushed out of view; the cutscene body is checked with
        /// contained false.
        /// </summary>
        void StoryVisible322(Text text, RectTransform panel, string expected, string context, bool contained)
        {
            Check(panel != null && panel.gameObject.activeInHierarchy && text != null && text.enabled && text.gameObject.activeInHierarchy &&
                text.text == expected && text.color.a > 0.9f, "story322 actual active full text " + context);
            // A null panel or text has already failed the first Check, so returning here avoids
            // dereferencing it below.
            if (panel == null || text == null) return;
            // Forces pending layout to run so the rendered bounds read next reflect the current
            // text rather than an earlier layout.
            Canvas.ForceUpdateCanvases();
            Rect bounds = Hud.RenderedBounds(panel), safe = Screen.safeArea;
            Check(bounds.width > 0f && bounds.height > 0f &&
                bounds.xMin >= safe.xMin - 1f && bounds.yMin >= safe.yMin - 1f &&
                bounds.xMax <= safe.xMax + 1f && bounds.yMax <= safe.yMax + 1f,
                "story322 actual panel safe bounds " + context);
            if (contained)
            {
                Rect rendered = Hud.RenderedBounds(text.rectTransform);
                Check(rendered.xMin >= bounds.xMin - 1f && rendered.yMin >= bounds.yMin - 1f &&
                    rendered.xMax <= bounds.xMax + 1f && rendered.yMax <= bounds.yMax + 1f &&
                    text.preferredHeight <= text.rectTransform.rect.height + 1f,
                    "story322 actual comms text is contained without hidden overflow " + context);
            }
            // The requested capture size must be set and must equal the live screen, so a window
            // of any other size fails here even when the layout itself fits.
            Check(storyCaptureRequested016 != Vector2Int.zero &&
                Screen.width == storyCaptureRequested016.x && Screen.height == storyCaptureRequested016.y,
                "story322 actual dimensions " + context);
        }
        /// <summary>
        /// Expects the test save file and a requested capture size, and passes input to
        /// StoryInput016 before each stage. A heroSelector of "all" covers four heroes; any other
        /// value is used as a single hero kind. Every failures &gt; 0 test stops the coroutine at
        /// the first counted failure, and the finally blocks still restore state on that early
        /// exit.
        /// </summary>
        IEnumerator StoryNarrativeFocused322(string heroSelector, string input)
        {
            // These four values are read before anything changes so the innermost finally can put
            // them back.
            string originalFile = Prefs.FilePath;
            bool originalEnabled = enabled;
            bool originalAutomated = automated;
            BotInput originalBot = Controls.Bot;
            Check(Path.GetFileName(originalFile) == "seltavik_test_save.json" && storyCaptureRequested016 != Vector2Int.zero,
                "story322 isolated diagnostic dispatch and explicit supported size are required");
            if (failures > 0) yield break;
            string root = Path.GetFullPath(Application.persistentDataPath);
            // The GUID in N format gives a name no earlier run has used, so the directory starts
            // empty.
            string directory = Path.GetFullPath(Path.Combine(root, "narrative322_" + Guid.NewGuid().ToString("N")));
            // A separator is appended to the root before the prefix test, so a sibling path that
            // merely begins with the same characters does not pass; the comparison ignores case.
            Check(directory.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !Directory.Exists(directory), "story322 fresh fixed-prefix namespace stays inside the protected product directory");
            if (failures > 0) yield break;
            Directory.CreateDirectory(directory);
            // A reparse point could redirect the writes below away from the checked root, so the
            // freshly created directory must not be one.
            Check((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0, "story322 new diagnostic directory is not a reparse point");
            if (failures > 0) yield break;
            string[] heroes = heroSelector == "all"
                ? new[] { "seltavik", "angela", "paladin", "lyra" }
                : new[] { heroSelector };
            int matrixCases = 0, shownRows = 0, pictures = 0;
            // One budget of 900 real seconds covers every hero; realtimeSinceStartup is unaffected
            // by the time scale.
            float deadline = Time.realtimeSinceStartup + 900f;
            var prefsScope = new PrefsTestScope001();
            // Disabling the component stops Unity from calling its Update, while this coroutine
            // keeps running and drives the scene itself.
            enabled = false;
            try
            {
                foreach (string kind in heroes)
                {
                    ClearLevel(); menus.Clear(); mode = GameMode.Menu; companion = null; FarmingActive = false;
                    // Each hero saves to its own file in the fresh directory, and every field
                    // below is set explicitly so nothing from the previous hero or the real
                    // profile carries into the run.
                    Prefs.UseFile(Path.Combine(directory, kind + ".json"));
                    Prefs.hasRun = false; Prefs.chosenClass = chosen = kind;
                    Prefs.stage = Prefs.encounter = 0;
                    Prefs.overclockUnlocked = Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = false;
                    Prefs.loadedVersion = 4; Prefs.difficulty = 1; Prefs.fullscreen = false;
                    Prefs.loadouts = new Dictionary<string, object>(); Prefs.campaignProgression = new Dictionary<string, object>();
                    Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>();
                    Prefs.styleWardrobe = new Dictionary<string, object>(); Prefs.gearAppearance = new Dictionary<string, object>();
                    Prefs.seeds = new Dictionary<string, object>(); Prefs.claimed = new HashSet<string>();
                    Prefs.narrative = new Dictionary<string, object>(); Prefs.pendingStory = Prefs.districtMission = ""; Prefs.storyLine = 0;
                    // Marker narrative values are written for all four heroes, in both normal and
                    // inferno records, so the fingerprint can show whether playback touches
                    // anything beyond the tested hero's normal story keys.
                    foreach (string savedHero in new[] { "seltavik", "angela", "paladin", "lyra" })
                    {
                        var record = CampaignProgression.Record(savedHero);
                        J.Obj(record, "normal")["narrative"] = new Dictionary<string, object> { ["peer322"] = savedHero };
                        record["inferno"] = new Dictionary<string, object> { ["stage"] = 5, ["narrative"] = new Dictionary<string, object> { ["peer322"] = "inferno:" + savedHero } };
                    }
                    CampaignProgression.ResetNormalRun(kind);
                    Prefs.Save(false);
                    Check(Prefs.LastSaveSucceeded, "story322 fresh isolated profile is persisted " + kind);
                    if (failures > 0) yield break;
                    automated = true;
                    // Stage 2 is entered with automated set and left through its Continue action;
                    // menus and the HUD are then cleared so the matrix starts from a quiet Pause
                    // state.
                    StartRun(kind, 2, 0, false); yield return Frames(2);
                    Check(menus.PendingContinue != null, "story322 actual stage2 Continue exists " + kind);
                    if (failures > 0) yield break;
                    menus.PendingContinue();
                    mode = GameMode.Pause; menus.Clear(); yield return Frames(3);
                    StoryInput016(input);
                    if (!CheckTouchCompact("stage2 declared input " + kind)) yield break;
                    hud.ClearComms(); hud.ClearToast();
                    Check(stage == 2 && hero != null && hero.kind == kind && !InHaven && !ReplayRemixActive && !CampaignProgression.IsInferno(kind),
                        "story322 scripted original stage2 context " + kind);
                    if (failures > 0) yield break;
                    automated = false;
                    List<Dictionary<string, object>> rows = NarrativeCatalog.Scene("eric_strike", kind);
                    // The matrix relies on exactly nine rows and content revision 3: saved lines
                    // run 0 to 8, and revision 3 is the threshold used below.
                    Check(rows.Count == 9 && J.I(NarrativeCatalog.SceneInfo("eric_strike"), "content_revision", 0) == 3,
                        "story322 affected scene keeps nine rows and revision3 " + kind);
                    if (failures > 0) yield break;
                    // Five revisions times nine saved lines gives 45 cases per hero, the count the
                    // final check expects. Revision -1 leaves eric_strike out of scene_revisions
                    // entirely, covering a save with no recorded revision.
                    foreach (int revision in new[] { -1, 0, 2, 3, 4 })
                    {
                        for (int savedLine = 0; savedLine < 9; savedLine++)
                        {
                            // Checked in every case so a slow run stops once the 900-second budget
                            // is spent.
                            Check(Time.realtimeSinceStartup < deadline, "story322 bounded matrix runtime");
                            if (failures > 0) yield break;
                            // Only the one affected scene can differ; all unrelated narrative state stays fixed.
                            var revisions = new Dictionary<string, object> { ["relay"] = 77 };
                            if (revision >= 0) revisions["eric_strike"] = revision;
                            Prefs.narrative["scene_revisions"] = revisions;
                            Prefs.narrative["focus322"] = kind;
                            Prefs.pendingStory = "eric_strike"; Prefs.storyLine = savedLine;
                            Prefs.Save(false);
                            Check(Prefs.LastSaveSucceeded, "story322 pending scene save succeeds");
                            if (failures > 0) yield break;
                            string invariant = StoryInvariant322(kind);
                            // Values that differ from the saved ones are put in memory after
                            // saving, so a Load that left memory untouched would fail the next
                            // Check.
                            Prefs.pendingStory = "ram_only322"; Prefs.storyLine = -99;
                            Prefs.narrative = new Dictionary<string, object>();
                            Prefs.Load();
                            Check(Prefs.pendingStory == "eric_strike" && Prefs.storyLine == savedLine && J.S(Prefs.narrative, "focus322", "") == kind &&
                                Prefs.chosenClass == kind && J.I(J.Obj(Prefs.narrative, "scene_revisions"), "relay", 0) == 77,
                                "story322 disk Load restores pending row and its real context " + kind + " r" + revision + " l" + savedLine);
                            if (failures > 0) yield break;
                            int callbacks = 0;
                            ShowStory("eric_strike", () => callbacks++);
                            int expectedLine = revision < 3 ? 0 : savedLine;
                            Check(Prefs.LastSaveSucceeded && cutscene != null && cutscene.Index == expectedLine &&
                                mode == GameMode.Story && Prefs.storyLine == expectedLine &&
                                J.I(J.Obj(Prefs.narrative, "scene_revisions"), "eric_strike", 0) == Mathf.Max(3, revision) &&
                                J.I(J.Obj(Prefs.narrative, "scene_revisions"), "relay", 0) == 77 && callbacks == 0,
                                "story322 actual ShowStory resumes or resets only the affected scene");
                            if (failures > 0) yield break;
                            // The two frames after revealing let layout settle before the body is
                            // measured against the row ShowStory chose.
                            cutscene.RevealForCapture016(); yield return Frames(2);
                            Text body = StoryText322(cutscene.transform, "Body");
                            StoryVisible322(body, (RectTransform)cutscene.transform, J.S(rows[expectedLine], "text", ""), "scene " + kind, false);
                            if (revision == 3 && (savedLine == 4 || savedLine == 5))
                            {
                                yield return Seconds(1.1f); cutscene.CheckCaptureLayout016(Check); StoryInputCheck016();
                                yield return Shot("narrative322_" + kind + "_eric_strike_" + savedLine, true); pictures++;
                            }
                            if (failures > 0) yield break;
                            // The next Check requires the cutscene field to be null after
                            // skipping, so the second skip goes through this local reference.
                            var originalCutscene = cutscene;
                            originalCutscene.SkipForCapture016();
                            originalCutscene.SkipForCapture016(); // latched completion stays in the same settled phase
                            Check(callbacks == 1 && cutscene == null && Prefs.pendingStory == "" && Prefs.storyLine == 0 && Prefs.LastSaveSucceeded,
                                "story322 real Skip callback executes once and persists cleared pending state");
                            if (failures > 0) yield break;
                            Prefs.pendingStory = "ram_only322"; Prefs.storyLine = -99;
                            Prefs.Load();
                            Check(Prefs.pendingStory == "" && Prefs.storyLine == 0 && callbacks == 1 &&
                                J.I(J.Obj(Prefs.narrative, "scene_revisions"), "eric_strike", 0) == Mathf.Max(3, revision) &&
                                J.I(J.Obj(Prefs.narrative, "scene_revisions"), "relay", 0) == 77 &&
                                StoryInvariant322(kind) == invariant,
                                "story322 reload keeps completion, rewards and other contexts exact");
                            if (failures > 0) yield break;
                            mode = GameMode.Pause;
                            matrixCases++;
                        }
                    }

                    // A genuinely authored post-defeat failure branch that teaches new rescue wording.
                    automated = true;
                    StartRun(kind, 4, 0, false); yield return Frames(2);
                    Check(menus.PendingContinue != null, "story322 actual stage4 Continue exists " + kind);
                    if (failures > 0) yield break;
                    menus.PendingContinue();
                    mode = GameMode.Pause; menus.Clear(); yield return Frames(3); automated = false;
                    StoryInput016(input);
                    if (!CheckTouchCompact("stage4 declared input " + kind)) yield break;
                    hud.ClearComms(); hud.ClearToast();
                    Check(stage == 4 && J.I(chapter, "original_schema", 0) == 2 && hero != null && hero.kind == kind &&
                        !encounterActive && !InHaven && Enemies().Count == 0, "story322 scripted post-defeat original V2 world " + kind);
                    if (failures > 0) yield break;
                    // The seen marker is removed so EmitArc plays the arc once; the later re-emit,
                    // with the marker back in place, must add nothing.
                    NarrativeCatalog.List("seen").Remove("arc:4:0:rescue_path:clear");
                    List<Dictionary<string, object>> expectedRows = StoryArcs.Rows("4:0:rescue_path:clear", kind);
                    Check(expectedRows.Count == 3, "story322 exact new setback row count");
                    if (failures > 0) yield break;
                    Prefs.Save(false);
                    Check(Prefs.LastSaveSucceeded, "story322 pre-arc context save succeeds");
                    string arcInvariant = StoryInvariant322(kind);
                    int historyBefore = NarrativeCatalog.List("history").Count;
                    // History may hold at most 137 entries, so the three new rows stay within the
                    // 140 bound this check uses.
                    Check(historyBefore <= 140 - expectedRows.Count, "story322 fresh history has room for all three setback rows before=" + historyBefore);
                    if (failures > 0) yield break;

                    // Defer solely while an ordinary foe is visible and compact-combat focused.
                    mode = GameMode.Play;
                    if (!CheckTouchCompact("stage4 Play before arc " + kind)) yield break;
                    // The deferral scenario is staged only when the touch HUD is in its mobile
                    // layout; otherwise the rows are watched straight after EmitArc.
                    bool mobileArc = TouchHud.Instance != null && TouchHud.Instance.MobileLayout;
                    Foe held = null;
                    if (mobileArc)
                    {
                        // A wolf 180 units to the right, set as a training dummy, not elite and
                        // rank 0, serves as the ordinary foe.
                        held = SpawnEnemy("wolf", hero.Position + new Vector2(180f, 0f), false);
                        held.trainingDummy = true; held.elite = false; held.rank = 0;
                        Vector3 projected = cam.WorldToScreenPoint(held.transform.position);
                        // A positive z from WorldToScreenPoint means the foe is in front of the
                        // camera, and the x and y limits place it inside the screen.
                        Check(!held.dead && held.gameObject.activeInHierarchy && projected.z > 0f &&
                            projected.x >= 0f && projected.x <= Screen.width && projected.y >= 0f && projected.y <= Screen.height,
                            "story322 real ordinary foe is visible for compact combat deferral");
                        float focusDistanceSq = (held.Position - hero.Position).sqrMagnitude;
                        // At 180 units the squared distance is 32400, well under 490000, which is
                        // 700 units.
                        Check(focusDistanceSq <= 490000f, "story322 real ordinary foe is within compact combat focus distance squared=" + focusDistanceSq);
                        Debug.Log("STORY322_FOE395 active=" + held.gameObject.activeInHierarchy + " dead=" + held.dead +
                            " distance_squared=" + focusDistanceSq + " screen=" + projected + " history_before=" + historyBefore);
                        if (failures > 0) yield break;
                    }
                    EmitArc("4:0:rescue_path:clear");
                    if (mobileArc)
                    {
                        // For one real second the HUD is refreshed each frame. While the foe holds
                        // the queue, the panel must stay hidden, the remaining time must stay at
                        // or below zero so no row duration is spent, and all three rows must
                        // already be in history.
                        float holdEnd = Time.realtimeSinceStartup + 1f;
                        while (Time.realtimeSinceStartup < holdEnd) { hud.Refresh(); yield return null; }
                        bool panelHidden = !hud.CommsPanel.gameObject.activeInHierarchy;
                        bool timeUnconsumed = hud.CommsRemaining <= 0f;
                        int heldHistory = NarrativeCatalog.List("history").Count;
                        Debug.Log("STORY322_DEFER395 panel_hidden=" + panelHidden + " remaining=" + hud.CommsRemaining +
                            " history_before=" + historyBefore + " history_after=" + heldHistory);
                        Check(panelHidden, "story322 queued setback panel stays hidden behind real compact foe");
                        Check(timeUnconsumed, "story322 queued setback visible time stays unconsumed behind real compact foe");
                        Check(heldHistory == historyBefore + 3, "story322 all three queued setback rows enter history behind real compact foe");
                        Check(!hud.CommsPanel.gameObject.activeInHierarchy && hud.CommsRemaining <= 0f &&
                            NarrativeCatalog.List("history").Count == historyBefore + 3,
                            "story322 all queued setback rows remain hidden and unconsumed behind the real compact foe");
                        if (failures > 0) yield break;
                        // Marking the foe dead and deactivating it lets the queued rows show in
                        // the loop below.
                        held.dead = true; held.gameObject.SetActive(false);
                    }
                    // next indexes the expected row, and previous holds the last text seen so a
                    // row that stays on screen for several frames is counted once. The loop ends
                    // after three rows, 60 real seconds, or the global deadline.
                    int next = 0; string previous = "";
                    float rowDeadline = Time.realtimeSinceStartup + 60f;
                    while (next < 3 && Time.realtimeSinceStartup < rowDeadline && Time.realtimeSinceStartup < deadline)
                    {
                        // The delta is read before the yield; the check below accepts the full
                        // duration or that duration minus this delta, allowing one visible frame
                        // already debited.
                        float before = Time.unscaledDeltaTime;
                        hud.Refresh(); yield return null;
                        if (hud.CommsPanel.gameObject.activeInHierarchy)
                        {
                            Text line = StoryText322(hud.CommsPanel, "Line");
                            Check(line != null, "story322 actual comms Line exists");
                            if (failures > 0) yield break;
                            if (line.text == previous) continue;
                            string expected = J.S(expectedRows[next], "text", "");
                            StoryVisible322(line, hud.CommsPanel, expected, "setback " + kind + " row" + next, true);
                            // Duration is 2.5 seconds plus 0.045 per character, clamped to 3.5
                            // through 8: a 40-character row gives 4.3, a 10-character row's 2.95
                            // rises to 3.5, and a 150-character row's 9.25 falls to 8.
                            float expectedDuration = Mathf.Clamp(2.5f + expected.Length * 0.045f, 3.5f, 8f);
                            Check(hud.CommsRemaining > 0f && (Mathf.Approximately(hud.CommsRemaining, expectedDuration) ||
                                Mathf.Approximately(hud.CommsRemaining, Mathf.Max(0f, expectedDuration - before))),
                                "story322 queued row receives its full duration except actual visible-frame debit");
                            Text speaker = StoryText322(hud.CommsPanel, "Speaker");
                            Check(speaker != null && speaker.enabled && speaker.gameObject.activeInHierarchy &&
                                speaker.text == NarrativeCatalog.Speaker(J.S(expectedRows[next], "who", "")),
                                "story322 visible speaker matches actual row order");
                            if (failures > 0) yield break;
                            // Each row arrival is captured once, which gives the three setback
                            // pictures per hero.
                            yield return Shot("narrative322_" + kind + "_setback_" + next, true); pictures++;
                            previous = line.text; next++; shownRows++;
                        }
                    }
                    Check(next == 3, "story322 all three actual setback rows visibly arrive in exact order");
                    if (failures > 0) yield break;
                    // The panel is cleared, then a save and load round-trip the arc state.
                    // Re-emitting the same arc must then leave history at its reloaded count, keep
                    // the panel hidden and leave the fingerprint taken before the arc unchanged.
                    hud.ClearComms();
                    Prefs.Save(false);
                    Check(Prefs.LastSaveSucceeded, "story322 observed arc state persists");
                    Prefs.Load();
                    int historyAfter = NarrativeCatalog.List("history").Count;
                    EmitArc("4:0:rescue_path:clear"); hud.Refresh();
                    Check(NarrativeCatalog.Has("seen", "arc:4:0:rescue_path:clear") && historyAfter == historyBefore + 3 &&
                        NarrativeCatalog.List("history").Count == historyAfter && !hud.CommsPanel.gameObject.activeInHierarchy &&
                        StoryInvariant322(kind) == arcInvariant,
                        "story322 seen/reload/repeated arc adds no dialogue, rewards or context mutation");
                    if (failures > 0) yield break;
                    mode = GameMode.Pause;
                    held = null;
                }
                // With one hero this expects 45 cases, 3 rows and 5 pictures; with "all", four
                // times each.
                Check(matrixCases == heroes.Length * 45 && shownRows == heroes.Length * 3 && pictures == heroes.Length * 5,
                    "story322 complete bounded matrix and expected capture counts");
            }
            finally
            {
                // Nested finally blocks make each restoration step run even if an earlier one
                // throws: level teardown first, then the shared fields, then the preferences
                // scope, and last the original bot, automation flag and enabled state.
                try { cutscene?.Abort(); ClearLevel(); menus.Clear(); }
                finally
                {
                    cutscene = null; hero = null; world = null; companion = null;
                    deadnet = null; slam = null; InHaven = false; FarmingActive = false;
                    saveDirty = false; saveTimer = 0f; mode = GameMode.Menu;
                    try { prefsScope.Dispose(); }
                    finally { Controls.Bot = originalBot; automated = originalAutomated; enabled = originalEnabled; }
                }
            }
            // Checked only after the finally blocks, so Prefs.FilePath must be back at the test
            // save path and the world left neutral in Menu mode.
            Check(Prefs.FilePath == originalFile && hero == null && !saveDirty && mode == GameMode.Menu,
                "story322 neutral fixture world precedes restoring the original in-memory preference namespace");
            // The pass line is logged only with zero failures and reports this run's counts.
            if (failures == 0) Log("STORY_NARRATIVE322_PASS heroes=" + heroes.Length + " revision_cases=" + matrixCases + " visible_arc_rows=" + shownRows + " screenshots=" + pictures +
                " same_process_disk_reload=true central_simulation_disabled=true scripted_foe_presentation=true manual_clear=false physical_device=false");
        }
    }
}
