/*
 * Runs one scripted combat diagnostic for a hero and recipe. The coroutine sets up the hero and
 * buys the recipe's branch rows and optional Core ranks, then spawns high-HP bleed_trooper
 * targets. Each frame it rebuilds the bot's input from a schedule keyed to elapsed seconds and
 * fires one-shot API calls through DiagCombatCommand, which logs each call to diagCommands. Hero
 * flags are OR-accumulated frame by frame, and afterwards recipe-specific Checks confirm the
 * expected states appeared and ended. One record is then appended to diagPhases. Capture mode
 * fixes game time at 30 Hz and screenshots every frame; realtime mode runs four wall-clock seconds
 * and records frame deltas.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Dispatches by action name: "CoreAttack" and "BasicAttack" take no argument, and any
        /// other string goes to hero.Cast(index). For those two calls, index is only recorded under
        /// slot_or_core. A rejected call is logged, fails a Check and is returned as false.
        /// </summary>
        bool DiagCombatCommand(string action, int index, double elapsed)
        {
            // Read before the call, so before/after shows only the change made by this single API
            // call.
            float before = hero.resource;
            bool accepted = action == "CoreAttack" ? hero.CoreAttack()
                : action == "BasicAttack" ? hero.BasicAttack()
                : hero.Cast(index);
            diagCommands.Add(new Dictionary<string, object>
            {
                ["hero"] = diagHero,
                ["scenario"] = diagScenario,
                ["frame_before_next_tick"] = diagFrame,
                ["input_clock_seconds"] = elapsed,
                ["action"] = action,
                ["slot_or_core"] = index,
                ["accepted"] = accepted,
                ["resource_before_call"] = before,
                ["resource_after_call"] = hero.resource,
                ["resource_limit"] = "Core debits at real release; this API-call delta is not a complete spend/event count",
                ["core_held_at_call"] = diagBot.held.Contains(Act.Core),
                ["cooldowns_after_call"] = hero.cooldowns.Clone()
            });
            Check(accepted, "extra combat API accepted " + diagHero + "/" + diagScenario + "/" + action);
            return accepted;
        }

        /// <summary>
        /// realtime selects the performance phase (wall clock, no shots) over the capture phase
        /// (fixed 30 Hz with a shot per frame).
        /// </summary>
        IEnumerator DiagCombatRun(string kind, DiagCombatRecipe recipe, bool realtime)
        {
            // A captureFramerate of 30 makes Unity advance game time by 1/30 s per frame whatever
            // the wall time, so samples / 30.0 is the scripted clock; 0 restores normal timing.
            Time.captureFramerate = realtime ? 0 : 30;
            yield return DiagSetup(kind, recipe.name, false);
            // If setup left no hero or world, the run ends with no checks and no phase record.
            if (hero == null || world == null) yield break;
            // Points are read before any purchase; the budget check below expects 29 here.
            int earnedLevel = hero.tree.Points();
            // Buys and equips rows 0 to 3 of the recipe's branch, four purchases in all.
            for (int row = 0; row < 4; row++)
            {
                Check(hero.tree.Buy(recipe.branch, row), "extra combat ordinary branch purchase " + kind + "/" + row);
                hero.tree.Equip(recipe.branch, row);
            }
            // A negative core means no Core; otherwise the Core is made sustained and ranked up
            // twice.
            if (recipe.core >= 0)
            {
                hero.tree.sustained = recipe.core;
                Check(hero.tree.UpgradeCore(recipe.core) && hero.tree.UpgradeCore(recipe.core),
                    "extra combat ordinary Core ranks " + kind + "/" + recipe.core);
                Check(hero.CoreSelected == recipe.core, "extra combat requested Core is actually selected");
            }
            // Runs once, after every purchase and equip, before the budget check and snapshot.
            hero.RecalculateEquipment();
            // The check expects one point per purchase or rank: with a Core, 6 are spent and 23
            // remain; without one, 4 are spent and 25 remain.
            Check(earnedLevel == 29 && hero.tree.Spent() == (recipe.core >= 0 ? 6 : 4)
                  && hero.tree.Points() == 29 - hero.tree.Spent(),
                "extra combat purchases preserve the earned level30 budget");
            Dictionary<string, object> configuration = hero.tree.Snapshot();

            var targets = new List<Foe>();
            if (recipe.guardCounter)
            {
                // godMode is cleared only in the guard-counter branch; other recipes keep whatever
                // DiagSetup set.
                hero.godMode = false;
                Foe counter = SpawnEnemy("bleed_trooper", diagOrigin + Vector2.left * 90f, false);
                counter.practice = true; counter.hp = counter.maxHp = 1000000f;
                targets.Add(counter);
            }
            else
            {
                // Angela gets three targets; every other hero gets one.
                int allotted = kind == "angela" ? 3 : 1;
                for (int i = 0; i < allotted; i++)
                {
                    // Melee heroes and the Codebreaker put every target at 90; others use 210, 275
                    // and 340 for i = 0, 1, 2.
                    float ax = hero.stats.melee || hero.IsCodebreaker ? 90f : 210f + i * 65f;
                    // Vertical offsets are 0 for i = 0, +55 for i = 1 and -55 for i = 2.
                    Foe t = SpawnEnemy("bleed_trooper", diagOrigin + new Vector2(-ax, i == 1 ? 55f : (i == 0 ? 0f : -55f)), false);
                    // practice is false only for the Codebreaker, which the combo check below
                    // requires.
                    t.practice = !hero.IsCodebreaker; t.trainingDummy = true; t.hp = t.maxHp = 1000000f;
                    targets.Add(t);
                }
            }
            DiagRecordSet("bleed_trooper", SpriteLibrary.Get("bleed_trooper"), null);
            // Fails the run early if the combo target is out of blade reach (105 plus its hit
            // radius), out of sight, or not damageable.
            if (recipe.combo)
                Check(Vector2.Distance(hero.Position, targets[0].Position) < 105f + targets[0].HitRadius
                      && world.ClearSight(hero.Position, targets[0].Position)
                      && targets[0].trainingDummy && !targets[0].practice,
                    "Codebreaker combo target has real damageable HP, reachable blade range and sight");
            // Clears input left over from setup. The aim point sits 400 units to the hero's left,
            // the side the targets were offset to from diagOrigin.
            diagBot.pressed.Clear(); diagBot.held.Clear(); diagBot.attack = false; diagBot.move = Vector2.zero;
            autoAim = hero.Position + Vector2.left * 400f;
            // In realtime, 30 settling frames pass before the clock starts.
            if (realtime) yield return Frames(30);
            bool firstIssued = false, coreIssued = false, mechCoreIssued = false, recastIssued = false;
            bool sawChannel = false, sawWard = false, sawMech = false, sawProtocol = false, sawUltimate = false;
            bool sawGuard = false, sawCounter = false, remainedLive = true;
            int contactsBefore = hero.cbConnects, highestCombo = 0;
            float resourceBefore = hero.resource, hpBefore = hero.hp;
            var deltas = new List<double>();
            Dictionary<string, object> memoryBefore = DiagMemory();
            double realStart = Time.realtimeSinceStartupAsDouble;
            int samples = 0;
            // Realtime stops at 4.0 s, so events scheduled at 4.5 s (the Cyclone's rightward leg,
            // Lyra's recast) never happen there. In capture they need more than 135 frames; sample
            // 135 gives 135 / 30 = 4.5 s.
            while (realtime ? Time.realtimeSinceStartupAsDouble - realStart < 4.0
                            : samples < recipe.frames)
            {
                double elapsed = realtime ? Time.realtimeSinceStartupAsDouble - realStart : samples / 30.0;
                diagFrame = samples;
                // Input is rebuilt from scratch each frame, so a held Core is released on the
                // first frame after its window closes.
                diagBot.pressed.Clear(); diagBot.held.Clear(); diagBot.attack = false; diagBot.move = Vector2.zero;
                autoAim = hero.Position + Vector2.left * 400f;
                if (recipe.moving && elapsed < 1.8) diagBot.move = Vector2.left * 0.35f;
                // At 30 Hz, attack is held for samples 12 to 71.
                if (recipe.combo) diagBot.attack = elapsed >= 0.4 && elapsed < 2.4;
                // The Core hold starts on the same frame that the first command below calls
                // CoreAttack.
                if (recipe.core >= 0 && !recipe.guardCyclone && elapsed >= 0.4 && elapsed < 1.6) diagBot.held.Add(Act.Core);
                if (recipe.guardCyclone)
                {
                    // Cyclone holds Core from 1.5 s to 4.5 s, moving left and then right while it
                    // is held.
                    if (elapsed >= 1.5 && elapsed < 4.5) diagBot.held.Add(Act.Core);
                    if (elapsed >= 1.5 && elapsed < 3.0) diagBot.move = Vector2.left * 0.3f;
                    else if (elapsed >= 3.0 && elapsed < 4.5) diagBot.move = Vector2.right * 0.3f;
                }
                if (recipe.slot == 4 && kind != "codebreaker")
                {
                    // Slot-4 ultimates hold attack from 1.4 s until 2.8 s for Lyra or 3.2 s for
                    // the others.
                    diagBot.attack = elapsed >= 1.4 && elapsed < (kind == "lyra" ? 2.8 : 3.2);
                    if (kind == "lyra" && elapsed >= 1.4 && elapsed < 2.4) diagBot.move = Vector2.left * 0.25f;
                }
                // Fires once at 0.4 s, choosing combo, then Cyclone, then Core, then the recipe
                // slot, in that order.
                if (!firstIssued && elapsed >= 0.4 && !recipe.guardCounter)
                {
                    firstIssued = true;
                    if (recipe.combo) DiagCombatCommand("BasicAttack", -1, elapsed);
                    else if (recipe.guardCyclone) DiagCombatCommand("Cast", 1, elapsed);
                    else if (recipe.core >= 0) DiagCombatCommand("CoreAttack", recipe.core, elapsed);
                    else DiagCombatCommand("Cast", recipe.slot, elapsed);
                }
                if (recipe.guardCyclone && !coreIssued && elapsed >= 1.5)
                {
                    coreIssued = true;
                    // Core 3 is the one the Cyclone check later requires to be selected.
                    DiagCombatCommand("CoreAttack", 3, elapsed);
                }
                // Waits for the target's attack windup timer to fall within (0, 0.2] s. If
                // DiagField does not yield a float, no cast fires, firstIssued stays false and the
                // liveness check fails.
                if (recipe.guardCounter && !firstIssued && targets[0].state == FoeState.Attack
                    && DiagField(targets[0], "timer") is float windup && windup <= 0.2f && windup > 0f)
                {
                    firstIssued = true;
                    DiagCombatCommand("Cast", 1, elapsed);
                }
                if (kind == "lyra" && recipe.slot == 4)
                {
                    if (!mechCoreIssued && elapsed >= 3.5)
                    {
                        mechCoreIssued = true;
                        DiagCombatCommand("CoreAttack", hero.CoreSelected, elapsed);
                    }
                    if (!recastIssued && elapsed >= 4.5)
                    {
                        recastIssued = true;
                        DiagCombatCommand("Cast", 4, elapsed);
                    }
                }
                // Lets one normal frame run on these inputs before sampling.
                yield return null;
                // Combined with AND, so a single dead frame or a mode change fails the run.
                remainedLive &= hero != null && !hero.dead && mode == GameMode.Play;
                if (hero == null) break;
                sawChannel |= hero.WhirlwindChanneling;
                sawWard |= hero.wardTime > 0f;
                // The mech sprite set is recorded once, on the first capture frame spent in mech.
                if (hero.InMech && !sawMech && !realtime && DiagField(hero, "sprites") is SpriteSet mechSet) DiagRecordSet("lyra_mech", mechSet, hero);
                sawMech |= hero.InMech; sawProtocol |= hero.InProtocol; sawUltimate |= hero.ultimate != null;
                sawGuard |= hero.Guarding; sawCounter |= DiagField(hero, "cbMove") as string == "counter";
                highestCombo = Mathf.Max(highestCombo, hero.CbCombo);
                if (realtime)
                {
                    // Zero deltas are skipped; values are stored in milliseconds.
                    if (Time.unscaledDeltaTime > 0) deltas.Add(Time.unscaledDeltaTime * 1000.0);
                }
                else
                {
                    // Under captureFramerate the time spent on the shot does not advance game
                    // time.
                    yield return DiagShot();
                }
                samples++;
            }
            // In capture this includes screenshot time, so observed frame rate is reported only
            // for realtime.
            double measured = Time.realtimeSinceStartupAsDouble - realStart;
            diagBot.pressed.Clear(); diagBot.held.Clear(); diagBot.attack = false; diagBot.move = Vector2.zero;
            Check(firstIssued && remainedLive && hero != null, "extra combat issued a real action and remains live " + recipe.name);
            if (hero == null) yield break;
            // Checked with no extra frames, so recovery must finish inside the scheduled run.
            Check(!hero.Busy && !hero.WhirlwindChanneling, "extra combat natural neutral recovery " + recipe.name);
            if (recipe.guardCyclone)
            {
                Check(coreIssued && sawWard && sawChannel && hero.CoreSelected == 3, "extra combat observed real guard plus held Cyclone");
                var whirlwind = hero.GetComponentInChildren<WhirlwindVfx>(true);
                // The search includes inactive children, so the visual is found whether or not it
                // is still active.
                Check(whirlwind != null && !whirlwind.gameObject.activeSelf, "extra combat released Cyclone naturally hides its visual pool");
            }
            if (recipe.combo)
                Check(hero.cbConnects - contactsBefore >= 3 && highestCombo == 2,
                    "extra combat observes connected Codebreaker three-hit combo phases");
            if (recipe.guardCounter)
                Check(sawGuard && sawCounter, "extra combat guard counters a naturally telegraphed frontal enemy attack");
            if (recipe.slot == 4 && kind == "lyra")
                Check(sawMech && mechCoreIssued && recastIssued && !hero.InMech, "extra combat mech fire and Overdrive return to ordinary Lyra naturally");
            if (recipe.slot == 4 && kind == "paladin")
                Check(sawProtocol && !hero.InProtocol, "extra combat Darius Protocol naturally returns to baseline scale");
            if (recipe.slot == 4 && (kind == "angela" || kind == "seltavik"))
                Check(sawUltimate && hero.ultimate == null, "extra combat persistent ultimate naturally ends");
            var actorState = new List<object>();
            foreach (Foe target in targets) actorState.Add(DiagActor(target));
            diagPhases.Add(new Dictionary<string, object>
            {
                ["hero"] = kind,
                ["scenario"] = recipe.name,
                ["phase"] = realtime ? "performance" : "capture",
                ["capture_framerate"] = Time.captureFramerate,
                ["frames"] = samples,
                ["input_schedule_seconds"] = realtime ? measured : samples / 30.0,
                ["measured_realtime_seconds"] = measured,
                ["observed_frames_per_second"] = realtime ? samples / measured : (double?)null,
                ["wall_frame_ms"] = realtime ? DiagStats(deltas) : null,
                ["memory_before"] = memoryBefore,
                ["memory_after"] = DiagMemory(),
                ["configuration"] = configuration,
                ["resource_at_start"] = resourceBefore,
                ["resource_at_end"] = hero.resource,
                ["hp_change"] = hero.hp - hpBefore,
                ["core_choice"] = recipe.core,
                ["slot"] = recipe.slot,
                ["branch"] = recipe.branch,
                ["core_name"] = recipe.core >= 0 ? Hero.CoreOption(kind, recipe.core).name : null,
                ["core_rank"] = recipe.core >= 0 ? hero.tree.CoreRank(recipe.core) : (int?)null,
                ["equipped_skill_name"] = recipe.slot >= 0 ? (SkillTree.RowForSlot(recipe.slot) >= 0
                    ? hero.tree.Title(recipe.branch, SkillTree.RowForSlot(recipe.slot)) : hero.stats.skills[recipe.slot]) : null,
                ["observed_channel"] = sawChannel,
                ["observed_ward"] = sawWard,
                ["observed_mech"] = sawMech,
                ["observed_protocol"] = sawProtocol,
                ["observed_ultimate"] = sawUltimate,
                ["observed_guard"] = sawGuard,
                ["observed_counter"] = sawCounter,
                ["highest_codebreaker_combo"] = highestCombo,
                ["codebreaker_contacts_delta"] = hero.cbConnects - contactsBefore,
                ["target_end_states"] = actorState,
                ["performance_claim"] = realtime,
                ["limits"] = realtime
                    ? "Real wall-clock quiet Core run with no screenshots/frame JSON; wall-frame times are not CPU/GPU work or physical hardware performance."
                    : "Scripted30Hz normal Game.Update capture; artificial high-HP targets and isolated level30 seed. API acceptance and sampled states are not authoritative complete damage/projectile counts, a manual clear or physical-input test.",
                ["state_policy"] = "Production purchases, CoreAttack/Cast/BasicAttack and genuine held input; no manual ticking or resource/cooldown/busy/event-clock resets during the run. Neutral release/recovery retained."
            });
            // Written after the phase record, one line per run and phase.
            Log("ANIMATION_DIAGNOSTIC_COMBAT " + kind + " " + recipe.name + " samples=" + samples
                + " phase=" + (realtime ? "realtime" : "capture"));
        }
    }
}
