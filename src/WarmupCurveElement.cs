/*
 * Draws an editable piecewise-linear curve in a UI Toolkit element: a dark plot area with grid, a
 * highlighted line at multiplier 1, the curve sampled at 101 points, and a dot per breakpoint.
 * Data lives in the parallel curveInputs/curveOutputs arrays, seeded with a default table and
 * replaced by BindCurve or SetCurveData. Dragging a breakpoint changes only its output, writes
 * through to the bound Curve1D if one is set, and raises OnBreakpointChanged; the Y range is refit
 * on release. A separate child dot marks a live operating point set through UpdateIndicator or
 * UpdateIndicatorFromX.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class WarmupCurveElement : VisualElement
{
    /// <summary>
    /// Hit-testing, the indicator and drawing all subtract these margins, so changing one moves
    /// them all together.
    /// </summary>
    private const float MARGIN_LEFT = 50f;
    private const float MARGIN_RIGHT = 20f;
    private const float MARGIN_TOP = 20f;
    private const float MARGIN_BOTTOM = 20f;
    private const int GRID_LINES_X = 8;
    private const int GRID_LINES_Y = 5;
    private const float BREAKPOINT_RADIUS = 5f;
    /// <summary>
    /// Larger than the drawn radius, so a breakpoint can be grabbed from just outside its dot.
    /// </summary>
    private const float BREAKPOINT_HIT_RADIUS = 12f;

    public string Title { get; set; } = "Warmup Enrichment";
    public string XAxisLabel { get; set; } = "Coolant Temp (C)";
    public string YAxisLabel { get; set; } = "Multiplier";

    /// <summary>
    /// Data-space bounds mapped onto the plot; BindCurve and RecalculateYRange overwrite them.
    /// </summary>
    public float MinX { get; set; } = -40f;
    public float MaxX { get; set; } = 100f;
    public float MinY { get; set; } = 0.8f;
    public float MaxY { get; set; } = 2.5f;

    /// <summary>
    /// NaN means there is no operating point, which hides the indicator.
    /// </summary>
    private float currentX = float.NaN;
    private float currentY = float.NaN;
    private bool showIndicator = true;

    private float[] curveInputs;
    private float[] curveOutputs;

    private int dragIndex = -1;
    /// <summary>
    /// Floor for dragged outputs, applied after the pointer is mapped into MinY..MaxY; it only
    /// bites when MinY is below 0.5.
    /// </summary>
    private float minYClamp = 0.5f;

    private VisualElement indicatorDot;

    /// <summary>
    /// Set by BindCurve; drags write into its outputs array, so the bound curve changes while
    /// dragging.
    /// </summary>
    private Curve1D boundCurve;

    /// <summary>
    /// Raised on every pointer move of a drag with the breakpoint index and new output, not only on
    /// release.
    /// </summary>
    public event Action<int, float> OnBreakpointChanged;

    private bool isDragging;

    public WarmupCurveElement()
    {
        style.flexDirection = FlexDirection.Column;
        style.flexGrow = 1;
        // The plot is redrawn through this callback after MarkDirtyRepaint; the indicator is a
        // child element, so moving it needs no repaint.
        generateVisualContent += OnGenerateVisualContent;

        indicatorDot = new VisualElement();
        indicatorDot.name = "curve-indicator";
        indicatorDot.style.position = Position.Absolute;
        indicatorDot.style.width = 10f;
        indicatorDot.style.height = 10f;
        indicatorDot.style.borderTopLeftRadius = 5f;
        indicatorDot.style.borderTopRightRadius = 5f;
        indicatorDot.style.borderBottomLeftRadius = 5f;
        indicatorDot.style.borderBottomRightRadius = 5f;
        indicatorDot.style.backgroundColor = new Color(0.878f, 0.659f, 0.322f, 1f);
        indicatorDot.pickingMode = PickingMode.Ignore;
        indicatorDot.style.display = DisplayStyle.None;
        Add(indicatorDot);

        InitializeDefaultCurve();

        RegisterCallback<PointerDownEvent>(OnPointerDown);
        RegisterCallback<PointerMoveEvent>(OnPointerMove);
        RegisterCallback<PointerUpEvent>(OnPointerUp);
        RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        // The indicator's pixel position depends on the resolved size, so it is recomputed
        // whenever layout changes.
        RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
    }

    private void InitializeDefaultCurve()
    {
        curveInputs = new float[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f };
        curveOutputs = new float[] { 2.0f, 1.6f, 1.35f, 1.15f, 1.05f, 1.02f, 1.0f, 1.0f };
    }

    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
        UpdateIndicatorPosition();
        MarkDirtyRepaint();
    }

    private void OnPointerDown(PointerDownEvent evt)
    {
        if (evt.button != 0)
        {
            return;
        }

        if (curveInputs == null || curveOutputs == null)
        {
            return;
        }

        // resolvedStyle is NaN before the first layout, so clicks are ignored until the element
        // has a size.
        float width = resolvedStyle.width;
        float height = resolvedStyle.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f)
        {
            return;
        }

        float graphWidth = width - MARGIN_LEFT - MARGIN_RIGHT;
        float graphHeight = height - MARGIN_TOP - MARGIN_BOTTOM;
        if (graphWidth <= 0f || graphHeight <= 0f)
        {
            return;
        }

        Vector2 local = evt.localPosition;
        // Starting at the hit radius admits only breakpoints within 12 px; the closest wins, and
        // ties keep the lower index.
        float minDist = BREAKPOINT_HIT_RADIUS;
        int bestIndex = -1;

        for (int i = 0; i < curveInputs.Length; i++)
        {
            float t = Mathf.InverseLerp(MinX, MaxX, curveInputs[i]);
            float v = Mathf.InverseLerp(MinY, MaxY, curveOutputs[i]);
            float px = MARGIN_LEFT + t * graphWidth;
            // Screen y grows downward, so the value fraction is flipped and MaxY sits at the top
            // margin.
            float py = MARGIN_TOP + (1f - v) * graphHeight;
            float dist = Vector2.Distance(new Vector2(px, py), new Vector2(local.x, local.y));
            if (dist < minDist)
            {
                minDist = dist;
                bestIndex = i;
            }
        }

        if (bestIndex >= 0)
        {
            dragIndex = bestIndex;
            isDragging = true;
            // Capture keeps move and up events coming here after the cursor leaves the element.
            this.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }
    }

    private void OnPointerMove(PointerMoveEvent evt)
    {
        if (!isDragging || dragIndex < 0)
        {
            return;
        }

        float width = resolvedStyle.width;
        float height = resolvedStyle.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f)
        {
            return;
        }

        float graphHeight = height - MARGIN_TOP - MARGIN_BOTTOM;
        if (graphHeight <= 0f)
        {
            return;
        }

        Vector2 local = evt.localPosition;
        // Inverse of the drawing map; clamping pins drags beyond the plot to its edges. Example:
        // MinY 0.8, MaxY 2.5 and the pointer halfway down give v 0.5 and 1.65. X never changes, so
        // breakpoint order is kept.
        float v = 1f - (local.y - MARGIN_TOP) / graphHeight;
        v = Mathf.Clamp01(v);

        float newY = Mathf.Lerp(MinY, MaxY, v);
        newY = Mathf.Max(newY, minYClamp);

        curveOutputs[dragIndex] = newY;

        // BindCurve copied the arrays, so the bound curve is written separately; the length check
        // covers a curve whose size no longer matches the copy, e.g. after SetCurveData.
        if (boundCurve != null && boundCurve.outputs != null && dragIndex < boundCurve.outputs.Length)
        {
            boundCurve.outputs[dragIndex] = newY;
        }

        OnBreakpointChanged?.Invoke(dragIndex, newY);

        MarkDirtyRepaint();
        evt.StopPropagation();
    }

    private void OnPointerUp(PointerUpEvent evt)
    {
        if (!isDragging)
        {
            return;
        }

        isDragging = false;
        dragIndex = -1;
        this.ReleasePointer(evt.pointerId);
        evt.StopPropagation();

        // The range is refit only on release so the axis holds still while dragging; a point
        // pinned at MaxY can go higher only on the next drag.
        RecalculateYRange();
        MarkDirtyRepaint();
    }

    private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
    {
        // Drag state is also cleared when capture is lost without a pointer-up, but the range is
        // not refit here.
        isDragging = false;
        dragIndex = -1;
    }

    private void RecalculateYRange()
    {
        // With fewer than two outputs the current range stays.
        if (curveOutputs == null || curveOutputs.Length < 2)
        {
            return;
        }

        float dataMin = float.MaxValue;
        float dataMax = float.MinValue;
        foreach (float v in curveOutputs)
        {
            dataMin = Mathf.Min(dataMin, v);
            dataMax = Mathf.Max(dataMax, v);
        }

        // Padding is 15% of the span, with the span floored at 0.5. Outputs 1.0..2.0 give
        // 0.85..2.15; a flat curve at 1.0 gives 0.925..1.075. MinY never goes below 0.
        float range = dataMax - dataMin;
        if (range < 0.5f)
        {
            range = 0.5f;
        }

        MinY = Mathf.Max(0f, dataMin - range * 0.15f);
        MaxY = dataMax + range * 0.15f;
    }

    public void BindCurve(Curve1D curve)
    {
        // A null curve, or one whose IsValid returns false, leaves the current data as it is.
        if (curve == null || !curve.IsValid())
        {
            return;
        }

        boundCurve = curve;

        // Copied arrays mean later edits to the curve's arrays are not drawn until rebinding.
        curveInputs = new float[curve.inputs.Length];
        curveOutputs = new float[curve.outputs.Length];
        Array.Copy(curve.inputs, curveInputs, curve.inputs.Length);
        Array.Copy(curve.outputs, curveOutputs, curve.outputs.Length);

        XAxisLabel = curve.GetInputLabel();
        YAxisLabel = curve.GetOutputLabel();

        if (curveInputs.Length > 0)
        {
            // Pads 10 units past the first and last inputs, e.g. inputs -40..100 give an axis of
            // -50..110.
            MinX = curveInputs[0] - 10f;
            MaxX = curveInputs[curveInputs.Length - 1] + 10f;
        }

        RecalculateYRange();
        MarkDirtyRepaint();
    }

    public void UpdateIndicator(float x, float y)
    {
        currentX = x;
        currentY = y;
        UpdateIndicatorPosition();
    }

    public void UpdateIndicatorFromX(float x)
    {
        currentX = x;
        // y comes from EvaluateCurve, so the dot sits on the drawn line.
        currentY = EvaluateCurve(x);
        UpdateIndicatorPosition();
    }

    private void UpdateIndicatorPosition()
    {
        if (indicatorDot == null)
        {
            return;
        }

        if (float.IsNaN(currentX) || float.IsNaN(currentY))
        {
            indicatorDot.style.display = DisplayStyle.None;
            return;
        }

        float width = resolvedStyle.width;
        float height = resolvedStyle.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f)
        {
            // Without a resolved size the dot keeps its last position; OnGeometryChanged calls
            // this again once layout is known.
            return;
        }

        float graphWidth = width - MARGIN_LEFT - MARGIN_RIGHT;
        float graphHeight = height - MARGIN_TOP - MARGIN_BOTTOM;
        if (graphWidth <= 0f || graphHeight <= 0f)
        {
            return;
        }

        // Points outside the axes are clamped to the plot edge; subtracting the radius centres the
        // 10 px dot on the point.
        float t = Mathf.InverseLerp(MinX, MaxX, currentX);
        float v = Mathf.InverseLerp(MinY, MaxY, currentY);
        t = Mathf.Clamp01(t);
        v = Mathf.Clamp01(v);

        float px = MARGIN_LEFT + t * graphWidth - BREAKPOINT_RADIUS;
        float py = MARGIN_TOP + (1f - v) * graphHeight - BREAKPOINT_RADIUS;

        indicatorDot.style.left = px;
        indicatorDot.style.top = py;
        indicatorDot.style.display = showIndicator ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Linear between neighbouring breakpoints and flat beyond the ends. On the default table x =
    /// 10 lies between 0 and 20, so t = 0.5 and the result is (1.35 + 1.15) / 2 = 1.25. With fewer
    /// than two points the neutral multiplier 1 is returned.
    /// </summary>
    public float EvaluateCurve(float x)
    {
        if (curveInputs == null || curveOutputs == null || curveInputs.Length < 2)
        {
            return 1f;
        }

        if (x <= curveInputs[0])
        {
            return curveOutputs[0];
        }
        if (x >= curveInputs[curveInputs.Length - 1])
        {
            return curveOutputs[curveOutputs.Length - 1];
        }

        for (int i = 0; i < curveInputs.Length - 1; i++)
        {
            if (x >= curveInputs[i] && x <= curveInputs[i + 1])
            {
                float t = (x - curveInputs[i]) / (curveInputs[i + 1] - curveInputs[i]);
                return Mathf.Lerp(curveOutputs[i], curveOutputs[i + 1], t);
            }
        }

        // Reached when x fits no segment, such as a NaN input.
        return 1f;
    }

    public void SetIndicatorVisible(bool visible)
    {
        // UpdateIndicatorPosition also reads this flag, so a hidden dot stays hidden when the
        // point moves.
        showIndicator = visible;
        if (indicatorDot != null)
        {
            indicatorDot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    private void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        Painter2D painter = mgc.painter2D;

        float width = resolvedStyle.width;
        float height = resolvedStyle.height;

        if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f)
        {
            return;
        }

        float graphX = MARGIN_LEFT;
        float graphY = MARGIN_TOP;
        float graphWidth = width - MARGIN_LEFT - MARGIN_RIGHT;
        float graphHeight = height - MARGIN_TOP - MARGIN_BOTTOM;

        if (graphWidth <= 0f || graphHeight <= 0f)
        {
            return;
        }

        // The background is filled first so the grid, curve and dots draw over it; the border is
        // stroked last.
        painter.fillColor = new Color(0.094f, 0.094f, 0.086f, 1f);
        painter.BeginPath();
        painter.MoveTo(new Vector2(graphX, graphY));
        painter.LineTo(new Vector2(graphX + graphWidth, graphY));
        painter.LineTo(new Vector2(graphX + graphWidth, graphY + graphHeight));
        painter.LineTo(new Vector2(graphX, graphY + graphHeight));
        painter.ClosePath();
        painter.Fill();

        painter.strokeColor = new Color(0.243f, 0.239f, 0.224f, 1f);
        painter.lineWidth = 1f;

        int gridX = GRID_LINES_X;
        int gridY = GRID_LINES_Y;

        // The inclusive loops draw 9 vertical and 6 horizontal lines, the outer ones on the plot
        // edges.
        for (int i = 0; i <= gridX; i++)
        {
            float gx = graphX + (float)i * graphWidth / gridX;
            painter.BeginPath();
            painter.MoveTo(new Vector2(gx, graphY));
            painter.LineTo(new Vector2(gx, graphY + graphHeight));
            painter.Stroke();
        }

        for (int i = 0; i <= gridY; i++)
        {
            float gy = graphY + (float)i * graphHeight / gridY;
            painter.BeginPath();
            painter.MoveTo(new Vector2(graphX, gy));
            painter.LineTo(new Vector2(graphX + graphWidth, gy));
            painter.Stroke();
        }

        // The reference line at multiplier 1 appears only when 1 lies within the Y range.
        if (MinY <= 1f && MaxY >= 1f)
        {
            float y1 = Mathf.InverseLerp(MinY, MaxY, 1f);
            float py1 = graphY + (1f - y1) * graphHeight;
            painter.strokeColor = new Color(0.878f, 0.659f, 0.322f, 0.5f);
            painter.lineWidth = 2f;
            painter.BeginPath();
            painter.MoveTo(new Vector2(graphX, py1));
            painter.LineTo(new Vector2(graphX + graphWidth, py1));
            painter.Stroke();
        }

        if (curveInputs != null && curveOutputs != null && curveInputs.Length >= 2)
        {
            painter.strokeColor = new Color(0.420f, 0.620f, 0.467f, 1f);
            painter.lineWidth = 3f;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            painter.BeginPath();

            // Sampling the whole axis, not just the breakpoints, also draws the flat parts beyond
            // the first and last inputs.
            const int curveSegments = 100;
            for (int i = 0; i <= curveSegments; i++)
            {
                float t = (float)i / curveSegments;
                float x = Mathf.Lerp(MinX, MaxX, t);
                float y = EvaluateCurve(x);

                float gx = graphX + t * graphWidth;
                // Mathf.InverseLerp clamps to 0..1, so values outside the Y range are drawn along
                // the plot edge.
                float gy = graphY + (1f - Mathf.InverseLerp(MinY, MaxY, y)) * graphHeight;

                if (i == 0)
                {
                    painter.MoveTo(new Vector2(gx, gy));
                }
                else
                {
                    painter.LineTo(new Vector2(gx, gy));
                }
            }

            painter.Stroke();

            for (int i = 0; i < curveInputs.Length; i++)
            {
                float t = Mathf.InverseLerp(MinX, MaxX, curveInputs[i]);
                float v = Mathf.InverseLerp(MinY, MaxY, curveOutputs[i]);

                float gx = graphX + t * graphWidth;
                float gy = graphY + (1f - v) * graphHeight;

                // The dragged breakpoint gets a larger orange disc, drawn first so the white dot
                // sits on top.
                if (isDragging && i == dragIndex)
                {
                    painter.fillColor = new Color(0.878f, 0.659f, 0.322f, 1f);
                    painter.BeginPath();
                    painter.Arc(new Vector2(gx, gy), 8f, 0f, 360f);
                    painter.Fill();
                }

                painter.fillColor = new Color(0.961f, 0.949f, 0.902f, 1f);
                painter.BeginPath();
                painter.Arc(new Vector2(gx, gy), BREAKPOINT_RADIUS, 0f, 360f);
                painter.Fill();
            }
        }

        painter.strokeColor = new Color(0.290f, 0.286f, 0.271f, 1f);
        painter.lineWidth = 2f;
        painter.BeginPath();
        painter.MoveTo(new Vector2(graphX, graphY));
        painter.LineTo(new Vector2(graphX + graphWidth, graphY));
        painter.LineTo(new Vector2(graphX + graphWidth, graphY + graphHeight));
        painter.LineTo(new Vector2(graphX, graphY + graphHeight));
        painter.ClosePath();
        painter.Stroke();
    }

    public void SetCurveData(float[] inputs, float[] outputs)
    {
        // Null, mismatched or shorter-than-two arrays are rejected without change. Unlike
        // BindCurve, the X range and boundCurve are left as they are.
        if (inputs == null || outputs == null || inputs.Length != outputs.Length || inputs.Length < 2)
        {
            return;
        }

        curveInputs = new float[inputs.Length];
        curveOutputs = new float[outputs.Length];
        Array.Copy(inputs, curveInputs, inputs.Length);
        Array.Copy(outputs, curveOutputs, outputs.Length);

        RecalculateYRange();
        MarkDirtyRepaint();
    }

    public void GetCurveData(out float[] inputs, out float[] outputs)
    {
        // These are the element's own arrays, not copies, so callers see later drags, and their
        // writes show after the next repaint.
        inputs = curveInputs;
        outputs = curveOutputs;
    }
}
