/*
 * Draws a 2D lookup table as an editable heat-map grid in UI Toolkit. Cell fills, the selection
 * box and grid lines are painted through Painter2D, while cell readouts, axis ticks, the tracer
 * dot and the floating text editor are absolutely positioned children placed from the same
 * ComputeGeometry result. Values live in a flat row-major array (index = row * cols + col), and
 * row 0 is drawn at the bottom. BindTable copies a LookupTable2D in and rebuilds arrays and
 * overlays when the dimensions differ. Mouse and key handlers keep an anchor/extent selection, and
 * the grid's own edits (nudges, the floating editor, SetSelection and block ops) clamp, write the
 * bound table, refresh a label, flash the cell and raise OnCellChanged.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class ECUGridElement : VisualElement
{
    /// <summary>
    /// Palette shared by the painter, the labels and the heat map; CarbonChassis is both the grid
    /// background and the base of the coldest heat color.
    /// </summary>
    private static readonly Color CarbonChassis = new Color(0.094f, 0.094f, 0.086f, 1f);
    private static readonly Color AgedIvory = new Color(0.890f, 0.878f, 0.820f, 1f);
    private static readonly Color BrightIvory = new Color(0.961f, 0.949f, 0.902f, 1f);
    private static readonly Color TungstenGrey = new Color(0.243f, 0.239f, 0.224f, 1f);
    private static readonly Color MutedGrey = new Color(0.290f, 0.286f, 0.271f, 1f);
    // Axis text colors.
    private static readonly Color LabelGrey = new Color(0.478f, 0.471f, 0.439f, 1f);
    private static readonly Color DimGrey = new Color(0.353f, 0.345f, 0.314f, 1f);
    private static readonly Color IntakeBlue = new Color(0.365f, 0.541f, 0.659f, 1f);
    private static readonly Color PhosphorAmber = new Color(0.878f, 0.659f, 0.322f, 1f);
    private static readonly Color ThermalRed = new Color(0.839f, 0.271f, 0.255f, 1f);

    /// <summary>
    /// Pixel bands reserved left of and below the cell area for Y and X axis text; ComputeGeometry
    /// subtracts them from the element size. AXIS_BAND_BOTTOM's value 30 is also the first
    /// breakpoint and divisor in GetHeatMapColor.
    /// </summary>
    private const float AXIS_BAND_LEFT = 44f;
    private const float AXIS_BAND_BOTTOM = 30f;
    /// <summary>
    /// Stroke width of the interior grid lines drawn in OnGenerateVisualContent.
    /// </summary>
    private const float CELL_BORDER = 1f;
    // Discrete-step tweak rate limiter: key auto-repeat or a held button
    // can't fire faster than this.
    private const float TWEAK_COOLDOWN = 0.08f;
    /// <summary>
    /// Seconds a written cell stays tinted; the painter fades the tint linearly to nothing across
    /// this window.
    /// </summary>
    private const float FLASH_DURATION = 0.6f;

    public string TableName { get; set; } = "VE Table";
    /// <summary>
    /// XAxisLabel and YAxisLabel are overwritten by BindTable, and again by CheckDisplayUnits while
    /// a valid table is bound.
    /// </summary>
    public string XAxisLabel { get; set; } = "RPM";
    public string YAxisLabel { get; set; } = "MAP (kPa)";
    /// <summary>
    /// These four ranges only seed the evenly spaced default axes; BindTable copies the table's
    /// axis config into them but takes the axis stops from the table itself.
    /// </summary>
    public float MaxRPM { get; set; } = 8000f;
    public float MinRPM { get; set; } = 0f;
    public float MinLoad { get; set; } = 20f;
    public float MaxLoad { get; set; } = 101.3f;
    /// <summary>
    /// Range that WriteCell clamps to and that GetHeatMapColor normalizes against; LayoutLabels
    /// also formats both ends to size the readout font.
    /// </summary>
    public float MinValue { get; set; } = 0f;
    public float MaxValue { get; set; } = 100f;
    /// <summary>
    /// Nudge amounts: +/- use ValueStepLarge with Shift, PageUp/PageDown use it with Ctrl.
    /// </summary>
    public float ValueStep { get; set; } = 1f;
    public float ValueStepLarge { get; set; } = 5f;
    /// <summary>
    /// Decimal places for cell values when no quantity is set.
    /// </summary>
    public int ValueDecimals { get; set; } = 0;

    /// <summary>Quantity of the cell values (temperature, pressure...).</summary>
    public UnitQuantity ValueQuantity { get; set; } = UnitQuantity.None;
    /// <summary>Resolved quantity of each axis (from the bound table's axis units).</summary>
    public UnitQuantity XQuantity { get; private set; } = UnitQuantity.None;
    public UnitQuantity YQuantity { get; private set; } = UnitQuantity.None;
    /// <summary>Decimals used to DISPLAY values (resolved-resolution aware).</summary>
    public int DisplayDecimals => ValueQuantity == UnitQuantity.None
        ? Mathf.Max(0, ValueDecimals)
        : DisplayUnits.Decimals(ValueQuantity);
    /// <summary>
    /// Last DisplayUnits.Revision acted on; CheckDisplayUnits relabels only when the live revision
    /// differs.
    /// </summary>
    private int unitsRevision;

    /// <summary>
    /// Latest tracer position in raw axis units, kept so the dot can be placed again after a resize
    /// or a rebind.
    /// </summary>
    private float tracerRawX;
    private float tracerRawY;

    // Holds the mouse capture while a drag-select is in progress.
    private bool isDragSelecting;
    /// <summary>
    /// True while the floating editor is shown; key handling, arrow navigation and unit changes
    /// branch on it.
    /// </summary>
    private bool isEditing;
    /// <summary>
    /// Guards ApplyFloatingInput against being started again from the editor's FocusOutEvent
    /// handler while a commit is running.
    /// </summary>
    private bool isApplyingValue;
    // Set while the editor commits because focus left it, so the grid does not take focus back.
    private bool isEditorLosingFocus;
    /// <summary>
    /// realtimeSinceStartup of the last accepted nudge, compared against TWEAK_COOLDOWN.
    /// </summary>
    private float lastTweakTime;

    /// <summary>
    /// Row-major cell values, index = row * cols + col. Row 0 holds the first Y axis value and is
    /// painted at the bottom.
    /// </summary>
    private float[] tableData;
    private float[] xAxisValues;
    private float[] yAxisValues;
    /// <summary>
    /// 16x16 until BindTable adopts a table's size; every per-cell and per-axis array is sized from
    /// these two.
    /// </summary>
    private int cols = 16;
    private int rows = 16;

    // Click-to-select selection
    private bool tracerVisible = true;
    /// <summary>
    /// The anchor is where a selection starts and the extent is the corner it was stretched to;
    /// either corner may hold the larger index. An anchor of -1 means nothing is selected.
    /// </summary>
    private int anchorCol = -1, anchorRow = -1;
    private int extentCol = -1, extentRow = -1;

    /// <summary>
    /// One label per cell, in the same row-major order as tableData.
    /// </summary>
    private Label[] cellLabels;
    private VisualElement labelContainer;
    // Axis tick and title labels live in their own overlay.
    private VisualElement axisContainer;
    private Label[] xTickLabels;
    private Label[] yTickLabels;
    private Label xTitleLabel, yTitleLabel, yUnitsLabel;
    private TextField floatingInput;
    // The text the floating input was prefilled with, and the cell value it
    // represents. Committing the prefilled text unchanged on a multi-selection
    // fills the selection with that exact value.
    private string editPrefillText;
    private float editPrefillValue;
    private VisualElement inputOverlay;
    private VisualElement tracerDot;

    // Cell value-change flash. Written cells flash toward Bright Ivory over
    // a fixed window; a repaint updater runs only while a flash decays.
    private float[] flashTimes;
    /// <summary>
    /// Repaint timer created by the first flash; the painter pauses it once no cell is still inside
    /// its flash window.
    /// </summary>
    private IVisualElementScheduledItem flashUpdater;

    private LookupTable2D boundTable;

    /// <summary>
    /// Size at the last relayout; OnGeometryChanged skips changes of 1 px or less.
    /// </summary>
    private float lastLayoutWidth;
    private float lastLayoutHeight;

    /// <summary>
    /// Fires after a cell value is committed by an edit, a nudge or a block op.
    /// </summary>
    public event Action<int, int, float> OnCellChanged;

    /// <summary>
    /// Pixel rectangle of the cell area and per-cell size. valid stays false when the element is
    /// unsized or too small, and every caller then returns without doing anything.
    /// </summary>
    private struct GridGeometry
    {
        public float left,
            top,
            width,
            height,
            cellW,
            cellH;
        public bool valid;
    }

    /// <summary>
    /// Cuts the left and bottom axis bands off the resolved size and splits the rest evenly.
    /// Example: 684x350 with 16x16 cells gives width 640, height 320, cellW 40 and cellH 20. A NaN
    /// size, or one no more than 1 px wider or taller than a band, returns the invalid default.
    /// </summary>
    private GridGeometry ComputeGeometry()
    {
        var g = new GridGeometry();
        float width = resolvedStyle.width;
        float height = resolvedStyle.height;

        if (float.IsNaN(width) || float.IsNaN(height) || width <= AXIS_BAND_LEFT + 1f || height <= AXIS_BAND_BOTTOM + 1f)
        {
            return g;
        }

        g.left = AXIS_BAND_LEFT;
        g.top = 0f;
        g.width = width - AXIS_BAND_LEFT;
        g.height = height - AXIS_BAND_BOTTOM;
        g.cellW = g.width / cols;
        g.cellH = g.height / rows;
        g.valid = true;
        return g;
    }

    /// <summary>
    /// Children are added in this order: label overlay, axis overlay, tracer dot, then the floating
    /// editor, so the editor comes last and draws over the rest. Until a table is bound, every cell
    /// holds 80 on evenly spaced default axes.
    /// </summary>
    public ECUGridElement()
    {
        style.flexDirection = FlexDirection.Column;
        style.flexGrow = 1;
        focusable = true;
        style.overflow = Overflow.Hidden;

        generateVisualContent += OnGenerateVisualContent;

        // Follow the global unit-display selector and relabel axes/titles/editor
        // when it changes.
        unitsRevision = DisplayUnits.Revision;
        // Polls instead of subscribing; CheckDisplayUnits returns at once while the revision is
        // unchanged.
        schedule.Execute(CheckDisplayUnits).Every(250);

        // Arrays must exist before the overlays and InitializeDefaultAxisValues, which index them
        // by cols and rows.
        AllocateDataArrays();
        CreateLabelOverlay();
        CreateAxisOverlay();

        tracerDot = new VisualElement();
        tracerDot.name = "tracer-dot";
        tracerDot.AddToClassList("ecu-grid-tracer");
        tracerDot.style.position = Position.Absolute;
        tracerDot.style.width = 8f;
        tracerDot.style.height = 8f;
        tracerDot.style.borderTopLeftRadius = 4f;
        tracerDot.style.borderTopRightRadius = 4f;
        tracerDot.style.borderBottomLeftRadius = 4f;
        tracerDot.style.borderBottomRightRadius = 4f;
        tracerDot.style.backgroundColor = ThermalRed;
        tracerDot.pickingMode = PickingMode.Ignore;
        Add(tracerDot);

        CreateFloatingInput();

        RegisterCallback<MouseDownEvent>(OnMouseDown);
        RegisterCallback<MouseMoveEvent>(OnMouseMove);
        RegisterCallback<MouseUpEvent>(OnMouseUp);
        // TrickleDown lets the grid see keys even when the floating TextField is the target; while
        // editing, OnKeyDown acts only on Escape.
        RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        RegisterCallback<FocusOutEvent>(OnFocusOut);
        RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        // TrickleDown so arrow navigation can be claimed before the focus controller moves focus
        // away.
        RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);

        InitializeDefaultAxisValues();

        for (int i = 0; i < tableData.Length; i++) tableData[i] = 80f;
    }

    /// <summary>
    /// Replaces every per-cell and per-axis array with a new zeroed one sized from cols and rows,
    /// discarding old values and flash times.
    /// </summary>
    private void AllocateDataArrays()
    {
        tableData = new float[cols * rows];
        xAxisValues = new float[cols];
        yAxisValues = new float[rows];
        flashTimes = new float[cols * rows];
    }

    /// <summary>
    /// Creates the overlay on first use and empties it on later calls, then adds one label per
    /// cell. The labels get no position here; LayoutLabels places them once geometry is known.
    /// </summary>
    private void CreateLabelOverlay()
    {
        if (labelContainer == null)
        {
            labelContainer = new VisualElement();
            labelContainer.name = "label-container";
            labelContainer.style.position = Position.Absolute;
            labelContainer.style.left = 0f;
            labelContainer.style.top = 0f;
            labelContainer.style.right = 0f;
            labelContainer.style.bottom = 0f;
            // Ignoring picks lets clicks fall through to the grid's own mouse handlers.
            labelContainer.pickingMode = PickingMode.Ignore;
            Add(labelContainer);
        }
        else
        {
            labelContainer.Clear();
        }

        cellLabels = new Label[cols * rows];

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                int index = row * cols + col;
                Label label = new Label();
                label.name = $"cell-label-{col}-{row}";
                label.style.position = Position.Absolute;
                label.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.style.color = AgedIvory;
                label.style.whiteSpace = WhiteSpace.NoWrap;
                label.style.overflow = Overflow.Hidden;
                label.style.textOverflow = TextOverflow.Clip;
                label.style.paddingTop = 0f;
                label.style.paddingBottom = 0f;
                label.style.paddingLeft = 0f;
                label.style.paddingRight = 0f;
                label.style.marginTop = 0f;
                label.style.marginBottom = 0f;
                label.style.marginLeft = 0f;
                label.style.marginRight = 0f;
                label.pickingMode = PickingMode.Ignore;
                cellLabels[index] = label;
                labelContainer.Add(label);
            }
        }
    }

    /// <summary>
    /// Uses the same create-or-clear pattern as the cell labels: one tick per column and per row,
    /// the X title, and a Y title plus units line. It must run whenever cols or rows change, since
    /// LayoutAxisLabels indexes these arrays by them.
    /// </summary>
    private void CreateAxisOverlay()
    {
        // Every label it makes goes into axisContainer, so the container must exist before the
        // first call; the branch below ensures that.
        Label MakeAxisLabel(string labelName, TextAnchor align, Color color)
        {
            Label l = new Label();
            l.name = labelName;
            l.style.position = Position.Absolute;
            l.style.unityTextAlign = align;
            l.style.color = color;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.overflow = Overflow.Hidden;
            l.style.paddingTop = 0f;
            l.style.paddingBottom = 0f;
            l.style.paddingLeft = 0f;
            l.style.paddingRight = 0f;
            l.style.marginTop = 0f;
            l.style.marginBottom = 0f;
            l.style.marginLeft = 0f;
            l.style.marginRight = 0f;
            l.pickingMode = PickingMode.Ignore;
            axisContainer.Add(l);
            return l;
        }

        if (axisContainer == null)
        {
            axisContainer = new VisualElement();
            axisContainer.name = "axis-container";
            axisContainer.style.position = Position.Absolute;
            axisContainer.style.left = 0f;
            axisContainer.style.top = 0f;
            axisContainer.style.right = 0f;
            axisContainer.style.bottom = 0f;
            axisContainer.pickingMode = PickingMode.Ignore;
            Add(axisContainer);
        }
        else
        {
            axisContainer.Clear();
        }

        xTickLabels = new Label[cols];
        for (int col = 0; col < cols; col++)
        {
            xTickLabels[col] = MakeAxisLabel($"x-tick-{col}", TextAnchor.MiddleCenter, LabelGrey);
        }

        yTickLabels = new Label[rows];
        for (int row = 0; row < rows; row++)
        {
            yTickLabels[row] = MakeAxisLabel($"y-tick-{row}", TextAnchor.MiddleRight, LabelGrey);
        }

        xTitleLabel = MakeAxisLabel("x-axis-title", TextAnchor.MiddleCenter, DimGrey);
        xTitleLabel.style.fontSize = 9f;
        yTitleLabel = MakeAxisLabel("y-axis-title", TextAnchor.MiddleCenter, DimGrey);
        yTitleLabel.style.fontSize = 9f;
        yUnitsLabel = MakeAxisLabel("y-axis-units", TextAnchor.MiddleCenter, DimGrey);
        yUnitsLabel.style.fontSize = 9f;
    }

    /// <summary>
    /// Relayouts only when either dimension moves by more than 1 px, so small layout jitter doesn't
    /// reposition every label. A zero or NaN size returns without updating the stored size.
    /// </summary>
    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
        float w = resolvedStyle.width;
        float h = resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w <= 0f || h <= 0f) return;

        if (Mathf.Abs(w - lastLayoutWidth) > 1f || Mathf.Abs(h - lastLayoutHeight) > 1f)
        {
            lastLayoutWidth = w;
            lastLayoutHeight = h;
            LayoutLabels();
            LayoutAxisLabels();
            UpdateTracerPosition();
        }
    }

    /// <summary>
    /// Positions and sizes every cell readout from the current geometry, hiding the whole layer
    /// when cells are too short to read.
    /// </summary>
    private void LayoutLabels()
    {
        if (cellLabels == null) return;

        GridGeometry g = ComputeGeometry();
        if (!g.valid) return;

        // Cell readouts are hidden below a cell size where they can't read.
        bool readThreshold = g.cellH >= 11f;
        labelContainer.style.display = readThreshold ? DisplayStyle.Flex : DisplayStyle.None;
        if (!readThreshold) return;

        // Size the readout to how many characters the cells will actually carry,
        // so large/long values don't clip: keep ~0.62 em of width per character.
        var fmtMax = FormatValue(MaxValue);
        var fmtMin = FormatValue(MinValue);
        int maxChars = Mathf.Max(fmtMin.Length, fmtMax.Length);
        // Example: cellH 20, cellW 40 and a widest text of "100" (3 chars) give byHeight 13.3 and
        // byWidth 34 / 1.86 ≈ 18.3. The floor of the smaller is 13, inside the 8..14 clamp.
        float byHeight = g.cellH / 1.5f;
        float byWidth = (g.cellW - 6f) / (maxChars * 0.62f);
        int fontSize = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(byHeight, byWidth)), 8, 14);

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                int index = row * cols + col;
                VisualElement label = cellLabels[index];
                label.style.left = g.left + col * g.cellW;
                // Rows are flipped so row 0 sits at the bottom and higher Y values appear higher
                // on screen.
                label.style.top = g.top + (rows - 1 - row) * g.cellH;
                label.style.width = g.cellW;
                label.style.height = g.cellH;
                label.style.fontSize = fontSize;
                // Only text of 10 px and up gets a dark drop shadow; smaller text gets an empty
                // TextShadow.
                label.style.textShadow = fontSize >= 10 ? new TextShadow
                {
                    offset = new Vector2(1f, 1f),
                    blurRadius = 1f,
                    color = new Color(0.094f, 0.094f, 0.086f, 0.8f)
                } : new TextShadow();
            }
        }
    }

    /// <summary>
    /// Sets text and places X ticks, Y ticks and both titles. Ticks thin out by powers of two until
    /// they fit, so crowded axes show every 2nd, 4th, ... value.
    /// </summary>
    private void LayoutAxisLabels()
    {
        if (xTickLabels == null || yTickLabels == null) return;
        GridGeometry g = ComputeGeometry();
        if (!g.valid) return;

        // Widest X tick text decides how many ticks fit side by side.
        int maxChars = 2;
        for (int c = 0; c < cols; c++)
            maxChars = Mathf.Max(maxChars, FormatAxisValue(XQuantity, xAxisValues[c]).Length);
        // Estimated pixel width of the widest tick at the fixed 9 px font. xStep doubles until
        // that many cells span the text plus 6 px. Example: 4 characters give 22.3 px; with cellW
        // 10, xStep goes 1, 2, 4, because 40 ≥ 28.3.
        float byWidthX = maxChars * 9f * 0.62f;
        int xStep = 1;
        while (g.cellW * xStep < byWidthX + 6f && xStep < cols) xStep *= 2;

        // X axis ticks: show every xStep-th one (counted from the last column) so they don't crowd
        for (int col = 0; col < cols; col++)
        {
            Label tick = xTickLabels[col];
            // Counting from the last column keeps the highest value labeled. Example: 16 columns
            // with xStep 4 show columns 15, 11, 7 and 3.
            bool show = (cols - 1 - col) % xStep == 0;
            tick.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) continue;
            tick.text = FormatAxisValue(XQuantity, xAxisValues[col]);
            tick.style.fontSize = 9f;
            float cx = g.left + (col + 0.5f) * g.cellW;
            // Each shown tick is as wide as its stride of hidden neighbors, centered on its own
            // column.
            float w = Mathf.Max(byWidthX + 4f, g.cellW * xStep);
            tick.style.left = cx - w / 2f;
            tick.style.width = w;
            // Ticks sit just under the cell area and the title 15 px lower; both fit in the 30 px
            // bottom band.
            tick.style.top = g.height + 1f;
            tick.style.height = 13f;
        }

        // X axis title — centered under the chart, spanning the grid width
        xTitleLabel.text = XAxisLabel;
        xTitleLabel.style.left = g.left;
        xTitleLabel.style.width = g.width;
        xTitleLabel.style.top = g.height + 15f;
        xTitleLabel.style.height = 13f;

        // Y axis ticks
        int yStep = 1;
        while (g.cellH * yStep < 12f && yStep < rows) yStep *= 2;
        // yStep doubles until every shown tick has at least 12 px of row height; as on X, counting
        // starts from the last row, the top one.
        for (int row = 0; row < rows; row++)
        {
            Label tick = yTickLabels[row];
            bool show = (rows - 1 - row) % yStep == 0;
            tick.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) continue;
            tick.text = FormatAxisValue(YQuantity, yAxisValues[row]);
            tick.style.fontSize = 9f;
            float cy = g.top + (rows - 1 - row) * g.cellH + g.cellH / 2f;
            tick.style.left = 0f;
            // Right-aligned into 39 px, just inside the 44 px left band.
            tick.style.width = 39f;
            tick.style.top = cy - 7f;
            tick.style.height = 14f;
        }

        // Y axis title + units — the axis label may carry "Name (units)"; split
        // it into a stacked two-line title under the Y tick column.
        string yName = YAxisLabel;
        string yUnits = "";
        // Example: "MAP (kPa)" gives the name "MAP" and the units "kPa". With no parenthesis, or
        // one at index 0, the whole text stays the name and the units line is hidden.
        int paren = yName.IndexOf('(');
        if (paren > 0)
        {
            yUnits = yName.Substring(paren).Trim('(', ')', ' ');
            yName = yName.Substring(0, paren).Trim();
        }
        yTitleLabel.text = yName;
        yTitleLabel.style.left = 0f;
        yTitleLabel.style.width = 40f;
        // The Y title shares the bottom band with the X ticks, in the corner below the Y tick
        // column.
        yTitleLabel.style.top = g.height + 1f;
        yTitleLabel.style.height = 13f;
        yUnitsLabel.text = yUnits;
        yUnitsLabel.style.left = 0f;
        yUnitsLabel.style.width = 40f;
        yUnitsLabel.style.top = g.height + 15f;
        yUnitsLabel.style.height = 13f;
        yUnitsLabel.style.display = string.IsNullOrEmpty(yUnits) ? DisplayStyle.None : DisplayStyle.Flex;
    }

    // Axis values are converted to the selected display unit of their quantity.
    // A quantity with display decimals uses them; otherwise whole numbers, with
    // one decimal kept for a genuinely fractional small value.
    private static string FormatAxisValue(UnitQuantity q, float canonical)
    {
        // Example with no display decimals: 2500.0 gives "2500", 0.5 gives "0.5", 3.02 gives "3"
        // (within 0.05 of a whole), and 1250.4 gives "1250" because values of 1000 or more never
        // keep a decimal.
        float d = DisplayUnits.ToDisplay(q, canonical);
        if (q != UnitQuantity.None && DisplayUnits.Decimals(q) > 0)
            return DisplayUnits.FormatNumber(d, DisplayUnits.Decimals(q));
        float r = Mathf.Round(d);
        if (Mathf.Abs(d - r) > 0.05f && Mathf.Abs(d) < 1000f) return d.ToString("F1", CultureInfo.InvariantCulture);
        return r.ToString("F0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a canonical value to the display unit and formats it with DisplayDecimals; cell
    /// text, editor prefill and font sizing all go through it.
    /// </summary>
    private string FormatValue(float value)
    {
        return DisplayUnits.FormatNumber(DisplayUnits.ToDisplay(ValueQuantity, value), DisplayDecimals);
    }

    /// <summary>"Name (units)" axis title normalized to the resolved quantity.</summary>
    private static string AxisLabel(AxisConfig axis, UnitQuantity q, string fallback)
    {
        // No quantity → keep the native label.
        if (q == UnitQuantity.None) return fallback;
        return DisplayUnits.Label(axis.label, q);
    }

    /// <summary>Relabel axes/editor + repaint when the unit selector changes.</summary>
    private void CheckDisplayUnits()
    {
        // Axis labels are rebuilt only for a valid bound table; cell text and layout are always
        // redone, since formatted widths can change with the unit.
        if (unitsRevision == DisplayUnits.Revision) return;
        unitsRevision = DisplayUnits.Revision;
        if (boundTable != null && boundTable.IsValid())
        {
            XAxisLabel = AxisLabel(boundTable.xAxisConfig, XQuantity, boundTable.GetXAxisLabel());
            YAxisLabel = AxisLabel(boundTable.yAxisConfig, YQuantity, boundTable.GetYAxisLabel());
        }
        // Closes without applying: the editor's text was formatted in the previous unit.
        if (isEditing) HideFloatingInput();
        UpdateLabelTexts();
        LayoutLabels();
        LayoutAxisLabels();
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Spreads the default axes evenly between the Min and Max properties. Example: 16 columns over
    /// 0..8000 gives 0, 533.3, 1066.7, ..., 8000.
    /// </summary>
    private void InitializeDefaultAxisValues()
    {
        for (int col = 0; col < cols; col++)
            xAxisValues[col] = Mathf.Lerp(MinRPM, MaxRPM, (float)col / (cols - 1));
        for (int row = 0; row < rows; row++)
            yAxisValues[row] = Mathf.Lerp(MinLoad, MaxLoad, (float)row / (rows - 1));
    }

    /// <summary>
    /// Bind the grid to a LookupTable2D.
    /// Re-allocates cell arrays when the incoming table has a different dimension (e.g. 8x8 base VE).
    /// </summary>
    public void BindTable(LookupTable2D table)
    {
        // An invalid table is rejected with a warning, and the previous binding and data stay as
        // they were.
        if (table == null || !table.IsValid())
        {
            Debug.LogWarning("[ECUGridElement] Cannot bind null or invalid table");
            return;
        }

        boundTable = table;

        // A size change rebuilds arrays and both overlays before anything is copied; the copy
        // loops below index the new arrays by the new cols and rows.
        if (table.Columns != cols || table.Rows != rows)
        {
            cols = table.Columns;
            rows = table.Rows;
            AllocateDataArrays();
            CreateLabelOverlay();
            CreateAxisOverlay();
            // Selection is index-based — stale coordinates from the old
            // dimensions would edit the wrong cells on the new table.
            ClearSelection();
        }

        // Resolve each axis's quantity from its declared units and relabel in display units.
        XQuantity = DisplayUnits.FromAxisTag(table.xAxisConfig.units);
        YQuantity = DisplayUnits.FromAxisTag(table.yAxisConfig.units);
        XAxisLabel = AxisLabel(table.xAxisConfig, XQuantity, table.GetXAxisLabel());
        YAxisLabel = AxisLabel(table.yAxisConfig, YQuantity, table.GetYAxisLabel());
        // Records the revision so the next poll doesn't relabel right after binding.
        unitsRevision = DisplayUnits.Revision;
        // The ranges are only stored; the loops below copy the table's actual breakpoints, which
        // FractionalIndex uses and which need not be evenly spaced.
        MinRPM = table.xAxisConfig.minValue;
        MaxRPM = table.xAxisConfig.maxValue;
        MinLoad = table.yAxisConfig.minValue;
        MaxLoad = table.yAxisConfig.maxValue;

        // Axis values: keep the ECU's actual stops rather than re-interpolating.
        for (int col = 0; col < cols; col++) xAxisValues[col] = table.x[col];
        for (int row = 0; row < rows; row++) yAxisValues[row] = table.y[row];

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                tableData[row * cols + col] = table.GetCell(col, row);
            }
        }

        // Text first, then layout: LayoutLabels sizes the font from formatted text, and the
        // repaint picks up the new heat colors.
        UpdateLabelTexts();
        LayoutLabels();
        LayoutAxisLabels();
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Reformats and recolors every cell label from tableData.
    /// </summary>
    private void UpdateLabelTexts()
    {
        if (cellLabels == null) return;

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                UpdateSingleLabel(col, row);
            }
        }
    }

    /// <summary>
    /// Picks dark or light text from the perceived luminance of the cell's heat color (Rec. 601
    /// weights). Example: ThermalRed gives about 0.44, so the label stays AgedIvory; a near-ivory
    /// cell at about 0.88 gets CarbonChassis text.
    /// </summary>
    private void UpdateSingleLabel(int col, int row)
    {
        if (cellLabels == null) return;

        int index = row * cols + col;
        // Only the flat index is bounds-checked, so col and row are assumed to be within the grid.
        if (index < 0 || index >= cellLabels.Length) return;

        float value = tableData[index];
        Label label = cellLabels[index];
        label.text = FormatValue(value);

        Color c = GetHeatMapColor(value);
        float luminance = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        label.style.color = luminance > 0.5f ? CarbonChassis : AgedIvory;
    }

    /// <summary>
    /// Takes raw axis-unit values; the dot moves at once and is placed again on each relayout.
    /// </summary>
    public void UpdateTracer(float rpm, float load)
    {
        tracerRawX = rpm;
        tracerRawY = load;
        UpdateTracerPosition();
    }

    // Locate `value` on an axis and return a fractional index across the
    // cell range (0 .. count-1): the tracer tracks the table's resolution,
    // not jumping between coarse cell centers. Assumes a monotonic axis.
    private static float FractionalIndex(float[] axis, float value)
    {
        // Example: an axis of 0, 1000, 2000 and a value of 1500 returns 1.5. Values past either
        // end clamp to 0 or count - 1, a zero-width span returns its lower index, and fewer than
        // two stops return 0.
        if (axis == null || axis.Length < 2) return 0f;
        if (value <= axis[0]) return 0f;
        if (value >= axis[axis.Length - 1]) return axis.Length - 1;
        for (int i = 0; i < axis.Length - 1; i++)
        {
            if (value <= axis[i + 1])
            {
                float span = axis[i + 1] - axis[i];
                float t = span > 0f ? (value - axis[i]) / span : 0f;
                return i + t;
            }
        }
        return axis.Length - 1;
    }

    /// <summary>
    /// Centers the 8 px dot (hence the 4 px offset) on the fractional cell position, with Y flipped
    /// like the cells. Example: normCol 1.5, cellW 40 and left 44 give a left of 44 + 80 - 4 = 120.
    /// </summary>
    private void UpdateTracerPosition()
    {
        if (tracerDot == null) return;
        GridGeometry g = ComputeGeometry();
        if (!g.valid) return;

        float normCol = FractionalIndex(xAxisValues, tracerRawX);
        float normRow = FractionalIndex(yAxisValues, tracerRawY);

        float lx = g.left + (normCol + 0.5f) * g.cellW - 4f;
        float ly = g.top + (rows - 1 - normRow) * g.cellH + g.cellH / 2f - 4f;
        tracerDot.style.left = lx;
        tracerDot.style.top = ly;
        tracerDot.style.display = tracerVisible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// The flag is stored, so later repositioning keeps the chosen visibility.
    /// </summary>
    public void SetTracerVisible(bool visible)
    {
        tracerVisible = visible;
        if (tracerDot != null) tracerDot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Paints back to front: background, heat-colored cells, the selection fill and border, the
    /// grid lines, then a 2 px outer frame.
    /// </summary>
    private void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        Painter2D painter = mgc.painter2D;
        GridGeometry g = ComputeGeometry();
        if (!g.valid) return;

        painter.fillColor = CarbonChassis;
        FillRect(painter, g.left, g.top, g.width, g.height);

        // Cell fills (heat map), inset by 1px. Cells recently written flash
        // toward Bright Ivory, decaying over FLASH_DURATION.
        float now = Time.realtimeSinceStartup;
        // Set when any cell is still inside its flash window; it decides whether the repaint timer
        // keeps running.
        bool anyFlashing = false;
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < cols; col++)
            {
                int index = row * cols + col;
                Color fill = GetHeatMapColor(tableData[index]);
                float age = now - flashTimes[index];
                // A flash time of 0 means the cell was never written. The tint starts at 45 %
                // toward BrightIvory and shrinks linearly; at 0.3 s of age w is 0.5, so the blend
                // is 0.225.
                if (flashTimes[index] > 0f && age < FLASH_DURATION)
                {
                    float w = 1f - age / FLASH_DURATION; // linear decay to rest
                    fill = Color.Lerp(fill, BrightIvory, 0.45f * w);
                    anyFlashing = true;
                }
                float x = g.left + col * g.cellW;
                float y = g.top + (rows - 1 - row) * g.cellH;
                painter.fillColor = fill;
                // The 1 px inset on each side leaves the grid line over a dark gap between fills.
                FillRect(painter, x + 1f, y + 1f, g.cellW - 2f, g.cellH - 2f);
            }
        }
        // MarkCellChanged resumes the timer on the next write.
        if (!anyFlashing && flashUpdater != null) flashUpdater.Pause();

        // Selection overlay — Bright Ivory fill at low alpha + hard 2px
        // Bright Ivory border.
        if (HasSelection)
        {
            // The top edge comes from the higher row sr1, because rows are drawn flipped.
            GetSelectionRect(out int sc0, out int sr0, out int sc1, out int sr1);
            float sx = g.left + sc0 * g.cellW;
            float sy = g.top + (rows - 1 - sr1) * g.cellH;
            float sw = (sc1 - sc0 + 1) * g.cellW;
            float sh = (sr1 - sr0 + 1) * g.cellH;
            painter.fillColor = new Color(BrightIvory.r, BrightIvory.g, BrightIvory.b, 0.1f);
            FillRect(painter, sx, sy, sw, sh);
            painter.strokeColor = BrightIvory;
            painter.lineWidth = 2f;
            StrokeRect(painter, sx, sy, sw, sh);
        }

        // Cell borders at CELL_BORDER width, then a 2px outer frame
        painter.strokeColor = TungstenGrey;
        painter.lineWidth = CELL_BORDER;
        // cols + 1 vertical and rows + 1 horizontal lines, stroked after the fills and the
        // selection so borders stay visible.
        for (int col = 0; col <= cols; col++)
        {
            float x = g.left + col * g.cellW;
            painter.BeginPath();
            painter.MoveTo(new Vector2(x, g.top));
            painter.LineTo(new Vector2(x, g.top + g.height));
            painter.Stroke();
        }
        for (int row = 0; row <= rows; row++)
        {
            float y = g.top + row * g.cellH;
            painter.BeginPath();
            painter.MoveTo(new Vector2(g.left, y));
            painter.LineTo(new Vector2(g.left + g.width, y));
            painter.Stroke();
        }

        // The outer frame is drawn last and is thicker than the interior lines.
        painter.strokeColor = MutedGrey;
        painter.lineWidth = 2f;
        StrokeRect(painter, g.left, g.top, g.width, g.height);
    }

    /// <summary>
    /// Closed four-point path filled with the painter's current fillColor; StrokeRect below
    /// outlines the same path.
    /// </summary>
    private static void FillRect(Painter2D painter, float x, float y, float w, float h)
    {
        painter.BeginPath();
        painter.MoveTo(new Vector2(x, y));
        painter.LineTo(new Vector2(x + w, y));
        painter.LineTo(new Vector2(x + w, y + h));
        painter.LineTo(new Vector2(x, y + h));
        painter.ClosePath();
        painter.Fill();
    }

    private static void StrokeRect(Painter2D painter, float x, float y, float w, float h)
    {
        painter.BeginPath();
        painter.MoveTo(new Vector2(x, y));
        painter.LineTo(new Vector2(x + w, y));
        painter.LineTo(new Vector2(x + w, y + h));
        painter.LineTo(new Vector2(x, y + h));
        painter.ClosePath();
        painter.Stroke();
    }

    /// <summary>
    /// Maps the value to 0..100, and because InverseLerp clamps, out-of-range values pin to the
    /// ends. Bands: 0–30 from a darkened blue to IntakeBlue, 30–60 blue to ivory, 60–85 ivory to
    /// amber, 85–100 amber to red. Example: range 0..100 and value 72 give (72 - 60) / 25 = 0.48
    /// between ivory and amber.
    /// </summary>
    private Color GetHeatMapColor(float value)
    {
        float t = Mathf.InverseLerp(MinValue, MaxValue, value) * 100f;

        if (t <= AXIS_BAND_BOTTOM)
        {
            float k = t / AXIS_BAND_BOTTOM;
            return Color.Lerp(Color.Lerp(CarbonChassis, IntakeBlue, 0.3f), IntakeBlue, k);
        }
        if (t <= 60f)
        {
            return Color.Lerp(IntakeBlue, AgedIvory, (t - AXIS_BAND_BOTTOM) / AXIS_BAND_BOTTOM);
        }
        if (t <= 85f)
        {
            return Color.Lerp(AgedIvory, PhosphorAmber, (t - 60f) / 25f);
        }
        return Color.Lerp(PhosphorAmber, ThermalRed, (t - 85f) / 15f);
    }

    /// <summary>
    /// Stamps the cell's flash start and runs a repaint every 33 ms, creating the timer once and
    /// resuming it after the painter has paused it.
    /// </summary>
    private void MarkCellChanged(int col, int row)
    {
        int index = row * cols + col;
        if (index < 0 || index >= flashTimes.Length) return;
        flashTimes[index] = Time.realtimeSinceStartup;
        if (flashUpdater == null)
            flashUpdater = schedule.Execute(MarkDirtyRepaint).Every(33);
        flashUpdater.Resume();
    }

    // ── Selection (click-to-select) ──────────────────────────────────────

    public bool HasSelection => anchorCol >= 0 && anchorRow >= 0;
    /// <summary>
    /// True when the anchor and extent are different cells, even if they differ only by row or only
    /// by column.
    /// </summary>
    public bool HasMultiSelection => HasSelection && (anchorCol != extentCol || anchorRow != extentRow);

    /// <summary>
    /// Returns the anchor, or (-1, -1) with no selection.
    /// </summary>
    public (int col, int row) GetSelectedCell() => (anchorCol, anchorRow);

    /// <summary>
    /// Normalizes the two corners into inclusive min/max ranges; all -1 and false with no
    /// selection.
    /// </summary>
    public bool GetSelectionRect(out int c0, out int r0, out int c1, out int r1)
    {
        if (!HasSelection) { c0 = r0 = c1 = r1 = -1; return false; }
        c0 = Mathf.Min(anchorCol, extentCol); c1 = Mathf.Max(anchorCol, extentCol);
        r0 = Mathf.Min(anchorRow, extentRow); r1 = Mathf.Max(anchorRow, extentRow);
        return true;
    }

    /// <summary>
    /// An out-of-range cell clears the selection instead of being clamped.
    /// </summary>
    public void SelectCell(int col, int row)
    {
        if (col < 0 || col >= cols || row < 0 || row >= rows) { ClearSelection(); return; }
        anchorCol = extentCol = col;
        anchorRow = extentRow = row;
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Spans the whole grid with the anchor at the bottom-left cell.
    /// </summary>
    public void SelectAll()
    {
        anchorCol = 0; anchorRow = 0; extentCol = cols - 1; extentRow = rows - 1;
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Closes an open editor without applying its text.
    /// </summary>
    private void ClearSelection()
    {
        if (isEditing) HideFloatingInput();
        anchorCol = anchorRow = extentCol = extentRow = -1;
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Maps a local mouse position to a cell. Points in the axis bands or past the grid miss. Y is
    /// flipped, so the top pixel row maps to row rows - 1, and the clamps absorb float rounding at
    /// the far edges.
    /// </summary>
    private bool TryHitCell(Vector2 localPos, out int col, out int row)
    {
        col = row = -1;
        GridGeometry g = ComputeGeometry();
        if (!g.valid) return false;
        float lx = localPos.x - g.left;
        float ly = localPos.y - g.top;
        if (lx < 0 || lx >= g.width || ly < 0 || ly >= g.height) return false;
        col = Mathf.Clamp(Mathf.FloorToInt(lx / g.cellW), 0, cols - 1);
        row = Mathf.Clamp(rows - 1 - Mathf.FloorToInt(ly / g.cellH), 0, rows - 1);
        return true;
    }

    /// <summary>
    /// Takes focus on a left click so key handling works. A miss clears the selection. Shift
    /// extends the existing selection, and any other click starts a new selection and a drag.
    /// </summary>
    private void OnMouseDown(MouseDownEvent evt)
    {
        if (evt.button != (int)MouseButton.LeftMouse) return;
        Focus();
        if (!TryHitCell(evt.localMousePosition, out int col, out int row))
        {
            ClearSelection();
            return;
        }
        // A double-click opens the editor only on the cell that is already the single selection;
        // the first click of the pair selected it through the last branch.
        bool doubleClick = evt.clickCount >= 2;
        bool sameAsSelected = col == anchorCol && row == anchorRow && !HasMultiSelection;
        if (doubleClick && sameAsSelected)
        {
            EnterEditMode();
        }
        else if (evt.shiftKey && HasSelection)
        {
            // An open editor is committed before the selection changes, so its value lands on the
            // cells it was opened for.
            if (isEditing) ApplyFloatingInput();
            extentCol = col; extentRow = row;
            MarkDirtyRepaint();
        }
        else
        {
            if (isEditing) ApplyFloatingInput();
            anchorCol = extentCol = col; anchorRow = extentRow = row;
            isDragSelecting = true;
            // Capture keeps move and up events coming while the pointer is outside the element
            // during a drag.
            MouseCaptureController.CaptureMouse(this);
            MarkDirtyRepaint();
        }
        evt.StopPropagation();
    }

    /// <summary>
    /// Positions outside the cell area are ignored, so the extent stays on the last cell hit.
    /// </summary>
    private void OnMouseMove(MouseMoveEvent evt)
    {
        if (!isDragSelecting) return;
        if (TryHitCell(evt.localMousePosition, out int col, out int row))
        {
            if (col != extentCol || row != extentRow)
            {
                extentCol = col; extentRow = row;
                MarkDirtyRepaint();
            }
        }
        evt.StopPropagation();
    }

    /// <summary>
    /// Only a left-button release that ends a drag is handled.
    /// </summary>
    private void OnMouseUp(MouseUpEvent evt)
    {
        if (evt.button != (int)MouseButton.LeftMouse || !isDragSelecting) return;
        isDragSelecting = false;
        if (MouseCaptureController.HasMouseCapture(this))
            MouseCaptureController.ReleaseMouse(this);
        evt.StopPropagation();
    }

    // Arrow keys belong to the selection while one exists. Spatial UI
    // navigation (the panel's FocusController) would otherwise steal the
    // event the moment the user clicks a cell and presses an arrow key.
    private void OnNavigationMove(NavigationMoveEvent evt)
    {
        if (HasSelection && !isEditing)
        {
            evt.StopImmediatePropagation();
            panel?.focusController?.IgnoreEvent(evt);
        }
    }

    /// <summary>
    /// While editing, only Escape is taken, to cancel the edit; other keys go on to the TextField.
    /// Without a selection only Ctrl/Cmd+A is acted on.
    /// </summary>
    private void OnKeyDown(KeyDownEvent evt)
    {
        if (isEditing)
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                HideFloatingInput();
                evt.StopImmediatePropagation();
            }
            return;
        }

        // Ctrl+A / Cmd+A — extend selection to entire grid.
        if (evt.keyCode == KeyCode.A && (evt.ctrlKey || evt.commandKey))
        {
            SelectAll();
            evt.StopImmediatePropagation();
            panel?.focusController?.IgnoreEvent(evt);
            return;
        }

        if (!HasSelection) return;

        bool handled = false;
        float now = Time.realtimeSinceStartup;
        bool shift = evt.shiftKey;
        // Step for the +/- keys only; PageUp/PageDown choose their own step with Ctrl.
        float step = shift ? ValueStepLarge : ValueStep;

        switch (evt.keyCode)
        {
            // Up raises the row index, because row 0 is drawn at the bottom.
            case KeyCode.UpArrow:    NavigateSelection(0, 1, shift); handled = true; break;
            case KeyCode.DownArrow:  NavigateSelection(0, -1, shift); handled = true; break;
            case KeyCode.LeftArrow:  NavigateSelection(-1, 0, shift); handled = true; break;
            case KeyCode.RightArrow: NavigateSelection(1, 0, shift); handled = true; break;
            // '+'/'-' nudge by ValueStep, Shift for ValueStepLarge.
            case KeyCode.KeypadPlus:
            case KeyCode.Plus:
                handled = true;
                // A key counts as handled even when the cooldown drops it, so held keys don't leak
                // to other elements.
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakSelection(step);
                    lastTweakTime = now;
                }
                break;
            case KeyCode.KeypadMinus:
            case KeyCode.Minus:
                handled = true;
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakSelection(-step);
                    lastTweakTime = now;
                }
                break;
            // PageUp/PageDown nudge by ValueStep, Ctrl for ValueStepLarge.
            case KeyCode.PageUp:
                handled = true;
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakSelection(evt.ctrlKey ? ValueStepLarge : ValueStep);
                    lastTweakTime = now;
                }
                break;
            case KeyCode.PageDown:
                handled = true;
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakSelection(-(evt.ctrlKey ? ValueStepLarge : ValueStep));
                    lastTweakTime = now;
                }
                break;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                EnterEditMode();
                handled = true;
                break;
            // Escape works in two stages: it first collapses a multi-selection onto the anchor,
            // then clears the single cell.
            case KeyCode.Escape:
                if (HasMultiSelection)
                {
                    extentCol = anchorCol; extentRow = anchorRow;
                    MarkDirtyRepaint();
                }
                else
                {
                    ClearSelection();
                }
                handled = true;
                break;
        }

        // Also told to the focus controller so the key doesn't trigger focus navigation.
        if (handled)
        {
            evt.StopImmediatePropagation();
            panel?.focusController?.IgnoreEvent(evt);
        }
    }

    /// <summary>
    /// When focus leaves the grid for anything other than the editor or its overlay, an open edit
    /// is committed.
    /// </summary>
    private void OnFocusOut(FocusOutEvent evt)
    {
        if (isEditing && floatingInput != null)
        {
            VisualElement newTarget = evt.relatedTarget as VisualElement;
            if (newTarget != floatingInput && !inputOverlay.Contains(newTarget))
            {
                ApplyFloatingInput();
            }
        }
    }

    /// <summary>
    /// With extend, only the extent moves; otherwise both corners move together, which collapses a
    /// multi-selection onto the cell next to the anchor. With no selection it starts on the middle
    /// cell (8, 8 on 16x16) without applying the delta. Refocusing returns keys to the grid after
    /// an editor commit.
    /// </summary>
    private void NavigateSelection(int deltaCol, int deltaRow, bool extend)
    {
        if (!HasSelection)
        {
            anchorCol = extentCol = cols / 2; anchorRow = extentRow = rows / 2;
        }
        else if (extend)
        {
            extentCol = Mathf.Clamp(extentCol + deltaCol, 0, cols - 1);
            extentRow = Mathf.Clamp(extentRow + deltaRow, 0, rows - 1);
        }
        else
        {
            anchorCol = Mathf.Clamp(anchorCol + deltaCol, 0, cols - 1);
            anchorRow = Mathf.Clamp(anchorRow + deltaRow, 0, rows - 1);
            extentCol = anchorCol; extentRow = anchorRow;
        }
        MarkDirtyRepaint();
        if (panel?.focusController?.focusedElement != this) Focus();
    }

    /// <summary>
    /// Clamp, snap, store locally, write the bound table, relabel, flash, then notify, so listeners
    /// see the final stored value.
    /// </summary>
    private void WriteCell(int col, int row, float value)
    {
        // Example with no quantity, range 0..100 and 0 decimals: 103.6 clamps to 100, and 47.6
        // becomes 48.
        value = SnapToDisplayResolution(Mathf.Clamp(value, MinValue, MaxValue));
        tableData[row * cols + col] = value;
        boundTable?.SetCell(col, row, value);
        UpdateSingleLabel(col, row);
        MarkCellChanged(col, row);
        OnCellChanged?.Invoke(col, row, value);
    }

    // Cell values snap to their resolved display resolution so a nudge
    // advances one displayed step instead of a sub-resolution drift nobody
    // can read. No quantity -> ValueDecimals.
    private float SnapToDisplayResolution(float value)
    {
        // With a quantity, the value is rounded in the display unit and converted back, so the
        // stored canonical value matches what is shown.
        if (ValueQuantity != UnitQuantity.None)
        {
            float dispVal = (float)Math.Round(
                DisplayUnits.ToDisplay(ValueQuantity, value), DisplayDecimals, MidpointRounding.AwayFromZero);
            return DisplayUnits.FromDisplay(ValueQuantity, dispVal);
        }
        // Math.Round rejects negative digit counts, so a negative ValueDecimals leaves the value
        // unrounded.
        if (ValueDecimals >= 0) value = (float)Math.Round(value, ValueDecimals);
        return value;
    }

    /// <summary>
    /// Applies to each selected cell. With a quantity, the sign and magnitude go to
    /// DisplayUnits.Nudge; otherwise delta is added in canonical units. Each write clamps and
    /// snaps, so +1 on 99.7 with range 0..100 gives 100.
    /// </summary>
    public void TweakSelection(float delta)
    {
        if (!GetSelectionRect(out int c0, out int r0, out int c1, out int r1)) return;
        int dir = delta > 0 ? 1 : (delta < 0 ? -1 : 0);
        float step = Mathf.Abs(delta);
        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                float val = tableData[r * cols + c];
                WriteCell(c, r, ValueQuantity != UnitQuantity.None
                    ? DisplayUnits.Nudge(ValueQuantity, val, dir, step)
                    : val + delta);
            }
        }
        MarkDirtyRepaint();
    }

    // ── Cell editor contract ────────────────────────────────────────────

    /// <summary>
    /// The single text->canonical conversion for a grid cell commit — delegates
    /// to DisplayUnits.TryParse for the value quantity.
    /// </summary>
    public bool TryParseValue(string text, out float canonical)
    {
        return DisplayUnits.TryParse(ValueQuantity, text, out canonical);
    }

    // ── Display formatting of cells and axis values ─────────────────────

    public string FormatCellValue(int col, int row) => FormatValue(GetCellValue(col, row));
    public string FormatXAxisValue(int col) => FormatAxisValue(XQuantity, GetXAxisValue(col));
    public string FormatYAxisValue(int row) => FormatAxisValue(YQuantity, GetYAxisValue(row));

    /// <summary>Assign a canonical value to every selected cell (table op).</summary>
    public void SetSelection(float value)
    {
        // Writes through WriteCell, so each cell is clamped, snapped, flashed and reported on its
        // own.
        if (!GetSelectionRect(out int c0, out int r0, out int c1, out int r1)) return;
        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                WriteCell(c, r, value);
        MarkDirtyRepaint();
    }

    /// <summary>Run a block op over the selection and sync any changed cells.</summary>
    public void ApplyBlockOp(Action<LookupTable2D, int, int, int, int> op)
    {
        // Needs a bound table, unlike the other edit paths. The op changes the table directly; the
        // same rectangle is then clamped and rounded, and only cells that differ from the local
        // copy are synced, flashed and reported.
        if (boundTable == null || op == null) return;
        if (!GetSelectionRect(out int c0, out int r0, out int c1, out int r1)) return;
        op(boundTable, c0, r0, c1, r1);
        // Centralized canonical-bounds clamp + resolution snap.
        ECUTableOps.ClampAndRound(boundTable, c0, r0, c1, r1, MinValue, MaxValue, ValueDecimals);
        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                float val = boundTable.GetCell(c, r);
                // Cells the op left unchanged raise no event and don't flash.
                if (!Mathf.Approximately(tableData[r * cols + c], val))
                {
                    tableData[r * cols + c] = val;
                    UpdateSingleLabel(c, r);
                    MarkCellChanged(c, r);
                    OnCellChanged?.Invoke(c, r, val);
                }
            }
        }
        MarkDirtyRepaint();
    }

    // ── Floating editor ─────────────────────────────────────────────────

    private void EnterEditMode()
    {
        // The editor always opens on the anchor cell, even for a multi-selection.
        if (!HasSelection) return;
        isEditing = true;
        ShowFloatingInput(anchorCol, anchorRow);
    }

    /// <summary>
    /// Builds the hidden overlay once: a caption label and a TextField in a row. Enter commits,
    /// Escape cancels, and losing focus outside the overlay commits.
    /// </summary>
    private void CreateFloatingInput()
    {
        inputOverlay = new VisualElement();
        inputOverlay.name = "input-overlay";
        inputOverlay.style.position = Position.Absolute;
        inputOverlay.style.display = DisplayStyle.None;
        inputOverlay.style.backgroundColor = new Color(0.149f, 0.145f, 0.137f, 0.95f);
        inputOverlay.style.borderTopWidth = 1f;
        inputOverlay.style.borderBottomWidth = 1f;
        inputOverlay.style.borderLeftWidth = 1f;
        inputOverlay.style.borderRightWidth = 1f;
        inputOverlay.style.borderTopColor = TungstenGrey;
        inputOverlay.style.borderBottomColor = TungstenGrey;
        inputOverlay.style.borderLeftColor = TungstenGrey;
        inputOverlay.style.borderRightColor = TungstenGrey;
        inputOverlay.style.paddingTop = 4f;
        inputOverlay.style.paddingBottom = 4f;
        inputOverlay.style.paddingLeft = 8f;
        inputOverlay.style.paddingRight = 8f;

        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;

        // ShowFloatingInput looks this label up by the name "cell-label".
        Label cellLabel = new Label();
        cellLabel.name = "cell-label";
        cellLabel.style.color = LabelGrey;
        cellLabel.style.fontSize = 11f;
        cellLabel.style.marginRight = 8f;
        row.Add(cellLabel);

        floatingInput = new TextField();
        floatingInput.name = "cell-input";
        floatingInput.style.width = 60f;
        floatingInput.style.fontSize = 12f;
        row.Add(floatingInput);

        floatingInput.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                evt.StopImmediatePropagation();
                // Read before the commit: after a single-cell edit Enter moves one row down
                // (toward row 0), while a multi-selection stays in place.
                bool movedEnter = !HasMultiSelection;
                ApplyFloatingInput();
                if (movedEnter && HasSelection)
                {
                    NavigateSelection(0, -1, false);
                }
            }
            else if (evt.keyCode == KeyCode.Escape)
            {
                evt.StopImmediatePropagation();
                HideFloatingInput();
            }
        }, TrickleDown.TrickleDown);

        // isApplyingValue stops this handler from committing again while ApplyFloatingInput moves
        // focus during a commit.
        floatingInput.RegisterCallback<FocusOutEvent>(evt =>
        {
            VisualElement next = evt.relatedTarget as VisualElement;
            if (!isApplyingValue && isEditing && !inputOverlay.Contains(next))
            {
                // Keeps HideFloatingInput from pulling focus back to the grid while focus is
                // already moving elsewhere.
                isEditorLosingFocus = true;
                ApplyFloatingInput();
                isEditorLosingFocus = false;
            }
        });

        inputOverlay.Add(row);
        Add(inputOverlay);
    }

    /// <summary>
    /// Places the overlay 34 px above the cell, or just below it when that would go past the top,
    /// then keeps it inside the element assuming about 150x32 px for the overlay.
    /// </summary>
    private void ShowFloatingInput(int col, int row)
    {
        if (inputOverlay == null || floatingInput == null) return;

        GridGeometry g = ComputeGeometry();
        if (!g.valid) return;

        float cellX = g.left + col * g.cellW;
        float cellY = g.top + (rows - 1 - row) * g.cellH - 34f;

        if (cellY < 0) cellY = g.top + (rows - 1 - row) * g.cellH + g.cellH + 2f;

        cellX = Mathf.Clamp(cellX, 0f, Mathf.Max(0f, resolvedStyle.width - 150f));
        cellY = Mathf.Clamp(cellY, 0f, Mathf.Max(0f, resolvedStyle.height - 32f));

        inputOverlay.style.left = cellX;
        inputOverlay.style.top = cellY;
        inputOverlay.style.display = DisplayStyle.Flex;

        Label label = inputOverlay.Q<Label>("cell-label");
        if (label != null)
        {
            // A multi-selection shows its cell count, a single cell its axis coordinates in
            // display units.
            if (HasMultiSelection && GetSelectionRect(out int c0, out int r0, out int c1, out int r1))
            {
                int count = (c1 - c0 + 1) * (r1 - r0 + 1);
                label.text = $"{count} cells";
            }
            else
            {
                label.text = $"[{FormatAxisValue(XQuantity, xAxisValues[col])}, {FormatAxisValue(YQuantity, yAxisValues[row])}]";
            }
        }

        // Prefill the anchor cell's value; for a multi-selection, committing it
        // unchanged fills the selection with this value.
        float current = tableData[row * cols + col];
        // The prefill text is kept so ApplyFloatingInput can spot an unchanged commit and use
        // editPrefillValue instead of parsing the rounded text.
        floatingInput.value = FormatValue(current);
        editPrefillText = floatingInput.value;
        editPrefillValue = current;
        floatingInput.Focus();
        // Selecting all the text lets typing replace the prefill at once.
        floatingInput.SelectAll();
    }

    /// <summary>
    /// Hides the overlay and ends edit mode without applying, then returns focus to the grid unless
    /// focus is already leaving the editor.
    /// </summary>
    private void HideFloatingInput()
    {
        if (inputOverlay != null)
        {
            inputOverlay.style.display = DisplayStyle.None;
        }
        isEditing = false;
        MarkDirtyRepaint();
        if (!isEditorLosingFocus) Focus();
    }

    /// <summary>
    /// Text that doesn't parse is dropped without a message; the editor closes either way.
    /// </summary>
    private void ApplyFloatingInput()
    {
        if (!HasSelection || floatingInput == null)
        {
            HideFloatingInput();
            return;
        }

        // Set before SetSelection and HideFloatingInput, whose focus change fires the editor's
        // FocusOutEvent; the flag keeps that handler from committing a second time.
        isApplyingValue = true;
        // Unchanged text: a single cell is left alone, a multi-selection is
        // filled with the exact prefilled value. Changed text applies to
        // every selected cell.
        if (floatingInput.value == editPrefillText)
        {
            if (HasMultiSelection)
                SetSelection(editPrefillValue);
        }
        else if (TryParseValue(floatingInput.value, out float value))
        {
            SetSelection(value);
        }
        HideFloatingInput();
        isApplyingValue = false;
    }

    public LookupTable2D BoundTable => boundTable;

    /// <summary>
    /// Out-of-range indices return 0 instead of throwing.
    /// </summary>
    public float GetCellValue(int col, int row)
    {
        if (col < 0 || col >= cols || row < 0 || row >= rows) return 0f;
        return tableData[row * cols + col];
    }

    /// <summary>
    /// Updates only the local copy, its label and a repaint: no clamping, snapping, flash,
    /// bound-table write or OnCellChanged.
    /// </summary>
    public void SetCellValue(int col, int row, float value)
    {
        if (col < 0 || col >= cols || row < 0 || row >= rows) return;
        tableData[row * cols + col] = value;
        UpdateSingleLabel(col, row);
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Out-of-range indices return 0; GetYAxisValue below does the same for rows.
    /// </summary>
    public float GetXAxisValue(int col)
    {
        if (col < 0 || col >= cols) return 0f;
        return xAxisValues[col];
    }

    public float GetYAxisValue(int row)
    {
        if (row < 0 || row >= rows) return 0f;
        return yAxisValues[row];
    }
}
