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
        // The README's script: NEW GAME, the second hero (Right) and the chapter card with Enter, Escape held to skip the
        // prologue, a walk right with the pad stick, an attack, Escape to pause, eight Downs to MAIN MENU, then four Downs
        // from CONTINUE to the title's QUIT.
        const string Play = @"60 key down Enter
62 key up Enter
110 key down RightArrow
112 key up RightArrow
120 key down Enter
122 key up Enter
180 key down Enter
182 key up Enter
200 key down Escape
260 key up Escape
340 pad stick left 1 0
400 pad stick left 0 0
410 pad down buttonSouth
430 pad up buttonSouth
500 key down Escape
502 key up Escape
520 key down DownArrow
522 key up DownArrow
530 key down DownArrow
532 key up DownArrow
540 key down DownArrow
542 key up DownArrow
550 key down DownArrow
552 key up DownArrow
560 key down DownArrow
562 key up DownArrow
570 key down DownArrow
572 key up DownArrow
580 key down DownArrow
582 key up DownArrow
590 key down DownArrow
592 key up DownArrow
600 key down Enter
602 key up Enter
660 key down DownArrow
662 key up DownArrow
670 key down DownArrow
672 key up DownArrow
680 key down DownArrow
682 key up DownArrow
690 key down DownArrow
692 key up DownArrow
700 key down Enter
702 key up Enter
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
            Assert.Equal("angela", save.GetProperty("class").GetString());
            Assert.Equal(0, save.GetProperty("stage").GetInt32());
            var seen = Strings(save.GetProperty("narrative").GetProperty("seen"));
            Assert.Contains("stage_0", seen);
            Assert.Contains("cinema:prologue", seen);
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
            // CONTINUE went on with the saved hero and chapter; a new game would have passed the hero select.
            Assert.Equal("angela", after.GetProperty("class").GetString());
            Assert.Equal(0, after.GetProperty("stage").GetInt32());
            Assert.Equal(before.GetProperty("campaign_seeds").ToString(), after.GetProperty("campaign_seeds").ToString());
        }
    }
}
