/*
 * Turns the engine's live simulation state into the dashboard's UI Toolkit widgets. Each Update
 * method reads the engine controller's physics, ECU, thermal manager, damage model or drivetrain.
 * It then writes text, fill widths, needle rotations and mutually exclusive USS state classes, and
 * it skips any element that is null. UpdateValues hands the O2 trim row to UpdateFuelTrimRow,
 * which takes its chip text and reasons from DescribeClosedLoop. A display-unit change runs
 * through OnDisplayUnitsChanged, which chooses the boost face that UpdateBoostGauge reads through
 * _activeBoostFace. State kept between calls includes lastEngineState, warningIconsLit and the
 * captured layout boost face.
 */
using UnityEngine;
using UnityEngine.UIElements;

public partial class EngineUIController : MonoBehaviour
{
    /// <summary>
    /// Keys with no matching damage layer are ignored, so the dictionary may name parts that have
    /// no overlay. Only the tint of the layer's background image changes, so the image's shape
    /// stays as laid out.
    /// </summary>
    public void UpdateDamageOverlay(System.Collections.Generic.Dictionary<string, float> healthValues)
    {
        foreach (var kvp in healthValues)
        {
            if (damageLayers.TryGetValue(kvp.Key, out var layer))
            {
                // Out-of-range health is clamped first, so 1.4 tints as full green and -0.2 as
                // full red.
                float health = Mathf.Clamp01(kvp.Value);
                Color tint;
                if (health > 0.5f)
                {
                    // Upper half: health 0.75 gives t = 0.5, halfway from amber to green, and
                    // health 1 gives pure green.
                    float t = (health - 0.5f) / 0.5f;
                    tint = Color.Lerp(new Color(0.878f, 0.659f, 0.322f, 1f),
                                      new Color(0.420f, 0.620f, 0.467f, 1f), t);
                }
                else
                {
                    // Lower half: health 0.25 gives t = 0.5, halfway from red to amber, and
                    // exactly 0.5 gives pure amber, which matches where the upper half starts.
                    float t = health / 0.5f;
                    tint = Color.Lerp(new Color(0.839f, 0.271f, 0.255f, 1f),
                                      new Color(0.878f, 0.659f, 0.322f, 1f), t);
                }
                layer.style.unityBackgroundImageTintColor = new StyleColor(tint);
            }
        }
    }

    // ---------------------------------------------------------------------
    // CLOSED-LOOP / O2 TRIM MONITOR
    // =====================================================================
    // Two separate affordances:
    //   · status  — whether the loop is correcting, and why not
    //   · trim    — the number, green/amber/red, greyed when frozen.

