using UnityEngine;

/// <summary>
/// Individual thermal node representing a component's temperature state.
/// Implements lumped-parameter heat transfer modeling.
/// </summary>
public class ThermalNode
{
    // =================================================================
    // THERMAL PROPERTIES
    // =================================================================
    
    /// <summary>Node identifier for logging and debugging.</summary>
    public string NodeName { get; private set; }
    
    /// <summary>Current temperature in Celsius.</summary>
    public float CurrentTemp_C { get; private set; }
    
    /// <summary>Physical mass of the component in kilograms.</summary>
    public float Mass_kg { get; private set; }
    
    /// <summary>Specific heat capacity in J/(kg·°C). Iron block ~450, aluminum head ~900.</summary>
    public float SpecificHeat_JkgC { get; private set; }
    
    /// <summary>Surface area available for heat transfer in m².</summary>
    public float SurfaceArea_m2 { get; private set; }
    
    /// <summary>Heat generation rate per kW of engine power (W/kW).</summary>
    public float HeatGeneration_WperKW { get; private set; }
    
    /// <summary>Calculated thermal capacity (mass × specific heat) in J/°C.</summary>
    public float ThermalCapacity_JperC => Mass_kg * SpecificHeat_JkgC;
    
    /// <summary>Heat flow rate into this node in W (positive = heating).</summary>
    public float HeatInputRate_W { get; private set; }
    
    /// <summary>Heat flow rate out of this node in W (positive = cooling).</summary>
    public float HeatOutputRate_W { get; private set; }
    
    // =================================================================
    // TEMPERATURE LIMITS
    // =================================================================
    
    /// <summary>Minimum allowed temperature (ambient limit, typically -40°C).</summary>
    public float MinTemp_C { get; set; } = -40f;
    
    /// <summary>Maximum allowed temperature before damage threshold.</summary>
    public float MaxTemp_C { get; set; } = 500f;
    
    // =================================================================
    // INTEGRATION STATE
    // =================================================================
    
    /// <summary>Accumulated heat energy to be applied this tick in Joules.</summary>
    private float accumulatedHeat_J;
    
    /// <summary>
    /// Create a new thermal node with specified properties.
    /// </summary>
    public ThermalNode(
        string name,
        float mass_kg,
        float specificHeat_JkgC,
        float surfaceArea_m2,
        float initialTemp_C,
        float heatGeneration_WperKW = 0f)
    {
        NodeName = name;
        // These floors keep ThermalCapacity_JperC at 10 J/°C or more, so EndTick never divides by
        // zero and the area is never zero.
        Mass_kg = Mathf.Max(0.1f, mass_kg);
        SpecificHeat_JkgC = Mathf.Max(100f, specificHeat_JkgC);
        SurfaceArea_m2 = Mathf.Max(0.001f, surfaceArea_m2);
        CurrentTemp_C = initialTemp_C;
        HeatGeneration_WperKW = heatGeneration_WperKW;
        
        accumulatedHeat_J = 0f;
    }
    
    /// <summary>
    /// Create a thermal node from an EngineThermalProfile node properties.
    /// </summary>
    public ThermalNode(
        string name,
        EngineThermalProfile.NodeProperties props,
        float initialTemp_C)
    : this(
        name,
        props.mass_kg,
        props.specificHeat_JkgC,
        props.surfaceArea_m2,
        initialTemp_C,
        props.heatGeneration_WperKW
    )
    { }
    
    // =================================================================
    // HEAT TRANSFER METHODS
    // =================================================================
    
    /// <summary>
    /// Add heat energy to this node (e.g., from combustion, engine block).
    /// </summary>
    /// <param name="energy_J">Heat energy in Joules (positive = heating).</param>
    public void AddEnergy(float energy_J)
    {
        accumulatedHeat_J += energy_J;
    }
    
    /// <summary>
    /// Add heat from a power source (W) over a time period.
    /// </summary>
    /// <param name="power_W">Heat power input in Watts.</param>
    /// <param name="dt">Time step in seconds.</param>
    public void AddHeatRate(float power_W, float dt)
    {
        AddEnergy(power_W * dt);
        // The rate shown is only the last one added this tick, not the sum, because the manager
        // can call this more than once per tick on the same node.
        HeatInputRate_W = power_W;
    }
    
