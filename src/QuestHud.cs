/*
 * Draws a small immediate-mode Unity GUI panel that lists daily quests in a chosen screen corner.
 * Draw is called on each GUI pass: it builds styles once, counts open quests and derives the
 * content height, then picks a scale and position, optionally docking below a currency badge
 * rectangle. It then pushes a GUI matrix so all later drawing uses fixed 310-unit-wide panel
 * coordinates. Open quests are listed first and completed ones follow when the mode is Mark, with
 * at most five rows and a footer for the rest. Truncated titles are cached per title, and
 * GUI.matrix and GUI.color are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StonewardsDailyQuestTracker
{
    /// <summary>
    /// Quiet gamified Daily Quests panel: one muted-gold accent, a gold bar for open quests and a
    /// pixel checkmark for completed ones, listed incomplete-first, completed kept as a record.
    /// </summary>
    internal sealed class QuestHud
    {
        private const float Width = 310f;
        private const float HeaderHeight = 32f;
        private const float ItemHeight = 30f;
        private const float FooterHeight = 18f;
        private const int MaxVisible = 5;
        private const float ReferenceWidth = 1920f;
        private const float ReferenceHeight = 1080f;
        private const float EdgeMargin = 8f;
        private const float PanelSizeBoost = 0.95f;

        private static readonly Color GoldFrame = new Color(0.72f, 0.64f, 0.48f, 1f);
        private static readonly Color MainFill = new Color(0.07450981f, 0.09019608f, 0.1254902f, 0.96f);
        private static readonly Color HeaderFill = new Color(0.29803923f, 0.18039216f, 0.1882353f, 1f);
        private static readonly Color GoldText = new Color(0.98f, 0.79f, 0.51f, 1f);
        private static readonly Color PrimaryText = new Color(0.98f, 0.9f, 0.76f, 1f);
        private static readonly Color SecondaryText = new Color(0.76f, 0.76f, 0.73f, 1f);
        private static readonly Color Success = new Color(0.47f, 0.87f, 0.56f, 1f);
        private static readonly Color RowDivider = new Color(0.71f, 0.63f, 0.48f, 0.27f);

        private GUIStyle _heading, _rowTitle, _rowDone, _rowCounter, _rowCounterDone, _subtle, _emptyTitle;
        private Font _font;

        public void Draw(List<QuestView> quests, PanelCorner anchor, int horizontalInset, int verticalInset, float requestedScale, float readabilityScale, bool autoScaleToResolution, CompletedQuestMode completedMode, bool showStatus, Rect? currencyBadge, int currencyGap, int totalDailyQuests, bool hasSeenDailyQuests, float unitsPerPixelX = 1f, float unitsPerPixelY = 1f, float originScreenX = 0f, float originScreenY = 0f)
        {
            // Styles are built on the first Draw; the null check on _heading stands for all seven,
            // because InitializeStyles assigns them together.
            if (_heading == null) InitializeStyles();

            // Count the quests still to do.
            int remaining = 0;
            for (int i = 0; i < quests.Count; i++)
                if (!quests[i].Completed) remaining++;

            // In Hide mode completed quests take no rows or height; in Mark mode every quest
            // counts toward rows and overflow.
            int visibleTotal = completedMode == CompletedQuestMode.Hide ? remaining : quests.Count;
            // The header denominator uses the larger of the listed count and the reported total,
            // so 3 listed with 2 open and a total of 5 reads "2/5 LEFT".
            int questTotal = Math.Max(quests.Count, totalDailyQuests);
            bool allCompleted = visibleTotal == 0;
            // Nothing is drawn only when there are no quests, no status was requested and daily
            // quests have never been seen.
            if (allCompleted && quests.Count == 0 && !showStatus && !hasSeenDailyQuests) return;
            int visible = Math.Min(visibleTotal, MaxVisible);
            int overflow = Math.Max(0, visibleTotal - visible);
            // Example: 5 visible rows give 32 + 5*30 + 5 = 187, plus 18 for the footer when more
            // are hidden; the all-completed message uses 32 + 39 = 71.
            float contentHeight = HeaderHeight + (allCompleted ? 39f : visible * ItemHeight + 5f) + (overflow > 0 ? FooterHeight : 0f);
            float readability = Mathf.Clamp(readabilityScale, 1f, 1.4f);
            // Example: requestedScale 1 and readability 1.2 give 1 * 1.2 * 0.95 = 1.14, which lies
            // inside the 0.55 to 1.8 clamp.
            float explicitScale = Mathf.Clamp(requestedScale * readability * PanelSizeBoost, 0.55f, 1.8f);
            // Taking the smaller ratio keeps the aspect ratio, so at 1280x720 both ratios are
            // 0.667 and the panel shrinks by a third.
            float resolutionScale = autoScaleToResolution
                ? Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight)
                : 1f;
            float scale = explicitScale * resolutionScale;
            // Caps the scale so the panel fits the screen minus an 8-pixel margin on each side, on
            // both axes.
            scale = Mathf.Min(scale, (Screen.width - EdgeMargin * 2f) / Width, (Screen.height - EdgeMargin * 2f) / contentHeight);
            // Docking applies only to the top-right corner, when a badge is given, its bottom edge
            // is not negative and it leaves at least 60 pixels to the screen bottom.
            bool useCurrencyBadgeDock = anchor == PanelCorner.TopRight && currencyBadge.HasValue && currencyBadge.Value.yMax >= 0f && currencyBadge.Value.yMax < Screen.height - 60f;
            float dockTop = useCurrencyBadgeDock ? currencyBadge.Value.yMax : 0f;
            float dockGap = Mathf.Max(0, currencyGap);
            // The currency badge is a hard anchor for this panel, so the scale is limited by
            // the room left below it. When the badge leaves no room for a readable panel, fall
            // back to the badge-less anchor instead of compressing the panel below legibility.
            if (useCurrencyBadgeDock)
            {
                float remainingHeight = Screen.height - EdgeMargin - dockTop - dockGap;
                // At least 48 pixels must remain below the badge. Otherwise the panel ignores the
                // badge and uses its normal corner position.
                if (remainingHeight >= 48f) scale = Mathf.Min(scale, remainingHeight / contentHeight);
                else useCurrencyBadgeDock = false;
            }
            if (autoScaleToResolution && !useCurrencyBadgeDock)
            {
                // Room is measured from the vertical inset (at least 8) to an 8-pixel bottom
                // margin. Below 72 pixels the limit is skipped rather than shrinking the panel
                // further.
                float availableHeight = Screen.height - Mathf.Max(EdgeMargin, verticalInset) - EdgeMargin;
                if (availableHeight >= 72f) scale = Mathf.Min(scale, availableHeight / contentHeight);
            }
            // A screen narrower or shorter than the two margins makes the scale zero or negative,
            // and drawing is skipped.
            if (scale <= 0f) return;

            float panelWidth = Width * scale, panelHeight = contentHeight * scale;
            bool isRight = anchor == PanelCorner.TopRight || anchor == PanelCorner.BottomRight;
            bool isBottom = anchor == PanelCorner.BottomRight || anchor == PanelCorner.BottomLeft;
            // Right corners subtract the inset and the scaled width from the screen width; left
            // corners use the inset directly, never less than the 8-pixel margin.
            float x = isRight
                ? Screen.width - Mathf.Max(EdgeMargin, horizontalInset) - panelWidth
                : Mathf.Max(EdgeMargin, horizontalInset);
            float y = isBottom
                ? Screen.height - Mathf.Max(EdgeMargin, verticalInset) - panelHeight
                : Mathf.Max(EdgeMargin, verticalInset);
            if (useCurrencyBadgeDock)
            {
                // When docked, the panel's right edge lines up with the badge's right edge, and
                // the panel sits one gap below the badge.
                x = currencyBadge.Value.xMax - panelWidth;
                y = dockTop + dockGap;
            }
            // Keeps the whole scaled panel inside the screen margins whatever the insets or badge
            // position.
            x = Mathf.Clamp(x, EdgeMargin, Screen.width - panelWidth - EdgeMargin);
            y = Mathf.Clamp(y, EdgeMargin, Screen.height - panelHeight - EdgeMargin);
            Matrix4x4 savedMatrix = GUI.matrix;
            Color savedColor = GUI.color;
            try
            {
                // Moves the origin to the panel's screen position relative to originScreenX/Y and
                // applies the scale, both converted by units per pixel. Every Rect after this is
                // in unscaled panel units.
                GUI.matrix = savedMatrix * Matrix4x4.TRS(new Vector3((x - originScreenX) * unitsPerPixelX, (y - originScreenY) * unitsPerPixelY, 0f), Quaternion.identity, new Vector3(scale * unitsPerPixelX, scale * unitsPerPixelY, 1f));
                DrawBackground(contentHeight);
                GUI.Label(new Rect(13f, 3f, 178f, 26f), "DAILY QUESTS", _heading);
                // The dash stands in for a count until any quest data has been seen.
                GUI.Label(new Rect(190f, 3f, 105f, 26f), (quests.Count == 0 && !hasSeenDailyQuests) ? "—" : remaining + "/" + questTotal + " LEFT", _rowCounter);
                if (allCompleted)
                {
                    // No record yet is not the same as nothing left.
                    bool noRecord = quests.Count == 0 && !hasSeenDailyQuests;
                    // Returning here still runs the finally block, so the matrix and color are
                    // restored.
                    GUI.Label(new Rect(13f, 37f, 284f, ItemHeight), noRecord ? "QUEST PROGRESS NOT DETECTED" : "ALL QUESTS COMPLETED", _emptyTitle);
                    return;
                }

                int drawn = 0;
                // The first pass draws open quests in list order, stopping at MaxVisible.
                for (int i = 0; i < quests.Count && drawn < MaxVisible; i++)
                {
                    QuestView quest = quests[i];
                    if (quest.Completed) continue;
                    DrawRow(quest, 35f + drawn * ItemHeight);
                    drawn++;
                }
                // The second pass shares the drawn counter, so completed rows fill only the slots
                // that open quests left, within the same cap of five.
                if (completedMode == CompletedQuestMode.Mark)
                    for (int i = 0; i < quests.Count && drawn < MaxVisible; i++)
                    {
                        QuestView quest = quests[i];
                        if (!quest.Completed) continue;
                        DrawRow(quest, 35f + drawn * ItemHeight);
                        drawn++;
                    }

                if (overflow > 0)
                {
                    // The footer sits directly under the last visible row, inside the 18 units
                    // added to contentHeight.
                    float footerY = 35f + visible * ItemHeight;
                    GUI.Label(new Rect(13f, footerY, 284f, 16f), "+ " + overflow + " MORE QUESTS", _subtle);
                }
            }
            finally { GUI.matrix = savedMatrix; GUI.color = savedColor; }
        }

        private void DrawBackground(float height)
        {
            // Notched main field, inner header fill, notched pixel frame and a gold rule under the header.
            DrawRect(7f, 0f, 296f, height, MainFill);
            // Two overlapping rectangles, one inset 7 units horizontally and one vertically, leave
            // the corners cut to form the notched outline.
            DrawRect(0f, 7f, Width, height - 14f, MainFill);
            DrawRect(7f, 2f, 296f, ItemHeight, HeaderFill);
            DrawRect(2f, 7f, 306f, 25f, HeaderFill);
            DrawFrame(Width, height);
            DrawRect(2f, 31f, 306f, 1f, GoldFrame);
            DrawRect(10f, 28f, 46f, 1f, GoldText);
        }

        private void DrawRow(QuestView q, float y)
        {
            // Completed quests get a pixel tick; open quests a gold bar.
            float titleX = q.Completed ? 33f : 16f;
            // The counter column starts at 240. Titles get 219 units when open and 202 when
            // completed, because the tick shifts them right.
            float counterWidth = 57f, titleWidth = 240f - titleX - 5f;
            if (q.Completed) DrawTick(7f, y + 7f);
            else DrawRect(8f, y + 6f, 2f, 17f, GoldText);

            GUIStyle title = q.Completed ? _rowDone : _rowTitle;
            GUI.Label(new Rect(titleX, y + 1f, titleWidth, 24f), FitText(q.Title, titleWidth, title, q.Completed), title);
            // Progress is capped at the target, so 7 of 5 shows "5/5"; without both numbers the
            // counter shows DONE or a dash.
            string counter = q.Progress.HasValue && q.Target.HasValue
                ? Math.Min(q.Progress.Value, q.Target.Value) + "/" + q.Target.Value
                : q.Completed ? "DONE" : "—";
            GUI.Label(new Rect(240f, y + 1f, counterWidth, 24f), counter, q.Completed ? _rowCounterDone : _rowCounter);
            // The divider is drawn 2 units above the row's bottom edge.
            DrawRect(11f, y + ItemHeight - 2f, 288f, 1f, RowDivider);
        }

        /// <summary>
        /// Seven 3x3 squares step down three times and up four times, making a check 21 units wide
        /// and 15 tall.
        /// </summary>
        private static void DrawTick(float x, float y)
        {
            // Pixel check mark.
            DrawRect(x, y + 6f, 3f, 3f, Success);
            DrawRect(x + 3f, y + 9f, 3f, 3f, Success);
            DrawRect(x + 6f, y + 12f, 3f, 3f, Success);
            DrawRect(x + 9f, y + 9f, 3f, 3f, Success);
            DrawRect(x + 12f, y + 6f, 3f, 3f, Success);
            DrawRect(x + 15f, y + 3f, 3f, 3f, Success);
            DrawRect(x + 18f, y, 3f, 3f, Success);
        }

        private string FitText(string value, float availableWidth, GUIStyle style, bool completed)
        {
            // A null or empty title is shown as a generic label and is not cached.
            if (string.IsNullOrEmpty(value)) return "Daily quest";
            // There is a separate cache for each completed state because the two states have
            // different title widths. Each cache therefore maps a title to one fitted result.
            Dictionary<string, string> cache = completed ? _fittedCompletedLabels : _fittedLabels;
            if (cache.TryGetValue(value, out string cached)) return cached;
            if (style.CalcSize(new GUIContent(value)).x <= availableWidth) { cache[value] = value; return value; }
            // Binary search for the longest prefix that still fits with an ellipsis appended; if
            // none fits, low stays 0 and only the ellipsis is shown.
            int low = 0, high = value.Length;
            while (low < high)
            {
                // Rounding the midpoint up lets low = middle always make progress, so the loop
                // ends.
                int middle = (low + high + 1) / 2;
                string candidate = value.Substring(0, middle) + "…";
                if (style.CalcSize(new GUIContent(candidate)).x <= availableWidth) low = middle;
                else high = middle - 1;
            }
            string fitted = value.Substring(0, low) + "…";
            cache[value] = fitted;
            return fitted;
        }

        private void InitializeStyles()
        {
            // Searches all loaded fonts. An exact match on the first name stops the search at
            // once, while the second name is kept only as a fallback.
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            foreach (Font font in fonts)
            {
                // Prefer the game's pixel font, falling back to its sibling.
                if (font != null && font.name == "Jersey10-Regular") { _font = font; break; }
                if (_font == null && font != null && font.name == "Jersey10-Regular2") _font = font;
            }
            if (_font == null)
            {
                // If the built-in font cannot be loaded, the exception is swallowed and _font
                // stays null.
                try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch (Exception) { }
            }
            _heading = MakeStyle(18, GoldText, TextAnchor.MiddleLeft);
            _rowTitle = MakeStyle(17, PrimaryText, TextAnchor.MiddleLeft);
            _rowDone = MakeStyle(17, Success, TextAnchor.MiddleLeft);
            _rowCounter = MakeStyle(16, GoldText, TextAnchor.MiddleRight);
            _rowCounterDone = MakeStyle(16, Success, TextAnchor.MiddleRight);
            _subtle = MakeStyle(13, SecondaryText, TextAnchor.MiddleCenter);
            _emptyTitle = MakeStyle(15, PrimaryText, TextAnchor.MiddleCenter);
        }
        private GUIStyle MakeStyle(int fontSize, Color color, TextAnchor alignment)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = _font,
                fontSize = fontSize,
                fontStyle = _font != null && _font.name.StartsWith("Jersey10", StringComparison.OrdinalIgnoreCase) ? FontStyle.Normal : FontStyle.Bold,
                normal = { textColor = color },
                alignment = alignment,
                wordWrap = false,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0)
            };
        }
        /// <summary>
        /// Tints the white texture with GUI.color and then restores the previous color. Negative
        /// sizes are clamped to zero.
        /// </summary>
        private static void DrawRect(float x, float y, float w, float h, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(x, y, Mathf.Max(0f, w), Mathf.Max(0f, h)), Texture2D.whiteTexture);
            GUI.color = old;
        }

        private static void DrawFrame(float width, float height)
        {
            // Notched 2px gold segments.
            DrawRect(8f, 0f, width - 16f, 2f, GoldFrame);
            DrawRect(5f, 2f, 3f, 2f, GoldFrame);
            DrawRect(2f, 5f, 3f, 2f, GoldFrame);
            DrawRect(width - 8f, 2f, 3f, 2f, GoldFrame);
            DrawRect(width - 5f, 5f, 3f, 2f, GoldFrame);
            DrawRect(0f, 7f, 2f, height - 14f, GoldFrame);
            DrawRect(width - 2f, 7f, 2f, height - 14f, GoldFrame);
            DrawRect(8f, height - 2f, width - 16f, 2f, GoldFrame);
            DrawRect(5f, height - 4f, 3f, 2f, GoldFrame);
            DrawRect(2f, height - 7f, 3f, 2f, GoldFrame);
            DrawRect(width - 8f, height - 4f, 3f, 2f, GoldFrame);
            DrawRect(width - 5f, height - 7f, 3f, 2f, GoldFrame);
        }

        /// <summary>
        /// Maps each raw title to its fitted text for open rows. Entries are added per distinct
        /// title and never removed.
        /// </summary>
        private readonly Dictionary<string, string> _fittedLabels = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _fittedCompletedLabels = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    internal enum CompletedQuestMode { Hide, Mark }
    internal enum PanelCorner { TopRight, TopLeft, BottomRight, BottomLeft }
}