    // Returns the Settings row's (text, css, reason) triple, and fills the
    // shorter forms the gauge wants.
    void DescribeClosedLoop(IECU ecu, bool compact,
                            out string text, out string cssClass, out string reason)
    {
        // Only the LambdaInvalid case reads this, together with the DFCO flag, to decide whether a
        // bad lambda is expected.
        bool fuelCut = engineController != null &&
                       engineController.isCombustionCutActive;
        // Falls back to 60 °C when the ECU has no config, and is used only in the warm-up reason
        // text.
        float ectGate = ecu.GetConfig() != null ? ecu.GetConfig().closedLoopMinECT_C : 60f;

        // Every branch assigns all three outputs. The compact flag changes only the text, never
        // the CSS class or the reason.
        switch (ecu.closedLoopStatus)
        {
            case ClosedLoopStatus.Active:
                text = compact ? "CLOSED LOOP" : "ACTIVE";
                cssClass = "cl-active";
                reason = "Live: correcting fuel from the O2 sensor";
                break;

            case ClosedLoopStatus.DisabledByPlayer:
                text = compact ? "OPEN LOOP" : "OPEN (USER)";
                cssClass = "cl-open-player";
                reason = "Not correcting: you switched it off";
                break;

            case ClosedLoopStatus.WarmingUp:
                text = compact ? "OPEN LOOP" : "OPEN (WARMUP)";
                cssClass = "cl-open-auto";
                // The reason reads current coolant over the gate. Coolant comes from the thermal
                // manager if present, else from the config's ECT, else 0.
                reason = "Not correcting: engine cold, " +
                         DisplayUnits.Format(UnitQuantity.Temperature,
                             engineController?.thermalManager != null
                                 ? engineController.thermalManager.CoolantTemp_C
                                 : ecu.GetConfig()?.ectCelsius ?? 0f) +
                         " / " + DisplayUnits.Format(UnitQuantity.Temperature, ectGate);
                break;

            case ClosedLoopStatus.WOTEnrichment:
                text = compact ? "OPEN LOOP" : "OPEN (WOT)";
                cssClass = "cl-open-auto";
                reason = "Not correcting: full throttle uses the table";
                break;

            case ClosedLoopStatus.FuelPressureLow:
                text = compact ? "OPEN LOOP" : "OPEN (FAULT)";
                cssClass = "cl-open-fault";
                reason = "Not correcting: fuel pressure too low";
                break;

            case ClosedLoopStatus.LambdaInvalid:
                // Two causes with opposite meanings. A lean sensor during
                // overrun is not a fault, and calling it one would make the
                // player hunt for something that is working correctly.
                bool dfco = engineController != null && engineController.isDFCOActive;
                // In the full text DFCO outranks a combustion cut, and both outrank a genuine
                // lambda fault.
                text = compact ? "OPEN LOOP"
                     : (dfco ? "OPEN (DFCO)" : (fuelCut ? "OPEN (FUEL CUT)" : "OPEN (LAMBDA)"));
                cssClass = (dfco || fuelCut) ? "cl-open-auto" : "cl-open-fault";
                reason = (dfco || fuelCut)
                    ? "Fuel cut: very lean reading is normal"
                    : "Not correcting: O2 reading out of range";
                break;

            case ClosedLoopStatus.Transient:
                text = compact ? "OPEN LOOP" : "OPEN (TRANSIENT)";
                cssClass = "cl-open-auto";
                reason = "Not correcting: throttle or load is changing";
                break;

            case ClosedLoopStatus.Enrichment:
                text = compact ? "OPEN LOOP" : "OPEN (ENRICH)";
                cssClass = "cl-open-auto";
                // ECUs that are not PetrolECU report x1.00 here, because the multiplier then
                // defaults to 1.
                float enrichMultiplier = (ecu as PetrolECU)?.totalEnrichmentMultiplier ?? 1f;
                reason = $"Not correcting: extra fuel in use (x{enrichMultiplier:F2})";
                break;

            // This is the only case with a null reason. UpdateFuelTrimRow turns that null into the
            // default chip tooltip and an empty reason line.
            default:
                text = "N/A";
                cssClass = "cl-na";
                reason = null;
                break;
        }
    }

    // Replaces whichever state class is current — never let two fight.
    void SetClassExclusive(VisualElement ve, string[] all, string active)
    {
        // Removing every listed class before adding makes repeated calls with the same state
        // harmless. The active class is added even if it is not in the list.
        foreach (var c in all)
            ve.RemoveFromClassList(c);
        ve.AddToClassList(active);
    }

    /// <summary>
    /// Needs both the trim text and the fill to proceed. The bar, chip and reason label are
    /// optional and are updated only when present.
    /// </summary>
    void UpdateFuelTrimRow(IECU ecu)
    {
        if (valueFuelTrimText == null || valueFuelTrimFill == null) return;

        bool diesel = ecu is DieselECU;   // diesels have no O2 loop

        // Show/hide the whole trim bar with the value. Otherwise a diesel
        // shows an empty meter with "N/A" to the left of it.
        if (valueFuelTrimBar != null)
            valueFuelTrimBar.style.display = diesel ? DisplayStyle.None : DisplayStyle.Flex;

        // ---- Status + why it froze ---------------------------------------
        string statusText, statusClass, freezeReason;
        // The compact form is used because the chip only has room for OPEN LOOP or CLOSED LOOP,
        // while the reason label carries the detail.
        DescribeClosedLoop(ecu, compact: true, out statusText, out statusClass, out freezeReason);

        if (valueFuelTrimChip != null)
        {
            valueFuelTrimChip.text = statusText;
            SetClassExclusive(valueFuelTrimChip, ClosedLoopClasses, statusClass);
            // Tooltip and reason use the freeze reason, so hovering the chip explains why
            // correction stopped.
            valueFuelTrimChip.tooltip = freezeReason ?? "Closed-loop O2 trim is running";
        }
        if (valueFuelTrimReason != null)
        {
            valueFuelTrimReason.text = freezeReason ?? "";
            valueFuelTrimReason.tooltip = freezeReason ?? "";
        }

        // Diesels still get the status chip set above. The fill is left untouched because its
        // whole bar was hidden earlier.
        if (diesel)
        {
            valueFuelTrimText.text = "N/A";
            return;
        }

        // ---- The trim number ----------------------------------------------
        float trim01 = ecu.shortTermFuelTrim;    // -1..1
        // Trim is a fraction. For example, 0.034 becomes 3.4 percent.
        float trimPc = trim01 * 100f;

        // Frozen is not zero — it keeps the last value, greyed.
        bool active = ecu.closedLoopActive;
        // The three-part format gives "+3.4%" for positive values, "-12.0%" for negative ones and
        // "0.0%" for exactly zero.
        valueFuelTrimText.text = $"{trimPc:+0.0;-0.0;0.0}%";
        valueFuelTrimText.RemoveFromClassList("trim-value-frozen");

        // A full half-bar means ±25% trim. For example, -0.1 gives 0.4 × 50 = 20, so the fill sits
        // at left 30% with width 20% and grows leftward from the centre.
        float fill = Mathf.Clamp(Mathf.Abs(trim01) / 0.25f, 0f, 1f) * 50f;
        valueFuelTrimFill.style.left = new StyleLength(
            Length.Percent(trim01 >= 0f ? 50f : 50f - fill));
        valueFuelTrimFill.style.width = new StyleLength(Length.Percent(fill));

        valueFuelTrimFill.RemoveFromClassList("trim-good");
        valueFuelTrimFill.RemoveFromClassList("trim-warning");
        valueFuelTrimFill.RemoveFromClassList("trim-bad");
        valueFuelTrimFill.RemoveFromClassList("trim-frozen");

        // Bands on the absolute percent: under 5 is good, under 15 is warning, and anything else
        // is bad. For example, 7% reads warning.
        float absTrim = Mathf.Abs(trimPc);
        // A frozen loop is greyed whatever the trim size, so an old large trim does not show red
        // while no correction is running.
        if (!active)                 valueFuelTrimFill.AddToClassList("trim-frozen");    // regardless of size
        else if (absTrim < 5f)       valueFuelTrimFill.AddToClassList("trim-good");
        else if (absTrim < 15f)      valueFuelTrimFill.AddToClassList("trim-warning");
        else                         valueFuelTrimFill.AddToClassList("trim-bad");
    }

