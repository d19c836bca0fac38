using UnityEngine;

/// <summary>
/// Bends a skinned pipe's bone chain between two sockets.
///
/// Each end follows its socket through a lagged, damped spring, limited to a maximum travel.
/// A curve is built through the two deformed end frames and every bone is placed on it at its
/// anchor, keeping the offset it had from the rest curve when the chain was bound. An optional
/// slack bulge lets the pipe bow out when its ends move closer together than at rest.
/// </summary>
[DefaultExecutionOrder(100)]
[DisallowMultipleComponent]
public class FlexiblePipe : MonoBehaviour
{
    private struct EndpointSpring
    {
        private Vector3 _lagPos, _lagRot;
        private Vector3 _pos, _posVel, _rot, _rotVel;
        private bool _init;

        public void Reset() => this = default;

        public void AddImpulse(Vector3 v)
        {
            _posVel += v;
            // Without this flag the next Step would treat the spring as fresh and wipe the added
            // velocity.
            _init = true; // so the next Step keeps the impulse instead of re-seeding the state.
        }

        /// <summary>
        /// Advances the spring toward the target and returns the value to apply. travelClamp limits
        /// how far the end may travel from its rest position. wobbleGain scales how much of the
        /// spring result is applied; at 0 the end lands on the target and no spring state is built up.
        /// </summary>
        public void Step(Vector3 targetPos, Quaternion targetRot, float dt,
                         float lag_s, float freq_Hz, float zeta, float wobbleGain, float travelClamp,
                         out Vector3 outPos, out Quaternion outRot)
        {
            // The target is clamped before seeding so even the first frame cannot place an end
            // beyond the travel limit.
            targetPos = Vector3.ClampMagnitude(targetPos, travelClamp);
            // Rotations are filtered as scaled axis vectors so the spring can integrate them
            // componentwise like positions.
            Vector3 ta = ToScaledAxis(targetRot);

            if (!_init)
            {
                _lagPos = _pos = targetPos;
                _lagRot = _rot = ta;
                _posVel = _rotVel = Vector3.zero;
                _init = true;
            }

            // At zero gain or a non-positive step the state is snapped to the target, so a later
            // gain increase starts from rest instead of releasing stored motion.
            if (wobbleGain <= 0.0001f || dt <= 0f)
            {
                _lagPos = _pos = targetPos;
                _lagRot = _rot = ta;
                _posVel = _rotVel = Vector3.zero;
                outPos = targetPos;
                outRot = targetRot;
                return;
            }

            // Frame-rate independent first-order lag: with dt 0.02 s and lag 0.1 s, a ≈ 0.18 of
            // the gap is closed this frame; lag near zero follows the target directly.
            float a = lag_s > 0.0001f ? 1f - Mathf.Exp(-dt / lag_s) : 1f;
            _lagPos = Vector3.Lerp(_lagPos, targetPos, a);
            _lagRot = Vector3.Lerp(_lagRot, ta, a);

            // Sub-step when the spring is fast relative to the frame, so it stays stable
            // instead of launching.
            float w = 2f * Mathf.PI * Mathf.Max(freq_Hz, 0.1f);
            // Keeps each substep below a quarter radian of the spring's cycle: at 9 Hz (w ≈ 56.5)
            // and dt 0.02 s that is 5 substeps, never more than 8.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt * w / 0.25f), 1, 8);
            float sdt = dt / steps;
            float k = w * w;
            float b = 2f * zeta * w;

            for (int s = 0; s < steps; s++)
            {
                // Semi-implicit Euler: velocity is updated first and the new velocity moves the
                // position, which is steadier than explicit Euler for a stiff spring.
                _posVel += (-b * _posVel - k * (_pos - _lagPos)) * sdt;
                _pos    += _posVel * sdt;

                _rotVel += (-b * _rotVel - k * (_rot - _lagRot)) * sdt;
                _rot    += _rotVel * sdt;
            }

            // Re-clamp the integrated position, not the target: anything already in the spring is
            // equally capable of launching the part.
            _pos = Vector3.ClampMagnitude(_pos, travelClamp);
            outPos = Vector3.Lerp(targetPos, _pos, wobbleGain);
            outRot = Quaternion.Slerp(targetRot, FromScaledAxis(_rot), wobbleGain);
        }

