/*
 * Probes the slam-trail phase path of VfxMotion2400 by rendering a sprite renderer into a render
 * target and comparing readbacks bit for bit. VfxSlamTrailCells4369 sweeps twelve phase inputs
 * over a copy of the source material. For each input it writes ON and OFF PNGs and checks
 * zero-strength output and alpha, that the eight k/7 cells are distinct, and that out-of-range
 * inputs clamp. VfxSlamTrailFallback4369 and VfxSlamTrailControls4369 feed in bad cache textures,
 * null inputs, nonfinite phases and a protected renderer, and expect the earlier analytic Trail
 * output to stay exactly the same. Private static state of VfxMotion2400 and FxGuidance3310R4 is
 * read and written through reflection and put back in nested finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Returns one row per phase sample plus a summary row. baseline must be the readback of
        /// the unmodified renderer, because zero-strength output and alpha are compared against it.
        /// The renderer's material and property block are restored before returning, even when a
        /// readback throws.
        /// </summary>
        List<object> VfxSlamTrailCells4369(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,Color32[] baseline,string directory,string label)
        {
            var rows=new List<object>();
            Material source=r.sharedMaterial;
            MaterialPropertyBlock saved=new MaterialPropertyBlock();
            r.GetPropertyBlock(saved);
            Sprite sprite=r.sprite;
            Color color=r.color;
            Vector3 position=r.transform.position;
            Quaternion rotation=r.transform.rotation;
            Vector3 scale=r.transform.localScale;
            // The authored phase switch and cached phase texture of the source are snapshotted
            // here, and every sample checks that both still match, which shows the toggling never
            // touched the source.
            float authoredOn=source.GetFloat("_VfxPhaseOn2400");
            Texture cachedPhaseTexture=source.GetTexture("_VfxPhaseTex2400");

            Material coloured=null;Color32[] start=null,end=null;
            var distinct=new List<Color32[]>();
            // Bit-exact fingerprint of colour and transform, compared after every sample.
            string sourceBefore=VfxSlamTrailSource4369(r);
            try
            {
                // All ON/OFF toggling happens on this copy, so the source keeps its authored
                // _VfxPhaseOn2400.
                coloured=new Material(source);
                // Exact k/7 cells, then inputs outside [0,1] that must clamp to the one-shot ends.
                float[] values={0f,1f/7f,2f/7f,3f/7f,4f/7f,5f/7f,6f/7f,1f,
                    -1f,2f,-1.5258789e-05f,1.0000153f};
                // Indices 0 to 7 are the exact cells, 8 and 10 lie below zero, and 9 and 11 lie
                // above one. The checks below key on these positions, so reordering the array
                // changes which endpoint each sample is compared with.
                for(int i=0;i<values.Length;i++)
                {
                    // The wrapper runs with the real source as shared material, and the property
                    // block it leaves is then reused with the coloured copy.
                    r.sharedMaterial=source;
                    bool applied=VfxMotion2400.ApplySlamTrail4366(r,values[i]);
                    MaterialPropertyBlock before=new MaterialPropertyBlock();
                    r.GetPropertyBlock(before);

                    // Only the shared material is swapped, so the property block just written is
                    // kept and the ON and OFF readbacks differ only in the phase switch.
                    r.sharedMaterial=coloured;
                    coloured.SetFloat("_VfxPhaseOn2400",1);
                    Color32[] on=VfxRead2408(camera,target,pixels);
                    string onName=label+"_sample"+i+"_on.png";
                    VfxPng2408(Path.Combine(directory,onName),pixels);
                    coloured.SetFloat("_VfxPhaseOn2400",0);
                    Color32[] off=VfxRead2408(camera,target,pixels);
                    string offName=label+"_sample"+i+"_off.png";
                    VfxPng2408(Path.Combine(directory,offName),pixels);
                    // With strength zero the output must equal the baseline bit for bit, both with
                    // the switch off and with it on. Strength is then set back to 1 so the block
                    // check below can expect 1.
                    before.SetFloat("_VfxStrength2400",0);
                    r.SetPropertyBlock(before);
                    Color32[] zero=VfxRead2408(camera,target,pixels);
                    bool zeroExact=VfxEqual2408(baseline,zero);
                    Check(zeroExact,"4369 coloured source zero-strength full RGBA exact "+label+" "+i);
                    coloured.SetFloat("_VfxPhaseOn2400",1);
                    Color32[] zeroOn=VfxRead2408(camera,target,pixels);
                    bool zeroOnExact=VfxEqual2408(baseline,zeroOn);
                    Check(zeroOnExact,"4369 coloured source authored-ON zero-strength full RGBA exact "+label+" "+i);
                    coloured.SetFloat("_VfxPhaseOn2400",0);
                    before.SetFloat("_VfxStrength2400",1);
                    r.SetPropertyBlock(before);

                    var deltaOn=VfxDelta2408(off,on);
                    var deltaOriginal=VfxDelta2408(baseline,on);
                    var deltaOffOriginal=VfxDelta2408(baseline,off);
                    // The threshold is at least 4 changed pixels, or 1% of visible pixels rounded
                    // up. For example, 1000 visible pixels give ceil(10)=10, while 200 give 2,
                    // which is raised to 4.
                    int requiredRgb=UnityEngine.Mathf.Max(4,Mathf.CeilToInt((int)deltaOn["visible"]*0.01f));
                    // Only the exact cells must show a visible RGB contribution; the clamped
                    // inputs are instead checked by equality with an endpoint.
                    if(i<8)
                        Check((int)deltaOn["visible_rgb_changed_ge2"]>=requiredRgb,
                              "4369 authored RGB contributes at exact k/7 cell "+i+" "+label);
                    Check((int)deltaOn["alpha_changed"]==0
                          && (int)deltaOriginal["alpha_changed"]==0
                          && (int)deltaOffOriginal["alpha_changed"]==0,
                          "4369 all phase ON/OFF samples preserve original coloured-source alpha "+label+" "+i);

                    // The re-read block holds the strength just reset. The sentinel must still
                    // read 0.625, and the sprite rect must match textureRect divided by texture
                    // size: a 32x32 rect at (64,0) in a 256x128 texture gives (0.25,0,0.125,0.25).
                    r.GetPropertyBlock(before);
                    bool unchanged=r.sprite==sprite && sourceBefore==VfxSlamTrailSource4369(r)
                                   && before.GetFloat("_VfxProbeSentinel2408")==0.625f;
                    Vector4 got=before.GetVector("_VfxSpriteRect2400");
                    Rect t=sprite.textureRect;Texture2D tex=sprite.texture;
                    unchanged&=got.Equals(new Vector4(t.x/tex.width,t.y/tex.height,
                                             t.width/tex.width,t.height/tex.height));
                    // Phase is compared by raw bits against Clamp01 of the input, so -1 must be
                    // stored as exactly 0 and 1.0000153 as exactly 1. Family must be 8 and
                    // strength 1.
                    bool fixed4253=applied
                        && VfxSlamTrailBits4369(before.GetFloat("_VfxPhase2400"))==VfxSlamTrailBits4369(UnityEngine.Mathf.Clamp01(values[i]))
                        && before.GetFloat("_VfxFamily2400")==8
                        && before.GetFloat("_VfxStrength2400")==1;
                    bool originalUntouched=source.GetFloat("_VfxPhaseOn2400")==authoredOn
                        && source.GetTexture("_VfxPhaseTex2400")==cachedPhaseTexture;
                    Check(unchanged && fixed4253 && originalUntouched,
                          "4369 fixed source/one-shot phase and untouched borrowed cache "+label+" "+i);
                    // Each cell output is compared with every earlier one as it arrives, so a
                    // failure is labelled with its index. The loop after the sweep repeats the
                    // test as one summary.
                    if(i<8)
                    {
                        foreach(var previous in distinct)
                            Check(!VfxEqual2408(previous,on),
                                  "4369 eight k/7 ON outputs must be pairwise distinct "+label+" "+i);
                        distinct.Add(on);
                    }
                    if(i==0)start=on;
                    if(i==7)end=on;
                    // Inputs 8 (-1) and 10 (-1.5258789e-05) must render the same as cell 0, and 9
                    // (2) and 11 (1.0000153) the same as cell 7. This relies on start and end
                    // being set first, which the array order ensures.
                    bool clampExact=i<8 || VfxEqual2408(i==8||i==10?start:end,on);
                    Check(clampExact,"4369 actual wrapper clamp endpoint RGBA equality "+label+" "+i);
                    // cell names the k/7 cell the sample must equal. one_shot_frame_position
                    // scales the clamped phase to the range 0 to 7.
                    rows.Add(new Dictionary<string,object>{
                        {"sample",i},{"input_phase",values[i]},{"phase",UnityEngine.Mathf.Clamp01(values[i])},
                        {"cell",i<8?i:(i==8||i==10)?0:7},{"one_shot_frame_position",
                            UnityEngine.Mathf.Clamp01(values[i])*7},{"on_png",onName},
                        {"off_png",offName},{"on_rgba_fnv1a",VfxHash2408(on)},
                        {"off_rgba_fnv1a",VfxHash2408(off)},{"contribution",deltaOn},
                        {"minimum_changed_visible_pixels",requiredRgb},{"original_on",deltaOriginal},
                        {"original_off",deltaOffOriginal},{"zero_strength_original",zeroExact},
                        {"zero_strength_authored_on_original",zeroOnExact},
                        {"clamp_endpoint_exact",clampExact},
                        {"same_source_phase_cache",unchanged&&fixed4253&&originalUntouched}});
                }
                // Also fails if fewer than eight cells were recorded, not only if two outputs
                // match.
                bool allDistinct=distinct.Count==8;
                for(int a=0;a<distinct.Count;a++)
                    for(int b=0;b<a;b++)
                        allDistinct&=!VfxEqual2408(distinct[a],distinct[b]);
                Check(allDistinct,"4369 eight complete rendered ON RGBA outputs are distinct "+label);
                rows.Add(new Dictionary<string,object>{
                    {"eight_distinct_on_rgba",allDistinct},
                    {"distinct_frame_count",distinct.Count},
                    {"one_shot_not_wrapping",true},
                    {"endpoint_delta_descriptive",VfxDelta2408(start,end)},
                    {"limit","finite fixed-source readbacks; no t0/t1 same-cell promise, continuity/device/art-quality acceptance"}});
            }
            finally
            {
                // The material and block are restored first; the inner finally destroys the copy
                // even if restoring throws.
                try{r.sharedMaterial=source;r.SetPropertyBlock(saved);}
                finally{if(coloured)Destroy(coloured);}
            }
            return rows;
        }

        /// <summary>
        /// Runs five cache controls on a clone of basis and returns them together with the shader
        /// name. installed must be true for the warm-up check to pass.
        /// </summary>
        Dictionary<string,object> VfxSlamTrailFallback4369(SpriteRenderer r,Camera camera,
            RenderTexture target,Texture2D pixels,bool installed,Material basis)
        {
            BindingFlags f=BindingFlags.Static|BindingFlags.NonPublic;
            Type motion=typeof(VfxMotion2400);
            FieldInfo tried=motion.GetField("triedSlamTrail4366",f);
            FieldInfo texture=motion.GetField("slamTrailPhaseTexture4366",f);
            // Fails before any state changes if either private loader field cannot be found.
            if(tried==null||texture==null)throw new MissingFieldException("4369 Spark loader fields missing");
            // These loader values are written back in the finally block.
            bool originalTried=(bool)tried.GetValue(null);
            Texture2D original=(Texture2D)texture.GetValue(null);
            Material clone=null;Texture2D injected=null;
            var rows=new List<object>();
            try
            {
                clone=new Material(basis);
                VfxMotion2400.Reset(r);r.sharedMaterial=clone;
                VfxFrame3078(r,camera,HostileVfx.Spark);
                // Warming first shows that the clone reaches phase ON, so a later fallback is tied
                // to the injected cache and not to the material.
                VfxMotion2400.ApplySlamTrail4366(r,.5f);
                bool warmed=installed && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==1;
                Check(warmed,"4369 optional clone warmed before invalid/missing cache controls");

                // Control 0 leaves the cache null and control 1 uses an 8x8 texture. Controls 2 to
                // 4 use 1774x887 and each changes one setting: point filter, repeat wrap or a mip
                // chain. The role names follow this index.
                for(int control=0;control<5;control++)
                {
                    try
                    {
                        if(control!=0)
                        {
                            // Every texture made here is destroyed and cleared at the end of its
                            // own round.
                            injected=new Texture2D(control==1?8:1774,control==1?8:887,
                                TextureFormat.RGBA32,control==4);
                            injected.filterMode=control==2?FilterMode.Point:FilterMode.Bilinear;
                            injected.wrapMode=control==3?TextureWrapMode.Repeat:TextureWrapMode.Clamp;
                        }
                        // Marks the loader as already tried and stores the injected texture, or
                        // null for control 0, as its cache.
                        tried.SetValue(null,true);texture.SetValue(null,injected);
                        VfxMotion2400.Reset(r);r.sharedMaterial=clone;
                        // The plain analytic Trail result is recorded first as the expected
                        // output.
                        VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Trail);
                        Material oldChain=r.sharedMaterial;
                        Color32[] before=VfxRead2408(camera,target,pixels);
                        string beforeState=Json.Write(VfxOpticalState2408(r));
                        VfxMotion2400.Reset(r);
                        // The slam-trail call must still return true, but it must keep the same
                        // material chain with the phase switch off, the same optical state and
                        // identical pixels.
                        bool ok=VfxMotion2400.ApplySlamTrail4366(r,.375f)
                            && r.sharedMaterial==oldChain
                            && r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0
                            && beforeState==Json.Write(VfxOpticalState2408(r))
                            && VfxEqual2408(before,VfxRead2408(camera,target,pixels));
                        Check(ok,"4369 missing/profile-invalid cached input keeps exact old analytic output control "+control);
                        rows.Add(new Dictionary<string,object>{
                            {"control",control},
                            {"role",new[]{"missing","wrong_size","wrong_filter","wrong_wrap","wrong_mips"}[control]},
                            {"analytic_fallback_exact",ok},
                            {"runtime_format_is_not_a_guard",true}});
                    }
                    finally{if(injected){Destroy(injected);injected=null;}}
                }
            }
            finally
            {
                // Each restore sits in its own finally, so if one throws, the later steps still
                // run: loader fields, renderer reset, probe release and clone destruction.
                try{tried.SetValue(null,originalTried);}
                finally{try{texture.SetValue(null,original);}
                finally{try{VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat;}
                finally{if(clone)try{VfxReleaseSlamTrailProbe4369(clone);}finally{Destroy(clone);}}}}
            }
            return new Dictionary<string,object>{
                {"kind","controlled optional cache injection on one owned source only; no resource file mutation"},
                {"material",basis.shader.name},
                {"rows",rows}};
        }

        /// <summary>
        /// Removes the cache entries VfxMotion2400 holds for source, which are its borrowed trail
        /// material and its root variants. Each one is taken out of originals and destroyed.
        /// </summary>
        static void VfxReleaseSlamTrailProbe4369(Material source)
        {
            BindingFlags f=BindingFlags.Static|BindingFlags.NonPublic;
            Type motion=typeof(VfxMotion2400);
            var borrowed=(Dictionary<Material,Material>)motion.GetField("slamTrailVariants4366",f).GetValue(null);
            var variants=(Dictionary<Material,Material[]>)motion.GetField("variants",f).GetValue(null);
            var origins=(Dictionary<Material,Material>)motion.GetField("originals",f).GetValue(null);
            try
            {
                if(borrowed.TryGetValue(source,out Material trailBind))
                {
                    // ReferenceEquals guards the removal because Dictionary.Remove throws on a
                    // null key. A destroyed but non-null entry is still removed, and then Unity's
                    // truth test skips destroying it again.
                    borrowed.Remove(source);if(!ReferenceEquals(trailBind,null))origins.Remove(trailBind);
                    if(trailBind)Destroy(trailBind);
                }
            }
            finally
            {
                // This runs in finally so root variants are released even if the trail removal
                // throws. The array is read at indices 0 to 13.
                if(variants.TryGetValue(source,out Material[] rootVariants))
                {
                    variants.Remove(source);
                    for(int i=0;i<14;i++)
                        if(rootVariants[i]!=null){origins.Remove(rootVariants[i]);Destroy(rootVariants[i]);}
                }
            }
        }

        /// <summary>
        /// Reinterprets the IEEE 754 bits as an int, so 0f and -0f differ and 1f gives 1065353216.
        /// GetBytes and ToInt32 use the same byte order, so the round trip holds on any machine.
        /// </summary>
        static int VfxSlamTrailBits4369(float value)
        {
            return BitConverter.ToInt32(BitConverter.GetBytes(value),0);
        }

        /// <summary>
        /// Joins the bit patterns of colour, position, rotation and scale with commas, so a change
        /// in even the lowest bit changes the string.
        /// </summary>
        static string VfxSlamTrailSource4369(SpriteRenderer r)
        {
            Color color=r.color;
            Vector3 position=r.transform.position;
            Quaternion rotation=r.transform.rotation;
            Vector3 scale=r.transform.localScale;
            return string.Join(",",
                VfxSlamTrailBits4369(color.r),VfxSlamTrailBits4369(color.g),
                VfxSlamTrailBits4369(color.b),VfxSlamTrailBits4369(color.a),
                VfxSlamTrailBits4369(position.x),VfxSlamTrailBits4369(position.y),
                VfxSlamTrailBits4369(position.z),VfxSlamTrailBits4369(rotation.x),
                VfxSlamTrailBits4369(rotation.y),VfxSlamTrailBits4369(rotation.z),
                VfxSlamTrailBits4369(rotation.w),VfxSlamTrailBits4369(scale.x),
                VfxSlamTrailBits4369(scale.y),VfxSlamTrailBits4369(scale.z));
        }

        /// <summary>
        /// Checks the wrapper's rejection paths and the protected-renderer path, returning one row
        /// per check.
        /// </summary>
        List<object> VfxSlamTrailControls4369(SpriteRenderer r,Camera camera,RenderTexture target,
            Texture2D pixels)
        {
            var rows=new List<object>();
            // Uses no renderer state, so it runs before the renderer is framed.
            bool nullRenderer=!VfxMotion2400.ApplySlamTrail4366(null,.5f);
            Check(nullRenderer,"4369 null renderer rejected");
            rows.Add(new Dictionary<string,object>{{"null_renderer_rejected",nullRenderer}});

            // Framing with Spark gives a known sprite and material, which are saved so the finally
            // block can put them back.
            VfxMotion2400.Reset(r);VfxFrame3078(r,camera,HostileVfx.Spark);
            Sprite sprite=r.sprite;Material useful=r.sharedMaterial;
            try
            {
                // The sprite is cleared while the material is still set, so this case tests a null
                // sprite separately from the null material case below.
                r.sprite=null;
                string beforeSprite=Json.Write(VfxOpticalState2408(r));
                var beforeSpritePixels=VfxRead2408(camera,target,pixels);
                bool checkedBeforeMaterialNull=
                    !VfxMotion2400.ApplySlamTrail4366(r,.5f) && r.sprite==null
                    && r.sharedMaterial==useful
                    && beforeSprite==Json.Write(VfxOpticalState2408(r))
                    && VfxEqual2408(beforeSpritePixels,VfxRead2408(camera,target,pixels));
                Check(checkedBeforeMaterialNull,"4369 null source sprite rejects without mutation");
                rows.Add(new Dictionary<string,object>{{"null_sprite_rejected_untouched",
                    checkedBeforeMaterialNull}});
                r.sprite=sprite;r.sharedMaterial=null;
                string beforeNull=Json.Write(VfxOpticalState2408(r));
                // State is compared as JSON, so every field VfxOpticalState2408 reports must stay
                // equal.
                bool materialNull=!VfxMotion2400.ApplySlamTrail4366(r,.5f)
                    && r.sharedMaterial==null && beforeNull==Json.Write(VfxOpticalState2408(r));
                Check(materialNull,"4369 null source material rejects without mutation");
                rows.Add(new Dictionary<string,object>{{"null_material_rejected_untouched",materialNull}});
            }
            finally{r.sprite=sprite;r.sharedMaterial=useful;}

            // For each nonfinite phase, the block, pixels, state and fingerprint are captured just
            // before the call and compared just after.
            foreach(float bad in new[]{float.NaN,float.PositiveInfinity,float.NegativeInfinity})
            {
                Material before=r.sharedMaterial;
                MaterialPropertyBlock block=new MaterialPropertyBlock();r.GetPropertyBlock(block);
                var beforePixels=VfxRead2408(camera,target,pixels);
                string beforeState=Json.Write(VfxOpticalState2408(r));string beforeSource=VfxSlamTrailSource4369(r);
                float beforeSentinel=block.GetFloat("_VfxProbeSentinel2408");
                bool rejected=!VfxMotion2400.ApplySlamTrail4366(r,bad);
                r.GetPropertyBlock(block);
                bool unchanged=rejected && r.sharedMaterial==before
                    && beforeSource==VfxSlamTrailSource4369(r) && beforeState==Json.Write(VfxOpticalState2408(r))
                    && beforeSentinel==block.GetFloat("_VfxProbeSentinel2408")
                    && VfxEqual2408(beforePixels,VfxRead2408(camera,target,pixels));
                Check(unchanged,"4369 nonfinite input rejects without renderer mutation "+bad);
                rows.Add(new Dictionary<string,object>{{"nonfinite",bad.ToString()},
                    {"rejected_untouched",unchanged}});
            }

            BindingFlags f=BindingFlags.Static|BindingFlags.NonPublic;
            // Private collections of FxGuidance3310R4, used only to undo Protect afterwards.
            var ownedList=(List<Renderer>)typeof(FxGuidance3310R4).GetField("guidance",f).GetValue(null);
            var ownedLookup=(HashSet<Renderer>)typeof(FxGuidance3310R4).GetField("lookup",f).GetValue(null);
            bool wasProtected=FxGuidance3310R4.IsProtected(r);
            // The cleanup below depends on the renderer not being protected at the start.
            Check(!wasProtected,"4369 owned probe renderer starts outside protected guidance");
            try
            {
                FxGuidance3310R4.Protect(r);
                VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Trail);
                Material oldProtected=r.sharedMaterial;
                var protectedBefore=VfxRead2408(camera,target,pixels);
                string protectedState=Json.Write(VfxOpticalState2408(r));
                VfxMotion2400.Reset(r);
                // A protected renderer keeps the analytic Trail material and pixels: the call
                // still returns true, but with the phase switch off.
                bool exact=VfxMotion2400.ApplySlamTrail4366(r,.375f)
                    && r.sharedMaterial==oldProtected
                    && oldProtected.GetFloat("_VfxPhaseOn2400")==0
                    && protectedState==Json.Write(VfxOpticalState2408(r))
                    && VfxEqual2408(protectedBefore,VfxRead2408(camera,target,pixels));
                Check(exact,"4369 protected Spark64 retains whole original analytic Trail output");
                rows.Add(new Dictionary<string,object>{{"protected_analytic_exact",exact}});
            }
            finally
            {
                // Removes only the protection this method added. The nested finally runs the list
                // removal even if the set removal throws.
                if(!wasProtected){try{ownedLookup.Remove(r);}finally{ownedList.Remove(r);}}
            }
            return rows;
        }
    }
}