    /// <summary>
    /// Returns without touching any row unless both physics and the ECU exist. Each row below then
    /// checks its own elements.
    /// </summary>
    void UpdateValues()
    {
        if (engineController?.physics == null || engineController?.ecu == null) return;

        var physics = engineController.physics;
        var ecu = engineController.ecu;

        // Lambda deviation indicator
        if (lambdaDevIndicator != null)
        {
            float target = ecu.lambdaTarget;
            float actual = physics.sensorLambda;
            // A positive deviation means the sensor reads above target, that is lean. A negative
            // one means rich.
            float deviation = actual - target;

            // Shown in the driver's chosen mixture unit.
            if (lambdaActualDisplay != null)
                lambdaActualDisplay.text = DisplayUnits.Format(UnitQuantity.Mixture, actual, UnitFormat.NoSymbol);
            // The delta goes through DeltaToDisplay rather than Format, so it is converted as a
            // difference and not as an absolute mixture value.
            if (lambdaDeltaText != null)
                lambdaDeltaText.text = "Δ " + DisplayUnits.FormatNumber(
                    DisplayUnits.DeltaToDisplay(UnitQuantity.Mixture, deviation),
                    DisplayUnits.Decimals(UnitQuantity.Mixture));

            // Lambda sub-boxes
            if (lambdaSubTargetValue != null)
                lambdaSubTargetValue.text = DisplayUnits.Format(UnitQuantity.Mixture, target, UnitFormat.NoSymbol);
            if (lambdaSubActualValue != null)
                lambdaSubActualValue.text = DisplayUnits.Format(UnitQuantity.Mixture, actual, UnitFormat.NoSymbol);

            // A deviation of ±0.3 maps to the track's ends. For example, 0.06 gives 0.2, so the
            // marker sits at 60%.
            float maxDeviation = 0.3f;
            float clampedDev = Mathf.Clamp(deviation / maxDeviation, -1f, 1f);
            float position = clampedDev * 50f + 50f;
            lambdaDevIndicator.style.left = new StyleLength(Length.Percent(position));

            lambdaDevIndicator.RemoveFromClassList("lambda-on-target");
            lambdaDevIndicator.RemoveFromClassList("lambda-lean-mild");
            lambdaDevIndicator.RemoveFromClassList("lambda-rich-mild");
            lambdaDevIndicator.RemoveFromClassList("lambda-lean-extreme");
            lambdaDevIndicator.RemoveFromClassList("lambda-rich-extreme");

            // Bands: within ±0.03 is on target, beyond ±0.15 is extreme, and anything between is
            // mild on the lean or rich side.
            if (Mathf.Abs(deviation) <= 0.03f) lambdaDevIndicator.AddToClassList("lambda-on-target");
            else if (deviation > 0.15f) lambdaDevIndicator.AddToClassList("lambda-lean-extreme");
            else if (deviation < -0.15f) lambdaDevIndicator.AddToClassList("lambda-rich-extreme");
            else if (deviation > 0.03f) lambdaDevIndicator.AddToClassList("lambda-lean-mild");
            else lambdaDevIndicator.AddToClassList("lambda-rich-mild");
        }

        UpdateFuelTrimRow(ecu);

        // Fuel pressure
        if (valueFuelPressureText != null && valueFuelPressureFill != null)
        {
            float currentPressure = engineController.GetFuelPressure_bar();
            float maxPressure = engineController.GetMaxFuelPressureDisplay_bar();
            engineController.GetTargetFuelPressure_bar();
            // The value is in kPa: bar times 100, so 3 bar passes 300.
            // DisplayUnits converts it to the chosen unit from here on.
            float pressureKPa = currentPressure * 100f; // bar → kPa. Unit conversion is DisplayUnits' job from here.
            // High-pressure systems show a whole number; the rest a coarse reading.
            valueFuelPressureText.text =
                maxPressure > 100f
                    ? DisplayUnits.FormatShown(UnitQuantity.PressureGauge,
                        DisplayUnits.ToDisplay(UnitQuantity.PressureGauge, pressureKPa), 0)
                    : DisplayUnits.Format(UnitQuantity.PressureGauge, pressureKPa, UnitFormat.Coarse);

            // The fill is current pressure over the display maximum. For example, 3 bar of 5 gives
            // a 60% width, and anything above the maximum is clamped to full.
            float normalized = Mathf.Clamp01(currentPressure / maxPressure);
            valueFuelPressureFill.style.width = new StyleLength(Length.Percent(normalized * 100f));
        }

        // Ignition timing
        if (valueTimingText != null && valueTimingFill != null)
        {
            // Timing fills linearly up to 40°. For example, 20° BTDC gives 50%, and retarded
            // (negative) values show an empty bar.
            float timing = ecu.sparkDegBTDC;
            valueTimingText.text = $"{timing:F0}\u00b0";

            float maxTiming = 40f;
            float normalizedTiming = Mathf.Clamp01(timing / maxTiming);
            valueTimingFill.style.width = new StyleLength(Length.Percent(normalizedTiming * 100f));
        }

        // System voltage
        if (valueVoltageText != null && valueVoltageFill != null)
        {
            float voltage = engineController.GetVoltage_V();
            // Voltage maps 8 to 15 V onto the bar. For example, 12.2 V gives 4.2 / 7 = 60% width.
            valueVoltageText.text = $"{voltage:F1}V";

            float minVoltage = 8f, maxVoltage = 15f;
            float normalizedVoltage = Mathf.Clamp01((voltage - minVoltage) / (maxVoltage - minVoltage));
            valueVoltageFill.style.width = new StyleLength(Length.Percent(normalizedVoltage * 100f));

            valueVoltageFill.RemoveFromClassList("voltage-good");
            valueVoltageFill.RemoveFromClassList("voltage-marginal");
            valueVoltageFill.RemoveFromClassList("voltage-critical");
            // At or above 12 V is good, 10 to 12 V is marginal, and below 10 V is critical.
            if (voltage >= 12f) valueVoltageFill.AddToClassList("voltage-good");
            else if (voltage >= 10f) valueVoltageFill.AddToClassList("voltage-marginal");
            else valueVoltageFill.AddToClassList("voltage-critical");
        }

        // Total enrichment
        if (valueEnrichText != null && valueEnrichFill != null)
        {
            // A multiplier of 1.0 shows an empty bar and 2.0 a full one. For example, 1.3 gives
            // 30%.
            float enrichment = ecu.totalEnrichmentMultiplier;
            valueEnrichText.text = $"{enrichment:F2}x";

            float normalizedEnrich = Mathf.Clamp01((enrichment - 1f) / 1f);
            valueEnrichFill.style.width = new StyleLength(Length.Percent(normalizedEnrich * 100f));

            valueEnrichFill.RemoveFromClassList("enrich-none");
            valueEnrichFill.RemoveFromClassList("enrich-active");
            valueEnrichFill.RemoveFromClassList("enrich-high");
            // A 2% allowance means tiny enrichment still reads as none, 1.02 up to 1.5 reads as
            // active, and 1.5 or more reads as high.
            if (enrichment < 1.02f) valueEnrichFill.AddToClassList("enrich-none");
            else if (enrichment < 1.5f) valueEnrichFill.AddToClassList("enrich-active");
            else valueEnrichFill.AddToClassList("enrich-high");
        }

    }
    /// <summary>
    /// Every reading starts at 20 °C, so with no thermal source the untouched values show as 20.
    /// </summary>
    void UpdateTemperatures()
    {
        float coolant = 20f, iat = 20f, oil = 20f, head = 20f, block = 20f, exhaust = 20f, clutch = 20f;

        // The thermal manager takes priority. Without it, the ECU config supplies only coolant and
        // intake air, and oil, head, block and exhaust stay at 20.
        if (engineController?.thermalManager != null)
        {
            var t = engineController.thermalManager;
            coolant = t.CoolantTemp_C;
            oil = t.OilTemp_C;
            head = t.HeadTemp_C;
            block = t.BlockTemp_C;
            exhaust = t.ExhaustTemp_C;
            iat = t.GetIAT_C();
        }
        else if (engineController?.ecu != null)
        {
            var config = engineController.ecu.GetConfig();
            if (config != null)
            {
                coolant = config.ectCelsius;
                iat = config.iatCelsius;
            }
        }

        // Clutch temperature lives on the drivetrain, not ThermalManager.
        if (engineController?.drivetrain?.clutch != null)
            clutch = engineController.drivetrain.clutch.temperature_C;

        // Temperature readouts. Degrees Celsius, converted at display: the
        // warning colour bands below stay °C because they are about heat, not
        // about what the driver asked to see.
        if (tempCoolantValue != null) tempCoolantValue.text = DisplayUnits.Format(UnitQuantity.Temperature, coolant);
        if (tempIATValue != null) tempIATValue.text = DisplayUnits.Format(UnitQuantity.Temperature, iat);
        if (tempOilValue != null) tempOilValue.text = DisplayUnits.Format(UnitQuantity.Temperature, oil);
        if (tempHeadValue != null) tempHeadValue.text = DisplayUnits.Format(UnitQuantity.Temperature, head);
        if (tempBlockValue != null) tempBlockValue.text = DisplayUnits.Format(UnitQuantity.Temperature, block);
        if (tempExhaustValue != null) tempExhaustValue.text = DisplayUnits.Format(UnitQuantity.Temperature, exhaust);
        if (tempClutchValue != null) tempClutchValue.text = DisplayUnits.Format(UnitQuantity.Temperature, clutch);

        // Each range is an upper bound tried in order, and the first threshold above the
        // temperature wins. For example, coolant at 90 passes 60 and 85, then stops at 105, giving
        // temp-warm.
        UpdateTempBar(tempCoolantFill, coolant, 20f, 120f, new TempRange(60, "temp-cold"), new TempRange(85, "temp-optimal"), new TempRange(105, "temp-warm"), new TempRange(float.MaxValue, "temp-hot"));
        UpdateTempBar(tempIATFill, iat, 0f, 80f, new TempRange(20, "temp-cold"), new TempRange(40, "temp-optimal"), new TempRange(60, "temp-warm"), new TempRange(float.MaxValue, "temp-hot"));
        UpdateTempBar(tempOilFill, oil, 20f, 150f, new TempRange(80, "temp-cold"), new TempRange(110, "temp-optimal"), new TempRange(130, "temp-warm"), new TempRange(float.MaxValue, "temp-hot"));
        // Head, block, exhaust and clutch have no cold band, so anything below their first
        // threshold reads optimal.
        UpdateTempBar(tempHeadFill, head, 50f, 300f, new TempRange(150, "temp-optimal"), new TempRange(220, "temp-warm"), new TempRange(270, "temp-hot"), new TempRange(float.MaxValue, "temp-hot"));
        UpdateTempBar(tempBlockFill, block, 50f, 200f, new TempRange(100, "temp-optimal"), new TempRange(150, "temp-warm"), new TempRange(180, "temp-hot"), new TempRange(float.MaxValue, "temp-hot"));
        UpdateTempBar(tempExhaustFill, exhaust, 100f, 900f, new TempRange(400, "temp-optimal"), new TempRange(600, "temp-warm"), new TempRange(800, "temp-hot"), new TempRange(float.MaxValue, "temp-hot"));
        UpdateTempBar(tempClutchFill, clutch, 20f, 300f, new TempRange(100, "temp-optimal"), new TempRange(200, "temp-warm"), new TempRange(250, "temp-hot"), new TempRange(float.MaxValue, "temp-hot"));
    }

