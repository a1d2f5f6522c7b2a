using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Masterwork tiers. Only gear of the configured minimum rarity (legendary by default) takes tiers.
    // Each tier multiplies the item's base stats — affixes, perks and sets are never touched.
    public static class GearTiers
    {
        private static Dictionary<string, object> cfg;
        /// <summary>
        /// Loaded once on first use and cached, so later changes to the "upgrades" data are not
        /// picked up.
        /// </summary>
        public static Dictionary<string, object> Config => cfg ??= EndgameData.Obj("upgrades");
        public static int MaxTier => J.I(Config, "max_tier", 3);
        public static int MinRarity => J.I(Config, "min_rarity", 3);
        public static int MinLevel => J.I(Config, "min_item_level", 30);
        public static float Bonus(int tier)
        {
            var b = J.Arr(Config, "bonus");
            // Index 0 is the tier 0 bonus. Tiers past the table reuse its last entry, and an empty
            // table gives no bonus.
            return b.Count == 0 ? 0f : J.F(b[Mathf.Clamp(tier, 0, b.Count - 1)]);
        }
        /// <summary>
        /// Names stop at III, so any tier above 3 is still shown as "Tier III".
        /// </summary>
        public static string TierName(int tier) { return tier <= 0 ? "Tier 0" : "Tier " + new[] { "I", "II", "III" }[Mathf.Clamp(tier, 1, 3) - 1]; }
        public static bool Eligible(Item item) { return item != null && item.rarity >= MinRarity && item.itemLevel >= MinLevel; }
        public static string SlotClass(Item item)
        {
            if (item.slot == "weapon") return "weapon";
            if (item.slot == "head" || item.slot == "body" || item.slot == "hands" || item.slot == "feet" || item.slot == "belt") return "armor";
            return "accessory";
        }
        /// Cost of going *to* `tier` (1-3), read from the cost table of the item's gear class.
        public static int StepCost(Item item, int tier)
        {
            if (tier < 1 || tier > MaxTier) return 0;
            var table = J.Arr(J.Obj(Config, "costs"), SlotClass(item));
            // A missing class table or a short one makes that step cost 0.
            return table.Count < tier ? 0 : J.I(table[tier - 1]);
        }
        /// <summary>
        /// Sums every step up to the capped tier. With costs [100, 200, 400], CostTo(item, 2) is
        /// 300.
        /// </summary>
        public static int CostTo(Item item, int tier) { int c = 0; for (int i = 1; i <= Mathf.Min(tier, MaxTier); i++) c += StepCost(item, i); return c; }
        /// Why an item can't be improved ("" = eligible).
        public static string Why(Item item)
        {
            if (item == null) return "No item";
            if (item.rarity < MinRarity) return "Legendary or higher gear takes tiers";
            if (item.itemLevel < MinLevel) return "Item level " + MinLevel + " required";
            if (item.tier >= MaxTier) return "Tier III is the final upgrade";
            return "";
        }
        /// Spend materials on the next tier. Returns the message either way.
        public static bool Upgrade(Item item, out string message)
        {
            message = Why(item);
            if (message.Length > 0) return false;
            int cost = StepCost(item, item.tier + 1);
            // Affordability is checked before anything is deducted, so a failed upgrade changes
            // nothing.
            if (EndgameAccount.Materials < cost)
            {
                message = "Need " + cost + " materials (you have " + EndgameAccount.Materials + ", " + (cost - EndgameAccount.Materials) + " short)";
                return false;
            }
            EndgameAccount.Materials -= cost;
            // The tier is raised before the message and milestone step, so both see the new tier.
            item.tier++;
            item.invested += cost;
            message = item.name + " is now " + TierName(item.tier) + " (+" + Mathf.RoundToInt(Bonus(item.tier) * 100f) + "% base stats)";
            Milestone(item.tier);
            return true;
        }
        /// Account-wide: the first item any character reaches a milestone tier on pays a materials bonus.
        private static void Milestone(int tier)
        {
            var acct = EndgameAccount.Data();
            var done = J.Arr(acct, "tier_milestones");
            // Stores the list when the key was absent, so entries added below are kept on the
            // account.
            if (!acct.ContainsKey("tier_milestones")) acct["tier_milestones"] = done;
            foreach (var kv in J.Obj(Config, "milestones"))
            {
                var pair = J.Arr(kv.Value);
                if (pair.Count < 2) continue;
                // Each entry is [tier, reward]. Short entries are skipped, and each key pays once
                // per account.
                if (tier != J.I(pair[0]) || done.Contains(kv.Key)) continue;
                done.Add(kv.Key);
                EndgameAccount.Materials += J.I(pair[1]);
            }
        }
        /// Salvage value: rarity base + a share of everything spent into the item.
        public static int SalvageBase(Item item) { return J.I(J.Obj(Config, "salvage_base"), Mathf.Clamp(item.rarity, 3, 6).ToString()); }
        /// <summary>
        /// With invested 300 and the default 0.6 refund, this adds 180 to the base.
        /// </summary>
        public static int SalvageValue(Item item) { return SalvageBase(item) + Mathf.FloorToInt(item.invested * J.F(Config, "salvage_refund", 0.6f)); }
        /// Before → after preview of one tier (for the inspection panel).
        public static string Preview(Item item)
        {
            // Ineligible or maxed items show the reason text instead of a preview.
            if (Why(item).Length > 0) return Why(item);
            int next = item.tier + 1;
            float before = 1f + Bonus(item.tier), after = 1f + Bonus(next);
            var parts = new List<string>();
            if (item.health > 0) parts.Add("Life " + Mathf.RoundToInt(item.health * before) + " → " + Mathf.RoundToInt(item.health * after));
            if (item.armor > 0f) parts.Add("Armor " + (item.armor * before).ToString("0.0") + " → " + (item.armor * after).ToString("0.0"));
            if (item.power > 0f) parts.Add("Power " + (item.power * before * 100f).ToString("0.0") + "% → " + (item.power * after * 100f).ToString("0.0") + "%");
            if (item.haste > 0f) parts.Add("CDR " + (item.haste * before * 100f).ToString("0.0") + "% → " + (item.haste * after * 100f).ToString("0.0") + "%");
            return TierName(item.tier) + " → " + TierName(next) + ": " + string.Join(", ", parts) + "  •  set, perks and affixes unchanged";
        }
        /// Save migration: turn a legacy calibration stage into a tier, strip its stat boost,
        /// and return the materials spent on it beyond what the granted tier costs.
        public static int MigrateCalibration(Item item)
        {
            if (item == null || item.calibration <= 0) return 0;
            // Stages above 5 count as 5.
            int stage = Mathf.Clamp(item.calibration, 0, 5);
            // Cleared before the eligibility check, so a second call returns 0.
            item.calibration = 0;
            // Ineligible items keep their stats, and the stage is only recorded.
            if (!Eligible(item)) { item.legacyCalibration = stage; return 0; }
            // Undoes 2% per stage. At stage 3 the scale is 1.06, so 106 health becomes 100.
            float scale = 1f + stage * 0.02f;
            item.health = Mathf.RoundToInt(item.health / scale);
            item.armor /= scale; item.power /= scale; item.haste /= scale;
            int refund = 0;
            var legacy = J.Arr(Config, "legacy_calibration_cost");
            for (int i = 0; i < stage; i++)
                refund += i < legacy.Count ? J.I(legacy[i]) : 40 * (i + 1);
            // Two stages per tier, rounded up: stages 1-2 give I, 3-4 give II, and 5 gives III.
            var tier = Mathf.Min(MaxTier, (stage + 1) / 2);
            // An existing higher tier is never lowered.
            int priorTier = item.tier;
            item.tier = Mathf.Max(item.tier, tier);
            int owed = CostTo(item, item.tier) - CostTo(item, priorTier);
            // Invested never shrinks and counts only what the granted tier costs. The surplus is
            // returned.
            item.invested += Mathf.Min(refund, owed);
            return Mathf.Max(0, refund - owed);
        }
    }
}
