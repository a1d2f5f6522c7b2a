using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace SeltaVik.Tests
{
    /// <summary>
    /// Player sessions from the title menu, driven by an input script, and the profile they save.
    /// </summary>
    public class SessionTests
    {
        // The README's script: NEW GAME, the first hero and the chapter card with Enter, a walk right with the
        // pad stick, an attack, Escape to pause, then clicks on MAIN MENU and on the title's QUIT.
        const string Play = @"60 key down Enter
62 key up Enter
120 key down Enter
122 key up Enter
180 key down Enter
182 key up Enter
240 pad stick left 1 0
300 pad stick left 0 0
310 pad down buttonSouth
330 pad up buttonSouth
400 key down Escape
402 key up Escape
420 mouse move 960 219
430 mouse down left
432 mouse up left
480 mouse move 960 453
490 mouse down left
492 mouse up left
";

        static string Presses(int frame, string key, int count)
        {
            return string.Concat(Enumerable.Range(0, count).Select(i => (frame + i * 10) + " key down " + key + "\n" + (frame + i * 10 + 2) + " key up " + key + "\n"));
        }

        static JsonElement Save(PlayerRun run)
        {
            Assert.True(File.Exists(run.SaveFile), run.Output);
            return JsonDocument.Parse(File.ReadAllText(run.SaveFile)).RootElement;
        }

        static string[] Strings(JsonElement list)
        {
            return list.EnumerateArray().Select(e => e.GetString()).ToArray();
        }

        [Fact]
        public void NewGamePlayPauseMainMenuQuit()
        {
            var run = PlayerRun.Start("", 60, inputScript: Play);
            Assert.True(run.ExitCode == 0, run.Output);
            var save = Save(run);
            Assert.True(save.GetProperty("has_run").GetBoolean());
            Assert.Equal("seltavik", save.GetProperty("class").GetString());
            Assert.Equal(0, save.GetProperty("stage").GetInt32());
            var seen = Strings(save.GetProperty("narrative").GetProperty("seen"));
            Assert.Contains("stage_0", seen);
            Assert.Contains("cinema:prologue", seen);
            // The walk right reaches the second encounter of the chapter.
            Assert.Contains("begin_0_1", seen);
            var hero = save.GetProperty("loadout").GetProperty("seltavik");
            Assert.True(hero.GetProperty("xp").GetInt32() > 0 && hero.GetProperty("level").GetInt32() >= 2, hero.ToString());
        }

        [Fact]
        public void ContinueResumesTheSavedRun()
        {
            var first = PlayerRun.Start("", 60, inputScript: Play);
            Assert.True(first.ExitCode == 0, first.Output);
            var before = Save(first);
            // CONTINUE has the first focus; then the chapter card, Escape, eight Downs to MAIN MENU, and four
            // Downs from CONTINUE to QUIT.
            string script = "60 key down Enter\n62 key up Enter\n120 key down Enter\n122 key up Enter\n200 key down Escape\n202 key up Escape\n"
                + Presses(220, "DownArrow", 8) + "320 key down Enter\n322 key up Enter\n" + Presses(380, "DownArrow", 4) + "440 key down Enter\n442 key up Enter\n";
            var second = PlayerRun.Start("", 60, dataPath: first.DataPath, inputScript: script);
            Assert.True(second.ExitCode == 0, second.Output);
            var after = Save(second);
            Assert.Equal("seltavik", after.GetProperty("class").GetString());
            Assert.Equal(0, after.GetProperty("stage").GetInt32());
            // The run goes on from the saved encounter instead of starting over.
            Assert.True(after.GetProperty("encounter").GetInt32() > before.GetProperty("encounter").GetInt32(), after.GetProperty("encounter").ToString());
            Assert.Contains("0:1", Strings(after.GetProperty("narrative").GetProperty("completed")));
        }
    }
}
