// Stand-in for the Unity engine API (UI Toolkit styles): inline style values, the enums they use,
// and the resolved style read back after the stand-in's layout pass.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }

    /// <summary>A size in pixels or percent of the parent.</summary>
    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new Length(value, LengthUnit.Pixel);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        internal float Resolve(float parent) => unit == LengthUnit.Percent ? parent * value / 100f : value;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    /// <summary>Base of the inline style values: a value, or a keyword; default means "not set".</summary>
    internal struct StyleValue<T> : IEquatable<StyleValue<T>>
    {
        internal T v;
        internal StyleKeyword k;
        internal bool set;
        internal StyleValue(T value, StyleKeyword keyword) { v = value; k = keyword; set = true; }
        internal bool HasValue => set && k == StyleKeyword.Undefined;
        public bool Equals(StyleValue<T> o) => set == o.set && k == o.k && EqualityComparer<T>.Default.Equals(v, o.v);
        public override bool Equals(object o) => o is StyleValue<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(v, k, set);
    }

    public struct StyleLength : IEquatable<StyleLength>
    {
        internal StyleValue<Length> s;
        public StyleLength(float v) { s = new StyleValue<Length>(new Length(v), StyleKeyword.Undefined); }
        public StyleLength(Length v) { s = new StyleValue<Length>(v, StyleKeyword.Undefined); }
        public StyleLength(StyleKeyword k) { s = new StyleValue<Length>(default, k); }
        public Length value { get => s.v; set => s = new StyleValue<Length>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword { get => s.set ? s.k : StyleKeyword.Null; set => s = new StyleValue<Length>(s.v, value); }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public bool Equals(StyleLength o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleLength l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public override string ToString() => s.HasValue ? s.v.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        internal StyleValue<float> s;
        public StyleFloat(float v) { s = new StyleValue<float>(v, StyleKeyword.Undefined); }
        public StyleFloat(StyleKeyword k) { s = new StyleValue<float>(0f, k); }
        public float value { get => s.v; set => s = new StyleValue<float>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword { get => s.set ? s.k : StyleKeyword.Null; set => s = new StyleValue<float>(s.v, value); }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public bool Equals(StyleFloat o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleFloat l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        internal StyleValue<Color> s;
        public StyleColor(Color v) { s = new StyleValue<Color>(v, StyleKeyword.Undefined); }
        public StyleColor(StyleKeyword k) { s = new StyleValue<Color>(default, k); }
        public Color value { get => s.v; set => s = new StyleValue<Color>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword { get => s.set ? s.k : StyleKeyword.Null; set => s = new StyleValue<Color>(s.v, value); }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(Color32 v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public bool Equals(StyleColor o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleColor l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        internal StyleValue<T> s;
        public StyleEnum(T v) { s = new StyleValue<T>(v, StyleKeyword.Undefined); }
        public StyleEnum(StyleKeyword k) { s = new StyleValue<T>(default, k); }
        public T value { get => s.v; set => s = new StyleValue<T>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword { get => s.set ? s.k : StyleKeyword.Null; set => s = new StyleValue<T>(s.v, value); }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public bool Equals(StyleEnum<T> o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleEnum<T> l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    public struct StyleTranslate
    {
        internal StyleValue<Translate> s;
        public StyleTranslate(Translate v) { s = new StyleValue<Translate>(v, StyleKeyword.Undefined); }
        public StyleTranslate(StyleKeyword k) { s = new StyleValue<Translate>(default, k); }
        public Translate value { get => s.v; set => s = new StyleValue<Translate>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword => s.set ? s.k : StyleKeyword.Null;
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    /// <summary>An angle in degrees; a bare float converts as degrees.</summary>
    public struct Angle
    {
        public float value;
        public Angle(float value) { this.value = value; }
        public static Angle Degrees(float value) => new Angle(value);
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Rotate
    {
        public Angle angle;
        public Vector3 axis;
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
    }

    public struct StyleRotate
    {
        internal StyleValue<Rotate> s;
        public StyleRotate(Rotate v) { s = new StyleValue<Rotate>(v, StyleKeyword.Undefined); }
        public StyleRotate(StyleKeyword k) { s = new StyleValue<Rotate>(default, k); }
        public Rotate value { get => s.v; set => s = new StyleValue<Rotate>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword => s.set ? s.k : StyleKeyword.Null;
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct Background
    {
        public Texture2D texture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    public struct StyleBackground
    {
        internal StyleValue<Background> s;
        public StyleBackground(Texture2D v) { s = new StyleValue<Background>(Background.FromTexture2D(v), StyleKeyword.Undefined); }
        public StyleBackground(Background v) { s = new StyleValue<Background>(v, StyleKeyword.Undefined); }
        public StyleBackground(StyleKeyword k) { s = new StyleValue<Background>(default, k); }
        public Background value { get => s.v; set => s = new StyleValue<Background>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword => s.set ? s.k : StyleKeyword.Null;
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct StyleTextShadow
    {
        internal StyleValue<TextShadow> s;
        public StyleTextShadow(TextShadow v) { s = new StyleValue<TextShadow>(v, StyleKeyword.Undefined); }
        public StyleTextShadow(StyleKeyword k) { s = new StyleValue<TextShadow>(default, k); }
        public TextShadow value { get => s.v; set => s = new StyleValue<TextShadow>(value, StyleKeyword.Undefined); }
        public StyleKeyword keyword => s.set ? s.k : StyleKeyword.Null;
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
    }

    /// <summary>The inline style of an element (Unity's IStyle): holds what is set, read back as set.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Align> alignContent { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength flexBasis { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor unityBackgroundImageTintColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleTextShadow textShadow { get; set; }
    }

    /// <summary>The style values in force after the layout pass (Unity's IResolvedStyle).</summary>
    public sealed class ResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        private InlineStyle S => _e.style;
        private static float L(StyleLength l, float def = 0f) => l.s.HasValue && l.value.unit == LengthUnit.Pixel ? l.value.value : def;
        private static float F(StyleFloat f, float def = 0f) => f.s.HasValue ? f.value : def;
        private static Color C(StyleColor c, Color def) => c.s.HasValue ? c.value : def;
        public DisplayStyle display => _e.ResolvedDisplay;
        public Visibility visibility => S.visibility.s.HasValue ? S.visibility.value : Visibility.Visible;
        public Position position => S.position.s.HasValue ? S.position.value : Position.Relative;
        public FlexDirection flexDirection => S.flexDirection.s.HasValue ? S.flexDirection.value : FlexDirection.Column;
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float right => _e.hierarchy.parent == null ? 0f : _e.hierarchy.parent.layout.width - _e.layout.xMax;
        public float bottom => _e.hierarchy.parent == null ? 0f : _e.hierarchy.parent.layout.height - _e.layout.yMax;
        public float paddingLeft => _e.Box(0);
        public float paddingTop => _e.Box(1);
        public float paddingRight => _e.Box(2);
        public float paddingBottom => _e.Box(3);
        public float marginLeft => _e.Box(4);
        public float marginTop => _e.Box(5);
        public float marginRight => _e.Box(6);
        public float marginBottom => _e.Box(7);
        public float borderLeftWidth => F(S.borderLeftWidth);
        public float borderTopWidth => F(S.borderTopWidth);
        public float borderRightWidth => F(S.borderRightWidth);
        public float borderBottomWidth => F(S.borderBottomWidth);
        public float flexGrow => F(S.flexGrow);
        public float flexShrink => F(S.flexShrink, 1f);
        public float opacity => F(S.opacity, 1f);
        public float fontSize => _e.FontSize;
        public float minWidth => L(S.minWidth);
        public float minHeight => L(S.minHeight);
        public Color color => _e.InheritedColor;
        public Color backgroundColor => C(S.backgroundColor, new Color(0f, 0f, 0f, 0f));
        public Color unityBackgroundImageTintColor => C(S.unityBackgroundImageTintColor, Color.white);
    }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Easing curves; present so the namespace the game imports exists.</summary>
    public static class Easing
    {
        public static float Linear(float t) => t;
    }
}
