/*
 * Runs a coroutine end-to-end check of the permanent Inferno new-game-plus flow across every hero
 * class. It drives the real game APIs and compares JSON snapshots and raw save-file text before
 * and after each step. It first builds a completed Normal level-30 build for each class. It then
 * commits each class to Inferno while injecting save faults through Prefs flags and journal hooks,
 * and plays six seeded chapter exits with their rewards, Echo and cosmetic choices. Farming runs,
 * conflicting pending-commitment evidence and legacy save migration follow, and all phases share
 * ngFile001, Prefs and the live hero, so each phase starts from the disk state the previous one
 * left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// The phases must run in this order. The commitment loop compares against the snapshots the
    /// first loop stores in beforeByClass, and the chapter loop needs every class already
    /// committed. Each fault flag is switched on just before one call and off just after it, so
    /// later saves in the same phase run normally.
    /// </summary>
    IEnumerator NgTests001() {
        // The nested route-compatibility coroutine is yielded so it finishes before any fixture in
        // this method is built.
        yield return NgReplayRouteCompatibility003();
        NgFresh001("seltavik");
        // Every hero has a distinct level-30 production build before any commitment.
        Dictionary<string, string> beforeByClass = new Dictionary<string, string>();
        // For each class this builds a level-30 hero with a bought Core rank, a bought active
        // skill, an equipped weapon, six recorded chapter victories and one Overclock purchase. It
        // then stores the hero's snapshot JSON as the baseline that every later restore is
        // compared against.
        foreach (string clsName in GameData.Classes.Keys) {
            NewGame(clsName);
            yield return Frames(2);
            // Each NewGame or continue in this test is followed by PendingContinue and another
            // two-frame yield before the hero is read.
            menus.PendingContinue(); yield return Frames(2);
            Check(hero != null && hero.kind == clsName, clsName + " real NewGame/StageCard constructs hero");
            // Without a hero every following line would dereference null, so the whole coroutine
            // stops here.
            if (hero == null) yield break;
            // hero.level and hero.tree.level are set together so both report 30. The xp, gold,
            // potion and storage values are non-default, so a restore that drops any of them
            // changes the snapshot JSON.
            hero.level = hero.tree.level = 30; hero.tree.RememberLevel(30); hero.xp = 17; hero.gold = 23456;
            hero.potions = 3; hero.backpackUpgrade = 2; hero.stashUpgrade = 3;
            Check(hero.tree.UpgradeCore(0), clsName + " prepares a purchased Core rank");
            Check(hero.tree.Buy(0, 0), clsName + " prepares a purchased active skill");
            string[] kinds = ItemCatalog.LootKinds(clsName);
            // Picks the first loot kind whose catalog definition has a true weapon flag.
            // Array.Find returns null when none matches, which the next Check reports and the if
            // skips.
            string weaponKind = Array.Find(kinds, kind => J.B(ItemCatalog.DefOf(kind), "weapon"));
            Check(!string.IsNullOrEmpty(weaponKind), clsName + " compatible production weapon exists");
            if (!string.IsNullOrEmpty(weaponKind)) {
                // Because the Check uses &&, Equip by uid is only attempted after AddItem returns
                // true.
                Item weapon = ItemCatalog.Make(weaponKind, 3, false, clsName, 30, 30);
                Check(hero.AddItem(weapon) && hero.Equip(weapon.uid), clsName + " actual AddItem/Equip stores unique gear");
            }
            hero.RecalculateEquipment();
            // No victory has been recorded yet, so the level-30 geared hero must not be eligible.
            // This shows eligibility comes from recorded chapters, not from level or gear.
            Check(!EndgameAccount.Eligible(hero) && !EndgameAccount.BuildEligible(hero), clsName + " new level30 fixture does not invent a campaign victory");
            // Records chapters 0 to 5 as original victories; the checks below treat these six as a
            // completed Normal campaign.
            for (int victory = 0; victory < 6; victory++) CampaignProgression.RecordOriginalChapter(clsName, victory);
            NgCase001("seed_normal_victory", clsName, "state_fixture", new Dictionary<string, object>{{"chapters", 6}});
            // Rank is written straight into the account data so the Overclock purchase on the next
            // line has an allocation to spend.
            EndgameAccount.Data()["rank"] = 12;
            Check(EndgameAccount.Buy(clsName, "primary", 1), clsName + " earned Overclock allocation uses real API");
            hero.RecalculateEquipment();
            hero.SetEquipmentDefaultAppearance001(true);
            // A per-class marker in the wardrobe lets the commitment checks later compare
            // styleWardrobe JSON and detect any lost entry.
            Prefs.styleWardrobe[clsName] = new Dictionary<string, object>{{"fixture_marker", "preserved_" + clsName}};
            // SaveLoadout runs before the snapshot is taken, so the baseline matches the saved
            // build that later continues reload.
            SaveLoadout(true);
            beforeByClass[clsName] = Json.Write(hero.Snapshot());
            Check(EndgameAccount.Eligible(hero) && EndgameAccount.BuildEligible(hero), clsName + " completed Normal build has activities and earned build");
        }
        // Loadouts JSON is captured once all classes are saved; it must be identical again after
        // every class has been committed.
        string beforeLoadouts = Json.Write(Prefs.loadouts);
        NgSafePresentation001();
        // other is always a class different from the current hero, so the continue below needs an
        // outgoing save. The old values capture the live and on-disk state that the failed switch
        // must leave unchanged.
        string other = hero.kind == "angela" ? "lyra" : "angela", oldChosen = chosen, oldCtx = Json.Write(CampaignProgression.CaptureContext()),
            oldFile = File.ReadAllText(ngFile001), oldProgress = Json.Write(Prefs.campaignProgression);
        Hero oldHero = hero; GameMode oldMode = mode;
        // With the crash flag set the outgoing save fails. The following Check requires
        // ContinueHeroCampaign to abandon the switch instead of tearing down the current hero.
        Prefs.testCrashBeforeReplace = true; ContinueHeroCampaign(other); Prefs.testCrashBeforeReplace = false;
        Check(chosen == oldChosen && hero == oldHero && mode == oldMode && Json.Write(CampaignProgression.CaptureContext()) == oldCtx &&
            Json.Write(Prefs.campaignProgression) == oldProgress && File.ReadAllText(ngFile001) == oldFile,
            "FAILED outgoing character save must leave active hero/checkpoint intact");
        // Clears the scene and reloads Prefs from disk, so the loop below starts from saved state
        // only.
        ClearLevel(); companion = null; mode = GameMode.Menu; Prefs.Load(); chosen = Prefs.chosenClass;
        ContinueHeroCampaign(Prefs.chosenClass); yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        // Commit loop, per class: switch in, move to the safehouse, press Cancel, try two kinds of
        // failed commitment, then commit for real. The result must then survive reloads, journal
        // faults, an interrupted post-primary save and a corrupt primary file.
        foreach (string kind in GameData.Classes.Keys) {
            ContinueHeroCampaign(kind); yield return Frames(2);
            menus.PendingContinue(); yield return Frames(2);
            NgSafePresentation001();
            // Comparing written snapshot JSON catches any changed field, including UIDs, tree
            // ranks, storage, gold and potions.
            Check(Json.Write(hero.Snapshot()) == beforeByClass[kind], kind + " switch restores complete snapshot including UIDs/positions/tree/storage/gold/potions");
            string switchedSnapshot = Json.Write(hero.Snapshot());
            Check(InHaven || CanTravelToHaven, kind + " preview fixture can use actual safehouse travel outside combat");
            // Travels only when not already in the haven; arlington is also the hub location used
            // by the farming fixture.
            if (!InHaven) EnterHaven(false, "arlington");
            yield return Frames(2);
            Check(InHaven && CampaignTransitionSafe(out _) && Prefs.LastSaveSucceeded && Json.Write(hero.Snapshot()) == switchedSnapshot,
                kind + " real safehouse preview setup preserves carried build and actual entry permission");
            yield return NgRewardPreviewBeforeEntry006(kind);
            NgSafePresentation001();
            // This baseline is captured after the reward preview, so the later comparisons measure
            // the commitment itself and not the preview.
            var beforeStorage = StorageOwned(hero);
            var beforeStats = StorageStats(hero);
            string beforeSnapshot = Json.Write(hero.Snapshot()), beforeEndgame = Json.Write(Prefs.endgame), beforeWardrobe = Json.Write(Prefs.styleWardrobe),
                beforeAppearance = Json.Write(Prefs.gearAppearance), beforeBindings = Json.Write(Prefs.pcBindings),
                beforeProgress = Json.Write(Prefs.campaignProgression), beforeFile = File.ReadAllText(ngFile001);
            menus.ShowInfernoConfirmation();
            yield return NgCapturePresentation001(kind + "_confirmation_cancel_default");
            // The button is found by its visible label, so changing that text breaks this lookup
            // and the next checks.
            Button cancel = NgButton001("CANCEL / KEEP NORMAL ENDGAME");
            Check(cancel != null && cancel.interactable, kind + " real confirmation exposes Cancel");
            // The Check requires the selected object to be Cancel's GameObject as soon as the
            // dialog opens.
            GameObject focused = EventSystem.current?.currentSelectedGameObject;
            Check(cancel != null && focused == cancel.gameObject, kind + " confirmation initially focuses real Cancel");
            // Invoking onClick runs the real listeners, so the check covers the handler and not
            // just the button's presence. The null-conditional stops a missing button from
            // throwing after its Check has already reported it.
            cancel?.onClick.Invoke();
            Check(!CampaignProgression.IsInferno(kind) && Json.Write(Prefs.campaignProgression) == beforeProgress && File.ReadAllText(ngFile001) == beforeFile &&
                Json.Write(hero.Snapshot()) == beforeSnapshot, kind + " actual Cancel button handler preserves Normal run/full build/disk");
            NgSafePresentation001();
            // Hero reference, stage and mode are kept so the failed commitment can be shown not to
            // have started a scene change.
            Hero commitHero = hero; int commitStage = stage; GameMode commitMode = mode;
            Prefs.testCrashBeforeReplace = true;
            Check(!BeginInfernoNewGamePlus(), kind + " failed commitment returns false");
            Prefs.testCrashBeforeReplace = false;
            Check(hero == commitHero && stage == commitStage && mode == commitMode && !CampaignProgression.IsInferno(kind),
                kind + " failed commitment does not tear down or convert the live run");
            Check(File.ReadAllText(ngFile001) == beforeFile && Json.Write(Prefs.campaignProgression) == beforeProgress, kind + " failed commitment preserves exact disk and progression");
            Check(Json.Write(hero.Snapshot()) == beforeSnapshot && Json.Write(Prefs.endgame) == beforeEndgame, kind + " failed commitment preserves full build/account");
            // The pending authorization file sits beside the primary save; after a rejected
            // primary swap none may exist.
            Check(!File.Exists(ngFile001 + ".inferno-commitments.json.pending"), kind + " rejected primary swap leaves no new pending authorization");
            // NgJournalFault001 turns a named fault on or off and returns whether the hook exists.
            // Here the pending-authorization write fails, so commitment must stop before the
            // primary file changes.
            Check(NgJournalFault001("TestFailPendingWrite", true), "Pre-primary pending fault API exists");
            Check(!BeginInfernoNewGamePlus(), kind + " failed pending authorization rejects before primary commit");
            Check(NgJournalFault001("TestFailPendingWrite", false), "Pre-primary pending fault reset");
            Check(!CampaignProgression.IsInferno(kind) && File.ReadAllText(ngFile001) == beforeFile && Json.Write(hero.Snapshot()) == beforeSnapshot,
                kind + " failed pre-primary authorization keeps Normal build and exact primary");
            // Only the first class runs a successful commitment with the journal write failing;
            // the other classes commit with the journal working.
            bool firstEntry = kind == "seltavik";
            if (firstEntry) Check(NgJournalFault001("TestFailWrite", true), "First-entry journal fault API exists");
            Check(BeginInfernoNewGamePlus(), kind + " real permanent commitment succeeds");
            // A genuine new commitment must select replay route schema 2 for the non-farm route.
            Check(CampaignProgression.ReplayRouteSchema(kind, false) == 2, kind + " genuine new commitment selects route V2");
            Check(Prefs.LastSaveSucceeded && CampaignProgression.IsInferno(kind) && Difficulty.Current == 3, kind + " successful commitment is durable Inferno");
            yield return NgCapturePresentation001(kind + "_committed_entry_stage_card");
            if (firstEntry) {
                // The primary file has committed while the journal failed. The run must stay
                // Inferno, report incomplete protection and give a non-empty journal status.
                Check(!NgFullyProtected001() && NgJournalStatus001().Length > 0,
                    "First entry with committed primary and failed journal stays irreversibly Inferno and reports degraded protection");
                Check(NgJournalFault001("TestFailWrite", false), "First-entry journal fault reset");
                // Reload and then an ordinary save rewrite the journal, and the sidecar check
                // below expects this to restore full protection.
                NgReload001();
                Check(CampaignProgression.IsInferno(kind), "Primary-only successful entry remains Inferno on real reload");
                Prefs.Save(false);
                NgCase001("primary_success_journal_failure_then_recovery", kind, "save_fault_fixture",
                    new Dictionary<string, object>{{"journal_status_after_recovery", NgJournalStatus001()}});
            }
            Check(NgFullyProtected001() && File.Exists(ngFile001 + ".inferno-commitments.json"), kind + " successful commitment has actual durable sidecar protection");
            // Commitment is per hero. Every other class that is not yet Inferno must still report
            // Normal endgame state with access.
            foreach (string otherKind in GameData.Classes.Keys) {
                if (otherKind != kind && !CampaignProgression.IsInferno(otherKind))
                    Check(CampaignProgression.State(otherKind) == CampaignState.NormalEndgame && CampaignProgression.CanAccessEndgame(otherKind),
                        kind + " commitment leaves uncommitted " + otherKind + " Normal endgame intact");
            }
            yield return Frames(2);
            menus.PendingContinue(); yield return Frames(2);
            NgSafePresentation001();
            Check(Json.Write(hero.Snapshot()) == beforeSnapshot && StorageOwned(hero) == beforeStorage && StorageStats(hero) == beforeStats,
                kind + " committed entry restores full build/items/stats/skills");
            Check(Json.Write(Prefs.endgame) == beforeEndgame && Json.Write(Prefs.styleWardrobe) == beforeWardrobe && Json.Write(Prefs.gearAppearance) == beforeAppearance &&
                Json.Write(Prefs.pcBindings) == beforeBindings, kind + " commitment preserves account/style/gear looks/bindings");
            Check(!EndgameAccount.Eligible(hero) && EndgameAccount.BuildEligible(hero), kind + " new Inferno locks activities and preserves earned build effects");
            // Random.state is captured first, so a rejected activity that still drew numbers would
            // change the state and fail the equality check.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            Check(!StartDeadnet(1, 12345) && !StartSlam(), kind + " protected activities reject during incomplete Inferno");
            Check(UnityEngine.Random.state.Equals(state), kind + " rejected activities do not consume RNG");
            // Both a second TryBeginInferno on a committed hero and a campaign farm start have to
            // refuse.
            Check(!CampaignProgression.TryBeginInferno(kind, out string repeatReason) && !BeginCampaignFarm(0), kind + " repeated commitment/farming are blocked");
            NgReload001();
            Check(CampaignProgression.IsInferno(kind) && !EndgameAccount.Eligible(hero), kind + " commitment and activity lock survive actual disk Load");
            Check(Json.Write(hero.Snapshot()) == beforeSnapshot, kind + " disk restore keeps full build");
            // Each journal fault is tried in turn. The primary save still succeeds, the sidecar
            // hash must stay equal to the last good proof, and after reload the hero is still
            // Inferno at difficulty 3.
            foreach (string journalFault in new[] { "TestFailWrite", "TestCrashBeforeReplace" }) {
                string goodCommitment = NgFileHash001(ngFile001 + ".inferno-commitments.json");
                Check(NgJournalFault001(journalFault, true), "Journal fault API exists " + journalFault);
                Prefs.Save(false);
                Check(Prefs.LastSaveSucceeded && !NgFullyProtected001(), kind + " primary success and journal failure remain distinguishable " + journalFault);
                Check(NgFileHash001(ngFile001 + ".inferno-commitments.json") == goodCommitment, kind + " failed journal write keeps exact old complete proof " + journalFault);
                Check(NgJournalFault001(journalFault, false), "Journal fault reset " + journalFault);
                NgReload001();
                Check(CampaignProgression.IsInferno(kind) && Difficulty.Current == 3, kind + " protected commitment survives journal write failure/reload " + journalFault);
            }
            // This hook stops the save right after the primary file is replaced. The save reports
            // success, but protection stays incomplete until the next reload and save.
            Check(NgPrefsFault001("testCrashAfterPrimaryReplace", true), "Post-primary interruption hook exists");
            Prefs.Save(false);
            Check(Prefs.LastSaveSucceeded && !NgFullyProtected001(), kind + " interruption after primary replace is committed but not fully protected");
            Check(NgPrefsFault001("testCrashAfterPrimaryReplace", false), "Post-primary interruption reset");
            NgReload001(); Prefs.Save(false);
            Check(CampaignProgression.IsInferno(kind) && NgFullyProtected001(), kind + " normal reload/save recovers interrupted protection without lowering hero");
            // The primary and backup are kept so the corruption fixture can be undone. oldBackup
            // is null when no backup existed, and in that case any backup created here is deleted.
            string oldGood = File.ReadAllText(ngFile001), oldBackup = File.Exists(ngFile001 + ".bak") ? File.ReadAllText(ngFile001 + ".bak") : null;
            // Fixture: the backup holds the pre-commit Normal file and the primary cannot be
            // parsed. Only the durable sidecar proof can keep the hero at Inferno and difficulty
            // 3.
            File.WriteAllText(ngFile001 + ".bak", beforeFile); File.WriteAllText(ngFile001, "{corrupt-primary"); NgReload001();
            Check(CampaignProgression.IsInferno(kind) && Difficulty.Current == 3 && !EndgameAccount.Eligible(hero), kind + " durable proof prevents corrupt-primary/older-Normal-backup downgrade");
            Check(Json.Write(hero.Snapshot()) == beforeSnapshot, kind + " fallback keeps complete owned build");
            File.WriteAllText(ngFile001, oldGood);
            if (oldBackup != null) File.WriteAllText(ngFile001 + ".bak", oldBackup);
            else if (File.Exists(ngFile001 + ".bak")) File.Delete(ngFile001 + ".bak");
            NgReload001();
            // Tries to set a Normal difficulty of 0 for the committed hero; the Check requires
            // difficulty to stay 3.
            CampaignProgression.SetNormalDifficulty(kind, 0);
            Check(Difficulty.Current == 3, kind + " committed hero cannot lower difficulty");
            NgCase001("permanent_commit_and_reload", kind, "state_fixture", new Dictionary<string, object>{{"snapshot", hero.Snapshot()}});
        }
        Check(Json.Write(Prefs.loadouts) == beforeLoadouts, "All five permanent commitments retain all complete build snapshots");
        // Chapter loop, per committed class: fill the backpack, fail a chapter commit, then commit
        // all six exits. It then checks rewards, the mastery toggle, Echo selection, the
        // first-clear vault reward and a campaign replay.
        foreach (string kind in GameData.Classes.Keys) {
            ContinueHeroCampaign(kind); yield return Frames(2);
            menus.PendingContinue(); yield return Frames(2);
            NgSafePresentation001();
            // Vault delivery requires a real finite backpack state. Add ordinary items until AddItem
            // rejects; do not write an impossible inventory through private/list access.
            int vaultCapacityFill = 0;
            // The 96 cap only bounds the loop. The Check requires AddItem to refuse earlier, so a
            // count of 96 means the backpack never filled; lyra gets circuit_ring and every other
            // class gets ring.
            for (int iItem = 0; iItem < 96; iItem++) {
                Item vaultStressItem = ItemCatalog.Make(kind == "lyra" ? "circuit_ring" : "ring", 1, false, kind, 30, 30);
                if (!hero.AddItem(vaultStressItem)) break;
                vaultCapacityFill++;
            }
            Check(vaultCapacityFill > 0 && vaultCapacityFill < 96, kind + " actual AddItem reaches a finite full backpack for vault-delivery test");
            SaveLoadout(true);
            string chapterBeforeHash = Json.Write(hero.Snapshot());
            // The observed duration is written into the progression record and saved, so the
            // failed transaction can be shown to keep 13.25 in memory.
            replayObservedSeconds = 13.25f; CampaignProgression.Record(kind)["observed_seconds"] = replayObservedSeconds; SaveLoadout(true);
            int materialsBefore = EndgameAccount.Materials; string f001 = File.ReadAllText(ngFile001), d001 = Json.Write(Prefs.campaignProgression), beforeFail001 = Json.Write(Prefs.endgame);
            Prefs.testCrashBeforeReplace = true;
            Check(!OnReplayChapterCleared(0, false), kind + " failed chapter transaction returns false");
            Prefs.testCrashBeforeReplace = false;
            Check(File.ReadAllText(ngFile001) == f001 && Json.Write(Prefs.campaignProgression) == d001 && Json.Write(Prefs.endgame) == beforeFail001,
                kind + " failed chapter transaction rolls back progress/Echo/materials/claim");
            Check(Mathf.Abs(replayObservedSeconds - 13.25f) < 0.0001f, kind + " failed chapter save preserves seeded observation duration");
            // Each chapter clear is called twice: the second call must succeed and add no
            // materials, and a reload must keep that single claim. For chapters 0 to 4 the saved
            // stage must become ch + 1 while the live stage stays ch and the debrief is pending
            // for ch; chapter 5 has no next stage to check.
            for (int ch = 0; ch < 6; ch++) {
                // Live and saved stage are both set to ch before the clear. For example, ch = 2
                // sets both to 2, and the commit must then save stage 3 with encounter 0.
                stage = Prefs.stage = ch;
                Check(OnReplayChapterCleared(ch, false), kind + " state fixture commits chapter " + ch);
                if (ch < 5) Check(Prefs.stage == ch + 1 && stage == ch && Prefs.encounter == 0 && J.I(CampaignProgression.Record(kind), "pending_debrief", -1) == ch, kind + " chapter reward and next checkpoint/debrief commit together before live stage changes");
                int materializedMaterials = EndgameAccount.Materials; Check(OnReplayChapterCleared(ch, false) && EndgameAccount.Materials == materializedMaterials, kind + " repeated state callback grants no duplicate chapter materials " + ch);
                NgReload001();
                Check(EndgameAccount.Materials == materializedMaterials, kind + " real reload retains one reward claim " + ch);
            }
            // Total of the six first claims. The repeated calls and reloads inside the loop must
            // have added nothing to it.
            Check(EndgameAccount.Materials == materialsBefore + 180, kind + " six once-only chapter rewards total 180 materials");
            Dictionary<string, object> progress = CampaignProgression.Record(kind);
            Check(CampaignProgression.State(kind) == CampaignState.InfernoEndgame && EndgameAccount.Eligible(hero), kind + " six seeded chapter exits unlock own Inferno endgame");
            Check(J.B(progress, "first_reward_pending", false) && J.B(progress, "mastery_emblem", false) &&
                CampaignProgression.EchoUnlocked(kind, CampaignProgression.MilestoneEcho(kind)), kind + " first mastery reward/Echo is retained per hero");
            menus.ShowCampaignProgression();
            yield return NgCapturePresentation001(kind + "_seeded_completion_rewards_and_unlocks");
            NgSafePresentation001();
            // mHidden is the choice before any toggle. A failed toggle must keep it, a successful
            // toggle flips it, the flip survives reload, and a second toggle restores it.
            bool mHidden = J.B(progress, "mastery_hidden", false);
            Prefs.testCrashBeforeReplace = true;
            Check(!ToggleInfernoMasteryCosmetic(), kind + " failed mastery appearance save rejects");
            Prefs.testCrashBeforeReplace = false;
            Check(J.B(CampaignProgression.Record(kind), "mastery_hidden", false) == mHidden, kind + " failed mastery appearance save retains prior choice");
            Check(ToggleInfernoMasteryCosmetic() && J.B(CampaignProgression.Record(kind), "mastery_hidden", false) != mHidden, kind + " earned mastery visibility uses actual saved toggle");
            NgReload001();
            Check(J.B(CampaignProgression.Record(kind), "mastery_hidden", false) != mHidden && Json.Write(hero.Snapshot()) == chapterBeforeHash,
                kind + " mastery visibility survives Load without changing carried build");
            Check(ToggleInfernoMasteryCosmetic() && J.B(CampaignProgression.Record(kind), "mastery_hidden", false) == mHidden,
                kind + " earned mastery visibility can restore its prior choice");
            string mastery = CampaignProgression.MilestoneEcho(kind);
            // An Echo id that is not unlocked is rejected, and the equipped Echo stays the empty
            // string, which these checks use as none.
            Check(!CampaignProgression.TryEquipEcho(this, "not-unlocked", out string echoReason) && CampaignProgression.EquippedEcho(kind) == "", kind + " unearned Echo choice is rejected");
            Prefs.testCrashBeforeReplace = true;
            Check(!CampaignProgression.TryEquipEcho(this, mastery, out _), kind + " failed Echo choice save rejects");
            Prefs.testCrashBeforeReplace = false;
            Check(CampaignProgression.EquippedEcho(kind) == "", kind + " failed Echo choice retains prior none");
            Check(CampaignProgression.TryEquipEcho(this, mastery, out _) && CampaignProgression.EquippedEcho(kind) == mastery, kind + " one unlocked own-hero Echo is selected");
            NgReload001();
            Check(CampaignProgression.EquippedEcho(kind) == mastery, kind + " Echo choice survives real Load");
            // Equipping the empty string clears the single Echo selection.
            Check(CampaignProgression.TryEquipEcho(this, "", out _) && CampaignProgression.EquippedEcho(kind) == "", kind + " base specialization restores by clearing the single Echo selection");
            UnityEngine.Random.State beforeInvalidReward = UnityEngine.Random.state;
            string endgameBeforeInvalidReward = Json.Write(Prefs.endgame);
            // An unknown set id must fail without writing endgame data or drawing random numbers.
            Check(!ClaimInfernoLoot("not-a-set", "body") && Json.Write(Prefs.endgame) == endgameBeforeInvalidReward && UnityEngine.Random.state.Equals(beforeInvalidReward),
                kind + " invalid first-reward choice is side-effect free");
            // The reward set is the first set offered for this class, and the kind is the first
            // loot kind whose tier is 0. The Check after the claim expects a compatible rarity 4,
            // level 30, tier 0 item.
            string rewardSet = J.S(EndgameLoot.SetsFor(kind)[0], "id", "");
            string rewardKind = Array.Find(ItemCatalog.LootKinds(kind), lootKind => J.I(ItemCatalog.DefOf(lootKind), "tier", 0) == 0);
            int vaultBeforeReward = EndgameAccount.Inbox.Count;
            string rewardFileBefore = File.ReadAllText(ngFile001), rewardEndgameBefore = Json.Write(Prefs.endgame);
            Prefs.testCrashBeforeReplace = true;
            Check(!ClaimInfernoLoot(rewardSet, rewardKind), kind + " failed first-reward save rejects transaction");
            Prefs.testCrashBeforeReplace = false;
            Check(File.ReadAllText(ngFile001) == rewardFileBefore && Json.Write(Prefs.endgame) == rewardEndgameBefore &&
                J.B(CampaignProgression.Record(kind), "first_reward_pending", false), kind + " failed first reward retains pending choice and unchanged vault");
            Check(ClaimInfernoLoot(rewardSet, rewardKind), kind + " actual first-clear reward goes to vault");
            // The newest inbox entry is the claimed reward; Item.FromData rebuilds it so its
            // fields can be checked.
            Item reward = Item.FromData(EndgameAccount.Inbox[EndgameAccount.Inbox.Count - 1]);
            Check(EndgameAccount.Inbox.Count == vaultBeforeReward + 1 && reward != null && reward.rarity == 4 && reward.itemLevel == 30 && reward.tier == 0 && ItemCatalog.Compatible(reward, kind), kind + " one compatible level30 Mythic Tier0 set reward");
            NgReload001();
            Check(!ClaimInfernoLoot(rewardSet, rewardKind) && EndgameAccount.Inbox.Count == vaultBeforeReward + 1, kind + " first-clear vault reward cannot duplicate after reload");
            Check(Json.Write(hero.Snapshot()) == chapterBeforeHash, kind + " reward delivery retains exact carried build");
            Hero failHero = hero; GameMode failMode = mode;
            string failContext = Json.Write(CampaignProgression.CaptureContext()), failFile = File.ReadAllText(ngFile001), failProgress = Json.Write(Prefs.campaignProgression);
            // A replay whose save fails must keep hero, mode, context, progression and file text
            // exactly as they were.
            Prefs.testCrashBeforeReplace = true; ReplayCampaign(); Prefs.testCrashBeforeReplace = false;
            Check(hero == failHero && mode == failMode && Json.Write(CampaignProgression.CaptureContext()) == failContext &&
                Json.Write(Prefs.campaignProgression) == failProgress && File.ReadAllText(ngFile001) == failFile,
                kind + " FAILED replay save must leave current hero/context/commitment intact");
            // Reload first so the replay starts from disk state, then start the replay for real.
            NgReload001(); NgSafePresentation001(); ReplayCampaign(); yield return Frames(2); menus.PendingContinue(); yield return Frames(2);
            NgSafePresentation001();
            Check(CampaignProgression.IsInferno(kind) && Difficulty.Current == 3 && CampaignProgression.InfernoChapter(kind) == 0,
                kind + " replay preserves permanent Inferno and starts new chapter0 context");
            Check(CampaignProgression.CanAccessEndgame(kind) && !J.B(CampaignProgression.Record(kind), "first_reward_pending", false) && Json.Write(hero.Snapshot()) == chapterBeforeHash,
                kind + " genuine prior unlock/build/one-time reward survive replay");
            // The new replay must not carry over the pending_debrief left by the last chapter
            // exit.
            Check(!CampaignProgression.Record(kind).ContainsKey("pending_debrief"), kind + " new replay does not inherit stale chapter conversation");
            NgCase001("seeded_six_exit_rewards_and_replay", kind, "state_fixture", new Dictionary<string, object>{{"materials", EndgameAccount.Materials}});
        }
        // Farming phase: a new paladin profile with Normal completion only, so farming runs
        // without any Inferno commitment.
        NgFresh001("paladin"); NewGame("paladin"); yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        hero.level = hero.tree.level = 30; hero.tree.RememberLevel(30);
        hero.RecalculateEquipment();
        for (int victory = 0; victory < 6; victory++) CampaignProgression.RecordOriginalChapter(chosen, victory);
        // The gateway places the hero in the arlington hub and adds an extra key, so the context
        // restored after farming can be compared in full.
        Prefs.gateway = new Dictionary<string, object>{{"hub_active", true}, {"hub_location", "arlington"}, {"fixture_return_marker", "retain"}};
        SaveLoadout(true);
        NgSafePresentation001();
        string normalContext = Json.Write(CampaignProgression.CaptureContext());
        string farmEntryFile = File.ReadAllText(ngFile001);
        Prefs.testCrashBeforeReplace = true;
        // A failed farm entry must leave no farm run and an unchanged file and context.
        Check(!BeginCampaignFarm(0), "Farming entry save failure rejects");
        Prefs.testCrashBeforeReplace = false;
        Check(!FarmingActive && !CampaignProgression.HasFarmingRun(chosen) && File.ReadAllText(ngFile001) == farmEntryFile &&
            Json.Write(CampaignProgression.CaptureContext()) == normalContext, "Failed farming entry retains current Normal hub/context");
        Check(BeginCampaignFarm(0), "Actual farming entry commits separate run context");
        Check(CampaignProgression.ReplayRouteSchema(chosen, true) == 2, "New farm selects its own route V2 without changing Normal context");
        yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        NgSafePresentation001();
        Check(FarmingActive && CampaignProgression.HasFarmingRun(chosen) && !CampaignProgression.IsInferno(chosen), "Normal farm does not commit Inferno");
        // Encounter 2 and a claimed loot id are set inside the farm and saved. Then 7.25 observed
        // seconds go into the farming_run record, and reload must restore encounter 2 in both
        // Prefs and the run context.
        Prefs.encounter = 2;
        Prefs.claimed.Add("fixture:found-loot");
        SaveLoadout(true);
        replayObservedSeconds = 7.25f;
        J.Obj(CampaignProgression.Record(chosen), "farming_run")["observed_seconds"] = replayObservedSeconds;
        SaveLoadout(true);
        NgReload001();
        Check(Prefs.encounter == 2 && J.I(J.Obj(J.Obj(CampaignProgression.Record(chosen), "farming_run"), "context"), "encounter", 0) == 2,
            "Farming checkpoint restored through real Load");
        ContinueHeroCampaign(chosen); yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        NgSafePresentation001();
        Check(FarmingActive && Prefs.encounter == 2, "Continue resumes durable farming flag/checkpoint");
        Check(Mathf.Abs(replayObservedSeconds - 7.25f) < 0.0001f, "Continue restores seeded farming observation metadata, not measured playtime");
        int farmMaterials = EndgameAccount.Materials, farmInbox = EndgameAccount.Inbox.Count;
        string farmId = J.S(J.Obj(CampaignProgression.Record(chosen), "farming_run"), "id", "");
        string farmFailFile = File.ReadAllText(ngFile001), farmFailEndgame = Json.Write(Prefs.endgame);
        Prefs.testCrashBeforeReplace = true;
        // A failed extraction must keep the farm active so it can be retried.
        Check(!OnReplayChapterCleared(0, true), "Failed farming extraction returns false");
        Prefs.testCrashBeforeReplace = false;
        Check(FarmingActive && CampaignProgression.HasFarmingRun(chosen) && File.ReadAllText(ngFile001) == farmFailFile && Json.Write(Prefs.endgame) == farmFailEndgame,
            "Failed farming extraction rolls back reward and retains retryable run");
        // Extraction must grant 12 materials and one inbox item, end the farm, and restore the
        // Normal context captured before entry.
        Check(OnReplayChapterCleared(0, true), "Seeded farming exit commits production bank and return context");
        Check(!FarmingActive && !CampaignProgression.HasFarmingRun(chosen) && EndgameAccount.Materials == farmMaterials + 12 && EndgameAccount.Inbox.Count == farmInbox + 1,
            "One farming extraction grants exactly12 materials and one vault Legendary");
        Check(Json.Write(CampaignProgression.CaptureContext()) == normalContext && !CampaignProgression.IsInferno(chosen),
            "Farming extraction restores full Normal hub context without converting hero");
        // A second call after extraction must not bank again. The bank id is campaign-farm, the
        // class and the farm id joined by colons.
        OnReplayChapterCleared(0, true);
        Check(EndgameAccount.Materials == farmMaterials + 12 && EndgameAccount.Inbox.Count == farmInbox + 1, "Repeated stale farming callback cannot bank a duplicate");
        Check(EndgameAccount.Banked("campaign-farm:" + chosen + ":" + farmId), "Farming bank id is durable");
        yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        NgSafePresentation001();
        // A second run is started and then left without a clear; leaving must grant no materials
        // or inbox item.
        Check(BeginCampaignFarm(1), "Second farming run starts for abort coverage");
        yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        NgSafePresentation001();
        int abortMaterials = EndgameAccount.Materials, abortInbox = EndgameAccount.Inbox.Count;
        LeaveCampaignFarm();
        Check(!FarmingActive && !CampaignProgression.HasFarmingRun(chosen) && EndgameAccount.Materials == abortMaterials && EndgameAccount.Inbox.Count == abortInbox,
            "Leaving uncleared farm does not grant completion rewards");
        NgCase001("farming_checkpoint_rollback_bank_and_abort", chosen, "state_fixture", new Dictionary<string, object>{{"farm_id", farmId}});
        // Pending-proof phase: a new paladin with Normal complete, whose first commitment is
        // interrupted after the primary replace so only a pending file exists.
        NgFresh001("paladin"); NewGame("paladin"); yield return Frames(2);
        menus.PendingContinue(); yield return Frames(2);
        for (int victory = 0; victory < 6; victory++) CampaignProgression.RecordOriginalChapter(chosen, victory);
        SaveLoadout(true);
        NgSafePresentation001();
        string normalFile = File.ReadAllText(ngFile001), normalSnapshot = Json.Write(hero.Snapshot()), normalEndgame = Json.Write(Prefs.endgame);
        Check(NgPrefsFault001("testCrashAfterPrimaryReplace", true), "First-swap interruption hook exists");
        // Confirms the saved loadout equals the live snapshot, so later comparisons against
        // normalSnapshot refer to the saved build.
        Check(Json.Write(J.Obj(Prefs.loadouts, chosen)) == normalSnapshot, "First-swap fixture begins with the exact already-saved Hero snapshot");
        Check(CampaignProgression.TryBeginInferno(chosen, out _) && Prefs.LastSaveSucceeded && !NgFullyProtected001(),
            "First primary replacement commits even when finalization is interrupted");
        Check(NgPrefsFault001("testCrashAfterPrimaryReplace", false), "First-swap interruption reset");
        string committedFile = File.ReadAllText(ngFile001);
        string pendingPath = ngFile001 + ".inferno-commitments.json.pending";
        // NgFileHash001 gives "ABSENT" for a missing file, which the next Check tests against.
        string pendingHash = NgFileHash001(pendingPath);
        Check(pendingHash != "ABSENT" && !File.Exists(ngFile001 + ".inferno-commitments.json"), "First-swap interruption leaves only real durable authorization intent");
        // Conflict fixture: the primary holds the pre-commit Normal file and the backup holds the
        // committed file. Journal writes fail, so the pending intent cannot be finalized.
        File.WriteAllText(ngFile001, normalFile);
        File.WriteAllText(ngFile001 + ".bak", committedFile);
        Check(NgJournalFault001("TestFailWrite", true), "Conflicting-backup finalization fault exists");
        NgReload001();
        NgSafePresentation001();
        Check(!CampaignProgression.IsInferno("paladin") && Json.Write(hero.Snapshot()) == normalSnapshot && Json.Write(Prefs.endgame) == normalEndgame,
            "Conflicting readable primary preserves its available build and account");
        // Only paladin is blocked while lyra can still continue, which shows the block is per
        // hero.
        Check(!NgCanContinue001("paladin", out string blockedReason) && blockedReason.Length > 0 && NgCanContinue001("lyra", out _),
            "Committed backup plus unavailable finalization blocks only the conflicting hero's lower play");
        // Continue, NewGame and ResetNormalRun are tried in turn. The reset must throw
        // InvalidOperationException, and none of them may replace the hero, change mode or touch
        // either file.
        Hero blockedHero = hero; GameMode blockedMode = mode;
        ContinueHeroCampaign("paladin");
        NewGame("paladin");
        bool resetRejected = false;
        try {
            CampaignProgression.ResetNormalRun("paladin");
        } catch (InvalidOperationException) {
            resetRejected = true;
        }
        Check(resetRejected && hero == blockedHero && mode == blockedMode && File.ReadAllText(ngFile001) == normalFile &&
            File.ReadAllText(ngFile001 + ".bak") == committedFile, "Continue, New Game and direct Normal reset cannot bypass conflicting pending proof");
        Check(NgJournalFault001("TestFailWrite", false), "Conflicting-backup finalization fault reset");
        NgCase001("conflicting_normal_primary_committed_backup_finalization_unavailable", "paladin", "save_fault_fixture",
            new Dictionary<string, object>{{"blocked_reason", blockedReason}});
        // Second fixture: primary and backup are both Normal, so no file matches the pending
        // intent.
        File.WriteAllText(ngFile001, normalFile);
        File.WriteAllText(ngFile001 + ".bak", normalFile);
        NgReload001();
        NgSafePresentation001();
        Check(!CampaignProgression.IsInferno("paladin") && Json.Write(hero.Snapshot()) == normalSnapshot && Json.Write(Prefs.endgame) == normalEndgame,
            "Unconfirmed intent preserves available Normal build/account without silently converting it");
        Check(!NgCanContinue001("paladin", out string ambiguousReason) && ambiguousReason.Length > 0 && NgCanContinue001("lyra", out _),
            "Ambiguous intent blocks only its hero's lower play for recovery review");
        // Loading must neither consume nor rewrite the pending file, so its hash stays identical.
        Check(NgFileHash001(pendingPath) == pendingHash, "Loading unresolved intent preserves exact durable evidence");
        Hero ambiguousHero = hero; GameMode ambiguousMode = mode;
        ContinueHeroCampaign("paladin");
        Check(hero == ambiguousHero && mode == ambiguousMode && !CampaignProgression.IsInferno("paladin") && File.ReadAllText(ngFile001) == normalFile,
            "Real continuation refuses unresolved lower play without a save or scene teardown");
        // Putting the committed file back as primary lets reload match the pending intent, and the
        // save then completes the sidecar.
        File.WriteAllText(ngFile001, committedFile);
        NgReload001();
        Prefs.Save(false);
        Check(CampaignProgression.IsInferno("paladin") && NgCanContinue001("paladin", out _) && NgFullyProtected001(),
            "Restored matching primary confirms pending intent and recovers protection");
        NgCase001("ambiguous_pending_then_matching_primary", "paladin", "save_fault_fixture",
            new Dictionary<string, object>{{"pending_sha256", pendingHash}, {"blocked_reason", ambiguousReason}});
        // Legacy phase: runs access fixtures on the current saved root, then clones it into a
        // version 3 root with no campaign_progression and only account-global completion flags.
        Dictionary<string, object> savedRoot = J.Obj(Json.Parse(File.ReadAllText(ngFile001)));
        NgLegacyAccessFixtures015(savedRoot);
        Dictionary<string, object> legacyRoot = J.Obj(Json.Clone(savedRoot));
        legacyRoot["save_version"] = 3;
        legacyRoot.Remove("campaign_progression");
        legacyRoot["class"] = "paladin";
        legacyRoot["difficulty"] = 1;
        legacyRoot["full_campaign_completed"] = true;
        legacyRoot["campaign_completed"] = false;
        // A GUID in N format makes the file name unique, so repeated runs do not overwrite earlier
        // fixtures.
        string legacyPath = Path.Combine(Path.GetDirectoryName(ngFile001), "legacy_global_only_" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(legacyPath, Json.Write(legacyRoot));
        // Prefs now reads and writes the legacy path; it is pointed back at ngFile001 only at the
        // end of the method.
        Prefs.UseFile(legacyPath);
        Prefs.Load();
        Check(!CampaignProgression.OriginalComplete("paladin") && !CampaignProgression.TryBeginInferno("paladin", out _) &&
            J.B(CampaignProgression.Record("paladin"), "legacy_normal_access", false),
            "Legacy account-global victory preserves old access but cannot unlock active hero NG+");
        Check(!Prefs.LegacyProfileWriteHeld003, "Separate Normal legacy profile is not held by the previous Inferno namespace");
        Prefs.Save(false);
        // After an ordinary save the legacy file must carry save_version 4.
        Check(Prefs.LastSaveSucceeded && J.I(J.Obj(Json.Parse(File.ReadAllText(legacyPath))), "save_version", 0) == 4,
            "Separate Normal legacy profile retains ordinary save/migration behavior");
        // Owner cases are a valid class, a missing class key and an unknown class name, and only
        // the valid one gives its owner Original completion. Each root also gets a lyra loadout
        // and an unknown extension key, so the checks can show nothing is dropped.
        foreach (string ownerCase in new[] { "valid", "missing", "invalid" }) {
            Dictionary<string, object> ownerRoot = J.Obj(Json.Clone(legacyRoot));
            ownerRoot["campaign_completed"] = true;
            J.Obj(ownerRoot, "loadout")["lyra"] = Json.Clone(hero.Snapshot());
            ownerRoot["future_legacy_extension"] = new Dictionary<string, object>{{"keep", new List<object>{"normal-owner-fixture", ownerCase, true}}};
            if (ownerCase == "missing") ownerRoot.Remove("class");
            else ownerRoot["class"] = ownerCase == "valid" ? "paladin" : "unknown_legacy_class";
            string ownerPath = Path.Combine(Path.GetDirectoryName(ngFile001), "legacy_normal_owner_" + ownerCase + "_" + Guid.NewGuid().ToString("N") + ".json");
            // The backup differs from the primary by a trailing newline, so the checks can tell
            // the two files apart after load.
            string ownerText = Json.Write(ownerRoot), ownerBackupText = ownerText + "\n";
            File.WriteAllText(ownerPath, ownerText);
            File.WriteAllText(ownerPath + ".bak", ownerBackupText);
            // chosenClass is preset to paladin before each load. owner is read back afterward and
            // used for every check, whatever Load chose.
            Prefs.chosenClass = "paladin";
            Prefs.UseFile(ownerPath);
            Prefs.Load();
            string owner = Prefs.chosenClass;
            bool validOwner = ownerCase == "valid";
            Check(CampaignProgression.OriginalComplete(owner) == validOwner && CampaignProgression.NormalChapterUnlocked(owner, 5) == validOwner &&
                !CampaignProgression.OriginalComplete("lyra"), "Legacy Normal " + ownerCase + " class attributes own victory only to a valid raw owner");
            Check(!Prefs.LegacyProfileWriteHeld003 && CampaignProgression.CanAccessEndgame(owner) && CampaignProgression.CanUseEarnedBuild(owner) &&
                CampaignProgression.CanAccessEndgame("lyra"), "Legacy Normal " + ownerCase + " keeps prior active/inactive endgame and earned build access");
            Check(Json.Write(Prefs.loadouts) == Json.Write(J.Obj(ownerRoot, "loadout")) && Json.Write(Prefs.endgame) == Json.Write(J.Obj(ownerRoot, "endgame")) &&
                File.ReadAllText(ownerPath) == ownerText && File.ReadAllText(ownerPath + ".bak") == ownerBackupText,
                "Legacy Normal " + ownerCase + " actual Load preserves raw primary/backup, builds, account and OC records");
            // Only the invalid cases check that TryBeginInferno refuses before writing either
            // file.
            if (!validOwner)
                Check(!CampaignProgression.TryBeginInferno(owner, out _) && File.ReadAllText(ownerPath) == ownerText && File.ReadAllText(ownerPath + ".bak") == ownerBackupText,
                    "Legacy Normal " + ownerCase + " missing owner blocks NG+ before any save mutation");
            // Save and then reload. The ownership decision, loadouts, endgame data and the unknown
            // extension key must all survive the v4 save.
            Prefs.Save(false);
            Prefs.Load();
            Check(Prefs.LastSaveSucceeded && !Prefs.LegacyProfileWriteHeld003 && CampaignProgression.OriginalComplete(owner) == validOwner &&
                Json.Write(Prefs.loadouts) == Json.Write(J.Obj(ownerRoot, "loadout")) && Json.Write(Prefs.endgame) == Json.Write(J.Obj(ownerRoot, "endgame")) &&
                Json.Write(J.Obj(Json.Parse(File.ReadAllText(ownerPath)))["future_legacy_extension"]) == Json.Write(ownerRoot["future_legacy_extension"]),
                "Legacy Normal " + ownerCase + " ordinary v4 save/reload keeps ownership decision and unknown/account/build fields");
            NgCase001("legacy_normal_owner", owner, "migration_fixture",
                new Dictionary<string, object>{{"raw_class_case", ownerCase}, {"verified_owner", validOwner}});
        }
        // Points Prefs back at ngFile001, so code after this uses the main test file and not the
        // last legacy owner file.
        Prefs.UseFile(ngFile001);
    }
}
}
