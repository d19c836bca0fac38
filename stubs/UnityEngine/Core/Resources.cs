// Stand-in for the Unity engine API (not Unity's code): Resources.Load from the Resources folder
// copied beside the program: a TextAsset from a text file, a ScriptableObject from PATH.json.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();
        private static readonly Dictionary<Object, string> s_paths = new Dictionary<Object, string>();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = systemTypeInstance.FullName + "|" + path;
            if (s_loaded.TryGetValue(key, out Object cached) && cached != null) return cached;
            string full = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            Object result = null;
            // Only ScriptableObject and TextAsset types load here; any other type, such as a
            // prefab, texture or sprite, gives null, while Unity loads those assets too.
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance) && File.Exists(full + ".json"))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(systemTypeInstance);
                if (so != null)
                {
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(full + ".json"), so);
                    result = so;
                }
            }
            else if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.GetDirectoryName(full);
                if (Directory.Exists(dir))
                    foreach (string file in Directory.GetFiles(dir, Path.GetFileName(full) + ".*"))
                        if (Path.GetFileNameWithoutExtension(file) == Path.GetFileName(full))
                        {
                            result = new TextAsset(File.ReadAllText(file)) { _resourcePath = path };
                            break;
                        }
            }
            if (result is null) return null;
            result.name = Path.GetFileName(full);
            s_loaded[key] = result;
            s_paths[result] = path;
            return result;
        }

        internal static string PathOf(Object o) => s_paths.TryGetValue(o, out string p) ? p : null;

        internal static void Reset()
        {
            s_loaded.Clear();
            s_paths.Clear();
        }
    }
}
