/*
 * Drives an automated playtest bot and runs a set of preview and refactor self-checks for the
 * Game. Think builds one frame of Controls.Bot input per bot step. It steers through
 * PathDirection, which keeps a cached route in the shared bot state, and it spends skill points
 * through SpendSkillPoints. EquipUpgrades sorts the hero's gear, and PreviewPump033 runs nested
 * preview coroutines inline. The Preview and Refactor methods swap Prefs or hero storage for
 * fixture data, assert through Check, and restore the saved state in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Later assignments to input.move replace earlier ones, so the effective priority runs
        /// from lowest to highest: combat or roaming, the stage 0 traverse beat, health pickups,
        /// danger blending, one-shot hazards, and last the stuck sidestep.
        /// </summary>
        void Think()
        {
            var input = Controls.Bot; var h = hero;
            // Reset every step so movement, attack and aim from the previous step do not carry
            // over.
            input.move = Vector2.zero; input.attack = false; autoAim = null;
            // Drinks below 42% health, e.g. with maxHp 200 it drinks once hp falls under 84.
            if(h.hp < h.maxHp*.42f && h.potions>0) input.pressed.Add(Act.Potion);
            SpendSkillPoints(h);
            // Picks the visible foe within 700 units with the lowest score, which is distance
            // minus 250 for a signal_relay. A relay at 600 (score 350) therefore beats an ordinary
            // foe at 400.
            Foe target=null; float best=float.MaxValue;
            foreach(Foe f in Enemies()){
                float d=Vector2.Distance(h.Position,f.Position); if(d>700) continue;
                if(!world.ClearSight(h.Position,f.Position)) continue;
                float score=d - (f.kind=="signal_relay"?250:0); if(score<best){best=score;target=f;}
            }
            Vector2 danger=Vector2.zero;
            // Each hostile zone the hero stands within radius+24 of pushes away in proportion to
            // the overlap. With radius 100 and the hero 74 away, the push is 50 along the away
            // direction. At the exact centre the away vector is zero, so that zone adds nothing.
            foreach(DamageZone z in zones) if(z!=null && z.hostile){ Vector2 away=h.Position-(Vector2)z.transform.position; if(away.magnitude<z.radius+24)danger+=away.normalized*(z.radius+24-away.magnitude); }
            if(target){
                autoAim=target.Position; input.attack=true;
                float d=Vector2.Distance(h.Position,target.Position); Vector2 toward=(target.Position-h.Position).normalized;
                bool melee=h.stats.melee;
                int[] order= melee ? (d<170 ? new []{4,1,0,3} : new []{4,1,3}) : new []{0,1,3,4};
                // Presses only the first unlocked, off-cooldown, affordable skill and then breaks.
                // Index 4 maps to Act.Core and any other k maps to Act.Skill1 offset by k. Index 4
                // costs nothing while in a mech or protocol.
                foreach(int k in order) { float cost=(k==4 && (h.InMech || h.InProtocol))?0:h.stats.costs[k]; if(Hero.SkillUnlocked(h.level,k)&&h.cooldowns[k]<=0&&h.resource>=cost){ input.pressed.Add(k==4?Act.Core:Act.Skill1+k); break; } }
                // Also presses Core whenever resource exceeds 75 and no skill is buffered, even if
                // the loop already chose one.
                if(h.CoreUnlocked && h.resource>75 && h.BufferedSkill<0) input.pressed.Add(Act.Core);
                // Melee closes in until within 75 plus the target's hit radius. A ranged hero
                // between 170 and 430 away keeps the zero move and holds position.
                if(melee){ if(d>75+target.HitRadius) input.move=PathDirection(target.Position); }
                else if(d<170){
                    // Ranged kiting within 170 steps back with a 0.6 sideways slant. If the point
                    // 60 units along that step is not walkable, it tries one perpendicular side
                    // and then the other. The last option is used unchecked.
                    Vector2 step=(-toward+V.Orthogonal(toward)*.6f).normalized;
                    if(!world.Walkable(h.Position+step*60f))step=V.Orthogonal(toward);
                    if(!world.Walkable(h.Position+step*60f))step=-V.Orthogonal(toward);
                    input.move=step;
                }
                else if(d>430) input.move=PathDirection(target.Position);
                // An unlocked kit mini-boss is chased regardless of range, so the bot pulls it
                // into its arena.
                if(target.IsKitMiniBoss && !target.ArenaLocked) input.move=PathDirection(target.Position);
                // Emergency escape, used when the target is within 25 units for melee or 120 for
                // ranged and skill index 2 is ready. It presses Act.Skill3 (Skill1 offset by 2)
                // and dashes diagonally backward.
                if(d<(melee?25:120) && Hero.SkillUnlocked(h.level,2) && h.cooldowns[2]<=0 && h.resource>=h.stats.costs[2]){ input.move=(-toward+V.Orthogonal(toward)).normalized; input.pressed.Add(Act.Skill3); }
            } else { Pickup pickup=NearInteractable();
                // With no target, the bot interacts with any nearby pickup, except portals while
                // deadnet is set. During an active encounter it hunts the nearest enemy, with no
                // range or sight limit.
                if(pickup!=null && !(deadnet!=null && pickup.kind=="portal")) input.pressed.Add(Act.Interact); Pickup objective=pickups.Find(p=>p!=null&&p.kind=="mission"); Pickup exit=PortalPickup(); Foe hunted=null; if(encounterActive) foreach(Foe f in Enemies()) if(hunted==null || (f.Position-h.Position).sqrMagnitude<(hunted.Position-h.Position).sqrMagnitude) hunted=f;
                // Goal priority: a mission pickup, then the hunted foe, then the exit portal once
                // every beat is done (encounter >= beats.Count), else the current objective. The
                // bot stops within 30 units of the goal.
                Vector2 goal=objective!=null?objective.Position:(hunted!=null?hunted.Position:(encounter>=beats.Count && exit!=null?exit.Position:ObjectivePosition())); input.move=PathDirection(goal);
                if(Vector2.Distance(h.Position,goal)<30) input.move=Vector2.zero; }
            // Stage 0 traverse beats, except comic sector 2, override combat movement. The bot
            // walks toward the objective until it is within 90 units and has clear sight of it.
            if(stage==0 && Beat!=null && J.S(Beat,"role","")=="traverse" && !(J.Has(Beat,"comic_sector") && J.I(Beat,"comic_sector",0)==2)) input.move=Vector2.Distance(h.Position,ObjectivePosition())>90 || !world.ClearSight(h.Position,ObjectivePosition()) ? PathDirection(ObjectivePosition()) : Vector2.zero;
            // Below 60% health with at most one potion, the bot heads for the nearest visible
            // unopened health pickup within 600 units.
            if(h.hp<h.maxHp*.6f && h.potions<=1){
                Pickup medicine=null; float bestDistance=600;
                foreach(Pickup candidate in pickups) if(candidate!=null && !candidate.opened&&candidate.kind=="health"){ float d=Vector2.Distance(h.Position,candidate.Position); if(d<bestDistance && world.ClearSight(h.Position,candidate.Position)){medicine=candidate;bestDistance=d;} }
                if(medicine!=null) input.move=PathDirection(medicine.Position);
            }
            // Once the danger push exceeds magnitude 1, escaping dominates and the intended move
            // keeps only a 0.3 weight.
            if(danger.sqrMagnitude>1) input.move=(input.move*.3f+danger.normalized).normalized;
            Vector2? safePoint=null; bool oneShot=false;
            // Among hazards with a pending one-shot that the hero is not safe from, the bot takes
            // the closest offered safe point. If a one-shot is pending but no point was chosen, it
            // stands still.
            foreach(FinaleHazard zone in hazards) if(zone!=null&&zone.OneShotPending022){oneShot=true;if(!zone.IsSafe022(h.Position)){var parked=zone.SafePoint022(h.Position);if(parked.HasValue&&(!safePoint.HasValue||(parked.Value-h.Position).sqrMagnitude<(safePoint.Value-h.Position).sqrMagnitude))safePoint=parked;}}
            if(safePoint.HasValue) input.move=PathDirection(safePoint.Value);
            else if(oneShot) input.move=Vector2.zero;
            // After 3 seconds without progress, the bot sidesteps perpendicular to its move. The
            // side flips every 1.5 seconds of simTime, and is mirrored if the point 40 units out
            // is blocked. Clearing the path forces PathDirection to replan.
            if(bot.stuckClock>3 && input.move.sqrMagnitude>.01f){ Vector2 cross=V.Orthogonal(input.move)*((int)(bot.simTime/1.5f)%2==0?1:-1); if(!world.Walkable(h.Position+cross*40))cross=-cross; input.move=(cross+input.move*.3f).normalized; bot.path.Clear(); }
            bot.stuckClock+=BotStep;
            // Leaving the 40-unit anchor radius or standing idle resets the anchor. Six seconds
            // inside it logs one STUCK line, counts an event and resets the clock and path.
            if(input.move.sqrMagnitude<.01f||Vector2.Distance(h.Position,bot.stuckAnchor)>40){bot.stuckAnchor=h.Position;bot.stuckClock=0;}else if(bot.stuckClock>6){bot.stuckEvents++;Log($"  STUCK chapter {stage+1} encounter {encounter} at cell {Iso.Cell(h.Position)} pos {h.Position} move {input.move} target {(target?target.kind+"@"+Iso.Cell(target.Position):"none")} path {bot.path.Count} next {(bot.path.Count>0?Iso.Cell(bot.path[0]).ToString():"-")}");bot.stuckClock=0;bot.path.Clear();}
        }

        // Spend earned points on the hero’s kit first, then other branches.
        static void SpendSkillPoints(Hero h)
        {
            // The home branch comes from the hero kind: lyra 1, paladin 2, codebreaker 1, anyone
            // else 0. Each pass buys one node: the first affordable home node 0–6, else a core
            // upgrade, else nodes 4,0,1,2 in the other branches 0–2.
            var tree=h.tree; if(tree==null||tree.Points()==0)return;
            int home= h.kind=="lyra"?1: h.kind=="paladin"?2: h.kind=="codebreaker"?1:0;
            for(int guard=0;guard<40 && tree.Points()>0;guard++){
                bool bought=false;
                foreach(int n in new []{0,1,2,3,4,5,6}) if(tree.Buy(home,n)){bought=true;break;}
                if(!bought && tree.UpgradeCore(0))bought=true;
                // The break only leaves the foreach; the outer loop's !bought condition stops the
                // branch scan.
                if(!bought) for(int b=0;b<3 && !bought;b++) foreach(int n in new []{4,0,1,2}) if(b!=home && tree.Buy(b,n)){bought=true;break;}
                // Stops when nothing is affordable or after 40 purchases. Equipment is
                // recalculated once afterwards.
                if(!bought)break;
            }
            h.RecalculateEquipment();
        }

        /// <summary>
        /// Returns a unit direction toward the goal along a cached route in bot state, or a zero
        /// vector when already at the waypoint.
        /// </summary>
        Vector2 PathDirection(Vector2 goal)
        {
            var h=hero;
            bot.pathClock-=BotStep;
            // Replans every 0.3 seconds, when the goal has moved more than 50 units (2500 is 50
            // squared), or when the path is empty.
            bool replan = bot.pathClock<=0 || (bot.pathGoal-goal).sqrMagnitude>2500 || bot.path.Count==0;
            if(replan){bot.pathClock=.3f;bot.pathGoal=goal;
                // A goal within 2 units of the objective, outside Haven, deadnet and slam, uses
                // the forward objective route. Every other goal uses the world pathfinder.
                bot.path= (goal-ObjectivePosition()).sqrMagnitude<4 && !InHaven && deadnet==null && slam==null ? ForwardObjectiveRoute(h.Position,goal) : world.FindPath(h.Position,goal);
            }
            while(bot.path.Count>1 && Vector2.Distance(h.Position,bot.path[0])<26) bot.path.RemoveAt(0);
            // Waypoints within 26 units are dropped, but the last one is kept so the path is never
            // emptied here.
            Vector2 waypoint= bot.path.Count>0?bot.path[0]:goal;
            // On the final leg with clear sight, the bot aims at the exact goal rather than the
            // waypoint cell.
            if(bot.path.Count==1 && world.ClearSight(h.Position,goal)) waypoint=goal;
            return (waypoint-h.Position).normalized;
        }

        void EquipUpgrades()
        {
            // Weights favour power and haste. An empty slot scores -1, so any compatible item
            // scoring 0 or more fills it.
            float Score(Item i)=> i==null?-1: i.power*400+i.health+i.armor*8+i.haste*300+i.rarity*3;
            var h=hero;
            // Iterates a copy so Equip can change the backpack without breaking the enumeration.
            foreach(Item item in new List<Item>(h.backpack)){
                if(!ItemCatalog.Compatible(item,h.kind))continue;
                // Rings go left while that slot is empty, so any later ring is compared only with
                // the right ring.
                string slot= item.slot=="ring"?(h.equipped.ContainsKey("ring_left")?"ring_right":"ring_left"):item.slot;
                h.equipped.TryGetValue(slot,out Item current);
                if(Score(item)>Score(current))h.Equip(item.uid,slot);
            }
            // Trims the backpack to five items by moving the first item to storage, or discarding
            // it if that fails. At most 20 items are handled.
            for(int guard=0;h.backpack.Count>5 && guard<20;guard++) if(!h.QuickTransfer(h.backpack[0].uid))h.Discard(h.backpack[0].uid);
        }

        /// <summary>
        /// Runs a nested coroutine tree as one flat enumerator. Yielded IEnumerators are pushed and
        /// run inline, and other values pass up to the caller. Any exception from MoveNext or
        /// Dispose goes to fail033 and ends the pump.
        /// </summary>
        static IEnumerator PreviewPump033(IEnumerator root033, Action<Exception> fail033)
        {
            Stack<IEnumerator> stack033=new Stack<IEnumerator>();stack033.Push(root033);
            try{while(stack033.Count>0){bool moved033=false;bool failed033=false;object current033=null;
                    try{moved033=stack033.Peek().MoveNext();if(moved033)current033=stack033.Peek().Current;}
                    catch(Exception error){fail033(error);failed033=true;}
                    if(failed033)yield break;
                    // Each finished enumerator is disposed before its parent resumes.
                    if(!moved033){IEnumerator finished033=stack033.Pop();try{if(finished033 is IDisposable d033)d033.Dispose();}catch(Exception error){fail033(error);failed033=true;}if(failed033)yield break;continue;}
                    // The finally block disposes whatever is still stacked when the pump stops
                    // early or the consumer disposes it.
                    if(current033 is IEnumerator child033)stack033.Push(child033);else yield return current033;}
            }finally{while(stack033.Count>0)try{(stack033.Pop() as IDisposable)?.Dispose();}catch(Exception error){fail033(error);}}
        }

        /// <summary>
        /// Runs the mechanism preview, the synchronous difficulty check and the legacy preview in
        /// that order. Under PreviewPump033 the yielded enumerators execute inline.
        /// </summary>
        IEnumerator PreviewAllMechanisms033(string folder033)
        {
            yield return PreviewMechanism033();
            PreviewDifficultyOwnership033();
            yield return PreviewLegacy033(folder033);
        }

        /// <summary>
        /// Hashes every file beside the profile and the two persistent save files whose name starts
        /// with that file's stem. Results are keyed by full path, so overlapping directories
        /// collapse, and sorted ordinally for a stable order.
        /// </summary>
        static Dictionary<string,object> PreviewSourceFamilies033()
        {
            var values=new SortedDictionary<string,string>(StringComparer.Ordinal);
            string canonical=Path.GetFullPath(Prefs.FilePath);
            foreach(string active in new []{canonical,Path.Combine(Application.persistentDataPath,"seltavik_save.json"),Path.Combine(Application.persistentDataPath,"seltavik_test_save.json")}){
                string directory=Path.GetDirectoryName(active);string stem=Path.GetFileNameWithoutExtension(active);if(!Directory.Exists(directory))continue;
                foreach(string path in Directory.GetFiles(directory,stem+"*",SearchOption.TopDirectoryOnly))values[Path.GetFullPath(path)]=PreviewHash(path);}
            var result=new Dictionary<string,object>();foreach(var entry in values)result[entry.Key]=entry.Value;return result;
        }

        /// <summary>
        /// A minimal version 4 save for a fresh seltavik profile with empty progression sections.
        /// </summary>
        static string PreviewOriginalJson033()
        {return "{\"save_version\":4,\"class\":\"seltavik\",\"difficulty\":1,\"has_run\":false,\"stage\":0,\"encounter\":0,\"loadout\":{},\"campaign_progression\":{},\"campaign_seeds\":{},\"narrative\":{},\"claimed\":[],\"gateway\":{},\"endgame\":{}}";}

        static void PreviewCreateOld033(string path033,string json033)
        {
            string name=Path.GetFileNameWithoutExtension(path033);
            // Only files named preview033_ inside a directory called fixtures may be created.
            if(!name.StartsWith("preview033_",StringComparison.Ordinal)||Path.GetFileName(Path.GetDirectoryName(path033))!="fixtures")throw new InvalidOperationException("033 invalid fixture namespace");
            // Any existing file sharing the stem blocks creation. CreateNew also fails if the
            // exact file exists, and the bytes are written as UTF-8 without a BOM.
            if(Directory.GetFiles(Path.GetDirectoryName(path033),name+"*",SearchOption.TopDirectoryOnly).Length!=0)throw new InvalidOperationException("033 refuses an occupied fixture family");
            byte[] bytes=new UTF8Encoding(false).GetBytes(json033);using(FileStream stream=new FileStream(path033,FileMode.CreateNew,FileAccess.Write,FileShare.None))stream.Write(bytes,0,bytes.Length);
        }

        void PreviewKitDiagnostics033(string kind033)
        {
            var gears=new List<object>();
            // A missing perk is logged as an empty id with rank 0.
            foreach(var entry in hero.equipped){var item=entry.Value;var perk=ItemCatalog.PerkOf(item,kind033);gears.Add(new Dictionary<string,object>{["slot"]=entry.Key,["uid"]=item.uid,["kind"]=item.kind,["name"]=item.name,["rarity"]=item.rarity,["level"]=item.itemLevel,["signature_version"]=item.signatureVersion,["set_id"]=item.setId,["compatible"]=ItemCatalog.Compatible(item,kind033),["perk"]=perk?.id??"",["perk_rank"]=perk!=null?perk.value:0});}
            Log("PREVIEW_KIT033 "+Json.Write(new Dictionary<string,object>{["hero"]=kind033,["profile"]=Prefs.FilePath,["gateway_version"]=J.I(Prefs.gateway,"endgame_preview_version",0),["hero_level"]=hero.level,["earned_level"]=hero.tree.EarnedLevel,["set_rank"]=hero.SetRank(0),["equipped_count"]=hero.equipped.Count,["items"]=gears}));
        }

        void PreviewDifficultyOwnership033()
        {
            using(new PrefsTestScope001()){string json033;
                Prefs.chosenClass="seltavik";Prefs.campaignProgression=new Dictionary<string,object>();
                Dictionary<string,object> record033=CampaignProgression.Record(Prefs.chosenClass);
                // Cycle must advance through 0,1,2 after clamping: -1 clamps to 0 and gives 1, 2
                // gives 0, and 99 clamps to 2 and gives 0.
                foreach(int candidate in new []{-1,0,1,2,3,99})Check(Difficulty.Cycle(candidate)==(Mathf.Clamp(candidate,0,2)+1)%3,"033 real Normal choice still cycles only Easy/Normal/Hard "+candidate);
                // Once inferno is committed, every input 0–3 cycles to 3, and the progression JSON
                // must be byte-identical afterwards.
                record033["inferno_committed"]=true;record033["state"]="inferno_campaign";json033=Json.Write(Prefs.campaignProgression);for(int candidate=0;candidate<4;candidate++)Check(Difficulty.Cycle(candidate)==3,"033 real Inferno commitment remains permanent "+candidate);Check(Json.Write(Prefs.campaignProgression)==json033,"033 Cycle never changes seeded ownership records");}
        }

        void RefactorEconomyChecks001()
        {
            // Keeps the reference and its JSON so the finally block can restore the account and
            // prove it was not mutated.
            Dictionary<string,object> savedAccount=Prefs.endgame;string savedJson=Json.Write(savedAccount);
            try{
                RefactorMilestoneSeries001(true,new []{10,25,50,75,100,125,150,200},new []{40,60,80,100,150,150,150,200});
                RefactorMilestoneSeries001(false,new []{5,10,15,20,25,30,40,50},new []{40,60,80,100,120,140,160,200});
                Prefs.endgame=RefactorEconomyAccount001();
                List<object> claims=new List<object>{"unrelated:keep","deadnet:25","slam:10"};Prefs.endgame["milestones"]=claims;
                // With deadnet:25 pre-claimed, catch-up pays the Deadnet series sum 930 minus 60 =
                // 870. Slam pays 900 minus slam:10's 60 = 840.
                Check(EndgameEconomy.DeadnetMilestone(int.MaxValue)==870,"REFACTOR Deadnet catch-up skips an existing claim and preserves exact total");
                Check(EndgameEconomy.SlamMilestone(int.MaxValue)==840,"REFACTOR Slam catch-up skips an existing claim and preserves exact total");
                // 1 unrelated claim, 2 pre-seeded and 14 new claims give 17 entries.
                Check(claims.Count==17&&(string)claims[0]=="unrelated:keep","REFACTOR both claim namespaces preserve unrelated claims");
                Check(EndgameEconomy.NextMilestones()=="All Deadnet milestones claimed  •  All Slam milestones claimed","REFACTOR exhausted milestone preview retains exact text");
                // A normal restart is a serialized round trip, not a new random account.
                Prefs.endgame=J.Obj(Json.Parse(Json.Write(Prefs.endgame)));
                Check(EndgameEconomy.DeadnetMilestone(int.MaxValue)==0 && EndgameEconomy.SlamMilestone(int.MaxValue)==0,"REFACTOR serialized account restore cannot reclaim either milestone series");
                // Milestone payouts must not alter materials, which stay at the fixture's 717.
                Check(EndgameAccount.Materials==717 && J.S(J.Obj(EndgameAccount.Data(),"records"),"keep","")=="original","REFACTOR milestone queries leave materials and account records alone");
                // Runs inside the try so the account is restored even if storage checks throw.
                RefactorStorageRecoveryChecks001();
            }finally{Prefs.endgame=savedAccount;Check(Json.Write(savedAccount)==savedJson,"REFACTOR economy checks restore the original account without modifying it");}
        }

        static Dictionary<string,object> RefactorEconomyAccount001()
        {
            return new Dictionary<string,object>{["materials"]=717,["rank"]=51,["xp"]=188,["records"]=new Dictionary<string,object>{["keep"]="original"}};
        }

        /// <summary>
        /// Each series starts from a fresh account, so the other series' first milestone is still
        /// pending. Preview lists Deadnet first, then Slam.
        /// </summary>
        void RefactorMilestoneSeries001(bool deadnet,int[] thresholds,int[] rewards)
        {
            string Preview(string next)
            {
                if(!deadnet)return "Deadnet depth 10 first clear +40  •  "+next;
                return next+"  •  Slam round 5 first clear +40";
            }
            Prefs.endgame=RefactorEconomyAccount001();
            Func<int,int> query=deadnet?new Func<int,int>(EndgameEconomy.DeadnetMilestone):EndgameEconomy.SlamMilestone;
            string key=deadnet?"deadnet:":"slam:",label=deadnet?"Deadnet depth ":"Slam round ",first=deadnet?"All Deadnet milestones claimed":"All Slam milestones claimed";
            Check(!Prefs.endgame.ContainsKey("milestones"),"REFACTOR "+key+" fresh account has no claim list");
            Check(query(UnknownSlot)==0 && J.Arr(Prefs.endgame,"milestones").Count==0,"REFACTOR "+key+" querying before the first threshold creates an empty claim list");
            List<object> ordered=new List<object>();
            // Trace for Deadnet index 0: query(9) pays 0 and query(10) pays 40. The claims become
            // ["deadnet:10"], a repeat pays 0, and the preview moves to depth 25 +60.
            for(int index=0;index<thresholds.Length;index++){
                Check(EndgameEconomy.NextMilestones()==Preview(label+thresholds[index]+" first clear +"+rewards[index]),"REFACTOR "+key+thresholds[index]+" next preview has the exact label and reward");
                Check(query(thresholds[index]-1)==0,"REFACTOR "+key+thresholds[index]+" does not pay one step early");
                Check(query(thresholds[index])==rewards[index],"REFACTOR "+key+thresholds[index]+" exact boundary payout");
                ordered.Add(key+thresholds[index]);// The display claim text must match the installed save key exactly.
                Check(Json.Write(J.Arr(Prefs.endgame,"milestones"))==Json.Write(ordered),"REFACTOR "+key+thresholds[index]+" keeps exact ordered save keys");
                Check(query(thresholds[index])==0,"REFACTOR "+key+thresholds[index]+" duplicate claim pays nothing");
                string next=index+1<thresholds.Length?label+thresholds[index+1]+" first clear +"+rewards[index+1]:first;
                Check(EndgameEconomy.NextMilestones()==Preview(next),"REFACTOR "+key+thresholds[index]+" preview advances after claim");
                // Round-trips the account through JSON to imitate a reload before the retention
                // checks.
                Prefs.endgame=J.Obj(Json.Parse(Json.Write(Prefs.endgame)));
                Check(query(thresholds[index])==0 && EndgameEconomy.NextMilestones()==Preview(next),"REFACTOR "+key+thresholds[index]+" serialized restore retains claim and preview");
                Check(EndgameAccount.Materials==717 && EndgameAccount.Rank==51 && EndgameAccount.Xp==188 && J.S(J.Obj(EndgameAccount.Data(),"records"),"keep","")=="original","REFACTOR "+key+thresholds[index]+" preserves unrelated account progression");
            }
        }

        /// <summary>
        /// Builds a test item with the given size and grid cell, taking its slot from the catalog
        /// type.
        /// </summary>
        static Item RefactorStorageItem001(string uid,string kind,int w,int h,int x,int y)
        {return new Item{uid=uid,kind=kind,name=uid,slot=ItemCatalog.Types[kind].slot,w=w,h=h,at=new Vector2Int(x,y)};}

        void RefactorStorageRecoveryChecks001()
        {
            var oldBackpack=hero.backpack;var oldStash=hero.stash;var oldEquipped=hero.equipped;
            int oldBag=hero.backpackUpgrade,oldChest=hero.stashUpgrade,oldRows=hero.storageRecoveryRows;
            try{
                // Zero upgrades and a bogus 999 saved recovery rows test that unearned rows are
                // discarded.
                hero.backpackUpgrade=hero.stashUpgrade=0;hero.storageRecoveryRows=999;
                Item edge=RefactorStorageItem001("edge","bow",2,3,8,1),overlap=RefactorStorageItem001("overlap","ring",1,1,8,1);
                Item outside=RefactorStorageItem001("outside","ring",1,1,10,0),malformed=RefactorStorageItem001("malformed","ring",0,99,-1,-1);
                Item extremeX=RefactorStorageItem001("extreme-x","bow",2,3,int.MaxValue,0),extremeY=RefactorStorageItem001("extreme-y","staff",1,4,0,int.MaxValue);
                hero.backpack=new List<Item>{edge,overlap,outside,malformed,extremeX,extremeY};hero.stash=new List<Item>();hero.equipped=new Dictionary<string,Item>();
                StorageUpgrades.Recover(hero,999);
                Check(edge.at==new Vector2Int(8,1),"REFACTOR recovery retains an item exactly on the right and bottom bounds");
                // The item at (8,1), 2×3, stays put. The rest are re-placed row-first in list
                // order: (0,0), (1,0), the malformed one shrunk to 1×1 at (2,0), the 2-wide bow at
                // (3,0) and the staff at (5,0).
                Check(overlap.at==Vector2Int.zero && outside.at==new Vector2Int(1,0) && malformed.at==new Vector2Int(2,0),"REFACTOR overlap, out-of-bounds and malformed items retain row-first recovery order");
                Check(extremeX.at==new Vector2Int(3,0) && extremeY.at==new Vector2Int(5,0),"REFACTOR production Fits rejects extreme positive coordinates during recovery");
                Check(malformed.w==1 && malformed.h==1 && hero.storageRecoveryRows==0 && hero.backpack.Count==6 && hero.stash.Count==0,"REFACTOR recovery normalizes dimensions, keeps all items and ignores unearned saved recovery rows");
                string before=StorageOwned(hero);StorageUpgrades.Recover(hero,0);Check(StorageOwned(hero)==before,"REFACTOR recovered valid storage is unchanged on a second recovery");
                hero.backpack=new List<Item>();hero.stash=new List<Item>();
                // Fills 4 backpack rows and 10 stash rows of ten 1×1 rings. The 1×4 staff must
                // then overflow into the stash at (0,10), needing exactly four extra rows.
                for(int i=0;i<40;i++)hero.backpack.Add(RefactorStorageItem001("bag"+i,"ring",1,1,i%10,i/10));
                for(int i=0;i<100;i++)hero.stash.Add(RefactorStorageItem001("stash"+i,"ring",1,1,i%10,i/10));
                var overflow=RefactorStorageItem001("overflow-staff","staff",1,4,-1,-1);hero.backpack.Add(overflow);
                StorageUpgrades.Recover(hero,0);
                Check(hero.backpack.Count==40 && hero.stash.Count==101 && hero.stash.Contains(overflow) && overflow.at==new Vector2Int(0,10) && hero.storageRecoveryRows==4,"REFACTOR full storage retains overflow in exactly four necessary recovery rows");
                bool complete=true;var seen=new HashSet<string>();
                foreach(List<Item> container in new List<Item>[]{hero.backpack,hero.stash})foreach(Item item in container){complete&=seen.Add(item.uid)&&ItemCatalog.Fits(container,item,item.at,container==hero.backpack?hero.BackpackCapacityRows:hero.StashCapacityRows,item.uid);}
                // 40 + 100 + 1 = 141 unique uids, each fitting its container without overlap.
                Check(complete&&seen.Count==141,"REFACTOR overflow recovery preserves every unique item with bounded non-overlapping placement");
                string filled=StorageOwned(hero);StorageUpgrades.Recover(hero,10000);Check(StorageOwned(hero)==filled&&hero.storageRecoveryRows==4,"REFACTOR repeated overflow recovery neither moves items nor grants excess capacity");
            }finally{hero.backpack=oldBackpack;hero.stash=oldStash;hero.equipped=oldEquipped;hero.backpackUpgrade=oldBag;hero.stashUpgrade=oldChest;hero.storageRecoveryRows=oldRows;}
        }

        /// <summary>
        /// Counts every assertion under its category before delegating to Check; a new category
        /// starts from 0.
        /// </summary>
        void RefactorCheck001(bool condition,string category,string label)
        {int count;refactorAssertionCounts001.TryGetValue(category,out count);refactorAssertionCounts001[category]=count+1;Check(condition,"REFACTOR "+label);}
    }
}
