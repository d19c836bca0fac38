/*
 * Defines an engine block as an asset that is created from the editor menu. It holds the block
 * geometry, construction, friction and accessory-load curves, and fuel and fuel-pressure settings.
 * It also holds cold enrichment, rev and idle limits, sound, visual and mount settings, and lists
 * of default and compatible parts. Only the three geometry methods compute anything: bore area
 * feeds cylinder displacement, and that feeds total displacement. A second serializable class
 * groups the stock part assets, so that they are stored inline in each engine base asset.
 */
using UnityEngine;

/// <summary>
/// EngineBase ScriptableObject defining PHYSICS behavior of the engine block.
/// Defines bore, stroke, displacement, and overall block geometry.
/// PHYSICS/RECIPROCATING COMPONENT - Defines outer engine geometry.
/// </summary>
[CreateAssetMenu(fileName = "New Engine Base", menuName = "Engine Simulation/Components/Engine Base", order = 1)]
public class EngineBase : EngineComponent
{
    [Header("Block Geometry")]
    [Tooltip("Cylinder bore diameter in millimeters")]
    [Range(50f, 120f)]
    public float bore_mm = 83f;
    
    [Tooltip("Crankshaft stroke in millimeters")]
    [Range(50f, 120f)]
    public float stroke_mm = 85f;
    
    /// <summary>
    /// The slider keeps this at 1 or more, but a value of 0 set from script would make
    /// GetDisplacement_L return 0.
    /// </summary>
    [Tooltip("Number of cylinders")]
    [Range(1, 12)]
    public int cylinders = 4;
    
    [Tooltip("Cylinder layout configuration")]
    public CylinderLayout cylinderLayout = CylinderLayout.Inline;
    
    [Tooltip("V-angle for V-type engines (degrees)")]
    [Range(0f, 180f)]
    public float vAngle_deg = 0f;
    
    [Tooltip("Block deck height in millimeters (piston at TDC to deck surface)")]
    [Range(150f, 300f)]
    public float deckHeight_mm = 211.5f;
    
    [Tooltip("Number of main bearings")]
    [Range(2, 7)]
    public int mainBearingCount = 5;
    
    [Header("Block Construction")]
    [Tooltip("True if aluminum block, false if cast iron")]
    public bool isAluminumBlock = true;
    
    [Tooltip("Engine block weight in kilograms")]
    [Range(30f, 100f)]
    public float blockWeight_kg = 42f;
    
    [Header("Compression")]
    [Tooltip("Base compression ratio from block geometry (before piston/head contributions)")]
    [Range(6f, 12f)]
    public float baseCompressionRatio = 7.5f;
    
    [Header("Friction")]
    [Tooltip("Base friction coefficient for this block design")]
    [Range(0.001f, 0.003f)]
    public float baseFrictionCoefficient = 0.0015f;

    /// <summary>
    /// The default is a straight line from 5 Nm at 0 RPM to 45 Nm at 8000 RPM, so 4000 RPM reads 25
    /// Nm. The default geometry gives about 1.84 L, which lies close to the 1.8 L reference.
    /// </summary>
    [Tooltip("Friction torque (Nm) vs RPM, normalised to a 1.8 L engine — physics multiplies it by displacement / 1.8 L, so author it per 1.8 L, never pre-scaled for size")]
    public AnimationCurve baseFrictionCurve = AnimationCurve.Linear(0, 5f, 8000f, 45f);
    
    /// <summary>
    /// The default rises linearly from 2 at 0 RPM to 8 at 8000 RPM, so 4000 RPM reads 5.
    /// </summary>
    [Tooltip("Base accessory load vs RPM (alternator, water pump, etc.)")]
    public AnimationCurve baseAccessoryLoadCurve = AnimationCurve.Linear(0, 2f, 8000f, 8f);
    
    [Header("Fuel System")]
    [Tooltip("Fuel type - determines ECU behavior")]
    public FuelType fuelType = FuelType.Petrol;
    
    [Tooltip("Stoichiometric air-fuel ratio for this fuel type")]
    [Range(14f, 15f)]
    public float stoichAFR = 14.7f;
    
    /// <summary>
    /// This field has no Range attribute, so the inspector accepts any value. The default of 44e6
    /// is 44 MJ per kilogram.
    /// </summary>
    [Tooltip("Lower heating value of fuel in Joules per kilogram")]
    public float fuelLHV_J_kg = 44e6f;
    
    [Tooltip("Fuel density in kg per liter")]
    [Range(0.7f, 0.85f)]
    public float fuelDensity_kg_L = 0.74f;
    
    [Tooltip("Recommended fuel octane rating (RON) for this engine")]
    [Range(85f, 102f)]
    public float recommendedOctane = 91f;
    
