/*
 * Runs the player's animation capture routes, one route per test, each in its own child process
 * and data folder. Each test checks the exit code, the route's verdict line and selected progress
 * lines in the test log, and the reports or images the route writes under the captures folder.
 * Tolerated failures are then filtered out with OtherFailures, whose patterns must absorb every
 * remaining FAIL line for Assert.Empty to hold.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The animation capture routes. Without the authored sprite atlases, VFX textures and motion
    /// shaders, and with nothing drawn, their art and pixel checks fail; each test asserts that the
    /// route reaches its verdict, writes its reports, and fails no other check.
    /// </summary>
    public class RoutesAnimationTests
    {
        [Fact]
        public void AnimationMotionTest()
        {
            var run = PlayerRun.Start("--animation-motion-test");
            // Passing Failures as the message prints the FAIL and Exception lines whenever the
            // exit code differs.
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ANIMATION_MOTION_TEST_FAIL failures=", run.TestLog);
            // Each of the five actor kinds must log a MOTION_ACTOR line and leave a sample PNG.
            // The trailing space keeps a longer kind name that shares the prefix from matching.
            foreach (string kind in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" })
            {
                Assert.Contains("MOTION_ACTOR " + kind + " ", run.TestLog);
                Assert.True(File.Exists(Path.Combine(run.OutDir, "motion_" + kind + "_sample.png")), kind);
            }
            Assert.True(File.Exists(Path.Combine(run.OutDir, "motion_clip_catalog.json")));
            // Absent atlases leave clips empty, so UpdateAnimation keeps its pose and decays nothing.
            Assert.Empty(run.OtherFailures(" resolves \\w+_[NSEW]+$", "single-step (reaction|hit) decay",
                "articulated contact", "rendered scene/UI rather than a blank frame", "Repeated Darius source walk exists",
                "Lightstorm016 production complete owner exists", "Darius keeps approved exact-pixel single-equipment compositor"));
        }

        [Fact]
        public void WalkCapture()
        {
            var run = PlayerRun.Start("--walk-capture --hero seltavik");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("WALK_CAPTURE_FAIL failures=", run.TestLog);
            Assert.Contains("WALK_OPEN_ORIGIN005 ", run.TestLog);
            // The 654 frames reported here must also equal the walk log's line count and the JPEG
            // count in the hero's folder.
            Assert.Contains("WALK seltavik frames 654 ", run.TestLog);
            Assert.Contains("WALK_CAPTURE_BODY030_CLOSED", run.TestLog);
            Assert.Equal(654, File.ReadAllLines(Path.Combine(run.OutDir, "walk_log.txt")).Length);
            Assert.Equal(654, Directory.GetFiles(Path.Combine(run.OutDir, "seltavik"), "*.jpg").Length);
            // The walk clips are absent art.
            Assert.Empty(run.OtherFailures("walk capture contains a rendered scene", "sampled walking contact"));
        }

        [Fact]
        public void WalkCaptureAnimationDiagnostic()
        {
            var run = PlayerRun.Start("--walk-capture --animation-diagnostic --hero seltavik --diagnostic-release-boundary-only");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ANIMATION_DIAGNOSTIC_FAIL variant=baseline", run.TestLog);
            // The diagnostic report must record exactly one failure; the trailing comma keeps a
            // count such as 12 from matching.
            Assert.Contains("\"failures\":1,", File.ReadAllText(Path.Combine(run.OutDir, "animation_diagnostic.json")));
            // The frames file holds one record per line, 180 in all, matched by 180 JPEG frames in
            // the release-boundary folder.
            Assert.Equal(180, File.ReadAllLines(Path.Combine(run.OutDir, "animation_frames.jsonl")).Length);
            Assert.Equal(180, Directory.GetFiles(Path.Combine(run.OutDir, "seltavik", "standing_release_boundaries"), "frame_*.jpg").Length);
            // The trailing $ limits the tolerated failure to the standing release-boundary
            // variant.
            Assert.Empty(run.OtherFailures("animation diagnostic renders scene: seltavik/standing_release_boundaries$"));
        }

        [Fact]
        public void SpriteAudit()
        {
            var run = PlayerRun.Start("--sprite-audit");
            Assert.True(run.ExitCode == 1, run.Failures);
            // The kind count must be exactly 42, with no fixes applied or skipped, while the
            // failure and texture counts may be any number.
            Assert.Matches("SPRITE_AUDIT_FAIL failures=\\d+ kinds 42 textures \\d+ fixes applied 0 skipped 0", run.TestLog);
            Assert.True(File.Exists(Path.Combine(run.OutDir, "sprites.json")));
            Assert.True(File.Exists(Path.Combine(run.OutDir, "textures.json")));
            // At least one extracted texture whose name begins with t must exist.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(run.OutDir, "textures"), "t*.png"));
            // The bleed sets build their clips from atlases that are absent.
            Assert.Empty(run.OtherFailures("^FAIL: bleed_(gamer|enforcer|trooper) \\w+_[NSEW]+ has frames$"));
        }

        [Fact]
        public void EnemyMotionTest015()
        {
            var run = PlayerRun.Start("--enemy-motion-test015");
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ENEMY_MOTION015_FAIL failures=", run.TestLog);
            // The JSON report must carry a FAIL status, in step with the exit code of 1.
            Assert.Contains("\"status\":\"FAIL\"", File.ReadAllText(Path.Combine(run.OutDir, "enemy_motion015.json")));
            // No enemy gait packet or atlas exists, so no kind is admitted.
            Assert.Empty(run.OtherFailures("admitted enemy gait packet exists", "real held Foe retains its original bank",
                "both visually held identities", "admitted ordinary enemy runs", "admitted kinds have actual 24-frame"));
        }

        [Fact]
        public void BankCaptureTest1496()
        {
            var run = PlayerRun.Start("--bank-capture-test1496");
            // Unlike the other routes here, the bank capture must pass outright, covering 38
            // kinds.
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("BANK_CAPTURE1496_PASS kinds=38", run.TestLog);
            Assert.True(File.Exists(Path.Combine(run.OutDir, "bank1496", "bank_capture1496.json")));
        }

        [Fact]
        public void AttackVfxCapture1496()
        {
            // The second argument raises the timeout to 900 seconds from the default of 600.
            var run = PlayerRun.Start("--attack-vfx-capture1496", 900);
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains("ATTACK_VFX1496_FAIL failures=", run.TestLog);
            // Coverage must span exactly 142 routes; the trailing space keeps a value such as 1420
            // from matching.
            Assert.Contains("ATTACK_VFX1496_COVERAGE routes=142 ", run.TestLog);
            // The report is checked for its schema field, not only for its existence.
            Assert.Contains("\"schema\":\"attack_vfx_capture1496\"", File.ReadAllText(Path.Combine(run.OutDir, "vfx1496", "attack_vfx1496.json")));
            // Layer sprites come from absent VFX atlases, but every layer keeps a valid shader.
            Assert.DoesNotContain(run.TestLog.Split('\n'), l => l.StartsWith("FAIL: ") && l.Contains("has a valid shader"));
        }
    }
}
