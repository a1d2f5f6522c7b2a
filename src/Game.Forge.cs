/*
 * Runs the endgame screens on the hero-facing Game class: the forge (tier upgrades, set forging,
 * salvage, perk rerolls, overclock reset), lifetime records, vault pickup, recovery contracts and
 * the Server Slam arena. Each menu method builds a list of label/action pairs and passes it to
 * menus.ShowPanel. Each action makes its change, saves with SaveLoadout(true), then re-opens a
 * screen so every label is rebuilt from the new state. Materials live in EndgameAccount and are
 * changed in place, while new items go through Deposit or Bank and then Deliver into the backpack.
 * Contracts begin in StartContract and pay out in CompleteContract; Slam begins in StartSlam,
 * which rebuilds the level and hands off to NextSlamWave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Input = UnityEngine.Input;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
    // ------------------------------------------------------------------
    // Forge spending: named UPGRADE GEAR tiers (Tier I +4%, Tier II +8%,
    // Tier III +12% of gear's own base stats), Mythic set forging, perk
    // rerolls and backpack salvage. Lead with upgrading what the player
    // already wears; the rest is discoverable where they choose to look.
    // ------------------------------------------------------------------
    public void ShowForge()
    {
        // Here eligible only changes the panel text, and the entries are listed either way. The
        // upgrade and set-forging actions check BuildEligible again when clicked.
        bool eligible = EndgameAccount.BuildEligible(hero);
        // The overclock reset returns the chosen class's points, then recalculates equipment so
        // the hero's stats drop at once, saves, and redraws the forge.
        var choices = new List<(string, Action)> {
            ("UPGRADE GEAR / TIER I-III", ShowUpgradeList),
            ("FORGE A SET PIECE / " + ForgeSetCost + " MATERIALS", ShowForgeSets),
            ("SALVAGE BACKPACK GEAR", ShowSalvage),
            ("REROLL A PERK", ShowReroll),
            ("TRANSMUTE A SET PIECE / " + TransmuteCost + " MATERIALS", ShowTransmute),
            ("RESET THIS HERO'S OVERCLOCK / FREE", () => { EndgameAccount.Respec(chosen); hero.RecalculateEquipment(); SaveLoadout(true); Toast("Overclock points returned"); ShowForge(); }),
            ("BACK", menus.ShowEndgame)
        };
        menus.ShowPanel("ENDGAME / THE FORGE",
            EndgameAccount.Materials + " materials" + (eligible ? "" : "  •  reach level 30 and finish the campaign to use the forge")
            + "\n\nUpgrade level-30 Legendary or higher gear: Tier I +4%, Tier II +8%, Tier III +12% base stats (life, armor, power, cooldown reduction). Rarity, level, set membership, set bonuses and perks never change. No failure, no item loss.\n\nNext milestones: " + EndgameEconomy.NextMilestones(),
            choices, "eli");
    }

    /// <summary>
    /// Yields equipped gear first, then backpack, then stash, each with a place label for menu
    /// text. Equipped slot keys have underscores turned into spaces, so "main_hand" reads "equipped
    /// main hand". The sequence is lazy and reads the live collections each time it is enumerated.
    /// </summary>
    private IEnumerable<(Item item, string place)> OwnedGear()
    {
        foreach (var kv in hero.equipped) yield return (kv.Value, "equipped " + kv.Key.Replace("_", " "));
        foreach (var it in hero.backpack) yield return (it, "backpack");
        foreach (var it in hero.stash) yield return (it, "stash");
    }

    /// <summary>
    /// Lists every owned item that GearTiers.Eligible accepts, including items already at MaxTier.
    /// Those show "TIER III / FINAL", and opening them lets ShowUpgrade explain why they can't go
    /// further.
    /// </summary>
    private void ShowUpgradeList()
    {
        // BACK is added first, so it stays at the top above the gear entries.
        var choices = new List<(string label, Action act)> { ("BACK", ShowForge) };
        int eligibleCount = 0;
        foreach (var (item, place) in OwnedGear())
        {
            if (!GearTiers.Eligible(item)) continue;
            string next = item.tier >= GearTiers.MaxTier
                ? "TIER III / FINAL"
                : GearTiers.TierName(item.tier) + " → " + GearTiers.TierName(item.tier + 1) + " / " + GearTiers.StepCost(item, item.tier + 1);
            // The lambda captures this local, so each entry opens its own item.
            var held = item;
            choices.Add((item.name + " / " + place + " / " + next, () => ShowUpgrade(held)));
            eligibleCount++;
        }
        menus.ShowPanel("FORGE / UPGRADE GEAR",
            EndgameAccount.Materials + " materials\n"
            + (eligibleCount == 0 ? "No eligible gear. Tiers need item level 30 and Legendary or higher rarity."
                                  : "Weapon 100 / 200 / 280, armor 70 / 140 / 200, offhand and jewelry 60 / 120 / 170 materials per tier."),
            choices, "eli");
    }

    /// <summary>
    /// Shows one item's upgrade screen. A non-empty GearTiers.Why string means the item can't be
    /// upgraded. In that case the cost stays 0, only the reason is shown, and no confirm entry is
    /// added.
    /// </summary>
    private void ShowUpgrade(Item item)
    {
        string why = GearTiers.Why(item);
        int cost = why.Length == 0 ? GearTiers.StepCost(item, item.tier + 1) : 0;
        int have = EndgameAccount.Materials;
        // Rarity is clamped into the RarityNames range, so an out-of-range rarity shows the
        // nearest name instead of throwing.
        string body = item.name + "\n"
            + ItemCatalog.RarityNames[Mathf.Clamp(item.rarity, 0, ItemCatalog.RarityNames.Length - 1)]
            + "  •  item level " + item.itemLevel + "  •  " + GearTiers.TierName(item.tier)
            + (item.invested > 0 ? "  •  " + item.invested + " materials invested" : "") + "\n\n";
        if (why.Length > 0)
        {
            body += why;
        }
        else
        {
            // With 150 materials and a cost of 200, the body adds a red line "50 more needed";
            // with 250 it shows "after upgrade 50".
            body += GearTiers.Preview(item) + "\n\nCost: " + cost + " materials  •  you have " + have
                + (have < cost ? "\n<color=#ff8a7a>Not enough materials: " + (cost - have) + " more needed.</color>" : "  •  after upgrade " + (have - cost));
        }
        var choices = new List<(string, Action)> { ("BACK", ShowUpgradeList) };
        if (why.Length == 0)
        {
            // The entry is added even when materials are short, labeled "NEED n MORE MATERIALS".
            // Clicking it still calls GearTiers.Upgrade, whose note reports the outcome. Insert(0)
            // places it above BACK.
            choices.Insert(0, (have >= cost ? "CONFIRM UPGRADE / -" + cost + " MATERIALS" : "NEED " + (cost - have) + " MORE MATERIALS", () =>
            {
                // Eligibility is checked at click time, because this screen can be reached without
                // passing the forge's check.
                if (!EndgameAccount.BuildEligible(hero)) { Toast("Reach level 30 and finish the campaign first"); ShowUpgrade(item); return; }
                // Stats are recalculated, saved and the sound played only when Upgrade reports
                // success. The note is shown either way, and the screen reopens to show the new
                // tier or the same one.
                if (GearTiers.Upgrade(item, out string note))
                {
                    hero.RecalculateEquipment();
                    SaveLoadout(true);
                    sound.Play("loot");
                }
                Toast(note);
                ShowUpgrade(item);
            }));
        }
        menus.ShowPanel("FORGE / " + GearTiers.TierName(item.tier) + " UPGRADE", body, choices, "eli");
    }

    /// <summary>
    /// Offers one entry for each pairing of a set from SetsFor(chosen) with a class loot kind whose
    /// slot can hold a set piece.
    /// </summary>
    private void ShowForgeSets()
    {
        var choices = new List<(string, Action)> { ("BACK", ShowForge) };
        foreach (var set in EndgameLoot.SetsFor(chosen))
            foreach (string kind in ItemCatalog.LootKinds(chosen))
            {
                if (!EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot)) continue;
                // setId and k are copies for the lambda, taken before the loop moves on.
                string setId = J.S(set, "id", ""), k = kind;
                choices.Add(("FORGE " + J.S(set, "name", "") + " / " + ItemCatalog.Types[kind].name + " (Mythic) / " + ForgeSetCost + " MATERIALS", () =>
                {
                    if (!EndgameAccount.BuildEligible(hero)) { Toast("Reach level 30 and finish the campaign first"); }
                    else if (EndgameAccount.Materials < ForgeSetCost) { Toast("Need " + (ForgeSetCost - EndgameAccount.Materials) + " more materials"); }
                    else
                    {
                        // Materials are deducted before the piece is created and deposited into
                        // the account vault.
                        EndgameAccount.Materials -= ForgeSetCost;
                        // Forged to spec: set written at creation, never a coin-flip roll.
                        EndgameAccount.Deposit(EndgameLoot.SetPiece(k, chosen, setId, 4));
                        // Deliver returns how many vault items reached the backpack. A result of 0
                        // means the new piece is still waiting in the vault, and the toast says
                        // so.
                        int moved = EndgameAccount.Deliver(hero);
                        SaveLoadout(true);
                        Toast(moved > 0 ? "Forged • added to your backpack" : "Forged • waiting in the vault");
                    }
                    ShowForgeSets();
                }));
            }
        menus.ShowPanel("FORGE / CLASS SET PIECES",
            EndgameAccount.Materials + " materials. A forged piece is a Tier 0 Mythic set item at item level 30. The Deadnet remains the main source; target a set there for better odds.",
            choices, "eli");
    }

    /// <summary>
    /// Lists only backpack items, so equipped and stashed gear never appear. It iterates a copy of
    /// the backpack.
    /// </summary>
    private void ShowSalvage()
    {
        var choices = new List<(string, Action)> { ("BACK", ShowForge) };
        foreach (var item in new List<Item>(hero.backpack))
        {
            // Rarity below 3 is skipped, so index 3 and up (Legendary and better) can be salvaged.
            if (item.rarity < 3) continue;   // Legendary and better only — commons stay sellable for gold
            // The value is fixed when the menu is built and paid out unchanged when the entry is
            // clicked.
            int value = GearTiers.SalvageValue(item);
            var held = item;
            choices.Add(("SALVAGE " + item.name + item.TierTag + " / +" + value + " MATERIALS"
                         + (item.invested > 0 ? " (incl. 60% of tier investment)" : ""), () =>
            {
                // Contains guards against an item that already left the backpack since the menu
                // was drawn. Materials are added only when SellItem also succeeds.
                if (hero.backpack.Contains(held) && hero.SellItem(held.uid))
                {
                    EndgameAccount.Materials += value;
                    SaveLoadout(true);
                    sound.Play("coin");
                    Toast("Salvaged • +" + value + " materials");
                }
                // Redrawing rebuilds the list, so a salvaged item disappears.
                ShowSalvage();
            }));
        }
        menus.ShowPanel("FORGE / SALVAGE",
            EndgameAccount.Materials + " materials. Backpack Legendary 10, Mythic 20, Perfected 30, Transcendent 45, plus 60% of invested tier materials. Equipped and stashed gear is protected.", choices, "eli");
    }

    // Lifetime endgame standings: what the account has accomplished, any time.
    public void ShowRecords()
    {
        // Counts come from the account data's arrays and integer fields, so absent keys show
        // whatever J.Arr and J.I return for them.
        var data = EndgameAccount.Data();
        string body = "Mythic discoveries: " + J.Arr(data, "mythics").Count
            + "   •   Perfected: " + J.Arr(data, "perfected").Count
            + "   •   Transcendent: " + J.Arr(data, "transcendent").Count
            + "   •   Prestige: " + J.I(data, "prestige")
            + "\nHighest Deadnet depth: " + EndgameAccount.HighestRecordedDepth021(data)
            + "   •   Best Server Slam round: " + J.I(data, "slam_round")
            + "\nProfiles restored: " + J.I(data, "recovered_profiles")
            + "   •   Attack rounds contained: " + J.I(data, "contained_rounds")
            + "   •   Contracts completed: " + J.I(data, "contracts_completed")
            + "\nNext milestones: " + EndgameEconomy.NextMilestones() + "\n";
        foreach (var view in EndgameAccount.RecordViews021(data))
        {
            var row = view.Row;
            // Uses the class display name when the hero id is known, otherwise the raw id.
            string who = GameData.Classes.ContainsKey(view.HeroId) ? GameData.Classes[view.HeroId].name : view.HeroId;
            string diff = view.DifficultyLabel;
            // float.MaxValue marks "no times recorded". For times {a: 412.5, b: 390} the minimum
            // is 390 and gets formatted. With no times, best stays at the sentinel and the suffix
            // is left out.
            float best = float.MaxValue;
            foreach (var kv in J.Obj(row, "times")) best = Mathf.Min(best, J.F(kv.Value));
            body += "\n" + who + " / " + diff + ": depth " + J.I(row, "depth")
                 + (best < float.MaxValue ? "  (fastest clear " + FormatClock(best) + ")" : "");
        }
        menus.ShowPanel("ENDGAME RECORDS", body, new List<(string, Action)> { ("BACK", menus.ShowEndgame) }, "eli");
    }

    /// <summary>
    /// Moves vault items into the backpack and always saves. The toast tells three cases apart:
    /// items moved; nothing moved while the inbox still holds items (no backpack room); or an empty
    /// vault.
    /// </summary>
    public void CollectVault()
    {
        int moved = EndgameAccount.Deliver(hero);
        SaveLoadout(true);
        Toast(moved > 0 ? "VAULT • " + moved + " items moved to your backpack"
              : EndgameAccount.Inbox.Count > 0 ? "Make room in your backpack" : "The vault is empty");
        menus.ShowEndgame();
    }

    /// <summary>
    /// Lists owned gear that PerkReroll.Eligible accepts. An item with revealed options waiting
    /// shows "CHOICE WAITING" instead of a price. BACK is added last here.
    /// </summary>
    private void ShowReroll()
    {
        var choices = new List<(string, Action)>();
        foreach (var (item, place) in OwnedGear())
        {
            if (!PerkReroll.Eligible(item)) continue;
            var held = item;
            choices.Add((item.name + " / " + place + " / " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "name", "")
                         + (item.rerollOptions.Count > 0 ? " / CHOICE WAITING" : " / " + PerkReroll.Cost(item) + " MATERIALS"), () => ShowRerollItem(held)));
        }
        choices.Add(("BACK", ShowForge));
        menus.ShowPanel("FORGE / REROLL A PERFECTED PERK",
            EndgameAccount.Materials + " materials. Reveal two other Perfected perks and keep whichever you prefer, including the current one. Cost rises with each reroll of the same item (60, 90, 120...). Tiers, set and stats never change.",
            choices, "eli");
    }

    /// <summary>
    /// Has two modes. If options are pending, it offers TAKE for each option plus KEEP, and no
    /// BACK, so the saved choice must be settled. Otherwise it offers to pay and reveal.
    /// </summary>
    private void ShowRerollItem(Item item)
    {
        var choices = new List<(string, Action)>();
        string body = item.name + "\nCurrent: " + PerkReroll.Describe(item.perfectedPerk);
        if (item.rerollOptions.Count > 0)
        {
            foreach (string option in item.rerollOptions)
            {
                string pick = option;
                choices.Add(("TAKE " + PerkReroll.Describe(option), () =>
                {
                    // Choose applies the picked perk, then equipment is recalculated so the new
                    // perk's effect is counted.
                    PerkReroll.Choose(item, pick);
                    hero.RecalculateEquipment();
                    SaveLoadout(true);
                    Toast("Perk changed");
                    ShowReroll();
                }));
            }
            choices.Add(("KEEP " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "name", "").ToUpperInvariant(), () =>
            {
                // Passing an empty string keeps the current perk. No recalculation follows because
                // the equipped perk does not change.
                PerkReroll.Choose(item, "");
                SaveLoadout(true);
                ShowReroll();
            }));
            body += "\n\nChoose one of the revealed perks or keep the current one. The choice stays saved until you decide.";
        }
        else
        {
            // The cost comes from PerkReroll.Cost, and the panel text says it rises with each
            // reroll of the same item.
            int cost = PerkReroll.Cost(item);
            choices.Add((EndgameAccount.Materials >= cost ? "PAY " + cost + " AND REVEAL TWO PERKS" : "NEED " + (cost - EndgameAccount.Materials) + " MORE MATERIALS", () =>
            {
                // Saves only when Pay succeeds. Reopening this screen then shows the TAKE/KEEP
                // mode, since the options are now pending.
                if (PerkReroll.Pay(item, out string note)) SaveLoadout(true);
                Toast(note);
                ShowRerollItem(item);
            }));
            choices.Add(("BACK", ShowReroll));
            body += "\n\nCost: " + cost + " materials  •  you have " + EndgameAccount.Materials;
        }
        menus.ShowPanel("FORGE / REROLL", body, choices, "eli");
    }

    // What the haven cares about, readable at a glance and updated by every
    // completed contract. Rewards the player feels, not an abstract number.
    public static int Restoration => J.I(EndgameAccount.Data(), "restoration");
    /// <summary>
    /// Any kind other than "survivors" or "tech", including unknown strings, is named SEAL THE
    /// BLEED.
    /// </summary>
    public static string ContractName(string kind) => kind == "survivors" ? "RESCUE SURVIVORS" : kind == "tech" ? "RECOVER TECHNOLOGY" : "SEAL THE BLEED";

    /// <summary>
    /// Defined for levels 1 to 5 only; any other level gives an empty string.
    /// </summary>
    private static string RestorationLine(int level) => level switch
    {
        1 => "Shelter Nine raises more tents",
        2 => "Penn Quarter's second market reopens",
        3 => "Pershing clinic adds a recovery wing",
        4 => "the lookout brings more gaming rigs online",
        5 => "Chinatown's lanterns and lamps relit",
        _ => ""
    };

    /// <summary>
    /// Counts how many milestones the restoration total has reached. ShowContracts uses this count
    /// as the index of the next milestone, which works while RestorationMilestones is in ascending
    /// order. Restoration is read from account data again on each comparison.
    /// </summary>
    public static int RestorationLevel()
    {
        int level = 0;
        foreach (int need in RestorationMilestones) if (Restoration >= need) level++;
        return level;
    }

    // One desk for all three rank-1..3 kinds. Each kind is its own Deadnet run
    // to a single guardian, never a depth.
    public void ShowContracts()
    {
        // Contract entries appear only for an eligible hero who is not already in a Deadnet run or
        // a Slam. Changing rank and BACK are always offered.
        var data = EndgameAccount.Data();
        bool eligible = hero != null && EndgameAccount.Eligible(hero);
        var choices = new List<(string, Action)>();
        if (eligible && !InDeadnet && !InSlam)
        {
            foreach (string kind in ContractKinds)
            {
                string k = kind;
                // The payout in each label uses the current contractRank. The click starts that
                // kind at that rank.
                choices.Add((ContractName(kind) + " / RANK " + contractRank + " / +" + EndgameEconomy.ContractMaterials(contractRank, chosen) + " MATERIALS",
                             () => StartContract(k, contractRank)));
            }
        }
        // Changing rank re-shows the board with every line reread.
        choices.Add(("CHANGE RANK (NOW " + contractRank + ")", () => { contractRank = contractRank % 3 + 1; ShowContracts(); }));
        // From the haven, BACK resumes play; from anywhere else it returns to the endgame menu.
        choices.Add(("BACK", InHaven ? Resume : new Action(menus.ShowEndgame)));
        int level = RestorationLevel();
        // Once every milestone is met, level equals the array length and indexing would overrun,
        // so this check shows the fully restored line instead.
        string next = level < RestorationMilestones.Length
            ? "Next: " + RestorationLine(level + 1) + " at " + RestorationMilestones[level] + " contracts."
            : "The refuge is fully restored.";
        menus.ShowPanel("RECOVERY CONTRACTS",
            "Reality Bleed pockets: fill the kill meter, then defeat the guardian within 15 minutes. No collection or return tasks. Rank 1 suits a fresh level-30 hero; higher ranks raise enemy strength and the payout. Each completion banks upgrade materials and one Legendary-or-better item, and restores the refuge. Contracts do not advance the Deadnet depth ladder.\n\nContracts completed: " + J.I(data, "contracts_completed")
            + "  •  survivors freed / profiles restored: " + J.I(data, "recovered_profiles")
            + "  •  tech recovered: " + J.I(data, "tech_recovered")
            + "\nRestoration level " + level + " of " + RestorationMilestones.Length + ". " + next
            + (eligible ? "" : "\n\nReach level 30 and finish the campaign to take contracts."),
            choices, "sam");
    }

    // A contract is a fresh Deadnet run: rank 1 starts at depth 10, each
    // further rank 25 deeper.
    public bool StartContract(string kind, int rank)
    {
        // Unknown kinds are refused before any run state is touched.
        if (Array.IndexOf(ContractKinds, kind) < 0) return false;
        rank = Mathf.Clamp(rank, 1, 3);
        // Rank 1 gives depth 10, rank 2 gives 35, rank 3 gives 60. The rank was clamped to 1..3
        // just above.
        int depth = 10 + (rank - 1) * 25;
        // The upper bound of Random.Range for ints is exclusive, so the seed is 1 to 999999.
        int seed = Random.Range(1, 1000000);
        // The contract kind and rank are passed into the Deadnet run, and its success decides the
        // return value.
        if (!StartDeadnet(depth, seed, "", false, kind, rank)) return false;
        return true;
    }

    // Finishing a contract pays its own guardian bounty (EndgameEconomy) and
    // banks the run once, gated on the "contract:<id>" claim.
    private void CompleteContract()
    {
        // Pays out a finished contract run once.
        DeadnetRun r = deadnet;
        // Returns early unless every condition holds: a contract run, not yet finished, in the
        // core, surge meter full, guardian spawned and defeated, time left, and the run's claim
        // not yet banked. Since finished is set below, later calls stop here.
        if (r == null || r.contract.Length == 0 || r.finished || !r.inCore || !r.surgeFull || !r.bossSpawned || !r.bossDefeated || r.remaining <= 0f || EndgameAccount.Banked("contract:" + r.id)) return;
        r.running = false;
        r.bossDefeated = true;
        // XP from the run is flushed before rewards are banked.
        FlushDeadnetXp();
        int materialBonus = EndgameEconomy.ContractMaterials(r.contractRank, chosen);
        // The bounty item is rolled from the run's own depth and rng, then recorded on the run
        // with the material bonus.
        var bounty = new List<Item> { EndgameLoot.Make(chosen, r.depth, r.rng) };
        r.secured.AddRange(bounty);
        r.materials = materialBonus;
        // Capture level once, before banking, so the advance Comms fires once.
        int levelBefore = RestorationLevel();
        var ledger = EndgameAccount.Data();
        // Ledger counters go up only when Bank accepts this claim, so contracts_completed and
        // restoration rise once per run id.
        if (EndgameAccount.Bank("contract:" + r.id, bounty, materialBonus))
        {
            ledger["contracts_completed"] = J.I(ledger, "contracts_completed") + 1;
            ledger["restoration"] = J.I(ledger, "restoration") + 1;
            ledger["recovered_profiles"] = J.I(ledger, "recovered_profiles") + r.profiles;
            ledger["tech_recovered"] = J.I(ledger, "tech_recovered") + r.tech;
        }
        // Delivery runs after banking so the bounty can reach the backpack right away. The toast
        // reports backpack or vault based on the count.
        int delivered = EndgameAccount.Deliver(hero);
        SaveLoadout(true);
        // Lingering hostile zones are ended so nothing harms the hero after the win.
        foreach (var zone in zones) if (zone != null && zone.hostile) zone.Expire();
        Toast("CONTRACT COMPLETE • +" + materialBonus + " materials • " + bounty[0].name + (delivered > 0 ? " (backpack)" : " (vault)"));
        // The comms line fires only when this contract pushed restoration past a milestone, and it
        // names the newly reached level.
        if (RestorationLevel() > levelBefore) Comms("sam", "Word's getting around the refuge: " + RestorationLine(RestorationLevel()) + ". You did that.", 0f);
        // Marks the run finished, with the chest opened and timestamped, then places a
        // Deadnet-keyed portal at walkable ground offset from the hero.
        r.finished = true;
        r.chestOpened = true;
        r.chestClock = Time.unscaledTime;
        var gate = Pickup.Create(this, actorsRoot, world.NearestWalkable(hero.Position + new Vector2(-140f, 40f)), "portal");
        gate.key = "deadnet";
        pickups.Add(gate);
        objective = "Contract complete • take the portal home";
    }

    public bool InSlam => slam != null;

    /// <summary>
    /// The arena's center point in world space; heroes, bosses and packs are placed relative to it.
    /// </summary>
    private Vector2 SlamCenter => Iso.World(32f, 32f);

    /// <summary>
    /// Threat grows by 3 per round up to round 10 (round 10 gives 30), then by 2 per round (round
    /// 15 gives 40). Max(1, …) keeps it at least 1 for round 0.
    /// </summary>
    private int SlamThreat => Mathf.Max(1, slam.round <= 10 ? slam.round * 3 : 30 + (slam.round - 10) * 2);

    /// <summary>
    /// Offers entry only to an eligible hero who is not in a Slam or a Deadnet run.
    /// </summary>
    public void ShowSlamMenu()
    {
        var data = EndgameAccount.Data();
        var choices = new List<(string, Action)>();
        bool eligible = hero != null && EndgameAccount.Eligible(hero);
        if (eligible && !InSlam && !InDeadnet) choices.Add(("ENTER SERVER SLAM / ROUND 1", () => StartSlam()));
        choices.Add(("BACK", Resume));
        menus.ShowPanel("ARLINGTON UPLINK / SERVER SLAM",
            "Divert automated attack waves from the rebuilding city. Three lives, three waves per round. Early waves: fight near the marked uplink to reroute it and stop warned floor surges. Extract after any round. Failure retains secured gear and materials; the bonus cache is lost.\n\nBest round: " + J.I(data, "slam_round")
            + "   •   Attack rounds kept from Arlington: " + J.I(data, "contained_rounds")
            + (eligible ? "" : "\n\nReach level 30 and complete the campaign to enter."), choices, "eli");
    }

    /// <summary>
    /// Order matters here. The hub return point and loadout are saved first, then the hero's kit is
    /// snapshotted before BuildSlamStage replaces the hero with a new component. The snapshot is
    /// restored onto the new hero, who starts at full life and 100 resource.
    /// </summary>
    public bool StartSlam()
    {
        if (hero == null || InSlam || InDeadnet || !EndgameAccount.Eligible(hero)) return false;
        CaptureEndgameHubReturn();
        SaveLoadout(true);
        var expectedKit = hero.Snapshot();
        // The run gets its own seeded System.Random, so slam spawns and wave picks draw from one
        // stream.
        slam = new SlamRun { rng = new System.Random(Random.Range(1, 1000000)) };
        PersistSlam(false);
        InHaven = false;
        Prefs.gateway["hub_active"] = false;
        BuildSlamStage();
        hero.Restore(expectedKit);
        hero.hp = hero.maxHp;
        hero.resource = 100f;
        // Modifiers are chosen with the threat of the run's starting round.
        ChooseModifiers(slam.modifiers, SlamThreat, slam.rng);
        EnterPlay();
        PlanSlamRound();
        // NextSlamWave increments the wave counter, so this call produces the first wave.
        NextSlamWave();
        Toast("SERVER SLAM • THREE LIVES");
        Comms("eli", "Fennoria is pushing an assault toward the city. Hold the uplink, break every wave, and pull out whenever you need to.");
        return true;
    }

    /// <summary>
    /// Tears down the current level and rebuilds an empty hierarchy: a Level root holding Actors,
    /// Combat and a World built as the slam arena.
    /// </summary>
    private void BuildSlamStage()
    {
        ClearLevel();
        stage = 5;
        levelRoot = new GameObject("Level").transform;
        actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
        combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);
        // A fresh chapter and an empty beats list replace the previous level's data.
        chapter = new Dictionary<string, object> { ["reward_density"] = 0.5f };
        beats = new List<object>();
        var worldObject = new GameObject("World"); worldObject.transform.SetParent(levelRoot, false);
        world = worldObject.AddComponent<World>();
        world.BuildSlamArena();
        var heroObj = new GameObject("Hero"); heroObj.transform.SetParent(actorsRoot, false);
        // A new Hero component is created here, which is why StartSlam snapshots and restores the
        // kit around this call.
        hero = heroObj.AddComponent<Hero>();
        hero.Position = world.NearestWalkable(SlamCenter);
        hero.Setup(this, chosen);
        var look = StageLook.For(4);
        presentation.look = look; Atmosphere.Create(levelRoot, hero.transform, look); world.AddLights(look);
        // A companion is created only when the chosen class is "angela"; otherwise it is cleared.
        companion = chosen == "angela" ? Companion.Create(this, hero, actorsRoot) : null;
        encounter = 0; encounterActive = true; bossDefeated = false;
        objective = "SERVER SLAM";
        hud.ClearComms();
        SnapCamera();
    }

    /// <summary>
    /// Returns null when the enemy count has reached EndgameData.Capacity, so callers must allow
    /// for no spawn.
    /// </summary>
    private Foe SpawnSlam(string kind, Vector2 at, bool elite, bool isBoss = false)
    {
        if (Enemies().Count >= EndgameData.Capacity) return null;
        var foe = SpawnEnemy(kind, at, isBoss);
        ConfigureEndgameFoe(foe, elite, SlamThreat, slam.modifiers, false);
        if (isBoss)
        {
            // A fallback display name is built from the kind. It is replaced by the name of a
            // matching "bosses" row, and the last matching row wins.
            foe.displayName = "RECOMPILED " + kind.Replace("_", " ").ToUpperInvariant();
            foreach (var row in EndgameData.Rows("bosses"))
                if (J.S(J.Obj(row), "kind", "") == kind) foe.displayName = J.S(J.Obj(row), "name", "");
        }
        return foe;
    }

    /// <summary>
    /// Public wrapper for reinforcement spawns that discards the returned foe.
    /// </summary>
    public void SpawnSlamReserve(string kind, Vector2 at, bool elite) { SpawnSlam(kind, at, elite); }

    private void SpawnSlamPack(Vector2 center, int count, IList<string> pool, int elites = 0)
    {
        // Free capacity is measured once, so a pack never asks for more than the room left at its
        // start.
        int available = EndgameData.Capacity - Enemies().Count;
        for (int i = 0; i < Mathf.Min(count, available); i++)
        {
            // Each foe lands at a random angle and a radius between 100 and 260 around the center,
            // snapped to walkable ground.
            var at = world.NearestWalkable(center + V.FromAngle((float)slam.rng.NextDouble() * Mathf.PI * 2f) * Mathf.Lerp(100f, 260f, (float)slam.rng.NextDouble()));
            // The first `elites` spawns are elite; a pack of 4 with 2 elites gets two elites and
            // two normal foes.
            SpawnSlam(pool[slam.rng.Next(pool.Count)], at, i < elites);
        }
    }

    /// <summary>
    /// Advances to the next wave and clears what the previous wave left behind. Equipment and gold
    /// pickups are removed from a copied list, since pickups is changed inside the loop.
    /// </summary>
    private void NextSlamWave()
    {
        var round = slam; round.wave++;
        // Each wave is its own purge: status clouds, hazards and stale uplink
        // geometry must not bleed across.
        foreach (var zone in zones) if (zone != null && zone.hostile) zone.Expire();
        if (round.uplink != null) Destroy(round.uplink.gameObject);
        round.uplink = null;
        foreach (var pickup in new List<Pickup>(pickups))
            if (pickup != null && (pickup.kind == "equipment" || pickup.kind == "gold")) { pickups.Remove(pickup); Destroy(pickup.gameObject); }
        if (round.round <= 5)
        {
            // An uplink appears only in rounds 1 to 5. Its cell rotates with round plus wave:
            // round 1 wave 1 uses index 0, round 2 wave 3 uses index 3, wrapped by PosMod.
            var cell = UplinkCells[V.PosMod(round.round + round.wave - 2, UplinkCells.Length)];
            round.uplink = SlamUplink.Create(this, combatRoot, world.NearestWalkable(Iso.World(cell)));
        }
        var candidates = new List<Dictionary<string, object>>();
        // The wave just played is left out of the candidates, so the same wave row does not come
        // up twice in a row.
        foreach (object o in EndgameData.Rows("waves")) if (J.S(J.Obj(o), "id", "") != round.lastWave) candidates.Add(J.Obj(o));
        var wave = candidates[round.rng.Next(candidates.Count)];
        round.lastWave = J.S(wave, "id", ""); round.waveHazard = J.B(wave, "hazard");
        var pool = J.Strings(J.Get(wave, "pool"));
        // Bleed variants are added to pools that contain matching base kinds, so later waves mix
        // them in.
        if (pool.Contains("wolf")) pool.Add("bleed_gamer");
        if (pool.Contains("bear") || pool.Contains("wolf")) pool.Add("bleed_enforcer");
        if (pool.Contains("fox_mage") || pool.Contains("operative")) pool.Add("bleed_trooper");
        // Wave 3 of every fifth round is a boss wave. From round 20 it has two bosses placed on
        // opposite sides of the center, and the first uses bossPreview when one is set.
        if (round.wave == 3 && round.round % 5 == 0)
        {
            var bossRows = EndgameData.Rows("bosses"); int count = round.round >= 20 ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                string kind = i == 0 && round.bossPreview.Length > 0 ? round.bossPreview : J.S(J.Obj(bossRows[round.rng.Next(bossRows.Count)]), "kind", "");
                SpawnSlam(kind, world.NearestWalkable(SlamCenter + new Vector2(i == 0 ? 260f : -260f, -100f)), false, true);
            }
            // From round 15, boss waves also bring a four-foe pack with two elites.
            if (round.round >= 15) SpawnSlamPack(SlamCenter, 4, new[] { "fox_mage", "wolf" }, 2);
        }
        else SlamFormation(wave, pool);
        // Challenges apply after round 5, but never on boss waves.
        bool challenge = round.round > 5 && !(round.wave == 3 && round.round % 5 == 0);
        if (challenge) ApplySlamChallenge(pool);
        encounterActive = true;
        Toast("ROUND " + round.round + " • WAVE " + round.wave + " • " + J.S(wave, "name", ""));
    }
}
}
