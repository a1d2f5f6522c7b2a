/*
 * Drives scripted staff-attack scenarios for the hero through Unity's real InputSystem and
 * Game.Update path, with one JSON record written per 30 Hz sample. DiagStaff017Seq runs four
 * attack styles in order on one map and one pooled projectile, and can optionally spawn a hostile
 * afterwards. DiagStaff012Run runs one Staff012Recipe and adds a receipt to staff012Receipts. Both
 * methods add virtual keyboard and mouse devices, hook InputSystem update callbacks and reset the
 * shared staff012 counters and lists that those callbacks fill. Both undo the devices, hooks and
 * focus policy in finally blocks, so a failing check or an exception still leaves input as it was
 * found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// The coroutine advances one engine frame per loop pass and stops after 600 passes, which
        /// is 20 seconds at the 30 Hz capture rate. Each step in the sequence is queued, released,
        /// retired and followed by a return to neutral before the next step starts. When tryHostile
        /// is false, the hostile result stays NOT_REQUESTED and no foe is spawned.
        /// </summary>
        IEnumerator DiagStaff017Seq(bool tryHostile) {
            Time.captureFramerate = 30;
            yield return DiagSetup("angela", "staff017_one_map_pool", false);
            if (hero == null || world == null) { yield break; }
            // Setting sustained to 1 matches the Core index that is upgraded on the next line, in
            // the same way DiagStaff012Run sets sustained to recipe.Core.
            Controls.Bot = null; diagBot = null; PcBindings.ResetActive(); hero.tree.level = 30; hero.tree.RememberLevel(30); hero.tree.sustained = 1;
            Check(hero.tree.UpgradeCore(1) && hero.tree.UpgradeCore(1), "Staff017 ordinary two-rank Core1 purchase");
            // After the two Core ranks are bought, the check expects 27 points left, slot 0 at
            // rank 0 and no branch equipped there. This is why the Skill1 step is named as
            // unlearned.
            Check(hero.tree.Points() == 27 && hero.tree.SlotRank(0) == 0 && hero.tree.EquippedBranch(0) < 0, "Staff017 base Ball Lightning remains unlearned with real level30 point budget");

            // Place the hero at the early wall before input begins.
            if (!Staff012WallOrigin(out var origin)) {
                Check(false, "Staff017 natural early-wall scene unavailable"); yield break;
            }
            // autoAim sits 400 units west of the origin, which points toward the wall side. The
            // finally block clears it.
            hero.Position = origin; if (companion != null) companion.Teleport(origin); diagOrigin = origin; SnapCamera(); autoAim = origin + Vector2.left * 400;
            var heroBefore = hero; var worldBefore = world; var levelBefore = levelRoot;
            Staff017Step[] sequence = new Staff017Step[] {
                new Staff017Step { Name = "basic0", Action = Act.Attack, Variant = 0 },
                new Staff017Step { Name = "unlearned_ball_lightning2", Action = Act.Skill1, Variant = 2 },
                new Staff017Step { Name = "rank2_frost_stream1", Action = Act.Core, Variant = 1 },
                new Staff017Step { Name = "basic0_return", Action = Act.Attack, Variant = 0 }
            };
            staff012Recipe = new Staff012Recipe { Name = "pool017", Action = Act.Attack, Wall = true };
            // The shared staff012 counters and collections are reset here, so the events and
            // totals reflect only this run.
            staff012EarlyWallRetires = staff012EventOrdinal = staff012ArcOrdinal = staff012ShotOrdinal = staff012Releases = 0; staff012FirstTicks = 0;
            staff012Shots.Clear(); staff012Origins.Clear(); staff012Arcs.Clear(); staff012Events.Clear(); staff012Targets.Clear();
            // The current devices and background behavior are captured here so that the finally
            // block can restore them.
            var keyboard = Keyboard.current; var mouse = Mouse.current; var settings = InputSystem.settings; var background = settings.backgroundBehavior;
            // background_after and restored stay null and false until the inner finally fills them
            // in.
            var policy = new Dictionary<string, object> { ["background_before"] = background.ToString(), ["background_during"] = InputSettings.BackgroundBehavior.IgnoreFocus.ToString(), ["background_after"] = null, ["restored"] = false };
            var images = new List<object>(); var states = new List<object>(); var rngBefore = Staff012Random();
            // phase is the index of the current step. neutral remains -1 until the last step
            // settles. hostileFrame remains -1 until the hostile stage starts.
            int phase = 0, neutral = -1, frameI = 0, frames = 0; int hostileFrame = -1; Projectile bond = null; Foe foe = null; string hostile = tryHostile ? "NOT_OBSERVED" : "NOT_REQUESTED";
            Dictionary<string, object> hostileSnapshot = null; string yml = Path.Combine(OutDir(), "staff017_one_map_pool.jsonl");
            try {
                settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                // The added keyboard and mouse are fresh virtual devices. Each is removed in the
                // finally block only if it is still added.
                staff012Keyboard = InputSystem.AddDevice<Keyboard>(); staff012Mouse = InputSystem.AddDevice<Mouse>(); staff012Active = staff017Active = true; staff017QueuedAction = null;
                InputSystem.onBeforeUpdate += Staff017BeforeInput; InputSystem.onAfterUpdate += Staff014AfterInput;
                using (var stream = new StreamWriter(yml, false)) {
                    // Waiting for the end of the frame aligns the first sample with a frame
                    // boundary. startFrame is then the base for the one-frame-per-sample check.
                    yield return new WaitForEndOfFrame();
                    int startFrame = Time.frameCount;
                    for (frameI = 0; frameI < 600; frameI++) {
                    diagFrame = frameI; staff012InputFrame = frameI; staff012InputUpdates = 0;
                    // Per-sample state is cleared before the frame runs, so any events or queued
                    // action seen afterward belong to this frame alone.
                    staff012Events.Clear(); staff014InputBefore = staff014InputAfter = null; staff017QueuedAction = null; staff012ObservedAction = null;
                    // releaseExpected becomes null once every step has finished, and the per-step
                    // block below is then skipped.
                    Staff017Step releaseExpected = phase < sequence.Length ? sequence[phase] : null;
                    // A step is queued only once, because Press is set here. It is queued no
                    // earlier than sample 12, and only when Staff017Neutral allows it.
                    if (releaseExpected != null && releaseExpected.Press < 0 && frameI >= 12 && Staff017Neutral()) {
                        releaseExpected.Press = frameI; staff012Recipe.Action = releaseExpected.Action; staff017QueuedAction = releaseExpected.Action;
                        // Trace for the four steps: Attack gives 2, Skill1 with variant 2 gives 2,
                        // Core with variant 1 gives 1, and the final Attack gives 2.
                        staff017ExpectedOriginCalls = releaseExpected.Action != Act.Attack && releaseExpected.Variant != 2 ? 1 : 2;
                    }
                    yield return null;
                    // A release counts only when the hero committed it during the engine frame
                    // that just ran.
                    bool releaseFrame = diagReleaseActor == hero && diagReleaseEngineFrame == Time.frameCount;
                    // Samples that are captured as images are the first frame, a queued press, a
                    // release, a frame with staff events, the frame after a press, and every 30th
                    // frame, which at 30 Hz is once per second.
                    bool capture = frameI == 0 || staff017QueuedAction.HasValue || releaseFrame || staff012Events.Count > 0
                        || (releaseExpected != null && releaseExpected.Press >= 0 && frameI == releaseExpected.Press + 1) || frameI % 30 == 0;
                    if (foe != null) {
                        foreach (var shot in projectiles)
                            if (shot != null && shot.active && shot.Hostile && shot.Source == foe.kind && Convert.ToSingle(DiagField(shot, "age")) <= Time.deltaTime + 1e-5f) capture = true;
                    }
                    if (capture) yield return DiagShot();
                    else yield return new WaitForEndOfFrame();
                    // The check asserts that exactly one engine frame and one input update passed
                    // since the previous sample. Resetting startFrame afterward moves the base
                    // forward to this frame.
                    Check(Time.frameCount == startFrame + 1 && staff012InputUpdates == 1, "Staff017 sole genuine automatic Dynamic / Game.Update per sample");
                    startFrame = Time.frameCount;
                    frames = frameI + 1;
                    Check(ReferenceEquals(hero, heroBefore) && ReferenceEquals(world, worldBefore) && ReferenceEquals(levelRoot, levelBefore), "Staff017 one hero/map/level and retained pool through every stage");
                    Check(Controls.Bot == null && !Controls.UsingPad && CombatReady && mode == GameMode.Play, "Staff017 genuine keyboard/mouse production ownership");
                    Check(Mathf.Abs(Time.deltaTime - BotStep) < 1e-5f && staff014InputAfter != null && staff012Keyboard.enabled && staff012Mouse.enabled, "Staff017 genuine enabled normal30Hz input processing");
                    if (staff017QueuedAction.HasValue) Check(Controls.Pressed(staff017QueuedAction.Value), "Staff017 actual semantic press reaches Controls");
                    if (releaseExpected != null) {
                        // On the sample right after the press, the bound button must already be up
                        // and must show a release this frame. This proves the press was a single
                        // tap and not a held key.
                        if (releaseExpected.Press >= 0 && frameI == releaseExpected.Press + 1) {
                            Act control = hero.tree.ControlFor(releaseExpected.Action);
                            // The button is found through the control that the action currently
                            // sits on, and then through that control's active PC binding on the
                            // virtual devices.
                            ButtonControl button = Staff014BoundButton(PcBindings.Get(control), staff012Keyboard, staff012Mouse);
                            Check(button != null && !button.isPressed && button.wasReleasedThisFrame, "Staff017 real following-update keyup, no held repeat");
                        }
                        if (releaseFrame) {
                            // Each step may record only one release, and that release must come
                            // from the step's expected slot.
                            Check(releaseExpected.Release < 0 && diagReleaseSlot == releaseExpected.Slot, "Staff017 one actual committed expected semantic release");
                            releaseExpected.Release = frameI; staff012Releases++;
                        }
                        foreach (Dictionary<string, object> ev in staff012Events) {
                            releaseExpected.Events.Add(ev);
                            string kind = (string)ev["kind"];
                            if (kind.StartsWith("projectile_")) {
                                string id = (string)ev["instance"]; int variant = Convert.ToInt32(ev["variant"]);
                                Check(variant == releaseExpected.Variant, "Staff017 observed style matches actual queued route");
                                if (kind == "projectile_launch") {
                                    releaseExpected.Launches++;
                                    releaseExpected.Instance = id;
                                    // The projectile is matched by its entity id string. The first
                                    // launch binds it as the shared object, and every later launch
                                    // must resolve to that same object while the pool holds
                                    // exactly one projectile.
                                    var projectile = projectiles.Find(p => p.GetEntityId().ToString() == id);
                                    if (bond == null) bond = projectile;
                                    Check(projectile != null && ReferenceEquals(projectile, bond) && id == bond.GetEntityId().ToString(), "Staff017 exact same projectile object across styles");
                                    Check(projectiles.Count == 1, "Staff017 no new pool substitutes for reused object");
                                }
                                Check(bond != null && id == bond.GetEntityId().ToString(), "Staff017 all actual shot events belong to retained object");
                                Staff017Geometry((Dictionary<string, object>)ev["beam015_presentation"], variant, (bool)ev["active"]);
                                if (kind == "projectile_first_tick") {
                                    releaseExpected.FirstTicks++;
                                    Check(Convert.ToSingle(ev["age"]) > 0f, "Staff017 positive actual same-update first flight");
                                }
                                if (kind == "projectile_retire") {
                                    releaseExpected.Retires++;
                                    // Only the first Basic step is limited to an age of
                                    // 0.033343334, which is 1/30 plus 1e-5, so its retirement must
                                    // come in the first positive update.
                                    if (phase == 0) Check(Convert.ToSingle(ev["age"]) <= 0.033343334f, "Staff017 first Basic genuinely retires at existing wall in first positive update");
                                }
                            }
                        }
                        // A step ends only when it has a press, a release and a retirement, at
                        // least two samples have passed since the press, and the game is neutral
                        // again. The post-retire state of the shared projectile is then stored.
                        if (releaseExpected.Press >= 0 && releaseExpected.Release >= 0 && releaseExpected.Retires > 0 && frameI > releaseExpected.Press + 1 && Staff017Neutral()) {
                            Check(releaseExpected.Launches == 1 && releaseExpected.FirstTicks == 1 && releaseExpected.Retires == 1, "Staff017 completed one genuine shot and natural retirement per step");
                            releaseExpected.Neutral = frameI; states.Add(Staff017InactiveState(bond));
                            // neutral is set only when the last step completes, and that value
                            // starts the countdown to the loop break.
                            if (++phase == sequence.Length) neutral = frameI;
                        }
                    }
                    // This block runs once, on the first sample after the sequence completes. If
                    // Staff017HostileSite finds no site, foe stays null and hostile stays
                    // NOT_OBSERVED.
                    if (phase == sequence.Length && tryHostile && hostileFrame < 0) {
                        hostileFrame = frameI;
                        if (Staff017HostileSite(out Vector2 site)) foe = SpawnEnemy("bleed_trooper", site, false);
                    }
                    if (foe != null && hostile == "NOT_OBSERVED") {
                        foreach (var p in projectiles) if (p != null && p.active && p.Hostile && p.Source == foe.kind) {
                            var presentation = Staff015BeamPresentation(p);
                            // Only the hostile shot that reuses the shared projectile object is
                            // examined. Other hostile shots from the foe are ignored.
                            if (ReferenceEquals(p, bond)) {
                                Check(!(bool)presentation["eligible"] && (bool)presentation["art_enabled"], "Staff017 real hostile reused object has ordinary enabled art, no staff growth");
                                Check(!(bool)DiagField(p, "staffBeamGrowth") && ((Vector2)DiagField(p, "staffBeamBirth")) == Vector2.zero && Convert.ToSingle(DiagField(p, "staffBeamFullLength")) == 0f, "Staff017 real hostile reused object has no latent staff birth/length");
                                var quad = (List<object>)presentation["art_actual_world_quad"];
                                // The quad must have four corners, with corner 0 to corner 2
                                // measuring 110 and corner 0 to corner 1 measuring 46, each within
                                // 0.02.
                                Check(quad.Count == 4 && Mathf.Abs(Vector2.Distance(Staff017Vector(quad[0]), Staff017Vector(quad[2])) - 110f) < 0.02f && Mathf.Abs(Vector2.Distance(Staff017Vector(quad[0]), Staff017Vector(quad[1])) - 46f) < 0.02f, "Staff017 real hostile actual full ordinary beam dimensions restored");
                                hostileSnapshot = new Dictionary<string, object> { ["frame"] = frameI, ["instance"] = p.GetEntityId().ToString(), ["source"] = p.Source, ["variant"] = DiagField(p, "variant"), ["age"] = DiagField(p, "age"), ["presentation"] = presentation, ["foe_state"] = foe.state.ToString(), ["foe_position"] = DiagVector(foe.Position) };
                                // Once the state is set to OBSERVED_SAME_INSTANCE, the outer
                                // condition fails, so the snapshot is taken only once.
                                hostile = "OBSERVED_SAME_INSTANCE";
                            }
                        }
                    }
                    Dictionary<string, object> record = DiagObservation();
                    record["staff017_phase"] = phase;
                    record["staff017_queued_action"] = staff017QueuedAction?.ToString();
                    record["staff017_events"] = new List<object>(staff012Events);
                    record["staff012_physical"] = Staff012PhysicalFrame();
                    record["rng"] = Staff012Random(); record["input_updates"] = staff012InputUpdates;
                    // Unlike DiagStaff012Run, this record also stores a snapshot of the input
                    // state taken after Game.Update, at the end of the frame.
                    record["staff014_input"] = new Dictionary<string, object> { ["before_automatic_update"] = staff014InputBefore, ["after_automatic_update"] = staff014InputAfter, ["after_Game_Update"] = Staff014InputSnapshot("after_actual_Game_Update_end_of_frame") };
                    if (capture) {
                        // For frame 42, the path is angela/ followed by the scenario, then
                        // /frame_0042.jpg. The hash is taken from that file under OutDir.
                        string rel = "angela/" + diagScenario + "/frame_" + frameI.ToString("0000") + ".jpg"; record["image"] = rel; record["image_sha256"] = DiagFileHash(Path.Combine(OutDir(), rel)); images.Add(new Dictionary<string, object> { ["path"] = rel, ["sha256"] = record["image_sha256"] });
                    }
                    stream.WriteLine(Json.Write(record));
                    // Trace: if neutral is 200 and there is no hostile stage, the loop breaks
                    // after writing sample 208. With the hostile stage, hostileFrame is also 200
                    // and the loop breaks at sample 320.
                    if (neutral >= 0 && ((!tryHostile && frameI >= neutral + 8) || (tryHostile && frameI >= hostileFrame + 120))) break;
                }
                }
                // Exactly four committed releases are required, one for each step in the sequence.
                Check(phase == sequence.Length, "Staff017 all four genuine same-map style transitions completed within20seconds");
                Check(staff012Releases == 4, "Staff017 exact four actual committed releases without injected dispatch");
                // The receipt is built even when the run is incomplete, and it records the result
                // as STAFF017_SEQUENCE_INCOMPLETE.
                staff017Receipt = new Dictionary<string, object> { ["result"] = phase == sequence.Length ? "STAFF017_SEQUENCE_COMPLETE" : "STAFF017_SEQUENCE_INCOMPLETE", ["frames"] = frames, ["rate"] = 30, ["max_frames"] = 600,
                    ["steps"] = Array.ConvertAll(sequence, a => (object)a.ToString()), ["same_instance"] = bond == null ? null : bond.GetEntityId().ToString(), ["actual_post_retire_states"] = states, ["actual_releases"] = staff012Releases,
                    ["hostile_result"] = hostile, ["hostile_observation"] = hostileSnapshot, ["hostile_spawn_frame"] = hostileFrame, ["rng_before"] = rngBefore, ["rng_after"] = Staff012Random(), ["tree"] = hero.tree.Snapshot(),
                    ["stream"] = Path.GetFileName(yml), ["stream_sha256"] = DiagFileHash(yml), ["images"] = images, ["input_policy"] = policy, ["other_class_real_input"] = "UNREACHABLE: ordinary friendly class switch clears level and pool", ["angela3_real_input"] = "UNREACHABLE: no identified Angela3 player release route",
                    ["limits"] = "Real synthetic InputSystem/Game.Update and actual object/quad observation; seeded protected level30 hero, existing wall. Rectangle/enabled state is not alpha/occlusion acceptance, physical input, normal difficulty, a human clear or AAA art. Optional hostile absence is NOT_OBSERVED." };
            } finally {
                // The hooks are removed before the devices, so no callback runs against a device
                // that has already been removed.
                InputSystem.onBeforeUpdate -= Staff017BeforeInput; InputSystem.onAfterUpdate -= Staff014AfterInput;
                staff012Active = staff017Active = false; staff017QueuedAction = null;
                // The inner finally restores the focus policy even if removing a device or calling
                // MakeCurrent throws. The final check records whether the policy was restored.
                try {
                    if (staff012Keyboard != null && staff012Keyboard.added) InputSystem.RemoveDevice(staff012Keyboard);
                    if (staff012Mouse != null && staff012Mouse.added) InputSystem.RemoveDevice(staff012Mouse);
                    staff012Keyboard = null; staff012Mouse = null; staff012Arcs.Clear(); autoAim = null;
                    // The devices captured at the start are made current again, but only if they
                    // are still added.
                    if (keyboard != null && keyboard.added) keyboard.MakeCurrent(); if (mouse != null && mouse.added) mouse.MakeCurrent();
                } finally { settings.backgroundBehavior = background; policy["background_after"] = settings.backgroundBehavior.ToString(); policy["restored"] = settings.backgroundBehavior == background; Check(settings.backgroundBehavior == background, "Staff017 native focus policy restored even after failure"); }
            }
        }

        /// <summary>
        /// One staff012 recipe through the real keyboard/mouse path: Staff012BeforeInput queues the
        /// saved binding of the recipe's action on update 12 (and the Proc follow-ups), and every
        /// sample records the frame, the staff events and the physical state. The receipt joins
        /// staff012Receipts.
        /// </summary>
        IEnumerator DiagStaff012Run(Staff012Recipe recipe) {
            // This gives the same fixed 1/30 second step as DiagStaff017Seq.
            Time.captureFramerate = 30;
            yield return DiagSetup("angela", "staff012_" + recipe.Name, false);
            if (hero == null || world == null) { yield break; }
            Controls.Bot = null; diagBot = null; PcBindings.ResetActive(); hero.tree.level = 30; hero.tree.RememberLevel(30);
            // A negative Core skips the Core setup. Otherwise the Core index is bought CoreRanks
            // times, with each purchase checked.
            if (recipe.Core >= 0) {
                hero.tree.sustained = recipe.Core;
                for (int rank = 0; rank < recipe.CoreRanks; rank++) Check(hero.tree.UpgradeCore(recipe.Core), "Staff012 ordinary Core rank purchase " + recipe.Name);
            }
            // A negative Branch skips the purchase. Otherwise the branch in Row is bought and must
            // end up equipped in the recipe's Slot.
            if (recipe.Branch >= 0) Check(hero.tree.Buy(recipe.Branch, recipe.Row) && hero.tree.EquippedBranch(recipe.Slot) == recipe.Branch, "Staff012 ordinary earned skill purchase and equip " + recipe.Name);
            // The saved assignment moves the action onto the Skill1 control; the scripted press
            // follows the saved binding of whatever control the action now sits on.
            if (recipe.Remap) Check(hero.tree.AssignHudAction(recipe.Action, Act.Skill1) && hero.tree.ControlFor(recipe.Action) == Act.Skill1, "Staff012 saved HUD assignment moves " + recipe.Action + " " + recipe.Name);
            // Non-wall recipes start from the existing diagOrigin. Wall recipes replace it with
            // the wall origin or end the run.
            Vector2 origin = diagOrigin;
            if (recipe.Wall && !Staff012WallOrigin(out origin)) { Check(false, "Staff012 natural early-wall scene unavailable " + recipe.Name); yield break; }
            // Both the facing and the attack facing point west, toward the dummy or the wall.
            hero.Position = origin; hero.facing = hero.attackFacing = Vector2.left; if (companion != null) companion.Teleport(origin); diagOrigin = origin; SnapCamera();
            staff012Recipe = recipe;
            staff012EarlyWallRetires = staff012EventOrdinal = staff012ArcOrdinal = staff012ShotOrdinal = staff012Releases = 0; staff012FirstTicks = 0;
            staff012Shots.Clear(); staff012Origins.Clear(); staff012Arcs.Clear(); staff012Events.Clear(); staff012Targets.Clear();
            // A training dummy stands 160 west, except at the wall; a missing recipe aims east,
            // away from it.
            if (!recipe.Wall) { Foe target = SpawnEnemy("bleed_trooper", origin + Vector2.left * 160f, false); target.practice = true; target.trainingDummy = true; target.maxHp = target.hp = 1000000; staff012Targets.Add(target); }
            // The aim point is 400 units from the origin.
            autoAim = origin + (recipe.Miss ? Vector2.right : Vector2.left) * 400f;
            var keyboard = Keyboard.current; var mouse = Mouse.current; var settings = InputSystem.settings; var background = settings.backgroundBehavior;
            var images = new List<object>(); var releaseSlots = new List<object>(); var rngBefore = Staff012Random();
            int frames = 0; string stream = Path.Combine(OutDir(), "staff012_" + recipe.Name + ".jsonl");
            try {
                settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                // Only staff012Active is set here. The staff017 flag and queued action are left
                // untouched.
                staff012Keyboard = InputSystem.AddDevice<Keyboard>(); staff012Mouse = InputSystem.AddDevice<Mouse>(); staff012Active = true;
                InputSystem.onBeforeUpdate += Staff012BeforeInput; InputSystem.onAfterUpdate += Staff014AfterInput;
                using (var writer = new StreamWriter(stream, false)) {
                    yield return new WaitForEndOfFrame();
                    int startFrame = Time.frameCount;
                    // The loop has no early exit and always runs recipe.Frames samples unless a
                    // yield fails.
                    for (int frameI = 0; frameI < recipe.Frames; frameI++) {
                        diagFrame = frameI; staff012InputFrame = frameI; staff012InputUpdates = 0;
                        staff012Events.Clear(); staff014InputBefore = staff014InputAfter = null; staff012ObservedAction = null;
                        yield return null;
                        bool releaseFrame = diagReleaseActor == hero && diagReleaseEngineFrame == Time.frameCount;
                        if (releaseFrame) { staff012Releases++; releaseSlots.Add(diagReleaseSlot); }
                        // The capture rules match DiagStaff017Seq, except that the frame after a
                        // press and new hostile shots are not included.
                        bool capture = frameI == 0 || staff012ObservedAction.HasValue || releaseFrame || staff012Events.Count > 0 || frameI % 30 == 0;
                        if (capture) yield return DiagShot();
                        else yield return new WaitForEndOfFrame();
                        // The check asserts that exactly one engine frame and one input update
                        // passed since the previous sample.
                        Check(Time.frameCount == startFrame + 1 && staff012InputUpdates == 1, "Staff012 sole genuine automatic Dynamic / Game.Update per sample " + recipe.Name);
                        startFrame = Time.frameCount; frames = frameI + 1;
                        if (staff012ObservedAction.HasValue) Check(Controls.Pressed(staff012ObservedAction.Value), "Staff012 actual semantic press reaches Controls " + recipe.Name);
                        Dictionary<string, object> record = DiagObservation();
                        record["staff012_recipe"] = recipe.Name;
                        record["staff012_queued_action"] = staff012ObservedAction?.ToString();
                        record["staff012_events"] = new List<object>(staff012Events);
                        record["staff012_physical"] = Staff012PhysicalFrame();
                        record["rng"] = Staff012Random(); record["input_updates"] = staff012InputUpdates;
                        record["staff014_input"] = new Dictionary<string, object> { ["before_automatic_update"] = staff014InputBefore, ["after_automatic_update"] = staff014InputAfter };
                        if (capture) {
                            string rel = "angela/" + diagScenario + "/frame_" + frameI.ToString("0000") + ".jpg"; record["image"] = rel; record["image_sha256"] = DiagFileHash(Path.Combine(OutDir(), rel)); images.Add(new Dictionary<string, object> { ["path"] = rel, ["sha256"] = record["image_sha256"] });
                        }
                        writer.WriteLine(Json.Write(record));
                    }
                }
                // At least one release is required, and the first release must come from the
                // recipe's own slot.
                Check(staff012Releases > 0 && releaseSlots.Count > 0 && Convert.ToInt32(releaseSlots[0]) == recipe.Slot, "Staff012 actual committed release of the recipe's own slot " + recipe.Name);
                // The early wall retirement count comes from the shared staff012 handlers, and
                // this check applies only to wall recipes.
                if (recipe.Wall) Check(staff012EarlyWallRetires > 0, "Staff012 shot retires at the existing wall in its first positive update " + recipe.Name);
                // The recorded control is the one the action sits on after any remap, so a
                // remapped recipe reports Skill1.
                staff012Receipts.Add(new Dictionary<string, object> { ["recipe"] = recipe.Name, ["action"] = recipe.Action.ToString(), ["slot"] = recipe.Slot, ["control"] = hero.tree.ControlFor(recipe.Action).ToString(),
                    ["frames"] = frames, ["rate"] = 30, ["releases"] = staff012Releases, ["release_slots"] = releaseSlots, ["first_ticks"] = staff012FirstTicks, ["early_wall_retires"] = staff012EarlyWallRetires,
                    ["rng_before"] = rngBefore, ["rng_after"] = Staff012Random(), ["tree"] = hero.tree.Snapshot(), ["stream"] = Path.GetFileName(stream), ["stream_sha256"] = DiagFileHash(stream), ["images"] = images });
            } finally {
                // The teardown mirrors DiagStaff017Seq, but the focus policy is restored without
                // any policy record or check.
                InputSystem.onBeforeUpdate -= Staff012BeforeInput; InputSystem.onAfterUpdate -= Staff014AfterInput;
                staff012Active = false;
                try {
                    if (staff012Keyboard != null && staff012Keyboard.added) InputSystem.RemoveDevice(staff012Keyboard);
                    if (staff012Mouse != null && staff012Mouse.added) InputSystem.RemoveDevice(staff012Mouse);
                    staff012Keyboard = null; staff012Mouse = null; staff012Arcs.Clear(); autoAim = null;
                    if (keyboard != null && keyboard.added) keyboard.MakeCurrent(); if (mouse != null && mouse.added) mouse.MakeCurrent();
                } finally { settings.backgroundBehavior = background; }
            }
        }
    }
}
