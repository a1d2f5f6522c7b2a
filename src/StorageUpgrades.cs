/*
 * Sells up to three capacity tiers each for a hero's backpack and stash, and re-lays stored items
 * after capacity changes. TryBuy checks Reason, charges gold, raises the tier and saves; if the
 * save throws, it restores every value it touched. Recover rebuilds both grids from copies, giving
 * each item a unique uid and an in-range size. It keeps positions that still fit and moves
 * backpack overflow into the stash, which RecoverySpace grows by recovery rows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Storage spaces use three purchasable tiers.
    public static class StorageUpgrades
    {
        public const int MaxTier = 3;
        /// <summary>
        /// Indexed by the current tier, so each array needs MaxTier entries. Example: a backpack at
        /// tier 1 pays 1500 to reach tier 2.
        /// </summary>
        static readonly int[] backpackCosts = { 500, 1500, 3500 };
        static readonly int[] stashCosts = { 1000, 3000, 6000 };

        /// <summary>
        /// Clamping keeps an out-of-range saved value from indexing outside the cost arrays.
        /// </summary>
        public static int Tier(Hero hero, bool stash) { return Mathf.Clamp(stash ? hero.stashUpgrade : hero.backpackUpgrade, 0, MaxTier); }
        public static int Cost(Hero hero, bool stash) { int tier = Tier(hero, stash); return tier >= MaxTier ? 0 : (stash ? stashCosts : backpackCosts)[tier]; }
        /// <summary>
        /// Ten cells per row, matching the width cap of 10 in NormalizeDimensions.
        /// </summary>
        public static int Capacity(Hero hero, bool stash) { return (stash ? hero.StashCapacityRows : hero.BackpackCapacityRows) * 10; }
        public static string Reason(Hero hero, bool stash)
        {
            if (Tier(hero, stash) >= MaxTier) { return "Maximum storage tier reached"; }
            int cost = Cost(hero, stash);
            // An empty string means the purchase may go ahead. Example: 1200 gold against a 3000
            // stash cost gives "Need 1800 more gold".
            return hero.gold >= cost ? "" : "Need " + (cost - hero.gold) + " more gold";
        }

        public static bool TryBuy(Hero hero, bool stash, out string message)
        {
            message = Reason(hero, stash);
            if (message.Length > 0) { return false; }
            int cost = Cost(hero, stash), oldGold = hero.gold, oldTier = stash ? hero.stashUpgrade : hero.backpackUpgrade;
            // Snapshot taken before any change, so a failed save can restore gold, tier, this
            // hero's loadout entry and the chosen class exactly. A loadout entry that did not
            // exist before is removed.
            object oldKit; bool hadKit; hadKit = Prefs.loadouts.TryGetValue(hero.kind, out oldKit); string oldChoice = Prefs.chosenClass;
            hero.gold -= cost;
            // Built from the clamped tier, so an out-of-range stored value still steps to a valid
            // one.
            if (stash) { hero.stashUpgrade = Tier(hero, true) + 1; } else { hero.backpackUpgrade = Tier(hero, false) + 1; }
            try { hero.SaveStorageUpgrade(); }
            catch (System.Exception)
            {
                hero.gold = oldGold;
                if (stash) { hero.stashUpgrade = oldTier; } else { hero.backpackUpgrade = oldTier; }
                if (hadKit) { Prefs.loadouts[hero.kind] = oldKit; } else { Prefs.loadouts.Remove(hero.kind); }
                Prefs.chosenClass = oldChoice;
                message = "Purchase could not be saved. No gold was spent; please try again.";
                return false;
            }
            // Computed after the tier bump, so it reports the new capacity.
            message = (stash ? "Personal stash" : "Backpack") + " upgraded to " + Capacity(hero, stash) + " cells";
            return true;
        }

        // Re-places every stored item; backpack items that no longer fit
        // go to the stash, which gains recovery rows as needed.
        public static void Recover(Hero hero, int savedRecoveryRows = 0)
        {
            List<Item> oldBackpack = new List<Item>(hero.backpack), oldStash = new List<Item>(hero.stash), overflow = new List<Item>();
            HashSet<string> ids = new HashSet<string>();
            // Equipped items claim their uids first, so a duplicate uid is replaced on the stored
            // copy and the worn item keeps its own.
            foreach (Item item in hero.equipped.Values) { Normalize(item, ids); }
            hero.backpack.Clear(); hero.stash.Clear();
            // Recovery rows are rebuilt from zero and grow again only as RecoverySpace needs them.
            hero.storageRecoveryRows = 0;
            foreach (Item item in oldBackpack)
            {
                Normalize(item, ids);
                // A saved position is kept if it still fits; otherwise FindSpace searches, and x <
                // 0 means no room was found.
                Vector2Int at = ItemCatalog.Fits(hero.backpack, item, item.at, hero.BackpackCapacityRows, "") ? item.at : ItemCatalog.FindSpace(hero.backpack, item, hero.BackpackCapacityRows);
                if (at.x < 0) { overflow.Add(item); continue; }
                item.at = at; hero.backpack.Add(item);
            }
            foreach (Item item in oldStash)
            {
                Normalize(item, ids);
                Vector2Int at = ItemCatalog.Fits(hero.stash, item, item.at, hero.StashCapacityRows, "") ? item.at : RecoverySpace(hero, item);
                item.at = at; hero.stash.Add(item);
            }
            // Overflow is placed last, after every original stash item, so stash items get first
            // claim on their old spots.
            foreach (Item item in overflow)
            {
                item.at = RecoverySpace(hero, item);
                hero.stash.Add(item);
            }
        }

        // Finds stash room for the item, adding recovery rows until it fits.
        // The caller adds the item to the stash.
        public static Vector2Int RecoverySpace(Hero hero, Item item)
        {
            NormalizeDimensions(item);
            Vector2Int at = ItemCatalog.FindSpace(hero.stash, item, hero.StashCapacityRows);
            // Each failed search adds one recovery row and tries again until room is found.
            while (at.x < 0) { hero.storageRecoveryRows++; at = ItemCatalog.FindSpace(hero.stash, item, hero.StashCapacityRows); }
            return at;
        }

        /// <summary>
        /// The ids set is shared across the whole Recover pass, so uids end up distinct across
        /// equipped, backpack and stash. HashSet.Add returns false for a repeat, and the do-while
        /// keeps drawing new ids until one is unused.
        /// </summary>
        static void Normalize(Item item, HashSet<string> ids)
        {
            // Missing or duplicate ids get a fresh unique identifier.
            if (string.IsNullOrEmpty(item.uid) || !ids.Add(item.uid)) { do { item.uid = ItemCatalog.NewId(); } while (!ids.Add(item.uid)); }
            NormalizeDimensions(item);
        }

        // Out-of-range dimensions fall back to the catalogue's, capped to the grid.
        static void NormalizeDimensions(Item item)
        {
            ItemCatalog.Type type; ItemCatalog.Types.TryGetValue(item.kind, out type);
            // Example: a width of 0 with a catalogue width of 12 becomes 10, while a width of 3 is
            // left as it is.
            if (item.w < 1 || item.w > 10) { item.w = Mathf.Clamp(type.w, 1, 10); }
            if (item.h < 1 || item.h > 4) { item.h = Mathf.Clamp(type.h, 1, 4); }
        }
    }
}
