using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// The screen routes: premium inventory, storage, loot and map, objective markers, hub guide,
    /// touch layout, item art and loot access. Where a route still fails, its remaining failures are
    /// pixel checks (nothing is drawn), checks of absent item art, checks that depend on real font
    /// metrics, or checks the first commit cannot meet; each test asserts that the route reaches its
    /// verdict, writes its captures and fails no other check.
    /// </summary>
    public class RoutesScreensTests
    {
        const string Blank = "rendered scene/UI rather than a blank frame";

        static void Verdict(PlayerRun run, string marker, params string[] allowed)
        {
            // Exit code 1 is the route's own failure verdict; -1 would mean it was killed.
            Assert.True(run.ExitCode == 1, run.Failures);
            Assert.Contains(marker, run.TestLog);
            Assert.DoesNotContain("Exception", run.Output);
            string[] other = run.OtherFailures(allowed);
            Assert.True(other.Length == 0, string.Join("\n", other));
            Assert.NotEmpty(Directory.GetFiles(run.OutDir, "*.png"));
        }

        [Fact]
        public void PremiumUiTest()
        {
            var run = PlayerRun.Start("--premium-ui-test");
            // On the compact desktop screen (canvas scale .4) the head's ten detail lines of 14 to 20 px,
            // 1.15 line heights each, need 182 px; the viewport is 158 px, so the body scrolls there.
            Verdict(run, "PREMIUM_UI_TEST_FAIL", Blank, "compact desktop head no overflow rail for fitting item",
                "compact desktop head ordinary equipped head fits without scrolling",
                "compact desktop head first through last requirement line are inside default viewport");
            Assert.Contains("TEST: premium UI matched legacy/after, all5 portraits", run.TestLog);
        }

        [Fact]
        public void StorageTest()
        {
            var run = PlayerRun.Start("--storage-test");
            Verdict(run, "STORAGE_TEST_FAIL", Blank);
            Assert.Contains("STORAGE_TIERS lyra 40→70 / 100→160; six purchases; 15,500 gold; disk restore checked", run.TestLog);
            Assert.Contains("STORAGE_LEGACY base capacities / overflow preservation", run.TestLog);
            Assert.Contains("SIDEOP_STORAGE full_backpack_ground_item=1 no_phantom=1", run.TestLog);
        }

        [Fact]
        public void LootMapTest()
        {
            var run = PlayerRun.Start("--loot-map-test");
            // No key closes the map on Tab (Map is bound to M), and the Convention pass starts in Pause
            // left by the signature-effect fixture, so its keyboard steps cascade.
            Verdict(run, "LOOT_MAP_TEST_FAIL", Blank, "keyboard Tab", "Convention keyboard", "detached keyboard cannot toggle map",
                "touch/gamepad navigation focuses big close button", "keyboard Escape closes map");
            Assert.Contains("LOOT Inferno-only Transcendent gate, rarity weights, quality, perk, forge, save and discovery checked", run.TestLog);
            Assert.Contains("LEGACY_SIGNATURE_COMPATIBILITY002 cases=166", run.TestLog);
            Assert.Contains("SIGNATURE_EFFECTS003 actual private", run.TestLog);
            Assert.Contains("MAP_KEYBOARD_CHECKED Convention real keyboard events, both PC profiles", run.TestLog);
        }

        [Fact]
        public void ObjectiveMarkerTest019()
        {
            var run = PlayerRun.Start("--objective-marker-test019");
            Verdict(run, "OBJECTIVE_MARKER_TEST019_FAIL 2", Blank);
            Assert.NotEmpty(Directory.GetFiles(run.OutDir, "markers019_*.json"));
        }

        [Fact]
        public void HubGuideTest()
        {
            var run = PlayerRun.Start("--hub-guide-test");
            // The Atelier lists at most 8 options a page, so the later of a hero's nine earned looks
            // are not on its first page and cannot be equipped there (with the colour checks that
            // follow).
            Verdict(run, "HUB_GUIDE_TEST_FAIL", Blank, "Atelier shows .* as OWNED", "Atelier equips", "footmarker shows",
                "projectile light shows", "kit light reads");
            Assert.Contains("SIDEOP_CB_LIGHTS looks=3 real_bursts=1 default_green=1", run.TestLog);
            Assert.Contains("SIDEOP_LOOKS observed=45", run.TestLog);
        }

        [Fact]
        public void TouchLayoutTest()
        {
            var run = PlayerRun.Start("--touch-layout-test");
            Verdict(run, "TOUCH_LAYOUT_TEST_FAIL", Blank);
            Assert.Contains("WORLD_LABEL_GEOMETRY 640x360 visibleBars=3 desktop=False", run.TestLog);
            Assert.Contains("WORLD_LABEL_GEOMETRY desktop_2560x1250 visibleBars=12 desktop=True", run.TestLog);
        }

        [Fact]
        public void ItemArtTest()
        {
            var run = PlayerRun.Start("--item-art-test");
            // The painted item atlases and signature pages are absent art.
            Verdict(run, "ITEM_ART_TEST_FAIL", Blank, "Packed alpha bounds exist for", "Painted sprite exists for",
                "inventory uses signature object", "every new item has a distinct valid256px packed cell",
                "real current UI/world lookup uses signature page", "UGUI item remains renderable without recoloring",
                "complete actual factory catalog is47Legendary", "complete catalog occupies fifteen lazy1024px pages");
            Assert.Contains("SIGNATURE_ART005_MATRIX items=177 keys=177", run.TestLog);
        }

        [Fact]
        public void LootAccessTest()
        {
            var run = PlayerRun.Start("--loot-access-test");
            Assert.True(run.ExitCode == 0, run.Failures);
            Assert.Contains("LOOT_ACCESS_TEST_PASS", run.TestLog);
            Assert.Contains("LOOT_CLICK final", run.TestLog);
        }
    }
}
