using UnityEngine;

/// <summary>
/// Derives the tailpipe plume from the engine's state and the damage symptoms. Stateless: every
/// call rebuilds the state from the physics, the thermal model and the symptoms. Run by
/// DamageSimulation on every damage tick, even before any part state exists.
/// </summary>
public static class ExhaustEmissionModel
{
    private const float MIN_FLOW_RPM = 30f;          // below this the crank is not moving gas
    private const float AIR_DENSITY_G_PER_L = 1.2f;  // same figure as the sound and dev readouts
    private const float REF_TEMP_K = 293f;
    private const float LOADED_FLOW_LPS = 60f;       // "a loaded engine", the smoke's flow scale
    private const float LOW_FLUID_LEVEL = 0.25f;     // below this a fluid starts running out for smoke

    /// <summary>
    /// Fills <paramref name="state"/> for this tick. Without an engine turning (no controller, no
    /// physics, crank stopped) the state is cleared and inactive.
    /// </summary>
    public static void Compute(EngineController controller, EngineManager manager, ThermalManager thermal,
                               DamageSymptoms symptoms, ref ExhaustEmissionState state)
    {
        EnginePhysics p = controller != null ? controller.physics : null;
        if (p == null || p.rpm < MIN_FLOW_RPM)
        {
            state = default;
            return;
        }

        EngineConfig cfg = manager != null ? manager.runtimeConfig : null;
        float baro = cfg != null && cfg.baroKPa > 1f ? cfg.baroKPa : 101.3f;
        bool diesel = cfg != null && !cfg.hasThrottlePlate;
        bool firing = controller.combustionEnabled && p.EngineCaught;

        state.active = true;
        state.gasTemp_C = p.ExhaustGasTemp_C;
        // Air mass flow at ~1.2 g/L, expanded by the gas temperature over 293 K.
        state.flow_Lps = Mathf.Max(0f, p.realAirMassFlow_kps * 1000f / AIR_DENSITY_G_PER_L
                                       * ((state.gasTemp_C + 273f) / REF_TEMP_K));
        float flowNorm = Mathf.Clamp01(state.flow_Lps / LOADED_FLOW_LPS);
        float load = Mathf.Clamp01(p.mapKPa / baro);

        state.leakFraction = Mathf.Clamp(symptoms.exhaustLeak, 0f, 0.8f);

        // Coolant pushed past the gasket boils off in the chamber, as long as there is any left.
        state.coolantSteam = Mathf.Clamp01(symptoms.headGasketLeak * 1.5f)
                           * Mathf.Clamp01(symptoms.coolantLevel / LOW_FLUID_LEVEL);

        // Oil past worn rings burns; more of it under load, none once the sump is dry.
        state.oilVapour = Mathf.Clamp01(symptoms.ringBlowBy * (0.4f + 0.6f * load))
                        * Mathf.Clamp01(symptoms.oilLevel / LOW_FLUID_LEVEL);

        // Black smoke from burning a rich charge under load. A diesel soots at a much leaner
        // lambda than a petrol engine.
        float lambda = p.actualLambda;
        float richness = diesel
            ? Mathf.InverseLerp(1.6f, 1.1f, lambda)
            : Mathf.InverseLerp(0.9f, 0.65f, lambda);
        state.soot = firing ? Mathf.Clamp01(richness * (0.3f + 0.7f * load)) : 0f;

        // Fuel that leaves the cylinders unburnt (rich excess, misfires, unlit cranking charges).
        float cylinderFuel = p.CylinderFuelRate_gps;
        state.unburntFuel = cylinderFuel > 0.001f
            ? Mathf.Clamp01(p.UnburntFuelRate_gps / cylinderFuel)
            : 0f;

        // Water from combustion condenses in cold pipes: full below 30 °C metal, gone at 100 °C.
        float metalC = thermal != null ? thermal.ExhaustTemp_C : state.gasTemp_C;
        state.condensationSteam = firing
            ? Mathf.InverseLerp(100f, 30f, metalC) * (0.4f + 0.6f * flowNorm)
            : 0f;

        // Misfired charges pass as visible puffs; a quarter of the charges misfiring is a full puff.
        state.misfirePuff = Mathf.Clamp01(p.MisfireDumpFraction * 4f);
    }
}
