/*
 * Checks how DailyQuestReader turns the game's selected daily quests into QuestView rows. The
 * tests cover which missions match and which are skipped. They also cover how titles and
 * completion fall back, and how the total is kept for a session. Each test builds a fresh world,
 * and one reader is called repeatedly where session state matters.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    public class DailyQuestReaderTests
    {
        [Fact]
        public void MatchesSelectedQuestsToUsableDailyMissionsOnly()
        {
            TestGame game = new TestGame();
            GameWorld world = game.NewWorld();
            // SAME uses the mission's own QuestSO. BYID gets a separate QuestSO with the same ID
            // and still matches.
            world.AddDaily("SAME", 1, 4, "Same object");
            world.AddDaily("BYID", 2, 4, "Same ID");
            world.FindMission("BYID").QuestSO = new QuestSO { ID = "BYID" };
            // An empty ID, a GLOBAL mission type, a NaN target and a zero target each drop the
            // quest from the result.
            world.AddDaily("", 1, 4, "Empty ID");
            world.FindMission("").QuestSO = new QuestSO { ID = "" };
            world.AddDaily("GLOBAL", 1, 4, "Global kind");
            world.FindMission("GLOBAL").missionType = MissionType.GLOBAL;
            world.AddDaily("NAN", 1, float.NaN, "NaN target");
            world.AddDaily("ZERO", 1, 0, "Zero target");
            DailyQuestReader reader = new DailyQuestReader(new ManualLogSource("test"));

            // The result keeps the order in which the quests were added.
            Assert.Equal(new[] { "SAME", "BYID" }, reader.ReadDailyQuests().Select(quest => quest.Id));
        }

        [Fact]
        public void CompletionAndTitlesFallBack()
        {
            TestGame game = new TestGame();
            GameWorld world = game.NewWorld();
            world.AddDaily("OPEN", 4.6f, 5, "Open quest");
            world.AddDaily("GAME", 1, 4, "Done by the game");
            world.Complete("GAME");
            // A whitespace title falls back to the mission's Title, and targetAlreadyReached alone
            // marks the quest done.
            world.AddDaily("FLAG", 1, 4, " ");
            world.FindMission("FLAG").targetAlreadyReached = true;
            world.FindMission("FLAG").Title = "From the title";
            // An empty title falls back to the ID, and 6 of 5 counts as complete from the values
            // alone.
            world.AddDaily("VALUES", 6, 5, "");

            List<QuestView> quests = new DailyQuestReader(new ManualLogSource("test")).ReadDailyQuests();
            // 4.6 of 5 shows as 5/5 but is not complete.
            Assert.Equal(new[] { "Open quest", "Done by the game", "From the title", "VALUES" }, quests.Select(quest => quest.Title));
            Assert.Equal(new[] { false, true, true, true }, quests.Select(quest => quest.Completed));
            Assert.Equal(5, quests[0].Progress);
            Assert.Equal(5, quests[0].Target);
        }

        [Fact]
        public void TotalTakesTheGamesCountOrTheHighestSelectionSeen()
        {
            // The static count is saved here and restored in finally so that later tests see the
            // game's value.
            int count = QuestManager.DAILY_QUESTS_COUNT;
            try
            {
                TestGame game = new TestGame();
                GameWorld world = game.NewWorld();
                world.AddDaily("A", 0, 1, "A");
                world.AddDaily("B", 0, 1, "B");
                DailyQuestReader reader = new DailyQuestReader(new ManualLogSource("test"));
                reader.ReadDailyQuests();
                // Only two quests were added, so the expected 3 comes from the game's count and
                // not from the selection.
                Assert.Equal(3, reader.TotalDailyQuests);

                // A count outside 1 to 64 is ignored.
                QuestManager.DAILY_QUESTS_COUNT = 65;
                reader.ResetSession();
                reader.ReadDailyQuests();
                QuestManager.Instance.CurrentDailyQuests.RemoveAt(1);
                reader.ReadDailyQuests();
                // With 65 ignored, the total is the highest number seen since ResetSession, which
                // is 2. It stays 2 after one quest is removed.
                Assert.Equal(2, reader.TotalDailyQuests);
            }
            finally { QuestManager.DAILY_QUESTS_COUNT = count; }
        }

        [Fact]
        public void NoMatchWarnsOnceUntilTheSessionResets()
        {
            TestGame game = new TestGame();
            game.NewWorld().AddGlobal("G", 0, 1, "Global only");
            DailyQuestReader reader = new DailyQuestReader(new ManualLogSource("test"));
            reader.ReadDailyQuests();
            reader.ReadDailyQuests();
            reader.ResetSession();
            reader.ReadDailyQuests();
            // Splitting on the message gives one piece more than the number of times it appears.
            // Two reads before the reset warn once and the read after warns again, so the count is
            // 2.
            Assert.Equal(2, game.Log.ToString().Split("No selected daily quests matched").Length - 1);
        }
    }
}
