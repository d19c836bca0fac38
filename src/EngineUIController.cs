/*
 * Drives the engine-dyno screen's UI Toolkit interface: it holds references to the buttons,
 * labels, grids, gauges and page panels of one UIDocument, together with a few flags and cached
 * values for them. OnEnable builds the screen in a fixed order. It first loads saved settings,
 * then takes the document root, fills the element fields, wires handlers, throttle, dyno and fan
 * controls, and finally applies audio, UI scale, cursor speed, tooltip gating and the camera pad.
 * If no UIDocument is assigned, it logs an error and stops, so every element field stays null.
 */
using UnityEngine;
using UnityEngine.UIElements;
using static DynoSimulation;

public partial class EngineUIController : MonoBehaviour
{
    private const string WikiURL = "https://wiki.dynotuner.example/";

    // SerializeFields
    [Header("References")]
    [SerializeField]
    private EngineController engineController;

    [SerializeField]
    private UIDocument uiDocument;

    [SerializeField]
    private OptionsPageController optionsPageController;

    [SerializeField]
    private SaveLoadPageController saveLoadPageController;

    [Header("Camera")]
    [SerializeField]
    private OrbitCamera orbitCamera;

    // UI Elements
    private VisualElement root;
    private VisualElement _viewport;
    private Button setupButton;
    private Button fuelButton;
    private Button ignitionTableButton;
    private Button lambdaTableButton;
    private Button optionsButton;

    // UI Pages
    private VisualElement pagesOverlay;
    private VisualElement setupPage;
    private VisualElement fuelPage;
    private VisualElement ignitionTablePage;
    private VisualElement lambdaTablePage;
    private VisualElement boostPage;
    private VisualElement optionsPage;
    private VisualElement exitPage;
    private VisualElement resetPage;
    private VisualElement savePage;
    private VisualElement loadPage;

    // VE Table
    private ECUGridElement veGridElement;
    private WarmupCurveElement warmupCurveElement;
    private Label veCurrentRPM;
    private Label veCurrentMAP;
    private Label veCurrentVE;
    private Label veCurrentActual;
    private Label veOpSelection;
    private Label lambdaOpSelection;
    private Label ignitionOpSelection;
    private Label boostOpSelection;
    private Label warmupCurrentTemp;
    private Label warmupCurrentMult;

    // Enrichment Curves (1D grids)
    private Curve1DGridElement crankEnrichGrid;
    private Curve1DGridElement aseEctGrid;
    private Curve1DGridElement aseDecayGrid;
    private Curve1DGridElement coldEnrichGrid;
    private Label crankEnrichStatus;
    private Label crankEnrichECT;
    private Label crankEnrichValue;
    private Label aseEnrichStatus;
    private Label aseEnrichTime;
    private Label aseEnrichValue;
    private Label coldEnrichStatus;
    private Label coldEnrichECT;
    private Label coldEnrichValue;

    // AE Enrichment
    private Label aeEnrichStatus;
    private Label aeEnrichValue;
    private Label aeEnrichRoc;
    private VisualElement aePulseBar;
    private Curve1DGridElement aeAddGrid;
    private Curve1DGridElement aeDurGrid;
    private Curve1DGridElement aeEctGrid;

    // Film Compensation
    private Label filmCompStatus;
    private Label filmCompFilm;
    private Label filmCompValue;
    private Button filmCompToggleBtn;
    private bool filmCompToggleBound;
    private Curve1DGridElement filmXGrid;
    private Curve1DGridElement filmTauGrid;
    private Curve1DGridElement filmPuddleGrid;

    // Total enrichment display
    private Label totalEnrichValue;

    // Cold Idle
    private ColdIdleGridElement coldIdleGrid;
    private Label coldIdleCurrentECT;
    private Label coldIdleCurrentRPM;

    // Closed-Loop Idle
    private Button closedLoopToggleBtn;
    private Label closedLoopStatusLabel;
    private Label clTargetRpm;
    private Label clActualRpm;
    private Label clIac;
    private Label clStft;
    private bool closedLoopToggleBound;

    // Lambda Table
    private ECUGridElement lambdaGridElement;
    private Label lambdaCurrentRpm;
    private Label lambdaCurrentMap;
    private Label lambdaCurrentValue;
    private Label lambdaCurrentActual;

