/*
 * Drives the popup's menus, the options dialog and file dialogs with xdotool and checks the
 * results on screen and in the saved options. Each test gets a fresh copy of the V1 skin as a
 * second skin folder, made in the constructor and deleted in Dispose, because xUnit builds a new
 * instance of the class for every test. Tests that change that second skin repaint its background
 * or rewrite its skin.xml and then reload it from the menu.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace VirtualV1.Tests
{
    public class MenuTests : IDisposable
    {
        static readonly string SkinsFolder = Path.Combine(ProgramRun.ExeFolder, "skins");
        const string Navy = "V1 Navy";   // a second skin: V1 with a navy square on the left of the panel

        public MenuTests()
        {
            // Copying with overwrite set makes every test begin with an exact copy of V1, even if
            // an earlier run left the folder behind.
            Directory.CreateDirectory(Path.Combine(SkinsFolder, Navy));
            foreach (string file in Directory.GetFiles(Path.Combine(SkinsFolder, "V1")))
                File.Copy(file, Path.Combine(SkinsFolder, Navy, Path.GetFileName(file)), true);
        }

        public void Dispose()
        {
            // Removing the folder after each test keeps one test's edits to the skin out of the
            // next.
            Directory.Delete(Path.Combine(SkinsFolder, Navy), true);
        }

        static void PaintNavySquare()
        {
            string background = Path.Combine(SkinsFolder, Navy, "background.png");
            // GDI+ keeps a Bitmap's file open, so the picture is copied into a second bitmap and
            // the first is disposed before the copy is saved over the same path.
            using (Bitmap bitmap = new Bitmap(background))
            using (Bitmap painted = new Bitmap(bitmap))
            {
                using (Graphics graphics = Graphics.FromImage(painted))
                    graphics.FillRectangle(Brushes.Navy, 30, 60, 10, 10);
                bitmap.Dispose();
                painted.Save(background);
            }
        }

        /// <summary>
        /// ARGB values are compared because Color equality also compares names, and a colour read
        /// from a screenshot never equals the named Navy.
        /// </summary>
        static bool IsNavy(Color colour) { return colour.ToArgb() == Color.Navy.ToArgb(); }

        /// <summary>
        /// Rewrites skin.xml in place with a regular expression, so patterns must match the file's
        /// exact text, newlines and indent included.
        /// </summary>
        static void EditNavySkin(string pattern, string replacement)
        {
            string skin = Path.Combine(SkinsFolder, Navy, "skin.xml");
            File.WriteAllText(skin, Regex.Replace(File.ReadAllText(skin), pattern, replacement));
        }

        static string SavedOption(string name)
        {
            // ProgramRun clears and refills this key before each start, so it holds only what the
            // program has saved since.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VirtualV1\VirtualV1"))
                return key.GetValue(name) as string;
        }

        /// <summary>
        /// Clicks the value column of the given row at x 280, selects its text, types over it and
        /// commits with Return; rows are screen coordinates of the dialog.
        /// </summary>
        static void Type(int row, string text)
        {
            ProgramRun.Tool("xdotool", "mousemove 280 " + row + " click 1");
            ProgramRun.Tool("xdotool", "key ctrl+a type " + text);
            ProgramRun.Tool("xdotool", "key Return");
        }

        [Fact]
        public void OptionsSavesWhatTheGridEditsAndResetReadsTheSavedValuesBack()
        {
            // Rows of the dialog, which opens at 44, 44.
            const int Port = 70, ShowOnAlert = 150, VisibleTime = 166, GPSComPort = 198, Buttons = 404;
            // A long VisibleTime keeps the popup up while the menu is used.
            using (ProgramRun run = new ProgramRun("VisibleTime", "60000"))
            {
                run.Choose(ProgramRun.Options);
                Thread.Sleep(1500);
                Type(VisibleTime, "700");
                // COMx is not a port, so it is refused: the saved Port below is still VirtualV1
                // and the error log names Options.set_Port.
                Type(Port, "COMx");
                Type(GPSComPort, "COM4");
                // Alt+Down opens the drop-down list of bands beside ShowOnAlert.
                ProgramRun.Tool("xdotool", "mousemove 280 " + ShowOnAlert + " click 1 key alt+Down");
                Thread.Sleep(700);
                foreach (int band in new[] { 182, 196, 224 })   // X, K and Laser of the check list
                    ProgramRun.Tool("xdotool", "mousemove 230 " + band + " click 1");
                ProgramRun.Tool("xdotool", "key Return");
                // The button at x 326 saves, after which the registry holds the edits.
                ProgramRun.Tool("xdotool", "mousemove 326 " + Buttons + " click 1");
                Thread.Sleep(500);

                Assert.Equal("700", SavedOption("VisibleTime"));
                // After the three clicks only Ka is left checked, as the saved value shows.
                Assert.Equal("Ka", SavedOption("ShowOnAlert"));
                Assert.Equal("COM4", SavedOption("GPSComPort"));
                Assert.Equal("VirtualV1", SavedOption("Port"));
                Assert.Contains("Options.set_Port", run.ErrorLog);

                Type(VisibleTime, "900");
                // The button at x 92 resets the grid from the saved values, so the unsaved 900 is
                // dropped before the next save, which still writes 700.
                ProgramRun.Tool("xdotool", "mousemove 92 " + Buttons + " click 1");
                ProgramRun.Tool("xdotool", "mousemove 326 " + Buttons + " click 1");
                Thread.Sleep(500);
                Assert.Equal("700", SavedOption("VisibleTime"));
            }
        }

        [Fact]
        public void ShowKeepsThePopupShownUntilChosenAgain()
        {
            using (ProgramRun run = new ProgramRun("VisibleTime", "1000"))
            {
                // An alert holds the popup while the menu is used; once it ends, only Show holds it.
                run.Send(ProgramRun.KaWord);
                // The second lets the popup finish sliding in before the menu is opened on it.
                Thread.Sleep(1000);
                Assert.True(ProgramRun.WaitFor(run.Shown));
                // Show is chosen while the Ka alert still holds the popup, and the quiet word then
                // ends the alert.
                run.Choose(ProgramRun.Show);
                run.Send(ProgramRun.QuietWord);
                Thread.Sleep(3000);
                // Three seconds is well past VisibleTime, so only Show keeps it up.
                Assert.True(run.Shown());
                // Choosing Show a second time releases it and the popup slides out.
                run.Choose(ProgramRun.Show);
                Assert.True(ProgramRun.WaitFor(run.Hidden));
            }
        }

        [Fact]
        public void EachSkinItemSwitchesToItsSkinAndSavesItAndReloadReadsItAgain()
        {
            using (ProgramRun run = new ProgramRun("Skin", Navy, "VisibleTime", "60000"))
            {
                // The copy is unchanged when the program starts, so the square is painted only
                // afterwards and can appear only through Reload.
                Assert.False(IsNavy(run.Pixel(35, 65)));
                PaintNavySquare();
                run.Choose(ProgramRun.Skin, ProgramRun.ReloadSkin);
                Assert.True(ProgramRun.WaitFor(() => IsNavy(run.Pixel(35, 65))));

                // The skin folders are listed in the order the file system gives.
                run.Choose(ProgramRun.Skin, ProgramRun.FirstSkin);
                Thread.Sleep(1000);
                // Which skin is first depends on the file system, so the test reads back what was
                // saved and checks the screen agrees.
                string first = SavedOption("Skin");
                Assert.Equal(first == Navy, IsNavy(run.Pixel(35, 65)));
                // Nineteen pixels lower is the second skin item; with V1 and V1 Navy as the two
                // folders it must be the other skin.
                run.Choose(ProgramRun.Skin, ProgramRun.FirstSkin + 19);
                Thread.Sleep(1000);
                Assert.Equal(first == Navy ? "V1" : Navy, SavedOption("Skin"));
                Assert.Equal(first != Navy, IsNavy(run.Pixel(35, 65)));
            }
        }

        [Fact]
        public void ReloadDrawsTheSkinAtItsOwnHeightAgainOnceItsAspectMatchesTheOption()
        {
            // The option asks for aspect 2 while the copied skin names no aspect.
            using (ProgramRun run = new ProgramRun("Skin", Navy, "Aspect", "2", "VisibleTime", "60000"))
            {
                run.Send(ProgramRun.QuietWord);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(23, 129))));   // the ON light
                // Adds an Aspect of 1 to the skin's Background, relying on the newline and
                // two-space indent that close it in V1's skin.xml.
                EditNavySkin("</TransparentColor>\n  </Background>", "</TransparentColor><Aspect>1</Aspect></Background>");
                run.Choose(ProgramRun.Skin, ProgramRun.ReloadSkin);
                // Now the skin's aspect and the option differ, so the skin is stretched and the ON
                // light moves off this point.
                Assert.True(ProgramRun.WaitFor(() => !ProgramRun.Lit(run.Pixel(23, 129))));  // twice as high
                // Setting the skin's aspect to 2 makes it match the option again, so the next
                // reload draws it at its own height.
                EditNavySkin("<Aspect>1</Aspect>", "<Aspect>2</Aspect>");
                run.Choose(ProgramRun.Skin, ProgramRun.ReloadSkin);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(23, 129))));
            }
        }

        [Fact]
        public void ASkinWithoutTheStrengthLedsOrTheALayerStillDrawsEveryWord()
        {
            // Each match runs from a line's start to its newline, so every whole line naming an
            // iStrength layer with a digit, or the All layer, is deleted.
            EditNavySkin(".*Name=\"(iStrength\\d|All)\".*\n", "");
            // AlwaysShowMode is switched on in the same way, by inserting it before the Background
            // closes.
            EditNavySkin("</TransparentColor>\n  </Background>", "</TransparentColor><AlwaysShowMode>true</AlwaysShowMode></Background>");
            using (ProgramRun run = new ProgramRun("Skin", Navy, "VisibleTime", "60000"))
            {
                run.Send("10000000000001010000000000000000");   // strength LEDs 1 and 3, not a meter
                Thread.Sleep(500);
                run.Send("10101110000000001100000000000000");   // the character A
                Thread.Sleep(500);
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(165, 56))));
                // The arrow lighting and no exception logged show that the missing layers were
                // passed over, not drawn.
                Assert.True(!run.ErrorLog.Contains("Exception"), run.ErrorLog);
            }
        }

        [Fact]
        public void SkinViewModeWalksThroughTheLayersUntilItIsEnded()
        {
            using (ProgramRun run = new ProgramRun("VisibleTime", "60000"))
            {
                // Skin View Mode sits on a third menu level, reached 140 pixels to the right.
                run.Choose(ProgramRun.Skin, ProgramRun.SkinViewMode, 140);
                int lit = 0;
                // Six samples a quarter second apart cover about a second and a half of the walk.
                for (int i = 0; i < 6; i++, Thread.Sleep(250))
                    if (ProgramRun.Lit(run.Pixel(165, 56)))
                        lit++;
                // Lit in one or two samples of six, the forward arrow shows for only part of the
                // walk, as one layer among others.
                Assert.InRange(lit, 1, 2);

                run.Choose(ProgramRun.Skin, ProgramRun.SkinViewMode, 140);
                Thread.Sleep(600);
                // Once the mode is ended the arrow stays dark in every sample.
                for (int i = 0; i < 6; i++, Thread.Sleep(250))
                    Assert.False(ProgramRun.Lit(run.Pixel(165, 56)));
            }
        }

        [Fact]
        public void PlaybackLogPlaysAFileBackWordByWord()
        {
            using (ProgramRun run = new ProgramRun("VisibleTime", "60000"))
            {
                string log = Path.Combine(run.Folder, "played.txt");
                // The file holds a stamp line, an X word, a line that is not a word and an empty
                // line, which must be passed over, then four Ka words and a final X word.
                File.WriteAllText(log, "12/14/26 10:00:00.00:\n" + ProgramRun.XWord + "\nnot a word\n\n" + ProgramRun.KaWord + "\n"
                    + ProgramRun.KaWord + "\n" + ProgramRun.KaWord + "\n" + ProgramRun.KaWord + "\n" + ProgramRun.XWord + "\n");
                run.Choose(ProgramRun.PlaybackLog);
                Thread.Sleep(1500);
                // Types the file's path into the file dialog that Playback Log opens and accepts
                // it.
                ProgramRun.Tool("xdotool", "type " + log);
                ProgramRun.Tool("xdotool", "key Return");
                // The X word is played first, lighting the left arrow while the forward arrow is
                // still dark; the Ka words then light the forward arrow.
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(120, 72))));
                Assert.False(ProgramRun.Lit(run.Pixel(165, 56)));
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(165, 56))));

                // Chosen again while it plays, it stops before the next words.
                run.Choose(ProgramRun.PlaybackLog);
                // After four seconds the forward arrow is still lit, so the last X word, which
                // would switch it off, was never played.
                Thread.Sleep(4000);
                Assert.True(ProgramRun.Lit(run.Pixel(165, 56)));
            }
        }

        [Fact]
        public void RestartStartsTheProgramAgainAfterItsWindowClosed()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Choose(ProgramRun.Restart);
                // The first process must exit before its successor appears.
                Assert.True(run.Process.WaitForExit(8000));
                // Two start lines in the error log split it into three parts: one from the first
                // start and one from the restart.
                Assert.True(ProgramRun.WaitFor(() => run.ErrorLog.Split(new[] { "starting" }, StringSplitOptions.None).Length == 3));
                // The popup that shows now belongs to the restarted program.
                Assert.True(ProgramRun.WaitFor(run.Shown));
            }
        }
    }
}
