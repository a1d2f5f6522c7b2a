/*
 * Runs a frame-locked diagnostic coroutine that drives the hero through a scripted input plan and
 * counts what the live game did on each frame. It fixes the capture framerate and runs setup. For
 * the outgoing case it first buys and equips a skill branch, then it spawns one enemy. On each
 * sample it feeds input from DariusDisruptionPlan009 to diagBot, yields for one engine update,
 * takes a DiagShot, and reads darius009Captured, darius009Damage and darius009Animation. The
 * coroutine clears these before yielding, so they hold only that update's entries. The totals are
 * checked against expectations for the scenario and written to darius009Receipts. The finally
 * block clears the shared darius009 fields and bot input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
        /// <summary>
        /// When incoming is true, a bleed_trooper is spawned to the right of a vulnerable hero.
        /// When it is false, a practice wolf with huge HP is spawned to the left, the hero is in
        /// god mode, and tree rank (1, 0) is bought first. Setting captureFramerate makes each
        /// frame advance by exactly 1/rate seconds, which the per-sample timing check relies on.
        /// </summary>
        private IEnumerator DiagDarius009(int rate, bool incoming) {
                Time.captureFramerate = rate;
                string scenario = incoming ? "darius_hurt_axis_W" : "darius_real_foe_hitpause_W";
                if (DariusDisruptionPlan009.BenchRequested) {
                        yield return DiagDariusBenchSetup009(scenario);
                } else {
                        yield return DiagSetup("paladin", scenario, false);
                }

                // This is the setup gate. On failure it writes a receipt with zero captured frames
                // and stops before any spawn or input, so a failed scene selection never produces
                // partial counts.
                if (hero == null || world == null || darius009Scene == null || (string)darius009Scene["status"] != "initial_clear_scene_selected") {
                        darius009Receipts.Add(new Dictionary<string, object> {
                                ["scenario"] = scenario,
                                ["rate"] = rate,
                                ["status"] = "setup_failed_not_captured",
                                ["captured_frames"] = 0,
                                ["initial_scene"] = darius009Scene,
                                ["failure_policy"] = "No origin reuse, target spawn, input simulation or art acceptance after failed clear selection."
                        });
                        yield break;
                }

                // This runs only in the outgoing case: it buys and equips tree branch 1 in slot 0.
                // The budget check requires that points lost equal spent gained. For example, with
                // 3 points and 0 spent before, and 1 spent after, Points() must return 2.
                if (!incoming) {
                        int pointsBefore = hero.tree.Points();
                        int spentBefore = hero.tree.Spent();
                        Check(hero.tree.Buy(1, 0), "Darius009 ordinary earned rank1 Aegis/Sheltering Strike purchase");
                        hero.tree.Equip(1, 0);
                        hero.RecalculateEquipment();
                        Check(hero.tree.EquippedBranch(0) == 1 && hero.tree.Rank(1, 0) == 1, "Darius009 real equipped Aegis branch retains heavy Cleave without Crusader follow-up Chain");
                        Check(hero.tree.Points() == pointsBefore - (hero.tree.Spent() - spentBefore), "Darius009 preserves ordinary point budget");
                        // This only asserts that the hitstop preference is already positive; the
                        // foe pause counts below depend on it.
                        Check(Prefs.hitstop > 0f, "Darius009 genuine foe hit-pause requires the existing enabled hitstop preference");
                }

                // The spawn is 300 units right of diagOrigin when incoming and 180 units left
                // otherwise. The distance check confirms SpawnEnemy placed the enemy within 0.001
                // of that point, and initialTarget keeps that position for the receipt.
                Vector2 spawn = diagOrigin + (incoming ? new Vector2(300f, 0f) : new Vector2(-180f, 0f));
                darius009Target = SpawnEnemy(incoming ? "bleed_trooper" : "wolf", spawn, false);
                Vector2 initialTarget = darius009Target.Position;
                Check(Vector2.Distance(darius009Target.Position, spawn) < 0.001f, "Darius009 actual spawn preserves validated placement");
                if (!incoming) {
                        // The wolf is flagged as training dummy and practice, and both max and
                        // current HP are set to 1e6, so it survives the whole outgoing run.
                        darius009Target.trainingDummy = true;
                        darius009Target.practice = true;
                        darius009Target.maxHp = darius009Target.hp = 1e+06f;
                }
                // God mode is on only in the outgoing case, so only the incoming run can record
                // hero HP loss.
                hero.godMode = !incoming;

                // The sample count is the scenario's seconds times the rate. For example, 6
                // seconds at rate 30 gives 180 samples.
                int frames = DariusDisruptionPlan009.Seconds(incoming) * rate;
                int heroDamageEvents = 0;
                int neutralHurtEvents = 0;
                int heldBasicHurtEvents = 0;
                int foePauseFrames = 0;
                int fallbackCalls = 0;
                int candidateReentries = 0;
                int crossAxisFrames = 0;
                int basicReleases = 0;
                int slot0Releases = 0;
                int foePauseDamageEvents = 0;
                int foePauseEntries = 0;
                int foePauseReturns = 0;
                // These arrays are indexed by input.Segment, so the plan's segments must stay
                // within 0 to 7 or the increment throws.
                int[] upTravelBySegment = new int[8];
                int[] downTravelBySegment = new int[8];
                int[] fallbackBySegment = new int[8];
                int[] followingCandidateBySegment = new int[8];
                // This holds the previous sample's candidate-sprite state, so only false-to-true
                // transitions count as re-entries.
                bool wasCandidate = false;
                float hpStart = hero.hp;
                // This is the baseline for asserting that each sample advances Time.frameCount by
                // exactly one.
                int lastEngineFrame = Time.frameCount;

                // These shared fields are set before the try so that the finally block always
                // resets darius009Active, even if the loop throws.
                darius009Active = true;
                darius009Incoming = incoming;
                darius009Rate = rate;
                darius009StartTime = Time.time;
                try {
                        for (int sample = 0; sample < frames; sample++) {
                                darius009SampleFrame = sample;
                                // The plan supplies move, Basic-held, the Skill press and the
                                // segment for this sample. held and pressed are cleared first, so
                                // Skill1 is pressed only on samples where the plan sets Skill.
                                var input = DariusDisruptionPlan009.For(sample, rate, incoming);
                                darius009Segment = input.Segment;
                                diagBot.move = input.Move;
                                diagBot.attack = input.Basic;
                                diagBot.held.Clear();
                                diagBot.pressed.Clear();
                                if (input.Skill) {
                                        diagBot.pressed.Add(Act.Skill1);
                                }
                                // Auto-aim is placed 400 units left of the hero on every sample.
                                // The frame root is recorded before the update, so rootDelta
                                // measures only this update's vertical movement.
                                autoAim = hero.Position + Vector2.left * 400f;
                                darius009FrameRoot = hero.Position;
                                // These are cleared before yielding, so after the update they
                                // contain only what that single frame produced.
                                darius009Animation.Clear();
                                darius009Damage.Clear();
                                darius009Entry = null;
                                darius009Captured = null;
                                yield return null;

                                // With captureFramerate set, deltaTime should equal 1/rate to
                                // within 1e-5, and exactly one engine frame should have passed
                                // since the previous sample.
                                Check(Time.frameCount == lastEngineFrame + 1 && Math.Abs(Time.deltaTime - 1f / rate) < 1e-05f, "Darius009 one real engine update per rate sample");
                                lastEngineFrame = Time.frameCount;
                                Check(enabled && mode == GameMode.Play && CombatReady && !hero.dead && Controls.Bot == diagBot, "Darius009 real ready Game/input owner");
                                // DiagShot is awaited before darius009Captured is read. If nothing
                                // was captured, the check fails and all counters skip this sample,
                                // but diagFrame still advances.
                                yield return DiagShot();

                                Dictionary<string, object> captured = darius009Captured;
                                Check(captured != null, "Darius009 photographed actual disruption state");
                                if (captured != null) {
                                        // Any vertical root change above 0.001 counts as a
                                        // cross-axis frame. Up or down travel counts only when the
                                        // commanded Y sign matches the actual movement; for
                                        // example, Move.y = 1 with the root rising counts toward
                                        // up travel for that segment.
                                        float rootDelta = hero.Position.y - darius009FrameRoot.y;
                                        if (Mathf.Abs(rootDelta) > 0.001f) {
                                                crossAxisFrames++;
                                        }
                                        if (input.Move.y > 0f && rootDelta > 0.001f) {
                                                upTravelBySegment[input.Segment]++;
                                        }
                                        if (input.Move.y < 0f && rootDelta < -0.001f) {
                                                downTravelBySegment[input.Segment]++;
                                        }
                                        // This counts samples where the target's impactPause is
                                        // still positive at the end of the frame.
                                        if (darius009Target.impactPause > 0f) {
                                                foePauseFrames++;
                                        }

                                        // A target damage entry counts only if it had positive HP
                                        // loss and a positive impact pause afterwards. Hero
                                        // entries with positive HP loss are split by whether Basic
                                        // was held when the damage landed.
                                        foreach (object entry in darius009Damage) {
                                                var damage = (Dictionary<string, object>)entry;
                                                if ((string)damage["actor"] == "target" && Convert.ToSingle(damage["actual_hp_loss_before_practice_restore"]) > 0f && Convert.ToSingle(damage["impact_pause_after_damage"]) > 0f) {
                                                        foePauseDamageEvents++;
                                                }
                                                if ((string)damage["actor"] == "hero" && Convert.ToSingle(damage["actual_hp_loss_before_practice_restore"]) > 0f) {
                                                        heroDamageEvents++;
                                                        if (Convert.ToBoolean(damage["hero_basic_held_at_damage"])) {
                                                                heldBasicHurtEvents++;
                                                        } else {
                                                                neutralHurtEvents++;
                                                        }
                                                }
                                        }

                                        // candidate is a rising-edge flag on whether the hero's
                                        // body sprite is a preview frame. The first appearance
                                        // also counts as a re-entry, which is why the checks below
                                        // require more than one.
                                        SpriteRenderer body = DiagField(hero, "body") as SpriteRenderer;
                                        bool candidate = AnimationDariusPreview004.IsFrame(body?.sprite);
                                        if (candidate && !wasCandidate) {
                                                candidateReentries++;
                                        }
                                        wasCandidate = candidate;

                                        // Target entries give pause entries (entry stage with a
                                        // positive pause) and pause returns. Hero sample entries
                                        // count a fallback whenever the candidate is not visible.
                                        // The per-segment fallback also requires a vertical
                                        // command above 0.1 and an incompatible travel flag.
                                        // Visible samples in segments 4 and 6 are tallied as
                                        // following-W candidates.
                                        foreach (object entry in darius009Animation) {
                                                var animation = (Dictionary<string, object>)entry;
                                                if ((string)animation["actor"] == "target") {
                                                        if ((string)animation["stage"] == "entry" && Convert.ToSingle(animation["impact_pause"]) > 0f) {
                                                                foePauseEntries++;
                                                        }
                                                        if ((string)animation["stage"] == "impact_pause_return") {
                                                                foePauseReturns++;
                                                        }
                                                } else if ((string)animation["stage"] == "sample") {
                                                        bool visible = Convert.ToBoolean(animation["candidate_visible"]);
                                                        if (!visible) {
                                                                fallbackCalls++;
                                                        }
                                                        if (Mathf.Abs(input.Move.y) > 0.1f && !Convert.ToBoolean(animation["travel_compatible"]) && !visible) {
                                                                fallbackBySegment[input.Segment]++;
                                                        }
                                                        if ((input.Segment == 4 || input.Segment == 6) && visible) {
                                                                followingCandidateBySegment[input.Segment]++;
                                                        }
                                                        // This applies only when the hero released a Basic
                                                        // (slot -1) on this very engine frame while the
                                                        // candidate was visible. It then requires a
                                                        // canonical time of 0.12 (within 1e-5) and that
                                                        // body, outline and shadow all report surface main
                                                        // textures.
                                                        if (visible && hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount && diagReleaseSlot == -1) {
                                                                var release = animation["candidate"] as Dictionary<string, object>;
                                                                Check(release != null && Math.Abs(Convert.ToDouble(release["canonical_time"]) - 0.12) < 1e-05, "Darius009 genuine visible positive release sample retains canonical contact .12");
                                                                Check(release != null && Convert.ToBoolean(release["body_maintex_is_surface"]) && Convert.ToBoolean(release["outline_maintex_is_surface"]) && Convert.ToBoolean(release["shadow_maintex_is_surface"]), "Darius009 visible release binds body, outline and shadow to one actual surface");
                                                        }
                                                }
                                        }

                                        // A release counts only when the actor and engine frame
                                        // both match this update, so a release record left from an
                                        // earlier frame is not counted again. Slot -1 is Basic and
                                        // slot 0 is the equipped skill.
                                        if (hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount) {
                                                if (diagReleaseSlot == -1) {
                                                        basicReleases++;
                                                }
                                                if (diagReleaseSlot == 0) {
                                                        slot0Releases++;
                                                }
                                        }
                                }
                                // This increments on every sample, captured or not, and the
                                // receipt reports it as frames.
                                diagFrame++;
                        }

                        // In the incoming run, segments 3 and 5 are expected to carry the up and
                        // down commands. When no preview is requested, the fallback checks pass
                        // trivially because of the short-circuit.
                        if (incoming) {
                                Check(heroDamageEvents > 0 && neutralHurtEvents > 0 && heldBasicHurtEvents > 0, "Darius009 genuine hostile damage reaches both neutral and held Basic");
                                Check(hero.hp < hpStart && crossAxisFrames > 0, "Darius009 actual HP loss and cross-axis travel observed");
                                Check(upTravelBySegment[3] > 0 && downTravelBySegment[5] > 0, "Darius009 each commanded Y/diagonal segment travels in its actual direction");
                                Check(!AnimationDariusPreview004.Requested || (fallbackCalls > 0 && candidateReentries > 1), "Darius009 modern hurt/axis fallback and real re-entry observed");
                                Check(!AnimationDariusPreview004.Requested || (fallbackBySegment[3] > 0 && fallbackBySegment[5] > 0 && followingCandidateBySegment[4] > 0 && followingCandidateBySegment[6] > 0), "Darius009 each real cross-axis segment falls back and following W segment visibly re-enters");
                        } else {
                                // The outgoing run requires exactly one slot 0 release and at
                                // least one frame with a positive target pause.
                                Check(slot0Releases == 1 && foePauseFrames > 0, "Darius009 real Aegis/Sheltering Strike creates nonplayer heavy impact pause");
                                Check(foePauseDamageEvents > 0 && foePauseEntries > 0 && foePauseReturns > 0, "Darius009 real target damage enters and returns through production animation hit-pause");
                                Check(!AnimationDariusPreview004.Requested || candidateReentries > 1, "Darius009 candidate returns after real nonBasic skill");
                        }
                        // Both scenarios require at least one observed Basic release.
                        Check(basicReleases > 0, "Darius009 genuine ordinary Basic releases observed");

                        // The receipt records the totals, the per-segment arrays and the last
                        // captured state. The bench plan label is chosen only when the run is
                        // incoming and the bench was requested, so an outgoing run is always
                        // labelled with the original plan.
                        darius009Receipts.Add(new Dictionary<string, object> {
                                ["scenario"] = scenario,
                                ["rate"] = rate,
                                ["seconds"] = (double)frames / rate,
                                ["frames"] = diagFrame,
                                ["input_plan"] = incoming && DariusDisruptionPlan009.BenchRequested ? "dedicated_bench_revision04_2sneutral_3sBasic_11s" : "original_revision02_8sIncoming_6sWolf",
                                ["initial_scene"] = darius009Scene,
                                ["actual_initial_target"] = DiagVector(initialTarget),
                                ["hp_start"] = hpStart,
                                ["hp_end"] = hero.hp,
                                ["genuine_hero_damage_events"] = heroDamageEvents,
                                ["neutral_hurt_events"] = neutralHurtEvents,
                                ["held_basic_hurt_events"] = heldBasicHurtEvents,
                                ["foe_positive_impact_pause_EOF_frames"] = foePauseFrames,
                                ["foe_positive_pause_real_damage_events"] = foePauseDamageEvents,
                                ["foe_positive_pause_animation_entries"] = foePauseEntries,
                                ["foe_animation_pause_returns"] = foePauseReturns,
                                ["equipped_slot0_branch"] = hero.tree.EquippedBranch(0),
                                ["sample_baseline_fallback_calls"] = fallbackCalls,
                                ["candidate_reentries"] = candidateReentries,
                                ["cross_axis_root_frames"] = crossAxisFrames,
                                ["actual_basic_releases"] = basicReleases,
                                ["actual_slot0_releases"] = slot0Releases,
                                ["commanded_up_actual_travel_by_segment"] = upTravelBySegment,
                                ["commanded_down_actual_travel_by_segment"] = downTravelBySegment,
                                ["actual_cross_axis_sample_fallback_by_segment"] = fallbackBySegment,
                                ["following_W_candidate_samples_by_segment"] = followingCandidateBySegment,
                                ["existing_hitstop_preference"] = Prefs.hitstop,
                                ["final_photographed_state"] = darius009Captured,
                                ["player_impact_pause_contract"] = "No production positive player assignment exists. This fixture never forces it; target pause is a separate nonplayer observation.",
                                ["clock_policy"] = "Actual BotInput + Game.Update; initial actors/earned skill only. No direct Tick/Cast/BasicAttack, damage calls, pose/clock/pause forcing or per-frame actor repositioning.",
                                ["acceptance_limit"] = "Owner/physics/event-order evidence only. Normal original sequences must establish visible boot/hand/armor continuity; mathematical source points or opaque proxy geometry do not."
                        });
                } finally {
                        // An iterator's finally block runs after the loop finishes and also on an
                        // exception or early disposal. That returns the bot to neutral input and
                        // drops the target reference, so later frames do not act on this run's
                        // state.
                        darius009Active = false;
                        diagBot.move = Vector2.zero;
                        diagBot.attack = false;
                        diagBot.held.Clear();
                        diagBot.pressed.Clear();
                        darius009Target = null;
                }
        }
}
}
