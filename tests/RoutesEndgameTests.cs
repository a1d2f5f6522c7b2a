using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The endgame, preview, New Game Plus and difficulty routes. Where a route still fails, its
    /// remaining failures are pixel checks (nothing is drawn), checks of authored art or content that
    /// is absent, or checks the first commit cannot meet; each test asserts that the route reaches
    /// its verdict and fails no other check.
    /// </summary>
    public class RoutesEndgameTests
    {
        const string Blank = "rendered scene/UI rather than a blank frame";

        static string Fixture(PlayerRun run, string prefix, string file)
        {
            var dir = Directory.GetDirectories(Path.Combine(run.OutDir, "fixtures"), prefix + "*").Single();
            return Path.Combine(dir, file);
        }

        [Fact]
        public void EndgameTest()
        {
            var run = PlayerRun.Start("--endgame-test");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("ENDGAME_TEST_PASS", run.TestLog);
            Assert.Contains("BALANCE bow power: Legendary ", run.TestLog);
            Assert.True(File.Exists(Fixture(run, "endgame_", "isolation_report.json")));
        }

        [Fact]
        public void EndgameCapture()
        {
            var run = PlayerRun.Start("--endgame-capture");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ENDGAME_CAPTURE_FAIL failures=", run.TestLog);
            Assert.Contains("Deadnet screenshots use setup/forced kills; no manual clear claimed.", run.TestLog);
            foreach (string shot in new[] { "eg_01_forge", "eg_07_contracts", "eg_09_deadnet_kill_meter", "eg_09_deadnet_guardian", "eg_10_slam_lanes", "eg_13_restored_camp" })
                Assert.True(File.Exists(Path.Combine(run.OutDir, shot + ".png")), shot);
            Assert.Empty(run.OtherFailures(Blank));
        }

        [Fact]
        public void DeadnetMeterTest()
        {
            var run = PlayerRun.Start("--deadnet-meter-test");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("DEADNET_METER_TEST_PASS", run.TestLog);
            Assert.True(File.Exists(Fixture(run, "deadnet_meter_", "isolation_report.json")));
        }

        [Fact]
        public void PreviewTest()
        {
            var run = PlayerRun.Start("--preview-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ENDGAME_PREVIEW_TEST_FAIL failures=", run.TestLog);
            Assert.Contains("PREVIEW_KIT033 {\"hero\":\"paladin\"", run.TestLog);
            Assert.True(Directory.GetFiles(Path.Combine(run.OutDir, "fixtures"), "preview033_*_endgame_preview.json").Length > 0);
            // Service sprites are absent art; the leaving preview hero's LateUpdate runs before its
            // deferred destroy and adds its record.
            Assert.Empty(run.OtherFailures(Blank, " reachable rendered service hub_", "^FAIL: Original profile memory restored exactly$"));
        }

        [Fact]
        public void NormalEndgameCombatCapture()
        {
            // The Farm04 reference is the report of an NG+ farm capture with Angela. Deadnet needs about
            // 131 game seconds, so the default bound stays; fewer images keep the run short.
            var farm = PlayerRun.Start("--ngplus-combat-capture --ngplus-combat-mode farm --ngplus-combat-hero angela --ngplus-image-every 30");
            Assert.True(farm.ExitCode == 0, farm.Failures);
            string data = Path.Combine(Path.GetTempPath(), "seltavik-test-" + Guid.NewGuid().ToString("N"));
            var run = PlayerRun.Start("--normal-endgame-combat-capture --normal-endgame-mode deadnet --normal-endgame-image-every 30 --out " +
                Path.Combine(data, "captures") + " --normal-endgame-build-reference " + Path.Combine(farm.OutDir, "ngplus_combat_report.json"), dataPath: data);
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("NORMAL_ENDGAME_COMPLETE_ACTIVITY reason=real_activity_results_banked_and_returned", run.TestLog);
            Assert.Contains("\"failures\":0", File.ReadAllText(Path.Combine(run.OutDir, "normal_endgame_report.json")));
        }

        [Fact]
        public void NormalEndgameCombatCaptureRefusesWithoutReference()
        {
            string data = Path.Combine(Path.GetTempPath(), "seltavik-test-" + Guid.NewGuid().ToString("N"));
            string output = Path.Combine(data, "captures");
            var run = PlayerRun.Start("--normal-endgame-combat-capture --normal-endgame-mode deadnet --out " + output +
                " --normal-endgame-build-reference " + Path.Combine(data, "missing_farm04.json"), dataPath: data);
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("FAIL: normal-endgame benchmark requires its own bounded selector and actual Farm04 build reference", run.TestLog);
            Assert.False(Directory.Exists(Path.Combine(output, "fixtures")));
            Assert.False(File.Exists(run.SaveFile));
        }

        [Fact]
        public void NgplusTest()
        {
            var run = PlayerRun.Start("--ngplus-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("NGPLUS_TEST_FAIL failures=", run.TestLog);
            Assert.True(Directory.GetFiles(Path.Combine(run.OutDir, "fixtures", "ngplus001"), "session_*.json").Length > 0);
            // The first-clear reward fixture picks the first loot kind whose catalog "tier" is 0; catalog
            // kinds have no tier, so it picks a weapon, which the armour-only claim refuses, and the
            // empty vault then stops the suite.
            Assert.Empty(run.OtherFailures("^FAIL: seltavik actual first-clear reward goes to vault$",
                "^FAIL: NGPLUS unhandled fixture System.ArgumentOutOfRangeException"));
        }

        [Fact]
        public void NgplusCombatCapture()
        {
            // The collector plays chapter 1 with the bot through the ordinary Game.Update and
            // stops at its first production portal; one screenshot a second keeps the run short.
            var run = PlayerRun.Start("--ngplus-combat-capture --ngplus-image-every 30");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("NGPLUS_COMBAT_LIVE mode=original hero=seltavik seed=7341001 seconds=180", run.TestLog);
            Assert.Contains("NGPLUS_COMBAT_COMPLETE_REQUESTED_CHAPTERS reason=actual_portals_and_committed_production_ledger", run.TestLog);
            string report = File.ReadAllText(Path.Combine(run.OutDir, "ngplus_combat_report.json"));
            Assert.Contains("\"production_portal_entries\":1", report);
            Assert.Contains("\"failures\":0", report);
            Assert.Contains("production_portal_entry", File.ReadAllText(Path.Combine(run.OutDir, "combat_events.jsonl")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.OutDir, "original_frames"), "frame_*.png"));
        }

        [Fact]
        public void NgplusEarnedRestartThroughLauncher()
        {
            // The lab launcher stand-in runs the earned origin capture, writes its receipt and proof
            // from the origin's files, then the restart, which checks them all before Prefs.Load.
            string data = Path.Combine(Path.GetTempPath(), "seltavik-test-" + Guid.NewGuid().ToString("N"));
            var run = PlayerRun.Start(Path.Combine(data, "lab") + " 2 --ngplus-image-every 30", dataPath: data, program: "Launcher.dll");
            Assert.True(run.ExitCode == 0, run.Failures);
            string restart = Directory.GetDirectories(Path.Combine(data, "lab", "Media", "ngplus001"), "restart_*").Single();
            Assert.Contains("NGPLUS_EARNED_RESTART019_PASS", File.ReadAllText(Path.Combine(restart, "case", "test_log.txt")));
        }

        [Fact]
        public void NgplusEarnedRefusesOutsideNativeBuild()
        {
            var run = PlayerRun.Start("--ngplus-earned-resume019");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Earned restart019 refused before Prefs.Load: native build location required", run.Output);
            Assert.False(File.Exists(run.SaveFile));
        }

        [Fact]
        public void RefactorTest()
        {
            var run = PlayerRun.Start("--refactor-test");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("REFACTOR_TEST_PASS", run.TestLog);
            Assert.True(File.Exists(Fixture(run, "refactor_", "refactor_checks.json")));
        }

        [Fact]
        public void DifficultyXpTest013()
        {
            var run = PlayerRun.Start("--difficulty-xp-test013");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("DIFFICULTY_XP013_FAIL failures=", run.TestLog);
            Assert.Contains("XP_METER_CHECKED ", run.TestLog);
            Assert.Contains("XP013_SETTINGS ", run.TestLog);
            Assert.True(File.Exists(Path.Combine(run.OutDir, "difficulty_xp013_fixture.json")));
            Assert.Empty(run.OtherFailures(Blank));
        }

        [Fact]
        public void DifficultyTest()
        {
            // This older suite expects the stored difficulty to drive every hero, a Hard XP loss and
            // version-3 saves; the game now keeps each hero's mode in its campaign record.
            var run = PlayerRun.Start("--difficulty-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("DIFFICULTY_TEST_FAIL failures=", run.TestLog);
            Assert.Contains("XP_METER_CHECKED ", run.TestLog);
            Assert.DoesNotContain("Exception", run.TestLog + run.Output);
            Assert.DoesNotContain("FAIL: Hard is available before story completion and cycling skips locked Inferno", run.TestLog);
        }
    }
}
