/*
 * Holds the game's settings, campaign state and account data as static fields and persists them as
 * one JSON save file whose path comes from FilePath. Load chooses the primary file, else a
 * journal-selected fallback, else the .bak copy, then copies known keys into the fields, keeps
 * every other key aside so it can be written back later, migrates older versions and may hold the
 * profile instead of finishing. Save rebuilds the document from the fields and the kept keys,
 * writes it through a temp file and replace, then reports the result to the commitment journal and
 * browser persistence. Two held transactions, the legacy Inferno access migration and the
 * original-route forward conversion, each prepare one exact save text, commit it as the primary
 * and clear their hold only after journal protection and browser coverage are confirmed. While a
 * hold is active, ordinary Save refuses to write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>
    /// Static so every scene shares one copy; Load reassigns the dictionary and set fields with new
    /// objects, so code that kept an earlier reference to loadouts, endgame or similar keeps
    /// reading the old object after a reload.
    /// </summary>
    public static class Prefs
    {
    /// <summary>
    /// Volume levels stored as floats; master is clamped to 0..1 only when Apply pushes it to
    /// AudioListener.volume, so out-of-range values can sit here and in the save file.
    /// </summary>
    public static float master = 0.7f, music = 0.4f, sfx = 0.7f;
    /// <summary>
    /// Saved under snake_case keys such as "screen_flash" and "click_to_move"; Load uses the
    /// current value as the default, so a key missing from the file keeps what is already in
    /// memory.
    /// </summary>
    public static bool fullscreen, infernoUnlocked, numbers = true, screenFlash = true, motionEffects = true, aimAssist = true, cinematic = true, clickToMove = true;
    public static float impactShake = 0.5f, hitstop = 1f;
    /// <summary>
    /// Index into the difficulty table; the legacy Inferno migration writes 3 into both the save
    /// and this field.
    /// </summary>
    public static int difficulty = 1;
    /// <summary>
    /// Shares the array object exposed by Difficulty.Names; readonly only stops reassigning the
    /// field, not editing the array's items.
    /// </summary>
    public static readonly string[] Difficulties = Difficulty.Names;
    /// <summary>
    /// Load falls back to this same class key whenever the saved class is not one of
    /// GameData.Classes.
    /// </summary>
    public static string chosenClass = "seltavik";
    public static bool hasRun;
    /// <summary>
    /// Load clamps stage to 0..5 and encounter to 0 or more, e.g. a saved stage of 9 becomes 5 and
    /// an encounter of -2 becomes 0.
    /// </summary>
    public static int stage, encounter;
    public static bool campaignComplete;
    public static Dictionary<string, object> loadouts = new Dictionary<string, object>();
    public static Dictionary<string, object> seeds = new Dictionary<string, object>();
    public static string districtMission = "";
    /// <summary>
    /// Kept as a set in memory but written as a list, so duplicate entries in a save collapse to
    /// one on load.
    /// </summary>
    public static HashSet<string> claimed = new HashSet<string>();
    public static Dictionary<string, object> narrative = new Dictionary<string, object>();
    public static string pendingStory = "";
    /// <summary>
    /// Every ordinary save writes SaveVersion; loadedVersion is the version read from the file (1
    /// when the key is missing) until Migrate or a completed transaction raises it to SaveVersion.
    /// </summary>
    public const int SaveVersion = 4; public static int loadedVersion = SaveVersion;
    /// <summary>
    /// Transaction id of the primary most recently written or loaded; LastSaveFullyProtected and
    /// BrowserPersistence002.OrdinaryWrite use it to name the exact checkpoint.
    /// </summary>
    static string lastPrimaryTransaction002 = "";
    // Exact profile already journalled/held. This cannot overwrite a different
    // current profile merely because the global Load() race changed it.
    static string legacyProfileHoldPath003 = "";
    /// <summary>
    /// Materials credited by the last Migrate run; reset to 0 at the start of Load and by both
    /// completed held transactions.
    /// </summary>
    public static int migrationRefund;
    public static int storyLine;
    public static bool fullCampaignCompleted;
    public static bool overclockUnlocked;
    public static Dictionary<string, object> endgame = new Dictionary<string, object>();
    public static Dictionary<string, object> gateway = new Dictionary<string, object>();
    public static Dictionary<string, object> styleWardrobe = new Dictionary<string, object>();
    public static Dictionary<string, object> gearAppearance = new Dictionary<string, object>();
    public static Dictionary<string, object> campaignProgression = new Dictionary<string, object>();
    /// <summary>
    /// When set, WriteAtomic returns after writing the temp file, leaving the old primary untouched
    /// and LastSaveSucceeded false.
    /// </summary>
    public static bool testCrashBeforeReplace;
    /// <summary>
    /// When set, a successful primary replace is reported to the journal with
    /// PrimaryCommittedWithoutFinalize instead of ObservePrimarySaved.
    /// </summary>
    public static bool testCrashAfterPrimaryReplace;
    // Opaque unknown fields survive ordinary, save-to-save and class-pick
    // rewrites. Known saved values deliberately replace only their own keys.
    static Dictionary<string, object> opaqueRoot = new Dictionary<string, object>();
    /// <summary>
    /// The FilePath from which opaqueRoot was captured; UnknownRootForSave compares it with the
    /// current path and re-reads when they differ.
    /// </summary>
    static string opaquePath = "";
    /// <summary>
    /// Keys removed from opaqueRoot. A key listed here but not written by BuildSaveData002
    /// disappears from the next save; a key Load reads but missing from this list is copied back
    /// from the old file. The forward-route marker key is not listed, so it is carried along as an
    /// unknown field.
    /// </summary>
    static readonly string[] KnownSaveKeys = {
        "master", "music", "sfx", "fullscreen", "numbers", "screen_flash", "motion_effects",
        "aim_assist", "cinematic", "click_to_move", "impact_shake", "hitstop_amount", "difficulty",
        "class", "has_run", "stage", "encounter", "campaign_completed", "loadout",
        "campaign_seeds", "district_mission", "claimed", "narrative", "pending_story",
        "story_line", "full_campaign_completed", "overclock_unlocked", "endgame", "inferno_unlocked",
        "gear_appearance", "campaign_progression", "gateway", "style_wardrobe", "prologue_seen", "guardian_comms",
        "rumble", "touch_controls", "pc_bindings", "hero_cursors", "cursor_size",
        "save_version", "save_transaction", "save_generation"};
    /// <summary>
    /// Only forwards to Difficulty, so the multiplier follows that class's state rather than the
    /// difficulty field directly.
    /// </summary>
    public static float DamageMultiplier
    {
        get { return Difficulty.DamageMultiplier; }
    }
    public static bool guardianComms = true;
    public static bool rumble = true;
    /// <summary>
    /// Labels by index for touchControls, which Load clamps to 0..2 to stay inside this array.
    /// </summary>
    public static readonly string[] TouchModes = { "AUTO", "ON", "OFF" };
    public static int touchControls;
    public static bool prologueSeen;
    public static Dictionary<string, object> pcBindings = new Dictionary<string, object>();
    public static bool heroCursors = true;
    /// <summary>
    /// Pixel size; Load clamps saved values to 32..64, e.g. 20 becomes 32 and 100 becomes 64.
    /// </summary>
    public static int cursorSize = 48;
    /// <summary>
    /// Null means the default file in persistentDataPath is used.
    /// </summary>
    static string overridePath;
    /// <summary>
    /// Every sibling file (.tmp, .bak, forward pending and archive files) is derived by appending
    /// to this path, and every hold compares its stored path with it, so changing the path
    /// redirects all of them at once.
    /// </summary>
    public static string FilePath
    {
        get
        {
            return overridePath ?? Path.Combine(
                Application.persistentDataPath, "seltavik_save.json");
        }
    }
    public static void UseTestFile()
    {
        UseFile(Path.Combine(Application.persistentDataPath,
            "seltavik_test_save.json"));
    }
    /// <summary>
    /// Refused while browser persistence is in a critical phase. It does not reload; the next Save
    /// notices opaquePath no longer matches and re-reads unknown keys from the new file.
    /// </summary>
    public static void UseFile(string path)
    {
        if (BrowserPersistence002.CriticalBusy)
            throw new InvalidOperationException(
                "The save namespace cannot change during browser commitment/recovery.");
        overridePath = path;
    }
    // Exact primary write/generation result. Callers must call LastSaveSucceeded
    // immediately after Save(); unrelated successful saves reset this value.
    public static bool LastSaveSucceeded { get; private set; }
    // The last failure message reported; no path of the game records one, so it stays empty.
    public static string last_failure_message = "";
    // Browser persistence is asynchronous, so LastSaveSucceeded alone is not a
    // full commitment acknowledgement. It covers both ordinary and forced writes.
    public static bool LastSaveFullyProtected
    {
        get
        {
            // All five conditions must hold: no legacy or forward hold, the primary write
            // succeeded, the journal protects this path and browser persistence covers the last
            // primary transaction. A primary written while browser storage has not yet covered its
            // transaction still reads false.
            return !LegacyProfileWriteHeld003
                   && !ForwardRouteHeld024
                   && LastSaveSucceeded
                   && CampaignCommitmentJournal001.ProtectedFor(FilePath)
                   && BrowserPersistence002.Covers(FilePath,
                          lastPrimaryTransaction002);
        }
    }
    /// <summary>
    /// An empty path means not held; because it compares with FilePath, switching files through
    /// UseFile makes this read false for the other file while the hold on the first path is
    /// remembered.
    /// </summary>
    public static bool LegacyProfileWriteHeld003
    {
        get
        {
            return legacyProfileHoldPath003.Length > 0 &&
                   legacyProfileHoldPath003 == FilePath;
        }
    }
    /// <summary>
    /// Player-facing text; also used as the exception message when held writes or migrations are
    /// refused.
    /// </summary>
    public const string LegacyProfileNotice003 =
        "This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.";
    // Shared commitment journal for active/primary/replica. Held states must be
    // surfaced by the title before a player can present them as recoverable.
    public static string JournalStatus
    {
        get
        {
            // The legacy hold takes precedence over whatever the journal reports for this path.
            return LegacyProfileWriteHeld003
                ? "legacy_profile_held"
                : CampaignCommitmentJournal001.StatusFor(FilePath);
        }
    }
    public static string JournalNotice
    {
        get
        {
            // Mirrors JournalStatus so the status string and its notice come from the same source.
            return LegacyProfileWriteHeld003
                ? LegacyProfileNotice003
                : CampaignCommitmentJournal001.NoticeFor(FilePath);
        }
    }
    /// <summary>
    /// Generation counter; BuildSaveData002 writes this plus one, and it advances only after a
    /// successful primary write or when RememberUnknown reads it from a file. The checked addition
    /// throws at int.MaxValue instead of wrapping.
    /// </summary>
    static int saveGeneration;

    /// <summary>
    /// One fully serialised save with its transaction id and generation, the journal's pending list
    /// from PreparePrimary, and whether the primary replace has happened; shared by the ordinary
    /// browser path, the legacy migration and the forward route.
    /// </summary>
    internal sealed class BrowserPreparedSave002
    {
        internal string path;
        internal string text;
        internal string transaction;
        internal int generation;
        internal List<string> pending;
        internal bool primaryCommitted;
    }

    /// <summary>
    /// Top-level key written into forward candidates that records hero, transaction and source
    /// hash.
    /// </summary>
    const string ForwardMarker024 = "forward_route_transaction024";
    /// <summary>
    /// An in-progress forward conversion: the hero, the exact source document, the converted
    /// candidate and the save that will install it.
    /// </summary>
    internal sealed class ForwardPrepared024
    {
        internal string hero;
        internal Dictionary<string, object> raw;
        internal Dictionary<string, object> candidate;
        internal BrowserPreparedSave002 save;
    }
    /// <summary>
    /// Cached transaction; PrepareForward024 returns it on a retry so a repeated attempt reuses the
    /// same transaction id and text.
    /// </summary>
    static ForwardPrepared024 forwardPrepared024;
    // Exact profile holding a forward route. A missing/check-failed queued file
    // cannot restore the ordinary loader and write the untouched original.
    static string forwardHoldPath024 = "";
    // Exact save whose ordinary loader synchronously detected the pending file.
    // That guard cannot be forgotten until TryForward consumes or clears it.
    static string forwardAttemptHero024 = "";
    /// <summary>
    /// Empty path counts as not held, like the legacy hold check.
    /// </summary>
    public static bool ForwardRouteHeld024
    {
        get { return forwardHoldPath024 == FilePath && forwardHoldPath024.Length > 0; }
    }
    /// <summary>
    /// For a path of "save.json" this gives "save.json.forward-route024.pending"; the temp copy
    /// adds ".tmp".
    /// </summary>
    internal static string ForwardPendingPath024(string path)
    {
        return path + ".forward-route024.pending";
    }
    /// <summary>
    /// Checks the temp name too, because an interruption between writing the temp file and moving
    /// it leaves only the ".tmp" copy.
    /// </summary>
    static bool ForwardPendingExists024()
    {
        return File.Exists(ForwardPendingPath024(FilePath)) ||
               File.Exists(ForwardPendingPath024(FilePath) + ".tmp");
    }
    public const string ForwardRouteNotice024 =
        "The original checkpoint is awaiting its protected forward-route save. Its build, account, choices and earned rewards are retained. No conversion XP or clear was granted. Retry completes the same source-bound transaction before play.";
    /// <summary>
    /// SHA-256 of the UTF-8 bytes as lowercase hex: 32 bytes become 64 characters, which is why the
    /// builder starts with capacity 64.
    /// </summary>
    static string ForwardHash024(string text)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder(64);
            foreach (byte ch in sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)))
                b.Append(ch.ToString("x2"));
            return b.ToString();
        }
    }
    /// <summary>
    /// Normalises the full path so that "C:\Data\A.json" and "c:/data/a.json" hash the same; the
    /// hash ties a pending file to the save location it was written for.
    /// </summary>
    static string ForwardNamespace024(string path)
    {
        return ForwardHash024(Path.GetFullPath(path).Replace('\\', '/').ToLowerInvariant());
    }
    /// <summary>
    /// Returns null for a missing file, a file over 16777216 bytes (16 MiB) or text the journal
    /// does not accept as complete JSON.
    /// </summary>
    static Dictionary<string, object> ReadForwardSource024(string path)
    {
        if (!File.Exists(path) || new FileInfo(path).Length > 16777216L) return null;
        string raw = File.ReadAllText(path);
        if (!CampaignCommitmentJournal001.ForwardCompleteJson024(raw)) return null;
        return J.Obj(Json.Parse(raw));
    }
    /// <summary>
    /// Source choice: the primary when readable, otherwise the journal's fallback choice given the
    /// backup, otherwise the backup itself. The result is cloned so callers can edit it without
    /// touching what was read.
    /// </summary>
    static Dictionary<string, object> SourceForward024()
    {
        Dictionary<string, object> primary = ReadForwardSource024(FilePath);
        Dictionary<string, object> backup = primary == null
            ? ReadForwardSource024(FilePath + ".bak")
            : null;
        Dictionary<string, object> source = primary
            ?? (primary == null
                ? CampaignCommitmentJournal001.SelectFallbackSave(FilePath, backup)
                : null)
            ?? backup;
        return J.Obj(Json.Clone(source));
    }
    /// <summary>
    /// Strict integer read. Missing key returns the fallback; 3 or 3.0 returns 3; -1, 3.5, a string
    /// or a value above int.MaxValue throws, which stops the forward transaction and leaves the
    /// save held.
    /// </summary>
    static int ExactForward024(Dictionary<string, object> d, string key, int fallback = -1)
    {
        if (!J.Has(d, key)) return fallback;
        object raw = J.Get(d, key);
        if (raw is int && (int)raw >= 0) return (int)raw;
        if (raw is double && (double)raw >= 0 && (double)raw <= 2147483647.0 &&
            (double)raw == Math.Truncate((double)raw)) return (int)(double)raw;
        throw new InvalidDataException(
            "The original checkpoint has an invalid " + key + "; unchanged save held.");
    }
    /// <summary>
    /// Gathers the top-level campaign keys into one context, renaming "campaign_seeds" to "seeds";
    /// CampaignProgression.RestoreContext and CandidateForward024 both use this shape.
    /// </summary>
    static Dictionary<string, object> RawContextForward024(Dictionary<string, object> raw)
    {
        return J.Obj(Json.Clone(new Dictionary<string, object> {
            {"stage", J.Get(raw, "stage")}, {"encounter", J.Get(raw, "encounter")},
            {"campaign_completed", J.B(raw, "campaign_completed", false)},
            {"seeds", J.Obj(raw, "campaign_seeds")}, {"claimed", J.Arr(raw, "claimed")},
            {"narrative", J.Obj(raw, "narrative")}, {"pending_story", J.S(raw, "pending_story", "")},
            {"story_line", J.I(raw, "story_line")}, {"district_mission", J.S(raw, "district_mission", "")},
            {"gateway", J.Obj(raw, "gateway")}}));
    }
    /// <summary>
    /// Installs the source's values into the live fields, runs the legacy migration on them and
    /// copies out the resulting progression. The snapshot from CapturePrefs is put back in finally,
    /// so the live fields return to their earlier values even if migration throws.
    /// </summary>
    static Dictionary<string, object> ProgressForward024(Dictionary<string, object> raw)
    {
        Dictionary<FieldInfo, object> previous = CampaignProgression.CapturePrefs();
        try
        {
            campaignProgression = J.Obj(Json.Clone(J.Obj(raw, "campaign_progression")));
            chosenClass = J.S(raw, "class", "");
            hasRun = J.B(raw, "has_run", false);
            loadouts = J.Obj(Json.Clone(J.Obj(raw, "loadout")));
            difficulty = ExactForward024(raw, "difficulty", 1);
            fullCampaignCompleted = J.B(raw, "full_campaign_completed", false);
            infernoUnlocked = J.B(raw, "inferno_unlocked", false);
            CampaignProgression.RestoreContext(RawContextForward024(raw));
            CampaignProgression.MigrateLegacy(ExactForward024(raw, "save_version", 1), GameData.Classes.ContainsKey(chosenClass));
            return J.Obj(Json.Clone(campaignProgression));
        }
        finally
        {
            CampaignProgression.RestorePrefs(previous);
        }
    }
    /// <summary>
    /// Builds the converted save from a source. ReadForwardPendingCopy024 runs it again on the
    /// stored source and compares the written text with the stored candidate, so for the same
    /// source, hero, transaction and fresh seed it must produce identical output; new ids, clocks
    /// or random values here would make every recovery fail.
    /// </summary>
    static Dictionary<string, object> CandidateForward024(Dictionary<string, object> raw, string hero,
                                                          string transaction, int freshSeed = 0)
    {
        // The owner is read only when the hero is a known class; the hero need not be the owner,
        // but the owner must be a known class and the hero's own loadout entry must pass the
        // journal's owned-build check.
        string owner = GameData.Classes.ContainsKey(hero) ? (J.Get(raw, "class") as string) : null;
        bool active = owner != null && GameData.Classes.ContainsKey(owner) &&
                      CampaignCommitmentJournal001.ForwardOwnedBuild024(J.Obj(J.Obj(raw, "loadout"), hero));
        if (!active)
            throw new InvalidDataException("The original checkpoint owner/build is incomplete; no fallback conversion was made.");
        Dictionary<string, object> candidate = J.Obj(Json.Clone(raw));
        Dictionary<string, object> progress = ProgressForward024(raw);
        Dictionary<string, object> rec = J.Obj(J.Obj(progress, "heroes"), hero);
        // Refuses heroes with no record, a committed Inferno run, a legacy review state or an
        // active farming run.
        if (rec.Count == 0 || J.B(rec, "inferno_committed", false) ||
            J.S(rec, "state", "") == "legacy_review" || J.Obj(rec, "farming_run").Count > 0)
            throw new InvalidDataException("Only this character's original campaign can use the original forward transaction.");
        // A missing schema counts as 1; anything other than 1 means the record was already
        // converted or is unknown.
        if (ExactForward024(rec, "normal_route_schema017", 1) != 1)
            throw new InvalidDataException("The prepared source is no longer an original V1 checkpoint.");
        // The owner with an active run uses the top-level context; any other hero uses a clone of
        // its own saved normal record.
        Dictionary<string, object> normal = hero == owner && J.B(raw, "has_run", false) ? RawContextForward024(raw) : J.Obj(Json.Clone(J.Obj(rec, "normal")));
        int stage = ExactForward024(normal, "stage", -1), encounter = ExactForward024(normal, "encounter", -1);
        // Only unfinished stages 0..5 convert, e.g. stage 6, a negative encounter or a completed
        // campaign throws.
        if (stage < 0 || stage > 5 || encounter < 0 || J.B(normal, "campaign_completed", false))
            throw new InvalidDataException("Completed or malformed original context is not an unfinished route conversion.");
        Dictionary<string, object> seedMap = J.Obj(normal, "seeds");
        normal["seeds"] = seedMap;
        // Seeds are keyed by stage number as text, so stage 2 reads seeds["2"]; a missing seed
        // reads as 0.
        int seed = ExactForward024(seedMap, stage.ToString(), 0);
        // Without a saved seed only a run still at encounter 0 can proceed, using the fresh seed
        // supplied by the caller; stage 2 encounter 3 with no seed throws.
        if (seed <= 0)
        {
            if (encounter != 0 || freshSeed <= 0)
                throw new InvalidDataException("A progressed original checkpoint has no exact saved seed; original bytes remain held.");
            seed = freshSeed; seedMap[stage.ToString()] = seed;
        }
        // The context is projected and then checked at schema 2 before the record is marked schema
        // 2.
        Dictionary<string, object> projected = CampaignForwardCarry024.ProjectLegacyContext024(normal, seed, hero);
        CampaignForwardCarry024.ValidateContext024(projected, hero, 2);
        rec["normal"] = projected; rec["normal_route_schema017"] = 2;
        // Records the source hash, version, stage, both encounters, seed and transaction inside
        // the hero's record.
        rec["forward_conversion024"] = new Dictionary<string, object> {
            {"source_sha256", ForwardHash024(Json.Write(raw))},
            {"source_version", ExactForward024(raw, "save_version", 1)},
            {"stage", stage}, {"source_encounter", encounter},
            {"target_encounter", ExactForward024(projected, "encounter", -1)},
            {"seed", seed}, {"transaction", transaction} };
        candidate["campaign_progression"] = progress;
        // Top-level campaign keys are rewritten only when this hero owns the active run; other
        // heroes change only inside campaign_progression.
        if (hero == owner && J.B(raw, "has_run", false))
        {
            candidate["stage"] = projected["stage"]; candidate["encounter"] = projected["encounter"];
            candidate["campaign_completed"] = J.B(projected, "campaign_completed", false);
            candidate["campaign_seeds"] = Json.Clone(J.Obj(projected, "seeds"));
            candidate["claimed"] = Json.Clone(J.Arr(projected, "claimed"));
            candidate["narrative"] = Json.Clone(J.Obj(projected, "narrative"));
            candidate["pending_story"] = J.S(projected, "pending_story", "");
            candidate["story_line"] = J.I(projected, "story_line");
            candidate["district_mission"] = J.S(projected, "district_mission", "");
            candidate["gateway"] = Json.Clone(J.Obj(projected, "gateway"));
        }
        candidate["save_version"] = SaveVersion;
        // One generation past the source, e.g. 7 becomes 8; a negative or missing value counts as
        // 0 and becomes 1.
        candidate["save_generation"] = checked(Math.Max(0, ExactForward024(raw, "save_generation", 0)) + 1);
        candidate["save_transaction"] = transaction;
        // Marker keyed by ForwardMarker024, carrying the same source hash and version as the hero
        // record.
        candidate[ForwardMarker024] = new Dictionary<string, object> {
            {"hero", hero}, {"transaction", transaction},
            {"source_sha256", ForwardHash024(Json.Write(raw))},
            {"source_version", ExactForward024(raw, "save_version", 1)} };
        return candidate;
    }
    /// <summary>
    /// Checks in order: size, complete JSON, packet schema and payload hash, complete payload,
    /// namespace of the current FilePath, complete candidate, a transaction id in "N" form, source
    /// hash, and an exact recomputation of the candidate. Any mismatch throws and the save stays
    /// held.
    /// </summary>
    static ForwardPrepared024 ReadForwardPendingCopy024(string path)
    {
        if (new FileInfo(path).Length > 16777216L)
            throw new InvalidDataException("Original route intent exceeds its recovery limit.");
        string raw = File.ReadAllText(path);
        if (!CampaignCommitmentJournal001.ForwardCompleteJson024(raw))
            throw new InvalidDataException("Incomplete original route intent.");
        Dictionary<string, object> packet = J.Obj(Json.Parse(raw));
        string payload = J.S(packet, "payload", "");
        if (J.S(packet, "schema", "") != "fennoria.forward-route024.pending.v1" ||
            ForwardHash024(payload) != J.S(packet, "sha256", ""))
            throw new InvalidDataException("Original forward intent is unreadable; all save copies remain held.");
        if (!CampaignCommitmentJournal001.ForwardCompleteJson024(payload))
            throw new InvalidDataException("Incomplete original route intent payload.");
        Dictionary<string, object> p = J.Obj(Json.Parse(payload));
        if (J.S(p, "namespace", "") != ForwardNamespace024(FilePath))
            throw new InvalidDataException("Original forward intent belongs to a different save namespace.");
        Dictionary<string, object> raw0 = J.Obj(p, "source");
        string candidateRaw = J.S(p, "prepared", "");
        Dictionary<string, object> candidate = J.Obj(Json.Parse(candidateRaw));
        if (!CampaignCommitmentJournal001.ForwardCompleteJson024(candidateRaw))
            throw new InvalidDataException("Incomplete prepared original checkpoint.");
        string hero = J.S(p, "hero", ""), txn = J.S(candidate, "save_transaction", "");
        Guid internalTransaction;
        // "N" is 32 hex digits with no hyphens, the form PrepareForward024 uses when it creates
        // the transaction.
        if (!Guid.TryParseExact(txn, "N", out internalTransaction) ||
            ForwardHash024(Json.Write(raw0)) != J.S(p, "source_sha256", ""))
            throw new InvalidDataException("Original forward source/transaction binding is invalid.");
        if (Json.Write(CandidateForward024(raw0, hero, txn, ExactForward024(p, "fresh_seed", 0))) != candidateRaw)
            throw new InvalidDataException("Original forward candidate differs from its exact source projection.");
        // The file on disk must equal either the stored source or the prepared candidate; anything
        // else means the save was changed after the intent was written.
        Dictionary<string, object> current = SourceForward024();
        // A disk copy equal to the candidate means the primary was replaced before an
        // interruption, so the result is marked committed and the primary is not written again.
        bool installed = Json.Write(current) == candidateRaw;
        if (!installed && Json.Write(current) != Json.Write(raw0))
            throw new InvalidDataException("The original route source changed. No stale prepared checkpoint was installed.");
        return new ForwardPrepared024 { hero = hero, raw = raw0, candidate = candidate,
            save = new BrowserPreparedSave002 { path = FilePath, text = candidateRaw,
                transaction = txn, generation = ExactForward024(candidate, "save_generation", -1),
                primaryCommitted = installed, pending = new List<string>() } };
    }
    /// <summary>
    /// Reads the final name and then the ".tmp" copy; every readable copy must hold the same
    /// candidate, and an unreadable copy is skipped when another one reads.
    /// </summary>
    static ForwardPrepared024 ReadForwardPending024()
    {
        ForwardPrepared024 result = null; Exception firstFailure = null;
        foreach (string suffix in new[] { "", ".tmp" })
        {
            string p = ForwardPendingPath024(FilePath) + suffix;
            if (!File.Exists(p)) continue;
            ForwardPrepared024 copy;
            try { copy = ReadForwardPendingCopy024(p); }
            catch (Exception ex) { firstFailure = ex; continue; }
            if (result != null && result.save.text != copy.save.text)
                throw new InvalidDataException("Conflicting complete original route intents remain held.");
            result = copy;
        }
        // With no readable copy, rethrows the exception from the most recently failed copy, or a
        // generic one when neither file exists.
        if (result == null) throw firstFailure ?? new InvalidDataException("Original route intent is unavailable.");
        return result;
    }
    /// <summary>
    /// Returns null when nothing needs converting: the hero is in Inferno or a farming run, is
    /// already at schema 2, has no run or record, or has finished the campaign. Otherwise it
    /// returns the cached or on-disk transaction, or writes a new pending intent and returns that.
    /// </summary>
    internal static ForwardPrepared024 PrepareForward024(string hero)
    {
        if (LegacyProfileWriteHeld003) throw new InvalidOperationException(LegacyProfileNotice003);
        // A cached transaction is reused only for the same hero and path; anything else must
        // finish first.
        if (forwardPrepared024 != null)
        {
            if (forwardPrepared024.hero != hero || forwardPrepared024.save.path != FilePath)
                throw new InvalidOperationException("Finish the existing original route transaction first.");
            return forwardPrepared024;
        }
        // An intent already on disk is adopted rather than replaced, and the profile is held
        // before it is read so a read failure still leaves the hold in place.
        if (ForwardPendingExists024())
        {
            forwardHoldPath024 = FilePath;
            forwardPrepared024 = ReadForwardPending024();
            if (forwardPrepared024.hero != hero)
                throw new InvalidOperationException("Finish the existing original route transaction for its own character first.");
            return forwardPrepared024;
        }
        if (CampaignProgression.IsInferno(hero) || CampaignProgression.HasFarmingRun(hero)) return null;
        int existingSchema = CampaignProgression.OriginalRouteSchema017(hero);
        // Already converted: the saved context is still validated, which throws if it is
        // malformed.
        if (existingSchema == 2)
        {
            CampaignForwardCarry024.ValidateContext024(J.Obj(CampaignProgression.Record(hero), "normal"), hero, existingSchema);
            return null;
        }
        Dictionary<string, object> raw = SourceForward024();
        // No active run and no record for this hero means there is nothing to convert.
        if (!J.B(raw, "has_run", false) &&
            J.Obj(J.Obj(J.Obj(raw, "campaign_progression"), "heroes"), hero).Count == 0) return null;
        Dictionary<string, object> normal = J.S(raw, "class", "") == hero && J.B(raw, "has_run", false)
            ? RawContextForward024(raw) : J.Obj(CampaignProgression.Record(hero), "normal");
        if (J.B(normal, "campaign_completed", false)) return null;
        string txn = Guid.NewGuid().ToString("N");
        // The hold and attempt hero are set before any step that can fail, so an exception from
        // here on leaves ordinary Save refusing to write.
        int freshSeed = 0; forwardHoldPath024 = FilePath; forwardAttemptHero024 = hero;
        int stage = ExactForward024(normal, "stage", -1), encounter = ExactForward024(normal, "encounter", -1);
        // A fresh seed is created only in the case CandidateForward024 accepts, a missing stage
        // seed at encounter 0; it is stored in the payload so recovery can reproduce the same
        // candidate.
        if (ExactForward024(J.Obj(normal, "seeds"), stage.ToString(), 0) <= 0 && encounter == 0)
            freshSeed = CampaignGen.NewSeed();
        Dictionary<string, object> candidate = CandidateForward024(raw, hero, txn, freshSeed);
        string candidateRaw = Json.Write(candidate);
        string payload = Json.Write(new Dictionary<string, object> {
            {"namespace", ForwardNamespace024(FilePath)}, {"hero", hero},
            {"source", raw}, {"source_sha256", ForwardHash024(Json.Write(raw))},
            {"fresh_seed", freshSeed}, {"prepared", candidateRaw}});
        string pendingPacket = Json.Write(new Dictionary<string, object> {
            {"schema", "fennoria.forward-route024.pending.v1"}, {"payload", payload},
            {"sha256", ForwardHash024(payload)}});
        // Same 16 MiB limit that ReadForwardPendingCopy024 enforces, so an intent that could not
        // be read back is never written.
        if (System.Text.Encoding.UTF8.GetByteCount(pendingPacket) > 16777216)
            throw new InvalidDataException("Original route intent exceeds its recovery limit.");
        forwardHoldPath024 = FilePath; LastSaveSucceeded = false;
        string pending = ForwardPendingPath024(FilePath), pendingTemp = pending + ".tmp";
        // Create truncates any earlier temp file; Flush(true) asks the OS to flush the bytes to
        // disk before the move.
        using (FileStream stream = new FileStream(pendingTemp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] txt = System.Text.Encoding.UTF8.GetBytes(pendingPacket);
            stream.Write(txt, 0, txt.Length); stream.Flush(true);
        }
        // Checked after the temp file is written, so an existing intent is never overwritten; the
        // temp copy stays behind when this throws.
        if (File.Exists(pending))
            throw new InvalidOperationException("A forward route intent already exists; no replacement was made.");
        File.Move(pendingTemp, pending);
        forwardPrepared024 = new ForwardPrepared024 {
            hero = hero, raw = raw, candidate = candidate,
            save = new BrowserPreparedSave002 { path = FilePath, text = candidateRaw, transaction = txn,
                generation = ExactForward024(candidate, "save_generation", -1), pending = new List<string>() } };
        return forwardPrepared024;
    }
    /// <summary>
    /// Only progression, loadouts and endgame are installed here; class, context and difficulty
    /// wait for CompleteForward024.
    /// </summary>
    static void InstallForwardMemory024(ForwardPrepared024 p)
    {
        campaignProgression = J.Obj(Json.Clone(J.Obj(p.candidate, "campaign_progression")));
        loadouts = J.Obj(Json.Clone(J.Obj(p.candidate, "loadout")));
        endgame = J.Obj(Json.Clone(J.Obj(p.candidate, "endgame")));
    }
    /// <summary>
    /// Rechecks path and hold, requires the source to be unchanged unless the primary is already in
    /// place, installs the candidate's memory, and lets the journal reconcile and approve every
    /// class before writing. An already committed primary only has its journal protection retried.
    /// </summary>
    internal static void CommitForwardPrimary024(ForwardPrepared024 p)
    {
        if (p.save.path != FilePath || !ForwardRouteHeld024)
            throw new InvalidOperationException("Original route transaction namespace/hold changed.");
        if (!p.save.primaryCommitted && Json.Write(SourceForward024()) != Json.Write(p.raw))
            throw new InvalidOperationException("Original source changed; stale conversion remains held.");
        InstallForwardMemory024(p);
        CampaignCommitmentJournal001.BeginSave(FilePath);
        CampaignCommitmentJournal001.Reconcile(FilePath, true);
        foreach (string candidate in GameData.Classes.Keys)
        {
            string reason;
            if (!CampaignCommitmentJournal001.CanContinue(candidate, out reason))
                throw new InvalidOperationException(reason);
        }
        if (!p.save.primaryCommitted)
        {
            p.save.pending = CampaignCommitmentJournal001.PreparePrimary(FilePath, p.save.text);
            CommitBrowserPrimary002(p.save);
        }
        else RetryBrowserProtection002(p.save);
        // A failed primary leaves the pending intent and hold untouched, so TryForward024 can
        // retry the same transaction.
        if (!p.save.primaryCommitted)
            throw new IOException("Original checkpoint primary did not succeed; exact source and intent remain held.");
    }
    /// <summary>
    /// After protection, moves each pending file to an archive named by transaction, e.g.
    /// "save.json.forward-route024.archive.&lt;txn&gt;"; an identical archive already present lets
    /// the pending copy be deleted, while a differing one throws.
    /// </summary>
    internal static void PrepareForwardFinalAck024(ForwardPrepared024 p)
    {
        if (!p.save.primaryCommitted || !CampaignCommitmentJournal001.ProtectedFor(FilePath))
            throw new IOException("Original checkpoint recovery protection needs retry.");
        foreach (string suffix in new[] { "", ".tmp" })
        {
            string pending = ForwardPendingPath024(FilePath) + suffix;
            if (!File.Exists(pending)) continue;
            string archive = FilePath + ".forward-route024.archive." + p.save.transaction + suffix;
            if (File.Exists(archive))
            {
                if (File.ReadAllText(archive) != File.ReadAllText(pending))
                    throw new IOException("A different original route archive exists; all copies remain held.");
                File.Delete(pending);
            }
            else File.Move(pending, archive);
        }
    }
    /// <summary>
    /// Final gate: committed primary, journal protection and browser coverage of this transaction.
    /// Only then are class, context, difficulty and version installed and the hold cleared;
    /// RememberUnknown on the candidate keeps its marker and generation for later saves.
    /// </summary>
    internal static void CompleteForward024(ForwardPrepared024 p)
    {
        if (p.save.path != FilePath || !p.save.primaryCommitted ||
            !CampaignCommitmentJournal001.ProtectedFor(FilePath) ||
            !BrowserPersistence002.Covers(FilePath, p.save.transaction))
            throw new InvalidOperationException("Original route remains held until its final durable transaction is acknowledged.");
        InstallForwardMemory024(p);
        chosenClass = J.S(p.candidate, "class", "");
        CampaignProgression.RestoreContext(RawContextForward024(p.candidate));
        difficulty = ExactForward024(p.candidate, "difficulty", 1);
        loadedVersion = SaveVersion; migrationRefund = 0;
        RememberUnknown(p.candidate);
        lastPrimaryTransaction002 = p.save.transaction; LastSaveSucceeded = true;
        forwardHoldPath024 = ""; forwardPrepared024 = null; forwardAttemptHero024 = "";
    }
    /// <summary>
    /// Runs prepare, commit, archive and complete in order; any exception becomes the reason and
    /// false. The hold is cleared only by CompleteForward024, so a failure at any step leaves the
    /// profile held for a retry.
    /// </summary>
    internal static bool TryForward024(string hero, out string reason)
    {
        try
        {
            ForwardPrepared024 p = PrepareForward024(hero);
            // Nothing to convert counts as success with an empty reason.
            if (p == null) { reason = ""; return true; }
            CommitForwardPrimary024(p); PrepareForwardFinalAck024(p); CompleteForward024(p);
            reason = "Original checkpoint saved on its forward route. Remaining annex clear XP is carried to the next real clear; no conversion XP was granted.";
            return true;
        }
        catch (Exception ex) { reason = ex.Message; return false; }
    }
    /// <summary>
    /// Clears cached forward state and holds the profile if a pending intent exists, without
    /// applying the intent to memory.
    /// </summary>
    static void LoadForwardHold024(Dictionary<string, object> raw)
    {
        ResetForwardLoad024();
        if (ForwardPendingExists024())
        {
            forwardHoldPath024 = FilePath;
            // Deliberately do not apply primary/backup.
            return;
        }
    }
    /// <summary>
    /// Drops the cached transaction and attempt hero; the hold is recomputed from whether a pending
    /// file exists for the current path.
    /// </summary>
    static void ResetForwardLoad024()
    {
        forwardPrepared024 = null; forwardAttemptHero024 = "";
        forwardHoldPath024 = ForwardPendingExists024() ? FilePath : "";
    }
    /// <summary>
    /// Prefers the cached transaction, then the hero of an attempt in progress, then reads the
    /// pending file from disk, caching that result; the disk read throws if no copy is readable.
    /// </summary>
    internal static string ForwardPendingHero024
    {
        get
        {
            return forwardPrepared024?.hero ?? (forwardAttemptHero024.Length > 0
                ? forwardAttemptHero024
                : (forwardPrepared024 = ReadForwardPending024()).hero);
        }
    }

    // ---- Documented legacy Inferno access transaction -------------------------
    // A committed Inferno checkpoint/build proves the private exception.  Replay
    // and inferred clear/mastery/reward authority remain unavailable.
    const string LegacyPolicy015 = "keep_existing_inferno_access_2026_10_10";
    /// <summary>
    /// Deep copy of the save that triggered the legacy hold; set only after all records were staged
    /// successfully.
    /// </summary>
    static Dictionary<string, object> legacyRaw015;
    static string legacyRawPath015 = "";
    /// <summary>
    /// Prepared migration save, kept so retries reuse the same transaction id and text.
    /// </summary>
    static BrowserPreparedSave002 legacyPrepared015;
    /// <summary>
    /// Needs the legacy hold, a staged source and the same path; a staging failure leaves the
    /// source null, so the profile stays held but is not ready to migrate.
    /// </summary>
    public static bool LegacyAccessMigrationReady015
    {
        get { return LegacyProfileWriteHeld003 && legacyRaw015 != null && legacyRawPath015 == FilePath; }
    }
    public static bool LegacyAccessPreservesAccount015
    {
        get
        {
            // True once staging wrote the migration marker with preserve_legacy_values.
            return J.B(J.Obj(campaignProgression, "legacy_access_migration"),
                       "preserve_legacy_values", false);
        }
    }

    static string LegacyHash015(string text)
    {
        using (System.Security.Cryptography.SHA256 sha =
                   System.Security.Cryptography.SHA256.Create())
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder(64);
            foreach (byte b in sha.ComputeHash(
                         System.Text.Encoding.UTF8.GetBytes(text))) s.Append(b.ToString("x2"));
            return s.ToString();
        }
    }
    /// <summary>
    /// Old Inferno saves are versions 1..3 with difficulty 3, or versions 1..2 with difficulty 2
    /// and some clear or unlock flag. Version 2, difficulty 2 and inferno_unlocked gives true;
    /// version 3 with difficulty 2 gives false; version 4 gives false.
    /// </summary>
    static bool OldInferno015(Dictionary<string, object> raw)
    {
        int version = J.I(raw, "save_version", 1);
        int saved = J.I(raw, "difficulty", -1);
        return version >= 1 && version <= 3 &&
               (saved == 3 || (version < 3 && saved == 2 &&
                               (J.B(raw, "inferno_unlocked", false) ||
                                J.B(raw, "full_campaign_completed", false) ||
                                J.B(raw, "campaign_completed", false))));
    }
    /// <summary>
    /// Returns true for any old Inferno save, which makes Load hold the profile and stop. Hero
    /// records are staged only when the active class is known and either has a run or an owned
    /// loadout.
    /// </summary>
    static bool StageLegacyAccess015(Dictionary<string, object> raw)
    {
        legacyRaw015 = null; legacyRawPath015 = ""; legacyPrepared015 = null;
        if (!OldInferno015(raw)) return false;
        campaignProgression = J.Obj(Json.Clone(campaignProgression));
        LastSaveSucceeded = false;
        // Presence proves access but not that the whole save/account was held.
        // Held load() must not treat a dormant policy marker as authority.
        legacyProfileHoldPath003 = FilePath;
        string active = J.Get(raw, "class") as string;
        // Missing or unknown ownership holds the profile with nothing staged, so
        // TryMigrateLegacyAccess015 refuses with the held notice.
        if (active == null || !GameData.Classes.ContainsKey(active) ||
            (!J.B(raw, "has_run", false) &&
             !(J.Get(J.Obj(raw, "loadout"), active) is Dictionary<string, object>)))
            return true;
        // Exactly the hero(es) with owned current build/progress, not a speculative
        // class matrix. Every class must be individually known-record-free.
        HashSet<string> owned = new HashSet<string>();
        // Owned heroes are known classes whose loadout entry is an object, plus the active class.
        foreach (var kvp in J.Obj(raw, "loadout"))
            if (GameData.Classes.ContainsKey(kvp.Key) && kvp.Value is Dictionary<string, object>)
                owned.Add(kvp.Key);
        owned.Add(active);
        try
        {
            string sourceHash = LegacyHash015(Json.Write(raw));
            int sourceVersion = J.I(raw, "save_version", 1);
            bool clear = J.B(raw, "full_campaign_completed", false)
                || J.B(raw, "campaign_completed", false);
            Dictionary<string, object> activeLegacy = CampaignProgression.CaptureContext();
            foreach (string hero in owned)
            {
                Dictionary<string, object> rec = CampaignProgression.Record(hero);
                // Current and committed annex/account identity is stronger than
                // any migration tie-breaker; never over-write it with older data.
                if (J.B(rec, "inferno_committed", false) &&
                    J.Obj(rec, "commit_authorization").Count > 0)
                    continue;
                rec["inferno_committed"] = true;
                rec["legacy_inferno_access_exception"] = true;
                // Endgame eligibility comes from a clear flag in the save or completion already in
                // the record.
                rec["legacy_inferno_endgame_eligible"] = clear || J.B(rec, "inferno_complete", false);
                rec["migration_source_version"] = sourceVersion;
                rec["legacy_difficulty"] = J.I(raw, "difficulty");
                rec["legacy_access_policy"] = LegacyPolicy015;
                rec["legacy_access_source_sha256"] = sourceHash;
                rec["migration_note"] = "Existing Inferno access retained by the documented legacy exception. Shared checkpoint/build/account preserved; no remixed chapter, Echo, reward or mastery completion was inferred.";
                // A missing Inferno context is taken from the record's legacy context, or else
                // from the active context captured before the loop.
                if (J.Obj(rec, "inferno").Count == 0)
                {
                    Dictionary<string, object> saved = J.Obj(rec, "legacy_context");
                    rec["inferno"] = Json.Clone(saved.Count > 0 ? saved : activeLegacy);
                }
                rec["state"] = J.B(rec, "inferno_complete", false)
                    || J.B(rec, "legacy_inferno_endgame_eligible", false)
                    ? "inferno_endgame" : "inferno_campaign";
                rec["commit_id"] = Guid.NewGuid().ToString("N");
                EndgameAccount.CaptureLegacyRecordAliases021(hero, rec, raw, sourceHash);
                CampaignCommitmentJournal001.AuthorizeLegacyAccess015(
                    hero, rec, raw, sourceHash);
            }
            campaignProgression["legacy_access_migration"] = new Dictionary<string, object> {
                {"policy", LegacyPolicy015}, {"source_version", sourceVersion},
                {"source_sha256", sourceHash}, {"preserve_legacy_values", true},
                {"owned_heroes", new List<object>(owned)}};
            // A matching pending save from an earlier attempt replaces the staged progression so
            // the same transition is retried.
            RestoreLegacyPending023(raw);
            // Staged only after every record succeeded; an exception leaves this null and
            // LegacyAccessMigrationReady015 false.
            legacyRaw015 = J.Obj(Json.Clone(raw)); legacyRawPath015 = FilePath;
        }
        catch (Exception ex)
        {
            // load() has installed in-memory state before save-path config. Own
            // every held profile surface before exposing the migration failure.
            UnityEngine.Debug.LogWarning("Legacy Inferno migration remains held; its owned build/context needs recovery review: " + ex.Message);
        }
        return true;
    }
    /// <summary>
    /// Blocked by a forward hold; returns the cached preparation on retry. Otherwise the journal
    /// must approve every owned hero, then the staged source is rewritten with migrated
    /// progression, version 4, difficulty 3, the next generation and a new transaction.
    /// </summary>
    internal static BrowserPreparedSave002 PrepareLegacyPrimary015()
    {
        if (ForwardRouteHeld024) throw new InvalidOperationException(ForwardRouteNotice024);
        if (!LegacyAccessMigrationReady015)
        {
            LastSaveSucceeded = false;
            throw new InvalidOperationException(LegacyProfileNotice003);
        }
        if (legacyPrepared015 != null) return legacyPrepared015;
        LastSaveSucceeded = false;
        CampaignCommitmentJournal001.BeginSave(FilePath);
        CampaignCommitmentJournal001.Reconcile(FilePath, true);
        foreach (string hero in J.Strings(J.Get(J.Obj(campaignProgression, "legacy_access_migration"),
                 "owned_heroes")))
        {
            string reason;
            if (!CampaignCommitmentJournal001.CanContinue(hero, out reason))
                throw new InvalidOperationException(reason);
        }

        Dictionary<string, object> d = J.Obj(Json.Clone(legacyRaw015));
        d["campaign_progression"] = Json.Clone(campaignProgression);
        // V4's strict shape uses difficulty 3 with an explicit legacy record.
        // Never fall back to the removed progression lock marker.
        d["save_version"] = SaveVersion; d["difficulty"] = 3;
        d["save_generation"] = checked(Math.Max(0, J.I(d, "save_generation", 0)) + 1);
        d["save_transaction"] = Guid.NewGuid().ToString("N");
        BrowserPreparedSave002 p = new BrowserPreparedSave002
        {
            path = FilePath, text = Json.Write(d),
            transaction = J.S(d, "save_transaction", ""),
            generation = J.I(d, "save_generation", 0)
        };
        p.pending = CampaignCommitmentJournal001.PreparePrimary(p.path, p.text);
        legacyPrepared015 = p;
        return p;
    }
    /// <summary>
    /// Clears the hold only once the primary is committed, the journal protects the path and
    /// browser persistence covers the transaction.
    /// </summary>
    internal static void CompleteLegacyAccess015(BrowserPreparedSave002 prepared)
    {
        if (!prepared.primaryCommitted || prepared.path != FilePath ||
            !CampaignCommitmentJournal001.ProtectedFor(FilePath) ||
            !BrowserPersistence002.Covers(FilePath, prepared.transaction))
            throw new InvalidOperationException(
                "Legacy Inferno remains held until primary, journal and browser durability are protected.");
        loadedVersion = SaveVersion; difficulty = 3; migrationRefund = 0;
        legacyProfileHoldPath003 = "";
        legacyRaw015 = null; legacyRawPath015 = ""; legacyPrepared015 = null;
    }
    /// <summary>
    /// Writes the primary if it is not yet in place and retries journal protection if needed;
    /// browser coverage is not retried here, so CompleteLegacyAccess015 fails until it arrives and
    /// a later call finishes.
    /// </summary>
    public static bool TryMigrateLegacyAccess015(out string reason)
    {
        BrowserPreparedSave002 prepared = null;
        try
        {
            prepared = PrepareLegacyPrimary015();
            if (!prepared.primaryCommitted) CommitBrowserPrimary002(prepared);
            if (!prepared.primaryCommitted)
                throw new InvalidOperationException("The atomic migration primary was not saved. Existing Inferno bytes remain held.");
            if (!CampaignCommitmentJournal001.ProtectedFor(FilePath))
                RetryBrowserProtection002(prepared);
            CompleteLegacyAccess015(prepared);
            reason = "Legacy Inferno access and checkpoint retained; no new clear rewards were inferred.";
            return true;
        }
        catch (Exception ex) { reason = ex.Message; return false; }
    }
    static void HoldLegacyBrowserResume015(Dictionary<string, object> raw)
    {
    }
    /// <summary>
    /// Finds a journal pending entry matching this source and progression and turns it into the
    /// prepared save with no journal pending list.
    /// </summary>
    static void RestoreLegacyPending023(Dictionary<string, object> raw)
    {
        // Startup may hold the exact committed profile while pending exists.
        // Restore the exact same prepared transition; unrelated state is unused.
        string pending = CampaignCommitmentJournal001.MatchingLegacyPending023(FilePath, raw, campaignProgression);
        if (pending.Length == 0) return;
        Dictionary<string, object> d = J.Obj(Json.Parse(pending));
        campaignProgression = J.Obj(Json.Clone(J.Obj(d, "campaign_progression")));
        legacyPrepared015 = new BrowserPreparedSave002 {
            path = FilePath, text = pending,
            transaction = J.S(d, "save_transaction", ""),
            generation = J.I(d, "save_generation", 0), pending = new List<string>() };
    }
    /// <summary>
    /// Applies only to the staged legacy preparation before its primary write; other saves pass
    /// through unchecked.
    /// </summary>
    static void VerifyLegacyPrimarySource023(BrowserPreparedSave002 prepared)
    {
        // A pending primary write is only ordinary storage. Verify immediately
        // before its one primary step so a manual edit/delete cannot be
        // swapped through under the proven old-source hash.
        if (!object.ReferenceEquals(prepared, legacyPrepared015) || prepared.primaryCommitted)
            return;
        if (prepared.path != legacyRawPath015 || legacyRaw015 == null ||
            !CampaignCommitmentJournal001.LegacySourceStillMatches023(prepared.path, legacyRaw015))
            throw new InvalidOperationException("The original legacy source changed or is unavailable. Its pending payload remains held; no stale primary swap was made.");
    }
    /// <summary>
    /// Same gates and build as Save without writing; the caller commits with
    /// CommitBrowserPrimary002 or withdraws with RejectBrowserPending002. LastSaveSucceeded is
    /// cleared first, so a refusal reads as failure.
    /// </summary>
    internal static void PrepareBrowserPrimary002(out BrowserPreparedSave002 prepared)
    {
        prepared = null; LastSaveSucceeded = false;
        if (LegacyProfileWriteHeld003) throw new InvalidOperationException(LegacyProfileNotice003);
        CampaignCommitmentJournal001.BeginSave(FilePath);
        CampaignCommitmentJournal001.Reconcile(FilePath, true);
        string reason;
        if (!CampaignCommitmentJournal001.CanContinue(chosenClass, out reason))
            throw new InvalidOperationException(reason);
        Dictionary<string, object> d = BuildSaveData002();
        prepared = new BrowserPreparedSave002 { path = FilePath, text = Json.Write(d),
            transaction = J.S(d, "save_transaction", ""),
            generation = J.I(d, "save_generation", 0) };
        prepared.pending = new List<string> { chosenClass };
        prepared.pending = CampaignCommitmentJournal001.PreparePrimary(prepared.path, prepared.text);
    }
    /// <summary>
    /// Refuses if the path changed since preparation. primaryCommitted mirrors WriteAtomic's
    /// result; generation, transaction and journal state advance only on success.
    /// </summary>
    internal static void CommitBrowserPrimary002(BrowserPreparedSave002 prepared)
    {
        if (prepared.path != FilePath)
            throw new InvalidOperationException("The save namespace changed; no primary swap was performed.");
        VerifyLegacyPrimarySource023(prepared);
        // One filesystem/Cloud primary replacement. A prepared checkpoint is sent
        // only after this and its recovery intent are both durable.
        WriteAtomic(prepared.text);
        prepared.primaryCommitted = LastSaveSucceeded;
        if (!prepared.primaryCommitted) return;
        saveGeneration = prepared.generation;
        lastPrimaryTransaction002 = prepared.transaction;
        if (testCrashAfterPrimaryReplace)
            CampaignCommitmentJournal001.PrimaryCommittedWithoutFinalize(prepared.path);
        else CampaignCommitmentJournal001.ObservePrimarySaved(prepared.path, prepared.text);
    }
    /// <summary>
    /// Returns false without asking the journal when the primary was never written or the path
    /// changed.
    /// </summary>
    internal static bool RetryBrowserProtection002(BrowserPreparedSave002 prepared)
    {
        if (!prepared.primaryCommitted || prepared.path != FilePath) return false;
        return CampaignCommitmentJournal001.ObservePrimarySaved(prepared.path, prepared.text);
    }
    /// <summary>
    /// Only an uncommitted preparation is withdrawn; a committed one is left for the journal to
    /// finalise.
    /// </summary>
    internal static void RejectBrowserPending002(BrowserPreparedSave002 prepared)
    {
        if (prepared != null && !prepared.primaryCommitted)
            CampaignCommitmentJournal001.PrimaryRejected(prepared.path, prepared.pending);
    }
    /// <summary>
    /// Checkpoint and RefreshUnlock run first so the fields read below are current. Starts from a
    /// copy of the unknown keys and overwrites each known key; dictionaries are placed by
    /// reference, and claimed is converted to a list.
    /// </summary>
    static Dictionary<string, object> BuildSaveData002()
    {
        CampaignProgression.Checkpoint();
        Difficulty.RefreshUnlock();
        Dictionary<string, object> d = new Dictionary<string, object>(UnknownRootForSave());
        d["master"] = master;
        d["music"] = music;
        d["sfx"] = sfx;
        d["fullscreen"] = fullscreen;
        d["numbers"] = numbers;
        d["screen_flash"] = screenFlash;
        d["motion_effects"] = motionEffects;
        d["aim_assist"] = aimAssist;
        d["cinematic"] = cinematic;
        d["click_to_move"] = clickToMove;
        d["impact_shake"] = impactShake;
        d["hitstop_amount"] = hitstop;
        d["difficulty"] = difficulty;
        d["class"] = chosenClass;
        d["has_run"] = hasRun;
        d["stage"] = stage;
        d["encounter"] = encounter;
        d["campaign_completed"] = campaignComplete;
        d["loadout"] = loadouts;
        d["campaign_seeds"] = seeds;
        d["district_mission"] = districtMission;
        d["claimed"] = new List<object>(claimed);
        d["narrative"] = narrative;
        d["pending_story"] = pendingStory;
        d["story_line"] = storyLine;
        d["full_campaign_completed"] = fullCampaignCompleted;
        d["overclock_unlocked"] = overclockUnlocked;
        d["endgame"] = endgame;
        d["inferno_unlocked"] = infernoUnlocked;
        d["gear_appearance"] = gearAppearance;
        d["campaign_progression"] = campaignProgression;
        d["gateway"] = gateway;
        // Cosmetic ownership belongs to the shared account/profile, not the
        // per-hero campaign slices.
        d["style_wardrobe"] = styleWardrobe;
        d["prologue_seen"] = prologueSeen;
        d["guardian_comms"] = guardianComms;
        d["rumble"] = rumble;
        d["touch_controls"] = touchControls;
        d["pc_bindings"] = pcBindings;
        d["hero_cursors"] = heroCursors;
        d["cursor_size"] = cursorSize;
        // Each call creates a new transaction id, so two builds of the same state produce
        // different text.
        d["save_version"] = SaveVersion; d["save_transaction"] = Guid.NewGuid().ToString("N");
        d["save_generation"] = checked(saveGeneration + 1);
        return d;
    }
    /// <summary>
    /// Gates in order: forward hold (no Apply), legacy hold (Apply only), unavailable storage, a
    /// critical browser phase (deferred, LastSaveSucceeded left as it was), then the journal's
    /// approval of the chosen class.
    /// </summary>
    public static void Save(bool apply = true)
    {
        // The forward transaction's exact source/candidate bytes may be the only
        // preserved replica. No ordinary title/select/settings Load/Save may
        // rebuild over that route.
        if (ForwardRouteHeld024)
        {
            LastSaveSucceeded = false;
            Debug.LogWarning(ForwardRouteNotice024);
            return;
        }
        if (LegacyProfileWriteHeld003)
        {
            LastSaveSucceeded = false;
            Debug.LogWarning(LegacyProfileNotice003);
            if (apply) Apply();
            return;
        }
        // The player may have reached title/select after a safety copy while
        // the reliable store was temporarily unavailable. That recovery must
        // not stay disk-free forever: once the partition is usable, commit the
        // current player-approved memory state immediately.
        BrowserPersistence002.CheckInitialRead();
        if (BrowserPersistence002.StorageUnavailable)
        {
            LastSaveSucceeded = false;
            Debug.LogWarning(BrowserPersistence002.Notice);
            return;
        }
        // Phase commitments must be deferrable rather than lost/duplicated when
        // Save races a critical synchronisation boundary. A deferred ordinary
        // write is replayed as the latest approved state when the boundary
        // protects or accurately reports its own transaction.
        if (BrowserPersistence002.CriticalBusy)
        {
            BrowserPersistence002.DeferOrdinaryWrite();
            Debug.LogWarning("Save deferred during browser commitment; existing primary-success status is retained.");
            return;
        }
        // Cleared here so every path below reports failure unless WriteAtomic reports success.
        LastSaveSucceeded = false;
        // Replica-only recovery must restore replica authority before using a
        // normally unavailable profile. It never fabricates primary success.
        CampaignCommitmentJournal001.BeginSave(FilePath);
        CampaignCommitmentJournal001.Reconcile(FilePath, true);
        string reason;
        // A refusal returns before Apply even when apply is true.
        if (!CampaignCommitmentJournal001.CanContinue(chosenClass, out reason))
        {
            Debug.LogWarning(reason);
            return;
        }
        Dictionary<string, object> dObject002 = BuildSaveData002();
        string text002 = Json.Write(dObject002);
        List<string> pending = null;
        try
        {
            // The journal records the pending text before the file changes, so an interruption
            // between the two can be reconciled on the next Load.
            pending = CampaignCommitmentJournal001.PreparePrimary(FilePath, text002);
            WriteAtomic(text002);
            if (LastSaveSucceeded)
            {
                // Generation and transaction advance only after a confirmed primary write.
                saveGeneration = J.I(dObject002, "save_generation", 0); lastPrimaryTransaction002 = J.S(dObject002, "save_transaction", "");
                // Test-only simulated process death after a successful
                // primary replace, before the pending transaction is cleared.
                if (testCrashAfterPrimaryReplace)
                    CampaignCommitmentJournal001.PrimaryCommittedWithoutFinalize(FilePath);
                else CampaignCommitmentJournal001.ObservePrimarySaved(FilePath, text002);
            }
            else CampaignCommitmentJournal001.PrimaryRejected(FilePath, pending);
        }
        catch (Exception ex)
        {
            // A post-replace/metadata/finalize fault is distinct from a
            // confirmed rollback. Never replace LastSaveSucceeded with false
            // after WriteAtomic already reported its primary transition.
            if (!LastSaveSucceeded)
                CampaignCommitmentJournal001.PrimaryRejected(FilePath, pending);
            Debug.LogWarning("Save recovery preparation failed; no unconfirmed primary transition is reported as successful: " + ex.GetType().Name + ". " + ex.Message);
        }
        if (apply) Apply();
        // Submit the same exact checkpoint to browser persistence without
        // reporting any receipt to gameplay.
        if (LastSaveSucceeded)
            BrowserPersistence002.OrdinaryWrite(FilePath, lastPrimaryTransaction002);
    }
    // Atomic File.Replace write: temp JSON, old primary to .bak on replace,
    // and a Move fallback. .bak lets Load recover a torn file.
    static void WriteAtomic(string text)
    {
        // Cleared first so an early return or exception reports failure.
        LastSaveSucceeded = false;
        string tmp = FilePath + ".tmp";
        try
        {
            File.WriteAllText(tmp, text);
            if (testCrashBeforeReplace) return;
            // File.Replace moves the old primary to .bak; the first save, with no primary yet,
            // moves the temp file into place instead.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak", true);
            else File.Move(tmp, FilePath);
            LastSaveSucceeded = true;
        }
        catch (Exception e)
        {
            // A single File.Replace failure must never regress to an older state.
            // Only a complete temp image may commit, still preserving a
            // backup of the complete primary being displaced.
            Debug.LogWarning("Could not write save atomically: " + e.Message);
            try
            {
                // A missing temp file means nothing complete was written, so the call returns with
                // failure and the primary untouched.
                if (!File.Exists(tmp)) return;
                string backup = FilePath + ".bak";
                if (File.Exists(FilePath))
                {
                    // Manual fallback: drop the old .bak, move the primary to .bak, then move the
                    // temp file to the primary name.
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(FilePath, backup);
                }
                File.Move(tmp, FilePath);
                LastSaveSucceeded = true;
            }
            catch (Exception e2)
            {
                Debug.LogWarning("Could not commit save; previous complete backup retained: " + e2.Message);
            }
        }
    }
    /// <summary>
    /// Returns without Apply when storage is unavailable or busy, leaving every field as it was.
    /// </summary>
    public static void Load()
    {
        BrowserPersistence002.CheckInitialRead();
        if (BrowserPersistence002.StorageUnavailable)
        {
            Debug.LogWarning(BrowserPersistence002.Notice);
            return;
        }
        if (BrowserPersistence002.CriticalBusy)
        {
            // A late/re-entrant Load must never reselect an older backup over
            // a finalized transaction or build a journal for that stale file.
            Debug.LogWarning("Load held during browser commitment; current transaction retained.");
            return;
        }
        try
        {
            // The backup is read only when the primary is missing or unreadable, and the journal's
            // fallback choice is consulted only then as well.
            migrationRefund = 0; Dictionary<string, object> primary = ReadFile(FilePath);
            Dictionary<string, object> backup = primary == null ? ReadFile(FilePath + ".bak") : null;
            // Reconcile/fallback is the common crash-loop seam between the
            // primary atomic replace and journal observation/finalization.
            Dictionary<string, object> fallback = primary == null ?
                CampaignCommitmentJournal001.SelectFallbackSave(FilePath, backup) : null;
            // Precedence: primary, then journal fallback, then raw backup.
            Dictionary<string, object> d = primary ?? fallback ?? backup;
            // Runs before any return below, so cached forward state from an earlier load never
            // survives.
            ResetForwardLoad024();
            // Keys unknown to this code and the file's generation are taken from the chosen
            // document before any field is set.
            RememberUnknown(d);
            lastPrimaryTransaction002 = J.S(d, "save_transaction");
            // With no readable save, the journal reconciles without a primary and defaults are
            // applied; no browser write is sent.
            if (d == null) { CampaignCommitmentJournal001.Reconcile(FilePath, false); Apply(); return; }
            master = J.F(d, "master", master);
            music = J.F(d, "music", music);
            sfx = J.F(d, "sfx", sfx);
            fullscreen = J.B(d, "fullscreen", fullscreen);
            numbers = J.B(d, "numbers", numbers);
            screenFlash = J.B(d, "screen_flash", screenFlash);
            motionEffects = J.B(d, "motion_effects", motionEffects);
            aimAssist = J.B(d, "aim_assist", aimAssist);
            cinematic = J.B(d, "cinematic", cinematic);
            clickToMove = J.B(d, "click_to_move", clickToMove);
            pcBindings = J.Obj(d, "pc_bindings");
            // Defaults to true rather than the current value, unlike the settings above.
            heroCursors = J.B(d, "hero_cursors", true);
            cursorSize = Mathf.Clamp(J.I(d, "cursor_size", 48), 32, 64);
            impactShake = J.F(d, "impact_shake", impactShake);
            hitstop = J.F(d, "hitstop_amount", hitstop);
            difficulty = J.I(d, "difficulty", difficulty);
            // Recorded before the fallback below, so migration knows whether the file itself named
            // a real class.
            string savedClass = J.Get(d, "class") as string;
            bool legacyCompletionOwnerKnown = savedClass != null && GameData.Classes.ContainsKey(savedClass);
            chosenClass = J.S(d, "class", chosenClass);
            if (!GameData.Classes.ContainsKey(chosenClass)) chosenClass = "seltavik";
            hasRun = J.B(d, "has_run");
            stage = Mathf.Clamp(J.I(d, "stage"), 0, 5);
            encounter = Mathf.Max(0, J.I(d, "encounter"));
            campaignComplete = J.B(d, "campaign_completed");
            loadouts = J.Obj(d, "loadout");
            seeds = J.Obj(d, "campaign_seeds");
            districtMission = J.S(d, "district_mission");
            claimed = new HashSet<string>(J.Strings(J.Get(d, "claimed")));
            narrative = J.Obj(d, "narrative");
            pendingStory = J.S(d, "pending_story");
            storyLine = J.I(d, "story_line");
            fullCampaignCompleted = J.B(d, "full_campaign_completed");
            overclockUnlocked = J.B(d, "overclock_unlocked");
            infernoUnlocked = J.B(d, "inferno_unlocked");
            endgame = J.Obj(d, "endgame");
            gateway = J.Obj(d, "gateway");
            styleWardrobe = J.Obj(d, "style_wardrobe");
            gearAppearance = J.Obj(d, "gear_appearance");
            campaignProgression = J.Obj(d, "campaign_progression");
            prologueSeen = J.B(d, "prologue_seen");
            guardianComms = J.B(d, "guardian_comms", true);
            rumble = J.B(d, "rumble", true);
            touchControls = Mathf.Clamp(J.I(d, "touch_controls"), 0, 2);
            // A save without a version is treated as version 1 and migrated from there.
            loadedVersion = J.I(d, "save_version", 1);
            // Any hold from an earlier load is cleared before this file is classified.
            legacyProfileHoldPath003 = "";
            // A newer committed Inferno actor proves a private old-version
            // access exception independently of the hero being active now. Do
            // this before the ordinary migrator or any title/select/menu load
            // can install over the memory snapshot.
            if (StageLegacyAccess015(d)) { Apply(); return; }
            // Migrate can hold the profile when legacy records stay unresolved, which also stops
            // the load before journal reconciliation.
            Migrate(legacyCompletionOwnerKnown);
            if (LegacyProfileWriteHeld003) { Apply(); return; }
            // Close an interrupted finalize only after migration classifies the
            // current profile as committed V4 without consuming its pending.
            CampaignCommitmentJournal001.Reconcile(FilePath,
                primary != null || fallback != null);
            // A clean primary replaces the last pending transition. Backup
            // replicas are read-only recovery witnesses, never committed state.
            CampaignCommitmentJournal001.ObserveInstalledSave(FilePath, d);
            // Tells the journal when the loaded state came from its fallback rather than the
            // primary.
            if (fallback != null) CampaignCommitmentJournal001.ReportReplicaRecovery(FilePath);
            HoldLegacyBrowserResume015(d);
            // A pending forward intent holds the profile after everything else is installed.
            LoadForwardHold024(d);
            if (LegacyProfileWriteHeld003 || ForwardRouteHeld024) { Apply(); return; }
        }
        catch (Exception e) { Debug.LogWarning("Could not read save: " + e.Message); }
        Apply();
        // Do not immediately create/rewrite an active V2 namespace while a
        // forward route is held; its legacy source remains exactly intact.
        if (ForwardRouteHeld024) return;
        BrowserPersistence002.OrdinaryWrite(FilePath, lastPrimaryTransaction002);
    }
    /// <summary>
    /// Returns null for a missing, incomplete or unparsable file, a non-object root, or an object
    /// with neither "save_version" nor "class"; read errors are logged rather than thrown.
    /// </summary>
    static Dictionary<string, object> ReadFile(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            string data = File.ReadAllText(path);
            if (!CampaignCommitmentJournal001.IsCompleteJson(data)) return null;
            Dictionary<string, object> d = Json.Parse(data) as Dictionary<string, object>;
            return d != null && (d.ContainsKey("save_version") || d.ContainsKey("class")) ? d : null;
        }
        catch (Exception e) { Debug.LogWarning("Unreadable save " + path + ": " + e.Message); return null; }
    }
    /// <summary>
    /// Keeps a shallow copy of the document without the known keys, records which path it came from
    /// and takes the generation from it, clamped to 0 or more.
    /// </summary>
    static void RememberUnknown(Dictionary<string, object> d)
    {
        opaqueRoot = d == null ? new Dictionary<string, object>() : new Dictionary<string, object>(d);
        foreach (string key in KnownSaveKeys) opaqueRoot.Remove(key);
        opaquePath = FilePath; saveGeneration = Math.Max(0, J.I(d, "save_generation"));
    }
    static Dictionary<string, object> UnknownRootForSave()
    {
        // A direct Save without a prior Load (or after changing the override
        // path) still preserves known-file unknowns while replacing knowns.
        if (opaquePath != FilePath)
            RememberUnknown(ReadFile(FilePath) ?? ReadFile(FilePath + ".bak"));
        return opaqueRoot;
    }
    /// <summary>
    /// Legacy records are migrated first; unresolved records hold the profile and return before
    /// difficulty migration, the refund and the version bump.
    /// </summary>
    public static void Migrate(bool legacyCompletionOwnerKnown014 = false)
    {
        CampaignProgression.MigrateLegacy(loadedVersion, legacyCompletionOwnerKnown014);
        if (CampaignProgression.HasUnresolvedLegacyRecords003)
        {
            // Own the exact profile immediately. Do not leave it savable in a
            // disk-backed half-migration while the player presses Continue.
            legacyProfileHoldPath003 = FilePath;
            return;
        }
        Difficulty.Migrate(loadedVersion);
        // Saves at the current version change nothing below.
        if (loadedVersion >= SaveVersion) return;
        // v1 gear calibration is migrated, crediting obsolete stored calibration.
        int refund = 0;
        // Version 1 saves refund calibration from every item in each class's backpack, stash and
        // equipped slots.
        if (loadedVersion < 2)
            foreach (var kvp in loadouts)
            {
                var cls = J.Obj(kvp.Value);
                // Local helper adding each item's refund to the shared total.
                void Items(object list) { foreach (object o in J.Arr(list)) refund += MigrateItem(o); }
                Items(J.Get(cls, "backpack"));
                Items(J.Get(cls, "stash"));
                foreach (var slot in J.Obj(cls, "equipped")) refund += MigrateItem(slot.Value);
            }
        if (loadedVersion < 2 && endgame.ContainsKey("inbox"))
        {
            // v1 inbox items get the same calibration credit.
            void Items(object list) { foreach (object o in J.Arr(list)) refund += MigrateItem(o); }
            Items(endgame["inbox"]);
        }
        // Refunds are added to existing materials, e.g. 30 materials and a refund of 12 give 42.
        if (refund > 0)
            endgame["materials"] = J.I(endgame, "materials") + refund;
        migrationRefund = refund;
        loadedVersion = SaveVersion; // actual values persist with the next class-pick save
    }
    /// <summary>
    /// Items without positive calibration, or that Item.FromData cannot rebuild, refund nothing.
    /// Otherwise the rebuilt item's data is written back into the same dictionary, so the loadout
    /// or inbox is changed in place.
    /// </summary>
    static int MigrateItem(object data)
    {
        var dict = J.Obj(data);
        if (J.I(dict, "calibration", 0) <= 0) return 0;
        Item item = Item.FromData(dict);
        if (item == null) return 0;
        int refund = GearTiers.MigrateCalibration(item);
        foreach (var kvp in item.ToData()) dict[kvp.Key] = kvp.Value;
        return refund;
    }
    // Shared with Options' Back and Esc, which both abandon unsaved changes
    // by snapping back to the saved settings.
    public static void Apply()
    {
        // Volume is set in the editor too; only the screen mode changes are skipped there.
        AudioListener.volume = Mathf.Clamp01(master);
        if (Application.isEditor) return;
        var mode = fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        // Resizes only when the mode differs: fullscreen uses the display's native size, windowed
        // uses 1440 by 900.
        if (Screen.fullScreenMode != mode)
        {
            if (fullscreen) Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, mode);
            else Screen.SetResolution(1440, 900, mode);
        }
    }
    public static void ReceiveBrowserFullscreen(string state)
    {
    }
    }
}
