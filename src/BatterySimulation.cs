using UnityEngine;

/// <summary>
/// Battery state tracker. Computes terminal voltage, SOC, current draw, alternator output.
/// Updated every FixedUpdate by EngineSim.
/// </summary>
public class BatterySimulation
{
    private readonly Battery battery;
    
    private float stateOfCharge;          // 0-1
    private float terminalVoltage_V;      // Current terminal voltage (V)
    private float currentDraw_A;          // Current electrical draw (A)
    private float alternatorOutput_A;     // Current alternator output (A)
    
    // Electrical load constants (Amperes)
    private const float LOAD_ECU = 8f;              // ECU + sensors (~100W at 12V)
    private const float LOAD_FUEL_PUMP = 5f;        // Fuel pump draw
    private const float LOAD_IGNITION_COILS = 3f;   // Ignition module
    private const float LOAD_INJECTORS = 2f;        // Injectors (when pulsing)
    private const float LOAD_SENSORS = 1f;          // Misc sensors
    private const float LOAD_FANS = 10f;            // Cooling fans (when running)
    private const float LOAD_GLOW_PLUGS = 60f;      // Diesel glow plugs (~720W when heating)
    private const float LOAD_STARTER_BASE = 150f;   // Starter motor base draw during crank (V-calibrated)
    private const float LOAD_STARTER_MAX = 400f;    // Starter max draw at low voltage
    
    // Alternator power band
    private const float ALTERNATOR_CUTIN_RPM = 1000f;
    private const float ALTERNATOR_FULL_RPM = 2500f;
    private const float ALTERNATOR_MAX_OUTPUT_A = 100f;
    private const float ALTERNATOR_VOLTAGE_SETPOINT = 14.2f;
    
    // Status flags
    private bool alternatorActive = false;
    private bool voltageCritical = false;
    
    /// <summary>
    /// Initialize battery simulation.
    /// </summary>
    /// <param name="batteryComponent">Battery component with capacity and min voltage</param>
    /// <param name="initialSOC">Starting state of charge (0-1, default 0.95)</param>
    public BatterySimulation(Battery batteryComponent, float initialSOC = 0.95f)
    {
        battery = batteryComponent;
        stateOfCharge = Mathf.Clamp01(initialSOC);
        // Starts at open-circuit voltage for the SOC, with no load sag applied.
        terminalVoltage_V = battery.GetOCV(stateOfCharge);
        currentDraw_A = 0f;
        alternatorOutput_A = 0f;
        alternatorActive = false;
        voltageCritical = false;
    }
    
    /// <summary>
    /// Update battery state every FixedUpdate.
    /// Called from EngineSim._FixedUpdate.
    /// </summary>
    public void Update(
        bool ignitionOn,
        bool cranking,
        bool engineRunning,
        float rpm,
        bool isDiesel,
        float dt)
    {
        // Calculate current electrical load
        currentDraw_A = CalculateCurrentDraw(ignitionOn, cranking, engineRunning, isDiesel);
        
        // Calculate alternator output (direct calculation)
        alternatorOutput_A = CalculateAlternatorOutput(engineRunning, rpm);
        
        // Alternator status truthfully reflects output
        alternatorActive = alternatorOutput_A > 0.1f;
        
        // Net charge: draw minus alternator charging
        float netCurrent = currentDraw_A - alternatorOutput_A;
        
        // Update SOC using Ah accounting
        // dSOC/dt = netCurrent / (capacity_Ah × 3600)
        float capacityCoulombs = battery.capacity_Ah * 3600f;
        // Converts Ah to coulombs. 10 A net for 1 s on a 60 Ah battery removes 10 / 216000 ≈
        // 0.0000463 SOC.
        float deltaSOC = (netCurrent * dt) / capacityCoulombs;
        stateOfCharge = Mathf.Clamp01(stateOfCharge - deltaSOC);
        
        // Update terminal voltage: OCV minus I × R_internal
        // But when alternator is charging, bias voltage UP toward alternator setpoint
        if (alternatorActive && netCurrent < 0)
        {
            // Charging case: bias toward alternator setpoint
            float targetVoltageBiased = Mathf.Lerp(
                battery.GetOCV(stateOfCharge),
                ALTERNATOR_VOLTAGE_SETPOINT,
                Mathf.Clamp01(alternatorOutput_A / ALTERNATOR_MAX_OUTPUT_A)
            );
            // Charging converges at about 2/s, much slower than the 10/s discharge response below.
            terminalVoltage_V = Mathf.Lerp(terminalVoltage_V, targetVoltageBiased, dt * 2f);
        }
        else
        {
            // Discharging case: standard V=I×R_internal
            float ocv = battery.GetOCV(stateOfCharge);
            float voltageDrop = currentDraw_A * battery.GetInternalResistance_Ohm();
            float targetVoltage = ocv - voltageDrop;
            terminalVoltage_V = Mathf.Lerp(terminalVoltage_V, targetVoltage, dt * 10f);
        }
        
        // Clamp voltage to realistic range (80% of minimum up to 14.7V)
        terminalVoltage_V = Mathf.Clamp(terminalVoltage_V, battery.minimumVoltage_V * 0.8f, 14.7f);
        
        // Check voltage criticality
        voltageCritical = terminalVoltage_V < battery.minimumVoltage_V;
        
        // Critical voltage logging during crank
        if (voltageCritical && cranking)
        {
            // This warns every step while the condition holds; there is no rate limit.
            Debug.LogWarning($"Battery voltage critical: {terminalVoltage_V:F1}V - ECU/injectors may fail!");
        }
    }
    
