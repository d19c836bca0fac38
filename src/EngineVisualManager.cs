using System.Collections.Generic;
using UnityEngine;

public class EngineVisualManager : MonoBehaviour
{
    [Header("References")]
    public EngineManager engineManager;
    public ThermalManager thermalManager;
    public SpinningPartDriver spinningPartDriver;
    public ExhaustSmokeController exhaustSmokeController;
    public DamageVisualManager damageVisualManager;

    // ── Tracking ──────────────────────────────────────────────────────────────
    private EngineBase     _lastBase;
    private CylinderHead   _lastHead;
    private IntakeManifold _lastIntake;
    private ExhaustHeader  _lastExhaust;
    private Gearbox        _lastGearbox;
    private EngineMounts   _lastMounts;
    private ForcedInduction _lastForcedInduction;
    
    // Instances
    private Transform _blockPivot;
    private GameObject _blockInstance;
    private GameObject _headInstance;
    private GameObject _intakeInstance;
    private GameObject _exhaustInstance;
    private GameObject _gearboxInstance;
    private GameObject _mountInstance;
    private GameObject _standInstance;
    // Circuit pipes, spawned from the block's coolant list and the forced
    // induction's boost list.
    private readonly List<GameObject> _pipeInstances = new List<GameObject>();
    private readonly List<FlexiblePipe> _pipes = new List<FlexiblePipe>();
    // Crank spinners lifted to the block pivot, with the instance each came from
    // so a surgical swap can retire just its own spinners.
    private readonly List<(Transform spinner, GameObject source)> _liftedSpinners
        = new List<(Transform, GameObject)>();
    /// <summary>
    /// Shared static scratch lists, reused to avoid per-call allocation. They hold data only for
    /// the duration of one call, so nothing may keep a reference to them across calls.
    /// </summary>
    private static readonly List<FlexiblePipe> _scratchPipes = new List<FlexiblePipe>();
    private static readonly List<SpinningPart> _scratchSpinners = new List<SpinningPart>();
    private static readonly List<Transform> _scratchSpinMeshes = new List<Transform>();
    private static readonly List<Vector3> _scratchSpinScales = new List<Vector3>();

    /// <summary>Live pipes, for diagnostics and documentation.</summary>
    public IReadOnlyList<FlexiblePipe> Pipes => _pipes;
    public Transform EngineBlockRoot { get; private set; }

    public event System.Action OnEngineReset;
    /// <summary>
    /// Fires after any respawn or surgical swap, once the new transforms are
    /// alive. Subscribers that walk the hierarchy re-resolve their anchors here.
    /// </summary>
    public event System.Action OnVisualsChanged;

    private void Start()
    {
        if (spinningPartDriver == null)
            spinningPartDriver = FindFirstObjectByType<SpinningPartDriver>();
        if (exhaustSmokeController == null)
            exhaustSmokeController = FindFirstObjectByType<ExhaustSmokeController>();
        if (damageVisualManager == null)
            damageVisualManager = FindFirstObjectByType<DamageVisualManager>();

        engineManager.OnComponentsChanged += HandleComponentsChanged;
        CacheCurrentComponents();
        SpawnAll();
    }

    private void OnDestroy()
    {
        if (engineManager != null)
            engineManager.OnComponentsChanged -= HandleComponentsChanged;
    }

    /// <summary>
    /// Fires on every component change. A new engine block respawns everything;
    /// any other change swaps only the slots that changed.
    /// </summary>
    private void HandleComponentsChanged()
    {
        // Compared by reference, so reassigning the same asset does not count as a block change.
        if (engineManager.engineBase != _lastBase)
        {
            // Intended block swap — the one case a respawn is correct.
            DestroyAll();
            CacheCurrentComponents();
            SpawnAll();
            OnEngineReset?.Invoke();
            return;
        }

        // The swap compares against the cached _last* values, so the cache must refresh only after
        // it. Refreshing first would make every slot look unchanged.
        SurgicalSwap();
        CacheCurrentComponents();
    }

