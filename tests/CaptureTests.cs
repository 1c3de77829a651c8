using System.IO;
using Xunit;

namespace HeadPoper.Tests
{
    /// <summary>The capture driver's menu walk (-hp-capture DIR): its pictures and its layout audit.</summary>
    public class CaptureTests
    {
        [Fact]
        public void MenuWalkWritesItsPicturesAndAnAuditOfRealLayoutFaults()
        {
            string dir = Path.Combine(Directory.CreateTempSubdirectory("hp-capture-").FullName, "shots");
            var run = GameRun.Start(null, "--seconds", "300", "-noupdate", "-hp-capture", dir);

            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[UiCapture] done", run.Output);
            Assert.DoesNotContain("Exception", run.Output);
            string[] shots = { "menu-title", "menu-modes", "menu-arenas", "menu-loadout", "menu-challenges",
                "menu-challenges-longest", "menu-armory", "menu-settings-0", "menu-settings-4" };
            foreach (string shot in shots) Assert.True(File.Exists(Path.Combine(dir, shot + ".png")), shot);

            string[] audit = File.ReadAllLines(Path.Combine(dir, "audit.txt"));
            Assert.All(audit, line => Assert.StartsWith("[UiAudit] ", line));
            // The loadout's finish line overflows its 250-wide rect even at its smallest size: a real finding,
            // listed from the loadout capture on (the page stays on the stack, hidden at alpha 0).
            Assert.Contains(audit, l => l.StartsWith("[UiAudit] menu-loadout: '0 / 12 FINISHES OWNED") && l.Contains("> rect 250"));
            // No screen-stack faults, and no finding that rests on a misjudged glyph width ('·' is narrow).
            Assert.DoesNotContain(audit, l => l.Contains("SCREEN STACK") || l.Contains("BestCaption"));
        }
    }
}
