/// <summary>
/// Closed-loop fuel control states: Active, or the condition that keeps it off.
/// </summary>
public enum ClosedLoopStatus
{
    Active,
    DisabledByPlayer,
    WarmingUp,
    WOTEnrichment,
    FuelPressureLow,
    LambdaInvalid,
    Transient,
    Enrichment,
    NotApplicable,
}
