/*
 * Snapshots every mutable static field of Prefs when constructed and writes them all back on
 * Dispose, so code run inside a using block can change preferences freely. A journal type found by
 * name through reflection has its diagnostics captured and restored alongside, when that type and
 * its methods exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SeltaVik {
    internal sealed class PrefsTestScope001 : IDisposable {
        private readonly Dictionary<FieldInfo, object> fields = new Dictionary<FieldInfo, object>();
        private readonly object journal;
        private readonly MethodInfo restoreJournal;
        public PrefsTestScope001() {
            foreach (FieldInfo f in typeof(Prefs).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                // Constants and readonly fields are left out; a HashSet is rebuilt as a new set
                // and dictionaries or lists pass through Json.Clone, so later in-place edits to
                // the live collections do not reach the snapshot.
                if (!f.IsLiteral && !f.IsInitOnly) {
                    object value = f.GetValue(null);
                    if (value is HashSet<string> set) value = new HashSet<string>(set);
                    else if (value is Dictionary<string, object> || value is List<object>) value = Json.Clone(value);
                    fields[f] = value;
                }
            }
            // If the type is absent, both journal and restoreJournal stay null and Dispose skips
            // the journal step.
            Type committa = typeof(Prefs).Assembly.GetType("SeltaVik.CampaignCommitmentJournal001");
            journal = committa?.GetMethod("CaptureDiagnostics")?.Invoke(null, null);
            restoreJournal = committa?.GetMethod("RestoreDiagnostics");
        }
        public static void FreshProgression() {
            Prefs.campaignProgression = new Dictionary<string, object>();
            Prefs.loadouts = new Dictionary<string, object>();
            Prefs.endgame = new Dictionary<string, object>();
            Prefs.gateway = new Dictionary<string, object>();
            bool off = false;
            Prefs.infernoUnlocked = off;
            Prefs.overclockUnlocked = off;
            Prefs.campaignComplete = off;
            Prefs.fullCampaignCompleted = off;
            Prefs.hasRun = off;
            Prefs.loadedVersion = 4;
            Prefs.difficulty = 1;
        }
        public void Dispose() {
            foreach (KeyValuePair<FieldInfo, object> item in fields) {
                item.Key.SetValue(null, item.Value);
            }
            restoreJournal?.Invoke(null, new[] { journal });
        }
    }
}
