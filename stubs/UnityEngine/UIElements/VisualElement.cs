// Part of the stand-in for the Unity engine: the UI Toolkit element tree (hierarchy, names, classes, styles, state).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        VisualElement _parent;
        IPanel _panel;
        bool _enabledSelf = true;
        Scheduler _scheduler;

        public VisualElement()
        {
            style = new ElementStyle();
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public ElementStyle style { get; }
        internal List<StyleSheet> styleSheetList { get; } = new List<StyleSheet>();
        public ResolvedStyle resolvedStyle { get; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        // ---- hierarchy ----
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? _children[index] : contentContainer[index];

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement child)
        {
            if (contentContainer == this) hierarchy.Insert(index, child); else contentContainer.Insert(index, child);
        }

        public void Remove(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Remove(child); else contentContainer.Remove(child);
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var child in _children.ToArray()) hierarchy.Remove(child);
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);
        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToArray() : contentContainer.Children();

        public void Sort(Comparison<VisualElement> comparison)
        {
            if (contentContainer != this) { contentContainer.Sort(comparison); return; }
            var sorted = _children.ToList();
            sorted.Sort(comparison);
            _children.Clear();
            _children.AddRange(sorted);
        }

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        public void PlaceBehind(VisualElement sibling)
        {
            if (_parent == null || sibling?._parent != _parent) return;
            _parent._children.Remove(this);
            _parent._children.Insert(_parent._children.IndexOf(sibling), this);
        }

        /// <summary>True when the element is this one or lies anywhere beneath it.</summary>
        public bool Contains(VisualElement child)
        {
            for (var at = child; at != null; at = at._parent) if (at == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var at = _parent; at != null; at = at._parent) if (at is T found) return found;
            return null;
        }

        public T GetFirstOfType<T>() where T : class => this is T self ? self : GetFirstAncestorOfType<T>();

        public readonly struct Hierarchy
        {
            readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public int childCount => _owner._children.Count;
            public VisualElement this[int index] => _owner._children[index];
            public void Add(VisualElement child) => Insert(_owner._children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == _owner || child.Contains(_owner)) throw new ArgumentException("An element cannot hold itself or its ancestor.");
                if (child._parent == _owner && _owner._children.IndexOf(child) < index) index--;
                child._parent?.hierarchy.Detach(child);
                _owner._children.Insert(Math.Min(index, _owner._children.Count), child);
                child._parent = _owner;
                child.SetPanel(_owner._panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child._parent != _owner) throw new ArgumentException("This element is not a child of the hierarchy.");
                Detach(child);
                child.SetPanel(null);
            }

            public IEnumerable<VisualElement> Children() => _owner._children.ToArray();

            internal void Detach(VisualElement child)
            {
                _owner._children.Remove(child);
                child._parent = null;
            }
        }

        // ---- panel ----
        public IPanel panel => _panel;
        public override FocusController focusController => _panel?.focusController;

        internal void SetPanel(IPanel next)
        {
            if (_panel == next) return;
            var before = _panel;
            if (before != null)
            {
                if (before.focusController.focusedElement is VisualElement focused && Contains(focused)) focused.Blur();
                SendEvent(new DetachFromPanelEvent { destinationPanel = next });
            }
            _panel = next;
            foreach (var child in _children) child.SetPanel(next);
            if (next != null) SendEvent(new AttachToPanelEvent { destinationPanel = next });
        }

        internal void SetPanelRoot(IPanel owner)
        {
            _panel = null;
            SetPanel(owner);
        }

        // ---- classes ----
        internal IReadOnlyList<string> classList => _classes;
        public bool ClassListContains(string className) => _classes.Contains(className);
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void ClearClassList() => _classes.Clear();

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        // ---- state ----
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        /// <summary>
        /// Only this element's own flag is stored here. Unity, when the value changes, also updates
        /// the disabled style state of the element and of everything beneath it. In this stub,
        /// enabledInHierarchy is instead recomputed from the ancestors each time it is read.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public override bool canGrabFocus => focusable && enabledInHierarchy && _panel != null && IsShown();

        /// <summary>Displayed and visible, itself and every ancestor.</summary>
        internal bool IsShown()
        {
            for (var at = this; at != null; at = at._parent)
                if (at.resolvedStyle.display == DisplayStyle.None) return false;
            return resolvedStyle.visibility == Visibility.Visible;
        }

        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        /// <summary>
        /// This does nothing in this stub, while Unity marks the element to be drawn again on the
        /// next repaint.
        /// </summary>
        public void MarkDirtyRepaint() { }

        // ---- geometry (no layout engine: the rectangle comes from the inline pixel styles) ----
        public Rect layout => new Rect(Pixels(style.left), Pixels(style.top), Pixels(style.width), Pixels(style.height));
        /// <summary>
        /// This is the whole layout size, unlike Unity, where contentRect leaves out the element's
        /// padding and border widths.
        /// </summary>
        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);

        /// <summary>
        /// Only the layout positions of the element and its ancestors are added up here, unlike
        /// Unity, which also applies each element's transform (translate, scale, rotate).
        /// WorldToLocal and ChangeCoordinatesTo below share this.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var box = layout;
                for (var at = _parent; at != null; at = at._parent) box.position += at.layout.position;
                return box;
            }
        }

        public Vector2 WorldToLocal(Vector2 point) => point - worldBound.position;
        public Rect WorldToLocal(Rect rect) => new Rect(WorldToLocal(rect.position), rect.size);
        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(point + worldBound.position);

        static float Pixels(StyleLength length) =>
            length.keyword == StyleKeyword.Undefined && length.value.unit == LengthUnit.Pixel ? length.value.value : 0f;

        // ---- events ----
        public override void SendEvent(EventBase evt)
        {
            if (evt == null) return;
            if (evt.target == null) evt.target = this;
            // The event is dispatched even when the element has no panel, whereas Unity sends an
            // element's events only through its panel, so an element outside a panel receives none
            // there.
            EventDispatch.Dispatch(evt, evt.target as VisualElement ?? this);
        }

        /// <summary>The element's own reaction to an event that reached it, run after its callbacks.</summary>
        protected internal virtual void ExecuteDefaultAction(EventBase evt) { }

        internal static IEnumerable<VisualElement> Walk(VisualElement root)
        {
            yield return root;
            foreach (var child in root._children.ToArray())
                foreach (var below in Walk(child)) yield return below;
        }
    }

    public class TemplateContainer : VisualElement { }
}
