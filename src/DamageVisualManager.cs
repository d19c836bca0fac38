/*
 * Turns engine damage data into visuals for five host parts: block, head, intake, exhaust and
 * gearbox. Outside code pushes in health, symptoms, exhaust state and failure events.
 * OnVisualsChanged must run first, because it creates the particle bus, surface controllers, point
 * clouds and emitter sets for every host slot. Until then Update only drives sound. After that,
 * each frame sets emitter rates and overlay targets from the pushed data, ticks the emitters and
 * eases the overlays. NotifyFailure starts one-shot sequences of sound, light, jolts, bursts,
 * hotspots and a decaying plume, and ResetAllVisuals returns everything to pristine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Single owner of every damaged-engine visual: the five host surfaces, the
/// shared particle bus, the overlay channels, and the failure violence effects.
///
/// Cloud traffic goes through the shared bus and every surface state change
/// goes through <see cref="DamageSurfaceController"/>.
/// </summary>
public class DamageVisualManager : MonoBehaviour
{
    /// <summary>
    /// Awake fills this from the scene when it is left unassigned.
    /// </summary>
    [Header("References")]
    public EngineManager engineManager;

    /// <summary>
    /// The explicit reference is preferred over the name lookup, and the result is stored in
    /// _damageShader. If both are null, PrepareSurface warns once and controllers are initialised
    /// with no shader.
    /// </summary>
    [Tooltip("Optional explicit reference to Assets/Shaders/DamageLit/DamageLit.shader. " +
             "Resolved by name if left empty, but a name lookup only survives a build if " +
             "the shader is in Always Included Shaders — assigning it here is the reliable route.")]
    public Shader damageShader;

    /// <summary>
    /// These materials are read only when EnsureBus first creates the bus, so changing them
    /// afterwards does not affect the existing bus.
    /// </summary>
    [Header("Particle Materials")]
    [Tooltip("Optional. Generate with EngineSim/Damage/Create Damage Particle Materials. " +
             "Left empty, the bus falls back to the exhaust particle material and then to a " +
             "runtime-generated one.")]
    public Material smokeMaterial;
    public Material steamMaterial;
    public Material sparkMaterial;
    public Material dripMaterial;

    [Header("Violence Scaling")]
    [Tooltip("Kinetic energy (J) below which a failure presents at minimum violence")]
    public float energyFloor_J = 1500f;
    [Tooltip("Kinetic energy (J) at which a failure presents at maximum violence")]
    public float energyFullViolence_J = 50000f;

    [Header("Audio")]
    [Range(0f, 1f)]
    public float soundVolume = 1f;

    /// <summary>
    /// Handed to the sound controller in Awake. Editor changes set a dirty flag, and the next
    /// Update rebuilds the clips.
    /// </summary>
    [Tooltip("Synthesis parameters for the procedural damage sounds. Editable in play mode — clips regenerate live.")]
    public DamageSoundSettings soundSettings = new DamageSoundSettings();

    [Header("Overlay Tuning")]
    [Tooltip("Global multiplier on every surface damage channel. Turn it down if damage reads too heavily on the castings; 0 disables the overlay entirely and leaves only particles.")]
    [Range(0f, 2f)]
    public float overlayStrength = 1f;

    [Header("Debug")]
    [Tooltip("Draw the sampled surface point clouds as gizmos, coloured by region.")]
    public bool drawDebugPointClouds;

    /// <summary>
    /// Each of these is found once in Awake and may stay null, so every use checks it first.
    /// </summary>
    EngineVisualManager _evm;
    EngineMountDriver _mountDriver;
    DamageCameraShake _cameraShake;
    ThermalManager _thermal;
    EngineController _engine;
    DamageSoundController _sound;

    /// <summary>
    /// Created lazily by EnsureBus from OnVisualsChanged. While it is null, Update skips all visual
    /// work.
    /// </summary>
    DamageParticleBus _bus;
    Shader _damageShader;
    /// <summary>
    /// Keeps the missing-shader warning to one log per component lifetime. ResetAllVisuals does not
    /// clear it.
    /// </summary>
    bool _shaderWarned;

    // ---- Per-host state ---------------------------------------------------

    SurfacePointCloud[] _clouds = new SurfacePointCloud[5];
    DamageEmitterSet[] _emitters = new DamageEmitterSet[5];
    DamageSurfaceController[] _surfaces = new DamageSurfaceController[5];
    GameObject[] _instances = new GameObject[5];

    // Per-host channel targets; current values ease towards these.
    readonly Overlay[] _overlayTarget = new Overlay[5];
    /// <summary>
    /// A current value only ever rises towards its target. It is zeroed again only by a fresh host
    /// instance or by ResetAllVisuals.
    /// </summary>
    readonly Overlay[] _overlayCurrent = new Overlay[5];

    /// <summary>
    /// Indexed by DamageHostMap.KeyIndex of a component key, not by host slot. Every entry starts
    /// at 1 and is set back to 1 on reset, so untouched components read as fully healthy.
    /// </summary>
    readonly float[] _health = new float[10];
    /// <summary>
    /// Both snapshots are replaced whole by their setters and read again on every frame.
    /// </summary>
    DamageSymptoms _symptoms = DamageSymptoms.None;
    ExhaustEmissionState _exhaust;

    /// <summary>
    /// Holds the components that have already failed. NotifyFailure uses the result of Add so each
    /// key plays at most once until ResetAllVisuals clears the set.
    /// </summary>
    readonly HashSet<string> _failed = new HashSet<string>();
    /// <summary>
    /// Tracks flash lights still fading, so a reset that stops their coroutines can still destroy
    /// them.
    /// </summary>
    readonly List<GameObject> _activeFlashes = new List<GameObject>();

    bool _soundSettingsDirty;

    /// <summary>
    /// Accumulates seconds and is pulled back by 1000 once it passes 1000, which keeps the float
    /// small. It drives the sine pulse on the intake wisp.
    /// </summary>
    float _intakePulsePhase;
    /// <summary>
    /// A latch so the gasket seam hotspots are added once per reset rather than once per frame.
    /// </summary>
    bool _coolantSeamPainted;

    /// <summary>
    /// Final alpha multiplier in TailpipeColour, applied after every mix step.
    /// </summary>
    const float TailpipeAlphaScale = 0.7f;
    /// <summary>
    /// The alpha the tailpipe colour approaches as soot reaches 1.
    /// </summary>
    const float SootAlphaCeiling = 0.7f;

    /// <summary>
    /// One timed plume per host slot. A new failure on the same host replaces the previous plume.
    /// </summary>
    readonly Plume[] _plumes = new Plume[5];

    /// <summary>
    /// Shared RGBA palette for emitters and bursts. The alpha in each colour feeds straight into
    /// particle opacity.
    /// </summary>
    static readonly Color OilSmoke       = new Color(0.32f, 0.34f, 0.42f, 0.55f);
    static readonly Color OilLiquid      = new Color(0.10f, 0.09f, 0.07f, 0.90f);
    static readonly Color CoolantLiquid  = new Color(0.35f, 0.62f, 0.38f, 0.85f);
    static readonly Color FrictionSmoke  = new Color(0.42f, 0.41f, 0.40f, 0.50f);
    static readonly Color WhiteSteam     = new Color(1f, 1f, 1f, 0.60f);
    static readonly Color IntakeWisp     = new Color(0.55f, 0.55f, 0.52f, 0.35f);
    static readonly Color FailureSmoke   = new Color(0.09f, 0.08f, 0.08f, 0.85f);
    static readonly Color ChipGrey       = new Color(0.2f, 0.19f, 0.18f, 1f);

    /// <summary>
    /// The five surface channels, sent to SetChannels in the order soot, oil, scorch, coolant,
    /// heat. Builders clamp or InverseLerp their values into 0..1.
    /// </summary>
    struct Overlay
    {
        public float soot, oil, scorch, coolant, heat;
    }

    /// <summary>
    /// A smoke plume whose rate moves linearly from startRate to endRate over duration seconds,
    /// counted from startTime. ApplyPlumes drives it each frame until it is deactivated.
    /// </summary>
    struct Plume
    {
        public int host;
        public float startRate, endRate;
        public float startTime, duration;
        public Color color;
        public bool active;
    }

    // ---- Public API -------------------------------------------------------

    public DamageParticleBus Bus => _bus;

    /// <summary>Engine block visual root — the pivot every host is parented under.</summary>
    public Transform Pivot => _evm ? _evm.EngineBlockRoot : transform;

    /// <summary>The surface cloud for a host, or null before the visuals exist.</summary>
    public SurfacePointCloud GetCloud(string hostKey)
    {
        // Unknown keys give null, just as a slot without a built cloud does.
        int i = IndexOfHost(hostKey);
        return i < 0 ? null : _clouds[i];
    }

    /// <summary>
    /// Linear search over the host keys. It returns -1 for any key that is not listed, including
    /// null.
    /// </summary>
    static int IndexOfHost(string hostKey)
    {
        var keys = DamageHostMap.HostKeys;
        for (int i = 0; i < keys.Length; i++)
            if (keys[i] == hostKey) return i;
        return -1;
    }

    // ---- Lifecycle ---------------------------------------------------------

    void Awake()
    {
        // A visual manager on the same object is preferred; otherwise the first one in the scene
        // is used.
        _evm = GetComponent<EngineVisualManager>();
        if (!_evm) _evm = FindFirstObjectByType<EngineVisualManager>();

        _mountDriver = FindFirstObjectByType<EngineMountDriver>();
        _thermal = FindFirstObjectByType<ThermalManager>();
        if (engineManager == null) engineManager = FindFirstObjectByType<EngineManager>();

        // Every component starts at full health, so nothing emits before the first
        // UpdateComponentState call.
        for (int i = 0; i < _health.Length; i++) _health[i] = 1f;

        _engine = FindFirstObjectByType<EngineController>();
        // Explicit reference wins; otherwise the shader is resolved by name.
        _damageShader = damageShader != null ? damageShader : Shader.Find("EngineSim/DamageLit");

        // Sound is set up here regardless of visuals, which is why Update ticks it before the bus
        // exists.
        _sound = new DamageSoundController();
        _sound.Init(gameObject, soundSettings);
        // Camera shake attaches to the main camera, and the component is added if missing. With no
        // main camera, failures simply skip the shake.
        var cam = Camera.main;
        if (cam)
        {
            _cameraShake = cam.GetComponent<DamageCameraShake>();
            if (!_cameraShake) _cameraShake = cam.gameObject.AddComponent<DamageCameraShake>();
        }
    }

    /// <summary>
    /// Idempotent: only the first call creates the bus, and later calls return at once.
    /// </summary>
    void EnsureBus()
    {
        if (_bus != null) return;
        _bus = DamageParticleBus.Create(transform, smokeMaterial, steamMaterial,
                                        sparkMaterial, dripMaterial, FindDonorMaterial());
    }

    /// <summary>
    /// Donor for the fallback materials: the material of the exhaust smoke
    /// particle renderer.
    /// </summary>
    Material FindDonorMaterial()
    {
        // Any missing link in the chain returns null, and the bus then receives no donor material.
        var exhaust = _evm != null ? _evm.GetExhaustInstance() : null;
        if (exhaust == null) return null;
        var smoke = DamageSurfaceSampler.FindExhaustSmoke(exhaust.transform);
        if (smoke == null) return null;
        var r = smoke.GetComponent<ParticleSystemRenderer>();
        return r ? r.sharedMaterial : null;
    }

    void Update()
    {
        // Sound settings are rebuilt and ticked first, so audio keeps running even when the checks
        // below return early.
        float dt = Time.deltaTime;

        if (_sound != null)
        {
            if (_soundSettingsDirty)
            {
                _soundSettingsDirty = false;
                _sound.Rebuild();
            }
            _sound.outputVolume = soundVolume * GameSettings.MasterVolume;
            _sound.Tick();
        }

        // Nothing below can run until OnVisualsChanged has created the bus.
        if (_bus == null || _evm == null) return;

        var pivot = _evm.EngineBlockRoot;
        if (pivot == null) return;

        // Order matters here. BuildChannels writes this frame's emitter rates and overlay targets,
        // the emitters then tick with those rates, and the overlays ease last.
        BuildChannels(dt);

        for (int i = 0; i < _emitters.Length; i++)
            if (_emitters[i] != null) _emitters[i].Tick(dt, _bus, pivot);

        ApplyOverlays(dt);
    }

    // Damage sounds are built from SerializeField settings at Init() time; there is no
    // public recall path, so this is the sanctioned editor hook for regenerating them live
    // in play mode after changing an AudioClip creator value on the component.
    void OnValidate() { _soundSettingsDirty = true; }

    /// <summary>
    /// Editor context-menu entry that rebuilds the sounds on the next Update.
    /// </summary>
    [ContextMenu("Regenerate Damage Sounds")]
    void RegenerateDamageSounds() { _soundSettingsDirty = true; }

    // ---- Pipeline ----------------------------------------------------------

    /// <summary>
    /// Called by the visual manager after a host instance is spawned: attach
    /// the surface damage controller to the instance, reusing one that is
    /// already there.
    /// </summary>
    public void PrepareSurface(GameObject instance, string hostKey)
    {
        // A null instance or an unknown host key leaves every slot untouched.
        if (instance == null) return;
        int index = IndexOfHost(hostKey);
        if (index < 0) return;

        // The warning fires at most once, and the controller is still attached even with a null
        // shader.
        if (_damageShader == null && !_shaderWarned)
        {
            _shaderWarned = true;
            Debug.LogWarning("[DamageVisual] Shader 'EngineSim/DamageLit' not found. Surface damage falls back to a tint-only overlay. Check that Assets/Shaders/DamageLit/DamageLit.shader imported cleanly.");
        }

        // A fresh instance means the old overlay targets and plume are stale.
        if (_instances[index] != instance)
        {
            _plumes[index].active = false;
            _overlayCurrent[index] = default;
            _overlayTarget[index] = default;
        }

        // A controller already on the instance is reused as it is, without calling Initialize
        // again, so it keeps its existing state.
        var existing = instance.GetComponent<DamageSurfaceController>();
        if (existing != null)
        {
            _surfaces[index] = existing;
            _instances[index] = instance;
            return;
        }

        // New controllers get the resolved shader and the shared noise texture.
        var surface = instance.AddComponent<DamageSurfaceController>();
        surface.Initialize(hostKey, _damageShader, DamageNoiseTexture.Noise());
        _surfaces[index] = surface;
        _instances[index] = instance;
    }

    /// <summary>
    /// Rebuild point clouds, plumes and emitters after the visual instances
    /// have been spawned (EngineVisualManager.Awake or RespawnPart).
    /// </summary>
    public void OnVisualsChanged()
    {
        // The visual manager is resolved again here, so the method still works when _evm has not
        // been set yet.
        if (_evm == null) _evm = GetComponent<EngineVisualManager>();
        if (_evm == null) _evm = FindFirstObjectByType<EngineVisualManager>();
        if (_evm == null) return;

        // The bus is created before the pivot check, so it exists even when this call returns
        // early.
        EnsureBus();

        var pivot = _evm.EngineBlockRoot;
        if (pivot == null) return;

        // The order of this array defines the host slots and must line up with
        // DamageHostMap.HostKeys.
        var instances = new GameObject[]
        {
            _evm.GetBlockInstance(),
            _evm.GetHeadInstance(),
            _evm.GetIntakeInstance(),
            _evm.GetExhaustInstance(),
            _evm.GetGearboxInstance(),
        };

        // Attach or refresh the surface controller on every host instance.
        for (int i = 0; i < instances.Length; i++)
        {
            // A missing host clears its cloud, emitter, surface and instance. Its plume is
            // switched off later by ApplyPlumes once that plume finds no emitter.
            if (instances[i] == null)
            {
                _clouds[i] = null;
                _emitters[i] = null;
                _surfaces[i] = null;
                _instances[i] = null;
                continue;
            }
            // Every present host gets a controller, and RefreshInstances is then called on it.
            PrepareSurface(instances[i], DamageHostMap.HostKeys[i]);
            if (_surfaces[i] != null) _surfaces[i].RefreshInstances();
        }

        // Pivot-local bounds of every host, for seam pairing.
        var bounds = new Dictionary<string, Bounds>(5);
        for (int i = 0; i < instances.Length; i++)
        {
            if (instances[i] != null
                && DamageSurfaceSampler.TryGetPivotBounds(instances[i], pivot, out var b))
                bounds[DamageHostMap.HostKeys[i]] = b;
        }

        // Reused for every host: it is cleared, then refilled with every other host's bounds. That
        // lets Build find the seams against neighbouring hosts.
        var others = new Dictionary<string, Bounds>(4);
        for (int i = 0; i < instances.Length; i++)
        {
            if (instances[i] == null) continue;
            string key = DamageHostMap.HostKeys[i];
            others.Clear();
            foreach (var kv in bounds)
                if (kv.Key != key) others[kv.Key] = kv.Value;

            _clouds[i] = DamageSurfaceSampler.Build(key, instances[i], pivot, others);
            // A fresh emitter set replaces the old one, so any previous emitter state for this
            // host is dropped.
            _emitters[i] = new DamageEmitterSet(key, _clouds[i]);
        }

        // Runs after the new emitters exist, so damage smoke comes only from the bus-driven
        // emitters.
        SilenceLegacyEmitters();
    }

    public void UpdateComponentState(string componentKey, float health,
                                     float fatigueIndex, float stressPeakIndex)
    {
        // Unknown component keys are ignored. Only health is stored, clamped to 0..1.
        int c = DamageHostMap.KeyIndex(componentKey);
        if (c < 0) return;
        _health[c] = Mathf.Clamp01(health);
    }

    public void SetSymptoms(in DamageSymptoms symptoms)
    {
        _symptoms = symptoms;
    }

    public void SetExhaustEmission(in ExhaustEmissionState state)
    {
        _exhaust = state;
    }

    /// <summary>
    /// Failure violence entry point. One-shot per key per session.
    /// </summary>
    public void NotifyFailure(string componentKey, FailureMode mode, float kineticEnergy_J)
    {
        // HashSet.Add returns false for a key it already holds, which makes every failure
        // one-shot.
        if (!_failed.Add(componentKey)) return;

        // The range is kept at least 1, so equal or inverted energy settings cannot divide by
        // zero. Energy at or below the floor gives 0, and energy at or above full violence gives
        // 1.
        float range = Mathf.Max(1f, energyFullViolence_J - energyFloor_J);
        float v = Mathf.Clamp01((kineticEnergy_J - energyFloor_J) / range);

        // Shock seizures use at least 0.35 violence over 1.5 s. Fatigue seizures use 0.7 of v with
        // a floor of 0.2 over 3 s, so v = 0.2 gives 0.35 and 0.2 respectively. Any other mode only
        // marks the key as failed.
        switch (mode)
        {
            case FailureMode.ShockExplosion:
                StartCoroutine(ExplosionSequence(componentKey, v));
                break;
            case FailureMode.ShockSeizure:
                StartCoroutine(SeizureSequence(componentKey, Mathf.Max(v, 0.35f), 1.5f));
                break;
            case FailureMode.FatigueSeizure:
                StartCoroutine(SeizureSequence(componentKey, Mathf.Max(v * 0.7f, 0.2f), 3f));
                break;
            case FailureMode.FatigueGradual:
                GradualFailure(componentKey);
                break;
        }
    }

    /// <summary>
    /// Clears every transient effect and surface state back to pristine.
    /// </summary>
    public void ResetAllVisuals()
    {
        // This cuts off running explosions, seizures and flashes mid-sequence. That is why flash
        // objects are destroyed by hand below.
        StopAllCoroutines();

        for (int i = 0; i < _activeFlashes.Count; i++)
            if (_activeFlashes[i] != null) Destroy(_activeFlashes[i]);
        _activeFlashes.Clear();

        // Emitters are silenced and surfaces restored, but clouds and emitter sets stay built, so
        // visuals resume without calling OnVisualsChanged.
        for (int i = 0; i < _emitters.Length; i++)
        {
            if (_emitters[i] != null) _emitters[i].SilenceAll();
            if (_surfaces[i] != null) _surfaces[i].ResetPristine();

            _overlayCurrent[i] = default;
            _overlayTarget[i] = default;
            _plumes[i].active = false;
        }

        // Health, symptoms, exhaust state, failed keys and the seam latch all return to their
        // starting values.
        for (int i = 0; i < _health.Length; i++) _health[i] = 1f;
        _symptoms = DamageSymptoms.None;
        _exhaust = default;
        _failed.Clear();
        _coolantSeamPainted = false;

        if (_bus != null) _bus.Clear();
        // The screech is stopped explicitly, because its seizure coroutine can no longer finish.
        if (_sound != null) _sound.StopScreech();
    }

    // ---- Channel assembly --------------------------------------------------

    float H(string key)
    {
        // Unknown component keys read as healthy (1).
        int i = DamageHostMap.KeyIndex(key);
        return i < 0 ? 1f : _health[i];
    }

    /// <summary>
    /// Runs once per frame before the emitters tick.
    /// </summary>
    void BuildChannels(float dt)
    {
        _intakePulsePhase += dt;
        if (_intakePulsePhase > 1000f) _intakePulsePhase -= 1000f;

        // Without engine physics the rpm is 0, so every rate gated on running stays at zero. The
        // 20 °C fallback is below every temperature threshold the builders use.
        float rpm = _engine != null && _engine.physics != null ? _engine.physics.rpm : 0f;
        bool running = rpm > 50f && !_symptoms.seized;
        float coolantTemp = _thermal ? _thermal.CoolantTemp_C : 20f;
        float headTemp = _thermal ? _thermal.HeadTemp_C : 20f;
        float exhaustTemp = _thermal ? _thermal.ExhaustTemp_C : 20f;

        // The block builder must run before the head builder, which raises the block coolant
        // target only after the block builder has written it.
        BuildBlockChannels(running, coolantTemp);
        BuildHeadChannels(running, headTemp);
        BuildIntakeChannels(running);
        BuildExhaustChannels(running, exhaustTemp);
        BuildGearboxChannels(running);
        // Plumes drive their own Plume slot, so they layer on top of the per-host symptom
        // emitters.
        ApplyPlumes();
    }

    void BuildBlockChannels(bool running, float coolantTemp)
    {
        var e = _emitters[0]; // block
        if (e == null) return;

        float hb = H("block");
        float hc = H("crankshaft");
        float hr = H("radiator");
        // Uses the worst of block, crankshaft and piston health. The bearing smoke rate climbs
        // from 0 at health 0.6 to 6 at 0.1, so a health of 0.35 gives 3.
        float hBad = Mathf.Min(hb, Mathf.Min(hc, H("pistons")));

        float bearingRate = running ? Mathf.InverseLerp(0.6f, 0.1f, hBad) * 6f : 0f;
        e.Set(DamageEmitterSet.Slot.Primary, SurfaceRegion.Side, DamageEmitterSet.Kind.Smoke,
              bearingRate, FrictionSmoke, 0.06f, 0.06f, 0.05f, Random.Range(3.5f, 6f));

        float blowByRate = running ? _symptoms.ringBlowBy * 4f : 0f;
        e.Set(DamageEmitterSet.Slot.Secondary, SurfaceRegion.Top, DamageEmitterSet.Kind.Smoke,
              blowByRate, OilSmoke, 0.1f, 0.14f, 0.05f, Random.Range(2.5f, 4.5f));

        // Boil steam reaches 5 at 125 °C; 115 °C gives 2.5. Above 95 °C, a radiator below 0.4
        // health adds up to 4 more, and radiator health 0.2 adds 2.
        float boil = Mathf.InverseLerp(105f, 125f, coolantTemp) * 5f;
        if (hr < 0.4f && coolantTemp > 95f) boil += Mathf.InverseLerp(0.4f, 0.0f, hr) * 4f;
        e.Set(DamageEmitterSet.Slot.Steam, SurfaceRegion.Top, DamageEmitterSet.Kind.Steam,
              boil, WhiteSteam, 0.25f, 0.35f, 0.03f, Random.Range(1.2f, 2.5f));

        float oilDrip = Mathf.InverseLerp(0.4f, 0.05f, hb) * 0.5f;
        float coolantDrip = Mathf.InverseLerp(0.4f, 0.05f, hr) * 0.5f;
        // When the two drip rates are equal, the drip is coloured as oil.
        bool coolant = coolantDrip > oilDrip;
        e.Set(DamageEmitterSet.Slot.Drip, SurfaceRegion.Bottom, DamageEmitterSet.Kind.Drip,
              Mathf.Max(oilDrip, coolantDrip), coolant ? CoolantLiquid : OilLiquid, 0f, 0f, 0.008f, 0.6f);

        // Block targets are rewritten every frame. Heat rises as the oil level falls from 0.3 to
        // 0.05.
        _overlayTarget[0].oil = Mathf.Clamp01((1f - hb) * 0.7f + _symptoms.ringBlowBy * 0.5f);
        _overlayTarget[0].soot = Mathf.Clamp01((1f - hb) * 0.35f);
        _overlayTarget[0].heat = Mathf.InverseLerp(0.3f, 0.05f, _symptoms.oilLevel);
        _overlayTarget[0].coolant = Mathf.Clamp01(_symptoms.headGasketLeak * 0.3f);
    }

    void BuildHeadChannels(bool running, float headTemp)
    {
        var e = _emitters[1]; // head
        if (e == null) return;

        float hh = H("head");

        // The gasket leak drives steam at the head-to-block seam, reaching 8 at full leak.
        float gasketSteam = running ? _symptoms.headGasketLeak * 8f : 0f;
        e.Set(DamageEmitterSet.Slot.Steam, SurfaceRegion.SeamToBlock, DamageEmitterSet.Kind.Steam,
              gasketSteam, WhiteSteam, 0.01f, 0.01f, 0.03f, Random.Range(1.2f, 2.5f));

        float headSmoke = running ? Mathf.InverseLerp(0.5f, 0.1f, hh) * 2.5f : 0f;
        e.Set(DamageEmitterSet.Slot.Primary, SurfaceRegion.SeamToBlock, DamageEmitterSet.Kind.Smoke,
              headSmoke, OilSmoke, 0.1f, 0.12f, 0.045f, Random.Range(2.5f, 4f));

        float headDrip = Mathf.InverseLerp(0.35f, 0.05f, hh) * 0.35f;
        e.Set(DamageEmitterSet.Slot.Drip, SurfaceRegion.Bottom, DamageEmitterSet.Kind.Drip,
              headDrip, CoolantLiquid, 0f, 0f, 0.008f, 0.6f);

        _overlayTarget[1].coolant = Mathf.Clamp01(_symptoms.headGasketLeak * 0.55f);
        _overlayTarget[1].heat = Mathf.InverseLerp(135f, 175f, headTemp);
        _overlayTarget[1].oil = Mathf.Clamp01((1f - hh) * 0.5f);

        // Raises the block coolant target that BuildBlockChannels set this frame to at least 0.4
        // times the leak.
        if (_symptoms.headGasketLeak > 0.05f)
            _overlayTarget[0].coolant = Mathf.Max(_overlayTarget[0].coolant,
                                                  _symptoms.headGasketLeak * 0.4f);

        // Once the leak passes 0.35, coolant hotspots are painted at the centre of the head's seam
        // region. The head gets the smaller, stronger spot and the block a larger, weaker one.
        if (_symptoms.headGasketLeak > 0.35f && !_coolantSeamPainted)
        {
            _coolantSeamPainted = true;
            var pivot = _evm != null ? _evm.EngineBlockRoot : null;
            if (pivot != null && _clouds[1] != null && !_clouds[1].IsEmpty)
            {
                var seamLocal = _clouds[1].RegionCentre(SurfaceRegion.SeamToBlock);
                Vector3 world = pivot.TransformPoint(seamLocal);
                if (_surfaces[1] != null)
                    _surfaces[1].AddHotspot(world, 0.09f, DamageSurfaceController.HotspotType.Coolant, 0.85f);
                if (_surfaces[0] != null)
                    _surfaces[0].AddHotspot(world, 0.11f, DamageSurfaceController.HotspotType.Coolant, 0.7f);
            }
        }
    }

    void BuildIntakeChannels(bool running)
    {
        var e = _emitters[2]; // intake
        if (e == null) return;

        float hi = H("intake");

        // Ram rises from 0 at intake health 0.6 to 1 at 0.1. The pulse swings between 0.2 and 1.0,
        // so peak wisp rate is ram times 3.
        float ram = Mathf.InverseLerp(0.6f, 0.1f, hi);
        float pulse = 0.6f + 0.4f * Mathf.Sin(_intakePulsePhase * 7f);
        float intakeWisp = running ? ram * 3f * pulse : 0f;
        e.Set(DamageEmitterSet.Slot.Primary, SurfaceRegion.SeamToHead, DamageEmitterSet.Kind.Smoke,
              intakeWisp, IntakeWisp, 0.2f, 0.08f, 0.035f, Random.Range(1.5f, 3f));

        // A fixed burst rate of 6 fires only while the misfire puff exceeds 0.3 and intake health
        // is below 0.5.
        bool closing = _exhaust.misfirePuff > 0.3f && hi < 0.5f; // back-fire style puff
        float burstRate = closing ? 6f : 0f;
        e.Set(DamageEmitterSet.Slot.Secondary, SurfaceRegion.Side,
              DamageEmitterSet.Kind.Smoke, burstRate, FailureSmoke,
              0.6f, 0.2f, 0.05f, Random.Range(1f, 2f));

        _overlayTarget[2].soot = Mathf.Clamp01((1f - hi) * 0.4f);
    }

    void BuildExhaustChannels(bool running, float exhaustTemp)
    {
        var e = _emitters[3]; // exhaust
        if (e == null) return;

        float he = H("exhaust");

        var tail = TailpipeColour();
        // The rate scales with leak fraction and flow. A leak of 0.5 at 30 L/s gives 0.5 × (6 + 14
        // × 0.5) = 6.5.
        float tailRate = running ? _exhaust.leakFraction * (6f + 14f * FlowNorm()) : 0f;
        e.Set(DamageEmitterSet.Slot.Primary, SurfaceRegion.SeamToHead, DamageEmitterSet.Kind.Smoke,
              tailRate, tail, 0.9f, 0.15f, 0.04f, Random.Range(1.5f, 3f));

        // The soot target is simply the exhaust damage, 1 minus health.
        _overlayTarget[3].soot = Mathf.Clamp01(1f - he);
        // This builder only raises the heat target and never lowers it. The target climbs from 0
        // at 750 °C to 1 at 950 °C.
        if (exhaustTemp > 750f)
            _overlayTarget[3].heat = Mathf.Max(_overlayTarget[3].heat,
                Mathf.InverseLerp(750f, 950f, exhaustTemp));
    }

    void BuildGearboxChannels(bool running)
    {
        var e = _emitters[4]; // gearbox
        if (e == null) return;

        float hb = H("gearbox");
        float hcl = H("clutch");

        // Slip smoke comes from clutch overheat, plus up to 3 more as clutch health falls from 0.5
        // to 0.1; health 0.3 adds 1.5.
        float slip = _symptoms.clutchOverheat * 6f;
        if (hcl < 0.5f) slip += Mathf.InverseLerp(0.5f, 0.1f, hcl) * 3f;
        e.Set(DamageEmitterSet.Slot.Primary, SurfaceRegion.Side,
              DamageEmitterSet.Kind.Smoke, running ? slip : 0f, FrictionSmoke,
              0.15f, 0.16f, 0.05f, Random.Range(2f, 4f));

        float drip = Mathf.InverseLerp(0.5f, 0.05f, hb) * 0.6f;
        e.Set(DamageEmitterSet.Slot.Drip, SurfaceRegion.Bottom, DamageEmitterSet.Kind.Drip,
              drip, OilLiquid, 0f, 0f, 0.008f, 0.6f);

        // Gearbox oil tracks gearbox damage, and soot mixes clutch damage with overheat.
        _overlayTarget[4].oil = Mathf.Clamp01(1f - hb);
        _overlayTarget[4].soot = Mathf.Clamp01((1f - hcl) * 0.6f + _symptoms.clutchOverheat * 0.4f);
    }

    // ---- Tailpipe ----------------------------------------------------------

    float FlowNorm()
    {
        // Normalised exhaust flow, clamped to 0..1; 30 L/s gives 0.5.
        return Mathf.Clamp01(_exhaust.flow_Lps / 60f);
    }

    /// <summary>Renderer-level colour for the live tailpipe emitter (soot mix, scaled alpha).</summary>
    public Color TailpipeColour()
    {
        // Starts as a near-transparent off-white and mixes in each exhaust term in a fixed order.
        // Coolant steam comes last, so it can whiten sooty output.
        var c = new Color(0.95f, 0.93f, 0.9f, 0.03f);

        if (_exhaust.condensationSteam > 0.01f)
            c = Color.Lerp(c, new Color(1f, 1f, 1f, 0.35f), _exhaust.condensationSteam);
        if (_exhaust.unburntFuel > 0.01f)
            c = Color.Lerp(c, new Color(0.6f, 0.6f, 0.6f, 0.25f), Mathf.Clamp01(_exhaust.unburntFuel));
        if (_exhaust.oilVapour > 0.01f)
            c = Color.Lerp(c, new Color(0.55f, 0.6f, 0.7f, 0.35f), Mathf.Clamp01(_exhaust.oilVapour));
        if (_exhaust.soot > 0.01f)
        {
            // Colour darkens with the square root of soot, but alpha follows it linearly. At soot
            // 0.25 the colour is half-way to near-black, and alpha is 0.03 + 0.67 × 0.25 = 0.1975
            // before scaling.
            float s = Mathf.Clamp01(_exhaust.soot);
            float dark = Mathf.Sqrt(s);
            c.r = Mathf.Lerp(c.r, 0.06f, dark);
            c.g = Mathf.Lerp(c.g, 0.055f, dark);
            c.b = Mathf.Lerp(c.b, 0.05f, dark);
            c.a = Mathf.Lerp(c.a, SootAlphaCeiling, s);
        }
        if (_exhaust.coolantSteam > 0.01f)
            c = Color.Lerp(c, new Color(1f, 1f, 1f, 0.5f), Mathf.Clamp01(_exhaust.coolantSteam));

        // The clean base alpha of 0.03 ends up at 0.021.
        c.a *= TailpipeAlphaScale;
        return c;
    }

    /// <summary>True when the tailpipe output reads as steam rather than smoke.</summary>
    public bool TailpipeIsSteam()
    {
        // Strong coolant steam always counts as steam. Condensation counts only when soot and oil
        // vapour are both low.
        return _exhaust.coolantSteam > 0.25f
            || (_exhaust.condensationSteam > 0.3f && _exhaust.soot < 0.1f && _exhaust.oilVapour < 0.1f);
    }

    /// <summary>
    /// For an explosion at full violence, the rate falls from 14 to 1.5 over 40 s, so it is 7.75 at
    /// 20 s.
    /// </summary>
    void ApplyPlumes()
    {
        for (int k = 0; k < _plumes.Length; k++)
        {
            if (!_plumes[k].active) continue;
            var e = _emitters[_plumes[k].host];
            // The plume is dropped when its host's emitter set is gone.
            if (e == null) { _plumes[k].active = false; continue; }

            float fade = Mathf.Clamp01((Time.time - _plumes[k].startTime) / _plumes[k].duration);
            float rate = Mathf.Lerp(_plumes[k].startRate, _plumes[k].endRate, fade);
            e.Set(DamageEmitterSet.Slot.Plume, SurfaceRegion.Side, DamageEmitterSet.Kind.Smoke,
                  rate, _plumes[k].color, 0.08f, 0.08f, 0.06f, Random.Range(4.5f, 7f));

            // A plume ends only once it has faded fully to a near-zero end rate. Otherwise it
            // keeps emitting at its end rate.
            if (fade >= 1f && _plumes[k].endRate <= 0.01f)
            {
                e.Silence(DamageEmitterSet.Slot.Plume);
                _plumes[k].active = false;
            }
        }
    }

    /// <summary>
    /// Current channels move towards their targets at 0.15 per second, so 0 to 0.6 takes 4 s.
    /// Taking the max with the current value keeps channels from ever fading back down.
    /// </summary>
    void ApplyOverlays(float dt)
    {
        const float Ease = 0.15f;
        for (int i = 0; i < _surfaces.Length; i++)
        {
            var s = _surfaces[i];
            if (s == null) continue;

            _overlayCurrent[i].soot = Mathf.MoveTowards(_overlayCurrent[i].soot, Mathf.Max(_overlayCurrent[i].soot, _overlayTarget[i].soot), Ease * dt);
            _overlayCurrent[i].oil = Mathf.MoveTowards(_overlayCurrent[i].oil, Mathf.Max(_overlayCurrent[i].oil, _overlayTarget[i].oil), Ease * dt);
            _overlayCurrent[i].scorch = Mathf.MoveTowards(_overlayCurrent[i].scorch, Mathf.Max(_overlayCurrent[i].scorch, _overlayTarget[i].scorch), Ease * dt);
            _overlayCurrent[i].coolant = Mathf.MoveTowards(_overlayCurrent[i].coolant, Mathf.Max(_overlayCurrent[i].coolant, _overlayTarget[i].coolant), Ease * dt);
            _overlayCurrent[i].heat = Mathf.MoveTowards(_overlayCurrent[i].heat, Mathf.Max(_overlayCurrent[i].heat, _overlayTarget[i].heat), Ease * dt);

            // The global strength is applied only here, after easing.
            float k = Mathf.Max(0f, overlayStrength);
            s.SetChannels(_overlayCurrent[i].soot * k, _overlayCurrent[i].oil * k,
                          _overlayCurrent[i].scorch * k, _overlayCurrent[i].coolant * k,
                          _overlayCurrent[i].heat * k);
        }
    }

    // ---- Violence ----------------------------------------------------------

    Vector3 HotspotWorld(string componentKey, out int hostIndex)
    {
        // Maps a component key to its host slot and picks a point on that host's cloud. When the
        // host, cloud or pivot is unavailable, it falls back to this manager's position.
        hostIndex = DamageHostMap.HostIndex(componentKey);
        var pivot = _evm ? _evm.EngineBlockRoot : transform;
        if (hostIndex < 0 || _clouds[hostIndex] == null || _clouds[hostIndex].IsEmpty || pivot == null)
            return transform.position;
        return pivot.TransformPoint(_clouds[hostIndex].PickHotspot(componentKey));
    }

    /// <summary>
    /// At v = 0.5 this gives flash intensity 6, a mount jolt of 70 and 0.01, a pipe jolt of 1,
    /// camera trauma 0.75, 80 smoke particles, 40 sparks and 9 chips.
    /// </summary>
    IEnumerator ExplosionSequence(string key, float v)
    {
        int host;
        Vector3 pos = HotspotWorld(key, out host);
        // Radiator and head failures read as steam rather than smoke, sparks and chips.
        bool steamy = key == "radiator" || key == "head";

        if (_sound != null) _sound.PlayBang(v);
        StartCoroutine(FlashLight(pos, 3f + 6f * v));

        if (_mountDriver) _mountDriver.ApplyJolt(140f * v, 0.02f * v);
        JoltPipes(2f * v);
        if (_cameraShake) _cameraShake.AddTrauma(0.5f + 0.5f * v);

        // Burst frame.
        if (_bus != null)
        {
            // Bursts point away from this manager. When the hotspot falls back onto it, the
            // direction becomes straight up.
            var outward = (pos - transform.position).normalized;
            if (outward.sqrMagnitude < 0.0001f) outward = Vector3.up;

            int smokeCount = Mathf.RoundToInt(Mathf.Lerp(40f, 120f, v));
            _bus.EmitBurst(DamageParticleBus.Bus.SmokeDamage, smokeCount, pos, outward,
                           0.8f, 1.5f, steamy ? WhiteSteam : FailureSmoke,
                           0.05f, 0.12f, 2.5f, 5f, 0.8f);

            if (steamy)
            {
                _bus.EmitBurst(DamageParticleBus.Bus.Steam, 30, pos, Vector3.up,
                               1.2f, 2.5f, WhiteSteam, 0.04f, 0.1f, 1.5f, 3f, 0.7f);
            }
            else
            {
                int sparks = Mathf.RoundToInt(Mathf.Lerp(20f, 60f, v));
                _bus.EmitBurst(DamageParticleBus.Bus.Spark, sparks, pos, outward,
                               2f, 5f, Color.white, 0.006f, 0.015f, 0.3f, 0.9f, 0.9f);

                int chips = Mathf.RoundToInt(Mathf.Lerp(6f, 12f, v));
                _bus.EmitBurst(DamageParticleBus.Bus.Chip, chips, pos, outward,
                               1.5f, 4f, ChipGrey, 0.01f, 0.02f, 0.8f, 1.5f, 0.7f);

                _bus.EmitBurst(DamageParticleBus.Bus.Steam, 20, pos, outward,
                               0.6f, 1.4f, new Color(0.35f, 0.3f, 0.22f, 0.5f),
                               0.03f, 0.08f, 1.5f, 3f, 0.9f);
            }
        }

        // Damage-map scar + hotspot + hand-off plume.
        if (host >= 0 && _surfaces[host] != null)
        {
            // The scar radius grows from 0.06 to 0.12 with violence. Scorch is raised to at least
            // 0.5 + 0.5v and never lowered here.
            float r = Mathf.Lerp(0.06f, 0.12f, v);
            _surfaces[host].AddHotspot(pos, r,
                steamy ? DamageSurfaceController.HotspotType.Coolant : DamageSurfaceController.HotspotType.Scorch,
                0.6f + 0.4f * v);
            _overlayTarget[host].scorch = Mathf.Max(_overlayTarget[host].scorch, 0.5f + 0.5f * v);
        }

        if (host >= 0)
        {
            // The starting rate runs from 5.6 at v = 0 to 14 at v = 1, then hands off to
            // ApplyPlumes.
            _plumes[host] = new Plume
            {
                host = host,
                startRate = 14f * (0.4f + 0.6f * v),
                endRate = 1.5f,
                startTime = Time.time,
                duration = 40f,
                color = steamy ? WhiteSteam : FailureSmoke,
                active = true,
            };
        }

        // Knock lands after the flash has bloomed.
        yield return new WaitForSeconds(0.3f);
        // The clatter is skipped if a reset stops the coroutine during the wait.
        if (_sound != null) _sound.PlayClatter(v);
    }

    /// <summary>
    /// A point light placed 0.1 above the hotspot, fading linearly to zero over 0.15 s. It is
    /// registered so a reset can destroy it mid-fade.
    /// </summary>
    IEnumerator FlashLight(Vector3 position, float intensity)
    {
        var go = new GameObject("DamageFlash");
        go.transform.position = position + Vector3.up * 0.1f;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.6f, 0.25f);
        light.range = 2.5f;
        light.intensity = intensity;
        _activeFlashes.Add(go);

        float t0 = Time.time;
        const float T = 0.15f;
        while (Time.time - t0 < T)
        {
            light.intensity = intensity * (1f - (Time.time - t0) / T);
            yield return null;
        }

        // Removed from tracking before it is destroyed, so the list holds only live flashes.
        _activeFlashes.Remove(go);
        Destroy(go);
    }

    /// <summary>
    /// At v = 0.35 the smoke ramps to 10 × (0.3 + 0.7 × 0.35) = 5.45 by the end of the seizure, and
    /// the following plume starts at 12 × 0.545 = 6.54.
    /// </summary>
    IEnumerator SeizureSequence(string key, float v, float duration)
    {
        int host;
        Vector3 pos = HotspotWorld(key, out host);

        if (_sound != null) _sound.StartScreech(v, duration);

        // The seizing piece smokes visibly, ramping to its ceiling.
        float t0 = Time.time;
        while (Time.time - t0 < duration)
        {
            // The ramp runs linearly from 0 to 1 over the seizure duration, and the rate is set
            // again every frame.
            float rampV = (Time.time - t0) / duration;
            if (host >= 0 && _emitters[host] != null)
            {
                _emitters[host].Set(DamageEmitterSet.Slot.Plume, SurfaceRegion.Side,
                    DamageEmitterSet.Kind.Smoke, rampV * 10f * (0.3f + 0.7f * v),
                    FrictionSmoke, 0.1f, 0.1f, 0.05f, Random.Range(3.5f, 5.5f));
            }
            yield return null;
        }

        // Contact thud once the seizure completes.
        if (_sound != null) _sound.PlayClunk(Mathf.Max(0.4f, v));
        // The impact effects are lighter than an explosion: a fixed 0.008 displacement and 0.35
        // trauma.
        if (_mountDriver) _mountDriver.ApplyJolt(60f * v, 0.008f);
        JoltPipes(0.8f * v);
        if (_cameraShake) _cameraShake.AddTrauma(0.35f);

        if (_bus != null)
        {
            _bus.EmitBurst(DamageParticleBus.Bus.Spark, 8, pos, Vector3.up,
                           1.5f, 3f, Color.white, 0.006f, 0.012f, 0.3f, 0.7f, 1f);
        }

        if (host >= 0 && _surfaces[host] != null)
        {
            _surfaces[host].AddHotspot(pos, 0.07f, DamageSurfaceController.HotspotType.Heat, 0.5f + 0.5f * v);
            // Heat and soot targets are raised to at least 0.7 and 0.4.
            _overlayTarget[host].heat = Mathf.Max(_overlayTarget[host].heat, 0.7f);
            _overlayTarget[host].soot = Mathf.Max(_overlayTarget[host].soot, 0.4f);
        }

        if (host >= 0)
        {
            _plumes[host] = new Plume
            {
                host = host,
                startRate = 12f * (0.3f + 0.7f * v),
                endRate = 1f,
                startTime = Time.time,
                duration = 30f,
                color = FrictionSmoke,
                active = true,
            };
        }
    }

    /// <summary>
    /// Runs immediately, with no coroutine. It plays a soft clunk, adds an oil hotspot, raises the
    /// oil and soot targets by 0.2 each up to 1, and starts a 20 s oil-smoke plume.
    /// </summary>
    void GradualFailure(string key)
    {
        int host;
        Vector3 pos = HotspotWorld(key, out host);

        // No burst for gradual failures — a soft clunk and a slow plume.
        if (_sound != null) _sound.PlayClunk(0.3f);

        // An unknown host still plays the clunk but gets no surface effects.
        if (host < 0) return;
        if (_surfaces[host] != null)
            _surfaces[host].AddHotspot(pos, 0.05f, DamageSurfaceController.HotspotType.Oil, 0.5f);
        _overlayTarget[host].oil = Mathf.Min(1f, _overlayTarget[host].oil + 0.2f);
        _overlayTarget[host].soot = Mathf.Min(1f, _overlayTarget[host].soot + 0.2f);

        _plumes[host] = new Plume
        {
            host = host,
            startRate = 3.5f,
            endRate = 0.8f,
            startTime = Time.time,
            duration = 20f,
            color = OilSmoke,
            active = true,
        };
    }

    /// <summary>
    /// Every pipe the visual manager exposes receives the same impulse, and null entries are
    /// skipped.
    /// </summary>
    void JoltPipes(float impulse_mPerSec)
    {
        var pipes = _evm != null ? _evm.Pipes : null;
        if (pipes == null) return;
        for (int i = 0; i < pipes.Count; i++)
            if (pipes[i] != null) pipes[i].ApplyJolt(impulse_mPerSec);
    }

    /// <summary>
    /// Stops the DamageSmoke child systems on the block, head and gearbox.
    /// </summary>
    void SilenceLegacyEmitters()
    {
        if (_evm == null) return;
        SilenceChild(_evm.GetBlockInstance(), "DamageSmoke");
        SilenceChild(_evm.GetHeadInstance(), "DamageSmoke");
        SilenceChild(_evm.GetGearboxInstance(), "DamageSmoke");
    }

    /// <summary>
    /// The over-time rate is zeroed as well as stopped and cleared, so the system stays quiet even
    /// if something plays it again.
    /// </summary>
    static void SilenceChild(GameObject host, string childName)
    {
        if (host == null) return;
        var t = host.transform.Find(childName);
        if (t == null) return;
        var ps = t.GetComponent<ParticleSystem>();
        if (ps == null) return;
        var em = ps.emission;
        em.rateOverTime = 0f;
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    /// <summary>
    /// Draws every other point of each of the 8 regions in its region colour. A host with an outlet
    /// also gets a magenta sphere and a 0.1 ray along the outlet direction.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        if (!drawDebugPointClouds || _evm == null) return;
        var pivot = _evm.EngineBlockRoot;
        if (pivot == null) return;

        for (int h = 0; h < _clouds.Length; h++)
        {
            var cloud = _clouds[h];
            if (cloud == null || cloud.IsEmpty) continue;

            for (int r = 0; r < 8; r++)
            {
                Gizmos.color = RegionColour((SurfaceRegion)r);
                int start = cloud.regionStart[r], count = cloud.regionCount[r];
                for (int i = start; i < start + count; i += 2) // every other point: keep it readable
                    Gizmos.DrawSphere(pivot.TransformPoint(cloud.positions[i]), 0.004f);
            }

            if (cloud.hasOutlet)
            {
                Gizmos.color = Color.magenta;
                Vector3 o = pivot.TransformPoint(cloud.outletPos);
                Gizmos.DrawSphere(o, 0.012f);
                Gizmos.DrawRay(o, pivot.TransformDirection(cloud.outletDir) * 0.1f);
            }
        }
    }

    /// <summary>
    /// Any region not listed, such as Side, is drawn in grey.
    /// </summary>
    static Color RegionColour(SurfaceRegion r)
    {
        switch (r)
        {
            case SurfaceRegion.Top: return Color.cyan;
            case SurfaceRegion.Bottom: return Color.yellow;
            case SurfaceRegion.SeamToBlock: return Color.red;
            case SurfaceRegion.SeamToHead: return new Color(1f, 0.5f, 0f);
            case SurfaceRegion.SeamToIntake: return Color.green;
            case SurfaceRegion.SeamToExhaust: return Color.blue;
            case SurfaceRegion.SeamToGearbox: return Color.magenta;
            default: return new Color(0.4f, 0.4f, 0.4f);
        }
    }
}
