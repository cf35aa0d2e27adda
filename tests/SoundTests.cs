/*
 * Drives the real program through ProgramRun: each test starts it, sends words that raise or clear
 * alerts, and checks the DirectSound lines in its output and the error log. Theme tests create
 * throwaway theme folders under Themes, pick them in the Options dialog by clicking fixed screen
 * spots with xdotool, and delete the folders afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirtualV1.Tests
{
    public class SoundTests
    {
        static readonly string ThemesFolder = Path.Combine(ProgramRun.ExeFolder, "Themes");

        /// <summary>
        /// Builds a theme folder holding only x.wav, copied from default and overwriting any
        /// earlier copy, and a theme.xml whose Sound element names x.wav plus the given alert
        /// elements.
        /// </summary>
        static void MakeTheme(string name, string alerts)
        {
            Directory.CreateDirectory(Path.Combine(ThemesFolder, name));
            File.Copy(Path.Combine(ThemesFolder, "default", "x.wav"), Path.Combine(ThemesFolder, name, "x.wav"), true);
            File.WriteAllText(Path.Combine(ThemesFolder, name, "theme.xml"), "<Theme><Sound><Path>x.wav</Path>" + alerts + "</Sound></Theme>");
        }

        /// <summary>
        /// Picks a theme from the Theme row's list in the Options dialog (open at 44, 44). The list holds the
        /// theme folders in the order the file system gives, then None.
        /// </summary>
        static void ChooseTheme(string name)
        {
            // Rebuilds the list's order so a name maps to its row: only folders with a theme.xml
            // count, in GetDirectories order. If the name sits at index 2, the click lands at y =
            // 280 + 14 * 2 = 308.
            List<string> themes = Directory.GetDirectories(ThemesFolder).Where(folder => File.Exists(Path.Combine(folder, "theme.xml"))).Select(Path.GetFileName).ToList();
            ProgramRun.Tool("xdotool", "mousemove 280 262 click 1");
            // The pauses give the dialog time to react before the next click, since xdotool
            // returns without waiting for the UI.
            Thread.Sleep(300);
            ProgramRun.Tool("xdotool", "mousemove 345 262 click 1");
            Thread.Sleep(700);
            ProgramRun.Tool("xdotool", "mousemove 280 " + (280 + 14 * themes.IndexOf(name)) + " click 1");
        }

        [Fact]
        public void TheStartUpSoundPlaysAndAnAlertLoopsItsSoundWhileItLasts()
        {
            using (ProgramRun run = new ProgramRun())
            {
                // The startup sound must play before any alert, and no ka.wav may appear until the
                // Ka word is sent.
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound play " + Path.Combine(ProgramRun.ExeFolder, "Themes/default/startup.wav"))));
                Assert.DoesNotContain("ka.wav", run.Output);

                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("/ka.wav frequency 8000 volume -10000 loop True")));
                run.Send(ProgramRun.QuietWord);
                // QuietWord ends the alert, so its looping sound must be stopped.
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound stop " + Path.Combine(ProgramRun.ExeFolder, "Themes/default/ka.wav"))));
            }
        }

        [Fact]
        public void AnotherThemeBringsOnlyItsOwnSoundsAndOneThatFailsToLoadKeepsTheOld()
        {
            MakeTheme("OnlyX", "<Alert Name='X'/>");
            // Broken names Ka and Radio alerts but its folder holds only x.wav, so loading it must
            // log an error.
            MakeTheme("Broken", "<Alert Name='Ka'/><Alert Name='Radio'/>");
            string defaultKa = "DirectSound play " + Path.Combine(ThemesFolder, "default", "ka.wav");
            try
            {
                using (ProgramRun run = new ProgramRun("VisibleTime", "60000"))
                {
                    run.Choose(ProgramRun.Options);
                    // Lets the Options dialog open before ChooseTheme clicks into it.
                    Thread.Sleep(1500);
                    ChooseTheme("Broken");
                    Assert.True(ProgramRun.WaitFor(() => run.ErrorLog.Contains("Error loading theme Broken")));
                    run.Send(ProgramRun.KaWord);
                    // After the failed load, Ka still plays the default sound, showing the old
                    // theme stayed.
                    Assert.True(ProgramRun.WaitFor(() => run.Output.Contains(defaultKa)), run.Output);
                    run.Send(ProgramRun.QuietWord);
                    Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound stop " + Path.Combine(ThemesFolder, "default", "ka.wav"))));

                    ChooseTheme("OnlyX");
                    run.Send(ProgramRun.XWord);
                    Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound play " + Path.Combine(ThemesFolder, "OnlyX", "x.wav"))), run.Output);
                    run.Send(ProgramRun.KaWord);
                    Thread.Sleep(1500);
                    // OnlyX has no Ka alert, so the second Ka must not add a default play: exactly
                    // one match remains, the one from the earlier Ka.
                    Assert.Single(Regex.Matches(run.Output, Regex.Escape(defaultKa)));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so leftover folders cannot shift the theme
                // list rows for later runs.
                Directory.Delete(Path.Combine(ThemesFolder, "OnlyX"), true);
                Directory.Delete(Path.Combine(ThemesFolder, "Broken"), true);
            }
        }

        [Theory]
        [InlineData("Theme", "None")]
        [InlineData("EnableSound", "False")]
        public void TheThemeNoneOrEnableSoundFalseLeavesAlertsSilent(string option, string value)
        {
            using (ProgramRun run = new ProgramRun(option, value))
            {
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(run.Shown));
                // Waiting past the shown alert gives a late sound time to reach the output before
                // checking that none played.
                Thread.Sleep(1000);
                Assert.DoesNotContain("DirectSound play", run.Output);
                Assert.DoesNotContain("Error loading theme", run.ErrorLog);
            }
        }
    }
}
