/*
 * Holds one engine's thermal tuning as an editor-created asset: ambient and thermostat targets, a
 * global time multiplier, and mass, specific heat, surface area and per-kW heat generation for six
 * nodes (head, block, exhaust, coolant, oil, clutch), plus the heat-transfer coefficients and fan
 * settings that link them. The six Get...Properties methods pack each node's values into a
 * NodeProperties struct, deriving coolant and oil mass from volume times density first. Coolant,
 * oil and clutch get zero per-kW heat generation in that struct, and the oil heat fields, transfer
 * coefficients and fan settings are not carried by it at all.
 */
using UnityEngine;

/// <summary>
/// ScriptableObject containing engine thermal properties and heat transfer parameters.
/// Used to configure the engine temperature simulation per engine/car type.
/// </summary>
[CreateAssetMenu(fileName = "NewEngineThermalProfile", menuName = "Engine Simulation/Engine Thermal Profile", order = 2)]
public class EngineThermalProfile : ScriptableObject
{
    [Header("Profile Info")]
    [Tooltip("Display name of this thermal profile")]
    public string profileName = "Default Thermal Profile";

    [Tooltip("Description of this profile")]
    [TextArea(2, 4)]
    public string description = "Standard engine thermal characteristics";

    /// <summary>
    /// All temperatures are in degrees Celsius; the Range attributes only limit inspector input, so
    /// values assigned from code are not clamped.
    /// </summary>
    [Header("Ambient Conditions")]
    [Tooltip("Ambient temperature (Celsius)")]
    public float ambientTemp_C = 20f;

    [Tooltip("Thermostat opening temperature (Celsius)")]
    [Range(70f, 100f)]
    public float thermostatOpenTemp_C = 82f;

    /// <summary>
    /// Nothing ties this to thermostatOpenTemp_C; with the defaults the thermostat opens 8 °C below
    /// the target.
    /// </summary>
    [Tooltip("Target operating temperature (Celsius)")]
    [Range(80f, 110f)]
    public float targetOperatingTemp_C = 90f;

    [Header("Time Scaling")]
    [Tooltip("Base time multiplier for ALL thermal changes. 1.0 = realistic (leave here). The player's warm-up speed setting (Options → Gameplay) multiplies this at runtime.")]
    [Range(1f, 20f)]
    public float timeScalar = 1f;

    /// <summary>
    /// Unlike the per-kW coefficients below, this is a fixed wattage that does not scale with power
    /// output.
    /// </summary>
    [Header("Heat Generation")]
    [Tooltip("Base heat generation when engine is running at idle (Watts). Represents combustion waste heat independent of power output.")]
    [Range(1000f, 20000f)]
    public float baseIdleHeat_W = 5000f;

    /// <summary>
    /// Head heat capacity is mass times specific heat: 18 kg × 900 J/kg·°C = 16,200 J/°C, so a net
    /// 1 kW into the head corresponds to about 0.062 °C per second.
    /// </summary>
    [Header("Cylinder Head Node")]
    [Tooltip("Cylinder head mass (kg) - aluminum: 15-25kg, iron: 25-40kg")]
    [Range(10f, 50f)]
    public float headMass_kg = 18f;
    [Tooltip("Cylinder head specific heat (J/kg*C) - aluminum: ~900, iron: ~460")]
    [Range(400f, 1000f)]
    public float headSpecificHeat_JkgC = 900f;
    [Tooltip("Cylinder head surface area exposed to coolant (m2)")]
    [Range(0.05f, 0.3f)]
    public float headSurfaceArea_m2 = 0.15f;
    /// <summary>
    /// Per-kW coefficient: at 100 kW of engine power the default 80 W/kW gives 8 kW into the head.
    /// </summary>
    [Tooltip("Heat generation coefficient - combustion heat to head (W per kW engine power)")]
    [Range(50f, 400f)]
    public float headHeatGeneration_WperKW = 80f;

    [Header("Engine Block Node")]
    [Tooltip("Engine block mass (kg) - aluminum: 30-60kg, iron: 80-150kg")]
    [Range(25f, 180f)]
    public float blockMass_kg = 45f;
    [Tooltip("Engine block specific heat (J/kg*C)")]
    [Range(400f, 1000f)]
    public float blockSpecificHeat_JkgC = 900f;
    [Tooltip("Engine block surface area exposed to coolant (m2)")]
    [Range(0.1f, 0.5f)]
    public float blockSurfaceArea_m2 = 0.25f;
    /// <summary>
    /// With the defaults, head, block and exhaust together take 80 + 60 + 120 = 260 W per kW of
    /// engine power.
    /// </summary>
    [Tooltip("Heat generation coefficient - friction heat to block (W per kW engine power)")]
    [Range(30f, 300f)]
    public float blockHeatGeneration_WperKW = 60f;

