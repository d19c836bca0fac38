// Stand-in for the Unity engine API (not Unity's code): immediate-mode GUI calls are accepted and
// draw nothing; styles hold what is set on them.
namespace UnityEngine
{
    /// <summary>
    /// Styles and skins only hold values; the layout calls have empty bodies, so they draw nothing
    /// and, unlike Unity, do not throw when called outside OnGUI.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            richText = other.richText;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public string name { get; set; } = string.Empty;
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    }

    public sealed class GUILayoutOption
    {
    }

    public class GUI
    {
        static GUISkin _skin;

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public static GUISkin skin
        {
            get => _skin ??= new GUISkin();
            set => _skin = value;
        }
    }

    public class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
    }
}
