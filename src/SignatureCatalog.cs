/*
 * Holds the endgame perk text as two static tables of Entry rows, and the rules that connect items
 * to those rows. Legendary build affixes are keyed by hero and item kind, and Transcendent uniques
 * are keyed by id. PerkEntry chooses the table for an item: uniques go by their unique id, set
 * pieces get nothing, and every other item goes by perk class (or hero) plus kind. IsUnique,
 * WeaponSlot and Conflict let callers test whether a second unique would share an equipment group
 * with one already worn. MakeTranscendent and CampaignMythic build items through ItemCatalog and
 * stamp the fields those lookups later read: rarity, unique and setId.
 */
using System.Collections.Generic;

namespace SeltaVik
{
    // The full endgame roster: one Legendary build affix per hero and item kind,
    // and several Transcendents per hero.
    public static class SignatureCatalog
    {
        /// <summary>
        /// As a const, this value is compiled into any code that reads it, so other assemblies see
        /// a change only after they are rebuilt.
        /// </summary>
        public const int CurrentItemSystemVersion = 1;

        /// <summary>
        /// One catalogue row, used by both tables so PerkEntry can return either kind. hero plus
        /// kind is the key for Legendary lookups, and id is the key for Transcendent lookups.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// name is the item's display name, which MakeTranscendent copies onto the item, and
            /// perk is the affix title. hero values are lowercase tags such as "seltavik" or
            /// "paladin". Lookups compare strings with ==, which is exact and case-sensitive, so
            /// callers must pass the same spelling.
            /// </summary>
            public string hero, kind, id, name, perk;
            /// <summary>
            /// Tooltip text split into separate lines in display order; every row in the tables
            /// gives two, though E accepts any number.
            /// </summary>
            public string[] lines;
        }

        /// <summary>
        /// Shorthand constructor that keeps each table row compact. The params array gathers every
        /// trailing string, in order, and that same array instance is stored as lines.
        /// </summary>
        static Entry E(string hero, string kind, string id, string name, string perk, params string[] lines)
        {
            return new Entry { hero = hero, kind = kind, id = id, name = name, perk = perk, lines = lines };
        }

