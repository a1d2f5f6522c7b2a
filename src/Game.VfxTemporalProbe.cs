/*
 * Runs an isolated GPU check of VfxMotion2400 material motion. A disabled camera renders one
 * sprite renderer on layer 31 into a 128×128 render texture, and VfxDelta2408 and VfxEqual2408
 * compare the VfxRead2408 readbacks to test phase variation, zero strength, loop endpoints, pool
 * reset and reuse. Each material and family pass adds one row to the report, and each expectation
 * goes through Check. Pillar passes also run VfxPillarCells2414, which toggles the atlas on a
 * copied material for eight cells. VfxMissingPillar2408 uses reflection to fake a failed atlas
 * load on VfxMotion2400's private static caches, then undoes it. The outer finally restores mode
 * and render state and destroys the temporary objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeltaVik
{
    public partial class Game
    {
        // Exact isolated 2400/2404/2414/3056 GPU diagnostic. Its private camera renders fixed sprites into a small
        // render texture and compares the readbacks across motion phases, endpoints, pool resets and a short pause.
        private IEnumerator VfxTemporalProbe2408(string root, Dictionary<string, object> report)
        {
            string directory = Path.Combine(root, "temporal_probe2408");
            // An existing output folder stops the run with an IOException before anything is
            // created, so each run needs a fresh root or a cleared folder.
            if (Directory.Exists(directory)) throw new IOException("2408 diagnostic output already exists");
            Directory.CreateDirectory(directory);
            var rows = new List<object>();
            var result = new Dictionary<string, object>
            {
                ["kind"] = "isolated actual GPU RGB mechanism diagnostic; not gameplay, art or performance acceptance",
                ["phase_samples"] = new List<object> { 0.1f, 0.5f, 0.9f },
                ["rows"] = rows, ["alpha_semantics"] =
                "all composited alpha bytes compared with the SAME original blend material; additive alpha is not source PNG alpha",
                ["rgb_rule"] = "baseline alpha >=8; >=2 RGB byte change in max(4,ceil(1% visible)) pixels for each adjacent phase pair",
                ["loop_rule"] = "analytic families 0/1 max RGB delta <=1 readback byte; Pillar atlas endpoints are distinct one-shot material frames",
                ["pillar_carriers"] = "fixed diagnostic start dimensions from Slam/Nova radius100 and Blink; real route observations are separate"
            };
            // The result is attached to the report before any rendering, and rows is filled in
            // place, so finished rows stay in the report if a later step throws.
            report["temporal_probe2408"] = result;

            // The active render texture, the sRGB write flag and the game mode are captured here
            // and put back in the outer finally.
            RenderTexture previous = RenderTexture.active;
            bool srgb = GL.sRGBWrite;
            // These start as null so the finally block can tell which objects were actually
            // created; a failed render texture creation throws and still reaches that cleanup.
            GameObject cameraObject = null, rendererObject = null;
            RenderTexture target = null;
            Texture2D pixels = null;
            GameMode savedMode = mode;
            try
            {
                target = new RenderTexture(128, 128, 16, RenderTextureFormat.ARGB32);
                if (!target.Create()) throw new InvalidOperationException("2408 render texture creation failed");
                pixels = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                cameraObject = new GameObject("VFX2408 isolated camera");
                Camera camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled so Unity does not render it on its own each frame, and
                // its culling mask includes only layer 31, the layer given to the renderer below.
                camera.enabled = false; camera.orthographic = true; camera.aspect = 1f;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
                camera.cullingMask = 1 << 31; camera.nearClipPlane = .01f; camera.farClipPlane = 100f;
                camera.targetTexture = target;
                rendererObject = new GameObject("VFX2408 fixed renderer"); rendererObject.layer = 31;
                SpriteRenderer r = rendererObject.AddComponent<SpriteRenderer>();
                // This tint, with alpha 0.6, is fixed for the whole run; each phase checks that
                // Apply left it, the sprite and the transform as they were.
                r.color = new Color(.45f, .35f, .25f, .6f);
                // Materials and labels are parallel arrays. Indices 0 and 1 are the two base art
                // materials, and indices 2 to 5 are surface materials, which get the extra
                // surface-cell check.
                Material[] materials = { Art.SpriteMat, Art.AdditiveMat,
                    HostileCrescentSurface2151.Material(false,false), HostileCrescentSurface2151.Material(false,true),
                    HostileCrescentSurface2151.Material(true,false), HostileCrescentSurface2151.Material(true,true) };
                string[] labels = { "sprite", "additive", "surface_body_sprite", "surface_body_additive",
                    "surface_core_sprite", "surface_core_additive" };
                // The array is indexed by family value, so its order must follow
                // VfxMotion2400.Family from 0 to Energy. Its 11 entries are the same count used by
                // the "% 11" wrap below.
                Sprite[] sprites = { HostileVfx.Glow, HostileVfx.Rim, HostileVfx.Beam, HostileVfx.Slash,
                    HostileVfx.Pillar, HostileVfx.Smoke, HostileVfx.Chunk, HostileVfx.Runes, HostileVfx.Spark,
                    HostileVfx.Flare, HostileVfx.Swirl };
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    // For an unsupported material, Check records the miss and the material is then
                    // skipped rather than rendered.
                    Check(material != null && material.shader != null && material.shader.isSupported, "2408 supported original " + labels[materialIndex]);
                    if (material == null || material.shader == null || !material.shader.isSupported) continue;
                    for (int family = 0; family <= (int)VfxMotion2400.Family.Energy; family++)
                    {
                        // Pillar with the two base materials runs three times, once for each fixed
                        // size passed to Art.Fit below. Every other pair runs once, so its label
                        // ends in _0.
                        int repeat = family == (int)VfxMotion2400.Family.Pillar && materialIndex < 2 ? 3 : 1;
                        for (int repeatIndex = 0; repeatIndex < repeat; repeatIndex++)
                        {
                            string label = labels[materialIndex] + "_" + ((VfxMotion2400.Family)family) + "_" + repeatIndex;
                            // Each pass starts from a reset renderer and an identity transform, so
                            // nothing from the previous pass leaks into its baseline.
                            VfxMotion2400.Reset(r);
                            r.sharedMaterial = material; r.sprite = sprites[family];
                            r.transform.position = Vector3.zero; r.transform.rotation = Quaternion.identity; r.transform.localScale = Vector3.one;
                            if (family == (int)VfxMotion2400.Family.Pillar) Art.Fit(r, repeatIndex == 0 ? new Vector2(90,110) :
                                repeatIndex == 1 ? new Vector2(70,120) : new Vector2(80,280));
                            Bounds bounds = r.bounds;
                            // Orthographic size is half the view height, so 0.55 of the larger
                            // bounds extent leaves a 5% margin on each side. For bounds of 2 by 4
                            // the size is 2.2 and the view is 4.4 units tall.
                            camera.orthographicSize = Mathf.Max(bounds.size.x, bounds.size.y) * .55f;
                            camera.transform.position = new Vector3(bounds.center.x, bounds.center.y, -20f);
                            // These captured values are the reference for the sprite, tint and
                            // geometry check inside the phase loop.
                            Sprite fixedSprite = r.sprite; Color fixedColor = r.color; Vector3 fixedScale = r.transform.localScale;
                            Vector3 fixedPosition = r.transform.position; Quaternion fixedRotation = r.transform.rotation;
                            MaterialPropertyBlock block = new MaterialPropertyBlock();
                            r.GetPropertyBlock(block);
                            // Two sentinel properties that motion does not use are planted in the
                            // block; later checks prove Apply and Reset keep unrelated block
                            // entries.
                            block.SetFloat("_VfxProbeSentinel2408", .375f);
                            block.SetVector("_VfxProbeVector2408", new Vector4(.1f, .2f, .3f, .4f)); r.SetPropertyBlock(block);
                            // This baseline readback is taken before any motion is applied; the
                            // alpha of every later readback is compared against it.
                            Color32[] original = VfxRead2408(camera, target, pixels);
                            bool zeroApplied = VfxMotion2400.Apply(r, .5f, (VfxMotion2400.Family)family);
                            // Apply at phase 0.5, then force strength to 0 in the block. The
                            // readback must match the baseline within one RGB byte with no alpha
                            // change, showing the motion shader reproduces the original look.
                            r.GetPropertyBlock(block); block.SetFloat("_VfxStrength2400", 0); r.SetPropertyBlock(block);
                            Dictionary<string, object> zero = VfxDelta2408(original, VfxRead2408(camera, target, pixels));
                            Check(zeroApplied && (int)zero["max_rgb_delta"] <= 1 && (int)zero["alpha_changed"] == 0, "2408 motion shader retains original RGB/surface pipeline at strength0 " + label);
                            // Reset again so the phase sweep starts from the plain material.
                            VfxMotion2400.Reset(r);
                            List<Color32[]> phaseMaps = new List<Color32[]>(); var phases = new List<object>();
                            foreach (float phase in new[] {.1f, .5f, .9f})
                            {
                                bool applied = VfxMotion2400.Apply(r, phase, (VfxMotion2400.Family)family);
                                Check(applied, "2408 apply " + label + " phase " + phase);
                                var state = VfxOpticalState2408(r);
                                Color32[] map = VfxRead2408(camera, target, pixels); phaseMaps.Add(map);
                                Dictionary<string, object> delta = VfxDelta2408(original, map);
                                // Motion may change RGB, but composited alpha must stay identical
                                // to the baseline at every phase.
                                Check((int)delta["alpha_changed"] == 0, "2408 original blended coverage " + label + " phase " + phase);
                                r.GetPropertyBlock(block);
                                Check(block.GetFloat("_VfxProbeSentinel2408")==.375f && block.GetVector("_VfxProbeVector2408")==new Vector4(.1f,.2f,.3f,.4f) && block.GetFloat("_VfxPhase2400")==phase, "2408 preserve unrelated MPB/local phase " + label);
                                Rect rect = r.sprite.textureRect; Texture2D sourceTexture = r.sprite.texture;
                                // The expected rectangle is the sprite's texture rect in
                                // normalized UV; an x offset of 64 in a 256-pixel-wide texture
                                // gives 0.25.
                                Check(block.GetVector("_VfxSpriteRect2400") == new Vector4(rect.x/sourceTexture.width, rect.y/sourceTexture.height, rect.width/sourceTexture.width, rect.height/sourceTexture.height), "2408 actual source sprite UV rectangle " + label);
                                Check(r.sprite==fixedSprite && r.color==fixedColor && r.transform.localScale==fixedScale && r.transform.position==fixedPosition && r.transform.rotation==fixedRotation, "2408 fixed sprite/tint/geometry " + label);
                                // Surface materials must keep their surface texture and region on
                                // the installed material, with the has-surface flag set to 1.
                                if (materialIndex >= 2)
                                {
                                    Check(r.sharedMaterial.GetTexture("_SurfaceTex") == material.GetTexture("_SurfaceTex") &&
                                          r.sharedMaterial.GetVector("_SurfaceRegion") == material.GetVector("_SurfaceRegion") &&
                                          r.sharedMaterial.GetFloat("_VfxHasSurface2400") == 1,
                                        "2408 retain surface cell " + label);
                                }
                                // For Pillar, the installed material must have phase mode on and
                                // use the atlas loaded from Resources at vfx/pillar_motion2404.
                                if (family == (int)VfxMotion2400.Family.Pillar)
                                    Check(r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 1 && r.sharedMaterial.GetTexture("_VfxPhaseTex2400") == Resources.Load<Texture2D>("vfx/pillar_motion2404"),
                                        "2408 installed eight-phase Pillar atlas " + label);
                                string png = null;
                                // Samples are saved only for Pillar with the two base materials
                                // and for Crescent with the sprite-blend surface materials (indices 2
                                // and 4). The file suffix is phase*10 rounded: 1, 5 or 9.
                                if ((family == (int)VfxMotion2400.Family.Pillar && materialIndex < 2) ||
                                    (family == (int)VfxMotion2400.Family.Crescent && (materialIndex == 2 || materialIndex == 4)))
                                { png = label + "_" + Mathf.RoundToInt(phase * 10) + ".png";
                                    // The PNG is written from the readback texture that was just
                                    // filled for this phase.
                                    VfxPng2408(Path.Combine(directory, png), pixels); }
                                phases.Add(new Dictionary<string, object>{ ["phase"] = phase,
                                    ["gpu_rgba_fnv1a"] = VfxHash2408(map), ["versus_original"] = delta,
                                    ["state"] = state, ["png"] = png });
                            }
                            // After the loop the renderer holds the material installed at phase
                            // 0.9. The cell probe reads that material and puts it back when done.
                            List<object> pillarCells = null;
                            if (family == (int)VfxMotion2400.Family.Pillar)
                                pillarCells = VfxPillarCells2414(r, camera, target, pixels, original, directory, label);
                            Dictionary<string, object> d01 = VfxDelta2408(phaseMaps[0], phaseMaps[1]);
                            Dictionary<string, object> d12 = VfxDelta2408(phaseMaps[1], phaseMaps[2]);
                            // The threshold is the larger of 4 and 1% of the first pair's visible
                            // pixels, rounded up: 1000 visible need 10 changed, and 250 visible
                            // need max(4, 3) = 4. The same threshold applies to both adjacent
                            // pairs.
                            int required = Mathf.Max(4, Mathf.CeilToInt((int)d01["visible"] * .01f));
                            Check((int)d01["visible_rgb_changed_ge2"]>=required && !((int)d12["visible_rgb_changed_ge2"]<required), "2408 visible RGB phase variation " + label + " required="+required);
                            // Energy passes whose sprite has phase role 2 and whose installed
                            // material has phase mode on are treated as a one-shot atlas, like
                            // Pillar.
                            bool swirlAtlas = family == (int)VfxMotion2400.Family.Energy && HostileVfx.MaterialPhaseRole3056(r.sprite) == 2 && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==1;
                            // Phases 0 and 1 are rendered as loop endpoints. Analytic families
                            // must match within one RGB byte with no alpha change. Pillar is
                            // exempt from this check, and Swirl atlas passes keep only the alpha
                            // rule.
                            VfxMotion2400.Apply(r, 0, (VfxMotion2400.Family)family); Color32[] endpoint0 = VfxRead2408(camera, target, pixels);
                            VfxMotion2400.Apply(r, 1, (VfxMotion2400.Family)family); Color32[] endpoint1 = VfxRead2408(camera, target, pixels);
                            Dictionary<string, object> endpoints = VfxDelta2408(endpoint0, endpoint1);
                            if (family != (int)VfxMotion2400.Family.Pillar && !swirlAtlas)
                                Check((int)endpoints["max_rgb_delta"] <= 1 && (int)endpoints["alpha_changed"] == 0, "2408 analytic loop endpoints " + label);
                            if (swirlAtlas) Check((int)endpoints["alpha_changed"] == 0, "3078 Swirl atlas endpoints keep original blended coverage " + label);
                            // Reset must bring back the original shared material, zero strength
                            // and phase, both sentinels, and a readback byte-identical to the
                            // baseline.
                            VfxMotion2400.Reset(r); r.GetPropertyBlock(block); Color32[] restored = VfxRead2408(camera, target, pixels);
                            Check(r.sharedMaterial == material && block.GetFloat("_VfxStrength2400") == 0 && block.GetFloat("_VfxPhase2400") == 0 && block.GetFloat("_VfxProbeSentinel2408") == .375f && block.GetVector("_VfxProbeVector2408") == new Vector4(.1f,.2f,.3f,.4f) && VfxEqual2408(original, restored), "2408 pool reset original material/RGBA/MPB " + label);
                            // Exercise the actual family argument which the next instance sends, proving the reset state is reused.
                            bool reused = VfxMotion2400.Apply(r, .5f, (VfxMotion2400.Family)((family + 1) % 11));
                            // The next family wraps at the end, so Energy at 10 sends family 0 in
                            // this reuse step.
                            r.GetPropertyBlock(block); Check(reused && block.GetFloat("_VfxFamily2400") == ((family + 1) % 11) && block.GetFloat("_VfxPhase2400") == .5f, "2408 pool reuse family/phase " + label);
                            VfxMotion2400.Reset(r);
                            // The sprite key is read after the final Reset, from the same fixed
                            // sprite.
                            rows.Add(new Dictionary<string, object>{ ["label"] = label,
                                ["original_shader"] = material.shader.name, ["fixed_sprite"] = VfxSpriteKey1496(r),
                                ["fixed_scale"] = new List<object>{fixedScale.x, fixedScale.y, fixedScale.z},
                                ["original_rgba_fnv1a"] = VfxHash2408(original), ["phases"] = phases,
                                ["pair_01"] = d01, ["pair_12"] = d12, ["pillar_exact_cells2414"] = pillarCells,
                                ["minimum_changed_visible_pixels"] = required, ["zero_strength_versus_original"] = zero,
                                ["endpoint_delta"] = endpoints, ["endpoint_interpretation"] =
                                    family == (int)VfxMotion2400.Family.Pillar ? "one-shot atlas: difference allowed, not a seamless material loop" : "analytic loop: <=1 RGB byte quantization" });
                            if (swirlAtlas)
                            {
                                // The row for this pass is the last one added just above; its
                                // interpretation text is replaced and a 3056 flag is added.
                                Dictionary<string, object> row3056 = (Dictionary<string, object>)rows[rows.Count - 1];
                                row3056["material_phases3056_on"] = true;
                                row3056["endpoint_interpretation"] = "one-shot 3056 Swirl atlas: difference allowed, not a seamless material loop";
                            }
                        }
                    }
                }
                // Pause check: Glow on the sprite material at phase 0.5 is captured, and after the
                // paused frames the material, the pixels and the phase must be unchanged, so the
                // effect does not advance with global time.
                VfxMotion2400.Reset(r); r.sharedMaterial = Art.SpriteMat; r.sprite = HostileVfx.Glow;
                VfxMotion2400.Apply(r, .5f, VfxMotion2400.Family.Glow); Material heldMaterial = r.sharedMaterial;
                Dictionary<string, object> held = VfxOpticalState2408(r); Color32[] heldPixels = VfxRead2408(camera, target, pixels);
                // Pause mode lasts only for the Frames(3) wait; the outer finally restores the
                // saved mode.
                mode = GameMode.Pause; yield return Frames(3);
                result["isolated_pause_before"] = held; result["isolated_pause_after"] = VfxOpticalState2408(r);
                Check(r.sharedMaterial == heldMaterial && VfxEqual2408(heldPixels, VfxRead2408(camera, target, pixels)) && VfxPhase2408(r) == .5f,
                    "2408 fixed local phase has no global-time drift across paused frames");
                VfxMotion2400.Reset(r);
                // This runs after Reset, so the missing-atlas probe starts from a plain renderer
                // and leaves the sprite material on it.
                result["missing_optional_pillar"] = VfxMissingPillar2408(r, camera, target, pixels);
                // A material on the Sprites/Default shader is a control that Apply is expected to
                // refuse. Apply must return false and leave the material, every listed block value
                // and the pixels exactly as they were.
                Shader unsupportedShader = Shader.Find("Sprites/Default"); Material alien = null;
                try
                {
                    Check(unsupportedShader != null && unsupportedShader.isSupported, "2408 unsupported helper shader control is available");
                    if (unsupportedShader != null && unsupportedShader.isSupported)
                    {
                        alien = new Material(unsupportedShader); r.sharedMaterial = alien;
                        Color32[] alienBefore = VfxRead2408(camera, target, pixels);
                        MaterialPropertyBlock blockBefore = new MaterialPropertyBlock(); r.GetPropertyBlock(blockBefore);
                        // A new sentinel value, 0.625, marks this control separately from the rows
                        // above.
                        blockBefore.SetFloat("_VfxProbeSentinel2408", .625f); r.SetPropertyBlock(blockBefore);
                        // Block values are captured before Apply so each can be compared after it.
                        float p=blockBefore.GetFloat("_VfxPhase2400"), f=blockBefore.GetFloat("_VfxFamily2400"), s=blockBefore.GetFloat("_VfxStrength2400");
                        Vector4 v=blockBefore.GetVector("_VfxSpriteRect2400"), sentinel=blockBefore.GetVector("_VfxProbeVector2408");
                        bool unsupportedGap=VfxMotion2400.Apply(r,.9f,VfxMotion2400.Family.Flare);
                        r.GetPropertyBlock(blockBefore);
                        bool unchanged=!unsupportedGap && r.sharedMaterial==alien && blockBefore.GetFloat("_VfxProbeSentinel2408")==.625f &&
                            blockBefore.GetFloat("_VfxPhase2400")==p && blockBefore.GetFloat("_VfxFamily2400")==f &&
                            blockBefore.GetFloat("_VfxStrength2400")==s && blockBefore.GetVector("_VfxSpriteRect2400")==v &&
                            blockBefore.GetVector("_VfxProbeVector2408")==sentinel && VfxEqual2408(alienBefore, VfxRead2408(camera, target, pixels));
                        result["unsupported_shader_unchanged"] = unchanged; Check(unchanged, "2408 unsupported shader retains original pixels/material/MPB");
                    }
                }
                finally
                {
                    // This inner finally puts the sprite material back and destroys the temporary
                    // material even when a check throws.
                    r.sharedMaterial = Art.SpriteMat;
                    if (alien) Object.Destroy(alien);
                }
                result["row_count"] = rows.Count;
            }
            finally
            {
                // This runs when the coroutine ends, throws or is disposed. Each object is cleaned
                // up only if it was created, and the renderer is reset before it is destroyed.
                mode = savedMode; RenderTexture.active = previous; GL.sRGBWrite = srgb;
                if (rendererObject) { VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>()); Object.Destroy(rendererObject); }
                // The camera's target is cleared before the render texture it points to is
                // released and destroyed.
                if (cameraObject) { cameraObject.GetComponent<Camera>().targetTexture = null; Object.Destroy(cameraObject); }
                if (target) { target.Release(); Object.Destroy(target); }
                if (pixels) Object.Destroy(pixels);
            }
        }

        // 2414 measures the installed Pillar atlas contribution at each of its eight cells by reading back a borrowed
        // copy of the material with the atlas enabled and disabled. Sprite, tint, geometry, strength and phase stay fixed.
        private List<object> VfxPillarCells2414(SpriteRenderer r, Camera camera, RenderTexture target, Texture2D pixels,
            Color32[] baseline, string directory, string label)
        {
            var rows = new List<object>();
            const int columns = 4;
            Material material = r.sharedMaterial;
            // The block captured at entry is restored in the finally, which undoes the phases
            // written for each cell.
            MaterialPropertyBlock block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
            Sprite fixedSprite = r.sprite; Color fixedColor = r.color; Vector3 fixedPosition = r.transform.position;
            Quaternion fixedRotation = r.transform.rotation; Vector3 fixedScale = r.transform.localScale;
            float enabled = material.GetFloat("_VfxPhaseOn2400"); Texture installedTexture = material.GetTexture("_VfxPhaseTex2400");
            // The atlas counts as installed only when phase mode is 1 and the texture is exactly
            // 1774 by 887 pixels. Otherwise the failed check is recorded and an empty list is
            // returned.
            bool installed = enabled == 1 && installedTexture != null && installedTexture.width == 1774 && installedTexture.height == 887;
            Check(installed, "2414 exact-cell probe has the installed enabled Pillar atlas " + label);
            if (!installed) return rows;
            Material borrowed = null;
            try
            {
                // Phase mode is toggled on a copy, so the shared cached variant stays untouched;
                // the check near the end of each cell confirms this.
                borrowed = new Material(material); r.sharedMaterial = borrowed;
                MaterialPropertyBlock phaseBlock = new MaterialPropertyBlock();
                for (int cell = 0; cell < 8; cell++)
                {
                    // Phase steps by 1/7, so cell 0 is phase 0 and cell 7 is phase 1. The recorded
                    // phase*7 gives back the cell, at column cell%4 and row cell/4, so cell 5 is
                    // column 1, row 1.
                    float phase = cell / 7f;
                    // Only the phase is written into the block; family and strength stay as Apply
                    // left them and are checked below.
                    r.GetPropertyBlock(phaseBlock); phaseBlock.SetFloat("_VfxPhase2400", phase); r.SetPropertyBlock(phaseBlock);
                    borrowed.SetFloat("_VfxPhaseOn2400", 1);
                    Color32[] on = VfxRead2408(camera, target, pixels);
                    string onPng = null;
                    // Cell images are saved only for the first sprite-material Pillar pass, once
                    // with the atlas on and once with it off.
                    if (label == "sprite_Pillar_0") { onPng = label + "_cell" + cell + "_on.png"; VfxPng2408(Path.Combine(directory, onPng), pixels); }
                    borrowed.SetFloat("_VfxPhaseOn2400", 0);
                    Color32[] off = VfxRead2408(camera, target, pixels);
                    string offPng = null;
                    if (label == "sprite_Pillar_0") { offPng = label + "_cell" + cell + "_off.png"; VfxPng2408(Path.Combine(directory, offPng), pixels); }
                    Dictionary<string, object> activeVsOff = VfxDelta2408(off, on);
                    Dictionary<string, object> onVsOriginal = VfxDelta2408(baseline, on);
                    Dictionary<string, object> offVsOriginal = VfxDelta2408(baseline, off);
                    // This uses the same rule of 1% rounded up, with a minimum of 4, but applied
                    // to atlas on versus off at one cell.
                    int requiredCell = Mathf.Max(4, Mathf.CeilToInt((int)activeVsOff["visible"] * .01f));
                    Check((int)activeVsOff["visible_rgb_changed_ge2"] >= requiredCell,
                        "2414 atlas contributes visible RGB at exact cell " + cell + " " + label + " required=" + requiredCell);
                    // The on and off renders must both keep the baseline's composited alpha, and
                    // their difference must have no alpha change.
                    Check((int)onVsOriginal["alpha_changed"] == 0 && (int)offVsOriginal["alpha_changed"] == 0 &&
                          (int)activeVsOff["alpha_changed"] == 0, "2414 atlas ON/OFF retains original blended coverage " + label + " cell " + cell);
                    r.GetPropertyBlock(phaseBlock);
                    // Family 4 and strength 1 are the block values this check expects for every
                    // Pillar cell.
                    Check(phaseBlock.GetFloat("_VfxPhase2400") == phase && phaseBlock.GetFloat("_VfxFamily2400") == 4 &&
                          phaseBlock.GetFloat("_VfxStrength2400") == 1, "2414 same local phase/family/strength for ON/OFF " + label);
                    Check(r.sprite == fixedSprite && r.color == fixedColor && r.transform.position == fixedPosition && r.transform.rotation == fixedRotation && r.transform.localScale == fixedScale,
                        "2414 fixed source sprite/tint/geometry " + label);
                    Check(material.GetFloat("_VfxPhaseOn2400") == enabled && material.GetTexture("_VfxPhaseTex2400") == installedTexture,
                        "2414 borrowed cached variant remains unchanged " + label);
                    rows.Add(new Dictionary<string, object> { ["expected_atlas_frame"]=cell, ["phase"]=phase,
                        ["source_linear_frame_position"]=phase*7, ["expected_cell_column"]=cell%columns,
                        ["expected_cell_row_from_top"]=cell/columns, ["same_phase_on_off"]=true,
                        ["on_gpu_rgba_fnv1a"]=VfxHash2408(on), ["off_gpu_rgba_fnv1a"]=VfxHash2408(off),
                        ["visible_rgb_contribution"]=activeVsOff, ["minimum_changed_visible_pixels"]=requiredCell,
                        ["on_versus_original_coverage"]=onVsOriginal, ["off_versus_original_coverage"]=offVsOriginal,
                        ["on_png"]=onPng, ["off_png"]=offPng, ["limit"]="expected cell follows the shader's phase*7 atlas rule; GPU ON/OFF proves contribution, not semantic art quality or a production method" });
                }
            }
            finally
            {
                r.sharedMaterial = material; r.SetPropertyBlock(block);
                if (borrowed) Object.Destroy(borrowed);
            }
            return rows;
        }

        /// <summary>
        /// Simulates a failed optional atlas load by setting VfxMotion2400's private static loader
        /// fields through reflection. Pillar must then fall back to procedural motion: phase mode
        /// off, at least 4 pixels changing RGB by 2 or more between phases 0.1 and 0.5, and alpha
        /// equal to the baseline.
        /// </summary>
        private Dictionary<string, object> VfxMissingPillar2408(SpriteRenderer r, Camera camera, RenderTexture target, Texture2D pixels)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            Type motion = typeof(VfxMotion2400);
            FieldInfo tried = motion.GetField("triedPillar", flags), cached = motion.GetField("pillar", flags),
                variants = motion.GetField("variants", flags), originals = motion.GetField("originals", flags);
            // If any field is missing, this throws before any state has been changed.
            if (tried == null || cached == null || variants == null || originals == null) throw new MissingFieldException("2408 optional atlas control fields missing");
            var variantMap = (Dictionary<Material, Material[]>)variants.GetValue(null);
            var originalMap = (Dictionary<Material, Material>)originals.GetValue(null);
            // The previous loader flag and cached atlas are saved so the finally can write them
            // back.
            object oldTried = tried.GetValue(null), oldCached = cached.GetValue(null);
            // A fresh copy of the sprite material is the base, so variants built for it use a key
            // no other renderer has and can be removed afterwards.
            Material missingBase = new Material(Art.SpriteMat);
            Material[] inserted = null;
            try
            {
                VfxMotion2400.Reset(r); r.sharedMaterial = missingBase; r.sprite = HostileVfx.Pillar;
                Color32[] original = VfxRead2408(camera, target, pixels);
                // Negative cache carries the failed optional-resource state without throwing or mutating normal art.
                tried.SetValue(null, true); cached.SetValue(null, null);
                bool applied = VfxMotion2400.Apply(r, .1f, VfxMotion2400.Family.Pillar);
                Color32[] procedural = VfxRead2408(camera, target, pixels);
                // Fallback means Apply succeeded and the installed material has phase mode 0.
                bool disabled = applied && r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0;
                VfxMotion2400.Apply(r, .5f, VfxMotion2400.Family.Pillar);
                Color32[] proceduralPhase = VfxRead2408(camera, target, pixels);
                Dictionary<string, object> phaseDelta = VfxDelta2408(procedural, proceduralPhase);
                Dictionary<string, object> restored = VfxDelta2408(original, proceduralPhase);
                Check(disabled && (int)phaseDelta["visible_rgb_changed_ge2"] >= 4 && (int)restored["alpha_changed"] == 0,
                    "2408 missing optional Pillar atlas keeps procedural RGB motion and original blended coverage");
                return new Dictionary<string, object> { ["kind"]="controlled optional-loader absence, not a naturally missing shipped resource",
                    ["applied_procedural"]=disabled, ["phase_delta"]=phaseDelta, ["versus_original"]=restored };
            }
            finally
            {
                VfxMotion2400.Reset(r); r.sharedMaterial = Art.SpriteMat; tried.SetValue(null, oldTried); cached.SetValue(null, oldCached);
                // Variant arrays built for the throwaway base leave the variant map. Each non-null
                // entry in the first 11 slots is removed from the originals map and destroyed, so
                // the caches keep no reference to destroyed materials.
                if (variantMap.TryGetValue(missingBase, out inserted))
                {
                    variantMap.Remove(missingBase);
                    for (int i=0; i<11; i++) if (inserted[i] != null) { originalMap.Remove(inserted[i]); Object.Destroy(inserted[i]); }
                }
                // The throwaway base is destroyed last, after its cache entries are gone.
                Object.Destroy(missingBase);
            }
        }
    }
}
