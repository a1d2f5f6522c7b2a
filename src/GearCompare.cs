/*
 * Judges whether a hero should equip an item, and presents that judgement as text. Evaluate works
 * in order: it checks class, slot, hand and signature rules, then simulates the loadout on a copy
 * of the equipment. It compares stats, attributes, set thresholds, perks and perfected perks, then
 * checks whether the backpack or stash has room. It returns a Result whose lines start with a
 * header placed at index 0. Each summary method calls Evaluate again and picks and colours its
 * lines by prefixes such as "RAW", "BUILD", "LOSE" and "GAIN", so that wording is a contract
 * between Evaluate and the formatters.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik {
    /// Combat-value-oriented gear comparison used by both inventories.
    public static class GearCompare {
        /// <summary>
        /// An empty requested slot is resolved below, either from where the item is already
        /// equipped or from the item's own slot. A null hero or item returns a Result with every
        /// flag false.
        /// </summary>
        public static Result Evaluate(Hero p, Item item, string requested = "") {
            var r = new Result();
            if (p == null || item == null) return r;
            // compatible and canEquip both stay false here, and the lines hold the reason followed
            // by the item's EndgameLoot lines.
            if (!ItemCatalog.Compatible(item, p.kind)) { r.blockedReason = "Different class / cannot equip"; r.lines.Add(r.blockedReason); r.lines.AddRange(EndgameLoot.Lines(item)); return r; }
            r.compatible = true;
            // When the item is already worn, its equipped slot becomes the target, so it reaches
            // the already-equipped branch instead of being compared with another slot.
            if (string.IsNullOrEmpty(requested)) { var source = p.Source(item.uid); if (source != "" && source != "backpack" && source != "stash") requested = source; }
            // Each recursive call passes a specific side, so it cannot recurse again. An upgrade
            // wins first, then the side with no tradeoff, then the larger gain, with ties going to
            // the left ring.
            if (item.slot == "ring" && (string.IsNullOrEmpty(requested) || requested == "ring")) {
                var left = Evaluate(p, item, "ring_left");
                var right = Evaluate(p, item, "ring_right");
                if (left.upgrade != right.upgrade) return left.upgrade ? left : right;
                if (left.tradeoff != right.tradeoff) return left.tradeoff ? right : left;
                return left.gain >= right.gain ? left : right;
            }
            var slot = string.IsNullOrEmpty(requested) ? item.slot : requested;
            r.slot = slot;
            // The kind must be in the catalog, and the item's slot must match the catalog slot.
            // The target must equal that slot, except that a ring may target ring_left or
            // ring_right.
            if (!ItemCatalog.Types.TryGetValue(item.kind, out ItemCatalog.Type type) || item.slot != type.slot ||
                (item.slot != slot && !(item.slot=="ring" && (slot=="ring_left"||slot=="ring_right")))) { r.blockedReason = "No valid equipment slot"; r.lines.Add(r.blockedReason); return r; }
            // A staff in the weapon slot blocks a focus. canEquip stays false, and the line tells
            // the player what to equip instead.
            if (item.kind == "focus" && p.equipped.TryGetValue("weapon", out Item heldWeapon) && heldWeapon.kind == "staff") {
                r.blockedReason = "Staff needs both hands"; r.lines.Add("Equip a one-handed wand before this focus."); return r;
            }
            // A non-null conflict is the equipped item that must come off first, and its name goes
            // into the instruction line.
            var signatureBlock = SignatureCatalog.Conflict(p.equipped, item, slot);
            if (signatureBlock != null) { r.blockedReason = SignatureCatalog.LimitText(item); r.lines.Add("Unequip " + signatureBlock.name + " first."); return r; }
            r.canEquip = true;
            // The simulated loadout is a copy, so p.equipped is never changed by a comparison.
            var replacement = new Dictionary<string, Item>(p.equipped);
            // Re-selecting a worn item gives equal before and after totals, a gain of 0 and no
            // upgrade. effective_cdr is not added on this path, and CompactSummary relies on that
            // to skip its power/CDR line.
            if (replacement.TryGetValue(slot, out Item current) && current.uid == item.uid) {
                r.pickupFits = r.swapFits = true;
                r.lines.Add("COMPARE / already equipped in " + slot.Replace('_', ' '));
                Totals(p.equipped.Values, p.kind, r.beforeTotals); Totals(p.equipped.Values, p.kind, r.afterTotals);
                return r;
            }
            // An item with the same uid was handled above, and this check also skips the same
            // object instance.
            if (replacement.TryGetValue(slot, out Item previous) && !ReferenceEquals(previous, item)) r.removed.Add(previous);
            // A staff also displaces the offhand, so removed can hold two items and every old
            // total below sums both.
            if (item.kind == "staff" && replacement.TryGetValue("offhand", out Item shield)) { r.removed.Add(shield); replacement.Remove("offhand"); }
            replacement[slot] = item;
            r.lines.Add("COMPARE / " + slot.Replace("_", " ").ToUpperInvariant());
            r.lines.Add("Equipped: " + (r.removed.Count == 0 ? "empty" : string.Join(" + ", r.removed.Select(i => i.name))));
            float oldHealth = 0, oldArmor = 0, oldPower = 0, oldHaste = 0, oldScore = 0;
            // Removed items are summed. For example, a candidate scoring 50 against removed items
            // scoring 30 and 15 gives a gain of 5.
            foreach (var old in r.removed) { oldScore += GearAdvisor.Score(old, p); oldHealth += old.EffHealth; oldArmor += old.EffArmor; oldPower += old.EffPower; oldHaste += old.EffHaste; }
            r.gain = GearAdvisor.Score(item, p) - oldScore;
            // A tier label is shown only when exactly one item leaves and its tier is above 0.
            string leaving = r.removed.Count == 1 && r.removed[0].tier > 0 ? " (" + GearTiers.TierName(r.removed[0].tier) + ")" : "";
            r.lines.Add($"Equipped{leaving} / Life {oldHealth:0} / Armor {oldArmor:0.0} / Power {oldPower*100f:0.0}% / CDR {oldHaste*100f:0.0}%");
            r.lines.Add($"Candidate{(item.tier>0 ? " (" + GearTiers.TierName(item.tier) + ")" : "")} / Life {item.EffHealth:0} / Armor {item.EffArmor:0.0} / Power {item.EffPower*100f:0.0}% / CDR {item.EffHaste*100f:0.0}%");
            // The section formats print a sign for nonzero changes and a bare 0 when there is no
            // change.
            r.lines.Add($"Change / Life {item.EffHealth-oldHealth:+0;-0;0} / Armor {item.EffArmor-oldArmor:+0.0;-0.0;0.0} / Power {(item.EffPower-oldPower)*100f:+0.0;-0.0;0.0}% / CDR {(item.EffHaste-oldHaste)*100f:+0.0;-0.0;0.0}%");
                if (GearTiers.Eligible(item) && item.tier < GearTiers.MaxTier) r.lines.Add("Forge headroom / up to +" + Mathf.RoundToInt(GearTiers.Bonus(GearTiers.MaxTier)*100)+"% base stats at Tier III");
            var deltas = ItemCatalog.Attributes(item);
            // Deltas start from the candidate's attributes and subtract each removed item's
            // attributes. For example, candidate STR 5 against removed STR 3 and DEX 2 gives STR
            // +2 and DEX -2.
            foreach (var old in r.removed) foreach (var pair in ItemCatalog.Attributes(old)) deltas[pair.Key] = (deltas.TryGetValue(pair.Key, out int have) ? have : 0) - pair.Value;
            // The abbreviation takes the first three characters, so attribute keys need at least
            // three characters.
            if (deltas.Count > 0) r.lines.Add("Attributes / " + string.Join(" / ", deltas.Select(a => a.Key.Substring(0,3).ToUpperInvariant()+" "+a.Value.ToString("+0;-0;0"))));
            foreach (var pair in deltas) r.attributeDelta[pair.Key] = pair.Value;
            // Small tolerances (0.5 life, 0.01 armor, 0.0001 for the fractional power and haste)
            // keep rounding noise from counting as a loss. Any negative attribute counts as one.
            if (item.EffHealth < oldHealth - .5f || item.EffArmor < oldArmor - .01f || item.EffPower < oldPower - .0001f || item.EffHaste < oldHaste - .0001f || deltas.Any(pair => pair.Value < 0)) { r.tradeoff = true; r.lines.Add("LOSE STATS / some life, armor, power, cooldown reduction or attributes decrease."); }
            // Totals cover the whole loadout, before and after the swap, and skip items the hero's
            // class cannot use.
            Totals(p.equipped.Values, p.kind, r.beforeTotals); Totals(replacement.Values, p.kind, r.afterTotals);
            // Gear haste can cut the cooldown multiplier only down to 0.65, and overclock haste
            // then multiplies on top. For example, haste 0.5 is capped to 0.65, and overclock 0.1
            // gives 1 - 0.65 × 0.9 = 41.5%.
            r.beforeTotals["effective_cdr"] = 1f - Mathf.Max(0.65f,1f-r.beforeTotals["haste"])*(1f-p.OverclockValue("haste"));
            r.afterTotals["effective_cdr"] = 1f - Mathf.Max(0.65f,1f-r.afterTotals["haste"])*(1f-p.OverclockValue("haste"));
            r.lines.Add($"Gear totals / Life {r.beforeTotals["health"]:0} -> {r.afterTotals["health"]:0} / Armor {r.beforeTotals["armor"]:0.0} -> {r.afterTotals["armor"]:0.0}");
            r.lines.Add($"Gear totals / Power {r.beforeTotals["power"]*100f:0.0}% -> {r.afterTotals["power"]*100f:0.0}% / capped CDR {r.beforeTotals["effective_cdr"]*100f:0.0}% -> {r.afterTotals["effective_cdr"]*100f:0.0}%");
            r.lines.Add("Base-stat estimate " + r.gain.ToString("+0.0;-0.0;0.0") + " / effects and set thresholds below");
            var oldSets = EndgameLoot.Counts(p.equipped.Values, p.kind); var newSets = EndgameLoot.Counts(replacement.Values, p.kind);
            // The union lists sets that vanish as well as sets that newly appear.
            foreach (string setId in oldSets.Keys.Union(newSets.Keys).ToList()) {
                var set = EndgameData.Named("sets", setId);
                int before = oldSets.TryGetValue(setId, out int n0) ? n0 : 0, after = newSets.TryGetValue(setId, out int n1) ? n1 : 0;
                r.lines.Add(J.S(set, "name", setId) + " / " + before + " -> " + after + " of 5");
                // Only numeric bonus keys count as thresholds. For example, a count going from 4
                // to 3 against key "4" yields LOSE 4 and marks a tradeoff, while crossing upward
                // only adds a GAIN line.
                foreach (var threshold in J.Obj(set, "bonuses")) if (int.TryParse(threshold.Key, out int count)) {
                    if (before >= count && after < count) { r.tradeoff = true; r.lines.Add("LOSE " + count + ": " + J.S(threshold.Value, "")); }
                    else if (before < count && after >= count) r.lines.Add("GAIN " + count + ": " + J.S(threshold.Value, ""));
                }
            }
            var candidatePerk = ItemCatalog.PerkOf(item, p.kind); if (candidatePerk != null) r.lines.Add("Candidate / " + candidatePerk.name + ": " + string.Join(" ", candidatePerk.lines));
            foreach (var old in r.removed) { var perk = ItemCatalog.PerkOf(old, p.kind); if (perk != null) r.lines.Add("Removed / " + perk.name + ": " + string.Join(" ", perk.lines)); }
            var oldPerks = Perks(p.equipped.Values, p.kind); var newPerks = Perks(replacement.Values, p.kind);
            // Perks are keyed by id with their highest value. A perk missing afterwards reports ->
            // 0 because the out value defaults to 0.
            foreach (var pair in oldPerks) if (!newPerks.TryGetValue(pair.Key, out int value) || value < pair.Value) { r.tradeoff = true; r.lines.Add("LOSE PERK / " + pair.Key.Replace('_',' ') + " " + pair.Value + " -> " + value); }
            foreach (var pair in newPerks) if (!oldPerks.TryGetValue(pair.Key, out int value) || value < pair.Value) r.lines.Add("GAIN PERK / " + pair.Key.Replace('_',' ') + " " + value + " -> " + pair.Value);
            var oldPerfected = Perfected(p.equipped.Values, p.kind); var newPerfected = Perfected(replacement.Values, p.kind);
            foreach (string id in oldPerfected.Where(id => !newPerfected.Contains(id))) { r.tradeoff = true; r.lines.Add("LOSE PERFECTED / " + J.S(EndgameData.Named("perfected_perks", id), "description", id)); }
            foreach (string id in newPerfected.Where(id => !oldPerfected.Contains(id))) r.lines.Add("GAIN PERFECTED / " + J.S(EndgameData.Named("perfected_perks", id), "description", id));
            // An item already stored always fits for pickup. Otherwise the backpack needs a free
            // position for it, and an x of -1 or less means none was found.
            string sourceNow = p.Source(item.uid); r.pickupFits = sourceNow == "backpack" || sourceNow == "stash" || ItemCatalog.FindSpace(p.backpack, item, p.BackpackCapacityRows).x >= 0;
            // Displaced gear is simulated going into the container the candidate came from, after
            // freeing the candidate's own cell.
            var afterBackpack = new List<Item>(sourceNow == "stash" ? p.stash : p.backpack); afterBackpack.RemoveAll(stored => stored.uid == item.uid);
            int supportRows = sourceNow == "stash" ? p.StashCapacityRows : p.BackpackCapacityRows;
            // Each placed item leaves a placeholder at its found position, so later displaced
            // items cannot overlap it. The check stops at the first item that does not fit.
            r.swapFits = true; foreach (var old in r.removed) { var at = ItemCatalog.FindSpace(afterBackpack, old, supportRows); if (at.x < 0) { r.swapFits = false; break; } afterBackpack.Add(new Item { uid = old.uid + "_comparison", kind = old.kind, w = old.w, h = old.h, at = at }); }
            if (!r.pickupFits) r.lines.Add("BACKPACK FULL / make room before collecting.");
            if (!r.swapFits) r.lines.Add("SWAP SPACE / make room to store displaced equipment.");
            bool rawUp = item.EffHealth > oldHealth + .5f || item.EffArmor > oldArmor + .01f || item.EffPower > oldPower + .0001f || item.EffHaste > oldHaste + .0001f || deltas.Any(pair => pair.Value > 0);
            // A tradeoff made only of losses, with no raw increase and no GAIN line, is
            // reclassified as a plain downgrade.
            if (r.tradeoff && !rawUp && !r.lines.Any(line => line.StartsWith("GAIN"))) { r.tradeoff = false; r.downgrade = true; }
            // The gain must exceed the larger of 1 and 3% of the removed score. For example, a
            // removed score of 100 needs a gain above 3, and a score of 20 needs a gain above 1.
            r.upgrade = r.gain > Mathf.Max(1f,oldScore*.03f) && !r.tradeoff && !r.downgrade;
            // The header goes in at index 0 last, because the summaries read the first line as the
            // verdict.
            r.lines.Insert(0, r.upgrade ? "RAW STAT UPGRADE / check skill synergy" : r.tradeoff ? "BUILD TRADEOFF / compare effects" : "COMPARE / no clear raw-stat upgrade");
            return r;
        }
        /// <summary>
        /// The four keys are reset first, so a dictionary can be refilled. effective_cdr is never
        /// set here.
        /// </summary>
        static void Totals(IEnumerable<Item> items, string hero, Dictionary<string, float> totals) { totals["health"]=totals["armor"]=totals["power"]=totals["haste"]=0; foreach (var item in items) if (ItemCatalog.Compatible(item, hero)) { totals["health"]+=item.EffHealth; totals["armor"]+=item.EffArmor; totals["power"]+=item.EffPower; totals["haste"]+=item.EffHaste; } }
        /// <summary>
        /// When several items share a perk id, the highest value is kept.
        /// </summary>
        static Dictionary<string, int> Perks(IEnumerable<Item> items, string hero) { var result=new Dictionary<string,int>(); foreach (var item in items) { var perk=ItemCatalog.PerkOf(item,hero); if (perk!=null) result[perk.id]=Mathf.Max(result.TryGetValue(perk.id,out var old)?old:0,perk.value); } return result; }
        static HashSet<string> Perfected(IEnumerable<Item> items, string hero) => new HashSet<string>(items.Where(item => ItemCatalog.Compatible(item,hero) && !string.IsNullOrEmpty(item.perfectedPerk)).Select(item => item.perfectedPerk));
        /// <summary>
        /// Checks run from most blocking to least, and an empty string means there is nothing worth
        /// flagging.
        /// </summary>
        public static string GroundStatus(Result result) => !result.compatible ? "OTHER CLASS" : !result.canEquip ? "CANNOT EQUIP" : result.tradeoff ? "↔ BUILD TRADEOFF" : result.upgrade ? "↑ UPGRADE" : result.downgrade ? "↓ LOWER STATS" : "";
        public static string CompactSummary(Result result) {
            // Blocked results show only their reason.
            if (!result.canEquip) return result.blockedReason;
            var lines = new List<string>{
                "COMPARE / " + result.slot.Replace('_',' ').ToUpperInvariant(),
                "Replaces: " + (result.removed.Count == 0 ? "empty slot" : string.Join(" + ", result.removed.Select(item => item.name)))
            };
            lines.Add($"Gear Life {result.beforeTotals["health"]:0}→{result.afterTotals["health"]:0} / Armor {result.beforeTotals["armor"]:0.0}→{result.afterTotals["armor"]:0.0}");
            // effective_cdr exists only for full comparisons, so already-equipped results omit
            // this line.
            if (result.beforeTotals.ContainsKey("effective_cdr")) lines.Add($"Power {result.beforeTotals["power"]*100f:0.0}→{result.afterTotals["power"]*100f:0.0}% / CDR {result.beforeTotals["effective_cdr"]*100f:0.0}→{result.afterTotals["effective_cdr"]*100f:0.0}%");
            var attrs = result.attributeDelta.Where(pair => pair.Value != 0).ToList(); if (attrs.Count > 0) lines.Add("ATTR / " + string.Join(" / ", attrs.Select(pair => pair.Key.Substring(0,3).ToUpperInvariant()+" "+pair.Value.ToString("+0;-0;0"))));
            // This shows the first set, perk or perfected loss. The generic stat-loss line is
            // excluded because the figures above already show it.
            string tradeoff = result.lines.FirstOrDefault(line => line.StartsWith("LOSE") && !line.StartsWith("LOSE STATS")); if (tradeoff != null) lines.Add(tradeoff);
            // A full backpack is reported in preference to missing swap space, and only one of the
            // two is shown.
            if (!result.pickupFits) lines.Add("BACKPACK FULL • upgrade assessment stays the same"); else if (!result.swapFits) lines.Add("Make room for displaced equipment before equipping.");
            return string.Join("\n", lines);
        }
        /// Short visual hint for items held in the backpack or stash.
        public static string Marker(Hero p, Item item) {
            // Only items in the backpack or stash get a marker, and equipped or unknown items
            // return an empty string.
            var src = item == null ? "" : p.Source(item.uid);
            if (src != "backpack" && src != "stash") return "";
            var r = Evaluate(p, item, ""); return r.upgrade ? "+" : r.tradeoff ? "?" : "";
        }
        public static string RichSummary(Hero p, Item item, string slot = "") {
            List<string> lines = Evaluate(p, item, slot).lines, parts = new List<string>();
            // The first line is coloured by its verdict prefix, and the remaining lines by LOSE or
            // GAIN.
            for (int i=0;i<lines.Count;i++) { string color = i==0 ? (lines[i].StartsWith("RAW") ? "#7fe08a" : lines[i].StartsWith("BUILD") ? "#f0d49b" : "#a59c8b") : lines[i].StartsWith("LOSE") ? "#e99a87" : lines[i].StartsWith("GAIN") ? "#a2c8b5" : "#a59c8b"; parts.Add("<color="+color+">"+lines[i]+"</color>"); }
            return string.Join("\n", parts);
        }
        public static string RichDecisionSummary3040(Hero p, Item item, string slot = "") {
            if (p == null || item == null) return "";
            var result = Evaluate(p, item, slot);
            var lines = new List<string>();
            // Blocked items fall back to the detail view, which shows why they are blocked.
            if (!result.canEquip) return RichItemDetailsSummary(p,item,slot);
            string header = result.lines.Count > 0 ? result.lines[0] : "COMPARE";
            lines.Add("<color=" + (result.upgrade ? "#7fe08a" : result.tradeoff ? "#f0d49b" : "#a59c8b") + ">" + header + "</color>");
            string slotName = result.slot == "ring_left" ? "LEFT RING" : result.slot == "ring_right" ? "RIGHT RING" : result.slot.Replace('_', ' ').ToUpperInvariant();
            lines.Add("Replaces " + slotName + ": " + (result.removed.Count == 0 ? "empty slot" : string.Join(" + ", result.removed.Select(previous => previous.name))));

            var changes = new List<string>();
            // The list is fixed, and the power label follows whether the hero's stats use attack.
            // Raw haste and capped CDR appear separately because the cap can hide haste gains.
            foreach (var pair in new[] { new {key="health",label="Life",suffix=""}, new {key="armor",label="Armor",suffix=""}, new {key="power",label=p.stats.usesAttack ? "Attack power" : "Spell power",suffix="%"}, new {key="haste",label="Haste (affects attack speed)",suffix="%"}, new {key="effective_cdr",label="Cooldown reduction",suffix="%"} }) {
                if (!result.beforeTotals.TryGetValue(pair.key,out float before) || !result.afterTotals.TryGetValue(pair.key,out float after)) continue;
                // Changes below 0.00001 are treated as none, which also keeps float noise out of
                // the list.
                float change = after-before; if (Mathf.Abs(change)<0.00001f) continue;
                // Percent stats are scaled by 100, so a power change of 0.025 prints as +2.5%.
                bool percent=pair.suffix.Length>0; string amount=(change*(percent?100f:1f)).ToString("+0.##;-0.##;0")+pair.suffix;
                changes.Add("<color="+(change>0?"#7fe08a":"#e99a87")+">"+pair.label+"  "+amount+"</color>");
            }
            // The attribute key is shown with its first letter capitalised, for example strength
            // becomes Strength.
            foreach (var attribute in result.attributeDelta) if (attribute.Value != 0) changes.Add("<color=" + (attribute.Value>0 ? "#7fe08a" : "#e99a87") + ">" + char.ToUpperInvariant(attribute.Key[0]) + attribute.Key.Substring(1) + "  " + attribute.Value.ToString("+0;-0;0") + "</color>");
            lines.Add(changes.Count>0 ? string.Join("\n", changes) : "No base-stat change.");

            // Only consequence lines are kept: losses, gains, removed perks and storage warnings.
            // Removed perks share the loss colour.
            foreach (string line in result.lines) if (line.StartsWith("LOSE") || line.StartsWith("GAIN") || line.StartsWith("Removed /") || line.StartsWith("BACKPACK FULL") || line.StartsWith("SWAP SPACE")) lines.Add("<color=" + (line.StartsWith("LOSE")||line.StartsWith("Removed /")?"#e99a87":line.StartsWith("GAIN")?"#a2c8b5":"#f0d49b") + ">" + line + "</color>");
            return string.Join("\n", lines);
        }
        public static string RichItemDetailsSummary(Hero p, Item item, string slot = "") {
            var result = Evaluate(p,item,slot);
            if (p==null || item==null) return "";
            string candidateStats = $"Candidate{(item.tier>0 ? " ("+GearTiers.TierName(item.tier)+")" : "")} / Life {item.EffHealth:0} / Armor {item.EffArmor:0.0} / Power {item.EffPower*100f:0.0}% / CDR {item.EffHaste*100f:0.0}%";
            var candidatePerk = ItemCatalog.PerkOf(item,p.kind);
            string perk = candidatePerk==null ? "" : "Candidate / " + candidatePerk.name + ": " + string.Join(" ", candidatePerk.lines);
            var lines=new List<string>();
            // The reason is prepended only when Evaluate did not already list it, as in the focus
            // and signature blocks.
            if (result.blockedReason.Length>0 && !result.lines.Contains(result.blockedReason)) lines.Add("<color=#e99a87>"+result.blockedReason+"</color>");
            for (int i=0;i<result.lines.Count;i++) {
                // These two lines are rebuilt here in Evaluate's exact format, so string equality
                // can drop them; they match only while both formats stay identical.
                string line=result.lines[i]; if (line==candidateStats || line==perk) continue;
                string color=i==0 ? (line.StartsWith("RAW") ? "#7fe08a" : line.StartsWith("BUILD") ? "#f0d49b" : "#a59c8b") : line.StartsWith("LOSE") ? "#e99a87" : line.StartsWith("GAIN") ? "#a2c8b5" : "#a59c8b";
                lines.Add("<color="+color+">"+line+"</color>");
            }
            return string.Join("\n", lines);
        }
        /// <summary>
        /// Holds one comparison outcome, filled by Evaluate and read by the formatters.
        /// </summary>
        public class Result {
            /// <summary>
            /// upgrade, tradeoff and downgrade are set so that at most one is true. pickupFits and
            /// swapFits are meaningful only once canEquip is true.
            /// </summary>
            public bool upgrade, tradeoff, downgrade, compatible, canEquip, pickupFits, swapFits;
            public float gain;
            public string slot = "";
            public string blockedReason = "";
            public readonly List<Item> removed = new List<Item>();
            public readonly List<string> lines = new List<string>();
            public readonly Dictionary<string, float> beforeTotals = new Dictionary<string, float>();
            public readonly Dictionary<string, float> afterTotals = new Dictionary<string, float>();
            public readonly Dictionary<string, int> attributeDelta = new Dictionary<string, int>();
        }
    }
}
