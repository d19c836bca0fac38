/// <summary>
/// Failure modes split into gradual fatigue and shock, with None first.
/// </summary>
public enum FailureMode
{
    None,
    FatigueGradual,
    FatigueSeizure,
    ShockSeizure,
    ShockExplosion,
}
