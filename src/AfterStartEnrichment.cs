using UnityEngine;

/// <summary>
/// After-start enrichment (ASE): extra fuel for the first seconds after the engine catches, while
/// the freshly wetted ports and cold chambers still steal fuel. The extra fraction comes from
/// coolant temperature and fades with time since the start:
/// multiplier = 1 + ECTCurve(ECT) × DecayCurve(seconds since start).
/// </summary>
public class AfterStartEnrichment : IEnrichmentModule
{
    private readonly Curve1D ectCurve;
    private readonly Curve1D decayCurve;
    private bool _armed;

    public string ModuleName => "After-Start Enrichment";

    /// <summary>Extra fuel fraction (0..1) vs ECT; edited in place.</summary>
    public Curve1D ECTCurve => ectCurve;

    /// <summary>Share of that extra still applied (0..1) vs seconds since start; edited in place.</summary>
    public Curve1D DecayCurve => decayCurve;

    /// <summary>Seconds since the engine last caught (0 before the first start).</summary>
    public float TimeSinceStart { get; private set; }

    public AfterStartEnrichment()
    {
        ectCurve = new Curve1D(
            new[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f },
            new[] { 0.60f, 0.45f, 0.32f, 0.20f, 0.12f, 0.06f, 0.02f, 0f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "ASE Extra", outputUnits = "" };
        decayCurve = new Curve1D(
            new[] { 0f, 2f, 5f, 10f, 20f, 30f, 45f, 60f },
            new[] { 1.0f, 0.85f, 0.65f, 0.45f, 0.25f, 0.12f, 0.04f, 0f })
        { inputLabel = "Time Since Start", inputUnits = "s", outputLabel = "ASE Decay", outputUnits = "" };
    }

    /// <summary>Active from the start until the decay (or the ECT share) reaches zero.</summary>
    public bool IsActive(EngineState state)
    {
        return _armed && state.engineCaught && ExtraFraction(state.ectCelsius) > 0.0001f;
    }

    public float GetMultiplier(EngineState state)
    {
        return _armed ? 1f + ExtraFraction(state.ectCelsius) : 1f;
    }

    /// <summary>Arms the module and restarts its clock.</summary>
    public void OnEngineStarted(EngineState state)
    {
        _armed = true;
        TimeSinceStart = 0f;
    }

    /// <summary>A stall ends the after-start phase; the next start re-arms it.</summary>
    public void OnEngineStopped()
    {
        _armed = false;
    }

    public void Tick(float deltaTime, EngineState state)
    {
        if (_armed && state.engineCaught)
        {
            TimeSinceStart += deltaTime;
        }
    }

    private float ExtraFraction(float ectC)
    {
        float ect = Mathf.Max(0f, ectCurve.Evaluate(ectC));
        float decay = Mathf.Clamp01(decayCurve.Evaluate(TimeSinceStart));
        return ect * decay;
    }
}