        // Legendary: worn as a build affix while the hero's class matches perkClass.
        public static readonly List<Entry> Legendaries = new List<Entry>
        {
            // ------------------------- SeltaVik ------------------------------
            E("seltavik","bow","kindling_draw","Cinderstring Recurve","Kindling Draw",
                "Every 1.5 s of unbroken basic fire nocks a Kindled arrow:",
                "it pierces and leaves burning ground (40% shot damage per tick) for 2 s."),
            E("seltavik","quiver","rekindle","Phoenix Coffer","Rekindle",
                "Every 8th arrow is a phoenix feather. If it kills,",
                "it bursts into 3 seeking embers (35% shot damage each)."),
            E("seltavik","hood","hunters_smoke","Smokeveil Cowl","Hunter's Smoke",
                "After Shadow Step, your next 3 hits on burning",
                "enemies deal critical damage."),
            E("seltavik","armor","banked_coals","Hearthscale Brigandine","Banked Coals",
                "Your burns bank heat. At full heat, your next Volley",
                "deals 60% more damage and sets the ground alight."),
            E("seltavik","gloves","branded","Brandfinger Gauntlets","Branded",
                "Critical hits brand enemies for 4 s. Branded enemies take 15% more burn",
                "damage and erupt in a ring of fire (60% attack damage) when they die."),
            E("seltavik","boots","afterburn","Ashwalker Treads","Afterburn",
                "Shadow Step leaves a line of fire for 3 s.",
                "Standing in your own fire restores 6 Focus per second."),
            E("seltavik","ring","spotter","Hawkeye Signet","Spotter",
                "Your first hit on an enemy over 500 units away marks it:",
                "it takes 20% more damage from everything for 4 s. One mark at a time."),
            E("seltavik","amulet","pyres_mercy","Pyreheart Locket","Pyre's Mercy",
                "Killing a burning enemy heals 2% life.",
                "Above 90% life, your burns deal 25% more damage."),
            E("seltavik","belt","second_spring","Trapper's Coil","Second Spring",
                "Inferno Trap can be laid twice before its cooldown starts.",
                "A second trap laid within 2 s is 40% larger and deals 50% more damage."),
            // ------------------------- Automaton Angela --------------------------
            E("angela","staff","eye_of_the_storm","Thunderhead Spire","Eye of the Storm",
                "Ball Lightning spins off a storm orb that circles you for 3 s,",
                "zapping the nearest enemy every 0.5 s (35% spell power)."),
            E("angela","wand","rime_conductor","Rimewire Wand","Rime Conductor",
                "Arcane bolts chill. Every 5th bolt on a chilled enemy freezes it for 1 s",
                "(elites 0.5 s; bosses build frost instead)."),
            E("angela","focus","marginalia","Codex of Closed Skies","Marginalia",
                "Each Arcane Nova writes a rune where you stood (up to 3).",
                "Static Field cast over a rune detonates it for 80% spell power."),
            E("angela","hood","clear_sky","Starlit Circlet Hood","Clear Sky",
                "After 3 s without taking damage, your next offensive skill",
                "refunds its Arcane Power."),
            E("angela","armor","polar_curtain","Aurora Mantle","Polar Curtain",
                "Blink leaves an aurora curtain where you left for 2 s.",
                "Enemies that touch it are frozen for 1 s (bosses are chilled)."),
            E("angela","gloves","forked_bolt","Forkfinger Gloves","Forked Bolt",
                "Ball Lightning throws two forked bolts to either side,",
                "each dealing 30% of its damage."),
            E("angela","boots","thunderclap","Skystep Slippers","Thunderclap",
                "Blink's arrival releases a thunderclap (60% spell power)",
                "that chills enemies for 2 s."),
            E("angela","ring","shatterpoint","Halo of Rime","Shatterpoint",
                "Arcane Nova deals 50% more damage",
                "to chilled or frozen enemies."),
            E("angela","amulet","true_north","Storm Compass","True North",
                "Crown of the Storm calls 2 extra strikes on the enemy",
                "with the most life near its target (120% spell power each)."),
            E("angela","belt","refraction","Prism Sash","Refraction",
                "Arcane bolts that hit an enemy inside your Static Field",
                "fork to a second enemy for 60% damage."),
            // ----------------------------- Paladin ---------------------------------
            E("paladin","energy_hammer","morning_bell","Dawnbreaker Maul","Morning Bell",
                "Every third hammer strike rings a bell of light: a full-circle shockwave (70% attack",
                "damage) that dazzles enemies, who deal 15% less damage to you for 3 s."),
            E("paladin","aegis_shield","solar_bulwark","Sunwall Aegis","Solar Bulwark",
                "Damage Protective Field prevents is stored as light. When the field ends,",
                "it bursts as a radiant nova for 50% of the stored damage."),
            E("paladin","oath_visor","bear_witness","Visor of the Witness","Bear Witness",
                "Elites and bosses you hit are Witnessed for 5 s and take 12% more damage",
                "from Holy Launcher. Killing a Witnessed enemy restores 20 Conviction."),
            E("paladin","sanctum_plate","hallowed_stand","Reliquary Plate","Hallowed Stand",
                "Standing still for 1 s consecrates the ground for 4 s:",
                "15% damage reduction and 1% life per second while you stay on it."),
            E("paladin","oath_gauntlets","merciful_hand","Gauntlets of Mercy","Merciful Hand",
                "Holy Launcher heals you for 3% of the damage it deals",
                "and deals 4% more damage per 10 Conviction you hold."),
            E("paladin","sanctum_greaves","holy_ground","Pilgrim's Greaves","Holy Ground",
                "Aegis Rush consecrates its path for 3 s, burning enemies with light",
                "(40% attack damage per second). You heal 1% life per second on it."),
            E("paladin","reactor_belt","overflow","Covenant Reactor","Overflow",
                "While Conviction is full, your hits charge an overflow cell (up to 50).",
                "Darius Protocol drains it: +1% damage per point while the protocol lasts."),
            E("paladin","oath_signet","oathkeeper","Signet of the Unbroken Oath","Oathkeeper",
                "While Protective Field is up, your hammer strikes",
                "restore 6 more Conviction."),
            E("paladin","faith_amulet","last_light","Lantern of Last Light","Last Light",
                "Judgment Core also releases an outer ring of light (150% attack damage),",
                "and Judgment deals 25% more damage to enemies below half life."),
            // -------------------------- Max Plasma Lyra ----------------------------
            E("lyra","blaster","hype_shot","PX-9 Hype Blaster","Hype Shot",
                "Every 10th basic plasma bolt also fires a charged beam that pierces",
                "everything (180% attack power). Kills add 2 to the count."),
            E("lyra","battery","hot_swap","Overclock Cell","Hot Swap",
                "When Battery drops below 20%, you eject the cell as a grenade (120% attack",
                "power) and restore 40 Battery. 20 s cooldown."),
            E("lyra","headset","callout","Purr-to-Talk Headset","Callout",
                "The enemy you last hit with a basic attack is called out",
                "and takes 25% more damage from you for 6 s."),
            E("lyra","tech_jacket","sponsored_segment","Sponsor Hoodie","Sponsored Segment",
                "Every 20 s, Defense Field also drops a holographic sponsor banner that taunts",
                "nearby enemies for 2 s, and you take 30% less damage meanwhile."),
            E("lyra","control_gloves","combo_input","Haptic Command Gloves","Combo Input",
                "Drone Bomb cast within 1 s after Jet Dash",
                "launches drones that explode twice."),
            E("lyra","jet_boots","contrail","Afterglow Jet Sneakers","Contrail",
                "Jet Dash leaves a plasma contrail for 2.5 s (45% attack power per second).",
                "You regain 10 Battery per second inside it."),
            E("lyra","utility_belt","spare_parts","Rigger's Utility Rig","Spare Parts",
                "Drone explosions drop scrap. Picking it up restores 5 Battery",
                "and takes 0.5 s off Mech Call's cooldown."),
            E("lyra","circuit_ring","plasma_tether","Feedback Loop Ring","Plasma Tether",
                "Your critical hits tether a nearby enemy",
                "for 40% of the damage."),
            E("lyra","neural_link","hard_landing","Neural Overlay","Hard Landing",
                "Mech Call drops the mech from orbit (200% attack power on impact),",
                "and its first Overdrive Barrage recharges instantly."),
            E("lyra","mech_reactor","meltdown","Kitty Core Reactor","Meltdown",
                "When your mech's time runs out, it self-destructs",
                "for 300% attack power in a wide radius."),
            // ------------------------------ Codebreaker ----------------------------
            E("codebreaker","baton","escalation","Escalation Baton","Escalation",
                "Each strike within 1 s of the last adds 4% damage (up to 40%). When the chain",
                "breaks, the stacks vent as a shockwave (10% attack damage per stack)."),
            E("codebreaker","counter_bracer","honeypot","Honeypot Bracer","Honeypot",
                "Backdoor Guard projects a decoy for 1.5 s that pulls nearby enemies to it,",
                "then bursts for 250% attack damage."),
            E("codebreaker","hood","zero_day","Zero-Day Hood","Zero-Day",
                "Your first hit on each enemy deals 50% more damage",
                "and exposes it for 2 s."),
            E("codebreaker","armor","packet_loss","Packet-Loss Jacket","Packet Loss",
                "15% chance for an incoming hit to drop (no damage)",
                "and give you 8 Sync. 1 s cooldown."),
            E("codebreaker","gloves","input_replay","Keylogger Grips","Input Replay",
                "Strikes you land on enemies stunned by Firewall Lock are recorded",
                "and replayed when the stun ends, at 40% damage each (up to 10)."),
            E("codebreaker","boots","lag_switch","Lag Switch Runners","Lag Switch",
                "Enemies you pass with Rollback Rush lag: frozen in place for 1 s",
                "(bosses are chilled instead)."),
            E("codebreaker","belt","checksum","Checksum Belt","Checksum",
                "Every 5th successful counter resets the cooldowns",
                "of Rollback Rush and Firewall Lock."),
            E("codebreaker","ring","privilege_escalation","Backdoor Key Ring","Privilege Escalation",
                "Hits on exposed enemies give 2 Sync each",
                "(up to 20 per second)."),
            E("codebreaker","amulet","blue_screen","Kernel Pendant","Blue Screen",
                "Kernel Panic's final discharge stuns every enemy it hits for 1.5 s.",
                "Enemies it hit that die within 4 s refund 15 Sync each."),
        };

