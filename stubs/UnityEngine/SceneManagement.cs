// Stand-in for UnityEngine.SceneManagement: one loaded scene; LoadScene raises sceneLoaded, UnloadScene sceneUnloaded.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }

        public bool IsValid() => name != null;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "SampleScene", isLoaded = true };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        /// <summary>
        /// Loads at once and raises the events inside the call, whereas Unity completes LoadScene
        /// in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single) UnloadScene(_active.name);
            _active = new Scene { name = sceneName, isLoaded = true };
            sceneLoaded?.Invoke(_active, mode);
        }

        public static void UnloadScene(string sceneName)
        {
            sceneUnloaded?.Invoke(new Scene { name = sceneName });
        }
    }
}
