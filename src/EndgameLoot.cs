/*
 * Rolls Deadnet drops of rarity 3 to 6 from the "loot" table. A band chosen by tier supplies
 * rarity weights and a material value, and a separate transcendent chance applies only when
 * Difficulty.Current is 3 and the tier has reached a minimum depth. Make picks a rarity and builds
 * a signature transcendent, a set armor piece (with a perk at rarity 5 and above) or a plain
 * catalog item, then scales its stats by a roll from that rarity's range. Counts tallies distinct
 * set pieces, and Lines builds tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    /// Rarity 3-6 drop rules for Deadnet.
    public static class EndgameLoot
    {
        static readonly string[] ArmorSlots = new[] { "head", "body", "hands", "feet", "belt" };
        public static int TranscendentDepth { get { return J.I(J.Obj(EndgameData.Obj("loot"), "transcendent"), "min_depth", 75); } }
        static Dictionary<string, object> Band(int tier)
        {
            var bands = J.Arr(EndgameData.Obj("loot"), "bands");
            var result = J.Obj(bands[0]);
            // Keeps the last band in array order whose min is at or below the tier, and falls back
            // to bands[0] when none qualifies.
            foreach (var b in bands) { var d = J.Obj(b); if (tier >= J.I(d, "min", 0)) result = d; }
            return result;
        }
        public static float TranscendentChance(int tier)
        {
            if (Difficulty.Current != 3 || tier < TranscendentDepth) return 0;
            var data = J.Obj(EndgameData.Obj("loot"), "transcendent");
            // With the defaults, tier 100 gives .01 + 25 × .0004 = .02, and tier 150 would give
            // .04 but is capped at .03.
            return Mathf.Min(J.F(data, "max_chance", .03f), J.F(data, "chance", .01f) + Mathf.Max(0, tier - TranscendentDepth) * J.F(data, "per_depth", .0004f));
        }
        static int RollRarity(int tier, System.Random rng)
        {
            float unique = TranscendentChance(tier);
            // The transcendent check uses one rng draw only when its chance is above zero, ahead
            // of the weighted roll.
            if (unique > 0 && rng.NextDouble() < unique) return 6;
            var weights = J.Arr(Band(tier), "weights");
            float total = 0; foreach (var w in weights) total += J.F(w, 0);
            float at = (float)rng.NextDouble() * total;
            // Weight index 0 maps to rarity 2. For weights [0, 60, 30, 10] and a draw of 75, the
            // remainder runs 75, 15, −15, so index 2 returns rarity 4. If no weight drives it
            // below zero, as with all-zero weights, rarity 3 is returned.
            for (int i = 0; i < weights.Count; i++) { at -= J.F(weights[i], 0); if (at < 0) return i + 2; }
            return 3;
        }
        public static List<Dictionary<string, object>> SetsFor(string hero)
        {
            var result = new List<Dictionary<string, object>>();
            foreach (var r in EndgameData.Rows("sets")) { var s = J.Obj(r); if (J.S(s, "hero", "") == hero) result.Add(s); }
            return result;
        }
        public static bool SetSlot(string slot) { return Array.IndexOf(ArmorSlots, slot) >= 0; }
        public static Item SetPiece(string kind, string hero, string setId, int rarity = 4)
        {
            var set = EndgameData.Named("sets", setId);
            // The catalog item is made at rarity 4 at most, and the real rarity and set id are
            // written afterwards.
            var item = ItemCatalog.Make(kind, Mathf.Min(rarity, 4), false, hero, 30, 30);
            item.rarity = Mathf.Clamp(rarity, 3, 6); item.setId = setId;
            // At rarity 5 this yields "Perfected <set name> / <type name>".
            item.name = (rarity >= 6 ? "Transcendent " : rarity >= 5 ? "Perfected " : "") + J.S(set, "name", "") + " / " + ItemCatalog.Types[kind].name;
            return item;
        }
        public static Item Make(string hero, int tier, System.Random rng, string targetSet = "", int forced = -1)
        {
            // A forced value of 0 or more skips the roll, and the result is clamped, so a rolled 2
            // becomes 3.
            int rarity = Mathf.Clamp(forced < 0 ? RollRarity(tier, rng) : forced, 3, 6);
            string[] kinds = ItemCatalog.LootKinds(hero);
            var curve = J.Arr(EndgameData.Obj("loot"), rarity >= 6 ? "transcendent_roll" : rarity == 5 ? "perfected_roll" : "stat_roll");
            float stat = Mathf.Lerp(J.F(curve[0], 0), J.F(curve[1], 0), (float)rng.NextDouble());
            Item item;
            // Heroes with no transcendents fall through to the set branch even at rarity 6.
            if (rarity >= 6 && SignatureCatalog.TranscendentsFor(hero).Count > 0) item = SignatureCatalog.MakeTranscendent(hero, rng);
            else if (rarity >= 4)
            {
                var sets = SetsFor(hero);
                // A random set is drawn first, using an rng value, and a set matching targetSet
                // then replaces it.
                var chosen = sets[rng.Next(sets.Count)];
                foreach (var s in sets) if (J.S(s, "id", "") == targetSet) chosen = s;
                string id = J.S(chosen, "id", "");
                var armor = new List<string>(); var missing = new List<string>();
                foreach (var kind in kinds) if (SetSlot(ItemCatalog.Types[kind].slot)) { armor.Add(kind); if (!EndgameAccount.Discovered(id, ItemCatalog.Types[kind].slot)) missing.Add(kind); }
                // When this set has undiscovered slots, there is a 70% chance to pick only among
                // those.
                var pool = missing.Count > 0 && rng.NextDouble() < .7 ? missing : armor;
                item = SetPiece(pool[rng.Next(pool.Count)], hero, id, rarity);
                if (rarity >= 5)
                {
                    var perks = new List<Dictionary<string, object>>();
                    foreach (var r in EndgameData.Rows("perfected_perks")) { var p = J.Obj(r); if (tier >= J.I(p, "min", 0)) perks.Add(p); }
                    // If no perk meets the tier, the first perk row is used so that one is always
                    // set.
                    if (perks.Count == 0) perks.Add(J.Obj(EndgameData.Rows("perfected_perks")[0]));
                    item.perfectedPerk = J.S(perks[rng.Next(perks.Count)], "id", "");
                }
            }
            else item = ItemCatalog.Make(kinds[rng.Next(kinds.Length)], rarity, false, hero, 30, 30);
            // The stat multiplier from the rarity range is applied in every branch, including
            // transcendents.
            item.health = Mathf.RoundToInt(item.health * stat); item.armor *= stat; item.power *= stat; item.haste *= stat;
            return item;
        }
        public static int MaterialsFor(string hero, int tier)
        {
            var deadnet = J.Obj(EndgameData.Obj("loot"), "deadnet");
            // A band worth 20 with factor 2.5 and salvage .2 gives 20 × 2.5 × 1.2 = 60.
            return Mathf.RoundToInt(J.F(Band(tier), "materials", 0) * J.F(deadnet, "materials_factor", 2.5f) * (1 + EndgameAccount.Effect(hero, "salvage")));
        }
        public static Dictionary<string, int> Counts(IEnumerable<Item> items, string hero)
        {
            var result = new Dictionary<string, int>();
            var seen = new HashSet<string>();
            foreach (var item in items)
                if (!string.IsNullOrEmpty(item.setId) && ItemCatalog.Compatible(item, hero) && seen.Add(item.setId + ":" + item.kind))
                { int n; result[item.setId] = Mathf.Min(5, (result.TryGetValue(item.setId, out n) ? n : 0) + 1); }
            return result;
        }
        public static List<string> Lines(Item item)
        {
            var lines = new List<string>();
            if (SignatureCatalog.IsUnique(item)) lines.Add("TRANSCENDENT / " + SignatureCatalog.LimitText(item));
            if (!string.IsNullOrEmpty(item.setId))
            {
                var set = EndgameData.Named("sets", item.setId);
                lines.Add("SET / " + J.S(set, "name", "Unknown"));
                foreach (var b in J.Obj(set, "bonuses")) lines.Add(b.Key + " pieces: " + J.S(b.Value, ""));
            }
            if (!string.IsNullOrEmpty(item.perfectedPerk)) lines.Add("PERFECTED / " + J.S(EndgameData.Named("perfected_perks", item.perfectedPerk), "description", ""));
            return lines;
        }
    }
}