    /// <summary>
    /// Ranges must be ascending for the first-match search to pick the right band.
    /// </summary>
    void UpdateTempBar(VisualElement fill, float temp, float minTemp, float maxTemp, params TempRange[] ranges)
    {
        if (fill == null) return;

        // Width is clamped, so readings outside minTemp to maxTemp show an empty or full bar.
        float normalized = Mathf.Clamp01((temp - minTemp) / (maxTemp - minTemp));
        fill.style.width = new StyleLength(Length.Percent(normalized * 100f));

        // temp-off stays only when no threshold is above the temperature. That happens for a NaN
        // reading, since every comparison with NaN is false, or when no ranges are passed.
        string tempClass = "temp-off";
        foreach (var range in ranges)
        {
            if (temp < range.threshold)
            {
                tempClass = range.cssClass;
                break;
            }
        }

        // All five classes are cleared before one is added, so a bar never carries two bands at
        // once.
        fill.RemoveFromClassList("temp-cold");
        fill.RemoveFromClassList("temp-optimal");
        fill.RemoveFromClassList("temp-warm");
        fill.RemoveFromClassList("temp-hot");
        fill.RemoveFromClassList("temp-off");
        fill.AddToClassList(tempClass);
    }

    void UpdateDyno()
    {
    }

    /// <summary>
    /// The checks below run in order and the first match wins, so a seized engine reads SEIZED even
    /// with the ignition off.
    /// </summary>
    void UpdateEngineState()
    {
        if (engineController == null || engineStateLabel == null || engineStateWindow == null) return;

        string state;
        string stateClass;

        // A seized engine overrides whatever else is happening: nothing free
        // is rotating and combustion cannot run.
        if (engineController.damage != null && engineController.damage.engineSeized)
        {
            state = "SEIZED";
            stateClass = "state-stalled";
        }
        else if (!engineController.ignitionOn)
        {
            state = "IGNITION OFF";
            stateClass = "state-off";
        }
        // Flooded: it is turning over with the ignition on but the plugs are
        // wet enough that the mixture will not fire.
        else if (engineController.cranking && engineController.physics.PlugWetness > 0.5f
                 && !engineController.physics.EngineCaught)
        {
            // FLOODED and SEIZED share the stalled styling, with plug wetness above 0.5 separating
            // flooding from an ordinary crank.
            state = "FLOODED";
            stateClass = "state-stalled";
        }
        else if (engineController.cranking && !engineController.physics.EngineCaught)
        {
            state = "CRANKING";
            stateClass = "state-cranking";
        }
        else if (engineController.combustionEnabled && engineController.physics.EngineCaught && engineController.physics.rpm > 200f)
        {
            // Running needs combustion enabled, a caught engine and more than 200 rpm.
            state = "RUNNING";
            stateClass = "state-running";
        }
        else if (engineController.ignitionOn && engineController.physics.rpm < 150f)
        {
            // With the key on and the engine at rest, 0 rpm is below 150, so this branch shows
            // STALLED. IGNITION ON is reached only at 150 rpm or more without the running
            // conditions, for example 180 rpm with combustion disabled.
            state = "STALLED";
            stateClass = "state-stalled";
        }
        else
        {
            state = "IGNITION ON";
            stateClass = "state-on";
        }

        // The label text is written every call, but the window's classes change only when the
        // state string differs from the previous call.
        engineStateLabel.text = state;

        if (state != lastEngineState)
        {
            engineStateWindow.RemoveFromClassList("state-off");
            engineStateWindow.RemoveFromClassList("state-on");
            engineStateWindow.RemoveFromClassList("state-running");
            engineStateWindow.RemoveFromClassList("state-cranking");
            engineStateWindow.RemoveFromClassList("state-stalled");
            engineStateWindow.AddToClassList(stateClass);
            lastEngineState = state;
        }

        // The ignition button follows the key alone, independent of the engine state chosen above.
        if (ignitionButton != null)
        {
            if (engineController.ignitionOn)
                ignitionButton.AddToClassList("ignition-on");
            else
                ignitionButton.RemoveFromClassList("ignition-on");
        }
    }

