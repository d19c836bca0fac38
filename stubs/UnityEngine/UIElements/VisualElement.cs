// Stand-in for the Unity engine API (UI Toolkit): the element tree with names, class lists, queries,
// callbacks, focus, pointer capture, scheduling and the box the stand-in's layout pass gives it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's element tree. Callbacks are stored per event type and phase, and
    /// Invoke runs them. An element finds its panel through the root of its tree. Children move
    /// only through InsertChild and RemoveChild, which keep the parent links and the layout and
    /// repaint flags in step. Queries walk the tree depth first, self first, so the first match of
    /// Q is the one nearest the top in tree order.
    /// </summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Reg
        {
            public Type type;
            public Delegate callback;
            public bool trickle;
            public Action<EventBase> call;
        }

        private List<Reg> _regs;

        /// <summary>Adds a callback; the same delegate registered twice for one phase is kept once.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            _regs ??= new List<Reg>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var r in _regs)
                if (r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback)) return;
            _regs.Add(new Reg { type = typeof(TEventType), callback = callback, trickle = trickle, call = e => callback((TEventType)e) });
        }

        internal void Invoke(EventBase evt, bool trickle)
        {
            if (_regs == null) return;
            if (evt.SkipsDisabled && this is VisualElement ve && !ve.enabledInHierarchy) return;
            var type = evt.GetType();
            foreach (var r in _regs.ToArray())
            {
                if (r.type != type || r.trickle != trickle || !_regs.Contains(r)) continue;
                evt.currentTarget = this;
                try { r.call(evt); }
                catch (Exception e) { Debug.LogException(e); }
                if (evt.isImmediatePropagationStopped) break;
            }
        }

        /// <summary>Sends an event through the element's panel; an element outside a panel gets nothing.</summary>
        public void SendEvent(EventBase e)
        {
            if (this is VisualElement ve && ve.panel != null) EventBase.Dispatch(e, ve);
        }

        /// <summary>What the element itself does with an event after the callbacks (Unity's default action).</summary>
        internal virtual void DefaultAction(EventBase evt) { }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }
        public abstract void Focus();
        public abstract void Blur();
    }

    /// <summary>The element tree node (Unity's VisualElement).</summary>
    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> _children = new List<VisualElement>();
        internal VisualElement _parent;
        internal RuntimePanel _panel;
        private readonly List<string> _classes = new List<string>();
        private bool _enabledSelf = true;
        private InlineStyle _style;
        private ResolvedStyle _resolved;
        private Scheduler _scheduler;
        internal Rect _layout = new Rect(0f, 0f, float.NaN, float.NaN);
        internal Rect _lastLayout;
        internal bool _hadLayout;
        internal bool _repaint = true;
        internal readonly float[] _box = new float[8];

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public InlineStyle style => _style ??= new InlineStyle();
        public ResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e._parent != null) e = e._parent;
                return e._panel;
            }
        }

        internal RuntimePanel RPanel => panel as RuntimePanel;

        public override FocusController focusController => panel?.focusController;

        // ---- hierarchy ----

        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer.Insert(index, element);
        }

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear();
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        /// <summary>True when the element is this one's descendant.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e._parent)
                if (e == this) return true;
            return false;
        }

        internal void InsertChild(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.Contains(this)) throw new InvalidOperationException("Cannot add an element to itself or its descendant");
            if (child._parent == this)
            {
                int old = _children.IndexOf(child);
                _children.RemoveAt(old);
                if (old < index) index--;
            }
            else
            {
                child._parent?.RemoveChild(child);
            }
            _children.Insert(Math.Max(0, Math.Min(index, _children.Count)), child);
            child._parent = this;
            child.MarkTreeForLayout();
        }

        internal void RemoveChild(VisualElement child)
        {
            if (child._parent != this) throw new ArgumentException("This element is not my child");
            RPanel?.OnDetaching(child);
            _children.Remove(child);
            child._parent = null;
        }

        private void MarkTreeForLayout()
        {
            _hadLayout = false;
            _repaint = true;
            foreach (var c in _children) c.MarkTreeForLayout();
        }

        // ---- queries ----

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            T found = null;
            Walk(e =>
            {
                if (e is T t && Matches(e, name, className)) { found = t; return false; }
                return true;
            });
            return found;
        }

        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            // Matches are gathered when Query runs, so later changes to the tree are not seen by
            // ForEach. Unity's builder evaluates when its results are asked for.
            var list = new List<T>();
            Walk(e =>
            {
                if (e is T t && Matches(e, name, className)) list.Add(t);
                return true;
            });
            return new UQueryBuilder<T>(list);
        }

        private static bool Matches(VisualElement e, string name, string className) =>
            (name == null || e.name == name) && (className == null || e.ClassListContains(className));

        /// <summary>Depth-first, self first; the visitor returns false to stop.</summary>
        internal bool Walk(Func<VisualElement, bool> visit)
        {
            if (!visit(this)) return false;
            foreach (var c in _children.ToArray())
                if (!c.Walk(visit)) return false;
            return true;
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public IEnumerable<string> GetClasses() => _classes.ToArray();

        // ---- enabled, visible, display ----

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public void SetEnabled(bool value)
        {
            _enabledSelf = value;
            EnableInClassList("unity-disabled", !value);
        }

        public bool visible
        {
            // Only inline visibility is read here, so a stylesheet that hides the element leaves
            // visible true. Unity reads the resolved visibility.
            get => !(style.visibility.s.HasValue && style.visibility.value == Visibility.Hidden);
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>Inline display wins; else the class "hidden" means none (the stand-in's one stylesheet rule).</summary>
        internal DisplayStyle ResolvedDisplay =>
            style.display.s.HasValue ? style.display.value : ClassListContains("hidden") ? DisplayStyle.None : DisplayStyle.Flex;

        internal bool IsShown()
        {
            for (var e = this; e != null; e = e._parent)
                if (e.ResolvedDisplay == DisplayStyle.None) return false;
            return true;
        }

        internal float FontSize
        {
            get
            {
                for (var e = this; e != null; e = e._parent)
                    if (e._style != null && e._style.fontSize.s.HasValue) return e._style.fontSize.value.Resolve(12f);
                return 12f;
            }
        }

        /// <summary>Padding (0..3) and margin (4..7) left, top, right, bottom in pixels, as the layout pass resolved them.</summary>
        internal float Box(int i) => _box[i];

        // ---- focus ----

        public override bool canGrabFocus => focusable && enabledInHierarchy && visible && panel != null && IsShown();

        public override void Focus()
        {
            if (canGrabFocus) focusController?.SwitchFocus(this);
        }

        public override void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }

        // ---- pointer capture ----

        public void CapturePointer(int pointerId) => RPanel?.Capture(this);
        public void ReleasePointer(int pointerId)
        {
            var p = RPanel;
            if (p != null && p.captured == this) p.Capture(null);
        }

        /// <summary>
        /// The pointer id is ignored, and the panel holds one captured element for all pointers.
        /// Unity keeps capture per pointer id.
        /// </summary>
        public bool HasPointerCapture(int pointerId) => RPanel?.captured == this;

        // ---- geometry ----

        public Rect layout => _layout;

        public Rect contentRect
        {
            get
            {
                // Border widths come only from inline style, so a border set in a stylesheet does
                // not shrink this rect. Unity uses the resolved border widths.
                float l = _box[0] + BorderWidth(style.borderLeftWidth), t = _box[1] + BorderWidth(style.borderTopWidth);
                float r = _box[2] + BorderWidth(style.borderRightWidth), b = _box[3] + BorderWidth(style.borderBottomWidth);
                return new Rect(l, t, _layout.width - l - r, _layout.height - t - b);
            }
        }

        internal static float BorderWidth(StyleFloat f) => f.s.HasValue ? f.value : 0f;

        public Rect worldBound
        {
            get
            {
                // Only layout positions and inline translates are summed, so rotation and scale
                // never move the bound. Unity maps the bound through each element's full
                // transform.
                var pos = Vector2.zero;
                for (var e = this; e != null; e = e._parent) pos += e._layout.position + e.TranslateOffset();
                return new Rect(pos, _layout.size);
            }
        }

        private Vector2 TranslateOffset()
        {
            if (_style == null || !_style.translate.s.HasValue) return Vector2.zero;
            var t = _style.translate.value;
            return new Vector2(t.x.Resolve(_layout.width), t.y.Resolve(_layout.height));
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;

        public void MarkDirtyRepaint() => _repaint = true;

        // ---- stand-in hooks ----

        /// <summary>Natural size of the element's own content (text, control), without children.</summary>
        internal virtual Vector2 MeasureContent() => Vector2.zero;

        /// <summary>Text or value shown by the dump; null when the element shows none.</summary>
        internal virtual string DumpText => null;

        /// <summary>Applies one UXML attribute; controls add their own.</summary>
        internal virtual void ApplyUxmlAttribute(string attr, string value)
        {
            switch (attr)
            {
                case "name": name = value; break;
                case "class":
                    foreach (var c in value.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) AddToClassList(c);
                    break;
                case "tooltip": tooltip = value; break;
                case "picking-mode": pickingMode = Enum.TryParse(value, true, out PickingMode pm) ? pm : PickingMode.Position; break;
                case "focusable": focusable = bool.TryParse(value, out bool f) && f; break;
                case "enabled": SetEnabled(!bool.TryParse(value, out bool en) || en); break;
                case "style": UssParser.ApplyInline(style, value); break;
            }
        }

        /// <summary>The children of an element, whatever its content container (Unity's hierarchy).</summary>
        public struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public VisualElement parent => _owner._parent;
            public void Add(VisualElement child) => _owner.InsertChild(_owner._children.Count, child);
            public void Insert(int index, VisualElement child) => _owner.InsertChild(index, child);
            public void Remove(VisualElement child) => _owner.RemoveChild(child);
            public void Clear()
            {
                foreach (var c in _owner._children.ToArray()) _owner.RemoveChild(c);
            }
        }
    }

    /// <summary>The result of a Query: the matching elements in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> _items;
        internal UQueryBuilder(List<T> items) { _items = items; }
        public void ForEach(Action<T> action)
        {
            foreach (var e in _items) action(e);
        }
    }

    /// <summary>Unity's [UxmlElement]: marks an element the UXML loader may create by class name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
        public UxmlElementAttribute() { }
    }

    /// <summary>The template root that a VisualTreeAsset is cloned into.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        /// <summary>
        /// The template id is dropped. Unity keeps it on the container.
        /// </summary>
        public TemplateContainer(string templateId) { }
    }
}
