#define PC_GAMING
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.LowLevel;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace SeltaVik
{
    internal static class NativeEarnedRestart019
    {
        internal const string Prefix = "--ngplus-earned-";
        internal static Dictionary<string, object> Proof, Raw;
        internal static Dictionary<string, string> Family;
        internal static string FilePath, OutputPath;
        internal static bool Requested(string[] args) { return Array.Exists(args, a => a.StartsWith(Prefix, StringComparison.Ordinal)); }
        internal static string Hash(string path) { using (var h = SHA256.Create()) using (var s = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
        static void Require(bool condition, string reason) { if (!condition) throw new InvalidDataException(reason); }
        internal static bool Equal(object a, object b)
        {
            var ad = a as Dictionary<string,object>; var bd = b as Dictionary<string,object>;
            if (ad != null && bd != null) { if (ad.Count != bd.Count) return false; foreach (var p in ad) { object x; if (!bd.TryGetValue(p.Key, out x) || !Equal(p.Value, x)) return false; } return true; }
            var al = a as List<object>; var bl = b as List<object>;
            if (al != null && bl != null) { if (al.Count != bl.Count) return false; for (int i=0;i<al.Count;i++) if (!Equal(al[i], bl[i])) return false; return true; }
            return object.Equals(a, b);
        }
        internal static string Canonical(string path) { return Path.GetFullPath(path); }
        internal static bool SamePath(string a, string b) { return string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase); }
        static void NoLink(string path, string root)
        {
            var p = Canonical(path); var r = Canonical(root);
            Require(p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || SamePath(p, r), "outside private Media root");
            for(;;) { Require(File.Exists(p) || Directory.Exists(p), "missing path component"); Require((File.GetAttributes(p) & FileAttributes.ReparsePoint) == 0, "private path is a link"); if (SamePath(p, r)) break; p = Path.GetDirectoryName(p); }
        }
        static Dictionary<string,object> Read(string path, int maxBytes)
        {
            Require(new FileInfo(path).Length <= maxBytes, "bounded JSON exceeded"); var text = File.ReadAllText(path);
            Require(CampaignCommitmentJournal001.IsCompleteJson(text), "incomplete JSON"); var d = Json.Parse(text) as Dictionary<string,object>; Require(d != null, "JSON root must be an object"); return d;
        }
        internal static Dictionary<string,string> Scan(string file)
        {
            var d = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"))
            {
                Require((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "linked family member");
                d[Path.GetFileName(path)] = Hash(path);
            }
            return d;
        }
        internal static bool Validate(string[] args, string mediaRoot, string assemblyPath, out string reason)
        {
            Raw = null; Proof = null; Family = null; OutputPath = null; FilePath = null;
            try
            {
                var a = new Dictionary<string,string>(); var allowed = new[]{"--out","--diagnostic-source","--ngplus-earned-file019","--ngplus-earned-proof019","--ngplus-earned-proof-sha019"};
                var set = new HashSet<string>(allowed); int seen = 0; for(int i=0;i<args.Length;i++){ var s=args[i]; if(s=="--ngplus-earned-resume019"){seen++;} else if(s.StartsWith("--",StringComparison.Ordinal)){ Require(set.Contains(s) && !a.ContainsKey(s) && i+1<args.Length && !args[i+1].StartsWith("-",StringComparison.Ordinal),"unknown, repeated or incomplete selector"); a[s]=args[++i]; }}
                Require(seen==1 && a.Count==allowed.Length, "exact restart arguments required");
                Require(Regex.IsMatch(a["--diagnostic-source"], "^[0-9a-f]{40}$") && Regex.IsMatch(a["--ngplus-earned-proof-sha019"], "^[0-9a-f]{64}$"), "invalid source/proof hash");
                var root = Canonical(mediaRoot); var file = Canonical(a["--ngplus-earned-file019"]); var output = Canonical(a["--out"]); var proof = Canonical(a["--ngplus-earned-proof019"]);
                Require(Path.IsPathRooted(a["--ngplus-earned-file019"]) && Path.IsPathRooted(a["--out"]) && Path.IsPathRooted(a["--ngplus-earned-proof019"]), "absolute private paths required");
                var m = Regex.Match(file.Substring(root.Length).Replace('\\','/'), "^/[A-Za-z0-9_-]+/case/fixtures/combat002_inferno_(seltavik|paladin|codebreaker|lyra|angela)_([0-9a-f]{32})\\.json$");
                Require(file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && m.Success && m.Groups[2].Value != new string('0',32), "not an existing earned private UUID");
                var hero = m.Groups[1].Value; var caseDir = Path.GetDirectoryName(Path.GetDirectoryName(file));
                Require(Regex.IsMatch(output.Substring(root.Length).Replace('\\','/'), "^/[A-Za-z0-9_-]+/case$") && !SamePath(output, caseDir), "fresh separate restart output required");
                Require(SamePath(Path.GetDirectoryName(proof), Path.Combine(caseDir,"proofs")) && Regex.IsMatch(Path.GetFileName(proof),"^earned_restart019_[0-9a-f]{32}\\.json$"), "proof must belong to source case");
                NoLink(file,root); NoLink(output,root); NoLink(proof,root); NoLink(assemblyPath,Path.GetDirectoryName(assemblyPath));
                Require(!File.Exists(Path.Combine(output,"earned_restart_report019.json")), "preserve previous restart result");
                Require(Hash(proof)==a["--ngplus-earned-proof-sha019"], "proof bytes changed");
                var pr=Read(proof,8*1024*1024);
                Require(J.S(pr,"schema","")=="fennoria.earned.restart019.v1" && SamePath(J.S(pr,"private_file",""),file) && J.S(pr,"hero","")==hero, "proof namespace/owner mismatch");
                Require(J.S(pr,"source","")==a["--diagnostic-source"] && J.S(pr,"assembly_sha256","")==Hash(assemblyPath), "source/DLL differ from origin process");
                var report=Path.Combine(caseDir,"ngplus_combat_report.json"); var receipt=Path.Combine(Path.GetDirectoryName(caseDir),"run_receipt.json"); var eventLog=Path.Combine(caseDir,"combat_events.jsonl");
                NoLink(report,root); NoLink(receipt,root); NoLink(eventLog,root);
                Require(Hash(report)==J.S(pr,"report_sha256","") && Hash(receipt)==J.S(pr,"run_receipt_sha256","") && Hash(eventLog)==J.S(pr,"events_sha256",""), "origin receipts changed");
                var rec=Read(receipt,1024*1024); var report011=Read(report,32*1024*1024);
                Require(J.S(rec,"fixture","")=="--ngplus-combat-capture" && J.I(rec,"exit",-1)==0 && !J.B(rec,"timed_out",false) && J.S(rec,"source","")==J.S(pr,"source","") && J.S(rec,"assembly_sha256","")==J.S(pr,"assembly_sha256",""), "origin is not a closed matching earned process");
                Require(J.I(rec,"process_pid",0)>0 && J.I(rec,"process_pid",0)==J.I(pr,"origin_process_pid",0) && J.S(rec,"launch_id","")==J.S(pr,"origin_launch_id","") && Regex.IsMatch(J.S(rec,"launch_id",""),"^[0-9a-f]{32}$"), "origin process identity absent/mismatched");
                var oStart=DateTime.Parse(J.S(rec,"process_start_utc",""),null,DateTimeStyles.RoundtripKind); var oEnd=DateTime.Parse(J.S(rec,"process_end_utc",""),null,DateTimeStyles.RoundtripKind); using(var current=Process.GetCurrentProcess()) Require(oStart.Kind==DateTimeKind.Utc && oEnd.Kind==DateTimeKind.Utc && oEnd>=oStart && oEnd<current.StartTime.ToUniversalTime() && current.Id!=J.I(rec,"process_pid",0), "origin must exit before a distinct new process");
                Require(J.S(report011,"result","")=="COMPLETE_REQUESTED_CHAPTERS" && J.S(report011,"reason","")=="actual_portals_and_committed_production_ledger" && J.I(report011,"failures",-1)==0 && J.S(report011,"mode","")=="inferno" && J.S(report011,"hero","")==hero && SamePath(J.S(report011,"fixture_save",""),file) && J.S(report011,"assembly_sha256","")==J.S(pr,"assembly_sha256",""), "origin did not complete the earned request");
                int chapters=J.I(report011,"requested_chapters",0); Require(chapters>=2 && chapters<=6 && J.I(report011,"production_portal_entries",0)==chapters && J.I(pr,"earned_chapters",0)==chapters, "genuine requested portal count mismatch");
                int portalEvents=0; Require(new FileInfo(eventLog).Length <= 32*1024*1024, "bounded events exceeded");
                foreach(var line in File.ReadLines(eventLog)) { Require(CampaignCommitmentJournal001.IsCompleteJson(line), "incomplete event JSON"); if(J.S(J.Obj(Json.Parse(line)),"name","")=="production_portal_entry") portalEvents++; }
                Require(portalEvents==chapters, "portal event count mismatch");
                var load=J.Obj(report011,"optional_actual_earned_Load017"); var echo=J.Obj(report011,"optional_echo_roster_study"); var flags=J.Arr(report011,"flags");
                Require(flags.Contains("--ngplus-echo-hero-study") && flags.Contains("--ngplus-echo-earned-load017") && !flags.Contains("--ngplus-echo-study"), "exact real earned study flags required");
                Require(J.B(load,"requested",false) && J.B(load,"actual_milestone_Load_completed",false) && J.B(echo,"requested",false) && J.B(echo,"entered_through_production_confirmation",false) && J.B(echo,"ready_after_actual_first_portal_unlock_saved_ui",false), "earned entry/milestone Load provenance missing");
                var phase=J.S(pr,"phase",""); Require(phase=="milestone" || phase=="after_reward", "unknown restart phase");
                Dictionary<string,object> obs=null; foreach(var o in J.Arr(load,"observations")){ var d=J.Obj(o); if(J.S(d,"phase","")==phase){ Require(obs==null,"ambiguous earned phase"); obs=d; }}
                Require(obs!=null && J.S(obs,"status","")=="PASS_ACTUAL_NATIVE_LOAD_AND_RECONSTRUCTION" && J.B(obs,"actual_Prefs_Load_called",false) && !J.B(obs,"process_restart",false) && SamePath(J.S(obs,"private_uuid_file",""),file), "actual earned Load row missing");
                Require(Equal(J.Get(pr,"reference_configuration"), J.Get(J.Obj(obs,"before"),"configuration")), "configuration reference differs from actual earned row");
                var family=Scan(file); var refFamily=J.Obj(pr,"family"); Require(family.Count==refFamily.Count && family.ContainsKey(Path.GetFileName(file)+".inferno-commitments.json"), "complete sealed private family required");
                foreach(var p in family){ Require(p.Value==J.S(refFamily,p.Key,""),"private family bytes changed"); Require(!p.Key.EndsWith(".tmp",StringComparison.Ordinal) && !p.Key.Contains(".pending"),"restart acceptance requires a clean nonpending family"); }
                Require(Hash(file)==J.S(report011,"fixture_save_sha256","") && Hash(file)==J.S(pr,"primary_sha256",""), "origin primary bytes changed");
                var raw=Read(file,16*1024*1024); var progress=J.Obj(J.Obj(J.Obj(raw,"campaign_progression"),"heroes"),hero);
                Require(J.I(raw,"save_version",0)==4 && J.S(raw,"class","")==hero && J.B(raw,"has_run",false) && J.I(raw,"difficulty",0)==3 && J.S(J.Obj(raw,"campaign_progression"),"schema","")=="fennoria.campaign.v1", "not a current own Inferno save");
                var auth=J.Obj(progress,"commit_authorization"); Require(J.B(progress,"original_complete",false) && J.B(progress,"inferno_committed",false) && Regex.IsMatch(J.S(progress,"commit_id",""),"^[0-9a-f]{32}$") && J.S(auth,"authorized_action","")=="begin_inferno_after_own_original_clear" && J.S(auth,"hero","")==hero && J.S(auth,"commit_id","")==J.S(progress,"commit_id",""), "new own commitment authorization required");
                for(int i=0;i<chapters;i++) Require(J.B(J.Obj(progress,"claims"),"inferno-chapter:"+i,false),"missing saved own chapter claim");
                Require(J.Arr(progress,"inferno_chapters").Count==chapters && J.S(progress,"equipped_echo","").Length>0 && J.Arr(progress,"echoes").Contains(J.S(progress,"equipped_echo","")), "own earned Echo proof absent");
                for(int i=0;i<chapters;i++) Require(J.I(J.Arr(progress,"inferno_chapters")[i],-1)==i, "saved chapters must be exact ordered own claims");
                var loadout=J.Obj(J.Obj(raw,"loadout"),hero); Require(loadout.Count>0,"selected build absent"); Require(Equal(J.Get(loadout,"tree"),J.Get(J.Obj(J.Obj(obs,"before"),"hero_snapshot"),"tree")),"saved tree changed after actual reference configuration");
                if(phase=="after_reward"){
                    Require(chapters==6 && J.B(load,"actual_after_reward_Load_completed",false) && J.B(echo,"optional_all_six_reward_ui_completed",false) && J.B(progress,"inferno_complete",false) && J.S(progress,"state","")=="inferno_endgame" && !J.B(progress,"first_reward_pending",false) && J.B(J.Obj(raw,"gateway"),"hub_active",false),"genuine completed safehouse reward checkpoint required");
                    var reward=J.S(progress,"first_reward_item_uid",""); int inboxCount=0; foreach(var ib in J.Arr(J.Obj(raw,"endgame"),"inbox")) if(J.S(J.Obj(ib),"uid","")==reward)inboxCount++; Require(reward.Length>0 && inboxCount==1 && J.S(pr,"reward_uid","")==reward && J.S(pr,"reward_kind","").Length>0 && J.S(pr,"reward_set","").Length>0,"exact one saved selected reward UID required");
                    Dictionary<string,object> txn=null; foreach(var t in J.Arr(echo,"transactions")) if(J.S(J.Obj(t),"type","")=="actual_all_six_clear_then_reward_and_endgame_ui"){Require(txn==null,"ambiguous reward transaction"); txn=J.Obj(t);} Require(txn!=null && J.B(txn,"vault_uid_verified_in_primary",false) && J.B(txn,"actual_endgame_entry",false) && J.S(txn,"reward_uid","")==reward && J.S(txn,"selected_actual_item_kind","")==J.S(pr,"reward_kind","") && J.S(txn,"selected_actual_set_id","")==J.S(pr,"reward_set",""),"reward reference differs from genuine selected transaction");
                }
                Proof=pr; Raw=raw; Family=family; FilePath=file; OutputPath=output; reason=""; return true;
            } catch(Exception e) { reason=e.GetType().Name+": "+e.Message; return false; }
        }
    }

#if PC_GAMING
    /// KEY/MOUSE SETTINGS: scheme WASD/KEYBOARD or POINT&CLICK; keys/buttons; rebinding.
    public static class PcBindings
    {
        public static readonly Act[] Actions = {Act.MoveUp,Act.MoveDown,Act.MoveLeft,Act.MoveRight,Act.Attack,Act.ForceAttack,Act.Core,Act.Skill1,Act.Skill2,Act.Skill3,Act.Skill4,Act.Ultimate,Act.Dash,Act.Interact,Act.Potion,Act.Inventory,Act.SkillTree,Act.LootLabels,Act.Pause,Act.Map};
        static readonly Act[] pointClickActions = {Act.Attack,Act.ForceAttack,Act.Core,Act.Skill1,Act.Skill2,Act.Skill3,Act.Skill4,Act.Ultimate,Act.Dash,Act.Interact,Act.Potion,Act.Inventory,Act.SkillTree,Act.LootLabels,Act.Pause,Act.Map};
        public static bool Capturing;

        public static Act[] ActiveActions { get { return Prefs.clickToMove ? pointClickActions : Actions; } }
        public static bool IsMovement(Act action) { return action == Act.MoveUp || action == Act.MoveDown || action == Act.MoveLeft || action == Act.MoveRight; }
        public static string SchemeName { get { return Prefs.clickToMove ? "POINT & CLICK" : "WASD / KEYBOARD"; } }
        public static string BindingText(Act action)
        {
            var primary = Get(action, false); var alt = Get(action, true);
            return string.IsNullOrEmpty(primary) ? Display(alt) : Display(primary) + (string.IsNullOrEmpty(alt) ? "" : " / " + Display(alt));
        }
        public static string MovementHelp
        {
            get
            {
                return Prefs.clickToMove ? BindingText(Act.Attack) + " ground: move; enemy: attack; loot: use. Keyboard movement is off."
                                         : "Move up / down / left / right: " + BindingText(Act.MoveUp) + " • " + BindingText(Act.MoveDown)
                                           + " • " + BindingText(Act.MoveLeft) + " • " + BindingText(Act.MoveRight) + ". Mouse aims.";
            }
        }

        static string ProfileKey(bool pointClick) { return pointClick ? "point_click" : "wasd"; }
        static string Default(Act action, bool alternate)
        {
            if (alternate) return action == Act.Core ? "Key:E" : action == Act.LootLabels ? "Key:RightAlt" : "";
            switch (action)
            {
                case Act.MoveUp: return "Key:W"; case Act.MoveDown: return "Key:S"; case Act.MoveLeft: return "Key:A"; case Act.MoveRight: return "Key:D";
                case Act.Attack: return "Mouse:Left"; case Act.ForceAttack: return "Key:LeftShift"; case Act.Core: return "Mouse:Right";
                case Act.Skill1: return "Key:Digit1"; case Act.Skill2: return "Key:Digit2"; case Act.Skill3: return "Key:Digit3"; case Act.Skill4: return "Key:Digit4";
                case Act.Ultimate: return "Key:R"; case Act.Dash: return "Key:Space"; case Act.Interact: return "Key:F"; case Act.Potion: return "Key:Q";
                case Act.Inventory: return "Key:I"; case Act.SkillTree: return "Key:K"; case Act.Map: return "Key:M"; case Act.LootLabels: return "Key:LeftAlt"; case Act.Pause: return "Key:Escape"; }
            return "";
        }
        public static bool Valid(string binding)
        {
            if (binding == "") return true; if (binding == null) return false;
            if (binding.StartsWith("Key:")) { Key key; return Enum.TryParse(binding.Substring(4), out key) && key != Key.None && Enum.IsDefined(typeof(Key), key); }
            return binding == "Mouse:Left" || binding == "Mouse:Right" || binding == "Mouse:Middle" || binding == "Mouse:Forward" || binding == "Mouse:Back";
        }
        public static string Get(Act action, bool alternate = false, bool? pointClick = null)
        {
            var profiles = Prefs.pcBindings; object profileObject;
            var profile = J.Obj(profiles, ProfileKey(pointClick ?? Prefs.clickToMove)); string key = action.ToString() + (alternate ? "_alt" : "");
            if (profile.TryGetValue(key, out profileObject) && profileObject is string)
            {
                string value = (string)profileObject;
                return Valid(value) ? value : Default(action, alternate);
            }
            return Default(action, alternate);
        }
        public static string Label(Act action, bool alternate = false) { return Display(Get(action, alternate)); }
        public static string Display(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return "—";
            if (binding.StartsWith("Mouse:")) { switch (binding.Substring(6)) { case "Left": return "LMB"; case "Right": return "RMB"; case "Middle": return "MMB"; case "Forward": return "Mouse 5"; default: return "Mouse 4"; } }
            return binding.Substring(4).Replace("Digit", "").Replace("Left", "L ").Replace("Right", "R ");
        }
        public static string ActionName(Act action)
        {
            switch (action)
            {
                case Act.MoveUp: return "Move up"; case Act.MoveDown: return "Move down"; case Act.MoveLeft: return "Move left"; case Act.MoveRight: return "Move right";
                case Act.Attack: return Prefs.clickToMove ? "Click move / attack / use" : "Primary attack"; case Act.ForceAttack: return "Attack-in-place modifier"; case Act.Core: return "Core attack";
                case Act.SkillTree: return "Skill tree"; case Act.LootLabels: return "Show loot labels"; case Act.Map: return "Full map";
                default: return action.ToString().Replace("Skill", "Skill ");
            }
        }
        public static bool Check(Act action, bool down)
        {
            if (Capturing || (Prefs.clickToMove && IsMovement(action))) return false;
            return Read(Get(action, false), down) || Read(Get(action, true), down);
        }
        static bool Read(string binding, bool down)
        {
            if (string.IsNullOrEmpty(binding)) return false;
            ButtonControl button = null; Key key;
            if (binding.StartsWith("Key:") && Keyboard.current != null && Enum.TryParse(binding.Substring(4), out key)) button = Keyboard.current[key];
            else if (!Controls.TouchRecent && Mouse.current != null) switch (binding) { case "Mouse:Left": button = Mouse.current.leftButton; break; case "Mouse:Right": button = Mouse.current.rightButton; break; case "Mouse:Middle": button = Mouse.current.middleButton; break; case "Mouse:Forward": button = Mouse.current.forwardButton; break; case "Mouse:Back": button = Mouse.current.backButton; break; }
            return button != null && (down ? button.wasPressedThisFrame : button.isPressed);
        }
        public static bool TrySet(Act action, bool alternate, string binding, out string message)
        {
            message = "";
            if (Prefs.clickToMove && IsMovement(action)) { message = "Keyboard movement is disabled in Point & Click. Switch to WASD to edit movement keys."; return false; }
            if (!Valid(binding)) { message = "Choose a keyboard key or mouse button."; return false; }
            if (binding == "Key:Escape") { message = "Esc is reserved for Back / cancel."; return false; }
            if (binding == "" && (action == Act.Attack || action == Act.Pause) && Get(action, !alternate) == "") { message = "Keep at least one binding for " + ActionName(action) + "."; return false; }
            if (binding != "") foreach (var other in ActiveActions) for (int slot = 0; slot < 2; slot++) if ((other != action || slot == 1 != alternate) && Get(other, slot == 1) == binding) { message = Display(binding) + " is already assigned to " + ActionName(other) + ". Clear it first or choose another key."; return false; }
            string profileKey = ProfileKey(Prefs.clickToMove); object profileObject;
            if (!Prefs.pcBindings.TryGetValue(profileKey, out profileObject) || !(profileObject is Dictionary<string, object>)) Prefs.pcBindings[profileKey] = new Dictionary<string, object>();
            J.Obj(Prefs.pcBindings, profileKey)[action.ToString() + (alternate ? "_alt" : "")] = binding;
            message = ActionName(action) + ": " + Display(binding);
            return true;
        }
        public static void ResetActive() { Prefs.pcBindings.Remove(ProfileKey(Prefs.clickToMove)); }
    }
#endif
}
