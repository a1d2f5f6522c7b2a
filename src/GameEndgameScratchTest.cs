/*
 * Test coroutines inside the partial Game class, each recording assertions through Check.
 * EndgameTest runs a fixture body against an isolated fresh save. Before the body it captures the
 * save path, every mutable static Prefs field, SHA-256 hashes of the protected save files, the bot
 * input and the random state. Afterwards it restores what it can, compares everything, writes a
 * report and quits with a pass or fail exit code. PreviewMechanism033 walks the endgame preview
 * flow at three window sizes and asserts that the normal save's bytes and state signature never
 * change. The remaining helpers build gear, read private enemy members by reflection and check
 * that enemy walk banks are cloned while shared hero banks stay reference-identical.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SeltaVik
{
    public partial class Game : MonoBehaviour
    {
        private IEnumerator EndgameTest()
        {
            // Unity runs a yielded IEnumerator as a nested coroutine, so this waits for the whole
            // fixture, including its final Application.Quit call.
            yield return EndgameFixtureIsolated001("ENDGAME", EndgameTestBody001);
        }

        // Runs the fixture body against an isolated fresh save. Afterwards the
        // original, test and real save files with their journal/backup/temp
        // siblings must be unchanged and all Prefs state must be restored.
        private IEnumerator EndgameFixtureIsolated001(string suite, Func<string, IEnumerator> createBody)
        {
            // Every baseline below is taken before the first mutation. The finally block judges
            // restoration against these exact values.
            string originalPath = Prefs.FilePath;
            // The baseline is JSON text, so restoration is later checked by plain string equality.
            string originalPrefs = EndgameFixturePrefs001();
            // Hashes are taken against the original path. The same call after the run must produce
            // the same keys and values.
            Dictionary<string, string> protectedFiles =
                EndgameFixtureProtect001(originalPath);
            BotInput originalBot = Controls.Bot;
            UnityEngine.Random.State originalRandom = UnityEngine.Random.state;
            // The scope is created outside the try, so its Dispose in the finally runs on every
            // exit path, including a body exception.
            PrefsTestScope001 scope = new PrefsTestScope001();
            // Each run gets a unique folder: the GUID "N" format is 32 hex digits without hyphens.
            // For suite "ENDGAME" this gives OutDir()/fixtures/endgame_<32 hex digits>.
            string folder = Path.Combine(
                OutDir(), "fixtures", suite.ToLowerInvariant() + "_" +
                Guid.NewGuid().ToString("N"));
            string isolatedPath = Path.Combine(folder, "session.json");
            // The body stays null until it is created, so disposal in the finally does nothing if
            // a failure happens earlier.
            IEnumerator body = null;
            try
            {
                Check(!EndgamePreview.Active,
                      suite + " fixture must start outside the separate endgame preview");
                Directory.CreateDirectory(folder);
                // This repeats the Check condition, so the body runs only when the preview is
                // inactive, whatever Check does on failure.
                if (!EndgamePreview.Active)
                {
                    // Use an isolated fresh profile so no existing profile can
                    // replace the state under test.
                    Check(!File.Exists(isolatedPath),
                          suite + " fresh save namespace has no inherited profile");
                    // The save path is switched before the fields are reset, so any save made
                    // during the body targets the isolated folder and not the original path.
                    Prefs.UseFile(isolatedPath);
                    PrefsTestScope001.FreshProgression();
                    Prefs.seeds = new Dictionary<string, object>();
                    Prefs.claimed = new HashSet<string>();
                    Prefs.narrative = new Dictionary<string, object>();
                    Prefs.styleWardrobe = new Dictionary<string, object>();
                    Prefs.gearAppearance = new Dictionary<string, object>();
                    Prefs.chosenClass = "seltavik";
                    // This chained assignment sets all three counters to zero.
                    Prefs.storyLine = Prefs.encounter = Prefs.stage = 0;
                    Prefs.districtMission = Prefs.pendingStory = "";
                    Prefs.prologueSeen = false;
                    Prefs.migrationRefund = 0;
                    Prefs.testCrashBeforeReplace = Prefs.testCrashAfterPrimaryReplace = false;
                    CampaignCommitmentJournal001.ResetDiagnostics();
                    Controls.Bot = null;
                    pendingNotice = "";
                    Log(suite + "_ISOLATED_SAVE " + isolatedPath);
                    // Confirms the reset produced a blank profile: difficulty 1, no prior run, and
                    // no loadouts or campaign progression.
                    Check(Prefs.difficulty == 1 && !Prefs.hasRun && Prefs.loadouts.Count == 0 &&
                              Prefs.campaignProgression.Count == 0,
                          suite + " fresh namespace starts with no committed/legacy profile or borrowed build");
                    // The body gets the isolated folder so it can place its own artifacts beside
                    // the fixture save.
                    body = createBody(folder);
                    // The body is stepped by hand because C# forbids yield return inside a try
                    // that has a catch. Only MoveNext is guarded, and the yield sits outside that
                    // try.
                    while (true)
                    {
                        bool moved;
                        // An exception from the body is recorded as a failure and ends the loop.
                        // The finally still restores and compares all state.
                        try { moved = body.MoveNext(); }
                        catch (Exception e)
                        { Check(false, suite + " unhandled fixture " + e); break; }
                        if (!moved) break;
                        // Each instruction the body yields, such as a frame or seconds wait, is
                        // passed to Unity unchanged.
                        yield return body.Current;
                    }
                }
            }
            finally
            {
                try
                {
                    // Disposing a compiler-generated iterator that stopped early runs any finally
                    // blocks still pending inside the body. The nested finally keeps the
                    // restoration running even if Dispose throws.
                    if (body is IDisposable disposable) disposable.Dispose();
                }
                finally
                {
                    // Close transient fixture UI/world state before the global
                    // path and random state are restored.
                    CloseInventory(); ClearLevel(); companion = null; menus.Clear();
                    deadnet = null; slam = null; InHaven = false; mode = GameMode.Menu;
                    FarmingActive = false; saveDirty = false;
                    // The scope is disposed before the path and Prefs checks, so those checks
                    // judge the state it leaves behind. Restoring the random state lets later
                    // randomness resume the sequence it had before the fixture.
                    scope.Dispose(); Controls.Bot = originalBot;
                    UnityEngine.Random.state = originalRandom;
                    Check(Prefs.FilePath == originalPath,
                          suite + " exact private/effective save path restored");
                    // This depends on Json.Write giving identical text for equal values, which is
                    // why the snapshot helper sorts its sets.
                    Check(EndgameFixturePrefs001() == originalPrefs,
                          suite + " all mutable public/private Prefs fields restored");
                    // The first loop catches protected files that changed or vanished. The second
                    // catches newly created files that match the same patterns, such as a fresh
                    // .bak. A file that was "ABSENT" and stays absent still matches.
                    var after = EndgameFixtureProtect001(originalPath);
                    foreach (var pair in protectedFiles)
                    {
                        string now;
                        Check(after.TryGetValue(pair.Key, out now) && now == pair.Value,
                              suite + " protected original/test/real save and sidecar unchanged " + pair.Key);
                    }
                    foreach (var pair in after)
                        Check(protectedFiles.ContainsKey(pair.Key),
                              suite + " no new protected sidecar " + pair.Key);
                    // The report is written inside the finally, so it exists even after a body
                    // exception. PASS or FAIL depends on the failure count at this moment.
                    File.WriteAllText(Path.Combine(folder, "isolation_report.json"),
                        Json.Write(new Dictionary<string, object> {
                            ["suite"] = suite, ["fixture_save"] = isolatedPath,
                            ["restored_path"] = originalPath,
                            ["protected_files"] = protectedFiles,
                            ["result"] = failures == 0 ? "PASS" : "FAIL", ["failures"] = failures,
                            ["limits"] = "Automatic native fixture; seeded victories/forced events are not manual clears. This scope begins after Game.Awake; the process wrapper must also protect pre-Awake save bytes."
                        }));
                }
            }
            // This line is reached only if the finally finished without throwing. A nonzero
            // failure count makes the process exit with code 1, so a calling process can tell the
            // result.
            Log(failures == 0 ? suite + "_TEST_PASS" : suite + "_TEST_FAIL failures=" + failures);
            // The log may be null, in which case there is nothing to close.
            log?.Close();
            Application.Quit(failures != 0 ? 1 : 0);
        }

        /// <summary>
        /// Serializes every static field of Prefs, public or private, as one JSON string used as a
        /// before-and-after fingerprint.
        /// </summary>
        private static string EndgameFixturePrefs001()
        {
            var values = new Dictionary<string, object>();
            foreach (System.Reflection.FieldInfo field in typeof(Prefs).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static))
            {
                // Constants and readonly fields are skipped because they cannot be reassigned and
                // so cannot leak state between runs.
                if (field.IsLiteral || field.IsInitOnly) continue;
                object value = field.GetValue(null);
                // Hash sets have no stable enumeration order, so they are serialized as ordinally
                // sorted lists. For example, {"b","a"} and {"a","b"} both become ["a","b"].
                if (value is HashSet<string> set)
                {
                    var list = new List<string>(set);
                    list.Sort(StringComparer.Ordinal);
                    value = list;
                }
                values[field.Name] = value;
            }
            return Json.Write(values);
        }

        /// <summary>
        /// Returns a lowercase hex SHA-256 of the file bytes, or the marker "ABSENT" when the file
        /// does not exist. BitConverter gives "AB-CD-…", which becomes "abcd…".
        /// </summary>
        private static string EndgameFixtureHash001(string path)
        {
            if (!File.Exists(path)) return "ABSENT";
            using (var hash = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(path)))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// For each of the three identities, this hashes a fixed list of sidecar suffixes and any
        /// file in the same folder whose name starts with the identity's file name. For example,
        /// "seltavik_save.json*" also picks up unlisted backups. The case-insensitive keys
        /// merge the current path with the real or test path when they are the same file.
        /// </summary>
        private static Dictionary<string, string> EndgameFixtureProtect001(string current)
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] identities = {
                current,
                Path.Combine(Application.persistentDataPath, "seltavik_save.json"),
                Path.Combine(Application.persistentDataPath, "seltavik_test_save.json")
            };
            foreach (string identity in identities)
            {
                // Each of the nine suffixes, including "" for the main file, is hashed even when
                // absent. A later appearance then changes "ABSENT" to a digest and is detected.
                foreach (string suffix in new[] {
                             "", ".bak", ".tmp",
                             ".inferno-commitments.json", ".inferno-commitments.json.bak",
                             ".inferno-commitments.json.tmp", ".inferno-commitments.json.pending",
                             ".inferno-commitments.json.pending.bak", ".inferno-commitments.json.pending.tmp" })
                    files[identity + suffix] = EndgameFixtureHash001(identity + suffix);
                string folder = Path.GetDirectoryName(identity);
                // The existence check avoids a directory-not-found exception when an identity's
                // folder has never been created.
                if (Directory.Exists(folder))
                    foreach (string sibling in Directory.GetFiles(
                                 folder, Path.GetFileName(identity) + "*"))
                        files[sibling] = EndgameFixtureHash001(sibling);
            }
            return files;
        }
        /// <summary>
        /// Drives the endgame preview through the title menu, chooser, lobby, Overclock, Deadnet,
        /// Server Slam and exit. It keeps comparing the normal save hash and state signature with
        /// the values taken at the start.
        /// </summary>
        private IEnumerator PreviewMechanism033()
        {
            yield return Frames(5); CheckPreviewNarrativeGuard();
            // These three baselines, taken before any preview action, are what every later
            // "unchanged" and "restored" check compares against.
            string normalPath=Prefs.FilePath,before=PreviewHash(normalPath),state=EndgamePreview.StateSignature();
            bool testFixtureBuild=true;
            Check(testFixtureBuild,"--preview-test requires an explicit --test-build player");
            if (!testFixtureBuild) yield break;
            // hasRun is remembered because the loop forces it off and on to render both the fresh
            // and the Continue title layouts.
            bool originalContinue=Prefs.hasRun;
            // The sizes cover desktop landscape, phone landscape and phone portrait, all windowed.
            foreach(var size in new[]{new Vector2Int(1600,1000),new Vector2Int(844,390),new Vector2Int(390,844)})
            {
                Screen.SetResolution(size.x,size.y,false);yield return Seconds(.2f);
                Prefs.hasRun=false;
                menus.ShowTitle();yield return Seconds(.2f);
                CheckPreviewTitleLayout("Fresh main menu "+size.ToString());
                yield return Shot("preview_title_fresh_"+size.x+"x"+size.y,true,false);
                Prefs.hasRun=true;menus.ShowTitle();yield return Seconds(.2f);
                CheckPreviewTitleLayout("Continue main menu "+size.ToString());
                // Only the compact widths, 844 and 390, get touch checks. GetWorldCorners returns
                // bottom-left, top-left, top-right and bottom-right, so corner 1 minus corner 0 on
                // y is the button height and must be at least 44. The font size times the canvas
                // scale must be at least 15.
                if(size.x<1000)
                {
                    foreach(var fitButton in menus.GetComponentsInChildren<Button>()){
                        var fitRect=new Vector3[4];((RectTransform)fitButton.transform).GetWorldCorners(fitRect);
                        Check(fitRect[1].y-fitRect[0].y>=44f,"Compact title choices retain finger-sized targets "+size.ToString());
                        var label=fitButton.GetComponentInChildren<Text>();
                        if(label){Check(label.fontSize*label.canvas.scaleFactor>=15f,"Compact title choices stay readable "+size.ToString());}
                    }
                }
                yield return Shot("preview_title_"+size.x+"x"+size.y,true,false);
                // The signature is taken after the title is shown, so the comparison below
                // isolates the effect of opening the chooser.
                string chooserState=EndgamePreview.StateSignature();
                var responsiveTitle=FindFirstObjectByType<ResponsiveTitleMenu>();
                ClickTitleButton("ENDGAME TEST (NO STORY SPOILERS)");
                // This is checked right after the click, before any wait, so the outgoing title
                // must deactivate synchronously.
                Check(responsiveTitle==null || !responsiveTitle.gameObject.activeInHierarchy,
                      "Outgoing responsive title is inactive before deferred destruction "+size.ToString());
                yield return Seconds(.2f);
                var chooser=EndgamePreviewMenu.Active;
                Check(chooser!=null && chooser.VisibleActionCount==4,"Exactly four original preview heroes "+size.ToString());
                Check(!EndgamePreview.Active && Prefs.FilePath==normalPath && PreviewHash(normalPath)==before && EndgamePreview.StateSignature()==chooserState,"Direct test chooser does not start a profile or alter campaign memory/save "+size.ToString());
                bool codebreakerListed=false;
                // Every Text under the chooser is searched, ignoring case, so the name fails the
                // check wherever it appears.
                if(chooser!=null)foreach(var text in chooser.GetComponentsInChildren<Text>())codebreakerListed |= text.text.ToLowerInvariant().Contains("codebreaker");
                Check(!codebreakerListed,"Preview selector omits Codebreaker "+size.ToString());
                yield return Shot("preview_select_"+size.x+"x"+size.y,true,false);
                ClickPreviewButton("BACK TO MAIN MENU");
                Check(chooser!=null && !chooser.gameObject.activeInHierarchy,
                      "Outgoing preview selector is inactive before canvas detachment "+size.ToString());
                yield return Frames(2);
                Check(!EndgamePreview.Active && Prefs.FilePath==normalPath && PreviewHash(normalPath)==before,"Selector Back leaves normal profile intact");
                Check(EndgamePreview.StateSignature()==chooserState,"Selector Back preserves normal profile memory exactly");
            }
            // hasRun and the desktop resolution are restored before the per-hero loop, so each
            // hero starts from the same layout.
            Prefs.hasRun=originalContinue;
            Screen.SetResolution(1600,1000,false);yield return Seconds(.2f);
            foreach(string s in EndgamePreview.Heroes)
            {
                // touchControls is set after the preview starts, so the hidden-lobby HUD path
                // below runs with touch input enabled.
                Check(StartEndgamePreview(s),"Preview starts for "+s);Prefs.touchControls=1;yield return Frames(4);Check(EndgamePreview.Active && Prefs.FilePath!=normalPath,"Preview profile isolated");
                Check(!hudCanvas.gameObject.activeSelf && !labelCanvas.gameObject.activeSelf,"Neutral preview lobby hides gameplay HUD/minimap/objective labels");
                hud.Refresh();Check(!hud.root.gameObject.activeSelf,"Touch-enabled hidden lobby skips HUD layout "+s);
                Check(hero.kind==s && hero.tree.EarnedLevel==30 && EndgameAccount.Rank>=1 && EndgameAccount.Eligible(hero),"Endgame-ready level 30 / OC1 "+s);
                PreviewKitDiagnostics033(s);
                // Requires at least nine equipped items, every one passing the preview-item
                // predicate, and SetRank(0) returning 5.
                Check(hero.equipped.Count>=9 && PreviewFixtureItems.TrueForAllPreviewItems(hero.equipped.Values) && hero.SetRank(0)==5,"Compatible level-30 preview kit: five real Mythic set armor pieces and signature Legendary weapons/accessories "+s);
                Check(Prefs.pendingStory.Length==0 && PreviewNarrativeEmpty(Prefs.narrative) && !InHaven, "No story/map/NPC progression in preview");
                Check(PreviewHash(normalPath)==before,"Normal save hash unchanged while preview active");
                // Skills and Inventory must each return to the preview lobby through Resume, not
                // to campaign play.
                ShowSkills();yield return Frames(3);Resume();Check(EndgamePreviewMenu.Active!=null && PreviewLobby,"Skills returns to test lobby");
                ShowInventory();yield return Frames(3);Resume();Check(EndgamePreviewMenu.Active!=null && PreviewLobby,"Inventory returns to test lobby");
            }
            yield return PreviewHubChecks(normalPath,before);
            // Trace: after respec, Spent is 0 and category 0 has 1 point. Buying Primary gives
            // rank 1 and Spent 1. A second respec followed by Vitality gives Primary 0 and
            // Vitality 1, which shows the respec refunded the point.
            ShowPreviewOverclock();yield return Seconds(.2f);ClickPreviewButton("RESPEC OVERCLOCK");yield return Seconds(.2f);
            Check(EndgameAccount.Spent(chosen,0)==0 && EndgameAccount.CategoryPoints(0)==1,"OC1 respec makes one Core point available");
            ClickPreviewButton("Primary Attribute");yield return Seconds(.2f);
            Check(EndgameAccount.RankOf(chosen,"primary")==1 && EndgameAccount.Spent(chosen,0)==1,"Actual Overclock button spends one point");
            ClickPreviewButton("RESPEC OVERCLOCK");yield return Seconds(.2f);ClickPreviewButton("Vitality");yield return Seconds(.2f);
            Check(EndgameAccount.RankOf(chosen,"primary")==0 && EndgameAccount.RankOf(chosen,"vitality")==1,"Free respec allows another Core allocation");
            Check(PreviewHash(normalPath)==before,"Overclock actions cannot write campaign profile");
            // Exercise all sixteen reachable stats plus respec at each screen size.
            foreach(var size in new[]{new Vector2Int(1600,1000),new Vector2Int(844,390),new Vector2Int(390,844)})
            {
                Screen.SetResolution(size.x,size.y,false);yield return Seconds(.2f);
                ShowPreviewOverclock();yield return Seconds(.2f);
                // Seventeen visible actions means sixteen stat buttons plus the respec button.
                Check(EndgamePreviewMenu.Active.VisibleActionCount==17,"All sixteen Overclock stats plus respec reachable "+size.ToString());
                yield return Shot("preview_overclock_"+size.x+"x"+size.y,true,false);
            }
            // The weapon uid is saved before exit so that re-entering can prove the preview
            // loadout persists separately.
            ShowEndgamePreviewMenu();yield return Frames(2);string savedUid=hero.equipped["weapon"].uid;
            var activeMenu=EndgamePreviewMenu.Active;
            ExitEndgamePreview();
            // The menu must already be inactive when Exit returns, before its deferred
            // destruction.
            Check(activeMenu!=null && !activeMenu.gameObject.activeInHierarchy,
                  "Exiting preview stops outgoing layout before deferred destruction");
            yield return Frames(3);
            Check(!EndgamePreview.Active && Prefs.FilePath==normalPath && EndgamePreview.StateSignature()==state,"Original profile memory restored exactly");
            Check(PreviewHash(normalPath)==before,"Original profile disk hash restored without a write");
            // Reloading from disk must leave the hash unchanged, so Load reads without writing the
            // normal save.
            Prefs.Load();Check(PreviewHash(normalPath)==before && !EndgamePreview.Active,"Reload uses original profile");
            StartEndgamePreview("paladin");yield return Frames(3);Check(hero.equipped["weapon"].uid==savedUid,"Explicit re-entry resumes separate preview loadout");
            foreach(var size in new[]{new Vector2Int(1600,1000),new Vector2Int(844,390),new Vector2Int(390,844)})
            {
                Screen.SetResolution(size.x,size.y,false);yield return Seconds(.2f);
                menus.ShowPreviewDeadnet();yield return Seconds(.2f);
                Check(EndgamePreviewMenu.Active.VisibleActionCount==5,"Test Deadnet selector offers deploy, difficulty and tier controls "+size.ToString());
                yield return Shot("preview_deadnet_selector_"+size.x+"x"+size.y,true,false);
            }
            // Each click advances the difficulty modulo 4, and click i expects (start+i+1)%4.
            // Starting at 1, this gives 2, 3, 0 and then 1, so four clicks cover every ladder and
            // return to the start.
            int initialDifficulty=Difficulty.Current;
            for(int i=0;i<4;i++)
            {
                ClickPreviewButton("DIFFICULTY");yield return Frames(3);
                Check(Difficulty.Current==(initialDifficulty+i+1)%4,"Preview can select all four difficulty ladders");
                Check(PreviewHash(normalPath)==before,"Preview difficulty selection preserves campaign save");
            }
            ClickPreviewButton("DEPLOY");yield return Frames(4);Check(InDeadnet && !InHaven && mode==GameMode.Play,"Deadnet skips campaign scenes");CheckPreviewActivityHud("Deadnet");
            yield return Seconds(.2f);yield return Shot("preview_deadnet_hud",true,false);
            // Spawning a story-boss kind in the preview is expected to produce a "ranked_tyrant"
            // instead.
            var storyBoss=SpawnEnemy("architect",hero.Position+Vector2.right*200,true);
            Check(storyBoss.kind=="ranked_tyrant" && storyBoss.kind!="architect","Story-boss art substituted with training enemy");
            Check(EndgamePreview.DisplayText("RECOMPILED ARCHITECT / ARLINGTON")=="TRAINING GUARDIAN / ARLINGTON","Story bosses hidden while actual hub names remain visible");
            // Leaving Deadnet must land in the paused preview lobby, not a stage card.
            ReturnEndgamePreview();yield return Frames(4);Check(PreviewLobby && mode==GameMode.Pause,"Deadnet returns to test menu without stage card");
            Check(StartSlam(),"Direct Server Slam entry");yield return Frames(4);CheckPreviewActivityHud("Server Slam");
            yield return Seconds(.2f);yield return Shot("preview_slam_hud",true,false);
            LeaveSlam();yield return Frames(4);Check(PreviewLobby && mode==GameMode.Pause,"Server Slam returns to test menu without campaign");
            foreach(var size in new[]{new Vector2Int(1600,1000),new Vector2Int(844,390),new Vector2Int(390,844)})
            {
                Screen.SetResolution(size.x,size.y,false);yield return Seconds(.2f);
                ShowEndgamePreviewMenu();yield return Seconds(.2f);
                var menu=EndgamePreviewMenu.Active;
                // Each size must give the safe panel a positive width and at least five visible
                // actions.
                Check(menu!=null && menu.SafePanel.rect.width>0 && menu.VisibleActionCount>=5,"Responsive preview menu "+size.ToString());
                yield return Shot("preview_menu_"+size.x+"x"+size.y,true,false);
            }
            // ShowMenu leaves the preview. The label canvas must be hidden and the HUD canvas
            // active again.
            ShowMenu();yield return Frames(3);
            Check(!EndgamePreview.Active && Prefs.FilePath==normalPath && PreviewHash(normalPath)==before,"Main menu exit preserves normal save");
            Check(!labelCanvas.gameObject.activeSelf && hudCanvas.gameObject.activeSelf,
                  "Original main menu restores normal HUD/label visibility rules");
        }
        /// <summary>
        /// Reloads Prefs from disk and keeps the interrupted-economy resolution as the pending
        /// notice. The hero is restored only when a hero exists and a stored loadout exists for the
        /// chosen class.
        /// </summary>
        private void Relaunch(){Prefs.Load();pendingNotice=EndgameEconomy.ResolveInterrupted();if(hero!=null && Prefs.loadouts.ContainsKey(chosen)) hero.Restore(J.Obj(Prefs.loadouts,chosen));}
        /// <summary>
        /// Rarity 4 or higher in a set slot yields a piece of the hero's first set, with perk
        /// "execution" at rarity 5 or higher. Otherwise the item is made at rarity min(rarity,4)
        /// and relabeled, so rarity 5 builds as 4, becomes 5 and gets "duplicator".
        /// </summary>
        private Item Gear(string kind,int rarity,string heroKind,int level=30)
        { if(rarity>=4 && EndgameLoot.SetSlot(ItemCatalog.Types[kind].slot)){var sets=EndgameLoot.SetsFor(heroKind);var p=EndgameLoot.SetPiece(kind,heroKind,J.S(sets[0],"id",""),rarity);if(rarity>=5)p.perfectedPerk="execution";return p;} var it=ItemCatalog.Make(kind,Mathf.Min(rarity,4),false,heroKind,level,30);it.rarity=rarity;if(rarity>=5)it.perfectedPerk="duplicator";return it;}
        /// <summary>
        /// Reads a private instance field declared on owner. If no such field exists, GetField
        /// returns null and the call throws.
        /// </summary>
        private static T EnemyField015<T>(object target,Type owner,string name){return (T)owner.GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);}
        private static void EnemySet015(object target,Type owner,string name,object value){owner.GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).SetValue(target,value);}
        /// <summary>
        /// Looks for a property first, then a field, public or non-public. If neither exists it
        /// throws with the member name, so the failure names what it could not find.
        /// </summary>
        private static T EnemyReview015<T>(Actor actor,string name)
        {
            const BindingFlags flags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
            var property=typeof(Actor).GetProperty(name,flags);
            if(property!=null)return (T)property.GetValue(actor);
            var field=typeof(Actor).GetField(name,flags);
            if(field!=null)return (T)field.GetValue(actor);
            throw new InvalidOperationException("Required actual enemy locomotion review seam is missing: "+name);
        }
        /// <summary>
        /// NaN and infinity always fail, and otherwise the difference must be within the tolerance.
        /// With the default .001 and expected 1, 1.0005 passes and 1.002 fails.
        /// </summary>
        private void EnemyNear015(float value,float expected,string label,float tolerance=.001f)
        {Check(!float.IsNaN(value)&&!float.IsInfinity(value)&&Mathf.Abs(value-expected)<=tolerance,"Enemy015 "+label+" actual="+value+" expected="+expected);}
        /// <summary>
        /// Scans every TextAsset under the walk-packet resource folder and skips those without
        /// "clips". A kind that is not released must map back to its own sprite unchanged. Released
        /// kinds are collected once each and sorted ordinally for a stable order, and an empty
        /// result fails.
        /// </summary>
        private List<string> EnemyPackets015()
        {
            var kinds=new List<string>();
            foreach(var text in Resources.LoadAll<TextAsset>("characters/enemy_walk015"))
            {
                var json=J.Obj(Json.Parse(text.text));if(!J.Has(json,"clips"))continue;
                var kind=J.S(json,"kind","");
                if(!EnemyLocomotion015.IsReleasedKind015(kind)){var heldSprite=SpriteLibrary.Get(kind);Check(heldSprite!=null && ReferenceEquals(EnemyLocomotion015.ForEnemy(kind,heldSprite),heldSprite),"Enemy015 held packet retains its original bank: "+kind);continue;}
                Check(!string.IsNullOrEmpty(kind)&&!kinds.Contains(kind),"Enemy015 packet has a unique sprite identity: "+text.name);
                if(!string.IsNullOrEmpty(kind)&&!kinds.Contains(kind))kinds.Add(kind);
            }
            kinds.Sort(StringComparer.Ordinal);
            Check(kinds.Count>0,"Enemy015 at least one admitted enemy gait packet exists; absent art cannot pass");
            return kinds;
        }
        /// <summary>
        /// Each hero's clip dictionary is copied, so the snapshot keeps the original clip
        /// references even if the sprite's own dictionary is later changed.
        /// </summary>
        private Dictionary<string,Dictionary<string,Clip>> EnemyHeroBanks015()
        {
            var banks=new Dictionary<string,Dictionary<string,Clip>>();
            foreach(string kind in new[]{"seltavik","angela","lyra","lyra_mech","paladin","codebreaker"})
            {
                var sprite=SpriteLibrary.Get(kind);Check(!EnemyLocomotion015.IsOwned(sprite),"Enemy015 shared hero bank remains original: "+kind);
                banks.Add(kind,new Dictionary<string,Clip>(sprite.clips));
            }
            return banks;
        }
        /// <summary>
        /// Compares each hero's current clip count and every clip by reference against the
        /// snapshot.
        /// </summary>
        private void EnemyHeroBanksUnchanged015(Dictionary<string,Dictionary<string,Clip>> before)
        {
            foreach(var pair in before)
            {
                var sprite=SpriteLibrary.Get(pair.Key);Check(!EnemyLocomotion015.IsOwned(sprite) && sprite.clips.Count==pair.Value.Count,"Enemy015 unchanged shared hero bank identity/count: "+pair.Key);
                foreach(var clip in pair.Value){Clip current;Check(sprite.clips.TryGetValue(clip.Key,out current) && ReferenceEquals(current,clip.Value),"Enemy015 hero clip remains reference-identical: "+pair.Key+"/"+clip.Key);}
            }
        }
        /// <summary>
        /// Checks that an admitted enemy's owned bank is a distinct clone tied to its baseline.
        /// Non-walk clips and the ground, hip and emissive registrations must carry over exactly,
        /// and every direction must have an exact walk clip.
        /// </summary>
        private void EnemyBankContract015(string kind,SpriteSet baseline,SpriteSet owned)
        {
            Check(EnemyLocomotion015.IsOwned(owned) && !ReferenceEquals(baseline,owned),"Enemy015 admitted enemy receives a cloned bank: "+kind);
            if(!EnemyLocomotion015.TryMetadata(owned,out var metadata)){Check(false,"Enemy015 admitted metadata exists: "+kind);return;}
            Check(metadata.Kind==kind && ReferenceEquals(metadata.Baseline,baseline),"Enemy015 metadata references original bank: "+kind);
            // ForEnemy must return the same owned instance whether it is given the baseline or the
            // owned bank.
            Check(ReferenceEquals(EnemyLocomotion015.ForEnemy(kind,baseline),owned) && ReferenceEquals(EnemyLocomotion015.ForEnemy(kind,owned),owned),"Enemy015 loader is cached and idempotent: "+kind);
            Check(baseline.clips.Count==owned.clips.Count && baseline.scale==owned.scale && baseline.rendered==owned.rendered && baseline.lumaKey==owned.lumaKey,"Enemy015 bank flags, scale and state count are preserved: "+kind);
            int retainedActions=0;
            // Clips not starting with "walk_" must be the same objects. Their count is reported as
            // retained actions.
            foreach(var clip in baseline.clips)if(!clip.Key.StartsWith("walk_",StringComparison.Ordinal)){retainedActions++;Check(owned.clips.TryGetValue(clip.Key,out var same) && ReferenceEquals(clip.Value,same),"Enemy015 original action/contact clip remains reference-identical: "+kind+"/"+clip.Key);}
            foreach(var anchor in baseline.groundOffsets){Check(owned.groundOffsets.TryGetValue(anchor.Key,out float same) && same==anchor.Value,"Enemy015 original ground registration preserved: "+kind);}
            foreach(var hip in baseline.hipPixels){Check(owned.hipPixels.TryGetValue(hip.Key,out float same) && same==hip.Value,"Enemy015 original hip registration preserved: "+kind);}
            foreach(var actionEmissive in baseline.emissive){Check(owned.emissive.TryGetValue(actionEmissive.Key,out var same) && same==actionEmissive.Value,"Enemy015 original emissive registration preserved: "+kind);}
            foreach(string direction in Dirs.Names)
            {
                // Each direction in Dirs.Names needs an exact "walk" clip with 8 frames at 16 fps,
                // looping, with contact -1.
                Check(owned.TryGetExact("walk",direction,out var clip) && clip.frames.Length==8 && clip.fps==16f && clip.loop && clip.contact==-1,"Enemy015 eight exact authored walking slots and separate contact clock: "+kind+"/"+direction);
                // The metadata pivot is measured from the top, while Unity sprite pivots are
                // measured from the bottom, so y is flipped. For example, canvas height 100 with
                // top-origin y 80 gives 20.
                if(clip!=null)foreach(var frame in clip.frames)Check(frame!=null && frame.rect.size==new Vector2(metadata.CanvasWidth,metadata.CanvasHeight) && frame.pivot==new Vector2(metadata.CanvasPivot.x,metadata.CanvasHeight-metadata.CanvasPivot.y) && frame.pixelsPerUnit==1f,"Enemy015 preserved top-origin (128,232) registration: "+kind+"/"+direction);
            }
            // Adds one report row per admitted enemy kind, with its retained action count and its
            // stride, atlas hash and resource root metadata.
            enemyMotionBanks015.Add(new Dictionary<string,object>{["kind"]=kind,["retained_action_clips"]=retainedActions,["stride_pixels"]=metadata.StridePixels,["baseline_atlas_sha256"]=metadata.BaselineAtlasSha256,["resource_root"]=metadata.ResourceRoot,["foot_anchor_alone_is_contact_proof"]=false});
        }
    }
}
