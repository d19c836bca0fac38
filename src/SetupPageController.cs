/*
 * Drives a setup page where the player assembles an engine from part libraries, with one dropdown
 * per slot and a text panel of derived stats. Dropdown changes resolve a part by its componentName
 * in the matching library list and hand it to the EngineManager, which owns the fitted parts and
 * the runtime configuration. Each engine-base change reseeds stock parts and narrows every list to
 * parts compatible with that base, and a header change also decides which forced induction may
 * stay fitted. Programmatic dropdown writes are wrapped in a shared suppression flag so they don't
 * re-enter the handlers. Saved builds are captured as one ComponentRef per slot and applied back
 * by ID or name.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using System.Linq;

public class SetupPageController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private EngineManager engineManager;
    /// <summary>
    /// Its rootVisualElement is searched in OnEnable for the "setup-page" element. If it is
    /// missing, OnEnable logs an error and nothing is wired.
    /// </summary>
    [SerializeField] private UIDocument uiDocument;

    // When assigned, switching the Engine Base dropdown to a different base while
    // the tune has unsaved changes asks to confirm before discarding it — tunes are
    // per-base, so a tune for the old base means nothing for the new one.
    // Also applies the new base's default tune after a switch.
    [Tooltip("Optional. When assigned, engine-base switches guard unsaved tuning work and load base default tunes.")]
    [SerializeField] private TuneManager tuneManager;

    /// <summary>
    /// Container that all dropdown and label lookups are made under. When it is not found, every
    /// field below stays null.
    /// </summary>
    private VisualElement setupPage;
    private DropdownField engineBaseDropdown;
    private DropdownField crankshaftDropdown;
    private DropdownField pistonsDropdown;
    private DropdownField rodsDropdown;
    private DropdownField headDropdown;
    private DropdownField camshaftDropdown;
    private DropdownField intakeDropdown;
    private DropdownField exhaustDropdown;
    private DropdownField fuelInjectorDropdown;
    private DropdownField forcedInductionDropdown;
    private DropdownField engineMountsDropdown;
    private DropdownField flywheelDropdown;
    private DropdownField clutchDropdown;
    private DropdownField gearboxDropdown;
    /// <summary>
    /// Target of UpdateStatsDisplay. When it is null, the stats redraw returns at once.
    /// </summary>
    private Label statsLabel;

    [Header("Component Libraries")]
    [Tooltip("All available engine bases")]
    public List<EngineBase> availableEngineBases = new List<EngineBase>();
    
    [Tooltip("All available crankshafts")]
    public List<Crankshaft> availableCrankshafts = new List<Crankshaft>();
    
    [Tooltip("All available pistons")]
    public List<Pistons> availablePistons = new List<Pistons>();
    
    [Tooltip("All available connecting rods")]
    public List<ConnectingRods> availableConnectingRods = new List<ConnectingRods>();
    
    [Tooltip("All available cylinder heads")]
    public List<CylinderHead> availableCylinderHeads = new List<CylinderHead>();
    
    [Tooltip("All available camshafts")]
    public List<Camshaft> availableCamshafts = new List<Camshaft>();
    
    [Tooltip("All available intake manifolds")]
    public List<IntakeManifold> availableIntakeManifolds = new List<IntakeManifold>();
    
    [Tooltip("All available exhaust headers")]
    public List<ExhaustHeader> availableExhaustHeaders = new List<ExhaustHeader>();
    
    [Tooltip("All available fuel injectors")]
    public List<FuelInjector> availableFuelInjectors = new List<FuelInjector>();
    
    [Tooltip("All available forced induction (optional)")]
    public List<ForcedInduction> availableForcedInduction = new List<ForcedInduction>();
    
    [Tooltip("All available engine mounts (optional)")]
    public List<EngineMounts> availableEngineMounts = new List<EngineMounts>();

    [Tooltip("All available flywheels")]
    public List<Flywheel> availableFlywheels = new List<Flywheel>();

    [Tooltip("All available clutches")]
    public List<Clutch> availableClutches = new List<Clutch>();

    [Tooltip("All available gearboxes")]
    public List<Gearbox> availableGearboxes = new List<Gearbox>();

    /// <summary>
    /// Local copy of the base used as the key for every compatibility filter. It is rewritten in
    /// SetupDropdowns, DoEngineBaseSwitch, ApplyBuild and RefreshDropdowns so it follows
    /// engineManager.engineBase.
    /// </summary>
    private EngineBase currentEngineBase;
    /// <summary>
    /// Every dropdown handler returns early while this is true. It is set around code that writes
    /// dropdown values itself, so a programmatic change is not treated as a player pick.
    /// </summary>
    private bool _suppressDropdownCallbacks = false;

    private void Awake()
    {
        // Parts read from the mods folder join the library list of their own type, once.
        var loader = FindFirstObjectByType<ComponentLoader>();
        // Without a ComponentLoader in the scene, the libraries stay exactly as set in the
        // inspector.
        if (loader == null) return;
        // A part is added only to a public field whose type is exactly List of the part's runtime
        // type. For example, a part whose runtime type is Camshaft lands in availableCamshafts,
        // while a subclass of Camshaft would match no field and be dropped. Awake runs before
        // OnEnable, so mod parts are already listed when the dropdowns are first filled.
        foreach (var part in loader.LoadAllModComponents())
            foreach (var field in GetType().GetFields())
                if (field.FieldType == typeof(List<>).MakeGenericType(part.GetType()))
                    ((System.Collections.IList)field.GetValue(this)).Add(part);
    }

    private void OnEnable()
    {
        // Checked before the unit-change subscription, so a missing document leaves nothing
        // subscribed.
        if (uiDocument == null)
        {
            Debug.LogError("SetupPageController: UIDocument is not assigned!");
            return;
        }

        // Redraw displayed stats when the user switches unit systems.
        DisplayUnits.Changed -= UpdateStatsDisplay;
        // Removing first keeps exactly one subscription when the object is disabled and enabled
        // again; OnDisable removes it.
        DisplayUnits.Changed += UpdateStatsDisplay;

        var root = uiDocument.rootVisualElement;

        // Get references to UI elements
        setupPage = root.Q<VisualElement>("setup-page");
        if (setupPage == null)
        {
            Debug.LogError("SetupPageController: Could not find 'setup-page' element!");
            return;
        }

        // Q returns null for a name not in the UXML. The ?. on each registration and the null
        // checks in the populate methods let the page run with any of these elements missing.
        engineBaseDropdown = setupPage.Q<DropdownField>("engine-base-dropdown");
        crankshaftDropdown = setupPage.Q<DropdownField>("crankshaft-dropdown");
        pistonsDropdown = setupPage.Q<DropdownField>("pistons-dropdown");
        rodsDropdown = setupPage.Q<DropdownField>("rods-dropdown");
        headDropdown = setupPage.Q<DropdownField>("head-dropdown");
        camshaftDropdown = setupPage.Q<DropdownField>("camshaft-dropdown");
        intakeDropdown = setupPage.Q<DropdownField>("intake-dropdown");
        exhaustDropdown = setupPage.Q<DropdownField>("exhaust-dropdown");
        fuelInjectorDropdown = setupPage.Q<DropdownField>("fuelinjector-dropdown");
        forcedInductionDropdown = setupPage.Q<DropdownField>("forcedinduction-dropdown");
        engineMountsDropdown = setupPage.Q<DropdownField>("enginemounts-dropdown");
        flywheelDropdown = setupPage.Q<DropdownField>("flywheel-dropdown");
        clutchDropdown = setupPage.Q<DropdownField>("clutch-dropdown");
        gearboxDropdown = setupPage.Q<DropdownField>("gearbox-dropdown");
        statsLabel = setupPage.Q<Label>("engine-stats-label");

        // Runs only once every reference above has been looked up, because it registers callbacks
        // on them and fills their choices.
        SetupDropdowns();
    }

    private void SetupDropdowns()
    {
        // Engine base dropdown — shows current engine base from scene
        if (engineBaseDropdown == null) return;

        // Only the engine-base list is offered in full; every other slot is filtered against the
        // chosen base later in UpdateCompatibleComponents.
        engineBaseDropdown.choices = availableEngineBases
            .Select(e => e.componentName)
            .ToList();
        // UI Toolkit raises a change event when value is set from code to a different string too.
        // That is why the handlers look at _suppressDropdownCallbacks or, for the base, compare
        // against currentEngineBase.
        engineBaseDropdown.RegisterValueChangedCallback(evt => OnEngineBaseChanged(evt.newValue));

        // Setup change listeners - must use C# events since dynamically populated
        crankshaftDropdown?.RegisterValueChangedCallback(evt => OnCrankshaftChanged(evt.newValue));
        pistonsDropdown?.RegisterValueChangedCallback(evt => OnPistonsChanged(evt.newValue));
        rodsDropdown?.RegisterValueChangedCallback(evt => OnRodsChanged(evt.newValue));
        headDropdown?.RegisterValueChangedCallback(evt => OnHeadChanged(evt.newValue));
        camshaftDropdown?.RegisterValueChangedCallback(evt => OnCamshaftChanged(evt.newValue));
        intakeDropdown?.RegisterValueChangedCallback(evt => OnIntakeChanged(evt.newValue));
        exhaustDropdown?.RegisterValueChangedCallback(evt => OnExhaustChanged(evt.newValue));
        fuelInjectorDropdown?.RegisterValueChangedCallback(evt => OnFuelInjectorChanged(evt.newValue));
        forcedInductionDropdown?.RegisterValueChangedCallback(evt => OnForcedInductionChanged(evt.newValue));
        engineMountsDropdown?.RegisterValueChangedCallback(evt => OnEngineMountsChanged(evt.newValue));
        flywheelDropdown?.RegisterValueChangedCallback(evt => OnFlywheelChanged(evt.newValue));
        clutchDropdown?.RegisterValueChangedCallback(evt => OnClutchChanged(evt.newValue));
        gearboxDropdown?.RegisterValueChangedCallback(evt => OnGearboxChanged(evt.newValue));

        // Set initial engine base and components based on current engine manager
        if (engineManager != null)
        {
            // Assigned before the dropdown value is written. The change event raised by that write
            // then finds selected == currentEngineBase in OnEngineBaseChanged and returns without
            // switching.
            currentEngineBase = engineManager.engineBase;
            if (currentEngineBase != null)
            {
                try
                {
                    // Any exception is only logged, and the compatible parts are still listed on
                    // the next line.
                    engineBaseDropdown.value = currentEngineBase.componentName;
                }
                catch (System.Exception ex)
                {
                    Debug.LogError("[Setup] Error setting initial engine base: " + ex.Message);
                }
                // Uses the parts already fitted in engineManager as each dropdown's current value.
                // Slots left empty get their first compatible part.
                UpdateCompatibleComponents();
            }
        }
    }

    /// <summary>
    /// Entry point for a base pick from the dropdown. It either switches straight away or, while
    /// the tune has unsaved changes, defers the switch to a confirmation prompt.
    /// </summary>
    private void OnEngineBaseChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        // Matches by display name, so when two bases share a componentName the first in the list
        // wins. An unknown name changes nothing.
        var selected = availableEngineBases.FirstOrDefault(e => e.componentName == selectedName);
        if (selected == null) return;
        if (selected == currentEngineBase) return; // no change

        // Tunes are per-base. Warn if there's unsaved tuning work that'll be lost
        // by switching base.
        if (tuneManager != null && tuneManager.IsTuneDirty)
        {
            // Puts the old base name back in the dropdown while the prompt is open. Suppression
            // stops this write from re-entering this method.
            _suppressDropdownCallbacks = true;
            if (currentEngineBase != null) engineBaseDropdown.value = currentEngineBase.componentName; // revert for now
            _suppressDropdownCallbacks = false;

            // Only the "Switch" answer calls DoEngineBaseSwitch. On "Cancel" (onNo is null) the
            // dropdown keeps the reverted value and the engine is untouched.
            tuneManager.RequestConfirm(
                "Switch Engine Base?",
                $"Unsaved tuning changes will be lost when switching to '{selected.componentName}'.",
                "Switch",
                "Cancel",
                onYes: () => DoEngineBaseSwitch(selected), onNo: null);
            return;
        }

        DoEngineBaseSwitch(selected);
    }

    /// <summary>
    /// Carries out a base change: it updates the engine, loads the base's default tune, then
    /// re-lists the compatible parts and redraws the stats.
    /// </summary>
    private void DoEngineBaseSwitch(EngineBase selected)
    {
        // Set before the dropdown write so that UpdateCompatibleComponents below filters by the
        // new base.
        currentEngineBase = selected;
        _suppressDropdownCallbacks = true;
        // Needed on the confirmed path, where the dropdown still shows the reverted old base.
        engineBaseDropdown.value = selected.componentName;
        _suppressDropdownCallbacks = false;

        try
        {
            // Swap the base and reseed the stock loadout.
            engineManager.engineBase = selected;
            // Seeds stock parts for the new base before the rebuild, so the configuration is built
            // from parts meant for that base.
            engineManager.LoadDefaultComponents(selected);
            engineManager.RebuildConfiguration();
        }
        catch (System.Exception ex)
        {
            // A failure here is logged, but the tune reset and the dropdown and stats refresh
            // below still run.
            Debug.LogError($"[Setup] Error during engine base switch ({selected.componentName}): {ex.Message}");
        }

        // Runs after the engine rebuild, and only when a TuneManager is assigned.
        tuneManager?.ApplyDefaultTuneForCurrentBase();

        UpdateCompatibleComponents();
        UpdateStatsDisplay();
    }

    /// <summary>
    /// Re-lists each slot with the library parts compatible with currentEngineBase and selects the
    /// part engineManager currently has fitted. Suppression is not set here, so value writes reach
    /// the slot handlers unless the caller has set it, as RefreshDropdowns does.
    /// </summary>
    private void UpdateCompatibleComponents()
    {
        // Without a base there is nothing to filter by, so every dropdown keeps its old choices.
        if (currentEngineBase == null) return;

        Debug.Log("[Setup] Updating dropdowns for engine base: " + currentEngineBase.componentName);

        // Build dropdown lists from library, filtering by engine base compatibility.
        var availCrank = availableCrankshafts
            .Where(c => c != null && c.IsCompatibleWith(currentEngineBase))
            .ToList();
        // The full library is passed as well, so an empty filter result falls back to listing
        // every part along with diagnostics.
        PopulateDropdown(crankshaftDropdown, availCrank, engineManager.crankshaft, "Crankshaft", availableCrankshafts);

        var availPiston = availablePistons
            .Where(p => p != null && p.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(pistonsDropdown, availPiston, engineManager.pistons, "Pistons", availablePistons);

        var availRod = availableConnectingRods
            .Where(r => r != null && r.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(rodsDropdown, availRod, engineManager.connectingRods, "Rods", availableConnectingRods);

        var availHead = availableCylinderHeads
            .Where(h => h != null && h.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(headDropdown, availHead, engineManager.cylinderHead, "Head", availableCylinderHeads);

        var availCam = availableCamshafts
            .Where(c => c != null && c.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(camshaftDropdown, availCam, engineManager.camshaft, "Camshaft", availableCamshafts);

        var availIntake = availableIntakeManifolds
            .Where(i => i != null && i.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(intakeDropdown, availIntake, engineManager.intakeManifold, "Intake", availableIntakeManifolds);

        var availExhaust = availableExhaustHeaders
            .Where(e => e != null && e.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(exhaustDropdown, availExhaust, engineManager.exhaustHeader, "Exhaust", availableExhaustHeaders);

        var availFuelInjector = availableFuelInjectors
            .Where(f => f != null && f.IsCompatibleWith(currentEngineBase))
            .ToList();
        // The header is handled above this point. If PopulateDropdown defaulted an empty header
        // slot, the forced-induction refresh below already sees that header.
        PopulateDropdown(fuelInjectorDropdown, availFuelInjector, engineManager.fuelInjector, "FuelInjector", availableFuelInjectors);

        // Forced induction is special: "None (N/A)" + any compatible turbos
        RefreshForcedInductionChoices();

        var availEngineMounts = availableEngineMounts
            .Where(m => m != null && m.IsCompatibleWith(currentEngineBase))
            .ToList();
        Debug.Log($"[Setup] EngineMounts: {availableEngineMounts.Count} available, {availEngineMounts.Count} compatible");
        // Engine mounts bypass PopulateDropdown. The sentinel "Default" stands for a null slot,
        // and an empty filter result gives a list with only "Default", with no fallback to the
        // whole library.
        if (engineMountsDropdown != null)
        {
            // "Default" is always first, so a compatible mount with that exact componentName would
            // be indistinguishable from the sentinel in OnEngineMountsChanged.
            var mountChoices = new List<string> { "Default" };
            mountChoices.AddRange(availEngineMounts.Select(m => m.componentName));
            engineMountsDropdown.choices = mountChoices;

            // Set current value based on current engine mounts (null = Default)
            if (engineManager.engineMounts != null)
                engineMountsDropdown.value = engineManager.engineMounts.componentName;
            else
                engineMountsDropdown.value = "Default";
        }

        // --- Core vehicle drivetrain ---
        var availFlywheel = availableFlywheels
            .Where(f => f != null && f.IsCompatibleWith(currentEngineBase))
            .ToList();
        // Flywheel, clutch and gearbox follow the same filter-and-populate pattern as the engine
        // internals, each with its library passed for the empty-result fallback.
        PopulateDropdown(flywheelDropdown, availFlywheel, engineManager.flywheel, "Flywheel", availableFlywheels);

        var availClutch = availableClutches
            .Where(c => c != null && c.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(clutchDropdown, availClutch, engineManager.clutch, "Clutch", availableClutches);

        var availGearbox = availableGearboxes
            .Where(g => g != null && g.IsCompatibleWith(currentEngineBase))
            .ToList();
        PopulateDropdown(gearboxDropdown, availGearbox, engineManager.gearbox, "Gearbox", availableGearboxes);
    }

    /// <summary>
    /// Rebuild the forced-induction choices so a naturally aspirated head only
    /// offers no induction, while a turbo header also offers its compatible turbo
    /// kits. The currently fitted turbo stays listed; if it is not among the
    /// choices the dropdown falls back to N/A.
    /// </summary>
    private void RefreshForcedInductionChoices()
    {
        // A missing dropdown or base leaves the existing choices and the fitted part untouched.
        if (forcedInductionDropdown == null || currentEngineBase == null)
            return;

        // The header is read from the engine, not from the header dropdown, so this must run after
        // the header has been set on the engine.
        var currentHeader = engineManager.exhaustHeader;

        // For example: with no header fitted, every base-compatible induction is listed. With a
        // header that rejects a boosted kit, only non-boosted inductions remain next to "None
        // (N/A)".
        var availForcedInduction = availableForcedInduction
            .Where(f => f != null
                        && f.IsCompatibleWith(currentEngineBase)
                        // Non-boosted inductions mount anywhere; a turbo
                        // needs a header that explicitly supports it. 
                        && (!f.IsBoosted() || currentHeader == null
                                          || currentHeader.SupportsForcedInduction(f)))
            .ToList();

        Debug.Log($"[Setup] ForcedInduction: {availableForcedInduction.Count} available, "
            + $"{availForcedInduction.Count} compatible "
            + $"(header: {(currentHeader != null ? currentHeader.componentName : "none")}, "
            + $"turbo header: {currentHeader != null && currentHeader.isTurboHeader})");

        // The sentinel "None (N/A)" is always the first choice and maps to a null slot in
        // OnForcedInductionChanged.
        var forcedChoices = new List<string> { "None (N/A)" };
        forcedChoices.AddRange(availForcedInduction.Select(f => f.componentName));

        // keep the current selection listed even if a header swap just made it
        // incompatible — otherwise the dropdown can't show what's actually fitted.
        var current = engineManager.forcedInduction;
        // Only a boosted part is appended this way. A fitted non-boosted part that failed the base
        // filter is not listed, and the dropdown then shows "None (N/A)" even though the slot is
        // not empty.
        if (current != null && current.IsBoosted() && !forcedChoices.Contains(current.componentName))
            forcedChoices.Add(current.componentName);

        // Without suppression, falling back to "None (N/A)" would fire OnForcedInductionChanged,
        // which clears the fitted part and rebuilds the engine.
        _suppressDropdownCallbacks = true;
        forcedInductionDropdown.choices = forcedChoices;
        // A boosted fitted part is always in the list after the append above, so it is shown by
        // name. Only a null slot or an unlisted non-boosted part ends on the sentinel.
        if (engineManager.forcedInduction != null && forcedChoices.Contains(engineManager.forcedInduction.componentName))
            forcedInductionDropdown.value = engineManager.forcedInduction.componentName;
        else
            forcedInductionDropdown.value = "None (N/A)";
        _suppressDropdownCallbacks = false;
    }

    /// <summary>
    /// Fills one slot's dropdown and selects the fitted part. When the slot is empty it also fits
    /// the first compatible part. allAvailable is optional and only drives the empty-result
    /// diagnostics and fallback.
    /// </summary>
    private void PopulateDropdown<T>(DropdownField dropdown, List<T> compatible, T currentComponent, string label, List<T> allAvailable = null)
        where T : EngineComponent
    {
        // If compatibility filtering returned nothing but the library has items,
        // diagnose WHY for each library item — null IDs, missing tags, etc.
        // This usually points the dev directly at the .asset that needs fixing.
        if (compatible.Count == 0 && allAvailable != null && allAvailable.Count > 0)
        {
            // The fallback runs only when the filter leaves nothing and the library is non-empty.
            // A null or empty library gives an empty dropdown with its value untouched.
            Debug.LogWarning($"[Setup] {label}: 0/{allAvailable.Count} passed IsCompatibleWith. Diagnostics:");
            foreach (var item in allAvailable)
            {
                if (item == null)
                {
                    Debug.LogWarning($"  - NULL entry in available list!");
                    continue;
                }
                
                bool isCompat = item.IsCompatibleWith(currentEngineBase);
                // -1 marks a null compatibleBases list, as distinct from an empty one (0).
                // nullRefs counts unassigned entries inside it.
                int baseCount = item.compatibleBases?.Count ?? -1;
                int nullRefCount = 0;
                if (item.compatibleBases != null)
                {
                    foreach (var b in item.compatibleBases)
                        if (b == null) nullRefCount++;
                }
                Debug.LogWarning($"  - '{item.componentName}': IsCompatibleWith={isCompat}, compatibleBases.Count={baseCount}, nullRefs={nullRefCount}, currentBase='{currentEngineBase?.componentName}' (instanceID={currentEngineBase?.GetInstanceID()})");
            }
            
            // Fallback: show everything.
            Debug.LogWarning($"[Setup] {label}: Falling back to showing ALL {allAvailable.Count} items (compatibility check failed)");
            // Null library entries are dropped here, so compatible[0] below cannot be null.
            compatible = allAvailable.Where(x => x != null).ToList();
        }
        
        Debug.Log($"[Setup] {label}: {compatible.Count} compatible");
        
        // Returns before the empty-slot defaulting below, so a slot whose dropdown is missing from
        // the UXML is never filled by this method.
        if (dropdown == null)
        {
            Debug.LogWarning($"[Setup] {label}: dropdown UI element is NULL — not found in UXML!");
            return;
        }
        
        // choices is set before value, so the value written next is already one of the choices
        // whenever the fitted part is listed.
        dropdown.choices = compatible.Select(c => c.componentName).ToList();

        // With zero choices the value and the fitted part are left as they were.
        if (compatible.Count > 0)
        {
            // A fitted part keeps its name as the shown value even if it was filtered out.
            // Otherwise the first compatible name is shown.
            dropdown.value = currentComponent?.componentName ?? compatible[0].componentName;
            if (currentComponent == null)
            {
                // No component of this slot set yet (e.g. engine base switch) — default it
                // to the first compatible one.
                engineManager.SetComponent(compatible[0]);
            }
        }
    }

    /// <summary>
    /// Each slot handler follows the same pattern: look up the first part in the full library whose
    /// componentName matches the picked text, fit it with SetComponent, then redraw the stats. An
    /// unmatched name changes nothing.
    /// </summary>
    private void OnCrankshaftChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        // Searches the whole library, not the filtered list, so any part with that name can be
        // fitted.
        var crank = availableCrankshafts.FirstOrDefault(c => c.componentName == selectedName);
        if (crank != null)
        {
            engineManager.SetComponent(crank);
            UpdateStatsDisplay();
        }
    }

    private void OnPistonsChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var pistons = availablePistons.FirstOrDefault(p => p.componentName == selectedName);
        if (pistons != null)
        {
            engineManager.SetComponent(pistons);
            UpdateStatsDisplay();
        }
    }

    private void OnRodsChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var rods = availableConnectingRods.FirstOrDefault(r => r.componentName == selectedName);
        if (rods != null)
        {
            engineManager.SetComponent(rods);
            UpdateStatsDisplay();
        }
    }

    private void OnHeadChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var head = availableCylinderHeads.FirstOrDefault(h => h.componentName == selectedName);
        if (head != null)
        {
            engineManager.SetComponent(head);
            UpdateStatsDisplay();
        }
    }

    private void OnCamshaftChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var cam = availableCamshafts.FirstOrDefault(c => c.componentName == selectedName);
        if (cam != null)
        {
            engineManager.SetComponent(cam);
            UpdateStatsDisplay();
        }
    }

    private void OnIntakeChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var intake = availableIntakeManifolds.FirstOrDefault(i => i.componentName == selectedName);
        if (intake != null)
        {
            engineManager.SetComponent(intake);
            UpdateStatsDisplay();
        }
    }

    private void OnExhaustChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        // Handles a header pick, which affects forced induction: an induction the new header
        // cannot host is removed, the header's own standard turbo is fitted if it has one, and the
        // induction dropdown is rebuilt.
        var exhaust = availableExhaustHeaders.FirstOrDefault(e => e.componentName == selectedName);
        if (exhaust != null)
        {
            // A naturally aspirated header can't support the current forced induction.
            var currentInduction = engineManager.forcedInduction;
            // For example, with a boosted kit fitted, picking a header whose
            // SupportsForcedInduction rejects it clears the slot before the header is fitted.
            if (currentInduction != null && !exhaust.SupportsForcedInduction(currentInduction))
            {
                Debug.Log($"[Setup] '{exhaust.componentName}' cannot mount '{currentInduction.componentName}' — removing forced induction.");
                // This is a direct field write with no rebuild of its own. The SetComponent call
                // that follows is the next call to the engine manager.
                engineManager.forcedInduction = null;
            }

            engineManager.SetComponent(exhaust);

            // A turbo header may ship with its own turbo; fit it automatically
            // rather than making the player pick the same kit by hand.
            ApplyStandardForcedInduction(exhaust);

            // Rebuild the induction dropdown for what this header now allows.
            RefreshForcedInductionChoices();

            UpdateStatsDisplay();
        }
    }

    /// <summary>
    /// Auto-fit a header's standard-equipment forced induction. A non-boosted
    /// standard induction removes any fitted turbo; a boosted one replaces the
    /// fitted forced induction if the header supports it.
    /// </summary>
    private void ApplyStandardForcedInduction(ExhaustHeader header)
    {
        // A header with no standard induction leaves the slot exactly as OnExhaustChanged left it.
        var standard = header.standardForcedInduction;
        if (standard == null) return;

        // A non-boosted standard induction means the header brings no turbo. Any fitted induction
        // is cleared, and the engine is rebuilt directly because SetComponent is not called on
        // this path.
        if (!standard.IsBoosted())
        {
            // No turbo comes from this header, so fall back to N/A rather than
            // leaving a previously-fitted turbo kit bolted on with nothing to host it.
            if (engineManager.forcedInduction != null)
            {
                Debug.Log($"[Setup] '{header.componentName}' is naturally aspirated — removing forced induction.");
                engineManager.forcedInduction = null;
                engineManager.RebuildConfiguration();
            }
            return;
        }

        // Compared by reference. When the same asset is already fitted, no refit or log happens.
        if (engineManager.forcedInduction == standard) return;

        // A header whose own standard turbo fails its support check keeps whatever was fitted
        // before.
        if (!header.SupportsForcedInduction(standard))
        {
            Debug.LogWarning($"[Setup] '{header.componentName}' standard turbo '{standard.componentName}' fails " +
                             $"the header's own compatibility check — not fitting it.");
            return;
        }

        Debug.Log($"[Setup] '{header.componentName}' comes with '{standard.componentName}' — fitting it.");
        engineManager.SetComponent(standard);

        // The dropdown enumerates availableForcedInduction (by componentName), not
        // the whole library — so if the standard turbo isn't also listed there,
        // flag it so the setup gets fixed.
        if (!availableForcedInduction.Contains(standard))
            Debug.LogWarning($"[Setup] Standard turbo '{standard.componentName}' is not in " +
                             $"availableForcedInduction — add it to the Setup library so the dropdown can " +
                             $"list it properly.");
    }

    private void OnFuelInjectorChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var injector = availableFuelInjectors.FirstOrDefault(f => f.componentName == selectedName);
        if (injector != null)
        {
            engineManager.SetComponent(injector);
            UpdateStatsDisplay();
        }
    }

    /// <summary>
    /// Handles an induction pick. The sentinel "None (N/A)" empties the slot; any other name is
    /// looked up in availableForcedInduction and fitted.
    /// </summary>
    private void OnForcedInductionChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        if (selectedName == "None (N/A)")
        {
            // The slot is cleared by a direct field write, so the rebuild is called here
            // explicitly before the stats redraw.
            engineManager.forcedInduction = null;
            engineManager.RebuildConfiguration();
            UpdateStatsDisplay();
            return;
        }

        var forcedInduction = availableForcedInduction.FirstOrDefault(f => f.componentName == selectedName);
        if (forcedInduction != null)
        {
            engineManager.SetComponent(forcedInduction);
            UpdateStatsDisplay();
        }
    }

    private void OnEngineMountsChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        // "Default" is the mounts sentinel set up in UpdateCompatibleComponents. It maps to a null
        // slot followed by an explicit rebuild.
        if (selectedName == "Default")
        {
            engineManager.engineMounts = null;
            engineManager.RebuildConfiguration();
            UpdateStatsDisplay();
            return;
        }

        var mounts = availableEngineMounts.FirstOrDefault(m => m.componentName == selectedName);
        if (mounts != null)
        {
            engineManager.SetComponent(mounts);
            UpdateStatsDisplay();
        }
    }

    private void OnFlywheelChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var flywheel = availableFlywheels.FirstOrDefault(f => f.componentName == selectedName);
        if (flywheel != null)
        {
            engineManager.SetComponent(flywheel);
            UpdateStatsDisplay();
        }
    }

    private void OnClutchChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var clutch = availableClutches.FirstOrDefault(c => c.componentName == selectedName);
        if (clutch != null)
        {
            engineManager.SetComponent(clutch);
            UpdateStatsDisplay();
        }
    }

    private void OnGearboxChanged(string selectedName)
    {
        if (_suppressDropdownCallbacks) return;

        var gearbox = availableGearboxes.FirstOrDefault(g => g.componentName == selectedName);
        if (gearbox != null)
        {
            engineManager.SetComponent(gearbox);
            UpdateStatsDisplay();
        }
    }

    private void OnDisable()
    {
        // Pairs with the subscription in OnEnable, so a disabled page does not redraw on unit
        // changes.
        DisplayUnits.Changed -= UpdateStatsDisplay;
    }

    /// <summary>
    /// Rebuilds the stats text from engineManager.runtimeConfig and the fitted parts. Lengths,
    /// pressure, displacement and inertia are formatted through DisplayUnits, so the text follows
    /// the current unit choice.
    /// </summary>
    private void UpdateStatsDisplay()
    {
        if (statsLabel == null || engineManager == null) return;

        var config = engineManager.runtimeConfig;
        // Before a configuration has been built there is nothing to show, and the label keeps its
        // old text.
        if (config == null) return;

        string fuelType = engineManager.GetFuelType().ToString();
        string inductionInfo = "Naturally Aspirated";
        if (engineManager.forcedInduction != null && engineManager.forcedInduction.IsBoosted())
        {
            // maxBoost_bar is treated as absolute pressure, so one bar is taken off to get gauge
            // pressure. For example, 2.0 bar absolute gives 1.0 × UnitConstants.KPA_PER_BAR kPa of
            // gauge boost.
            float boostKPa = (engineManager.forcedInduction.maxBoost_bar - 1f) * UnitConstants.KPA_PER_BAR;
            inductionInfo = $"{engineManager.forcedInduction.forcedInductionType} " +
                            $"({DisplayUnits.Format(UnitQuantity.PressureGauge, boostKPa, UnitFormat.Coarse)} max)";
        }

        // Calculate rod/stroke ratio
        float rodStrokeRatio = 0f;
        // Without rods, or with a stroke of zero or below, the ratio stays 0 and is shown as
        // "0.00", which also avoids dividing by zero.
        if (engineManager.connectingRods != null && engineManager.engineBase != null &&
            engineManager.engineBase.stroke_mm > 0)
        {
            // For example, a 150 mm rod on an 86 mm stroke gives 150 / 86 ≈ 1.744, shown as "1.74"
            // by the F2 format.
            rodStrokeRatio = engineManager.connectingRods.length_mm / engineManager.engineBase.stroke_mm;
        }

        // Show displacement in the preferred unit; when that is litres, add the
        // cc equivalent in brackets.
        string displacementText = DisplayUnits.Format(UnitQuantity.Displacement, config.displacementL);
        // Only when the user's displacement unit has the ID "L" is the cc figure appended. Any
        // other unit shows a single value.
        if (DisplayUnits.CurrentId(UnitQuantity.Displacement) == "L")
            displacementText += " (" + DisplayUnits.FormatAs(UnitQuantity.Displacement, "cc", config.displacementL) + ")";

        // Compression is printed to one decimal place and the rev limiter to whole RPM. Bore and
        // stroke are read straight from the fitted engine base.
        statsLabel.text =
            $"=== ENGINE SPECIFICATIONS ===\n" +
            $"Displacement: {displacementText}\n" +
            $"Bore × Stroke: {DisplayUnits.Format(UnitQuantity.Length, engineManager.engineBase.bore_mm)} × {DisplayUnits.Format(UnitQuantity.Length, engineManager.engineBase.stroke_mm)}\n" +
            $"Compression Ratio: {config.compressionRatio:F1}:1\n" +
            $"Rod/Stroke Ratio: {rodStrokeRatio:F2}\n" +
            $"Fuel Type: {fuelType}\n" +
            $"Induction: {inductionInfo}\n" +
            $"Rev Limiter: {config.revLimiterRPM:F0} RPM\n" +
            $"Total Inertia: {DisplayUnits.Format(UnitQuantity.Inertia, config.TotalInertia)}";
    }

    // ---- Save / Share build plumbing ----

    /// <summary>
    /// Snapshot the current Setup picks as portable references, one per slot.
    /// Empty (all-blank) refs mean "use the slot's default".
    /// </summary>
    public List<ComponentRef> BuildComponentRefs()
    {
        // With no engine manager the result is an empty list, which carries no base. ApplyBuild
        // then reports the base as not found.
        var refs = new List<ComponentRef>();
        if (engineManager == null) return refs;

        // Produces exactly one ref per ComponentSlot value, in enum declaration order, with the
        // engine base included.
        foreach (ComponentSlot slot in System.Enum.GetValues(typeof(ComponentSlot)))
        {
            var comp = engineManager.GetSlot(slot);
            var cref = new ComponentRef { slot = slot.ToString() };
            if (comp != null)
            {
                cref.componentId = comp.ComponentId;
                cref.componentName = comp.componentName;
                cref.componentType = comp.GetType().Name;
                // Every filled slot is tagged "builtin" regardless of which library list the part
                // came from.
                cref.source = "builtin";
            }
            else
            {
                // Empty = "revert to default" when applied.
                cref.componentId = "";
                cref.componentName = "";
                cref.componentType = "";
                cref.source = "";
            }
            refs.Add(cref);
        }
        return refs;
    }

    /// <summary>
    /// Apply a saved build: swap the engine base, then resolve each slot by ID
    /// (name fallback), skipping missing/incompatible parts. Returns a human-readable
    /// list of skipped/unresolved items — empty means a clean load.
    /// </summary>
    public List<string> ApplyBuild(List<ComponentRef> refs)
    {
        // The returned strings are for display. An empty list means every slot resolved and passed
        // the base check.
        var warnings = new List<string>();
        if (engineManager == null || refs == null)
        {
            warnings.Add("Internal error: no engine manager or build data.");
            return warnings;
        }

        // 1) Engine base first — every other component compatibility-checks against it.
        ComponentRef baseRef = refs.FirstOrDefault(r => r != null && r.slot == ComponentSlot.EngineBase.ToString());
        // ResolveInList returns the base type, so the cast restores EngineBase. A failed lookup
        // gives null.
        var newBase = ResolveInList(availableEngineBases, baseRef) as EngineBase;
        if (newBase == null)
        {
            warnings.Add($"Engine base '{baseRef?.componentName ?? "?"}' not found — build not loaded.");
            // The base is resolved before anything is written, so a missing base leaves the engine
            // exactly as it was.
            return warnings; // without the base there's nothing valid to configure
        }

        engineManager.engineBase = newBase;
        currentEngineBase = newBase;
        // Resets every slot to the new base's stock parts. A slot with no ref in the build, or one
        // that fails below, keeps that stock part.
        engineManager.LoadDefaultComponents(newBase); // make sure component slots exist

        // 2) Every other slot, in slot order.
        foreach (ComponentSlot slot in System.Enum.GetValues(typeof(ComponentSlot)))
        {
            if (slot == ComponentSlot.EngineBase) continue;

            ComponentRef cref = refs.FirstOrDefault(r => r != null && r.slot == slot.ToString());
            if (cref == null) continue;

            // Empty id+name == default.
            bool optional = IsOptionalSlot(slot);
            // For example, a ref saved from an empty slot by BuildComponentRefs has both fields
            // blank. It clears ForcedInduction, EngineMounts or Battery, and leaves a mandatory
            // slot on its stock part.
            bool defaultRequest = string.IsNullOrEmpty(cref.componentId) && string.IsNullOrEmpty(cref.componentName);
            if (defaultRequest)
            {
                if (optional) engineManager.AssignSlot(slot, null); // optional slot: clear it
                continue; // mandatory slot asking for default — leave as LoadDefaultComponents set it
            }

            // Slots with no case in ResolveForSlot, such as Battery, always resolve to null here.
            // For Battery that miss is not reported as a warning.
            EngineComponent resolved = ResolveForSlot(slot, cref);
            if (resolved == null)
            {
                if (slot != ComponentSlot.Battery)
                    warnings.Add($"{slot}: '{cref.componentName}' not found — using default.");
                continue;
            }
            // Checked against the new base, not the one the build was saved with. A rejected part
            // leaves the stock part from LoadDefaultComponents.
            if (!resolved.IsCompatibleWith(newBase))
            {
                warnings.Add($"{slot}: '{resolved.componentName}' incompatible with {newBase.componentName} — using default.");
                continue;
            }
            // Assign directly; the closing RebuildConfiguration covers the whole engine.
            engineManager.AssignSlot(slot, resolved);
        }

        // Single build-up at the end.
        engineManager.RebuildConfiguration();

        // Suppressed refresh, so writing the loaded names into the dropdowns does not run the slot
        // handlers again.
        RefreshDropdowns();
        return warnings;
    }

    /// <summary>Sync every dropdown and the stats panel to current engine state.</summary>
    public void RefreshDropdowns()
    {
        // Also returns when OnEnable did not find the base dropdown, since every other dropdown
        // was looked up alongside it.
        if (engineBaseDropdown == null || engineManager == null) return;

        _suppressDropdownCallbacks = true;
        // finally clears the suppression flag even if a refresh step throws; otherwise every later
        // player pick would be ignored.
        try
        {
            currentEngineBase = engineManager.engineBase;
            if (currentEngineBase != null)
                engineBaseDropdown.value = currentEngineBase.componentName;
            // Suppression only blocks the dropdown callbacks. PopulateDropdown still calls
            // SetComponent directly for any empty mandatory slot it meets.
            UpdateCompatibleComponents();
            UpdateStatsDisplay();
        }
        finally
        {
            _suppressDropdownCallbacks = false;
        }
    }

    /// <summary>
    /// Maps a slot to its library list. Battery and any other slot without a case return null,
    /// which ApplyBuild treats as a part that was not found.
    /// </summary>
    private EngineComponent ResolveForSlot(ComponentSlot slot, ComponentRef cref)
    {
        switch (slot)
        {
            case ComponentSlot.EngineBase:    return ResolveInList(availableEngineBases, cref);
            case ComponentSlot.Crankshaft:    return ResolveInList(availableCrankshafts, cref);
            case ComponentSlot.Pistons:       return ResolveInList(availablePistons, cref);
            case ComponentSlot.ConnectingRods: return ResolveInList(availableConnectingRods, cref);
            case ComponentSlot.CylinderHead:  return ResolveInList(availableCylinderHeads, cref);
            case ComponentSlot.Camshaft:      return ResolveInList(availableCamshafts, cref);
            case ComponentSlot.IntakeManifold: return ResolveInList(availableIntakeManifolds, cref);
            case ComponentSlot.ExhaustHeader: return ResolveInList(availableExhaustHeaders, cref);
            case ComponentSlot.FuelInjector:  return ResolveInList(availableFuelInjectors, cref);
            case ComponentSlot.ForcedInduction: return ResolveInList(availableForcedInduction, cref);
            case ComponentSlot.Flywheel:      return ResolveInList(availableFlywheels, cref);
            case ComponentSlot.Clutch:        return ResolveInList(availableClutches, cref);
            case ComponentSlot.Gearbox:       return ResolveInList(availableGearboxes, cref);
            case ComponentSlot.EngineMounts:  return ResolveInList(availableEngineMounts, cref);
            default: return null;
        }
    }

    // Match by componentId, falling back to name.
    private EngineComponent ResolveInList<T>(List<T> list, ComponentRef cref) where T : EngineComponent
    {
        // The ID is tried first and the name is only a fallback. For example, a ref with an
        // unknown ID but a known name returns the part with that name, and a ref with both fields
        // empty returns null.
        if (list == null || cref == null) return null;

        if (!string.IsNullOrEmpty(cref.componentId))
        {
            var byId = list.FirstOrDefault(c => c != null && c.ComponentId == cref.componentId);
            if (byId != null) return byId;
        }
        if (!string.IsNullOrEmpty(cref.componentName))
        {
            var byName = list.FirstOrDefault(c => c != null && c.componentName == cref.componentName);
            if (byName != null) return byName;
        }
        return null;
    }

    // ForcedInduction, EngineMounts and Battery are optional; everything else is mandatory.
    private static bool IsOptionalSlot(ComponentSlot s)
        => s == ComponentSlot.ForcedInduction || s == ComponentSlot.EngineMounts || s == ComponentSlot.Battery;
}
