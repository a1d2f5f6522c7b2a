/*
 * Runs diagnostic passes inside the game: a timed performance capture, a per-frame screenshot and
 * observation writer, a search for a clear spot to stage the companion's bite scene, and a
 * per-sample reading of that scene's state. DiagPerformance warms up for 30 frames, then records
 * wall-clock deltas, FrameTimingManager samples and memory for four real seconds, and appends one
 * record to diagPhases. DiagShot renders a preview into a temporary texture, saves it as a JPG
 * under OutDir and writes one JSON line to diagFrames. DiagBitsyClearOrigin scans the world grid
 * and fills diagBitsyClearSceneSelection. DiagBitsyClearState compares against
 * diagBitsyClearPreviousRoot from the previous call, so its samples must be taken in frame order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that yields once per frame. If DiagSetup leaves hero null, it stops without
        /// adding any phase record or log line.
        /// </summary>
        private IEnumerator DiagPerformance(string kind, string scenario)
        {
            // Uncapped observational timing. Resources, enemies and camera are
            // not reset after warm-up.
            Time.captureFramerate = 0;
            // The crowded flag passed to setup is true only for the "crowded" and
            // "cyclone_crowded" scenarios.
            yield return DiagSetup(kind, scenario, scenario == "crowded" || scenario == "cyclone_crowded");
            if (hero == null)
            {
                yield break;
            }
            // Warm-up input clock is the fraction i/30, running from 0 to 29/30. For example, i =
            // 15 gives 0.5. These frames are not measured.
            for (int i = 0; i < 30; i++)
            {
                DiagInput(scenario, (double)i / 30.0);
                yield return null;
            }
            // All five lists hold milliseconds. Each FrameTiming metric is filtered on its own, so
            // the lists can end up with different lengths.
            List<double> deltas = new List<double>();
            List<double> cpu = new List<double>();
            List<double> gpu = new List<double>();
            List<double> main = new List<double>();
            List<double> render = new List<double>();
            // Snapshot taken after warm-up so it pairs with memory_after at the end of the window.
            Dictionary<string, object> memoryBefore = DiagMemory();
            long sampledPeak = 0;
            double start = Time.realtimeSinceStartupAsDouble;
            // The window is a fixed four real seconds, so the number of frames collected depends
            // on the achieved frame rate.
            double finish = start + 4.0;
            ulong lastTimestamp = 0;
            bool frameTimingAvailable = true;
            string frameTimingError = null;
            while (Time.realtimeSinceStartupAsDouble < finish)
            {
                double elapsed = Time.realtimeSinceStartupAsDouble - start;
                // In this phase the input clock is elapsed real seconds, not the warm-up fraction.
                DiagInput(scenario, elapsed);
                if (scenario == "quiet_walk_W")
                {
                    // Alternate west and east each second.
                    diagBot.move = (((int)elapsed) % 2 == 0) ? Vector2.left : Vector2.right;
                }
                yield return null;
                // Checked after the yield so the frame's normal update has already processed the
                // held Core input.
                if (scenario == "cyclone_crowded")
                {
                    Check(hero.WhirlwindChanneling, "live-clock Cyclone profile actually retains held Core");
                }
                // CaptureFrameTimings/GPU timestamp polling is itself not zero
                // overhead; wall time remains the primary observed-frame metric.
                if (Time.unscaledDeltaTime > 0f)
                {
                    // Seconds are converted to milliseconds. For example, 0.0167 becomes 16.7.
                    deltas.Add(Time.unscaledDeltaTime * 1000.0);
                }
                // Driven by the count of recorded deltas, so memory is read at counts 30, 60 and
                // so on. Only the running maximum is kept.
                if (deltas.Count % 30 == 0)
                {
                    sampledPeak = Math.Max(sampledPeak, UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong());
                }
                // After the first exception, frame timing is disabled for the rest of the window
                // and only that first error message is kept.
                if (frameTimingAvailable)
                {
                    try
                    {
                        FrameTimingManager.CaptureFrameTimings();
                        // Reads element 0 of the diagTimings field, so that array needs at least
                        // one slot.
                        if (FrameTimingManager.GetLatestTimings(1, diagTimings) > 0)
                        {
                            FrameTiming sample = diagTimings[0];
                            // A zero timestamp means there is no valid sample. A timestamp equal
                            // to the last one means the API returned the same frame again, which
                            // is not counted twice.
                            if (sample.frameStartTimestamp != 0 && sample.frameStartTimestamp != lastTimestamp)
                            {
                                lastTimestamp = sample.frameStartTimestamp;
                                // Each metric is added only when positive. For example, on a
                                // platform with no GPU timing the gpu list stays empty while the
                                // wall deltas still fill.
                                if (sample.cpuFrameTime > 0.0)
                                {
                                    cpu.Add(sample.cpuFrameTime);
                                }
                                if (sample.gpuFrameTime > 0.0)
                                {
                                    gpu.Add(sample.gpuFrameTime);
                                }
                                if (sample.cpuMainThreadFrameTime > 0.0)
                                {
                                    main.Add(sample.cpuMainThreadFrameTime);
                                }
                                if (sample.cpuRenderThreadFrameTime > 0.0)
                                {
                                    render.Add(sample.cpuRenderThreadFrameTime);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        frameTimingAvailable = false;
                        frameTimingError = e.GetType().Name + ": " + e.Message;
                    }
                }
            }
            // Measured after the loop, so it runs slightly past 4.0 s because the last frame
            // overruns the deadline.
            double realElapsed = Time.realtimeSinceStartupAsDouble - start;
            // Releases the bot's move, attack and held Core inputs so the next diagnostic phase
            // does not inherit them.
            diagBot.move = Vector2.zero;
            diagBot.attack = false;
            diagBot.held.Remove(Act.Core);
            // Observed rate is frames divided by real seconds. For example, 240 frames over 4.01 s
            // gives about 59.85. The text fields record what the measurement does and does not
            // cover.
            diagPhases.Add(new Dictionary<string, object> {
                {"hero", kind}, {"scenario", scenario}, {"phase", "performance"},
                {"capture_framerate", Time.captureFramerate},
                {"frames", deltas.Count}, {"warmup_frames", 30},
                {"warmup_limit", "Thirty ordinary frames with prescribed i/30 input clock, not four seconds; matches the existing baseline recipe"},
                {"measured_realtime_seconds", realElapsed},
                {"observed_frames_per_second", deltas.Count / realElapsed},
                {"wall_frame_ms", DiagStats(deltas)},
                {"cpu_total_frame_ms", DiagStats(cpu)},
                {"cpu_main_thread_ms", DiagStats(main)},
                {"cpu_render_thread_ms", DiagStats(render)},
                {"gpu_frame_ms", DiagStats(gpu)},
                {"frame_timing_error", frameTimingError},
                {"cpu_gpu_availability", "null when API returns no valid nonzero timestamp/sample; wall-frame time is not CPU work"},
                {"memory_before", memoryBefore}, {"memory_after", DiagMemory()},
                {"sampled_allocated_memory_peak_bytes", DiagAvailable(sampledPeak)},
                {"memory_sampling", "allocated bytes sampled once per30 measured frames; not a complete peak/resident-GPU measurement"},
                {"target_frame_rate", Application.targetFrameRate},
                {"vsync", QualitySettings.vSyncCount},
                {"enemies_at_end", Enemies().Count},
                {"origin", DiagVector(diagOrigin)},
                {"movement_policy", scenario == "cyclone_crowded" ? "held Core; first two seconds west then east at45% stick; normal release at four seconds; no resource resets" : "one-second west gait/east return during performance; fixed30Hz quiet capture travels west continuously"},
                {"exclusions", "no ReadPixels, explicit RenderPreview, image encoding, screenshot I/O or frame-JSON logging in this phase; normal Game.Update rendering/simulation only"}
            });
            // Realtime is formatted with the invariant culture to three decimals, so the log line
            // does not vary with the machine's locale.
            Log("ANIMATION_DIAGNOSTIC_PERF " + kind + " " + scenario + " frames=" + deltas.Count.ToString() + " realtime=" + realElapsed.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Waits for end of frame, renders the preview into a screen-sized temporary texture, and
        /// reads it back into an RGB24 image.
        /// </summary>
        private IEnumerator DiagShot()
        {
            yield return new WaitForEndOfFrame();
            RenderTexture shot = RenderTexture.GetTemporary(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            Texture2D image = null;
            // The finally block restores this active target, releases the temporary texture and
            // destroys the image, even when a step in the try throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                presentation.RenderPreview(shot);
                RenderTexture.active = shot;
                image = new Texture2D(shot.width, shot.height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, shot.width, shot.height), 0, 0);
                image.Apply();
                // Only frame 0 is checked. It samples every 97th pixel's red channel, and a spread
                // above 10 passes. An all-black frame gives min = max = 0 and fails.
                if (diagFrame == 0)
                {
                    Color32[] diagnosticPixels = image.GetPixels32();
                    int diagnosticMin = 255, diagnosticMax = 0;
                    for (int i = 0; i < diagnosticPixels.Length; i += 97)
                    {
                        diagnosticMin = Math.Min(diagnosticMin, diagnosticPixels[i].r);
                        diagnosticMax = Math.Max(diagnosticMax, diagnosticPixels[i].r);
                    }
                    Check(diagnosticMax - diagnosticMin > 10, "animation diagnostic renders scene: " + diagHero + "/" + diagScenario);
                }
                // JPG quality is 92. Frame 7 is written as hero/scenario/frame_0007.jpg relative
                // to OutDir.
                byte[] jpg = image.EncodeToJPG(92);
                string relative = diagHero + "/" + diagScenario + "/frame_" + diagFrame.ToString("0000") + ".jpg";
                string path = Path.Combine(OutDir(), relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, jpg);
                // The companion pose gate runs only for the two bite scenarios and only when
                // diagCompanion005Gate exists.
                if (diagScenario == "bitsy_bite_W" || diagScenario == "bitsy_clear_bite_W")
                {
                    if (diagCompanion005Gate != null)
                    {
                        // With no companion, both art and bite default, so both match flags below
                        // come out false.
                        SpriteRenderer companionArt = companion != null ? DiagField(companion, "art") as SpriteRenderer : null;
                        float companionBite = companion != null ? Convert.ToSingle(DiagField(companion, "biteTime")) : 0f;
                        // Pose matches only when sampling the bite_W clip at the current bite time
                        // succeeds and yields the exact sprite being shown.
                        bool companionPoseMatches = companionArt != null && AnimationCompanionPreview005.TrySample(companion, "bite_W", companionBite, out Sprite expectedCompanionPose, out int companionPoseNumber) && companionArt.sprite == expectedCompanionPose;
                        // A squared magnitude below 1e-6 means the art sits within 0.001 units of
                        // its local origin.
                        bool companionAtRegisteredRest = companionArt != null && companionArt.transform.localPosition.sqrMagnitude < 0.000001f;
                        var anomalies = diagCompanion005Gate.Observe(AnimationCompanionPreview005.Requested, AnimationCompanionPreview005.Applied, Time.frameCount, AnimationCompanionPreview005.Diagnostic(companion), companionPoseMatches, companionAtRegisteredRest, relative);
                        // Each anomaly the gate returns becomes one failed check that names the
                        // image file.
                        foreach (string anomaly in anomalies)
                        {
                            Check(false, "Bitsy005 " + anomaly + " image=" + relative);
                        }
                    }
                }
                // One JSON line per frame, linking the observation to its image path and a hash of
                // the exact JPG bytes written.
                Dictionary<string, object> observation = DiagObservation();
                observation["image"] = relative;
                observation["image_sha256"] = DiagHash(jpg);
                diagFrames.WriteLine(Json.Write(observation));
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(shot);
                if (image != null) Destroy(image);
            }
        }

        /// <summary>
        /// Projects only the min and max corners through the camera and drops z. The rectangle
        /// counts as inside only if both corners fall within 0 to 1 on each axis.
        /// </summary>
        private Dictionary<string, object> DiagBounds(Bounds bounds)
        {
            Vector3 small = cam.WorldToViewportPoint(bounds.min);
            Vector3 large = cam.WorldToViewportPoint(bounds.max);
            return new Dictionary<string, object> {
                {"world_min", DiagVector((Vector2)bounds.min)}, {"world_max", DiagVector((Vector2)bounds.max)},
                {"viewport_min", DiagVector((Vector2)small)}, {"viewport_max", DiagVector((Vector2)large)},
                {"entire_rect_in_viewport", small.x >= 0f && small.y >= 0f && large.x <= 1f && large.y <= 1f}
            };
        }

        // Painted bounds use the renderer bounds relative to the owner root;
        // anatomy is not cropped from pixels.
        private static Game.BitsyClearSceneBounds.Box DiagClearBox(Bounds bounds, Vector2 root)
        {
            // Shifts the box so it is relative to the root. For example, a min of (110, 40) with
            // root (100, 30) becomes (10, 10).
            return new Game.BitsyClearSceneBounds.Box(bounds.min.x - root.x, bounds.min.y - root.y, bounds.max.x - root.x, bounds.max.y - root.y);
        }

        /// <summary>
        /// Serialises a box as world_min and world_max pairs for the JSON record.
        /// </summary>
        private static Dictionary<string, object> DiagClearBoxRecord(Game.BitsyClearSceneBounds.Box bounds)
        {
            return new Dictionary<string, object> { { "world_min", new List<object> { bounds.MinX, bounds.MinY } }, { "world_max", new List<object> { bounds.MaxX, bounds.MaxY } } };
        }

        /// <summary>
        /// Returns true and sets dog to the first grid point that passes every test. Otherwise it
        /// returns false and dog stays zero.
        /// </summary>
        private bool DiagBitsyClearOrigin(out Vector2 dog)
        {
            dog = Vector2.zero;
            List<Game.BitsyClearSceneBounds.Box> worldSprites = new List<Game.BitsyClearSceneBounds.Box>();
            List<object> worldSpriteRecords = new List<object>();
            int separateLightBufferSprites = 0;
            // Includes inactive children, then filters out disabled, inactive or sprite-less
            // renderers by hand.
            foreach (SpriteRenderer sprite in world.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sprite == null || !sprite.enabled || !sprite.gameObject.activeInHierarchy || sprite.sprite == null) continue;
                // Light-buffer sprites (layer 8) are counted but not treated as
                // world blockers.
                if (sprite.gameObject.layer == Lights.Layer)
                {
                    separateLightBufferSprites++;
                    continue;
                }
                // World sprite boxes use a zero root, so they stay in absolute world coordinates.
                Game.BitsyClearSceneBounds.Box box = DiagClearBox(sprite.bounds, Vector2.zero);
                worldSprites.Add(box);
                Dictionary<string, object> record = DiagClearBoxRecord(box);
                record["name"] = sprite.name;
                record["parent"] = sprite.transform.parent != null ? sprite.transform.parent.name : null;
                record["sprite_texture"] = sprite.sprite.texture != null ? sprite.sprite.texture.name : null;
                record["layer"] = sprite.gameObject.layer;
                record["sort_order_observed_not_filter"] = sprite.sortingOrder;
                record["alpha_observed_not_filter"] = sprite.color.a;
                worldSpriteRecords.Add(record);
            }

            // If the companion art or its sprite is missing, the method returns before
            // diagBitsyClearSceneSelection is assigned.
            SpriteRenderer companionRenderer = DiagField(companion, "art") as SpriteRenderer;
            if (companionRenderer == null || companionRenderer.sprite == null)
            {
                return false;
            }
            // Dog box is relative to the companion root, then padded by 5.0 in x and 5.6 in y to
            // form the route box.
            Game.BitsyClearSceneBounds.Box dogPainted = DiagClearBox(companionRenderer.bounds, companion.transform.position);
            Game.BitsyClearSceneBounds.Box dogRoute = new Game.BitsyClearSceneBounds.Box(dogPainted.MinX - 5.0, dogPainted.MinY - 5.6, dogPainted.MaxX + 5.0, dogPainted.MaxY + 5.6);
            // The hero's visual bounds relative to the hero position. This box is later placed at
            // the candidate target.
            Game.BitsyClearSceneBounds.Box companionBlocker = DiagClearBox(hero.VisualBounds, hero.Position);

            // Union of every wolf catalog frame's bounds at 1.1x the set scale.
            SpriteSet wolf = SpriteLibrary.Get(GameData.Profile("wolf").sprite);
            bool wolfSeen = false;
            double wolfMinX = 0, wolfMinY = 0, wolfMaxX = 0, wolfMaxY = 0;
            int wolfFrames = 0;
            foreach (Clip clip in wolf.clips.Values)
            {
                foreach (Sprite frame in clip.frames)
                {
                    // Any null frame or non-positive pixels-per-unit aborts the whole search with
                    // false, again before the selection record is built.
                    if (frame == null || frame.pixelsPerUnit <= 0f) return false;
                    Bounds bounds = frame.bounds;
                    // Each frame's bounds are scaled by the set scale times 1.1 before joining the
                    // union.
                    double scale = wolf.scale * 1.1;
                    double x0 = bounds.min.x * scale, y0 = bounds.min.y * scale;
                    double x1 = bounds.max.x * scale, y1 = bounds.max.y * scale;
                    if (!wolfSeen)
                    {
                        wolfMinX = x0; wolfMinY = y0; wolfMaxX = x1; wolfMaxY = y1; wolfSeen = true;
                    }
                    else
                    {
                        wolfMinX = Math.Min(wolfMinX, x0); wolfMinY = Math.Min(wolfMinY, y0);
                        wolfMaxX = Math.Max(wolfMaxX, x1); wolfMaxY = Math.Max(wolfMaxY, y1);
                    }
                    wolfFrames++;
                }
            }
            // An empty wolf catalog leaves nothing to block, and the search fails.
            if (!wolfSeen) return false;
            // Small scenario margin.
            double marginX = Math.Max(Math.Abs(wolfMinX), Math.Abs(wolfMaxX)) * 0.062 + 4.0;
            double marginY = Math.Max(Math.Abs(wolfMinY), Math.Abs(wolfMaxY)) * 0.062 + 4.0;
            Game.BitsyClearSceneBounds.Box wolfBlocker = new Game.BitsyClearSceneBounds.Box(wolfMinX - marginX, wolfMinY - marginY, wolfMaxX + marginX, wolfMaxY + marginY);

            int considered = 0, geometryRejected = 0, worldRejected = 0;
            // Starts as "no_clear_origin". Only a successful candidate changes the status.
            diagBitsyClearSceneSelection = new Dictionary<string, object> {
                {"status", "no_clear_origin"},
                {"enabled_world_sprite_count", worldSprites.Count},
                {"separate_light_buffer_sprites_excluded", separateLightBufferSprites},
                {"world_sprite_bounds_snapshot", worldSpriteRecords},
                {"dog_relative_painted_bounds", DiagClearBoxRecord(dogRoute)},
                {"wolf_relative_all_catalog_painted_bounds", DiagClearBoxRecord(wolfBlocker)},
                {"wolf_catalog_frame_count", wolfFrames},
                {"scope", "Initial selection only. Conservative World-owned enabled sprite rectangles; alpha/fade/sort ignored. Mesh occlusion and original visible anatomy still require actual screenshots."}
            };
            // Steps by 2 from cell 6 up to six cells short of each edge, z-major, so the first
            // passing cell in that order wins. A width of 20 tries x = 6, 8, 10, 12.
            for (int zi = 6; zi < world.depth - 6; zi += 2)
            {
                for (int xi = 6; xi < world.width - 6; xi += 2)
                {
                    considered++;
                    // Offsets from the dog: target (0, 150), current (-180, 65), pre-face (-42,
                    // 22), approach (58, 186).
                    Vector2 candidateDog = Iso.World(xi, zi);
                    Vector2 candidateTarget = candidateDog + new Vector2(0f, 150f);
                    Vector2 candidateCurrent = candidateDog + new Vector2(-180f, 65f);
                    Vector2 candidatePreFace = candidateDog - new Vector2(42f, -22f);
                    Vector2 candidateApproach = candidateTarget + new Vector2(58f, 36f);
                    // Collision, traversal and sight tests short-circuit. The first failure counts
                    // the cell as a geometry rejection.
                    if (!world.BodyClear(candidateTarget, hero.radius) || !world.BodyClear(candidateDog, 10f)
                        || !world.BodyClear(candidateCurrent, 16f) || !world.BodyClear(candidatePreFace, 10f)
                        || !world.CanTraverse(candidatePreFace, candidateDog, 10f)
                        || !world.CanTraverse(candidateDog, candidateCurrent, 10f)
                        || !world.CanTraverse(candidateDog, candidateApproach, 10f)
                        || !world.CanTraverse(candidateApproach, candidateCurrent, 10f)
                        || !world.ClearSight(candidateTarget, candidateCurrent)
                        || !world.ClearSight(candidateDog, candidateCurrent))
                    {
                        geometryRejected++;
                        continue;
                    }

                    // Five boxes built by Sweep: three dog route legs, the wolf box at the current
                    // point, and the hero box at the target. The last two use equal start and end
                    // points.
                    Game.BitsyClearSceneBounds.Box[] corridor = {
                        Game.BitsyClearSceneBounds.Sweep(dogRoute, candidateDog.x, candidateDog.y, candidateCurrent.x, candidateCurrent.y),
                        Game.BitsyClearSceneBounds.Sweep(dogRoute, candidateDog.x, candidateDog.y, candidateApproach.x, candidateApproach.y),
                        Game.BitsyClearSceneBounds.Sweep(dogRoute, candidateApproach.x, candidateApproach.y, candidateCurrent.x, candidateCurrent.y),
                        Game.BitsyClearSceneBounds.Sweep(wolfBlocker, candidateCurrent.x, candidateCurrent.y, candidateCurrent.x, candidateCurrent.y),
                        Game.BitsyClearSceneBounds.Sweep(companionBlocker, candidateTarget.x, candidateTarget.y, candidateTarget.x, candidateTarget.y)
                    };
                    bool blockedBySceneRect = false;
                    // Stops at the first world sprite that overlaps any corridor box.
                    foreach (Game.BitsyClearSceneBounds.Box worldSprite in worldSprites)
                    {
                        if (Game.BitsyClearSceneBounds.AnyOverlap(corridor, worldSprite))
                        {
                            blockedBySceneRect = true;
                            break;
                        }
                    }
                    if (blockedBySceneRect)
                    {
                        worldRejected++;
                        continue;
                    }
                    // On success the chosen root, the corridor boxes and the rejection counts are
                    // written into the selection record.
                    dog = candidateDog;
                    diagBitsyClearSceneSelection["status"] = "painted_corridor_selected";
                    diagBitsyClearSceneSelection["selected_dog_root"] = DiagVector(candidateDog);
                    List<object> selectedSweeps = new List<object>();
                    foreach (Game.BitsyClearSceneBounds.Box sweep in corridor) selectedSweeps.Add(DiagClearBoxRecord(sweep));
                    diagBitsyClearSceneSelection["selected_painted_route_bounds"] = selectedSweeps;
                    diagBitsyClearSceneSelection["candidates_considered"] = considered;
                    diagBitsyClearSceneSelection["collision_sight_rejected"] = geometryRejected;
                    diagBitsyClearSceneSelection["world_sprite_rejected"] = worldRejected;
                    return true;
                }
            }
            // Counts are recorded on failure too, so a failed search still shows how many cells
            // each test rejected.
            diagBitsyClearSceneSelection["candidates_considered"] = considered;
            diagBitsyClearSceneSelection["collision_sight_rejected"] = geometryRejected;
            diagBitsyClearSceneSelection["world_sprite_rejected"] = worldRejected;
            return false;
        }

        /// <summary>
        /// Reads companion fields by name through DiagField, runs the scene checks, and returns a
        /// record. It measures travel against the root saved by the previous call.
        /// </summary>
        private Dictionary<string, object> DiagBitsyClearState()
        {
            SpriteRenderer dogRenderer = DiagField(companion, "art") as SpriteRenderer;
            SpriteRenderer targetRenderer = DiagField(diagBitsyClearTarget, "body") as SpriteRenderer;
            Foe acquired = DiagField(companion, "target") as Foe;
            Vector2 dogRoot = companion.transform.position;
            // Root travel since the last sample. Below 0.001 counts as stationary in the checks
            // below.
            float travel = Vector2.Distance(diagBitsyClearPreviousRoot, dogRoot);
            int direction = Convert.ToInt32(DiagField(companion, "direction"));
            float bite = Convert.ToSingle(DiagField(companion, "biteTime"));
            Dictionary<string, object> hardDiagnostic = AnimationCompanionPreview005.Diagnostic(companion);
            // Drills into the diagnostic's "rendered" dictionary. A missing node or a non-bool
            // value leaves windupCross false.
            Dictionary<string, object> rendered = hardDiagnostic != null && hardDiagnostic.TryGetValue("rendered", out object renderedNode) ? renderedNode as Dictionary<string, object> : null;
            bool windupCross = rendered != null && rendered.TryGetValue("windup_cross_this_frame", out object windupNode) && windupNode is bool windup && windup;
            bool acquiredExactTarget = acquired == diagBitsyClearTarget;
            Check(dogRenderer != null && targetRenderer != null && dogRenderer.enabled && targetRenderer.enabled,
                "Bitsy clear keeps actual dog and target renderers enabled");
            // Direction must be W only while the companion has acquired the prescribed target.
            if (acquiredExactTarget)
            {
                Check(Dirs.Names[direction] == "W", "Bitsy clear actual acquired approach/bite stays stable W");
            }
            if (bite > 0f)
            {
                Check(travel < 0.001f, "Bitsy clear actual bite root ceases physical travel");
            }
            string actionName = DiagField(companion, "lastAction") as string;
            // Builds the sample key from the last action and direction, for example "bite_W", and
            // requires the exact shown sprite.
            bool actualPoseMatchesSample = AnimationCompanionPreview005.TrySample(companion, actionName + "_" + Dirs.Names[direction], bite, out Sprite expectedPose, out int actualPoseNumber) && dogRenderer.sprite == expectedPose;
            if (AnimationCompanionPreview005.Requested && bite > 0f)
            {
                bool expectedSourcePlacement = actualPoseMatchesSample && dogRenderer.transform.localPosition.sqrMagnitude < 0.000001f;
                Check(expectedSourcePlacement, "Bitsy clear photographed bite uses exact candidate source with authored registration");
            }
            // Contact requires the acquired prescribed target, a stationary root, and the dog
            // sorted in front of the target by a higher sortingOrder.
            if (windupCross && hardDiagnostic != null)
            {
                Check(acquiredExactTarget && travel < 0.001f && dogRenderer.sortingOrder > targetRenderer.sortingOrder,
                    "Bitsy clear genuine contact stays stationary and naturally foreground of actual small target");
            }
            var dogBounds = DiagBounds(dogRenderer.bounds);
            Check(Convert.ToBoolean(dogBounds["entire_rect_in_viewport"]), "Bitsy clear entire actual dog sprite rectangle remains in capture viewport");
            // Updated after the checks so the next call measures travel from this sample.
            diagBitsyClearPreviousRoot = dogRoot;
            // Record of roots, distances, identities, pose, sorting and viewport bounds, plus the
            // input and readiness state at this sample.
            return new Dictionary<string, object> {
                {"hero_root_world", DiagVector(hero.Position)}, {"dog_root_world", DiagVector(dogRoot)}, {"target_root_world", DiagVector(diagBitsyClearTarget.Position)},
                {"hero_to_target_world", Vector2.Distance(hero.Position, diagBitsyClearTarget.Position)}, {"dog_to_target_world", Vector2.Distance(dogRoot, diagBitsyClearTarget.Position)},
                {"actual_target_instance", acquired != null ? (object)acquired.GetEntityId().ToString() : null}, {"prescribed_target_instance", diagBitsyClearTarget.GetEntityId().ToString()},
                {"normal_target_acquired", acquiredExactTarget}, {"actual_direction", Dirs.Names[direction]}, {"actual_action", DiagField(companion, "lastAction")},
                {"actual_sprite_matches_pure_candidate_sample", actualPoseMatchesSample},
                {"actual_candidate_pose", actualPoseMatchesSample ? (object)actualPoseNumber : null},
                {"actual_facing", DiagField(companion, "facing") is Vector2 facing ? DiagVector(facing) : null},
                {"actual_root_travel_since_previous_sample_world", travel}, {"actual_windup_cross", windupCross},
                {"dog_sort_order", dogRenderer.sortingOrder}, {"target_sort_order", targetRenderer.sortingOrder},
                {"hero_bounds", DiagBounds(hero.VisualBounds)}, {"dog_bounds", dogBounds}, {"target_bounds", DiagBounds(targetRenderer.bounds)},
                {"owner_dog_rectangles_overlap", hero.VisualBounds.Intersects(dogRenderer.bounds)}, {"dog_target_rectangles_overlap", dogRenderer.bounds.Intersects(targetRenderer.bounds)},
                {"combat_ready", CombatReady}, {"actual_attack_held", Controls.Held(Act.Attack)}, {"actual_core_held", Controls.Held(Act.Core)},
                {"actual_delta_seconds", Time.deltaTime},
                {"observability_limit", "Actual source rectangle bounds/sorting/points, not alpha occlusion proof. Real small target may overlap mouth. Bite-only W art; initial diagonal chase is baseline gait, not an accepted stride/planting result."}
            };
        }
    }
}
