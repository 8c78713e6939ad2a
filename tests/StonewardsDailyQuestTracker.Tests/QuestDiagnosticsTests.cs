/*
 * Checks the text report from QuestDiagnostics.Export. Export returns the path of the file it
 * writes, and the test reads that file back. The report has its named sections and lists the game
 * types and the menu's mission labels. When GlobalMissionMenu.Instance is null, it says the menu
 * is missing, tells the user to open it, and leaves out the label section.
 */
using System.IO;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    public class QuestDiagnosticsTests
    {
        [Fact]
        public void ReportHasItsSectionsWithTheGameTypesAndMenuLabels()
        {
            TestGame game = new TestGame();
            game.NewWorld().AddDaily("A", 1, 4, "Catch fish");
            // The quest title shows up as a UI Toolkit label line.
            string report = File.ReadAllText(QuestDiagnostics.Export("test"));
            Assert.Contains("Triggered by: test", report);
            Assert.Contains("GlobalMissionMenu.Instance: available", report);
            Assert.Contains("=== NOTIFICATION UI / OVERLAY LAYER SNAPSHOT ===", report);
            Assert.Contains("LIVE HUD", report);
            Assert.Contains("TYPE: QuestManager", report);
            Assert.Contains("=== Live GlobalMissionMenu data ===", report);
            Assert.Contains("=== UI Toolkit mission labels ===", report);
            Assert.Contains("text=Catch fish", report);
        }

        [Fact]
        public void ReportSaysWhenTheMenuIsMissing()
        {
            TestGame game = new TestGame();
            game.NewWorld();
            // The menu instance is cleared after the world is built so that the report runs
            // without it.
            GlobalMissionMenu.Instance = null;
            string report = File.ReadAllText(QuestDiagnostics.Export("test"));
            Assert.Contains("GlobalMissionMenu.Instance: missing", report);
            Assert.Contains("No GlobalMissionMenu instance. Open Missions -> Daily and try again.", report);
            Assert.DoesNotContain("=== UI Toolkit mission labels ===", report);
        }
    }
}
