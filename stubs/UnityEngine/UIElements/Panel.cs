// Stand-in for the Unity engine API (UI Toolkit panels): a panel per enabled UIDocument, its focus,
// pointer capture and hover state, and the element scheduler the frame loop runs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        FocusController focusController { get; }
    }

    /// <summary>A screen-sized panel: one UIDocument's root, with its focus, capture and hover state.</summary>
    internal sealed class RuntimePanel : IPanel
    {
        public RuntimePanel(VisualElement root, UIDocument document)
        {
            visualTree = root;
            this.document = document;
            focusController = new FocusController(this);
            root._panel = this;
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public readonly UIDocument document;
        public VisualElement captured;
        public VisualElement hovered;
        public VisualElement downTarget;
        public int pressedButtons;
        public float lastClickTime = -10f;
        public Vector2 lastClickPos;
        public int clickCount;

        /// <summary>Logical size from the panel settings: 1920x1080 screen divided by the panel scale.</summary>
        public Vector2 Size
        {
            get
            {
                // The screen is always taken as 1920 by 1080 here, while Unity sizes the panel
                // from the actual screen or render target.
                const float w = 1920f, h = 1080f;
                var ps = document != null ? document.panelSettings : null;
                if (ps == null) return new Vector2(w, h);
                float s = 1f;
                // Only constant pixel size and scale with screen size change the scale.
                // ConstantPhysicalSize falls through to a scale of 1 here, while Unity derives
                // that scale from the screen DPI.
                if (ps.scaleMode == PanelScaleMode.ConstantPixelSize) s = ps.scale;
                else if (ps.scaleMode == PanelScaleMode.ScaleWithScreenSize && ps.referenceResolution.x > 0 && ps.referenceResolution.y > 0)
                {
                    float m = ps.screenMatchMode == PanelScreenMatchMode.Expand ? 0f : ps.screenMatchMode == PanelScreenMatchMode.Shrink ? 1f : ps.match;
                    s = Mathf.Pow(w / ps.referenceResolution.x, 1f - m) * Mathf.Pow(h / ps.referenceResolution.y, m);
                }
                if (s <= 0f || float.IsNaN(s)) s = 1f;
                return new Vector2(w / s, h / s);
            }
        }

        public void Capture(VisualElement element)
        {
            if (captured == element) return;
            var old = captured;
            captured = element;
            if (old != null)
                EventBase.Dispatch(new PointerCaptureOutEvent { relatedTarget = element }, old);
        }

        /// <summary>Before a subtree leaves the panel: it loses focus, capture and hover.</summary>
        public void OnDetaching(VisualElement subtree)
        {
            if (focusController.focusedElement is VisualElement f && subtree.Contains(f)) focusController.SwitchFocus(null);
            if (captured != null && subtree.Contains(captured)) Capture(null);
            if (hovered != null && subtree.Contains(hovered)) hovered = subtree._parent;
            if (downTarget != null && subtree.Contains(downTarget)) downTarget = null;
        }
    }

    /// <summary>Which element has the keyboard focus in a panel.</summary>
    public class FocusController
    {
        private readonly IPanel _panel;
        internal FocusController(IPanel panel) { _panel = panel; }
        public Focusable focusedElement { get; private set; }

        /// <summary>Marks an event as one the focus controller should not act on (the stand-in moves no focus by itself).</summary>
        public void IgnoreEvent(EventBase evt) { }

        internal void SwitchFocus(Focusable f)
        {
            var old = focusedElement;
            if (old == f) return;
            if (old is VisualElement o) EventBase.Dispatch(new FocusOutEvent { relatedTarget = f }, o);
            if (f is VisualElement n) EventBase.Dispatch(new FocusInEvent { relatedTarget = old }, n);
            focusedElement = f;
            if (old is VisualElement o2) EventBase.Dispatch(new BlurEvent { relatedTarget = f }, o2);
            if (f is VisualElement n2) EventBase.Dispatch(new FocusEvent { relatedTarget = old }, n2);
        }
    }

    public static class MouseCaptureController
    {
        public static bool HasMouseCapture(this IEventHandler handler) => handler is VisualElement ve && ve.HasPointerCapture(0);
        public static void CaptureMouse(this IEventHandler handler)
        {
            if (handler is VisualElement ve) ve.CapturePointer(0);
        }

        public static void ReleaseMouse(this IEventHandler handler)
        {
            if (handler is VisualElement ve) ve.ReleasePointer(0);
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement _owner;
        public Scheduler(VisualElement owner) { _owner = owner; }
        public IVisualElementScheduledItem Execute(Action updateEvent) => ScheduledItem.Start(_owner, updateEvent);
    }

    /// <summary>A scheduled action; UIRuntime.Tick runs the due ones of elements that are in a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> All = new List<ScheduledItem>();
        internal static long NowMs => (long)(Time.unscaledTime * 1000.0);

        private Action _action;
        private long _created, _delay, _interval, _lastRun = -1;

        public VisualElement element { get; private set; }
        public bool isActive { get; private set; }

        internal static ScheduledItem Start(VisualElement owner, Action action)
        {
            var item = new ScheduledItem { element = owner, _action = action };
            item.Resume();
            return item;
        }

        public void Resume()
        {
            _created = NowMs;
            _lastRun = -1;
            if (!isActive) All.Add(this);
            isActive = true;
        }

        public void Pause()
        {
            isActive = false;
            All.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { _interval = Math.Max(1, intervalMs); return this; }

        internal void TickItem(long now)
        {
            if (!isActive || element.panel == null) return;
            long due = _lastRun < 0 ? _created + _delay : _lastRun + _interval;
            if (now < due) return;
            _lastRun = now;
            if (_interval == 0) Pause();
            try { _action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
