/*
 * Scripted bot checks that drive the real Inferno Echo UI handlers and record evidence about what
 * they change. After a genuine first Inferno chapter, one coroutine opens the Skills Echo entry,
 * equips and reverts the storm_focus Echo, and resumes the campaign. A second coroutine re-equips
 * the Echo before the next chapter. While the game then plays normally, a release callback and a
 * sampler journal the Core snapshot and enemy HP around each release. Every step appends a
 * dictionary to ngEchoTransactions003, ngEchoImages003 or the roster lists, and screenshots go to
 * disk with their hashes. The roster coroutine walks the Inferno confirmation dialog from Cancel
 * through Confirm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace SeltaVik {
public partial class Game : MonoBehaviour {

/// <summary>
/// Runs at the paused debrief after the first chapter and walks debrief Continue, Skills, Echo
/// Equip, Revert and Back through real button handlers, photographing each step. It compares Core
/// configuration and actor state before and after each action.
/// </summary>
IEnumerator NgEchoAfterActualChapter003() {
    // Clears all scripted input and auto-aim so no held move, attack or queued menu Enter leaks
    // into the UI clicks that follow.
    ngInput002.move = Vector2.zero; ngInput002.attack = false; ngInput002.pressed.Clear(); ngInput002.held.Clear(); ngMenuEnter002 = false; autoAim = null;
    // The claim key "inferno-chapter:0" must already be true in the hero record, so the Echo
    // unlock comes from a completed chapter and not from this study.
    Check(ngEchoRequested003 && chosen == "angela" && ngPortals002 > 0 && CampaignProgression.IsInferno(chosen) && J.B(J.Obj(CampaignProgression.Record(chosen), "claims"), "inferno-chapter:0", false) && CampaignProgression.EchoUnlocked(chosen, "storm_focus"), "Echo study requires this collector's genuine portal and committed first Inferno chapter unlock");
    Check(!encounterActive && Enemies().Count == 0 && !hero.dead && mode == GameMode.Pause, "earned Echo UI study starts at the real safe post-chapter debrief");
    // Stops once any failure has been counted, so no UI is clicked on a state the preceding checks
    // rejected.
    if (failures > 0) yield break;
    yield return NgEchoPhoto003("earned_01_actual_chapter_debrief");
    Check(NgEchoClick003("CONTINUE", false), "earned Echo study invokes the real debrief Continue handler");
    yield return NgEchoPhoto003("earned_02_actual_next_stagecard");
    // Stage 1 is the chapter after the one whose claim index is 0, so Continue must have advanced
    // the checkpoint by exactly one.
    Check(mode == GameMode.StageCard && Prefs.stage == 1, "real chapter progression produced the next StageCard");
    if (failures > 0) yield break;
    // These three baselines are taken before any Echo click: the serialized carried build, the
    // paused physical state and the Core slot 0 configuration. Every later comparison is measured
    // against them.
    string carried = Json.Write(hero.Snapshot());
    Dictionary<string,object> physicalBefore = NgEchoFrozenActor003();
    Dictionary<string,object> original = NgEchoCore003();
    // The study assumes Core slot 0 is selected and no Echo is equipped, because NgEchoCore003
    // only reads slot 0.
    Check(hero.CoreSelected == 0 && CampaignProgression.EquippedEcho(chosen).Length == 0, "Lightstorm comparison observes actual selected Core0 and original configuration");
    // Two frames let the Skills screen build its buttons before they are looked up by name.
    ShowSkills(); yield return Frames(2);
    Check(NgEchoClick003("InfernoEcho001", true), "earned Echo study opens the actual Skills Echo entry");
    yield return NgEchoPhoto003("earned_03_unlocked_original_preview");
    Check(CampaignEchoScreen001.Active != null && NgEchoClick003("EchoEquip001", true), "earned Echo study invokes the actual unlocked Equip handler");
    yield return NgEchoPhoto003("earned_04_storm_focus_equipped");
    Dictionary<string,object> specialized = NgEchoCore003();
    Check(CampaignProgression.EquippedEcho(chosen) == "storm_focus" && Prefs.LastSaveSucceeded, "the earned Echo selection is actually saved");
    // Storm Focus must scale damage by exactly 1.3 and set jumps to 2, leaving the other fields
    // unchanged. Example: original damage 10 must become 13 within 0.0001. Cost, rate, reach,
    // contacts, projectiles, channel and rank must still be equal.
    Check(NgEchoCoreTimingEqual003(original, specialized) && Math.Abs(J.F(specialized,"damage") - J.F(original,"damage") * 1.3f) < .0001f && J.I(specialized,"jumps") == 2, "Storm Focus changes configured damage/links and preserves actual cost/rate/reach");
    // Equipping must be a configuration change only. The build JSON and the frozen actor
    // dictionary, compared as JSON text, must match the baselines.
    Check(NgCombatBuildEqual002(carried, Json.Write(hero.Snapshot())) && Json.Write(NgEchoFrozenActor003()) == Json.Write(physicalBefore), "Echo UI selection changes no carried build, UID, position, HP/resource or action/cooldown state");
    Check(NgEchoClick003("EchoRevert001", true), "earned Echo study invokes the actual Revert handler");
    yield return NgEchoPhoto003("earned_05_original_skills_restored");
    Dictionary<string,object> reverted = NgEchoCore003();
    // Revert passes only if the whole Core dictionary serializes identically to the original, so
    // any leftover damage or jumps change fails it.
    Check(CampaignProgression.EquippedEcho(chosen).Length == 0 && Prefs.LastSaveSucceeded && Json.Write(reverted) == Json.Write(original), "actual Revert restores exact original Core configuration");
    Check(NgCombatBuildEqual002(carried, Json.Write(hero.Snapshot())) && Json.Write(NgEchoFrozenActor003()) == Json.Write(physicalBefore), "Revert preserves the same carried build and paused physical clocks");
    Check(NgEchoClick003("EchoBack001", true), "earned Echo study closes through the real Back handler");
    yield return Frames(2);
    // Two frames after Back, the static Active reference must be cleared, which shows the modal no
    // longer owns input.
    Check(CampaignEchoScreen001.Active == null, "Echo modal releases its actual input ownership");
    // Resumes through the ordinary campaign path instead of restoring state directly, so the check
    // below tests what a player would get.
    ContinueHeroCampaign(chosen);
    yield return NgEchoPhoto003("earned_06_original_next_stagecard_restored");
    Check(NgEchoStageCardVisible008(), "ordinary resume shows the actual menu-owned ENTER with no active Skills overlay");
    Check(mode == GameMode.StageCard && Prefs.stage == 1 && NgCombatBuildEqual002(carried, Json.Write(hero.Snapshot())), "ordinary Continue retains the genuinely earned checkpoint and original carried build");
    // Reflects every failure counted so far in the run, not only those raised in this coroutine.
    ngEchoCompleted003 = failures == 0;
    // The limits text records that this entry covers UI and configuration only.
    ngEchoTransactions003.Add(new Dictionary<string,object> { {"type","actual_chapter_unlock_then_production_ui_handlers"}, {"hero",chosen}, {"actual_portals",ngPortals002}, {"actual_core_selected",hero.CoreSelected}, {"unlocked",CampaignProgression.EchoUnlocked(chosen,"storm_focus")}, {"original_core",original}, {"specialized_core",specialized}, {"reverted_core",reverted}, {"carried_build_json",carried}, {"physical_before",physicalBefore}, {"physical_after",NgEchoFrozenActor003()}, {"final_echo",CampaignProgression.EquippedEcho(chosen)}, {"completed",ngEchoCompleted003}, {"limits","UI/configuration evidence after actual first chapter only. No Echo attack, same-target damage, chain-hit count or visual combat comparison is claimed."} });
}

/// <summary>
/// Second pass, gated on the first study having completed. It re-equips storm_focus at the stage 1
/// StageCard and leaves it equipped so that ordinary play of the next chapter uses it.
/// </summary>
IEnumerator NgEchoEquipForActualCombat007() {
    // Requires a quiet hero (not dead, not Busy) at the StageCard on stage 1, so the clicks cannot
    // interrupt an action in progress.
    Check(ngEchoTwoChapters007 && ngEchoCompleted003 && chosen == "angela" && ngPortals002 >= 1 && J.B(J.Obj(CampaignProgression.Record(chosen), "claims"), "inferno-chapter:0", false) && CampaignProgression.EchoUnlocked(chosen, "storm_focus") && mode == GameMode.StageCard && Prefs.stage == 1 && hero != null && !hero.dead && !hero.Busy, "combat extension starts only at the real earned next-chapter quiet checkpoint");
    if (failures > 0) yield break;
    string build = Json.Write(hero.Snapshot()); Dictionary<string,object> original = NgEchoCore003(); Dictionary<string,object> physical = NgEchoFrozenActor003();
    ShowSkills(); yield return Frames(2);
    Check(NgEchoClick003("InfernoEcho001", true), "combat extension opens actual earned Echo modal");
    yield return NgEchoPhoto003("combat_01_reopen_earned_original");
    Check(CampaignEchoScreen001.Active != null && NgEchoClick003("EchoEquip001", true), "combat extension re-equips the earned Echo through its real UI handler");
    yield return NgEchoPhoto003("combat_02_re_equipped_for_next_chapter");
    Dictionary<string,object> specialized = NgEchoCore003();
    // Applies the same 1.3 damage and 2 jumps rule as the first study, and the save must have
    // succeeded so the Echo persists into the next chapter.
    Check(Prefs.LastSaveSucceeded && CampaignProgression.EquippedEcho(chosen) == "storm_focus" && NgEchoCoreTimingEqual003(original, specialized) && J.I(specialized,"jumps") == 2 && Math.Abs(J.F(specialized,"damage") - J.F(original,"damage") * 1.3f) < .0001f, "re-equipped earned Echo retains original price/rate/reach and actual specialized configuration");
    Check(NgCombatBuildEqual002(build, Json.Write(hero.Snapshot())) && Json.Write(NgEchoFrozenActor003()) == Json.Write(physical), "re-equip UI leaves full build, UIDs, resource, HP, roots and paused physical clocks unchanged");
    Check(NgEchoClick003("EchoBack001", true), "combat extension closes the actual Echo modal");
    yield return Frames(2);
    Check(CampaignEchoScreen001.Active == null, "combat extension releases the modal input owner");
    ContinueHeroCampaign(chosen);
    yield return NgEchoPhoto003("combat_03_earned_specialized_next_stagecard");
    Check(NgEchoStageCardVisible008(), "earned combat resume shows the actual menu-owned ENTER with no active Skills overlay");
    // This flag gates NgEchoObserveCoreRelease007. Releases are journaled only if this pass ended
    // at stage 1 with storm_focus still equipped and the build unchanged.
    ngEchoCombatReady007 = failures == 0 && mode == GameMode.StageCard && Prefs.stage == 1 && CampaignProgression.EquippedEcho(chosen) == "storm_focus" && NgCombatBuildEqual002(build, Json.Write(hero.Snapshot()));
    Check(ngEchoCombatReady007, "ordinary Continue restores the genuine next checkpoint with earned Echo equipped");
    ngEchoTransactions003.Add(new Dictionary<string,object> { {"type","genuine_first_clear_earned_echo_equipped_for_real_next_chapter"}, {"actual_portals",ngPortals002}, {"actual_checkpoint",Prefs.stage}, {"configured_core",specialized}, {"ready",ngEchoCombatReady007}, {"limits","ENTER and all combat are subsequent ordinary Game.Update/BotInput; this helper never enters, ticks, releases, kills or grants an unlock."} });
}

/// <summary>
/// Callback for a Core release by the hero. It snapshots the pending Core before the release is
/// dispatched and queues enemy HP readings for NgEchoCombatSample007 to finish later.
/// </summary>
void NgEchoObserveCoreRelease007(Hero actor, int slot) {
    // Only slot -2 is treated as the Core slot here; other slots, other actors or an unready study
    // return at once.
    if (!ngEchoTwoChapters007 || !ngEchoCombatReady007 || actor != hero || slot != -2) return;
    // Reads the hero's pending action and its core through DiagField rather than public members.
    // The per-field snapshot below uses the same key names as NgEchoCore003.
    object pending = DiagField(actor, "pending"); object core = DiagField(pending, "core");
    Dictionary<string,object> snapshot = new Dictionary<string,object>(); foreach (string key in new[]{"name","rate","cost","damage","reach","jumps","contacts","projectiles","channel"}) snapshot[key] = DiagField(core, key);
    // Sequence numbers start at 1 and tie each journal entry to the HP rows queued below.
    ngEchoCoreReleases007++;
    var e = new Dictionary<string,object> { {"type","real_core_release_before_existing_dispatch"}, {"sequence",ngEchoCoreReleases007}, {"engine_frame",Time.frameCount}, {"capture_index_next",ngLastCapture002 + 1}, {"stage",stage}, {"equipped_echo",CampaignProgression.EquippedEcho(chosen)}, {"captured_core_index",DiagField(pending,"coreIndex")}, {"captured_core",snapshot}, {"resource_before_existing_core_spend",actor.resource}, {"physical_actor",DiagActor(actor)}, {"actual_world_seconds",ngWorldSeconds002} };
    Check(stage == 1 && CampaignProgression.EquippedEcho(chosen) == "storm_focus" && CampaignProgression.EchoUnlocked(chosen, "storm_focus") && J.I(snapshot,"jumps") == 2, "actual next-chapter Core release carries the genuinely earned specialized move snapshot");
    ngEchoCoreJournal007.Add(e); NgCombatEvent002("earned_echo_real_core_release", e);
    // Records one tuple per live enemy with its HP and the hero resource at release time. The list
    // only grows here and is emptied by NgEchoCombatSample007.
    foreach (Foe target in Enemies()) if (target != null) ngEchoPendingHp007.Add((target, target.GetEntityId().ToString(), target.hp, ngEchoCoreReleases007, actor.resource));
}

/// <summary>
/// Drains the HP tuples queued by release callbacks and pairs each with the enemy's current HP and
/// the hero resource. Returns null when the two-chapter study was not requested.
/// </summary>
object NgEchoCombatSample007() {
    if (!ngEchoTwoChapters007) return null;
    var changes = new List<object>();
    foreach (var (foe, ident, hp, release, resource) in ngEchoPendingHp007) {
        // A null foe gets null HP fields and an unavailable reason instead of an estimate.
        bool alive = foe != null;
        // The decrease is clamped at zero. Example: 40 at release and 25 now gives 15; if the
        // enemy healed to 45, it gives 0.
        changes.Add(new Dictionary<string,object> { {"release_sequence",release}, {"instance",ident}, {"hp_before_core_dispatch",hp}, {"hp_at_eof",alive ? (object)foe.hp : null}, {"hp_decrease_between_release_and_eof",alive ? (object)Math.Max(0f,hp-foe.hp) : null}, {"resource_before_core_dispatch",resource}, {"resource_at_eof",hero != null ? (object)hero.resource : null}, {"unavailable_reason",alive ? null : "Actor was retired/destroyed before EOF; never infer its final HP or contact count."} });
    }
    // Clearing here means each release's readings appear in only one sample; a second call without
    // new releases reports an empty list.
    ngEchoPendingHp007.Clear();
    return new Dictionary<string,object> { {"requested_two_chapter_study",true}, {"ready_after_actual_unlock_ui",ngEchoCombatReady007}, {"equipped_echo",CampaignProgression.EquippedEcho(chosen)}, {"configured_core",hero != null ? NgEchoCore003() : null}, {"actual_specialized_core_release_callbacks",ngEchoCoreReleases007}, {"post_release_hp_observations",changes}, {"limits","HP/resource observations span the real dispatch-to-EOF window. Other actions/regeneration may occur; these are not exact chain-hit counts, attributed damage, guaranteed cost delta or a same-target original/variant comparison."} };
}
/// <summary>
/// Summary for the final report: the counter and the full journal, which is never cleared in this
/// code.
/// </summary>
object NgEchoCombatReport007() {
    if (!ngEchoTwoChapters007) return null;
    return new Dictionary<string,object> { {"requested",true}, {"ready_after_actual_unlock_ui",ngEchoCombatReady007}, {"actual_specialized_core_release_callbacks",ngEchoCoreReleases007}, {"release_journal",ngEchoCoreJournal007}, {"limits","A COMPLETE result also requires two genuine production portals/claims and specialized Core release. Death/stall/timeout or missing real milestone stays INCOMPLETE/FAIL. This is scripted BotInput, not human/KM/touch evidence or controlled same-target Echo balance proof."} };
}

/// <summary>
/// Finds a button by GameObject name (byName) or by child Text label. Name lookups use the Skills
/// screen for the Echo entry and the active Echo modal otherwise; label lookups use menus. Only
/// visible, interactable buttons in a valid scene count. Every lookup with a non-null scope is
/// logged. The handler is invoked only when exactly one button matches, so zero or duplicate
/// matches return false without clicking. The button is selected in the EventSystem first, as a
/// navigation click would do.
/// </summary>
bool NgEchoClick003(string identity,bool byName){ Component scope=byName ? (identity=="InfernoEcho001" ? (Component)skillScreen : (Component)CampaignEchoScreen001.Active) : menus; Button target=null; int matches=0; if(scope==null) return false; foreach(Button button in scope.GetComponentsInChildren<Button>()){ if(button==null||!button.gameObject.scene.IsValid()||!button.isActiveAndEnabled||!button.IsInteractable()) continue; Text label=button.GetComponentInChildren<Text>(); string text=label!=null?label.text:""; if((byName ? button.name : text)!=identity) continue; target=button; matches++; } bool safe=CampaignTransitionSafe(out string reason); ngEchoTransactions003.Add(new Dictionary<string,object>{{"type","actual_ui_handler_lookup"},{"identity",identity},{"by_name",byName},{"eligible_matches",matches},{"scope",scope.name},{"mode",mode.ToString()},{"actual_in_haven",InHaven},{"transition_safe",safe},{"transition_reason",reason},{"engine_frame",Time.frameCount}}); if(matches!=1)return false; EventSystem sys=EventSystem.current; if(sys!=null) sys.SetSelectedGameObject(target.gameObject); target.onClick.Invoke(); return true; }
/// <summary>
/// Waits two frames, forces a canvas rebuild and waits for end of frame, so the capture shows the
/// settled UI. The texture is destroyed in finally even if encoding throws. The image entry records
/// the file hash and size plus game state, and for a StageCard also the ENTER view.
/// </summary>
IEnumerator NgEchoPhoto003(string label){ yield return Frames(2); Canvas.ForceUpdateCanvases(); yield return new WaitForEndOfFrame(); string dir=Path.Combine(OutDir(),"echo_ui_originals"); Directory.CreateDirectory(dir); Texture2D tex=RenderScreenshot(true); byte[] png; int width=tex.width,height=tex.height; try{ png=tex.EncodeToPNG(); }finally{ UnityEngine.Object.Destroy(tex); } string path=Path.Combine(dir,label+".png"); File.WriteAllBytes(path,png); ngEchoImages003.Add(new Dictionary<string,object>{{"path","echo_ui_originals/"+label+".png"},{"sha256",NgFileHash001(path)},{"bytes",png.Length},{"width",width},{"height",height},{"engine_frame",Time.frameCount},{"completed_world_updates",ngTicks002},{"mode",mode.ToString()},{"stage",stage},{"selected_ui",NgCombatSelectedUiName002()},{"actual_core_selected",hero!=null ? (object)hero.CoreSelected : null},{"inferno",CampaignProgression.IsInferno(chosen)},{"equipped_echo",CampaignProgression.EquippedEcho(chosen)},{"actual_stagecard_view",mode==GameMode.StageCard ? NgEchoStageCardView008() : null}}); }

/// <summary>
/// Measures what the StageCard shows: active skill screens, open modals, and the ENTER button's
/// count, selection and on-screen bounds.
/// </summary>
Dictionary<string,object> NgEchoStageCardView008(){
    Transform root=DiagField(menus,"root") as Transform;
    int skillRoots=0, enterCount=0;
    Button enterButton=null;
    bool inViewport=false;
    object bounds=null;
    // The search includes inactive children, but only screens that are active and enabled are
    // counted.
    if(menuCanvas!=null) foreach(SkillTreeScreen screen in menuCanvas.GetComponentsInChildren<SkillTreeScreen>(true)) if(screen!=null&&screen.isActiveAndEnabled) skillRoots++;
    // For each ENTER button, corners are projected to screen pixels, with a null camera for
    // overlay canvases. Any disabled CanvasGroup, or one with alpha at or below 0.01, on the
    // button or an ancestor makes it count as not shown. Bounds are x, y, width, height from the
    // bottom-left. When several ENTER buttons match, the last one fills enterButton, inViewport
    // and bounds, but the count still records them all.
    if(root!=null&&root.gameObject.activeInHierarchy) foreach(Button button in root.GetComponentsInChildren<Button>()){ if(button==null||!button.isActiveAndEnabled||!button.IsInteractable())continue; Text label=button.GetComponentInChildren<Text>(); if(label==null||label.text!="ENTER")continue; enterCount++; enterButton=button; RectTransform rt=button.transform as RectTransform; if(rt==null)continue; Vector3[] corners=new Vector3[4]; rt.GetWorldCorners(corners); Camera camera=menuCanvas.renderMode==RenderMode.ScreenSpaceOverlay?null:menuCanvas.worldCamera; Vector2 min=new Vector2(float.PositiveInfinity,float.PositiveInfinity),max=new Vector2(float.NegativeInfinity,float.NegativeInfinity); foreach(Vector3 c in corners){Vector2 sp=RectTransformUtility.WorldToScreenPoint(camera,c);min=Vector2.Min(min,sp);max=Vector2.Max(max,sp);} bool effective=true; for(Transform z=button.transform;z!=null;z=z.parent)foreach(CanvasGroup group in z.GetComponents<CanvasGroup>()) if(!group.enabled||group.alpha<=.01f)effective=false; inViewport=effective&&min.x>=0&&min.y>=0&&max.x<=Screen.width&&max.y<=Screen.height&&max.x>min.x&&max.y>min.y; bounds=new List<object>{min.x,min.y,max.x-min.x,max.y-min.y}; }
    bool selected=enterButton!=null&&EventSystem.current!=null&&EventSystem.current.currentSelectedGameObject==enterButton.gameObject;
    return new Dictionary<string,object>{{"mode",mode.ToString()},{"active_skills_roots",skillRoots},{"skill_screen_reference_absent",skillScreen==null},{"inventory_reference_absent",inventory==null && mobileInventory==null},{"echo_modal_absent",CampaignEchoScreen001.Active==null},{"appearance_modal_absent",EquipmentAppearanceScreen001.Active==null},{"menu_owned_enter_count",enterCount},{"enter_fully_in_viewport",inViewport},{"enter_screen_bounds_bottom_left",bounds},{"selected_is_menu_owned_enter",selected}};
}
/// <summary>
/// Logs the view and passes only for a StageCard with no skill roots, no inventory or modal
/// references, and exactly one ENTER that is fully on screen and currently selected.
/// </summary>
bool NgEchoStageCardVisible008(){ var state=NgEchoStageCardView008(); ngEchoTransactions003.Add(new Dictionary<string,object>{{"type","actual_resumed_stagecard_visual_owner"},{"engine_frame",Time.frameCount},{"state",state}}); return mode==GameMode.StageCard&&J.I(state,"active_skills_roots")==0&&J.B(state,"skill_screen_reference_absent")&&J.B(state,"inventory_reference_absent")&&J.B(state,"echo_modal_absent")&&J.B(state,"appearance_modal_absent")&&J.I(state,"menu_owned_enter_count")==1&&J.B(state,"enter_fully_in_viewport")&&J.B(state,"selected_is_menu_owned_enter"); }
/// <summary>
/// Always reads Core slot 0 through CoreConfigured, so the result reflects any equipped Echo, with
/// the tree rank added for comparison.
/// </summary>
Dictionary<string,object> NgEchoCore003(){ var m=hero.CoreConfigured(0); return new Dictionary<string,object>{{"name",m.name},{"rate",m.rate},{"cost",m.cost},{"damage",m.damage},{"reach",m.reach},{"jumps",m.jumps},{"contacts",m.contacts},{"projectiles",m.projectiles},{"channel",m.channel},{"rank",hero.tree.CoreRank(0)}}; }
/// <summary>
/// Compares every field except name, damage and jumps, the ones an Echo may change. object.Equals
/// also requires the boxed values to have the same type.
/// </summary>
static bool NgEchoCoreTimingEqual003(Dictionary<string,object> a,Dictionary<string,object> b){ foreach(string key in new[]{"rate","cost","reach","contacts","projectiles","channel","rank"})if(!object.Equals(a[key],b[key]))return false; return true; }
/// <summary>
/// Position, HP, resource, attack animation, cooldowns, pending action and release wait are
/// captured so that callers can show, by JSON comparison, that UI clicks moved no clocks.
/// </summary>
Dictionary<string,object> NgEchoFrozenActor003(){ object pending=DiagField(hero,"pending"); return new Dictionary<string,object>{{"position",DiagVector(hero.Position)},{"hp",hero.hp},{"resource",hero.resource},{"attack_remaining",hero.attackAnim},{"cooldowns",hero.cooldowns.Clone()},{"pending_active",DiagField(pending,"active")},{"pending_slot",DiagField(pending,"slot")},{"release_wait",DiagField(hero,"releaseWait")},{"actual_core_selected",hero.CoreSelected}}; }

/// <summary>
/// Validates roster launch options. A request needs a non-legacy "inferno" route, 2 to 6 chapters
/// and a catalog Echo for the hero kind. A reward needs a request and exactly 6 chapters. Example:
/// a request with 3 chapters and no reward passes, but the same request with reward fails.
/// </summary>
static bool NgEchoRosterArguments010(bool requested,bool legacy,bool reward,string route,string kind,int chapters){
    return (!requested||!legacy&&route=="inferno"&&chapters>=2&&chapters<=6&&CampaignEchoCatalog001.ForHero(kind)!=null)&&(!reward||requested&&chapters==6);
}
/// <summary>
/// Before live play, selects the Core named by the hero's Echo definition so the affected ability
/// is the one in use.
/// </summary>
void NgEchoRosterSeedSelection010(){
    if(!ngEchoRosterRequested010) return;
    CampaignEchoDefinition001 definition=CampaignEchoCatalog001.ForHero(chosen);
    // A negative CoreIndex leaves the current selection, which keeps the hero's ordinary Core.
    if(definition.CoreIndex>=0) hero.tree.sustained=definition.CoreIndex;
    ngEchoRosterTransactions010.Add(new Dictionary<string,object>{{"type","declared_pre_live_loadout_selection"},{"hero",chosen},{"core_index",hero.CoreSelected},{"affected_skill_slot",definition.SkillSlot},{"limits","Selects the existing affected ability in the declared level30 setup. No rank, point, cost, clock or attack is changed during LIVE. Codebreaker keeps its ordinary Core."}});
}
/// <summary>
/// Walks the real Inferno confirmation for a roster hero starting from Normal: travel to the
/// safehouse, Cancel, reopen and Preview, Back, then Confirm. Each step is checked against the save
/// file hash and the carried build.
/// </summary>
IEnumerator NgEchoRosterEntry010() {
    CampaignEchoDefinition001 echo=CampaignEchoCatalog001.ForHero(chosen);
    Check(ngEchoRosterRequested010&&echo!=null&&!CampaignProgression.IsInferno(chosen),"roster Echo setup begins as its own declared Normal profile");
    if(echo==null||failures>0)yield break;
    string build=Json.Write(hero.Snapshot());
    Check(InHaven||CanTravelToHaven,"roster Echo setup has production safehouse travel permission");
    // The haven transition is only started here; the two frames and canvas rebuild below let it
    // settle before the save and safety checks run.
    if(!InHaven)EnterHaven(false,"arlington");
    yield return Frames(2);
    Canvas.ForceUpdateCanvases();
    Check(InHaven&&CampaignTransitionSafe(out string _)&&Prefs.LastSaveSucceeded&&NgCombatBuildEqual002(build,Json.Write(hero.Snapshot())),"roster Echo safehouse settles and saves the same declared build");
    if(failures>0)yield break;
    // Hashing the save file here lets Cancel and Preview prove they wrote nothing to disk.
    string disk=NgFileHash001(Prefs.FilePath);
    menus.ShowInfernoConfirmation();
    yield return NgEchoRosterPhoto010("setup_01_confirmation");
    Check(NgEchoRosterClick010("CANCEL / KEEP NORMAL ENDGAME",false),"roster Echo actual Cancel handler runs");
    yield return NgEchoRosterPhoto010("setup_02_cancelled_normal");
    Check(!CampaignProgression.IsInferno(chosen)&&NgFileHash001(Prefs.FilePath)==disk&&NgCombatBuildEqual002(build,Json.Write(hero.Snapshot())),"roster Cancel preserves its Normal profile and build");
    menus.ShowInfernoConfirmation();
    yield return Frames(2);
    Check(NgEchoRosterClick010("PREVIEW ECHO / FIRST-CLEAR REWARDS",false),"roster actual reward preview handler runs");
    yield return NgEchoRosterPhoto010("setup_03_locked_preview");
    // Preview must neither unlock the hero's Echo nor change the save file.
    Check(!CampaignProgression.EchoUnlocked(chosen,echo.Id)&&NgFileHash001(Prefs.FilePath)==disk,"roster preview grants no Echo and commits no profile");
    Check(NgEchoRosterClick010("BACK / NOTHING COMMITTED",false),"roster preview actual Back handler runs");
    yield return Frames(2);
    // Confirm comes last because it permanently switches the profile to Inferno; every
    // non-committing path is exercised first.
    Check(NgEchoRosterClick010("CONFIRM / PERMANENTLY BEGIN INFERNO",false),"roster actual permanent Confirm handler runs");
    yield return NgEchoRosterPhoto010("setup_04_committed_stagecard");
    // Entry counts only if the profile is Inferno, the save succeeded, the StageCard is showing
    // and the build matches the one carried from Normal.
    ngEchoRosterEntered010=CampaignProgression.IsInferno(chosen)&&Prefs.LastSaveSucceeded&&mode==GameMode.StageCard&&NgCombatBuildEqual002(build,Json.Write(hero.Snapshot()));
    Check(ngEchoRosterEntered010,"roster production confirmation commits its carried build to Inferno");
}
/// <summary>
/// Performs the same input neutralization as at the start of the first study, for use before roster
/// steps.
/// </summary>
void NgEchoRosterNeutral010(){ ngInput002.move=Vector2.zero; ngInput002.attack=false; ngInput002.pressed.Clear(); ngInput002.held.Clear(); ngMenuEnter002=false; autoAim=null; }
}
}