    // Ignition Table
    private ECUGridElement ignitionGridElement;
    private Label ignitionCurrentRpm;
    private Label ignitionCurrentMap;
    private Label ignitionCurrentValue;
    private Label ignitionCurrentFinal;
    private VisualElement ignitionGridContainer;
    private VisualElement ignitionDisabledMessage;
    private VisualElement ignitionCurrentValuesBar;
    private VisualElement ignitionOpBar;
    private VisualElement boostOpBar;

    // Knock panel (ignition page side column)
    private VisualElement knockPanel;
    private VisualElement knockDisabledMessage;
    private DropdownField octaneSelector;
    private Slider knockSensitivitySlider;
    private Label knockSensitivityValue;
    private IntegerField knockCutoffField;
    private Label knockIndexValue;
    private Label knockRetardValue;
    private Label knockCountValue;
    private Label knockSignalStatus;
    private VisualElement knockBarFill;

    // Fuel-cut rev limiter
    private IntegerField revLimiterField;
    private IntegerField revLimiterSoftBandField;
    private Button revLimiterCutModeBtn;
    private IntegerField dfcoDelayField;

    // Idle control — boost-control page
    private Label idleModeStatus;
    private Button idleModeToggleBtn;
    private IntegerField idleTargetField;
    private FloatField idleKpField, idleKiField, idleKdField, idleIntClampField;
    private Button idleAutoGainsBtn;
    private Slider idleOpenAirSlider;
    private Label idleOpenAirValue;
    private Button idleAntiStallBtn;
    private VisualElement idlePidRow, idleExtrasRow, idleOpenAirRow;
    private Label idleLiveTarget, idleLiveActual, idleLiveCorr, idleLiveState;
    private bool idlePanelBound;

    // Boost Table
    private ECUGridElement boostGridElement;
    private Label boostCurrentRpm;
    private Label boostCurrentThr;
    private Label boostCurrentTarget;
    private Label boostCurrentActual;
    private VisualElement boostGridContainer;
    private VisualElement boostDisabledMessage;
    private VisualElement boostCurrentValuesBar;
    private VisualElement boostSidePanel;
    private Label boostSpringValue;
    private Label boostCeilingValue;
    private Label boostDutyValue;
    private VisualElement boostDutyFill;
    // Over-boost watchdog
    private Label overboostMarginValue;
    private Label overboostStatus;
    // Boost Control page (third instance of the Boost Settings side panel)
    private Label boostPageTrimValue;

    // Boost Control page
    private Label boostTurboRpm;
    private Label boostOutletValue;
    private Label boostChargeTemp;
    private Label boostIntercoolerValue;
    private Label boostDigitalValue;
    private Label boostTrimValue;
    private Button boostTrimMinusBtn;
    private Button boostTrimPlusBtn;

    // Lambda Table side panel refs
    private Label lambdaDeltaText;
    private Label lambdaActualDisplay;
    private VisualElement lambdaDevIndicator;
    private Label lambdaSubTargetValue;
    private Label lambdaSubActualValue;
    private Label valueFuelTrimText;
    private VisualElement valueFuelTrimFill;
    private VisualElement valueFuelTrimBar;
    private Label valueFuelTrimChip;
    private Label valueFuelTrimReason;
    private Label valueFuelPressureText;
    private VisualElement valueFuelPressureFill;
    private Label valueTimingText;
    private VisualElement valueTimingFill;
    private Label valueVoltageText;
    private VisualElement valueVoltageFill;
    private Label valueEnrichText;
    private VisualElement valueEnrichFill;

    // Temperature Display
    private Label tempCoolantValue;
    private Label tempIATValue;
    private Label tempOilValue;
    private Label tempHeadValue;
    private Label tempBlockValue;
    private Label tempExhaustValue;
    private Label tempClutchValue;
    private VisualElement tempCoolantFill;
    private VisualElement tempIATFill;
    private VisualElement tempOilFill;
    private VisualElement tempHeadFill;
    private VisualElement tempBlockFill;
    private VisualElement tempExhaustFill;
    private VisualElement tempClutchFill;

    // Live Dyno (HP curve)
    private LiveDynoGraphElement liveDynoGraph;