    void UpdateWarningIcons()
    {
        if (engineController == null) return;

        // This uses the same 200 rpm threshold as the RUNNING state, so the lamps and the state
        // label agree on when the engine runs.
        bool engineRunning = engineController.combustionEnabled && engineController.physics.rpm > 200f;
        // The bulb check applies when the key is on, the engine is not cranking and it is not
        // running, which is the pre-start position.
        bool ignitionPreStart = engineController.ignitionOn
            && !engineController.cranking
            && !engineRunning;

        var damage = engineController.damage;
        var thermal = engineController.thermalManager;

        // With the ignition on before start, every lamp lights as a bulb
        // check; otherwise each icon follows its own condition.

        bool startLocked = ignitionPreStart;
        // Slot i drives warningIcons[i]. The slots are: 0 block health or hot oil, 1 coolant over
        // 110 °C or radiator, 2 starter or low voltage, 3 knock, 4 severe mechanical damage, 5
        // clutch slip, 6 limp mode, 7 seized.
        bool[] explicitConditions = new bool[8];

        // These conditions are evaluated only while running with a damage model. Otherwise they
        // stay false and only the bulb check or clutch slip can light a lamp.
        if (engineRunning && damage != null)
        {
            explicitConditions[0] = damage.GetHealth("block") < 0.4f
                || (thermal != null && thermal.OilTemp_C > 140f);
            explicitConditions[1] = (thermal != null && thermal.CoolantTemp_C > 110f)
                || damage.GetHealth("radiator") < 0.3f;
            explicitConditions[2] = damage.GetHealth("starter") < 0.3f
                || engineController.GetVoltage_V() < 10f;
            // Knock is read only from a PetrolECU, so on other ECUs slot 3 stays false.
            if (engineController.ecu is PetrolECU petrol)
                explicitConditions[3] = petrol.KnockIndex > 0.5f;
            explicitConditions[4] = damage.GetHealth("block") < 0.2f
                || damage.GetHealth("head") < 0.2f
                || damage.GetHealth("crankshaft") < 0.2f
                || damage.GetHealth("pistons") < 0.2f;
            explicitConditions[6] = damage.limpMode;
            explicitConditions[7] = damage.engineSeized;
        }

        // Clutch slip is checked whether or not the engine runs, because the drivetrain can slip
        // with the engine off.
        if (engineController.drivetrain?.clutch != null)
            explicitConditions[5] = engineController.drivetrain.clutch.currentState == ClutchSimulation.ClutchState.Slipping;

        for (int i = 0; i < warningIcons.Length; i++)
        {
            var icon = warningIcons[i];
            if (icon == null) continue;
            // During the bulb check every present icon is lit whatever its condition.
            if (startLocked || explicitConditions[i])
                icon.AddToClassList("warning-lit");
            else
                icon.RemoveFromClassList("warning-lit");
        }

        // This records only whether the bulb check is on, not whether any lamp is lit by a
        // condition.
        warningIconsLit = startLocked;
    }

