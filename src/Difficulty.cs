/*
 * Maps difficulty indexes 0 to 3 to incoming damage, XP and death penalties, and resolves which
 * index applies: normally CampaignProgression decides per hero, while in the endgame preview the
 * stored Prefs.difficulty is used with Inferno allowed. Migrate and RefreshUnlock write the
 * resolved choice back into Prefs. EndgamePreview swaps every mutable public static Prefs field
 * for a separate profile file; Begin must run first, and Exit saves that profile and restores the
 * snapshot. While it is active, enemy kinds and names are masked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
    // ---------------------------------------------------------------
    // Difficulty setting: Easy | Normal | Hard | Inferno.
    // Inferno is only offered once it has been unlocked for the hero.
    // ---------------------------------------------------------------
    public static class Difficulty
    {
        public const int Easy = 0, Normal = 1, Hard = 2, Inferno = 3;
        public static readonly string[] Names = { "Easy", "Normal", "Hard", "Inferno" };
        /// <summary>
        /// Reads the chosen hero's original-campaign completion, not the stored
        /// Prefs.infernoUnlocked flag.
        /// </summary>
        public static bool InfernoUnlocked => CampaignProgression.OriginalComplete(Prefs.chosenClass);
        /// <summary>
        /// In the preview the hero argument is ignored and the stored choice is clamped to 0..3;
        /// otherwise the campaign decides per hero.
        /// </summary>
        public static int ForHero(string hero) => EndgamePreview.Active
            ? NormalizeChoice(Prefs.difficulty, true)
            : CampaignProgression.EffectiveDifficulty(hero);
        public static int Current => ForHero(Prefs.chosenClass);
        /// <summary>
        /// The upper bound is Hard unless unlocked; e.g. 3 with unlocked false gives 2, and -1
        /// gives 0.
        /// </summary>
        public static int NormalizeChoice(int value, bool unlocked) =>
            Mathf.Clamp(value, Easy, unlocked ? Inferno : Hard);
        /// <summary>
        /// Current indexes the table directly; e.g. Hard (2) gives 1.25.
        /// </summary>
        public static float DamageMultiplier => new[] { 0.75f, 1f, 1.25f, 1.5f }[Current];
        public static float ExperienceMultiplier(string hero) => ForHero(hero) == Hard ? 1.2f
            : ForHero(hero) == Inferno ? 1.4f : 1f;
        public static float DeathFractionFor(string hero) =>
            ForHero(hero) == Inferno ? 0.2f : 0f;
        public static float DeathFraction => DeathFractionFor(Prefs.chosenClass);
        public static int EnemyLevelBonus => Current == Inferno ? 2 : Current == Hard ? 1 : 0;
        public static bool ShowWaypoints => Current != Inferno;
        /// <summary>
        /// In the preview it cycles all four, so 3 wraps to 0. Otherwise a hero in Inferno or
        /// awaiting legacy review stays pinned to Inferno, and the rest cycle Easy, Normal, Hard;
        /// the input is clamped to Hard first, so 3 also becomes 0.
        /// </summary>
        public static int Cycle(int current)
        {
            if (EndgamePreview.Active) return (Mathf.Clamp(current, Easy, Inferno) + 1) % 4;
            if (CampaignProgression.IsInferno(Prefs.chosenClass) ||
                CampaignProgression.NeedsLegacyReview(Prefs.chosenClass)) return Inferno;
            return (Mathf.Clamp(current, Easy, Hard) + 1) % 3;
        }
        /// <summary>
        /// Out-of-range values clamp, so 7 shows the Inferno text.
        /// </summary>
        public static string Description(int value) => Mathf.Clamp(value, Easy, Inferno) switch
        {
            Easy => "25% less incoming damage. No XP loss on death.",
            Normal => "Standard incoming damage. No XP loss on death.",
            Hard => "25% more incoming damage. 20% more character and Overclock XP. No XP loss on death.",
            _ => "50% more incoming damage; no waypoints. 40% more character and Overclock XP. Death costs 20% of the level XP bar; levels can be lost.",
        };

        public static void RefreshUnlock()
        {
            // The unlock flag only ever turns on here.
            Prefs.infernoUnlocked = Prefs.infernoUnlocked || Prefs.fullCampaignCompleted || Prefs.campaignComplete;
            // Saves older than version 4 with no campaign progression keep their stored choice,
            // only clamped; otherwise, outside the preview, the campaign's effective difficulty
            // overwrites it, and inside the preview it is left alone.
            if (Prefs.loadedVersion < 4 && Prefs.campaignProgression.Count == 0)
            {
                Prefs.difficulty = NormalizeChoice(Prefs.difficulty, Prefs.infernoUnlocked);
            }
            else if (!EndgamePreview.Active) Prefs.difficulty = CampaignProgression.EffectiveDifficulty(Prefs.chosenClass);
        }

        // Migrate a save from an older schema version. Before version 3, a Hard
        // choice moves to Inferno when it is unlocked, and endgame records keyed
        // on tier 2 are re-keyed to tier 3, merging best depth and times.
        public static void Migrate(int version)
        {
            Prefs.infernoUnlocked = Prefs.infernoUnlocked || Prefs.fullCampaignCompleted || Prefs.campaignComplete;
            if (version < 3)
            {
                if (Prefs.difficulty == Hard)
                {
                    Prefs.difficulty = Prefs.infernoUnlocked ? Inferno : Hard;
                }
                // Record keys are colon-separated with the tier as the second segment; e.g. a:2:b
                // becomes a:3:b. Keys are copied first because the loop adds and removes entries.
                var records = J.Obj(Prefs.endgame, "records");
                foreach (var key in new List<string>(records.Keys))
                {
                    var parts = key.Split(':');
                    if (parts.Length < 2 || parts[1] != "2") continue;
                    parts[1] = "3";
                    var migrated = string.Join(":", parts);
                    // Without a tier-3 record the old one moves across unchanged; otherwise they
                    // merge: the greater depth wins, each time keeps the smaller value with a
                    // missing target time counting as float.MaxValue, and keys only the old record
                    // has are copied in.
                    if (!records.TryGetValue(migrated, out var target)) records[migrated] = records[key];
                    else
                    {
                        var oldRecord = J.Obj(records[key]);
                        var record = J.Obj(target);
                        record["depth"] = Mathf.Max(J.I(oldRecord, "depth"), J.I(record, "depth"));
                        var times = J.Obj(record, "times");
                        record["times"] = times;
                        foreach (var time in J.Obj(oldRecord, "times"))
                            times[time.Key] = Mathf.Min(J.Has(times, time.Key) ? J.F(times[time.Key], 0f) : float.MaxValue, J.F(time.Value));
                        foreach (var value in oldRecord) if (!record.ContainsKey(value.Key)) record[value.Key] = value.Value;
                    }
                    records.Remove(key);
                }
            }
            // Runs for every version, so the difficulty is re-resolved even when no migration step
            // applied.
            RefreshUnlock();
        }
    }

    // Runtime endgame preview on a separate profile. Outside it every public
    // gate delegates to the normal policies unchanged.
    public static class EndgamePreview
    {
        public const bool Available = true;
        public static bool Active { get; private set; }
        public static string OriginalPath { get; private set; }
        public static string ProfilePath { get; private set; }
        public static readonly string[] Heroes =
        {
            "seltavik", "angela", "lyra", "paladin"
        };
        /// <summary>
        /// Snapshot of Prefs taken on the first Begin; RestoreOriginal writes it back and clears
        /// it.
        /// </summary>
        private static Dictionary<System.Reflection.FieldInfo, object> original;
        private const int ProfileVersion = 1;

        /// <summary>
        /// Sets are copied and JSON dictionaries and lists are deep-copied by a write and parse
        /// round trip; any other value is returned as the same object.
        /// </summary>
        private static object Clone(object value)
        {
            if (value is HashSet<string> set) return new HashSet<string>(set);
            if (value is Dictionary<string, object> || value is List<object>) return Json.Parse(Json.Write(value));
            return value;
        }

        /// <summary>
        /// Takes every public static Prefs field except constants and readonly ones, cloning
        /// collections so later edits to Prefs leave the snapshot intact.
        /// </summary>
        private static Dictionary<System.Reflection.FieldInfo, object> Capture()
        {
            var saved = new Dictionary<System.Reflection.FieldInfo, object>();
            foreach (var field in typeof(Prefs).GetFields(System.Reflection.BindingFlags.Public |
                     System.Reflection.BindingFlags.Static))
            {
                if (field.IsLiteral || field.IsInitOnly) continue;
                saved[field] = Clone(field.GetValue(null));
            }
            return saved;
        }

        internal static string StateSignature()
        {
            var state = new Dictionary<string, object>();
            foreach (var item in Capture())
                state[item.Key.Name] = item.Value is HashSet<string> values ? new List<string>(values) : item.Value;
            return Json.Write(state);
        }

        private static void NewProfile()
        {
            Prefs.loadouts = new Dictionary<string, object>();
            Prefs.campaignProgression = new Dictionary<string, object>();
            Prefs.seeds = new Dictionary<string, object>();
            Prefs.claimed = new HashSet<string>();
            Prefs.narrative = new Dictionary<string, object>();
            // The version stamp lets Begin tell a current preview profile from one that must be
            // rebuilt.
            Prefs.gateway = new Dictionary<string, object> { ["endgame_preview_version"] = ProfileVersion };
            Prefs.styleWardrobe = new Dictionary<string, object>();
            Prefs.endgame = new Dictionary<string, object>
            {
                ["rank"] = 1, ["xp"] = 0, ["depth"] = 1, ["materials"] = 600
            };
            Prefs.hasRun = true;
            Prefs.stage = 0;
            Prefs.encounter = 0;
            Prefs.difficulty = Difficulty.Normal;
            Prefs.districtMission = Prefs.pendingStory = "";
            Prefs.storyLine = 0;
            Prefs.prologueSeen = false;
            Prefs.overclockUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = true;
            Prefs.infernoUnlocked = true;
            Prefs.loadedVersion = 4;
            Prefs.migrationRefund = 0;
        }

        public static bool Begin(string hero)
        {
            // Unknown heroes return false with nothing changed. Only the first call while inactive
            // sets up the profile: it snapshots Prefs and puts the profile beside the save with
            // _endgame_preview.json replacing the extension, e.g. prefs.dat gives
            // prefs_endgame_preview.json.
            if (System.Array.IndexOf(Heroes, hero) < 0) return false;
            if (!Active)
            {
                original = Capture();
                OriginalPath = Prefs.FilePath;
                ProfilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OriginalPath),
                    System.IO.Path.GetFileNameWithoutExtension(OriginalPath) + "_endgame_preview.json");
                Active = true;
                try
                {
                    // Each field gets a fresh clone so edits to cloned collections during the
                    // preview do not reach the snapshot.
                    foreach (var item in original) item.Key.SetValue(null, Clone(item.Value));
                    Prefs.UseFile(ProfilePath);
                    NewProfile();
                    Prefs.Load();
                    // A loaded file without the current version stamp is replaced by new defaults;
                    // any exception in setup restores the original state and is rethrown.
                    if (J.I(Prefs.gateway, "endgame_preview_version") != ProfileVersion) NewProfile();
                    EndgameEconomy.ResolveInterrupted();
                }
                catch { RestoreOriginal(); throw; }
            }
            // Runs on every accepted call, so a later Begin switches hero inside the same preview
            // profile.
            Prefs.chosenClass = hero;
            Prefs.hasRun = true;
            Prefs.overclockUnlocked = Prefs.fullCampaignCompleted = Prefs.campaignComplete = true;
            Prefs.cinematic = Prefs.guardianComms = false;
            Prefs.pendingStory = Prefs.districtMission = "";
            Prefs.storyLine = 0;
            return true;
        }

        public static void Exit()
        {
            if (!Active) return;
            // The preview profile is saved first; restoration runs even if saving throws, and a
            // call while inactive does nothing.
            try { Prefs.Save(false); }
            finally { RestoreOriginal(); }
        }

        private static void RestoreOriginal()
        {
            // The snapshot objects themselves go back rather than clones, and Apply runs after the
            // file path is switched back.
            if (original != null) foreach (var item in original) item.Key.SetValue(null, item.Value);
            Prefs.UseFile(OriginalPath);
            Active = false;
            original = null;
            Prefs.Apply();
        }

        /// <summary>
        /// Outside the preview the kind passes through; inside, bosses and mini bosses become
        /// ranked_tyrant and the listed named kinds become operative.
        /// </summary>
        public static string SafeEnemyKind(string kind, bool boss) =>
            Active && (boss || GameData.IsMiniBoss(kind)) ? "ranked_tyrant" :
            Active && kind is "architect" or "carnage" or "codebreaker" or
                "patchwork_titan" or "purge_marshal" or "build_overseer" ? "operative" : kind;

        public static string SafeEnemyName(string name, bool boss) =>
            Active ? boss ? "TRAINING GUARDIAN" : DisplayText(name) : name;

        public static string DisplayText(string value)
        {
            // Each term is replaced case-insensitively in list order, longer phrases first, so SAM
            // / THE ASHEN WARDEN is replaced whole before ASHEN WARDEN could match part of it;
            // e.g. Recompiled Warden becomes TRAINING GUARDIAN.
            if (!Active || string.IsNullOrEmpty(value)) return value;
            foreach (var term in new[] {
                "SAM / THE ASHEN WARDEN", "RECOMPILED ARCHITECT", "RECOMPILED TITAN",
                "RECOMPILED MARSHAL", "RECOMPILED WARDEN", "THE ARCHITECT", "PATCHWORK TITAN",
                "PURGE MARSHAL", "BUILD OVERSEER", "RANKED TYRANT", "ACQUISITION WARDEN",
                "BOARDROOM REAPER", "CHOSEN OPERATOR", "CHAOS DIVINITY", "ASHEN WARDEN",
                "CODEBREAKER", "CARNAGE", "KAREN"
            })
                value = System.Text.RegularExpressions.Regex.Replace(value,
                    System.Text.RegularExpressions.Regex.Escape(term),
                    "TRAINING GUARDIAN", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return value;
        }
    }
}
