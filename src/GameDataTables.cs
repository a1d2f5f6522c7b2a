/*
 * Keeps the game's fixed lookup data in static read-only tables: hero classes, foe profiles, stage
 * and boss names, and a few small formulas for XP, fodder counts and shot colour. The tables are
 * shared by reference, so `readonly` keeps each field pointing at the same array or dictionary,
 * but their contents can still be changed. Foe profiles are built through the positional helper P
 * and read back by kind through Profile and IsMiniBoss. OverclockActive reads the hero's saved
 * level through the lenient J readers, so a hero with no saved loadout counts as level 1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    // Fixed game tables: hero classes, foe profiles, stages and the XP curve.
    public static class GameData
    {
        /// <summary>
        /// Strength, dexterity, intelligence, vitality: the order of HeroClass.baseAttributes and
        /// growth.
        /// </summary>
        public static readonly string[] AttributeKeys = { "strength", "dexterity", "intelligence", "vitality" };
        /// <summary>
        /// Level at which each of the five skill slots unlocks; slot 4 is the ultimate.
        /// </summary>
        public static readonly int[] SkillLevels = { 2, 4, 6, 8, 10 };

        /// <summary>
        /// StageNames, BossNames and StageArt are parallel arrays of six entries, read by the same
        /// stage index. Adding a stage means adding an entry to all three, or a lookup at the new
        /// index fails in the shorter array.
        /// </summary>
        public static readonly string[] StageNames = { "Comic-Con", "Sweatbox", "Purge Route", "Arcade Crown", "Build Farm", "Inferno Protocol" };
        /// <summary>
        /// Several boss names match the display name of a Profiles entry. For example, index 1 "THE
        /// ARCHITECT" is the name given to the "architect" profile, and index 3 "THE CODEBREAKER"
        /// is the name given to the "codebreaker" profile.
        /// </summary>
        public static readonly string[] BossNames = { "THE ASHEN WARDEN", "THE ARCHITECT", "PURGE MARSHAL", "THE CODEBREAKER", "BUILD OVERSEER", "CHAOS, THE SOVEREIGN" };
        /// <summary>
        /// Stage card backdrops; empty uses the title art.
        /// </summary>
        public static readonly string[] StageArt = { "", "", "", "", "", "" };

        /// <summary>
        /// Each dictionary key equals its record's key field, and ProjectileTint looks heroes up by
        /// that key. The skills, costs and cooldowns arrays have five entries at matching indexes,
        /// and index 4 is the ultimate with cost 50. skillCopy has six entries, one more than
        /// skills. baseAttributes and growth follow AttributeKeys order, and in every class the
        /// largest base value and the growth of 3 sit at primaryAttribute. For example, NightFire
        /// has 50 base and 3 growth at index 1, dexterity. Classes that set attack also set
        /// usesAttack; the two that set spell set neither.
        /// </summary>
        public static readonly Dictionary<string, HeroClass> Classes = new Dictionary<string, HeroClass>
        {
            ["seltavik"] = new HeroClass
            {
                key = "seltavik", name = "NightFire", role = "Fire Archer", tag = "Ranged • Burn • Precision",
                description = "A fire archer who marks, burns and outpaces the Bleed from range.",
                resource = "FOCUS", health = 230, attack = 24, speed = 285, armor = 2, crit = .08f, critDamage = 1.6f,
                rate = .42f, regen = 6, onHit = 5, primaryScale = 1,
                skills = new[] { "Searing Shot", "Arrow Rain", "Evade", "Snare Trap", "Phoenix Ascendant" },
                costs = new float[] { 15, 25, 10, 25, 50 }, cooldowns = new float[] { 4, 8, 5, 10, 40 },
                skillCopy = new[] {
                    "Fire arrows that mark their target. Marks stack to three.",
                    "A piercing fire arrow that burns what it passes.",
                    "Rain arrows over an area, burning groups.",
                    "Roll clear in your movement direction.",
                    "Lay a fire trap that bursts when foes cross it.",
                    "Launch a phoenix that sets every arrow alight. Recast to detonate the burn." },
                accent = V.Hex("ff7a2a"), baseAttributes = new[] { 20, 50, 15, 25 }, growth = new[] { 1, 3, 1, 2 },
                primaryAttribute = "dexterity", usesAttack = true
            },
            ["angela"] = new HeroClass
            {
                key = "angela", name = "Lightstorm", role = "Storm Mage", tag = "Ranged • Lightning • Frost",
                description = "A storm mage who chains lightning, bends gravity and freezes the field.",
                resource = "ARCANE POWER", health = 210, spell = 26, speed = 270, armor = 1, crit = .06f, critDamage = 1.55f,
                rate = .46f, regen = 7, onHit = 4, primaryScale = 1,
                skills = new[] { "Chain Lightning", "Arcane Surge", "Blink", "Storm Cell", "Crown of the Storm" },
                costs = new float[] { 15, 25, 10, 30, 50 }, cooldowns = new float[] { 4, 8, 6, 12, 40 },
                skillCopy = new[] {
                    "Arcane bolts from the staff.",
                    "Lightning jumps between visible enemies.",
                    "Lightning strikes around you and grants a brief ward.",
                    "Blink a short distance toward your aim.",
                    "Place a storm cell that arcs lightning to nearby enemies.",
                    "A storm crown arcs to nearby targets. Recast to discharge at your aim." },
                accent = V.Hex("8fb8ff"), baseAttributes = new[] { 12, 18, 50, 20 }, growth = new[] { 1, 1, 3, 2 },
                primaryAttribute = "intelligence"
            },
            ["lyra"] = new HeroClass
            {
                key = "lyra", name = "Lyra", role = "Guardian Engineer", tag = "Ranged • Drones • Mech",
                description = "A guardian engineer who fights with plasma, drones and a deployable mech.",
                resource = "BATTERY", health = 240, spell = 23, speed = 275, armor = 3, crit = .06f, critDamage = 1.5f,
                rate = .44f, regen = 6, onHit = 5, primaryScale = 1,
                skills = new[] { "Plasma Spread", "Drone Swarm", "Jet Dash", "Defense Field", "Guardian Mech" },
                costs = new float[] { 15, 25, 10, 30, 50 }, cooldowns = new float[] { 4, 9, 5, 12, 45 },
                skillCopy = new[] {
                    "Plasma bolts from the arm cannon.",
                    "Plasma bolts spread across a pack.",
                    "Deploy drones that detonate on nearby enemies.",
                    "Jet a short distance in your movement direction.",
                    "Raise a field that reduces incoming damage.",
                    "Deploy the Guardian mech. Its cannon replaces your basic attack." },
                accent = V.Hex("4fd6c8"), baseAttributes = new[] { 16, 22, 48, 24 }, growth = new[] { 1, 1, 3, 2 },
                primaryAttribute = "intelligence"
            },
            ["paladin"] = new HeroClass
            {
                key = "paladin", name = "Darius", role = "Tech Paladin", tag = "Melee • Holy Tech • Defense",
                description = "A tech paladin who holds the line with hammer, field and holy launcher.",
                resource = "CONVICTION", health = 320, attack = 28, speed = 255, armor = 5, crit = .05f, critDamage = 1.5f,
                rate = .55f, regen = 3, onHit = 5, primaryScale = 1,
                skills = new[] { "Righteous Strike", "Protective Field", "Aegis Rush", "Holy Launcher", "Darius Protocol" },
                costs = new float[] { 15, 25, 10, 30, 50 }, cooldowns = new float[] { 5, 10, 6, 10, 45 },
                skillCopy = new[] {
                    "A three-strike hammer combo.",
                    "Radiant smites fall on nearby foes.",
                    "A field that reduces incoming damage.",
                    "Rush forward behind your shield.",
                    "Fire piercing holy bolts in a fan.",
                    "Enter powered armor. Recast for a Judgment Core blast." },
                accent = V.Hex("f1c26d"), baseAttributes = new[] { 50, 16, 14, 32 }, growth = new[] { 3, 1, 2, 2 },
                primaryAttribute = "strength", usesAttack = true, melee = true
            },
            ["codebreaker"] = new HeroClass
            {
                key = "codebreaker", name = "Codebreaker", role = "Code Duelist", tag = "Melee • Parry • Rollback",
                description = "A baton duelist who parries, locks foes down and rolls back mistakes.",
                resource = "SYNC", health = 260, attack = 25, speed = 290, armor = 3, crit = .1f, critDamage = 1.6f,
                rate = .38f, regen = 4, onHit = 6, primaryScale = 1,
                skills = new[] { "Packet Cutter", "Backdoor Guard", "Rollback Rush", "Firewall Lock", "Kernel Breach" },
                costs = new float[] { 15, 20, 10, 30, 50 }, cooldowns = new float[] { 4, 7, 5, 12, 40 },
                skillCopy = new[] {
                    "A baton combo; the third strike hits harder.",
                    "A fast cutting strike.",
                    "A directional parry that builds Sync.",
                    "Rush back along your recent path.",
                    "Lock nearby foes in place.",
                    "Overload the kernel around you. Recast to release it." },
                accent = V.Hex("7dffb0"), baseAttributes = new[] { 22, 48, 18, 26 }, growth = new[] { 1, 3, 1, 2 },
                primaryAttribute = "dexterity", usesAttack = true
            }
        };

        /// <summary>
        /// Arguments to P are positional: display name, sprite, role, hp, speed, reach, windup,
        /// damage, armor, xp, ranged. Wolf therefore has 70 hp, speed 190, reach 95, a 0.45 windup,
        /// 16 damage, no armor and 5 xp, and it is melee. Ranged kinds here use reach 380 to 520.
        /// Sprite and role strings can be shared: two kinds use the "ritualist" sprite, and
        /// identity_echo uses the hero key "seltavik" as its sprite.
        /// </summary>
        public static readonly Dictionary<string, FoeProfile> Profiles = new Dictionary<string, FoeProfile>
        {
            ["wolf"] = P("WOLF", "wolf", "wolf", 70, 190, 95, .45f, 16, 0, 5, false),
            ["fox_mage"] = P("FOX MAGE", "fox_mage", "fox", 60, 120, 380, .7f, 17, 0, 6, true),
            ["bear"] = P("BEAR", "bear", "bear", 260, 130, 120, .75f, 28, 2, 14, false),
            ["bleed_gamer"] = P("BLEED GAMER", "bleed_gamer", "gamer", 90, 150, 100, .5f, 14, 0, 5, false),
            ["bleed_enforcer"] = P("BLEED ENFORCER", "bleed_enforcer", "enforcer", 150, 120, 115, .6f, 20, 2, 8, false),
            ["bleed_trooper"] = P("BLEED TROOPER", "bleed_trooper", "trooper", 110, 120, 420, .6f, 15, 1, 7, true),
            ["masked_usher"] = P("MASKED USHER", "masked_usher", "shield", 140, 130, 105, .55f, 16, 1, 6, false),
            ["sigil_scribe"] = P("SIGIL SCRIBE", "ritualist", "sigils", 100, 110, 420, .8f, 18, 0, 7, true),
            ["courier"] = P("COURIER", "courier", "rush", 100, 175, 110, .5f, 15, 0, 6, false),
            ["operative"] = P("OPERATIVE", "operative", "skirmish", 140, 140, 400, .55f, 16, 1, 7, true),
            ["arcade_brawler"] = P("ARCADE BRAWLER", "arcade_brawler", "gamer", 150, 150, 105, .5f, 18, 1, 7, false),
            ["corporate_enforcer"] = P("CORPORATE ENFORCER", "corporate_enforcer", "enforcer", 240, 115, 115, .6f, 22, 3, 11, false),
            ["fanatic_bear"] = P("FANATIC BEAR", "fanatic_bear", "fanatic", 300, 125, 120, .7f, 26, 2, 14, false),
            ["patchwork_fighter"] = P("PATCHWORK FIGHTER", "patchwork_fighter", "shock", 220, 135, 110, .55f, 22, 3, 10, false),
            ["patchforge_sentry"] = P("PATCHFORGE SENTRY", "patchforge_sentry", "shield", 260, 105, 110, .65f, 24, 4, 12, false),
            ["broadcast_drone"] = P("BROADCAST DRONE", "broadcast_drone", "broadcast", 110, 130, 400, .75f, 16, 0, 7, true),
            ["forge_crawler"] = P("FORGE CRAWLER", "forge_crawler", "crawler", 200, 140, 110, .6f, 20, 3, 9, false),
            ["relay_marksman"] = P("RELAY MARKSMAN", "relay_marksman", "precision", 120, 115, 520, .8f, 22, 0, 8, true),
            ["purge_hound"] = P("PURGE HOUND", "purge_hound", "hound", 120, 200, 110, .5f, 18, 1, 7, false),
            ["hollow_echo"] = P("HOLLOW ECHO", "hollow_echo", "echo", 180, 125, 420, .65f, 18, 1, 9, true),
            ["static_channeler"] = P("STATIC CHANNELER", "static_channeler", "spread", 130, 115, 400, .7f, 15, 0, 8, true),
            ["binding_technician"] = P("BINDING TECHNICIAN", "binding_technician", "support", 170, 115, 380, .7f, 15, 2, 9, true),
            ["anchor_cultist"] = P("ANCHOR CULTIST", "ritualist", "anchors", 170, 115, 420, .8f, 20, 1, 9, true),
            ["reality_shard"] = P("REALITY SHARD", "reality_shard", "shard", 190, 120, 420, .8f, 22, 2, 10, true),
            // A stationary objective: it never moves.
            ["signal_relay"] = P("SIGNAL RELAY", "signal_relay", "relay", 420, 0, 460, 1.1f, 14, 4, 10, true),
            // The hero's hostile double; it fires NightFire's arrows.
            ["identity_echo"] = P("IDENTITY ECHO", "seltavik", "identity_echo", 1100, 160, 420, .6f, 20, 3, 120, true),
            ["ranked_tyrant"] = P("RANKED TYRANT", "ranked_tyrant", "miniboss_melee", 2200, 140, 130, .7f, 30, 5, 240, false),
            ["stream_sniper"] = P("STREAM SNIPER", "stream_sniper", "miniboss_ranged", 1800, 135, 520, .75f, 26, 3, 240, true),
            ["prize_maw"] = P("PRIZE MAW", "prize_maw", "miniboss_melee", 2400, 120, 140, .8f, 32, 6, 240, false),
            ["acquisition_warden"] = P("ACQUISITION WARDEN", "acquisition_warden", "miniboss_ranged", 2300, 125, 480, .75f, 28, 5, 240, true),
            ["boardroom_reaper"] = P("BOARDROOM REAPER", "boardroom_reaper", "miniboss_melee", 2500, 145, 140, .7f, 34, 5, 240, false),
            ["patchwork_titan"] = P("PATCHWORK TITAN", "patchwork_titan", "titan", 3400, 95, 160, .9f, 30, 6, 900, false),
            ["architect"] = P("THE ARCHITECT", "architect", "architect", 6000, 110, 460, .8f, 37, 6, 1500, true),
            ["purge_marshal"] = P("PURGE MARSHAL", "purge_marshal", "marshal", 2900, 130, 420, .8f, 28, 5, 1000, true),
            ["codebreaker"] = P("THE CODEBREAKER", "codebreaker", "codebreaker", 3100, 180, 120, .55f, 26, 4, 1100, false),
            ["build_overseer"] = P("BUILD OVERSEER", "build_overseer", "overseer", 4000, 100, 300, .9f, 32, 7, 1200, false),
            ["carnage"] = P("CARNAGE", "carnage_dragon", "carnage", 6000, 140, 180, .8f, 38, 8, 2000, false)
        };

        /// <summary>
        /// Lists the five kinds whose role is miniboss_melee or miniboss_ranged, each worth 240 xp.
        /// Stage bosses such as "architect", and "patchwork_titan", are not in this set, so
        /// IsMiniBoss is false for them.
        /// </summary>
        static readonly HashSet<string> MiniBosses = new HashSet<string> { "ranked_tyrant", "stream_sniper", "prize_maw", "acquisition_warden", "boardroom_reaper" };

        /// <summary>
        /// Every float parameter accepts any numeric literal. Swapping two neighbours such as speed
        /// and reach, or damage and armor, still compiles, so the order must be checked by hand
        /// against this signature.
        /// </summary>
        static FoeProfile P(string name, string sprite, string role, float hp, float speed, float reach, float windup, float damage, float armor, int xp, bool ranged)
        {
            return new FoeProfile { name = name, sprite = sprite, role = role, hp = hp, speed = speed, reach = reach, windup = windup, damage = damage, armor = armor, xp = xp, ranged = ranged };
        }

        /// <summary>
        /// Reads through the dictionary indexer, so an unknown kind throws KeyNotFoundException and
        /// a null kind throws ArgumentNullException instead of giving a default. Use
        /// Profiles.TryGetValue where the kind may be absent.
        /// </summary>
        public static FoeProfile Profile(string kind) => Profiles[kind];
        /// <summary>
        /// The null check short-circuits before the set lookup. A null or unlisted kind gives
        /// false.
        /// </summary>
        public static bool IsMiniBoss(string kind) => kind != null && MiniBosses.Contains(kind);

        /// <summary>
        /// XP to go from level to level + 1: 80 at level 1, then 50 more per level.
        /// </summary>
        public static int XpNeeded(int level) => 30 + 50 * level;
        /// <summary>
        /// 1.4 for levels 1–3, 1.25 for levels 4–5, none from level 6.
        /// </summary>
        public static float OpeningXpMultiplier(int level) => level <= 3 ? 1.4f : level <= 5 ? 1.25f : 1f;
        /// <summary>
        /// Extra fodder for a combat beat: one per three roster kinds (one to three), plus one
        /// from stage 2 on.
        /// </summary>
        public static int CampaignFodderCount(int kindCount, int stage) => Mathf.Clamp(kindCount / 3, 1, 3) + (stage >= 2 ? 1 : 0);

        /// <summary>
        /// Overclock is the level-30 track: the hero's saved level is at the cap and the hero may
        /// enter the endgame.
        /// </summary>
        public static bool OverclockActive(string hero) =>
            J.I(J.Obj(Prefs.loadouts, hero), "level", 1) >= 30 && CampaignProgression.CanAccessEndgame(hero);

        /// <summary>
        /// Hero shots take the class accent; hostile shots share one warning colour.
        /// </summary>
        public static Color ProjectileTint(string source, int variant, bool hostile)
        {
            HeroClass hero;
            // Only a friendly shot whose source is a Classes key takes that class's accent. For
            // example, source "angela" gives the colour of hex 8fb8ff. The variant argument does
            // not affect the result.
            if (!hostile && source != null && Classes.TryGetValue(source, out hero)) return hero.accent;
            // A hostile shot gets hex ff5b3a whatever its source, so even a hostile shot with
            // source "seltavik" is drawn in the warning colour. A friendly shot with a null or
            // unknown source is white.
            return hostile ? V.Hex("ff5b3a") : Color.white;
        }
    }
}
