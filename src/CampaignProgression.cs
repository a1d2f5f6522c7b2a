/*
 * Tracks each hero's campaign progress inside the shared Prefs profile and swaps the live Prefs
 * campaign fields in and out as heroes change. Per-hero records live under
 * Prefs.campaignProgression["heroes"] and Record creates them on first access. Checkpoint copies
 * live Prefs fields into the active hero's record, and Activate copies a stored context back, so a
 * switch must checkpoint before Prefs.chosenClass changes. Committing to Inferno and equipping an
 * Echo snapshot the mutable Prefs static fields and roll back when the save fails. A fixed catalog
 * gives each listed hero one Echo that alters a core move, and small types describe appearance
 * designs, slots and rows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SeltaVik
{
    /// <summary>
    /// Immutable description of one hero's Echo. CoreIndex and SkillSlot default to -1, meaning the
    /// Echo targets no core move or no skill slot respectively.
    /// </summary>
    public sealed class CampaignEchoDefinition001
    {
        public readonly string Hero, Id, Name, Ability, Benefit, Tradeoff;
        public readonly int CoreIndex, SkillSlot;
        internal CampaignEchoDefinition001(string hero,string id,string name,string ability,string benefit,string tradeoff,int core=-1,int skill=-1)
        { Hero=hero;Id=id;Name=name;Ability=ability;Benefit=benefit;Tradeoff=tradeoff;CoreIndex=core;SkillSlot=skill; }
        /// <summary>
        /// Builds four display lines: the ability, the benefit, the tradeoff and a fixed closing
        /// sentence.
        /// </summary>
        public string Description{get{return Ability+"\nBenefit: "+Benefit+"\nTradeoff: "+Tradeoff+"\nExisting cost, attack timing and cooldown stay the same.";}}
    }
    public static class CampaignEchoCatalog001
    {
        /// <summary>
        /// Ids are matched ordinally by Find and with == in ApplyCore, so the exact spelling here
        /// is what saved "echoes" and "equipped_echo" entries must contain.
        /// </summary>
        public const string CinderLance="cinder_lance", StormFocus="storm_focus", BreachPulse="breach_pulse", AnchoredCyclone="anchored_cyclone", GuardedReversal="guarded_reversal";
        /// <summary>
        /// One entry per hero. The four core Echoes name a core index, while Guarded Reversal names
        /// skill slot 1 instead. The numbers in the text match ApplyCore, for example 540 reach
        /// times 0.75 gives the stated 405.
        /// </summary>
        private static readonly CampaignEchoDefinition001[] definitions={
            new CampaignEchoDefinition001("seltavik",CinderLance,"Cinder Lance / Focused Ember","Cinder Lance / Core","25% more damage to the enemy hit.","Stops at the first enemy, including at Core rank 2.",2,-1),
            new CampaignEchoDefinition001("angela",StormFocus,"Storm Focus","Storm Conduit / Core","30% more damage on each retained link.","Only two enemies can be struck, including at Core rank 2. The usual 40% falloff remains.",0,-1),
            new CampaignEchoDefinition001("lyra",BreachPulse,"Breach Pulse","Pulse Lance / Core","25% more damage; upgraded piercing still applies.","25% less reach: 405 instead of 540 world units.",0,-1),
            new CampaignEchoDefinition001("paladin",AnchoredCyclone,"Anchored Cyclone","Sanctum Cyclone / Core","A connected paid step grants 35% damage reduction until the next step; independent wards still stack.","You cannot walk while channeling. Knockback and stopping to dodge or use another skill still work.",3,-1),
            new CampaignEchoDefinition001("codebreaker",GuardedReversal,"Guarded Reversal","Backdoor Guard / Skill II","A successful counter deals 25% more damage.","Only a tighter frontal cone counters hits: about 99 degrees instead of 139 degrees. Guard timing stays the same.",-1,1)
        };
        /// <summary>
        /// Linear scan returning the first definition whose Hero equals the argument, or null for a
        /// hero without an Echo; MilestoneEcho turns that null into "".
        /// </summary>
        public static CampaignEchoDefinition001 ForHero(string hero){foreach(var d in definitions)if(d.Hero==hero)return d;return null;}
        /// <summary>
        /// Hero and id must both match, so an id that belongs to another hero returns null even
        /// though it exists in the catalog.
        /// </summary>
        public static CampaignEchoDefinition001 Find(string hero,string id){var d=ForHero(hero);return d!=null&&string.Equals(d.Id,id,StringComparison.Ordinal)?d:null;}
        /// <summary>
        /// Mutates the move in place only when id is this hero's Echo and index is the core slot it
        /// names; any mismatch or a null move is a silent no-op. Example: Cinder Lance at index 2
        /// with damage 40 becomes 50, with contacts forced to 1. Guarded Reversal has no branch, so
        /// this method never changes a move for it.
        /// </summary>
        internal static void ApplyCore(string hero,string id,int index,Hero.CoreMove move)
        {
            var d=Find(hero,id);if(d==null||d.CoreIndex!=index||move==null)return;
            if(id==CinderLance){move.damage*=1.25f;move.contacts=1;return;}
            if(id==StormFocus){move.damage*=1.30f;move.jumps=2;return;}
            if(id==BreachPulse){move.damage*=1.25f;move.reach*=0.75f;return;}
            // A ward multiplier of 0.65 corresponds to the 35% damage reduction stated in the
            // catalog text.
            if(id==AnchoredCyclone){move.wardMultiplier=0.65f;move.anchoredEcho001=true;return;}
        }
    }
    public static class CampaignProgression
    {
        /// <summary>
        /// Schema is stamped onto the root on every read of Heroes. restoring is true only inside
        /// RestoreContext, and Checkpoint returns early while it is set.
        /// </summary>
        public const string Schema="fennoria.campaign.v1"; private static bool restoring;
        /// <summary>
        /// Deep copy through Json.Clone, so a stored context never shares dictionaries or lists
        /// with live Prefs fields.
        /// </summary>
        private static Dictionary<string,object> Clone(Dictionary<string,object> value){return J.Obj(Json.Clone(value));}
        /// <summary>
        /// A "heroes" entry that is missing or not a dictionary is replaced with an empty one, so
        /// callers can always index into the result.
        /// </summary>
        private static Dictionary<string,object> Heroes{get{var root=Prefs.campaignProgression;root["schema"]=Schema;var heroes=J.Get(root,"heroes") as Dictionary<string,object>;if(heroes==null)root["heroes"]=heroes=new Dictionary<string,object>();return heroes;}}
        public static Dictionary<string,object> Record(string hero)
        {
            // Unknown hero ids throw, so stray keys never receive records.
            if(!GameData.Classes.ContainsKey(hero))throw new ArgumentException("Unknown hero","hero");
            var heroes=Heroes;var value=J.Get(heroes,hero) as Dictionary<string,object>;
            // The default record starts in Normal at difficulty 1 with a chapter-0 context. It is
            // stored before being returned, so callers edit the live record and their changes
            // persist in Prefs.
            if(value==null){heroes[hero]=value=new Dictionary<string,object>{{"state","normal_campaign"},{"normal_difficulty",1},{"normal",FreshContext(0)},{"normal_chapters",new List<object>()},{"inferno_chapters",new List<object>()},{"claims",new Dictionary<string,object>()},{"echoes",new List<object>()},{"equipped_echo",""}};}
            return value;
        }
        public static CampaignState State(string hero)
        {
            var record=Record(hero);
            // A committed hero reports InfernoEndgame only when the stored state says so and
            // either completion or legacy eligibility holds; otherwise it stays InfernoCampaign
            // whatever the state string contains.
            if(J.B(record,"inferno_committed",false)) return J.B(record,"inferno_complete",false)||LegacyInfernoEndgameEligible015(hero)?(J.S(record,"state","")=="inferno_endgame"?CampaignState.InfernoEndgame:CampaignState.InfernoCampaign):CampaignState.InfernoCampaign;
            // For uncommitted heroes, "normal_endgame" and "legacy_review" map directly, and any
            // other or missing state means NormalCampaign.
            return J.S(record,"state","")=="normal_endgame"?CampaignState.NormalEndgame:J.S(record,"state","")=="legacy_review"?CampaignState.LegacyReview:CampaignState.NormalCampaign;
        }
        public static bool IsInferno(string hero){return J.B(Record(hero),"inferno_committed",false);}
        public static bool NeedsLegacyReview(string hero){return State(hero)==CampaignState.LegacyReview;}
        internal static bool HasUnresolvedLegacyRecords003
        {
            get
            {
                // Reads the raw heroes map rather than calling Record, so no records are created.
                // Entries for ids not in GameData.Classes are skipped.
                foreach(var kv in J.Obj(Prefs.campaignProgression,"heroes"))
                {
                    var record=J.Obj(kv.Value);
                    // Same test as NeedsLegacyReview: an uncommitted hero whose state is
                    // legacy_review.
                    if(GameData.Classes.ContainsKey(kv.Key)&&!J.B(record,"inferno_committed",false)&&J.S(record,"state","")=="legacy_review")return true;
                }
                return false;
            }
        }
        public static bool LegacyInfernoEndgameEligible015(string hero)
        {
            var record=Record(hero);
            // Requires commitment plus both legacy flags, which only a migration or other writer
            // of those keys sets.
            return IsInferno(hero)&&J.B(record,"legacy_inferno_access_exception",false)&&J.B(record,"legacy_inferno_endgame_eligible",false);
        }
        public static bool OriginalComplete(string hero){return J.B(Record(hero),"original_complete",false);}
        /// <summary>
        /// The preview profile always passes. Inferno heroes need inferno_complete or legacy
        /// eligibility. Normal heroes need original completion or legacy_normal_access and must not
        /// be awaiting review.
        /// </summary>
        public static bool CanAccessEndgame(string hero){return EndgamePreview.Active||(IsInferno(hero)&&(J.B(Record(hero),"inferno_complete",false)||LegacyInfernoEndgameEligible015(hero)))||(!IsInferno(hero)&&(OriginalComplete(hero)||J.B(Record(hero),"legacy_normal_access",false))&&!NeedsLegacyReview(hero));}
        /// <summary>
        /// Looser than CanAccessEndgame: any Inferno hero, or one awaiting review, may use the
        /// earned build before finishing.
        /// </summary>
        public static bool CanUseEarnedBuild(string hero){return EndgamePreview.Active||IsInferno(hero)||OriginalComplete(hero)||J.B(Record(hero),"legacy_normal_access",false)||NeedsLegacyReview(hero);}
        /// <summary>
        /// Stage of the "inferno" context clamped to 0..5; a missing context yields 0.
        /// </summary>
        public static int InfernoChapter(string hero){return Mathf.Clamp(J.I(J.Obj(Record(hero),"inferno"),"stage",0),0,5);}
        // An unanswered older-Inferno review uses Inferno difficulty for safety.
        public static int EffectiveDifficulty(string hero){return IsInferno(hero)||NeedsLegacyReview(hero)?3:Mathf.Clamp(J.I(Record(hero),"normal_difficulty",1),0,2);}
        public static void SetNormalDifficulty(string hero,int value)
        {
            string reason;
            // Silently ignored when the commitment journal blocks the hero, or when the hero is
            // Inferno or awaiting review, since both of those are fixed at difficulty 3.
            if(!CampaignCommitmentJournal001.CanContinue(hero,out reason)||IsInferno(hero)||NeedsLegacyReview(hero))return;
            Record(hero)["normal_difficulty"]=Mathf.Clamp(value,0,2);
            // Live difficulty follows only for the active hero; for others Activate applies the
            // stored value later.
            if(Prefs.chosenClass==hero) Prefs.difficulty=EffectiveDifficulty(hero);
        }
        private static Dictionary<string,object> FreshContext(int chapter)
        {
            // Keys match CaptureContext, so RestoreContext reads a fresh context and a captured
            // one the same way.
            return new Dictionary<string,object>{{"stage",chapter},{"encounter",0},{"campaign_completed",false},{"seeds",new Dictionary<string,object>()},{"claimed",new List<object>()},{"narrative",new Dictionary<string,object>()},{"pending_story",""},{"story_line",0},{"district_mission",""},{"gateway",new Dictionary<string,object>()}};
        }
        public static Dictionary<string,object> CaptureContext()
        {
            // The claimed set becomes a list so it can be stored as JSON, and the whole dictionary
            // is cloned so later changes to Prefs do not reach the stored copy.
            return Clone(new Dictionary<string,object>{{"stage",Prefs.stage},{"encounter",Prefs.encounter},{"campaign_completed",Prefs.campaignComplete},{"seeds",Prefs.seeds},{"claimed",new List<object>(Prefs.claimed)},{"narrative",Prefs.narrative},{"pending_story",Prefs.pendingStory},{"story_line",Prefs.storyLine},{"district_mission",Prefs.districtMission},{"gateway",Prefs.gateway}});
        }
        public static void RestoreContext(Dictionary<string,object> context)
        {
            // The input is cloned first so live Prefs never alias the stored record.
            var copy=Clone(context);restoring=true;
            // Stage is clamped to 0..5 and encounter is floored at 0; other values are taken as
            // stored. The finally block clears the flag even if a read throws.
            try{Prefs.stage=Mathf.Clamp(J.I(copy,"stage",0),0,5);Prefs.encounter=Mathf.Max(0,J.I(copy,"encounter",0));Prefs.campaignComplete=J.B(copy,"campaign_completed",false);Prefs.seeds=J.Obj(copy,"seeds");Prefs.claimed=new HashSet<string>(J.Strings(J.Get(copy,"claimed")));Prefs.narrative=J.Obj(copy,"narrative");Prefs.pendingStory=J.S(copy,"pending_story","");Prefs.storyLine=J.I(copy,"story_line",0);Prefs.districtMission=J.S(copy,"district_mission","");Prefs.gateway=J.Obj(copy,"gateway");}finally{restoring=false;}
        }
        private static string ContextKey(string hero){return IsInferno(hero)?"inferno":"normal";}
        public static int ReplayRouteSchema(string hero,bool farming)
        {
            // When farming, the marker is read from the farming_run record, which is an empty
            // dictionary if no run exists; a missing marker counts as route 1.
            var record=Record(hero);var s=farming?J.Obj(record,"farming_run"):record;
            if(!J.Has(s,"route_schema")) return 1;
            var raw=J.Get(s,"route_schema");
            // A value read back from JSON may be a double, so both forms are accepted: 2.0 returns
            // 2, while 3, 1.5 or a string fall through to the throw.
            if(raw is int && ((int)raw==1 || (int)raw==2)) return (int)raw;
            if(raw is double && ((double)raw==1d || (double)raw==2d)) return (int)((double)raw);
            // A corrupt version marker cannot prove which route a checkpoint uses.
            throw new InvalidOperationException("This character's replay route version is unsupported; the saved checkpoint is unchanged.");
        }
        public static bool HasFarmingRun(string hero){return J.Obj(Record(hero),"farming_run").Count>0;}
        public static void Checkpoint()
        {
            // Skipped during a restore, in the preview profile, or before any run has started.
            if(restoring||EndgamePreview.Active||!Prefs.hasRun)return;
            var record=Record(Prefs.chosenClass);
            // A hero awaiting review saves only into legacy_context and returns before the
            // difficulty is written, leaving the normal and inferno contexts untouched.
            if(NeedsLegacyReview(Prefs.chosenClass)){record["legacy_context"]=CaptureContext();return;}
            var farming=J.Obj(record,"farming_run");
            // An active farming run takes the capture instead of the campaign context, so farming
            // never overwrites campaign progress. Activate reads contexts in the same priority
            // order.
            if(farming.Count>0)farming["context"]=CaptureContext();else record[ContextKey(Prefs.chosenClass)]=CaptureContext();
            // Only Normal heroes persist difficulty here, since Inferno difficulty is fixed at 3.
            if(!IsInferno(Prefs.chosenClass))record["normal_difficulty"]=Mathf.Clamp(Prefs.difficulty,0,2);
        }
        public static void Activate(string hero)
        {
            // Checkpoint writes to the record of Prefs.chosenClass, so it has to run before that
            // field changes. In the reverse order, the outgoing hero's progress would be written
            // into the incoming hero's record.
            if(Prefs.chosenClass!=hero)Checkpoint();
            Prefs.chosenClass=hero;var record=Record(hero);var farming=J.Obj(record,"farming_run");
            var context=NeedsLegacyReview(hero)?J.Obj(record,"legacy_context"):(farming.Count>0?J.Obj(farming,"context"):J.Obj(record,ContextKey(hero)));
            // An empty stored context becomes a fresh chapter-0 one. Difficulty is set after the
            // restore, from the new hero's record.
            RestoreContext(context.Count>0?context:FreshContext(0));Prefs.difficulty=EffectiveDifficulty(hero);
        }
        public static void ResetNormalRun(string hero)
        {
            if(Prefs.LegacyProfileWriteHeld003)throw new InvalidOperationException("This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.");
            string condition;
            // Unlike SetNormalDifficulty, a blocked reset throws with the journal's message
            // instead of returning quietly.
            if(!CampaignCommitmentJournal001.CanContinue(hero,out condition))throw new InvalidOperationException(condition);
            if(IsInferno(hero)||NeedsLegacyReview(hero))throw new InvalidOperationException("Inferno characters cannot be reset to Normal.");
            // The active hero is checkpointed before the overwrite, and Activate then restores the
            // fresh chapter-0 context. Normal chapters and original_complete are kept, so endgame
            // access survives the reset.
            Checkpoint();var record=Record(hero);record["normal"]=FreshContext(0);record["normal_route_schema017"]=2;record["state"]="normal_campaign";record.Remove("farming_run");record.Remove("pending_debrief");record["observed_seconds"]=0f;Activate(hero);
        }
        public static void RestartInferno(string hero)
        {
            if(Prefs.LegacyProfileWriteHeld003)throw new InvalidOperationException("This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.");
            if(!IsInferno(hero))throw new InvalidOperationException("Inferno commitment required.");
            // The replay counter increases and replay_chapters is cleared, while inferno_chapters,
            // echoes and inferno_complete are kept. Each replay must therefore record all six
            // chapters again before RecordInfernoChapter sets completion once more.
            Checkpoint();var record=Record(hero);record["inferno"]=FreshContext(0);record["route_schema"]=2;record["inferno_replays"]=J.I(record,"inferno_replays",0)+1;record["state"]="inferno_campaign";record["replay_chapters"]=new List<object>();record.Remove("farming_run");record.Remove("pending_debrief");record["observed_seconds"]=0f;Activate(hero);
        }
        public static string EntryReason(string hero)
        {
            // The first failing check wins, and an empty string means Inferno may begin. A held
            // profile and journal blocks take precedence over the preview, review and commitment
            // messages.
            if(Prefs.LegacyProfileWriteHeld003)return "This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.";
            string condition;if(!CampaignCommitmentJournal001.CanContinue(hero,out condition))return condition;
            if(EndgamePreview.Active)return "Inferno New Game Plus belongs to your campaign save, not the endgame test profile.";
            if(NeedsLegacyReview(hero))return "This older Inferno save needs a migration decision. Its build and checkpoint are preserved.";
            if(IsInferno(hero))return "This character is permanently committed to Inferno.";
            if(!OriginalComplete(hero))return "Complete the original campaign with this character first.";
            if(HasFarmingRun(hero))return "Finish or leave the farming run first.";
            return "";
        }
        public static bool TryBeginInferno(string hero,out string reason)
        {
            reason=EntryReason(hero);if(reason.Length>0)return false;
            // The snapshot is taken before any record changes, so a rollback restores Prefs
            // exactly as they were before the call.
            var snapshot=CapturePrefs();
            bool changed=false;
            bool recoveryStarted=false;
            try
            {
                PrepareInfernoRecord002(hero);
                recoveryStarted=true;
                Prefs.Save(false);
                // A failed save becomes an exception so that the catch decides whether to roll
                // back.
                if(!Prefs.LastSaveSucceeded)throw new InvalidOperationException("The transition could not be saved. Your Normal endgame is unchanged.");
                changed=true;
                reason=Prefs.JournalNotice;
                return true;
            }
            catch(Exception e)
            {
                // Once a save is known to have succeeded, Inferno is on disk. A later exception is
                // then reported through the journal notice and true, so memory is not rolled back
                // out of step with the save.
                if(changed || (recoveryStarted && Prefs.LastSaveSucceeded))
                {
                    reason=Prefs.JournalNotice.Length>0?Prefs.JournalNotice:"Inferno was saved; recovery protection needs review: "+e.Message;
                    return true;
                }
                // A failure before any successful save restores the snapshot and returns the
                // exception's message.
                RestorePrefs(snapshot);
                reason=e.Message;
                return false;
            }
        }
        internal static void PrepareInfernoRecord002(string hero)
        {
            // Checkpoint runs while the hero is still uncommitted, so progress goes to "normal";
            // after the flag flips, ContextKey would point at "inferno".
            Checkpoint();var record=Record(hero);
            record["inferno_committed"]=true;record["inferno_complete"]=false;record["state"]="inferno_campaign";
            record["inferno"]=FreshContext(0);record["route_schema"]=2;
            var gateway=Clone(Prefs.gateway);
            // The new Inferno gateway starts from the current one, with the hub turned off,
            // hub_return dropped and capital_found set.
            gateway["hub_active"]=false;gateway.Remove("hub_return");gateway["capital_found"]=true;J.Obj(record,"inferno")["gateway"]=gateway;
            // commit_id is a new GUID in "N" format, 32 hex digits with no hyphens.
            record["inferno_chapters"]=new List<object>();record["replay_chapters"]=new List<object>();record["commit_id"]=Guid.NewGuid().ToString("N");record.Remove("pending_debrief");record["observed_seconds"]=0f;
            // Activate runs after the flags are set, so it loads the fresh "inferno" context,
            // unless a farming run or review takes priority. Setting hasRun lets later Checkpoint
            // calls proceed.
            CampaignCommitmentJournal001.Authorize(hero,record);Activate(hero);Prefs.hasRun=true;
        }
        public static void RecordOriginalChapter(string hero,int chapter)
        {
            // Ignored for Inferno heroes and heroes awaiting review, and each chapter is stored
            // once. Recording chapter 5 marks the original campaign complete and moves the state
            // to normal_endgame.
            if(IsInferno(hero)||NeedsLegacyReview(hero))return;var record=Record(hero);var list=J.Arr(record,"normal_chapters");bool found=false;foreach(object o in list)found|=J.I(o,0)==chapter;if(!found)list.Add(chapter);if(chapter==5){record["original_complete"]=true;record["state"]="normal_endgame";}
        }
        /// <summary>
        /// Legacy-eligible Inferno heroes see chapters 0..5 as unlocked; everyone else needs the
        /// chapter in normal_chapters.
        /// </summary>
        public static bool NormalChapterUnlocked(string hero,int chapter){if(chapter>=0&&chapter<6&&LegacyInfernoEndgameEligible015(hero))return true;foreach(object o in J.Arr(Record(hero),"normal_chapters"))if(J.I(o,0)==chapter)return true;return false;}
        /// <summary>
        /// Both Echo queries report nothing for non-Inferno heroes, even when Echo data is stored
        /// in the record.
        /// </summary>
        public static bool EchoUnlocked(string hero,string id){return IsInferno(hero)&&J.Strings(J.Get(Record(hero),"echoes")).Contains(id);}
        public static string EquippedEcho(string hero){return IsInferno(hero)?J.S(Record(hero),"equipped_echo",""):"";}
        public static bool TryEquipEcho(Game game,string id,out string reason)
        {
            // A null id becomes "", which means unequip, and an empty id skips the ownership
            // check.
            id=id??"";
            // Checks run in order and the first failing one supplies the reason. A non-empty id
            // must be this hero's milestone Echo and must already be unlocked.
            reason=Prefs.LegacyProfileWriteHeld003?"This shared profile contains an older Inferno character awaiting protected migration or recovery review. Existing Inferno access will be retained for valid owned characters, without checkpoint replay or inferred new clears. Its exact save and backup, builds and account records remain held until the atomic migration and recovery protection succeed. Missing or invalid active ownership requires recovery review.":
                game==null||game.hero==null||game.hero.dead?"Load your character first.":
                EndgamePreview.Active?"Breakline Echoes belong to a completed campaign character, outside the test profile.":
                game.hero.kind!=game.chosen?"The active character must match the skill owner.":
                (game.encounterActive||game.Enemies().Count>0||game.InDeadnet||game.InSlam||game.FarmingActive)?"Change Breakline Echoes outside combat and active runs.":
                !IsInferno(game.chosen)?"Breakline Echoes belong to Inferno characters.":
                id.Length>0&&(id!=MilestoneEcho(game.chosen)||!EchoUnlocked(game.chosen,id))?"Earn this hero's Echo through your Inferno campaign first.":"";
            if(reason.Length>0)return false;
            var snapshot=CapturePrefs();
            // If SaveLoadout does not report success, the snapshot restores every captured Prefs
            // field, including the record's previous equipped_echo.
            Record(game.chosen)["equipped_echo"]=id;game.SaveLoadout(true);
            if(Prefs.LastSaveSucceeded)return true;
            RestorePrefs(snapshot);reason="The choice could not be saved. Your previous skill is unchanged.";return false;
        }
        public static string MilestoneEcho(string hero){var d=CampaignEchoCatalog001.ForHero(hero);return d==null?"":d.Id;}
        public static void RecordInfernoChapter(string hero,int chapter)
        {
            if(!IsInferno(hero))throw new InvalidOperationException("Inferno commitment required.");var record=Record(hero);
            // Each key's list is created if it is missing or not a list, and the chapter is added
            // to both lists once.
            foreach(string key in new[]{"inferno_chapters","replay_chapters"}){var list=J.Get(record,key) as List<object>;if(list==null)record[key]=list=new List<object>();bool found=false;foreach(object o in list)found|=J.I(o,0)==chapter;if(!found)list.Add(chapter);} 
            // Clearing chapter 0 grants the hero's catalog Echo, at most once.
            if(chapter==0){var echoes=J.Arr(record,"echoes");string id=MilestoneEcho(hero);if(id.Length>0&&!echoes.Contains(id))echoes.Add(id);}
            // Completion needs chapter 5 as the chapter just recorded and all of 0..5 in
            // replay_chapters. Example: with {0,1,2,3,5} stored, recording 4 fills the set, but
            // completion waits until chapter 5 is recorded again.
            bool all=true;for(int i=0;i<6;i++){bool found=false;foreach(object o in J.Arr(record,"replay_chapters"))found|=J.I(o,0)==i;all&=found;}
            if(chapter==5&&all){record["inferno_complete"]=true;record["state"]="inferno_endgame";}
        }
        public static string GateExplanation(string hero){return IsInferno(hero)?"Finish this character's Inferno campaign to unlock Inferno Deadnet, Server Slam and farming. Your gear, crafting and earned Overclock build remain available.":"Complete this character's campaign and reach level 30 to unlock endgame activities.";}
        public static void MigrateLegacy(int oldVersion,bool legacyCompletionOwnerKnown014=false)
        {
            // Saves from version 4 onward already hold per-hero records; the method only ensures
            // the active record exists and reapplies its difficulty.
            if(oldVersion>=4){Record(Prefs.chosenClass);Prefs.difficulty=EffectiveDifficulty(Prefs.chosenClass);return;}
            // Any existing progression data means migration already ran, so repeated calls leave
            // records alone.
            if(Prefs.campaignProgression.Count>0)return;
            // Inferno is inferred from difficulty 3, or, before version 3, difficulty 2 plus any
            // unlock or completion flag. Example: version 2, difficulty 2 and campaignComplete
            // gives inferno true.
            bool inferno=Prefs.difficulty==3||(oldVersion<3&&Prefs.difficulty==2&&(Prefs.infernoUnlocked||Prefs.fullCampaignCompleted||Prefs.campaignComplete));
            var current=CaptureContext();
            bool originalDone=Prefs.fullCampaignCompleted||Prefs.campaignComplete;
            // Global completion is credited to the active hero only when campaignComplete is set
            // and either Inferno was inferred or the caller knows the owner.
            bool activeNormalDone=Prefs.campaignComplete&&(inferno||legacyCompletionOwnerKnown014);
            // Candidates are heroes with loadouts plus the active hero; ids missing from
            // GameData.Classes are skipped.
            var heroIds=new HashSet<string>(Prefs.loadouts.Keys);heroIds.Add(Prefs.chosenClass);
            foreach(var id in heroIds){
                if(!GameData.Classes.ContainsKey(id))continue;
                // Every migrated hero keeps Normal endgame access from global completion, and
                // Normal difficulty comes from the old value clamped to 0..2.
                var record=Record(id);record["legacy_normal_access"]=originalDone;record["normal_difficulty"]=Mathf.Clamp(Prefs.difficulty,0,2);record["migration_source_version"]=oldVersion;
                if(id==Prefs.chosenClass){
                    record["normal"]=Clone(current);record["original_complete"]=activeNormalDone;
                    if(activeNormalDone){record["state"]="normal_endgame";record["normal_chapters"]=new List<object>{0,1,2,3,4,5};}
                    // Review overrides normal_endgame, so in the example above the active hero
                    // gets legacy_review, all six chapters and, through EffectiveDifficulty,
                    // difficulty 3.
                    if(inferno){record["state"]="legacy_review";record["legacy_context"]=Clone(current);record["legacy_difficulty"]=Prefs.difficulty;record["migration_note"]="Global Inferno completion cannot prove remixed per-character campaign progress. No reset or conversion performed.";}
                }else record["migration_note"]="Prior Normal endgame access retained; original victory was not attributed to this inactive hero.";
            }
        }
        internal static Dictionary<FieldInfo,object> CapturePrefs()
        {
            var state=new Dictionary<FieldInfo,object>();
            // Only public static fields that are neither const nor readonly are captured. HashSets
            // are copied and dictionaries and lists deep-cloned, so later edits do not reach the
            // snapshot; other values are kept as they are.
            foreach(var f in typeof(Prefs).GetFields(BindingFlags.Public|BindingFlags.Static))if(!f.IsLiteral&&!f.IsInitOnly){var value=f.GetValue(null);var set=value as HashSet<string>;if(set!=null)value=new HashSet<string>(set);else if(value is Dictionary<string,object>||value is List<object>)value=Json.Clone(value);state[f]=value;}
            return state;
        }
        /// <summary>
        /// Writes each captured value back with reflection, replacing the live collections with the
        /// snapshot's copies.
        /// </summary>
        internal static void RestorePrefs(Dictionary<FieldInfo,object> state){foreach(var kv in state)kv.Key.SetValue(null,kv.Value);}
        public static int OriginalRouteSchema017(string hero)
        {
            var record=Record(hero);
            // Same rules as ReplayRouteSchema for the Normal route marker: missing means 1, and
            // only 1 or 2 as int or double are accepted. ResetNormalRun writes 2.
            if(!J.Has(record,"normal_route_schema017")) return 1;
            var raw=J.Get(record,"normal_route_schema017");
            if(raw is int && ((int)raw==1 || (int)raw==2)) return (int)raw;
            if(raw is double && ((double)raw==1d || (double)raw==2d)) return (int)((double)raw);
            throw new InvalidOperationException("This character's original route version is unsupported; saved checkpoint unchanged.");
        }
    }
    /// <summary>
    /// Plain mutable data with no checks.
    /// </summary>
    public sealed class AppearanceItem001{public string Uid,Kind,Slot,Collection;public bool Compatible;}
    public sealed class AppearanceDesign001
    {
        public readonly string Key;
        public readonly string Hero;
        public readonly string Slot;
        public readonly string Kind;
        public readonly string Collection;
        public readonly string Label;
        private readonly System.Collections.Generic.HashSet<string> readyForms;
        public AppearanceDesign001(string hero,string slot,string kind,string collection,string label,System.Collections.Generic.IEnumerable<string> rendererReadyForms=null)
        {
            // The Key comes from EquipmentAppearance001.DesignKey over the hero, slot, kind and
            // collection, and AppearanceCatalog001 indexes designs by it.
            Hero=hero;Slot=slot;Kind=kind;Collection=collection;Label=label;Key=EquipmentAppearance001.DesignKey(hero,slot,kind,collection);
            // A null form list becomes an empty set, so RendererReady is false for every form.
            // Matching is ordinal.
            readyForms=new System.Collections.Generic.HashSet<string>(rendererReadyForms??System.Array.Empty<string>(),System.StringComparer.Ordinal);
        }
        public bool RendererReady(string form){return readyForms.Contains(form);}
    }
    public sealed class AppearanceCatalog001
    {
        /// <summary>
        /// Null throws ArgumentNullException, and Dictionary.Add throws on a duplicate Key, so each
        /// design key appears once.
        /// </summary>
        public void Add(AppearanceDesign001 design){if(design==null)throw new ArgumentNullException("design");designs.Add(design.Key,design);}
        /// <summary>
        /// A null or unknown key returns null rather than throwing.
        /// </summary>
        public AppearanceDesign001 Find(string key){AppearanceDesign001 design;return key!=null&&designs.TryGetValue(key,out design)?design:null;}
        /// <summary>
        /// A live view over the dictionary, so designs added later appear in it.
        /// </summary>
        public System.Collections.Generic.IEnumerable<AppearanceDesign001> Designs{get{return designs.Values;}}
        private readonly System.Collections.Generic.Dictionary<string,AppearanceDesign001> designs=new System.Collections.Generic.Dictionary<string,AppearanceDesign001>(System.StringComparer.Ordinal);
        public AppearanceCatalog001(){}
    }
    /// <summary>
    /// Null arguments become "", and Valid depends only on Key being non-empty; SourceUid is not
    /// checked.
    /// </summary>
    public sealed class AppearanceReference001{public readonly string Key;public readonly string SourceUid;public bool Valid{get{return Key.Length>0;}}public AppearanceReference001(string key,string sourceUid){Key=key??"";SourceUid=sourceUid??"";}}
    /// <summary>
    /// As a struct, default(AppearanceLayer001) has enabled false.
    /// </summary>
    public struct AppearanceLayer001{public readonly bool enabled;public AppearanceLayer001(bool enabled){this.enabled=enabled;}}
    /// <summary>
    /// FactoryFallback and ApplyReady are opposite readings of RenderableKey. Null keys become "",
    /// but Status is stored as given.
    /// </summary>
    public sealed class AppearanceSlot001{public readonly string Slot,DesiredKey,RenderableKey,Status;public bool FactoryFallback{get{return RenderableKey.Length==0;}}
        // Catalog designs carry no restrictions or props, and a slot owns no replacement rig of its
        // own: its layers count as enabled only when a replacement renders.
        public readonly System.Collections.Generic.Dictionary<string,object> Restircting=new System.Collections.Generic.Dictionary<string,object>(),Props=new System.Collections.Generic.Dictionary<string,object>();
        public bool ApplyReady{get{return RenderableKey.Length>0;}}
        public AppearanceLayer001 ReplacementSkeleton{get{return new AppearanceLayer001(ApplyReady);}}
        public AppearanceLayer001 ReplacementOutline{get{return new AppearanceLayer001(ApplyReady);}}public AppearanceSlot001(string slot,string desired,string renderable,string status){Slot=slot;DesiredKey=desired??"";RenderableKey=renderable??"";Status=status;}}
    /// <summary>
    /// An immutable display row whose selection flags are decided by the caller.
    /// </summary>
    public sealed class AppearanceRow001{public readonly string Key,Label,Availability;public readonly bool Selected,CanSelect;public AppearanceRow001(string key,string label,string availability,bool selected,bool canSelect){Key=key;Label=label;Availability=availability;Selected=selected;CanSelect=canSelect;}}
}
