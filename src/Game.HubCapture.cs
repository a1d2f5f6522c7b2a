/*
 * Runs scripted in-game checks of the Capital hub and its lookout, and provides a screenshot
 * helper. Each check drives the live game (building stages, entering and leaving havens, using
 * services) and then passes a condition to Check, yielding frames so the world can settle.
 * CapitalHubChecks saves a hub_return checkpoint in Prefs.gateway and tests that transfers keep
 * it. It also checks the lookout roster for every hero at stages 3 and 4, and at stage 3 runs
 * PracticeChecks. HubCapture runs CapitalCapture, logs pass or fail from the shared failures count
 * and quits with a matching exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace SeltaVik {
  public partial class Game:MonoBehaviour {
    IEnumerator CapitalHubChecks(){
      // Clearing the completion flags and the gateway gives a fresh campaign state; the last line
      // of this method sets both flags back to true.
      Prefs.campaignComplete=false;Prefs.fullCampaignCompleted=false;Prefs.gateway=new Dictionary<string,object>();
      EndgameAccount.Data()["restoration"]=15;chosen="seltavik";stage=2;BuildStage();
      EnterHaven(true,"capital");
      // At stage 2, entering with the "capital" site is expected to leave the hero outside any
      // haven.
      Check(!InHaven&&!CapitalAvailable,"Capital stays locked before the chapter-3 story ends");
      // Gold 1234 and hp 54 are marker values that are compared again after the hub transfers, and
      // returnPosition is compared after LeaveHaven.
      stage=3;BuildStage();hero.gold=1234;hero.hp=54f;var returnPosition=hero.Position;
      // LeaveHaven should return to this checkpoint; stage 3 and encounter 4 are what the later
      // return check expects.
      Prefs.gateway["hub_return"]=new Dictionary<string,object>{{"stage",3},{"encounter",4},{"boss_defeated",false},{"position",new List<object>{returnPosition.x,returnPosition.y}}};
      DiscoverCapital();yield return Frames(3);
      Check(InHaven&&HavenSite=="capital"&&J.B(Prefs.gateway,"capital_found"),"chapter-3 transition discovers Capital Refuge");
      Check(world.zones.Count==9,"all nine Capital districts build");
      // Each district's cell is converted with Iso.World and snapped to the nearest walkable point
      // before the reachability test.
      foreach(var zone in world.zones)Check(world.Reachable(hero.Position,world.NearestWalkable(Iso.World(zone.at))),"Capital district reachable: "+zone.name);
      foreach(var p in pickups)if(p!=null&&p.kind=="service"){Check(world.Reachable(hero.Position,p.Position),"Capital service reachable: "+p.key);Check(p.HasServiceVisual,"Capital service has a rendered sprite: "+p.key);}
      Check(J.B(HavenLayout,"open")&&J.Arr(HavenLayout,"links").Count==0&&!pickups.Exists(p=>p.key.StartsWith("hub_hero_")),"refuge is open outdoor space without hallway links or interior hero NPCs");
      // A distance under 1 proves the point itself is walkable rather than merely near a walkable
      // spot.
      foreach(var free in new[]{new Vector2(36,62),new Vector2(68,62),new Vector2(66,35)}){
        var p=Iso.World(free);Check(Vector2.Distance(world.NearestWalkable(p),p)<1&&world.Reachable(hero.Position,p),"free movement between refuge neighborhoods: "+free);
      }
      UseService(pickups.Find(p=>p.key=="hub_lookout"));
      Check(HavenSite=="lookout"&&world.zones.Count==1&&!J.B(HavenLayout,"open"),"refuge doorway loads a separate lookout map");
      Check(J.V2(J.Get(J.Obj(J.Arr(HavenLayout,"rooms")[0]),"size"))==new Vector2(41,29),"main lookout expanded to 41 by 29 cells");
      foreach(var p in pickups)if(p.kind=="service"){Check(p.HasServiceVisual&&world.Reachable(hero.Position,p.Position),"lookout service reachable and rendered: "+p.key);}
      // Rewriting the same checkpoint means the check after the round trip measures only what
      // SwitchHaven does to it.
      Prefs.gateway["hub_return"]=new Dictionary<string,object>{{"stage",3},{"encounter",4},{"boss_defeated",false},{"position",new List<object>{returnPosition.x,returnPosition.y}}};
      SwitchHaven("arlington");SwitchHaven("capital");
      Check(J.I(J.Obj(Prefs.gateway,"hub_return"),"encounter")==4&&hero.gold==1234&&Mathf.Abs(hero.hp-54f)<1,"hub transfers preserve checkpoint, gold and health");
      // Clearing InHaven, rebuilding and calling EnterHaven with no site simulates continuing a
      // save, so the remembered site must be used.
      InHaven=false;BuildStage();EnterHaven(true);Check(InHaven&&HavenSite=="capital","saved Capital visit restores the correct hub");
      UseService(pickups.Find(p=>p.key=="hub_lookout"));
      InHaven=false;BuildStage();EnterHaven(true);
      Check(InHaven&&HavenSite=="lookout","Continue restores the separate lookout map");
      LeaveHaven();Check(stage==3&&encounter==4&&Vector2.Distance(hero.Position,returnPosition)<1,"Capital returns to the original campaign position/encounter");
      // Five heroes times two stages gives ten runs, and PracticeChecks runs only in the five
      // stage-3 runs.
      foreach(var player in new[]{"seltavik","angela","lyra","paladin","codebreaker"})foreach(var storyStage in new[]{3,4}){
        chosen=player;stage=storyStage;BuildStage();
        Prefs.gateway["hub_return"]=new Dictionary<string,object>{{"stage",storyStage},{"encounter",0}};
        EnterHaven(true,"capital");UseService(pickups.Find(p=>p.key=="hub_lookout"));yield return Frames(2);
        var lookoutHeroes=pickups.FindAll(p=>p!=null&&p.key.StartsWith("hub_hero_"));
        Check(!lookoutHeroes.Exists(p=>p.person=="hero:"+player),"no duplicate playable hero in lookout: "+player);
        Check(lookoutHeroes.Exists(p=>p.person=="hero:codebreaker")==(storyStage>=4&&player!="codebreaker"),"Karen appears only after Arcade Crown: "+player+"/"+storyStage);
        // For example, seltavik at stage 3 expects 3 lookout heroes without codebreaker, and
        // seltavik at stage 4 expects 4 with codebreaker. Codebreaker at stage 3 expects 4, none
        // of them itself.
        Check(lookoutHeroes.Count==(storyStage==3&&player!="codebreaker"?3:4),"correct lookout roster: "+player+"/"+storyStage);
        if(storyStage==3)yield return PracticeChecks(player);
        LeaveHaven();
      }
      Prefs.campaignComplete=Prefs.fullCampaignCompleted=true;Log("CAPITAL_HUB_CHECKS_COMPLETE");
    }
    IEnumerator HubCapture(){
      yield return Frames(5);Prefs.difficulty=1;
      yield return CapitalCapture();
      Log(failures==0?"HUB_CAPTURE_PASS":"HUB_CAPTURE_FAIL failures="+failures);
      // The exit code is 1 when any check failed and 0 otherwise, so an external runner can read
      // the result.
      log?.Close();Application.Quit(failures!=0?1:0);
    }


    /// <summary>Proves a lookout's range, simulation timing, cleanup, recovery and clean exits.</summary>
    IEnumerator PracticeChecks(string player){
      // Known values are set here so the later checks can prove each practice exit restores them
      // exactly.
      hero.godMode=false;hero.hp=54f;hero.resource=47f;hero.potions=2;
      // Gold, xp and the pickup count are kept to show that simulation kills grant no loot or
      // experience.
      var origin=hero.Position;int gold=hero.gold,xp=hero.xp,items=pickups.Count;
      Check(StartLookoutPractice(false),player+" starts range");
      var target=foes.Find(f=>f.practice);var targetPosition=target.Position;
      // After 50 damage, the target's hp must be back at maxHp, which shows practice targets are
      // replenished.
      target.TakeDamage(50f,hero.Position,false,"physical");
      Check(practiceDamage>0&&target.hp==target.maxHp,player+" range measures damage and replenishes targets");
      ShowPause();float pausedTime=practiceTime;yield return Frames(4);
      Check(practiceTime==pausedTime,player+" practice timer pauses with menus");Resume();
      hero.resource=100f;
      // Places the hero 65 world units below the target, snapped to walkable ground, facing it.
      hero.Position=world.NearestWalkable(target.Position+new Vector2(0f,-65f));
      autoAim=target.Position;hero.facing=(target.Position-hero.Position).normalized;
      yield return Frames(4);
      Check(hero.BasicAttack(),player+" can attack during practice");
      // Waiting 1.2 seconds lets the attack land; damage above 50 shows it counted beyond the
      // scripted hit.
      yield return Seconds(1.2f);autoAim=null;
      Check(Vector2.Distance(target.Position,targetPosition)<1f,player+" range target stays stationary");
      Check(practiceDamage>50f,player+" actual attack hits range target");
      // A 31-second tick ends the range session, which should save a record of at least the 50
      // scripted damage.
      TickLookoutPractice(31f);
      Check(!LookoutPractice&&J.I(LookoutRecords,player+":range")>=50,player+" range timer saves personal record");
      Check(Mathf.Abs(hero.hp-54f)<.1f&&hero.resource==47f&&hero.potions==2&&!hero.godMode&&Vector2.Distance(hero.Position,origin)<1f,player+" range restores health, resources, potions, protection and position");

      Check(StartLookoutPractice(true),player+" starts simulation");
      // The list is copied because kills may change foes during the loop. Invulnerability and
      // block are cleared so the 1e6 hit kills each of the three expected enemies.
      foreach(var enemy in new List<Foe>(foes))if(enemy.practice){enemy.invincible=0f;enemy.blockTime=0f;enemy.TakeDamage(1e6f,hero.Position,false,"physical");}
      Check(practiceKills==3&&hero.gold==gold&&hero.xp==xp&&pickups.Count==items,player+" simulation counts kills without loot or XP");
      // A tiny tick is enough to spawn the next pack of three.
      TickLookoutPractice(.01f);
      Check(foes.FindAll(f=>f.practice&&!f.dead).Count==3,player+" simulation starts next mixed pack");
      // A 46-second tick ends the simulation, after which no practice foes may remain.
      TickLookoutPractice(46f);
      Check(!LookoutPractice&&J.I(LookoutRecords,player+":simulation")>=3&&!foes.Exists(f=>f.practice),player+" simulation completes and removes practice enemies");

      StartLookoutPractice(true);
      var opponent=foes.Find(f=>f.practice&&!f.dead);
      var opponentOrigin=opponent.Position;
      float opponentTravel=0f;
      autoAim=opponent.Position;hero.Position=world.NearestWalkable(opponent.Position+new Vector2(0f,-90f));
      yield return Frames(4);
      // 90 iterations, each advancing the world through TickWorld, with one frame yielded every 15
      // iterations (6 frames in all) and a cast at iteration 15.
      for(int t=0;t<90;t++){
        // Aim falls back to any live practice foe once the first opponent dies.
        autoAim=opponent!=null&&!opponent.dead?opponent.Position:foes.Find(f=>f.practice&&!f.dead)?.Position;
        if(autoAim!=null)hero.facing=(autoAim.Value-hero.Position).normalized;
        hero.BasicAttack();if(t==15)hero.Cast(0);
        // opponentTravel keeps the largest distance from the start, so it still counts movement if
        // the opponent later stops.
        TickWorld(BotStep,true);if(opponent!=null)opponentTravel=Mathf.Max(opponentTravel,Vector2.Distance(opponent.Position,opponentOrigin));
        if(t%15==0)yield return Frames(1);
      }
      autoAim=null;
      Log(player+" practice live: damage="+practiceDamage+" opponent moved="+(opponent!=null?Vector2.Distance(opponent.Position,opponentOrigin):-1f)+" hero="+Iso.Cell(hero.Position)+" active="+LookoutPractice);
      Check(practiceDamage>0&&(opponent==null||opponent.dead||opponentTravel>2f),player+" live simulation combat deals damage and enemies advance");
      FinishLookoutPractice(false);
      // Opening gear must cancel practice safely before changing equipment.
      StartLookoutPractice(false);
      ShowInventory();
      Check(!LookoutPractice&&!hero.godMode,player+" opening inventory safely stops practice before changing gear");
      Resume();

      StartLookoutPractice(false);
      UseService(pickups.Find(p=>p.key=="hub_capital"));
      // Cell (52,23) is where the hero should reappear outside the lookout after exiting.
      Check(!LookoutPractice&&HavenSite=="capital"&&!hero.godMode&&hero.hp==54f&&Vector2.Distance(hero.Position,world.NearestWalkable(Iso.World(new Vector2(52,23))))<1,player+" lookout exit cancels training and returns outside its entrance");
      UseService(pickups.Find(p=>p.key=="hub_lookout"));
      // The lookout is re-entered first so this transfer starts from inside it with practice
      // running.
      StartLookoutPractice(false);SwitchHaven("arlington");
      Check(!LookoutPractice&&!hero.godMode&&hero.gold==gold&&hero.hp==54f,player+" hub transfer cancels practice safely");
      SwitchHaven("capital");UseService(pickups.Find(p=>p.key=="hub_lookout"));
      Log("LOOKOUT_ACTIVITIES_CHECKED "+player);
    }

    Texture2D RenderScreenshot(bool showUI=true){
      var target=RenderTexture.GetTemporary(Screen.width,Screen.height,24,RenderTextureFormat.ARGB32);
      presentation.RenderPreview(target);
      // The camera is disabled so it draws only on the explicit Render call below.
      var uiCapture=new GameObject("CaptureUI");var uiCamera=uiCapture.AddComponent<Camera>();uiCamera.enabled=false;
      // An orthographic size of half the screen height gives one world unit per pixel, and a plane
      // distance of 1 keeps canvases inside the 0.1 to 2 clip range.
      uiCamera.orthographic=true;uiCamera.orthographicSize=Screen.height*.5f;uiCamera.transform.position=new Vector3(0,0,-200f);
      uiCamera.nearClipPlane=.1f;uiCamera.farClipPlane=2f;uiCamera.clearFlags=CameraClearFlags.Nothing;uiCamera.targetTexture=target;
      var restored=new List<Canvas>();
      // Cameras do not draw overlay canvases, so enabled root overlay canvases are moved onto the
      // capture camera for one render.
      foreach(var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
        if(canvas.isRootCanvas&&canvas.enabled&&canvas.renderMode==RenderMode.ScreenSpaceOverlay)restored.Add(canvas);
      // With showUI false, the canvases are disabled during the render so only the scene preview
      // is captured.
      foreach(var canvas in restored){canvas.enabled=showUI;canvas.renderMode=RenderMode.ScreenSpaceCamera;canvas.worldCamera=uiCamera;canvas.planeDistance=1f;}
      Canvas.ForceUpdateCanvases();uiCamera.Render();
      // Every collected canvas was enabled before, so setting enabled to true restores its prior
      // state.
      foreach(var canvas in restored){canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.worldCamera=null;canvas.enabled=true;}
      Canvas.ForceUpdateCanvases();
      // ReadPixels reads from the active render texture, so target is made active and the previous
      // one is restored afterwards.
      var previous=RenderTexture.active;RenderTexture.active=target;
      var png=new Texture2D(target.width,target.height,UnityEngine.TextureFormat.RGBA32,false);
      png.ReadPixels(new Rect(0,0,target.width,target.height),0,0);png.Apply();
      RenderTexture.active=previous;uiCamera.targetTexture=null;
      // The temporary texture and capture camera are freed here, and the caller owns the returned
      // Texture2D.
      RenderTexture.ReleaseTemporary(target);Destroy(uiCapture);
      return png;
    }
  }
}
