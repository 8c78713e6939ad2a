/*
 * Runs the whole plugin through TestGame scripts. Each script is a list of steps such as
 * "currency", "daily", "global", "progress", "menu open", "click", "key", "scene" and "frames".
 * After a script runs, the tests inspect the HUD mode, the drawn texts, the card rectangle, the
 * log and the config file. Start launches the plugin as the loader would, and Run continues the
 * same session. A second Start stands for a restart over the same config file.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    /// <summary>One test a job of the plugin, each through the plugin as the loader starts it.</summary>
    public class JobTests
    {
        [Fact]
        public void StartBindsTheReaderAndLoadsThePinArtwork()
        {
            TestGame game = new TestGame();
            game.Start("frames 1");
            string log = game.Log.ToString();
            Assert.Contains("Daily quest API bound", log);
            Assert.DoesNotContain("icon load failed", log);
            Assert.DoesNotContain("Exception", log);
            string config = File.ReadAllText(game.ConfigPath);
            Assert.Contains("[Panel]", config);
            Assert.Contains("Corner = TopRight", config);
            Assert.Contains("CompletedQuests = Mark", config);
            Assert.Contains("[Pins]", config);
        }

        [Fact]
        public void NativeCardListsOpenQuestsThenTheCompletedOne()
        {
            TestGame game = new TestGame();
            game.Start("currency 1,250", "daily A 1 4 Catch fish", "daily B 5 5 Mine ore", "daily C 0 2 Bake bread", "frames 2");
            Assert.Equal("native", game.Host.Hud);
            // The open quests A and C come first in the order they were added, then the completed
            // B with a check mark. "2/3 LEFT" means two open quests out of three.
            Assert.Equal(new[] { "1,250", "DAILY QUESTS", "2/3 LEFT", "Catch fish", "1/4", "Bake bread", "0/2", "Mine ore", "5/5", "✔" }, game.Texts);
        }

        [Fact]
        public void CardDocksUnderTheCurrencyBadge()
        {
            TestGame game = new TestGame();
            game.Start("currency 12,450", "daily A 1 4 Catch fish", "frames 2");
            // The badge spans x 1696..1896 and y 16..72; the default gap is 8.
            Rect card = game.Host.Card.Value;
            Assert.Equal("native", game.Host.Hud);
            // The card's top is the badge's bottom plus the gap, 72 + 8 = 80, and its right edge
            // lines up with the badge's right edge at 1896.
            Assert.Equal(80f, card.y, 1);
            Assert.Equal(1896f, card.xMax, 1);
        }

        [Fact]
        public void LegacyHudDrawsTheCardWithoutTheCurrencyLabel()
        {
            TestGame game = new TestGame();
            game.Start("daily A 1 4 Catch fish", "frames 2");
            Assert.Equal("legacy", game.Host.Hud);
            // With no currency label the legacy HUD still draws the card, and the total still
            // reads 3 from the game's count.
            Assert.Equal(new[] { "DAILY QUESTS", "1/3 LEFT", "Catch fish", "1/4" }, game.Texts);
            Assert.Contains("Currency HUD label not located", game.Log.ToString());
        }

        [Fact]
        public void PlacementSettingsComeFromTheConfigFile()
        {
            TestGame game = new TestGame("[Panel]\nCorner = BottomLeft\nHorizontalInset = 40\nVerticalInset = 30\nAutoScaleToResolution = false\nScale = 1.5\n");
            game.Start("currency 1,250", "daily A 1 4 Catch fish", "frames 2");
            // A bottom corner ignores the badge; 310 units wide at 1.5 * 0.95.
            Rect card = game.Host.Card.Value;
            Assert.Equal(40f, card.x, 1);
            Assert.Equal(1080f - 30f, card.yMax, 1);
            Assert.Equal(310f * 1.425f, card.width, 1);
        }

        [Fact]
        public void HiddenPanelDrawsNothing()
        {
            TestGame game = new TestGame("[Panel]\nVisible = false\n");
            game.Start("currency 1,250", "daily A 1 4 Catch fish", "frames 2");
            Assert.Equal("none", game.Host.Hud);
            // Neither a scene change nor twenty more frames bring the hidden panel back.
            game.Run("scene", "frames 20");
            Assert.Equal("none", game.Host.Hud);
        }

        [Fact]
        public void PinsPersistAcrossARestart()
        {
            TestGame game = new TestGame();
            game.Start("global G1 1 3 Slay the dragon", "daily D1 0 2 Bake bread", "menu open", "frames 6", "click D1", "click G1");
            // D1 is a daily row, so the click only logs that it has no pin. The click on G1 pins
            // the global mission.
            Assert.Contains("click D1: the row has no pin", game.Log.ToString());
            string config = File.ReadAllText(game.ConfigPath);
            Assert.Contains("PinnedMissions = G1", config);
            // Titles are saved as Base64 of the ID and Base64 of the title, joined by a colon.
            Assert.Contains("PinnedMissionTitles = " + Base64("G1") + ":" + Base64("Slay the dragon"), config);

            game.Start("currency 900", "frames 2");
            // After the restart no G1 mission exists, so the saved title is shown with a dash in
            // place of progress. "1/5" counts the pins against the limit of five.
            Assert.Equal(new[] { "PINNED QUESTS", "1/5", "Slay the dragon", "—" }, game.Texts.SkipWhile(text => text != "PINNED QUESTS"));
        }

        private static string Base64(string text) => System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

        [Fact]
        public void PinnedBlockShowsUnderTheCardWithLiveProgress()
        {
            TestGame game = new TestGame("[Pins]\nPinnedMissions = G1\n");
            game.Start("currency 900", "daily A 1 4 Catch fish", "global G1 1 3 Slay the dragon", "progress G1 2", "frames 2");
            Assert.Equal(new[] { "PINNED QUESTS", "1/5", "Slay the dragon", "2/3" }, game.Texts.SkipWhile(text => text != "PINNED QUESTS"));
            // The pinned block begins below the bottom of the last daily row.
            Assert.True(game.TextRect("PINNED QUESTS").y > game.TextRect("Catch fish").yMax);
        }

        [Fact]
        public void F9WritesTheDiagnosticReportIntoTheConfigFolder()
        {
            TestGame game = new TestGame();
            game.Start("key F9", "frames 1");
            string report = Path.Combine(game.Folder, "BepInEx", "config", "StonewardsDailyQuestTracker-diagnostic.txt");
            Assert.StartsWith("\uFEFFStonewards Daily Quest Tracker - API report v0.1.2", File.ReadAllText(report, new System.Text.UTF8Encoding(false)));
            Assert.Contains("Diagnostic report written to " + report, game.Log.ToString());
        }

        [Fact]
        public void NewSceneProbesForTheBadgeAgainAndForgetsTheQuestTotal()
        {
            int count = QuestManager.DAILY_QUESTS_COUNT;
            // A count of 0 makes the total come from the highest number of quests seen.
            QuestManager.DAILY_QUESTS_COUNT = 0;
            try
            {
                TestGame game = new TestGame();
                // Two failed probes, 8 s apart, end the search for this scene.
                game.Start("daily A 0 1 Catch fish", "daily B 0 1 Mine ore", "frames 100", "currency 1,250", "frames 100");
                // The badge appears only after the search has ended, so the card stays on the
                // legacy HUD.
                Assert.Equal("legacy", game.Host.Hud);
                QuestManager.Instance.CurrentDailyQuests.RemoveAt(1);
                game.Run("frames 1");
                // The remembered total of 2 is kept after one quest is removed, giving "1/2 LEFT".
                Assert.Contains("1/2 LEFT", game.Texts);

                // A new scene probes again and finds the badge, and it clears the total so that
                // only the one remaining quest counts.
                game.Run("scene", "frames 1");
                Assert.Equal("native", game.Host.Hud);
                Assert.Contains("1/1 LEFT", game.Texts);
            }
            finally { QuestManager.DAILY_QUESTS_COUNT = count; }
        }
    }
}
