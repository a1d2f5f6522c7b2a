/*
 * Runs an automated playtest driven by command-line flags. StartPlaytest turns the flags into bot
 * and run state and starts the game. PlaytestFrame then advances the simulation in fixed BotStep
 * steps on each rendered frame: it logs chapter and encounter timings, restarts after deaths and
 * forces progress on timeouts. FinishPlaytest logs a pass or fail summary and quits with exit code
 * 0 or 1. RecordFrame either captures 30 fps JPG frames to disk or pipes them into an encoder
 * process. In snapshot-only mode it instead takes one still per finale tier. Both capture paths
 * share the recordedViewportTiers809 bitmask, so each tier's viewport JSON is written at most
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeltaVik
{
public partial class Game:MonoBehaviour {
 void StartPlaytest(string[] args){
  // The chapter count defaults to 6 and is clamped to 1..6, so --chapters 9 gives 6 and --chapters
  // 0 gives 1. The per-tier viewport bitmask is reset for the new run.
  Prefs.UseTestFile();bot=new Playtest();recordedViewportTiers809=0;bot.chapters=Mathf.Clamp(IntArg(args,"--chapters",6),1,6);
  Controls.Bot=new BotInput{displayPad=Array.Exists(args,a=>a=="--pad-prompts")};
  Application.targetFrameRate=-1;QualitySettings.vSyncCount=0;
  // Hero names are checked in this list's order, so with both --lyra and --paladin the result is
  // paladin, whatever order the flags were given in.
  string hero="seltavik";foreach(var k in new[]{"angela","lyra","paladin","codebreaker"})if(Array.Exists(args,a=>a=="--"+k))hero=k;
  // A missing or zero --record value leaves recording off.
  recordSeconds=IntArg(args,"--record",0);recording=recordSeconds>0;
  finaleSnapshotsOnly964=Array.Exists(args,a=>a=="--finale-snapshots-only");
  finaleSnapshotPending964=false;
  // Snapshot-only mode rejects --record, --video and --ffmpeg by throwing before any run is
  // started.
  if(finaleSnapshotsOnly964){
   if(recording||Array.Exists(args,a=>a=="--video"||a=="--ffmpeg"))
    throw new ArgumentException("Snapshot-only mode excludes recording and video flags");
  }
  if(finaleSnapshotsOnly964)Log("FINALE_SNAPSHOTS_ONLY enabled no video or frame sequence");
  // The start stage is clamped to 0..5 and the encounter index has a floor of 0.
  startStage=Mathf.Clamp(IntArg(args,"--start-stage",0),0,5);
  startEncounter=Mathf.Max(0,IntArg(args,"--encounter",0));
  slamTest=Array.Exists(args,a=>a=="--slam");
  // --slam implies the deadnet fixture, and the depth defaults to 60 with a floor of 1.
  deadnetDepth=(Array.Exists(args,a=>a=="--deadnet")||slamTest)?Mathf.Max(1,IntArg(args,"--depth",60)):0;
  deadnetEntry=Array.Exists(args,a=>a=="--entry");
  // Finale pacing is ignored whenever the deadnet fixture is active.
  bot.finalePacing=Array.Exists(args,a=>a=="--finale-pacing")&&deadnetDepth<=0;
  // Deadnet runs always begin at the last stage with all six chapters. When recording, their
  // length is raised to at least 7200 s for slam and 900 s otherwise.
  if(deadnetDepth>0){startStage=5;bot.chapters=6;if(recording)recordSeconds=Mathf.Max(recordSeconds,slamTest?7200f:900f);}
  int ff=Array.IndexOf(args,"--ffmpeg"),vi=Array.IndexOf(args,"--video");
  // The encoder and output path are set only when both flags are present and each is followed by a
  // value; otherwise these fields are left as they were.
  if(ff>=0&&vi>=0&&ff+1<args.Length&&vi+1<args.Length){videoEncoder=args[ff+1];videoPath=args[vi+1];}
  Prefs.seeds.Clear();int seed=IntArg(args,"--seed",-1);for(int i=0;i<6;i++)if(seed>=0)Prefs.seeds[i.ToString()]=seed;
  Prefs.claimed.Clear();
  Prefs.districtMission="";
  // Deadnet runs keep the stored difficulty; every other playtest uses difficulty 1.
  if(deadnetDepth<=0)Prefs.difficulty=1;
  Prefs.loadouts.Remove(hero);
  // The chapter limit is raised to at least startStage+1, so the run does not finish as soon as it
  // arrives. For example, --start-stage 5 --chapters 2 runs with chapters=6.
  if(startStage>0||startEncounter>0){bot.chapters=Mathf.Max(bot.chapters,startStage+1);StartRun(hero,startStage,startEncounter);}else NewGame(hero);
  if(seed>=0&&startStage==0&&startEncounter==0)for(int i=0;i<6;i++)Prefs.seeds[i.ToString()]=seed;
  Log("PLAYTEST: "+hero+" chapters="+bot.chapters+(recording?" record="+recordSeconds+"s":""));
  Log("PLAYTEST_PROFILE endgame_rank="+EndgameAccount.Rank+" full_campaign="+Prefs.fullCampaignCompleted+" difficulty="+Prefs.difficulty+" requested_seed="+seed);
  if(bot.finalePacing)Log(string.Format("FINALE_PACING target={0:0}-{1:0}s ordinary_health={2:0.00} fixture_level={3} hero_budget={4:0.00} ordinary_effective={5:0.00}",Foe.FinalChapterMinSeconds,Foe.FinalChapterMaxSeconds,Foe.FinalChapterHealthScale,Foe.FinalChapterFixtureLevel,Foe.FinalChapterHeroHealthScale(hero),Foe.FinalChapterHealthScale*Foe.FinalChapterHeroHealthScale(hero)));
 }
 /// <summary>
 /// Runs at most once, and only for a nonzero start stage. The level is 4+5×stage, so stage 3 gives
 /// 19. Each loot kind gives one item of tier 3 at level 16 or above, else tier 2, made with
 /// min(30, stage×5+2), which is 17 for stage 3. Health is refilled after the equipment is
 /// recalculated.
 /// </summary>
 void BoostForStart(){if(levelBoosted||hero==null||startStage==0)return;levelBoosted=true;
  hero.level=Mathf.Clamp(4+startStage*5,1,30);if(bot.finalePacing&&startStage==5)hero.level=Foe.FinalChapterFixtureLevel;foreach(var kind in ItemCatalog.LootKinds(hero.kind))hero.AddItem(ItemCatalog.Make(kind,hero.level>=16?3:2,false,hero.kind,Mathf.Min(30,startStage*5+2),hero.level));
  EquipUpgrades();hero.RecalculateEquipment();hero.hp=hero.maxHp;}
 /// <summary>
 /// Before the first capture, warm-up time is accumulated. Outside chapter one's live play,
 /// recording waits for live combat or for 240 unscaled seconds. Fixing captureFramerate at 30
 /// makes each captured frame one thirtieth of a game second.
 /// </summary>
 void RecordFrame(){
  if(finaleSnapshotsOnly964){SnapshotFinaleOnly964();return;}
    if(!recording||bot.done)return;
  // In deadnet runs, live combat means either fixture object exists; otherwise it means an active
  // encounter with enemies.
  bool liveCombat=deadnetDepth>0?deadnet!=null||slam!=null:encounterActive&&Enemies().Count>0;
  if(!recordStarted){recordWarmup+=Time.unscaledDeltaTime;
   if(stage!=0||mode!=GameMode.Play||hero==null){
    if(!liveCombat&&recordWarmup<240)return;}
   recordStarted=true;Time.captureFramerate=30;Log("RECORD: start at chapter "+(stage+1)+" encounter "+encounter);}
  // The frame number is passed before the increment so each coroutine keeps its own index.
  StartCoroutine(CaptureJpg(Path.Combine(OutDir(),"frame_"+recordFrame.ToString("00000")+".jpg"),recordFrame));recordFrame++;
    // Recording stops after recordSeconds×30 frames, so 900 s gives 27000 frames.
    if(recordFrame>=recordSeconds*30){Log("RECORD: "+recordFrame+" frames");bot.done=true;CloseVideo();log?.Close();Application.Quit();}}

 /// <summary>
 /// Acts only during the live finale at stage 5, outside an intermission (finaleNext &lt; 0), for a
 /// tier 0..2 whose bit is not yet set. The pending flag stops a second still from being queued for
 /// the same tier before the first one finishes.
 /// </summary>
 void SnapshotFinaleOnly964(){
  if(bot==null||bot.done||finaleSnapshotPending964||stage!=5||deadnetStarted||InHaven||mode!=GameMode.Play||hero==null||boss==null||!boss.IsFinale||boss.dead||boss.finaleNext>=0||cam==null)return;
  int requestedTier=boss.finaleTier;
  if(requestedTier<0||requestedTier>2||(recordedViewportTiers809&(1<<requestedTier))!=0)return;
  finaleSnapshotPending964=true;
  StartCoroutine(CaptureFinaleStill964(requestedTier));
 }
 /// <summary>
 /// State is checked again after the end-of-frame wait, since the fight may have moved on. The tier
 /// bit is only set inside RecordFinaleViewport809, so an early exit lets the tier be tried again
 /// later. The finally block always clears the pending flag and frees the texture.
 /// </summary>
 IEnumerator CaptureFinaleStill964(int requestedTier){
  yield return new WaitForEndOfFrame();
  Texture2D shot=null;
  try{
   if(bot==null||bot.done||boss==null||boss.dead||boss.finaleNext>=0||boss.finaleTier!=requestedTier||mode!=GameMode.Play)yield break;
   shot=RenderScreenshot(true);
   string path=Path.Combine(OutDir(),"finale_snapshot_tier"+requestedTier+".jpg");
   File.WriteAllBytes(path,shot.EncodeToJPG(90));
   RecordFinaleViewport809(path,Time.frameCount,shot);
   Log("FINALE_SNAPSHOT_ONLY tier="+requestedTier+" still_only");
  }finally{
   if(shot!=null)Destroy(shot);
   finaleSnapshotPending964=false;
  }
 }
 /// <summary>
 /// The viewport metadata is recorded from the same texture before it is encoded.
 /// </summary>
 IEnumerator CaptureJpg(string path,int capturedFrame){yield return new WaitForEndOfFrame();var shot=RenderScreenshot(true);
  RecordFinaleViewport809(path,capturedFrame,shot);
  var jpg=shot.EncodeToJPG(90);
  // On the first capture, the red channel of every 997th pixel is sampled. A spread of 10 or less
  // counts as a blank frame and sets captureFailed, which fails the whole playtest.
  if(recordFrame<=1){var pixels=shot.GetPixels32();int lo=255,hi=0;for(int i=0;i<pixels.Length;i+=997){lo=Mathf.Min(lo,pixels[i].r);hi=Mathf.Max(hi,pixels[i].r);}
   bot.captureFailed|=hi-lo<=10;File.WriteAllBytes(Path.Combine(OutDir(),"video_preview.jpg"),jpg);Log("VIDEO_FRAME_CHECK "+(bot.captureFailed?"FAIL":"PASS")+" explicit world/post/UI cameras");}
  Destroy(shot);
  // Without an encoder, each frame is written as its own JPG.
  if(videoEncoder==null){File.WriteAllBytes(path,jpg);yield break;}
  // The encoder starts on the first frame, reads MJPEG from stdin at 30 fps and scales the video
  // to 1280 pixels wide. Double quotes in the path are escaped for the argument string.
  if(videoProcess==null){if(bot.done)yield break;var info=new System.Diagnostics.ProcessStartInfo(videoEncoder,"-y -loglevel error -f image2pipe -framerate 30 -c:v mjpeg -i - -vf scale=1280:-2 -c:v libx264 -preset veryfast -crf 25 -pix_fmt yuv420p -movflags +faststart \""+videoPath.Replace("\"","\\\"")+"\""){UseShellExecute=false,RedirectStandardInput=true,CreateNoWindow=true};
   videoProcess=System.Diagnostics.Process.Start(info);}
  // After a write failure the encoder field is cleared, so later frames fall back to per-frame
  // files.
  try{videoProcess.StandardInput.BaseStream.Write(jpg,0,jpg.Length);}catch(Exception e){Log("VIDEO write failed: "+e.Message);videoEncoder=null;}}
 /// <summary>
 /// Projects all eight box corners to the screen. Bits 0, 1 and 2 of i pick max x, y and z, so i=5
 /// (binary 101) is (max x, min y, max z). The returned rect spans the projected x and y extremes.
 /// </summary>
 Rect RecordedScreenBounds809(Bounds bounds){
  var min=new Vector2(float.PositiveInfinity,float.PositiveInfinity);
  var max=new Vector2(float.NegativeInfinity,float.NegativeInfinity);
  for(int i=0;i<8;i++){
   var corner=new Vector3(
    (i&1)==0?bounds.min.x:bounds.max.x,
    (i&2)==0?bounds.min.y:bounds.max.y,
    (i&4)==0?bounds.min.z:bounds.max.z);
   var p=cam.WorldToScreenPoint(corner);
   min=Vector2.Min(min,p);max=Vector2.Max(max,p);
  }
  return Rect.MinMaxRect(min.x,min.y,max.x,max.y);
 }
 /// <summary>
 /// During normal recording this needs capture to have started; snapshot-only mode skips that
 /// check. The remaining guards match the finale checks in SnapshotFinaleOnly964.
 /// </summary>
 void RecordFinaleViewport809(string path,int capturedFrame,Texture2D shot){
  if((!finaleSnapshotsOnly964&&(!recording||!recordStarted))||bot==null||stage!=5||deadnetStarted||InHaven||mode!=GameMode.Play||hero==null||boss==null||!boss.IsFinale||boss.dead||boss.finaleNext>=0||cam==null||shot==null)return;
  int tier=boss.finaleTier;
  if(tier<0||tier>2||(recordedViewportTiers809&(1<<tier))!=0)return;
  // The tier bit is set before the try block, so a tier whose JSON write fails is not retried.
  recordedViewportTiers809|=1<<tier;
  try{
   var snapshot=new RecordedViewport809{
    frame_name=Path.GetFileName(path),tier=tier,recorded_frame=capturedFrame,unity_frame=Time.frameCount,
    stage=stage,render_width=shot.width,render_height=shot.height,
    screen_width=Screen.width,screen_height=Screen.height,capture_wide=captureWide,video_stream=videoEncoder!=null,
    zoom_override=zoomOverride,orthographic=cam.orthographic,camera_half_height=cam.orthographicSize,camera_aspect=cam.aspect,
    camera_position=cam.transform.position,camera_pixel_rect=cam.pixelRect,screen_safe_area=Screen.safeArea,
    retained_nullwyrm_half_height=nullwyrmCameraHalfHeight786,
    capture_framerate=Time.captureFramerate,boss_name=boss.FinaleName,hero_kind=hero.kind,
    hero_anchor_world=hero.Position,boss_anchor_world=boss.Position,
    hero_anchor_screen=cam.WorldToScreenPoint(hero.Position),boss_anchor_screen=cam.WorldToScreenPoint(boss.Position),
    hero_world_bounds=hero.VisualBounds,boss_world_bounds=boss.VisualBounds,
    hud_root_active=hud!=null&&hud.root!=null&&hud.root.gameObject.activeInHierarchy,
    compact=hud!=null&&hud.minimap!=null&&hud.minimap.IsCompact};
   snapshot.hero_screen_bounds=RecordedScreenBounds809(snapshot.hero_world_bounds);
   snapshot.boss_screen_bounds=RecordedScreenBounds809(snapshot.boss_world_bounds);
   if(hud!=null){
    // Each HUD panel reports whether it is active and, through the out parameter, its screen
    // bounds.
    snapshot.target_active=NullwyrmPanelBounds786(hud.TargetPanel,out snapshot.target_screen_bounds);
    snapshot.vitals_active=NullwyrmPanelBounds786(hud.VitalsPanel,out snapshot.vitals_screen_bounds);
    snapshot.comms_active=NullwyrmPanelBounds786(hud.CommsPanel,out snapshot.comms_screen_bounds);
    snapshot.minimap_active=NullwyrmPanelBounds786(hud.minimap!=null?hud.minimap.FrameBounds:null,out snapshot.minimap_screen_bounds);
    snapshot.objective_active=NullwyrmPanelBounds786(hud.ObjectivePanel,out snapshot.objective_screen_bounds);
   }
   File.WriteAllText(Path.Combine(OutDir(),"finale_viewport_tier"+tier+".json"),JsonUtility.ToJson(snapshot,true)+"\n");
   Log("FINALE_VIEWPORT_SNAPSHOT tier="+tier+" frame="+capturedFrame+" observation_only");
  }catch(Exception e){Log("FINALE_VIEWPORT_SNAPSHOT_ERROR tier="+tier+" "+e.Message);}
 }
 /// <summary>
 /// Flushing and closing stdin lets the encoder finish the file; the wait is capped at 120000 ms.
 /// The process handle is cleared even when closing fails.
 /// </summary>
 void CloseVideo(){if(videoProcess==null)return;try{videoProcess.StandardInput.BaseStream.Flush();videoProcess.StandardInput.Close();videoProcess.WaitForExit(120000);Log("VIDEO written: "+videoPath);}catch(Exception e){Log("VIDEO close failed: "+e.Message);}videoProcess=null;}

 /// <summary>
 /// The deadnet fixture starts once the hero is in play; other runs apply the start-stage boost
 /// instead.
 /// </summary>
 void PlaytestFrame(){if(bot.done)return;
  if(deadnetDepth>0&&mode==GameMode.Play&&hero!=null&&!deadnetStarted)StartDeadnetFixture();else BoostForStart();
  // Offline recording is deterministic: 30 captures correspond to 30 fixed
  // 30 Hz simulation steps. Normal playtests still advance eight checked steps
  // per rendered frame.
  for(int step=recordStarted?1:8;step-->0;){
  if(mode==GameMode.StageCard){menus.PendingContinue();continue;}
  if(mode==GameMode.Complete){FinishPlaytest(true);return;}
  // With finale pacing, the fifth death ends the run as a failure; otherwise the encounter is
  // restarted with its timer reset.
  if(mode==GameMode.Dead){bot.deaths++;Log($"  DEATH chapter {stage+1} encounter {encounter} level {hero.level}");if(bot.finalePacing&&bot.deaths>=5){Log("PLAYTEST_DEATH_LIMIT: finale pacing fixture stopped after five deaths without completion");FinishPlaytest(false);return;}RestartEncounter();bot.encounterTime=0;continue;}
  if(slamTest&&deadnetStarted&&SlamTestFrame())return;
  if(MilitaryNetBotEnter2400())continue;
  // Counts consecutive steps spent outside play. At exactly 600 it logs a stall once and resumes
  // from the pause, inventory or skills screens. Returning here ends this frame's steps.
  if(mode!=GameMode.Play||hero==null){if(++bot.offPlayFrames==600){Log($"  STALL mode {mode} chapter {stage+1} encounter {encounter} hero {hero!=null}");if(hero!=null&&(mode==GameMode.Pause||mode==GameMode.Inventory||mode==GameMode.Skills))Resume();}return;}bot.offPlayFrames=0;
  if(deadnetStarted&&!slamTest&&DeadnetTestFrame())return;
  // Chapter one's time is kept as openingClear for the pacing check. Reaching a stage equal to the
  // chapter limit finishes the run, so chapters=2 ends on entering stage 2.
  if(bot.lastStage!=stage&&!deadnetStarted){if(bot.lastStage>=0)Log($"CHAPTER {bot.lastStage+1} complete in {bot.chapterTime:0}s");
   if(bot.lastStage==0)bot.openingClear=bot.chapterTime;
   if(stage>=bot.chapters){FinishPlaytest(true);return;}
   bot.lastStage=stage;Log("PLAYTEST_CHAPTER_SEED stage="+stage+" seed="+chapterSeed);bot.chapterTime=0;bot.lastEncounter=-1;}
  // Logs stats for the cleared encounter, resets its timer and re-equips upgrades.
  if(bot.lastEncounter!=encounter){if(bot.lastEncounter>=0)Log($"  cleared {stage+1}.{bot.lastEncounter} in {bot.encounterTime:0}s  level {hero.level}  life {hero.hp:0}/{hero.maxHp:0}  potions {hero.potions}");
   bot.lastEncounter=encounter;bot.encounterTime=0;EquipUpgrades();}
  // Bot presses are cleared after every step, so each press lasts exactly one step.
  Think();TickWorld(BotStep,true);Encounters(BotStep);TrackFinalePlaytest(BotStep);MilitaryNetBotRecord2400(BotStep);Controls.Bot.pressed.Clear();bot.simTime+=BotStep;bot.encounterTime+=BotStep;
  // Story side operations do not count toward chapter pacing.
  if(sideOp==null||!sideOp.story)bot.chapterTime+=BotStep;
  // Ordinary encounters keep the fixed 300-second guard; the live finale of
  // the boss chapter uses its own watchdog.
  float timeoutLimit=stage==5&&role=="boss"&&boss!=null&&boss.IsFinale
   ?Foe.FinaleWatchdogSeconds:300f;
  // A timeout applies only to the same encounter, outside the haven, with no deadnet or slam
  // fixture active. It logs diagnostics, kills every foe and collects each unopened mission or
  // node pickup by moving the hero onto it. If the encounter is still inactive, the hero is moved
  // next to the objective. Each timeout fails the playtest.
  if(encounter==bot.lastEncounter&&encounter<beats.Count&&bot.encounterTime>timeoutLimit&&deadnet==null&&slam==null&&!InHaven){bot.timeouts++;Log($"  TIMEOUT chapter {stage+1} encounter {encounter} role {role} active {encounterActive} enemies {Enemies().Count} at {Iso.Cell(hero.Position)}");var o=pickups.Find(p=>p!=null&&p.kind=="mission");
   Log($"    objective {Iso.Cell(ObjectivePosition())} pending {missionPending} done {missionDone} waves {wavesLeft} terminal {(o!=null?Iso.Cell(o.Position)+" d="+Vector2.Distance(o.Position,hero.Position).ToString("0"):"none")} near {(NearInteractable()!=null?NearInteractable().kind:"none")} sight {o!=null&&world.ClearSight(hero.Position,o.Position)}");
   foreach(var f in foes)if(f!=null&&!f.dead)Log($"    foe {f.kind} at {Iso.Cell(f.Position)}");
   KillAll();foreach(var n in pickups.FindAll(p=>p!=null&&(p.kind=="mission"||p.kind=="node")&&!p.opened)){hero.Position=n.Position;n.Collect();}
   if(!encounterActive&&encounter<beats.Count)hero.Position=world.NearestWalkable(ObjectivePosition());bot.encounterTime=0;}
  }
 }
 /// <summary>
 /// The tier is clamped to 0..2. The first time a tier is seen, it closes the log for the previous
 /// tier and stores the new tier's max health.
 /// </summary>
 void TrackFinalePlaytest(float dt){
  if(stage!=5||deadnetStarted||InHaven||boss==null||!boss.IsFinale)return;
  int tier=Mathf.Clamp(boss.finaleTier,0,2);
  if(!bot.finaleTiersSeen[tier]){
   if(bot.lastFinaleTier>=0)Log(string.Format("FINALE_TIER_COMPLETE tier={0} fight={1:0.00}s transition={2:0.00}s",
    bot.lastFinaleTier+1,bot.finaleTierSeconds[bot.lastFinaleTier],
    bot.finaleTransitionSeconds[bot.lastFinaleTier]));
   bot.finaleTiersSeen[tier]=true;bot.finaleTierHealth[tier]=boss.maxHp;bot.lastFinaleTier=tier;
   Log(string.Format("FINALE_TIER_ENTER tier={0} name={1} health={2:0} chapter_elapsed={3:0.00}s level={4}",tier+1,boss.FinaleName,boss.maxHp,bot.chapterTime,hero.level));
  }
  // Boss death is logged only once, and from then on no further time is counted.
  if(boss.dead){
   if(!bot.finaleFinished){
    bot.finaleFinished=true;
    Log(string.Format("FINALE_TIER_COMPLETE tier={0} fight={1:0.00}s boss_total={2:0.00}s chapter_elapsed={3:0.00}s",
     tier+1,bot.finaleTierSeconds[tier],bot.finaleSeconds,bot.chapterTime));
   }
   return;
  }
  bot.finaleSeconds+=dt;
  // A positive finaleNext marks the intermission before the next tier.
  if(boss.finaleNext>0)bot.finaleTransitionSeconds[boss.finaleNext-1]+=dt;
  else bot.finaleTierSeconds[tier]+=dt;
 }
 /// <summary>
 /// A run passes when there are no capture failures, timeouts or stuck events, and when chapter one
 /// either was never measured or took at most 300 s. Deaths alone do not fail an ordinary run.
 /// </summary>
 void FinishPlaytest(bool completed=true){bot.done=true;CloseVideo();bool ok=!bot.captureFailed&&bot.timeouts==0&&bot.stuckEvents==0&&(bot.openingClear<0||bot.openingClear<=300);
  if(bot.openingClear>300)Log("OPENING_PACING_FAIL: chapter one exceeds five minutes");
  if(bot.lastStage==5&&!deadnetStarted){Log(completed?$"CHAPTER 6 complete in {bot.chapterTime:0.00}s":$"CHAPTER 6 incomplete after {bot.chapterTime:0.00}s");Log(string.Format("FINALE summary: boss {0:0.00}s chaos {1:0.00}s/{2:0}hp dragon {3:0.00}s/{4:0}hp fusion {5:0.00}s/{6:0}hp transitions {7:0.00}/{8:0.00}s",bot.finaleSeconds,bot.finaleTierSeconds[0],bot.finaleTierHealth[0],bot.finaleTierSeconds[1],bot.finaleTierHealth[1],bot.finaleTierSeconds[2],bot.finaleTierHealth[2],bot.finaleTransitionSeconds[0],bot.finaleTransitionSeconds[1]));}
  // A finale pacing pass also needs a completed sixth chapter within the target time range, all
  // three tiers seen, the boss finished and zero deaths.
  if(bot.finalePacing){bool pace=completed&&bot.lastStage==5&&bot.chapterTime>=Foe.FinalChapterMinSeconds&&bot.chapterTime<=Foe.FinalChapterMaxSeconds;bool tiers=bot.finaleFinished&&bot.finaleTiersSeen[0]&&bot.finaleTiersSeen[1]&&bot.finaleTiersSeen[2];bool pass=pace&&tiers&&bot.deaths==0&&bot.timeouts==0&&bot.stuckEvents==0;Log(string.Format("{0}: chapter={1:0.00}s target={2:0}-{3:0}s all_forms={4} deaths={5} stuck={6} timeouts={7}",pass?"FINALE_PACING_PASS":"FINALE_PACING_FAIL",bot.chapterTime,Foe.FinalChapterMinSeconds,Foe.FinalChapterMaxSeconds,tiers,bot.deaths,bot.stuckEvents,bot.timeouts));ok&=pass;}
  Log(string.Format("PLAYTEST summary: sim {0:0}s  deaths {1}  stuck {2}  timeouts {3}  final level {4}  military_net_seconds {5:0.0}",bot.simTime,bot.deaths,bot.stuckEvents,bot.timeouts,hero!=null?hero.level:0,militaryNetBotSeconds2400));Log(ok?"PLAYTEST_PASS":"PLAYTEST_FAIL");log?.Close();Application.Quit(ok?0:1);}
}
}
