/// <summary>
/// Fifteen part slots covering engine internals, induction, exhaust, fuel, drivetrain, mounts and
/// battery.
/// </summary>
public enum ComponentSlot
{
    EngineBase,
    Crankshaft,
    Pistons,
    ConnectingRods,
    CylinderHead,
    Camshaft,
    IntakeManifold,
    ExhaustHeader,
    FuelInjector,
    ForcedInduction,
    Flywheel,
    Clutch,
    Gearbox,
    EngineMounts,
    Battery,
}
