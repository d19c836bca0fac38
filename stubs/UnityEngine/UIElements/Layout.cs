// Stand-in for the Unity engine API (UI Toolkit layout): a small flex pass, no more. Children stack in
// a column or a row, sizes in px or %, flexGrow shares what is left (flexShrink takes back overflow),
// alignItems/justifyContent place them, absolute children sit by left/top/right/bottom.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal static class UILayout
    {
        /// <summary>Lays out a panel's tree in a box of the given size.</summary>
        public static void Run(VisualElement root, Vector2 size)
        {
            ResolveBox(root, size.x);
            if (root.ResolvedDisplay == DisplayStyle.None) { Zero(root); return; }
            root._layout = new Rect(0f, 0f, size.x, size.y);
            LayoutChildren(root);
        }

        private static bool Has(StyleLength l) => l.s.HasValue;
        private static float Px(StyleLength l, float parent) =>
            l.value.unit == LengthUnit.Percent ? (float.IsNaN(parent) ? 0f : parent * l.value.value / 100f) : l.value.value;
        private static float Opt(StyleLength l, float parent) => Has(l) ? Px(l, parent) : 0f;
        private static float Border(StyleFloat f) => VisualElement.BorderWidth(f);
        private static bool IsRow(VisualElement e) =>
            e.style.flexDirection.s.HasValue && (e.style.flexDirection.value == FlexDirection.Row || e.style.flexDirection.value == FlexDirection.RowReverse);
        private static bool IsReverse(VisualElement e) =>
            e.style.flexDirection.s.HasValue && (e.style.flexDirection.value == FlexDirection.RowReverse || e.style.flexDirection.value == FlexDirection.ColumnReverse);
        private static bool IsAbsolute(VisualElement e) => e.style.position.s.HasValue && e.style.position.value == Position.Absolute;

        private static void ResolveBox(VisualElement e, float parentWidth)
        {
            var s = e.style;
            e._box[0] = Opt(s.paddingLeft, parentWidth);
            e._box[1] = Opt(s.paddingTop, parentWidth);
            e._box[2] = Opt(s.paddingRight, parentWidth);
            e._box[3] = Opt(s.paddingBottom, parentWidth);
            e._box[4] = Opt(s.marginLeft, parentWidth);
            e._box[5] = Opt(s.marginTop, parentWidth);
            e._box[6] = Opt(s.marginRight, parentWidth);
            e._box[7] = Opt(s.marginBottom, parentWidth);
        }

        private static void Zero(VisualElement e)
        {
            e._layout = new Rect(0f, 0f, 0f, 0f);
            foreach (var c in e._children) Zero(c);
        }

        private static float Clamp(VisualElement e, bool horizontal, float v, float parent)
        {
            var s = e.style;
            var min = horizontal ? s.minWidth : s.minHeight;
            var max = horizontal ? s.maxWidth : s.maxHeight;
            if (Has(max) && !(max.value.unit == LengthUnit.Percent && float.IsNaN(parent))) v = Math.Min(v, Px(max, parent));
            if (Has(min)) v = Math.Max(v, Px(min, parent));
            return Math.Max(0f, v);
        }

        /// <summary>The natural border-box size along one axis: set px size, else content and children.</summary>
        private static float Measure(VisualElement e, bool horizontal)
        {
            var s = e.style;
            var size = horizontal ? s.width : s.height;
            if (Has(size) && size.value.unit == LengthUnit.Pixel) return Clamp(e, horizontal, size.value.value, float.NaN);
            float pad = horizontal
                ? Opt(s.paddingLeft, float.NaN) + Opt(s.paddingRight, float.NaN) + Border(s.borderLeftWidth) + Border(s.borderRightWidth)
                : Opt(s.paddingTop, float.NaN) + Opt(s.paddingBottom, float.NaN) + Border(s.borderTopWidth) + Border(s.borderBottomWidth);
            var own = e.MeasureContent();
            float kids = 0f;
            bool along = IsRow(e) == horizontal;
            foreach (var c in e._children)
            {
                if (c.ResolvedDisplay == DisplayStyle.None || IsAbsolute(c)) continue;
                var cs = c.style;
                float m = Measure(c, horizontal) + (horizontal
                    ? Opt(cs.marginLeft, float.NaN) + Opt(cs.marginRight, float.NaN)
                    : Opt(cs.marginTop, float.NaN) + Opt(cs.marginBottom, float.NaN));
                kids = along ? kids + m : Math.Max(kids, m);
            }
            return Clamp(e, horizontal, pad + Math.Max(horizontal ? own.x : own.y, kids), float.NaN);
        }

        private static void LayoutChildren(VisualElement p)
        {
            var ps = p.style;
            float bl = Border(ps.borderLeftWidth), bt = Border(ps.borderTopWidth);
            float x0 = p._box[0] + bl, y0 = p._box[1] + bt;
            // Every flowing child is placed in a single line along the main axis, whatever
            // flexWrap says; Unity wraps children onto further lines when wrapping is set.
            float cw = Math.Max(0f, p._layout.width - x0 - p._box[2] - Border(ps.borderRightWidth));
            float ch = Math.Max(0f, p._layout.height - y0 - p._box[3] - Border(ps.borderBottomWidth));
            bool row = IsRow(p);
            var flow = new List<VisualElement>();
            var abs = new List<VisualElement>();
            foreach (var c in p._children)
            {
                ResolveBox(c, cw);
                if (c.ResolvedDisplay == DisplayStyle.None) Zero(c);
                else if (IsAbsolute(c)) abs.Add(c);
                else flow.Add(c);
            }

            int n = flow.Count;
            float mainAvail = row ? cw : ch, crossAvail = row ? ch : cw;
            var basis = new float[n];
            float used = 0f, grow = 0f, shrink = 0f;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cs = c.style;
                var mainLen = row ? cs.width : cs.height;
                float b = Has(cs.flexBasis) && cs.flexBasis.keyword != StyleKeyword.Auto ? Px(cs.flexBasis, mainAvail)
                    : Has(mainLen) ? Px(mainLen, mainAvail)
                    : Measure(c, row);
                basis[i] = Clamp(c, row, b, mainAvail);
                used += basis[i] + (row ? c._box[4] + c._box[6] : c._box[5] + c._box[7]);
                grow += cs.flexGrow.s.HasValue ? cs.flexGrow.value : 0f;
                shrink += (cs.flexShrink.s.HasValue ? cs.flexShrink.value : 1f) * basis[i];
            }

            float free = mainAvail - used;
            if (free > 0f && grow > 0f)
            {
                for (int i = 0; i < n; i++)
                {
                    var g = flow[i].style.flexGrow;
                    // Free space is shared out in one pass. A child held back by its max size
                    // keeps its share unused, so that space is lost. Unity's layout engine hands
                    // such leftover space on to the children that can still grow.
                    if (g.s.HasValue && g.value > 0f) basis[i] = Clamp(flow[i], row, basis[i] + free * g.value / grow, mainAvail);
                }
                free = 0f;
            }
            else if (free < 0f && shrink > 0f)
            {
                float total = 0f;
                for (int i = 0; i < n; i++)
                {
                    var sh = flow[i].style.flexShrink;
                    float k = sh.s.HasValue ? sh.value : 1f;
                    basis[i] = Clamp(flow[i], row, basis[i] + free * k * basis[i] / shrink, mainAvail);
                    total += basis[i] + (row ? flow[i]._box[4] + flow[i]._box[6] : flow[i]._box[5] + flow[i]._box[7]);
                }
                free = mainAvail - total;
            }

            float pos = 0f, gap = 0f;
            if (free > 0f && ps.justifyContent.s.HasValue)
            {
                switch (ps.justifyContent.value)
                {
                    case Justify.Center: pos = free / 2f; break;
                    case Justify.FlexEnd: pos = free; break;
                    case Justify.SpaceBetween: gap = n > 1 ? free / (n - 1) : 0f; break;
                    case Justify.SpaceAround: gap = free / Math.Max(1, n); pos = gap / 2f; break;
                    case Justify.SpaceEvenly: gap = free / (n + 1); pos = gap; break;
                }
            }

            bool reverse = IsReverse(p);
            Align items = ps.alignItems.s.HasValue ? ps.alignItems.value : Align.Stretch;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cs = c.style;
                float mStart = row ? c._box[4] : c._box[5], mEnd = row ? c._box[6] : c._box[7];
                float cStart = row ? c._box[5] : c._box[4], cEnd = row ? c._box[7] : c._box[6];
                float mainPos = pos + mStart;
                pos += mStart + basis[i] + mEnd + gap;
                if (reverse) mainPos = mainAvail - mainPos - basis[i];

                Align align = cs.alignSelf.s.HasValue && cs.alignSelf.value != Align.Auto ? cs.alignSelf.value : items;
                var crossLen = row ? cs.height : cs.width;
                float size = Has(crossLen) ? Px(crossLen, crossAvail)
                    : align == Align.Stretch ? crossAvail - cStart - cEnd
                    : Measure(c, !row);
                size = Clamp(c, !row, size, crossAvail);
                float crossPos = align == Align.Center ? cStart + (crossAvail - size - cStart - cEnd) / 2f
                    : align == Align.FlexEnd ? crossAvail - size - cEnd
                    : cStart;

                float dx = Has(cs.left) ? Px(cs.left, cw) : Has(cs.right) ? -Px(cs.right, cw) : 0f;
                float dy = Has(cs.top) ? Px(cs.top, ch) : Has(cs.bottom) ? -Px(cs.bottom, ch) : 0f;
                c._layout = row
                    ? new Rect(x0 + mainPos + dx, y0 + crossPos + dy, basis[i], size)
                    : new Rect(x0 + crossPos + dx, y0 + mainPos + dy, size, basis[i]);
                LayoutChildren(c);
            }

            float pw = p._layout.width, ph = p._layout.height;
            foreach (var c in abs)
            {
                var cs = c.style;
                bool l = Has(cs.left), r = Has(cs.right), t = Has(cs.top), b = Has(cs.bottom);
                float w = Has(cs.width) ? Px(cs.width, pw)
                    : l && r ? pw - Px(cs.left, pw) - Px(cs.right, pw) - c._box[4] - c._box[6]
                    : Measure(c, true);
                float h = Has(cs.height) ? Px(cs.height, ph)
                    : t && b ? ph - Px(cs.top, ph) - Px(cs.bottom, ph) - c._box[5] - c._box[7]
                    : Measure(c, false);
                w = Clamp(c, true, w, pw);
                h = Clamp(c, false, h, ph);
                float x = l ? Px(cs.left, pw) + c._box[4] : r ? pw - Px(cs.right, pw) - w - c._box[6] : x0 + c._box[4];
                float y = t ? Px(cs.top, ph) + c._box[5] : b ? ph - Px(cs.bottom, ph) - h - c._box[7] : y0 + c._box[5];
                c._layout = new Rect(x, y, w, h);
                LayoutChildren(c);
            }
        }
    }
}
