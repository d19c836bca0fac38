using UnityEngine;

/// <summary>
/// Cold (warm-up) enrichment: a fuel multiplier vs coolant temperature for a running engine, for
/// the fuel that a cold engine fails to vaporise. The default is linear from the engine's value at
/// -40 °C to 1.0 at +60 °C (EngineConfig.coldEnrichmentAt40BelowC).
/// </summary>
public class ColdEnrichment : IEnrichmentModule
{
    private const float COLD_END_C = -40f;
    private const float WARM_END_C = 60f;

    private readonly Curve1D displayCurve;

    public string ModuleName => "Cold Enrichment";

    /// <summary>Fuel multiplier vs ECT (UI range 0..4); edited in place.</summary>
    public Curve1D DisplayCurve => displayCurve;

    /// <param name="coldEnrichmentAt40BelowC">Multiplier at -40 °C; tapers linearly to 1.0 at
    /// +60 °C. Example: 2.5 gives 1.75 at 10 °C.</param>
    public ColdEnrichment(float coldEnrichmentAt40BelowC)
    {
        float[] temps = { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f };
        float[] mults = new float[temps.Length];
        for (int i = 0; i < temps.Length; i++)
        {
            float t = Mathf.InverseLerp(COLD_END_C, WARM_END_C, temps[i]);
            mults[i] = Mathf.Lerp(coldEnrichmentAt40BelowC, 1f, t);
        }
        displayCurve = new Curve1D(temps, mults)
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Cold Fuel", outputUnits = "x" };
    }

    /// <summary>Active once the engine has caught, while the curve still asks for a change.</summary>
    public bool IsActive(EngineState state)
    {
        return state.engineCaught && Mathf.Abs(GetMultiplier(state) - 1f) > 0.0001f;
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
