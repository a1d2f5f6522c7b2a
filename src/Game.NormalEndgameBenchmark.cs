/*
 * Runs a scripted benchmark of one Normal endgame activity, either the "deadnet" route or the
 * Server Slam route, for a seeded level‑30 Angela, and then quits the application with an exit
 * code that reports the result. The NormalEndgameBenchmark011 coroutine validates its command-line
 * selector and a reference build file, snapshots global state, and redirects saves to a throwaway
 * fixture file. It then builds the hero, enters the activity through the real menu button and lets
 * the ordinary Update loop play it under bot input at a fixed 30 frames per simulated second.
 * Every frame it records NormalEndgameState011 snapshots, and it takes NormalEndgamePhoto011
 * stills at a fixed stride and on state transitions. Its finally block always restores the saved
 * state, checks that the original profile files are unchanged, and writes
 * normal_endgame_report.json.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Serializes the current Haven, save and account status plus either run into plain
        /// dictionaries for the JSON sample and report streams. A null run becomes a null entry, so
        /// the same call works for either route and after setup failures. Modifier and item lists
        /// are copied into new lists, and items are converted with ToData.
        /// </summary>
        private Dictionary<string, object> NormalEndgameState011(DeadnetRun d, SlamRun s)
        {
            Dictionary<string, object> account = EndgameAccount.Data();
            Dictionary<string, object> value = new Dictionary<string, object>
            {
                ["in_haven"] = InHaven,
                ["haven_site"] = HavenSite,
                ["save_succeeded"] = Prefs.LastSaveSucceeded,
                ["difficulty"] = Difficulty.Current,
                ["core_selected"] = hero != null ? hero.CoreSelected : -1,
                ["account"] = Json.Clone(account),
                ["deadnet"] = d == null ? null : new Dictionary<string, object>
                {
                    ["id"]=d.id, ["depth"]=d.depth, ["seed"]=d.seed, ["kills"]=d.kills, ["elites"]=d.elites,
                    ["surge"]=d.surge, ["surge_full"]=d.surgeFull, ["in_core"]=d.inCore,
                    ["boss_spawned"]=d.bossSpawned, ["boss_defeated"]=d.bossDefeated,
                    ["chest_opened"]=d.chestOpened, ["finished"]=d.finished, ["failure"]=d.failure,
                    ["remaining"]=d.remaining, ["seconds"]=d.seconds, ["deaths"]=d.deaths,
                    ["materials"]=d.materials, ["milestone"]=d.milestone,
                    ["unlocks_earned"]=d.unlocksEarned, ["modifiers"]=new List<string>(d.modifiers),
                    ["secured"]=new List<Item>(d.secured).ConvertAll(i=>(object)i.ToData())
                },
                ["slam"] = s == null ? null : new Dictionary<string,object>
                {
                    ["id"]=s.id, ["round"]=s.round, ["wave"]=s.wave, ["kills"]=s.kills,
                    ["seconds"]=s.seconds, ["contained"]=s.contained, ["lives"]=s.lives,
                    ["running"]=s.running, ["finished"]=s.finished,
                    ["secured_materials"]=s.securedMaterials, ["bonus_materials"]=s.bonusMaterials,
                    ["tasks_completed"]=s.tasksCompleted,
                    ["uplink_completed"]=s.uplink != null ? s.uplink.completed : (object)null,
                    ["modifiers"]=new List<string>(s.modifiers),
                    ["secured"]=new List<Item>(s.secured).ConvertAll(i=>(object)i.ToData()),
                    ["bonus"]=new List<Item>(s.bonus).ConvertAll(i=>(object)i.ToData())
                }
            };
            return value;
        }

        /// <summary>
        /// Captures the rendered frame as a PNG under ngCaptureDir002 and returns a record of its
        /// relative path, SHA-256 and byte size. It appends that record to photos and, only when
        /// setup is non-null, adds a setup entry tagged with the engine frame. The live loop passes
        /// null for setup, so only pre-live captures appear in setup_transactions. Setup captures
        /// use index -1, and live captures use the loop frame number.
        /// </summary>
        Dictionary<string, object> NormalEndgamePhoto011(string name, int index, List<object> photos, List<object> setup)
        {
            Texture2D screenshot = RenderScreenshot(true);
            byte[] png;
            // The texture is destroyed in finally, so it is released even if PNG encoding throws.
            try { png = screenshot.EncodeToPNG(); }
            finally { UnityEngine.Object.Destroy(screenshot); }
            // The file goes to ngCaptureDir002 while the recorded path is "original_frames/…".
            // These only agree because the coroutine sets ngCaptureDir002 to
            // OutDir()/original_frames before any capture.
            string path = Path.Combine(ngCaptureDir002, name + ".png");
            File.WriteAllBytes(path, png);
            var value = new Dictionary<string, object>
            {
                ["path"] = "original_frames/" + name + ".png",
                ["sha256"] = NgFileHash001(path),
                ["bytes"] = png.Length,
                ["capture_index"] = index
            };
            photos.Add(value);
            setup?.Add(new Dictionary<string, object>{["type"]="real_menu_entry_setup", ["engine_frame"]=UnityEngine.Time.frameCount, ["image"]=value});
            return value;
        }

        /// <summary>
        /// Each early failure or loop exit leaves through the outer finally, which restores state,
        /// writes the report and calls Application.Quit. The exception is the selector and
        /// reference checks, which quit before anything is changed.
        /// </summary>
        IEnumerator NormalEndgameBenchmark011()
        {
            // An incomplete or stalled input simply exhausts the capture window.
            yield return Frames(5);

            string[] args = Environment.GetCommandLineArgs();
            // Parses route, run length in seconds, image stride and the reference file path out of
            // the command line; selectorOk is false when these cannot be extracted.
            bool selectorOk = NormalEndgameArgs011(args, out string route, out int seconds, out int every, out string reference);
            Check(selectorOk && File.Exists(reference),
                "normal-endgame benchmark requires its own bounded selector and actual Farm04 build reference");
            // Nothing has been modified yet, so quitting here with code 1 needs no restoration.
            if (!selectorOk || !File.Exists(reference))
            {
                log?.Close();
                Application.Quit(1);
                yield break;
            }
            var refRoot = Json.Parse(File.ReadAllText(reference)) as Dictionary<string,object>;
            // The reference must be a seeded Angela farm run that finished with
            // COMPLETE_REQUESTED_CHAPTERS; its starting build is compared with the setup build
            // later.
            Check(refRoot != null && J.S(refRoot, "hero", "") == "angela" && J.S(refRoot, "mode", "") == "farm" && J.I(refRoot, "seed", 0) == DiagSeed && J.S(refRoot, "result", "") == "COMPLETE_REQUESTED_CHAPTERS",
                "normal-endgame reference is actual seeded Angela Farm04 completion, not a replacement build");
            // Exits on any recorded failure so far, still before any state has been changed.
            if (failures > 0) { log?.Close(); Application.Quit(1); yield break; }
            string refBuild = J.S(refRoot, "starting_build_json", "");

            // Everything captured from here down to the input settings is put back in the outer
            // finally, so the benchmark leaves prefs, journal, input, RNG, timing and the enabled
            // flag as it found them.
            var prefsBefore = NgCapturePrefs001();
            string originalFile = Prefs.FilePath;
            // Hashes of the original profile file and its related files, rechecked at the end to
            // prove the run never touched them.
            var protectedFiles = NgProtectFiles001(originalFile);
            var journalBefore = CampaignCommitmentJournal001.CaptureDiagnostics();
            BotInput previousBot = Controls.Bot;
            Vector2? previousAim = autoAim;
            UnityEngine.Random.State previousRandom = UnityEngine.Random.state;
            int oldCapture = UnityEngine.Time.captureFramerate;
            int oldTarget = Application.targetFrameRate;
            int oldVsync = QualitySettings.vSyncCount;
            bool oldEnabled = enabled;
            bool oldAutomated = automated;
            var settings = InputSystem.settings;
            InputSettings.BackgroundBehavior oldFocus = settings.backgroundBehavior;
            // A new GUID per run gives each fixture save a unique name, so runs never reuse a
            // previous fixture.
            string fixture = Path.Combine(OutDir(), "fixtures",
                "normal_endgame011_" + route + "_" + Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(fixture));
            ngCaptureDir002 = Path.Combine(OutDir(), "original_frames");
            Directory.CreateDirectory(ngCaptureDir002);
            var photos = new List<object>();
            var setup = new List<object>();
            var transitions = new List<object>();
            // These defaults mean "ran out of frames". The finally block uses them, together with
            // the captured count, to tell a full-length run from an unplanned early exit.
            string outcome = "INCOMPLETE", reason = "capture_deadline";
            string startingBuild = "", startingAccount = "";
            int captured = 0;
            DeadnetRun d = null; SlamRun s = null;
            bool extracted = false;
            bool persistedReloadExact = false;
            StreamWriter samples = null;
            Dictionary<string, object> finalState = null;
            try
            {
                // Disables Update so the game does not tick while the profile is rebuilt; it is
                // re-enabled only once live input is wired up.
                enabled = false;
                bot = null;
                Controls.Bot = null;
                // All saves from here on go to the fixture file instead of the player's profile.
                Prefs.UseFile(fixture);
                CampaignCommitmentJournal001.ResetDiagnostics();
                // Resets the profile fields to a fresh, never-completed state so that only the
                // setup below shapes the starting account.
                Prefs.hasRun = false;
                Prefs.loadedVersion = 4;
                Prefs.chosenClass = chosen = "angela";
                Prefs.stage = Prefs.encounter = 0;
                Prefs.difficulty = 1;
                bool z = false;
                Prefs.overclockUnlocked = Prefs.infernoUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = z;
                Prefs.campaignProgression = new Dictionary<string,object>();
                Prefs.loadouts = new Dictionary<string,object>();
                Prefs.endgame = new Dictionary<string,object>();
                Prefs.gateway = new Dictionary<string,object>();
                Prefs.seeds = new Dictionary<string,object>();
                Prefs.claimed = new HashSet<string>();
                Prefs.narrative = new Dictionary<string,object>();
                Prefs.pendingStory = Prefs.districtMission = "";
                Prefs.storyLine = 0;
                Prefs.styleWardrobe = new Dictionary<string,object>();
                Prefs.gearAppearance = new Dictionary<string,object>();
                // Seeding before NewGame makes hero creation reproducible. Seeds 0 to 5 then
                // become DiagSeed+0 … DiagSeed+5, for example 1000…1005 when DiagSeed is 1000.
                UnityEngine.Random.InitState(DiagSeed);
                NewGame("angela");
                for (int i=0;i<6;i++) Prefs.seeds[i.ToString()] = DiagSeed + i;
                yield return Frames(2);
                menus.PendingContinue();
                yield return Frames(2);
                Check(hero != null && hero.kind == "angela", "normal-endgame production NewGame constructs Angela");
                // A missing hero marks the run FAIL; yield break still runs the outer finally.
                if (hero == null) { outcome = "FAIL"; reason = "setup_missing_hero"; yield break; }

                // Sets the tree and hero level together and records level 30 before spending skill
                // points.
                hero.tree.level = hero.level = 30;
                hero.tree.RememberLevel(30);
                SpendSkillPoints(hero);
                var usedEquipSlots = new HashSet<string>();
                // The Add on usedEquipSlots fails for an already-filled slot, so the first allowed
                // kind per slot wins and later kinds for that slot are skipped. The equipped
                // weapon kind is re-read each pass because equipping a weapon changes what
                // NgSetupItemAllowed002 is given.
                foreach (string kind in ItemCatalog.LootKinds("angela"))
                {
                    string equippedKind = hero.equipped.TryGetValue("weapon", out var eq) ? eq.kind : "";
                    if (NgSetupItemAllowed002(kind, equippedKind) && usedEquipSlots.Add(ItemCatalog.Types[kind].slot))
                    {
                        Item item = ItemCatalog.Make(kind, 3, false, "angela", 30, 30);
                        Check(hero.AddItem(item) && hero.Equip(item.uid, ""),
                            "normal-endgame declared setup equips actual compatible " + kind);
                    }
                }
                hero.RecalculateEquipment();
                // HP is set after RecalculateEquipment so it matches the gear-adjusted maximum.
                hero.hp = hero.maxHp;
                SaveLoadout(true);
                startingBuild = Json.Write(hero.Snapshot());
                // Both builds go through the same NormalEndgameBuild011 normalization and are
                // compared as serialized JSON strings.
                Check(Json.Write(NormalEndgameBuild011(Json.Parse(startingBuild))) == Json.Write(NormalEndgameBuild011(Json.Parse(refBuild))),
                    "normal-endgame carried build equals actual Farm04 starting build with only timestamp item UID removed");

                // Marks chapters 0 to 5 as completed on Normal. The check below requires rank 0,
                // no allocations, no Inferno and difficulty 1.
                for (int q=0;q<6;q++) CampaignProgression.RecordOriginalChapter("angela", q);
                SaveLoadout(true);
                startingAccount = Json.Write(EndgameAccount.Data());
                Check(J.I(EndgameAccount.Data(), "rank", 0) == 0 && J.Obj(EndgameAccount.Data(), "allocations").Count == 0
                    && !CampaignProgression.IsInferno("angela") && Difficulty.Current == 1,
                    "normal-endgame uses Normal own-completion setup, zero Overclock rank/allocations, no Inferno/Echo grant");

                EnterHaven(true, null);
                yield return Frames(2);
                Check(InHaven && EndgameAccount.Eligible(hero),
                    "normal-endgame real Haven owns eligible Normal carried hero");
                // Any route other than "deadnet" is treated as Server Slam.
                if (route == "deadnet") ChooseDeadnetRisk(1, DiagSeed, "");
                else ShowSlamMenu();
                yield return Frames(2);
                // Forces a canvas update so the newly opened menu is current before its button is
                // searched for and photographed.
                UnityEngine.Canvas.ForceUpdateCanvases();
                string label = route == "deadnet" ? "ENTER / STANDARD" : "ENTER SERVER SLAM / ROUND 1";
                Button entry = NormalEndgameButton011(label);
                Check(entry != null, "normal-endgame setup finds one current real entry Button: " + label);
                if (entry == null || failures > 0) { outcome = "FAIL"; reason = "setup_assertion"; yield break; }
                NormalEndgamePhoto011("setup_01_entry", -1, photos, setup);
                // Enters through the button's own onClick handler, so production entry code
                // creates the run.
                entry.onClick.Invoke();
                yield return Frames(2);
                // Keeps references to the run objects, because the game's deadnet/slam fields are
                // cleared when the activity ends. Only one of the two is non-null.
                d = deadnet; s = slam;
                Check(route == "deadnet" ? d != null && d.depth == 1 && d.seed == DiagSeed && !d.overload && d.contract.Length == 0
                        : s != null && s.round == 1 && s.wave == 1 && s.lives == 3,
                    "normal-endgame actual production entry initializes minimum activity");
                Check(NgCombatBuildEqual002(startingBuild, Json.Write(hero.Snapshot())),
                    "normal-endgame entry carries exact setup kit/account effects");
                if (failures > 0) { outcome = "FAIL"; reason = "setup_assertion"; yield break; }

                // Live gameplay input comes only from this BotInput plus a virtual keyboard driven
                // by NgCombatMenuInput002 before each input update. IgnoreFocus lets that input be
                // processed while the window is unfocused.
                ngInput002 = new BotInput();
                Controls.Bot = ngInput002;
                settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                ngMenuKeyboard002 = InputSystem.AddDevice<Keyboard>("NormalEndgameMenu011");
                InputSystem.EnableDevice(ngMenuKeyboard002);
                samples = new StreamWriter(Path.Combine(OutDir(), "combat_samples.jsonl"), false){AutoFlush=true};
                ngEvents002 = new StreamWriter(Path.Combine(OutDir(), "combat_events.jsonl"), false){AutoFlush=true};
                ngCombat002 = true;
                InputSystem.onBeforeUpdate += NgCombatMenuInput002;
                // captureFramerate 30 makes Unity advance game time by exactly 1/30 s per frame
                // whatever the real frame time is, so frame counts map to simulated seconds.
                int simFps = 30; Application.targetFrameRate=simFps; UnityEngine.Time.captureFramerate=simFps;
                UnityEngine.QualitySettings.vSyncCount = 0;
                // Clears the live counters and the stall tracker; the stall anchor starts at the
                // hero's entry position.
                ngTicks002=ngReleases002=ngDamage002=ngPortals002=ngChannelFrames002=0;
                ngFrame002=0; ngLastCapture002=-1; ngWorldSeconds002=ngRawSeconds002=0; ngPathClock002=ngStuckClock002=0; ngPath002.Clear();
                ngStuckAnchor002 = hero.Position; automated=false;
                enabled=true; // ordinary Update/Tick only from this exact frame
                // Issues the first input before the first live Update runs.
                NormalEndgameInput011(route, s);
                Log("NORMAL_ENDGAME_LIVE mode="+route+" hero=angela setup_seed="+DiagSeed.ToString()+" sole_owner=ordinary_Game.Update");
                yield return null;
                string lastTransition = "";
                // Runs at most seconds*30 frames; for example, 120 seconds allows 3600 frames.
                for (ngFrame002=0; ngFrame002<seconds*30; ngFrame002++)
                {
                    // Waiting for end of frame means each observation and still shows the frame
                    // Update just produced.
                    yield return new WaitForEndOfFrame();
                    captured++;
                    var c = NgCombatObservation002("normal_endgame_" + route);
                    c["endgame_activity"] = NormalEndgameState011(d, s);
                    // every is the still stride, for example 30 gives one still per simulated
                    // second, named like frame_00030. A positive value is assumed, since the
                    // modulo needs a nonzero divisor.
                    if (ngFrame002 % every == 0) c["original_image"] = NormalEndgamePhoto011("frame_" + ngFrame002.ToString("00000"), ngFrame002, photos, null);
                    // Transition key: game mode plus the route's progress flags. Because
                    // lastTransition starts empty, the first frame always produces a transition
                    // still, and returning to Haven changes mode and so triggers another.
                    string tr = mode + ":" + (d != null ? d.surgeFull.ToString()+":"+d.inCore+":"+d.bossSpawned+":"+d.bossDefeated+":"+d.chestOpened
                        : s.round+":"+s.wave+":"+s.running+":"+s.finished+":"+((s.uplink!=null && s.uplink.completed)));
                    if (tr != lastTransition)
                    {
                        var snap = NormalEndgamePhoto011("transition_" + ngFrame002.ToString("00000"), ngFrame002, photos, null);
                        transitions.Add(new Dictionary<string,object>{["capture_index"]=ngFrame002,["state"]=tr,["image"]=snap});
                        lastTransition = tr;
                    }
                    samples.WriteLine(Json.Write(c)); ngLastCapture002=ngFrame002;
                    // Once set, extracted stays true for the rest of the run.
                    if (s != null && s.finished && EndgameAccount.Banked("slam:" + s.id + ":bonus")) extracted = true;
                    // Deadnet requires its run record to be banked; Slam requires both the round-1
                    // and the bonus records.
                    bool recordsBanked = route == "deadnet" ? EndgameAccount.Banked("deadnet:" + d.id)
                        : (EndgameAccount.Banked("slam:"+s.id+":r1") && EndgameAccount.Banked("slam:"+s.id+":bonus"));
                    var rec = J.Obj(EndgameAccount.Data(), "records");
                    string rk = "angela:";
                    var fm = J.Obj(rec, rk+"1:solo");
                    // Earned progress is read from the account: deadnet needs depth ≥ 1 with a
                    // time stored under "1" in the "angela:1:solo" record, and Slam needs
                    // slam_round ≥ 1 and contained_rounds ≥ 1.
                    bool earned = route == "deadnet" ? J.I(fm, "depth", 0) >= 1 && J.Has(J.Obj(fm, "times"), "1")
                        : J.I(EndgameAccount.Data(), "slam_round", 0) >= 1 && !(J.I(EndgameAccount.Data(), "contained_rounds", 0) < 1);
                    // Slam starts with 3 lives, so 3 - lives counts lives lost: at 2 lives this
                    // gives 1 and ends the run below.
                    int cleanDeaths = d != null ? d.deaths : 3 - s.lives;
                    // The first argument requires being back in Haven with both game run fields
                    // cleared. The deadnet flags come from the kept d reference, so they remain
                    // readable after production clears the field.
                    bool complete = NormalEndgameCompleted011(route, InHaven && deadnet == null && slam == null, hero != null && !hero.dead, Prefs.LastSaveSucceeded,
                        recordsBanked, earned, d != null && d.surgeFull && d.surge >= SurgeTarget, d != null && d.inCore, d != null && d.bossSpawned, d != null && d.bossDefeated, d != null && d.chestOpened,
                        s != null ? s.round : 0, s != null ? s.wave : 0, s != null ? s.contained : 0, extracted, cleanDeaths);
                    // Completion is tested before death or stall, so a frame that both completes
                    // and loses a life still counts as complete.
                    if (complete) { outcome = "COMPLETE_ACTIVITY"; reason="real_activity_results_banked_and_returned"; break; }
                    if (hero == null || hero.dead || cleanDeaths > 0) { reason="real_death_or_lost_life"; break; }
                    if (d != null && d.finished && !d.bossDefeated) { reason="production_activity_failure"; break; }
                    // Fifteen seconds without progress, as measured by ngStuckClock002, ends the
                    // run as a movement stall.
                    if (ngStuckClock002 >= 15f) { reason="real_movement_stall"; break; }
                    NormalEndgameInput011(route, s);
                    yield return null;
                }
                Check(ngTicks002 > 0 && bot == null, "normal-endgame live has one ordinary Game.Update owner and no legacy Playtest bot");
                if (outcome == "COMPLETE_ACTIVITY")
                {
                    Check(ngReleases002 > 0, "normal-endgame completed activity observed genuine action releases");
                    // Update is disabled before reloading so nothing can write between the two
                    // canonical snapshots. Reloading from the fixture must reproduce the exact
                    // in-memory endgame data.
                    enabled = false;
                    string a = Json.Write(NgCombatCanonical002(Prefs.endgame));
                    Prefs.Load();
                    persistedReloadExact = a == Json.Write(NgCombatCanonical002(Prefs.endgame));
                    Check(persistedReloadExact, "normal-endgame actual private-save reload preserves complete reward/account transaction");
                }
            }
            finally
            {
                // Reaching here with the default outcome and reason but fewer than seconds*30
                // captures means the loop was left some other way, for example by an exception.
                // Setup failures and loop breaks set their own reason and are not affected.
                if (outcome == "INCOMPLETE" && reason == "capture_deadline" && captured < seconds*30)
                { Check(false, "normal-endgame ended early without real completion/death/stall"); reason="unplanned_termination"; }
                // The final activity state is taken before ClearLevel and the field resets below.
                finalState = NormalEndgameState011(d, s);
                ngCombat002=false;
                InputSystem.onBeforeUpdate-=NgCombatMenuInput002;
                samples?.Close(); ngEvents002?.Close(); ngEvents002=null;
                if (ngMenuKeyboard002!=null && ngMenuKeyboard002.added) InputSystem.RemoveDevice(ngMenuKeyboard002);
                ngMenuKeyboard002=null;
                settings.backgroundBehavior=oldFocus;
                // The inner finally makes the field and prefs restoration happen even if
                // ClearLevel throws.
                try
                {
                    mode=GameMode.Menu; ClearLevel();
                }
                finally
                {
                    hero=null; saveDirty=false; mode=GameMode.Menu; companion=null;
                    deadnet=null; slam=null; InHaven=false; FarmingActive=false;
                    // Restores prefs, which puts saves back on the original file path that is
                    // checked below.
                    NgRestorePrefs001(prefsBefore);
                    CampaignCommitmentJournal001.RestoreDiagnostics(journalBefore);
                    automated=oldAutomated;
                }
                menus.Clear();
                Controls.Bot=previousBot; autoAim=previousAim; UnityEngine.Random.state=previousRandom;
                UnityEngine.Time.captureFramerate=oldCapture; Application.targetFrameRate=oldTarget;
                UnityEngine.QualitySettings.vSyncCount = oldVsync; enabled=oldEnabled;
                Check(Prefs.FilePath==originalFile && NgPrefsEquivalent001(prefsBefore), "normal-endgame restores complete Prefs/private path/status state");
                // Each protected file must hash the same as before the run, and no new protected
                // file may exist.
                foreach (var p in protectedFiles) Check(p.Value==NgFileHash001(p.Key), "normal-endgame protects original profile prefix "+p.Key);
                Check(NgProtectFiles001(originalFile).Count==protectedFiles.Count, "normal-endgame creates no protected sidecar");
                // Any failed check downgrades the outcome to FAIL, even after a completed
                // activity.
                if (failures>0) outcome="FAIL";
                // The report records the run flags, reference and fixture hashes, the setup
                // snapshots, every still and transition, the live counters, and the stated limits
                // of the run.
                File.WriteAllText(Path.Combine(OutDir(), "normal_endgame_report.json"), Json.Write(new Dictionary<string,object>{
                    ["result"]=outcome,["reason"]=reason,["failures"]=failures,["mode"]=route,["hero"]="angela",["setup_seed"]=DiagSeed,
                    ["build_guid"]=Application.buildGUID,["assembly_sha256"]=NgFileHash001(typeof(Game).Assembly.Location),
                    ["flags"]=new List<string>(args),
                    ["declared_source_unverified"]=Array.IndexOf(args,"--diagnostic-source") >= 0 ? args[Array.IndexOf(args,"--diagnostic-source")+1] : "UNAVAILABLE",
                    ["build_reference_path"]=reference,["build_reference_sha256"]=NgFileHash001(reference),
                    ["starting_build_json"]=startingBuild,
                    ["starting_account_json"]=startingAccount,
                    ["fixture_save"]=fixture,["fixture_save_sha256"]=NgFileHash001(fixture),
                    ["fixture_save_and_sidecars"]=NgProtectFiles001(fixture),
                    ["capture_rate"]=30,["image_every"]=every,["captured_samples"]=captured,["images"]=photos,["setup_transactions"]=setup,
                    ["transitions"]=transitions,
                    ["post_live_private_reload_account_exact"]=persistedReloadExact,
                    ["actual_world_updates"]=ngTicks002,
                    ["actual_world_update_seconds"]=ngWorldSeconds002,
                    ["real_action_releases"]=ngReleases002,
                    ["real_hero_hp_loss_events"]=ngDamage002,
                    ["final_activity_state"]=finalState,
                    ["input_scope"]="BotInput gameplay; real onClick entry during declared setup; automatic synthetic Enter extraction/return during LIVE. No physical KM/touch or manual clear.",
                    ["limits"]=new List<string>{"Seeded carried30 Legendary legal build and own-Normal completion are setup, not earned history.","Same kit is checked against actual Farm04 after removing only item UID timestamps; mode world/encounter RNG differs by production design.","Slam round1 has no boss; genuine Deadnet minimum-depth guardian is required separately.","Deaths/lost life, stall, deadline and missing real record/reward/return are INCOMPLETE or FAIL, never forced completion.","No manual Tick/Cast/damage/kill/surge/round/chest/reward/teleport/timer/resource reset during LIVE.","Sparse stills are not continuous animation, presented FPS, human pacing, dominant farming or balance acceptance."}
                }));
                Log("NORMAL_ENDGAME_"+outcome+" reason="+reason+" samples="+captured);
                log?.Close();
                // Exit code 0 means completed, 1 means failed, and 2 means any other result such
                // as death, stall or deadline.
                Application.Quit(outcome=="COMPLETE_ACTIVITY"?0:(outcome=="FAIL"?1:2));
            }
        }
    }
}
