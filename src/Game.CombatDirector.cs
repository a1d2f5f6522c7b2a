/*
 * Runs the Server Slam endgame mode, plus safehouse travel and lookout hero placement, all as part
 * of the Game class. Every slam method reads and writes the one SlamRun held in slam. TickSlam
 * drives a running round: it updates the objective text and challenges, and when the arena is
 * clear it starts the next wave or calls SlamRoundComplete. SlamRoundComplete banks loot, persists
 * the run and shows SlamDecision, whose buttons lead to ContinueSlamRound or FinishSlam. SlamDied
 * costs a life; SlamReboot then replays the wave, or ends the run once no lives remain.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SeltaVik
{
public partial class Game:MonoBehaviour
{
    /// <summary>
    /// Spawns one wave's enemies around SlamCenter from a data template. The count grows by round/2
    /// and is capped at 40; for example, template count 10 in round 5 gives 12. Elites grow by
    /// round/6, and the first `elites` spawns are the elite ones.
    /// </summary>
    void SlamFormation(Dictionary<string,object> template,List<string> pool)
    {
        SlamRun run=slam;
        int count=Mathf.Min(40,J.I(template,"count",0)+run.round/2);
        int elites=J.I(template,"elites",0)+run.round/6;
        string[] openingPack=new[]{"wolf","relay_marksman","arcade_brawler"};
        // The loop bound is re-evaluated on every pass, so spawning also stops when
        // EndgameData.Capacity would be exceeded.
        for(int i=0;i<Mathf.Min(count,EndgameData.Capacity-Enemies().Count);i++)
        {
            // The first three spawns of every wave come from the fixed opening pack; later ones
            // are drawn at random from the pool.
            string kind=i<openingPack.Length?openingPack[i]:pool[run.rng.Next(pool.Count)];
            // Spawns rotate through three directions 120 degrees apart. The whole pattern turns
            // 0.55 radians per wave, and the distance is random between 380 and 510.
            float angle=i%3*Mathf.PI*2/3+run.wave*0.55f;
            Vector2 p=world.NearestWalkable(SlamCenter+V.FromAngle(angle)*Mathf.Lerp(380,510,(float)run.rng.NextDouble()),0);
            // In round 1, wave 1, the last two enemies are not spawned here but queued as uplink
            // reserves, 260 units to either side of the uplink. They alternate between the second
            // and third opening-pack kinds.
            if(run.round==1&&run.wave==1&&i>=count-2 && run.uplink!=null)
            {
                Vector2 side=V.FromAngle(i%2*Mathf.PI+0.35f);
                run.uplink.reserves.Add((openingPack[1+i%2],world.NearestWalkable(run.uplink.Position+side*260,0),i<elites));
            }
            else SpawnSlam(kind,p,i<elites);
        }
    }
    /// <summary>
    /// While an uncompleted uplink exists, the slam focus point is the uplink rather than the arena
    /// center.
    /// </summary>
    public Vector2 SlamPosition()=>slam.uplink==null||slam.uplink.completed?SlamCenter:slam.uplink.Position;
    void TickSlam(float dt)
    {
        // Does nothing unless a run is active and the hero is alive. XP is batched and flushed to
        // the account once per second of play.
        SlamRun run=slam;if(!run.running||hero==null||hero.dead)return;encounterActive=true;run.seconds+=dt;run.xpClock-=dt;
        if(run.xpClock<=0){run.xpClock=1;FlushSlamXp();}
        run.uplink?.Advance(dt);TickSlamChallenge(dt);
        // Only the text before the first bullet of the challenge name is shown; boss rounds add no
        // challenge line.
        string challenge=run.challenge.Length>0&&run.challenge!="boss"?"\n"+SlamChallengeName(run.challenge).Split('•')[0].Trim():"";
        objective="Round "+run.round+"  •  Wave "+run.wave+" of 3  •  "+run.lives+
            " lives"+(run.uplink==null?"":"\n"+run.uplink.Copy())+challenge+"\n"+SlamTaskText();
        if(Enemies().Count==0)
        {
            // A wave ends only when the arena is empty and there is either no uplink, or the
            // uplink is completed with all its reserves released. After wave 3 the round
            // completes. The early return skips modifiers on that frame.
            if(run.uplink==null||run.uplink.completed&&run.uplink.reserves.Count==0)
            {if(run.wave>=3)SlamRoundComplete();else NextSlamWave();return;}
        }
        TickSlamModifiers(dt);
    }
    /// <summary>
    /// Runs three independent timers: modifier spawns every 20 seconds, boss pressure, and ambient
    /// hazards.
    /// </summary>
    void TickSlamModifiers(float dt)
    {
        SlamRun run=slam;
        // A modifier being introduced this round suppresses every other modifier during wave 1, so
        // only the new one fires until wave 2.
        bool Active(string id)=>run.modifiers.Contains(id)&&(run.introducing.Length==0||run.wave>1||run.introducing==id);
        run.modifierClock-=dt;run.bossClock-=dt;
        if(run.modifierClock<=0){run.modifierClock=20;
            if(Active("hunter")&&Enemies().Count<40)SpawnSlam("purge_hound",world.NearestWalkable(hero.Position+new Vector2(450,0),0),true);
            if(Active("reinforce")&&Enemies().Count>0&&Enemies().Count<35)SpawnSlamPack(hero.Position,3,new[]{"operative","courier"});
        }
        // The boss interval shrinks with the round and never drops below 4 seconds; round 25 gives
        // 9 - 1 = 8 seconds.
        if(run.bossClock<=0){run.bossClock=Mathf.Max(4,9-run.round*0.04f);
            // The enemy list is copied because SpawnSlamPack below can add foes while iterating.
            if(SlamThreat>=10)foreach(Foe boss in new List<Foe>(Enemies()))if(boss.boss){
                // Places 2 zones, or 4 once threat reaches 50, at 90-degree steps 110 units from
                // the hero. The count is reduced by hostile telegraphs already near the hero, so 7
                // or more nearby means none are placed.
                for(int i=Mathf.Min(SlamThreat<50?2:4,7-HostileTelegraphsNear(hero.Position)),k=0;k<i;k++)
                    Zone(world.NearestWalkable(hero.Position+V.FromAngle(k*Mathf.PI/2)*110,0),65,23,1.35f,0.35f,true,"slam");
                if(SlamThreat>=25&&Enemies().Count<35)SpawnSlamPack(boss.Position,2,new[]{"broadcast_drone","courier"});
            }
        }run.hazardClock-=dt;
        // The hazard interval also shortens by round, with a floor of 3 seconds; round 10 gives 7
        // - 0.8 = 6.2.
        if(run.hazardClock>0)return;run.hazardClock=Mathf.Max(3,7-run.round*0.08f);
        if(run.challenge!="lanes"&&HazardFits(hero.Position)){
            // Besides the static and meltdown modifiers, rounds after 5 get hero-centered hazards
            // when nothing is being introduced, from round 8 on or when the wave sets waveHazard.
            // The zone style is nova whenever static is present.
            if(Active("static")||Active("meltdown")||run.round>5&&run.introducing.Length==0&&(run.round>=8||run.waveHazard))
                Zone(hero.Position,85,24,1.25f,0.25f,true,run.modifiers.Contains("static")?"nova":"slam");
        }
        // Picks one of two fixed grid points depending on which side of SlamCenter the hero
        // stands; both the ground rift and the null drain use this point.
        Vector2 hazard=hero.Position.x>SlamCenter.x?Iso.World(39,35):Iso.World(25,29);
        if(Active("ground")&&HazardFits(hazard))Zone(hazard,100,18,1.4f,2,true,"rift");
        // Null drains 12 resource on each hazard tick while the hero is within 130 units of the
        // hazard point, never going below zero.
        if(Active("null")&&Vector2.Distance(hero.Position,hazard)<130)hero.resource=Mathf.Max(0,hero.resource-12);
    }
    void FlushSlamXp()
    {
        // A positive gain result is taken as a rank-up and announced; pending XP is cleared either
        // way.
        if(slam.pendingXp<=0)return;long xp=EndgameAccount.Gain(slam.pendingXp,chosen);slam.pendingXp=0;
        if(xp>0)Toast("OVERCLOCK RANK "+EndgameAccount.Rank);
    }
    void SlamKilled(Foe foe)
    {
        // A boss kill adds 160 pending XP and any other kill adds 25; both are banked by the next
        // FlushSlamXp.
        SlamRun run=slam;run.kills++;run.pendingXp+=foe.boss?160:25;
        Vector2 p=foe.Position;Drop(p+V.FromAngle(Random.value*6.28f)*50,"gold",0,null,p);
        if(foe.elite||foe.boss)Drop(p+V.FromAngle(Random.value*6.28f)*70,"globe",0,null,p);
        // Bosses always roll a health drop, other foes 8 percent of the time. No health drops
        // while 8 or more unopened health pickups already lie on the map.
        if(foe.boss||run.rng.NextDouble()<0.08)
        {
            if(pickups.FindAll(k=>k!=null&&k.kind=="health"&&!k.opened).Count<8)Drop(p,"health",0,null,p);
        }
        if(run.modifiers.Contains("mutation")&&foe.elite)Zone(p,90,26,1.2f,0.25f,true,"slam");
    }
    /// <summary>
    /// Announces only the first item of rarity 5 or higher in the list, then stops, so one signal
    /// plays per call.
    /// </summary>
    void PresentRewards(List<Item> items)
    {
        foreach(Item reward in items)
            if(reward.rarity>=5&&hero!=null)
            {Toast(ItemCatalog.RarityNames[reward.rarity].ToUpperInvariant()+" ITEM DETECTED / "+reward.name);PerfectedSignal.Play(this,combatRoot,hero.Position,reward.rarity);break;}
    }
    void SlamRoundComplete()
    {
        // The run is stopped and XP flushed before rewards, so no further ticks run while the
        // decision panel is shown.
        SlamRun run=slam;run.running=false;encounterActive=false;FlushSlamXp();
        int threat=SlamThreat;var loot=J.Obj(EndgameData.Obj("loot"),"slam");
        int count=J.I(loot,"items",2);List<Item> items=new List<Item>();
        for(int i=0;i<count;i++)
        {
            Item item=EndgameLoot.Make(chosen,threat,run.rng);
            // Only the first item of each round is secured; the rest go to the bonus cache, which
            // FinishSlam drops unless the player extracts.
            if(i==0){run.secured.Add(item);items.Add(item);}else run.bonus.Add(item);
            PresentRewards(new List<Item>{item});
        }
        // Materials split in half with integer division, secured half rounded down. For example, 7
        // gives 3 secured and 4 bonus, plus any task bonus from SettleSlamTask.
        int roundMaterials=EndgameEconomy.SlamRoundMaterials(run.round,chosen);int secured=roundMaterials/2;
        run.securedMaterials+=secured;run.bonusMaterials+=roundMaterials-secured+SettleSlamTask(roundMaterials);
        run.contained=run.round;
        // XP is multiplied by 1 + min(threat,100)/10 using integer division; threat 35 with the
        // default 250 gives 250 * 4 = 1000.
        EndgameAccount.Gain(J.I(loot,"xp",250)*(1+Mathf.Min(threat,100)/10),chosen);        var data=EndgameAccount.Data();int prestige=EndgameEconomy.SlamMilestone(run.round);
        // Banking is keyed by run id and round. Only when Bank returns true are the best round,
        // the contained-round count, first-clear materials and the every-tenth-round style unlock
        // applied.
        if(EndgameAccount.Bank("slam:"+run.id+":r"+run.round,items,secured+prestige))
        {data["slam_round"]=Mathf.Max(J.I(data,"slam_round",0),run.round);data["contained_rounds"]=J.I(data,"contained_rounds",0)+1;
            if(prestige>0)Toast("FIRST CLEAR • ROUND "+run.round+" • +"+prestige+" materials");
            if(run.round%10==0&&StyleCatalog.Unlock("slam:"+run.round)>0)Toast("SERVER SLAM LOOK UNLOCKED FOR EVERY HERO • Style Atelier");}
        PersistSlam(true);SaveLoadout(true);SlamDecision();
    }    static string CacheSummary(List<Item> items)
    {
        // Rarity maps into five buckets by subtracting 2 and clamping. Rarity 2 or lower counts as
        // Great, 3 as Legendary, 4 as Mythic, 5 as Perfected, and 6 or above as Transcendent.
        int[]counts=new int[5];foreach(Item item in items)counts[Mathf.Clamp(item.rarity-2,0,4)]++;
        return counts[0]+" Great / "+counts[1]+" Legendary / "+counts[2]+" Mythic / "+counts[3]+" Perfected"+(counts[4]>0?" / "+counts[4]+" Transcendent":"");
    }void SlamDecision()
    {
        SlamRun run=slam;
        // The next-round preview uses the same rule as PlanSlamRound. Every fifth round is a boss
        // round, rounds after 5 use SlamRotation at index round - 6, and earlier rounds are an
        // uplink reroute.
        menus.ShowPanel("SERVER SLAM / ROUND "+run.round+" COMPLETE","SERVER INTEGRITY "+run.lives+" / 3 LIVES\n\n"+
            "SECURED: "+CacheSummary(run.secured)+"  •  "+run.securedMaterials+" materials\nBONUS CACHE (lost on failure): "+
            CacheSummary(run.bonus)+"  •  "+run.bonusMaterials+" materials\n\n"+(run.tasksCompleted>0?"Bonus tasks completed this run: "+
            run.tasksCompleted+"\n":"")+"NEXT ROUND "+(run.round+1)+": "+((run.round+1)%5==0?"BOSS ROUND":run.round+1>5
            ?SlamChallengeName(SlamRotation[(run.round+1-6)%SlamRotation.Length]):"uplink reroute")+
            "\nFirst clears pay materials (rounds 5, 10, 15...) and rounds 10 / 20 / 30 unlock Server Slam looks. Perfected gear opens at round 9; pink Transcendent gear opens at round 33 on Inferno.",
            new List<(string,System.Action)>{("CONTINUE / ROUND "+(run.round+1),ContinueSlamRound),("EXTRACT / KEEP EVERYTHING",()=>FinishSlam(true))},"eli",0,200f);
    }
    public void ContinueSlamRound()
    {
        // Guards against a missing run and against being called while a round is already running.
        SlamRun run=slam;if(run==null||run.running)return;run.round++;run.wave=0;
        // Modifiers are rerolled before the run is marked running. Persisting with atDecision
        // false records that the decision point has passed.
        ChooseModifiers(run.modifiers,SlamThreat,run.rng);run.running=true;PersistSlam(false);Prefs.Save(false);
        // PlanSlamRound must precede NextSlamWave so that the challenge, task and modifier
        // introduction are set before the first wave spawns.
        world.EvolveSlam(run.round);EnterPlay();PlanSlamRound();NextSlamWave();
    }
    void SlamDied()
    {
        slam.lives--;slam.running=false;
        if(bot!=null)
        {
            // Only with a bot attached, finds the foe closest to hero.lastOrigin and logs it with
            // the killing blow, for diagnosis.
            Foe nearest=null;foreach(Foe foe in Enemies())if(nearest==null||(foe.Position-hero.lastOrigin).sqrMagnitude<(nearest.Position-hero.lastOrigin).sqrMagnitude)nearest=foe;
            Log($"  SLAM death round {slam.round} wave {slam.wave}: killing blow {hero.lastHitAmount:0} {hero.lastHitType} from {hero.lastHitFrom:0} life, nearest {(nearest==null?"-":nearest.kind+(nearest.elite?"(elite)":"")+(nearest.boss?"(boss)":""))}, hostile zones {zones.FindAll(z=>z!=null&&z.hostile).Count}, enemies {Enemies().Count}");
        }
        Toast(slam.lives>0?"SERVER INTEGRITY LOST • "+slam.lives+" lives remain":"SERVER LOST");
    }
    void SlamReboot()
    {
        SlamRun run=slam;
        // With no lives left the run ends without extraction, so the bonus cache is lost.
        if(run.lives<=0){FinishSlam(false);return;}
        // Iterates over a copy because foes are removed from the live list during the loop.
        foreach(Foe foe in new List<Foe>(Enemies())){foes.Remove(foe);Destroy(foe.gameObject);}
        enemyFrame=-1;hero.Revive(world.NearestWalkable(SlamCenter,0),3);hero.ClearQueue();companion?.Teleport(hero.Position);
        // The wave is stepped back by one, not below zero. As in ContinueSlamRound, which sets
        // wave to 0 before NextSlamWave, this makes the lost wave run again.
        run.wave=Mathf.Max(0,run.wave-1);run.running=true;SnapCamera();EnterPlay();NextSlamWave();
    }
    public void FinishSlam(bool extracted)
    {
        // The finished flag makes this run only once, even if both the death path and the extract
        // button reach it.
        SlamRun run=slam;if(run==null||run.finished)return;run.finished=true;run.running=false;FlushSlamXp();
        List<Item> rewards=new List<Item>(run.secured);
        if(extracted)rewards.AddRange(run.bonus);
        // Secured items were already banked each round, so only the bonus cache is banked here,
        // and only on extraction.
        if(extracted)EndgameAccount.Bank("slam:"+run.id+":bonus",run.bonus,run.bonusMaterials);
        // Removing slam_active leaves no resumable run in the account data.
        EndgameAccount.Data().Remove("slam_active");SaveLoadout(true);
        menus.ShowPanel(extracted?"EXTRACTION COMPLETE":"RUN TERMINATED",
            (extracted?"All rewards secured.":"Secured rewards kept. Unsecured bonus cache lost.")+"\n"+
            CacheSummary(rewards)+"\n\nRECOVERY IMPACT / "+run.contained+" attack rounds kept away from the city\n"+
            "Materials earned: "+(run.securedMaterials+(extracted?run.bonusMaterials:0))+"  •  "+
            "account total "+EndgameAccount.Materials+"  •  Overclock "+EndgameAccount.Rank+"\n\n"+
            "Items wait in the account vault and move to your backpack when there is room.",
            new List<(string,System.Action)>{("RETURN TO THE REFUGE",LeaveSlam)},"eli",0,200f);
    }
    /// <summary>
    /// Stores the resumable part of the run under slam_active: id, round, serialized bonus items,
    /// bonus materials, and whether the player was at the decision panel. Secured rewards are not
    /// included because they are banked per round.
    /// </summary>
    void PersistSlam(bool atDecision)
    {
        SlamRun run=slam;var bonus=new List<object>();foreach(Item item in run.bonus)bonus.Add(item.ToData());
        EndgameAccount.Data()["slam_active"]=new Dictionary<string,object>{["run_id"]=run.id,["round"]=run.round,
            ["bonus"]=bonus,["bonus_materials"]=run.bonusMaterials,["at_decision"]=atDecision};
    }
    public void LeaveSlam()
    {
        // Hub return and preview mode each take over leaving and skip the campaign restore below.
        if(TryReturnEndgameHub())return;
        if(EndgamePreview.Active){ReturnEndgamePreview();return;}
        // The hero snapshot is taken before slam is cleared, so the callback can restore the
        // endgame loadout after BuildStage.
        if(slam==null)return;SaveLoadout(true);Dictionary<string,object> carried=hero.Snapshot();
        slam=null;mode=GameMode.StageCard;stage=Mathf.Clamp(Prefs.stage,0,5);
        menus.ShowStageCard(stage,ChapterTitle(stage),()=>{BuildStage();hero.Restore(carried);hero.hp=hero.maxHp;EnterPlay();
            if(!automated)EnterHaven(false);
            // Moves vault items into the backpack once the stage is built, announcing only when at
            // least one moved.
            int moved=EndgameAccount.Deliver(hero);if(moved>0)Toast("VAULT • "+moved+" endgame items moved to your backpack");});
    }
    /// <summary>
    /// TickSlam shows only the text before the bullet as the short challenge name; unknown ids give
    /// an empty string.
    /// </summary>
    public static string SlamChallengeName(string id)
    {
        switch(id)
        {
            case"commanders":return"COMMANDERS • kill the marked commanders first; they shield nearby enemies";
            case"nodes":return"CORRUPTION NODES • destroy the nodes; they keep calling reinforcements";
            case"lanes":return"SURGE LANES • marked lanes sweep the arena; keep moving";
            case"hold":return"UPLINK HOLD • reroute the uplink while reserves arrive";
            case"boss":return"BOSS ROUND";
            default:return"";
        }
    }
    public int HostileTelegraphsNear(Vector2 at)
    {
        int count=0;foreach(DamageZone zone in zones)
            if(zone!=null&&zone.hostile&&((Vector2)zone.transform.position-at).sqrMagnitude<250000f)count++;
        return count;
    }
    /// <summary>
    /// Hero-centered and fixed-point hazards are skipped when five or more hostile zones are
    /// already within 500 units.
    /// </summary>
    bool HazardFits(Vector2 at)=>HostileTelegraphsNear(at)<5;
    void PlanSlamRound()
    {
        SlamRun run=slam;
        // Round 10 is a boss round; round 7 uses SlamRotation[1]; rounds 1 to 4 have no challenge.
        run.challenge=run.round%5==0?"boss":run.round>5?SlamRotation[(run.round-6)%SlamRotation.Length]:"";
        // Even rounds ask for no life lost, odd rounds ask for a fast clear. The time limit is 25
        // + round seconds, capped at 55, so round 12 allows 37 seconds.
        run.task=run.round%2==0?"flawless":"swift";run.taskTarget=25+Mathf.Min(run.round,30);run.taskFailed=false;
        run.roundSeconds=0;run.livesAtRoundStart=run.lives;
        // Every modifier is marked seen, but only the first newly seen one after round 1 becomes
        // the introduced modifier.
        run.introducing="";foreach(string id in run.modifiers)if(run.seenModifiers.Add(id)&&run.round>1&&run.introducing.Length==0)run.introducing=id;
        if(run.challenge=="boss")
        {var bosses=EndgameData.Rows("bosses");run.bossPreview=J.S(J.Obj(bosses[run.rng.Next(bosses.Count)]),"kind","");
            // Falls back to a title built from the boss kind when no data row with that kind has a
            // name.
            string title="RECOMPILED "+run.bossPreview.Replace("_"," ").ToUpperInvariant();foreach(object b in bosses)if(J.S(J.Obj(b),"kind","")==run.bossPreview)title=J.S(J.Obj(b),"name","");
            hud.Streak("BOSS ROUND "+run.round,title+(run.round>=20?" + a second boss":"")+" • arrives in wave 3");
        }else if(run.challenge.Length>0)hud.Streak("ROUND "+run.round,SlamChallengeName(run.challenge));
        if(run.introducing.Length>0){var info=EndgameData.Named("modifiers",run.introducing);Comms("eli","New pattern: "+J.S(info,"name","")+". "+J.S(info,"description","")+" I'll keep everything else quiet for one wave so you can read it.");}
    }
    string SlamTaskText()
    {
        SlamRun run=slam;
        // Remaining seconds are rounded up and clamped at zero once the limit passes.
        if(run.task=="swift")return"BONUS: clear round "+run.round+" within "+run.taskTarget+"s ("+Mathf.Max(0,Mathf.CeilToInt(run.taskTarget-run.roundSeconds))+"s)"+(run.taskFailed?" • missed":"");
        return"BONUS: lose no life this round"+(run.taskFailed?" • missed":"");
    }
    void ApplySlamChallenge(List<string> pool)
    {
        // Challenge foes from the previous wave are forgotten, and the lane timer restarts at 4
        // seconds.
        SlamRun run=slam;run.challengeFoes.Clear();run.laneClock=4;
        if(run.challenge=="commanders")
        {for(int i=0;i<2+run.round/12;i++)
        {
            Vector2 p=world.NearestWalkable(SlamCenter+V.FromAngle(i*2.1f+run.wave)*300);
            Foe f=SpawnSlam(i%2==0?"operative":"fox_mage",p,true);
            if(f!=null){f.displayName="COMMANDER • shields nearby";run.challengeFoes.Add(f);}
        }}
        else if(run.challenge=="nodes")
        {for(int i=0;i<2;i++)
        {
            // The two nodes sit on opposite sides of the center, 360 units out, rotating 0.9
            // radians per wave, with hit points raised by 80 percent.
            Vector2 p=world.NearestWalkable(SlamCenter+V.FromAngle(i*Mathf.PI+run.wave*0.9f)*360);
            Foe f=SpawnSlam("signal_relay",p,true);
            if(f!=null){f.maxHp*=1.8f;f.hp=f.maxHp;f.displayName="CORRUPTION NODE • calls reinforcements";run.challengeFoes.Add(f);}
        }run.nodeClock=8;}
        else if(run.challenge=="hold")
        {if(run.uplink==null)
        {Vector2Int cell=UplinkCells[V.PosMod(run.round+run.wave,UplinkCells.Length)];
         run.uplink=SlamUplink.Create(this,combatRoot,world.NearestWalkable(Iso.World(cell)));
         Vector2 offset=V.FromAngle(run.wave*1.3f);
         for(int i=0;i<2+run.round/15;i++)run.uplink.reserves.Add((pool[run.rng.Next(pool.Count)],
            world.NearestWalkable(run.uplink.Position+V.Rotated(offset,i*0.7f)*260,0),i==0));
        }}
    }
    void TickSlamChallenge(float dt)
    {
        SlamRun run=slam;run.roundSeconds+=dt;
        // Task failure is sticky for the round; it is reset only in PlanSlamRound.
        if(run.task=="swift"&&run.roundSeconds>run.taskTarget)run.taskFailed=true;
        if(run.task=="flawless"&&run.lives<run.livesAtRoundStart)run.taskFailed=true;
        // Dead or destroyed challenge foes are pruned first, so the effects below act only on
        // living ones.
        run.challengeFoes.RemoveAll(f=>f==null||f.dead);
        if(run.challenge=="commanders"){foreach(Foe commander in run.challengeFoes)
            foreach(Foe foe in Enemies())if(foe!=commander&&!foe.dead&&Vector2.Distance(foe.Position,commander.Position)<260)
                foe.blockTime=Mathf.Max(foe.blockTime,0.6f);}
        else if(run.challenge=="nodes")
        {run.nodeClock-=dt;if(run.nodeClock<=0&&run.challengeFoes.Count>0){run.nodeClock=8;foreach(Foe node in run.challengeFoes)
            if(Enemies().Count<34)SpawnSlamPack(node.Position,2,new[]{"wolf","bleed_gamer","operative"});}}
        else if(run.challenge=="lanes")
        {run.laneClock-=dt;if(run.laneClock<=0){run.laneClock=Mathf.Max(5,8-run.round*0.05f);Vector2 forward=V.FromAngle((float)run.rng.NextDouble()*Mathf.PI);
            Vector2 side=V.Orthogonal(forward),center=hero.Position+side*(float)(run.rng.NextDouble()*80-40);
                // Nine zones 110 apart form a line from -440 to 440 along the lane, shifted
                // sideways by up to 40 units, with damage rising 0.4 per round.
                for(int i=-4;i<=4;i++)Zone(world.NearestWalkable(center+forward*i*110),70,20+run.round*0.4f,1.5f,0.3f,true,"slam");
            Toast("SURGE LANE • step out of the marked line");}}
    }
    int SettleSlamTask(int roundMaterials)
    {
        SlamRun run=slam;
        // The task conditions are checked again here because the last tick may have run before the
        // final second or life changed.
        if(run.task=="swift"&&run.roundSeconds>run.taskTarget)run.taskFailed=true;
        if(run.task=="flawless"&&run.lives<run.livesAtRoundStart)run.taskFailed=true;
        if(run.taskFailed)return 0;
        // The bonus is half the round materials, at least 1; for example, 7 gives 3.
        int bonus=Mathf.Max(1,roundMaterials/2);run.tasksCompleted++;
        Toast("BONUS TASK COMPLETE • +"+bonus+" materials to the bonus cache");return bonus;
    }
    public void HavenTransit()
    {
        // Checks run in order: preview, already in a haven, side mission, unsafe position; only
        // then is the transit menu shown.
        if(EndgamePreview.Active){ShowPreviewHubTransit();return;}
        if(InHaven){TravelMenu();return;}
        if(InSideOp)
        {
            Toast("Finish the side mission or abandon it from the pause menu first");
            Resume();return;
        }
        if(!CanTravelToHaven){Toast("Reach safety before travelling to a safehouse");Resume();return;}
        var options=new List<(string,System.Action)>{("ARLINGTON HAVEN",()=>EnterHaven(false,"arlington"))};
        if(CapitalAvailable)options.Add(("CAPITAL REFUGE / DC",()=>EnterHaven(false,"capital")));
        options.Add(("BACK",Resume));
        menus.ShowPanel("SAFEHOUSE TRANSIT","Your campaign checkpoint, loadout and remaining health travel with you.",options,"sam",0,200f);
    }
    public void SwitchHaven(string site)
    {
        // Ignored outside a haven or without a hero. Any site other than arlington needs the
        // capital to be available.
        if(!InHaven||hero==null||(site!="arlington"&&!CapitalAvailable))return;
        // Lookout practice is ended before the stage is rebuilt.
        FinishLookoutPractice(false);
        string fromSite=HavenSite;
        Dictionary<string,object> carried=hero.Snapshot();float hp=hero.hp;
        // Any unrecognized site name is normalized to arlington.
        HavenSite=site=="lookout"?"lookout":site=="capital"?"capital":"arlington";
        Prefs.gateway["hub_site"]=HavenSite;
        // Outside preview mode, reaching any non-arlington site, lookout included, marks the
        // capital as found.
        if(!EndgamePreview.Active&&HavenSite!="arlington")Prefs.gateway["capital_found"]=true;
        // Health is carried across the rebuild but capped at the restored maximum.
        BuildHavenStage();hero.Restore(carried);hero.hp=Mathf.Min(hp,hero.maxHp);
        if(fromSite=="lookout"&&HavenSite=="capital")
            hero.Position=world.NearestWalkable(Iso.World(52,23),0);
        companion?.Teleport(hero.Position);EnterPlay();RefreshPreviewHudVisibility();SaveLoadout(true);
        Toast(HavenTitle.ToUpperInvariant()+" • Safehouse transit complete");HubArrival(false);SideOpArrivalNotice();
    }
    void DiscoverCapital()
    {
        if(EndgamePreview.Active){VisitPreviewHub("capital");return;}
        // first is read before the flag is set, so the welcome messages play once per profile, and
        // only if the haven was actually entered.
        bool first=!J.B(Prefs.gateway,"capital_found",false);Prefs.gateway["capital_found"]=true;
        EnterHaven(false,"capital");
        if(first&&InHaven)
        {
            Comms("sam","The Capital relay is live. Welcome to downtown DC. The Breakline's main lookout is north of Freedom Plaza; Arlington remains connected.");
            Toast("CAPITAL REFUGE DISCOVERED • Downtown Washington DC");
        }
    }
    void AddLookoutHeroes()
    {
        if(EndgamePreview.Active)return;
        // Campaign progress comes from the stored hub return stage, falling back to the current
        // stage.
        int unlocked=J.I(J.Obj(Prefs.gateway,"hub_return"),"stage",stage);
        bool campaignFinished=Prefs.campaignComplete||chosen=="codebreaker"&&Prefs.fullCampaignCompleted;
        // Lookout heroes appear from stage 3 or after campaign completion; codebreaker needs stage
        // 4 unless the campaign is finished.
        if(unlocked<3&&!campaignFinished)return;
        string[]ids={"seltavik","angela","paladin","lyra","codebreaker"};
        // Spots pair with ids by index, so both arrays must stay the same length and order.
        Vector2[]spots={new Vector2(46,19),new Vector2(56,21),new Vector2(45,24),new Vector2(59,21),new Vector2(57,17)};
        for(int i=0;i<ids.Length;i++)
        {
            // The hero being played is not placed as a talk service.
            string id=ids[i];if(id==chosen)continue;
            if(id=="codebreaker"&&unlocked<4&&!campaignFinished)continue;
            pickups.Add(Pickup.CreateService(this,actorsRoot,world.NearestWalkable(Iso.World(spots[i])),
                "hub_hero_"+id,SideOpServiceTitle("hub_hero_"+id,NarrativeCatalog.Names[id]+" / TALK"),"hero:"+id,null));
        }
    }
}
}
