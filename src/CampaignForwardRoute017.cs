/*
 * Builds the V2 forward route from CampaignGen's chapter composition and moves old checkpoints
 * onto it. Compose pulls annex beats out of the beat list and folds each run into the preceding
 * main beat as a story bundle with its XP. It also rewrites chosen objectives by stage and
 * authored index, lays out node cells between zones, adds extra enemies, and records how the
 * threat total compares with the source chapter. StoryActions turns a bundle into the ordered
 * marker queue that ProjectLegacyContext017 appends when a checkpoint lands on annex beats. That
 * method then points the checkpoint at the next authored beat's V2 index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    /// <summary>Deterministic forward-only routes. V1 is the original campaign; V2 adds accepted optional spurs.</summary>
    public static class CampaignForwardRoute017
    {
        /// <summary>
        /// Roles whose objectives are laid out as node cells; Task marks them mobile_objective.
        /// </summary>
        private static readonly HashSet<string> Nodes=new HashSet<string>{"trace","routing","rescue_path","evidence","intercept","sabotage"};
        public static Dictionary<string,object> Compose(int stage,int seed,int version)
        {
            if(version != 1 && version != 2)
                throw new InvalidOperationException("Unsupported original campaign route; saved checkpoint unchanged.");
            var original=CampaignGen.Compose(stage,seed);
            // Version 1 hands back the dictionary from CampaignGen.Compose itself, while version 2
            // edits a clone.
            if(version==1)return original;
            var result=J.Obj(Json.Clone(original)); result["original_schema"]=2;
            if(stage==0)return result;
            // lastMain is the authored_index of the latest non-annex beat, so each annex run is
            // keyed to the main beat before it; a run ahead of every main beat is keyed -1.
            var main=new List<object>(); var spurs=new Dictionary<int,List<object>>(); int lastMain=-1;
            foreach(object row in J.Arr(original,"beats"))
            {
                var beat=J.Obj(row);
                if(!J.Has(beat,"expansion_id")){lastMain=J.I(beat,"authored_index");main.Add(Json.Clone(beat));}
                else
                {
                    if(!spurs.ContainsKey(lastMain))spurs[lastMain]=new List<object>();
                    spurs[lastMain].Add(Json.Clone(beat));
                }
            }
            result["optional_mission_sources017"]=new List<object>();
            foreach(var content in spurs)J.Arr(result,"optional_mission_sources017").AddRange(content.Value.ConvertAll(Json.Clone));
            result["beats"]=main;
            for(int i=0;i<main.Count;i++)
            {
                var beat=J.Obj(main[i]); int parent=J.I(beat,"authored_index");
                beat["required"]=true; beat["forward_flow"]=true;
                if(spurs.TryGetValue(parent,out var accepted))
                {
                    beat["story_bundle017"]=accepted.ConvertAll(Json.Clone);
                    // Each accepted spur adds its xp to the parent, so a main beat worth 100 with
                    // spurs of 40 and 60 becomes 200.
                    foreach(object a in accepted){beat["xp"]=J.I(beat,"xp")+J.I(J.Obj(a),"xp");}
                }
                // Boss, miniboss and identity echo beats keep their composed objective and get no
                // node cells.
                if(J.B(beat,"campaign_boss")||J.Has(beat,"miniboss")||J.B(beat,"identity_echo"))continue;
                Configure(stage,parent,beat);
                if(!Nodes.Contains(J.S(beat,"role")))continue;
                int count=J.I(beat,"interaction_count");
                Vector2 pos=At(result,stage,J.I(beat,"zone"));
                // Direction to the next main beat's zone, or 4 units along +x for the last beat.
                // side is the unit vector of its larger axis, with ties going to x, and cells are
                // spread along it.
                Vector2 next=(i+1<main.Count?At(result,stage,J.I(J.Obj(main[i+1]),"zone")):pos+new Vector2(4,0))-pos;
                Vector2 side=Mathf.Abs(next.x)>=Mathf.Abs(next.y)?new Vector2(next.x<0?-1:1,0):new Vector2(0,next.y<0?-1:1);
                var cells=new List<object>();
                for(int n=0;n<count;n++)
                {
                    // Offsets run evenly from -2 to 2: one cell sits on the zone position, two sit
                    // at -2 and 2, three at -2, 0 and 2.
                    float offset=count==1?0:Mathf.Lerp(-2,2,n/(float)(count-1));
                    cells.Add(new List<object>{pos.x+side.x*offset,pos.y+side.y*offset});
                }
                // route_cell copies the first cell, so a node role needs an interaction_count of
                // at least 1 here.
                beat["node_cells"]=cells; beat["route_cell"]=Json.Clone(cells[0]);
            }
            if(stage==1){result["annex_bonus"]=new List<object>();result["cafe_direct001"]=true;}
            result["forward_geometry_beats017"]=main.ConvertAll(Json.Clone);
            DensityBonus3034(result);
            // Ratio of the source chapter's threat total to this route's. With 30 against 40 the
            // value is 0.75, and a zero route total divides by 1.
            result["reward_density"]=Threats(CampaignGen.Source(stage))/(float)Mathf.Max(1,Threats(result));
            return result;
        }
        /// <summary>
        /// Adds one roster enemy to each beat list and wave roster already holding three or more,
        /// skipping bosses, minibosses, echoes and traverse beats; an empty roster adds nothing.
        /// </summary>
        private static void DensityBonus3034(Dictionary<string,object> chapter)
        {
            var roster=J.Strings(J.Get(chapter,"roster")); if(roster.Count==0)return;
            foreach(object raw in J.Arr(chapter,"beats"))
            {
                var beat=J.Obj(raw);
                if(J.B(beat,"campaign_boss")||J.Has(beat,"miniboss")||J.B(beat,"identity_echo")||J.S(beat,"role")=="traverse")continue;
                int parent=Mathf.Max(0,J.I(beat,"authored_index")); var enemies=J.Arr(beat,"enemies");
                // The pick depends on list size and authored index: 3 enemies, index 4 and a
                // roster of 5 give entry 7 % 5 = 2. Waves also add their wave number.
                if(enemies.Count>=3)enemies.Add(roster[(enemies.Count+parent)%roster.Count]);
                var waves=J.Arr(beat,"wave_rosters");
                for(int w=0;w<waves.Count;w++)
                {
                    var cast=J.Arr(waves[w]);
                    if(cast.Count>=3)cast.Add(roster[(cast.Count+parent+w)%roster.Count]);
                }
            }
        }
        private static Vector2 At(Dictionary<string,object> chapter,int stage,int zone)
        {
            // From stage 2 on, zones index this chapter's rooms; earlier stages read the gaming
            // cafe reference layout's zones, loading it on each call.
            if(stage>=2)return J.V2(J.Get(J.Obj(J.Arr(chapter,"rooms")[zone]),"at"));
            return J.V2(J.Get(J.Obj(J.Arr(Json.Load("environments/gaming_cafe/reference/layout"),"zones")[zone]),"at"));
        }
        /// <summary>
        /// Overwrites role, instruction and interaction_count and replaces node_pressure with the
        /// given values. For example, count 2 with pressure 1, 1 gives node_pressure [1, 1].
        /// </summary>
        private static void Task(Dictionary<string,object> beat,string role,string text,int count=0,params int[] pressure)
        {
            beat["role"]=role; beat["instruction"]=text; beat["interaction_count"]=count;
            beat["mobile_objective"]=Nodes.Contains(role); beat["node_pressure"]=new List<object>();
            foreach(int p in pressure)J.Arr(beat,"node_pressure").Add(p);
        }
        private static void Walk(Dictionary<string,object> beat,string text)
        {
            // A walking beat has no enemies, no wave rosters and one wave, so it adds nothing in
            // Threats.
            Task(beat,"traverse",text);beat["enemies"]=new List<object>();beat["wave_rosters"]=new List<object>();beat["waves"]=1;
        }
        /// <summary>
        /// Only the listed stage and authored index pairs are rewritten; any other beat keeps the
        /// role and text it was composed with.
        /// </summary>
        private static void Configure(int stage,int authored,Dictionary<string,object> b)
        {
            if(stage==1)
            {
                if(authored==1)Task(b,"evidence","Preserve the original profile at the cafe recovery desk",1);
                if(authored==4)Task(b,"sabotage","Cut the live replication feed in the streaming booth",1,2);
                if(authored==5)Walk(b,"Cross the VIP room toward the tournament stage");
                if(authored==7)Walk(b,"Follow the restored power through the storage hallway");
                if(authored==8){Task(b,"breach","Break the coolant isolation anchors on the Architect's approach",0);b["waves"]=1;}
            }
            if(stage==2)
            {
                if(authored==0)Task(b,"advance","Break the ambush and secure the evacuation crossing");
                if(authored==3)Task(b,"evidence","Preserve the witness record as the evacuation moves forward",1);
                if(authored==4)Task(b,"rescue_path","Open the survivors' forward shelter exit",1,1);
                if(authored==9)Task(b,"routing","Send the false route through the forward antenna circuit",2,1,1);
            }
            if(stage==3)
            {
                if(authored==2)Task(b,"evidence","Secure the original replay at the raceway finish",1);
                if(authored==4)Task(b,"sabotage","Disable the prize exchange identity copier",1,2);
                if(authored==9)Task(b,"breach","Break the archive anchors before Codebreaker's duel",0);
            }
            if(stage==4)
            {
                if(authored==0)Task(b,"advance","Push the freight ambush off the production route");
                if(authored==3)Task(b,"intercept","Intercept the memory transfer along the production line",2);
                if(authored==4)Task(b,"sabotage","Disable the furnace's active replacement feed",1,2);
                if(authored==5)Task(b,"breach","Break the rewrite chamber isolation anchors",0);
            }
            if(stage==5)
            {
                if(authored==0)Task(b,"advance","Break the breach ambush and reach the open perimeter");
                if(authored==2)Task(b,"evidence","Preserve the founder report at the forward cafe echo",1);
                if(authored==4)Task(b,"routing","Isolate the original profiles through the next two anchors",2,1,1);
                if(authored==6)Task(b,"sabotage","Shut down the rewrite feed in the unwritten district",1,2);
            }
        }
        /// <summary>
        /// Sums enemies times waves (1 if missing), 1 per relay, 3 per breach or isolation, twice
        /// interaction_count (3 if missing) per rescue_path or intercept, and all node_pressure.
        /// Four enemies over 2 waves on a rescue_path with count 1 and pressure [1] give 8 + 2 + 1
        /// = 11.
        /// </summary>
        private static int Threats(Dictionary<string,object> chapter)
        {
            int total=0;
            foreach(object raw in J.Arr(chapter,"beats"))
            {
                var beat=J.Obj(raw); string role=J.S(beat,"role");
                total+=J.Arr(beat,"enemies").Count*J.I(beat,"waves",1);
                if(role=="relay")total+=1;
                if(role=="breach"||role=="isolation")total+=3;
                if(role=="rescue_path"||role=="intercept")total+=J.I(beat,"interaction_count",3)*2;
                foreach(object p in J.Arr(beat,"node_pressure"))total+=J.I(p);
            }
            return total;
        }
        /// <summary>
        /// For each bundle item, emits begin, one marker per story node with the record copied
        /// right after node 0 (or after begin when there are no nodes), then clear. The prefix
        /// joins the second and fourth underscore parts of mission_id with story_role or role. So
        /// "m_a_b_c" with role trace and two nodes gives a:c:trace:begin, a:c:trace:0, the record,
        /// a:c:trace:1, a:c:trace:clear.
        /// </summary>
        public static List<object> StoryActions(Dictionary<string,object> beat)
        {
            var result=new List<object>();
            foreach(object raw in J.Arr(beat,"story_bundle017"))
            {
                var item=J.Obj(raw);
                var parts=J.S(item,"mission_id").Split('_');
                if(parts.Length!=4)throw new InvalidOperationException("Invalid forward story identity");
                string prefix=parts[1]+":"+parts[3]+":"+J.S(item,"story_role",J.S(item,"role"))+":";
                result.Add(prefix+"begin");
                for(int n=0;n<J.I(item,"story_node_count");n++)
                {
                    result.Add(prefix+n);
                    if(n==0&&J.Obj(item,"record").Count>0)result.Add(new Dictionary<string,object>{["record"]=Json.Clone(J.Obj(item,"record"))});
                }
                if(J.I(item,"story_node_count")==0&&J.Obj(item,"record").Count>0)
                    result.Add(new Dictionary<string,object>{["record"]=Json.Clone(J.Obj(item,"record"))});
                result.Add(prefix+"clear");
            }
            return result;
        }
        public static Dictionary<string,object> ProjectLegacyContext017(Dictionary<string,object> context,int seed)
        {
            int stage=ExactCheckpointInt017(context,"stage"), ordinal=ExactCheckpointInt017(context,"encounter");
            if(stage<0||stage>5)throw new InvalidOperationException("Invalid original checkpoint chapter");
            var legacy=J.Arr(CampaignGen.Compose(stage,seed),"beats");
            if(ordinal<0||ordinal>=legacy.Count)throw new InvalidOperationException("Invalid original checkpoint ordinal");
            var result=J.Obj(Json.Clone(context)); if(stage==0)return result;
            var current=J.Obj(legacy[ordinal]); int authored=J.I(current,"authored_index",-1);
            var bundle=new List<object>();
            // A beat without authored_index sits in an annex run. The run is copied into the
            // bundle, and the checkpoint moves to the first authored beat after it.
            if(authored<0)
            {
                int cursor=ordinal;
                while(cursor<legacy.Count&&J.Has(J.Obj(legacy[cursor]),"expansion_id"))bundle.Add(Json.Clone(legacy[cursor++]));
                if(cursor>=legacy.Count)throw new InvalidOperationException("No forward authored checkpoint");
                authored=J.I(J.Obj(legacy[cursor]),"authored_index",-1);
            }
            // V2 moves annex beats out of its beat list, so the old ordinal is replaced by the V2
            // index of the beat with the same authored_index.
            int forward=J.Arr(Compose(stage,seed,2),"beats").FindIndex(delegate(object row){return J.I(J.Obj(row),"authored_index",-1)==authored;});
            if(forward<0)throw new InvalidOperationException("Authored checkpoint identity absent");
            result["encounter"]=forward; result["district_mission"]="";
            if(bundle.Count>0)
            {
                // Writing the narrative and queue back keeps them attached to result even if J.Obj
                // or J.Arr supplied new ones.
                var narrative=J.Obj(result,"narrative"); result["narrative"]=narrative;
                var queue=J.Arr(narrative,"forward_story_queue017"); narrative["forward_story_queue017"]=queue;
                // The skipped annex content survives as story actions appended after any existing
                // queue entries.
                queue.AddRange(StoryActions(new Dictionary<string,object>{["story_bundle017"]=bundle}));
            }
            return result;
        }
        private static int ExactCheckpointInt017(Dictionary<string,object> context,string key)
        {
            object raw=J.Get(context,key);
            // Ints pass through unchecked, negatives included, so callers range-check them;
            // doubles must be whole and within 0..int.MaxValue.
            if(raw is int)return (int)raw;
            if(raw is double){double value=(double)raw;if(value>=0&&value<=int.MaxValue&&value==Math.Truncate(value))return (int)value;}
            throw new InvalidOperationException("Invalid original checkpoint "+key);
        }
    }
}
