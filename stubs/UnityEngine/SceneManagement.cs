// Stand-in for Unity's scene management, with only the members that the plugin and the example host
// call. Loading a scene only makes a new one active and raises sceneLoaded; no objects are unloaded.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        public bool IsValid() => _handle != 0;
    }

    public static class SceneManager
    {
        private static int _loaded = 1;

        internal static Scene Active { get; private set; } = new Scene(1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            Active = new Scene(++_loaded);
            sceneLoaded?.Invoke(Active, LoadSceneMode.Single);
        }
    }
}