    void UpdateRPMGauge()
    {
        if (engineController?.physics == null) return;

        // Physics rpm is already real-valued; the needle saturates at
        // maxNeedleAngle.
        float displayedRPM = engineController.physics.rpm;

        if (rpmGaugeNeedle != null)
        {
            // RPM is a fraction of maxRPM, clamped. For example, half of maxRPM puts the needle
            // midway between the min and max angles.
            float normalizedRPM = Mathf.Clamp01(displayedRPM / maxRPM);
            float angle = Mathf.Lerp(minNeedleAngle, maxNeedleAngle, normalizedRPM);
            rpmGaugeNeedle.style.rotate = new StyleRotate(new Rotate(angle));
        }
        if (rpmDigitalText != null)
        {
            rpmDigitalText.text = $"{displayedRPM:F0}";
            // Limiter readout: normal below the limiter line, amber while
            // the limiter is cutting, red well past the line.
            EngineConfig cfg = engineController.ecu?.GetConfig();
            float limit = cfg != null ? cfg.revLimiterRPM : 0f;
            Color rpmColor = RPM_TEXT_NORMAL;
            // The red check comes first. With a 7000 rpm limit, anything above 7350 is red. Amber
            // shows while the limiter is cutting. A zero limit, as when there is no config,
            // disables the red band.
            if (limit > 0f && displayedRPM > limit * 1.05f)
                rpmColor = RPM_TEXT_DANGER;
            else if (engineController.physics.RevLimiterCutFraction > 0f)
                rpmColor = RPM_TEXT_WARN;
            rpmDigitalText.style.color = new StyleColor(rpmColor);
        }
    }

