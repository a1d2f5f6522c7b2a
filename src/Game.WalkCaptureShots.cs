/*
 * Runs two kinds of on-device capture checks for the partial Game class.
 * MobileControllerLayoutChecks fakes a connected gamepad in browser-mobile mode and verifies the
 * touch HUD, the boss potion markers and mobile inventory navigation, then restores what it saved
 * in its finally block. WalkFrames steps the walk capture one frame at a time: it checks the feet,
 * logs the animation state, calls WalkShot for a cropped JPG and the staff-binding observer, then
 * runs the glide probe. The probe renders the hero silhouette alone, finds clusters in its lowest
 * band and compares them with the previous consecutive frame, logging a slip-to-travel ratio that
 * WalkGlideSummary3311R2 aggregates and resets. GlideBoundary3311R2 separates segments so
 * unrelated frames are not compared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Audio;

namespace SeltaVik{
public partial class Game:MonoBehaviour{
IEnumerator MobileControllerLayoutChecks(string context){
 // A virtual gamepad makes Controls see a connected controller; the finally block removes it only
 // if it is still added.
 var padDevice=InputSystem.AddDevice<Gamepad>();
 // The bag, touch preference and inputGuard are saved here and restored in finally. inputGuard is
 // zeroed while the checks run.
 var savedBag=new List<Item>(hero.backpack);var savedTouch=Prefs.touchControls;var savedGuard=inputGuard;inputGuard=0;
 Controls.SetBrowserMobile(true);
 try{
  // Touch controls value 0 is the mode the check messages call AUTO; a neutral pad state is
  // applied before the first layout check.
  Prefs.touchControls=0;PadState(padDevice,new GamepadState());
  Check(Controls.ControllerConnected&&TouchHud.Instance.Active&&TouchHud.Instance.MobileLayout&&!TouchHud.Instance.TouchMovementAvailable,context+" mobile AUTO retains combat buttons and hides movement for a neutral connected controller");
  // The stick is pushed and then released so the pad counts as in use, which the next check reads
  // through UsingPhysicalPad.
  PadState(padDevice,new GamepadState{leftStick=Vector2.right});PadState(padDevice,new GamepadState());
  // Toasts, comms, boss, targets and HUD order are cleared so the layout and screenshot start from
  // a baseline.
  hud.ClearToast();hud.ClearComms();boss=null;lastStruck=hoveredFoe=null;hero.tree.ResetHudOrder();
  TouchHud.Instance.RefreshLayout();hud.Refresh();yield return Frames(2);
  Check(Controls.UsingPhysicalPad&&TouchHud.Instance.MobileLayout&&TouchHud.Instance.Active,context+" mobile layout survives physical controller takeover with retained touch combat controls");
  // At least 11 visible rects are expected: the seven combat cells plus the potion and menu
  // controls.
  int count=0;foreach(var _ in TouchHud.Instance.VisibleControlRects)count++;Check(count>=11,context+" controller retains combat/potion/menu controls");
  Check(!TouchHud.Instance.transform.Find("Root/Stick").gameObject.activeInHierarchy,context+" controller hides only movement pad");
  var rail=hud.CompactControllerPanel;Check(!rail.gameObject.activeInHierarchy,context+" controller circles need no duplicate horizontal rail");
  var cells=new List<RectTransform>(TouchHud.Instance.CombatControlRects);Check(cells.Count==7,context+" compact controller retains all seven actions");
  // Each combat cell must show the pad glyph for the control bound to its action, at no less than
  // 9.5 pixels after canvas scaling.
  for(int i=0;i<cells.Count;i++){var glyph=cells[i].Find("ControllerBinding").GetComponent<Text>();Check(glyph.gameObject.activeInHierarchy&&glyph.text==ButtonGlyph009.Display(Controls.PadLabel(hero.tree.ControlFor(TouchLayoutAction(cells[i]))))&&glyph.fontSize*glyph.GetComponentInParent<Canvas>().scaleFactor>=9.5f,context+" controller saved-order physical label "+i+" "+glyph.text);GlyphStyleChecks009(glyph,Controls.PadLabel(hero.tree.ControlFor(TouchLayoutAction(cells[i]))),true,context+" Series-style retained combat "+cells[i].name,11.5f);}
  MobileGlyphChecks009(context+" Series-style safe layout");
  yield return Shot("mobile_controller_"+context,true,false);
  // A training-dummy boss is set to phase 2, 60% hp and one spent potion mark, so below only
  // marker 0 should show its Spent child.
  var guardian=SpawnEnemy("ranked_tyrant",hero.Position+new Vector2(180,0),true);guardian.trainingDummy=true;boss=guardian;
  guardian.phase=2;guardian.hp=guardian.maxHp*.6f;guardian.potionMarks=1;hud.Refresh();yield return Frames(2);
  TouchGeometryChecks(Screen.safeArea,context+" controller boss potion markers",false);
  for(int i=0;i<BossBar.PotionMarks.Length;i++){
   var mark=hud.root.Find("TouchTarget/PotionMark"+i);
   Check(mark.gameObject.activeInHierarchy&&mark.Find("Spent").gameObject.activeInHierarchy==(i==0),context+" connected controller retains the correct healing marker "+i);
  }
  TouchRecordGeometry(context+"/controller_boss_potions",false);yield return Shot("mobile_controller_boss_potions_"+context,true,false);
  guardian.dead=true;guardian.gameObject.SetActive(false);boss=null;lastStruck=hoveredFoe=null;hud.Refresh();
  // Moving Attack one slot earlier must move the Fire cell on screen and change its binding label
  // to "RT".
  var attack=cells.Find(c=>c.name=="Fire");var oldAttack=Hud.RenderedBounds(attack);hero.tree.MoveHudAction(Act.Attack,-1);
  TouchHud.Instance.RefreshLayout();hud.Refresh();yield return Frames(2);
  var movedAttack=Hud.RenderedBounds(attack);
  Check(movedAttack.center!=oldAttack.center&&attack.Find("ControllerBinding").GetComponent<Text>().text=="RT",context+" retained button follows reassigned skill position and controller binding");
  hero.tree.ResetHudOrder();Prefs.touchControls=1;TouchHud.Instance.RefreshLayout();hud.Refresh();
  Check(TouchHud.Instance.Active&&!rail.gameObject.activeInHierarchy,context+" explicit touch ON remains available without duplicate controller rail");
  Prefs.touchControls=0;TouchHud.Instance.RefreshLayout();
  // Browser-mobile inventories remain keyboard/controller navigable too.
  // Fill the ordinary bag and reach its final row without keyboard presses.
  hero.backpack.Clear();for(int i=0;i<40;i++)Check(hero.AddItem(ItemCatalog.Make("ring",0,false,hero.kind)),context+" controller scroll fixture fills legitimate bag slot "+i);
  ShowInventory();yield return Frames(4);
  Check(mobileInventory!=null&&inventory==null,context+" Backbone keeps the mobile inventory");
  var selected=EventSystem.current?.currentSelectedGameObject;Check(selected!=null&&selected.transform.IsChildOf(mobileInventory.transform)&&mobileInventory.SelectedId.Length>0,context+" mobile inventory opens with valid controller item focus and preview");
  // Item buttons are found by the name "Inventory:item:" plus the item uid.
  string last=hero.backpack[hero.backpack.Count-1].uid;Button lastButton=null;foreach(var b in mobileInventory.GetComponentsInChildren<Button>())if(b.name=="Inventory:item:"+last)lastButton=b;
  Check(lastButton!=null,context+" last ordinary bag item is selectable");
  // Selecting the last button must make it the previewed item and scroll it inside the viewport,
  // with a 1-pixel tolerance on each edge.
  if(lastButton!=null){EventSystem.current.SetSelectedGameObject(lastButton.gameObject);yield return Frames(2);var itemRect=Hud.RenderedBounds((RectTransform)lastButton.transform);var viewport=Hud.RenderedBounds(mobileInventory.BagScroll.viewport);Check(mobileInventory.SelectedId==last&&itemRect.yMin>=viewport.yMin-1&&itemRect.yMax<=viewport.yMax+1,context+" navigating to lower bag item previews and scrolls it into view");}
  yield return Shot("mobile_controller_inventory_"+context,true,false);TouchRecordGeometry(context+"/inventory",true);
  mobileInventory.OpenDetails();yield return Frames(2);
  selected=EventSystem.current?.currentSelectedGameObject;
  Check(mobileInventory.Inspecting&&selected!=null&&selected.transform.IsChildOf(mobileInventory.transform.Find("Surface/Inspector")),context+" Details receives controller focus");
  // While Details is open, every button outside Surface/Inspector must have navigation mode None
  // so the pad cannot leave the inspector.
  foreach(var b in mobileInventory.GetComponentsInChildren<Button>())if(!b.transform.IsChildOf(mobileInventory.transform.Find("Surface/Inspector")))Check(b.navigation.mode==Navigation.Mode.None,context+" Details excludes underlying inventory navigation");
  yield return Shot("mobile_controller_details_"+context,true,false);TouchRecordGeometry(context+"/details",true);
  // One East (B) press is fed straight to HandleMenuInput; it should close only Details.
  PadState(padDevice,new GamepadState().WithButton(GamepadButton.East,true));HandleMenuInput();
  Check(mode==GameMode.Inventory&&!mobileInventory.Inspecting,context+" first B closes Details and keeps inventory open");
  // The pad returns to neutral between the two presses before the second B closes the inventory.
  PadState(padDevice,new GamepadState());PadState(padDevice,new GamepadState().WithButton(GamepadButton.East,true));HandleMenuInput();
  Check(mode==GameMode.Play,context+" second B closes mobile inventory");
  PadState(padDevice,new GamepadState());
 }finally{CloseInventory();mode=GameMode.Play;hero.backpack.Clear();hero.backpack.AddRange(savedBag);hero.tree.ResetHudOrder();if(padDevice.added)InputSystem.RemoveDevice(padDevice);Controls.SetBrowserMobile(false);Prefs.touchControls=savedTouch;inputGuard=savedGuard;Controls.Tick();TouchHud.Instance.RefreshLayout();hud.Refresh();}
}
 /// <summary>
 /// Scans tiles in steps of 4, keeping a 10-tile margin, and returns the first world point that
 /// fits the hero body, lies at least 430 units from every service pickup and passes all eight
 /// traversal rays.
 /// </summary>
 Vector2 WalkUnobstructedOrigin005(){
  // Prefer open room and also clear shoulders around the hero. A diagonal
  // stride at a corner looked like a wall fault even with correct footsteps.
  for(int ty=10;ty<world.depth-10;ty+=4)for(int tx=10;tx<world.width-10;tx+=4){
   var p=Iso.World(tx,ty);if(!world.BodyClear(p,hero.radius))continue;
   // The 430 distance is the same one written into the log line below.
   bool nearService=false;foreach(var item in pickups)if(item!=null&&item.kind=="service"&&Vector2.Distance(p,item.Position)<430){nearService=true;break;}
   if(nearService)continue;
   bool shouldersClear=true;
   // Eight rays at 45-degree steps, each 360 units long, must all be traversable with the hero
   // radius.
   for(int direction=0;direction<8;direction++)
    if(!world.CanTraverse(p,p+V.FromAngle(direction*Mathf.PI/4)*360,hero.radius)){shouldersClear=false;break;}
   if(!shouldersClear)continue;
   Log("WALK_OPEN_ORIGIN005 "+p+" eight_clear_rays=360 services_distance=430");
   return p;
  }
  // If no tile qualifies, the check is recorded as failed and the walk starts from the hero's
  // current position.
  Check(false,"Walking capture has an unobstructed refuge origin for all eight directions");
  return hero.Position;
 }
 void ObserveStaffWalk030(string heroKind){
  // Only runs when staff walk review is on; it writes one JSON line per captured frame and updates
  // the visible and bound counters.
  if(!staffWalkReview030)return;
  var snapshot=hero.CompleteStaff029SnapshotForReview();
  snapshot["capture_frame"]=walkFrame;
  snapshot["capture_scenario"]=walkScenario;
  staffWalkRecords030.WriteLine(Json.Write(snapshot));
  bool visible=J.B(snapshot,"visible");
  // Bound means visible, with body, outline and shadow all on the same owned render texture, and
  // no separate legs showing.
  bool bound=visible&&J.B(snapshot,"body_bound_owned_rt")&&J.B(snapshot,"outline_same_owned_rt")&&J.B(snapshot,"shadow_same_owned_rt")&&!J.B(snapshot,"separate_legs_visible");
  if(visible)staffWalkVisible030++;
  if(bound)staffWalkBound030++;
  // This check passes only for the "angela" hero kind.
  Check(heroKind=="angela"&&visible&&bound,"030 requested full-staff owner is visibly bound at "+walkScenario+"/"+walkFrame+": "+J.S(snapshot,"status"));
 }
IEnumerator WalkShot(string heroKind){
 // Waits for the end of the frame so the preview render matches the frame that was just drawn.
 yield return new WaitForEndOfFrame();
 ObserveStaffWalk030(heroKind);
 var rt=RenderTexture.GetTemporary(Screen.width,Screen.height,24,RenderTextureFormat.ARGB32);
 presentation.RenderPreview(rt);
 var prev=RenderTexture.active;RenderTexture.active=rt;
 var full=new Texture2D(rt.width,rt.height,TextureFormat.RGB24,false);
 full.ReadPixels(new Rect(0,0,rt.width,rt.height),0,0);full.Apply();RenderTexture.active=prev;RenderTexture.ReleaseTemporary(rt);
 // Screen pixels per world unit. For example, with a 1080-pixel screen and orthographic size 540,
 // scale is 1, so heroCenterTop is 540-40=500 and cropY is 440.
 float scale=Screen.height/(2f*cam.orthographicSize);
 int heroCenterTop=Mathf.RoundToInt(Screen.height/2f-40f*scale);
 // halfCrop holds the full crop width (up to 360), and the crop height is up to 380. Both are
 // centred horizontally and clamped to stay inside the capture.
 int halfCrop=Mathf.Min(360,full.width);
 int cropHeight=Mathf.Min(380,full.height);
 int cropX=Mathf.Clamp(full.width/2-halfCrop/2,0,full.width-halfCrop);
 int cropY=Mathf.Clamp(heroCenterTop-60,0,full.height-cropHeight);
 var jpg=new Texture2D(halfCrop,cropHeight,TextureFormat.RGB24,false);
 jpg.SetPixels(full.GetPixels(cropX,cropY,halfCrop,cropHeight));jpg.Apply();
 // The first frame must actually show a rendered scene, not be a black or
 // blank capture.
 if(walkFrame==0){
  // Every 97th pixel's red channel is sampled. A spread of 10 or less means a flat image, such as
  // all black.
  var p=jpg.GetPixels32();int mn=255,mx=0;for(int i=0;i<p.Length;i+=97){mn=Mathf.Min(mn,p[i].r);mx=Mathf.Max(mx,p[i].r);}
  Check(mx-mn>10,heroKind+" walk capture contains a rendered scene");
 }
 string dir=Path.Combine(OutDir(),heroKind);Directory.CreateDirectory(dir);
 // Files are named scenario_frame with the frame number padded to four digits, for example
 // walk_0007.jpg for frame 7 of scenario walk.
 File.WriteAllBytes(Path.Combine(dir,walkScenario+"_"+walkFrame.ToString("0000")+".jpg"),jpg.EncodeToJPG(88));
 Destroy(full);Destroy(jpg);
}
 IEnumerator WalkFrames(string heroKind,int frames){
  for(int i=0;i<frames;i++){
   yield return null;
   // Only frames in a walking pose count. The absolute foot height must be a number no larger than
   // 0.15, and the worst value and the grounded frame count are gathered for reporting.
   if(hero.WalkingPose){float foot=Mathf.Abs(hero.VisualFootHeight);Check(!float.IsNaN(foot)&&foot<=.15f,heroKind+" "+walkScenario+" frame "+walkFrame+" feet planted: "+foot);maxFootError=Mathf.Max(maxFootError,foot);groundedFrames++;}
   walkLog.WriteLine($"{heroKind} {walkScenario} {walkFrame:0000} {hero.AnimDebug} pos({hero.Position.x:0},{hero.Position.y:0}) face({hero.facing.x:0.00},{hero.facing.y:0.00})");
   yield return WalkShot(heroKind);
   WalkGlideProbe3311R2(heroKind);
   walkFrame++;
  }
 }
 /// <summary>
 /// Starts a new segment and forgets the previous clusters and key, so the next sample cannot be
 /// compared across the boundary.
 /// </summary>
 void GlideBoundary3311R2(){glideSegment3311R2++;glidePrev3311R2.Clear();glidePrevKey3311R2="";}
 void WalkGlideProbe3311R2(string heroKind){
  // After the first exception the probe stops for the rest of the run; the failure is recorded
  // once as a failed check instead of breaking the capture.
  if(walkGlideBroken3311R2)return;
  try{WalkGlideSample3311R2(heroKind);}
  catch(Exception e){walkGlideBroken3311R2=true;Check(false,"C3311R2 glide proxy failed at "+heroKind+" "+walkScenario+"/"+walkFrame+": "+e.GetType().Name+" "+e.Message);}
 }
 void WalkGlideSample3311R2(string heroKind){
  // The JSONL file is opened lazily and overwritten on the first sample. AutoFlush keeps the rows
  // on disk even if the run stops early.
  if(walkGlide3311R2==null)walkGlide3311R2=new StreamWriter(Path.Combine(OutDir(),"walk_glide3311R2.jsonl"),false){AutoFlush=true};
  string anim=hero.AnimDebug??"";bool walk=anim.StartsWith("walk_");
  var body=MotionGet<SpriteRenderer>(hero,"body");var legs=MotionGet<SpriteRenderer>(hero,"legs");
  var clusters=new List<Vector2>();var widths=new List<float>();float band=float.NaN;
  // A hidden, disabled, sprite-less or nearly transparent body (alpha below .05) is never
  // rendered. Otherwise GlideBand3311R2 measures the lowest band.
  string state=body==null||!body.enabled||body.sprite==null||body.color.a<.05f?"unavailable_hidden":GlideBand3311R2(body,legs,clusters,widths,out band);
  if(state=="ok"&&clusters.Count>2)state="ambiguous_clusters";
  // More than two clusters, or any cluster wider than the width-share limit, is treated as
  // ambiguous and gives no slip.
  if(state=="ok")foreach(float w in widths)if(w>GlideWideCluster3311R2)state="ambiguous_wide";
  string key=heroKind+"/"+walkScenario+"/"+glideSegment3311R2;int frameNo=Time.frameCount;
  float travel=Vector2.Distance(hero.Position,glidePrevPos3311R2);float slip=-1f,ratio=-1f;
  // A comparison needs the same hero/scenario/segment key, the very next render frame and retained
  // clusters from the previous sample.
  bool comparable=key==glidePrevKey3311R2&&frameNo==glidePrevRenderFrame3311R2+1&&glidePrev3311R2.Count>0;
  if(state=="ok"){
   if(!walk)state="not_walk";
   else if(!comparable)state="segment_start";
   else if(travel>GlideMaxStep3311R2)state="discontinuous_jump";
   else if(travel<=1f)state="still";
   else if(clusters.Count!=glidePrev3311R2.Count)state="ambiguous_count_change";
   else{
    // With one cluster, slip is simply how far it moved since the last frame.
    if(clusters.Count==1){slip=Vector2.Distance(clusters[0],glidePrev3311R2[0]);state="proxy_single";}
    else{
     // The direct pairing is chosen when its summed distance is no larger than the crossed
     // pairing's. For example, previous (0,0),(10,0) and current (1,0),(15,0) give direct 1+5=6
     // against cross 9+15=24, so slip is min(1,5)=1.
     float direct=Vector2.Distance(clusters[0],glidePrev3311R2[0])+Vector2.Distance(clusters[1],glidePrev3311R2[1]);
     float cross=Vector2.Distance(clusters[0],glidePrev3311R2[1])+Vector2.Distance(clusters[1],glidePrev3311R2[0]);
     // One assignment is observed so the two features cannot swap when compared.
     slip=direct<=cross?Mathf.Min(Vector2.Distance(clusters[0],glidePrev3311R2[0]),Vector2.Distance(clusters[1],glidePrev3311R2[1])):Mathf.Min(Vector2.Distance(clusters[0],glidePrev3311R2[1]),Vector2.Distance(clusters[1],glidePrev3311R2[0]));
     state="proxy_pair";
    }
    // ratio is slip divided by travel; a travel of 4 with slip 1 gives 0.25. travel is above 1
    // here, so the division is never by zero.
    ratio=slip/travel;glideRatios3311R2.Add(ratio);glideSlipSum3311R2+=slip;
   }
  }
  // Every state is counted, including unavailable and ambiguous ones, for the summary line.
  glideStates3311R2.TryGetValue(state,out int seen);glideStates3311R2[state]=seen+1;
  glideRows3311R2++;
  var row=new Dictionary<string,object>{["measure"]="silhouette lowest-band displacement proxy; not a planted-foot or glide proof",["hero"]=heroKind,["scenario"]=walkScenario,["segment"]=glideSegment3311R2,["frame"]=walkFrame,["render_frame"]=frameNo,["anim"]=anim,["state"]=state,["pos"]=new List<object>{hero.Position.x,hero.Position.y},["travel"]=travel,["band_y"]=float.IsNaN(band)?null:(object)band,["clusters"]=clusters.ConvertAll<object>(c=>new List<object>{c.x,c.y}),["cluster_width_share"]=widths.ConvertAll<object>(w=>(object)w),["slip"]=slip,["ratio"]=ratio};
  walkGlide3311R2.WriteLine(Json.Write(row));
  // Clusters are kept only for walking frames in the listed states. Any other state clears the
  // key, so the next frame starts a new segment.
  bool retain=walk&&(state=="segment_start"||state=="still"||state=="proxy_single"||state=="proxy_pair"||state=="ambiguous_count_change"||state=="discontinuous_jump");
  glidePrev3311R2.Clear();if(retain)glidePrev3311R2.AddRange(clusters);
  glidePrevPos3311R2=hero.Position;glidePrevKey3311R2=retain?key:"";glidePrevRenderFrame3311R2=frameNo;
 }
 /// <summary>
 /// Renders only the body and legs through a temporary camera and returns a state string; bandY and
 /// the cluster lists are filled only on "ok".
 /// </summary>
 string GlideBand3311R2(SpriteRenderer body,SpriteRenderer legs,List<Vector2>clusters,List<float>widths,out float bandY){
  bandY=float.NaN;
  var bounds=body.bounds;if(legs!=null&&legs.enabled&&legs.sprite!=null)bounds.Encapsulate(legs.bounds);
  // Half-height of the orthographic view: 52% of the combined bounds height or width, whichever is
  // larger after adjusting for aspect, so the silhouette fits with a small margin.
  float half=Mathf.Max(bounds.size.y*.52f,bounds.size.x*.52f*GlideH3311R2/GlideW3311R2);
  var c=bounds.center;var saved=RenderTexture.active;
  int bodyLayer=body.gameObject.layer,legLayer=legs!=null?legs.gameObject.layer:0;
  RenderTexture tex=null;Texture2D tmp=null;GameObject camObj=null;Color32[] pixels;
  try{
   tex=new RenderTexture(GlideW3311R2,GlideH3311R2,16,RenderTextureFormat.ARGB32);tex.Create();
   camObj=new GameObject("Walk3311R2 glide camera");var cam=camObj.AddComponent<Camera>();
   cam.enabled=false;cam.orthographic=true;cam.orthographicSize=half;
   cam.aspect=(float)GlideW3311R2/GlideH3311R2;
   cam.clearFlags=CameraClearFlags.SolidColor;cam.backgroundColor=Color.clear;
   // The sprites are moved to layer 31 for this one render so the camera, which culls everything
   // else, sees only the hero.
   cam.cullingMask=1<<31;
   cam.transform.position=new Vector3(c.x,c.y,-20);cam.nearClipPlane=.01f;cam.farClipPlane=100;
   cam.targetTexture=tex;body.gameObject.layer=31;if(legs!=null)legs.gameObject.layer=31;
   cam.Render();tmp=new Texture2D(GlideW3311R2,GlideH3311R2,TextureFormat.RGBA32,false);
   RenderTexture.active=tex;tmp.ReadPixels(new Rect(0,0,GlideW3311R2,GlideH3311R2),0,0);tmp.Apply();
   pixels=tmp.GetPixels32();
  }finally{
   // Layers are restored first. The nested finally still resets the active render texture and
   // destroys the camera and textures if that restore throws.
   try{body.gameObject.layer=bodyLayer;if(legs!=null)legs.gameObject.layer=legLayer;}finally{RenderTexture.active=saved;if(camObj)Destroy(camObj);if(tex){tex.Release();Destroy(tex);}if(tmp)Destroy(tmp);}
  }
  bool any=false,edge=false;
  // Alpha above 40 counts as opaque. A hit on the limit rows or columns tested here returns
  // "clipped", because a cut silhouette would give a wrong lowest band.
  for(int py=0;py<GlideH3311R2;py++)for(int px=0;px<GlideW3311R2;px++)if(pixels[py*GlideW3311R2+px].a>40){any=true;if(px==0||py==0||px==255||py==319)edge=true;}
  if(!any)return "unavailable_empty";
  if(edge)return "clipped";
  // Texture row 0 is the bottom, so the first row with an opaque pixel is the silhouette's lowest
  // point.
  int lowest=-1;for(int py=0;py<GlideH3311R2&&lowest<0;py++)for(int px=0;px<GlideW3311R2;px++)if(pixels[py*GlideW3311R2+px].a>40){lowest=py;break;}
  // texel is world units per pixel. Row lowest maps to a world y half a texel above the bottom of
  // that pixel row, measured from the camera centre c.y.
  float texel=half*2f/GlideH3311R2;bandY=c.y+(lowest+.5f-GlideH3311R2/2f)*texel;
  int start=-1,gap=0;
  // The loop runs one column past the width so an open run is closed at the right edge.
  for(int x=0;x<=GlideW3311R2;x++){
   bool on=false;if(x<GlideW3311R2)for(int yy=lowest;yy<=Mathf.Min(GlideH3311R2-1,lowest+6)&&!on;yy++)on=pixels[yy*GlideW3311R2+x].a>40;
   if(on){if(start<0)start=x;gap=0;continue;}
   // A column is on if any of the 7 rows from lowest upward is opaque. Gaps of up to 4 columns are
   // bridged, and runs of 3 or more columns are kept; columns 100..110 followed by five empty ones
   // give one cluster 11 columns wide centred at 105.5.
   if(start>=0&&(++gap>4||x==GlideW3311R2)){int end=x-gap;if(end-start>=2){float dx=(start+end)*.5f+.5f-GlideW3311R2/2f;clusters.Add(new Vector2(c.x+dx*texel,bandY));widths.Add((end-start+1f)/GlideW3311R2);}start=-1;gap=0;}
  }
  return clusters.Count==0?"unavailable_empty":"ok";
 }
 void WalkGlideSummary3311R2(string heroKind){
  // Nearest-rank percentile on the sorted ratios: index round(q*(n-1)), or -1 when there are no
  // samples.
  float Pct(float q){return glideRatios3311R2.Count==0?-1:glideRatios3311R2[Mathf.Clamp(Mathf.RoundToInt(q*(glideRatios3311R2.Count-1)),0,glideRatios3311R2.Count-1)];}
  // Counts samples whose slip exceeds 60% of travel.
  glideRatios3311R2.Sort();int over=0;foreach(float r in glideRatios3311R2)if(r>.6f)over++;
  var states=new List<string>();foreach(var kv in glideStates3311R2)states.Add(kv.Key+":"+kv.Value);
  Log("WALK_GLIDE_PROXY3311R2 "+heroKind+" rows="+glideRows3311R2+" ratio_samples="+glideRatios3311R2.Count+" states="+string.Join(",",states)+" mean_slip="+(glideRatios3311R2.Count>0?glideSlipSum3311R2/glideRatios3311R2.Count:-1).ToString("0.00")+" median_ratio="+Pct(.5f).ToString("0.000")+" p90_ratio="+Pct(.9f).ToString("0.000")+" ratio_over_0.6="+over+" proxy_only_no_glide_proof=true broken="+walkGlideBroken3311R2);
  // Clears all accumulators and starts a new segment so the next hero's summary starts from zero.
  glideRatios3311R2.Clear();glideStates3311R2.Clear();glideSlipSum3311R2=0;glideRows3311R2=0;GlideBoundary3311R2();
 }
}
}