    private void SpawnAll()
    {
        EngineBlockRoot = EnsureBlockPivot();
        var blockParent = EngineBlockRoot;

        // Part slots are parented under the pivot so they move with the engine. The stand and
        // mounts below go under this transform instead, so they stay put while the pivot moves.
        _blockInstance = Spawn(engineManager.engineBase?.visualPrefab, blockParent, "Block");
        _headInstance = Spawn(engineManager.cylinderHead?.visualPrefab, blockParent, "Head");
        _intakeInstance = Spawn(engineManager.intakeManifold?.visualPrefab, blockParent, "Intake");
        _exhaustInstance = Spawn(engineManager.exhaustHeader?.visualPrefab, blockParent, "Exhaust");
        _gearboxInstance = Spawn(engineManager.gearbox?.visualPrefab, blockParent, "Gearbox");

        // ── DAMAGE SETUP ──────────────────────────────────────────────────
        PrepareDamageSurfaces();
        // ────────────────────────────────────────────────────────────────────
        
        AttachExhaustGlow(_exhaustInstance);

        // Spawn Stand (FIXED - does not move with engine)
        // Use engineBase.engineStandPrefab, since this is part of the Engine Block
        if (engineManager.engineBase?.engineStandPrefab != null)
        {
            _standInstance = Spawn(engineManager.engineBase.engineStandPrefab, transform, "Stand");
        }

        // Spawn Mounts (FIXED - Handles tethering)
        _mountInstance = Spawn(engineManager.engineMounts?.visualPrefab, transform, "Mount");
        AssignVisualManagerToMounts(_mountInstance);

        // Pipes are spawned after the mounts and stand, so every candidate anchor exists by the
        // time they bind in NotifyVisualsChanged.
        SpawnPipes();

        // Structural anchor-name contract: the mount stretch visuals are
        // authored against these child names.
        ValidateNamedChildren();

        // ── SPINNER LIFT ──────────────────────────────────────────────────
        LiftSpinnersToPivot(_blockInstance);
        LiftSpinnersToPivot(_headInstance);
        LiftSpinnersToPivot(_intakeInstance);
        LiftSpinnersToPivot(_exhaustInstance);
        LiftSpinnersToPivot(_gearboxInstance);

        spinningPartDriver?.RebuildSpinnerList(EngineBlockRoot);
        exhaustSmokeController?.OnExhaustRespawned(_exhaustInstance);
        
        // The damage and visuals-changed notifications run last, once the hierarchy has reached
        // its final shape.
        damageVisualManager?.OnVisualsChanged();
        NotifyVisualsChanged();

        LogStartupReport();
    }

    /// <summary>
    /// In-place replacement of only the slots whose component actually changed.
    /// A head or intake swap keeps the block and its pivot alive: no pivot
    /// respawn and no per-part respawn of untouched slots.
    ///
    /// Callers that need a fully fresh engine (block swap) keep using
    /// DestroyAll + SpawnAll via HandleComponentsChanged.
    /// </summary>
    private void SurgicalSwap()
    {
        // Falls back to this transform when no pivot exists, so a swapped part still gets a
        // parent.
        var blockParent = EngineBlockRoot != null ? EngineBlockRoot : transform;

        if (engineManager.cylinderHead != _lastHead)
            SwapSlot(ref _headInstance, engineManager.cylinderHead?.visualPrefab, blockParent, "Head", null);

        if (engineManager.intakeManifold != _lastIntake)
            SwapSlot(ref _intakeInstance, engineManager.intakeManifold?.visualPrefab, blockParent, "Intake", null);

        if (engineManager.exhaustHeader != _lastExhaust)
            SwapSlot(ref _exhaustInstance, engineManager.exhaustHeader?.visualPrefab, blockParent, "Exhaust", go =>
            {
                // Order matters: damage tracking and smoke pick up the new exhaust before glow
                // adds its component to it.
                damageVisualManager?.PrepareSurface(go, "exhaust");
                exhaustSmokeController?.OnExhaustRespawned(go);
                AttachExhaustGlow(go);
            });

        if (engineManager.gearbox != _lastGearbox)
            SwapSlot(ref _gearboxInstance, engineManager.gearbox?.visualPrefab, blockParent, "Gearbox", null);

        if (engineManager.engineMounts != _lastMounts)
            SwapSlot(ref _mountInstance, engineManager.engineMounts?.visualPrefab, transform, "Mount", go =>
                AssignVisualManagerToMounts(go));

        // Pipe anchors and the boost side depend on the part set, so any of
        // these changing means the pipeworks are stale.
        if (engineManager.cylinderHead != _lastHead ||
            engineManager.intakeManifold != _lastIntake ||
            engineManager.exhaustHeader != _lastExhaust ||
            engineManager.gearbox != _lastGearbox ||
            engineManager.forcedInduction != _lastForcedInduction)
            SpawnPipes();

        // Lift whatever is live.
        LiftSpinnersToPivot(_blockInstance);
        LiftSpinnersToPivot(_headInstance);
        LiftSpinnersToPivot(_intakeInstance);
        LiftSpinnersToPivot(_exhaustInstance);
        LiftSpinnersToPivot(_gearboxInstance);
        spinningPartDriver?.RebuildSpinnerList(EngineBlockRoot);

        damageVisualManager?.OnVisualsChanged();
        NotifyVisualsChanged();
    }