    [Header("Fuel Pressure")]
    [Tooltip("Target fuel rail pressure in bar")]
    public float targetFuelPressure_bar = 3.5f;
    
    [Tooltip("Maximum fuel pressure for UI gauge display")]
    public float maxFuelPressureDisplay_bar = 10f;
    
    /// <summary>
    /// At the default build rate of 8 bar/s, a rail starting from zero reaches this 2.5 bar in
    /// about 0.31 s. It reaches the 3.5 bar target in about 0.44 s, both well inside the 2 s prime
    /// time.
    /// </summary>
    [Tooltip("Minimum fuel pressure required to start the engine (bar)")]
    public float minimumStartPressure_bar = 2.5f;

    [Tooltip("Global spark timing trim in degrees. Negative values retard timing (e.g. -5 = 5° retard across the entire RPM/load range).")]
    [Range(-15f, 10f)]
    public float sparkTimingOffset_deg = 0f;
    
    [Tooltip("Time in seconds for fuel pump to prime when ignition turns on")]
    [Range(0.5f, 5f)]
    public float fuelPumpPrimeTime_s = 2f;
    
    [Tooltip("Rate at which fuel pressure builds when pump is running (bar/second)")]
    public float fuelPressureBuildRate_barPerSec = 8f;
    
    /// <summary>
    /// At 0.2 bar/s, the default rail falls from the 3.5 bar target to the 2.5 bar start minimum in
    /// 5 seconds.
    /// </summary>
    [Tooltip("Rate at which fuel pressure decays when pump is off (bar/second)")]
    public float fuelPressureDecayRate_barPerSec = 0.2f;
    
    [Tooltip("Fuel pump max flow capacity at target pressure (cc/min). Must exceed the injectors' combined max flow (cc × count × max duty) with margin for charging-voltage losses, or rail pressure sags under load")]
    public float fuelPumpCapacity_ccPerMin = 1500f;

    [Header("Cold Enrichment")]
    [Tooltip("Fuel multiplier at -40°C coolant temp. Tapers linearly to 1.0 at +60°C. Bigger / lower-CR engines typically need more (~3.0); tight high-CR engines less (~2.0).")]
    [Range(1.0f, 4.0f)]
    public float coldEnrichmentAt40BelowC = 2.5f;

    [Tooltip("Coolant temp (°C) above which closed-loop fuel trim is allowed to activate. Trim is held while colder.")]
    [Range(40f, 90f)]
    public float closedLoopMinECT_C = 60f;

    [Header("Performance Limits")]
    [Tooltip("Maximum safe RPM for this engine block")]
    [Range(5000, 10000)]
    public float maxRPM = 7000f;
    
    [Tooltip("Target idle RPM for this engine configuration")]
    [Range(500f, 1200f)]
    public float idleTargetRPM = 850f;
    
    [Tooltip("Starter motor torque in Nm (scales with engine size)")]
    [Range(30f, 300f)]
    public float starterTorqueNm = 100f;
    
    [Header("Sound Characteristics")]
    [Tooltip("Default sound preset name for this engine type")]
    public string defaultSoundPreset = "StockI4";
    
    /// <summary>
    /// The default spaces four entries evenly at 720/4 = 180°. Nothing here ties the array length
    /// to cylinders, so change both together.
    /// </summary>
    [Tooltip("Firing order angles in degrees (720 cycle for 4-stroke)")]
    public float[] firingAngles = new float[] { 0f, 180f, 360f, 540f };

    [Header("Sound Profile")]
    public EngineBaseSoundProfile soundProfile = new EngineBaseSoundProfile();

    [Tooltip("Coolant hoses and any other conduit that spans the engine and the static rig. Each prefab needs a FlexiblePipe component bound to two PipeSocket IDs. Spawned under EngineParent, never under the block, so both ends can be solved independently.")]
    public System.Collections.Generic.List<GameObject> coolantPipePrefabs = new System.Collections.Generic.List<GameObject>();

    [Header("Visual - Prefab")]
    public GameObject visualPrefab;

    [Tooltip("Static floor stand the rubber mounts bolt to. Spawned under EngineParent at its authored local pose, NEVER under the block pivot — it must not rock or shake with the engine. Author the prefab root at (0,0,0) so the stand lines up with the mount prefabs' StandAnchors. Swapped only when the engine base changes.")]
    public GameObject engineStandPrefab;

    [Header("Visual - Vibration")]
    [Tooltip("X=RPM, Y=shake magnitude in world units. Peak at resonance RPM (e.g. ~1800 for I4).")]
    public AnimationCurve vibrationAmplitudeCurve;
    
