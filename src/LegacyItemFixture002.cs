/*
 * Builds old-format item rows for each hero and the results a loader should produce from them.
 * Cases walks heroes, their loot kinds and rarities, and calls Row, which serializes a
 * catalog-based Item and strips two newer fields. ExpectedPerk, ExpectedRank and ExpectedName give
 * the perk, rank and renamed display name to check for. Preserved rebuilds the expected modern row
 * from a case's JSON and compares it with a loaded item. Loadout wraps one case's row in a
 * save-like dictionary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
public static partial class LegacyItemFixture002 {
    // The heroes ExpectedPerk knows.
    public static readonly string[] Heroes = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };

    /// <summary>
    /// Old-shaped rows built from the catalog, without "unique" and "signature_version": every
    /// loot kind of each hero at the perk-bearing rarities 3 to 5 (rarity 5 with the old
    /// "execution" Perfected perk), plus, at rarity 4, each armour kind in the hero's second
    /// endgame set ({hero}_1). Labels read kind/r{rarity}/{hero}_{0 plain, 1 set}.
    /// </summary>
    public static IEnumerable<Case> Cases() {
        foreach (string hero in Heroes) {
            var sets = EndgameLoot.SetsFor(hero);
            // Takes the id of the hero's second set; with fewer than two sets it stays empty,
            // which turns off the set rows below.
            string setId = sets.Count > 1 ? J.S(sets[1], "id", "") : "";
            foreach (string kind in ItemCatalog.LootKinds(hero)) {
                for (int rarity = 3; rarity <= 5; rarity++) yield return Row(hero, kind, rarity, "");
                // A set row is added only when the kind's slot passes SetSlot, so non-armour kinds
                // get just their three plain rows.
                if (setId.Length > 0 && EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot)) yield return Row(hero, kind, 4, setId);
            }
        }
    }

    static Case Row(string hero, string kind, int rarity, string setId) {
        // Health is rounded to an int while the other stats stay unrounded, e.g. a base health of
        // 10 at rarity 3 gives 10 * 4 = 40.
        ItemCatalog.Type type = ItemCatalog.Types[kind]; bool set = setId.Length > 0;
        // Stats scale with 1 + rarity, so every case of a kind differs.
        var row = new Item {
            uid = "legacy002_" + hero + "_" + kind + "_r" + rarity + (set ? "_set" : ""), kind = kind, name = type.name, slot = type.slot,
            perkClass = hero, w = type.w, h = type.h, rarity = rarity, itemLevel = 30, setId = setId, perfectedPerk = rarity == 5 ? "execution" : "",
            health = Mathf.RoundToInt(type.values[0] * (1 + rarity)), armor = type.values[1] * (1 + rarity),
            power = type.values[2] * (1 + rarity), haste = type.values[3] * (1 + rarity)
        }.ToData();
        // Dropping these keys gives the row its old shape; Preserved puts them back with empty and
        // zero values before comparing.
        row.Remove("unique"); row.Remove("signature_version");
        // For example, kind "bow" at rarity 4 in a set for seltavik is labelled
        // "bow/r4/seltavik_1".
        return new Case { hero = hero, set = set, label = kind + "/r" + rarity + "/" + hero + "_" + (set ? 1 : 0), json = Json.Write(row) };
    }

    public static string ExpectedPerk(string hero, string kind) {
        switch(hero) {
            // Kinds not named in a branch fall through to that hero's last perk, so any unlisted
            // kind gets the default perk rather than an error.
            case "paladin": return kind=="energy_hammer" || kind=="oath_gauntlets" || kind=="oath_signet" ? "thunder_oath" : kind=="reactor_belt" || kind=="faith_amulet" ? "protocol_core" : "aegis_oath";
            case "codebreaker": return kind=="baton" || kind=="gloves" || kind=="ring" ? "codec_finisher" : "counter_sync";
            case "lyra": return kind=="mech_reactor" || kind=="neural_link" ? "mech_link" : kind=="blaster" || kind=="battery" || kind=="control_gloves" || kind=="circuit_ring" ? "pulse_repeater" : kind=="jet_boots" || kind=="utility_belt" ? "kinetic_guard" : "drone_network";
            case "seltavik": return kind=="bow" || kind=="quiver" || kind=="gloves" ? "ember_barrage" : kind=="boots" || kind=="belt" ? "shadow_guard" : "cinder_hunter";
            case "angela": return kind=="staff" || kind=="wand" || kind=="focus" || kind=="gloves" ? "arcane_echo" : kind=="boots" || kind=="belt" ? "blink_well" : "mana_spring";
            // An unknown hero throws instead of returning a default perk.
            default: throw new InvalidOperationException("Unknown declared legacy owner");
        }
    }

    /// <summary>
    /// Over the rarities Cases produces, 3 and 5 give rank 1 and 4 gives rank 2.
    /// </summary>
    public static int ExpectedRank(int rarity) { return rarity == 4 || rarity >= 6 ? 2 : 1; }

    public static string ExpectedName(Dictionary<string,object> row) {
        string n = J.S(row, "name", "");
        string kind = J.S(row, "kind", "");
        // Replace changes only the exact substring; a name without it passes through unchanged.
        if (kind == "staff") n = n.Replace("Arcane Staff", "Lightning Staff");
        if (kind == "wand") n = n.Replace("Cinder Wand", "Frost Wand");
        if (kind == "amulet" && J.S(row, "perk_class", "") == "angela") n = n.Replace("Ember Amulet", "Storm Amulet");
        return n;
    }

    public static bool Preserved(Item item, string json) {
        // A missing item never counts as preserved.
        if (item == null) return false;
        Dictionary<string,object> expected = J.Obj(Json.Parse(json));
        expected["name"] = ExpectedName(expected);
        expected["unique"] = "";
        expected["signature_version"] = 0;
        // The check compares serialized text, so both sides must serialize identically, not merely
        // hold equal values.
        return Json.Write(expected) == Json.Write(item.ToData());
    }

    public static Dictionary<string,object> Loadout(Case c) {
        // The backpack gets a fresh parse of the case JSON, so changes to the loadout never touch
        // the stored string.
        return new Dictionary<string,object>{
            {"backpack", new List<object>{Json.Parse(c.json)}}, {"stash", new List<object>()},
            {"equipped", new Dictionary<string,object>()}, {"potions", 2}, {"gold", 321},
            {"backpack_upgrade", 0}, {"stash_upgrade", 0}, {"storage_recovery_rows", 0},
            {"level", 30}, {"xp", 0}, {"tree", new Dictionary<string,object>()}
        };
    }
}
}