    void UpdateBoostGauge()
    {
        if (engineController?.physics == null) return;

        // mapKPa is absolute; boost is gauge = absolute - barometric.
        float boostKPa = engineController.physics.mapKPa - BaroKPa();
        if (boostGaugeNeedle != null && _activeBoostFace != null)
        {
            // The needle sweeps over the active face's scale, in that face's unit.
            UnitDef boostUnit = UnitCatalog.Find(
                UnitQuantity.PressureGauge, _activeBoostFace.unitId);
            // Boost is multiplied by the face unit's scale and then clamped, so readings beyond
            // the face range pin the needle at its end.
            float clampedValue = Mathf.Clamp(
                boostKPa * boostUnit.scale, _activeBoostFace.min, _activeBoostFace.max);
            // The ratio is taken within the face's own min and max, so the needle angles hold for
            // any face whatever its unit.
            float ratio = Mathf.InverseLerp(_activeBoostFace.min, _activeBoostFace.max, clampedValue);
            float angle = Mathf.Lerp(minBoostNeedleAngle, maxBoostNeedleAngle, ratio);
            boostGaugeNeedle.style.rotate = new StyleRotate(new Rotate(angle));
        }
        if (boostDigitalValue != null)
            boostDigitalValue.text = DisplayUnits.Format(UnitQuantity.PressureGauge, boostKPa, UnitFormat.Signed);

        if (boostTrimValue != null)
        {
            if (engineController.boostController != null)
            {
                // GetBoostTargetKPa is absolute; subtract the same barometric
                // value the readout uses to put it in gauge space.
                float trim = engineController.GetBoostTargetKPa() - BaroKPa();
                boostTrimValue.text = DisplayUnits.Format(UnitQuantity.PressureGauge, trim, UnitFormat.Signed);
            }
            else
            {
                // A dash replaces the target when there is no boost controller, instead of showing
                // a target of zero.
                boostTrimValue.text = "—";
            }
        }
    }

