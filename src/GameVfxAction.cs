using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Renders twelve phase samples of the lightstorm gravity wrapper on r and returns one row
        /// per sample plus a closing summary row. Samples 0 to 7 are exact k/7 cells, and samples 8
        /// to 11 are out-of-range inputs that must land on cell 0 or 7. Each readback goes through
        /// a private clone of the shared material, so toggling the phase switch never writes to the
        /// source.
        /// </summary>
        List<object> VfxLightstormGravityCells4020(SpriteRenderer r, Camera camera, RenderTexture target, Texture2D pixels,
            Color32[] baseline, string directory, string label) {
            var cells = new List<object>();
            // Sprite, colour, transform and material state are captured up front so the loop can
            // verify them each sample and the finally can restore them.
            Material source = r.sharedMaterial;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            Sprite originalSprite = r.sprite;
            Color originalColor = r.color;
            Vector3 originalPosition = r.transform.position;
            Quaternion originalRotation = r.transform.rotation;
            Vector3 originalScale = r.transform.localScale;
            // The per-sample cache check compares the source's switch and texture against these
            // snapshots, showing the wrapper left the shared material untouched.
            float originalOn = source.GetFloat("_VfxPhaseOn2400");
            Texture originalTex = source.GetTexture("_VfxPhaseTex2400");
            Material materialProbe = null;
            Color32[] firstCell = null, seventhCell = null;
            // The nested finally puts the source material and original property block back on the
            // renderer before destroying the probe clone, and it runs even if a readback or check
            // throws.
            try {
                materialProbe = new Material(source);
                MaterialPropertyBlock lightProbe = new MaterialPropertyBlock();
                for (int sample = 0; sample < 12; sample++) {
                    // Sample 3 gives 3/7. Samples 8 and 9 give -1 and 2, and samples 10 and 11
                    // give a tiny step below 0 and above 1. For example, 2 clamps to phase 1.
                    float input = sample == 8 ? -1f : sample == 9 ? 2f : sample == 10 ? -0.00001525878906250000f :
                        sample == 11 ? 1.00001525878906250000f : sample / 7f;
                    float phase = Mathf.Clamp01(input);
                    // The renderer is reset to the source before each call so every application
                    // starts from the same material. The resulting block is copied into
                    // lightProbe, and the probe clone then takes over for readbacks.
                    r.sharedMaterial = source; bool applied =
                        VfxMotion2400.ApplyLightstormGravity4020(r, input, true, "angela", "gravity");
                    r.GetPropertyBlock(lightProbe); r.sharedMaterial = materialProbe; materialProbe.SetFloat("_VfxPhaseOn2400", 1f);
                    Color32[] on = VfxRead2408(camera, target, pixels);
                    string onName = label + "_sample" + sample + "_on.png";
                    VfxPng2408(Path.Combine(directory, onName), pixels); materialProbe.SetFloat("_VfxPhaseOn2400", 0f);
                    Color32[] off = VfxRead2408(camera, target, pixels);
                    string offName = label + "_sample" + sample + "_off.png";
                    VfxPng2408(Path.Combine(directory, offName), pixels);
                    // With strength 0 the output must equal the baseline exactly, first with the
                    // switch off and again with it on.
                    lightProbe.SetFloat("_VfxStrength2400", 0f); r.SetPropertyBlock(lightProbe);
                    Color32[] zero = VfxRead2408(camera, target, pixels);
                    bool zeroExact = VfxEqual2408(baseline, zero);
                    Check(zeroExact, "4020 coloured source zero-strength full RGBA exact " + label + " " + sample);
                    materialProbe.SetFloat("_VfxPhaseOn2400", 1f); Color32[] zeroOn = VfxRead2408(camera, target, pixels);
                    bool zeroOnExact = VfxEqual2408(baseline, zeroOn);
                    Check(zeroOnExact,
                        "4020 coloured source authored-ON zero-strength full RGBA exact " + label + " " + sample);
                    // Switch off and strength 1 are restored so later steps and the next sample
                    // see the same block values.
                    materialProbe.SetFloat("_VfxPhaseOn2400", 0f); lightProbe.SetFloat("_VfxStrength2400", 1f);
                    r.SetPropertyBlock(lightProbe);
                    Dictionary<string, object> delta = VfxDelta2408(off, on), sourceDelta = VfxDelta2408(baseline, on);
                    var offSourceDelta = VfxDelta2408(baseline, off);
                    // At least 1 percent of visible pixels, never fewer than 4, must change RGB by
                    // 2 or more. With 1000 visible pixels that is 10, and with 200 it is still 4.
                    int minimumChanged = Mathf.Max(4, Mathf.CeilToInt((int)delta["visible"] * 0.01f));
                    if (sample < 8) Check((int)delta["visible_rgb_changed_ge2"] >= minimumChanged,
                        "4020 authored RGB contributes at exact k/7 cell " + sample + " " + label);
                    Check((int)delta["alpha_changed"] == 0 && (int)sourceDelta["alpha_changed"] == 0 &&
                          (int)offSourceDelta["alpha_changed"] == 0,
                        "4020 all phase ON/OFF samples preserve original coloured-source alpha " + label + " " + sample);
                    // The block is re-read after strength was restored. Phase must equal the
                    // clamped input exactly, and family must be 7.
                    r.GetPropertyBlock(lightProbe);
                    bool sourceAndCache = r.sprite == originalSprite && r.color == originalColor &&
                        r.transform.position == originalPosition && r.transform.rotation == originalRotation &&
                        r.transform.localScale == originalScale,
                        wrapper = applied && lightProbe.GetFloat("_VfxPhase2400") == phase &&
                        lightProbe.GetFloat("_VfxFamily2400") == 7f &&
                        lightProbe.GetFloat("_VfxStrength2400") == 1f, cache = source.GetFloat("_VfxPhaseOn2400") == originalOn
                        && source.GetTexture("_VfxPhaseTex2400") == originalTex;
                    Check(sourceAndCache && wrapper && cache,
                        "4020 fixed source/one-shot phase and untouched borrowed cache " + label + " " + sample);
                    // Samples 0 and 7 are stored before any out-of-range sample runs. Samples 8
                    // and 10 then compare against cell 0, and samples 9 and 11 against cell 7,
                    // with full RGBA equality.
                    if (sample == 0) { firstCell = on; } if (sample == 7) seventhCell = on;
                    bool endpoint = sample >= 8 ? VfxEqual2408(sample == 8 || sample == 10 ? firstCell : seventhCell, on)
                        : true;
                    Check(endpoint, "4020 actual wrapper clamp endpoint RGBA equality " + label + " " + sample);
                    // The one-shot frame position is phase times 7. For example, it is 3 for
                    // sample 3 and 7 for sample 9.
                    cells.Add(new Dictionary<string, object> {
                        ["sample"]=sample,["input_phase"]=input,["phase"]=phase,["cell"]=sample<8?sample:(sample==8||sample==10?0:7),["one_shot_frame_position"]=phase*7f,
                        ["on_png"]=onName,["off_png"]=offName,["on_rgba_fnv1a"]=VfxHash2408(on),["off_rgba_fnv1a"]=VfxHash2408(off),
                        ["contribution"]=delta,["minimum_changed_visible_pixels"]=minimumChanged,["original_on"]=sourceDelta,["original_off"]=offSourceDelta,
                        ["zero_strength_original"]=zeroExact,["zero_strength_authored_on_original"]=zeroOnExact,["clamp_endpoint_exact"]=endpoint,
                        ["same_source_phase_cache"]=sourceAndCache && wrapper && cache});
                }
                cells.Add(new Dictionary<string, object> {["one_shot_not_wrapping"]=true,["endpoint_delta_descriptive"]=VfxDelta2408(firstCell,seventhCell),
                    ["limit"]="finite fixed-source readbacks; no t0/t1 same-cell promise, continuity/device/art-quality acceptance"});
            } finally { try { r.sharedMaterial = source; r.SetPropertyBlock(block); } finally { if (materialProbe) UnityEngine.Object.Destroy(materialProbe); } }
            return cells;
        }
        /// <summary>
        /// Injects test textures into slot 2 of the motion helper's private phase cache. It then
        /// checks that, with a missing or profile-invalid texture, the gravity wrapper reproduces
        /// the plain Rune output exactly. The original slot values are restored in nested finally
        /// blocks, so each restore still runs if an earlier one throws.
        /// </summary>
        Dictionary<string, object> VfxLightstormGravityFallback4020(
            SpriteRenderer r, Camera camera, RenderTexture target, Texture2D pixels, bool installed) {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            var type = typeof(VfxMotion2400);
            var triedField = type.GetField("triedPhases3056", flags);
            var phasesField = type.GetField("phases3056", flags);
            // Without both private fields no injection is possible, so the method fails before
            // changing any state.
            if (triedField == null || phasesField == null) throw new MissingFieldException("4020 Spark loader fields missing");
            var tried = (bool[])triedField.GetValue(null);
            var phases = (Texture2D[])phasesField.GetValue(null);
            bool originalTried = tried[2]; Texture2D originalTex = phases[2];
            Material source = null; Texture2D candidate = null;
            var rows = new List<object>();
            try {
                // An owned additive clone serves as the source, so any variants cached against it
                // can be released at the end.
                source = new Material(Art.AdditiveMat);
                VfxMotion2400.Reset(r);
                r.sharedMaterial = source;
                VfxFrame3078(r, camera, Art.Tile(6));
                VfxMotion2400.ApplyLightstormGravity4020(r, 0.5f, true, "angela", "gravity");
                // With installed false this check fails. Otherwise the wrapper must already have
                // switched the phase on at 0.5.
                bool warmed = installed && r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 1f;
                Check(warmed, "4020 optional clone warmed before invalid/missing cache controls");
                // Control 0 leaves candidate null, meaning a missing texture, and control 1 is 8
                // by 8. Controls 2 to 4 are 1024 by 512 with, respectively, point filtering,
                // repeat wrapping, or mipmaps. Every candidate is RGBA32.
                for (int control = 0; control < 5; control++) {
                    try {
                        if (control > 0) {
                            int width = control == 1 ? 8 : 1024, height = control == 1 ? 8 : 512;
                            candidate = new Texture2D(width, height, TextureFormat.RGBA32, control == 4);
                            candidate.filterMode = control == 2 ? FilterMode.Point : FilterMode.Bilinear;
                            candidate.wrapMode = control == 3 ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                        }
                        // Marking slot 2 as tried keeps the loader from replacing the injected
                        // candidate.
                        tried[2] = true; phases[2] = candidate;
                        VfxMotion2400.Reset(r);
                        r.sharedMaterial = source;
                        // The plain Rune family at 0.375 supplies the reference material, pixels
                        // and optical state JSON.
                        VfxMotion2400.Apply(r, 0.375f, VfxMotion2400.Family.Rune);
                        Material analytic = r.sharedMaterial;
                        var analyticPixels = VfxRead2408(camera, target, pixels);
                        string analyticState = Json.Write(VfxOpticalState2408(r));
                        VfxMotion2400.Reset(r);
                        // The check passes only if the wrapper returns true, keeps that same
                        // material with the switch off, and matches the reference state and
                        // pixels.
                        bool fallback = VfxMotion2400.ApplyLightstormGravity4020(r, 0.375f, true, "angela", "gravity") &&
                            r.sharedMaterial == analytic && r.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f &&
                            analyticState == Json.Write(VfxOpticalState2408(r)) &&
                            VfxEqual2408(analyticPixels, VfxRead2408(camera, target, pixels));
                        Check(fallback, "4020 missing/profile-invalid cached input keeps exact old analytic output control " + control);
                        rows.Add(new Dictionary<string, object> {["control"]=control,["role"]=new[]{"missing","wrong_size","wrong_filter","wrong_wrap","wrong_mips"}[control],["analytic_fallback_exact"]=fallback,["runtime_format_is_not_a_guard"]=true});
                    } finally {
                        // candidate is cleared before it is destroyed, so later controls and the
                        // outer finally never hold a destroyed texture.
                        var temporary = candidate;
                        candidate = null;
                        if (temporary) UnityEngine.Object.Destroy(temporary);
                    }
                }
            } finally {
                try { tried[2] = originalTried; } finally {
                    try { phases[2] = originalTex; } finally {
                        // The renderer is switched to the sprite material before the owned source
                        // is released and destroyed.
                        try { VfxMotion2400.Reset(r); r.sharedMaterial = Art.SpriteMat; }
                        finally {
                            if (source) { try { VfxReleaseGravityProbe4020(source); } finally { UnityEngine.Object.Destroy(source); } }
                        }
                    }
                }
            }
            return new Dictionary<string, object> {["kind"]="controlled optional cache injection on one owned source only; no resource file mutation",
                ["rows"]=rows};
        }
        /// <summary>
        /// Removes every cache entry the motion helper keyed to source, reading three private
        /// static dictionaries by reflection: gravity clones, per-family variant arrays, and the
        /// reverse map from each copy to its original.
        /// </summary>
        static void VfxReleaseGravityProbe4020(Material source) {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            var cloneType = typeof(VfxMotion2400);
            var variants = (Dictionary<Material, Material>)cloneType.GetField("lightstormGravityVariants4020", flags).GetValue(null);
            var families = (Dictionary<Material, Material[]>)cloneType.GetField("variants", flags).GetValue(null);
            var originals = (Dictionary<Material, Material>)cloneType.GetField("originals", flags).GetValue(null);
            try {
                // The cast to object tests the reference itself, so even an already destroyed
                // clone is removed from originals. Unity's boolean test is false for destroyed
                // objects, so Destroy only runs on a live clone.
                if (variants.TryGetValue(source, out var clone)) { variants.Remove(source); if ((object)clone != null) originals.Remove(clone); if (clone) UnityEngine.Object.Destroy(clone); }
            } finally {
                // The finally ensures family cleanup runs even if clone removal throws. The loop
                // reads 14 entries, so each stored array must hold at least 14.
                if (families.TryGetValue(source, out var members)) {
                    families.Remove(source);
                    for (int i=0;i<14;i++) {
                        var m = members[i];
                        if (m != null) { originals.Remove(m); UnityEngine.Object.Destroy(m); }
                    }
                }
            }
        }
        /// <summary>
        /// Lists hero VFX routes as label, slot, branch and core, with -1 meaning none and slot -2
        /// marking core rows. Slots 0, 1, 3 and 4 each get a base row and three branch rows, while
        /// slot 2 appears only as dodge. With three cores, that makes 2 + 16 + 3 = 21 rows.
        /// </summary>
        static List<(string label,int slot,int branch,int core)> VfxHeroRoutes1496(string kind) {
            var r = new List<(string,int,int,int)> { ("basic",-1,-1,-1), ("dodge",2,-1,-1) };
            foreach (int s in new[]{0,1,3,4}) { r.Add(("slot"+s+"_base",s,-1,-1));
                for (int b=0;b<3;b++) r.Add(("slot"+s+"_"+SkillTree.Branches[kind][b].Replace(' ','_'),s,b,-1)); }
            for (int c=0;c<SkillTree.CoreCount(kind);c++) r.Add(("core"+c,-2,-1,c));
            return r;
        }
        /// <summary>
        /// Coroutine that runs play mode for one second of real time, unaffected by timeScale, and
        /// samples renderers every frame. It then stores the seen keys as ambient, records their
        /// count, and pauses.
        /// </summary>
        IEnumerator VfxAmbient1496(Dictionary<string,object> controls) {
            mode = GameMode.Play; inputGuard = 0; var baselineCategories = VfxEnabled1496();
            var seen = new Dictionary<string, VfxSeen1496>(); float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < 1f) { yield return null;
                // Because the yield comes first, the first sample sees at least one frame of play
                // mode.
                VfxSample1496(seen, baselineCategories, "ambient", Time.realtimeSinceStartup - start, 0f); }
            foreach (var key in seen.Keys) vfxAmbient1496.Add(key); controls["ambient_renderers"] = seen.Count;
            mode = GameMode.Pause;
        }
        /// <summary>
        /// Looks for the one new spark whose tile, radius and duration fit a protocol activation or
        /// a plain attack, then checks its five motes and ring and returns a report. It returns
        /// null if no spark matches.
        /// </summary>
        Dictionary<string, object> VfxProtocolMotes4671(HashSet<Spark> baseline, bool activation) {
            float expectedRadius = activation ? 230f : 200f, expectedDuration = activation ? .7f : .6f;
            Spark selected = null; int matched = 0;
            // Sparks in baseline are skipped. The last match is kept while matched counts them
            // all, and exact later requires exactly one match.
            foreach (var candidate in sparks) {
                if (candidate != null && !baseline.Contains(candidate) &&
                    VfxMoteField4440<int>(candidate,"tile")==4 &&
                    VfxMoteField4440<float>(candidate,"radius")==expectedRadius &&
                    VfxMoteField4440<float>(candidate,"duration")==expectedDuration &&
                    !(VfxMoteField4440<float>(candidate,"age") <= 0f)) { selected = candidate; matched++; }
            }
            if (selected == null) return null;
            var motes = VfxMoteField4440<List<SpriteRenderer>>(selected,"motes");
            var directions = VfxMoteField4440<List<Vector2>>(selected,"moteDirections");
            var art = VfxMoteField4440<SpriteRenderer>(selected,"art");
            // five requires five distinct mote renderers and five directions, and every mote must
            // be enabled and active.
            bool five = motes.Count==5 && directions.Count==5 && new HashSet<SpriteRenderer>(motes).Count==5;
            foreach (var item in motes) five &= item != null && item.enabled && item.gameObject.activeInHierarchy;
            // Phase is age over duration, clamped to 0..1. For example, an attack spark aged 0.3
            // gives 0.3 / 0.6 = 0.5, and the 0.01 floor keeps the division finite.
            float phase = Mathf.Clamp01(VfxMoteField4440<float>(selected,"age") / Mathf.Max(expectedDuration,.01f));
            bool ring = art != null && art.enabled && art.gameObject.activeInHierarchy &&
                art.transform.parent == selected.transform && art.gameObject.layer == 0 && art.sortingOrder == -30699 &&
                art.sprite == Art.Tile(4) && art.sharedMaterial != null && art.sharedMaterial.shader != null &&
                art.sharedMaterial.shader.name == "Inferno/MotionAdditive2400" &&
                art.sharedMaterial.GetFloat("_VfxPhaseOn2400") == 0f;
            // The ring's block must carry family 1 and strength 1. Its phase is compared after
            // both values pass through VfxDariusMoteBits4440.
            if (ring) { var block = new MaterialPropertyBlock(); art.GetPropertyBlock(block);
                ring = block.GetFloat("_VfxFamily2400") == 1f &&
                    block.GetFloat("_VfxStrength2400") == 1f && VfxDariusMoteBits4440(block.GetFloat("_VfxPhase2400")) == VfxDariusMoteBits4440(phase); }
            // Phase must lie strictly inside 0..1, and both the hero's protocol state and the
            // spark's mote flag must equal activation.
            bool exact = matched==1 && five && ring && phase > 0f && phase < 1f &&
                hero.InProtocol == activation && VfxMoteField4440<bool>(selected,"dariusMote4423") == activation &&
                !VfxMoteField4440<bool>(selected,"paintedRing3934") && !VfxMoteField4440<bool>(selected,"charging");
            var samples = new List<object>();
            // Per-mote sampling runs only when five holds, which guarantees that indexes 0 to 4
            // exist.
            if (five) {
                var maskedAsset = activation ? Resources.Load<Texture2D>("vfx/attack_mote_flare_motion4423") : null;
                // An inactive reference object, parented to the spark with its local transform
                // kept, is shared by all five samples. It is destroyed in the finally even if
                // sampling throws.
                var reference = new GameObject("OwnedProtocolMoteReference4671");
                try {
                    reference.SetActive(false); reference.transform.SetParent(selected.transform, false);
                    var canonical = new Dictionary<string,object>{["nonidentity_roundtrip_observed"]=false};
                    for (int i=0;i<5;i++) {
                        var sample = VfxMoteSample4440(selected,motes[i],directions[i],i,maskedAsset,reference.transform,canonical,false,activation);
                        samples.Add(sample);
                        exact &= (bool)sample["geometry_native_exact"] && (bool)sample["resource_bound"] &&
                            (bool)sample["same_birth_role_exact"];
                    }
                    // In the activation case the masked texture must have loaded.
                    exact &= !activation || maskedAsset != null;
                } finally { UnityEngine.Object.Destroy(reference); }
            }
            return new Dictionary<string,object>{["spark_entity64"]=VfxMoteId4440(selected),["matching_births"]=matched,
                ["radius"]=expectedRadius,["duration"]=expectedDuration,["ring_analytic"]=ring,["in_protocol"]=hero.InProtocol,
                ["phase"]=VfxMoteScalar4440(phase),["motes"]=samples,["exact"]=exact};
        }
    }
}
