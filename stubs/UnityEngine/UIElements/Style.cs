// Part of the stand-in for the Unity engine: UI Toolkit style values, an element's inline style and its resolved style.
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
    public enum TimeUnit { Second, Millisecond }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    /// <summary>A style value: either a keyword (Null means "not set inline") or a value.</summary>
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct Length : IEquatable<Length>
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle : IEquatable<Angle>
    {
        public Angle(float value, AngleUnit unit = AngleUnit.Degree) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static implicit operator Angle(float degrees) => new Angle(degrees);
        public bool Equals(Angle other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Angle other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct TimeValue : IEquatable<TimeValue>
    {
        public TimeValue(float value, TimeUnit unit = TimeUnit.Second) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public static implicit operator TimeValue(float seconds) => new TimeValue(seconds);
        public bool Equals(TimeValue other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is TimeValue other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public bool Equals(Translate other) => x == other.x && y == other.y && z.Equals(other.z);
        public override bool Equals(object obj) => obj is Translate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle) { this.angle = angle; }
        public Angle angle { get; set; }
        public bool Equals(Rotate other) => angle.Equals(other.angle);
        public override bool Equals(object obj) => obj is Rotate other && Equals(other);
        public override int GetHashCode() => angle.GetHashCode();
    }

    /// <summary>An image a style draws behind an element; it only holds the picture, nothing is drawn.</summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromRenderTexture(RenderTexture texture) => new Background { renderTexture = texture };
        public bool Equals(Background other) => texture == other.texture && sprite == other.sprite && renderTexture == other.renderTexture;
        public override bool Equals(object obj) => obj is Background other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture);
    }

    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        public StyleLength(float value) : this(new Length(value)) { }
        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public bool Equals(StyleLength other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
    }

    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        public StyleFloat(float value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public bool Equals(StyleFloat other) => keyword == other.keyword && value.Equals(other.value);
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
    }

    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        public StyleColor(Color value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleColor(Color value) => new StyleColor(value);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public bool Equals(StyleColor other) => keyword == other.keyword && value == other.value;
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
    }

    public struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && value.Equals(other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground : IStyleValue<Background>, IEquatable<StyleBackground>
    {
        public StyleBackground(Background value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D texture) : this(new Background { texture = texture }) { }
        public StyleBackground(Sprite sprite) : this(new Background { sprite = sprite }) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(Background value) => new StyleBackground(value);
        public static implicit operator StyleBackground(Texture2D texture) => new StyleBackground(texture);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public bool Equals(StyleBackground other) => keyword == other.keyword && value.Equals(other.value);
        public override bool Equals(object obj) => obj is StyleBackground other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public StyleTranslate(Translate value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate(value);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
    }

    public struct StyleRotate : IStyleValue<Rotate>
    {
        public StyleRotate(Rotate value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(Rotate value) => new StyleRotate(value);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
    }

    public struct StyleList<T> : IStyleValue<List<T>>
    {
        public StyleList(List<T> value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword keyword) { value = null; this.keyword = keyword; }
        public List<T> value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleList<T>(List<T> value) => new StyleList<T>(value);
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
    }

    /// <summary>An element's inline style: every property starts as the Null keyword (not set).</summary>
    public sealed class ElementStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
        public StyleLength flexBasis { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength letterSpacing { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDelay { get; set; } = StyleKeyword.Null;
    }

    /// <summary>What an element's style comes to: the inline value where one is set, else (for display, visibility
    /// and opacity) what its style sheets give, else the default; there is no layout engine in this stand-in.</summary>
    public sealed class ResolvedStyle
    {
        readonly VisualElement _owner;
        internal ResolvedStyle(VisualElement owner) { _owner = owner; }
        ElementStyle Inline => _owner.style;

        public DisplayStyle display =>
            Inline.display.keyword == StyleKeyword.Undefined ? Inline.display.value : StyleSheet.ValueFor(_owner, "display") == "none" ? DisplayStyle.None : DisplayStyle.Flex;

        public Visibility visibility
        {
            get
            {
                for (var at = _owner; at != null; at = at.parent)
                {
                    if (at.style.visibility.keyword == StyleKeyword.Undefined) return at.style.visibility.value;
                    string given = StyleSheet.ValueFor(at, "visibility");
                    if (given != null) return given == "hidden" ? Visibility.Hidden : Visibility.Visible;
                }
                return Visibility.Visible;
            }
        }
        public float opacity =>
            Inline.opacity.keyword == StyleKeyword.Undefined ? Inline.opacity.value
            : float.TryParse(StyleSheet.ValueFor(_owner, "opacity"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float given) ? given : 1f;
        public float flexGrow => Inline.flexGrow.keyword == StyleKeyword.Undefined ? Inline.flexGrow.value : 0f;
        public float width => _owner.layout.width;
        public float height => _owner.layout.height;
        public WhiteSpace whiteSpace => Pick(Inline.whiteSpace, WhiteSpace.Normal);
        public TextAnchor unityTextAlign => Pick(Inline.unityTextAlign, TextAnchor.UpperLeft);
        public TextOverflow textOverflow => Pick(Inline.textOverflow, TextOverflow.Clip);
        public float borderLeftWidth => Inline.borderLeftWidth.keyword == StyleKeyword.Undefined ? Inline.borderLeftWidth.value : 0f;
        public float borderRightWidth => Inline.borderRightWidth.keyword == StyleKeyword.Undefined ? Inline.borderRightWidth.value : 0f;
        public float paddingLeft => Pixels(Inline.paddingLeft);
        public float paddingRight => Pixels(Inline.paddingRight);
        public float fontSize => Inline.fontSize.keyword == StyleKeyword.Undefined ? Inline.fontSize.value.value : 12f;
        public Color color
        {
            get
            {
                for (var at = _owner; at != null; at = at.parent)
                    if (at.style.color.keyword == StyleKeyword.Undefined) return at.style.color.value;
                return Color.black;
            }
        }
        public Color backgroundColor => Inline.backgroundColor.keyword == StyleKeyword.Undefined ? Inline.backgroundColor.value : new Color(0f, 0f, 0f, 0f);
        public Background backgroundImage => Inline.backgroundImage.keyword == StyleKeyword.Undefined ? Inline.backgroundImage.value : default;

        /// <summary>
        /// A percent length gives 0 in this stub, unlike Unity, which resolves a percentage against
        /// the size of the containing element.
        /// </summary>
        static float Pixels(StyleLength length) =>
            length.keyword == StyleKeyword.Undefined && length.value.unit == LengthUnit.Pixel ? length.value.value : 0f;

        static T Pick<T>(StyleEnum<T> value, T fallback) where T : struct, IConvertible =>
            value.keyword == StyleKeyword.Undefined ? value.value : fallback;
    }
}
