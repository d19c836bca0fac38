/*
 * Holds the dashboard's gauge settings, page state and label colours, and runs the Boost
 * Management page. InitializeBoostPageContent decides once whether the page is usable: it needs a
 * boost controller, a config and a valid boost target table. It then shows either the table panels
 * or the disabled message, and fills the static readouts. UpdateBoostPage then refreshes the
 * tracer and live values each frame. The trim and margin adjusters write to the config that the
 * ECU returns, and then call RefreshBoostTrimLabels so the labels show the stored values.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Audio;
using System.Collections.Generic;
using System.Linq;

public partial class EngineUIController : MonoBehaviour
{
    /// <summary>
    /// With the defaults, the two needle angles span 270 degrees.
    /// </summary>
    [Header("RPM Gauge Settings")]
    [SerializeField] private float maxRPM = 7000f;
    [SerializeField] private float minNeedleAngle = -135f;
    [SerializeField] private float maxNeedleAngle = 135f;

    // Gauge faces for the boost readout, one per unit (bar, psi, kPa), each with its
    // own gauge range. An empty face slot keeps the face wired in the UXML.
    [System.Serializable]
    public class BoostGaugeFace
    {
        [Tooltip("Dial art. Leave empty to keep the face assigned in the UXML.")]
        public Texture2D face;
        [Tooltip("UnitDef id from UnitCatalog (PressureGauge): bar, psi, kPa")]
        public string unitId = "bar";
        public float min = -1f;
        public float max = 2f;
    }

    /// <summary>
    /// Each default range is the same span, -1 to 2 bar, written in its own unit: -100 kPa is -1
    /// bar and 200 kPa is 2 bar, and -15 and 30 psi are close to those values.
    /// </summary>
    [Header("Boost Gauge Settings")]
    [SerializeField] private BoostGaugeFace[] boostGaugeFaces = new BoostGaugeFace[]
    {
        new BoostGaugeFace { unitId = "bar", min = -1f,   max = 2f   },
        new BoostGaugeFace { unitId = "psi", min = -15f,  max = 30f  },
        new BoostGaugeFace { unitId = "kPa", min = -100f, max = 200f }
    };
    [SerializeField] private float minBoostNeedleAngle = -135f;
    [SerializeField] private float maxBoostNeedleAngle = 135f;

    /// <summary>
    /// 101.325 kPa is one standard atmosphere.
    /// </summary>
    [Tooltip("Fallback only — gauge pressure uses the engine config's barometric pressure when available")]
    [SerializeField] private float atmosphericPressure_kPa = 101.325f;

    private Dictionary<string, VisualElement> damageLayers = new Dictionary<string, VisualElement>();

    /// <summary>
    /// Pairs a temperature threshold with the USS class that goes with it.
    /// </summary>
    struct TempRange
    {
        public float threshold;
        public string cssClass;
        public TempRange(float t, string c) { threshold = t; cssClass = c; }
    }

    float dynoTargetRPM_value = 3000f;
    float dynoRampRate_value = 500f;

    VisualElement[] warningIcons = new VisualElement[8];

    bool fanAutoMode = true;

    string lastEngineState = "";

    private int _unitsRevision = -1;

    // ============================================================
    // Rev counter tick label colors.
    // ============================================================
    private static readonly Color RPM_TEXT_NORMAL = new Color(0.89f, 0.878f, 0.82f);
    private static readonly Color RPM_TEXT_WARN   = new Color(0.878f, 0.659f, 0.322f);
    private static readonly Color RPM_TEXT_DANGER = new Color(0.839f, 0.271f, 0.255f);

    // ============================================================
    // Fuel Map page Closed Loop badge state classes.
    // ============================================================
    private static readonly string[] ClosedLoopClasses = new string[] {
        "cl-active", "cl-open-player", "cl-open-auto", "cl-open-fault", "cl-na"
    };

    // ============================================================
    // Boost Management page. Boost target table with live tracer, live values,
    // spring/ceiling/trim/overboost-margin and duty-cycle readouts, and turbo
    // instrumentation.
    // ============================================================

    /// Binds the boost page to the loaded config, or shows the disabled message.
    private void InitializeBoostPageContent()
    {
        // Returning here leaves every panel in whatever display state it already has, so neither
        // the table nor the disabled message is forced into view.
        if (engineController == null || engineController.ecu == null) return;

        EngineConfig config = engineController.ecu.GetConfig();
        var boost = engineController.boostController;
        // IsValid needs at least two breakpoints on each axis and exactly x.Length * y.Length
        // values. A resized or partly loaded table therefore disables the whole page instead of
        // showing a broken grid.
        bool boostOperational = boost != null && config != null && config.boostTargetTable != null
                                && config.boostTargetTable.IsValid();

        if (!boostOperational)
        {
            // All four panels are hidden and the message is shown, so the page never shows table
            // panels together with the disabled message.
            if (boostGridContainer != null)      boostGridContainer.style.display = DisplayStyle.None;
            if (boostCurrentValuesBar != null)   boostCurrentValuesBar.style.display = DisplayStyle.None;
            if (boostSidePanel != null)          boostSidePanel.style.display = DisplayStyle.None;
            if (boostOpBar != null)              boostOpBar.style.display = DisplayStyle.None;
            if (boostDisabledMessage != null)    boostDisabledMessage.RemoveFromClassList("hidden");
            return;
        }

        // Both branches set every element explicitly. Calling this again after a config change
        // moves the page fully from one state to the other.
        if (boostGridContainer != null)      boostGridContainer.style.display = DisplayStyle.Flex;
        if (boostCurrentValuesBar != null)   boostCurrentValuesBar.style.display = DisplayStyle.Flex;
        if (boostSidePanel != null)          boostSidePanel.style.display = DisplayStyle.Flex;
        if (boostOpBar != null)              boostOpBar.style.display = DisplayStyle.Flex;
        if (boostDisabledMessage != null)    boostDisabledMessage.AddToClassList("hidden");

        // Boost target table through the shared grid path.
        ConfigureGrid(boostGridElement, config.boostTargetTable, 80f, boost.CeilingKPa,
                      0, 1f, 5f, UnitQuantity.PressureAbs);

        // Spring floor and ceiling: absolute, plus gauge relative to baro.
        if (boostSpringValue != null)
            boostSpringValue.text = DisplayUnits.Format(UnitQuantity.PressureAbs, boost.SpringFloorKPa, UnitFormat.Default)
                                    + " (" + DisplayUnits.Format(UnitQuantity.PressureGauge, boost.SpringFloorKPa - BaroKPa(), UnitFormat.Signed) + ")";
        // Gauge pressure is the absolute value minus the barometric pressure. For example, a 200
        // kPa ceiling with a baro of 101.3 kPa shows as 200 kPa absolute and +98.7 kPa gauge. The
        // Signed format keeps the sign, which matters when a spring floor sits below baro.
        if (boostCeilingValue != null)
            boostCeilingValue.text = DisplayUnits.Format(UnitQuantity.PressureAbs, boost.CeilingKPa, UnitFormat.Default)
                                     + " (" + DisplayUnits.Format(UnitQuantity.PressureGauge, boost.CeilingKPa - BaroKPa(), UnitFormat.Signed) + ")";

        // Intercooler — static, bound once.
        ForcedInduction fi = engineController.engineManager != null ? engineController.engineManager.forcedInduction : null;
        // The efficiency is stored as a fraction, so 0.75 is shown as "FITTED (75%)". With no
        // forced-induction object, the label reads "NONE".
        if (boostIntercoolerValue != null)
            boostIntercoolerValue.text = fi != null && fi.hasIntercooler
                ? $"FITTED ({fi.intercoolerEfficiency * 100f:F0}%)"
                : "NONE";

        // Fills the trim and margin labels from the config, so they are correct before either
        // adjuster is pressed.
        RefreshBoostTrimLabels();
    }

    /// Per-frame: live tracer at the current RPM × throttle, plus the readouts.
    private void UpdateBoostPage()
    {
        // Silently does nothing on frames where the boost controller or the physics is missing, so
        // the labels keep their last text.
        if (engineController?.boostController == null || engineController.physics == null) return;
        var physics = engineController.physics;

        float rpm = physics.rpm;
        // throttleCmd is handled as a 0–1 fraction. A value of 0.35 becomes 35 on the tracer's
        // throttle axis, and a missing ECU reads as 0%.
        float thrPct = (engineController.ecu != null ? engineController.ecu.throttleCmd : 0f) * 100f;

        // The table lookup is chained with null checks, so a missing ECU or config passes null
        // here instead of throwing.
        EnsureGridBound(boostGridElement, engineController.ecu?.GetConfig()?.boostTargetTable);
        if (boostGridElement != null) boostGridElement.UpdateTracer(rpm, thrPct);

        // The target and the actual MAP are both absolute pressures, so the two labels can be
        // compared directly.
        float smoothedTarget = engineController.GetBoostTargetKPa();

        // Live values (RPM/THR are dimensionless counters; pressures through the unit system)
        if (boostCurrentRpm != null)    boostCurrentRpm.text    = $"{rpm:F0}";
        if (boostCurrentThr != null)    boostCurrentThr.text    = $"{thrPct:F0}%";
        if (boostCurrentTarget != null) boostCurrentTarget.text =
            DisplayUnits.Format(UnitQuantity.PressureAbs, smoothedTarget, UnitFormat.Default);
        if (boostCurrentActual != null) boostCurrentActual.text =
            DisplayUnits.Format(UnitQuantity.PressureAbs, physics.mapKPa, UnitFormat.Default);

        UpdateOpSelectionLabel(boostGridElement, boostOpSelection);

        // Wastegate duty cycle.
        float duty = engineController.GetWastegateDuty();
        // The duty fraction drives both the text and the fill bar. A duty of 0.42 shows "42%" and
        // sets the bar to 42% width.
        if (boostDutyValue != null)
            boostDutyValue.text = $"{duty * 100f:F0}%";
        if (boostDutyFill != null)
            boostDutyFill.style.width = Length.Percent(duty * 100f);

        // Overboost protection status.
        if (overboostStatus != null)
        {
            // Both state classes are removed before one is added, so exactly one of them is
            // present whatever the previous frame set.
            bool cut = engineController.IsOverboostCut();
            overboostStatus.text = cut ? "FUEL CUT" : "ARMED";
            overboostStatus.RemoveFromClassList("overboost-armed");
            overboostStatus.RemoveFromClassList("overboost-cut");
            overboostStatus.AddToClassList(cut ? "overboost-cut" : "overboost-armed");
        }

        // Turbo instrumentation.
        if (boostTurboRpm != null)
            boostTurboRpm.text = $"{engineController.GetTurboSpeedRPM():N0} RPM";
        // The compressor outlet pressure goes through the absolute-pressure unit path, the same as
        // the other MAP readouts.
        if (boostOutletValue != null)
            boostOutletValue.text = DisplayUnits.Format(UnitQuantity.PressureAbs,
                engineController.GetCompressorOutletKPa(), UnitFormat.Default);
        // The charge temperature is passed in °C and converted by the unit system for display.
        if (boostChargeTemp != null)
            boostChargeTemp.text = DisplayUnits.Format(UnitQuantity.Temperature,
                engineController.GetChargeTempC(), UnitFormat.Default);
    }

    // Trim is nudged in gauge units and applied as a delta to the saved trim.
    private void AdjustBoostTrim(int dir)
    {
        // Both the controller and the config are needed. The config holds the saved trim the step
        // starts from, and the controller applies the change.
        var boost = engineController?.boostController;
        var config = engineController?.ecu?.GetConfig();
        if (boost == null || config == null) return;

        // The saved trim is read before AdjustTrim runs, so the delta is measured against the
        // stored value rather than a live one.
        float oldTrim = config.boostTrim_kPa;
        // Nudge steps in the player's chosen gauge unit and returns kPa. The difference from the
        // old trim is therefore one display-unit step expressed in kPa.
        float newTrim = DisplayUnits.Nudge(UnitQuantity.PressureGauge, oldTrim, dir, BOOST_ADJUST_STEP_KPA);
        boost.AdjustTrim(newTrim - oldTrim); // delta relative to the saved trim
        RefreshBoostTrimLabels();
    }
    private void AdjustOverboostMargin(int dir)
    {
        var config = engineController?.ecu?.GetConfig();
        if (config == null) return;
        // The margin is stepped in the gauge unit and then clamped to 5–100 kPa. At 100 kPa,
        // another upward nudge leaves it at 100.
        float margin = DisplayUnits.Nudge(UnitQuantity.PressureGauge, config.overboostMargin_kPa, dir, 5f);
        config.overboostMargin_kPa = Mathf.Clamp(margin, 5f, 100f);
        RefreshBoostTrimLabels();
    }
    /// <summary>
    /// Reads the config fresh on each call, so the labels show whatever the controller or adjusters
    /// last stored.
    /// </summary>
    private void RefreshBoostTrimLabels()
    {
        var config = engineController?.ecu?.GetConfig();
        if (config == null) return;
        // The trim can be negative, so it is shown signed. The margin is clamped positive, so it
        // uses the default format.
        if (boostPageTrimValue != null)
            boostPageTrimValue.text = DisplayUnits.Format(UnitQuantity.PressureGauge, config.boostTrim_kPa, UnitFormat.Signed);
        if (overboostMarginValue != null)
            overboostMarginValue.text = DisplayUnits.Format(UnitQuantity.PressureGauge, config.overboostMargin_kPa, UnitFormat.Default);
    }
}
