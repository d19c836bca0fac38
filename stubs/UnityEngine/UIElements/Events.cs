// Stand-in for the Unity engine API (UI Toolkit events): the event classes the game registers for,
// and the dispatch that trickles down from the root, reaches the target, then bubbles up.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    /// <summary>
    /// Only the left button is named in this stub; Unity's MouseButton also defines RightMouse and
    /// MiddleMouse.
    /// </summary>
    public enum MouseButton { LeftMouse = 0 }

    /// <summary>
    /// These four flags are all this stub defines; Unity's EventModifiers lives in the UnityEngine
    /// namespace and also has Numeric, CapsLock and FunctionKey.
    /// </summary>
    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        private static long s_nextId;
        /// <summary>
        /// Every instance takes the next value of one shared counter, so no two events share an
        /// eventTypeId here, unlike Unity, where eventTypeId is the same for all events of one
        /// type.
        /// </summary>
        protected EventBase() { timestamp = (long)(Time.realtimeSinceStartup * 1000f); eventTypeId = ++s_nextId; }
        public long timestamp { get; protected set; }
        public long eventTypeId { get; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        /// <summary>
        /// Only this class can set this, and nothing in this stub does, so it stays false and the
        /// default action in Dispatch is never blocked by it; Unity sets it through PreventDefault.
        /// </summary>
        public bool isDefaultPrevented { get; private set; }
        public void StopPropagation() { isPropagationStopped = true; }
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        /// <summary>Input events are not delivered to disabled elements.</summary>
        internal virtual bool SkipsDisabled => false;
        /// <summary>
        /// The body is empty, unlike Unity, where disposing a pooled event returns it to its pool.
        /// </summary>
        public void Dispose() { }

        /// <summary>Trickle down from the root, run at the target, then bubble up; then the target's default action.</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (target == null) return;
            evt.target = target;
            var path = new List<VisualElement>();
            for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            if (evt.tricklesDown)
            {
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                    path[i].Invoke(evt, true);
            }
            if (!evt.isPropagationStopped)
            {
                target.Invoke(evt, true);
                if (!evt.isImmediatePropagationStopped) target.Invoke(evt, false);
            }
            if (evt.bubbles)
            {
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                    path[i].Invoke(evt, false);
            }
            if (!evt.isDefaultPrevented && !(evt.SkipsDisabled && !target.enabledInHierarchy))
            {
                evt.currentTarget = target;
                target.DefaultAction(evt);
                // Unity presses a button through a callback on the button itself, so a press on an
                // element the button holds (a card's labels) reaches it while bubbling.
                if (evt.bubbles && !evt.isPropagationStopped && target is not Button)
                {
                    var button = path.Find(e => e is Button);
                    if (button != null) { evt.currentTarget = button; button.DefaultAction(evt); }
                }
            }
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        internal override bool SkipsDisabled => true;
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
    }

    public class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public class MouseOverEvent : MouseEventBase<MouseOverEvent> { }
    public class MouseOutEvent : MouseEventBase<MouseOutEvent> { }
    public class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { public MouseEnterEvent() { bubbles = false; } }
    public class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { public MouseLeaveEvent() { bubbles = false; } }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        internal override bool SkipsDisabled => true;
        public int pointerId { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position;
        public EventModifiers modifiers { get; set; }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }
    public class ClickEvent : PointerEventBase<ClickEvent> { }

    public class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public PointerCaptureOutEvent() { bubbles = false; }
        public IEventHandler relatedTarget { get; set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        internal override bool SkipsDisabled => true;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
    }

    public class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { bubbles = false; } }
    public class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { bubbles = false; } }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        /// <summary>
        /// This builds a new event on every call, unlike Unity, where GetPooled takes an instance
        /// from a pool.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        internal override bool SkipsDisabled => true;
        public Direction direction { get; set; }
        public EventModifiers modifiers { get; set; }
    }

    public class TooltipEvent : EventBase<TooltipEvent>
    {
        public string tooltip { get; set; }
        public Rect rect { get; set; }
    }

}
