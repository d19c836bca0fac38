using UnityEngine;

/// <summary>
/// EngineMountDriver.cs
///
/// Drives the engine block's reaction to its own torque on its mounts.
/// Writes once per frame to the EngineBlockRoot exposed by EngineVisualManager.
///
/// Two outputs per frame, both applied to the block root:
///   1. LOCAL ROTATION  — smoothed torque reaction around the twist axis plus
///      the firing roll.
///   2. LOCAL POSITION  — mount vibration as small offsets from the rest
///      position, scaled by RPM via EngineBase.vibrationAmplitudeCurve,
///      plus a decaying positional jolt.
/// </summary>
public class EngineMountDriver : MonoBehaviour
{
    private const float TWO_PI = 6.2831855f;

    [Header("References")]
    public EngineController engineController;
    public EngineManager engineManager;
    public EngineVisualManager visualManager;

    // ------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------

    // Torque reaction
    private float _smoothedAngle;
    private float _angleVelocity;

    // Vibration noise state
    // Independent random offsets keep the X, Y, Z and lope noise samples
    // from moving together.
    private float _noiseOffsetX;
    private float _noiseOffsetY;
    private float _noiseOffsetZ;
    private float _noiseOffsetL;

    // Accumulated noise times and phases in cycles. The tone and roll phases
    // are wrapped to [0, 1).
    private float _noiseTime;
    private float _lopeTime;
    private float _tonePhase;
    private float _rollPhase;

    // Base local position captured on first frame — vibration is applied
    // as an offset from this rest position rather than accumulating.
    private Vector3 _baseLocalPos;
    private bool _baseCaptured;

    // Positional jolt — set by ApplyJolt, decayed each frame.
    private Vector3 _joltOffset = Vector3.zero;

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>
    /// Injects an immediate angular velocity kick before SmoothDamp processes it,
    /// and adds a positional jolt that decays over the following frames.
    /// </summary>
    public void ApplyJolt(float angularKick_degPerSec, float positionalKick_m)
    {
        // Added straight to the SmoothDamp velocity, so the kick is spent over the next frames at
        // the damping rate rather than snapping the angle.
        _angleVelocity += angularKick_degPerSec;
        // The upward bias of 0.3 tilts the random direction above the horizontal; the normalized
        // vector makes positionalKick_m the jolt's length, unless the random and bias vectors
        // nearly cancel.
        _joltOffset += (UnityEngine.Random.insideUnitSphere + Vector3.up * 0.3f).normalized * positionalKick_m;
    }

    // ------------------------------------------------------------------
    // Unity
    // ------------------------------------------------------------------

    private void Start()
    {
        // Offsets up to 1000 place each axis in a different region of the noise field, so each
        // instance and each axis wanders on its own.
        _noiseOffsetX = Random.Range(0f, 1000f);
        _noiseOffsetY = Random.Range(0f, 1000f);
        _noiseOffsetZ = Random.Range(0f, 1000f);
        _noiseOffsetL = Random.Range(0f, 1000f);

        if (visualManager != null)
        {
            // Unsubscribed in OnDestroy; the same visualManager reference must be held at both
            // points or the handler stays attached.
            visualManager.OnEngineReset += ResetState;
        }
    }

    private void OnDestroy()
    {
        if (visualManager != null)
        {
            visualManager.OnEngineReset -= ResetState;
        }
    }

    private void ResetState()
    {
        _smoothedAngle = 0f;
        _angleVelocity = 0f;
        // Clearing the flag recaptures the rest position on the next frame, so a reset block
        // position becomes the new base.
        _baseCaptured  = false;
        _noiseTime     = 0f;
        _lopeTime      = 0f;
        _tonePhase     = 0f;
        _rollPhase     = 0f;
        _joltOffset    = Vector3.zero;
    }

