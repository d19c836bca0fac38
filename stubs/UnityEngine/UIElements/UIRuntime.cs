// Stand-in for the Unity engine API (UI Toolkit runtime): what the player's event system and panel
// renderer would do. The frame loop calls Tick (schedule, layout, GeometryChangedEvent, repaint);
// the typed commands click, pointer, set, key and dump come through the other methods.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Holds the enabled panels and drives them frame by frame. Tick first runs the due scheduled
    /// items. Then, for each panel in ascending sortingOrder, it repeats layout until no box
    /// changes (at most five passes), sends GeometryChangedEvent for each changed box, and calls
    /// generateVisualContent on dirty displayed elements. Click, Pointer, Set and Dump look an
    /// element up by name, by a "SCOPE/NAME" path, or by its shown text. The pointer commands
    /// hit-test the topmost pickable element at the point and send hover, pointer, mouse, focus and
    /// click events to the captured or picked element. Key sends to the focused element of the
    /// highest-sorted panel that has one.
    /// </summary>
    public static class UIRuntime
    {
        internal static readonly List<RuntimePanel> Panels = new List<RuntimePanel>();

        internal static void AddPanel(RuntimePanel p)
        {
            if (p != null && !Panels.Contains(p)) Panels.Add(p);
        }

        internal static void RemovePanel(RuntimePanel p)
        {
            Panels.Remove(p);
            foreach (var item in ScheduledItem.All.ToArray())
                if (item.element.panel == p) item.Pause();
        }

        /// <summary>Panels in drawing order: the lowest sorting order first.</summary>
        private static List<RuntimePanel> Sorted()
        {
            var list = new List<RuntimePanel>(Panels);
            list.Sort((a, b) => (a.document?.sortingOrder ?? 0f).CompareTo(b.document?.sortingOrder ?? 0f));
            return list;
        }

        public static void Reset()
        {
            Panels.Clear();
            ScheduledItem.All.Clear();
        }

        /// <summary>One UI frame: due scheduled items, the layout pass with its GeometryChangedEvents, repaint.</summary>
        public static void Tick()
        {
            long now = ScheduledItem.NowMs;
            foreach (var item in ScheduledItem.All.ToArray()) item.TickItem(now);
            foreach (var p in Sorted())
            {
                UpdateLayout(p);
                Repaint(p.visualTree);
            }
        }

        /// <summary>Lays the panel out until no box changes (callbacks may restyle), firing GeometryChangedEvent.</summary>
        private static void UpdateLayout(RuntimePanel p)
        {
            for (int pass = 0; pass < 5; pass++)
            {
                UILayout.Run(p.visualTree, p.Size);
                var changed = new List<(VisualElement, Rect)>();
                p.visualTree.Walk(e =>
                {
                    if (!e._hadLayout || e._lastLayout != e._layout)
                    {
                        changed.Add((e, e._hadLayout ? e._lastLayout : Rect.zero));
                        e._lastLayout = e._layout;
                        e._hadLayout = true;
                        e._repaint = true;
                    }
                    return true;
                });
                if (changed.Count == 0) return;
                foreach (var (e, old) in changed)
                    if (e.panel == p) EventBase.Dispatch(new GeometryChangedEvent { oldRect = old, newRect = e._layout }, e);
            }
        }

        private static void Repaint(VisualElement e)
        {
            if (e.ResolvedDisplay == DisplayStyle.None) return;
            if (e._repaint && e.generateVisualContent != null)
            {
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            e._repaint = false;
            foreach (var c in e._children.ToArray()) Repaint(c);
        }

        /// <summary>
        /// The element of that name in any panel; else a displayed button or text showing exactly that text.
        /// "SCOPE/NAME" looks inside the element named SCOPE or of that type (panels built in code have no names).
        /// </summary>
        private static VisualElement Find(string name, out RuntimePanel panel)
        {
            var sorted = Sorted();
            int slash = name.LastIndexOf('/');
            if (slash > 0 && slash < name.Length - 1)
            {
                string scope = name.Substring(0, slash), inner = name.Substring(slash + 1);
                foreach (var p in sorted)
                {
                    VisualElement found = null;
                    p.visualTree.Walk(s =>
                    {
                        if (s.name == scope || s.GetType().Name == scope) found = s.Q(inner) ?? TextIn(s, inner);
                        return found == null;
                    });
                    if (found != null) { panel = p; return found; }
                }
                panel = null;
                return null;
            }
            foreach (var p in sorted)
            {
                var e = p.visualTree.Q(name);
                if (e != null) { panel = p; return e; }
            }
            foreach (var p in sorted)
            {
                var found = TextIn(p.visualTree, name);
                if (found != null) { panel = p; return found; }
            }
            panel = null;
            return null;
        }

        /// <summary>The first displayed button showing exactly that text within root, else the first such text.</summary>
        private static VisualElement TextIn(VisualElement root, string text)
        {
            VisualElement found = null;
            root.Walk(e =>
            {
                if (e.ResolvedDisplay == DisplayStyle.None) return true;
                if (e is TextElement t && t.text == text && (found == null || (e is Button && found is not Button))) found = e;
                return true;
            });
            return found;
        }

        private static VisualElement FindOrSay(string name, TextWriter output, out RuntimePanel panel)
        {
            var e = Find(name, out panel);
            if (e == null) output.WriteLine("no element named '" + name + "'");
            return e;
        }

        /// <summary>Pointer down and up at the element's centre: ClickEvent and Button.clicked follow.</summary>
        public static void Click(string name, TextWriter output)
        {
            var e = FindOrSay(name, output, out var p);
            if (e == null) return;
            if (!Usable(e, output)) return;
            UpdateLayout(p);
            var c = e.worldBound.center;
            Input.MoveMouse(c, false);
            var target = Target(p, e, c, output);
            Send(p, "move", c, 0, target);
            Send(p, "down", c, 0, target);
            Send(p, "up", c, 0, target);
        }

        /// <summary>A pointer event at X,Y inside the element (element-local), with its mouse events.</summary>
        public static void Pointer(string name, string phase, float x, float y, int button, TextWriter output)
        {
            var e = FindOrSay(name, output, out var p);
            if (e == null) return;
            phase = (phase ?? "").ToLowerInvariant();
            if (phase != "down" && phase != "move" && phase != "up") { output.WriteLine("pointer phase must be down, move or up"); return; }
            if (phase == "down" && !Usable(e, output)) return;
            UpdateLayout(p);
            var world = e.LocalToWorld(new Vector2(x, y));
            Input.MoveMouse(world, phase == "move");
            var target = Target(p, e, world, phase == "down" ? output : null);
            if (phase != "move") Send(p, "move", world, button, target);
            Send(p, phase, world, button, target);
        }

        private static bool Usable(VisualElement e, TextWriter output)
        {
            if (!e.IsShown()) { output.WriteLine("'" + e.name + "' is not displayed"); return false; }
            if (!e.enabledInHierarchy) { output.WriteLine("'" + e.name + "' is disabled"); return false; }
            return true;
        }

        /// <summary>What the pointer at that point really hits: the topmost pickable element, which may cover the named one.</summary>
        private static VisualElement Target(RuntimePanel p, VisualElement e, Vector2 world, TextWriter output)
        {
            var box = e.layout;
            if (!(box.width > 0f && box.height > 0f)) return e;
            var hit = Pick(p.visualTree, world);
            if (hit == null) return e;
            if (!e.Contains(hit) && !hit.Contains(e))
                output?.WriteLine("'" + (e.name ?? e.GetType().Name) + "' is covered by " + Describe(hit) + " there");
            return hit;
        }

        private static string Describe(VisualElement e) =>
            e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name);

        /// <summary>The deepest pickable element under a world point, within the given element.</summary>
        private static VisualElement Pick(VisualElement e, Vector2 world)
        {
            if (e.ResolvedDisplay == DisplayStyle.None) return null;
            for (int i = e._children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(e._children[i], world);
                if (hit != null) return hit;
            }
            if (e.pickingMode == PickingMode.Ignore || !e.visible) return null;
            return e.worldBound.Contains(world) ? e : null;
        }

        private static EventModifiers Modifiers()
        {
            var m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        private static T Pointer<T>(RuntimePanel p, Vector2 pos, int button) where T : PointerEventBase<T>, new() => new T
        {
            position = pos,
            button = button,
            clickCount = p.clickCount,
            modifiers = Modifiers(),
        };

        private static T Mouse<T>(RuntimePanel p, Vector2 pos, int button) where T : MouseEventBase<T>, new() => new T
        {
            mousePosition = pos,
            button = button,
            clickCount = p.clickCount,
            modifiers = Modifiers(),
        };

        /// <summary>One pointer phase: hover enter/leave, the pointer event, its mouse event, focus and click.</summary>
        private static void Send(RuntimePanel p, string phase, Vector2 pos, int button, VisualElement picked)
        {
            var target = p.captured ?? picked;
            if (phase == "move")
            {
                UpdateHover(p, picked, pos, button);
                EventBase.Dispatch(Pointer<PointerMoveEvent>(p, pos, button), target);
                EventBase.Dispatch(Mouse<MouseMoveEvent>(p, pos, button), p.captured ?? picked);
            }
            else if (phase == "down")
            {
                float now = Time.unscaledTime;
                p.clickCount = now - p.lastClickTime <= 0.4f && (pos - p.lastClickPos).magnitude < 5f ? p.clickCount + 1 : 1;
                p.lastClickTime = now;
                p.lastClickPos = pos;
                p.pressedButtons |= 1 << button;
                var evt = Pointer<PointerDownEvent>(p, pos, button);
                EventBase.Dispatch(evt, target);
                if (!evt.isDefaultPrevented) MoveFocus(p, picked);
                EventBase.Dispatch(Mouse<MouseDownEvent>(p, pos, button), p.captured ?? picked);
                p.downTarget = picked;
            }
            else
            {
                p.pressedButtons &= ~(1 << button);
                EventBase.Dispatch(Pointer<PointerUpEvent>(p, pos, button), target);
                EventBase.Dispatch(Mouse<MouseUpEvent>(p, pos, button), p.captured ?? picked);
                var down = p.downTarget;
                p.downTarget = null;
                if (down != null && down.panel == p && (down.Contains(picked) || picked.Contains(down)))
                    EventBase.Dispatch(Pointer<ClickEvent>(p, pos, button), down.Contains(picked) ? down : picked);
                if (p.captured != null && p.pressedButtons == 0) p.Capture(null);
                UpdateHover(p, picked, pos, button);
            }
        }

        private static void MoveFocus(RuntimePanel p, VisualElement picked)
        {
            for (var e = picked; e != null; e = e.hierarchy.parent)
                if (e.canGrabFocus) { e.Focus(); return; }
            p.focusController.SwitchFocus(null);
        }

        /// <summary>Sends leave events to the elements the pointer left and enter events to those it entered.</summary>
        private static void UpdateHover(RuntimePanel p, VisualElement now, Vector2 pos, int button)
        {
            var old = p.hovered;
            if (old == now) return;
            var oldChain = Chain(old);
            var newChain = Chain(now);
            if (old != null && old.panel == p) EventBase.Dispatch(Mouse<MouseOutEvent>(p, pos, button), old);
            foreach (var e in oldChain)
            {
                if (newChain.Contains(e) || e.panel != p) continue;
                EventBase.Dispatch(Pointer<PointerLeaveEvent>(p, pos, button), e);
                EventBase.Dispatch(Mouse<MouseLeaveEvent>(p, pos, button), e);
            }
            p.hovered = now;
            if (now != null) EventBase.Dispatch(Mouse<MouseOverEvent>(p, pos, button), now);
            for (int i = newChain.Count - 1; i >= 0; i--)
            {
                if (oldChain.Contains(newChain[i])) continue;
                EventBase.Dispatch(Pointer<PointerEnterEvent>(p, pos, button), newChain[i]);
                EventBase.Dispatch(Mouse<MouseEnterEvent>(p, pos, button), newChain[i]);
            }
        }

        private static List<VisualElement> Chain(VisualElement e)
        {
            var list = new List<VisualElement>();
            for (; e != null; e = e.hierarchy.parent) list.Add(e);
            return list;
        }

        /// <summary>Sets a field, slider, toggle or dropdown through its value setter (ChangeEvent fires on a change).</summary>
        public static void Set(string name, string value, TextWriter output)
        {
            var e = FindOrSay(name, output, out _);
            if (e == null) return;
            if (!e.enabledInHierarchy) { output.WriteLine("'" + e.name + "' is disabled"); return; }
            value ??= string.Empty;
            bool ok = true;
            switch (e)
            {
                case DropdownField d:
                    if (!d.choices.Contains(value) && int.TryParse(value, out int i) && i >= 0 && i < d.choices.Count) d.index = i;
                    else d.value = value;
                    break;
                case BaseField<float> f: ok = f.TryParse(value, out var fv); if (ok) f.value = fv; break;
                case BaseField<int> n: ok = n.TryParse(value, out var iv); if (ok) n.value = iv; break;
                case BaseField<bool> b: ok = b.TryParse(value, out var bv); if (ok) b.value = bv; break;
                case BaseField<string> s: s.value = value; break;
                case Foldout fo: ok = Toggle.ParseBool(value, out var fb); if (ok) fo.value = fb; break;
                case TextElement t: t.text = value; break;
                default: output.WriteLine("'" + name + "' (" + e.GetType().Name + ") holds no value"); return;
            }
            if (!ok) output.WriteLine("'" + value + "' is not a value for '" + name + "' (" + e.GetType().Name + ")");
        }

        /// <summary>KeyDownEvent/KeyUpEvent to the focused element (else the top panel's root); arrows also navigate.</summary>
        public static void Key(KeyCode key, bool down, TextWriter output)
        {
            VisualElement target = null;
            var sorted = Sorted();
            for (int i = sorted.Count - 1; i >= 0 && target == null; i--)
                target = sorted[i].focusController.focusedElement as VisualElement;
            if (target == null && sorted.Count > 0) target = sorted[sorted.Count - 1].visualTree;
            if (target == null) return;
            var mods = Modifiers();
            char ch = Character(key, (mods & EventModifiers.Shift) != 0);
            if (down)
            {
                var k = new KeyDownEvent { keyCode = key, character = ch, modifiers = mods };
                EventBase.Dispatch(k, target);
                var dir = key switch
                {
                    KeyCode.LeftArrow => NavigationMoveEvent.Direction.Left,
                    KeyCode.RightArrow => NavigationMoveEvent.Direction.Right,
                    KeyCode.UpArrow => NavigationMoveEvent.Direction.Up,
                    KeyCode.DownArrow => NavigationMoveEvent.Direction.Down,
                    KeyCode.Tab => (mods & EventModifiers.Shift) != 0 ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next,
                    _ => NavigationMoveEvent.Direction.None,
                };
                if (dir != NavigationMoveEvent.Direction.None && target.panel != null)
                    EventBase.Dispatch(new NavigationMoveEvent { direction = dir, modifiers = mods }, target);
            }
            else EventBase.Dispatch(new KeyUpEvent { keyCode = key, character = ch, modifiers = mods }, target);
        }

        private static char Character(KeyCode key, bool shift)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z) return (char)((shift ? 'A' : 'a') + (key - KeyCode.A));
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return (char)('0' + (key - KeyCode.Alpha0));
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return (char)('0' + (key - KeyCode.Keypad0));
            return key switch
            {
                KeyCode.Space => ' ',
                KeyCode.Period or KeyCode.KeypadPeriod => '.',
                KeyCode.Comma => ',',
                KeyCode.Minus or KeyCode.KeypadMinus => '-',
                KeyCode.Plus or KeyCode.KeypadPlus => '+',
                KeyCode.Equals => shift ? '+' : '=',
                KeyCode.Return or KeyCode.KeypadEnter => '\n',
                _ => '\0',
            };
        }

        /// <summary>The displayed tree (or the named element's subtree): type, #name, .classes, text or value, indented.</summary>
        public static string Dump(string name)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(name))
            {
                var e = Find(name, out _);
                if (e == null) return "no element named '" + name + "'\n";
                DumpTree(e, 0, sb);
            }
            else
            {
                foreach (var p in Sorted()) DumpTree(p.visualTree, 0, sb);
            }
            return sb.ToString();
        }

        private static string Px(Length l) =>
            Math.Round(l.value, 1).ToString(CultureInfo.InvariantCulture) + (l.unit == LengthUnit.Percent ? "%" : "");

        private static void DumpTree(VisualElement e, int depth, StringBuilder sb)
        {
            if (e.ResolvedDisplay == DisplayStyle.None) return;
            sb.Append(' ', depth * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (var c in e.GetClasses()) sb.Append(" .").Append(c);
            if (!e.visible) sb.Append(" (invisible)");
            var text = e.DumpText;
            if (!string.IsNullOrEmpty(text)) sb.Append(' ').Append(text);
            // An inline translate is shown, so what moves (drift, pistons) can be read back.
            var translate = e.style.translate;
            if (translate.s.HasValue)
                sb.Append(" translate=(").Append(Px(translate.value.x)).Append(", ").Append(Px(translate.value.y)).Append(')');
            sb.Append('\n');
            foreach (var c in e._children) DumpTree(c, depth + 1, sb);
        }
    }
}
