// Part of the stand-in for the Unity engine: UI Toolkit events, callbacks and their dispatch along the element tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry
        {
            public Type EventType;
            public Delegate Key;
            public Action<EventBase> Invoke;
            public TrickleDown Phase;
        }

        readonly List<Entry> _callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null || Find(typeof(TEventType), callback, useTrickleDown) != null) return;
            _callbacks.Add(new Entry { EventType = typeof(TEventType), Key = callback, Invoke = e => callback((TEventType)e), Phase = useTrickleDown });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            var found = Find(typeof(TEventType), callback, useTrickleDown);
            if (found != null) _callbacks.Remove(found);
        }

        Entry Find(Type type, Delegate key, TrickleDown phase) =>
            _callbacks.FirstOrDefault(c => c.EventType == type && Equals(c.Key, key) && c.Phase == phase);

        /// <summary>Runs this handler's callbacks of one phase for the event.</summary>
        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            var type = evt.GetType();
            foreach (var entry in _callbacks.Where(c => c.EventType == type && c.Phase == phase).ToArray())
            {
                entry.Invoke(evt);
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }

        public virtual void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        readonly VisualElement _root;
        EventBase _ignored;

        public FocusController(VisualElement root) { _root = root; }

        public Focusable focusedElement { get; private set; }

        /// <summary>Keeps the given event from moving the focus.</summary>
        public void IgnoreEvent(EventBase evt) => _ignored = evt;

        /// <summary>
        /// This stub sends only FocusOutEvent and FocusInEvent, with no related target, unlike
        /// Unity, which also sends BlurEvent and FocusEvent when the focus moves.
        /// </summary>
        internal void SwitchFocus(Focusable next)
        {
            var before = focusedElement;
            if (before == next) return;
            if (before != null)
            {
                focusedElement = null;
                before.SendEvent(new FocusOutEvent());
            }
            focusedElement = next;
            if (next != null)
            {
                next.SendEvent(new FocusInEvent());
            }
        }

        /// <summary>The default move of a navigation event: the next or previous focusable element in tree order
        /// (there is no layout, so up and left go back, down and right go on).</summary>
        internal void Navigate(NavigationMoveEvent evt)
        {
            if (_ignored == evt) return;
            var stops = VisualElement.Walk(_root).Where(e => e.canGrabFocus).ToList();
            if (stops.Count == 0) return;
            int at = stops.IndexOf(focusedElement as VisualElement);
            bool back = evt.direction == NavigationMoveEvent.Direction.Previous || evt.direction == NavigationMoveEvent.Direction.Up || evt.direction == NavigationMoveEvent.Direction.Left;
            if (evt.direction == NavigationMoveEvent.Direction.None) return;
            int next = at < 0 ? (back ? stops.Count - 1 : 0) : back ? Math.Max(0, at - 1) : Math.Min(stops.Count - 1, at + 1);
            stops[next].Focus();
        }
    }

    public abstract class EventBase : IDisposable
    {
        public long timestamp { get; } = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        public IEventHandler target { get; set; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        internal bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        /// <summary>
        /// This has an empty body in this stub, unlike Unity, where disposing an event taken from
        /// GetPooled returns it to the pool.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// This stub always builds a new event, unlike Unity, which hands out a pooled instance
        /// that is reused after Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    static class EventDispatch
    {
        /// <summary>Trickles down from the root to the target, runs the target's callbacks and its default action,
        /// then bubbles back up; a disabled target takes no input events, a detached one takes none.</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (target.panel == null && !(evt is DetachFromPanelEvent)) return;
            if (evt is IInputEvent && !target.enabledInHierarchy) return;
            var path = new List<VisualElement>();
            for (var at = target.parent; at != null; at = at.parent) path.Insert(0, at);
            if (evt.tricklesDown)
            {
                foreach (var element in path)
                {
                    if (evt.isPropagationStopped) break;
                    Deliver(evt, element, TrickleDown.TrickleDown);
                }
            }
            if (evt.isPropagationStopped) return;
            Deliver(evt, target, TrickleDown.TrickleDown);
            Deliver(evt, target, TrickleDown.NoTrickleDown);
            target.ExecuteDefaultAction(evt);
            if (evt.bubbles)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) Deliver(evt, path[i], TrickleDown.NoTrickleDown);
            if (evt is NavigationMoveEvent move && !evt.isPropagationStopped) target.focusController?.Navigate(move);
        }

        static void Deliver(EventBase evt, VisualElement element, TrickleDown phase)
        {
            if (evt is IPointerPosition pointer) pointer.Localize(element);
            element.Invoke(evt, phase);
        }
    }

    interface IInputEvent { }

    interface IPointerPosition
    {
        void Localize(VisualElement element);
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IInputEvent, IPointerPosition where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public int clickCount { get; set; } = 1;
        public float pressure { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;

        void IPointerPosition.Localize(VisualElement element) => localPosition = element.WorldToLocal((Vector2)position);
    }

    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public override bool bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public override bool bubbles => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    public sealed class WheelEvent : EventBase<WheelEvent>, IInputEvent
    {
        public Vector3 delta { get; set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T>, IInputEvent where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers) =>
            new T { character = c, keyCode = keyCode, modifiers = modifiers };
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>, IInputEvent
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }

        public Direction direction { get; set; }
        public Vector2 move { get; set; }

        public static NavigationMoveEvent GetPooled(Direction direction) => new NavigationMoveEvent { direction = direction };
    }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>, IInputEvent { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent>, IInputEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public IPanel destinationPanel { get; set; }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }
}
