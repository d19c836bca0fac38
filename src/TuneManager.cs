using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the player's working tune and its file lifecycle.
/// It can ask the UI to open a confirmation, and it carries the decision back through a callback.
/// </summary>
public class TuneManager : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private EngineManager engineManager;
    [SerializeField] private EngineController engineController;
    [SerializeField] private SetupPageController setupPage;

    [Header("Defaults")]
    [SerializeField] private string defaultAuthor = "Player";

    // The quicksave slot: the file name the working tune is written under on quit.
    public const string WorkingTuneName = "__working";

    // State for the "current tune" indicator and the leave-the-page prompt.
    // Dirtiness is defined against a payload snapshot taken after the last load, new tune, or save.
    private TunePayload _baseline;
    /// <summary>
    /// Stays set once the default is applied, so later frames skip the startup path even if the
    /// engine object is rebuilt.
    /// </summary>
    private bool _startupDefaultApplied = false;
    // Epsilon for cross-device float formatting drift.
    private const float ScalarEpsilon = 0.0001f;

    /// <summary>
    /// Raised when something needs a yes/no answer before proceeding.
    /// </summary>
    public event Action<ConfirmRequest> OnConfirmRequested;

    /// <summary>True once the engine is live while still carrying its stock defaults.</summary>
    public bool StartupDefaultApplied => _startupDefaultApplied;

    /// <summary>
    /// When true, SaveWorkingTune does nothing. The scenario runner sets this so that
    /// scenario work does not overwrite the player's own hardware and calibration.
    /// </summary>
    public bool SuppressWorkingTuneSave { get; set; }

    private void Start()
    {
        // Start may run before the engine exists, leaving the baseline null; IsTuneDirty then
        // adopts its first capture as the baseline.
        SetBaseline();
    }

    private void Update()
    {
        // Apply the default exactly once, on the first frame the engine object exists.
        if (_startupDefaultApplied) return;
        // Both the controller and its ECU must exist, because the default tune and the factory
        // fill both write through the ECU.
        if (engineController == null || engineController.ecu == null) return;
        // Set before applying, so an exception inside the apply is not retried on every following
        // frame.
        _startupDefaultApplied = true;
        ApplyDefaultTuneForCurrentBase();
    }

    /// <summary>
    /// True when the working tune differs from the last loaded, saved, reset, or newly built tune.
    /// </summary>
    public bool IsTuneDirty
    {
        get
        {
            TunePayload now = engineController != null ? engineController.CaptureTune() : null;
            if (now == null) return false;
            // A missing baseline is filled lazily from the current capture, so the first dirty
            // check after startup always reports clean.
            if (_baseline == null) { _baseline = now; return false; }
            // Equality is tolerant to ScalarEpsilon on every value, so an edit smaller than 0.0001
            // does not mark the tune dirty.
            return !PayloadsEqual(now, _baseline);
        }
    }

    /// <summary>Marks the current working tune as clean.</summary>
    public void SetBaseline()
    {
        _baseline = engineController != null ? engineController.CaptureTune() : null;
    }

    /// <summary>
    /// Ask for confirmation.
    /// yesLabel / noLabel let the caller name the buttons (eg "Discard and Load" / "Keep Editing").
    /// </summary>
    public void RequestConfirm(string title, string message, string yesLabel, string noLabel,
                               Action onYes, Action onNo)
    {
        ConfirmRequest request = new ConfirmRequest
        {
            title = title,
            message = message,
            yesLabel = yesLabel,
            noLabel = noLabel,
            onYes = onYes,
            onNo = onNo,
        };

        // With no listener the yes branch runs at once and onNo is never called, so callers must
        // not depend on onNo running.
        if (OnConfirmRequested != null)
            OnConfirmRequested(request);
        else
        {
            // No dialog listening; never block the player, just proceed.
            if (onYes != null) onYes();
        }
    }

    // ================= BUILD / EXTRACT =================

    /// <summary>
    /// Snapshot the player's current garage build + working tune into a file struct.
    /// </summary>
    public TuneFile BuildCurrentTuneFile(string displayName, string author, string description)
    {
        TuneFile f = new TuneFile();
        f.schemaVersion = TuneFile.CURRENT_SCHEMA_VERSION;
        f.gameVersion = Application.version;
        // An empty or whitespace name falls back to "Untitled Tune", so two unnamed saves share
        // one on-disk file.
        f.displayName = string.IsNullOrWhiteSpace(displayName) ? "Untitled Tune" : displayName.Trim();
        f.author = string.IsNullOrWhiteSpace(author) ? defaultAuthor : author.Trim();
        f.description = description ?? "";
        f.savedUtc = DateTime.UtcNow.ToString("o");

        // Engine identity (display + compatibility only; build swap is via the setup screen).
        EngineConfig cfg = engineManager != null ? engineManager.runtimeConfig : null;
        EngineBase eb = engineManager != null ? engineManager.engineBase : null;
        if (cfg != null)
        {
            // The base component's name takes priority; the config's engine name is used only when
            // no base is assigned.
            f.engineBaseName = eb != null ? eb.componentName : cfg.engineName;
            // With no engine base the fuel type stays empty, and a TuneOnly load then skips the
            // fuel mismatch warning.
            f.fuelType = eb != null ? eb.fuelType.ToString() : "";
            f.displacementL = cfg.displacementL;
            f.cylinders = cfg.cylinders;
            f.isBoosted = cfg.IsBoosted;
        }
        // Always written as zero, so readers must not treat this field as a measured value.
        f.peakPowerHp = 0f; // power reads off the dyno; don't cache a stale number here

        // The components.
        if (setupPage != null)
            f.components = setupPage.BuildComponentRefs();

        // The working tune.
        if (engineController != null)
            f.tune = engineController.CaptureTune() ?? new TunePayload();

        return f;
    }

    /// <summary>Save the current build as a named tune.</summary>
    public bool SaveCurrent(string displayName, string author, string description, bool overwrite,
                            out string error)
    {
        // The new file's baseline comes from a second CaptureTune in SetBaseline, not from f.tune.
        TuneFile f = BuildCurrentTuneFile(displayName, author, description);
        string path = TuneSaveLoadManager.Save(f, overwrite, out error);
        // The baseline is only moved on a successful write, so a failed save leaves the tune
        // dirty.
        if (path != null) SetBaseline(); // just saved; mark clean
        return path != null;
    }

    // ================= LOAD =================

    public string DefaultAuthor => defaultAuthor;

    /// <summary>All saved tunes, excluding internal files that start with '__'
    /// (e.g. the working-tune quicksave), which are not for end users.</summary>
    public List<TuneSaveLoadManager.TuneFileEntry> GetVisibleSaves()
    {
        List<TuneSaveLoadManager.TuneFileEntry> all = TuneSaveLoadManager.List();
        List<TuneSaveLoadManager.TuneFileEntry> visible = new List<TuneSaveLoadManager.TuneFileEntry>();
        foreach (var e in all)
            if (e != null && !e.fileName.StartsWith("__")) visible.Add(e);
        return visible;
    }


    /// <summary>
    /// Apply a loaded file. FullBuild applies components first, then the tune.
    /// TuneOnly resets to a safe state, keeps the current build and applies the tune only.
    /// Returns a report so the UI can tell the player what was swapped.
    /// </summary>
    public LoadResult ApplyLoadedFile(TuneFile file, LoadMode mode)
    {
        LoadResult result = new LoadResult { mode = mode };
        if (file == null) { result.error = "No tune data."; return result; }

        if (mode == LoadMode.FullBuild)
        {
            if (setupPage == null) { result.error = "Setup controller not assigned."; return result; }
            // ApplyBuild returns the warnings list that replaces the LoadResult default; it is
            // read straight after, so it must not be null.
            result.warnings = setupPage.ApplyBuild(file.components);
            // A first warning starting with "Engine base" means the base swap failed; the load
            // aborts before the tune is applied and the baseline is left unchanged.
            if (result.warnings.Count > 0 && result.warnings[0].StartsWith("Engine base"))
            {
                result.error = result.warnings[0];
                result.warnings.Clear();
                return result;
            }
            engineController?.ApplyTune(file.tune);
        }
        else
        {
            // The reset comes before ApplyTune so values the file does not carry do not keep the
            // previous tune's state.
            engineController?.ResetToSafeState();
            engineController?.ApplyTune(file.tune);

            EngineBase current = engineManager != null ? engineManager.engineBase : null;
            // The comparison is against the enum's ToString text, matching how
            // BuildCurrentTuneFile writes fuelType.
            if (current != null && !string.IsNullOrEmpty(file.fuelType) &&
                current.fuelType.ToString() != file.fuelType)
                result.warnings.Add($"Tune was made for {file.fuelType}; current engine is {current.fuelType}. Fuel/spark values may not fully apply.");
        }

        // Table axes are refreshed after everything else so they key off the hardware now in place.
        engineManager?.RefreshTableAxes();
        // The baseline is captured only after RefreshTableAxes, so derived axes do not show as a
        // change straight after loading.
        SetBaseline();
        result.success = true;
        return result;
    }

    /// <summary>Startup default: re-apply the current engine base's committed maps.</summary>
    public void ApplyDefaultTuneForCurrentBase()
    {
        EngineBase eb = engineManager != null ? engineManager.engineBase : null;
        // With no default payload the live tune is left as is, but the axes are still refreshed
        // and the baseline reset.
        if (eb != null && eb.defaultTune != null && eb.defaultTune.payload != null)
            engineController?.ApplyTune(eb.defaultTune.payload);

        // Derive the table axes after ApplyTune has deserialized the committed maps.
        engineManager?.RefreshTableAxes();

        // Factory-table base: fill the factory tables over the committed payload
        // from the live engine config, then reset the ECU adaptations.
        if (eb != null && eb.defaultTune != null && eb.defaultTune.factoryTables)
        {
            // The factory fill only runs on a PetrolECU; with any other ECU the committed payload
            // stays as applied.
            PetrolECU p = engineController?.ecu as PetrolECU;
            EngineConfig cfg = p?.GetConfig();
            if (cfg != null)
            {
                // The fill has to follow ApplyTune and RefreshTableAxes, or the committed payload
                // would overwrite the factory tables.
                AutoTuner.FillFactory(cfg, AutoTuner.Options.DefaultsFor(cfg));
                p.ResetAdaptations();
            }
        }

        // Captured after the factory fill and adaptation reset, so the filled tables count as the
        // clean state.
        SetBaseline(); // a fresh default counts as clean
    }

    // ================= WORKING TUNE QUICKSAVE =================

    /// <summary>
    /// The game's quicksave. Fires when the app quits, writing the live build+tune
    /// to the fixed WorkingTuneName file.
    /// </summary>
    private void OnApplicationQuit()
    {
        SaveWorkingTune();
    }

    /// <summary>
    /// Persist the current build+tune to the working-tune quicksave, overwriting the
    /// previous one. Does nothing while saving is suppressed or before EngineManager
    /// and EngineController are assigned.
    /// </summary>
    public void SaveWorkingTune()
    {
        // Do not overwrite the real working tune during scenario runs.
        if (SuppressWorkingTuneSave) return;
        // Without both references BuildCurrentTuneFile would write a file with no engine identity
        // or tune.
        if (engineManager == null || engineController == null) return;
        string error;
        // The error is dropped, so a failed quicksave on quit is only visible in the log written
        // by Save.
        TuneSaveLoadManager.Save(
            BuildCurrentTuneFile(WorkingTuneName, defaultAuthor, "Auto-saved working tune"),
            overwrite: true, out error);
    }

    // ===============================================================
    // DIRTY CHECK
    // ===============================================================

    private static bool PayloadsEqual(TunePayload a, TunePayload b)
    {
        // Two null payloads count as equal, and one null against one non-null does not.
        if (a == null || b == null) return a == b;
        return ScalarsEqual(a, b) && CurvesEqual(a, b) && TablesEqual(a, b);
    }

    private static bool TablesEqual(TunePayload a, TunePayload b)
    {
        int n = a.tables != null ? a.tables.Count : 0;
        int m = b.tables != null ? b.tables.Count : 0;
        // Matching counts together with lookup by key make order irrelevant, but duplicate keys in
        // a could hide a key that only b has.
        if (n != m) return false;
        for (int i = 0; i < n; i++)
        {
            NamedTable na = a.tables[i];
            // A null entry or table makes the payloads unequal, even when b has the same null.
            if (na == null || na.table == null) return false;
            LookupTable2D tb = b.GetTable(na.key);
            if (tb == null) return false;
            // Only the values are compared; the table axes are not part of the dirty check.
            if (!ArraysEqual(na.table.values, tb.values)) return false;
        }
        return true;
    }

    private static bool ScalarsEqual(TunePayload a, TunePayload b)
    {
        int n = a.scalars != null ? a.scalars.Count : 0;
        int m = b.scalars != null ? b.scalars.Count : 0;
        if (n != m) return false;
        for (int i = 0; i < n; i++)
        {
            NamedScalar na = a.scalars[i];
            if (na == null) return false;
            float vb;
            if (!b.TryGetScalar(na.key, out vb)) return false;
            // Example: 1.00005 against 1.0 differs by 0.00005 and counts as equal; against 1.0002
            // it does not.
            if (Mathf.Abs(na.value - vb) > ScalarEpsilon) return false;
        }
        return true;
    }

    private static bool CurvesEqual(TunePayload a, TunePayload b)
    {
        int n = a.curves != null ? a.curves.Count : 0;
        int m = b.curves != null ? b.curves.Count : 0;
        if (n != m) return false;
        for (int i = 0; i < n; i++)
        {
            NamedCurve na = a.curves[i];
            if (na == null || na.curve == null) return false;
            Curve1D cb = b.GetCurve(na.key);
            if (cb == null) return false;
            if (!ArraysEqual(na.curve.inputs, cb.inputs)) return false;
            if (!ArraysEqual(na.curve.outputs, cb.outputs)) return false;
        }
        return true;
    }

    private static bool ArraysEqual(float[] x, float[] y)
    {
        // Two null arrays count as equal; arrays of different length never do.
        if (x == null || y == null) return x == y;
        if (x.Length != y.Length) return false;
        for (int i = 0; i < x.Length; i++)
            if (Mathf.Abs(x[i] - y[i]) > ScalarEpsilon) return false;
        return true;
    }

    // ================= INNER TYPES =================

    public class ConfirmRequest
    {
        public string title;
        public string message;
        /// <summary>
        /// Defaults used only when a request is built without RequestConfirm, which always
        /// overwrites both labels.
        /// </summary>
        public string yesLabel = "OK";
        public string noLabel = "Cancel";
        public Action onYes;
        public Action onNo;
    }

    /// <summary>What kind of load is happening.</summary>
    public enum LoadMode
    {
        /// <summary>Swap the whole build: apply its components, then its tune.</summary>
        FullBuild,
        /// <summary>Keep the current engine and parts, apply only the tune.</summary>
        TuneOnly,
    }

    public class LoadResult
    {
        public bool success;
        public string error;
        public LoadMode mode;
        /// <summary>
        /// Starts non-null so the TuneOnly path can add warnings without a null check.
        /// </summary>
        public List<string> warnings = new List<string>();
    }
}