        // Transcendent: unique items, several per hero.
        public static readonly List<Entry> Transcendents = new List<Entry>
        {
            // ------------------------- SeltaVik ------------------------------
            E("seltavik","bow","sunfall","Worldfire, Bow of the Last Dawn","Sunfall",
                "Phoenix Ascendant releases a living phoenix that circles you for 8 s, burning everything it passes.",
                "Each burning enemy it touches adds 0.5 s (up to 16 s). While it flies, every basic shot fires a second arrow at its target."),
            E("seltavik","quiver","thousand_cinders","The Endless Quiver","Thousand Cinders",
                "Volley becomes a 4 s arrow storm that follows your aim.",
                "Enemies it kills split into 3 burning arrows. Volley's cooldown starts when the storm ends."),
            E("seltavik","hood","nightfall","Mask of the Unseen Hunter","Nightfall",
                "Shadow Step makes you Unseen for 3 s: non-boss enemies lose track of you.",
                "Your first attack from Unseen deals 400% damage and spreads its target's burn to enemies within 300 units."),
            E("seltavik","armor","living_pyre","Pyre King's Mantle","Living Pyre",
                "You are always burning: enemies within 220 units take 25% attack damage per second and catch fire.",
                "Each burning enemy near you gives 3% damage reduction (up to 30%). Inferno Trap costs no Focus."),
            E("seltavik","boots","afterimage_army","Smokewalker's Last Steps","Afterimage Army",
                "Each Shadow Step leaves a shadow that keeps firing at your enemies for 4 s",
                "at 60% of your basic damage. Up to 3 at once."),
            E("seltavik","ring","detonate","Deadshot's Ember Eye","Detonate",
                "Critical hits on burning enemies detonate the burn for twice its remaining damage,",
                "and the burn jumps to the nearest enemy."),
            // ------------------------- Automaton Angela --------------------------
            E("angela","staff","living_storm","Skyfather's Spire","Living Storm",
                "Crown of the Storm becomes a storm that follows you for 10 s. While it lasts, every skill you cast",
                "calls a lightning strike on a nearby enemy (120% spell power), and Static Field arcs to 6 enemies."),
            E("angela","focus","rewritten_sky","The Last Library","Rewritten Sky",
                "Arcane Nova replays your last 3 skills in a full ring around you at 70% power",
                "(Ball Lightning, Static Field and Crown of the Storm)."),
            E("angela","hood","overcharge","Crown of the Tempest Mind","Overcharge",
                "Every 300 Arcane Power you spend turns your next Ball Lightning into a Ball Storm",
                "that strikes everything near it for 6 s, then bursts for 500% spell power."),
            E("angela","armor","absolute_zero","Mantle of the Frozen Star","Absolute Zero",
                "Blink freezes every enemy within 300 units of where you left for 2 s (bosses are chilled).",
                "Frozen enemies take 50% more lightning damage."),
            E("angela","gloves","forked_fate","Hands of the Tempest","Forked Fate",
                "Your lightning forks to 2 more enemies (50% damage),",
                "and every fork takes 0.1 s off your skill cooldowns."),
            E("angela","amulet","calm_center","Eye of the Hurricane","Calm Center",
                "While no enemy is within 200 units, your damage is 40% higher. When one steps inside,",
                "a gust throws back and freezes nearby enemies for 1 s (8 s cooldown)."),
            // ----------------------------- Paladin ---------------------------------
            E("paladin","energy_hammer","second_sun","Sunforge, Hammer of the First Light","Second Sun",
                "Darius Protocol raises a second sun. While it lasts, every hammer strike calls a sunbeam on its",
                "target (80% attack damage). Judgment Core brings the sun down for 1200% attack damage across a wide area."),
            E("paladin","aegis_shield","living_fortress","Aegis of the Undying Citadel","Living Fortress",
                "Protective Field lasts while you have Conviction (8 per second) and reflects the damage it",
                "blocks as radiant bolts. Hammer strikes inside it restore 5 Conviction."),
            E("paladin","oath_visor","verdict","Halo of the Final Judge","Verdict",
                "Your hits execute non-boss enemies below 20% life and restore 10 Conviction.",
                "Bosses below 20% life take 30% more damage."),
            E("paladin","sanctum_plate","martyrs_light","Sanctum of the Living Saint","Martyr's Light",
                "20% of the damage you take is stored as light.",
                "Aegis Rush fires it as a piercing beam for 300% of the stored amount."),
            E("paladin","oath_gauntlets","returning_light","Hands of Heaven","Returning Light",
                "Holy Launcher's bolt flies back to you, hitting enemies again (70%),",
                "and leaves consecrated ground along its path."),
            E("paladin","reactor_belt","endless_conviction","Heart of the Sunforge","Endless Conviction",
                "During Darius Protocol, your skills cost no Conviction",
                "and cool down 3 times faster."),
            // -------------------------- Max Plasma Lyra ----------------------------
            E("lyra","blaster","raid_beam","GG, the Final Boss Blaster","Raid Beam",
                "Holding your basic attack ramps its damage from 50% to 300% over 3 s.",
                "At full ramp, every shot also fires two piercing side beams."),
            E("lyra","mech_reactor","titan_mode","Titan Heart Reactor","Titan Mode",
                "While you keep hitting enemies, your mech never runs out: each hit adds 0.2 s (up to 30 s).",
                "Overdrive Barrage can be recast every 3 s."),
            E("lyra","headset","going_viral","Crown of a Million Viewers","Going Viral",
                "Each kill adds a viewer (up to 100), each worth 0.5% damage. At 100 you go Hype: +50% attack",
                "speed for 10 s, then the count resets. Taking a hit loses 10 viewers."),
            E("lyra","tech_jacket","the_swarm","Swarmqueen Hoodie","The Swarm",
                "You can have 12 drones out at once, and every drone fires a plasma bolt",
                "at a nearby enemy each second (30% attack power)."),
            E("lyra","jet_boots","boost_combo","Starboost Rockets","Boost Combo",
                "Jet Dash holds 3 charges and releases a plasma ring (90% attack power).",
                "Dashing through an enemy refunds a charge."),
            E("lyra","neural_link","co_op_mode","Second Pilot Link","Co-op Mode",
                "A hologram of Lyra fights beside you, copying your basic attacks and Drone Bomb",
                "at 50% damage, and pilots a small mech of her own while you do."),
            // ------------------------------ Codebreaker ----------------------------
            E("codebreaker","baton","root_granted","The Master Key","Root Granted",
                "Connected strikes have a 10% chance to Breach the target for 4 s: it takes 40% more damage and non-bosses",
                "can't attack. Breaching an elite gives 25 Sync. Kernel Panic strikes every Breached enemy on screen (250% attack damage)."),
            E("codebreaker","counter_bracer","total_rollback","Ctrl+Z Bracer","Total Rollback",
                "Once every 30 s, a hit that would drop you below 30% life rewinds you 3 s: your life, position",
                "and cooldowns return to what they were, and nearby enemies are stunned for 2 s."),
            E("codebreaker","hood","god_mode","Hood of the Ghost Admin","God Mode",
                "After 5 successful counters within 10 s, you enter God Mode for 6 s:",
                "you take no damage, deal 50% more, and every hit grants counter Sync."),
            E("codebreaker","armor","chain_exploit","Exploit Chain Armor","Chain Exploit",
                "Hitting an enemy with a different move than last time adds an Exploit (up to 5).",
                "At 5 it crashes: 600% attack damage, stunning enemies around it."),
            E("codebreaker","gloves","botnet","Botnet Gauntlets","Botnet",
                "Enemies near you when you counter are infected for 6 s: they stop attacking you",
                "and strike other enemies each second (80% attack damage)."),
            E("codebreaker","amulet","panic_loop","Kernel Heart","Panic Loop",
                "Each Kernel Panic beat that hits refunds 20 Sync.",
                "If all four beats connect, the combo loops once more at 150% damage."),
        };

