/*
 * Wires the tracker's parts to the engine's callbacks. Awake binds the settings, builds the
 * reader, both HUDs, the currency anchor and the pinned missions, and hooks scene loads to reset
 * the anchor and the reader's session. Each Update reads the daily quests and the pinned missions,
 * looks up the currency panel root and badge, and hands everything to the native layer. OnGUI
 * draws the same quest list and badge rectangle through the legacy HUD, but only while the native
 * layer reports it is not drawing, so at most one card draws. The quest list and the badge are the
 * state the two callbacks share: Update writes them and OnGUI reads them.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace StonewardsDailyQuestTracker
{
    /// <summary>
    /// The plugin's start: binds the settings, creates the parts and runs them every frame. The native
    /// card draws while it can; otherwise OnGUI draws the legacy card.
    /// </summary>
    [BepInPlugin("stonewards.dailyquesttracker", "Stonewards Daily Quest Tracker", "0.1.2")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Settings are read through Value every frame, so a value changed while the game runs
        /// takes effect on the next frame.
        /// </summary>
        private ConfigEntry<bool> _visible, _autoScaleToResolution, _showStatus;
        private ConfigEntry<PanelCorner> _corner;
        private ConfigEntry<int> _horizontalInset, _verticalInset, _currencyGap;
        private ConfigEntry<float> _scale, _readabilityScale;
        private ConfigEntry<CompletedQuestMode> _completedQuests;
        private DailyQuestReader _reader;
        private QuestHud _questHud;
        private NativeHudLayer _nativeHud;
        private CurrencyHudAnchor _currencyAnchor;
        private PinnedMissions _pinnedMissions;
        /// <summary>
        /// Starts empty rather than null, so an OnGUI before the first Update draws an empty list.
        /// </summary>
        private List<QuestView> _quests = new List<QuestView>();
        /// <summary>
        /// Null when no badge bounds were found this frame; both HUDs get the same value.
        /// </summary>
        private Rect? _currencyBadge;

        private void Awake()
        {
            _visible = Config.Bind("Panel", "Visible", true, "Show the daily quest card.");
            _corner = Config.Bind("Panel", "Corner", PanelCorner.TopRight, "Screen corner of the card: TopRight, TopLeft, BottomRight or BottomLeft.");
            _horizontalInset = Config.Bind("Panel", "HorizontalInset", 24, "Pixels between the card and the left or right screen edge.");
            _verticalInset = Config.Bind("Panel", "VerticalInset", 96, "Pixels between the card and the top or bottom screen edge.");
            _scale = Config.Bind("Panel", "Scale", 1f, "Size of the card.");
            _readabilityScale = Config.Bind("Panel", "ReadabilityScale", 1f, "Extra size for reading, from 1 to 1.4.");
            _autoScaleToResolution = Config.Bind("Panel", "AutoScaleToResolution", true, "Scale the card with the screen resolution.");
            _completedQuests = Config.Bind("Panel", "CompletedQuests", CompletedQuestMode.Mark, "Mark lists completed quests after the open ones; Hide leaves them out.");
            _showStatus = Config.Bind("Panel", "ShowStatus", true, "Show the card even before any daily quest is detected.");
            _currencyGap = Config.Bind("Panel", "CurrencyGap", 8, "Pixels between the currency badge and the card docked under it.");
            // The pin settings are handed to PinnedMissions and not kept here.
            ConfigEntry<string> pins = Config.Bind("Pins", "PinnedMissions", "", "IDs of the pinned global missions, separated by |.");
            ConfigEntry<string> pinTitles = Config.Bind("Pins", "PinnedMissionTitles", "", "Titles of the pinned missions, as base64 ID:title pairs separated by |.");

            _reader = new DailyQuestReader(Logger);
            _questHud = new QuestHud();
            _nativeHud = new NativeHudLayer(Logger);
            _currencyAnchor = new CurrencyHudAnchor(Logger);
            _pinnedMissions = new PinnedMissions(pins, pinTitles, Logger);
            // Runs for every loaded scene, whatever its load mode.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                _currencyAnchor.Reset();
                _reader.ResetSession();
            };
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9)) Logger.LogInfo("Diagnostic report written to " + QuestDiagnostics.Export("F9"));
            _pinnedMissions.UpdateMenu();
            _currencyAnchor.RefreshIfNeeded();
            _quests = _reader.ReadDailyQuests();
            List<QuestView> pinned = _pinnedMissions.Read();
            _currencyAnchor.TryGetPanelRoot(out VisualElement root);
            _nativeHud.Attach(root);
            _currencyBadge = _currencyAnchor.TryGetBadgeBounds(out Rect badge) ? badge : (Rect?)null;
            _nativeHud.Sync(_quests, _visible.Value, _corner.Value, _horizontalInset.Value, _verticalInset.Value, _scale.Value, _readabilityScale.Value,
                _autoScaleToResolution.Value, _completedQuests.Value, _showStatus.Value, _currencyBadge, _currencyGap.Value,
                _reader.TotalDailyQuests, _reader.HasSeenDailyQuests, pinned);
        }

        private void OnGUI()
        {
            // Sync already received the Visible setting; here it only stops the legacy card.
            if (!_visible.Value || _nativeHud.IsDrawing) return;
            _questHud.Draw(_quests, _corner.Value, _horizontalInset.Value, _verticalInset.Value, _scale.Value, _readabilityScale.Value,
                _autoScaleToResolution.Value, _completedQuests.Value, _showStatus.Value, _currencyBadge, _currencyGap.Value,
                _reader.TotalDailyQuests, _reader.HasSeenDailyQuests);
        }
    }
}
