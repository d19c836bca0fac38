/// <summary>
/// Represents a single enrichment/condition in the engine's fueling strategy.
/// Each engine composes its own set of these (warmup, DFSO, AE, PE, etc).
/// </summary>
public interface IEnrichmentModule
{
    /// <summary>
    /// Name for telemetry/debugging.
    /// </summary>
    string ModuleName { get; }
    
    /// <summary>
    /// Multiplier this module applies to fuel delivery.
    /// 1.0 = no enrichment, >1.0 = richer, <1.0 = leaner.
    /// </summary>
    float GetMultiplier(EngineState state);
    
    /// <summary>
    /// Is this enrichment currently active?
    /// </summary>
    bool IsActive(EngineState state);
    
    /// <summary>
    /// Engine start hook.
    /// </summary>
    void OnEngineStarted(EngineState state);
    
    /// <summary>
    /// Engine stop hook.
    /// </summary>
    void OnEngineStopped();
    
    /// <summary>
    /// Update module each frame.
    /// </summary>
    void Tick(float deltaTime, EngineState state);
}
