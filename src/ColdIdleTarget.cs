/// <summary>
/// Cold-idle schedule: extra idle rpm vs coolant temperature, added on top of the warm idle
/// setpoint (EngineConfig.idleTargetRPM) so a cold engine idles faster. The curve is edited live
/// by the cold-idle grid (8 cells, 0..2000 rpm) and saved with the tune.
/// </summary>
public class ColdIdleTarget
{
    private readonly Curve1D displayCurve;

    /// <summary>The live offset curve (rpm vs °C); edited in place.</summary>
    public Curve1D DisplayCurve => displayCurve;

    public ColdIdleTarget()
    {
        displayCurve = new Curve1D(
            new[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f },
            new[] { 1150f, 950f, 550f, 250f, 100f, 50f, 0f, 0f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Idle Offset", outputUnits = "RPM" };
    }

    /// <summary>Extra idle rpm at this coolant temperature (0 when warm).</summary>
    public float GetOffsetRPM(float ectC)
    {
        return displayCurve.Evaluate(ectC);
    }
}
