/*
 * Runs in-engine regression checks as coroutines on the Game component. One suite seeds per-hero
 * campaign records and checks difficulty-scaled XP gains, opening-level bonuses, death penalties,
 * save/reload, account rank rewards and the settings copy. The other drives the final chapter's
 * boss through its realm transition and checks the pause gates, the guidance and the kill. Each
 * suite refuses to run when the save path is the regular save file, works on a separate fixture
 * file, and in finally restores the path or the captured state. It then logs PASS or FAIL with the
 * failures count and quits with exit code 1 on any failure.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Chooses a diagnostic route from the command-line arguments. Index 0 is reserved for the
        /// NativeEarnedRestart019 request and is never matched by selector. Otherwise the first
        /// later route whose Selector equals an argument wins, and null means no route applies.
        /// </summary>
        static DiagnosticRoute ResolveDiagnosticRoute(string[] args, DiagnosticRoute[] routes)
        {
            // This is checked before the loop, so the request outranks any selector that is also
            // present. routes must hold at least one entry whenever this request can appear.
            if (NativeEarnedRestart019.Requested(args)) return routes[0];
            for (int route = 1; route < routes.Length; route++)
                if (System.Array.IndexOf(args, routes[route].Selector) >= 0) return routes[route];
            return null;
        }
        /// <summary>
        /// Seeds the campaign record for kind into one of four states, from difficulty (3 is
        /// Inferno, anything else is normal) and whether the endgame is reached. normal_difficulty
        /// is clamped to 0..2, so Inferno stores 2. For example, difficulty 3 with endgame gives
        /// state inferno_endgame, with original_complete and inferno_complete both true.
        /// </summary>
        void DifficultyXpOwnState013(string kind, int difficulty, bool endgame)
        {
            Dictionary<string, object> record = CampaignProgression.Record(kind);
            bool inferno = difficulty == 3;
            record["state"] = inferno
                ? (endgame ? "inferno_endgame" : "inferno_campaign")
                : (endgame ? "normal_endgame" : "normal_campaign");
            record["normal_difficulty"] = Mathf.Clamp(difficulty, 0, 2);
            record["original_complete"] = inferno || endgame;
            record["inferno_committed"] = inferno;
            record["inferno_complete"] = inferno && endgame;
            // Only Inferno captures a context snapshot into the record.
            if (inferno) record["inferno"] = CampaignProgression.CaptureContext();
            // Keeps the global difficulty in step when the seeded hero is the selected class.
            // Seeding any other hero leaves Prefs.difficulty alone.
            if (Prefs.chosenClass == kind) Prefs.difficulty = CampaignProgression.EffectiveDifficulty(kind);
        }
        /// <summary>
        /// Zeroes the hero's private xpFraction by reflection, so fractional credit left by an
        /// earlier step cannot push a later expected total up by one. If the field is renamed,
        /// GetField returns null and SetValue throws.
        /// </summary>
        void DifficultyXpResetFraction013()
        { typeof(Hero).GetField("xpFraction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(hero, 0f); }
        void DifficultyXpActualChecks013()
        {
            string kind = hero.kind;
            // With the Normal state the caller seeded, the hero's own rate must be exactly 1.
            Check(Difficulty.ExperienceMultiplier(kind) == 1f, "XP013 fresh own Normal uses the original XP rate");
            foreach (int difficulty in new[] { 0, 1, 2, 3 })
            {
                // Each pass reseeds this hero at one difficulty with the endgame reached. The
                // expected rates are 1x for 0 and 1, 1.2x for Hard (2) and 1.4x for Inferno (3).
                DifficultyXpOwnState013(kind, difficulty, true);
                DifficultyPrepareLevel(6, 0);
                DifficultyXpResetFraction013();
                hero.GainXp(10);
                // Level 6 carries no opening bonus, so 10 XP becomes 10, 12 or 14. Applying the
                // Hard rate twice would give 14 instead of 12.
                Check(hero.xp == (difficulty == 3 ? 14 : difficulty == 2 ? 12 : 10),
                    "XP013 own character multiplier is applied once " + difficulty);

                DifficultyPrepareLevel(6, 0);
                DifficultyXpResetFraction013();
                int before = DifficultyPendingLevelNotices();
                // The carried fraction lets five awards of 1 add up to 5 times the rate, for
                // example 5 x 1.4 = 7 on Inferno. No level-up notice may be queued by these small
                // awards.
                for (int award = 0; award < 5; award++) hero.GainXp(1);
                Check(hero.xp == (difficulty == 3 ? 7 : difficulty == 2 ? 6 : 5)
                    && DifficultyPendingLevelNotices() == before,
                    "XP013 five small bonus awards complete fractional credit without a new-level banner " + difficulty);

                DifficultyPrepareLevel(1, 0);
                DifficultyXpResetFraction013();
                for (int award = 0; award < 5; award++) hero.GainXp(1);
                // At level 1 the opening multiplier stacks with the difficulty rate, and the
                // product is floored once over the whole 5 points.
                int openingXp = Mathf.FloorToInt(5f * GameData.OpeningXpMultiplier(1)
                    * Difficulty.ExperienceMultiplier(kind));
                Check(hero.xp == openingXp,
                    "XP013 opening bonus and fractional carry compose with own difficulty " + difficulty);

                DifficultyPrepareLevel(4, 0);
                DifficultyXpResetFraction013();
                hero.GainXp(10);
                // Level 4's opening multiplier is 1.25, so 10 XP becomes 12.5 before the
                // difficulty rate. That floors to 12 on Normal, 15 on Hard and 17 on Inferno.
                Check(hero.xp == Mathf.FloorToInt(12.5f * Difficulty.ExperienceMultiplier(kind)),
                    "XP013 level4 opening bonus is 1.25 " + difficulty);

                // Account fixture at rank 1 with 1240 XP and an unrelated records entry. The
                // next-rank threshold is 1280, so an 80-point reward must roll over once: Normal
                // leaves 1240+80-1280 = 40, and Inferno leaves 1240+112-1280 = 72.
                Prefs.endgame = new Dictionary<string, object> { { "rank", 1 }, { "xp", 1240 },
                    { "records", new Dictionary<string, object> { { "keep", "unchanged" } } } };
                int oldRank = EndgameAccount.Rank;
                EndgameAccount.Gain(80, kind);
                // The account reward is rounded to nearest, while the character gains above are
                // floored.
                int expectedAccount = Mathf.RoundToInt(80 * Difficulty.ExperienceMultiplier(kind));
                Check(EndgameAccount.Rank == oldRank + 1
                    && EndgameAccount.Xp == 1240 + expectedAccount - 1280,
                    "XP013 same own rate applies once to Overclock threshold " + difficulty);
                // A rank-up must rewrite only rank and XP; the nested records dictionary keeps its
                // keep entry.
                Check(J.S(J.Obj(EndgameAccount.Data(), "records"), "keep", "") == "unchanged",
                    "XP013 reward leaves account records intact " + difficulty);
            }

            // Actual own Hero/save/death path: Hard is no-loss, Inferno keeps the existing 20% XpNeeded charge.
            DifficultyXpOwnState013(kind, 2, true);
            // Level 10 with 40 XP is the baseline a Hard death must leave unchanged. Storage and
            // account are serialized to strings, so any change shows up as a text difference.
            DifficultyPrepareLevel(10, 40);
            DifficultyXpResetFraction013();
            string itemsBefore = StorageOwned(hero); string accountText = Json.Write(EndgameAccount.Data());
            int pointsBefore = hero.tree.Points();
            // Play mode is set before the lethal hit; its source point is 100 units to the hero's
            // left.
            mode = GameMode.Play;
            hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical");
            Check(hero.dead && hero.level == 10 && hero.xp == 40 && hero.tree.Points() == pointsBefore
                && StorageOwned(hero) == itemsBefore, "XP013 actual own Hard lethal hit loses no character XP, level, earned points or items");
            Check(DeathExperienceNotice == "No XP lost on Hard." && Json.Write(EndgameAccount.Data()) == accountText,
                "XP013 Hard death copy and account state agree");
            // Reloading Prefs and restoring this hero's loadout shows the no-loss state was
            // written to the fixture file and not only held in memory.
            Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, kind));
            Check(hero.level == 10 && hero.xp == 40 && Difficulty.ForHero(kind) == 2,
                "XP013 Hard no-loss state survives actual isolated save/reload");

            DifficultyXpOwnState013(kind, 3, true);
            DifficultyPrepareLevel(10, 0);
            DifficultyXpResetFraction013();
            // Buys the rank later read back with Rank(0, 3), so the level loss can be checked
            // against an owned gated rank.
            Check(hero.tree.Buy(0, 3), "XP013 declared level-gated skill fixture owns its rank");
            int inventedPointsBefore = hero.tree.Points(), spentBefore = hero.tree.Spent();
            // The Inferno penalty is 20% of the level-10 requirement, rounded up. From 0 XP it
            // drops the hero to level 9 at XpNeeded(9) minus that amount. EarnedLevel stays 10,
            // and the point and spent totals stay put.
            int penaltyXp = Mathf.CeilToInt(GameData.XpNeeded(10) * 0.20f);
            mode = GameMode.Play;
            hero.TakeDamage(1000000f, hero.Position + Vector2.left * 100f, false, "physical");
            Check(hero.dead && hero.level == 9 && hero.xp == GameData.XpNeeded(9) - penaltyXp
                && hero.tree.EarnedLevel == 10 && hero.tree.Points() == inventedPointsBefore
                && hero.tree.Spent() == spentBefore, "XP013 actual own Inferno death retains the existing 20% rollback and earned budget");
            // Sending the death notice again must not subtract the penalty a second time.
            int penalized = hero.xp; ActorDied(hero);
            Check(hero.xp == penalized && hero.level == 9, "XP013 repeated death notification never charges twice");
            Prefs.Load(); hero.Restore(J.Obj(Prefs.loadouts, kind));
            Check(hero.level == 9 && hero.xp == penalized && hero.tree.EarnedLevel == 10
                && hero.tree.Rank(0, 3) == 1, "XP013 Inferno loss and owned gated rank survive actual isolated save/reload");

            // The hero is revived in Pause and climbs back to level 10 one point at a time.
            // Because level 10 was already earned, this must add no skill points and queue no
            // banners. The guard caps the loop at 10000 awards so a stalled gain cannot hang the
            // run.
            hero.dead = false; mode = GameMode.Pause; int recoveredBefore = DifficultyPendingLevelNotices();
            for (int guard = 0; guard < 10000 && hero.level < 10; guard++) hero.GainXp(1);
            Check(hero.level == 10 && hero.tree.Points() == inventedPointsBefore
                && DifficultyPendingLevelNotices() == recoveredBefore, "XP013 higher Inferno XP recovers the old level without farming new skill points or banners");

            // Threshold edge and cap: upward overflow cannot become account rank progress.
            DifficultyXpOwnState013(kind, 2, true);
            // At Hard, one point short of level 7, a single award reaches the threshold and makes
            // 7 the new earned level.
            DifficultyPrepareLevel(6, GameData.XpNeeded(6) - 1); DifficultyXpResetFraction013(); hero.GainXp(1);
            Check(hero.level == 7 && hero.tree.EarnedLevel == 7,
                "XP013 own Hard bonus preserves exact threshold and new-highest ownership");
            // One point short of level 29's threshold, the award lands on the cap of 30 with XP at
            // 0 instead of keeping overflow.
            DifficultyPrepareLevel(29, GameData.XpNeeded(29) - 1); DifficultyXpResetFraction013(); hero.GainXp(1);
            Check(hero.level == 30 && hero.xp == 0 && hero.tree.EarnedLevel == 30,
                "XP013 character cap remains 30 without converting overflow into Overclock");

            // No cross-hero leakage: selecting another kind does not charge its different save.
            string other = kind == "angela" ? "lyra" : "angela";
            DifficultyXpOwnState013(kind, 2, true); DifficultyXpOwnState013(other, 3, true);
            // The global selection now points at the other hero on Inferno. Gains for the supplied
            // kind must still use its own Hard rate, so 10 XP gives 12.
            Prefs.chosenClass = other; Prefs.difficulty = 3;
            DifficultyPrepareLevel(6, 0); DifficultyXpResetFraction013(); hero.GainXp(10);
            Check(hero.xp == 12 && Difficulty.ExperienceMultiplier(kind) == 1.2f,
                "XP013 supplied Hero kind never inherits the globally selected Inferno hero");
            // A fresh account at 0 XP: 100 for the Hard hero gives 120, then 100 for the Inferno
            // hero adds 140 for 260. Each award uses the rate of the hero passed in, not the
            // selected one.
            Prefs.endgame = new Dictionary<string, object> { { "rank", 1 }, { "xp", 0 } };
            EndgameAccount.Gain(100, kind);
            Check(EndgameAccount.Xp == 120,
                "XP013 supplied account reward hero never inherits global chosen difficulty");
            Prefs.chosenClass = kind; Prefs.difficulty = 2;
            EndgameAccount.Gain(100, other);
            Check(EndgameAccount.Xp == 260,
                "XP013 supplied Inferno account reward receives its own bonus while Hard is selected");

            // Normal difficulty isolates the opening bonuses: four awards of 1 at level 4 give 4 x
            // 1.25 = 5.
            DifficultyXpOwnState013(kind, 1, true);
            DifficultyPrepareLevel(4, 0); DifficultyXpResetFraction013();
            for (int grant = 0; grant < 4; grant++) hero.GainXp(1);
            Check(hero.xp == 5, "XP002 four small level4 rewards retain all five XP");
            DifficultyPrepareLevel(3, GameData.XpNeeded(3) - 1);
            // From one short of level 4, the expected 13 means 14 was credited at the level-3
            // rate: 1 to reach the threshold and 13 carried over. The next 20 at level 4 then add
            // 25, for 38.
            DifficultyXpResetFraction013(); hero.GainXp(10);
            Check(hero.level == 4 && hero.xp == 13, "XP002 level3 award uses its starting-level bonus through rollover");
            hero.GainXp(20);
            Check(hero.level == 4 && hero.xp == 38, "XP002 following level4 reward uses the reduced bonus once");
            DifficultyPrepareLevel(5, GameData.XpNeeded(5) - 1);
            // 4 XP at level 5 credits 5: 1 crosses into level 6 and 4 are kept. At level 6 the
            // next 20 add exactly 20.
            DifficultyXpResetFraction013(); hero.GainXp(4);
            Check(hero.level == 6 && hero.xp == 4, "XP002 level5 bonus preserves exact level6 rollover");
            hero.GainXp(20);
            Check(hero.level == 6 && hero.xp == 24, "XP002 bonus ends at level6 without changing later rewards");

            Log("DIFFICULTY_XP013 actual own Hero gains/Hard death/Inferno20% death/save restore/point ownership/OC/no-cross-hero checks; declared seeded fixture only");
        }
        IEnumerator DifficultyXpDescriptionChecks013()
        {
            // One wide desktop size and two narrow ones. Widths under 1000 count as mobile
            // landscape with touch setting 1; wider sizes use 2.
            foreach (Vector2Int size in new[] { new Vector2Int(2560, 1250), new Vector2Int(844, 390), new Vector2Int(640, 360) })
            {
                Screen.SetResolution(size.x, size.y, false);
                // Waits for the resolution change to settle before any layout is read.
                yield return Frames(8);
                bool mobileLandscape = size.x < 1000;
                Controls.SetBrowserMobile(mobileLandscape);
                Prefs.touchControls = mobileLandscape ? 1 : 2;
                foreach (int difficulty in new[] { 2, 3 })
                {
                    // Reseeds the chosen hero at Hard or Inferno and reopens settings, so the
                    // explanation text reflects that record.
                    DifficultyXpOwnState013(chosen, difficulty, true); menus.ShowSettings(false);
                    yield return Frames(6);
                    Text copy = null;
                    foreach (Text text in menus.GetComponentsInChildren<Text>(true))
                        if (text.name == "DifficultyExplanation") { copy = text; break; }
                    // Hard copy must state 20% more and no loss on death. Inferno copy must state
                    // 40% more and the 20% death cost, matching the rates checked in the gain
                    // tests.
                    Check(copy != null && copy.text.Contains(difficulty == 2 ? "20% more" : "40% more")
                        && copy.text.Contains(difficulty == 2 ? "No XP loss on death." : "Death costs 20%"),
                        "XP013 actual settings copy agrees with own mode " + difficulty + " " + size);
                    Canvas.ForceUpdateCanvases();
                    // Forces layout first so the rect is current. The half-pixel slack absorbs
                    // float rounding when the text is exactly as tall as it needs to be.
                    Check(copy != null && copy.rectTransform.rect.height + 0.5f >= copy.preferredHeight,
                        "XP013 actual wrapped difficulty and commitment copy fits reserved panel " + difficulty + " " + size);
                    // Scrolls the settings list to the bottom (0 in normalized terms) and clears
                    // the UI selection before the screenshot.
                    foreach (ScrollRect scroll in menus.GetComponentsInChildren<ScrollRect>(true))
                        if (scroll.name == "SettingsScroll") scroll.verticalNormalizedPosition = 0f;
                    if (UnityEngine.EventSystems.EventSystem.current != null) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                    yield return Frames(3);
                    yield return Shot("xp013_settings_" + difficulty + "_" + size.x + "x" + size.y, true);
                }
            }
            // Leaves the menu closed and the game paused after the screenshots.
            menus.Clear(); mode = GameMode.Pause;
            Log("XP013_SETTINGS actual wrapped desktop/mobile-landscape mode copy; isolated seeded states, programmatic scroll, no physical-device claim");
        }
        IEnumerator DifficultyXpTests013()
        {
            yield return Frames(5);
            // The real path is kept so the finally block can point Prefs back at it.
            string originalPath = Prefs.FilePath;
            // Stops before touching Prefs when the current file is the regular save name. The quit
            // uses exit code 1.
            if (Path.GetFileName(originalPath) == "seltavik_save.json")
            { Check(false, "XP013 requires isolated early test dispatch"); log?.Close(); Application.Quit(1); yield break; }
            // Whatever happens inside, finally restores the real path and clears
            // testCrashBeforeReplace.
            try
            {
                // All later saves go to a fixture file in the output directory, starting from
                // empty progression, account and loadout maps with version 4 marked as loaded.
                Prefs.UseFile(Path.Combine(OutDir(), "difficulty_xp013_fixture.json"));
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.endgame = new Dictionary<string, object>();
                Prefs.loadouts = new Dictionary<string, object>(); Prefs.loadedVersion = 4;
                Prefs.difficulty = 1;
                // Starts a fresh lyra game and answers the pending continue prompt before its
                // Normal record is seeded.
                NewGame("lyra"); yield return Frames(2); menus.PendingContinue(); yield return Frames(3);
                mode = GameMode.Pause; menus.Clear(); DifficultyXpOwnState013(chosen, 1, true);
                StorageGuard(DifficultyXpActualChecks013, "own XP013 actual regression");
                yield return XpMeterChecks();
                yield return DifficultyXpDescriptionChecks013();
            }
            finally { Prefs.UseFile(originalPath); Prefs.testCrashBeforeReplace = false; }
            Log(failures == 0 ? "DIFFICULTY_XP013_PASS" : "DIFFICULTY_XP013_FAIL failures=" + failures);
            // Exit code 0 only when no check failed.
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Follows the same isolation pattern as the XP suite. It also snapshots preferences,
        /// random state, mobile flag and bot input, and writes a JSON report under its own output
        /// folder.
        /// </summary>
        IEnumerator Finale022StateTests1496()
        {
            yield return Frames(5); automated = true;
            if (Path.GetFileName(Prefs.FilePath) == "seltavik_save.json")
            { Check(false, "1496 requires isolated early test dispatch"); log?.Close(); Application.Quit(1); yield break; }
            string root1496 = Path.Combine(OutDir(), "finale022_1496");
            Directory.CreateDirectory(root1496);
            // Captured here so the finally block can put every one of them back.
            var savedPrefs1496 = NgCapturePrefs001(); var savedRandom1496 = Random.state;
            bool savedMobile1496 = Controls.CompactMobile; BotInput savedBot1496 = Controls.Bot;
            // Report skeleton written at the end. manual_gates lists the stills that still need a
            // human look.
            var report1496 = new Dictionary<string, object>
            {
                { "schema", "finale022_state1496" }, { "build_guid", Application.buildGUID },
                { "fixture_kind", "transparent state fixture (1520): test-only jump to the finale beat, " +
                    "KillAll fast-forward, one-shots created through their private methods and ticked by hand; " +
                    "not an ordinary-input clear" },
                { "manual_gates", new List<object> { "purge/lock/deletion warning stills: the hatched danger reads to " +
                    "its lethal edge on the realm floor", "realm stills: platform, rim, monoliths and lair read as " +
                    "one digital/lair realm" } }
            };
            try
            {
                // A new GUID in the name gives each run its own fixture save file.
                Prefs.UseFile(Path.Combine(OutDir(), "finale022_1496_" + System.Guid.NewGuid().ToString("N") + ".json"));
                Prefs.campaignProgression = new Dictionary<string, object>(); Prefs.loadouts = new Dictionary<string, object>();
                Prefs.endgame = new Dictionary<string, object>(); Prefs.gateway = new Dictionary<string, object>();
                Prefs.seeds = new Dictionary<string, object>(); Prefs.narrative = new Dictionary<string, object>();
                // Clears completion, unlock and run flags so the final chapter starts from a clean
                // campaign state.
                Prefs.claimed = new HashSet<string>(); Prefs.infernoUnlocked = Prefs.fullCampaignCompleted
                    = Prefs.campaignComplete = Prefs.hasRun = false;
                Prefs.loadedVersion = 4; Prefs.difficulty = 1;
                // Removes any bot so only this fixture moves the hero.
                Controls.Bot = null;
                // PreviewPump033 runs the body. An exception from it arrives in this callback,
                // where it is recorded as a failed check and logged.
                yield return PreviewPump033(Finale022Body1496(report1496),
                    error1496 => { Check(false, "1496 finale022 fixture exception: " + error1496.Message);
                        Log("FINALE022_1496_EXCEPTION " + error1496); });
            }
            finally
            {
                var interrupted1496 = this;
                // Releases both pause gates (storage busy and portrait orientation), restores the
                // mobile flag, clears the level and hazards and returns to the menu. Then it
                // restores the captured preferences, bot and random state.
                BrowserPersistence002.CriticalBusy = false; Controls.SetBrowserOrientation("landscape", true);
                Controls.SetBrowserMobile(savedMobile1496); interrupted1496.RefreshMobileOrientation();
                interrupted1496.ClearLevel(); interrupted1496.hazards.Clear(); interrupted1496.mode = GameMode.Menu;
                NgRestorePrefs001(savedPrefs1496); Controls.Bot = savedBot1496; Random.state = savedRandom1496;
            }
            // Written after the finally block, so the report carries the final failure count even
            // when the body stopped early.
            report1496["failures"] = failures; File.WriteAllText(Path.Combine(root1496, "finale022_state1496.json"), Json.Write(report1496));
            Log(failures == 0 ? "FINALE022_STATE1496_PASS" : "FINALE022_STATE1496_FAIL failures=" + failures);
            log?.Close(); Application.Quit(failures != 0 ? 1 : 0);
        }
        /// <summary>
        /// Reads a private instance field by name for checks on internal clocks and flags. The
        /// lookup is on the given type, so callers pass the declaring type. A missing field throws
        /// with the type and name, and a wrong T fails at the cast.
        /// </summary>
        static T Field1496<T>(object owner, System.Type type, string name)
        {
            var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (field == null) throw new System.InvalidOperationException("1496 review field missing: " + type.Name + "." + name);
            return (T)field.GetValue(owner);
        }
        IEnumerator Finale022Body1496(Dictionary<string, object> report)
        {
            // Builds stage 5 from a fixed seed so the layout and the boss beat match on every run.
            NewGame("seltavik"); yield return Frames(2); menus.PendingContinue(); yield return Frames(2);
            mode = GameMode.Pause; menus.Clear(); stage = Prefs.stage = 5; Prefs.seeds["5"] = 1229;
            BuildStage(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
            MilitaryNetState2400 = MilitaryNetChaosReady2400;
            Check(world != null && world.HasRealm022 && !world.RealmActive022, "1496 the final chapter reserves an unopened Fennoria Realm");
            int bossBeat = -1;
            // There is no break, so the last beat whose role is boss is used.
            for (int b = 0; b < beats.Count; b++) if (J.S(J.Obj(beats[b]), "role", "") == "boss") bossBeat = b;
            Check(bossBeat >= 0, "1496 the final chapter has its boss beat");
            if (bossBeat < 0) yield break;
            // The claimed count is kept to prove at the end that the fixture granted no rewards.
            report["boss_beat"] = bossBeat; int claimed = Prefs.claimed.Count;
            yield return Finale022Begin1496(bossBeat, "first");
            // Each phase ends the body when the previous one missed its expected state; the checks
            // already failed stand as the result.
            if (boss == null || !boss.IsFinale) yield break;
            yield return Finale022ToFusion1496(report, true);
            if (boss == null || boss.dead || boss.finaleTier != 2 || !world.RealmActive022) yield break;
            yield return Shot("finale022_1496_realm_incarnate", true);
            Finale022GuidanceAlive1496(report);
            mode = GameMode.Pause;
            // Pause mode holds play while the one-shots are created and ticked by hand.
            var geometry = new List<object>(); report["one_shots"] = geometry;
            foreach (int kind in new[] { 2, 7, 8 })
                yield return Finale022Geometry1496(kind, geometry);
            yield return Finale022Temporal2411(report);
            yield return Finale022Lethal1496(report);
            yield return Finale022Retry1496(bossBeat, report);
            if (boss == null || !boss.IsFinale || mode != GameMode.Play) yield break;
            // God mode is set again after the retry so the second run cannot end in a death.
            hero.godMode = true;
            yield return Finale022ToFusion1496(report, false);
            Check(world.RealmActive022 && boss != null
                && boss.finaleTier == 2, "1496 the realm opens again after TRY AGAIN");
            // Up to 200 rounds of KillAll at 0.05 s, about 10 seconds, until the boss dies. Then
            // up to another 10 seconds for the encounter index to move past the boss beat.
            for (int i = 0; i < 200 && boss != null && !boss.dead; i++) { KillAll(); yield return Seconds(0.05f); }
            for (int i = 0; i < 200 && encounter == bossBeat && mode == GameMode.Play; i++) yield return Seconds(0.05f);
            Check(boss != null && boss.dead && encounter == bossBeat + 1, "1496 the Incarnate falls and the finale encounter clears");
            Zone last = world.zones[world.zones.Count - 1]; Vector2 goal = ObjectivePosition(); Pickup exit = PortalPickup();
            report["after_kill"] = new Dictionary<string, object>
            {
                { "last_zone", last.name }, { "objective", new List<object> { goal.x, goal.y } },
                { "portal", exit == null ? null : new List<object> { exit.Position.x, exit.Position.y } },
                { "portal_to_objective", exit == null ? -1f : Vector2.Distance(exit.Position, goal) }
            };
            // After the kill the objective must be the last zone's point, the realm dais. The
            // portal's distance to it is only reported, not checked.
            Check(last.name == "THE FENNORIA REALM" && goal == Iso.World(last.at),
                "1496 after the kill guidance uses the existing last-zone target, which is the realm dais");
            Check(exit != null, "1496 the exit portal exists after the Incarnate falls");
            Check(Prefs.claimed.Count == claimed && !Prefs.campaignComplete, "1496 fixture claims no rewards and completes no campaign");
            yield return Shot("finale022_1496_after_kill", true);
        }
        IEnumerator Finale022Begin1496(int bossBeat, string label)
        {
            // Jumps straight to the boss encounter with a level-30, full-health, invulnerable hero
            // placed 100 units left of the objective.
            encounter = bossBeat; objective = Instruction(encounter); hero.level = 30; hero.RecalculateEquipment(); hero.hp = hero.maxHp; hero.godMode = true;
            hero.Position = world.NearestWalkable(ObjectivePosition() + new Vector2(-100f, 0f), hero.radius); SnapCamera(); EnterPlay();
            // Up to three times, stands the hero on the objective and collects the Lift pickup.
            // The loop stops the first time none is present.
            for (int entry = 0; entry < 3; entry++)
            { hero.Position = world.NearestWalkable(ObjectivePosition(), hero.radius); yield return Frames(3); Pickup p = Lift(); if (p == null) break; p.Collect(); yield return Frames(2); }
            // Waits about 10 seconds at most for the finale encounter, moving the hero back onto
            // the objective while the encounter is not active.
            for (int i = 0; i < 200 && !(encounterActive && boss != null && boss.IsFinale); i++)
            { if (!encounterActive) hero.Position = world.NearestWalkable(ObjectivePosition(), hero.radius); yield return Seconds(0.05f); }
            Check(encounterActive && boss != null && boss.IsFinale && boss.finaleTier == 0 && boss.finaleNext < 0,
                "1496 " + label + " finale encounter begins with Chaos (tier 0)");
        }
        IEnumerator Finale022ToFusion1496(Dictionary<string, object> report, bool gates)
        {
            // Uses real time, so the 150-second budget still runs while the gates stop game time.
            // With gates false, gated starts true and the pause gates are skipped.
            float start = Time.realtimeSinceStartup; bool gated = !gates; bool transportSeen = false;
            while (Time.realtimeSinceStartup - start < 150f)
            {
                // Stops when the boss is gone or dead, when play mode ends, or when tier 2 is
                // reached with no pending transition inside an active realm.
                if (boss == null || boss.dead || mode != GameMode.Play
                    || (boss.finaleTier == 2 && boss.finaleNext < 0 && world.RealmActive022)) break;
                // When the next transition is tier 2, the gates run once. The loop then re-reads
                // state without calling KillAll on that pass.
                if (!gated && boss.finaleNext == 2)
                { gated = true; yield return Finale022PauseGates1496(report); continue; }
                // Checked only on the first pass where the realm is active, since the transport
                // should carry hero and boss together.
                if (world.RealmActive022 && !transportSeen)
                {
                    transportSeen = true;
                    Vector2Int onRealm = Iso.Cell(hero.Position), bossOnRealm = Iso.Cell(boss.Position);
                    Check(world.InRealm022(onRealm.x, onRealm.y) && world.InRealm022(bossOnRealm.x, bossOnRealm.y),
                        "1496 the transport carries the hero and the boss onto the realm platform");
                }
                // KillAll runs only while no transition is pending, so it is never issued during
                // one.
                if (boss.finaleNext < 0) KillAll();
                yield return Seconds(0.05f);
            }
            if (gates) Check(gated, "1496 transition 2 was observed before its realm transport");
            Check(boss != null && !boss.dead && boss.finaleTier == 2 && Finale022Fixture1496.RealmActive22Safe1496(world)
                && UnityEngine.Object.FindAnyObjectByType<FennoriaRealm022>() != null,
                "1496 the forced fusion completes inside the opened realm");
        }
        // One gate at a time, each asserting a frozen realm clock, transport state and still
        // actors and camera, then release and resume.
        IEnumerator Finale022PauseGates1496(Dictionary<string, object> report)
        {
            FennoriaRealm022 realm = UnityEngine.Object.FindAnyObjectByType<FennoriaRealm022>();
            Check(realm != null && UnityEngine.Object.FindAnyObjectByType<FennoriaVoid>() == null,
                "1496 transition 2 starts the realm presenter, not the old void");
            if (realm == null) yield break;
            var rows = new List<object>(); report["pause_gates"] = rows;
            foreach (string gate in new[] { "portrait", "storage" })
            {
                // Samples the realm clock, the boss transition delay, the transport flag, the
                // actor positions and the camera before the gate is engaged.
                float elapsed0 = Field1496<float>(realm, typeof(FennoriaRealm022), "elapsed");
                float delay0 = Field1496<float>(boss, typeof(Foe), "finaleDelay");
                bool transported0 = Field1496<bool>(realm, typeof(FennoriaRealm022), "transported");
                Vector2 heroAt = hero.Position, bossAt = boss.Position; Vector3 camAt = cam.transform.position;
                // The portrait gate uses browser mobile plus portrait orientation; the storage
                // gate uses the critical-save busy flag.
                if (gate == "portrait") { Controls.SetBrowserMobile(true); Controls.SetBrowserOrientation("portrait", true); RefreshMobileOrientation(); }
                else BrowserPersistence002.CriticalBusy = true;
                Check(gate == "portrait" ? MobilePortraitBlocked : BrowserCommitBusy002, "1496 " + gate + " gate is engaged");
                // Waits 1.5 s while blocked; any change in the sampled values means time or
                // movement got past the gate.
                yield return Seconds(1.5f);
                float elapsed1 = Field1496<float>(realm, typeof(FennoriaRealm022), "elapsed");
                float delay1 = Field1496<float>(boss, typeof(Foe), "finaleDelay");
                bool transported1 = Field1496<bool>(realm, typeof(FennoriaRealm022), "transported");
                bool still = hero.Position == heroAt && boss.Position == bossAt && cam.transform.position == camAt;
                // Disengage and let the realm resume.
                if (gate == "portrait") { Controls.SetBrowserOrientation("landscape", true); Controls.SetBrowserMobile(false); RefreshMobileOrientation(); }
                else BrowserPersistence002.CriticalBusy = false;
                // 0.3 s after release must be long enough for the realm clock to move again.
                yield return Seconds(0.3f);
                float elapsed2 = Field1496<float>(realm, typeof(FennoriaRealm022), "elapsed");
                rows.Add(new Dictionary<string, object>
                { { "gate", gate }, { "elapsed_before", elapsed0 }, { "elapsed_during", elapsed1 },
                  { "elapsed_after_release", elapsed2 }, { "transition_left_before", delay0 },
                  { "transition_left_during", delay1 }, { "transported_before", transported0 },
                  { "transported_during", transported1 }, { "actors_camera_still", still } });
                Check(!transported0 && !transported1, "1496 " + gate + " wait: no realm transport while blocked");
                // Exact float equality is intended, because a frozen clock must not change at all.
                Check(elapsed1 == elapsed0, "1496 " + gate + " wait: the realm clock does not advance (" + elapsed0 + " -> " + elapsed1 + ")");
                Check(delay1 == delay0, "1496 " + gate + " wait: the fusion transition clock does not advance (" + delay0 + " -> " + delay1 + ")");
                Check(still, "1496 " + gate + " wait: hero, boss and camera do not move");
                Check(elapsed2 > elapsed1, "1496 " + gate + " release: the realm clock resumes");
            }
        }
        // The ordinary guidance path re-reads the boss's live position.
        void Finale022GuidanceAlive1496(Dictionary<string, object> report)
        {
            Vector2 goal = ObjectivePosition();
            // Refreshes the HUD, minimap and canvases first, so the marker and the minimap image
            // reflect the boss's current position.
            hud.Refresh(); hud.minimap.Refresh(); Canvas.ForceUpdateCanvases();
            MapData.Marker marker = MapData.Markers(this).Find(x => x.id == "objective");
            // Finds the minimap objective image by its child path; a missing object counts as
            // inactive.
            Image minimap = hud.minimap.transform.Find("Back/Objective")?.GetComponent<Image>();
            bool minimapActive = minimap != null && minimap.gameObject.activeInHierarchy;
            report["guidance_alive"] = new Dictionary<string, object>
            { { "objective", new List<object> { goal.x, goal.y } }, { "boss", new List<object> { boss.Position.x, boss.Position.y } },
              { "marker_found", marker != null }, { "minimap_objective_active", minimapActive }, { "hud_objective", objective } };
            Check(goal == boss.Position, "1496 realm guidance follows the live Incarnate (1412)");
            Check(marker != null && marker.position == boss.Position && marker.requirement == MapData.Requirement.Required,
                "1496 the required map/minimap objective marker is the live Incarnate");
        }
    }
}
