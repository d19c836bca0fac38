using UnityEngine;
using System.Collections.Generic;

public class ExhaustSmokeController : MonoBehaviour
{
    public EngineController engineController;
    public EngineManager engineManager;

    [Tooltip("Damage visual manager — owns the particle bus and the sampled outlet pose. Found automatically if left empty.")]
    public DamageVisualManager damageVisualManager;

    // sampled tailpipe outlet fallback (local space of the DamageVisualManager pivot) — used when the
    // exhaust instance has no authored outlets. Resolved lazily the first frame the manager's probe cloud exists.
    private Vector3 _outletLocalPos;
    private Vector3 _outletLocalDir;
    private bool _haveSampledOutlet;

    // half-angle of the emission cone, in degrees
    private const float PlumeConeHalfAngle = 12f;
    // each additional outlet (duals) adds 35 % of a base stream — two pipes clearly bigger, not four-x
    private const float ExtraPipeDensity = 0.35f;

    // authored emit points found on the exhaust instance — one stream each, each with its own
    // spawn accumulator. Empty when the prefab has no authored outlets.
    private readonly List<Transform> _authoredOutlets = new List<Transform>(4);
    private readonly List<float> _accumulators = new List<float>(4);
    // authored emit direction per outlet in the outlet's own local space (mounting-robust)
    private readonly List<Vector3> _authoredDirs = new List<Vector3>(4);
    private float _puffCooldown;

    void Start()
    {
        if (engineController == null)
            engineController = FindFirstObjectByType<EngineController>();
        if (engineManager == null)
            engineManager = FindFirstObjectByType<EngineManager>();
        if (damageVisualManager == null)
            damageVisualManager = FindFirstObjectByType<DamageVisualManager>();
    }

