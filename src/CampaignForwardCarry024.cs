/*
 * Converts an original-route campaign checkpoint into the V2 forward route. When the checkpoint
 * sits on uncleared annex beats, it stages a one-time XP carry under the narrative entry Key.
 * ProjectLegacyContext024 relies on CampaignForwardRoute017 for the move, drops queued story
 * records whose arc was already seen, and stores the plan from Plan024. ValidateContext024 and
 * Read024 rebuild that plan from the same chapter, seed and source ordinal and throw on any
 * mismatch. Consume024 removes the carry once its exact amount is paid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public static class CampaignForwardCarry024
    {
        public const string Key="forward_clear_carry024";
        public static Dictionary<string,object> ProjectLegacyContext024(Dictionary<string,object> context,int seed,string hero)
        {
            if(!GameData.Classes.ContainsKey(hero)) throw new InvalidOperationException("Unknown original checkpoint owner");
            if(J.B(context,"campaign_completed")) throw new InvalidOperationException("Completed original checkpoint cannot be converted as an active route");
            if(J.Has(J.Obj(context,"narrative"),Key)) throw new InvalidOperationException("Original forward carry is already staged");
            var projected=CampaignForwardRoute017.ProjectLegacyContext017(context,seed);
            // Works on the already projected queue and uses the original context only to measure
            // its old queue and read its seen list.
            FilterSecuredRecords024(context,projected);
            int chapter=Exact024(context,"stage"),ordinal=Exact024(context,"encounter");
            if(chapter==0) return projected;
            var beat=J.Obj(J.Arr(CampaignGen.Compose(chapter,seed),"beats")[ordinal]);
            if(!J.Has(beat,"expansion_id")) return projected;
            var plan=Plan024(chapter,seed,ordinal,hero);
            // A plan whose annex XP sums to zero is not stored, because Read024 throws on a carry
            // without a positive amount.
            if(Exact024(plan,"amount")>0)
            {
                var narrative=J.Obj(projected,"narrative"); projected["narrative"]=narrative; narrative[Key]=plan;
            }
            ValidateContext024(projected,hero,2);
            return projected;
        }
        /// <summary>
        /// Only queue entries past the old queue's length are new. Each string entry becomes the
        /// current mission marker, and each following record entry is tied to it.
        /// </summary>
        private static void FilterSecuredRecords024(Dictionary<string,object> original,Dictionary<string,object> projected)
        {
            var oldNarrative=J.Obj(original,"narrative");
            var queue=J.Arr(J.Obj(projected,"narrative"),"forward_story_queue017");
            int stable=J.Arr(oldNarrative,"forward_story_queue017").Count;
            string claimed="";
            for(int i=stable;i<queue.Count;i++)
            {
                string mission=queue[i] as string;
                if(mission!=null){claimed=mission;continue;}
                var action=J.Obj(queue[i]);
                if(J.Obj(action,"record").Count==0||claimed.Length==0)continue;
                // StoryActions places a record after node marker 0, or after begin when there are
                // no nodes, so both map to one parent. "x:y:role:begin" keeps its colon, loses
                // "begin" and gains "0", giving "x:y:role:0".
                string parent=claimed.EndsWith(":begin",StringComparison.Ordinal)?
                    claimed.Substring(0,claimed.Length-5)+"0":claimed;
                // Removing shifts later entries down, so i steps back to revisit the same index;
                // mission markers themselves stay.
                if(J.Arr(oldNarrative,"seen").Contains("arc:"+parent)){queue.RemoveAt(i);i--;}
            }
        }
        public static void ValidateContext024(Dictionary<string,object> context,string hero,int originalVersion)
        {
            var narrative=J.Obj(context,"narrative"); if(!J.Has(narrative,Key))return;
            if(originalVersion!=2) throw new InvalidOperationException("Original forward carry requires its saved V2 route");
            // The seed is looked up in the saved seeds object under the chapter number as text,
            // for example key "3" for chapter 3.
            int chapter=Exact024(context,"stage"),ordinal=Exact024(context,"encounter"),seed=Exact024(J.Obj(context,"seeds"),chapter.ToString());
            var beats=J.Arr(CampaignForwardRoute017.Compose(chapter,seed,2),"beats");
            if(ordinal<0||ordinal>=beats.Count)throw new InvalidOperationException("Invalid original forward carry target");
            Read024(narrative,hero,chapter,seed,J.I(J.Obj(beats[ordinal]),"authored_index",-1),ordinal);
        }
        public static int Read024(Dictionary<string,object> narrative,string hero,int stage,int seed,int authored,int ordinal)
        {
            if(!J.Has(narrative,Key))return 0;
            var value=J.Obj(narrative,Key);
            string owner=J.Get(value,"hero") as string;
            if(owner==null||owner!=hero||Exact024(value,"version")!=1)throw new InvalidOperationException("Original forward carry owner/version is invalid");
            if(Exact024(value,"stage")!=stage||Exact024(value,"seed")!=seed||Exact024(value,"authored")!=authored||Exact024(value,"encounter")!=ordinal)
                throw new InvalidOperationException("Original forward carry checkpoint identity does not match");
            // Rebuilds the plan from the stored source_ordinal, so an edited amount, target or id
            // list no longer matches and throws.
            var expected=Plan024(stage,seed,Exact024(value,"source_ordinal"),hero);
            foreach(string key in new[]{"stage","seed","authored","encounter","source_ordinal","amount"})
                if(Exact024(value,key)!=Exact024(expected,key))throw new InvalidOperationException("Original forward carry budget/target is invalid");
            // Source ids are compared by their serialized JSON text, so order and content must
            // both agree.
            if(Json.Write(J.Get(value,"source_ids"))!=Json.Write(J.Get(expected,"source_ids")))throw new InvalidOperationException("Original forward carry source objectives are invalid");
            int amount=Exact024(value,"amount"); if(amount<=0)throw new InvalidOperationException("Original forward carry has no positive unearned clear budget");
            return amount;
        }
        public static void Consume024(Dictionary<string,object> narrative,string hero,int stage,int seed,int authored,int clearedOrdinal,int paid)
        {
            // The accounted clear must still match the private plan when the exact successor is saved.
            if(Read024(narrative,hero,stage,seed,authored,clearedOrdinal)!=paid)
                throw new InvalidOperationException("Original forward carry award changed before checkpoint");
            // A paid amount of 0 passes only when no carry is stored, since Read024 then returns
            // 0, and nothing is removed.
            if(paid>0)narrative.Remove(Key);
        }
        private static Dictionary<string,object> Plan024(int stage,int seed,int sourceOrdinal,string hero)
        {
            if(stage<1||stage>5||seed<=0)throw new InvalidOperationException("Invalid original forward carry chapter/seed");
            var original=J.Arr(CampaignGen.Compose(stage,seed),"beats");
            if(sourceOrdinal<0||sourceOrdinal>=original.Count||!J.Has(J.Obj(original[sourceOrdinal]),"expansion_id"))
                throw new InvalidOperationException("Original forward carry is not an uncleared annex checkpoint");
            int source=sourceOrdinal,amount=0; var ids=new List<object>();
            // Walks forward from the source over consecutive annex beats, summing xp and
            // collecting ids. For xp values 40 and 60 the amount is 100; checked turns int
            // overflow into an exception.
            while(source<original.Count&&J.Has(J.Obj(original[source]),"expansion_id"))
            {
                var annex=J.Obj(original[source++]);
                int xp=Exact024(annex,"xp");
                amount=checked(amount+xp);ids.Add(J.S(annex,"expansion_id",""));
            }
            // The annex run must end before the chapter does, because the first non-annex beat
            // after it is the target.
            if(source>=original.Count)throw new InvalidOperationException("Original forward carry has no uncleared authored target");
            int authored=J.I(J.Obj(original[source]),"authored_index",-1);
            var v2=J.Arr(CampaignForwardRoute017.Compose(stage,seed,2),"beats");
            // The target is found in V2 by authored_index, since V2 moves annex beats out of its
            // beat list and the rest shift to new positions.
            int ordinal=v2.FindIndex(row=>J.I(J.Obj(row),"authored_index",-1)==authored);
            if(ordinal<0)throw new InvalidOperationException("Original forward carry authored target is absent");
            return new Dictionary<string,object>{["version"]=1,["hero"]=hero,["stage"]=stage,["seed"]=seed,["authored"]=authored,["encounter"]=ordinal,
                ["source_ordinal"]=sourceOrdinal,["amount"]=amount,["source_ids"]=ids};
        }
        private static int Exact024(Dictionary<string,object> data,string key)
        {
            object raw=J.Get(data,key);
            // Accepts a non-negative int, or a whole double within 0..int.MaxValue, such as 3.0
            // giving 3. Negatives, 2.5, missing values and other types throw with the key named.
            if(raw is int){int value=(int)raw;if(value>=0)return value;}
            if(raw is double){var value=(double)raw;if(value>=0&&value<=int.MaxValue&&value==Math.Truncate(value))return (int)value;}
            throw new InvalidOperationException("Invalid original forward carry "+key);
        }
    }
}
