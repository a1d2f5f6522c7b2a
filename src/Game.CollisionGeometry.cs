/*
 * Regression checks for the chapter-2 boss swap and for collision geometry, each recording its
 * outcome through a labelled Check. A data check reads the campaign, narrative and lore tables
 * directly. The coroutine fixtures each start a new game through ArchitectFixtureStage, move the
 * encounter to the boss checkpoint, fight or inspect it, and return the game to Pause. The
 * collision tests build a private 36x36 World through reflection and drive its sweep, move, route
 * and placement methods. Each test destroys the grids it builds, and CollisionGeometry unblocks
 * every cell it blocks on the grid it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Reads only loaded data and live catalogs, so it runs without a stage. Chapters are
        /// indexed from zero, so index 1 is the chapter the labels call chapter 2.
        /// </summary>
        private void ArchitectSweatboxData()
        {
            var chapters = J.Arr(Json.LoadAny("campaign/chapters"));
            var sweatbox = J.Obj(chapters[1]);
            // Takes the first beat whose campaign_boss flag is true.
            var beat = J.Obj(J.Arr(sweatbox, "beats")
                .Find(o => J.B(J.Obj(o), "campaign_boss")));
            // Joining the enemy list with commas makes the check pass only for the single entry
            // "architect". A second enemy would give "architect,x" and fail.
            Check(J.S(beat, "name") == "The Architect"
                && string.Join(",", J.Strings(J.Get(beat, "enemies"))) == "architect",
                "P3 Sweatbox's campaign boss beat is the Architect");
            Check(GameData.BossNames[1] == "THE ARCHITECT",
                "P3 chapter 2 boss name is THE ARCHITECT");
            var arch = GameData.Profile("architect");
            // Exact float comparisons against the shared profile. The fight fixture later expects
            // 3400 hp in chapter 2, so that budget is not taken from this 6000.
            Check(arch.hp == 6000f && arch.damage == 37f && arch.xp == 1500 && arch.ranged,
                "P3 the shared Architect profile (the Deadnet boss) is unchanged");
            Check(GameData.Profile("patchwork_titan").hp == 3400f
                && GameData.Profile("patchwork_titan").sprite == "patchwork_titan",
                "P3 the Titan's own profile and art are unchanged");

            // Not a single Titan survives anywhere in chapter 2.
            var chapterText = Json.Write(sweatbox);
            // Serializing each chapter-2 entry to text lets a plain substring search find "Titan"
            // in any nested field.
            var flow = Json.Write(J.Arr(Json.Load("campaign/mission_flow"), "chapters")[1]);
            var chains = Json.Write(J.Arr(Json.LoadAny("campaign/mission_chains36"))[1]);
            Check(!chapterText.Contains("Titan") && !flow.Contains("Titan")
                && !chains.Contains("Titan"),
                "P3 no Titan left in Sweatbox's chapter, objectives or mission chain");

            // No arrival, goal or clear line in chapter 2 names the Titan,
            // in all four playable stories.
            foreach (var hero in new[] { "seltavik", "angela", "paladin", "lyra" })
                foreach (var eventKey in new[] { "begin_1_8", "begin_1_9", "clear_1_9" })
                    foreach (var line in NarrativeCatalog.Event(eventKey, hero))
                    {
                        // The label shows at most 40 characters of the line. Mathf.Min keeps
                        // Substring in range, so a 25-character line is shown whole.
                        var text = J.S(line, "text");
                        Check(!text.Contains("Titan") && !text.Contains("robot off")
                            && !text.Contains("murder-bot"),
                            "P3 " + eventKey + " for " + hero + " has no Titan: " + text
                                .Substring(0, Mathf.Min(40, text.Length)));
                    }
            // Exists needs only one begin_1_9 line for this hero to mention the Architect.
            Check(NarrativeCatalog.Event("begin_1_9", "seltavik").Exists(r =>
                    J.S(r, "text").Contains("Architect")),
                "P3 Eli names the Architect at the fight");
            // The codebreaker hero is left out of the Titan-free loop above, and its begin_1_9
            // lines must still name both the Retry Engine and the Army.
            Check(NarrativeCatalog.Event("begin_1_9", "codebreaker").Exists(r =>
                    J.S(r, "text").Contains("Retry Engine") && J.S(r, "text").Contains("Army")),
                "P3 Karen's Retry Engine keeps its Titan, now with the Army origin");

            // Eli's beat-3 server-room clear names the Architect.
            Check(StoryArcs.Beats.ContainsKey("1:3:clear:begin")
                && J.Arr(StoryArcs.Beats, "1:3:clear:begin").TrueForAll(o =>
                    !J.S(J.Obj(o), "text").Contains("Titan")),
                "P3 Eli's server-room line names the Architect");
            // Records whether any lyra_field choice was found, so a missing hub talk fails below
            // instead of passing with no lines checked.
            bool lyraClear = false;
            // Every group is scanned, and every choice with that id has its lines checked, not
            // only the first.
            foreach (var group in J.Obj(StoryArcs.Data, "hub_talk"))
                foreach (var choice in J.Arr(group.Value))
                    if (J.S(J.Obj(choice), "id") == "lyra_field")
                    {
                        lyraClear = true;
                        Check(J.Strings(J.Get(J.Obj(choice), "lines")).TrueForAll(l =>
                                !l.Contains("Titan")),
                            "P3 Lyra's field-trip review is about the Architect");
                    }
            Check(lyraClear, "P3 Lyra's field-trip hub talk exists");
            // Every entry of the guardian comms array must avoid both words.
            Check(Array.TrueForAll(GuardianArchitectLines027, l =>
                    !l.Contains("stepped") && !l.Contains("Titan")),
                "P3 Lyra's rack comms fit the Architect");

            // The record moved into Sweatbox's terminal sequence.
            var lore = NarrativeCatalog.Obj("lore");
            // A default of -1 makes a missing field fail each equality below.
            var arch2 = J.Obj(lore, "architect");
            // Chapter 1 is the zero-based Sweatbox chapter. The foreshadow fixture reads "after"
            // as the encounter that must be cleared before a record opens.
            Check(J.I(arch2, "chapter", -1) == 1 && J.I(arch2, "zone", -1) == 9
                && J.I(arch2, "after", -1) == 8,
                "P3 the Architect's record takes the Titan's Sweatbox terminal slot");
            var titan = J.Obj(lore, "atlas_titan");
            // Count > 0 proves the record still exists. The -1 default passes only when the
            // chapter field is absent or is -1 itself.
            Check(titan.Count > 0 && J.I(titan, "chapter", -1) == -1
                && J.S(titan, "text").Contains("US ARMY"),
                "P3 the Titan's record keeps its key, leaves chapter 2 and carries the Army origin");

            // The weaker foreshadowing records sit in the chapters before.
            var roles = new[] { "purge_manifest", "crown_revisions", "foundry_order" };
            // The stored chapter index is zero-based and the label adds one: purge_manifest must
            // hold 2 and is reported as chapter 3.
            for (int i = 0; i < roles.Length; i++)
                Check(J.I(J.Obj(lore, roles[i]), "chapter", -1) == i + 2,
                    "P3 foreshadowing record " + roles[i] + " sits in chapter " + (i + 3));

            // All records have a title and stay within the text limit.
            foreach (var key in new[] { "architect", "purge_manifest", "crown_revisions",
                "foundry_order", "atlas_titan" })
                Check(J.S(J.Obj(lore, key), "title").Length > 0
                    && J.S(J.Obj(lore, key), "text").Length <= 600,
                    "P3 record " + key + " fits the archive");
        }
        /// <summary>
        /// Shared setup for the fight and terminal fixtures. Callers yield it, so they resume only
        /// after the stage is built and two more frames have run. The new game must exist before
        /// the stage is overwritten. Any pending continue callback is run once, so its menu does
        /// not sit over the staged play.
        /// </summary>
        private IEnumerator ArchitectFixtureStage(string heroKind, int storyStage)
        {
            NewGame(heroKind);
            yield return Frames(2);
            if (menus.PendingContinue != null) menus.PendingContinue();
            // The chained assignment gives the live stage and the saved preference the same value
            // before BuildStage runs.
            stage = Prefs.stage = storyStage;
            Prefs.encounter = 0;
            BuildStage();
            mode = GameMode.Play;
            menus.Clear();
            yield return Frames(2);
            RouteClearActors();
        }

        // The same real boss chain for all four heroes: their live line at
        // arrival and identical damage paths.
        private IEnumerator ArchitectSweatboxFight(string heroKind)
        {
            // Stage 1 is the zero-based Sweatbox chapter.
            yield return ArchitectFixtureStage(heroKind, 1);
            // The boss beat must be found and must be the last beat of the stage.
            int index = beats.FindIndex(o => J.B(J.Obj(o), "campaign_boss"));
            Check(index >= 0 && index == beats.Count - 1, "FIXTURE " + heroKind
                + " Sweatbox boss checkpoint exists");
            // Stops here so the fixture never sets encounter to -1.
            if (index < 0) yield break;
            encounter = index;
            // The encounter is moved to the boss checkpoint and left inactive until BeginEncounter
            // is called below.
            encounterActive = false;

            // The record sequence shows the Architect, for every hero.
            var terminal = pickups.Find(p => p != null && p.kind == "lore"
                && p.key == "architect");
            // Passes only if the Architect terminal is present and no atlas_titan lore pickup
            // exists on the stage.
            Check(terminal != null && !pickups.Exists(p => p != null
                && p.kind == "lore" && p.key == "atlas_titan"),
                heroKind + " Sweatbox shows the Architect's terminal, not the Titan's");
            if (terminal != null)
            {
                // SideOpInteract reports whether the interaction ran. NarrativeCatalog.Has then
                // confirms that the record is held.
                Check(SideOpInteract(terminal) && NarrativeCatalog.Has("lore", "architect"),
                    heroKind + " reads the Architect's record through Interact");
                // Only the seltavik run opens the archive view and captures it.
                if (heroKind == "seltavik")
                {
                    menus.ShowArchive("architect");
                    yield return Frames(4);
                    yield return Shot("p3_archive_architect");
                    menus.Clear();
                }
            }

            // Places the hero 100 units left of the objective, snapped to floor that fits its
            // radius. God mode keeps the hero alive through the whole fight.
            hero.Position = world.NearestWalkable(
                ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
            hero.godMode = true;
            mode = GameMode.Play;
            BeginEncounter();
            var fighting = boss;
            // 3400 is the Titan's hp from the data check, not the Architect profile's 6000. The
            // label carries the actual kind and maxHp, or "none", so a failure shows what spawned.
            Check(fighting != null && fighting.kind == "architect" && fighting.maxHp == 3400f
                && fighting.hp == 3400f && fighting.displayName == "THE ARCHITECT",
                heroKind + " the real Sweatbox boss is THE ARCHITECT on the Titan's chapter-2"
                + " budget (" + (fighting == null ? "none" : fighting.kind + " " + fighting.maxHp)
                + ")");
            // Without a boss none of the later steps can run.
            if (fighting == null) yield break;
            // One second gives the begin_1_9 event time to reach storyTrace.
            yield return Seconds(1.0f);
            Check(storyTrace.Contains("event:begin_1_9"), heroKind + " hears the Architect's"
                + " begin line");
            // The guardian field must be active for every hero except "lyra", who gets no second
            // copy of herself.
            Check(GuardianFieldActive027 == (heroKind != "lyra"), heroKind
                + (heroKind == "lyra"
                    ? " has no second Lyra at the rack"
                    : " sees Lyra come down to the rack for the Architect"));
            // Stands 260 units left and 60 units up from the boss before the screenshot.
            SideOpStandAt(fighting.Position + new Vector2(-260f, 60f));
            yield return Shot("p3_architect_sweatbox_" + heroKind);

            // Accumulated over every frame, so a Titan that appears at any moment fails the check
            // below.
            bool titanSeen = false;
            // The fight is capped at 900 frames and ends early once the boss is dead.
            for (int frame = 0; frame < 900 && !fighting.dead; ++frame)
            {
                foreach (var enemy in Enemies())
                    titanSeen |= enemy.kind == "patchwork_titan";
                SideOpStandAt(fighting.Position + new Vector2(-70f, 0f));
                // Each frame the hero closes to 70 units and deals a 400 strike. The third
                // argument cycles -1, 0, 1, 2 over four frames. If every strike lands in full,
                // 3400 hp falls in 9 strikes.
                SideOpStrike(fighting, 400f, (frame % 4) - 1);
                yield return null;
            }
            Check(fighting.dead && !titanSeen,
                heroKind + " defeats the Architect through production damage; no Titan"
                + " spawns at Sweatbox");
            yield return Frames(3);
            // Three frames after the kill, the guardian field must have cleared.
            Check(!GuardianFieldActive027, heroKind + " Lyra leaves the rack when the Architect falls");
            // Teardown for the next fixture: abort any cutscene, then clear the pending defeat
            // state. The chained assignment sets both fields to an empty string.
            cutscene?.Abort();
            cutscene = null;
            bossDefeatPending1634 = bossDefeatHero1634 = "";
            mode = GameMode.Pause;
            menus.Clear();
        }

        // The weaker foreshadowing records, unlocked by the sweep of the chapter
        // before, open through Interact and read as ordinary field lore.
        private IEnumerator ArchitectForeshadowTerminals()
        {
            // The same keys and order as the data check, so key i belongs to zero-based chapter i
            // + 2.
            var keys = new[] { "purge_manifest", "crown_revisions", "foundry_order" };
            for (int i = 0; i < keys.Length; ++i)
            {
                yield return ArchitectFixtureStage("seltavik", i + 2);
                // Play is paused while the terminal is probed.
                mode = GameMode.Pause;
                var pickup = pickups.Find(p => p != null && p.kind == "lore"
                    && p.key == keys[i]);
                var entry = NarrativeCatalog.Obj("lore");
                var meta = J.Obj(entry, keys[i]);
                // Route reachability is measured from the first zone's anchor, converted to world
                // space and snapped for the hero's radius.
                var start = world.NearestWalkable(Iso.World(world.zones[0].at), hero.radius);
                // A missing pickup counts as unreachable, so the check fails before the loop moves
                // on.
                bool reachable = pickup != null
                    && RouteHeroReachable(start, world.NearestWalkable(pickup.Position,
                        hero.radius), hero.radius);
                Check(reachable, "P3 " + keys[i] + " is a reachable terminal in chapter "
                    + (i + 3));
                // Skips the interaction when there is no pickup. The failure has already been
                // recorded.
                if (pickup == null) continue;
                // Sets the encounter one past the record's "after" value so its sector counts as
                // cleared. A missing field defaults to 0, which gives encounter 1.
                encounter = J.I(meta, "after", 0) + 1;
                Check(SideOpInteract(pickup) && NarrativeCatalog.Has("lore", keys[i]),
                    "P3 " + keys[i] + " opens through Interact once its sector is cleared");
                // Updates fades around the hero before the terminal screenshot.
                world.UpdateFades(hero.Position, 1f);
                yield return Shot("p3_terminal_" + keys[i]);
            }
        }

        // Karen's alternate timeline keeps the Titan as her Sweatbox boss.
        private IEnumerator ArchitectRetryEngine()
        {
            // The codebreaker hero on zero-based stage 1 should run the alternate timeline, and
            // the next check confirms it.
            yield return ArchitectFixtureStage("codebreaker", 1);
            Check(AlternateTimeline.Active(chosen), "FIXTURE Karen's alternate timeline is"
                + " active");
            int index = beats.FindIndex(o => J.B(J.Obj(o), "campaign_boss"));
            if (index < 0)
            {
                // Records the missing checkpoint as an explicit failure, since no later check
                // would run.
                Check(false, "Karen's Sweatbox boss checkpoint exists");
                yield break;
            }
            encounter = index;
            encounterActive = false;
            hero.Position = world.NearestWalkable(
                ObjectivePosition() + new Vector2(-100f, 0f), hero.radius);
            hero.godMode = true;
            mode = GameMode.Play;
            BeginEncounter();
            // The Titan must keep its 3400 hp and take the timeline's name for boss slot 1.
            Check(boss != null && boss.kind == "patchwork_titan" && boss.maxHp == 3400f
                && boss.displayName == AlternateTimeline.BossName(1),
                "Karen's Skypoint Sweatbox keeps the Titan as the Retry Engine");
            yield return Seconds(1.0f);
            // After one second, no guardian field may be active for this hero.
            Check(!GuardianFieldActive027, "Karen's construct has no Guardian rack scene");
            if (boss != null)
            {
                SideOpStandAt(boss.Position + new Vector2(-300f, 80f));
                // Captured only when a boss spawned.
                yield return Shot("p3_codebreaker_retry_engine");
            }
            mode = GameMode.Pause;
            menus.Clear();
        }

        /// <summary>
        /// Runs the action and turns any exception into a failed check labelled with the caller's
        /// text. Reflection Invoke wraps thrown exceptions in TargetInvocationException, so the
        /// inner exception is reported when present.
        /// </summary>
        private void CollisionGuard(Action action, string label)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception error)
            {
                Check(false, label + " exception=" + (error.InnerException == null
                    ? error
                    : error.InnerException).ToString());
            }
        }

        /// <summary>
        /// Builds a test World on a new GameObject through its non-public Allocate, SetFloor and
        /// FinishGrid methods, called in that order. Cells 1 to 34 on both axes become floor, 1156
        /// cells in all, and the outer ring of the 36x36 grid is left unset. The caller owns the
        /// GameObject and must destroy it.
        /// </summary>
        private World CollisionGrid()
        {
            var loaded = new GameObject("CollisionRegressionGrid");
            var grid = loaded.AddComponent<World>();
            typeof(World).GetMethod("Allocate", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).Invoke(grid, new object[] { 36, 36 });
            var method = typeof(World).GetMethod("SetFloor", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
            for (int cy = 1; cy < 35; cy++) for (int cx = 1; cx < 35; cx++)
                    method.Invoke(grid, new object[] { cx, cy });
            typeof(World).GetMethod("FinishGrid", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).Invoke(grid, null);
            return grid;
        }

        /// <summary>
        /// Checks a body two ways: with BodyClear, and with 64 samples around an ellipse. The
        /// ellipse's vertical radius is half its horizontal one, each scaled just under the full
        /// radius. The loop stops at the first off-floor sample, and the centre must also be
        /// walkable.
        /// </summary>
        private void CollisionFootprint(World grid, Vector2 position, float radius,
            string label)
        {
            Check(grid.BodyClear(position, radius), label + " full body footprint is clear");
            bool sampled = grid.Walkable(position);
            for (int i = 0; sampled && i < 64; i++)
            {
                // Each step is 2π/64, about 5.6 degrees.
                float angle = i * Mathf.PI * 2f / 64f;
                sampled = grid.Walkable(position + new Vector2(Mathf.Cos(angle) * radius * 0.999f,
                    Mathf.Sin(angle) * radius * 0.4995f));
            }
            Check(sampled, label + " sampled body outline stays on floor");
        }

        /// <summary>
        /// Runs on a fresh CollisionGrid. A full wall seals column 18; the test then opens a
        /// one-cell door, closes it on a stationary actor, and checks a single blocked corner cell.
        /// All blocked cells are released before it returns.
        /// </summary>
        private void CollisionGeometry(World grid)
        {
            var wall = new List<Vector2Int> { };
            for (int s = 1; s < 35; s++)
            {
                // Rows 1 to 34 cover every floor row, so column 18 splits the floor into an x < 18
                // part and an x > 18 part.
                grid.BlockCell(Iso.World(18f, s));
                wall.Add(new Vector2Int(18, s));
            }
            // Source and target lie on row 20 on opposite sides of the wall.
            var source = Iso.World(16f, 20f);
            var target = Iso.World(22f, 20f);
            // Radii from 0, a point, up to 40.
            foreach (float radius in new[] { 0f, 2f, 8f, 10f, 14f, 16f, 24f, 30f, 40f })
            {
                // The start is snapped so the body fits before it is swept.
                var start = grid.NearestWalkable(source, radius);
                var wanted = grid.Sweep(start, target, radius);
                Check(!grid.CanTraverse(start, target, radius),
                    "sealed wall blocks sweep r=" + radius);
                // Converting the swept point back to a cell shows which side it ended on. Any x
                // below 18 is the source side.
                var blocked = Iso.Cell(wanted);
                Check(blocked.x < 18, "continuous sweep stays on source side r=" + radius);
                CollisionFootprint(grid, wanted, radius, "sealed sweep r=" + radius);
                // Three single-call Move deltas, as short, charge-length and long-frame steps,
                // must all stop on the source side with a clear footprint.
                foreach (float step in new[] { 10f, 230f, 700f })
                {
                    var moved = grid.Move(start, (target - start).normalized * step, radius);
                    blocked = Iso.Cell(moved);
                    Check(blocked.x < 18, "walk/charge/long-frame motion cannot cross sealed "
                        + "wall r=" + radius + " delta=" + step);
                    CollisionFootprint(grid, moved, radius, "sealed move r=" + radius
                        + " delta=" + step);
                }
            }
            // Point reachability must also report the two halves as disconnected.
            Check(!grid.Reachable(source, target), "sealed test barrier really disconnects the"
                + " two components");
            Vector2 placed;
            // Asks for floor near the target that is accessible from the source with radius 14.
            // The result must be on the source side, reachable and in direct sight, never the
            // nearer floor across the wall.
            Check(grid.TryNearestAccessible(target, source, 14f, out placed), "placement"
                + " finds accessible floor on source side");
            var placedCell = Iso.Cell(placed);
            Check(placedCell.x < 18 && grid.Reachable(source, placed) && grid.ClearSight(source,
                placed), "placement never uses wrong-side nearest-floor fallback");
            // Reopening cell (18,20) leaves a one-cell door on the source-to-target row.
            grid.Unblock(new[] { new Vector2Int(18, 20) });
            Check(grid.Reachable(source, target), "opened door restores the real A* route");
            // 3 radii times 3 start offsets give the 9 door runs reported in the log.
            foreach (float radius in new[] { 14f, 16f, 30f })
                foreach (var offset in new[] { Vector2.zero, new Vector2(5f, 2f), new Vector2(-5f, -2f) })
                {
                    var at = source + offset;
                    int steps = 0;
                    // Up to 180 steps. Post-increment counts the step before the cap is tested.
                    while (Vector2.Distance(at, target) > 1f && steps++ < 180)
                    {
                        // Each move is clamped to 6 units, and the footprint is checked after
                        // every one.
                        at = grid.Move(at, Vector2.ClampMagnitude(target - at, 6f), radius);
                        CollisionFootprint(grid, at, radius, "one-cell door r=" + radius
                            + " step=" + steps);
                    }
                    Check(Vector2.Distance(at, target) <= 1f, "one-cell door remains traversable"
                        + " r=" + radius + " offset=" + offset);
                }
            var stationary = Iso.World(18f, 20f);
            // The door cell is closed again under an actor standing at its centre. A zero-length
            // Move must push the actor out to a clear footprint.
            grid.BlockCell(stationary);
            var gated = grid.Move(stationary, Vector2.zero, 16f);
            CollisionFootprint(grid, gated, 16f, "gate closing over a stationary actor");
            // The same invalid start with a 700-unit move must also end in a clear footprint.
            var batched = grid.Move(stationary, Vector2.right * 700f, 16f);
            CollisionFootprint(grid, batched, 16f, "invalid solid start resolves before"
                + " motion");
            // Releasing the wall list reopens the whole column, including the door cell.
            grid.Unblock(wall);

            var corner = Iso.World(18f, 18f);
            // A single blocked cell whose corner the following chords pass close to.
            grid.BlockCell(corner);
            var cornerSource = corner + new Vector2(-10f, 23.95f);
            var cornerTarget = corner + new Vector2(15f, 23.95f);
            // Both chord endpoints must be on open floor, so only the crossing near the corner can
            // block.
            Check(grid.Walkable(cornerSource) && grid.Walkable(cornerTarget), "corner chord"
                + " endpoints are open");
            // The exact sight ray must catch that shallow corner crossing.
            Check(!grid.ClearSight(cornerSource, cornerTarget), "exact sight ray catches a"
                + " shallow wall-corner crossing");
            var sweptCorner = grid.Sweep(cornerSource, cornerTarget, 0f);
            // A radius-0 sweep must stop more than 1 unit (squared distance) short of the target
            // and left of the corner cell.
            Check((sweptCorner - cornerTarget).sqrMagnitude > 1f && sweptCorner.x < corner.x,
                "point/projectile sweep cannot tunnel between samples");
            const float theta = 200f * Mathf.Deg2Rad, sub = 0.95f;
            // An offset of length 16 × 0.95 at 200 degrees, mixed through the same x/y factors as
            // below and shifted 24 units up, gives a point near the blocked corner.
            var axis = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * 16f * sub;
            var pocket = corner + new Vector2((axis.x - axis.y) * 0.70710677f,
                -(axis.x + axis.y) * 0.35355338f) + new Vector2(0f, 24f);
            // The five probes are the centre, ±16 horizontally and ±8 vertically. All must be on
            // floor while the radius-16 body is not clear there, which shows the gap that only the
            // full body test catches.
            bool visibleButUnsafe = grid.Walkable(pocket) && grid.Walkable(pocket
                + Vector2.right * 16f) && grid.Walkable(pocket - Vector2.right * 16f)
                && grid.Walkable(pocket + Vector2.up * 16f * 0.5f)
                && grid.Walkable(pocket - Vector2.up * 16f * 0.5f);
            Check(visibleButUnsafe && !grid.BodyClear(pocket, 16f), "fixture exposes the old"
                + " five-probe corner clipping gap");
            // The approach start must itself have a clear footprint.
            var approach = pocket + new Vector2(-10f, 7f);
            CollisionFootprint(grid, approach, 16f, "corner overlap approach start");
            // Sweeping into the pocket must stop on a clear footprint more than 0.2 units short of
            // it.
            var swept = grid.Sweep(approach, pocket, 16f);
            CollisionFootprint(grid, swept, 16f, "body sweep stops before missed corner");
            Check(Vector2.Distance(swept, pocket) > 0.2f, "body sweep rejects overlapping"
                + " destination");
            grid.Unblock(new[] { new Vector2Int(18, 18) });
            // The counts in this summary are fixed literals, not tallies.
            Log("COLLISION_GEOMETRY sealed_wall=1 one_cell_doors=9 corner_chord=1 body_probe_gap=1"
                + " gate_recovery=1 source_component_placement=1");
        }

        // Physical dressing blocks bodies, sweeps and sight with its exact
        // polygon and refuses reserved routes. This checks all five route-critical kinds.
        private void CollisionSolidProps018()
        {
            // Loaded once. Each kind's module entry is passed to every placement of that kind.
            var districts = Json.Load("environments/districts/modules");
            // Counts kinds whose first placement committed; it is reported out of 5.
            int physical = 0;
            foreach (string kind in new[] { "barricade", "planter", "pipe_bank", "anchor",
                "lamp" })
            {
                // A fresh grid per kind keeps the props from affecting one another. The finally
                // block destroys it even when a check throws.
                var grid = CollisionGrid();
                try
                {
                    // Two zones at cells (6,6) and (29,29) are added before DressingRoutes018 is
                    // invoked. Its result is passed to every placement below.
                    grid.zones.Add(new Zone { at = new Vector2(6f, 6f) });
                    grid.zones.Add(new Zone { at = new Vector2(29f, 29f) });
                    var routes = (HashSet<Vector2Int>)typeof(World).GetMethod("DressingRoutes018",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic).Invoke(grid, null);
                    var stage = typeof(World).GetMethod("TrySolidDressing018",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic);
                    var center = Iso.World(13f, 24f);
                    // The fourth placement argument is 0.55 for pipe_bank and 0.7 for the other
                    // kinds.
                    float physicalAt = kind == "pipe_bank" ? 0.55f : 0.7f;
                    bool committed = (bool)stage.Invoke(grid, new object[] { center, kind,
                        J.Obj(districts, kind), physicalAt, routes });
                    // The centre cell must stay walkable while a radius-16 body there is blocked.
                    // The prop blocks by its polygon rather than by closing the cell.
                    Check(committed && grid.Walkable(center) && !grid.BodyClear(center, 16f),
                        "physical " + kind + " retains exact polygon without closing its"
                        + " whole grid cell");
                    // Points 190 units to each side of the prop on the same horizontal line.
                    var into = center + new Vector2(190f, 0f);
                    var away = center - new Vector2(190f, 0f);
                    // 4 radii times 5 kinds give the 20 fast sweeps in the log.
                    foreach (float radius in new[] { 0f, 14f, 16f, 30f })
                    {
                        Check(!grid.CanTraverse(into, away, radius), "physical " + kind
                            + " blocks fast point/body sweep r=" + radius);
                        var sweep = grid.Sweep(into, away, radius);
                        Check(grid.BodyClear(sweep, radius), "physical " + kind + " sweep"
                            + " leaves a clear endpoint r=" + radius);
                    }
                    Check(!grid.ClearSight(into, away), "physical " + kind
                        + " blocks projectile/sight centerline");
                    var walkStart = Iso.World(9f, 24f);
                    var walkEnd = Iso.World(17f, 24f);
                    // A radius-16 route across the prop's row. Each edge is checked from the
                    // previous waypoint with CanTraverse, an empty route fails, and the last
                    // waypoint must be within 1 unit of the end.
                    var walkRoute = grid.FindRoute(walkStart, walkEnd, 16f);
                    bool contiguous = walkRoute.Count > 0;
                    var last = walkStart;
                    foreach (var waypoint in walkRoute)
                    {
                        contiguous &= grid.CanTraverse(last, waypoint, 16f);
                        last = waypoint;
                    }
                    Check(contiguous && Vector2.Distance(last, walkEnd) < 1f, "physical "
                        + kind + " A* route edges preserve full body clearance");
                    // The private volume list is read so a refused placement can be shown to leave
                    // its count unchanged.
                    var field = (List<List<Vector2>>)typeof(World).GetField(
                        "solidPropVolumes018", System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic).GetValue(grid);
                    int before = field.Count;
                    // A placement at cell (16,16) must be refused against the reserved routes and
                    // add no volume.
                    bool refused = !(bool)stage.Invoke(grid, new object[] { Iso.World(16f, 16f),
                        kind, J.Obj(districts, kind), physicalAt, routes });
                    Check(refused && field.Count == before, "physical " + kind
                        + " refuses a reserved route and rolls back volumes");
                    // With the preserve flag set on this grid, a placement at cell (24,12) must
                    // also be refused with no volume added. The flag stays set until the grid is
                    // destroyed.
                    typeof(World).GetField("preserveDressingFloor018",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic).SetValue(grid, true);
                    Check(!(bool)stage.Invoke(grid, new object[] { Iso.World(24f, 12f), kind,
                        J.Obj(districts, kind), physicalAt, routes }) && field.Count == before,
                        "physical " + kind + " preserves open Haven floor");
                    // Counted only when the first placement committed.
                    if (committed) physical++;
                }
                finally
                {
                    // Deactivating first takes the object out of play at once, since Unity's
                    // Destroy is deferred to the end of the frame.
                    grid.gameObject.SetActive(false);
                    Destroy(grid.gameObject);
                }
            }
            // A separate grid for the comic_con stage module, added at cell (18,18) with a third
            // argument of 1.65.
            var large = CollisionGrid();
            try
            {
                var stage = J.Obj(J.Obj(Json.Load("environments/comic_con/reference/layout"),
                    "modules"), "stage");
                var center = Iso.World(18f, 18f);
                typeof(World).GetMethod("AddSolidProp018", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).Invoke(large, new object[] { center,
                    stage, 1.65f });
                // 70 units right of the centre, the cell is open but a radius-16 body is blocked
                // by the scaled polygon.
                Check(large.Walkable(center + new Vector2(70f, 0f))
                    && !large.BodyClear(center + new Vector2(70f, 0f), 16f),
                    "scaled stage edge is blocked by exact polygon despite open grid cell");
                // Sight from 110 to 70 units right of the centre must be blocked at the polygon's
                // edge.
                Check(!large.ClearSight(center + new Vector2(110f, 0f), center
                        + new Vector2(70f, 0f)),
                    "scaled stage point sweep catches the authored edge gap");
            }
            finally
            {
                large.gameObject.SetActive(false);
                Destroy(large.gameObject);
            }
            // Only physical is counted. The other figures are fixed literals.
            Log("COLLISION_SOLID_PROPS018 physical_kinds=" + physical
                + "/5 exact_scaled_stage_edge=1 fast_sweeps=20 body_path_edges=5 route_rollback=5"
                + " haven_preserved=5");
        }

        // Route endpoints and forward waypoints around an occupied cell are
        // checked against the full body and reached by Move.
        private void CollisionPathAnchors020()
        {
            // A lamp prop fills the centre of cell (18,18). Routes between opposite corners of
            // that cell must keep a full body clear at every waypoint and be walkable by Move.
            World grid = CollisionGrid();
            try
            {
                var blocked = new Vector2Int(18, 18);
                var lamp = J.Obj(Json.Load("environments/districts/modules"), "lamp");
                typeof(World).GetMethod("AddSolidProp018", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic).Invoke(grid,
                    new object[] { Iso.World(blocked), lamp, 0.7f });
                int checks = 0;
                // 6 radii times 2 diagonals.
                foreach (float radius in new[] { 0f, 10f, 14f, 16f, 24f, 30f })
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Opposite corners 0.49 cells from the centre, with side choosing the
                        // diagonal. For side -1, source is (18.49,17.51) and destination is
                        // (17.51,18.49).
                        var source = Iso.World(blocked.x + .49f, blocked.y + side * .49f);
                        var destination = Iso.World(blocked.x - .49f, blocked.y - side * .49f);
                        // Both corners must be clear for the body while the occupied centre is
                        // not.
                        Check(grid.BodyClear(source, radius) && grid.BodyClear(destination, radius)
                            && !grid.BodyClear(Iso.World(blocked), radius), "anchor020 clear"
                            + " source/target corners have an occupied rounded centre r="
                            + radius);
                        // Both FindRoute and FindPath are checked from the same endpoints.
                        var routes = new List<List<Vector2>> {
                            grid.FindRoute(source, destination, radius),
                            grid.FindPath(source, destination, true, radius) };
                        foreach (var route in routes)
                        {
                            var at = source;
                            bool forward = route.Count > 0;
                            foreach (var waypoint in route)
                            {
                                forward &= grid.CanTraverse(at, waypoint, radius);
                                // Walks to each waypoint in moves of up to 6 units, capped at 1024
                                // steps, until within 0.05 units.
                                for (int guard = 0; guard < 1024 && Vector2.Distance(at,
                                    waypoint) > .05f; guard++)
                                    at = grid.Move(at, Vector2.ClampMagnitude(waypoint - at, 6f),
                                        radius);
                                forward &= Vector2.Distance(at, waypoint) <= .05f
                                    && grid.BodyClear(at, radius);
                            }
                            Check(forward && Vector2.Distance(at, destination) <= .05f,
                                "anchor020 every actual start/waypoint/full-end approach is"
                                + " body clear and reached by Move r=" + radius);
                            // Two routes times 12 cases, plus the two radius-14 forward routes,
                            // gives 26 in the log.
                            checks++;
                        }
                        if (radius == 14f)
                        {
                            // FindForwardRoute takes no radius, so radius 14 is used only for the
                            // traversal checks. Each waypoint is reached with one unclamped Move.
                            var forwardRoute = grid.FindForwardRoute(source, destination,
                                new List<int>(), -1, -1);
                            var at = source;
                            bool forward = forwardRoute.Count > 0;
                            foreach (var waypoint in forwardRoute)
                            {
                                forward &= grid.CanTraverse(at, waypoint, radius);
                                at = grid.Move(at, waypoint - at, radius);
                            }
                            Check(forward && Vector2.Distance(at, destination) < .05f,
                                "anchor020 forward route connects actual source and full"
                                + " endpoint");
                            checks++;
                        }
                        // Point reachability must still connect the two free corners around the
                        // occupied centre.
                        Check(grid.Reachable(source, destination), "anchor020 point reachability"
                            + " leaves a free corner of an occupied cell");
                    }
                // A path starting inside the occupied centre must come back empty rather than
                // moving the start.
                Check(grid.FindPath(Iso.World(blocked), Iso.World(25f, 25f), true, 14f).Count == 0,
                    "anchor020 overlapping source is rejected without actor teleportation");
                Log("COLLISION_PATH_ANCHORS020 actual_point_connections=" + checks
                    + " occupied_cell_centre=1 movement_reach=1");
            }
            finally
            {
                // Deactivated before the deferred Destroy, as in the solid-prop test.
                grid.gameObject.SetActive(false);
                Destroy(grid.gameObject);
            }
        }
    }
}
