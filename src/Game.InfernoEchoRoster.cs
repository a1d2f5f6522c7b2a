/*
 * Runs a scripted study of one hero's campaign Echo, the upgrade that changes one Core or skill
 * ability, through the game's own buttons and save file. The post-chapter coroutine equips,
 * reverts and re-equips the Echo and compares configuration snapshots against fixed per-hero
 * numbers. The study also confirms that carried build and paused clocks stay untouched, and on
 * success sets the ready flag. That flag gates both the input hook, which steers scripted combat
 * onto the affected ability, and the diagnostic callbacks, which append events to shared lists. A
 * second coroutine claims the finale reward and enters the Deadnet, and the sampler drains events
 * collected since the previous sample.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using Object = UnityEngine.Object;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Must run at the real debrief after the first chapter; every later callback in this file
        /// stays inert until this coroutine leaves ngEchoRosterReady010 true.
        /// </summary>
        IEnumerator NgEchoRosterAfterChapter010() {
            NgEchoRosterNeutral010();
            yield return Frames(2);
            // Can be null for a hero without a catalog Echo; the check below tests echo != null
            // before echo.Id, so && short-circuiting keeps that dereference out of reach.
            CampaignEchoDefinition001 echo = CampaignEchoCatalog001.ForHero(chosen);
            // Chapter claims are keyed from zero, so "inferno-chapter:0" is the first chapter; the
            // check also demands a successful last save so the claim is durable.
            Check(ngEchoRosterRequested010 && echo != null && ngPortals002 >= 1 && J.B(J.Obj(CampaignProgression.Record(chosen), "claims"), "inferno-chapter:0", false) && CampaignProgression.EchoUnlocked(chosen, echo.Id) && Prefs.LastSaveSucceeded, "roster UI study requires its actual first portal, saved chapter claim and earned own Echo");
            Check(hero != null && !hero.dead && !encounterActive && Enemies().Count == 0 && mode == GameMode.Pause, "roster earned UI study starts outside combat at the real debrief");
            // Stops as soon as any check has failed, so no button is clicked from an unexpected
            // screen.
            if (failures > 0) yield break;
            yield return NgEchoRosterPhoto010("earned_01_actual_debrief");
            Check(NgEchoRosterClick010("CONTINUE", false), "roster actual debrief Continue runs");
            yield return NgEchoRosterPhoto010("earned_02_next_stagecard");
            // After the claim for chapter 0, Prefs.stage must read 1, which the message calls
            // chapter two.
            Check(mode == GameMode.StageCard && Prefs.stage == 1, "roster real first clear produces chapter two StageCard");
            if (failures > 0) yield break;
            // Build and physical state are serialized once here, before any Echo change, and every
            // later step compares against these strings.
            string build = Json.Write(hero.Snapshot());
            string physical = Json.Write(NgEchoRosterPhysical010());
            ngEchoRosterOriginal010 = NgEchoRosterConfig010();
            // CoreIndex < 0 marks an Echo that targets a skill slot instead of a Core, in which
            // case only the empty equipped Echo is required.
            Check(CampaignProgression.EquippedEcho(chosen).Length == 0 && (echo.CoreIndex < 0 || hero.CoreSelected == echo.CoreIndex), "roster original affected ability is selected without an Echo");
            // The two-frame wait lets the Skills screen exist before its InfernoEcho001 entry is
            // clicked.
            ShowSkills(); yield return Frames(2);
            Check(NgEchoRosterClick010("InfernoEcho001", true), "roster opens production Skills Echo entry");
            yield return NgEchoRosterPhoto010("earned_03_original_unlocked");
            // Short-circuiting skips the Equip click when no Echo screen is active, so that
            // failure is reported by this single check.
            Check(CampaignEchoScreen001.Active != null && NgEchoRosterClick010("EchoEquip001", true), "roster production Equip runs");
            yield return NgEchoRosterPhoto010("earned_04_equipped");
            // This snapshot is the reference that both the contract test and the later re-Equip
            // comparison use.
            ngEchoRosterSpecialized010 = NgEchoRosterConfig010();
            Check(Prefs.LastSaveSucceeded && CampaignProgression.EquippedEcho(chosen) == echo.Id && NgEchoRosterConfigContract010(chosen, ngEchoRosterOriginal010, ngEchoRosterSpecialized010), "roster earned configuration has its actual benefit/tradeoff and unchanged costs, rates and unaffected fields");
            // Build equality goes through NgCombatBuildEqual002, while the physical snapshot must
            // match as exact JSON text.
            Check(NgCombatBuildEqual002(build, Json.Write(hero.Snapshot())) && physical == Json.Write(NgEchoRosterPhysical010()), "roster Equip preserves carried items, ranks, roots, HP/resource and paused physical clocks");
            Check(NgEchoRosterClick010("EchoRevert001", true), "roster production Revert runs");
            yield return NgEchoRosterPhoto010("earned_05_reverted");
            // Exact JSON text equality means every snapshot field, including the guard constants
            // that depend on HasCampaignEcho001, must return to its pre-Equip value.
            Check(Prefs.LastSaveSucceeded && CampaignProgression.EquippedEcho(chosen).Length == 0 && Json.Write(NgEchoRosterConfig010()) == Json.Write(ngEchoRosterOriginal010), "roster actual Revert restores original configuration exactly");
            Check(NgCombatBuildEqual002(build, Json.Write(hero.Snapshot())) && physical == Json.Write(NgEchoRosterPhysical010()), "roster Revert preserves carried build and paused physical clocks");
            Check(NgEchoRosterClick010("EchoEquip001", true), "roster production re-Equip runs before actual next chapter");
            yield return NgEchoRosterPhoto010("earned_06_re_equipped");
            // Re-Equip must reproduce the specialized snapshot text exactly, so equipping twice
            // gives the same configuration.
            Check(Prefs.LastSaveSucceeded && CampaignProgression.EquippedEcho(chosen) == echo.Id && Json.Write(NgEchoRosterConfig010()) == Json.Write(ngEchoRosterSpecialized010) && NgCombatBuildEqual002(build, Json.Write(hero.Snapshot())) && physical == Json.Write(NgEchoRosterPhysical010()), "roster re-Equip saves the same specialized configuration without physical/build changes");
            Check(NgEchoRosterClick010("EchoBack001", true), "roster production Echo Back runs");
            yield return Frames(2);
            // Resumes through the normal campaign path rather than by setting mode directly, so
            // the StageCard view below reflects what a player would get.
            ContinueHeroCampaign(chosen);
            yield return NgEchoRosterPhoto010("earned_07_real_equipped_stagecard");
            // Missing boolean keys default to false and a missing menu_owned_enter_count defaults
            // to 0, so an incomplete view fails; a missing active_skills_roots defaults to 0 and
            // passes.
            var a = NgEchoStageCardView008(); ngEchoRosterReady010 = failures == 0 && mode == GameMode.StageCard && Prefs.stage == 1 && CampaignProgression.EquippedEcho(chosen) == echo.Id && NgCombatBuildEqual002(build, Json.Write(hero.Snapshot())) && J.I(a, "active_skills_roots", 0) == 0 && J.B(a, "skill_screen_reference_absent", false) && J.B(a, "inventory_reference_absent", false) && J.B(a, "echo_modal_absent", false) && J.B(a, "appearance_modal_absent", false) && J.I(a, "menu_owned_enter_count", 0) == 1 && J.B(a, "enter_fully_in_viewport", false) && J.B(a, "selected_is_menu_owned_enter", false);
            Check(ngEchoRosterReady010, "roster normal resume retains earned build and visible real ENTER without hidden modal");
            // Stores both configuration snapshots, the before and after physical state and a hash
            // of the primary save file as one transaction row.
            ngEchoRosterTransactions010.Add(new Dictionary<string, object> { ["type"] = "actual_first_portal_then_equip_revert_re_equip", ["hero"] = chosen, ["echo"] = echo.Id, ["benefit"] = echo.Benefit, ["tradeoff"] = echo.Tradeoff, ["original"] = ngEchoRosterOriginal010, ["specialized"] = ngEchoRosterSpecialized010, ["physical_before_json"] = physical, ["physical_after"] = NgEchoRosterPhysical010(), ["carried_build_json"] = build, ["stagecard_view"] = a, ["ready"] = ngEchoRosterReady010, ["saved_primary_sha256"] = NgFileHash001(Prefs.FilePath), ["limits"] = "Actual production Button.onClick handlers, not physical mouse/touch. The helper never presses ENTER, dispatches combat, awards or clears a chapter." });
            if (ngEarnedLoadRequested017) yield return NgEarnedLoadStudy017("milestone", "", "");
        }
        /// <summary>
        /// Flattens a CoreMove into the keyed form that NgEchoRosterConfigContract010 compares; a
        /// null move yields null, and rank is -1 unless the caller supplies one.
        /// </summary>
        static Dictionary<string, object> NgEchoRosterMove010(Hero.CoreMove m, int rank = -1) {
            return m == null ? null : new Dictionary<string, object> { ["name"] = m.name, ["copy"] = m.copy, ["rate"] = m.rate, ["cost"] = m.cost, ["damage"] = m.damage, ["reach"] = m.reach, ["arrows"] = m.arrows, ["ricochets"] = m.ricochets, ["jumps"] = m.jumps, ["contacts"] = m.contacts, ["projectiles"] = m.projectiles, ["ward_seconds"] = m.wardSeconds, ["ward_multiplier"] = m.wardMultiplier, ["line_pierce"] = m.linePierce, ["channel"] = m.channel, ["anchored"] = m.anchoredEcho001, ["rank"] = rank };
        }
        /// <summary>
        /// Reads echo.SkillSlot without a null test, so it needs a catalog Echo for chosen and a
        /// live hero.
        /// </summary>
        Dictionary<string, object> NgEchoRosterConfig010() {
            var echo = CampaignEchoCatalog001.ForHero(chosen);
            // Cooldown is the base cooldown times cooldownFactor, for example 8 × 0.75 = 6. The
            // guard_contract_only values come from HasCampaignEcho001 alone (1.25 and 0.65 with
            // the Echo, 1 and 0.35 without), not from measured combat.
            return new Dictionary<string, object> { ["hero"] = chosen, ["echo"] = CampaignProgression.EquippedEcho(chosen), ["core_selected"] = hero.CoreSelected, ["selected_core"] = NgEchoRosterMove010(hero.CoreConfigured(hero.CoreSelected), hero.tree.CoreRank(hero.CoreSelected)), ["guard_cost_cooldown_rank"] = echo.SkillSlot < 0 ? null : new Dictionary<string, object> { ["skill_slot"] = echo.SkillSlot, ["cost"] = hero.CostOf(echo.SkillSlot), ["cooldown"] = hero.stats.cooldowns[echo.SkillSlot] * hero.cooldownFactor, ["branch"] = hero.tree.EquippedBranch(echo.SkillSlot), ["row"] = SkillTree.RowForSlot(echo.SkillSlot), ["rank"] = hero.tree.Rank(hero.tree.EquippedBranch(echo.SkillSlot), SkillTree.RowForSlot(echo.SkillSlot)), ["keystone"] = hero.tree.keystone }, ["guard_contract_only"] = echo.SkillSlot < 0 ? null : new Dictionary<string, object> { ["counter_multiplier"] = hero.HasCampaignEcho001(echo.Id) ? 1.25f : 1f, ["counter_cone_dot"] = hero.HasCampaignEcho001(echo.Id) ? 0.65f : 0.35f, ["limits"] = "Catalog/source contract; actual counter power and guard clocks are observed only after real Skill II dispatch." } };
        }
        /// <summary>
        /// Passes only when the original has no Echo, the specialized snapshot has the hero's own
        /// Echo with the same selected core, and every core field outside a per-hero set is
        /// unchanged. The fields inside that set must also match that hero's fixed values.
        /// </summary>
        static bool NgEchoRosterConfigContract010(string kind, Dictionary<string, object> original, Dictionary<string, object> specialized) {
            // Tolerance of 0.0001 absorbs float rounding from the multiplications below.
            bool Near(float x, float y) { return Math.Abs(x - y) < 0.0001f; }
            var echo = CampaignEchoCatalog001.ForHero(kind); if (echo == null || J.S(original, "echo", "").Length != 0 || J.S(specialized, "echo", "") != echo.Id || J.I(original, "core_selected", 0) != J.I(specialized, "core_selected", 0)) return false;
            // Any hero absent from these four sets, such as codebreaker, must keep every
            // selected-core field identical.
            var coreA = J.Obj(original, "selected_core"); var coreB = J.Obj(specialized, "selected_core"); var changed = new HashSet<string>(); if (kind == "seltavik") { changed.Add("damage"); changed.Add("contacts"); } if (kind == "angela") { changed.Add("damage"); changed.Add("jumps"); } if (kind == "lyra") { changed.Add("damage"); changed.Add("reach"); } if (kind == "paladin") { changed.Add("ward_multiplier"); changed.Add("anchored"); }
            // The loop proves every original key exists in B with an equal value; the count
            // comparison then rules out extra keys in B.
            foreach (var item in coreA) if (!changed.Contains(item.Key) && (!coreB.ContainsKey(item.Key) || !Equals(item.Value, coreB[item.Key]))) return false; if (coreA.Count != coreB.Count) return false;
            // Example: original damage 40 requires specialized damage 50, and contacts must be
            // exactly 1 whatever the original was.
            if (kind == "seltavik") return Near(J.F(coreB, "damage", 0), J.F(coreA, "damage", 0) * 1.25f) && J.I(coreB, "contacts", 0) == 1;
            // Example: damage 40 must become 52, and jumps must be exactly 2.
            if (kind == "angela") return Near(J.F(coreB, "damage", 0), J.F(coreA, "damage", 0) * 1.3f) && J.I(coreB, "jumps", 0) == 2;
            // Example: damage 40 becomes 50, and reach 200 must become 150.
            if (kind == "lyra") return Near(J.F(coreB, "damage", 0), J.F(coreA, "damage", 0) * 1.25f) && Near(J.F(coreB, "reach", 0), J.F(coreA, "reach", 0) * 0.75f);
            // The ward multiplier is compared to the absolute value 0.65, not scaled from the
            // original.
            if (kind == "paladin") return Near(J.F(coreB, "ward_multiplier", 0), 0.65f) && J.B(coreB, "anchored", false);
            // Heroes not matched above pass only if the guard cost, cooldown, branch, row, rank
            // and keystone section is textually unchanged and the contract constants show the Echo
            // values.
            if (Json.Write(original["guard_cost_cooldown_rank"]) == Json.Write(specialized["guard_cost_cooldown_rank"])) return Near(J.F(J.Obj(specialized, "guard_contract_only"), "counter_multiplier", 0), 1.25f) && Near(J.F(J.Obj(specialized, "guard_contract_only"), "counter_cone_dot", 0), 0.65f);
            // Any hero reaching this point fails the contract.
            return false;
        }
        /// <summary>
        /// Extends the frozen-actor snapshot with attack timing and private hero fields read by
        /// name through DiagField. The list covers both the codebreaker guard fields and the
        /// paladin whirlwind fields, so one snapshot shape serves every hero.
        /// </summary>
        Dictionary<string, object> NgEchoRosterPhysical010() { var o = NgEchoFrozenActor003(); o["attack_length"] = hero.attackLength; o["release_fraction"] = hero.releaseFraction; foreach (var f in new[] { "attackTimer", "cbClock", "cbMove", "guardTime", "guardRecovery", "counterPower", "cbEchoGuardedReversal001", "whirlwindActive", "whirlwindGuard", "whirlwindClock", "whirlwindAge" }) o[f] = DiagField(hero, f); return o; }
        /// <summary>
        /// Rewrites the scripted input ngInput002 so combat uses the Echo-affected ability; when
        /// any gate below fails it returns with the input as it was.
        /// </summary>
        void NgEchoRosterInput010(Foe target, float distance, bool hazardDodge) {
            if (!ngEchoRosterRequested010 || !ngEchoRosterReady010 || stage != 1 || hero == null || hero.dead || mode != GameMode.Play) return;
            var echo = CampaignEchoCatalog001.ForHero(chosen); if (CampaignProgression.EquippedEcho(chosen) != echo.Id || !CampaignProgression.EchoUnlocked(chosen, echo.Id)) return;
            // While a codebreaker guards, all attack presses are dropped. With a live target, no
            // dodge and no approach it also zeroes movement, and it returns before anything new is
            // queued.
            if (chosen == "codebreaker" && hero.Guarding) { NgEchoRosterClearAttacks010(); if (!hazardDodge && target != null && !target.dead && !ngMiniArenaApproach009) ngInput002.move = Vector2.zero; return; }
            // From here a live target is required, and dodging or approach movement keeps control
            // of the input.
            if (target == null || target.dead || ngMiniArenaApproach009 || hazardDodge) return;
            // An active whirlwind lets the paladin press Core again even while Busy, which the
            // Core branch below checks.
            bool pillarChannel = chosen == "paladin" && Equals(DiagField(hero, "whirlwindActive"), true);
            // Core is pressed only when the Echo's core is selected and unlocked, no skill is
            // buffered and the resource covers the configured cost.
            if (echo.CoreIndex >= 0 && hero.CoreSelected == echo.CoreIndex && hero.CoreUnlocked && hero.BufferedSkill < 0 && hero.resource >= hero.CoreConfigured(echo.CoreIndex).cost && (!hero.Busy || pillarChannel)) {
                // Example: reach 3 and target hit radius 1 mean the paladin presses only within
                // distance 4.
                if (chosen == "paladin" && distance > hero.CoreConfigured(echo.CoreIndex).reach + target.HitRadius) return;
                // The paladin's press is also held so the channel continues.
                NgEchoRosterClearAttacks010(); ngInput002.pressed.Add(Act.Core); if (chosen == "paladin") ngInput002.held.Add(Act.Core);
            } else if (echo.SkillSlot >= 0 && !hero.Busy && Hero.SkillUnlocked(hero.level, echo.SkillSlot) && hero.cooldowns[echo.SkillSlot] <= 0 && hero.resource >= hero.CostOf(echo.SkillSlot)) {
                NgEchoRosterClearAttacks010();
                // Example: with hit radius 20 the codebreaker paths toward the target while
                // distance exceeds 95, aiming at it but pressing nothing.
                if (chosen == "codebreaker" && distance > 75f + target.HitRadius) { autoAim = target.Position; ngInput002.move = NgCombatPath002(target.Position); return; }
                if (chosen == "codebreaker") { autoAim = target.Position; ngInput002.move = Vector2.zero; }
                // The action is Act.Skill1 offset by the slot, so slot 1 presses the action one
                // after Skill1.
                ngInput002.pressed.Add(Act.Skill1 + echo.SkillSlot);
            }
        }
        /// <summary>
        /// Clears the attack flag and all six ability actions from both pressed and held, so the
        /// press queued afterward is the only one.
        /// </summary>
        void NgEchoRosterClearAttacks010() { ngInput002.attack = false; foreach (var a in new[] { Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate, Act.Core }) { ngInput002.pressed.Remove(a); ngInput002.held.Remove(a); } }
        /// <summary>
        /// Gate shared by every observation callback: the combat study is on, the roster study is
        /// ready, the actor is this hero at stage 1, and the Echo is unlocked and equipped.
        /// </summary>
        bool NgEchoRosterObserveAllowed010(Hero actor) { return ngCombat002 && ngEchoRosterRequested010 && ngEchoRosterReady010 && actor == hero && actor != null && stage == 1 && CampaignProgression.EchoUnlocked(chosen, CampaignEchoCatalog001.ForHero(chosen).Id) && CampaignProgression.EquippedEcho(chosen) == CampaignEchoCatalog001.ForHero(chosen).Id; }
        /// <summary>
        /// Adds common fields, overwriting same-named keys in row, then appends the row to the
        /// cumulative list and the since-sample list and forwards it to the combat event log.
        /// </summary>
        void NgEchoRosterRecord010(string type, Dictionary<string, object> row) { row["type"] = type; row["hero"] = chosen; row["stage"] = stage; row["equipped_echo"] = CampaignProgression.EquippedEcho(chosen); row["physical_clocks_resources"] = NgEchoRosterPhysical010(); row["actual_world_seconds"] = ngWorldSeconds002; ngEchoRosterEvents010.Add(row); ngEchoRosterSinceEof010.Add(row); NgCombatEvent002(type, row); }
        /// <summary>
        /// Records only slot -2, and only for Echoes with a core index and no skill slot; the
        /// pending snapshot is read through DiagField.
        /// </summary>
        void NgEchoRosterCoreRelease010(Hero actor, int slot) {
            if (slot != -2 || !NgEchoRosterObserveAllowed010(actor)) return; var echo = CampaignEchoCatalog001.ForHero(chosen); if (echo == null || echo.CoreIndex < 0 || echo.SkillSlot >= 0) return; var pending = DiagField(actor, "pending"); var core = DiagField(pending, "core") as Hero.CoreMove;
            // Channelled cores fail this check because they are recorded per paid step instead;
            // the sequence count increases before recording, so the first release is 1.
            Check(core != null && Equals(DiagField(pending, "coreIndex"), echo.CoreIndex) && !core.channel, "roster actual Core release contains the requested existing pending snapshot"); if (core == null) return; ngEchoRosterReleases010++;
            NgEchoRosterRecord010("earned_roster_core_release_before_existing_dispatch", new Dictionary<string, object> { ["sequence"] = ngEchoRosterReleases010, ["core_index"] = DiagField(pending, "coreIndex"), ["captured_core"] = NgEchoRosterMove010(core, hero.tree.CoreRank(echo.CoreIndex)), ["resource_before_existing_core_spend"] = actor.resource, ["limits"] = "Genuine release callback before existing spend/dispatch; it does not prove projectile contacts, chain counts or attributed damage." });
        }
        /// <summary>
        /// Paladin only. The post-payment value must equal max(0, before − cost): before 30 with
        /// cost 12 gives 18, and before 5 with cost 12 gives 0.
        /// </summary>
        internal void DiagnosticNgEchoPaidStep010(Hero actor, Hero.CoreMove move, float before, float paid, bool connected) {
            if (!NgEchoRosterObserveAllowed010(actor) || chosen != "paladin") return; Check(move != null && move.channel && move.anchoredEcho001 && Math.Abs(move.wardMultiplier - 0.65f) < 0.0001f && Math.Abs(paid - Math.Max(0f, before - move.cost)) < 0.0001f, "roster actual Cyclone step has its captured Echo snapshot and authoritative resource payment"); ngEchoRosterSteps010++;
            NgEchoRosterRecord010("earned_roster_cyclone_paid_step_after_existing_dispatch", new Dictionary<string, object> { ["sequence"] = ngEchoRosterSteps010, ["captured_core"] = NgEchoRosterMove010(move, hero.tree.CoreRank(3)), ["resource_before_payment"] = before, ["resource_immediately_after_payment"] = paid, ["resource_after_existing_contact_dispatch"] = actor.resource, ["at_least_one_actual_step_target_passed_checks"] = connected, ["limits"] = "One paid step callback, not a count of distinct contacts or damage. Ward state and movement are observed; causal damage reduction is not measured." });
        }
        /// <summary>
        /// Codebreaker only, and only for slot 1; the check requires the specialized guard flag and
        /// Guarding right after dispatch.
        /// </summary>
        internal void DiagnosticNgEchoGuard010(Hero actor, int slot, float spent) {
            if (slot != 1 || !NgEchoRosterObserveAllowed010(actor) || chosen != "codebreaker") return; Check(Equals(DiagField(actor, "cbEchoGuardedReversal001"), true) && actor.Guarding, "roster actual Skill II dispatch opens its earned specialized guard"); ngEchoRosterGuards010++;
            NgEchoRosterRecord010("earned_roster_guard_activation_after_existing_dispatch", new Dictionary<string, object> { ["sequence"] = ngEchoRosterGuards010, ["skill_slot"] = slot, ["authoritative_spent_cost"] = spent, ["resource_after_existing_skill_spend"] = actor.resource, ["cooldown_after_existing_dispatch"] = actor.cooldowns[slot], ["counter_power_after_existing_dispatch"] = DiagField(actor, "counterPower"), ["guard_window"] = DiagField(actor, "guardTime"), ["guard_recovery"] = DiagField(actor, "guardRecovery"), ["limits"] = "Actual guard activation is not a successful counter, counter contact or damage. Codebreaker's Echo affects Skill II, not Core." });
        }
        /// <summary>
        /// The dot product compares the stored aim with the direction from the hero to the incoming
        /// origin, and is null when cbAim is not a Vector2. The 0.65 threshold recorded here is a
        /// constant, not read from the hero.
        /// </summary>
        internal void DiagnosticNgEchoCounter010(Hero actor, Vector2 origin, string type) {
            if (!NgEchoRosterObserveAllowed010(actor) || chosen != "codebreaker") return; var cbAim = DiagField(actor, "cbAim") is Vector2 aim ? (float?)Vector2.Dot(aim, (origin - actor.Position).normalized) : null; ngEchoRosterCounters010++;
            NgEchoRosterRecord010("earned_roster_successful_directional_counter_before_contact", new Dictionary<string, object> { ["sequence"] = ngEchoRosterCounters010, ["physical_incoming_origin"] = DiagVector(origin), ["damage_type"] = type, ["accepted_cone_dot_threshold"] = 0.65f, ["actual_accepted_incoming_dot"] = cbAim, ["actual_counter_move_started"] = Equals(DiagField(actor, "cbMove"), "counter"), ["resource_after_existing_counter_refund"] = actor.resource, ["captured_counter_power"] = DiagField(actor, "counterPower"), ["limits"] = "Existing incoming-damage method accepted the directional counter and started its move. Subsequent counter hits/damage are not counted here." });
        }
        /// <summary>
        /// Decides whether the Echo was exercised: paladin by paid steps, codebreaker by guard
        /// activations, every other hero by Core releases.
        /// </summary>
        bool NgEchoRosterUsed010() { return chosen == "paladin" ? ngEchoRosterSteps010 > 0 : chosen == "codebreaker" ? ngEchoRosterGuards010 > 0 : ngEchoRosterReleases010 > 0; }
        /// <summary>
        /// Runs only after all six chapters are claimed, with the first-clear reward still pending
        /// in the hero's saved record.
        /// </summary>
        IEnumerator NgEchoRosterFinalReward010() {
            NgEchoRosterNeutral010(); yield return Frames(2);
            Check(ngEchoRosterRewardRequested010 && ngPortals002 >= 6 && CampaignProgression.State(chosen) == CampaignState.InfernoEndgame && J.B(CampaignProgression.Record(chosen), "first_reward_pending", false) && Prefs.LastSaveSucceeded, "optional roster reward UI requires actual six portals, own saved completion and durable pending reward");
            // Checks each claim key from inferno-chapter:0 through inferno-chapter:5.
            for (int portal = 0; portal < 6; portal++) Check(J.B(J.Obj(CampaignProgression.Record(chosen), "claims"), "inferno-chapter:" + portal, false), "optional roster reward retains actual own chapter claim " + portal);
            string transitionError; Check(InHaven && CampaignTransitionSafe(out transitionError), "optional roster reward uses the production finale safehouse without forced travel or clock reset"); if (failures > 0) yield break;
            yield return NgEchoRosterPhoto010("final_01_actual_finale"); Check(NgEchoRosterClick010("CONTINUE / REWARD & PROGRESS", false), "optional roster actual finale Continue runs");
            yield return NgEchoRosterPhoto010("final_02_own_inferno_endgame_progress"); Check(NgEchoRosterClick010("CHOOSE FIRST-CLEAR MYTHIC REWARD", false), "optional roster actual reward-choice entry runs");
            // The branch starts from the skill slot's equipped branch, or 0 when there is none.
            // Any branch 0 to 2 whose core is the Echo's core overrides it, the last match
            // winning. It is then clamped, so three sets and branch 2 give index 2 while two sets
            // give index 1.
            yield return NgEchoRosterPhoto010("final_03_actual_reward_choices"); var sets = EndgameLoot.SetsFor(chosen); var echo = CampaignEchoCatalog001.ForHero(chosen); var branch = echo.SkillSlot < 0 ? 0 : hero.tree.EquippedBranch(echo.SkillSlot); for (int i = 0; i < 3; i++) if (echo.CoreIndex >= 0 && hero.tree.CoreForBranch(i) == echo.CoreIndex) branch = i; int index = Mathf.Clamp(branch, 0, sets.Count - 1); Check(sets.Count > 0, "optional roster has a real own-class set choice"); string body = null; foreach (var kind in ItemCatalog.LootKinds(chosen)) if (ItemCatalog.Types[kind].slot == "body") { body = kind; break; } Check(body != null, "optional roster has an actual own-class body armor reward kind"); if (failures > 0) yield break;
            // The button label is the set name and body type name joined by " / ", so it has to
            // match the reward handler's visible text.
            string setId = J.S(sets[index], "id", ""); string itemName = J.S(sets[index], "name", "") + " / " + ItemCatalog.Types[body].name; int inboxBefore = EndgameAccount.Inbox.Count;
            Check(NgEchoRosterClick010(itemName, false), "optional roster selects one own-build-branch armor choice through the real reward handler");
            // The save file is re-read and must agree with memory. The UID must be non-empty,
            // present in both inboxes and matching the saved hero, the inbox must have grown by
            // exactly one, and pending must be false in both places.
            yield return NgEchoRosterPhoto010("final_04_actual_reward_saved"); var record = CampaignProgression.Record(chosen); string uid = J.S(record, "first_reward_item_uid", ""); bool inVault = false; foreach (var item in EndgameAccount.Inbox) if (J.S(J.Obj(item), "uid", "") == uid) inVault = true; var disk = J.Obj(Json.Parse(File.ReadAllText(Prefs.FilePath))); var savedHero = J.Obj(J.Obj(J.Obj(disk, "campaign_progression"), "heroes"), chosen); bool inDiskVault = false; foreach (var item in J.Arr(J.Obj(disk, "endgame"), "inbox")) if (J.S(J.Obj(item), "uid", "") == uid) inDiskVault = true; Check(Prefs.LastSaveSucceeded && uid.Length > 0 && inVault && inDiskVault && EndgameAccount.Inbox.Count == inboxBefore + 1 && !J.B(record, "first_reward_pending", false) && !J.B(savedHero, "first_reward_pending", false) && J.S(savedHero, "first_reward_item_uid", "") == uid, "optional roster claim saves exactly one reward UID in vault and clears pending atomically");
            Check(CampaignProgression.CanAccessEndgame(chosen) && EndgameAccount.Eligible(this.hero) && CampaignTransitionSafe(out transitionError), "optional roster own Inferno endgame is genuinely accessible after real completion");
            if (failures > 0) yield break;
            // The optional load study runs here, after the reward is saved and before the endgame
            // menu opens.
            if (ngEarnedLoadRequested017) { yield return NgEarnedLoadStudy017("after_reward", setId, body); Check(ngEarnedRewardLoad017, "optional earned finale actual Load and duplicate-denial study completed"); if (failures > 0) yield break; }
            // The menu label is looked up first, so the click uses the text the menu actually
            // shows.
            menus.ShowEndgame(); yield return NgEchoRosterPhoto010("final_05_actual_endgame_menu"); string risk = NgEchoRosterMenuLabel010("ENTER THE DEADNET"); Check(risk != null && NgEchoRosterClick010(risk, false), "optional roster enters the real Deadnet risk dialog through its actual visible menu action");
            yield return NgEchoRosterPhoto010("final_06_actual_deadnet_risk"); Check(NgEchoRosterClick010("ENTER / STANDARD", false), "optional roster actual standard Deadnet entry handler runs");
            // Completion requires no failures so far, presence in the Deadnet and a living hero.
            yield return NgEchoRosterPhoto010("final_07_actual_deadnet_entry"); ngEchoRosterRewardCompleted010 = failures == 0 && InDeadnet && !this.hero.dead;
            Check(ngEchoRosterRewardCompleted010, "optional roster production endgame entry starts without forced eligibility or state");
            ngEchoRosterTransactions010.Add(new Dictionary<string, object> { ["type"] = "actual_all_six_clear_then_reward_and_endgame_ui", ["real_portals"] = ngPortals002, ["selected_actual_branch"] = branch, ["selected_actual_set_id"] = setId, ["selected_actual_item_kind"] = body, ["set_bonus_copy"] = J.Obj(sets[index], "bonuses"), ["reward_uid"] = uid, ["saved_primary_sha256"] = NgFileHash001(Prefs.FilePath), ["vault_uid_verified_in_primary"] = inDiskVault, ["actual_endgame_entry"] = ngEchoRosterRewardCompleted010, ["limits"] = "One deterministic own-branch body-set choice, not best-roll/build optimization. Production endgame entry may apply its own healing/setup rules. No Deadnet clear, copied save namespace or physical UI device acceptance. Actual same-UUID native Load is separately reported only when its opt-in study completes." });
        }
        /// <summary>
        /// Copies then clears the since-sample list, so each event appears in exactly one sample;
        /// returns null when the study was not requested and omits both snapshots when there is no
        /// hero.
        /// </summary>
        object NgEchoRosterSample010() { if (!ngEchoRosterRequested010) return null; var before = new List<object>(ngEchoRosterSinceEof010); ngEchoRosterSinceEof010.Clear(); return new Dictionary<string, object> { ["ready_after_real_unlock_ui"] = ngEchoRosterReady010, ["configured_affected_ability"] = hero != null ? NgEchoRosterConfig010() : null, ["physical_clocks_resources_at_eof"] = hero != null ? NgEchoRosterPhysical010() : null, ["events_since_previous_eof"] = before, ["core_releases"] = ngEchoRosterReleases010, ["cyclone_paid_steps"] = ngEchoRosterSteps010, ["guard_activations"] = ngEchoRosterGuards010, ["successful_incoming_counters"] = ngEchoRosterCounters010, ["limits"] = "EOF enemy HP/projectile/ward fields elsewhere may overlap other actions. Never attribute them to one Echo or infer missing contact/chain/damage counts." }; }
    }
}