        private static Vector3 ToScaledAxis(Quaternion q)
        {
            // Using the quaternion with non-negative w picks the shorter rotation, so the angle
            // stays within ±180°.
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            q.ToAngleAxis(out float angle, out Vector3 axis);
            // An identity rotation yields an undefined axis, which is mapped to a zero vector.
            if (float.IsInfinity(axis.x) || float.IsNaN(axis.x)) return Vector3.zero;
            if (angle > 180f) angle -= 360f;
            return axis.normalized * (angle * Mathf.Deg2Rad);
        }

        private static Quaternion FromScaledAxis(Vector3 v)
        {
            float m = v.magnitude;
            return m < 1e-7f ? Quaternion.identity
                             : Quaternion.AngleAxis(m * Mathf.Rad2Deg, v / m);
        }
    }

    [Header("Rig")]
    public SkinnedMeshRenderer skin;
    [Tooltip("Bone chain ordered from the socket-A end to the socket-B end. Use 'Auto-detect " +
             "bones' in the inspector rather than filling this by hand.")]
    public Transform[] bones;

    [Header("Connection")]
    [Tooltip("Socket ID this pipe's FIRST bone attaches to. Usually the engine-side port.")]
    public string socketA_Id = "";
    [Tooltip("Socket ID this pipe's LAST bone attaches to. Usually the static rig/radiator port.")]
    public string socketB_Id = "";

    [Header("Flex")]
    public PipeFlexProfile profile;
    [Tooltip("Per-instance stiffness trim, multiplied into the profile's rigidity. Lets one " +
             "profile asset serve pipes of slightly different construction.")]
    [Range(0f, 3f)] public float rigidityMultiplier = 1f;

    [Header("Behaviour")]
    [Tooltip("Hide the mesh instead of leaving it dangling in world space when a socket is missing.")]
    public bool hideWhenUnbound = true;

    // ----- resolved state -----
    PipeSocket _sockA, _sockB;
    Vector3    _restA_pos,  _restB_pos;
    Quaternion _restA_rot,  _restB_rot;
    Vector3[]  _restLocalPos;   // bone pos/rot relative to the REST curve frame at its anchor
    Quaternion[] _restLocalRot;
    Vector3[] _restBoneWorldPos;    // the bone chain exactly as the asset was authored
    Quaternion[] _restBoneWorldRot;
    float[]   _boneArc;
    float[]   _boneAnchor;
    float[]   _cumCompliance;
    float     _restEndSeparation;

    PipeCurve _restCurve, _defCurve;

    EndpointSpring _springA, _springB;
    bool _bound;
    bool _rendererHidden;
    Bounds _authoredBounds;
    bool _authoredBoundsCached;

    /// <summary>Editor preview: twist applied to the A endpoint when Solve is asked to apply the preview.</summary>
    [System.NonSerialized] public float editorPreviewTwistDeg;
    /// <summary>World axis the preview twist turns about (defaults to world X).</summary>
    [System.NonSerialized] public Vector3 editorPreviewAxis = Vector3.right;
    /// <summary>Where that axis passes through. Optional — defaults to the rest position of end A.</summary>
    [System.NonSerialized] public Transform editorPreviewPivot;

    // ----- runtime read-model for gizmos (no allocation) -----
    public bool   IsBound         => _bound;
    public PipeCurve RestCurve    => _restCurve;
    public PipeCurve DeformedCurve => _defCurve;
    public float[] BoneAnchors    => _boneAnchor;
    public float[] BoneArcs       => _boneArc;
    public string LastBindError { get; private set; }

    // ---------------------------------------------------------------
    void OnEnable()  => Rebind();
    void OnDisable() => _bound = false;

    void LateUpdate()
    {
        if (!_bound) return;
        Solve(Time.deltaTime, false);
    }
    // ---------------------------------------------------------------

