using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

/// <summary>
/// Custom UI Toolkit element displaying a 1D lookup curve as a transposed table:
/// breakpoints across the top row, output values in the bottom row.
/// Format: cellCount columns × 2 rows (transposed).
///
/// Interaction:
///   - Click a value cell to select it (keyboard input routed to the grid row)
///   - +/- keys tweak the selected cell's value (debounced at 120ms)
///   - Double-click a value cell to edit inline (Enter applies, Esc or blur cancels)
/// </summary>
[UxmlElement]
public partial class Curve1DGridElement : VisualElement
{
    #region State

    private int cellCount;
    private float[] breakpoints;
    private float[] values;
    private float minVal = 0f;
    private float step = 0.05f;
    private float maxVal = 5f;
    private string fmt = "F2";

    // Tweak debounce — single element handles all cells, so track globally
    private const float TWEAK_COOLDOWN = 0.12f;
    private float lastTweakTime;

    // Selection state
    private int selectedIndex = -1;

    // Inline edit state
    private int editingIndex = -1;
    private bool isApplyingValue = false;

    // Double-click detection
    private const float DOUBLE_CLICK_WIN = 0.4f;
    private float lastClickTime = -99f;
    private int lastClickedCell = -1;

    // Tracker dot for current input position
    private VisualElement trackerDot;
    private float currentInput = float.NaN;

    // Header labels for column highlight
    private Label[] headerLabels;

    // Value cells for selection + edit
    private VisualElement[] valueCells;
    private Label[] valueLabels;
    private TextField[] editFields;

    // Store references for layout and hit testing
    private VisualElement headerRowContainer;
    private VisualElement valueRowElement;

    private Curve1D boundCurve;
    UnitQuantity inputQuantity = UnitQuantity.None;
    private Label inputAxisLabel;
    private int unitsRevision = -1;
    public bool IsBound => boundCurve != null;
    #endregion

    #region Events

    /// <summary>
    /// Fires when a cell value is changed via +/- keys or inline edit.
    /// Parameters: (cell index, new value).
    /// </summary>
    public event Action<int, float> OnCellChanged;

    #endregion

    #region Constructor

    public Curve1DGridElement()
    {
        focusable = true;

        // Root uses relative positioning (not absolute)
        style.position = Position.Relative;
        style.flexDirection = FlexDirection.Column;
        style.flexGrow = 1;

        // Check for UI-unit changes periodically (cheap: Revision int compare)
        schedule.Execute(CheckDisplayUnits).Every(250);
    }

    void CheckDisplayUnits()
    {
        // Skips work unless the unit revision changed; nothing updates before a curve is bound.
        if (unitsRevision == DisplayUnits.Revision || boundCurve == null)
        {
            return;
        }
        unitsRevision = DisplayUnits.Revision;
        RefreshInputAxisText();
    }

    void RefreshInputAxisText()
    {
        if (inputAxisLabel != null)
        {
            // Falls back to the curve's raw unit tag when the quantity is not scaled by the unit
            // system, and to "in" when that is empty.
            string sym = inputQuantity != UnitQuantity.None ? DisplayUnits.Symbol(inputQuantity) : boundCurve?.inputUnits;
            inputAxisLabel.text = string.IsNullOrEmpty(sym) ? "in" : sym;
        }
        if (headerLabels == null || breakpoints == null)
        {
            return;
        }
        for (int i = 0; i < headerLabels.Length && i < breakpoints.Length; i++)
        {
            if (headerLabels[i] != null)
            {
                headerLabels[i].text = FormatBreakpoint(breakpoints[i]);
            }
        }
    }
    #endregion

    #region Public API

    /// <summary>
    /// Binds the grid to a curve: copies its breakpoints and outputs, rebuilds the cells
    /// and writes every edited value straight back to the curve's outputs.
    /// Values are clamped to [min, max], tweaked by stepSize and displayed with format.
    /// </summary>
    public void BindCurve(Curve1D curve, float stepSize = 0.05f, float min = 0f, float max = 5f, string format = "F2")
    {
        // An invalid or null curve leaves any previous binding and layout untouched.
        if (curve == null || !curve.IsValid()) return;
        boundCurve = curve;
        selectedIndex = -1;
        editingIndex = -1;
        step = stepSize; minVal = min; maxVal = max; fmt = format;
        cellCount = curve.inputs.Length;
        breakpoints = new float[cellCount];
        values = new float[cellCount];
        // The curve's arrays are copied; edits later write to both the copy and the curve through
        // WriteValue.
        Array.Copy(curve.inputs, breakpoints, cellCount);
        Array.Copy(curve.outputs, values, cellCount);
        headerLabels = new Label[cellCount];
        valueCells = new VisualElement[cellCount];
        valueLabels = new Label[cellCount];
        editFields = new TextField[cellCount];
        // Resolved before BuildLayout so the header labels are already formatted in display units.
        inputQuantity = DisplayUnits.FromAxisTag(curve.inputUnits);
        unitsRevision = DisplayUnits.Revision;
        // Clear removes the old children, but the root-level callbacks registered in BuildLayout
        // are added again on each rebind.
        Clear();
        BuildLayout(curve.inputUnits, curve.outputUnits);
        RefreshInputAxisText();
    }

