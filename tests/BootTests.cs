/*
 * Runs the game for 120 frames in a fresh scratch data folder and checks that it exits cleanly at
 * the main menu with no exception.
 */
using Xunit;

namespace HeadPoper.Tests
{
    public class BootTests
    {
        [Fact]
        public void StartsToTheMainMenuAndEndsAtTheFrameLimit()
        {
            var run = GameRun.Start(null, "--frames", "120", "-noupdate");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Runner] flow state MainMenu", run.Output);
            Assert.DoesNotContain("Exception:", run.Output);
        }
    }
}
