/*
 * Looks up the dashboard's named UI elements under root, caches them in fields, and wires a few
 * click and layout callbacks. Page-specific lookups are delegated to helper query methods, and a
 * live dyno graph element is built and attached if its container exists. The final step registers
 * geometry callbacks that read the fields just assigned, so root must be set first and the lookups
 * must come before it. At runtime those callbacks keep several boxes square, fit the turbo gauge
 * into its area, and stretch two panels to fill the rest of their columns.
 */
using UnityEngine;
using UnityEngine.UIElements;

public partial class EngineUIController : MonoBehaviour
{
    void QueryUIElements() {
        // Each Q call returns null when no element with that name exists, so any of these fields
        // can be null if the UXML lacks the name.
        setupButton = root.Q<Button>("setup-button");
		fuelButton = root.Q<Button>("fuel-button");
		ignitionTableButton = root.Q<Button>("ignition-table-button");
		lambdaTableButton = root.Q<Button>("lambda-table-button");
		optionsButton = root.Q<Button>("options-button");
		_viewport = root.Q<VisualElement>("viewport");
		lambdaDevCaption = root.Q<Label>("lambda-dev-caption");
		lambdaSubTargetCaption = root.Q<Label>("lambda-sub-target-caption");
		lambdaSubActualCaption = root.Q<Label>("lambda-sub-actual-caption");
		lambdaPageTitle = root.Q<Label>("lambda-page-title");
		lambdaSectionTitle = root.Q<Label>("lambda-section-title");
		boostSectionTitle = root.Q<Label>("boost-section-title");
		pagesOverlay = root.Q<VisualElement>("pages-overlay");
		setupPage = root.Q<VisualElement>("setup-page");
		fuelPage = root.Q<VisualElement>("fuel-page");
		ignitionTablePage = root.Q<VisualElement>("ignition-table-page");
		lambdaTablePage = root.Q<VisualElement>("lambda-table-page");
		boostPage = root.Q<VisualElement>("boost-page");
		optionsPage = root.Q<VisualElement>("options-page");
		exitPage = root.Q<VisualElement>("exit-page");
        resetPage = root.Q<VisualElement>("reset-page");
        savePage = root.Q<VisualElement>("save-page");
        loadPage = root.Q<VisualElement>("load-page");
		
		QueryFuelPageElements();
		QueryLambdaPageElements();
		QueryIgnitionPageElements();
		QueryBoostPageElements();

		// Only layers found in the tree are stored, so damageLayers may hold fewer than these ten
		// keys; an existing entry under the same key is overwritten.
		string[] layerKeys = new[] { "block", "head", "crankshaft", "pistons", "intake", "exhaust", "gearbox", "clutch", "radiator", "starter" };
		foreach (var key in layerKeys) {
			var layer = root.Q<VisualElement>($"damage-layer-{key}");
			if (layer != null) {
				damageLayers[key] = layer;
			}
		}

		lambdaDeltaText = root.Q<Label>("lambda-delta-text");
		lambdaActualDisplay = root.Q<Label>("lambda-actual-display");
		lambdaDevIndicator = root.Q<VisualElement>("lambda-dev-indicator");
		lambdaSubTargetValue = root.Q<Label>("lambda-sub-target-value");
		lambdaSubActualValue = root.Q<Label>("lambda-sub-actual-value");

		valueFuelTrimText = root.Q<Label>("value-fuel-trim-text");
		valueFuelTrimFill = root.Q<VisualElement>("value-fuel-trim-fill");
		valueFuelTrimBar = root.Q<VisualElement>("value-fuel-trim-bar");
		valueFuelTrimChip = root.Q<Label>("value-fuel-trim-chip");
		valueFuelTrimReason = root.Q<Label>("value-fuel-trim-reason");
		var valueFuelTrimBox = root.Q<VisualElement>("value-fuel-trim");
		if (valueFuelTrimBox != null) {
			valueFuelTrimBox.tooltip = "Click to open Lambda page (closed-loop settings)";
			// Clicking anywhere in the fuel trim box switches to the lambda page by passing that
			// page element's name to ShowPage.
			valueFuelTrimBox.RegisterCallback<ClickEvent>(_ => {
				ShowPage("lambda-table-page");
			});
		}
		valueFuelPressureText = root.Q<Label>("value-fuel-pressure-text");
		valueFuelPressureFill = root.Q<VisualElement>("value-fuel-pressure-fill");

		valueTimingText = root.Q<Label>("value-timing-text");
		valueTimingFill = root.Q<VisualElement>("value-timing-fill");

		valueVoltageText = root.Q<Label>("value-voltage-text");
		valueVoltageFill = root.Q<VisualElement>("value-voltage-fill");

		valueEnrichText = root.Q<Label>("value-enrich-text");
		valueEnrichFill = root.Q<VisualElement>("value-enrich-fill");

		tempCoolantValue = root.Q<Label>("temp-coolant-value");
		tempIATValue = root.Q<Label>("temp-iat-value");
		tempOilValue = root.Q<Label>("temp-oil-value");
		tempHeadValue = root.Q<Label>("temp-head-value");
		tempBlockValue = root.Q<Label>("temp-block-value");
		tempExhaustValue = root.Q<Label>("temp-exhaust-value");
		tempClutchValue = root.Q<Label>("temp-clutch-value");
		tempCoolantFill = root.Q<VisualElement>("temp-coolant-fill");
		tempIATFill = root.Q<VisualElement>("temp-iat-fill");
		tempOilFill = root.Q<VisualElement>("temp-oil-fill");
		tempHeadFill = root.Q<VisualElement>("temp-head-fill");
		tempBlockFill = root.Q<VisualElement>("temp-block-fill");
		tempExhaustFill = root.Q<VisualElement>("temp-exhaust-fill");
		tempClutchFill = root.Q<VisualElement>("temp-clutch-fill");

		// The graph is created and added only when its container is present; otherwise
		// liveDynoGraph is not assigned here.
		var dynoGraphContent = root.Q<VisualElement>("dyno-graph-content");
		if (dynoGraphContent != null) {
			liveDynoGraph = new LiveDynoGraphElement();
			// Growing and filling 100% of both axes makes the graph take the full content area.
			liveDynoGraph.style.flexGrow = 1;
			liveDynoGraph.style.width = Length.Percent(100);
			liveDynoGraph.style.height = Length.Percent(100);
			dynoGraphContent.Add(liveDynoGraph);
		}

		throttleSlider = root.Q<Slider>("throttle-slider");
		throttlePercent = root.Q<Label>("throttle-percent");
		throttleMapValue = root.Q<Label>("throttle-map-value");
		throttleMafValue = root.Q<Label>("throttle-maf-value");
		throttleFuelValue = root.Q<Label>("throttle-fuel-value");
		throttleVeValue = root.Q<Label>("throttle-ve-value");
		throttleStatusValue = root.Q<Label>("throttle-status-value");

		dynoModeManual = root.Q<Button>("dyno-mode-manual");
		dynoModeRPM = root.Q<Button>("dyno-mode-rpm");
		dynoModeRamp = root.Q<Button>("dyno-mode-ramp");
		dynoManualControls = root.Q<VisualElement>("dyno-manual-controls");
		dynoRPMControls = root.Q<VisualElement>("dyno-rpm-controls");
		dynoRampControls = root.Q<VisualElement>("dyno-ramp-controls");
		dynoExcitationSlider = root.Q<Slider>("dyno-excitation-slider");
		dynoExcitationPercent = root.Q<Label>("dyno-excitation-percent");
		dynoTargetRPMValue = root.Q<Label>("dyno-target-rpm-value");
		dynoRampRateValue = root.Q<Label>("dyno-ramp-rate-value");
		dynoRPMUp = root.Q<Button>("dyno-rpm-up");
		dynoRPMDown = root.Q<Button>("dyno-rpm-down");
		dynoRampUp = root.Q<Button>("dyno-ramp-up");
		dynoRampDown = root.Q<Button>("dyno-ramp-down");
		dynoRampStart = root.Q<Button>("dyno-ramp-start");
		dynoEstop = root.Q<Button>("dyno-estop");
		dynoRoadLoad = root.Q<Button>("dyno-roadload");
		dynoReset = root.Q<Button>("dyno-reset");
		dynoBrakeTorque = root.Q<Label>("dyno-brake-torque");
		dynoEngineTorque = root.Q<Label>("dyno-engine-torque");
		dynoNetTorque = root.Q<Label>("dyno-net-torque");
		dynoShaftRPM = root.Q<Label>("dyno-shaft-rpm");
		dynoPowerKW = root.Q<Label>("dyno-power-kw");
		dynoHeatLevel = root.Q<Label>("dyno-heat-level");
		dynoModeStatus = root.Q<Label>("dyno-mode-status");
		dynoDataPopover = root.Q<VisualElement>("dyno-data-popover");
		dynoDataToggle = root.Q<Button>("dyno-data-toggle");
		dynoControlBox = root.Q<VisualElement>("dyno-control-box");
		
		engineStateWindow = root.Q<VisualElement>("engine-state-window");
		engineStateLabel = root.Q<Label>("engine-state-label");
		ignitionButton = root.Q<Button>("ignition-button");
		crankButton = root.Q<Button>("crank-button");
		clutchButton = root.Q<Button>("clutch-button");

		// Element names are 1-based while the array is 0-based, so warning-icon-1 lands in index
		// 0; warningIcons must hold at least 8 slots.
		for (int i = 0; i < 8; i++) {
			warningIcons[i] = root.Q<VisualElement>($"warning-icon-{i + 1}");
		}
		
		rpmGaugeNeedle = root.Q<VisualElement>("rpm-gauge-needle");
		rpmDigitalText = root.Q<Label>("rpm-digital-text");
		// The boost gauge fields are bound to elements named turbo-gauge.
		boostGaugeNeedle = root.Q<VisualElement>("turbo-gauge-needle");
		boostGaugeFaceElement = root.Q<VisualElement>("turbo-gauge-face");
		turboGaugeArea = root.Q<VisualElement>("turbo-gauge-area");
		turboGaugeSquare = root.Q<VisualElement>("turbo-gauge-square");

		column1Upper = root.Q<VisualElement>("column-1-upper");
		damageBox = root.Q<VisualElement>("damage-box");
		valuesBox = root.Q<VisualElement>("values-box");
		column6Upper = root.Q<VisualElement>("column-6-upper");
		dynoBox = root.Q<VisualElement>("dyno-box");
		turboBox = root.Q<VisualElement>("turbo-box");

		gearIndicator = root.Q<Label>("gear-indicator");
		gearUpButton = root.Q<Button>("gear-up-button");
		gearDownButton = root.Q<Button>("gear-down-button");

		clutchBarFill = root.Q<VisualElement>("clutch-bar-fill");
		clutchPercentLabel = root.Q<Label>("clutch-percent");

		fanStatusDot = root.Q<VisualElement>("fan-status-dot");
		fanStatusLabel = root.Q<Label>("fan-status-label");
		fanAutoBtn = root.Q<Button>("fan-auto-btn");
		fanManualBtn = root.Q<Button>("fan-manual-btn");
		fanThresholdValue = root.Q<Label>("fan-threshold-value");
		fanThresholdUp = root.Q<Button>("fan-threshold-up");
		fanThresholdDown = root.Q<Button>("fan-threshold-down");

		tempBox = root.Q<VisualElement>("temp-box");
		throttleBox = root.Q<VisualElement>("throttle-box");
		rpmBox = root.Q<VisualElement>("rpm-box");
		gearBox = root.Q<VisualElement>("gear-box");
		infoSection = root.Q<VisualElement>("info-section");
		valuesSection = root.Q<VisualElement>("values-section");
		dynoSection = root.Q<VisualElement>("dyno-section");
		
        // Runs last because it reads fields assigned above; called earlier, it would see nulls and
        // register nothing.
        RegisterSquareBoxCallbacks();
    }
    