        /// <summary>
        /// Linear scan that returns the first row whose hero and kind both match, or null when none
        /// does. Kind alone is not enough because several heroes share kinds such as "hood",
        /// "armor" and "ring". Example: ("angela", "hood") gives Clear Sky, ("seltavik", "hood")
        /// gives Hunter's Smoke, and ("angela", "bow") gives null.
        /// </summary>
        public static Entry Legendary(string hero, string kind)
        {
            return Legendaries.Find((Entry e) => e.hero == hero && e.kind == kind);
        }

        /// <summary>
        /// Looks up by id alone, so Transcendent ids must stay distinct across all heroes. The
        /// first match wins, and an unknown or empty id yields null.
        /// </summary>
        public static Entry Transcendent(string id)
        {
            return Transcendents.Find((Entry e) => e.id == id);
        }

        /// <summary>
        /// FindAll always returns a new list, empty for an unknown hero, which MakeTranscendent
        /// checks before picking. In the current table each of the five heroes has six rows.
        /// </summary>
        public static List<Entry> TranscendentsFor(string hero)
        {
            return Transcendents.FindAll((Entry e) => e.hero == hero);
        }

        /// <summary>
        /// The only uniqueness test here that tolerates null. Rarity alone is not enough: a
        /// rarity-6 item with an empty unique id counts as ordinary.
        /// </summary>
        public static bool IsUnique(Item item)
        {
            return item != null && item.rarity >= 6 && !string.IsNullOrEmpty(item.unique);
        }

