/*
 * Drives the Deadnet endgame mode through its real entry points: starting runs, killing foes
 * through TakeDamage, clock ticks, guardian arena entry, clear recording and save load and save.
 * Every expectation is asserted with Check. The probe helpers build the shared setup.
 * DeadnetProbeAccount resets the endgame account. DeadnetProbeStart launches a run with a level-30
 * hero, DeadnetProbeKill and DeadnetProbeFill raise the kill meter, and DeadnetProbeGuardian sets
 * the clock and kills the guardian. Each scenario resets the account before starting, because
 * earlier runs bank materials, unlocks and records into the shared Prefs.endgame data. The body
 * points Prefs at fixture save files and switches back to the saved path at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Gives the active hero a known account before each scenario. The endgame data is wiped,
        /// one legacy depth key is set, six campaign chapters (0 to 5) are recorded for the chosen
        /// hero, and all campaign completion flags are turned on.
        /// </summary>
        void DeadnetProbeAccount() {
            // Swapping in an empty dictionary discards materials, unlocks and records banked by an
            // earlier scenario. Later checks such as Materials == 0 and MaxDepthFor == 1 depend on
            // this.
            Prefs.endgame = new Dictionary<string, object>();
            EndgameAccount.Data()["deadnet_legacy_depth"] = 1;
            for (int i = 0; i < 6; i++)
                CampaignProgression.RecordOriginalChapter(chosen, i);
            Prefs.infernoUnlocked = Prefs.overclockUnlocked = Prefs.campaignComplete =
                Prefs.fullCampaignCompleted = true;
        }
        /// <summary>
        /// Launches a run with defaults of tier 1, difficulty 1, no contract and rank 0, using the
        /// fixed seed 4242 so layouts repeat between scenarios. It returns whether StartDeadnet
        /// accepted the run, and callers skip their whole scenario when it did not.
        /// </summary>
        bool DeadnetProbeStart(int depth = 1, int difficulty = 1, string contract = "",
            int rank = 0) {
            // Clears any previous run reference and gives the hero a level-30 skill tree, so every
            // scenario starts from the same hero state.
            deadnet = null; hero.level = 30; hero.tree = new SkillTree(hero.kind) { level = 30 };
            // Emptying the backpack means later gear counts, such as the contract payout of
            // exactly one item, include only what this run delivers.
            hero.dead = false; hero.hp = hero.maxHp; hero.backpack.Clear();
            Prefs.difficulty = difficulty; Controls.Bot = new BotInput();
            bool ok = StartDeadnet(depth, 4242, "", false, contract, rank);
            Check(ok, "meter fixture starts depth=" + depth + " difficulty=" + difficulty + " contract=" + contract);
            // godMode keeps the hero alive through the probe kills. The player-death scenario
            // turns it off explicitly before calling Die.
            mode = GameMode.Pause; inputGuard = 0; hero.godMode = true;
            return ok;
        }
        /// <summary>
        /// Spawns a wolf 120 units to the right of the hero on the nearest walkable point, then
        /// kills it with a 1e9 physical hit. The death therefore goes through TakeDamage and the
        /// normal death handling, not a direct DeadnetKilled call. It returns the dead foe, or null
        /// when spawning fails, so callers can replay its death event.
        /// </summary>
        Foe DeadnetProbeKill(bool elite = false, bool nemesis = false, int room = -1) {
            Foe foe = SpawnDeadnet("wolf", world.NearestWalkable(hero.Position + Vector2.right * 120f, 0), elite, false);
            Check(foe != null, "known meter enemy spawns");
            if (foe == null) return null;
            // The default room of -1 leaves the foe outside any room group. With a room index, the
            // kill counts toward that group's defeated total and its pack credit.
            if (room >= 0) deadnet.foeRoom[foe] = room;
            // An entry in nemesisEscape is what makes the run treat this foe as a nemesis. The
            // meter check expects such a kill to add 10 points.
            if (nemesis) deadnet.nemesisEscape[foe] = 50f;
            // Invincibility and block time are zeroed, and the foe is locked to its arena, so the
            // huge hit is neither ignored nor absorbed.
            foe.invincible = foe.blockTime = 0f; foe.LockArena();
            foe.TakeDamage(1000000000f, foe.Position, false, "physical");
            Check(foe.dead, "known meter enemy died through TakeDamage/ActorDied");
            return foe;
        }
        /// <summary>
        /// Kills elites until the meter reports full. At 4 points per elite, 25 kills take an empty
        /// meter to 100. The limit of 30 gives room for a partly filled meter and still ends the
        /// loop if the meter never fills.
        /// </summary>
        void DeadnetProbeFill() {
            for (int i = 0; i < 30 && deadnet != null && !deadnet.surgeFull; i++)
                DeadnetProbeKill(true);
            Check(deadnet != null && deadnet.surgeFull && deadnet.surge == 100f,
                "actual elite deaths fill meter to exactly 100");
        }
        /// <summary>
        /// Enters the guardian arena, which needs a full meter. It then zeroes the spawn delay and
        /// ticks once so the guardian appears at once, and fixes the clock to the requested
        /// remaining seconds before killing it. The killed guardian is returned so callers can
        /// replay its death event.
        /// </summary>
        Foe DeadnetProbeGuardian(float remaining) {
            EnterCore(); Check(deadnet.inCore, "full meter enters guardian arena");
            deadnet.bossDelay = 0f; TickCore(0f);
            Check(boss != null && deadnet.bossSpawned, "guardian spawns after full meter");
            Foe killed = boss;
            deadnet.remaining = remaining;
            // Keeps elapsed plus remaining plus penalty equal to the 900-second budget. For
            // example, remaining 600 with no penalty gives seconds 300.
            deadnet.seconds = 900f - remaining - deadnet.penaltySeconds;
            if (killed != null) { killed.invincible = killed.blockTime = 0f; killed.LockArena();
                killed.TakeDamage(1000000000f, killed.Position, false, "physical"); }
            return killed;
        }

        /// <summary>
        /// The meter is a float built from repeated additions, so increments are compared within
        /// 0.02 rather than for exact equality.
        /// </summary>
        void DeadnetNear(float actual, float expected, string label) {
            Check(Mathf.Abs(actual - expected) < 0.02f, label + " actual=" + actual + " expected=" + expected);
        }

        /// <summary>
        /// Runs the body inside an isolated endgame fixture labelled DEADNET_METER. The fixture
        /// passes in the directory where the migration cases write their save files.
        /// </summary>
        IEnumerator DeadnetMeterTests() {
            yield return EndgameFixtureIsolated001("DEADNET_METER", DeadnetMeterTestBody001);
        }

        IEnumerator DeadnetMeterTestBody001(string fixtures) {
            yield return Frames(5);
            Log("TEST: Deadnet kill meter, guardian deadline, tier unlocks and migration; forced events, no manual clear");
            // The current save path is kept because later steps point Prefs at fixture files; the
            // last line of the body restores it.
            string testPath = Prefs.FilePath; Prefs.difficulty = 1;
            NewGame("seltavik");
            yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
            mode = GameMode.Pause; Controls.Bot = new BotInput();
            DeadnetProbeAccount();

            // Every generated layout is a kill-meter elimination; legacy task roles map to the meter.
            for (int i = 0; i < 80; i++) {
                // Seeds and the second argument step by 7919 and 5. For example, i = 2 gives
                // Make(15851, 11). This spreads the 80 layouts widely.
                DeadnetLayout layout = DeadnetGen.Make(13 + i * 7919, 1 + i * 5);
                Check(layout != null && layout.objective == "elimination" && ObjectiveKind(layout.objective) == "surge",
                    "kill-meter-only layout seed=" + i);
            }
            // "unknown" is included to show that unrecognised role names also map to the kill
            // meter.
            foreach (string task in new[] { "hunt", "assassinate", "purge", "override", "defend", "escort", "unknown" })
                Check(ObjectiveKind(task) == "surge", "legacy layout role cannot restore task=" + task);
            // Fresh caps are indexed by difficulty 0 to 3.
            Check(EndgameAccount.DeadnetTierCap(0) == 200 && EndgameAccount.DeadnetTierCap(1) == 200 &&
                EndgameAccount.DeadnetTierCap(2) == 300 && EndgameAccount.DeadnetTierCap(3) == 400,
                "fresh caps Easy/Normal 200, Hard 300, Inferno 400");

            // Hub launch, not campaign start, owns returning to the source city.
            hero.level = 30; hero.tree = new SkillTree(hero.kind) { level = 30 };
            // Before entering the hub, the preview flag must be off, so this return path uses the
            // ordinary campaign context.
            Check(!EndgamePreview.Active, "ordinary city return uses campaign context");
            // Writes a hub_return checkpoint holding the current stage, encounter, boss flag and
            // position as an x,y list. This is what leaving the hub should restore later.
            int campaignStage = Prefs.stage, campaignEncounter = Prefs.encounter;
            Prefs.gateway["hub_return"] = new Dictionary<string, object> { { "stage", campaignStage },
                { "encounter", campaignEncounter }, { "boss_defeated", false },
                { "position", new List<object> { hero.Position.x, hero.Position.y } } };
            EnterHaven(true, "arlington"); yield return Frames(2);
            Vector2 sourceCityPosition = hero.Position;
            // The checkpoint is captured as JSON text so it can be compared exactly after the
            // Deadnet round trip.
            string sourceCheckpoint = Json.Write(J.Obj(Prefs.gateway, "hub_return"));
            mode = GameMode.Pause;
            Check(InHaven && J.B(Prefs.gateway, "hub_active"), "hub-entry regression begins in actual active Arlington Haven");
            if (DeadnetProbeStart(1, 1)) {
                // The run object is held in a local because LeaveDeadnet clears the deadnet field.
                DeadnetRun hubRun = deadnet;
                Check(!InHaven && !J.B(Prefs.gateway, "hub_active") && InDeadnet,
                    "hub gate clears sanctuary and persisted hub-active state");
                // One second of ticking from a fresh 900-second clock must give elapsed 1 and
                // remaining 899.
                TickDeadnet(1f);
                Check(hubRun.running && hubRun.seconds == 1f && hubRun.remaining == 899f,
                    "hub-launched Deadnet clock advances normally");
                menus.ShowPause();
                bool sanctuaryMenu = false;
                // Looks through every Text label under the pause menu for the sanctuary transit
                // entry.
                foreach (Text text in menus.GetComponentsInChildren<Text>())
                    sanctuaryMenu |= text.text == "SAFEHOUSE TRANSIT";
                Check(!sanctuaryMenu, "Deadnet pause cannot expose sanctuary transit");
                SaveLoadout(true);
                // Reads the save file from disk rather than in-memory Prefs, so the check covers
                // what a reload would actually see.
                Dictionary<string, object> savedData = J.Obj(Json.Parse(File.ReadAllText(Prefs.FilePath)));
                Check(!J.B(J.Obj(savedData, "gateway"), "hub_active"),
                    "Deadnet save cannot reopen stale hub-active state");
                LeaveDeadnet();
                // Returning must land in the same Arlington haven within 1 unit of the departure
                // point, with hub-active set again and no leftover activity-return entry.
                Check(deadnet == null && InHaven && HavenSite == "arlington" && mode == GameMode.Play &&
                    Vector2.Distance(hero.Position, sourceCityPosition) < 1f &&
                    J.B(Prefs.gateway, "hub_active") && !J.Has(Prefs.gateway, "hub_activity_return"),
                    "ordinary hub-launched Deadnet returns to its source city and departure position");
                Check(Json.Write(J.Obj(Prefs.gateway, "hub_return")) == sourceCheckpoint,
                    "source-city return preserves the original campaign checkpoint");
                // Leaving the haven goes back to the campaign; stage and encounter must equal the
                // values captured before the hub was entered.
                LeaveHaven(); yield return Frames(3);
                Check(stage == campaignStage && Prefs.stage == campaignStage &&
                    Prefs.encounter == campaignEncounter && !InHaven,
                    "campaign return keeps original saved chapter/checkpoint outside sanctuary");
                mode = GameMode.Pause;
            }
            // The hub run changed the account and hero, so the account is reset before the meter
            // scenarios.
            DeadnetProbeAccount();

            // Fresh setup: no frozen mid-combat/fetch/priority/escort/defend/extraction objects.
            if (DeadnetProbeStart(1, 1)) {
                DeadnetRun run = deadnet;
                Check(run.remaining == 900f && run.highestAtEntry == 1 && run.difficulty == 1,
                    "entry captures clock, highest tier and difficulty");
                // The objective is kept in a local so its complete flag can be checked after the
                // meter fills.
                DeadnetObjective fresh = run.objective;
                Check(fresh.kind == "surge" && fresh.pods.Count == 0 && fresh.marked.Count == 0 &&
                    fresh.uplink == null && fresh.courier == null,
                    "fresh run creates no fetch/escort/defend/priority-target objects");

                // Existing saves did not know the kill-meter rule. Legacy phase
                // flags cannot terminalize, transfer or reward the new route.
                CompleteDeadnetObjective(); EnterCore(); TickCore(10f);
                // Completing the objective, entering the arena and ticking it on an empty meter
                // must leave the meter at 0 with no guardian.
                Check(run.surge == 0f && !run.surgeFull && !run.inCore && !run.bossSpawned && boss == null,
                    "legacy completion and early arena calls cannot summon guardian");
                Check(!DeadnetTerminal(null), "Deadnet terminal cannot complete collection task");

                // Controlled corridor/relocation semantics under the generated route,
                // still without old bosses, markers, fetching interactions or timers.
                run.groups[1] = new DeadnetRun.RoomGroup { expected = 1, created = 1 };
                // Room group 1 expects one foe and has created one, and the room is marked as a
                // pending branch. The single kill in room 1 therefore completes the pack and
                // credits one risk cache.
                run.branchPending.Add(1);
                Foe route = DeadnetProbeKill(false, false, 1);
                DeadnetNear(run.surge, 1f, "normal kill adds 1%");
                Check(run.groups[1].defeated == 1 && run.pendingCache.Count == 1 && run.branchCredit.Contains(1),
                    "risk cache credited only after complete pack");
                // The same dead foe's death event is sent again; kills, pack count, cache count
                // and meter must all stay where the first kill left them.
                DeadnetKilled(route);
                Check(run.kills == 1 && run.groups[1].defeated == 1 && run.pendingCache.Count == 1 && run.surge == 1f,
                    "repeated death event cannot duplicate meter, pack credit or risk gear");

                // Exact increments for elite and nemesis.
                DeadnetProbeKill(true);
                // 1 point from the normal kill plus 4 from the elite gives 5.
                DeadnetNear(run.surge, 5f, "elite kill adds 4%");
                DeadnetProbeKill(true, true);
                // An elite nemesis adds 10 in total, giving 15, not 1 + 4 + 10 = 15 plus another
                // 4.
                DeadnetNear(run.surge, 15f, "nemesis kill adds 10%, not elite plus nemesis");
                // One cache from the completed pack plus two from the nemesis gives three.
                Check(run.pendingCache.Count == 3, "nemesis retains two deferred gear rolls");
            
            // Guardian is not eligible at 99 and cannot be forced by early arena/complete.
                for (int i = 0; i < 84; i++) DeadnetProbeKill();
                // 84 normal kills take the meter from 15 to 99; one point short, arena entry and
                // ticking must still refuse.
                EnterCore(); TickCore(10f);
                Check(run.surge == 99f && !run.inCore && !run.bossSpawned, "99% does not open arena");
                // The 100th point fills the meter and completes the objective, but the guardian
                // waits for the transfer.
                DeadnetProbeKill();
                Check(run.surge == 100f && run.surgeFull && fresh.complete && !run.bossSpawned,
                    "100% completes meter; guardian still waits for transfer");
                // No transfer after 2.9 seconds, transfer after 3.1, so the transfer delay lies
                // between those two times.
                TickNetwork(2.9f); Check(!run.inCore, "guardian transfer retains visible delay");
                TickNetwork(0.2f); Check(run.inCore, "full meter transfers after delay");

                // Correct highest-tier speed unlock uses timer elapsed at kill.
                int matBefore = EndgameAccount.Materials;
                int inboxBefore = EndgameAccount.Inbox.Count;
                // Remaining 600 is at least 480, which earns three unlocks, so a run entered at
                // tier 1 leaves the ladder at 4.
                Foe guardian = DeadnetProbeGuardian(600f);
                Check(run.bossDefeated && !run.running && EndgameAccount.Banked("deadnet:" + run.id),
                    "guardian kill atomically banks reward transaction");
                Check(run.unlocksEarned == 3 && EndgameAccount.MaxDepthFor(chosen, 1) == 4,
                    "fast highest-tier guardian clear unlocks three tiers");
                // The inbox must grow by exactly the number of items the run secured, so gear
                // reaches the account before the chest is opened.
                Check(EndgameAccount.Materials > matBefore && EndgameAccount.Inbox.Count == inboxBefore + run.secured.Count,
                    "risk/nemesis/guardian rewards preserved in account vault before chest");
                int materialsAfterDeath = EndgameAccount.Materials;
                int inboxAfterDeath = EndgameAccount.Inbox.Count;
                // Replays the guardian's death event. Materials, inbox and ladder must stay at the
                // values captured just above.
                DeadnetKilled(guardian);
                Check(materialsAfterDeath == EndgameAccount.Materials && inboxAfterDeath == EndgameAccount.Inbox.Count &&
                    EndgameAccount.MaxDepthFor(chosen, 1) == 4,
                    "duplicate guardian event cannot pay or advance another three tiers");
                // Saves, wipes the in-memory endgame data and relaunches. The unlocks, gear and
                // ledger entry checked next can then only come from the saved file.
                SaveLoadout(true);
                Prefs.endgame = new Dictionary<string, object>();
                Relaunch();
                Check(EndgameAccount.MaxDepthFor(chosen, 1) == 4 &&
                    materialsAfterDeath == EndgameAccount.Materials && inboxAfterDeath == EndgameAccount.Inbox.Count &&
                    EndgameAccount.Banked("deadnet:" + run.id), "crash before opening chest retains unlocks, gear, materials and ledger");
                // The unlocks must not reach the lightstorm hero or difficulty 2 of the chosen
                // hero.
                Check(EndgameAccount.MaxDepthFor("lightstorm", 1) == 1 && EndgameAccount.MaxDepthFor(chosen, 2) == 1,
                    "new unlocks do not leak to another hero or difficulty");

                Pickup chest = pickups.Find(p => p != null && p.key == "deadnet" && p.kind == "chest");
                Check(chest != null, "guardian reward chest exists");
                if (chest != null) {
                    int totalBefore = hero.backpack.Count + EndgameAccount.Inbox.Count;
                    // The chest is opened twice. Gear may move from inbox to backpack, but their
                    // combined count and the materials must not grow.
                    OpenDeadnetChest(chest); OpenDeadnetChest(chest);
                    Check(hero.backpack.Count + EndgameAccount.Inbox.Count == totalBefore && EndgameAccount.Materials == materialsAfterDeath,
                        "opening reward chest twice only delivers existing banked gear");
                }
            }
            yield return Frames(2);

            // The three exact boundaries plus floating-point zero/last-instant guardian clears.
            foreach (float tierCase in new[] { 480f, 479.9f, 240f, 239.9f, 0.1f, 0.00001f }) {
                DeadnetProbeAccount();
                if (DeadnetProbeStart(1, 1)) {
                    DeadnetRun original = deadnet; DeadnetProbeFill();
                    Foe killed = DeadnetProbeGuardian(tierCase);
                    // Maps remaining seconds to unlocks. 480 gives 3, 479.9 gives 2, 240 gives 2,
                    // 239.9 gives 1, and both 0.1 and 0.00001 give 1.
                    int expectedUnlock = tierCase >= 480f ? 3 : tierCase >= 240f ? 2 : 1;
                    Check(original.bossDefeated && original.unlocksEarned == expectedUnlock &&
                        EndgameAccount.MaxDepthFor(chosen, 1) == 1 + expectedUnlock,
                        "guardian speed unlock remaining=" + tierCase + " unlock=" + expectedUnlock);
                    // Only the 0.00001 case passes this threshold, and it gets the extra checks on
                    // the recorded time and duplicate payment.
                    if (tierCase < 0.0001f) {
                        // Reads the stored time for tier 1 from the chosen hero's difficulty-1
                        // solo record. With 0.00001 left, elapsed must fall strictly between
                        // 899.999 and 900, so the value was not rounded up to the rejected 900.
                        double recordedTime = Convert.ToDouble(J.Get(J.Obj(J.Obj(J.Obj(EndgameAccount.Data(), "records"),
                            chosen + ":1:solo"), "times"), "1"));
                        Check(recordedTime < 900d && recordedTime > 899.999 &&
                            EndgameAccount.Banked("deadnet:" + original.id),
                            "tiny positive guardian clock banks and records a genuine on-time clear without float rounding");
                        int materialsBefore = EndgameAccount.Materials;
                        int inboxBefore = EndgameAccount.Inbox.Count;
                        // Replaying the guardian death must pay nothing more and leave the ladder
                        // at 2.
                        DeadnetKilled(killed);
                        Check(materialsBefore == EndgameAccount.Materials && inboxBefore == EndgameAccount.Inbox.Count &&
                            EndgameAccount.MaxDepthFor(chosen, 1) == 2,
                            "tiny positive guardian clear unlocks and pays exactly once");
                    }
                    yield return Frames(2);
                }
            }

            // A lower-tier clear and a changed menu difficulty cannot advance the captured ladder.
            DeadnetProbeAccount();
            // A 60-second clear at tier 1 raises the ladder to 4 before the run starts. The run
            // below then starts at tier 1, lower than its highest tier of 4.
            EndgameAccount.RecordDeadnetClear(1, 60d, chosen, 1, 1);
            if (DeadnetProbeStart(1, 1)) {
                DeadnetRun lowerFast = deadnet; DeadnetProbeFill();
                // The menu difficulty is changed mid-run. The run must keep using the difficulty
                // it captured at entry, so difficulty 2 stays at tier 1.
                Prefs.difficulty = 2;
                // 800 seconds remaining would be worth three unlocks on the highest tier, but this
                // lower-tier clear must earn none.
                DeadnetProbeGuardian(800f);
                Check(lowerFast.highestAtEntry == 4 && lowerFast.unlocksEarned == 0 &&
                    EndgameAccount.MaxDepthFor(chosen, 1) == 4 && EndgameAccount.MaxDepthFor(chosen, 2) == 1,
                    "lower-tier fast clear and changed menu difficulty preserve captured ladder");
            }
            yield return Frames(2);

            // A zero-clock kill misses the deadline exactly: terminal failure, no rewards.
            DeadnetProbeAccount();
            if (DeadnetProbeStart(1, 1)) {
                DeadnetRun exact = deadnet; DeadnetProbeFill();
                // Remaining 0 sets elapsed to the full 900, so the kill counts as past the
                // deadline.
                DeadnetProbeGuardian(0f);
                Check(exact.finished && !exact.bossDefeated && !EndgameAccount.Banked("deadnet:" + exact.id) &&
                    EndgameAccount.Materials == 0 && EndgameAccount.MaxDepthFor(chosen, 1) == 1,
                    "zero-clock guardian kill fails without rewards or unlocks");
            }
            yield return Frames(2);

            // Production countdown and first/second player death costs.
            DeadnetProbeAccount();
            if (DeadnetProbeStart(1, 1)) {
                // A 0.02-second tick against 0.01 remaining overshoots zero, and the run must end
                // with the TIME EXPIRED failure.
                DeadnetRun timedOut = deadnet; timedOut.remaining = 0.01f;
                TickDeadnet(0.02f);
                Check(timedOut.finished && !timedOut.running && timedOut.failure == "TIME EXPIRED" &&
                    EndgameAccount.Materials == 0 && EndgameAccount.MaxDepthFor(chosen, 1) == 1,
                    "production countdown expires without reward");
            }
            yield return Frames(2);
            DeadnetProbeAccount();
            if (DeadnetProbeStart(1, 1)) {
                // From 70 seconds, the first death's 30-second penalty leaves 40.
                DeadnetRun deaths = deadnet; deaths.remaining = 70f;
                hero.godMode = false; hero.Die();
                Check(deaths.deaths == 1 && deaths.penaltySeconds == 30 && deaths.remaining == 40f,
                    "actual first player death costs 30 seconds");
                // The second death costs 60, bringing the penalty to 90. 40 - 60 would be -20, so
                // remaining must stop at 0 and the run end unrewarded.
                DeadnetRevive(); mode = GameMode.Pause; hero.Die();
                Check(deaths.finished && deaths.deaths == 2 && deaths.penaltySeconds == 90 &&
                    deaths.remaining == 0f && EndgameAccount.Materials == 0 &&
                    EndgameAccount.MaxDepthFor(chosen, 1) == 1,
                    "second death costs 60 seconds and prevents expired-run rewards");
            }
            yield return Frames(2);

            // Every contract kind pays once, and only after its guardian falls.
            foreach (string kind in ContractKinds) {
                DeadnetProbeAccount();
                // Contract runs start at tier 35, rank 2. highestAtEntry must be 0, since the
                // check below finds no ladder tier captured.
                if (DeadnetProbeStart(35, 1, kind, 2)) {
                    DeadnetRun run = deadnet;
                    Check(run.remaining == 900f && run.highestAtEntry == 0 && run.objective.kind == "surge" &&
                        run.objective.pods.Count == 0, kind + " contract has 15-minute meter and no collection task");
                    // Calling the contract and objective completions early must neither pay nor
                    // move the meter.
                    CompleteContract(); CompleteDeadnetObjective();
                    Check(Restoration == 0 && !run.finished && run.surge == 0f,
                        kind + " cannot pay before guardian");
                    DeadnetProbeFill();
                    Check(Restoration == 0 && !run.finished, kind + " full meter does not yet pay");
                    // 600 seconds remaining would earn three unlocks on a ladder run, but the
                    // contract run must earn none.
                    Foe contractBoss = DeadnetProbeGuardian(600f);
                    Check(run.finished && run.bossDefeated && EndgameAccount.Banked("contract:" + run.id) &&
                        Restoration == 1 && J.I(EndgameAccount.Data(), "contracts_completed", 0) == 1,
                        kind + " guardian pays/restores once");
                    int materialsPaid = EndgameAccount.Materials;
                    int totalGearPaid = hero.backpack.Count + EndgameAccount.Inbox.Count;
                    // Payment must equal the economy's rank-2 material amount for the hero, plus
                    // exactly one gear item across backpack and inbox.
                    Check(materialsPaid == EndgameEconomy.ContractMaterials(2, chosen) && totalGearPaid == 1,
                        kind + " preserves rank-2 material and one-item payout");
                    Check(EndgameAccount.MaxDepthFor(chosen, 1) == 1 && run.unlocksEarned == 0,
                        kind + " cannot bypass ladder via contract rank");
                    // Only the survivors contract adds 4 recovered profiles and only the tech
                    // contract adds 3 recovered tech; every other kind leaves both at 0.
                    Check(J.I(EndgameAccount.Data(), "recovered_profiles", 0) ==
                        (kind == "survivors" ? 4 : 0) &&
                        J.I(EndgameAccount.Data(), "tech_recovered", 0) ==
                        (kind == "tech" ? 3 : 0), kind + " preserves recovery counters");
                    // Replays every completion path and the guardian's death; none may pay again
                    // or raise restoration past 1.
                    CompleteContract(); CompleteDeadnetObjective();
                    DeadnetKilled(contractBoss);
                    Check(materialsPaid == EndgameAccount.Materials &&
                        totalGearPaid == hero.backpack.Count + EndgameAccount.Inbox.Count && Restoration == 1,
                        kind + " repeated completion/death calls cannot pay twice");

                    // Wiping in-memory endgame data before relaunch makes the following checks
                    // depend on the saved file alone.
                    SaveLoadout(true); Prefs.endgame = new Dictionary<string, object>();
                    Relaunch(); Check(Restoration == 1 &&
                        EndgameAccount.Banked("contract:" + run.id) && EndgameAccount.Materials == materialsPaid,
                        kind + " rewards and restoration persist across relaunch");
                    yield return Frames(2);
                }
            }

            // A fast clear next to each cap clamps to it for every class and difficulty.
            DeadnetProbeAccount();
            // For each class and difficulty 0 to 3, the record is seeded one below the cap. A
            // 60-second clear would earn three tiers but is clamped to one. For example, on Normal
            // with cap 200, the ladder goes from 199 to 200, and clearing 200 or 201 then returns
            // 0.
            foreach (string c in GameData.Classes.Keys) {
                for (int d = 0; d < 4; d++) {
                    int cap = EndgameAccount.DeadnetTierCap(d);
                    Dictionary<string, object> records = J.Obj(EndgameAccount.Data(), "records");
                    string recordKey = c + ":" + d + ":solo";
                    records[recordKey] = new Dictionary<string, object> { { "unlocked_depth", cap - 1 } };
                    int result = EndgameAccount.RecordDeadnetClear(cap - 1, 60d, c, d, cap - 1);
                    Check(result == 1 && EndgameAccount.MaxDepthFor(c, d) == cap,
                        "fast near-cap clear clamps unlock " + recordKey + " cap=" + cap);
                    Check(EndgameAccount.RecordDeadnetClear(cap, 60d, c, d, cap) == 0 &&
                        EndgameAccount.RecordDeadnetClear(cap + 1, 60d, c, d, cap + 1) == 0 &&
                        EndgameAccount.MaxDepthFor(c, d) == cap,
                        "last-tier/over-cap clear cannot exceed cap " + recordKey);
                }
            }

            // Invalid or expired clear times are rejected.
            foreach (float badTime in new[] { 900f, 901f, -1f, float.NaN, float.PositiveInfinity })
                Check(EndgameAccount.RecordDeadnetClear(1, badTime, chosen, 1, 1) == 0,
                    "invalid/expired record rejected time=" + badTime);

            // Production entry rejects tiers past the cap, tier zero and unknown contracts.
            deadnet = null; hero.dead = false; hero.level = 30;
            // Tier 201 is one past the Normal cap of 200 and tier 0 is below the first tier, so
            // both must fail, as must an unknown contract name.
            Check(!StartDeadnet(201, 4242, "", false, "", 0) && !StartDeadnet(0, 4242, "", false, "", 0) &&
                !StartDeadnet(1, 4242, "", false, "invalid_contract", 1),
                "production entry rejects over-cap/zero tiers and unknown contracts");

            // Legacy shared progression seeds every ladder.
            Dictionary<string, object> legacy = new Dictionary<string, object> {
                { "save_version", 2 }, { "class", chosen }, { "difficulty", 1 }, { "has_run", true },
                { "full_campaign_completed", true },
                { "loadout", new Dictionary<string, object> { { chosen, hero.Snapshot() } } },
                { "endgame", new Dictionary<string, object> {
                    { "depth", 41 }, { "completed_depth", 80 },
                    { "records", new Dictionary<string, object> { { chosen + ":2:solo",
                        new Dictionary<string, object> { { "depth", 95 }, { "times", new Dictionary<string, object> {
                            {"95",700f} } } } } } } } } };
            // The fixture is a version-2 save with a shared depth 41 and completed depth 80. It
            // also holds a difficulty-2 solo record at depth 95 with a 700-second time.
            string path = Path.Combine(fixtures, "deadnet_v2_save.json");
            // Writing the file and loading it through Prefs runs the migration the checks below
            // inspect.
            File.WriteAllText(path, Json.Write(legacy)); Prefs.UseFile(path); Prefs.Load();
            // 96 is one past 95, the largest depth in the fixture. It must reach Inferno for the
            // chosen hero and Normal for another hero alike.
            Check(EndgameAccount.MaxDepthFor(chosen, 3) == 96 &&
                EndgameAccount.MaxDepthFor("lightstorm", 1) == 96,
                "legacy shared unlocks/best cleared depth seed all ladders without revoking access");
            // The record stored under difficulty 2 must reappear under difficulty 3 with its depth
            // and time unchanged.
            Dictionary<string, object> migratedRecord = J.Obj(J.Obj(EndgameAccount.Data(), "records"),
                chosen + ":3:solo");
            Check(J.I(migratedRecord, "depth", 0) == 95 &&
                J.F(J.Obj(migratedRecord, "times"), "95", 0f) == 700f,
                "legacy hardest-mode best time preserved under Inferno identity");
            // A 60-second clear of tier 96 earns three tiers, giving 99 on difficulty 3, while
            // difficulty 1 stays at 96.
            EndgameAccount.RecordDeadnetClear(96, 60d, chosen, 3, 96);
            Check(EndgameAccount.MaxDepthFor(chosen, 3) == 99 &&
                EndgameAccount.MaxDepthFor(chosen, 1) == 96,
                "post-migration fastest clear advances only its ladder");
            // Saves, wipes memory and reloads to prove the migrated and new unlocks round-trip
            // through JSON.
            Prefs.Save(false); Prefs.endgame = new Dictionary<string, object>(); Prefs.Load();
            Check(EndgameAccount.MaxDepthFor(chosen, 3) == 99 &&
                EndgameAccount.MaxDepthFor("lightstorm", 1) == 96,
                "legacy baseline and new per-difficulty unlocks survive JSON reload");
            // Caps follow the legacy depth. Normal becomes 501, and Hard and Inferno stay 100 and
            // 200 above it, the same spacing as the fresh 200, 300 and 400.
            Prefs.endgame = new Dictionary<string, object> { { "depth", 501 }, { "completed_depth", 500 } };
            Check(EndgameAccount.MaxDepthFor(chosen, 1) == 501 &&
                EndgameAccount.DeadnetTierCap(1) == 501 && EndgameAccount.DeadnetTierCap(2) == 601 &&
                EndgameAccount.DeadnetTierCap(3) == 701,
                "legacy tiers beyond new normal cap stay available; harder caps remain higher");
            // Negative depths and a records field that is a string instead of an object must fall
            // back to tier 1 and the default Inferno cap of 400.
            Prefs.endgame = new Dictionary<string, object> { { "depth", -7 }, { "completed_depth", -3 },
                { "records", "damaged" } };
            Check(EndgameAccount.MaxDepthFor(chosen, 1) == 1 &&
                EndgameAccount.DeadnetTierCap(3) == 400,
                "damaged progression fields fall back to a playable tier/cap");
            // A legacy depth read back as a JSON double keeps its exact value.
            Prefs.endgame = J.Obj(Json.Parse(Json.Write(new Dictionary<string, object> { { "depth", 177932586 } })));
            // 177932586 is larger than 2^24 (16777216), so a single-precision float could not hold
            // it exactly. The Hard cap must be exactly 100 higher, 177932686.
            Check(EndgameAccount.MaxDepthFor(chosen, 1) == 177932586 &&
                EndgameAccount.DeadnetTierCap(2) == 177932686,
                "integer legacy progression survives JSON doubles without float precision loss");
            // A cap at int.MaxValue must clamp rather than wrap negative.
            Prefs.endgame = new Dictionary<string, object> { { "depth", int.MaxValue },
                { "completed_depth", int.MaxValue } };
            // Adding the 100 or 200 cap offsets to int.MaxValue would overflow, so both tier and
            // cap must stop at int.MaxValue.
            Check(EndgameAccount.MaxDepthFor(chosen, 1) == int.MaxValue &&
                EndgameAccount.DeadnetTierCap(3) == int.MaxValue,
                "overflowing imported cap cannot wrap negative");

            // A raw legacy Inferno profile is held: loading keeps its exact account and build,
            // and saving leaves its primary and backup bytes untouched.
            string rawInfernoPath = Path.Combine(fixtures, "deadnet_v2_raw_inferno_held.json");
            // Copies the migration fixture but marks its difficulty as 2. Loading this copy must
            // put the profile on hold instead of migrating it.
            Dictionary<string, object> rawLegacy = J.Obj(Json.Clone(legacy));
            rawLegacy["difficulty"] = 2;
            string rawInfernoText = Json.Write(rawLegacy);
            // The backup gets an extra newline so the byte comparison can tell primary and backup
            // apart.
            string rawInfernoBackup = rawInfernoText + "\n";
            File.WriteAllText(rawInfernoPath, rawInfernoText);
            File.WriteAllText(rawInfernoPath + ".bak", rawInfernoBackup);
            Prefs.UseFile(rawInfernoPath); Prefs.Load();
            Check(Prefs.LegacyProfileWriteHeld003 && Prefs.loadedVersion == 2 &&
                Prefs.LegacyAccessMigrationReady015,
                "raw legacy Inferno is staged and held before dedicated atomic migration");
            // The held profile's endgame data and loadouts must serialise exactly like the raw
            // file, and no campaign victory may be created for it.
            Check(Json.Write(Prefs.endgame) == Json.Write(J.Obj(rawLegacy, "endgame")) &&
                Json.Write(Prefs.loadouts) == Json.Write(J.Obj(rawLegacy, "loadout")) &&
                CampaignProgression.IsInferno(chosen) && !CampaignProgression.OriginalComplete(chosen),
                "staged legacy exception retains exact account/build and invents no original victory");
            // The held record keeps its difficulty-2 key; no difficulty-3 copy may appear.
            Dictionary<string, object> rawRecords = J.Obj(Prefs.endgame, "records");
            Check(J.I(J.Obj(rawRecords, chosen + ":2:solo"), "depth", 0) == 95 &&
                !rawRecords.ContainsKey(chosen + ":3:solo"),
                "held raw Inferno account does not silently remap historical record identity");
            // An ordinary save of a held profile must report failure, no full protection, and the
            // legacy_profile_held journal status.
            Prefs.Save(false);
            Check(!Prefs.LastSaveSucceeded && !Prefs.LastSaveFullyProtected &&
                Prefs.JournalStatus == "legacy_profile_held",
                "held raw Inferno refuses ordinary save with truthful protection status");
            Prefs.Load(); Prefs.Save(false);
            Check(File.ReadAllText(rawInfernoPath) == rawInfernoText &&
                File.ReadAllText(rawInfernoPath + ".bak") == rawInfernoBackup,
                "held raw Inferno repeated load/save preserves exact primary and distinct backup bytes");
            // Looks for every temporary and commitment side file the save path could create next
            // to the held profile; none may exist.
            bool heldTemporaryCreated = false;
            foreach (string suffix in new[] { ".tmp", ".inferno-commitments.json",
                ".inferno-commitments.json.bak", ".inferno-commitments.json.tmp",
                ".inferno-commitments.json.pending", ".inferno-commitments.json.pending.bak",
                ".inferno-commitments.json.pending.tmp" })
                heldTemporaryCreated |= File.Exists(rawInfernoPath + suffix);
            Check(!heldTemporaryCreated,
                "held raw Inferno creates no save temp or commitment proof files");
            // Loading the migrated Normal fixture again must clear the hold and keep its 99 and 96
            // ladders.
            Prefs.UseFile(path); Prefs.Load();
            Check(!Prefs.LegacyProfileWriteHeld003 && EndgameAccount.MaxDepthFor(chosen, 3) == 99 &&
                EndgameAccount.MaxDepthFor("lightstorm", 1) == 96,
                "ordinary migrated Normal namespace reload clears only prior namespace hold and preserves ladders");
            // Restores the save path that was active before the test body began.
            Prefs.UseFile(testPath);
        }
    }
}
