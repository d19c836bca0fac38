// Stand-in for the Unity engine API (UI Toolkit styles): inline style values, the enums they use,
// and the resolved style read back after the stand-in's layout pass.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Value types for inline styles: each Style* wrapper keeps a value or a keyword in a
    /// StyleValue, and a default StyleValue means "not set". ResolvedStyle reads the display and
    /// box values back from its element after layout. StyleKeyword here has no None or Initial,
    /// which Unity's enum has.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    /// <summary>
    /// Only Clip is defined here; Unity's TextOverflow also has Ellipsis.
    /// </summary>
    public enum TextOverflow { Clip }
    public enum PickingMode { Position, Ignore }

    /// <summary>A size in pixels or percent of the parent.</summary>
    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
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
        public bool Equals(StyleLength o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleLength l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
        public override string ToString() => s.HasValue ? s.v.ToString() : keyword.ToString();
    }

    /// <summary>
    /// This stub has no keyword constructor or keyword property, both of which Unity's StyleFloat
    /// has.
    /// </summary>
    public struct StyleFloat : IEquatable<StyleFloat>
    {
        internal StyleValue<float> s;
        public StyleFloat(float v) { s = new StyleValue<float>(v, StyleKeyword.Undefined); }
        public float value { get => s.v; set => s = new StyleValue<float>(value, StyleKeyword.Undefined); }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleFloat l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
    }

    /// <summary>
    /// Unity's StyleColor has value and keyword properties. This stub has neither, so a color set
    /// inline can't be read back through it.
    /// </summary>
    public struct StyleColor : IEquatable<StyleColor>
    {
        internal StyleValue<Color> s;
        public StyleColor(Color v) { s = new StyleValue<Color>(v, StyleKeyword.Undefined); }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public bool Equals(StyleColor o) => s.Equals(o.s);
        public override bool Equals(object o) => o is StyleColor l && Equals(l);
        public override int GetHashCode() => s.GetHashCode();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        internal StyleValue<T> s;
        public StyleEnum(T v) { s = new StyleValue<T>(v, StyleKeyword.Undefined); }
        public T value { get => s.v; set => s = new StyleValue<T>(value, StyleKeyword.Undefined); }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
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
        public Translate value { get => s.v; set => s = new StyleValue<Translate>(value, StyleKeyword.Undefined); }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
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

    /// <summary>
    /// Unity's StyleRotate exposes value and keyword, as do its StyleBackground and
    /// StyleTextShadow. This stub and those two below expose neither.
    /// </summary>
    public struct StyleRotate
    {
        internal StyleValue<Rotate> s;
        public StyleRotate(Rotate v) { s = new StyleValue<Rotate>(v, StyleKeyword.Undefined); }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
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
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
    }

    /// <summary>The inline style of an element (Unity's IStyle): holds what is set, read back as set.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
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
        public DisplayStyle display => _e.ResolvedDisplay;
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float paddingBottom => _e.Box(3);
    }
}

namespace UnityEngine.UIElements.Experimental
{
    /// <summary>Present so the namespace the game imports exists.</summary>
    public static class Easing { }
}
