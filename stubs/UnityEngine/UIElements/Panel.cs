// Part of the stand-in for the Unity engine: UI Toolkit panels, UIDocument, PanelSettings, the scheduler and pointer capture.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        float scaledPixelsPerPoint { get; }
    }

    /// <summary>The panel a document's tree hangs in: it owns the focus, the pointer captures and runs the
    /// scheduled items of the elements attached to it.</summary>
    sealed class Panel : IPanel
    {
        readonly Dictionary<int, VisualElement> _captures = new Dictionary<int, VisualElement>();

        internal Panel()
        {
            visualTree = new VisualElement { name = "panel-root" };
            focusController = new FocusController(visualTree);
            visualTree.SetPanelRoot(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public PanelSettings settings { get; set; }
        /// <summary>
        /// This stub uses only the settings' scale and ignores the scale mode, unlike Unity, where
        /// the scale mode and the screen's size and DPI also feed into this value.
        /// </summary>
        public float scaledPixelsPerPoint => settings != null ? settings.scale : 1f;

        /// <summary>Runs every scheduled item that is due, on the elements now in this panel.</summary>
        public void Update()
        {
            long now = (long)(Time.unscaledTimeAsDouble * 1000.0);
            foreach (var element in VisualElement.Walk(visualTree).ToList())
                if (element.panel == this) (element.schedule as Scheduler)?.Run(now);
        }

        internal VisualElement CaptureOf(int pointerId) => _captures.TryGetValue(pointerId, out var held) ? held : null;

        /// <summary>
        /// This stub sends only PointerCaptureOutEvent, to the element that loses the pointer,
        /// unlike Unity, which also sends PointerCaptureEvent to the element that gains it.
        /// </summary>
        internal void Capture(int pointerId, VisualElement element)
        {
            var before = CaptureOf(pointerId);
            if (before == element) return;
            if (element == null) _captures.Remove(pointerId); else _captures[pointerId] = element;
            before?.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
        }
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement element && element.panel is Panel panel) panel.Capture(pointerId, element);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement element && element.panel is Panel panel && panel.CaptureOf(pointerId) == element) panel.Capture(pointerId, null);
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement element && element.panel is Panel panel && panel.CaptureOf(pointerId) == element;
    }

    public static class RuntimePanelUtils
    {
        /// <summary>A world point seen by the camera, in the panel's coordinates (top-left origin, scaled points).</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            var viewport = camera.WorldToViewportPoint(worldPosition);
            float scale = panel != null && panel.scaledPixelsPerPoint > 0f ? panel.scaledPixelsPerPoint : 1f;
            return new Vector2(viewport.x * camera.pixelWidth, (1f - viewport.y) * camera.pixelHeight) / scale;
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public RenderTexture targetTexture { get; set; }
    }

    /// <summary>A component that shows a tree of elements: built from its visual tree asset when it is
    /// enabled (or given a new asset), and taken down when it is disabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        /// <summary>
        /// In this stub each document builds its own panel, unlike Unity, where documents that use
        /// the same PanelSettings share one panel.
        /// </summary>
        readonly Panel _panel = new Panel();
        VisualTreeAsset _asset;
        PanelSettings _settings;
        VisualElement _root;

        public PanelSettings panelSettings
        {
            get => _settings;
            set { _settings = value; _panel.settings = value; }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => _asset;
            set
            {
                _asset = value;
                if (isActiveAndEnabled) Build();
            }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && isActiveAndEnabled) Build();
                return _root;
            }
        }

        void Build()
        {
            _root?.RemoveFromHierarchy();
            _root = new TemplateContainer { name = name + "-container" };
            _asset?.CloneTree(_root);
            _panel.visualTree.Add(_root);
        }

        void OnEnable()
        {
            if (_root == null) Build();
        }

        void OnDisable()
        {
            _root?.RemoveFromHierarchy();
            _root = null;
        }

        void Update() => _panel.Update();
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>An element's scheduled items; they run while the element is attached to a panel.</summary>
    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement _owner;
        readonly List<Item> _items = new List<Item>();

        public Scheduler(VisualElement owner) { _owner = owner; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new Item(this, updateEvent);
            item.Resume();
            return item;
        }

        internal void Run(long now)
        {
            foreach (var item in _items.ToArray()) item.Run(now);
        }

        static long Now => (long)(Time.unscaledTimeAsDouble * 1000.0);

        sealed class Item : IVisualElementScheduledItem
        {
            readonly Scheduler _scheduler;
            readonly Action _action;
            long _delay, _interval, _startedAt, _dueAt;

            public Item(Scheduler scheduler, Action action)
            {
                _scheduler = scheduler;
                _action = action;
            }

            public VisualElement element => _scheduler._owner;
            public bool isActive => _scheduler._items.Contains(this);

            public void Resume()
            {
                if (isActive) return;
                _startedAt = Now;
                _dueAt = _startedAt + _delay;
                _scheduler._items.Add(this);
            }

            public void Pause() => _scheduler._items.Remove(this);

            public void ExecuteLater(long delayMs)
            {
                Pause();
                _delay = delayMs;
                Resume();
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                _delay = delayMs;
                _dueAt = _startedAt + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                _interval = intervalMs;
                return this;
            }

            /// <summary>Runs once when due; an item with an interval runs again each interval until paused.</summary>
            public void Run(long now)
            {
                if (now < _dueAt) return;
                if (_interval <= 0) Pause(); else _dueAt = now + _interval;
                _action();
            }
        }
    }
}
