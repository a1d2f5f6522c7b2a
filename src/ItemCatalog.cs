/*
 * A static catalog for equipment: base stats and backpack sizes per kind, which hero each kind
 * belongs to, rarity rolls, item creation, backpack placement, perks and attribute bonuses. A drop
 * typically flows through RollRarity, which picks a rarity from the stage's weight table, and then
 * Make, which gates that rarity again, scales the base stats, names the item and calls BindPerk.
 * BindPerk in turn calls ApplySignatureName. PerkOf and Attributes later read the finished Item.
 * MinimumRarity, Eligible and Make all read Difficulty.Current. NewId shares a static counter
 * across every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public static class ItemCatalog
    {
        /// <summary>
        /// Index of the last rarity in RarityNames, Colors and Multipliers. Make clamps rarity to
        /// 0..4, so it never produces this value itself, while Attributes and LegacyPerkOf002 still
        /// accept it.
        /// </summary>
        public const int Transcendent = 6;

        /// <summary>
        /// Catalog entry: equip slot, display name, backpack footprint in cells (w by h), and the
        /// four base stats that Make multiplies by its scale.
        /// </summary>
        public struct Type
        {
            public string slot, name;
            public int w, h;
            // Health, Armor, Spell power, Attack speed.
            public float[] values;
        }

        /// <summary>
        /// Keyed by kind string. Make and DefOf use the indexer, so an unknown kind throws
        /// KeyNotFoundException. Example: "ring" is 1x1 with health 4, armor 0, power 0.025, haste
        /// 0.009.
        /// </summary>
        public static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "bow", T("weapon", "Longbow", 2, 3, 0, 0, 0.06f, 0.005f) },
            { "staff", T("weapon", "Lightning Staff", 1, 4, 0, 0, 0.08f, 0.004f) },
            { "wand", T("weapon", "Frost Wand", 1, 2, 0, 0, 0.045f, 0.008f) },
            { "hood", T("head", "Leather Hood", 2, 2, 8, 0.6f, 0, 0.008f) },
            { "armor", T("body", "Runic Armor", 2, 3, 12, 1.4f, 0, 0) },
            { "gloves", T("hands", "Gauntlets", 2, 2, 0, 0.4f, 0.025f, 0.008f) },
            { "boots", T("feet", "War Boots", 2, 2, 5, 0.6f, 0, 0.014f) },
            { "belt", T("belt", "War Belt", 2, 1, 14, 0.35f, 0, 0) },
            { "ring", T("ring", "Signet Ring", 1, 1, 4, 0, 0.025f, 0.009f) },
            { "amulet", T("amulet", "Ember Amulet", 1, 1, 7, 0, 0.035f, 0) },
            { "focus", T("offhand", "Warded Tome", 2, 2, 0, 0, 0.05f, 0.008f) },
            { "quiver", T("offhand", "Hunter's Quiver", 1, 3, 0, 0, 0.04f, 0.012f) },
            { "blaster", T("weapon", "Pulse Blaster", 2, 2, 0, 0, 0.065f, 0.007f) },
            { "battery", T("offhand", "Fusion Battery", 1, 2, 5, 0, 0.035f, 0.01f) },
            { "headset", T("head", "Signal Headset", 2, 2, 8, 0.6f, 0, 0.008f) },
            { "tech_jacket", T("body", "Armored Hoodie", 2, 3, 12, 1.4f, 0, 0) },
            { "control_gloves", T("hands", "Control Gauntlets", 2, 2, 0, 0.4f, 0.025f, 0.008f) },
            { "jet_boots", T("feet", "Jet Sneakers", 2, 2, 5, 0.6f, 0, 0.014f) },
            { "utility_belt", T("belt", "Utility Rig", 2, 1, 14, 0.35f, 0, 0) },
            { "circuit_ring", T("ring", "Circuit Ring", 1, 1, 4, 0, 0.025f, 0.009f) },
            { "neural_link", T("amulet", "Neural Link", 1, 1, 7, 0, 0.035f, 0) },
            { "mech_reactor", T("offhand", "Mech Reactor", 2, 2, 5, 0, 0.035f, 0.01f) },
            { "energy_hammer", T("weapon", "Energy Warhammer", 2, 3, 0, 0, 0.075f, 0.008f) },
            { "aegis_shield", T("offhand", "Aegis Shield", 2, 3, 8, 1f, 0.02f, 0.01f) },
            { "oath_visor", T("head", "Oath Visor", 2, 2, 8, 0.6f, 0, 0.008f) },
            { "sanctum_plate", T("body", "Sanctum Plate", 2, 3, 12, 1.4f, 0, 0) },
            { "oath_gauntlets", T("hands", "Oath Gauntlets", 2, 2, 0, 0.4f, 0.025f, 0.008f) },
            { "sanctum_greaves", T("feet", "Sanctum Greaves", 2, 2, 5, 0.6f, 0, 0.014f) },
            { "reactor_belt", T("belt", "Conviction Reactor", 2, 1, 14, 0.35f, 0, 0) },
            { "oath_signet", T("ring", "Oath Signet", 1, 1, 4, 0, 0.025f, 0.009f) },
            { "faith_amulet", T("amulet", "Faith Conduit", 1, 1, 7, 0, 0.035f, 0) },
            { "baton", T("weapon", "Conductive Baton", 1, 3, 0, 0, 0.075f, 0.008f) },
            { "counter_bracer", T("offhand", "Counter Bracer", 2, 2, 8, 1f, 0.02f, 0.01f) }
        };
        /// <summary>
        /// The order here is the icon index returned by PaladinIcon. LootKinds hands out a clone of
        /// this array.
        /// </summary>
        static readonly string[] PaladinKinds =
            { "energy_hammer", "aegis_shield", "oath_visor", "sanctum_plate", "oath_gauntlets", "sanctum_greaves", "reactor_belt", "oath_signet", "faith_amulet" };
        /// <summary>
        /// Leaves out blaster and battery, so TechIcon returns -1 for them, while IsTech still
        /// counts them as tech.
        /// </summary>
        static readonly string[] TechKinds =
            { "headset", "tech_jacket", "control_gloves", "jet_boots", "utility_belt", "circuit_ring", "neural_link", "mech_reactor" };
        /// <summary>
        /// Array.IndexOf returns -1 when the kind is not listed; IsPaladin and IsTech rely on that.
        /// </summary>
        public static int PaladinIcon(string kind) => System.Array.IndexOf(PaladinKinds, kind);
        public static int TechIcon(string kind) => System.Array.IndexOf(TechKinds, kind);

        static bool IsTech(string kind) => TechIcon(kind) >= 0 || kind == "blaster" || kind == "battery";
        static bool IsPaladin(string kind) => PaladinIcon(kind) >= 0;
        /// <summary>
        /// Checks run in order and the first match wins. An empty string means a shared kind such
        /// as hood, armor, gloves, boots, belt, ring or amulet, which any hero may use.
        /// </summary>
        public static string Owner(string kind)
        {
            if (IsPaladin(kind)) return "paladin";
            if (IsTech(kind)) return "lyra";
            if (kind == "baton" || kind == "counter_bracer") return "codebreaker";
            if (kind == "bow" || kind == "quiver") return "seltavik";
            if (kind == "staff" || kind == "wand" || kind == "focus") return "angela";
            return "";
        }

        /// <summary>
        /// Packs the stats into values in the order health, armor, power, haste. Make reads them
        /// back by index 0..3, so both orders must agree.
        /// </summary>
        static Type T(string slot, string name, int w, int h, float health,
            float armor, float power, float haste) =>
            new Type
            {
                slot = slot, name = name, w = w, h = h,
                values = new[] { health, armor, power, haste }
            };

        /// <summary>
        /// RarityNames, Colors and Multipliers are all indexed by rarity 0..6 and must keep the
        /// same length.
        /// </summary>
        public static readonly string[] RarityNames =
            { "Common", "Rare", "Great", "Legendary", "Mythic", "Perfected", "Transcendent" };
        public static readonly Color[] Colors = new[]
        {
            V.Hex("999ba1"), V.Hex("589cff"), V.Hex("f0d34f"), V.Hex("ff9234"),
            V.Hex("cc73ff"), V.Hex("ff5a6e"), V.Hex("ff57dc")
        };
        /// <summary>
        /// Mythic and Perfected share the multiplier 6.
        /// </summary>
        static readonly float[] Multipliers = new[] { 1f, 1.7f, 2.6f, 4.2f, 6f, 6f, 8.4f };
        /// <summary>
        /// Five prefixes, one for each rarity 0..4 that Make can produce after its clamp.
        /// </summary>
        static readonly string[] Prefixes =
            { "Ironbound ", "Emberbound ", "Dawnforged ", "Hellforged ", "Worldbreaker " };
        static readonly string[] TechPrefixes =
            { "Standard ", "Calibrated ", "Overclocked ", "Singularity ", "Limitbreaker " };
        /// <summary>
        /// Indexed as [stage][source][rarity]: six stages, three sources (normal, elite, boss) and
        /// five rarity weights. Every row sums to 100, which matches the 0..100 roll in RollRarity.
        /// </summary>
        static readonly float[][][] CampaignLoot = new[]
        {
            new[] { new[]{70f,27f,2.8f,0.2f,0f}, new[]{0f,90f,9.5f,0.5f,0f}, new[]{0f,65f,34f,1f,0f} },
            new[] { new[]{0f,85f,14f,0.95f,0.05f}, new[]{0f,65f,31f,3.9f,0.1f}, new[]{0f,0f,90f,9.8f,0.2f} },
            new[] { new[]{0f,70f,26f,3.7f,0.3f}, new[]{0f,42f,49f,8.5f,0.5f}, new[]{0f,0f,70f,28f,2f} },
            new[] { new[]{0f,48f,42f,9f,1f}, new[]{0f,22f,59f,17f,2f}, new[]{0f,0f,35f,60f,5f} },
            new[] { new[]{0f,0f,70f,28f,2f}, new[]{0f,0f,40f,55f,5f}, new[]{0f,0f,10f,80f,10f} },
            new[] { new[]{0f,0f,0f,98f,2f}, new[]{0f,0f,0f,95f,5f}, new[]{0f,0f,0f,86f,14f} }
        };
        // Stages differentiate numeric depth. Rarities themselves are
        // progression-gated in Make instead.
        static readonly int[] RarityMin = { 0, 1, 1, 1, 2, 3 };

        /// <summary>
        /// Incremented before use, so the first id ends in "_1". Combining DateTime.Now ticks with
        /// this counter keeps ids made within the same tick distinct inside one process.
        /// </summary>
        static int serial;
        public static string NewId() => System.DateTime.Now.Ticks + "_" + ++serial;

        /// <summary>
        /// Order of gates: clamp to 0..4, then the Inferno floor of 1 for non-starter items, then
        /// the level cap. Example: Make("bow", 3, itemLevel: 10) with no playerLevel gives an
        /// effective level of 10, below 16, so rarity drops to 2 (Great).
        /// </summary>
        public static Item Make(string kind, int rarity,
            bool starter = false, string hero = "", int itemLevel = 1, int playerLevel = -1)
        {
            rarity = Mathf.Clamp(rarity, 0, 4);
            if (!starter && Difficulty.Current == Difficulty.Inferno)
                rarity = Mathf.Max(1, rarity);
            // A playerLevel of -1 means none was given, so the item level stands in for gating.
            var effectiveLevel = playerLevel >= 0 ? playerLevel : itemLevel;
            // Below level 16 the cap to Great runs after the Inferno floor, so Legendary and
            // above (and their perks) need level 16 or more.
            if (effectiveLevel < 16) rarity = Mathf.Min(2, rarity);
            Type t = Types[kind];
            // Clamped only after effectiveLevel was taken, so an unclamped itemLevel such as 40
            // still counts as 40 for the level gate.
            itemLevel = Mathf.Clamp(itemLevel, 1, 30);
            // Starter items get scale 0, so all their stats are 0 and Attributes later returns
            // nothing for them. Example: rarity 2 at item level 11 gives 2.6 * (1 + 0.04 * 10) =
            // 3.64.
            float scale = starter ? 0
                : Multipliers[rarity] * (1f + 0.04f * (itemLevel - 1));
            string prefix = IsTech(kind)
                ? (starter ? "Prototype " : TechPrefixes[rarity])
                : (starter ? "Worn " : Prefixes[rarity]);
            // Only Angela's amulet gets a different base name; the prefix is still added.
            string itemName = kind == "amulet" && hero == "angela"
                ? "Storm Amulet"
                : t.name;
            var item = new Item
            {
                uid = NewId(), kind = kind,
                name = prefix + itemName,
                slot = t.slot, signatureVersion = 1, w = t.w, h = t.h, rarity = rarity, itemLevel = itemLevel
            };
            // Set from hero here. BindPerk only falls back to the kind's owner when hero was
            // empty. So a paladin kind made for hero "lyra" gets perkClass "lyra", and Compatible
            // still rejects it for lyra because the owner differs.
            item.perkClass = rarity >= 3 ? hero : "";
            // Health is rounded to an int and armor to two decimals; power and haste keep full
            // precision. Example: a ring at scale 3.64 gets health round(14.56) = 15 and power
            // 0.091.
            item.health = Mathf.RoundToInt(t.values[0] * scale);
            item.armor = Mathf.Round(t.values[1] * scale * 100) / 100;
            item.power = t.values[2] * scale;
            item.haste = t.values[3] * scale;
            BindPerk(item, hero);
            return item;
        }

        /// <summary>
        /// Both gates must pass: a set perkClass must equal the hero, and a non-empty owner must
        /// equal the hero.
        /// </summary>
        public static bool Compatible(Item item, string hero)
        {
            if (!string.IsNullOrEmpty(item.perkClass) && item.perkClass != hero) return false;
            var owner = Owner(item.kind);
            return owner == "" || owner == hero;
        }
        public static string Requirement(Item item)
        {
            // perkClass wins over the kind's owner, so a shared kind bound to a hero reads as that
            // hero's restriction.
            switch (!string.IsNullOrEmpty(item.perkClass) ? item.perkClass : Owner(item.kind))
            {
                case "seltavik": return "Rogue only";
                case "angela": return "Sorceress only";
                case "lyra": return "Tech specialist only";
                case "paladin": return "Tech Paladin only";
                case "codebreaker": return "Melee fighter only";
                default: return "All classes";
            }
        }

        /// <summary>
        /// Returns a fresh array on every call. Any hero not matched here, including "angela" or an
        /// empty string, gets the staff, wand and focus list plus the seven shared kinds.
        /// </summary>
        public static string[] LootKinds(string hero)
        {
            if (hero == "paladin") return (string[])PaladinKinds.Clone();
            if (hero == "codebreaker")
                return new[] { "baton", "counter_bracer", "hood", "armor",
                    "gloves", "boots", "belt", "ring", "amulet" };
            if (hero == "lyra")
            {
                var items = new List<string> { "blaster", "battery" };
                items.AddRange(TechKinds);
                return items.ToArray();
            }
            // The list is first copied from the two- or three-kind array, then the collection
            // initializer appends the shared kinds after it.
            return new List<string>(hero == "seltavik" ? new[] { "bow", "quiver" }
                : new[] { "staff", "wand", "focus" })
                { "hood", "armor", "gloves", "boots", "ring", "amulet", "belt" }.ToArray();
        }
        /// <summary>
        /// The floor is 0 only under level 4 outside Inferno, otherwise 1. Example: stage 5 at
        /// level 10 gives max(1, min(3, 2)) = 2. Stage is clamped to 0..5.
        /// </summary>
        public static int MinimumRarity(int stage, int playerLevel) =>
            Mathf.Max(playerLevel < 4 &&
                Difficulty.Current != Difficulty.Inferno ? 0 : 1,
                Mathf.Min(RarityMin[Mathf.Clamp(stage, 0, RarityMin.Length - 1)],
                    playerLevel < 16 ? 2 : 3));
        /// <summary>
        /// Uses the same floor as MinimumRarity and caps rarity at 2 below level 16. Example:
        /// outside Inferno, Eligible(0, 5) = max(1, 0) = 1, and Eligible(4, 20) = 4.
        /// </summary>
        public static int Eligible(int rarity, int playerLevel) =>
            Mathf.Max(playerLevel < 4 &&
                Difficulty.Current != Difficulty.Inferno ? 0 : 1,
                playerLevel < 16 ? Mathf.Min(2, rarity) : rarity);
        /// <summary>
        /// Rolls the stage's CampaignLoot row for a boss, elite or normal source (boss wins when
        /// both are set), then raises it to MinimumRarity and gates it through Eligible.
        /// </summary>
        public static int RollRarity(bool elite, bool boss, int stage, int playerLevel)
        {
            // Boss takes precedence over elite. An out-of-range stage uses the first or last stage
            // row.
            float[] weights = CampaignLoot[Mathf.Clamp(stage, 0, CampaignLoot.Length - 1)][boss ? 2 : elite ? 1 : 0];
            // The roll lies in 0..100. The default of the last index covers a roll that never
            // drops below zero, such as a value of exactly 100.
            float roll = Random.value * 100f; int rarity = weights.Length - 1;
            // Subtracts weights until the roll goes negative. Example: stage 0, normal source,
            // roll 75: 75 - 70 = 5, then 5 - 27 < 0, so rarity 1.
            for (int i = 0; i < weights.Length; i++) { roll -= weights[i]; if (roll < 0f) { rarity = i; break; } }
            // Make gates the result again, so a roll above 4 or one blocked by level is reduced
            // there as well.
            return Eligible(Mathf.Max(rarity, MinimumRarity(stage, playerLevel)), playerLevel);
        }
        /// <summary>
        /// The catalog entry of a kind as data. Catalog kinds are untiered, so "tier" is absent.
        /// </summary>
        public static Dictionary<string, object> DefOf(string kind)
        {
            Type t = Types[kind];
            // "weapon" is true only when the slot is "weapon".
            return new Dictionary<string, object> { ["kind"] = kind, ["slot"] = t.slot, ["name"] = t.name, ["w"] = t.w, ["h"] = t.h, ["weapon"] = t.slot == "weapon" };
        }
        /// <summary>
        /// 0.2 from stage 3 onward, otherwise 0.18.
        /// </summary>
        public static float EquipmentChance(int stage) => stage >= 3 ? 0.2f : 0.18f;

        // The backpack is a 10-cell-wide inventory.
        public static bool Fits(List<Item> items, Item item, Vector2Int at,
            int rows, string ignore = "")
        {
            // at is the top-left cell. RectInt.xMax is at.x + w, so a width-2 item fits at x = 8
            // (xMax 10) but not at x = 9.
            var rect = new RectInt(at, new Vector2Int(item.w, item.h));
            if (at.x < 0 || at.y < 0 || rect.xMax > 10 || rect.yMax > rows) return false;
            foreach (var other in items)
            {
                // Lets an item being moved skip its own current position by passing its uid.
                if (other.uid == ignore) continue;
                // RectInt.Overlaps treats rectangles that only share an edge as not overlapping,
                // so items can sit side by side.
                if (rect.Overlaps(new RectInt(other.at, new Vector2Int(other.w, other.h))))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Scans row by row, left to right, and returns the first top-left cell that fits. It
        /// returns (-1, -1) when none does. No ignore uid is passed, so an item already in the list
        /// blocks its own old cells.
        /// </summary>
        public static Vector2Int FindSpace(List<Item> items, Item item, int rows)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < 10; x++)
                    if (Fits(items, item, new Vector2Int(x, y), rows))
                        return new Vector2Int(x, y);
            return new Vector2Int(-1, -1);
        }
        // A piece of rarity 3 or higher without a class is bound to the
        // item's owner class, or to the given hero if it has none.
        public static void BindPerk(Item item, string hero)
        {
            if (item.rarity >= 3 && string.IsNullOrEmpty(item.perkClass))
                item.perkClass = Owner(item.kind) != ""
                    ? Owner(item.kind) : hero;
            // Runs on every call, even when perkClass was already set.
            ApplySignatureName(item);
        }
        public static void ApplySignatureName(Item item)
        {
            // Renames only signature-version-1 Legendary items (rarity exactly 3) that have no set
            // and do have a perk class. Mythic items keep their prefixed name.
            if (item.signatureVersion != 1 || item.rarity != 3 ||
                !string.IsNullOrEmpty(item.setId) ||
                string.IsNullOrEmpty(item.perkClass)) return;
            var signature = SignatureCatalog.Legendary(item.perkClass, item.kind);
            // The signature name replaces the whole name, prefix included. Without a matching
            // signature the name stays unchanged.
            if (signature != null) item.name = signature.name;
        }
        public static Perk PerkOf(Item item, string hero)
        {
            // Version-0 items use the frozen legacy table, which skips the signature lookup.
            if (item.signatureVersion == 0) return LegacyPerkOf002(item, hero);
            if (item.rarity < 3 || !Compatible(item, hero)) return null;
            var signature = SignatureCatalog.PerkEntry(item, hero);
            // Signature perks always carry value 1, unlike the legacy table's 1 or 2.
            return signature == null ? null : new Perk
            {
                id = signature.id,
                name = signature.perk,
                value = 1,
                lines = signature.lines
            };
        }
        // Preserves the exact pre-catalog sets for saves already minted in
        // 0.0.2; never use these perk IDs for newly generated equipment.
        static Perk LegacyPerkOf002(Item item, string hero)
        {
            if (item.rarity < 3 || !Compatible(item, hero)) return null;
            // Rarity 4 or 6 and above counts as perfect; rarity 5 (Perfected) does not.
            var perfect = item.rarity == 4 || item.rarity >= ItemCatalog.Transcendent;
            // This "weapon" group also holds gloves, focus and quiver. It only matters in the
            // seltavik branch and the final fallback branch.
            var weapon = item.kind == "bow" || item.kind == "quiver"
                || item.kind == "staff" || item.kind == "wand" || item.kind == "focus"
                || item.kind == "gloves";
            var movement = item.kind == "boots" || item.kind == "belt";
            // Perfect perks carry value 2 and doubled or raised numbers in their lines.
            var value = perfect ? 2 : 1;
            // Paladin: hammer, gauntlets and signet give the smite perk, belt and amulet give the
            // protocol perk, and every other paladin item gives the field perk.
            if (hero == "paladin")
            {
                if (item.kind == "energy_hammer" || item.kind == "oath_gauntlets"
                    || item.kind == "oath_signet") return new Perk { id = "thunder_oath",
                    name = perfect ? "Sunlit Covenant" : "Dawn Oath", value = value,
                    lines = new[] { "Every third hammer hit calls radiant smites.",
                        "Smites deal " + (perfect ? "60" : "30") + "% attack damage." } };
                if (item.kind == "reactor_belt" || item.kind == "faith_amulet")
                    return new Perk { id = "protocol_core", value = value,
                        name = perfect ? "Eternal Protocol" : "Protocol Core",
                        lines = new[] { "Darius Protocol lasts +" + (perfect ? "2" : "1") + " seconds.",
                            "Empowered attacks gain +" + (perfect ? "20" : "10") + "% damage." } };
                return new Perk { id = "aegis_oath", value = value,
                    name = perfect ? "Unbroken Covenant" : "Aegis Oath",
                    lines = new[] { "Protective Field lasts +" + (perfect ? "2" : "1")
                        + " seconds." } };
            }
            // Codebreaker: baton, gloves and ring give the finisher perk; anything else gives the
            // counter perk.
            if (hero == "codebreaker")
            {
                if (item.kind == "baton" || item.kind == "gloves" || item.kind == "ring")
                    return new Perk { id = "codec_finisher", value = value,
                        name = perfect ? "Perfect Codec" : "Codec Loop",
                        lines = new[] { "Third basic strike deals +" + (perfect ? "30" : "15") + "% damage." } };
                return new Perk { id = "counter_sync", value = value,
                    name = perfect ? "Perfect Feedback" : "Counter Feedback",
                    lines = new[] { "A successful directional counter grants",
                        "+" + (perfect ? "10" : "5") + " additional Sync." } };
            }
            // Lyra kinds not matched below, such as headset or tech_jacket, end in drone_network.
            if (hero == "lyra")
            {
                if (item.kind == "mech_reactor" || item.kind == "neural_link")
                    return new Perk { id = "mech_link", value = value,
                        name = perfect ? "Apex Mech Link" : "Extended Mech Link",
                        lines = new[] { "Mech Call lasts +" + (perfect ? "4" : "2") + " seconds.",
                            "Mech attacks deal +" + (perfect ? "20" : "10") + "% damage." } };
                if (item.kind == "blaster" || item.kind == "battery"
                    || item.kind == "control_gloves" || item.kind == "circuit_ring")
                    return new Perk { id = "pulse_repeater", value = value,
                        name = perfect ? "Quantum Repeater" : "Pulse Repeater",
                        lines = new[] { "Every third basic attack fires two extra bolts.",
                            "Bolts deal " + (perfect ? "60" : "35") + "% attack power." } };
                if (item.kind == "jet_boots" || item.kind == "utility_belt")
                    return new Perk { id = "kinetic_guard", value = value,
                        name = perfect ? "Perfect Kinetics" : "Kinetic Guard",
                        lines = new[] { "Jet Dash grants " + (perfect ? "35" : "25") + "% damage reduction",
                            "for " + (perfect ? "5" : "4") + " seconds." } };
                return new Perk { id = "drone_network", value = value,
                    name = perfect ? "Sovereign Swarm" : "Linked Drones",
                    lines = new[] { "Drone explosions deal +" + (perfect ? "50" : "25")
                        + "% damage." } };
            }
            // Rogue: the weapon group, then boots and belt, then everything else.
            if (hero == "seltavik")
            {
                if (weapon)
                    return new Perk { id = "ember_barrage", value = value,
                        name = perfect ? "Phoenix Refrain" : "Ember Refrain",
                        lines = new[] { "Every " + (perfect ? "2" : "3") + " basic shots fire 2 extra arrows.",
                            "Extra arrows deal " + (perfect ? "55" : "30") + "% shot damage." } };
                if (movement)
                    return new Perk { id = "shadow_guard", value = value,
                        name = perfect ? "Unbroken Shadow" : "Shadow Mantle",
                        lines = new[] { "Shadow Step grants " + (perfect ? "40" : "25") + "% damage reduction",
                            "for " + (perfect ? "5" : "3") + " seconds after dashing." } };
                return new Perk { id = "cinder_hunter", value = value,
                    name = perfect ? "Worldfire Hunter" : "Cinder Hunter",
                    lines = new[] { "Arrows deal +" + (perfect ? "35" : "18")
                        + "% damage to", "burning enemies." } };
            }
            // Reached by "angela" and by any hero not matched above.
            if (weapon)
                return new Perk { id = "arcane_echo", value = value,
                    name = perfect ? "Infinite Resonance" : "Arcane Resonance",
                    lines = new[] { "Every " + (perfect ? "2" : "3") + " offensive casts echo a nova.",
                        "Nova deals " + (perfect ? "115" : "65") + "% spell power." } };
            if (movement)
                return new Perk { id = "blink_well", value = value,
                    name = perfect ? "Astral Conduit" : "Blink Conduit",
                    lines = new[] { "Blink restores " + (perfect ? "20" : "10") + " power and releases",
                        "a nova for " + (perfect ? "120" : "60") + "% spell power." } };
            return new Perk { id = "mana_spring", value = value,
                name = perfect ? "Everflowing Aether" : "Aether Spring",
                lines = new[] { "Offensive spells refund " + (perfect ? "6" : "3") + " power.",
                    "Triggers once per cast." } };
        }
        // One primary attribute per item with stats, doubled on weapons;
        // head, body, offhand, belt and feet pieces also add vitality.
        public static Dictionary<string, int> Attributes(Item item)
        {
            var result = new Dictionary<string, int>();
            // Items without stats, such as starter items, give no attributes at all.
            if (item.power == 0 && item.health == 0 && item.armor == 0 && item.haste == 0)
                return result;
            // Unlike Make, rarity is clamped to 0..6 here. Example: rarity 3 at item level 1 gives
            // round(4.2) = 4.
            int value = Mathf.Max(1, Mathf.RoundToInt(Multipliers[Mathf.Clamp(item.rarity, 0,
                ItemCatalog.Transcendent)] * (1f + 0.04f * (item.itemLevel - 1))));
            // Kinds not listed below, such as hood, armor, belt or energy_hammer, keep strength.
            var name = "strength";
            switch (item.kind)
            {
                case "bow": case "quiver": case "gloves":
                case "boots": case "baton": case "ring":
                case "control_gloves": case "oath_gauntlets":
                case "jet_boots": case "utility_belt":
                case "sanctum_greaves": name = "dexterity"; break;
                case "amulet": case "staff": case "focus": case "wand":
                case "circuit_ring": case "mech_reactor":
                case "faith_amulet": case "blaster": case "battery":
                case "headset": case "tech_jacket": case "neural_link": name = "intelligence"; break;
            }
            // Weapons double the value; for example a Legendary level-1 bow gives dexterity 8.
            result[name] = item.slot == "weapon" ? value * 2 : value;
            // Example: Legendary level-1 Runic Armor gives strength 4 and vitality 4.
            if (item.slot == "head" || item.slot == "body" || item.slot == "offhand"
                || item.slot == "belt" || item.slot == "feet") result["vitality"] = value;
            return result;
        }
        /// <summary>
        /// The icon name is the kind unchanged; DropName only appends "_drop".
        /// </summary>
        public static string IconName(string kind) => kind;
        public static string DropName(string kind) => kind + "_drop";
    }
}
