using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    /// A read-only upgrade signal for the inventory. Score is intentionally generic: change an item's
    /// authored modifiers and the next inventory calculation changes, with no balance table or prose.
    public static class GearAdvisor
    {
        public class Recommendation
        {
            public string uid, name, slot;
            public int level, equippedLevel;
            public float gain;
            public bool empty;
        }
        public static float Score(Item item, Hero hero)
        {
            if (item == null) return 0;
            var a = ItemCatalog.Attributes(item);
            int primary, vitality;
            a.TryGetValue(hero.stats.primaryAttribute, out primary);
            a.TryGetValue("vitality", out vitality);
            // Power and haste are small fractions, so they carry large weights. For example, 0.1
            // power adds 18 points, about the same as 72 health.
            return item.EffHealth * .25f + item.EffArmor * 3 + item.EffPower * 180 +
                   item.EffHaste * 150 + primary * 1.2f + vitality * .75f;
        }
        public static Recommendation Best(Hero p)
        {
            Recommendation best = null; float currentBest = 0;
            foreach (var item in p.backpack)
            {
                var result = GearCompare.Evaluate(p, item, "");
                if (!result.canEquip || !result.upgrade || !result.swapFits) continue;
                // Level comparisons use the first removed item, even when the swap removes
                // several.
                var previous = result.removed.FirstOrDefault();
                // Never suggest a lower rarity. A same-rarity swap needs at least three item levels,
                // and every swap must clearly outscore what it replaces.
                if (result.removed.Any(old => item.rarity < old.rarity)) continue;
                // An empty slot is compared as item level 1.
                int levels = item.itemLevel - (previous != null ? previous.itemLevel : 1);
                float replacedScore = result.removed.Sum(old => Score(old, p));
                // The item must beat the removed gear by 25% or by 3 points, whichever is larger.
                // Replacing 8 needs 11, and replacing 40 needs 50.
                bool scoreWhole = Score(item, p) >= Mathf.Max(replacedScore * 1.25f, replacedScore + 3);
                // The level gap rule is waived for an empty slot, for replaced gear scoring 0, or
                // for a higher rarity.
                bool subLevel = previous == null || replacedScore == 0 || levels >= 3 || item.rarity > previous.rarity;
                // Only the highest gain is kept. Because currentBest starts at 0, the gain must be
                // positive.
                if (!scoreWhole || !subLevel || result.gain <= currentBest) continue;
                currentBest = result.gain;
                best = new Recommendation { uid = item.uid, name = item.name, slot = result.slot, level = item.itemLevel,
                    equippedLevel = previous != null ? previous.itemLevel : 1, gain = result.gain, empty = previous == null };
            }
            return best;
        }
    }
}