    [Header("Visual - Engine Mount Physics")]
    [Tooltip("Maximum physical twist of engine rubber mounts in degrees")]
    public float mountMaxRotationDegrees = 4.0f;
    
    [Tooltip("Torque in Nm at which maximum mount rotation is reached")]
    public float mountTorqueRating = 250f;
    
    [Tooltip("SmoothDamp time in seconds for mount rotation response")]
    public float mountDampingTime = 0.08f;
    
    [Tooltip("Perlin noise frequency multiplier. Higher = faster shake cycle.")]
    public float vibrationFrequencyMultiplier = 1f;

    [Header("Thermal")]
    [Tooltip("Thermal profile for this engine. If null, ThermalManager keeps its current profile.")]
    public EngineThermalProfile thermalProfile;

    [Header("Default Tune")]
    [Tooltip("Base calibration (enrichment curves + scalar params) applied when this engine base is selected. Leave null to keep the ECU's built-in code defaults.")]
    public TuneData defaultTune;

    [Header("Default Components")]
    [Tooltip("Standard components loaded automatically when this engine base is selected. Drag the 'stock' part for each slot.")]
    public DefaultComponentSet defaultComponents = new DefaultComponentSet();

    [Header("Component Compatibility (Visual)")]
    [Tooltip("Explicit compatible heads. Empty = fall back to IsCompatibleWith() filter.")]
    public System.Collections.Generic.List<CylinderHead> compatibleHeads = new System.Collections.Generic.List<CylinderHead>();
    [Tooltip("Explicit compatible intakes. Empty = fall back to IsCompatibleWith() filter.")]
    public System.Collections.Generic.List<IntakeManifold> compatibleIntakes = new System.Collections.Generic.List<IntakeManifold>();
    [Tooltip("Explicit compatible exhausts. Empty = fall back to IsCompatibleWith() filter.")]
    public System.Collections.Generic.List<ExhaustHeader> compatibleExhausts = new System.Collections.Generic.List<ExhaustHeader>();
    [Tooltip("Explicit compatible gearboxes. Empty = fall back to IsCompatibleWith() filter.")]
    public System.Collections.Generic.List<Gearbox> compatibleGearboxes = new System.Collections.Generic.List<Gearbox>();

    public enum CylinderLayout { Inline, V, Flat, Rotary }
    public enum FuelType { Petrol, Diesel }

    /// <summary>Calculate bore area in square millimeters</summary>
    public float GetBoreArea_mm2()
    {
        // Uses π/4 · d². The default bore of 83 mm gives 0.7854 × 6889 ≈ 5410.6 mm².
        return Mathf.PI / 4f * bore_mm * bore_mm;
    }
    
    /// <summary>Calculate cylinder displacement in cubic centimeters</summary>
    public float GetCylinderDisplacement_cc()
    {
        // Bore area times stroke gives mm³, and dividing by 1000 gives cc. For example, 5410.6 mm²
        // × 85 mm ≈ 459,901 mm³, which is about 459.9 cc.
        return Mathf.PI / 4f * bore_mm * bore_mm * stroke_mm / 1000f;
    }
    
    /// <summary>Calculate total engine displacement in liters</summary>
    public float GetDisplacement_L()
    {
        // Multiplies the per-cylinder cc by the cylinder count and converts to litres. For
        // example, 459.9 cc × 4 = 1839.6 cc, which is about 1.84 L.
        return GetCylinderDisplacement_cc() * cylinders / 1000f;
    }
}

/// <summary>Holds all default component references for an engine base. Each field is a shared ScriptableObject reference.</summary>
[System.Serializable]
public class DefaultComponentSet
{
    /// <summary>
    /// The fields hold references to ScriptableObject assets, not copies. One stock part asset can
    /// therefore be shared by several engine bases, and editing that asset affects every base that
    /// points to it.
    /// </summary>
    [Header("Core Engine")]
    public Crankshaft crankshaft;
    public Pistons pistons;
    public ConnectingRods connectingRods;
    public CylinderHead cylinderHead;
    public Camshaft camshaft;
    public IntakeManifold intakeManifold;
    public ExhaustHeader exhaustHeader;
    public FuelInjector fuelInjector;

    [Header("Forced Induction (Optional)")]
    [Tooltip("Leave null for naturally aspirated")]
    public ForcedInduction forcedInduction;

    [Header("Drivetrain")]
    public Flywheel flywheel;
    public Clutch clutch;
    public Gearbox gearbox;

    /// <summary>
    /// Both auxiliary slots may be left null, in the same way as forced induction.
    /// </summary>
    [Header("Auxiliary (Optional)")]
    public EngineMounts engineMounts;
    public Battery battery;
}
