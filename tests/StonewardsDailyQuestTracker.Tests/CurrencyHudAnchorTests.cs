/*
 * Checks how CurrencyHudAnchor finds the on-screen currency label in a fake game world. The label
 * counts only when its text is two to nine digits with separators, and only when it sits in the
 * top-right. Each test builds a world, creates the anchor and calls RefreshIfNeeded before it asks
 * for the badge bounds or the panel root.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace StonewardsDailyQuestTracker.Tests
{
    public class CurrencyHudAnchorTests
    {
        [Theory]
        [InlineData("1 234.5", true)]
        [InlineData("7", false)]
        [InlineData("1234567890", false)]
        [InlineData("12 gold", false)]
        public void CurrencyTextHasTwoToNineDigitsAndSeparatorsOnly(string text, bool found)
        {
            TestGame game = new TestGame();
            game.NewWorld().ShowCurrency(text);
            CurrencyHudAnchor anchor = new CurrencyHudAnchor(new ManualLogSource("test"));
            anchor.RefreshIfNeeded();
            // "1 234.5" passes with five digits, a space and a dot; one digit, ten digits or a
            // letter reject the label.
            Assert.Equal(found, anchor.TryGetBadgeBounds(out Rect _));
        }

        [Fact]
        public void OnlyATopRightLabelCountsAndItsCompactBadgeIsReported()
        {
            TestGame game = new TestGame();
            game.NewWorld().ShowCurrency("12,450");
            CurrencyHudAnchor anchor = new CurrencyHudAnchor(new ManualLogSource("test"));
            anchor.RefreshIfNeeded();
            Assert.True(anchor.TryGetBadgeBounds(out Rect badge));
            Assert.Equal((1696f, 16f, 200f, 56f), (badge.x, badge.y, badge.width, badge.height));
            Assert.True(anchor.TryGetPanelRoot(out VisualElement root));
            // The root has no parent, so it is the top of the panel's element tree.
            Assert.Null(root.parent);

            // The same badge moved to the left half of the screen is not the currency label.
            TestGame.Find("Badge").style.right = 1500f;
            // Reset comes before RefreshIfNeeded so that the second lookup starts over.
            anchor.Reset();
            anchor.RefreshIfNeeded();
            Assert.False(anchor.TryGetBadgeBounds(out Rect _));
        }
    }
}