    // (Re)discover the authored tailpipe outlets on the live exhaust instance. Called after each
    // exhaust respawn — the old Transform references die with the instance, so stale caches are cleared first.
    public void OnExhaustRespawned(GameObject exhaustInstance)
    {
        // All three lists must stay index-aligned, one entry per outlet, because Update indexes
        // them with the same outlet number.
        _authoredOutlets.Clear();
        _accumulators.Clear();
        _authoredDirs.Clear();
        _haveSampledOutlet = false;
        if (exhaustInstance == null) return;
        foreach (Transform t in exhaustInstance.GetComponentsInChildren<Transform>(true))
        {
            if (!DamageSurfaceSampler.IsExhaustSmokeName(t.name)) continue;
            _authoredOutlets.Add(t);
            _accumulators.Add(0f);
            // Direction is stored in the outlet's local space and turned back into world space
            // each frame, so it follows the pipe if the mount moves or rotates.
            _authoredDirs.Add(t.InverseTransformDirection(
                DamageSurfaceSampler.AuthoredEmitDirection(t)));
            // the outlet may carry its own particle system — silence it, the controller owns the emission
            var ps = t.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }

    // fallback path: pick up the sampler's tailpipe outlet once the probe cloud exists.
    // Retried every frame until the cloud reports an outlet.
    void TryResolveSampledOutlet()
    {
        if (_haveSampledOutlet || damageVisualManager == null) return;
        var cloud = damageVisualManager.GetCloud("exhaust");
        if (cloud == null || !cloud.hasOutlet) return;
        _outletLocalPos   = cloud.outletPos;
        _outletLocalDir   = cloud.outletDir;
        _haveSampledOutlet = true;
    }

    void Update()
    {
        if (engineController == null || engineController.physics == null) return;
        if (damageVisualManager == null)
        {
            damageVisualManager = FindFirstObjectByType<DamageVisualManager>();
            if (damageVisualManager == null) return;
        }
        var bus = damageVisualManager.Bus;
        if (bus == null) return;

        // ---- exhaust gas flow + temperature and what the gas carries (steam, oil vapour, soot),
        //      as reported by the damage simulation ----
        var sim = engineController.damage;
        ExhaustEmissionState emission = sim != null ? sim.GetExhaustEmission() : default;
        // Accumulators are zeroed so a restart doesn't release a stored fractional particle at
        // once.
        if (!emission.active)
        {
            // nothing to emit: reset the spawn accumulators
            ClearAccumulators();
            return;
        }

        int outlets = OutletCount();
        if (outlets == 0) return;

        // continuous smoke/steam output. Driven by gas flow plus steam, oil vapour and soot,
        // reduced by the fraction of gas that leaks out before reaching the tailpipe.
        float gate     = 1f - Mathf.Clamp01(emission.leakFraction);
        // flowNorm saturates at 1 from 60 L/s up, so above that only the second plumeSpeed term
        // keeps growing, up to 200 L/s.
        float flowNorm = Mathf.Clamp01(emission.flow_Lps / 60f);   // ~60 L/s = a loaded engine
        float rate     = (4f + 30f * flowNorm + 25f * emission.coolantSteam
                          + 20f * emission.oilVapour + 55f * emission.soot + 8f * emission.condensationSteam) * gate;
        // Split one pipe's rate across all outlets so the total grows by 35 % per extra pipe.
        // Example: two outlets give (1 + 0.35) / 2 = 0.675 of the single-pipe rate each, 1.35 in
        // total.
        rate *= (1f + ExtraPipeDensity * (outlets - 1f)) / outlets;  // more pipes, not linear hiss

        Color smokeCol = damageVisualManager.TailpipeColour();
        bool isSteam   = damageVisualManager.TailpipeIsSteam();
        // plume speed from gas flow; hotter gas rises faster
        float plumeSpeed  = 0.5f + 4f * flowNorm + 6f * Mathf.Clamp01(emission.flow_Lps / 200f);
        float plumeAge    = Mathf.Lerp(0.03f, 0.14f, Mathf.InverseLerp(20f, 600f, emission.gasTemp_C));
        // particle size grows with flow, opacity and soot
        float baseSizeMin = Mathf.Lerp(0.05f, 0.12f, flowNorm) * (1f + 0.9f * emission.soot);
        float baseSizeMax = Mathf.Lerp(1.5f, 3f, Mathf.Clamp01(emission.Opacity)) * (1f + 0.5f * emission.soot);

        // a visible misfire puff — a darker, thicker burst, throttled
        _puffCooldown -= Time.deltaTime;
        // The cooldown resets only when a puff fires, so bursts come at most every 0.12 s while
        // misfirePuff stays above 0.3.
        bool puffing = emission.misfirePuff > 0.3f && _puffCooldown <= 0f;
        if (puffing) _puffCooldown = 0.12f;
        Color puffColour = puffing
            ? Color.Lerp(smokeCol, new Color(0.25f, 0.25f, 0.25f, 0.55f), 0.6f)
            : default;

        for (int o = 0; o < outlets; o++)
        {
            if (!ResolveOutlet(o, out Vector3 pos, out Vector3 dir)) continue;

            // The accumulator carries fractional particles between frames, so low rates still
            // emit. Example: 10 per second at 60 fps adds about 0.167 a frame, giving one particle
            // every sixth frame.
            float rate_o = _accumulators[o] + rate * Time.deltaTime;
            while (rate_o >= 1f)
            {
                // When the bus budget runs out, the carry is capped at 1 so the backlog doesn't
                // burst out in a single later frame.
                if (bus.FrameBudgetRemaining <= 0) { rate_o = Mathf.Min(rate_o, 1f); break; }
                rate_o -= 1f;
                Vector3 velocity = ConeVelocity(dir, plumeSpeed) + Vector3.up * plumeAge;
                Vector3 jitter = Random.insideUnitSphere * 0.01f;
                if (isSteam) bus.EmitSteam(pos + jitter, velocity, smokeCol, baseSizeMin, baseSizeMax);
                else         bus.EmitSmoke(pos + jitter, velocity, smokeCol, baseSizeMin, baseSizeMax);
            }
            _accumulators[o] = rate_o;

            if (puffing)
                bus.EmitBurst(DamageParticleBus.Bus.Smoke, Mathf.Max(3, 6 / outlets),
                              pos, dir, plumeSpeed * 1.0f, plumeSpeed * 1.6f + 0.2f,
                              puffColour, baseSizeMin * 0.8f, baseSizeMin * 1.6f, 1f, 2f, 0.08f);
        }
    }

    void ClearAccumulators()
    {
        for (int i = 0; i < _accumulators.Count; i++) _accumulators[i] = 0f;
    }

    // number of tailpipe outlets to fill
    int OutletCount()
    {
        if (_authoredOutlets.Count > 0) return _authoredOutlets.Count;
        TryResolveSampledOutlet();
        if (!_haveSampledOutlet) return 0;
        // The sampled fallback needs exactly one accumulator slot. It is created here because the
        // respawn path clears the list and only adds slots for authored outlets.
        if (_accumulators.Count == 0) _accumulators.Add(0f);
        return 1;
    }

    // one particle's launch velocity: a narrow cone around the outlet direction, so a
    // dead-straight jet reads as curling smoke rather than a laser
    static Vector3 ConeVelocity(Vector3 dir, float speed)
    {
        // The helper axis switches to right when dir is nearly vertical, so the cross product
        // never degenerates to zero.
        Vector3 a = Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right;
        Vector3 b = Vector3.Cross(dir, a).normalized;
        Vector3 c = Vector3.Cross(dir, b);
        // Offsets of up to tan(12°) ≈ 0.21 on each perpendicular axis tilt the direction by about
        // 12° at most.
        Vector2 p = Random.insideUnitCircle * Mathf.Tan(PlumeConeHalfAngle * Mathf.Deg2Rad);
        return (dir + b * p.x + c * p.y).normalized * speed;
    }

    // one emit point: authored outlet if present, otherwise the sampled tailpipe tip (transformed by
    // the damage pivot)
    bool ResolveOutlet(int index, out Vector3 pos, out Vector3 dir)
    {
        if (_authoredOutlets.Count > 0)
        {
            var t = _authoredOutlets[index];
            // A destroyed outlet is skipped for this frame without shifting the other indices.
            if (t == null) { pos = Vector3.zero; dir = Vector3.forward; return false; }
            pos = t.position;
            dir = t.TransformDirection(_authoredDirs[index]);
            return true;
        }

        Transform pivot = damageVisualManager != null ? damageVisualManager.Pivot : null;
        if (_haveSampledOutlet && pivot != null)
        {
            pos = pivot.TransformPoint(_outletLocalPos);
            dir = pivot.TransformDirection(_outletLocalDir);
            return true;
        }

        pos = Vector3.zero; dir = Vector3.forward;
        return false;
    }
}