    // Throttle
    private Slider throttleSlider;
    private Label throttlePercent;
    private Label throttleMapValue;
    private Label throttleMafValue;
    private Label throttleFuelValue; // actual injector-open time from the fuel calc
    private Label throttleVeValue; // Volumetric Efficiency %
    private Label throttleStatusValue; // STARTING/OK/TUNE FUEL/LEAN/RICH

    // Dyno Controls
    private Button dynoModeManual;
    private Button dynoModeRPM;
    private Button dynoModeRamp;
    private VisualElement dynoManualControls;
    private VisualElement dynoRPMControls;
    private VisualElement dynoRampControls;
    private Slider dynoExcitationSlider;
    private Label dynoExcitationPercent;
    private Label dynoTargetRPMValue;
    private Label dynoRampRateValue;
    private Button dynoRPMUp;
    private Button dynoRPMDown;
    private Button dynoRampUp;
    private Button dynoRampDown;
    private Button dynoRampStart;
    private Button dynoEstop;
    private Button dynoReset;
    private Button dynoRoadLoad;

    // Dyno Displays
    private Label dynoBrakeTorque;
    private Label dynoEngineTorque;
    private Label dynoNetTorque;
    private Label dynoShaftRPM;
    private Label dynoPowerKW;
    private Label dynoHeatLevel;
    private Label dynoModeStatus;
    /// <summary>
    /// Starts in Manual, so the dyno mode the UI tracks is Manual until something changes this
    /// field.
    /// </summary>
    private DynoSimulation.DynoControlMode currentDynoMode = DynoSimulation.DynoControlMode.Manual;

    // Dyno Data Popover
    private VisualElement dynoDataPopover;
    private Button dynoDataToggle;
    private VisualElement dynoControlBox;
    /// <summary>
    /// Begins false, so the dyno data popover is tracked as collapsed when the component is
    /// created.
    /// </summary>
    private bool dynoDataExpanded = false;

    // Engine State Controls
    private VisualElement engineStateWindow;
    private Label engineStateLabel;
    private Button ignitionButton;
    private Button crankButton;
    private Button clutchButton;
    /// <summary>
    /// Begins false; this holds the lit state of the warning icons, separate from the engine state
    /// label.
    /// </summary>
    private bool warningIconsLit = false;

    // Gauges
    private VisualElement rpmGaugeNeedle;
    private Label rpmDigitalText;
    private VisualElement boostGaugeNeedle;
    private VisualElement turboGaugeArea;
    private VisualElement turboGaugeSquare;

    // Boost gauge face: a per-style background on the element itself lets
    // the gauge switch faces without owning a nested stretch-to-fill child.
    private VisualElement boostGaugeFaceElement;
    /// <summary>
    /// Null means no face has been applied yet, so the first style selection always counts as a
    /// change.
    /// </summary>
    private BoostGaugeFace _activeBoostFace = null;
    /// <summary>
    /// Keeps the boost gauge background that the UXML assigns, so it can be restored later.
    /// StyleBackground is a struct and can't be null, so the flag below records whether this value
    /// has actually been captured, rather than inferring it from a default value.
    /// </summary>
    private StyleBackground _uxmlBoostFace;
    /// <summary>
    /// False until the UXML face is stored in the field above. This lets a stored default-valued
    /// background be told apart from "never captured".
    /// </summary>
    private bool _uxmlBoostFaceCaptured;

    // Windows
    private VisualElement column1Upper;
    private VisualElement valuesBox;
    private VisualElement damageBox;
    private VisualElement column6Upper;
    private VisualElement turboBox;
    private VisualElement dynoBox;  // Dyno window in column 6
    private Label gearIndicator;
    private Button gearUpButton;
    private Button gearDownButton;
    private VisualElement clutchBarFill;
    private Label clutchPercentLabel;

