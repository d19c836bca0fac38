/// <summary>
/// Goal check kinds, from Manual and control states through rpm, dyno, mixture, health, equipment,
/// page and coolant conditions.
/// </summary>
public enum GoalKind
{
    Manual,
    IgnitionOn,
    EngineRunning,
    RpmStable,
    RpmInBand,
    ClutchDepressed,
    GearIs,
    ThrottleAtLeast,
    DynoPullComplete,
    PeakPowerAtLeast,
    KnockFreePull,
    LambdaWithin,
    MisfireBelow,
    PageOpen,
    ComponentHealthAbove,
    ComponentEquipped,
    PeakPowerGainPercent,
    ClutchEngaged,
    NoPageOpen,
    CoolantAtLeast,
}
