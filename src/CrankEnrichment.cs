using UnityEngine;

/// <summary>
/// Cranking fuel: a multiplier vs coolant temperature applied while the starter turns an engine
/// that has not caught yet, to cover fuel that puddles on cold port walls at cranking air speed.
/// Once the engine catches, after-start and cold enrichment take over.
/// </summary>
public class CrankEnrichment : IEnrichmentModule
{
    private readonly float crankingRPM;
    private readonly Curve1D displayCurve;

    public string ModuleName => "Crank Enrichment";

    /// <summary>Fuel multiplier vs ECT (UI range 0.5..5); edited in place.</summary>
    public Curve1D DisplayCurve => displayCurve;

    /// <param name="crankingRPM">Speed at which the starter lets go; below it an engine that has
    /// not caught still counts as cranking.</param>
    public CrankEnrichment(float crankingRPM)
    {
        this.crankingRPM = crankingRPM;
        displayCurve = new Curve1D(
            new[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f },
            new[] { 4.0f, 3.2f, 2.6f, 2.1f, 1.7f, 1.45f, 1.3f, 1.25f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Crank Fuel", outputUnits = "x" };
    }

    /// <summary>
    /// Active while the crank turns without the engine having caught: the starter is engaged, or
    /// the crank is still below cranking speed.
    /// </summary>
    public bool IsActive(EngineState state)
    {
        return !state.engineCaught && state.rpm > 0f && (state.cranking || state.rpm < crankingRPM);
    }

    public float GetMultiplier(EngineState state)
    {
        return Mathf.Max(0f, displayCurve.Evaluate(state.ectCelsius));
    }

    public void OnEngineStarted(EngineState state)
    {
    }

    public void OnEngineStopped()
    {
    }

    public void Tick(float deltaTime, EngineState state)
    {
    }
}
