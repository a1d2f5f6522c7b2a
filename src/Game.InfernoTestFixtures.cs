/*
 * Test fixtures for the Game class that check the save and migration rules. Each fixture gives
 * Prefs its own save file, either a fresh session file or raw legacy JSON written to disk, then
 * loads it. Some fixtures turn on static fault flags, then call the migration or save APIs and
 * assert the results through Check. NgCase001 and NgCapturePresentation001 add findings to
 * ngCases001 and ngPresentation001. Reflection helpers read or change Prefs and journal members by
 * name, and return false or an empty string when a member is missing. Fault flags must be cleared
 * before a retry is expected to succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SeltaVik {
public partial class Game : MonoBehaviour {
    /// <summary>
    /// Takes a screenshot of the current UI state. It saves the PNG under
    /// OutDir()/state_presentation and records its relative path and SHA-256 hash. On desktop
    /// screens at least 1000 pixels wide, the two named preview states must also fit their text in
    /// the initial scroll viewport.
    /// </summary>
    IEnumerator NgCapturePresentation001(string name) {
        Canvas.ForceUpdateCanvases();
        // Capture waits for the end of the frame so that the forced canvas layout has been
        // rendered.
        yield return new WaitForEndOfFrame();
        string folder = Path.Combine(OutDir(), "state_presentation"); Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, name + ".png");
        if (!Controls.CompactMobile && Screen.width >= 1000 && (name.EndsWith("_locked_echo_and_first_reward_preview") || name.EndsWith("_first_class_set_subpreview"))) {
            ScrollRect proposals = menus.GetComponentInChildren<PremiumScrollInput001>()?.Scroll;
            // The half-pixel tolerance allows rounding. For example, content 300.4 high passes in
            // a 300-high viewport, but content 301 fails.
            Check(proposals != null && proposals.content.rect.height <= proposals.viewport.rect.height + .5f, name + " actual desktop NG preview copy fits its initial viewport without hiding reward/vault limitations");
            if (proposals != null) {
                // Layout rects alone may not match what is drawn, so the rendered bounds of
                // content and mask are compared, with one pixel of slack on each edge.
                Rect rendered = Hud.RenderedBounds(proposals.content), mask = Hud.RenderedBounds(proposals.viewport);
                Check(rendered.yMin >= mask.yMin - 1f && rendered.yMax <= mask.yMax + 1f, name + " initial rendered copy remains inside its desktop mask");
            }
        }
        // The finally block destroys the screenshot texture even when encoding or writing throws.
        var image = RenderScreenshot(true); try { File.WriteAllBytes(target, image.EncodeToPNG()); } finally { Destroy(image); }
        // The hash is taken from the file after it is written, so it matches the bytes on disk.
        ngPresentation001.Add(new Dictionary<string, object>{{"path","state_presentation/" + name + ".png"},{"sha256",NgFileHash001(target)},{"scope","Actual production UI/state fixture with explicitly seeded campaign victories; not a combat or manual clear."}});
    }
    /// <summary>
    /// Resets the level, companion, menus and mode. It then points Prefs at a new session file in
    /// the same folder as the current one and clears the listed progression, endgame, cosmetic and
    /// story state for the given hero kind before saving.
    /// </summary>
    void NgFresh001(string kind) {
        ClearLevel(); companion=null; menus.Clear(); mode=GameMode.Menu; FarmingActive=false;
        // The "N" GUID format gives 32 hex digits with no dashes, so each session file name is
        // unique. The path is also added to ngFixturePaths001.
        ngFile001=Path.Combine(Path.GetDirectoryName(ngFile001),"session_"+Guid.NewGuid().ToString("N")+".json"); ngFixturePaths001.Add(ngFile001);
        // loadedVersion 4 is the version the legacy fixtures below expect after a successful
        // migration.
        Prefs.UseFile(ngFile001); Prefs.hasRun=false; Prefs.chosenClass=chosen=kind; Prefs.stage=Prefs.encounter=0; Prefs.overclockUnlocked=Prefs.infernoUnlocked=Prefs.fullCampaignCompleted=Prefs.campaignComplete=false; Prefs.loadedVersion=4; Prefs.difficulty=1;
        Prefs.loadouts=new Dictionary<string,object>(); Prefs.campaignProgression=new Dictionary<string,object>(); Prefs.endgame=new Dictionary<string,object>(); Prefs.gateway=new Dictionary<string,object>(); Prefs.styleWardrobe=new Dictionary<string,object>(); Prefs.gearAppearance=new Dictionary<string,object>(); Prefs.seeds=new Dictionary<string,object>(); Prefs.claimed=new HashSet<string>(); Prefs.narrative=new Dictionary<string,object>(); Prefs.pendingStory=Prefs.districtMission=""; Prefs.storyLine=0; Prefs.Save(false);
    }
    /// <summary>
    /// Marks the encounter complete, then checks that a live hero is present with no enemies and no
    /// Deadnet or Slam actors, so the capture shows UI state and not combat.
    /// </summary>
    void NgSafePresentation001() { mode=GameMode.Complete; encounterActive=false; Check(hero!=null && !hero.dead && Enemies().Count==0 && !InDeadnet && !InSlam,"State-fixture transition has no actual enemies/dead/endgame actors"); }
    /// <summary>
    /// Reloads Prefs from disk. The hero's loadout is restored only when the saved class matches
    /// the hero's kind; otherwise the hero is left as it is.
    /// </summary>
    void NgReload001() { Prefs.Load(); if(hero!=null && Prefs.chosenClass==hero.kind) hero.Restore(J.Obj(Prefs.loadouts,hero.kind)); }
    /// <summary>
    /// Returns the first active button whose child Text exactly matches the label. Inactive buttons
    /// are skipped, and null is returned when there is no match.
    /// </summary>
    Button NgButton001(string label) { foreach(var b in menus.GetComponentsInChildren<Button>()) if(b.gameObject.activeInHierarchy && b.GetComponentInChildren<Text>()?.text==label) return b; return null; }
    /// <summary>
    /// Reads the static property by reflection. The result is false when the property is missing or
    /// does not hold a bool.
    /// </summary>
    static bool NgFullyProtected001() { var p=typeof(Prefs).GetProperty("LastSaveFullyProtected",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)?.GetValue(null); return p is bool && (bool)p; }
    /// <summary>
    /// Sets a public static bool on the journal type by name to inject a fault. It returns false
    /// and sets nothing when the type or field is missing or not a bool.
    /// </summary>
    static bool NgJournalFault001(string name,bool value){ var f=typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001")?.GetField(name,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static); if(f==null || f.FieldType!=typeof(bool)) return false; f.SetValue(null,value); return true; }
    /// <summary>
    /// Gives an empty string when the property is missing or its value is null.
    /// </summary>
    static string NgJournalStatus001(){ return typeof(Prefs).GetProperty("JournalStatus",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)?.GetValue(null)?.ToString()??""; }
    /// <summary>
    /// Calls CanContinue(heroKind, out reason) by reflection. Invoke writes the out value back into
    /// args[1], which is read after the call. If the method is missing, the result is false with
    /// the "unavailable" reason.
    /// </summary>
    static bool NgCanContinue001(string heroKind,out string reason){ var m=typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001")?.GetMethod("CanContinue",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static); reason="Recovery review API unavailable"; if(m==null) return false; var args=new object[]{heroKind,null}; var ok=m.Invoke(null,args); reason=args[1]?.ToString()??""; return ok is bool && (bool)ok; }
    /// <summary>
    /// Same as NgJournalFault001, but for public static bool fields on Prefs itself.
    /// </summary>
    static bool NgPrefsFault001(string name,bool value){ var f=typeof(Prefs).GetField(name,System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public); if(f==null || f.FieldType!=typeof(bool)) return false; f.SetValue(null,value); return true; }
    /// <summary>
    /// The observed data is cloned, so later changes made by the caller do not alter the recorded
    /// case.
    /// </summary>
    void NgCase001(string name,string kind,string type,Dictionary<string,object> observed) { ngCases001.Add(new Dictionary<string,object>{{"name",name},{"hero",kind},{"type",type},{"source","fennoria.campaign.v1"},{"observed",Json.Clone(observed)}}); Log("NGPLUS_CASE "+type+" "+name+" "+kind); }
    /// <summary>
    /// Takes a snapshot of every static Prefs field, public or not, except constants and readonly
    /// fields. String sets are copied, and dictionaries and lists are deep-cloned through Json, so
    /// later changes to Prefs do not reach the snapshot. Other values are stored as they are.
    /// </summary>
    static Dictionary<System.Reflection.FieldInfo,object> NgCapturePrefs001() { var state=new Dictionary<System.Reflection.FieldInfo,object>(); foreach(var f in typeof(Prefs).GetFields(System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)){ if(f.IsLiteral||f.IsInitOnly) continue; var v=f.GetValue(null); var hs=v as HashSet<string>; if(hs!=null) v=new HashSet<string>(hs); else if(v is Dictionary<string,object>||v is List<object>) v=Json.Clone(v); state[f]=v; } return state; }
    /// <summary>
    /// Writes back the snapshot's own values. After this, Prefs holds the snapshot's collection
    /// instances, so later changes to Prefs also change this snapshot.
    /// </summary>
    static void NgRestorePrefs001(Dictionary<System.Reflection.FieldInfo,object> state){ foreach(var pair in state) pair.Key.SetValue(null,pair.Value); }
    /// <summary>
    /// String sets are compared by membership, so {"a","b"} equals {"b","a"}. Dictionaries and
    /// lists are compared by their Json.Write text, and all other values by Equals. A field that
    /// was a set in the snapshot but is null now counts as different.
    /// </summary>
    static bool NgPrefsEquivalent001(Dictionary<System.Reflection.FieldInfo,object> state){ foreach(var pair in state){ var now=pair.Key.GetValue(null); var a=now as HashSet<string>; if(a!=null){ var b=pair.Value as HashSet<string>; if(ReferenceEquals(b,null) || !a.SetEquals(b)) return false; continue; } if(now is Dictionary<string,object>||now is List<object>){ if(Json.Write(now)!=Json.Write(pair.Value)) return false; continue; } if(!Equals(now,pair.Value)) return false; } return true; }
    /// <summary>
    /// Returns "ABSENT" for a missing file, otherwise the 64-character lowercase hex SHA-256 of the
    /// whole file.
    /// </summary>
    static string NgFileHash001(string path){ if(!File.Exists(path)) return "ABSENT"; using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Maps file paths to hashes for the given save and the two fixed save names under
    /// persistentDataPath. Each name is checked with nine suffixes, the empty suffix included,
    /// which gives up to 27 paths. The second loop adds any other file whose name starts with one
    /// of those names. Missing files are recorded as "ABSENT", so a later snapshot shows any file
    /// created since.
    /// </summary>
    static Dictionary<string,string> NgProtectFiles001(string original) { var snap=new Dictionary<string,string>(); foreach(var f in new[]{original,Path.Combine(Application.persistentDataPath,"seltavik_save.json"),Path.Combine(Application.persistentDataPath,"seltavik_test_save.json")}) foreach(var p in new[]{"",".bak",".tmp",".inferno-commitments.json",".inferno-commitments.json.bak",".inferno-commitments.json.tmp",".inferno-commitments.json.pending",".inferno-commitments.json.pending.bak",".inferno-commitments.json.pending.tmp"}) snap[f+p]=NgFileHash001(f+p); foreach(var f in new[]{original,Path.Combine(Application.persistentDataPath,"seltavik_save.json"),Path.Combine(Application.persistentDataPath,"seltavik_test_save.json")}){ var d=Path.GetDirectoryName(f); if(Directory.Exists(d)) foreach(var q in Directory.GetFiles(d,Path.GetFileName(f)+"*")) snap[q]=NgFileHash001(q); } return snap; }
	/// <summary>
	/// Returns false when no migration is pending, or when migration succeeds (its status then
	/// becomes pendingNotice). It returns true only after a failed migration, once a retry panel
	/// has been shown whose single action returns to ShowMenu.
	/// </summary>
	bool ProtectLegacyAccess015() {
		if(!Prefs.LegacyAccessMigrationReady015) return false;
		string status; if(Prefs.TryMigrateLegacyAccess015(out status)){ pendingNotice=status; return false; }
		menus.ShowPanel("LEGACY INFERNO / PROTECTION RETRY", status, new List<(string,Action)>{("RETRY / KEEP INFERNO CHECKPOINT",ShowMenu)});
		return true;
    }
    /// <summary>
    /// For legacy versions 1 to 3, writes a paladin save with a second owned hero and checks that
    /// loading holds writes until a protected migration runs. It then checks that an injected
    /// failure rejects migration, that a clean retry succeeds, that the raw fields survive, and
    /// that the Inferno commitment rules hold. After that, saves with a missing or unknown owner
    /// are checked, and finally the pending-intent fixtures run.
    /// </summary>
    void NgLegacyAccessFixtures015(Dictionary<string,object> baseline) {
        foreach(var version in new[]{1,2,3}){
            // Difficulty is 2 for versions 1 and 2 and 3 for version 3. The unknown
            // "future_legacy_extension" key checks that data the code does not understand is kept
            // verbatim.
            var legacy=J.Obj(Json.Clone(baseline)); legacy["save_version"]=version; legacy.Remove("campaign_progression"); legacy["class"]="paladin"; legacy["difficulty"]=version<3?2:3; legacy["has_run"]=true; legacy["full_campaign_completed"]=legacy["campaign_completed"]=true; legacy["stage"]=3; legacy["encounter"]=7; legacy["loadout"]=new Dictionary<string,object>{{"paladin",hero.Snapshot()},{"lyra",hero.Snapshot()}}; legacy["future_legacy_extension"]=new Dictionary<string,object>{{"keep",new List<object>{version,"opaque",true}}}; J.Obj(legacy,"endgame")["records"]=new Dictionary<string,object>{{"paladin:2:solo",new Dictionary<string,object>{{"depth",95}}}};
            // The break limits the calibration change to the first equipped slot.
            foreach(var s in J.Obj(J.Obj(J.Obj(legacy,"loadout"),"paladin"),"equipped")){ J.Obj(s.Value)["calibration"]=7; break; }
            // The backup is the primary plus a newline, so exact byte checks can tell the two
            // files apart. The ordinary Save must then fail and leave the primary untouched while
            // the hold is active.
            var file=Path.Combine(Path.GetDirectoryName(ngFile001),"legacy_access_v"+version+"_"+Guid.NewGuid().ToString("N")+".json"); var raw=Json.Write(legacy); var backup=raw+"\n"; File.WriteAllText(file,raw); File.WriteAllText(file+".bak",backup); Prefs.UseFile(file); Prefs.Load(); Check(Prefs.LegacyProfileWriteHeld003 && Prefs.LegacyAccessMigrationReady015 && Prefs.loadedVersion==version,"Legacy access "+version+" supported Load stages protected migration without writing"); Check(File.ReadAllText(file)==raw && File.ReadAllText(file+".bak")==backup,"Legacy access "+version+" initial raw primary/backup bytes exact"); Prefs.Save(false); Check(!Prefs.LastSaveSucceeded && File.ReadAllText(file)==raw,"Legacy access "+version+" ordinary Save cannot bypass migration hold");
            var endgameBefore=Json.Write(Prefs.endgame); var loadoutBefore=Json.Write(Prefs.loadouts); PrepareCampaignStartupNotice003(); Check(Json.Write(Prefs.endgame)==endgameBefore && Json.Write(Prefs.loadouts)==loadoutBefore && Prefs.loadedVersion==version,"Legacy access "+version+" startup preserves calibration/account/records without normalization");
            // Each version gets a different fault: v1 crashes before replacing the primary, v2
            // fails the journal write, and v3 fails the pending-intent write. Only in v2 has the
            // primary already been committed as version 4, so its text is kept to check that the
            // retry does not rewrite it.
            var priorPrimary=""; if(version==1) Prefs.testCrashBeforeReplace=true; else if(version==2) CampaignCommitmentJournal001.TestFailWrite=true; else CampaignCommitmentJournal001.TestFailPendingWrite=true; string fail; Check(!Prefs.TryMigrateLegacyAccess015(out fail) && Prefs.LegacyProfileWriteHeld003 && !Prefs.LastSaveFullyProtected,"Legacy access "+version+" injected primary/journal/intent failure cannot accept migration"); if(version==2){priorPrimary=File.ReadAllText(file); Check(Prefs.LastSaveSucceeded && J.I(J.Obj(Json.Parse(priorPrimary)),"save_version",0)==4,"Legacy access 2 journal failure retains actual committed primary");} else Check(!Prefs.LastSaveSucceeded && File.ReadAllText(file)==raw,"Legacy access "+version+" rejected intent/primary preserves old version bytes");
            // These static flags stay set until cleared here, so the retry below would otherwise
            // fail the same way.
            Prefs.testCrashBeforeReplace=false; CampaignCommitmentJournal001.TestFailWrite=CampaignCommitmentJournal001.TestFailPendingWrite=false;
            string status=""; Check(Prefs.TryMigrateLegacyAccess015(out status),"Legacy access "+version+" one atomic protected migration: "+status); if(version==2) Check(File.ReadAllText(file)==priorPrimary,"Legacy access 2 protection retry does not swap a second primary"); Check(!Prefs.LegacyProfileWriteHeld003 && Prefs.loadedVersion==4 && Prefs.LastSaveFullyProtected,"Legacy access "+version+" accepted only after primary and journal protection");
            // Skips the keys that migration is expected to rewrite: version, transaction,
            // generation, difficulty and progression. Every other legacy key must serialize
            // identically.
            var migrated=J.Obj(Json.Parse(File.ReadAllText(file))); foreach(var pair in legacy){ if(pair.Key=="save_version" || pair.Key=="save_transaction" || pair.Key=="save_generation" || pair.Key=="difficulty" || pair.Key=="campaign_progression") continue; Check(Json.Write(J.Get(migrated,pair.Key))==Json.Write(pair.Value),"Legacy access "+version+" exact raw field "+pair.Key); }
            // Both heroes in the legacy loadout get Inferno endgame access, with no chapters,
            // Echoes, pending reward, completion or mastery.
            foreach(var id in new[]{"paladin","lyra"}){var r=CampaignProgression.Record(id); Check(CampaignProgression.IsInferno(id) && CampaignProgression.CanAccessEndgame(id) && CampaignProgression.State(id)==CampaignState.InfernoEndgame && !CampaignProgression.OriginalComplete(id) && !J.B(r,"inferno_complete",false) && J.Arr(r,"normal_chapters").Count==0 && J.Arr(r,"inferno_chapters").Count==0 && J.Arr(r,"echoes").Count==0 && !J.B(r,"first_reward_pending",false) && !InfernoMastery001.Earned(id),"Legacy access "+version+" "+id+" explicit access exception invents no clear/Echo/reward/mastery");}
            Check(!CampaignProgression.IsInferno("angela") && !CampaignProgression.CanAccessEndgame("angela"),"Legacy access "+version+" unowned hero stays an independent fresh Normal character");
            Check(EndgameAccount.Eligible(hero)==(hero.level>=30 || hero.tree.EarnedLevel>=30),"Legacy access "+version+" actual endgame eligibility still requires current or earned level30");
            // The .bak now equals the raw legacy text with no trailing newline, which shows that
            // the old primary was kept as the backup.
            Check(Prefs.stage==3 && Prefs.encounter==7 && Prefs.difficulty==3 && File.ReadAllText(file+".bak")==raw,"Legacy access "+version+" retained checkpoint and recoverable old primary; no forced replay");
            var current=File.ReadAllText(file);
            // A second load and startup pass must not change the file bytes, progression, endgame
            // data or loadouts.
            Prefs.Load();
            PrepareCampaignStartupNotice003();
            Check(File.ReadAllText(file)==current && Json.Write(Prefs.campaignProgression)==Json.Write(J.Obj(migrated,"campaign_progression")) && Json.Write(Prefs.endgame)==endgameBefore && Json.Write(Prefs.loadouts)==loadoutBefore,"Legacy access "+version+" actual reload/startup idempotent and preserves all historical values");
            // ResetNormalRun is expected to throw InvalidOperationException, and setting Normal
            // difficulty 0 is expected to leave the effective difficulty at 3.
            var lowered=false; try{CampaignProgression.ResetNormalRun("paladin");}catch(InvalidOperationException){lowered=true;} CampaignProgression.SetNormalDifficulty("paladin",0); Check(lowered && CampaignProgression.EffectiveDifficulty("paladin")==3,"Legacy access "+version+" permanent commitment cannot lower or reset to Normal");
            CampaignProgression.RestartInferno("paladin"); Check(CampaignProgression.CanAccessEndgame("paladin") && !J.B(CampaignProgression.Record("paladin"),"inferno_complete",false),"Legacy access "+version+" optional replay retains prior access without a fabricated clear");
            NgCase001("legacy_access_exception","paladin","migration_fixture",new Dictionary<string,object>{{"version",version},{"owned_heroes",new List<object>{"paladin","lyra"}}});
        }
        // A held save whose owner is missing or unknown must never be migrated or attributed to a
        // fallback hero.
        foreach(var ownership in new[]{"missing","invalid"}){
            var raw=J.Obj(Json.Clone(baseline)); raw.Remove("campaign_progression"); raw["save_version"]=3; raw["difficulty"]=3; raw["has_run"]=true; raw["loadout"]=new Dictionary<string,object>{{"paladin",hero.Snapshot()}}; if(ownership=="missing") raw.Remove("class"); else raw["class"]="unknown_legacy_class";
            // Ready stays false, so migration is refused, and Save must fail without touching
            // either file.
            var file=Path.Combine(Path.GetDirectoryName(ngFile001),"legacy_access_"+ownership+"_"+Guid.NewGuid().ToString("N")+".json"); var text=Json.Write(raw); var backup=text+"\n"; File.WriteAllText(file,text); File.WriteAllText(file+".bak",backup); Prefs.UseFile(file); Prefs.Load(); string status; Check(Prefs.LegacyProfileWriteHeld003 && !Prefs.LegacyAccessMigrationReady015 && !Prefs.TryMigrateLegacyAccess015(out status),"Legacy access "+ownership+" ambiguous active owner remains held without fallback attribution"); Prefs.Save(false); Check(File.ReadAllText(file)==text && File.ReadAllText(file+".bak")==backup && !Prefs.LastSaveSucceeded,"Legacy access "+ownership+" malformed ownership preserves exact original primary/backup"); NgCase001("legacy_access_ownership_review",Prefs.chosenClass,"migration_fixture",new Dictionary<string,object>{{"raw_owner",ownership}});
        }
        // Prefs is pointed back at the session file so later fixtures do not write into the last
        // legacy file.
        NgLegacyPendingFixtures023(baseline); Prefs.UseFile(ngFile001);
    }
    /// <summary>
    /// For versions 1 to 3, stages a migration intent and checks several cases. The intent alone
    /// must not permit play. Reloading must reuse the exact candidate text and transaction without
    /// writing. A crash before replacement must keep the intent. A later load must complete the
    /// migration with exactly that candidate.
    /// </summary>
    void NgLegacyPendingFixtures023(Dictionary<string,object> baseline) {
        foreach(var version in new[]{1,2,3}){
            var raw=J.Obj(Json.Clone(baseline)); raw.Remove("campaign_progression"); raw["save_version"]=version; raw["class"]="paladin"; raw["difficulty"]=version<3?2:3; raw["has_run"]=true; raw["full_campaign_completed"]=raw["campaign_completed"]=true; raw["stage"]=3; raw["encounter"]=7; raw["loadout"]=new Dictionary<string,object>{{"paladin",hero.Snapshot()},{"lyra",hero.Snapshot()}}; raw["future_resume_extension023"]=new List<object>{version,"retain",true};
            // The endgame object is assigned back so that the object edited here is the one
            // serialized. The unlocked_depth of 995 is checked below for versions 1 and 2.
            var endgame=J.Obj(raw,"endgame"); raw["endgame"]=endgame; endgame["records"]=new Dictionary<string,object>{{"paladin:2:solo",new Dictionary<string,object>{{"depth",95},{"unlocked_depth",995},{"times",new Dictionary<string,object>{{"5",50.123456789}}}}}}; endgame["deadnet_legacy_depth"]=96; endgame["depth"]=1;
            // Here the backup equals the primary exactly, unlike the access fixtures.
            var file=Path.Combine(Path.GetDirectoryName(ngFile001),"legacy_pending023_v"+version+"_"+Guid.NewGuid().ToString("N")+".json"); var text=Json.Write(raw); File.WriteAllText(file,text); File.WriteAllText(file+".bak",text); Prefs.UseFile(file); Prefs.Load();
            // The pending file text and the candidate text are kept so that later steps can check
            // byte-for-byte reuse.
            var intent=Prefs.PrepareLegacyPrimary015(); string pending=CampaignCommitmentJournal001.PendingPathFor(file); var fileMap=File.ReadAllText(pending); var source=intent.text;
            string why; Check(!CampaignCommitmentJournal001.CanContinue("paladin",out why) && !intent.primaryCommitted,"Legacy pending023 "+version+" intact intent alone never authorizes play");
            Prefs.Load(); var repeated=Prefs.PrepareLegacyPrimary015(); Check(repeated.text==source && repeated.transaction==intent.transaction && !repeated.primaryCommitted && File.ReadAllText(file)==text && File.ReadAllText(pending)==fileMap,"Legacy pending023 "+version+" Load reuses exact candidate and IDs without source/journal writes");
            Prefs.testCrashBeforeReplace=true; Check(!Prefs.TryMigrateLegacyAccess015(out why) && Prefs.LegacyProfileWriteHeld003 && File.ReadAllText(file)==text && File.ReadAllText(pending)==fileMap,"Legacy pending023 "+version+" rejected resumed primary retains intact recoverable intent"); Prefs.testCrashBeforeReplace=false;
            // After a reload, the migration must complete and leave the primary exactly equal to
            // the staged candidate.
            Prefs.Load(); Check(Prefs.TryMigrateLegacyAccess015(out why) && Prefs.LastSaveFullyProtected && File.ReadAllText(file)==source && !Prefs.LegacyProfileWriteHeld003,"Legacy pending023 "+version+" exact old-source interruption completes one protected transaction");
            // Raw fields are checked in the staged candidate, which the step above has shown to be
            // the primary's content.
            foreach(var pair in raw) if(pair.Key!="campaign_progression" && pair.Key!="save_version" && pair.Key!="difficulty" && pair.Key!="save_generation" && pair.Key!="save_transaction") Check(Json.Write(J.Get(J.Obj(Json.Parse(source)),pair.Key))==Json.Write(pair.Value),"Legacy pending023 "+version+" raw preserved "+pair.Key);
            // Versions 1 and 2 stored difficulty 2, and for them tier 3 resolves to the legacy
            // unlocked_depth of 995. Version 3 must not get the alias key at all.
            Check(version<3 ? EndgameAccount.MaxDepthFor("paladin",3)==995 : !J.Has(CampaignProgression.Record("paladin"),"legacy_inferno_record_aliases021"),"Legacy alias021 "+version+" real selector retains old Inferno tier only for original mode2 versions");
            NgCase001("legacy_pending_exact_resume023","paladin","migration_fixture",new Dictionary<string,object>{{"version",version},{"transaction",intent.transaction},{"exact_payload_reused",true}});
        }
    }
	}
}
