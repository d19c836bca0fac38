/// <summary>
/// Engine control unit contract: callers push sensor and actuator readings through UpdateInputs and
/// measured lambda through UpdateClosedLoop, each with a time step dt. Targets, spark, fuel flow,
/// trim and closed-loop status are then read from properties. closedLoopEnabled is the only
/// writable property.
/// </summary>
public interface IECU
{
    float lambdaTarget { get; }
    float afrTarget { get; }
    float sparkDegBTDC { get; }
    float fuelRate_gps { get; }
    float air_mass_flow_kps { get; }
    float reqFuel_ms { get; }
    float throttleCmd { get; }
    float fuelPressure_bar { get; }
    bool fuelPressureSufficient { get; }
    float shortTermFuelTrim { get; }
    bool closedLoopActive { get; }
    bool closedLoopEnabled { get; set; }
    ClosedLoopStatus closedLoopStatus { get; }
    float lambdaActualLast { get; }
    float totalEnrichmentMultiplier { get; }

    void UpdateClosedLoop(float actualLambda, float dt);
    void UpdateInputs(float rpm, float mapKPa, float iatC, float ectC, float throttleCmd, float fuelPressure_bar, float targetFuelPressure_bar, float voltage_V, float dt);
    EngineConfig GetConfig();
}
