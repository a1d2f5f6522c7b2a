/*
 * Runs a save-state test suite in isolation. It snapshots the live save settings, the diagnostics
 * journal, the random state, bot input and hashes of the real save files. It then points saving at
 * a throwaway fixture file and steps through the nested suite. Afterwards it restores every
 * snapshot and checks the real files are unchanged. Last, it writes a JSON report and quits with
 * an exit code set by the failure count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator InfernoProgressionTests001()
        {
            yield return Frames(5);
            Dictionary<FieldInfo, object> prefs=NgCapturePrefs001();
            // The journal and its methods are looked up by name and may be null; every later use
            // is null-guarded, so a missing API shows up as the failed check below rather than an
            // exception.
            Type journal=typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001");
            MethodInfo capture=journal?.GetMethod("CaptureDiagnostics",BindingFlags.Public|BindingFlags.Static);
            MethodInfo restore=journal?.GetMethod("RestoreDiagnostics",BindingFlags.Public|BindingFlags.Static);
            object diagnostics=capture?.Invoke(null,null);
            MethodInfo reset=journal?.GetMethod("ResetDiagnostics",BindingFlags.Public|BindingFlags.Static);
            FieldInfo overrideField=typeof(Prefs).GetField("overridePath",BindingFlags.NonPublic|BindingFlags.Static);
            object overrideValue=overrideField?.GetValue(null);
            // The save-success flag is read through its backing field so the value the fixtures
            // overwrite can be put back exactly.
            FieldInfo succeededField=typeof(Prefs).GetField("<LastSaveSucceeded>k__BackingField",BindingFlags.NonPublic|BindingFlags.Static);
            object succeededValue=succeededField?.GetValue(null);
            string protectedPath=Prefs.FilePath;
            // These hashes are the baseline for the unchanged-file and no-new-file checks in the
            // finally block.
            Dictionary<string, string> hashes=NgProtectFiles001(protectedPath);
            UnityEngine.Random.State random=UnityEngine.Random.state;
            BotInput bot=Controls.Bot;
            bool wasEnabled=enabled;
            string dir=Path.Combine(OutDir(),"fixtures","ngplus001");
            Directory.CreateDirectory(dir);
            // The GUID in "N" format gives each run its own file name, so fixture saves never
            // reuse an earlier run's file.
            ngFile001=Path.Combine(dir,"session_"+Guid.NewGuid().ToString("N")+".json");
            Prefs.UseFile(ngFile001);
            // Disabling the component and removing the bot keep normal per-frame logic and
            // scripted input from touching state while fixtures run.
            enabled=false;
            Controls.Bot=null;
            // Clears diagnostics so the suite starts empty; the copy captured above is put back in
            // the finally block.
            reset?.Invoke(null,null);
            try
            {
                Log("NGPLUS_SCOPE save_state_fixtures; simulated chapter exits; no manual or scripted combat clear");
                Check(journal!=null && capture!=null && restore!=null,"Durable journal and scoped diagnostic restoration API are installed");
                Log("NGPLUS_SAVE_PATH "+ngFile001+" protected="+protectedPath);
                IEnumerator suite=NgTests001();
                // C# forbids yield return inside a try with a catch, so only MoveNext is wrapped.
                // An exception is logged as a failure and ends the loop, and the yield sits
                // outside the catch.
                while(true)
                {
                    bool more;
                    try{more=suite.MoveNext();}
                    catch(Exception e){Check(false,"NGPLUS unhandled fixture "+e);break;}
                    if(!more)break;
                    // Forwards the nested suite's yields, such as frame waits, to the running
                    // coroutine.
                    yield return suite.Current;
                }
            }
            finally
            {
                // Resets game mode, menus and level before Prefs are restored, so the restored
                // values are not overwritten by leftover session state.
                ClearLevel();companion=null;menus.Clear();mode=GameMode.Menu;FarmingActive=false;saveDirty=false;
                Prefs.testCrashBeforeReplace=false;
                NgRestorePrefs001(prefs);
                // If the override field cannot be found, the effective path is reset by calling
                // UseFile with the original path instead.
                if(overrideField!=null)overrideField.SetValue(null,overrideValue);else Prefs.UseFile(protectedPath);
                if(succeededField!=null)succeededField.SetValue(null,succeededValue);
                if(restore!=null)restore.Invoke(null,new object[]{diagnostics});
                Controls.Bot=bot;
                UnityEngine.Random.state=random;
                enabled=wasEnabled;
                Check(Prefs.FilePath==protectedPath,"NGPLUS original effective save path restored");
                foreach(KeyValuePair<string, string> pair in hashes)
                    Check(pair.Value==NgFileHash001(pair.Key),"NGPLUS protected save/backup/temp unchanged "+pair.Key);
                Dictionary<string, string> after=NgProtectFiles001(protectedPath);
                // A matching file count after the run means no extra protected file appeared next
                // to the real save.
                Check(after.Count==hashes.Count,"NGPLUS no new protected profile sidecar was created");
                Check(NgPrefsEquivalent001(prefs),"NGPLUS all mutable public/private Prefs fields restored by reflection");
            }
            string reportPath=Path.Combine(OutDir(),"ngplus_state_report.json");
            Dictionary<string, object> report=new Dictionary<string, object>();
            report["suite"]="ngplus001";
            report["result"]=failures!=0?"FAIL":"PASS";
            report["failures"]=failures;
            report["build_guid"]=Application.buildGUID;
            report["flags"]=new List<object>(Environment.GetCommandLineArgs());
            report["fixture_save"]=ngFile001;
            report["fixture_paths"]=ngFixturePaths001;
            report["cases"]=ngCases001;
            report["presentation_captures"]=ngPresentation001;
            report["limits"]=new List<object>{
                "Seeded completed chapters and direct reward callbacks are state fixtures, not real campaign clears.",
                "No combat, mission reachability, boss balance, full-run pacing, physical hardware or artwork acceptance.",
                "Real keyboard/controller/touch cancellation and combat captures require the separate capture plan."};
            File.WriteAllText(reportPath,Json.Write(report));
            Log(failures!=0?"NGPLUS_TEST_FAIL failures="+failures:"NGPLUS_TEST_PASS");
            log?.Close();
            // Exits with 1 when any check failed, else 0.
            Application.Quit(failures!=0?1:0);
        }
    }
}
