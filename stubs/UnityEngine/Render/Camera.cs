// Stand-in for the Unity engine API (not Unity's code): cameras and lights that hold their
// settings; nothing is rendered.
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Cameras and lights only hold settings; nothing renders.
    /// </summary>
    public enum LightType { Spot = 0, Point = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float aspect { get; set; } = 1920f / 1080f;

        /// <summary>The first enabled camera tagged "MainCamera"; without tags, the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    string tag = TagOf(c.gameObject);
                    if (tag == "MainCamera") return c;
                    // A camera whose GameObject has no readable tag property becomes the fallback;
                    // Unity gives null when no enabled camera is tagged MainCamera.
                    if (tag == null && first == null) first = c;
                }
                return first;
            }
        }

        static PropertyInfo _tagProperty;
        static bool _tagLooked;

        static string TagOf(GameObject go)
        {
            if (!_tagLooked)
            {
                _tagProperty = typeof(GameObject).GetProperty("tag", BindingFlags.Public | BindingFlags.Instance);
                _tagLooked = true;
            }
            return _tagProperty != null ? _tagProperty.GetValue(go) as string : null;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