    /// <summary>
    /// Updates the tracker dot position and the highlighted header column
    /// for the current input value.
    /// </summary>
    public void UpdateTracker(float inputVal)
    {
        currentInput = inputVal;
        UpdateTrackerPosition();
        UpdateColumnHighlight(inputVal);
    }

    #endregion

    #region Layout Construction

    private void BuildLayout(string inputUnits, string outputUnits)
    {
        // ---- Header row (transposed: breakpoints across top) ----
        headerRowContainer = new VisualElement();
        headerRowContainer.style.flexDirection = FlexDirection.Column;

        // Prefix: label showing input units
        var headerRow = new VisualElement();
        headerRow.style.flexDirection = FlexDirection.Row;
        headerRow.AddToClassList("cit-row");
        headerRow.AddToClassList("cit-header-row");

        var headerPrefix = new Label(string.IsNullOrEmpty(inputUnits) ? "in" : inputUnits);
        headerPrefix.AddToClassList("cit-axis-label");
        headerPrefix.pickingMode = PickingMode.Ignore;
        inputAxisLabel = headerPrefix;
        headerRow.Add(headerPrefix);

        for (int i = 0; i < cellCount; i++)
        {
            var cell = new Label(FormatBreakpoint(breakpoints[i]));
            cell.AddToClassList("cit-cell");
            cell.AddToClassList("cit-header");
            cell.pickingMode = PickingMode.Ignore;
            headerLabels[i] = cell;
            headerRow.Add(cell);
        }
        headerRowContainer.Add(headerRow);
        Add(headerRowContainer);

        // ---- Value row (single row, non-focusable) ----
        valueRowElement = new VisualElement();
        valueRowElement.style.flexDirection = FlexDirection.Row;
        valueRowElement.AddToClassList("cit-row");

        var rowPrefix = new Label(string.IsNullOrEmpty(outputUnits) ? "out" : outputUnits);
        rowPrefix.AddToClassList("cit-axis-label");
        rowPrefix.pickingMode = PickingMode.Ignore;
        valueRowElement.Add(rowPrefix);

        for (int i = 0; i < cellCount; i++)
        {
            var cell = new VisualElement();
            cell.style.position = Position.Relative;
            cell.AddToClassList("cit-cell");
            cell.AddToClassList("cit-value-cell");
            // Cells are not focusable; the root element takes keyboard focus
            cell.focusable = false;

            var valueLabel = new Label(values[i].ToString(fmt));
            valueLabel.AddToClassList("cit-value-label");
            valueLabel.pickingMode = PickingMode.Ignore;
            valueLabels[i] = valueLabel;
            cell.Add(valueLabel);

            var textField = new TextField();
            textField.AddToClassList("cit-edit-field");
            textField.style.display = DisplayStyle.None;

            int idx = i;

            // Enter applies and exits edit mode
            textField.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    // StopImmediatePropagation during trickle-down keeps the root's OnKeyDown and
                    // the field's own handling from seeing Enter or Esc.
                    evt.StopImmediatePropagation();
                    ApplyEditField(idx);
                    return;
                }
                if (evt.keyCode == KeyCode.Escape)
                {
                    evt.StopImmediatePropagation();
                    CancelEdit(idx);
                    // Focus returns to the root so +/- and arrows keep working on the
                    // still-selected cell.
                    Focus();
                    return;
                }
            }, TrickleDown.TrickleDown);

            // Blur (click outside) cancels the edit unless a value is being applied; focus moving
            // to this grid is a click on it, which commits the edit in the mouse-down handler
            textField.RegisterCallback<FocusOutEvent>(evt =>
            {
                // ApplyEditField hides the field and moves focus, which raises this blur; the flag
                // keeps that blur from cancelling the edit being applied.
                if (isApplyingValue) return;
                if (editingIndex == idx && evt.relatedTarget != this)
                {
                    CancelEdit(idx);
                }
            });

            editFields[i] = textField;
            cell.Add(textField);
            valueCells[i] = cell;
            valueRowElement.Add(cell);
        }

        Add(valueRowElement);

        // Mouse handling on the root element — hit-test cells by pointer position.
        RegisterCallback<MouseDownEvent>(OnGridMouseDown);

        // Refresh tracker dot positions once cells have real geometry
        if (cellCount > 0)
        {
            valueCells[0].RegisterCallback<GeometryChangedEvent>(_ => UpdateTrackerPosition());
        }

        // ---- Tracker dot ----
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
        trackerDot.style.display = DisplayStyle.None;
        Add(trackerDot);

        // ---- Keyboard handling on the root so it receives +/- and Esc ----
        RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        RegisterCallback<NavigationMoveEvent>(OnNavigationMove, TrickleDown.TrickleDown);

        // Repaint on geometry changes (resize, etc.)
        RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
    }

    /// <summary>
    /// Formats a canonical breakpoint value for display. Slots whose quantity is
    /// scaled by the UI unit system (durations in Time mode) show the converted
    /// value with its decimals; everything else shows the natural integer/float.
    /// </summary>
    private string FormatBreakpoint(float canonical)
    {
        float shown = DisplayUnits.ToDisplay(inputQuantity, canonical);
        if (inputQuantity != UnitQuantity.None && DisplayUnits.Decimals(inputQuantity) > 0)
        {
            return DisplayUnits.FormatNumber(shown, DisplayUnits.Decimals(inputQuantity));
        }
        // Unscaled inputs show as an integer only when exactly whole; scaled ones without decimals
        // also round when within 0.05, e.g. 2.97 shows "3" but 2.9 shows "2.9".
        return (inputQuantity == UnitQuantity.None
                ? shown == Mathf.Round(shown)
                : Mathf.Abs(shown - Mathf.Round(shown)) < 0.05f)
            ? Mathf.RoundToInt(shown).ToString()
            : shown.ToString("F1", CultureInfo.InvariantCulture);
    }

    #endregion

    #region Mouse handling (grid-level, hit-tested by X coordinate)

    private void OnGridMouseDown(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        int hitIndex = HitTestCell(evt.localMousePosition);

        // Time-based double-click detection: MouseDownEvent.clickCount is unreliable
        // (it increments across separate clicks because PointerId is hardcoded to (int)MouseId).
        float now = Time.realtimeSinceStartup;
        float delta = now - lastClickTime;
        // A repeat only counts when both clicks land on the same valid cell within 0.4 s; a click
        // outside all cells stores -1 and can never start an edit.
        bool isRepeatOnSameCell = (hitIndex >= 0 && hitIndex == lastClickedCell && delta <= DOUBLE_CLICK_WIN);
        // The click time and cell are recorded for every left click, so a third quick click on the
        // same cell counts as another double-click and re-enters edit mode.
        lastClickTime = now;
        lastClickedCell = hitIndex;

        if (hitIndex < 0)
        {
            // Clicked outside any cell: commit and release
            if (editingIndex >= 0) ApplyEditField(editingIndex);
            ClearSelection();
            return;
        }

        // Take focus so keyboard events route to this Focusable
        Focus();

        if (isRepeatOnSameCell)
        {
            EnterEditMode(hitIndex);
        }
        else
        {
            if (editingIndex >= 0 && editingIndex != hitIndex)
            {
                ApplyEditField(editingIndex);
            }
            SetSelection(hitIndex);
        }

        // Stopped only for clicks on a cell, so clicks elsewhere in the element still reach other
        // handlers.
        evt.StopPropagation();
    }

    private int HitTestCell(Vector2 localPos)
    {
        if (valueRowElement == null || valueCells == null) return -1;

        Rect rowLayout = valueRowElement.layout;
        // An unlaid-out row has zero size, and every click is then treated as outside all cells.
        if (rowLayout.width <= 0 || rowLayout.height <= 0) return -1;

        // Check Y is within the row vertical bounds
        if (localPos.y < rowLayout.yMin || localPos.y > rowLayout.yMax) return -1;

        // Value cells are laid out immediately after the row prefix (outLabel at index 0),
        // so convert localPos.x from root coordinates to row-element-local coordinates.
        float xInRow = localPos.x - rowLayout.xMin;
        for (int i = 0; i < cellCount; i++)
        {
            if (valueCells[i] == null) continue;
            Rect r = valueCells[i].layout;
            // Cells not yet laid out are skipped so a zero-width rect at x 0 cannot catch clicks.
            if (r.width <= 0) continue;
            if (xInRow >= r.xMin && xInRow <= r.xMax) return i;
        }
        return -1;
    }

    #endregion

    #region Selection + keyboard

    private void SetSelection(int idx)
    {
        selectedIndex = idx;
        for (int i = 0; i < cellCount; i++)
        {
            if (i == idx) valueCells[i].AddToClassList("cit-selected");
            else valueCells[i].RemoveFromClassList("cit-selected");
        }
    }

    private void ClearSelection()
    {
        if (editingIndex >= 0)
        {
            CancelEdit(editingIndex);
        }
        selectedIndex = -1;
        for (int i = 0; i < cellCount; i++)
        {
            valueCells[i]?.RemoveFromClassList("cit-selected");
        }
    }

    private void OnKeyDown(KeyDownEvent evt)
    {
        // While a cell is editing the TextField handles its own keys; this handler, registered on
        // trickle-down, would otherwise take +/- and arrows first.
        if (editingIndex >= 0) return;  // TextField owns keys while editing
        if (selectedIndex < 0) return;

        bool handled = false;
        float now = Time.realtimeSinceStartup;

        switch (evt.keyCode)
        {
            // + / = (main row, numpad plus)
            case KeyCode.Plus:
            case KeyCode.Equals:
            case KeyCode.KeypadPlus:
                // One timestamp is shared by both directions, so alternating + and - inside 120 ms
                // also drops the second press. Dropped presses are still marked handled so they
                // don't reach other handlers.
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakValue(selectedIndex, step);
                    lastTweakTime = now;
                }
                handled = true;
                break;

            // - (main row, numpad minus)
            case KeyCode.Minus:
            case KeyCode.KeypadMinus:
                if (now - lastTweakTime >= TWEAK_COOLDOWN)
                {
                    TweakValue(selectedIndex, -step);
                    lastTweakTime = now;
                }
                handled = true;
                break;

            case KeyCode.LeftArrow:
                SetSelection(Mathf.Max(0, selectedIndex - 1));
                handled = true;
                break;

            case KeyCode.RightArrow:
                // Selection is clamped at both ends rather than wrapping.
                SetSelection(Mathf.Min(cellCount - 1, selectedIndex + 1));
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
            // Keeps the focus controller from also moving focus on keys this grid consumed.
            panel?.focusController?.IgnoreEvent(evt);
        }
    }

    private void OnNavigationMove(NavigationMoveEvent evt)
    {
        // Prevent Tab / arrow key from performing default UI navigation when we manage keys
        if (selectedIndex >= 0 || editingIndex >= 0)
        {
            evt.StopImmediatePropagation();
            panel?.focusController?.IgnoreEvent(evt);
        }
    }
    #endregion

    #region Tweak / edit

    private void TweakValue(int idx, float delta)
    {
        WriteValue(idx, values[idx] + delta);
    }

    private void WriteValue(int idx, float val)
    {
        // Every edit path ends here, so typed and tweaked values alike stay within [minVal,
        // maxVal]; e.g. 4.98 + 0.05 with max 5 stores 5.
        val = Mathf.Clamp(val, minVal, maxVal);
        values[idx] = val;

        if (valueLabels[idx] != null)
        {
            valueLabels[idx].text = val.ToString(fmt);
        }

        // Write straight through to the bound curve (no accessors, no snapshot)
        if (boundCurve?.outputs != null && idx < boundCurve.outputs.Length)
        {
            boundCurve.outputs[idx] = val;
        }

        OnCellChanged?.Invoke(idx, val);
    }

    private void EnterEditMode(int idx)
    {
        // If another cell is currently editing, cancel it first
        if (editingIndex >= 0 && editingIndex != idx)
        {
            CancelEdit(editingIndex);
        }

        editingIndex = idx;

        if (valueLabels[idx] != null)
        {
            valueLabels[idx].style.display = DisplayStyle.None;
        }

        var tf = editFields[idx];
        if (tf == null) return;

        tf.style.display = DisplayStyle.Flex;
        // Formatted with the invariant culture so the field round-trips through the invariant
        // parse in ApplyEditField regardless of the machine's locale.
        tf.SetValueWithoutNotify(values[idx].ToString(fmt, CultureInfo.InvariantCulture));

        // Focus + SelectAll on next frame (after element is laid out and visible)
        tf.schedule.Execute(() =>
        {
            // Guards against the edit having been cancelled or moved to another cell before this
            // deferred call runs.
            if (editingIndex != idx) return;
            tf.Focus();
            tf.SelectAll();
        }).ExecuteLater(0);
    }

    private void ApplyEditField(int idx)
    {
        if (idx < 0 || idx >= cellCount) return;

        // Set before WriteValue and CancelEdit so the FocusOutEvent they trigger is ignored;
        // cleared before Focus() returns to the root.
        isApplyingValue = true;
        var tf = editFields[idx];
        // Text is parsed with the invariant culture to match how EnterEditMode formats it; text
        // that fails to parse leaves the value unchanged but still closes the field.
        if (tf != null && float.TryParse(tf.value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            WriteValue(idx, parsed);
        }
        CancelEdit(idx);
        isApplyingValue = false;

        // Return focus to root so keyboard stays routed to the grid
        Focus();
    }

    private void CancelEdit(int idx)
    {
        if (idx < 0 || idx >= cellCount) return;
        editingIndex = -1;
        if (editFields[idx] != null)
        {
            editFields[idx].style.display = DisplayStyle.None;
        }
        if (valueLabels[idx] != null)
        {
            valueLabels[idx].style.display = DisplayStyle.Flex;
        }
    }

    #endregion

    #region Geometry / Tracker

    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
        UpdateTrackerPosition();
    }

    private void UpdateTrackerPosition()
    {
        // With fewer than two cells there is no interval to interpolate across, so the dot is
        // never shown.
        if (trackerDot == null || valueCells == null || valueRowElement == null || cellCount < 2) return;
        if (float.IsNaN(currentInput))
        {
            trackerDot.style.display = DisplayStyle.None;
            return;
        }

        // Find two pillars the input falls between; clamp if outside the defined range.
        int lo, hi;
        float t;
        // At or below the first breakpoint the dot sits on cell 0 rather than extrapolating; the
        // next branch does the same at the last cell, so t stays 0 and lo equals hi.
        if (currentInput <= breakpoints[0])
        {
            lo = hi = 0; t = 0f;
        }
        else if (currentInput >= breakpoints[cellCount - 1])
        {
            lo = hi = cellCount - 1; t = 0f;
        }
        else
        {
            // Fallback pair used only if no bracket is found, which can happen when the
            // breakpoints are not sorted or the input is NaN-free but falls in a gap between
            // unordered values.
            lo = 0;
            hi = 1;
            t = 0f;
            for (int i = 0; i < cellCount - 1; i++)
            {
                if (currentInput >= breakpoints[i] && currentInput <= breakpoints[i + 1])
                {
                    lo = i;
                    hi = i + 1;
                    // t is the fraction between the two bracketing breakpoints, e.g. input 15
                    // between 10 and 20 gives t = 0.5, placing the dot halfway between the two
                    // cell centres. Equal neighbouring breakpoints would divide by zero here, so
                    // the inputs are assumed strictly increasing.
                    t = (currentInput - breakpoints[i]) / (breakpoints[i + 1] - breakpoints[i]);
                    break;
                }
            }
        }

        Rect loLayout = valueCells[lo].layout;
        Rect hiLayout = valueCells[hi].layout;
        Rect rowLayout = valueRowElement.layout;
        // Before the first layout pass the rects are zero-sized; the dot stays hidden until the
        // GeometryChangedEvent handlers call this again with real geometry.
        if (loLayout.width <= 0 || hiLayout.width <= 0 || rowLayout.height <= 0)
        {
            trackerDot.style.display = DisplayStyle.None;
            return;
        }

        float xInRow = Mathf.Lerp(loLayout.center.x, hiLayout.center.x, t);
        // The cell layouts are relative to the value row, so the row's offset is added to get root
        // coordinates; the 5 subtracted is half the 10-pixel dot, centring it on the computed x.
        trackerDot.style.left = rowLayout.xMin + xInRow - 5;
        // Half the dot height is subtracted so the dot straddles the top edge of the value row.
        trackerDot.style.top = rowLayout.yMin - 5;  // On the row's top border
        trackerDot.style.display = DisplayStyle.Flex;
    }

    private void UpdateColumnHighlight(float inputVal)
    {
        if (headerLabels == null) return;
        // Highlights the nearest breakpoint; ties keep the earlier index because only a strictly
        // smaller distance replaces it.
        int closest = 0;
        float closestDist = float.MaxValue;
        for (int i = 0; i < cellCount; i++)
        {
            float d = Mathf.Abs(breakpoints[i] - inputVal);
            if (d < closestDist) { closestDist = d; closest = i; }
        }
        for (int i = 0; i < cellCount; i++)
        {
            if (i == closest) headerLabels[i]?.AddToClassList("cit-current");
            else headerLabels[i]?.RemoveFromClassList("cit-current");
        }
    }
    #endregion
}