        /// <summary>
        /// Splits equipment into the two groups that each allow one Transcendent. Any other slot
        /// string, including null, falls into the armor-and-jewelry group.
        /// </summary>
        public static bool WeaponSlot(string slot)
        {
            return slot == "weapon" || slot == "offhand";
        }

        // One Transcendent among weapon and offhand, and one among all other slots.
        public static string LimitText(Item item)
        {
            // Reads item.slot, so item must not be null; the two messages follow the same grouping
            // that Conflict tests.
            return WeaponSlot(item.slot) ? "One Transcendent weapon or offhand at a time" : "One Transcendent armor or jewelry piece at a time";
        }

        // Returns the conflicting equipped item, or null when the item may go in this slot.
        public static Item Conflict(IDictionary<string, Item> equipped, Item item, string slot)
        {
            // Ordinary items never clash, so null also means "no restriction" for them.
            if (!IsUnique(item)) { return null; }
            // The dictionary key is the slot an item is worn in, while the group test below uses
            // each item's own slot field.
            foreach (KeyValuePair<string, Item> it in equipped)
            {
                // Three exclusions apply. The target slot is skipped because its occupant would be
                // swapped out. The item's own uid is skipped, so moving a unique that is already
                // worn does not clash with itself. Non-unique items are ignored. Whatever remains
                // clashes only if its group matches the new item's group. Example: a worn unique
                // whose slot is "amulet" blocks a unique whose slot is "ring", but not one whose
                // slot is "weapon".
                if (it.Key != slot && it.Value.uid != item.uid
                        && IsUnique(it.Value) && WeaponSlot(it.Value.slot) == WeaponSlot(item.slot))
                {
                    // The first clash found is returned; when there are several, which one depends
                    // on the dictionary's enumeration order.
                    return it.Value;
                }
            }
            // Reached when no other unique shares the group, including when equipped is empty.
            return null;
        }

