/*
 * Renders an eight-column, two-row table: a header row of temperature breakpoints and a value row
 * of RPM additions, with a dot that marks the current temperature. A left mouse-down anywhere on
 * the grid is hit-tested against the value row; one click selects a cell, and a second click on
 * the same cell within the double-click window swaps its label for a text field. Enter or a click
 * elsewhere commits the field, while Escape or focus moving outside the grid closes it unsaved.
 * Keyboard nudges, text commits and arrow moves all act on the shared selectedIndex and
 * editingIndex. Every value change goes through WriteValue, which clamps, relabels, writes to a
 * curve and raises OnCellChanged.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Custom visual element that renders the Cold Idle Configuration Table as
/// a 2-row grid with interactive cell selection, double-click
/// text editing, keyboard tweaking, and a position-tracking current-value indicator.
/// </summary>
[UxmlElement]
public partial class ColdIdleGridElement : VisualElement
{
    /// <summary>Fires when a cell value is changed (by nudge, keyboard, or text entry).</summary>
    public event Action<int, float> OnCellChanged;

    /// <summary>
    /// Default breakpoints until BindCurve overwrites them. UpdateTrackerPosition searches adjacent
    /// pairs and uses index 7 as the top end, so the values must stay ascending.
    /// </summary>
    private float[] ectBreakpoints = { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f };
    /// <summary>
    /// Parallel to ectBreakpoints by index: rpmValues[i] is the addition shown under breakpoint i.
    /// </summary>
    private float[] rpmValues = { 1150f, 950f, 550f, 250f, 100f, 50f, 0f, 0f };

    // --- Selection & editing state ---
    private int selectedIndex = -1;
    /// <summary>
    /// -1 means no cell is being edited. At most one cell is in edit mode, because entering a new
    /// one cancels the old one.
    /// </summary>
    private int editingIndex = -1;
    /// <summary>
    /// NaN means no reading has been supplied, and UpdateTrackerPosition keeps the dot hidden until
    /// UpdateTracker passes a number.
    /// </summary>
    private float currentECT = float.NaN;
    /// <summary>
    /// Starts far in the past so the very first click's dt exceeds the double-click window and
    /// can't pair with anything.
    /// </summary>
    private float lastClickTime = -99f;
    private int lastClickedCell = -1;
    /// <summary>
    /// Last DisplayUnits.Revision seen by CheckDisplayUnits. Header text is rebuilt only when the
    /// two differ.
    /// </summary>
    private int unitsRevision = -1;

    private const int CELL_COUNT = 8;
    /// <summary>
    /// Size of one keyboard nudge; TweakValue adds or subtracts it from the selected cell.
    /// </summary>
    private const float RPM_STEP = 50f;
    private const float RPM_MIN = 0f;
    /// <summary>
    /// WriteValue clamps every write to RPM_MIN..RPM_MAX, including typed values.
    /// </summary>
    private const float RPM_MAX = 2000f;
    /// <summary>
    /// Seconds, compared against Time.realtimeSinceStartup differences.
    /// </summary>
    private const float DOUBLE_CLICK_WINDOW = 0.4f;
    /// <summary>
    /// Minimum gap between nudges. With key repeats arriving every 0.05 s at 0, 0.05, 0.10 and
    /// 0.15, only the events at 0 and 0.15 change the value.
    /// </summary>
    private const float TWEAK_COOLDOWN = 0.12f;
    private float lastTweakTime;

    private bool isBound;
    /// <summary>
    /// True only while ApplyEditField runs, so the field's FocusOutEvent handler does not cancel
    /// the edit mid-commit.
    /// </summary>
    private bool isApplyingValue;
    private Label[] headerLabels;
    private VisualElement[] valueCells;
    private Label[] valueLabels;
    private TextField[] editFields;
    private VisualElement trackerDot;
    private VisualElement headerRowContainer;
    private VisualElement valueRowElement;
    /// <summary>
    /// Fallback write target, used by WriteToCurve when the live target provider gives nothing
    /// usable.
    /// </summary>
    private Curve1D boundCurve;
    /// <summary>
    /// Called on every write and takes precedence over boundCurve.
    /// </summary>
    private Func<ColdIdleTarget> getLiveTarget;

    public bool IsBound => isBound;

    public ColdIdleGridElement()
    {
        // Makes the grid focusable so it can receive KeyDownEvent after a click calls Focus on it.
        focusable = true;
        style.position = Position.Relative;
        style.flexDirection = FlexDirection.Column;
        style.flexGrow = 1;

        headerLabels = new Label[CELL_COUNT];
        valueCells = new VisualElement[CELL_COUNT];
        valueLabels = new Label[CELL_COUNT];
        editFields = new TextField[CELL_COUNT];

        BuildLayout();

        // Polls every 250 ms; CheckDisplayUnits returns at once unless the revision changed.
        schedule.Execute(CheckDisplayUnits).Every(250);

        // Registered for the trickle-down phase so the grid sees keys before its children.
        // OnKeyDown steps aside while a cell is being edited.
        RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        // Swallows navigation moves while a cell is selected or edited, so arrow keys do not shift
        // focus away from the grid.
        RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);
        RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
    }

    /// <summary>Re-render breakpoint headers when user display units change while visible.</summary>
    void CheckDisplayUnits()
    {
        if (unitsRevision == DisplayUnits.Revision) return;
        unitsRevision = DisplayUnits.Revision;
        RefreshEctHeader();
    }

    void RefreshEctHeader()
    {
        // ectAxisLabel is assigned in BuildLayout, so this check covers calls made before the
        // layout exists.
        if (ectAxisLabel != null) ectAxisLabel.text = DisplayUnits.Symbol(UnitQuantity.Temperature);
        for (int i = 0; i < CELL_COUNT; i++)
        {
            if (headerLabels[i] != null)
                headerLabels[i].text = DisplayUnits.Format(UnitQuantity.Temperature, ectBreakpoints[i], UnitFormat.NoSymbol);
        }
    }

    /// <summary>
    /// Called once from the constructor, after the label and cell arrays are allocated, because it
    /// fills them by index.
    /// </summary>
    void BuildLayout()
    {
        // --- Header row ---
        headerRowContainer = new VisualElement();
        headerRowContainer.style.flexDirection = FlexDirection.Column;

        var headerRow = new VisualElement();
        headerRow.style.flexDirection = FlexDirection.Row;
        headerRow.AddToClassList("cit-row");
        headerRow.AddToClassList("cit-header-row");

        var ectLabel = new Label(DisplayUnits.Symbol(UnitQuantity.Temperature));
        // Kept so RefreshEctHeader can update the unit symbol later.
        ectAxisLabel = ectLabel;
        ectLabel.AddToClassList("cit-axis-label");
        // Labels ignore picking so clicks reach the grid's own MouseDownEvent handler, which finds
        // the cell by coordinates.
        ectLabel.pickingMode = PickingMode.Ignore;
        headerRow.Add(ectLabel);

        for (int i = 0; i < CELL_COUNT; i++)
        {
            var lbl = new Label(DisplayUnits.Format(UnitQuantity.Temperature, ectBreakpoints[i], UnitFormat.NoSymbol));
            lbl.AddToClassList("cit-cell");
            lbl.AddToClassList("cit-header");
            lbl.pickingMode = PickingMode.Ignore;
            headerLabels[i] = lbl;
            headerRow.Add(lbl);
        }
        headerRowContainer.Add(headerRow);
        Add(headerRowContainer);

        // --- Value row ---
        valueRowElement = new VisualElement();
        valueRowElement.style.flexDirection = FlexDirection.Row;
        valueRowElement.AddToClassList("cit-row");

        var rpmLabel = new Label("+RPM");
        rpmLabel.AddToClassList("cit-axis-label");
        rpmLabel.pickingMode = PickingMode.Ignore;
        valueRowElement.Add(rpmLabel);

        for (int i = 0; i < CELL_COUNT; i++)
        {
            var valueCell = new VisualElement();
            valueCell.style.position = Position.Relative;
            valueCell.AddToClassList("cit-cell");
            valueCell.AddToClassList("cit-value-cell");
            valueCell.focusable = false;

            // A for loop shares one variable across iterations, so this per-iteration copy keeps
            // each lambda bound to its own column.
            int capturedI = i;

            // Rounded and prefixed, so 1150 displays as "+1150".
            var valLabel = new Label("+" + Mathf.RoundToInt(rpmValues[i]).ToString());
            valLabel.AddToClassList("cit-value-label");
            valLabel.pickingMode = PickingMode.Ignore;
            valueLabels[i] = valLabel;
            valueCell.Add(valLabel);

            // Text field overlay — always present; swap visibility between
            // read-only label and editable field via inline style.display.
            var tf = new TextField();
            tf.AddToClassList("cit-edit-field");
            tf.style.display = DisplayStyle.None;

            // Enter commits and Escape cancels. Stopping propagation keeps the key from travelling
            // any further once the field has handled it.
            tf.RegisterCallback<KeyDownEvent>((evt) =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    evt.StopImmediatePropagation();
                    ApplyEditField(capturedI);
                }
                else if (evt.keyCode == KeyCode.Escape)
                {
                    evt.StopImmediatePropagation();
                    CancelEdit(capturedI);
                    // Returns focus to the grid so keyboard nudges and arrows keep working on the
                    // selection after Escape.
                    this.Focus();
                }
            }, TrickleDown.TrickleDown);

            // While ApplyEditField runs, focus moves away from the field; the flag stops this
            // handler from cancelling halfway through the commit. Focus moving to the grid itself
            // is a click on it, which commits the edit in OnGridMouseDown.
            tf.RegisterCallback<FocusOutEvent>((evt) =>
            {
                if (!isApplyingValue && editingIndex == capturedI && evt.relatedTarget != this)
                    CancelEdit(capturedI);
            });

            editFields[i] = tf;
            valueCell.Add(tf);

            valueCells[i] = valueCell;
            valueRowElement.Add(valueCell);
        }

        Add(valueRowElement);

        // --- Interactions ---
        RegisterCallback<MouseDownEvent>(OnGridMouseDown);

        // The tracker's position depends on cell layout, so a size change of the first cell
        // repositions it.
        valueCells[0].RegisterCallback<GeometryChangedEvent>((_) => UpdateTrackerPosition());

        // --- Tracker dot ---
        trackerDot = new VisualElement();
        trackerDot.style.position = Position.Absolute;
        trackerDot.style.width = 10;
        trackerDot.style.height = 10;
        trackerDot.style.borderTopLeftRadius = 5;
        trackerDot.style.borderTopRightRadius = 5;
        trackerDot.style.borderBottomLeftRadius = 5;
        trackerDot.style.borderBottomRightRadius = 5;
        trackerDot.style.backgroundColor = new Color(0.839f, 0.271f, 0.255f, 1f);
        trackerDot.pickingMode = PickingMode.Ignore;
        // Hidden until a reading and a valid layout exist.
        trackerDot.style.display = DisplayStyle.None;
        // Added last so it draws above both rows. Its absolute position is relative to the grid,
        // which is set to relative positioning.
        Add(trackerDot);
    }

    private Label ectAxisLabel;

    // =========================================================================
    //  Grid-level mouse handling: cell hit-test, single / double click
    // =========================================================================

    void OnGridMouseDown(MouseDownEvent evt)
    {
        // Only the left button selects or edits; other buttons are ignored entirely.
        if (evt.button != 0) return;

        // localMousePosition is in the grid's own coordinates, the same space as
        // valueRowElement.layout.
        int hit = HitTestCell(evt.localMousePosition);
        float now = Time.realtimeSinceStartup;
        float dt = now - lastClickTime;
        // If cell 3 is clicked at 1.00 s and again at 1.30 s, dt is 0.30, which is at most 0.4, so
        // it counts as a double click. A miss gives hit -1 and never counts.
        bool isDoubleClick = (hit >= 0 && hit == lastClickedCell && dt <= DOUBLE_CLICK_WINDOW);

        Debug.Log($"[CIT-CLICK] localPos=({evt.localMousePosition.x:F1},{evt.localMousePosition.y:F1}) " +
                  $"hit={hit} lastHit={lastClickedCell} dt={dt:F2}s isDouble={isDoubleClick} " +
                  $"clickCountFromUnity={evt.clickCount}");

        // Recorded even for misses, so a click on empty space followed by a click on a cell can't
        // pair into a double click.
        lastClickTime = now;
        lastClickedCell = hit;

        if (hit < 0)
        {
            // A click outside the cells commits any open edit before clearing the selection.
            // Committing first matters because ClearSelection on its own would discard the edit.
            if (editingIndex >= 0)
                ApplyEditField(editingIndex);
            ClearSelection();
            return;
        }

        // Focus is taken so later KeyDownEvents reach OnKeyDown.
        this.Focus();

        if (isDoubleClick)
        {
            EnterEditMode(hit);
        }
        else
        {
            // Clicking a different cell commits the open edit first; clicking the cell already
            // being edited leaves its field open.
            if (editingIndex >= 0 && editingIndex != hit)
                ApplyEditField(editingIndex);
            SetSelection(hit);
        }

        evt.StopPropagation();
    }

    int HitTestCell(Vector2 localPos)
    {
        if (valueRowElement == null || valueCells == null) return -1;

        // The row's rect is in grid space while cell rects are relative to the row. With row xMin
        // 20 and a click at x 95, relX is 75, and 75 is what gets tested against each cell rect.
        Rect rr = valueRowElement.layout;
        // Before the first layout pass, widths are zero and no click can hit a cell.
        if (rr.width <= 0 || rr.height <= 0) return -1;

        if (localPos.y < rr.yMin || localPos.y > rr.yMax) return -1;

        float relX = localPos.x - rr.xMin;
        for (int i = 0; i < CELL_COUNT; i++)
        {
            if (valueCells[i] == null) continue;
            Rect cr = valueCells[i].layout;
            if (cr.width <= 0) continue;
            // Edges are inclusive, so a point on a shared border goes to the lower index.
            if (relX >= cr.xMin && relX <= cr.xMax)
                return i;
        }

        return -1;
    }

    // =========================================================================
    //  Selection
    // =========================================================================

    void SetSelection(int idx)
    {
        selectedIndex = idx;
        for (int i = 0; i < CELL_COUNT; i++)
        {
            if (i == idx)
                valueCells[i].AddToClassList("cit-selected");
            else
                valueCells[i].RemoveFromClassList("cit-selected");
        }
    }

    void ClearSelection()
    {
        // Any open edit is closed without saving.
        if (editingIndex >= 0) CancelEdit(editingIndex);
        selectedIndex = -1;
        for (int i = 0; i < CELL_COUNT; i++)
            valueCells[i]?.RemoveFromClassList("cit-selected");
    }

    // =========================================================================
    //  Keyboard tweaking
    // =========================================================================

    void OnKeyDown(KeyDownEvent evt)
    {
        // While a field is open, keys belong to the text field.
        if (editingIndex >= 0) return;
        if (selectedIndex < 0) return;

        bool handled = false;
        float now = Time.realtimeSinceStartup;

        switch (evt.keyCode)
        {
            case KeyCode.Plus:
            case KeyCode.Equals:
            case KeyCode.KeypadPlus:
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakValue(selectedIndex, RPM_STEP);
                    lastTweakTime = now;
                }
                // The key counts as handled even when the cooldown blocks the change, so repeats
                // are still swallowed.
                handled = true;
                break;
            case KeyCode.Minus:
            case KeyCode.KeypadMinus:
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakValue(selectedIndex, -RPM_STEP);
                    lastTweakTime = now;
                }
                handled = true;
                break;
            case KeyCode.LeftArrow:
                // Clamped at both ends, so arrows stop at the first and last cells instead of
                // wrapping.
                SetSelection(Mathf.Max(0, selectedIndex - 1));
                handled = true;
                break;
            case KeyCode.RightArrow:
                SetSelection(Mathf.Min(CELL_COUNT - 1, selectedIndex + 1));
                handled = true;
                break;
            case KeyCode.Escape:
                ClearSelection();
                handled = true;
                break;
        }

        if (handled)
        {
            evt.StopImmediatePropagation();
            // Also told to the focus controller so it does not treat the key as focus navigation.
            panel?.focusController?.IgnoreEvent(evt);
        }
    }

    void OnNavigationMove(NavigationMoveEvent evt)
    {
        if (selectedIndex >= 0 || editingIndex >= 0)
        {
            evt.StopImmediatePropagation();
            panel?.focusController?.IgnoreEvent(evt);
        }
    }

    void TweakValue(int idx, float delta)
    {
        // Clamping happens in WriteValue, so 1980 + 50 stores 2000.
        WriteValue(idx, rpmValues[idx] + delta);
    }

    // =========================================================================
    //  Value commit — clamps, updates labels, writes to bound curve, fires event
    // =========================================================================

    void WriteValue(int idx, float val)
    {
        val = Mathf.Clamp(val, RPM_MIN, RPM_MAX);
        rpmValues[idx] = val;

        if (valueLabels[idx] != null)
            valueLabels[idx].text = "+" + Mathf.RoundToInt(val).ToString();

        WriteToCurve(idx, val);
        // Fires even when clamping leaves the value unchanged; 0 - 50 stays 0 and still raises the
        // event.
        OnCellChanged?.Invoke(idx, val);
    }

    void WriteToCurve(int idx, float val)
    {
        // The live target wins. The code falls back to boundCurve only when no provider is set,
        // the provider returns null, or its curve has no slot at idx.
        if (getLiveTarget != null)
        {
            var t = getLiveTarget();
            if (t?.DisplayCurve?.outputs != null && idx < t.DisplayCurve.outputs.Length)
            {
                t.DisplayCurve.outputs[idx] = val;
                return;
            }
        }

        if (boundCurve != null && boundCurve.outputs != null && idx < boundCurve.outputs.Length)
            boundCurve.outputs[idx] = val;
    }

    // =========================================================================
    //  Inline text editing (double-click to enter, Enter / click-away to commit)
    // =========================================================================

    /// Swaps from read-only label to editable TextField.
    void EnterEditMode(int idx)
    {
        // Starting an edit on another cell discards the previous cell's unsaved text.
        if (editingIndex >= 0 && editingIndex != idx)
            CancelEdit(editingIndex);

        editingIndex = idx;

        if (valueLabels[idx] != null)
            valueLabels[idx].style.display = DisplayStyle.None;

        var tf = editFields[idx];
        if (tf == null) return;

        tf.style.display = DisplayStyle.Flex;
        // Seeds the field with the rounded value without raising change notifications.
        tf.SetValueWithoutNotify(Mathf.RoundToInt(rpmValues[idx]).ToString());

        // Defer focus until the field is shown.
        tf.schedule.Execute(() =>
        {
            // The deferred call may run after the edit already ended or moved to another cell, so
            // it checks before stealing focus.
            if (editingIndex != idx) return;

            tf.Focus();
            tf.SelectAll();
            Debug.Log($"[CIT-EDIT] Focus dispatched for cell {idx}; hasFocus={tf.focusController?.focusedElement == tf}");
        }).ExecuteLater(0);
    }

    void ApplyEditField(int idx)
    {
        if (idx < 0 || idx >= CELL_COUNT) return;
        // Set before WriteValue and CancelEdit, which can move focus out of the field.
        isApplyingValue = true;

        var tf = editFields[idx];
        // Only whole numbers parse. Text such as "1200.5" or an empty field leaves the value
        // unchanged but still closes the edit, while "-30" parses and clamps to 0.
        if (tf != null && int.TryParse(tf.value, out int parsed))
            WriteValue(idx, parsed);

        CancelEdit(idx);
        isApplyingValue = false;
        // Focus goes back to the grid so keyboard nudges keep working after a commit.
        this.Focus();
    }

    void CancelEdit(int idx)
    {
        if (idx < 0 || idx >= CELL_COUNT) return;

        // Clears the editing state regardless of idx, which also lets the FocusOutEvent handler
        // stop treating the field as active.
        editingIndex = -1;

        if (editFields[idx] != null)
            editFields[idx].style.display = DisplayStyle.None;

        if (valueLabels[idx] != null)
            valueLabels[idx].style.display = DisplayStyle.Flex;
    }

    // =========================================================================
    //  Geometry
    // =========================================================================

    void OnGeometryChanged(GeometryChangedEvent evt)
    {
        UpdateTrackerPosition();
    }

    // =========================================================================
    //  Live tracker
    // =========================================================================

    public void UpdateTracker(float ect)
    {
        // Stored so later layout changes can reposition the dot without a new reading.
        currentECT = ect;
        UpdateTrackerPosition();
        UpdateColumnHighlight(ect);
    }

    void UpdateTrackerPosition()
    {
        if (trackerDot == null) return;

        if (float.IsNaN(currentECT))
        {
            trackerDot.style.display = DisplayStyle.None;
            return;
        }

        if (valueCells == null || valueRowElement == null) return;

        int lo, hi;
        float frac;

        // Readings at or beyond the first or last breakpoint pin the dot to that end cell.
        if (currentECT <= ectBreakpoints[0])
        {
            lo = hi = 0;
            frac = 0f;
        }
        else if (currentECT >= ectBreakpoints[7])
        {
            lo = hi = 7;
            frac = 0f;
        }
        else
        {
            // Fallback pair, in case no interval matches.
            lo = 0;
            hi = 1;
            frac = 0f;
            for (int i = 0; i < 7; i++)
            {
                if (currentECT >= ectBreakpoints[i] && currentECT <= ectBreakpoints[i + 1])
                {
                    lo = i;
                    hi = i + 1;
                    // For ECT 30 the interval is 20..40 (i = 3), so frac is 10 / 20 = 0.5 and the
                    // dot sits halfway between the centres of cells 3 and 4.
                    frac = (currentECT - ectBreakpoints[i]) / (ectBreakpoints[i + 1] - ectBreakpoints[i]);
                    break;
                }
            }
        }

        Rect v1 = valueCells[lo].layout;
        Rect v2 = valueCells[hi].layout;
        Rect rowBounds = valueRowElement.layout;

        // Before layout, rects have zero size, so the dot stays hidden instead of appearing at the
        // origin.
        if (v1.width <= 0 || v2.width <= 0 || rowBounds.height <= 0)
        {
            trackerDot.style.display = DisplayStyle.None;
            return;
        }

        float xInRow = Mathf.Lerp(v1.center.x, v2.center.x, frac);
        // Cell centres are relative to the row, so adding the row's xMin converts them to grid
        // coordinates for the absolutely positioned dot.
        float dotX = rowBounds.xMin + xInRow;
        float dotY = rowBounds.yMin - 5f;

        // Subtracting half of the 10-pixel width centres the dot on the computed x.
        trackerDot.style.left = dotX - 5f;
        trackerDot.style.top = dotY;
        trackerDot.style.display = DisplayStyle.Flex;
    }

    void UpdateColumnHighlight(float ect)
    {
        if (headerLabels == null) return;

        int closest = 0;
        float minDist = float.MaxValue;
        for (int i = 0; i < CELL_COUNT; i++)
        {
            float dist = Mathf.Abs(ectBreakpoints[i] - ect);
            // The strict comparison gives ties to the lower index. For ECT 10, breakpoints 0 and
            // 20 are equally close, so the column at 0 is highlighted.
            if (dist < minDist) { minDist = dist; closest = i; }
        }

        for (int i = 0; i < CELL_COUNT; i++)
        {
            if (i == closest)
                headerLabels[i]?.AddToClassList("cit-current");
            else
                headerLabels[i]?.RemoveFromClassList("cit-current");
        }
    }

    // =========================================================================
    //  Data binding
    // =========================================================================

    public void BindCurve(Curve1D curve)
    {
        // A null or invalid curve is ignored and any earlier binding stays in place.
        if (curve == null || !curve.IsValid()) return;

        boundCurve = curve;
        isBound = true;

        // With fewer than eight inputs, the remaining columns keep their previous breakpoints and
        // values.
        int n = Mathf.Min(CELL_COUNT, curve.inputs.Length);
        for (int i = 0; i < n; i++)
        {
            ectBreakpoints[i] = curve.inputs[i];
            rpmValues[i] = curve.outputs[i];
            if (headerLabels[i] != null)
                headerLabels[i].text = DisplayUnits.Format(UnitQuantity.Temperature, curve.inputs[i], UnitFormat.NoSymbol);
            if (valueLabels[i] != null)
                valueLabels[i].text = "+" + Mathf.RoundToInt(rpmValues[i]).ToString();
        }
    }

    public void SetLiveTargetProvider(Func<ColdIdleTarget> provider)
    {
        // The provider is not called here; WriteToCurve calls it on every write and prefers its
        // curve over boundCurve.
        getLiveTarget = provider;
    }
}