    /// <summary>
    /// Calculate total electrical current draw based on operating state.
    /// </summary>
    private float CalculateCurrentDraw(bool ignitionOn, bool cranking, bool engineRunning, bool isDiesel)
    {
        if (!ignitionOn)
        {
            return 0f; // Key off = no load
        }
        
        float load = 0f;
        
        // Base electronics draw (always on when ignition on)
        load += LOAD_ECU;           // ECU/sensors/wiring
        load += LOAD_SENSORS;       // Misc sensors
        
        // Starter motor draw (only during cranking)
        if (cranking)
        {
            // V-calibrated: starter draws 150A at a healthy battery, up to 400A as voltage sags
            float starterLoad = Mathf.Lerp(LOAD_STARTER_MAX, LOAD_STARTER_BASE, 
                Mathf.Clamp01((terminalVoltage_V - 9f) / 3f));
            load += starterLoad;
            
            // Diesel glow plugs draw extra amperage during crank
            if (isDiesel)
            {
                // Glow plugs draw only while cranking and only for diesel.
                load += LOAD_GLOW_PLUGS; // Glow plugs add ~60A during crank
            }
        }
        
        // Fuel pump (runs whenever ignition is on)
        load += LOAD_FUEL_PUMP;
        
        // Ignition coils + injectors when engine running
        if (engineRunning)
        {
            load += LOAD_IGNITION_COILS;
            load += LOAD_INJECTORS;
        }
        
        return load;
    }
    
    /// <summary>
    /// Calculate alternator output based on RPM and voltage.
    /// </summary>
    private float CalculateAlternatorOutput(bool engineRunning, float rpm)
    {
        // Output is zero below the 1000 rpm cut-in because rpmScale clamps there, so the 500 rpm
        // check only changes the result at or below 500.
        if (!engineRunning || rpm < 500f)
        {
            return 0f;
        }
        
        // Alternator cut-in and building curve
        float rpmScale = Mathf.Clamp01((rpm - ALTERNATOR_CUTIN_RPM) / (ALTERNATOR_FULL_RPM - ALTERNATOR_CUTIN_RPM));
        
        // Voltage regulation: as terminal voltage increases toward setpoint, reduce output
        float volt_normalized = Mathf.Clamp01((ALTERNATOR_VOLTAGE_SETPOINT - terminalVoltage_V) / 2f);
        float alternatorPower_A = ALTERNATOR_MAX_OUTPUT_A * rpmScale * Mathf.Lerp(0.3f, 1.0f, volt_normalized);
        
        return alternatorPower_A;
    }
    
    /// <summary>
    /// Get current terminal voltage (V).
    /// </summary>
    public float GetVoltage_V()
    {
        return terminalVoltage_V;
    }
    
    /// <summary>
    /// Get state of charge (0-1).
    /// </summary>
    public float GetSOC()
    {
        return stateOfCharge;
    }
    
    /// <summary>
    /// Check if voltage is above cranking threshold.
    /// If false, ECU/injectors brown-out.
    /// </summary>
    public bool IsVoltageSufficient()
    {
        // Battery is considered sufficient if voltage is above critical threshold
        return !voltageCritical;
    }
    
    /// <summary>
    /// Check if starter has sufficient voltage to crank.
    /// </summary>
    public bool CanStart()
    {
        return terminalVoltage_V >= battery.starterCutoffVoltage_V;
    }
    
    /// <summary>
    /// Get current draw for diagnostics.
    /// </summary>
    public float GetCurrentDraw_A()
    {
        return currentDraw_A;
    }
    
    /// <summary>
    /// Get alternator output for diagnostics.
    /// </summary>
    public float GetAlternatorOutput_A()
    {
        return alternatorOutput_A;
    }
    
    /// <summary>
    /// Check if battery is currently charging.
    /// </summary>
    public bool IsCharging()
    {
        // Returns false when output is above 0.1 A but does not exceed the draw; the status string
        // reports that as MAINTAINING.
        return alternatorActive && alternatorOutput_A > currentDraw_A;
    }
    
    /// <summary>
    /// Get normalized voltage for telemetry (0-1).
    /// Maps 8V (min operating) = 0 to 14.5V (charging) = 1.
    /// </summary>
    public float GetVoltageNormalized()
    {
        // Lead-acid voltage range: 8.0V (dead) to 14.5V (charging)
        return Mathf.Clamp01((terminalVoltage_V - 8f) / 6.5f);
    }
    
    /// <summary>
    /// Get human-readable status string for debugging.
    /// </summary>
    public string GetStatusString()
    {
        string chargingStatus = IsCharging() ? "CHARGING" : 
                                alternatorActive ? "MAINTAINING" : "DISCHARGING";
        
        return $"Battery: {terminalVoltage_V:F1}V | SOC: {stateOfCharge * 100:F0}% | " +
               $"Draw: {currentDraw_A:F0}A | Alt: {alternatorOutput_A:F0}A | {chargingStatus}";
    }
    
    /// <summary>
    /// Reset battery to 95% SOC (useful for testing, or between races).
    /// </summary>
    public void Reset(float newSOC = 0.95f)
    {
        stateOfCharge = Mathf.Clamp01(newSOC);
        // Unlike the constructor, alternatorActive is not cleared here and keeps its value until
        // the next Update.
        terminalVoltage_V = battery.GetOCV(stateOfCharge);
        currentDraw_A = 0f;
        alternatorOutput_A = 0f;
        voltageCritical = false;
    }
    
    /// <summary>
    /// Manual discharge (for testing).
    /// </summary>
    public void DrainBattery(float amountPercent)
    {
        stateOfCharge = Mathf.Clamp01(stateOfCharge - (amountPercent / 100f));
        terminalVoltage_V = battery.GetOCV(stateOfCharge);
    }
}
