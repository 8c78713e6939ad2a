/*
 * Keeps up to five pinned quest IDs in a '|'-separated config string, with their display titles
 * stored separately as Base64 "id:title" pairs, and turns them into QuestView records through
 * Read. The game's quest manager, runtime missions and mission menu are reached only through
 * FieldInfo and PropertyInfo lookups cached once below. A missing member resolves to null, and Get
 * then returns null, so the feature does less instead of throwing. UpdateMenu throttles itself to
 * one pass per half second, collects row titles and attaches one absolutely positioned pin button
 * to each non-daily row while the menu is open. Clicking a pin calls Toggle, which rewrites both
 * config entries and restyles every attached pin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace StonewardsDailyQuestTracker
{
    /// <summary>
    /// Saves player quest pins by stable QuestSO ID and injects compact brass pin controls into the global mission menu.
    /// </summary>
    internal sealed class PinnedMissions
    {
        public const int MaxPins = 5;
        /// <summary>
        /// Instance and static are both included so one flag set finds the static
        /// QuestManager.Instance field as well as private instance fields.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// The throttle is measured with Time.unscaledTime, so it keeps ticking while the game's
        /// time scale is zero.
        /// </summary>
        private const float MenuRefreshSeconds = 0.5f;
        private const float PinRightInset = 260f;
        /// <summary>
        /// PinSize is the reference footprint that the FrameOuter and FrameInner rectangles are
        /// drawn for; CenterPinVertically may resize the pin between 42 and 56 and scales the frame
        /// from it.
        /// </summary>
        private const float PinSize = 50f;
        /// <summary>
        /// The glyph keeps this size at every pin size and is only re-centered, e.g. inset (50 -
        /// 28) / 2 = 11 at the default size.
        /// </summary>
        private const float PinGlyphSize = 28f;
        private const float PinVisualCenterOffset = 0f;

        /// <summary>
        /// Game types are resolved by name from the assembly that holds FirstPersonController; an
        /// unknown name gives null, and every member lookup chained with ?. on it is null too.
        /// </summary>
        private static readonly Type ManagerType = typeof(FirstPersonController).Assembly.GetType("QuestManager");
        private static readonly Type MissionType = typeof(FirstPersonController).Assembly.GetType("RuntimeMission");
        private static readonly Type QuestType = typeof(FirstPersonController).Assembly.GetType("QuestSO");
        private static readonly FieldInfo ManagerInstance = ManagerType?.GetField("Instance", Flags);
        private static readonly FieldInfo RuntimeMissions = ManagerType?.GetField("runtimeMissions", Flags);
        private static readonly FieldInfo QuestDatabase = ManagerType?.GetField("QuestDatabaseSO", Flags);
        private static readonly FieldInfo QuestSOId = QuestType?.GetField("ID", Flags);
        private static readonly FieldInfo MissionQuest = MissionType?.GetField("QuestSO", Flags);
        private static readonly FieldInfo MissionKind = MissionType?.GetField("missionType", Flags);
        private static readonly FieldInfo MissionCurrent = MissionType?.GetField("currentValue", Flags);
        private static readonly FieldInfo MissionTarget = MissionType?.GetField("target", Flags);
        private static readonly FieldInfo MissionReached = MissionType?.GetField("targetAlreadyReached", Flags);
        private static readonly PropertyInfo MissionDescription = MissionType?.GetProperty("Description", Flags);
        private static readonly PropertyInfo MissionTitle = MissionType?.GetProperty("Title", Flags);
        /// <summary>
        /// IsQuestCompleted is matched by its exact one-parameter QuestSO signature, so without
        /// QuestType no overload can be chosen and the field stays null.
        /// </summary>
        private static readonly MethodInfo QuestCompleted = QuestType == null ? null : ManagerType?.GetMethod("IsQuestCompleted", Flags, null, new Type[] { QuestType }, null);
        private static readonly FieldInfo MenuButtons = typeof(GlobalMissionMenu).GetField("missionButtons", Flags);
        private static readonly FieldInfo MenuDailyRoot = typeof(GlobalMissionMenu).GetField("dailyButtonListParent", Flags);
        private static readonly FieldInfo ButtonQuest = typeof(GlobalMissionButton).GetField("questSO", Flags);
        private static readonly FieldInfo ButtonDescription = typeof(GlobalMissionButton).GetField("missionDescription", Flags);
        private static readonly FieldInfo ButtonValidationIcon = typeof(GlobalMissionButton).GetField("validationIcon", Flags);
        private static readonly FieldInfo ButtonProgressBar = typeof(GlobalMissionButton).GetField("missionProgressBar", Flags);

        /// <summary>
        /// _saved holds the pinned IDs joined by '|' in pin order; _savedTitles holds Base64
        /// id:title pairs joined by '|', and since Base64 uses neither ':' nor '|' any title text
        /// survives the split.
        /// </summary>
        private readonly ConfigEntry<string> _saved;
        private readonly ConfigEntry<string> _savedTitles;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Pin order is kept, so Read returns views in the order the quests were pinned.
        /// </summary>
        private readonly List<string> _ids = new List<string>(MaxPins);
        /// <summary>
        /// Titles are cached for every quest seen in the menu, not only pinned ones, so a quest
        /// pinned later already has a title; only pinned entries are ever written to config.
        /// </summary>
        private readonly Dictionary<string, string> _titles = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Row-to-pin map used to reuse pins across passes; it is cleared whenever the menu is
        /// found closed.
        /// </summary>
        private readonly Dictionary<VisualElement, Button> _buttons = new Dictionary<VisualElement, Button>();
        /// <summary>
        /// Pointer-over state is remembered here so the periodic restyling in UpdateMenu and Toggle
        /// keeps hover colors on the pin under the pointer.
        /// </summary>
        private readonly HashSet<Button> _hoveredPins = new HashSet<Button>();
        private readonly Dictionary<Button, PinFrame> _frames = new Dictionary<Button, PinFrame>();
        /// <summary>
        /// Unscaled time before which UpdateMenu returns at once; Toggle sets it to zero to force
        /// the next call to run.
        /// </summary>
        private float _nextMenuUpdate;
        private readonly Texture2D _pinIcon;

        /// <summary>
        /// The icon is decoded once and shared by every pin; Load then reads both config entries.
        /// </summary>
        public PinnedMissions(ConfigEntry<string> saved, ConfigEntry<string> savedTitles, ManualLogSource log)
        {
            _saved = saved;
            _savedTitles = savedTitles;
            _log = log;
            _pinIcon = LoadPinIcon(log);
            Load();
        }

        public int Count => _ids.Count;

        /// <summary>
        /// Entries are trimmed, and empty ones, ones over 200 characters, duplicates and any past
        /// the fifth are dropped, e.g. "a| b |a|" gives [a, b].
        /// </summary>
        private void Load()
        {
            _ids.Clear();
            foreach (string part in (_saved.Value ?? "").Split('|'))
            {
                string id = part.Trim();
                if (id.Length > 0 && id.Length <= 200 && !_ids.Contains(id) && _ids.Count < MaxPins) _ids.Add(id);
            }
            // Titles are read after the IDs because LoadTitles keeps only titles whose ID is
            // already pinned.
            LoadTitles();
        }

        private void LoadTitles()
        {
            _titles.Clear();
            foreach (string pair in (_savedTitles.Value ?? "").Split('|'))
            {
                if (string.IsNullOrEmpty(pair)) continue;
                // The first colon splits key from value; a pair with the colon first or last, or
                // with none, is skipped.
                int separator = pair.IndexOf(':');
                if (separator <= 0 || separator == pair.Length - 1) continue;
                try
                {
                    // Malformed Base64 throws and the pair is skipped; titles for unpinned IDs or
                    // ones that merely restate the ID are dropped.
                    string id = Encoding.UTF8.GetString(Convert.FromBase64String(pair.Substring(0, separator)));
                    string title = Encoding.UTF8.GetString(Convert.FromBase64String(pair.Substring(separator + 1)));
                    if (_ids.Contains(id) && IsDisplayTitle(id, title)) _titles[id] = title;
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Rebuilds the whole entry from _ids, so order follows the pins, unpinned quests lose
        /// their stored title, and a pinned quest without a usable cached title is left out.
        /// </summary>
        private void SaveTitles()
        {
            List<string> parts = new List<string>(_ids.Count);
            foreach (string id in _ids)
            {
                string title;
                if (_titles.TryGetValue(id, out title) && IsDisplayTitle(id, title))
                    parts.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(id)) + ":" +
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(title)));
            }
            string value = string.Join("|", parts.ToArray());
            // The config value is reassigned only when the text actually differs.
            if (_savedTitles.Value != value) _savedTitles.Value = value;
        }

        /// <summary>
        /// Stores the trimmed title and persists it only when it differs from the cached one and
        /// the quest is pinned.
        /// </summary>
        private void RememberTitle(string id, string title)
        {
            if (!IsDisplayTitle(id, title)) return;
            title = title.Trim();
            string existing;
            if (_titles.TryGetValue(id, out existing) && existing == title) return;
            _titles[id] = title;
            if (_ids.Contains(id)) SaveTitles();
        }

        /// <summary>
        /// Rejects blank text, text over 300 characters, and text that only restates the ID.
        /// Example: ID "QUEST_IRON_ORE" becomes "IRON ORE" after the case-insensitive six-character
        /// prefix strip and underscore replacement, so "Iron ore" is rejected while "Mine 20 iron
        /// ore" is accepted.
        /// </summary>
        private static bool IsDisplayTitle(string id, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 300) return false;
            string rawId = id ?? "";
            if (rawId.StartsWith("QUEST_", StringComparison.OrdinalIgnoreCase)) rawId = rawId.Substring(6);
            rawId = rawId.Replace("_", " ");
            return !string.Equals(rawId, value.Trim(), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(id, value.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Titles are still collected while the menu is closed, as long as its button list is
        /// reachable; pins are only created or restyled for rows attached to a panel while the menu
        /// is open.
        /// </summary>
        public void UpdateMenu()
        {
            if (Time.unscaledTime < _nextMenuUpdate) return;
            _nextMenuUpdate = Time.unscaledTime + MenuRefreshSeconds;

            GlobalMissionMenu menu = GlobalMissionMenu.Instance;
            bool menuOpen = menu != null && menu.IsOpen;
            if (!menuOpen)
            {
                // Dropping the map on close means the next open finds pins again by name through Q
                // instead of trusting stale entries.
                _buttons.Clear();
                _hoveredPins.Clear();
            }
            IList rows = menu != null ? Get(MenuButtons, menu) as IList : null;
            VisualElement root = menu != null ? Get(MenuDailyRoot, menu) as VisualElement : null;
            if (rows == null || ButtonQuest == null) return;

            for (int i = 0; i < rows.Count; i++)
            {
                GlobalMissionButton row = rows[i] as GlobalMissionButton;
                // Rows anywhere under the daily list root are skipped, so only the other mission
                // rows get pins.
                if (row == null || (root != null && IsInside(row, root))) continue;
                object quest = Get(ButtonQuest, row);
                string id = Get(QuestSOId, quest) as string;
                if (string.IsNullOrWhiteSpace(id)) continue;
                Label rowTitle = Get(ButtonDescription, row) as Label;
                // Pinned rows go through RememberTitle so a changed title is saved; other rows
                // only refresh the in-memory cache.
                if (rowTitle != null && _ids.Contains(id)) RememberTitle(id, rowTitle.text);
                else if (rowTitle != null && IsDisplayTitle(id, rowTitle.text)) _titles[id] = rowTitle.text.Trim();
                if (!menuOpen || row.panel == null) continue;

                Button pin;
                // A cached pin is reused only while it is still a child of this row; otherwise the
                // row is searched by name, so a row never gets a second pin.
                if (_buttons.TryGetValue(row, out pin) && pin != null && pin.parent == row) { }
                else
                {
                    pin = row.Q<Button>("DailyQuestTrackerPin");
                    if (pin == null)
                    {
                        pin = new Button(() => Toggle(id)) { name = "DailyQuestTrackerPin", pickingMode = PickingMode.Position };
                        // All borders, radii, margins and padding are zeroed and the background
                        // cleared so that only the frame boxes and glyph are drawn; focusable
                        // false keeps the pin out of focus navigation.
                        pin.focusable = false;
                        pin.style.position = Position.Absolute;
                        pin.style.right = PinRightInset;
                        pin.style.top = 10;
                        pin.style.width = PinSize;
                        pin.style.height = PinSize;
                        pin.style.borderTopLeftRadius = 0;
                        pin.style.borderTopRightRadius = 0;
                        pin.style.borderBottomLeftRadius = 0;
                        pin.style.borderBottomRightRadius = 0;
                        pin.style.borderLeftWidth = 0;
                        pin.style.borderRightWidth = 0;
                        pin.style.borderTopWidth = 0;
                        pin.style.borderBottomWidth = 0;
                        pin.style.backgroundColor = Color.clear;
                        pin.style.overflow = Overflow.Visible;
                        pin.style.marginLeft = 0; pin.style.marginRight = 0; pin.style.marginTop = 0; pin.style.marginBottom = 0;
                        pin.style.paddingLeft = 0; pin.style.paddingRight = 0; pin.style.paddingTop = 0; pin.style.paddingBottom = 0;
                        pin.text = "";
                        pin.userData = id;
                        // The frame is built before the glyph is added, so the glyph sits above
                        // the frame boxes in draw order.
                        BuildPinFrame(pin);
                        if (_pinIcon != null)
                        {
                            Image icon = new Image { name = "DailyQuestTrackerPinGlyph", image = _pinIcon, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                            icon.style.position = Position.Absolute;
                            float glyphInset = (PinSize - PinGlyphSize) / 2f;
                            icon.style.left = glyphInset; icon.style.top = glyphInset;
                            icon.style.width = PinGlyphSize; icon.style.height = PinGlyphSize;
                            pin.Add(icon);
                        }
                        else
                        {
                            // Restrained fallback only if Unity rejects the embedded artwork.
                            pin.text = "+";
                            pin.style.fontSize = 25;
                            pin.style.unityTextAlign = TextAnchor.MiddleCenter;
                        }
                        pin.RegisterCallback<PointerEnterEvent>(evt =>
                        {
                            // Hover handlers read the ID from userData, which every pass rewrites,
                            // and record the state in _hoveredPins for later restyling.
                            _hoveredPins.Add(pin);
                            SetPinAppearance(pin, (string)pin.userData, true);
                        });
                        pin.RegisterCallback<PointerLeaveEvent>(evt =>
                        {
                            _hoveredPins.Remove(pin);
                            SetPinAppearance(pin, (string)pin.userData, false);
                        });
                        // Prevent the Global Mission Menu from interpreting this
                        // overlay as a press on its parent row.
                        pin.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
                        pin.RegisterCallback<PointerUpEvent>(evt => evt.StopPropagation());
                        pin.RegisterCallback<ClickEvent>(evt => evt.StopPropagation());
                        row.Add(pin);
                        // Layout height is NaN or zero until the row is first laid out, so
                        // centering is repeated whenever the row's geometry changes.
                        row.RegisterCallback<GeometryChangedEvent>(evt => CenterPinVertically(row, pin));
                    }
                    _buttons[row] = pin;
                }
                // Also runs on every pass, so reused pins follow row changes between geometry
                // events.
                CenterPinVertically(row, pin);
                pin.userData = id;
                SetPinAppearance(pin, id, _hoveredPins.Contains(pin));
            }
        }

        /// <summary>
        /// Adds one absolutely positioned, non-picking box per rectangle, so clicks fall through to
        /// the button. Outer boxes are added before inner ones, so each plate-colored inner box
        /// draws over the brass outer stack and leaves a brass rim.
        /// </summary>
        private void BuildPinFrame(Button pin)
        {
            PinFrame frame = new PinFrame();
            for (int i = 0; i < FrameOuter.Length; i++)
            {
                VisualElement box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.style.position = Position.Absolute;
                pin.Add(box);
                frame.Outer[i] = box;
            }
            for (int i = 0; i < FrameInner.Length; i++)
            {
                VisualElement box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.style.position = Position.Absolute;
                pin.Add(box);
                frame.Inner[i] = box;
            }
            _frames[pin] = frame;
            ResizePinFrame(frame, PinSize);
        }

        /// <summary>
        /// Skips work when the size is within 0.1 of the last one applied; the initial Size of -1
        /// forces the first layout. The loop bound comes from FrameOuter and indexes both arrays,
        /// which both hold seven rectangles. Example: size 42 gives factor 0.84, so the middle
        /// outer rect (1, 13, 48, 24) becomes left 1, top 11, width 40, height 20.
        /// </summary>
        private static void ResizePinFrame(PinFrame frame, float size)
        {
            if (Mathf.Abs(frame.Size - size) < 0.1f) return;
            float factor = size / PinSize;
            for (int i = 0; i < FrameOuter.Length; i++)
            {
                SetFrameRect(frame.Outer[i], FrameOuter[i], factor);
                SetFrameRect(frame.Inner[i], FrameInner[i], factor);
            }
            frame.Size = size;
        }

        /// <summary>
        /// Positions are rounded to whole pixels, and width and height never drop below 1 so thin
        /// strips stay visible at small factors.
        /// </summary>
        private static void SetFrameRect(VisualElement element, Rect rect, float factor)
        {
            element.style.left = Mathf.Round(rect.x * factor);
            element.style.top = Mathf.Round(rect.y * factor);
            element.style.width = Mathf.Max(1, Mathf.Round(rect.width * factor));
            element.style.height = Mathf.Max(1, Mathf.Round(rect.height * factor));
        }

        private void CenterPinVertically(VisualElement row, Button pin)
        {
            // Compute the center from live sibling geometry so pinning never
            // changes row layout and remains correct for varying row heights.
            if (row == null || pin == null || pin.parent != row || row.panel == null) return;
            // Layout is NaN or zero before the first layout pass, and centering is then left to
            // the GeometryChangedEvent callback.
            float rowHeight = row.layout.height;
            if (float.IsNaN(rowHeight) || rowHeight <= 0f) return;
            VisualElement validationIcon = Get(ButtonValidationIcon, row) as VisualElement;
            VisualElement progressBar = Get(ButtonProgressBar, row) as VisualElement;
            // The anchor is the validation icon if visible, else the progress bar, else none, in
            // which case the pin centers on the row's middle.
            VisualElement anchor = HasVisibleRect(validationIcon) ? validationIcon : HasVisibleRect(progressBar) ? progressBar : null;
            float visualCenter = rowHeight / 2f;
            if (anchor != null && row.worldBound.height > 0)
                visualCenter = (anchor.worldBound.center.y - row.worldBound.yMin) * rowHeight / row.worldBound.height;
            // Scale the pin to the validation icon when it has a usable size.
            float size = PinSize;
            if (HasVisibleRect(validationIcon) && validationIcon.worldBound.height >= 35f && validationIcon.worldBound.height <= 70f)
                size = Mathf.Round(validationIcon.worldBound.height * rowHeight / row.worldBound.height);
            size = Mathf.Clamp(size, 42f, 56f);
            PinFrame frame;
            if (_frames.TryGetValue(pin, out frame)) ResizePinFrame(frame, size);
            pin.style.width = size;
            pin.style.height = size;
            // Top is clamped at zero, e.g. row height 80 with no anchor and size 50 gives center
            // 40 and top 15.
            pin.style.top = Mathf.Round(Mathf.Max(0f, visualCenter - (size / 2f)));
            Image icon = pin.Q<Image>("DailyQuestTrackerPinGlyph");
            if (icon != null)
            {
                // Only the glyph inset follows the size, e.g. size 56 gives an inset of 14.
                float glyph = Mathf.Round((size - PinGlyphSize) / 2f);
                icon.style.left = glyph; icon.style.top = glyph;
            }
        }

        /// <summary>
        /// Counts an element as visible only when it is attached, not display None, has finite
        /// bounds and is more than 8 pixels in both width and height.
        /// </summary>
        private static bool HasVisibleRect(VisualElement element)
        {
            if (element == null || element.panel == null || element.resolvedStyle.display == DisplayStyle.None) return false;
            Rect world = element.worldBound;
            return !float.IsNaN(world.y) && world.height > 8f && !float.IsNaN(world.x) && world.width > 8f;
        }

        /// <summary>
        /// Walks the parent chain starting at the child itself, so a child equal to parent also
        /// returns true.
        /// </summary>
        private static bool IsInside(VisualElement child, VisualElement parent)
        {
            for (VisualElement current = child; current != null; current = current.parent)
                if (current == parent) return true;
            return false;
        }

        /// <summary>
        /// Unpins when pinned, otherwise pins unless five are already pinned; in that case it logs
        /// a warning and returns without touching config or appearance.
        /// </summary>
        private void Toggle(string id)
        {
            if (_ids.Remove(id))
            {
                _saved.Value = string.Join("|", _ids.ToArray());
                _log.LogInfo("Unpinned global mission: " + id);
            }
            else if (_ids.Count >= MaxPins)
            {
                _log.LogWarning("You can pin at most " + MaxPins + " missions.");
                return;
            }
            else
            {
                _ids.Add(id);
                _saved.Value = string.Join("|", _ids.ToArray());
                _log.LogInfo("Pinned global mission: " + id);
            }
            // Titles are saved after every change, so an unpinned quest's title is dropped and a
            // newly pinned quest's cached title is written.
            SaveTitles();
            _nextMenuUpdate = 0f;
            // Every attached pin is restyled, not only the clicked one, because the pin count
            // changes the tooltip shown on all unpinned pins.
            foreach (Button button in _buttons.Values)
            {
                if (button != null && button.panel != null)
                {
                    string buttonId = button.userData as string;
                    if (buttonId != null)
                        SetPinAppearance(button, buttonId, _hoveredPins.Contains(button));
                }
            }
        }

        /// <summary>
        /// Hover overrides pinned, which overrides idle, for both the brass rim and the inner plate
        /// color. The button's own background stays clear because colors live on the frame boxes.
        /// </summary>
        private void SetPinAppearance(Button pin, string id, bool hovering = false)
        {
            bool pinned = _ids.Contains(id);
            Color brass = hovering ? new Color(1f, .87f, .58f) : pinned ? new Color(.98f, .76f, .38f) : new Color(.66f, .57f, .41f);
            Color plate = hovering ? new Color(.29f, .20f, .19f) : pinned ? new Color(.30f, .21f, .16f) : new Color(.14f, .18f, .23f);
            pin.style.backgroundColor = Color.clear;
            PinFrame frame;
            if (_frames.TryGetValue(pin, out frame))
            {
                for (int i = 0; i < frame.Outer.Length; i++)
                {
                    frame.Outer[i].style.backgroundColor = brass;
                    frame.Inner[i].style.backgroundColor = plate;
                }
            }
            Image icon = pin.Q<Image>("DailyQuestTrackerPinGlyph");
            // The glyph is drawn untinted; only the "+" fallback text takes the brass color.
            if (icon != null) icon.tintColor = Color.white;
            else pin.style.color = brass;
            pin.tooltip = pinned ? "Unpin mission" : _ids.Count >= MaxPins ? "Five missions maximum" : "Pin mission";
        }

        /// <summary>
        /// Loads the embedded PNG, or returns null after logging a warning on any failure, which
        /// makes UpdateMenu fall back to the "+" label.
        /// </summary>
        private static Texture2D LoadPinIcon(ManualLogSource log)
        {
            try
            {
                using (Stream stream = typeof(PinnedMissions).Assembly.GetManifestResourceStream("StonewardsDailyQuestTracker.pin-icon.png"))
                {
                    if (stream == null) throw new InvalidOperationException("Embedded pin artwork not found.");
                    // The checked cast turns a stream longer than int.MaxValue into an
                    // OverflowException, caught below.
                    byte[] bytes = new byte[checked((int)stream.Length)];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        // Stream.Read may return fewer bytes than asked, so it loops; a zero read
                        // before the buffer is full means the data is truncated.
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) throw new EndOfStreamException();
                        offset += read;
                    }
                    // ImageConversion is found by its assembly-qualified name at run time, and its
                    // three-argument LoadImage overload is then invoked by reflection.
                    Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    if (conversion == null) throw new InvalidOperationException("Unity ImageConversion unavailable.");
                    MethodInfo load = conversion.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                    if (load == null) throw new MissingMethodException("ImageConversion.LoadImage");
                    // The 2x2 texture is only a placeholder that LoadImage resizes to the decoded
                    // image; point filtering avoids smoothing when it is scaled.
                    Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "DailyQuestTracker-BrassPin",
                        filterMode = FilterMode.Point,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    object decoded = load.Invoke(null, new object[] { icon, bytes, false });
                    // A false return means decoding failed; any other result is taken as success.
                    if (decoded is bool && !(bool)decoded) throw new InvalidDataException("Unity failed to decode pin artwork.");
                    return icon;
                }
            }
            catch (Exception exception)
            {
                log.LogWarning("Pinned mission icon load failed: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns one view per pinned ID in pin order, even when no quest matches, in which case
        /// progress is null and the title may be the placeholder. A quest is taken first from the
        /// first GLOBAL runtime mission whose quest ID matches exactly, which also supplies
        /// progress and title, and otherwise from the quest database, which gives completion only.
        /// </summary>
        public List<QuestView> Read()
        {
            List<QuestView> values = new List<QuestView>(_ids.Count);
            if (_ids.Count == 0) return values;
            object manager = Get(ManagerInstance, null);
            if (manager == null) return values;
            IList missions = Get(RuntimeMissions, manager) as IList;
            IList quests = null;
            object database = Get(QuestDatabase, manager);
            if (database != null)
                quests = Get(database.GetType().GetField("Quests", Flags), database) as IList;
            foreach (string id in _ids)
            {
                object quest = null;
                object mission = null;
                if (missions != null)
                {
                    foreach (object value in missions)
                    {
                        if (value == null) continue;
                        object kind = Get(MissionKind, value);
                        // The kind is compared through ToString, so an enum value or a string
                        // named GLOBAL both match.
                        if (kind == null || !string.Equals(kind.ToString(), "GLOBAL", StringComparison.OrdinalIgnoreCase)) continue;
                        object candidate = Get(MissionQuest, value);
                        if (string.Equals(Get(QuestSOId, candidate) as string, id, StringComparison.Ordinal))
                        {
                            quest = candidate;
                            mission = value;
                            break;
                        }
                    }
                }
                if (quest == null && quests != null)
                    foreach (object candidate in quests)
                        if (string.Equals(Get(QuestSOId, candidate) as string, id, StringComparison.Ordinal)) { quest = candidate; break; }

                bool complete = false;
                if (quest != null && QuestCompleted != null)
                {
                    try
                    {
                        object result = QuestCompleted.Invoke(manager, new[] { quest });
                        complete = result is bool && (bool)result;
                    }
                    catch (Exception) { }
                }
                int? progress = null;
                int? target = null;
                if (mission != null)
                {
                    object current = Get(MissionCurrent, mission);
                    object goal = Get(MissionTarget, mission);
                    // Progress is only reported when both values are floats and the target is
                    // positive and not NaN. Example: current 7.6 and target 10 give 8 of 10,
                    // complete only if targetAlreadyReached is true; current 10.2 gives 10 of 10
                    // and counts as complete.
                    if (current is float && goal is float)
                    {
                        float currentValue = (float)current;
                        float goalValue = (float)goal;
                        if (goalValue > 0f && !float.IsNaN(currentValue) && !float.IsNaN(goalValue))
                        {
                            progress = Mathf.Max(0, Mathf.RoundToInt(currentValue));
                            target = Mathf.Max(1, Mathf.RoundToInt(goalValue));
                            if (!complete && progress.Value < target.Value)
                            {
                                object reached = Get(MissionReached, mission);
                                complete = reached is bool && (bool)reached;
                            }
                            else complete = true;
                        }
                    }
                    string label = Get(MissionDescription, mission) as string;
                    string cached;
                    // The mission's Description is used only when no usable title is cached, and
                    // RememberTitle persists it because the ID is pinned.
                    if (!_titles.TryGetValue(id, out cached) || !IsDisplayTitle(id, cached)) RememberTitle(id, label);
                }
                string title;
                // Placeholder shown until a title has been seen in the menu or taken from a
                // runtime mission.
                if (!_titles.TryGetValue(id, out title) || !IsDisplayTitle(id, title)) title = "Open MISSIONS for title";
                values.Add(new QuestView { Id = id, Title = title, Progress = progress, Target = target, Completed = complete });
            }
            return values;
        }

        /// <summary>
        /// A null field, or an instance field with no instance, yields null; static fields such as
        /// ManagerInstance accept a null instance. Reflection exceptions also become null.
        /// </summary>
        private static object Get(FieldInfo field, object instance)
        {
            if (field == null || (instance == null && !field.IsStatic)) return null;
            try
            {
                return field.GetValue(instance);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static object Get(PropertyInfo property, object instance)
        {
            // GetGetMethod(true) includes non-public getters, so the static check works for
            // private properties too.
            if (property == null || (instance == null && !property.GetGetMethod(true).IsStatic)) return null;
            try
            {
                return property.GetValue(instance, null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Holds the seven outer and seven inner boxes matching FrameOuter and FrameInner by index;
        /// a Size of -1 means no size has been applied yet.
        /// </summary>
        private sealed class PinFrame
        {
            internal readonly VisualElement[] Outer = new VisualElement[7];
            internal readonly VisualElement[] Inner = new VisualElement[7];
            internal float Size = -1f;
        }

        // Pixel layout of the pin frame on a 50px footprint, scaled at runtime.
        private static readonly Rect[] FrameOuter =
        {
            new Rect(18, 0, 14, 3),
            new Rect(11, 3, 28, 5),
            new Rect(6, 8, 38, 5),
            new Rect(1, 13, 48, 24),
            new Rect(6, 37, 38, 5),
            new Rect(11, 42, 28, 5),
            new Rect(18, 47, 14, 3)
        };
        /// <summary>
        /// Each inner rect is inset about two to three pixels from the outer stack, so brass shows
        /// as a rim around the plate.
        /// </summary>
        private static readonly Rect[] FrameInner =
        {
            new Rect(18, 3, 14, 2),
            new Rect(13, 5, 24, 5),
            new Rect(8, 10, 34, 4),
            new Rect(3, 14, 44, 22),
            new Rect(8, 36, 34, 4),
            new Rect(13, 40, 24, 5),
            new Rect(18, 45, 14, 2)
        };

    }
}
