using UnityEngine;

/// <summary>
/// Acceleration enrichment (AE): a short fuel pulse when load rises quickly, like an accelerator
/// pump. The rise rate is taken MAP-equivalent in kPa/s: the largest of the MAP rate, the pedal
/// rate × 100 (1.0 per second ≈ 100 kPa/s) and the relative load rate, as the ECU's own transient
/// check does. The rate picks the added fraction and the pulse length, coolant temperature scales
/// the amount, and the pulse fades linearly over its length.
/// </summary>
public class AccelerationEnrichment : IEnrichmentModule
{
    private const float TPS_TO_KPA_EQUIV = 100f;
    private const float MIN_PULSE_S = 0.01f;

    private readonly Curve1D additionCurve;
    private readonly Curve1D durationCurve;
    private readonly Curve1D ectScaleCurve;

    private float _pulseAmount;      // added fraction at the start of the current pulse
    private float _pulseDuration_s;
    private float _pulseElapsed_s;

    public string ModuleName => "Acceleration Enrichment";

    /// <summary>Added fuel fraction (0..0.5) vs rise rate in kPa/s; edited in place.</summary>
    public Curve1D AdditionCurve => additionCurve;

    /// <summary>Pulse length in seconds (0..0.6) vs rise rate in kPa/s; edited in place.</summary>
    public Curve1D DurationCurve => durationCurve;

    /// <summary>Scale on the added fraction (0..6) vs ECT; edited in place.</summary>
    public Curve1D ECTScaleCurve => ectScaleCurve;

    /// <summary>MAP-equivalent rise rate (kPa/s) seen on the last tick.</summary>
    public float LastEffectiveROC { get; private set; }

    /// <summary>ECT scale applied on the last tick.</summary>
    public float LastECTScale { get; private set; } = 1f;

    /// <summary>Share of the current pulse still to run: 1 right after a kick, 0 when idle.</summary>
    public float PulseProgress { get; private set; }

    public AccelerationEnrichment()
    {
        float[] rates = { 0f, 10f, 25f, 50f, 100f, 200f, 400f, 800f };
        additionCurve = new Curve1D(rates,
            new[] { 0f, 0f, 0.03f, 0.08f, 0.15f, 0.25f, 0.35f, 0.45f })
        { inputLabel = "Load Rate", inputUnits = "kPa/s", outputLabel = "AE Added", outputUnits = "" };
        durationCurve = new Curve1D((float[])rates.Clone(),
            new[] { 0.10f, 0.10f, 0.15f, 0.20f, 0.25f, 0.30f, 0.35f, 0.40f })
        { inputLabel = "Load Rate", inputUnits = "kPa/s", outputLabel = "AE Duration", outputUnits = "s" };
        ectScaleCurve = new Curve1D(
            new[] { -40f, -20f, 0f, 20f, 40f, 60f, 80f, 100f },
            new[] { 3.0f, 2.5f, 2.0f, 1.6f, 1.3f, 1.1f, 1.0f, 1.0f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "AE ECT Scale", outputUnits = "x" };
    }

    /// <summary>Active while a pulse is running on a caught engine off the starter.</summary>
    public bool IsActive(EngineState state)
    {
        return state.engineCaught && !state.cranking && CurrentAddition() > 0.0001f;
    }

    public float GetMultiplier(EngineState state)
    {
        return 1f + CurrentAddition();
    }

    public void OnEngineStarted(EngineState state)
    {
        EndPulse();
    }

    public void OnEngineStopped()
    {
        EndPulse();
    }

    /// <summary>
    /// Reads the rise rate; a rate whose pulse would add more than what is left of the running one
    /// starts a new pulse, otherwise the running pulse fades on.
    /// </summary>
    public void Tick(float deltaTime, EngineState state)
    {
        LastEffectiveROC = Mathf.Max(state.mapRateOfChange,
            Mathf.Max(state.tpsRate * TPS_TO_KPA_EQUIV, state.loadRate));
        LastECTScale = Mathf.Max(0f, ectScaleCurve.Evaluate(state.ectCelsius));

        if (_pulseDuration_s > 0f)
        {
            _pulseElapsed_s += deltaTime;
        }

        if (state.engineCaught && !state.cranking && LastEffectiveROC > 0f)
        {
            float add = Mathf.Max(0f, additionCurve.Evaluate(LastEffectiveROC)) * LastECTScale;
            if (add > CurrentAddition())
            {
                _pulseAmount = add;
                _pulseDuration_s = Mathf.Max(MIN_PULSE_S, durationCurve.Evaluate(LastEffectiveROC));
                _pulseElapsed_s = 0f;
            }
        }

        if (_pulseDuration_s > 0f && _pulseElapsed_s >= _pulseDuration_s)
        {
            EndPulse();
        }
        PulseProgress = _pulseDuration_s > 0f ? 1f - _pulseElapsed_s / _pulseDuration_s : 0f;
    }

    private float CurrentAddition()
    {
        if (_pulseDuration_s <= 0f) return 0f;
        return _pulseAmount * Mathf.Clamp01(1f - _pulseElapsed_s / _pulseDuration_s);
    }

    private void EndPulse()
    {
        _pulseAmount = 0f;
        _pulseDuration_s = 0f;
        _pulseElapsed_s = 0f;
        PulseProgress = 0f;
    }
}
