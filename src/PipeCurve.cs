using UnityEngine;

// One connecting pipe as a smooth 3D curve between two sockets.
//
// A ChainIK solve lays the pipe along a straight line between its two anchors — the mesh then
// just scales between them, which is the box look. Here we build a real curve and re-derive
// position AND orientation from it, so wherever the mesh samples travel along the pipe it comes
// out actually curved.
//
// Built each frame (the sockets move with the engine), purely from the two port transforms and
// the pipe's settings. No parent coupling.
public class PipeCurve
{
    // One frame down the pipe. rotation is the oriented frame at this arc-length: its local +Z is
    // the tangent, its local +Y is the twist reference the mesh is aligned to.
    public struct Frame
    {
        public Vector3    position;
        public Quaternion rotation;
    }

    /// <summary>
    /// 32 samples give 31 chord segments; arc length, polyline and frame lookup all share this one
    /// resolution.
    /// </summary>
    const int   DefaultSampleCount  = 32;
    const float ForwardDirEpsilon   = 0.0001f;
    const float SmallSqrMag         = 1e-12f;
    const float SquaredEpsilon      = 1e-12f;
    const float SmallTwistDeg       = 0.0001f;
    const float MinimumLength       = 1e-6f;
    const float ArcSegmentEpsilon   = 1e-9f;
    const float ZeroAxisEpsilon     = 1e-10f;
    const float AxisNearParallelDot = 0.9f;

    readonly int _sampleCount;

    readonly Vector3[] _pos;
    readonly Vector3[] _tan;
    readonly Vector3[] _nrm;   // twist-continuous normal (parallel-transported)
    readonly float[]   _arc;   // cumulative arc length per sample

    public int   SampleCount => _sampleCount;
    /// <summary>
    /// Valid only after Build; before that every arc entry is 0, so this reads 0.
    /// </summary>
    public float TotalLength => _arc[_sampleCount - 1];
    public bool  IsBuilt     { get; private set; }

    public PipeCurve(int sampleCount = DefaultSampleCount)
    {
        // At least 4 samples, so SampleByArc always has a segment pair and the frame loops have
        // several steps even for a requested count of 0 or 1.
        _sampleCount = Mathf.Max(4, sampleCount);
        _pos = new Vector3[_sampleCount];
        _tan = new Vector3[_sampleCount];
        _nrm = new Vector3[_sampleCount];
        _arc = new float[_sampleCount];
    }

    // Build the curve.
    //
    //   pA / rA         socket A world position and rotation (+Z = its forward axis)
    //   tangentA        how far along +Z the curve heads out of socket A, metres
    //   pB / rB, tangentB   same for socket B (its curve heads in the -Z of ITS own frame, so the
    //                       hump is the right way round)
    //
    // Degenerate cases are handled deliberately rather than left to NaN:
    //   * sockets nearly coincident  -> near-zero length curve, every sample ~pA
    //   * tangent magnitude ~0       -> falls back to the chord direction, then to socket A's +Z
    //   * axes anti-parallel         -> a hose doubling back to tie its own ends. Hermite handles
    //                                   this cleanly and produces a loop, so we do not special-case it.
    public void Build(Vector3 pA, Quaternion rA, float tangentA,
                      Vector3 pB, Quaternion rB, float tangentB)
    {
        Vector3 dirA = rA * Vector3.forward;                        // heads out of socket A
        Vector3 dirB = rB * Vector3.forward * -1f;                  // enters socket B

        // Tangent magnitude is floored at a tiny positive value so a zero or negative tangentA
        // still points out of the socket rather than reversing the curve.
        Vector3 mA = dirA * Mathf.Max(tangentA, ForwardDirEpsilon);
        Vector3 mB = dirB * Mathf.Max(tangentB, ForwardDirEpsilon);

        // For the normal we run a real rotation-minimising frame: seed it with socket A's up,
        // then carry it along the curve. Reusing the socket's up literally at both ends would
        // twist the pipe by however much the two ports differ in roll, every single frame.

        for (int i = 0; i < _sampleCount; i++)
        {
            // u runs 0..1 inclusive, so sample 0 is exactly pA and the last sample is exactly pB.
            float u = i / (float)(_sampleCount - 1);

            _pos[i] = Hermite(pA, mA, pB, mB, u);

            Vector3 t = HermiteDerivative(pA, mA, pB, mB, u);
            // A vanishing derivative gives no direction; the chord and then socket A's forward are
            // tried in turn so normalized never sees a zero vector.
            if (t.sqrMagnitude < SmallSqrMag)
                t = pB - pA;
            if (t.sqrMagnitude < SmallSqrMag)
                t = rA * Vector3.forward;

            _tan[i] = t.normalized;
        }

        // Arc length, then a double-reflection rotation-minimising frame (Wang et al. 2008) so the
        // normal does not flip or spin arbitrarily along a coiled hose.
        _arc[0] = 0f;
        for (int i = 1; i < _sampleCount; i++)
            _arc[i] = _arc[i - 1] + Vector3.Distance(_pos[i - 1], _pos[i]);

        // The seed normal is socket A's up with its along-tangent part removed, so the frame
        // starts with the mesh roll the socket has.
        _nrm[0] = Orthonormalize(rA * Vector3.up, _tan[0]);

        for (int i = 0; i < _sampleCount - 1; i++)
        {
            Vector3 v1 = _pos[i + 1] - _pos[i];
            float c1 = Vector3.Dot(v1, v1);

            // Two samples at the same point give no reflection plane; the previous normal is
            // carried over unchanged.
            if (c1 < SquaredEpsilon)
            {
                _nrm[i + 1] = _nrm[i];
                continue;
            }

            // First reflection across the plane bisecting the two sample points carries both the
            // normal and the tangent to sample i+1.
            Vector3 rL = _nrm[i] - (2f / c1) * Vector3.Dot(v1, _nrm[i]) * v1;
            Vector3 tL = _tan[i] - (2f / c1) * Vector3.Dot(v1, _tan[i]) * v1;
            // Second reflection maps the reflected tangent onto the real tangent at i+1; if they
            // already match, the first reflection alone is used.
            Vector3 v2 = _tan[i + 1] - tL;
            float   c2 = Vector3.Dot(v2, v2);

            _nrm[i + 1] = c2 < SquaredEpsilon
                ? rL
                : Orthonormalize(rL - (2f / c2) * Vector3.Dot(v2, rL) * v2, _tan[i + 1]);
        }

        // Soft constraint on the END normal: bend the whole frame so it lands on socket B's up
        // axis. This does NOT override the frame — the twist is spread evenly along the arc, so a
        // hose between two roughly-aligned ports untwists itself invisibly instead of making the
        // pipe rotate like a corkscrew.
        Vector3 endUp      = Orthonormalize(rB * Vector3.up, _tan[_sampleCount - 1]);
        // Signed roll, in degrees about the end tangent, between the carried normal and socket B's
        // up.
        float   endTwist   = Vector3.SignedAngle(_nrm[_sampleCount - 1], endUp, _tan[_sampleCount - 1]);

        if (Mathf.Abs(endTwist) > SmallTwistDeg)
        {
            // Guards the division below on a near-zero curve.
            float safeLen = Mathf.Max(TotalLength, MinimumLength);

            for (int i = 1; i < _sampleCount; i++)
            {
                // Twist grows with arc fraction: with a 30 degree end twist, the sample at half
                // the length is turned 15 degrees and the last sample the full 30.
                float u = _arc[i] / safeLen;
                _nrm[i] = Quaternion.AngleAxis(endTwist * u, _tan[i]) * _nrm[i];
            }
        }

        IsBuilt = true;
    }

