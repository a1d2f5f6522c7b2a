/*
 * Exercises hero walking presentation as a test harness: it sets actor state through
 * MotionSet/MotionGet/MotionTravel, calls UpdateAnimation, asserts results with Check and
 * MotionNear, and writes JSON contact samples to OutDir(). MotionHumanContactChecks005 covers the
 * articulated walk for "lyra" and "codebreaker", and hands off to MotionPaintedHumanBank027 when
 * the hero's sprite set is a painted bank. MotionPaintedBankCatalog027 compares a painted sprite
 * set against fixed per-kind tables and delegates each clip to MotionPaintedClip027. All of these
 * share the hero field and change it in place, so each block resets attack, stagger, velocity and
 * position before the next block relies on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace SeltaVik {
public partial class Game : MonoBehaviour {
 /// <summary>
 /// Runs in a fixed order: phase-versus-distance checks, then per-view walking, support-foot,
 /// moving-attack, stop, hurt and death checks, then a paused appearance toggle, then a Lyra mech
 /// swap, and finally the JSON dump.
 /// </summary>
 void MotionHumanContactChecks005(){
  if(hero.kind!="lyra" && hero.kind!="codebreaker")return;
  // A painted bank skips every articulated check below, because that path asserts that no
  // articulated owner exists.
  if(SpriteLibrary.Get(hero.kind).PaintedHero027For(hero.kind)){MotionPaintedHumanBank027();return;}
  List<object> samples=new List<object>();
  SpriteRenderer body=MotionGet<SpriteRenderer>(hero,"body");SpriteSet originals=SpriteLibrary.Get(hero.kind);
  // Reference length is 128 for lyra or 144 for codebreaker, times baseScale; with baseScale 0.5,
  // lyra gives 64, so the travel on the next lines is 12.8 units.
  float lb=(hero.kind=="lyra"?128f:144f)*MotionGet<float>(hero,"baseScale");
  // Travelling 0.2 of the reference length must move the phase by exactly 0.2, from 0.13 to 0.33;
  // the zero travel after it must leave the phase at 0.33.
  MotionSet(hero,"humanWalkPhase005",(float)0.13m);
  MotionTravel(hero,new Vector2(lb*0.20f,0),0.1f);
  MotionNear(MotionGet<float>(hero,"humanWalkPhase005"),0.13f+0.2f,hero.kind+" articulated cadence follows resolved distance",0.001f);
  MotionTravel(hero,Vector2.zero,0.1f);
  MotionNear(MotionGet<float>(hero,"humanWalkPhase005"),0.33f,hero.kind+" blocked movement cannot skate the articulated cycle",0.001f);
  foreach(string view in Dirs.Names){
   // The angle passed is -index·π/4, so each later name in Dirs.Names turns it a further 45
   // degrees.
   Vector2 forward=V.FromAngle(-Array.IndexOf(Dirs.Names,view)*(float)System.Math.PI/4);
   // Clears action, hurt and recovery state and sets walking velocity at 120 along the facing, so
   // each view starts as plain walking.
   hero.attackAnim=0;hero.stagger=0;MotionSet(hero,"poseRecovery",(float)0.0);MotionSet(hero,"travelVelocity",forward*120f);hero.facing=forward;
   Vector2 left=Vector2.zero,right=Vector2.zero;Color32[] start=null;bool originalLeft=false;
   for(int i=0;i<6;i++){
    // Six samples per view at phase 0.08+i/6 (0.08, 0.247, 0.413, 0.58, 0.747, 0.913); sample 3
    // lies half a cycle after sample 0.
    float phase=0.08f+i/6f;MotionSet(hero,"stridePhase",phase);MotionSet(hero,"humanWalkPhase005",phase);
    // The snapshot is taken before UpdateAnimation so MotionGameplayUnchanged can prove the update
    // changed only presentation.
    Dictionary<string,object> gameplay=MotionGameplaySnapshot();
    // Records the caller's active render target and sRGB write flag so the next check can confirm
    // the update restored both after its GPU work.
    RenderTexture caller=RenderTexture.active;bool callerSRGB=GL.sRGBWrite;
    hero.UpdateAnimation(0);
    Check(RenderTexture.active==caller && GL.sRGBWrite==callerSRGB,hero.kind+" articulation restores caller GPU state "+view+"/"+i);
    HumanWalkPresentation005 human=hero.HumanWalkReview005;
    Check(human!=null && human.Visible,hero.kind+" articulated contact owner is active "+view+"/"+i);
    if(human!=null && human.Visible){
    MotionHumanPixels005(human,hero.kind+" walking pixels "+view+"/"+i,"motion016_"+hero.kind+"_walk_"+view+"_"+i);
    // The surface read at sample 0 is kept and compared with the half-cycle surface at sample 3
    // for arm motion.
    if(i==0)start=MotionReadHumanSurface016(human);
    if(i==3)MotionHumanArmsPixels016(start,MotionReadHumanSurface016(human),hero.kind+" "+view);
    Check(human.LeftStance!=human.RightStance,hero.kind+" alternates one planted and one returning foot "+view+"/"+i);
    // LeftStance picks which foot is planted; the other foot is treated as the swing foot.
    Vector2 stance=human.LeftStance?human.LeftFoot:human.RightFoot,swing=human.LeftStance?human.RightFoot:human.LeftFoot;
    Vector2 stanceGround=human.LeftStance?human.LeftGroundFoot:human.RightGroundFoot,swingGround=human.LeftStance?human.RightGroundFoot:human.LeftGroundFoot;
    MotionNear(stance.y,stanceGround.y,hero.kind+" stance sole follows its floor contact "+view+"/"+i,0.15f);
    // The swing foot's y may exceed its ground y by at most 0.15, and both of its coordinates must
    // be finite.
    Check(swing.y<=swingGround.y+0.15f && !float.IsNaN(swing.x) && !float.IsInfinity(swing.x) && !float.IsNaN(swing.y) && !float.IsInfinity(swing.y),hero.kind+" returning foot stays finite and above ground "+view+"/"+i);
    MotionNear(hero.VisualFootHeight,0f,hero.kind+" actual composite sole is grounded "+view+"/"+i,0.15f);
    Check(body.sprite==human.Visual && !body.flipX,hero.kind+" one complete articulated visual "+view+"/"+i);
    // The separate legs renderer must be absent or disabled, or the legs would be drawn both there
    // and in the composite.
    SpriteRenderer oldLegs=MotionGet<SpriteRenderer>(hero,"legs");Check(oldLegs==null || !oldLegs.enabled,hero.kind+" old painted legs are not drawn twice "+view+"/"+i);
    MaterialPropertyBlock block=new MaterialPropertyBlock();body.GetPropertyBlock(block);
    Check(block.GetTexture(Shader.PropertyToID("_MainTex"))==human.Surface,hero.kind+" body uses the actual GPU walking surface "+view+"/"+i);
    // TryInventoryFigure017 is given the same property block, and its figure must use the walking
    // surface at the pixel size of the visual's rect.
    InventoryFigureFrame017 figure;Check(hero.TryInventoryFigure017(block,out figure) && figure.OwnedSurface && figure.Texture==human.Surface && figure.Pixels==human.Visual.rect.size,hero.kind+" inventory opened midwalk retains the complete owned figure "+view+"/"+i);
    // FullFrame is non-public, so it is read through reflection.
    Sprite fullFrame=(Sprite)typeof(Actor).GetProperty("FullFrame",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(hero,null);
    // Expected frame index is floor(phase·frameCount), clamped; with 6 frames at phase 0.58 this
    // is floor(3.48)=3.
    Clip original=originals.Get("walk",view);Check(fullFrame==original.frames[Mathf.Clamp(Mathf.FloorToInt(phase*original.frames.Length),0,original.frames.Length-1)],hero.kind+" original walking frame remains authoritative for sockets "+view+"/"+i);
    MotionGameplayUnchanged(gameplay,hero.kind+" articulation only "+view+"/"+i);
    if(i==0){left=human.LeftFoot;right=human.RightFoot;originalLeft=human.LeftStance;}
    // At the half-cycle sample the planted foot must have switched, and each foot must be more
    // than 4 units from where it was at sample 0.
    if(i==3){Check(human.LeftStance!=originalLeft,hero.kind+" opposite foot takes stance on the second half cycle "+view);Check(Vector2.Distance(human.LeftFoot,left)>4 && Vector2.Distance(human.RightFoot,right)>4,hero.kind+" both feet take substantial opposing steps "+view);}
    samples.Add(new Dictionary<string,object>{{"view",view},{"phase",phase},{"left_x",human.LeftFoot.x},{"left_y",human.LeftFoot.y},{"right_x",human.RightFoot.x},{"right_y",human.RightFoot.y},{"left_ground_x",human.LeftGroundFoot.x},{"left_ground_y",human.LeftGroundFoot.y},{"right_ground_x",human.RightGroundFoot.x},{"right_ground_y",human.RightGroundFoot.y},{"left_stance",human.LeftStance},{"right_stance",human.RightStance}});
    }
   }
   // Phase 0.08 is the same phase as sample 0; the check below requires the left foot to be
   // planted there.
   Vector2 position=hero.Position;MotionSet(hero,"humanWalkPhase005",(float)0.08m);hero.UpdateAnimation(0);
   // The same fixed offsets are applied before and after the move, so only the body transform and
   // the reported ground foot can change the result.
   HumanWalkPresentation005 contactFixture=hero.HumanWalkReview005;Vector3 worldReference=body.transform.TransformPoint(new Vector3(contactFixture.LeftGroundFoot.x-128f,232f-contactFixture.LeftGroundFoot.y,0
   ));
   // Moves the position and applies the matching travel of one tenth of the reference length; the
   // planted foot read from the same presentation object must stay within 0.15 world units.
   Vector2 step=forward*(lb*0.1f);hero.Position=position+step;MotionTravel(hero,step,0.1f);hero.UpdateAnimation(0);
   Vector3 moved=body.transform.TransformPoint(new Vector3(contactFixture.LeftGroundFoot.x-128f,232f-contactFixture.LeftGroundFoot.y,0));
   Check(contactFixture.LeftStance && Vector2.Distance(worldReference,moved)<0.15f,hero.kind+" support foot stays at the same world floor point during resolved travel "+view);
   // Puts the hero back at the saved position and restores walking velocity before the
   // moving-attack checks.
   hero.Position=position;MotionSet(hero,"travelVelocity",forward*120f);
   hero.BeginAttack(forward,0.40f,0.12f,false);
   for(int i=0;i<4;i++){
    // Four action samples with attackAnim 0.38, 0.29, 0.20, 0.11 and phases 0.1, 0.35, 0.6, 0.85.
    hero.attackAnim=0.38f-i*0.09f;MotionSet(hero,"stridePhase",0.1f+i*0.25f);MotionSet(hero,"humanWalkPhase005",0.1f+i*0.25f);
    Dictionary<string,object> gameplay=MotionGameplaySnapshot();hero.UpdateAnimation(0);
    Check(hero.HumanWalkReview005!=null && hero.HumanWalkReview005.Visible,hero.kind+" articulated legs remain active through moving action "+view+"/"+i);
    // Only the second action sample gets an output name; the others pass null.
    MotionHumanPixels005(hero.HumanWalkReview005,hero.kind+" moving action pixels "+view+"/"+i,i==1 ? "motion005_"+hero.kind+"_action_"+view : null);
    Sprite fullFrame=(Sprite)typeof(Actor).GetProperty("FullFrame",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(hero,null);
    // The socket frame must belong to this view's attack clip, even though the legs are
    // articulated.
    Check(fullFrame!=null && fullFrame.texture==originals.Get("attack",view).frames[0].texture && Array.IndexOf(originals.Get("attack",view).frames,fullFrame)>=0,hero.kind+" moving action retains its original attack frame for sockets "+view+"/"+i);
    MotionGameplayUnchanged(gameplay,hero.kind+" moving-action articulation "+view+"/"+i);
   }
   // Stopping means no attack, no recovery and zero velocity; the owner must remain but be hidden
   // and no longer supply the body sprite.
   hero.attackAnim=0;MotionSet(hero,"poseRecovery",(float)0.0);MotionSet(hero,"travelVelocity",Vector2.zero);hero.UpdateAnimation(0);
   HumanWalkPresentation005 restored = hero.HumanWalkReview005;Check(restored!=null && !restored.Visible && body.sprite!=restored.Visual,hero.kind+" stopping restores the original idle presentation "+view);
   MaterialPropertyBlock restoredBlock=new MaterialPropertyBlock();body.GetPropertyBlock(restoredBlock);
   Check(restored==null || restoredBlock.GetTexture(Shader.PropertyToID("_MainTex"))!=restored.Surface,hero.kind+" stopping releases the walking texture binding "+view);
   // Two passes, hurt then death; each first walks alive so the walk owner is active before the
   // transition is applied.
   foreach(bool dead in new[]{false,true})
   {
    hero.stagger=0;hero.dead=false;MotionSet(hero,"travelVelocity",forward*120f);hero.UpdateAnimation(0);
    // Hurt is an alive hero with stagger 0.1; death sets dead with stagger 0.
    hero.dead=dead;hero.stagger=dead ? 0 : 0.1f;hero.UpdateAnimation(0);
    Check(hero.HumanWalkReview005!=null && !hero.HumanWalkReview005.Visible,hero.kind+" "+(dead ? "death" : "hurt")+" releases walking ownership "+view);
    foreach(string part in new[]{"body","readability","castShadow"})
    {
     // Renderers that this hero does not have are skipped.
     SpriteRenderer rendered=MotionGet<SpriteRenderer>(hero,part);if(rendered==null)continue;
     MaterialPropertyBlock block=new MaterialPropertyBlock();rendered.GetPropertyBlock(block);
     Check(block.GetTexture(Shader.PropertyToID("_MainTex"))!=hero.HumanWalkReview005.Surface,hero.kind+" "+(dead ? "death" : "hurt")+" restores "+part+" texture "+view);
    }
   }
   // Resets life and stagger so the next view starts walking.
   hero.dead=false;hero.stagger=0;
  }
  // After the per-view loop, walking to the right must leave the articulated owner active.
  MotionSet(hero,"travelVelocity",Vector2.right*120f);hero.UpdateAnimation(0);
  HumanWalkPresentation005 activeFixture=hero.HumanWalkReview005;
  bool originalDefault=hero.EquipmentAppearanceDefault001;
  Check(activeFixture!=null && activeFixture.Visible,hero.kind+" paused appearance test starts on an owned walk");
  // The appearance is toggled with no UpdateAnimation in between; the owner must hide itself at
  // once, and the inventory figure must still be available from an empty property block.
  hero.SetEquipmentDefaultAppearance001(!originalDefault);
  InventoryFigureFrame017 staleFigure;Check(activeFixture!=null && !activeFixture.Visible && hero.TryInventoryFigure017(new MaterialPropertyBlock(),out staleFigure),hero.kind+" paused default-look event releases stale walk ownership and retains inventory figure");
  hero.SetEquipmentDefaultAppearance001(originalDefault);
  // Restoring the original appearance and updating once must bring walking back.
  hero.UpdateAnimation(0);HumanWalkPresentation005 resumedFixture=hero.HumanWalkReview005;Check(resumedFixture!=null && resumedFixture.Visible,hero.kind+" walking resumes after paused appearance change");
  if(hero.kind=="lyra"){
   // The surface is captured before the swap so it can be tested after its owner is gone.
   RenderTexture humanSurface=hero.HumanWalkReview005.Surface;
   // SwapSprites is non-public and is invoked by reflection with the mech set and its scale while
   // mechTime is 1.
   hero.mechTime=1f;SpriteSet mech=SpriteLibrary.Get("lyra_mech");typeof(Actor).GetMethod("SwapSprites",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(hero,new object[]{mech,mech.scale});
   // After the swap the owner must be null, and the old surface must be null or no longer created
   // on the GPU.
   Check(hero.HumanWalkReview005==null && (humanSurface==null || !humanSurface.IsCreated()),"Lyra mech swap disposes the human GPU owner and preserves transformed art");
   MaterialPropertyBlock block=new MaterialPropertyBlock();body.GetPropertyBlock(block);
   Check(block.GetTexture(Shader.PropertyToID("_MainTex"))==body.sprite.texture,"Lyra mech swap binds its fresh source atlas rather than the old human texture");
   // Swapping back with mechTime 0 must build a new visible owner.
   hero.mechTime=0f;typeof(Actor).GetMethod("SwapSprites",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(hero,new object[]{originals,originals.scale});
   Check(hero.HumanWalkReview005!=null && hero.HumanWalkReview005.Visible,"Lyra human return constructs a fresh healthy walking owner");
  }
  // One file per hero kind; its scope string states that visual quality is not judged here.
  File.WriteAllText(Path.Combine(OutDir(),"walking_contacts005_"+hero.kind+".json"),Json.Write(new Dictionary<string,object>{{"hero",hero.kind},{"contact_samples",samples},{"scope","Actual production owner, sole positions, bindings and gameplay invariance; visual quality requires rendered motion review."}}));
 }
 /// <summary>
 /// Each kind has four parallel tables: state names, alias strings, expected fps and expected
 /// contact value. An alias string gives, for each frame slot, the index of its first identical
 /// painting, as built by MotionPaintedClip027.
 /// </summary>
 void MotionPaintedBankCatalog027(string kind,SpriteSet bank){
  Check(bank.PaintedHero027For(kind),kind+" painted bank identity is hero_art027/"+kind);
  string[] states;string[] aliases;float[] fpsClaim;int[] contacts;
  switch(kind){
   case "seltavik":states=new[]{"idle","walk","attack","rapid_fire","hurt","death","moving_attack0","moving_attack1","moving_attack2","moving_attack3"};
    aliases=new[]{"0","0,1,2,3","0,1,2,3,4","0,1,2,3","0","0,1","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4"};
    fpsClaim=new[]{8f,9f,12f,12f,8f,8f,12f,12f,12f,12f};contacts=new[]{0,0,2,2,0,0,2,2,2,2};break;
   case "angela":states=new[]{"idle","walk","attack","hurt","death"};
    aliases=new[]{"0","0,1,2,3,4,5,6,7","0,0,1,1,1","0","0"};
    fpsClaim=new[]{6f,14.8f,24f,6f,6f};contacts=new[]{-1,3,2,-1,-1};break;
   case "lyra":states=new[]{"idle","walk","attack","cast","deploy","dash","hurt","death"};
    aliases=new[]{"0","0,1,2,3,4,5","0,1,2,3,4,5","0","0","0","0","0"};
    fpsClaim=new[]{2f,12f,12f,10f,10f,10f,10f,6f};contacts=new[]{-1,-1,-1,-1,-1,-1,-1,-1};break;
   // lyra_mech accepts two contracts, chosen by whether walk_S exists with 8 frames.
   case "lyra_mech":
    Clip clip;
    if(bank.TryGetExact("walk","S",out clip) && clip.frames.Length==8){
    states=new[]{"idle","walk","attack","hurt","death"};aliases=new[]{"0,1","0,1,2,3,4,5,6,7","0,1,2,3","0","0,1"};
    fpsClaim=new[]{2f,10f,10f,7f,7f};contacts=new[]{-1,-1,1,-1,-1};break;}
    states=new[]{"idle","walk","attack","hurt","death"};aliases=new[]{"0,1","0,1,2,3,4,5","0,1","0","0,1"};
    fpsClaim=new[]{2f,8f,7f,7f,7f};contacts=new[]{-1,-1,-1,-1,-1};break;
   case "codebreaker":
    // codebreaker uses the larger contract only when moving_attack0_S is present.
    if(bank.Has("moving_attack0_S")){
    states=new[]{"idle","walk","combo","parry","death","attack","hurt","moving_attack0","moving_attack2","moving_attack4","moving_attack6"};
    aliases=new[]{"0","0,1,2,3,4,5,6,7","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4,5,6,7","0","0,1,2,3,4,5,6,7","0,1,2,3,4,5,6,7","0,1,2,3,4,5,6,7","0,1,2,3,4,5,6,7"};
    fpsClaim=new[]{6f,14.8f,7f,7f,7f,24f,6f,24f,24f,24f,24f};contacts=new[]{-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1};break;}
    states=new[]{"idle","walk","combo","parry","death","attack","hurt"};
    aliases=new[]{"0","0,1,2,3,4,5,6,7","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4","0,1,2,3,4,5,6,7","0"};
    fpsClaim=new[]{6f,14.8f,7f,7f,7f,24f,6f};contacts=new[]{-1,-1,-1,-1,-1,-1,-1};break;
   // An unknown kind fails one check and returns before any clip is inspected.
   default:Check(false,kind+" painted bank has no reviewed fixture contract");return;
  }
  // Exactly eight clips per state are required; seltavik's 10 states mean 80 clips.
  bool exactCatalog=bank.clips.Count==states.Length*8;Check(exactCatalog,kind+" painted bank has exactly "+(states.Length*8)+" clips actual="+bank.clips.Count);
  foreach(string dir in Dirs.Names)
   for(int i=0;i<states.Length;i++)MotionPaintedClip027(bank,kind,states[i]+"_"+dir,aliases[i],fpsClaim[i],states[i]=="idle" || states[i]=="walk",contacts[i]);
  foreach(string dir in Dirs.Names){
   // The cross-clip identities are checked only when both attack and rapid_fire exist for this
   // direction.
   if(kind=="seltavik" && bank.clips.ContainsKey("attack_"+dir) && bank.clips.ContainsKey("rapid_fire_"+dir)){
    Sprite[] idle=bank.clips["idle_"+dir].frames,walk=bank.clips["walk_"+dir].frames,attack=bank.clips["attack_"+dir].frames,rapid=bank.clips["rapid_fire_"+dir].frames;
    // The fifth attack frame must be the idle painting, so the attack recovers into idle.
    Check(attack.Length==5 && idle.Length==1 && SpriteSet.SamePaintedFrame(attack[4],idle[0]),"Nightfire attack recovery slot is the idle painting "+dir);
    for(int i=0;i<4 && i<rapid.Length && i<attack.Length;i++)Check(SpriteSet.SamePaintedFrame(rapid[i],attack[i]),"Nightfire rapid_fire slot "+i+" keeps draw"+i+" "+dir);
    for(int i=0;i<4 && i<walk.Length;i++)
     {
      Clip movingAttack;
      // Each moving_attackN must have five frames, and its last frame must be walk frame N, so it
      // returns to the matching walk phase.
      Check(bank.clips.TryGetValue("moving_attack"+i+"_"+dir,out movingAttack) && movingAttack.frames.Length==5 && SpriteSet.SamePaintedFrame(movingAttack.frames[4],walk[i]),"Nightfire moving_attack"+i+" recovers into walk phase "+i+" "+dir);
     }
   } else {
    Clip attack;
    // For angela with a five-frame attack, single-frame idle, hurt and death must all reuse the
    // last attack frame.
    if(kind=="angela" && bank.clips.TryGetValue("attack_"+dir,out attack) && attack.frames.Length==5)
     foreach(string state in new[]{"idle","hurt","death"})
     {
      Clip visible;Check(bank.clips.TryGetValue(state+"_"+dir,out visible) && visible.frames.Length==1 && SpriteSet.SamePaintedFrame(visible.frames[0],attack.frames[4]),"Lightstorm "+state+" keeps the settled cast painting "+dir);
     }
   }
  }
  int expected=0,actual=0;bool glowRects=true;
  foreach(Clip clip in bank.clips.Values)
   foreach(Sprite source in clip.frames)
   {
    actual++;Sprite glow=bank.Emissive(source);
    // A glow frame must match its source's rect and pixels per unit, with pivot within 0.01.
    if(glow!=null){expected++;glowRects=glowRects && glow.rect==source.rect && Vector2.Distance(glow.pivot,source.pivot)<0.01f && glow.pixelsPerUnit==source.pixelsPerUnit;}
   }
  bool mechGlow=kind=="lyra_mech" && SpriteLibrary.MechEmissive3302(bank);
  // When MechEmissive3302 holds for lyra_mech, every frame needs a matching glow; in every other
  // case the emissive map must be empty.
  Check(mechGlow ? expected==actual && glowRects : bank.emissive.Count==0,kind+" painted glow "+(mechGlow ? "pairs every frame on its exact rectangle" : "is absent")+" paired="+expected+"/"+actual);
 }
 /// <summary>
 /// Passes when the clip exists, its frames are non-null at 2 pixels per unit, its alias string
 /// matches, and fps, loop and contact are equal; on failure the message reports the actual values
 /// or "missing".
 /// </summary>
 void MotionPaintedClip027(SpriteSet bank,string kind,string key,string aliases,float fps,bool loop,int contact){
  bool exists=bank.clips.TryGetValue(key,out Clip value) && value!=null && value.frames!=null;
  bool nonNull=exists,uiScale=exists;List<string> map=new List<string>();List<Sprite> distinct=new List<Sprite>();
  for(int i=0;exists && i<value.frames.Length;i++)
  {
   // These flags only stay true if every frame passes.
   Sprite frame=value.frames[i];nonNull&=frame!=null;uiScale&=frame!=null && frame.pixelsPerUnit==2f;
   // Linear search for an earlier frame with the same painting; frames A,A,B,B,B give "0,0,1,1,1".
   int found=-1;for(int j=0;j<distinct.Count && found<0;j++)if(SpriteSet.SamePaintedFrame(distinct[j],frame))found=j;
   // A new painting gets the next index, so indices appear in first-seen order.
   if(found<0){found=distinct.Count;distinct.Add(frame);}
   map.Add(found.ToString(CultureInfo.InvariantCulture));
  }
  string actual=string.Join(",",map);
  Check(exists && nonNull && uiScale && actual==aliases && value.fps==fps && value.loop==loop && value.contact==contact,kind+" painted "+key+" aliases "+aliases+" fps "+fps.ToString(CultureInfo.InvariantCulture)+" loop "+loop+" contact "+contact+"; actual "+(exists ? actual+" fps "+value.fps.ToString(CultureInfo.InvariantCulture)+" loop "+value.loop+" contact "+value.contact+" ppu2 "+uiScale : "missing"));
 }
 void MotionPaintedHumanBank027(){
  SpriteRenderer body=MotionGet<SpriteRenderer>(hero,"body");SpriteSet bank=SpriteLibrary.Get(hero.kind);List<object> samples=new List<object>();
  // Painted banks must not create the articulated walk or gear owners.
  Check(hero.HumanWalkReview005==null,hero.kind+" painted bank has no legacy HumanWalk005 owner");
  Check(MotionGet<HumanGearOwner005>(hero,"humanGear005")==null,hero.kind+" painted bank has no legacy HumanGear005 owner");
  float stride=MotionGet<float>(hero,"strideLength");
  foreach(string dir in Dirs.Names){
   Vector2 forward=V.FromAngle(-Array.IndexOf(Dirs.Names,dir)*(float)System.Math.PI/4);
   hero.attackAnim=0;hero.stagger=0;MotionSet(hero,"poseRecovery",(float)0.0);MotionSet(hero,"travelVelocity",forward*120f);hero.facing=forward;
   Clip clip=bank.Get("walk",dir);
   for(int i=0;i<clip.frames.Length;i++){
    // Phase is reset to 0, then travel is set so the phase should land at the centre of frame i's
    // bin; with 8 frames, i=2 gives 2.5/8=0.3125.
    MotionSet(hero,"stridePhase",(float)0.0);MotionTravel(hero,forward*(stride*(i+0.5f)/(float)clip.frames.Length),0.1f);
    MotionNear(MotionGet<float>(hero,"stridePhase"),(i+0.5f)/(float)clip.frames.Length,hero.kind+" painted gait phase follows resolved distance "+dir+"/"+i,0.001f);
    Dictionary<string,object> gameplay=MotionGameplaySnapshot();hero.UpdateAnimation(0);
    Sprite fullFrame=(Sprite)typeof(Actor).GetProperty("FullFrame",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(hero,null);
    // The distance-driven phase must choose frame i for both the socket frame and the visible body
    // sprite, with no separate legs sprite.
    Check(hero.HumanWalkReview005==null && fullFrame==clip.frames[i] && body.sprite==clip.frames[i] && MotionGet<Sprite>(hero,"legsSprite")==null,hero.kind+" distance-driven painted walk phase "+i+" is the visible and socket frame "+dir);
    MotionOneVisiblePose(hero,hero.kind+" painted walk "+dir+"/"+i);
    MotionGameplayUnchanged(gameplay,hero.kind+" painted walk sampling "+dir+"/"+i);
    // Records rect, pivot and pixels per unit; sole contact is labelled as unmeasured.
    if(fullFrame!=null)samples.Add(new Dictionary<string,object>{{"view",dir},{"phase",(i+0.5f)/(float)clip.frames.Length},{"painted_phase",i},{"rect",new List<object>{fullFrame.rect.x,fullFrame.rect.y,fullFrame.rect.width,fullFrame.rect.height}},{"pivot",new List<object>{fullFrame.pivot.x,fullFrame.pivot.y}},{"ppu",fullFrame.pixelsPerUnit},{"sole_contact","source-art registration only; not measured"}});
   }
   // Stops the hero after each direction so the next one starts from rest.
   MotionSet(hero,"travelVelocity",Vector2.zero);hero.UpdateAnimation(0);
  }
  // Uses the same file name as the articulated path, so each hero kind writes one file whichever
  // path it takes.
  File.WriteAllText(Path.Combine(OutDir(),"walking_contacts005_"+hero.kind+".json"),Json.Write(new Dictionary<string,object>{{"hero",hero.kind},{"contact_samples",samples},{"painted_hero_bank",bank.paintedHeroBank027},{"scope","Painted bank: actual production frame selection, socket frame and gameplay invariance only. Pivots are source-art registration; no sole contact is measured. Visual quality requires rendered motion review."}}));
 }
}
}
