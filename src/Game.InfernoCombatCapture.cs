/*
 * Runs two jobs for the game. The first handles Inferno chapter clears, the one-time mastery loot
 * claim and the mastery cosmetic toggle. Each of these snapshots prefs before changing anything
 * and restores the snapshot if SaveLoadout reports a failed save. The second is a diagnostic
 * combat collector. It drives the hero with a scripted bot each frame, logs hero actions, damage
 * and portal entries as JSON lines, and builds per-frame observation dictionaries. It also
 * compares builds as canonical JSON, reads Unity's random state, and guards an earned-load fixture
 * against touching protected save files. Its shared fields (ngInput002, ngPath002, stuck and path
 * clocks) carry state between frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the clear was recorded and saved. While farming, it defers to
        /// FinishCampaignFarm and reports whether farming has stopped. Outside Inferno it does
        /// nothing and returns false. Prefs and replayObservedSeconds are captured before any
        /// change, so a failed save at the end can roll both back.
        /// </summary>
        private bool OnReplayChapterCleared(int chapterIndex, bool farming)
        {
            // FinishCampaignFarm(true) may leave farming running, in which case the caller gets
            // false.
            if (farming) { FinishCampaignFarm(true); return !FarmingActive; }
            if (!CampaignProgression.IsInferno(chosen)) return false;
            var prefsSnapshot = CampaignProgression.CapturePrefs();
            float observedSnapshot = replayObservedSeconds;
            var record = CampaignProgression.Record(chosen);
            CampaignProgression.RecordInfernoChapter(chosen, chapterIndex);
            var claims = J.Obj(record, "claims");
            string claimKey = "inferno-chapter:" + chapterIndex;
            // Materials are granted once per chapter because the claim key is set right after.
            // Chapter 3 gives 20 + 3 * 4 = 32.
            if (!J.B(claims, claimKey, false)) { EndgameAccount.Materials += 20 + chapterIndex * 4; claims[claimKey] = true; }
            var observations = J.Get(record, "observations") as List<object>;
            if (observations == null) record["observations"] = observations = new List<object>();
            // Records the active seconds before the next line zeroes them, so each observation
            // keeps the time spent on its own chapter.
            observations.Add(new Dictionary<string, object> { ["chapter"] = chapterIndex, ["active_seconds"] = replayObservedSeconds, ["automated"] = automated });
            replayObservedSeconds = 0f; record["observed_seconds"] = 0f;
            // The mastery emblem, pending first reward and cosmetic are set only on the first
            // clear that finds the hero in the InfernoEndgame state. The inferno-first-clear claim
            // stops them from being granted again.
            if (CampaignProgression.State(chosen) == CampaignState.InfernoEndgame && !J.B(claims, "inferno-first-clear", false))
            { record["mastery_emblem"] = true; record["first_reward_pending"] = true; record["mastery_cosmetic"] = "inferno_mastery_" + chosen; claims["inferno-first-clear"] = true; }
            // Chapters below 5 move prefs to the next chapter, so clearing chapter 2 sets stage 3.
            // They also reset the encounter, mission, story and story line, and leave a pending
            // debrief. Chapter 5 and above clear any pending debrief instead.
            if (chapterIndex < 5) { Prefs.stage = chapterIndex + 1; Prefs.encounter = 0; Prefs.districtMission = Prefs.pendingStory = ""; Prefs.storyLine = 0; record["pending_debrief"] = chapterIndex; }
            else record.Remove("pending_debrief");
            SaveLoadout(true);
            // On a failed save, only the prefs snapshot and the observed-seconds counter are
            // restored, and the player is asked to retry by re-entering the exit.
            if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(prefsSnapshot); replayObservedSeconds = observedSnapshot; Toast("Chapter rewards could not be saved. Re-enter the exit to retry safely."); return false; }
            return true;
        }

        /// <summary>
        /// Grants the first Inferno reward as one set piece the player picks. The checks in order
        /// are: the campaign transition gate, an Inferno hero with inferno_complete set, and
        /// first_reward_pending still true. setId must match the id of one of the hero's sets. kind
        /// must be a known item that no other class owns and that uses the head, body, hands, feet
        /// or belt slot.
        /// </summary>
        public bool ClaimInfernoLoot(string setId, string kind)
        {
            string phase; if (!CampaignTransitionSafe(out phase)) { Toast(phase); return false; }
            var record = CampaignProgression.Record(chosen);
            if (!CampaignProgression.IsInferno(chosen) || !J.B(record, "inferno_complete", false) || !J.B(record, "first_reward_pending", false)) return false;
            // The loop does not stop early. valid ends up true if any set id matches.
            bool valid = false; foreach (var set in EndgameLoot.SetsFor(chosen)) valid |= J.S(set, "id", "") == setId;
            if (!valid || !ItemCatalog.Types.ContainsKey(kind) || (ItemCatalog.Owner(kind).Length > 0 && ItemCatalog.Owner(kind) != chosen) || !(ItemCatalog.Types[kind].slot == "head" || ItemCatalog.Types[kind].slot == "body" || ItemCatalog.Types[kind].slot == "hands" || ItemCatalog.Types[kind].slot == "feet" || ItemCatalog.Types[kind].slot == "belt")) return false;
            // Both prefs and the Unity random state are captured, so a failed save leaves the next
            // attempt starting from the same random state.
            var prefsSnapshot = CampaignProgression.CapturePrefs(); var rngSnapshot = UnityEngine.Random.state;
            var piece = EndgameLoot.SetPiece(kind, chosen, setId, 4);
            EndgameAccount.Deposit(piece);
            // Clearing first_reward_pending makes later claims fail the check above, so the reward
            // can be taken only once per saved success.
            record["first_reward_pending"] = false; record["first_reward_item_uid"] = piece.uid;
            SaveLoadout(true);
            if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(prefsSnapshot); UnityEngine.Random.state = rngSnapshot; Toast("Reward could not be saved; your choice is still available."); return false; }
            Toast("INFERNO MASTERY / Your chosen Tier 0 Mythic is secured in the vault."); return true;
        }

        /// <summary>
        /// Flips mastery_hidden, which defaults to false, so the first call hides the cosmetic.
        /// Needs the earned mastery, and reverts the flip if the save fails.
        /// </summary>
        public bool ToggleInfernoMasteryCosmetic()
        {
            string phase; if (!CampaignTransitionSafe(out phase)) { Toast(phase); return false; }
            if (!InfernoMastery001.Earned(chosen)) return false;
            var snapshot = CampaignProgression.CapturePrefs(); var record = CampaignProgression.Record(chosen);
            record["mastery_hidden"] = !J.B(record, "mastery_hidden", false); SaveLoadout(true);
            if (!Prefs.LastSaveSucceeded) { CampaignProgression.RestorePrefs(snapshot); Toast("Appearance could not be saved; your previous choice remains."); return false; }
            return true;
        }
        /// <summary>
        /// Keeps at most 32 cleanup errors. It swallows any exception from recording the error or
        /// from Check, so a failing step never stops the rest of NgCollectorClose018.
        /// </summary>
        private void NgCollectorCleanupFailure018(string phase, Exception error)
        {
            try { if (ngCollectorCleanupErrors018.Count < 32) ngCollectorCleanupErrors018.Add(new Dictionary<string, object> { ["phase"] = phase, ["exception"] = error.ToString() }); } catch { }
            try { Check(false, "NG collector cleanup " + phase); } catch { }
        }
        /// <summary>
        /// Each teardown step sits in its own try, so one throwing step is logged and the next step
        /// still runs. Mode, dirty flag and farming are set before the steps and again in the
        /// finally, so nothing a step triggers can leave them changed.
        /// </summary>
        private void NgCollectorClose018()
        {
            mode = GameMode.Menu; saveDirty = false; FarmingActive = false;
            // The roster input is set to neutral only when the bot input object exists.
            try { if (ngInput002 != null) NgEchoRosterNeutral010(); } catch (Exception e) { NgCollectorCleanupFailure018("neutral input", e); }
            try { CampaignEchoScreen001.Active?.Close(false); } catch (Exception e) { NgCollectorCleanupFailure018("Echo UI", e); }
            try { CloseInventory(); } catch (Exception e) { NgCollectorCleanupFailure018("inventory UI", e); }
            try { if (levelRoot != null) levelRoot.gameObject.SetActive(false); } catch (Exception e) { NgCollectorCleanupFailure018("deactivate level", e); }
            try { ClearLevel(); } catch (Exception e) { NgCollectorCleanupFailure018("ClearLevel", e); }
            try { if (menus != null) menus.Clear(); } catch (Exception e) { NgCollectorCleanupFailure018("menu UI", e); }
            finally {
                hero = null; world = null; companion = null; mode = GameMode.Menu; saveDirty = false; FarmingActive = false;
            }
        }
        /// <summary>
        /// True only for the live finale hand-off in stage 5. This needs the diagnostic collector
        /// on, play mode, a living hero and world, and a living finale boss owned by this game with
        /// finaleNext at 0 or above.
        /// </summary>
        private bool NgAuthoredTransition018()
        {
            return ngCombat002 && mode == GameMode.Play && stage == 5 && hero != null && !hero.dead && world != null && boss != null && !boss.dead && boss.game == this && boss.IsFinale && boss.finaleNext >= 0;
        }
        /// <summary>
        /// Tier and next are reported only for a finale boss. The remaining delay is read only
        /// while the transition is active, and is otherwise null.
        /// </summary>
        private object NgAuthoredTransitionSample018()
        {
            bool active = NgAuthoredTransition018();
            return new Dictionary<string, object> { ["active_owned_live_finale_transition"] = active, ["tier"] = boss != null && boss.IsFinale ? (object)boss.finaleTier : null, ["next"] = boss != null && boss.IsFinale ? (object)boss.finaleNext : null, ["remaining_seconds_read_only"] = active ? DiagField(boss, "finaleDelay") : null, ["displacement_stall_seconds"] = ngStuckClock002, ["policy"] = "Only the actual owned active finale transition suspends/resets diagnostic displacement stall. Active/capture/outer deadlines and production timers/forms/HP are unchanged." };
        }
        /// <summary>
        /// Counts update ticks and sums both the scaled and raw delta. The observer later compares
        /// these against its expected tick counts.
        /// </summary>
        private void DiagnosticNgCampaignUpdate002(float dt, float rawDt)
        {
            if (!ngCombat002) return;
            ngTicks002++; ngWorldSeconds002 += dt; ngRawSeconds002 += rawDt;
        }
        /// <summary>
        /// Counts only the controlled hero's releases. The Echo observe and roster hooks run before
        /// the event is written.
        /// </summary>
        internal void DiagnosticNgCampaignRelease002(Hero actor, int slot, Vector2 direction, float power)
        {
            if (!ngCombat002 || actor != hero) return;
            ngReleases002++; NgEchoObserveCoreRelease007(actor, slot); NgEchoRosterCoreRelease010(actor, slot);
            NgCombatEvent002("real_action_release", new Dictionary<string, object> { ["semantic_slot"] = slot, ["direction"] = DiagVector(direction), ["captured_power"] = power, ["actor_at_release_before_dispatch"] = DiagActor(actor) });
        }
        /// <summary>
        /// Logs only a real HP drop. If before is at or below the current hp, nothing is written,
        /// so before 100 and hp 92 logs one loss while before 92 and hp 92 logs none.
        /// </summary>
        internal void DiagnosticNgCampaignDamage002(Hero actor, float before, Vector2 origin, string type)
        {
            if (!ngCombat002 || actor != hero || before <= actor.hp) return;
            ngDamage002++; NgCombatEvent002("real_hero_hp_loss", new Dictionary<string, object> { ["before"] = before, ["after"] = actor.hp, ["physical_origin"] = DiagVector(origin), ["damage_type"] = type });
        }
        private void DiagnosticNgCampaignPortal002()
        {
            if (!ngCombat002) return; ngPortals002++;
            NgCombatEvent002("production_portal_entry", new Dictionary<string, object> { ["stage"] = stage, ["encounter"] = encounter, ["beats"] = beats.Count, ["boss_defeated"] = bossDefeated, ["enemies_alive"] = Enemies().Count });
        }
        /// <summary>
        /// Changes the caller's dictionary in place, adding the name, frame, next capture index
        /// (last capture + 1) and world seconds so far. With no open writer the event is dropped.
        /// </summary>
        private void NgCombatEvent002(string name, Dictionary<string, object> value)
        {
            value["name"] = name; value["engine_frame"] = Time.frameCount; value["next_capture_index"] = ngLastCapture002 + 1;
            value["completed_world_update_seconds_before_observer"] = ngWorldSeconds002;
            ngEvents002?.WriteLine(Json.Write(value));
        }
        /// <summary>
        /// Runs only in dynamic input updates. It queues an Enter-down keyboard state when
        /// ngMenuEnter002 is set and an empty state otherwise, which releases the key on the next
        /// frame.
        /// </summary>
        private void NgCombatMenuInput002()
        {
            if (!ngCombat002 || ngMenuKeyboard002 == null || InputState.currentUpdateType != InputUpdateType.Dynamic) return;
            ngMenuKeyboard002.MakeCurrent();
            InputSystem.QueueStateEvent(ngMenuKeyboard002, ngMenuEnter002 ? new KeyboardState(Key.Enter) : default(KeyboardState));
        }
        private System.Collections.IEnumerator NgCampaignCombatCapture002()
        {
            // The collector alone drives the live run (ngCombat002, ngTicks002, ngFrame002), writes
            // its report and quits with its result, so the sampling below never shares its frames.
            yield return CampaignNgCombatObserve002();
            yield break;
            for (ngFrame002 = 0; ngFrame002 < NgCombatFrames002; ngFrame002++)
            {
                int expectedTicks = Mathf.Min(6 * (ngFrame002 + 1), NgCombatFrames002 * 6);
                int safety = 0;
                while (ngTicks002 < expectedTicks && safety++ < 120000) yield return null;
                if (ngTicks002 != expectedTicks) { Check(false, "NG campaign capture reached closed update " + expectedTicks + " at observed frame " + ngTicks002); yield break; }
                ngLastCapture002 = ngFrame002;
                string route = mode == GameMode.Menu ? "menu" : CampaignProgression.IsInferno(chosen) ? "inferno" : GameData.OverclockActive(chosen) ? "overclock" : "standard";
                var observation = NgCombatObservation002(route);
                ngObservations002.Add(Json.Write(observation)); ngObservationValues002.Add(observation);
            }
            ngCaptured002 = true;
        }
        /// <summary>
        /// Rebuilds the bot input from scratch each call. It outputs move, attack, pressed, held,
        /// autoAim and the mini-arena flag, which are later written into observations. Outside play
        /// or dead modes it taps Enter on every 15th frame to advance menus.
        /// </summary>
        private void NgCombatThink002()
        {
            ngInput002.move = Vector2.zero; ngInput002.attack = false; ngMiniArenaApproach009 = false;
            ngInput002.pressed.Clear(); ngInput002.held.Clear(); autoAim = null;
            ngMenuEnter002 = mode != GameMode.Play && mode != GameMode.Dead && ngFrame002 % 15 == 0;
            if (mode != GameMode.Play || hero == null || hero.dead || world == null) return;
            // Drinks below 42% HP. With maxHp 200, that means below 84 while a potion remains.
            if (hero.hp < hero.maxHp * 0.42f && hero.potions > 0) ngInput002.pressed.Add(Act.Potion);
            Foe target = null; float distance = 700f;
            // Picks the nearest foe within 700 units that the hero has clear sight to.
            foreach (var foe in Enemies()) { float d = Vector2.Distance(hero.Position, foe.Position); if (d < distance && world.ClearSight(hero.Position, foe.Position)) { distance = d; target = foe; } }
            if (target != null)
            {
                // A kit mini-boss whose arena is not locked is only approached, not attacked, and
                // the mini-arena flag records that.
                if (target.IsKitMiniBoss && !target.ArenaLocked)
                {
                    autoAim = target.Position; ngInput002.move = NgCombatPath002(target.Position); ngMiniArenaApproach009 = true;
                }
                else
                {
                    autoAim = target.Position; ngInput002.attack = true;
                    // Tries the skill slots in class order and presses the first one that is
                    // unlocked, off cooldown and affordable. Slot 4 costs nothing inside Mech or
                    // Protocol. It maps to Act 6 and the other slots map to 2 + slot, so slot 3
                    // becomes Act 5.
                    int[] order = hero.stats.melee ? new[] { 4, 1, 0, 3 } : new[] { 0, 1, 3, 4 };
                    foreach (int slot in order)
                        if (Hero.SkillUnlocked(hero.level, slot) && hero.cooldowns[slot] <= 0 && hero.resource >= (slot == 4 && (hero.InMech || hero.InProtocol) ? 0 : hero.stats.costs[slot])) { ngInput002.pressed.Add((Act)(slot == 4 ? 6 : 2 + slot)); break; }
                    // Presses Core when resource is above 75 and no skill is buffered. A paladin
                    // within 170 units also holds it.
                    if (hero.CoreUnlocked && hero.resource > 75f && hero.BufferedSkill < 0) { ngInput002.pressed.Add(Act.Core); if (hero.kind == "paladin" && distance < 170f) ngInput002.held.Add(Act.Core); }
                    Vector2 dir = (target.Position - hero.Position).normalized;
                    // Melee closes in beyond 75 plus the target's hit radius. Ranged backs off
                    // under 170 units, moving away with a 0.6 sideways lean, and falls back to
                    // either perpendicular if 60 units ahead is not walkable. Ranged closes in
                    // again beyond 430 units.
                    if (hero.stats.melee) { if (distance > 75f + target.HitRadius || (target.IsKitMiniBoss && !target.ArenaLocked)) ngInput002.move = NgCombatPath002(target.Position); }
                    else if (distance < 170f) { Vector2 away = (-dir + V.Orthogonal(dir) * 0.6f).normalized; if (!world.Walkable(hero.Position + away * 60f)) away = V.Orthogonal(dir); if (!world.Walkable(hero.Position + away * 60f)) away = -V.Orthogonal(dir); ngInput002.move = away; }
                    else if (distance > 430f) ngInput002.move = NgCombatPath002(target.Position);
                }
            }
            else
            {
                // With no visible target, the goal priority is: an unopened mission pickup, then
                // the nearest enemy during an active encounter, then the portal once every beat is
                // done, and otherwise the objective. The bot stops within 30 units.
                if (NearInteractable() != null) ngInput002.pressed.Add(Act.Interact);
                Vector2 goal = ObjectivePosition(); Pickup mission = pickups.Find(p => p != null && !p.opened && p.kind == "mission"); Pickup portal = PortalPickup(); Foe nearest = null;
                if (encounterActive) foreach (var foe in Enemies()) if (nearest == null || (foe.Position - hero.Position).sqrMagnitude < (nearest.Position - hero.Position).sqrMagnitude) nearest = foe;
                if (mission != null) goal = mission.Position; else if (nearest != null) goal = nearest.Position; else if (encounter >= beats.Count && portal != null) goal = portal.Position;
                ngInput002.move = Vector2.Distance(hero.Position, goal) > 30f ? NgCombatPath002(goal) : Vector2.zero;
            }
            // In stage 0 traverse beats, the objective overrides every other goal. The bot paths
            // until it is within 90 units with clear sight.
            if (stage == 0 && Beat != null && J.S(Beat, "role", "") == "traverse") { Vector2 goal = ObjectivePosition(); ngInput002.move = Vector2.Distance(hero.Position, goal) > 90f || !world.ClearSight(hero.Position, goal) ? NgCombatPath002(goal) : Vector2.zero; }
            Vector2 hazard = Vector2.zero;
            // Each hostile zone within its radius + 24 pushes the hero outward, weighted by how
            // far inside it is. A zone of radius 50 at 60 units pushes with weight 14.
            foreach (var zone in zones) if (zone != null && zone.hostile) { Vector2 away = hero.Position - (Vector2)zone.transform.position; if (away.magnitude < zone.radius + 24f) hazard += away.normalized * (zone.radius + 24f - away.magnitude); }
            // A strong enough hazard keeps only 0.3 of the intended move before normalising.
            if (hazard.sqrMagnitude > 1f) ngInput002.move = (ngInput002.move * 0.3f + hazard.normalized).normalized;
            bool finalePressure = NgCombatFinaleInput014();
            NgEchoRosterInput010(target, distance, hazard.sqrMagnitude>1f || finalePressure);
            NgCombatWalkingTactics016(target);
            // The stuck clock resets during the finale transition, when the bot is idle, or once
            // the hero moves more than 40 units from the anchor. Otherwise it grows by BotStep.
            if (NgAuthoredTransition018() || ngInput002.move.sqrMagnitude < 0.01f || Vector2.Distance(hero.Position, ngStuckAnchor002) > 40f) { ngStuckAnchor002 = hero.Position; ngStuckClock002 = 0f; }
            else ngStuckClock002 += BotStep;
            // After 3 stuck seconds without finale pressure or walking tactics, the bot sidesteps.
            // The side flips every 45 frames, or at once if 40 units that way is not walkable, and
            // the path is cleared to force a replan.
            if (ngStuckClock002 > 3f && !finalePressure && ngWalkingReason016=="inactive") { Vector2 side = V.Orthogonal(ngInput002.move) * ((ngFrame002 / 45) % 2 == 0 ? 1f : -1f); if (!world.Walkable(hero.Position + side * 40f)) side = -side; ngInput002.move = (side + ngInput002.move * .3f).normalized; ngPath002.Clear(); }
        }
        /// <summary>
        /// Replans every 0.3 s, when the goal shifts more than 50 units (2500 squared), or when the
        /// path is empty. A goal within 2 units of the objective uses the forward objective route.
        /// Waypoints within 26 units are dropped, but the last one is kept, and the result is the
        /// unit direction to the next point.
        /// </summary>
        private Vector2 NgCombatPath002(Vector2 goal)
        {
            ngPathClock002 -= BotStep;
            if (ngPathClock002 <= 0f || (ngGoal002-goal).sqrMagnitude>2500f || ngPath002.Count==0) { ngPathClock002 = .3f; ngGoal002=goal; ngPath002 = (goal-ObjectivePosition()).sqrMagnitude<4f?ForwardObjectiveRoute(hero.Position,goal):world.FindPath(hero.Position,goal,true); }
            while (ngPath002.Count > 1 && Vector2.Distance(hero.Position,ngPath002[0]) < 26f) ngPath002.RemoveAt(0);
            return ((ngPath002.Count > 0 ? ngPath002[0] : goal) - hero.Position).normalized;
        }
        /// <summary>
        /// Builds one frame's full state. The elapsed time assumes 30 captures per second, so index
        /// 59 gives 2.0 s. Projectile fields are read through DiagField, and the random words come
        /// from NgCombatRandom002, which may throw.
        /// </summary>
        private Dictionary<string, object> NgCombatObservation002(string route)
        {
            List<object> enemies = new List<object>(); foreach (var foe in foes) if (foe != null) enemies.Add(DiagActor(foe));
            List<object> projectileList = new List<object>(); foreach (var p in projectiles) if (p != null && p.active) projectileList.Add(new Dictionary<string, object> { ["instance"] = p.GetEntityId().ToString(), ["hostile"] = p.Hostile, ["position"] = DiagVector(p.transform.position), ["age"] = DiagField(p,"age"), ["source"] = DiagField(p,"source"), ["contacts"] = DiagField(p,"contactCount"), ["direction"] = DiagField(p,"direction") is Vector2 dir ? DiagVector(dir) : null });
            List<object> pickupList = new List<object>(); foreach (var pickup in pickups) if (pickup != null) pickupList.Add(new Dictionary<string, object> { ["kind"] = pickup.kind, ["key"] = pickup.key, ["index"] = pickup.index, ["position"] = DiagVector(pickup.Position), ["opened"] = pickup.opened, ["item"] = pickup.item?.ToData() });
            return new Dictionary<string, object> { ["capture_index"] = ngFrame002, ["capture_elapsed_seconds"] = (ngFrame002+1)/30.0, ["engine_frame"]=Time.frameCount,["actual_world_updates"]=ngTicks002,["actual_world_update_seconds"]=ngWorldSeconds002,["mode"]=mode.ToString(),["campaign_mode"]=route,["stage"]=stage,["chapter_seed"]=chapterSeed,["encounter"]=encounter,["beats"]=beats.Count,["role"]=role,["objective"]=objective,["encounter_active"]=encounterActive,["nodes_total"]=nodesTotal,["nodes_done"]=nodesDone.Count,["mission_pending"]=missionPending,["mission_done"]=missionDone,["waves_left"]=wavesLeft,["boss_defeated"]=bossDefeated,["boss"]=DiagActor(boss),["hero"]=DiagActor(hero),["companion"]=DiagCompanion(),["enemies"]=enemies,["projectiles"]=projectileList,["pickups"]=pickupList,["claimed"]=new List<object>(Prefs.claimed),
                ["input"]=new Dictionary<string,object>{["move"]=DiagVector(ngInput002.move),["basic_held"]=ngInput002.attack,["semantic_pressed"]=new List<Act>(ngInput002.pressed).ConvertAll(a=>(object)a.ToString()),["semantic_held"]=new List<Act>(ngInput002.held).ConvertAll(a=>(object)a.ToString()),["autoaim"]=autoAim.HasValue?DiagVector(autoAim.Value):null,["ui_keyboard_enter"]=ngMenuEnter002,["unlocked_mini_arena_approach_only"]=ngMiniArenaApproach009},["walking_tactics016"]=NgWalkingSample016(),["authored_finale_transition018"]=NgAuthoredTransitionSample018(),["optional_echo_combat"]=NgEchoCombatSample007(),["optional_echo_roster"]=NgEchoRosterSample010(),["selected_ui"]=NgCombatSelectedUiName002(),["actual_unity_rng_words"]=NgCombatRandom002(),["camera"]=new List<object>{(object)cam.transform.position.x,(object)cam.transform.position.y,(object)cam.orthographicSize}};
        }
        /// <summary>
        /// Rejects only a focus item for a staff wielder. Every other pairing passes.
        /// </summary>
        private static bool NgSetupItemAllowed002(string itemKind, string actualWeapon)
        {
            return itemKind != "focus" || actualWeapon != "staff";
        }
        /// <summary>
        /// Parses both strings and rewrites them in canonical form, so the builds are compared by
        /// content rather than by their original text.
        /// </summary>
        private static bool NgCombatBuildEqual002(string expected, string observed)
        {
            return Json.Write(NgCombatCanonical002(Json.Parse(expected))) == Json.Write(NgCombatCanonical002(Json.Parse(observed)));
        }
        /// <summary>
        /// Rebuilds dictionaries with keys inserted in ordinal order, recursing into values. Lists
        /// keep their element order, and any other value is returned unchanged.
        /// </summary>
        private static object NgCombatCanonical002(object value)
        {
            if (value is Dictionary<string, object> map) { var keys=new List<string>(map.Keys); keys.Sort(StringComparer.Ordinal); var result=new Dictionary<string,object>(); foreach(string key in keys) result[key]=NgCombatCanonical002(map[key]); return result; }
            if (value is List<object> list) { var result=new List<object>(); foreach(object item in list) result.Add(NgCombatCanonical002(item)); return result; }
            return value;
        }
        /// <summary>
        /// Returns null when there is no event system or nothing is selected.
        /// </summary>
        private static string NgCombatSelectedUiName002()
        {
            var system = EventSystem.current;
            if (system == null) return null;
            GameObject selected = system.currentSelectedGameObject;
            return selected == null ? null : selected.name;
        }
        /// <summary>
        /// Reads Random.State's int and uint fields by reflection, sorted by ordinal name. Values
        /// are widened to long so uint words stay non-negative. Fewer than four words throws
        /// instead of returning a partial list.
        /// </summary>
        private static List<object> NgCombatRandom002()
        {
            var words = UnityEngine.Random.state;
            var fields = words.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Array.Sort(fields, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            var result = new List<object>();
            foreach (var field in fields)
                if (field.FieldType == typeof(int) || field.FieldType == typeof(uint))
                    result.Add(new Dictionary<string, object> { ["field"] = field.Name, ["type"] = field.FieldType.Name, ["value"] = Convert.ToInt64(field.GetValue(words)) });
            if (result.Count < 4) throw new InvalidOperationException("Actual Unity random state words are unavailable; never substitute an empty observation.");
            return result;
        }

        /// <summary>
        /// Passes when the earned load was not requested. Otherwise it needs roster mode, no
        /// legacy, the inferno route and 2 to 6 chapters inclusive.
        /// </summary>
        private static bool NgEarnedLoadArguments017(bool requested, bool roster, bool legacy, string route, int chapters)
        {
            return !requested || (roster && !legacy && route == "inferno" && chapters >= 2 && chapters <= 6);
        }
        /// <summary>
        /// Copies the protected file-hash map so later changes by the caller do not affect the
        /// checks, and clears the load flags and rows.
        /// </summary>
        private void NgEarnedLoadInitialize017(string fixture, string original, Dictionary<string, string> protectedFiles)
        {
            ngEarnedPrivate017 = fixture;
            ngEarnedProtected017 = original;
            ngEarnedProtectedFiles017 = new Dictionary<string, string>(protectedFiles);
            ngEarnedMilestoneLoad017 = ngEarnedRewardLoad017 = false;
            ngEarnedLoadRows017.Clear();
        }
        /// <summary>
        /// Allows the fixture only when it is the active prefs file, lies under the output fixtures
        /// folder, and is not the protected save. Its name must match
        /// combat002_inferno_&lt;chosen&gt;_&lt;32 hex&gt;.json and it must exist. The trailing
        /// separator on the prefix keeps a sibling folder such as fixtures2 from matching.
        /// </summary>
        private bool NgEarnedPrivateAllowed017()
        {
            if (string.IsNullOrEmpty(ngEarnedPrivate017) || string.IsNullOrEmpty(ngEarnedProtected017) || !GameData.Classes.ContainsKey(chosen)) return false;
            string fullPrivate=Path.GetFullPath(ngEarnedPrivate017), active=Path.GetFullPath(Prefs.FilePath), prefix=Path.GetFullPath(Path.Combine(OutDir(),"fixtures"))+Path.DirectorySeparatorChar;
            return fullPrivate == active && active.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.Equals(active,Path.GetFullPath(ngEarnedProtected017),StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(active),"^combat002_inferno_"+Regex.Escape(chosen)+"_[0-9a-f]{32}\\.json$") && File.Exists(active) && ngEarnedProtectedFiles017 != null;
        }
        /// <summary>
        /// Every protected file must keep its recorded hash, and the protected family must have
        /// exactly as many files as before, so no new sidecar appeared.
        /// </summary>
        private void NgEarnedProtectedCheck017(string phase)
        {
            foreach(var item in ngEarnedProtectedFiles017) Check(item.Value == NgFileHash001(item.Key), "earned Load " + phase + " retains protected family " + item.Key);
            Check(NgProtectFiles001(ngEarnedProtected017).Count == ngEarnedProtectedFiles017.Count, "earned Load " + phase + " creates no protected family sidecar");
        }
        /// <summary>
        /// Deep copies through a JSON round trip, so later changes to the source do not reach the
        /// snapshot.
        /// </summary>
        private static object NgEarnedCopy017(object value){return Json.Parse(Json.Write(value));}
        /// <summary>
        /// Captures prefs, progression, appearance and proof state as independent copies. The hero
        /// snapshot and configuration are null when there is no hero.
        /// </summary>
        private Dictionary<string, object> NgEarnedSnapshot017()
        {
            return new Dictionary<string, object> { ["class"]=Prefs.chosenClass,["chosen"]=chosen,["has_run"]=Prefs.hasRun,["stage"]=Prefs.stage,["encounter"]=Prefs.encounter,["difficulty"]=Prefs.difficulty,["campaign_completed"]=Prefs.campaignComplete,["full_campaign_completed"]=Prefs.fullCampaignCompleted,["inferno_unlocked"]=Prefs.infernoUnlocked,["overclock_unlocked"]=Prefs.overclockUnlocked,["account"]=NgEarnedCopy017(Prefs.endgame),["loadouts"]=NgEarnedCopy017(Prefs.loadouts),["campaign_progression"]=NgEarnedCopy017(Prefs.campaignProgression),["context"]=NgEarnedCopy017(CampaignProgression.CaptureContext()),["style_wardrobe"]=NgEarnedCopy017(Prefs.styleWardrobe),["gear_appearance"]=NgEarnedCopy017(Prefs.gearAppearance),["hero_snapshot"]=hero!=null?NgEarnedCopy017(hero.Snapshot()):null,["configuration"]=hero!=null?NgEarnedCopy017(NgEchoRosterConfig010()):null,["own_earned_proof"]=NgEarnedProof017(),["other_hero_records"]=NgEarnedOtherHeroes017() };
        }
    }
}
