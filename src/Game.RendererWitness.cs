/*
 * Takes scripted screenshots and, when asked, writes a JSON record of the scene's renderers
 * alongside each one. CapitalCapture stages a sequence of game states and calls Shot for each.
 * Shot waits for the end of the frame, optionally builds the renderer record with
 * CaptureRendererWitness3982, renders and checks the screenshot, writes the PNG, then adds timing
 * and a hash of the written file to the record before saving it. The methods share the Game state
 * (hero, cam, world, mode, stage, captureWide), so camera and hero changes made before a Shot call
 * are what both the image and the record describe.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Builds a nested dictionary of plain values (strings, numbers, bools, lists,
        /// dictionaries) for Json.Write. Local lambdas convert each Unity type into that form. The
        /// returned dictionary stays mutable because Shot adds more keys after rendering and after
        /// writing the PNG.
        /// </summary>
        Dictionary<string, object> CaptureRendererWitness3982()
        {
            // Formats the raw 64-bit id as exactly 16 uppercase hex digits, zero-padded (0x1F
            // becomes "000000000000001F"). With a fixed width and digits sorting before A–F, an
            // ordinal string comparison gives the same order as comparing the unsigned values.
            Func<UnityEngine.Object, string> entityId = o => UnityEngine.EntityId.ToULong(o.GetEntityId()).ToString("X16", CultureInfo.InvariantCulture);
            // Finite floats pass through unchanged. NaN and infinities have no JSON number form,
            // so they become a dictionary with the raw bit pattern as a signed int and the "R"
            // text. For example, positive infinity gives bits 2139095040 and the text "Infinity".
            Func<float, object> scalar = v => float.IsNaN(v) || float.IsInfinity(v)
                ? (object)new Dictionary<string, object> { ["nonfinite_float32_bits"] = BitConverter.ToInt32(BitConverter.GetBytes(v), 0), ["roundtrip"] = v.ToString("R", CultureInfo.InvariantCulture) }
                : v;
            // Vectors, quaternions, colours and rects become flat lists in component order:
            // x,y,z(,w), r,g,b,a, or x,y,width,height.
            Func<Vector3, object> vector = v => new List<object> { scalar(v.x), scalar(v.y), scalar(v.z) };
            Func<Vector4, object> vector4 = v => new List<object> { scalar(v.x), scalar(v.y), scalar(v.z), scalar(v.w) };
            Func<Quaternion, object> rotation = v => new List<object> { scalar(v.x), scalar(v.y), scalar(v.z), scalar(v.w) };
            Func<Color, object> colour = v => new List<object> { scalar(v.r), scalar(v.g), scalar(v.b), scalar(v.a) };
            Func<Rect, object> rectangle = v => new List<object> { scalar(v.x), scalar(v.y), scalar(v.width), scalar(v.height) };
            // Unity derives min and max from the center and size, so they repeat information
            // already present. For example, center (0,0,0) with size (2,4,0) gives min (-1,-2,0)
            // and max (1,2,0).
            Func<Bounds, object> bounds = v => new Dictionary<string, object> { ["center"] = vector(v.center), ["size"] = vector(v.size), ["min"] = vector(v.min), ["max"] = vector(v.max) };
            // Flattens the matrix row by row, so element [row,column] sits at index row*4+column.
            // For example, [1,3] is index 7, which puts the translation column of a transform
            // matrix at indices 3, 7 and 11.
            Func<Matrix4x4, object> matrix = v => { var rows = new List<object>(); for (var row = 0; row < 4; row++) for (var column = 0; column < 4; column++) rows.Add(scalar(v[row, column])); return rows; };
            // A null texture maps to null. Mip count and format are read only for Texture2D and
            // are null for other texture types. Only metadata is read, never pixels.
            Func<Texture, object> texture = t => t == null ? null : (object)new Dictionary<string, object>
            {
                ["entity_id"] = entityId(t),
                ["name"] = t.name,
                ["type"] = t.GetType().FullName,
                ["width"] = t.width,
                ["height"] = t.height,
                ["filter"] = t.filterMode.ToString(),
                ["wrap"] = t.wrapMode.ToString(),
                ["mips"] = t is Texture2D two ? (object)two.mipmapCount : null,
                ["format"] = t is Texture2D two2 ? two2.format.ToString() : null,
                ["asset_path"] = "not available from this runtime metadata query; no source pixels read"
            };
            // Records both world and local pose, plus the full local-to-world matrix, so a reader
            // can check the composed values without recomputing the hierarchy.
            Func<Transform, object> transform = t => new Dictionary<string, object>
            {
                ["position"] = vector(t.position),
                ["rotation"] = rotation(t.rotation),
                ["local_position"] = vector(t.localPosition),
                ["local_rotation"] = rotation(t.localRotation),
                ["local_scale"] = vector(t.localScale),
                ["lossy_scale"] = vector(t.lossyScale),
                ["local_to_world"] = matrix(t.localToWorldMatrix)
            };
            // Reads a fixed set of named properties straight from the block, whether or not the
            // block sets them. An empty block therefore still yields a full dictionary, and
            // is_empty tells the two cases apart.
            Func<MaterialPropertyBlock, object> propertyBlock = p => new Dictionary<string, object>
            {
                ["is_empty"] = p.isEmpty,
                ["phase"] = scalar(p.GetFloat("_VfxPhase2400")),
                ["family"] = scalar(p.GetFloat("_VfxFamily2400")),
                ["strength"] = scalar(p.GetFloat("_VfxStrength2400")),
                ["phase_on"] = scalar(p.GetFloat("_VfxPhaseOn2400")),
                ["sprite_uv_rect"] = vector4(p.GetVector("_VfxSpriteRect2400")),
                ["colour"] = colour(p.GetColor("_Color")),
                ["renderer_colour"] = colour(p.GetColor("_RendererColor")),
                ["phase_texture"] = texture(p.GetTexture("_VfxPhaseTex2400")),
                ["qualification"] = "raw block getters; an absent value reads the Unity default, not a claimed effective-uniform precedence"
            };
            // A null sprite maps to null rather than to an empty dictionary.
            Func<Sprite, object> sprite = s =>
            {
                if (s == null) return null;
                object textureRect = null;
                string textureRectError = null;
                // The textureRect getter can throw UnityException. The message is kept in
                // texture_rect_error and texture_rect stays null, so one sprite cannot abort the
                // whole capture.
                try { textureRect = rectangle(s.textureRect); }
                catch (UnityException exception) { textureRectError = exception.Message; }
                return new Dictionary<string, object>
                {
                    ["entity_id"] = entityId(s),
                    ["name"] = s.name,
                    ["texture"] = texture(s.texture),
                    ["rect"] = rectangle(s.rect),
                    ["texture_rect"] = textureRect,
                    ["texture_rect_error"] = textureRectError,
                    ["pixels_per_unit"] = scalar(s.pixelsPerUnit),
                    ["pivot"] = new List<object> { scalar(s.pivot.x), scalar(s.pivot.y) },
                    ["local_bounds"] = bounds(s.bounds)
                };
            };

            // The scene handle of this Game object defines membership. Renderers in other scenes
            // are excluded even if they are active.
            var scene = gameObject.scene;
            var renderers = new List<Renderer>();
            // FindObjectsOfTypeAll also returns inactive objects and assets that are not in any
            // scene. The enabled, activeInHierarchy and scene-handle checks reduce the list to
            // renderers live in this scene.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Renderer>())
                if (candidate != null && candidate.enabled && candidate.gameObject.activeInHierarchy && candidate.gameObject.scene.handle == scene.handle)
                    renderers.Add(candidate);
            // Sorting by the fixed-width hex id gives a deterministic order, independent of the
            // order the query returns objects in.
            renderers.Sort((a, b) => string.CompareOrdinal(entityId(a), entityId(b)));

            var output = new List<object>();
            var rendererIds = new List<object>();
            foreach (var renderer in renderers)
            {
                // Walks from the renderer up to the root, one entry per transform.
                var ancestry = new List<object>();
                for (var transformAtDepth = renderer.transform; transformAtDepth != null; transformAtDepth = transformAtDepth.parent)
                {
                    var components = new List<object>();
                    foreach (var component in transformAtDepth.GetComponents<Component>())
                        components.Add(component == null ? null : (object)new Dictionary<string, object> { ["entity_id"] = entityId(component), ["type"] = component.GetType().FullName });
                    ancestry.Add(new Dictionary<string, object>
                    {
                        ["game_object_entity_id"] = entityId(transformAtDepth.gameObject),
                        ["transform_entity_id"] = entityId(transformAtDepth),
                        ["name"] = transformAtDepth.name,
                        ["sibling_index"] = transformAtDepth.GetSiblingIndex(),
                        ["active_self"] = transformAtDepth.gameObject.activeSelf,
                        ["active_in_hierarchy"] = transformAtDepth.gameObject.activeInHierarchy,
                        ["components"] = components
                    });
                }
                // Reversed so index 0 is the scene root and the last entry is the renderer's own
                // transform, matching the hierarchy_root_to_leaf key.
                ancestry.Reverse();

                // This block covers the whole renderer. Each slot's own block is read separately
                // in the loop below, so both layers are recorded.
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                var materials = new List<object>();
                // sharedMaterials is used because reading it does not create per-renderer material
                // instances the way the materials property does, so the capture leaves the scene's
                // materials as they were.
                var sharedMaterials = renderer.sharedMaterials;
                // A null slot still produces an entry with null fields, so slot numbers stay
                // aligned with the renderer's material array.
                for (var slot = 0; slot < sharedMaterials.Length; slot++)
                {
                    var rendererMaterial = sharedMaterials[slot];
                    var slotBlock = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(slotBlock, slot);
                    materials.Add(new Dictionary<string, object>
                    {
                        ["slot"] = slot,
                        ["entity_id"] = rendererMaterial == null ? null : entityId(rendererMaterial),
                        ["name"] = rendererMaterial == null ? null : rendererMaterial.name,
                        ["shader"] = rendererMaterial != null && rendererMaterial.shader != null ? rendererMaterial.shader.name : null,
                        ["shader_entity_id"] = rendererMaterial != null && rendererMaterial.shader != null ? entityId(rendererMaterial.shader) : null,
                        ["render_queue"] = rendererMaterial == null ? null : (object)rendererMaterial.renderQueue,
                        ["keywords"] = rendererMaterial == null ? null : rendererMaterial.shaderKeywords,
                        ["colour"] = rendererMaterial!=null && rendererMaterial.HasProperty("_Color") ? colour(rendererMaterial.GetColor("_Color")) : null,
                        ["renderer_colour"] = rendererMaterial!=null && rendererMaterial.HasProperty("_RendererColor") ? colour(rendererMaterial.GetColor("_RendererColor")) : null,
                        ["main_texture"] = rendererMaterial!=null && rendererMaterial.HasProperty("_MainTex") ? texture(rendererMaterial.GetTexture("_MainTex")) : null,
                        ["phase_on"]=rendererMaterial!=null && rendererMaterial.HasProperty("_VfxPhaseOn2400")?scalar(rendererMaterial.GetFloat("_VfxPhaseOn2400")):null,["phase"]=rendererMaterial!=null && rendererMaterial.HasProperty("_VfxPhase2400")?scalar(rendererMaterial.GetFloat("_VfxPhase2400")):null,["family"]=rendererMaterial!=null && rendererMaterial.HasProperty("_VfxFamily2400")?scalar(rendererMaterial.GetFloat("_VfxFamily2400")):null,["strength"]=rendererMaterial!=null && rendererMaterial.HasProperty("_VfxStrength2400")?scalar(rendererMaterial.GetFloat("_VfxStrength2400")):null,["phase_texture"]=rendererMaterial!=null && rendererMaterial.HasProperty("_VfxPhaseTex2400")?texture(rendererMaterial.GetTexture("_VfxPhaseTex2400")):null,
                        ["material_slot_block"] = propertyBlock(slotBlock)
                    });
                }

                // Finds the nearest Actor on the renderer or an ancestor. kind is taken only when
                // that actor is a Hero or a Foe and is null for any other actor or none.
                var ownerActor = renderer.GetComponentInParent<Actor>();
                var ownerKind = ownerActor is Hero ownerHero ? ownerHero.kind : ownerActor is Foe ownerFoe ? ownerFoe.kind : null;
                // isVisible reflects Unity's cached visibility for any camera from earlier
                // rendering, not a test against the capture camera. vertex_colour_data_read is a
                // constant false because no mesh data is read.
                var item = new Dictionary<string, object>
                {
                    ["entity_id"] = entityId(renderer),
                    ["component_type"] = renderer.GetType().FullName,
                    ["game_object_entity_id"] = entityId(renderer.gameObject),
                    ["name"] = renderer.name,
                    ["scene_handle"] = renderer.gameObject.scene.handle.GetRawData().ToString("X16", CultureInfo.InvariantCulture),
                    ["hierarchy_root_to_leaf"] = ancestry,
                    ["actor_owner_entity_id"] = ownerActor == null ? null : entityId(ownerActor),
                    ["actor_owner_type"] = ownerActor == null ? null : ownerActor.GetType().FullName,
                    ["actor_owner_kind"] = ownerKind,
                    ["layer"] = renderer.gameObject.layer,
                    ["sorting_layer_id"] = renderer.sortingLayerID,
                    ["sorting_layer_name"] = renderer.sortingLayerName,
                    ["sorting_order"] = renderer.sortingOrder,
                    ["enabled"] = renderer.enabled,
                    ["active_in_hierarchy"] = renderer.gameObject.activeInHierarchy,
                    ["hide_flags"] = (int)renderer.hideFlags,
                    ["is_visible_any_camera_cached"] = renderer.isVisible,
                    ["world_bounds"] = bounds(renderer.bounds),
                    ["transform"] = transform(renderer.transform),
                    ["renderer_block"] = propertyBlock(block),
                    ["materials"] = materials,
                    ["protected"] = FxGuidance3310R4.IsProtected(renderer),
                    ["vertex_colour_data_read"] = false
                };

                // Sprite renderers add the sprite asset data and the renderer's tint and flip
                // flags on top of the common fields.
                if (renderer is SpriteRenderer sr)
                {
                    item["sprite"] = sprite(sr.sprite);
                    item["sprite_colour"] = colour(sr.color);
                    item["sprite_flip_x"] = sr.flipX;
                    item["sprite_flip_y"] = sr.flipY;
                }
                // Line renderers add their gradient and width curve key by key, with every float
                // passed through scalar. Point positions are not recorded, only their count.
                if (renderer is LineRenderer line)
                {
                    var colourKeys = new List<object>();
                    var alphaKeys = new List<object>();
                    var widthKeys = new List<object>();
                    var gradient = line.colorGradient;
                    var widthCurve = line.widthCurve;
                    foreach (var key in gradient.colorKeys) colourKeys.Add(new Dictionary<string, object> { ["time"] = scalar(key.time), ["colour"] = colour(key.color) });
                    foreach (var key in gradient.alphaKeys) alphaKeys.Add(new Dictionary<string, object> { ["time"] = scalar(key.time), ["alpha"] = scalar(key.alpha) });
                    foreach (var key in widthCurve.keys) widthKeys.Add(new Dictionary<string, object> { ["time"] = scalar(key.time), ["value"] = scalar(key.value), ["in_tangent"] = scalar(key.inTangent), ["out_tangent"] = scalar(key.outTangent), ["in_weight"] = scalar(key.inWeight), ["out_weight"] = scalar(key.outWeight), ["weighted_mode"] = (int)key.weightedMode });
                    item["line"] = new Dictionary<string, object>
                    {
                        ["start_colour"] = colour(line.startColor),
                        ["end_colour"] = colour(line.endColor),
                        ["start_width"] = scalar(line.startWidth),
                        ["end_width"] = scalar(line.endWidth),
                        ["width_multiplier"] = scalar(line.widthMultiplier),
                        ["colour_keys"] = colourKeys,
                        ["alpha_keys"] = alphaKeys,
                        ["gradient_mode"] = gradient.mode.ToString(),
                        ["width_keys"] = widthKeys,
                        ["pre_wrap"] = widthCurve.preWrapMode.ToString(),
                        ["post_wrap"] = widthCurve.postWrapMode.ToString(),
                        ["position_count"] = line.positionCount,
                        ["use_world_space"] = line.useWorldSpace,
                        ["loop"] = line.loop
                    };
                }
                // rendererIds holds the same ids, in the same order as output, so index i in one
                // list matches index i in the other.
                rendererIds.Add(entityId(renderer));
                output.Add(item);
            }

            // The hero's body is looked up as a direct child named "Body". A missing hero or child
            // leaves the renderer null, and the body fields below become null.
            var heroBodyTransform = hero != null ? hero.transform.Find("Body") : null;
            var heroBodyRenderer = heroBodyTransform != null ? heroBodyTransform.GetComponent<Renderer>() : null;
            // Describes the regular game camera as it is before the screenshot. The whole entry is
            // null when cam is unset.
            Dictionary<string, object> cameraMetadata = cam == null ? null : new Dictionary<string, object>
            {
                ["entity_id"] = entityId(cam),
                ["name"] = cam.name,
                ["transform"] = transform(cam.transform),
                ["enabled"] = cam.enabled,
                ["culling_mask"] = cam.cullingMask,
                ["orthographic"] = cam.orthographic,
                ["orthographic_size"] = scalar(cam.orthographicSize),
                ["field_of_view"] = scalar(cam.fieldOfView),
                ["aspect"] = scalar(cam.aspect),
                ["near_clip"] = scalar(cam.nearClipPlane),
                ["far_clip"] = scalar(cam.farClipPlane),
                ["pixel_rect"] = rectangle(cam.pixelRect),
                ["normalized_rect"] = rectangle(cam.rect),
                ["target_texture"] = texture(cam.targetTexture),
                ["world_to_camera"] = matrix(cam.worldToCameraMatrix),
                ["projection"] = matrix(cam.projectionMatrix)
            };

            int pid;
            // The Process object is disposed right after its Id is read.
            using (var current = Process.GetCurrentProcess()) pid = current.Id;
            // Pre-capture frame and clock values are stored here. Shot adds post-render and
            // post-write values to the same dictionary, so a reader can see how far the clocks
            // moved across the capture.
            return new Dictionary<string, object>
            {
                ["schema"] = "story_renderer_witness4023",
                ["identity_qualification"] = "opaque Object.GetEntityId raw EntityId.ToULong, uppercase full64 X16 strings, ordinal output order only; reference API is pinned installed Unity6000.6.4f1, bit layout may change; no persistence, lifetime, creation-order or cross-session/version interpretation; scene handles are separate opaque SceneHandle.GetRawData uppercase full64 X16 strings from the same installed version, with no bit-layout, lifetime, persistence or cross-session/version interpretation; PID/layer fields retain their integer meaning",
                ["identity_runtime_unity_version"] = Application.unityVersion,
                ["native_pid"] = pid,
                ["pre_capture_frame_count"] = Time.frameCount,
                ["unity_scaled_time"] = scalar(Time.time),
                ["unity_unscaled_time"] = scalar(Time.unscaledTime),
                ["unity_realtime_since_startup"] = scalar(Time.realtimeSinceStartup),
                ["mode"] = mode.ToString(),
                ["mode_value"] = (int)mode,
                ["clock_qualification"] = "existing Unity clocks only; no total gameplay accumulator is available or added; none claimed pause-frozen",
                ["numeric_qualification"] = "finite float values use existing Json roundtrip numbers; nonfinite float metadata uses exact signed32 bits plus roundtrip text, never clamped or omitted",
                ["scene"] = new Dictionary<string, object>
                {
                    ["handle"] = scene.handle.GetRawData().ToString("X16", CultureInfo.InvariantCulture),
                    ["name"] = scene.name,
                    ["path"] = scene.path,
                    ["is_loaded"] = scene.isLoaded,
                    ["game_object_entity_id"] = entityId(gameObject),
                    ["world_scene_handle"] = world != null ? world.gameObject.scene.handle.GetRawData().ToString("X16", CultureInfo.InvariantCulture) : null
                },
                ["hero"] = hero == null ? null : (object)new Dictionary<string, object>
                {
                    ["entity_id"] = entityId(hero),
                    ["kind"] = hero.kind,
                    ["name"] = hero.name,
                    ["world_position"] = vector(hero.transform.position),
                    ["body_renderer_entity_id"] = heroBodyRenderer == null ? null : entityId(heroBodyRenderer),
                    ["body_enabled"] = heroBodyRenderer == null ? null : (object)heroBodyRenderer.enabled,
                    ["body_bounds"] = heroBodyRenderer == null ? null : bounds(heroBodyRenderer.bounds)
                },
                ["ordinary_pre_capture_camera"] = cameraMetadata,
                ["camera_qualification"] = "ordinary Game.cam metadata before the existing screenshot call; not the temporary screenshot camera or pixel-perfect occlusion/registration",
                ["membership"] = "all enabled active Renderer objects whose exact scene handle equals the current Game scene; Resources query includes DontSave objects; no colour/protection/visibility/type filter or truncation",
                ["renderer_count"] = output.Count,
                ["renderer_entity_ids"] = rendererIds,
                ["renderers"] = output
            };
        }

        /// <summary>
        /// Optionally records renderer metadata alongside the screenshot. The record is built
        /// before rendering so it describes the scene state the image is taken from.
        /// </summary>
        IEnumerator Shot(string name, bool showUI = true, bool rendererWitness3982 = false)
        {
            // When UI is shown, an extra short wait runs before the end-of-frame wait.
            if (showUI) yield return Seconds(.15f);
            yield return new WaitForEndOfFrame();
            // Metadata is captured after WaitForEndOfFrame and before RenderScreenshot. Moving it
            // after the render would let it describe a state the image does not show.
            var rendererData = rendererWitness3982 ? CaptureRendererWitness3982() : null;
            var tex = RenderScreenshot(showUI);
            if (rendererData != null)
            {
                // These values are stored as raw floats, not through scalar.
                rendererData["post_render_frame_count"] = Time.frameCount;
                rendererData["post_render_unity_scaled_time"] = Time.time;
                rendererData["post_render_unity_unscaled_time"] = Time.unscaledTime;
                rendererData["post_render_unity_realtime_since_startup"] = Time.realtimeSinceStartup;
            }
            var px = tex.GetPixels32();
            int mn = 255, mx = 0;
            // Samples the red channel of every 997th pixel. A 1920×1080 frame has 2,073,600
            // pixels, which gives 2080 samples. A spread of more than 10 between the darkest and
            // brightest sample counts as a non-blank frame.
            for (int i = 0; i < px.Length; i += 997) { mn = Mathf.Min(mn, px[i].r); mx = Mathf.Max(mx, px[i].r); }
            Check(mx - mn > 10, name + " contains rendered scene/UI rather than a blank frame");
            var file = Path.Combine(OutDir(), name + ".png");
            File.WriteAllBytes(file, tex.EncodeToPNG());
            // The JSON is written only after the PNG exists, because it records the file's size
            // and hash.
            if (rendererData != null)
            {
                // The hash is taken over the bytes read back from disk, so it matches the file as
                // written rather than the in-memory encoding.
                var bytes = File.ReadAllBytes(file);
                string digest;
                // BitConverter produces dash-separated uppercase pairs. Removing the dashes and
                // lowercasing gives the usual 64-character lowercase SHA-256 hex string.
                using (var sha = System.Security.Cryptography.SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                rendererData["png"] = new Dictionary<string, object> { ["path"] = Path.GetFullPath(file), ["bytes"] = (long)bytes.Length, ["sha256"] = digest, ["width"] = tex.width, ["height"] = tex.height };
                rendererData["post_png_write_frame_count"] = Time.frameCount;
                rendererData["post_png_write_unity_realtime_since_startup"] = Time.realtimeSinceStartup;
                rendererData["output_qualification"] = "same existing Root-authorized H test OutDir; original PNG write unchanged; metadata only, no pixel modification";
                // The JSON goes to the same output directory as the PNG, under the PNG's name with
                // a fixed suffix.
                File.WriteAllText(Path.Combine(OutDir(), name + "_renderer_witness3982.json"), Json.Write(rendererData));
            }
            // The screenshot texture is destroyed only after encoding and the size read, since
            // tex.width and tex.height are used above.
            Destroy(tex);
            Log("CAPTURED " + name);
        }
        /// <summary>
        /// Puts the game into a fixed stage 3 capital state and takes a series of named
        /// screenshots, changing stage, hero position, camera and menus between them. Each step
        /// waits briefly before Shot so the scene settles.
        /// </summary>
        IEnumerator CapitalCapture()
        {
            // Clears campaign-completion flags and the gateway dictionary so the capital is built
            // from a known starting state rather than from saved progress.
            stage = 3; chosen = "seltavik"; Prefs.campaignComplete = Prefs.fullCampaignCompleted = false; Prefs.gateway = new Dictionary<string, object>();
            // God mode keeps the hero from being disrupted while the sequence runs. The hero is
            // placed on the nearest walkable point to the grid position, and the camera is snapped
            // to it.
            BuildStage(); EnterHaven(true, "capital"); hero.godMode = true; hero.Position = world.NearestWalkable(Iso.World(52, 46)); SnapCamera(); yield return Seconds(.6f);
            yield return Shot("23_capital_freedom_plaza", true);
            // Wide overview shots move the camera by hand, enlarge the orthographic size and set
            // captureWide. Each is taken without UI, and captureWide is cleared again afterwards.
            cam.transform.position = new Vector3(Iso.World(52,47).x, Iso.World(52,47).y + 80, -100); cam.orthographicSize = 2900; captureWide = true;
            yield return Shot("25_capital_overview", false);
            captureWide = false; hero.Position = world.NearestWalkable(Iso.World(52, 23)); SnapCamera(); yield return Seconds(.5f);
            yield return Shot("32_refuge_lookout_entrance", true);
            // The relay menu is opened for its shot and closed again with Resume before the
            // lookout service is used.
            CapitalRelayMenu(); yield return Seconds(.3f); yield return Shot("27_sam_capital_transit", true); Resume();
            UseService(pickups.Find(p => p.key == "hub_lookout"));
            hero.Position = world.NearestWalkable(Iso.World(52, 23)); SnapCamera(); yield return Seconds(.6f);
            yield return Shot("24_breakline_lookout", true);
            // Switching to stage 4 and adding a hub_return entry to the gateway lets the second
            // use of the lookout service show its later state.
            stage = 4; SwitchHaven("capital"); Prefs.gateway["hub_return"] = new Dictionary<string, object> { ["stage"] = 4, ["encounter"] = 0 };
            UseService(pickups.Find(p => p.key == "hub_lookout"));
            hero.Position = world.NearestWalkable(Iso.World(54, 18)); SnapCamera(); yield return Seconds(.5f);
            yield return Shot("26_lookout_after_arcade_crown", true);
            StartLookoutPractice(false); yield return Seconds(.5f);
            // autoAim is set to the practice foe's position so the basic attack lands on the
            // target, then cleared so later steps are not affected.
            autoAim = foes.Find(f => f.practice).Position; hero.BasicAttack(); yield return Seconds(.7f); autoAim = null;
            yield return Shot("28_lookout_target_range", true);
            // Each practice mode is finished before the next one starts or the intel screen opens,
            // so only one practice mode is active per shot.
            FinishLookoutPractice(false); StartLookoutPractice(true); yield return Seconds(.8f);
            yield return Shot("29_lookout_build_simulator", true);
            FinishLookoutPractice(false); LookoutIntel(); yield return Seconds(.3f);
            yield return Shot("30_lookout_intel", true);
            // Resume closes the intel screen before the final wide shot, so it shows the expanded
            // lookout without menus.
            Resume(); cam.transform.position = new Vector3(Iso.World(52,20f).x, Iso.World(52,20f).y + 80, -100); cam.orthographicSize = 1100; captureWide = true; yield return Seconds(.3f);
            yield return Shot("31_expanded_lookout_overview", false);
            captureWide = false;
        }
    }
}
