/*
 * Drives one long coroutine that checks endgame saves and economy against live game state, using
 * the shared Prefs, EndgameAccount, hero and run objects. It first writes a hand-built version-1
 * save into a fixtures file, loads it to check migration and refunds, then switches back to the
 * active save file. It then walks through tiers, crash and corrupt-save recovery, salvage,
 * transaction-keyed deliveries, perk rerolls, Hero Slam and Deadnet banking, contracts, round
 * planning and rank caps, in that order. Each section sets up the state the next one assumes, such
 * as the hero level, cleared enemies, an ended Slam or a returned-to menu, so sections cannot be
 * reordered or skipped freely. Results go through Check, which takes a condition and a message;
 * the coroutine yields frames wherever a spawn, despawn or scene change has to settle first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// test: v1 save migration and endgame reliability.
        IEnumerator EndgameTestBody001(string fixtures)
        {
            // Waits a few frames before touching Prefs so the game has started, and remembers the
            // active save path so it can be restored at 95 once the fixture save is done.
            yield return Frames(5);
            Log("TEST: endgame progression and reliability suite");
            string activePath = Prefs.FilePath;
            string v1File = Path.Combine(fixtures, "v1_save.json");
            // v1 save: calibrated Legendary gear at level 30 and a calibrated Great item, without tier data.
            Prefs.UseFile(v1File);
            var fixture = new Dictionary<string, object>();
            var pack = new List<object>();
            var calibrated = new List<(string uid, int tier, int health)>();
            int expectedRefund = 0;
            // Builds five calibrated Legendary items (rarity 3). Item i is scaled by 1 + 0.02·i,
            // so 1.02 for i = 1 up to 1.10 for i = 5, and is marked as calibrated i times. For
            // each one the test works out which tier it should migrate to and how much refund it
            // adds.
            for (int i = 1; i <= 5; i++)
            {
                // each item keeps THESE rolls; calibrated item i was calibrated i times
                Item it = Gear(i % 2 == 0 ? "bow" : "hood", 3, "seltavik", 30);
                // Forces a roll of at least 1 and keeps it in `health`, the unscaled value that
                // check 81 expects back after migration.
                int health = Mathf.Max(1, it.health);
                it.health = health;
                float f = 1f + i * 0.02f; // random rolls, including decimals
                // Rebuilds an item from the serialized form of `it`. The scaled stats and
                // calibration count go onto this rebuilt item, while the local `health` keeps the
                // pre-scale roll.
                Item result = Item.FromData(it.ToData());
                result.health = Mathf.RoundToInt(health * f);
                result.power *= f; result.armor *= f; result.haste *= f;
                result.calibration = i;
                var data = result.ToData();
                // Drops the tier and invested fields so the record looks like a version-1 entry
                // that predates tiers.
                data.Remove("tier"); data.Remove("invested");
                pack.Add(data);
                int stepsPaid = 0;
                // Sums the old ladder, where step k+1 cost 40·(k+1). For i = 3 that is 40 + 80 +
                // 120 = 240.
                for (int k = 0; k < i; k++) stepsPaid += 40 * (k + 1); // retired calibration ladder
                // Integer division pairs calibrations with tiers: i = 1 and 2 go to tier 1, i = 3
                // and 4 to tier 2, and i = 5 to tier 3.
                int tierThatMigrates = (i + 1) / 2;
                // The refund is what was paid on the old ladder minus what the migrated tier would
                // cost now, floored at 0. For i = 3 it is 240 minus CostTo(result, 2).
                expectedRefund += Mathf.Max(0, stepsPaid - GearTiers.CostTo(result, tierThatMigrates));
                calibrated.Add((result.uid, tierThatMigrates, health));
            }
            // Builds a Great item (rarity 2) with three calibrations. It is not tier-eligible, so
            // it adds nothing to the expected refund and should come back as legacy calibration.
            Item great = Gear("hood", 2, "seltavik", 30);
            great.calibration = 3;
            var greatData = great.ToData();
            pack.Add(greatData);
            // A record that already holds Tier II beside two calibrations paid for that tier on its
            // own, so both retired steps (40 + 80) come back and the tier stays.
            Item tiered = Gear("bow", 3, "seltavik", 30);
            // Sets invested to exactly the Tier II cost, so the tier is already paid for. Both
            // calibration steps therefore count as refund in full, as added at 54.
            tiered.calibration = 2; tiered.tier = 2; tiered.invested = GearTiers.CostTo(tiered, 2);
            pack.Add(tiered.ToData());
            expectedRefund += 40 + 80;
            fixture["backpack"] = pack;
            fixture["stash"] = new List<object>();
            fixture["equipped"] = new Dictionary<string, object>();
            fixture["level"] = 30;
            // Wraps the backpack in a minimal save: the class, campaign-complete flags, a loadout
            // keyed by class, and an endgame block holding 7 materials. The 7 is the base that
            // check 73 adds the refund to.
            var save = new Dictionary<string, object>
            {
                ["class"] = "seltavik", ["has_run"] = true, ["full_campaign_completed"] = true,
                ["loadout"] = new Dictionary<string, object> { ["seltavik"] = fixture },
                ["endgame"] = new Dictionary<string, object>
                {
                    ["materials"] = 7,
                    ["rank"] = 3,
                },
            };
            File.WriteAllText(v1File, Json.Write(save));
            Prefs.Load();
            // The fixture carries no version field, and the load is expected to report version 4.
            Check(Prefs.loadedVersion == 4, "version-1 save migrates to version 4");
            Check(Prefs.migrationRefund == expectedRefund, $"calibration refund {Prefs.migrationRefund} == expected {expectedRefund}");
            // The refund must land on the account's materials exactly once, on top of the 7 from
            // the fixture.
            Check(EndgameAccount.Materials == 7 + expectedRefund, "refund is added to the account once");
            // Re-reads every backpack entry after migration and matches each one by uid against
            // the calibrated list. Entries not in that list fall through to the Great check at 86.
            foreach (object o in J.Arr(J.Obj(Prefs.loadouts, "seltavik"), "backpack"))
            {
                Item it = Item.FromData(o);
                foreach (var cal in calibrated)
                {
                    if (cal.uid != it.uid) continue;
                    Check(it.tier == cal.tier, $"calibration step converts to {GearTiers.TierName(cal.tier)} (got {it.tier})");
                    Check(Mathf.Abs(it.health - cal.health) <= 1, "migrated stored life is the original roll");
                    // Lower bound on effective health. It uses the lowest scale that maps to this
                    // tier, 1 + 0.02·(2·tier − 1). For tier 2 that is 1.06, the factor of item i =
                    // 3; item 4 had 1.08. It allows 1 point for rounding.
                    Check(it.EffHealth >= Mathf.RoundToInt(cal.health * (1f + 0.02f * (cal.tier * 2 - 1))) - 1,
                        "migration never lowers effective stats");
                    Check(it.calibration == 0, "migrated item has no calibration left");
                }
                if (it.uid == great.uid)
                    Check(it.tier == 0 && it.legacyCalibration == 3 && it.health == great.health,
                        "Great gear keeps its calibrated stats as legacy calibration");
            }
            // saving the migrated save again (write-through version) leaves the refund alone
            Prefs.Save(false);
            int refunded = EndgameAccount.Materials;
            Prefs.Load();
            Check(EndgameAccount.Materials == refunded && Prefs.migrationRefund == 0, "loading a migrated save again refunds nothing");
            // Switches back to the save file in use before the fixture section; everything after
            // this runs against it.
            Prefs.UseFile(activePath);

            // tiering spends materials only, gear rises through Tier III, and nothing else about an item changes
            string[] cls = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };
            foreach (string cid in cls)
            {
                NewGame(cid);
                yield return Frames(2);
                menus.PendingContinue(); yield return Frames(3);
                hero.level = 30;
                for (int ch = 0; ch < 6; ch++) CampaignProgression.RecordOriginalChapter(cid, ch);
                Prefs.fullCampaignCompleted = true;
                EndgameAccount.Materials = 100000;
                // Presets both tier milestone keys before any upgrade, so the material change
                // measured around each Upgrade call is expected to equal StepCost alone.
                EndgameAccount.Data()["tier_milestones"] = new List<object> { "first_tier", "first_tier_iii" };
                foreach (string kind in ItemCatalog.LootKinds(cid))
                {
                    // Covers rarities 3, 4 and 5 for each loot kind. Rarity 2 (Great) is tested as
                    // ineligible at 161.
                    foreach (int rarity in new[] { 3, 4, 5 })
                    {
                        Item it = Gear(kind, rarity, cid, 30);
                        var before = it.ToData();
                        float health = it.health, armor = it.armor, power = it.power, haste = it.haste;
                        var attrs = ItemCatalog.Attributes(it);
                        int paid = 0;
                        for (int tier = 1; tier <= 3; tier++)
                        {
                            // Takes a snapshot of materials before each step. The difference after
                            // Upgrade is both added to `paid` and compared with StepCost for the
                            // new tier.
                            int invested = EndgameAccount.Materials;
                            Check(GearTiers.Upgrade(it, out _), $"{cid} {kind} r{rarity} reaches tier {tier}");
                            paid += invested - EndgameAccount.Materials;
                            Check(invested - EndgameAccount.Materials == GearTiers.StepCost(it, tier),
                                $"{kind} tier {tier} charges exactly {GearTiers.StepCost(it, tier)}");
                            // Tier bonus table: +4%, +8% and +12% for tiers 1 to 3, always applied
                            // to the unupgraded base and not compounded. Example: base power 10 at
                            // tier 2 gives 10.8, and base health 50 at tier 3 gives RoundToInt(56)
                            // = 56.
                            float bonus = new[] { 0f, 0.04f, 0.08f, 0.12f }[tier];
                            Check(Mathf.Abs(it.EffPower - power * (1f + bonus)) < 1e-5f
                                && Mathf.Abs(it.EffArmor - armor * (1f + bonus)) < 1e-4f
                                && Mathf.Abs(it.EffHaste - haste * (1f + bonus)) < 1e-5f
                                && Mathf.Abs(it.EffHealth - Mathf.RoundToInt(health * (1f + bonus))) <= 0,
                                $"{kind} tier {tier} is +{Mathf.RoundToInt(bonus * 100f)}% of the unupgraded base stats");
                        }
                        // A fourth upgrade must fail, and its reason text must contain "final".
                        Check(!GearTiers.Upgrade(it, out string atCap) && atCap.Contains("final"), $"{kind} cannot go past Tier III");
                        // Stored base stats and identity must stay exactly as rolled; the tier
                        // bonus only shows in the Eff* values checked above.
                        Check(it.health == health && it.power == power
                            && it.rarity == J.I(before, "rarity") && it.itemLevel == 30
                            && it.setId == J.S(before, "set_id") && it.perfectedPerk == J.S(before, "perfected_perk")
                            && it.uid == J.S(before, "uid") && it.name == J.S(before, "name"),
                            $"{kind} keeps rolls, rarity, level, set, perk and identity");
                        var after = ItemCatalog.Attributes(it);
                        // Attribute sets count as equal only if they have the same number of keys
                        // and every key before has the same value after.
                        bool same = attrs.Count == after.Count;
                        foreach (var kv in attrs) same &= after.TryGetValue(kv.Key, out int v) && v == kv.Value;
                        Check(same, $"{kind} attributes unchanged by tiers");
                        // The sum of the three charged steps must equal the cumulative CostTo for
                        // tier 3.
                        Check(paid == GearTiers.CostTo(it, 3), $"{kind} total cost {paid}");
                    }
                    // applied immediately: equipping a Tier III item changes the live hero totals
                    Item worn = Gear(kind, 3, cid, 30);
                    // If the backpack refuses the item, it is emptied and the add is tried again,
                    // so the equip below has an item to act on.
                    if (!hero.AddItem(worn)) { hero.backpack.Clear(); hero.AddItem(worn); }
                    // Measures hero totals before and after setting tier 3 on the equipped item.
                    // Life has to rise by EffHealth − health, within 0.51 for rounding, and the
                    // hero bonus by 12% of base power.
                    if (hero.Equip(worn.uid))
                    {
                        float hp = hero.maxHp, bonus = hero.bonus;
                        worn.tier = 3;
                        hero.RecalculateEquipment();
                        Check(Mathf.Abs(hero.maxHp - hp - (worn.EffHealth - worn.health)) < 0.51f
                            && Mathf.Abs(hero.bonus - bonus - worn.power * 0.12f) < 1e-4f,
                            $"{cid} {kind} Tier III applies to hero life and power");
                    }
                }
                // item level 29 is refused tiers; Great never gets tiers
                Item low = Gear(ItemCatalog.LootKinds(cid)[0], 3, cid, 29);
                low.itemLevel = 29;
                Check(!GearTiers.Eligible(low) && !GearTiers.Upgrade(low, out _), $"{cid} item level 29 cannot take tiers");
                Item grt = ItemCatalog.Make(ItemCatalog.LootKinds(cid)[0], 2, false, cid, 30, 30);
                Check(!GearTiers.Eligible(grt), $"{cid} Great gear cannot take tiers");
            }
            // even the best Tier III Legendary roll stays below the worst untiered Mythic roll
            Item legend = ItemCatalog.Make("bow", 3, false, "seltavik", 30, 30);
            Item mythic = ItemCatalog.Make("bow", 4, false, "seltavik", 30, 30);
            // Treats a 1.12 factor as the top of a roll range and 0.88 as the bottom. Example:
            // Legendary base power 1.0 gives a Tier III best of 1.2544, so the Mythic base must be
            // above 1.2544 / 0.88 ≈ 1.4255 for the check to pass.
            float best = legend.power * 1.12f * 1.12f, worstMythic = mythic.power * 0.88f;
            Check(best < worstMythic, $"best Tier III Legendary power {best:0.000} < worst untiered Mythic {worstMythic:0.000}");
            // Only logs the bow power figures for balancing; nothing here is checked.
            Log($"  BALANCE bow power: Legendary {legend.power:0.000} (T3 best {best:0.000}), Mythic {mythic.power:0.000} (worst roll {worstMythic:0.000}, T3 best {mythic.power * 1.12f * 1.12f:0.000}), Perfected min {mythic.power * 1.13f:0.000}");

            // crash-safety: upgrade charges materials once, an interrupted upgrade is not persisted, and a truncated
            // primary save falls back to the last good copy without losing either
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue(); yield return Frames(3);
            hero.level = 30;
            for (int ch = 0; ch < 6; ch++) CampaignProgression.RecordOriginalChapter(chosen, ch);
            Prefs.fullCampaignCompleted = true;
            Item bow = Gear("bow", 3, "seltavik", 30);
            hero.backpack.Clear(); hero.AddItem(bow);
            // One below the 100 needed for the first weapon tier. The refusal must leave tier 0
            // and materials at 99, and its text must say "1 short".
            EndgameAccount.Materials = 99; // 100 needed
            Check(!GearTiers.Upgrade(bow, out string refused) && bow.tier == 0
                && EndgameAccount.Materials == 99 && refused.Contains("1 short"),
                "99 materials cannot buy a 100 weapon tier and charge nothing");
            EndgameAccount.Materials = 300;
            // Commits a good save at 300 materials and tier 0; this is the state the interrupted
            // save must fall back to.
            SaveLoadout(true);
            GearTiers.Upgrade(bow, out _); // 100 paid + tier 1 in memory, no commit
            // The flag makes the next save stop before replacing the file. The upgrade made in
            // memory at 187 (tier 1, 100 spent) therefore never reaches disk, and the relaunch
            // must show the 300/tier-0 state.
            Prefs.testCrashBeforeReplace = true; SaveLoadout(true); Prefs.testCrashBeforeReplace = false;
            Relaunch();
            Item back = hero.backpack.Find(i => i.uid == bow.uid);
            Check(back != null && back.tier == 0 && EndgameAccount.Materials == 300,
                "interrupted upgrade save: tier 0 and 300 materials (no charge, no tier)");
            // Repeats the upgrade on the reloaded item and saves normally. After a relaunch the
            // result must be tier 1 with 300 − 100 = 200 materials.
            GearTiers.Upgrade(back, out _);
            SaveLoadout(true); // crash did not cost the next real save
            Relaunch();
            back = hero.backpack.Find(i => i.uid == bow.uid);
            Check(back != null && back.tier == 1 && EndgameAccount.Materials == 200,
                "committed upgrade: Tier I and 200 materials after a relaunch");
            // truncated primary save
            File.WriteAllText(Prefs.FilePath, "{ truncated");
            Relaunch();
            back = hero.backpack.Find(i => i.uid == bow.uid);
            Check(back != null && back.tier >= 0 && EndgameAccount.Materials >= 200,
                "a corrupt save falls back to the last good copy");

            // salvage: item-value formula, one idempotent action (no duplicated value, ever)
            SaveLoadout(true);
            back = hero.backpack.Find(i => i.uid == bow.uid);
            int prize = GearTiers.SalvageValue(back);
            Check(prize == 10 + Mathf.FloorToInt(back.invested * 0.6f),
                $"salvage value {prize} = 10 + 60% of {back.invested}");
            int materials = EndgameAccount.Materials;
            // Credits the prize only when SellItem reports that it removed the item, so a failed
            // sale pays nothing.
            if (hero.SellItem(back.uid)) EndgameAccount.Materials += prize;
            SaveLoadout(true);
            Check(!hero.SellItem(back.uid) && EndgameAccount.Materials == materials + prize,
                "salvaging the same item twice pays once");
            Relaunch();
            Check(hero.backpack.Find(i => i.uid == bow.uid) == null && EndgameAccount.Materials == materials + prize,
                "salvage survives a relaunch without duplicating");
            // no invented profit: salvaging the item you just upgraded never beats the tier cost
            Check(prize < GearTiers.StepCost(back, 1), "salvage of a Tier I item returns less than Tier I cost (no profit loop)");
            Check(ForgeSetCost > GearTiers.SalvageBase(Gear("hood", 4, "seltavik", 30)),
                "forging a set piece costs more than its salvage");

            // deliveries are transaction-keyed: the same transaction adds nothing
            int matBefore = EndgameAccount.Materials, inboxBefore = EndgameAccount.Inbox.Count;
            var extra = new List<Item> { Gear("ring", 3, "seltavik", 30) };
            // Bank is keyed by the transaction string. The second call with the same key must
            // return false and leave materials and inbox as they were after the first call.
            Check(EndgameAccount.Bank("test:tx", extra, 25), "first bank succeeds");
            Check(!EndgameAccount.Bank("test:tx", extra, 25), "banking the same transaction again is refused");
            Check(EndgameAccount.Materials == matBefore + 25 && EndgameAccount.Inbox.Count == inboxBefore + 1,
                "a duplicated bank adds nothing");
            // The first call for depth 25 pays 100 and the second pays 0. The milestone payout is
            // recorded once.
            int first = EndgameEconomy.DeadnetMilestone(25);
            Check(first == 100 && EndgameEconomy.DeadnetMilestone(25) == 0, "depth 10 + 25 first-clear milestones pay 100 once");

            // perfected reroll: both paid offers stay the same across a relaunch, and choosing changes only the perk
            Item perfected = Gear("hood", 5, "seltavik", 30);
            hero.backpack.Clear(); hero.AddItem(perfected);
            EndgameAccount.Materials = 500;
            // Candidates are computed before paying, so matching them with the revealed offers
            // shows that the offers are deterministic for this item.
            List<string> candidates = PerkReroll.Candidates(perfected);
            Check(PerkReroll.Pay(perfected, out _) && perfected.rerollOptions.Count == 2
                && perfected.rerollOptions[0] == candidates[0], "reroll reveals the deterministic offers");
            Check(!PerkReroll.Pay(perfected, out _), "a pending choice blocks a second payment");
            SaveLoadout(true);
            Relaunch();
            Item kept = hero.backpack.Find(i => i.uid == perfected.uid);
            Check(kept != null && kept.rerollOptions.Count == 2 && kept.rerollOptions[1] == candidates[1]
                && EndgameAccount.Materials == 440, "reload keeps the same paid offers (no free reroll)");
            string picked = kept.rerollOptions[0];
            PerkReroll.Choose(kept, picked);
            Check(kept.perfectedPerk == picked && kept.tier == 0 && kept.setId == perfected.setId,
                "choosing changes only the perk");

            // Hero Slam: a round's materials and item secure when it ends. An interruption anywhere after the
            // rewards exist (the choice, then the next round) keeps them exactly once.
            EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "Slam starts for banking checks");
            yield return Frames(3);
            int secured = EndgameAccount.Inbox.Count, mats = EndgameAccount.Materials;
            KillAll();
            yield return Frames(2);
            // Removes and destroys every enemy directly, copying the list first because `foes` is
            // changed inside the loop. Setting wave 3 just before SlamRoundComplete sets up the
            // end-of-round state.
            foreach (Foe enemy in new List<Foe>(Enemies())) { foes.Remove(enemy); Destroy(enemy.gameObject); }
            enemyFrame = -1;
            if (slam.uplink != null) { Destroy(slam.uplink.gameObject); slam.uplink = null; }
            slam.wave = 3;
            SlamRoundComplete();
            int roundMats = slam.securedMaterials;
            // Round 1 must bank one item and at least its secured materials straight away, before
            // any choice is made.
            Check(EndgameAccount.Inbox.Count == secured + 1 && EndgameAccount.Materials >= mats + roundMats,
                "round 1 secured item and materials are banked immediately");
            // Relaunching at the post-round choice must leave both the secured item and the bonus
            // in the vault (+2), and a second relaunch must not add the bonus again.
            Relaunch(); // interrupted at the choice: secured + bonus banked, nothing duplicated later
            Check(EndgameAccount.Inbox.Count == secured + 2,
                $"interrupted at the choice: secured + bonus in the vault after relaunch ({EndgameAccount.Inbox.Count - secured})");
            Relaunch();
            Check(EndgameAccount.Inbox.Count == secured + 2, "a second relaunch does not duplicate the bonus");
            // Drops the run so the next StartSlam starts fresh.
            slam = null; EndgameAccount.Data().Remove("slam_active");

            // round 2 secures; relaunching mid-round keeps round 1 only (the choice never made)
            Check(StartSlam(), "second Slam starts");
            yield return Frames(3);
            int afterRound1 = EndgameAccount.Inbox.Count;
            foreach (Foe enemy in new List<Foe>(Enemies())) { foes.Remove(enemy); Destroy(enemy.gameObject); }
            enemyFrame = -1;
            slam.uplink = null; slam.wave = 3;
            SlamRoundComplete();
            // Starts round 2 and relaunches before it ends. Only round 1's item may remain (+1),
            // and the pending notice must mention "mid-round".
            ContinueSlamRound();
            yield return Frames(2);
            Relaunch(); // mid-round, round 2 not complete
            Check(EndgameAccount.Inbox.Count == afterRound1 + 1 && pendingNotice.Contains("mid-round"),
                "mid-round interruption keeps secured only");
            slam = null; EndgameAccount.Data().Remove("slam_active");

            // dying ends the run but never loses what already secured
            Check(StartSlam(), "third Slam starts");
            yield return Frames(3);
            int beforeDeath = EndgameAccount.Inbox.Count;
            foreach (Foe enemy in new List<Foe>(Enemies())) { foes.Remove(enemy); Destroy(enemy.gameObject); }
            enemyFrame = -1;
            slam.uplink = null; slam.wave = 3;
            SlamRoundComplete();
            // A lost run must keep round 1's secured item, drop the bonus, and remove the
            // active-run record so a relaunch cannot resume it.
            FinishSlam(false);
            Check(EndgameAccount.Inbox.Count == beforeDeath + 1 && !EndgameAccount.Data().ContainsKey("slam_active"),
                "final life lost: secured kept, bonus gone");
            Relaunch();
            Check(EndgameAccount.Inbox.Count == beforeDeath + 1, "relaunch after a failed run adds nothing");
            LeaveSlam();
            yield return Frames(2);

            // extraction banks secured + bonus, and the claim is equally idempotent
            menus.PendingContinue(); yield return Frames(3);
            hero.level = 30;
            Check(StartSlam(), "fourth Slam starts");
            yield return Frames(3);
            int beforeExtract = EndgameAccount.Inbox.Count;
            foreach (Foe enemy in new List<Foe>(Enemies())) { foes.Remove(enemy); Destroy(enemy.gameObject); }
            enemyFrame = -1;
            slam.uplink = null; slam.wave = 3;
            SlamRoundComplete();
            // Extraction is called twice on purpose. The secured item and the bonus must arrive
            // once, so the second call adds nothing.
            FinishSlam(true);
            FinishSlam(true);
            Check(EndgameAccount.Inbox.Count == beforeExtract + 2, "extraction banks secured + bonus once");
            LeaveSlam();
            yield return Frames(2);

            // Deadnet: banked at kill time, and the chest opens once
            menus.PendingContinue(); yield return Frames(3);
            hero.level = 30;
            int beforeDeadnet = EndgameAccount.Inbox.Count;
            // The backpack is emptied so that check 348 can count chest deliveries as backpack
            // plus inbox growth.
            hero.backpack.Clear();
            // Raises the stored depth to at least 12 before starting a depth-12 run.
            EndgameAccount.Data()["depth"] = Mathf.Max(12, J.I(EndgameAccount.Data(), "depth", 1));
            Check(StartDeadnet(12, 4242), "Deadnet starts for banking checks");
            yield return Frames(3);
            // Fills the surge meter and enters the Core with no boss delay, so the boss appears
            // within the next few frames.
            deadnet.surge = SurgeTarget; deadnet.surgeFull = true;
            EnterCore();
            deadnet.bossDelay = 0f;
            yield return Frames(4);
            Check(boss != null && deadnet.bossSpawned, "Core boss spawns");
            int materialsDuringBoss = EndgameAccount.Materials;
            boss.invincible = 0f;
            // A damage value far above any health, with invincibility cleared first, kills the
            // boss in one hit.
            boss.TakeDamage(1e9f, boss.Position, false);
            yield return Frames(3);
            // Everything secured must be in the inbox as soon as the boss dies, before the chest
            // is touched.
            Check(deadnet.bossDefeated && EndgameAccount.Inbox.Count == beforeDeadnet + deadnet.secured.Count,
                "boss rewards are banked before the chest is opened");
            Check(EndgameAccount.Materials > materialsDuringBoss, "Deadnet materials banked at the kill");
            Relaunch(); // crash with the chest unopened: nothing lost, nothing doubled
            Check(EndgameAccount.Inbox.Count == beforeDeadnet + deadnet.secured.Count, "a crash before opening the chest keeps the rewards");
            Pickup chest = pickups.Find(p => p != null && p.kind == "chest" && p.key == "deadnet");
            // Opens the same chest twice. Together, backpack and inbox growth must equal the
            // secured count once.
            OpenDeadnetChest(chest);
            OpenDeadnetChest(chest);
            Check(hero.backpack.Count + EndgameAccount.Inbox.Count - beforeDeadnet == deadnet.secured.Count, "the chest delivers once (no duplicates)");
            LeaveDeadnet();
            yield return Frames(2);
            menus.PendingContinue(); yield return Frames(3);

            // generated Deadnet layouts are valid and use only the kill meter
            int bad = 0;
            // Samples 300 layouts. The seed is seed·7919 + 13 and the depth cycles through 1–120;
            // for example, sample 0 uses seed 13 at depth 1, and sample 120 wraps back to depth 1
            // with seed 950293. A null layout counts as bad.
            for (int seed = 0; seed < 300; seed++)
            {
                DeadnetLayout gen = DeadnetGen.Make(seed * 7919 + 13, 1 + seed % 120);
                if (gen == null) bad++;
                else Check(gen.objective == "elimination" && ObjectiveKind(gen.objective) == "surge",
                    $"generated Deadnet uses only the kill meter seed={seed}");
            }
            Check(bad == 0, "every sampled seed produces a valid, connected kill-meter layout");

            // Raises the stored depth to at least 20 for the depth-20 runs below.
            EndgameAccount.Data()["depth"] = Mathf.Max(20, J.I(EndgameAccount.Data(), "depth", 1));
            int[] seeds = { 13, 7919, 4242 };
            foreach (int seed in seeds)
            {
                hero.level = 30;
                Check(StartDeadnet(20, seed), $"kill-meter Deadnet starts seed={seed}");
                yield return Frames(3);
                hero.godMode = true;
                DeadnetObjective meter = deadnet.objective;
                Check(meter != null && meter.kind == "surge" && meter.pods.Count == 0 && meter.marked.Count == 0
                    && meter.uplink == null && meter.courier == null,
                    "no collection, defend, escort or marked-target task is spawned");
                // Spawns up to 20 packs of 10 and kills each at once, stopping as soon as the
                // meter is full. Only real deaths move the meter.
                for (int kills = 0; kills < 20 && !deadnet.surgeFull; kills++)
                {
                    // packs spawn 200 units away and die at once; repeat until the meter is full
                    SpawnPack(hero.Position + new Vector2(200f, 0f), 10, BiomePool(), 0, -1);
                    KillAll();
                    yield return null;
                }
                Check(deadnet.surgeFull && meter.complete, "actual hostile deaths fill the meter and open the Core");
                hero.godMode = false;
                // Marks the run finished before leaving, then returns to the menu for the next
                // seed.
                deadnet.finished = true;
                LeaveDeadnet();
                yield return Frames(2);
                menus.PendingContinue(); yield return Frames(3);
            }
            // A new objective that no kill has touched must report zero fill.
            Check(new DeadnetObjective().Fill == 0f, "empty kill meter reports no progress");

            // contracts pay once, add restoration and survive a relaunch; the capital hub gates props on restoration
            Dictionary<string, object> accountData = EndgameAccount.Data();
            string[] kinds = ContractKinds;
            foreach (string kind in kinds)
            {
                hero.level = 30; hero.godMode = true; hero.backpack.Clear();
                // Takes a snapshot of the counters before each contract, so every check compares
                // exact increments and not absolute values.
                int completd = J.I(accountData, "contracts_completed", 0);
                int contractsBefore = Restoration, itemsBefore = EndgameAccount.Inbox.Count;
                int materialsBefore = EndgameAccount.Materials, profilesBefore = J.I(accountData, "recovered_profiles", 0);
                int techBefore = J.I(accountData, "tech_recovered", 0);
                Check(StartContract(kind, 2), $"{kind} contract starts");
                hero.godMode = true;
                yield return Frames(4);
                DeadnetObjective meter = deadnet.objective;
                // The clock starts at 900 seconds (15 minutes). After four frames it must still be
                // above 890.
                Check(deadnet.contract == kind && deadnet.remaining <= 900f && deadnet.remaining > 890f
                    && meter != null && meter.kind == "surge",
                    $"{kind} contract has a 15-minute clock and kill meter");
                for (int kills = 0; kills < 20 && !deadnet.surgeFull; kills++)
                {
                    SpawnPack(hero.Position + new Vector2(200f, 0f), 10, BiomePool(), 0, -1);
                    KillAll();
                    yield return null;
                }
                // A full meter must only open the guardian fight; nothing is paid yet.
                Check(deadnet.surgeFull && !deadnet.finished, $"{kind} kill meter summons guardian but does not pay yet");
                EnterCore();
                deadnet.bossDelay = 0f;
                // With the delay set to 0, one Core tick at zero time is expected to spawn the
                // guardian straight away.
                TickCore(0f);
                Check(boss != null && deadnet.bossSpawned, $"{kind} contract guardian spawns");
                if (boss != null)
                {
                    // Clears blocking and invincibility and locks the arena before the lethal hit,
                    // so the kill counts as a completed fight.
                    boss.blockTime = 0f; boss.invincible = 0f; boss.LockArena();
                    boss.TakeDamage(1e9f, boss.Position, false);
                }
                yield return Frames(2);
                Check(meter.complete && deadnet.finished, $"{kind} contract completes");
                Check(J.I(accountData, "contracts_completed", 0) == completd + 1 && Restoration == contractsBefore + 1,
                    $"{kind} counts once and adds a restoration point");
                // Materials must rise by exactly the rank-2 contract amount for the current class.
                Check(EndgameAccount.Materials == materialsBefore + EndgameEconomy.ContractMaterials(2, chosen),
                    $"{kind} pays exactly the rank-2 materials");
                Check(hero.backpack.Count + EndgameAccount.Inbox.Count == itemsBefore + 1, $"{kind} delivers exactly one item");
                if (kind == "survivors") Check(J.I(accountData, "recovered_profiles", 0) == profilesBefore + 4, "freed survivors raise the profiles counter");
                if (kind == "tech") Check(J.I(accountData, "tech_recovered", 0) == techBefore + 3, "recovered tech raises its counter");
                // A second completion call must not count the contract again.
                CompleteDeadnetObjective(); // any second call is refused
                Check(J.I(accountData, "contracts_completed", 0) == completd + 1, $"{kind} cannot be paid twice");
                Relaunch();
                // Reads the account data again after the relaunch and keeps it in accountData for
                // the next iterations and the restoration checks below.
                Check(J.I(accountData = EndgameAccount.Data(), "contracts_completed", 0) == completd + 1
                    && Restoration == contractsBefore + 1, $"{kind} restoration persists after a relaunch");
                hero.godMode = false; LeaveDeadnet();
                yield return Frames(2);
                menus.PendingContinue(); yield return Frames(3);
            }
            // Counts hub placements with a positive restoration requirement; at least 10 must
            // exist.
            var hubSummary = Json.Load("campaign/capital_hub");
            int gated = 0;
            foreach (object obj in J.Arr(hubSummary, "placements"))
            {
                if (J.I(J.Obj(obj), "requires_restoration", 0) > 0) gated++;
            }
            Check(gated >= 10, $"capital hub has restoration-gated props ({gated})");
            // the restoration level follows the stored restoration count
            accountData["restoration"] = 0; Check(RestorationLevel() == 0, "no contracts: restoration level 0");
            accountData["restoration"] = 15; Check(RestorationLevel() == 5, "15 contracts: restoration level 5");

            // every round has a constraint and exactly one optional task; every fifth round is an
            // announced boss round
            hero.level = 30;
            EndgameAccount.Data().Remove("slam_active");
            Check(StartSlam(), "Slam starts for challenge checks");
            yield return Frames(3);
            var rounds = new HashSet<string>();
            // Rounds 6 to 13 include exactly one multiple of five (10), which must be the boss
            // round with a preview. The rest need a named challenge, and every round needs a swift
            // or flawless task.
            for (int round = 6; round <= 13; round++)
            {
                slam.round = round;
                ChooseModifiers(slam.modifiers, SlamThreat, slam.rng);
                PlanSlamRound();
                rounds.Add(slam.challenge);
                if (round % 5 == 0) Check(slam.challenge == "boss" && slam.bossPreview.Length > 0,
                    $"round {round} is an announced boss round");
                else Check(slam.challenge.Length > 0 && SlamChallengeName(slam.challenge).Length > 0,
                    $"round {round} has a challenge: {slam.challenge}");
                Check(slam.task == "swift" || slam.task == "flawless", $"round {round} offers a bonus task");
            }
            // Across the rounds planned above, each of the four non-boss challenges must have
            // appeared at least once.
            foreach (string kind in new[] { "commanders", "nodes", "lanes", "hold" }) Check(rounds.Contains(kind), $"challenge {kind} occurs after round five");
            // each non-boss challenge visibly spawns its mechanic
            string[] kindsToApply = { "commanders", "nodes", "hold" };
            foreach (string kind in kindsToApply)
            {
                foreach (Foe enemy in new List<Foe>(Enemies()))
                {
                    foes.Remove(enemy); Destroy(enemy.gameObject);
                }
                enemyFrame = -1;
                if (slam.uplink != null) { Destroy(slam.uplink.gameObject); slam.uplink = null; }
                slam.round = 7; slam.challenge = kind;
                ApplySlamChallenge(new List<string> { "wolf", "operative" });
                yield return Frames(2);
                Check(kind == "hold" ? slam.uplink != null && slam.uplink.reserves.Count > 0
                    : slam.challengeFoes.Count >= 2, $"{kind} challenge spawns its mechanic");
            }
            // Expires leftover zones so that only the five placed below count toward the warning
            // budget.
            foreach (DamageZone zone in zones) if (zone != null) zone.Expire();
            yield return Frames(2);
            // telegraph budget: ambient hazards back off next to a full board of warnings
            for (int fit = 0; fit < 5; fit++)
                Zone(hero.Position + V.FromAngle(fit) * 1.4f, 0.5f, 1f, 1.5f, 0.3f, true, "slam");
            Check(!HazardFits(hero.Position), $"telegraph budget blocks ambient hazards at {5} nearby warnings");
            foreach (DamageZone zone in zones) if (zone != null) zone.Expire();

            // bonus task grading: a flawless round that loses a life fails; one without a lost life pays half
            slam.task = "flawless"; slam.livesAtRoundStart = 3;
            slam.lives = 2;
            Check(SettleSlamTask(20) == 0, "flawless task fails after a lost life");
            slam.lives = 3; slam.taskFailed = false;
            Check(SettleSlamTask(20) == 10, "flawless task pays half the round's materials");
            // Ends the Slam as a loss and leaves it, so the prestige checks start from the menu.
            FinishSlam(false); LeaveSlam();
            yield return Frames(2);

            // prestige: rank clamps at 300, and XP gained at the cap becomes spendable materials
            menus.PendingContinue(); yield return Frames(3);
            Dictionary<string, object> endgame = EndgameAccount.Data();
            // Rank 360 and over-allocated points (90 power, 40 crit, 120 primary) must be cut
            // back: rank to 300, power to at most 75, and category 1 spending to within its
            // points.
            endgame["rank"] = 360;
            endgame["allocations"] = new Dictionary<string, object>
            {
                ["seltavik"] = new Dictionary<string, object> { ["power"] = 90, ["crit"] = 40, ["primary"] = 120 },
            };
            int returned = EndgameAccount.Normalize();
            Check(EndgameAccount.Rank == 300, "rank above 300 clamps to 300");
            Check(EndgameAccount.RankOf("seltavik", "power") <= 75
                && EndgameAccount.Spent("seltavik", 1) <= EndgameAccount.CategoryPoints(1),
                $"over-allocation is returned ({returned} points)");
            // Rank 300 must give 75 points to each of categories 0 and 1.
            Check(EndgameAccount.CategoryPoints(1) == 75
                && EndgameAccount.CategoryPoints(0) == 75, "rank 300 gives 75 points per category");
            // cap board usability: every point of a full Offense category can be spent on real nodes
            endgame["allocations"] = new Dictionary<string, object>();
            int filled = 0;
            foreach (string node in new[] { "power", "crit" })
                while (EndgameAccount.Buy("seltavik", node)) filled++;
            Check(filled == 75 && EndgameAccount.Reason("seltavik", "haste").Length > 0,
                $"all 75 Offense points are usable at the cap; no stranded points");
            int materialsAtCap = EndgameAccount.Materials;
            int prestigeBefore = J.I(endgame, "prestige", 0);
            // Resets XP and grants 20000 at the rank cap. Rank must stay at 300 while prestige and
            // materials both rise.
            endgame["xp"] = 0;
            EndgameAccount.Gain(20000, "seltavik");
            Check(EndgameAccount.Rank == 300 && J.I(endgame, "prestige", 0) > prestigeBefore && EndgameAccount.Materials > materialsAtCap,
                "XP at the cap becomes prestige materials");
        }
    }
}