    private void SpawnPipes()
    {
        // Always rebuilds pipes from scratch. Retiring first keeps _pipes from holding duplicates
        // or destroyed pipes.
        DestroyPipes();
        AddPipes(engineManager.engineBase?.coolantPipePrefabs, "CoolantPipe");
        AddPipes(engineManager.forcedInduction?.boostPipePrefabs, "BoostPipe");
    }

    private void AddPipes(List<GameObject> prefabs, string label)
    {
        if (prefabs == null) return;
        for (int i = 0; i < prefabs.Count; i++)
        {
            if (prefabs[i] == null) continue;
            // The index in the label is the prefab list index, so null prefabs leave gaps in the
            // numbering, e.g. CoolantPipe[0], CoolantPipe[2].
            var inst = Spawn(prefabs[i], transform, $"{label}[{i}]");
            if (inst == null) continue;
            _pipeInstances.Add(inst);
            // The list overload refills _scratchPipes with this instance's pipes, inactive ones
            // included, so the warning below reflects this prefab alone.
            inst.GetComponentsInChildren(true, _scratchPipes);
            _pipes.AddRange(_scratchPipes);
            if (_scratchPipes.Count == 0)
                Debug.LogWarning($"[EngineVisualManager] {label} prefab '{prefabs[i].name}' " +
                                 $"has no FlexiblePipe component — it will not follow the engine.", inst);
        }
    }

    private void DestroyPipes()
    {
        for (int i = 0; i < _pipeInstances.Count; i++)
            Retire(_pipeInstances[i]);
        _pipeInstances.Clear();
        _pipes.Clear();
    }

    /// <summary>
    /// Called once per completed visual rebuild. Centralises the work every
    /// rebuild path needs.
    /// </summary>
    private void NotifyVisualsChanged()
    {
        // Keep the block pivot at the manager's origin.
        if (EngineBlockRoot != null && EngineBlockRoot != transform)
            EngineBlockRoot.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            
        // Keep the WIP draft riding the block across every rebuild.
        if (EngineBlockRoot != null) WipDraft.SetAssembly(EngineBlockRoot);
        
        // Pipes rebind only after the pivot pose is reset and every instance is live, because
        // their socket lookups walk the current hierarchy.
        for (int i = 0; i < _pipes.Count; i++)
            if (_pipes[i] != null) _pipes[i].Rebind();
            
        OnVisualsChanged?.Invoke();
    }

    // ── SPINNER LIFT ─────────────────────────────────────────────────────────

    /// <summary>
    /// Reparents every SpinningPart found under sourceInstance up to the block
    /// pivot, so the whole engine rotates as one. The reparent keeps the
    /// spinner's world pose; its scale is then reset to one, and each direct
    /// child mesh takes its captured world scale as its local scale.
    /// </summary>
    private void LiftSpinnersToPivot(GameObject sourceInstance)
    {
        if (sourceInstance == null) return;

        var pivot = EnsureBlockPivot();
        sourceInstance.GetComponentsInChildren(true, _scratchSpinners);

        for (int i = 0; i < _scratchSpinners.Count; i++)
        {
            var spinner = _scratchSpinners[i].transform;
            // Skipping spinners already under the pivot makes repeated lifts idempotent and keeps
            // _liftedSpinners free of duplicate entries.
            if (spinner.parent == pivot) continue;

            // Capture each child mesh's world scale before the reparent.
            _scratchSpinMeshes.Clear();
            _scratchSpinScales.Clear();
            // Only direct children are captured. Deeper descendants keep their local scale
            // relative to these meshes.
            foreach (Transform mesh in spinner)
            {
                _scratchSpinMeshes.Add(mesh);
                _scratchSpinScales.Add(mesh.lossyScale);
            }

            // worldPositionStays keeps the world pose. Captured lossyScale equals the new world
            // scale only while the pivot chain has unit scale. Example: a spinner at scale 2 with
            // a child at 0.5 gives a captured 1, which is then set as the child's local scale
            // under a spinner of 1.
            spinner.SetParent(pivot, true);

            // Reset the spinner's scale and hand each child mesh its captured scale.
            spinner.localScale = Vector3.one;
            for (int m = 0; m < _scratchSpinMeshes.Count; m++)
                _scratchSpinMeshes[m].localScale = _scratchSpinScales[m];

            // The source instance is recorded so Retire can find this spinner after it has left
            // that instance's hierarchy.
            _liftedSpinners.Add((spinner, sourceInstance));
        }
        _scratchSpinners.Clear();
    }

