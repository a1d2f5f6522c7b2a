/*
 * Probes, by GPU readback, an optional texture-driven phase path in VfxMotion2400 against its
 * analytic motion output. The Ring coroutine draws Art.Tile(4) into a private 128x128 render
 * texture with a disabled camera on layer 31. For a sprite base material and an additive base
 * material it compares ApplySparkRing3934 with the analytic Ring family, writes PNGs and records
 * boolean checks in the report. The cell helper samples twelve phases on a cloned material. The
 * Glow fallback swaps VfxMotion2400's private static cache by reflection, and each probe restores
 * the renderer, game mode, render state and static fields in nested finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace SeltaVik {
public partial class Game : MonoBehaviour {
/// <summary>
/// Runs five cache controls in turn. Mode 0 leaves the cached texture null. Mode 1 is 8x8, mode 2
/// uses Point filtering, mode 3 uses Repeat wrap and mode 4 adds a mip chain. Modes 2 to 4 are
/// 1774x887. Each control must give pixels and state identical to the analytic Glow path.
/// </summary>
Dictionary<string,object> VfxSparkGlowFallback3793(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,bool installed){
// Reaches the loader's private statics by name, so renaming either field makes the next line throw
// before any state is touched.
var flags=BindingFlags.Static|BindingFlags.NonPublic;var type=typeof(VfxMotion2400);var tried=type.GetField("triedSparkGlow3787",flags);var texture=type.GetField("sparkGlowPhaseTexture3787",flags);
if(tried==null||texture==null)throw new MissingFieldException("3793 Spark loader fields missing");
// Keeps the real cache values so the outer finally can put them back even if a control fails.
bool oldTried=(bool)tried.GetValue(null);Texture2D oldTexture=(Texture2D)texture.GetValue(null);Material clone=null;Texture2D control=null;
var rows=new List<object>();
try{
// Warms the owned clone once at phase .5 with the real cache, before any injected control replaces
// it.
clone=new Material(Art.AdditiveMat);VfxMotion2400.Reset(r);r.sharedMaterial=clone;VfxFrame3078(r,camera,Art.Glow);VfxMotion2400.ApplySparkGlow3787(r,.5f);
// warmed is false whenever installed is false, since the phase flag is only inspected when the
// resource was accepted.
bool warmed=installed&&r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==1f;Check(warmed,"3793 optional clone warmed before invalid/missing cache controls");
for(int mode=0;mode<5;mode++){
try{
// For example, mode 2 builds a 1774x887 Point/Clamp texture without mips, and mode 4 builds a
// 1774x887 Bilinear/Clamp texture with mips. The format is the same in every mode, so the format
// alone never marks a texture as invalid.
if(mode>0)control=new Texture2D(mode==1?8:1774,mode==1?8:887,TextureFormat.RGBA32,mode==4){filterMode=mode==2?FilterMode.Point:FilterMode.Bilinear,wrapMode=mode==3?TextureWrapMode.Repeat:TextureWrapMode.Clamp};
// Setting the tried flag to true makes the loader treat the injected value as already loaded. The
// analytic Glow result at .375 is captured first as material, pixels and optical-state JSON. After
// a reset, ApplySparkGlow3787 must still return true, reuse that same analytic material instance,
// leave the phase flag at 0 and reproduce the captured state and pixels exactly.
tried.SetValue(null,true);texture.SetValue(null,control);VfxMotion2400.Reset(r);r.sharedMaterial=clone;VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Glow);var analytic=r.sharedMaterial;var analyticPixels=VfxRead2408(camera,target,pixels);string before=Json.Write(VfxOpticalState2408(r));VfxMotion2400.Reset(r);bool accepted=VfxMotion2400.ApplySparkGlow3787(r,.375f)&&r.sharedMaterial==analytic&&r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0f&&before==Json.Write(VfxOpticalState2408(r))&&VfxEqual2408(analyticPixels,VfxRead2408(camera,target,pixels));Check(accepted,"3793 missing/profile-invalid cached input keeps exact old analytic output control "+mode);
// The role name is looked up by mode, so this array must stay in the same order as the texture
// settings above.
rows.Add(new Dictionary<string,object>{["control"]=mode,["role"]=new[]{"missing","wrong_size","wrong_filter","wrong_wrap","wrong_mips"}[mode],["analytic_fallback_exact"]=accepted,["runtime_format_is_not_a_guard"]=true});
}finally{if(control){UnityEngine.Object.Destroy(control);control=null;}}
}
}finally{try{tried.SetValue(null,oldTried);}finally{try{texture.SetValue(null,oldTexture);}finally{try{VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat;}finally{if(clone){try{VfxReleaseSparkProbe3793(clone);}finally{UnityEngine.Object.Destroy(clone);}}}}}}
return new Dictionary<string,object>{["kind"]="controlled optional cache injection on one owned source only; no resource file mutation",["rows"]=rows};
}
/// <summary>
/// Removes the probe's entries from three private VfxMotion2400 maps: the glow variant keyed by the
/// source, the family array keyed by the source, and the reverse originals map keyed by each
/// variant. The reference comparison with object skips Unity's overloaded null test, so an already
/// destroyed variant is still removed as a key.
/// </summary>
static void VfxReleaseSparkProbe3793(Material source){var flags=BindingFlags.Static|BindingFlags.NonPublic;var type=typeof(VfxMotion2400);var clones=(Dictionary<Material,Material>)type.GetField("sparkGlowVariants3787",flags).GetValue(null);var families=(Dictionary<Material,Material[]>)type.GetField("variants",flags).GetValue(null);var originals=(Dictionary<Material,Material>)type.GetField("originals",flags).GetValue(null);
// The finally block clears the family array even if clearing the glow variant throws. It reads
// fourteen slots of the shared array.
try{if(clones.TryGetValue(source,out var clone)){clones.Remove(source);if((object)clone!=null)originals.Remove(clone);if(clone)UnityEngine.Object.Destroy(clone);}}finally{if(families.TryGetValue(source,out var shared)){families.Remove(source);for(int i=0;i<14;i++)if(shared[i]!=null){originals.Remove(shared[i]);UnityEngine.Object.Destroy(shared[i]);}}}}
/// <summary>
/// Runs as a coroutine because the pause check yields frames. Results go into report under
/// spark_ring3934.
/// </summary>
IEnumerator VfxSparkRing3934(string root,Dictionary<string,object> report){
// Throws if the output directory exists, so every run needs a fresh root and never overwrites
// earlier PNGs.
string directory=Path.Combine(root,"spark_ring3934");if(Directory.Exists(directory))throw new IOException("3934 Spark-ring output already exists");Directory.CreateDirectory(directory);
var rows=new List<object>();var controls=new List<object>();
// The result is put into report before any probing, so a run that stops early still leaves its
// partial rows in the report.
var result=new Dictionary<string,object>{["kind"]="isolated legacy coloured Art.Tile(4) opt-in GPU probe; source-only caller eligibility is separate; no live eligible count or art acceptance",["resource"]="vfx/shock_wide_motion3056",["native_contract"]="accepted3056:1024x512 normalized4x2; runtime format descriptive; exact existing resource and source file SHA in author contract",["cell_rule"]="eight k/7 one-shot cells, same-phase ON/OFF/zero; existing2414 >=2 RGB byte in max(4,ceil(1% visible)); original composited alpha exact",["endpoint_rule"]="Family.Ring1 clamp(t)*7 one-shot: t0 cell0,t1 cell7; below0/above1 readbacks equal their own endpoint; old Glow loop guards remain separate",["rows"]=rows,["controls"]=controls,["observed85_routes_is_not_eligible_count"]=true,["new_conditional_png_count"]=52,
["source_resource"]="vfx/combat_atlas",["source_contract_sha256"]="e1eb52847ba181dcfa2349330e528c92ad6efae5fc2175ae09901b8e9b6f0a61",["phase_contract_sha256"]="21029765619c44835890159b008d6ee4d8c444a76c74d2095305e70226a57586"};report["spark_ring3934"]=result;
// Accepts the resource only at 1024x512 with Bilinear filtering, Clamp wrapping and one mip level.
// The runtime format is recorded but not checked.
var texture=Resources.Load<Texture2D>("vfx/shock_wide_motion3056");bool installed=texture&&texture.width==1024&&texture.height==512&&texture.filterMode==FilterMode.Bilinear&&texture.wrapMode==TextureWrapMode.Clamp&&texture.mipmapCount==1;Check(installed,"3934 actual optional Spark material installed at accepted3056 native1024x512 Bilinear Clamp mip1");result["installed"]=installed;result["runtime_format"]=texture?texture.format.ToString():"missing";
// Also requires that repeated Art.Tile(4) calls return the same Sprite instance, that its atlas is
// 1448x1086, that the rect is exact and that pixels per unit is 1.
Sprite sprite=Art.Tile(4);var atlas=Resources.Load<Texture2D>("vfx/combat_atlas");bool exactSource=sprite&&(UnityEngine.Object)sprite==Art.Tile(4)&&sprite.texture==atlas&&atlas&&atlas.width==1448&&atlas.height==1086&&sprite.textureRect==new Rect(2,415,358,333)&&sprite.pixelsPerUnit==1f;Check(exactSource,"3934 exact legacy coloured Art.Tile4 resource/rect/PPU identity");result["source_identity"]=exactSource;
// Saves the global render target, the sRGB write flag and the game mode, because the finally block
// restores all three.
var previous=RenderTexture.active;bool oldSRGB=GL.sRGBWrite;var savedMode=mode;GameObject cameraObject=null;GameObject rendererObject=null;RenderTexture target=null;Texture2D pixels=null;Material source=null;Material unsupported=null;
try{
// A single CPU texture is reused by every readback, so each captured array must be kept before the
// next read overwrites the texture.
target=new RenderTexture(128,128,16,RenderTextureFormat.ARGB32);if(!target.Create())throw new InvalidOperationException("3934 render texture creation failed");pixels=new Texture2D(128,128,TextureFormat.RGBA32,false);
// The camera is disabled so it does not render on its own each frame. Its culling mask sees only
// layer 31, which holds the probe renderer.
cameraObject=new GameObject("VFX3934 isolated ArtTile4 camera");var camera=cameraObject.AddComponent<Camera>();camera.enabled=false;camera.orthographic=true;camera.aspect=1f;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=Color.clear;camera.cullingMask=1<<31;camera.nearClipPlane=.01f;camera.farClipPlane=100f;camera.targetTexture=target;
// The tint is neither white nor opaque, so any change to colour or alpha shows up in the RGBA
// comparisons.
rendererObject=new GameObject("VFX3934 exact ArtTile4 renderer");rendererObject.layer=31;var r=rendererObject.AddComponent<SpriteRenderer>();r.color=new Color(.45f,.35f,.25f,.6f);
var bases=new[]{Art.SpriteMat,Art.AdditiveMat};var names=new[]{"sprite","additive"};
for(int blend=0;blend<bases.Length;blend++){
 // Each blend mode gets its own clone of the base material, so cache entries keyed by source
 // belong to this probe alone.
 source=new Material(bases[blend]);r.sharedMaterial=source;VfxFrame3078(r,camera,sprite);
 // The sentinel property in the property block shows whether later calls replace the renderer's
 // block instead of merging into it.
 var sentinel=new MaterialPropertyBlock();sentinel.SetFloat("_VfxProbeSentinel2408",.625f);r.SetPropertyBlock(sentinel);Color tint=r.color;var baseline=VfxRead2408(camera,target,pixels);VfxPng2408(Path.Combine(directory,names[blend]+"_original.png"),pixels);
 bool oldStarted=VfxMotion2400.Apply(r,.5f,VfxMotion2400.Family.Ring);var analyticMaterial=r.sharedMaterial;var analyticPixels=VfxRead2408(camera,target,pixels);VfxMotion2400.Reset(r);
 bool started=VfxMotion2400.ApplySparkRing3934(r,.5f);var runtime=r.sharedMaterial;
 // Binding counts only when a new material differs from both the source and the analytic material,
 // uses the shader for this blend mode, has the phase flag at 1 and holds the exact loaded
 // texture.
 bool actual=installed&&oldStarted&&started&&runtime!=null&&runtime!=source&&runtime!=analyticMaterial&&runtime.shader!=null&&runtime.shader.name==(blend==1?"Inferno/MotionAdditive2400":"Inferno/MotionSprite2400")&&runtime.GetFloat("_VfxPhaseOn2400")==1f&&runtime.GetTexture("_VfxPhaseTex2400")==texture;Check(actual,"3934 "+names[blend]+" new isolated ArtTile4 material actually binds resource, not analytic fallback");
 var row=new Dictionary<string,object>{["material"]=names[blend],["source_identity"]="Art.Tile(4) legacy coloured",["source_sprite"]=VfxSpriteKey1496(r),["bound"]=actual,["runtime_format"]=result["runtime_format"],["source_rgba_fnv1a"]=VfxHash2408(baseline)};rows.Add(row);
 if(actual){
  row["phases"]=VfxSparkRingCells3934(r,camera,target,pixels,baseline,directory,names[blend]);
  // Zero strength at phase .5 must reproduce the untouched baseline byte for byte.
  r.GetPropertyBlock(sentinel);sentinel.SetFloat("_VfxPhase2400",.5f);sentinel.SetFloat("_VfxStrength2400",0f);r.SetPropertyBlock(sentinel);bool zero=VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));Check(zero,"3934 zero strength retains original pixels "+names[blend]);row["zero_strength_original"]=zero;VfxPng2408(Path.Combine(directory,names[blend]+"_zero_strength.png"),pixels);
  // Sets Pause, waits three frames, then requires the same material, phase .5, pixels and optical
  // state. The mode is restored here and again in the finally block if the coroutine is stopped
  // during the yield.
  VfxMotion2400.ApplySparkRing3934(r,.5f);var held=VfxOpticalState2408(r);var heldPixels=VfxRead2408(camera,target,pixels);var heldMaterial=r.sharedMaterial;mode=GameMode.Pause;yield return Frames(3);bool stationary=r.sharedMaterial==heldMaterial&&VfxPhase2408(r)==.5f&&VfxEqual2408(heldPixels,VfxRead2408(camera,target,pixels))&&Json.Write(held)==Json.Write(VfxOpticalState2408(r));Check(stationary,"3934 local phase remains frozen across paused frames "+names[blend]);row["paused_fixed_phase"]=stationary;mode=savedMode;
 }
 // Reset must restore the source material and tint, keep the sentinel, and leave strength and
 // phase at 0 in the property block.
 VfxMotion2400.Reset(r);r.GetPropertyBlock(sentinel);bool restored=r.sharedMaterial==source&&r.color==tint&&sentinel.GetFloat("_VfxProbeSentinel2408")==.625f&&sentinel.GetFloat("_VfxStrength2400")==0&&sentinel.GetFloat("_VfxPhase2400")==0&&VfxEqual2408(baseline,VfxRead2408(camera,target,pixels));Check(restored,"3934 reset restores source RGBA/material and sentinel "+names[blend]);row["reset_original"]=restored;
 VfxMotion2400.Apply(r,.5f,VfxMotion2400.Family.Ring);bool analyticCache=r.sharedMaterial==analyticMaterial&&r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0f&&VfxEqual2408(analyticPixels,VfxRead2408(camera,target,pixels));Check(analyticCache,"3934 direct old Ring cache remains byte-observable exact "+names[blend]);row["old_cache_isolated"]=analyticCache;
 // With Art.Tile(5) at .375, ApplySparkRing3934 must fall back to the analytic material, because
 // the phase texture applies only to Art.Tile(4).
 VfxMotion2400.Reset(r);VfxFrame3078(r,camera,Art.Tile(5));VfxMotion2400.Apply(r,.375f,VfxMotion2400.Family.Ring);var nonTilePixels=VfxRead2408(camera,target,pixels);var nonTileMaterial=r.sharedMaterial;VfxMotion2400.Reset(r);VfxMotion2400.ApplySparkRing3934(r,.375f);bool nonTile=r.sharedMaterial==nonTileMaterial&&r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0f&&VfxEqual2408(nonTilePixels,VfxRead2408(camera,target,pixels));Check(nonTile,"3934 Art.Tile(5) identity never borrows new ArtTile4 phases "+names[blend]);row["nonArtTile4_analytic_exact"]=nonTile;
 // Clearing source afterwards stops the finally block from releasing or destroying it a second
 // time.
 VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat;VfxReleaseRingProbe3934(source);UnityEngine.Object.Destroy(source);source=null;
}
// Sprites/Default serves as a control shader without the motion properties.
controls.Add(VfxSparkRingFallback3934(r,camera,target,pixels,installed));var unsupportedShader=Shader.Find("Sprites/Default");bool unsupportedAvailable=unsupportedShader!=null&&unsupportedShader.isSupported;Check(unsupportedAvailable,"3934 unsupported shader control available");
// On that shader, applying at .9 must return false and change nothing, including the sentinel.
if(unsupportedAvailable){unsupported=new Material(unsupportedShader);r.sharedMaterial=unsupported;VfxFrame3078(r,camera,sprite);var sentinel=new MaterialPropertyBlock();sentinel.SetFloat("_VfxProbeSentinel2408",.625f);r.SetPropertyBlock(sentinel);var before=VfxRead2408(camera,target,pixels);var beforeJson=Json.Write(VfxOpticalState2408(r));bool started=VfxMotion2400.ApplySparkRing3934(r,.9f);r.GetPropertyBlock(sentinel);bool inert=!started&&r.sharedMaterial==unsupported&&sentinel.GetFloat("_VfxProbeSentinel2408")==.625f&&beforeJson==Json.Write(VfxOpticalState2408(r))&&VfxEqual2408(before,VfxRead2408(camera,target,pixels));Check(inert,"3934 unsupported material retains original pixels/material/MPB");controls.Add(new Dictionary<string,object>{["unsupported_original"]=inert});r.sharedMaterial=Art.SpriteMat;UnityEngine.Object.Destroy(unsupported);unsupported=null;}
}finally{mode=savedMode;RenderTexture.active=previous;GL.sRGBWrite=oldSRGB;try{if(rendererObject){try{VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>());}finally{UnityEngine.Object.Destroy(rendererObject);}}}finally{try{if(source){try{VfxReleaseRingProbe3934(source);}finally{UnityEngine.Object.Destroy(source);}}}finally{try{if(unsupported)UnityEngine.Object.Destroy(unsupported);}finally{try{if(cameraObject){try{var camera=cameraObject.GetComponent<Camera>();if(camera)camera.targetTexture=null;}finally{UnityEngine.Object.Destroy(cameraObject);}}}finally{try{if(target){try{target.Release();}finally{UnityEngine.Object.Destroy(target);}}}finally{if(pixels)UnityEngine.Object.Destroy(pixels);}}}}}}
// These summary fields are written only when the try block finished without an exception.
result["row_count"]=rows.Count;result["eligibility_limit"]="isolated wrapper only; explicit wide SwingEffect tag and all source gates are source-reviewed separately; no85-route instance assertion";
}
/// <summary>
/// Samples 0 to 7 use phase k/7. Samples 8 to 11 use -1, 2, -2^-16 and 1+2^-16, which clamp to 0,
/// 1, 0 and 1.
/// </summary>
List<object> VfxSparkRingCells3934(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,Color32[] baseline,string directory,string label){
// Snapshots the renderer, its transform and the cached material's phase flag and texture, so each
// sample can show they stayed unchanged.
var list=new List<object>();Material original=r.sharedMaterial;MaterialPropertyBlock originalBlock=new MaterialPropertyBlock();r.GetPropertyBlock(originalBlock);Sprite sprite=r.sprite;Color color=r.color;Vector3 position=r.transform.position;Quaternion rotation=r.transform.rotation;Vector3 scale=r.transform.localScale;float analyticOn=original.GetFloat("_VfxPhaseOn2400");Texture analyticTexture=original.GetTexture("_VfxPhaseTex2400");Material controlled=null;Color32[] zeroStrength=null,authoredZero=null;
// The controlled copy lets the phase flag be toggled without writing to the cached material.
try{controlled=new Material(original);var block=new MaterialPropertyBlock();
// The call on the original material only fills the property block. Rendering then uses the copy
// with the phase flag at 1 to produce the ON image.
for(int sample=0;sample<12;sample++){float phase=sample<8?sample/7f:sample==8?-1f:sample==9?2f:sample==10?-.0000152587890625f:1.0000152587890625f;float expected=Mathf.Clamp01(phase);r.sharedMaterial=original;bool started=VfxMotion2400.ApplySparkRing3934(r,phase);r.GetPropertyBlock(block);r.sharedMaterial=controlled;controlled.SetFloat("_VfxPhaseOn2400",1f);var on=VfxRead2408(camera,target,pixels);string onName=label+"_sample"+sample+"_on.png";VfxPng2408(Path.Combine(directory,onName),pixels);
controlled.SetFloat("_VfxPhaseOn2400",0f);var off=VfxRead2408(camera,target,pixels);string offName=label+"_sample"+sample+"_off.png";VfxPng2408(Path.Combine(directory,offName),pixels);
// Zero strength with the phase off must match the baseline.
block.SetFloat("_VfxStrength2400",0f);r.SetPropertyBlock(block);var zero=VfxRead2408(camera,target,pixels);bool zeroExact=VfxEqual2408(baseline,zero);Check(zeroExact,"3934 coloured source zero-strength full RGBA exact "+label+" "+sample);
// Zero strength with the phase on must also match, so the texture adds nothing when strength is
// zero.
controlled.SetFloat("_VfxPhaseOn2400",1f);var authored=VfxRead2408(camera,target,pixels);bool authoredZeroExact=VfxEqual2408(baseline,authored);Check(authoredZeroExact,"3934 coloured source authored-ON zero-strength full RGBA exact "+label+" "+sample);
// Restores strength to 1 and the phase flag to off before the next sample.
controlled.SetFloat("_VfxPhaseOn2400",0f);block.SetFloat("_VfxStrength2400",1f);r.SetPropertyBlock(block);
// Example: 1000 visible pixels gives ceil(10), so 10 must change. 250 visible pixels gives
// ceil(2.5) = 3, which is raised to the floor of 4.
var contribution=VfxDelta2408(off,on);var original_on=VfxDelta2408(baseline,on);var original_off=VfxDelta2408(baseline,off);int minimum=Mathf.Max(4,Mathf.CeilToInt((int)contribution["visible"]*.01f));
// Only the eight in-range cells must show a visible RGB contribution.
if(sample<8)Check((int)contribution["visible_rgb_changed_ge2"]>=minimum,"3934 authored RGB contributes at exact k/7 cell "+sample+" "+label);
Check((int)contribution["alpha_changed"]==0&&(int)original_on["alpha_changed"]==0&&(int)original_off["alpha_changed"]==0,"3934 all phase ON/OFF samples preserve original coloured-source alpha "+label+" "+sample);
r.GetPropertyBlock(block);bool fixedSource=r.sprite==sprite&&r.color==color&&r.transform.position==position&&r.transform.rotation==rotation&&r.transform.localScale==scale;bool fixedPhase=started&&block.GetFloat("_VfxPhase2400")==expected&&block.GetFloat("_VfxFamily2400")==1f&&block.GetFloat("_VfxStrength2400")==1f;bool borrowed=original.GetFloat("_VfxPhaseOn2400")==analyticOn&&original.GetTexture("_VfxPhaseTex2400")==analyticTexture;Check(fixedSource&&fixedPhase&&borrowed,"3934 fixed source/one-shot phase and untouched borrowed cache "+label+" "+sample);
// Depends on loop order: the sample 0 and sample 7 ON images are stored before samples 8 to 11,
// which must equal them (8 and 10 equal sample 0; 9 and 11 equal sample 7).
if(sample==0)zeroStrength=on;if(sample==7)authoredZero=on;bool endpoint=sample>=8?VfxEqual2408(sample==8||sample==10?zeroStrength:authoredZero,on):true;Check(endpoint,"3934 actual wrapper clamp endpoint RGBA equality "+label+" "+sample);
// The frame position is the clamped phase times 7. For example, sample 3 gives 3/7*7 = 3, and
// sample 9 gives 7.
list.Add(new Dictionary<string,object>{["sample"]=sample,["input_phase"]=phase,["phase"]=expected,["cell"]=sample<8?sample:sample==8||sample==10?0:7,["one_shot_frame_position"]=expected*7f,["on_png"]=onName,["off_png"]=offName,["on_rgba_fnv1a"]=VfxHash2408(on),["off_rgba_fnv1a"]=VfxHash2408(off),["contribution"]=contribution,["minimum_changed_visible_pixels"]=minimum,["original_on"]=original_on,["original_off"]=original_off,["zero_strength_original"]=zeroExact,["zero_strength_authored_on_original"]=authoredZeroExact,["clamp_endpoint_exact"]=endpoint,["same_source_phase_cache"]=fixedSource&&fixedPhase&&borrowed});
}
// A final summary row follows the samples, holding the delta between the two endpoint ON images.
list.Add(new Dictionary<string,object>{["one_shot_not_wrapping"]=true,["endpoint_delta_descriptive"]=VfxDelta2408(zeroStrength,authoredZero),["limit"]="finite fixed-source readbacks; no t0/t1 same-cell promise, continuity/device/art-quality acceptance"});
}finally{try{r.sharedMaterial=original;r.SetPropertyBlock(originalBlock);}finally{if(controlled)UnityEngine.Object.Destroy(controlled);}}
// The list holds twelve sample rows followed by the summary row. The renderer's material and
// property block have already been restored.
return list;}
}}