    /// <summary>
    /// Every null check here means a missing element just goes without layout behavior instead of
    /// throwing.
    /// </summary>
    void RegisterSquareBoxCallbacks() {
		if (tempBox != null) {
			tempBox.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(tempBox));
		}
		if (throttleBox != null) {
			throttleBox.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(throttleBox));
		}
		if (rpmBox != null) {
			rpmBox.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(rpmBox));
		}
		if (gearBox != null) {
			gearBox.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(gearBox));
		}
		if (infoSection != null) {
			infoSection.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(infoSection));
		}
		if (valuesSection != null) {
			valuesSection.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(valuesSection));
		}
		if (dynoSection != null) {
			dynoSection.RegisterCallback<GeometryChangedEvent>(evt => MakeSquare(dynoSection));
		}
		// The turbo gauge needs both its area and inner square; the area's size changes drive the
		// square's size.
		if (turboGaugeArea != null && turboGaugeSquare != null) {
			turboGaugeArea.RegisterCallback<GeometryChangedEvent>(evt => FitSquareChild(turboGaugeArea, turboGaugeSquare));
		}

		// Each column gets a square box above and a panel below that is stretched to fill what
		// remains.
		RegisterFillPanel(column1Upper, damageBox, valuesBox);
		RegisterFillPanel(column6Upper, dynoBox, turboBox);
	}

	void RegisterFillPanel(VisualElement column, VisualElement squareAbove, VisualElement panel) {
		if (column == null || panel == null) {
			return;
		}
		// One shared delegate is registered on three elements, so the panel is resized when the
		// column resizes, when the panel moves, or when the square above changes size.
		EventCallback<GeometryChangedEvent> adjustFill = evt => FillRemainingHeight(column, panel);
		column.RegisterCallback<GeometryChangedEvent>(adjustFill);
		panel.RegisterCallback<GeometryChangedEvent>(adjustFill);
		// The square above is optional, unlike the column and panel, which end the method early
		// when null.
		squareAbove?.RegisterCallback<GeometryChangedEvent>(adjustFill);
	}

	void MakeSquare(VisualElement element) {
	    if (element == null) return;
	    // resolvedStyle.width is NaN before the first layout pass, and zero while hidden, so both
	    // cases leave the height alone.
	    float width = element.resolvedStyle.width;
	    if (!float.IsNaN(width) && width > 0) {
	        element.style.height = width;
	    }
	}

	void FitSquareChild(VisualElement container, VisualElement child) {
		if (container == null || child == null) {
			return;
		}
		float containerWidth = container.resolvedStyle.width;
		float containerHeight = container.resolvedStyle.height;
		if (float.IsNaN(containerWidth) || float.IsNaN(containerHeight) || containerWidth <= 0 || containerHeight <= 0) {
			return;
		}
		// The square takes the smaller side, so a 300 by 200 container gives a 200 by 200 child.
		float size = Mathf.Min(containerWidth, containerHeight);
		float childWidth = child.resolvedStyle.width;
		// Setting style inside a GeometryChangedEvent triggers another layout and event; skipping
		// when the child is already within half a pixel (for example 200.3 against 200) stops that
		// from repeating.
		if (!float.IsNaN(childWidth) && Mathf.Abs(childWidth - size) < 0.5f) {
			return;
		}
		child.style.width = size;
		child.style.height = size;
	}
	
	void FillRemainingHeight(VisualElement column, VisualElement panel) {
		if (column == null || panel == null) {
			return;
		}
		float columnHeight = column.resolvedStyle.height;
		// layout.y is the panel's top offset within its parent, and the target below is measured
		// from there.
		float panelTop = panel.layout.y;
		if (float.IsNaN(columnHeight) || float.IsNaN(panelTop) || columnHeight <= 0) {
			return;
		}
		// A top at or near zero returns without resizing, so the panel is not sized until
		// something occupies space above it.
		if (panelTop <= 1) {
			return;
		}
		// A NaN bottom padding is treated as zero so the subtraction still yields a usable number.
		float paddingBottom = column.resolvedStyle.paddingBottom;
		if (float.IsNaN(paddingBottom)) {
			paddingBottom = 0;
		}
		// For example, a 600 column with the panel top at 250 and padding 10 gives a target height
		// of 340.
		float target = columnHeight - panelTop - paddingBottom;
		// A zero or negative target, when the content above already fills the column, keeps the
		// current height.
		if (target <= 0) {
			return;
		}
		float current = panel.resolvedStyle.height;
		// The half-pixel tolerance works as in FitSquareChild: it stops the resize from
		// re-triggering itself through the geometry events registered on the panel.
		if (!float.IsNaN(current) && Mathf.Abs(current - target) < 0.5f) {
			return;
		}
		panel.style.height = target;
	}
}