    // Barometric pressure from the config, falling back to the fixed
    // atmospheric value.
    float BaroKPa()
    {
        EngineConfig cfg = engineController?.ecu?.GetConfig();
        // A missing config or a non-positive barometric value falls back to the fixed atmospheric
        // pressure.
        return cfg != null && cfg.baroKPa > 0f ? cfg.baroKPa : atmosphericPressure_kPa;
    }

    // =====================================================================
    // DISPLAY UNITS
    // =====================================================================

    void OnDisplayUnitsChanged()
    {
        // The face is chosen first, so the active face matches the new unit before any later gauge
        // update reads it.
        ApplyBoostGaugeFace();
        RefreshUnitCaptions();
        UpdateFanThresholdLabel();
        // Text rows, not gauges: these only repaint from an engine tick
        // otherwise, so a change looked dead while the engine was off.
        RefreshBoostTrimLabels();
    }

    // Which gauge face is actually on screen.
    void ApplyBoostGaugeFace()
    {
        // The current pressure unit id is matched against each face's unitId.
        string currentId = DisplayUnits.CurrentId(UnitQuantity.PressureGauge);

        // The requested face may not exist. Never show a blank gauge when
        // bar is available; fall back to it instead.
        BoostGaugeFace requested = null;
        BoostGaugeFace bar = null;
        if (boostGaugeFaces != null)
        {
            foreach (var f in boostGaugeFaces)
            {
                if (f == null) continue;
                // Only the first face per id counts, so duplicate entries after it are ignored,
                // and null entries are skipped.
                if (f.unitId == "bar" && bar == null) bar = f;
                if (f.unitId == currentId && requested == null) requested = f;
            }
        }
        // A requested face with no image is dropped unless it is the bar face itself, so a unit
        // without art falls back to the bar face.
        if (requested != null && requested.face == null && requested.unitId != "bar")
            requested = null;
        // The last fallback is a default-constructed face, so _activeBoostFace is never null after
        // this call.
        _activeBoostFace = requested ?? bar ?? new BoostGaugeFace();

        // Back up the layout's own face once, at application time, and put
        // that back when the active face has no image of its own.
        if (boostGaugeFaceElement != null)
        {
            // The layout's image is captured only on the first call, so later calls cannot
            // overwrite it with a face this method applied.
            if (!_uxmlBoostFaceCaptured)
            {
                _uxmlBoostFace = boostGaugeFaceElement.style.backgroundImage;
                _uxmlBoostFaceCaptured = true;
            }
            // Faces without an image restore the captured layout background instead of clearing
            // it.
            boostGaugeFaceElement.style.backgroundImage = _activeBoostFace.face != null
                ? new StyleBackground(_activeBoostFace.face)
                : _uxmlBoostFace;
        }
    }

    // Lambda or AFR, following the mixture unit's own flag.
    static string MixtureWord() =>
        DisplayUnits.Current(UnitQuantity.Mixture).usesStoich ? "AFR" : "LAMBDA";

    void RefreshUnitCaptions()
    {
        // The mixture symbol heads each lambda caption, while the page and section titles use the
        // word from MixtureWord.
        string l = DisplayUnits.Symbol(UnitQuantity.Mixture);
        if (lambdaDevCaption != null) lambdaDevCaption.text = l + " DEVIATION";
        if (lambdaSubTargetCaption != null) lambdaSubTargetCaption.text = l + " target";
        if (lambdaSubActualCaption != null) lambdaSubActualCaption.text = l + " actual";
        if (lambdaPageTitle != null) lambdaPageTitle.text = MixtureWord() + " TARGET TABLE";
        if (lambdaSectionTitle != null) lambdaSectionTitle.text = MixtureWord() + " TARGET TABLE";
        // Which pressure the boost table is written in, absolute.
        if (boostSectionTitle != null)
            boostSectionTitle.text = "BOOST TARGET TABLE (ABSOLUTE "
                + DisplayUnits.Symbol(UnitQuantity.PressureAbs) + ")";
    }
}
