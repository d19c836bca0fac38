// Stand-in for the Unity engine API (not Unity's code): ScriptableObject (CreateInstance runs the
// field initialisers, then Awake and OnEnable) and TextAsset (text read from a Resources file).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("Instance of " + type?.Name + " couldn't be created because it is abstract or not a ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Player.Send(so, "Awake", "OnEnable");
            return so;
        }
    }

    public class TextAsset : Object
    {
        private readonly string _text;
        internal string _resourcePath;

        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text ?? ""; }

        public string text => _text;
        public override string ToString() => _text;
    }
}