    // Arc-length lookup: s01 is the fraction of the total length, 0 at socket A, 1 at socket B.
    public Frame SampleByArc(float s01)
    {
        s01 = Mathf.Clamp01(s01);
        float target = s01 * TotalLength;

        // _sampleCount is small (default 32); a linear walk beats a binary search here and is
        // cache-friendlier.
        int lo = 0;
        // Stops at _sampleCount - 2 so lo + 1 is always a valid index, even when target equals
        // TotalLength.
        while (lo < _sampleCount - 2 && _arc[lo + 1] < target)
            lo++;

        float segLen = _arc[lo + 1] - _arc[lo];
        // A zero-length segment snaps to its first sample instead of dividing by zero.
        float f      = segLen > ArcSegmentEpsilon ? (target - _arc[lo]) / segLen : 0f;

        return new Frame
        {
            position = Vector3.Lerp(_pos[lo], _pos[lo + 1], f),
            rotation = Quaternion.Slerp(FrameRotation(lo), FrameRotation(lo + 1), f),
        };
    }

    Quaternion FrameRotation(int i)
    {
        // Tangent is local +Z, twist-referenced normal is local +Y.
        return Quaternion.LookRotation(_tan[i], _nrm[i]);
    }

    // Export the bare centreline for the tube mesher.
    public void GetPolyline(Vector3[] into)
    {
        // Copies only as many points as both arrays hold; a shorter buffer gets a truncated
        // centreline, a longer one keeps its tail untouched.
        int n = Mathf.Min(into.Length, _sampleCount);
        for (int i = 0; i < n; i++)
            into[i] = _pos[i];
    }

    // ---- Hermite ------------------------------------------------------------------------------

    public static Vector3 Hermite(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float u)
    {
        float u2 = u * u;
        float u3 = u2 * u;

        // Cubic Hermite basis: at u=0 this gives p0, at u=1 it gives p1, and m0/m1 set the exit
        // and entry velocities.
        return (2f * u3 - 3f * u2 + 1f) * p0
             + (u3 - 2f * u2 + u)       * m0
             + (-2f * u3 + 3f * u2)     * p1
             + (u3 - u2)                * m1;
    }

    public static Vector3 HermiteDerivative(Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1, float u)
    {
        float u2 = u * u;

        // Term-by-term derivative of Hermite; at u=0 it equals m0 and at u=1 it equals m1.
        return (6f * u2 - 6f * u)       * p0
             + (3f * u2 - 4f * u + 1f)  * m0
             + (-6f * u2 + 6f * u)      * p1
             + (3f * u2 - 2f * u)       * m1;
    }

    // Project v onto the plane perpendicular to axis, keeping its direction.
    static Vector3 Orthonormalize(Vector3 v, Vector3 axis)
    {
        Vector3 projected = v - Vector3.Dot(v, axis) * axis;
        // When v is parallel to the axis, any perpendicular is picked, crossing with up unless the
        // axis is itself close to up.
        if (projected.sqrMagnitude < ZeroAxisEpsilon)
            projected = Vector3.Cross(axis, Mathf.Abs(axis.y) < AxisNearParallelDot ? Vector3.up : Vector3.right);
        return projected.normalized;
    }
}
