/*
 * Computes material payouts for Deadnet depths, Slam rounds and contracts, each multiplied by the
 * hero's salvage yield, and pays one-shot milestone bonuses recorded as string keys in the
 * account's "milestones" list. Claimed creates that list inside account data on first use, so the
 * claim methods change saved state while NextMilestones only reads it. ResolveInterrupted settles
 * a leftover "slam_active" snapshot and then deletes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Deadnet's reusable material sources and one-shot milestone claims: how much a
    /// depth/round/contract is worth.
    public static class EndgameEconomy
    {
        /// <summary>
        /// Thresholds and rewards are parallel arrays read by the same index, so each pair must
        /// keep the same length and order.
        /// </summary>
        static readonly int[] DeadnetMilestoneDepths = new[] { 10, 25, 50, 75, 100, 125, 150, 200 };
        static readonly int[] DeadnetMilestoneRewards = new[] { 40, 60, 80, 100, 150, 150, 150, 200 };
        static readonly int[] SlamMilestoneRounds = new[] { 5, 10, 15, 20, 25, 30, 40, 50 };
        static readonly int[] SlamMilestoneRewards = new[] { 40, 60, 80, 100, 120, 140, 160, 200 };
        /// <summary>
        /// A salvage effect of .2 gives a 1.2 multiplier on every payout below.
        /// </summary>
        static float Yield(string hero) { return 1f + EndgameAccount.Effect(hero, "salvage"); }
        // Rises steeply up to depth 100, then slowly, and is capped at 260 before the salvage bonus.
        public static int DeadnetMaterials(int depth, string hero)
        {
            float d = Mathf.Max(1, depth);
            // Both branches meet at depth 100 (45 + 140 = 185), so the curve has no jump there.
            // Depth 50 gives 115, and depth 300 gives 265, which the cap lowers to 260.
            float raw = d <= 100 ? 45 + 1.4f * d : 185 + .4f * (d - 100);
            return Mathf.RoundToInt(Mathf.Min(260, raw) * Yield(hero));
        }
        public static int SlamRoundMaterials(int round, string hero)
        {
            // Rounds past 40 stop adding value: round 10 pays 18 and round 60 pays 48, before
            // yield.
            return Mathf.RoundToInt((8 + Mathf.Min(round, 40)) * Yield(hero));
        }
        public static int ContractMaterials(int rank, string hero)
        {
            // Rank is clamped to 1..3, giving 42, 54 or 66 before yield.
            return Mathf.RoundToInt((30 + 12 * Mathf.Clamp(rank, 1, 3)) * Yield(hero));
        }
        static List<object> Claimed()
        {
            var data = EndgameAccount.Data(); var list = J.Get(data, "milestones") as List<object>;
            // The new list is stored back into account data so that later Adds persist with it.
            if (list == null) data["milestones"] = list = new List<object>();
            return list;
        }
        // First-clear bonuses are keyed by the exact milestone, so each is paid only once.
        public static int DeadnetMilestone(int depth) { return ClaimMilestones(depth, "deadnet:", DeadnetMilestoneDepths, DeadnetMilestoneRewards); }
        public static int SlamMilestone(int round) { return ClaimMilestones(round, "slam:", SlamMilestoneRounds, SlamMilestoneRewards); }
        static int ClaimMilestones(int reached, string prefix, int[] thresholds, int[] rewards)
        {
            int total = 0; var list = Claimed();
            for (int i = 0; i < thresholds.Length; i++)
            {
                string key = prefix + thresholds[i];
                // Reaching a point past several unclaimed thresholds pays them all at once. A
                // first run to depth 60 pays 40 + 60 + 80 = 180, and a second call at the same
                // depth pays 0.
                if (reached >= thresholds[i] && !list.Contains(key))
                { list.Add(key); total += rewards[i]; }
            }
            return total;
        }
        static string NextMilestone(List<object> claimed, string prefix, string label, int[] thresholds, int[] rewards, string complete)
        {
            // This reports the first unclaimed threshold in array order, whatever depth has been
            // reached.
            for (int i = 0; i < thresholds.Length; i++)
                if (!claimed.Contains(prefix + thresholds[i]))
                    return label + thresholds[i] + " first clear +" + rewards[i];
            return complete;
        }
        public static string NextMilestones()
        {
            var c = Claimed();
            return NextMilestone(c, "deadnet:", "Deadnet depth ", DeadnetMilestoneDepths, DeadnetMilestoneRewards,
                "All Deadnet milestones claimed") + "  •  " + NextMilestone(c, "slam:", "Slam round ",
                SlamMilestoneRounds, SlamMilestoneRewards, "All Slam milestones claimed");
        }
        public static string ResolveInterrupted()
        {
            var data = EndgameAccount.Data(); var snapshot = J.Get(data, "slam_active") as Dictionary<string, object>;
            if (snapshot == null) return "";
            string id = J.S(snapshot, "run_id", "");
            string message;
            if (J.B(snapshot, "at_decision", false))
            {
                var bonus = new List<Item>();
                // Entries that Item.FromData turns into null are dropped, not banked.
                foreach (var raw in J.Arr(snapshot, "bonus")) { var item = Item.FromData(raw); if (item != null) bonus.Add(item); }
                EndgameAccount.Bank("slam:" + id + ":bonus", bonus, J.I(snapshot, "bonus_materials", 0));
                message = "Your last Server Slam run ended at round " + J.I(snapshot, "round", 0) + "'s extraction point: secured and bonus rewards are in the vault.";
            }
            else message = "Your last Server Slam run was interrupted mid-round: secured rewards are in the vault; the unextracted bonus cache was lost.";
            // The snapshot is removed in both branches, so a second call returns the empty string.
            data.Remove("slam_active");
            return message;
        }
    }
}