    [Header("Exhaust Manifold Node")]
    [Tooltip("Exhaust manifold mass (kg)")]
    [Range(3f, 20f)]
    public float exhaustMass_kg = 8f;
    [Tooltip("Exhaust manifold specific heat (J/kg*C) - steel: ~500, cast iron: ~460")]
    [Range(400f, 600f)]
    public float exhaustSpecificHeat_JkgC = 500f;
    [Tooltip("Exhaust manifold surface area exposed to air (m2)")]
    [Range(0.05f, 0.25f)]
    public float exhaustSurfaceArea_m2 = 0.12f;
    [Tooltip("Heat generation coefficient - exhaust gas heat (W per kW engine power)")]
    [Range(50f, 400f)]
    public float exhaustHeatGeneration_WperKW = 120f;

    /// <summary>
    /// Coolant mass is not stored; CoolantMass_kg derives it, so 6 L × 1.06 kg/L = 6.36 kg, and
    /// with 3400 J/kg·°C that gives about 21,600 J/°C of heat capacity.
    /// </summary>
    [Header("Coolant Node")]
    [Tooltip("Coolant volume (liters)")]
    [Range(3f, 15f)]
    public float coolantVolume_L = 6f;
    [Tooltip("Coolant density (kg/L) - 50/50 mix ~1.06")]
    [Range(1f, 1.1f)]
    public float coolantDensity_kgL = 1.06f;
    [Tooltip("Coolant specific heat (J/kg*C) - 50/50 mix ~3400")]
    [Range(3000f, 4200f)]
    public float coolantSpecificHeat_JkgC = 3400f;
    /// <summary>
    /// GetCoolantProperties passes this radiator area as the coolant node's surface area, not an
    /// engine-side contact area.
    /// </summary>
    [Tooltip("Radiator surface area (m2)")]
    [Range(0.3f, 1.5f)]
    public float radiatorSurfaceArea_m2 = 0.6f;

    [Header("Oil Node")]
    [Tooltip("Oil volume (liters)")]
    [Range(3f, 10f)]
    public float oilVolume_L = 4.5f;
    [Tooltip("Oil density (kg/L) - ~0.87")]
    [Range(0.8f, 0.95f)]
    public float oilDensity_kgL = 0.87f;
    [Tooltip("Oil specific heat (J/kg*C) - ~2000")]
    [Range(1800f, 2200f)]
    public float oilSpecificHeat_JkgC = 2000f;
    /// <summary>
    /// Zero is allowed; GetOilProperties then gives the oil node zero surface area.
    /// </summary>
    [Tooltip("Oil cooler surface area (m2) - 0 if no oil cooler")]
    [Range(0f, 0.3f)]
    public float oilCoolerSurfaceArea_m2 = 0.1f;
    /// <summary>
    /// These load-dependent oil heat values are separate from NodeProperties; GetOilProperties
    /// always passes zero heat generation.
    /// </summary>
    [Header("Oil Heat Generation (Load-Dependent)")]
    [Tooltip("Base oil heat at idle (W) - minimal friction when not under load")]
    [Range(50f, 500f)]
    public float oilBaseHeat_W = 100f;
    [Tooltip("Oil heat per kW of engine power (W/kW) - friction scales with load")]
    [Range(20f, 150f)]
    public float oilHeatPerKW = 40f;
    [Tooltip("Oil heat per 1000 RPM squared (W) - high RPM friction increases exponentially")]
    [Range(5f, 50f)]
    public float oilHeatPerRPM2 = 15f;
    [Tooltip("Max oil temperature above coolant under heavy load (Celsius)")]
    [Range(10f, 40f)]
    public float oilMaxDeltaAboveCoolant_C = 25f;