    private void LateUpdate()
    {
        Transform blockRoot = visualManager?.EngineBlockRoot;
        if (blockRoot == null) return;

        // Captured once so vibration is always an offset from rest; reading localPosition every
        // frame would feed last frame's shake back in.
        if (!_baseCaptured)
        {
            _baseLocalPos = blockRoot.localPosition;
            _baseCaptured = true;
        }

        EngineBase eBase = engineManager?.engineBase;
        // Fallbacks when no EngineBase is assigned: 4 degrees at 250 of torque, damped over 0.08
        // s.
        float maxAngle = eBase != null ? eBase.mountMaxRotationDegrees : 4f;
        float torqueRating = eBase != null ? eBase.mountTorqueRating : 250f;
        float dampingTime = eBase != null ? eBase.mountDampingTime : 0.08f;

        // Torque-driven roll
        float torque = engineController?.physics?.T_engine_gross ?? 0f;
        float rpm = engineController?.physics?.rpm ?? 0f;
        // Torque at the rating gives the full angle; for example 125 against 250 with 4 degrees
        // yields 2 degrees. The rating is floored at 1 to avoid dividing by zero.
        float rawAngle = Mathf.Clamp(torque / Mathf.Max(torqueRating, 1f) * maxAngle, -maxAngle, maxAngle)
                         * torqueSign;
        _smoothedAngle = Mathf.SmoothDamp(_smoothedAngle, rawAngle, ref _angleVelocity, dampingTime);

        // Axes: the twist axis is the roll axis; the cylinder axis is
        // orthogonalised against it, and the third axis completes the set.
        Vector3 twistAx = mountTwistAxis.sqrMagnitude > 1e-6f ? mountTwistAxis.normalized : Vector3.right;
        // Removes the twist-axis component so the bore axis stays perpendicular to it; the
        // fallbacks cover a cylinder axis parallel to the twist axis.
        Vector3 cylinderAx = cylinderAxis - twistAx * Vector3.Dot(cylinderAxis, twistAx);
        if (cylinderAx.sqrMagnitude < 1e-6f) cylinderAx = Vector3.up - twistAx * Vector3.Dot(Vector3.up, twistAx);
        // Reached only when the twist axis is parallel to world up as well.
        if (cylinderAx.sqrMagnitude < 1e-6f) cylinderAx = Vector3.forward;
        cylinderAx.Normalize();
        Vector3 foreAftAx = Vector3.Cross(twistAx, cylinderAx);

        // ------------------------------------------------------------
        // RENDER-ALIASING GUARD
        // ------------------------------------------------------------
        // Shake rates are capped at the configured visible ceiling and at
        // 40% of the current frame rate so they cannot alias.
        float speedCeiling = Mathf.Min(visibleShakeCeiling_Hz, 0.4f / Mathf.Max(Time.deltaTime, 1e-4f));
        float mult = eBase != null ? eBase.vibrationFrequencyMultiplier : 1f;
        float eventsPerRev = FiringEventsPerRev(eBase);
        // For example 3000 RPM is 50 rev/s, so a four-cylinder tone asks for 100 Hz and is held at
        // the ceiling.
        float revPerSec = rpm / 60f;

        // ------------------------------------------------------------
        // PHASES - advanced by (rate * deltaTime) and wrapped
        // ------------------------------------------------------------
        // The tone runs at twice crank rate, the roll at the firing rate.
        _tonePhase = Wrap01(_tonePhase + VisibleRate(revPerSec * 2f, speedCeiling, mult) * Time.deltaTime);
        _rollPhase = Wrap01(_rollPhase + VisibleRate(revPerSec * eventsPerRev, speedCeiling, mult) * Time.deltaTime);

        // Roughness: a floor plus cycles per firing event.
        float roughness = roughnessIdleFloor + revPerSec * eventsPerRev * roughnessPerEvent;
        // Not wrapped, unlike the phases; it grows with play time and the Perlin input loses float
        // precision after long sessions.
        _noiseTime = _noiseTime + Time.deltaTime * VisibleRate(roughness, speedCeiling, mult);

        // Lope: the slow cycle-to-cycle wander of an idling engine. Its rate
        // rises from 70% to full speed by 1,200 RPM.
        _lopeTime = _lopeTime + Time.deltaTime * lopeRate_Hz * (0.7f + 0.3f * Mathf.Clamp01(revPerSec / 20f));

        // ------------------------------------------------------------
        // VIBRATION AMPLITUDE AND NOISE
        // ------------------------------------------------------------
        float amplitude = 0f;
        // An empty curve would return a default value, so amplitude stays zero unless at least one
        // key exists.
        if (eBase != null && eBase.vibrationAmplitudeCurve != null && eBase.vibrationAmplitudeCurve.length > 0)
            amplitude = eBase.vibrationAmplitudeCurve.Evaluate(rpm);

        // Distinct Perlin y rows plus per-axis offsets keep the four samples uncorrelated.
        float noiseX = Perlin(_noiseTime, _noiseOffsetX, 0f);
        float noiseY = Perlin(_noiseTime, _noiseOffsetY, 0.5f);
        float noiseZ = Perlin(_noiseTime, _noiseOffsetZ, 1f);
        float noiseL = Perlin(_lopeTime, _noiseOffsetL, 1.5f);

        // Lope depth is full at idle and fades to a quarter by 2,500 RPM.
        float idleWeight = 1f - Mathf.InverseLerp(800f, 2500f, rpm);
        // At idle with depth 0.55 the multiplier ranges from 0.45 to 1.55; above 2500 RPM the
        // range narrows to about 0.86 to 1.14.
        float lope = 1f + lopeDepth * (0.25f + 0.75f * idleWeight) * noiseL;

        // Blend from roughness noise to the periodic tone as RPM rises,
        // weighted by how much imbalance the layout leaves.
        float toneRamp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(250f, 1600f, rpm));
        float imbalance = SecondaryImbalanceFactor(eBase);
        // A balanced layout keeps mostly noise even at high RPM; an I4 (imbalance 1) becomes pure
        // tone above 1600 RPM.
        float toneMix = toneRamp * imbalance;
        float tone = Mathf.Sin(TWO_PI * _tonePhase);
        float boreScale = 0.55f + 0.35f * imbalance;

