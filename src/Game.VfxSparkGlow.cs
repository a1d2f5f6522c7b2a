/*
 * Runs the attack-VFX coverage pass as a coroutine, then an isolated GPU probe of the Spark glow
 * motion material, writing results into one shared report dictionary and PNG readbacks under a
 * root directory. AttackVfxBody1496 starts a fresh game for each hero kind and once more for
 * enemies, runs every attack route through helper coroutines, and tallies pooled-layer reuse and
 * hybrid-family coverage. Only when an enemy lane is found does it chain into the later probes,
 * VfxSparkGlow3793 among them. VfxSparkGlow3793 draws Art.Glow through a private camera and
 * compares readbacks of the original, analytic and resource-bound materials. VfxSparkGlowCells3793
 * does the per-phase cell checks, and both probe methods restore what they mutate in finally
 * blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator AttackVfxBody1496(string root, Dictionary<string, object> report)
        {
            // The guide and temporal probes run, and VfxSpriteNamesBuild1496 is called, before any
            // route is exercised.
            VfxSourceGuides2093(root,report);
            yield return VfxTemporalProbe2408(root,report);
            VfxSpriteNamesBuild1496();
            report["optical_trace_policy2419"] = "Every optical sample/change is counted; at most one full state per observed normalized phase third [0,1/3),[1/3,2/3),[2/3,1]. Missing bands remain absent. Report renderer identity may span pool births; this is not a reconstructed per-effect trajectory.";
            // Each collection is stored in the report before it is filled, so the route coroutines
            // append straight into the report's own objects.
            var routes = new List<object>(); report["routes"] = routes;
            var persisting = new List<object>(); report["persisting"] = persisting;
            var controls = new Dictionary<string, object>(); report["controls"] = controls;

            // --- contract controls -------------------------------------------
            Check(ProjectileBodies1336.Body("missing_family1496") == null,
                "1496 control: an absent hybrid family loads as null");
            Check(GroundBodies1343.For(4) == null && GroundBodies1343.For(11) == null,
                "1496 control: held ring (4) and dust (11) stay on the static atlas");
            // A family counts as installed when its texture loads from Resources under vfx/; the
            // phoenixfire family is probed through its _0 texture, not the bare name.
            var installed = new List<object>();
            foreach (string f in HybridFamilies1496)
                if (Resources.Load<Texture2D>("vfx/" + (f=="ultimate1411_phoenixfire" ? f+"_0" : f)) != null) installed.Add(f);
            report["installed_hybrid_families"] = installed;

            // --- heroes ------------------------------------------------------
            foreach (string kind in new[] { "seltavik", "angela", "lyra", "paladin", "codebreaker" })
            {
                // Every hero gets a fresh game: the pending continue is accepted, the game is
                // paused and menus cleared, with frame waits separating the steps.
                NewGame(kind);
                yield return Frames(2);
                menus.PendingContinue.Invoke();
                mode = GameMode.Pause;
                menus.Clear();
                yield return Frames(3);
                // Resets input guard and actors, then moves encounter to beats.Count, one past the
                // last beat index.
                inputGuard = 0;
                CoreClearActors();
                encounter = beats.Count;
                Vector2 origin;
                // Without an open origin the hero's routes are skipped, a failed check is recorded
                // instead, and the loop moves on to the next kind.
                if (!CoreFindOpenOrigin(out origin)) { Check(false, "1496 " + kind + " has an open fixture lane"); continue; }
                hero.Position = origin;
                if (kind == "seltavik")
                {
                    // Only the seltavik pass runs the ambient probe, which writes into the shared
                    // controls dictionary.
                    yield return VfxAmbient1496(controls);
                }
                var species = VfxHeroRoutes1496(kind);
                // Each route tuple from VfxHeroRoutes1496 runs in turn from the same origin;
                // routes and persisting collect their results.
                foreach (var (fn, iter, iframes, vfxBeat) in species) yield return VfxHeroRoute1496(kind, fn, iter, iframes, vfxBeat, origin, root, routes, persisting);
                // Pauses after the hero's routes and clears origin before the next kind searches
                // again.
                mode = GameMode.Pause;
                origin = default;
            }

            // --- enemies on the inferno hero ---------------------------------
            NewGame("seltavik");
            yield return Frames(2);
            menus.PendingContinue.Invoke();
            mode = GameMode.Pause;
            menus.Clear();
            yield return Frames(3);
            inputGuard = 0;
            CoreClearActors();
            encounter = beats.Count;
            Vector2 lane;
            // With no lane, the enemy pass, the coverage summary and every later probe in the
            // chain are skipped.
            if (!CoreFindOpenOrigin(out lane)) Check(false, "1496 enemy fixture lane exists");
            else
            {
                var enemySeen = new List<VfxSeen1496>();
                var frozenChecked = false;
                // Ordinal sorting makes enemies run in a fixed order regardless of dictionary
                // order; carnage is skipped below.
                var ids = new List<string>(GameData.Profiles.Keys);
                ids.Sort(StringComparer.Ordinal);
                foreach (string id in ids)
                {
                    if (id == "carnage") continue;
                    bool armored = id == "bear" || id == "patchwork_titan" || id == "codebreaker";
                    // controls is handed over only until some route records play_only_clock; after
                    // that null is passed, so the clock control is exercised by the first enemy
                    // that records it.
                    yield return VfxEnemyRoute1496(id, armored, lane, root, routes, enemySeen,
                        frozenChecked ? null : controls, persisting);
                    if (controls.ContainsKey("play_only_clock")) frozenChecked = true;
                }
                Check(frozenChecked, "1496 control: the play-only clock was exercised on live hostile layers");
                int reused = 0;
                // Counts only observations marked reused whose owner is HostileVfxRunner; the
                // check below fails if there are none.
                foreach (var s in enemySeen) if (s.reused == true && s.owner == "HostileVfxRunner") reused++;
                report["hostile_layer_reuse"] = reused;
                report["hostile_peak_layers"] = HostileVfxRunner.PeakLayers;
                Check(reused > 0, "1496 the HostileVfx runner reuses pooled layers across real enemy attacks");
                var observed = new Dictionary<string, object>();
                // Copied into new dictionaries so the report holds its own containers rather than
                // the live vfxFamilyRoutes1496 and vfxPending1496 fields.
                foreach (var kv in vfxFamilyRoutes1496) observed[kv.Key] = kv.Value;
                report["hybrid_families_observed"] = observed;
                var unobservedInstalled = new List<object>();
                // Installed families no route observed; for example three installed and two
                // observed leaves one entry.
                foreach (object i in installed) if (!vfxFamilyRoutes1496.ContainsKey((string)i)) unobservedInstalled.Add(i);
                report["installed_hybrid_unobserved"] = unobservedInstalled;
                var pending = new Dictionary<string, object>();
                foreach (var kv in vfxPending1496) pending[kv.Key] = kv.Value;
                report["pending_not_yet_hybrid"] = pending;
                Log("ATTACK_VFX1496_COVERAGE routes=" + routes.Count + " hybrid_observed=" + vfxFamilyRoutes1496.Count
                    + "/" + installed.Count + " unobserved=" + unobservedInstalled.Count + " pending_sources=" + vfxPending1496.Count);

                // The later probes run in this fixed order, each adding its own section to the
                // report.
                yield return VfxFactoryCarriers2411(root, report);
                yield return VfxMaterialPhases3078(root, report);
                yield return VfxSparkGlow3793(root, report);
                yield return VfxSparkRing3934(root, report);
                yield return VfxLightstormGravity4020(root, report);
                yield return VfxSlamTrail4369(root, report);
                yield return VfxDariusMote4440(root, report);
            }
        }
        /// <summary>Isolated wrapper GPU test of the optional Spark glow motion material on the exact Art.Glow sprite; material and property block are mutated and restored.</summary>
        IEnumerator VfxSparkGlow3793(string root, Dictionary<string,object> report)
        {
            string directory=Path.Combine(root,"spark_glow3793");
            // An existing output directory makes the probe throw, so a second run against the same
            // root cannot mix PNGs from two runs.
            if(Directory.Exists(directory)) throw new IOException("3793 Spark-glow output already exists");
            Directory.CreateDirectory(directory);
            var rows=new List<object>(); var controls=new List<object>();
            var result=new Dictionary<string,object>{
                ["kind"]="isolated exact Art.Glow64 optional Spark wrapper GPU probe; not a live eligible-Spark count or art/gameplay acceptance",
                ["resource"]="vfx/spark_glow_motion3787",
                ["native_contract"]="3794:1774x887 normalized4x2, PNG RGBA8 checked separately by Root; runtime format descriptive",
                ["cell_rule"]="eight k/8 cells, same-phase ON/OFF; existing2414 >=2 RGB byte in max(4,ceil(1% visible)); original composited alpha exact",
                ["loop_rule"]="t0/t1 same cell0; near endpoints at 1/65536 and 1-1/65536, same existing <=1 RGB-byte loop quantization rule",
                ["rows"]=rows,["controls"]=controls,
                ["observed139_is_not_eligible_count"]=true
            }; report["spark_glow3793"]=result;
            // Installed only at exact size 1774x887 with bilinear filtering, clamp wrap and one
            // mip level; any mismatch fails this check and also keeps every row from counting as
            // bound.
            var texture=Resources.Load<Texture2D>("vfx/spark_glow_motion3787");
            bool installed=texture!=null && texture.width==1774 && texture.height==887
                && texture.filterMode==FilterMode.Bilinear && texture.wrapMode==TextureWrapMode.Clamp && texture.mipmapCount==1;
            Check(installed,"3793 actual optional Spark material installed at exact3794 native1774x887 Bilinear Clamp mip1");
            result["installed"]=installed; result["runtime_format"]=texture!=null?texture.format.ToString():"missing";
            var sprite=Art.Glow;
            Check(sprite!=null && sprite.texture.width==64 && sprite.texture.height==64,"3793 exact64px Art.Glow source identity; not HostileVfx.Glow128");
            // Global render target, sRGB write state and mode are captured before anything changes
            // and put back in the finally block.
            var previous=RenderTexture.active; bool srgb=GL.sRGBWrite; var savedMode=mode;
            GameObject cameraObject=null,rendererObject=null; RenderTexture target=null; Texture2D pixels=null;
            Material source=null,unsupported=null;
            try{
                // A 128x128 ARGB32 target with a 16-bit depth buffer; pixels is the matching
                // RGBA32 texture without mips used for readback.
                target=new RenderTexture(128,128,16,RenderTextureFormat.ARGB32);
                if(!target.Create()) throw new InvalidOperationException("3793 render texture creation failed");
                pixels=new Texture2D(128,128,TextureFormat.RGBA32,false);
                cameraObject=new GameObject("VFX3793 isolated ArtGlow camera");
                // The camera is disabled so it does not draw on its own, renders into target over
                // a clear background, and culls to layer 31, where the renderer is placed.
                var camera=cameraObject.AddComponent<Camera>(); camera.enabled=false; camera.orthographic=true; camera.aspect=1;
                camera.clearFlags=CameraClearFlags.SolidColor; camera.backgroundColor=Color.clear; camera.cullingMask=1<<31;
                camera.nearClipPlane=.01f; camera.farClipPlane=100; camera.targetTexture=target;
                rendererObject=new GameObject("VFX3793 exact ArtGlow renderer"); rendererObject.layer=31;
                var renderer=rendererObject.AddComponent<SpriteRenderer>();
                // A non-white, partly transparent tint, which reset must leave exactly as it was,
                // checked later against tint.
                renderer.color=new Color(.45f,.35f,.25f,.6f);
                // Pass 0 uses the sprite blend and pass 1 the additive one; names gives the PNG
                // prefix and row label.
                Material[] bases={Art.SpriteMat,Art.AdditiveMat}; string[] names={"sprite","additive"};
                for(int blend=0;blend<2;blend++){
                    // A fresh copy of the base material, so the probe mutates and releases only
                    // this copy; it is destroyed at the end of each pass.
                    source=new Material(bases[blend]); renderer.sharedMaterial=source;
                    VfxFrame3078(renderer,camera,sprite);
                    // The sentinel value .625 in the property block lets later checks tell whether
                    // apply and reset kept foreign block properties.
                    var sentinel=new MaterialPropertyBlock(); sentinel.SetFloat("_VfxProbeSentinel2408",.625f);
                    renderer.SetPropertyBlock(sentinel);
                    var tint=renderer.color;
                    var baseline=VfxRead2408(camera,target,pixels);
                    VfxPng2408(Path.Combine(directory,names[blend]+"_original.png"),pixels);
                    // The analytic Glow result at phase .5 is recorded first; its material and
                    // pixels are the reference the old cache must reproduce later.
                    bool analytic=VfxMotion2400.Apply(renderer,.5f,VfxMotion2400.Family.Glow);
                    var analyticMaterial=renderer.sharedMaterial;
                    var analyticPixels=VfxRead2408(camera,target,pixels);
                    VfxMotion2400.Reset(renderer);
                    bool requested=VfxMotion2400.ApplySparkGlow3787(renderer,.5f);
                    var actual=renderer.sharedMaterial;
                    // bound needs every link: installed texture, both applies succeeded, a third
                    // material distinct from source and analytic, the blend-matched motion shader,
                    // phase flag 1 and the loaded texture; a fallback to the analytic path fails
                    // here.
                    bool bound=installed && analytic && requested && actual!=null && actual!=source && actual!=analyticMaterial
                        && actual.shader!=null && actual.shader.name==(blend==1?"Inferno/MotionAdditive2400":"Inferno/MotionSprite2400")
                        && actual.GetFloat("_VfxPhaseOn2400")==1 && actual.GetTexture("_VfxPhaseTex2400")==texture;
                    Check(bound,"3793 "+names[blend]+" new isolated ArtGlow material actually binds resource, not analytic fallback");
                    var row=new Dictionary<string,object>{["material"]=names[blend],["source_identity"]="Art.Glow64",
                        ["source_sprite"]=VfxSpriteKey1496(renderer),["bound"]=bound,["runtime_format"]=result["runtime_format"],
                        ["source_rgba_fnv1a"]=VfxHash2408(baseline)}; rows.Add(row);
                    if(bound){
                        row["phases"]=VfxSparkGlowCells3793(renderer,camera,target,pixels,baseline,directory,names[blend]);
                        // Reading the block first keeps the sentinel; with phase .5 and strength 0
                        // the readback must equal the original baseline.
                        renderer.GetPropertyBlock(sentinel); sentinel.SetFloat("_VfxPhase2400",.5f); sentinel.SetFloat("_VfxStrength2400",0f); renderer.SetPropertyBlock(sentinel);
                        bool zero=VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                        Check(zero,"3793 zero strength retains original pixels "+names[blend]); row["zero_strength_original"]=zero;
                        VfxPng2408(Path.Combine(directory,names[blend]+"_zero_strength.png"),pixels);
                        // Reapplied so the pause test starts from a normal bound state rather than
                        // the zero-strength one.
                        VfxMotion2400.ApplySparkGlow3787(renderer,.5f);
                        var held=VfxOpticalState2408(renderer); var heldPixels=VfxRead2408(camera,target,pixels); var heldMaterial=renderer.sharedMaterial;
                        // After three paused frames the material, phase .5, pixels and serialized
                        // optical state must all match what was held before the pause.
                        mode=GameMode.Pause; yield return Frames(3);
                        bool frozen=ReferenceEquals(renderer.sharedMaterial,heldMaterial) && VfxPhase2408(renderer)==.5f
                            && VfxEqual2408(heldPixels,VfxRead2408(camera,target,pixels)) && Json.Write(held)==Json.Write(VfxOpticalState2408(renderer));
                        Check(frozen,"3793 local phase remains frozen across paused frames "+names[blend]); row["paused_fixed_phase"]=frozen;
                        mode=savedMode;
                    }
                    // After reset the source copy must be back, tint unchanged, sentinel kept,
                    // strength and phase read as 0 from the block, and the readback equal to the
                    // baseline.
                    VfxMotion2400.Reset(renderer); renderer.GetPropertyBlock(sentinel);
                    bool reset=ReferenceEquals(renderer.sharedMaterial,source) && renderer.color==tint
                        && sentinel.GetFloat("_VfxProbeSentinel2408")==.625f && sentinel.GetFloat("_VfxStrength2400")==0
                        && sentinel.GetFloat("_VfxPhase2400")==0 && VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                    Check(reset,"3793 reset restores source RGBA/material and sentinel "+names[blend]); row["reset_original"]=reset;
                    // Applying analytic Glow again must return the same cached material recorded
                    // at the start, with phase flag 0 and identical pixels, so the Spark texture
                    // has not leaked into that cache.
                    VfxMotion2400.Apply(renderer,.5f,VfxMotion2400.Family.Glow);
                    bool oldCache=ReferenceEquals(renderer.sharedMaterial,analyticMaterial) && renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                        && VfxEqual2408(analyticPixels,VfxRead2408(camera,target,pixels));
                    Check(oldCache,"3793 direct old Glow cache remains byte-observable exact "+names[blend]); row["old_cache_isolated"]=oldCache;
                    VfxMotion2400.Reset(renderer);
                    // With the HostileVfx.Glow sprite, ApplySparkGlow3787 must reuse the analytic
                    // material with phase off and draw the same pixels as a plain analytic apply
                    // at .375.
                    VfxFrame3078(renderer,camera,HostileVfx.Glow);
                    VfxMotion2400.Apply(renderer,.375f,VfxMotion2400.Family.Glow);
                    var nonArtAnalytic=VfxRead2408(camera,target,pixels);
                    var nonArtMaterial=renderer.sharedMaterial;
                    VfxMotion2400.Reset(renderer);
                    VfxMotion2400.ApplySparkGlow3787(renderer,.375f);
                    bool nonArt=ReferenceEquals(renderer.sharedMaterial,nonArtMaterial) && renderer.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                        && VfxEqual2408(nonArtAnalytic,VfxRead2408(camera,target,pixels));
                    Check(nonArt,"3793 HostileVfx.Glow128 identity never borrows new ArtGlow phases "+names[blend]);
                    row["nonArtGlow_analytic_exact"]=nonArt;
                    // The renderer moves onto Art.SpriteMat before the copy is released and
                    // destroyed; source is nulled so the finally block does not handle it a second
                    // time.
                    VfxMotion2400.Reset(renderer); renderer.sharedMaterial=Art.SpriteMat;
                    VfxReleaseSparkProbe3793(source); Object.Destroy(source); source=null;
                }
                controls.Add(VfxSparkGlowFallback3793(renderer,camera,target,pixels,installed));
                // The control needs Sprites/Default found and reported supported;
                // ApplySparkGlow3787 must then return false on it and leave material, sentinel,
                // optical state and pixels as they were.
                var unsupportedShader=Shader.Find("Sprites/Default"); bool hasUnsupported=unsupportedShader!=null && unsupportedShader.isSupported;
                Check(hasUnsupported,"3793 unsupported shader control available");
                if(hasUnsupported){
                    unsupported=new Material(unsupportedShader); renderer.sharedMaterial=unsupported;
                    VfxFrame3078(renderer,camera,sprite);
                    var sentinel=new MaterialPropertyBlock(); sentinel.SetFloat("_VfxProbeSentinel2408",.625f); renderer.SetPropertyBlock(sentinel);
                    var baseline=VfxRead2408(camera,target,pixels); var state=Json.Write(VfxOpticalState2408(renderer));
                    bool applied=VfxMotion2400.ApplySparkGlow3787(renderer,.9f); renderer.GetPropertyBlock(sentinel);
                    bool rejected=!applied && ReferenceEquals(renderer.sharedMaterial,unsupported)
                        && sentinel.GetFloat("_VfxProbeSentinel2408")==.625f && state==Json.Write(VfxOpticalState2408(renderer))
                        && VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                    Check(rejected,"3793 unsupported material retains original pixels/material/MPB");
                    controls.Add(new Dictionary<string,object>{["unsupported_original"]=rejected});
                    renderer.sharedMaterial=Art.SpriteMat; Object.Destroy(unsupported); unsupported=null;
                }
            } finally {
                // Nested try/finally blocks run each cleanup step even when an earlier one throws:
                // globals first, then the renderer is reset, deactivated and destroyed, any
                // leftover source is released, and unsupported, camera, target and pixels are
                // destroyed.
                mode=savedMode; RenderTexture.active=previous; GL.sRGBWrite=srgb;
                try{ if(rendererObject){ try{ VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>()); }
                    finally{ try{ rendererObject.SetActive(false); } finally { Object.Destroy(rendererObject); } } } }
                finally{ try{ if(source){ try{ VfxReleaseSparkProbe3793(source); } finally { Object.Destroy(source); } } } finally { try{ if(unsupported) Object.Destroy(unsupported);} finally {
                    // The camera's target is detached before target is released.
                    try{ if(cameraObject){ try{ var camera=cameraObject.GetComponent<Camera>(); if(camera) camera.targetTexture=null; } finally { Object.Destroy(cameraObject); } } }
                    finally { try{ if(target){ try{ target.Release(); } finally { Object.Destroy(target); } } }
                        finally { if(pixels) Object.Destroy(pixels); } } } } }
            }
            // Reached only when the body finishes without an exception, at which point there is
            // one row per blend pass, two in all.
            result["row_count"]=rows.Count; result["eligibility_limit"]="isolated wrapper only; production !charging/!compact/!directional eligibility is source-reviewed separately; no139-instance assertion";
        }
        /// <summary>Wrapper must prove AUTHORED RGB, not merely changed composite alpha.</summary>
        List<object> VfxSparkGlowCells3793(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,Color32[] baseline,string directory,string label)
        {
            // Snapshots the renderer's material, block, sprite, tint and transform, plus the
            // material's phase flag and texture, so each sample can prove nothing but the phase
            // moved.
            var rows=new List<object>(); var material=r.sharedMaterial; var block=new MaterialPropertyBlock(); r.GetPropertyBlock(block);
            var sprite=r.sprite; Color color=r.color; Vector3 position=r.transform.position; Quaternion rotation=r.transform.rotation; Vector3 scale=r.transform.localScale;
            float oldOn=material.GetFloat("_VfxPhaseOn2400"); Texture oldTexture=material.GetTexture("_VfxPhaseTex2400"); Material working=null;
            Color32[] t0=null,t1=null,near0=null,nearOne=null;
            try{
                // The phase flag is toggled on a working copy, so the bound material's own flag
                // and texture stay as snapshotted, which the unchanged check verifies each sample.
                working=new Material(material); r.sharedMaterial=working; var phaseBlock=new MaterialPropertyBlock();
                for(int sample=0;sample<11;sample++){
                    // Samples 0-7 are the cells k/8 (0, .125 up to .875); sample 8 is 1, sample 9
                    // is 1/65536 and sample 10 is 1-1/65536.
                    float phase=sample<8?sample/8f:(sample==8?1f:(sample==9?1f/65536:.999984741f));
                    // Get, modify, set keeps the sentinel and other block values while only the
                    // phase changes.
                    r.GetPropertyBlock(phaseBlock); phaseBlock.SetFloat("_VfxPhase2400",phase); r.SetPropertyBlock(phaseBlock);
                    working.SetFloat("_VfxPhaseOn2400",1); var on=VfxRead2408(camera,target,pixels);
                    string onName=label+"_sample"+sample+"_on.png"; VfxPng2408(Path.Combine(directory,onName),pixels);
                    working.SetFloat("_VfxPhaseOn2400",0); var off=VfxRead2408(camera,target,pixels);
                    string offName=label+"_sample"+sample+"_off.png"; VfxPng2408(Path.Combine(directory,offName),pixels);
                    // contribution compares OFF with ON at one phase, isolating what the authored
                    // texture adds; the other two compare each readback with the original
                    // baseline.
                    var contribution=VfxDelta2408(off,on); var originalOn=VfxDelta2408(baseline,on); var originalOff=VfxDelta2408(baseline,off);
                    // At least 4 pixels, or 1% of visible pixels rounded up: visible 1000 gives
                    // 10, while visible 150 gives ceil(1.5)=2 and so 4.
                    int minimum=Mathf.Max(4,Mathf.CeilToInt((int)contribution["visible"]*.01f));
                    // Only the eight exact cells must show authored RGB; samples 8-10 serve the
                    // loop checks after the loop.
                    if(sample<8) Check((int)contribution["visible_rgb_changed_ge2"]>=minimum,"3793 authored RGB contributes at exact k/8 cell "+sample+" "+label);
                    Check((int)contribution["alpha_changed"]==0 && (int)originalOn["alpha_changed"]==0 && (int)originalOff["alpha_changed"]==0,"3793 all phase ON/OFF samples preserve original alpha "+label+" "+sample);
                    r.GetPropertyBlock(phaseBlock);
                    // Besides untouched sprite, tint and transform, the block must still hold this
                    // phase, family 0 and strength 1, and the borrowed material must keep its
                    // snapshotted flag and texture.
                    bool unchanged=r.sprite==sprite && r.color==color && r.transform.position==position && r.transform.rotation==rotation && r.transform.localScale==scale
                        && phaseBlock.GetFloat("_VfxPhase2400")==phase && phaseBlock.GetFloat("_VfxFamily2400")==0 && phaseBlock.GetFloat("_VfxStrength2400")==1
                        && material.GetFloat("_VfxPhaseOn2400")==oldOn && material.GetTexture("_VfxPhaseTex2400")==oldTexture;
                    Check(unchanged,"3793 fixed source/phase and untouched borrowed cache "+label+" "+sample);
                    // loop_frame_position wraps phase into 0-8: sample 8 (phase 1) maps to 0, the
                    // same cell as sample 0, and sample 10 maps to just under 8.
                    rows.Add(new Dictionary<string,object>{["sample"]=sample,["phase"]=phase,["cell"]=sample<8?sample:-1,
                        ["loop_frame_position"]=Mathf.Repeat(phase,1)*8,["on_png"]=onName,["off_png"]=offName,
                        ["on_rgba_fnv1a"]=VfxHash2408(on),["off_rgba_fnv1a"]=VfxHash2408(off),["contribution"]=contribution,
                        ["minimum_changed_visible_pixels"]=minimum,["original_on"]=originalOn,["original_off"]=originalOff,["same_source_phase_cache"]=unchanged});
                    // Keeps the ON readbacks that form the two endpoint pairs.
                    if(sample==0)t0=on; if(sample==8)t1=on; if(sample==9)near0=on; if(sample==10)nearOne=on;
                }
                var endpoint=VfxDelta2408(t0,t1);var near=VfxDelta2408(near0,nearOne);
                // t0 and t1 sit on the same cell, so they may differ by at most 1 in max RGB delta
                // and never in alpha; the near pair at 1/65536 and 1-1/65536 must meet the same
                // bound.
                Check((int)endpoint["alpha_changed"]==0 && (int)endpoint["max_rgb_delta"]<=1,"3793 t0/t1 same-cell loop endpoint "+label);
                Check((int)near["alpha_changed"]==0 && (int)near["max_rgb_delta"]<=1,"3793 near-loop quantization at +/-1/65536 "+label);
                rows.Add(new Dictionary<string,object>{["endpoint_delta"]=endpoint,["near_loop_delta"]=near,["limit"]="finite fixed-source readbacks; not continuity/device/art-quality acceptance"});
            } finally {
                // Restores the caller's material and property block before the working copy is
                // destroyed, even when a check has thrown.
                try{ r.sharedMaterial=material; r.SetPropertyBlock(block); }
                finally{ if(working) Object.Destroy(working); }
            }
            return rows;
        }
    }
}
