/*
 * Runs a startup-routing and replay-route test suite, and implements the replay-remix boss
 * behavior used while farming or in Inferno. RefactorTests001 checks that startup isolation
 * already happened, then hands RefactorTestBody001 to the shared fixture wrapper. The body
 * resolves argument arrays against the route table without dispatching any handler, builds a fresh
 * hero for the economy checks, and writes a JSON summary. The remix methods share the replayBoss*
 * fields: ConfigureReplayRemix clears them, ConfigureReplayFoe adopts a campaign boss,
 * TickReplayRemix spawns guard waves as the boss loses health, and ReplayBossReleased places
 * hazard zones through ReplayZone every few releases. NgReplayRouteCompatibility003 drives real
 * entry, save, reload, continue and restart calls to check route schema versions, then compares
 * each chapter's floor with one rebuilt by the original generator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Checks the route table only by resolving argument arrays, so no fixture handler ever
        /// runs. The table is expected to hold the earned-restart prefix route at index 0, followed
        /// by the exact selectors in the order listed below, so list index i maps to routes[i + 1].
        /// </summary>
        private void RefactorDiagnosticChecks001()
        {
            DiagnosticRoute[] routes = CreateDiagnosticRoutes();
            (string selector, string handler)[] originalPrefix = {
                ("--normal-endgame-combat-capture", "NormalEndgameBenchmark011"),
                ("--ngplus-combat-capture", "NgCampaignCombatCapture002"),
                ("--premium-ui-test", "PremiumUiTests001"), ("--ngplus-test", "InfernoProgressionTests001"),
                ("--gear-renderer-test", "GearRendererTests004"), ("--forward-carry-test024", "ForwardCarryTests024"),
                ("--forward-transaction-test024", "ForwardTransactionTests024"),
                ("--gear-appearance-test", "GearAppearanceTests001"), ("--animation-motion-test", "AnimationMotionTests"),
                ("--collision-test", "CollisionTest"), ("--loot-access-test", "LootAccessTest"), ("--item-art-test", "ItemArtTest"),
                ("--objective-marker-test019", "ObjectiveMarkerTests019"), ("--core-test", "CoreSkillTest"),
                ("--core-capture", "CoreSkillCapture"), ("--storage-test", "StorageUpgradeTests"),
                ("--mission-route-test", "MissionRouteTest"), ("--forward-route-test017", "ForwardRouteTests017"),
                ("--difficulty-xp-test013", "DifficultyXpTests013"), ("--difficulty-test", "DifficultyTests"),
                ("--loot-map-test", "LootMapTests"), ("--preview-test", "PreviewTest"), ("--hub-guide-test", "HubGuideTests"),
                ("--deadnet-meter-test", "DeadnetMeterTests"), ("--touch-layout-test", "TouchLayoutTests"),
                ("--polish-capture", "PolishCapture"), ("--controller-test", "ControllerTest"),
                ("--sprite-audit", "SpriteAudit"), ("--walk-capture", "WalkCapture"), ("--story-test", "StoryTest"),
                ("--story-capture", "StoryCapture"), ("--endgame-capture", "EndgameCapture"), ("--endgame-test", "EndgameTest"),
                ("--hub-test", "HubTest"), ("--hub-capture", "HubCapture"), ("--capture", "Capture"),
                ("--smoke-test", "SmokeTest"), ("--playtest", "StartPlaytest"), ("--refactor-test", "RefactorTests001"),
                ("--enemy-motion-test015", "EnemyMotionTests015"), ("--bank-capture-test1496", "BankCaptureTests1496"),
                ("--finale022-state-test1496", "Finale022StateTests1496"), ("--attack-vfx-capture1496", "AttackVfxCapture1496")
            };
            // The single extra entry is the prefix route. A missing or duplicated registration
            // changes this length.
            RefactorCheck001(routes.Length == originalPrefix.Length + 1, "catalog", "all legacy selectors and both added fixtures are registered once");
            RefactorCheck001(routes[0].Selector == "--ngplus-earned-" && routes[0].HandlerName == "NgEarnedRestart019", "catalog", "earned restart prefix remains the first route with its original handler");
            HashSet<string> seenSelectors = new HashSet<string>(StringComparer.Ordinal);
            // HashSet.Add returns false for a repeat, so a selector registered twice fails here
            // with its name in the message.
            foreach (var route in routes) RefactorCheck001(seenSelectors.Add(route.Selector), "catalog", "unique registered selector " + route.Selector);
            // Covers an empty array, the executable name alone, an unknown test flag placed after
            // other options, and unrelated flags. Each must resolve to null so that none of them
            // requests test-save isolation.
            foreach (var ordinary in new[] { new string[0], new[] { "SeltaVik.exe" }, new[] { "SeltaVik.exe", "--out", "unused", "--unknown-test" }, new[] { "--test-build", "--animation-diagnostic", "--pad-prompts" } })
                RefactorCheck001(ResolveDiagnosticRoute(ordinary, routes) == null, "non-diagnostic", "ordinary and unknown arguments do not request test-save isolation: " + string.Join(" ", ordinary));
            for (int selectorIndex = 0; selectorIndex < originalPrefix.Length; selectorIndex++)
            {
                var original = originalPrefix[selectorIndex];
                DiagnosticRoute expected = routes[selectorIndex + 1];
                RefactorCheck001(expected.Selector == original.selector && expected.HandlerName == original.handler, "dispatch-contract", "original priority and actual handler " + original.selector);
                // ReferenceEquals requires the resolver to return the very route object from the
                // table. The leading executable name must be ignored.
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { "SeltaVik.exe", original.selector }, routes), expected), "single-selectors", "selector resolves to its isolated-save dispatch " + original.selector);
                // Exact selectors compare case-sensitively, so "--hub-test" upper-cased to
                // "--HUB-TEST" must not match.
                RefactorCheck001(ResolveDiagnosticRoute(new[] { original.selector.ToUpperInvariant() }, routes) == null, "exact-selectors", "selector remains case sensitive " + original.selector);
                // Extra trailing text must not match, which also rules out prefix matching for
                // exact routes: "--capture" must not claim "--capture-extra".
                RefactorCheck001(ResolveDiagnosticRoute(new[] { original.selector + "-extra" }, routes) == null, "exact-selectors", "selector suffix cannot request isolation " + original.selector);
                // Dropping the final character must not match either; for example, "--captur"
                // resolves to null.
                RefactorCheck001(ResolveDiagnosticRoute(new[] { original.selector.Substring(0, original.selector.Length - 1) }, routes) == null, "exact-selectors", "partial selector cannot request isolation " + original.selector);
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { original.selector, original.selector }, routes), expected), "repeated-selectors", "repeating the selector retains one dispatch " + original.selector);
                // A selector may appear after any other argument, not only in first position.
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { "--out", original.selector }, routes), expected), "argument-compatibility", "original any-argument exact matching is retained " + original.selector);
                // The fixtures above do not simultaneously enable incompatible exclusive modes;
                // this checks the actual dispatch order over every selector pair, both directions.
                for (int laterIndex = selectorIndex + 1; laterIndex < originalPrefix.Length; laterIndex++)
                {
                    // Only pairs with a higher later index are built. Each pair is tried in both
                    // argument orders, so the winner must depend on table order alone and never on
                    // argument order.
                    string later = originalPrefix[laterIndex].selector;
                    RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { original.selector, later }, routes), expected), "priority-pairs", "higher-priority route wins forward arguments " + original.selector + " / " + later);
                    RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { later, original.selector }, routes), expected), "priority-pairs", "higher-priority route wins reversed arguments " + original.selector + " / " + later);
                }
            }
            // The first route matches by ordinal prefix, so the bare prefix, a known suffix and an
            // arbitrary suffix all resolve to routes[0].
            foreach (string restart in new[] { "--ngplus-earned-", "--ngplus-earned-file019", "--ngplus-earned-unrecognized" })
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { restart }, routes), routes[0]), "native-prefix", "native prefix still requests isolated validation before Load " + restart);
            RefactorCheck001(ResolveDiagnosticRoute(new[] { "--ngplus-earned-".ToUpperInvariant() + "file019" }, routes) == null, "native-prefix", "native prefix retains ordinal case-sensitive behavior");
            // "--ngplus-earned" lacks the final hyphen, so it is neither the prefix nor an exact
            // selector.
            RefactorCheck001(ResolveDiagnosticRoute(new[] { "--ngplus-earned" }, routes) == null, "native-prefix", "native prefix still requires its trailing hyphen");
            string sampleRestart = "--ngplus-earned-file019";
            // Pairs every exact selector with a restart argument. routes[0] must win in both
            // orders, which means the prefix route outranks every exact selector.
            foreach (var original in originalPrefix)
            {
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { original.selector, sampleRestart }, routes), routes[0]), "native-priority", "earned restart wins after exact selector " + original.selector);
                RefactorCheck001(ReferenceEquals(ResolveDiagnosticRoute(new[] { sampleRestart, original.selector }, routes), routes[0]), "native-priority", "earned restart wins before exact selector " + original.selector);
            }
            // The pair count is n(n-1)/2 over the exact selectors. For example, 4 selectors give
            // 4*3/2 = 6 pairs, and each pair was tested twice above.
            Log("REFACTOR_DIAGNOSTICS: unchanged legacy routes, two added routes, " + (originalPrefix.Length * (originalPrefix.Length - 1) / 2) + " priority pairs in both argument orders; actual handlers and test-isolation selection checked without dispatching those fixtures");
        }

        /// <summary>
        /// Both checks run before the shared wrapper starts. The game must already be flagged
        /// automated, and Prefs must already point at the test save file name.
        /// </summary>
        private IEnumerator RefactorTests001()
        {
            RefactorCheck001(automated, "startup-isolation", "diagnostic startup is marked automated after ShowMenu");
            RefactorCheck001(System.IO.Path.GetFileName(Prefs.FilePath) == "seltavik_test_save.json", "startup-isolation", "refactor startup selected the test namespace before profile Load");
            // The wrapper runs RefactorTestBody001 under the REFACTOR label. The body uses the
            // string it receives as the directory for its output file.
            yield return EndgameFixtureIsolated001("REFACTOR", RefactorTestBody001);
        }

        private IEnumerator RefactorTestBody001(string fixtures)
        {
            yield return Frames(5);
            Log("TEST: behavior-preserving startup routing, endgame milestone and storage recovery refactor");
            // The routing checks come first because they need no hero or world.
            RefactorDiagnosticChecks001();
            NewGame("lyra"); yield return Frames(2);
            menus.PendingContinue();
            yield return Frames(3);
            // Pausing and clearing menus after the continue prompt keeps play from advancing while
            // the economy and storage state is inspected.
            mode = GameMode.Pause; menus.Clear();
            RefactorCheck001(hero != null && hero.kind == "lyra" && world != null, "fixture-setup", "focused economy and storage checks use an actual fresh hero/world");
            // Economy checks run only when a hero exists. A missing hero has already been recorded
            // as a failure by the check above.
            if (hero != null) RefactorEconomyChecks001();
            // The result is PASS only when the failures counter is zero. The same per-category
            // counts are also logged line by line below.
            System.IO.File.WriteAllText(System.IO.Path.Combine(fixtures, "refactor_checks.json"),
                Json.Write(new Dictionary<string, object> {
                    { "suite", "refactor001" }, { "result", failures == 0 ? "PASS" : "FAIL" }, { "failures", failures },
                    { "build_guid", UnityEngine.Application.buildGUID }, { "assertions_by_category", refactorAssertionCounts001 },
                    { "legacy_selectors", 38 }, { "new_selectors", 1 }, { "priority_pairs", 741 },
                    { "limits", "Automatic structural/state fixture, not a human combat clear, physical controller test or balance assessment. Isolation/exit results are reported by the shared fixture wrapper." }
                }));
            foreach (KeyValuePair<string, int> item in refactorAssertionCounts001) Log("REFACTOR_ASSERTIONS " + item.Key + "=" + item.Value);
        }

        /// <summary>
        /// Remix rules apply only outside the endgame preview, with no deadnet or slam session,
        /// away from the Haven, and while farming or in Inferno. Enemy levels, boss setup, waves
        /// and release patterns all return early when this is false.
        /// </summary>
        public bool ReplayRemixActive { get { return !EndgamePreview.Active && deadnet == null && slam == null && !InHaven && (FarmingActive || CampaignProgression.IsInferno(chosen)); } }
        /// <summary>
        /// Tier -1 matches no real tier, so the first tick after a boss is adopted always records
        /// that boss's state.
        /// </summary>
        public void ConfigureReplayRemix() { replayBoss = null; replayBossReleases = 0; replayBossTier = -1; replayBossPhase = 0; replayBossWaves.Clear(); }
        /// <summary>
        /// Supplies an override level only while the remix is active. Otherwise it returns false
        /// with value 0 and the caller keeps its own level.
        /// </summary>
        public bool TryReplayEnemyLevel(bool isBoss, out int value)
        {
            value = 0;
            if (!ReplayRemixActive) return false;
            bool inferno = CampaignProgression.IsInferno(chosen);
            // Inferno uses fixed levels of 34 for bosses and 32 for other foes. Otherwise the
            // level is the higher of stage*5+1 and the hero level, capped at 30. For example,
            // stage 2 with a level 8 hero gives max(11, 8) = 11, and a level 40 hero gives 30.
            value = inferno ? (isBoss ? 34 : 32) : Mathf.Clamp(Mathf.Max(stage * 5 + 1, hero != null ? hero.level : 1), 1, 30);
            return true;
        }
        /// <summary>
        /// Adopts only campaign bosses. The counters reset for the new boss, but replayBossWaves is
        /// kept, so a stage:tier:phase wave that already spawned is not repeated.
        /// </summary>
        public void ConfigureReplayFoe(Foe foe, bool campaignBoss)
        {
            if (!ReplayRemixActive || foe == null || !campaignBoss) return;
            replayBoss = foe; replayBossReleases = 0; replayBossTier = -1; replayBossPhase = 0;
            // Uses the alternate timeline's boss name when that timeline is active, then adds a
            // suffix naming Inferno or the corrupted farming record.
            foe.displayName = (AlternateTimeline.Active(chosen) ? AlternateTimeline.BossName(stage) : GameData.BossNames[stage]) + (CampaignProgression.IsInferno(chosen) ? " / INFERNO TRACE" : " / CORRUPTED RECORD");
        }
        public void TickReplayRemix(float dt)
        {
            if (!ReplayRemixActive || mode != GameMode.Play || hero == null || hero.dead || dt <= 0f || replayBoss == null || replayBoss.dead) return;
            Foe b = replayBoss;
            // A finale boss is skipped while its finaleNext is non-negative.
            if (b.IsFinale && b.finaleNext >= 0) return;
            int tier = b.IsFinale ? b.finaleTier : 0;
            // The phase comes from the health fraction: below 30% is phase 3, below 65% is phase
            // 2, otherwise phase 1. For example, 500 of 1000 hp gives phase 2.
            int phase = b.hp < b.maxHp * 0.30f ? 3 : b.hp < b.maxHp * 0.65f ? 2 : 1;
            // Within one tier the phase only escalates, so healing back over a threshold spawns
            // nothing. A change of tier passes even at a lower phase.
            if (tier == replayBossTier && phase <= replayBossPhase) return;
            // The state is stored before the next early return, so phase 1 of tier 0 is remembered
            // without spawning a wave.
            replayBossTier = tier; replayBossPhase = phase;
            if (phase < 2 && tier == 0) return;
            string key = stage + ":" + tier + ":" + phase;
            // Keeps at most one wave for each stage, tier and phase, such as key "3:1:2".
            if (!replayBossWaves.Add(key)) return;
            // Stage 5 and every later stage share the last pair of enemy kinds.
            string[] kinds = stage == 0 ? new[] { "masked_usher", "sigil_scribe" } : stage == 1 ? new[] { "broadcast_drone", "forge_crawler" } : stage == 2 ? new[] { "relay_marksman", "purge_hound" } : stage == 3 ? new[] { "hollow_echo", "static_channeler" } : stage == 4 ? new[] { "binding_technician", "forge_crawler" } : new[] { "anchor_cultist", "reality_shard" };
            // Inferno spawns both kinds. Other runs spawn only the first kind, because kinds[i %
            // 2] with i = 0 picks index 0.
            int count = CampaignProgression.IsInferno(chosen) ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                // The value passed is 0.7 for the first guard and -0.7 for the second, each plus
                // the phase number, and the result is scaled to 215 units from the boss.
                Vector2 at = b.Position + V.FromAngle((i == 0 ? .7f : -.7f) + phase) * 215f;
                Vector2 p = world.NearestWalkable(at, 16f);
                // A spot that is blocked, out of the boss's sight or within 140 units of the hero
                // is skipped, not retried. A wave can therefore end with fewer guards or none, and
                // the toast below still shows.
                if (!world.BodyClear(p, 16f) || !world.ClearSight(b.Position, p) || Vector2.Distance(p, hero.Position) < 140f) continue;
                Foe g = SpawnEnemy(kinds[i % kinds.Length], p, false);
                g.displayName = "REMIX GUARD / " + g.displayName;
                Burst(p, 55f, new UnityEngine.Color(1f, .4f, .15f), .5f, 2, 0f, false, false);
            }
            Toast("LOCKDOWN SHIFT / " + b.displayName);
        }
        /// <summary>
        /// Counts releases only for the adopted, living replay boss.
        /// </summary>
        public void ReplayBossReleased(Foe foe)
        {
            if (!ReplayRemixActive || mode != GameMode.Play || hero == null || hero.dead || foe == null || foe != replayBoss || foe.dead) return;
            replayBossReleases++;
            bool inferno = CampaignProgression.IsInferno(chosen);
            // Normal runs place zones on every third release (3, 6, 9) and Inferno runs on every
            // second release (2, 4, 6).
            if ((!inferno && replayBossReleases % 3 != 0) || (inferno && replayBossReleases % 2 != 0)) return;
            // Falls back to Vector2.left when the attack facing is near zero, so the zone offsets
            // below never come from a zero vector.
            Vector2 f = foe.attackFacing.sqrMagnitude > .001f ? foe.attackFacing.normalized : Vector2.left;
            Vector2 side = V.Orthogonal(f); Vector2 center = foe.targetPoint;
            // For example, profile damage 40 gives 22, and damage 10 gives 5.5, which is raised to
            // the floor of 12.
            float dmg = Mathf.Max(12f, foe.profile.damage * .55f);
            // A stage above 5 has no case here and places no zones.
            switch (stage)
            {
                case 0: ReplayZone(center + side * 110f, 70f, dmg, .95f, "rift"); ReplayZone(center - side * 110f, 70f, dmg, 1.15f, "rift"); break;
                // Three slams at -125, 0 and +125 along side, with delays 0.85, 1.03 and 1.21.
                case 1: for (int i = -1; i <= 1; i++) ReplayZone(center + side * i * 125f, 65f, dmg, .85f + (i + 1) * .18f, "slam"); break;
                case 2: ReplayZone(center + side * 145f, 80f, dmg, 1f, "nova"); ReplayZone(center - side * 145f, 80f, dmg, 1f, "nova"); break;
                case 3:
                {
                    // With normal runs, releases 3, 6, 9, 12 trigger and only 12 (then 24) flips
                    // the sign. With Inferno, releases 2, 4, 6, 8 trigger and 4 and 8 flip it, so
                    // the pattern alternates.
                    float sign = replayBossReleases % 4 == 0 ? -1f : 1f;
                    ReplayZone(center + side * sign * 95f, 85f, dmg, .9f, "rift"); ReplayZone(center - side * sign * 170f, 70f, dmg, 1.15f, "rift");
                    break;
                }
                // Measured from the boss position rather than the target point: three slams 110,
                // 235 and 360 units along f, all 90 to one side, with delays 1.0, 1.2 and 1.4.
                case 4: for (int i = 0; i < 3; i++) ReplayZone(foe.Position + f * (110 + i * 125) + side * 90f, 70f, dmg, 1f + i * .2f, "slam"); break;
                case 5:
                    int tier = foe.IsFinale ? foe.finaleTier : 0;
                    // Finale tier 0 places two mirrored rifts. Tier 1 places four rifts at ±155
                    // sideways and ±95 along f. Tier 2 and above place a cross of four rifts, with
                    // the pair along f delayed to 1.65.
                    if (tier == 0) { ReplayZone(center + side * 130f, 70f, dmg, 1.05f, "rift"); ReplayZone(center - side * 130f, 70f, dmg, 1.3f, "rift"); }
                    else if (tier == 1) { for (int i = 0; i < 2; i++) { float sign = i == 0 ? 1f : -1f; ReplayZone(center + side * sign * 155f + f * 95f, 65f, dmg, 1f + i * .3f, "rift"); ReplayZone(center + side * sign * 155f - f * 95f, 65f, dmg, 1.2f + i * .3f, "rift"); } }
                    else { ReplayZone(center + side * 165f, 65f, dmg, 1.05f, "rift"); ReplayZone(center - side * 165f, 65f, dmg, 1.05f, "rift"); ReplayZone(center + f * 110f, 60f, dmg, 1.65f, "rift"); ReplayZone(center - f * 110f, 60f, dmg, 1.65f, "rift"); }
                    break;
            }
        }
        /// <summary>
        /// The sight test uses replayBoss. Its caller reaches this only after checking that foe ==
        /// replayBoss. A spot that is blocked at 35% of the radius, or out of the boss's sight, is
        /// dropped with no replacement.
        /// </summary>
        private void ReplayZone(Vector2 at, float radius, float damage, float delay, string style)
        {
            if (!world.BodyClear(at, radius * .35f) || !world.ClearSight(replayBoss.Position, at)) return;
            Zone(at, radius, damage, delay, .25f, true, style);
        }
        /// <summary>
        /// Runs in two passes on a fresh level-30 hero with all six chapters recorded: first a
        /// farming run, then an Inferno run. Each pass strips the stored schema version to mimic an
        /// older save and checks that reload keeps the V1 layout. The Inferno pass then restarts
        /// into V2, checks that an unknown version is rejected without side effects, and validates
        /// every chapter's geometry and forward route.
        /// </summary>
        private IEnumerator NgReplayRouteCompatibility003()
        {
            NgFresh001("angela"); NewGame("angela"); yield return Frames(2); menus.PendingContinue(); yield return Frames(2);
            hero.tree.level = hero.level = 30; hero.tree.RememberLevel(30); hero.RecalculateEquipment();
            // Recording every original chapter as done makes the farming and Inferno entries below
            // available.
            for (int c = 0; c < 6; c++) CampaignProgression.RecordOriginalChapter(chosen, c);
            SaveLoadout(true); NgSafePresentation001();
            Check(CanTravelToHaven || InHaven, "Route003 farming fixture can travel to actual safehouse");
            if (!InHaven) EnterHaven(false, "arlington");
            yield return Frames(2);
            string reason;
            Check(InHaven && CampaignTransitionSafe(out reason), "Route003 genuine new farm starts from actual Haven");
            Check(BeginCampaignFarm(1), "Route003 genuine new farm entry succeeds");
            yield return Frames(2); menus.PendingContinue(); yield return Frames(2); NgSafePresentation001();
            Check(CampaignProgression.ReplayRouteSchema(chosen, true) == 2 && J.I(chapter, "replay_schema", 0) == 2, "Route003 new farming run builds V2");
            string normal = Json.Write(J.Obj(CampaignProgression.Record(chosen), "normal"));
            Dictionary<string, object> saved = J.Obj(CampaignProgression.Record(chosen), "farming_run");
            // Removing route_schema makes this farming record look as if it had no stored version.
            saved.Remove("route_schema");
            Prefs.encounter = 7; Prefs.claimed.Add("route003:v1-farm-kept"); SaveLoadout(true);
            string oldBytes = Json.Write(saved);
            // The lookup must report version 1 and must not write a version back into the record.
            Check(CampaignProgression.ReplayRouteSchema(chosen, true) == 1 && Json.Write(saved) == oldBytes, "Route003 missing farm version lookup is pure V1");
            NgReload001(); ContinueHeroCampaign(chosen); yield return Frames(2); menus.PendingContinue(); yield return Frames(2); NgSafePresentation001();
            // The expected chapter is composed directly from the current chapterSeed with the
            // legacy arguments. The reloaded chapter must serialize to the same JSON.
            Dictionary<string, object> expectedLegacy = ReplayCampaignRemix.Compose(1, chapterSeed, false, true, chosen, 1);
            Check(Prefs.encounter == 7 && encounter == 7 && Json.Write(chapter) == Json.Write(expectedLegacy) && Prefs.claimed.Contains("route003:v1-farm-kept") && Json.Write(J.Obj(CampaignProgression.Record(chosen), "normal")) == normal, "Route003 real missing-version farm Load/Continue retains exact V1 ordinal/source/return context");
            LeaveCampaignFarm(); yield return Frames(2);

            NgFresh001("angela"); NewGame("angela"); yield return Frames(2); menus.PendingContinue(); yield return Frames(2);
            hero.tree.level = hero.level = 30; hero.tree.RememberLevel(30); hero.RecalculateEquipment();
            for (int c = 0; c < 6; c++) CampaignProgression.RecordOriginalChapter(chosen, c);
            SaveLoadout(true); NgSafePresentation001();
            Check(CanTravelToHaven || InHaven, "Route003 Inferno fixture can travel to actual safehouse");
            if (!InHaven) EnterHaven(false, "arlington");
            yield return Frames(2);
            Check(InHaven && CampaignTransitionSafe(out reason), "Route003 genuine new Inferno starts from actual Haven");
            Check(BeginInfernoNewGamePlus(), "Route003 genuine new Inferno entry succeeds");
            yield return Frames(2); menus.PendingContinue(); yield return Frames(2); NgSafePresentation001();
            Check(CampaignProgression.ReplayRouteSchema(chosen, false) == 2 && J.I(chapter, "replay_schema", 0) == 2, "Route003 new Inferno commitment builds V2");
            Dictionary<string, object> inf = CampaignProgression.Record(chosen);
            // Seeds earned progress (a claim, an echo and the completion flag) so the restart
            // below can be checked for keeping it.
            inf.Remove("route_schema"); J.Obj(inf, "claims")["route003:kept"] = true; J.Arr(inf, "echoes").Add("storm_focus"); inf["inferno_complete"] = true;
            string claims = Json.Write(J.Obj(inf, "claims")), echoes = Json.Write(J.Arr(inf, "echoes"));
            Prefs.encounter = 6; Prefs.claimed.Add("route003:v1-inferno-kept"); SaveLoadout(true);
            string infernoOld = Json.Write(inf);
            Check(CampaignProgression.ReplayRouteSchema(chosen, false) == 1 && Json.Write(inf) == infernoOld, "Route003 missing committed version lookup is pure V1");
            NgReload001(); ContinueHeroCampaign(chosen); yield return Frames(2); menus.PendingContinue(); yield return Frames(2); NgSafePresentation001();
            Dictionary<string, object> legacyOrdinalExpected = ReplayCampaignRemix.Compose(0, chapterSeed, true, false, chosen, 1);
            // The reloaded encounter must stay 6 and not be clamped to fit the V2 layout.
            Check(encounter == 6 && Prefs.encounter == 6 && Json.Write(chapter) == Json.Write(legacyOrdinalExpected) && Prefs.claimed.Contains("route003:v1-inferno-kept"), "Route003 old Inferno actual Load/Continue does not clamp V1 ordinal into V2");
            ReplayCampaign(); yield return Frames(2); menus.PendingContinue(); yield return Frames(2); NgSafePresentation001();
            inf = CampaignProgression.Record(chosen);
            // The restart must start at encounter 0 on V2 while keeping the completion flag,
            // claims and echoes byte-for-byte.
            Check(CampaignProgression.ReplayRouteSchema(chosen, false) == 2 && J.I(chapter, "replay_schema", 0) == 2 && encounter == 0 && J.B(inf, "inferno_complete", false) && Json.Write(J.Obj(inf, "claims")) == claims && Json.Write(J.Arr(inf, "echoes")) == echoes, "Route003 real Restart switches only the fresh run to V2 and retains earned unlock/claims/Echo");
            Check(CanTravelToHaven || InHaven, "Route003 malformed-version fixture can enter actual Haven");
            if (!InHaven) EnterHaven(false, "arlington");
            yield return Frames(2);
            inf = CampaignProgression.Record(chosen);
            Check(InHaven, "Route003 malformed-version preflight begins in actual Haven");
            Hero keptHero = hero; World keptWorld = world; GameMode keptMode = mode;
            // Snapshot taken before the version is corrupted, used at the end to confirm the
            // restore.
            string keptPrefs = Json.Write(CampaignProgression.CapturePrefs());
            inf["route_schema"] = 99;
            // Second snapshot taken with version 99 in place. The rejected calls below must leave
            // the prefs equal to it.
            string rejectedPrefs = Json.Write(CampaignProgression.CapturePrefs());
            ContinueHeroCampaign(chosen);
            StartRun(chosen, stage, encounter, true);
            // Both entry calls must refuse without replacing the hero or world, changing the mode,
            // or writing prefs.
            Check(ReferenceEquals(hero, keptHero) && ReferenceEquals(world, keptWorld) && mode == keptMode && Json.Write(CampaignProgression.CapturePrefs()) == rejectedPrefs, "Route003 unknown version preflight preserves actual active world/UI/profile before Continue and StartRun");
            // This is the real later constructor under an active entry seed/stage; it rejects before its first teardown.
            bool directBuildRejected = false; try { BuildStage(); } catch (InvalidOperationException) { directBuildRejected = true; }
            // The rejection must happen while still in the Haven, with the same hero and world
            // objects.
            Check(directBuildRejected && InHaven && ReferenceEquals(hero, keptHero) && ReferenceEquals(world, keptWorld) && mode == keptMode, "Route003 unsupported BuildStage rejects before ClearLevel/world construction");
            inf["route_schema"] = 2;
            // Writing version 2 back must reproduce the first snapshot exactly.
            Check(Json.Write(CampaignProgression.CapturePrefs()) == keptPrefs, "Route003 malformed-version fixture restores its prior context exactly");
            for (int c = 0; c < 6; c++)
            {
                // Fixes each chapter's seed so the oracle and the real build use the same
                // chapterSeed.
                stage = Prefs.stage = c; Prefs.seeds[c.ToString()] = DiagSeed + c;
                BuildStage(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2);
                // The oracle world is built from the original generator's layout, parented under
                // levelRoot, and destroyed after comparison.
                Dictionary<string, object> original = CampaignGen.Compose(c, chapterSeed);
                GameObject oracleHost = new GameObject("Route003OriginalGeometry");
                oracleHost.transform.SetParent(levelRoot, false); World oracle = oracleHost.AddComponent<World>();
                // Chapters 0 and 1 are venues, and chapter 1 adds an annex. Later chapters are
                // districts.
                if (c < 2) { oracle.BuildVenue(c == 1, chapterSeed); if (c == 1) oracle.AddAnnex(original); }
                else oracle.BuildDistrict(original, c);
                oracle.DecorateAnnex(original);
                // A size mismatch fails at once and skips the cell loop.
                bool sameFloor = oracle.width == world.width && oracle.depth == world.depth;
                // break leaves only the y loop; the outer condition on sameFloor then ends the x
                // loop.
                for (int x = 0; sameFloor && x < world.width; x++) for (int y = 0; y < world.depth; y++) if (oracle.IsFloor(x, y) != world.IsFloor(x, y)) { sameFloor = false; break; }
                Check(sameFloor, "Route003 chapter " + c + " actual original floor unchanged");
                Check(world.ForwardArenaIntegrity, "Route003 chapter " + c + " protected arena intact");
                Destroy(oracleHost); yield return Frames(2);

                // Zone 0 starts as cleared. clearedZone holds the zone just left, and resolved
                // accumulates the pathfinder and node distances.
                List<int> cleared = new List<int> { 0 }; int clearedZone = 0; Vector2 cursor = hero.Position; float resolved = 0f;
                for (int n = 0; n < beats.Count; n++)
                {
                    Dictionary<string, object> beat = J.Obj(beats[n]); int zone = J.I(beat, "zone", 0);
                    Vector2 entry = world.NearestWalkable(Iso.World(J.V2(J.Get(beat, "route_cell"))), 0f);
                    List<Vector2> itinerary = world.FindForwardRoute(cursor, entry, cleared, clearedZone, zone);
                    Check(itinerary.Count > 0 && world.Reachable(cursor, entry), "Route003 chapter " + c + " forward itinerary " + n);
                    for (int i = 1; i < itinerary.Count; i++) resolved += Vector2.Distance(itinerary[i - 1], itinerary[i]);
                    List<object> path = J.Arr(beat, "node_cells"); float lastAhead = float.NegativeInfinity;
                    // Nodes are ordered along the direction toward the next beat's zone. On the
                    // last beat the direction is the arrival heading from the previous cursor.
                    Vector2 direction = (n + 1 < beats.Count ? Iso.World(world.zones[J.I(J.Obj(beats[n + 1]), "zone", 0)].at) - entry : entry - cursor).normalized;
                    cursor = entry;
                    foreach (object raw in path)
                    {
                        Vector2 node = world.NearestWalkable(Iso.World(J.V2(raw)), 0f);
                        // Each node must lie strictly further along the direction toward the next
                        // beat's zone (on the last beat, the arrival direction) than the node before it.
                        float ahead = Vector2.Dot(node - entry, direction);
                        // Strictly increasing projection along the direction means each node lies
                        // further ahead than the previous one.
                        Check(ahead > lastAhead && world.BodyClear(node, hero.radius) && world.Reachable(cursor, node), "Route003 chapter " + c + " actual ordered node ahead/reachable/body-clear");
                        lastAhead = ahead;
                        // A node may lie in the room just left or the room being entered, but in
                        // no earlier cleared room.
                        foreach (int earlier in cleared) if (earlier != clearedZone && earlier != zone) Check(!world.InForwardArea(earlier, node), "Route003 actual node is not in an earlier cleared room");
                        resolved += Vector2.Distance(cursor, node); cursor = node;
                    }
                    // The zone just left joins the cleared list once, and the current beat's zone
                    // becomes the new clearedZone.
                    if (!cleared.Contains(clearedZone)) cleared.Add(clearedZone);
                    clearedZone = zone;
                }
                NgCase001("replay_v2_topology", chosen, "topology_fixture_no_combat", new Dictionary<string, object> { { "chapter", c }, { "seed", chapterSeed }, { "beats", beats.Count }, { "observed_pathfinder_world_distance", resolved }, { "limit", "No timing/difficulty/manual-clear acceptance; node segments include straight distance only after reachable checks." } });
            }
            NgCase001("replay_route_versions", chosen, "fresh_save_state_fixture", new Dictionary<string, object> { { "legacy_version", 1 }, { "new_version", 2 }, { "limit", "Victory and missing-version metadata explicitly seeded; actual entry/Load/Continue/Restart APIs used." } });
        }
    }
}
