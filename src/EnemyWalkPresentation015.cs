/*
 * Draws an enemy's walking legs as a separately posed strip mesh under the body sprite, with an
 * optional copy under a cast-shadow sprite. The constructor loads and validates one leg rig per
 * bank into a static cache and takes a reference-counted copy of the body material that uses the
 * enemy shader. Each frame, Sample must be called with the walk sprite already chosen for the
 * phase; it builds the leg vertices and UVs. Sync then pushes mask data and textures to the body,
 * limb and shadow renderers. Clear undoes the material swap, and Dispose also destroys the owned
 * meshes and objects and releases the material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
namespace SeltaVik {
 internal sealed class EnemyWalkPresentation015:IDisposable {
  const int Width=256,Height=320,PivotX=128,PivotY=232,Rows=8;
  /// <summary>
  /// Reference-counted entry for one shader-swapped copy of a source material; Users counts the
  /// live presentations sharing Value, and Release destroys Value when the count reaches zero.
  /// </summary>
  sealed class SharedMaterial{internal Material Source,Value;internal int Users;}
  /// <summary>
  /// One leg in one frame, in top-origin canvas pixels where y grows downward. Edges holds 8 strips
  /// as (left, right, y, 0) from the source frame, and BodyEdges holds the strips for the current
  /// body frame. BodyMaskEdges is what Sync sends to the body shader; it equals BodyEdges except in
  /// the trimmed case in ParseRig. SourceIndex is the walk frame the leg's paint comes from.
  /// </summary>
  sealed class Shape{
   internal Vector2 Hip,Knee,Ankle,Sole,BodyHip;
   internal int SourceIndex;
   internal readonly Vector4[] Edges=new Vector4[8],BodyEdges=new Vector4[8];internal Vector4[] BodyMaskEdges;
  }
  /// <summary>
  /// Per-direction data: Shapes is indexed [frame, leg] with leg 0 feeding the left foot and 1 the
  /// right. Frames are that direction's walk sprites, Painted holds each frame's paint box as
  /// (left, top, right, bottom), and Near is the fallback near leg.
  /// </summary>
  sealed class ViewRig{internal readonly Vector2[] Neutral=new Vector2[2];internal int Near;internal float Lift;internal readonly Shape[,] Shapes=new Shape[8,2];internal readonly Sprite[] Frames=new Sprite[8];internal readonly Vector4[] Painted=new Vector4[8];}
  /// <summary>
  /// Cycle is the stride in pixels from the gait metadata; Sample rejects any cycle that differs
  /// from it by more than 0.001.
  /// </summary>
  sealed class Rig{internal readonly ViewRig[] Directions=new ViewRig[8];internal string AtlasSha256;internal float Cycle;}
  /// <summary>
  /// The order fixes the index into Rig.Directions; an IndexOf result of -1 marks an unknown
  /// direction name.
  /// </summary>
  static readonly string[] Views={"S","SW","W","NW","N","NE","E","SE"};
  static readonly int Main=Shader.PropertyToID("_MainTex"),Texel=Shader.PropertyToID("_MainTex_TexelSize"),ColorId=Shader.PropertyToID("_RendererColor"),Flip=Shader.PropertyToID("_Flip");
  static readonly int Mask=Shader.PropertyToID("_EnemyLegMask015"),RectId=Shader.PropertyToID("_EnemySpriteRect015"),LegA=Shader.PropertyToID("_EnemyLegA015"),LegB=Shader.PropertyToID("_EnemyLegB015"),External=Shader.PropertyToID("_EnableExternalAlpha");
  /// <summary>
  /// Static caches shared by every instance: rigs are parsed once per bank, and materials maps each
  /// source material to its shader-swapped copy.
  /// </summary>
  static readonly Dictionary<SpriteSet,Rig> rigs=new Dictionary<SpriteSet,Rig>();
  static readonly Dictionary<Material,SharedMaterial> materials=new Dictionary<Material,SharedMaterial>();
  readonly SpriteSet bank;
  readonly Rig rig;
  readonly SpriteRenderer body,castShadow;
  readonly Material sourceMaterial,shadowSourceMaterial;
  readonly MaterialPropertyBlock bodyBinding=new MaterialPropertyBlock(),limbBinding=new MaterialPropertyBlock(),shadowBinding=new MaterialPropertyBlock(),shadowLimbBinding=new MaterialPropertyBlock();
  /// <summary>
  /// Each leg has 16 vertices laid out as leg*16 + row*2 + side, where side 0 is the left edge and
  /// 1 the right; coordinates holds the matching UVs and is shared by both meshes.
  /// </summary>
  readonly Vector3[] vertices=new Vector3[32],shadowVertices=new Vector3[32];
  readonly Vector2[] coordinates=new Vector2[32];
  /// <summary>
  /// Two legs times seven quads between adjacent strips times six indices gives 84 entries, rebuilt
  /// only when the near leg changes.
  /// </summary>
  readonly int[] triangles=new int[2*7*6];
  GameObject limbObject,shadowLimbObject;
  Mesh mesh,shadowMesh;
  MeshRenderer renderer,shadowRenderer;
  SharedMaterial shared;
  /// <summary>
  /// -1 means no triangulation or active frame exists yet, so the first successful Sample always
  /// writes triangles.
  /// </summary>
  int nearLeg=-1,activeView=-1,activeFrame=-1;
  bool disposed,counted,shadowCounted;
  internal bool Visible{get;private set;}
  internal Vector2 SupportLocal{get;private set;}
  internal Sprite Frame{get;private set;}
  internal Vector2 LeftFootLocal{get;private set;}
  internal Vector2 RightFootLocal{get;private set;}
  internal Vector2 LeftSourceFoot{get;private set;}
  internal Vector2 RightSourceFoot{get;private set;}
  internal Sprite LeftSourceFrame{get;private set;}
  internal Sprite RightSourceFrame{get;private set;}
  internal Sprite SupportSourceFrame{get{return Stance==0?LeftSourceFrame:RightSourceFrame;}}
  internal Vector2 SupportSourceFoot{get{return Stance==0?LeftSourceFoot:RightSourceFoot;}}
  internal int Stance{get;private set;}=-1;
  internal MeshRenderer LimbRenderer{get{return renderer;}}
  internal MeshRenderer ShadowLimbRenderer{get{return shadowRenderer;}}
  /// <summary>
  /// While a frame is shown, the result is the current frame's painted box, converted as in Local
  /// and passed through the body transform, then widened by the limb renderer's bounds. Otherwise
  /// it is the body sprite's own bounds, or an empty box when there is no body.
  /// </summary>
  internal Bounds VisualBounds{get{
    if(!Visible||!body||activeView<0||activeFrame<0)return body?body.bounds:new Bounds();
    var r=rig.Directions[activeView].Painted[activeFrame];
    // Example: painted corner (28, 40) becomes local (-100, 192) before the transform is applied.
    var b=new Bounds(body.transform.TransformPoint(new Vector3(r.x-128f,232f-r.y,0f)),Vector3.zero);
    b.Encapsulate(body.transform.TransformPoint(new Vector3(r.z-128f,232f-r.y,0f)));
    b.Encapsulate(body.transform.TransformPoint(new Vector3(r.x-128f,232f-r.w,0f)));
    b.Encapsulate(body.transform.TransformPoint(new Vector3(r.z-128f,232f-r.w,0f)));
    if(renderer)b.Encapsulate(renderer.bounds);
    return b;
  }}
  internal string SourceAtlasSha256{get{return rig.AtlasSha256;}}
  internal static int LiveMeshes{get;private set;}
  internal static int LiveMaterials{get{return materials.Count;}}
  internal static int LiveRenderTargets{get{return 0;}}
  /// <summary>
  /// Throws InvalidOperationException when the bank, body renderer or its material is absent, when
  /// the bank lacks gait metadata, or when the rig fails validation; all of these checks run before
  /// anything is created.
  /// </summary>
  internal EnemyWalkPresentation015(SpriteSet ownedBank,SpriteRenderer bodyRenderer,SpriteRenderer castShadowRenderer=null){
   Need(ownedBank!=null && bodyRenderer && bodyRenderer.sharedMaterial,"walking body and owned bank required");
   EnemyLocomotion015.Metadata md;Need(EnemyLocomotion015.TryMetadata(ownedBank,out md),"enemy-only gait bank required");
   bank=ownedBank;body=bodyRenderer;sourceMaterial=body.sharedMaterial;
   castShadow=castShadowRenderer;
   shadowSourceMaterial=castShadow?castShadow.sharedMaterial:null;
   // Only the first presentation of a bank loads and parses the rig, and later ones reuse the
   // cached Rig; a parse that throws adds nothing to the cache.
   if(!rigs.TryGetValue(bank,out rig)){
    var resource=Resources.Load<TextAsset>(md.ResourceRoot+"/rig");Need(resource,"reviewed enemy leg rig is unavailable: "+md.Kind);
    rig=ParseRig(resource.text,bank,md);rigs.Add(bank,rig);
   }
   // If any later step throws, Dispose tears down whatever was created and the exception is
   // rethrown.
   try{
    shared=Acquire(sourceMaterial);
    limbObject=new GameObject("EnemyWalk015 lower limbs"){hideFlags=HideFlags.DontSave,layer=body.gameObject.layer};
    limbObject.transform.SetParent(body.transform,false);
    mesh=new Mesh{name=md.Kind+" reviewed walking limbs015",hideFlags=HideFlags.HideAndDontSave};mesh.MarkDynamic();
    // Vertex colours are fixed white, and the same array is reused for the shadow mesh because
    // both meshes have 32 vertices.
    mesh.vertices=vertices;var colors=new Color32[vertices.Length];for(int i=0;i<colors.Length;i++)colors[i]=new Color32(255,255,255,255);mesh.colors32=colors;
    limbObject.AddComponent<MeshFilter>().sharedMesh=mesh;
    // The renderer starts disabled and is switched on only by Sync after a successful Sample;
    // probes and shadows are off.
    renderer=limbObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=shared.Value;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;renderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;renderer.enabled=false;
    if(castShadow){
     shadowLimbObject=new GameObject("EnemyWalk015 cast-shadow limbs"){hideFlags=HideFlags.DontSave,layer=castShadow.gameObject.layer};
     shadowLimbObject.transform.SetParent(castShadow.transform,false);
     shadowMesh=new Mesh{name=md.Kind+" reviewed walking shadow015",hideFlags=HideFlags.HideAndDontSave};shadowMesh.MarkDynamic();
     shadowMesh.vertices=shadowVertices;shadowMesh.colors32=colors;
     shadowLimbObject.AddComponent<MeshFilter>().sharedMesh=shadowMesh;
     // The flag is set right after the mesh exists, so Dispose decrements LiveMeshes exactly once
     // even if a later step fails.
     shadowCounted=true;LiveMeshes++;
     shadowRenderer=shadowLimbObject.AddComponent<MeshRenderer>();shadowRenderer.sharedMaterial=shared.Value;shadowRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;shadowRenderer.receiveShadows=false;shadowRenderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;shadowRenderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;shadowRenderer.enabled=false;
    }
    counted=true;LiveMeshes++;
   }catch{Dispose();throw;}
  }
  /// <summary>
  /// Returns the existing copy for this source with one more user, or builds a new copy that keeps
  /// the source's properties but uses the enemy shader. Throws if that shader is absent or
  /// unsupported, before anything is added to the cache.
  /// </summary>
  static SharedMaterial Acquire(Material source){SharedMaterial e;if(materials.TryGetValue(source,out e)){e.Users++;return e;}
   var sh=Resources.Load<Shader>("Shaders/EnemyCharacter015");Need(sh && sh.isSupported,"enemy walking character shader is unavailable");
   var m=new Material(source){shader=sh,name=source.name+" enemy lower ownership015",hideFlags=HideFlags.HideAndDontSave};e=new SharedMaterial{Source=source,Value=m,Users=1};materials.Add(source,e);return e;}
  /// <summary>
  /// Decrements the user count, and only at zero removes the entry and destroys the copied
  /// material; a null entry is ignored, which lets Dispose run after a failed Acquire.
  /// </summary>
  static void Release(SharedMaterial entry){if(entry!=null&&--entry.Users>0)return;if(entry==null)return;materials.Remove(entry.Source);if(entry.Value)Object.Destroy(entry.Value);}
  static void Need(bool condition,string message){if(!condition)throw new InvalidOperationException("EnemyWalk015: "+message);}
  static bool Finite(float x){return!float.IsNaN(x)&&!float.IsInfinity(x);}
  static Dictionary<string,object> Map(object value,string label){var m=value as Dictionary<string,object>;Need(m!=null,label+" must be an object");return m;}
  static List<object> List(object value,int count,string label){var list=value as List<object>;Need(list!=null && list.Count==count,label+" requires "+count+" entries");return list;}
  /// <summary>
  /// Accepts only boxed double, float, int or long values, and also rejects a NaN or infinite
  /// result from J.F.
  /// </summary>
  static float Number(object value,string label){Need(value is double||value is float||value is int||value is long,label+" must be numeric");float n=J.F(value,0f);Need(Finite(n),label+" must be finite");return n;}
  /// <summary>
  /// Bounds are inclusive, so a point on the canvas border such as (256, 320) passes.
  /// </summary>
  static Vector2 Point(object value,string label){var list=List(value,2,label);float x=Number(list[0],label+" x"),y=Number(list[1],label+" y");Need(x>=0f&&x<=256f&&y>=0f&&y<=320f,label+" lies outside the painted canvas");return new Vector2(x,y);}
  /// <summary>
  /// Parses eight [y, left, right] strips into (left, right, y, 0) with strictly increasing y, then
  /// checks that they span the hip: the first strip must be at or above hip.y and the last below
  /// it, and at or below the sole when one is given. Example: hip y 150 and sole y 280 accept
  /// strips from 140 to 285 but reject a first strip at 155.
  /// </summary>
  static void Edges(object value,Vector4[] target,Vector2 hip,Vector2? sole,string label){
   var rows=List(value,8,label);float previous=-1f;
   for(int i=0;i<8;i++){var row=List(rows[i],3,label+" strip");float y=Number(row[0],label+" y"),left=Number(row[1],label+" left"),right=Number(row[2],label+" right");Need(y>=0f&&y<=320f&&y>previous&&left>=0f&&right<=256f&&right>left,label+" must have positive widths and ascending in-canvas heights");target[i]=new Vector4(left,right,y,0f);previous=y;}
   Need(target[0].z<=hip.y&&target[7].z>hip.y&&(!sole.HasValue||target[7].z>=sole.Value.y),label+" must include its real hip and source sole or current body join");
  }
  /// <summary>
  /// Validates the whole rig and throws on the first mismatch, so a Rig is only ever returned
  /// complete. Besides format, kind, canvas, pivot and a 64-digit hex atlas hash, each of the eight
  /// directions must match its walk clip frame for frame, and each frame's support leg must agree
  /// with the gait metadata.
  /// </summary>
  static Rig ParseRig(string text,SpriteSet set,EnemyLocomotion015.Metadata md){
   var d=Map(EnemyLocomotion015.ReadStrictPacket(text),"rig");
   Need(Number(J.Get(d,"format_version"),"format_version")==1f,"unsupported rig format");
   string kind=J.Get(d,"kind") as string;Need(kind!=null&&kind==md.Kind,"rig identity mismatch");
   Need(Point(J.Get(d,"canvas"),"canvas")==new Vector2(256,320),"rig canvas must be 256x320");
   Need(Point(J.Get(d,"pivot"),"pivot")==new Vector2(128,232),"rig anchor mismatch");
   string atlasHash=J.Get(d,"atlas_sha256") as string;Need(atlasHash!=null && atlasHash.Length==64,"atlas_sha256 requires offline source provenance");
   foreach(char ch in atlasHash)Need((ch>='0'&&ch<='9')||(ch>='a'&&ch<='f')||(ch>='A'&&ch<='F'),"invalid source atlas hash");
   var rig=new Rig{AtlasSha256=atlasHash,Cycle=md.StridePixels};var dirs=Map(J.Get(d,"directions"),"directions");Need(dirs.Count==8,"all eight reviewed directions are required");
   for(int view=0;view<Views.Length;view++){
    string direction=Views[view];var source=Map(J.Get(dirs,direction),direction);var v=new ViewRig();rig.Directions[view]=v;
    var neutral=List(J.Get(source,"neutral_feet"),2,direction+" neutral_feet");for(int i=0;i<2;i++)v.Neutral[i]=Point(neutral[i],direction+" neutral foot");
    // near_leg is read as a number, so only exactly 0 or 1 passes.
    float near=Number(J.Get(source,"near_leg"),direction+" near_leg");Need(near==0||near==1,direction+" near_leg must be 0 or 1");v.Near=(int)near;
    v.Lift=Number(J.Get(source,"swing_lift"),direction+" swing_lift");Need(v.Lift>=0f&&v.Lift<=40f,direction+" swing lift must be between 0 and 40");
    var frames=List(J.Get(source,"frames"),8,direction+" frames");Clip sourceWalk;Need(set.TryGetExact("walk",direction,out sourceWalk)&&sourceWalk.frames.Length==8,direction+" walking source is unavailable");
    for(int f=0;f<8;f++){
     // Pivot (128, 88) counts from the bottom, which is top-origin y 232 on the 320-pixel canvas,
     // the anchor Local uses; one pixel per unit makes canvas pixels equal local units.
     v.Frames[f]=sourceWalk.frames[f];var sprite=v.Frames[f];Need(sprite&&sprite.rect.width==256&&sprite.rect.height==320&&sprite.pivot==new Vector2(128,88)&&sprite.pixelsPerUnit==1f,direction+" walking source geometry mismatch");
     var frame=Map(frames[f],direction+" frame");var paint=List(J.Get(frame,"paint_bounds"),4,direction+" paint_bounds");
     float left=Number(paint[0],direction+" paint left"),top=Number(paint[1],direction+" paint top"),right=Number(paint[2],direction+" paint right"),bottom=Number(paint[3],direction+" paint bottom");
     Need(left>=0&&top>=0&&right<=256&&bottom<=320&&left<right&&top<bottom,direction+" painted bounds must be positive and in-canvas");
     v.Painted[f]=new Vector4(left,top,right,bottom);
     var legs=List(J.Get(frame,"legs"),2,direction+" legs");
     for(int leg=0;leg<2;leg++){
      var legSource=Map(legs[leg],direction+" leg");var shape=new Shape();v.Shapes[f,leg]=shape;
      // source_frame defaults to the current frame, which lets a leg borrow paint from another
      // phase of the same direction and leg.
      float sourceFrame=J.Has(legSource,"source_frame")?Number(J.Get(legSource,"source_frame"),direction+" source_frame"):f;
      Need(sourceFrame>=0&&sourceFrame<=7&&sourceFrame==Mathf.FloorToInt(sourceFrame),direction+" source_frame must name a whole phase in the same view and anatomical leg");
      shape.SourceIndex=(int)sourceFrame;
      shape.Hip=Point(J.Get(legSource,"hip"),direction+" hip");shape.Knee=Point(J.Get(legSource,"knee"),direction+" knee");
      shape.Ankle=Point(J.Get(legSource,"ankle"),direction+" ankle");shape.Sole=Point(J.Get(legSource,"sole"),direction+" sole");
      // Each joint must lie more than one pixel below the one above it, so the divisions in
      // RowPoint and the blend band in Limb never reach zero.
      Need(shape.Hip.y+1<shape.Knee.y&&shape.Knee.y+1<shape.Ankle.y&&shape.Ankle.y+1<shape.Sole.y,direction+" bone heights must descend without singular joints");
      Edges(J.Get(legSource,"rows"),shape.Edges,shape.Hip,shape.Sole,direction+" source ownership rows");
      // A leg painted from another phase must state how it joins the current body, because the
      // current body's outline can differ from the source frame's.
      Need(shape.SourceIndex==f||(J.Has(legSource,"body_rows")&&J.Has(legSource,"body_hip")),direction+" alternate leg paint requires an explicit current body mask and hip join");
      shape.BodyHip=J.Has(legSource,"body_hip")?Point(J.Get(legSource,"body_hip"),direction+" body_hip"):shape.Hip;
      if(J.Has(legSource,"body_rows"))Edges(J.Get(legSource,"body_rows"),shape.BodyEdges,shape.BodyHip,null,direction+" current body ownership rows");
      else Array.Copy(shape.Edges,shape.BodyEdges,8);
      // For this one kind and direction, the body mask strips start 24 pixels below the top strip;
      // the shadow still gets the untrimmed BodyEdges.
      shape.BodyMaskEdges=md.Kind=="bleed_gamer"&&direction=="SW"?RetainUpperPants015(shape.BodyEdges,24f):shape.BodyEdges;
     }
     // this is an intentional handoff: the next reviewed row becomes the foot
     // taking the next contact before each source trough begins to rise.
     int support=f>=4?1:0;Vector2 sole;Need(md.TrySupportFoot(direction,f,out sole),direction+" reviewed support feet are missing");
     Need((sole-v.Shapes[f,support].Sole).sqrMagnitude<=2.25f,direction+" support metadata does not match the stance leg's painted sole");
     // The support provenance must also equal that leg's SourceIndex, so both sources name the
     // same painted phase.
     int supportFrame;Need(md.TrySupportSourceFrame(direction,f,out supportFrame)&&supportFrame==v.Shapes[f,support].SourceIndex,direction+" support provenance does not name the stance leg's actual painted phase");
    }
   }
   return rig;
  }
  /// <summary>
  /// Moves the top of a strip set down by paintedDepth: the edge at the dividing height is
  /// interpolated between the bracketing strips, and every strip above it is replaced by that edge,
  /// leaving zero-height strips. Example: strips at y 100, 110 and 130 with depth 24 divide at 124,
  /// 70% of the way from 110 to 130, and the first two strips become that edge. Throws unless the
  /// divide lies more than 4 pixels above the last strip; the input is cloned, not changed.
  /// </summary>
  static Vector4[] RetainUpperPants015(Vector4[] source,float paintedDepth){var divide=source[0].z+paintedDepth;Need(divide<source[7].z-4f,"reviewed upper pants must leave lower limb ownership");var edge=source[0];for(int i=1;i<8;i++)if(divide<=source[i].z){var a=source[i-1];var b=source[i];edge=Vector4.Lerp(a,b,(divide-a.z)/(b.z-a.z));edge.z=divide;break;}var rows=(Vector4[])source.Clone();for(int i=0;i<8&&rows[i].z<divide;i++)rows[i]=edge;return rows;}
  /// <summary>
  /// Converts top-origin canvas pixels to sprite-local units around the (128, 232) anchor, with y
  /// up; (128, 232) maps to (0, 0) and (0, 0) maps to (-128, 232).
  /// </summary>
  static Vector2 Local(Vector2 topOrigin){return new Vector2(topOrigin.x-128f,232f-topOrigin.y);}
  /// <summary>
  /// Moves a source outline point onto the posed leg. A point at or above the source ankle keeps
  /// its fraction t along hip-to-ankle and is placed at that fraction along body hip to new ankle;
  /// a lower point uses its fraction along ankle-to-sole, placed along new ankle to foot. The
  /// horizontal offset from the bone line is kept. Example: hip (100,150), ankle (100,250) and
  /// point (110,200) give t 0.5; with body hip (100,150) and ankle (120,240) the result is
  /// (120,195).
  /// </summary>
  static Vector2 RowPoint(Vector2 point,Shape s,Vector2 ankle,Vector2 foot){
   if(point.y<=s.Ankle.y){float t=(point.y-s.Hip.y)/(s.Ankle.y-s.Hip.y);Vector2 source=Vector2.LerpUnclamped(s.Hip,s.Ankle,t),target=Vector2.LerpUnclamped(s.BodyHip,ankle,t);return target+new Vector2(point.x-source.x,0);}
   float u=(point.y-s.Ankle.y)/(s.Sole.y-s.Ankle.y);Vector2 lower=Vector2.LerpUnclamped(s.Ankle,s.Sole,u),foot2=Vector2.LerpUnclamped(ankle,foot,u);
   return foot2+new Vector2(point.x-lower.x,0);
  }
  /// <summary>
  /// Finds where a source strip height lands on the current body outline. The height is shifted by
  /// the offset between the first body strip and the first source strip. Side 0 then reads the left
  /// edge and side 1 the right, interpolated between the bracketing body strips, and heights past
  /// the last strip take its edge. Limb uses only x.
  /// </summary>
  static Vector2 BodyJoin(Shape shape,float sourceY,int side){
   float target=shape.BodyEdges[0].z+sourceY-shape.Edges[0].z;
   for(int i=1;i<8;i++)if(target<=shape.BodyEdges[i].z){
    var a=shape.BodyEdges[i-1];var b=shape.BodyEdges[i];float u=Mathf.Clamp01((target-a.z)/(b.z-a.z));
    return new Vector2(Mathf.Lerp(side==0?a.x:a.y,side==0?b.x:b.y,u),target);
   }
   var last=shape.BodyEdges[7];return new Vector2(side==0?last.x:last.y,target);
  }
  /// <summary>
  /// Poses one leg for the phase, writes its 16 vertices and UVs, and returns the foot in
  /// sprite-local units. Leg 1 runs half a cycle behind leg 0. In the first half of a leg's own
  /// cycle (support) the foot slides linearly from +stride to -stride along the travel direction;
  /// in the second half (swing) it eases forward again, raised by a sine arch of height Lift.
  /// Example: cycle 64 gives stride 16, and at phase 0.25 both legs sit at forward 0, with leg 1
  /// fully lifted.
  /// </summary>
  Vector2 Limb(int leg,Shape shape,ViewRig v,float phase,Vector2 travel,float cycle,Sprite sprite){
   float limb=Mathf.Repeat(phase+leg*.5f,1);bool support=limb<.5f;
   float u=limb<.5f?limb*2f:(limb-.5f)*2f;
   float stride=cycle*.25f,forward=support?Mathf.Lerp(stride,-stride,u):Mathf.Lerp(-stride,stride,u*u*(3-2*u)),lift=support?0:Mathf.Sin(u*Mathf.PI)*v.Lift;
   // travel.y is negated because foot positions are top-origin with y down, and subtracting lift
   // raises the foot on screen.
   Vector2 foot=v.Neutral[leg]+new Vector2(travel.x*forward,-travel.y*forward)-new Vector2(0,lift);
   // The ankle keeps the source's ankle-to-sole height directly above the foot. When the ankle
   // would rise to the body hip this throws rather than returning false, so Sample can throw here.
   float lower=shape.Sole.y-shape.Ankle.y;Vector2 ankle=foot-new Vector2(0,lower);
   Need(ankle.y>shape.BodyHip.y+.5f,"reviewed distance cycle exceeds the genuine visible leg attachment");
   int offset=leg*8*2;
   for(int row=0;row<8;row++)for(int side=0;side<2;side++){
    int i=offset+row*2+side;
    var source=new Vector2(side==0?shape.Edges[row].x:shape.Edges[row].y,shape.Edges[row].z);
    var target=RowPoint(source,shape,ankle,foot);
    // meet/retract the source hem over the owned upper-body width while the
    // reviewed hip-pelvis bridge remains present above and at the joint
    float jointBand=Mathf.Min(8f,shape.Knee.y-shape.Edges[0].z-1);
    float hemJoin=Mathf.Clamp01((source.y-shape.Edges[0].z)/jointBand);
    // Smoothstep: at the first strip x comes wholly from the body outline, and from jointBand
    // pixels below it wholly from the posed leg.
    hemJoin=hemJoin*hemJoin*(3f-(2f*hemJoin));
    if(hemJoin<1f)target.x=Mathf.Lerp(BodyJoin(shape,source.y,side).x,target.x,hemJoin);
    var local=Local(target);vertices[i]=new Vector3(local.x,local.y,0);
    // UVs sample the leg's own source frame in the atlas; 320 minus the top-origin y converts to
    // the texture's bottom-origin rows.
    coordinates[i]=new Vector2((sprite.rect.x+source.x)/sprite.texture.width,(sprite.rect.y+320-source.y)/sprite.texture.height);
   }
   return Local(foot);
  }
  /// <summary>
  /// Rebuilds the limb mesh for one phase, or returns false on invalid or inconsistent input; Clear
  /// runs first, so a false result leaves everything hidden. The cycle must match the rig's stride.
  /// The frame must be the one the phase selects, floor(phase*8) capped at 7, so phase 0.3 needs
  /// index 2, and the sprite must be the rig's own frame for that direction and index. Throws if
  /// disposed or if a leg cannot reach its pose.
  /// </summary>
  internal bool Sample(string dir,float phase,Vector2 travelDirection,float cyclePixels,Sprite selectedWalkFrame,int frameIndex){
   Clear();if(disposed)throw new ObjectDisposedException("EnemyWalkPresentation015");
   int view=Array.IndexOf(Views,dir);
   if(view<0||!Finite(phase)||!Finite(travelDirection.x)||!Finite(travelDirection.y)||travelDirection.sqrMagnitude<.0001f||!Finite(cyclePixels)||Mathf.Abs(cyclePixels-rig.Cycle)>.001f||frameIndex<0||frameIndex>=8||!selectedWalkFrame)return false;
   phase=Mathf.Repeat(phase,1);
   if(frameIndex!=Mathf.Min(7,Mathf.FloorToInt(phase*8)))return false;
   var v=rig.Directions[view];if(v.Frames[frameIndex]!=selectedWalkFrame)return false;
   Vector2 travel=travelDirection.normalized;
   // Sync uses the already selected walk sprite without reloading or mutating it.
   LeftSourceFoot=v.Shapes[frameIndex,0].Sole;RightSourceFoot=v.Shapes[frameIndex,1].Sole;
   LeftSourceFrame=v.Frames[v.Shapes[frameIndex,0].SourceIndex];RightSourceFrame=v.Frames[v.Shapes[frameIndex,1].SourceIndex];
   LeftFootLocal=Limb(0,v.Shapes[frameIndex,0],v,phase,travel,cyclePixels,LeftSourceFrame);
   RightFootLocal=Limb(1,v.Shapes[frameIndex,1],v,phase,travel,cyclePixels,RightSourceFrame);
   // Stance is the leg in the first half of its own cycle: left below phase 0.5, right otherwise.
   Stance=phase<.5f?0:1;SupportLocal=Stance==0?LeftFootLocal:RightFootLocal;
   // keep each owned shaft with its own direction's true near leg; if both
   // stances project identically, use the reviewed neutral ownership.
   int chosenNear=Mathf.Abs(LeftFootLocal.y-RightFootLocal.y)>.25f?(LeftFootLocal.y<RightFootLocal.y?0:1):v.Near;
   if(nearLeg!=chosenNear){
    // The far leg's quads fill the first 42 indices and the near leg's the last 42; the vertex
    // layout stays by leg, and only the index order swaps. Each quad splits into (a, a+2, a+1) and
    // (a+1, a+2, a+3) over the left/right pairs of adjacent strips, the same triangles
    // TrySourceSoleBarycentric015 tests.
    nearLeg=chosenNear;for(int leg=0;leg<2;leg++)for(int row=0;row<7;row++){
     int a=((leg==0?1-chosenNear:chosenNear)*8+row)*2,t=(leg*7+row)*6;
     triangles[t]=a;triangles[t+1]=a+2;triangles[t+2]=a+1;
     triangles[t+3]=a+1;triangles[t+4]=a+2;triangles[t+5]=a+3;
    }
    mesh.vertices=vertices;mesh.triangles=triangles;
   }else mesh.vertices=vertices;
   // Bounds are recomputed on every call because the vertices move; VisualBounds reads them
   // through the renderer.
   mesh.uv=coordinates;mesh.RecalculateBounds();
   // Sync and the shadow methods read activeView and activeFrame, so Sync must follow a successful
   // Sample.
   activeView=view;activeFrame=frameIndex;Frame=selectedWalkFrame;Visible=true;
   return true;
  }
  // Returns the integer triangulation of the actual painted sole asset. This
  // review hook belongs to the atomic leg-owner shader's exact mathematics.
  internal static bool TrySourceSoleBarycentric015(Vector4[] rows,Vector2 sole,out int row,out bool secondTriangle,out Vector3 weights){
   row=-1;secondTriangle=false;weights=Vector3.zero;
   if(rows==null||rows.Length!=8||!Finite(sole.x)||!Finite(sole.y))return false;
   for(int i=0;i<7;i++){var a=rows[i];var b=rows[i+1];if(sole.y<a.z-.0001f||sole.y>b.z+.0001f)continue;var p0=new Vector2(a.x,a.z);var p1=new Vector2(a.y,a.z);var p2=new Vector2(b.x,b.z);var p3=new Vector2(b.y,b.z);
    if(SourceTriangleWeights015(sole,p0,p2,p1,out weights)){row=i;return true;}
    if(SourceTriangleWeights015(sole,p1,p2,p3,out weights)){row=i;secondTriangle=true;return true;}
   }
   return false;
  }
  /// <summary>
  /// 2D barycentric weights of p in triangle (a, b, c). A denominator near zero means a degenerate
  /// triangle and fails, and any weight outside [0, 1] by more than 0.0001 means p lies outside.
  /// </summary>
  static bool SourceTriangleWeights015(Vector2 p,Vector2 a,Vector2 b,Vector2 c,out Vector3 weights){
   weights=Vector3.zero;float denominator=(b.y-c.y)*(a.x-c.x)+(c.x-b.x)*(a.y-c.y);if(Mathf.Abs(denominator)<.00001f)return false;
   float wa=((b.y-c.y)*(p.x-c.x)+(c.x-b.x)*(p.y-c.y))/denominator,wb=((c.y-a.y)*(p.x-c.x)+(a.x-c.x)*(p.y-c.y))/denominator,wc=1-wa-wb;
   if(wa<-.0001f||wb<-.0001f||wc<-.0001f||wa>1.0001f||wb>1.0001f||wc>1.0001f)return false;
   weights=new Vector3(wa,wb,wc);return true;
  }
  /// <summary>
  /// Rebuilds a point from the same vertex triple and weight order as the test: vertices i, i+2 and
  /// i+1 for the first triangle, and i+1, i+2 and i+3 for the second, with i found through the
  /// by-leg layout.
  /// </summary>
  static Vector3 SourceTrianglePoint015(Vector3[] values,int leg,int row,bool second,Vector3 weights){
   int i=leg*8*2+row*2;
   return second?values[i+1]*weights.x+values[i+2]*weights.y+values[i+3]*weights.z
    :values[i]*weights.x+values[i+2]*weights.y+values[i+1]*weights.z;
  }
  // Project the exactly generated body topology into the shared bottom-pivot
  // shadow space. It owns no facing, frame, Toon Tilt, time, velocity, or stance.
  internal static bool ProjectShadowLegForReview015(int leg,Vector4[] sourceRows,Vector2 sourceSole,Vector3[] bodyVertices,Vector3[] targetVertices,Matrix4x4 bodyLocalToWorld,Matrix4x4 shadowWorldToLocal,out Vector3 bodySoleWorld,out Vector3 shadowSoleLocal){
   bodySoleWorld=shadowSoleLocal=Vector3.zero;
   int row;bool second;Vector3 weights;
   if(leg<0||leg>1||bodyVertices==null||targetVertices==null||bodyVertices.Length!=32||targetVertices.Length!=32||!TrySourceSoleBarycentric015(sourceRows,sourceSole,out row,out second,out weights)||row<1)return false;
   var bodySole=SourceTrianglePoint015(bodyVertices,leg,row,second,weights);
   bodySoleWorld=bodyLocalToWorld.MultiplyPoint3x4(bodySole);
   var bodySoleShadow=shadowWorldToLocal.MultiplyPoint3x4(bodySoleWorld);
   var delta=bodySoleShadow-bodySole;
   // the first row must remain static; the offset tapers in toward the
   // row that holds the sole.
   float root=sourceRows[0].z,foot=sourceRows[row].z;
   for(int i=0;i<8;i++){
    float t=Mathf.Clamp01((sourceRows[i].z-root)/(foot-root));
    float weight=t*t*(3f-(2f*t));
    int a=leg*8*2+i*2,b=a+1;
    targetVertices[a]=bodyVertices[a]+delta*weight;
    targetVertices[b]=bodyVertices[b]+delta*weight;
   }
   shadowSoleLocal=SourceTrianglePoint015(targetVertices,leg,row,second,weights);
   return true;
  }
  /// <summary>
  /// Derives both shadow legs from the body vertices of the last Sample and the current transforms.
  /// If either leg cannot be projected, the mesh is left unchanged and the false result disables
  /// the shadow limbs; triangles and UVs are copied from the body mesh.
  /// </summary>
  bool SyncShadowMesh015(ViewRig v){
   if(!shadowMesh||!limbObject||!shadowLimbObject)return false;
   for(int leg=0;leg<2;leg++){
    var shape=v.Shapes[activeFrame,leg];
    Vector3 ignoredBody,ignoredShadow;
    if(!ProjectShadowLegForReview015(leg,shape.Edges,shape.Sole,vertices,shadowVertices,limbObject.transform.localToWorldMatrix,shadowLimbObject.transform.worldToLocalMatrix,out ignoredBody,out ignoredShadow))return false;
   }
   shadowMesh.vertices=shadowVertices;shadowMesh.uv=coordinates;shadowMesh.triangles=triangles;
   shadowMesh.RecalculateBounds();return true;
  }
  /// <summary>
  /// For the shown frame, gives where a leg's sole sits in world space on the body limb mesh and on
  /// the shadow limb mesh, using the same barycentric lookup as the projection.
  /// </summary>
  internal bool TryShadowSoleWorldForReview015(int leg,out Vector3 bodySoleWorld,out Vector3 shadowSoleWorld){
   bodySoleWorld=shadowSoleWorld=Vector3.zero;
   if(!Visible||activeView<0||activeFrame<0||leg<0||leg>1||!shadowMesh||!limbObject||!shadowLimbObject)return false;
   var shape=rig.Directions[activeView].Shapes[activeFrame,leg];int row;bool second;Vector3 weights;
   if(!TrySourceSoleBarycentric015(shape.Edges,shape.Sole,out row,out second,out weights))return false;
   bodySoleWorld=limbObject.transform.TransformPoint(SourceTrianglePoint015(vertices,leg,row,second,weights));
   shadowSoleWorld=shadowLimbObject.transform.TransformPoint(SourceTrianglePoint015(shadowVertices,leg,row,second,weights));
   return true;
  }
  /// <summary>
  /// Pushes the last Sample to the renderers. It clears everything instead when the body's sprite
  /// is no longer that frame, the body is disabled, or its material is neither the original nor the
  /// shared copy. Otherwise the body switches to the shared material with the mask on and per-leg
  /// strips. The limb mesh gets the same texture with the mask off, the body's colour and a sorting
  /// order one below the body.
  /// </summary>
  internal void Sync(){
   if(disposed||!body)return;
   if(!Visible||!Frame||body.sprite!=Frame||!body.enabled||(body.sharedMaterial!=sourceMaterial&&body.sharedMaterial!=shared.Value)){Clear();return;}
   var v=rig.Directions[activeView];
   // Reading the current block first keeps any other properties already set on the renderer.
   body.GetPropertyBlock(bodyBinding);
   var r=Frame.rect;var texture=Frame.texture;
   bodyBinding.SetFloat(Mask,1);
   // The sprite rect is sent in normalised texture coordinates.
   bodyBinding.SetVector(RectId,new Vector4(r.x/texture.width,r.y/texture.height,r.width/texture.width,r.height/texture.height));
   bodyBinding.SetVectorArray(LegA,v.Shapes[activeFrame,0].BodyMaskEdges);bodyBinding.SetVectorArray(LegB,v.Shapes[activeFrame,1].BodyMaskEdges);
   body.sharedMaterial=shared.Value;body.SetPropertyBlock(bodyBinding);
   // The limb block starts from the body's block, so it inherits the body's other properties
   // before the mask and texture are overridden.
   body.GetPropertyBlock(limbBinding);
   limbBinding.SetFloat(Mask,0);limbBinding.SetTexture(Main,texture);
   limbBinding.SetVector(Texel,new Vector4(1f/texture.width,1f/texture.height,texture.width,texture.height));
   limbBinding.SetColor(ColorId,body.color);limbBinding.SetVector(Flip,new Vector4(1,1,1,1));limbBinding.SetFloat(External,0);
   renderer.SetPropertyBlock(limbBinding);renderer.sortingLayerID=body.sortingLayerID;renderer.sortingOrder=body.sortingOrder-1;
   // A body with alpha of 0.004 or less hides the limbs.
   limbObject.layer=body.gameObject.layer;renderer.enabled=body.color.a>.004f;
   // The shadow is driven only while it shows the same frame and carries its original or the
   // shared material; it receives BodyEdges, not BodyMaskEdges.
   if(castShadow&&shadowRenderer&&castShadow.sprite==Frame&&(castShadow.sharedMaterial==shadowSourceMaterial||castShadow.sharedMaterial==shared.Value)){
    castShadow.GetPropertyBlock(shadowBinding);shadowBinding.SetFloat(Mask,1);
    shadowBinding.SetVector(RectId,new Vector4(r.x/texture.width,r.y/texture.height,r.width/texture.width,r.height/texture.height));
    shadowBinding.SetVectorArray(LegA,v.Shapes[activeFrame,0].BodyEdges);shadowBinding.SetVectorArray(LegB,v.Shapes[activeFrame,1].BodyEdges);
    castShadow.sharedMaterial=shared.Value;castShadow.SetPropertyBlock(shadowBinding);
    castShadow.GetPropertyBlock(shadowLimbBinding);
    shadowLimbBinding.SetFloat(Mask,0);shadowLimbBinding.SetTexture(Main,texture);
    shadowLimbBinding.SetVector(Texel,new Vector4(1f/texture.width,1f/texture.height,texture.width,texture.height));
    shadowLimbBinding.SetColor(ColorId,castShadow.color);shadowLimbBinding.SetVector(Flip,new Vector4(1,1,1,1));shadowLimbBinding.SetFloat(External,0);
    shadowRenderer.SetPropertyBlock(shadowLimbBinding);shadowRenderer.sortingLayerID=castShadow.sortingLayerID;shadowRenderer.sortingOrder=castShadow.sortingOrder-1;
    shadowLimbObject.layer=castShadow.gameObject.layer;shadowRenderer.enabled=SyncShadowMesh015(v)&&castShadow.enabled&&castShadow.color.a>.004f;
   } else if(shadowRenderer)shadowRenderer.enabled=false;
  }
  /// <summary>
  /// Returns a parsed sole in top-origin canvas pixels for any direction, frame and leg, whatever
  /// is shown; returns false for an unknown direction or an out-of-range index.
  /// </summary>
  internal bool TrySourceLegFoot(string dir,int frame,int leg,out Vector2 topOriginFoot){
   topOriginFoot=Vector2.zero;int view=Array.IndexOf(Views,dir);
   if(view<0||frame<0||frame>=8||leg<0||leg>1)return false;
   topOriginFoot=rig.Directions[view].Shapes[frame,leg].Sole;return true;
  }
  /// <summary>
  /// Returns the walk sprite a leg's paint comes from, which may be another frame of the same
  /// direction.
  /// </summary>
  internal bool TrySourceLegFrame(string dir,int frame,int leg,out Sprite sourceFrame){
   sourceFrame=null;int view=Array.IndexOf(Views,dir);
   if(view<0||frame<0||frame>=8||leg<0||leg>1)return false;
   var v=rig.Directions[view];sourceFrame=v.Frames[v.Shapes[frame,leg].SourceIndex];return true;
  }
  /// <summary>
  /// Hides the limbs, resets the published foot data, and restores the original materials with the
  /// mask off, but only on renderers that still hold the shared copy, so materials set by other
  /// code stay as they are. activeView and activeFrame are kept; Visible being false stops their
  /// use.
  /// </summary>
  internal void Clear(){
   Visible=false;Frame=RightSourceFrame=LeftSourceFrame=null;Stance=-1;
   SupportLocal=RightFootLocal=LeftFootLocal=RightSourceFoot=LeftSourceFoot=Vector2.zero;
   if(renderer)renderer.enabled=false;
   if(shadowRenderer)shadowRenderer.enabled=false;
   if(castShadow&&shared!=null&&castShadow.sharedMaterial==shared.Value){
    castShadow.GetPropertyBlock(shadowBinding);shadowBinding.SetFloat(Mask,0);castShadow.SetPropertyBlock(shadowBinding);
    castShadow.sharedMaterial=shadowSourceMaterial;
   }
   if(!body||shared==null||body.sharedMaterial!=shared.Value)return;
   body.GetPropertyBlock(bodyBinding);bodyBinding.SetFloat(Mask,0);body.SetPropertyBlock(bodyBinding);body.sharedMaterial=sourceMaterial;
  }
  /// <summary>
  /// Repeat calls return at once. Clear runs first, so the body and shadow get their original
  /// materials back before the shared copy is released. The counters drop once per counted mesh,
  /// and the owned meshes and child objects are destroyed.
  /// </summary>
  public void Dispose(){
   if(disposed)return;Clear();disposed=true;if(counted){counted=false;LiveMeshes--;}if(mesh)Object.Destroy(mesh);if(shadowCounted){shadowCounted=false;LiveMeshes--;}if(shadowMesh)Object.Destroy(shadowMesh);if(limbObject)Object.Destroy(limbObject);if(shadowLimbObject)Object.Destroy(shadowLimbObject);Release(shared);shared=null;mesh=null;renderer=null;limbObject=null;shadowRenderer=null;shadowLimbObject=null;shadowMesh=null;
  }
 }
}
