/*
 * Collects per-frame diagnostics for one hero and one target while darius009Active is set.
 * Presentation samples and damage events are appended to darius009Animation and darius009Damage.
 * DiagDariusDisruptionState009 then copies those lists into one end-of-frame record, together with
 * input intent, health, stagger and sprite bounds. DiagDariusDisruptionOrigin009 searches the
 * world for an origin whose padded sprite rectangles avoid World sprites and whose route passes
 * collision checks. Shared helpers read fields by name through cached reflection, hash bytes and
 * files, summarize sample lists, and flatten vectors and sprites into lists and dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// The target gets a short pose record and returns early. The hero gets the fuller
    /// Darius009Sample record. Its "entry" record is kept so that a later "sample" call can compare
    /// lifecycle counters and copy entry stagger and pause values.
    /// </summary>
    internal void DiagnosticDariusPresentation009(Actor actor, float delta, string stage, string state = null, string view = null, bool moving = false) {
        // Calls for any actor other than the hero or darius009Target are ignored, as are all calls
        // while the diagnostic is off.
        if (!darius009Active || (actor != (Actor)hero && actor != (Actor)darius009Target)) return;
        if (actor == (Actor)darius009Target) {
            // The private "body" field is read by reflection, so a missing or non-SpriteRenderer
            // field leaves body null and every body entry null.
            SpriteRenderer body = DiagField(actor, "body") as SpriteRenderer;
            darius009Animation.Add(new Dictionary<string, object> {["actor"] = "target", ["engine_frame"] = Time.frameCount,
                ["delta"] = delta, ["stage"] = stage, ["state"] = state, ["view"] = view, ["root"] = DiagVector(actor.Position),
                ["impact_pause"] = actor.impactPause, ["stagger"] = actor.stagger, ["attack_remaining"] = actor.attackAnim,
                ["body_sprite"] = body != null ? DiagSprite(body.sprite) : null, ["body_local_position"] = body != null ? DiagVector(body.transform.localPosition) : null,
                ["body_local_scale"] = body != null ? DiagVector(body.transform.localScale) : null, ["body_bounds"] = body != null ? DiagBounds(body.bounds) : null});
            // Returning here keeps target records free of entry fields and of the lifecycle checks
            // that apply only to the hero.
            return;
        }
        var record = Darius009Sample(actor, delta, stage, state, view, moving);
        // A later "entry" call overwrites this, so each "sample" is compared with the most recent
        // entry.
        if (stage == "entry") darius009Entry = record;
        if (stage == "sample") {
            // This check applies only when the preview is requested: visibility must equal the
            // expected sample candidate.
            if (AnimationDariusPreview004.Requested) Check(Convert.ToBoolean(record["candidate_visible"]) == Convert.ToBoolean(record["expected_sample_candidate"]), "Darius009 owner follows actual presentation sample, not late EOF damage");
            // Either the candidate is visible or the fallback restored the fresh baseline
            // bindings, so one of the two must hold.
            Check(Convert.ToBoolean(record["candidate_visible"]) || Convert.ToBoolean(record["fresh_baseline_bindings"]), "Darius009 sampled fallback restores all fresh baseline textures");
            object before, after;
            // The lifecycle check runs only when both the entry record and this record carry
            // candidate dictionaries with the counter; otherwise it is skipped without failing.
            if (darius009Entry != null && darius009Entry["candidate"] is Dictionary<string, object> candidate &&
                record["candidate"] is Dictionary<string, object> finalCandidate &&
                candidate.TryGetValue("lifecycle_positive_advances", out before) && finalCandidate.TryGetValue("lifecycle_positive_advances", out after)) {
                // With zero delta the counter must stay the same. With positive delta and a
                // visible candidate it must rise by exactly one: before 7 and after 8 passes,
                // after 9 fails. Positive delta with no visible candidate is not checked.
                if (delta == 0f) Check(Convert.ToInt64(before) == Convert.ToInt64(after), "Darius009 zero-delta sample cannot advance lifecycle");
                else if (Convert.ToBoolean(record["candidate_visible"])) Check(Convert.ToInt64(after) == Convert.ToInt64(before) + 1, "Darius009 positive render sample advances lifecycle exactly once");
            }
        }
        // Every hero record gets these fields, including the entry record itself. They are null
        // when no entry has been seen yet.
        record["entry_stagger"] = darius009Entry != null ? darius009Entry["stagger"] : null;
        record["entry_impact_pause"] = darius009Entry != null ? darius009Entry["impact_pause"] : null;
        darius009Animation.Add(record);
    }

    /// <summary>
    /// Logs one damage event for the hero or the target. It snapshots active projectiles and the
    /// hero's action state, because the damage hook alone does not say which projectile hit.
    /// </summary>
    internal void DiagnosticDariusDamage009(Actor actor, float amount, Vector2 origin, bool critical, string type, float before) {
        if (!darius009Active || (actor != (Actor)hero && actor != (Actor)darius009Target)) return;
        var activeProjectiles = new List<object>();
        // Null and inactive projectiles are skipped. Source, age and direction come through
        // reflection, so each is null when absent, and direction is kept only when the field holds
        // a Vector2.
        foreach (var projectile in projectiles) if (projectile != null && projectile.active) activeProjectiles.Add(new Dictionary<string, object> {
            ["instance"] = projectile.GetEntityId().ToString(), ["hostile"] = projectile.Hostile, ["position"] = DiagVector(projectile.transform.position),
            ["source"] = DiagField(projectile, "source"), ["age"] = DiagField(projectile, "age"), ["direction"] = DiagField(projectile, "direction") is Vector2 d ? DiagVector(d) : null});
        // Loss is clamped at zero, so a gain reads 0; hp before 100 and after 92 gives 8. The
        // last-sample fields cast the final darius009Animation entry to a dictionary, so that list
        // must hold only dictionaries.
        darius009Damage.Add(new Dictionary<string, object> {["engine_frame"] = Time.frameCount, ["actor"] = actor == (Actor)hero ? "hero" : "target",
            ["amount_passed_to_base"] = amount, ["type"] = type, ["critical"] = critical, ["origin"] = DiagVector(origin), ["root"] = DiagVector(actor.Position),
            ["hp_before"] = before, ["hp_after_base_before_practice_restore"] = actor.hp, ["actual_hp_loss_before_practice_restore"] = Mathf.Max(0f, before - actor.hp),
            ["stagger_after_damage"] = actor.stagger, ["impact_pause_after_damage"] = actor.impactPause, ["knock_after_damage"] = DiagVector(actor.knock),
            ["hero_basic_held_at_damage"] = Controls.Held(Act.Attack), ["hero_busy_at_damage"] = hero.Busy,
            ["hero_basic_identity_at_damage"] = hero.DariusBasicPresentation004, ["hero_action_slot_at_damage"] = DiagField(hero, "actionSlot"),
            ["hero_release_wait_at_damage"] = DiagField(hero, "releaseWait"), ["hero_attack_remaining_at_damage"] = hero.attackAnim,
            ["active_projectiles_during_damage"] = activeProjectiles, ["prescribed_attack_source"] = actor == (Actor)hero ? "initialized bleed_trooper ordinary AI projectile" : "ordinary Hero Aegis/Sheltering Strike heavy Cleave or Basic",
            ["source_limit"] = "Active projectiles and real action slot are observed; a generic TakeDamage observer alone does not identify one exact projectile contact instance.",
            ["most_recent_animation_sample_engine_frame"] = darius009Animation.Count > 0 ? ((Dictionary<string, object>) darius009Animation[darius009Animation.Count - 1])["engine_frame"] : null,
            ["most_recent_animation_sample_actor"] = darius009Animation.Count > 0 ? ((Dictionary<string, object>) darius009Animation[darius009Animation.Count - 1])["actor"] : null});
    }

    /// <summary>
    /// Reads a field by name from the runtime type or any base type. A null instance, a missing
    /// field and a field holding null all return null.
    /// </summary>
    static object DiagField(object instance, string name) {
        if (instance == null) return null;
        Type type = instance.GetType();
        // The key uses the runtime type, so a derived class and its base get separate cache
        // entries even when they resolve to the same FieldInfo.
        string key = type.FullName + ":" + name;
        if (!diagFieldCache.TryGetValue(key, out FieldInfo field)) {
            // DeclaredOnly with a walk up BaseType finds private fields declared on base classes,
            // which a single GetField would miss. The first type that declares the name wins.
            for (; type != null && field == null; type = type.BaseType) field = type.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Misses are cached as null too, so an absent field is searched for only once per
            // type.
            diagFieldCache[key] = field;
        }
        return field != null ? field.GetValue(instance) : null;
    }

    /// <summary>
    /// Returns the token after the first occurrence of flag. The fallback is used when the flag is
    /// absent, is the last token, or is followed by another "--" token; for example
    /// {"--out","--fast"} yields the fallback.
    /// </summary>
    static string DiagArg(string[] args, string flag, string fallback = "") { int i = Array.IndexOf(args, flag); return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : fallback; }
    /// <summary>
    /// The SHA-256 digest is written as 64 lowercase hex characters with BitConverter's dashes
    /// removed.
    /// </summary>
    static string DiagHash(byte[] bytes) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A missing file gives null instead of throwing.
    /// </summary>
    static string DiagFileHash(string path) => File.Exists(path) ? DiagHash(File.ReadAllBytes(path)) : null;
    /// <summary>
    /// NaN and both infinities become null; finite values are boxed unchanged.
    /// </summary>
    static object DiagFinite(double value) => double.IsNaN(value) || double.IsInfinity(value) ? null : (object)value;
    /// <summary>
    /// Zero or negative readings become null, matching the "zero is unavailable" note in
    /// DiagMemory.
    /// </summary>
    static object DiagAvailable(long value) => value > 0 ? (object)value : null;
    static List<object> DiagVector(Vector2 value) => new List<object> {value.x, value.y};

    /// <summary>
    /// Returns count, min, mean, lower median, p95 and max, or null for an empty list. Sorting a
    /// copy leaves the caller's list in its order.
    /// </summary>
    static Dictionary<string, object> DiagStats(List<double> samples) {
        if (samples.Count == 0) return null;
        samples = new List<double>(samples);
        samples.Sort(); double total = 0; foreach (double sample in samples) total += sample;
        // p50 takes the lower middle: 4 samples give index 1. p95 with 20 samples gives ceil(19)-1
        // = 18. With 1 sample the clamp gives index 0.
        return new Dictionary<string, object> {["samples"] = samples.Count, ["min"] = samples[0], ["mean"] = total / samples.Count,
            ["p50"] = samples[(samples.Count - 1) / 2], ["p95"] = samples[Mathf.Clamp(Mathf.CeilToInt(samples.Count * 0.95f) - 1, 0, samples.Count - 1)], ["max"] = samples[samples.Count - 1]};
    }

    static Dictionary<string, object> DiagMemory() {
        return new Dictionary<string, object> {
            ["unity_allocated_bytes"] = DiagAvailable(UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong()),
            ["unity_reserved_bytes"] = DiagAvailable(UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong()),
            ["mono_used_bytes"] = DiagAvailable(UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong()),
            ["mono_heap_bytes"] = DiagAvailable(UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong()),
            ["availability"] = "Unity Profiler APIs; zero is unavailable, reported null; these are not measured GPU-resident bytes"};
    }

    /// <summary>
    /// Records texture and rectangle metadata for a sprite, or null for no sprite. When pixels is
    /// true it adds a SHA-256 of the sprite's rectangle pixels.
    /// </summary>
    static Dictionary<string, object> DiagSprite(Sprite sprite, bool pixels = false) {
        if (sprite == null) return null;
        Rect rect = sprite.rect; var record = new Dictionary<string, object> {["texture"] = sprite.texture.name,
            ["texture_dimensions"] = new List<object> {sprite.texture.width, sprite.texture.height}, ["texture_format"] = sprite.texture.format.ToString(),
            ["texture_mip_levels"] = sprite.texture.mipmapCount, ["rect_unity_bottom_left"] = new List<object> {rect.x, rect.y, rect.width, rect.height},
            ["pivot_bottom_left"] = DiagVector(sprite.pivot), ["pixels_per_unit"] = sprite.pixelsPerUnit};
        if (pixels) {
            string hash = null, error = null;
            try {
                // The rectangle is rounded to whole pixels before GetPixels. A non-readable
                // texture records an explanation instead of a hash, and any exception is recorded
                // by type and message.
                if (sprite.texture.isReadable) { var colors = sprite.texture.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height));
                    // Fully transparent pixels have RGB set to 0, so colour hidden under alpha 0
                    // does not change the hash. Each Color is converted to Color32 bytes in RGBA
                    // order.
                    var bytes = new byte[colors.Length * 4]; for (int i = 0; i < colors.Length; i++) { Color32 c = colors[i]; bytes[i * 4] = c.a == 0 ? (byte)0 : c.r; bytes[i * 4 + 1] = c.a == 0 ? (byte)0 : c.g; bytes[i * 4 + 2] = c.a == 0 ? (byte)0 : c.b; bytes[i * 4 + 3] = c.a; }
                    hash = DiagHash(bytes); } else error = "texture is not readable; runtime rectangle/pivot and screenshot still recorded";
            } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            record["rgba_bottom_up_sha256"] = hash;
            // When an error was recorded it replaces the limit text, and the hash stays null.
            record["pixel_hash_limit"] = error ?? "readable Unity Color32 pixels, bottom-up; distinct pixels are not authored poses";
        }
        return record;
    }

    /// <summary>
    /// Builds the end-of-frame capture and stores it in darius009Captured. It copies the animation
    /// and damage lists, so later changes to those lists do not alter this record.
    /// </summary>
    Dictionary<string, object> DiagDariusDisruptionState009() {
        var intent = DariusDisruptionPlan009.For(darius009SampleFrame, darius009Rate, darius009Incoming);
        SpriteRenderer captureHero = DiagField(hero, "body") as SpriteRenderer, captureTarget = DiagField(darius009Target, "body") as SpriteRenderer;
        var heroBounds = captureHero != null ? DiagBounds(captureHero.bounds) : null;
        // The check also fails when the hero has no body renderer, because heroBounds is then
        // null.
        Check(heroBounds != null && Convert.ToBoolean(heroBounds["entire_rect_in_viewport"]), "Darius009 entire hero art rectangle remains in capture viewport");
        int nearbyWorldSprites = 0;
        // Enabled, active, sprite-bearing World renderers outside the light layer are counted when
        // their unpadded box overlaps the hero's. The count stays 0 when the hero has no body
        // renderer.
        if (captureHero != null) foreach (var renderer in world.GetComponentsInChildren<SpriteRenderer>(true))
            if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.sprite != null && renderer.gameObject.layer != Lights.Layer &&
                    BitsyClearSceneBounds.Overlaps(DiagClearBox(captureHero.bounds, Vector2.zero), DiagClearBox(renderer.bounds, Vector2.zero))) nearbyWorldSprites++;
        Check(nearbyWorldSprites == 0, "Darius009 actual photographed hero rectangle is clear of World-owned sprites");
        // Input time is frame over rate; frame 45 at rate 30 gives 1.5 seconds. It sits next to
        // the actually elapsed Time.time so the two can be compared.
        var data = new Dictionary<string, object> {["input_time_seconds"] = darius009SampleFrame / (double)darius009Rate,
            ["actual_elapsed_seconds"] = Time.time - darius009StartTime, ["actual_delta_seconds"] = Time.deltaTime,
            ["segment"] = intent.Segment, ["input_move"] = DiagVector(intent.Move), ["input_basic"] = intent.Basic, ["input_skill1_pulse"] = intent.Skill,
            ["root_before_update"] = DiagVector(darius009FrameRoot), ["root_after_update"] = DiagVector(hero.Position), ["root_delta"] = DiagVector(hero.Position - darius009FrameRoot),
            ["actual_control_move"] = DiagVector(Controls.Move()), ["actual_basic_held"] = Controls.Held(Act.Attack), ["combat_ready"] = CombatReady,
            ["input_guard"] = inputGuard, ["hero_hp_at_EOF"] = hero.hp, ["hero_stagger_at_EOF"] = hero.stagger, ["hero_impact_pause_at_EOF"] = hero.impactPause,
            ["target_root"] = DiagVector(darius009Target.Position), ["target_hp_at_EOF"] = darius009Target.hp, ["target_impact_pause_at_EOF"] = darius009Target.impactPause,
            ["target_stagger_at_EOF"] = darius009Target.stagger, ["target_training_dummy"] = darius009Target.trainingDummy, ["target_practice"] = darius009Target.practice,
            ["hero_art_bounds"] = heroBounds, ["actual_world_sprite_overlaps_hero_rect"] = nearbyWorldSprites, ["target_art_bounds"] = captureTarget != null ? DiagBounds(captureTarget.bounds) : null,
            ["animation_calls_this_frame"] = new List<object>(darius009Animation), ["damage_events_this_frame"] = new List<object>(darius009Damage),
            ["EOF_candidate"] = AnimationDariusPreview004.Snapshot(hero),
            ["actual_release"] = hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount,
            ["actual_release_slot"] = hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount ? (object)diagReleaseSlot : null,
            ["actual_release_sprite"] = hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount ? DiagSprite(diagReleaseSprite) : null,
            ["actual_release_origin"] = hero == diagReleaseActor && diagReleaseEngineFrame == Time.frameCount ? DiagVector(diagReleaseRoot + diagReleaseLocalSocket) : null,
            ["state_order_limit"] = "Animation observer is at actual sample entry/exit; EOF damage can follow it. Source soles/rectangles are not painted-foot proof."};
        return darius009Captured = data;
    }

    /// <summary>
    /// Chooses the hero origin for the scenario. On success it returns true, sets origin and fills
    /// darius009Scene with the selection. On failure it records "no_clear_scene", fails a check and
    /// returns false.
    /// </summary>
    bool DiagDariusDisruptionOrigin009(string scenario, out Vector2 origin, Vector2? prescribedOrigin = null) {
        // Clearing darius009Scene and origin first means a failed search leaves no earlier
        // selection behind.
        const int GridRadius = 16, Subcells = 4; darius009Scene = null; origin = Vector2.zero;
        // Returns the union of every frame's bounds in the set, scaled. It throws if any frame is
        // null or has non-positive pixels per unit.
        BitsyClearSceneBounds.Box Catalog(SpriteSet set, float scale) {
            double minX = double.PositiveInfinity, minY = minX, maxX = double.NegativeInfinity, maxY = maxX;
            foreach (Clip clip in set.clips.Values) foreach (Sprite frame in clip.frames) {
                if (frame == null || frame.pixelsPerUnit <= 0f) throw new InvalidOperationException("Incomplete disruption catalog");
                Bounds bounds = frame.bounds;
                minX = Math.Min(minX, bounds.min.x * scale); minY = Math.Min(minY, bounds.min.y * scale);
                maxX = Math.Max(maxX, bounds.max.x * scale); maxY = Math.Max(maxY, bounds.max.y * scale);
            }
            // Each axis is padded by 6.2% of its largest absolute extent plus 13. For minX -40 and
            // maxX 30 that is 40*0.062+13 = 15.48.
            double padX = Math.Max(Math.Abs(minX), Math.Abs(maxX)) * 0.062 + 13d, padY = Math.Max(Math.Abs(minY), Math.Abs(maxY)) * 0.062 + 13d;
            return new BitsyClearSceneBounds.Box(minX - padX, minY - padY, maxX + padX, maxY + padY);
        }
        // Only this exact scenario string selects the incoming case, with a bleed_trooper target
        // 300 units east. Any other string gets a wolf 180 units west.
        bool incoming = scenario == "darius_hurt_axis_W";
        var scene = new List<BitsyClearSceneBounds.Box>(); int lights = 0;
        int considered = 0, blocked = 0, collision = 0;
        foreach (var renderer in world.GetComponentsInChildren<SpriteRenderer>(true)) {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.sprite == null) continue;
            // Light-layer sprites are only counted. Every other visible sprite becomes an obstacle
            // box.
            if (renderer.gameObject.layer == Lights.Layer) lights++; else scene.Add(DiagClearBox(renderer.bounds, Vector2.zero));
        }
        SpriteSet heroSprites = DiagField(hero, "sprites") as SpriteSet; float heroScale = Convert.ToSingle(DiagField(hero, "baseScale"));
        // Without the hero's sprite set no catalog box can be built, so the search fails before
        // any candidate is tried.
        if (heroSprites == null) { Check(false, "Darius009 initialized hero source is required for scene selection"); return false; }
        BitsyClearSceneBounds.Box heroBox = Catalog(heroSprites, heroScale);
        string targetKind = incoming ? "bleed_trooper" : "wolf";
        var target = SpriteLibrary.Get(GameData.Profile(targetKind).sprite); BitsyClearSceneBounds.Box targetBox = Catalog(target, target.scale * 1.1f);
        var d = DariusDisruptionPlan009.Seconds(incoming);
        Vector2 nominal = Vector2.zero, low = nominal, high = nominal; var route = new List<Vector2> {nominal};
        // Replays the plan's movement at 30 steps per second, moving speed/30 per step. Two
        // seconds gives 60 steps and 61 route points, and low/high track the extent of the route.
        for (int i = 0; i < d * 30; i++) {
            nominal += DariusDisruptionPlan009.For(i, 30, incoming).Move * (hero.stats.speed / 30f);
            low = Vector2.Min(low, nominal); high = Vector2.Max(high, nominal); route.Add(nominal);
        }
        // The extent grows by the hero's diameter on every side.
        low -= Vector2.one * (hero.radius * 2f); high += Vector2.one * (hero.radius * 2f);
        Vector2 offset = incoming ? new Vector2(300f, 0f) : new Vector2(-180f, 0f);
        var worldBounds = new List<object>(); foreach (var box in scene) worldBounds.Add(DiagClearBoxRecord(box));
        // This local function reads the counters when it is called, so the final record shows how
        // many candidates were considered and rejected up to that point.
        Dictionary<string, object> Selection(string status) => new Dictionary<string, object> {["status"] = status, ["scenario"] = scenario,
            ["target_kind"] = targetKind, ["target_offset"] = DiagVector(offset), ["target_body_radius"] = 16, ["hero_body_radius"] = hero.radius,
            ["hero_catalog_bounds"] = DiagClearBoxRecord(heroBox), ["target_catalog_bounds"] = DiagClearBoxRecord(targetBox), ["world_sprite_count"] = scene.Count,
            ["world_sprite_bounds"] = worldBounds, ["separate_light_sprites_excluded"] = lights, ["considered"] = considered, ["scene_rejected"] = blocked, ["collision_sight_rejected"] = collision,
            ["world_grid_size"] = new [] { world.width, world.depth }, ["origin_subdivisions_per_axis"] = Subcells, ["maximum_candidates"] = prescribedOrigin.HasValue ? 1 : world.width * world.depth * Subcells * Subcells,
            ["placement_policy"] = prescribedOrigin.HasValue ? "one_prescribed_bench_center_checked_once" : "original_dense_capital_search",
            ["prescribed_center"] = prescribedOrigin.HasValue ? (object)DiagVector(prescribedOrigin.Value) : null,
            ["nominal_root_min"] = DiagVector(low), ["nominal_root_max"] = DiagVector(high), ["nominal_30Hz_route_points_checked"] = route.Count,
            ["limit"] = "Initial nominal conservative sprite rectangles, not a bound on future hostile knock/AI. Actual photographed hero/World sprite overlap checked separately. Sorting/FX preserved; mesh occlusion and visible feet require originals."};
        // A prescribed origin runs exactly one iteration. Otherwise the loop tries every cell in
        // each of GridRadius passes, and OriginCell turns cell and pass into a position.
        for (int gridSearch = 0; gridSearch < (prescribedOrigin.HasValue ? 1 : GridRadius); gridSearch++) for (int searchZ = 0; searchZ < (prescribedOrigin.HasValue ? 1 : world.depth); searchZ++) for (int searchX = 0; searchX < (prescribedOrigin.HasValue ? 1 : world.width); searchX++) { considered++;
            Vector2 candidate = prescribedOrigin ?? DariusDisruptionPlan009.OriginCell(searchX, searchZ, gridSearch), captureTarget = candidate + offset;
            // Both bodies must fit where they stand and have line of sight to each other; any
            // failure counts as a collision rejection.
            bool clear = world.BodyClear(candidate, hero.radius) && world.BodyClear(captureTarget, 16f) && world.ClearSight(candidate, captureTarget);
            if (!clear) { collision++; continue; }
            // The hero box is swept over the whole route extent, while the target box stays at its
            // single requested point.
            var paintedRoute = new[] { BitsyClearSceneBounds.Sweep(heroBox, candidate.x + low.x, candidate.y + low.y, candidate.x + high.x, candidate.y + high.y),
                BitsyClearSceneBounds.Sweep(targetBox, captureTarget.x, captureTarget.y, captureTarget.x, captureTarget.y) };
            bool overlap = false; foreach (var box in scene) if (BitsyClearSceneBounds.AnyOverlap(paintedRoute, box)) { overlap = true; break; }
            if (overlap) { blocked++; continue; }
            // Every consecutive pair of route points must be traversable, starting from the origin
            // itself.
            for (int i = 1; clear && i < route.Count; i++) clear = world.CanTraverse(candidate + route[i - 1], candidate + route[i], hero.radius);
            if (!clear) { collision++; continue; }
            origin = candidate; var recordedRoute = new List<object>();
            foreach (var box in paintedRoute) recordedRoute.Add(DiagClearBoxRecord(box));
            darius009Scene = Selection("initial_clear_scene_selected"); darius009Scene["origin"] = DiagVector(candidate); darius009Scene["target_requested"] = DiagVector(captureTarget);
            // The first candidate that passes every test is kept. The grid cell is null when the
            // origin was prescribed.
            darius009Scene["painted_route_rects"] = recordedRoute; darius009Scene["selected_grid_cell"] = prescribedOrigin.HasValue ? null : (object)new [] { searchX, searchZ }; darius009Scene["selected_subcell_pass"] = gridSearch; return true; }
        darius009Scene = Selection("no_clear_scene"); Check(false, "Darius009 requires a real clear scene; never reuses an occluded origin"); return false;
    }

    internal bool AnimationDiagnosticsActive => diagFrames != null;

    /// <summary>
    /// Forwards a zero-delta "release_sample" call, which escapes the "sample"-only lifecycle
    /// checks, and the owner release call. Then, only while frame diagnostics are on, it stores the
    /// release data that the end-of-frame capture matches by engine frame.
    /// </summary>
    internal void DiagnosticReleaseSample(Actor actor, Sprite sprite, Vector2 origin, int slot) {
        DiagnosticDariusPresentation009(actor, 0f, "release_sample");
        DiagnosticOwnerRelease019(actor, origin, slot);
        if (diagFrames == null) return; diagReleaseActor = actor; diagReleaseSprite = sprite; diagReleaseRoot = actor.Position;
        // The socket is stored relative to the root, so root plus socket gives back the release
        // origin. The hammer head is null when it cannot be found.
        diagReleaseHammerHead = AnimationDariusPreview004.TryHammerHead(actor, out Vector2 hammerHead) ? hammerHead : (Vector2?)null; diagReleaseLocalSocket = origin - actor.Position;
        diagReleaseEngineFrame = Time.frameCount; diagReleaseSlot = slot;
    }
}
}