    /// <summary>
    /// Transfer heat energy to/from another thermal node.
    /// Uses Newton's law of cooling: Q = coefficient × area × (T_source - T_target) × dt
    /// </summary>
    /// <param name="target">Receiving node.</param>
    /// <param name="coefficient_Wm2C">Heat transfer coefficient (W/(m²·°C)).</param>
    /// <param name="dt">Time step in seconds.</param>
    /// <param name="effectiveArea_m2">Override area for this specific transfer (0 = use own surface area).</param>
    public float TransferTo(ThermalNode target, float coefficient_Wm2C, float dt, float effectiveArea_m2 = 0f)
    {
        if (target == null) return 0f;
        
        float area = effectiveArea_m2 > 0 ? effectiveArea_m2 : SurfaceArea_m2;
        float tempDiff = CurrentTemp_C - target.CurrentTemp_C;
        
        // Q = h × A × ΔT × dt (Newton's law of heat transfer)
        float transfer = coefficient_Wm2C * area * tempDiff * dt;
        
        // Without this clamp, a high-h-coefficient + high-ΔT + large-dt combination can
        // transfer more energy than the nodes can exchange and invert their temperatures.
        // Cap each transfer to what the smaller-thermal-capacity node can absorb.
        float maxAllowed = Mathf.Abs(tempDiff) * Mathf.Min(ThermalCapacity_JperC, target.ThermalCapacity_JperC) * 0.5f;
        // The cap is half of ΔT times the smaller capacity. If the two capacities are equal, this
        // brings both nodes exactly to their average, so the transfer cannot overshoot. Several
        // transfers on the same node in one tick are capped separately and can still add up past
        // it.
        transfer = Mathf.Clamp(transfer, -maxAllowed, maxAllowed);
        
        // Apply to source (loses heat → negative accumulator)
        accumulatedHeat_J -= transfer;
        
        // Apply to target (gains heat → positive accumulator)
        target.AddEnergy(transfer);
        
        if (transfer > 0)
        {
            // The output rate is recorded only for outgoing heat. The last positive transfer
            // overwrites earlier ones, whereas TransferToAmbient keeps the larger value.
            HeatOutputRate_W = transfer / dt;
        }
        
        return transfer;
    }
    
    /// <summary>
    /// Transfer heat to an external ambient environment (open air or radiator).
    /// </summary>
    /// <param name="ambientTemp_C">Outside temperature in Celsius.</param>
    /// <param name="coefficient_Wm2C">Heat transfer coefficient (W/(m²·°C)).</param>
    /// <param name="dt">Time step in seconds.</param>
    public float TransferToAmbient(float ambientTemp_C, float coefficient_Wm2C, float dt,
        float effectiveArea_m2 = 0f)
    {
        float area = effectiveArea_m2 > 0f ? effectiveArea_m2 : SurfaceArea_m2;
        float tempDiff = CurrentTemp_C - ambientTemp_C;
        // Without a cap, a large coefficient × area × dt relative to the node's capacity can
        // overshoot ambient and make the temperature oscillate. For example, if h·A·dt is greater
        // than twice the capacity, the error grows each tick.
        float transfer = coefficient_Wm2C * area * tempDiff * dt;
        
        // Cap at the energy that brings this node to ambient (ambient temp is constant, not a node).
        float maxAllowed = Mathf.Abs(tempDiff) * ThermalCapacity_JperC;
        transfer = Mathf.Clamp(transfer, -maxAllowed, maxAllowed);
        accumulatedHeat_J -= transfer;
        HeatOutputRate_W = Mathf.Max(HeatOutputRate_W, transfer / dt);
        
        return transfer;
    }
    
    // =================================================================
    // TICK PROCESSING
    // =================================================================
    
    /// <summary>
    /// Reset accumulators at start of new tick.
    /// </summary>
    public void BeginTick()
    {
        accumulatedHeat_J = 0f;
        HeatInputRate_W = 0f;
        HeatOutputRate_W = 0f;
    }
    
    /// <summary>
    /// Apply accumulated heat and update temperature.
    /// Called at end of thermal tick.
    /// </summary>
    public void EndTick()
    {
        // Temperature change from heat: ΔT = Q / (m × c)
        float deltaTemp = accumulatedHeat_J / ThermalCapacity_JperC;
        // Explicit Euler step. The change is exact for the accumulated energy, but accuracy
        // depends on the tick size.
        CurrentTemp_C += deltaTemp;
        
        // Enforce limits
        CurrentTemp_C = Mathf.Clamp(CurrentTemp_C, MinTemp_C, MaxTemp_C);
    }
    
    /// <summary>
    /// Set temperature directly (for initialization or damage events).
    /// </summary>
    public void SetTemperature(float temp_C)
    {
        CurrentTemp_C = Mathf.Clamp(temp_C, MinTemp_C, MaxTemp_C);
        // This clears any heat collected mid-tick, so energy added earlier in the same tick is
        // lost.
        accumulatedHeat_J = 0f;
    }
    
    /// <summary>
    /// Update thermal properties (useful for damage/design changes).
    /// </summary>
    public void UpdateProperties(
        float mass_kg,
        float specificHeat_JkgC,
        float surfaceArea_m2
    )
    {
        Mass_kg = Mathf.Max(0.1f, mass_kg);
        SpecificHeat_JkgC = Mathf.Max(100f, specificHeat_JkgC);
        // These use the same floors as the constructor, so capacity stays positive after an
        // update.
        SurfaceArea_m2 = Mathf.Max(0.001f, surfaceArea_m2);
    }
    
    /// <summary>
    /// Get a diagnostic string for debugging.
    /// </summary>
    public override string ToString()
    {
        return $"{NodeName}: {CurrentTemp_C:F1}°C " +
               $"(In: {HeatInputRate_W:F0}W, Out: {HeatOutputRate_W:F0}W)";
    }
}
