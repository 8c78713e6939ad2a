/*
 * Each test starts a TestGame, with config text where a setting must differ from its default, and
 * plays scenario lines through the host. It then checks which HUD draws, where the card sits or
 * which texts it shows from top to bottom. The theories run twice: once with a currency badge,
 * where the card draws natively and the first text on screen is skipped, and once without one,
 * where the legacy HUD draws.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    /// <summary>The card's rows and placement, drawn natively (with the currency badge) or by the legacy HUD.</summary>
    public class CardTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MarkModeListsFiveRowsAndCountsTheRest(bool native)
        {
            TestGame game = new TestGame();
            game.Start(native ? "currency 1,250" : "# no currency", "daily A 0 2 One", "daily DONE 2 2 Done", "daily B 0 2 Two",
                "daily C 0 2 Three", "daily D 0 2 Four", "daily E 0 2 Five", "daily F 0 2 Six", "frames 2");
            Assert.Equal(native ? "native" : "legacy", game.Host.Hud);
            // Seven dailies with DONE complete give 6/7 left; Mark lists the five open rows first,
            // and the remaining open quest plus the completed one make + 2 MORE QUESTS.
            Assert.Equal(new[] { "DAILY QUESTS", "6/7 LEFT", "One", "0/2", "Two", "0/2", "Three", "0/2", "Four", "0/2", "Five", "0/2", "+ 2 MORE QUESTS" },
                game.Texts.Skip(native ? 1 : 0));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HideModeLeavesCompletedQuestsOutAndShowsTheEmptyStates(bool native)
        {
            TestGame game = new TestGame("[Panel]\nCompletedQuests = Hide\n");
            game.Start(native ? "currency 1,250" : "# no currency", "frames 2");
            // Before any quest is seen, the count is a dash and the status line takes the rows'
            // place.
            Assert.Equal(new[] { "DAILY QUESTS", "—", "QUEST PROGRESS NOT DETECTED" }, game.Texts.Skip(native ? 1 : 0));

            game.Run("daily A 1 4 Open", "daily B 2 2 Done", "frames 1");
            Assert.Equal(new[] { "DAILY QUESTS", "1/3 LEFT", "Open", "1/4" }, game.Texts.Skip(native ? 1 : 0));

            game.Run("progress A 4", "frames 1");
            Assert.Equal(new[] { "DAILY QUESTS", "0/3 LEFT", "ALL QUESTS COMPLETED" }, game.Texts.Skip(native ? 1 : 0));
        }

        [Fact]
        public void NothingDrawsBeforeAnyQuestWithoutStatus()
        {
            TestGame game = new TestGame("[Panel]\nShowStatus = false\n");
            game.Start("frames 2");
            Assert.Equal("none", game.Host.Hud);
        }

        [Fact]
        public void CardFitsASmallScreen()
        {
            TestGame game = new TestGame();
            game.Start("screen 320 200", "daily A 0 2 One", "daily B 0 2 Two", "daily C 0 2 Three", "frames 2");
            Rect card = game.Host.Card.Value;
            // The card must stay 8 pixels inside every edge of the 320 by 200 screen.
            Assert.True(card.xMin >= 8f && card.xMax <= 312f && card.yMin >= 8f && card.yMax <= 192f, card.ToString());
        }

        [Fact]
        public void CardKeepsToItsCornerWithoutRoomUnderTheBadge()
        {
            TestGame game = new TestGame("[Panel]\nCurrencyGap = 1000\n");
            game.Start("currency 1,250", "daily A 0 2 One", "frames 2");
            Rect card = game.Host.Card.Value;
            Assert.Equal("native", game.Host.Hud);
            // A 1000-pixel gap leaves no room under the badge, so the card stays at its corner:
            // VerticalInset 96 from the top and HorizontalInset 24 from the right edge of the
            // 1920-pixel screen.
            Assert.Equal(96f, card.y, 1);
            Assert.Equal(1920f - 24f, card.xMax, 1);
        }

        [Fact]
        public void MissingNotificationHolderFallsBackToTheLegacyHud()
        {
            TestGame game = new TestGame();
            game.Start("currency 1,250", "daily A 0 2 One");
            TestGame.Find("QuestNotificationHolder").RemoveFromHierarchy();
            game.Run("frames 100");
            Assert.Equal("legacy", game.Host.Hud);
            // The fallback message must appear in exactly one log line over the 100 frames.
            Assert.Single(game.Log.ToString().Split('\n'), line => line.Contains("QuestNotificationHolder unavailable. Using legacy OnGUI HUD."));
        }
    }
}
