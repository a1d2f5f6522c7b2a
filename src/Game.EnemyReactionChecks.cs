/*
 * Runs in-game checks of enemy movement and reaction against the live world, using real Foe.Tick,
 * ResolveStep and TakeDamage calls rather than simulated ones. Each probe builds its own fixture:
 * it blocks cells, moves the hero, or sets foe fields through the EnemySet015/EnemyField015
 * helpers. It then reports each expectation through Check or EnemyNear015 and appends per-step
 * dictionaries to enemyMotionRows015. Every probe restores what it changed in a finally block, so
 * a failed check or early return leaves the world, hero and preferences as they were.
 * EnemyWorldOrigin015 uses EnemyWorldVisibility015 to pick a start point where the actor's
 * rendered body and feet are actually visible on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
         /// <summary>
         /// Drives an actor straight into a temporary wall and requires three things: every
         /// approach tick stays clear and on its own side, the gait phase advances only by distance
         /// actually moved, and once stopped the actor stays put and settles to idle.
         /// </summary>
         private void EnemyBlockedTravel015(EnemyMotionProbeFoe015 actor,string kind,Vector2 origin){
           // The wall is the column one cell east of the origin's cell; it must start walkable so
           // that blocking it creates the obstacle.
           var cell=Iso.Cell(origin);var wall=new Vector2Int(cell.x+1,cell.y);
           if(!world.WalkableCell(wall.x,wall.y)){Check(false,"Enemy015 private blocked fixture has a floor neighbour: "+kind);return;}
           var blocked=new List<Vector2Int>();
           // Blocks up to nine cells (dy -4..4) so the body cannot slip round the ends; only cells
           // that were walkable are recorded, so Unblock in finally undoes exactly what was added.
           for(int d=-4;d<=4;d++){
             var c=new Vector2Int(wall.x,wall.y+d);
             if(world.WalkableCell(c.x,c.y)){blocked.Add(c);world.BlockCell(Iso.World(c));}
           }
           try{
             Vector2 wall0=Iso.World(wall);
             // The tangent runs along the wall column; the normal is flipped so it points from the
             // origin toward the wall, making normal*8 a step into it.
             Vector2 tangent=(Iso.World(wall.x,wall.y+1)-wall0).normalized;
             Vector2 normal=new Vector2(-tangent.y,tangent.x);
             if(Vector2.Dot(normal,wall0-origin)<0f)normal=-normal;
             // Starts radius+64 back from the wall centre on the origin side, snapped to the
             // nearest walkable point that fits the body.
             Vector2 from=world.NearestWalkable(wall0-normal*(actor.radius+64f),actor.radius);
             Check(world.BodyClear(from,actor.radius),"Enemy015 wall fixture starts with a valid full enemy footprint: "+kind);
             Check(Vector2.Dot(from-wall0,normal)<0f&&!world.CanTraverse(from,wall0+normal*(actor.radius+64f),actor.radius),
               "Enemy015 actual continuous solid wall blocks its perpendicular crossing: "+kind);
             actor.ResetPose(from,normal,.19f);
             bool collided=false;
             // At most 32 steps of 8 units; the first tick whose resolved move is under .01 counts
             // as the collision sample.
             for(int i=0;i<32;i++){
               var old=actor.Position;float oldPhase=actor.Phase;
               var resolved=actor.ResolveStep(normal*8f,.08f);
               Check(world.BodyClear(actor.Position,actor.radius)&&world.CanTraverse(old,actor.Position,actor.radius)&&Iso.Cell(actor.Position).x<wall.x,
                 "Enemy015 every perpendicular wall approach tick preserves the actual swept footprint/source side: "+kind+"/"+i);
               // The expected phase wraps into [0,1): for example, with Cycle 80, oldPhase .95 and
               // an 8-unit move, .95+.1=1.05 wraps to .05.
               EnemyNear015(actor.Phase,Mathf.Repeat(oldPhase+resolved.magnitude/actor.Cycle,1f),
                 kind+" wall approach gait advances only by actual resolved travel",.001f);
               enemyMotionRows015.Add(new Dictionary<string,object>{{"kind",kind},
                 {"scenario","ACTUAL_WORLD_MOVE_PERPENDICULAR_WALL_APPROACH"},{"step",i},
                 {"wall_normal_x",normal.x},{"wall_normal_y",normal.y},
                 {"resolved_delta_x",resolved.x},{"resolved_delta_y",resolved.y},
                 {"phase_before",oldPhase},{"phase_after",actor.Phase},
                 {"world_x",actor.Position.x},{"world_y",actor.Position.y},{"manual_collision_test",false}});
               if(resolved.magnitude<.01f){collided=true;break;}
             }
             Check(collided,"Enemy015 perpendicular approach reaches a genuine blocked World.Move sample: "+kind);
             if(!collided)return;
             // Later requests are compared against this frozen phase and position; any drift over
             // .01 units or .001 phase fails.
             float frozen=actor.Phase;var point=actor.Position;
             for(int i=0;i<8;i++){
               var resolved=actor.ResolveStep(normal*8f,.08f);
               Check(world.BodyClear(actor.Position,actor.radius)&&world.CanTraverse(point,actor.Position,actor.radius),
                 "Enemy015 each blocked request keeps the actual footprint and segment clear: "+kind+"/"+i);
               Check(resolved.magnitude<.01f&&Vector2.Distance(actor.Position,point)<.01f,
                 "Enemy015 actual solid cell blocks requested enemy movement: "+kind+"/"+i);
               EnemyNear015(actor.Phase,frozen,kind+" blocked enemy has no gait advance",.001f);
               Check(!actor.WalkingPose&&actor.Travel.magnitude<.13f,
                 "Enemy015 blocked request settles to idle rather than hovering walk: "+kind);
             }
             Check(world.BodyClear(actor.Position,actor.radius),
               "Enemy015 blocked enemy footprint remains outside wall: "+kind);
           }finally{world.Unblock(blocked);}
         }
         /// <summary>
         /// Runs one real chase tick with chill 0 and again with chill 2, then requires the chilled
         /// travel to be 55% of the unchilled travel, within .002.
         /// </summary>
         private void EnemyActualChill015(string kind,Vector2 origin){
           var actor=EnemyCreate015(kind);if(actor==null)return;
           var oldHero=hero.Position;
           try{
             // Bosses, mini-bosses and stationary foes return here, but the finally block still
             // restores the hero and destroys the actor.
             if(actor.boss||GameData.IsMiniBoss(actor.kind)||actor.moveSpeed<=0f)return;
             // Target distance is reach+140 clamped to 300..900; a reach of 100 gives 240, raised
             // to 300.
             float chase=Mathf.Clamp(actor.profile.reach+140f,300f,900f);bool roomy=false;
             // Scans every third cell, keeping six cells clear of the map edges, for the first
             // spot with a clear body and a clear rightward route wide enough for the larger of
             // the two radii.
             for(int y=6;y<world.depth-6&&!roomy;y+=3)for(int x=6;x<world.width-6;x+=3){
               var c=Iso.World(x,y);
               if(world.BodyClear(c,actor.radius)&&world.CanTraverse(c,c+Vector2.right*chase,Mathf.Max(hero.radius,actor.radius))){origin=c;roomy=true;break;}
             }
             Check(roomy&&world.CanTraverse(origin,origin+Vector2.right*chase,Mathf.Max(hero.radius,actor.radius)),
               "Enemy015 actual chase/chill fixture has a clear target route: "+kind);
             hero.Position=origin+Vector2.right*chase;
             var moved=new float[2];var phase=new float[2];
             for(int i=0;i<2;i++){
               // The pose resets before each run, so both runs start from the same point and phase
               // .1.
               actor.ResetPose(origin,Vector2.right,.1f);actor.chill=i==1?2:0;
               // Large timer values and an emptied path are set before the tick so that it runs as
               // a chase toward navigationGoal.
               actor.state=FoeState.Chase;EnemySet015(actor,typeof(Foe),"timer",100f);
               EnemySet015(actor,typeof(Foe),"navigationTimer",100f);EnemySet015(actor,typeof(Foe),"navigationGoal",hero.Position);
               EnemyField015<List<Vector2>>(actor,typeof(Foe),"path").Clear();
               // The phase gain is taken without wrapping, so the check below assumes one .04 s
               // tick moves less than (1-.1)*Cycle.
               actor.Tick(.04f);moved[i]=Vector2.Distance(origin,actor.Position);phase[i]=actor.Phase-.1f;
               Check(moved[i]>0f&&world.BodyClear(actor.Position,actor.radius),
                 "Enemy015 actual Foe.Tick chase resolves movement: chill="+i);
               EnemyNear015(phase[i],moved[i]/actor.Cycle,
                 "actual Foe.Tick cadence uses resolved distance: chill="+i,.0001f);
               if(EnemyLocomotion015.IsOwned(actor.Bank))EnemyQuietBody015(actor,"actual Foe.Tick chill="+i);
             }
             EnemyNear015(moved[1]/moved[0],.55f,"actual ordinary-enemy chill slows travel and gait together",.002f);
             enemyMotionChill015++;
           }finally{hero.Position=oldHero;UnityEngine.Object.Destroy(actor.gameObject);}
         }
         /// <summary>
         /// Hits a chasing actor with real damage while hitstop is on, and checks knockback ticks
         /// in two phases. During hitstop the walk mesh is frozen and only slides with knockback;
         /// afterwards the hurt frames are restored. It then checks that chase gait resumes.
         /// </summary>
         private void EnemyActualReaction015(string kind,Vector2 origin){
           var actor=EnemyCreate015(kind);if(actor==null)return;
           // Prefs.hitstop is forced to 1 below and restored in finally.
           var oldHero=hero.Position;float oldHitstop=Prefs.hitstop;
           try{
             if(actor.boss||GameData.IsMiniBoss(actor.kind)||actor.moveSpeed<=0f)return;
             float chase=Mathf.Clamp(actor.profile.reach+140f,300f,900f);bool roomy=false;
             for(int y=6;y<world.depth-6&&!roomy;y+=3) for(int x=6;x<world.width-6;x+=3){
               var c=Iso.World(x,y);if(world.BodyClear(c,actor.radius)&&world.CanTraverse(c,c+Vector2.right*chase,Mathf.Max(hero.radius,actor.radius))){origin=c;roomy=true;break;}
             }
             Check(roomy,"Enemy015 actual hitstop/knockback fixture has a clear footprint route: "+kind);
             if(!roomy)return;
             hero.Position=origin+Vector2.right*chase;actor.ResetPose(origin,Vector2.right,.12f);
             actor.state=FoeState.Chase;EnemySet015(actor,typeof(Foe),"timer",100f);EnemySet015(actor,typeof(Foe),"navigationTimer",100f);
             EnemySet015(actor,typeof(Foe),"navigationGoal",hero.Position);EnemyField015<List<Vector2>>(actor,typeof(Foe),"path").Clear();
             actor.Tick(.02f);
             Check(EnemyReview015<bool>(actor,"EnemyWalkVisible015"),"Enemy015 actual chase owns its visible mesh before a real hit: "+kind);
             float oldHp=actor.hp;Prefs.hitstop=1f;
             // The hit comes from 50 units west of the actor, with the third argument set to true.
             actor.TakeDamage(1f,actor.Position-Vector2.right*50f,true,"physical");
             Check(actor.hp<oldHp&&!actor.dead&&actor.impactPause>0f&&actor.stagger>0f&&actor.knock.magnitude>0f,
               "Enemy015 real TakeDamage creates hitstop, stagger and knockback: "+kind);
             int frozenSamples=0,originalSamples=0;
             // Eight .004 s ticks are short enough that some samples start inside impactPause and
             // some after it; the check after the loop requires both kinds.
             for(int i=0;i<8;i++){
               var oldPoint=actor.Position;float oldPhase=actor.Phase;float oldPause=actor.impactPause;
               bool oldWalkVisible=EnemyReview015<bool>(actor,"EnemyWalkVisible015");Sprite oldSprite=actor.Body.sprite;
               Vector2 oldSupportLocal=oldWalkVisible?EnemyReview015<Vector2>(actor,"EnemyWalkSupportLocal015"):Vector2.zero;
               // The support point is recorded in world space before the tick, so any movement of
               // the frozen mesh can be compared with the body's actual displacement.
               Vector3 oldSupportWorld=actor.Body.transform.TransformPoint(oldSupportLocal);
               actor.Tick(.004f);Vector2 resolved=actor.Position-oldPoint;
               Check(world.BodyClear(actor.Position,actor.radius)&&world.CanTraverse(oldPoint,actor.Position,actor.radius),
                 "Enemy015 actual reaction remains outside solid footprints: "+kind+"/"+i);
               EnemyNear015(actor.Phase,Mathf.Repeat(oldPhase+resolved.magnitude/actor.Cycle,1f),
                 "actual reaction clock follows swept knockback distance "+kind+"/"+i,.0001f);
               Check(resolved.magnitude>0f,"Enemy015 real Foe.Tick resolves the knockback interval: "+kind+"/"+i);
               bool walkVisible=EnemyReview015<bool>(actor,"EnemyWalkVisible015");
               Vector2 walkLocal=walkVisible?EnemyReview015<Vector2>(actor,"EnemyWalkSupportLocal015"):Vector2.zero;
               Vector2 supportSlide=Vector2.zero;
               // Samples are classed by the pause before the tick, since a tick that ends the
               // pause still began frozen.
               if(oldPause>0f){
                 frozenSamples++;
                 // The cast to object makes this a reference comparison of sprites, not Unity's
                 // overloaded equality.
                 Check(walkVisible&&(object)oldSprite==actor.Body.sprite&&Vector2.Distance(walkLocal,oldSupportLocal)<.0001f,
                   "Enemy015 existing hitstop freezes the actual sampled mesh/frame: "+kind+"/"+i);
                 // While frozen, the support point may move only by the resolved knockback: its
                 // world shift must equal the body's displacement within .0002.
                 supportSlide=(Vector2)(actor.Body.transform.TransformPoint(walkLocal)-oldSupportWorld);
                 EnemyNear015(Vector2.Distance(supportSlide,resolved),0,
                   "hitstop support slides only by actual knockback "+kind+"/"+i,.0002f);
                 EnemyQuietBody015(actor,"hitstop "+kind+"/"+i);
               }else{
                 originalSamples++;
                 // The facing is the text after the last underscore of AnimDebug's first
                 // space-separated token; a token such as "x_NE" gives "NE", which selects the
                 // hurt frame set.
                 var cls=actor.AnimDebug.Split(' ')[0];
                 var dir=cls.Substring(cls.LastIndexOf('_')+1);
                 Check(!walkVisible&&actor.Body.enabled&&Array.IndexOf(actor.Bank.Get("hurt",dir).frames,actor.Body.sprite)>=0,
                   "Enemy015 hitstop exit restores original hurt body/material: "+kind+"/"+i);
               }
               var row=EnemyRenderedPose015(actor,kind,"reaction_E",i,0,walkLocal,false,null);
               row["kind"]=kind;row["state"]=oldPause>0f?"actual_hitstop_knockback":"actual_hurt_knockback";
               row["real_take_damage"]=true;row["pause_before"]=oldPause;row["pause_after"]=actor.impactPause;
               row["resolved_delta_x"]=resolved.x;row["resolved_delta_y"]=resolved.y;
               row["support_slide_x"]=supportSlide.x;row["support_slide_y"]=supportSlide.y;
               row["continuous_plant_required"]=false;
               row["reason"]="Existing intentional knockback moves a frozen hitstop silhouette; this is measured separately from planted locomotion.";
               enemyMotionRows015.Add(row);
             }
             Check(frozenSamples>0&&originalSamples>0,
               "Enemy015 genuine reaction spans hitstop and original hurt restoration: "+kind);
             bool recovered=false;
             // Allows up to 40 ticks of .01 s for pause and stagger to reach zero with the walk
             // mesh visible again; the pose is not reset before this.
             for(int i=0;i<40&&!recovered;i++){actor.Tick(.01f);recovered=actor.impactPause<=0f&&actor.stagger<=0f&&EnemyReview015<bool>(actor,"EnemyWalkVisible015");}
             Check(recovered,"Enemy015 genuine reaction recovers to the owned chase gait without a reset: "+kind);
             if(recovered)EnemyQuietBody015(actor,"actual hitstop recovery "+kind);
             enemyMotionReaction015++;
           }finally{
             Prefs.hitstop=oldHitstop;hero.Position=oldHero;UnityEngine.Object.Destroy(actor.gameObject);
           }
         }
         /// <summary>
         /// True only for these three kind strings.
         /// </summary>
         private static bool EnemyWorldKind015(string kind){
           return kind=="bleed_trooper"||kind=="bleed_gamer"||kind=="bleed_enforcer";
         }
         /// <summary>
         /// Measures how much of the actor is visible in the real scene. It renders three
         /// off-screen frames: the scene as is, the scene with the actor's body renderers disabled,
         /// and an alpha mask of the body alone. A mask pixel counts as visible when the first two
         /// frames differ at that pixel.
         /// </summary>
         private Dictionary<string,object> EnemyWorldVisibility015(EnemyMotionProbeFoe015 actor){
           // Height is fixed at 320 and width follows the screen aspect: 1920x1080 gives
           // 320*1920/1080 ≈ 568.9, rounded to 569.
           int width=Mathf.RoundToInt(320*Screen.width/(float)Screen.height);
           var target=new RenderTexture(width,320,24,RenderTextureFormat.ARGB32);
           var reference=new GameObject("Enemy015 actual world occlusion camera");
           Texture2D readback=null;
           var oldTexture=RenderTexture.active;
           // Original enabled flags and layers are saved, including those of inactive children,
           // because all three renders change them and finally restores them.
           var body=new Dictionary<Renderer,bool>();var layers=new Dictionary<GameObject,int>();
           foreach(var renderer in actor.Body.GetComponentsInChildren<Renderer>(true)){
             body.Add(renderer,renderer.enabled);
             if(!layers.ContainsKey(renderer.gameObject))layers.Add(renderer.gameObject,renderer.gameObject.layer);
           }
           try{
             target.Create();var probe=reference.AddComponent<Camera>();
             // The probe camera renders only on demand; each Read draws into target, copies it
             // into readback and returns its pixels.
             Color32[] Read(){
               probe.Render();RenderTexture.active=target;readback.ReadPixels(new Rect(0,0,width,320),0,0);readback.Apply();
               return readback.GetPixels32();
             }
             probe.CopyFrom(cam);probe.enabled=false;
             probe.transform.SetPositionAndRotation(cam.transform.position,cam.transform.rotation);probe.targetTexture=target;
             readback=new Texture2D(width,320,TextureFormat.RGBA32,false);
             var gameplay=Read();
             foreach(var pair in body)pair.Key.enabled=false;
             var hidden=Read();
             foreach(var pair in body)pair.Key.enabled=pair.Value;
             // For the mask pass only the body objects sit on layer 31, and the camera clears to
             // transparent, so any alpha above 24 is body.
             foreach(var pair in layers)pair.Key.layer=31;
             probe.cullingMask=1<<31;probe.clearFlags=CameraClearFlags.SolidColor;probe.backgroundColor=Color.clear;
             var alpha=Read();
             int minRow=320,maxRow=0,bodyPixels=0,bodyChanged=0;
             // Row is i/width; Texture2D pixel arrays run bottom to top, so minRow is the lowest
             // screen row of the body, where the feet are.
             for(int i=0;i<alpha.Length;i++)if(alpha[i].a>24){
               minRow=Mathf.Min(minRow,i/width);maxRow=Mathf.Max(maxRow,i/width);bodyPixels++;
               // A pixel counts as changed when any colour channel differs by more than 2 between
               // the normal and hidden renders.
               if(Mathf.Abs(gameplay[i].r-hidden[i].r)>2||Mathf.Abs(gameplay[i].g-hidden[i].g)>2||Mathf.Abs(gameplay[i].b-hidden[i].b)>2)bodyChanged++;
             }
             // The foot band is the bottom 13% of the body's row span, but at least 6 rows; a
             // 100-row body gives 13. With an empty mask the range starts at 320 and the band loop
             // does nothing.
             int feetRows=Mathf.Max(6,Mathf.CeilToInt((maxRow-minRow)*.13f)),feetPixels=0,feetChanged=0;
             for(int row=Mathf.Max(0,minRow);row<=Mathf.Min(320-1,minRow+feetRows);row++)for(int x=0;x<width;x++){
               int i=row*width+x;if(alpha[i].a>24){
               feetPixels++;if(Mathf.Abs(gameplay[i].r-hidden[i].r)>2||Mathf.Abs(gameplay[i].g-hidden[i].g)>2||Mathf.Abs(gameplay[i].b-hidden[i].b)>2)feetChanged++;
             }}
             float bodyFraction=bodyPixels>0?bodyChanged/(float)bodyPixels:0;
             float feetFraction=feetPixels>0?feetChanged/(float)feetPixels:0;
             return new Dictionary<string,object>{{"expected_body_mask_pixels",bodyPixels},{"actual_scene_changed_body_pixels",bodyChanged},{"expected_bottom_boot_mask_pixels",feetPixels},{"actual_scene_changed_boot_pixels",feetChanged},{"body_visible_fraction",bodyFraction},{"boot_visible_fraction",feetFraction},{"actual_scene_actor_visible",bodyPixels>100&&feetPixels>10&&bodyFraction>=.90f&&feetFraction>=.95f},{"scene_visibility_method","Actual main-camera scene GPU difference with/without only this actor's body hierarchy, gated inside an identical-projection actual actor alpha mask. Ground/cast-shadow renderers remain unchanged. At least 90% body and 95% bottom boot pixels required."}};
           }finally{
             foreach(var pair in body)if(pair.Key)pair.Key.enabled=pair.Value;
             foreach(var pair in layers)if(pair.Key)pair.Key.layer=pair.Value;
             RenderTexture.active=oldTexture;
             if(readback)UnityEngine.Object.Destroy(readback);UnityEngine.Object.Destroy(reference);
             target.Release();UnityEngine.Object.Destroy(target);
           }
         }
         /// <summary>
         /// Searches for a start cell where the actor, chasing the hero placed targetDistance away,
         /// stays visible through four samples of four BotStep ticks each. On success it restores
         /// presentationClock and returns the cell with found set.
         /// </summary>
         private Vector2 EnemyWorldOrigin015(EnemyMotionProbeFoe015 actor,Vector2 direction,float targetDistance,out bool found){
           found=false;
           var candidates=new List<Vector2Int>();
           // Candidates are every third cell, eight cells in from each edge, tried nearest the
           // grid centre first.
           for(int y=8;y<world.depth-8;y+=3)for(int x=8;x<world.width-8;x+=3)candidates.Add(new Vector2Int(x,y));
           var centre=new Vector2(world.width*.5f,world.depth*.5f);
           candidates.Sort((a,b)=>(((Vector2)a-centre).sqrMagnitude).CompareTo(((Vector2)b-centre).sqrMagnitude));
           int tested=0;
           foreach(var cell in candidates){
             var origin=Iso.World(cell);
             if(!world.BodyClear(origin,actor.radius)||!world.CanTraverse(origin,origin+direction*targetDistance,Mathf.Max(hero.radius,actor.radius)))continue;
             // Only candidates passing the footprint and route test are counted; the 65th such
             // candidate ends the search.
             if(++tested>64)break;
             hero.Position=origin+direction*targetDistance;float oldClock=EnemyField015<float>(actor,typeof(Actor),"presentationClock");
             actor.ResetPose(origin,direction,.1f);actor.state=FoeState.Chase;
             EnemySet015(actor,typeof(Foe),"timer",100f);EnemySet015(actor,typeof(Foe),"navigationTimer",100f);
             EnemySet015(actor,typeof(Foe),"navigationGoal",hero.Position);
             EnemyField015<List<Vector2>>(actor,typeof(Foe),"path").Clear();
             bool visible=true;
             for(int sample=0;sample<4&&visible;sample++){
               for(int tick=0;tick<4;tick++)actor.Tick(BotStep);
               // Points the main game camera at the actor and refreshes reveal, fades and
               // lighting, so the visibility render matches normal play.
               cam.orthographicSize=260f;cam.transform.position=new Vector3(actor.Position.x,actor.Position.y+90f,-100f);
               world.Reveal(actor.Position);world.Reveal(hero.Position);world.UpdateFades(hero.Position,BotStep);UpdateCharacterLighting();
               var evidence=EnemyWorldVisibility015(actor);
               visible=(bool)evidence["actual_scene_actor_visible"];
             }
             if(visible){
               EnemySet015(actor,typeof(Actor),"presentationClock",oldClock);
               found=true;return origin;
             }
           }
           // If nothing qualifies, found stays false and the result is the hero position from the
           // last trial. The hero and camera are left where that trial put them.
           return hero.Position;
         }
}
}
