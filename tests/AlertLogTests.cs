/*
 * Starts the program with the alert log switched on or left off, feeds it status words, and checks
 * what the log file holds and whether it exists at all.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirtualV1.Tests
{
    public class AlertLogTests
    {
        [Fact]
        public void EachNewWordIsLoggedUnderItsTimeStamp()
        {
            using (ProgramRun run = new ProgramRun("AlertLogEnabled", "True", "AlertLog", "alerts.txt", "AlertLogSize", "0"))
            {
                run.Send(ProgramRun.KaWord);
                // The repeated Ka word is there so that the single Ka match below proves an
                // unchanged word is not logged again.
                run.Send(ProgramRun.KaWord);
                run.Send(ProgramRun.XWord);
                Assert.True(ProgramRun.WaitFor(() => run.Read("alerts.txt").Contains(ProgramRun.XWord)));
                string log = run.Read("alerts.txt");
                Assert.Single(Regex.Matches(log, ProgramRun.KaWord));
                // Each entry is a stamp of two-digit fields ending in a colon on its own line,
                // followed by the word on the next line.
                Assert.Matches(@"\d\d/\d\d/\d\d \d\d:\d\d:\d\d\.\d\d:\n" + ProgramRun.XWord + "\n", log);
            }
        }

        [Fact]
        public void SizeOneStartsAFreshLogAndNoLogIsWrittenWhenDisabled()
        {
            using (ProgramRun run = new ProgramRun("AlertLogEnabled", "True", "AlertLog", "alerts.txt", "AlertLogSize", "1"))
            {
                // The file already holds a line before the program writes to it; size 1 must open
                // the log anew, so that line is gone afterwards.
                File.WriteAllText(Path.Combine(run.Folder, "alerts.txt"), ProgramRun.QuietWord + "\n");
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => run.Read("alerts.txt").Contains(ProgramRun.KaWord)));
                Assert.DoesNotContain(ProgramRun.QuietWord, run.Read("alerts.txt"));
            }
            // With no options given, AlertLogEnabled stays False as the run sets it.
            using (ProgramRun run = new ProgramRun())
            {
                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => ProgramRun.Lit(run.Pixel(165, 56))));
                // Gives the program time to write a log file if it were going to, before the
                // folder is listed.
                Thread.Sleep(500);
                // Only the error log, the feed and the screenshot taken by Pixel may be in the
                // folder, so no alert log was made.
                Assert.Equal(new[] { "errors.txt", "feed.txt", "shot.png" }, Directory.GetFiles(run.Folder).Select(Path.GetFileName).OrderBy(name => name));
            }
        }
    }
}