        /// <summary>
        /// Chooses which catalogue row describes an item's perk, in an order that matters. The
        /// unique test comes first, so a Transcendent that also carries a setId still shows its
        /// unique perk. item must not be null.
        /// </summary>
        public static Entry PerkEntry(Item item, string hero)
        {
            // Same test as IsUnique. An id missing from the table returns null here rather than
            // falling through to a Legendary.
            if (item.rarity >= 6 && !string.IsNullOrEmpty(item.unique)) { return Transcendent(item.unique); }
            // Set pieces, including those CampaignMythic builds, carry no Legendary affix, so they
            // stop here with null.
            if (!string.IsNullOrEmpty(item.setId)) { return null; }
            // A non-empty perkClass overrides the hero argument, so the affix follows the item
            // rather than the viewer. Example: a "bow" with empty perkClass viewed as "seltavik"
            // gives Kindling Draw; the same bow with perkClass "angela" gives null, because there
            // is no ("angela", "bow") row.
            return Legendary(string.IsNullOrEmpty(item.perkClass) ? hero : item.perkClass, item.kind);
        }

        // ------------------------------------------------------------ item factories
        public static Item MakeTranscendent(string hero, System.Random rng)
        {
            // Only this hero's rows are candidates, so the kind handed to ItemCatalog.Make below
            // comes from that hero's own rows.
            List<Entry> list = TranscendentsFor(hero);
            // For a hero with no rows, no item is made and the caller receives null.
            if (list.Count == 0) { return null; }
            // Uniform pick from the caller's generator. Next(n) returns 0 to n-1, so with six rows
            // each is chosen with probability 1/6, and a seeded rng repeats the same choice.
            Entry perk = list[rng.Next(list.Count)];
            // The last two arguments sit in the positions where CampaignMythic passes itemLevel
            // and playerLevel; here both are fixed at 30.
            Item it = ItemCatalog.Make(perk.kind, 4, false, hero, 30, 30);
            // Set after Make, overriding the rarity it assigned; 6 is the threshold that IsUnique
            // and PerkEntry test for.
            it.rarity = 6;
            // Storing the row id lets PerkEntry and Transcendent find this row again from the
            // item.
            it.unique = perk.id;
            // Replaces the name from Make with the row's display name.
            it.name = perk.name;
            return it;
        }

