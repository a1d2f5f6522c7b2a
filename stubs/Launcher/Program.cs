// Stand-in for the developers' lab launcher that the earned restart (--ngplus-earned-resume019) expects.
// Usage: Launcher ROOT CHAPTERS [more origin arguments]. It lays the built player out as ROOT/Build/Windows
// (Application.dataPath ROOT/Build/Windows/SeltaVik_Data, media root ROOT/Media/ngplus001), runs the earned
// origin capture there, writes its run_receipt.json, builds the proof from the origin's own files and
// report, then runs the restart and exits with its code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]), player = Path.Combine(root, "Build", "Windows"), media = Path.Combine(root, "Media", "ngplus001");
        Directory.CreateDirectory(Path.Combine(player, "SeltaVik_Data"));
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(AppContext.BaseDirectory, f);
            if (!Regex.IsMatch(rel, @"^(Player\.|Game\.|UnityEngine\.|Stb|Resources[\\/])")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(player, rel)));
            File.Copy(f, Path.Combine(player, rel), true);
        }
        string dll = Path.Combine(player, "Game.dll"), assembly = Hash(dll), id = Guid.NewGuid().ToString("N");
        string source = FileVersionInfo.GetVersionInfo(dll).ProductVersion.Split('+').Skip(1).FirstOrDefault() ?? "";
        string caseDir = Path.Combine(media, "origin_" + id, "case"), output = Path.Combine(media, "restart_" + id, "case");
        Directory.CreateDirectory(caseDir);

        using var origin = Start(player, new[] { "--ngplus-combat-capture", "--ngplus-combat-mode", "inferno", "--ngplus-combat-chapters", args[1],
            "--ngplus-echo-hero-study", "--ngplus-echo-earned-load017", "--out", caseDir }.Concat(args.Skip(2)));
        DateTime started = origin.StartTime.ToUniversalTime();
        bool timedOut = !origin.WaitForExit(3 * 3600 * 1000);
        if (timedOut) { origin.Kill(true); origin.WaitForExit(); }
        string receipt = Path.Combine(media, "origin_" + id, "run_receipt.json");
        Write(receipt, new JsonObject
        {
            ["fixture"] = "--ngplus-combat-capture", ["process_pid"] = origin.Id, ["launch_id"] = id,
            ["process_start_utc"] = started.ToString("o"), ["process_end_utc"] = origin.ExitTime.ToUniversalTime().ToString("o"),
            ["exit"] = origin.ExitCode, ["timed_out"] = timedOut, ["source"] = source, ["assembly_sha256"] = assembly
        });
        if (timedOut || origin.ExitCode != 0) { Console.Error.WriteLine("Launcher: origin run failed, see " + caseDir); return 1; }

        // Everything below is hashed or copied from the origin's own files and report.
        string reportFile = Path.Combine(caseDir, "ngplus_combat_report.json");
        var report = Get(reportFile); string file = (string)report["fixture_save"];
        // The last actual Load row is the phase the private save was left in.
        var row = report["optional_actual_earned_Load017"]["observations"].AsArray().Last();
        var family = new JsonObject();
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*")) family[Path.GetFileName(f)] = Hash(f);
        var proof = new JsonObject
        {
            ["schema"] = "fennoria.earned.restart019.v1", ["private_file"] = file, ["hero"] = report["hero"].DeepClone(),
            ["source"] = source, ["assembly_sha256"] = report["assembly_sha256"].DeepClone(),
            ["report_sha256"] = Hash(reportFile), ["run_receipt_sha256"] = Hash(receipt), ["events_sha256"] = Hash(Path.Combine(caseDir, "combat_events.jsonl")),
            ["primary_sha256"] = Hash(file), ["family"] = family, ["origin_process_pid"] = origin.Id, ["origin_launch_id"] = id,
            ["earned_chapters"] = report["requested_chapters"].DeepClone(), ["phase"] = row["phase"].DeepClone(),
            ["reference_configuration"] = row["before"]["configuration"].DeepClone()
        };
        // The reward reference exists only when the origin ran the all-six reward study.
        var reward = report["optional_echo_roster_study"]["transactions"]?.AsArray().LastOrDefault(t => (string)t["type"] == "actual_all_six_clear_then_reward_and_endgame_ui");
        if (reward != null)
        {
            proof["reward_uid"] = reward["reward_uid"].DeepClone(); proof["reward_kind"] = reward["selected_actual_item_kind"].DeepClone();
            proof["reward_set"] = reward["selected_actual_set_id"].DeepClone();
        }
        string proofFile = Path.Combine(caseDir, "proofs", "earned_restart019_" + Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(proofFile));
        Write(proofFile, proof);

        Directory.CreateDirectory(output);
        using var restart = Start(player, new[] { "--ngplus-earned-resume019", "--out", output, "--diagnostic-source", source,
            "--ngplus-earned-file019", file, "--ngplus-earned-proof019", proofFile, "--ngplus-earned-proof-sha019", Hash(proofFile) });
        restart.WaitForExit();
        return restart.ExitCode;
    }

    static Process Start(string player, System.Collections.Generic.IEnumerable<string> args)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(player, "Player.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        return Process.Start(info);
    }

    static string Hash(string path) { using var s = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(s)); }
    static JsonNode Get(string path) { return JsonNode.Parse(File.ReadAllText(path)); }
    static void Write(string path, JsonObject value) { File.WriteAllText(path, value.ToJsonString()); }
}
