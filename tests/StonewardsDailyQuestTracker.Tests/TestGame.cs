using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StonewardsDailyQuestTracker.Tests
{
    /// <summary>
    /// A fresh game folder and engine state for one test, with the log captured. The tests share the
    /// stand-ins' static state, so they run one at a time.
    /// </summary>
    internal sealed class TestGame
    {
        public const string ConfigName = "stonewards.dailyquesttracker.cfg";
        public readonly StringWriter Log = new StringWriter();

        public TestGame(string config = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "quest-tracker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            Directory.SetCurrentDirectory(Folder);
            if (config != null) File.WriteAllText(ConfigPath, config);
            Console.SetOut(Log);
        }

        public string Folder { get; }
        public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", ConfigName);
        public Host Host { get; private set; }

        /// <summary>
        /// Starts the game anew in this folder, loads the plugin as the loader does, then runs the
        /// example's commands.
        /// </summary>
        public Host Start(params string[] commands)
        {
            Reset();
            Host = new Host();
            Run(commands);
            return Host;
        }

        /// <summary>Clears the engine's objects and state; returns the game's side for a part's test.</summary>
        public GameWorld NewWorld()
        {
            Reset();
            return new GameWorld();
        }

        private static void Reset()
        {
            foreach (UnityEngine.Object item in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.DestroyImmediate(item);
            Screen.SetResolution(1920, 1080, true);
            Time.unscaledTime = 0f;
            Input.KeysDown.Clear();
            GUI.Drawn.Clear();
        }

        public void Run(params string[] commands)
        {
            foreach (string command in commands) Host.Run(command);
        }

        public List<string> Texts => Host.Texts().Select(text => text.Value).ToList();

        /// <summary>The first element with this name in any of the game's documents.</summary>
        public static UnityEngine.UIElements.VisualElement Find(string name) =>
            Resources.FindObjectsOfTypeAll<UnityEngine.UIElements.UIDocument>()
                .Select(document => UnityEngine.UIElements.UQueryExtensions.Q<UnityEngine.UIElements.VisualElement>(document.rootVisualElement, name))
                .First(element => element != null);

        public Rect TextRect(string text) => Host.Texts().First(item => item.Value == text).Key;
    }
}