    // ── PART SLOT HELPERS ─────────────────────────────────────────────────────

    private void SwapSlot(ref GameObject instance, GameObject prefab, Transform parent,
                          string label, System.Action<GameObject> onSpawned)
    {
        Retire(instance);
        instance = Spawn(prefab, parent, label);
        onSpawned?.Invoke(instance);
    }

    /// <summary>
    /// Destroys a slot's instance along with the spinners lifted out of it. A
    /// lifted spinner is no longer a child of the instance, so destroying the
    /// instance alone would strand it under the pivot spinning an empty limb.
    /// </summary>
    private void Retire(GameObject instance)
    {
        if (instance == null) return;
        // The loop walks backwards so RemoveAt does not shift entries that are still to be
        // visited.
        for (int i = _liftedSpinners.Count - 1; i >= 0; i--)
        {
            if (_liftedSpinners[i].source != instance) continue;
            var spinner = _liftedSpinners[i].spinner;
            _liftedSpinners.RemoveAt(i);
            if (spinner != null)
            {
                // Destroy is deferred to the end of the frame, so the spinner is deactivated first
                // to hide it at once. This matters because the same frame rebuilds the spinner
                // list and notifies listeners.
                spinner.gameObject.SetActive(false);
                Destroy(spinner.gameObject);
            }
        }
        instance.SetActive(false);
        Destroy(instance);
    }

    /// <summary>
    /// The pivot outlives DestroyAll, which only clears EngineBlockRoot, so a block respawn reuses
    /// the same pivot object.
    /// </summary>
    private Transform EnsureBlockPivot()
    {
        if (_blockPivot == null)
        {
            _blockPivot = new GameObject("BlockPivot").transform;
            _blockPivot.SetParent(transform, false);
        }
        return _blockPivot;
    }

    private GameObject Spawn(GameObject prefab, Transform parent, string label)
    {
        if (prefab == null)
        {
            Debug.LogWarning($"[EngineVisualManager] No visualPrefab for {label}");
            return null;
        }

        // worldPositionStays is false, so the prefab's authored local pose applies relative to its
        // parent.
        var inst = Instantiate(prefab, parent, false);
        Debug.Log($"[EngineVisualManager] Spawned {label}: {prefab.name}");
        WipDraft.ApplyToPart(inst, label);
        return inst;
    }

    private void DestroyAll()
    {
        DestroyPipes();
        Retire(_blockInstance);
        Retire(_headInstance);
        Retire(_intakeInstance);
        Retire(_exhaustInstance);
        Retire(_gearboxInstance);
        Retire(_mountInstance);
        // References are cleared explicitly, since destroyed objects still compare non-null until
        // the deferred destroy completes.
        Retire(_standInstance); _blockInstance = _headInstance = _intakeInstance = _exhaustInstance = _gearboxInstance = _mountInstance = _standInstance = null;
        EngineBlockRoot = null;
    }

    private void CacheCurrentComponents()
    {
        _lastBase = engineManager.engineBase;
        _lastHead = engineManager.cylinderHead;
        _lastIntake = engineManager.intakeManifold;
        _lastExhaust = engineManager.exhaustHeader;
        _lastGearbox = engineManager.gearbox;
        _lastMounts = engineManager.engineMounts;
        _lastForcedInduction = engineManager.forcedInduction;
    }

    /// <summary>
    /// Hands each spawned slot instance to damage tracking with its slot key.
    /// </summary>
    private void PrepareDamageSurfaces()
    {
        if (damageVisualManager == null) return;
        damageVisualManager.PrepareSurface(_blockInstance,  "block");
        damageVisualManager.PrepareSurface(_headInstance,   "head");
        damageVisualManager.PrepareSurface(_intakeInstance, "intake");
        damageVisualManager.PrepareSurface(_exhaustInstance,"exhaust");
        damageVisualManager.PrepareSurface(_gearboxInstance,"gearbox");
    }

    private void ValidateNamedChildren()
    {
        CheckMount(_mountInstance);
    }

