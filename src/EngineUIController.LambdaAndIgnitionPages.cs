/*
 * Builds and refreshes the lambda, ignition and boost tuning pages of the engine UI, along with
 * the knock, idle and rev-limiter controls that sit on the ignition page. Query methods look up
 * named elements under root, create an ECUGridElement inside each table's host container and wire
 * its op bar. Initialize methods then read the EngineConfig from engineController.ecu, bind grids
 * to tables and register field callbacks, so they depend on the fields the Query methods filled.
 * Update methods move each grid's tracer to the current rpm and load signal and rewrite the live
 * labels from engineController.physics and the ECU. Most element references may be null when a
 * name is absent from the layout, so uses are guarded one by one.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public partial class EngineUIController : MonoBehaviour
{
    /// <summary>
    /// Returns null when no element named containerName exists, so callers must check the result
    /// before using the curve grid. flexGrow 1 lets the new element fill the space left in its
    /// container.
    /// </summary>
    private Curve1DGridElement AddCurveGrid(string containerName)
    {
        VisualElement container = root.Q<VisualElement>(containerName);
        if (container == null) return null;
        var element = new Curve1DGridElement();
        element.style.flexGrow = 1f;
        container.Add(element);
        return element;
    }

    /// <summary>
    /// All three enrichment classes are removed before one is added, so the label ends with exactly
    /// one of them whatever state it had before. When inactive, the value label reads "1.00x"
    /// whatever multiplier is passed. When active, a multiplier of 1.234 shows as "1.23x".
    /// </summary>
    private void UpdateEnrichmentCard(Label statusLabel, Label valueLabel, bool active, float multiplier)
    {
        if (statusLabel != null)
        {
            statusLabel.text = active ? "ACTIVE" : "INACTIVE";
            statusLabel.RemoveFromClassList("enrichment-active");
            statusLabel.RemoveFromClassList("enrichment-inactive");
            statusLabel.RemoveFromClassList("enrichment-flooded");
            statusLabel.AddToClassList(active ? "enrichment-active" : "enrichment-inactive");
        }
        if (valueLabel != null)
            valueLabel.text = active ? string.Format("{0:F2}x", multiplier) : "1.00x";
    }

    /// <summary>
    /// The grid is created only when its host container is found; otherwise lambdaGridElement keeps
    /// its previous value. The labels are looked up whether or not the grid exists.
    /// </summary>
    private void QueryLambdaPageElements()
    {
        var lambdaContainer = root.Q<VisualElement>("lambda-grid-element");
        if (lambdaContainer != null)
        {
            // Width and height at 100 percent plus flexGrow make the table fill its host
            // container.
            lambdaGridElement = new ECUGridElement();
            lambdaGridElement.style.flexGrow = 1f;
            lambdaGridElement.style.width = UnityEngine.UIElements.Length.Percent(100f);
            lambdaGridElement.style.height = UnityEngine.UIElements.Length.Percent(100f);
            lambdaContainer.Add(lambdaGridElement);
        }
        lambdaOpSelection = root.Q<Label>("lambda-op-selection");
        // The op bar gets a lambda instead of the element itself, so it reads lambdaGridElement
        // each time it is invoked and sees the current field value.
        WireTableOpBar("lambda", () => lambdaGridElement);

        lambdaCurrentRpm = root.Q<Label>("lambda-current-rpm");
        lambdaCurrentMap = root.Q<Label>("lambda-current-map");
        lambdaCurrentValue = root.Q<Label>("lambda-current-value");
        lambdaCurrentActual = root.Q<Label>("lambda-current-actual");
    }

    /// <summary>
    /// Returns without touching the grid when there is no controller, no ECU or no config, so the
    /// grid stays unbound until a later call finds all three.
    /// </summary>
    private void InitializeLambdaPageContent()
    {
        if (engineController == null || engineController.ecu == null) return;
        EngineConfig config = engineController.ecu.GetConfig();
        if (config == null) return;

        // Live-bound; see ConfigureGrid.
        ConfigureGrid(lambdaGridElement, config.lambdaTable,
                      0.50f, 2.00f, 2,
                      0.01f, 0.05f, UnitQuantity.Mixture);
    }

    /// <summary>
    /// Bails out when the grid or physics is missing. EnsureGridBound runs before the tracer update
    /// so the tracer is drawn against the current lambdaTable. Both it and TableLoadSignal receive
    /// null when config is null.
    /// </summary>
    private void UpdateLambdaPage()
    {
        if (lambdaGridElement == null || engineController?.physics == null) return;
        var physics = engineController.physics;
        var ecu = engineController.ecu;
        float currentRpm = physics.rpm;
        EngineConfig config = ecu.GetConfig();
        // Called every refresh so that a lambdaTable replaced on the config after initialization
        // is picked up here.
        EnsureGridBound(lambdaGridElement, config?.lambdaTable);
        float load = TableLoadSignal(config?.lambdaTable);

        // The tracer position uses the same rpm and load pair that the table is indexed by.
        lambdaGridElement.UpdateTracer(currentRpm, load);

        if (lambdaCurrentRpm != null) lambdaCurrentRpm.text = $"{currentRpm:F0}";
        if (lambdaCurrentMap != null) lambdaCurrentMap.text = DisplayUnits.Format(UnitQuantity.PressureAbs, physics.mapKPa, UnitFormat.Fine);
        // The target comes from the ECU and the actual value comes from physics, so the two labels
        // can be compared side by side.
        if (lambdaCurrentValue != null) lambdaCurrentValue.text = DisplayUnits.Format(UnitQuantity.Mixture, ecu.lambdaTarget, UnitFormat.NoSymbol);
        if (lambdaCurrentActual != null) lambdaCurrentActual.text = DisplayUnits.Format(UnitQuantity.Mixture, physics.actualLambda, UnitFormat.NoSymbol);

        UpdateOpSelectionLabel(lambdaGridElement, lambdaOpSelection);
    }

    /// <summary>
    /// Builds the ignition grid the same way as the lambda grid, then collects references for the
    /// knock, idle and rev-limiter panels that share this page.
    /// </summary>
    private void QueryIgnitionPageElements()
    {
        var ignitionContainer = root.Q<VisualElement>("ignition-grid-element");
        if (ignitionContainer != null)
        {
            ignitionGridElement = new ECUGridElement();
            ignitionGridElement.style.flexGrow = 1f;
            ignitionGridElement.style.width = UnityEngine.UIElements.Length.Percent(100f);
            ignitionGridElement.style.height = UnityEngine.UIElements.Length.Percent(100f);
            ignitionContainer.Add(ignitionGridElement);
        }
        ignitionGridContainer     = root.Q<VisualElement>("ignition-grid-container");
        ignitionDisabledMessage   = root.Q<VisualElement>("ignition-disabled-message");
        ignitionCurrentValuesBar  = root.Q<VisualElement>("ignition-current-values");
        ignitionOpBar             = root.Q<VisualElement>("ignition-op-bar");
        ignitionOpSelection       = root.Q<Label>("ignition-op-selection");
        WireTableOpBar("ignition", () => ignitionGridElement);

        ignitionCurrentRpm  = root.Q<Label>("ignition-current-rpm");
        ignitionCurrentMap  = root.Q<Label>("ignition-current-map");
        ignitionCurrentValue= root.Q<Label>("ignition-current-value");
        ignitionCurrentFinal= root.Q<Label>("ignition-current-final");

        knockPanel            = root.Q<VisualElement>("knock-panel");
        knockDisabledMessage  = root.Q<VisualElement>("knock-disabled-message");
        octaneSelector        = root.Q<DropdownField>("octane-selector");
        knockSensitivitySlider= root.Q<Slider>("knock-sensitivity-slider");
        knockSensitivityValue = root.Q<Label>("knock-sensitivity-value");
        knockCutoffField      = root.Q<IntegerField>("knock-cutoff-field");
        knockIndexValue       = root.Q<Label>("knock-index-value");
        knockRetardValue      = root.Q<Label>("knock-retard-value");
        knockCountValue       = root.Q<Label>("knock-count-value");
        knockSignalStatus     = root.Q<Label>("knock-signal-status");
        knockBarFill          = root.Q<VisualElement>("knock-bar-fill");

        idleModeStatus    = root.Q<Label>("idle-mode-status");
        idleModeToggleBtn = root.Q<Button>("idle-mode-toggle-btn");

        idleTargetField   = root.Q<IntegerField>("idle-target-field");
        idleKpField       = root.Q<FloatField>("idle-kp-field");
        idleKiField       = root.Q<FloatField>("idle-ki-field");
        idleKdField       = root.Q<FloatField>("idle-kd-field");
        idleIntClampField = root.Q<FloatField>("idle-intclamp-field");
        idleAutoGainsBtn  = root.Q<Button>("idle-auto-gains-btn");

        idleOpenAirSlider = root.Q<Slider>("idle-openair-slider");
        idleOpenAirValue  = root.Q<Label>("idle-openair-value");
        idleAntiStallBtn  = root.Q<Button>("idle-antistall-btn");

        idlePidRow    = root.Q<VisualElement>("idle-pid-row");
        idleExtrasRow = root.Q<VisualElement>("idle-extras-row");
        idleOpenAirRow= root.Q<VisualElement>("idle-openair-row");

        idleLiveTarget = root.Q<Label>("idle-live-target");
        idleLiveActual = root.Q<Label>("idle-live-actual");
        idleLiveCorr   = root.Q<Label>("idle-live-corr");
        idleLiveState  = root.Q<Label>("idle-live-state");

        revLimiterField          = root.Q<IntegerField>("rev-limiter-field");
        revLimiterSoftBandField  = root.Q<IntegerField>("rev-limiter-soft-band-field");
        revLimiterCutModeBtn     = root.Q<Button>("rev-limiter-cut-mode-btn");
        dfcoDelayField           = root.Q<IntegerField>("dfco-delay-field");

        // With isDelayed set, these integer fields commit their value on Enter or loss of focus
        // rather than on each keystroke, so a partly typed rpm such as 6 on the way to 6500 is
        // never applied.
        if (revLimiterField != null) revLimiterField.isDelayed = true;
        if (revLimiterSoftBandField != null) revLimiterSoftBandField.isDelayed = true;
        if (dfcoDelayField != null) dfcoDelayField.isDelayed = true;
    }

    /// <summary>
    /// Binds the shared closed-loop and idle controls first. After that it changes the layout
    /// depending on the ECU type. The idle panel is bound only once; later calls just reload its
    /// values.
    /// </summary>
    private void InitializeIgnitionPageContent()
    {
        if (engineController == null || engineController.ecu == null) return;
        EngineConfig config = engineController.ecu.GetConfig();
        if (config == null) return;

        BindClosedLoopToggle();
        if (!idlePanelBound) BindIdlePanel();
        else RefreshIdlePanelValues();

        // A DieselECU gets no spark grid or knock panel. The grid container, current-values bar
        // and op bar are hidden through style.display, while the disabled messages and knock panel
        // use the "hidden" class, and the else branch reverses each of these.
        if (engineController.ecu is DieselECU)
        {
            if (ignitionGridContainer != null) ignitionGridContainer.style.display = DisplayStyle.None;
            if (ignitionDisabledMessage != null) ignitionDisabledMessage.RemoveFromClassList("hidden");
            if (ignitionCurrentValuesBar != null) ignitionCurrentValuesBar.style.display = DisplayStyle.None;
            if (ignitionOpBar != null) ignitionOpBar.style.display = DisplayStyle.None;
            if (knockPanel != null) knockPanel.AddToClassList("hidden");
            if (knockDisabledMessage != null) knockDisabledMessage.RemoveFromClassList("hidden");
        }
        else
        {
            if (ignitionGridContainer != null) ignitionGridContainer.style.display = DisplayStyle.Flex;
            if (ignitionDisabledMessage != null) ignitionDisabledMessage.AddToClassList("hidden");
            if (ignitionCurrentValuesBar != null) ignitionCurrentValuesBar.style.display = DisplayStyle.Flex;
            if (ignitionOpBar != null) ignitionOpBar.style.display = DisplayStyle.Flex;

            // Live-bound; see ConfigureGrid.
            ConfigureGrid(ignitionGridElement, config.sparkTable,
                          -20f, 40f, 1,
                          0.5f,  2f, UnitQuantity.None);

            if (knockPanel != null) knockPanel.RemoveFromClassList("hidden");
            if (knockDisabledMessage != null) knockDisabledMessage.AddToClassList("hidden");

            // The selector offers four fixed choices. The config rating is rounded to the nearest
            // integer and shown as text, so 91.4 becomes "91".
            if (octaneSelector != null && config != null)
            {
                octaneSelector.choices = new List<string>{ "87", "91", "95", "98" };
                int targetOctane = Mathf.RoundToInt(config.fuelOctaneRating);
                octaneSelector.value = targetOctane.ToString();
                // The callback fetches the config again at change time instead of capturing the
                // one read here. Text that does not parse as an integer leaves fuelOctaneRating
                // unchanged.
                octaneSelector.RegisterValueChangedCallback(evt => {
                    if (int.TryParse(evt.newValue, out int v)) {
                        EngineConfig c = engineController?.ecu?.GetConfig();
                        if (c != null) c.fuelOctaneRating = v;
                    }
                });
            }

            // The slider is seeded from the ECU only when it is a PetrolECU. Its callback casts
            // again on each change, so a non-petrol ECU ignores the value but still updates the
            // text label to one decimal.
            if (knockSensitivitySlider != null)
            {
                var petrolECU = engineController?.ecu as PetrolECU;
                if (petrolECU != null)
                    knockSensitivitySlider.value = petrolECU.KnockSensitivity;

                knockSensitivitySlider.RegisterValueChangedCallback(evt => {
                    var pecu = engineController?.ecu as PetrolECU;
                    if (pecu != null) pecu.KnockSensitivity = evt.newValue;
                    if (knockSensitivityValue != null)
                        knockSensitivityValue.text = evt.newValue.ToString("F1");
                });
            }

            // KnockCutoffRPM is truncated to int for display, so 3999.9 shows as 3999.
            if (knockCutoffField != null)
            {
                var petrolECU = engineController?.ecu as PetrolECU;
                if (petrolECU != null)
                    knockCutoffField.value = (int)petrolECU.KnockCutoffRPM;

                knockCutoffField.RegisterValueChangedCallback(evt => {
                    var pecu = engineController?.ecu as PetrolECU;
                    // Negative entries are clamped to zero before reaching the ECU, so -500 is
                    // stored as 0.
                    if (pecu != null) pecu.KnockCutoffRPM = Mathf.Max(0, evt.newValue);
                });
            }
        }
    }

    /// <summary>
    /// Skipped entirely for a DieselECU, which matches the hidden grid and knock panel set up
    /// during initialization.
    /// </summary>
    private void UpdateIgnitionPage()
    {
        if (engineController?.ecu is DieselECU) return;
        if (ignitionGridElement == null || engineController?.physics == null) return;
        var physics = engineController.physics;
        var ecu = engineController.ecu;
        float currentRpm = physics.rpm;
        EngineConfig config = ecu.GetConfig();
        // Same binding check and load calculation as the lambda page, applied here to sparkTable.
        EnsureGridBound(ignitionGridElement, config?.sparkTable);
        float load = TableLoadSignal(config?.sparkTable);

        ignitionGridElement.UpdateTracer(currentRpm, load);

        if (ignitionCurrentRpm != null)   ignitionCurrentRpm.text   = $"{currentRpm:F0}";
        if (ignitionCurrentMap != null)   ignitionCurrentMap.text   = DisplayUnits.Format(UnitQuantity.PressureAbs, physics.mapKPa, UnitFormat.Fine);
        // The current-value label shows the raw table sample at this rpm and load. The final label
        // shows the ECU's sparkDegBTDC, so any difference between the two is visible. If the table
        // is missing or invalid, the current-value label keeps its previous text.
        if (ignitionCurrentValue != null) {
            if (config?.sparkTable != null && config.sparkTable.IsValid()) {
                float val = config.sparkTable.Sample(currentRpm, load);
                ignitionCurrentValue.text = Inv(val, 1) + "°";
            }
        }
        if (ignitionCurrentFinal != null) ignitionCurrentFinal.text = Inv(ecu.sparkDegBTDC, 1) + "°";

        UpdateOpSelectionLabel(ignitionGridElement, ignitionOpSelection);
        // The knock panel is refreshed only from here, so it is not updated while the ECU is
        // diesel.
        UpdateKnockPanel();
    }

    /// <summary>
    /// Reads the five knock readings from a PetrolECU once, then formats the index label, retard,
    /// count, signal status and bar from those values. A non-petrol ECU leaves every widget
    /// untouched.
    /// </summary>
    private void UpdateKnockPanel()
    {
        var petrolECU = engineController?.ecu as PetrolECU;
        if (petrolECU == null) return;

        bool knockSensorActive = petrolECU.KnockSensorActive;
        float knockIndex = petrolECU.KnockIndex;
        float knockRetard = petrolECU.KnockRetard;
        int knockCount = petrolECU.KnockCount;
        float noiseLevel = petrolECU.SignalNoiseLevel;

        if (knockIndexValue != null)
        {
            // With the sensor off, the index shows dashes in a fixed colour. Otherwise the colour
            // switches at index 0.3 and 1.0, so 0.2, 0.5 and 1.4 each fall in a different band.
            if (!knockSensorActive)
            {
                knockIndexValue.text = "---";
                knockIndexValue.style.color = new StyleColor(new Color32(0x4A, 0x49, 0x45, 0xFF));
            }
            else
            {
                knockIndexValue.text = knockIndex.ToString("F2");
                if (knockIndex < 0.3f)
                    knockIndexValue.style.color = new StyleColor(new Color32(0x6B, 0x9E, 0x77, 0xFF));
                else if (knockIndex < 1.0f)
                    knockIndexValue.style.color = new StyleColor(new Color32(0xE0, 0xA8, 0x52, 0xFF));
                else
                    knockIndexValue.style.color = new StyleColor(new Color32(0xD6, 0x45, 0x41, 0xFF));
            }
        }

        if (knockRetardValue != null)
            knockRetardValue.text = $"{knockRetard:F1}°";
        if (knockCountValue != null)
            knockCountValue.text = knockCount.ToString();

        if (knockSignalStatus != null)
        {
            // The three status classes are cleared before one is added. Noise below 0.25 reads
            // CLEAN, below 0.65 reads NOISY, and anything higher reads VERY NOISY. The two noisy
            // texts share one class.
            knockSignalStatus.RemoveFromClassList("knock-signal-clean");
            knockSignalStatus.RemoveFromClassList("knock-signal-noisy");
            knockSignalStatus.RemoveFromClassList("knock-signal-off");
            if (!knockSensorActive)
            {
                knockSignalStatus.text = "SENSOR OFF";
                knockSignalStatus.AddToClassList("knock-signal-off");
            }
            else if (noiseLevel < 0.25f)
            {
                knockSignalStatus.text = "CLEAN";
                knockSignalStatus.AddToClassList("knock-signal-clean");
            }
            else if (noiseLevel < 0.65f)
            {
                knockSignalStatus.text = "NOISY";
                knockSignalStatus.AddToClassList("knock-signal-noisy");
            }
            else
            {
                knockSignalStatus.text = "VERY NOISY";
                knockSignalStatus.AddToClassList("knock-signal-noisy");
            }
        }

        // The bar classes use the same 0.3 and 1.0 index thresholds as the index label colour.
        if (knockBarFill != null)
        {
            knockBarFill.RemoveFromClassList("knock-safe");
            knockBarFill.RemoveFromClassList("knock-trace");
            knockBarFill.RemoveFromClassList("knock-severe");
            if (!knockSensorActive)
            {
                knockBarFill.style.width = UnityEngine.UIElements.Length.Percent(0f);
                knockBarFill.AddToClassList("knock-safe");
            }
            else
            {
                // The width scales the index against a full scale of 3 and clamps it. An index of
                // 1.5 gives 50 percent, and 4.0 is held at 100 percent.
                float barPercent = Mathf.Clamp01(knockIndex / 3f) * 100f;
                knockBarFill.style.width = UnityEngine.UIElements.Length.Percent(barPercent);
                if (knockIndex < 0.3f)
                    knockBarFill.AddToClassList("knock-safe");
                else if (knockIndex < 1.0f)
                    knockBarFill.AddToClassList("knock-trace");
                else
                    knockBarFill.AddToClassList("knock-severe");
            }
        }
    }

    /// <summary>
    /// Creates the boost grid and wires its op bar like the other two tables, then looks up the
    /// labels, buttons and side-panel elements of the boost page; nothing here binds values to
    /// them.
    /// </summary>
    private void QueryBoostPageElements()
    {
        var boostContainer = root.Q<VisualElement>("boost-grid-element");
        if (boostContainer != null)
        {
            boostGridElement = new ECUGridElement();
            boostGridElement.style.flexGrow = 1f;
            boostGridElement.style.width = UnityEngine.UIElements.Length.Percent(100f);
            boostGridElement.style.height = UnityEngine.UIElements.Length.Percent(100f);
            boostContainer.Add(boostGridElement);
        }
        boostGridContainer     = root.Q<VisualElement>("boost-grid-container");
        boostDisabledMessage   = root.Q<VisualElement>("boost-disabled-message");
        boostCurrentValuesBar  = root.Q<VisualElement>("boost-current-values");
        boostSidePanel         = root.Q<VisualElement>("boost-side-panel");
        boostOpBar             = root.Q<VisualElement>("boost-op-bar");
        boostOpSelection       = root.Q<Label>("boost-op-selection");
        WireTableOpBar("boost", () => boostGridElement);

        boostCurrentRpm    = root.Q<Label>("boost-current-rpm");
        boostCurrentThr    = root.Q<Label>("boost-current-thr");
        boostCurrentTarget = root.Q<Label>("boost-current-target");
        boostCurrentActual = root.Q<Label>("boost-current-actual");

        boostSpringValue   = root.Q<Label>("boost-spring-value");
        boostCeilingValue  = root.Q<Label>("boost-ceiling-value");
        boostDutyValue     = root.Q<Label>("boost-duty-value");
        boostDutyFill      = root.Q<VisualElement>("boost-duty-fill");
        overboostMarginValue = root.Q<Label>("overboost-margin-value");
        overboostStatus    = root.Q<Label>("overboost-status");

        boostPageTrimValue   = root.Q<Label>("boost-page-trim-value");
        boostTurboRpm        = root.Q<Label>("boost-turbo-rpm");
        boostOutletValue     = root.Q<Label>("boost-outlet-value");
        boostChargeTemp      = root.Q<Label>("boost-charge-temp");
        boostIntercoolerValue= root.Q<Label>("boost-intercooler-value");
        boostDigitalValue    = root.Q<Label>("boost-digital-value");
        boostTrimValue       = root.Q<Label>("boost-trim-value");
        boostTrimMinusBtn    = root.Q<Button>("boost-trim-minus");
        boostTrimPlusBtn     = root.Q<Button>("boost-trim-plus");
    }
}
