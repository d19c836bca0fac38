// Stand-in for the Unity engine API (UI Toolkit assets): UIDocument, PanelSettings, VisualTreeAsset
// loaded from a .uxml file (tags map to controls and to the project's own elements by class name;
// attributes name, class, text, label, value, style and the controls' own), and the inline style parser.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// An asset's .uxml elements are built by matching each tag to a VisualElement type through
    /// reflection and applying its attributes. UIDocument clones its asset into a root container on
    /// first use and registers that root's panel with UIRuntime while enabled. UssParser turns
    /// inline style text into InlineStyle values. PanelScaleMode here lacks Unity's
    /// ConstantPhysicalSize, though ScaleWithScreenSize keeps its value of 2.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize = 2 }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }
    }

    /// <summary>A view read from a .uxml file, cloned into elements on demand.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        private XElement _xml;

        /// <summary>Reads a .uxml file; the path is relative to AppContext.BaseDirectory.</summary>
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset._xml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, path)).Root;
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public void CloneTree(VisualElement target)
        {
            if (_xml == null) return;
            foreach (var x in _xml.Elements()) Build(x, target);
        }

        private static void Build(XElement x, VisualElement parent)
        {
            string tag = x.Name.LocalName;
            // Unity loads the stylesheet a Style tag names and registers a Template for use by
            // Instance tags. Here both tags and their children are skipped, so their rules and
            // templates have no effect.
            if (tag == "Style" || tag == "Template") return;
            var type = FindType(tag);
            if (type == null)
            {
                Debug.LogWarning("UXML: unknown element <" + tag + ">, made a VisualElement");
                type = typeof(VisualElement);
            }
            var e = (VisualElement)Activator.CreateInstance(type);
            foreach (var a in x.Attributes())
                if (!a.IsNamespaceDeclaration) e.ApplyUxmlAttribute(a.Name.LocalName, a.Value);
            parent.Add(e);
            foreach (var c in x.Elements()) Build(c, e);
        }

        /// <summary>A tag names a UI Toolkit control or any loaded VisualElement subclass, by full or short name.</summary>
        private static Type FindType(string tag)
        {
            if (s_types.TryGetValue(tag, out var t)) return t;
            string shortName = tag.Substring(tag.LastIndexOf('.') + 1);
            var own = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + shortName);
            if (own != null && typeof(VisualElement).IsAssignableFrom(own) && !own.IsAbstract) t = own;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (t != null) break;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (var c in types)
                {
                    if (c == null || c.IsAbstract || !typeof(VisualElement).IsAssignableFrom(c) || c.GetConstructor(Type.EmptyTypes) == null) continue;
                    if (c.FullName == tag || c.Name == tag) { t = c; break; }
                }
            }
            s_types[tag] = t;
            return t;
        }
    }

    /// <summary>Shows a VisualTreeAsset on a screen-sized panel while enabled.</summary>
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        private VisualTreeAsset _asset;
        private VisualElement _root;
        private RuntimePanel _panel;

        public PanelSettings panelSettings { get; set; }
        public float sortingOrder { get; set; }

        public VisualTreeAsset visualTreeAsset
        {
            get => _asset;
            set
            {
                _asset = value;
                if (_root != null) Rebuild();
            }
        }

        /// <summary>The root of the view; built from visualTreeAsset on first use (or on OnEnable).</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null) Rebuild();
                return _root;
            }
        }

        private void Rebuild()
        {
            if (_root == null)
            {
                _root = new TemplateContainer(name) { name = gameObject != null ? gameObject.name + "-container" : null };
                _panel = new RuntimePanel(_root, this);
            }
            _root.Clear();
            _asset?.CloneTree(_root);
        }

        private void OnEnable()
        {
            if (_root == null) Rebuild();
            UIRuntime.AddPanel(_panel);
        }

        private void OnDisable()
        {
            UIRuntime.RemovePanel(_panel);
            if (_panel != null) _root._panel = null;
            _root = null;
            _panel = null;
        }
    }

    /// <summary>Parses USS declarations ("width: 50%; flex-direction: row") into an inline style.</summary>
    internal static class UssParser
    {
        public static void ApplyInline(InlineStyle style, string text)
        {
            foreach (var decl in text.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                string prop = decl.Substring(0, colon).Trim().ToLowerInvariant(), value = decl.Substring(colon + 1).Trim();
                try { Apply(style, prop, value); }
                catch (Exception) { Debug.LogWarning("USS: can't read '" + decl.Trim() + "'"); }
            }
        }

        private static readonly string[] Sides = { "Top", "Right", "Bottom", "Left" };

        private static void Apply(InlineStyle s, string prop, string value)
        {
            var parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string Pick(int i) => parts.Length == 1 ? parts[0] : parts.Length == 2 ? parts[i % 2] : parts.Length == 3 ? parts[i == 3 ? 1 : i] : parts[i];
            switch (prop)
            {
                case "margin":
                case "padding":
                    for (int i = 0; i < 4; i++) Set(s, prop + Sides[i], Pick(i));
                    return;
                case "border-width":
                    for (int i = 0; i < 4; i++) Set(s, "border" + Sides[i] + "Width", Pick(i));
                    return;
                case "border-color":
                    for (int i = 0; i < 4; i++) Set(s, "border" + Sides[i] + "Color", Pick(i));
                    return;
                case "border-radius":
                    string[] corners = { "TopLeft", "TopRight", "BottomRight", "BottomLeft" };
                    for (int i = 0; i < 4; i++) Set(s, "border" + corners[i] + "Radius", Pick(i));
                    return;
                case "flex":
                    Set(s, "flexGrow", parts[0]);
                    if (parts.Length > 1) Set(s, "flexShrink", parts[1]);
                    if (parts.Length > 2) Set(s, "flexBasis", parts[2]);
                    return;
                case "translate":
                    s.translate = new Translate(ParseLength(parts[0]), parts.Length > 1 ? ParseLength(parts[1]) : 0f, 0f);
                    return;
                case "rotate":
                    // Only degrees or a bare number are read. USS also accepts rad, grad and turn;
                    // those units fail to parse here and are logged as unreadable.
                    s.rotate = new Rotate(Num(value.Replace("deg", "")));
                    return;
            }
            var camel = new System.Text.StringBuilder();
            bool up = false;
            foreach (char ch in prop.TrimStart('-'))
            {
                if (ch == '-') { up = true; continue; }
                camel.Append(up ? char.ToUpperInvariant(ch) : ch);
                up = false;
            }
            Set(s, camel.ToString(), value);
        }

        private static void Set(InlineStyle s, string property, string value)
        {
            var p = typeof(InlineStyle).GetProperty(property);
            if (p == null) { Debug.LogWarning("USS: unknown property " + property); return; }
            var t = p.PropertyType;
            object v;
            if (t == typeof(StyleLength)) v = value == "auto" ? new StyleLength(StyleKeyword.Auto) : new StyleLength(ParseLength(value));
            else if (t == typeof(StyleFloat)) v = new StyleFloat(Num(value));
            else if (t == typeof(StyleColor)) v = new StyleColor(ParseColor(value));
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var enumType = t.GetGenericArguments()[0];
                v = Activator.CreateInstance(t, Enum.Parse(enumType, value.Replace("-", ""), true));
            }
            else return;
            p.SetValue(s, v);
        }

        private static float Num(string s) => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Length ParseLength(string s)
        {
            s = s.Trim();
            if (s.EndsWith("%")) return Length.Percent(Num(s.TrimEnd('%')));
            return new Length(Num(s.EndsWith("px") ? s.Substring(0, s.Length - 2) : s));
        }

        private static Color ParseColor(string s)
        {
            s = s.Trim().ToLowerInvariant();
            if (s.StartsWith("#"))
            {
                string h = s.Substring(1);
                if (h.Length == 3 || h.Length == 4)
                {
                    var e = new System.Text.StringBuilder();
                    foreach (char c in h) e.Append(c).Append(c);
                    h = e.ToString();
                }
                float B(int i) => int.Parse(h.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                return new Color(B(0), B(1), B(2), h.Length >= 8 ? B(3) : 1f);
            }
            if (s.StartsWith("rgb"))
            {
                var n = s.Substring(s.IndexOf('(') + 1).TrimEnd(')').Split(',');
                return new Color(Num(n[0]) / 255f, Num(n[1]) / 255f, Num(n[2]) / 255f, n.Length > 3 ? Num(n[3]) : 1f);
            }
            // USS accepts the CSS color keywords, but only these few names are known here. Any
            // other name, or a form such as hsl(), becomes Color.clear.
            return s switch
            {
                "white" => Color.white,
                "black" => Color.black,
                "red" => Color.red,
                "green" => Color.green,
                "blue" => Color.blue,
                "yellow" => Color.yellow,
                "gray" or "grey" => Color.gray,
                _ => Color.clear,
            };
        }
    }
}
