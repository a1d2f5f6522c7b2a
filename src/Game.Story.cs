/*
 * Scripted story verification for the game. StoryCapture reads command-line switches, checks them,
 * then plays chosen scene lines and staged moments to take screenshots, quitting with exit code 0
 * or 1 depending on the failures count. AllRows and StoryDataChecks run every narrative row
 * through length, speaker and condition rules. StoryBranchChecks decides each StoryArcs option
 * against cleared shared flags and puts the caller's flags back afterwards. StoryWalk plays one
 * hero through all six chapters, then compares the collected storyTrace with the beats, scenes and
 * events it expects. The small helpers at the end format stall diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik;

public partial class Game : MonoBehaviour
{
    // Scripted story screenshots, driven by command-line switches.
    System.Collections.IEnumerator StoryCapture()
    {
        // Logs the failure count, closes the log if one is open and quits with exit code 1; every
        // caller follows it with yield break so no later capture step runs in this coroutine.
        void Fail()
        {
            Log("STORY_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(1);
        }

        // The exit code is 0 only when no check has failed, so a run that reaches the end can
        // still report failure.
        void Finish()
        {
            Log(failures == 0 ? "STORY_CAPTURE_PASS" : "STORY_CAPTURE_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        yield return Frames(5);
        var args016 = Environment.GetCommandLineArgs();
        bool prologueOnly016 = Array.IndexOf(args016, "--story-prologue-only") >= 0;
        bool narrativeOnly322 = Array.IndexOf(args016, "--story-narrative-focused") >= 0;
        var hero016 = StoryArgument016(args016, "--story-capture-hero", "seltavik");
        var input016 = StoryArgument016(args016, "--story-capture-input", "desktop");
        // An empty size means the current window is kept; requested016 then stays zero and no
        // resolution change is made.
        var size016 = StoryArgument016(args016, "--story-capture-size", "");
        Check(hero016 == "seltavik" || hero016 == "angela" || hero016 == "paladin" || hero016 == "lyra" || hero016 == "all",
            "story016 supported original hero");
        // The full capture further down always uses seltavik, so other heroes and "all" are
        // only accepted in the two focused modes.
        Check(prologueOnly016 || narrativeOnly322 || hero016 == "seltavik",
            "story016 alternate/all hero selector requires focused opening or narrative mode");
        // The two focused modes are alternatives, so passing both switches is rejected.
        Check(!narrativeOnly322 || !prologueOnly016, "story322 focused narrative and opening modes are exclusive");
        Check(input016 == "desktop" || input016 == "touch" || input016 == "pad",
            "story016 supported declared input presentation");
        var requested016 = Vector2Int.zero;
        // For example "844x390" splits into "844" and "390" and gives 844 by 390.
        if (size016.Length > 0)
        {
            var parts = size016.Split('x');
            int width = 0, height = 0;
            bool parsed = parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height);
            // Only the four listed sizes pass. Something like "800x600" parses, but the check
            // fails, so Fail runs before the size is ever applied.
            Check(parsed && (size016 == "640x360" || size016 == "844x390" || size016 == "1600x1000" || size016 == "2560x1250"),
                "story016 supported explicit capture size");
            // If parsing fails, requested016 stays zero and the failed check above ends the run.
            if (parsed) requested016 = new Vector2Int(width, height);
        }
        // All switch checks run before this single exit, so one run reports every bad switch at
        // once.
        if (failures > 0)
        {
            Fail();
            yield break;
        }
        Prefs.difficulty = 1;
        storyCaptureRequested016 = requested016;
        // The explicit size is applied windowed. The eight-frame wait gives the resize time to
        // settle before the real Screen size is compared with the request.
        if (requested016 != Vector2Int.zero)
        {
            Prefs.fullscreen = false;
            Screen.SetResolution(requested016.x, requested016.y, false);
            yield return Frames(8);
            Check(Screen.width == requested016.x && Screen.height == requested016.y,
                "story016 actual Screen dimensions match explicit request " + size016);
            if (failures > 0)
            {
                Fail();
                yield break;
            }
        }
        Log("STORY_CAPTURE016 input=" + input016 + " actual=" + Screen.width + "x" + Screen.height
            + " focused=" + prologueOnly016
            + " scripted_UI_callbacks=true synthetic_input_presentation=true human_clear=false physical_controller=false");
        // The narrative mode hands the whole run to StoryNarrativeFocused322 and skips both the
        // opening and the full capture.
        if (narrativeOnly322)
        {
            yield return StoryNarrativeFocused322(hero016, input016);
            Finish();
            yield break;
        }
        if (prologueOnly016)
        {
            // With "all", each of the four heroes gets a shot prefix of its own, such as
            // st_01_prologue_angela. A single hero keeps the plain st_01_prologue name.
            var kinds = hero016 == "all" ? new[] { "seltavik", "angela", "paladin", "lyra" } : new[] { hero016 };
            foreach (var kind016 in kinds)
            {
                // automated stays true while the game is built and the pending Continue is taken,
                // and is switched off only before the shots.
                automated = true;
                NewGame(kind016);
                yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(4);
                // The size is applied and checked again after NewGame, so the frames are known to
                // be at the requested size when they are shot.
                if (requested016 != Vector2Int.zero)
                {
                    Screen.SetResolution(requested016.x, requested016.y, false);
                    yield return Frames(8);
                    Check(Screen.width == requested016.x && Screen.height == requested016.y,
                        "story016 actual post-NewGame capture dimensions " + kind016 + " " + size016);
                }
                StoryInput016(input016);
                automated = false;
                // This count check is only reported. The loop still shoots all eight lines even if
                // the scene is shorter or longer.
                Check(NarrativeCatalog.Scene("prologue", kind016).Count == 8,
                    "story016 focused opening contains eight lines " + kind016);
                var shot = hero016 == "all" ? "st_01_prologue_" + kind016 : "st_01_prologue";
                yield return SceneShots("prologue", new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, shot, true);
            }
            // automated is set back on before Finish, matching its state at the end of the full
            // capture.
            automated = true;
            Finish();
            yield break;
        }
        // The full capture always runs as seltavik, which is why the hero checks above accept
        // other heroes only in focused modes.
        NewGame("seltavik");
        yield return Frames(2);
        menus.PendingContinue();
        yield return Frames(4);
        // The input presentation is applied only when the switch was given; the "desktop" default
        // alone does not trigger it here.
        if (Array.IndexOf(args016, "--story-capture-input") >= 0)
            StoryInput016(input016);
        automated = false;
        yield return SceneShots("prologue", new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, "st_01_prologue", false);
        yield return SceneShots("relay", new[] { 1, 4 }, "st_02_relay", false);
        yield return SceneShots("surrender", new[] { 0, 3, 4 }, "st_03_surrender", false);
        yield return SceneShots("nightfire_fate", new[] { 0, 2 }, "st_04_nightfire_fate", false);
        yield return SceneShots("ending", new[] { 1, 2, 5, 9, 10 }, "st_05_ending", false);
        EnterPlay();
        // Removing every seen "arc:" entry and clearing the flags lets the arc beat emitted next
        // play again as fresh.
        NarrativeCatalog.List("seen").RemoveAll(o => J.S(o, "").StartsWith("arc:"));
        StoryArcs.Flags.Clear();
        EmitArc("1:0:clear:begin");
        yield return Seconds(1.2f);
        yield return Shot("st_06_decision_console", true, false);
        // The console decision is resolved as "hand" after its shot, so the later stages run with
        // that choice in place.
        ResolveDecision("nf_console", "1:0:clear:begin", "hand");
        Resume();
        // The world and hero from before StartRun are kept so the rebuilt check can show that new
        // objects replaced them.
        var previousWorld288 = world;
        var previousHero288 = hero;
        ComicMark("sam");
        StartRun("seltavik", 2, 0, false);
        yield return Frames(3);
        // The Continue callback is checked for null before it is invoked here, and a missing one
        // ends the capture.
        bool hasContinue = menus.PendingContinue != null;
        Check(hasContinue, "story288 Sam fixture has the production chapter Continue callback");
        if (!hasContinue)
        {
            Fail();
            yield break;
        }
        // After the chapter Continue runs, the game is held in Pause with menus cleared, so the
        // following frames do not advance play.
        menus.PendingContinue();
        mode = GameMode.Pause;
        menus.Clear();
        yield return Frames(4);
        // A rebuilt stage 2 means the live stage, the saved stage and the chapter data all say 2.
        // It also needs a new world and hero of the chosen kind, and no haven, special mode,
        // encounter or enemy still active.
        bool rebuilt = stage == 2 && Prefs.stage == 2 && J.I(chapter, "stage", -1) == 2
            && world != null && world != previousWorld288 && hero != null && hero != previousHero288
            && chosen == "seltavik" && hero.kind == chosen && !InHaven && deadnet == null && slam == null
            && !ReplayRemixActive && !FarmingActive && !encounterActive && Enemies().Count == 0;
        // Rescued but still a bear: the comic69:sam beat has been seen, yet SamRestored is still
        // false.
        bool rescued = NarrativeCatalog.Has("seen", "comic69:sam") && !NarrativeCatalog.SamRestored;
        var missions = J.Arr(chapter, "expansion_missions");
        var mission = missions.Count > 0 ? J.Obj(missions[0]) : new Dictionary<string, object>();
        // The first expansion mission must be chapter_2_mission_0, with a trace step whose nodes
        // value is 1. The arc rows for 2:0:trace:0 must also include a line spoken by sam.
        bool sourced = J.S(mission, "id", "") == "chapter_2_mission_0"
            && J.Arr(mission, "steps").Exists(step => J.S(J.Obj(step), "role", "") == "trace" && J.I(J.Obj(step), "nodes", 0) == 1)
            && StoryArcs.Rows("2:0:trace:0", chosen).Exists(r => J.S(r, "who", "") == "sam");
        var bear = Art.Plain("characters/cast_portraits/sam_warden69_portrait");
        // The portrait is compared by reference, so the catalog must hand back the same loaded
        // asset, not just an equal one.
        bool bearPortrait = bear != null && NarrativeCatalog.Portrait("sam") == bear;
        Check(rebuilt, "story288 Sam radio uses a newly built normal stage2 chapter/world/hero with no active encounter");
        Check(rescued, "story288 Sam radio uses the rescued Sam before his human form is restored");
        Check(sourced, "story288 Sam radio retains its stage2 mission0 trace-node0 source row");
        Check(bearPortrait, "story288 Sam radio resolves the existing non-null bear portrait");
        // Any of the four fixture checks failing stops the capture before the comms shot.
        if (!rebuilt || !rescued || !sourced || !bearPortrait)
        {
            Fail();
            yield break;
        }
        Log("STORY_CAPTURE288 sam_radio stage=2 scripted_post_rescue=true world_rebuilt=true bear_portrait=true game_update_disabled=true ui_mode=Play campaign_clear=false");
        // Disabling this component keeps its update loop from running while the comms panel is
        // staged in Play mode. The finally block puts back the earlier enabled state and Pause
        // when the iterator finishes or is disposed.
        bool samUpdateEnabled3040 = enabled;
        try
        {
            enabled = false;
            mode = GameMode.Play;
            // Clearing the comms first leaves only the 2:0:trace:0 lines in the panel for the
            // shot.
            hud.ClearComms();
            EmitArc("2:0:trace:0");
            hud.Refresh();
            yield return Seconds(1.5f);
            yield return Shot("st_07_comms_sam_route", true, false);
        }
        finally
        {
            mode = GameMode.Pause;
            enabled = samUpdateEnabled3040;
        }
        // Stage 4, a found capital and the two fixed decisions give the lookout talk and capital
        // relay the state that these shots show.
        stage = 4;
        Prefs.gateway["capital_found"] = true;
        StoryArcs.Decide("angela_crossing", "bypass");
        StoryArcs.Decide("lyra_archive", "private");
        EnterHaven(false, "lookout");
        yield return Seconds(0.8f);
        // Talk index 0 and then 1 are shot one after another, so the second shot shows the talk
        // carried further.
        LookoutTalk("angela", 0);
        yield return Seconds(0.4f);
        yield return Shot("st_08_lookout_lightstorm", true, false);
        LookoutTalk("angela", 1);
        yield return Seconds(0.4f);
        yield return Shot("st_09_lookout_lightstorm_more", true, false);
        SwitchHaven("capital");
        yield return Seconds(0.6f);
        CapitalRelayMenu();
        yield return Seconds(0.4f);
        yield return Shot("st_10_sam_relay", true, false);
        // The relay menu is dismissed through Resume before Finish reports the result.
        Resume();
        automated = true;
        Finish();
    }

    /// <summary>
    /// Yields every narrative row with a label used in check messages, and a flag that is true only
    /// for cutscene rows, which have their own length limit and may hold narrator lines.
    /// </summary>
    IEnumerable<(string key, Dictionary<string, object> row, bool scene)> AllRows()
    {
        foreach (var b in J.Arr(NarrativeCatalog.Data("radio")))
            yield return ("radio", J.Obj(b), false);
        foreach (var b in J.Arr(NarrativeCatalog.Data("events")))
            yield return ("event", J.Obj(b), false);
        // Comic rows are labelled in groups of twelve. Row 1 gives "comic 1-1.3-1", row 12 gives
        // "comic 1-1.3-12" and row 13 gives "comic 1-2.3-1", while row 0 falls into group 0 at
        // position 12.
        foreach (var b in NarrativeCatalog.Comic())
            yield return ("comic 1-" + ((J.I(b, "row", 0) + 11) / 12) + ".3-" + (((J.I(b, "row", 0) + 11) % 12) + 1),
                J.Obj(b), false);
        foreach (var b in J.Arr(NarrativeCatalog.Data("radio15")))
            yield return ("radio15", J.Obj(b), false);
        foreach (var b in J.Arr(NarrativeCatalog.Data("finale")))
            yield return ("finale", J.Obj(b), false);
        foreach (var b in NarrativeCatalog.Objective())
            yield return ("objective", J.Obj(b), false);
        foreach (var b in J.Arr(NarrativeCatalog.Data("tutorial")))
            yield return ("tutorial", J.Obj(b), false);
        foreach (var b in J.Arr(NarrativeCatalog.Data("briefings")))
            yield return ("briefing", J.Obj(b), false);
        var postboss = NarrativeCatalog.Obj("minibosses");
        // Each miniboss entry becomes one row; only the values are used, not the keys.
        foreach (var kv in postboss) yield return ("miniboss", J.Obj(kv.Value), false);
        // Every hero is paired with each of the seventeen scene ids, and a scene with no rows for
        // a hero yields nothing.
        foreach (var h in new[] { "seltavik", "angela", "paladin", "lyra" })
            foreach (var id in new[] { "prologue", "relay", "aftermath", "crown_arrival", "surrender",
                "build_farm", "protocol", Game.MilitaryNetScene2400, "ending", "credits", "overclock_unlock", "queue_burn", "shelter_strike",
                "founder_record", "crew_release", "sovereign_network", "memory_names" })
                foreach (var row in NarrativeCatalog.Scene(id, h))
                    yield return ("scene " + id + "/" + h, row, true);
        // nightfire_fate rows are read for seltavik only.
        foreach (var row in NarrativeCatalog.Scene("nightfire_fate", "seltavik"))
            yield return ("scene nightfire_fate/seltavik", row, true);
        foreach (var b in J.Arr(NarrativeCatalog.Data("aftergame")))
            yield return ("aftergame", J.Obj(b), false);
    }

    /// <summary>
    /// First builds the set of conditions that some path can make true: each "decision=option" pair
    /// and every flag a beat's "sets" list can raise. Then checks each row from AllRows against
    /// speakers, length limits and those conditions, and finally checks decision wiring and scene
    /// keyframes.
    /// </summary>
    void StoryDataChecks()
    {
        var visits = NarrativeCatalog.Obj("minibosses");
        var wanted = new HashSet<string>();
        foreach (var kv in StoryArcs.Decisions)
            foreach (var o in J.Arr(J.Obj(kv.Value), "options"))
                wanted.Add(kv.Key + "=" + J.S(J.Obj(o), "id", ""));
        foreach (var kv in StoryArcs.Beats)
            foreach (var e in J.Arr(kv.Value))
                foreach (var s in J.Strings(J.Get(J.Obj(e), "sets")))
                    wanted.Add(s);
        int rows = 0;
        foreach (var (key, row, scene) in AllRows())
        {
            rows++;
            // A row without "who" counts as eli. Its speaker must be a known speaker or a miniboss
            // key.
            var who = J.S(row, "who", "eli");
            Check(Speakers.Contains(who) || visits.ContainsKey(who),
                key + " has a known speaker (" + who + ")");
            if (!scene)
                Check(who != "narrator", key + " keeps narrator lines out of the comms panel");
            // Text, postgame and every variant are measured against the same limit; a missing
            // field reads as "" and passes.
            int limit = scene ? SceneLimit : CommsLimit;
            var bodies = new List<string> { J.S(row, "text", ""), J.S(row, "postgame", "") };
            foreach (var v2 in J.Obj(row, "variants").Values) bodies.Add(J.S(v2, ""));
            foreach (var body in bodies)
                Check(body.Length <= limit,
                    key + " line fits its panel (" + body.Length + " > " + limit + "): " + body[..Mathf.Min(40, body.Length)]);
            foreach (var body in bodies)
                Check(!body.ToUpperInvariant().Contains("TRAINING DATA"), key + " no longer undoes the victory");
            Check(J.S(row, "caption", "").Length <= 260, key + " caption fits");
            // A "seen:" condition is accepted without looking it up; any other requires or unless
            // entry must be in the set built above.
            foreach (var condition in J.Strings(J.Get(row, "requires")).Concat(J.Strings(J.Get(row, "unless"))))
                Check(condition.StartsWith("seen:") || wanted.Contains(condition),
                    key + " condition can be met: " + condition);
        }
        foreach (var kv in StoryArcs.Decisions)
        {
            var d = J.Obj(kv.Value);
            // A decision's "key" names its trigger beat, and each option needs a follow-up beat
            // named key plus "#" plus option id, such as "1:0:clear:begin#hand".
            Check(StoryArcs.Beats.ContainsKey(J.S(d, "key", "")),
                kv.Key + " decision has a trigger beat");
            Check(J.S(d, "body", "").Length <= PanelLimit, kv.Key + " decision text fits the panel");
            foreach (var o in J.Arr(d, "options"))
                Check(StoryArcs.Beats.ContainsKey(J.S(d, "key", "") + "#" + J.S(J.Obj(o), "id", "")),
                    kv.Key + " option " + J.S(J.Obj(o), "id", "") + " has a follow-up");
        }
        foreach (var kv in J.Obj(StoryArcs.Data, "hub_talk"))
            foreach (var topic in J.Arr(kv.Value))
                foreach (var line in J.Strings(J.Get(J.Obj(topic), "lines")))
                    Check(line.Length <= PanelLimit, "hub line fits: " + kv.Key);
        // This covers ten of the scene ids listed in AllRows. Each must have lines for every hero,
        // and the lines must resolve to at least two keyframes.
        foreach (var h in new[] { "seltavik", "angela", "paladin", "lyra" })
            foreach (var id in new[] { "prologue", "relay", "aftermath", "crown_arrival", "surrender",
                "build_farm", "protocol", Game.MilitaryNetScene2400, "ending", "overclock_unlock" })
            {
                var cut = NarrativeCatalog.Scene(id, h);
                Check(cut.Count > 0,
                    id + " has lines for " + h);
                Check(Cutscene.Frames(id, h, cut).Count >= 2,
                    id + " keyframes resolve for " + h);
            }
        // NightFire's epilogue is hers alone.
        var fate = NarrativeCatalog.Scene("nightfire_fate", "seltavik");
        Check(Cutscene.Frames("nightfire_fate", "seltavik", fate).Count == 2,
            "nightfire_fate keyframes resolve");
        Check(NarrativeCatalog.Scene("nightfire_fate", "angela").Count == 0,
            "nightfire_fate is NightFire's alone");
        Log("TEST: story data checks over " + rows + " rows");
    }

    void StoryBranchChecks()
    {
        // Decide() changes the shared flags, so the flags that were live when we came in are put back.
        var saved = new List<object>(StoryArcs.Flags);
        try
        {
            foreach (var kv in StoryArcs.Decisions)
            {
                var d = J.Obj(kv.Value);
                // Every option leads somewhere.
                foreach (var o in J.Arr(d, "options"))
                {
                    var option = J.S(J.Obj(o), "id", "");
                    // Each option is decided from empty flags, so one option's result cannot leak
                    // into the next option's check.
                    StoryArcs.Flags.Clear();
                    StoryArcs.Decide(kv.Key, option);
                    Check(StoryArcs.Rows(J.S(d, "key", "") + "#" + option, J.S(d, "hero", "")).Count > 0,
                        kv.Key + "=" + option + " follow-up plays");
                }
            }
            StoryArcs.Flags.Clear();
            StoryArcs.Decide("darius_keys", "hold");
            // The same rescue rows are read under both darius_keys choices. "pinned" must appear
            // for hold and must not appear for keys.
            Check(StoryArcs.Rows("2:1:rescue_path:0", "angela").Exists(r => J.S(r, "text", "").Contains("pinned")),
                "holding the crossing pins the convoy");
            StoryArcs.Flags.Clear();
            StoryArcs.Decide("darius_keys", "keys");
            Check(!StoryArcs.Rows("2:1:rescue_path:0", "angela").Exists(r => J.S(r, "text", "").Contains("pinned")),
                "giving Tess the keys avoids the strike");

            StoryArcs.Flags.Clear();
            StoryArcs.Decide("lyra_archive", "public");
            Check(StoryArcs.Rows("4:0:evidence:0", "lyra").Count == 2,
                "a public archive puts contestants in the Build Farm");
            // EndingReaction depends on the learned flag as well as the decision, so the flag is
            // set before the check.
            StoryArcs.Set("lyra_learned");
            Check(StoryArcs.EndingReaction("lyra").Contains("published"), "Lyra's ending reflects publishing");

            StoryArcs.Flags.Clear();
            StoryArcs.Decide("angela_crossing", "main");
            StoryArcs.Set("angela_learned");
            Check(StoryArcs.EndingReaction("angela").Contains("probably"), "Lightstorm's ending reflects deferring");
            Check(StoryArcs.HubTalk("angela", 3, false, "seltavik")[0].Contains("probably"),
                "lookout talk remembers the crossing");

            StoryArcs.Flags.Clear();
            StoryArcs.Decide("nf_console", "lock");
            Check(StoryArcs.Rows("1:0:trace:clear", "seltavik").Exists(r => J.S(r, "text", "").Contains("froze")),
                "NightFire's lock traps Theo");
            StoryArcs.Flags.Clear();
            // The default ending reaction names a main-game character.
            Check(StoryArcs.EndingReaction("paladin").Contains("Tess"),
                "default ending reactions name the people");
            // With zero people and the flag false there is no refuge news; with five and true
            // there must be at least four items.
            Check(StoryArcs.RefugeNews(0, false).Count == 0 && StoryArcs.RefugeNews(5, true).Count >= 4,
                "refuge news only after the people are rescued");
        }
        finally
        {
            // The finally block puts the caller's flags back even if a check throws.
            StoryArcs.Flags.Clear();
            StoryArcs.Flags.AddRange(saved);
        }
        Log("TEST: story branch checks");
    }

    // Opening -> the relay path -> every mission in the chain -> portal onward, for one hero.
    System.Collections.IEnumerator StoryWalk(string heroKind)
    {
        // The trace is cleared so the checks at the end see only keys from this walk.
        storyTrace.Clear();
        NewGame(heroKind);
        yield return Frames(2);
        menus.PendingContinue(); // the prologue scene plays as the run opens
        yield return Frames(3);
        ShowStory("prologue", null);
        Check(NarrativeCatalog.Scene("prologue", heroKind).Count == 8,
            heroKind + " prologue has its 8 lines");
        var cuts = NarrativeCatalog.Scene("prologue", heroKind);
        Check(Cutscene.Frames("prologue", heroKind, cuts).Count == cuts.Count,
            heroKind + " every prologue line has its own plate");
        // Level 30 and recalculated equipment apply before the first chapter; godMode is set again
        // for each encounter below.
        hero.level = 30;
        hero.RecalculateEquipment();
        // Each mission step opens its own encounter; clear them one at a time.
        for (int s = 0; s < 6; s++)
        {
            // Chapter s is expected to be the live stage, because each portal below moves the run
            // one stage on.
            Check(stage == s, heroKind + " reached chapter " + (s + 1));
            // Sam is a bear in chapters 2 and 3 and must be in human form by chapter 4, after the
            // sam_reckoning cinema.
            if (s == 1 || s == 2)
                Check(ComicDone("sam") && !NarrativeCatalog.SamRestored
                    && NarrativeCatalog.Portrait("sam") == NarrativeCatalog.Portrait("sam_bear"),
                    heroKind + " freed Sam from the Warden in bear form");
            if (s == 3)
                Check(storyTrace.Contains("cinema:sam_reckoning") && NarrativeCatalog.Has("original_identities", "sam")
                    && NarrativeCatalog.Portrait("sam") == NarrativeCatalog.Portrait("sam_human"),
                    heroKind + " restored Sam at Shelter Nine");
            for (int index = 0; index < beats.Count; index++)
            {
                hero.godMode = true;
                // Up to three lifts per encounter: the hero is moved to the objective and the
                // motif is collected, and the loop stops as soon as Lift gives nothing.
                for (int entry = 0; entry < 3; entry++)
                {
                    hero.Position = world.NearestWalkable(ObjectivePosition());
                    yield return Frames(3);
                    var motif = Lift();
                    if (!motif) break;
                    motif.Collect();
                    yield return Frames(2);
                }
                // The Military Network round has its own walkthrough.
                if (MilitaryNetOwed2400)
                {
                    yield return MilitaryNetWalkthrough2400(heroKind);
                    // godMode is set again after the Military Network walkthrough, before the
                    // clearing loop.
                    hero.godMode = true;
                }
                // With no encounter running, standing on the objective gives it a chance to start
                // before clearing begins.
                if (!encounterActive)
                {
                    hero.Position = world.NearestWalkable(ObjectivePosition());
                    yield return Frames(3);
                }
                if (mode == GameMode.Pause) Resume();
                // A multi-phase finale: sweep to the escalation, take it, then sweep the rest.
                bool escalated = false;
                int clearGuard4695 = 0;
                string clearExit4695 = "encounter_advanced";
                float clearWall4695 = Time.realtimeSinceStartup;
                int clearFrame4695 = Time.frameCount;
                // At most 900 passes with 0.05-second waits, about 45 seconds of waiting. The loop
                // ends as soon as the encounter counter leaves index.
                for (int entry = 0; entry < 900 && encounter == index; entry++)
                {
                    clearGuard4695 = entry + 1;
                    // Once per encounter, a tier-2 finale boss with no next tier is stepped down
                    // to half and then a fifth of its health, with short waits, before the kill
                    // sweep.
                    if (!escalated && boss != null && !boss.dead
                        && boss.IsFinale && boss.finaleTier == 2 && boss.finaleNext < 0)
                    {
                        boss.hp = boss.maxHp * 0.5f;
                        yield return Seconds(0.3f);
                        boss.hp = boss.maxHp * 0.2f;
                        yield return Seconds(0.3f);
                        escalated = true;
                    }
                    KillAll();
                    if (mode == GameMode.Pause) Resume();
                    // Bow out the instant the play state moves on.
                    if (mode != GameMode.Play)
                    {
                        // The exit reason records the mode, for any mode other than Play after the
                        // Resume attempt.
                        clearExit4695 = "mode_" + mode;
                        break;
                    }
                    // Mission and node chests are opened only after the enemies are gone; the hero
                    // is moved onto the chest before collecting.
                    var chest = pickups.Find(p => p != null && (p.kind == "mission" || p.kind == "node") && !p.opened);
                    if (chest != null && Enemies().Count == 0)
                    {
                        hero.Position = chest.Position;
                        chest.Collect();
                    }
                    yield return Seconds(0.05f);
                }
                // If the encounter never advanced and the mode never changed, the loop ran out,
                // and the reason becomes guard_900.
                if (encounter == index && clearExit4695 == "encounter_advanced")
                    clearExit4695 = "guard_900";
                // Success means the counter moved exactly one step. Anything else logs the stall
                // and leaves this chapter's encounters, but the walk still goes on to the portal.
                if (encounter != index + 1)
                {
                    StoryWalkStall4695(heroKind, s, index, clearGuard4695, clearExit4695, clearWall4695, clearFrame4695);
                    Check(false, heroKind + " chapter " + (s + 1) + " encounter " + index + " clears");
                    break;
                }
            }
            if (s == 2)
                Check(storyTrace.Contains("cinema:sam_reckoning") && NarrativeCatalog.Has("original_identities", "sam"),
                    heroKind + " restores Sam before using the Purge Route exit");
            // Without a portal the chapter loop ends, so the later stages are skipped and the
            // checks below report what went missing.
            var portal = PortalPickup();
            if (portal == null)
            {
                StoryWalkStall4695(heroKind, s, -1, 0, "portal_missing", Time.realtimeSinceStartup, Time.frameCount);
                Check(false, heroKind + " chapter " + (s + 1) + " portal");
                break;
            }
            hero.Position = portal.Position;       // the dormant portal jumps to the next hub
            yield return Frames(2);
            Interact();
            yield return Frames(2);
            // Only the first five portals lead to another arrival scene whose Continue must be
            // taken; the last one completes the campaign.
            if (s < 5) { menus.PendingContinue(); yield return Frames(3); } // next arrival plays
        }
        Check(Prefs.campaignComplete, heroKind + " completes the campaign");
        // Only follow-ups of the options the walk actually took are expected.
        var taken = new HashSet<string>();
        foreach (var kv in StoryArcs.Decisions)
            taken.Add(kv.Key + "=" + (ForcedChoice(kv.Key).Length > 0 ? ForcedChoice(kv.Key)
                : J.S(J.Obj(kv.Value), "default", "")));
        int reachable = 0;
        foreach (var k in StoryArcs.Beats.Keys)
        {
            // A beat with "#" after its first character is a follow-up. Its prefix is mapped
            // through DecisionFor and paired with the text after "#", and it is counted only if
            // that pair was taken. Beats without "#", or starting with it, are always expected.
            int h = k.IndexOf('#');
            if (h > 0 && !taken.Contains(StoryArcs.DecisionFor(k[..h]) + "=" + k[(h + 1)..]))
                continue;
            reachable++;
            Check(storyTrace.Contains("arc:" + k), heroKind + " reaches arc beat " + k);
        }
        foreach (var kv in StoryArcs.Decisions)
            Check(StoryArcs.Decision(kv.Key).Length > 0, heroKind + " resolves decision " + kv.Key);
        foreach (var id in new[] { "prologue", "relay", "aftermath", "crown_arrival", "surrender",
            "build_farm", "protocol", "ending", "credits", "overclock_unlock", "queue_burn",
            "shelter_strike", "founder_record", "crew_release", "sovereign_network", "memory_names", Game.MilitaryNetScene2400 })
            Check(storyTrace.Contains("cinema:" + id), heroKind + " reaches scene " + id);
        if (heroKind == "seltavik")
        {
            // Only NightFire's run plays her aftermath scene.
            Check(storyTrace.Contains("cinema:nightfire_fate"), "seltavik reaches scene nightfire_fate");
        }
        // Every chapter must have logged its opening event, from stage_0 to stage_5.
        for (int s = 0; s < 6; s++)
            Check(storyTrace.Contains("event:stage_" + s), heroKind + " hears the chapter " + (s + 1) + " opening");
        foreach (var key in new[] { "event:begin_0_7", "event:comic69_signal", "event:begin_1_3", "event:clear_1_3", "event:ranked_tyrant_defeat",
            "event:begin_2_11", "event:begin_3_11", "event:begin_5_11",
            "finale:transition_1", "finale:transition_2", "event:finale_escalate_2", "event:finale_escalate_3" })
            Check(storyTrace.Contains(key), heroKind + " reaches " + key);
        Log("TEST: " + heroKind + " walk reached " + storyTrace.Count + " story keys ("
            + reachable + " arc beats expected)");
        // Only arc, cinema and decision keys are logged, sorted so traces from different runs can
        // be compared line by line.
        Log("  STORY TRACE " + heroKind + ": " + string.Join(" ",
            storyTrace.Where(k => k.StartsWith("arc:") || k.StartsWith("cinema:") || k.StartsWith("decision:")).OrderBy(k => k)));
    }

    // Diagnostic state for a stalled walk: the UI input modules that are on, the bot, focus and pad.
    static UnityEngine.EventSystems.BaseInputModule[] StoryUiModules4695()
    {
        // With no current EventSystem an empty array is returned, so the count in the state line
        // reads 0.
        var system = UnityEngine.EventSystems.EventSystem.current;
        return system != null ? system.GetComponents<UnityEngine.EventSystems.BaseInputModule>()
            : System.Array.Empty<UnityEngine.EventSystems.BaseInputModule>();
    }

    string StoryInputState4695()
    {
        // Reports whether a bot is set, how many UI input modules are enabled, whether the
        // application has focus and whether pad input is in use.
        return " bot=" + (Controls.Bot != null) + " ui_modules_on="
            + StoryUiModules4695().Count(m => m != null && m.enabled) + " focused="
            + UnityEngine.Application.isFocused + " using_pad=" + Controls.UsingPad;
    }

    static string Dist4695(float d)
    {
        // float.MaxValue stands for "no distance" and prints as "none". Other values round to
        // whole numbers, so 12.6 prints as "13".
        return d < float.MaxValue ? d.ToString("0") : "none";
    }

    static string Cell4695(UnityEngine.Vector2 at)
    {
        // The position is turned into its grid cell and printed as "x,y".
        var cell = Iso.Cell(at);
        return cell.x + "," + cell.y;
    }
}