    /// <summary>(Re)resolves the socket IDs and captures the rest pose. Called from OnEnable
    /// and available to editor tooling.</summary>
    public void Rebind()
    {
        _bound         = false;
        LastBindError  = null;

        if (!ValidateRig()) { ApplyUnboundVisibility(); return; }

        if (!PipeSocketRegistry.TryGet(socketA_Id, out _sockA))
        { LastBindError = $"socket A '{socketA_Id}' not found"; Warn(); ApplyUnboundVisibility(); return; }
        if (!PipeSocketRegistry.TryGet(socketB_Id, out _sockB))
        { LastBindError = $"socket B '{socketB_Id}' not found"; Warn(); ApplyUnboundVisibility(); return; }

        int n = bones.Length;
        EnsureArrays(n);

        // ----- capture rest pose -----
        _sockA.transform.GetPositionAndRotation(out _restA_pos, out _restA_rot);
        _sockB.transform.GetPositionAndRotation(out _restB_pos, out _restB_rot);
        // Floored so the slack ratio in Solve never divides by zero when both sockets coincide.
        _restEndSeparation = Mathf.Max(Vector3.Distance(_restA_pos, _restB_pos), 1e-4f);

        // Captured exactly as authored — this is the shape the mesh was modelled in.
        for (int i = 0; i < n; i++)
            bones[i].GetPositionAndRotation(out _restBoneWorldPos[i], out _restBoneWorldRot[i]);

        _boneArc[0] = 0f;
        for (int i = 1; i < n; i++)
            _boneArc[i] = _boneArc[i - 1] + Vector3.Distance(_restBoneWorldPos[i - 1], _restBoneWorldPos[i]);
        float total = _boneArc[n - 1];
        if (total < 1e-5f)
        { LastBindError = "bone chain has zero length — are the bones all at the same position?"; Warn(); ApplyUnboundVisibility(); return; }
        // Normalizing puts every bone's arc position in [0, 1], from 0 at the first bone to 1 at
        // the last.
        for (int i = 0; i < n; i++) _boneArc[i] /= total;

        RebuildCompliance();

        // The rest curve is built from the REST endpoint frames; every bone is stored
        // relative to its frame on that curve.
        _restCurve.Build(_restA_pos, _restA_rot, TangentA(1f), _restB_pos, _restB_rot, TangentB(1f));
        for (int i = 0; i < n; i++)
        {
            PipeCurve.Frame f = _restCurve.SampleByArc(_boneAnchor[i]);
            Quaternion inv = Quaternion.Inverse(f.rotation);
            // Offsets are stored in the curve frame so the same bend can be replayed on any
            // deformed curve.
            _restLocalPos[i] = inv * (_restBoneWorldPos[i] - f.position);
            _restLocalRot[i] = inv * _restBoneWorldRot[i];
        }

        // Springs restart at the new rest pose so stale offsets from a previous binding do not
        // make the ends jump.
        _springA.Reset();
        _springB.Reset();
        // Bounds are padded before binding completes so the first solved frame is not culled.
        ExpandSkinBounds();
        _bound = true;
        ApplyUnboundVisibility();
    }

    /// <summary>
    /// Live-tune hook: rebuilds the cumulative compliance curve and re-anchors every bone
    /// to the new distribution. Cheap — called once after edits, never per frame.
    /// </summary>
    public void RebuildCompliance()
    {
        if (_cumCompliance == null || bones == null) return;
        if (profile != null)
            profile.BuildCumulativeCompliance(_cumCompliance, rigidityMultiplier);
        else
            for (int i = 0; i < _cumCompliance.Length; i++)
                _cumCompliance[i] = (float)i / (_cumCompliance.Length - 1); // neutral: uniform anchors
        for (int i = 0; i < bones.Length; i++)
            _boneAnchor[i] = PipeFlexProfile.EvaluateCumulative(_cumCompliance, _boneArc[i]);
        if (!_bound) return;
        _restCurve.Build(_restA_pos, _restA_rot, TangentA(1f), _restB_pos, _restB_rot, TangentB(1f));
        for (int i = 0; i < bones.Length; i++)
        {
            PipeCurve.Frame f = _restCurve.SampleByArc(_boneAnchor[i]);
            Quaternion inv = Quaternion.Inverse(f.rotation);
            _restLocalPos[i] = inv * (_restBoneWorldPos[i] - f.position);
            _restLocalRot[i] = inv * _restBoneWorldRot[i];
        }
    }

