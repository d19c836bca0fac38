// Stand-in for the Unity engine API (not Unity's code): Application (data folders under one
// directory that STANDIN_DATA can move; Quit ends the typed run), Screen and Cursor stores.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static event Action quitting;

        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STANDIN_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".standin-data");
                Directory.CreateDirectory(dir);
                return dir.Replace('\\', '/');
            }
        }

        public static string dataPath => persistentDataPath + "/Game_Data";
        public static string version => "1.0.0";
        public static bool isPlaying => true;
        /// <summary>False: no OS window exists (typed input stands in for it), so nothing warps an OS cursor.</summary>
        public static bool isFocused => false;

        public static void Quit() => Player.RequestQuit();
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; } = true;
        internal static void Reset() => fullScreen = true;
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }
}
