/*
 * Maps an item to an artwork key, or to "" when no artwork applies. Key is the only entry point
 * and reads two fixed tables. Items of rarity 6 and above with a unique name go through Pink,
 * which also requires the item's class and kind to match. Rarity 3 legendaries and rarity 4 or 5
 * set pieces get a name built from their fields, which counts only if it appears in Known. Nothing
 * is cached or changed between calls, so results depend only on the item's fields.
 */
using System;
using System.Collections.Generic;

namespace SeltaVik
{
    // Pink signatures share the hero's locked identity. No generic pink fallback.
    public static class SignatureArtworkKeys002
    {
        /// <summary>
        /// Each row is {perkClass, kind, artwork key} for one unique signature. Example: "sunfall"
        /// resolves only for an seltavik bow. The same unique on an angela item, or on an
        /// seltavik quiver, yields no key.
        /// </summary>
        static readonly Dictionary<string,string[]> Pink=new Dictionary<string,string[]>{
            {"sunfall",new[]{"seltavik","bow","seltavik_transcendent_worldfire__bow_of_the_last_dawn"}},
            {"thousand_cinders",new[]{"seltavik","quiver","seltavik_transcendent_the_endless_quiver"}},
            {"nightfall",new[]{"seltavik","hood","seltavik_transcendent_mask_of_the_unseen_hunter"}},
            {"living_pyre",new[]{"seltavik","armor","seltavik_transcendent_pyre_king_s_mantle"}},
            {"afterimage_army",new[]{"seltavik","boots","seltavik_transcendent_smokewalker_s_last_steps"}},
            {"detonate",new[]{"seltavik","ring","seltavik_transcendent_deadshot_s_ember_eye"}},
            {"living_storm",new[]{"angela","staff","angela_transcendent_skyfather_s_spire"}},
            {"rewritten_sky",new[]{"angela","focus","angela_transcendent_the_last_library"}},
            {"overcharge",new[]{"angela","hood","angela_transcendent_crown_of_the_tempest_mind"}},
            {"absolute_zero",new[]{"angela","armor","angela_transcendent_mantle_of_the_frozen_star"}},
            {"forked_fate",new[]{"angela","gloves","angela_transcendent_hands_of_the_tempest"}},
            {"calm_center",new[]{"angela","amulet","angela_transcendent_eye_of_the_hurricane"}},
            {"second_sun",new[]{"paladin","energy_hammer","paladin_transcendent_sunforge__hammer_of_the_first_light"}},
            {"living_fortress",new[]{"paladin","aegis_shield","paladin_transcendent_aegis_of_the_undying_citadel"}},
            {"verdict",new[]{"paladin","oath_visor","paladin_transcendent_halo_of_the_final_judge"}},
            {"martyrs_light",new[]{"paladin","sanctum_plate","paladin_transcendent_sanctum_of_the_living_saint"}},
            {"returning_light",new[]{"paladin","oath_gauntlets","paladin_transcendent_hands_of_heaven"}},
            {"endless_conviction",new[]{"paladin","reactor_belt","paladin_transcendent_heart_of_the_sunforge"}},
            {"raid_beam",new[]{"lyra","blaster","lyra_transcendent_gg__the_final_boss_blaster"}},
            {"titan_mode",new[]{"lyra","mech_reactor","lyra_transcendent_titan_heart_reactor"}},
            {"going_viral",new[]{"lyra","headset","lyra_transcendent_crown_of_a_million_viewers"}},
            {"the_swarm",new[]{"lyra","tech_jacket","lyra_transcendent_swarmqueen_hoodie"}},
            {"boost_combo",new[]{"lyra","jet_boots","lyra_transcendent_starboost_rockets"}},
            {"co_op_mode",new[]{"lyra","neural_link","lyra_transcendent_second_pilot_link"}},
            {"root_granted",new[]{"codebreaker","baton","codebreaker_transcendent_the_master_key"}},
            {"total_rollback",new[]{"codebreaker","counter_bracer","codebreaker_transcendent_ctrl_z_bracer"}},
            {"god_mode",new[]{"codebreaker","hood","codebreaker_transcendent_hood_of_the_ghost_admin"}},
            {"chain_exploit",new[]{"codebreaker","armor","codebreaker_transcendent_exploit_chain_armor"}},
            {"botnet",new[]{"codebreaker","gloves","codebreaker_transcendent_botnet_gauntlets"}},
            {"panic_loop",new[]{"codebreaker","amulet","codebreaker_transcendent_kernel_heart"}},
        };
        /// <summary>
        /// Whitelist for the names Key builds. It covers the transcendent keys, one legendary key
        /// per class and slot, and mythic and perfected keys for the _0 and _1 sets of each class.
        /// The set entries cover only five slots per class; for example, a Seltavik set item with
        /// kind bow builds "seltavik_0_mythic_bow", which is absent, so it gets no key. The 30
        /// transcendent keys here repeat Pink's third column, but the rarity 6+ path returns from
        /// Pink without looking at this set.
        /// </summary>
        static readonly HashSet<string> Known=new HashSet<string>{
            "seltavik_transcendent_worldfire__bow_of_the_last_dawn",
            "seltavik_transcendent_the_endless_quiver",
            "seltavik_transcendent_mask_of_the_unseen_hunter",
            "seltavik_transcendent_pyre_king_s_mantle",
            "seltavik_transcendent_smokewalker_s_last_steps",
            "seltavik_transcendent_deadshot_s_ember_eye",
            "seltavik_legendary_bow",
            "seltavik_legendary_quiver",
            "seltavik_legendary_hood",
            "seltavik_legendary_armor",
            "seltavik_legendary_gloves",
            "seltavik_legendary_boots",
            "seltavik_legendary_ring",
            "seltavik_legendary_amulet",
            "seltavik_legendary_belt",
            "seltavik_0_mythic_hood",
            "seltavik_0_perfected_hood",
            "seltavik_0_mythic_armor",
            "seltavik_0_perfected_armor",
            "seltavik_0_mythic_gloves",
            "seltavik_0_perfected_gloves",
            "seltavik_0_mythic_boots",
            "seltavik_0_perfected_boots",
            "seltavik_0_mythic_belt",
            "seltavik_0_perfected_belt",
            "seltavik_1_mythic_hood",
            "seltavik_1_perfected_hood",
            "seltavik_1_mythic_armor",
            "seltavik_1_perfected_armor",
            "seltavik_1_mythic_gloves",
            "seltavik_1_perfected_gloves",
            "seltavik_1_mythic_boots",
            "seltavik_1_perfected_boots",
            "seltavik_1_mythic_belt",
            "seltavik_1_perfected_belt",
            "angela_transcendent_skyfather_s_spire",
            "angela_transcendent_the_last_library",
            "angela_transcendent_crown_of_the_tempest_mind",
            "angela_transcendent_mantle_of_the_frozen_star",
            "angela_transcendent_hands_of_the_tempest",
            "angela_transcendent_eye_of_the_hurricane",
            "angela_legendary_staff",
            "angela_legendary_wand",
            "angela_legendary_focus",
            "angela_legendary_hood",
            "angela_legendary_armor",
            "angela_legendary_gloves",
            "angela_legendary_boots",
            "angela_legendary_ring",
            "angela_legendary_amulet",
            "angela_legendary_belt",
            "angela_0_mythic_hood",
            "angela_0_perfected_hood",
            "angela_0_mythic_armor",
            "angela_0_perfected_armor",
            "angela_0_mythic_gloves",
            "angela_0_perfected_gloves",
            "angela_0_mythic_boots",
            "angela_0_perfected_boots",
            "angela_0_mythic_belt",
            "angela_0_perfected_belt",
            "angela_1_mythic_hood",
            "angela_1_perfected_hood",
            "angela_1_mythic_armor",
            "angela_1_perfected_armor",
            "angela_1_mythic_gloves",
            "angela_1_perfected_gloves",
            "angela_1_mythic_boots",
            "angela_1_perfected_boots",
            "angela_1_mythic_belt",
            "angela_1_perfected_belt",
            "paladin_transcendent_sunforge__hammer_of_the_first_light",
            "paladin_transcendent_aegis_of_the_undying_citadel",
            "paladin_transcendent_halo_of_the_final_judge",
            "paladin_transcendent_sanctum_of_the_living_saint",
            "paladin_transcendent_hands_of_heaven",
            "paladin_transcendent_heart_of_the_sunforge",
            "paladin_legendary_energy_hammer",
            "paladin_legendary_aegis_shield",
            "paladin_legendary_oath_visor",
            "paladin_legendary_sanctum_plate",
            "paladin_legendary_oath_gauntlets",
            "paladin_legendary_sanctum_greaves",
            "paladin_legendary_reactor_belt",
            "paladin_legendary_oath_signet",
            "paladin_legendary_faith_amulet",
            "paladin_0_mythic_oath_visor",
            "paladin_0_perfected_oath_visor",
            "paladin_0_mythic_sanctum_plate",
            "paladin_0_perfected_sanctum_plate",
            "paladin_0_mythic_oath_gauntlets",
            "paladin_0_perfected_oath_gauntlets",
            "paladin_0_mythic_sanctum_greaves",
            "paladin_0_perfected_sanctum_greaves",
            "paladin_0_mythic_reactor_belt",
            "paladin_0_perfected_reactor_belt",
            "paladin_1_mythic_oath_visor",
            "paladin_1_perfected_oath_visor",
            "paladin_1_mythic_sanctum_plate",
            "paladin_1_perfected_sanctum_plate",
            "paladin_1_mythic_oath_gauntlets",
            "paladin_1_perfected_oath_gauntlets",
            "paladin_1_mythic_sanctum_greaves",
            "paladin_1_perfected_sanctum_greaves",
            "paladin_1_mythic_reactor_belt",
            "paladin_1_perfected_reactor_belt",
            "lyra_transcendent_gg__the_final_boss_blaster",
            "lyra_transcendent_titan_heart_reactor",
            "lyra_transcendent_crown_of_a_million_viewers",
            "lyra_transcendent_swarmqueen_hoodie",
            "lyra_transcendent_starboost_rockets",
            "lyra_transcendent_second_pilot_link",
            "lyra_legendary_blaster",
            "lyra_legendary_battery",
            "lyra_legendary_headset",
            "lyra_legendary_tech_jacket",
            "lyra_legendary_control_gloves",
            "lyra_legendary_jet_boots",
            "lyra_legendary_utility_belt",
            "lyra_legendary_circuit_ring",
            "lyra_legendary_neural_link",
            "lyra_legendary_mech_reactor",
            "lyra_0_mythic_headset",
            "lyra_0_perfected_headset",
            "lyra_0_mythic_tech_jacket",
            "lyra_0_perfected_tech_jacket",
            "lyra_0_mythic_control_gloves",
            "lyra_0_perfected_control_gloves",
            "lyra_0_mythic_jet_boots",
            "lyra_0_perfected_jet_boots",
            "lyra_0_mythic_utility_belt",
            "lyra_0_perfected_utility_belt",
            "lyra_1_mythic_headset",
            "lyra_1_perfected_headset",
            "lyra_1_mythic_tech_jacket",
            "lyra_1_perfected_tech_jacket",
            "lyra_1_mythic_control_gloves",
            "lyra_1_perfected_control_gloves",
            "lyra_1_mythic_jet_boots",
            "lyra_1_perfected_jet_boots",
            "lyra_1_mythic_utility_belt",
            "lyra_1_perfected_utility_belt",
            "codebreaker_transcendent_the_master_key",
            "codebreaker_transcendent_ctrl_z_bracer",
            "codebreaker_transcendent_hood_of_the_ghost_admin",
            "codebreaker_transcendent_exploit_chain_armor",
            "codebreaker_transcendent_botnet_gauntlets",
            "codebreaker_transcendent_kernel_heart",
            "codebreaker_legendary_baton",
            "codebreaker_legendary_counter_bracer",
            "codebreaker_legendary_hood",
            "codebreaker_legendary_armor",
            "codebreaker_legendary_gloves",
            "codebreaker_legendary_boots",
            "codebreaker_legendary_belt",
            "codebreaker_legendary_ring",
            "codebreaker_legendary_amulet",
            "codebreaker_0_mythic_hood",
            "codebreaker_0_perfected_hood",
            "codebreaker_0_mythic_armor",
            "codebreaker_0_perfected_armor",
            "codebreaker_0_mythic_gloves",
            "codebreaker_0_perfected_gloves",
            "codebreaker_0_mythic_boots",
            "codebreaker_0_perfected_boots",
            "codebreaker_0_mythic_belt",
            "codebreaker_0_perfected_belt",
            "codebreaker_1_mythic_hood",
            "codebreaker_1_perfected_hood",
            "codebreaker_1_mythic_armor",
            "codebreaker_1_perfected_armor",
            "codebreaker_1_mythic_gloves",
            "codebreaker_1_perfected_gloves",
            "codebreaker_1_mythic_boots",
            "codebreaker_1_perfected_boots",
            "codebreaker_1_mythic_belt",
            "codebreaker_1_perfected_belt",
        };
        /// <summary>
        /// Reads signatureVersion, perkClass, rarity, unique, kind and setId from the item. It
        /// returns either one of the table strings or "", so callers can test for a key with one
        /// string comparison.
        /// </summary>
        public static string Key(Item item)
        {
            // Only version 1 items get artwork; a null item, or any other version such as 0 or 2,
            // returns "" before either table is read.
            if(item==null||item.signatureVersion!=1)return "";
            string k=item.perkClass;string key;
            // An item of rarity 6 or more with a nonempty unique takes this branch and returns
            // from inside it either way. An unrecognised unique never falls through to the
            // legendary or set names. A rarity 6+ item without a unique skips the branch, and the
            // expression below builds no candidate for it.
            if(item.rarity>=6&&!string.IsNullOrEmpty(item.unique))
            {
                // The unique alone is not enough: row element 0 must equal the item's class and
                // element 1 its kind. For example, "living_storm" on an angela staff gives
                // "angela_transcendent_skyfather_s_spire", but on an angela wand, or on a seltavik
                // staff, gives "".
                string[] expected; if(!Pink.TryGetValue(item.unique,out expected)||expected[0]!=k||expected[1]!=item.kind)return "";
                return expected[2];
            }
            // Rarity 3 qualifies only without a setId: class lyra with kind battery becomes
            // "lyra_legendary_battery". Rarity 4 or 5 qualifies only with a setId: setId
            // codebreaker_1, rarity 5 and kind boots become "codebreaker_1_perfected_boots". Every
            // other combination, such as rarity 3 with a set or rarity 4 without one, leaves the
            // candidate empty.
            key=item.rarity==3&&string.IsNullOrEmpty(item.setId)?(k+"_legendary_"+item.kind):((item.rarity==4||item.rarity==5)&&!string.IsNullOrEmpty(item.setId)?(item.setId+(item.rarity==4?"_mythic_":"_perfected_")+item.kind):"");
            // A built name counts only if Known lists it exactly, so any class, kind or set
            // outside the table yields "" instead of a key with no artwork.
            return Known.Contains(key)?key:"";
        }
    }
}
