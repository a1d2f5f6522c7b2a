/*
 * Runs isolated GPU readback probes that check whether VfxMotion2400's optional phase-texture
 * materials bind only under their intended conditions, and otherwise reproduce the older analytic
 * motion output byte for byte. VfxLightstormGravity4020 is a coroutine that creates an output
 * folder and a report entry, then validates the loaded phase texture and the source sprite. It
 * then compares original, analytic, bound, zero-strength, paused, reset, other-sprite, denied-role
 * and protected renders for a sprite-based and an additive-based material.
 * VfxSparkRingFallback3934 injects textures into VfxMotion2400's private static cache through
 * reflection, and VfxReleaseRingProbe3934 removes the per-material variants that probing adds.
 * Every piece of global state touched is restored in finally blocks: reflected static caches, the
 * game's mode field, RenderTexture.active and GL.sRGBWrite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
namespace SeltaVik
{
public partial class Game : MonoBehaviour
{
    /// <summary>
    /// Checks five cached-input controls for the spark ring path: 0 is no texture, 1 is 8x8, 2 is
    /// Point filtering, 3 is Repeat wrapping and 4 has mipmaps. For each control it marks the cache
    /// as already tried and plants the control texture. It renders the Family.Ring analytic output,
    /// then calls ApplySparkRing3934 and requires the same material, phase flag 0, the same
    /// optical-state JSON and identical pixels.
    /// </summary>
    private Dictionary<string,object> VfxSparkRingFallback3934(SpriteRenderer r, Camera camera,
        RenderTexture target, Texture2D pixels, bool installed)
    {
        // The reflected field names must match VfxMotion2400's private statics. A mismatch throws
        // here, before any cache slot has been altered.
        BindingFlags bindings=BindingFlags.Static|BindingFlags.NonPublic;
        Type artType=typeof(VfxMotion2400);
        FieldInfo triedField=artType.GetField("triedPhases3056",bindings);
        FieldInfo phasesField=artType.GetField("phases3056",bindings);
        if(triedField==null||phasesField==null)throw new MissingFieldException("3934 Spark loader fields missing");
        // These are the live static arrays, so writing element 0 changes what VfxMotion2400 reads.
        // The values saved on the next line are written back in the outer finally.
        bool[] tried=(bool[])triedField.GetValue(null);
        Texture2D[] phases=(Texture2D[])phasesField.GetValue(null);
        bool oldTried=tried[0]; Texture2D oldTexture=phases[0]; Material source=null; Texture2D fake=null;
        List<object> rows=new List<object>();
        try{
            // An owned copy of the additive material, so that any variants cached against it can
            // be released and destroyed without touching the shared Art material.
            source=new Material(Art.AdditiveMat);
            VfxMotion2400.Reset(r); r.sharedMaterial=source;
            VfxFrame3078(r,camera,Art.Tile(4));
            VfxMotion2400.ApplySparkRing3934(r,.5f);
            // Proof needs the real installed texture to have switched the phase flag on. This
            // shows the path works before the invalid controls are expected to switch it off.
            bool proof=installed && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==1;
            Check(proof,"3934 optional clone warmed before invalid/missing cache controls");
            for(int code=0;code<5;code++){
                try{
                    if(code!=0){
                        // Only control 1 changes the size: it is 8x8, and the others use the
                        // accepted 1024x512. Controls 2 to 4 therefore differ in a single property
                        // each. For example, control 3 gives 1024x512, Bilinear, Repeat, no mip
                        // chain.
                        fake=new Texture2D(code==1?8:1024,code==1?8:512,TextureFormat.RGBA32,code==4);
                        fake.filterMode=code==2?FilterMode.Point:FilterMode.Bilinear;
                        fake.wrapMode=code==3?TextureWrapMode.Repeat:TextureWrapMode.Clamp;
                    }
                    // Setting tried to true stops a fresh resource load, so the planted texture,
                    // or null for control 0, is the input that gets judged.
                    tried[0]=true; phases[0]=fake;
                    VfxMotion2400.Reset(r); r.sharedMaterial=source;
                    // The analytic reference is rendered first, and its material is kept so that
                    // the later equality shows the spark ring call reused that same cached
                    // material.
                    VfxMotion2400.Apply(r,0.375f,VfxMotion2400.Family.Ring);
                    Material analytic=r.sharedMaterial;
                    Color32[] analyticPixels=VfxRead2408(camera,target,pixels);
                    string analyticState=Json.Write(VfxOpticalState2408(r));
                    VfxMotion2400.Reset(r);
                    bool exact=VfxMotion2400.ApplySparkRing3934(r,.375f) && r.sharedMaterial==analytic
                        && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                        && analyticState==Json.Write(VfxOpticalState2408(r))
                        && VfxEqual2408(analyticPixels,VfxRead2408(camera,target,pixels));
                    // The control index appears in the message so that a failed check identifies
                    // which injected texture broke the exact match.
                    Check(exact,"3934 missing/profile-invalid cached input keeps exact old analytic output control "+code);
                    rows.Add(new Dictionary<string,object>{
                        {"control",code}, {"role",new string[]{"missing","wrong_size","wrong_filter","wrong_wrap","wrong_mips"}[code]},
                        {"analytic_fallback_exact",exact},{"runtime_format_is_not_a_guard",true}});
                } finally{
                    // The control texture is destroyed after each iteration, whether or not a
                    // check threw, and the field is cleared so the outer code never sees a
                    // destroyed object.
                    if(fake){UnityEngine.Object.Destroy(fake);fake=null;}
                }
            }
        } finally{
            // The cache slots are restored first, so later renders in the program see the original
            // state even if Reset or the release below throws.
            tried[0]=oldTried; phases[0]=oldTexture;
            // The nested finally still releases the owned material's variants and destroys it when
            // Reset or the material assignment throws.
            try{ VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat; }
            finally{ if(source){ try{VfxReleaseRingProbe3934(source);}finally{UnityEngine.Object.Destroy(source);} } }
        }
        return new Dictionary<string,object>{{"kind","controlled optional cache injection on one owned source only; no resource file mutation"},
            {"rows",rows}};
    }
    /// <summary>
    /// Removes the spark ring variant and the variant array keyed by the given source material from
    /// VfxMotion2400's private dictionaries. It also removes their reverse entries in originals and
    /// destroys the variant materials. The finally makes the array cleanup run even if the ring
    /// cleanup throws.
    /// </summary>
    private static void VfxReleaseRingProbe3934(Material source)
    {
        BindingFlags bindings=BindingFlags.Static|BindingFlags.NonPublic;
        Type artType=typeof(VfxMotion2400);
        var ring=(Dictionary<Material,Material>)artType.GetField("sparkRingVariants3934",bindings).GetValue(null);
        var variants=(Dictionary<Material,Material[]>)artType.GetField("variants",bindings).GetValue(null);
        var owners=(Dictionary<Material,Material>)artType.GetField("originals",bindings).GetValue(null);
        try { Material value;
            // ReferenceEquals tests for a C# null, so the owners entry is removed even when the
            // Unity object behind it is already destroyed. Unity's implicit bool then skips
            // Destroy for an object that is already gone.
            if(ring.TryGetValue(source,out value)){ ring.Remove(source);if(!ReferenceEquals(value,null))owners.Remove(value);if(value)UnityEngine.Object.Destroy(value);}
        } finally {
            Material[] set;
            if(variants.TryGetValue(source,out set)){ variants.Remove(source);
                // Reads indexes 0 to 13 of the stored array. Null slots are skipped, and each
                // filled slot is unmapped from originals before it is destroyed.
                for(int index=0;index<14;index++)if(set[index]!=null){owners.Remove(set[index]);UnityEngine.Object.Destroy(set[index]);}
            }
        }
    }
    /// <summary>
    /// Coroutine that fills report["lightstorm_gravity4020"] and writes PNG readbacks into a fresh
    /// subfolder. It yields once before doing any work, and it throws if the folder already exists
    /// so outputs from separate runs are never mixed.
    /// </summary>
    private IEnumerator VfxLightstormGravity4020(string root,Dictionary<string,object> report)
    {
        yield return null;
        string directory=Path.Combine(root,"lightstorm_gravity4020");
        if(Directory.Exists(directory))throw new IOException("4020 Lightstorm-gravity output already exists");
        Directory.CreateDirectory(directory);
        List<object> rows=new List<object>(), controls=new List<object>();
        // The result dictionary is placed in the report before any check runs, so a run that
        // throws later still leaves its partial fields in the report.
        var result=new Dictionary<string,object>{
            {"kind","isolated legacy coloured Art.Tile(6) opt-in GPU probe; source-only caller eligibility is separate; no live eligible count or art acceptance"},
            {"resource","vfx/swirl_motion3056"},
            {"native_contract","accepted3056:1024x512 normalized4x2; runtime format descriptive; exact existing resource and source file SHA in author contract"},
            {"cell_rule","eight k/7 one-shot cells, same-phase ON/OFF/zero; existing2414 >=2 RGB byte in max(4,ceil(1% visible)); original composited alpha exact"},
            {"endpoint_rule","Family.Rune7 clamp(t)*7 one-shot: t0 cell0,t1 cell7; below0/above1 readbacks equal their own endpoint; old Glow loop guards remain separate"},
            {"rows",rows},{"controls",controls},
            {"source_role_is_not_live_eligible_count",true},
            {"new_conditional_png_count",52},
            {"source_resource","vfx/combat_atlas"},
            {"source_contract_sha256","e1eb52847ba181dcfa2349330e528c92ad6efae5fc2175ae09901b8e9b6f0a61"},
            {"phase_contract_sha256","2bd9f05921b175922101a4f28794e3033821a9aeab1efae82bdb639408e02d78"}
        }; report["lightstorm_gravity4020"]=result;
        Texture2D texture=Resources.Load<Texture2D>("vfx/swirl_motion3056");
        // Installed requires exact size, Bilinear, Clamp and a single mip level. The texture
        // format is only recorded on the next lines, never checked.
        bool installed=texture!=null && texture.width==1024 && texture.height==512
            && texture.filterMode==FilterMode.Bilinear && texture.wrapMode==TextureWrapMode.Clamp && texture.mipmapCount==1;
        Check(installed,"4020 actual optional Spark material installed at accepted3056 native1024x512 Bilinear Clamp mip1");
        result["installed"]=installed;
        result["runtime_format"]=texture!=null?texture.format.ToString():"missing";
        Sprite source=Art.Tile(6);
        Texture2D oldAtlas=Resources.Load<Texture2D>("vfx/combat_atlas");
        // Identity requires Art.Tile(6) to return the same Sprite on repeated calls, cut from the
        // 1448x1086 combat atlas at rect (726,415,358,333) with one pixel per unit.
        bool identity=source!=null && source==Art.Tile(6) && source.texture==oldAtlas && oldAtlas!=null
            && oldAtlas.width==1448 && oldAtlas.height==1086
            && source.textureRect==new Rect(726,415,358,333)
            && source.pixelsPerUnit==1;
        Check(identity,"4020 exact legacy coloured Art.Tile6 resource/rect/PPU identity");
        result["source_identity"]=identity;
        // These values are captured here and restored in the outer finally, because the probes
        // change the active render target, sRGB writing and the game mode.
        RenderTexture previous=RenderTexture.active; bool oldSrgbWrite=GL.sRGBWrite; GameMode oldMode=mode;
        GameObject cameraObject=null, rendererObject=null; RenderTexture target=null; Texture2D pixels=null;
        Material source2=null, unsupported=null;
        try {
            // Small 128x128 ARGB32 target with a 16-bit depth buffer. A failed Create throws, so
            // no readback runs against a missing target.
            target=new RenderTexture(128,128,16,RenderTextureFormat.ARGB32);
            if(!target.Create())throw new InvalidOperationException("4020 render texture creation failed");
            pixels=new Texture2D(128,128,TextureFormat.RGBA32,false);
            cameraObject=new GameObject("VFX4020 isolated ArtTile6 camera");
            // The camera is disabled so it does not render on its own each frame. Its culling mask
            // keeps only layer 31, where the probe renderer is placed, so other scene objects are
            // left out of every readback.
            Camera camera=cameraObject.AddComponent<Camera>(); camera.enabled=false;
            camera.orthographic=true;camera.aspect=1;camera.clearFlags=CameraClearFlags.SolidColor;
            camera.backgroundColor=Color.clear;camera.cullingMask=1<<31;camera.nearClipPlane=.01f;camera.farClipPlane=100f;
            camera.targetTexture=target;
            rendererObject=new GameObject("VFX4020 exact ArtTile6 renderer");rendererObject.layer=31;
            SpriteRenderer r=rendererObject.AddComponent<SpriteRenderer>();
            // A non-white, translucent tint. The reset check compares the renderer colour with
            // this tint, captured just before the baseline readback.
            r.color=new Color(.45f,.35f,.25f,.6f);
            Material[] bases=new[]{Art.SpriteMat,Art.AdditiveMat};string[] names=new[]{"sprite","additive"};
            for(int blend=0;blend<2;blend++){
                // A fresh material copy for each blend base. Variants keyed by it are released and
                // destroyed at the end of the iteration.
                source2=new Material(bases[blend]);r.sharedMaterial=source2;VfxFrame3078(r,camera,source);
                // An unrelated property-block value. Later checks confirm that Reset and the
                // motion calls keep it at .625.
                var sentinel=new MaterialPropertyBlock();sentinel.SetFloat("_VfxProbeSentinel2408",.625f);
                ((Renderer)r).SetPropertyBlock(sentinel);
                Color tint=r.color;
                Color32[] baseline=VfxRead2408(camera,target,pixels);
                VfxPng2408(Path.Combine(directory,names[blend]+"_original.png"),pixels);
                // The old Rune analytic render at phase .5 is the reference that the new call must
                // differ from, and that the later old-cache check must still reproduce.
                bool old=VfxMotion2400.Apply(r,.5f,VfxMotion2400.Family.Rune);
                Material analytic=r.sharedMaterial;Color32[] analyticPixels=VfxRead2408(camera,target,pixels);
                VfxMotion2400.Reset(r);
                bool applied=VfxMotion2400.ApplyLightstormGravity4020(r,.5f,true,"angela","gravity");
                Material bound=r.sharedMaterial;
                // A bound material must be new, distinct from both the source and the analytic
                // material, and use the shader chosen by the blend base. It must also have the
                // phase flag on and carry the loaded resource texture.
                bool exact=installed && old && applied && bound!=null && bound!=source2 && bound!=analytic && bound.shader!=null
                    && bound.shader.name==(blend==1?"Inferno/MotionAdditive2400":"Inferno/MotionSprite2400")
                    && bound.GetFloat("_VfxPhaseOn2400")==1 && bound.GetTexture("_VfxPhaseTex2400")==texture;
                Check(exact,"4020 "+names[blend]+" new isolated ArtTile6 material actually binds resource, not analytic fallback");
                var row=new Dictionary<string,object>{
                    {"material",names[blend]},{"source_identity","Art.Tile(6) legacy coloured"},
                    {"source_sprite",VfxSpriteKey1496(r)},{"bound",exact},
                    {"runtime_format",result["runtime_format"]},{"source_rgba_fnv1a",VfxHash2408(baseline)}};
                rows.Add(row);
                if(exact){
                    row["phases"]=VfxLightstormGravityCells4020(r,camera,target,pixels,baseline,directory,names[blend]);
                    ((Renderer)r).GetPropertyBlock(sentinel);sentinel.SetFloat("_VfxPhase2400",.5f);
                    sentinel.SetFloat("_VfxStrength2400",0);((Renderer)r).SetPropertyBlock(sentinel);
                    bool zero=VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                    Check(zero,"4020 zero strength retains original pixels "+names[blend]);
                    row["zero_strength_original"]=zero;
                    VfxPng2408(Path.Combine(directory,names[blend]+"_zero_strength.png"),pixels);
                    VfxMotion2400.ApplyLightstormGravity4020(r,.5f,true,"angela","gravity");
                    var heldState=VfxOpticalState2408(r);Color32[] heldPixels=VfxRead2408(camera,target,pixels);
                    Material heldMaterial=r.sharedMaterial;
                    // Pause mode is held for three frames. The material, the phase value, the
                    // pixels and the optical state must all stay unchanged. The mode is restored
                    // just after, and again in the outer finally.
                    mode=GameMode.Pause;yield return Frames(3);
                    bool paused=r.sharedMaterial==heldMaterial && VfxPhase2408(r)==.5f
                        && VfxEqual2408(heldPixels,VfxRead2408(camera,target,pixels))
                        && Json.Write(heldState)==Json.Write(VfxOpticalState2408(r));
                    Check(paused,"4020 local phase remains frozen across paused frames "+names[blend]);
                    row["paused_fixed_phase"]=paused;
                    mode=oldMode;
                }
                // After Reset the renderer must return to the owned source material and the
                // original tint. The sentinel must still read .625, with strength and phase both
                // reading zero.
                VfxMotion2400.Reset(r);((Renderer)r).GetPropertyBlock(sentinel);
                bool reset=r.sharedMaterial==source2 && r.color==tint && sentinel.GetFloat("_VfxProbeSentinel2408")==.625f
                    && sentinel.GetFloat("_VfxStrength2400")==0 && sentinel.GetFloat("_VfxPhase2400")==0
                    && VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                Check(reset,"4020 reset restores source RGBA/material and sentinel "+names[blend]);row["reset_original"]=reset;
                // Applying Rune again must reuse the analytic material captured earlier, with the
                // phase flag off and the same pixels, so the new path has not altered the old
                // cache.
                VfxMotion2400.Apply(r,.5f,VfxMotion2400.Family.Rune);
                bool oldCache=r.sharedMaterial==analytic && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                    && VfxEqual2408(analyticPixels,VfxRead2408(camera,target,pixels));
                Check(oldCache,"4020 direct old Rune cache remains byte-observable exact "+names[blend]);
                row["old_cache_isolated"]=oldCache;VfxMotion2400.Reset(r);
                // The sprite is switched to Art.Tile(5). The gravity call must then give exactly
                // the analytic Rune result for that sprite, proving the new phases are tied to
                // Tile(6).
                VfxFrame3078(r,camera,Art.Tile(5));VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Rune);
                Color32[] t5=VfxRead2408(camera,target,pixels);Material analytic5=r.sharedMaterial;
                VfxMotion2400.Reset(r);
                VfxMotion2400.ApplyLightstormGravity4020(r,.375f,true,"angela","gravity");
                bool wrongCathedral=r.sharedMaterial==analytic5 && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                    && VfxEqual2408(t5,VfxRead2408(camera,target,pixels));
                Check(wrongCathedral,"4020 Art.Tile(5) identity never borrows new ArtTile6 phases "+names[blend]);
                row["nonArtTile6_analytic_exact"]=wrongCathedral;
                var controlRows=new List<object>();
                // Three denial controls, each required to match the analytic Rune output. Control
                // 0 passes false with the default owner and mode. Control 1 keeps the flag but
                // changes the owner string. Control 2 keeps the flag but changes the mode string
                // to storm.
                for(int control=0;control<3;control++){
                    VfxMotion2400.Reset(r);VfxFrame3078(r,camera,source);
                    VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Rune);
                    Material analyticControl=r.sharedMaterial;Color32[] analyticControlPixels=VfxRead2408(camera,target,pixels);
                    string analyticControlState=Json.Write(VfxOpticalState2408(r));
                    VfxMotion2400.Reset(r);
                    VfxMotion2400.ApplyLightstormGravity4020(r,.375f,control!=0,
                        control==1?"paladin":"angela",control==2?"storm":"gravity");
                    bool denied=r.sharedMaterial==analyticControl && analyticControlState==Json.Write(VfxOpticalState2408(r))
                        && VfxEqual2408(analyticControlPixels,VfxRead2408(camera,target,pixels));
                    Check(denied,"4020 defaultfalse/wrong-owner/wrong-mode retains whole original Rune output "+control+" "+names[blend]);
                    controlRows.Add(new Dictionary<string,object>{{"control",control},{"analytic_fallback_exact",denied}});
                }
                row["role_fallbacks"]=controlRows;
                var staticFields=BindingFlags.Static|BindingFlags.NonPublic;
                // Reflects the private guidance list and lookup set so that the protection added
                // below can be undone afterwards.
                var guidanceList=(List<Renderer>)typeof(FxGuidance3310R4).GetField("guidance",staticFields).GetValue(null);
                var guidanceSet=(HashSet<Renderer>)typeof(FxGuidance3310R4).GetField("lookup",staticFields).GetValue(null);
                // The renderer must not already be protected. This means the cleanup below removes
                // only the registration made by this probe.
                bool wasProtected=FxGuidance3310R4.IsProtected(r);
                Check(!wasProtected,"4020 diagnostic renderer was not pre-registered guidance");
                try {
                    FxGuidance3310R4.Protect(r);
                    VfxMotion2400.Reset(r);VfxFrame3078(r,camera,source);
                    VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Rune);
                    Material analyticGuarded=r.sharedMaterial;
                    Color32[] analyticGuardedPixels=VfxRead2408(camera,target,pixels);
                    string analyticGuardedState=Json.Write(VfxOpticalState2408(r));
                    VfxMotion2400.Reset(r);
                    VfxMotion2400.ApplyLightstormGravity4020(r,.375f,true,"angela","gravity");
                    bool protectedDenied=r.sharedMaterial==analyticGuarded && analyticGuardedState==Json.Write(VfxOpticalState2408(r))
                        && VfxEqual2408(analyticGuardedPixels,VfxRead2408(camera,target,pixels));
                    Check(protectedDenied,"4020 protected owned renderer retains whole original Rune output "+names[blend]);
                    row["protected_fallback_exact"]=protectedDenied;
                } finally {
                    // The nested finally removes the renderer from the list even if removing it
                    // from the set throws.
                    if(!wasProtected){ try{guidanceSet.Remove(r);} finally{guidanceList.Remove(r);} }
                }
                VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat;
                // The field is cleared after destroying, so the outer finally does not release the
                // same material twice.
                VfxReleaseGravityProbe4020(source2);UnityEngine.Object.Destroy(source2);source2=null;
            }
            controls.Add(VfxLightstormGravityFallback4020(r,camera,target,pixels,installed));
            // A supported Sprites/Default material is the control here: the gravity call must
            // return false and leave the material, the property block, the optical state and the
            // pixels unchanged.
            var unsupportedShader=Shader.Find("Sprites/Default");
            bool hasUnsupported=unsupportedShader!=null && unsupportedShader.isSupported;
            Check(hasUnsupported,"4020 unsupported shader control available");
            if(hasUnsupported){
                unsupported=new Material(unsupportedShader);r.sharedMaterial=unsupported;
                VfxFrame3078(r,camera,source);
                var sentinel=new MaterialPropertyBlock();sentinel.SetFloat("_VfxProbeSentinel2408",.625f);
                ((Renderer)r).SetPropertyBlock(sentinel);
                Color32[] baseline=VfxRead2408(camera,target,pixels);
                string before=Json.Write(VfxOpticalState2408(r));
                bool applied=VfxMotion2400.ApplyLightstormGravity4020(r,.9f,true,"angela","gravity");
                ((Renderer)r).GetPropertyBlock(sentinel);
                bool fallback=!applied && r.sharedMaterial==unsupported
                    && sentinel.GetFloat("_VfxProbeSentinel2408")==.625f
                    && before==Json.Write(VfxOpticalState2408(r))
                    && VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));
                Check(fallback,"4020 unsupported material retains original pixels/material/MPB");
                controls.Add(new Dictionary<string,object>{{"unsupported_original",fallback}});
                r.sharedMaterial=Art.SpriteMat;UnityEngine.Object.Destroy(unsupported);unsupported=null;
            }
        } finally {
            // Globals are restored before object teardown. The chained try/finally blocks then
            // release each object even when an earlier step throws: the renderer first, then the
            // owned material, the control material, the camera's target link, the render texture
            // and, last, the readback texture.
            mode=oldMode;RenderTexture.active=previous;GL.sRGBWrite=oldSrgbWrite;
            try{
                if(rendererObject){try{VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>());}finally{try{rendererObject.SetActive(false);}finally{UnityEngine.Object.Destroy(rendererObject);}}}
            } finally { try{
                if(source2){try{VfxReleaseGravityProbe4020(source2);}finally{UnityEngine.Object.Destroy(source2);}}
            } finally { try{
                if(unsupported)UnityEngine.Object.Destroy(unsupported);
            } finally { try{
                if(cameraObject){try{Camera c=cameraObject.GetComponent<Camera>();if(c)c.targetTexture=null;}finally{UnityEngine.Object.Destroy(cameraObject);}}
            } finally { try{
                if(target){try{target.Release();}finally{UnityEngine.Object.Destroy(target);}}
            } finally { if(pixels)UnityEngine.Object.Destroy(pixels); } } } } }
        }
        // Each blend pass adds one row whether or not it bound, so a run that gets this far always
        // records 2.
        result["row_count"]=rows.Count;
        result["eligibility_limit"]="isolated wrapper only; only committed Lightstorm Astral gravity creation tag; explicit owner/mode/source/protection guards; no live eligible count";
    }
}
}
