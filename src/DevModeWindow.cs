/*
 * Builds a floating developer window entirely in UI Toolkit code: a title bar with collapse and
 * close buttons, above a scroll view that holds three foldout sections (truth inspector,
 * auto-tune, debug capture). The constructor builds every widget once and exposes the controls as
 * public properties. Their owner must attach click and slider handlers and keep the value labels
 * current, because this class only sets starting values. Truth rows are registered by string id
 * and then updated through that id. Dragging runs on the title bar with pointer capture and is
 * clamped so the bar stays reachable inside the parent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Draggable, collapsible developer console window.
/// Builds itself from UI Toolkit C# code.
/// </summary>
public class DevModeWindow : VisualElement
{
    // Auto-Tune buttons
    public Button fillVeBtn    { get; private set; }
    public Button fillLambdaBtn { get; private set; }
    public Button fillSparkBtn { get; private set; }
    public Button fillEnrichBtn { get; private set; }
    public Button fillAllBtn   { get; private set; }
    public Button revertBtn    { get; private set; }

    // Auto-Tune controls
    public Button nudgeBtn { get; private set; }
    public Slider knockMarginSlider { get; private set; }
    public Label knockMarginValueLabel { get; private set; }
    public Label autoTuneStatus { get; private set; }

    // Capture controls
    public Button captureBtn { get; private set; }
    public Slider rateSlider { get; private set; }
    public Label rateValueLabel { get; private set; }
    public Label captureStatus { get; private set; }
    public Label captureSamples { get; private set; }
    public Label capturePath { get; private set; }

    // Window state
    public bool Collapsed { get; private set; }

    // Callbacks from the manager
    public event Action OnCloseRequested;

    // Widget tracking so the manager can update values generically
    private readonly Dictionary<string, Label> truthValues = new Dictionary<string, Label>();
    /// <summary>
    /// Content area of the truth foldout. AddTruthGroup and AddTruthRow append here in call order,
    /// so groups and rows appear in the order they are added.
    /// </summary>
    private VisualElement truthContent;
    private VisualElement titleBar;
    private VisualElement body;
    private Button collapseBtn;

    // Drag state
    private bool isDragging;
    /// <summary>
    /// The pointer and window positions at pointer down. Each move recomputes the position from
    /// these two values rather than summing per-event deltas.
    /// </summary>
    private Vector2 pointerStart;
    private Vector2 windowStart;

    /// <summary>
    /// The title bar is added before the body so it sits above it. Collapsing hides only the body,
    /// leaving the bar to drag and expand again. The window starts absolutely placed at 60,60
    /// within its parent.
    /// </summary>
    public DevModeWindow()
    {
        AddToClassList("dev-window");
        style.position = Position.Absolute;
        style.left = 60;
        style.top = 60;

        BuildTitleBar();
        body = new VisualElement();
        body.AddToClassList("dev-window__body");

        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("dev-window__scroll");
        body.Add(scroll);

        // --- Truth Inspector section ---
        truthContent = BuildSection(scroll, "TRUTH INSPECTOR");

        // --- Auto-Tune section ---
        BuildAutoTuneSection(scroll);

        // --- Capture section ---
        BuildCaptureSection(scroll);

        Add(body);
    }

    private void BuildTitleBar()
    {
        titleBar = new VisualElement();
        titleBar.AddToClassList("dev-window__titlebar");

        var title = new Label("DEVELOPER MODE");
        title.AddToClassList("dev-window__title");
        titleBar.Add(title);

        // The glyph swaps between "—" and "+" in ToggleCollapsed to show which action the next
        // click performs.
        collapseBtn = new Button(() => ToggleCollapsed()) { text = "—" };
        collapseBtn.AddToClassList("dev-window__btn");
        titleBar.Add(collapseBtn);

        // Close only raises the event; the window never removes itself, and with no subscriber the
        // click does nothing.
        var closeBtn = new Button(() => OnCloseRequested?.Invoke()) { text = "×" };
        closeBtn.AddToClassList("dev-window__btn");
        closeBtn.AddToClassList("dev-window__btn--close");
        titleBar.Add(closeBtn);

        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp);
        // If capture is lost without a pointer-up, this clears the flag so later moves don't keep
        // dragging the window.
        titleBar.RegisterCallback<PointerCaptureOutEvent>(_ => isDragging = false);

        Add(titleBar);
    }

    private VisualElement BuildSection(VisualElement parent, string title)
    {
        // value = true starts the foldout expanded. Returning contentContainer puts the callers'
        // children inside the part that folds away.
        var foldout = new Foldout { text = title, value = true };
        foldout.AddToClassList("dev-section");
        parent.Add(foldout);
        return foldout.contentContainer;
    }

    private void BuildAutoTuneSection(VisualElement parent)
    {
        var section = BuildSection(parent, "AUTO-TUNE");

        // Individual autofill buttons
        var autoRow = new VisualElement();
        autoRow.AddToClassList("dev-btn-row");
        fillVeBtn = MakeButton(autoRow, "VE", "dev-btn");
        fillLambdaBtn = MakeButton(autoRow, "λ", "dev-btn");
        fillSparkBtn = MakeButton(autoRow, "SPARK", "dev-btn");
        fillEnrichBtn = MakeButton(autoRow, "ENRICH", "dev-btn");
        section.Add(autoRow);

        fillAllBtn = MakeButton(section, "OPTIMIZE ALL", "dev-btn", "dev-btn--primary");

        // Knock margin slider
        var knockRow = new VisualElement();
        knockRow.AddToClassList("dev-row");
        var knockLabel = new Label("Knock margin");
        knockLabel.AddToClassList("dev-row__label");
        knockRow.Add(knockLabel);
        // Range 0–5 with default 2.0. The label text is written to match the default because
        // nothing here syncs it to the slider.
        knockMarginSlider = new Slider(0f, 5f, SliderDirection.Horizontal, 0f);
        knockMarginSlider.value = 2.0f;
        knockMarginSlider.AddToClassList("dev-slider");
        knockRow.Add(knockMarginSlider);
        knockMarginValueLabel = new Label("2.0°");
        knockMarginValueLabel.AddToClassList("dev-row__value");
        knockRow.Add(knockMarginValueLabel);
        section.Add(knockRow);

        // Nudge + revert row
        var nudgeRow = new VisualElement();
        nudgeRow.AddToClassList("dev-btn-row");
        nudgeBtn = MakeButton(nudgeRow, "NUDGE VE FROM TRIM", "dev-btn");
        revertBtn = MakeButton(nudgeRow, "REVERT", "dev-btn", "dev-btn--danger");
        // Revert starts disabled; enabling it is left to whoever owns the window.
        revertBtn.SetEnabled(false);
        section.Add(nudgeRow);

        autoTuneStatus = new Label("Ready.");
        autoTuneStatus.AddToClassList("dev-status");
        section.Add(autoTuneStatus);
    }

    private void BuildCaptureSection(VisualElement parent)
    {
        var section = BuildSection(parent, "DEBUG CAPTURE");

        // Rate slider
        var rateRow = new VisualElement();
        rateRow.AddToClassList("dev-row");
        var rateLabel = new Label("Rate");
        rateLabel.AddToClassList("dev-row__label");
        rateRow.Add(rateLabel);
        // Range 0.5–30 per second, default 10, with a hand-matched label as for the knock slider.
        rateSlider = new Slider(0.5f, 30f, SliderDirection.Horizontal, 0f);
        rateSlider.value = 10f;
        rateSlider.AddToClassList("dev-slider");
        rateRow.Add(rateSlider);
        rateValueLabel = new Label("10.0/s");
        rateValueLabel.AddToClassList("dev-row__value");
        rateRow.Add(rateValueLabel);
        section.Add(rateRow);

        captureBtn = MakeButton(section, "START CAPTURE", "dev-btn", "dev-btn--primary");

        // Status row
        var statusRow = new VisualElement();
        statusRow.AddToClassList("dev-row");
        captureStatus = new Label("IDLE");
        captureStatus.AddToClassList("dev-row__label");
        statusRow.Add(captureStatus);
        captureSamples = new Label("");
        captureSamples.AddToClassList("dev-row__value");
        statusRow.Add(captureSamples);
        section.Add(statusRow);

        capturePath = new Label("");
        capturePath.AddToClassList("dev-status");
        section.Add(capturePath);
    }

    /// <summary>
    /// Adds each class in the given order and attaches the button to the parent. No click handler
    /// is set, so callers wire clicks through the returned button.
    /// </summary>
    private static Button MakeButton(VisualElement parent, string text, params string[] classes)
    {
        var btn = new Button { text = text };
        foreach (var cls in classes)
            btn.AddToClassList(cls);
        parent.Add(btn);
        return btn;
    }

    // --- Truth Inspector ---

    public void AddTruthGroup(string title)
    {
        var header = new Label(title);
        header.AddToClassList("dev-group-header");
        truthContent.Add(header);
    }

    public void AddTruthRow(string id, string label)
    {
        var row = new VisualElement();
        row.AddToClassList("dev-row");
        var nameLabel = new Label(label);
        nameLabel.AddToClassList("dev-row__label");
        row.Add(nameLabel);
        var valueLabel = new Label("--");
        valueLabel.AddToClassList("dev-row__value");
        row.Add(valueLabel);
        truthContent.Add(row);
        // The indexer overwrites, so a repeated id points at the newest row. The older row stays
        // on screen but is no longer updated.
        truthValues[id] = valueLabel;
    }

    public void SetTruthValue(string id, string value, DevSeverity severity = DevSeverity.Neutral)
    {
        // An unregistered id is ignored silently rather than throwing.
        if (!truthValues.TryGetValue(id, out var label)) return;
        label.text = value;
        // All three classes are switched on every call, so at most one is active and Neutral
        // clears them all. For example, Warn followed by Ok removes dev-value--warn and adds
        // dev-value--ok.
        label.EnableInClassList("dev-value--ok", severity == DevSeverity.Ok);
        label.EnableInClassList("dev-value--warn", severity == DevSeverity.Warn);
        label.EnableInClassList("dev-value--bad", severity == DevSeverity.Bad);
    }

    // --- Window state ---

    public void ToggleCollapsed()
    {
        Collapsed = !Collapsed;
        // DisplayStyle.None takes the body out of layout, so the window shrinks to just its title
        // bar.
        body.style.display = Collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        collapseBtn.text = Collapsed ? "+" : "—";
    }

    // --- Drag handling ---

    private void OnTitlePointerDown(PointerDownEvent evt)
    {
        // Presses on the collapse or close buttons must click rather than start a drag.
        if (evt.target is Button) return;
        isDragging = true;
        pointerStart = evt.position;
        windowStart = new Vector2(resolvedStyle.left, resolvedStyle.top);
        // Capturing routes later move and up events to the title bar even when the pointer leaves
        // it during a fast drag.
        titleBar.CapturePointer(evt.pointerId);
        // Moves this element to the end of its parent's children so it draws over sibling windows.
        BringToFront();
        evt.StopPropagation();
    }

    private void OnTitlePointerMove(PointerMoveEvent evt)
    {
        if (!isDragging) return;
        // For example, a press at (100,50) with the window at (60,60), then a move to (130,40),
        // gives a delta of (30,-10) and a new position of left 90, top 50.
        Vector2 delta = (Vector2)evt.position - pointerStart;
        float newLeft = windowStart.x + delta.x;
        float newTop = windowStart.y + delta.y;

        if (parent != null)
        {
            // The title height is at least 24 px even if the bar reports less. Left is clamped so
            // 60 px stays visible on either edge, and top keeps the whole title bar inside the
            // parent. For example, a 300-wide window in an 800-wide parent gets left clamped to
            // [-240, 740].
            float titleHeight = Mathf.Max(titleBar.resolvedStyle.height, 24f);
            float windowWidth = resolvedStyle.width;
            newLeft = Mathf.Clamp(newLeft, -windowWidth + 60f, parent.resolvedStyle.width - 60f);
            newTop = Mathf.Clamp(newTop, 0f, parent.resolvedStyle.height - titleHeight);
        }

        style.left = newLeft;
        style.top = newTop;
        evt.StopPropagation();
    }

    private void OnTitlePointerUp(PointerUpEvent evt)
    {
        // An up event without a drag, such as after pressing a title-bar button, is left to
        // propagate.
        if (!isDragging) return;
        isDragging = false;
        titleBar.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }
}
