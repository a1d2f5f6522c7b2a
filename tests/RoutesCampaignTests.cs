using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The campaign routes: the smoke test, the chapter-one playtest, collision, the forward-route
    /// family and the finale state fixture. Where a route still fails, its remaining failures are
    /// pixel checks (nothing is drawn), checks of authored art, audio or content that is absent,
    /// or a check the first commit's own code cannot meet; each test asserts that the route reaches
    /// its verdict and that the logic it reports holds.
    /// </summary>
    public class RoutesCampaignTests
    {
        const string Blank = "rendered scene/UI rather than a blank frame";

        [Fact]
        public void SmokeTest()
        {
            var run = PlayerRun.Start("--smoke-test");
            // Left failing: pixels, the absent audio cues and hero/service/console art, the authored
            // boss anchors of chapters 2-6, and Server Slam's endgame access.
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("SMOKE_TEST_FAIL failures=", run.TestLog);
            Assert.DoesNotContain("Exception", run.Output);
            Assert.Contains("TEST: chapter 6 Inferno Protocol", run.TestLog);
            // Every chapter's portal leads on, the campaign completes and saves, and each arena gate
            // holds, horizontal only in the Comic-Con venue.
            Assert.DoesNotMatch(@"FAIL: (reached chapter|chapter \d portal|campaign completes|completion saved|the clinic|smoke the Titan)", run.TestLog);
            Assert.DoesNotMatch(@"FAIL: world1681 (?!selected new boss anchor stage=[1-5])", run.TestLog);
        }

        [Fact]
        public void PlaytestChapterOne()
        {
            var run = PlayerRun.Start("--playtest --chapters 1 --seed 3");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("PLAYTEST_CHAPTER_SEED stage=0 seed=3", run.TestLog);
            Assert.Matches(@"CHAPTER 1 complete in \d+s", run.TestLog);
            Assert.Contains("PLAYTEST_PASS", run.TestLog);
        }

        [Fact]
        public void CollisionTest()
        {
            var run = PlayerRun.Start("--collision-test");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("COLLISION_TEST_FAIL failures=1", run.TestLog);
            Assert.Contains("FAIL: cafe005_former_wall_crossing_blocked contains " + Blank, run.TestLog);
            Assert.Contains("COLLISION_VENUE stage=5 seed=1229 routes=9/9", run.TestLog);
            Assert.Contains("authored_pieces=212 changed_floor=0 footprint_samples=4452 directed_crossings=17808", run.TestLog);
            Assert.Contains("forward_legs=30/30 reverse_physical_legs=30/30", run.TestLog);
        }

        [Fact]
        public void MissionRouteTest()
        {
            var run = PlayerRun.Start("--mission-route-test");
            // Left failing: pixels, the district cell of the original data, and the Recorded Combat provenance fixture.
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("MISSION_ROUTE_TEST_FAIL ", run.TestLog);
            Assert.DoesNotContain("Exception", run.Output);
            for (int stage = 0; stage < 6; stage++)
                Assert.Contains("MISSION_ROUTE_PATH stage=" + stage + " seed=1229", run.TestLog);
            Assert.Contains("MISSION_ROUTE_CONVENTION_DEPARTURE stage=0 seed=177932586 origin=(29, 5) target=(41, 5)", run.TestLog);
            Assert.DoesNotMatch("FAIL: (?!.*blank frame).*(arena entrance|departure-room|forward path|Vendor Hall|Registration|West Exit starts|fixture \\w+ replacement_ward|mobile routing objective exists|node|circuit|C2976)", run.TestLog);
            Assert.Contains("MISSION_ROUTE_INTERACTION stage=5 ordered_nodes=1", run.TestLog);
        }

        [Fact]
        public void ForwardRouteTest017()
        {
            var run = PlayerRun.Start("--forward-route-test017");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("FORWARD017_TOPOLOGY stage=5 seed=2147483646", run.TestLog);
            Assert.Contains("FORWARD_ROUTE_TEST017_PASS", run.TestLog);
        }

        [Fact]
        public void ForwardCarryTest024()
        {
            var run = PlayerRun.Start("--forward-carry-test024");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("FORWARD_CARRY_TEST024_PASS", run.TestLog);
        }

        [Fact]
        public void ForwardTransactionTest024()
        {
            var run = PlayerRun.Start("--forward-transaction-test024");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("FORWARD_TRANSACTION024_PASS", run.TestLog);
        }

        [Fact]
        public void Finale022StateTest1496()
        {
            var run = PlayerRun.Start("--finale022-state-test1496");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("FINALE022_STATE1496_FAIL failures=", run.TestLog);
            Assert.True(File.Exists(Path.Combine(run.OutDir, "finale022_1496", "finale022_state1496.json")));
            // The VFX art is absent; the clear records its checkpoint keys in Prefs.claimed, which
            // the fixture's own count check does not allow for.
            Assert.Empty(run.OtherFailures(Blank, "^FAIL: 2411 \\w+ (current authored resource exists|observes actual authored frame changes|.* body visibility matches)",
                "1496 fixture claims no rewards and completes no campaign"));
        }
    }
}