    /// <summary>
    /// The clutch node is given zero heat generation; its heat paths described here are the
    /// block-to-clutch and clutch-to-air coefficients.
    /// </summary>
    [Header("Clutch Node")]
    [Tooltip("Clutch assembly mass (kg) - pressure plate + disc")]
    [Range(2f, 10f)]
    public float clutchMass_kg = 4f;
    [Tooltip("Clutch specific heat (J/kg*C) - steel/iron ~460")]
    [Range(400f, 600f)]
    public float clutchSpecificHeat_JkgC = 460f;
    [Tooltip("Clutch surface area for radiant heat absorption (m2)")]
    [Range(0.02f, 0.1f)]
    public float clutchSurfaceArea_m2 = 0.05f;
    [Tooltip("Block to clutch radiant heat transfer coefficient (W/m2*C) - bellhousing gap")]
    [Range(5f, 50f)]
    public float blockToClutch_Wm2C = 15f;
    [Tooltip("Clutch to air heat transfer coefficient (W/m2*C) - limited airflow in bellhousing")]
    [Range(5f, 30f)]
    public float clutchToAir_Wm2C = 10f;
    [Header("Heat Transfer Coefficients (W/m2*C)")]
    [Tooltip("Head to coolant heat transfer coefficient")]
    [Range(500f, 10000f)]
    public float headToCoolant_Wm2C = 3000f;
    [Tooltip("Block to coolant heat transfer coefficient")]
    [Range(500f, 10000f)]
    public float blockToCoolant_Wm2C = 2500f;
    [Tooltip("Coolant to radiator (air) heat transfer coefficient")]
    [Range(50f, 500f)]
    public float coolantToAir_Wm2C = 200f;
    [Tooltip("Exhaust manifold to air heat transfer coefficient")]
    [Range(20f, 200f)]
    public float exhaustToAir_Wm2C = 80f;
    [Tooltip("Block to oil heat transfer coefficient")]
    [Range(100f, 2000f)]
    public float blockToOil_Wm2C = 800f;
    [Tooltip("Oil to air (oil cooler) heat transfer coefficient")]
    [Range(20f, 300f)]
    public float oilToAir_Wm2C = 80f;

    /// <summary>
    /// The fan uses two separate thresholds, 95 °C on and 88 °C off by default; their ranges
    /// overlap, so the defaults alone keep the on value above the off value.
    /// </summary>
    [Header("Fan/Airflow")]
    [Tooltip("Fan activation temperature (Celsius)")]
    [Range(85f, 105f)]
    public float fanOnTemp_C = 95f;
    [Tooltip("Fan deactivation temperature (Celsius)")]
    [Range(80f, 100f)]
    public float fanOffTemp_C = 88f;
    [Tooltip("Fan boost multiplier for heat transfer when active")]
    [Range(1.5f, 5f)]
    public float fanBoostMultiplier = 3f;
    [Tooltip("Vehicle speed coefficient - additional cooling from airflow (multiplier per m/s)")]
    [Range(0.01f, 0.1f)]
    public float speedCoolingCoeff = 0.05f;

    /// <summary>
    /// Gets the computed coolant mass from volume and density.
    /// </summary>
    public float CoolantMass_kg => coolantVolume_L * coolantDensity_kgL;

    /// <summary>
    /// Gets the computed oil mass from volume and density.
    /// </summary>
    public float OilMass_kg => oilVolume_L * oilDensity_kgL;

    /// <summary>
    /// Creates default heat node properties for use in simulation.
    /// </summary>
    public NodeProperties GetHeadProperties()
    {
        return new NodeProperties(headMass_kg, headSpecificHeat_JkgC, headSurfaceArea_m2, headHeatGeneration_WperKW);
    }

    public NodeProperties GetBlockProperties()
    {
        return new NodeProperties(blockMass_kg, blockSpecificHeat_JkgC, blockSurfaceArea_m2, blockHeatGeneration_WperKW);
    }

    public NodeProperties GetExhaustProperties()
    {
        return new NodeProperties(exhaustMass_kg, exhaustSpecificHeat_JkgC, exhaustSurfaceArea_m2, exhaustHeatGeneration_WperKW);
    }

    public NodeProperties GetCoolantProperties()
    {
        // Coolant uses the derived mass and the radiator area, with zero per-kW heat generation.
        return new NodeProperties(CoolantMass_kg, coolantSpecificHeat_JkgC, radiatorSurfaceArea_m2, 0f);
    }

    public NodeProperties GetOilProperties()
    {
        // Oil uses the derived mass (4.5 L × 0.87 kg/L = 3.915 kg) and the oil cooler area.
        return new NodeProperties(OilMass_kg, oilSpecificHeat_JkgC, oilCoolerSurfaceArea_m2, 0f);
    }

    public NodeProperties GetClutchProperties()
    {
        return new NodeProperties(clutchMass_kg, clutchSpecificHeat_JkgC, clutchSurfaceArea_m2, 0f);
    }

    /// <summary>
    /// Struct representing thermal node properties for simulation initialization.
    /// </summary>
    [System.Serializable]
    public struct NodeProperties
    {
        /// <summary>
        /// Units follow the field suffixes: kg, J/kg·°C, m² and W per kW of engine power.
        /// </summary>
        public float mass_kg;
        public float specificHeat_JkgC;
        public float surfaceArea_m2;
        public float heatGeneration_WperKW;

        /// <summary>
        /// heatGen defaults to zero, so a three-argument call yields a node that generates no heat
        /// of its own.
        /// </summary>
        public NodeProperties(float mass, float specificHeat, float surfaceArea, float heatGen = 0f)
        {
            mass_kg = mass;
            specificHeat_JkgC = specificHeat;
            surfaceArea_m2 = surfaceArea;
            heatGeneration_WperKW = heatGen;
        }
    }
}
