// Stand-in for the Unity engine API (UI Toolkit controls): text elements, Button, value fields,
// sliders, Toggle, DropdownField, ScrollView and Foldout, each a leaf with its value and behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal }

    /// <summary>
    /// Empty in this stub; Unity's INotifyValueChanged&lt;T&gt; declares a value property and
    /// SetValueWithoutNotify, which here exist only on the classes that implement it.
    /// </summary>
    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler h) return false;
            h.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>An element that shows a text.</summary>
    public class TextElement : VisualElement
    {
        private string _text = string.Empty;
        public virtual string text { get => _text; set => _text = value ?? string.Empty; }

        internal override Vector2 MeasureContent() => MeasureText(text, FontSize);
        internal override string DumpText => Quote(text);

        internal static Vector2 MeasureText(string s, float size)
        {
            if (string.IsNullOrEmpty(s)) return new Vector2(0f, size * 1.3f);
            var lines = s.Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * size * 0.6f, lines.Length * size * 1.3f);
        }

        internal static string Quote(string s) => "\"" + (s ?? string.Empty).Replace("\n", "\\n") + "\"";

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "text") text = value; else base.ApplyUxmlAttribute(attr, value);
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>A button: <c>clicked</c> fires on a press and release of the left button inside it.</summary>
    public class Button : TextElement
    {
        private bool _pressed;
        public event Action clicked;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        internal override Vector2 MeasureContent() => MeasureText(text, FontSize) + new Vector2(12f, 4f);

        /// <summary>
        /// Only left-button presses are handled in this stub; Unity's Button also clicks on a
        /// navigation submit event, such as Enter or Space while it has focus.
        /// </summary>
        internal override void DefaultAction(EventBase evt)
        {
            if (evt is PointerDownEvent down && down.button == 0)
            {
                _pressed = true;
                CapturePointer(down.pointerId);
            }
            else if (evt is PointerUpEvent up && up.button == 0 && _pressed)
            {
                _pressed = false;
                ReleasePointer(up.pointerId);
                if (worldBound.Contains((Vector2)up.position)) clicked?.Invoke();
            }
            else if (evt is PointerCaptureOutEvent) _pressed = false;
        }
    }

    /// <summary>A labelled control holding a value; the setter sends ChangeEvent only on a change.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;
        /// <summary>
        /// The label is only kept as a string in this stub, with no child element; Unity's
        /// BaseField makes a Label element for it (labelElement).
        /// </summary>
        protected BaseField(string label) { this.label = label; focusable = true; }
        public string label { get; set; }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                var old = rawValue;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<TValueType>.Default.Equals(old, rawValue))
                    SendEvent(ChangeEvent<TValueType>.GetPooled(old, rawValue));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => rawValue = newValue;

        internal override Vector2 MeasureContent() => new Vector2(string.IsNullOrEmpty(label) ? 0f : TextElement.MeasureText(label, FontSize).x + 8f, 20f);
        internal override string DumpText => ValueText(rawValue);
        internal virtual string ValueText(TValueType v) => Convert.ToString(v, CultureInfo.InvariantCulture);
        /// <summary>Parses a value from text (UXML attribute, the set command); false when it can't.</summary>
        internal abstract bool TryParse(string s, out TValueType v);

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "label") label = value;
            else if (attr == "value") { if (TryParse(value, out var v)) SetValueWithoutNotify(v); }
            else base.ApplyUxmlAttribute(attr, value);
        }
    }

    /// <summary>Text input; typing edits the text, isDelayed fields commit on Enter or when focus leaves.</summary>
    public abstract class TextInputField<T> : BaseField<T>
    {
        private string _editText;
        private bool _selected;
        protected TextInputField(string label) : base(label) { }
        public bool isDelayed { get; set; }
        public string text => _editText ?? ValueText(rawValue);
        /// <summary>Selects the whole text: the next key typed replaces it.</summary>
        public void SelectAll() => _selected = true;

        public override void SetValueWithoutNotify(T newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _editText = null;
        }

        internal override string DumpText => Quote(text);
        private static string Quote(string s) => TextElement.Quote(s);

        private void Commit()
        {
            if (_editText == null) return;
            if (TryParse(_editText, out var v)) value = v;
            _editText = null;
        }

        internal override void DefaultAction(EventBase evt)
        {
            if (evt is FocusEvent) { _selected = true; return; }
            if (evt is FocusOutEvent) { Commit(); return; }
            if (evt is not KeyDownEvent k) return;
            // No caret or partial selection exists in this stub: keys only append at the end or
            // remove the last character, while Unity's text fields move a cursor and edit at its
            // position.
            string t = _selected ? string.Empty : text;
            if (k.keyCode == KeyCode.Return || k.keyCode == KeyCode.KeypadEnter) { Commit(); return; }
            if (k.keyCode == KeyCode.Backspace) { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
            else if (k.character >= ' ') t += k.character;
            else return;
            _selected = false;
            _editText = t;
            if (!isDelayed && TryParse(t, out var v)) { var keep = t; value = v; _editText = keep; }
        }
    }

    public class TextField : TextInputField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { rawValue = string.Empty; }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);
        internal override bool TryParse(string s, out string v) { v = s; return true; }
        internal override string ValueText(string v) => v ?? string.Empty;
        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "text") SetValueWithoutNotify(value);
            else if (attr == "is-delayed") isDelayed = value == "true";
            else base.ApplyUxmlAttribute(attr, value);
        }
    }

    public class IntegerField : TextInputField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label) : base(label) { }
        /// <summary>
        /// Only plain integers parse in this stub; Unity's IntegerField also evaluates simple math
        /// expressions typed into it, such as "2*3".
        /// </summary>
        internal override bool TryParse(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "is-delayed") isDelayed = value == "true"; else base.ApplyUxmlAttribute(attr, value);
        }
    }

    public class FloatField : TextInputField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label) : base(label) { }
        internal override bool TryParse(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        internal override string ValueText(float v) => v.ToString(CultureInfo.InvariantCulture);
        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "is-delayed") isDelayed = value == "true"; else base.ApplyUxmlAttribute(attr, value);
        }
    }

    /// <summary>A slider between lowValue and highValue; a press or drag sets the value under the pointer.</summary>
    public abstract class BaseSlider<T> : BaseField<T> where T : IComparable<T>
    {
        private T _low, _high;
        private bool _dragging;
        /// <summary>
        /// pageSize is ignored in this stub; in Unity a nonzero pageSize makes a click on the track
        /// step the value by that amount rather than jump to the pointer.
        /// </summary>
        protected BaseSlider(string label, T start, T end, SliderDirection direction, float pageSize) : base(label)
        {
            _low = start;
            _high = end;
            this.direction = direction;
        }

        public T lowValue { get => _low; set { _low = value; SetValueWithoutNotify(rawValue); } }
        public T highValue { get => _high; set { _high = value; SetValueWithoutNotify(rawValue); } }
        public SliderDirection direction { get; set; }

        public override void SetValueWithoutNotify(T newValue)
        {
            T min = _low.CompareTo(_high) <= 0 ? _low : _high, max = _low.CompareTo(_high) <= 0 ? _high : _low;
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }

        internal abstract T Lerp(float t);

        internal override void DefaultAction(EventBase evt)
        {
            if (evt is PointerDownEvent d && d.button == 0) { _dragging = true; CapturePointer(d.pointerId); SetFrom(d.localPosition); }
            else if (evt is PointerMoveEvent m && _dragging) SetFrom(m.localPosition);
            else if (evt is PointerUpEvent u && _dragging) { _dragging = false; ReleasePointer(u.pointerId); }
            else if (evt is PointerCaptureOutEvent) _dragging = false;
        }

        private void SetFrom(Vector3 local)
        {
            var r = layout;
            float t = direction == SliderDirection.Horizontal
                ? (r.width > 0f ? local.x / r.width : 0f)
                : (r.height > 0f ? 1f - local.y / r.height : 0f);
            t = Mathf.Clamp01(t);
            value = Lerp(t);
        }

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "low-value" && TryParse(value, out var lo)) lowValue = lo;
            else if (attr == "high-value" && TryParse(value, out var hi)) highValue = hi;
            else if (attr == "direction") direction = value.Equals("Vertical", StringComparison.OrdinalIgnoreCase) ? SliderDirection.Vertical : SliderDirection.Horizontal;
            else base.ApplyUxmlAttribute(attr, value);
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { }
        internal override float Lerp(float t) => lowValue + (highValue - lowValue) * t;
        internal override bool TryParse(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        internal override string ValueText(float v) => v.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A check box: a click flips the value.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
        public string text { get; set; }
        internal override bool TryParse(string s, out bool v) => ParseBool(s, out v);

        internal static bool ParseBool(string s, out bool v)
        {
            s = (s ?? string.Empty).Trim().ToLowerInvariant();
            v = s == "true" || s == "1" || s == "on" || s == "yes";
            return v || s == "false" || s == "0" || s == "off" || s == "no";
        }

        internal override void DefaultAction(EventBase evt)
        {
            if (evt is ClickEvent) value = !value;
        }

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "text") text = value; else base.ApplyUxmlAttribute(attr, value);
        }
    }

    /// <summary>A drop-down of string choices; a value outside the choices is kept with index -1.</summary>
    public class DropdownField : BaseField<string>
    {
        /// <summary>
        /// No pointer handling exists in this stub, so no menu opens and the value changes only
        /// through value, index or SetValueWithoutNotify; Unity's DropdownField opens a menu of the
        /// choices when clicked.
        /// </summary>
        private List<string> _choices = new List<string>();
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { }

        public List<string> choices { get => _choices; set => _choices = value ?? new List<string>(); }

        public int index
        {
            get => rawValue == null ? -1 : _choices.IndexOf(rawValue);
            set => this.value = value >= 0 && value < _choices.Count ? _choices[value] : null;
        }

        internal override bool TryParse(string s, out string v) { v = s; return true; }
        internal override string ValueText(string v) => TextElement.Quote(v);

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "choices") choices = new List<string>(value.Split(','));
            else if (attr == "index" && int.TryParse(value, out int i)) SetValueWithoutNotify(i >= 0 && i < _choices.Count ? _choices[i] : null);
            else base.ApplyUxmlAttribute(attr, value);
        }
    }

    /// <summary>A scrolling container: children go into its content container; the stand-in does not scroll.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            _content = new VisualElement { name = "unity-content-container" };
            _content.style.flexShrink = 0f;
            if (scrollViewMode == ScrollViewMode.Horizontal) _content.style.flexDirection = FlexDirection.Row;
            style.overflow = Overflow.Hidden;
            hierarchy.Add(_content);
        }

        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => _content;

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "mode" && Enum.TryParse(value, true, out ScrollViewMode m))
            {
                mode = m;
                _content.style.flexDirection = m == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            }
            else base.ApplyUxmlAttribute(attr, value);
        }
    }

    /// <summary>A header that folds its content away: value false hides the content container.</summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        private readonly Toggle _toggle;
        private readonly VisualElement _content;
        private bool _value = true;
        public Foldout()
        {
            _toggle = new Toggle { name = "unity-foldout-toggle", value = true };
            _toggle.RegisterValueChangedCallback(e =>
            {
                e.StopPropagation();
                value = e.newValue;
            });
            _content = new VisualElement { name = "unity-content" };
            hierarchy.Add(_toggle);
            hierarchy.Add(_content);
        }

        public string text { get => _toggle.text; set => _toggle.text = value; }
        public override VisualElement contentContainer => _content;

        public bool value
        {
            get => _value;
            set
            {
                bool old = _value;
                SetValueWithoutNotify(value);
                if (old != value) SendEvent(ChangeEvent<bool>.GetPooled(old, value));
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _value = newValue;
            _toggle.SetValueWithoutNotify(newValue);
            _content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }

        internal override string DumpText => TextElement.Quote(text) + (value ? " open" : " closed");

        internal override void ApplyUxmlAttribute(string attr, string value)
        {
            if (attr == "text") text = value;
            else if (attr == "value") SetValueWithoutNotify(value != "false");
            else base.ApplyUxmlAttribute(attr, value);
        }
    }
}
