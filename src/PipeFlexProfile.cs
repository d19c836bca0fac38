using UnityEngine;

// Data model for how a connecting pipe yields under load.
//
// Two things can move a pipe: its own weight/pressure-driven sag, and a rigid-body chase of the
// two sockets as the engine rocks. This profile only describes the WILLINGNESS to bend: where
// along the pipe it bends, how stiff it is, and how fast it responds.
//
// Shared asset, deliberately: every pipe of a given diameter/material uses the same profile, and
// the per-frame spring state lives on the pipe, not here.
[CreateAssetMenu(fileName = "New Pipe Flex Profile", menuName = "Engine Simulation/Visual/Pipe Flex Profile", order = 40)]
public class PipeFlexProfile : ScriptableObject
{
    [Header("Where the pipe bends")]
    [Tooltip("Compliance along the pipe. X = 0 at the socket-A end, 1 at the socket-B end. " +
             "Y = relative willingness to bend (only the SHAPE matters, not the scale).\n\n" +
             "Flat 1.0        = uniform rubber hose.\n" +
             "High ends, 0 mid = hard alloy pipe with soft couplers at each end.\n" +
             "Ramp             = a hose that is clamped stiff at one end only.")]
    public AnimationCurve bendDistribution = AnimationCurve.Constant(0f, 1f, 1f);

    [Tooltip("One-slider stiffener. Blends bendDistribution toward an ends-only profile, so the middle of the pipe travels as a rigid body. 0 = use the curve as authored.")]
    [Range(0f, 1f)]
    public float rigidity;

    [Header("Exit from the flanges")]
    [Tooltip("How strongly each socket's forward axis is honoured. " +
             "1 = the pipe leaves the flange dead straight before it is allowed to curve. " +
             "0 = floppy, bends immediately at the port.")]
    [Range(0f, 2f)]
    public float tangentStiffness = 1f;

    [Tooltip("When the two ends move closer together, how much the pipe bows outward to take up " +
             "the slack instead of visibly shortening. 0 = no bow.")]
    [Range(0f, 3f)]
    public float slackBulge = 1f;

    [Header("Secondary dynamics")]
    [Tooltip("Seconds of lag before the pipe starts following the engine. Gives the hose weight. 0 = follows instantly.")]
    [Range(0f, 0.3f)]
    public float responseLag_s = 0.04f;

    [Tooltip("Resonant frequency of the hose wobble in Hz. Lower = slower, floppier lollop.")]
    [Range(1f, 30f)]
    public float naturalFrequency_Hz = 9f;

    [Tooltip("1 = critically damped (no overshoot). Below 1 the pipe overshoots and rings.")]
    [Range(0.1f, 1.5f)]
    public float damping = 0.7f;

    [Tooltip("How much of the spring's overshoot is used. 0 = strict follow, no wobble at all — " +
             "correct for a solid-mounted hard pipe. 1 = full wobble.")]
    [Range(0f, 1f)]
    public float wobbleGain = 1f;

    [Header("Safety")]
    [Tooltip("Hard clamp on how far a pipe end may travel from its rest position, in metres. " +
             "Stops a damage jolt or a mis-authored socket from kinking the mesh inside out.")]
    [Range(0.005f, 1f)]
    public float maxEndpointTravel_m = 0.12f;

    // ---------------------------------------------------------------------------------------
    // Runtime helpers
    // ---------------------------------------------------------------------------------------

    // Fill an arc-length indexed cumulative-compliance table, normalised so the final entry is 1.
    //
    // This is the expensive part (it calls AnimationCurve.Evaluate a lot) and it depends only on
    // the asset and the rigidity multiplier, never on the pipe's geometry. Cache the result on
    // the pipe.
    //
    // into.Length is the table resolution; 64 is plenty (the curve is integrated, not tracked).
    public void BuildCumulativeCompliance(float[] into, float rigidityMultiplier = 1f)
    {
        int n = into.Length;
        if (n < 2)
            return;

        // A negative multiplier is treated as 0, leaving the authored curve untouched.
        float blendedRigidity = Mathf.Clamp01(rigidity * Mathf.Max(0f, rigidityMultiplier));

        into[0] = 0f;
        // Table entry i is the integral from 0 to i/(n-1); entry 0 is always 0.
        float prev = SampleCompliance(0f, blendedRigidity);

        for (int i = 1; i < n; i++)
        {
            // Trapezoidal integration.
            float s    = i / (float)(n - 1);
            float cur  = SampleCompliance(s, blendedRigidity);
            // Each bin adds the mean of its two end samples; the bin width 1/(n-1) is left out
            // because the normalisation below cancels it.
            into[i]    = into[i - 1] + 0.5f * (prev + cur);
            prev       = cur;
        }

        float total = into[n - 1];

        // All-zero curve = nothing is compliant anywhere = rigid pipe. Fall back to a straight
        // ramp so EvaluateCumulative still returns an arc value rather than collapsing to 0.
        if (total < 1e-6f)
        {
            for (int i = 0; i < n; i++)
                into[i] = i / (float)(n - 1);
            return;
        }

        float invTotal = 1f / total;
        for (int i = 0; i < n; i++)
            into[i] *= invTotal;

        into[n - 1] = 1f;   // dodge any float residue so the tail lands exactly on 1
    }

    // Blend bendDistribution toward a pure quartic pinned at both ends and flat zero in the
    // middle, at a given rigidity. 0 = the author's curve, 1 = the end-only quartic. Blending
    // the kernels rather than the integral is what makes this the one slider it is meant to be.
    public float SampleCompliance(float s, float blendedRigidity)
    {
        // A null or keyless curve counts as uniform compliance 1.
        float author = bendDistribution != null && bendDistribution.length > 0
            ? bendDistribution.Evaluate(s)
            : 1f;

        float ends = 2f * s - 1f;
        // For example s = 0.25 gives (-0.5)^4 = 0.0625, so a stiff pipe is soft only very close to
        // each socket.
        float stiff = ends * ends * ends * ends;   // 1 at both ports, exactly 0 at the middle

        // Negative authored keys are clamped to 0 so the cumulative table never decreases.
        return Mathf.Max(0f, Mathf.Lerp(author, stiff, blendedRigidity));
    }

    // Look up the normalised cumulative compliance at s (0..1), interpolating between table bins.
    public static float EvaluateCumulative(float[] table, float s)
    {
        // A table shorter than 2 cannot be interpolated; the input fraction is returned as a
        // straight ramp.
        int n = table.Length;
        if (n < 2)
            return Mathf.Clamp01(s);

        float f = Mathf.Clamp01(s) * (n - 1);
        // Clamped to n - 2 so s = 1 reads the last bin at fraction 1 and not past the array end.
        int i = Mathf.Min((int)f, n - 2);
        return Mathf.Lerp(table[i], table[i + 1], f - i);
    }
}
