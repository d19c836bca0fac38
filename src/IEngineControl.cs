using System.Collections.Generic;

/// <summary>
/// Interface for all engine implementations.
/// Vehicles plug into the unified UI and systems through this contract.
/// </summary>
public interface IEngineControl
{
    // Display identity
    string GetLoadAxisLabel();
    /// <summary>
    /// Label text is for display only; engines do not branch on it.
    /// </summary>
    string GetFuelTypeLabel();
    
    // Ignition & fueling characteristics
    bool UsesSparkIgnition();
    /// <summary>
    /// Throttled airflow and spark ignition are reported separately, so an engine can be
    /// spark-ignited without a throttle.
    /// </summary>
    bool UsesThrottledAirflow();
    
    // Sensor/range expectations
    void GetLambdaRange(out float min, out float max);
    /// <summary>
    /// Both range methods return their bounds through out parameters, so each must assign min and
    /// max before returning.
    /// </summary>
    void GetMAPRange(out float min, out float max);
    
    // Boost/turbo
    bool SupportsTurbo();
    
    // Curves & enrichment
    Curve1D GetWarmupEnrichmentCurve();
    IReadOnlyList<IEnrichmentModule> GetEnrichmentModules();
    
    // Idle target at cold-start temperatures
    ColdIdleTarget GetColdIdleTarget();
    
    // Telemetry rate-of-change values
    float LastMapROC { get; }
    float LastAccelEnrichROC { get; }

    // ECM/tune bridge
    TunePayload CaptureTune();
    /// <summary>
    /// ApplyTune takes the same payload type CaptureTune returns, so a captured tune can be applied
    /// again.
    /// </summary>
    void ApplyTune(TunePayload payload);
}
