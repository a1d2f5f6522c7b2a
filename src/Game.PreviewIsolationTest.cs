/*
 * Runs an isolated endgame-preview fixture as a coroutine, then quits the application with an exit
 * code of 1 if any check failed and 0 otherwise. PreviewTest returns a hand-written iterator, ms,
 * whose first MoveNext saves Prefs, the preview's static paths, the random state and several Game
 * fields. It then points Prefs at a throwaway fixture file and obtains the fixture's inner
 * enumerator. Later MoveNext calls pump that enumerator through PreviewPump033 and yield each item
 * outward. When pumping ends or setup fails, ehd restores everything and final checks compare the
 * restored state and the save families against the saved copies.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SeltaVik {
    public partial class Game : MonoBehaviour {
        /// <summary>
        /// Starts in state 0 so the first MoveNext performs setup; egm must be assigned before
        /// iteration begins, because setup reads Game fields through it.
        /// </summary>
        IEnumerator PreviewTest() {
            return new ms(0) {
                egm = this
            };
        }

        private sealed class ba {
            public Game bcg;

            public int exceptions033;

            /// <summary>
            /// Subscribed to Application.logMessageReceived for the fixture's lifetime; only
            /// LogType.Exception entries are counted, and the final check requires the count to be
            /// zero.
            /// </summary>
            internal void bch(string condition, string stackTrace, LogType type) {
                if (type == LogType.Exception) {
                    exceptions033++;
                }
            }

            /// <summary>
            /// Passed to PreviewPump033 as its error callback; it records a failed check and logs
            /// the full exception text.
            /// </summary>
            internal void bci(Exception error) {
                bcg.Check(false, $"033 fixture exception: {error.Message}");
                bcg.Log($"PREVIEW_EXCEPTION033 {error}");
            }
        }

        private sealed partial class ms : IEnumerator<object>, IEnumerator, IDisposable {
            /// <summary>
            /// Iterator state: 0 before setup, -3 while a restore is owed but no pump step is
            /// active, -4 during a pump step, 1 after yielding, and -1 once restored or finished.
            /// </summary>
            private int egk;

            private object egl;

            public Game egm;

            private ba egn;

            /// <summary>
            /// Source families captured at setup; at the end they are compared with a fresh capture
            /// by their JSON text.
            /// </summary>
            private Dictionary<string, object> ego;

            private string egp;

            private string egq;

            /// <summary>
            /// Becomes true only after the private fixture save succeeded; ehd exits the preview
            /// and clears the level only when it is set.
            /// </summary>
            private bool egr;

            private PrefsTestScope001 egs;

            private UnityEngine.Random.State egt;

            private bool egu;

            private bool egv;

            private float egw;

            private string egx;

            private int egy;

            private int egz;

            /// <summary>
            /// Original values of the preview's static path backing fields, written back by ehd.
            /// </summary>
            private Dictionary<System.Reflection.FieldInfo, object> eha;

            private Application.LogCallback ehb;

            /// <summary>
            /// Pump enumerator wrapping the fixture; null when setup failed or pumping has ended.
            /// </summary>
            private IEnumerator ehc;

            [DebuggerHidden]
            public ms(int a) {
                this.egk = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose() {
                int a = this.egk;
                // State -3 owes the restore in ehd; -4 and 1 are inside the pump and also owe ehe
                // first.
                if (a != -4 && a != -3 && a != 1) {
                    return;
                }
                // The outer finally makes ehd run even if disposing the pump throws.
                try {
                    if (a == -4 || a == 1) {
                        try {
                        }
                        finally {
                            this.ehe();
                        }
                    }
                }
                finally {
                    this.ehd();
                }
            }

            /// <summary>
            /// Case 0 performs setup and the first pump step, and case 1 resumes pumping. Once
            /// pumping ends, control falls through to restore and the final checks, which quit the
            /// application.
            /// </summary>
            bool IEnumerator.MoveNext() {
                bool finished = false;
                try {
                    bool pumping;
                    switch (egk) {
                        case 0: {
                            // Held at -1 until the log hook is attached, so an escaping exception
                            // before then makes Dispose do nothing.
                            egk = -1;
                            egn = new ba {
                                bcg = egm
                            };
                            ego = null;
                            egp = Prefs.FilePath;
                            egq = EndgamePreview.StateSignature();
                            egr = false;
                            egs = null;
                            // Each value saved here is put back by ehd, whatever happens in setup
                            // or pumping.
                            egt = UnityEngine.Random.state;
                            egu = egm.saveDirty;
                            egv = egm.automated;
                            egw = egm.saveTimer;
                            egx = egm.chosen;
                            egy = egm.stage;
                            egz = egm.encounter;
                            eha = new Dictionary<System.Reflection.FieldInfo, object>();
                            egn.exceptions033 = 0;
                            ehb = egn.bch;
                            Application.logMessageReceived += ehb;
                            // From here a restore is owed, so an exception escaping MoveNext makes
                            // Dispose call ehd.
                            egk = -3;
                            IEnumerator d = null;
                            try {
                                // Captured first so the final byte comparison has a baseline; if
                                // this throws, ego stays null and that comparison fails.
                                ego = Game.PreviewSourceFamilies033();
                                if (EndgamePreview.Active) {
                                    throw new InvalidOperationException("033 refuses an already active owned preview");
                                }
                                egs = new PrefsTestScope001();
                                // These are the backing fields of the static OriginalPath and
                                // ProfilePath auto-properties; a missing field aborts setup, and
                                // any values already saved are still restored.
                                string[] r = new string[] {
                                    "OriginalPath",
                                    "ProfilePath"
                                };
                                string[] g = r;
                                for (int m = 0; m < g.Length; m++) {
                                    string i = g[m];
                                    System.Reflection.FieldInfo k = typeof(EndgamePreview).GetField(
                                        $"<{i}>k__BackingField",
                                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                                    if (k == null) {
                                        throw new InvalidOperationException("033 preview path snapshot field missing");
                                    }
                                    eha[k] = k.GetValue(null);
                                }
                                string e = Path.Combine(Path.GetFullPath(egm.OutDir()), "fixtures");
                                Directory.CreateDirectory(e);
                                // A GUID in "N" format gives each run a fresh file, named
                                // preview033_ followed by 32 hex digits.
                                string f = Path.Combine(e, $"preview033_{Guid.NewGuid():N}.json");
                                Game.PreviewCreateOld033(f, Game.PreviewOriginalJson033());
                                // Prefs is redirected to the fixture file, reset to fresh
                                // progression, loaded and saved once, so the fixture starts from a
                                // known private save.
                                Prefs.UseFile(f);
                                PrefsTestScope001.FreshProgression();
                                Prefs.Load();
                                Prefs.Save(false);
                                if (!Prefs.LastSaveSucceeded) {
                                    throw new InvalidOperationException("033 private initial save failed");
                                }
                                egr = true;
                                egm.automated = true;
                                egm.Check(!File.Exists(Path.Combine(e, $"{Path.GetFileNameWithoutExtension(f)}_endgame_preview.json")),
                                    "033 starts with a genuinely absent private preview sibling");
                                egm.Log($"PREVIEW_ISOLATION033 {f} fixed_seeded_fixture=1 earned_progress_claim=0 shared_preview_opened=0");
                                d = egm.PreviewAllMechanisms033(e);
                            }
                            catch (Exception ex) {
                                egm.Check(false, $"033 setup exception: {ex.Message}");
                                egm.Log($"PREVIEW_EXCEPTION033 {ex}");
                            }
                            pumping = d != null;
                            if (pumping) {
                                ehc = Game.PreviewPump033(d, egn.bci);
                                egk = -4;
                            }
                            break;
                        }
                        // Resuming after a yield: the state returns to -4 for the duration of the
                        // next pump step.
                        case 1:
                            egk = -4;
                            pumping = true;
                            break;
                        // Every other state has either finished or already restored, so iteration
                        // simply ends.
                        default:
                            finished = true;
                            return false;
                    }
                    if (pumping) {
                        bool n = false;
                        object o = null;
                        try {
                            // An exception from a pump step is recorded and treated like the end
                            // of pumping, so the restore still runs.
                            n = ehc.MoveNext();
                            if (n) {
                                o = ehc.Current;
                            }
                        }
                        catch (Exception ex2) {
                            egm.Check(false, $"033 pump exception: {ex2.Message}");
                            egm.Log($"PREVIEW_EXCEPTION033 {ex2}");
                        }
                        if (n) {
                            egl = o;
                            egk = 1;
                            finished = true;
                            return true;
                        }
                        // ehe sets state -3 and disposes the pump; ehd then moves the state to -1.
                        ehe();
                        ehc = null;
                    }
                    // Restoring before the checks means they compare the restored state against
                    // the values saved at setup.
                    ehd();
                    egm.Check(!EndgamePreview.Active && Prefs.FilePath == egp
                        && EndgamePreview.StateSignature() == egq,
                        "033 complete Prefs memory/path restored after the whole fixture");
                    try {
                        // Serialising both captures with Json.Write compares them as text, so any
                        // difference in content or order fails the check.
                        egm.Check(ego != null && Json.Write(Game.PreviewSourceFamilies033()) == Json.Write(ego),
                            "033 real/test save families remain byte-exact for all owned modes and historical previews, including journals/backups");
                    }
                    catch (Exception ex3) {
                        egm.Check(false, $"033 protected-family verification exception: {ex3.Message}");
                    }
                    egm.Check(egn.exceptions033 == 0, "Touch-enabled preview transitions report no managed exceptions");
                    egm.Log(egm.failures != 0 ? $"ENDGAME_PREVIEW_TEST_FAIL failures={egm.failures}" : "ENDGAME_PREVIEW_TEST_PASS");
                    egm.log?.Close();
                    // The process exit code reports the outcome: 1 when any check failed, 0
                    // otherwise.
                    Application.Quit((egm.failures != 0) ? 1 : 0);
                    finished = true;
                    return false;
                }
                finally {
                    // finished stays false only when an exception escapes, and Dispose then
                    // performs whatever restore is still owed.
                    if (!finished) {
                        ((IDisposable) this).Dispose();
                    }
                }
            }

            private void ehd() {
                // Setting -1 first means a later Dispose sees nothing owed and does not restore
                // twice.
                egk = -1;
                Game a = egm;

                try {
                    if (egr && EndgamePreview.Active) {
                        a.ExitEndgamePreview();
                    }
                }
                catch (Exception ex) {
                    a.Check(false, $"033 exit exception: {ex.Message}");
                }
                finally {
                    // Nested finally blocks ensure each restore stage runs even if an earlier
                    // stage throws.
                    try {
                        if (egr) {
                            a.mode = GameMode.Menu;
                            a.ClearLevel();
                        }
                    }
                    catch (Exception ex) {
                        a.Check(false, $"033 level cleanup exception: {ex.Message}");
                    }
                    finally {
                        a.hero = null;
                        try {
                            try {
                                // egs is null if setup failed before the Prefs scope was created.
                                egs?.Dispose();
                            }
                            finally {
                                // The path fields are restored even if disposing the Prefs scope
                                // throws; eha is empty if setup failed before the reflection loop.
                                foreach (KeyValuePair<System.Reflection.FieldInfo, object> entry in eha) {
                                    entry.Key.SetValue(null, entry.Value);
                                }
                            }
                        }
                        catch (Exception ex) {
                            a.Check(false, $"033 Prefs/path restore exception: {ex.Message}");
                        }
                        UnityEngine.Random.state = egt;
                        a.saveDirty = egu;
                        a.saveTimer = egw;
                        a.automated = egv;
                        a.mode = GameMode.Menu;
                        a.hero = null;
                        a.chosen = egx;
                        a.stage = egy;
                        a.encounter = egz;
                        // Unsubscribing last keeps exceptions logged during cleanup counted toward
                        // the final check.
                        Application.logMessageReceived -= ehb;
                    }
                }
            }

            /// <summary>
            /// Moves the state to -3 before disposing the pump, so the following ehd call still
            /// owes and performs the restore.
            /// </summary>
            private void ehe() {
                egk = -3;
                (ehc as IDisposable)?.Dispose();
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get {
                    return egl;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() {
                // The iterator cannot restart, because setup changes shared Game and Prefs state.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get {
                    return egl;
                }
            }
        }
    }
}