    /// <summary>Editor aid: put the chain back to its rest pose before an edit/rebind.</summary>
    public void RestoreRestPose()
    {
        if (!_bound) return;
        for (int i = 0; i < bones.Length; i++)
            bones[i].SetPositionAndRotation(_restBoneWorldPos[i], _restBoneWorldRot[i]);
    }

    /// <param name="dt">Timestep. Live play passes Time.deltaTime (from <see cref="LateUpdate"/>).</param>
    /// <param name="applyEditorPreview">Apply the editor preview twist to end A.</param>
    public void Solve(float dt, bool applyEditorPreview)
    {
        // Drop out if the binding has gone stale (socket destroyed, chain resized).
        if (!_bound || _sockA == null || _sockB == null || bones == null || _boneAnchor == null || bones.Length != _boneAnchor.Length)
        {
            // Unbinding once here lets the hide rule apply to the mesh, and later frames skip the
            // solve entirely.
            if (_bound) { _bound = false; ApplyUnboundVisibility(); }
            return;
        }

        _sockA.transform.GetPositionAndRotation(out Vector3 curA_pos, out Quaternion curA_rot);
        _sockB.transform.GetPositionAndRotation(out Vector3 curB_pos, out Quaternion curB_rot);

        // ----- live-edit preview: hypothetical twisted A endpoint (editor only) -----
        if (applyEditorPreview && Mathf.Abs(editorPreviewTwistDeg) > 0.0001f)
        {
            Vector3 piv = editorPreviewPivot != null ? editorPreviewPivot.position : _restA_pos;
            var dq = Quaternion.AngleAxis(editorPreviewTwistDeg, editorPreviewAxis.normalized);
            curA_pos = piv + dq * (curA_pos - piv);
            curA_rot = dq * curA_rot;
        }

        // Without a profile the ends follow the sockets directly, since a zero wobble gain
        // bypasses the spring.
        float maxTravel    = profile != null ? profile.maxEndpointTravel_m : 0.12f;
        float lag          = profile != null ? profile.responseLag_s    : 0.0f;
        float dflFreq      = profile != null ? profile.naturalFrequency_Hz : 9.0f;
        float dflZeta      = profile != null ? profile.damping            : 0.70f;
        float wobbleGain   = profile != null ? profile.wobbleGain         : 0f;
        // Springs work on offsets from the rest pose, so travelClamp limits distance from rest
        // rather than from the origin.
        _springA.Step(curA_pos - _restA_pos, curA_rot * Quaternion.Inverse(_restA_rot), dt,
                      lag, dflFreq, dflZeta, wobbleGain, maxTravel, out Vector3 defA_pos, out Quaternion defA_rot);
        _springB.Step(curB_pos - _restB_pos, curB_rot * Quaternion.Inverse(_restB_rot), dt,
                      lag, dflFreq, dflZeta, wobbleGain, maxTravel, out Vector3 defB_pos, out Quaternion defB_rot);

        // ----- deformed endpoint frames (rest frame + filtered offset) -----
        Vector3    defEndA_pos = _restA_pos + defA_pos;
        // The filtered delta is applied on the left, in world space, mirroring how it was taken as
        // current times inverse rest.
        Quaternion defEndA_rot = defA_rot * _restA_rot;
        Vector3    defEndB_pos = _restB_pos + defB_pos;
        Quaternion defEndB_rot = defB_rot * _restB_rot;

        // ----- slack bulge -----
        // When the ends come closer than at rest, both tangents are scaled up together so the
        // body bows out; when they move apart, the tangents shrink.
        float tanScale = 1f;
        float slackGain = profile != null ? profile.slackBulge : 0f;
        if (slackGain > 0f)
        {
            float sep  = Vector3.Distance(defEndA_pos, defEndB_pos);
            float tn   = sep / _restEndSeparation;                    // normalized separation (1 = rest, <1 = pulled in)
            // With gain 1 and ends pulled to 80% of rest, the scale is 1.2; the clamp keeps
            // tangents between a quarter and four times nominal.
            tanScale   = Mathf.Clamp(1f + (1f - tn) * slackGain, 0.25f, 4f);
        }

        // ----- deformed curve + bone placement -----
        _defCurve.Build(defEndA_pos, defEndA_rot, TangentA(tanScale), defEndB_pos, defEndB_rot, TangentB(tanScale));

        for (int i = 0; i < bones.Length; i++)
        {
            // Destroyed bones are skipped so one lost transform does not halt the rest of the
            // chain.
            if (bones[i] == null) continue;
            PipeCurve.Frame f = _defCurve.SampleByArc(_boneAnchor[i]);
            bones[i].SetPositionAndRotation(
                f.position + f.rotation * _restLocalPos[i],
                f.rotation * _restLocalRot[i]);
        }
    }