        // The bore axis carries the main shake, scaled between 0.55 and 0.9 by imbalance.
        float vibY = amplitude * boreScale * lope * (toneMix * tone + (1f - toneMix) * noiseX);
        float vibX = amplitude * foreAftCoupling * lope * noiseY;
        float vibZ = amplitude * crankAxisShare * noiseZ;

        // ------------------------------------------------------------
        // FIRING ROLL - added on top of the torque roll.
        // Amplitude grows with torque fraction and is modulated by the lope.
        float torqueFrac = Mathf.Clamp01(Mathf.Abs(torque) / Mathf.Max(torqueRating, 1f));
        // Strongest at low RPM, falling off above 900 RPM.
        float fireRamp = Mathf.Pow(Mathf.Clamp01(900f / Mathf.Max(rpm, 250f)), 1.5f);
        // At 900 RPM and below the ramp is 1; at 1800 RPM it is 0.5^1.5, about 0.35. The RPM floor
        // of 250 keeps 900/rpm finite.
        float fireRoll = maxAngle * firingRollScale * fireRamp
                         * (0.35f + 0.65f * torqueFrac)
                         * lope
                         * Mathf.Sin(TWO_PI * _rollPhase) * torqueSign;

        // Hard zero below 50 RPM.
        if (rpm < 50f) fireRoll = 0f;

        // Rotation is set outright, not combined with the rest rotation, so any authored local
        // rotation on the block root is replaced.
        blockRoot.localRotation = Quaternion.AngleAxis(_smoothedAngle + fireRoll, twistAx);

        // Decays at e^-8 per second, about 0.00034 after one second; the threshold skips the
        // multiply once the jolt is negligible.
        if (_joltOffset.sqrMagnitude > 1e-12f)
            _joltOffset *= Mathf.Exp(-8f * Time.deltaTime);

        // ------------------------------------------------------------
        // POSITION: vibration along the cylinder axis, fore/aft noise plus
        // the share of the firing roll that leaks into it, and a small
        // share along the twist axis.
        Vector3 translation = cylinderAx * vibY
                            + foreAftAx * (vibX + fireRoll * foreAftCoupling * 0.01f)
                            + twistAx * vibZ;

        // Position is rebuilt from the rest base each frame, so nothing accumulates except the
        // decaying jolt.
        blockRoot.localPosition = _baseLocalPos + translation + _joltOffset;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    // Rate after the frequency multiplier, capped at the visible ceiling.
    private static float VisibleRate(float trueHz, float ceilingHz, float mult)
        => Mathf.Min(trueHz * mult, ceilingHz);

    /// <summary>
    /// Negative input is returned unchanged; the phases only advance by non-negative rates here, so
    /// it is not reached.
    /// </summary>
    private static float Wrap01(float v) => v >= 1f ? v - Mathf.Floor(v) : v;

    /// <summary>
    /// Perlin noise sample remapped to the range [-1, 1].
    /// </summary>
    private static float Perlin(float t, float offset, float y)
        => (Mathf.PerlinNoise(t + offset, y) - 0.5f) * 2f;

