/*
 * Feeds status words to a running program and reads the screen to check which parts of the V1 skin
 * light, whether the popup shows or slides out, how a press on it mutes, and that Exit ends the
 * program.
 */
using System.Drawing;
using System.Threading;
using Xunit;

namespace VirtualV1.Tests
{
    public class DisplayTests
    {
        // Places on the V1 skin, from its top left corner.
        static readonly Point ForwardArrow = new Point(165, 56), LeftArrow = new Point(120, 72), TopSegment = new Point(45, 40);
        /// <summary>
        /// The strength bars stand 17 pixels apart from x 96, and the 6 lands inside a bar: Bar(3)
        /// is 96 + 34 + 6 = 136.
        /// </summary>
        static Point Bar(int n) { return new Point(96 + 17 * (n - 1) + 6, 126); }

        [Fact]
        public void StartShowsTheSkinAndLogsTheVersion()
        {
            using (ProgramRun run = new ProgramRun())
            {
                Assert.Contains("V1 Virtual display v1.0.0 starting", run.ErrorLog);
                Assert.DoesNotContain("Exception", run.ErrorLog);
                // At the start nothing is lit, so the forward arrow's place shows the skin's unlit
                // dark grey.
                Assert.Equal(Color.FromArgb(58, 58, 58).ToArgb(), run.Pixel(ForwardArrow.X, ForwardArrow.Y).ToArgb());
            }
        }

        [Fact]
        public void AlertWordsAreDrawnAndThePopupSlidesOutAfterIt()
        {
            // A VisibleTime of one second lets the popup hide soon after the alert ends.
            using (ProgramRun run = new ProgramRun("VisibleTime", "1000"))
            {
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(ForwardArrow.X, ForwardArrow.Y))));
                // KaWord carries strength 3, so bar 3 is lit and bar 4 is not; its digit 3 lights
                // the top segment, and with only the front arrow set the left arrow stays dark.
                Assert.True(ProgramRun.Lit(run.Pixel(Bar(3).X, Bar(3).Y)));
                Assert.False(ProgramRun.Lit(run.Pixel(Bar(4).X, Bar(4).Y)));
                Assert.True(ProgramRun.Lit(run.Pixel(TopSegment.X, TopSegment.Y)));
                Assert.False(ProgramRun.Lit(run.Pixel(LeftArrow.X, LeftArrow.Y)));

                // XWord switches to the side arrows and strength 5, and its digit 1 has no top
                // segment, so each of the four checks flips.
                run.Send(ProgramRun.XWord);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(LeftArrow.X, LeftArrow.Y))));
                Assert.False(ProgramRun.Lit(run.Pixel(ForwardArrow.X, ForwardArrow.Y)));
                Assert.True(ProgramRun.Lit(run.Pixel(Bar(5).X, Bar(5).Y)));
                Assert.False(ProgramRun.Lit(run.Pixel(TopSegment.X, TopSegment.Y)));

                run.Send(ProgramRun.QuietWord);
                // The quiet word ends the alert, and the popup slides out after VisibleTime.
                Assert.True(ProgramRun.WaitFor(run.Hidden));
            }
        }

        [Fact]
        public void AlertsLeftOutOfShowOnAlertDoNotPopItUp()
        {
            using (ProgramRun run = new ProgramRun("ShowOnAlert", "Ka"))
            {
                // The popup shows at every start, so the test first waits for it to slide out
                // before sending any alert.
                Assert.True(ProgramRun.WaitFor(run.Hidden));
                run.Send(ProgramRun.XWord);
                // Two seconds is long enough for a popup to come up, so still hidden means the X
                // alert was passed over.
                Thread.Sleep(2000);
                Assert.True(run.Hidden());

                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(run.Shown));
            }
        }

        [Fact]
        public void PressingThePopupMutesTheDetectorAndHoldsIt()
        {
            // The alert log is turned on here so that the muted words can be read back from it.
            using (ProgramRun run = new ProgramRun("VisibleTime", "1000", "AlertLogEnabled", "True", "AlertLog", "alerts.txt"))
            {
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(run.Shown));
                run.Mouse("mousedown");
                // The logged word differs from KaWord only in its second bit, which the press sets
                // while the button is held.
                Assert.True(ProgramRun.WaitFor(() => run.Read("alerts.txt").Contains("11011110000001111001011100000000")));
                run.Send(ProgramRun.QuietWord);
                // With the button still down the quiet word is logged with that same second bit
                // set.
                Assert.True(ProgramRun.WaitFor(() => run.Read("alerts.txt").Contains("11000000000000000000000000000000")));
                Thread.Sleep(2000);
                // Though the alert ended and VisibleTime is one second, the held press keeps the
                // popup up.
                Assert.True(run.Shown());

                run.Mouse("mouseup");
                // Releasing the button brings the count back down, so the last entry is the plain
                // quiet word again.
                Assert.True(ProgramRun.WaitFor(() => run.Read("alerts.txt").TrimEnd().EndsWith(ProgramRun.QuietWord)));
                Assert.True(ProgramRun.WaitFor(run.Hidden));
            }
        }

        [Fact]
        public void ExitFromTheMenuEndsTheProgram()
        {
            using (ProgramRun run = new ProgramRun())
            {
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(run.Shown));
                run.Choose(ProgramRun.Exit);
                Assert.True(run.Process.WaitForExit(8000));
                // The stub prints each Play with its file name, so shutdown.wav in the output
                // shows the shutdown sound was played on exit.
                Assert.Contains("shutdown.wav", run.Output);
                // The error log is passed as the message so that a failure shows what was logged.
                Assert.True(!run.ErrorLog.Contains("Exception"), run.ErrorLog);
            }
        }
    }
}
