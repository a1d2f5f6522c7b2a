/*
 * Regression checks for the hero's Core attacks and the systems around them, run against the live
 * game state on this partial Game class. Most scenarios begin with CorePrepare and then drive the
 * hero through production entry points (BasicAttack, CoreAttack, Cast, Tick), calling the private
 * ReleaseAction by reflection through CoreInvoke. Each outcome is passed to Check or CoreNear with
 * a caption. The scenarios share and change the hero, the projectiles list, autoAim, mode, world
 * and Prefs, so several of them restore that state or call CoreResetAction when they finish.
 * CoreRapidCapture is a coroutine that yields one frame between ticks, and the progression checks
 * work on standalone SkillTree instances instead of the hero.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Fires one real basic attack in each of eight directions and checks two things: the
        /// shot's ground position stays at the muzzle, and only its "Visual" child is lifted up to
        /// the bow hand. Probe and control shots then show that the lift depends on closeness to
        /// the hero's muzzle and not on the direction.
        /// </summary>
        private void CoreBowHand3057(Vector2 origin) {

            if (!SpriteLibrary.Get("seltavik").PaintedHero027For("seltavik")) {
                // Hosts without the paired generated painted-PNG candidate keep their
                // authentic absence state; this never promotes a ready bow hand.
                return;
            }

            // The loop overwrites autoAim for every direction, so the caller's aim is saved here
            // and put back in the finally block, even when a direction fails or an exception
            // escapes.
            Vector2? savedAim3057 = autoAim;
            try {
                for (int i = 0; i < 8; i++) {
                    CorePrepare(origin, 0, 0);
                    // Directions step by a quarter of PI, negated, so the eight shots cover the
                    // full circle at 45-degree spacing in the order of Dirs.Names.
                    Vector2 direction = V.FromAngle(-i * Mathf.PI / 4f);
                    autoAim = origin + direction * 600f;
                    string directionCaption = "C3057 NightFire " + Dirs.Names[i];
                    Check(hero.BasicAttack(), directionCaption + " shot starts through production BasicAttack");
                    Projectile shot = null;
                    // Ticks the hero up to 40 times at 1/60 s (about two-thirds of a second) and
                    // stops on the first tick that shows an active projectile. The first active
                    // entry in the list is taken as the shot.
                    for (int wind = 0; wind < 40 && shot == null; wind++) {
                        hero.Tick(1f / 60f);
                        foreach (Projectile candidate in projectiles) {
                            if (candidate.active) { shot = candidate; break; }
                        }
                    }
                    // Without a released shot, the later distance and visual checks have nothing
                    // to measure, so this direction records a failure and moves on.
                    if (shot == null) { Check(false, directionCaption + " shot released"); continue; }

                    Vector2 release = shot.transform.position;
                    Vector2 visual = shot.transform.Find("Visual").position;
                    // Only the visible muzzle moves up to the bow hand; the floor target
                    // keeps its exact released origin.
                    Check(Vector2.Distance(release, hero.Position) <= 22.5f,
                        directionCaption + " ground track still starts at the muzzle, " +
                        Vector2.Distance(release, hero.Position).ToString());
                    // Worked case for the check below: a release 10 px above the hero with a plain
                    // +61 visual gives a lift of 71, which is inside the 62–120 band. The separate
                    // distance test against release + 61 is what rejects it.
                    float lift3057 = visual.y - hero.Position.y;
                    float side3057 = Mathf.Abs(visual.x - hero.Position.x);
                    // The visible shot must rise into the bow-hand band and stay clear of the
                    // plain +61px offset above the ground track.
                    Check(lift3057 >= 62 && lift3057 <= 120f &&
                        side3057 <= 60f &&
                        Vector2.Distance(visual, release + new Vector2(0, 61f)) > 5f,
                        directionCaption + " visible shot leaves the bow hand, lift " +
                        lift3057.ToString() + " side " + side3057.ToString());

                    Vector2 bowHand;
                    // A probe fired from the exact release point must put its visual within 0.01
                    // of the bow-hand position that TryBowHandVisual3057 computes. That check
                    // fails if the hero reports no known position.
                    bool known = hero.TryBowHandVisual3057(release, out bowHand);
                    Projectile probe = Shoot(release, direction, 0f, false, 0, false, "seltavik");
                    Check(known &&
                        Vector2.Distance(probe.transform.Find("Visual").position, bowHand) < 0.01f,
                        directionCaption + " muzzle probe starts at the bow hand");
                    // The probe is retired before the next direction, whose search takes the first
                    // active projectile it finds.
                    probe.Retire();

                    // Code, not pixels, supplies the default muzzle lift.
                    Projectile controlShot = Shoot(hero.Position + Vector2.right * 300f,
                        direction, 0f, false, 0, false, "seltavik");
                    // The control shot spawns 300 px to the right of the hero, away from the
                    // muzzle, so its visual must sit exactly 61 px above its transform.
                    Check(Vector2.Distance(controlShot.transform.Find("Visual").position,
                        controlShot.transform.position + new Vector3(0, 61f, 0)) < 0.01f,
                        directionCaption + " shot away from the muzzle keeps +61");
                    // Retired for the same reason as the probe, before the next direction starts.
                    controlShot.Retire();
                }
            } finally {
                autoAim = savedAim3057;
                CoreResetAction();
            }
        }

        /// <summary>
        /// Compares the bow's visual extent while it is settled with samples taken during rapid
        /// repeats. The check bounds any overshoot that stepping in the wrong transform order could
        /// cause.
        /// </summary>
        private IEnumerator CoreRapidCapture(Vector2 origin) {
            const float settleProbe = 0.028f;
            const float maxFrameStep = 0.045f;
            const float repeatDt = 1f / 30f;
            // The settled measurement uses a window twice the probe time, 0.056 s.
            float settled = MeasureBowEnvelope("settled", settleProbe * 2f);
            // A zero settled extent would make the later ratio infinite or NaN, so a positive
            // value is checked first.
            Check(settled > 0f, "settled arrow night-fire extent");

            float elapsed = 0f;
            // Steps of at most 0.045 s until 0.028 s have passed, so here a single step of 0.028
            // covers it. The coroutine yields a real frame after each step.
            while (elapsed < settleProbe) {
                float dt = Mathf.Min(maxFrameStep,
                    settleProbe - elapsed);
                hero.Tick(dt);
                elapsed += dt;
                yield return null;
            }
            // Tops up to one full repeat interval: 1/30 − 0.028 ≈ 0.0053 s.
            hero.Tick(repeatDt - settleProbe);
            float sample = MeasureBowEnvelope("repeat");
            // Advances two more repeat intervals (≈0.067 s) and keeps the larger of the two
            // samples.
            hero.Tick(repeatDt * 2f);
            sample = Mathf.Max(sample,
                MeasureBowEnvelope("first after new position"));
            // Both limits must hold. For example, a settled extent of 40 allows samples up to
            // 47.2, and 48 caps the extent whatever the settled value is.
            Check(sample / settled <= 1.18f && sample <= 48f,
                "rapid release transform order has bounded visual extent: " +
                sample + " from settled " + settled);
        }

        /// <summary>
        /// Checks the SkillTree rules for Core tracks 0–2 on a fresh tree, covering level gates,
        /// the shared point budget, the two-rank cap, the JSON roundtrip, respec, saves that lack
        /// Core ranks, and clamping of corrupt saves. The expected values assume a budget of level
        /// minus one: 1 point at level 2, 4 at level 5, 6 at level 7.
        /// </summary>
        private void CoreProgressionDataChecks(string kind) {
            SkillTree tree = new SkillTree(kind) { level = 1 };
            for (int track = 0; track < 3; track++) {
                Check(!tree.UpgradeCore(track) && tree.CoreRank(track) == 0,
                    kind + " Core upgrades require level two");
            }
            // Indices just outside 0..2 on both sides must be rejected without spending anything.
            Check(!tree.UpgradeCore(-1) && !tree.UpgradeCore(3),
                kind + " invalid Core indices cannot consume points");
            tree.level = 2;
            // At level 2 the single point goes to track 0, which leaves track 1 with nothing to
            // buy on the next line.
            Check(tree.UpgradeCore(0) && tree.Points() == 0,
                kind + " first rank consumes one shared skill point");
            Check(!tree.UpgradeCore(1), kind + " no extra Core upgrade without a skill point");
            tree.level = 4;
            // At level 4 there are points left (3 earned, 1 spent), yet the second rank is still
            // refused because of the level-five gate.
            Check(!tree.UpgradeCore(0) && tree.CoreRank(0) == 1,
                kind + " second rank requires level five even with available points");
            tree.level = 5;
            // At level 5 rank two succeeds, and a third purchase on the same track must fail, so
            // the cap is two ranks.
            Check(tree.UpgradeCore(0) && !tree.UpgradeCore(0),
                kind + " max rank cannot be overbought");

            tree.Reset();
            // After Reset, one regular variant plus one Core rank spend 2 of the 4 points at level
            // 5.
            Check(tree.Buy(0, 0) && tree.UpgradeCore(1) &&
                tree.Spent() == 2 && tree.Points() == 2,
                kind + " regular variants and Core ranks share one point budget");

            // The level-7 budget of 6 points exactly covers two ranks on each of the three tracks.
            SkillTree all = new SkillTree(kind) { level = 7, sustained = 2 };
            for (int track = 0; track < 3; track++) {
                for (int rank = 0; rank < 2; rank++) {
                    Check(all.UpgradeCore(track), kind + " all three Cores upgrade independently");
                }
            }
            Check(all.Spent() == 6 && all.Points() == 0, kind + " all six Core ranks affordable at level seven");
            for (int branch = 0; branch < 3; branch++) {
                // Core track i is expected to add its two points to branch i.
                Check(all.BranchSpent(branch) == 2, kind + " upgraded Core points count in corresponding branch " + branch);
            }
            // Exercise the real encode/decode boundary through text serialization.
            SkillTree restored = new SkillTree(kind) { level = 7 };
            // Snapshot, then written to text, parsed, converted back with J.Obj, and restored into
            // a fresh level-7 tree.
            restored.Restore(J.Obj(Json.Parse(Json.Write(all.Snapshot()))));
            for (int track = 0; track < 3; track++) {
                Check(restored.CoreRank(track) == 2, kind + " all upgraded Cores survive JSON roundtrip");
            }
            Check(restored.sustained == 2 && restored.Points() == 0,
                kind + " selected Core and exact spent points restore");

            // Reset refunds every spent rank, returning the full 6-point budget.
            restored.Reset();
            Check(restored.Spent() == 0 && restored.Points() == 6,
                kind + " Respec refunds all six Core upgrades");

            // A save from before Core ranks has no core_ranks key:
            // previous ranks are zero while the selection survives.
            Dictionary<string, object> legacy = all.Snapshot();
            legacy.Remove("core_ranks");
            restored.Restore(legacy);
            Check(restored.Spent() == 0 && restored.sustained == 2,
                kind + " old save without Core ranks preserves selection and has zero ranks");

            // Corrupt saves cannot mint points or exceed the existing hard caps.
            Dictionary<string, object> corrupt = new Dictionary<string, object>() {
                ["ranks"] = new Dictionary<string, object>() { ["0:0"] = 999, ["9:9"] = 999 },
                ["core_ranks"] = new Dictionary<string, object>() {
                    ["0"] = 999, ["1"] = -2, ["2"] = 999, ["99"] = 999 },
                ["sustained"] = 999, ["keystone"] = 999
            };
            // At level 5 the budget is 4, so however large the corrupt values are, spending stays
            // within 4 and the unowned keystone must come back as -1.
            SkillTree clamped = new SkillTree(kind) { level = 5 };
            clamped.Restore(corrupt);
            Check(clamped.Spent() <= 4 && clamped.Points() == 4 - clamped.Spent() &&
                clamped.keystone == -1,
                kind + " corrupt save cannot mint points or an unowned keystone");
            for (int track = 0; track < 3; track++) {
                Check(clamped.CoreRank(track) >= 0 && clamped.CoreRank(track) <= 2,
                    kind + " corrupt Core rank is clamped");
            }
            // The respec and unlearn checks run last, on the same kind, and the summary log
            // follows.
            RespecUnlearnChecks(kind);
            Log("CORE_PROGRESSION " + kind + " gates/shared-budget/all-six/respec/legacy/corrupt PASS checks completed");
        }

        /// <summary>
        /// Writes a fully upgraded loadout to disk through SaveLoadout and Prefs, clears the
        /// in-memory copies, and reloads it. It then checks a mixed regular, Core, keystone and
        /// mastery build through the hero's JSON snapshot.
        /// </summary>
        private void CoreDiskPersistence(string kind, Vector2 origin) {
            CorePrepare(origin, 0, 0);
            hero.level = hero.tree.level = 7;
            // The tree is replaced after the level assignment, so the new tree is given level 7
            // directly.
            hero.tree = new SkillTree(hero.kind) { level = 7 };
            for (int track = 0; track < 3; track++) {
                for (int rank = 0; rank < 2; rank++) hero.tree.UpgradeCore(track);
            }
            hero.tree.sustained = 2;
            // The loadout is saved only after all six ranks and the selection are set, so the file
            // holds the complete build.
            SaveLoadout(true);

            // Deliberately lose every in-memory loadout and reload through the real
            // Prefs path.
            hero.tree.Reset();
            // Clearing the in-memory loadouts makes the restore below depend on what Prefs.Load
            // reads back.
            Prefs.loadouts.Clear();
            Prefs.Load();
            hero.Restore(J.Obj(Prefs.loadouts, kind));
            Check(hero.level == 7 && hero.CoreSelected == 2 && hero.tree.Points() == 0,
                kind + " isolated disk relaunch restores selected Core and level/budget");
            for (int track = 0; track < 3; track++) {
                Check(hero.tree.CoreRank(track) == 2, kind + " isolated disk relaunch preserves all six ranks");
            }

            // Restore through the production mixed regular + Core + keystone/mastery
            // Snapshot boundary, not a Core-only Dictionary.
            hero.tree.level = 30;
            // Level 30 gives a 29-point budget, enough for the mixed build below.
            hero.level = hero.tree.level;
            // Three ranks each of variants 0 and 1 and two of variant 4 in branch 0 come before
            // the keystone (5) and mastery (6) purchases. Those purchases must succeed with the
            // branch's Core points counted in.
            foreach (int variant in new int[] { 0, 1 }) {
                for (int rank = 0; rank < 3; rank++) hero.tree.Buy(0, variant);
            }
            for (int i = 0; i < 2; i++) hero.tree.Buy(0, 4);
            Check(hero.tree.Buy(0, 5) && hero.tree.Buy(0, 6),
                kind + " branch Core points participate in mixed-build keystone/mastery gates");
            int mixedSpent = hero.tree.Spent();
            // The hero's snapshot goes through the same text roundtrip as the tree checks before
            // it is restored.
            Dictionary<string, object> mixed = J.Obj(Json.Parse(Json.Write(hero.Snapshot())));
            hero.tree.Reset();
            hero.Restore(mixed);
            Check(hero.tree.Spent() == mixedSpent && hero.tree.keystone == 0 && hero.tree.Mastery(0),
                kind + " mixed variants/passives/keystone/mastery/Core save restores");
            Check(hero.tree.EquippedBranch(0) == 0 && hero.tree.EquippedBranch(1) == 0 &&
                hero.CoreSelected == 2,
                kind + " mixed save restores free equipment selections");
            for (int track = 0; track < 3; track++) Check(hero.tree.CoreRank(track) == 2,
                kind + " mixed save preserves every Core rank");
            hero.tree.Reset();
            // After Reset, all 29 points of the level-30 budget must be free again.
            Check(hero.tree.Points() == 29,
                kind + " mixed-build Respec returns every point");

            Log("CORE_DISK_ROUNDTRIP " + kind + " file=" + Prefs.FilePath);
        }

        /// <summary>
        /// Checks Core costs and activation gates on each track: locked at level 1, denied when
        /// 0.01 short, exact cost spends down to zero, dead or buffered heroes are refused, a
        /// resource drop during windup cancels the release, and Overclock pricing applies. It also
        /// checks the regular skill cost API and the cost label formatting.
        /// </summary>
        private void CoreCostAndGates(Vector2 origin) {
            const float exact = 100f;
            for (int track = 0; track < 3; track++) {
                CorePrepare(origin, track, 0);
                hero.level = hero.tree.level = 1;
                // These checks expect CorePrepare to leave the hero with a resource of 100.
                Check(!hero.CoreAttack() && CoreActiveShots() == 0 && hero.resource == exact,
                    hero.kind + " Core " + track + " locked before level two");

                hero.level = hero.tree.level = 30;
                float cost = hero.CoreConfigured(track).cost;
                hero.resource = cost - 0.01f;
                bool denied = hero.CoreAttack();
                Check(!denied, hero.kind + " Core " + track + " rejects insufficient resource");
                // A tolerance of 0.015 accepts float error but would still catch the 0.01
                // shortfall being spent.
                CoreNear(hero.resource, cost - 0.01f,
                    "Denied Core cannot spend or create debt", 0.015f);
                hero.resource = cost;
                CoreRelease(hero.kind + " exact-affordability Core " + track,
                    hero.CoreConfigured(track));
                CoreNear(hero.resource, 0, "Exact cost activation reaches zero without a negative balance", 0.015f);
                CoreResetAction();

                // Charge invariants: a defeated hero is denied without cost, a buffered skill keeps
                // priority, and a resource loss before release performs no action or charge.
                hero.resource = exact;
                hero.dead = true;
                Check(!hero.CoreAttack() && hero.resource == exact, "Defeated hero cannot use Core");
                hero.dead = false;
                // A queued active skill (slot 0) must make CoreAttack return false.
                hero.Enqueue(0);
                Check(!hero.CoreAttack(), "Buffered active skill preserves priority over Core");
                CoreResetAction();
                hero.resource = exact;
                // A real windup starts at full resource. The resource is then cut below cost
                // before ReleaseAction runs by reflection, and the release must add no projectile
                // and charge nothing.
                Check(hero.CoreAttack(), "Mid-windup resource loss fixture begins");
                hero.resource = cost - 0.01f;
                int before = CoreActiveShots();
                CoreInvoke("ReleaseAction", hero);
                Check(CoreActiveShots() == before,
                    "Mid-windup insufficient resource cancels release without projectile");
                CoreNear(hero.resource, cost - 0.01f,
                    "Mid-windup resource loss cannot charge an unaffordable move", 0.015f);
            }

            // Overclock 0.18 means a 0.82 multiplier, and a rank above zero adds 0.9. For example,
            // a base cost of 20 at rank 2 gives 20 × 0.9 × 0.82 = 14.76.
            for (int track = 0; track < 3; track++) foreach (int rank in new int[] { 0, 2 }) {
                CorePrepare(origin, track, rank);
                CoreOverclock()["cost"] = 0.18f;
                float expected = Hero.CoreOption(hero.kind, track).cost *
                    (rank > 0 ? 0.9f : 1f) * 0.82f;
                Hero.CoreMove move = hero.CoreConfigured(track);
                CoreNear(move.cost, expected,
                    hero.kind + " Overclock stacks once with Core efficiency", 0.015f);
                CoreRelease(hero.kind + " Overclock Core " + track + " rank " + rank, move);
            }

            // Set again for the regular-skill checks, which read the current hero.
            CoreOverclock()["cost"] = 0.18f;
            for (int slot = 0; slot < 5; slot++) {
                // Each of the five regular slots must apply the same 0.82 factor to its base cost.
                CoreNear(hero.CostOf(slot), hero.stats.costs[slot] * 0.82f,
                    hero.kind + " regular skill cost API uses same Overclock reduction " + slot, 0.015f);
            }

            // Labels keep one decimal place and drop a trailing zero: 7.2 gives "7.2", 5.904 gives
            // "5.9" and 0 gives "0".
            Check(Hero.CoreCostText(7.2f) == "7.2" && Hero.CoreCostText(5.904f) == "5.9" &&
                Hero.CoreCostText(0f) == "0",
                "Resource price labels retain useful fractional precision and zero");
            Log("CORE_COST_GATES " + hero.kind + " poor/dead/buffered/exact/mid-windup/Overclock checks completed");
        }

        /// <summary>
        /// Starts a Core windup, then changes the selection, upgrades the same track twice and
        /// applies Overclock before release. The release must use the price and shape of the move
        /// that was committed, while the next activation picks up the new discounts.
        /// </summary>
        private void CoreCommittedWindup(Vector2 origin) {
            const float full = 100f;
            int track = 1;
            CorePrepare(origin, track, 0);
            if (hero.kind == "codebreaker") CoreLine(2);
            Hero.CoreMove original = hero.CoreConfigured(track);
            Check(hero.CoreAttack(), hero.kind + " commits original Core during windup");
            hero.tree.sustained = 2;
            Check(hero.tree.UpgradeCore(track) && hero.tree.UpgradeCore(track),
                "Upgrade same Core while its original move is pending");
            CoreOverclock()["cost"] = 0.18f;
            CoreInvoke("ReleaseAction", hero);
            // Only the original cost is charged out of the 100 starting resource, without the rank
            // or Overclock discounts added after commit.
            CoreNear(hero.resource, full - original.cost,
                hero.kind + " committed windup uses original variant/rank/Overclock price", 0.015f);
            if (hero.kind == "codebreaker")
                Check(CoreHitCount() == 1,
                    "Pending Breach Thrust keeps single contact before newly purchased cascade");
            else {
                // Expected projectile counts: seltavik's original move fires 3 shots and the other
                // kinds fire 1.
                int expectedShots = hero.kind == "seltavik" ? 3 : 1;
                Check(CoreActiveShots() == expectedShots,
                    hero.kind + " committed windup keeps original projectile count/variant");
                foreach (Projectile shot in projectiles) {
                    CoreNear(shot.Damage, hero.Power() * original.damage,
                        hero.kind + " committed windup keeps original damage", 0.05f);
                    if (hero.kind == "angela" || hero.kind == "paladin") {
                        Check(shot.maxContacts == 1,
                            hero.kind + " pending precision bolt does not gain upgrade before release");
                    }
                    if (hero.kind == "lyra") {
                        // Projectile.variant is private, so it is read by reflection. A value of 2
                        // marks the original explosive variant.
                        FieldInfo variantField = typeof(Projectile).GetField("variant",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        Check((int)variantField.GetValue(shot) == 2,
                            "Pending Burst Driver remains explosive instead of switching to Twin Pulse");
                    }
                }
            }
            Check(hero.CoreSelected == 2 && hero.tree.CoreRank(track) == 2,
                "Selection and upgrade changes remain valid for next activation");
            // The next activation must combine the two-rank 0.9 factor with Overclock's 0.82.
            CoreNear(hero.CoreConfigured(track).cost, original.cost * 0.9f * 0.82f,
                "Next activation uses newly upgraded/discounted cost", 0.015f);

            Log("CORE_COMMITTED_WINDUP " + hero.kind + " variant/rank/cost snapshot checked");
        }

        /// <summary>
        /// Checks Lyra's Burst Driver reach at ranks 0 and 2, then the ward Core (track 2) for the
        /// paladin and the codebreaker. A miss grants no ward, an expired stronger ward is not
        /// revived, and an active stronger ward is neither weakened nor shortened. Finally it
        /// checks Aegis Dome's duration per rank for the paladin.
        /// </summary>
        private void CoreWardAndRangeRegressions(Vector2 origin) {

            if (hero.kind == "lyra") {
                foreach (int rank in new int[] { 0, 2 }) {
                    CorePrepare(origin, 1, rank);
                    // A target 520 px away is expected to be out of base reach and inside the
                    // extra reach from rank 2, so only rank 2 scores a hit.
                    CoreTarget(Vector2.right * 520f);
                    CoreRelease("Burst Driver reach boundary rank " + rank,
                        hero.CoreConfigured(1));
                    CoreTickShots(1.6f);
                    Check(CoreHitCount() == (rank == 2 ? 1 : 0),
                        "Overpressure's additional reach actually hits an out-of-base-range target");
                }
            }

            // Only the paladin and the codebreaker use a ward as their Core identity.
            if (hero.kind != "paladin" && hero.kind != "codebreaker") { return; }
            int track = 2; // the ward-cast Core
            foreach (int rank in new int[] { 0, 2 }) {
                CorePrepare(origin, track, rank);
                // No target is placed here, so the release misses, and wardTime must stay 0.
                CoreRelease("Ward miss rank " + rank, hero.CoreConfigured(track));
                Check(hero.wardTime == 0, "Missing defensive Core gives no free ward");

                CorePrepare(origin, track, rank);
                CoreTarget(Vector2.right * 80f);
                hero.wardTime = 0;
                // Judging by the captions and the 55% reduction tied to 0.45, a lower wardStrength
                // is the stronger ward. Here a strong value is left over with no time remaining.
                CoreSet("wardStrength", hero, 0.45f);
                CoreRelease("Expired stronger ward rank " + rank, hero.CoreConfigured(track), hero.kind == "paladin");
                // After an expired ward, the Core's own strength must apply: 0.85 for the paladin,
                // and 0.8 at rank 2 or 0.82 otherwise for the codebreaker.
                float expected = hero.kind == "paladin" ? 0.85f : (rank == 2 ? 0.8f : 0.82f);
                CoreNear(CoreGet<float>("wardStrength", hero), expected,
                    "Expired stronger ward cannot revive through Core", 0.015f);
                CoreIncomingWard(expected, "Expired stronger ward after Core");

                CorePrepare(origin, track, rank);
                CoreTarget(Vector2.right * 80f);
                // With 3 s of a 0.45 ward still running, the Core must leave both the strength and
                // the time untouched.
                hero.wardTime = 3;
                CoreSet("wardStrength", hero, 0.45f);
                CoreRelease("Active stronger ward rank " + rank, hero.CoreConfigured(track), hero.kind == "paladin");
                CoreNear(CoreGet<float>("wardStrength", hero), 0.45f,
                    "Core cannot weaken a stronger active ward", 0.015f);
                CoreNear(hero.wardTime, 3,
                    "Core cannot shorten a longer active ward", 0.015f);
                CoreIncomingWard(0.45f, "Active stronger ward after Core");
            }

            if (hero.kind == "paladin") {
                // One to three Aegis Dome purchases must give wards of 5, 5.5 and 6 s, all keeping
                // 0.45 strength.
                for (int upgrades = 1; upgrades <= 3; upgrades++) {
                    CorePrepare(origin, 0, 0);
                    for (int purchase = 0; purchase < upgrades; purchase++) {
                        Check(hero.tree.Buy(1, 1), "Aegis Dome upgrade purchase");
                    }
                    Check(hero.Cast(1), "Aegis Dome uses production skill activation");
                    CoreInvoke("ReleaseAction", hero);
                    CoreNear(hero.wardTime, 5 + 0.5f * (upgrades - 1),
                        "Aegis Dome rank " + upgrades + " increases actual ward duration", 0.015f);
                    CoreNear(CoreGet<float>("wardStrength", hero), 0.45f,
                        "Aegis Dome retains 55% damage reduction", 0.015f);
                }
            }
            Log("CORE_WARD_RANGE " + hero.kind + " contact/miss/expired/stronger/rank regressions checked");
        }

        /// <summary>
        /// Blocks one real floor cell between the hero and a target 170 px away, then checks that a
        /// rank-2 projectile Core leaves the target at full HP.
        /// </summary>
        private void CoreWallRegression(Vector2 origin) {
            int track = 1; // the projectile Core: a real shot whose contact path the wall blocks
            CorePrepare(origin, track, 2);
            Foe target = CoreTarget(Vector2.right * 170f);
            // Block a real floor cell between the hero and the target, then restore it
            // and its line of sight at the end.
            Vector2Int cell = Iso.Cell(origin + Vector2.right * 80f);
            // Only a cell that is already floor and not solid is blocked, so that Unblock returns
            // the world to the same state.
            Check(world.IsFloor(cell.x, cell.y) && !world.IsSolid(cell.x, cell.y),
                "Wall fixture temporarily blocks an existing floor cell");
            world.BlockCell(origin + Vector2.right * 80f);
            // The finally block unblocks the cell even if a release or tick throws, and the sight
            // check afterwards confirms it.
            try {
                Check(!world.ClearSight(origin, target.Position),
                    "Wall fixture actually obscures its target");
                CoreRelease(hero.kind + " wall-obstructed Core", hero.CoreConfigured(track));
                CoreTickShots(1.6f);
                Check(target.hp == target.maxHp, hero.kind + " Core cannot hit through an actual navigation wall");
            } finally {
                world.Unblock(new[] { cell });
            }
            Check(world.ClearSight(origin, target.Position),
                "Fixture restores original floor/sight after temporary wall");
        }

        /// <summary>
        /// For west and east facings, starts a real guard with Cast(1), then hits the hero from the
        /// front and from behind. Only the frontal hit may trigger the counter and prevent HP loss.
        /// </summary>
        private void CoreCodebreakerGuardDirections(Vector2 origin) {
            foreach (Vector2 direction in new Vector2[] { Vector2.left, Vector2.right }) {
                string caption = "Codebreaker " + (direction.x < 0 ? "west" : "east") + " guard";
                CorePrepare(origin, 0, 0);
                hero.facing = direction;
                float resource = hero.resource;
                float cost = hero.CostOf(1);
                float hp = hero.hp;
                Check(hero.Cast(1) && hero.Guarding, caption + " starts through actual Cast1");
                CoreNear(hero.resource, resource - cost, caption + " retains its real cost", 0.015f);
                // The guard cone (cbAim) and the visual attack facing must both match the facing
                // set before the cast.
                CoreNear(Vector2.Distance(CoreGet<Vector2>("cbAim", hero), direction), 0f,
                    caption + " cone matches this cast's visible facing", 0.015f);
                CoreNear(Vector2.Distance(hero.attackFacing, direction), 0f,
                    caption + " visual cast faces incoming attack", 0.015f);
                // Play mode is set before each incoming hit.
                mode = GameMode.Play;
                hero.TakeDamage(100f, origin + direction * 80f, false, "physical");
                Check(CoreGet<string>("cbMove", hero) == "counter" && !hero.Guarding,
                    caption + " frontal real incoming damage activates the counter");
                CoreNear(hero.hp, hp, caption + " counter prevents frontal HP damage", 0.015f);

                // A fresh setup and guard are needed because the frontal counter ended the
                // previous guard.
                CorePrepare(origin, 0, 0);
                hero.facing = direction;
                Check(hero.Cast(1) && hero.Guarding, caption + " rear rejection starts a fresh guard");
                hp = hero.hp;
                mode = GameMode.Play;
                hero.TakeDamage(100f, origin - direction * 80f, false, "physical");
                // An attack from behind must leave the guard up and reduce HP.
                Check(CoreGet<string>("cbMove", hero) != "counter" && hero.Guarding && hero.hp < hp,
                    caption + " does not counter an actual attack from behind");
                Log("CODEBREAKER_GUARD_DIRECTION " + (direction.x < 0 ? "west" : "east") +
                    " frontal=counter rear=damage");
                CoreResetAction();
            }
        }

        /// <summary>
        /// For seltavik, checks that a failed Execution Mark refunds exactly the discounted cost it
        /// was charged. For every kind except the codebreaker, checks that an ultimate recast costs
        /// nothing at activation and at release, even with little resource.
        /// </summary>
        private void CoreRelatedResourceRegressions(Vector2 origin) {
            if (hero.kind == "seltavik") {
                // Use the Execution Mark channel for the committed-refund contract.
                CorePrepare(origin, 0, 0);
                Check(hero.tree.Buy(1, 2), "Execution Mark variant prepared");
                CoreOverclock()["cost"] = 0.18f;
                hero.resource = 50;
                // The cost is read while Overclock is 0.18, so it is the discounted price.
                float cost = hero.CostOf(3);
                Check(hero.Cast(3), "Execution Mark no-target cast begins");
                CoreNear(hero.resource, 50 - cost,
                    "Execution Mark pays discounted resource cost at activation", 0.015f);
                // Overclock is removed before release, so a refund recomputed at the current price
                // would give back more than was paid. The resource must return to exactly 50.
                CoreOverclock()["cost"] = 0;
                CoreInvoke("ReleaseAction", hero);
                CoreNear(hero.resource, 50,
                    "Failed mark refunds exact committed discounted cost without minting resource",
                    0.015f);
                CoreNear(hero.cooldowns[3], .25f,
                    "Failed mark retains short retry cooldown", 0.015f);
            }
            // The codebreaker skips the ultimate recast checks.
            if (hero.kind == "codebreaker") {
                return;
            }
            CorePrepare(origin, 0, 0);
            CoreOverclock()["cost"] = 0.18f;
            Check(hero.Cast(4), hero.kind + " ultimate starts for free-recast regression");
            CoreInvoke("ReleaseAction", hero);
            Check(hero.ultimate != null || hero.InMech || hero.InProtocol,
                hero.kind + " ultimate has entered its actual running state");
            // The action is reset after the ultimate enters its running state, so the next Cast(4)
            // is checked as a recast.
            CoreResetAction();
            // 12 resource is the low balance at which the recast must still activate for free.
            hero.resource = 12f;
            CoreNear(hero.CostOf(4), 0, hero.kind + " public skill price reports zero during an ultimate recast", 0.015f);
            Check(hero.Cast(4), hero.kind + " ultimate recast activates with low resource");
            CoreNear(hero.resource, 12f, hero.kind + " ultimate recast spends zero at activation", 0.015f);
            CoreInvoke("ReleaseAction", hero);
            CoreNear(hero.resource, 12f, hero.kind + " ultimate recast spends zero at release", 0.015f);
            Log("CORE_RELATED_RESOURCE " + hero.kind + " committed refunds and/or free ultimate recasts checked");
        }

        /// <summary>
        /// Puts the hero on Core track 3 at full HP with knockback, recoil, velocity, stagger and
        /// chill cleared, in Play mode. Core is held on the bot controls and the aim is 600 px to
        /// the right.
        /// </summary>
        private void CoreWhirlwindPrepare(Vector2 origin, int rank = 0) {
            CorePrepare(origin, 3, rank); hero.hp = hero.maxHp;
            hero.knock = hero.recoil = hero.velocity = Vector2.zero;
            hero.stagger = hero.chill = 0; mode = GameMode.Play;
            Controls.Bot.held.Add(Act.Core);
            autoAim = origin + Vector2.right * 600f;
        }

        /// <summary>
        /// Adds up the hero's expected regen from four parts: base stats, the private TreeRegen
        /// (called by reflection), 0.025 per intelligence point above the base attribute, and the
        /// Overclock regen. For example, 14 intelligence over a base of 10 adds 0.1.
        /// </summary>
        private float CoreWhirlwindRegen() {
            MethodBase method = (MethodBase)CoreHeroMethod("TreeRegen");
            int intelligence;
            // When intelligence is missing from the attributes it counts as 0, and the Max then
            // makes its contribution 0 instead of negative.
            int marginalIntelligence = hero.attributes.TryGetValue("intelligence", out intelligence) ? intelligence : 0;
            return hero.stats.regen + (float)method.Invoke(hero, null) +
                0.025f * Mathf.Max(0, marginalIntelligence - hero.BaseAttribute("intelligence")) +
                hero.OverclockValue("regen");
        }
    }
}