    /// <summary>
    /// Firing events per crank revolution: half the number of firing angles
    /// (or cylinders, when no angles are given), since a four-stroke fires
    /// each cylinder once every two revolutions.
    /// </summary>
    private static float FiringEventsPerRev(EngineBase eb)
    {
        if (eb == null) return 2f;
        int n = eb.firingAngles != null && eb.firingAngles.Length > 0
                ? eb.firingAngles.Length
                : Mathf.Max(eb.cylinders, 1);
        // Counts at least half a firing event per revolution, so zero cylinders cannot stop the
        // roll.
        return Mathf.Max(n * 0.5f, 0.5f);
    }

    /// <summary>
    /// Share of the second-order shake that the cylinder layout leaves
    /// unbalanced.
    /// </summary>
    private static float SecondaryImbalanceFactor(EngineBase eb)
    {
        // Values give the share of second-order shake left unbalanced per layout; a null base is
        // treated as fully unbalanced.
        if (eb == null) return 1f;
        int n = Mathf.Max(eb.cylinders, 1);
        switch (eb.cylinderLayout)
        {
            case EngineBase.CylinderLayout.Inline:
                if (n <= 2) return 1f;      // single and twin
                if (n == 3) return 0.55f;   // I3
                if (n == 4) return 1f;      // I4
                if (n == 5) return 0.45f;   // I5
                return 0.12f;               // six and more
            case EngineBase.CylinderLayout.V:
                if (n >= 12) return 0.1f;   // V12
                if (n >= 8) return 0.22f;   // V8 and V10
                return 0.4f;                // smaller V engines
            case EngineBase.CylinderLayout.Flat:
                return 0.15f;
            case EngineBase.CylinderLayout.Rotary:
                return 0.08f;
            default:
                return 0.5f;
        }
    }

    // ------------------------------------------------------------------
    // Twist axis - align in inspector with the crankshaft axis of your engine
    // ------------------------------------------------------------------

    [Header("Twist Settings")]
    [Tooltip("Local axis the engine rocks around. Adjust until it aligns with the crankshaft axis.")]
    public Vector3 mountTwistAxis = Vector3.right;

    [Tooltip("Flip to -1 if the engine rocks the wrong direction.")]
    public float torqueSign = 1f;

    // ------------------------------------------------------------------
    // Vibration
    // ------------------------------------------------------------------
    [Header("Vibration Axes")]
    [Tooltip("Local cylinder BORE axis - the direction the pistons travel, which is the direction an inline engine's uncancelled 2nd-order force acts along. Up for an upright inline engine; tilt it to match a slanted block, or point it along the V's bisector. Automatically orthogonalised against the crank axis.")]
    public Vector3 cylinderAxis = Vector3.up;

    [Header("Vibration Shaping")]
    [Tooltip("Peak roll oscillation from firing torque pulses, as a fraction of EngineBase.mountMaxRotationDegrees. This is the lumpy idle rock.")]
    [Range(0f, 1f)]
    public float firingRollScale = 0.3f;

    [Tooltip("How much of the firing roll leaks into fore/aft translation through the mount geometry (the block pivots about a roll centre offset from its CG).")]
    [Range(0f, 1f)]
    public float foreAftCoupling = 0.18f;

    [Tooltip("Share of the shake budget allowed along the CRANK axis. Near zero for an inline engine - there is no reciprocating force in that direction.")]
    [Range(0f, 0.3f)]
    public float crankAxisShare = 0.06f;

    [Tooltip("Perlin roughness cycles per firing event, before the render ceiling.")]
    [Range(0f, 2f)]
    public float roughnessPerEvent = 0.35f;

    [Tooltip("Roughness rate floor in Hz, so cranking still churns at ~300 RPM.")]
    public float roughnessIdleFloor = 4.0f;

    [Tooltip("Fastest shake the display can actually show, in Hz. Also clamped to 40% of the current frame rate so it cannot alias on a slow machine. Past this, extra RPM shows up as amplitude (the curve), not speed - which is what the eye sees too.")]
    public float visibleShakeCeiling_Hz = 26f;

    [Tooltip("Depth of the idle lope - slow cycle-to-cycle combustion variation. 0 = a perfectly even buzz, which no real engine has at idle.")]
    [Range(0f, 1f)]
    public float lopeDepth = 0.55f;

    [Tooltip("Lope rate in Hz. A few Hz: this is the envelope you actually see at idle.")]
    public float lopeRate_Hz = 2.5f;
}
