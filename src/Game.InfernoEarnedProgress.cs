/*
 * Runs opt-in self-checks that a hero's earned Inferno progress survives a real save reload. The
 * Load study and the restart body check one hero's saved state and rebuild through the production
 * Continue StageCard and ENTER, and the Echo entry setup drives the real Inferno confirmation UI.
 * Each check calls Check, which adds to the shared failures count, and most steps stop once
 * failures is non-zero. NgEarnedLoadStudy017 wraps NgEarnedLoadBody017, which sets the per-phase
 * flags the study then reads. NgEarnedRestartConfigure019 must redirect Prefs to the private
 * restart file before NgEarnedRestartBody019 compares what startup loaded with
 * NativeEarnedRestart019.Raw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Collects every hero record under "heroes" except the chosen one, each passed through
        /// NgEarnedCopy017, so later checks can show another hero was not touched.
        /// </summary>
        Dictionary<string,object> NgEarnedOtherHeroes017(){
            var other=new Dictionary<string,object>();
            // Skipping chosen keeps the hero under test out of this set; its fields are gathered
            // by NgEarnedProof017 instead.
            foreach(var item in J.Obj(Prefs.campaignProgression,"heroes")) if(item.Key!=chosen)other[item.Key]=NgEarnedCopy017(item.Value);
            return other;
        }
        /// <summary>
        /// Builds the chosen hero's progression proof from a fixed list of 20 record keys, each
        /// value passed through NgEarnedCopy017, so that later state changes do not alter this
        /// result.
        /// </summary>
        Dictionary<string,object> NgEarnedProof017(){
            var record=CampaignProgression.Record(chosen); var result=new Dictionary<string,object>();
            // The same key list is repeated in NgRestartExpected019, so changing one list without
            // the other makes the restart comparison of "own_earned_proof" disagree.
            foreach(string key in new string[]{"state","normal_difficulty","normal_chapters","original_complete","inferno_committed","inferno_complete","inferno_chapters","replay_chapters","echoes","equipped_echo","claims","commit_id","commit_authorization","route_schema","observations","mastery_emblem","mastery_cosmetic","mastery_hidden","first_reward_pending","first_reward_item_uid"})result[key]=NgEarnedCopy017(J.Get(record,key));
            return result;
        }
        /// <summary>
        /// Equality is structural, not by reference: both values are serialized with Json.Write and
        /// the two strings are compared by NgCombatBuildEqual002.
        /// </summary>
        static bool NgEarnedEqual017(object a,object b){return NgCombatBuildEqual002(Json.Write(a),Json.Write(b));}

        // Opt-in native Load study. It drives the body's nested iterators itself, closes the collector when the
        // study did not complete, and restores the component's enabled state afterwards.
        System.Collections.IEnumerator NgEarnedLoadStudy017(string phase,string setId="",string itemKind=""){
            // When the study was not requested, the iterator ends at once with no state change, so
            // enabled is neither read nor restored.
            if(!ngEarnedLoadRequested017)yield break;
            bool priorEnabled=enabled;
            bool completed=false;
            var body=NgEarnedLoadBody017(phase,setId,itemKind);
            // Drives the body as a stack of iterators: the top of the stack is the iterator
            // currently being advanced.
            var pending=new Stack<System.Collections.IEnumerator>(); pending.Push(body);
            try{
                while(pending.Count>0){
                    object current=null;bool advanced=false;Exception failure=null;
                    // C# does not allow yield return inside a try that has a catch, so MoveNext
                    // and Current are read here and any exception is stored for handling outside
                    // the catch.
                    try{advanced=pending.Peek().MoveNext();if(advanced)current=pending.Peek().Current;}
                    catch(Exception exception){failure=exception;}
                    // An exception from any nested iterator is turned into a recorded failure and
                    // ends the loop; the finally below still disposes the iterators left on the
                    // stack.
                    if(failure!=null){Check(false,"earned Load "+phase+" exception "+failure);break;}
                    // A finished iterator is popped and disposed, so the next pass resumes the
                    // iterator that yielded it.
                    if(!advanced){IDisposable disposable=pending.Pop() as IDisposable;if(disposable!=null)disposable.Dispose();continue;}
                    // Any yielded IEnumerator is run inline by pushing it, rather than being
                    // passed up, so the exception capture also covers nested steps.
                    if(current is System.Collections.IEnumerator nested){pending.Push(nested);continue;}
                    // Every other yielded value is passed up to whatever drives this iterator, so
                    // waits requested by the body still take effect.
                    yield return current;
                }
                // Success needs zero failures and the body's own flag for this phase; any phase
                // other than "milestone" reads the after-reward flag.
                completed=failures==0 && (phase=="milestone"?ngEarnedMilestoneLoad017:ngEarnedRewardLoad017);
            }
            finally{
                // The nested finally blocks restore enabled even if disposing iterators or closing
                // the collector throws, undoing the body's enabled=false.
                try{
                    try{
                        // Disposes the remaining iterators from innermost outwards, each in its
                        // own try so that one failing disposal does not skip the rest; a failure
                        // also marks the study as not completed.
                        while(pending.Count>0){try{IDisposable disposable=pending.Pop() as IDisposable;if(disposable!=null)disposable.Dispose();}
                            catch(Exception exception){completed=false;NgCollectorCleanupFailure018("earned iterator disposal",exception);}}
                    }finally{if(!completed)NgCollectorClose018();}
                }finally{enabled=priorEnabled;}
            }
        }
        System.Collections.IEnumerator NgEarnedLoadBody017(string phase,string setId,string itemKind){
            // Only "milestone" and "after_reward" pass the check on the next line; after_reward
            // also turns on the stricter portal, claim and safehouse requirements below.
            bool reward=phase=="after_reward";
            Check(phase=="milestone" || reward,"earned Load phase is an explicit safe transition");
            Check(ngCombat002 && ngEchoRosterRequested010 && ngEchoRosterReady010 && !ngEchoRequested003 && NgEarnedPrivateAllowed017(),"earned Load uses only the collector's existing private UUID namespace");
            Check(hero!=null && hero.kind==chosen && Prefs.chosenClass==chosen && !hero.dead && !encounterActive && Enemies().Count==0 && !InDeadnet && !InSlam && !FarmingActive && !LookoutPractice && mode!=GameMode.Play,"earned Load starts outside combat/world play and active endgame activities");
            CampaignEchoDefinition001 echo=CampaignEchoCatalog001.ForHero(chosen);
            Check(echo!=null && CampaignProgression.IsInferno(chosen) && CampaignProgression.EchoUnlocked(chosen,echo.Id) && CampaignProgression.EquippedEcho(chosen)==echo.Id && Prefs.LastSaveSucceeded && NgFullyProtected001(),"earned Load starts only after an own earned Echo and fully protected production save");
            // The after_reward phase needs at least 6 recorded portals and the milestone phase at
            // least 1.
            Check(ngPortals002>=(reward?6:1),"earned Load requires actual portal observations");
            // Example: after_reward checks the claims "inferno-chapter:0" through
            // "inferno-chapter:5"; milestone checks only "inferno-chapter:0".
            for(int chapterNumber=0;chapterNumber<(reward?6:1);chapterNumber++)Check(J.B(J.Obj(CampaignProgression.Record(chosen),"claims"),"inferno-chapter:"+chapterNumber,false),"earned Load requires saved own chapter claim "+chapterNumber);
            string reached;
            // For the reward phase, the finale must be complete, no first reward may still be
            // pending, and a non-empty reward item UID must already be saved.
            if(reward)Check(InHaven && CampaignTransitionSafe(out reached) && J.B(CampaignProgression.Record(chosen),"inferno_complete",false) && !J.B(CampaignProgression.Record(chosen),"first_reward_pending",false) && J.S(CampaignProgression.Record(chosen),"first_reward_item_uid","").Length>0,"after-reward Load requires genuine completed own finale and already-saved reward UID");
            // Returning before any state change means a failed precondition leaves the save,
            // actors and enabled untouched.
            if(failures>0)yield break;
            // The owner and the primary file hash are taken before Load, so the later checks
            // compare against the state before the reload rather than whatever Load produces.
            var before=NgEarnedSnapshot017(); string owner=chosen,primary=NgFileHash001(Prefs.FilePath);
            // The container references are kept only so they can be compared by reference after
            // Load.
            Dictionary<string,object> priorLoadouts=Prefs.loadouts,priorAccount=Prefs.endgame,priorProgress=Prefs.campaignProgression;
            var row=new Dictionary<string,object>{["phase"]=phase,["status"]="STARTED",["private_uuid_file"]=Prefs.FilePath,["real_portals"]=ngPortals002,["active_world_seconds"]=ngWorldSeconds002,["before"]=before,["before_primary_sha256"]=primary,["actual_Prefs_Load_called"]=false,["process_restart"]=false,["limits"]="Same-process actual native Prefs.Load and production Continue/ENTER; not a process restart or browser IDBFS ACK. Loaded actor setup follows ordinary production behavior; physical combat clocks/HP/resource are not serialized preservation claims. This optional study is excluded from matched pacing."};
            ngEarnedLoadRows017.Add(row); NgEarnedProtectedCheck017("before");if(failures>0)yield break;
            // World ticks are turned off and the collector is closed before the two-frame wait;
            // the next check requires no hero, world or companion and the Menu mode before the
            // save is read.
            enabled=false;NgCollectorClose018();yield return Frames(2);
            Check(hero==null && world==null && companion==null && mode==GameMode.Menu,"earned Load detaches actors/world before reading the private save");if(failures>0)yield break;
            Prefs.Load(); row["actual_Prefs_Load_called"]=true;
            var loaded=NgEarnedSnapshot017();row["loaded"]=loaded;
            // All three containers must be different objects after Load, which shows that Load
            // built new ones instead of keeping the objects already in memory.
            bool newContainers=!ReferenceEquals(priorLoadouts,Prefs.loadouts)&&!ReferenceEquals(priorAccount,Prefs.endgame)&&!ReferenceEquals(priorProgress,Prefs.campaignProgression);row["loaded_new_account_build_progression_objects"]=newContainers;
            Check(newContainers && Prefs.FilePath==ngEarnedPrivate017 && Prefs.chosenClass==owner && chosen==owner,"earned actual Load re-parses its own private namespace and selected character");
            // Every listed snapshot field must serialize the same after Load as before it,
            // including the other heroes' records and the chosen hero's proof.
            foreach(string key in new string[]{"class","chosen","has_run","stage","encounter","difficulty","campaign_completed","full_campaign_completed","inferno_unlocked","overclock_unlocked","account","loadouts","campaign_progression","context","style_wardrobe","gear_appearance","own_earned_proof","other_hero_records"})Check(NgEarnedEqual017(before[key],loaded[key]),"earned actual Load preserves "+key);
            // The hero snapshot taken before the reload must equal the owner's entry in the loaded
            // loadouts, so the saved build matches the live build.
            Check(NgEarnedEqual017(before["hero_snapshot"],J.Obj(Prefs.loadouts,owner)),"earned actual Load preserves the selected character's exact saved build");
            // The file hash must be unchanged, which shows Load only read the primary file;
            // NgCanContinue001 must still allow Continue for the owner.
            Check(primary==NgFileHash001(Prefs.FilePath) && NgCanContinue001(owner,out reached),"earned actual Load leaves primary bytes unchanged and retains commitment authorization");
            row["after_Load_primary_sha256"]=NgFileHash001(Prefs.FilePath);NgEarnedProtectedCheck017("after actual Load");if(failures>0)yield break;
            // Rebuilding goes through the ordinary Continue path and then the StageCard ENTER
            // button, not through direct construction.
            ContinueHeroCampaign(owner);yield return Frames(2);
            var view=NgEchoStageCardView008();row["actual_Continue_stagecard"]=view;
            // The StageCard view must show exactly one menu-owned ENTER fully in the viewport,
            // with no skill roots and no skill, inventory, Echo or appearance screens open.
            Check(mode==GameMode.StageCard && J.I(view,"menu_owned_enter_count",0)==1 && J.B(view,"enter_fully_in_viewport",false) && J.I(view,"active_skills_roots",0)==0 && J.B(view,"skill_screen_reference_absent",false) && J.B(view,"inventory_reference_absent",false) && J.B(view,"echo_modal_absent",false) && J.B(view,"appearance_modal_absent",false),"earned actual Load reconstructs a clean visible production Continue StageCard");if(failures>0)yield break;
            Check(NgEchoRosterClick010("ENTER",false),"earned actual Load invokes its visible production StageCard ENTER");ShowPause();yield return Frames(2);
            Check(hero!=null && hero.kind==owner && !hero.dead && mode==GameMode.Pause,"earned actual Load constructs and pauses the selected character through normal ENTER");if(failures>0)yield break;
            var after=NgEarnedSnapshot017();row["after_production_Continue_ENTER"]=after;
            foreach(string key in new string[]{"account","loadouts","own_earned_proof","hero_snapshot","configuration","campaign_completed","full_campaign_completed","inferno_unlocked","overclock_unlocked","style_wardrobe","gear_appearance","other_hero_records"})Check(NgEarnedEqual017(before[key],after[key]),"earned normal reconstruction retains "+key);
            // After ENTER, the owner's equipped Echo must still be the catalog Echo for that hero,
            // and the live hero must carry it.
            Check(CampaignProgression.EquippedEcho(owner)==echo.Id && hero.HasCampaignEcho001(echo.Id),"earned loaded selected character activates only its own equipped earned variant");
            if(reward){
                Check(InHaven && CampaignTransitionSafe(out reached) && CampaignProgression.CanAccessEndgame(owner) && EndgameAccount.Eligible(hero),"earned reward reload returns to its saved genuine safehouse with own endgame access");
                // RNG state, file hash, a copy of the account and the reward proof are captured
                // just before the duplicate claim, so any side effect of the rejected claim would
                // show up.
                var randomBefore=NgCombatRandom002();string diskBefore=NgFileHash001(Prefs.FilePath);object accountBefore=NgEarnedCopy017(Prefs.endgame);var proofBefore=NgEarnedProof017();
                // The production claim handler must return false for the same set and kind that
                // were already claimed.
                Check(!ClaimInfernoLoot(setId,itemKind),"earned reward reload rejects a second claim through the production handler");
                Check(NgEarnedEqual017(randomBefore,NgCombatRandom002()) && diskBefore==NgFileHash001(Prefs.FilePath) && NgEarnedEqual017(accountBefore,Prefs.endgame) && NgEarnedEqual017(proofBefore,NgEarnedProof017()),"earned duplicate denial retains RNG, primary, account and reward proof without a second UID");
                // This value reflects all failures so far in the body, not only the
                // duplicate-claim checks.
                row["actual_duplicate_claim_denied_without_state_or_RNG_change"]=failures==0;
            }
            // The status becomes PASS only if no check at all has failed since the study began.
            NgEarnedProtectedCheck017("after normal reconstruction");row["after_reconstruction_primary_sha256"]=NgFileHash001(Prefs.FilePath);row["status"]=failures==0?"PASS_ACTUAL_NATIVE_LOAD_AND_RECONSTRUCTION":"FAIL";
            // NgEarnedLoadStudy017 reads this flag after the body finishes to decide whether the
            // collector is closed.
            if(reward)ngEarnedRewardLoad017=failures==0;else ngEarnedMilestoneLoad017=failures==0;
            NgCombatEvent002("actual_earned_private_save_Load017",row);
        }
        /// <summary>
        /// Reports whether the study was requested, the two per-phase completion flags and every
        /// recorded row; the limits text states what the study does not cover.
        /// </summary>
        object NgEarnedLoadReport017(){return new Dictionary<string,object>{["requested"]=ngEarnedLoadRequested017,["actual_milestone_Load_completed"]=ngEarnedMilestoneLoad017,["actual_after_reward_Load_completed"]=ngEarnedRewardLoad017,["observations"]=ngEarnedLoadRows017,["limits"]="Opt-in native actual Load only. No copied namespace, process restart, browser durability ACK or physical-device acceptance. No invented earned finale, rewards, contact damage or matched pacing acceptance."};}

        /// <summary>
        /// Returns true to let startup continue and false after asking the application to quit.
        /// </summary>
        bool NgEarnedRestartConfigure019(string[] args){
            // When the restart was not requested this returns true without changing enabled or the
            // save file.
            if(!NativeEarnedRestart019.Requested(args))return true;
            // The default reason is reported when the data-path checks fail before Validate can
            // supply a more specific reason.
            enabled=false;string reason="native build location required";
            string data=Path.GetFullPath(Application.dataPath);
            // The build must sit at ".../Windows/SeltaVik_Data", and the reference folder is
            // three levels above it. For example, "/A/B/Windows/SeltaVik_Data" resolves to
            // "/A/Media/ngplus001". Any refusal quits with exit code 1 before Prefs.Load.
            if(Path.GetFileName(data)!="SeltaVik_Data" || Path.GetFileName(Path.GetDirectoryName(data))!="Windows" || !NativeEarnedRestart019.Validate(args,Path.GetFullPath(Path.Combine(data,"../../..","Media/ngplus001")),typeof(Game).Assembly.Location,out reason)){
                Debug.LogError("Earned restart019 refused before Prefs.Load: "+reason);Application.Quit(1);return false;
            }
            // Records the prior save path and the hashes of its protected files before the switch,
            // so NgRestartProtectedCheck019 can later confirm they were not changed.
            try{
                ngRestartPriorPath019=Prefs.FilePath;ngRestartProtected019=NgProtectFiles001(ngRestartPriorPath019);
                // The test scope is created before Prefs is pointed at the restart file; if either
                // step throws, the scope is disposed and cleared.
                ngRestartScope019=new PrefsTestScope001();Prefs.UseFile(NativeEarnedRestart019.FilePath);return true;
            }catch(Exception exception){
                try{ngRestartScope019?.Dispose();}finally{ngRestartScope019=null;}
                Debug.LogError("Earned restart019 namespace selection failed before Load: "+exception.Message);Application.Quit(1);return false;
            }
        }
        /// <summary>
        /// Builds the expected post-startup snapshot from the raw restart save, using the same keys
        /// NgEarnedSnapshot017 produces so the two can be compared key by key.
        /// </summary>
        Dictionary<string,object> NgRestartExpected019(){
            var raw=NativeEarnedRestart019.Raw;string owner=J.S(raw,"class","");
            Dictionary<string,object> record=J.Obj(J.Obj(J.Obj(raw,"campaign_progression"),"heroes"),owner);
            var proof=new Dictionary<string,object>();
            // Raw values are used directly, without NgEarnedCopy017; equality still holds because
            // comparison serializes both sides.
            foreach(string key in new string[]{"state","normal_difficulty","normal_chapters","original_complete","inferno_committed","inferno_complete","inferno_chapters","replay_chapters","echoes","equipped_echo","claims","commit_id","commit_authorization","route_schema","observations","mastery_emblem","mastery_cosmetic","mastery_hidden","first_reward_pending","first_reward_item_uid"})proof[key]=J.Get(record,key);
            var others=new Dictionary<string,object>();
            // Every hero except the owner goes into other_hero_records, matching
            // NgEarnedOtherHeroes017.
            foreach(var item in J.Obj(J.Obj(raw,"campaign_progression"),"heroes")) if(item.Key!=owner)others[item.Key]=item.Value;
            var from=new Dictionary<string,object>();
            // Context fields come straight from the raw root; the raw "campaign_seeds" key is
            // stored under "seeds".
            foreach(string key in new string[]{"stage","encounter","campaign_completed","claimed","narrative","pending_story","story_line","district_mission","gateway"})from[key]=J.Get(raw,key);
            from["seeds"]=J.Get(raw,"campaign_seeds");
            // Some raw names differ from snapshot names: "endgame" becomes "account" and "loadout"
            // becomes "loadouts", and both "class" and "chosen" are set to the raw class.
            return new Dictionary<string,object>{["class"]=owner,["chosen"]=owner,["has_run"]=J.Get(raw,"has_run"),["stage"]=J.Get(raw,"stage"),["encounter"]=J.Get(raw,"encounter"),["difficulty"]=J.Get(raw,"difficulty"),["campaign_completed"]=J.Get(raw,"campaign_completed"),["full_campaign_completed"]=J.Get(raw,"full_campaign_completed"),["inferno_unlocked"]=J.Get(raw,"inferno_unlocked"),["overclock_unlocked"]=J.Get(raw,"overclock_unlocked"),["account"]=J.Get(raw,"endgame"),["loadouts"]=J.Get(raw,"loadout"),["campaign_progression"]=J.Get(raw,"campaign_progression"),["context"]=from,["style_wardrobe"]=J.Get(raw,"style_wardrobe"),["gear_appearance"]=J.Get(raw,"gear_appearance"),["own_earned_proof"]=proof,["other_hero_records"]=others};
        }
        /// <summary>
        /// Each protected file must hash as recorded, and a fresh scan must find the same number of
        /// protected files, so none was added.
        /// </summary>
        void NgRestartProtectedCheck019(string phase){foreach(var item in ngRestartProtected019)Check(item.Value==NgFileHash001(item.Key),"restart019 "+phase+" protected bytes "+item.Key);Check(NgProtectFiles001(ngRestartPriorPath019).Count==ngRestartProtected019.Count,"restart019 "+phase+" no new protected member");}
        /// <summary>
        /// Writes its observations into the caller's result dictionary; it ends early at the first
        /// group of checks that records a failure.
        /// </summary>
        System.Collections.IEnumerator NgEarnedRestartBody019(Dictionary<string,object> result){
            // Three frames pass before startup state is inspected.
            yield return Frames(3);
            var expected=NgRestartExpected019();var loaded=NgEarnedSnapshot017();string owner=J.S(expected,"class","");
            result["raw_expected"]=NgEarnedCopy017(expected);result["after_actual_startup_Load"]=loaded;
            Check(hero==null && world==null && companion==null && mode==GameMode.Menu && !enabled,"restart019 startup is detached and world ticks disabled");
            Check(Prefs.FilePath==NativeEarnedRestart019.FilePath && Prefs.chosenClass==owner && chosen==owner && !Prefs.LegacyProfileWriteHeld003 && CampaignCommitmentJournal001.ProtectedFor(Prefs.FilePath) && NgCanContinue001(owner,out _),"restart019 loaded own sealed authorized namespace");
            // Every expected key is compared, including the whole campaign progression and the
            // context built from the raw save.
            foreach(var item in expected)Check(NgEarnedEqual017(item.Value,loaded[item.Key]),"restart019 actual startup Load preserves "+item.Key);
            // The private file family must still have exactly as many members as recorded, and
            // each member's scanned value must equal the recorded one.
            var still=NativeEarnedRestart019.Scan(Prefs.FilePath);Check(still.Count==NativeEarnedRestart019.Family.Count,"restart019 startup Load retains full private family");
            foreach(var item in NativeEarnedRestart019.Family)Check(still.TryGetValue(item.Key,out string now)&&now==item.Value,"restart019 startup Load leaves original private bytes "+item.Key);
            NgRestartProtectedCheck019("after startup Load");if(failures>0)yield break;
            ContinueHeroCampaign(owner);yield return Frames(2);
            var view=NgEchoStageCardView008();result["actual_Continue_stagecard"]=view;
            Check(mode==GameMode.StageCard && J.I(view,"menu_owned_enter_count",0)==1 && J.B(view,"enter_fully_in_viewport",false) && J.I(view,"active_skills_roots",0)==0 && J.B(view,"skill_screen_reference_absent",false) && J.B(view,"inventory_reference_absent",false) && J.B(view,"echo_modal_absent",false) && J.B(view,"appearance_modal_absent",false),"restart019 actual clean visible Continue StageCard");if(failures>0)yield break;
            Check(NgEchoRosterClick010("ENTER",false),"restart019 actual visible production ENTER");ShowPause();yield return Frames(2);
            // enabled must still be false after ENTER, so the rebuilt hero is checked while world
            // ticks stay off.
            Check(hero!=null && hero.kind==owner && !hero.dead && mode==GameMode.Pause && !enabled,"restart019 ordinary ENTER builds and pauses own hero");if(failures>0)yield break;
            var after=NgEarnedSnapshot017();result["after_production_Continue_ENTER"]=after;
            foreach(string key in new string[]{"account","loadouts","own_earned_proof","campaign_completed","full_campaign_completed","inferno_unlocked","overclock_unlocked","style_wardrobe","gear_appearance","other_hero_records"})Check(NgEarnedEqual017(expected[key],after[key]),"restart019 reconstruction preserves "+key);
            // The rebuilt hero snapshot must equal the owner's entry under "loadout" in the raw
            // save.
            Check(NgEarnedEqual017(J.Obj(J.Obj(NativeEarnedRestart019.Raw,"loadout"),owner),after["hero_snapshot"]),"restart019 exact saved selected build/UID/tree");
            // The live configuration must equal the proof's "reference_configuration".
            Check(NgEarnedEqual017(J.Get(NativeEarnedRestart019.Proof,"reference_configuration"),after["configuration"]),"restart019 saved equipped variant configuration");
            var echo=CampaignEchoCatalog001.ForHero(owner);Check(echo!=null && CampaignProgression.EquippedEcho(owner)==echo.Id && hero.HasCampaignEcho001(echo.Id),"restart019 own earned equipped Echo remains active");
            // The duplicate-claim check runs only when the proof's phase is "after_reward", using
            // the proof's reward_set and reward_kind.
            if(J.S(NativeEarnedRestart019.Proof,"phase","")=="after_reward"){
                Check(InHaven && CampaignTransitionSafe(out _) && CampaignProgression.CanAccessEndgame(owner) && EndgameAccount.Eligible(hero),"restart019 actual earned reward safehouse/endgame eligibility");if(failures>0)yield break;
                var randomBefore=NgCombatRandom002();object accountBefore=NgEarnedCopy017(Prefs.endgame);var proofBefore=NgEarnedProof017();string diskBefore=NgFileHash001(Prefs.FilePath);
                // A second claim for the already-rewarded set and kind must be refused by the
                // production handler.
                Check(!ClaimInfernoLoot(J.S(NativeEarnedRestart019.Proof,"reward_set",""),J.S(NativeEarnedRestart019.Proof,"reward_kind","")),"restart019 production duplicate reward claim denied");
                Check(NgEarnedEqual017(randomBefore,NgCombatRandom002()) && NgEarnedEqual017(accountBefore,Prefs.endgame) && NgEarnedEqual017(proofBefore,NgEarnedProof017()) && diskBefore==NgFileHash001(Prefs.FilePath),"restart019 duplicate denial keeps UID/account/proof/RNG/primary");
                result["actual_duplicate_reward_denial"]=failures==0;
            }
            NgRestartProtectedCheck019("after reconstruction");result["ordinary_reconstruction_primary_sha256"]=NgFileHash001(Prefs.FilePath);
        }
        /// <summary>
        /// Drives the actual Inferno confirmation UI for the hero "angela", starting from Normal:
        /// Cancel, Preview and Back must not commit anything, and only Confirm enters Inferno.
        /// </summary>
        System.Collections.IEnumerator NgEchoEntrySetup003(){
            Check(ngEchoRequested003 && chosen=="angela" && !CampaignProgression.IsInferno(chosen),"Echo entry photographs a declared Normal setup before its actual Inferno transaction");
            // The build is serialized before entering the safehouse so the check after entry can
            // show the safehouse setup left it unchanged.
            var carriedBeforeHaven=Json.Write(hero.Snapshot());
            Check(InHaven || CanTravelToHaven,"Echo declared setup can enter the real safehouse outside actual combat");
            // Enters the "arlington" safehouse only when the hero is not already in one.
            if(!InHaven)EnterHaven(false,"arlington");
            // The two-frame wait and forced canvas update let the layout settle before transition
            // permission is checked.
            yield return Frames(2);Canvas.ForceUpdateCanvases();string reachable;
            Check(InHaven && CampaignTransitionSafe(out reachable),"Echo confirmation sequence has actual safehouse transition permission after layout settles");
            Check(hero!=null && NgCombatBuildEqual002(carriedBeforeHaven,Json.Write(hero.Snapshot())) && Prefs.LastSaveSucceeded,"real safehouse setup preserves the declared carried build and completes its production setup save");
            if(failures>0)yield break;
            // The file hash is taken after the safehouse setup save, so the later comparisons
            // measure only Cancel and Preview.
            string before=Json.Write(hero.Snapshot()),diskBefore=NgFileHash001(Prefs.FilePath);
            menus.ShowInfernoConfirmation();yield return NgEchoPhoto003("setup_01_confirmation");
            // Cancel must leave the hero in Normal with the same build and the same file hash.
            Check(NgEchoClick003("CANCEL / KEEP NORMAL ENDGAME",false),"Echo setup invokes the actual Cancel UI handler");yield return NgEchoPhoto003("setup_02_cancelled_normal");
            Check(!CampaignProgression.IsInferno(chosen) && NgCombatBuildEqual002(before,Json.Write(hero.Snapshot())) && NgFileHash001(Prefs.FilePath)==diskBefore,"actual Cancel keeps the declared build and Normal transaction unchanged");
            // The confirmation is reopened because Cancel closed it; the layout is settled again
            // before the next check.
            menus.ShowInfernoConfirmation();yield return Frames(2);Canvas.ForceUpdateCanvases();
            Check(CampaignTransitionSafe(out reachable),"actual Cancel leaves the real safehouse eligible to reopen confirmation");
            Check(NgEchoClick003("PREVIEW ECHO / FIRST-CLEAR REWARDS",false),"Echo setup invokes the actual preview UI handler");yield return NgEchoPhoto003("setup_03_locked_reward_preview");
            // Previewing must neither unlock "storm_focus" nor write the file.
            Check(!CampaignProgression.EchoUnlocked(chosen,"storm_focus") && NgFileHash001(Prefs.FilePath)==diskBefore,"reward preview cannot grant or commit an Echo");
            Check(NgEchoClick003("BACK / NOTHING COMMITTED",false),"Echo setup returns through actual preview Back");yield return NgEchoPhoto003("setup_04_confirmation_before_commit");
            Check(NgEchoClick003("CONFIRM / PERMANENTLY BEGIN INFERNO",false),"Echo setup invokes the actual permanent Confirm UI handler");yield return NgEchoPhoto003("setup_05_committed_inferno_stagecard");
            // Entry counts only if Confirm switched to Inferno, the save succeeded, and the
            // StageCard is showing.
            ngEchoEntered003=CampaignProgression.IsInferno(chosen) && Prefs.LastSaveSucceeded && mode==GameMode.StageCard;
            Check(ngEchoEntered003 && NgCombatBuildEqual002(before,Json.Write(hero.Snapshot())),"actual Confirm commits Inferno and retains the declared carried build");
            // Records the hash after Cancel and the hash after Confirm; the limits text notes that
            // the clicks come from Button.onClick rather than physical input.
            ngEchoTransactions003.Add(new Dictionary<string,object>{["type"]="declared_setup_ui_transaction",["hero"]=chosen,["cancel_preserved_primary"]=diskBefore,["committed_primary"]=NgFileHash001(Prefs.FilePath),["entry_committed"]=ngEchoEntered003,["declared_setup_safehouse"]="arlington",["safehouse_setup"]="Production EnterHaven before Cancel/Preview/Confirm; its setup save precedes disk comparison.",["limits"]="Original victory/level30/gear were seeded setup. Button.onClick invokes real UI handlers; this is not physical keyboard/mouse/touch evidence."});
        }
    }
}
