/*
 * Draws a live engine dyno chart: power and torque against RPM for the current pull, with the
 * previous pull behind it in a dim colour, and marks the peaks of the current pull with dots. The
 * caller feeds samples through UpdateData. A three-state machine (Idle, Recording, Cooldown)
 * decides when a pull starts and ends, and samples are only stored while Recording. Curves, grid
 * and border are drawn with Painter2D from a plot rectangle cached on geometry changes. Text, the
 * clear button and the peak dots are absolutely positioned child elements. Values are stored in kW
 * and Nm and converted through DisplayUnits only when shown; a 250 ms poll redraws everything when
 * the units revision changes.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

[UxmlElement]
public partial class LiveDynoGraphElement : VisualElement
{
    /// <summary>
    /// One stored sample of a pull, kept in kW and Nm so a units switch never needs the raw data to
    /// be rewritten.
    /// </summary>
    private struct DynoPoint
    {
        public float rpm;
        public float powerKW;
        public float torque;

        public DynoPoint(float rpm, float powerKW, float torque)
        {
            this.rpm = rpm;
            this.powerKW = powerKW;
            this.torque = torque;
        }
    }

    /// <summary>
    /// The samples of one pull plus its running peaks. The peaks are updated as points arrive, so
    /// reading them never requires scanning the list.
    /// </summary>
    private class DynoPull
    {
        public List<DynoPoint> points = new List<DynoPoint>();
        public float peakPowerKW = 0f;
        public float peakHPRpm = 0f;
        public float peakTorque = 0f;
        public float peakTorqueRpm = 0f;

        /// <summary>
        /// Resets the list and the peaks so the instance can be reused; StartNewPull recycles the
        /// old previous pull this way instead of allocating a new one.
        /// </summary>
        public void Clear()
        {
            points.Clear();
            peakPowerKW = 0f;
            peakHPRpm = 0f;
            peakTorque = 0f;
            peakTorqueRpm = 0f;
        }

        /// <summary>
        /// Peaks use strict greater-than and start at 0, so ties keep the lower-RPM point and an
        /// all-zero pull has no peak; UpdatePeakDotPositions hides the dots in that case.
        /// </summary>
        public void AddPoint(float rpm, float powerKW, float torque)
        {
            points.Add(new DynoPoint(rpm, powerKW, torque));

            if (powerKW > peakPowerKW)
            {
                peakPowerKW = powerKW;
                peakHPRpm = rpm;
            }
            if (torque > peakTorque)
            {
                peakTorque = torque;
                peakTorqueRpm = rpm;
            }
        }
    }

    /// <summary>
    /// Only these two pulls exist; StartNewPull swaps them, so at most two curves are ever kept or
    /// drawn.
    /// </summary>
    private DynoPull currentPull = new DynoPull();
    private DynoPull previousPull = new DynoPull();
    private float minRPM = 0f;
    private float maxRPM = 8000f;
    /// <summary>
    /// Upper Y value in display units, not kW or Nm. It only grows through CheckYAxisScaling and
    /// returns to INITIAL_Y_MAX in ClearData and CheckDisplayUnits.
    /// </summary>
    private float maxY = INITIAL_Y_MAX;
    /// <summary>
    /// Last DisplayUnits.Revision acted on; CheckDisplayUnits compares against it to detect a units
    /// switch.
    /// </summary>
    private int unitsRevision;

    // Constants for margins (as percentage of control size)
    private const float MARGIN_LEFT_PCT = 0.12f;
    /// <summary>
    /// With these fractions, a 400x300 element gets a plot area at (48, 24) that is 336 wide and
    /// 222 high.
    /// </summary>
    private const float MARGIN_RIGHT_PCT = 0.04f;
    private const float MARGIN_TOP_PCT = 0.08f;
    private const float MARGIN_BOTTOM_PCT = 0.18f;

    // Grid constants
    private const int GRID_LINES_X = 8;
    /// <summary>
    /// These are interval counts: the grid draws one more line than each, so 9 vertical and 6
    /// horizontal lines including the edges.
    /// </summary>
    private const int GRID_LINES_Y = 5;

    // Colors
    private static readonly Color COLOR_BACKGROUND = new Color(0.094f, 0.094f, 0.086f, 1.0f); // #181816
    private static readonly Color COLOR_GRID = new Color(0.243f, 0.239f, 0.224f, 0.5f); // #3e3d39 with alpha 0.5
    private static readonly Color COLOR_BORDER = new Color(0.290f, 0.286f, 0.271f, 1.0f); // #4a4945
    private static readonly Color COLOR_TEXT = new Color(0.890f, 0.878f, 0.820f, 1.0f); // #e3e0d1
    private static readonly Color COLOR_TEXT_DIM = new Color(0.478f, 0.471f, 0.439f, 1.0f); // #7a786f
    private static readonly Color COLOR_HP = new Color(0.420f, 0.620f, 0.467f, 1.0f); // #6B9E77
    private static readonly Color COLOR_TORQUE = new Color(0.878f, 0.659f, 0.322f, 1.0f); // #E0A852
    private static readonly Color COLOR_PEAK = new Color(0.839f, 0.271f, 0.255f, 1.0f); // #d6453f
    private static readonly Color COLOR_PREVIOUS = new Color(0.478f, 0.471f, 0.439f, 0.6f); // #7a786f with alpha 0.6
    private static readonly Color COLOR_BUTTON_BG = new Color(0.149f, 0.145f, 0.137f, 1.0f); // #262522
    private static readonly Color COLOR_BUTTON_HOVER = new Color(0.839f, 0.271f, 0.255f, 1.0f); // #d6453f

    private const string HEX_COLOR_HP = "#6B9E77";
    private const string HEX_COLOR_TORQUE = "#E0A852";

    private enum PullState { Idle, Recording, Cooldown }
    /// <summary>
    /// Changed only inside UpdateData. ClearData leaves it as it is, so clearing during a pull
    /// keeps recording into the emptied current pull.
    /// </summary>
    private PullState pullState = PullState.Idle;

    // Minimum rpm delta between recorded points (so we don't store duplicates at same rpm)
    private const float MIN_RPM_DELTA = 50f;
    // Maximum points per pull to prevent memory exhaustion
    private const int MAX_POINTS_PER_PULL = 500;
    // Throttle threshold for starting a pull (wide-open throttle)
    private const float PULL_LOAD_THRESHOLD = 0.5f;
    // Threshold for detecting rev-limit (hit fuel/rev cut)
    private const float PULL_REVLIMIT_FACTOR = 0.97f; // 97% of revLimit triggers cooldown
    // RPM below which pull is considered "done" (coasting down)
    private const float PULL_COOLDOWN_RPM = 2500f;
    /// <summary>
    /// RPM of the last stored sample, reset to 0 at each state exit and at a new pull. Because a
    /// point needs rpm at least 50 above it, the stored points in a pull strictly increase in RPM.
    /// </summary>
    private float lastSampledRPM;

    // Initial Y-axis max value
    private const float INITIAL_Y_MAX = 200f;
    // Minimum Y-axis max value
    private const float MIN_Y_MAX = 200f;
    // Threshold for expanding Y-axis (expand when data exceeds 95% of current max)
    private const float Y_SCALE_EXPAND_THRESHOLD = 0.95f;

    // Engine running state
    private bool isEngineRunning = false;

    // Last update time for throttling stats display
    private float lastStatsUpdateTime = 0f;
    /// <summary>
    /// Compared against Time.realtimeSinceStartup, so the throttle keeps running while game time is
    /// paused or scaled.
    /// </summary>
    private const float STATS_UPDATE_INTERVAL = 0.1f; // Update stats every 0.1 seconds

    // Cached values
    private float cachedWidth;
    /// <summary>
    /// Last non-NaN positive resolved size; the plot rectangle below is derived from it in
    /// RecalculateLayout.
    /// </summary>
    private float cachedHeight;
    private float graphLeft;
    private float graphTop;
    private float graphWidth;
    private float graphHeight;
    /// <summary>
    /// Tells OnGenerateVisualContent to recompute the plot rectangle before drawing.
    /// </summary>
    private bool layoutDirty = true;

    // UI Elements
    private Button clearButton;
    private Label statsLabel;
    private VisualElement leftAxisContainer;
    private VisualElement bottomAxisContainer;
    private Label xAxisLabel;
    private Label yAxisLabel;
    private Label yMaxLabel;
    private Label xMaxLabel;
    private VisualElement peakHPDot;
    private VisualElement peakTorqueDot;

    // Current values
    private float currentPowerKW = 0f;
    private float currentTorque = 0f;

    // Event for clear button
    public event System.Action OnClearRequested;

    /// <summary>
    /// Sets up drawing and resize hooks, starts the units poll, builds the overlay children and
    /// fills the max labels. The overlays are added after the painted content, so they render on
    /// top of it.
    /// </summary>
    public LiveDynoGraphElement()
    {
        // Make the element fill its container
        style.flexDirection = FlexDirection.Column;
        style.flexGrow = 1;

        // Use Painter2D for drawing
        generateVisualContent += OnGenerateVisualContent;
        RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

        // Captures the current revision so the first poll does not trigger a needless rebuild.
        unitsRevision = DisplayUnits.Revision;
        schedule.Execute(CheckDisplayUnits).Every(250);

        CreateClearButton();
        CreatePeakDots();
        CreateStatsLabel();
        CreateAxisLabels();

        UpdateMaxValueLabels();
    }

    /// <summary>
    /// Builds the small absolutely positioned clear button in the top-right corner. Every border,
    /// padding and margin is zeroed so the text fits the 28x18 box.
    /// </summary>
    private void CreateClearButton()
    {
        clearButton = new Button();
        clearButton.text = "CLR";
        clearButton.name = "dyno-clear-button";
        
        // Style to match the design
        clearButton.style.position = Position.Absolute;
        clearButton.style.right = 4;
        clearButton.style.top = 4;
        clearButton.style.width = 28;
        clearButton.style.height = 18;
        clearButton.style.fontSize = 10;
        clearButton.style.unityFontStyleAndWeight = FontStyle.Bold;
        clearButton.style.backgroundColor = COLOR_BUTTON_BG;
        clearButton.style.color = COLOR_TEXT;
        clearButton.style.borderTopWidth = 1;
        clearButton.style.borderBottomWidth = 1;
        clearButton.style.borderLeftWidth = 1;
        clearButton.style.borderRightWidth = 1;
        clearButton.style.borderTopColor = COLOR_BORDER;
        clearButton.style.borderBottomColor = COLOR_BORDER;
        clearButton.style.borderLeftColor = COLOR_BORDER;
        clearButton.style.borderRightColor = COLOR_BORDER;
        clearButton.style.paddingTop = 0;
        clearButton.style.paddingBottom = 0;
        clearButton.style.paddingLeft = 0;
        clearButton.style.paddingRight = 0;
        clearButton.style.marginTop = 0;
        clearButton.style.marginBottom = 0;
        clearButton.style.marginLeft = 0;
        clearButton.style.marginRight = 0;
        
        // Add click handler
        clearButton.clicked += OnClearButtonClicked;
        
        // Add hover effect
        clearButton.RegisterCallback<MouseEnterEvent>((evt) =>
        {
            // Hover inverts the scheme; the leave handler restores the resting colours.
            clearButton.style.backgroundColor = COLOR_BUTTON_HOVER;
            clearButton.style.color = COLOR_BACKGROUND;
        });
        
        clearButton.RegisterCallback<MouseLeaveEvent>((evt) =>
        {
            clearButton.style.backgroundColor = COLOR_BUTTON_BG;
            clearButton.style.color = COLOR_TEXT;
        });
        
        Add(clearButton);
    }

    /// <summary>
    /// Builds the two 8 px round peak markers, hidden until a peak exists. PickingMode.Ignore lets
    /// pointer events pass through to the elements beneath.
    /// </summary>
    private void CreatePeakDots()
    {
        // HP peak dot
        peakHPDot = new VisualElement();
        peakHPDot.name = "peak-powerKW-dot";
        peakHPDot.style.position = Position.Absolute;
        peakHPDot.style.width = 8;
        peakHPDot.style.height = 8;
        peakHPDot.style.borderTopLeftRadius = 4;
        peakHPDot.style.borderTopRightRadius = 4;
        peakHPDot.style.borderBottomLeftRadius = 4;
        peakHPDot.style.borderBottomRightRadius = 4;
        peakHPDot.style.backgroundColor = COLOR_HP;
        peakHPDot.style.borderTopWidth = 2;
        peakHPDot.style.borderBottomWidth = 2;
        peakHPDot.style.borderLeftWidth = 2;
        peakHPDot.style.borderRightWidth = 2;
        peakHPDot.style.borderTopColor = COLOR_PEAK;
        peakHPDot.style.borderBottomColor = COLOR_PEAK;
        peakHPDot.style.borderLeftColor = COLOR_PEAK;
        peakHPDot.style.borderRightColor = COLOR_PEAK;
        peakHPDot.style.display = DisplayStyle.None;
        peakHPDot.pickingMode = PickingMode.Ignore;
        Add(peakHPDot);

        // Torque peak dot
        peakTorqueDot = new VisualElement();
        peakTorqueDot.name = "peak-torque-dot";
        peakTorqueDot.style.position = Position.Absolute;
        peakTorqueDot.style.width = 8;
        peakTorqueDot.style.height = 8;
        peakTorqueDot.style.borderTopLeftRadius = 4;
        peakTorqueDot.style.borderTopRightRadius = 4;
        peakTorqueDot.style.borderBottomLeftRadius = 4;
        peakTorqueDot.style.borderBottomRightRadius = 4;
        peakTorqueDot.style.backgroundColor = COLOR_TORQUE;
        peakTorqueDot.style.borderTopWidth = 2;
        peakTorqueDot.style.borderBottomWidth = 2;
        peakTorqueDot.style.borderLeftWidth = 2;
        peakTorqueDot.style.borderRightWidth = 2;
        peakTorqueDot.style.borderTopColor = COLOR_PEAK;
        peakTorqueDot.style.borderBottomColor = COLOR_PEAK;
        peakTorqueDot.style.borderLeftColor = COLOR_PEAK;
        peakTorqueDot.style.borderRightColor = COLOR_PEAK;
        peakTorqueDot.style.display = DisplayStyle.None;
        peakTorqueDot.pickingMode = PickingMode.Ignore;
        Add(peakTorqueDot);
    }

    /// <summary>
    /// Bottom-centre stats line. UpdateStatsDisplay runs before Add so the label has text on its
    /// first frame.
    /// </summary>
    private void CreateStatsLabel()
    {
        statsLabel = new Label();
        statsLabel.name = "dyno-stats-label";
        statsLabel.style.position = Position.Absolute;
        statsLabel.style.left = 0;
        statsLabel.style.right = 0;
        statsLabel.style.bottom = 2;
        statsLabel.style.height = 28;
        statsLabel.style.fontSize = 14;
        statsLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        statsLabel.style.color = COLOR_TEXT;
        statsLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        statsLabel.pickingMode = PickingMode.Ignore;
        UpdateStatsDisplay();
        Add(statsLabel);
    }

    /// <summary>
    /// Builds the Y and X axis overlays with flex layout instead of painted text.
    /// </summary>
    private void CreateAxisLabels()
    {
        leftAxisContainer = new VisualElement();
        leftAxisContainer.name = "left-axis-container";
        leftAxisContainer.style.position = Position.Absolute;
        leftAxisContainer.style.left = 0;
        // The 12% width and the 8% top match MARGIN_LEFT_PCT and MARGIN_TOP_PCT; the 74% height is
        // what remains after the top and bottom margins, so the container spans the plot height.
        leftAxisContainer.style.width = Length.Percent(12);
        leftAxisContainer.style.top = Length.Percent(8);
        leftAxisContainer.style.height = Length.Percent(74);
        leftAxisContainer.style.flexDirection = FlexDirection.Column;
        leftAxisContainer.style.alignItems = Align.Center;
        leftAxisContainer.style.justifyContent = Justify.FlexStart;
        leftAxisContainer.pickingMode = PickingMode.Ignore;
        Add(leftAxisContainer);

        yMaxLabel = new Label();
        yMaxLabel.name = "dyno-y-max-label";
        yMaxLabel.text = "200";
        yMaxLabel.style.fontSize = 11;
        yMaxLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        yMaxLabel.style.color = COLOR_TEXT;
        yMaxLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        yMaxLabel.pickingMode = PickingMode.Ignore;
        leftAxisContainer.Add(yMaxLabel);

        // The spacers above and below, each with flexGrow 1, keep the rotated axis title centred
        // vertically between the max label and the bottom.
        var yTopSpacer = new VisualElement();
        yTopSpacer.style.flexGrow = 1;
        leftAxisContainer.Add(yTopSpacer);

        yAxisLabel = new Label();
        yAxisLabel.name = "dyno-y-axis-label";
        yAxisLabel.text = AxisTitle();
        yAxisLabel.style.fontSize = 9;
        yAxisLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        yAxisLabel.style.color = COLOR_TEXT_DIM;
        yAxisLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        yAxisLabel.style.rotate = new Rotate(-90f);
        yAxisLabel.pickingMode = PickingMode.Ignore;
        leftAxisContainer.Add(yAxisLabel);

        var yBottomSpacer = new VisualElement();
        yBottomSpacer.style.flexGrow = 1;
        leftAxisContainer.Add(yBottomSpacer);

        bottomAxisContainer = new VisualElement();
        bottomAxisContainer.name = "bottom-axis-container";
        bottomAxisContainer.style.position = Position.Absolute;
        // The 12% offset and 84% width match the plot's horizontal span, so SpaceBetween puts
        // "RPM" at the left edge and the max RPM at the right edge.
        bottomAxisContainer.style.left = Length.Percent(12);
        bottomAxisContainer.style.width = Length.Percent(84);
        bottomAxisContainer.style.bottom = 56;
        bottomAxisContainer.style.height = 16;
        bottomAxisContainer.style.flexDirection = FlexDirection.Row;
        bottomAxisContainer.style.alignItems = Align.Center;
        bottomAxisContainer.style.justifyContent = Justify.SpaceBetween;
        bottomAxisContainer.pickingMode = PickingMode.Ignore;
        Add(bottomAxisContainer);

        xAxisLabel = new Label();
        xAxisLabel.name = "dyno-x-axis-label";
        xAxisLabel.text = "RPM";
        xAxisLabel.style.fontSize = 10;
        xAxisLabel.style.unityTextAlign = TextAnchor.MiddleLeft;
        xAxisLabel.style.color = COLOR_TEXT_DIM;
        xAxisLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        xAxisLabel.pickingMode = PickingMode.Ignore;
        bottomAxisContainer.Add(xAxisLabel);

        xMaxLabel = new Label();
        xMaxLabel.name = "dyno-x-max-label";
        xMaxLabel.text = "8000";
        xMaxLabel.style.fontSize = 11;
        xMaxLabel.style.unityTextAlign = TextAnchor.MiddleRight;
        xMaxLabel.style.color = COLOR_TEXT;
        xMaxLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        xMaxLabel.pickingMode = PickingMode.Ignore;
        bottomAxisContainer.Add(xMaxLabel);
    }

    /// <summary>
    /// Per-frame entry point. It updates the X range from revLimit, advances the pull state
    /// machine, stores a sample if allowed, then refreshes the stats (throttled) and the peak dots.
    /// Negative values are clamped only for storage, so the stats show the raw current values.
    /// </summary>
    public void UpdateData(float rpm, float powerKW, float torque, bool engineRunning, float revLimit, float throttle = 0f)
    {
        // Store current values
        currentPowerKW = powerKW;
        currentTorque = torque;
        isEngineRunning = engineRunning;

        // Update scale dynamically based on config revLimit
        float newMax = Mathf.Max(revLimit, minRPM + 1000f);
        if (!Mathf.Approximately(maxRPM, newMax))
        {
            maxRPM = newMax;
            layoutDirty = true;
            UpdateMaxValueLabels();
            MarkDirtyRepaint();
        }

        // With revLimit 7000 the cutoff is 6790 RPM.
        bool atRevLimit = rpm >= revLimit * PULL_REVLIMIT_FACTOR;
        bool atWOT = engineRunning && throttle >= PULL_LOAD_THRESHOLD && rpm > 500f;

        // Transitions run before the sampling check below. A pull therefore stores its first
        // sample on the same call that starts it, and stores nothing on the call that reaches the
        // rev-limit cutoff.
        switch (pullState)
        {
            case PullState.Idle:
                if (atWOT)
                {
                    StartNewPull();
                    pullState = PullState.Recording;
                }
                break;
            // Lifting the throttle does not end a recording; only an engine stop or reaching the
            // rev-limit cutoff leaves this state.
            case PullState.Recording:
                if (!engineRunning)
                {
                    lastSampledRPM = 0f;
                    pullState = PullState.Idle;
                }
                else if (atRevLimit)
                {
                    lastSampledRPM = 0f;
                    pullState = PullState.Cooldown;
                }
                break;
            case PullState.Cooldown:
                // With revLimit 7000 the threshold is min(2500, 5250) = 2500; with revLimit 3000
                // it is min(2500, 2250) = 2250. A new pull cannot start until RPM falls below it.
                float cooldownThreshold = Mathf.Min(PULL_COOLDOWN_RPM, revLimit * 0.75f);
                if (!engineRunning || rpm < cooldownThreshold)
                {
                    pullState = PullState.Idle;
                }
                break;
        }

        // Sampling requires Recording, more than 500 RPM, at least 50 RPM above the last sample
        // and fewer than 500 stored points. If RPM falls, nothing is stored until it climbs back
        // past the last sample plus 50.
        if (pullState == PullState.Recording && rpm > 500 && (rpm - lastSampledRPM) >= MIN_RPM_DELTA && currentPull.points.Count < MAX_POINTS_PER_PULL)
        {
            // Clamp negative values to zero - during engine braking (WOT off),
            // power and torque go negative but the graph should start at zero.
            powerKW = Mathf.Max(0f, powerKW);
            torque = Mathf.Max(0f, torque);

            currentPull.AddPoint(rpm, powerKW, torque);
            lastSampledRPM = rpm;
            
            // Called after the clamp, so only non-negative values can grow the Y axis.
            CheckYAxisScaling(powerKW, torque);

            MarkDirtyRepaint();
        }

        // Update stats text and peak dots less frequently to reduce GC pressure from long strings
        float currentTime = Time.realtimeSinceStartup;
        if (currentTime - lastStatsUpdateTime >= STATS_UPDATE_INTERVAL)
        {
            UpdateStatsDisplay();
            lastStatsUpdateTime = currentTime;
        }

        // Runs on every call, not throttled, so the dots follow the peaks, which change only when
        // a point is added.
        UpdatePeakDotPositions();
    }

    /// <summary>
    /// Replaces both ends when either one differs and refreshes the labels and the drawing.
    /// UpdateData later replaces maxRPM again whenever it differs from its revLimit-derived value.
    /// </summary>
    public void SetRPMRange(float min, float max)
    {
        if (!Mathf.Approximately(minRPM, min) || !Mathf.Approximately(maxRPM, max))
        {
            minRPM = min;
            maxRPM = max;
            layoutDirty = true;
            UpdateMaxValueLabels();
            MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// Empties both pulls and resets the Y scale and the shown values but keeps pullState, so
    /// clearing mid-pull keeps recording. The dots are hidden directly because
    /// UpdatePeakDotPositions is not called here.
    /// </summary>
    public void ClearData()
    {
        currentPull.Clear();
        previousPull.Clear();
        maxY = INITIAL_Y_MAX;
        lastSampledRPM = 0f;
        currentPowerKW = 0f;
        currentTorque = 0f;
        peakHPDot.style.display = DisplayStyle.None;
        peakTorqueDot.style.display = DisplayStyle.None;
        UpdateStatsDisplay();
        UpdateMaxValueLabels();
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Local data is cleared before listeners are notified, so handlers see the emptied graph.
    /// </summary>
    private void OnClearButtonClicked()
    {
        ClearData();
        // Fire the event to notify listeners (e.g., game state reset)
        OnClearRequested?.Invoke();
    }

    /// <summary>
    /// Moves a non-empty current pull to the previous slot and reuses the old previous pull's
    /// instance, now cleared, as the new current one. If the current pull is empty, the previous
    /// pull is kept unchanged.
    /// </summary>
    private void StartNewPull()
    {
        if (currentPull.points.Count > 0)
        {
            var temp = previousPull;
            previousPull = currentPull;
            currentPull = temp;
            currentPull.Clear();
        }
        
        lastSampledRPM = 0f;

        MarkDirtyRepaint();
    }

    // ---------- Display unit helpers ----------
    // Data is stored internally in kW (and Nm for torque); convert on render/stats.
    private static float ShownPower(float kW) { return DisplayUnits.ToDisplay(UnitQuantity.Power, kW); }
    /// <summary>
    /// These helpers keep kW and Nm as the stored units; every drawn or printed value goes through
    /// them.
    /// </summary>
    private static float ShownTorque(float nm) { return DisplayUnits.ToDisplay(UnitQuantity.Torque, nm); }
    private static string AxisTitle() { return DisplayUnits.Symbol(UnitQuantity.Power) + " / " + DisplayUnits.Symbol(UnitQuantity.Torque); }

    /// <summary>Re-render cached data when the user switches display units.</summary>
    private void CheckDisplayUnits()
    {
        // Polled every 250 ms from the constructor; returns at once unless the revision has
        // changed since the last check.
        if (unitsRevision == DisplayUnits.Revision) return;
        unitsRevision = DisplayUnits.Revision;

        // Shown values changed -> re-derive the Y ceiling from the cached points.
        maxY = INITIAL_Y_MAX;
        foreach (var pull in new[] { previousPull, currentPull })
            foreach (var p in pull.points)
                CheckYAxisScaling(p.powerKW, p.torque);

        if (yAxisLabel != null)
            yAxisLabel.text = AxisTitle();

        // The Y scale may have changed, so the labels, dot positions and curves are all refreshed.
        layoutDirty = true;
        UpdateStatsDisplay();
        UpdateMaxValueLabels();
        UpdatePeakDotPositions();
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Grows maxY to the next multiple of 100 once the larger shown value exceeds 95% of it. With
    /// maxY 200, a value of 192 (above 190) rounds to 200, which is not larger, so nothing changes.
    /// A value of 215 gives 300. The axis never shrinks here.
    /// </summary>
    private void CheckYAxisScaling(float powerKW, float torque)
    {
        float shownMax = Mathf.Max(ShownPower(powerKW), ShownTorque(torque));
        float threshold = maxY * Y_SCALE_EXPAND_THRESHOLD;

        if (shownMax > threshold)
        {
            float newMax = Mathf.Ceil(shownMax / 100f) * 100f;
            newMax = Mathf.Max(newMax, MIN_Y_MAX);

            if (newMax > maxY)
            {
                maxY = newMax;
                layoutDirty = true;
                UpdateMaxValueLabels();
            }
        }
    }

    /// <summary>
    /// Builds a rich-text line with current and peak power and torque, colour tags matching the
    /// curve colours. The peaks come from the current pull only. It returns early while the label
    /// is not yet created, since CreateStatsLabel calls it during construction.
    /// </summary>
    private void UpdateStatsDisplay()
    {
        if (statsLabel == null) return;

        string hpNow = DisplayUnits.FormatNumber(ShownPower(currentPowerKW), 0, false);
        string tqNow = DisplayUnits.FormatNumber(ShownTorque(currentTorque), 0, false);
        string hpPeak = DisplayUnits.FormatNumber(ShownPower(currentPull.peakPowerKW), 0, false);
        string tqPeak = DisplayUnits.FormatNumber(ShownTorque(currentPull.peakTorque), 0, false);
        string pwrSym = DisplayUnits.Symbol(UnitQuantity.Power);
        string torSym = DisplayUnits.Symbol(UnitQuantity.Torque);

        statsLabel.text = $"<color=#6B9E77><size=14>PWR:{hpNow}</size></color> <color=#E0A852><size=14>TQ:{tqNow}</size></color> | <size=14>MAX:</size><color=#6B9E77><size=14>{hpPeak} {pwrSym}</size></color> <color=#E0A852><size=14>{tqPeak} {torSym}</size></color>";
    }

    /// <summary>
    /// Null checks let it run before CreateAxisLabels has made the labels; the constructor calls it
    /// only afterwards.
    /// </summary>
    private void UpdateMaxValueLabels()
    {
        if (yMaxLabel != null)
        {
            yMaxLabel.text = string.Format("{0:F0}", maxY);
        }
        if (xMaxLabel != null)
        {
            xMaxLabel.text = string.Format("{0:F0}", maxRPM);
        }
    }

    /// <summary>
    /// Places each dot centred on its peak, the -4 being half its 8 px size. It returns before the
    /// first layout, when graphWidth or graphHeight is still 0.
    /// </summary>
    private void UpdatePeakDotPositions()
    {
        if (graphWidth <= 0 || graphHeight <= 0) return;

        // Position HP peak dot
        if (currentPull.peakPowerKW > 0)
        {
            float x = RpmToPixelX(currentPull.peakHPRpm) - 4; // Center the dot
            float y = ValueToPixelY(ShownPower(currentPull.peakPowerKW)) - 4;
            peakHPDot.style.left = x;
            peakHPDot.style.top = y;
            peakHPDot.style.display = DisplayStyle.Flex;
        }
        else
        {
            peakHPDot.style.display = DisplayStyle.None;
        }

        // Position torque peak dot
        if (currentPull.peakTorque > 0)
        {
            float x = RpmToPixelX(currentPull.peakTorqueRpm) - 4; // Center the dot
            float y = ValueToPixelY(ShownTorque(currentPull.peakTorque)) - 4;
            peakTorqueDot.style.left = x;
            peakTorqueDot.style.top = y;
            peakTorqueDot.style.display = DisplayStyle.Flex;
        }
        else
        {
            peakTorqueDot.style.display = DisplayStyle.None;
        }
    }

    /// <summary>
    /// Resolved sizes can be NaN or zero before the first layout; those are ignored so the cached
    /// rectangle keeps its last valid values.
    /// </summary>
    private void OnGeometryChanged(GeometryChangedEvent evt)
    {
        // Only recalculate layout if actual size changed
        float newWidth = resolvedStyle.width;
        float newHeight = resolvedStyle.height;

        // Guard against NaN values during startup
        if (float.IsNaN(newWidth) || float.IsNaN(newHeight) || newWidth <= 0 || newHeight <= 0) return;

        if (!Mathf.Approximately(newWidth, cachedWidth) || !Mathf.Approximately(newHeight, cachedHeight))
        {
            cachedWidth = newWidth;
            cachedHeight = newHeight;
            layoutDirty = true;
            RecalculateLayout();
            MarkDirtyRepaint();
        }
    }

    /// <summary>
    /// Converts the margin fractions to pixels from the cached size and clears layoutDirty. The
    /// plot rectangle depends only on the size, not on the RPM or Y range.
    /// </summary>
    private void RecalculateLayout()
    {
        if (cachedWidth <= 0 || cachedHeight <= 0) return;

        graphLeft = cachedWidth * MARGIN_LEFT_PCT;
        graphTop = cachedHeight * MARGIN_TOP_PCT;
        graphWidth = cachedWidth * (1.0f - MARGIN_LEFT_PCT - MARGIN_RIGHT_PCT);
        graphHeight = cachedHeight * (1.0f - MARGIN_TOP_PCT - MARGIN_BOTTOM_PCT);

        layoutDirty = false;
    }

    /// <summary>
    /// InverseLerp clamps to 0..1, so RPM outside the range pins to the left or right edge; if
    /// minRPM equals maxRPM it returns 0.
    /// </summary>
    private float RpmToPixelX(float rpm)
    {
        // Linear scaling including 0
        float normalized = Mathf.InverseLerp(minRPM, maxRPM, rpm);
        return graphLeft + normalized * graphWidth;
    }

    /// <summary>
    /// Y is inverted because pixel rows grow downward; values above maxY are clamped to the top
    /// edge.
    /// </summary>
    private float ValueToPixelY(float value)
    {
        // Linear scaling including 0
        float normalized = Mathf.InverseLerp(0f, maxY, value);
        return graphTop + (1.0f - normalized) * graphHeight;
    }

    /// <summary>
    /// Paints in back-to-front order: background, grid, previous pull, current pull, then the
    /// border. The current pull is thus drawn over the previous one, and the border over curve ends
    /// at the plot edges.
    /// </summary>
    private void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        var painter = mgc.painter2D;

        // Nothing is painted until OnGeometryChanged has cached a valid size.
        if (cachedWidth <= 0 || cachedHeight <= 0) return;

        if (layoutDirty)
        {
            RecalculateLayout();
        }

        // Draw background
        DrawBackground(painter);

        // Draw grid
        DrawGrid(painter);

        // Draw axis labels
        DrawAxisLabels(mgc);

        // Draw previous pull
        DrawPull(painter, previousPull, COLOR_PREVIOUS, 1.5f);

        // Draw current pull
        DrawCurrentPull(painter);

        // Draw border
        DrawBorder(painter);
    }

    private void DrawBackground(Painter2D painter)
    {
        painter.fillColor = COLOR_BACKGROUND;
        painter.BeginPath();
        painter.MoveTo(new Vector2(graphLeft, graphTop));
        painter.LineTo(new Vector2(graphLeft + graphWidth, graphTop));
        painter.LineTo(new Vector2(graphLeft + graphWidth, graphTop + graphHeight));
        painter.LineTo(new Vector2(graphLeft, graphTop + graphHeight));
        painter.ClosePath();
        painter.Fill();
    }

    /// <summary>
    /// Lines are evenly spaced by pixel, not by value, so they don't fall on round RPM or Y values.
    /// </summary>
    private void DrawGrid(Painter2D painter)
    {
        painter.strokeColor = COLOR_GRID;
        painter.lineWidth = 1f;

        // Vertical lines from left to right
        for (int i = 0; i <= GRID_LINES_X; i++)
        {
            float x = graphLeft + (i * graphWidth) / GRID_LINES_X;
            painter.BeginPath();
            painter.MoveTo(new Vector2(x, graphTop));
            painter.LineTo(new Vector2(x, graphTop + graphHeight));
            painter.Stroke();
        }

        // Horizontal lines from top to bottom
        for (int i = 0; i <= GRID_LINES_Y; i++)
        {
            float y = graphTop + (i * graphHeight) / GRID_LINES_Y;
            painter.BeginPath();
            painter.MoveTo(new Vector2(graphLeft, y));
            painter.LineTo(new Vector2(graphLeft + graphWidth, y));
            painter.Stroke();
        }
    }

    private void DrawAxisLabels(MeshGenerationContext mgc)
    {
        // Axis text labels are drawn by UIToolkit Label overlay elements
    }

    /// <summary>
    /// Draws both curves of a pull in one colour and width; used for the previous pull. A pull with
    /// fewer than two points has no segment and is skipped.
    /// </summary>
    private void DrawPull(Painter2D painter, DynoPull pull, Color color, float lineWidth)
    {
        if (pull.points.Count < 2) return;

        painter.strokeColor = color;
        painter.lineWidth = lineWidth;
        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;

        // Draw power curve
        painter.BeginPath();
        // Points are already in increasing RPM order from sampling, so connecting them in list
        // order gives a left-to-right line.
        for (int i = 0; i < pull.points.Count; i++)
        {
            var point = pull.points[i];
            float x = RpmToPixelX(point.rpm);
            float y = ValueToPixelY(ShownPower(point.powerKW));

            if (i == 0)
                painter.MoveTo(new Vector2(x, y));
            else
                painter.LineTo(new Vector2(x, y));
        }
        painter.Stroke();

        // Draw torque curve
        painter.BeginPath();
        for (int i = 0; i < pull.points.Count; i++)
        {
            var point = pull.points[i];
            float x = RpmToPixelX(point.rpm);
            float y = ValueToPixelY(ShownTorque(point.torque));

            if (i == 0)
                painter.MoveTo(new Vector2(x, y));
            else
                painter.LineTo(new Vector2(x, y));
        }
        painter.Stroke();
    }

    /// <summary>
    /// Same path building as DrawPull but with separate colours, and 2 px instead of 1.5, so the
    /// power and torque curves of the live pull are distinguishable.
    /// </summary>
    private void DrawCurrentPull(Painter2D painter)
    {
        if (currentPull.points.Count < 2) return;

        painter.lineCap = LineCap.Round;
        painter.lineJoin = LineJoin.Round;

        // Draw power curve
        painter.strokeColor = COLOR_HP;
        painter.lineWidth = 2f;
        painter.BeginPath();
        for (int i = 0; i < currentPull.points.Count; i++)
        {
            var point = currentPull.points[i];
            float x = RpmToPixelX(point.rpm);
            float y = ValueToPixelY(ShownPower(point.powerKW));

            if (i == 0)
                painter.MoveTo(new Vector2(x, y));
            else
                painter.LineTo(new Vector2(x, y));
        }
        painter.Stroke();

        // Draw torque curve
        painter.strokeColor = COLOR_TORQUE;
        painter.lineWidth = 2f;
        painter.BeginPath();
        for (int i = 0; i < currentPull.points.Count; i++)
        {
            var point = currentPull.points[i];
            float x = RpmToPixelX(point.rpm);
            float y = ValueToPixelY(ShownTorque(point.torque));

            if (i == 0)
                painter.MoveTo(new Vector2(x, y));
            else
                painter.LineTo(new Vector2(x, y));
        }
        painter.Stroke();
    }

    /// <summary>
    /// Stroked after the curves so the frame stays visible even where a clamped curve runs along
    /// the plot edge.
    /// </summary>
    private void DrawBorder(Painter2D painter)
    {
        painter.strokeColor = COLOR_BORDER;
        painter.lineWidth = 1f;
        painter.BeginPath();
        painter.MoveTo(new Vector2(graphLeft, graphTop));
        painter.LineTo(new Vector2(graphLeft + graphWidth, graphTop));
        painter.LineTo(new Vector2(graphLeft + graphWidth, graphTop + graphHeight));
        painter.LineTo(new Vector2(graphLeft, graphTop + graphHeight));
        painter.ClosePath();
        painter.Stroke();
    }
}
