// Part of the stand-in for the Unity engine: the UI Toolkit controls (text, buttons, fields, sliders, lists, scroll views).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        string _text = string.Empty;

        public TextElement() { AddToClassList("unity-text-element"); }

        public virtual string text
        {
            get => _text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => _text;
            set
            {
                value ??= string.Empty;
                if (_text == value) return;
                _text = value;
                SendEvent(new ChangeEvent<string> { newValue = value });
            }
        }

        public void SetValueWithoutNotify(string newValue) => _text = newValue ?? string.Empty;

        /// <summary>The size the text takes with no font to measure by: each character 0.6 of the font size wide,
        /// each line 1.2 high, words wrapped at a given width.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            float size = resolvedStyle.fontSize, advance = size * 0.6f, lineHeight = size * 1.2f;
            float room = widthMode == MeasureMode.Undefined ? float.MaxValue : width;
            float widest = 0f, line = 0f;
            int lines = 1;
            foreach (var word in (textToMeasure ?? string.Empty).Split(' '))
            {
                float wordWidth = word.Length * advance, gap = line > 0f ? advance : 0f;
                if (line > 0f && line + gap + wordWidth > room) { lines++; line = wordWidth; }
                else line += gap + wordWidth;
                widest = Math.Max(widest, line);
            }
            float tall = lines * lineHeight;
            return new Vector2(widthMode == MeasureMode.Exactly ? width : widest, heightMode == MeasureMode.Exactly ? height : heightMode == MeasureMode.AtMost ? Math.Min(tall, height) : tall);
        }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); SetValueWithoutNotify(text); }
    }

    public class Button : TextElement
    {
        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
            // A click on the button's content (a card's label) bubbles up and presses the nearest button above it.
            RegisterCallback<ClickEvent>(evt =>
            {
                var at = evt.target as VisualElement;
                while (at != null && !(at is Button)) at = at.parent;
                if (at == this && evt.target != this) clicked?.Invoke();
            });
        }

        public event Action clicked;

        /// <summary>A click, or a submit while it is focused, presses the button.</summary>
        protected internal override void ExecuteDefaultAction(EventBase evt)
        {
            if ((evt is ClickEvent || evt is NavigationSubmitEvent) && evt.target == this) clicked?.Invoke();
        }
    }

    public class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
    }

    /// <summary>A labelled control holding a value; setting the value sends a change event when it differs.</summary>
    interface IValueField { }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>, IValueField
    {
        TValueType _value;

        protected BaseField(string label)
        {
            focusable = true;
            labelElement = new Label(label ?? string.Empty) { name = "unity-label" };
            if (!string.IsNullOrEmpty(label)) hierarchy.Add(labelElement);
        }

        internal Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (!string.IsNullOrEmpty(value) && labelElement.parent == null) hierarchy.Insert(0, labelElement);
            }
        }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                value = Accept(value);
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                _value = value;
                SendEvent(new ChangeEvent<TValueType> { newValue = value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = Accept(newValue);

        /// <summary>What the field keeps of a new value (a slider clamps it, a dropdown takes only its choices).</summary>
        protected virtual TValueType Accept(TValueType newValue) => newValue;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
        /// <summary>
        /// Text is only stored here, and nothing in the toggle shows it; Unity's Toggle displays it
        /// in a label beside the checkmark.
        /// </summary>
        public string text { get; set; }

        protected internal override void ExecuteDefaultAction(EventBase evt)
        {
            if ((evt is ClickEvent || evt is NavigationSubmitEvent) && evt.target == this) value = !value;
        }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label) { }
        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public abstract string text { get; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { AddToClassList("unity-text-field"); SetValueWithoutNotify(string.Empty); }
        public bool multiline { get; set; }
        public override string text => value;

        protected override string Accept(string newValue)
        {
            newValue ??= string.Empty;
            return maxLength >= 0 && newValue.Length > maxLength ? newValue.Substring(0, maxLength) : newValue;
        }
    }

    public class FloatField : TextInputBaseField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label) : base(label) { AddToClassList("unity-float-field"); }
        public string formatString { get; set; }
        public override string text => value.ToString(formatString, CultureInfo.InvariantCulture);
    }

    public class IntegerField : TextInputBaseField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label) : base(label) { AddToClassList("unity-integer-field"); }
        public string formatString { get; set; }
        public override string text => value.ToString(formatString, CultureInfo.InvariantCulture);
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType _low, _high;

        /// <summary>
        /// The pageSize argument is ignored and the slider keeps no page size, unlike Unity's
        /// sliders, which keep it as their pageSize property for page steps.
        /// </summary>
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label)
        {
            _low = start;
            _high = end;
            this.direction = direction;
        }

        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }

        public TValueType lowValue
        {
            get => _low;
            set { _low = value; SetValueWithoutNotify(this.value); }
        }

        public TValueType highValue
        {
            get => _high;
            set { _high = value; SetValueWithoutNotify(this.value); }
        }

        protected override TValueType Accept(TValueType newValue)
        {
            var least = _low.CompareTo(_high) <= 0 ? _low : _high;
            var most = _low.CompareTo(_high) <= 0 ? _high : _low;
            return newValue.CompareTo(least) < 0 ? least : newValue.CompareTo(most) > 0 ? most : newValue;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider"); }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider-int"); }
    }

    /// <summary>A dropdown over a list of strings; its value is always one of its choices (or empty).</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { AddToClassList("unity-dropdown-field"); SetValueWithoutNotify(null); }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }

        public DropdownField(string label, List<string> choices, int defaultIndex) : this(label)
        {
            this.choices = choices;
            index = defaultIndex;
        }

        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices == null ? -1 : choices.IndexOf(value);
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }

        protected override string Accept(string newValue) => newValue ?? string.Empty;
    }

    /// <summary>A scroll bar: its value is the offset, kept between its low and high values.</summary>
    public class Scroller : VisualElement
    {
        float _value;
        public float lowValue { get; set; }
        public float highValue { get; set; } = float.MaxValue;
        public event Action<float> valueChanged;

        public float value
        {
            get => _value;
            set
            {
                var clamped = Math.Max(lowValue, Math.Min(highValue, value));
                if (clamped.Equals(_value)) return;
                _value = clamped;
                valueChanged?.Invoke(clamped);
            }
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement _content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            _content = new VisualElement { name = "unity-content-container" };
            contentViewport.hierarchy.Add(_content);
            hierarchy.Add(contentViewport);
            // These scrollers are never added to the hierarchy, and their high value stays at
            // float.MaxValue, so scrollOffset is bounded only by zero and not by the content size;
            // in Unity they are children of the ScrollView, and their range follows the content
            // and viewport sizes.
            verticalScroller = new Scroller { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
            }
        }

        /// <summary>Brings a descendant into sight: with no layout, its offset is where it stands in the content.</summary>
        public void ScrollTo(VisualElement child)
        {
            // Unity's ScrollTo scrolls only as far as needed to bring the child into view; this
            // stub always sets the offset to the child's position in the content, even when the
            // child is already visible.
            if (child == null || !_content.Contains(child)) return;
            var at = child.worldBound.position - _content.worldBound.position;
            scrollOffset = new Vector2(at.x, at.y);
        }
    }

    /// <summary>A titled section that opens and closes: its value is whether it is open, and a closed one
    /// hides its content; a click on the title turns it.</summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        readonly Toggle _toggle = new Toggle { name = "unity-checkmark" };
        readonly VisualElement _content = new VisualElement { name = "unity-content" };

        public Foldout()
        {
            AddToClassList("unity-foldout");
            hierarchy.Add(_toggle);
            hierarchy.Add(_content);
            _toggle.SetValueWithoutNotify(true);
            _toggle.RegisterValueChangedCallback(change => { value = change.newValue; change.StopPropagation(); });
        }

        public override VisualElement contentContainer => _content;

        public string text
        {
            get => _toggle.text;
            set => _toggle.text = value;
        }

        public bool value
        {
            get => _toggle.value;
            set
            {
                bool before = _content.style.display != DisplayStyle.None;
                SetValueWithoutNotify(value);
                if (before != value) SendEvent(new ChangeEvent<bool> { newValue = value });
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            _toggle.SetValueWithoutNotify(newValue);
            _content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
