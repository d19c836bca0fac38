// Stand-in for the Unity engine API (not Unity's code): scenes are builders registered with
// Player.RegisterScene (build index = order); LoadScene happens at the start of the next frame,
// destroying the old scene's objects except those kept by DontDestroyOnLoad.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>
    /// This struct exposes only buildIndex and Equals, unlike Unity's Scene, which also has name,
    /// path, isLoaded, GetRootGameObjects and the == and != operators.
    /// </summary>
    public struct Scene
    {
        internal int _handle;
        internal int _buildIndex;

        public int buildIndex => _buildIndex;

        public override bool Equals(object other) => other is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        internal static readonly List<(string name, System.Action build)> s_registered = new List<(string, System.Action)>();
        internal static readonly List<Scene> s_loaded = new List<Scene>();
        internal static Scene s_active;
        internal static int CurrentHandle;
        private static int s_nextHandle;
        private static readonly List<(int index, LoadSceneMode mode)> s_pending = new List<(int, LoadSceneMode)>();

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            int index = s_registered.FindIndex(s => s.name == sceneName);
            if (index < 0) Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            else LoadScene(index, mode);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_registered.Count)
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
            else s_pending.Add((sceneBuildIndex, mode));
        }

        /// <summary>Loads the scenes asked for since the last frame (the frame loop calls this).</summary>
        internal static void LoadPending()
        {
            var pending = s_pending.ToArray();
            s_pending.Clear();
            foreach (var (index, mode) in pending) LoadNow(index, mode);
        }

        internal static void LoadNow(int index, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in Player.GameObjects.ToArray())
                    if (!go._destroyed && go.transform.parent == null && go._sceneHandle != DontDestroyHandle) Player.DestroyNow(go);
                s_loaded.Clear();
            }
            // No sceneLoaded or activeSceneChanged event is raised during this load, unlike Unity,
            // which raises both.
            var scene = new Scene { _handle = ++s_nextHandle, _buildIndex = index };
            s_loaded.Add(scene);
            int previous = CurrentHandle;
            CurrentHandle = scene._handle;
            if (mode == LoadSceneMode.Single) { s_active = scene; Time.s_levelLoadTime = Time.s_time; }
            try { s_registered[index].build(); }
            catch (System.Exception e) { Debug.LogException(e); }
            if (mode == LoadSceneMode.Additive) CurrentHandle = previous;
        }

        internal static void Reset()
        {
            s_registered.Clear();
            s_loaded.Clear();
            s_pending.Clear();
            s_active = default;
            CurrentHandle = 0;
        }
    }
}
