/*
 * Runs a scripted NG+ combat capture from command-line flags, then puts the game back the way it
 * found it. The arguments are checked first, and a bad set quits with code 1 before any save data
 * is touched. Next it backs up prefs and protected files and points Prefs at a new fixture file.
 * It builds a level-30 hero with one item per slot and, for farm or Inferno, marks all six
 * original chapters done and enters the mode. It then drives a frame loop at a fixed 30 fps,
 * writing samples, screenshots and state changes until the requested chapters are reached or a
 * stop rule fires. The finally block restores every saved setting, writes the JSON report and
 * quits with an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        // === NG+ campaign combat evidence collector ===
        //
        // Started from the command line, it validates its arguments, builds an
        // isolated diagnostic campaign record for the requested hero, enters the
        // requested mode and captures per-frame samples and screenshots until the
        // requested chapters complete or the time runs out.
        private IEnumerator CampaignNgCombatObserve002() {
            yield return Frames(5);

            // The first element is normally the executable path, so a flag must appear as its own
            // exact token to be found.
            var args = Environment.GetCommandLineArgs();
            // The local function below captures this flag, so one unparsable number anywhere makes
            // ok false even though the fallback value is still used.
            var numbersValid = true;

            // Uses only the first occurrence of the flag and returns the token after it. If the
            // flag is missing or is the last token, it returns fallback; for example, a trailing
            // "--ngplus-combat-mode" gives "original". A value that is itself a flag is rejected
            // later by the per-key loop.
            string NgArgumentOption002(string flag, string fallback) {
                var index = Array.IndexOf(args, flag);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
            }

            // For "--ngplus-combat-seconds abc", TryParse fails, numbersValid becomes false and
            // 180 is returned, so the run still stops at the ok check.
            int NgArgumentInt002(string flag, int fallback) {
                var index = Array.IndexOf(args, flag);
                if (index < 0 || index + 1 >= args.Length) return fallback;
                if (Int32.TryParse(args[index + 1], out var value)) return value;
                numbersValid = false;
                return fallback;
            }

            var mode = NgArgumentOption002("--ngplus-combat-mode", "original");
            var hero = NgArgumentOption002("--ngplus-combat-hero", "seltavik");
            var seed = NgArgumentInt002("--ngplus-combat-seed", DiagSeed);
            var seconds = NgArgumentInt002("--ngplus-combat-seconds", 180);
            var imageEvery = NgArgumentInt002("--ngplus-image-every", 1);
            var chapters = NgArgumentInt002("--ngplus-combat-chapters", 1);
            ngEchoRequested003 = Array.IndexOf(args, "--ngplus-echo-demo") >= 0;
            // The two-chapter Echo path is active only when the Echo demo flag is present and
            // exactly two chapters are requested; with one chapter the demo instead runs after
            // completion.
            ngEchoTwoChapters007 = ngEchoRequested003 && chapters == 2;
            ngEchoRosterRequested010 = Array.IndexOf(args, "--ngplus-echo-hero-study") >= 0;
            ngEchoRosterRewardRequested010 = Array.IndexOf(args, "--ngplus-echo-reward-study") >= 0;
            ngEarnedLoadRequested017 = Array.IndexOf(args, "--ngplus-echo-earned-load017") >= 0;
            // The seed must stay below Int32.MaxValue - 6 so that seed + 5, the highest
            // per-chapter seed written later, cannot overflow. Seconds may reach 1800 only for six
            // chapters in original or Inferno mode; every other case is capped at 900. Farm allows
            // one chapter only, and the Echo demo needs Inferno, the angela hero and one or two
            // chapters.
            var ok = numbersValid && (mode == "original" || mode == "farm" || mode == "inferno") &&
                     GameData.Classes.ContainsKey(hero) && seed > 0 && seed < Int32.MaxValue - 6 && seconds >= 15 &&
                     seconds <= (chapters == 6 && (mode == "original" || mode == "inferno") ? 1800 : 900) && imageEvery >= 1 && imageEvery <= 30 &&
                     chapters >= 1 && chapters <= 6 && (mode != "farm" || chapters == 1) &&
                     (!ngEchoRequested003 || (mode == "inferno" && hero == "angela" &&
                         (chapters == 1 || chapters == 2))) &&
                     NgEchoRosterArguments010(
                         ngEchoRosterRequested010, ngEchoRequested003, ngEchoRosterRewardRequested010,
                         mode, hero, chapters) &&
                     NgEarnedLoadArguments017(
                         ngEarnedLoadRequested017, ngEchoRosterRequested010, ngEchoRequested003,
                         mode, chapters);
            // Every "--" token must come from this set; a value such as "-5" does not start with
            // "--", so it passes this filter.
            var allowed = new HashSet<string> { "--ngplus-combat-capture", "--ngplus-combat-mode",
                "--ngplus-combat-hero", "--ngplus-combat-seed", "--ngplus-combat-seconds",
                "--ngplus-image-every", "--ngplus-combat-chapters", "--out", "--ngplus-echo-demo",
                "--ngplus-echo-hero-study", "--ngplus-echo-reward-study",
                "--ngplus-echo-earned-load017" };
            foreach (var arg in args)
                if (arg.StartsWith("--") && !allowed.Contains(arg)) ok = false;
            // Each allowed flag may appear at most once, and the capture flag exactly once.
            // Value-taking flags must be followed by a non-flag token, so "--out
            // --ngplus-combat-mode original" fails because "--out" has no value.
            foreach (var key in allowed) {
                var count = 0;
                foreach (var arg in args) if (arg == key) count++;
                if (count > 1 || (key == "--ngplus-combat-capture" && count != 1)) ok = false;
                var index = Array.IndexOf(args, key);
                // These are observation-only selectors (no further
                // argument); primary reproduction flags keep the
                // exact-form requirement.
                if (index >= 0 && key != "--ngplus-combat-capture" &&
                    key != "--ngplus-echo-demo" && key != "--ngplus-echo-hero-study" &&
                    key != "--ngplus-echo-reward-study" && key != "--ngplus-echo-earned-load017" &&
                    (index + 1 >= args.Length || args[index + 1].StartsWith("--"))) ok = false;
            }
            Check(ok, "NG combat collector requires one valid only-selector/mode/hero/seed/bounded duration; no legacy bot or animation fixture");
            // Exits before any prefs, input or time settings change, so nothing needs restoring
            // here; the log is closed before quitting.
            if (!ok) { Log("NGPLUS_COMBAT_FAIL invalid_arguments"); if (log != null) log.Close(); Application.Quit(1); yield break; }

            // The prefs snapshot and the file protection are taken before Prefs is redirected, and
            // the finally block puts both back.
            var originalPrefs = NgCapturePrefs001();
            var prefsPath = Prefs.FilePath;
            var prefsProtection = NgProtectFiles001(prefsPath);
            // The journal type is looked up by reflection; if it or its methods are missing,
            // capture and restore are skipped, and non-original modes then fail the contract check
            // during setup.
            var journalType = typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001");
            var secureCapture = journalType == null ? null : journalType.GetMethod(
                "CaptureDiagnostics", BindingFlags.Static | BindingFlags.Public);
            var secureRestore = journalType == null ? null : journalType.GetMethod(
                "RestoreDiagnostics", BindingFlags.Static | BindingFlags.Public);
            // The object returned here is handed back unchanged to RestoreDiagnostics in the
            // finally block.
            var secureJournal = secureCapture == null ? null : secureCapture.Invoke(null, null);
            // Every value saved here is restored in the finally block, whichever way the run ends.
            var human = Controls.Bot;
            var savedAuto = autoAim; var savedState = UnityEngine.Random.state;
            var savedCapture = Time.captureFramerate; var savedTarget = Application.targetFrameRate;
            var savedVSync = QualitySettings.vSyncCount; var gameWasEnabled = enabled;
            var isolatedInput = InputSystem.settings;
            var savedInputBackground = isolatedInput.backgroundBehavior;
            // The "N" Guid format gives 32 hex digits with no hyphens, so each run writes a
            // fixture file with its own name under fixtures.
            var root = Path.Combine(OutDir(), "fixtures", "combat002_" + mode + "_" + hero + "_" + Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(root));
            // Unlike the fixture, the frame directory is shared between runs; frames with the same
            // index are overwritten.
            ngCaptureDir002 = Path.Combine(OutDir(), "original_frames");
            Directory.CreateDirectory(ngCaptureDir002);
            var observations = new List<object>();
            var states = new List<object>();
            // These defaults are what gets reported when the loop runs out of frames without
            // reaching the chapters or any stop rule.
            var status = "INCOMPLETE"; var reason = "capture_deadline"; var build = "";
            var claimedCampaignFarm = ""; var sampleFrames = 0;
            var anchor = Vector2.zero; var after = Vector2.zero;
            StreamWriter writer = null;
            // A yield break inside this try still runs the finally block, so setup failures still
            // produce a report and an exit code.
            try {
                // The Game component is turned off during setup so ordinary Update does not run
                // against a half-built campaign; UseFile points later saves at the fixture path.
                enabled = false; bot = null; Controls.Bot = null; Prefs.UseFile(root);
                journalType?.GetMethod("ResetDiagnostics")?.Invoke(null, null);
                NgEarnedLoadInitialize017(root, prefsPath, prefsProtection);
                // The assignments from here to the random seed reset the campaign record to a
                // first-run state with no progression, claims, loadouts or story.
                Prefs.hasRun = false; Prefs.loadedVersion = 4;
                Prefs.chosenClass = chosen = hero; Prefs.encounter = Prefs.stage = 0; Prefs.difficulty = 1;
                Prefs.overclockUnlocked = Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = false;
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>();
                Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>(); Prefs.seeds = new Dictionary<string, object>();
                Prefs.claimed = new HashSet<string>(); Prefs.narrative = new Dictionary<string, object>();
                Prefs.districtMission = Prefs.pendingStory = ""; Prefs.storyLine = 0;
                Prefs.styleWardrobe = new Dictionary<string, object>(); Prefs.gearAppearance = new Dictionary<string, object>();
                // The global random state is seeded before NewGame, so construction depends on the
                // seed. The chapter seeds are then set to seed through seed + 5.
                UnityEngine.Random.InitState(seed); NewGame(hero);
                for (var i = 0; i < 6; i++) Prefs.seeds[i.ToString()] = seed + i;
                yield return Frames(2);
                // The Continue path runs between two short frame waits, and the hero check after
                // it relies on that construction having finished.
                menus.PendingContinue();
                yield return Frames(2);
                Check(this.hero != null && this.hero.kind == hero, "NG collector normal construction has the requested hero");
                // Ends the coroutine with FAIL; the finally block still writes the report and
                // exits with code 1.
                if (this.hero == null) { status = "FAIL"; reason = "setup_missing_hero"; yield break; }
                // Level 30 is set on both the hero and its skill tree before points are spent.
                this.hero.level = this.hero.tree.level = 30; this.hero.tree.RememberLevel(30);
                SpendSkillPoints(this.hero);
                NgEchoRosterSeedSelection010();
                var installGear = new HashSet<string>();
                // The installGear set keeps the first allowed item for each slot. The equipped
                // weapon is read again on every pass, so later items are filtered against a weapon
                // equipped earlier in this loop.
                foreach (var kind in ItemCatalog.LootKinds(hero)) {
                    var weaponKind = this.hero.equipped.TryGetValue("weapon", out var equippedWeapon)
                        ? equippedWeapon.kind : "";
                    if (!NgSetupItemAllowed002(kind, weaponKind)) continue;
                    var slot = ItemCatalog.Types[kind].slot;
                    if (!installGear.Add(slot)) continue;
                    var gear = ItemCatalog.Make(kind, 3, false, hero, 30, 30);
                    Check(this.hero.AddItem(gear) && this.hero.Equip(gear.uid, ""), "NG declared setup equips actual compatible " + kind);
                }
                // The snapshot taken after full HP and the loadout save is the reference build. It
                // is compared after mode entry and included in the report.
                this.hero.RecalculateEquipment(); this.hero.hp = this.hero.maxHp; SaveLoadout(true);
                build = Json.Write(this.hero.Snapshot());
                // Recording all six original chapters and setting mode Complete makes this hero
                // eligible for farm or Inferno entry.
                if (mode != "original") {
                    Check(journalType != null && secureCapture != null && secureRestore != null,
                        "NG farm/Inferno collector requires installed durable journal contract");
                    for (var chapter = 0; chapter < 6; chapter++)
                        CampaignProgression.RecordOriginalChapter(hero, chapter);
                    SaveLoadout(true); this.mode = GameMode.Complete;
                    if (ngEchoRequested003) {
                        yield return NgEchoEntrySetup003();
                    }
                    if (ngEchoRosterRequested010) {
                        yield return NgEchoRosterEntry010();
                    }
                    // The entry result comes from the first match in this order: roster study,
                    // Echo demo, farm, then Inferno.
                    var entered = ngEchoRosterRequested010 ? ngEchoRosterEntered010 :
                        ngEchoRequested003 ? ngEchoEntered003 :
                        mode == "farm" ? BeginCampaignFarm(0) : BeginInfernoNewGamePlus();
                    Check(entered, "NG declared mode enters through actual production farming/commit API");
                    if (!entered) {
                        status = "FAIL"; reason = "setup_entry_rejected"; yield break;
                    }
                    // Read as "" when no farming run id exists; in farm mode the completion check
                    // later builds its ledger key from this id.
                    claimedCampaignFarm = J.S(J.Obj(CampaignProgression.Record(hero), "farming_run"), "id", "");
                    // Writes the chapter seeds again after entry so the saved record holds seed +
                    // index for every chapter before the save.
                    for (var ngObservedChapter = 0; ngObservedChapter < 6; ngObservedChapter++)
                        Prefs.seeds[ngObservedChapter.ToString()] = seed + ngObservedChapter;
                    Prefs.Save(false); yield return Frames(2);
                    menus.PendingContinue();
                    yield return Frames(2);
                    Check(NgCombatBuildEqual002(build, Json.Write(this.hero.Snapshot())), "NG real entry restores exact declared carried build");
                }
                // Any failed check during setup stops the run here, before input hooks, writers or
                // the fixed frame rate are installed.
                if (failures > 0) { status = "FAIL"; reason = "setup_assertion"; yield break; }
                // The stall anchor starts at the hero's position, and a fresh BotInput becomes the
                // only control source.
                anchor = after = this.hero.Position; ngStuckAnchor002 = anchor; ngInput002 = new BotInput(); Controls.Bot = ngInput002;
                // IgnoreFocus keeps device input flowing while the window is unfocused, which
                // headless or background runs need.
                isolatedInput.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                // A named virtual keyboard is added for menu input; the finally block removes it
                // only if it is still added.
                ngMenuKeyboard002 = InputSystem.AddDevice<Keyboard>("NGCampaignMenu002");
                InputSystem.EnableDevice(ngMenuKeyboard002);
                // Both streams overwrite any previous file and flush on every write, so lines
                // already written stay on disk even if the process quits early.
                writer = new StreamWriter(Path.Combine(OutDir(), "combat_samples.jsonl"), false) { AutoFlush = true };
                ngEvents002 = new StreamWriter(Path.Combine(OutDir(), "combat_events.jsonl"), false) { AutoFlush = true };
                ngCombat002 = true;
                InputSystem.onBeforeUpdate += NgCombatMenuInput002;
                // A capture frame rate of 30 fixes game time at 1/30 s per frame, so the loop
                // bound of seconds * 30 frames means 180 s gives 5400 frames.
                Time.captureFramerate = 30; Application.targetFrameRate = 30; QualitySettings.vSyncCount = 0;
                ngFrame002 = ngTicks002 = ngReleases002 = ngDamage002 = ngPortals002 = ngChannelFrames002 = 0;
                ngLastCapture002 = -1;
                ngRawSeconds002 = ngWorldSeconds002 = 0; ngPathClock002 = ngStuckClock002 = 0f; ngPath002.Clear();
                // Update is enabled again only after all hooks and counters are ready.
                enabled = true;
                NgCombatThink002();
                Log("NGPLUS_COMBAT_LIVE mode=" + mode + " hero=" + hero + " seed=" + seed + " seconds=" + seconds +
                    " sole_owner=ordinary_Game.Update");
                yield return null;
                var ngLastMenuState003 = "";
                for (ngFrame002 = 0; ngFrame002 < seconds * 30; ngFrame002++) {
                    // Waiting for the end of the frame lets rendering finish before the sample and
                    // screenshot are taken.
                    yield return new WaitForEndOfFrame();
                    var observation = NgCombatObservation002(mode);
                    sampleFrames++;
                    if (this.hero != null && this.hero.WhirlwindChanneling) ngChannelFrames002++;
                    if (this.hero != null) after = this.hero.Position;
                    // A state row is added only when this composite key changes, so transitions
                    // holds one entry per distinct stretch of state.
                    var state = this.mode + ":" + stage + ":" + encounter + ":" + role + ":" + (boss != null ? boss.kind : "");
                    if (state != ngLastMenuState003) {
                        states.Add(new Dictionary<string, object> { { "capture_index", ngFrame002 }, { "state", state } });
                        ngLastMenuState003 = state;
                    }
                    // With an imageEvery of 3, frames 0, 3, 6 and so on are photographed, and
                    // every frame still gets a sample line.
                    if (ngFrame002 % imageEvery == 0) {
                        var screenshot = RenderScreenshot(true); byte[] png;
                        // The texture is destroyed in finally, so it is freed even if PNG encoding
                        // throws.
                        try { png = screenshot.EncodeToPNG(); } finally { Destroy(screenshot); }
                        // Five-digit padding holds the largest run, 1800 s * 30 = 54000 frames, so
                        // file names sort in frame order.
                        var frameName = "frame_" + ngFrame002.ToString("00000") + ".png";
                        var framePath = Path.Combine(ngCaptureDir002, frameName);
                        File.WriteAllBytes(framePath, png);
                        var artifact = new Dictionary<string, object> {
                            { "path", "original_frames/" + frameName }, { "sha256", NgFileHash001(framePath) }, { "bytes", png.Length }, { "capture_index", ngFrame002 } };
                        observations.Add(artifact); observation["original_image"] = artifact;
                    }
                    writer.WriteLine(Json.Write(observation));
                    ngLastCapture002 = ngFrame002;
                    // The check runs once the first portal is used and Inferno chapter 0 is
                    // claimed; the completion flag stops it from running again after success.
                    if (ngEchoTwoChapters007 && !ngEchoCompleted003 && ngPortals002 >= 1 &&
                        J.B(J.Obj(CampaignProgression.Record(hero), "claims"), "inferno-chapter:0", false)) {
                        yield return NgEchoAfterActualChapter003();
                        Check(ngEchoCompleted003, "two-chapter addon completes the genuinely earned original/Echo/Revert UI study");
                        if (ngEchoCompleted003) {
                            yield return NgEchoEquipForActualCombat007();
                        }
                        Check(ngEchoCombatReady007, "two-chapter addon returns the saved earned Echo to a real next-chapter StageCard");
                        if (failures > 0) { status = "FAIL"; reason = "earned_echo_ui_rejected"; break; }
                    }
                    if (ngEchoRosterRequested010 && !ngEchoRosterReady010 &&
                        ngPortals002 >= 1 && J.B(J.Obj(
                            CampaignProgression.Record(hero), "claims"), "inferno-chapter:0", false)) {
                        yield return NgEchoRosterAfterChapter010();
                        Check(ngEchoRosterReady010 && (!ngEarnedLoadRequested017 || ngEarnedMilestoneLoad017),
                            "roster earned UI and optional actual Load validation complete before chapter two LIVE");
                        if (failures > 0) { status = "FAIL"; reason = "earned_roster_echo_ui_rejected"; break; }
                    }
                    // Reaching the target needs enough portal entries and also the ledger. Farm
                    // needs the banked farm key; the other modes need every chapter below the
                    // count unlocked or claimed. For example, two Inferno chapters need both
                    // inferno-chapter:0 and inferno-chapter:1.
                    var reached = ngPortals002 >= chapters;
                    if (mode == "farm") reached &= EndgameAccount.Banked(
                        "campaign-farm:" + hero + ":" + claimedCampaignFarm);
                    else for (var chapter = 0; chapter < chapters; chapter++) reached &= (
                        mode == "original" ? CampaignProgression.NormalChapterUnlocked(hero, chapter) :
                        J.B(J.Obj(CampaignProgression.Record(hero), "claims"), "inferno-chapter:" + chapter, false));
                    // The optional studies are checked before status is set to complete, so a
                    // failed check there still turns the result into FAIL after the loop.
                    if (reached) {
                        if (ngEchoRequested003 && !ngEchoTwoChapters007) {
                            yield return NgEchoAfterActualChapter003();
                            Check(ngEchoCompleted003, "optional Echo study actually completed its earned UI comparison");
                        }
                        if (ngEchoTwoChapters007) {
                            Check(ngEchoCompleted003 && ngEchoCombatReady007 && ngEchoCoreReleases007 > 0 &&
                                CampaignProgression.EquippedEcho(chosen) == "storm_focus",
                                "two-chapter addon observes actual earned Storm Focus Core releases before genuine second chapter completion");
                        }
                        if (ngEchoRosterRequested010) {
                            var ngRosterTest010 = CampaignEchoCatalog001.ForHero(hero);
                            Check(ngEchoRosterReady010 && NgEchoRosterUsed010() &&
                                CampaignProgression.EchoUnlocked(hero, ngRosterTest010.Id) &&
                                CampaignProgression.EquippedEcho(hero) == ngRosterTest010.Id,
                                "roster observes its real affected ability after earned saved UI and before second production portal");
                        }
                        if (ngEchoRosterRewardRequested010 && failures == 0) {
                            yield return NgEchoRosterFinalReward010();
                            Check(ngEchoRosterRewardCompleted010,
                                "optional all-six roster reward presentation completed its actual safe UI entry");
                        }
                        status = "COMPLETE_REQUESTED_CHAPTERS"; reason = "actual_portals_and_committed_production_ledger"; break;
                    }
                    // Death, portrait blocking or a stall stop the loop with status still
                    // INCOMPLETE, which gives exit code 2 unless a check has failed.
                    if (this.hero == null || this.hero.dead || this.mode == GameMode.Dead) { reason = "real_death_or_missing_actor"; break; }
                    if (MobilePortraitBlocked) { reason = "portrait_guard"; break; }
                    // A stall counts only after 15 seconds without movement, and never while an
                    // authored transition is in progress.
                    if (ngStuckClock002 >= 15f && !NgAuthoredTransition018()) { reason = "real_movement_stall"; break; }
                    // Bot decisions for the next frame are made here, before yielding a normal
                    // frame.
                    NgCombatThink002();
                    yield return null;
                }
                // Requires at least one real world update from Update and no legacy bot; a
                // completed run must also show a release or Core channeling.
                Check(ngTicks002 > 0 && bot == null, "NG photographed live samples have ordinary Game.Update ownership and no legacy Playtest");
                if (status == "COMPLETE_REQUESTED_CHAPTERS") Check(ngReleases002 > 0 || ngChannelFrames002 > 0,
                    "NG actual completed combat observes ordinary releases or genuine held Core channeling");
                if (failures > 0) status = "FAIL";
            } finally {
                if (writer != null) writer.Close();
                ngCombat002 = false; InputSystem.onBeforeUpdate -= NgCombatMenuInput002;
                bot = null; Controls.Bot = null; NgCollectorClose018();
                if (ngEvents002 != null) ngEvents002.Close();
                if (ngMenuKeyboard002 != null && ngMenuKeyboard002.added) InputSystem.RemoveDevice(ngMenuKeyboard002);
                if (isolatedInput != null) isolatedInput.backgroundBehavior = savedInputBackground;
                if (secureRestore != null) secureRestore.Invoke(null, new object[] { secureJournal });
                NgRestoreProtectedFiles001(prefsPath, prefsProtection);
                NgRestorePrefs001(originalPrefs); Controls.Bot = human; autoAim = savedAuto;
                UnityEngine.Random.state = savedState; Time.captureFramerate = savedCapture;
                Application.targetFrameRate = savedTarget; QualitySettings.vSyncCount = savedVSync; enabled = gameWasEnabled;
                if (failures > 0) status = "FAIL";
                // The fixture hash is computed after restoration, so it covers the fixture file as
                // last saved during the run.
                File.WriteAllText(Path.Combine(OutDir(), "ngplus_combat_report.json"), Json.Write(new Dictionary<string, object> {
                    ["result"] = status, ["reason"] = reason, ["failures"] = failures, ["mode"] = mode, ["hero"] = hero, ["seed"] = seed,
                    ["seconds"] = seconds, ["image_every"] = imageEvery, ["requested_chapters"] = chapters, ["flags"] = new List<string>(args),
                    ["assembly_sha256"] = NgFileHash001(typeof(Game).Assembly.Location),
                    ["fixture_save"] = root, ["fixture_save_sha256"] = NgFileHash001(root), ["starting_build_json"] = build,
                    ["captured_samples"] = sampleFrames, ["images"] = observations, ["transitions"] = states,
                    ["actual_world_updates"] = ngTicks002, ["actual_world_update_seconds"] = ngWorldSeconds002,
                    ["production_portal_entries"] = ngPortals002, ["real_action_releases"] = ngReleases002, ["real_hero_hp_loss_events"] = ngDamage002,
                    ["optional_actual_earned_Load017"] = NgEarnedLoadReport017(), ["optional_echo_roster_study"] = NgEchoRosterReport010() }));
                Log("NGPLUS_COMBAT_" + status + " reason=" + reason + " samples=" + sampleFrames);
                log?.Close();
                // Exit codes are 0 for the requested chapters completed, 1 for a failure, and 2 for
                // incomplete.
                Application.Quit(status == "COMPLETE_REQUESTED_CHAPTERS" ? 0 : status == "FAIL" ? 1 : 2);
            }
        }
    }
}
