/*
 * Handles foes and loot for the running game: cursor picking, a per-frame list of living foes with
 * a grid for neighbour lookups, attack-slot budgeting, level and stat scaling at spawn, and kill
 * rewards with loot placement. Enemies() is the shared source of foes; SpawnEnemy, ActorDied and
 * ClearHostileThreats set enemyFrame to -1 so the next call rebuilds. CanCommit counts against the
 * totals that BeginTactics resets each time it runs. Chapter flow runs from EnterPortal through
 * story scenes to AfterChapterStory and then NextChapter, which saves progress before the stage
 * card. Foe deaths feed CountKill, and TickStreak later turns streaks into XP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UI=UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Returns the interactive pickup whose hotspot is nearest the cursor, within 60 units (bd
        /// starts at 3600, 60 squared). A cursor 50 units from a hotspot gives 2500, which is
        /// accepted.
        /// </summary>
        public Pickup HoverPickup(){
            Vector2 w=MouseWorld();Pickup best=null;float bd=60*60;
            foreach(var p in pickups){if(p==null||!p.Interactive)continue;
                // clickable area covers the glow disk under the icon
                float d=(w-(p.Position+new Vector2(0,p.kind=="portal"?80:25))).sqrMagnitude;
                if(d<bd){bd=d;best=p;}
            }return best;
        }
        /// <summary>
        /// Cheap box tests run before the sight check, and the survivors are ranked by distance to
        /// a point 60*s above the feet. For a boss (s=1.7) the box is 68 units to either side and
        /// runs from 10 below the feet to 255 above, and the aim point is 102 up.
        /// </summary>
        public Foe HoverEnemy(){
            Vector2 w=MouseWorld();Foe best=null;float bd=float.MaxValue;
            foreach(var f in Enemies()){float s=f.boss?1.7f:1f;
                float dx=Mathf.Abs(w.x-f.Position.x);float dy=w.y-f.Position.y;
                // body hitbox around the foe, scaled up for bosses
                if(dx>40*s)continue;                 // width
                if(dy<-10)continue;                  // under the feet
                if(dy>150f*s)continue;               // above the head
                if(!world.ClearSight(hero.Position,f.Position))continue; // walls block the cursor
                Vector2 c=w-f.Position-new Vector2(0,60*s);float m=c.sqrMagnitude;
                if(m<bd){bd=m;best=f;}
            }return best;
        }
        // Every living foe in one list for the frame, plus a cell index for nearby lookups.
        // Rebuilt at most once per frame.
        public List<Foe> Enemies(){
            // Repeated calls in one frame return the same list object, so callers share it and
            // must not modify it.
            if(enemyFrame==Time.frameCount)return enemyCache;
            enemyFrame=Time.frameCount;
            enemyCache.Clear();
            // Cell lists are emptied, not removed, so keys from earlier frames stay in the
            // dictionary and their lists are reused.
            foreach(var cell in enemyCells.Values)cell.Clear();
            foreach(var f in foes)if(f!=null&&!f.dead){
                enemyCache.Add(f);
                // Cells are 64 units wide and use floor, so x=-10 falls in column -1 and x=130 in
                // column 2.
                var key=new Vector2Int(Mathf.FloorToInt(f.Position.x/64f),Mathf.FloorToInt(f.Position.y/64f));
                List<Foe> cell; if(!enemyCells.TryGetValue(key,out cell))enemyCells[key]=cell=new List<Foe>();cell.Add(f);
            }
            return enemyCache;
        }
        // Enemies in the cell around a position and its eight neighbours.
        public List<Foe> NearbyEnemies(Vector2 pos){
            // Calling Enemies() first makes sure the grid matches this frame. The returned list is
            // the shared nearby buffer, which is overwritten on the next call.
            Enemies();nearby.Clear();
            var basePos=new Vector2Int(Mathf.FloorToInt(pos.x/64f),Mathf.FloorToInt(pos.y/64f));
            // The 3x3 block always covers at least 64 units on each axis around pos, so foes that
            // close are always included; some farther ones are included too.
            for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)
                if(enemyCells.TryGetValue(basePos+new Vector2Int(dx,dy),out var cell))nearby.AddRange(cell);
            return nearby;
        }
        void BeginTactics(){
            // Counters restart at zero, and a boss in range fills two attack slots.
            activeAttacks=0;activeShooters=0;if(hero==null)return;
            // only foes in range that are attacking or charging right now count
            foreach(Foe f in Enemies())if((f.Position-hero.Position).sqrMagnitude<=650*650&&(f.state==FoeState.Attack||f.Charging)){activeAttacks+=f.boss?2:1;if(f.Ranged)activeShooters++;}
        }
        /// <summary>
        /// Bosses only need a clear line to the hero and never use a slot. Other foes need a free
        /// slot (4 on difficulty 3, otherwise 3), and ranged ones also need fewer than 2 shooters.
        /// Example: with 2 attacks and 1 shooter on normal, a ranged foe is accepted and raises the
        /// counts to 3 and 2, so the next ranged foe is refused.
        /// </summary>
        public bool CanCommit(Foe f){
            if(f.boss)return world.ClearSight(f.Position,hero.Position);
            bool ok=activeAttacks<(Difficulty.Current==3?4:3)&&(!f.Ranged||activeShooters<2);
            if(ok&&!world.ClearSight(f.Position,hero.Position))ok=false;
            if(ok){activeAttacks++;if(f.Ranged)activeShooters++;}return ok;
        }
        // Threat frame: what you are aiming at first, the active boss otherwise.
        public Foe TargetFrame(){
            if(hoveredFoe!=null&&!hoveredFoe.dead)return hoveredFoe;
            var tracked=TrackedBoss();
            // A tracked mini-boss or elite does not have .boss set, so it ranks below a foe struck
            // within the last 2.5 seconds of unscaled time.
            if(tracked!=null&&tracked.boss)return tracked;
            if(lastStruck!=null&&!lastStruck.dead&&Time.unscaledTime-lastStruckTime<2.5f)return lastStruck;
            return tracked;
        }
        /// <summary>
        /// Order is the stage boss while alive, then SideOpBoss2400 as it stands, then the living
        /// mini-boss or elite nearest the hero, or null.
        /// </summary>
        public Foe TrackedBoss(){
            if(boss!=null&&!boss.dead)return boss;
            if(SideOpBoss2400!=null)return SideOpBoss2400;
            Foe nearest=null;
            foreach(Foe f in Enemies())
                if((GameData.IsMiniBoss(f.kind)||f.elite)
                    &&(nearest==null||(f.Position-hero.Position).sqrMagnitude<(nearest.Position-hero.Position).sqrMagnitude))
                    nearest=f;
            return nearest;
        }
        /// <summary>
        /// A replay override wins. Otherwise the current beat's enemy_level is used, defaulting to
        /// stage*5+1, and stage*5+5 once all beats are used. Example: stage 2 with no beat value
        /// gives 11; on easy with a level 7 hero it drops to 8, then the difficulty bonus is added
        /// and the total is capped at 33.
        /// </summary>
        int EnemyLevel(bool isBoss){
            if(TryReplayEnemyLevel(isBoss,out int replayTarget))return replayTarget;
            int target=encounter<beats.Count?J.I(J.Obj(beats[encounter]),"enemy_level",stage*5+1):stage*5+5;
            // This return comes before the cap of 33, so difficulty 3 gives a final-chapter boss
            // level 34.
            if(isBoss&&stage==5)return Difficulty.Current==3?34:(Difficulty.Current==2?32:30);
            if(Prefs.difficulty<=1&&hero!=null)target=Mathf.Min(target,hero.level+(isBoss?2:1));
            return Mathf.Min(33,target+Difficulty.EnemyLevelBonus);
        }
        /// <summary>
        /// Loot is capped at level 30 even when foes reach 33.
        /// </summary>
        public int LootLevel()=>Mathf.Min(30,EnemyLevel(false));
        public float DamageScale(){
            // Deadnet and slam runs use the endgame curve; a slam round maps to depth round*3,
            // with at least 1.
            if(deadnet!=null)return EndgameData.Curve("damage",deadnet.depth)*DeadnetDamageScale(deadnet.depth);
            if(slam!=null)return EndgameData.Curve("damage",Mathf.Max(1,slam.round*3));
            int level=hero!=null?hero.level:1;
            float progression=Prefs.difficulty<=1?Mathf.Lerp(.72f,1f,Mathf.Clamp01((level-1)/14f)):1f;
            // Adds 3.5% per enemy level above 1, using the boss level while a boss lives. Example:
            // level 11 gives 1.35; on easy with a level 8 hero the ramp is lerp(.72,1,0.5)=0.86,
            // giving about 1.16.
            return(1+.035f*(EnemyLevel(boss!=null&&!boss.dead)-1))*progression;
        }
        /// <summary>
        /// On easy, health ramps from 82% at hero level 1 to full at level 10, and every mode adds
        /// 4% per stage after the first. Example: easy, hero level 5, stage 3 gives 0.9*1.08=0.972.
        /// </summary>
        float HealthScale(){int level=hero!=null?hero.level:1;
            return(Prefs.difficulty<=1?Mathf.Lerp(.82f,1f,Mathf.Clamp01((level-1)/9f)):1f)*(1+Mathf.Max(0,stage-1)*.04f);}
        public Foe SpawnEnemy(string kind,Vector2 pos,bool isBoss=false){
            // Kind aliases are resolved before the profile check, and unknown kinds fall back to
            // wolf.
            if(EndgamePreview.Active)kind=EndgamePreview.SafeEnemyKind(kind,isBoss);
            if(kind=="boss")kind="patchwork_titan";if(kind=="warden")kind="bear";
            if(!GameData.Profiles.ContainsKey(kind))kind="wolf";
            var go=new GameObject("Foe_"+kind);go.transform.SetParent(actorsRoot,false);
            var f=go.AddComponent<Foe>();f.Position=world.NearestWalkable(pos);
            // The position is snapped once before Setup and again after it, this time with the
            // radius Setup assigned, so the body fits.
            f.Setup(this,kind,isBoss,EnemyLevel(isBoss));f.Position=world.NearestWalkable(f.Position,f.radius);
            // Boss health overrides depend on chapter and mode. The four-entry table covers stages
            // 2 to 5, and hp is reset to the new maximum.
            if(isBoss){boss=f;if(stage==0&&kind=="bear")f.maxHp=J.B(chapter,"short_con")?CampaignGen.ComicWardenHealth:3800;if(stage==1&&kind=="architect"&&deadnet==null&&slam==null&&sideOp==null)f.maxHp=3400;if(stage>=2&&kind!="codebreaker"&&!f.IsFinale)f.maxHp=new[]{2900f,3100,4000,6000}[stage-2];if(stage>=2)f.displayName=GameData.BossNames[stage];if(AlternateTimeline.Active(chosen)&&deadnet==null&&slam==null)f.displayName=AlternateTimeline.BossName(stage);f.hp=f.maxHp;}
            if(stage>=4)f.armor+=3;
            // mini-bosses keep their own health; normal foes scale with level and chapter
            if(!(isBoss||GameData.IsMiniBoss(kind))){f.maxHp*=(1+(f.level-1)*.038f)*HealthScale();
                // the final chapter of the campaign toughens ordinary foes further
                if(stage==5&&deadnet==null&&slam==null&&!InHaven&&sideOp==null){
                    f.maxHp*=Foe.FinalChapterHealthScale*Foe.FinalChapterHeroHealthScale(chosen);}
                f.hp=f.maxHp;}
            ConfigureReplayFoe(f,isBoss);
            // Resetting enemyFrame makes the new foe appear in Enemies() within this same frame.
            foes.Add(f);enemyFrame=-1;return f;
        }
        public void RestartEncounter(){
            // Side modes revive in their own way. The campaign path rebuilds the stage with the
            // hero's build kept, refills health and resumes at the same beat.
            if(world==null){ShowMenu();return;}
            if(deadnet!=null){DeadnetRevive();return;}
            if(slam!=null){SlamReboot();return;}
            if(sideOp!=null){SideOpRevive();return;}
            if(InHaven){Resume();return;}
            // The build is captured before BuildStage and reapplied after it; the encounter is
            // clamped to the last beat.
            var snap=hero.Snapshot();int b=encounter;BuildStage();hero.Restore(snap);hero.hp=hero.maxHp;encounter=Mathf.Min(b,beats.Count-1);objective=Instruction(encounter);
            // The hero is placed on walkable floor about 150 units left of the objective before
            // play resumes.
            ResumeCheckpoint2976();ResumeOwedBossDefeat3114();hero.Position=world.NearestWalkable(ObjectivePosition()+new Vector2(-150,0),hero.radius);SnapCamera();EnterPlay();
        }
        public void EnterPortal(){
            if(sideOp!=null){EnterSideOpPortal();return;}
            if(deadnet!=null){ // the vent hatch is the way out once the chest is cracked
                if(mode==GameMode.Play&&deadnet.chestOpened){
                    // Automated runs wait until deadnetAfter reaches 4; players wait 1.5 seconds
                    // of unscaled time after the chest opened.
                    if(automated?deadnetAfter>=4f:Time.unscaledTime-deadnet.chestClock>1.5f)LeaveDeadnet();}return;}
            // The campaign portal works only in play, after every beat is done, and while no
            // boss-defeat scene is pending.
            if(mode!=GameMode.Play||encounter<beats.Count||BossDefeatScenePending1634)return;
            DiagnosticNgCampaignPortal002();
            sound.Play("portal");SaveLoadout();
            // Farming and Inferno runs skip chapter stories and go straight to AfterChapterStory
            // after the mission-end scenes.
            if(FarmingActive||CampaignProgression.IsInferno(chosen)){PlayMissionEndScenes1634(AfterChapterStory);return;}
            // Chapter 4 plays an owed surrender scene first. Otherwise it shows the surrender
            // story unless already seen, then the debrief scenes, then build_farm.
            if(stage==3&&Prefs.pendingStory!="build_farm"){
                if(BossDefeatSceneOwed1634("surrender")){PlayOwedBossDefeatScene1634("surrender");return;}
                Action showDebrief=()=>PlayMissionEndScenes1634(()=>ShowStory("build_farm",AfterChapterStory));
                if(BossDefeatSceneDone1634("surrender")){
                    showDebrief();
                }else{
                    ShowStory("surrender",showDebrief);
                }
                return;
            }
            // The chapter index is clamped to 0..5 so the story lookup stays in range.
            PlayMissionEndScenes1634(()=>ShowStory(ChapterStories[Mathf.Clamp(stage,0,5)],AfterChapterStory));
        }
        void AfterChapterStory(){
            // A farming drop is a separate expedition: no Inferno unlock and no chapter advance.
            if(FarmingActive){OnReplayChapterCleared(stage,true);return;}
            if(CampaignProgression.IsInferno(chosen)){
                // A false result from the replay handler ends the flow here.
                if(!OnReplayChapterCleared(stage,false))return;
                if(stage>=5){
                    if(!CampaignProgression.CanAccessEndgame(chosen)){menus.ShowCampaignProgression();return;}
                    mode=GameMode.Complete;EnterHaven(false,"capital");menus.ShowInfernoFinale();
                }else menus.ShowInfernoDebrief(stage,NextChapter);
                return;
            }
            CampaignProgression.RecordOriginalChapter(chosen,stage);
            if(stage>=5){
                // Finishing the campaign promotes the hero to level 30 for the endgame.
                if(hero!=null&&hero.level<30){int need=0;for(int l=hero.level;l<30;l++)need+=GameData.XpNeeded(l);hero.GainXp(Mathf.CeilToInt((need-hero.xp)/1f)+1);
                    Toast("BREAKLINE VETERAN • promoted to level "+hero.level+" for the endgame");}
                // Stage and encounter reset to 0 as the campaign is marked complete.
                Prefs.campaignComplete=true;Prefs.fullCampaignCompleted=true;Prefs.stage=0;Prefs.encounter=0;SaveLoadout();
                // The credits story chains into the overclock unlock, which sets and saves the
                // flag before showing the completion menu.
                ShowStory("credits",()=>ShowStory("overclock_unlock",()=>{Prefs.overclockUnlocked=true;Prefs.Save();mode=GameMode.Complete;menus.ShowComplete();}));return;
            }
            NextChapter();
        }
        void NextChapter(){
            // Carry the player's current build, not the session's starting loadout.
            var carried=hero.Snapshot();
            // Progress and the carried build are saved before the stage card is shown.
            int next=stage+1;Prefs.stage=next;Prefs.encounter=0;Prefs.loadouts[chosen]=carried;Prefs.Save();
            mode=GameMode.StageCard;
            // Stage advances only inside this callback, when the card finishes, and the saved
            // build is restored onto the rebuilt hero.
            menus.ShowStageCard(next,ChapterTitle(next),()=>{stage=next;BuildStage();
            hero.Restore(carried);hero.hp=hero.maxHp;EnterPlay();Toast("CHAPTER "+(stage+1)+" • "+GameData.StageNames[stage]);
            // Outside automated and Inferno runs, chapter 4 discovers the Capital and
            // every other chapter starts in a haven.
            if(!automated&&!CampaignProgression.IsInferno(chosen)){
                if(stage==3)DiscoverCapital();else EnterHaven(false,stage>3&&CapitalAvailable?"capital":"arlington");
            }});
        }
        public void ActorDied(Actor actor){
            // Invalidates the foe cache so a dead foe leaves Enemies() at once.
            enemyFrame=-1;
            sound.Play("death");
            if(actor.isPlayer){
                // A second player death while already dead is ignored.
                if(mode==GameMode.Dead)return;
                DeathExperienceNotice=hero.ApplyDeathExperiencePenalty();
                SaveLoadout(true);
                if(deadnet!=null)DeadnetDied();
                if(slam!=null)SlamDied();
                if(sideOp!=null)SideOpDied();
                // deathTimer starts the 1.4-second delay before death handling continues.
                mode=GameMode.Dead;deathTimer=1.4f;return;
            }
            var foe=(Foe)actor;
            // Practice kills still notify the hero, but they skip the beat XP, streak count and
            // drops below.
            if(foe.practice){hero?.OnKill(foe);hero?.EndgameKill(foe);LookoutPracticeKill();return;}
            hero?.OnKill(foe);hero?.EndgameKill(foe);
            if(boss!=null&&boss.IsFinale){
                if(foe.finaleMutation)boss.MutationDied(foe);
                if(foe.identityNode)boss.IdentityNodeDied();}
            // Each endgame mode handles its own kills; only the streak counter is shared.
            if(deadnet!=null){DeadnetKilled(foe);CountKill();return;}
            if(slam!=null){SlamKilled(foe);CountKill();return;}
            if(sideOp!=null){SideOpKilled(foe);CountKill();return;}
            if(foe.kind=="signal_relay"&&role=="relay"&&wavesLeft>0){wavesLeft=0;Toast("RELAY DESTROYED • Reinforcements cut off");}
            bool isB=foe==boss;bool isMini=GameData.IsMiniBoss(foe.kind)||foe.elite;
            var b=encounter<beats.Count?J.Obj(beats[encounter]):new Dictionary<string,object>();
            // A boss gives the beat's boss_xp (default 30), and a mini-boss half its profile XP.
            // Others, elites included, give the beat's enemy_xp (default 4); fodder halves this,
            // to at least 1.
            int xp=isB?J.I(b,"boss_xp",30):(GameData.IsMiniBoss(foe.kind)?foe.profile.xp/2:J.I(b,"enemy_xp",4));
            hero.GainXp(KillXp(foe.fodder?Mathf.Max(1,xp/2):xp,isB||isMini));
            // Story hooks for mini-bosses and comics are skipped during a replay remix.
            if(!ReplayRemixActive){if(GameData.IsMiniBoss(foe.kind))StoryMiniBossDefeated(foe.kind);
                ComicDefeated(foe);}
            CountKill();
            Vector2 origin=foe.Position;
            // Picks a random direction and a distance between d/2 and d from the foe.
            Vector2 Scatter(float d)=>origin+V.FromAngle(UnityEngine.Random.value*Mathf.PI*2)*UnityEngine.Random.Range(d*.5f,d);
            // Gold drops with probability Density, and always from mini-bosses and elites.
            if(UnityEngine.Random.value<Density||isMini)Drop(Scatter(70),"gold",from:origin);
            if(isMini){for(int i=0;i<6;i++)Drop(Scatter(130),"gold",from:origin);}
            float globeChance=isB||isMini?1:(foe.fodder?.06f:.12f);
            if(UnityEngine.Random.value<globeChance)Drop(Scatter(90),"globe",from:origin);
            if(isMini)Drop(Scatter(110),"globe",from:origin);
            // no health drop while the first chapter already has potions lying nearby
            if(!foe.fodder&&UnityEngine.Random.value<.20f&&PotionSpace(origin))Drop(Scatter(90),"health",from:origin);
            // Fodder halves the equipment chance.
            float equipmentChance=ItemCatalog.EquipmentChance(stage)*Density*(foe.fodder?.5f:1);
            // Bosses skip this roll and get fixed loot below; mini-bosses and elites always drop.
            if(!isB&&(UnityEngine.Random.value<equipmentChance||isMini))Drop(Scatter(100),"equipment",ItemCatalog.RollRarity(isMini,false,stage,hero.level),from:origin);
            if(isB){
                QueueBossDefeatScene1634(b);
                // A boss drops ten gold, one boss-rarity item and two mini-rarity items.
                for(int i=0;i<10;i++)Drop(Scatter(170),"gold",from:origin);Drop(Scatter(120),"equipment",ItemCatalog.RollRarity(false,true,stage,hero.level),from:origin);
                Drop(Scatter(150),"equipment",ItemCatalog.RollRarity(true,false,stage,hero.level),from:origin);Drop(Scatter(150),"equipment",ItemCatalog.RollRarity(true,false,stage,hero.level),from:origin);
                // The remaining foes are killed by iterating a copy, because Enemies() returns the
                // shared cache, which foe deaths can change.
                bossDefeated=true;world.SealArena(false);ImpactShake(1);Toast(foe.displayName+" DEFEATED");foreach(Foe o in new List<Foe>(Enemies()))if(o!=foe)o.TakeDamage(100000,foe.Position,false);
            }
        }
        /// <summary>
        /// Kills within 1.5 seconds extend a streak; kills within 0.12 seconds of each other form a
        /// burst.
        /// </summary>
        void CountKill(){streak=streakClock>0?streak+1:1;streakClock=1.5f;burst=burstClock>0?burst+1:1;burstClock=.12f;}
        void TickStreak(float dt){
            // A burst of 5 or more pays burst*6*(1+0.6*stage)*Density; 5 kills at stage 2 with
            // Density 1 give 66.
            if(burstClock>0){burstClock-=dt;if(burstClock<=0&&burst>=5){
                int xp=Mathf.RoundToInt(burst*6*(1+stage*.6f)*Density);hud.Streak("PULVERIZED!",burst+" kills in one blow  •  +"+xp+" base XP");sound.Play("massacre");hero.GainXp(xp);}}
            if(streakClock<=0)return;streakClock-=dt;if(streakClock>0)return;
            // A streak of 6 or more pays min(s*(s-3)/2, 12*s), scaled the same way. At stage 0
            // with Density 1, 10 kills give 35, and 30 kills give 360, since 405 exceeds the 12*s
            // cap.
            if(streak>=6){int xp=Mathf.RoundToInt(Mathf.Min(streak*(streak-3)*.5f,streak*12f)*(1+stage*.6f)*Density);hud.Streak(streak>=20?"SAVAGE MASSACRE!":streak>=12?"MIGHTY MASSACRE!":"MASSACRE!",streak+" kills  •  +"+xp+" base XP");sound.Play("massacre");hero.GainXp(xp);}
            streak=0;
        }
        // first chapter only: at most two unopened health pick-ups around one spot
        bool PotionSpace(Vector2 at){
            // Chapters other than the first never limit health drops; in the first, the limit
            // counts unopened potions within 750 units.
            if(stage!=0)return true;int near=0;
            foreach(var p in pickups)if(p!=null&&p.kind=="health"&&!p.opened&&Vector2.Distance(p.Position,at)<750)near++;
            return near<2;
        }
        public Pickup Drop(Vector2 pos,string kind,int rarity=0,Item item=null,Vector2? from=null){
            bool loot=kind=="equipment"||kind=="chest"||kind=="health"||kind=="gold"||kind=="globe";
            // Loot lands through LootLanding, which may also move origin; other kinds just snap to
            // walkable floor.
            Vector2 origin=from??pos;Vector2 p=loot?Pickup.LootLanding(this,pos,origin,out origin):world.NearestWalkable(pos);
            if((kind=="equipment"||kind=="chest"||kind=="health")){
                // A loot pile must be both visible and takeable, even behind a pillar:
                // search for walkable floor with a direct sight line back to the origin.
                Vector2 anchor=p;float lootRadius=hero!=null?hero.radius:14f;
                // Tries up to 96 spots on a spiral whose radius grows as sqrt(i)*38, reaching
                // about 370 units. If none qualifies, the landing spot is kept.
                for(int i=0;i<96;i++){Vector2 q=i==0?anchor:anchor+V.FromAngle(i*2.39996f)*Mathf.Sqrt(i)*38;
                    if(!world.BodyClear(q,lootRadius)||!world.ClearSight(origin,q))continue;
                    // A spot within 72 units of another unopened pile is rejected so piles don't
                    // overlap.
                    bool taken=false;foreach(var x in pickups)if(x!=null&&!x.opened&&(x.kind=="equipment"||x.kind=="chest"||x.kind=="health")&&Vector2.Distance(q,x.Position)<72){taken=true;break;}
                    if(!taken&&(world.CanTraverse(origin,q,lootRadius)||world.Reachable(origin,q))){p=q;break;}}}
            // Generated equipment is raised to the stage and level minimum rarity, then made
            // eligible for the hero's level.
            if(kind=="equipment"&&item==null&&hero!=null)rarity=ItemCatalog.Eligible(Mathf.Max(rarity,ItemCatalog.MinimumRarity(stage,hero.level)),hero.level);
            // The origin is passed on only when the caller gave one.
            var pk=Pickup.Create(this,actorsRoot,p,kind,rarity,item,from.HasValue?origin:(Vector2?)null);pickups.Add(pk);return pk;}
        public void DropItem(Vector2 pos,Item item)=>Drop(pos,"equipment",item.rarity,item);
        public Pickup PortalPickup(){foreach(var p in pickups)if(p!=null&&p.kind=="portal")return p;return null;}
        public Pickup NearInteractable(){
            if(hero==null)return null;Pickup best=null,nobackpack=null;
            // Candidates must be within 100 units of the hero.
            float bd=100,nd=100;int bp=0;
            foreach(var p in pickups){if(p==null||!p.Interactive||!p.CanCollectFrom(hero))continue;
                float d=Vector2.Distance(hero.Position,p.Position);
                // Equipment that doesn't fit the backpack goes to a separate fallback and never
                // competes with other pickups.
                if(p.kind=="equipment"&&p.item!=null&&ItemCatalog.FindSpace(hero.backpack,p.item,hero.BackpackCapacityRows).x<0){if(d<nd){nobackpack=p;nd=d;}continue;}
                // equipment keeps pickup priority, but only within a step or two.
                int bias=p.kind=="equipment"&&d<35?4:p.Priority;
                // Between equal priorities the strictly nearer pickup wins, and ties keep the
                // first. Otherwise a higher priority wins within 40 units, and a lower one wins
                // only if more than 40 units nearer. Example: equipment at 30 (bias 4) beats a
                // priority-2 pickup at 60.
                if(best!=null&&(bias!=bp?(d>bd+40||(Mathf.Abs(d-bd)<=40&&bias<bp)):(d>bd+12||(Mathf.Abs(d-bd)<=12&&d>=bd))))continue;best=p;bd=d;bp=bias;}
            // Loot that does not fit the backpack is offered only when nothing else is in reach.
            return best??nobackpack;
        }
        public void Interact(){
            if(mode!=GameMode.Play||hero==null||hero.dead)return;
            // the prompt and the key share one candidate chain
            NearInteractable()?.Collect();
        }
        // The loot a gamepad tap may pick up: equipment only.
        public Pickup NearLoot(){
            // Picks the nearest interactive equipment within 100 units, regardless of backpack
            // space.
            if(hero==null)return null;Pickup best=null;float bd=100;
            foreach(var p in pickups)if(p!=null&&p.Interactive&&p.kind=="equipment"&&p.CanCollectFrom(hero)){float d=Vector2.Distance(hero.Position,p.Position);if(d<bd){best=p;bd=d;}}
            return best;
        }
        public bool TryPadLoot(){
            // Besides the Interact checks, the pad also requires CombatReady.
            if(mode!=GameMode.Play||hero==null||hero.dead||!CombatReady)return false;var p=NearLoot();
            if(p==null){
                // No equipment in reach: the pad falls back to the same candidate the key uses,
                // but opens a portal or lift only while no foe is close.
                var it=NearInteractable();if(it==null)return false;
                // Any living foe within 360 units blocks the pad from using a portal or lift.
                if(it.kind=="portal"||it.kind=="lift"){foreach(var f in Enemies())if(Vector2.Distance(f.Position,hero.Position)<360)return false;}
                it.Collect();return true;}
            p.Collect();return true;
        }
        public Projectile Shoot(Vector2 pos,Vector2 direction,float damage,bool hostile,int variant,bool critical,string source){
            // Projectiles are pooled: the first inactive one is reused, and a new one is created
            // only when all are active.
            Projectile pr=null;foreach(var x in projectiles)if(!x.active){pr=x;break;}
            if(pr==null){pr=Projectile.Create(this,combatRoot);projectiles.Add(pr);}
            pr.Launch(pos,direction,damage,hostile,variant,critical,source);
            // The hero's own shots keep their gameplay origin but are drawn from the casting hand or the bow hand.
            if(!hostile&&source=="angela"&&hero!=null&&hero.kind=="angela")
                pr.SetVisualOrigin(hero.CastOrigin);
            else if(!hostile&&source=="seltavik"&&hero!=null&&
                    hero.kind=="seltavik"&&
                    hero.TryBowHandVisual3057(pos,out Vector2 bowHand))
                pr.SetVisualOrigin(bowHand);
            DiagnosticStaffProjectile012("shoot_return",pr);
            return pr;}
        /// <summary>
        /// Every zone is tracked in zones so ClearHostileThreats can expire the hostile ones.
        /// </summary>
        public DamageZone Zone(Vector2 pos,float radius,float damage,float delay,float duration,bool hostile,string style,string element=null){
            var z=DamageZone.Create(this,combatRoot,pos,radius,damage,delay,duration,hostile,style,element);zones.Add(z);return z;}
        // Live friendly zones of one style.
        public System.Collections.Generic.List<DamageZone> FriendlyZones(string style){
            // Returns a fresh list on every call, holding only friendly zones with time left.
            var live=new System.Collections.Generic.List<DamageZone>();
            foreach(var z in zones)if(z!=null&&!z.hostile&&z.style==style&&z.duration>0)live.Add(z);
            return live;}
        /// <summary>tracks a live finale hazard so it can be cleared with the other threats</summary>
        public void RegisterHazard(FinaleHazard h)=>hazards.Add(h);
        /// <summary>
        /// Retires hostile projectiles, expires hostile zones and destroys all hazards, then
        /// removes and destroys every living foe except keep. Dead foes stay in the foes list.
        /// </summary>
        public void ClearHostileThreats(Foe keep){
            foreach(var p in projectiles)if(p.active&&p.Hostile)p.Retire();
            foreach(var z in zones)if(z!=null&&z.hostile)z.Expire();
            foreach(var h in hazards)if(h!=null)Destroy(h.gameObject);hazards.Clear();
            FinaleHazard.PendingPortals=0;
            foreach(var f in new List<Foe>(Enemies()))if(f!=keep){foes.Remove(f);Destroy(f.gameObject);}
            // Forces Enemies() to rebuild without the removed foes.
            enemyFrame=-1;
        }
    }
}