    // Fan control (FAN window)
    private VisualElement fanStatusDot;
    private Label fanStatusLabel;
    private Button fanAutoBtn;
    private Button fanManualBtn;
    private Label fanThresholdValue;
    private Button fanThresholdUp;
    private Button fanThresholdDown;
    /// <summary>
    /// These hover flags begin false and track, one per control, whether the pointer is over the
    /// clutch, gear-up or gear-down button.
    /// </summary>
    private bool clutchButtonHovered = false;
    private bool gearUpButtonHovered = false;
    private bool gearDownButtonHovered = false;
    private VisualElement tempBox;
    private VisualElement throttleBox;
    private VisualElement rpmBox;
    private VisualElement gearBox;
    private VisualElement infoSection;
    private VisualElement valuesSection;
    private VisualElement dynoSection;

    // Captions and titles
    private Label lambdaDevCaption;
    private Label lambdaSubTargetCaption;
    private Label lambdaSubActualCaption;
    private Label lambdaPageTitle;
    private Label lambdaSectionTitle;
    private Label boostSectionTitle;

    private const float BOOST_ADJUST_STEP_KPA = 5f;

    public VisualElement UIRoot
    {
        // Returns null until OnEnable has run with a UIDocument assigned, because root is only set
        // there.
        get { return root; }
    }

    // Page name for navigation tracking
    public string CurrentPageName { get; private set; }

    // The reachable target RPM depends on the dyno's absorption capacity,
    // so the UI slider follows it; 8000 rpm when no engine is assigned.
    private float MaxDynoTargetRPM()
    {
        // Example: if DynoMaxRPM reports 6500, the target slider's reachable maximum follows that
        // value. With engineController unassigned, the fallback 8000 is used instead.
        return engineController != null ? engineController.DynoMaxRPM : 8000f;
    }

	/// <summary>
	/// The setup order matters. Settings are loaded before root is read and before any builder
	/// runs, so skin, region and units are in place when elements are queried and wired. Element
	/// queries come before handlers and control setup, which operate on the queried fields.
	/// </summary>
	private void OnEnable()
	{
		// Without a document there is no root to query. Returning here skips every later step,
		// including settings load, audio and the camera pad, and leaves UIRoot null.
		if (uiDocument == null)
		{
			Debug.LogError("UIDocument is not assigned!");
			return;
		}

		// Restore chosen skin/region/units before any UI builds read the setting.
		GameSettings.Load();

		// Root is taken only after GameSettings.Load, and before the query and setup calls that
		// follow it.
		root = uiDocument.rootVisualElement;

		// Fills the element fields from root; the handler and control setup calls below come after
		// it.
		QueryUIElements();
        SetupEventHandlers();
        SetupThrottleSlider();
        SetupDynoControls();
        SetupFanControls();

		// Applies the stored audio settings to whichever sound synthesizers exist in the scene at
		// this moment.
		ApplyAudioSettings();
        // UI scale is written to the document's PanelSettings after the settings load, so it uses
        // the restored value.
        GameSettings.ApplyUIScale(uiDocument.panelSettings);

		// Bring the Speed slider live.
		CursorSpeedController.EnsureExists();

		// Tooltips are shown only while the Options toggle keeps them on.
		root.RegisterCallback<TooltipEvent>(evt =>
		{
			// With tooltips enabled the event is left untouched and flows on normally.
			if (GameSettings.ShowTooltips) return;
			// Zeroing the rect and blanking the text, then stopping immediate propagation, cancels
			// the tooltip. Because the callback is registered with TrickleDown on root, it runs
			// before any handler on the target element, so none of them can show it while tooltips
			// are off.
			evt.rect = Rect.zero;
			evt.tooltip = string.Empty;
			evt.StopImmediatePropagation();
		}, TrickleDown.TrickleDown);

		// Camera pad in the VIEWPORT corner.
		FreeCameraController.EnsureExists(orbitCamera);
	}

	/// <summary>
	/// Each synthesizer is looked up by type across the loaded scene on every call.
	/// FindFirstObjectByType returns null when no such object exists, so any of the three arguments
	/// passed to GameSettings.Apply may be null.
	/// </summary>
	private void ApplyAudioSettings()
	{
		EngineSoundSynthV4 engine = Object.FindFirstObjectByType<EngineSoundSynthV4>();
		DynoSoundSynth dyno = Object.FindFirstObjectByType<DynoSoundSynth>();
		StarterSoundSynth starter = Object.FindFirstObjectByType<StarterSoundSynth>();
		GameSettings.Apply(engine, dyno, starter);
	}
}
