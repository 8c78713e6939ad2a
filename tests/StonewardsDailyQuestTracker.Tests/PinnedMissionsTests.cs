/*
 * Checks how PinnedMissions cleans the saved pin list and titles read from config entries. It also
 * checks the five-pin limit, and that clicking in the missions menu pins and unpins. Saved titles
 * are ID:title pairs, with both parts in Base64, separated by "|".
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    public class PinnedMissionsTests
    {
        [Fact]
        public void SavedPinsAreCleanedAndTitlesThatEchoTheIdAreRefused()
        {
            TestGame game = new TestGame();
            game.NewWorld();
            ConfigFile config = new ConfigFile(game.ConfigPath);
            // Spaces are trimmed, and the repeated QUEST_DAILY_RUN, the empty entry and the
            // 201-character ID are dropped. That leaves six IDs, and F falls past the limit of
            // five.
            string ids = " QUEST_DAILY_RUN | B |QUEST_DAILY_RUN||" + new string('x', 201) + "|C|D|E|F";
            string titles = Pair("QUEST_DAILY_RUN", "daily run") + "|" + Pair("B", "Forge a blade") + "|" + Pair("F", "Not pinned");
            PinnedMissions pins = new PinnedMissions(config.Bind("Pins", "PinnedMissions", ids, ""), config.Bind("Pins", "PinnedMissionTitles", titles, ""), new ManualLogSource("test"));

            Assert.Equal(new[] { "QUEST_DAILY_RUN", "B", "C", "D", "E" }, pins.Read().Select(pin => pin.Id));
            // "daily run" only echoes its ID, so it is refused and a prompt to open MISSIONS shows
            // instead. F's title is ignored because F is not pinned.
            Assert.Equal(new[] { "Open MISSIONS for title", "Forge a blade" }, pins.Read().Take(2).Select(pin => pin.Title));
        }

        [Fact]
        public void SixthPinIsRefusedAndAClickUnpins()
        {
            TestGame game = new TestGame("[Pins]\nPinnedMissions = A|B|C|D|E\n");
            game.Start("global A 0 1 A", "global B 0 1 B", "global C 0 1 C", "global D 0 1 D", "global E 0 1 E", "global F 0 1 F",
                "menu open", "frames 6", "click F");
            Assert.Contains("You can pin at most 5 missions.", game.Log.ToString());
            // The refused sixth pin is not written to the config file.
            Assert.DoesNotContain("E|F", File.ReadAllText(game.ConfigPath));

            // Clicking an already pinned mission removes it from the list.
            game.Run("click A");
            Assert.Contains("PinnedMissions = B|C|D|E", File.ReadAllText(game.ConfigPath));
        }

        private static string Pair(string id, string title) => Convert.ToBase64String(Encoding.UTF8.GetBytes(id)) + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(title));
    }
}
