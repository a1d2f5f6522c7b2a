/*
 * Runs a command-line animation diagnostic as a coroutine and also holds the input and render
 * hooks for the Lightstorm Owner019 capture. AnimationDiagnostic parses the selector arguments,
 * refuses to run against the real save, and picks the heroes and recipe sequences. It then yields
 * each capture, performance or combat run, restores the globals it changed, checks the run-wide
 * invariants, writes a JSON result and quits with an exit code. During an Owner019 run,
 * Owner019BeforeInput queues virtual keyboard and mouse state before each Dynamic input update and
 * Owner019AfterInput snapshots the outcome. DiagnosticOwnerRelease019 records each real hero
 * release and checks the bridged visuals. These hooks share owner019Recipe, the fixture devices
 * and the owner019 event and snapshot fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik
{
    using static Game;

    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Top-level diagnostic coroutine that never returns normally: every path ends in
        /// Application.Quit. It quits with 1 early on a bad argument or an unsafe save path.
        /// Otherwise it exits 0 only when the failures counter is still zero after every run and
        /// final check.
        /// </summary>
        IEnumerator AnimationDiagnostic()
        {
            string[] cmd = Environment.GetCommandLineArgs();
            // The source label defaults to "UNATTRIBUTED" when the flag is absent and is only
            // reported, never verified here.
            diagSource = DiagArg(cmd, "--diagnostic-source", "UNATTRIBUTED");
            bool staffRoutes = false, parsed012 = true;
            string error012 = null;
            bool staffPool = false, selected017 = true;
            string selectionError017 = null;
            // Each parser returns false on a malformed selector and reports its message through an
            // out string. All parsers run before any decision, so every out value is assigned even
            // when an earlier one fails.
            parsed012 = Staff012Parse(cmd, out staffRoutes, out error012);
            selected017 = Staff017Selection.Parse(cmd, out staffPool, out bool poolHostile, out selectionError017);
            staff017Receipt = null;
            bool ownerCapture019; int ownerRate019; string ownerError019;
            bool parsed019 = LightstormFixturePlan019.Parse(cmd, out ownerCapture019, out ownerRate019, out ownerError019);
            bool disruption009; int disruptionRate009; string disruptionError009;
            bool parsed009 = DariusDisruptionPlan009.Parse(cmd, out disruption009, out disruptionRate009, out disruptionError009);
            bool bitsyClear; string clearError;
            bool clearParsed = BitsyClearSelection.Parse(cmd, out bitsyClear, out clearError);
            bool dariusBoundaries; int dariusRate; string boundaryError;
            bool parsedBoundary = DariusBoundaryPlan.Parse(cmd, out dariusBoundaries, out dariusRate, out boundaryError);
            // Any parse failure aborts before prefs, receipts or the save are touched, which is
            // why the argument report states fixture_mutated false.
            if (!clearParsed || !parsedBoundary || !parsed012 || !selected017 || !parsed009 || !parsed019)
            {
                // The first non-null message wins in this fixed order. If the 017 and 009 parsers
                // both fail, only the 017 message is reported.
                string parseError = ownerError019 ?? selectionError017 ?? disruptionError009 ?? error012 ?? clearError ?? boundaryError;
                // Check records the failure and returns, so the argument report is still written
                // below.
                Check(false, parseError);
                File.WriteAllText(Path.Combine(OutDir(), "animation_diagnostic_arguments.json"), Json.Write(new Dictionary<string, object>
                {
                    ["result"]="ANIMATION_DIAGNOSTIC_ARGUMENT_FAIL",
                    ["reason"]=parseError,["arguments"]=cmd,
                    ["fixture_mutated"]=false
                }));
                // The log is closed before quitting so the failure line is kept. The yield break
                // stops the coroutine in case Quit does not end the frame at once.
                log?.Close(); Application.Quit(1); yield break;
            }
            // Receipts are cleared so the result JSON reflects only this run, not an earlier one
            // in the same process.
            diagDariusBoundaryReceipt = null;
            diagBitsyClearReceipt = null;
            darius009Receipts.Clear();
            owner019Receipts.Clear();
            diagDariusImmediateReversals = Array.IndexOf(cmd, "--diagnostic-darius-immediate-reversals") >= 0;
            bool requestedPoses=Array.IndexOf(cmd,"--animation-prototype") >= 0;
            // The first requested preview in this chain names the variant. With Companion005 and
            // Darius004 both requested, the result is "companion005_rawW". With none requested,
            // the value of --animation-prototype (default "12") is used when that flag is present,
            // otherwise "baseline".
            diagVariant = AnimationLightstormOwnerBridge019.Requested ? "lightstorm_owner019_W" :
                AnimationCompanionPreview005.Requested ? "companion005_rawW" :
                AnimationDariusPreview004.ModernRequested ? "darius008_locomotionW" :
                AnimationDariusPreview004.Requested ? "darius004_continuousW" :
                AnimationStandingPreview003.Requested ? "standing003_all8" :
                AnimationRigPreview002.Requested ? "rig002_"+AnimationRigPreview002.Variant : requestedPoses ? DiagArg(cmd, "--animation-prototype", "12") : "baseline";
            bool standingDirections = Array.IndexOf(cmd, "--diagnostic-standing-directions") >= 0;
            bool boundaryOnly = Array.IndexOf(cmd, "--diagnostic-release-boundary-only") >= 0;
            bool performanceOnly = Array.IndexOf(cmd,"--diagnostic-performance-only")>=0;
            bool captureOnly = Array.IndexOf(cmd,"--diagnostic-capture-only")>=0;
            bool directions = Array.IndexOf(cmd, "--diagnostic-directions") >= 0;
            bool cyclone = Array.IndexOf(cmd, "--diagnostic-cyclone") >= 0;
            diagCombatExtra = Array.IndexOf(cmd, "--diagnostic-combat-extra") >= 0;
            bool combatPerformance = Array.IndexOf(cmd,"--diagnostic-combat-performance")>=0;
            // These consistency checks only count a failure. The run continues, so the result
            // reports FAIL instead of stopping here.
            Check(!combatPerformance || diagCombatExtra,"combat performance requires explicit diagnostic-combat-extra");
            Check(!(performanceOnly && captureOnly),"diagnostic phase flags are mutually exclusive");
            // The Bitsy005 gate is reset to null. Final checks treat null as "bitsy capture never
            // ran".
            diagCompanion005Gate = null;
            string requested = DiagArg(cmd, "--hero", "");
            // Exclusive selectors force a single hero in this priority order. With Owner019 and
            // disruption009 both set, only "angela" runs. With no selector and no --hero, the
            // three default heroes run in order.
            string[] heroes = ownerCapture019 ? new[]{ "angela" } :
                disruption009 ? new[]{ "paladin" } :
                staffRoutes || staffPool ? new[]{ "angela" } :
                bitsyClear ? new[] { "angela" } :
                dariusBoundaries ? new[] { "paladin" } :
                requested.Length > 0 ? new[] { requested } : new[] { "seltavik", "angela", "lyra" };
            string playerSave = Path.Combine(Application.persistentDataPath, "seltavik_save.json");
            // Hash of the real save taken before anything runs, compared again after the run so
            // any byte change fails the diagnostic.
            string beforeSave = DiagFileHash(playerSave);
            // Never let a forgotten selector overwrite the genuine save.  The
            // selector is observed before the fixture deliberately persists the
            // required isolated levels/hero progression into that same path.
            if (System.IO.Path.GetFullPath(Prefs.FilePath) == System.IO.Path.GetFullPath(playerSave))
            {
                Check(false, "animation diagnostic requires isolated existing test save before any fixture mutation");
                log?.Close(); Application.Quit(1); yield break;
            }
            // The hash is taken from the built game assembly on disk. If the file is absent, both
            // path and hash are reported as null instead of failing.
            string assemblyPath = Path.Combine(Application.dataPath, "Managed", typeof(Game).Assembly.GetName().Name + ".dll");
            if (!File.Exists(assemblyPath)) assemblyPath = null;
            string assemblyHash = string.IsNullOrEmpty(assemblyPath) ? null : DiagFileHash(assemblyPath);
            // These globals are captured here and put back in the finally block, so later code
            // sees the pre-diagnostic zoom, capture rate, random state, bot and aim.
            int priorCaptureRate = Time.captureFramerate; float priorZoom = zoomOverride; UnityEngine.Random.State priorRandom = UnityEngine.Random.state; BotInput priorBot = Controls.Bot; Vector2? priorAim = autoAim;
            // The frame log is overwritten, not appended. AutoFlush is off, so lines may reach
            // disk only when it is closed in finally, before its hash is taken for the result.
            diagFrames = new StreamWriter(Path.Combine(OutDir(), "animation_frames.jsonl"), false) { AutoFlush = false };
            try
            {
                // Fixed settings give every recipe the same difficulty, effects, hitstop and
                // keyboard-only input, so captures can be compared across runs.
                Prefs.difficulty = 1; Prefs.motionEffects = true; Prefs.hitstop = 1f; Prefs.touchControls = 2; Prefs.clickToMove = false; Controls.SetBrowserMobile(false);
                zoomOverride = 330f;
                foreach (string kind in heroes)
                {
                    // An unknown hero adds one failure and is skipped; the remaining heroes still
                    // run.
                    if (!GameData.Classes.ContainsKey(kind)) { Check(false, "unknown diagnostic hero " + kind); continue; }
                    // Each exclusive selector runs its own sequence and continues, so none of the
                    // generic performance or capture recipes below run for that hero.
                    if (ownerCapture019)
                    {
                        yield return DiagLightstormOwner019(ownerRate019);
                        continue;
                    }
                    if(staffPool)
                    {
                        yield return DiagStaff017Seq(poolHostile);
                        continue;
                    }
                    if (staffRoutes)
                    {
                        // Each staff recipe is run to completion before the next starts, because
                        // yielding an IEnumerator makes the outer coroutine wait for it.
                        foreach(Staff012Recipe staffRecipe in Staff012Recipes())
                            yield return DiagStaff012Run(staffRecipe);
                        continue;
                    }
                    if(disruption009)
                    {
                        // The disruption sequence runs twice at the same rate, first with the flag
                        // true and then false.
                        yield return DiagDarius009(disruptionRate009,true);
                        yield return DiagDarius009(disruptionRate009,false);
                        continue;
                    }
                    if (bitsyClear) { yield return DiagBitsyClearCapture(); continue; }
                    if (dariusBoundaries) { yield return DiagDariusBoundaries(dariusRate); continue; }
                    // Performance phases run before captures. Capture-only and boundary-only skip
                    // them, and cyclone_crowded is added only for the paladin.
                    if(!captureOnly && !boundaryOnly)
                    { yield return DiagPerformance(kind, "quiet_walk_W"); yield return DiagPerformance(kind, "crowded"); if(cyclone && kind == "paladin") yield return DiagPerformance(kind, "cyclone_crowded"); }
                    if(!performanceOnly)
                    {
                        // Boundary-only replaces the seven standard recipes with the single
                        // standing_release_boundaries capture.
                        foreach (string recipe in boundaryOnly ? new[] { "standing_release_boundaries" } : new[] { "quiet_walk_W", "start_stop_W", "turn_circle", "moving_attack_W", "hero_attack_W", "enemy_attack_W", "crowded" })
                            yield return DiagCapture(kind, recipe);
                        // The bitsy_bite_W capture runs only for angela. It is the capture that
                        // sets up diagCompanion005Gate, which the ANIM005 check after the loop
                        // requires.
                        if (kind == "angela" && !boundaryOnly) yield return DiagCapture(kind, "bitsy_bite_W");
                        if (standingDirections && kind == "angela") yield return DiagCapture(kind, "standing_attack_turns");
                        if (directions) { yield return DiagCapture(kind, "moving_attack_turns"); yield return DiagCapture(kind, "backstep_attack_turns"); }
                        if (cyclone && kind == "paladin") yield return DiagCapture(kind, "cyclone_crowded");
                    }
                    // Combat extras are opt-in. Their capture recipes respect performanceOnly, and
                    // the realtime performance run respects captureOnly.
                    if(diagCombatExtra)
                    {
                        if(!performanceOnly)
                            foreach(DiagCombatRecipe combat in DiagCombatRecipes(kind))
                                yield return DiagCombatRun(kind,combat,false);
                        // The true argument marks this single core-0 quiet W recipe as the
                        // realtime performance run.
                        if(combatPerformance && !captureOnly)
                            yield return DiagCombatRun(kind,new DiagCombatRecipe{name="combat_core0_quiet_realtime_W",core=0},true);
                    }
                }
            }
            finally { diagFrames.Close(); diagFrames = null; darius009Active=false; Controls.Bot = priorBot; autoAim = priorAim; Time.captureFramerate = priorCaptureRate; zoomOverride = priorZoom; diagDariusBoundaryActive = false; diagDariusBoundaryRate = 30; diagBitsyClearActive = false; diagDariusImmediateReversals = false; diagDariusSignChange = false; diagDariusLastTravelSign=0; UnityEngine.Random.state = priorRandom; }
            // Post-run checks come after the finally block, so they run with the restored globals
            // and the closed frame log.
            Check(!AnimationLightstormOwnerBridge019.Requested || ownerCapture019,"requested Owner019 requires its actual input/contact-only diagnostic selector");
            // Comparing before and after hashes shows whether the real player save stayed
            // byte-identical.
            Check(DiagFileHash(playerSave) == beforeSave, "animation diagnostic leaves real player save byte-identical");
            // A requested ANIM003 passes only if it was applied and recorded exactly 96 frame
            // records. Any other count is a failure.
            Check(!AnimationStandingPreview003.Requested || (AnimationStandingPreview003.Applied && AnimationStandingPreview003.FrameRecords.Count == 96), "requested ANIM003 applied all96; rejection retains baseline and fails candidate diagnostic");
            Check(!AnimationDariusPreview004.Requested || AnimationDariusPreview004.HasRendered, "requested ANIM004 validated and actually rendered a genuine Basic release; rejected packages cannot pass");
            Check(!AnimationRigPreview002.Requested || AnimationRigPreview002.Applied, "requested ANIM002 package applied; rejected packages retain baseline but cannot pass candidate diagnostics");
            Check(!AnimationCompanionPreview005.Requested || AnimationCompanionPreview005.Applied, "requested ANIM005 applied; rejection retains baseline and fails candidate diagnostic");
            // The message differs only to point at which bitsy capture was expected; the condition
            // is the same gate being non-null.
            Check(!AnimationCompanionPreview005.Requested || diagCompanion005Gate != null, bitsyClear ? "requested ANIM005 must run the separate actual bitsy_clear_bite_W capture" : "requested ANIM005 must run actual bitsy_bite_W capture; performance/boundary-only or another hero cannot substitute");
            // Finish returns a list of failure strings, and each one is recorded as its own
            // failure with a "Bitsy005 final" prefix.
            if(diagCompanion005Gate!=null)
                foreach(string gateFailure in diagCompanion005Gate.Finish(AnimationCompanionPreview005.Requested,AnimationCompanionPreview005.Applied))
                    Check(false,"Bitsy005 final "+gateFailure);
            // Diagnostic result/assembly artifacts are emitted after the
            // 96-frame verification and save/source invariants.  They must
            // never become a hidden success dependency while the run itself is
            // still proceeding.
            Dictionary<string, object> animResult = new Dictionary<string, object>
            {
                ["schema_version"]=1,
                ["result"]= this.failures == 0 ? "ANIMATION_DIAGNOSTIC_PASS" : "ANIMATION_DIAGNOSTIC_FAIL",
                ["failures"]=this.failures,
                // Self-declared label is only a diagnostic note; scripts require
                // an external build manifest/assembly-hash matrix for acceptance.
                ["source_label"]=diagSource, ["source_label_limit"]="caller-provided source; verify against actual build manifest and assembly hash; label alone is not proof",
                ["assembly_path"]=assemblyPath,["assembly_sha256"]=assemblyHash,
                ["engine"]=Application.unityVersion, ["platform"]=Application.platform.ToString(),
                ["graphics_api"]=SystemInfo.graphicsDeviceType.ToString(),["graphics_device"]=SystemInfo.graphicsDeviceName,
                ["cpu"]=SystemInfo.processorType,["screen"]=new List<object>{ Screen.width, Screen.height },
                ["variant"]=diagVariant, ["fixture_seed"]=DiagSeed, ["camera_zoom_override"]=330,
                ["rig002_package_receipt"]=AnimationRigPreview002.Requested ? AnimationRigPreview002.Receipt : null,
                ["standing003_package_receipt"]=AnimationStandingPreview003.Requested ? AnimationStandingPreview003.Receipt : null,
                ["darius004_package_receipt"]=AnimationDariusPreview004.Requested ? AnimationDariusPreview004.Snapshot(hero) : null,
                ["darius004_boundary_capture"]=diagDariusBoundaryReceipt,
                ["darius_disruption009_capture"]=disruption009 ? (object)darius009Receipts : null,
                ["lightstorm_owner019_actual_routes"]=ownerCapture019 ? (object)owner019Receipts : null,
                ["lightstorm_owner019_scope_limit"]="Cardinal-W source017 only, six offensive action choices plus explicit unsupported start/reversal/cross-axis/learned Ward. Initial cycle entry is unbridged; zero-root stop is position-only. Real release6 and exact RT bindings do not establish visible planted sole pixels, normal-rate continuity, all8, physical hardware or AAA acceptance.",
                ["staff012_actual_routes"]=staffRoutes ? (object)staff012Receipts : null,
                ["staff017_actual_pool"]=staffPool ? staff017Receipt : null,
                ["companion005_actual_capture"]=diagCompanion005Gate == null ? null : diagCompanion005Gate.Receipt(),
                ["companion005_clear_fixture"]=diagBitsyClearReceipt,
                ["companion005_final_instance_trace"]=AnimationCompanionPreview005.Diagnostic(companion),
                ["companion005_scope_limit"]="Raw W four-key bite only; genuine Game.Update crossing and photographed contact required when requested. Hit/miss remain distinct. Pose coverage, entry/recovery, paw drift and normal-rate quality require original review. Native30Hz only; no companion-rate flag implemented.",
                ["darius004_scope_limit"]=AnimationDariusPreview004.ModernRequested ? "Native W quiet/walk/settle and genuine Basic trial only; actual mode/settled tail is recorded without forcing completion. Fixed-part source landmarks do not establish visible sole planting, entry/turn continuity, all-view or AAA acceptance." : "W genuine Basic only; fixed-part continuous samples are not a baked all96 frame catalog. Source/pose/RT binding signatures are distinct. Entry, stop, backstep, timing and shader pixels require original capture review.",
                ["standing_all8_capture"]=standingDirections && !performanceOnly && Array.IndexOf(heroes,"angela")>=0,
                ["standing_all8_scope"]="360 normal30Hz frames; one genuine held Basic pulse per view with actual facing/candidate/release6 assertions; natural recovery, no gameplay clock resets. Source96 is not observed96; per-view sampled lists are authoritative for capture coverage.",
                ["extended_directions"]=directions, ["extended_cyclone"]=cyclone, ["extended_combat"]=diagCombatExtra, ["extended_combat_performance"]=combatPerformance,
                ["extended_combat_capture"]=diagCombatExtra && !performanceOnly, ["extended_combat_scope"]= diagCombatExtra && !performanceOnly ? "All regular Core choices, standing/moving default Core, rank1 equipped slots0-4, Darius guard/held Cyclone release, connected Codebreaker basic combo and naturally timed guard/counter, Lyra mech basic/Core/Overdrive/natural return, three Lightstorm persistent ultimate branches. Not every perk, skill-tree branch, rank combination, physical input or damage event." : "Extra combat captures not run; inspect performance phases separately when requested.",
                ["settings"]=ownerCapture019 ? "Normal, fresh protected level30 hero, ordinary rank1 branch purchases/selected Core1, explicit test-profile default WASD bindings, motion effects on, hitstop1, touchOff; actual tree and inputs recorded per recipe" : diagCombatExtra ? "Normal, isolated level30 hero seed, ordinary rank1 equipped branch purchases and rank2 Core purchases for extra recipes within29 points; no per-run resource/cooldown resets; motion effects on, hitstop1, scripted keyboard profile, touchOff" : "Normal, level30 base hero, empty isolated loadouts, motion effects on, hitstop1, keyboard profile, touchOff",
                ["fixture_limit"]=ownerCapture019 ? "Native isolated automatic Dynamic Keyboard/Mouse input through actual default saved WASD semantic bindings; scripted W aim, fresh production empty BuildHaven bench, level30 protected hero/real high-HP training target; whole scene teardown observed. No manual Tick/Cast/Release/pose/clock dispatch; not campaign/human clear/physical input/AAA acceptance." : staffRoutes ? "Native virtual Keyboard/Mouse events through automatic Dynamic InputSystem updates and actual saved semantic controls; scripted autoAim; real Game.Update/neutral recovery; isolated level30 protected hero/high-HP targets. Not physical input, human clear, performance or AAA acceptance." : "scripted BotInput movement/held attacks and real Hero.Cast; artificial high-HP targets, Codebreaker extra stationary targets retain real HP depletion; hero protection except enemy-attack and guard-counter scenes; no manual mission clear, physical input, difficulty or balance result",
                ["tick_owner"]="Game.Update only; fixture never directly ticks hero/foe/companion",
                ["performance_limit"]=ownerCapture019 ? "Only selected30/60/120Hz fixed simulation plus synchronous original render readback; no realtime/presented-FPS/CPU/GPU/mobile performance claim." : bitsyClear ? "Separate Bitsy clear120frame/4second normal30Hz capture/readback only. No realtime performance phase or hardware/GPU claim." : dariusBoundaries ? "New Darius boundary captures only, selected30/60/120Hz simulation plus synchronous render readback. No realtime performance phase; no gameplay/GPU/mobile performance claim." : "performance0 capture rate separated from fixed30Hz render-readback footage; native results do not establish WebGL/mobile hardware performance",
                ["real_save_sha256_before"]=beforeSave,["real_save_sha256_after"]=DiagFileHash(playerSave),
                ["phases"]=diagPhases,["commands"]=diagCommands,["resolved_runtime_sets"]=diagResolvedSets,
                ["frame_log"]="animation_frames.jsonl",["frame_log_sha256"]=DiagFileHash(Path.Combine(OutDir(),"animation_frames.jsonl"))
            };
            // The result file is written only after all checks, so its pass or fail value and
            // failure count include them.
            File.WriteAllText(Path.Combine(OutDir(), "animation_diagnostic.json"), Json.Write(animResult));
            Log((failures == 0 ? "ANIMATION_DIAGNOSTIC_PASS" : "ANIMATION_DIAGNOSTIC_FAIL") + " variant=" + diagVariant + " source=" + diagSource + " assembly=" + assemblyHash);
            // A non-zero failure count gives exit code 1, which is what callers of the run can
            // test.
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Yields 16 recipes in a fixed order: six actions moving, the same six standing, three
        /// unsupported boundary cases, then the excluded Ice Ward. Only the ultimate sets Seconds
        /// to 8. The boundary recipes use 3 seconds and move except for quiet_start.
        /// </summary>
        static IEnumerable<LightstormRecipe019> LightstormRecipes019()
        {
            foreach(bool moving in new[]{true,false})
            {
                string prefix=moving?"moving_":"quiet_";
                yield return new LightstormRecipe019{Name=prefix+"basic",Action=Act.Attack,Moving=moving,Projectile=true};
                yield return new LightstormRecipe019{Name=prefix+"core1_frost_stream",Action=Act.Core,Core=1,Moving=moving,Projectile=true};
                yield return new LightstormRecipe019{Name=prefix+"slot0_frost_lance",Action=Act.Skill1,Branch=2,Row=0,Moving=moving,Projectile=true};
                yield return new LightstormRecipe019{Name=prefix+"slot1_gravity_well",Action=Act.Skill2,Branch=1,Row=1,Moving=moving};
                yield return new LightstormRecipe019{Name=prefix+"slot3_astral_pulse",Action=Act.Skill4,Branch=1,Row=2,Moving=moving};
                yield return new LightstormRecipe019{Name=prefix+"slot4_event_horizon",Action=Act.Ultimate,Branch=1,Row=3,Moving=moving,Seconds=8};
            }
            foreach(string boundary in new[]{"quiet_start","reversal","off_axis"})
                yield return new LightstormRecipe019{Name="unsupported_"+boundary,Boundary=boundary,Action=Act.Attack,Moving=boundary!="quiet_start",Seconds=3};
            // Marked ExcludedAction, so the release observer checks that it stays on the baseline
            // instead of expecting bridged contact.
            yield return new LightstormRecipe019{Name="unsupported_ice_ward",Action=Act.Skill4,Branch=2,Row=2,ExcludedAction=true};
        }

        /// <summary>
        /// Builds one input-state record for the current recipe. The semantic action is mapped
        /// through the hero's saved tree to a control and then to its saved PC binding. Device
        /// state, current-device identity and Game input guards are recorded alongside. BeforeInput
        /// and AfterInput call it with different stage labels so both sides of one Dynamic update
        /// can be compared.
        /// </summary>
        Dictionary<string,object> Owner019InputSnapshot(string stage)
        {
            Act semantic=owner019Recipe.Action;
            // Fixtures do not train or choose controls.
            Act control=hero.tree.ControlFor(semantic);
            string binding = PcBindings.Get(control,false);
            return new Dictionary<string,object>
            {
                ["stage"]=stage,
                ["update_type"]=InputState.currentUpdateType.ToString(),
                ["queued_action"]=owner019QueuedAction.HasValue ? owner019QueuedAction.Value.ToString() : null,
                ["semantic_action"]=semantic.ToString(),
                ["saved_control"]=control.ToString(),["binding"]=binding,
                ["keyboard"]=Staff014Device(owner019Keyboard),["mouse"]=Staff014Device(owner019Mouse),
                ["focused"]=Application.isFocused,
                ["background_behavior"]=InputSystem.settings.backgroundBehavior.ToString(),
                // Diagnostic truth must observe the product setting, not force the
                // runtime to update/draw while unfocused.
                ["update_mode"]=InputSystem.settings.updateMode.ToString(),
                ["bound_button"]=Staff014Button(Staff014BoundButton(binding,owner019Keyboard,owner019Mouse)),
                ["semantic_pressed"]=Controls.Pressed(semantic),["semantic_held"]=Controls.Held(semantic),
                ["actual_move"]=DiagVector(Controls.Move()),
                ["keyboard_is_current"]=ReferenceEquals(Keyboard.current,owner019Keyboard),
                ["mouse_is_current"]=ReferenceEquals(Mouse.current,owner019Mouse),
                ["bot_present"]=Controls.Bot!=null,["using_pad"]=Controls.UsingPad,
                ["mode"]=mode.ToString(),["combat_ready"]=CombatReady,["input_guard"]=inputGuard,
                ["pointer_over_ui"]=PointerOverUI,["orientation_blocked"]=Controls.MobileLandscapeBlocked
            };
        }

        void Owner019BeforeInput()
        {
            // Events are queued only on Dynamic updates while the fixture is active, so each
            // Dynamic update feeds exactly one state per device. Other update types return at
            // once.
            if(!owner019FixtureActive || InputState.currentUpdateType!=InputUpdateType.Dynamic)
                return;
            // The plan decides movement and whether this frame carries an action pulse from the
            // fixture frame counter, the capture rate and the recipe's moving, boundary and
            // duration settings.
            var input=LightstormFixturePlan019.For(owner019InputFrame,Time.captureFramerate,owner019Recipe.Moving,owner019Recipe.Boundary,owner019Recipe.Seconds);
            // Each frame starts from no held keys and a mouse at screen centre, so keys not
            // pressed below are released on this update.
            var state=new Game.bo{bdg=this,keys=new List<Key>(),mouse=new MouseState{position=new Vector2(Screen.width*.5f,Screen.height*.5f)}};
            // Movement goes through the saved bindings for left, right and up only. A negative
            // vertical value presses no key here.
            if(input.Move.x<0f)PressSavedBinding(Act.MoveLeft,ref state);
            if(input.Move.x>0f)PressSavedBinding(Act.MoveRight,ref state);
            if(input.Move.y>0f)PressSavedBinding(Act.MoveUp,ref state);
            // The action is queued only on pulse frames and cleared to null otherwise, so
            // snapshots show exactly which frames requested it.
            owner019QueuedAction=input.Pulse?(Act?)owner019Recipe.Action:null;
            if(owner019QueuedAction.HasValue)PressSavedBinding(owner019QueuedAction.Value,ref state);
            // Pin present target; do not allow future foe/boss selection drift.
            autoAim=hero.Position+Vector2.left*500f;
            // Making the fixture devices current lets the snapshot's keyboard_is_current and
            // mouse_is_current fields confirm game code reads them.
            owner019Keyboard.MakeCurrent(); owner019Mouse.MakeCurrent();
            // The before snapshot is taken before the events are queued, so it shows the state the
            // queued events will replace.
            owner019InputBefore=Owner019InputSnapshot("before_automatic_dynamic_event_processing");
            // Queued events are applied by the Input System's own update, not here. The after
            // snapshot shows their effect.
            InputSystem.QueueStateEvent<KeyboardState>(owner019Keyboard,new KeyboardState(state.keys.ToArray()));
            InputSystem.QueueStateEvent<MouseState>(owner019Mouse,state.mouse);
            owner019InputUpdates++;
        }

        /// <summary>
        /// Records input only for Dynamic updates during an active fixture, pairing with the before
        /// snapshot taken in Owner019BeforeInput.
        /// </summary>
        void Owner019AfterInput()
        {
            // Capture after the Dynamic input update.  Do not manufacture an input.
            if(owner019FixtureActive && InputState.currentUpdateType==InputUpdateType.Dynamic)
                owner019InputAfter=Owner019InputSnapshot("after_automatic_dynamic_update");
        }

        /// <summary>
        /// Starts from the hero's own review snapshot and adds, for body, outline and shadow,
        /// whether a RenderTexture is bound as _MainTex in the renderer's property block. A missing
        /// renderer yields a null texture, which counts as no override. One property block is
        /// created on first use and reused afterwards.
        /// </summary>
        Dictionary<string,object> Owner019RenderSnapshot()
        {
            // Read the already-set renderer override, never the cached sprite
            // atlas.
            Texture Bound(SpriteRenderer sr){if(sr==null)return null;if(owner019ReviewBlock==null)owner019ReviewBlock=new MaterialPropertyBlock();sr.GetPropertyBlock(owner019ReviewBlock);return owner019ReviewBlock.GetTexture("_MainTex");}
            var s=hero.Owner019SnapshotForReview();
            // Renderers are fetched by field name; a missing field or a non-SpriteRenderer becomes
            // null through the as cast.
            SpriteRenderer bodySR=DiagField(hero,"body") as SpriteRenderer, outSR=DiagField(hero,"readability") as SpriteRenderer,
                shSR=DiagField(hero,"castShadow") as SpriteRenderer;
            Texture body=Bound(bodySR),outline=Bound(outSR),shadow=Bound(shSR);
            s["body_RT_override"]=body is RenderTexture;s["outline_RT_override"]=outline is RenderTexture;s["shadow_RT_override"]=shadow is RenderTexture;
            s["actual_body_sprite"]=bodySR!=null?DiagSprite(bodySR.sprite):null;
            s["actual_outline_sprite"]=outSR!=null?DiagSprite(outSR.sprite):null;
            s["actual_shadow_sprite"]=shSR!=null?DiagSprite(shSR.sprite):null;
            s["body_bounds"]=bodySR!=null?DiagBounds(bodySR.bounds):null;
            return s;
        }

        /// <summary>
        /// Baseline means the Owner019 bridge is not visible and none of the three renderers has a
        /// RenderTexture override. When the bridge was requested and explicit binding was ever
        /// attempted, each renderer's _MainTex must also match its current sprite.
        /// </summary>
        void Owner019CheckBaseline(Dictionary<string,object> render,string label)
        {
            Check(!hero.LightstormOwner019Visible && !(bool)render["body_RT_override"] && !(bool)render["outline_RT_override"] && !(bool)render["shadow_RT_override"],label);
            if(AnimationLightstormOwnerBridge019.Requested && (bool)render["explicit_texture_binding_ever_attempted"])
                Check((bool)render["body_maintex_matches_current_sprite"]&&(bool)render["outline_maintex_matches_current_sprite"]&&(bool)render["shadow_maintex_matches_current_sprite"],"Owner019 fallback follows each actual current baseline Sprite texture, not a previous atlas");
        }

        /// <summary>
        /// Release observer for the Owner019 fixture. It ignores other actors and inactive
        /// fixtures, logs every hero release with an increasing ordinal, and then checks that the
        /// slot matches the recipe. The bridge checks apply only when the bridge was requested.
        /// Excluded actions must stay on the baseline, and supported ones must be visible at
        /// contact row 6 with all three layers on RenderTextures.
        /// </summary>
        void DiagnosticOwnerRelease019(Actor actor,Vector2 origin,int slot)
        {
            if(!owner019FixtureActive || actor!=hero)
                return;
            var render=Owner019RenderSnapshot();
            owner019Events.Add(new Dictionary<string,object>
            {
                ["kind"]="actual_release_sample",
                ["ordinal"]=++owner019EventOrdinal,
                ["engine_frame"]=Time.frameCount,
                ["sample"]=diagFrame,
                ["slot"]=slot,
                ["root"]=DiagVector(actor.Position),
                ["actual_release_socket"]=DiagVector(origin),
                ["owner_render_sample"]=render,
                ["rng"]=Staff012Random(),
                ["limit"]="Actual release observer after zero-delta animation sample, before ordinary projectile/field dispatch."
            });
            // The slot check runs whether or not the bridge was requested, so a baseline run still
            // verifies the committed release slot.
            Check(slot==owner019Recipe.Slot,"Owner019 genuine committed semantic release slot");
            if(AnimationLightstormOwnerBridge019.Requested)
            {
                if(owner019Recipe.ExcludedAction)
                {
                    Owner019CheckBaseline(render,"Owner019 learned Ice Ward remains actual baseline, no invented offensive contact");
                    // The return skips the visible-contact checks, which do not apply to an
                    // excluded action.
                    return;
                }
                Check(hero.LightstormOwner019Visible,"Owner019 requested supported actual release is visibly applied");
                // A missing pose row fails the check instead of throwing, and the row must be
                // within 1e-5 of 6. For example, 6.00001 passes and 5.9 fails.
                Check(render.TryGetValue("actual_pose_row",out object row)&&Math.Abs(Convert.ToDouble(row)-6)<1e-5,"Owner019 actual zero-delta release displays contact6");
                // The same-surface flags are read with TryGetValue and a type test, so a missing
                // or non-bool value counts as false instead of throwing.
                bool bindings=(bool)render["body_RT_override"]&&(bool)render["outline_RT_override"]&&(bool)render["shadow_RT_override"]&&render.TryGetValue("outline_same_surface",out object outSame)&&outSame is bool&&(bool)outSame&&render.TryGetValue("shadow_same_surface",out object shSame)&&shSame is bool&&(bool)shSame;
                Check(bindings,"Owner019 release shares one real body/outline/shadow surface");
            }
        }
    }
}
