/*
 * Runs an in-game regression suite for Core skills. CoreSkillTest is the coroutine entry: for each
 * hero kind it starts a new game, finds an open fixture origin, runs guarded check groups, takes
 * screenshots, then logs a pass/fail line and quits with an exit code. The whirlwind methods drive
 * the paladin's fourth, held Core through the same input, resource, combat, visual and save paths
 * that normal play uses. They share the hero, world, mode, Controls.Bot input, coreTargets and
 * Prefs. Every scenario therefore starts with CoreWhirlwindPrepare and ends with CoreResetAction,
 * so leftovers never carry between cases. The UI helpers at the end find skill-screen widgets by
 * name or through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Checks the held whirlwind Core end to end. It covers prices and drain, contacts per
        /// target, release timing, wall sight, affordability edges, tap gating, discounts, ward
        /// interplay, every interruption path and movement while channeling. Each block re-prepares
        /// the hero first, because earlier blocks leave resource, targets and channel state
        /// changed.
        /// </summary>
        void CoreWhirlwindCombatChecks(Vector2 origin)
        {
            // Only the paladin gains a fourth Core, and it is appended after Halo Sweep at index 2
            // rather than replacing it.
            Check(SkillTree.CoreCount("paladin") == 4 &&
                  Hero.CoreOption("paladin", 2).name == "Halo Sweep",
                "Cyclone appends a fourth Darius Core without replacing Halo Sweep");
            foreach (var kind in new[] { "seltavik", "angela", "lyra", "codebreaker" })
            {
                // Level 30 removes the level gate, so a false UpgradeCore(3) can only mean these
                // kinds have no index 3.
                var other = new SkillTree(kind) { level = 30 };
                Check(SkillTree.CoreCount(kind) == 3 && !other.UpgradeCore(3),
                    "Fourth Core is not purchasable by " + kind);
            }
            // Runs once per rank, 0 to 2. Ranks 1 and 2 share the same 10% price cut, so both
            // expect the same numbers.
            for (int rank = 0; rank <= 2; rank++)
            {
                CoreWhirlwindPrepare(origin, rank);
                var move = hero.CoreConfigured(3);
                // Expected regeneration is 4.45 per second in this fixture. The resource checks
                // below add regen multiplied by elapsed time.
                float regen = CoreWhirlwindRegen();
                CoreNear(regen, 4.45f, "Level-30 Darius fixture includes 58 intelligence growth in regeneration", 0.0001f);
                // Step price is 3.2 at rank 0. At rank 1 or 2 it is 3.2 × 0.9 = 2.88.
                CoreNear(move.cost, 3.2f * (rank > 0 ? 0.9f : 1f), "Cyclone rank " + rank + " paid step price");
                // Drain per second is step cost divided by the 0.2 s contact interval: 3.2 / 0.2 =
                // 16 at rank 0, 2.88 / 0.2 = 14.4 when upgraded.
                CoreNear(move.cost / move.rate, rank > 0 ? 14.4f : 16f, "Cyclone rank " + rank + " per-second drain");
                CoreNear(move.rate, 0.2f, "Faster Cyclone presentation retains the exact paid contact interval");
                CoreNear(move.damage, 0.3f, "Stronger Cyclone presentation retains 30-percent contact power");
                CoreNear(move.reach, 145f, "Stronger Cyclone presentation retains the exact attack radius");
                Check(hero.CoreDescription(3).Contains("Hold Core") &&
                      hero.CoreDescription(3).Contains("Release to stop") &&
                      hero.CoreUpgradeSummary(3).Contains("per second"),
                    "Cyclone describes hold activation and efficiency price");
                // Places one target 80 units out in each cardinal direction, well inside the 145
                // reach, so one full turn should hit all four.
                foreach (Vector2 direction in new[] { Vector2.right, Vector2.up, Vector2.left, Vector2.down })
                {
                    CoreTarget(direction * 80f);
                }
                // This target sits at 210 units, beyond the 145 radius, and must stay untouched.
                var sixth = CoreTarget(Vector2.right * 210f);
                // Expected damage per contact is hero power times the 0.3 contact multiplier.
                // Every hp check below is a multiple of it.
                float contact = hero.Power() * move.damage;
                Check(hero.CoreAttack() && hero.WhirlwindChanneling,
                    "Cyclone rank " + rank + " starts through production CoreAttack");
                // Starting the channel pays for the first contact at once: resource drops from 100
                // by exactly one step cost.
                CoreNear(hero.resource, 100f - move.cost,
                    "Cyclone charges its first contact before returning");
                for (int flank = 0; flank < 4; flank++)
                {
                    var foe = coreTargets[flank];
                    CoreNear(foe.maxHp - foe.hp, contact,
                        "Initial full-circle contact hits each flank exactly once", 0.05f);
                }
                Check(sixth.hp == sixth.maxHp, "Cyclone excludes enemies outside its footprint-aware radius");
                // While channeling, neither a new Core press nor a basic attack may start.
                Check(!hero.CoreAttack() && !hero.BasicAttack(),
                    "Active Cyclone cannot restart or mix unpaid basic swings without a new attack press");
                // Three 0.34 s ticks add up to 1.02 s. At a 0.2 s interval that gives 5 more
                // contacts, so 6 in total with the opening one.
                for (int i = 0; i < 3; i++) CoreRapidTick(0.34f, false);
                for (int flank = 0; flank < 4; flank++)
                {
                    var foe = coreTargets[flank];
                    CoreNear(foe.maxHp - foe.hp, contact * 6f,
                        "Low-rate Cyclone executes six total contacts per target", 0.08f);
                }
                // Six steps are paid, offset by 1.02 s of regeneration: 100 + regen × 1.02 − 6 ×
                // cost.
                CoreNear(hero.resource, 100f + regen * 1.02f - move.cost * 6f,
                    "Low-rate Cyclone pays every scheduled contact with normal regeneration", 0.025f);
                var resourceBeforeRelease = hero.resource;
                float targetBeforeRelease = coreTargets[0].hp;
                // Clearing held inputs simulates releasing the Core button. The 0.25 s tick that
                // follows is longer than one interval, so a contact would be due if release were
                // handled too late.
                Controls.Bot.held.Clear();
                CoreRapidTick(0.25f, false);
                Check(!hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
                    "Core release removes Cyclone channel state immediately");
                var release = CoreGet<WhirlwindVfx>("whirlwindVfx", hero);
                Check(release != null && !release.gameObject.activeInHierarchy,
                    "Core release synchronously hides every persistent Cyclone visual");
                // Target hp stays the same even though the overdue contact time has passed, which
                // shows release runs before the contact schedule.
                CoreNear(coreTargets[0].hp, targetBeforeRelease,
                    "Release is processed before an overdue contact");
                // After release the resource only gains regeneration for the 0.25 s tick.
                CoreNear(hero.resource, resourceBeforeRelease + regen * 0.25f,
                    "Release has no extra channel spend");
                Log("CYCLONE_COMBAT rank=" + rank + " step=" + Hero.CoreCostText(move.cost) +
                    " regen=" + Hero.CoreCostText(regen) + " sixContacts damage=" + Hero.CoreCostText(contact * 6f));
            }
            CoreWhirlwindPrepare(origin, 0);
            var blocked = CoreTarget(Vector2.right * 170f);
            // The cell is captured before blocking so the finally block can unblock exactly that
            // cell. Otherwise the wall would stay in the world for every later scenario.
            var wallCell = Iso.Cell(origin + Vector2.right * 80f);
            world.BlockCell(origin + Vector2.right * 80f);
            try
            {
                // Confirms the fixture really blocks sight, so the damage check below is not
                // passing by accident.
                Check(!world.ClearSight(origin, blocked.Position),
                    "Cyclone wall fixture has an actual blocked sight line");
                // Activation still charges even when nothing can be hit through the wall.
                Check(hero.CoreAttack(), "Wall-obstructed Cyclone still pays its activation");
                CoreRapidTick(0.45f, false);
                Check(blocked.hp == blocked.maxHp,
                    "Every Cyclone repeat respects ClearSight instead of damaging through a wall");
            }
            finally { world.Unblock(wallCell); }
            CoreWhirlwindPrepare(origin, 0);
            var cost = hero.CoreConfigured(3);
            // One hundredth below the step price must be refused, with no charge and no channel.
            hero.resource = cost.cost - 0.01f;
            Check(!hero.CoreAttack() && !hero.WhirlwindChanneling,
                "Cyclone rejects an unaffordable first step");
            CoreNear(hero.resource, cost.cost - 0.01f,
                "Denied channel has no free contact or resource debt", 0.015f);
            // At exactly the step price the channel starts and the resource lands on 0.
            hero.resource = cost.cost;
            var start = CoreTarget(Vector2.right * 80f);
            Check(hero.CoreAttack(), "Exactly affordable Cyclone starts");
            CoreNear(hero.resource, 0f, "Exactly affordable initial step consumes the complete budget");
            var startHp = start.maxHp - start.hp;
            // 0.21 s is past one interval. With 4.45 regeneration it restores only about 0.93,
            // well under the 3.2 step, so the repeat cannot be afforded and the channel must end
            // with no second hit.
            CoreRapidTick(0.21f, false);
            Check(!hero.WhirlwindChanneling, "Cyclone ends before an unaffordable repeat");
            CoreNear(start.maxHp - start.hp, startHp, "Resource exhaustion cannot grant a free second hit");
            CoreWhirlwindPrepare(origin, 0);
            var tap = CoreTarget(Vector2.right * 80f);
            Check(hero.CoreAttack(), "Tap cadence fixture starts a paid contact");
            float tapHp = tap.maxHp - tap.hp;
            float tapResource = hero.resource;
            // Releasing immediately with a zero-length tick ends the channel after only the paid
            // opening contact.
            Controls.Bot.held.Clear();
            CoreRapidTick(0f, false);
            Check(!hero.WhirlwindChanneling, "Tap cadence fixture releases the paid initial contact");
            CoreNear(hero.resource, tapResource, "Immediate release pays no extra step");
            // Ten 0.01 s ticks add up to 0.1 s, still inside the 0.2 s attack gate. Every re-press
            // in this window must be refused.
            for (int i = 0; i < 10; i++)
            {
                CoreRapidTick(0.01f, false);
                Controls.Bot.held.Add(Act.Core);
                Check(!hero.CoreAttack(),
                    "Rapid repeated taps respect the paid 0.2-second attack gate " + i);
                Controls.Bot.held.Clear();
            }
            CoreNear(tap.maxHp - tap.hp, tapHp, "Repeated taps cannot multiply initial contacts");
            CoreWhirlwindPrepare(origin, 1);
            // An 18% overclock cost discount at rank 1 is applied on top of the rank's 10%: 3.2 ×
            // 0.9 × 0.82 = 2.3616. It is applied once, not twice.
            CoreOverclock()["cost"] = 0.18f;
            var discounted = hero.CoreConfigured(3);
            CoreNear(discounted.cost, 3.2f * 0.9f * 0.82f,
                "Cyclone rank efficiency and EndgameCost stack exactly once");
            Check(hero.CoreAttack(), "Discounted Cyclone starts");
            CoreNear(hero.resource, 100f - discounted.cost,
                "Discounted first paid contact uses displayed step cost");
            CoreWhirlwindPrepare(origin, 2);
            CoreTarget(Vector2.right * 80f);
            // Gives the hero an independent 3 s ward of strength 0.45 before channeling, to check
            // that the channel guard stacks with it and later leaves it intact.
            hero.wardTime = 3f;
            CoreSet("wardStrength", hero, 0.45f);
            Check(hero.CoreAttack(), "Connected rank-two Cyclone starts an independent channel guard");
            // With the rank-2 guard active alongside the 0.45 ward, incoming damage must scale by
            // just under 0.36.
            CoreIncomingWard(0.35999998f, "Cyclone combines with existing stronger ward");
            // Releasing the button without a tick must already drop the multiplier back to the
            // ward-only 0.45.
            Controls.Bot.held.Clear();
            CoreNear((float)CoreHeroMethod("IncomingMultiplier").Invoke(hero, null), 0.45f,
                "Release suppresses the channel guard before another simulation frame");
            // ValidateWhirlwind is called directly to run the cancellation pass. The ward's
            // remaining time and strength must stay exactly as they were.
            CoreInvoke("ValidateWhirlwind", hero);
            CoreNear(hero.wardTime, 3f, "Stopping Cyclone retains the independent ward's remaining duration");
            CoreNear(CoreGet<float>("wardStrength", hero), 0.45f,
                "Stopping Cyclone retains the independent ward's strength");
            CoreIncomingWard(0.45f, "Channel guard disappears without erasing the existing ward");
            CoreWhirlwindPrepare(origin, 2);
            CoreTarget(Vector2.right * 80f);
            hero.wardTime = 3f;
            CoreSet("wardStrength", hero, 0.45f);
            Check(hero.CoreAttack(), "Pause guard fixture begins a connected channel");
            // Switching to Pause must remove the guard at once, before any later validation pass.
            mode = GameMode.Pause;
            CoreNear((float)CoreHeroMethod("IncomingMultiplier").Invoke(hero, null), 0.45f,
                "Modal transition suppresses the channel guard before LateUpdate cancellation");
            CoreInvoke("ValidateWhirlwind", hero);
            // No target is placed here, so the opening contact misses and no guard is granted
            // (multiplier 1).
            CoreWhirlwindPrepare(origin, 2);
            Check(hero.CoreAttack(), "Rank-two miss fixture starts");
            CoreIncomingWard(1f, "Missed Cyclone gives no free channel guard");
            CoreWhirlwindPrepare(origin, 2);
            CoreTarget(Vector2.right * 80f);
            Check(hero.CoreAttack(), "Connected guard expiry fixture starts");
            // The only target is moved 300 units away, so the next step after 0.21 s misses and
            // the guard from the first contact must lapse.
            coreTargets[0].Position = origin + Vector2.right * 300f;
            CoreRapidTick(0.21f, false);
            CoreIncomingWard(1f, "A missed next step removes connected channel protection");
            // Each name selects one way of cutting the channel short. After the hook,
            // ValidateWhirlwind must leave no channel, no visible effect and no extra contact or
            // charge.
            string[] interruptions = { "dodge", "other skill", "basic press", "death", "pause", "inventory", "skills", "guard", "selection", "world" };
            foreach (var interruption in interruptions)
            {
                CoreWhirlwindPrepare(origin, 0);
                var target = CoreTarget(Vector2.right * 80f);
                Check(hero.CoreAttack(), "Cyclone " + interruption + " interruption starts");
                float beforeTarget = target.hp;
                float beforeResource = hero.resource;
                // The "world" case nulls the world, so the reference is saved here and put back at
                // the end of each pass.
                var savedWorld = world;
                if (interruption == "dodge")
                {
                    Check(hero.Cast(2), "Aegis Rush remains responsive while Cyclone is active");
                    // The dodge and other-skill casts spend resource themselves. The baseline is
                    // taken again after the cast, so only whirlwind spending would show as a leak.
                    beforeResource = hero.resource;
                }
                else if (interruption == "other skill")
                {
                    Check(hero.Cast(1), "Protective Field can replace Cyclone immediately");
                    beforeResource = hero.resource;
                }
                else if (interruption == "basic press")
                {
                    // Simulates a fresh basic-attack press, processed by a zero-length tick, then
                    // clears the pressed set so it does not carry into the next case.
                    Controls.Bot.pressed.Add(Act.Attack);
                    Controls.Bot.attack = true;
                    CoreRapidTick(0f, false);
                    Controls.Bot.pressed.Clear();
                }
                else if (interruption == "death") hero.Die();
                else if (interruption == "pause") ShowPause();
                else if (interruption == "inventory") ShowInventory();
                else if (interruption == "skills") ShowSkills();
                else if (interruption == "guard") inputGuard = 2;
                else if (interruption == "selection") hero.tree.sustained = 2;
                else if (interruption == "world") world = null;
                CoreInvoke("ValidateWhirlwind", hero);
                Check(!hero.WhirlwindChanneling && !CoreGet<bool>("whirlwindActive", hero),
                    "Cyclone stops on " + interruption);
                Check(!CoreGet<WhirlwindVfx>("whirlwindVfx", hero).gameObject.activeInHierarchy,
                    "Cyclone visual pool clears on " + interruption);
                CoreNear(target.hp, beforeTarget, interruption + " cannot leak a pending contact");
                CoreNear(hero.resource, beforeResource, interruption + " cannot leak a pending resource step");
                // Restores the world and closes any menus opened by the pause, inventory or skills
                // cases. The mode is then set back to Pause, the state the next pass expects.
                world = savedWorld;
                CloseInventory();
                menus.Clear();
                mode = GameMode.Pause;
            }
            CoreWhirlwindPrepare(origin, 0);
            // Holding right while channeling: 24 frames at 1/60 s is 0.4 s. At 80% speed the
            // expected distance is speed × 0.8 × 0.4.
            Controls.Bot.move = Vector2.right;
            Check(hero.CoreAttack(), "Moving Cyclone starts");
            float maxFootError = 0f;
            var directions = new HashSet<string>();
            bool movingPose = true;
            for (int i = 0; i < 24; i++)
            {
                CoreRapidTick(1f / 60f, false);
                // The walking pose must hold on every frame. A NaN foot height counts as failure,
                // and otherwise the largest absolute foot offset is tracked.
                movingPose &= hero.WalkingPose;
                float foot = hero.VisualFootHeight;
                if (float.IsNaN(foot)) movingPose = false;
                else maxFootError = Mathf.Max(maxFootError, Mathf.Abs(foot));
                // The first word of AnimDebug is taken as the facing direction. At least 7
                // distinct facings in 0.4 s show the visual turning through most of a circle.
                directions.Add(hero.AnimDebug.Split(' ')[0]);
            }
            CoreNear(Vector2.Distance(hero.Position, origin), hero.stats.speed * 0.8f * 0.4f,
                "Channel movement uses the ordinary wall-aware Move path at 80% speed", 0.2f);
            Check(movingPose && maxFootError < 1.75f && directions.Count >= 7,
                "Moving Cyclone turns authored hammer views while distance-driven legs stay planted, directions=" +
                directions.Count + " footError=" + maxFootError);
            autoAim = null;
            CoreResetAction();
        }

        /// <summary>
        /// Checks the channel's visual effect: its renderer pool is bounded, reused and parented to
        /// the hero; drawing leaves random state alone; reduced motion and release hide it;
        /// disabling the hero clears it. Motion prefs and hero.enabled are restored in finally,
        /// whatever fails.
        /// </summary>
        void CoreWhirlwindPresentationChecks(Vector2 origin)
        {
            bool savedMotion = Prefs.motionEffects;
            bool savedEnabled = hero.enabled;
            try
            {
                // Stops any channel left over from an earlier group, so the pool starts out in its
                // idle state.
                hero.StopWhirlwind();
                CoreWhirlwindPrepare(origin, 0);
                Prefs.motionEffects = true;
                Check(hero.CoreAttack(), "Faster Cyclone visual fixture starts through the paid Core path");
                var fullVisual = CoreGet<WhirlwindVfx>("whirlwindVfx", hero);
                var initial = fullVisual.GetComponentsInChildren<Renderer>(true);
                Check(fullVisual.transform.parent == hero.transform &&
                      fullVisual.gameObject.activeInHierarchy && initial.Length > 0 && initial.Length <= 16,
                    "Cyclone owns one bounded reusable visual pool under its hero");
                int liveSparks = Spark.live;
                // Random.state is compared before and after Draw. If drawing consumed random
                // numbers, effects would shift later gameplay rolls such as crits.
                var savedRandom = UnityEngine.Random.state;
                fullVisual.Draw(0f, 0f, 145f);
                var afterDraw = UnityEngine.Random.state;
                Check(afterDraw.Equals(savedRandom),
                    "Drawing gold arcs and sparks cannot perturb the next gameplay crit roll");
                // Four 0.0175 s ticks add up to 0.07 s, short of the 0.2 s interval. The facing
                // should turn 90° while the resource shows only the first 3.2 step (100 − 3.2 =
                // 96.8) plus regeneration.
                for (int i = 0; i < 4; i++) CoreRapidTick(0.0175f, false);
                // PresentationAttackAim is non-public, so it is read through reflection.
                var aimProperty = typeof(Hero).GetProperty("PresentationAttackAim",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var turnedAim = (Vector2)aimProperty.GetValue(hero, null);
                CoreNear(Vector2.Angle(Vector2.right, turnedAim), 90f,
                    "Authored Cyclone facing completes a quarter visual turn in 0.07 seconds", 0.02f);
                CoreNear(hero.resource, 96.8f + CoreWhirlwindRegen() * 0.07f,
                    "Quarter visual turn cannot schedule an extra paid combat contact", 0.001f);
                // Forty more frames of missing contacts. The renderers must be the same objects in
                // the same order, and the live spark count must not grow.
                for (int i = 0; i < 40; i++) CoreRapidTick(1f / 60f, false);
                var reused = fullVisual.GetComponentsInChildren<Renderer>(true);
                bool samePool = reused.Length == initial.Length;
                for (int i = 0; samePool && i < reused.Length; i++)
                {
                    samePool &= reused[i] == initial[i];
                }
                Check(samePool && CoreGet<WhirlwindVfx>("whirlwindVfx", hero) == fullVisual &&
                      Spark.live == liveSparks,
                    "Sustained misses reuse the same renderer pool without per-contact explosion allocations");
                // With motion effects off, every line renderer must be disabled and exactly two of
                // the original renderers may remain visible, while the channel keeps running.
                Prefs.motionEffects = false;
                CoreRapidTick(0f, false);
                bool linesHidden = true;
                foreach (var line in fullVisual.GetComponentsInChildren<LineRenderer>(true))
                {
                    linesHidden &= !line.enabled;
                }
                int visibleSolidPasses = 0;
                foreach (var renderer in initial)
                {
                    if (renderer.enabled && renderer.gameObject.activeInHierarchy) visibleSolidPasses++;
                }
                Check(linesHidden && visibleSolidPasses == 2 && hero.WhirlwindChanneling,
                    "Reduced motion leaves only stationary ground rims while the paid channel remains available");
                var resourceBeforeRelease = hero.resource;
                Controls.Bot.held.Clear();
                CoreRapidTick(0f, false);
                Check(!fullVisual.gameObject.activeInHierarchy,
                    "Releasing Core hides the reusable rim and spark pool in the same production tick");
                CoreNear(hero.resource, resourceBeforeRelease,
                    "Visual cleanup charges no release resource");
                // Waits 0.25 s so the 0.2 s attack gate has passed, then presses again. The
                // restarted channel must reuse the hidden pool object.
                CoreRapidTick(0.25f, false);
                Controls.Bot.held.Add(Act.Core);
                Check(hero.CoreAttack() && CoreGet<WhirlwindVfx>("whirlwindVfx", hero) == fullVisual,
                    "Restarting Cyclone reuses the hidden pool instead of leaking effect objects");
                // Disabling the hero component alone must hide the visual and end the channel,
                // with no tick in between.
                hero.enabled = false;
                Check(!fullVisual.gameObject.activeInHierarchy && !hero.WhirlwindChanneling,
                    "Disabling the hero synchronously clears the channel's persistent visuals");
                Log("CYCLONE_PRESENTATION turn=" + 0.28f + " paidInterval=0.2 renderers=" +
                    initial.Length + " reused/reducedMotion/release/modal/world/disable checked");
            }
            finally
            {
                hero.enabled = savedEnabled;
                hero.StopWhirlwind();
                Prefs.motionEffects = savedMotion;
                autoAim = null;
                CoreResetAction();
            }
        }

        /// <summary>
        /// Checks the fourth Core's upgrade gates and point budget, its survival through a real
        /// save and load from disk, respec refunds, and that saves using Core indices 0 to 2
        /// restore as they were.
        /// </summary>
        void CoreWhirlwindSaveChecks(Vector2 origin)
        {
            // Level 1 blocks rank one. Level 2 allows one rank. Level 5 allows the second, and a
            // third is refused.
            var free = new SkillTree("paladin") { level = 1, sustained = 3 };
            Check(!free.UpgradeCore(3), "Fourth Core rank one retains the level-two gate");
            free.level = 2;
            Check(free.UpgradeCore(3) && !free.UpgradeCore(3), "Fourth Core shares one-point budget and the level-five second-rank gate");
            free.level = 5;
            Check(free.UpgradeCore(3) && !free.UpgradeCore(3), "Fourth Core has exactly two visible upgrade ranks");
            CoreWhirlwindPrepare(origin, 2);
            // Moves the Core action to a different HUD slot so the restore can prove the remapped
            // control is saved too.
            hero.tree.MoveHudAction(Act.Core, -1);
            var moved = hero.tree.ControlFor(Act.Core);
            SaveLoadout(true);
            hero.tree.Reset();
            // Clearing in-memory loadouts before Prefs.Load means the restored data can only come
            // from what SaveLoadout wrote.
            Prefs.loadouts.Clear();
            Prefs.Load();
            hero.Restore(J.Obj(Prefs.loadouts, "paladin"));
            Check(hero.CoreSelected == 3 && hero.tree.CoreRank(3) == 2 &&
                  hero.tree.ControlFor(Act.Core) == moved,
                "Darius fourth Core, both upgrades and its remapped Act.Core assignment survive isolated disk restore");
            Check(hero.tree.Spent() == 2 && hero.tree.BranchSpent(0) == 2,
                "Cyclone upgrades consume the shared point budget and count toward Crusader");
            hero.tree.Reset();
            // Reset refunds ranks. Setting sustained back to 3 shows the fourth Core can still be
            // selected at no cost.
            hero.tree.sustained = 3;
            Check(hero.CoreSelected == 3 && hero.tree.CoreRank(3) == 0 && hero.tree.Points() == 29,
                "Respec refunds Cyclone ranks and leaves free Core selection available");
            for (int index = 0; index < 3; index++)
            {
                var original = new SkillTree("paladin") { level = 30, sustained = index };
                original.UpgradeCore(index);
                original.UpgradeCore(index);
                var restored = new SkillTree("paladin") { level = 30 };
                // Round-trips a snapshot through Json.Write and Json.Parse, as a save file would,
                // for each earlier Core index upgraded twice.
                restored.Restore(J.Obj(Json.Parse(Json.Write(original.Snapshot()))));
                Check(restored.sustained == index && restored.CoreRank(index) == 2 && restored.CoreRank(3) == 0,
                    "Legacy Darius Core index " + index + " keeps its selection and ranks without migration");
            }
            Log("CYCLONE_SAVE isolated-disk / free-equip / rank-budget / original-indices checked");
            autoAim = null;
            CoreResetAction();
        }

        /// <summary>
        /// Opens the skill screen on the fourth Core's details, waits two frames for layout, takes
        /// a screenshot, then closes menus and resets.
        /// </summary>
        IEnumerator CoreWhirlwindCapture(Vector2 origin)
        {
            CoreWhirlwindPrepare(origin, 2);
            ShowSkills();
            skillScreen.InspectCore(3);
            yield return Frames(2);
            yield return Shot("core_darius_cyclone_tree_details", true, false);
            CloseInventory();
            menus.Clear();
            CoreResetAction();
            autoAim = null;
        }

        /// <summary>
        /// Entry coroutine for the whole suite. For each hero kind: progression checks, a new game,
        /// an open fixture lane, combat cases for three Core indices at every rank, shared
        /// regression groups, kind-specific groups, persistence, a framing check and a screenshot.
        /// Finally it quits with exit code 1 if any check failed.
        /// </summary>
        IEnumerator CoreSkillTest()
        {
            yield return Frames(5);
            Log("TEST: Core skill resource, progression, persistence and actual combat regression suite");
            Log("FIXTURE: deterministic paused runtime actors and production attack/projectile paths; not a human clear");
            var savedBot = Controls.Bot;
            var savedTouch = Prefs.touchControls;
            var savedRumble = Prefs.rumble;
            try
            {
                // Pins settings that would otherwise vary results: touch layout, rumble,
                // difficulty, endgame data and campaign flags. Only the bot input, touch and
                // rumble are put back in finally.
                automated = true;
                Prefs.touchControls = 0;
                Prefs.rumble = false;
                Prefs.difficulty = 1;
                Prefs.endgame = new Dictionary<string, object>();
                Prefs.fullCampaignCompleted = Prefs.overclockUnlocked = false;
                Controls.Bot = new BotInput();
                string[] kinds = { "seltavik", "angela", "lyra", "paladin", "codebreaker" };
                for (int kindIndex = 0; kindIndex < kinds.Length; kindIndex++)
                {
                    string kind = kinds[kindIndex];
                    // Progression checks run before NewGame, so they do not rely on a live hero.
                    CoreGuarded(() => CoreProgressionDataChecks(kind), kind + " progression");
                    NewGame(kind);
                    yield return Frames(2);
                    // Continues past the pending new-game screen and forces Pause, leaving a
                    // paused, menu-free world for the fixtures. inputGuard is zeroed so the bot's
                    // first inputs are not swallowed.
                    menus.PendingContinue();
                    mode = GameMode.Pause;
                    menus.Clear();
                    yield return Frames(3);
                    inputGuard = 0;
                    CoreClearActors();
                    // Without an open lane this kind's checks cannot run. It is logged as a
                    // failure and the loop moves to the next kind.
                    if (!CoreFindOpenOrigin(out var origin))
                    {
                        Check(false, kind + " actual convention has no clear fixture lane");
                        continue;
                    }
                    Log("CORE_FIXTURE_LANE " + kind + " origin=" + origin + " seed=" + J.Get(Prefs.seeds, "0"));
                    for (int index = 0; index < 3; index++)
                    {
                        for (int rank = 0; rank <= 2; rank++)
                        {
                            // A C# for-loop variable is one variable shared by every iteration, so
                            // the lambda gets copies fixed at this iteration's values.
                            int currentIndex = index;
                            int currentRank = rank;
                            CoreGuarded(() => CoreRankCombatCase(origin, currentIndex, currentRank), kind + " combat " + index + "/" + rank);
                            yield return Frames(1);
                        }
                    }
                    CoreGuarded(() => CoreCostAndGates(origin), kind + " costs/gates");
                    CoreGuarded(() => CoreCommittedWindup(origin), kind + " committed windup");
                    CoreGuarded(() => CoreWardAndRangeRegressions(origin), kind + " ward/range");
                    CoreGuarded(() => CoreWallRegression(origin), kind + " wall regression");
                    CoreGuarded(() => CoreRelatedResourceRegressions(origin), kind + " related resources");
                    if (kind == "angela" && LightstormTapRequested3467())
                    {
                        CoreGuarded(() => CoreLightstormTapInputChecks3467(origin), "Lightstorm Core tap buffer and denial production inputs (3467)");
                    }
                    if (kind == "codebreaker")
                    {
                        CoreGuarded(() => CoreCodebreakerGuardDirections(origin), "Codebreaker current guard facing and rear rejection");
                    }
                    if (kind == "seltavik")
                    {
                        CoreGuarded(() => CoreRapidCadence(origin, BotStep, 0, false), "RapidFire 30Hz cadence");
                        CoreGuarded(() => CoreRapidCadence(origin, 1f / 60f, 2, false), "RapidFire 60Hz upgraded cadence");
                        CoreGuarded(() => CoreRapidCadence(origin, 0.11f, 0, true), "RapidFire low-rate and haste cadence");
                        CoreGuarded(() => CoreRapidInterruptions(origin), "RapidFire interruption and walking");
                        CoreGuarded(() => CoreNightFireShots2975(origin), "NightFire painted shot presentation");
                        CoreGuarded(() => CoreBowHand3057(origin), "NightFire bow-hand shot origin");
                        yield return CoreRapidCapture(origin);
                    }
                    if (kind == "paladin")
                    {
                        CoreGuarded(() => CoreWhirlwindCombatChecks(origin), "Darius Cyclone combat/cancellation");
                        CoreGuarded(() => CoreWhirlwindPresentationChecks(origin), "Darius Cyclone presentation pool and unchanged payment");
                        CoreGuarded(() => CoreWhirlwindSaveChecks(origin), "Darius Cyclone saved fourth Core");
                        CoreGuarded(() => CoreWhirlwindInputChecks(origin), "Darius Cyclone held production inputs");
                        yield return CoreWhirlwindCapture(origin);
                        CoreWhirlwindPrepare(origin, 2);
                        ShowSkills();
                        skillScreen.InspectCore(3);
                        yield return Frames(2);
                        yield return Shot("core_darius_cyclone_tree_details", true, false);
                        CloseInventory();
                        menus.Clear();
                        CoreResetAction();
                        autoAim = null;
                    }
                    CoreGuarded(() => CoreDiskPersistence(kind, origin), kind + " disk/mixed-save persistence");
                    SnapCamera();
                    hero.UpdateAnimation(0f);
                    yield return Frames(2);
                    // After snapping the camera, the hero's centre must sit within the middle 80%
                    // of the viewport on both axes.
                    var viewport = cam.WorldToViewportPoint(hero.Center);
                    Check(viewport.x > 0.1f && viewport.x < 0.9f &&
                          viewport.y > 0.1f && viewport.y < 0.9f,
                        kind + " runtime still frames the hero, viewport " + viewport);
                    yield return Shot("core_" + kind + "_runtime", true, false);
                }
            }
            finally
            {
                Controls.Bot = savedBot;
                Prefs.touchControls = savedTouch;
                Prefs.rumble = savedRumble;
                mode = GameMode.Pause;
            }
            Log(failures == 0 ? "CORE_SKILL_TEST_PASS" : "CORE_SKILL_TEST_FAIL failures=" + failures);
            log?.Close();
            // Exit code 1 on any failure lets an outside runner detect a failed suite.
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Calls a non-public instance method by name. These binding flags do not find public
        /// methods.
        /// </summary>
        static void CoreUiInvoke(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>
        /// Searches inactive children too, but returns only a button whose name matches and which
        /// is active in the hierarchy; null if none is found.
        /// </summary>
        Button CoreUiButton(string name)
        {
            foreach (var button in skillScreen.GetComponentsInChildren<Button>(true))
                if (button.name == name && button.gameObject.activeInHierarchy) return button;
            return null;
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left at 0 and top-right at 2. Those two are compared with
        /// Screen.safeArea, allowing 1 unit either way.
        /// </summary>
        void CoreUiPanelBounds(RectTransform panel, string context)
        {
            Vector3[] corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            Rect safe = Screen.safeArea;
            Check(corners[0].x >= safe.xMin - 1f && corners[0].y >= safe.yMin - 1f &&
                  corners[2].x <= safe.xMax + 1f && corners[2].y <= safe.yMax + 1f, "Skill panel inside safe area " + context);
        }

        /// <summary>
        /// Returns the first Text with this name that is active in the hierarchy, or null.
        /// </summary>
        static Text CoreUiText(Transform parent, string name)
        {
            foreach (var text in parent.GetComponentsInChildren<Text>(true))
                if (text.name == name && text.gameObject.activeInHierarchy) return text;
            return null;
        }

        // A HUD text by its private field name in Hud.
        Text CoreUiText(string field) => (Text)typeof(Hud).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(hud);

        /// <summary>
        /// Finds the active Core card whose Name label equals the hero's option name at this index.
        /// Cards are matched by label because they all share the name "Core".
        /// </summary>
        Button CoreUiCard(int index)
        {
            foreach (var button in skillScreen.GetComponentsInChildren<Button>(true))
            {
                if (button.name != "Core" || !button.gameObject.activeInHierarchy) continue;
                if (CoreUiText(button.transform, "Name")?.text == Hero.CoreOption(hero.kind, index).name) return button;
            }
            return null;
        }

        /// <summary>
        /// Checks the detail panel for the fourth Core: the title, hold and release instructions,
        /// both upgrade effects, and the rank and per-second price lines.
        /// </summary>
        void CoreUiCycloneDetail(int rank, string context)
        {
            var title = CoreUiText(skillScreen.transform, "DetailTitle");
            var body = CoreUiText(skillScreen.transform, "DetailBody");
            var state = CoreUiText(skillScreen.transform, "DetailState");
            var move = hero.CoreConfigured(3);
            Check(title != null && title.text == "Sanctum Cyclone", context + " fourth Core title is active");
            Check(body != null && body.text.Contains("Hold Core") && body.text.Contains("Release to stop") &&
                  body.text.Contains("per second") && body.text.Contains("10% less resource") && body.text.Contains("Unbroken Circuit"),
                context + " hold instructions, drain and both upgrade effects are available");
            Check(state != null && state.text.Contains("CORE RANK " + rank + "/2") &&
                  state.text.Contains("CURRENT COST " + Hero.CorePrice(move) + " CONVICTION / second"),
                context + " rank and per-second price are active");
            // Per-second price is 16 at rank 0 and 14.4 at rank 1 or 2, times one minus the
            // overclock cost discount. With a 0.18 discount, rank 1 gives 14.4 × 0.82 = 11.808.
            float expectedPrice = (rank == 0 ? 16f : 14.4f) * (1f - hero.OverclockValue("cost"));
            CoreNear(move.cost / move.rate, expectedPrice,
                context + " per-second price follows efficiency and account discount", 0.015f);
        }
    }
}
