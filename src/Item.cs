/*
 * Holds one piece of gear: its base stats, grid size and position, set, perk and upgrade
 * bookkeeping, plus conversion to and from a save dictionary. Effective stats multiply the stored
 * base values by a tier scale from GearTiers, so the stored fields stay untiered. ToData and
 * FromData share the same snake_case keys, and FromData clamps rarity, tier and invested while
 * loading.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public class Item
    {
        public string uid;
        public string kind;
        public string name;
        public string slot;
        public string perkClass = "";
        public int signatureVersion;
        public int w = 1, h = 1;
        public int rarity;              // 0-6
        public int itemLevel = 1;
        public int health;
        public int calibration;          // legacy stage; migrated to a Tier
        public float armor, power, haste;
        public Vector2Int at;
        public string setId = "";
        public string perfectedPerk = "";
        public int tier;                // 0-3 Masterwork tier — see GearTiers
        public int invested;            // materials spent so far (salvage refund base)
        public int legacyCalibration;
        public string unique = "";

        public int rerolls;
        public List<string> rerollOptions = new List<string>();

        /// <summary>
        /// Recomputed on every read from the configured bonus table; if that table yields 0.15 for
        /// the current tier, the scale is 1.15.
        /// </summary>
        public float TierScale { get { return 1f + GearTiers.Bonus(tier); } }
        /// <summary>
        /// Rounds after scaling, so health 120 at scale 1.15 gives 138.
        /// </summary>
        public int EffHealth { get { return Mathf.RoundToInt(health * TierScale); } }
        public float EffArmor { get { return armor * TierScale; } }
        public float EffPower { get { return power * TierScale; } }
        public float EffHaste { get { return haste * TierScale; } }
        /// <summary>
        /// Empty at tier 0, so names print unchanged; tier 2 appends " [Tier II]".
        /// </summary>
        public string TierTag { get { return tier > 0 ? " [" + GearTiers.TierName(tier) + "]" : ""; } }
        // A numeric field by its ToData key; 0 when absent.
        public float Val(string key) { return J.F(ToData(), key); }

        /// <summary>
        /// Builds a fresh dictionary on each call and copies the reroll list into a new list, so
        /// changing the result leaves the item alone.
        /// </summary>
        public Dictionary<string, object> ToData()
        {
            return new Dictionary<string, object>
            {
                ["uid"] = uid, ["kind"] = kind, ["name"] = name, ["slot"] = slot, ["perk_class"] = perkClass,
                ["w"] = w, ["h"] = h, ["rarity"] = rarity, ["item_level"] = itemLevel, ["health"] = health,
                ["armor"] = armor, ["power"] = power, ["haste"] = haste,
                ["at"] = new List<object> { at.x, at.y }, ["set_id"] = setId, ["perfected_perk"] = perfectedPerk,
                ["calibration"] = calibration, ["tier"] = tier, ["invested"] = invested,
                ["legacy_calibration"] = legacyCalibration, ["rerolls"] = rerolls,
                ["reroll_options"] = new List<object>(rerollOptions), ["unique"] = unique,
                ["signature_version"] = signatureVersion
            };
        }

        /// <summary>
        /// Returns null instead of an item when the kind key is absent or unknown to
        /// ItemCatalog.Types, so callers must handle a null result.
        /// </summary>
        public static Item FromData(object data)
        {
            var d = J.Obj(data);
            // Discard items whose kind is no longer in the catalog.
            if (!J.Has(d, "kind") || !ItemCatalog.Types.ContainsKey(J.S(d, "kind", ""))) return null;
            // The position comes back as floats and is truncated to whole grid cells by the casts
            // below.
            var pos = J.V2(J.Get(d, "at"));
            // A missing uid gets a newly generated id; only rarity (0-6), tier (0-3) and invested
            // (not below 0) are clamped, and other numbers are taken as read.
            var it = new Item
            {
                uid = J.S(d, "uid", ItemCatalog.NewId()),
                kind = J.S(d, "kind", ""),
                name = J.S(d, "kind", "") == "staff" ? J.S(d, "name", "").Replace("Arcane Staff", "Lightning Staff") : J.S(d, "name", ""),
                slot = J.S(d, "slot", ""),
                perkClass = J.S(d, "perk_class", ""),
                w = J.I(d, "w", 1),
                h = J.I(d, "h", 1),
                rarity = Mathf.Clamp(J.I(d, "rarity", 0), 0, 6),
                itemLevel = J.I(d, "item_level", 1),
                health = J.I(d, "health", 0),
                armor = J.F(d, "armor", 0f),
                power = J.F(d, "power", 0f),
                haste = J.F(d, "haste", 0f),
                at = new Vector2Int((int)pos.x, (int)pos.y),
                setId = J.S(d, "set_id", ""),
                perfectedPerk = J.S(d, "perfected_perk", ""),
                calibration = J.I(d, "calibration", 0),
                tier = Mathf.Clamp(J.I(d, "tier", 0), 0, 3),
                invested = Mathf.Max(0, J.I(d, "invested", 0)),
                legacyCalibration = J.I(d, "legacy_calibration", 0),
                rerolls = J.I(d, "rerolls", 0),
                rerollOptions = J.Strings(J.Get(d, "reroll_options")),
                unique = J.S(d, "unique", ""),
                signatureVersion = J.I(d, "signature_version", 0)
            };
            // These renames run before ApplySignatureName, which therefore sees the renamed text;
            // each replaces only its exact old phrase.
            if (it.kind == "wand") it.name = it.name.Replace("Cinder Wand", "Frost Wand");
            if (it.kind == "amulet" && it.perkClass == "angela") it.name = it.name.Replace("Ember Amulet", "Storm Amulet");
            ItemCatalog.ApplySignatureName(it);
            return it;
        }
    }
}
