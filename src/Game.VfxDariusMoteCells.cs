/*
 * Tests the mote phase path of VfxMotion2400 on one sprite renderer, calls Check on each
 * expectation and returns the results as lists or dictionaries. The cell sampler renders twelve
 * phases through a cloned material and compares each ON, OFF and zero-strength readback with a
 * baseline and with the other phases. The fallback, null, nonfinite, protected and role controls
 * first render an analytic Flare baseline, then require the mote call to reproduce it exactly.
 * Reflection reads and writes private static state of VfxMotion2400 and FxGuidance3310R4, and each
 * method puts that state and the renderer back in nested finally blocks. Small helpers turn floats
 * and transforms into bit-exact strings, and the 4530 helpers check exact transform and colour
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Returns one row per phase sample plus a closing summary row. The renderer must have a
        /// sprite and a shared material, and baseline must be the readback of the unaffected
        /// renderer, because every zero-strength render is compared with it bit for bit.
        /// </summary>
        List<object> VfxDariusMoteCells4440(SpriteRenderer r, Camera camera,
            RenderTexture target, Texture2D pixels, Color32[] baseline,
            string directory, string label)
        {
            var rows = new List<object>();
            var source = r.sharedMaterial;
            // The starting property block is saved so the finally block can put it back exactly
            // after the wrapper has written its uniforms.
            var sourceBlock = new MaterialPropertyBlock();
            r.GetPropertyBlock(sourceBlock);
            var sprite = r.sprite;
            var color = r.color;
            var position = r.transform.position;
            var rotation = r.transform.rotation;
            var scale = r.transform.localScale;
            // The source material's phase switch and phase texture are recorded so each sample can
            // check that the wrapper left them unchanged on that shared material.
            var at = source.GetFloat("_VfxPhaseOn2400");
            var bt = source.GetTexture("_VfxPhaseTex2400");
            Material clone = null;
            Color32[] origin = null;
            Color32[] terminal = null;
            var distinct = new List<Color32[]>();
            // A bitwise fingerprint of colour and transform, compared after every sample to detect
            // any change to the renderer.
            string ct = VfxDariusMoteSource4440(r);
            try
            {
                // ON/OFF toggles go to this clone, so the source material, which other renderers
                // may share, is never written.
                clone = new Material(source);
                var block = new MaterialPropertyBlock();
                for (var dt = 0; dt < 12; dt++)
                {
                    // Samples 0 to 7 use k/7 exactly (sample 3 gives 3/7 and frame position 3).
                    // Samples 8 and 10 lie below 0, and 9 and 11 lie above 1. Clamp01 maps them to
                    // 0 and 1, so they must render like samples 0 and 7.
                    var phaseInput = dt == 10 ? -1.52587890625e-5f :
                                     (dt == 9 ? 2f :
                                      (dt == 8 ? -1f :
                                       (dt == 11 ? 1.0000152587890625f :
                                        dt / 7f)));
                    var phase = Mathf.Clamp01(phaseInput);
                    // The wrapper runs while the source material is assigned. The block it leaves
                    // is captured, and then the clone is swapped in, so the clone renders with
                    // those same uniforms.
                    r.sharedMaterial = source;
                    var analytic = VfxMotion2400.ApplyDariusMote4423(r, phaseInput, true);
                    r.GetPropertyBlock(block);
                    r.sharedMaterial = clone;
                    clone.SetFloat("_VfxPhaseOn2400", 1f);
                    // The ON and OFF reads share the same uniforms and differ only in the clone's
                    // phase switch, so their delta is the authored texture's contribution alone.
                    var on = VfxRead2408(camera, target, pixels);
                    string qt = label + "_sample" + dt + "_on.png";
                    VfxPng2408(Path.Combine(directory, qt), pixels);
                    clone.SetFloat("_VfxPhaseOn2400", 0f);
                    var off = VfxRead2408(camera, target, pixels);
                    string st = label + "_sample" + dt + "_off.png";
                    VfxPng2408(Path.Combine(directory, st), pixels);
                    // With strength 0 in the block, both the OFF and the ON render must equal the
                    // baseline exactly.
                    block.SetFloat("_VfxStrength2400", 0f);
                    r.SetPropertyBlock(block);
                    var zero = VfxRead2408(camera, target, pixels);
                    var zeroEqual = VfxEqual2408(baseline, zero);
                    Check(zeroEqual,
                        "4440 coloured source zero-strength full RGBA exact " +
                        label + " " + dt);
                    clone.SetFloat("_VfxPhaseOn2400", 1f);
                    var onAuthoredZero = VfxRead2408(camera, target, pixels);
                    var onAuthoredZeroEqual =
                        VfxEqual2408(baseline, onAuthoredZero);
                    Check(onAuthoredZeroEqual,
                        "4440 coloured source authored-ON zero-strength full RGBA exact " +
                        label + " " + dt);
                    // The switch goes back to OFF and the strength back to 1 before the block is
                    // read again for the uniform checks below.
                    clone.SetFloat("_VfxPhaseOn2400", 0f);
                    block.SetFloat("_VfxStrength2400", 1f);
                    r.SetPropertyBlock(block);
                    var contribution = VfxDelta2408(off, on);
                    var originalOn = VfxDelta2408(baseline, on);
                    var originalOff = VfxDelta2408(baseline, off);
                    // The required number of changed pixels is at least 4, or 1% of visible pixels
                    // rounded up. For example, 1000 visible pixels need 10, while 200 visible
                    // pixels give 2 and are raised to 4.
                    var minimumChanged = Mathf.Max(4,
                        Mathf.CeilToInt((int)contribution["visible"] * .01f));
                    // Samples 8 to 11 repeat an endpoint, so only the k/7 cells must show a
                    // contribution.
                    if (dt < 8)
                    {
                        Check((int)contribution["visible_rgb_changed_ge2"]
                                  >= minimumChanged,
                            "4440 authored RGB contributes at exact k/7 cell " +
                            dt + " " + label);
                    }
                    // Alpha must stay equal between OFF and ON and against the baseline, so the
                    // effect changes RGB only.
                    Check((int)contribution["alpha_changed"] == 0 &&
                              (int)originalOn["alpha_changed"] == 0 &&
                              (int)originalOff["alpha_changed"] == 0,
                        "4440 all phase ON/OFF samples preserve original coloured-source alpha " +
                        label + " " + dt);
                    // The block is read again because strength was rewritten above. It must now
                    // match what the wrapper wrote.
                    r.GetPropertyBlock(block);
                    // The sentinel must already hold .625 in the renderer's block before this
                    // method is called. If it still reads .625 here, the wrapper kept that
                    // existing value.
                    var sourceUnchanged = r.sprite == sprite &&
                        ct == VfxDariusMoteSource4440(r) &&
                        block.GetFloat("_VfxProbeSentinel2408") == .625f;
                    // The sprite rect uniform must equal the texture rect divided by the texture
                    // size, compared exactly. A rect at x=64 and 32 wide in a 256-wide texture
                    // gives 0.25 and 0.125.
                    var uv = block.GetVector("_VfxSpriteRect2400");
                    var textureRect = sprite.textureRect;
                    var cacheTexture = sprite.texture;
                    sourceUnchanged = sourceUnchanged &&
                        uv.Equals(new Vector4(
                            textureRect.x / cacheTexture.width,
                            textureRect.y / cacheTexture.height,
                            textureRect.width / cacheTexture.width,
                            textureRect.height / cacheTexture.height));
                    // Phase is compared by bit pattern with the clamped value, so for sample 9
                    // (input 2) the block must hold exactly 1f. Family must be 9 and strength 1.
                    var uniformsWritten = analytic &&
                        VfxDariusMoteBits4440(
                            block.GetFloat("_VfxPhase2400")) ==
                            VfxDariusMoteBits4440(phase) &&
                        block.GetFloat("_VfxFamily2400") == 9f &&
                        block.GetFloat("_VfxStrength2400") == 1f;
                    // The shared source must still hold the switch and texture recorded before the
                    // loop.
                    var sourceStillBorrows =
                        source.GetFloat("_VfxPhaseOn2400") == at &&
                        source.GetTexture("_VfxPhaseTex2400") == bt;
                    Check(sourceUnchanged && uniformsWritten && sourceStillBorrows,
                        "4440 fixed source/one-shot phase and untouched borrowed cache " +
                        label + " " + dt);
                    // Each k/7 ON render is compared with all earlier ones and then kept for later
                    // samples.
                    if (dt < 8)
                    {
                        foreach (var old in distinct)
                        {
                            Check(!VfxEqual2408(old, on),
                                "4440 eight k/7 ON outputs must be pairwise distinct " +
                                label + " " + dt);
                        }
                        distinct.Add(on);
                    }
                    // The loop order sets origin at sample 0 and terminal at sample 7 before
                    // samples 8 to 11 compare against them.
                    if (dt == 0) origin = on;
                    if (dt == 7) terminal = on;
                    // Samples 8 and 10 (clamped to 0) must match origin, and samples 9 and 11
                    // (clamped to 1) must match terminal.
                    var clampEqualsEndpoint = dt < 8 ||
                        VfxEqual2408(dt == 8 || dt == 10 ? origin : terminal, on);
                    Check(clampEqualsEndpoint,
                        "4440 actual wrapper clamp endpoint RGBA equality " +
                        label + " " + dt);
                    // The row's cell records the endpoint that a clamped sample maps to, and its
                    // own index for k/7 samples.
                    rows.Add(new Dictionary<string, object> {
                        {"sample", dt},
                        {"input_phase", phaseInput},
                        {"phase", phase},
                        {"cell", dt >= 8 ? (dt == 8 || dt == 10 ? 0 : 7) : dt},
                        {"one_shot_frame_position", phase * 7f},
                        {"on_png", qt},
                        {"off_png", st},
                        {"on_rgba_fnv1a", VfxHash2408(on)},
                        {"off_rgba_fnv1a", VfxHash2408(off)},
                        {"contribution", contribution},
                        {"minimum_changed_visible_pixels", minimumChanged},
                        {"original_on", originalOn},
                        {"original_off", originalOff},
                        {"zero_strength_original", zeroEqual},
                        {"zero_strength_authored_on_original",
                            onAuthoredZeroEqual},
                        {"clamp_endpoint_exact", clampEqualsEndpoint},
                        {"same_source_phase_cache",
                            sourceUnchanged && uniformsWritten &&
                                sourceStillBorrows}
                    });
                }
                // All pairs are checked again after the loop, and there must be exactly eight
                // stored outputs.
                var uniqueCount = distinct.Count == 8;
                for (int a = 0; a < distinct.Count; a++)
                    for (int b = 0; b < a; b++)
                        uniqueCount &= !VfxEqual2408(distinct[a], distinct[b]);
                Check(uniqueCount,
                    "4440 eight complete rendered ON RGBA outputs are distinct " +
                    label);
                rows.Add(new Dictionary<string, object> {
                    {"eight_distinct_on_rgba", uniqueCount},
                    {"distinct_frame_count", distinct.Count},
                    {"one_shot_not_wrapping", true},
                    {"endpoint_delta_descriptive",
                        VfxDelta2408(origin, terminal)},
                    {"limit", "finite fixed-source readbacks; no t0/t1 same-cell promise, continuity/device/art-quality acceptance"}
                });
            }
            finally
            {
                // The nested finally destroys the clone even if restoring the material or block
                // throws.
                try
                {
                    r.sharedMaterial = source;
                    r.SetPropertyBlock(sourceBlock);
                }
                finally
                {
                    if (clone) UnityEngine.Object.Destroy(clone);
                }
            }
            return rows;
        }

        /// <summary>
        /// Injects invalid phase caches into VfxMotion2400's private statics and requires the mote
        /// call to reproduce the analytic Flare render exactly. installed must be true, and a .5
        /// call must switch the clone ON, for the warm check to pass.
        /// </summary>
        Dictionary<string, object> VfxDariusMoteFallback4440(SpriteRenderer r,
            Camera camera, RenderTexture target, Texture2D pixels,
            bool installed, Material basis)
        {
            // Throws at once if either private static is absent, before any state is changed. The
            // old values are kept for the restore chain.
            const BindingFlags bind = BindingFlags.Static | BindingFlags.NonPublic;
            var type = typeof(VfxMotion2400);
            var tried = type.GetField("triedDariusMote4423", bind);
            var cache = type.GetField("dariusMotePhaseTexture4423", bind);
            if (tried == null || cache == null)
                throw new MissingFieldException("4440 Spark loader fields missing");
            bool oldTried = (bool)tried.GetValue(null);
            Texture2D oldCache = (Texture2D)cache.GetValue(null);
            Material clone = null;
            Texture2D bad = null;
            var rows = new List<object>();
            try
            {
                // The clone of basis is owned here, and its variants are released before it is
                // destroyed.
                clone = new Material(basis);
                VfxMotion2400.Reset(r);
                r.sharedMaterial = clone;
                VfxFrame3078(r, camera, Art.Tile(7));
                VfxMotion2400.ApplyDariusMote4423(r, .5f, true);
                bool warmed = installed &&
                    r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 1f;
                Check(warmed,
                    "4440 optional clone warmed before invalid/missing cache controls");
                // Control 0 leaves the cache null. Control 1 uses an 8×8 texture. Controls 2 to 4
                // share one size and differ by point filtering, repeat wrap, or a mip chain (the
                // constructor's last argument).
                for (int invalid = 0; invalid < 5; invalid++)
                {
                    try {
                        if (invalid > 0)
                        {
                            bad = new Texture2D(invalid == 1 ? 8 : 1774,
                                invalid == 1 ? 8 : 887, TextureFormat.RGBA32,
                                invalid == 4);
                            bad.filterMode = invalid == 2 ?
                                FilterMode.Point : FilterMode.Bilinear;
                            bad.wrapMode = invalid == 3 ?
                                TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                        }
                        // The tried flag is forced true and the prepared texture, or null, is
                        // written as the cache for this control.
                        tried.SetValue(null, true);
                        cache.SetValue(null, bad);
                        VfxMotion2400.Reset(r);
                        r.sharedMaterial = clone;
                        // The analytic Flare render at phase .375 gives the expected material,
                        // pixels and optical state.
                        VfxMotion2400.Apply(r, .375f,
                            VfxMotion2400.Family.Flare);
                        var before = r.sharedMaterial;
                        var expected = VfxRead2408(camera, target, pixels);
                        var expectedOptical = Json.Write(VfxOpticalState2408(r));
                        VfxMotion2400.Reset(r);
                        // The mote call must return true but leave the analytic material with its
                        // switch OFF, the same optical JSON and identical pixels.
                        var fallback =
                            VfxMotion2400.ApplyDariusMote4423(r, .375f, true) &&
                            r.sharedMaterial == before &&
                            r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                            expectedOptical == Json.Write(VfxOpticalState2408(r)) &&
                            VfxEqual2408(expected, VfxRead2408(camera, target, pixels));
                        Check(fallback,
                            "4440 missing/profile-invalid cached input keeps exact old analytic output control " + invalid);
                        rows.Add(new Dictionary<string, object> {
                            {"control", invalid},
                            {"role", new[]{"missing","wrong_size","wrong_filter",
                                "wrong_wrap","wrong_mips"}[invalid]},
                            {"analytic_fallback_exact", fallback},
                            {"runtime_format_is_not_a_guard", true}
                        });
                    } finally {
                        // Each injected texture is destroyed and cleared inside its own iteration,
                        // so the next control never sees it.
                        if (bad)
                        {
                            UnityEngine.Object.Destroy(bad);
                            bad = null;
                        }
                    }
                }
            }
            finally
            {
                // Each restore sits in its own finally so a throw in one still runs the rest: the
                // tried flag, then the cache, then the renderer, then the clone.
                try { tried.SetValue(null, oldTried); }
                finally
                {
                    try { cache.SetValue(null, oldCache); }
                    finally
                    {
                        try
                        {
                            VfxMotion2400.Reset(r);
                            r.sharedMaterial = Art.SpriteMat;
                        }
                        finally
                        {
                            if (clone)
                            {
                                // Variants cached for the clone are released before the clone
                                // itself is destroyed.
                                try { VfxReleaseDariusMoteProbe4440(clone); }
                                finally { UnityEngine.Object.Destroy(clone); }
                            }
                        }
                    }
                }
            }
            return new Dictionary<string, object> {
                {"kind", "controlled optional cache injection on one owned source only; no resource file mutation"},
                {"material", basis.shader.name},
                {"rows", rows}
            };
        }

        /// <summary>
        /// Removes every cached variant keyed by source from VfxMotion2400's three private
        /// dictionaries and destroys those variants. It reads the fields by name, so an absent
        /// field throws a NullReferenceException.
        /// </summary>
        static void VfxReleaseDariusMoteProbe4440(Material source)
        {
            const BindingFlags bind = BindingFlags.Static | BindingFlags.NonPublic;
            var type = typeof(VfxMotion2400);
            var mote = type.GetField("dariusMoteVariants4423", bind)
                .GetValue(null) as Dictionary<Material, Material>;
            var old = type.GetField("variants", bind)
                .GetValue(null) as Dictionary<Material, Material[]>;
            var owner = type.GetField("originals", bind)
                .GetValue(null) as Dictionary<Material, Material>;
            try
            {
                // The mote variant is taken out of both maps: keyed by source in one and by the
                // variant in the originals map.
                if (mote.TryGetValue(source, out var variant))
                {
                    mote.Remove(source);
                    // ReferenceEquals skips only a true null key. The Unity bool test below skips
                    // Destroy for an object that is already destroyed.
                    if (!ReferenceEquals(variant, null)) owner.Remove(variant);
                    if (variant) UnityEngine.Object.Destroy(variant);
                }
            }
            finally
            {
                // Runs in finally so legacy variants are released even if the mote removal throws.
                if (old.TryGetValue(source, out var legacy))
                {
                    old.Remove(source);
                    // Walks the first 14 slots of the legacy array. Unity's null test skips empty
                    // or destroyed entries.
                    for (int clamp = 0; clamp < 14; clamp++)
                        if (legacy[clamp] != null)
                        {
                            owner.Remove(legacy[clamp]);
                            UnityEngine.Object.Destroy(legacy[clamp]);
                        }
                }
            }
        }

        /// <summary>
        /// Reinterprets the float's IEEE bits as an int, so comparisons are exact. For example, 1f
        /// gives 1065353216, and 0f and -0f differ (0 versus int.MinValue).
        /// </summary>
        static int VfxDariusMoteBits4440(float value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
        }

        /// <summary>
        /// Joins the bit patterns of colour RGBA, position, rotation XYZW and scale into one
        /// string, so any bit-level change to these fields changes the string.
        /// </summary>
        static string VfxDariusMoteSource4440(SpriteRenderer r)
        {
            var color = r.color;
            var position = r.transform.position;
            var rotation = r.transform.rotation;
            var scale = r.transform.localScale;
            return string.Join(",", new[] {
                VfxDariusMoteBits4440(color.r), VfxDariusMoteBits4440(color.g),
                VfxDariusMoteBits4440(color.b), VfxDariusMoteBits4440(color.a),
                VfxDariusMoteBits4440(position.x),
                VfxDariusMoteBits4440(position.y),
                VfxDariusMoteBits4440(position.z),
                VfxDariusMoteBits4440(rotation.x),
                VfxDariusMoteBits4440(rotation.y),
                VfxDariusMoteBits4440(rotation.z),
                VfxDariusMoteBits4440(rotation.w),
                VfxDariusMoteBits4440(scale.x),
                VfxDariusMoteBits4440(scale.y),
                VfxDariusMoteBits4440(scale.z)
            });
        }

        /// <summary>
        /// Each rejection case must return false and leave material, sprite, optical state and
        /// pixels unchanged. A protected renderer must get the analytic output.
        /// </summary>
        List<object> VfxDariusMoteControls4440(SpriteRenderer r, Camera camera,
            RenderTexture target, Texture2D pixels)
        {
            var controls = new List<object>();
            // Passing a null renderer must return false.
            bool nullRenderer = !VfxMotion2400.ApplyDariusMote4423(
                null, .5f, true);
            Check(nullRenderer, "4440 null renderer rejected");
            controls.Add(new Dictionary<string, object> {
                {"null_renderer_rejected", nullRenderer}
            });
            VfxMotion2400.Reset(r);
            VfxFrame3078(r, camera, Art.Tile(7));
            var sourceSprite = r.sprite;
            var sourceMaterial = r.sharedMaterial;
            try
            {
                // Sprite and material are cleared one at a time, and the finally block restores
                // both even if a check throws.
                r.sprite = null;
                string optical = Json.Write(VfxOpticalState2408(r));
                var before = VfxRead2408(camera, target, pixels);
                bool noSprite = !VfxMotion2400.ApplyDariusMote4423(
                    r, .5f, true) && r.sprite == null &&
                    r.sharedMaterial == sourceMaterial &&
                    optical == Json.Write(VfxOpticalState2408(r)) &&
                    VfxEqual2408(before, VfxRead2408(camera, target, pixels));
                Check(noSprite, "4440 null source sprite rejects without mutation");
                controls.Add(new Dictionary<string, object> {
                    {"null_sprite_rejected_untouched", noSprite}
                });
                r.sprite = sourceSprite;
                r.sharedMaterial = null;
                string nullOptical = Json.Write(VfxOpticalState2408(r));
                bool noMaterial = !VfxMotion2400.ApplyDariusMote4423(
                    r, .5f, true) && r.sharedMaterial == null &&
                    nullOptical == Json.Write(VfxOpticalState2408(r));
                Check(noMaterial, "4440 null source material rejects without mutation");
                controls.Add(new Dictionary<string, object> {
                    {"null_material_rejected_untouched", noMaterial}
                });
            }
            finally
            {
                r.sprite = sourceSprite;
                r.sharedMaterial = sourceMaterial;
            }
            // NaN and both infinities must be rejected without changing material, fingerprint,
            // optical state, the block sentinel or pixels.
            foreach (var invalid in new[] { float.NaN, float.PositiveInfinity,
                float.NegativeInfinity })
            {
                var material = r.sharedMaterial;
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                var before = VfxRead2408(camera, target, pixels);
                string optical = Json.Write(VfxOpticalState2408(r));
                string source = VfxDariusMoteSource4440(r);
                // The sentinel is read before the call so a write into the block would show.
                float sentinel = block.GetFloat("_VfxProbeSentinel2408");
                bool rejected = !VfxMotion2400.ApplyDariusMote4423(
                    r, invalid, true);
                r.GetPropertyBlock(block);
                bool untouched = rejected && r.sharedMaterial == material &&
                    source == VfxDariusMoteSource4440(r) &&
                    optical == Json.Write(VfxOpticalState2408(r)) &&
                    sentinel == block.GetFloat("_VfxProbeSentinel2408") &&
                    VfxEqual2408(before, VfxRead2408(camera, target, pixels));
                Check(untouched,
                    "4440 nonfinite input rejects without renderer mutation " +
                    invalid);
                controls.Add(new Dictionary<string, object> {
                    {"nonfinite", invalid.ToString()},
                    {"rejected_untouched", untouched}
                });
            }
            // The private guidance list and lookup set are read so the renderer can be unprotected
            // in cleanup.
            const BindingFlags bind = BindingFlags.Static | BindingFlags.NonPublic;
            var guidance = typeof(FxGuidance3310R4).GetField("guidance", bind)
                .GetValue(null) as List<Renderer>;
            var lookup = typeof(FxGuidance3310R4).GetField("lookup", bind)
                .GetValue(null) as HashSet<Renderer>;
            // Cleanup removes the renderer from both collections only if it was not protected at
            // the start, so a renderer that began protected stays protected.
            bool preProtected = FxGuidance3310R4.IsProtected(r);
            Check(!preProtected, "4440 owned probe renderer starts outside protected guidance");
            try
            {
                FxGuidance3310R4.Protect(r);
                VfxMotion2400.Apply(r, .375f, VfxMotion2400.Family.Flare);
                var before = r.sharedMaterial;
                var expected = VfxRead2408(camera, target, pixels);
                string optical = Json.Write(VfxOpticalState2408(r));
                VfxMotion2400.Reset(r);
                // Under protection the mote call must still return true yet keep the analytic
                // Flare material with its switch OFF and identical output.
                bool protectedFallback =
                    VfxMotion2400.ApplyDariusMote4423(r, .375f, true) &&
                    r.sharedMaterial == before &&
                    before.GetFloat("_VfxPhaseOn2400") == 0f &&
                    optical == Json.Write(VfxOpticalState2408(r)) &&
                    VfxEqual2408(expected, VfxRead2408(camera, target, pixels));
                Check(protectedFallback,
                    "4440 protected Tile7 retains whole original analytic Flare output");
                controls.Add(new Dictionary<string, object> {
                    {"protected_analytic_exact", protectedFallback}
                });
            }
            finally { if (!preProtected) { try { lookup.Remove(r); }
                finally { guidance.Remove(r); } } }
            return controls;
        }

        /// <summary>
        /// Runs four role controls. Each proves an authored warm clone exists, then shows that one
        /// condition forces the analytic Flare output. texture is the texture whose filter and wrap
        /// are changed.
        /// </summary>
        List<object> VfxDariusMoteRoleControls4440(SpriteRenderer r, Camera camera,
            RenderTexture target, Texture2D pixels, Texture2D texture)
        {
            var controls = new List<object>();
            bool oldPrefs = Prefs.motionEffects;
            FilterMode oldFilter = texture.filterMode;
            TextureWrapMode oldWrap = texture.wrapMode;
            try
            {
                for (int control = 0; control < 4; control++)
                {
                    VfxMotion2400.Reset(r);
                    VfxFrame3078(r, camera, Art.Tile(7));
                    Prefs.motionEffects = true;
                    // A warm call with motion effects on must yield the authored clone with its
                    // switch ON, so any analytic result below comes from the control.
                    bool warmAuthored = VfxMotion2400.ApplyDariusMote4423(
                        r, .375f, true) &&
                        r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 1f;
                    Check(warmAuthored,
                        "4440 role/fresh-profile control has an authored warm clone");
                    VfxMotion2400.Reset(r);
                    VfxMotion2400.Apply(r, .375f, VfxMotion2400.Family.Flare);
                    var analytic = r.sharedMaterial;
                    var expected = VfxRead2408(camera, target, pixels);
                    string optical = Json.Write(VfxOpticalState2408(r));
                    VfxMotion2400.Reset(r);
                    // Only one condition changes per control. Control 0 instead passes false as
                    // the last argument of the mote call.
                    if (control == 1) Prefs.motionEffects = false;
                    if (control == 2) texture.filterMode = FilterMode.Point;
                    if (control == 3) texture.wrapMode = TextureWrapMode.Repeat;
                    bool exact = VfxMotion2400.ApplyDariusMote4423(
                        r, .375f, control != 0) &&
                        r.sharedMaterial == analytic &&
                        analytic.GetFloat("_VfxPhaseOn2400") == 0f &&
                        optical == Json.Write(VfxOpticalState2408(r)) &&
                        VfxEqual2408(expected, VfxRead2408(camera, target, pixels));
                    Check(exact,
                        "4440 tagfalse/PrefsFalse/warmed actual profile keeps analytic output " +
                        control);
                    controls.Add(new Dictionary<string, object> {
                        {"control", control},
                        {"role", new[] {"default_false", "PrefsFalse",
                            "warm_actual_filter", "warm_actual_wrap"}[control]},
                        {"analytic_exact", exact},
                        {"warm_authored", warmAuthored}
                    });
                    // Filter and wrap are reset at the end of each iteration so the next control
                    // starts from the original texture settings.
                    texture.filterMode = oldFilter;
                    texture.wrapMode = oldWrap;
                }
            }
            finally
            {
                // Preferences and the renderer are restored even if resetting the texture throws.
                try {
                    texture.filterMode = oldFilter;
                    texture.wrapMode = oldWrap;
                } finally { Prefs.motionEffects = oldPrefs; VfxMotion2400.Reset(r); }
            }
            return controls;
        }

        /// <summary>
        /// Reads a private instance field of Spark by name and throws MissingFieldException if it
        /// is absent. The cast throws if the stored value does not match T.
        /// </summary>
        static T VfxMoteField4440<T>(Spark s, string name)
        {
            var field = typeof(Spark).GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException("4440 Spark field " + name);
            return (T)field.GetValue(s);
        }

        /// <summary>
        /// Returns an empty string for null or destroyed objects. Otherwise returns the entity id
        /// as 16 uppercase hex digits, zero-padded, so 255 gives 00000000000000FF.
        /// </summary>
        static string VfxMoteId4440(UnityEngine.Object value)
        {
            return value == null ? "" :
                EntityId.ToULong(value.GetEntityId()).ToString("X16",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Pairs a float with its bit pattern, so 0.5f records 1056964608 next to its value.
        /// </summary>
        static object VfxMoteScalar4440(float value)
        {
            return new Dictionary<string, object> {
                {"value", value},
                {"bits32", VfxDariusMoteBits4440(value)}
            };
        }

        /// <summary>
        /// Writes position, rotation and scale to the reference transform and returns the rotation
        /// read back from it. raw keeps the Euler quaternion built from V.Angle scaled by Rad2Deg,
        /// so callers can compare the stored rotation with the rotation that was set.
        /// </summary>
        static Quaternion VfxMoteProject4530(Transform reference,
            Vector2 direction, Vector3 sourcePoint, Vector3 sourceScale,
            out float degrees, out Quaternion raw)
        {
            degrees = V.Angle(direction) * Mathf.Rad2Deg;
            raw = Quaternion.Euler(0f, 0f, degrees);
            reference.localPosition = sourcePoint;
            reference.localRotation = raw;
            reference.localScale = sourceScale;
            return reference.localRotation;
        }

        /// <summary>
        /// Uses Equals rather than ==, which in Unity is component-exact for vectors, colours and
        /// quaternions, so any difference at all fails the match.
        /// </summary>
        static bool VfxMoteGeometry4530(Vector3 point, Vector3 expectedPoint,
            Vector3 scale, Vector3 expectedScale, Color color,
            Color expectedColor, Quaternion rotation,
            Quaternion expectedRotation)
        {
            return point.Equals(expectedPoint) &&
                scale.Equals(expectedScale) && color.Equals(expectedColor) &&
                rotation.Equals(expectedRotation);
        }

        /// <summary>
        /// Projects the same direction twice to test repeatability. Each negative control then
        /// changes exactly one field and must fail the exact match. The transform is left at the
        /// wrong rotation afterwards.
        /// </summary>
        Dictionary<string, object> VfxMoteNegativeControls4530(
            Transform reference, Vector2 direction)
        {
            Quaternion expectedRotation = VfxMoteProject4530(reference,
                direction, Vector3.zero, Vector3.one,
                out float expectedDegrees, out Quaternion expectedRaw);
            Quaternion repeatedRotation = VfxMoteProject4530(reference, direction,
                Vector3.zero, Vector3.one, out float repeatedDegrees,
                out Quaternion repeatedRaw);
            // A rotation 11.25 degrees past the projected angle serves as the wrong-angle input.
            reference.localRotation = Quaternion.Euler(0f, 0f,
                expectedDegrees + 11.25f);
            var wrongRotation = reference.localRotation;
            var point = new Vector3(1f, 2f, 3f);
            var scale = Vector3.one;
            var color = new Color(.25f, .5f, .75f, .8f);
            var controls = new Dictionary<string, object> {
                {"positive_exact", VfxMoteGeometry4530(point, point, scale,
                    scale, color, color, expectedRotation, expectedRotation)},
                {"point_rejected", !VfxMoteGeometry4530(point + Vector3.right,
                    point, scale, scale, color, color, expectedRotation,
                    expectedRotation)},
                {"scale_rejected", !VfxMoteGeometry4530(point, point,
                    scale * 2f, scale, color, color, expectedRotation,
                    expectedRotation)},
                {"color_rejected", !VfxMoteGeometry4530(point, point, scale,
                    scale, Color.red, color, expectedRotation,
                    expectedRotation)},
                {"alpha_rejected", !VfxMoteGeometry4530(point, point, scale,
                    scale, V.A(color, .4f), color, expectedRotation,
                    expectedRotation)},
                {"wrong_angle_rejected", !VfxMoteGeometry4530(point, point,
                    scale, scale, color, color, wrongRotation,
                    expectedRotation)},
                {"same_input_repeat_exact", repeatedRotation.Equals(expectedRotation) &&
                    repeatedRaw.Equals(expectedRaw) &&
                    repeatedDegrees.Equals(expectedDegrees)}
            };
            // Every entry is true when the control behaves, so each value is passed straight to
            // Check with its key.
            foreach (var result in controls)
                Check((bool)result.Value,
                    "4530 independent storage reference control " + result.Key);
            return controls;
        }
    }
}
