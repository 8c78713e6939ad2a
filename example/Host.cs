/*
 * Loads the tracker's assembly, adds its plugin type to a GameObject, then plays scenario lines
 * against it. Run turns each line into one of these: a call on the GameWorld, a key press, a scene
 * load or a number of frames. Frames sends Update and OnGUI through SendMessage, and clears
 * GUI.Drawn and Input.KeysDown around them, so after each frame those lists hold only that frame's
 * legacy drawing and no keys. Hud, Card, Texts and Show then read the native card from the active
 * UI documents or the rectangles GUI recorded, preferring the native card where both exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Example
{
    /// <summary>
    /// Does the host's part: builds the game's side, creates the plugin component as the loader does,
    /// runs frames as the engine does and reports what is on screen.
    /// </summary>
    public sealed class Host
    {
        private const string CardName = "StonewardsDailyQuestTracker";
        private const string PinName = "DailyQuestTrackerPin";
        private readonly GameObject _loader = new GameObject("BepInEx_Manager");

        public Host()
        {
            Game = new GameWorld();
            // Takes the first type in the assembly that derives from BaseUnityPlugin and carries
            // BepInPlugin; First throws if there is none, so the host fails at construction rather
            // than running without a plugin.
            Type pluginType = Assembly.Load("StonewardsDailyQuestTracker").GetTypes()
                .First(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.IsDefined(typeof(BepInPlugin), false));
            _loader.AddComponent(pluginType);
        }

        public GameWorld Game { get; }

        /// <summary>Runs one command of a scenario file; '#' starts a comment.</summary>
        public void Run(string line)
        {
            // Everything after the first '#' is dropped before splitting on spaces and tabs; for
            // "daily A 0 2 One Two # note" the words are daily, A, 0, 2, One, Two, and the quest
            // title is rebuilt from the fifth word on as "One Two".
            string[] words = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // The arguments rejoined with single spaces, so "currency 1,250" passes "1,250" and
            // "menu open" passes "open".
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0])
            {
                case "screen": Screen.SetResolution(int.Parse(words[1]), int.Parse(words[2]), true); break;
                case "currency": Game.ShowCurrency(rest); break;
                case "daily": Game.AddDaily(words[1], Parse(words[2]), Parse(words[3]), string.Join(" ", words.Skip(4))); break;
                case "global": Game.AddGlobal(words[1], Parse(words[2]), Parse(words[3]), string.Join(" ", words.Skip(4))); break;
                case "progress": Game.SetProgress(words[1], Parse(words[2])); break;
                case "complete": Game.Complete(words[1]); break;
                case "menu": Game.OpenMenu(rest == "open"); break;
                case "click": Click(words[1]); break;
                // Enum.Parse is case-sensitive here, so the key must be named exactly as in
                // KeyCode; the key stays down until the end of the next frame.
                case "key": Input.KeysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), words[1])); break;
                case "scene": SceneManager.LoadScene("Scene"); break;
                case "frames": Frames(int.Parse(words[1])); break;
                case "show": foreach (string shown in Show()) Console.WriteLine(shown); break;
                default: Console.WriteLine("Unknown command: " + line.Trim()); break;
            }
        }

        /// <summary>Each frame advances the clock by 0.1 s, then runs Update and then OnGUI.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The clock moves before Update, so the first frame already sees 0.1 s more than
                // before Frames was called.
                Time.unscaledTime += 0.1f;
                Send("Update");
                // Cleared between Update and OnGUI, so the list holds only what this frame's OnGUI
                // recorded; Hud, Card and Texts read it after Frames returns.
                GUI.Drawn.Clear();
                Send("OnGUI");
                // A key added by the key command counts as pressed for exactly one frame.
                Input.KeysDown.Clear();
            }
        }

        /// <summary>native, legacy or none.</summary>
        public string Hud => NativeCard() != null ? "native" : GUI.Drawn.Count > 0 ? "legacy" : "none";

        /// <summary>The card's screen rectangle, or null when no card draws.</summary>
        public Rect? Card
        {
            get
            {
                VisualElement card = NativeCard();
                if (card != null) return card.worldBound;
                if (GUI.Drawn.Count == 0) return null;
                // The legacy card's rectangle is the bounding box of everything recorded, textures
                // included: rectangles (10, 20, 100x30) and (10, 50, 80x20) give (10, 20, 100x50).
                float xMin = GUI.Drawn.Min(item => item.screenRect.xMin), yMin = GUI.Drawn.Min(item => item.screenRect.yMin);
                return new Rect(xMin, yMin, GUI.Drawn.Max(item => item.screenRect.xMax) - xMin, GUI.Drawn.Max(item => item.screenRect.yMax) - yMin);
            }
        }

        /// <summary>Every text on screen with its screen rectangle, top to bottom and left to right.</summary>
        public List<KeyValuePair<Rect, string>> Texts()
        {
            List<KeyValuePair<Rect, string>> texts = new List<KeyValuePair<Rect, string>>();
            // Only text elements with non-empty text that are shown count, and texts of every
            // active document are taken, not just the card's.
            foreach (VisualElement element in Documents().SelectMany(Descendants))
                if (element is TextElement label && !string.IsNullOrEmpty(label.text) && Shown(label)) texts.Add(new KeyValuePair<Rect, string>(label.worldBound, label.text));
            foreach (GUIDrawing drawing in GUI.Drawn)
                if (drawing.text != null) texts.Add(new KeyValuePair<Rect, string>(drawing.screenRect, drawing.text));
            // Rounding y puts texts whose tops differ by a fraction on one row, ordered by x;
            // Math.Round rounds halves to even, so 40.5 and 39.6 both become 40.
            return texts.OrderBy(text => Math.Round(text.Key.y)).ThenBy(text => text.Key.x).ToList();
        }

        public IEnumerable<string> Show()
        {
            yield return "HUD: " + Hud;
            if (Card is Rect card) yield return "Card: " + Format(card) + " " + Pixels(card.width) + "x" + Pixels(card.height);
            foreach (KeyValuePair<Rect, string> text in Texts()) yield return "  " + Format(text.Key) + " " + text.Value;
        }

        private void Click(string id)
        {
            GlobalMissionButton row = Game.FindRow(id);
            Button pin = row?.Q<Button>(PinName);
            // A missing row, a row without a pin button and a hidden pin all print the same
            // message instead of clicking.
            if (pin == null || !Shown(pin)) Console.WriteLine("click " + id + ": the row has no pin");
            else pin.SendEvent(new ClickEvent());
        }

        /// <summary>An exception from the plugin is printed and the frames go on, as the engine does.</summary>
        private void Send(string message)
        {
            // Only TargetInvocationException is caught, and its inner exception is printed; any
            // other exception leaves Frames.
            try { _loader.SendMessage(message); }
            catch (TargetInvocationException exception) { Console.WriteLine("Exception in " + message + ": " + exception.InnerException); }
        }

        private static VisualElement NativeCard()
        {
            foreach (VisualElement root in Documents())
            {
                VisualElement card = root.Q<VisualElement>(CardName);
                // The size check keeps a collapsed card, 2 pixels or less on either side, from
                // counting as native.
                if (card != null && Shown(card) && card.worldBound.width > 2f && card.worldBound.height > 2f) return card;
            }
            return null;
        }

        private static IEnumerable<VisualElement> Documents() =>
            Resources.FindObjectsOfTypeAll<UIDocument>().Where(document => document.gameObject.activeInHierarchy).Select(document => document.rootVisualElement);

        private static IEnumerable<VisualElement> Descendants(VisualElement element) =>
            new[] { element }.Concat(Enumerable.Range(0, element.childCount).SelectMany(index => Descendants(element.ElementAt(index))));

        private static bool Shown(VisualElement element)
        {
            // An element is hidden if it or any ancestor has display none or hidden visibility,
            // and also if it is not attached to a panel.
            for (VisualElement current = element; current != null; current = current.parent)
                if (current.resolvedStyle.display == DisplayStyle.None || current.resolvedStyle.visibility == Visibility.Hidden) return false;
            return element.panel != null;
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same under every machine locale.
        /// </summary>
        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static string Pixels(float value) => Math.Round(value).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Prints the top-left corner rounded to whole pixels, so (1696.4, 96) becomes "(1696,
        /// 96)".
        /// </summary>
        private static string Format(Rect rect) => "(" + Pixels(rect.x) + ", " + Pixels(rect.y) + ")";
    }
}
