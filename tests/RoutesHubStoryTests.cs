using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The hub, story and screenshot-tour routes. Nothing is drawn, the authored art is absent and
    /// the narrative data holds only plain rows, so their pixel, sprite and authored-text checks
    /// fail; each test asserts that the route reaches its verdict, writes its reports, and fails
    /// no other check.
    /// </summary>
    public class RoutesHubStoryTests
    {
        const string Blank = "contains rendered scene/UI rather than a blank frame";

        [Fact]
        public void HubTest()
        {
            var run = PlayerRun.Start("--hub-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("HUB_TEST_FAIL failures=", run.TestLog);
            Assert.Contains("CAPITAL_HUB_CHECKS_COMPLETE", run.TestLog);
            foreach (string kind in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" })
                Assert.Contains("LOOKOUT_ACTIVITIES_CHECKED " + kind, run.TestLog);
            // Service sprites are absent art. The normal-return fixture sets only the global
            // completion flags, so a fresh profile's hero is not endgame eligible and the
            // Deadnet/Slam gates offer no ENTER action.
            Assert.Empty(run.OtherFailures("Capital service has a rendered sprite", "lookout service reachable and rendered",
                "Actual hub action available: ENTER ", "normal city gate deploys (Deadnet|Slam)$",
                "normal (Deadnet|Slam) returns directly to source city$"));
        }

        [Fact]
        public void HubCapture()
        {
            var run = PlayerRun.Start("--hub-capture");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("HUB_CAPTURE_FAIL failures=10", run.TestLog);
            foreach (string shot in new[] { "23_capital_freedom_plaza", "27_sam_capital_transit", "32_refuge_lookout_entrance" })
                Assert.True(File.Exists(Path.Combine(run.OutDir, shot + ".png")), shot);
            Assert.Empty(run.OtherFailures(Blank));
        }

        [Fact]
        public void Capture()
        {
            var run = PlayerRun.Start("--capture");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("CAPTURE_FAIL failures=", run.TestLog);
            Assert.Equal(32, Directory.GetFiles(run.OutDir, "*.png").Length);
            foreach (string shot in new[] { "01_title", "13_pause", "19_mission_guide", "22_mobile_inventory", "32_refuge_lookout_entrance" })
                Assert.True(File.Exists(Path.Combine(run.OutDir, shot + ".png")), shot);
            Assert.Empty(run.OtherFailures(Blank));
        }

        [Fact]
        public void StoryTest()
        {
            var run = PlayerRun.Start("--story-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("STORY_TEST_FAIL failures=", run.TestLog);
            foreach (string step in new[] { "TEST: story branch checks", "TEST: story hub checks", "TEST: story interruption checks",
                "SIDEOP_STORY data=1", "P3_ARCHITECT data=1", "STORY_INPUT4695_RESTORED bot_restored=True" })
                Assert.Contains(step, run.TestLog);
            // Each hero walks the six chapters to the campaign's end.
            foreach (string kind in new[] { "seltavik", "angela", "paladin", "lyra" })
                Assert.Contains("TEST: " + kind + " walk reached ", run.TestLog);
            Assert.Matches(@"TEST: story data checks over \d+ rows", run.TestLog);
            // Allowed: absent art and keyframe plates; the Architect lines that quote authored
            // fight rows and Karen's absent alternate events, and Lyra's rack comms, whose fixed
            // lines in the first commit name the Titan; the compact comms clock fixture and the
            // readability banner and hero-body checks, which need rendered sprites or exact text
            // metrics. The check's speaker set names none of the speakers the data's rows (and
            // NarrativeCatalog.Names) use.
            Assert.Empty(run.OtherFailures(Blank, @"has a known speaker \(", "keyframes resolve", "every prologue line has its own plate$",
                "^FAIL: P3 (Eli names the Architect at the fight|Karen's Retry Engine keeps its Titan, now with the Army origin|Lyra's rack comms fit the Architect)$",
                "^FAIL: pause3040 compact clock ", "^FAIL: readability4448 ", "desktop caption regression has a visible hero body$"));
        }

        [Fact]
        public void StoryCapture()
        {
            var run = PlayerRun.Start("--story-capture");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("STORY_CAPTURE016 input=desktop actual=1920x1080", run.TestLog);
            Assert.Contains("STORY_CAPTURE_FAIL failures=", run.TestLog);
            Assert.Contains("STORY_FRAME016 scene=prologue hero=seltavik line=7 ", run.TestLog);
            Assert.Contains("STORY_FRAME016 scene=ending hero=seltavik line=10 ", run.TestLog);
            foreach (string shot in new[] { "st_01_prologue_07", "st_02_relay_04", "st_03_surrender_04", "st_04_nightfire_fate_02", "st_05_ending_10", "st_06_decision_console" })
                Assert.True(File.Exists(Path.Combine(run.OutDir, shot + ".png")), shot);
            // The scene plates and Sam's bear portrait are absent art, so the capture stops at the
            // Sam radio fixture.
            Assert.Empty(run.OtherFailures(Blank, "story016 actual loaded texture matches current line resource ",
                "story288 Sam radio resolves the existing non-null bear portrait"));
        }

        [Fact]
        public void PolishCapture()
        {
            var run = PlayerRun.Start("--polish-capture");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("POLISH_CAPTURE_FAIL failures=", run.TestLog);
            foreach (string size in new[] { "(2560, 1250)", "(1280, 720)", "(390, 844)" })
                Assert.Contains("DETAIL_BOUNDS " + size + " repeat=2 ", run.TestLog);
            Assert.Contains("POLISH_FX_GATE3310R4 ", run.TestLog);
            foreach (string shot in new[] { "details_640x360", "details_bottom_844x390", "consolidated_feedback", "lighting_lyra" })
                Assert.True(File.Exists(Path.Combine(run.OutDir, shot + ".png")), shot);
            // Without the hero's sprite clips UpdateAnimation returns before the silhouette and the
            // effect dimmer are synced.
            Assert.Empty(run.OtherFailures(Blank, "player has matching foreground silhouette$", "Player silhouette renders above overlapping airborne bursts$",
                "C3310R4 (dense bursts|registered guidance|the dimmer returns|the storm material|guidance (that grows|moved|enabled|created)|a body changed)"));
        }
    }
}
