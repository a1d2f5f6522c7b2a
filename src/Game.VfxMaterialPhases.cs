/*
 * Runs a coroutine diagnostic that checks three VFX phase-texture resources for their import
 * settings and for whether they really change rendered RGB when bound on motion material variants,
 * recording the results in a report dictionary. VfxMaterialPhases3078 builds a private render
 * target, an orthographic camera and a sprite renderer, then calls VfxPhaseCells3078 for each role
 * and base material to compare phase-on and phase-off renders at eight phases. It then checks
 * paused frames for drift and uses VfxMissingPhases3078 to force a role's texture absent through
 * reflection into VfxMotion2400's private caches. It also checks that an unsupported shader is
 * left untouched, and restores GPU state, game mode and temporary objects in finally blocks before
 * the carrier pass runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
namespace SeltaVik {
public partial class Game : MonoBehaviour {
 IEnumerator VfxMaterialPhases3078(string root,Dictionary<string,object> report){
  // The run refuses to start if the output directory already exists, so PNGs from an earlier run
  // can never be mixed with this run's cells.
  string directory=Path.Combine(root,"material_phases3078"); if(Directory.Exists(directory))throw new IOException("3078 material phase output already exists"); Directory.CreateDirectory(directory);
  // These arrays and the two on the next line are parallel and indexed by role index: 0 and 1 are
  // the two shock roles and 2 is swirl.
  string[] roles={"shock","shock_thin","swirl"}; string[] paths={"vfx/shock_wide_motion3056","vfx/shock_thin_motion3056","vfx/swirl_motion3056"};
  // Both shock roles use the Ring family and swirl uses Energy; that family choice decides which
  // family is picked for the cross-family check further down.
  Sprite[] sprites={HostileVfx.Shock,HostileVfx.ShockThin,HostileVfx.Swirl}; VfxMotion2400.Family[] families={VfxMotion2400.Family.Ring,VfxMotion2400.Family.Ring,VfxMotion2400.Family.Energy};
  // Each row list is stored by reference inside result, so rows added later appear in the report
  // without being reassigned.
  var resources=new List<object>(); var cellRows=new List<object>(); var pauseRows=new List<object>(); var missingRows=new List<object>(); var unsupportedRows=new List<object>(); var carrierRows=new List<object>();
  var result=new Dictionary<string,object>{{"kind","isolated actual GPU RGB material diagnostic plus real public-factory carriers; not gameplay, art or performance acceptance"},{"roles",new List<object>(roles)},{"resources",resources},{"cell_rows",cellRows},{"pause_rows",pauseRows},{"missing_rows",missingRows},{"unsupported_rows",unsupportedRows},{"carrier_rows",carrierRows},{"cell_rule","2414 rule: phase k/7, ON/OFF on an owned clone at the SAME local phase; >=2 RGB byte change in max(4,ceil(1% visible)); composited alpha unchanged"},{"carrier_rule","2411 rule: actual Runner age/life at end-of-frame; short lives may sample fewer than eight cells; no phase injection"}};
  // The report entry is registered before any rendering starts, so rows gathered before an
  // exception remain visible in the report.
  report["material_phases3078"]=result; var textures=new Texture2D[3];
  // A null texture counts as not installed, and its report fields fall back to empty strings or
  // zero. The null stays in textures, and that null makes the later binding check fail for this
  // role.
  for(int i=0;i<3;i++){Texture2D texture=Resources.Load<Texture2D>(paths[i]);textures[i]=texture;bool installed=texture!=null&&texture.width==1024&&texture.height==512&&texture.filterMode==FilterMode.Bilinear&&texture.wrapMode==TextureWrapMode.Clamp&&texture.mipmapCount==1;Check(installed,"3078 actual installed "+paths[i]+" is 1024x512 Bilinear Clamp with one mip");bool identity=HostileVfx.MaterialPhaseRole3056(sprites[i])==i;Check(identity,"3078 production "+roles[i]+" sprite has material role "+i);resources.Add(new Dictionary<string,object>{{"role",roles[i]},{"role_index",i},{"path",paths[i]},{"installed",installed},{"sprite_role_identity",identity},{"family",families[i].ToString()},{"name",texture!=null?texture.name:""},{"width",texture!=null?texture.width:0},{"height",texture!=null?texture.height:0},{"filter",texture!=null?texture.filterMode.ToString():""},{"wrap",texture!=null?texture.wrapMode.ToString():""},{"mips",texture!=null?texture.mipmapCount:0},{"format",texture!=null?texture.format.ToString():""}});}
  // The active render texture, sRGB write flag and mode are saved for the finally block; the
  // handles start null so the finally block can tell which objects were actually created.
  RenderTexture previous=RenderTexture.active; bool srgb=GL.sRGBWrite; GameMode savedMode=mode; GameObject cameraObject=null,rendererObject=null; RenderTexture target=null; Texture2D pixels=null; Material unsupported=null;
  try{
   // The 128x128 RGBA32 texture without mips is the readback buffer passed to every VfxRead2408
   // call.
   target=new RenderTexture(128,128,16,RenderTextureFormat.ARGB32); if(!target.Create())throw new InvalidOperationException("3078 render texture creation failed"); pixels=new Texture2D(128,128,TextureFormat.RGBA32,false);
   // The culling mask sees only layer 31, which the fixed renderer below is placed on. The
   // transparent clear colour means uncovered pixels read back with zero alpha.
   cameraObject=new GameObject("VFX3078 isolated camera"); var camera=cameraObject.AddComponent<Camera>(); camera.enabled=false; camera.orthographic=true; camera.aspect=1f; camera.clearFlags=CameraClearFlags.SolidColor; camera.backgroundColor=Color.clear; camera.cullingMask=1<<31; camera.nearClipPlane=0.01f; camera.farClipPlane=100f; camera.targetTexture=target;
   // The semi-transparent tint makes both blended alpha coverage and RGB measurable.
   rendererObject=new GameObject("VFX3078 fixed renderer"); rendererObject.layer=31; var renderer=rendererObject.AddComponent<SpriteRenderer>(); renderer.color=new Color(0.45f,0.35f,0.25f,0.6f);
   var materials=new[]{Art.SpriteMat,Art.AdditiveMat}; var shaderNames=new[]{"sprite","additive"};
   // This produces six labels such as "sprite_shock" and "additive_swirl".
   for(int i=0;i<3;i++) for(int material=0;material<2;material++){string label=shaderNames[material]+"_"+roles[i]; var original=materials[material];
    // Reset runs first so no earlier variant survives, and the baseline is rendered with the
    // unmodified original material.
    VfxMotion2400.Reset(renderer); renderer.sharedMaterial=original; VfxFrame3078(renderer,camera,sprites[i]); var baseTint=renderer.color; var baseline=VfxRead2408(camera,target,pixels);
    // Binding passes only if Apply returns true and swaps in a new material whose shader name
    // matches the base material (index 1 means additive). That variant must also have its phase
    // flag set to 1 and carry exactly this role's loaded texture.
    bool applied=VfxMotion2400.Apply(renderer,0.5f,families[i]); Material variant=renderer.sharedMaterial; string variantShaderName=material==1?"Inferno/MotionAdditive2400":"Inferno/MotionSprite2400"; bool bound=applied&&variant!=null&&variant!=original&&variant.shader!=null&&variant.shader.name==variantShaderName&&variant.GetFloat("_VfxPhaseOn2400")==1f&&textures[i]!=null&&variant.GetTexture("_VfxPhaseTex2400")==textures[i]; Check(bound,"3078 "+label+" binds its actual phase resource on the "+variantShaderName+" variant");
    var row=new Dictionary<string,object>{{"label",label},{"role",roles[i]},{"material",shaderNames[material]},{"original_shader",original.shader!=null?original.shader.name:""},{"variant_shader",variant!=null&&variant.shader!=null?variant.shader.name:""},{"resource_bound",bound},{"bound_texture",variant!=null&&variant.GetTexture("_VfxPhaseTex2400")!=null?variant.GetTexture("_VfxPhaseTex2400").name:""},{"fixed_sprite",VfxSpriteKey1496(renderer)},{"original_rgba_fnv1a",VfxHash2408(baseline)}};
    // The row is added before the cells are rendered; cells are rendered only for bound variants,
    // and PNGs are written only for the additive material.
    cellRows.Add(row); row["cells"]=bound?VfxPhaseCells3078(renderer,camera,target,pixels,baseline,directory,label,(int)families[i],material==1):new List<object>();
    // Restoration requires the original shared material, zero strength and phase in the property
    // block, the original tint, and a render that matches the baseline pixel for pixel.
    VfxMotion2400.Reset(renderer); var reset=new MaterialPropertyBlock(); renderer.GetPropertyBlock(reset); bool restored=renderer.sharedMaterial==original&&reset.GetFloat("_VfxStrength2400")==0f&&reset.GetFloat("_VfxPhase2400")==0f&&renderer.color==baseTint&&VfxEqual2408(baseline,VfxRead2408(camera,target,pixels)); Check(restored,"3078 pool reset restores original material/RGBA/MPB "+label); row["pool_reset_original"]=restored;
    // Ring roles are cross-tested under Glow, and the Energy role under Ring. The other family
    // must not pick up this variant or any of the three phase textures.
    VfxMotion2400.Family other=families[i]==VfxMotion2400.Family.Ring?VfxMotion2400.Family.Glow:VfxMotion2400.Family.Ring; bool otherApplied=VfxMotion2400.Apply(renderer,0.5f,other); Material otherMaterial=renderer.sharedMaterial; Texture otherTexture=otherMaterial!=null&&otherMaterial.HasProperty("_VfxPhaseTex2400")?otherMaterial.GetTexture("_VfxPhaseTex2400"):null; bool mixed=false; foreach(var candidate in textures)mixed=mixed||(candidate!=null&&otherTexture==candidate); bool noBorrow=otherApplied&&otherMaterial!=variant&&otherMaterial.GetFloat("_VfxPhaseOn2400")==0f&&!mixed; Check(noBorrow,"3078 "+label+" under the other family borrows no role phases"); row["other_family"]=other.ToString(); row["other_family_no_borrow"]=noBorrow; VfxMotion2400.Reset(renderer);
   }
   // For each role the additive variant is held at phase 0.5 and mode is set to Pause for three
   // frames. Frozen requires the same material, identical pixels, phase still 0.5, and an
   // unchanged optical state as serialised by Json.Write. Mode is restored on each pass, and also
   // in the finally block.
   for(int i=0;i<3;i++){VfxMotion2400.Reset(renderer); renderer.sharedMaterial=Art.AdditiveMat; VfxFrame3078(renderer,camera,sprites[i]); VfxMotion2400.Apply(renderer,0.5f,families[i]); var heldMaterial=renderer.sharedMaterial; var held=VfxOpticalState2408(renderer); var heldPixels=VfxRead2408(camera,target,pixels); mode=GameMode.Pause; yield return Frames(3); var later=VfxOpticalState2408(renderer); bool frozen=renderer.sharedMaterial==heldMaterial&&VfxEqual2408(heldPixels,VfxRead2408(camera,target,pixels))&&VfxPhase2408(renderer)==0.5f&&Json.Write(held)==Json.Write(later); Check(frozen,"3078 "+roles[i]+" fixed local phase has no global-time drift across paused frames"); pauseRows.Add(new Dictionary<string,object>{{"role",roles[i]},{"before",held},{"after",later},{"frozen",frozen}}); mode=savedMode; VfxMotion2400.Reset(renderer);}
   // Each role gets one row from the reflection-driven absence test, tagged with its role name.
   for(int i=0;i<3;i++){var missing=VfxMissingPhases3078(renderer,camera,target,pixels,i,sprites[i],families[i]); missing["role"]=roles[i]; missingRows.Add(missing);}
   // Sprites/Default serves as the unsupported control shader; if it is missing or not supported,
   // the loop below does not run.
   Shader unsupportedShader=Shader.Find("Sprites/Default"); bool hasUnsupported=unsupportedShader!=null&&unsupportedShader.isSupported; Check(hasUnsupported,"3078 unsupported helper shader control is available");
   // A sentinel value of 0.625 is written into the property block before Apply at phase 0.9. Apply
   // must then return false and leave the material, the sentinel, the four motion properties and
   // the pixels untouched. The temporary material is destroyed and nulled on each pass so the
   // finally block never destroys it twice.
   for(int i=0;hasUnsupported&&i<3;i++){unsupported=new Material(unsupportedShader); renderer.sharedMaterial=unsupported; VfxFrame3078(renderer,camera,sprites[i]); var before=VfxRead2408(camera,target,pixels); var block=new MaterialPropertyBlock(); renderer.GetPropertyBlock(block); block.SetFloat("_VfxProbeSentinel2408",0.625f); renderer.SetPropertyBlock(block); float keepPhase=block.GetFloat("_VfxPhase2400"),keepFamily=block.GetFloat("_VfxFamily2400"),keepStrength=block.GetFloat("_VfxStrength2400"); Vector4 keepRect=block.GetVector("_VfxSpriteRect2400"); bool far=VfxMotion2400.Apply(renderer,0.9f,families[i]); renderer.GetPropertyBlock(block); bool unchanged=!far&&renderer.sharedMaterial==unsupported&&block.GetFloat("_VfxProbeSentinel2408")==0.625f&&block.GetFloat("_VfxPhase2400")==keepPhase&&block.GetFloat("_VfxFamily2400")==keepFamily&&block.GetFloat("_VfxStrength2400")==keepStrength&&block.GetVector("_VfxSpriteRect2400")==keepRect&&VfxEqual2408(before,VfxRead2408(camera,target,pixels)); Check(unchanged,"3078 unsupported shader retains original pixels/material/MPB "+roles[i]); unsupportedRows.Add(new Dictionary<string,object>{{"role",roles[i]},{"unchanged",unchanged}}); renderer.sharedMaterial=Art.SpriteMat; Destroy(unsupported); unsupported=null;}
  }finally{mode=savedMode;RenderTexture.active=previous;GL.sRGBWrite=srgb;if(unsupported)Destroy(unsupported);if(rendererObject){try{VfxMotion2400.Reset(rendererObject.GetComponent<SpriteRenderer>());}finally{try{rendererObject.SetActive(false);}finally{Destroy(rendererObject);}}}if(cameraObject){cameraObject.GetComponent<Camera>().targetTexture=null;Destroy(cameraObject);}if(target){target.Release();Destroy(target);}if(pixels)Destroy(pixels);}
  // The carrier pass starts only after the isolated camera and renderer have been torn down, and
  // the row counts are written after it completes.
  yield return VfxCarriers3078(carrierRows,sprites,families,textures); result["cell_row_count"]=cellRows.Count;result["carrier_row_count"]=carrierRows.Count;
 }
 /// <summary>
 /// The transform is reset and the orthographic size is set to 0.55 times the larger bounds side.
 /// For bounds of 2 by 1 the size is 1.1, so with aspect 1 the view spans 2.2 units and leaves a 10
 /// percent margin. The camera sits at z -20, inside its near and far planes.
 /// </summary>
 static void VfxFrame3078(SpriteRenderer r,Camera camera,Sprite sprite){r.sprite=sprite;r.transform.position=Vector3.zero;r.transform.rotation=Quaternion.identity;r.transform.localScale=Vector3.one;var b=r.bounds;camera.orthographicSize=Mathf.Max(b.size.x,b.size.y)*0.55f;camera.transform.position=new Vector3(b.center.x,b.center.y,-20f);}
 /// <summary>
 /// The bound variant is cloned so that toggling the phase flag never touches the cached shared
 /// variant. Phases run i/7 for i from 0 to 7, giving 0, 1/7 and so on up to 1. The original block,
 /// sprite, tint and transform are captured for the checks and the restore.
 /// </summary>
 List<object> VfxPhaseCells3078(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,Color32[] baseline,string directory,string label,int family,bool png){var rows=new List<object>();var original=r.sharedMaterial;var originalBlock=new MaterialPropertyBlock();r.GetPropertyBlock(originalBlock);var sprite=r.sprite;var tint=r.color;var position=r.transform.position;var rotation=r.transform.rotation;var scale=r.transform.localScale;float originalOn=original.GetFloat("_VfxPhaseOn2400");Texture originalTexture=original.GetTexture("_VfxPhaseTex2400");Material clone=null;try{clone=new Material(original);r.sharedMaterial=clone;var block=new MaterialPropertyBlock();for(int i=0;i<8;i++){float phase=i/7f;r.GetPropertyBlock(block);block.SetFloat("_VfxPhase2400",phase);r.SetPropertyBlock(block);
   // Each ON render reuses the same readback buffer, so the PNG is written before the OFF render
   // overwrites it.
   clone.SetFloat("_VfxPhaseOn2400",1f);var on=VfxRead2408(camera,target,pixels);string onName=null,offName=null;if(png){onName=label+"_cell"+i+"_on.png";VfxPng2408(Path.Combine(directory,onName),pixels);}
   clone.SetFloat("_VfxPhaseOn2400",0f);var off=VfxRead2408(camera,target,pixels);if(png){offName=label+"_cell"+i+"_off.png";VfxPng2408(Path.Combine(directory,offName),pixels);}
   // The required count is max(4, ceil(1% of visible pixels)). For example, 250 visible pixels
   // give ceil(2.5)=3, so 4 are required, while 1000 give 10.
   var contribution=VfxDelta2408(off,on);var originalOnDelta=VfxDelta2408(baseline,on);var originalOffDelta=VfxDelta2408(baseline,off);int required=Mathf.Max(4,Mathf.CeilToInt((int)contribution["visible"]*0.01f));
   Check((int)contribution["visible_rgb_changed_ge2"]>=required,"3078 resource contributes visible RGB at exact cell "+i+" "+label+" required="+required);
   // Alpha must match in all three comparisons, so the phase texture may change only colour, never
   // blended coverage.
   Check((int)originalOnDelta["alpha_changed"]==0&&(int)originalOffDelta["alpha_changed"]==0&&(int)contribution["alpha_changed"]==0,"3078 resource ON/OFF retains original blended coverage "+label+" cell "+i);
   // The block is read back after both renders to prove that ON and OFF shared the same phase,
   // family and full strength; the family is compared as an integer against a float.
   r.GetPropertyBlock(block); bool sameState=block.GetFloat("_VfxPhase2400")==phase&&block.GetFloat("_VfxFamily2400")==family&&block.GetFloat("_VfxStrength2400")==1f; Check(sameState,"3078 same local phase/family/strength for ON/OFF "+label);
   bool sameSource=r.sprite==sprite&&r.color==tint&&r.transform.position==position&&r.transform.rotation==rotation&&r.transform.localScale==scale; Check(sameSource,"3078 fixed source sprite/tint/geometry "+label);
   // Only the clone was edited, so the cached variant's own phase flag and texture must still hold
   // the values captured before the loop.
   bool unchanged=original.GetFloat("_VfxPhaseOn2400")==originalOn&&original.GetTexture("_VfxPhaseTex2400")==originalTexture; Check(unchanged,"3078 borrowed cached variant remains unchanged "+label);
   // The expected atlas cell comes from a four-column, two-row layout. For example, i=5 gives
   // column 1 and row 1, and phase*7 gives back 5.
   rows.Add(new Dictionary<string,object>{{"expected_atlas_frame",i},{"phase",phase},{"source_linear_frame_position",phase*7f},{"expected_cell_column",i%4},{"expected_cell_row_from_top",i/4},{"same_phase_on_off",sameState},{"fixed_sprite_tint_geometry",sameSource},{"cached_variant_unchanged",unchanged},{"on_gpu_rgba_fnv1a",VfxHash2408(on)},{"off_gpu_rgba_fnv1a",VfxHash2408(off)},{"visible_rgb_contribution",contribution},{"minimum_changed_visible_pixels",required},{"on_versus_original_coverage",originalOnDelta},{"off_versus_original_coverage",originalOffDelta},{"on_png",onName},{"off_png",offName},{"limit","expected cell follows the shader's phase*7 atlas rule; GPU ON/OFF proves contribution, not semantic art quality"}});}
  }finally{r.sharedMaterial=original;r.SetPropertyBlock(originalBlock);if(clone)Destroy(clone);}return rows;}
 Dictionary<string,object> VfxMissingPhases3078(SpriteRenderer r,Camera camera,RenderTexture target,Texture2D pixels,int role,Sprite sprite,VfxMotion2400.Family family){
  // The loader's private static fields are located by name; if any one is missing, the test stops
  // with MissingFieldException instead of testing partial state.
  var type=typeof(VfxMotion2400);const BindingFlags flags=BindingFlags.NonPublic|BindingFlags.Static;var triedField=type.GetField("triedPhases3056",flags);var phaseField=type.GetField("phases3056",flags);var variantsField=type.GetField("variants",flags);var originalsField=type.GetField("originals",flags);
  if(triedField==null||phaseField==null||variantsField==null||originalsField==null)throw new MissingFieldException("3078 optional phase loader fields missing");
  // These collections are the live loader state, so writing to tried and phases below changes what
  // VfxMotion2400.Apply sees.
  var tried=(bool[])triedField.GetValue(null);var phases=(Texture2D[])phaseField.GetValue(null);var variants=(Dictionary<Material,Material[]>)variantsField.GetValue(null);var originals=(Dictionary<Material,Material>)originalsField.GetValue(null);
  // A fresh copy of AdditiveMat serves as the key, so the finally block can remove exactly the
  // variants built from it. It unregisters each non-null clone in the fourteen slots and destroys
  // it, leaving the cache for Art.AdditiveMat alone.
  bool oldTried=tried[role];Texture2D oldTexture=phases[role];var original=new Material(Art.AdditiveMat);
  // Marking the role as tried with a null texture stands in for an absent resource. Apply at phase
  // 0.1 must produce a variant with its phase flag at 0, and the render at phase 0.5 must differ
  // from it.
  try{VfxMotion2400.Reset(r);r.sharedMaterial=original;VfxFrame3078(r,camera,sprite);var baseline=VfxRead2408(camera,target,pixels);tried[role]=true;phases[role]=null;bool far=VfxMotion2400.Apply(r,0.1f,family);var analyticOn=VfxRead2408(camera,target,pixels);bool applied=far&&r.sharedMaterial!=original&&r.sharedMaterial.GetFloat("_VfxPhaseOn2400")==0f;VfxMotion2400.Apply(r,0.5f,family);var analyticOff=VfxRead2408(camera,target,pixels);var phaseDelta=VfxDelta2408(analyticOn,analyticOff);var versusOriginal=VfxDelta2408(baseline,analyticOff);
   // At least four visible pixels must change RGB by two or more between the two phases, with
   // alpha unchanged against the original render.
   Check(applied&&(int)phaseDelta["visible_rgb_changed_ge2"]>=4&&(int)versusOriginal["alpha_changed"]==0,"3078 missing optional role "+role+" resource keeps analytic RGB motion and original blended coverage");
   // The early return still runs the finally block, which restores the saved flag and texture for
   // this role.
   return new Dictionary<string,object>{{"kind","controlled optional-loader absence, not a naturally missing shipped resource"},{"applied_procedural",applied},{"phase_delta",phaseDelta},{"versus_original",versusOriginal}};
  }finally{VfxMotion2400.Reset(r);r.sharedMaterial=Art.SpriteMat;tried[role]=oldTried;phases[role]=oldTexture;Material[] clones;if(variants.TryGetValue(original,out clones)){variants.Remove(original);for(int i=0;i<14;i++)if(clones[i]!=null){originals.Remove(clones[i]);Destroy(clones[i]);}}Destroy(original);}
 }
}
}
