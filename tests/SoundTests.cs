using System.IO;
using System.Threading;
using Xunit;

namespace VirtualV1.Tests
{
    public class SoundTests
    {
        [Fact]
        public void TheStartUpSoundPlaysAndAnAlertLoopsItsSoundWhileItLasts()
        {
            using (ProgramRun run = new ProgramRun())
            {
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound play " + Path.Combine(ProgramRun.ExeFolder, "Themes/default/startup.wav"))));
                Assert.DoesNotContain("ka.wav", run.Output);

                run.Send(ProgramRun.KaWord);
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("/ka.wav frequency 8000 volume -10000 loop True")));
                run.Send(ProgramRun.QuietWord);
                Assert.True(ProgramRun.WaitFor(() => run.Output.Contains("DirectSound stop " + Path.Combine(ProgramRun.ExeFolder, "Themes/default/ka.wav"))));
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
                Thread.Sleep(1000);
                Assert.DoesNotContain("DirectSound play", run.Output);
                Assert.DoesNotContain("Error loading theme", run.ErrorLog);
            }
        }
    }
}
