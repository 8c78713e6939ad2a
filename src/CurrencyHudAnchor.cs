/*
 * Finds a numeric currency label in the game's UI Toolkit documents and reports its on-screen
 * rectangle so another panel can be placed beside it. RefreshIfNeeded drives the search: it keeps
 * a label while that label stays attached to a panel. Otherwise it runs Discover at most once per
 * eight seconds and at most twice until Reset is called. Discover walks the visual trees of the
 * active documents and scores labels in the top-right region. It caches the best label and an
 * enclosing compact badge, which TryGetBadgeBounds and TryGetPanelRoot then read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsDailyQuestTracker
{
    internal sealed class CurrencyHudAnchor
    {
        private const float RetrySeconds = 8f;
        private const int MaxAttemptsPerScene = 2;
        /// <summary>
        /// Element budget shared by every document in one Discover call, not counted per document.
        /// </summary>
        private const int MaxVisitedElements = 3500;
        private readonly ManualLogSource _log;
        private TextElement _currencyLabel;
        /// <summary>
        /// Either the label itself or one of its ancestors picked by FindCompactBadge.
        /// </summary>
        private VisualElement _badge;
        /// <summary>
        /// Unscaled time before which RefreshIfNeeded will not start another discovery.
        /// </summary>
        private float _nextProbe;
        private int _lastWidth;
        private int _lastHeight;
        /// <summary>
        /// Keeps warnings to one per failure streak; a successful discovery clears it.
        /// </summary>
        private bool _loggedFailure;
        private int _attemptCount;

        public CurrencyHudAnchor(ManualLogSource log) { _log = log; }

        public void Reset()
        {
            _currencyLabel = null; _badge = null; _nextProbe = 0.0f; _lastWidth = 0;
            _lastHeight = 0; _loggedFailure = false; _attemptCount = 0;
        }

        public void RefreshIfNeeded()
        {
            if (Screen.width != _lastWidth || Screen.height != _lastHeight)
            {
                _lastWidth = Screen.width; _lastHeight = Screen.height;
                if (_currencyLabel == null || _currencyLabel.panel == null) _nextProbe = 0.0f;
            }
            // A null panel means the cached label was detached from its tree, so it is dropped and
            // rediscovered.
            if (_currencyLabel != null && _currencyLabel.panel != null) return;
            _currencyLabel = null; _badge = null;
            if (_attemptCount >= MaxAttemptsPerScene || Time.unscaledTime < _nextProbe) return;
            // The next probe time is set before Discover runs, so a failing discovery still waits
            // the full interval.
            _nextProbe = Time.unscaledTime + RetrySeconds;
            _attemptCount++;
            Discover();
        }

        public bool TryGetPanelRoot(out VisualElement root)
        {
            root = null;
            if (_currencyLabel == null || _currencyLabel.panel == null) return false;
            root = _currencyLabel.panel.visualTree;
            // The root must be attached and larger than 1 px in both dimensions to count.
            return root != null && root.panel != null && root.worldBound.width > 1.0f && root.worldBound.height > 1.0f;
        }

        public bool TryGetBadgeBounds(out Rect bounds)
        {
            bounds = new Rect();
            if (_currencyLabel == null || _currencyLabel.panel == null) return false;
            // Any exception while reading style or layout drops both cached elements so the next
            // RefreshIfNeeded searches again.
            try
            {
                if (!IsVisible(_currencyLabel)) return false;
                // The badge is used only while it is on the label's panel; otherwise the label's
                // own bounds are measured.
                return TryScreenBounds(_badge != null && _badge.panel == _currencyLabel.panel ? _badge : _currencyLabel, out bounds)
                    && bounds.width > 1.0f && bounds.height > 1.0f;
            }
            catch (Exception) { _currencyLabel = null; _badge = null; return false; }
        }

        private void Discover()
        {
            try
            {
                UIDocument[] documents = Resources.FindObjectsOfTypeAll<UIDocument>();
                int remaining = MaxVisitedElements;
                float best = float.NegativeInfinity;
                TextElement bestLabel = null;
                VisualElement bestBadge = null;
                foreach (UIDocument document in documents)
                {
                    if (remaining <= 0) break;
                    if (document == null || !document.gameObject.scene.IsValid() || !document.gameObject.activeInHierarchy) continue;
                    VisualElement root = document.rootVisualElement;
                    if (root == null || root.panel == null) continue;
                    Stack<VisualElement> stack = new Stack<VisualElement>();
                    stack.Push(root);
                    while (stack.Count > 0 && remaining-- > 0)
                    {
                        VisualElement element = stack.Pop();
                        TextElement label = element as TextElement;
                        // The label must lie in the top-right corner: on a 1920x1080 screen, xMin
                        // > 1209.6 and yMax < 248.4.
                        if (label != null && HasCurrencyNumber(label.text) && IsVisible(label)
                            && TryScreenBounds(label, out Rect bounds) && bounds.xMin > Screen.width * 0.63f
                            && bounds.yMin >= 0.0f && bounds.yMax < Screen.height * 0.23f)
                        {
                            // Further right and higher up scores more. For example, xMax 1900 and
                            // yMin 20 on 1920x1080 give 1.979 - 0.019 ≈ 1.96. Position alone stays
                            // at or below 2, so the keyword bonus of 4 outranks any position.
                            float score = bounds.xMax / Screen.width * 2.0f - bounds.yMin / Screen.height;
                            if (CurrencyKeywordNearby(label)) score += 4.0f;
                            if (label.text.Trim().Length >= 4) score += 0.2f;
                            // Strict comparison keeps the earlier label on a tie.
                            if (score > best)
                            {
                                best = score; bestLabel = label;
                                bestBadge = FindCompactBadge(label, bounds);
                            }
                        }
                        // Children are pushed in reverse so they pop in document order, giving a
                        // pre-order walk.
                        for (int index = element.childCount - 1; index >= 0; index--) stack.Push(element.ElementAt(index));
                    }
                }
                if (bestLabel != null)
                {
                    _currencyLabel = bestLabel;
                    _badge = bestBadge ?? bestLabel;
                    _loggedFailure = false;
                    _log.LogInfo("Currency HUD label located. Daily quest panel will follow the badge's live screen position.");
                }
                else if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    _log.LogWarning("Currency HUD label not located. Using manual top-right offsets until the native currency UI can be identified.");
                }
            }
            catch (Exception ex)
            {
                if (!_loggedFailure)
                {
                    _loggedFailure = true; _log.LogWarning("Currency HUD anchor discovery failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Accepts text made only of digits, whitespace, commas, periods and no-break spaces, with
        /// 2 to 9 digits. "1,250" passes with 3 digits; "7" and "x5" are rejected.
        /// </summary>
        private static bool HasCurrencyNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int digits = 0;
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9') digits++;
                else if (!char.IsWhiteSpace(c) && c != ',' && c != '.' && c != '\u00A0') return false;
            }
            return digits >= 2 && digits <= 9;
        }

        private static bool CurrencyKeywordNearby(VisualElement element)
        {
            int depth = 0;
            VisualElement current = element;
            // Checks the element and at most three ancestors against names and USS classes.
            while (current != null && depth++ < 4)
            {
                if (HasCurrencyKeyword(current.name)) return true;
                foreach (string className in current.GetClasses())
                {
                    if (HasCurrencyKeyword(className)) return true;
                }
                current = current.parent;
            }
            return false;
        }

        private static bool HasCurrencyKeyword(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            string lower = value.ToLowerInvariant();
            return lower.Contains("currency") || lower.Contains("money") || lower.Contains("coin")
                || lower.Contains("gold") || lower.Contains("metacurrency");
        }

        private static VisualElement FindCompactBadge(VisualElement label, Rect textBounds)
        {
            VisualElement best = label;
            int depth = 0;
            // Climbs up to five ancestors and stops at the first one that cannot be measured,
            // exceeds 390x110, or is smaller than the text.
            for (VisualElement current = label.parent; current != null && depth++ < 5; current = current.parent)
            {
                if (!TryScreenBounds(current, out Rect bounds) || bounds.width > 390.0f || bounds.height > 110.0f
                    || bounds.width < textBounds.width || bounds.height < textBounds.height) break;
                best = current;
            }
            return best;
        }

        private static bool IsVisible(VisualElement element)
        {
            // Any hidden, undisplayed or near-transparent ancestor hides the element, even if its
            // own style is visible.
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None || current.resolvedStyle.visibility == Visibility.Hidden
                    || current.resolvedStyle.opacity <= 0.01f) return false;
            }
            return element.panel != null;
        }

        private static bool TryScreenBounds(VisualElement element, out Rect rect)
        {
            rect = new Rect();
            if (element == null || element.panel == null) return false;
            Rect panelBounds = element.panel.visualTree.worldBound;
            Rect bounds = element.worldBound;
            if (panelBounds.width <= 0.0f || panelBounds.height <= 0.0f || bounds.width <= 0.0f || bounds.height <= 0.0f)
                return false;
            // Panel coordinates map to screen pixels by the ratio of sizes. For example, a 960x540
            // panel on 1920x1080 gives a scale of 2, so an element at (800,10) sized 100x30
            // becomes (1600,20) sized 200x60.
            float scaleX = Screen.width / panelBounds.width;
            float scaleY = Screen.height / panelBounds.height;
            rect = new Rect((bounds.xMin - panelBounds.xMin) * scaleX, (bounds.yMin - panelBounds.yMin) * scaleY,
                bounds.width * scaleX, bounds.height * scaleY);
            // Allows 1 px of overflow on each edge for rounding; anything further off-screen is
            // rejected.
            return rect.xMin >= -1.0f && rect.yMin >= -1.0f
                && rect.xMax <= Screen.width + 1.0f && rect.yMax <= Screen.height + 1.0f;
        }
    }
}
