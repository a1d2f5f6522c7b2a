/*
 * Samples every enabled SpriteRenderer under the VFX roots on each call and keeps one VfxSeen1496
 * record per renderer entity id in a caller-owned map. Each record tracks lifetime, rebirths,
 * sprite-key changes and hybrid flipbook frames, and VfxRouteRow1496 later flattens the map into a
 * report row. Classification puts each new renderer into a source class; it reports procedural
 * names only after VfxSpriteNamesBuild1496 has filled vfxSpriteNames1496. VfxSlamTrail4369 is a
 * coroutine that renders HostileVfx.Spark offscreen through an isolated camera. It compares pixel
 * readbacks around VfxMotion2400 apply, reset and pause, records checks into the report, and frees
 * every object it created in nested finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Each call is one sample, and seen is the per-route map. Ids in baseline or
        /// vfxAmbient1496 are never recorded. A known id updates its record; a new id is first
        /// filtered, then classified, traced, checked once and stored. The sample counter is shared
        /// across routes, so rebirth detection only compares consecutive calls.
        /// </summary>
        void VfxSample1496(Dictionary<string, VfxSeen1496> seen, HashSet<string> baseline, string route, float t, float aimDeg)
        {
            // Rebirth example: a record last updated at sample 5 and found again at sample 8 has
            // lastSample 5, not 7, so births goes up.
            int sample = ++vfxSampleIndex1496;
            foreach (Transform root in VfxRoots1496())
            {
                // Passing false excludes renderers on inactive objects. The enabled test below
                // also drops renderers that are disabled but still active.
                var renderers = root.GetComponentsInChildren<SpriteRenderer>(false);
                for (int index = 0; index < renderers.Length; index++)
                {
                    var r = renderers[index];
                    if (!r.enabled) continue;
                    // This string id is the single key shared by seen, baseline, vfxAmbient1496
                    // and vfxEver1496.
                    string id = r.GetEntityId().ToString();
                    if (baseline.Contains(id) || vfxAmbient1496.Contains(id)) continue;
                    if (seen.TryGetValue(id, out var existing))
                    {
                        if (existing.lastSample != sample - 1)
                        {
                            existing.births++;
                            VfxTrace1496(existing, t, "reborn");
                            // Clearing lastFrame makes the frame gap across the absence not count
                            // as skipped frames in VfxFrameStep1496.
                            existing.lastFrame = -1;
                        }
                        existing.lastSample = sample;
                        existing.last = t;
                        existing.samples++;
                        // The key is compared as a string, so swapping to a different Sprite with
                        // the same texture name and rect is not counted as a change.
                        string key = VfxSpriteKey1496(r);
                        if (key != existing.lastKey)
                        {
                            existing.changes++;
                            existing.lastKey = key;
                            VfxTrace1496(existing, t, key);
                        }
                        VfxFrameStep1496(existing, r);
                        VfxOpticalStep2408(existing, r, t);
                        continue;
                    }
                    // Actor body parts named in ActorBase1496, cast-shadow children and anything
                    // under a Pickup are never recorded. A renderer rejected here is re-examined
                    // on every later sample because it is never added to seen.
                    var actor = r.GetComponentInParent<Actor>();
                    if (actor != null && (ActorBase1496.Contains(r.name) ||
                        (r.transform.parent != null && r.transform.parent.name == "CastShadowRoot"))) continue;
                    if (r.GetComponentInParent<Pickup>() != null) continue;
                    string cls = VfxClass1496(r, out string detail);
                    var owner = r.GetComponentInParent<MonoBehaviour>();
                    string ownerName = owner != null ? owner.GetType().Name : "none";
                    // Unrecognised sprites count as VFX only when they sit under neither an Actor
                    // nor a World owner.
                    if (cls == "other" && (actor != null || ownerName == "World")) continue;
                    // reused is true when an earlier call, on any route, already recorded this id
                    // in vfxEver1496. aimDelta is the signed shortest turn from the aim angle to
                    // the renderer's z rotation, in the range -180 to 180 degrees.
                    var s = new VfxSeen1496
                    {
                        r = r, id = id, route = route, name = r.name, owner = ownerName, cls = cls, detail = detail,
                        shader = r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "",
                        order = r.sortingOrder, fxLayer = r.gameObject.layer == Presentation.FxLayer,
                        first = t, last = t, samples = 1, color = r.color,
                        rotation = r.transform.eulerAngles.z,
                        aimDelta = Mathf.DeltaAngle(aimDeg, r.transform.eulerAngles.z),
                        reused = vfxEver1496.ContainsKey(id),
                        lastSample = sample,
                        lastKey = VfxSpriteKey1496(r)
                    };
                    // The first trace entry holds the initial sprite key, so every record's trace
                    // starts with its birth state.
                    VfxTrace1496(s, t, s.lastKey);
                    VfxFrameStep1496(s, r);
                    VfxOpticalStep2408(s, r, t);
                    seen[id] = s;
                    // vfxEver1496 keeps the first record ever made for an id and is not
                    // overwritten on reuse.
                    if (!s.reused) vfxEver1496[id] = s;
                    // These checks run once per new renderer per seen map, not on every sample.
                    Check(cls != "missing", "1496 " + route + " enabled VFX layer " + r.name +
                        " (" + ownerName + ") has a sprite");
                    Check(s.shader.Length > 0 && s.shader != "Hidden/InternalErrorShader",
                        "1496 " + route + " VFX layer " + r.name + " has a valid shader");
                    if (s.owner == "HostileVfxRunner" && r.name == "VfxFx")
                        Check(s.fxLayer, "1496 " + route + " airborne hostile layer draws on the FX layer");
                    // Hybrid routes are grouped by family prefix, so every frame texture of one
                    // family lands under a single key.
                    if (cls == "hybrid") VfxNote1496(vfxFamilyRoutes1496, VfxFamily1496(detail), route);
                    // Static-atlas and procedural sources are grouped by class, detail and owner,
                    // with the list of routes that showed them.
                    if (cls == "atlas_static" || cls == "procedural") VfxNote1496(
                        vfxPending1496, cls + ":" + detail + "@" + ownerName, route);
                }
            }
        }

        /// <summary>
        /// Example: a sprite whose rect is x 127.6, y 0, 64 by 64 on texture fx yields
        /// "fx@128,0,64x64". A missing sprite yields "null", and a missing texture leaves the part
        /// before the @ empty.
        /// </summary>
        static string VfxSpriteKey1496(SpriteRenderer r)
        {
            if (r.sprite == null) return "null";
            var rect = r.sprite.rect;
            return (r.sprite.texture != null ? r.sprite.texture.name : "") + "@" +
                Mathf.RoundToInt(rect.x) + "," + Mathf.RoundToInt(rect.y) + "," +
                Mathf.RoundToInt(rect.width) + "x" + Mathf.RoundToInt(rect.height);
        }

        /// <summary>
        /// The trace is capped at 200 entries and later events are dropped, which bounds the report
        /// size for long-lived renderers. Each entry is a two-element list holding the time and the
        /// label.
        /// </summary>
        static void VfxTrace1496(VfxSeen1496 s, float t, string what)
        {
            if (s.trace.Count < 200) s.trace.Add(new List<object> { t, what });
        }

        /// <summary>
        /// Returns -1 for non-hybrid textures. The phoenix family takes its frame from the numeric
        /// suffix of the texture name, with 8 frames. Other families take it from a 4-column grid
        /// with 4 rows for impact1330_ textures and 2 rows otherwise, placed by the rect centre.
        /// Rows are flipped because rect y counts from the bottom.
        /// </summary>
        static int VfxFrameIndex1496(SpriteRenderer r, out int count)
        {
            count = 0;
            if (r.sprite == null || r.sprite.texture == null) return -1;
            var texture = r.sprite.texture;
            var rect = r.sprite.rect;
            string name = texture.name;
            bool hybrid = false;
            foreach (string family in HybridFamilies1496)
                if (name.StartsWith(family, StringComparison.Ordinal)) { hybrid = true; break; }
            if (!hybrid) return -1;
            if (name.StartsWith("ultimate1411_phoenixfire_", StringComparison.Ordinal))
            {
                count = 8;
                return int.TryParse(name.Substring("ultimate1411_phoenixfire_".Length), out int phoenix) ?
                    phoenix : -1;
            }
            // Grid example: a 512 by 256 texture with 2 rows has 128 by 128 cells. A rect at x
            // 256, y 0, 128 by 128 has its centre at 320,64, which gives column 2 and bottom row
            // 0, so frame (2-1-0)*4+2 = 6.
            int rows = name.StartsWith("impact1330_", StringComparison.Ordinal) ? 4 : 2;
            count = rows * 4;
            float w = texture.width / 4f, h = texture.height / (float)rows;
            // Clamping keeps a rect centre that lands on or past the far edge inside the last
            // column or row.
            int x = Mathf.Clamp(Mathf.FloorToInt((rect.x + rect.width * 0.5f) / w), 0, 3);
            int y = Mathf.Clamp(Mathf.FloorToInt((rect.y + rect.height * 0.5f) / h), 0, rows - 1);
            return (rows - 1 - y) * 4 + x;
        }

        /// <summary>
        /// Records each new hybrid frame index and counts frames jumped over, assuming forward
        /// playback that wraps at count.
        /// </summary>
        static void VfxFrameStep1496(VfxSeen1496 s, SpriteRenderer r)
        {
            int frame = VfxFrameIndex1496(r, out int count);
            if (frame < 0 || frame == s.lastFrame) return;
            if (s.lastFrame >= 0 && count > 0)
            {
                // Example with count 8: going from frame 6 to frame 1 gives step (1-6+8)%8 = 3, so
                // 2 skipped frames are added. Going from 3 back to 2 gives step 7, which adds 6.
                int step = (frame - s.lastFrame + count) % count;
                if (step > 1) s.skipped += step - 1;
            }
            s.lastFrame = frame;
            // The sequence is capped at 128 entries, but skipped keeps counting after the cap.
            if (s.frames.Count < 128) s.frames.Add(frame);
        }

        static void VfxNote1496(Dictionary<string, List<string>> map, string key, string route)
        {
            // Creates the route list on first use of a key and adds each route at most once.
            if (!map.TryGetValue(key, out var routes)) map[key] = routes = new List<string>();
            if (!routes.Contains(route)) routes.Add(route);
        }

        static string VfxFamily1496(string texture)
        {
            foreach (string family in HybridFamilies1496)
                if (texture.StartsWith(family, StringComparison.Ordinal)) return family;
            // Names outside every hybrid family are returned whole and act as their own group.
            return texture;
        }

        /// <summary>
        /// The order of the tests decides the class. A sprite on combat_atlas or under a
        /// FinaleHazard is atlas_static even if it also appears in vfxSpriteNames1496. Only the
        /// first 12 combat atlas tiles are matched for a tile-specific detail.
        /// </summary>
        string VfxClass1496(SpriteRenderer r, out string detail)
        {
            detail = "";
            if (r.sprite == null) { detail = "null_sprite"; return "missing"; }
            string texture = r.sprite.texture != null ? r.sprite.texture.name : "";
            if (r.gameObject.layer == Lights.Layer && r.sprite == Lights.Sprite)
            { detail = "light"; return "light"; }
            foreach (string family in HybridFamilies1496)
                if (texture.StartsWith(family, StringComparison.Ordinal))
                { detail = texture; return "hybrid"; }
            if (texture == "combat_atlas")
            {
                detail = "combat_atlas";
                for (int i = 0; i < 12; i++)
                    if (Art.Tile(i) == r.sprite) { detail = "combat_atlas_tile" + i; break; }
                return "atlas_static";
            }
            if (texture == "ultimate_atlas" || texture.EndsWith("_impact_flipbook", StringComparison.Ordinal))
            { detail = texture; return "atlas_static"; }
            if (r.GetComponentInParent<FinaleHazard>() != null && texture.Length > 0)
            { detail = "finale35_" + texture; return "atlas_static"; }
            // When the name table has not been built, named procedural sprites fall through to
            // HostileVfx_other, procedural_unnamed or other, depending on their texture name.
            if (vfxSpriteNames1496 != null && vfxSpriteNames1496.TryGetValue(r.sprite, out string named))
            { detail = named; return "procedural"; }
            if (texture == "HostileVfx" || texture.Length == 0)
            { detail = texture.Length == 0 ? "procedural_unnamed" : "HostileVfx_other"; return "procedural"; }
            detail = texture;
            return "other";
        }

        /// <summary>
        /// Builds the sprite-to-name table used by VfxClass1496. Null sprites are skipped, and when
        /// two entries return the same Sprite the first name is kept.
        /// </summary>
        void VfxSpriteNamesBuild1496()
        {
            void Add(Sprite s, string name) { if (s != null && !vfxSpriteNames1496.ContainsKey(s)) vfxSpriteNames1496[s] = name; }
            vfxSpriteNames1496 = new Dictionary<Sprite, string>();
            Add(HostileVfx.Rim, "HostileVfx.Rim");
            Add(HostileVfx.Fill, "HostileVfx.Fill");
            Add(HostileVfx.Runes, "HostileVfx.Runes");
            Add(HostileVfx.Pulse, "HostileVfx.Pulse");
            Add(HostileVfx.Beam, "HostileVfx.Beam");
            Add(HostileVfx.Glow, "HostileVfx.Glow");
            Add(HostileVfx.Slash, "HostileVfx.Slash");
            Add(HostileVfx.SlashCore, "HostileVfx.SlashCore");
            Add(HostileVfx.Shock, "HostileVfx.Shock");
            Add(HostileVfx.ShockThin, "HostileVfx.ShockThin");
            Add(HostileVfx.Crack, "HostileVfx.Crack");
            Add(HostileVfx.Scorch, "HostileVfx.Scorch");
            Add(HostileVfx.Smoke, "HostileVfx.Smoke");
            Add(HostileVfx.Chunk, "HostileVfx.Chunk");
            Add(HostileVfx.Spark, "HostileVfx.Spark");
            Add(HostileVfx.Flare, "HostileVfx.Flare");
            Add(HostileVfx.Ember, "HostileVfx.Ember");
            Add(HostileVfx.Swirl, "HostileVfx.Swirl");
            Add(HostileVfx.Pillar, "HostileVfx.Pillar");
            // Wedge and wedge-rim sprites are registered for these six angles only, and the angle
            // is appended to each name.
            foreach (float angle in new[] { 58f, 66.4f, 69.5f, 75.5f, 78.5f, 81.4f })
            {
                Add(HostileVfx.WedgeFor(angle), "HostileVfx.Wedge" + angle);
                Add(HostileVfx.WedgeRimFor(angle), "HostileVfx.WedgeRim" + angle);
            }
            Add(Art.Glow, "Art.Glow");
            Add(Art.Disc, "Art.Disc");
            Add(Art.Ring, "Art.Ring");
            Add(Art.Square, "Art.Square");
            Add(Art.SoftSquare, "Art.SoftSquare");
            Add(Art.Chevron, "Art.Chevron");
        }

        /// <summary>
        /// Fills row with one entry per recorded layer plus per-class counts, the reused count and
        /// the overall first and last times. maxDt is in seconds and is written out in
        /// milliseconds.
        /// </summary>
        void VfxRouteRow1496(Dictionary<string, object> row, Dictionary<string, VfxSeen1496> seen, float maxDt)
        {
            var layers = new List<object>();
            var classes = new Dictionary<string, object>();
            int reused = 0;
            float first = float.MaxValue, last = 0f;
            foreach (var s in seen.Values)
            {
                // Class counts are stored as boxed ints in an object map, so each update unboxes
                // the current count before adding one.
                classes[s.cls] = (classes.TryGetValue(s.cls, out object n) ? (int)n : 0) + 1;
                if (s.reused) reused++;
                first = Mathf.Min(first, s.first);
                last = Mathf.Max(last, s.last);
                layers.Add(new Dictionary<string, object>
                {
                    ["name"] = s.name, ["owner"] = s.owner, ["class"] = s.cls, ["source"] = s.detail,
                    ["shader"] = s.shader, ["order"] = s.order, ["fx_layer"] = s.fxLayer,
                    ["first_s"] = s.first, ["last_s"] = s.last, ["samples"] = s.samples,
                    ["rgba"] = new List<object> { s.color.r, s.color.g, s.color.b, s.color.a },
                    ["rotation"] = s.rotation, ["aim_delta_deg"] = s.aimDelta,
                    ["renderer_reused_from_earlier_route"] = s.reused,
                    ["births"] = s.births, ["sprite_changes"] = s.changes,
                    ["sprite_trace"] = s.trace, ["hybrid_frame_sequence"] = s.frames,
                    ["frames_not_observed"] = s.skipped,
                    ["optical_samples2408"] = s.opticalSamples2408,
                    ["observed_phase_changes2408"] = s.opticalChanges2408,
                    ["optical_trace2408"] = s.optical2408
                });
            }
            row["observation"] = "renderer/source observation sampled every update; frame sequences are what was seen, not an eight-phase or exact-lifetime proof";
            row["layers"] = layers;
            row["classes"] = classes;
            row["new_layers"] = seen.Count;
            row["reused_layers"] = reused;
            // With no layers, first_layer_s is -1 while last_layer_s stays 0.
            row["first_layer_s"] = seen.Count > 0 ? first : -1f;
            row["last_layer_s"] = last;
            row["max_frame_ms_including_capture"] = maxDt * 1000f;
            row["hostile_live_now"] = HostileVfx.Live;
            row["spark_live_now"] = Spark.live;
        }

        /// <summary>
        /// Throws an IOException when the output directory already exists, so each root gets one
        /// run. The result map is attached to report before probing, so partial results remain
        /// visible if a later step throws.
        /// </summary>
        IEnumerator VfxSlamTrail4369(string root, Dictionary<string, object> report)
        {
            string directory = System.IO.Path.Combine(root, "slam_trail4369");
            if (System.IO.Directory.Exists(directory))
                throw new System.IO.IOException("4369 Spark-glow output already exists");
            System.IO.Directory.CreateDirectory(directory);
            var rows = new List<object>();
            var controls = new List<object>();
            var result = new Dictionary<string, object>
            {
                ["kind"] = "isolated exact HostileVfx.Spark64 optional Spark wrapper GPU probe; not a production-route eligibility count or art/gameplay acceptance",
                ["resource"] = "vfx/slam_spark_trail_motion4366",
                ["native_contract"] = "4366V2:1774x887 normalized4x2, PNG RGBA8 checked separately by Root; runtime format descriptive",
                ["cell_rule"] = "eight k/7 one-shot samples, same-phase ON/OFF; existing2414 >=2 RGB bytes in max(4,ceil(1% visible)); original composited alpha exact; eight distinct complete ON RGBA readbacks",
                ["endpoint_rule"] = "one-shot t*7; actual wrapper clamps -1,-1/65536 to t0 and 2,1+1/65536 to t1; no loop promise",
                ["rows"] = rows, ["controls"] = controls,
                ["source_mask"] = "HostileVfx.Spark64 original alpha/UV",
                ["raw_art_sha256"] = "9b8556d21aa858c64df4fc1a28ff7462ece6e2dbdb519f87bd141b3d898065fa"
            };
            report["slam_trail4369"] = result;
            var texture = Resources.Load<Texture2D>("vfx/slam_spark_trail_motion4366");
            // installed needs the loaded texture to match these exact dimensions, Bilinear
            // filtering, Clamp wrapping and a single mip level. Each binding check below includes
            // it.
            bool installed = texture != null && texture.width == 1774 && texture.height == 887 &&
                texture.filterMode == FilterMode.Bilinear &&
                texture.wrapMode == TextureWrapMode.Clamp && texture.mipmapCount == 1;
            Check(installed,
                "4369 actual optional Spark material installed at exact4366V2 native1774x887 Bilinear Clamp mip1");
            result["installed"] = installed;
            result["runtime_format"] = texture != null ? texture.format.ToString() : "missing";
            var sprite = HostileVfx.Spark;
            Check(sprite != null && sprite.texture.width == 64 && sprite.texture.height == 64,
                "4369 exact64px HostileVfx.Spark source identity; not HostileVfx.Glow128");
            // The active render texture, sRGB write flag and game mode are captured here and
            // restored in the finally block.
            var previous = RenderTexture.active;
            bool srgb = GL.sRGBWrite;
            var savedMode = mode;
            GameObject cameraObject = null, rendererObject = null;
            RenderTexture target = null;
            Texture2D pixels = null;
            Material source = null, unsupported = null;
            var bases = new[] { Art.SpriteMat, Art.AdditiveMat };
            var names = new[] { "sprite", "additive" };
            try
            {
                target = new RenderTexture(128, 128, 16, RenderTextureFormat.ARGB32);
                if (!target.Create()) throw new InvalidOperationException("4369 render texture creation failed");
                pixels = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                cameraObject = new GameObject("VFX4369 isolated HostileSpark camera");
                var camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled so it does not render on its own each frame. Its culling
                // mask and the renderer object both use layer 31, which isolates the probe sprite
                // from the scene.
                camera.enabled = false;
                camera.orthographic = true; camera.aspect = 1f; camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear; camera.cullingMask = 1 << 31;
                camera.nearClipPlane = 0.01f; camera.farClipPlane = 100f; camera.targetTexture = target;
                rendererObject = new GameObject("VFX4369 exact HostileSpark renderer")
                { layer = 31 };
                var renderer = rendererObject.AddComponent<SpriteRenderer>();
                renderer.color = new Color(0.45f, 0.35f, 0.25f, 0.6f);
                // There are two passes, one for the sprite base material and one for the additive
                // base. Each pass works on a fresh copy in source, so the shared Art materials are
                // not edited.
                for (int blend = 0; blend < 2; blend++)
                {
                    source = new Material(bases[blend]);
                    renderer.sharedMaterial = source;
                    VfxFrame3078(renderer, camera, sprite);
                    // The sentinel value in the property block is checked after apply and reset to
                    // show that the motion code keeps unrelated block properties.
                    var sentinel = new MaterialPropertyBlock();
                    sentinel.SetFloat("_VfxProbeSentinel2408", 0.625f);
                    renderer.SetPropertyBlock(sentinel);
                    var tint = renderer.color;
                    var baseline = VfxRead2408(camera, target, pixels);
                    VfxPng2408(System.IO.Path.Combine(directory, names[blend] + "_original.png"), pixels);
                    // The analytic Trail material is applied and captured first. The slam-trail
                    // material must then differ from both it and source, use the blend-matching
                    // motion shader, have the phase flag on and bind the loaded texture.
                    bool analyticApplied = VfxMotion2400.Apply(renderer, 0.5f, VfxMotion2400.Family.Trail);
                    Material analyticMaterial = renderer.sharedMaterial;
                    var analyticPixels = VfxRead2408(camera, target, pixels);
                    VfxMotion2400.Reset(renderer);
                    bool hostileApplied = VfxMotion2400.ApplySlamTrail4366(renderer, 0.5f);
                    Material active = renderer.sharedMaterial;
                    bool bound = installed && analyticApplied && hostileApplied &&
                        active != null && active != source && active != analyticMaterial &&
                        active.shader != null && active.shader.name == (blend == 1 ?
                            "Inferno/MotionAdditive2400" : "Inferno/MotionSprite2400") &&
                        active.GetFloat("_VfxPhaseOn2400") == 1f &&
                        active.GetTexture("_VfxPhaseTex2400") == texture;
                    Check(bound, "4369 " + names[blend] +
                        " new isolated HostileSpark material actually binds resource, not analytic fallback");
                    var row = new Dictionary<string, object>
                    {
                        ["material"] = names[blend], ["source_identity"] = "HostileVfx.Spark64",
                        ["source_sprite"] = VfxSpriteKey1496(renderer), ["bound"] = bound,
                        ["runtime_format"] = result["runtime_format"],
                        ["source_rgba_fnv1a"] = VfxHash2408(baseline)
                    };
                    rows.Add(row);
                    if (bound)
                    {
                        row["phases"] = VfxSlamTrailCells4369(renderer, camera, target, pixels,
                            baseline, directory, names[blend]);
                        // Re-reading the renderer's block before overriding phase and strength
                        // keeps the other values the slam apply wrote. With strength 0 the
                        // readback must match the original pixels byte for byte.
                        renderer.GetPropertyBlock(sentinel);
                        sentinel.SetFloat("_VfxPhase2400", 0.5f); sentinel.SetFloat("_VfxStrength2400", 0f);
                        renderer.SetPropertyBlock(sentinel);
                        bool zero = VfxEqual2408(baseline, VfxRead2408(camera, target, pixels));
                        Check(zero, "4369 zero strength retains original pixels " + names[blend]);
                        row["zero_strength_original"] = zero;
                        VfxPng2408(System.IO.Path.Combine(directory, names[blend] + "_zero_strength.png"), pixels);
                        VfxMotion2400.ApplySlamTrail4366(renderer, 0.5f);
                        var held = VfxOpticalState2408(renderer);
                        var heldPixels = VfxRead2408(camera, target, pixels);
                        var heldMaterial = renderer.sharedMaterial;
                        // The pause mode is held for three frames, then material, phase, pixels
                        // and the serialized optical state are compared with the values taken
                        // before the pause.
                        mode = GameMode.Pause;
                        yield return Frames(3);
                        bool frozen = renderer.sharedMaterial == heldMaterial &&
                            VfxPhase2408(renderer) == 0.5f &&
                            VfxEqual2408(heldPixels, VfxRead2408(camera, target, pixels)) &&
                            Json.Write(held) == Json.Write(VfxOpticalState2408(renderer));
                        Check(frozen, "4369 local phase remains frozen across paused frames " + names[blend]);
                        row["paused_fixed_phase"] = frozen;
                        mode = savedMode;
                    }
                    // Reset must restore the source material, the tint and the sentinel, set phase
                    // and strength back to 0 and reproduce the original readback.
                    VfxMotion2400.Reset(renderer);
                    renderer.GetPropertyBlock(sentinel);
                    bool originalRestored = renderer.sharedMaterial == source &&
                        renderer.color.Equals(tint) &&
                        sentinel.GetFloat("_VfxProbeSentinel2408") == 0.625f &&
                        sentinel.GetFloat("_VfxStrength2400") == 0f && sentinel.GetFloat("_VfxPhase2400") == 0f &&
                        VfxEqual2408(baseline, VfxRead2408(camera, target, pixels));
                    Check(originalRestored, "4369 reset restores source RGBA/material and sentinel " + names[blend]);
                    row["reset_original"] = originalRestored;
                    // Reapplying the analytic path must return the same cached material, with its
                    // phase flag off and identical pixels, so the slam material did not alter that
                    // cache.
                    VfxMotion2400.Apply(renderer, 0.5f, VfxMotion2400.Family.Trail);
                    bool oldUntouched = renderer.sharedMaterial == analyticMaterial &&
                        renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                        VfxEqual2408(analyticPixels, VfxRead2408(camera, target, pixels));
                    Check(oldUntouched, "4369 direct old Glow cache remains byte-observable exact " + names[blend]);
                    row["old_cache_isolated"] = oldUntouched;
                    VfxMotion2400.Reset(renderer);
                    // Glow control: on the Glow sprite, the slam apply must leave the analytic
                    // material and its pixels unchanged.
                    VfxFrame3078(renderer, camera, HostileVfx.Glow);
                    VfxMotion2400.Apply(renderer, 0.375f, VfxMotion2400.Family.Trail);
                    var exactGlow = VfxRead2408(camera, target, pixels);
                    Material glow = renderer.sharedMaterial;
                    VfxMotion2400.Reset(renderer);
                    VfxMotion2400.ApplySlamTrail4366(renderer, 0.375f);
                    bool unaffected = renderer.sharedMaterial == glow && renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                        VfxEqual2408(exactGlow, VfxRead2408(camera, target, pixels));
                    Check(unaffected, "4369 HostileVfx.Glow128 identity never borrows new HostileSpark phases " + names[blend]);
                    row["nonHostileSpark_analytic_exact"] = unaffected;
                    row["additional_controls"] = VfxSlamTrailControls4369(renderer, camera, target, pixels);
                    VfxMotion2400.Reset(renderer);
                    // Switching to the shared sprite material before releasing and destroying
                    // source keeps the renderer off a destroyed material. Setting source to null
                    // stops the finally block from destroying it a second time.
                    renderer.sharedMaterial = Art.SpriteMat;
                    VfxReleaseSlamTrailProbe4369(source);
                    UnityEngine.Object.Destroy(source); source = null;
                }
                // The fallback controls run once per base material after both main passes have
                // finished.
                for (int blend = 0; blend < 2; blend++)
                    controls.Add(VfxSlamTrailFallback4369(renderer, camera, target, pixels, installed, bases[blend]));
                // A Sprites/Default material serves as the unsupported control: ApplySlamTrail4366
                // must return false and leave pixels, material, sentinel and optical state as they
                // were.
                var unsupportedShader = Shader.Find("Sprites/Default");
                bool supported = unsupportedShader != null && unsupportedShader.isSupported;
                Check(supported, "4369 unsupported shader control available");
                if (supported)
                {
                    unsupported = new Material(unsupportedShader);
                    renderer.sharedMaterial = unsupported;
                    VfxFrame3078(renderer, camera, sprite);
                    var sentinel = new MaterialPropertyBlock();
                    sentinel.SetFloat("_VfxProbeSentinel2408", 0.625f);
                    renderer.SetPropertyBlock(sentinel);
                    var before = VfxRead2408(camera, target, pixels);
                    var beforeState = Json.Write(VfxOpticalState2408(renderer));
                    bool after = VfxMotion2400.ApplySlamTrail4366(renderer, 0.9f);
                    renderer.GetPropertyBlock(sentinel);
                    bool ok = !after && renderer.sharedMaterial == unsupported &&
                        sentinel.GetFloat("_VfxProbeSentinel2408") == 0.625f &&
                        beforeState == Json.Write(VfxOpticalState2408(renderer)) &&
                        VfxEqual2408(before, VfxRead2408(camera, target, pixels));
                    Check(ok, "4369 unsupported material retains original pixels/material/MPB");
                    controls.Add(new Dictionary<string, object> { ["unsupported_original"] = ok });
                    renderer.sharedMaterial = Art.SpriteMat;
                    UnityEngine.Object.Destroy(unsupported); unsupported = null;
                }
            }
            finally
            {
                // Each cleanup step sits in its own try/finally chain, so a throw in one step does
                // not skip the later ones. The camera's target is detached before the camera is
                // destroyed, and the render texture is released before it is destroyed.
                mode = savedMode; RenderTexture.active = previous; GL.sRGBWrite = srgb;
                try
                {
                    if (rendererObject)
                        try { VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>()); }
                        finally { try { rendererObject.SetActive(false); } finally { UnityEngine.Object.Destroy(rendererObject); } }
                }
                finally
                {
                    try
                    {
                        if (source)
                            try { VfxReleaseSlamTrailProbe4369(source); }
                            finally { UnityEngine.Object.Destroy(source); }
                    }
                    finally
                    {
                        try { if (unsupported) UnityEngine.Object.Destroy(unsupported); }
                        finally
                        {
                            try
                            {
                                if (cameraObject)
                                    try { var cam = cameraObject.GetComponent<Camera>(); if (cam) cam.targetTexture = null; }
                                    finally { UnityEngine.Object.Destroy(cameraObject); }
                            }
                            finally
                            {
                                try
                                {
                                    if (target)
                                        try { target.Release(); }
                                        finally { UnityEngine.Object.Destroy(target); }
                                }
                                finally { if (pixels) UnityEngine.Object.Destroy(pixels); }
                            }
                        }
                    }
                }
            }
            // Totals are written only after cleanup succeeds; a throw in the probe propagates
            // before this point.
            result["row_count"] = rows.Count; result["new_originals"] = 52;
            result["eligibility_limit"] = "isolated wrapper only; factory witness below checks exactly fourteen creation-tagged Slam carriers, not all Trail users";
            // Yielding the carrier coroutine makes this coroutine finish only after the carrier
            // checks have finished, and both use the same result map and texture.
            yield return VfxSlamTrailCarriers4369(result, texture);
        }
    }
}
