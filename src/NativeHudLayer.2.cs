using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsDailyQuestTracker
{
    /// <summary>
    /// Draws the daily-quest card as UI Toolkit elements placed next to the game's
    /// QuestNotificationHolder. While Attached is false, Sync does nothing, and the Retry warning
    /// says the legacy OnGUI HUD is used instead.
    /// </summary>
    internal sealed class NativeHudLayer
    {
        private const float Width = 310f, HeaderHeight = 32f, ItemHeight = 30f, FooterHeight = 18f;
        private const float EdgeMargin = 8f;
        private const int MaxRows = 5;
        private const float ReferenceWidth = 1920f;
        private const float ReferenceHeight = 1080f;
        private const float PanelSizeBoost = 0.95f;
        private const float RetrySeconds = 5f;
        private static readonly Color GoldFrame = new Color(0.72f, 0.64f, 0.48f, 1f);
        private static readonly Color MainFill = new Color(0.07450981f, 0.09019608f, 0.1254902f, 0.96f);
        private static readonly Color HeaderFill = new Color(0.29803923f, 0.18039216f, 0.1882353f, 1f);
        private static readonly Color GoldText = new Color(0.98f, 0.79f, 0.51f, 1f);
        private static readonly Color PrimaryText = new Color(0.98f, 0.90f, 0.76f, 1f);
        private static readonly Color SuccessText = new Color(0.47f, 0.87f, 0.56f, 1f);
        private static readonly Color RowDivider = new Color(0.71f, 0.63f, 0.48f, 0.27f);
        private readonly ManualLogSource _log;
        private VisualElement _panelRoot, _parent, _notificationBranch, _panel;
        private readonly VisualElement[] _backgroundPieces = new VisualElement[2];
        private readonly VisualElement[] _headerPieces = new VisualElement[2];
        private readonly VisualElement[] _framePieces = new VisualElement[12];
        private readonly VisualElement[] _bars = new VisualElement[MaxRows];
        private readonly Label[] _ticks = new Label[MaxRows], _titles = new Label[MaxRows], _counters = new Label[MaxRows];
        private readonly VisualElement[] _dividers = new VisualElement[MaxRows];
        private readonly bool[] _completedRows = new bool[MaxRows];
        private VisualElement _headerDivider, _headerAccent;
        private Label _heading, _count, _empty, _footer;
        private Font _font, _checkFont;
        private float _nextSearch, _previousX = float.NaN, _previousY = float.NaN, _previousSx = float.NaN, _previousSy = float.NaN, _previousHeight = float.NaN;
        private bool _reportedFailure;
        private List<QuestView> _previousQuests;
        private CompletedQuestMode _previousMode;
        private int _previousTotal = -1;
        private bool _previousHasSeen;
        public NativeHudLayer(ManualLogSource log) { _log = log; }
        /// <summary>
        /// Goes false as soon as the game moves the card or the holder to another parent or panel,
        /// and Attach then rebuilds everything.
        /// </summary>
        public bool Attached { get { return _panel != null && _parent != null && _panelRoot != null && _notificationBranch != null && _panel.parent == _parent && _notificationBranch.parent == _parent && _panel.panel != null && _panel.panel == _panelRoot.panel; } }
        public bool IsDrawing { get { return Attached && _panel.resolvedStyle.display != DisplayStyle.None && _panel.worldBound.width > 2f && _panel.worldBound.height > 2f; } }
        public void Attach(VisualElement root)
        {
            if (root == null || root.panel == null) { Detach(); return; }
            // Re-attaching to the same live root is a no-op. Any other state tears down the old
            // card before searching again.
            if (Attached && _panelRoot == root) return;
            if (_panel != null) Detach();
            // Throttles failed searches to one try every RetrySeconds (5 s), because Retry pushes
            // _nextSearch forward.
            if (Time.unscaledTime < _nextSearch) return;
            try
            {
                VisualElement branch = root.Q<VisualElement>("QuestNotificationHolder");
                if (branch == null || branch.panel != root.panel) { Retry("QuestNotificationHolder unavailable."); return; }
                VisualElement occluding = branch, parent = branch.parent;
                Rect viewport = root.worldBound;
                // Climbs from the notification holder to the first ancestor that roughly fills the
                // viewport. The card is added to that ancestor, and occluding ends up as the
                // ancestor's child that contains the holder.
                while (parent != null && !CoversViewport(parent.worldBound, viewport)) { occluding = parent; parent = parent.parent; }
                if (parent == null) { Retry("No screen-sized ancestor for QuestNotificationHolder."); return; }
                // Brings the notification branch in front of the newly added card so game
                // notifications draw over it.
                InitializeStyles(); BuildPanel(); parent.Add(_panel); occluding.BringToFront();
                _panelRoot = root; _parent = parent; _notificationBranch = occluding; _previousQuests = null; _previousHeight = float.NaN; _previousX = float.NaN; _reportedFailure = false;
                _log.LogInfo($"Native quest HUD inserted before notification branch '{occluding.name}'. No IMGUIContainer is used.");
            }
            catch (Exception exception) { Detach(); Retry("Native quest HUD failed: " + exception.Message); }
        }
        private void Retry(string reason)
        {
            _nextSearch = Time.unscaledTime + RetrySeconds;
            // Warns only once until a successful Attach clears the flag.
            if (_reportedFailure) return;
            _reportedFailure = true;
            _log.LogWarning(reason + " Using legacy OnGUI HUD.");
        }
        private static bool CoversViewport(Rect candidate, Rect viewport)
        {
            // Accepts an ancestor with at least 92% of the viewport's width and height whose edges
            // are within 4% of the viewport edges. For a 1920x1080 root, that means at least
            // 1766x993.6 with each edge within 76.8 or 43.2 pixels.
            return candidate.width >= viewport.width * 0.92f && candidate.height >= viewport.height * 0.92f && candidate.xMin <= viewport.xMin + viewport.width * 0.04f && candidate.yMin <= viewport.yMin + viewport.height * 0.04f && candidate.xMax >= viewport.xMax - viewport.width * 0.04f && candidate.yMax >= viewport.yMax - viewport.height * 0.04f;
        }
        public void Sync(List<QuestView> quests, bool visible, PanelCorner anchor, int horizontalInset, int verticalInset, float requestedScale, float readabilityScale, bool autoScaleToResolution, CompletedQuestMode completedMode, bool showStatus, Rect? currencyBadge, int currencyGap, int totalDailyQuests, bool hasSeenDailyQuests)
        {
            if (!Attached) return;
            int active = 0; foreach (QuestView quest in quests) if (!quest.Completed) active++;
            int remaining = completedMode == CompletedQuestMode.Remove ? active : quests.Count; bool empty = remaining == 0;
            // Hides the card when it is not visible, and also when there is nothing to report and
            // no status was requested.
            if (!visible || (empty && quests.Count == 0 && !showStatus && !hasSeenDailyQuests)) { _panel.style.display = DisplayStyle.None; return; }
            if (_panel.resolvedStyle.display == DisplayStyle.None) _panel.style.display = DisplayStyle.Flex;
            int rows = Math.Min(remaining, MaxRows), overflow = Math.Max(0, remaining - rows);
            // Logical height before scaling. Three rows give 32+90+5=127, an empty card gives
            // 32+39=71, and seven remaining give five rows plus a footer: 32+150+5+18=205.
            float logicalHeight = HeaderHeight + (empty ? 39f : rows * ItemHeight + 5f) + (overflow > 0 ? FooterHeight : 0f);
            // Readability is clamped to 1–1.4 and the product to 0.55–1.8. A request of 1 with
            // readability 1.2 gives 1*1.2*0.95=1.14.
            float manual = Mathf.Clamp(requestedScale * Mathf.Clamp(readabilityScale, 1f, 1.4f) * PanelSizeBoost, 0.55f, 1.8f);
            // The scale follows the smaller axis ratio against 1080p. At 2560x1440 the factor is
            // 1.333, so 1.14 becomes about 1.52.
            float profile = autoScaleToResolution ? Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight) : 1f;
            float scale = manual * profile;
            // Caps the scale so the card fits on screen inside an 8-pixel margin on every side.
            scale = Mathf.Min(scale, (Screen.width - EdgeMargin * 2f) / Width, (Screen.height - EdgeMargin * 2f) / logicalHeight);
            // Hangs below the currency badge only for the top-right corner, and only when the
            // badge's bottom edge is on screen with more than 60 pixels left under it.
            bool attachBelowCurrency = anchor == PanelCorner.TopRight && currencyBadge.HasValue && currencyBadge.Value.yMax >= 0f && currencyBadge.Value.yMax < Screen.height - 60f;
            float currencyBottom = attachBelowCurrency ? currencyBadge.Value.yMax : 0f;
            float verticalGap = Mathf.Max(0, currencyGap);
            if (attachBelowCurrency)
            {
                float available = Screen.height - EdgeMargin - currencyBottom - verticalGap;
                // Needs at least 48 pixels below the badge. With less room, it falls back to the
                // plain corner position.
                if (available >= EdgeMargin * 6f) scale = Mathf.Min(scale, available / logicalHeight);
                else attachBelowCurrency = false;
            }
            if (autoScaleToResolution && !attachBelowCurrency)
            {
                float availableHeight = Screen.height - Mathf.Max(EdgeMargin, verticalInset) - EdgeMargin;
                // Shrinks to the usable screen height only when at least 72 pixels are available.
                if (availableHeight >= EdgeMargin * 9f) scale = Mathf.Min(scale, availableHeight / logicalHeight);
            }
            // A zero or negative scale, for example on a tiny screen, leaves the previous layout
            // in place.
            if (scale <= 0f) return;
            float width = Width * scale, height = logicalHeight * scale;
            bool right = anchor == PanelCorner.TopRight || anchor == PanelCorner.BottomRight, bottom = anchor == PanelCorner.BottomRight || anchor == PanelCorner.BottomLeft;
            float left = right ? Screen.width - Mathf.Max(EdgeMargin, horizontalInset) - width : Mathf.Max(EdgeMargin, horizontalInset);
            float top = bottom ? Screen.height - Mathf.Max(EdgeMargin, verticalInset) - height : Mathf.Max(EdgeMargin, verticalInset);
            // Right-aligns the card to the badge's right edge and places it one gap below the
            // badge.
            if (attachBelowCurrency) { left = currencyBadge.Value.xMax - width; top = currencyBottom + verticalGap; }
            left = Mathf.Clamp(left, EdgeMargin, Screen.width - width - EdgeMargin); top = Mathf.Clamp(top, EdgeMargin, Screen.height - height - EdgeMargin);
            Rect rootRect = _panelRoot.worldBound, parentRect = _parent.worldBound;
            float unityScaleX = rootRect.width / Screen.width, unityScaleY = rootRect.height / Screen.height;
            // Converts screen pixels into panel units and makes them relative to the parent,
            // because style.left and style.top are measured from the parent. A 960-wide root on a
            // 1920-pixel screen gives a factor of 0.5.
            float visualLeft = left * unityScaleX - (parentRect.xMin - rootRect.xMin), visualTop = top * unityScaleY - (parentRect.yMin - rootRect.yMin);
            float layoutScaleX = scale * unityScaleX, layoutScaleY = scale * unityScaleY;
            // The 0.01 tolerance in Different avoids rewriting styles every frame for sub-pixel
            // changes.
            if (Different(visualLeft, _previousX) || Different(visualTop, _previousY)) { _panel.style.left = visualLeft; _panel.style.top = visualTop; _previousX = visualLeft; _previousY = visualTop; }
            bool layoutChanged = Different(layoutScaleX, _previousSx) || Different(layoutScaleY, _previousSy) || Different(logicalHeight, _previousHeight);
            if (layoutChanged) { Layout(layoutScaleX, layoutScaleY, logicalHeight, rows, overflow); _previousSx = layoutScaleX; _previousSy = layoutScaleY; _previousHeight = logicalHeight; }
            int total = Math.Max(quests.Count, totalDailyQuests);
            // Quests are compared by list instance, so changes are picked up when a new list is
            // passed. A layout change also forces a repopulate, because Populate positions titles
            // with the new _previousSx.
            if (!ReferenceEquals(_previousQuests, quests) || _previousMode != completedMode || _previousTotal != total || _previousHasSeen != hasSeenDailyQuests || layoutChanged) { Populate(quests, completedMode, active, total, rows, overflow, empty, hasSeenDailyQuests); _previousQuests = quests; _previousMode = completedMode; _previousTotal = total; _previousHasSeen = hasSeenDailyQuests; }
        }
        /// <summary>
        /// NaN marks a cached value as unset, so the first comparison after Attach or Detach always
        /// counts as changed.
        /// </summary>
        private static bool Different(float a, float b) { return float.IsNaN(b) || Mathf.Abs(a - b) > 0.01f; }
        private void InitializeStyles()
        {
            if (_font != null) return;
            foreach (Font candidate in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (candidate == null) continue;
                // An exact name match wins straight away. The variant ending in "2" is kept only
                // until an exact match turns up.
                if (candidate.name == "Jersey10-Regular") { _font = candidate; break; }
                if (_font == null && candidate.name == "Jersey10-Regular2") _font = candidate;
            }
            // Arial draws the check glyph, and it also becomes the text font when neither Jersey
            // font is loaded. If loading it throws, labels keep the default font.
            try { _checkFont = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch (Exception) { }
            if (_font == null) _font = _checkFont;
        }
        private void BuildPanel()
        {
            _panel = new VisualElement { name = "StonewardsDailyQuestTracker", pickingMode = PickingMode.Ignore }; _panel.style.position = Position.Absolute; _panel.style.backgroundColor = Color.clear; _panel.style.overflow = Overflow.Visible;
            for (int i = 0; i < _backgroundPieces.Length; i++) _backgroundPieces[i] = MakeRect(_panel, MainFill);
            for (int i = 0; i < _headerPieces.Length; i++) _headerPieces[i] = MakeRect(_panel, HeaderFill);
            for (int i = 0; i < _framePieces.Length; i++) _framePieces[i] = MakeRect(_panel, GoldFrame);
            _headerDivider = MakeRect(_panel, GoldFrame); _headerAccent = MakeRect(_panel, GoldText); _heading = MakeLabel(_panel, GoldText, TextAnchor.MiddleLeft); _count = MakeLabel(_panel, GoldText, TextAnchor.MiddleRight); _empty = MakeLabel(_panel, PrimaryText, TextAnchor.MiddleCenter); _footer = MakeLabel(_panel, GoldText, TextAnchor.MiddleCenter);
            _heading.text = "DAILY QUESTS";
            // All MaxRows rows are created up front. Populate only shows or hides them and changes
            // their text, so the element count never changes.
            for (int i = 0; i < MaxRows; i++) { _bars[i] = MakeRect(_panel, GoldText); _ticks[i] = MakeLabel(_panel, SuccessText, TextAnchor.MiddleLeft, _checkFont); _ticks[i].text = "✔"; _titles[i] = MakeLabel(_panel, PrimaryText, TextAnchor.MiddleLeft); _counters[i] = MakeLabel(_panel, GoldText, TextAnchor.MiddleRight); _dividers[i] = MakeRect(_panel, RowDivider); }
        }
        private static VisualElement MakeRect(VisualElement parent, Color color) { VisualElement rect = new VisualElement { pickingMode = PickingMode.Ignore }; rect.style.position = Position.Absolute; rect.style.backgroundColor = color; parent.Add(rect); return rect; }
        private Label MakeLabel(VisualElement parent, Color color, TextAnchor anchor, Font font = null) { Label label = new Label { pickingMode = PickingMode.Ignore }; label.style.position = Position.Absolute; label.style.color = color; label.style.unityTextAlign = anchor; label.style.whiteSpace = WhiteSpace.NoWrap; label.style.overflow = Overflow.Hidden; if (font != null || _font != null) label.style.unityFont = font ?? _font; parent.Add(label); return label; }
        private static void SetRect(VisualElement element, float x, float y, float width, float height, float sx, float sy) { element.style.left = x * sx; element.style.top = y * sy; element.style.width = Mathf.Max(0f, width * sx); element.style.height = Mathf.Max(0f, height * sy); }
        /// <summary>
        /// Font sizes never drop below 9 points, however small the scale is.
        /// </summary>
        private static void SetFont(Label label, float points, float sy) { label.style.fontSize = Mathf.Max(9f, points * sy); }
        private void Layout(float sx, float sy, float height, int rows, int overflow)
        {
            _panel.style.width = Width * sx; _panel.style.height = height * sy;
            // Card silhouette: 310 px wide with beveled corners and header/body seam.
            SetRect(_backgroundPieces[0], 7f, 0f, 296f, height, sx, sy); SetRect(_backgroundPieces[1], 0f, 7f, Width, height - 14f, sx, sy);
            // The two overlapping header rectangles form the beveled top corners, in the same way
            // as the background pair.
            SetRect(_headerPieces[0], 7f, 2f, 296f, 30f, sx, sy); SetRect(_headerPieces[1], 2f, 7f, 306f, 25f, sx, sy);
            SetRect(_framePieces[0], 8f, 0f, 294f, 2f, sx, sy); SetRect(_framePieces[1], 5f, 2f, 3f, 2f, sx, sy); SetRect(_framePieces[2], 2f, 5f, 3f, 2f, sx, sy); SetRect(_framePieces[3], 302f, 2f, 3f, 2f, sx, sy); SetRect(_framePieces[4], 305f, 5f, 3f, 2f, sx, sy);
            SetRect(_framePieces[5], 0f, 7f, 2f, height - 14f, sx, sy); SetRect(_framePieces[6], 308f, 7f, 2f, height - 14f, sx, sy);
            SetRect(_framePieces[7], 8f, height - 2f, 294f, 2f, sx, sy); SetRect(_framePieces[8], 5f, height - 4f, 3f, 2f, sx, sy); SetRect(_framePieces[9], 2f, height - 7f, 3f, 2f, sx, sy); SetRect(_framePieces[10], 302f, height - 4f, 3f, 2f, sx, sy); SetRect(_framePieces[11], 305f, height - 7f, 3f, 2f, sx, sy);
            SetRect(_headerDivider, 2f, 31f, 306f, 1f, sx, sy); SetRect(_headerAccent, 10f, 28f, 46f, 1f, sx, sy); SetRect(_heading, 13f, 3f, 178f, 26f, sx, sy); SetRect(_count, 190f, 3f, 105f, 26f, sx, sy);
            SetRect(_empty, 13f, 37f, 284f, ItemHeight, sx, sy); SetRect(_footer, 13f, 35f + rows * ItemHeight, 284f, 16f, sx, sy);
            SetFont(_heading, 18f, sy); SetFont(_count, 16f, sy); SetFont(_empty, 15f, sy); SetFont(_footer, 13f, sy);
            for (int i = 0; i < MaxRows; i++)
            {
                float y = 35f + i * ItemHeight; SetRect(_bars[i], 8f, y + 6f, 2f, ItemHeight - 13f, sx, sy); SetRect(_ticks[i], 7f, y + 2f, 24f, 24f, sx, sy); SetRect(_titles[i], 16f, y + 1f, 219f, 24f, sx, sy); SetRect(_counters[i], 240f, y + 1f, 57f, 24f, sx, sy); SetRect(_dividers[i], 11f, y + ItemHeight - 2f, 288f, 1f, sx, sy);
                SetFont(_ticks[i], 19f, sy); SetFont(_titles[i], 17f, sy); SetFont(_counters[i], 16f, sy);
            }
        }
        private void Populate(List<QuestView> quests, CompletedQuestMode mode, int remaining, int total, int rows, int overflow, bool empty, bool hasSeenDailyQuests)
        {
            _count.text = quests.Count == 0 && !hasSeenDailyQuests ? "—" : remaining + "/" + total + " LEFT"; _empty.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None; _empty.text = quests.Count == 0 && !hasSeenDailyQuests ? "QUEST PROGRESS NOT DETECTED" : "ALL QUESTS COMPLETED"; _footer.style.display = overflow > 0 ? DisplayStyle.Flex : DisplayStyle.None; _footer.text = "+ " + overflow + " MORE QUESTS";
            int shown = 0;
            // In Mark mode, a first pass lists open quests and a second lists completed ones.
            // Every other mode runs only the open-quest pass.
            for (int pass = mode == CompletedQuestMode.Mark ? 2 : 1, target = 0; target < pass; target++)
            {
                for (int i = 0; i < quests.Count && shown < MaxRows; i++)
                {
                    QuestView quest = quests[i]; if (quest.Completed != (target == 1)) continue;
                    bool completed = quest.Completed; _completedRows[shown] = completed; _bars[shown].style.display = completed ? DisplayStyle.None : DisplayStyle.Flex; _ticks[shown].style.display = completed ? DisplayStyle.Flex : DisplayStyle.None; _titles[shown].style.color = completed ? SuccessText : PrimaryText; _counters[shown].style.color = completed ? SuccessText : GoldText;
                    _titles[shown].text = quest.Title ?? "Daily quest";
                    // Progress is clamped to the target, so 7 of 5 shows as 5/5. Missing numbers
                    // show DONE or a dash.
                    _counters[shown].text = quest.Progress.HasValue && quest.Target.HasValue ? (Math.Min(quest.Progress.Value, quest.Target.Value) + "/" + quest.Target.Value) : (completed ? "DONE" : "—");
                    // Completed rows shift the title right by 17 units to make room for the tick,
                    // and narrow it by the same amount.
                    _titles[shown].style.left = (completed ? 33f : 16f) * _previousSx; _titles[shown].style.width = (completed ? 202f : 219f) * _previousSx; shown++;
                }
            }
            // Hides every row past the shown count and makes each row's bar or tick match its
            // stored completed state.
            for (int i = 0; i < MaxRows; i++)
            {
                bool visible = i < shown;
                _bars[i].style.display = visible && !_completedRows[i] ? DisplayStyle.Flex : DisplayStyle.None;
                _ticks[i].style.display = visible && _completedRows[i] ? DisplayStyle.Flex : DisplayStyle.None;
                _titles[i].style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                _counters[i].style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                _dividers[i].style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
        /// <summary>
        /// Clears every cached position and scale so the next Attach writes all styles again.
        /// Errors from removing the card are ignored.
        /// </summary>
        public void Detach() { if (_panel != null) { try { _panel.RemoveFromHierarchy(); } catch (Exception) { } } _panel = null; _panelRoot = null; _parent = null; _notificationBranch = null; _previousQuests = null; _previousX = float.NaN; _previousY = float.NaN; _previousSx = float.NaN; _previousSy = float.NaN; _previousHeight = float.NaN; }
    }
}
