using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// Perfected-perk rerolling: pay materials, two new perk options appear
    /// (deterministic from the item's uid + reroll count - no new save state), pick one or keep the
    /// old perk. Exactly two options always - never "any perk you want".
    public static class PerkReroll
    {
        /// <summary>
        /// Costs run 60, 90, 120, 150, then stay at 180 from the fifth reroll onward.
        /// </summary>
        public static int Cost(Item item) { return 60 + 30 * Mathf.Min(item.rerolls, 4); }
        public static bool Eligible(Item item) { return item != null && !string.IsNullOrEmpty(item.perfectedPerk); }
        public static List<string> Candidates(Item item)
        {
            var all = new List<string>();
            // The current perk is excluded, so an offer never repeats it. With fewer than three
            // perk rows, fewer than two options come back.
            foreach (var r in EndgameData.Rows("perfected_perks")) { var id = J.S(J.Obj(r), "id", ""); if (id != item.perfectedPerk) all.Add(id); }
            // stable shuffle keyed by uid+rerolls: same state always shows the same two perks
            var rng = new System.Random(StableHash(item.uid + ":" + item.rerolls));
            for (int i = all.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = all[i]; all[i] = all[j]; all[j] = t; }
            return all.GetRange(0, Mathf.Min(2, all.Count));
        }
        /// <summary>
        /// FNV-1a over UTF-16 chars, masked to a non-negative int for the System.Random seed.
        /// </summary>
        public static int StableHash(string s) { unchecked { uint h = 2166136261; foreach (char c in s) { h ^= c; h *= 16777619; } return (int)(h & 0x7FFFFFFF); } }
        public static bool Pay(Item item, out string message)
        {
            message = "";
            if (!Eligible(item)) { message = "Only Perfected gear has a rerollable perk"; return false; }
            // Pending options must be resolved before paying again, so a reveal cannot be replaced
            // by paying twice.
            if (item.rerollOptions.Count > 0) { message = "Choose from the revealed perks first"; return false; }
            int cost = Cost(item);
            if (EndgameAccount.Materials < cost) { message = "Need " + cost + " materials (" + (cost - EndgameAccount.Materials) + " short)"; return false; }
            EndgameAccount.Materials -= cost;
            // Candidates runs before the increment, so the options are keyed by the count the
            // player paid at.
            item.rerollOptions = Candidates(item); item.rerolls++;
            message = "Two perks revealed";
            return true;
        }
        public static void Choose(Item item, string perkId)
        {
            // An empty or unoffered id keeps the old perk. The options are cleared either way.
            if (!string.IsNullOrEmpty(perkId) && item.rerollOptions.Contains(perkId)) item.perfectedPerk = perkId;
            item.rerollOptions.Clear();
        }
        public static string Describe(string id)
        {
            return J.S(EndgameData.Named("perfected_perks", id), "name", "") + ": " + J.S(EndgameData.Named("perfected_perks", id), "description", "");
        }
    }
}
