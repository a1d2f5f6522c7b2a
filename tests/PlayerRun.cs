/*
 * Launches the player or launcher assembly under dotnet as a child process with its own data
 * folder, waits for it to end, and keeps its exit code and combined output. Start must run first,
 * because OutDir, TestLog, SaveFile, OtherFailures and Failures all derive from the DataPath and
 * Output it sets. The tests then read the route's log and files from that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SeltaVik.Tests
{
    /// <summary>One run of the player (stubs/Player), or of the launcher beside it, in a child process with its own data folder.</summary>
    public sealed class PlayerRun
    {
        public int ExitCode;
        public string Output;
        public string DataPath;

        public string OutDir => Path.Combine(DataPath, "captures");
        /// <summary>
        /// A missing log reads as an empty string, so a Contains assertion fails with a message
        /// instead of throwing.
        /// </summary>
        public string TestLog => File.Exists(Path.Combine(OutDir, "test_log.txt")) ? File.ReadAllText(Path.Combine(OutDir, "test_log.txt")) : "";
        public string SaveFile => Path.Combine(DataPath, "seltavik_save.json");

        public static PlayerRun Start(string arguments, int timeoutSeconds = 600, string dataPath = null, string inputScript = null, string program = "Player.dll")
        {
            // Without a given path, each run gets a fresh temp folder named from a Guid, so runs
            // do not share saves or captures.
            var run = new PlayerRun { DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "seltavik-test-" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(run.DataPath);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            // Arguments are split on spaces, so no single argument may contain one.
            foreach (var a in arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.ArgumentList.Add(a);
            if (inputScript != null)
            {
                string script = Path.Combine(run.DataPath, "input.txt");
                File.WriteAllText(script, inputScript);
                info.ArgumentList.Add("--input-script");
                info.ArgumentList.Add(script);
            }
            info.Environment["SELTAVIK_DATA_PATH"] = run.DataPath;
            using var p = Process.Start(info);
            // Both streams are read asynchronously before the wait, so a child that fills a pipe
            // cannot stall until the timeout.
            var stderr = p.StandardError.ReadToEndAsync();
            var stdout = p.StandardOutput.ReadToEndAsync();
            // On timeout the whole process tree is killed and ExitCode becomes -1, which matches
            // no exit code the tests assert.
            if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); p.WaitForExit(); run.ExitCode = -1; }
            else run.ExitCode = p.ExitCode;
            run.Output = stdout.Result + stderr.Result;
            return run;
        }

        /// <summary>The run's failed checks that match none of the given patterns.</summary>
        public string[] OtherFailures(params string[] allowed)
        {
            // Only lines that start with "FAIL: " count. Each pattern is an unanchored regex
            // unless it carries ^ or $, and with no patterns every distinct failure is returned.
            return (TestLog + "\n" + Output).Split('\n').Select(l => l.TrimEnd('\r'))
                .Where(l => l.StartsWith("FAIL: "))
                .Where(l => !allowed.Any(p => Regex.IsMatch(l, p))).Distinct().ToArray();
        }

        /// <summary>The lines of the route's log that report a failed check, for the assertion message.</summary>
        public string Failures => string.Join("\n", (TestLog + "\n" + Output).Split('\n').Where(l => l.Contains("FAIL") || l.Contains("Exception")).Distinct().Take(40));
    }
}