    /// <summary>Gameplay jolt: nudge both ends' velocity in random directions (stall/backfire).</summary>
    public void ApplyJolt(float impulse_mPerSec)
    {
        if (!_bound) return;
        Vector3 dir = Random.onUnitSphere;
        _springA.AddImpulse(dir * impulse_mPerSec);
        // Independent random directions make the two ends move differently rather than translating
        // the pipe as a block.
        _springB.AddImpulse(Random.onUnitSphere * impulse_mPerSec * 0.4f); // end B answers more weakly
    }

    // ---------------- internals ----------------
    float TangentA(float scale)
    {
        float ts = profile != null ? profile.tangentStiffness : 1f;
        // Floored at 1e-4 so a zero tangent length or stiffness still gives the curve a direction
        // at each end.
        return Mathf.Max(_sockA.tangentLength * ts * scale, 1e-4f);
    }
    float TangentB(float scale)
    {
        float ts = profile != null ? profile.tangentStiffness : 1f;
        return Mathf.Max(_sockB.tangentLength * ts * scale, 1e-4f);
    }

    bool ValidateRig()
    {
        if (bones == null || bones.Length < 2)
        { LastBindError = "needs at least 2 bones — run 'Auto-detect bones'"; Warn(); return false; }
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] == null) { LastBindError = $"bone slot {i} is empty"; Warn(); return false; }
        return true;
    }

    void EnsureArrays(int n)
    {
        if (_restLocalPos == null || _restLocalPos.Length != n)
        {
            _restLocalPos     = new Vector3[n];
            _restLocalRot     = new Quaternion[n];
            _restBoneWorldPos = new Vector3[n];
            _restBoneWorldRot = new Quaternion[n];
            _boneArc          = new float[n];
            _boneAnchor       = new float[n];
        }
        // 33 entries give 32 equal intervals across the normalized arc.
        if (_cumCompliance == null) _cumCompliance = new float[33];
        _restCurve ??= new PipeCurve(32);
        _defCurve  ??= new PipeCurve(32);
    }

    /// <summary>
    /// Pads the skin's bounds so culling never clips the deformed spine, which strays outside
    /// the authored mesh once endpoints move. Starts from the authored bounds each time, so
    /// repeated rebinds don't keep growing them.
    /// </summary>
    void ExpandSkinBounds()
    {
        // Outside play mode the authored bounds stay untouched, so editing never saves padded
        // bounds into the asset.
        if (skin == null || !Application.isPlaying) return;
        if (!_authoredBoundsCached)
        {
            _authoredBounds = skin.localBounds;
            _authoredBoundsCached = true;
        }
        float pad = profile != null ? profile.maxEndpointTravel_m : 0.12f;
        Bounds b = _authoredBounds;
        // Expand takes the full size, so doubling the travel grows each side by the maximum
        // endpoint travel.
        b.Expand(pad * 2f);
        skin.localBounds = b;
    }

    void ApplyUnboundVisibility()
    {
        if (skin == null || !hideWhenUnbound || !Application.isPlaying) return;
        bool shouldHide = !_bound;
        // Only toggled on a change, so a renderer disabled by other code is not re-enabled every
        // rebind.
        if (shouldHide == _rendererHidden) return;
        skin.enabled = !shouldHide;
        _rendererHidden = shouldHide;
    }

    void Warn()
    {
        if (Application.isPlaying)
            Debug.LogWarning($"[FlexiblePipe] '{name}' unbound: {LastBindError}.", this);
    }
}