        // Campaign mythics are set pieces of a random set of this hero.
        public static Item CampaignMythic(string kind, string hero, int itemLevel, int playerLevel)
        {
            // If the hero has no sets, the result is a plain item of the requested kind, built
            // with 3 rather than 4 as the second argument and with no setId.
            List<Dictionary<string, object>> sets = EndgameLoot.SetsFor(hero);
            if (sets.Count == 0) { return ItemCatalog.Make(kind, 3, false, hero, itemLevel, playerLevel); }
            // A kind whose catalogue slot is not a set slot is swapped for one that is, so the
            // returned piece can carry a set.
            if (!EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot))
            {
                // Special pieces are neutral: drop a random set slot of this hero instead.
                List<string> setSlots = new List<string>();
                // Candidates are the hero's loot kinds, filtered by the same set-slot test applied
                // to each kind's catalogue slot.
                foreach (string k in ItemCatalog.LootKinds(hero)) { if (EndgameLoot.SetSlot(ItemCatalog.Types[k].slot)) { setSlots.Add(k); } }
                // The integer overload of UnityEngine.Random.Range excludes its upper bound, so
                // indexes 0 to Count-1 can come out. This draws from Unity's shared generator,
                // unlike MakeTranscendent's rng.
                kind = setSlots[UnityEngine.Random.Range(0, setSlots.Count)];
            }
            // The set is picked uniformly from the hero's sets, independently of the kind chosen
            // above.
            Dictionary<string, object> set = sets[UnityEngine.Random.Range(0, sets.Count)];
            Item it = ItemCatalog.Make(kind, 4, false, hero, itemLevel, playerLevel);
            // A non-empty setId makes PerkEntry return null for this item, so campaign mythics
            // carry a set instead of a Legendary affix.
            it.setId = J.S(set, "id", "");
            // The display name is the set's name, then " / ", then the catalogue type's name for
            // the final kind, which may be the substituted one.
            it.name = J.S(set, "name", "") + " / " + ItemCatalog.Types[kind].name;
            return it;
        }
    }
}
