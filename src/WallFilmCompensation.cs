using UnityEngine;

/// <summary>
/// Port wall-wetting compensation. Equilibrium input: wall-hit fraction X(ECT).
/// Dynamics term: Film dF/dt = Q*X - Film/tau(ECT), with tau from a separate
/// evaporation timescale curve. Compensation is (Desired - FromWall)/(1-X),
/// with the wall release clamped to the air's carry capacity while running.
/// </summary>
public class WallFilmCompensation
{
    private const float FILM_MIN_RPM = 50f;
    private const float MIN_MULT = 0.1f;
    private const float MAX_MULT = 8f;
    // Floor for the evaporation timescale; never divide by a flattened curve.
    private const float MIN_TAU_S = 0.02f;
    // Leave headroom for (1 - X) in the equilibrium inverse.
    private const float MAX_FRACTION = 0.95f;

    private readonly Curve1D fractionCurve;
    private readonly Curve1D tauCurve;           // evaporation timescale (s) vs ECT, dynamics term
    private readonly Curve1D crankPuddleCurve;
    private float _film_g;
    private float _tau = 0.2f;
    private float _x;
    private float _fromWall_gps;
    private bool _evaluated;

    public bool Enabled { get; set; }
    public Curve1D FractionCurve => fractionCurve;
    public Curve1D TauCurve => tauCurve;
    public Curve1D CrankPuddleCurve => crankPuddleCurve;
    public float FilmEstimate_g => _film_g;
    public float LastFraction => _x;
    public float LastTau => _tau;
    public float LastMultiplier { get; private set; } = 1f;

    public WallFilmCompensation()
    {
        float[] temps = { -40f, -10f, 10f, 30f, 50f, 70f, 90f, 110f };
        fractionCurve = new Curve1D(temps,
            new[] { 0.50f, 0.48f, 0.44f, 0.40f, 0.36f, 0.32f, 0.30f, 0.30f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Film X", outputUnits = "" };
        // tau is also the evaporation timescale (dF/dt = Q*X - F/tau):
        // a warm motor sheds film fast, a cold one slowly.
        tauCurve = new Curve1D(temps,
            new[] { 1.50f, 1.40f, 1.10f, 0.85f, 0.60f, 0.40f, 0.25f, 0.25f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Film Tau", outputUnits = "s" };
        crankPuddleCurve = new Curve1D(temps,
            new[] { 0.60f, 0.60f, 0.45f, 0.30f, 0.18f, 0.08f, 0f, 0f })
        { inputLabel = "Coolant Temp", inputUnits = "°C", outputLabel = "Crank Puddle", outputUnits = "" };
    }

    /// <summary>Compensated demand (g/s). The wall fraction comes from X(ECT)
    /// and the crank-puddle curve; the wall release is Film/tau, applied
    /// between Commit calls.</summary>
    public float Compensate(float desired_gps, float rpm, float ectC, float airFlow_gps, float stoichAFR, bool running)
    {
        float physFraction = fractionCurve.Evaluate(ectC);
        float crankPuddle = Mathf.Clamp01(crankPuddleCurve.Evaluate(ectC));
        // The fraction is clamped both before and after the puddle adjustment, so 1 - X stays at
        // least 0.05.
        _x = Mathf.Clamp(
            EnginePhysics.EffectiveFilmFraction(Mathf.Clamp(physFraction, 0f, MAX_FRACTION), crankPuddle, rpm),
            0f, MAX_FRACTION);
        // With the floor, Film/tau is never a division by zero or a near-zero value, even if the
        // curve is edited to 0.
        _tau = Mathf.Max(MIN_TAU_S, tauCurve.Evaluate(ectC));
        // Film released from the wall per second, Film/tau. With 0.3 g on the wall and tau 0.6 s
        // that gives 0.5 g/s.
        _fromWall_gps = _film_g / _tau;
        if (running)
        {
            // While running, the wall cannot release more than the intake air can carry, so a
            // large film bleeds out over several steps.
            _fromWall_gps = Mathf.Min(_fromWall_gps,
                EnginePhysics.FilmCarryCapacity_gps(airFlow_gps, stoichAFR));
        }

        // Set before the early return so that Commit still updates the film when compensation is
        // disabled or skipped for low RPM.
        _evaluated = true;
        LastMultiplier = 1f;
        if (!Enabled || desired_gps <= 0f || rpm <= FILM_MIN_RPM) return desired_gps;
        // The injector has to cover what the wall does not release, and X of each injection
        // sticks. With desired 10, fromWall 1 and X 0.3, this gives 9 / 0.7 = 12.86 g/s.
        float comp = (desired_gps - _fromWall_gps) / (1f - _x);
        // The bounds are relative to the demand, so a film that exceeds demand gives 0.1x instead
        // of zero or a negative value.
        comp = Mathf.Clamp(comp, desired_gps * MIN_MULT, desired_gps * MAX_MULT);
        LastMultiplier = comp / desired_gps;
        return comp;
    }

    /// <summary>Record what was actually delivered (zero on a cut step), so
    /// cut and lean run recover film. No-op if Compensate was skipped this step.</summary>
    public void Commit(float delivered_gps, float rpm, float dt)
    {
        // Each Compensate pairs with at most one Commit. A second Commit in the same step does
        // nothing, so the release is never counted twice.
        if (!_evaluated || dt <= 0f) return;
        _evaluated = false;
        // Above cranking RPM, film is added at X of what was delivered (zero on a cut step) and
        // released at the clamped wall rate. The result is floored at zero.
        if (rpm > FILM_MIN_RPM)
            _film_g = Mathf.Max(0f, _film_g + (delivered_gps * _x - _fromWall_gps) * dt);
        else
            _film_g *= Mathf.Exp(-dt / (_tau * 8f));
    }
}
