/*
 * Drives the fuel and transmission parts of the engine UI each frame. It reads live values from
 * the engine controller, its physics, ECU and drivetrain, and writes them into UI Toolkit labels,
 * bars, button styles and a live dyno graph. Setup runs in order: QueryFuelPageElements finds
 * labels and creates grid and curve elements inside their containers, then
 * InitializeFuelPageContent binds those elements to the ECU's VE table, warmup curve and
 * enrichment module curves. The parameter grids share one op-bar wiring routine, which looks up
 * the grid it acts on at click time rather than when the bar is wired.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using EngineSimulation.Physics;
using EngineSimulation.Physics.Calculators;
using System;
using System.Globalization;

public partial class EngineUIController : MonoBehaviour
{
    // Fuel page helpers
    void UpdateThrottleDisplay()
    {
        // Every readout below depends on the controller, so nothing is touched until it exists;
        // physics and ECU are then checked per readout so one missing source only blanks its own
        // labels.
        if (engineController == null) return;

        // Update TPS display (driver demand)
        if (throttlePercent != null)
        {
            // driverDemand is treated as a 0–1 fraction, so 0.42 shows as "TPS: 42%".
            float perc = engineController.driverDemand * 100f;
            throttlePercent.text = $"TPS: {perc:F0}%";
        }

        var physics = engineController.physics;
        var ecu = engineController.ecu;

        // Map (kPa)
        if (throttleMapValue != null && physics != null)
            throttleMapValue.text = DisplayUnits.Format(UnitQuantity.PressureAbs, physics.mapKPa);

        // MAF (g/s)
        if (throttleMafValue != null && ecu != null)
            throttleMafValue.text = DisplayUnits.Format(UnitQuantity.MassFlow, ecu.air_mass_flow_kps * 1000f);

        // Fuel flow (cc/min)
        if (throttleFuelValue != null && ecu != null)
        {
            var cfg = ecu.GetConfig();
            // A zero or negative density would divide by zero or give a negative flow, so the
            // label keeps its previous text in that case. Example: 2 g/s at 0.74 kg/L gives 2 /
            // 0.74 = 2.70 mL/s, times 60 = 162 cc/min.
            if (cfg != null && cfg.fuelDensity_kgPerL > 0f)
            {
                // fuelRate_gps(g/s) / fuelDensity(kg/L=g/mL) = mL/s, ×60 = mL/min = cc/min
                float fuelCcPerMin = (ecu.fuelRate_gps / cfg.fuelDensity_kgPerL) * 60f;
                throttleFuelValue.text = DisplayUnits.Format(UnitQuantity.FuelFlow, fuelCcPerMin);
            }
        }

        // VE (%)
        if (throttleVeValue != null && physics != null && ecu != null)
        {
            var cfg = ecu.GetConfig();
            if (cfg != null)
            {
                // VE is computed here from the current RPM and MAP against the ECU config, not
                // read back from the ECU, so it shows the table's value at this operating point.
                float ve = VECalculator.Calculate(cfg, physics.rpm, physics.mapKPa);
                throttleVeValue.text = $"{ve:F0}%";
            }
        }

        // Idle / Deceleration status
        if (throttleStatusValue != null)
        {
            var idleCtrl = engineController.IdleControl;
            float idleTarget = engineController.CurrentIdleTarget;
            // Below 1% demand with combustion on counts as a closed throttle; with combustion off
            // none of the idle or overrun states can show, though the DFCO flag is still checked
            // first.
            bool throttleNearClosed = engineController.combustionEnabled && engineController.driverDemand < 0.01f;

            // The branches run in priority order: active fuel cut, pending cut, overrun, idle,
            // then a blank label. Only the first match is shown.
            if (engineController.isDFCOActive)
            {
                throttleStatusValue.text = "DFCO";
                throttleStatusValue.style.color = new Color(0.88f, 0.66f, 0.32f); // ink-warn amber
            }
            else if (throttleNearClosed && idleCtrl != null && idleCtrl.DfcoPending)
            {
                throttleStatusValue.text = "DFCO...";
                throttleStatusValue.style.color = new Color(0.88f, 0.66f, 0.32f); // ink-warn amber
            }
            else if (throttleNearClosed && physics != null && physics.rpm > idleTarget + 300f)
            {
                throttleStatusValue.text = "OVERRUN";
                throttleStatusValue.style.color = new Color(0.48f, 0.47f, 0.44f); // ink-soft
            }
            else if (throttleNearClosed)
            {
                throttleStatusValue.text = "IDLE";
                throttleStatusValue.style.color = new Color(0.42f, 0.62f, 0.47f); // ink-calm
            }
            else
            {
                // Any open-throttle state clears the text but leaves the last colour set, which
                // has no visible effect while the text is empty.
                throttleStatusValue.text = "";
            }
        }
    }

    // Transmission
    void UpdateGear()
    {
        if (engineController == null) return;

        // Update gear indicator
        if (gearIndicator != null)
        {
            gearIndicator.text = engineController.GetGearDisplayName();
        }

        // Update clutch position (bar + percent stay position-driven for diagnostics)
        if (clutchBarFill != null)
        {
            // clutchPosition is taken as a 0–1 fraction; 0.35 gives a bar fill of 35% width.
            float clutchPercent = engineController.clutchPosition * 100f;
            clutchBarFill.style.width = new StyleLength(Length.Percent(clutchPercent));
        }
        if (clutchPercentLabel != null)
        {
            clutchPercentLabel.text = $"{engineController.clutchPosition * 100f:F0}%";
        }

        // Clutch button colour follows the actual torque-transfer factor.
        UpdateClutchButtonVisual();
        UpdateShiftButtonsVisual();
    }

    // Latch decoupled from clutchPosition. Truth lives on
    // EngineController.UiClutchLatched; this just syncs the class list each
    // frame so polling-only readers see consistent state.
    private void SyncClutchButtonLatchClass()
    {
        // Only adds or removes the "active" class when it disagrees with the controller's latch
        // flag, so an unchanged latch causes no class-list change.
        if (clutchButton == null || engineController == null) return;
        bool latched = engineController.UiClutchLatched;
        bool classPresent = clutchButton.ClassListContains("active");
        if (latched && !classPresent) clutchButton.AddToClassList("active");
        else if (!latched && classPresent) clutchButton.RemoveFromClassList("active");
    }

    private void UpdateClutchButtonVisual()
    {
        if (clutchButton == null || engineController == null) return;

        // Syncing first makes the "active" check below reflect the latch state for this frame
        // rather than the previous one.
        SyncClutchButtonLatchClass();

        // Editorial palette (matches USS .clutch-button + :active rules).
        Color parchment = new Color(0.961f, 0.949f, 0.902f, 1.0f); // #f5f2e6 ← .clutch-button:active
        Color ink = new Color(0.149f, 0.145f, 0.137f, 1.0f); // #26241f ← .clutch-button
        Color inkRaised = new Color(0.204f, 0.200f, 0.188f, 1.0f); // #34322f ← .clutch-button:hover
        Color textOnActive = new Color(0.094f, 0.094f, 0.086f, 1.0f); // #181816 ← .clutch-button:active text (ink)
        Color textRestCalc = new Color(0.890f, 0.878f, 0.820f, 1.0f); // #e3e0d1 (computed rest text)

        // Latched (held): always ink-on-parchment.
        if (clutchButton.ClassListContains("active"))
        {
            clutchButton.style.backgroundColor = new StyleColor(parchment);
            clutchButton.style.color = new StyleColor(textOnActive);
            return;
        }

        // Live: parchment ↔ ink driven by actual torque-transfer factor.
        float clutchPos    = engineController.clutchPosition;
        float engagement = 0f;
        // The engagement factor comes from the engine manager's clutch model when one exists,
        // mapping pedal position through that model's curve.
        if (engineController.engineManager?.clutch != null)
        {
            engagement = engineController.engineManager.clutch.GetEngagementFactor(clutchPos);
        }
        else
        {
            // Without the clutch model, engagement is the inverse of position: position 0 gives
            // full engagement (dark ink), position 1 gives none (parchment).
            engagement = 1f - clutchPos; // legacy fallback if EngineManager unavailable
        }

        // Engagement acts as the lerp weight: 0 gives the parchment background with dark text, 1
        // gives ink with light text, and 0.5 sits halfway between each pair.
        Color targetBg   = Color.Lerp(parchment, ink, engagement);
        Color targetText = Color.Lerp(textOnActive, textRestCalc, engagement);

        // Near full engagement, hover uses the raised ink styling.
        if (clutchButtonHovered && engagement > 0.8f)
        {
            targetBg   = inkRaised;       // #34322f = .clutch-button:hover background
            targetText = textRestCalc;    // #e3e0d1 = .clutch-button:hover text
        }

        clutchButton.style.backgroundColor = new StyleColor(targetBg);
        clutchButton.style.color           = new StyleColor(targetText);
    }

    /// <summary>
    /// Editorial gear-shift button colours. Unlike the clutch toggle, shift
    /// buttons are one-shot (held state has no value), so :active = pressed
    /// → parchment+ink like every other pressed button in the system.
    /// </summary>
    private void UpdateShiftButtonsVisual()
    {
        Color parchment    = new Color(0.961f, 0.949f, 0.902f, 1.0f); // #f5f2e6
        Color ink          = new Color(0.149f, 0.145f, 0.137f, 1.0f); // #26241f
        Color inkRaised    = new Color(0.204f, 0.200f, 0.188f, 1.0f); // #34322f
        Color textOnActive = new Color(0.094f, 0.094f, 0.086f, 1.0f); // #181816
        Color textRest     = new Color(0.890f, 0.878f, 0.820f, 1.0f); // #e3e0d1

        // Pressed = the same parchment-pull-in as every other ink button.
        if (gearUpButton != null)
        {
            // The up button also shows pressed while either Shift key is held, so keyboard shifts
            // light the same button as clicks.
            if (gearUpButton.ClassListContains("active")
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                gearUpButton.style.backgroundColor = new StyleColor(parchment);
                gearUpButton.style.color           = new StyleColor(textOnActive);
            }
            else if (gearUpButtonHovered)
            {
                gearUpButton.style.backgroundColor = new StyleColor(inkRaised);
                gearUpButton.style.color           = new StyleColor(textRest);
            }
            else
            {
                gearUpButton.style.backgroundColor = new StyleColor(ink);
                gearUpButton.style.color           = new StyleColor(textRest);
            }
        }

        if (gearDownButton != null)
        {
            // The down button mirrors the up button, with either Control key as its keyboard
            // trigger.
            if (gearDownButton.ClassListContains("active")
                || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                gearDownButton.style.backgroundColor = new StyleColor(parchment);
                gearDownButton.style.color           = new StyleColor(textOnActive);
            }
            else if (gearDownButtonHovered)
            {
                gearDownButton.style.backgroundColor = new StyleColor(inkRaised);
                gearDownButton.style.color           = new StyleColor(textRest);
            }
            else
            {
                gearDownButton.style.backgroundColor = new StyleColor(ink);
                gearDownButton.style.color           = new StyleColor(textRest);
            }
        }
    }

    private void UpdateLiveDynoGraph()
    {
        // The graph needs both engine physics and the drivetrain dyno; without either it keeps
        // whatever it last drew.
        if (liveDynoGraph == null || engineController?.physics == null || engineController?.drivetrain == null)
            return;
        var physics = engineController.physics;
        var dyno = engineController.drivetrain.dyno;
        var cfg = engineController.engineManager?.runtimeConfig;
        float rpm = physics.rpm;
        float powerKW = dyno.measuredPower_kW;
        float tq = dyno.measuredTorque_Nm;
        // Below 200 RPM the engine is reported as not firing even with combustion enabled, so
        // cranking speeds are not plotted as running.
        bool firing = engineController.combustionEnabled && rpm > 200f;
        // With no runtime config the graph uses 7000 RPM as its redline.
        float redline = cfg != null ? cfg.revLimiterRPM : 7000f;
        float throttle = engineController.driverDemand;

        liveDynoGraph.UpdateData(rpm, powerKW, tq, firing, redline, throttle);
    }

    private float CalculateHP(float torqueNm, float rpm)
    {
        // Power kW = torque Nm × angular speed rad/s  /  1000; HP = W / 745.7.
        return torqueNm * rpm * 2f * Mathf.PI / 44742f; // = × 2π/60/1000 × 1000/745.7
    }

    // ── shared parameter-grid helpers ──────────────

    void ConfigureGrid(ECUGridElement grid, LookupTable2D table, float minValue, float maxValue,
        int decimals, float step, float largeStep, UnitQuantity valueQuantity = UnitQuantity.None)
    {
        // Limits, decimals and step sizes are set before BindTable, so the bind happens with them
        // already in place. A null or invalid table still receives these settings but stays
        // unbound.
        if (grid == null) return;
        grid.ValueQuantity = valueQuantity;
        grid.MinValue = minValue;
        grid.MaxValue = maxValue;
        grid.ValueDecimals = decimals;
        grid.ValueStep = step;
        grid.ValueStepLarge = largeStep;
        if (table != null && table.IsValid()) grid.BindTable(table);
    }

    /// <summary>Current load position (kPa or TPS %) for a table's own load kind.</summary>
    float TableLoadSignal(LookupTable2D table)
    {
        // Returns 0 when physics or the table is missing, so callers always get a number.
        var physics = engineController?.physics;
        if (physics == null || table == null) return 0f;
        // TPS-loaded tables read the ECU's throttle command as a fraction scaled to percent (0.35
        // becomes 35); all other load kinds read manifold pressure in kPa. A missing ECU gives 0
        // for TPS tables.
        if (table.yAxisConfig.loadKind == LoadAxisKind.TPS)
            return (engineController.ecu?.throttleCmd ?? 0f) * 100f;
        return physics.mapKPa;
    }

    void EnsureGridBound(ECUGridElement grid, LookupTable2D table)
    {
        if (grid == null || table == null || !table.IsValid()) return;
        // Rebinding only when the bound table is a different object means calling this every frame
        // does not rebind an unchanged table.
        if (grid.BoundTable != table) grid.BindTable(table);
    }

    /// <summary>
    /// Negative decimals are clamped to 0, so Inv(v, -1) uses "F0". The invariant culture always
    /// writes a '.' decimal point, so Inv(3.14159f, 2) gives "3.14".
    /// </summary>
    static string Inv(float v, int decimals) =>
        v.ToString("F" + Mathf.Max(0, decimals).ToString(),
                   System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// value is 0 whenever this returns false, whether the field is null or its text does not
    /// parse. With the invariant culture "1.5" parses but "1,5" does not.
    /// </summary>
    static bool TryParseField(TextField field, out float value)
    {
        value = 0f;
        return field != null
               && float.TryParse(field.value,
                   System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowLeadingSign,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // ── fuel tab wiring ────────────────────

    /// <summary>
    /// Wire a table's op bar: axis-step ±, direct set, % scale, interpolate, smooth.
    /// The grid is resolved at click time so kind switching can rebind safely.
    /// </summary>
    void WireTableOpBar(string prefix, Func<ECUGridElement> gridGetter)
    {
        // Every control is found by the prefix plus a fixed suffix, so "ve" looks for
        // "ve-op-minus" and so on; any control not found is skipped and the rest still get wired.
        var minus = root.Q<Button>(prefix + "-op-minus");
        var plus = root.Q<Button>(prefix + "-op-plus");
        var setField = root.Q<TextField>(prefix + "-op-set-field");
        var setBtn = root.Q<Button>(prefix + "-op-set");
        var scaleField = root.Q<TextField>(prefix + "-op-scale-field");
        var scaleBtn = root.Q<Button>(prefix + "-op-scale");
        var interpBtn = root.Q<Button>(prefix + "-op-interp");
        var smoothBtn = root.Q<Button>(prefix + "-op-smooth");

        // If the getter returns null, the null-conditional call skips the whole call, including
        // reading g.ValueStep, so a click with no grid does nothing.
        if (minus != null) minus.clicked += () => { var g = gridGetter(); g?.TweakSelection(-g.ValueStep); };
        if (plus != null) plus.clicked += () => { var g = gridGetter(); g?.TweakSelection(g.ValueStep); };
        if (setBtn != null) setBtn.clicked += () =>
        {
            var g = gridGetter();
            // Direct set parses with the grid's own TryParseValue, while scale below uses
            // TryParseField with invariant culture, so the two fields may accept different text.
            if (g != null && setField != null && g.TryParseValue(setField.value, out float v))
                g.SetSelection(v);
        };
        if (scaleBtn != null) scaleBtn.clicked += () =>
        {
            var g = gridGetter();
            // The parsed number is passed unchanged to ECUTableOps.Scale with the grid's selection
            // rectangle; unparsable text makes the click do nothing.
            if (g != null && TryParseField(scaleField, out float pct))
                g.ApplyBlockOp((t, c0, r0, c1, r1) => ECUTableOps.Scale(t, c0, r0, c1, r1, pct));
        };
        if (interpBtn != null) interpBtn.clicked += () =>
        {
            var g = gridGetter();
            // Without a selection the click does nothing; the rectangle read here only picks the
            // operation, and ApplyBlockOp hands the rectangle to that operation.
            if (g == null || !g.GetSelectionRect(out int c0, out int r0, out int c1, out int r1)) return;
            // A single row interpolates across columns, a single column down rows, and anything
            // wider in both directions uses 2D. A single cell matches the first test and goes to
            // horizontal.
            if (r0 == r1)
                g.ApplyBlockOp((t, a0, b0, a1, b1) => ECUTableOps.InterpolateHorizontal(t, a0, b0, a1, b1));
            else if (c0 == c1)
                g.ApplyBlockOp((t, a0, b0, a1, b1) => ECUTableOps.InterpolateVertical(t, a0, b0, a1, b1));
            else
                g.ApplyBlockOp((t, a0, b0, a1, b1) => ECUTableOps.Interpolate2D(t, a0, b0, a1, b1));
        };
        if (smoothBtn != null) smoothBtn.clicked += () =>
            gridGetter()?.ApplyBlockOp((t, a0, b0, a1, b1) => ECUTableOps.Smooth(t, a0, b0, a1, b1));
    }

    /// <summary>Refresh the "[x, y] = value" / "N cells" selection readout.</summary>
    void UpdateOpSelectionLabel(ECUGridElement grid, Label label)
    {
        if (label == null || grid == null) return;
        // With no selection the label is cleared, and only when it has text, so an empty label is
        // not rewritten every call.
        if (!grid.GetSelectionRect(out int c0, out int r0, out int c1, out int r1))
        {
            if (!string.IsNullOrEmpty(label.text)) label.text = "";
            return;
        }

        // The rectangle is inclusive on both ends: columns 2–4 and rows 1–3 give 3 × 3 = 9 cells.
        int cells = (c1 - c0 + 1) * (r1 - r0 + 1);
        string text;
        if (cells == 1)
        {
            // A single cell shows its axis values and contents; larger selections show the axis
            // ranges and the cell count instead.
            text = $"[{grid.FormatXAxisValue(c0)}, {grid.FormatYAxisValue(r0)}] = {grid.FormatCellValue(c0, r0)}";
        }
        else
        {
            text = $"[{grid.FormatXAxisValue(c0)}-{grid.FormatXAxisValue(c1)}, " +
                   $"{grid.FormatYAxisValue(r0)}-{grid.FormatYAxisValue(r1)}]  {cells} cells";
        }
        // Text is assigned only when it changed, so an unchanged selection does not rewrite the
        // label.
        if (label.text != text) label.text = text;
    }

    void QueryFuelPageElements()
    {
        veCurrentRPM = root.Q<Label>("ve-current-rpm");
        veCurrentMAP = root.Q<Label>("ve-current-map");
        veCurrentVE = root.Q<Label>("ve-current-ve");
        veCurrentActual = root.Q<Label>("ve-current-actual");
        warmupCurrentTemp = root.Q<Label>("warmup-current-temp");
        warmupCurrentMult = root.Q<Label>("warmup-current-mult");
        var veGridContainer = root.Q<VisualElement>("ve-grid-element");
        // Grid and curve elements are created only when their container exists in the layout;
        // otherwise their fields are left unchanged and the binding code skips them through null
        // checks.
        if (veGridContainer != null)
        {
            veGridElement = new ECUGridElement();
            veGridElement.style.flexGrow = 1f;
            veGridElement.style.width = new StyleLength(Length.Percent(100f));
            veGridElement.style.height = new StyleLength(Length.Percent(100f));
            veGridContainer.Add(veGridElement);
        }
        veOpSelection = root.Q<Label>("ve-op-selection");
        // The lambda reads the veGridElement field at click time rather than capturing its current
        // value, so the op bar follows whatever grid the field holds when clicked.
        WireTableOpBar("ve", () => veGridElement);
        var warmupElement = root.Q<VisualElement>("warmup-curve-element");
        if (warmupElement != null)
        {
            warmupCurveElement = new WarmupCurveElement();
            warmupCurveElement.style.flexGrow = 1f;
            warmupCurveElement.style.width = new StyleLength(Length.Percent(100f));
            warmupCurveElement.style.height = new StyleLength(Length.Percent(100f));
            warmupElement.Add(warmupCurveElement);
        }

        // Enrichment card elements — queried from the fuel page.
        crankEnrichStatus   = root.Q<Label>("crank-enrich-status");
        crankEnrichECT      = root.Q<Label>("crank-enrich-ect");
        crankEnrichValue    = root.Q<Label>("crank-enrich-value");
        aseEnrichStatus     = root.Q<Label>("ase-enrich-status");
        aseEnrichTime       = root.Q<Label>("ase-enrich-time");
        aseEnrichValue      = root.Q<Label>("ase-enrich-value");
        coldEnrichStatus    = root.Q<Label>("cold-enrich-status");
        coldEnrichECT       = root.Q<Label>("cold-enrich-ect");
        coldEnrichValue     = root.Q<Label>("cold-enrich-value");
        aeEnrichStatus      = root.Q<Label>("ae-enrich-status");
        aeEnrichValue       = root.Q<Label>("ae-enrich-value");
        aeEnrichRoc         = root.Q<Label>("ae-enrich-roc");
        aePulseBar          = root.Q<VisualElement>("ae-pulse-fill");
        filmCompStatus      = root.Q<Label>("film-comp-status");
        filmCompFilm        = root.Q<Label>("film-comp-film");
        filmCompValue       = root.Q<Label>("film-comp-value");
        filmCompToggleBtn   = root.Q<Button>("film-comp-toggle-btn");
        totalEnrichValue    = root.Q<Label>("total-enrich-value");

        // Wire curve grid elements
        var crankGridContainer = root.Q<VisualElement>("crank-enrich-grid");
        if (crankGridContainer != null)
        {
            crankEnrichGrid = new Curve1DGridElement();
            crankEnrichGrid.style.flexGrow = 1f;
            crankGridContainer.Add(crankEnrichGrid);
        }
        var aseEctGridContainer = root.Q<VisualElement>("ase-ect-grid");
        if (aseEctGridContainer != null)
        {
            aseEctGrid = new Curve1DGridElement();
            aseEctGrid.style.flexGrow = 1f;
            aseEctGridContainer.Add(aseEctGrid);
        }
        var aseDecayGridContainer = root.Q<VisualElement>("ase-decay-grid");
        if (aseDecayGridContainer != null)
        {
            aseDecayGrid = new Curve1DGridElement();
            aseDecayGrid.style.flexGrow = 1f;
            aseDecayGridContainer.Add(aseDecayGrid);
        }
        var coldGridContainer = root.Q<VisualElement>("cold-enrich-grid");
        if (coldGridContainer != null)
        {
            coldEnrichGrid = new Curve1DGridElement();
            coldEnrichGrid.style.flexGrow = 1f;
            coldGridContainer.Add(coldEnrichGrid);
        }
        var aeAddGridContainer = root.Q<VisualElement>("ae-add-grid");
        if (aeAddGridContainer != null)
        {
            aeAddGrid = new Curve1DGridElement();
            aeAddGrid.style.flexGrow = 1f;
            aeAddGridContainer.Add(aeAddGrid);
        }
        var aeDurGridContainer = root.Q<VisualElement>("ae-dur-grid");
        if (aeDurGridContainer != null)
        {
            aeDurGrid = new Curve1DGridElement();
            aeDurGrid.style.flexGrow = 1f;
            aeDurGridContainer.Add(aeDurGrid);
        }
        var aeEctGridContainer = root.Q<VisualElement>("ae-ect-grid");
        if (aeEctGridContainer != null)
        {
            aeEctGrid = new Curve1DGridElement();
            aeEctGrid.style.flexGrow = 1f;
            aeEctGridContainer.Add(aeEctGrid);
        }

        // Film compensation curves
        filmXGrid           = AddCurveGrid("film-x-grid");
        filmTauGrid         = AddCurveGrid("film-tau-grid");
        filmPuddleGrid      = AddCurveGrid("film-puddle-grid");

        // Cold-idle card elements
        coldIdleCurrentECT = root.Q<Label>("cold-idle-ect");
        coldIdleCurrentRPM = root.Q<Label>("cold-idle-rpm");
        var coldIdleGridContainer = root.Q<VisualElement>("cold-idle-grid");
        if (coldIdleGridContainer != null)
        {
            coldIdleGrid = new ColdIdleGridElement();
            coldIdleGrid.style.flexGrow = 1f;
            coldIdleGridContainer.Add(coldIdleGrid);
        }

        // Closed-loop idle card elements (toggle wired in InitializeFuelPageContent)
        closedLoopToggleBtn   = root.Q<Button>("closed-loop-toggle-btn");
        closedLoopStatusLabel = root.Q<Label>("closed-loop-status");
        clTargetRpm           = root.Q<Label>("cl-target-rpm");
        clActualRpm           = root.Q<Label>("cl-actual-rpm");
        clIac                 = root.Q<Label>("cl-iac");
        clStft                = root.Q<Label>("cl-stft");
    }

    void InitializeFuelPageContent()
    {
        // Without an ECU nothing is bound, and the elements created earlier stay empty.
        if (engineController?.ecu == null) return;
        var config = engineController.ecu.GetConfig();

        // VE parameter grid (table + op bar)
        ConfigureGrid(veGridElement, config.veTable, 0f, 120f, 0, 1f, 5f);

        // Warmup enrichment curve
        if (warmupCurveElement != null)
        {
            // The warmup curve is bound only when the ECU implements IEngineControl and returns a
            // curve.
            var engControl = engineController.ecu as IEngineControl;
            if (engControl != null)
            {
                var warmupCurve = engControl.GetWarmupEnrichmentCurve();
                if (warmupCurve != null) warmupCurveElement.BindCurve(warmupCurve);
            }
        }

        // Bind enrichment module curves to their corresponding grid elements
        var iecu = engineController.ecu as IEngineControl;
        if (iecu != null)
        {
            var modules = iecu.GetEnrichmentModules();
            if (modules != null)
            {
                // Each module is matched by its first fitting type, and module types not listed
                // are ignored. After-start binds two grids and acceleration enrichment binds
                // three.
                foreach (var mod in modules)
                {
                    if (mod is CrankEnrichment crank)
                        crankEnrichGrid?.BindCurve(crank.DisplayCurve, 0.1f, 0.5f, 5f, "F2");
                    else if (mod is AfterStartEnrichment ase)
                    {
                        aseEctGrid?.BindCurve(ase.ECTCurve, 0.01f, 0f, 1f, "F2");
                        aseDecayGrid?.BindCurve(ase.DecayCurve, 0.05f, 0f, 1f, "F2");
                    }
                    else if (mod is ColdEnrichment cold)
                        coldEnrichGrid?.BindCurve(cold.DisplayCurve, 0.05f, 0f, 4f, "F2");
                    else if (mod is AccelerationEnrichment ae)
                    {
                        aeAddGrid?.BindCurve(ae.AdditionCurve, 0.01f, 0f, 0.5f, "F2");
                        aeDurGrid?.BindCurve(ae.DurationCurve, 0.01f, 0f, 0.6f, "F2");
                        // This grid alone uses the one-decimal "F1" format; the other module
                        // curves use "F2".
                        aeEctGrid?.BindCurve(ae.ECTScaleCurve, 0.1f, 0f, 6f, "F1");
                    }
                }
            }

            // Cold-idle target table
            BindColdIdleTable(iecu.GetColdIdleTarget());
        }

        // Wall film compensation card
        BindWallFilmCard();

        // Closed-loop idle: wire toggle button (must happen after QueryFuelPageElements).
        BindClosedLoopToggle();
    }
}
