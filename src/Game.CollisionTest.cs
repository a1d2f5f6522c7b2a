/*
 * Runs an automated collision regression pass and exits with a status code. CollisionTest saves
 * input and preference state, starts a new game, runs guarded checks against a synthetic grid and
 * then against each of six built stages, and restores the saved state in a finally block. The cafe
 * stage (index 1) is rebuilt under three seeds, and each build is checked for its authored wall
 * footprints and its ten-leg objective itinerary; the first seed also records a per-tick walking
 * capture. Stage 3 checks Codebreaker reinforcement deployment. The trailing helpers inject
 * gamepad and touch state and verify button-glyph styling, contrast and placement on the desktop
 * and mobile HUDs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Compares the cafe layout JSON with the walls the World actually built, checks that floor
        /// cells are unchanged, and then probes every wall from both sides with three body radii
        /// using BodyClear, CanTraverse, Sweep and stepped Move.
        /// </summary>
        void CollisionCafeAuthoredWalls005()
        {
            // The Check records the wrong-campaign case, and the guard below stops the method so
            // cafe-specific layout data is never compared against another stage.
            Check(stage == 1 && J.B(chapter, "cafe_direct001"), "cafe005 checks the real current direct cafe campaign");
            if (stage != 1 || !J.B(chapter, "cafe_direct001")) return;
            var layout = Json.Load("environments/gaming_cafe/reference/layout");
            var authored = J.Arr(layout, "walls");
            // Reads World's private wall list through reflection. The cast only succeeds if the
            // field's tuple shape matches this one exactly.
            var built = (List<(Vector2 A, Vector2 B, string Kind, float Height, GameObject Body)>)typeof(World)
                .GetField("venueWalls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(world);
            Check(authored.Count == 212 && built.Count == authored.Count, "cafe005 retains all 212 authored wall pieces");

            // Authored floor cells are rounded to integer cells so they can be compared directly
            // with the integer probes of IsFloor below.
            var authoredCells = new HashSet<Vector2Int>();
            foreach (var o in J.Arr(layout, "floor_cells")) authoredCells.Add(Vector2Int.RoundToInt(J.V2(o)));
            int floorChanges = 0;
            // Scans every cell of the authored width × depth rectangle and counts each cell where
            // the built floor and the authored set disagree, whichever way round the difference
            // is.
            for (int x = 0; x < J.I(layout, "width"); x++) for (int z = 0; z < J.I(layout, "depth"); z++)
                if (world.IsFloor(x, z) != authoredCells.Contains(new Vector2Int(x, z))) floorChanges++;
            Check(floorChanges == 0, "cafe005 direct route preserves authored floor beneath every visible wall; altered=" + floorChanges);

            // These counters accumulate over all walls and radii, and the totals are checked and
            // logged after the loops.
            int samples = 0, crossings = 0, validStarts = 0, invalidVoidStarts = 0, steps = 0, floorStarts = 0;
            // Both 0 and 1 are included so that each wall's end caps are sampled as well as its
            // interior.
            float[] ratios = {0, .05f, .25f, .5f, .75f, .95f, 1};
            for (int i = 0; i < authored.Count; i++)
            {
                var w = J.Obj(authored[i]);
                Vector2 a = J.V2(J.Get(w, "a"));
                Vector2 b = J.V2(J.Get(w, "b"));
                string expectedKind = J.B(w, "glass") ? "glass_" : "partition_";
                // The i < built.Count guard keeps the index valid. Endpoints must match within a
                // squared distance of 1e-6 (a distance of 0.001), and height falls back to 116
                // when the authored wall omits it.
                Check(i < built.Count && (built[i].A - a).sqrMagnitude < 1e-6f && (built[i].B - b).sqrMagnitude < 1e-6f && built[i].Kind == expectedKind
                    && Mathf.Approximately(built[i].Height, J.F(w, "height", 116)) && built[i].Body != null,
                    "cafe005 wall art and full endpoints remain authored index=" + i);
                // Chooses the probe direction perpendicular to the wall. For a=(10,3), b=(10,7)
                // the x values are equal, so the direction is (1,0); at ratio .5, p=(10,5) and an
                // offset of .75 gives probe points (10.75,5) and (9.25,5).
                Vector2 along = Mathf.Approximately(a.x, b.x) ? Vector2.right : Vector2.up;
                Vector2 wa = Iso.World(a), wb = Iso.World(b);
                // Each radius gets its own blocksBody, blocksCross and walkable flags, so a
                // failure message names both the wall index and the radius.
                foreach (float radius in new[] { 14f, 16f, 30f })
                {
                    bool blocksBody = true, blocksCross = true, walkable = true;
                    int starts = 0;
                    foreach (float ratio in ratios)
                    {
                        Vector2 p = Vector2.Lerp(a, b, ratio);
                        // Each sample point on the wall line must not be body-clear; a single
                        // clear sample makes blocksBody false for this wall and radius.
                        blocksBody &= !world.BodyClear(Iso.World(p), radius);
                        samples++;
                        foreach (float offset in new[] { .75f, 1.75f })
                        foreach (float side in new[] { -1f, 1f })
                        {
                            // c and d mirror each other across the wall. Flipping side swaps them,
                            // so every offset is tried in both directions.
                            Vector2 c = Iso.World(p + along * offset * side), d = Iso.World(p - along * offset * side);
                            // Traversal straight across the wall must be rejected from every probe
                            // pair.
                            blocksCross &= !world.CanTraverse(c, d, radius);
                            crossings++;
                            // Starts that are not body-clear (void or props) are only counted and
                            // skipped, because movement from an invalid position proves nothing
                            // about the wall.
                            if (!world.BodyClear(c, radius)) invalidVoidStarts++;
                            else
                            {
                                validStarts++; starts++;
                                // floorStarts counts pairs where both sides are clear, which shows
                                // that some probes really had floor beyond the wall.
                                if (world.BodyClear(d, radius)) floorStarts++;
                                Vector2 actual = world.Sweep(c, d, radius);
                                // A valid Sweep must end clear, must stop more than .05 short of
                                // the far point, and its segment must not intersect the rendered
                                // wall.
                                walkable &= world.BodyClear(actual, radius) && Vector2.Distance(actual, d) > .05f
                                    && !CollisionCafeCrossesWall005(c, actual, wa, wb);
                                Vector2 before = c;
                                // The step budget depends on the crossing distance, so the loop
                                // stays bounded even if Move keeps making tiny progress.
                                int limit = CollisionRouteStepBudget028(Vector2.Distance(c, d));
                                for (int step = 0; Vector2.Distance(before, d) > .05f && step < limit; step++)
                                {
                                    // Each Move is limited to 6 units. Every intermediate segment
                                    // is tested against the wall, not just the final position.
                                    Vector2 after = world.Move(before, Vector2.ClampMagnitude(d - before, 6f), radius);
                                    walkable &= world.BodyClear(after, radius) && !CollisionCafeCrossesWall005(before, after, wa, wb);
                                    steps++;
                                    // Progress below .005 counts as a stall, which is the expected
                                    // outcome when the wall holds.
                                    if (Vector2.Distance(before, after) < .005f) break;
                                    before = after;
                                }
                            }
                        }
                    }
                    Check(blocksBody, "cafe005 rendered wall including both caps blocks body index=" + i + " r=" + radius);
                    Check(blocksCross, "cafe005 rendered wall rejects perpendicular traversal both directions index=" + i + " r=" + radius);
                    Check(walkable, "cafe005 actual valid-start Sweep/Move stays clear and never crosses art index=" + i
                        + " r=" + radius + " starts=" + starts);
                }
            }
            // 212 walls × 7 ratios × 3 radii = 4452 samples; each sample makes 2 offsets × 2 sides
            // = 4 crossings, giving 17808.
            Check(samples == 4452 && crossings == 17808 && validStarts > 0 && floorStarts > 0,
                "cafe005 all 212 pieces, seven end/interior samples, three radii and both directions were exercised");
            Log("COLLISION_CAFE_WALLS005 seed=" + chapterSeed + " authored_pieces=" + authored.Count
                + " changed_floor=" + floorChanges + " footprint_samples=" + samples
                + " directed_crossings=" + crossings + " valid_body_starts=" + validStarts
                + " both_floor_starts=" + floorStarts + " invalid_void_or_prop_starts=" + invalidVoidStarts
                + " movement_steps=" + steps);
        }
        /// <summary>
        /// Walks the ten campaign beats in order at each of three radii. For each leg it asks World
        /// for a forward route that avoids earlier objective centres, walks it with real movement,
        /// and then walks the same points back.
        /// </summary>
        void CollisionCafeItinerary005()
        {
            Check(stage == 1 && J.B(chapter, "cafe_direct001") && beats.Count == 10, "cafe005 tests all ten live direct cafe objectives");
            if (stage != 1 || !J.B(chapter, "cafe_direct001") || beats.Count != 10) return;
            int routeLegs = 0, reverseLegs = 0, steps = 0;
            foreach (float radius in new[] { 14f, 16f, 30f })
            {
                // Reset for each radius. It holds the zones already left behind, and routes must
                // keep away from their centres.
                var protectedZones = new List<int>();
                int current = 0;
                foreach (object row in beats)
                {
                    int target = J.I(J.Obj(row), "zone");
                    // Both ends are snapped to the nearest walkable point for the current radius,
                    // so larger bodies may start from different points.
                    Vector2 from = world.NearestWalkable(Iso.World(world.zones[current].at), radius);
                    Vector2 to = world.NearestWalkable(Iso.World(world.zones[target].at), radius);
                    var route = world.FindForwardRoute(from, to, protectedZones, current, target);
                    bool remote = true;
                    // A route point fails the remote test when its cell is within 3 cells on both
                    // axes of a protected zone centre. For example, with a centre at (20,8), cell
                    // (22,11) fails and (24,8) passes. The current and target zones are exempt.
                    foreach (var p in route)
                    {
                        Vector2Int c = Iso.Cell(p);
                        foreach (int id in protectedZones)
                        {
                            if (id == current || id == target) continue;
                            Vector2 center = world.zones[id].at;
                            if (Mathf.Abs(c.x - center.x) <= 3 && Mathf.Abs(c.y - center.y) <= 3) remote = false;
                        }
                    }
                    // The walk helper runs first, so forwardSteps is assigned even when the route
                    // is empty or misses its goal. The route's last point must lie within .05 of
                    // the destination.
                    bool forward = CollisionCafeWalkRoute005(world, from, route, radius, out int forwardSteps)
                        && route.Count > 0 && Vector2.Distance(route[route.Count - 1], to) < .05f && remote;
                    Check(forward, "cafe005 required leg reached with real Move without previous objective centres seed="
                        + chapterSeed + " r=" + radius + " leg=" + current + "->" + target);
                    if (forward) routeLegs++;
                    steps += forwardSteps;

                    // Prepending from and then reversing yields a path that starts near the target
                    // and ends at from. For example, [r1,r2,to] becomes [from,r1,r2,to] and then
                    // [to,r2,r1,from].
                    var reversed = new List<Vector2>(route);
                    reversed.Insert(0, from);
                    reversed.Reverse();
                    bool backward = CollisionCafeWalkRoute005(world, to, reversed, radius, out int backwardSteps)
                        && Vector2.Distance(reversed[reversed.Count - 1], from) < .05f;
                    Check(backward, "cafe005 same authored door/corridor remains physically passable in reverse seed="
                        + chapterSeed + " r=" + radius + " leg=" + target + "->" + current);
                    if (backward) reverseLegs++;
                    steps += backwardSteps;

                    // The zone is added only after both directions are walked, so it constrains
                    // later legs but not the leg that leaves it.
                    if (!protectedZones.Contains(current)) protectedZones.Add(current);
                    current = target;
                }
            }
            // 10 legs × 3 radii gives 30 in each direction.
            Check(routeLegs == 30 && reverseLegs == 30, "cafe005 all ten itinerary legs are reached both ways at original hero/foe/titan radii");
            Log("COLLISION_CAFE_ITINERARY005 seed=" + chapterSeed + " forward_legs=" + routeLegs + "/30"
                + " reverse_physical_legs=" + reverseLegs + "/30 movement_steps=" + steps
                + " excludes_cleared_objective_centres=1 human_clear=0");
        }
        /// <summary>
        /// Drives the real Hero.Tick into a fixed wall segment with synthetic input, checks each
        /// frame's position and trajectory, and then takes a screenshot. The hero position and bot
        /// input are restored in finally even if the coroutine is stopped early.
        /// </summary>
        IEnumerator CollisionCafeFormerCrossingCapture005()
        {
            BotInput previousBot = Controls.Bot;
            Vector2 originalPosition = hero.Position;
            try
            {
                // Fixed cell coordinates converted to world space. The wall segment runs from
                // wallB to wallD, and valid is the floor start beside it.
                Vector2 valid = Iso.World(42, 10), wallB = Iso.World(41.5f, 10.5f), wallD = Iso.World(44.5f, 10.5f);
                // normal is the along vector rotated a quarter turn clockwise; it serves as both
                // the input direction and the direction toward the void.
                Vector2 along = (wallD - wallB).normalized, normal = new Vector2(along.y, -along.x);
                // A point 80 units beyond the wall must not be body-clear, which proves there is
                // void for the hero to be stopped from reaching.
                Vector2 overlay = valid + normal * 80;
                Check(world.BodyClear(valid, hero.radius) && !world.BodyClear(overlay, hero.radius),
                    "cafe005 formerly widened wall24 starts on valid floor and retains void beyond its wall");
                // godMode and a zeroed knock vector keep damage and knockback from moving the hero
                // during the capture.
                hero.Position = valid; hero.godMode = true; hero.knock = Vector2.zero;
                Controls.Bot = new BotInput { move = normal };
                // 30 ticks of .05 s give 1.5 simulated seconds of continuous pushing against the
                // wall.
                for (int tick = 0; tick < 30; tick++)
                {
                    Vector2 before = hero.Position;
                    hero.Tick(.05f);
                    Check(world.BodyClear(hero.Position, hero.radius)
                        && !CollisionCafeCrossesWall005(before, hero.Position, wallB, wallD),
                        "cafe005 actual Hero.Tick footprint and trajectory stay on the wall side frame=" + tick);
                }
                Vector2 blocked = hero.Position;
                // The end position must be clear, farther than one radius from the void goal, and
                // reachable back from the start, which shows the hero stayed on the start side.
                Check(world.BodyClear(blocked, hero.radius) && Vector2.Distance(blocked, overlay) > hero.radius
                    && world.CanTraverse(valid, blocked, hero.radius), "cafe005 actual Hero.Tick walking cannot cross formerly widened wall24");
                // Input is cleared and one more tick is run before the camera snap, so the
                // screenshot shows the hero after the push has stopped.
                Controls.Bot = new BotInput();
                hero.Tick(.05f);
                SnapCamera();
                Log("COLLISION_CAFE_CAPTURE005 seed=" + chapterSeed + " wall=24 valid_start=" + valid
                    + " requested_void_goal=" + overlay + " actual=" + blocked
                    + " hero_tick_steps=30 per_tick_trajectory=1 wall_normal_input=1 synthetic_input=1 human_clear=0");
                yield return Shot("cafe005_former_wall_crossing_blocked");
            }
            finally
            {
                hero.Position = originalPosition;
                Controls.Bot = previousBot;
            }
        }
        /// <summary>
        /// Finds the campaign beat with a Codebreaker, starts its encounter, forces phases 2 and 3
        /// by setting hp, and checks the timing, placement and count of the warned reinforcement
        /// fighters.
        /// </summary>
        void CollisionCodebreakerDeployment()
        {
            // Stores the beat index in encounter, which BeginEncounter and ObjectivePosition below
            // are called with set.
            encounter = beats.FindIndex(row => J.Strings(J.Get(J.Obj(row), "enemies")).Contains("codebreaker"));
            Check(encounter >= 0, "real Arcade Crown contains the Codebreaker campaign encounter");
            if (encounter < 0) return;
            hero.Position = world.NearestWalkable(ObjectivePosition(), hero.radius);
            // Setting inputGuard to 0 and zeroing bot movement keep the hero still while the foe
            // ticks.
            hero.godMode = true; inputGuard = 0; Controls.Bot.move = Vector2.zero;
            BeginEncounter(); mode = GameMode.Pause; menus.Clear();
            Foe caster = boss;
            Check(caster != null && caster.kind == "codebreaker", "actual BeginEncounter/SpawnEnemy produces the tracked Codebreaker boss");
            if (caster == null || caster.kind != "codebreaker") return;
            CollisionFootprint(world, caster.Position, caster.radius, "actual Codebreaker SpawnEnemy");
            foreach (int phase in new[] { 2, 3 })
            {
                // Sets hp to 60% of maximum for phase 2 and 25% for phase 3, and a short .01 s
                // tick lets the phase change register.
                caster.hp = caster.maxHp * (phase == 2 ? .6f : .25f);
                caster.Tick(.01f);
                Check(caster.phase == phase, "actual Codebreaker phase " + phase + " transition occurs");
                // The pad list and warning timer are private Foe fields, so they are read through
                // reflection.
                var pads = (List<Vector2>)typeof(Foe).GetField("reinforcementPads", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(caster);
                int queued = pads.Count;
                float warning = (float)typeof(Foe).GetField("deploymentWait", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(caster);
                // The warning must still be close to its full 1.4 s, in the range (1.35, 1.4],
                // right after the phase change.
                Check(queued > 0 && warning > 1.35f && warning <= 1.4f, "real phase " + phase + " retains queued visible fighters and the full original warning");
                foreach (Vector2 p in pads)
                {
                    // Each pad must be clear for a radius of 16, reachable from the hero, and in
                    // line of sight of the caster.
                    Check(world.BodyClear(p, 16) && world.Reachable(hero.Position, p) && world.ClearSight(caster.Position, p), "warned robotic fighter pad is body-clear, visible and in the actual arena component");
                    Check(Vector2.Distance(p, hero.Position) >= 100f, "warned fighter preserves the minimum hero safety gap");
                }
                int before = caster.RoboticFighterCount;
                // 13 ticks of .1 s add 1.3 s, which with the earlier .01 s is still short of 1.4
                // s, so no fighter may have appeared yet.
                for (int i = 0; i < 13; i++) caster.Tick(.1f);
                Check(caster.RoboticFighterCount == before, "fighters do not spawn before the 1.4-second warning finishes");
                // Two more ticks bring the total past 1.4 s, so every queued fighter must now
                // exist, with at most 4 in total.
                for (int i = 0; i < 2; i++) caster.Tick(.1f);
                Check(caster.RoboticFighterCount == before + queued && caster.RoboticFighterCount <= 4, "phase " + phase + " deploys every warned fighter at unchanged bounded pressure");
                foreach (Foe f in foes)
                    if (f != null && f.kind == "patchwork_fighter" && !f.dead)
                    {
                        Check(!f.boss && world.Reachable(hero.Position, f.Position), "real SpawnEnemy fighter retains its ordinary role and arena reachability");
                        CollisionFootprint(world, f.Position, f.radius, "actual warned fighter SpawnEnemy");
                    }
                Log("COLLISION_CODEBREAKER seed=" + chapterSeed + " phase=" + phase + " caster=" + Iso.Cell(caster.Position) + " hero=" + Iso.Cell(hero.Position) + " queued=" + queued + " warning=" + warning + " fighters=" + caster.RoboticFighterCount);
            }
        }
        /// <summary>
        /// Runs the whole suite as a coroutine, yielding frames between stage builds. It restores
        /// the saved input and preferences in finally, logs pass or fail, and quits with exit code
        /// 0 only when failures is zero.
        /// </summary>
        IEnumerator CollisionTest()
        {
            yield return Frames(5);
            Log("TEST: exact wall footprints, continuous motion and real generated traversal");
            Log("FIXTURE: synthetic adversarial diamond geometry plus production hero/enemy/projectile paths and all six real venues; not a human clear");
            BotInput savedBot = Controls.Bot;
            int savedTouch = Prefs.touchControls;
            bool savedRumble = Prefs.rumble;
            World grid = null;
            try
            {
                // The test forces neutral bot input, no touch controls, no rumble, difficulty 1
                // and an empty endgame record so results do not depend on the player's settings.
                automated = true;
                Controls.Bot = new BotInput();
                Prefs.touchControls = 0;
                Prefs.rumble = false;
                Prefs.difficulty = 1;
                Prefs.endgame = new Dictionary<string, object>();
                NewGame("seltavik"); yield return Frames(2);
                menus.PendingContinue(); mode = GameMode.Pause; menus.Clear();
                yield return Frames(2); CoreClearActors();
                // The synthetic grid is owned by this method and destroyed in finally; the checks
                // before the stage loop use it or the freshly started game.
                grid = CollisionGrid();
                CollisionGuard(() => CollisionGeometry(grid), "exact wall geometry");
                CollisionGuard(CollisionSolidProps018, "exact physical prop volumes");
                CollisionGuard(CollisionPathAnchors020, "actual point-connected navigation anchors");
                CollisionGuard(() => CollisionProductionActors(grid), "production moving actors");
                CollisionGuard(CollisionCafeMissingRoute005, "direct cafe missing-route fallback");
                for (int i = 0; i < 6; i++)
                {
                    stage = i;
                    // Each stage is built with seed 1229 so its layout is reproducible between
                    // runs.
                    Prefs.seeds[i.ToString()] = 1229;
                    Prefs.districtMission = "";
                    BuildStage(); mode = GameMode.Pause; menus.Clear(); yield return Frames(2); CoreClearActors();
                    // The lambda captures this per-iteration copy rather than the shared loop
                    // variable.
                    int current = i;
                    CollisionGuard(() => CollisionVenueRoutes(current), "actual chapter " + i + " traversal");

                    if (i == 1)
                    {
                        foreach (int cafeSeed in new[] { 1229, 73, 98765 })
                        {
                            // Seed 1229 was already built by the loop above, so only the other two
                            // seeds trigger a rebuild.
                            if (cafeSeed != 1229)
                            {
                                Prefs.seeds["1"] = cafeSeed;
                                BuildStage();
                                mode = GameMode.Pause; menus.Clear(); yield return Frames(2); CoreClearActors();
                            }
                            CollisionGuard(CollisionCafeAuthoredWalls005, "actual cafe authored walls seed=" + cafeSeed);
                            CollisionGuard(CollisionCafeItinerary005, "actual cafe ten-leg itinerary seed=" + cafeSeed);
                            // The nested coroutine runs to completion before the next seed, and
                            // only the first seed produces the screenshot.
                            if (cafeSeed == 1229) yield return CollisionCafeFormerCrossingCapture005();
                        }
                        // Puts the cafe seed back so later builds see the default.
                        Prefs.seeds["1"] = 1229;
                    }
                    if (i == 3) CollisionGuard(CollisionCodebreakerDeployment, "actual Codebreaker reinforcement pressure");
                    yield return Frames(1);
                }
            }
            finally
            {
                // The grid is deactivated before Destroy, which only takes effect at the end of
                // the frame, so it stops taking part in the current frame.
                if (grid != null) { grid.gameObject.SetActive(false); Destroy(grid.gameObject); }
                Controls.Bot = savedBot;
                Prefs.touchControls = savedTouch;
                Prefs.rumble = savedRumble;
                mode = GameMode.Pause;
            }
            Log(failures == 0 ? "COLLISION_TEST_PASS" : "COLLISION_TEST_FAIL failures=" + failures);
            log?.Close();
            Application.Quit(failures == 0 ? 0 : 1);
        }

        /// <summary>
        /// Queues a complete gamepad state with time -1 (the current time), processes it, and lets
        /// Controls read it. The default state releases every control.
        /// </summary>
        void PadState(Gamepad pad, GamepadState state = default)
        {
            InputSystem.QueueStateEvent(pad, state, -1); InputSystem.Update(); Controls.Tick();
        }
        /// <summary>
        /// Sends one touch with full pressure in the given phase, then updates input and Controls
        /// in the same way as PadState.
        /// </summary>
        void FingerState(Touchscreen screen, int id, UnityEngine.InputSystem.TouchPhase phase, Vector2 position, Vector2 delta = default)
        {
            var state = new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id, phase = phase, position = position, delta = delta, pressure = 1 };
            InputSystem.QueueStateEvent(screen, state, -1); InputSystem.Update(); Controls.Tick();
        }

        /// <summary>
        /// Computes relative luminance from sRGB channels with the standard linearisation and Rec.
        /// 709 weights.
        /// </summary>
        static float GlyphLuminance009(Color color)
        {
            float Linear(float c) => c <= .04045f ? c / 12.92f : Mathf.Pow((c + .055f) / 1.055f, 2.4f);
            return .2126f * Linear(color.r) + .7152f * Linear(color.g) + .0722f * Linear(color.b);
        }
        void GlyphStyleChecks009(UnityEngine.UI.Text label, string expected, bool controller, string context, float minimumPixels)
        {
            expected = ButtonGlyph009.Display(expected);
            ButtonGlyph009 glyph = label == null ? null : label.GetComponent<ButtonGlyph009>();
            Check(glyph != null && label.gameObject.activeInHierarchy && label.text == expected, context + " keeps the actual binding " + expected);
            if (glyph == null) return;
            Check(glyph.IsController == controller && glyph.IsXboxFace == ButtonGlyph009.Face(expected, controller), context + " uses input ownership rather than letter inference");
            Check(glyph.Background.color == ButtonGlyph009.KeyBackground && label.color == ButtonGlyph009.Ink(expected, controller), context + " black keycap and correct bright face/neutral ink");
            float ink = GlyphLuminance009(label.color), back = GlyphLuminance009(glyph.Background.color);
            // Contrast ratio is (lighter + .05) / (darker + .05); white on black gives 1.05 / .05
            // = 21, and the check requires at least 4.5.
            Check((Mathf.Max(ink, back) + .05f) / (Mathf.Min(ink, back) + .05f) >= 4.5f, context + " actual letter/background contrast is at least 4.5:1");
            // fontSize multiplied by the canvas scale factor gives the on-screen size in pixels,
            // which is compared with minimumPixels.
            Check(label.font == Art.Body && label.fontStyle == FontStyle.Bold
                && label.fontSize * label.GetComponentInParent<Canvas>().scaleFactor >= minimumPixels, context + " uses a readable bold physical label");
            // A lower sibling index makes the background draw before, and therefore behind, the
            // label. Neither element may be a raycast target.
            Check(!label.raycastTarget && !glyph.Background.raycastTarget && glyph.Background.transform.parent == label.transform.parent
                && glyph.Background.transform.GetSiblingIndex() < label.transform.GetSiblingIndex(), context + " decoration stays behind its label without intercepting input");
            Check(glyph.Background.sprite == (glyph.IsXboxFace ? Art.Disc : Art.Pill), context + " Xbox face is round and neutral key/shoulder is a capsule");
            Rect badge = Hud.RenderedBounds(glyph.Background.rectTransform), text = Hud.RenderedBounds(label.rectTransform);
            // The badge must be at least minimumPixels tall and lie within the label's rendered
            // bounds, allowing 1 pixel of slack.
            Check(badge.height >= minimumPixels && badge.xMin >= text.xMin - 1 && badge.xMax <= text.xMax + 1
                && badge.yMin >= text.yMin - 1 && badge.yMax <= text.yMax + 1, context + " keycap stays within the reserved label footprint");
        }
        void DesktopGlyphChecks009(bool controller, string context)
        {
            Canvas.ForceUpdateCanvases();
            Act[] acts = { Act.Attack, Act.Skill1, Act.Skill2, Act.Skill3, Act.Skill4, Act.Ultimate, Act.Core };
            for (int i = 0; i < acts.Length; i++)
            {
                // Index 6 (Core) uses its own node name; indices 0 to 5 map to Slot0 to Slot5.
                var slot = hud.root.Find("Bottom/" + (i == 6 ? "Core" : "Slot" + i)) as RectTransform;
                var key = slot.Find("Key").GetComponent<UnityEngine.UI.Text>();
                GlyphStyleChecks009(key, Controls.Label(acts[i]), controller, context + " " + acts[i], 16);
                Check(key.cachedTextGenerator.lineCount == 1 && key.cachedTextGenerator.fontSizeUsedForBestFit >= 12,
                    context + " actual fitted key text is complete on one line at least12 " + acts[i]);
                Rect badge = Hud.RenderedBounds(key.GetComponent<ButtonGlyph009>().Background.rectTransform);
                Rect area = Hud.RenderedBounds(slot);
                // Converts a 4-unit layout inset into rendered pixels. A slot 64 units wide drawn
                // 96 pixels wide gives an inset of 6.
                float inset = 4 * area.width / Mathf.Max(1, slot.rect.width);
                Check(badge.xMin >= area.xMin + inset - 1 && badge.xMax <= area.xMax - inset + 1
                    && badge.yMin >= area.yMin + inset - 1 && badge.yMax <= area.yMax - inset + 1,
                    context + " enlarged badge remains within the old inset key-tag area " + acts[i]);
            }
            Transform potion = hud.root.Find("Bottom/Potion");
            UnityEngine.UI.Text potionKey = null;
            // If several child texts carry a glyph, the last one found is the one checked.
            foreach (var candidate in potion.GetComponentsInChildren<UnityEngine.UI.Text>())
                if (candidate.GetComponent<ButtonGlyph009>() != null) potionKey = candidate;
            // With a gamepad in use, the potion glyph is expected to be the up arrow instead of
            // the bound key.
            GlyphStyleChecks009(potionKey, Controls.UsingPad ? "↑" : Controls.Label(Act.Potion), controller, context + " potion", 16);
            foreach (var shortcut in hud.root.GetComponentsInChildren<UnityEngine.UI.Text>())
                if (shortcut.text.StartsWith("Skills  ") || shortcut.text.StartsWith("Inventory  ") || shortcut.text.StartsWith("Options  "))
                    Check(shortcut.fontStyle == FontStyle.Bold && shortcut.fontSize >= 14 && shortcut.resizeTextMinSize >= 12
                        && GlyphLuminance009(shortcut.color) > .45f, context + " side shortcut has readable bright bold text " + shortcut.text);
            // StyleUpdates is read from the first slot glyph before the refreshes, so any
            // restyling during them would change the count.
            var first = hud.root.Find("Bottom/Slot0/Key").GetComponent<ButtonGlyph009>();
            int updates = first.StyleUpdates;
            string build = Json.Write(hero.tree.Snapshot()), bindings = Json.Write(Prefs.pcBindings);
            float resource = hero.resource;
            // Cloned so the comparison below is against a separate snapshot rather than the live
            // array.
            float[] cooldowns = (float[])hero.cooldowns.Clone();
            // Eight refreshes must cause no restyle and no change to the skill tree, bindings,
            // resource or cooldowns.
            for (int i = 0; i < 8; i++) hud.Refresh();
            Check(first.StyleUpdates == updates && Json.Write(hero.tree.Snapshot()) == build && Json.Write(Prefs.pcBindings) == bindings
                && hero.resource == resource, context + " repeated visual refresh is cached and leaves build/bindings/focus unchanged");
            for (int i = 0; i < cooldowns.Length; i++)
                Check(hero.cooldowns[i] == cooldowns[i], context + " refresh preserves cooldown " + i);
        }
        void MobileGlyphChecks009(string context)
        {
            Canvas.ForceUpdateCanvases();
            foreach (RectTransform control in TouchHud.Instance.VisibleControlRects)
            {
                var label = control.Find("ControllerBinding")?.GetComponent<UnityEngine.UI.Text>();
                if (label == null) continue;
                Act act;
                // Fixed touch controls map to named actions; all others are resolved from the
                // touch layout.
                switch (control.name)
                {
                    case "Use": act = Act.Interact; break;
                    case "Potion": act = Act.Potion; break;
                    case "Bag": act = Act.Inventory; break;
                    case "Tree": act = Act.SkillTree; break;
                    case "Pause": act = Act.Pause; break;
                    default: act = TouchLayoutAction(control); break;
                }
                // The expected label is the pad binding of whichever control the skill tree
                // assigns to the action.
                GlyphStyleChecks009(label, Controls.PadLabel(hero.tree.ControlFor(act)), true, context + " " + control.name, 11.5f);
                Rect badge = Hud.RenderedBounds(label.GetComponent<ButtonGlyph009>().Background.rectTransform);
                Rect safe = Screen.safeArea;
                Check(badge.xMin >= safe.xMin - 1 && badge.xMax <= safe.xMax + 1 && badge.yMin >= safe.yMin - 1 && badge.yMax <= safe.yMax + 1,
                    context + " controller badge remains visible in the mobile safe area " + control.name);
                // Height is capped at 21; width is capped only for single-character labels, so
                // longer labels may be wider.
                Check(badge.height <= 21 && (label.text.Length != 1 || badge.width <= 21),
                    context + " retains the established 20-pixel mobile badge footprint " + control.name);
            }
        }
    }
}
