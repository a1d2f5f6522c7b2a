/*
 * Tracks one hero's skill-point spending across three branches of seven rows plus a set of core
 * skills, and lets players buy, unlearn, equip and remap skills onto HUD controls. A second class
 * keeps each hero's cosmetic ownership and selections. Points come from the highest level reached
 * minus one, minus every rank spent. Buy and UpgradeCore check Reason or CoreReason before
 * changing anything, and Buy equips the new node into its row's slot or keystone. UnlearnPlan
 * works on copies to work out cascading keystone refunds, which Unlearn then applies before
 * repairing slot and keystone links. Restore replays a Snapshot through Buy and UpgradeCore, so
 * saved data passes the same rules again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik {
    /// <summary>
    /// Holds one hero's node ranks, core ranks, slot links, keystone choice and HUD control order.
    /// The static tables describe every hero's tree, indexed by hero kind, branch 0-2 and row 0-6.
    /// </summary>
    public class SkillTree {
        /// <summary>
        /// Level needed to keep each sustained choice. Restore drops sustained back to 0 when the
        /// replay level is below the entry for the saved index. Four entries cover indices 0-3, the
        /// highest that CoreCount allows.
        /// </summary>
        public static readonly int[] SustainedLevels = { 2, 2, 2, 2 };
        /// <summary>
        /// Per-row level gate used by Reason, indexed by row 0-6. Row 4 opens at level 6, before
        /// rows 2 and 3 at 8 and 10.
        /// </summary>
        private static readonly int[] MinimumLevels = { 2, 4, 8, 10, 6, 25, 30 };
        /// <summary>
        /// Maps a row to its equipment slot: rows 0, 1, 2 and 3 fill slots 0, 1, 3 and 4, and rows
        /// 4-6 have no slot (-1). No row fills slot 2, and RowForSlot is the inverse of this table.
        /// </summary>
        private static readonly int[] Slots = { 0, 1, 3, 4, -1, -1, -1 };
        /// <summary>
        /// Three branch names per hero kind. BranchName indexes this by branch without a range
        /// check.
        /// </summary>
        public static readonly Dictionary<string, string[]> Branches = new Dictionary<string, string[]> {
            { "paladin", new[] { "Crusader", "Aegis", "Radiant Arsenal" } },
            { "codebreaker", new[] { "Baton Mastery", "Countercode", "Rollback" } },
            { "lyra", new[] { "Ballistics", "Robotics", "Guardian" } },
            { "seltavik", new[] { "Pyre", "Deadeye", "Veil" } },
            { "angela", new[] { "Tempest", "Astral", "Winterglass" } }
        };
        /// <summary>
        /// Node titles per hero as [branch][row], three branches of seven rows matching the row
        /// tables. HasTree is defined by whether a hero appears here.
        /// </summary>
        public static readonly Dictionary<string, string[][]> Titles = new Dictionary<string, string[][]> {
            { "paladin", new[] {
                new[] { "Smiting Strike", "Repulsor Field", "Trinity Launcher", "Judgment Engine", "Hammer Mastery", "Crusader Oath", "Dawn Saint" },
                new[] { "Sheltering Strike", "Aegis Dome", "Shielded Launcher", "Bastion Protocol", "Reinforced Plating", "Unbroken Oath", "Guardian Saint" },
                new[] { "Radiant Follow-up", "Ground of Faith", "Consecrated Launcher", "Radiant Protocol", "Faith Circuit", "Radiant Oath", "Judgment Saint" }
            } },
            { "codebreaker", new[] {
                new[] { "Packet Flurry", "Counter Timing", "Circuit Grip", "Kernel Overload", "Conductivity", "Recursive Strike", "Perfect Compile" },
                new[] { "Measured Cuts", "Extended Guard", "Signal Catch", "Kernel Precision", "Counter Cache", "Read the Tell", "Safe Return" },
                new[] { "Rolling Cuts", "Brace", "Root Protocol", "Kernel Sweep", "Quick Recovery", "Escape Vector", "Redundant Exit" }
            } },
            { "lyra", new[] {
                new[] { "Prism Scatter", "Detonation Link", "Repulsor Field", "Siege Frame", "Charged Coils", "Triple Tap", "Superconductor" },
                new[] { "Companion Shot", "Swarm Protocol", "Sentry Screen", "Extended Deployment", "Power Routing", "Drone Network", "Autonomous Systems" },
                new[] { "Cover Fire", "Escort Drone", "Aegis Field", "Guardian Frame", "Reinforced Weave", "Kinetic Recycling", "Unbroken Signal" }
            } },
            { "seltavik", new[] {
                new[] { "Emberwake Shot", "Cinder Rain", "Detonator Trap", "Phoenix Ascendant", "Kindling", "Wildfire Covenant", "Endless Ember" },
                new[] { "Piercing Draw", "Seeker Volley", "Execution Mark", "Last Light", "Sharpsight", "One Perfect Shot", "Final Verdict" },
                new[] { "Ambush Bolts", "Ember Decoy", "Tripwire", "Nightfall Hunt", "Shadowguard", "Afterimage Pact", "Twin Shadows" }
            } },
            { "angela", new[] {
                new[] { "Chain Lightning", "Thunder Guard", "Storm Cell", "Crown of the Storm", "Charged Air", "Stormfront", "Eye of the Storm" },
                new[] { "Orbiting Shards", "Gravity Well", "Astral Pulse", "Event Horizon", "Arcane Reserve", "Singularity", "Stellar Dominion" },
                new[] { "Frost Lance", "Shatter Pulse", "Ice Ward", "Cathedral of Frost", "Glacial Armor", "Brittle Dominion", "Absolute Winter" }
            } }
        };
        /// <summary>
        /// Node descriptions with the same [hero][branch][row] shape as Titles. Description reads
        /// this whenever HasTree is true, so both tables need the same hero keys.
        /// </summary>
        public static readonly Dictionary<string, string[][]> Copy = new Dictionary<string, string[][]> {
            { "paladin", new[] {
                new[] {
                    "Righteous Strike calls radiant smites down on three visible nearby foes. Additional ranks: +18% skill damage.",
                    "Protective Field also releases a damaging repulsor pulse. Additional ranks: +18% pulse damage.",
                    "Fire three piercing holy bolts in a fan. Additional ranks: +18% damage.",
                    "Enter powered armor, then recast for a Judgment Core blast with 20% more damage. Additional ranks: +18% opening damage.",
                    "Each rank: +6% hammer and holy-tech damage.", "All hammer and holy-tech contacts deal 12% more damage.", "Righteous Strike calls one additional radiant smite."
                },
                new[] {
                    "Righteous Strike grants two seconds of 30% damage reduction. Additional ranks: +18% strike damage.",
                    "Protective Field lasts five seconds and reduces damage by 55%. Additional ranks: +0.5 seconds duration, up to six seconds at rank 3.",
                    "Holy Launcher grants two seconds of 30% damage reduction. Additional ranks: +18% launcher damage.",
                    "Darius Protocol lasts two seconds longer. Additional ranks: +18% opening damage.",
                    "Each rank: +1 armor and 8% shorter Aegis Rush cooldown.", "Aegis Rush grants two seconds of 30% damage reduction.", "Protective Field lasts two seconds longer. Connected hammer attacks restore 3 life."
                },
                new[] {
                    "Righteous Strike also fires a piercing holy bolt. Additional ranks: +18% damage.",
                    "Protective Field creates Ground of Faith, damaging nearby enemies for four seconds. Additional ranks: +18% field damage.",
                    "Holy Launcher also creates Ground of Faith at the target. Additional ranks: +18% damage.",
                    "Enter Darius Protocol; recast for Judgment Core. Additional ranks: +18% opening damage.",
                    "Each rank: +1 armor and 8% shorter Aegis Rush cooldown.", "Aegis Rush refunds 10 Conviction.", "Judgment Core blast radius increases from 230 to 270."
                }
            } },
            { "codebreaker", new[] {
                new[] { "Each extra rank increases Packet Cutter melee damage by 15%.", "A directional parry builds Sync and grants 25% damage reduction for 2 seconds on success. Failed guards have recovery.", "Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.", "Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.", "Each rank: 6% melee damage.", "Packet Cutter adds a 12% physical follow-up per connected strike.", "All melee contacts deal 10% more damage." },
                new[] { "Each extra rank increases Packet Cutter melee damage by 15%.", "Each extra rank strengthens the melee counter. Countercode extends the parry window by 0.1 seconds.", "Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.", "Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.", "Each rank: 5 extra Sync on successful counters.", "Backdoor Guard parry window grows by 0.1 seconds.", "Connected melee strikes recover 2 life." },
                new[] { "Each extra rank increases Packet Cutter melee damage by 15%.", "A directional parry builds Sync and grants 25% damage reduction for 2 seconds on success. Failed guards have recovery.", "Firewall Lock grants 20% damage reduction for 2.5 seconds. Each extra rank increases its damage by 15%.", "Spend 75 Sync on a nearby melee combo and circular discharge. Extra ranks increase damage by 15%.", "Each rank: 8% shorter Rollback Rush cooldown.", "Rollback Rush grants a short 25% protective ward.", "Firewall Lock roots ordinary enemies 0.2 seconds longer." }
            } },
            { "lyra", new[] {
                new[] { "Five piercing plasma bolts spread across a pack.", "A drone bomb also triggers an immediate small blast at the target.", "A damaging pulse accompanies your defensive shield.", "Mech basic cannon rounds pierce; R / RT fires Overdrive.", "Each rank: +6% plasma projectile damage.", "Every third basic attack adds one piercing bolt at 65% damage.", "All plasma projectile hits deal 15% more damage." },
                new[] { "Fire three plasma bolts and deploy a short-fuse drone.", "Deploy three drones, each detonating twice. Six drones maximum.", "Defense Field also deploys a drone in your aim direction.", "Mech deployment lasts four seconds longer.", "Each rank: skills restore one extra battery charge.", "All drone explosions deal 30% more damage.", "Drone blast radius grows by 30; mech duration grows by three seconds." },
                new[] { "Two plasma bolts grant a short 30% damage-reduction ward.", "Deploy a drone and gain three seconds of 30% damage reduction.", "Your four-second field reduces incoming damage by 55%.", "Your mech reduces incoming damage by 55% instead of 35%.", "Each rank: +1 armor and 8% shorter Jet Dash cooldown.", "Jet Dash restores 12 battery and grants three seconds of protection.", "Aegis Field lasts seven seconds." }
            } },
            { "seltavik", new[] {
                new[] { "Piercing fire arrow leaves three burning patches along its path.", "A wider arrow rain burns groups. Higher ranks increase damage.", "Casting again detonates your existing traps before laying a new one.", "Launch a phoenix, then ignite foes with your arrows for six seconds. Recast to detonate stacks. Pyre keystone: eight stacks. Mastery: explosions splash nearby foes.", "Each rank: +10% skill burn damage and +1 resource regeneration per second.", "Burning deaths spread a weaker burn to up to four foes. Spread victims cannot propagate it. Direct hits deal 10% less.", "Wildfire spread reaches farther and its burn lasts two seconds longer." },
                new[] { "A deliberate piercing shot: 60% more damage. Consumes marks for a stronger hit.", "Five tightly grouped arrows concentrate damage on priority targets.", "Mark the nearest visible enemy at your aim point. Your next precision hit consumes two to four marks, depending on rank.", "For six seconds, fire marking arrows at a visible target. Recast for piercing execution arrows. Deadeye keystone: faster volley. Mastery: +25% finisher damage.", "Each rank: +3% critical chance.", "Precision skills consume marks for an additional payoff. Basic shots fire 20% slower.", "Precision hits retain one mark after consumption." },
                new[] { "Two diverging piercing bolts reward close flanking positions.", "Leave a temporary ember decoy that draws nearby enemies, then detonates.", "Lay three staggered traps across your path. At most six traps can remain active.", "Three spectral archers echo basic attacks for six seconds. Evade repositions them. Recast for an execution volley. Veil keystone: stronger echoes. Mastery: double final volley.", "Each rank: +1 armor and 8% shorter evade cooldown.", "Evade arms one reduced-power echo of your next basic attack. Direct damage is 10% lower.", "An armed echo fires two reduced-power bolts instead of one." }
            } },
            { "angela", new[] {
                new[] { "Chain lightning jumps between visible enemies. Higher ranks add damage and targets.", "Lightning strikes nearby targets and grants a brief protective ward.", "Place a storm cell that repeatedly arcs lightning to nearby enemies.", "A storm crown arcs to nearby targets for six seconds. Attacks build up to twelve charges. Recast discharges at your aim. Tempest keystone strengthens charges; mastery leaves a storm cell.", "Each rank: +10% Tempest skill damage and +1 mana regeneration per second.", "Crown of the Storm gains stronger charge scaling. The final discharge gains 10% damage.", "Crown of the Storm covers a wider area and leaves a storm cell." },
                new[] { "Summon three orbiting shards that strike nearby foes, then release toward your aim.", "A gravity field pulls enemies toward its center. Bosses resist displacement.", "Arcane pulses stagger nearby enemies and restore a little mana per cast.", "Open a six-second rift. Projectile hits inside add up to twelve stars. Recast collapses it. Bosses resist pull. Astral keystone: stronger stars. Mastery: wider collapse.", "Each rank: +2 mana regeneration per second.", "Orbitals persist longer and Gravity Well pulses deal more damage, but their reach shrinks by 20%.", "Event Horizon collapses across a wider area." },
                new[] { "A piercing ice lance chills enemies. Boss hits build a bounded stagger meter.", "A frost nova deals double damage to chilled targets and consumes their chill.", "Gain a four-second ward reducing incoming damage. Nearby attackers become chilled.", "Raise an open ring of frost spires for six seconds. Projectile hits build fractures. Recast shatters them. Winterglass keystone: stronger shatter. Mastery: wider blast and longer chill.", "Each rank: +1 armor and 8% shorter Blink cooldown.", "Shatters hit harder, while frost hits against unchilled targets are weaker.", "Shatter leaves a brief chill instead of removing it completely." }
            } }
        };
        /// <summary>
        /// Index of the sustained choice, saved and restored with the tree. Restore clamps it to
        /// 0..CoreCount-1.
        /// </summary>
        public int sustained = 0;
        /// <summary>
        /// Paladin has four core skills (indices 0-3); every other hero has three.
        /// </summary>
        public static int CoreCount(string heroKind) { return heroKind == "paladin" ? 4 : 3; }
        /// <summary>
        /// Highest level held, taken from the live level or the remembered one and clamped to 1-30.
        /// Points is computed from this value, not from level.
        /// </summary>
        public int EarnedLevel { get { return Mathf.Clamp(Mathf.Max(level, earnedLevel), 1, 30); } }
        /// <summary>
        /// Only ever raises the remembered level, so a lower argument or a later drop in level
        /// never takes points away.
        /// </summary>
        public void RememberLevel(int reached) { earnedLevel = Mathf.Clamp(Mathf.Max(earnedLevel, reached), 1, 30); }
        public IReadOnlyList<Act> HudOrder { get { return hudOrder; } }
        /// <summary>
        /// The ability's index in hudOrder picks the layout control at the same index. An ability
        /// that is not in the order is returned unchanged rather than as a sentinel.
        /// </summary>
        public Act ControlFor(Act ability) {
            int index = hudOrder.IndexOf(ability);
            return index < 0 ? ability : SkillHudLayout.ControlAt(index);
        }
        /// <summary>
        /// Inverse of ControlFor: the control's layout index selects the ability stored there. An
        /// unknown control is returned as is.
        /// </summary>
        public Act AbilityFor(Act control) {
            int index = SkillHudLayout.ControlIndex(control);
            return index < 0 ? control : hudOrder[index];
        }
        /// <summary>
        /// Layout position of the ability's control; pad is passed straight to
        /// SkillHudLayout.PositionOf.
        /// </summary>
        public int HudPosition(Act ability, bool pad = false) { return SkillHudLayout.PositionOf(ControlFor(ability), pad); }
        /// <summary>
        /// Swaps rather than overwrites, so each ability stays in the order exactly once. Example:
        /// with order [A, B, C] and a control at index 2 for A, existing is C, and the order
        /// becomes [C, B, A]. Assigning an ability to its own control leaves the order as it was.
        /// An unknown ability or control returns false with no change.
        /// </summary>
        public bool AssignHudAction(Act ability, Act control) {
            int from = hudOrder.IndexOf(ability), to = SkillHudLayout.ControlIndex(control);
            if (from < 0 || to < 0) return false;
            Act existing = hudOrder[to];
            hudOrder[to] = ability;
            hudOrder[from] = existing;
            return true;
        }
        /// <summary>
        /// Shifts an action by offset layout positions. For example, position 2 with offset -1
        /// targets position 1, whose control is then swapped in through AssignHudAction.
        /// Destinations outside 0..Count-1 are rejected before anything changes.
        /// </summary>
        public bool MoveHudAction(Act action, int offset) {
            int position = HudPosition(action), destination = position + offset;
            if (position < 0 || destination < 0 || destination >= hudOrder.Count) return false;
            return AssignHudAction(action, SkillHudLayout.PositionControl(destination));
        }
        /// <summary>
        /// Replaces the order with a fresh default list; ranks and slots are untouched.
        /// </summary>
        public void ResetHudOrder() { hudOrder = SkillHudLayout.DefaultOrder(); }
        public string hero = "seltavik";
        /// <summary>
        /// Current level, used for the row and core level gates. Restore raises it for its replay
        /// and puts it back before returning.
        /// </summary>
        public int level = 1;
        /// <summary>
        /// Remembered peak level; only RememberLevel and Restore write it.
        /// </summary>
        private int earnedLevel = 1;
        /// <summary>
        /// Branch whose row 5 keystone is active, or -1. Equip sets it, and Unlearn and Restore
        /// check it again.
        /// </summary>
        public int keystone = -1;
        /// <summary>
        /// Node ranks keyed by the string from Id, such as "2:5". A missing key means rank 0.
        /// </summary>
        private readonly Dictionary<string, int> ranks = new Dictionary<string, int>();
        /// <summary>
        /// Core ranks keyed by the core index as a string, each 0-2.
        /// </summary>
        private readonly Dictionary<string, int> coreRanks = new Dictionary<string, int>();
        /// <summary>
        /// Slot to branch: which branch's node for that slot's row is active.
        /// </summary>
        private readonly Dictionary<int, int> equipped = new Dictionary<int, int>();
        /// <summary>
        /// Abilities in HUD control order; index i binds to SkillHudLayout.ControlAt(i).
        /// </summary>
        private List<Act> hudOrder = SkillHudLayout.DefaultOrder();
        /// <summary>
        /// Only the hero kind is set; everything else starts empty at level 1.
        /// </summary>
        public SkillTree(string heroKind) { hero = heroKind; }
        /// <summary>
        /// Builds the ranks key, so branch 1 row 4 gives "1:4". Unlearn rebuilds keys by splitting
        /// on ':', so the key must stay two numbers joined by one colon.
        /// </summary>
        private static string Id(int branch, int row) { return branch + ":" + row; }
        public int Rank(int branch, int row) { int value; return ranks.TryGetValue(Id(branch, row), out value) ? value : 0; }
        public int CoreRank(int branch) { int value; return coreRanks.TryGetValue(branch.ToString(), out value) ? value : 0; }
        /// <summary>
        /// Rows 0-4 take three ranks; rows 5 and 6, the keystone and mastery, take one each.
        /// </summary>
        public static int MaxRank(int row) { return row >= 5 ? 1 : 3; }
        public static int MinimumLevel(int row) { return MinimumLevels[row]; }
        /// <summary>
        /// Returns -1 for rows 4-6, so Equip assigns no slot for them.
        /// </summary>
        public static int SlotOf(int row) { return Slots[row]; }
        /// <summary>
        /// Inverse of Slots; slot 2 and any unknown slot give -1.
        /// </summary>
        public static int RowForSlot(int slot) { switch (slot) { case 4: return 3; case 3: return 2; case 1: return 1; case 0: return 0; default: return -1; } }
        public int EquippedBranch(int slot) { int value; return equipped.TryGetValue(slot, out value) ? value : -1; }
        /// <summary>
        /// Mastery counts only while this branch is the active keystone and its row 6 node is
        /// owned.
        /// </summary>
        public bool Mastery(int branch) { return keystone == branch && Rank(branch, 6) > 0; }
        public bool HasTree { get { return Titles.ContainsKey(hero); } }
        /// <summary>
        /// Empty string for a hero without a tree. Branch and row are not range-checked.
        /// </summary>
        public string Title(int branch, int row) { return HasTree ? Titles[hero][branch][row] : ""; }
        public string Description(int branch, int row) { return HasTree ? Copy[hero][branch][row] : ""; }
        public string BranchName(int branch) { string[] names; return Branches.TryGetValue(hero, out names) ? names[branch] : ""; }
        /// <summary>
        /// Rank of the node that currently fills a slot. It is 0 when nothing is equipped there or
        /// the slot has no row, as with slot 2.
        /// </summary>
        public int SlotRank(int slot) { int branch = EquippedBranch(slot), row = RowForSlot(slot); return branch < 0 || row < 0 ? 0 : Rank(branch, row); }
        /// <summary>
        /// Total points in the tree: every node rank plus every core rank.
        /// </summary>
        public int Spent() {
            int total = 0;
            foreach (int value in ranks.Values) total += value;
            foreach (int value in coreRanks.Values) total += value;
            return total;
        }
        /// <summary>
        /// Unspent points are one per level above 1, minus Spent, never below 0. Example:
        /// EarnedLevel 10 with 6 ranks spent leaves 10 - 1 - 6 = 3.
        /// </summary>
        public int Points() { return Mathf.Max(0, EarnedLevel - 1 - Spent()); }
        /// <summary>
        /// For angela, paladin and seltavik, branches 1 and 2 draw on cores 2 and 1 (3 - branch).
        /// Branch 0, and every branch of other heroes, maps to the core with the same index.
        /// </summary>
        public int CoreForBranch(int branch) { return (hero == "angela" || hero == "paladin" || hero == "seltavik") && branch > 0 ? 3 - branch : branch; }
        /// <summary>
        /// Points that count toward a branch's keystone gate: its paired core, paladin's extra core
        /// 3 for branch 0, and ranks in all seven rows. Example: a seltavik branch 1 with core 2 at
        /// rank 2 and six node ranks totals 8.
        /// </summary>
        public int BranchSpent(int branch) {
            int total = CoreRank(CoreForBranch(branch));
            if (hero == "paladin" && branch == 0) total += CoreRank(3);
            for (int row = 0; row < 7; row++) total += Rank(branch, row);
            return total;
        }
        /// <summary>
        /// Returns why a node cannot be bought, or an empty string when it can. Checks run in a
        /// fixed order, so the first rule that fails is the one reported. The level gate uses
        /// level, while the point check goes through EarnedLevel. Row 5 needs eight branch points,
        /// and row 6 needs its branch's row 5 node.
        /// </summary>
        public string Reason(int branch, int row) {
            if (Rank(branch, row) >= MaxRank(row)) return "Maximum rank reached";
            if (level < MinimumLevel(row)) return "Requires level " + MinimumLevel(row);
            if (row == 5 && BranchSpent(branch) < 8) return "Spend eight points in this branch first";
            if (row == 6 && Rank(branch, 5) == 0) return "Requires this branch's keystone";
            if (Points() == 0) return "Earn another level for a skill point";
            return "";
        }
        /// <summary>
        /// Branch 0-2 and row 0-6 are checked before Reason, since Reason indexes the row tables
        /// directly. Each call adds one rank and equips again, so a purchase in another branch
        /// moves the slot or keystone there.
        /// </summary>
        public bool Buy(int branch, int row) {
            if (branch < 0 || branch > 2 || row < 0 || row > 6 || Reason(branch, row).Length > 0) return false;
            ranks[Id(branch, row)] = Rank(branch, row) + 1;
            Equip(branch, row);
            return true;
        }
        /// <summary>
        /// An unowned node changes nothing. A slotted row replaces whichever branch held that slot,
        /// and rows 5 and 6 make the branch the keystone.
        /// </summary>
        public void Equip(int branch, int row) {
            if (Rank(branch, row) == 0) return;
            if (SlotOf(row) >= 0) equipped[SlotOf(row)] = branch;
            if (row == 5 || row == 6) keystone = branch;
        }
        /// <summary>
        /// Same contract as Reason, for core skills: an empty string means the core can be
        /// upgraded. Rank 1 needs level 2, rank 2 needs level 5, and two ranks is the cap.
        /// </summary>
        public string CoreReason(int branch) {
            if (branch < 0 || branch >= CoreCount(hero)) return "Invalid Core skill";
            if (CoreRank(branch) >= 2) return "Core fully upgraded";
            int required = CoreRank(branch) == 0 ? 2 : 5;
            if (level < required) return "Requires level " + required;
            if (Points() == 0) return "Earn another level for a skill point";
            return "";
        }
        public bool UpgradeCore(int branch) {
            if (CoreReason(branch).Length != 0) return false;
            coreRanks[branch.ToString()] = CoreRank(branch) + 1;
            return true;
        }
        /// <summary>
        /// Clears ranks, cores, slot links and keystone, but keeps hero, level, remembered level,
        /// sustained and HUD order.
        /// </summary>
        public void Reset() { ranks.Clear(); coreRanks.Clear(); equipped.Clear(); keystone = -1; }
        private static int Count(Dictionary<string, int> owned, string key) { int value; return owned.TryGetValue(key, out value) ? value : 0; }
        /// <summary>
        /// Works out, without changing the tree, which entries unlearning a node (row 0-6) or a
        /// core (row -1) removes and how many points come back. Entries read "core:&lt;index&gt;"
        /// or "node:&lt;branch&gt;:&lt;row&gt;". After the target is removed from copies, a branch
        /// loses its row 5 and 6 ranks unless it keeps row 5 and still has eight core plus row 0-4
        /// points. Example: a branch at exactly 8 drops a rank-2 node, falls to 6, and refunds 2 +
        /// 1 + 1 = 4.
        /// </summary>
        public List<string> UnlearnPlan(int branch, int row, out int refund) {
            List<string> plan = new List<string>();
            refund = 0;
            // Row -1 selects a core, and branch is then the core index, allowed up to CoreCount.
            bool core = row < 0;
            if (row < -1 || row > 6 || branch < 0 || branch >= (core ? CoreCount(hero) : 3)) return plan;
            // Copies let the cascade be judged on the state after removal, while the live
            // dictionaries stay untouched until Unlearn applies the plan.
            Dictionary<string, int> node = new Dictionary<string, int>(ranks), coreMap = new Dictionary<string, int>(coreRanks);
            string key = core ? branch.ToString() : Id(branch, row);
            int refunded = Count(core ? coreMap : node, key);
            // Nothing owned at the target gives an empty plan and zero refund.
            if (refunded == 0) return plan;
            plan.Add((core ? "core:" : "node:") + key);
            refund += refunded;
            (core ? coreMap : node).Remove(key);
            for (int candidate = 0; candidate < 3; candidate++) {
                // Counts the same core points as BranchSpent but only rows 0-4, since the keystone
                // and mastery being judged must not hold up their own gate.
                int points = Count(coreMap, CoreForBranch(candidate).ToString()) + (hero == "paladin" && candidate == 0 ? Count(coreMap, "3") : 0);
                for (int loopRow = 0; loopRow < 5; loopRow++) points += Count(node, Id(candidate, loopRow));
                if (Count(node, Id(candidate, 5)) > 0 && points >= 8) continue;
                foreach (int keystoneRow in new[] { 5, 6 }) {
                    int keyCount = Count(node, Id(candidate, keystoneRow));
                    if (keyCount == 0) continue;
                    plan.Add("node:" + Id(candidate, keystoneRow));
                    refund += keyCount;
                    node.Remove(Id(candidate, keystoneRow));
                }
            }
            return plan;
        }
        public int Unlearn(int branch, int row) {
            List<string> plan = UnlearnPlan(branch, row, out int refund);
            // Applies each plan entry: "core:1" removes core key "1", and "node:0:5" rejoins its
            // parts to remove "0:5".
            foreach (string item in plan) { string[] parts = item.Split(':'); if (parts[0] == "core") coreRanks.Remove(parts[1]); else ranks.Remove(parts[1] + ":" + parts[2]); }
            // Iterates a copy of the keys because the loop removes and reassigns entries.
            foreach (int slot in new List<int>(equipped.Keys)) {
                int itemRow = RowForSlot(slot);
                // A slot stays as it is while its branch still owns the slot's row.
                if (itemRow >= 0 && Rank(equipped[slot], itemRow) > 0) continue;
                equipped.Remove(slot);
                // Otherwise the slot passes to the lowest-numbered branch that still owns that
                // row, or stays empty.
                for (int candidate = 0; candidate < 3; candidate++) if (itemRow >= 0 && Rank(candidate, itemRow) > 0) { equipped[slot] = candidate; break; }
            }
            // If the keystone branch lost its row 5 node, the first branch still holding one
            // becomes keystone, else -1.
            if (keystone >= 0 && Rank(keystone, 5) == 0) { keystone = -1; for (int candidate = 0; candidate < 3; candidate++) if (Rank(candidate, 5) > 0) { keystone = candidate; break; } }
            return refund;
        }
        /// <summary>
        /// Flattens state into string-keyed dictionaries of boxed values, with slot numbers turned
        /// into strings. earned_level stores EarnedLevel, so the live level is folded in.
        /// </summary>
        public Dictionary<string, object> Snapshot() {
            Dictionary<string, object> saved = new Dictionary<string, object>(), savedCore = new Dictionary<string, object>(), savedSlots = new Dictionary<string, object>();
            foreach (KeyValuePair<string, int> point in ranks) saved[point.Key] = point.Value;
            foreach (KeyValuePair<string, int> point in coreRanks) savedCore[point.Key] = point.Value;
            foreach (KeyValuePair<int, int> link in equipped) savedSlots[link.Key.ToString()] = link.Value;
            return new Dictionary<string, object> { { "ranks", saved }, { "core_ranks", savedCore }, { "equipped", savedSlots }, { "keystone", keystone }, { "sustained", sustained }, { "hud_order", SkillHudLayout.Snapshot(hudOrder) }, { "earned_level", EarnedLevel } };
        }
        /// <summary>
        /// Rebuilds from a map shaped like Snapshot's by replaying purchases, so every saved rank
        /// faces the same rules and point budget as live play.
        /// </summary>
        public void Restore(Dictionary<string, object> data) {
            Reset();
            // HUD order is restored before the null check, so it is replaced even when data is
            // null.
            hudOrder = SkillHudLayout.Restore(J.Arr(data, "hud_order"));
            int savedLevel = level;
            // The remembered level never drops below the level the tree held before Restore.
            earnedLevel = Mathf.Clamp(Mathf.Max(savedLevel, J.I(data, "earned_level", savedLevel)), 1, 30);
            if (data == null) return;
            // Raises level to the peak for the replay so that level gates accept ranks earned
            // earlier; the final step puts it back.
            level = EarnedLevel;
            sustained = Mathf.Clamp(J.I(data, "sustained", 0), 0, CoreCount(hero) - 1);
            // All SustainedLevels entries are 2, so this fallback to 0 only applies when the
            // replay level is 1.
            if (level < SustainedLevels[sustained]) sustained = 0;
            Dictionary<string, object> saved = J.Obj(data, "ranks");
            // Replays rows 0-4, one row at a time across branches. Each saved count is clamped to
            // 0..MaxRank and applied one Buy at a time. If saved ranks exceed the point budget,
            // lower rows and lower branches come first, and later Buy calls return false and are
            // skipped.
            for (int row = 0; row < 5; row++) for (int branch = 0; branch < 3; branch++) for (int count = Mathf.Clamp(J.I(saved, Id(branch, row), 0), 0, MaxRank(row)); count > 0; count--) Buy(branch, row);
            Dictionary<string, object> savedCore = J.Obj(data, "core_ranks");
            // Cores are replayed after rows 0-4 and before the keystones, because the eight-point
            // keystone gate counts core ranks.
            for (int branch = 0; branch < CoreCount(hero); branch++) for (int count = Mathf.Clamp(J.I(savedCore, branch.ToString(), 0), 0, 2); count > 0; count--) UpgradeCore(branch);
            // Row 5 is replayed for all branches before row 6, since mastery needs its branch's
            // keystone. A saved count only has to be positive, because these rows hold one rank.
            foreach (int row in new[] { 5, 6 }) for (int branch = 0; branch < 3; branch++) if (J.I(saved, Id(branch, row), 0) > 0) Buy(branch, row);
            // Drops the slots that Buy set during the replay, so the saved choices take over. A
            // saved link is kept only if its branch owns the slot's row.
            equipped.Clear();
            foreach (KeyValuePair<string, object> link in J.Obj(data, "equipped")) {
                int slot;
                if (!int.TryParse(link.Key, out slot)) continue;
                int branch = J.I(link.Value, 0), row = RowForSlot(slot);
                if (branch >= 0 && branch < 3 && row >= 0 && Rank(branch, row) > 0) equipped[slot] = branch;
            }
            keystone = J.I(data, "keystone", -1);
            // The saved keystone overrides the one Buy set, but only if it is 0-2 and that branch
            // owns row 5; otherwise it becomes -1.
            if (keystone < 0 || keystone > 2 || Rank(keystone, 5) == 0) keystone = -1;
            // Restores the caller's level after the replay.
            level = savedLevel;
        }
    }

    /// <summary>
    /// Per-hero cosmetics. Item definitions come from the catalog JSON, and ownership and
    /// selections live in Prefs.styleWardrobe under "owned" and "equipped", each keyed by hero and
    /// then by item id or slot.
    /// </summary>
    public static class StyleCatalog {
        /// <summary>
        /// Slot names that an item's "slot" field can hold.
        /// </summary>
        public static readonly string[] Slots = { "attire", "skill", "trail" };
        /// <summary>
        /// Loads the catalog on every call and returns the hero's item list as dictionaries; Item
        /// and UnlockFor go through this.
        /// </summary>
        public static List<Dictionary<string, object>> Entries(string hero) {
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (object value in J.Arr(Json.Load("cosmetics/catalog"), hero)) items.Add(J.Obj(value));
            return items;
        }
        /// <summary>
        /// Creates the two top-level groups on first use, so Sub can always read them.
        /// </summary>
        private static Dictionary<string, object> State() {
            Dictionary<string, object> wardrobe = Prefs.styleWardrobe;
            if (!wardrobe.ContainsKey("owned")) wardrobe["owned"] = new Dictionary<string, object>();
            if (!wardrobe.ContainsKey("equipped")) wardrobe["equipped"] = new Dictionary<string, object>();
            return wardrobe;
        }
        /// <summary>
        /// Per-hero map inside a group, created on demand. Equip, Purchase and Unlock write into
        /// the map returned here.
        /// </summary>
        private static Dictionary<string, object> Sub(string group, string hero) {
            Dictionary<string, object> state = J.Obj(State(), group);
            if (!state.ContainsKey(hero)) state[hero] = new Dictionary<string, object>();
            return J.Obj(state, hero);
        }
        /// <summary>
        /// Linear search by id. An unknown id gives an empty dictionary, which callers test with
        /// Count == 0.
        /// </summary>
        public static Dictionary<string, object> Item(string hero, string id) {
            foreach (Dictionary<string, object> item in Entries(hero)) if (J.S(item, "id", "") == id) return item;
            return new Dictionary<string, object>();
        }
        /// <summary>
        /// Id selected for a slot, or an empty string when there is none.
        /// </summary>
        public static string Selected(string hero, string slot) { return J.S(Sub("equipped", hero), slot, ""); }
        public static bool Owns(string hero, string id) { return J.B(Sub("owned", hero), id, false); }
        /// <summary>
        /// Only owned catalog items can be equipped. The item's own slot field decides which
        /// selection is replaced, one id per slot, and preferences are saved on success.
        /// </summary>
        public static bool Equip(string hero, string id) {
            Dictionary<string, object> item = Item(hero, id);
            if (item.Count == 0 || !Owns(hero, id)) return false;
            Sub("equipped", hero)[J.S(item, "slot", "")] = id;
            Prefs.Save(false);
            return true;
        }
        public static void Clear(string hero, string slot) { Sub("equipped", hero).Remove(slot); Prefs.Save(false); }
        /// <summary>
        /// Items with a source field are unlock-only and cannot be bought; an owned item or gold
        /// below cost is also rejected. A missing cost counts as 0. On success, gold is deducted
        /// and the item is marked owned and equipped through Equip, which saves.
        /// </summary>
        public static bool Purchase(Hero hero, string id) {
            Dictionary<string, object> item = Item(hero.kind, id);
            if (item.Count == 0 || J.Has(item, "source") || Owns(hero.kind, id) || hero.gold < J.I(item, "cost", 0)) return false;
            hero.gold -= J.I(item, "cost", 0);
            Sub("owned", hero.kind)[id] = true;
            Equip(hero.kind, id);
            return true;
        }
        /// <summary>
        /// Grants every catalog item, for every hero, whose source equals the given one, and counts
        /// only items that were not already owned. Unlike Equip and Purchase, it does not call
        /// Prefs.Save.
        /// </summary>
        public static int Unlock(string source) {
            int changed = 0;
            foreach (KeyValuePair<string, object> hero in J.Obj(Json.Load("cosmetics/catalog"))) foreach (object value in J.Arr(hero.Value)) {
                Dictionary<string, object> item = J.Obj(value);
                if (J.S(item, "source", "") != source || Owns(hero.Key, J.S(item, "id", ""))) continue;
                Sub("owned", hero.Key)[J.S(item, "id", "")] = true;
                changed++;
            }
            return changed;
        }
        /// <summary>
        /// Same as Unlock, limited to one hero's entries.
        /// </summary>
        public static int UnlockFor(string hero, string source) {
            int changed = 0;
            foreach (Dictionary<string, object> item in Entries(hero)) { if (J.S(item, "source", "") != source || Owns(hero, J.S(item, "id", ""))) continue; Sub("owned", hero)[J.S(item, "id", "")] = true; changed++; }
            return changed;
        }
        /// <summary>
        /// Display text for an item's source: "slam:3" gives "SERVER SLAM ROUND 3 REWARD", a
        /// "side:" prefix shows that side-op's title in capitals, and anything else is uppercased
        /// as is.
        /// </summary>
        public static string SourceLabel(string source) {
            if (source.StartsWith("slam:")) return "SERVER SLAM ROUND " + source.Substring(5) + " REWARD";
            return source.StartsWith("side:") ? "FIELD REQUEST / " + Game.SideOpTitleFor(source.Substring(5)).ToUpperInvariant() : source.ToUpperInvariant();
        }
        /// <summary>
        /// Color of the item selected in a slot, read from its "color" hex with white as the
        /// default. Returns Color.clear when nothing is selected or the id is not in the catalog.
        /// </summary>
        public static Color SlotColor(string hero, string slot) {
            Dictionary<string, object> item = Item(hero, Selected(hero, slot));
            return item.Count == 0 ? Color.clear : V.Hex(J.S(item, "color", "ffffff"));
        }
        /// <summary>
        /// Outputs the selected attire's cloth and trim colors, falling back to the default hex
        /// strings shown. When no attire is selected, both are Color.clear and the result is false.
        /// </summary>
        public static bool Attire(string hero, out Color cloth, out Color trim) {
            Dictionary<string, object> item = Item(hero, Selected(hero, "attire"));
            cloth = item.Count > 0 ? V.Hex(J.S(item, "cloth", "202020")) : Color.clear;
            trim = item.Count > 0 ? V.Hex(J.S(item, "trim", "ffffff")) : Color.clear;
            return item.Count > 0;
        }
    }
}
