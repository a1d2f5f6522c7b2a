/*
 * Runs an isolated animation bench for one hero. For each recipe it wipes saved preferences and
 * level state and builds a fresh 80 by 80 haven with that hero, plus a dummy target for
 * non-boundary recipes. It then adds virtual keyboard and mouse devices and steps the game exactly
 * one engine frame per photographed sample at a fixed capture rate. Each sample is written as one
 * JSON observation line. While the fixture flag is set, projectile lifecycle stages feed events
 * into a shared list that the run loop clears and counts every frame. Checks compare those counts
 * and the render state against the recipe, a receipt collects the summary, and a finally block
 * restores the input callbacks, devices and focus policy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        // ---- isolated ordinary-gameplay Lightstorm W diagnostic ----

        private void DiagnosticOwnerProjectile019(string stage, Projectile p)
        {
            // Only the hero's own friendly projectiles are recorded, and only while a run is
            // active: hostile shots, other sources and anything arriving outside the loop are
            // dropped.
            if (!owner019FixtureActive || p == null || p.Hostile || p.Source != "angela") return;
            // Launch ordinals start at 1 because the run resets the counter to 0 before the loop,
            // so the first launch in a run is 1 and the next is 2.
            if (stage == "launch") owner019Launches[p] = ++owner019LaunchOrdinal;
            // A projectile whose launch was never seen, such as one launched before the fixture
            // flag was set, is ignored at every later stage because it has no entry in the launch
            // map.
            if (!owner019Launches.TryGetValue(p, out int launch)) return;
            // Each event captures the projectile's private fields through DiagField, plus the
            // owner's render snapshot and the random state at that moment. Events can later be
            // matched to the hero pose on the same sample.
            owner019Events.Add(new Dictionary<string, object>
            {
                ["kind"] = "projectile_" + stage,
                ["ordinal"] = ++owner019EventOrdinal,
                ["sample"] = diagFrame,
                ["engine_frame"] = Time.frameCount,
                ["launch"] = launch,
                ["instance"] = p.GetEntityId().ToString(),
                ["age"] = DiagField(p, "age"),
                ["active"] = p.active,
                ["physical_root"] = DiagVector(p.transform.position),
                ["direction"] = DiagVector((Vector2)DiagField(p, "direction")),
                ["physical_damage"] = p.Damage,
                ["physical_lifetime"] = DiagField(p, "lifetime"),
                ["variant"] = DiagField(p, "variant"),
                ["beam_presentation"] = Staff015BeamPresentation(p),
                ["owner_at_event"] = Owner019RenderSnapshot(),
                ["rng"] = Staff012Random(),
                ["limit"] = "Later field/projectile births are observed at their actual owner pose; they are not new Hero release/contact6 events."
            });
            // The first tick must already show a production age above zero, which shows the
            // projectile advanced through its own update rather than being sampled at birth.
            if (stage == "first_tick")
                Check(Convert.ToSingle(DiagField(p, "age")) > 0f,
                    "Owner019 first flight has genuine positive production age");
        }

        /// <summary>
        /// Brings the game to a known empty state and builds the bench. The run loop calls it
        /// before anything is recorded, and it ends by waiting eight frames so the guards see a
        /// settled play state.
        /// </summary>
        private IEnumerator Owner019Setup(LightstormRecipe019 recipe)
        {
            // Bot control, auto-aim, rumble, menus, the level, the companion and hazards are
            // cleared first, so nothing from earlier play drives or overlaps the bench.
            Controls.Bot = null;
            diagBot = null;
            autoAim = null;
            StopRumble();
            CloseInventory();
            menus.Clear();
            ClearLevel();
            companion = null;
            hazards.Clear();
            // One frame passes between the teardown above and the rebuild below.
            yield return null;

            // Saved progress, loadouts and story state are emptied so that campaign data cannot
            // change the hero's skills or trigger narrative during the bench.
            Prefs.loadouts.Clear(); Prefs.seeds.Clear(); Prefs.gateway.Clear();
            Prefs.narrative.Clear(); Prefs.endgame.Clear(); Prefs.styleWardrobe.Clear();
            Prefs.claimed.Clear(); Prefs.pendingStory = ""; Prefs.storyLine = 0;
            Prefs.prologueSeen = true;
            Prefs.overclockUnlocked = Prefs.fullCampaignCompleted =
                Prefs.campaignComplete = false;
            Prefs.cinematic = Prefs.guardianComms = Prefs.clickToMove = false;
            // Bindings are reset so that the key later pulsed for the recipe's action is the
            // default binding for that control.
            PcBindings.ResetActive();

            chosen = "angela"; stage = 0; InHaven = false;
            deadnet = null; slam = null; chapter = new Dictionary<string, object>();
            beats = new List<object>(); encounter = 0;
            encounterActive = bossDefeated = missionPending = missionDone = false;
            wavesLeft = 0; role = ""; sideActive = "";
            nodesDone.Clear(); nodesTotal = 0; conTravel = conBeatTime = 0f; conSpawns = 0;
            cinematicPending = pendingNotice = "";
            objective = "LIGHTSTORM OWNER019 ANIMATION BENCH / NOT CAMPAIGN";
            // The seed is set here for construction. It is set again after setup so that the
            // recorded frames start from the same random state on every run.
            UnityEngine.Random.InitState(DiagSeed);

            // The bench hierarchy mirrors a normal level, with actors and combat under one root.
            // ClearLevel at the end of the run can therefore remove it as ordinary scene content.
            levelRoot = new GameObject("LightstormOwner019AnimationBench").transform;
            actorsRoot = new GameObject("Actors").transform; actorsRoot.SetParent(levelRoot, false);
            combatRoot = new GameObject("Combat").transform; combatRoot.SetParent(levelRoot, false);
            var worldObject = new GameObject("World"); worldObject.transform.SetParent(levelRoot, false);
            world = worldObject.AddComponent<World>();
            // One open room centred at (40, 40) with size 68 inside an 80 by 80 area, and with no
            // links or placements, leaves the floor free of props.
            world.BuildHaven(new Dictionary<string, object>
            {
                ["width"] = 80, ["depth"] = 80, ["open"] = true, ["theme"] = "haven",
                ["modules"] = "arlington",
                ["rooms"] = new List<object> { new Dictionary<string,object>
                    { ["name"] = "ANIMATION BENCH", ["at"] = new List<object>{40, 40}, ["size"] = new List<object>{68, 68}, ["theme"] = "haven" } },
                ["links"] = new List<object>(), ["placements"] = new List<object>()
            });

            var heroObject = new GameObject("Hero"); heroObject.transform.SetParent(actorsRoot, false);
            hero = heroObject.AddComponent<Hero>();
            // The hero stands at the centre of the room, which gives the leftward route and the
            // target room to fit.
            hero.Position = Iso.World(40f, 40f);
            hero.Setup(this, "angela");
            // Level 30 is written to both the hero and the skill tree before equipment is
            // recalculated, so derived stats follow the raised level.
            hero.level = 30; hero.tree.level = 30; hero.tree.RememberLevel(30); hero.RecalculateEquipment();
            hero.resource = 100f;
            hero.godMode = true;

            // A negative Core or Branch in the recipe means leave that part of the tree untouched.
            // Otherwise the row is bought through the normal purchase path and must end up
            // equipped in the recipe's slot.
            if (recipe.Core >= 0) hero.tree.sustained = recipe.Core;
            if (recipe.Branch >= 0)
                Check(hero.tree.Buy(recipe.Branch, recipe.Row), "Owner019 ordinary earned offensive skill purchase");
            if (recipe.Branch >= 0)
                Check(hero.tree.EquippedBranch(recipe.Slot) == recipe.Branch,
                    "Owner019 actual equipped represented offensive branch");
            // The bench must show floor meshes and no sprite props, so the only sprites in frame
            // belong to actors.
            Check(world.GetComponentsInChildren<SpriteRenderer>(true).Length == 0,
                "Owner019 new bench definition has no prop/cutaway sprites");
            Check(world.GetComponentsInChildren<MeshRenderer>(true).Length > 0,
                "Owner019 fresh production floor meshes exist");

            diagOrigin = hero.Position; conLastPosition = hero.Position;
            // The hero's body must fit at the origin, with a clear path 400 units left and 180
            // units up. Moving recipes depend on those directions.
            Check(world.BodyClear(diagOrigin, hero.radius) &&
                world.CanTraverse(diagOrigin, diagOrigin + Vector2.left * 400f, hero.radius) &&
                world.CanTraverse(diagOrigin, diagOrigin + Vector2.up * 180f, hero.radius),
                "Owner019 prescribed actual body/collision/sight route is clear");
            // Boundary recipes get no target. Ordinary recipes get one 500 units left of the
            // origin, with sight to it checked before it is spawned.
            if (recipe.Boundary == null)
            {
                var targetRoot = diagOrigin + Vector2.left * 500f;
                Check(world.BodyClear(targetRoot, 16f) && world.ClearSight(diagOrigin, targetRoot),
                    "Owner019 prescribed real target body/sight is clear");
                var target = SpawnEnemy("bleed_trooper", targetRoot, false);
                // The spawn must land within 0.001 of the validated point; otherwise the sight
                // check above would describe a different place.
                Check(Vector2.Distance(target.Position, targetRoot) < 0.001f,
                    "Owner019 actual spawn retains validated target placement");
                target.trainingDummy = true; target.practice = false;
                // A training dummy with a million HP cannot die during a run, so later releases
                // always have a live target.
                target.maxHp = target.hp = 1000000f;
            }
            // Facing and auto-aim both point right at the start, so every run begins from the same
            // pose and aim direction.
            hero.facing = hero.attackFacing = Vector2.right;
            autoAim = hero.Position + Vector2.right * 500f;
            presentation.look = StageLook.For(0);
            hud.ClearComms();
            EnterPlay();
            SnapCamera();

            diagHero = "angela"; diagScenario = "owner019_" + recipe.Name;
            diagFrame = 0; UnityEngine.Random.InitState(DiagSeed);
            // The hero's own sprite set is used when its private field holds one; otherwise the
            // library set for the same id is used.
            DiagRecordSet("angela", DiagField(hero, "sprites") as SpriteSet ?? SpriteLibrary.Get("angela"), hero);
            yield return Frames(8);
            Check(mode == GameMode.Play && CombatReady && hero != null && Controls.Bot == null,
                "Owner019 ordinary fresh bench guard settles");
            // Just after setup the quiet W owner must not be visible yet, so any later visibility
            // comes from input given during the run.
            Check(!hero.LightstormOwner019Visible,
                "Owner019 initial E guard does not acquire a quiet W owner");
        }

        /// <summary>
        /// Recipes run one after another; each Owner019Run tears down its level and restores input
        /// before the next recipe's setup starts.
        /// </summary>
        private IEnumerator DiagLightstormOwner019(int rate)
        {
            foreach (var recipe in LightstormRecipes019()) yield return Owner019Run(recipe, rate);
        }

        private IEnumerator Owner019Run(LightstormRecipe019 recipe, int rate)
        {
            // captureFramerate makes every frame advance by exactly 1/rate of game time. For
            // example, at rate 30 each frame is 0.0333 seconds, and the loop checks this every
            // frame.
            Time.captureFramerate = rate;
            owner019Recipe = recipe;
            yield return Owner019Setup(recipe);
            // These exits come before the try block, so no receipt is added and no input state has
            // been changed yet.
            if (hero == null) yield break;
            if (world == null) yield break;
            var rootStart = hero.Position;
            var pendingStart = Staff012Random();
            // The current devices and the background policy are saved before the virtual devices
            // are added, so the finally block can put them back.
            var priorKeyboard = Keyboard.current;
            var priorMouse = Mouse.current;
            var inputSettings = InputSystem.settings;
            var priorBackground = inputSettings.backgroundBehavior;
            owner019Events.Clear(); owner019Launches.Clear();
            owner019LaunchOrdinal = owner019EventOrdinal = 0;
            int releases = 0, firstFlights = 0, positiveW = 0, visibleSamples = 0,
                baselineAfterBoundary = 0, baselineTail = 0;
            bool genuineUnsupported = false;
            bool quietPreludeSampled = false, quietPreludeRecovered = false;
            Texture retainedSurface = null;
            // expected_frames is Seconds times rate, so a 4 second recipe at rate 30 expects 120
            // samples. The semantic slot is reported only for ordinary recipes and is null for
            // boundary ones.
            var receipt = new Dictionary<string, object>
            {
                ["scenario"] = diagScenario, ["rate"] = rate,
                ["seconds"] = recipe.Seconds,
                ["expected_frames"] = recipe.Seconds * rate,
                ["semantic_slot"] = recipe.Boundary == null ? recipe.Slot : null,
                ["branch"] = recipe.Branch, ["row"] = recipe.Row, ["core"] = recipe.Core,
                ["initial_root"] = DiagVector(rootStart),
                ["initial_scene"] = "fresh production BuildHaven80x80 empty initial placements; actual whole ClearLevel lifecycle",
                ["initial_companion"] = "No companion constructed in this isolated single-hero animation bench; no existing renderer hidden.",
                ["tree"] = hero.tree.Snapshot(), ["rng_before"] = pendingStart,
                ["source017_manifest_sha256"] = "aa252f0034f13ae9bfe057daec20ceee7b63f1439702663f175c8ed0c9e6f355",
                ["motion_limit"] = "Initial W cycle entry unbridged study; source017 stop is position-only and finite; unsupported start/reversal/off-axis stays baseline.",
                ["input_policy_background_before"] = priorBackground.ToString(),
                ["input_policy_restored"] = false
            };
            // The receipt is added before the risky part, so a run that fails midway still leaves
            // a partial record with input_policy_restored still false.
            owner019Receipts.Add(receipt);
            try
            {
                // IgnoreFocus lets the virtual devices receive their queued events even when the
                // player window does not have focus.
                inputSettings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                owner019Keyboard = InputSystem.AddDevice<Keyboard>();
                owner019Mouse = InputSystem.AddDevice<Mouse>();
                // The start frame is taken at end of frame, so the loop's first yield advances
                // exactly one engine frame past it.
                yield return new WaitForEndOfFrame();
                int engine = Time.frameCount;
                owner019FixtureActive = true; owner019InputFrame = 0;
                // The callbacks are attached only after the devices exist and the fixture flag is
                // on. The before-update hook can then queue that frame's input for the virtual
                // devices.
                InputSystem.onBeforeUpdate += Owner019BeforeInput;
                InputSystem.onAfterUpdate += Owner019AfterInput;
                for (int frame = 0; frame < recipe.Seconds * rate; frame++)
                {
                    // Per-frame input bookkeeping and the event list are reset at the top of each
                    // sample, so the counts below cover only the frame just simulated.
                    diagFrame = frame; owner019InputFrame = frame;
                    owner019InputUpdates = 0; owner019QueuedAction = null;
                    owner019InputBefore = owner019InputAfter = null;
                    owner019Events.Clear();
                    var before = hero.Position;
                    // Do not insert a diagnostic Update call between these callbacks.
                    yield return null;
                    yield return DiagShot();
                    // There must be exactly one engine frame and one input update between samples.
                    // A skipped or doubled frame would break the match between inputs and
                    // photographs.
                    Check(Time.frameCount == engine + 1 && owner019InputUpdates == 1,
                        "Owner019 one automatic Dynamic input/Game frame per photographed sample");
                    engine = Time.frameCount;
                    Check(owner019InputAfter != null && owner019Keyboard.enabled && owner019Mouse.enabled,
                        "Owner019 actual virtual devices processed/enabled");
                    Check(Controls.Bot == null && !Controls.UsingPad && mode == GameMode.Play && CombatReady,
                        "Owner019 genuine saved keyboard/mouse gameplay ownership");
                    // The tolerance is 0.00001 seconds; at rate 60 deltaTime must be 0.016667 to
                    // about five decimal places.
                    Check(Math.Abs(Time.deltaTime - 1f / rate) < 0.00001f,
                        "Owner019 explicit native simulation capture delta");
                    // The plan is recomputed from the frame index alone, giving the segment,
                    // whether a key pulse is due and the commanded move for this sample.
                    var plan = LightstormFixturePlan019.For(frame, rate, recipe.Moving, recipe.Boundary, recipe.Seconds);
                    var moved = hero.Position - before;
                    var render = Owner019RenderSnapshot();
                    bool visible = hero.LightstormOwner019Visible;
                    Check(Convert.ToBoolean(((Dictionary<string, object>)render["body_bounds"])["entire_rect_in_viewport"]),
                        "Owner019 actual full body sprite rectangle stays inside original capture viewport");
                    // Any leftward step larger than 0.001 counts as W travel; a delta of (-2.5, 0)
                    // counts, but (-0.0005, 0) does not.
                    if (moved.x < -0.001f) positiveW++;
                    if (visible) visibleSamples++;
                    // The first visible frame keeps a reference to the body renderer's _MainTex.
                    // Comparing that reference with null after teardown shows whether the engine
                    // destroyed the texture.
                    if (retainedSurface == null && visible)
                    {
                        ((DiagField(hero, "body") as SpriteRenderer)).GetPropertyBlock(owner019ReviewBlock);
                        retainedSurface = owner019ReviewBlock.GetTexture("_MainTex");
                    }
                    // On pulse frames the bound key or button must be down, newly pressed this
                    // frame, and reported by Controls.Pressed, so the action came through the
                    // saved binding.
                    if (plan.Pulse)
                    {
                        // A Controls.Pressed(action) reprise is an ordinary
                        // action-id binding, not necessarily a direct row key.
                        var bound = Staff014BoundButton(PcBindings.Get(hero.tree.ControlFor(recipe.Action), false),
                            owner019Keyboard, owner019Mouse);
                        Check(bound != null && bound.isPressed && bound.wasPressedThisFrame && Controls.Pressed(recipe.Action),
                            "Owner019 actual saved semantic key/button pulse is processed");
                    }
                    // Events are counted by kind, so releases and first flights total over the
                    // whole run even though the list is cleared every frame.
                    foreach (Dictionary<string, object> v in owner019Events)
                    {
                        if ((string)v["kind"] == "actual_release_sample") releases++;
                        if ((string)v["kind"] == "projectile_first_tick") firstFlights++;
                    }
                    if (recipe.Boundary != null)
                    {
                        // Integer arithmetic sets the start: at rate 30, 4 * 30 / 10 is 12, so
                        // quiet sampling begins at frame 12 (0.4 seconds).
                        if (recipe.Boundary == "quiet_start" && plan.Segment == 0 && frame >= 4 * rate / 10)
                        {
                            if (visible && render.TryGetValue("motion_mode", out var motion) && (string)motion == "quiet")
                                quietPreludeSampled = true;
                            if (AnimationLightstormOwnerBridge019.Requested)
                                Check(visible, "Owner019 quiet-start precursor genuinely acquires quiet W after real Basic input");
                            // At rate 30 this is frame 35, the last sample before 1.2 seconds,
                            // when the Basic action must have fully recovered before movement
                            // starts.
                            if (frame == 12 * rate / 10 - 1)
                            {
                                quietPreludeRecovered = !(bool)DiagField(DiagField(hero, "pending"), "active") &&
                                    hero.attackAnim <= 0f && !hero.Busy;
                                Check(quietPreludeRecovered, "Owner019 quiet-start Basic naturally recovers before movement begins");
                                if (AnimationLightstormOwnerBridge019.Requested)
                                    Check(quietPreludeSampled &&
                                        render.TryGetValue("motion_mode", out var movement) &&
                                        (string)movement == "quiet",
                                        "Owner019 actual quiet owner is sampled before unsupported moving start");
                            }
                        }
                        // The unsupported transition is detected from real movement in segment 1:
                        // leftward for quiet_start, rightward for reversal, and any vertical step
                        // for off_axis. Once set, the flag stays true, so every later frame must
                        // show the baseline.
                        if ((recipe.Boundary == "quiet_start" && plan.Segment == 1 && moved.x < -0.001f) ||
                            (recipe.Boundary == "reversal" && plan.Segment == 1 && moved.x > 0.001f) ||
                            (recipe.Boundary == "off_axis" && plan.Segment == 1 && Math.Abs(moved.y) > 0.001f))
                            genuineUnsupported = true;
                        if (genuineUnsupported)
                        {
                            baselineAfterBoundary++;
                            Owner019CheckBaseline(render, "Owner019 actual unsupported boundary retains fresh baseline on all channels");
                        }
                    }
                    else if (AnimationLightstormOwnerBridge019.Requested)
                    {
                        // For ordinary recipes, the represented action must be visible throughout
                        // segment 0. For quiet recipes it must be visible only from 0.4 seconds
                        // on, giving the action time to start.
                        if (!recipe.ExcludedAction && plan.Segment == 0 && (recipe.Moving || frame >= 4 * rate / 10))
                            Check(visible, "Owner019 requested represented moving/quiet action scope actually visible");
                        // The excluded defensive action is checked for baseline from half a
                        // second, which is frame 15 at rate 30.
                        if (recipe.ExcludedAction && frame >= rate / 2)
                            Owner019CheckBaseline(render, "Owner019 unsupported defensive Ward retains baseline after actual input");
                        // After two seconds in the stop segment, every frame where the owner is no
                        // longer visible must show the baseline, and those frames are counted as
                        // the tail.
                        if (recipe.Moving && plan.Segment == 1 && frame >= 2 * rate && !visible)
                        {
                            baselineTail++;
                            Owner019CheckBaseline(render, "Owner019 finite stop tail retains fresh baseline on all channels");
                        }
                    }
                    var observation = DiagObservation();
                    observation["owner019_render"] = render;
                    // The events are copied because the shared list is cleared at the start of the
                    // next sample.
                    observation["owner019_events"] = new List<object>(owner019Events);
                    observation["owner019_input"] = new Dictionary<string, object>
                    {
                        ["before"] = owner019InputBefore,
                        ["after_automatic"] = owner019InputAfter,
                        ["after_Game_EOF"] = Owner019InputSnapshot("after_actual_Game_Update_EOF")
                    };
                    observation["owner019_fixture"] = new Dictionary<string, object>
                    {
                        ["segment"] = plan.Segment,
                        ["input_pulse"] = plan.Pulse,
                        ["commanded_move"] = DiagVector(plan.Move),
                        ["root_before"] = DiagVector(before),
                        ["root_after"] = DiagVector(hero.Position),
                        ["actual_physical_delta"] = DiagVector(moved),
                        ["input_time_seconds"] = frame / (double)rate,
                        ["simulation_time_seconds"] = (frame + 1) / (double)rate,
                        ["input_updates"] = owner019InputUpdates,
                        ["boundary_genuinely_crossed"] = genuineUnsupported,
                        ["semantic_slot"] = recipe.Boundary == null ? recipe.Slot : null,
                        ["pending"] = Staff012Physical(DiagField(hero, "pending"), null,
                            new[] { "active", "slot", "coreIndex", "direction", "target", "power", "critical" }),
                        ["actual_physical"] = Staff012PhysicalFrame(),
                        ["rng"] = Staff012Random()
                    };
                    // Simulation time is one frame ahead of input time: frame 0 at rate 30 gives
                    // input 0 and simulation 0.0333.
                    observation["simulation_time_seconds"] = (frame + 1) / (double)rate;
                    // Frame numbers are padded to four digits, so frame 7 is photographed as
                    // frame_0007.jpg. Its hash is read from the output folder after DiagShot has
                    // written it.
                    observation["image"] = "angela/" + diagScenario + "/frame_" + frame.ToString("0000") + ".jpg";
                    observation["image_sha256"] = DiagFileHash(Path.Combine(OutDir(), (string)observation["image"]));
                    diagFrames.WriteLine(Json.Write(observation));
                }
                // When the loop ends, no pending action, attack animation or busy state may
                // remain, so the action finished within the recipe's time.
                Check(!(bool)DiagField(DiagField(hero, "pending"), "active") && hero.attackAnim <= 0f && !hero.Busy,
                    "Owner019 natural finite action/neutral recovery");
                if (recipe.Boundary == null)
                {
                    // Exactly one release is allowed; a second would mean a held input repeated
                    // the action or a timer restarted.
                    Check(releases == 1, "Owner019 one genuine represented offensive release, no hold repeat or timer reset");
                    if (recipe.ExcludedAction) Check(firstFlights == 0, "Owner019 learned Ice Ward does not invent an offensive projectile");
                    if (recipe.Projectile) Check(firstFlights > 0, "Owner019 projectile route has genuine first flight");
                    if (recipe.Moving) Check(positiveW > 0, "Owner019 genuine positive postcollision W travel");
                    if (AnimationLightstormOwnerBridge019.Requested)
                    {
                        if (!recipe.ExcludedAction)
                            Check(visibleSamples > 0, "Owner019 requested offensive route applied to photographed samples");
                        if (recipe.ExcludedAction)
                            Check(!hero.LightstormOwner019Visible, "Owner019 defensive Ward ends on baseline");
                        else if (recipe.Moving)
                            Check(baselineTail > 0 && !hero.LightstormOwner019Visible, "Owner019 finite source stop returns baseline without automatic RT reload");
                        else
                            Check(hero.LightstormOwner019Visible,
                                "Owner019 deliberate quiet W owner remains quiet after real recovery");
                    }
                }
                else
                {
                    // A boundary recipe is valid only if the unsupported motion actually happened
                    // and at least one photographed frame after it showed the baseline.
                    Check(genuineUnsupported && baselineAfterBoundary > 0,
                        "Owner019 unsupported transition really occurs and has photographed baseline tail");
                    if (recipe.Boundary == "quiet_start")
                    {
                        Check(releases == 1 && firstFlights > 0 && quietPreludeRecovered,
                            "Owner019 quiet-start has one genuine Basic release/flight and natural recovery before moving");
                        if (AnimationLightstormOwnerBridge019.Requested)
                            Check(quietPreludeSampled,
                                "Owner019 requested quiet-start actually sampled quiet ownership before unsupported transition");
                    }
                }
                // The counters are written into the receipt after the checks, so a failed check
                // still leaves the observed values in the summary.
                receipt["quiet_start_actual_quiet_owner_sampled"] = quietPreludeSampled;
                receipt["quiet_start_natural_recovery_before_move"] = quietPreludeRecovered;
                receipt["actual_releases"] = releases; receipt["actual_first_flights"] = firstFlights;
                receipt["actual_positive_W_frames"] = positiveW;
                receipt["candidate_visible_samples"] = visibleSamples;
                receipt["actual_unsupported_boundary"] = genuineUnsupported;
                receipt["fresh_baseline_boundary_tail"] = baselineAfterBoundary;
                receipt["finite_stop_baseline_tail"] = baselineTail;
                receipt["final_root"] = DiagVector(hero.Position);
                receipt["final_render"] = Owner019RenderSnapshot();
                receipt["rng_after"] = Staff012Random();
                receipt["camera_trauma_at_tail"] = trauma;
                receipt["test_save_dirty_at_tail"] = saveDirty;
                // This value is true before teardown only if no surface was captured or the
                // texture was already gone.
                receipt["retained_surface_destroyed_before_teardown"] = retainedSurface == null;
                owner019FixtureActive = false;
                Controls.Bot = null; autoAim = null;
                // Teardown goes through the ordinary ClearLevel path, then waits one frame before
                // the retained texture is checked again.
                ClearLevel(); companion = null;
                yield return null;
                receipt["ordinary_scene_teardown_surface_destroyed"] = retainedSurface == null;
                if (AnimationLightstormOwnerBridge019.Requested && visibleSamples > 0)
                    Check(retainedSurface == null, "Owner019 ordinary actor destruction disposes the retained native surface");
                receipt["quit_limit"] = "Actual process quit follows common report. This observes ordinary actor/scene teardown; it does not sample a callback after process exit.";
            }
            finally
            {
                // The callbacks are removed first so they cannot fire while the devices are being
                // removed.
                InputSystem.onBeforeUpdate -= Owner019BeforeInput;
                InputSystem.onAfterUpdate -= Owner019AfterInput;
                owner019FixtureActive = false;
                // The nested finally restores the background policy even if removing or
                // reselecting a device throws.
                try
                {
                    // Each device is removed only if it is still added, so a device that is
                    // already gone is not removed twice.
                    if (owner019Keyboard != null && owner019Keyboard.added) InputSystem.RemoveDevice(owner019Keyboard);
                    if (owner019Mouse != null && owner019Mouse.added) InputSystem.RemoveDevice(owner019Mouse);
                    owner019Keyboard = null; owner019Mouse = null; autoAim = null;
                    owner019Launches.Clear();
                    // The devices that were current before the run are made current again, so
                    // later code reading Keyboard.current or Mouse.current gets them back.
                    if (priorKeyboard != null && priorKeyboard.added) priorKeyboard.MakeCurrent();
                    if (priorMouse != null && priorMouse.added) priorMouse.MakeCurrent();
                }
                finally
                {
                    inputSettings.backgroundBehavior = priorBackground;
                    receipt["input_policy_background_after"] = inputSettings.backgroundBehavior.ToString();
                    // The restored flag and the after value are written on every exit path, which
                    // gives each receipt a final policy state.
                    receipt["input_policy_restored"] = inputSettings.backgroundBehavior == priorBackground;
                    Check(inputSettings.backgroundBehavior == priorBackground,
                        "Owner019 isolated virtual-input focus policy restored");
                }
            }
        }

        /// <summary>
        /// Reads a non-public instance field of Actor by name. A missing field leaves GetField
        /// returning null and the call then throws, and a wrong T throws on the cast.
        /// </summary>
        private static T MotionGet<T>(Actor actor, string field) =>
            (T)typeof(Actor).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(actor);
        private static void MotionSet(Actor actor, string field, object value) =>
            typeof(Actor).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(actor, value);
        /// <summary>
        /// Calls the non-public TrackTravel through reflection, so any exception it raises arrives
        /// wrapped in a TargetInvocationException.
        /// </summary>
        private static void MotionTravel(Actor actor, Vector2 displacement, float dt) =>
            typeof(Actor).GetMethod("TrackTravel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(actor, new object[] { displacement, dt });
        /// <summary>
        /// Passes when the value is within the tolerance, 0.001 by default. The label includes both
        /// numbers, so a failure shows the actual value against the expected one.
        /// </summary>
        private void MotionNear(float value, float expected, string label, float tolerance = 0.001f) =>
            Check(Mathf.Abs(value - expected) <= tolerance, label + " actual=" + value + " expected=" + expected);
        private void MotionGuard(System.Action action, string label)
        {
            // InnerException is reported when present, so a failure inside a reflected call shows
            // its real cause instead of the reflection wrapper.
            try { action(); } catch (System.Exception exception) { Check(false, label + " exception " + (exception.InnerException ?? exception)); }
        }
        private void MotionCaptureUiRefresh2955()
        {
            // labels.Refresh runs with the mode forced to Play, and the finally block restores the
            // saved mode even if the refresh throws. ForceUpdateCanvases then applies the layout
            // before a capture.
            var saved = mode;
            hud.Refresh();
            try { mode = GameMode.Play; labels.Refresh(0f); }
            finally { mode = saved; }
            Canvas.ForceUpdateCanvases();
        }
        private void MotionOneVisiblePose(Actor actor, string label)
        {
            // One visible pose means the spare blend renderer is absent or disabled and its alpha
            // is 0 within 0.001, so no second, fading copy of the body is drawn.
            var spare = MotionGet<SpriteRenderer>(actor, "blend");
            Check(spare == null || !spare.enabled, label + " no incompatible full-pose dissolve");
            MotionNear(MotionGet<float>(actor, "blendAlpha"), 0f, label + " no transparent pose substitute");
        }
    }
}