    private void CheckMount(GameObject inst)
    {
        if (inst == null) return;
        // Stretch visuals find their anchors by name, so this is a real
        // contract the mount prefab must honour.
        if (inst.transform.Find("BlockAnchor") == null)
            Debug.LogWarning($"[EngineVisualManager] Mount missing 'BlockAnchor'!");
        if (inst.transform.Find("StandAnchor") == null)
            Debug.LogWarning($"[EngineVisualManager] Mount missing 'StandAnchor'!");
    }

    private void AssignVisualManagerToMounts(GameObject mountRoot)
    {
        if (mountRoot == null) return;
        // Every stretch visual on the mount root shares this manager to track
        // engine pivot movement, so the whole set is assigned rather than the first hit.
        foreach (var stretch in mountRoot.GetComponents<EngineMountStretchVisual>())
            stretch.visualManager = this;
    }

    /// <summary>
    /// Attaches the heat-glow controller to a freshly spawned exhaust instance. Re-rooted on every
    /// exhaust swap, since each destroys and respawns the instance. Wrapped locally: this is purely
    /// cosmetic and must never abort the rest of the spawn pass that called it.
    /// </summary>
    private void AttachExhaustGlow(GameObject exhaustGO)
    {
        // This reads the exhaust header currently selected, so a swap picks up the new header
        // material.
        if (exhaustGO == null || engineManager.exhaustHeader == null) return;

        ThermalManager therm = thermalManager != null
            ? thermalManager
            : FindFirstObjectByType<ThermalManager>();

        if (therm == null)
        {
            Debug.LogWarning("[EngineVisualManager] No ThermalManager found — exhaust glow disabled.");
            return;
        }

        try
        {
            // Each exhaust instance is fresh, so every swap gets exactly one controller.
            var glow = exhaustGO.AddComponent<ExhaustGlowController>();
            glow.Initialize(therm, engineManager.exhaustHeader.material);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"[EngineVisualManager] ExhaustGlow init failed — glow disabled. Cause: {ex.Message}");
        }
    }

    private void LogStartupReport()
    {
        bool outletAuthored = _exhaustInstance != null
            && DamageSurfaceSampler.FindExhaustSmoke(_exhaustInstance.transform) != null;
        bool anchorsOk = _mountInstance != null
            && _mountInstance.transform.Find("BlockAnchor") != null
            && _mountInstance.transform.Find("StandAnchor") != null;

        // Each pipe entry names the socket ids it was authored against.
        var pipeLine = new System.Text.StringBuilder();
        if (_pipes.Count == 0)
        {
            pipeLine.Append("  Pipes:   none");
        }
        else
        {
            int bound = 0;
            foreach (var p in _pipes) if (p != null && p.IsBound) bound++;
            pipeLine.Append($"  Pipes:   {bound}/{_pipes.Count} bound");
            foreach (var p in _pipes)
            {
                if (p == null) continue;
                pipeLine.Append($"\n    {p.name}: ")
                        .Append(p.IsBound ? $"OK  {p.socketA_Id} -> {p.socketB_Id}"
                                          : $"UNBOUND ({p.LastBindError})");
            }
        }

        Debug.Log("[EngineVisualManager] === STARTUP REPORT ===\n" +
            $"  Block:   {(_blockInstance  != null ? _blockInstance.name  : "MISSING")}\n" +
            $"  Head:    {(_headInstance   != null ? _headInstance.name   : "MISSING")}\n" +
            $"  Intake:  {(_intakeInstance != null ? _intakeInstance.name : "MISSING")}\n" +
            $"  Exhaust: {(_exhaustInstance != null ? _exhaustInstance.name : "MISSING")}" +
            $" | outlet override: {(outletAuthored ? "authored" : "sampled")}\n" +
            $"  Gearbox: {(_gearboxInstance != null ? _gearboxInstance.name : "MISSING")}\n" +
            $"  Mount:   {(_mountInstance   != null ? _mountInstance.name   : "MISSING")}" +
            $" | Anchors: {(anchorsOk ? "OK" : "MISSING")}\n" +
            $"  Stand:   {(_standInstance   != null ? _standInstance.name   : "none")}\n" +
            pipeLine);
    }

    public GameObject GetBlockInstance() => _blockInstance;
    public GameObject GetHeadInstance() => _headInstance;
    public GameObject GetIntakeInstance() => _intakeInstance;
    public GameObject GetExhaustInstance() => _exhaustInstance;
    public GameObject GetGearboxInstance() => _gearboxInstance;
}
